/*
 * Defines the MessagePack wire contracts for edge intents, cloud commit results and command
 * envelopes, along with the validators and the request hash that guard them. An incoming
 * EdgeIntentV1 goes through EdgeIntentV1Validator, which never throws on a bad intent and returns
 * every violation code it finds; an empty list means the intent is valid. Its RequestHash must be
 * the "sha256:" string that EdgeIntentRequestHashV1.Compute rebuilds from the intent's own fields,
 * and Matches compares the two. CloudCommitResultV1Validator checks the reply the same way and
 * requires outcome, commit time, decisions and rejection to agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MessagePack;

namespace Nexus.Shared.DTOs.AuthorityV2;

/// <summary>
/// Integer Key attributes make MessagePack write this object as an array by position, so
/// renumbering or reusing an index breaks reading of existing messages. The Contract, SchemaVersion
/// and Capability defaults equal the values the validator demands. OperationId and CreatedAtUtc
/// default to values it rejects.
/// </summary>
[MessagePackObject]
public sealed class EdgeIntentV1
{
    [Key(0)] public string Contract { get; set; } = "brisanex.edge.intent";
    [Key(1)] public int SchemaVersion { get; set; } = EdgeIntentContractV1.SchemaVersion;
    [Key(2)] public string Capability { get; set; } = "edge_intent_v1";
    [Key(3)] public Guid OperationId { get; set; }
    /// <summary>
    /// Must be non-blank and at most 256 characters, otherwise operation_identity_invalid.
    /// </summary>
    [Key(4)] public string IdempotencyKey { get; set; } = string.Empty;
    /// <summary>
    /// Expected to be "sha256:" plus 64 hex digits, as produced by EdgeIntentRequestHashV1.Compute,
    /// which leaves this property out of its own input.
    /// </summary>
    [Key(5)] public string RequestHash { get; set; } = string.Empty;
    /// <summary>
    /// Must be positive, otherwise resource_invalid.
    /// </summary>
    [Key(6)] public int ClubId { get; set; }
    [Key(7)] public AuthorityResourceIdentityV1 Resource { get; set; } = new();
    [Key(8)] public EdgeIntentExpectedAuthorityV1 ExpectedAuthority { get; set; } = new();
    [Key(9)] public EdgeIntentActorV1 Actor { get; set; } = new();
    /// <summary>
    /// Checked with an ordinal, case-sensitive lookup in EdgeIntentOperationKindsV1.All, so "stop"
    /// is rejected where "Stop" is accepted.
    /// </summary>
    [Key(10)] public string OperationKind { get; set; } = string.Empty;
    [Key(11)] public EdgeIntentPayloadV1 Payload { get; set; } = new();
    /// <summary>
    /// Rejected if left at default or if its Kind is not Utc. It is not part of the request hash.
    /// </summary>
    [Key(12)] public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Neither validated nor hashed.
    /// </summary>
    [Key(13)] public string? CorrelationId { get; set; }
}

/// <summary>
/// Null Revision and OwnerEpoch count as 0. Negatives are invalid, an Epoch set to Guid.Empty is
/// invalid, and a positive Revision with no Epoch is invalid. For example, Epoch null with Revision
/// 3 gives expected_authority_invalid.
/// </summary>
[MessagePackObject]
public sealed class EdgeIntentExpectedAuthorityV1
{
    [Key(0)] public Guid? Epoch { get; set; }
    [Key(1)] public long? Revision { get; set; }
    [Key(2)] public long? OwnerEpoch { get; set; }
    /// <summary>
    /// Hashed but never validated.
    /// </summary>
    [Key(3)] public string? AuthSessionId { get; set; }
}

/// <summary>
/// Kind must be User, System, Worker or Edge and Channel must be non-blank. ActorId is required
/// only when Kind is User.
/// </summary>
[MessagePackObject]
public sealed class EdgeIntentActorV1
{
    [Key(0)] public string Kind { get; set; } = string.Empty;
    [Key(1)] public string? ActorId { get; set; }
    [Key(2)] public string Channel { get; set; } = string.Empty;
    /// <summary>
    /// Hashed in array order, and null is hashed as an empty array, so null and empty give the same
    /// hash.
    /// </summary>
    [Key(3)] public string[] RbacContext { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Which fields are required depends on the operation kind (see IsPayloadValid). Fields a kind does
/// not use are never rejected, but they are still hashed.
/// </summary>
[MessagePackObject]
public sealed class EdgeIntentPayloadV1
{
    [Key(0)] public long? SessionId { get; set; }
    [Key(1)] public string? EntitlementId { get; set; }
    [Key(2)] public AuthorityResourceIdentityV1? TargetResource { get; set; }
    /// <summary>
    /// Hashed but required by no operation kind.
    /// </summary>
    [Key(3)] public long? TariffRevisionId { get; set; }
    [Key(4)] public int? Minutes { get; set; }
    [Key(5)] public string? Restriction { get; set; }
    [Key(6)] public string? Reason { get; set; }
    [Key(7)] public int? TariffId { get; set; }

    /// <summary>
    /// Must be true only after a human accepted prepackaging remainder loss.
    /// This binds the exact trade-off into EdgeIntent.V1's request hash.
    /// </summary>
    [Key(8)] public bool? RemainderLossAcknowledged { get; set; }
}

/// <summary>
/// A default instance fails validation: Outcome "Rejected" with a null Rejection trips
/// commit_shape_invalid, and the empty OperationId trips outcome_invalid.
/// </summary>
[MessagePackObject]
public sealed class CloudCommitResultV1
{
    [Key(0)] public string Contract { get; set; } = "brisanex.cloud.commit-result";
    [Key(1)] public int SchemaVersion { get; set; } = CloudCommitResultContractV1.SchemaVersion;
    [Key(2)] public string Capability { get; set; } = "cloud_commit_result_v1";
    [Key(3)] public Guid OperationId { get; set; }
    [Key(4)] public string Outcome { get; set; } = "Rejected";
    [Key(5)] public DateTime? CommittedAtUtc { get; set; }
    /// <summary>
    /// Must be non-null, empty when rejected and non-empty when committed or replayed.
    /// </summary>
    [Key(6)] public CloudDecisionReferenceV1[] Decisions { get; set; } = Array.Empty<CloudDecisionReferenceV1>();
    [Key(7)] public CloudCommitRejectionV1? Rejection { get; set; }
    /// <summary>
    /// State must come from the validator's closed set of six delivery states.
    /// </summary>
    [Key(8)] public AuthorityDeliveryStatusV1 Delivery { get; set; } = new();
}

/// <summary>
/// Valid only with a non-blank ResourceId, non-empty DecisionId and AuthorityEpoch, Revision of at
/// least 1 and a non-blank PayloadHash. ResourceType is not checked here.
/// </summary>
[MessagePackObject]
public sealed class CloudDecisionReferenceV1
{
    [Key(0)] public AuthorityResourceIdentityV1 Resource { get; set; } = new();
    [Key(1)] public Guid DecisionId { get; set; }
    [Key(2)] public Guid AuthorityEpoch { get; set; }
    [Key(3)] public long Revision { get; set; }
    [Key(4)] public string PayloadHash { get; set; } = string.Empty;
}

/// <summary>
/// Must be present exactly when Outcome is neither "Committed" nor "Replayed".
/// </summary>
[MessagePackObject]
public sealed class CloudCommitRejectionV1
{
    [Key(0)] public string Code { get; set; } = string.Empty;
    [Key(1)] public string Message { get; set; } = string.Empty;
    [Key(2)] public bool Retryable { get; set; }
}

[MessagePackObject]
public sealed class AuthorityDeliveryStatusV1
{
    // "Unknown" is not a delivery receipt. It prevents an BRISANEX copy from
    // masquerading as Cloud apply/render confirmation when the answer is absent.
    [Key(0)] public string State { get; set; } = "Unknown";
    /// <summary>
    /// If set, its Kind must be Utc, otherwise delivery_invalid.
    /// </summary>
    [Key(1)] public DateTime? ObservedAtUtc { get; set; }

    /// <summary>
    /// Closed, non-secret detail code. Do not place credentials, session ids,
    /// payment details or arbitrary exception text here.
    /// </summary>
    [Key(2)] public string? DetailCode { get; set; }
}

/// <summary>
/// Shared idempotency envelope for edge and service command intake. It is an
/// envelope, not a second vocabulary of financial meanings: the exact operation
/// still resolves to EdgeIntent.V1 or the registered lifecycle command.
/// </summary>
[MessagePackObject]
public sealed class CommandOperationV1
{
    /// <summary>
    /// The Contract, SchemaVersion and Capability defaults name this envelope's contract, but
    /// nothing in this class checks them on receipt.
    /// </summary>
    [Key(0)] public string Contract { get; set; } = "brisanex.command.operation";
    [Key(1)] public int SchemaVersion { get; set; } = CommandOperationContractV1.SchemaVersion;
    [Key(2)] public string Capability { get; set; } = "command_operation_v1";
    [Key(3)] public Guid CommandId { get; set; }
    [Key(4)] public string IdempotencyKey { get; set; } = string.Empty;
    [Key(5)] public string RequestHash { get; set; } = string.Empty;
    [Key(6)] public int ClubId { get; set; }
    [Key(7)] public AuthorityResourceIdentityV1 Resource { get; set; } = new();
    [Key(8)] public string CommandType { get; set; } = string.Empty;
    [Key(9)] public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Carries no ordering rule against CreatedAtUtc within this class.
    /// </summary>
    [Key(10)] public DateTime ExpiresAtUtc { get; set; }
    /// <summary>
    /// Raw bytes; nothing here ties their format to CommandType or limits their size.
    /// </summary>
    [Key(11)] public byte[] Payload { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Ordinal string constants for the operation kinds; All holds each of the fifteen.
/// </summary>
public static class EdgeIntentOperationKindsV1
{
    public const string Login = "Login";
    public const string GuestStart = "GuestStart";
    public const string PlayerStart = "PlayerStart";
    public const string TechnicalStart = "TechnicalStart";
    public const string Stop = "Stop";
    public const string Logout = "Logout";
    public const string PauseAndLeave = "PauseAndLeave";
    public const string Resume = "Resume";
    public const string Transfer = "Transfer";
    public const string AddTime = "AddTime";
    public const string Expiry = "Expiry";
    public const string RestrictionAdd = "RestrictionAdd";
    public const string RestrictionRemove = "RestrictionRemove";
    public const string ReconcileRepair = "ReconcileRepair";
    public const string SwitchEntitlement = "SwitchEntitlement";

    /// <summary>
    /// A new constant must also be added here, or every intent using it fails with
    /// operation_kind_invalid.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Login,
        GuestStart,
        PlayerStart,
        TechnicalStart,
        Stop,
        Logout,
        PauseAndLeave,
        Resume,
        Transfer,
        AddTime,
        Expiry,
        RestrictionAdd,
        RestrictionRemove,
        ReconcileRepair,
        SwitchEntitlement
    };
}

public static class CloudCommitResultV1Validator
{
    /// <summary>
    /// Ordinal and case-sensitive, so "committed" is not a valid outcome.
    /// </summary>
    private static readonly IReadOnlySet<string> Outcomes = new HashSet<string>(StringComparer.Ordinal)
    {
        "Committed",
        "Replayed",
        "Rejected"
    };

    private static readonly IReadOnlySet<string> DeliveryStates = new HashSet<string>(StringComparer.Ordinal)
    {
        "Pending",
        "Offline",
        "Unknown",
        "Persisted",
        "Applied",
        "Rendered"
    };

    /// <summary>
    /// A null result returns the single code result_required. Otherwise the checks run
    /// independently and can each add one code.
    /// </summary>
    public static IReadOnlyList<string> Validate(CloudCommitResultV1? result)
    {
        var violations = new List<string>();
        if (result is null)
        {
            return new[] { "result_required" };
        }

        if (result.Contract != "brisanex.cloud.commit-result" || result.SchemaVersion != CloudCommitResultContractV1.SchemaVersion
            || result.Capability != "cloud_commit_result_v1")
        {
            violations.Add("contract_invalid");
        }

        // An empty OperationId and an unknown outcome share one code.
        if (result.OperationId == Guid.Empty || !Outcomes.Contains(result.Outcome))
        {
            violations.Add("outcome_invalid");
        }

        // Requires all four fields to agree on the outcome. "Committed" with a time, one decision
        // and no rejection passes, while "Rejected" that carries a decision fails. An unknown
        // outcome is judged by the rejected shape.
        var committed = result.Outcome is "Committed" or "Replayed";
        if (committed != result.CommittedAtUtc.HasValue
            || committed != ((result.Decisions?.Length ?? 0) != 0)
            || committed == (result.Rejection is not null))
        {
            violations.Add("commit_shape_invalid");
        }
        // Applies whatever the outcome, so a local-kind time adds a second code on top of any
        // shape failure.
        if (result.CommittedAtUtc.HasValue
            && result.CommittedAtUtc.Value.Kind != DateTimeKind.Utc)
        {
            violations.Add("commit_time_invalid");
        }

        // Null Decisions counts as length 0 in the shape check but is flagged here. An empty array
        // passes this check because Any is false on it.
        if (result.Decisions is null || result.Decisions.Any(reference =>
            reference.Resource is null
            || string.IsNullOrWhiteSpace(reference.Resource.ResourceId)
            || reference.DecisionId == Guid.Empty
            || reference.AuthorityEpoch == Guid.Empty
            || reference.Revision <= 0
            || string.IsNullOrWhiteSpace(reference.PayloadHash)))
        {
            violations.Add("decision_reference_invalid");
        }
        // A null Delivery, an unlisted State or a non-UTC ObservedAtUtc all give delivery_invalid.
        if (result.Delivery is null
            || !DeliveryStates.Contains(result.Delivery.State)
            || (result.Delivery.ObservedAtUtc.HasValue
                && result.Delivery.ObservedAtUtc.Value.Kind != DateTimeKind.Utc))
        {
            violations.Add("delivery_invalid");
        }

        return violations;
    }
}

public static class EdgeIntentV1Validator
{
    private static readonly IReadOnlySet<string> ActorKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "User", "System", "Worker", "Edge"
    };

    /// <summary>
    /// Returns intent_required alone for null. Otherwise it gathers every violation in a fixed
    /// order and never stops early.
    /// </summary>
    public static IReadOnlyList<string> Validate(EdgeIntentV1? intent)
    {
        var violations = new List<string>();
        if (intent is null)
        {
            return new[] { "intent_required" };
        }
        if (intent.Contract != "brisanex.edge.intent")
        {
            violations.Add("contract_invalid");
        }
        // A wrong schema version or capability is reported separately from a wrong contract name.
        if (intent.SchemaVersion != EdgeIntentContractV1.SchemaVersion || intent.Capability != "edge_intent_v1")
        {
            violations.Add("version_invalid");
        }
        // Checks only that RequestHash has the right format. Whether it matches the content is
        // left to EdgeIntentRequestHashV1.Matches.
        if (intent.OperationId == Guid.Empty
            || string.IsNullOrWhiteSpace(intent.IdempotencyKey)
            || intent.IdempotencyKey.Length > 256
            || !IsSha256(intent.RequestHash))
        {
            violations.Add("operation_identity_invalid");
        }
        if (intent.ClubId <= 0 || intent.Resource is null
            || string.IsNullOrWhiteSpace(intent.Resource.ResourceType)
            || string.IsNullOrWhiteSpace(intent.Resource.ResourceId))
        {
            violations.Add("resource_invalid");
        }
        // Epoch == Guid.Empty is false for a null Epoch, so HasValue picks out only an explicitly
        // empty Guid.
        if (intent.ExpectedAuthority is null
            || intent.ExpectedAuthority.Revision.GetValueOrDefault() < 0
            || intent.ExpectedAuthority.OwnerEpoch.GetValueOrDefault() < 0
            || ((intent.ExpectedAuthority.Epoch == Guid.Empty)
                && intent.ExpectedAuthority.Epoch.HasValue)
            || (!intent.ExpectedAuthority.Epoch.HasValue
                && intent.ExpectedAuthority.Revision.GetValueOrDefault() > 0))
        {
            violations.Add("expected_authority_invalid");
        }
        if (intent.Actor is null || !ActorKinds.Contains(intent.Actor.Kind)
            || string.IsNullOrWhiteSpace(intent.Actor.Channel)
            || (intent.Actor.Kind == "User" && string.IsNullOrWhiteSpace(intent.Actor.ActorId)))
        {
            violations.Add("actor_invalid");
        }
        if (!EdgeIntentOperationKindsV1.All.Contains(intent.OperationKind))
        {
            violations.Add("operation_kind_invalid");
        }
        var expectedAuthority = intent.ExpectedAuthority;
        // For fenced kinds the intent must name a non-empty Epoch and a Revision of at least 1.
        // PlayerStart with Revision null or 0 therefore gives authority_fence_required even though
        // the general authority check passes.
        if (RequiresCurrentAuthorityFence(intent.OperationKind)
            && (expectedAuthority is null || expectedAuthority.Epoch is not { } epoch
                || epoch == Guid.Empty
                || expectedAuthority.Revision is not > 0))
        {
            violations.Add("authority_fence_required");
        }
        // The null test short-circuits, so IsPayloadValid always receives a payload. An unknown
        // kind falls to its default arm and only operation_kind_invalid is reported.
        if (intent.Payload is null || !IsPayloadValid(intent.OperationKind, intent.Payload))
        {
            violations.Add("payload_invalid");
        }
        // A default timestamp already has Kind Unspecified; the separate check states the rule
        // plainly.
        if (intent.CreatedAtUtc == default || intent.CreatedAtUtc.Kind != DateTimeKind.Utc)
        {
            violations.Add("created_at_invalid");
        }

        return violations;
    }

    /// <summary>
    /// Kinds without an arm (Login, TechnicalStart, Expiry, ReconcileRepair) accept any payload.
    /// For example, Resume needs EntitlementId to parse as a non-empty Guid, and AddTime needs
    /// positive SessionId and Minutes.
    /// </summary>
    private static bool IsPayloadValid(string operationKind, EdgeIntentPayloadV1 payload) => operationKind switch
    {
        EdgeIntentOperationKindsV1.Transfer =>
            payload.SessionId is > 0
            && payload.TargetResource is not null
            && !string.IsNullOrWhiteSpace(payload.TargetResource.ResourceId),
        EdgeIntentOperationKindsV1.AddTime =>
            payload.SessionId is > 0 && payload.Minutes is > 0,
        EdgeIntentOperationKindsV1.RestrictionAdd or EdgeIntentOperationKindsV1.RestrictionRemove =>
            !string.IsNullOrWhiteSpace(payload.Restriction),
        EdgeIntentOperationKindsV1.PlayerStart => payload.TariffId is > 0,
        // Compatibility only: GuestStart.V1 must use EdgeIntent.V1/PlayerStart
        // so the Cloud server observes the active-session invariant.
        EdgeIntentOperationKindsV1.GuestStart => payload.TariffId is > 0,
        EdgeIntentOperationKindsV1.Stop or EdgeIntentOperationKindsV1.PauseAndLeave =>
            payload.SessionId is > 0,
        EdgeIntentOperationKindsV1.Logout => !string.IsNullOrWhiteSpace(payload.Reason),
        EdgeIntentOperationKindsV1.Resume => Guid.TryParse(payload.EntitlementId, out var entitlementId)
            && entitlementId != Guid.Empty,
        EdgeIntentOperationKindsV1.SwitchEntitlement =>
            payload.SessionId is > 0
            && Guid.TryParse(payload.EntitlementId, out var entitlementId)
            && entitlementId != Guid.Empty,
        _ => true
    };

    /// <summary>
    /// Login, GuestStart, TechnicalStart, Expiry and ReconcileRepair are not fenced. Every other
    /// kind needs a current Epoch and Revision.
    /// </summary>
    private static bool RequiresCurrentAuthorityFence(string operationKind) => operationKind
        is EdgeIntentOperationKindsV1.PlayerStart
        or EdgeIntentOperationKindsV1.Stop
        or EdgeIntentOperationKindsV1.Logout
        or EdgeIntentOperationKindsV1.Resume
        or EdgeIntentOperationKindsV1.PauseAndLeave
        or EdgeIntentOperationKindsV1.SwitchEntitlement
        or EdgeIntentOperationKindsV1.RestrictionRemove
        or EdgeIntentOperationKindsV1.Transfer
        or EdgeIntentOperationKindsV1.AddTime
        or EdgeIntentOperationKindsV1.RestrictionAdd;

    /// <summary>
    /// Accepts only "sha256:" followed by exactly 64 characters, 71 in all. The prefix is
    /// case-sensitive.
    /// </summary>
    private static bool IsSha256(string? value)
    {
        const string Prefix = "sha256:";
        if (value is null || !value.StartsWith(Prefix, StringComparison.Ordinal)
            || value.Length != Prefix.Length + 64)
        {
            return false;
        }
        // Uri.IsHexDigit accepts upper- and lowercase. Compute emits lowercase, so an uppercase
        // hash passes this format check and then fails Matches.
        return value[Prefix.Length..].ToArray().All(Uri.IsHexDigit);
    }
}

/// <summary>
/// Cryptographic request hash for EdgeIntent.V1. The remainder-loss
/// acknowledgement is only written when it has a value, so intents without it
/// keep the hash they had before the field existed.
/// </summary>
public static class EdgeIntentRequestHashV1
{
    /// <summary>
    /// Web defaults give camelCase naming. The anonymous members are already camelCase, and null
    /// values are still written, so absent fields appear as JSON null in the hashed bytes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Throws ArgumentNullException for a null intent. A missing nested object hashes as nulls
    /// rather than failing. RequestHash, CreatedAtUtc and CorrelationId are left out, so changing
    /// them leaves the hash unchanged.
    /// </summary>
    public static string Compute(EdgeIntentV1 intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // The serialized bytes follow member declaration order, so reordering, renaming or adding
        // a member here changes every hash.
        var material = new
        {
            contract = intent.Contract,
            schemaVersion = intent.SchemaVersion,
            capability = intent.Capability,
            operationId = intent.OperationId,
            idempotencyKey = intent.IdempotencyKey,
            clubId = intent.ClubId,
            resource = new
            {
                resourceType = intent.Resource?.ResourceType,
                resourceId = intent.Resource?.ResourceId
            },
            expectedAuthority = new
            {
                epoch = intent.ExpectedAuthority?.Epoch,
                revision = intent.ExpectedAuthority?.Revision,
                ownerEpoch = intent.ExpectedAuthority?.OwnerEpoch,
                authSessionId = intent.ExpectedAuthority?.AuthSessionId
            },
            actor = new
            {
                kind = intent.Actor?.Kind,
                actorId = intent.Actor?.ActorId,
                channel = intent.Actor?.Channel,
                rbacContext = intent.Actor?.RbacContext ?? Array.Empty<string>()
            },
            operationKind = intent.OperationKind,
            payload = new
            {
                sessionId = intent.Payload?.SessionId,
                entitlementId = intent.Payload?.EntitlementId,
                targetResource = new
                {
                    resourceType = intent.Payload?.TargetResource?.ResourceType,
                    resourceId = intent.Payload?.TargetResource?.ResourceId
                },
                tariffRevisionId = intent.Payload?.TariffRevisionId,
                minutes = intent.Payload?.Minutes,
                restriction = intent.Payload?.Restriction,
                reason = intent.Payload?.Reason,
                tariffId = intent.Payload?.TariffId
            }
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(material, JsonOptions);
        // Runs for false as well as true, so false hashes differently from null. Only a null value
        // keeps the hash the intent had before the field existed.
        if (intent.Payload?.RemainderLossAcknowledged.HasValue == true)
        {
            // The property is appended as the last member of the payload object, after tariffId.
            var node = System.Text.Json.Nodes.JsonNode.Parse(bytes)!;
            node["payload"]!["remainderLossAcknowledged"] =
                intent.Payload.RemainderLossAcknowledged.Value;
            bytes = JsonSerializer.SerializeToUtf8Bytes(node, JsonOptions);
        }
        // Lowercase hex of the 32-byte digest gives 64 characters after the prefix, which matches
        // IsSha256.
        return "sha256:" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Compute runs first and throws for a null intent. A null RequestHash is compared as empty and
    /// fails, and FixedTimeEquals returns false when the lengths differ.
    /// </summary>
    public static bool Matches(EdgeIntentV1 intent) =>
        System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(Compute(intent)),
            System.Text.Encoding.ASCII.GetBytes(intent.RequestHash ?? string.Empty));
}
