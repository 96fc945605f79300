using RenleTra.MicroMediator.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Command to run a teardown-then-recreate cycle.
/// Pass <paramref name="SeedDefinitionId"/> to reseed a single seed by its ID only,
/// or leave it <see langword="null"/> to reseed all registered definitions.
/// </summary>
public sealed record ReseedCommand(
    string? SeedDefinitionId = null
) : IRequest<OperationCompleted>;
