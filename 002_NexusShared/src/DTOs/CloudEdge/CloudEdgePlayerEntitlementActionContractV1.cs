/*
 * Describes the player entitlement action contract under two capabilities: v1 with separate leave
 * variants and v2 with one unified "session.leave". A request is validated against whichever
 * capability it declares. CloudEdgePlayerExperienceJsonV1 provides one shared, frozen set of JSON
 * options.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Nexus.Shared.DTOs.CloudEdge;

public static class CloudEdgePlayerEntitlementActionContractV1
{
    public const string ContractName = "brisanex.player-entitlement-action";
    public const int SchemaVersion = 1;
    public const string Capability = "player_entitlement_actions_v1";
    public const string UnifiedLeaveCapability = "player_entitlement_actions_v2";
    public const string LocalRoute = "api/v1/player-entitlement-actions";
    public const int MaximumRequestBytes = 8 * 1024;

    public static bool IsSupportedCapability(string capability)
        => capability is Capability or UnifiedLeaveCapability;

    /// <summary>
    /// v1 allows resume, switch and four distinct leave or end kinds; v2 allows only resume, switch
    /// and "session.leave". So "session.leave_retain" under v2 gives false.
    /// </summary>
    public static bool SupportsAction(string capability, string actionKind) => capability switch
    {
        Capability => actionKind is "entitlement.resume" or "session.switch_entitlement"
            or "session.leave_forfeit" or "session.leave_retain" or "session.pause_and_leave"
            or "session.end_metered",
        UnifiedLeaveCapability => actionKind is "entitlement.resume" or "session.switch_entitlement" or "session.leave",
        _ => false
    };
}

public sealed class CloudEdgePlayerEntitlementActionRequestV1
{
    public string Contract { get; set; } = CloudEdgePlayerEntitlementActionContractV1.ContractName;
    public int SchemaVersion { get; set; } = CloudEdgePlayerEntitlementActionContractV1.SchemaVersion;
    public string Capability { get; set; } = CloudEdgePlayerEntitlementActionContractV1.Capability;
    public Guid OperationId { get; set; }
    public string ActionKind { get; set; } = string.Empty;
    public Guid EntitlementId { get; set; }
    public long? SessionId { get; set; }
    public Guid ExpectedAuthorityEpoch { get; set; }
    public long ExpectedAuthorityRevision { get; set; }
    public long ExpectedOwnerEpoch { get; set; }
    public string ExpectedAuthSessionId { get; set; } = string.Empty;
    public string PortfolioVersion { get; set; } = string.Empty;
}

public sealed class CloudEdgePlayerEntitlementActionResultV1
{
    public Guid OperationId { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public string DeliveryState { get; set; } = string.Empty;
    public long? SessionId { get; set; }
}

public static class CloudEdgePlayerEntitlementActionRequestV1Validator
{
    /// <summary>
    /// Each rule group adds one code, and a null request returns only "request_required".
    /// </summary>
    public static IReadOnlyList<string> Validate(CloudEdgePlayerEntitlementActionRequestV1? request)
    {
        var errors = new List<string>();
        if (request is null) return ["request_required"];
        if (request.Contract != CloudEdgePlayerEntitlementActionContractV1.ContractName
            || request.SchemaVersion != CloudEdgePlayerEntitlementActionContractV1.SchemaVersion
            || !CloudEdgePlayerEntitlementActionContractV1.IsSupportedCapability(request.Capability))
            errors.Add("version_invalid");
        if (request.OperationId == Guid.Empty || !PlayerEntitlementActionKindsV1.All.Contains(request.ActionKind)
            || request.EntitlementId == Guid.Empty) errors.Add("action_identity_invalid");
        // Checked only when the capability and the kind are each valid on their own. A bad value
        // is then reported once under its own code, not again as a capability mismatch.
        if (CloudEdgePlayerEntitlementActionContractV1.IsSupportedCapability(request.Capability)
            && PlayerEntitlementActionKindsV1.All.Contains(request.ActionKind)
            && !CloudEdgePlayerEntitlementActionContractV1.SupportsAction(request.Capability, request.ActionKind))
            errors.Add("action_capability_invalid");
        // Kinds that act on a session must carry SessionId, and all others must leave it null. So
        // "session.leave" with no session id fails, and so does "entitlement.resume" with session
        // id 5. A zero or negative id fails too.
        if ((request.ActionKind is "session.switch_entitlement" or "session.leave" or "session.leave_forfeit"
                or "session.leave_retain" or "session.pause_and_leave" or "session.end_metered")
            != request.SessionId.HasValue || request.SessionId is <= 0) errors.Add("session_identity_invalid");
        if (request.ExpectedAuthorityEpoch == Guid.Empty || request.ExpectedAuthorityRevision <= 0
            || request.ExpectedOwnerEpoch <= 0 || string.IsNullOrWhiteSpace(request.ExpectedAuthSessionId))
            errors.Add("authority_fence_invalid");
        // PortfolioVersion must be a SHA-256 hex string, as judged by
        // CloudEdgePlayerExperienceEnvelopeV1Validator.
        if (!CloudEdgePlayerExperienceEnvelopeV1Validator.IsSha256(request.PortfolioVersion))
            errors.Add("portfolio_version_invalid");
        return errors;
    }
}

public static class CloudEdgePlayerExperienceJsonV1
{
    /// <summary>
    /// Built once, and every caller shares the same instance.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        // Web defaults give camelCase property names and case-insensitive reading.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Encoder = JavaScriptEncoder.Default,
        };

        // Freezing the options after filling in the default type resolver lets them be shared
        // safely between callers. Any later attempt to change a setting throws
        // InvalidOperationException.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
