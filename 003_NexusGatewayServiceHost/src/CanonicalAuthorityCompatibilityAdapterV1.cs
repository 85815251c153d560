/*
 * Checks an authority delivery against the compatibility session envelope it carries and, if every
 * check passes, turns both into gateway storage records. Create collects error codes from the
 * contract, identity, endpoint, decision and field-by-field compatibility checks. If any code was
 * collected, it throws a CanonicalAuthorityCompatibilityException carrying the distinct codes and
 * returns nothing partial. Before comparing, it normalizes the envelope's timing and recomputes
 * its PayloadHash in place, so the caller's envelope is mutated and the returned ETag uses the
 * recomputed hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Nexus.Shared.DTOs;
using Nexus.Shared.DTOs.AuthorityV2;
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.ServiceHost;

internal static class CanonicalAuthorityCompatibilityAdapterV1
{
    public static CanonicalAuthorityCompatibilityProjection Create(
        string mac,
        AuthorityDeliveryEnvelopeV1 delivery,
        JsonSerializerOptions jsonOptions,
        DateTime updatedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(delivery);
        ArgumentNullException.ThrowIfNull(jsonOptions);

        var normalizedMac = NormalizeMac(mac);
        var decision = delivery.Decision;
        var identity = decision?.Authority;
        var envelope = delivery.CompatibilityEnvelope;
        var errors = new List<string>();

        // Every contract field must match exactly, or one shared error code is recorded.
        if (delivery.Contract != "brisanex.edge.delivery"
            || delivery.SchemaVersion != AuthorityDeliveryContractV1.SchemaVersion
            || delivery.RequiredCapability != "authority_decision_v1")
        {
            errors.Add("delivery_contract_invalid");
        }

        // The delivery id must be non-empty and equal to the decision id, so a delivery cannot be
        // paired with a different decision.
        if (delivery.DeliveryId == Guid.Empty
            || decision is null
            || identity is null
            || delivery.DeliveryId != identity.DecisionId)
        {
            errors.Add("delivery_identity_invalid");
        }

        // Both sides are normalized first, so "aa-bb-cc" matches "AABBCC". A MAC with no letters
        // or digits normalizes to empty and always fails.
        if (string.IsNullOrWhiteSpace(normalizedMac) || !string.Equals(normalizedMac, NormalizeMac(delivery.EndpointId), StringComparison.Ordinal))
        {
            errors.Add("endpoint_identity_invalid");
        }

        errors.AddRange(CanonicalAuthorityDecisionV1Validator.Validate(decision));

        // The compatibility checks run only when the decision, its authority and a
        // schema-2-or-later envelope are all present; otherwise a single code explains the gap.
        if (decision is null)
        {
            errors.Add("decision_missing");
        }
        else if (envelope is null || envelope.SchemaVersion < 2)
        {
            errors.Add("compatibility_envelope_missing");
        }
        else if (identity is not null)
        {
            // Timing is normalized before the hash is computed, because the hash covers the
            // envelope's contents and would otherwise vary with unnormalized times.
            SessionAuthorityTiming.NormalizeDeterministicTiming(envelope);
            envelope.PayloadHash = SessionAuthorityEnvelopeFingerprint.Compute(envelope);
            EnsureCompatibilityMatches(normalizedMac, decision, envelope, errors);
        }

        // The null checks repeat here so the projection below cannot dereference a missing part
        // even if no code was recorded.
        if (errors.Count > 0 || decision is null || identity is null || envelope is null)
        {
            // Codes are de-duplicated with ordinal comparison, so each code appears once in the
            // exception.
            throw new CanonicalAuthorityCompatibilityException(errors.Distinct(StringComparer.Ordinal).ToArray());
        }

        var compatibilityEtag = BuildCompatibilityEtag(envelope);
        return new CanonicalAuthorityCompatibilityProjection(
            new GatewayCanonicalAuthorityDecisionRecord(
                normalizedMac,
                envelope.WorkstationId,
                identity.Epoch,
                identity.Revision,
                identity.DecisionId,
                delivery.DeliveryId,
                identity.PayloadHash,
                JsonSerializer.Serialize(decision, jsonOptions),
                compatibilityEtag,
                "universal_realtime",
                updatedAtUtc),
            new GatewaySessionAuthorityRecord(
                normalizedMac,
                envelope.Revision,
                envelope.SessionState,
                JsonSerializer.Serialize(envelope, jsonOptions),
                compatibilityEtag,
                "universal_realtime",
                updatedAtUtc)
            { WorkstationId = envelope.WorkstationId, AuthorityEpoch = identity.Epoch, PayloadHash = envelope.PayloadHash, Shell = envelope },
            envelope);
    }

    /// <summary>
    /// Compares the envelope with the decision one group of fields at a time and adds one code per
    /// mismatched group to the shared list; it does not throw or stop early.
    /// </summary>
    private static void EnsureCompatibilityMatches(
        string normalizedMac,
        CanonicalAuthorityDecisionV1 decision,
        SessionAuthorityEnvelope compatibility,
        ICollection<string> errors)
    {
        // The resolved access state is used in the access comparison below even when resolution
        // reports it invalid.
        var legacyAccess = SessionAuthorityV2Semantics.ResolveCommittedAccess(compatibility);
        if (!legacyAccess.IsValid)
        {
            errors.Add($"compatibility_contract_invalid:{legacyAccess.ErrorCode ?? "unknown"}");
        }

        // The decision's resource must have type "workstation" and an id of the form "ws:<positive
        // int>" equal to the envelope's WorkstationId.
        if (decision.ClubId != compatibility.ClubId
            || decision.Resource.ResourceType != "workstation"
            || !TryParseWorkstationResource(decision.Resource.ResourceId, out var resourceWorkstationId)
            || resourceWorkstationId != compatibility.WorkstationId
            || !string.Equals(normalizedMac, NormalizeMac(compatibility.DeviceId), StringComparison.Ordinal))
        {
            errors.Add("compatibility_resource_mismatch");
        }

        // Issue times are normalized first, so an Unspecified-kind value compares equal to the
        // same wall time in UTC.
        if (compatibility.AuthorityEpoch != decision.Authority.Epoch
            || compatibility.Revision != decision.Authority.Revision
            || compatibility.DecisionId != decision.Authority.DecisionId
            || NormalizeUtc(compatibility.IssuedAtUtc) != NormalizeUtc(decision.Authority.IssuedAtUtc))
        {
            errors.Add("compatibility_authority_mismatch");
        }

        if (!string.Equals(legacyAccess.AccessState, decision.Access.State, StringComparison.Ordinal)
            || !string.Equals(compatibility.TransitionReason, decision.Access.Reason, StringComparison.Ordinal))
        {
            errors.Add("compatibility_access_mismatch");
        }

        // Blank and null AuthSessionId values are treated as equal, and surrounding whitespace is
        // ignored.
        if (compatibility.OwnerUserId != decision.Subject.OwnerUserId
            || compatibility.OwnerEpoch != decision.Subject.OwnerEpoch
            || !string.Equals(NormalizeOptional(compatibility.AuthSessionId), NormalizeOptional(decision.Subject.AuthSessionId), StringComparison.Ordinal))
        {
            errors.Add("compatibility_subject_mismatch");
        }

        // A decision without a session yields null, which matches only an envelope with a null
        // SessionId. An entitlement id that is unparseable or an empty Guid also becomes null.
        if (compatibility.SessionId != decision.Session?.SessionId
            || compatibility.EntitlementId != ParseEntitlementId(decision.Session?.EntitlementId))
        {
            errors.Add("compatibility_session_mismatch");
        }

        // A null billing or timer mode on the envelope is compared as "None".
        if (!string.Equals(compatibility.BillingMode ?? "None", decision.Billing.Mode, StringComparison.Ordinal)
            || !string.Equals(compatibility.TimerMode ?? "None", decision.Billing.TimerMode, StringComparison.Ordinal)
            || NormalizeNullableUtc(compatibility.EnforcementDeadlineUtc) != NormalizeNullableUtc(decision.Billing.EnforcementDeadlineUtc)
            || !string.Equals(compatibility.ContinuityPolicy, decision.Continuity.Policy, StringComparison.Ordinal))
        {
            errors.Add("compatibility_enforcement_mismatch");
        }
    }

    /// <summary>
    /// Produces a weak ETag from the revision and hash; revision 7 and hash "abc" give
    /// W/"authority-7-abc".
    /// </summary>
    private static string BuildCompatibilityEtag(SessionAuthorityEnvelope envelope)
        => $"W/\"authority-{envelope.Revision}-{envelope.PayloadHash}\"";

    /// <summary>
    /// "ws:12" gives true and 12. "ws:0", "ws:-3" and "WS:12" give false, the last because the
    /// prefix match is ordinal.
    /// </summary>
    private static bool TryParseWorkstationResource(string resourceId, out int workstationId)
    {
        workstationId = 0;
        return resourceId is not null
            && resourceId.StartsWith("ws:", StringComparison.Ordinal)
            && int.TryParse(resourceId.AsSpan("ws:".Length), out workstationId)
            && workstationId > 0;
    }

    private static Guid? ParseEntitlementId(string? value)
        => Guid.TryParse(value, out var parsed) && parsed != Guid.Empty ? parsed : null;

    /// <summary>
    /// Keeps only letters and digits and uppercases them, so "aa:bb-01" becomes "AABB01". Null or
    /// input with no letters or digits becomes empty.
    /// </summary>
    private static string NormalizeMac(string? mac)
    {
        var normalized = new string((mac ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : normalized.ToUpperInvariant();
    }

    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// An Unspecified kind is relabelled as UTC without shifting the clock value, while Local is
    /// converted.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

    private static DateTime? NormalizeNullableUtc(DateTime? value)
        => value.HasValue ? NormalizeUtc(value.Value) : null;
}

internal sealed record CanonicalAuthorityCompatibilityProjection(
    GatewayCanonicalAuthorityDecisionRecord Canonical,
    GatewaySessionAuthorityRecord CompatibilityRecord,
    SessionAuthorityEnvelope CompatibilityEnvelope);

/// <summary>
/// Keeps the individual codes in Errors, and the message lists them separated by commas.
/// </summary>
internal sealed class CanonicalAuthorityCompatibilityException : Exception
{
    public CanonicalAuthorityCompatibilityException(IReadOnlyCollection<string> errors)
        : base("Universal authority compatibility validation failed: " + string.Join(',', errors))
    {
        Errors = errors;
    }

    public IReadOnlyCollection<string> Errors { get; }
}
