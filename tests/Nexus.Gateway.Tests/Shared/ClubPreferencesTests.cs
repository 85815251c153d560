/*
 * Tests the player club preferences contract: the replace intent, its request hash, the snapshot
 * factory, commit validation and the local request rules. Intent builds a hashed intent whose
 * favorites are unordered, padded and duplicated. The assertions show that the hash, the snapshot
 * version and the validators all work on normalized favorites.
 */
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.Tests.Shared;

public class ClubPreferencesTests
{
    private static readonly DateTime Now = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// A wallpaper hash in the accepted form: "sha256:" then 64 lowercase hex digits.
    /// </summary>
    private static readonly string Wallpaper = "sha256:" + new string('a', 64);

    private static ReplacePlayerClubPreferencesIntentV1 Intent()
    {
        var operationId = Guid.NewGuid();
        var intent = new ReplacePlayerClubPreferencesIntentV1
        {
            OperationId = operationId,
            IdempotencyKey = CloudEdgePlayerClubPreferencesContractV1.BuildIdempotencyKey(operationId),
            WorkstationId = 7,
            ExpectedOwnerEpoch = 2,
            ExpectedAuthorityEpoch = Guid.NewGuid(),
            ExpectedAuthorityRevision = 3,
            Locale = "en-US",
            WallpaperHash = Wallpaper,
            FavoriteAppIds = ["steam", " discord", "steam"],
            CreatedAtUtc = Now,
            ExpiresAtUtc = Now.AddHours(1),
        };
        intent.RequestHash = PlayerClubPreferencesRequestHashV1.Compute(intent);
        return intent;
    }

    [Fact]
    public void A_replace_intent_hashes_its_normalized_values_and_its_commit_is_accepted()
    {
        var intent = Intent();
        Assert.Empty(PlayerClubPreferencesContractV1Validator.ValidateIntent(intent));
        intent.FavoriteAppIds = ["discord", "steam"];
        // Replacing the raw list with its normalized form ["discord", "steam"] keeps the hash
        // matching.
        Assert.True(PlayerClubPreferencesRequestHashV1.Matches(intent));

        var snapshot = PlayerClubPreferencesSnapshotFactoryV1.Create(1, 9, 1, intent.Locale, intent.WallpaperHash, [" steam", "discord", ""], Now);
        // The factory trims entries, drops the empty one and sorts, giving discord then steam.
        Assert.Equal(new[] { "discord", "steam" }, snapshot.FavoriteAppIds);
        // The version ignores the timestamp (one day later gives the same version) but changes
        // when the third argument goes from 1 to 2.
        Assert.Equal(snapshot.Version, PlayerClubPreferencesSnapshotFactoryV1.Create(1, 9, 1, "en-US", Wallpaper, ["discord", "steam"], Now.AddDays(1)).Version);
        Assert.NotEqual(snapshot.Version, PlayerClubPreferencesSnapshotFactoryV1.Create(1, 9, 2, "en-US", Wallpaper, ["discord", "steam"], Now).Version);

        var commit = new PlayerClubPreferencesCommitResultV1
        {
            OperationId = intent.OperationId, Committed = true, RequestHash = intent.RequestHash, Snapshot = snapshot, CommittedAtUtc = Now,
        };
        Assert.True(PlayerClubPreferencesContractV1Validator.IsValidCommit(intent, commit));
        commit.RequestHash = new string('0', 64);
        // A commit must echo the intent's request hash. A zeroed hash is refused.
        Assert.False(PlayerClubPreferencesContractV1Validator.IsValidCommit(intent, commit));

        intent.Locale = "ru-RU";
        Assert.False(PlayerClubPreferencesRequestHashV1.Matches(intent));
        snapshot.FavoriteAppIds = ["steam", "discord"];
        // A snapshot whose favorites are out of canonical order fails validation, even with the
        // same entries.
        Assert.False(PlayerClubPreferencesContractV1Validator.IsValidSnapshot(snapshot));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("locale-case", "locale_invalid")]
    [InlineData("wallpaper-uppercase", "wallpaper_hash_invalid")]
    [InlineData("wallpaper-bare", "wallpaper_hash_invalid")]
    [InlineData("257-favorites", "favorite_app_ids_invalid")]
    [InlineData("long-app-id", "favorite_app_ids_invalid")]
    [InlineData("negative-revision", "expected_revision_invalid")]
    [InlineData("window-25h", "execution_window_invalid")]
    public void Local_request_rules(string? fault, string? errorCode)
    {
        var request = new ReplacePlayerClubPreferencesLocalRequestV1
        {
            OperationId = Guid.NewGuid(),
            FavoriteAppIds = [.. Enumerable.Range(0, 300).Select(i => "app" + (i % 256))],
            CreatedAtUtc = Now,
            ExpiresAtUtc = Now.AddHours(24),
        };
        switch (fault)
        {
            // The region part of a locale must be uppercase.
            case "locale-case": request.Locale = "en-us"; break;
            case "wallpaper-uppercase": request.WallpaperHash = Wallpaper.ToUpperInvariant(); break;
            // A wallpaper hash needs the lowercase "sha256:" form: uppercase or a missing prefix
            // is refused.
            case "wallpaper-bare": request.WallpaperHash = new string('a', 64); break;
            case "257-favorites": request.FavoriteAppIds = [.. Enumerable.Range(0, 257).Select(i => "app" + i)]; break;
            // An app id of 129 characters is too long.
            case "long-app-id": request.FavoriteAppIds = [new string('x', 129)]; break;
            case "negative-revision": request.ExpectedRevision = -1; break;
            case "window-25h": request.ExpiresAtUtc = Now.AddHours(25); break;
        }

        Assert.Equal(errorCode is null ? [] : new[] { errorCode }, PlayerClubPreferencesContractV1Validator.ValidateLocal(request));
    }
}
