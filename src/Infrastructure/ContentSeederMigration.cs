/*
 * Creates the two seeder tables on SQL Server when they are missing, running two guarded batches
 * in turn through Dapper on the injected connection. Each batch checks for its own table first.
 * Calling RunAsync against a database that already has both tables therefore changes nothing, and
 * an existing table is not altered to match these definitions.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;

namespace RenleTra.Optimizely.ContentSeeder.Infrastructure;

/// <summary>
/// Creates the <c>ContentSeederRecord</c> and <c>ContentSeederDefinition</c> tables on first run
/// if they don't already exist. The statements are written for SQL Server.
/// </summary>
public sealed class ContentSeederMigration
{
    private readonly IDbConnection _db;
    private readonly ILogger<ContentSeederMigration> _logger;

    public ContentSeederMigration(IDbConnection db, ILogger<ContentSeederMigration> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// The record table is created before the definition table. If the first batch throws, the
    /// second is not attempted and the exception reaches the caller.
    /// </summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Running ContentSeederRecord migration check.");

        // Id, CreatedUtc, UpdatedUtc and IsPartial have defaults, so an insert may leave them out.
        // SeedDefinitionId and SeedRunId are indexed for lookups by definition or by run. The
        // BlockDefinitionId index is filtered to non-null values, so rows without a block
        // definition add nothing to it.
        const string createRecordTableSql = """
            IF NOT EXISTS (
                SELECT 1 FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_NAME = 'ContentSeederRecord'
            )
            BEGIN
                CREATE TABLE ContentSeederRecord (
                    Id                UNIQUEIDENTIFIER  NOT NULL  DEFAULT NEWID()  PRIMARY KEY,
                    SeedDefinitionId  NVARCHAR(256)     NOT NULL,
                    BlockDefinitionId NVARCHAR(256)     NULL,
                    ContentGuid       UNIQUEIDENTIFIER  NOT NULL,
                    ContentId         INT               NOT NULL,
                    ContentType       NVARCHAR(16)      NOT NULL,
                    Language          NVARCHAR(16)      NOT NULL,
                    CreatedUtc        DATETIME2         NOT NULL  DEFAULT GETUTCDATE(),
                    UpdatedUtc        DATETIME2         NOT NULL  DEFAULT GETUTCDATE(),
                    SeedRunId         UNIQUEIDENTIFIER  NOT NULL,
                    IsPartial         BIT               NOT NULL  DEFAULT 0
                );
                CREATE INDEX IX_ContentSeederRecord_SeedDefinitionId
                    ON ContentSeederRecord (SeedDefinitionId);
                CREATE INDEX IX_ContentSeederRecord_SeedRunId
                    ON ContentSeederRecord (SeedRunId);
                CREATE INDEX IX_ContentSeederRecord_BlockDefinitionId
                    ON ContentSeederRecord (BlockDefinitionId)
                    WHERE BlockDefinitionId IS NOT NULL;
            END
            """;

        // The definition id is the primary key, so each definition holds at most one stored
        // fingerprint.
        const string createDefinitionTableSql = """
            IF NOT EXISTS (
                SELECT 1 FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_NAME = 'ContentSeederDefinition'
            )
            BEGIN
                CREATE TABLE ContentSeederDefinition (
                    SeedDefinitionId  NVARCHAR(256)  NOT NULL  PRIMARY KEY,
                    Fingerprint       NVARCHAR(64)   NOT NULL,
                    RecordedUtc       DATETIME2      NOT NULL
                );
            END
            """;

        await _db.ExecuteAsync(createRecordTableSql).ConfigureAwait(false);
        await _db.ExecuteAsync(createDefinitionTableSql).ConfigureAwait(false);

        _logger.LogInformation("ContentSeederRecord migration check complete.");
    }
}
