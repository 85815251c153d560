/*
 * Validates the player club preferences messages: a local replace request, the intent built from
 * it, a snapshot, and a commit result checked against its intent. The list-returning methods
 * collect every failing rule as a code, and a null input gives only its required code. Snapshot
 * and commit checks return a single bool. Locale, wallpaper hash and favorites rules are shared
 * through ValidateValues, and request hashes are compared in fixed time.
 */
using System.Security.Cryptography;

namespace Nexus.Shared.DTOs.CloudEdge;

public static class PlayerClubPreferencesContractV1Validator
{
    public static IReadOnlyList<string> ValidateLocal(ReplacePlayerClubPreferencesLocalRequestV1? request)
    {
        var errors = new List<string>();
        if (request is null) { errors.Add("request_required"); return errors; }
        if (request.OperationId == Guid.Empty) errors.Add("operation_id_required");
        // Zero is an accepted expected revision; only negative values fail.
        if (request.ExpectedRevision < 0) errors.Add("expected_revision_invalid");
        // The window rule is the same as for the intent: UTC kinds, expiry strictly after
        // creation, and a span of at most MaximumLifetime (24 hours). So a 25-hour window fails.
        if (request.CreatedAtUtc.Kind != DateTimeKind.Utc || request.ExpiresAtUtc.Kind != DateTimeKind.Utc
            || request.ExpiresAtUtc <= request.CreatedAtUtc
            || request.ExpiresAtUtc - request.CreatedAtUtc > CloudEdgePlayerClubPreferencesContractV1.MaximumLifetime)
            errors.Add("execution_window_invalid");
        ValidateValues(request.Locale, request.WallpaperHash, request.FavoriteAppIds, errors);
        return errors;
    }

    public static IReadOnlyList<string> ValidateIntent(ReplacePlayerClubPreferencesIntentV1? intent)
    {
        var errors = new List<string>();
        if (intent is null) { errors.Add("intent_required"); return errors; }
        if (intent.Contract != CloudEdgePlayerClubPreferencesContractV1.ContractName
            || intent.SchemaVersion != CloudEdgePlayerClubPreferencesContractV1.SchemaVersion
            || intent.Capability != CloudEdgePlayerClubPreferencesContractV1.Capability)
            errors.Add("contract_invalid");
        if (intent.OperationId == Guid.Empty) errors.Add("operation_id_required");
        // The key must be the operation id in "D" form, compared ignoring case, so an uppercase
        // rendering of the same GUID passes.
        if (!string.Equals(intent.IdempotencyKey,
            CloudEdgePlayerClubPreferencesContractV1.BuildIdempotencyKey(intent.OperationId), StringComparison.OrdinalIgnoreCase))
            errors.Add("idempotency_key_invalid");
        // Only the format is checked here; whether the hash matches the content is left to
        // PlayerClubPreferencesRequestHashV1.Matches.
        if (!IsSha256(intent.RequestHash)) errors.Add("request_hash_invalid");
        if (intent.WorkstationId <= 0 || intent.ExpectedOwnerEpoch <= 0 || intent.ExpectedAuthorityEpoch == Guid.Empty
            || intent.ExpectedAuthorityRevision <= 0 || intent.ExpectedPreferenceRevision < 0)
            errors.Add("fence_invalid");
        if (intent.CreatedAtUtc.Kind != DateTimeKind.Utc || intent.ExpiresAtUtc.Kind != DateTimeKind.Utc
            || intent.ExpiresAtUtc <= intent.CreatedAtUtc
            || intent.ExpiresAtUtc - intent.CreatedAtUtc > CloudEdgePlayerClubPreferencesContractV1.MaximumLifetime)
            errors.Add("execution_window_invalid");
        ValidateValues(intent.Locale, intent.WallpaperHash, intent.FavoriteAppIds, errors);
        return errors;
    }

    public static bool IsValidSnapshot(PlayerClubPreferencesSnapshotV1? snapshot)
    {
        if (snapshot is null || snapshot.Contract != CloudEdgePlayerClubPreferencesContractV1.ContractName
            || snapshot.SchemaVersion != CloudEdgePlayerClubPreferencesContractV1.SchemaVersion
            || snapshot.Capability != CloudEdgePlayerClubPreferencesContractV1.Capability
            || snapshot.ClubId <= 0 || snapshot.PlayerUserId <= 0 || snapshot.Revision < 0
            || snapshot.UpdatedAtUtc.Kind != DateTimeKind.Utc || !IsSha256(snapshot.Version)
            || !CloudEdgePlayerClubPreferencesContractV1.IsSupportedLocale(snapshot.Locale)
            || !CloudEdgePlayerClubPreferencesContractV1.IsWallpaperHash(snapshot.WallpaperHash))
            return false;
        // Favorites must already be in canonical form. An unsorted list such as ["b", "a"], or one
        // with duplicates, differs from its normalized copy and fails. A list over the limits
        // throws inside normalization and also yields false.
        try { return CloudEdgePlayerClubPreferencesContractV1
            .NormalizeFavoriteAppIds(snapshot.FavoriteAppIds).SequenceEqual(snapshot.FavoriteAppIds, StringComparer.Ordinal); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// The commit's hash is format-checked before Convert.FromHexString decodes it. Replayed does
    /// not affect the result.
    /// </summary>
    public static bool IsValidCommit(ReplacePlayerClubPreferencesIntentV1 intent, PlayerClubPreferencesCommitResultV1? commit)
        => commit is not null && commit.Contract == CloudEdgePlayerClubPreferencesContractV1.ContractName
            && commit.SchemaVersion == CloudEdgePlayerClubPreferencesContractV1.SchemaVersion
            && commit.Capability == CloudEdgePlayerClubPreferencesContractV1.Capability
            && commit.OperationId == intent.OperationId && commit.Committed
            && commit.CommittedAtUtc.Kind == DateTimeKind.Utc
            && IsSha256(commit.RequestHash)
            && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(intent.RequestHash), Convert.FromHexString(commit.RequestHash))
            && IsValidSnapshot(commit.Snapshot);

    /// <summary>
    /// The same rule as CloudEdgePlayerActionRequestV1Validator.IsSha256: exactly 64 lowercase hex
    /// characters.
    /// </summary>
    public static bool IsSha256(string? value) => value is { Length: 64 } && value.All(character =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Only detects errors: the normalized favorites are discarded, and each failing value adds its
    /// own code.
    /// </summary>
    private static void ValidateValues(string? locale, string? wallpaperHash, IEnumerable<string>? favoriteAppIds,
        ICollection<string> errors)
    {
        if (!CloudEdgePlayerClubPreferencesContractV1.IsSupportedLocale(locale)) errors.Add("locale_invalid");
        if (!CloudEdgePlayerClubPreferencesContractV1.IsWallpaperHash(wallpaperHash)) errors.Add("wallpaper_hash_invalid");
        try { CloudEdgePlayerClubPreferencesContractV1.NormalizeFavoriteAppIds(favoriteAppIds); }
        catch (ArgumentException) { errors.Add("favorite_app_ids_invalid"); }
    }
}
