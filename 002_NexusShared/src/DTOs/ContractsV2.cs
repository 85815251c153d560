/*
 * Defines the MessagePack wire contracts for session presentation snapshots and power-off
 * decisions, plus plain batch-reconcile request and response shapes, and two static helpers that
 * interpret such data. SessionAuthorityV2Semantics classifies a SessionAuthorityEnvelope as a
 * clean v1, a valid v2 or invalid. It then turns the result into an access state:
 * ResolveEffectiveAccess calls ResolveCommittedAccess, which calls Validate, which calls
 * HasAnyV2SemanticField. PowerAutomationDecisionProtocol hashes a PowerAutomationDecisionCommand.
 * Its IsValid checks the fields, then the time window, then recomputes that hash and compares it
 * with the carried one.
 */
using MessagePack;

namespace Nexus.Shared.DTOs;

/// <summary>
/// The false argument makes MessagePack serialize by the integer Key attributes rather than
/// property names, so each key number is the field's wire position and renumbering breaks reading
/// payloads written with the old keys.
/// </summary>
[MessagePackObject(false)]
public sealed class SessionPresentationEnvelope
{
    /// <summary>
    /// New envelopes take their schema number from the SessionPresentationContracts constant unless
    /// a deserialized value overwrites it.
    /// </summary>
    [Key(0)] public int SchemaVersion { get; set; } = SessionPresentationContracts.SchemaVersion;
    [Key(1)] public int ClubId { get; set; }
    [Key(2)] public int WorkstationId { get; set; }
    [Key(3)] public string DeviceId { get; set; } = string.Empty;
    /// <summary>
    /// SessionId, OwnerUserId and OwnerEpoch are nullable so that "no session" or "no owner" is
    /// sent as null rather than as a zero value.
    /// </summary>
    [Key(4)] public long? SessionId { get; set; }
    [Key(5)] public long? OwnerUserId { get; set; }
    [Key(6)] public long? OwnerEpoch { get; set; }
    /// <summary>
    /// Version and ETag form the same pair that SessionPresentationBatchReconcileItem carries per
    /// workstation.
    /// </summary>
    [Key(7)] public long Version { get; set; }
    [Key(8)] public string ETag { get; set; } = string.Empty;
    [Key(9)] public DateTime UpdatedAtUtc { get; set; }
    /// <summary>
    /// Initialized to an empty content object so a freshly constructed envelope never has a null
    /// Content.
    /// </summary>
    [Key(10)] public SessionPresentationContent Content { get; set; } = new();
}

[MessagePackObject(false)]
public sealed class SessionPresentationContent
{
    [Key(0)] public string UserName { get; set; } = string.Empty;
    [Key(1)] public string TariffName { get; set; } = string.Empty;
    [Key(2)] public decimal Balance { get; set; }
    [Key(3)] public decimal BonusBalance { get; set; }
    [Key(4)] public int AchievementsCompleted { get; set; }
    [Key(5)] public int AchievementsTotal { get; set; }
    [Key(6)] public int RatingCurrent { get; set; }
    [Key(7)] public int RatingMax { get; set; }
    [Key(8)] public string QuestTitle { get; set; } = string.Empty;
    [Key(9)] public string QuestDescription { get; set; } = string.Empty;
    [Key(10)] public string QuestRewardLabel { get; set; } = string.Empty;
    [Key(11)] public int QuestProgressCurrent { get; set; }
    [Key(12)] public int QuestProgressMax { get; set; }
}

[MessagePackObject(false)]
public sealed class SessionPresentationSnapshotResponse
{
    /// <summary>
    /// Defaults to an empty envelope, so Envelope is non-null unless a caller or deserializer sets
    /// it to null.
    /// </summary>
    [Key(0)] public SessionPresentationEnvelope Envelope { get; set; } = new();
    [Key(1)] public DateTime GatewayServerTimeUtc { get; set; }
}

/// <summary>
/// Unlike the classes above, the reconcile request and response carry no MessagePack attributes.
/// </summary>
public sealed class SessionPresentationBatchReconcileRequest
{
    public int ContractVersion { get; set; } = SessionPresentationBatchReconcileContract.ContractVersion;
    /// <summary>
    /// One item per workstation slot, identified by WorkstationId and DeviceId.
    /// </summary>
    public List<SessionPresentationBatchReconcileItem> Items { get; set; } = new();
}

public sealed class SessionPresentationBatchReconcileItem
{
    public int WorkstationId { get; set; }
    /// <summary>Persistierte Workstation-GUID als String.</summary>
    public string DeviceId { get; set; } = string.Empty;
    public long Version { get; set; }
    public string ETag { get; set; } = string.Empty;
}

public sealed class SessionPresentationBatchReconcileResponse
{
    public int ContractVersion { get; set; } = SessionPresentationBatchReconcileContract.ContractVersion;
    public DateTime ServerNowUtc { get; set; }
    public List<SessionPresentationEnvelope> ChangedEnvelopes { get; set; } = new();
    /// <summary>
    /// Unchanged slots are reported only as a count, without their workstation ids or envelopes.
    /// </summary>
    public int UnchangedCount { get; set; }
    /// <summary>Slots ohne persistierte Präsentation.</summary>
    public List<int> MissingPresentationWorkstationIds { get; set; } = new();
    /// <summary>Hardware passt nicht auf den referenzierten Slot.</summary>
    public List<int> DeviceMismatchWorkstationIds { get; set; } = new();
}

[MessagePackObject(false)]
public sealed class PowerAutomationDecisionCommand
{
    /// <summary>
    /// IsValid rejects every command whose ContractVersion differs from this value.
    /// </summary>
    public const int CurrentContractVersion = 1;

    [Key(0)] public int ContractVersion { get; set; } = CurrentContractVersion;
    [Key(1)] public Guid DecisionId { get; set; }
    [Key(2)] public int WorkstationId { get; set; }
    /// <summary>
    /// Must be a non-empty GUID, and AuthorityRevision and PolicyRevision must be positive, or
    /// IsValid reports the contract as invalid.
    /// </summary>
    [Key(3)] public Guid AuthorityEpoch { get; set; }
    [Key(4)] public long AuthorityRevision { get; set; }
    [Key(5)] public long PolicyRevision { get; set; }
    /// <summary>
    /// NotBeforeUtc and ExpiresAtUtc bound when the decision may be executed; IsValid requires a
    /// non-default start and an expiry strictly after it.
    /// </summary>
    [Key(6)] public DateTime NotBeforeUtc { get; set; }
    [Key(7)] public DateTime ExpiresAtUtc { get; set; }
    /// <summary>
    /// The defaults equal PowerOffAction and IdleTimeoutReason, the only values IsValid accepts,
    /// compared exactly and case-sensitively.
    /// </summary>
    [Key(8)] public string Action { get; set; } = "power_off";
    [Key(9)] public string Reason { get; set; } = "idle_timeout";
    /// <summary>
    /// Lowercase hex SHA-256 over every other field, as produced by ComputePayloadHash; the hash
    /// field itself is not part of its own input.
    /// </summary>
    [Key(10)] public string PayloadHash { get; set; } = string.Empty;
}

public static class SessionAuthorityV2Semantics
{
    /// <summary>
    /// Erkennt v2-Eigenschaften auch auf einem irrtümlich v1 beschrifteten Envelope.
    /// Nullwerte des Übergangsobjekts gelten als fehlend.
    /// </summary>
    public static bool HasAnyV2SemanticField(SessionAuthorityEnvelope envelope)
    {
        // Validate checks for null before calling this, so the throw only affects direct callers.
        ArgumentNullException.ThrowIfNull(envelope);
        // Whitespace-only strings count as absent, and SchemaVersion, transport identity,
        // SessionId, Revision and TariffSelectionExpiresAtUtc are not considered here.
        return envelope.AuthorityEpoch.HasValue
            || envelope.DecisionId.HasValue
            || envelope.EntitlementId.HasValue
            || !string.IsNullOrWhiteSpace(envelope.AccessState)
            || envelope.OwnerUserId.HasValue
            || envelope.OwnerEpoch.HasValue
            || !string.IsNullOrWhiteSpace(envelope.AuthSessionId)
            || !string.IsNullOrWhiteSpace(envelope.BillingMode)
            || !string.IsNullOrWhiteSpace(envelope.TimerMode)
            || envelope.EnforcementDeadlineUtc.HasValue
            || !string.IsNullOrWhiteSpace(envelope.ContinuityPolicy)
            || !string.IsNullOrWhiteSpace(envelope.TransitionReason);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns its code, so an envelope with
    /// several problems reports only the earliest one.
    /// </summary>
    public static SessionAuthorityContractValidationResult Validate(SessionAuthorityEnvelope envelope)
    {
        if (envelope == null)
        {
            return Invalid("envelope_null");
        }

        var hasV2Semantics = HasAnyV2SemanticField(envelope);
        if (envelope.SchemaVersion == 1 && !hasV2Semantics)
        {
            return new(true, SessionAuthorityContractKind.V1, null);
        }

        // Any schema below 2 that is not a clean v1 lands here: SchemaVersion 1 with an
        // AuthorityEpoch, and also SchemaVersion 0 even without v2 fields.
        if (envelope.SchemaVersion < 2)
        {
            return Invalid("v1_contains_v2_fields");
        }

        if (envelope.SchemaVersion != 2)
        {
            return Invalid("unsupported_schema");
        }

        // Every v2 envelope needs positive ClubId, WorkstationId and Revision and a non-blank
        // DeviceId.
        if (envelope.ClubId <= 0
            || envelope.WorkstationId <= 0
            || string.IsNullOrWhiteSpace(envelope.DeviceId)
            || envelope.Revision <= 0)
        {
            return Invalid("transport_identity_incomplete");
        }

        if (envelope.AuthorityEpoch is null || envelope.AuthorityEpoch == Guid.Empty)
        {
            return Invalid("authority_epoch_missing");
        }

        if (envelope.DecisionId is null || envelope.DecisionId == Guid.Empty)
        {
            return Invalid("decision_id_missing");
        }

        // A null EntitlementId is allowed, but an explicit empty GUID is not.
        if (envelope.EntitlementId == Guid.Empty)
        {
            return Invalid("entitlement_id_invalid");
        }

        if (envelope.EntitlementId.HasValue
            && (!envelope.SessionId.HasValue || envelope.SessionId.Value <= 0))
        {
            return Invalid("entitlement_session_missing");
        }

        // The normalized values from these calls, not the raw strings, feed the ordinal
        // comparisons further down.
        if (!SessionAuthorityV2WireValues.TryNormalizeAccessState(
                envelope.AccessState,
                out var accessState))
        {
            return Invalid("access_state_invalid");
        }

        if (!SessionAuthorityV2WireValues.TryNormalizeBillingMode(
                envelope.BillingMode,
                out var billingMode))
        {
            return Invalid("billing_mode_invalid");
        }

        if (!SessionAuthorityV2WireValues.TryNormalizeTimerMode(
                envelope.TimerMode,
                out var timerMode))
        {
            return Invalid("timer_mode_invalid");
        }

        if (!SessionAuthorityV2WireValues.TryNormalizeContinuityPolicy(
                envelope.ContinuityPolicy,
                out var continuityPolicy))
        {
            return Invalid("continuity_policy_invalid");
        }

        if (!SessionAuthorityV2WireValues.IsKnownTransitionReason(
                envelope.TransitionReason))
        {
            return Invalid("transition_reason_invalid");
        }

        // The pattern is false for null, so this only rejects an OwnerEpoch that is present and
        // zero or negative.
        if (envelope.OwnerEpoch is <= 0)
        {
            return Invalid("owner_epoch_invalid");
        }

        // Owner and auth session must appear together; for example OwnerUserId 5 with a blank
        // AuthSessionId, or OwnerUserId 0, fails as owner_identity_incomplete.
        var hasOwner = envelope.OwnerUserId is > 0;
        var hasAuthSession = !string.IsNullOrWhiteSpace(envelope.AuthSessionId);
        if ((envelope.OwnerUserId is not null && !hasOwner)
            || hasOwner != hasAuthSession)
        {
            return Invalid("owner_identity_incomplete");
        }

        var locked = string.Equals(
            accessState, "Locked", StringComparison.Ordinal);
        var awaitingTariff = string.Equals(
            accessState,
            "AwaitingTariff",
            StringComparison.Ordinal);
        // A guest session: no owner and no auth session, but a positive SessionId and an Active or
        // Restricted state.
        var operationalWithoutOwner = !hasOwner
                                      && !hasAuthSession
                                      && envelope.SessionId is > 0
                                      && (string.Equals(
                                              accessState,
                                              "Active",
                                              StringComparison.Ordinal)
                                          || string.Equals(
                                              accessState,
                                              "Restricted",
                                              StringComparison.Ordinal));
        var releasingOwnerObservation =
            hasOwner || hasAuthSession || operationalWithoutOwner;
        // Owned or guest envelopes need a positive OwnerEpoch; unlike the earlier check, a null
        // epoch also fails here.
        if (releasingOwnerObservation && envelope.OwnerEpoch is not > 0)
        {
            return Invalid("owner_epoch_invalid");
        }

        if (locked && (hasOwner || hasAuthSession))
        {
            return Invalid("locked_state_has_owner");
        }

        if (awaitingTariff && !hasOwner)
        {
            return Invalid("owner_identity_incomplete");
        }

        // A tariff-selection deadline is only allowed while the state is AwaitingTariff.
        if (!awaitingTariff && envelope.TariffSelectionExpiresAtUtc.HasValue)
        {
            return Invalid("unexpected_tariff_selection_deadline");
        }

        // Apart from Locked and AwaitingTariff, a state is only accepted with an owner or as a
        // guest session.
        if (!locked
            && !awaitingTariff
            && !hasOwner
            && !operationalWithoutOwner)
        {
            return Invalid("guest_session_incomplete");
        }

        if (operationalWithoutOwner
            && !string.Equals(
                continuityPolicy,
                "PreserveOwnerAndProcesses",
                StringComparison.Ordinal))
        {
            return Invalid("guest_continuity_invalid");
        }

        // Locked and AwaitingTariff must carry billing mode None and timer mode None.
        if ((string.Equals(accessState, "Locked", StringComparison.Ordinal)
             || string.Equals(accessState, "AwaitingTariff", StringComparison.Ordinal))
            && (!string.Equals(billingMode, "None", StringComparison.Ordinal)
                || !string.Equals(timerMode, "None", StringComparison.Ordinal)))
        {
            return Invalid("inactive_state_has_billing_or_timer");
        }

        var fixedDeadline = string.Equals(
            timerMode,
            "FixedDeadline",
            StringComparison.Ordinal);
        // A deadline must be present exactly when the timer mode is FixedDeadline; the ternary
        // picks the code for whichever side is wrong.
        if (fixedDeadline != envelope.EnforcementDeadlineUtc.HasValue)
        {
            return Invalid(fixedDeadline
                ? "enforcement_deadline_missing"
                : "unexpected_enforcement_deadline");
        }

        // An owner-release transition reason is only coherent on a Locked envelope whose
        // continuity policy is ReleasePreviousOwner.
        if (SessionAuthorityV2WireValues.IsOwnerReleaseReason(
                envelope.TransitionReason)
            && (!locked
                || !string.Equals(
                    continuityPolicy,
                    "ReleasePreviousOwner",
                    StringComparison.Ordinal)))
        {
            return Invalid("owner_release_incoherent");
        }

        return new(
            true,
            SessionAuthorityContractKind.V2,
            null);
    }

    /// <summary>
    /// Adds the time dimension to ResolveCommittedAccess: a v2 FixedDeadline whose deadline has
    /// passed demotes Active or Restricted to AwaitingTariff.
    /// </summary>
    public static SessionAuthorityEffectiveAccessResult ResolveEffectiveAccess(
        SessionAuthorityEnvelope envelope,
        DateTime nowUtc)
    {
        var committed = ResolveCommittedAccess(envelope);
        // Invalid results, already mapped to Locked, pass through unchanged.
        if (!committed.IsValid || envelope == null)
        {
            return committed;
        }

        // v1 envelopes have no deadline semantics, so their committed state is final.
        if (committed.Kind == SessionAuthorityContractKind.V1)
        {
            return committed;
        }

        // The boolean result is ignored because Validate has already accepted this timer mode.
        SessionAuthorityV2WireValues.TryNormalizeTimerMode(
            envelope.TimerMode,
            out var timerMode);
        var normalizedNowUtc = NormalizeUtc(nowUtc);
        // The comparison is inclusive: with a deadline of 10:00 UTC and now exactly 10:00 UTC, the
        // deadline counts as elapsed.
        var deadlineElapsed = string.Equals(
                                  timerMode,
                                  "FixedDeadline",
                                  StringComparison.Ordinal)
                              && envelope.EnforcementDeadlineUtc is { } deadline
                              && NormalizeUtc(deadline) <= normalizedNowUtc;
        if (deadlineElapsed
            && (string.Equals(
                    committed.AccessState,
                    "Active",
                    StringComparison.Ordinal)
                || string.Equals(
                    committed.AccessState,
                    "Restricted",
                    StringComparison.Ordinal)))
        {
            return committed with
            {
                AccessState = "AwaitingTariff",
                EnforcementDeadlineElapsed = true
            };
        }

        // In every other case the committed state stays and only the elapsed flag is set.
        return committed with
        {
            EnforcementDeadlineElapsed = deadlineElapsed
        };
    }

    /// <summary>
    /// Resolves the state stored in the envelope without looking at the clock.
    /// </summary>
    public static SessionAuthorityEffectiveAccessResult ResolveCommittedAccess(
        SessionAuthorityEnvelope envelope)
    {
        var validation = Validate(envelope);
        if (!validation.IsValid || envelope == null)
        {
            // Any invalid envelope, including null, resolves to Locked with kind Invalid and
            // Validate's error code.
            return new(
                false,
                SessionAuthorityContractKind.Invalid,
                "Locked",
                false,
                validation.ErrorCode);
        }

        if (validation.Kind == SessionAuthorityContractKind.V1)
        {
            // v1 access comes from the legacy SessionState string rather than AccessState.
            return new(
                true,
                SessionAuthorityContractKind.V1,
                NormalizeLegacyState(envelope.SessionState),
                false,
                null);
        }

        SessionAuthorityV2WireValues.TryNormalizeAccessState(
            envelope.AccessState,
            out var accessState);
        return new(
            true,
            SessionAuthorityContractKind.V2,
            accessState,
            false,
            null);
    }

    /// <summary>
    /// Case-insensitive match: "active" becomes "Active", "RESTRICTED" becomes "Restricted", and
    /// null or any other text, such as "Paused", becomes "Locked".
    /// </summary>
    private static string NormalizeLegacyState(string? value)
    {
        if (string.Equals(value, "Active", StringComparison.OrdinalIgnoreCase))
        {
            return "Active";
        }

        return string.Equals(
            value,
            "Restricted",
            StringComparison.OrdinalIgnoreCase)
            ? "Restricted"
            : "Locked";
    }

    /// <summary>
    /// Local times are converted to UTC, and Unspecified times are relabelled as UTC without
    /// shifting the clock value.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

    /// <summary>
    /// Produces the failure shape shared by every rejection in Validate.
    /// </summary>
    private static SessionAuthorityContractValidationResult Invalid(string errorCode)
        => new(false, SessionAuthorityContractKind.Invalid, errorCode);
}

public static class PowerAutomationDecisionProtocol
{
    public const string CommandAction = "power_automation";
    public const string PowerOffAction = "power_off";
    public const string IdleTimeoutReason = "idle_timeout";

    /// <summary>
    /// Joins the fields with newlines in a fixed order using invariant formatting, so producer and
    /// checker must both use this method; reordering or reformatting any field changes every hash.
    /// </summary>
    public static string ComputePayloadHash(
        PowerAutomationDecisionCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Times are normalized to UTC before round-trip "O" formatting, so an Unspecified time and
        // a UTC time with the same clock value hash alike. Action and Reason are trimmed and
        // lowercased, and null becomes empty.
        var material = string.Join(
            '\n',
            command.ContractVersion.ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            command.DecisionId.ToString("D"),
            command.WorkstationId.ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            command.AuthorityEpoch.ToString("D"),
            command.AuthorityRevision.ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            command.PolicyRevision.ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            NormalizeUtc(command.NotBeforeUtc).ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture),
            NormalizeUtc(command.ExpiresAtUtc).ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture),
            command.Action?.Trim().ToLowerInvariant() ?? string.Empty,
            command.Reason?.Trim().ToLowerInvariant() ?? string.Empty);
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(material));
        // Returns 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Checks run as contract fields, window shape, not yet due, expired, then hash; reason is set
    /// on every path.
    /// </summary>
    public static bool IsValid(
        PowerAutomationDecisionCommand? command,
        DateTime nowUtc,
        out string reason)
    {
        if (command is null
            || command.ContractVersion
               != PowerAutomationDecisionCommand.CurrentContractVersion
            || command.DecisionId == Guid.Empty
            || command.WorkstationId <= 0
            || command.AuthorityEpoch == Guid.Empty
            || command.AuthorityRevision <= 0
            || command.PolicyRevision <= 0
            || !string.Equals(command.Action, PowerOffAction, StringComparison.Ordinal)
            || !string.Equals(command.Reason, IdleTimeoutReason, StringComparison.Ordinal))
        {
            reason = "power_decision_contract_invalid";
            return false;
        }

        var notBefore = NormalizeUtc(command.NotBeforeUtc);
        var expiresAt = NormalizeUtc(command.ExpiresAtUtc);
        var now = NormalizeUtc(nowUtc);
        // A default NotBeforeUtc, DateTime.MinValue, is treated as unset.
        if (notBefore == default || expiresAt <= notBefore)
        {
            reason = "power_decision_window_invalid";
            return false;
        }

        // With NotBefore 10:00 and ExpiresAt 10:05, now 09:59 is not due, 10:05 exactly is still
        // accepted, and 10:06 is expired.
        if (now < notBefore)
        {
            reason = "power_decision_not_due";
            return false;
        }

        if (now > expiresAt)
        {
            reason = "power_decision_expired";
            return false;
        }

        var expectedHash = ComputePayloadHash(command);
        // The hash is compared case-insensitively, so an uppercase hex PayloadHash also matches,
        // while a null or empty one fails.
        if (!string.Equals(command.PayloadHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            reason = "power_decision_hash_mismatch";
            return false;
        }

        reason = "power_decision_valid";
        return true;
    }

    /// <summary>
    /// Uses the same normalization as the authority helper, and ComputePayloadHash depends on it
    /// for a stable time text.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
}
