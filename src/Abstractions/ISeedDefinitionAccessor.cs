/*
 * Holds the definition being applied in a settable property; the internal implementation simply
 * keeps whatever was last assigned.
 */
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>
/// A scoped carrier for the definition being applied, so code that works on one piece of created
/// content can reach that definition without the orchestrator threading it through every creator
/// signature.
/// </summary>
public interface ISeedDefinitionAccessor
{
    /// <summary>
    /// Null until something assigns it, and nothing here clears it again.
    /// </summary>
    ISeedDefinition? Current { get; set; }
}

internal sealed class SeedDefinitionAccessor : ISeedDefinitionAccessor
{
    public ISeedDefinition? Current { get; set; }
}
