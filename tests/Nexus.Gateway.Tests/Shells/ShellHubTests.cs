using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Nexus.Gateway.ServiceHost;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.Tests.Shells;

public class ShellHubTests
{
    [Fact]
    public async Task Tariff_price_warning_reaches_every_shell_connected_for_the_mac_and_leaves_with_it()
    {
        await using var hosts = await ShellsHost.StartAsync();
        var token = await hosts.IssueTokenAsync();
        var received = new List<TaskCompletionSource>();
        var shells = new List<HubConnection>();
        // Two shells for the same mac, one advertising session_presentation_v1 and one with no
        // capabilities, so the warning has to reach both whatever they advertise.
        foreach (var capabilities in new[] { "session_presentation_v1", "" })
        {
            var shell = await hosts.ConnectShellAsync(token, capabilities);
            var warned = new TaskCompletionSource();
            shell.On<JsonElement>("TariffPriceWarning", _ => warned.TrySetResult());
            received.Add(warned);
            shells.Add(shell);
        }

        await hosts.Gateway.Get<ShellTariffPriceWarningDispatcher>()
            .DispatchAsync(ShellsHost.Mac, new TariffPriceWarningPayload(), CancellationToken.None);
        await Task.WhenAll(received.Select(tcs => tcs.Task)).WaitAsync(TimeSpan.FromSeconds(10));

        var connections = hosts.Gateway.Get<ShellConnectionStore>();
        // Only the first shell advertised session_presentation_v1, so filtering on it must find
        // exactly one connection.
        Assert.Single(connections.GetConnections(ShellsHost.Mac, "shell", "session_presentation_v1", false));
        Assert.Equal([ShellsHost.NormalizedMac], connections.GetAllMacs());
        foreach (var shell in shells) await shell.DisposeAsync();
        // The mac must leave the store once both shells are gone; this polls for about ten
        // seconds.
        await ShellsHost.WaitUntilAsync(() => connections.GetAllMacs().Count == 0);
    }
}
