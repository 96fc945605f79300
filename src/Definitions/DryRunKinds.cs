/*
 * Fixed labels for the content kinds in a dry-run report; the values are display strings, and some
 * contain spaces.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>The kinds of content a dry run reports.</summary>
public static class DryRunKinds
{
    public const string Pages = "Pages";
    public const string Blocks = "Blocks";
    public const string BlocksAndSharedSections = "Blocks and shared sections";
    public const string SectionBlueprints = "Section blueprints";
}
