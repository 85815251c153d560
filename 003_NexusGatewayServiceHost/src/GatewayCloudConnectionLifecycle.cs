/*
 * Keeps one replaceable cloud hub connection at a time, together with a cancellation generation
 * and a set of tracked in-flight operations. EnsureConnectedAsync, ResetAsync and DisposeAsync are
 * serialized by a one-slot semaphore and share one retirement path. BeginRetirement stops
 * admission and cancels the generation. FinishRetirementAsync waits, within the drain budget,
 * before clearing the connection state. InvokeAsync and EnterCallback run outside the semaphore
 * and admit work under a separate lock only while messages are accepted, so every admitted task is
 * awaited by the retirement that follows. GatewayCloudBudgets supplies the time limits and a retry
 * backoff.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR.Client;

namespace Nexus.Gateway.ServiceHost;

internal sealed record GatewayCloudBudgets
{
    public TimeSpan Connect { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan Invocation { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// How long a connection may stay Connecting or Reconnecting before it is retired and replaced.
    /// It is measured from the first EnsureConnectedAsync call that saw it in that state.
    /// </summary>
    public TimeSpan Reconnecting { get; init; } = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Upper bound that FinishRetirementAsync waits for a retirement before throwing
    /// TimeoutException; DisposeAsync does not apply it.
    /// </summary>
    public TimeSpan Drain { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Backoff starts at 5 s, doubles per failed attempt, is capped at 30 s, and gets up to 999 ms
    /// of jitter. Attempt 1 gives 5 s, 2 gives 10 s, 3 gives 20 s, and 4 or later give 30 s because
    /// 5&lt;&lt;3 = 40 is capped. Zero or negative counts clamp to the 5 s step.
    /// </summary>
    public static TimeSpan RetryDelay(int failedAttempts)
    {
        int envelope = Math.Min(30, 5 << Math.Clamp(failedAttempts - 1, 0, 3)) * 1000;
        return TimeSpan.FromMilliseconds(envelope + Random.Shared.Next(1_000));
    }
}

internal sealed class GatewayCloudConnectionLifecycle : IAsyncDisposable
{
    private readonly Func<IGatewayCloudConnection> _factory;
    private readonly GatewayCloudBudgets _budgets;
    private readonly Action<string>? _progress;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Serializes EnsureConnectedAsync, ResetAsync and DisposeAsync, so the connection, start and
    /// retirement fields change only while it is held.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Guards _acceptsMessages and _generation during admission in InvokeAsync and EnterCallback,
    /// so nothing is admitted after BeginRetirement has cleared the flag.
    /// </summary>
    private readonly object _operationsSync = new();
    /// <summary>
    /// Used as a set of in-flight invocations and callback leases; RetireAsync awaits its keys.
    /// </summary>
    private readonly ConcurrentDictionary<Task, byte> _operations = new();
    private IGatewayCloudConnection? _connection;
    private CancellationTokenSource? _generation;
    private Task? _start;
    private Task? _retirement;
    /// <summary>
    /// Timestamp from _clock when the current connection was first seen Connecting or Reconnecting;
    /// it is null once connected or retired.
    /// </summary>
    private long? _unconnectedSince;
    private volatile bool _acceptsMessages;
    private bool _disposed;

    public GatewayCloudConnectionLifecycle(Func<IGatewayCloudConnection> factory, GatewayCloudBudgets budgets, TimeProvider? clock = null, Action<string>? progress = null)
    {
        _factory = factory;
        _budgets = budgets;
        _progress = progress;
        _clock = clock ?? TimeProvider.System;
    }

    public bool AcceptsMessages => _acceptsMessages;

    public CancellationToken ConnectionCancellation
    {
        get
        {
            lock (_operationsSync)
            {
                // With no generation, callers get a token that is already canceled rather than one
                // that never fires.
                return _generation?.Token ?? new CancellationToken(canceled: true);
            }
        }
    }

    /// <summary>
    /// Returns null when messages are not accepted or isCurrent reports false. isCurrent runs under
    /// the lock, so its answer and the admission agree. Disposing the lease completes the tracked
    /// task and lets retirement finish, and disposing it twice is harmless because TrySetResult and
    /// TryRemove tolerate repeats.
    /// </summary>
    public IDisposable? EnterCallback(Func<bool> isCurrent)
    {
        TaskCompletionSource completion;
        lock (_operationsSync)
        {
            if (!_acceptsMessages || !isCurrent())
            {
                return null;
            }
            // RunContinuationsAsynchronously keeps whatever awaits this task, such as RetireAsync,
            // from running inline on the thread that disposes the lease.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _operations.TryAdd(completion.Task, 0);
        }

        return new CallbackLease(() =>
        {
            completion.TrySetResult();
            _operations.TryRemove(completion.Task, out _);
        });
    }

    private sealed class CallbackLease : IDisposable
    {
        private readonly Action _complete;

        public CallbackLease(Action complete)
        {
            _complete = complete;
        }

        public void Dispose()
        {
            _complete();
        }
    }

    /// <summary>
    /// Returns true only when this call started a connection that completed, and false when already
    /// connected or still within the reconnect budget. On start failure or timeout it begins
    /// retirement and rethrows, and the next call first waits for that retirement.
    /// </summary>
    public async Task<bool> EnsureConnectedAsync(CancellationToken cancellationToken)
    {
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // A stalled or failed retirement must poison this attempt before any
            // replacement work. It must not leave client and generation missing.
            await FinishRetirementAsync(cancellationToken);

            if (_connection is not null && _connection.State is HubConnectionState.Reconnecting or HubConnectionState.Connecting)
            {
                // The first observation stores the timestamp and later calls measure from it; with
                // default budgets, a connection still Reconnecting 90 s after that is retired.
                var unconnectedSince = _unconnectedSince ?? _clock.GetTimestamp();
                _unconnectedSince ??= unconnectedSince;
                if (_clock.GetElapsedTime(unconnectedSince) < _budgets.Reconnecting)
                {
                    return false;
                }
                _progress?.Invoke("reconnect_deadline");
                BeginRetirement();
                await FinishRetirementAsync(cancellationToken);
            }

            if (_connection?.State == HubConnectionState.Connected)
            {
                _unconnectedSince = null;
                return false;
            }
            // A connection that was started but is neither connected nor connecting, for example
            // disconnected, is replaced rather than restarted.
            if (_connection is not null && _start is not null)
            {
                BeginRetirement();
                await FinishRetirementAsync(cancellationToken);
            }

            if (_connection is null)
            {
                // A fresh generation per connection means cancelling it on retirement affects only
                // work admitted for that connection.
                _generation = new CancellationTokenSource();
                _connection = _factory();
                _acceptsMessages = true;
            }
            // The start is cancelled by the caller, by retirement of the generation, or after the
            // connect budget.
            using var startCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _generation!.Token);
            startCancellation.CancelAfter(_budgets.Connect);
            _progress?.Invoke("connect_started");
            _start = _connection.StartAsync(startCancellation.Token);
            try
            {
                // WaitAsync applies its own connect timeout in case StartAsync ignores the token;
                // the resulting TimeoutException lands in the catch below.
                await _start.WaitAsync(_budgets.Connect, cancellationToken);
                _unconnectedSince = null;
                _progress?.Invoke("connect_completed");
                return true;
            }
            catch
            {
                // Cancelling the start keeps RetireAsync, which awaits it, from waiting on the
                // abandoned attempt.
                startCancellation.Cancel();
                _progress?.Invoke("connect_failed_or_cancelled");
                BeginRetirement();
                throw;
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Runs invoke with a token canceled by the caller, by retirement or after the invocation
    /// budget. It throws InvalidOperationException when no generation accepts messages.
    /// </summary>
    public async Task InvokeAsync(Func<CancellationToken, Task> invoke, CancellationToken cancellationToken)
    {
        // Create the application task while the generation owns it, then admit
        // that exact task. A callback that has already begun keeps its
        // generation-linked token and therefore observes reset cancellation.
        CancellationTokenSource linked;
        Task task;
        lock (_operationsSync)
        {
            if (!_acceptsMessages || _generation is null)
            {
                throw new InvalidOperationException("Cloud connection is retiring.");
            }

            linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _generation.Token);
            linked.CancelAfter(_budgets.Invocation);
            try
            {
                // invoke runs while the lock is held, so retirement cannot clear the flag between
                // the check and the tracking of this task.
                task = invoke(linked.Token);
            }
            catch
            {
                linked.Dispose();
                throw;
            }
            _operations.TryAdd(task, 0);
        }

        // The continuation owns cleanup: it observes any fault, untracks the task and disposes the
        // linked source, whether or not the caller is still waiting.
        _ = task.ContinueWith(completed =>
        {
            _ = completed.Exception;
            _operations.TryRemove(completed, out _);
            linked.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        try
        {
            await task.WaitAsync(_budgets.Invocation, cancellationToken);
        }
        catch
        {
            // On timeout or caller cancellation this signals the still-running task; the
            // continuation may already have disposed the source.
            try { linked.Cancel(); } catch (ObjectDisposedException) { }
            throw;
        }
    }

    /// <summary>
    /// Retires the current connection, if any, and waits for it within the drain budget, so the
    /// next EnsureConnectedAsync builds a new one.
    /// </summary>
    public async Task ResetAsync(CancellationToken cancellationToken)
    {
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            BeginRetirement();
            await FinishRetirementAsync(cancellationToken);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private void BeginRetirement()
    {
        // A retirement already under way, or no connection at all, leaves the state unchanged, so
        // repeated calls are harmless.
        if (_retirement is not null || _connection is null)
        {
            return;
        }
        lock (_operationsSync)
        {
            _acceptsMessages = false;
        }
        _progress?.Invoke("retirement_started");
        // Cancelling the generation reaches the start attempt and every invocation token linked to
        // it.
        _generation!.Cancel();
        _retirement = RetireAsync(_connection, _start);
        // Observing faults keeps a retirement that nobody awaits from raising unobserved task
        // exceptions.
        _ = _retirement.ContinueWith(t => _ = t.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Disposes the connection first, then waits out the start and all tracked operations,
    /// swallowing their failures. The keys are a snapshot taken after admission has stopped.
    /// </summary>
    private async Task RetireAsync(IGatewayCloudConnection connection, Task? start)
    {
        await connection.DisposeAsync();
        if (start is not null)
        {
            try { await start; }
            catch { }
        }
        try { await Task.WhenAll(_operations.Keys); }
        catch { }
    }

    /// <summary>
    /// On timeout or caller cancellation the fields stay set, so later calls wait on the same
    /// retirement again. Only a completed retirement clears the connection and generation.
    /// </summary>
    private async Task FinishRetirementAsync(CancellationToken cancellationToken)
    {
        if (_retirement is null) return;
        try
        {
            await _retirement.WaitAsync(_budgets.Drain, cancellationToken);
        }
        catch (TimeoutException)
        {
            _progress?.Invoke("retirement_still_pending");
            throw;
        }
        _retirement = null;
        _start = null;
        _connection = null;
        _unconnectedSince = null;
        var generation = _generation;
        // The field is cleared under the lock before disposal, so ConnectionCancellation and
        // admission never read Token from a disposed source.
        lock (_operationsSync) _generation = null;
        generation?.Dispose();
        _progress?.Invoke("retirement_completed");
    }

    /// <summary>
    /// Marks the instance disposed, so later EnsureConnectedAsync calls throw
    /// ObjectDisposedException. It then waits for retirement with no token or drain budget.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            _disposed = true;
            BeginRetirement();
            if (_retirement is not null) await _retirement;
            var generation = _generation;
            lock (_operationsSync) _generation = null;
            generation?.Dispose();
        }
        finally
        {
            _lifecycle.Release();
        }
    }
}
