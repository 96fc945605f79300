using RenleTra.MicroMediator.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Query to return the IDs of seed definitions whose content has changed since
/// the last seed run, without running a full dry-run diff.
/// </summary>
public sealed record GetChangedDefinitionsQuery : IRequest<IReadOnlyList<string>>;
