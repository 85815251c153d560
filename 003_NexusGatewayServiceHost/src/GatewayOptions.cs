namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Bound from the "Gateway" configuration section. AccessToken and ClubId change at run time
/// (pairing, profile switch), so the program keeps one shared instance.
/// </summary>
public sealed class GatewayOptions
{
    public string AccessToken { get; set; } = string.Empty;
    public int ClubId { get; set; }
    /// <summary>Overrides the profile's cloud origin for HTTP and the cloud hub when set.</summary>
    public string? ApiBaseUri { get; set; }
    /// <summary>The active profile's cloud origin.</summary>
    public Uri? BaseUri { get; set; }
    public string? ShellSharedPayloadRoot { get; set; }
    public int ShellSharedPayloadRetentionHours { get; set; } = 24;
}
