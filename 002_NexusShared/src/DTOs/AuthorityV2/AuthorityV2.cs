/*
 * Defines the capability names and the MessagePack wire shape of a canonical authority decision
 * for a workstation, along with a fingerprint and a validator for it. The fingerprint writes every
 * decision field except Authority.PayloadHash into a fixed-order compact JSON document and hashes
 * it with SHA-256, so the hash can be stored inside the decision it covers. The validator collects
 * one error code for each rule a decision breaks. Its last check recomputes the fingerprint and
 * compares it with the stored PayloadHash. A producer must therefore fill in every other field
 * before computing the hash and assigning it.
 */
using System.Numerics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Nexus.Shared.DTOs.AuthorityV2;

public static class AuthorityV2Capabilities
{
    public const string EdgeIntentV1 = "edge_intent_v1";
    public const string CanonicalDecisionV1 = "authority_decision_v1";
    public const string CloudCommitResultV1 = "cloud_commit_result_v1";
    public const string DeliveryAckV1 = "authority_delivery_ack_v1";
    public const string ReconcileV1 = "authority_reconcile_v1";
    public const string ReportedStateV1 = "reported_state_v1";
    public const string PresentationSnapshotV1 = "presentation_snapshot_v1";
    public const string CommandOperationV1 = "command_operation_v1";

    /// <summary>
    /// Lists each of the eight capability names once, in declaration order.
    /// </summary>
    public static readonly string[] All =
    [
        EdgeIntentV1,
        CanonicalDecisionV1,
        CloudCommitResultV1,
        DeliveryAckV1,
        ReconcileV1,
        ReportedStateV1,
        PresentationSnapshotV1,
        CommandOperationV1,
    ];
}

/// <summary>
/// The Key numbers fix each property's position on the wire, so changing or reusing a Key makes
/// already-encoded data decode differently. Restrictions defaults to an empty array rather than
/// null because the validator rejects null.
/// </summary>
[MessagePack.MessagePackObject]
public sealed class CanonicalAuthorityDecisionV1
{
    [MessagePack.Key(0)] public string Contract { get; set; } = "brisanex.authority.decision";
    [MessagePack.Key(1)] public int SchemaVersion { get; set; } = CanonicalAuthorityDecisionContractV1.SchemaVersion;
    [MessagePack.Key(2)] public int ClubId { get; set; }
    [MessagePack.Key(3)] public AuthorityResourceIdentityV1 Resource { get; set; } = new();
    [MessagePack.Key(4)] public AuthorityRevisionIdentityV1 Authority { get; set; } = new();
    [MessagePack.Key(5)] public AuthoritySubjectV1 Subject { get; set; } = new();
    [MessagePack.Key(6)] public AuthorityAccessDecisionV1 Access { get; set; } = new();
    /// <summary>
    /// Unlike the other parts, this one is nullable. The fingerprint writes a missing session as
    /// JSON null, and a subject of Kind "None" requires it to be null.
    /// </summary>
    [MessagePack.Key(7)] public AuthoritySessionReferenceV1? Session { get; set; }
    [MessagePack.Key(8)] public AuthorityBillingDecisionV1 Billing { get; set; } = new();
    [MessagePack.Key(9)] public AuthorityContinuityDecisionV1 Continuity { get; set; } = new();
    [MessagePack.Key(10)] public string[] Restrictions { get; set; } = [];
}

[MessagePack.MessagePackObject]
public sealed class AuthorityResourceIdentityV1
{
    [MessagePack.Key(0)] public string ResourceType { get; set; } = "workstation";
    [MessagePack.Key(1)] public string ResourceId { get; set; } = string.Empty;
}

[MessagePack.MessagePackObject]
public sealed class AuthorityRevisionIdentityV1
{
    [MessagePack.Key(0)] public Guid Epoch { get; set; }
    [MessagePack.Key(1)] public long Revision { get; set; }
    [MessagePack.Key(2)] public Guid DecisionId { get; set; }
    [MessagePack.Key(3)] public DateTime IssuedAtUtc { get; set; }
    /// <summary>
    /// Holds the fingerprint of the rest of the decision and is left out of that fingerprint
    /// itself.
    /// </summary>
    [MessagePack.Key(4)] public string PayloadHash { get; set; } = string.Empty;
}

[MessagePack.MessagePackObject]
public sealed class AuthoritySubjectV1
{
    /// <summary>
    /// Kind is declared first but has Key 3, and wire order follows the keys, so Kind is encoded
    /// after AuthSessionId.
    /// </summary>
    [MessagePack.Key(3)] public string Kind { get; set; } = "None";
    [MessagePack.Key(0)] public long? OwnerUserId { get; set; }
    [MessagePack.Key(1)] public long? OwnerEpoch { get; set; }
    [MessagePack.Key(2)] public string? AuthSessionId { get; set; }
}

[MessagePack.MessagePackObject]
public sealed class AuthorityAccessDecisionV1
{
    [MessagePack.Key(0)] public string State { get; set; } = "Locked";
    [MessagePack.Key(1)] public string Reason { get; set; } = "ReconnectRepair";
}

[MessagePack.MessagePackObject]
public sealed class AuthoritySessionReferenceV1
{
    [MessagePack.Key(0)] public long SessionId { get; set; }
    [MessagePack.Key(1)] public string Lifecycle { get; set; } = "Active";
    [MessagePack.Key(2)] public string? EntitlementId { get; set; }
}

[MessagePack.MessagePackObject]
public sealed class AuthorityBillingDecisionV1
{
    [MessagePack.Key(0)] public string Mode { get; set; } = "None";
    [MessagePack.Key(1)] public string TimerMode { get; set; } = "None";
    [MessagePack.Key(2)] public DateTime? EnforcementDeadlineUtc { get; set; }
}

[MessagePack.MessagePackObject]
public sealed class AuthorityContinuityDecisionV1
{
    [MessagePack.Key(0)] public string Policy { get; set; } = "PreserveOwnerAndProcesses";
}

public static class CanonicalAuthorityDecisionV1Fingerprint
{
    /// <summary>
    /// Property names, nesting and order are written by hand, so the bytes, and therefore the hash,
    /// depend only on this method; reordering or renaming any write changes every fingerprint. Null
    /// nested objects do not throw: their string fields are written as JSON null and Revision is
    /// written as 0.
    /// </summary>
    public static string Compute(CanonicalAuthorityDecisionV1 decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        using var document = new MemoryStream(capacity: 512);
        // Default writer options give compact, unindented output, which keeps the hashed bytes
        // stable.
        using var json = new Utf8JsonWriter(document, default);
        json.WriteStartObject();
        json.WriteString("contract", decision.Contract);
        json.WriteNumber("schemaVersion", decision.SchemaVersion);
        json.WriteNumber("clubId", decision.ClubId);
        json.WriteStartObject("resource");
        json.WriteString("resourceType", decision.Resource?.ResourceType);
        json.WriteString("resourceId", decision.Resource?.ResourceId);
        json.WriteEndObject();
        json.WriteStartObject("authority");
        // The "D" format gives lowercase hyphenated 36-character Guids, so the text does not vary
        // with culture.
        json.WriteString("epoch", decision.Authority?.Epoch.ToString("D"));
        json.WriteNumber("revision", decision.Authority?.Revision ?? 0);
        json.WriteString("decisionId", decision.Authority?.DecisionId.ToString("D"));
        json.WriteString("issuedAtUtc", FormatUtc(decision.Authority?.IssuedAtUtc ?? default));
        json.WriteEndObject();
        json.WriteStartObject("subject");
        json.WriteString("kind", decision.Subject?.Kind);
        WriteNullableNumber(json, "ownerUserId", decision.Subject?.OwnerUserId);
        WriteNullableNumber(json, "ownerEpoch", decision.Subject?.OwnerEpoch);
        WriteNullableString(json, "authSessionId", decision.Subject?.AuthSessionId);
        json.WriteEndObject();
        json.WriteStartObject("access");
        json.WriteString("state", decision.Access?.State);
        json.WriteString("reason", decision.Access?.Reason);
        json.WriteEndObject();
        // A missing session is written as an explicit null, so its absence still occupies a fixed
        // place in the hashed bytes.
        if (decision.Session is null) json.WriteNull("session");
        else
        {
            json.WriteStartObject("session");
            json.WriteNumber("sessionId", decision.Session.SessionId);
            json.WriteString("lifecycle", decision.Session.Lifecycle);
            WriteNullableString(json, "entitlementId", decision.Session.EntitlementId);
            json.WriteEndObject();
        }
        json.WriteStartObject("billing");
        json.WriteString("mode", decision.Billing?.Mode);
        json.WriteString("timerMode", decision.Billing?.TimerMode);
        WriteNullableDateTime(json, "enforcementDeadlineUtc", decision.Billing?.EnforcementDeadlineUtc);
        json.WriteEndObject();
        json.WriteStartObject("continuity");
        json.WriteString("policy", decision.Continuity?.Policy);
        json.WriteEndObject();
        json.WriteStartArray("restrictions");
        // Restrictions are hashed in their stored order, so the same set in a different order
        // gives a different hash; the validator separately requires the canonical order.
        foreach (var item in decision.Restrictions ?? [])
            json.WriteStringValue(item);
        json.WriteEndArray();
        json.WriteEndObject();
        // The writer must be flushed before the stream is read, otherwise buffered bytes would be
        // missing from the hash.
        json.Flush();
        // The result is "sha256:" followed by 64 lowercase hex digits, 71 characters in all.
        return "sha256:" + Convert.ToHexString(SHA256.HashData(document.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// Local values are converted to UTC, while Unspecified values are relabelled as UTC with their
    /// clock value unchanged.
    /// </summary>
    private static string FormatUtc(DateTime value)
    {
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
        // Seven fractional digits keep full tick precision, and the invariant culture keeps the
        // separators fixed, so equal instants always format to equal text.
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// These helpers write absent values as JSON null rather than omitting them, so the list of
    /// fields stays the same for every decision.
    /// </summary>
    private static void WriteNullableDateTime(Utf8JsonWriter writer, string name, DateTime? value)
    {
        if (value is { } d) writer.WriteString(name, FormatUtc(d));
        else writer.WriteNull(name);
    }
    private static void WriteNullableNumber(Utf8JsonWriter writer, string name, long? value)
    {
        if (value is { } number) writer.WriteNumber(name, number);
        else writer.WriteNull(name);
    }
    private static void WriteNullableString(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null) writer.WriteNull(name);
        else writer.WriteString(name, value);
    }
}
public static class CanonicalAuthorityDecisionV1Validator
{
    /// <summary>
    /// Each set holds the allowed values for one string-typed field. All comparisons are ordinal,
    /// so case must match exactly.
    /// </summary>
    private static readonly HashSet<string> AccessStates = new(StringComparer.Ordinal)
    {
        "Locked",
        "AwaitingTariff",
        "Active",
        "Restricted",
    };

    private static readonly HashSet<string> SubjectKinds = new(StringComparer.Ordinal)
    {
        "None",
        "Guest",
        "Player",
        "Technical",
    };

    /// <summary>
    /// The order of this array defines the canonical order of Restrictions, and RestrictionKinds is
    /// built from it for membership tests.
    /// </summary>
    private static readonly string[] OrderedRestrictionKinds =
    [
        "AdminScreenLock",
        "Balance",
        "Maintenance",
        "Security",
    ];

    private static readonly HashSet<string> RestrictionKinds = new(
        OrderedRestrictionKinds,
        StringComparer.Ordinal);

    private static readonly HashSet<string> BillingModes = new(StringComparer.Ordinal)
    {
        "None",
        "Prepaid",
        "Minute",
        "Postpay",
    };

    private static readonly HashSet<string> TimerModes = new(StringComparer.Ordinal)
    {
        "None",
        "FixedDeadline",
        "CloudMetered",
    };

    private static readonly HashSet<string> ContinuityPolicies = new(StringComparer.Ordinal)
    {
        "PreserveOwnerAndProcesses",
        "ReleasePreviousOwner",
    };

    private static readonly HashSet<string> SessionLifecycles = new(StringComparer.Ordinal)
    {
        "Active",
        "Paused",
    };

    /// <summary>
    /// Reports every broken rule as a short code instead of stopping at the first one, so an empty
    /// list means the decision passed. A null decision yields only "decision_required".
    /// </summary>
    public static IReadOnlyList<string> Validate(CanonicalAuthorityDecisionV1? decision)
    {
        var errors = new List<string>();
        if (decision is null)
        {
            errors.Add("decision_required");
            return errors;
        }
        if (!string.Equals(decision.Contract, "brisanex.authority.decision", StringComparison.Ordinal))
            errors.Add("contract_invalid");
        if (decision.SchemaVersion != CanonicalAuthorityDecisionContractV1.SchemaVersion)
            errors.Add("schema_version_invalid");
        if (decision.ClubId <= 0)
            errors.Add("club_id_invalid");
        // The resource type must be exactly "workstation" and the id must not be blank; the id's
        // format is not checked here.
        if (decision.Resource is not { ResourceType: "workstation" } || string.IsNullOrWhiteSpace(decision.Resource.ResourceId))
            errors.Add("resource_invalid");
        // IssuedAtUtc must have Kind Utc. An Unspecified value fails here even though the
        // fingerprint would format it as UTC.
        if (decision.Authority is null
            || decision.Authority.Epoch == Guid.Empty
            || decision.Authority.DecisionId == Guid.Empty
            || decision.Authority.Revision <= 0
            || decision.Authority.IssuedAtUtc == default
            || decision.Authority.IssuedAtUtc.Kind != DateTimeKind.Utc)
            errors.Add("authority_identity_invalid");

        // These flags feed the subject, continuity, access and billing rules below. hasAppSession
        // needs a session with a positive id and Lifecycle "Active", so a Paused session counts as
        // no app session.
        var subjectKind = decision.Subject?.Kind;
        var knownSubject = subjectKind is not null && SubjectKinds.Contains(subjectKind);
        var hasOwner = decision.Subject?.OwnerUserId is > 0;
        var hasBrowserSession = !string.IsNullOrWhiteSpace(decision.Subject?.AuthSessionId);
        var hasAppSession = decision.Session is { SessionId: > 0, Lifecycle: "Active" };
        var ownerless = subjectKind is "Guest" or "Technical";
        // An owner id, if set, must be positive, and an owner and a browser session id must appear
        // together. Player needs both plus a positive OwnerEpoch. Guest and Technical need
        // neither, but do need a positive OwnerEpoch and an active app session. None allows no
        // owner, no browser session and no Session.
        if (decision.Subject is null
            || !knownSubject
            || (decision.Subject.OwnerUserId is not null && !hasOwner)
            || hasOwner != hasBrowserSession
            || subjectKind == "Player" && (!hasOwner || decision.Subject.OwnerEpoch is not > 0)
            || ownerless && (hasOwner || hasBrowserSession || decision.Subject.OwnerEpoch is not > 0 || !hasAppSession)
            || subjectKind == "None" && (hasOwner || hasBrowserSession || decision.Session is not null))
            errors.Add("subject_invalid");
        // A Guest or Technical subject with an active app session may only use the
        // PreserveOwnerAndProcesses continuity policy.
        if (ownerless && hasAppSession && decision.Continuity?.Policy != "PreserveOwnerAndProcesses")
            errors.Add("ownerless_continuity_invalid");
        if (decision.Access is null
            || !AccessStates.Contains(decision.Access.State)
            || string.IsNullOrWhiteSpace(decision.Access.Reason)
            || string.Equals(decision.Access.Reason, "Unknown", StringComparison.Ordinal))
            errors.Add("access_invalid");
        var sessionInvalid = decision.Session is not null
            && (decision.Session.SessionId <= 0
                || !SessionLifecycles.Contains(decision.Session.Lifecycle)
                || !IsValidOptionalEntitlementId(decision.Session.EntitlementId));
        if (sessionInvalid)
            errors.Add("session_invalid");
        // Paused is in SessionLifecycles and so passes the session check above; it is rejected
        // here under its own code instead.
        if (decision.Session?.Lifecycle == "Paused")
            errors.Add("paused_session_not_allowed");
        var restrictions = decision.Restrictions;
        var restrictionsValid = false;
        // Every item must be a known kind, so a null array or a null item fails.
        if (restrictions is null
            || !restrictions.All(RestrictionKinds.Contains))
        {
            errors.Add("restrictions_invalid");
        }
        else
        {
            restrictionsValid = true;
            // The canonical form is distinct and sorted by position in OrderedRestrictionKinds.
            // For example, ["Security","Balance"] and ["Balance","Balance"] differ from their
            // canonical forms ["Balance","Security"] and ["Balance"], so both are rejected.
            var canonicalRestrictions = restrictions
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => Array.IndexOf(OrderedRestrictionKinds, value))
                .ToArray();
            if (!restrictions.SequenceEqual(canonicalRestrictions, StringComparer.Ordinal))
                errors.Add("restrictions_not_canonical");
        }
        // The derivation runs only when every input it reads is already valid, so one bad field
        // does not also produce a derivation error.
        if (decision.Access is not null
            && AccessStates.Contains(decision.Access.State)
            && knownSubject
            && !sessionInvalid
            && decision.Session?.Lifecycle != "Paused"
            && restrictionsValid
            && restrictions is not null)
        {
            // Any restriction gives Restricted. Failing that, an active app session gives Active,
            // then a Player with an owner and a browser session gives AwaitingTariff, and
            // otherwise the state is Locked. For example, such a Player with no Session and no
            // restrictions must be AwaitingTariff.
            var expectedAccess = restrictions.Length > 0
                ? "Restricted"
                : hasAppSession
                    ? "Active"
                    : subjectKind == "Player" && hasOwner && hasBrowserSession
                        ? "AwaitingTariff"
                        : "Locked";
            if (!string.Equals(decision.Access.State, expectedAccess, StringComparison.Ordinal))
                errors.Add("access_state_derivation_invalid");
        }
        if (decision.Billing is null
            || !BillingModes.Contains(decision.Billing.Mode)
            || !TimerModes.Contains(decision.Billing.TimerMode))
            errors.Add("billing_invalid");
        else
        {
            // A deadline must be present exactly when TimerMode is FixedDeadline.
            if (decision.Billing.TimerMode == "FixedDeadline" && decision.Billing.EnforcementDeadlineUtc is null)
                errors.Add("fixed_deadline_required");
            if (decision.Billing.TimerMode != "FixedDeadline" && decision.Billing.EnforcementDeadlineUtc is not null)
                errors.Add("unexpected_enforcement_deadline");
        }
        // This check sits outside the else branch, so a non-UTC deadline is reported even when the
        // modes are invalid.
        if (decision.Billing?.EnforcementDeadlineUtc is { } enforcementDeadline
            && enforcementDeadline.Kind != DateTimeKind.Utc)
            errors.Add("enforcement_deadline_not_utc");
        // Without an active app session, billing must be fully idle: both modes None and no
        // deadline.
        if (!hasAppSession && decision.Billing is not null
            && (decision.Billing.Mode != "None"
                || decision.Billing.TimerMode != "None"
                || decision.Billing.EnforcementDeadlineUtc is not null))
            errors.Add("inactive_billing_invalid");
        if (decision.Continuity is null || !ContinuityPolicies.Contains(decision.Continuity.Policy))
            errors.Add("continuity_invalid");
        // Recomputes the fingerprint over the decision as it stands, so any field changed after
        // the hash was set, restriction order included, causes a mismatch. The comparison is
        // ordinal, so the stored hash must be in the lowercase prefixed form that Compute returns.
        if (decision.Authority is not null
            && (string.IsNullOrWhiteSpace(decision.Authority.PayloadHash)
                || !string.Equals(
                    decision.Authority.PayloadHash,
                    CanonicalAuthorityDecisionV1Fingerprint.Compute(decision),
                    StringComparison.Ordinal)))
            errors.Add("payload_hash_invalid");
        return errors;
    }

    /// <summary>
    /// A blank value counts as absent and passes; otherwise the value must parse as a Guid other
    /// than Guid.Empty.
    /// </summary>
    private static bool IsValidOptionalEntitlementId(string? value)
        => string.IsNullOrWhiteSpace(value)
           || (Guid.TryParse(value, out var guid) && guid != Guid.Empty);
}
