/*
 * Builds matching authority test data for the Shells tests. A delivery carries a canonical
 * decision and a compatibility envelope that describe the same club, workstation, owner and
 * session, and presentations are built for that owner. Parameters let a test make either side
 * disagree.
 */
using Nexus.Shared.DTOs;
using Nexus.Shared.DTOs.AuthorityV2;

namespace Nexus.Gateway.Tests.Shells;

/// <summary>A cloud authority delivery for a playing owner, its decision and older-format envelope agreeing.</summary>
public static class Authorities
{
    public static AuthorityDeliveryEnvelopeV1 Delivery(
        Guid epoch, long revision = 1, long owner = 42, long ownerEpoch = 3, long sessionId = 900,
        string mac = ShellsHost.NormalizedMac, int workstationId = ShellsHost.WorkstationId, int clubId = ShellsHost.ClubId)
    {
        // The issue time is fixed and moves forward one minute per revision, so a higher revision
        // is always issued later.
        var issuedAt = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc).AddMinutes(revision);
        var decision = new CanonicalAuthorityDecisionV1
        {
            ClubId = clubId,
            Resource = new() { ResourceId = $"ws:{workstationId}" },
            Authority = new() { Epoch = epoch, Revision = revision, DecisionId = Guid.NewGuid(), IssuedAtUtc = issuedAt },
            Subject = new() { Kind = "Player", OwnerUserId = owner, OwnerEpoch = ownerEpoch, AuthSessionId = "auth-1" },
            Access = new() { State = "Active", Reason = "TariffStarted" },
            Session = new() { SessionId = sessionId },
            Billing = new() { Mode = "Prepaid" },
        };
        // The hash is computed from the finished decision and stored back into it.
        decision.Authority.PayloadHash = CanonicalAuthorityDecisionV1Fingerprint.Compute(decision);
        return new AuthorityDeliveryEnvelopeV1
        {
            DeliveryId = decision.Authority.DecisionId,
            EndpointId = mac,
            Decision = decision,
            CompatibilityEnvelope = Envelope(decision, mac),
        };
    }

    /// <summary>
    /// Copies each decision field into a schema 2 envelope. WorkstationId is parsed from ResourceId
    /// after its three-character ws: prefix, so ws:12 gives 12.
    /// </summary>
    public static SessionAuthorityEnvelope Envelope(CanonicalAuthorityDecisionV1 decision, string mac) => new()
    {
        SchemaVersion = 2,
        ClubId = decision.ClubId,
        WorkstationId = int.Parse(decision.Resource.ResourceId[3..]),
        DeviceId = mac,
        Revision = decision.Authority.Revision,
        SessionId = decision.Session?.SessionId,
        SessionState = "Active",
        AuthorityEpoch = decision.Authority.Epoch,
        DecisionId = decision.Authority.DecisionId,
        AccessState = decision.Access.State,
        OwnerUserId = decision.Subject.OwnerUserId,
        OwnerEpoch = decision.Subject.OwnerEpoch,
        AuthSessionId = decision.Subject.AuthSessionId,
        BillingMode = decision.Billing.Mode,
        TimerMode = decision.Billing.TimerMode,
        ContinuityPolicy = decision.Continuity.Policy,
        TransitionReason = decision.Access.Reason,
        IssuedAtUtc = decision.Authority.IssuedAtUtc,
    };

    /// <summary>
    /// DeviceId uses ShellsHost.Mac rather than the normalised form that deliveries use. The ETag
    /// follows the version, for example presentation-3.
    /// </summary>
    public static SessionPresentationEnvelope Presentation(
        long version, long owner = 42, long ownerEpoch = 3, long sessionId = 900, int clubId = ShellsHost.ClubId) => new()
    {
        ClubId = clubId,
        WorkstationId = ShellsHost.WorkstationId,
        DeviceId = ShellsHost.Mac,
        SessionId = sessionId,
        OwnerUserId = owner,
        OwnerEpoch = ownerEpoch,
        Version = version,
        ETag = $"presentation-{version}",
        UpdatedAtUtc = DateTime.UtcNow,
        Content = new() { UserName = "player", TariffName = "Evening" },
    };
}
