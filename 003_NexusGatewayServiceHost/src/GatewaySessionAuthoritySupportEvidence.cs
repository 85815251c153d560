/*
 * Immutable records group support evidence about a workstation's session authority, pairing the
 * gateway's own identity with an optional canonical one.
 */
namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Gateway and CaptureError may be null, and Canonical defaults to null, so callers can omit it.
/// </summary>
public sealed record GatewaySessionAuthoritySupportEvidence(
    string Mac,
    GatewaySessionAuthoritySupportIdentity? Gateway,
    SessionAuthorityDeliverySnapshot Delivery,
    GatewayOfflineLogoutIntentSupportSummary OfflineLogoutIntent,
    GatewaySessionAuthoritySupportTrace Trace,
    IReadOnlyList<SessionAuthorityTraceRevisionSummary> Recent,
    string? CaptureError,
    GatewayCanonicalAuthoritySupportIdentity? Canonical = null);

/// <summary>
/// The epoch and decision fields are nullable here.
/// </summary>
public sealed record GatewaySessionAuthoritySupportIdentity(
    int WorkstationId,
    int SchemaVersion,
    string ContractKind,
    long Revision,
    string PayloadHash,
    string AccessState,
    Guid? AuthorityEpoch,
    Guid? DecisionId,
    long? OwnerEpoch,
    string SourceChannel,
    DateTime UpdatedAtUtc);

/// <summary>
/// Unlike the gateway identity, epoch and decision identifiers are always present, plus a delivery
/// ID and compatibility ETag.
/// </summary>
public sealed record GatewayCanonicalAuthoritySupportIdentity(
    int WorkstationId,
    Guid AuthorityEpoch,
    long Revision,
    Guid DecisionId,
    Guid DeliveryId,
    string PayloadHash,
    string CompatibilityETag,
    string SourceChannel,
    DateTime UpdatedAtUtc);
