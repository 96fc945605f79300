/*
 * Resolves a seed orchestrator from a new async scope and asks it to delete content for one
 * definition or for all of them. Unlike the seed and reseed handlers, it runs no completion
 * handlers after the delete finishes.
 */
using Microsoft.Extensions.DependencyInjection;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Runs a teardown-all operation in a fresh DI scope, triggered after
/// acceptance via <see cref="Localization.BackgroundJobOrchestrator"/>.
/// </summary>
internal sealed class DeleteAllCommandHandler(
    IServiceScopeFactory scopes
) : IRequestHandler<DeleteAllCommand, OperationCompleted>
{
    /// <inheritdoc/>
    public async ValueTask<OperationCompleted> HandleAsync(
        DeleteAllCommand request,
        CancellationToken cancellationToken
    )
    {
        await using AsyncServiceScope scope = scopes.CreateAsyncScope();
        ISeedOrchestrator orchestrator = scope.ServiceProvider.GetRequiredService<ISeedOrchestrator>();

        // Forward the optional single-seed ID; null teardowns all registered seeds.
        if (request.SeedDefinitionId is not null)
        {
            await orchestrator.DeleteAllAsync(
                request.SeedDefinitionId,
                cancellationToken
            ).ConfigureAwait(false);
        }
        else
        {
            await orchestrator.DeleteAllAsync(
                cancellationToken
            ).ConfigureAwait(false);
        }
        // The empty result is returned only after the delete call returns; exceptions from the
        // orchestrator propagate to the caller instead.
        return new();
    }
}
