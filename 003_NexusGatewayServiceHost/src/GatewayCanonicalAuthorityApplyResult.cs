/*
 * Two immutable records: an apply status with an optional stored revision and fingerprint, and a
 * workstation's maintenance flag.
 */
namespace Nexus.Gateway.ServiceHost;

public readonly partial record struct GatewayCanonicalAuthorityApplyResult(
    GatewaySessionAuthorityApplyStatus Status,
    long? StoredRevision,
    string? StoredFingerprint);

/// <summary>
/// Record equality compares all three values, so two records differing only in timestamp are
/// unequal.
/// </summary>
public sealed record GatewayStationAvailabilityRecord(
    int WorkstationId,
    bool Maintenance,
    DateTime UpdatedAtUtc);
