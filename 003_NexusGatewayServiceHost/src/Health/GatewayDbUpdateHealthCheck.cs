/*
 * Reports gateway database health by having the config store probe continuity against the expected
 * instance id and schema version bounds from launch options. The same result data is attached
 * whether the check passes or fails.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
namespace Nexus.Gateway.ServiceHost.Health;
internal sealed class GatewayDbUpdateHealthCheck : IHealthCheck
{
private readonly GatewayConfigStore _store;
private readonly GatewayRuntimeLaunchOptions _launchOptions;
public GatewayDbUpdateHealthCheck(
GatewayConfigStore store,
GatewayRuntimeLaunchOptions launchOptions)
{
_store = store;
_launchOptions = launchOptions;
}
public async Task<HealthCheckResult> CheckHealthAsync(
HealthCheckContext context,
CancellationToken cancellationToken = default)
{
var probe = await _store.ProbeContinuityAsync(
_launchOptions.ExpectedDatabaseInstanceId,
_launchOptions.ExpectedDatabaseSchemaMin,
_launchOptions.ExpectedDatabaseSchemaMax,
cancellationToken);
// The read/write probe result is always reported; instance id and schema version are added only
// when the probe returned them.
var data = new Dictionary<string, object?>
{
["readWriteProbe"] = probe.ReadWriteProbe
};
if (probe.DatabaseInstanceId.HasValue)
{
data["databaseInstanceId"] = probe.DatabaseInstanceId.Value;
}
if (probe.DatabaseSchemaVersion.HasValue)
{
data["databaseSchemaVersion"] = probe.DatabaseSchemaVersion.Value;
}
// A null probe message falls back to a fixed failure text.
return probe.IsHealthy
? HealthCheckResult.Healthy(data: data)
: HealthCheckResult.Unhealthy(probe.Message ?? "Gateway DB continuity check failed.", data: data);
}
}
