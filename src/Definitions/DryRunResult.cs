/*
 * Wraps the per-definition dry-run summaries into one result; the list must not be null but may be
 * empty, and it is stored as given.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>Everything a dry run would touch, per seed definition.</summary>
public sealed class DryRunResult
{
    /// <summary>Initializes a result from one summary per seed definition.</summary>
    public DryRunResult(IReadOnlyList<DryRunDefinitionResult> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        Definitions = definitions;
    }

    /// <summary>One summary per seed definition, in seed order.</summary>
    public IReadOnlyList<DryRunDefinitionResult> Definitions { get; }
}
