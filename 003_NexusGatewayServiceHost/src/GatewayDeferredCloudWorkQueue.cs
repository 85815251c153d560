/*
 * Backs the deferred-work queue with an in-memory channel that a hosted background loop drains.
 * The loop hands each item to the executor, which maps it to its work.
 */
using System.Threading.Channels;
using Nexus.Shared.DTOs.AuthorityV2;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// An item carries only its kind, so any arguments passed to a TryQueue method are not kept with
/// the queued work.
/// </summary>
internal sealed record GatewayDeferredCloudWorkItem(GatewayDeferredCloudWorkKind Kind);

/// <summary>
/// Queues cloud work to run after the request that asked for it has answered, and drains it in the
/// background one item at a time. Only kinds whose work the gateway holds are accepted; the
/// TryQueue methods of the others return false.
/// </summary>
internal sealed class GatewayDeferredCloudWorkQueue(
    IGatewayDeferredCloudWorkExecutor executor,
    ILogger<GatewayDeferredCloudWorkQueue> logger) : BackgroundService, IGatewayDeferredCloudWorkQueue
{
    /// <summary>
    /// The channel is unbounded and nothing in this class completes its writer, so TryWrite
    /// succeeds and items stay in memory until the loop reads them.
    /// </summary>
    private readonly Channel<GatewayDeferredCloudWorkItem> _items = Channel.CreateUnbounded<GatewayDeferredCloudWorkItem>();

    public bool TryQueueSessionAuthoritySyncAfterResponse(string mac, int workstationId) => false;

    public bool TryQueueStatusPush(string mac, bool includeAuthPayload = true) => false;

    public bool TryQueueSessionAuthorityRecoveryAfterStart(string mac) => false;

    public bool TryQueueAuthorityReportedState(EdgeReportedStateV1 reportedState) => false;

    public bool TryQueueSessionPresentationRecovery()
        => _items.Writer.TryWrite(new GatewayDeferredCloudWorkItem(GatewayDeferredCloudWorkKind.SessionPresentationRecovery));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancelling stoppingToken ends ReadAllAsync with an OperationCanceledException, and any
        // items still in the channel are never run.
        await foreach (var item in _items.Reader.ReadAllAsync(stoppingToken))
        {
            // Awaiting each item before reading the next keeps execution strictly one at a time in
            // queue order. Outside shutdown, a failing item is logged and the loop moves on.
            // During shutdown, the exception filter lets the failure escape and end the loop.
            try
            {
                await executor.ExecuteAsync(item, stoppingToken);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(exception, "Deferred cloud work failed. kind={Kind}", item.Kind);
            }
        }
    }
}

internal sealed class GatewayDeferredCloudWorkExecutor(SessionPresentationRecoveryService presentationRecovery)
    : IGatewayDeferredCloudWorkExecutor
{
    /// <summary>
    /// Only SessionPresentationRecovery maps to work. Any other kind throws NotSupportedException,
    /// and when that happens inside the queue loop it is logged as a warning.
    /// </summary>
    public Task ExecuteAsync(GatewayDeferredCloudWorkItem item, CancellationToken cancellationToken)
        => item.Kind switch
        {
            GatewayDeferredCloudWorkKind.SessionPresentationRecovery
                => presentationRecovery.SyncConnectedShellsAsync("deferred_recovery", cancellationToken),
            _ => throw new NotSupportedException($"No work is held for deferred kind {item.Kind}.")
        };
}
