/*
 * Defines the contract for queuing cloud work to run after a request, an executor that runs one
 * queued item, and the kinds of work. Each TryQueue method reports with its bool whether the work
 * was accepted, so callers must handle false. The kind enum has one member per TryQueue method.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Nexus.Shared.DTOs.AuthorityV2;
using System.Threading.Channels;

namespace Nexus.Gateway.ServiceHost;

public interface IGatewayDeferredCloudWorkQueue
{
    bool TryQueueSessionAuthoritySyncAfterResponse(string mac, int workstationId);
    bool TryQueueStatusPush(string mac, bool includeAuthPayload = true);
    bool TryQueueSessionAuthorityRecoveryAfterStart(string mac);
    bool TryQueueSessionPresentationRecovery();
    bool TryQueueAuthorityReportedState(EdgeReportedStateV1 reportedState);
}

internal interface IGatewayDeferredCloudWorkExecutor
{
    Task ExecuteAsync(
        GatewayDeferredCloudWorkItem item,
        CancellationToken cancellationToken);
}

internal enum GatewayDeferredCloudWorkKind
{
    SessionAuthoritySyncAfterResponse,
    StatusPush,
    SessionAuthorityRecoveryAfterStart,
    SessionPresentationRecovery,
    AuthorityReportedState
}
