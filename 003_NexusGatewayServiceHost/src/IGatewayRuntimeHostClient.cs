/*
 * Declares calls to a runtime host: submit an update candidate for a receipt, then read or
 * acknowledge a plan's activation result. Also lists the modes the gateway runtime can launch in.
 */
using Nexus.Gateway.Core.RuntimeHost;

namespace Nexus.Gateway.ServiceHost;

internal interface IGatewayRuntimeHostClient
{
    Task<GatewayRuntimeCandidateReceipt> SubmitCandidateAsync(
        GatewayRuntimeSubmitCandidateRequest request,
        CancellationToken cancellationToken = default);

    Task<GatewayRuntimeActivationResult> GetResultAsync(
        GatewayRuntimePlanResultRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Acknowledging also returns the activation result.
    /// </summary>
    Task<GatewayRuntimeActivationResult> AckResultAsync(
        GatewayRuntimeAckResultRequest request,
        CancellationToken cancellationToken = default);
}

public enum GatewayRuntimeLaunchMode
{
    LegacyService,
    ManagedChild,
    ValidateUpdate,
    BootstrapDatabase
}
