using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

public sealed record GatewayBookingRecord(
    int WorkstationId,
    DateTime? StartsAtUtc,
    DateTime? EndsAtUtc,
    int MinutesUntil,
    DateTime UpdatedAtUtc);

/// <summary>
/// Compatibility authority row for one device. The identity values (workstation, epoch, hash and
/// the envelope itself) are known only for rows built from a canonical delivery; an empty epoch
/// means the row carries no identity.
/// </summary>
public sealed record GatewaySessionAuthorityRecord(
    string Mac,
    long Revision,
    string? SessionState,
    string PayloadJson,
    string ETag,
    string SourceChannel,
    DateTime UpdatedAtUtc)
{
    public int WorkstationId { get; init; }
    public Guid AuthorityEpoch { get; init; }
    public string? PayloadHash { get; init; }
    public SessionAuthorityEnvelope? Shell { get; init; }
}

public readonly record struct GatewaySessionAuthorityApplyResult(
    GatewaySessionAuthorityApplyStatus Status,
    long? StoredRevision,
    string? StoredETag);

public sealed record GatewayAssetRecord(
    string Hash,
    string FileName,
    string MimeType,
    long SizeBytes,
    DateTime UpdatedAtUtc);

/// <summary>
/// A Shell's stored authentication, keyed by mac.
/// </summary>
public sealed record GatewayAuthRecord(
    string Mac,
    string PayloadJson,
    DateTime UpdatedAtUtc);

/// <summary>
/// Outcome of a database probe. The identity is reported when the probe could read it, so a probe
/// that failed before reading reports neither instance id nor schema version.
/// </summary>
public sealed class GatewayDbProbeResult
{
    internal GatewayDbProbeResult(
        GatewayDatabaseIdentity? identity,
        bool isHealthy,
        IReadOnlyList<string> diagnostics,
        bool readWriteProbe)
    {
        DatabaseInstanceId = identity?.DatabaseInstanceId;
        DatabaseSchemaVersion = identity?.SchemaVersion;
        IsHealthy = isHealthy;
        Message = diagnostics.Count == 0 ? null : string.Join(',', diagnostics);
        ReadWriteProbe = readWriteProbe;
    }

    public bool IsHealthy { get; }
    public string? Message { get; }
    public bool ReadWriteProbe { get; }
    public Guid? DatabaseInstanceId { get; }
    public int? DatabaseSchemaVersion { get; }

    internal static GatewayDbProbeResult Healthy(GatewayDatabaseIdentity identity, bool writeVerified)
        => new(identity, true, [], writeVerified);

    internal static GatewayDbProbeResult Unhealthy(string message, GatewayDatabaseIdentity? identity = null)
        => new(identity, false, [message], false);
}

/// <summary>
/// What the store's ProbeAsync reads: the identity as the config store's, its schema range (the
/// one stored version) and whether this build's schema version is the stored one.
/// </summary>
internal readonly partial record struct GatewayDatabaseIdentity
{
    public const string Compatible = "compatible";
    public const string Incompatible = "incompatible";

    public Guid ConfigStoreInstanceId => DatabaseInstanceId;
    public int SchemaMin => SchemaVersion;
    public int SchemaMax => SchemaVersion;
    public string CompatibilityState { get; init; } =
        SchemaVersion == GatewayRuntimeDatabaseContinuity.CurrentSchemaVersion ? Compatible : Incompatible;
}

public enum GatewayDeliveryApplyDisposition
{
    Applied,
    Idempotent,
    StaleOrDivergent
}

internal readonly record struct GatewayCanonicalAuthorityStoredPairDecision(
    GatewayDeliveryApplyDisposition Disposition,
    string? Reason);

public readonly partial record struct GatewayCanonicalAuthorityApplyResult
{
    /// <summary>
    /// The stored-pair form: the status follows the disposition (a divergent delivery is a
    /// Conflict, a stale one Stale), and the revision and fingerprint are those of the records
    /// given, the canonical one first.
    /// </summary>
    public GatewayCanonicalAuthorityApplyResult(
        GatewayDeliveryApplyDisposition disposition,
        GatewayCanonicalAuthorityDecisionRecord? canonical,
        GatewaySessionAuthorityRecord? compatibility,
        string? reason)
        : this(
            disposition switch
            {
                GatewayDeliveryApplyDisposition.Applied => GatewaySessionAuthorityApplyStatus.Applied,
                GatewayDeliveryApplyDisposition.Idempotent => GatewaySessionAuthorityApplyStatus.Duplicate,
                _ when reason == GatewayCanonicalAuthorityRecovery.DivergentReason => GatewaySessionAuthorityApplyStatus.Conflict,
                _ => GatewaySessionAuthorityApplyStatus.Stale
            },
            canonical?.Revision ?? compatibility?.Revision,
            canonical?.PayloadHash ?? compatibility?.ETag)
    {
    }
}

/// <summary>
/// The one rule for a delivery against what is stored: a lower revision is Stale, an equal revision
/// with the same etag a Duplicate and with another etag a Conflict; a higher revision applies.
/// </summary>
internal static class GatewayCanonicalAuthorityRecovery
{
    public const string StaleReason = "stale_revision";
    public const string DivergentReason = "divergent_etag";
    public const string DuplicateReason = "duplicate_delivery";

    /// <summary>
    /// Null when the delivery applies; otherwise the refusal with the stored row that refused it.
    /// </summary>
    public static GatewayCanonicalAuthorityApplyResult? Compare(
        GatewayCanonicalAuthorityDecisionRecord canonical,
        GatewaySessionAuthorityRecord compatibility,
        GatewayCanonicalAuthorityDecisionRecord? existingCanonical,
        GatewaySessionAuthorityRecord? existingCompatibility)
    {
        if (existingCanonical is not null
            && Judge(canonical.Revision, canonical.CompatibilityETag, existingCanonical.Revision, existingCanonical.CompatibilityETag) is { } canonicalStatus)
            return new(canonicalStatus, existingCanonical.Revision, existingCanonical.PayloadHash);
        if (existingCompatibility is not null
            && Judge(compatibility.Revision, compatibility.ETag, existingCompatibility.Revision, existingCompatibility.ETag) is { } compatibilityStatus)
            return new(compatibilityStatus, existingCompatibility.Revision, existingCompatibility.ETag);
        return null;
    }

    /// <summary>
    /// Stored rows of another identity do not count: the canonical row only with the delivery's
    /// identity, the compatibility row also when it has none and no identity switch may regress.
    /// </summary>
    public static GatewayCanonicalAuthorityStoredPairDecision EvaluateStoredPair(
        GatewayCanonicalAuthorityDecisionRecord? existingCanonical,
        GatewaySessionAuthorityRecord? existingCompatibility,
        GatewayCanonicalAuthorityDecisionRecord canonical,
        GatewaySessionAuthorityRecord compatibility,
        bool allowRevisionRegressionForIdentitySwitch)
    {
        var sameCanonical = existingCanonical is not null
            && existingCanonical.WorkstationId == canonical.WorkstationId
            && existingCanonical.AuthorityEpoch == canonical.AuthorityEpoch
            ? existingCanonical : null;
        var compatibilityHasIdentity = existingCompatibility?.AuthorityEpoch is { } epoch && epoch != Guid.Empty;
        var sameCompatibility = compatibilityHasIdentity
            ? existingCompatibility!.WorkstationId == canonical.WorkstationId
              && existingCompatibility.AuthorityEpoch == canonical.AuthorityEpoch
            : !allowRevisionRegressionForIdentitySwitch;
        return Compare(canonical, compatibility, sameCanonical, sameCompatibility ? existingCompatibility : null)?.Status switch
        {
            null => new(GatewayDeliveryApplyDisposition.Applied, null),
            GatewaySessionAuthorityApplyStatus.Duplicate => new(GatewayDeliveryApplyDisposition.Idempotent, DuplicateReason),
            GatewaySessionAuthorityApplyStatus.Conflict => new(GatewayDeliveryApplyDisposition.StaleOrDivergent, DivergentReason),
            _ => new(GatewayDeliveryApplyDisposition.StaleOrDivergent, StaleReason)
        };
    }

    private static GatewaySessionAuthorityApplyStatus? Judge(long revision, string etag, long storedRevision, string storedEtag)
        => revision > storedRevision ? null
            : revision < storedRevision ? GatewaySessionAuthorityApplyStatus.Stale
            : string.Equals(etag, storedEtag, StringComparison.Ordinal) ? GatewaySessionAuthorityApplyStatus.Duplicate
            : GatewaySessionAuthorityApplyStatus.Conflict;
}
