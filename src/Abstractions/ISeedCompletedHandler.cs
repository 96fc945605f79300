/*
 * A single hook called after a seed run finishes, with cancellation.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Runs once a seed run has completed.</summary>
public interface ISeedCompletedHandler
{
    Task HandleAsync(CancellationToken ct = default);
}
