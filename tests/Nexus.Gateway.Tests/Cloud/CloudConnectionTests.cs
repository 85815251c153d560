/*
 * Tests the gateway's link to the cloud. A presentation pushed over the cloud connection is stored
 * and forwarded to a subscribed shell. Health reads Degraded until a cloud stub answers at the
 * configured address. The profile switch service refuses bad requests and prepares separate
 * storage for staging. The switch tests run a GatewayHost over a temporary root, and the token
 * file under its data folder is what marks the gateway as paired.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Nexus.Gateway.CloudStub;
using Microsoft.AspNetCore.SignalR.Client;
using Nexus.Gateway.Core;
using Nexus.Gateway.ServiceHost;
using Nexus.Gateway.Tests.Host;
using Nexus.Gateway.Tests.Shells;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.Tests.Cloud;

public class CloudConnectionTests
{
    [Fact]
    public async Task A_presentation_the_cloud_pushes_is_stored_and_reaches_the_shell_and_an_invalid_one_is_not()
    {
        await using var hosts = await ShellsHost.StartAsync();
        await hosts.StoreAuthorityAsync(Authorities.Delivery(Guid.NewGuid()));
        var shell = await hosts.ConnectShellAsync(await hosts.IssueTokenAsync(), "session_presentation_v1");
        var updates = new List<SessionPresentationEnvelope>();
        shell.On<SessionPresentationEnvelope>(SessionPresentationContracts.LocalEventName, updates.Add);
        var connectivity = hosts.Gateway.Get<GatewayConnectivityStateStore>();
        // Waiting for a fresh heartbeat ensures the cloud connection is up before the admin pushes
        // begin.
        await ShellsHost.WaitUntilAsync(() => connectivity.HasFreshHeartbeat);

        // The first push names club 99 and the second uses the default club. Only version 2 may
        // reach the shell, which is why exactly one update is expected and the stored envelope is
        // version 2.
        await hosts.Admin.PostAsJsonAsync("/admin/push-presentation", Authorities.Presentation(1, clubId: 99));
        await hosts.Admin.PostAsJsonAsync("/admin/push-presentation", Authorities.Presentation(2));
        await ShellsHost.WaitUntilAsync(() => updates.Count > 0);

        Assert.Equal(2, Assert.Single(updates).Version);
        var stored = await hosts.Gateway.Get<SessionPresentationService>().GetStoredAsync(ShellsHost.Mac, CancellationToken.None);
        Assert.Equal(2, stored!.Envelope.Version);
        await shell.DisposeAsync();
    }

    [Fact]
    public async Task Health_is_degraded_while_the_cloud_is_down_and_healthy_once_connected()
    {
        // Binding port 0 and then stopping the listener yields a free loopback port with nothing
        // listening, so the gateway starts against an unreachable cloud.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        using var host = new GatewayHost(settings: new()
        {
            ["Gateway:ApiBaseUri"] = url,
            ["Gateway:AccessToken"] = "gateway-access-token",
            ["Gateway:ClubId"] = "7",
        });
        var http = host.CreateClient();
        Assert.Equal("Degraded", await (await http.GetAsync("/health")).Content.ReadAsStringAsync());

        // Starting the stub on that same URL makes the cloud reachable, and health is then polled
        // until it reads Healthy.
        await using var stub = CloudStubApp.Create(["--urls", url]);
        await stub.StartAsync();
        await ShellsHost.WaitUntilAsync(async () => await (await http.GetAsync("/health")).Content.ReadAsStringAsync() == "Healthy");
    }

    [Fact]
    public async Task Profile_switch_refuses_without_confirmation_unknown_profile_and_while_paired()
    {
        var root = Directory.CreateTempSubdirectory("nexus-gw-").FullName;
        var dataRoot = Path.Combine(root, "data");
        Directory.CreateDirectory(dataRoot);
        using (var host = new GatewayHost(root))
        {
            var service = host.Get<GatewayCloudProfileSwitchService>();
            // Three refusals and one no-op are checked. Without confirmation the error is
            // INVALID_ARGUMENT, and an unknown profile gives CLOUD_PROFILE_INVALID. Switching to
            // production while already on it needs no restart.
            Assert.Equal("INVALID_ARGUMENT", (await Assert.ThrowsAsync<GatewayException>(
                () => service.SwitchAsync("staging", confirm: false, CancellationToken.None))).Code);
            Assert.Equal("CLOUD_PROFILE_INVALID", (await Assert.ThrowsAsync<GatewayException>(
                () => service.SwitchAsync("qa", confirm: true, CancellationToken.None))).Code);
            Assert.False((await service.SwitchAsync("production", confirm: true, CancellationToken.None)).RequiresRestart);

            // A stored token marks the gateway as paired, and switching is then refused with
            // CLOUD_PROFILE_PAIRED. The file is deleted before the host is disposed.
            File.WriteAllText(GatewayDataPaths.GetTokenPath(dataRoot), """{"token":"t","clubId":7}""");
            Assert.Equal("CLOUD_PROFILE_PAIRED", (await Assert.ThrowsAsync<GatewayException>(
                () => service.SwitchAsync("staging", confirm: true, CancellationToken.None))).Code);
            File.Delete(GatewayDataPaths.GetTokenPath(dataRoot));
        }
    }

    [Fact]
    public async Task Switching_to_staging_prepares_its_storage_and_the_next_start_runs_on_it()
    {
        var root = Directory.CreateTempSubdirectory("nexus-gw-").FullName;
        var stagingRoot = GatewayDataPaths.GetStagingDataRoot(Path.Combine(root, "data"));
        Directory.CreateDirectory(stagingRoot);
        // A leftover pairing in the staging root must not survive the switch.
        File.WriteAllText(GatewayDataPaths.GetTokenPath(stagingRoot), "old staging pairing");

        using (var host = new GatewayHost(root))
        {
            // "Staging" is capitalized to show the profile name is matched without regard to case.
            var result = await host.Get<GatewayCloudProfileSwitchService>().SwitchAsync("Staging", confirm: true, CancellationToken.None);
            Assert.True(result.RequiresRestart && result.RequiresPairing);
        }

        // After the switch the staging root has its own database and no old token. A host started
        // on the same root then runs on the staging data root.
        Assert.True(File.Exists(Path.Combine(stagingRoot, "gateway.db")));
        Assert.False(File.Exists(GatewayDataPaths.GetTokenPath(stagingRoot)));
        using var restarted = new GatewayHost(root);
        Assert.Equal(stagingRoot, restarted.Get<GatewayStoragePaths>().DataRoot);
    }
}
