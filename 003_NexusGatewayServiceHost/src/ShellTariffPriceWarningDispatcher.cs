/*
 * Pushes a tariff price warning to every SignalR connection registered for a shell's mac value. A
 * blank mac returns silently, and a mac with no connections logs a warning and drops the payload.
 * Sends are awaited one at a time in connection order.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

public class ShellTariffPriceWarningDispatcher
{
    private readonly IHubContext<LocalNexusHub> _hubContext;
    private readonly ShellConnectionStore _connections;
    private readonly ILogger<ShellTariffPriceWarningDispatcher> _logger;

    public ShellTariffPriceWarningDispatcher(IHubContext<LocalNexusHub> hubContext, ShellConnectionStore connections, ILogger<ShellTariffPriceWarningDispatcher> logger)
    {
        _hubContext = hubContext;
        _connections = connections;
        _logger = logger;
    }

    public async Task DispatchAsync(string mac, TariffPriceWarningPayload payload, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(mac)) return;
        var connections = _connections.GetConnections(mac);
        if (connections.Count == 0)
        {
            _logger.LogWarning("TariffPriceWarning dropped: no connected shells for mac={Mac}", mac);
            return;
        }
        foreach (var connectionId in connections)
        {
            // A failed send is logged and skipped, so the remaining connections still receive the
            // warning.
            try { await _hubContext.Clients.Client(connectionId).SendAsync("TariffPriceWarning", payload, cancellationToken); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to dispatch TariffPriceWarning to shell. mac={Mac} connectionId={ConnectionId}", mac, connectionId); }
        }
    }
}
