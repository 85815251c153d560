/*
 * Describes what an edge endpoint reports about one workstation: its identity, connectivity,
 * effective access state, and up to three authority revisions it has persisted, applied and
 * rendered. The validator gathers an error code for each failed group of rules. Its revision check
 * requires the three stages to form a chain, where a later stage exists only if the earlier one
 * does and never runs ahead of it. TryParseWorkstationId extracts the numeric id behind a resource
 * id. NormalizeHash and IsSha256 accept hashes with or without the "sha256:" prefix that the
 * decision fingerprint produces.
 */
using MessagePack;

namespace Nexus.Shared.DTOs.AuthorityV2;

[MessagePackObject]
public sealed class EdgeReportedStateV1
{
    [Key(0)] public string Contract { get; set; } = "brisanex.edge.reported-state";
    [Key(1)] public int SchemaVersion { get; set; } = EdgeReportedStateContractV1.SchemaVersion;
    [Key(2)] public string Capability { get; set; } = AuthorityV2Capabilities.ReportedStateV1;
    [Key(3)] public int ClubId { get; set; }
    [Key(4)] public AuthorityResourceIdentityV1 Resource { get; set; } = new();
    [Key(5)] public string EndpointId { get; set; } = string.Empty;
    [Key(6)] public string InstallationId { get; set; } = string.Empty;
    [Key(7)] public string BootId { get; set; } = string.Empty;
    [Key(8)] public DateTime ReportedAtUtc { get; set; }
    [Key(9)] public string Connectivity { get; set; } = "Unknown";
    /// <summary>
    /// A null stage means the endpoint has not reached it; the validator still requires at least
    /// one of the three to be set.
    /// </summary>
    [Key(10)] public AuthorityReportedRevisionV1? LastPersistedAuthority { get; set; }
    [Key(11)] public AuthorityReportedRevisionV1? LastAppliedAuthority { get; set; }
    [Key(12)] public AuthorityReportedRevisionV1? LastRenderedAuthority { get; set; }
    [Key(13)] public string EffectiveAccess { get; set; } = "Locked";
    [Key(14)] public string[] LocalRestrictions { get; set; } = [];
    [Key(15)] public EdgeComponentVersionsV1 Components { get; set; } = new();
    [Key(16)] public string[] Capabilities { get; set; } = [];
}

[MessagePackObject]
public sealed class AuthorityReportedRevisionV1
{
    [Key(0)] public Guid Epoch { get; set; }
    [Key(1)] public long Revision { get; set; }
    /// <summary>
    /// Unlike in the decision, DecisionId may be null here, and the validator does not check it.
    /// </summary>
    [Key(2)] public Guid? DecisionId { get; set; }
    [Key(3)] public string PayloadHash { get; set; } = string.Empty;
}

[MessagePackObject]
public sealed class EdgeComponentVersionsV1
{
    [Key(0)] public string? Gateway { get; set; }
    [Key(1)] public string? Guardian { get; set; }
    [Key(2)] public string? Shell { get; set; }
}

public static class EdgeReportedStateV1Validator
{
    private static readonly IReadOnlySet<string> ConnectivityStates = new HashSet<string>(StringComparer.Ordinal)
    {
        "Online", "Offline", "Unknown",
    };

    private static readonly IReadOnlySet<string> AccessStates = new HashSet<string>(StringComparer.Ordinal)
    {
        "Locked", "AwaitingTariff", "Active", "Restricted",
    };

    /// <summary>
    /// A null report yields only reported_state_required. Otherwise every failing group is listed,
    /// and an empty list means the report is valid.
    /// </summary>
    public static IReadOnlyList<string> Validate(EdgeReportedStateV1? report)
    {
        var errors = new List<string>();
        if (report is null)
            return ["reported_state_required"];
        if (report.Contract != "brisanex.edge.reported-state"
            || report.SchemaVersion != EdgeReportedStateContractV1.SchemaVersion
            || report.Capability != AuthorityV2Capabilities.ReportedStateV1)
        {
            errors.Add("contract_invalid");
        }

        // The resource id must have the "ws:" form with a positive number, which is stricter than
        // the decision validator's non-blank check.
        if (report.ClubId <= 0 ||
            report.Resource is null ||
            report.Resource.ResourceType != "workstation" ||
            !TryParseWorkstationId(report.Resource.ResourceId, out _) ||
            string.IsNullOrWhiteSpace(report.EndpointId) ||
            string.IsNullOrWhiteSpace(report.InstallationId) ||
            string.IsNullOrWhiteSpace(report.BootId))
        {
            errors.Add("endpoint_identity_invalid");
        }

        if (report.ReportedAtUtc == default || report.ReportedAtUtc.Kind != DateTimeKind.Utc)
            errors.Add("reported_at_invalid");
        if (!ConnectivityStates.Contains(report.Connectivity) || !AccessStates.Contains(report.EffectiveAccess))
            errors.Add("effective_state_invalid");

        // Only the stages that are present are collected for the shared checks, and all of them
        // must carry the same non-empty epoch.
        var revisions = new[] { report.LastPersistedAuthority, report.LastAppliedAuthority, report.LastRenderedAuthority }
            .Where(value => value is not null)
            .Cast<AuthorityReportedRevisionV1>()
            .ToArray();
        // For example, persisted 7, applied 7 and rendered 6 passes, while applied 8 with
        // persisted 7 fails, as does a rendered stage when applied is null. Rendered is compared
        // only with applied, so its bound on persisted holds through applied.
        if (revisions.Length == 0 ||
            revisions.Any(value => value.Epoch == Guid.Empty || value.Revision <= 0 || !IsSha256(value.PayloadHash)) ||
            revisions.Select(value => value.Epoch).Distinct().Count() != 1 ||
            (report.LastAppliedAuthority is not null && report.LastPersistedAuthority is null) ||
            (report.LastRenderedAuthority is not null && report.LastAppliedAuthority is null) ||
            (report.LastPersistedAuthority is not null &&
             report.LastAppliedAuthority is not null &&
             report.LastAppliedAuthority.Revision > report.LastPersistedAuthority.Revision) ||
            (report.LastAppliedAuthority is not null &&
             report.LastRenderedAuthority is not null &&
             report.LastRenderedAuthority.Revision > report.LastAppliedAuthority.Revision))
        {
            errors.Add("reported_revision_invalid");
        }

        // Capabilities must include reported_state_v1. LocalRestrictions and Components need only
        // be non-null; their contents are not checked.
        if (report.LocalRestrictions is null ||
            report.Capabilities is null ||
            !report.Capabilities.Contains(AuthorityV2Capabilities.ReportedStateV1, StringComparer.Ordinal) ||
            report.Components is null)
        {
            errors.Add("reported_metadata_invalid");
        }
        return errors;
    }

    /// <summary>
    /// For example, "ws:12" gives true and 12, while "ws:0", "12" or null give false and 0. The
    /// whole remainder after the prefix is parsed as one integer.
    /// </summary>
    public static bool TryParseWorkstationId(string? resourceId, out int workstationId)
    {
        workstationId = 0;
        return resourceId is not null &&
               resourceId.StartsWith("ws:", StringComparison.Ordinal) &&
               int.TryParse(resourceId.AsSpan("ws:".Length), out workstationId) &&
               workstationId > 0;
    }

    /// <summary>
    /// Strips an optional "sha256:" prefix and uppercases the rest, so the prefixed lowercase form
    /// and a bare uppercase form of the same digest compare equal after normalizing.
    /// </summary>
    public static string NormalizeHash(string value)
        => (value.StartsWith("sha256:", StringComparison.Ordinal) ? value["sha256:".Length..] : value).ToUpperInvariant();

    /// <summary>
    /// Accepts exactly 64 hex digits in either case, with or without the prefix; "sha256:" alone or
    /// 63 digits fails.
    /// </summary>
    private static bool IsSha256(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && (value.StartsWith("sha256:", StringComparison.Ordinal) ? value.AsSpan("sha256:".Length) : value.AsSpan()).Length == 64
           && (value.StartsWith("sha256:", StringComparison.Ordinal) ? value.AsSpan("sha256:".Length) : value.AsSpan())
                .ToArray().All(Uri.IsHexDigit);
}
