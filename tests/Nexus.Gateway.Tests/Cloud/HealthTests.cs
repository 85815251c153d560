/*
 * Checks that the file logging health entry reads Degraded while the log path cannot be written.
 * Once a later write succeeds, that entry turns Healthy, and the process and database entries are
 * Healthy as well.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using Nexus.Gateway.Tests.Host;

namespace Nexus.Gateway.Tests.Cloud;

public class HealthTests
{
    [Fact]
    public async Task Health_is_degraded_while_the_log_file_cannot_be_written()
    {
        var root = Directory.CreateTempSubdirectory("nexus-gw-").FullName;
        // A folder where the log file should be makes every write fail.
        Directory.CreateDirectory(Path.Combine(root, "data", "logs", "gateway.log"));
        using var host = new GatewayHost(root);

        var health = host.Get<HealthCheckService>();
        Assert.Equal(HealthStatus.Degraded, (await health.CheckHealthAsync()).Entries["file_logging"].Status);

        // The folder is removed and a warning is logged, so the file logger writes again and the
        // next check sees that success.
        Directory.Delete(Path.Combine(root, "data", "logs", "gateway.log"));
        host.Get<ILogger<HealthTests>>().LogWarning("written again");
        var report = await health.CheckHealthAsync();
        Assert.Equal(HealthStatus.Healthy, report.Entries["file_logging"].Status);
        Assert.Equal(HealthStatus.Healthy, report.Entries["runtime_process"].Status);
        Assert.Equal(HealthStatus.Healthy, report.Entries["gateway_db"].Status);
    }
}
