using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Query to compute a diff between desired seed state and current CMS state
/// without writing anything.
/// Pass <paramref name="SeedDefinitionId"/> to dry-run a single seed by its ID only,
/// or leave it <see langword="null"/> to dry-run all registered definitions.
/// </summary>
public sealed record DryRunQuery(
    string? SeedDefinitionId = null
) : IRequest<DryRunResult>;
