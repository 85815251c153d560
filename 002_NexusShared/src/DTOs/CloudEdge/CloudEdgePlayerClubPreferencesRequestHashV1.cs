/*
 * Computes SHA-256 fingerprints as 64 lowercase hex characters. One is taken over a preferences
 * replace intent to bind its request hash to its content; the other is taken over a preferences
 * snapshot's content and used as its version.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Nexus.Shared.DTOs.CloudEdge;

public static class PlayerClubPreferencesRequestHashV1
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Compute(ReplacePlayerClubPreferencesIntentV1 intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // Favorites are normalized first, so ordering, duplicates or padding do not change the
        // hash. Invalid favorites make Compute throw ArgumentException.
        var values = CloudEdgePlayerClubPreferencesContractV1.NormalizeFavoriteAppIds(intent.FavoriteAppIds);
        // RequestHash itself is left out of the serialized object, since it is the value being
        // computed.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            intent.Contract, intent.SchemaVersion, intent.Capability, intent.OperationId,
            intent.IdempotencyKey, intent.WorkstationId, intent.ExpectedOwnerEpoch,
            intent.ExpectedAuthorityEpoch, intent.ExpectedAuthorityRevision,
            intent.ExpectedPreferenceRevision, intent.Locale, intent.WallpaperHash,
            FavoriteAppIds = values, intent.CreatedAtUtc, intent.ExpiresAtUtc
        }, JsonOptions);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// The format check runs first, so Convert.FromHexString never sees a malformed value. The byte
    /// comparison takes the same time wherever the two hashes differ.
    /// </summary>
    public static bool Matches(ReplacePlayerClubPreferencesIntentV1 intent)
        => PlayerClubPreferencesContractV1Validator.IsSha256(intent.RequestHash)
            && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(Compute(intent)), Convert.FromHexString(intent.RequestHash));
}

public static class PlayerClubPreferencesSnapshotFactoryV1
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    public static PlayerClubPreferencesSnapshotV1 Create(int clubId, long playerUserId, long revision,
        string? locale, string? wallpaperHash, IEnumerable<string>? favoriteAppIds, DateTime updatedAtUtc)
    {
        var values = CloudEdgePlayerClubPreferencesContractV1.NormalizeFavoriteAppIds(favoriteAppIds);
        // UpdatedAtUtc is not hashed, so two snapshots with equal content but different update
        // times get the same Version.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Contract = CloudEdgePlayerClubPreferencesContractV1.ContractName,
            SchemaVersion = CloudEdgePlayerClubPreferencesContractV1.SchemaVersion,
            Capability = CloudEdgePlayerClubPreferencesContractV1.Capability,
            ClubId = clubId, PlayerUserId = playerUserId, Revision = revision,
            Locale = locale, WallpaperHash = wallpaperHash, FavoriteAppIds = values
        }, JsonOptions);
        return new PlayerClubPreferencesSnapshotV1
        {
            ClubId = clubId, PlayerUserId = playerUserId, Revision = revision,
            Locale = locale, WallpaperHash = wallpaperHash, FavoriteAppIds = values,
            UpdatedAtUtc = updatedAtUtc, Version = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
        };
    }
}
