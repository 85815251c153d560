using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The local hub Shells connect to with their device token, for example
/// /hubs/local?role=shell&amp;capabilities=session_presentation_v1,other_v1. A connection is registered
/// under the token's MAC with the query's role and comma-separated capabilities, and removed when it
/// closes.
/// </summary>
[Authorize(Policy = GatewayDeviceToken.PolicyName)]
public sealed class LocalNexusHub(ShellConnectionStore connections) : Hub
{
    public const string Path = "/hubs/local";

    public override Task OnConnectedAsync()
    {
        var query = Context.GetHttpContext()?.Request.Query;
        connections.Add(
            Context.ConnectionId,
            Context.User?.FindFirst(GatewayDeviceToken.MacClaim)?.Value,
            query?["role"].ToString(),
            query?["capabilities"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? []);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        connections.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
