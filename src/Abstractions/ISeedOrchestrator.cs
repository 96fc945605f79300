/*
 * Every operation has two overloads, one acting on all definitions and one on a single definition
 * id, and dry runs return a result instead of changing content.
 */
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Runs, reruns, previews and removes seed definitions.</summary>
internal interface ISeedOrchestrator
{
    IReadOnlyList<string> DefinitionIds { get; }

    Task SeedAsync(CancellationToken ct = default);

    Task SeedAsync(string seedDefinitionId, CancellationToken ct = default);

    Task ReseedAsync(CancellationToken ct = default);

    Task ReseedAsync(string seedDefinitionId, CancellationToken ct = default);

    Task DeleteAllAsync(CancellationToken ct = default);

    Task DeleteAllAsync(string seedDefinitionId, CancellationToken ct = default);

    Task<DryRunResult> DryRunAsync(CancellationToken ct = default);

    Task<DryRunResult> DryRunAsync(string seedDefinitionId, CancellationToken ct = default);

    /// <summary>
    /// Returns the ids of the definitions it judges changed, as a list of strings.
    /// </summary>
    Task<IReadOnlyList<string>> GetChangedDefinitionsAsync(CancellationToken ct = default);
}
