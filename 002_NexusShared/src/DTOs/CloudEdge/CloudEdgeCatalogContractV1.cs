/*
 * Defines the catalog plane names and routes, matches entity-tag header values against a catalog
 * version, and validates catalog snapshots. A snapshot is valid only when it has a known plane, a
 * positive ClubId, a UTC GeneratedAtUtc, an object Payload, and a Version of 64 lowercase hex
 * characters.
 */
using System.Text.Json;

namespace Nexus.Shared.DTOs.CloudEdge;

public static class CloudEdgeCatalogContractV1
{
    public const int SchemaVersion = 1;
    public const string CloudRoute = "api/gateway/catalogs/v1";
    public const string LocalRoute = "api/gateway/catalogs/v1";
    public const string AppCatalogPlane = "app-catalog";
    public const string TariffCatalogPlane = "tariff-catalog";
    public const string StoreCatalogPlane = "store-catalog";

    public static readonly IReadOnlyList<string> Planes =
        [AppCatalogPlane, TariffCatalogPlane, StoreCatalogPlane];

    public static bool IsKnownPlane(string? plane)
    {
        // Trims before an ordinal lookup, so " app-catalog " is known but "App-Catalog" is not.
        // Null stays null and is never found.
        return Planes.Contains(plane?.Trim(), StringComparer.Ordinal);
    }

    public static string NormalizePlane(string plane)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(plane);
        var normalized = plane.Trim();
        if (!IsKnownPlane(normalized))
        {
            throw new ArgumentException("Unknown cloud edge catalog plane.", nameof(plane));
        }

        return normalized;
    }

    public static string FormatEntityTag(string version) => $"\"{version}\"";

    /// <summary>
    /// Returns true on the first match. Each header value is split on commas, and "*" matches any
    /// version. A W/ prefix is dropped so weak tags compare like strong ones, and surrounding
    /// quotes are removed before an ordinal comparison. For example, W/"abc", "def" matches version
    /// def on its second entry.
    /// </summary>
    public static bool MatchesEntityTag(IEnumerable<string> headerValues, string version)
    {
        foreach (var headerValue in headerValues)
        {
            foreach (var raw in headerValue.Split(','))
            {
                var candidate = raw.Trim();
                if (candidate == "*")
                {
                    return true;
                }

                if (candidate.StartsWith("W/", StringComparison.OrdinalIgnoreCase))
                {
                    candidate = candidate[2..].TrimStart();
                }

                if (candidate.Length >= 2 && candidate[0] == '"' && candidate[^1] == '"')
                {
                    candidate = candidate[1..^1];
                }
                if (string.Equals(candidate, version, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }
        return false;
    }
}

/// <summary>
/// Versioned content snapshot.
/// </summary>
public sealed class CloudEdgeCatalogSnapshotV1
{
    public int SchemaVersion { get; set; } = CloudEdgeCatalogContractV1.SchemaVersion;
    public string Plane { get; set; } = string.Empty;
    public int ClubId { get; set; }
    public string Version { get; set; } = string.Empty;
    public DateTime GeneratedAtUtc { get; set; }
    /// <summary>
    /// Validation requires a JSON object here, and a default JsonElement has ValueKind Undefined,
    /// so it fails.
    /// </summary>
    public JsonElement Payload { get; set; }
}

public static class CloudEdgeCatalogSnapshotV1Validator
{
    public static bool IsValid(CloudEdgeCatalogSnapshotV1? snapshot)
    {
        return snapshot is not null
            && snapshot.SchemaVersion == CloudEdgeCatalogContractV1.SchemaVersion
            && CloudEdgeCatalogContractV1.IsKnownPlane(snapshot.Plane)
            && snapshot.ClubId > 0
            && snapshot.GeneratedAtUtc.Kind == DateTimeKind.Utc
            && snapshot.Payload.ValueKind == JsonValueKind.Object
            && IsSha256(snapshot.Version);
    }

    public static bool IsSha256(string? value)
    {
        // Only lowercase hex passes, so an uppercase digest of the right length is rejected.
        return value is { Length: 64 }
            && value.All(static character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }
}
