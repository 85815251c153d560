/*
 * Declares the gateway service's lifecycle states and two contracts. One queries, starts and stops
 * the installed service. The other starts or stops the gateway task locally and waits, with a
 * timeout, until it is ready on a port.
 */
namespace Nexus.Gateway.Core;

public enum GatewayServiceState
{
    /// <summary>
    /// Unknown is the first member, so an unset GatewayServiceState defaults to it.
    /// </summary>
    Unknown,
    NotInstalled,
    Stopped,
    StartPending,
    StopPending,
    Running,
}

public interface IGatewayServiceController
{
    Task<GatewayServiceStatus> GetStatusAsync(CancellationToken cancellationToken);
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}

public interface IGatewayLocalControlService
{
    void StartGatewayTask();

    void TryStopGatewayTask();

    Task WaitForGatewayReadyAsync(int listenPort, TimeSpan timeout, CancellationToken cancellationToken);
}
