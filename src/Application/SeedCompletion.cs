/*
 * Awaits each completion handler one after another in enumeration order, so a handler starts only
 * after the previous one finishes.
 */
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Application;

/// <summary>
/// Invokes every registered <see cref="ISeedCompletedHandler"/> in turn
/// after a seed or reseed operation has finished.
/// </summary>
internal static class SeedCompletion
{
    internal static async Task RunAsync(
        IEnumerable<ISeedCompletedHandler> handlers,
        CancellationToken ct
    )
    {
        foreach (ISeedCompletedHandler handler in handlers)
        {
            // An exception from any handler ends the loop and skips the handlers after it.
            await handler.HandleAsync(ct).ConfigureAwait(false);
        }
    }
}
