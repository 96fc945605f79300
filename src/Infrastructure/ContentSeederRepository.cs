/*
 * Stores and queries seeding progress in two SQL tables through Dapper on one injected connection:
 * ContentSeederRecord holds a row per seeded item, and ContentSeederDefinition holds a fingerprint
 * row per seed definition. Items carry an IsPartial flag. The status queries count only rows whose
 * flag MarkCompleteAsync has cleared, and any row still partial shows up as HasPartialRun.
 * Truncating or deleting clears both tables, so records and fingerprints go away together.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Options;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Infrastructure;

public sealed class ContentSeederRepository(IDbConnection db, IOptions<ContentSeederOptions> options) : ISeedTracker
{
    public async Task InsertAsync(ContentSeederRecord record, CancellationToken ct = default)
    {
        // Columns map by name onto the record's properties. IsPartial is stored as given, so a row
        // inserted as partial stays out of every count until MarkCompleteAsync clears it.
        await db.ExecuteAsync(
            """
            INSERT INTO ContentSeederRecord
                (Id, SeedDefinitionId, BlockDefinitionId, ContentGuid, ContentId,
                 ContentType, Language, CreatedUtc, UpdatedUtc, SeedRunId, IsPartial)
            VALUES
                (@Id, @SeedDefinitionId, @BlockDefinitionId, @ContentGuid, @ContentId,
                 @ContentType, @Language, @CreatedUtc, @UpdatedUtc, @SeedRunId, @IsPartial)
            """, record).ConfigureAwait(false);
    }

    public async Task MarkCompleteAsync(Guid id, int contentId, CancellationToken ct = default)
    {
        // UpdatedUtc comes from the database clock, so LastSeededUtc in the status queries
        // reflects server time. An unknown id updates no row and raises no error.
        await db.ExecuteAsync(
            """
            UPDATE ContentSeederRecord
            SET IsPartial = 0, ContentId = @ContentId, UpdatedUtc = GETUTCDATE()
            WHERE Id = @Id
            """, new { Id = id, ContentId = contentId }).ConfigureAwait(false);
    }

    public async Task MarkRunPartialAsync(Guid seedRunId, CancellationToken ct = default)
    {
        // Only the run's rows that are still partial are touched, and only their timestamp
        // changes. IsPartial stays 1, so these rows keep HasPartialRun true and stay out of the
        // counts.
        await db.ExecuteAsync(
            """
            UPDATE ContentSeederRecord
            SET UpdatedUtc = GETUTCDATE()
            WHERE SeedRunId = @SeedRunId AND IsPartial = 1
            """, new { SeedRunId = seedRunId }).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ContentSeederRecord>> GetByDefinitionAsync(string seedDefinitionId, CancellationToken ct = default)
    {
        var records = await db.QueryAsync<ContentSeederRecord>(
            """
            SELECT * FROM ContentSeederRecord
            WHERE SeedDefinitionId = @SeedDefinitionId
            """, new { SeedDefinitionId = seedDefinitionId }).ConfigureAwait(false);
        return records.AsList();
    }

    /// <summary>
    /// Only completed rows qualify, so a block whose seeding stopped part-way counts as absent for
    /// that language.
    /// </summary>
    public async Task<ContentSeederRecord?> GetBlockByDefinitionIdAsync(string blockDefinitionId, string language, CancellationToken ct = default) =>
        await db.QueryFirstOrDefaultAsync<ContentSeederRecord>(
            """
            SELECT TOP 1 * FROM ContentSeederRecord
            WHERE BlockDefinitionId = @BlockDefinitionId
              AND Language = @Language
              AND IsPartial = 0
            """, new { BlockDefinitionId = blockDefinitionId, Language = language }).ConfigureAwait(false);

    public async Task<ContentSeederStatus> GetStatusAsync(CancellationToken ct = default)
    {
        // Makes one pass over the whole table. The SUM columns count completed rows per kind, with
        // both section row types folded into one count. MAX over a 0/1 CASE yields 1 when at least
        // one partial row exists.
        var row = await db.QueryFirstOrDefaultAsync<StatusRow>(
            """
            SELECT
                SUM(CASE WHEN ContentType = 'Page'  AND IsPartial = 0 THEN 1 ELSE 0 END) AS TrackedPageCount,
                SUM(CASE WHEN ContentType = 'Block' AND IsPartial = 0 THEN 1 ELSE 0 END) AS TrackedBlockCount,
                SUM(CASE WHEN ContentType IN ('SectionBlueprint', 'SectionInstance') AND IsPartial = 0 THEN 1 ELSE 0 END) AS TrackedSectionCount,
                MAX(CASE WHEN IsPartial = 0 THEN UpdatedUtc END)                          AS LastSeededUtc,
                MAX(CASE WHEN IsPartial = 1 THEN 1 ELSE 0 END)                            AS HasPartialRun
            FROM ContentSeederRecord
            """).ConfigureAwait(false);

        var config = options.Value;
        // The master language comes first, then the extra ones: MasterLanguage "en" with Languages
        // ["sv", "de"] gives ["en", "sv", "de"]. Without a master language the list is empty, even
        // when extra languages are set.
        var languages = config.MasterLanguage is null
            ? Array.Empty<string>()
            : new[] { config.MasterLanguage }.Concat(config.Languages).ToArray();

        // A missing row falls back to zero counts and no partial run. The timestamp is marked as
        // UTC because values read from the database come back with an unspecified kind.
        return new ContentSeederStatus
        {
            TrackedPageCount = row?.TrackedPageCount ?? 0,
            TrackedBlockCount = row?.TrackedBlockCount ?? 0,
            TrackedSectionCount = row?.TrackedSectionCount ?? 0,
            LastSeededUtc = row?.LastSeededUtc is { } lastSeeded ? DateTime.SpecifyKind(lastSeeded, DateTimeKind.Utc) : null,
            SeedOnStartup = config.SeedOnStartup,
            Languages = languages,
            HasPartialRun = (row?.HasPartialRun ?? 0) == 1,
        };
    }

    public async Task TruncateAsync(CancellationToken ct = default)
    {
        // Clears every record and every fingerprint, so the next status reports zeros and every
        // definition reads as never fingerprinted.
        await db.ExecuteAsync("TRUNCATE TABLE ContentSeederRecord").ConfigureAwait(false);
        await db.ExecuteAsync("TRUNCATE TABLE ContentSeederDefinition").ConfigureAwait(false);
    }

    public async Task DeleteDefinitionAsync(string seedDefinitionId, CancellationToken ct = default)
    {
        var args = new { SeedDefinitionId = seedDefinitionId };
        // Item rows are deleted first and the fingerprint row second. Afterwards
        // GetDefinitionFingerprintAsync returns null for this id.
        await db.ExecuteAsync(
            """
            DELETE FROM ContentSeederRecord WHERE SeedDefinitionId = @SeedDefinitionId
            """, args).ConfigureAwait(false);
        await db.ExecuteAsync(
            """
            DELETE FROM ContentSeederDefinition WHERE SeedDefinitionId = @SeedDefinitionId
            """, args).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SeedDefinitionStatus>> GetDefinitionStatusesAsync(CancellationToken ct = default)
    {
        // Uses the same aggregates as GetStatusAsync, grouped per definition. A definition that
        // has a fingerprint but no item rows does not appear.
        var rows = await db.QueryAsync<DefinitionStatusRow>(
            """
            SELECT
                SeedDefinitionId,
                SUM(CASE WHEN ContentType = 'Page'  AND IsPartial = 0 THEN 1 ELSE 0 END) AS PageCount,
                SUM(CASE WHEN ContentType = 'Block' AND IsPartial = 0 THEN 1 ELSE 0 END) AS BlockCount,
                SUM(CASE WHEN ContentType IN ('SectionBlueprint', 'SectionInstance') AND IsPartial = 0 THEN 1 ELSE 0 END) AS SectionCount,
                MAX(CASE WHEN IsPartial = 0 THEN UpdatedUtc END)                          AS LastSeededUtc,
                MAX(CASE WHEN IsPartial = 1 THEN 1 ELSE 0 END)                            AS HasPartialRun
            FROM ContentSeederRecord
            GROUP BY SeedDefinitionId
            """).ConfigureAwait(false);

        // ModifiedSinceSeeded is always false here because no fingerprint is compared.
        // HasPartialRun is true for any non-zero flag.
        return rows
            .Select(r => new SeedDefinitionStatus(r.SeedDefinitionId, r.PageCount, r.BlockCount, r.SectionCount, r.LastSeededUtc, r.HasPartialRun != 0, ModifiedSinceSeeded: false))
            .ToList();
    }

    /// <summary>
    /// Returns null when no fingerprint row exists for the id.
    /// </summary>
    public async Task<string?> GetDefinitionFingerprintAsync(string seedDefinitionId, CancellationToken ct = default) =>
        await db.QueryFirstOrDefaultAsync<string>(
            """
            SELECT Fingerprint FROM ContentSeederDefinition
            WHERE SeedDefinitionId = @SeedDefinitionId
            """, new { SeedDefinitionId = seedDefinitionId }).ConfigureAwait(false);

    public async Task SetDefinitionFingerprintAsync(string seedDefinitionId, string fingerprint, CancellationToken ct = default)
    {
        var args = new { SeedDefinitionId = seedDefinitionId, Fingerprint = fingerprint, RecordedUtc = DateTime.UtcNow };
        // Delete then insert replaces any earlier row for the id, overwriting its fingerprint and
        // RecordedUtc. RecordedUtc comes from the application clock, unlike the record timestamps.
        await db.ExecuteAsync(
            """
            DELETE FROM ContentSeederDefinition WHERE SeedDefinitionId = @SeedDefinitionId
            """, args).ConfigureAwait(false);
        await db.ExecuteAsync(
            """
            INSERT INTO ContentSeederDefinition (SeedDefinitionId, Fingerprint, RecordedUtc)
            VALUES (@SeedDefinitionId, @Fingerprint, @RecordedUtc)
            """, args).ConfigureAwait(false);
    }

    /// <summary>
    /// Target for the single aggregate row. HasPartialRun arrives as the 0/1 integer that the MAX
    /// expression produces.
    /// </summary>
    private sealed class StatusRow
    {
        public int TrackedPageCount { get; set; }
        public int TrackedBlockCount { get; set; }
        public int TrackedSectionCount { get; set; }
        public DateTime? LastSeededUtc { get; set; }
        public int HasPartialRun { get; set; }
    }

    private sealed class DefinitionStatusRow
    {
        public string SeedDefinitionId { get; set; } = string.Empty;
        public int PageCount { get; set; }
        public int BlockCount { get; set; }
        public int SectionCount { get; set; }
        public DateTime? LastSeededUtc { get; set; }
        public int HasPartialRun { get; set; }
    }
}
