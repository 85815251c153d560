using Nexus.Gateway.Core;
using Nexus.Gateway.ServiceHost;

namespace Nexus.Gateway.Tests.Host;

public class HostStartTests
{
    [Fact]
    public async Task Health_answers_healthy_on_an_empty_data_folder()
    {
        using var host = new GatewayHost();
        var response = await host.CreateClient().GetAsync("/health");
        Assert.Equal("Healthy", await response.Content.ReadAsStringAsync());
        Assert.Equal(Path.Combine(host.ProductionDataRoot), host.Get<GatewayStoragePaths>().DataRoot);
    }
}
