/*
 * Tests session authority V2 semantics, the power automation decision protocol and the mapping
 * between stop reasons and stop intents. Active builds a coherent V2 envelope. Each fault breaks
 * one field and must both fail validation and resolve effective access to Locked with the same
 * error code.
 */
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.Tests.Shared;

public class SessionAuthorityTests
{
    private static readonly DateTime Deadline = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The access state is given padded and lowercase, yet committed access resolves to 'Active'.
    /// </summary>
    private static SessionAuthorityEnvelope Active() => new()
    {
        SchemaVersion = 2,
        ClubId = 1,
        WorkstationId = 7,
        DeviceId = "device-7",
        Revision = 3,
        AuthorityEpoch = Guid.NewGuid(),
        DecisionId = Guid.NewGuid(),
        SessionId = 42,
        OwnerUserId = 9,
        OwnerEpoch = 2,
        AuthSessionId = "auth-1",
        AccessState = " active ",
        BillingMode = "Prepaid",
        TimerMode = "FixedDeadline",
        EnforcementDeadlineUtc = Deadline,
        ContinuityPolicy = "PreserveOwnerAndProcesses",
        TransitionReason = "TariffStarted",
    };

    [Fact]
    public void A_v2_envelope_is_active_until_its_deadline_then_awaits_tariff()
    {
        var envelope = Active();
        Assert.True(SessionAuthorityV2Semantics.Validate(envelope).IsV2);
        Assert.Equal("Active", SessionAuthorityV2Semantics.ResolveCommittedAccess(envelope).AccessState);

        var before = SessionAuthorityV2Semantics.ResolveEffectiveAccess(envelope, Deadline.AddSeconds(-1));
        Assert.Equal(("Active", false), (before.AccessState, before.EnforcementDeadlineElapsed));
        // At the deadline itself, passed as an Unspecified-kind DateTime, access turns to
        // AwaitingTariff, so the deadline counts as elapsed on equality. One second earlier it is
        // still Active.
        var at = SessionAuthorityV2Semantics.ResolveEffectiveAccess(envelope, DateTime.SpecifyKind(Deadline, DateTimeKind.Unspecified));
        Assert.Equal(("AwaitingTariff", true), (at.AccessState, at.EnforcementDeadlineElapsed));

        // An envelope with only a legacy SessionState is treated as V1, and its state comes back
        // in canonical case.
        var legacy = new SessionAuthorityEnvelope { SessionState = "restricted" };
        var v1 = SessionAuthorityV2Semantics.ResolveEffectiveAccess(legacy, Deadline);
        Assert.Equal((SessionAuthorityContractKind.V1, "Restricted"), (v1.Kind, v1.AccessState));
    }

    /// <summary>
    /// Each entry makes the active envelope incoherent in one way. Examples are schema 1 with V2
    /// fields, an unsupported schema 3, a Locked state that still has an owner, or a guest asking
    /// to release a previous owner.
    /// </summary>
    private static readonly Dictionary<string, Action<SessionAuthorityEnvelope>> Faults = new()
    {
        ["v1-label"] = e => e.SchemaVersion = 1,
        ["schema-3"] = e => e.SchemaVersion = 3,
        ["no-device"] = e => e.DeviceId = " ",
        ["empty-entitlement"] = e => e.EntitlementId = Guid.Empty,
        ["paused"] = e => e.AccessState = "Paused",
        ["unknown-reason"] = e => e.TransitionReason = " unknown ",
        ["owner-without-auth"] = e => e.AuthSessionId = null,
        ["no-deadline"] = e => e.EnforcementDeadlineUtc = null,
        ["logout-while-active"] = e => e.TransitionReason = "UserLogout",
        ["awaiting-with-billing"] = e => e.AccessState = "AwaitingTariff",
        ["locked-with-owner"] = e => (e.AccessState, e.BillingMode, e.TimerMode, e.EnforcementDeadlineUtc) = ("Locked", "None", "None", null),
        ["guest-releasing"] = e => (e.OwnerUserId, e.AuthSessionId, e.ContinuityPolicy) = (null, null, "ReleasePreviousOwner"),
    };

    [Theory]
    [InlineData("v1-label", "v1_contains_v2_fields")]
    [InlineData("schema-3", "unsupported_schema")]
    [InlineData("no-device", "transport_identity_incomplete")]
    [InlineData("empty-entitlement", "entitlement_id_invalid")]
    [InlineData("paused", "access_state_invalid")]
    [InlineData("unknown-reason", "transition_reason_invalid")]
    [InlineData("owner-without-auth", "owner_identity_incomplete")]
    [InlineData("no-deadline", "enforcement_deadline_missing")]
    [InlineData("logout-while-active", "owner_release_incoherent")]
    [InlineData("awaiting-with-billing", "inactive_state_has_billing_or_timer")]
    [InlineData("locked-with-owner", "locked_state_has_owner")]
    [InlineData("guest-releasing", "guest_continuity_invalid")]
    public void An_incoherent_envelope_is_invalid_and_resolves_to_locked(string fault, string errorCode)
    {
        var envelope = Active();
        Faults[fault](envelope);

        // The validator's error code and the resolved access's code must be the same.
        Assert.Equal(errorCode, SessionAuthorityV2Semantics.Validate(envelope).ErrorCode);
        var access = SessionAuthorityV2Semantics.ResolveEffectiveAccess(envelope, Deadline);
        Assert.Equal((false, "Locked", errorCode), (access.IsValid, access.AccessState, access.ErrorCode));
    }

    /// <summary>
    /// Builds a decision due from Deadline and expiring five minutes later, with PayloadHash
    /// computed after all fields are set.
    /// </summary>
    private static PowerAutomationDecisionCommand Decision()
    {
        var command = new PowerAutomationDecisionCommand
        {
            DecisionId = Guid.NewGuid(),
            WorkstationId = 7,
            AuthorityEpoch = Guid.NewGuid(),
            AuthorityRevision = 3,
            PolicyRevision = 1,
            NotBeforeUtc = Deadline,
            ExpiresAtUtc = Deadline.AddMinutes(5),
        };
        command.PayloadHash = PowerAutomationDecisionProtocol.ComputePayloadHash(command);
        return command;
    }

    /// <summary>
    /// Both window ends are inclusive: 0 and 300 seconds after NotBefore are valid, -1 is not due
    /// and 301 is expired. An uppercased hash still matches, but changing PolicyRevision after
    /// hashing does not. An expiry equal to NotBefore is an invalid window.
    /// </summary>
    [Theory]
    [InlineData(null, 0, "power_decision_valid")]
    [InlineData(null, 300, "power_decision_valid")]
    [InlineData(null, -1, "power_decision_not_due")]
    [InlineData(null, 301, "power_decision_expired")]
    [InlineData("uppercase-hash", 0, "power_decision_valid")]
    [InlineData("other-hash", 0, "power_decision_hash_mismatch")]
    [InlineData("action-case", 0, "power_decision_contract_invalid")]
    [InlineData("empty-window", 0, "power_decision_window_invalid")]
    public void Power_decision_is_valid_only_inside_its_window_with_its_own_hash(string? fault, int secondsAfterNotBefore, string expected)
    {
        var command = Decision();
        switch (fault)
        {
            case "uppercase-hash": command.PayloadHash = command.PayloadHash.ToUpperInvariant(); break;
            case "other-hash": command.PolicyRevision = 2; break;
            // A differently cased action, 'Power_Off', is refused as a contract fault.
            case "action-case": command.Action = "Power_Off"; break;
            case "empty-window": command.ExpiresAtUtc = command.NotBeforeUtc; break;
        }

        var valid = PowerAutomationDecisionProtocol.IsValid(command, Deadline.AddSeconds(secondsAfterNotBefore), out var reason);
        Assert.Equal((expected == "power_decision_valid", expected), (valid, reason));
        // Whatever the fault, the computed hash is 64 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{64}$", PowerAutomationDecisionProtocol.ComputePayloadHash(command));
    }

    [Theory]
    [InlineData(3, "logout")]
    [InlineData(5, "tariff_stop")]
    public void Stop_reason_maps_to_its_intent(int stopReason, string intent)
    {
        Assert.Equal(intent, GatewaySessionStopIntents.FromStopReason(stopReason));
    }

    /// <summary>
    /// Intents are trimmed and compared without case. A blank intent is consistent with reason 7, a
    /// named intent with no reason is not, and 'pause' is not consistent with reason 0.
    /// </summary>
    [Theory]
    [InlineData(" Logout ", 3, true)]
    [InlineData("tariff_stop", 0, true)]
    [InlineData("tariff_stop", 5, false)]
    [InlineData("logout", null, false)]
    [InlineData("pause", 0, false)]
    [InlineData(" ", 7, true)]
    public void Stop_intent_must_agree_with_its_reason(string? intent, int? stopReason, bool consistent)
    {
        Assert.Equal(consistent, GatewaySessionStopIntents.IsConsistent(intent, stopReason));
    }
}
