using RenleTra.MicroMediator.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Command to delete managed seed content.
/// Pass <paramref name="SeedDefinitionId"/> to delete a single seed by its ID only,
/// or leave it <see langword="null"/> to delete all registered definitions.
/// </summary>
public sealed record DeleteAllCommand(
    string? SeedDefinitionId = null
) : IRequest<OperationCompleted>;
