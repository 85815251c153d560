/*
 * Always reports Healthy. It attaches the process id, start time and managed-child flag from the
 * launch options as check data, so the check exposes process identity rather than judging it.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Nexus.Gateway.ServiceHost.Health;

internal sealed class GatewayRuntimeProcessHealthCheck : IHealthCheck
{
  private readonly GatewayRuntimeLaunchOptions _launchOptions;

  public GatewayRuntimeProcessHealthCheck(GatewayRuntimeLaunchOptions launchOptions)
  {
    _launchOptions = launchOptions;
  }

  public Task<HealthCheckResult> CheckHealthAsync(
      HealthCheckContext context,
      CancellationToken cancellationToken = default)
  {
    var data = new Dictionary<string, object>
    {
      ["processId"] = _launchOptions.ProcessId,
      ["processStartedAtUtc"] = _launchOptions.ProcessStartedAtUtc,
      ["managedChild"] = _launchOptions.IsManagedChild
    };

    // With no release id, the releaseId key is left out instead of being stored as null.
    if (_launchOptions.ReleaseId.HasValue)
      data["releaseId"] = _launchOptions.ReleaseId.Value;

    return Task.FromResult(HealthCheckResult.Healthy(data: data));
  }
}
