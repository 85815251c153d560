namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The gateway's update files live in the "updates" folder under the active data root.
/// </summary>
public sealed class GatewayUpdateStore
{
    public GatewayUpdateStore(GatewayStoragePaths paths)
    {
        UpdatesRoot = Path.Combine(paths.DataRoot, "updates");
    }

    public string UpdatesRoot { get; }
}
