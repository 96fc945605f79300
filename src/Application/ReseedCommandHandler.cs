/*
 * Resolves a seed orchestrator from a new async scope, asks it to reseed one definition or all of
 * them, and then runs the completion handlers from the same scope. It matches the seed handler
 * except for which orchestrator method it calls.
 */
using Microsoft.Extensions.DependencyInjection;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Runs a reseed (delete + recreate) operation in a fresh DI scope, triggered
/// after acceptance via <see cref="Localization.BackgroundJobOrchestrator"/>.
/// </summary>
internal sealed class ReseedCommandHandler(
    IServiceScopeFactory scopes
) : IRequestHandler<ReseedCommand, OperationCompleted>
{
    /// <inheritdoc/>
    public async ValueTask<OperationCompleted> HandleAsync(
        ReseedCommand request,
        CancellationToken cancellationToken
    )
    {
        await using AsyncServiceScope scope = scopes.CreateAsyncScope();
        ISeedOrchestrator orchestrator = scope.ServiceProvider.GetRequiredService<ISeedOrchestrator>();

        // Forward the optional single-seed ID; null reseeds all registered seeds.
        if (request.SeedDefinitionId is not null)
        {
            await orchestrator.ReseedAsync(
                request.SeedDefinitionId,
                cancellationToken
            ).ConfigureAwait(false);
        }
        else
        {
            await orchestrator.ReseedAsync(
                cancellationToken
            ).ConfigureAwait(false);
        }
        // Reached only when the reseed call completes without throwing; an exception from either
        // branch propagates and skips every completion handler.
        await SeedCompletion.RunAsync(
            scope.ServiceProvider.GetServices<ISeedCompletedHandler>(),
            cancellationToken
        ).ConfigureAwait(false);
        return new();
    }
}
