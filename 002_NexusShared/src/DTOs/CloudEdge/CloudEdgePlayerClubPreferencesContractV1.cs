/*
 * Defines the player club preferences contract: its fixed names, routes and size limits, the value
 * rules for locale, wallpaper hash and favorite app ids, and the DTOs for a snapshot, a local
 * replace request, the intent sent onward and the commit result. The DTOs default Contract,
 * SchemaVersion and Capability to these constants, and the validator later requires them to match
 * exactly. NormalizeFavoriteAppIds gives the favorites list the canonical form that both hashing
 * and validation rely on.
 */
namespace Nexus.Shared.DTOs.CloudEdge;

public static class CloudEdgePlayerClubPreferencesContractV1
{
    public const string ContractName = "brisanex.cloud.player_club_preferences";
    public const int SchemaVersion = 1;
    public const string Capability = "player_club_preferences_v1";
    public const string CloudRoute = "api/gateway/player-club-preferences/v1";
    /// <summary>
    /// The local route has the same path as the cloud route.
    /// </summary>
    public const string LocalRoute = "api/gateway/player-club-preferences/v1";
    public const string StaleHeader = "X-BRISANEX-Player-Club-Preferences-Stale";
    public const int MaximumRequestBytes = 32 * 1024;
    public const int MaximumResponseBytes = 64 * 1024;
    public const int MaximumFavoriteAppIds = 256;
    public const int MaximumAppIdLength = 128;
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(24);
    public static readonly TimeSpan MaximumFutureClockSkew = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Matching is ordinal, so casing must be exact: "ru-ru" is rejected.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedLocales = new HashSet<string>(StringComparer.Ordinal)
    {
        "ru-RU", "uz-Latn-UZ", "en-US"
    };

    /// <summary>
    /// The "D" format gives 36 lowercase characters with hyphens; the validator compares keys
    /// ignoring case.
    /// </summary>
    public static string BuildIdempotencyKey(Guid operationId) => operationId.ToString("D");
    /// <summary>
    /// Wraps the version in double quotes, so abc becomes "abc", the quoted form used for an entity
    /// tag.
    /// </summary>
    public static string FormatEntityTag(string version) => "\"" + version + "\"";
    public static bool MatchesEntityTag(IEnumerable<string> headerValues, string version)
        => CloudEdgeCatalogContractV1.MatchesEntityTag(headerValues, version);

    /// <summary>
    /// Null means no locale is set and is accepted.
    /// </summary>
    public static bool IsSupportedLocale(string? locale) => locale is null || SupportedLocales.Contains(locale);

    /// <summary>
    /// Null is accepted. Otherwise the value must be 71 characters: the 7-character "sha256:"
    /// prefix plus 64 lowercase hex digits. Because &amp;&amp; binds tighter than ||, the length
    /// and content checks apply only to non-null values.
    /// </summary>
    public static bool IsWallpaperHash(string? value) => value is null || value.Length == 71
        && value.StartsWith("sha256:", StringComparison.Ordinal)
        && value[7..].All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Trims each id, drops null or blank ones, removes duplicates and sorts ordinally, so [" b",
    /// "a", "b", null] becomes ["a", "b"]. The limits are checked after deduplication, and breaking
    /// either one throws ArgumentException instead of truncating the list.
    /// </summary>
    public static IReadOnlyList<string> NormalizeFavoriteAppIds(IEnumerable<string>? values)
    {
        if (values is null) return [];
        var normalized = values.Select(value => value?.Trim() ?? string.Empty).Where(value => value.Length > 0)
            .Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        if (normalized.Length > MaximumFavoriteAppIds || normalized.Any(value => value.Length > MaximumAppIdLength))
            throw new ArgumentException("Favorite application ids are invalid.", nameof(values));
        return normalized;
    }
}

/// <summary>
/// Version is a SHA-256 over the snapshot's content, set by PlayerClubPreferencesSnapshotFactoryV1.
/// </summary>
public sealed class PlayerClubPreferencesSnapshotV1
{
    public string Contract { get; set; } = CloudEdgePlayerClubPreferencesContractV1.ContractName;
    public int SchemaVersion { get; set; } = CloudEdgePlayerClubPreferencesContractV1.SchemaVersion;
    public string Capability { get; set; } = CloudEdgePlayerClubPreferencesContractV1.Capability;
    public int ClubId { get; set; }
    public long PlayerUserId { get; set; }
    public long Revision { get; set; }
    public string? Locale { get; set; }
    public string? WallpaperHash { get; set; }
    public IReadOnlyList<string> FavoriteAppIds { get; set; } = [];
    public DateTime UpdatedAtUtc { get; set; }
    public string Version { get; set; } = string.Empty;
}

/// <summary>
/// Carries the replacement values with an operation id, an expected revision and an execution
/// window. Unlike the intent, it has no hash and no authority fence.
/// </summary>
public sealed class ReplacePlayerClubPreferencesLocalRequestV1
{
    public Guid OperationId { get; set; }
    public long ExpectedRevision { get; set; }
    public string? Locale { get; set; }
    public string? WallpaperHash { get; set; }
    public IReadOnlyList<string> FavoriteAppIds { get; set; } = [];
    public DateTime CreatedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}

/// <summary>
/// RequestHash covers every other field here, and it must equal
/// PlayerClubPreferencesRequestHashV1.Compute of the intent for Matches to succeed.
/// </summary>
public sealed class ReplacePlayerClubPreferencesIntentV1
{
    public string Contract { get; set; } = CloudEdgePlayerClubPreferencesContractV1.ContractName;
    public int SchemaVersion { get; set; } = CloudEdgePlayerClubPreferencesContractV1.SchemaVersion;
    public string Capability { get; set; } = CloudEdgePlayerClubPreferencesContractV1.Capability;
    public Guid OperationId { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
    public string RequestHash { get; set; } = string.Empty;
    public int WorkstationId { get; set; }
    public long ExpectedOwnerEpoch { get; set; }
    public Guid ExpectedAuthorityEpoch { get; set; }
    public long ExpectedAuthorityRevision { get; set; }
    public long ExpectedPreferenceRevision { get; set; }
    public string? Locale { get; set; }
    public string? WallpaperHash { get; set; }
    public IReadOnlyList<string> FavoriteAppIds { get; set; } = [];
    public DateTime CreatedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}

/// <summary>
/// IsValidCommit requires Committed to be set, a matching operation id and request hash, and a
/// valid Snapshot.
/// </summary>
public sealed class PlayerClubPreferencesCommitResultV1
{
    public string Contract { get; set; } = CloudEdgePlayerClubPreferencesContractV1.ContractName;
    public int SchemaVersion { get; set; } = CloudEdgePlayerClubPreferencesContractV1.SchemaVersion;
    public string Capability { get; set; } = CloudEdgePlayerClubPreferencesContractV1.Capability;
    public Guid OperationId { get; set; }
    public bool Committed { get; set; }
    public bool Replayed { get; set; }
    public string RequestHash { get; set; } = string.Empty;
    public PlayerClubPreferencesSnapshotV1 Snapshot { get; set; } = new();
    public DateTime CommittedAtUtc { get; set; }
}
