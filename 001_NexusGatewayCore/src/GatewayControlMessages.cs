using System.Text.Json;

namespace Nexus.Gateway.Core;

/// <summary>
/// Request message for switching the gateway to a different Cloud profile.
/// </summary>
public sealed class GatewayControlSwitchCloudProfileRequest
{
    /// <summary>The profile ID to switch to.</summary>
    public string ProfileId { get; set; } = string.Empty;

    /// <summary>User explicitly confirmed this switch.</summary>
    public bool Confirm { get; set; }
}

/// <summary>
/// Response message from gateway after attempting to switch profiles.
/// </summary>
public sealed class GatewayControlSwitchCloudProfileResult
{
    /// <summary>The profile ID that the gateway is now targeting.</summary>
    public string ProfileId { get; set; } = string.Empty;

    /// <summary>Canonical cloud origin URL for the new profile.</summary>
    public string CloudOrigin { get; set; } = string.Empty;

    /// <summary>True if gateway restart is required to complete the switch.</summary>
    public bool RequiresRestart { get; set; }

    /// <summary>True if new pairing is required for the target cloud.</summary>
    public bool RequiresPairing { get; set; }
}

/// <summary>
/// Request message for graceful gateway shutdown after draining in-flight operations.
/// </summary>
public sealed class GatewayControlDrainAndStopRequest
{
    /// <summary>The operation ID to drain.</summary>
    public string OperationId { get; set; } = string.Empty;

    /// <summary>Expected process ID of the gateway (sanity check before draining).</summary>
    public int ExpectedProcessId { get; set; }
}

/// <summary>
/// Response message after initiating graceful shutdown/drain.
/// </summary>
public sealed class GatewayControlDrainAndStopResult
{
    /// <summary>The operation ID that was drained.</summary>
    public string OperationId { get; set; } = string.Empty;

    /// <summary>The process ID of the gateway being drained.</summary>
    public int ProcessId { get; set; }

    /// <summary>True if drain was successfully initiated and process should exit soon.</summary>
    public bool Accepted { get; set; }
}
