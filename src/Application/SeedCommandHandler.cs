/*
 * Resolves a seed orchestrator from a new async scope, runs either a single-definition seed or a
 * seed of all definitions, and then runs the completion handlers resolved from that same scope.
 * The scope is disposed only after both steps finish, so the orchestrator and the handlers share
 * its scoped services.
 */
using Microsoft.Extensions.DependencyInjection;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Runs a seed operation: creates a fresh DI scope and calls
/// <see cref="ISeedOrchestrator.SeedAsync"/> once the request has been accepted.
/// </summary>
/// <remarks>
/// The DI scope is created here (not in the HTTP handler) because the work
/// happens on a background thread (<see cref="Localization.BackgroundJobOrchestrator"/>)
/// that outlives the original HTTP request scope.
/// </remarks>
internal sealed class SeedCommandHandler(
    IServiceScopeFactory scopes
) : IRequestHandler<SeedCommand, OperationCompleted>
{
    /// <inheritdoc/>
    public async ValueTask<OperationCompleted> HandleAsync(
        SeedCommand request,
        CancellationToken cancellationToken
    )
    {
        // await using disposes the scope asynchronously when the method exits, including when the
        // seed call or a completion handler throws.
        await using AsyncServiceScope scope = scopes.CreateAsyncScope();
        ISeedOrchestrator orchestrator = scope.ServiceProvider.GetRequiredService<ISeedOrchestrator>();

        // Forward the optional single-seed ID; null seeds all registered seeds.
        if (request.SeedDefinitionId is not null)
        {
            await orchestrator.SeedAsync(
                request.SeedDefinitionId,
                cancellationToken
            ).ConfigureAwait(false);
        }
        else
        {
            await orchestrator.SeedAsync(
                cancellationToken
            ).ConfigureAwait(false);
        }
        // Completion handlers run only after the seed call returns; if it throws, they are
        // skipped. They come from this scope, so they see the same scoped instances as the
        // orchestrator.
        await SeedCompletion.RunAsync(
            scope.ServiceProvider.GetServices<ISeedCompletedHandler>(),
            cancellationToken
        ).ConfigureAwait(false);
        return new();
    }
}
