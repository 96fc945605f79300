/*
 * Resolves a seed orchestrator from a short-lived synchronous scope and wraps its DefinitionIds
 * property in a completed ValueTask. Nothing is awaited, so the request and the cancellation token
 * go unused.
 */
using Microsoft.Extensions.DependencyInjection;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Returns the IDs of all currently registered
/// <see cref="ISeedDefinition"/> instances synchronously.
/// </summary>
internal sealed class GetDefinitionIdsQueryHandler(
    IServiceScopeFactory scopes
) : IRequestHandler<GetDefinitionIdsQuery, IReadOnlyList<string>>
{
    /// <inheritdoc/>
    public ValueTask<IReadOnlyList<string>> HandleAsync(
        GetDefinitionIdsQuery request,
        CancellationToken cancellationToken)
    {
        using IServiceScope scope = scopes.CreateScope();
        ISeedOrchestrator orchestrator = scope.ServiceProvider.GetRequiredService<ISeedOrchestrator>();
        // The property is read before the using statement disposes the scope at method exit.
        return new(orchestrator.DefinitionIds);
    }
}
