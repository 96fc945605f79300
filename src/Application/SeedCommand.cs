using RenleTra.MicroMediator.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Command to run a create-only seed operation.
/// Pass <paramref name="SeedDefinitionId"/> to run a single seed by its ID only,
/// or leave it <see langword="null"/> to seed all registered definitions.
/// </summary>
public sealed record SeedCommand(
    string? SeedDefinitionId = null
) : IRequest<OperationCompleted>;
