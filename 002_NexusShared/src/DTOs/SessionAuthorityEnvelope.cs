/*
 * Defines the MessagePack wire shape of one workstation's session authority state, identified by
 * club, workstation and device, ordered by a revision number and carrying a payload hash. It also
 * declares an empty stop fence type for stop-session requests.
 */
using MessagePack;

namespace Nexus.Shared.DTOs;

/// <summary>
/// Keys are integer positions on the wire, like SessionPresentationEnvelope's; new fields need new,
/// higher keys.
/// </summary>
[MessagePackObject(false)]
public sealed class SessionAuthorityEnvelope
{
    /// <summary>
    /// A locally built envelope starts at schema 1; a decoded one takes whatever key 0 holds on the
    /// wire.
    /// </summary>
    [Key(0)] public int SchemaVersion { get; set; } = 1;
    [Key(1)] public int ClubId { get; set; }
    [Key(2)] public int WorkstationId { get; set; }
    [Key(3)] public string DeviceId { get; set; } = string.Empty;
    [Key(4)] public long Revision { get; set; }
    /// <summary>
    /// Keys 5 through 19 are nullable, so an envelope can describe a workstation with no session,
    /// entitlement or owner.
    /// </summary>
    [Key(5)] public long? SessionId { get; set; }
    [Key(6)] public string? SessionState { get; set; }
    [Key(7)] public Guid? AuthorityEpoch { get; set; }
    [Key(8)] public Guid? DecisionId { get; set; }
    [Key(9)] public Guid? EntitlementId { get; set; }
    [Key(10)] public string? AccessState { get; set; }
    [Key(11)] public long? OwnerUserId { get; set; }
    [Key(12)] public long? OwnerEpoch { get; set; }
    [Key(13)] public string? AuthSessionId { get; set; }
    [Key(14)] public string? BillingMode { get; set; }
    [Key(15)] public string? TimerMode { get; set; }
    [Key(16)] public DateTime? EnforcementDeadlineUtc { get; set; }
    [Key(17)] public DateTime? TariffSelectionExpiresAtUtc { get; set; }
    [Key(18)] public string? ContinuityPolicy { get; set; }
    [Key(19)] public string? TransitionReason { get; set; }
    [Key(20)] public DateTime IssuedAtUtc { get; set; }
    /// <summary>
    /// The hash defaults to empty and is not checked by this type.
    /// </summary>
    [Key(21)] public string PayloadHash { get; set; } = string.Empty;
}

/// <summary>
/// Carried by a stop-session request.
/// </summary>
[MessagePackObject]
public sealed class ShellTariffStopFence
{
}
