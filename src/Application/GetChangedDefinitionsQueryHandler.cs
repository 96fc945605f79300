/*
 * Resolves a seed orchestrator from a new async scope and passes back its list of changed
 * definition IDs as is. The request carries no data, so every call runs the same query.
 */
using Microsoft.Extensions.DependencyInjection;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Returns the list of seed definition IDs whose content has changed since
/// the last seed run.
/// </summary>
internal sealed class GetChangedDefinitionsQueryHandler(
    IServiceScopeFactory scopes
) : IRequestHandler<GetChangedDefinitionsQuery, IReadOnlyList<string>>
{
    /// <inheritdoc/>
    public async ValueTask<IReadOnlyList<string>> HandleAsync(
        GetChangedDefinitionsQuery request,
        CancellationToken cancellationToken
    )
    {
        await using AsyncServiceScope scope = scopes.CreateAsyncScope();
        ISeedOrchestrator orchestrator = scope.ServiceProvider.GetRequiredService<ISeedOrchestrator>();
        // Awaiting here, rather than returning the task, keeps the scope undisposed until the
        // orchestrator's call completes.
        return await orchestrator.GetChangedDefinitionsAsync(
            cancellationToken
        ).ConfigureAwait(false);
    }
}
