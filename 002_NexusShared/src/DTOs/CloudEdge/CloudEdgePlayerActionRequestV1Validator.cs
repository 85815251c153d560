/*
 * Checks a player action request and returns error codes; an empty list means it passed. A null
 * request yields only "request_required". Otherwise every check group runs and adds its own code,
 * so one request can collect several: version, identity, subject, authority fence and execution
 * window.
 */
namespace Nexus.Shared.DTOs.CloudEdge;

public static class CloudEdgePlayerActionRequestV1Validator
{
    public static IReadOnlyList<string> Validate(CloudEdgePlayerActionRequestV1? request)
    {
        if (request is null) return ["request_required"];
        var errors = new List<string>();
        // Contract name, schema version and capability must all match exactly, and any mismatch
        // adds a single "version_invalid".
        if (request.Contract != "brisanex.player-action"
            || request.SchemaVersion != CloudEdgePlayerActionContractV1.SchemaVersion
            || request.Capability != "player_action_v1")
            errors.Add("version_invalid");
        // The request hash and the action id must both be 64-character lowercase hex strings, as
        // IsSha256 requires.
        if (request.OperationId == Guid.Empty || !IsSha256(request.RequestHash) || !IsSha256(request.ActionId)
            || !PlayerActionKindsV1.All.Contains(request.ActionKind)) errors.Add("action_identity_invalid");
        if (!ValidSubject(request.ActionKind, request.Subject)) errors.Add("action_subject_invalid");
        if (request.WorkstationId <= 0 || request.OwnerUserId <= 0 || request.ExpectedOwnerEpoch <= 0
            || request.ExpectedAuthorityEpoch == Guid.Empty || request.ExpectedAuthorityRevision <= 0
            || string.IsNullOrWhiteSpace(request.ExpectedAuthSessionId) || !IsSha256(request.ProjectionVersion))
            errors.Add("authority_fence_invalid");
        // Both times must carry DateTimeKind.Utc and expiry must be strictly later. Equal times
        // fail, and so does a span longer than MaximumLifetime.
        if (request.CreatedAtUtc.Kind != DateTimeKind.Utc || request.ExpiresAtUtc.Kind != DateTimeKind.Utc
            || request.ExpiresAtUtc <= request.CreatedAtUtc
            || request.ExpiresAtUtc - request.CreatedAtUtc > CloudEdgePlayerActionContractV1.MaximumLifetime)
            errors.Add("execution_window_invalid");
        return errors;
    }

    /// <summary>
    /// True only for exactly 64 characters of 0-9 and a-f. Uppercase hex or a null value fails.
    /// </summary>
    public static bool IsSha256(string? value) => value is { Length: 64 } && value.All(character =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Each known action kind fixes which subject ids must be present and positive or non-empty,
    /// and which must be null. A null subject or an unknown kind gives false.
    /// </summary>
    private static bool ValidSubject(string kind, PlayerActionSubjectV1? subject)
    {
        if (subject is null) return false;
        return kind switch
        {
            "tariff.start" => subject.TariffId is > 0
                && subject.TariffRevisionId is { } revisionId && revisionId != Guid.Empty
                && subject.EntitlementId is null && subject.SessionId is null,
            "tariff.purchase" => subject.TariffId is > 0 && subject.TariffRevisionId is { } revisionId
                && revisionId != Guid.Empty && subject.EntitlementId is null && subject.SessionId is null,
            "entitlement.resume" => subject.EntitlementId is { } entitlementId && entitlementId != Guid.Empty
                && subject.SessionId is null && subject.TariffId is null && subject.TariffRevisionId is null,
            "session.switch_entitlement" => subject.EntitlementId is { } entitlementId
                && entitlementId != Guid.Empty && subject.SessionId is > 0 && subject.TariffId is null
                && subject.TariffRevisionId is null,
            "session.leave" => (subject.EntitlementId is null || subject.EntitlementId is not { } entitlementId
                || entitlementId != Guid.Empty) && subject.SessionId is > 0 && subject.TariffId is null
                && subject.TariffRevisionId is null,
            "player.logout" => (subject.SessionId is null || subject.SessionId is > 0) && subject.TariffId is null
                && subject.TariffRevisionId is null && subject.EntitlementId is null,
            _ => false
        };
    }
}
