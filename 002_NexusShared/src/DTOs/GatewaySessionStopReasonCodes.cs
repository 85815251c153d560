namespace Nexus.Shared.DTOs;

/// <summary>
/// Reason codes for a centrally initiated gateway session stop.
/// <see cref="TariffStopped"/> is the default; <see cref="UserLogout"/> marks a stop caused by
/// a user logout.
/// </summary>
public static class GatewaySessionStopReasonCodes
{
    public const int TariffStopped = 0;
    /// <summary>
    /// The integers themselves are the contract, so neither value may be renumbered.
    /// </summary>
    public const int UserLogout = 3;
}
