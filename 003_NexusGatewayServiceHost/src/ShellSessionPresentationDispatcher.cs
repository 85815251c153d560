using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Pushes a typed session-presentation snapshot to the Shell clients connected for a device
/// that negotiated the session presentation capability.
/// </summary>
public sealed class ShellSessionPresentationDispatcher
{
    private readonly IHubContext<LocalNexusHub> _hubContext;
    private readonly ShellConnectionStore _connections;
    private readonly ILogger<ShellSessionPresentationDispatcher> _logger;

    public ShellSessionPresentationDispatcher(
        IHubContext<LocalNexusHub> hubContext,
        ShellConnectionStore connections,
        ILogger<ShellSessionPresentationDispatcher> logger)
    {
        _hubContext = hubContext;
        _connections = connections;
        _logger = logger;
    }

    /// <summary>
    /// Sends <see cref="SessionPresentationEnvelope"/> to every connected Shell negotiated with
    /// the session presentation capability for this MAC.
    /// Returns immediately when no such Shell exists; there is no server-side queue.
    /// </summary>
    public async Task DispatchAsync(string mac, SessionPresentationEnvelope envelope, CancellationToken cancellationToken)
    {
        // Selects only connections for this MAC whose role is "shell" and that negotiated
        // "session_presentation_v1", so older Shells never receive a message name they cannot
        // handle.
        IReadOnlyCollection<string> connectionIds = _connections.GetConnections(
            mac,
            "shell",
            "session_presentation_v1",
            false);

        // An empty result is not an error: with no server-side queue, this snapshot is dropped and
        // only logged at debug level.
        if (connectionIds.Count == 0)
        {
            _logger.LogDebug(
                "Session presentation push skipped: no capable Shell. mac={Mac} version={Version}",
                mac,
                envelope.Version);
            return;
        }

        foreach (string connectionId in connectionIds)
        {
            // Sends one connection at a time; if a send throws or is cancelled, the remaining
            // connections in this pass are not sent to.
            await _hubContext.Clients.Client(connectionId).SendAsync(
                "SessionPresentationUpdate",
                envelope,
                cancellationToken);
        }
    }
}
