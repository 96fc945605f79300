using RenleTra.MicroMediator.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Query to retrieve all registered <see cref="ISeedDefinition"/> IDs synchronously.
/// </summary>
public sealed record GetDefinitionIdsQuery : IRequest<IReadOnlyList<string>>;
