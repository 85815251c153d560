/*
 * Immutable record grouping one MAC's revision, payload hash, states, dispatch attempt count and
 * acknowledgement stages.
 */
namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Positional record, so equality compares every field by value, including the nullable
/// identifiers.
/// </summary>
public sealed record SessionAuthorityDeliveryTimeoutItem(
    string Mac,
    long Revision,
    string PayloadHash,
    string SessionState,
    string AccessState,
    Guid? AuthorityEpoch,
    Guid? DecisionId,
    int DispatchAttempts,
    DateTime LastDispatchAttemptAtUtc,
    string? LastAcceptedAckStage,
    string RequiredAckStage);
