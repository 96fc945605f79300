namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// Metadata record tracking a seeded content item for idempotency and teardown.
/// Stored via <see cref="ISeedTracker"/>.
/// </summary>
public sealed class ContentSeederRecord
{
    /// <summary>
    /// Convenience constants for non-block (custom) content-type identifiers.
    /// <see cref="ContentType"/> values for non-block content are the plain type name.
    /// </summary>
    public static class ContentTypes
    {
        /// <summary>Content type name for a seeded page.</summary>
        public const string Page = "Page";

        /// <summary>Content type name for a seeded content block.</summary>
        public const string Block = "Block";

        /// <summary>Content type name for a section blueprint.</summary>
        public const string SectionBlueprint = "SectionBlueprint";

        /// <summary>Content type name for a section instance.</summary>
        public const string SectionInstance = "SectionInstance";
    }

    /// <summary>The stable seed definition ID that owns this record.</summary>
    public string SeedDefinitionId { get; set; } = string.Empty;

    /// <summary>
    /// For block content: the stable <see cref="IBlockDefinition{TDto}.ProviderId"/>
    /// used as a lookup key.
    /// </summary>
    public string BlockDefinitionId { get; set; }

    /// <summary>
    /// The provider name reported by <see cref="IBlockDefinition{TDto}.ProviderName"/>.
    /// For non-block content: empty string.
    /// </summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary>The primary key of the stored record.</summary>
    public Guid Id { get; set; }

    /// <summary>The Optimizely GUID of the created content item.</summary>
    public Guid ContentGuid { get; set; }

    /// <summary>The Optimizely <c>int</c> content ID of the created item.</summary>
    public int ContentId { get; set; }

    /// <summary>
    /// The language this record's content was mutated in.
    /// Empty string means the default language of the run.
    /// </summary>
    public string Language { get; set; } = string.Empty;

    /// <summary>UTC timestamp when the record was first created.</summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>UTC timestamp when the record was last modified (publish or translation update).</summary>
    public DateTime UpdatedUtc { get; set; }

    /// <summary>
    /// When <see langword="false"/> the seeder created the item and therefore owns its
    /// lifecycle - it may delete / reseed it freely.
    /// When <see langword="true"/> the item was pre-existing and locked with
    /// <see cref="ISeedRunContext.TrackPartial{T}"/> - only locked blocks were mutated
    /// and teardown must skip it.
    /// </summary>
    public bool IsPartial { get; set; }

    /// <summary>
    /// The <see cref="ISeedRunContext.SeedRunId"/> of the run that created or last
    /// touched this record.  <see cref="Guid.Empty"/> for legacy records created
    /// before run tracking was introduced.
    /// Partial-seed conflict detection compares this against the current run ID.
    /// </summary>
    public Guid SeedRunId { get; set; }
}
