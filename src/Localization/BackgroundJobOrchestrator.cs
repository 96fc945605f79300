/*
 * Starts a seed, reseed or delete command on a background task once the operation monitor has
 * accepted it, so that an HTTP request can answer 202 at once. The run gets the monitor's token,
 * and the monitor is completed when the handler ends, whether it succeeded, failed or was
 * cancelled.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Application;
using RenleTra.Optimizely.ContentSeeder.UI;

namespace RenleTra.Optimizely.ContentSeeder.Localization;

/// <summary>
/// Runs one command at a time in the background, tracked by <see cref="SeedOperationMonitor"/>.
/// </summary>
public sealed class BackgroundJobOrchestrator(
    IServiceProvider services,
    SeedOperationMonitor monitor,
    ILogger<BackgroundJobOrchestrator> logger)
{
    /// <summary>Run name of a seed; the completion email reads it.</summary>
    public const string Seed = "Seed";

    /// <summary>Run name of a reseed; the completion email says "reseeded" for it.</summary>
    public const string Reseed = "Reseed";

    /// <summary>Run name of a delete.</summary>
    public const string Delete = "Delete";

    /// <summary>
    /// Starts <paramref name="command"/> under <paramref name="name"/> unless a run is already going.
    /// </summary>
    /// <returns><see langword="false"/> when another run holds the monitor.</returns>
    public bool TryStart<TCommand>(string name, TCommand command, string? requesterEmail = null, string? requesterName = null)
        where TCommand : IRequest<OperationCompleted>
    {
        if (!monitor.TryBegin(name, requesterEmail, requesterName))
        {
            return false;
        }

        var handler = services.GetRequiredService<IRequestHandler<TCommand, OperationCompleted>>();
        var token = monitor.Token;
        _ = Task.Run(async () =>
        {
            Exception? error = null;
            try
            {
                await handler.HandleAsync(command, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                error = ex;
                logger.LogWarning(ex, "ContentSeeder: {Operation} ended with an error.", name);
            }
            finally
            {
                monitor.Complete(error);
            }
        }, CancellationToken.None);
        return true;
    }
}
