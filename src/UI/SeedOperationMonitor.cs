/*
 * Tracks the single seed or reseed that may run at one time, who started it, and its cancellation.
 * A semaphore with one slot decides who may start. A separate lock guards the snapshot, the
 * requester fields and the cancellation source, so readers see a consistent set. Each successful
 * TryBegin must be paired with exactly one Complete, and RequestCancel is honoured only between
 * the two.
 */
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.UI;

/// <summary>
/// Records when a long-running seed or reseed is in flight so the UI can render a banner and so a
/// second click during the run cannot start a parallel operation.
/// </summary>
public sealed class SeedOperationMonitor
{
    /// <summary>
    /// This is held from a successful TryBegin until Complete, possibly across threads. That is why
    /// a semaphore is used rather than a thread-bound lock.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly object _sync = new();
    /// <summary>
    /// Starts idle. After a run it keeps the finished snapshot until the next TryBegin replaces it.
    /// </summary>
    private SeedOperationSnapshot _current = SeedOperationSnapshot.Idle;
    /// <summary>
    /// Complete does not clear this, so the last run's requester stays readable after the run ends.
    /// </summary>
    private string? _requesterEmail;
    private string? _requesterName;
    private CancellationTokenSource? _cancellation;

    /// <summary>
    /// A point-in-time view of the run.
    /// </summary>
    public SeedOperationSnapshot Current
    {
        get
        {
            lock (_sync)
            {
                return _current;
            }
        }
    }

    /// <summary>The person who started the run, for the completion email.</summary>
    public string? RequesterEmail
    {
        get
        {
            lock (_sync)
            {
                return _requesterEmail;
            }
        }
    }

    public string? RequesterName
    {
        get
        {
            lock (_sync)
            {
                return _requesterName;
            }
        }
    }

    /// <summary>The active run's cancellation token, or none when nothing is running.</summary>
    public CancellationToken Token
    {
        get
        {
            lock (_sync)
            {
                // Once Complete has disposed the source, this returns CancellationToken.None,
                // which can never be cancelled.
                return _cancellation?.Token ?? CancellationToken.None;
            }
        }
    }

    /// <summary>
    /// Attempts to claim the seed slot. Returns <c>false</c> when another operation already holds it.
    /// A successful claim stays until <see cref="Complete"/> runs, so the caller must call that.
    /// </summary>
    public bool TryBegin(string name, string? requesterEmail = null, string? requesterName = null)
    {
        // Wait(0) does not block, so a second click during a run gets false at once.
        if (!_lock.Wait(0))
        {
            return false;
        }

        lock (_sync)
        {
            _current = new SeedOperationSnapshot(
                Name: name,
                IsRunning: true,
                StartedUtc: DateTime.UtcNow,
                CompletedUtc: null,
                Succeeded: null,
                Error: null,
                IsCancelling: false,
                Cancelled: false);
            _requesterEmail = requesterEmail;
            _requesterName = requesterName;
            // Each run gets a fresh source, so a cancel aimed at an earlier run cannot affect this
            // one.
            _cancellation = new CancellationTokenSource();
        }

        return true;
    }

    /// <summary>
    /// Asks the active run to stop. Returns <c>false</c> when nothing is running.
    /// </summary>
    public bool RequestCancel()
    {
        CancellationTokenSource? source;

        lock (_sync)
        {
            if (!_current.IsRunning || _cancellation == null)
            {
                return false;
            }

            // The snapshot shows cancelling before the token fires, so a status read sees it as
            // soon as the request is accepted.
            _current = _current with { IsCancelling = true };
            source = _cancellation;
        }

        // Cancel runs registered callbacks synchronously. Calling it after leaving the lock keeps
        // those callbacks from running while _sync is held. Complete may dispose the source in
        // between, and then the run has already ended.
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
            return false;
        }

        return true;
    }

    public void Complete(Exception? error = null)
    {
        lock (_sync)
        {
            // A run that was asked to stop and then throws is a cancellation, not a failure, so it
            // must not show red or claim the seed broke.
            var cancelled = error is OperationCanceledException && _cancellation?.IsCancellationRequested == true;

            _current = _current with
            {
                IsRunning = false,
                IsCancelling = false,
                CompletedUtc = DateTime.UtcNow,
                Succeeded = error == null,
                Cancelled = cancelled,
                Error = cancelled ? null : error?.Message
            };

            _cancellation?.Dispose();
            _cancellation = null;
        }

        // The slot is released only after the snapshot says the run has stopped, so a new TryBegin
        // never finds a stale running state.
        _lock.Release();
    }
}
