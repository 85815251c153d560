/*
 * Exposes a SignalR HubConnection through IGatewayCloudConnection by forwarding its state, start
 * and dispose calls unchanged. This is the shape GatewayCloudConnectionLifecycle creates through
 * its factory and later retires.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Nexus.Gateway.ServiceHost;

internal sealed class GatewayHubConnectionAdapter : IGatewayCloudConnection
{
    private readonly HubConnection _connection;

    public GatewayHubConnectionAdapter(HubConnection connection)
    {
        _connection = connection;
    }

    public HubConnectionState State => _connection.State;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return _connection.StartAsync(cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        return _connection.DisposeAsync();
    }
}
