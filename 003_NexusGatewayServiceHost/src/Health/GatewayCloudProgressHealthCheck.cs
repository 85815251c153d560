/*
 * Reports Healthy while the connectivity store has a fresh cloud heartbeat and Degraded otherwise.
 * It never reports Unhealthy, and it reads the store anew on each call.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Nexus.Gateway.ServiceHost.Health;

internal sealed class GatewayCloudProgressHealthCheck : IHealthCheck
{
  private readonly GatewayConnectivityStateStore _state;
  public GatewayCloudProgressHealthCheck(GatewayConnectivityStateStore state)
  {
    _state = state;
  }
  public Task<HealthCheckResult> CheckHealthAsync(
      HealthCheckContext context,
      CancellationToken cancellationToken = default)
  {
    return Task.FromResult(_state.HasFreshHeartbeat
        ? HealthCheckResult.Healthy()
        : HealthCheckResult.Degraded("Cloud heartbeat is missing, failed or stale."));
  }
}
