/*
 * Reduces a SignalR client connection to the cloud down to its state, start and async disposal.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Nexus.Gateway.ServiceHost;

internal interface IGatewayCloudConnection : IAsyncDisposable
{
    HubConnectionState State { get; }

    Task StartAsync(CancellationToken cancellationToken);
}
