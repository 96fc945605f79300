/*
 * Defines the contract a seed definition fulfils: an Id that identifies it in seed history, and
 * Build, which returns the whole tree for a seeding pass. Generators, MasterLanguage and Languages
 * have default implementations that return null, so an implementer only has to supply Id and
 * Build, and null means the defaults or the provider's settings apply.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public interface ISeedDefinition
{
    /// <summary>
    /// Unique identifier for this definition. Used in seed history to detect
    /// whether the tree has changed since last run.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Build and return the full content tree. Called once at the start of each
    /// seeding pass. The returned <see cref="SeedTree"/> should be treated as
    /// immutable by callers; it is only ever read, never mutated.
    /// </summary>
    SeedTree Build();

    /// <summary>
    /// The generators for this definition, or <see langword="null"/> for the
    /// defaults.
    /// </summary>
    ContentGenerators? Generators => null;

    /// <summary>
    /// The definition's master language, or <see langword="null"/> to take the
    /// provider's.
    /// </summary>
    string? MasterLanguage => null;

    /// <summary>
    /// The languages the tree carries, master first, or <see langword="null"/>
    /// to take the provider's.
    /// </summary>
    IReadOnlyList<string>? Languages => null;
}
