/*
 * Checks two file-backed stores on a fresh GatewayHost. The shell avatar store writes six default
 * avatars when its settings file is missing and returns those defaults again when the file cannot
 * be parsed. The club preference cache is keyed by two ids, refuses a save that is not newer than
 * what it holds, and lists the asset hashes its entries reference.
 */
using Nexus.Gateway.ServiceHost;
using Nexus.Gateway.Tests.Host;
using Nexus.Shared.DTOs;
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.Tests.Assets;

public class LocalStoresTests
{
    /// <summary>
    /// A fixed clock, so snapshots built in these tests differ only in the fields each call varies.
    /// </summary>
    private static readonly DateTime Now = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
    private static readonly string Wallpaper = "sha256:" + new string('b', 64);

    [Fact]
    public async Task Avatar_store_writes_defaults_when_missing_or_unreadable_and_returns_what_was_saved()
    {
        using var host = new GatewayHost();
        var store = host.Get<GatewayAvatarStore>();
        var path = host.Get<GatewayStoragePaths>().ShellAvatarSettingsPath;

        // The first read finds no file, returns the defaults and writes the file.
        var defaults = await store.GetAsync(CancellationToken.None);
        Assert.Equal(6, defaults.Avatars.Count);
        Assert.True(File.Exists(path));

        var saved = await store.SaveAsync([new ShellAvatarOptionDto { Id = "red", Color = "#FF0000" }], CancellationToken.None);
        var read = await store.GetAsync(CancellationToken.None);
        Assert.Equal("red", Assert.Single(read.Avatars).Id);
        // The hash returned by SaveAsync matches the one read back, so it follows the stored
        // contents.
        Assert.Equal(saved.Hash, read.Hash);

        // Corrupting the file makes GetAsync return the defaults, whose hash equals the first
        // read's.
        await File.WriteAllTextAsync(path, "{ not json");
        Assert.Equal(defaults.Hash, (await store.GetAsync(CancellationToken.None)).Hash);
    }

    [Fact]
    public async Task Club_preference_cache_saves_refuses_stale_and_lists_referenced_assets()
    {
        using var host = new GatewayHost();
        var store = host.Get<GatewayPlayerClubPreferencesCacheStore>();
        // The first two arguments are the pair GetAsync looks up by. The third is compared against
        // the stored entry on save.
        var second = PlayerClubPreferencesSnapshotFactoryV1.Create(3, 9, 2, "en-US", Wallpaper, ["steam"], Now);

        await store.SaveAsync(second);
        Assert.Equal(second.Version, (await store.GetAsync(3, 9))!.Version);
        // Changing only the second key finds nothing.
        Assert.Null(await store.GetAsync(3, 10));

        // A lower third value is refused, and so is the same value with different content, such as
        // "discord" in place of "steam". Both throw the stale exception.
        await Assert.ThrowsAsync<StalePlayerClubPreferenceCacheException>(() => store.SaveAsync(
            PlayerClubPreferencesSnapshotFactoryV1.Create(3, 9, 1, "en-US", Wallpaper, ["steam"], Now)));
        await Assert.ThrowsAsync<StalePlayerClubPreferenceCacheException>(() => store.SaveAsync(
            PlayerClubPreferencesSnapshotFactoryV1.Create(3, 9, 2, "en-US", Wallpaper, ["discord"], Now)));
        // Only the wallpaper hash is reported, once.
        Assert.Equal([Wallpaper], await store.GetReferencedAssetHashesAsync());
    }
}
