namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The cloud heartbeat GatewayClient records while connected; it is fresh for FreshFor, and a
/// failed or stopped connection clears it at once.
/// </summary>
public sealed class GatewayConnectivityStateStore
{
    private static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(30);
    private readonly object _sync = new();
    private DateTime? _lastHeartbeatUtc;

    public bool HasFreshHeartbeat
    {
        get
        {
            lock (_sync)
            {
                return _lastHeartbeatUtc is { } last && DateTime.UtcNow - last < FreshFor;
            }
        }
    }

    public void RecordHeartbeat()
    {
        lock (_sync) _lastHeartbeatUtc = DateTime.UtcNow;
    }

    public void RecordFailure()
    {
        lock (_sync) _lastHeartbeatUtc = null;
    }
}
