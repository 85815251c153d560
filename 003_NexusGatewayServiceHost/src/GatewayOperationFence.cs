/*
 * Tracks named critical operations that are in flight and lets one drain request close entry to
 * new ones, completing once the in-flight count reaches zero or a timeout elapses. Callers enter
 * through EnterCriticalOperation and leave by disposing the returned lease, which calls back into
 * ExitCriticalOperation. DrainAsync installs a DrainAttempt that the exit path and a background
 * timer race to complete. Counters and the current attempt are read and written only under one
 * lock, and task completions are set after that lock is released. A drain that finishes as drained
 * stays installed, so entry keeps being refused, while a timed-out drain is cleared and entry
 * reopens.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Nexus.Gateway.ServiceHost;

public sealed class GatewayOperationFence
{
    private readonly object _sync = new();
    /// <summary>
    /// Per-name counts of open leases whose values always sum to _activeOperationCount; a name is
    /// removed when its count returns to zero, so no entry holds zero or less.
    /// </summary>
    private readonly Dictionary<string, int> _activeOperations = new(StringComparer.Ordinal);
    /// <summary>
    /// The one drain that is waiting or already drained; null when no drain has been requested or
    /// the last one timed out.
    /// </summary>
    private DrainAttempt? _drainAttempt;
    private int _activeOperationCount;

    internal IDisposable EnterCriticalOperation(string operationName)
    {
        if (string.IsNullOrWhiteSpace(operationName))
        {
            throw new ArgumentException("Critical operation name is required.", nameof(operationName));
        }

        // Trimming makes " sync " and "sync" share one counter, and the lease keeps the trimmed
        // name so its exit decrements the same key.
        var operation = operationName.Trim();
        lock (_sync)
        {
            // Any installed attempt, whether still waiting or already drained, refuses new
            // critical operations.
            if (_drainAttempt is not null)
            {
                throw new GatewayDrainingException(operation, _drainAttempt.OperationId);
            }

            _activeOperationCount++;
            // A missing name yields count 0, so the first entry stores 1 and a second concurrent
            // "sync" stores 2.
            _activeOperations.TryGetValue(operation, out var count);
            _activeOperations[operation] = count + 1;
        }

        // Disposing this lease once balances this entry; the lease is created after the lock is
        // released.
        return new CriticalOperationLease(this, operation);
    }

    /// <summary>
    /// Starts or joins the drain named by operationId and returns a task carrying the final fence
    /// state. A repeat call with the same id gets the same attempt's task, a different id while one
    /// is installed throws a conflict, and cancelling the token ends only this caller's wait, not
    /// the drain.
    /// </summary>
    internal Task<GatewayDrainFenceResult> DrainAsync(string operationId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!Guid.TryParse(operationId, out var parsed) || parsed == Guid.Empty)
        {
            throw new ArgumentException("Drain operation id must be a non-empty UUID.", nameof(operationId));
        }

        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout), "Drain timeout must be positive.");
        }

        // The "D" form gives one canonical text, so a braced or upper-case spelling of the same
        // UUID matches the installed id.
        var normalized = parsed.ToString("D");
        DrainAttempt attempt;
        GatewayDrainFenceResult? completed = null;
        var startTimeout = false;

        lock (_sync)
        {
            if (_drainAttempt is not null)
            {
                if (!string.Equals(_drainAttempt.OperationId, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    throw new GatewayDrainConflictException(normalized, _drainAttempt.OperationId);
                }

                attempt = _drainAttempt;
            }
            else
            {
                attempt = new DrainAttempt(normalized);
                _drainAttempt = attempt;
                // With nothing in flight the drain completes at once and no timer is started.
                if (_activeOperationCount == 0)
                {
                    attempt.State = DrainAttemptState.Drained;
                    completed = BuildResult(attempt, drained: true);
                }
                else
                {
                    startTimeout = true;
                }
            }
        }

        if (completed is not null)
        {
            attempt.Completion.TrySetResult(completed);
        }
        else if (startTimeout)
        {
            // The timer is not cancelled if the drain finishes earlier; CompleteOnTimeoutAsync
            // re-checks state and then does nothing.
            _ = CompleteOnTimeoutAsync(attempt, timeout);
        }

        return cancellationToken.CanBeCanceled
            ? attempt.Completion.Task.WaitAsync(cancellationToken)
            : attempt.Completion.Task;
    }

    internal GatewayOperationFenceSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            return new GatewayOperationFenceSnapshot(
                _drainAttempt is not null,
                _drainAttempt?.OperationId,
                _activeOperationCount,
                new Dictionary<string, int>(_activeOperations, StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Waits the full timeout, then completes the attempt as not drained only if it is still
    /// installed and still waiting; otherwise the exit path already completed it. Clearing
    /// _drainAttempt reopens entry and lets a later drain with any id start afresh.
    /// </summary>
    private async Task CompleteOnTimeoutAsync(DrainAttempt attempt, TimeSpan timeout)
    {
        await Task.Delay(timeout).ConfigureAwait(false);
        GatewayDrainFenceResult? result = null;

        lock (_sync)
        {
            if (!ReferenceEquals(_drainAttempt, attempt) || attempt.State != DrainAttemptState.Waiting)
            {
                return;
            }

            attempt.State = DrainAttemptState.TimedOut;
            result = BuildResult(attempt, drained: false);
            _drainAttempt = null;
        }

        attempt.Completion.TrySetResult(result);
    }

    /// <summary>
    /// Undoes one EnterCriticalOperation for the name and, if that drops the total to zero while a
    /// drain waits, marks the drain as drained.
    /// </summary>
    private void ExitCriticalOperation(string operationName)
    {
        GatewayDrainFenceResult? completed = null;
        DrainAttempt? attempt = null;

        lock (_sync)
        {
            // An exit with no matching entry, including an unknown name, throws instead of letting
            // counts go negative.
            if (_activeOperationCount <= 0
                || !_activeOperations.TryGetValue(operationName, out var count)
                || count <= 0)
            {
                throw new InvalidOperationException("Gateway critical operation lease is unbalanced.");
            }

            _activeOperationCount--;
            // Example: {sync: 2} becomes {sync: 1}; a further exit removes the key.
            if (count == 1)
            {
                _activeOperations.Remove(operationName);
            }
            else
            {
                _activeOperations[operationName] = count - 1;
            }

            if (_activeOperationCount == 0 && _drainAttempt?.State == DrainAttemptState.Waiting)
            {
                attempt = _drainAttempt;
                attempt.State = DrainAttemptState.Drained;
                completed = BuildResult(attempt, drained: true);
            }
        }

        attempt?.Completion.TrySetResult(completed);
    }

    /// <summary>
    /// Called only under the lock; the dictionary copy keeps the result fixed against later entries
    /// and exits. A drained result has count 0 and an empty map, while a timeout result lists what
    /// was still open.
    /// </summary>
    private GatewayDrainFenceResult BuildResult(DrainAttempt attempt, bool drained)
    {
        return new GatewayDrainFenceResult(
            attempt.OperationId,
            drained,
            _activeOperationCount,
            new Dictionary<string, int>(_activeOperations, StringComparer.Ordinal));
    }

    private enum DrainAttemptState
    {
        Waiting,
        Drained,
        TimedOut,
    }

    private sealed class DrainAttempt
    {
        public DrainAttempt(string operationId)
        {
            OperationId = operationId;
        }

        public string OperationId { get; }
        public DrainAttemptState State { get; set; }
        public TaskCompletionSource<GatewayDrainFenceResult> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class CriticalOperationLease : IDisposable
    {
        private GatewayOperationFence? _owner;
        private readonly string _operationName;

        public CriticalOperationLease(GatewayOperationFence owner, string operationName)
        {
            _owner = owner;
            _operationName = operationName;
        }

        public void Dispose()
        {
            // Exchange clears the owner atomically, so a second or concurrent Dispose does nothing
            // instead of unbalancing the counts.
            Interlocked.Exchange(ref _owner, null)?.ExitCriticalOperation(_operationName);
        }
    }
}

/// <summary>
/// Point-in-time state returned by GetSnapshot; ActiveOperations is a separate copy of the fence's
/// map.
/// </summary>
internal sealed record GatewayOperationFenceSnapshot(
    bool IsDraining,
    string? OperationId,
    int ActiveOperationCount,
    IReadOnlyDictionary<string, int> ActiveOperations);

internal sealed record GatewayDrainFenceResult(
    string OperationId,
    bool Drained,
    int ActiveOperationCount,
    IReadOnlyDictionary<string, int> ActiveOperations);

/// <summary>
/// Thrown by EnterCriticalOperation while a drain is installed; carries the refused name and the
/// drain's id.
/// </summary>
internal sealed class GatewayDrainingException : InvalidOperationException
{
    public GatewayDrainingException(string operationName, string drainOperationId)
        : base($"Gateway is draining and cannot start critical operation '{operationName}'.")
    {
        OperationName = operationName;
        DrainOperationId = drainOperationId;
    }

    public string OperationName { get; }
    public string DrainOperationId { get; }
}

/// <summary>
/// Thrown by DrainAsync when a drain with a different id is already installed.
/// </summary>
internal sealed class GatewayDrainConflictException : InvalidOperationException
{
    public GatewayDrainConflictException(string requestedOperationId, string activeOperationId)
        : base("A different gateway drain operation is already active.")
    {
        RequestedOperationId = requestedOperationId;
        ActiveOperationId = activeOperationId;
    }

    public string RequestedOperationId { get; }
    public string ActiveOperationId { get; }
}
