/*
 * Resolves a seed orchestrator from a new async scope and returns its dry-run result, for one
 * definition when an ID is given or for all definitions otherwise. The result is awaited inside
 * the method, so the scope stays alive until the orchestrator has finished.
 */
using Microsoft.Extensions.DependencyInjection;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Returns a preview of what a seed or reseed operation would change without
/// writing to the CMS. Called synchronously -- no 202/poll needed.
/// </summary>
internal sealed class DryRunQueryHandler(
    IServiceScopeFactory scopes
) : IRequestHandler<DryRunQuery, DryRunResult>
{
    /// <inheritdoc/>
    public async ValueTask<DryRunResult> HandleAsync(
        DryRunQuery request,
        CancellationToken cancellationToken
    )
    {
        await using AsyncServiceScope scope = scopes.CreateAsyncScope();
        ISeedOrchestrator orchestrator = scope.ServiceProvider.GetRequiredService<ISeedOrchestrator>();

        // Forward the optional single-seed ID; null runs a dry-run for all seeds.
        if (request.SeedDefinitionId is not null)
        {
            return await orchestrator.DryRunAsync(
                request.SeedDefinitionId,
                cancellationToken
            ).ConfigureAwait(false);
        }

        // Reached only when no ID was supplied; the early return above keeps the two calls
        // exclusive.
        return await orchestrator.DryRunAsync(
            cancellationToken
        ).ConfigureAwait(false);
    }
}
