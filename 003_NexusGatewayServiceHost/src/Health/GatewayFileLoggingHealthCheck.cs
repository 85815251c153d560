/*
 * Marks health Degraded if any registered FileLoggerProvider reports unhealthy writes, and Healthy
 * otherwise.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using Nexus.Gateway.ServiceHost.Logging;

namespace Nexus.Gateway.ServiceHost.Health;

internal sealed class GatewayFileLoggingHealthCheck : IHealthCheck
{
    private readonly IEnumerable<ILoggerProvider> _providers;

    public GatewayFileLoggingHealthCheck(IEnumerable<ILoggerProvider> providers)
    {
        _providers = providers;
    }

    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        // Providers of other types are ignored. With no FileLoggerProvider registered, Any returns
        // false and the check reports Healthy.
        var failing = _providers
            .OfType<FileLoggerProvider>()
            .Any(provider => !provider.IsWriteHealthy);

        return Task.FromResult(failing
            ? HealthCheckResult.Degraded("File logging is unavailable; bounded retries are active.")
            : HealthCheckResult.Healthy());
    }
}
