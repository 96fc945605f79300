/*
 * Stores one record per created item plus a fingerprint per definition, with lookups by definition
 * or block id and bulk removal by definition or of everything.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Records what seeding created, so it can be found, reported and removed again.</summary>
public interface ISeedTracker
{
    Task InsertAsync(ContentSeederRecord record, CancellationToken ct = default);

    /// <summary>
    /// Takes the record's id and the id of the created content, so a record added through
    /// InsertAsync can be completed afterwards.
    /// </summary>
    Task MarkCompleteAsync(Guid id, int contentId, CancellationToken ct = default);

    Task MarkRunPartialAsync(Guid seedRunId, CancellationToken ct = default);

    Task<IReadOnlyList<ContentSeederRecord>> GetByDefinitionAsync(string seedDefinitionId, CancellationToken ct = default);

    /// <summary>
    /// Block lookups are keyed by language as well, so one block definition id can have a separate
    /// record for each language.
    /// </summary>
    Task<ContentSeederRecord?> GetBlockByDefinitionIdAsync(string blockDefinitionId, string language, CancellationToken ct = default);

    Task<ContentSeederStatus> GetStatusAsync(CancellationToken ct = default);

    Task TruncateAsync(CancellationToken ct = default);

    Task DeleteDefinitionAsync(string seedDefinitionId, CancellationToken ct = default);

    Task<IReadOnlyList<SeedDefinitionStatus>> GetDefinitionStatusesAsync(CancellationToken ct = default);

    Task<string?> GetDefinitionFingerprintAsync(string seedDefinitionId, CancellationToken ct = default);

    Task SetDefinitionFingerprintAsync(string seedDefinitionId, string fingerprint, CancellationToken ct = default);
}
