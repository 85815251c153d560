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

        var response = await host.CreateClient().GetAsync("/health");
        Assert.Equal("Degraded", await response.Content.ReadAsStringAsync());

        Directory.Delete(Path.Combine(root, "data", "logs", "gateway.log"));
        host.Get<ILogger<HealthTests>>().LogWarning("written again");
        Assert.Equal("Healthy", await (await host.CreateClient().GetAsync("/health")).Content.ReadAsStringAsync());
    }
}
