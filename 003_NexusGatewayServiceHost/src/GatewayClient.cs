/*
 * Runs the cloud hub connection as a hosted background loop. While the gateway is paired it asks
 * the connection lifecycle to ensure a live connection every five seconds, records heartbeats or
 * failures in the connectivity store, and backs off after failures. CreateConnection builds each
 * hub on demand, routes presentation pushes to the presentation service and tracks the newest
 * connection so that pushes from older ones are ignored. Stopping resets the lifecycle and records
 * a failure.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using Nexus.Gateway.Core;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Keeps the paired gateway connected to the cloud hub: one connection generation at a time
/// through GatewayCloudConnectionLifecycle, retried with GatewayCloudBudgets.RetryDelay. Pushed
/// session presentations go to SessionPresentationService; heartbeats are recorded while connected.
/// </summary>
public sealed class GatewayClient : BackgroundService
{
    /// <summary>
    /// Pause after a successful check; failed checks wait for the budgeted retry delay instead.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
    private readonly GatewayOptions _options;
    private readonly GatewayCloudProfileRuntime _runtime;
    private readonly SessionPresentationService _presentations;
    private readonly GatewayConnectivityStateStore _connectivity;
    private readonly ILogger<GatewayClient> _logger;
    private readonly GatewayCloudConnectionLifecycle _lifecycle;
    /// <summary>
    /// The newest connection built; push handlers compare against it to drop pushes from older
    /// connections.
    /// </summary>
    private IGatewayCloudConnection? _current;

    public GatewayClient(
        IOptions<GatewayOptions> options,
        GatewayCloudProfileRuntime runtime,
        SessionPresentationService presentations,
        GatewayConnectivityStateStore connectivity,
        ILogger<GatewayClient> logger)
    {
        _options = options.Value;
        _runtime = runtime;
        _presentations = presentations;
        _connectivity = connectivity;
        _logger = logger;
        _lifecycle = new GatewayCloudConnectionLifecycle(
            CreateConnection,
            new GatewayCloudBudgets(),
            progress: step => _logger.LogDebug("Cloud connection {Step}", step));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Counts consecutive failures and resets after any successful check, so three failures in
        // a row pass 3 to RetryDelay, and one success restarts the backoff.
        var failedAttempts = 0;
        // Runs only while paired; a profile switch clears the pairing and stops the connection.
        while (!stoppingToken.IsCancellationRequested && IsPaired)
        {
            TimeSpan delay;
            try
            {
                await _lifecycle.EnsureConnectedAsync(stoppingToken);
                // The lifecycle may return while the hub is still connecting or reconnecting; only
                // the Connected state records a heartbeat, though the failure count resets either
                // way.
                if (_current?.State == HubConnectionState.Connected)
                {
                    _connectivity.RecordHeartbeat();
                }
                failedAttempts = 0;
                delay = HeartbeatInterval;
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                failedAttempts++;
                _connectivity.RecordFailure();
                _logger.LogWarning(exception, "Cloud connection failed. Attempt={Attempt}", failedAttempts);
                delay = GatewayCloudBudgets.RetryDelay(failedAttempts);
            }

            // Cancellation during the wait ends the loop without throwing.
            try { await Task.Delay(delay, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base stop cancels the loop and waits for it, or for the stop token, before the
        // lifecycle is reset.
        await base.StopAsync(cancellationToken);
        await _lifecycle.ResetAsync(cancellationToken);
        _connectivity.RecordFailure();
    }

    /// <summary>
    /// Paired means a positive club id and a non-blank access token, as set at startup from a
    /// compatible stored token or from configuration.
    /// </summary>
    private bool IsPaired => _options.ClubId > 0 && !string.IsNullOrWhiteSpace(_options.AccessToken);

    private IGatewayCloudConnection CreateConnection()
    {
        // A configured absolute ApiBaseUri wins; a missing or relative value falls back to the
        // profile origin.
        var apiBase = Uri.TryCreate(_options.ApiBaseUri, UriKind.Absolute, out var configured)
            ? configured
            : _runtime.Profile.CloudOrigin;
        var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(apiBase, _runtime.Profile.HubPath), connection =>
                connection.AccessTokenProvider = () => Task.FromResult<string?>(_options.AccessToken))
            .WithAutomaticReconnect()
            .Build();
        // Declared before the handler so the closure captures the variable; it is assigned below,
        // before the connection is returned, so the handler compares against this connection.
        IGatewayCloudConnection? connection = null;
        hub.On<SessionPresentationEnvelope>(SessionPresentationContracts.CloudEventName, async envelope =>
        {
            // A push from a retired connection generation is dropped.
            using var lease = _lifecycle.EnterCallback(() => ReferenceEquals(_current, connection));
            if (lease is null) return;
            // The handler runs with the lifecycle's connection cancellation token rather than the
            // service stop token, and tags the push with its transport.
            await _presentations.HandleIncomingAsync(envelope.DeviceId, envelope, "signalr", _lifecycle.ConnectionCancellation);
        });
        connection = new GatewayHubConnectionAdapter(hub);
        // _current is replaced before the lifecycle receives the connection, so pushes from any
        // earlier connection then fail the lease check.
        _current = connection;
        return connection;
    }
}
