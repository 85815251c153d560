/*
 * Runs the gateway's asset cache end to end against a started shell host pair. An asset is
 * uploaded through the admin endpoint, fetched and hash-checked by EnsureAsync, served to an
 * authenticated shell with caching headers, and then removed by pruning. A second test uploads
 * bytes under a digest that is not theirs and expects the cache to refuse them. PostAssetAsync is
 * the shared upload helper and returns the hash the admin endpoint reports.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Nexus.Gateway.ServiceHost;
using Nexus.Gateway.Tests.Shells;

namespace Nexus.Gateway.Tests.Assets;

public class AssetCacheTests
{
    [Fact]
    public async Task An_asset_from_the_cloud_is_checked_stored_served_and_pruned()
    {
        await using var hosts = await ShellsHost.StartAsync();
        var content = "wallpaper bytes"u8.ToArray();
        var hash = await PostAssetAsync(hosts, content);
        var cache = hosts.Gateway.Get<GatewayAssetCache>();

        // The first EnsureAsync for a freshly uploaded asset returns true. The second call passes
        // the same digest with its hex digits upper-cased and the "sha256:" prefix put back in
        // lower case, and it must return false.
        Assert.True(await cache.EnsureAsync(hash));
        Assert.False(await cache.EnsureAsync(hash.ToUpperInvariant().Replace("SHA256:", "sha256:")));

        var shell = hosts.CreateShellClient(await hosts.IssueTokenAsync());
        // Only a shell holding an issued token reads assets. The response must carry the exact
        // bytes, the mime type given at upload, and a one-year immutable cache header.
        var response = await shell.GetAsync($"/api/gateway/assets/{hash}");
        Assert.Equal(content, await response.Content.ReadAsByteArrayAsync());
        Assert.Equal("image/png", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("public, max-age=31536000, immutable", response.Headers.CacheControl!.ToString());
        // A well-formed digest that was never uploaded is answered with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await shell.GetAsync($"/api/gateway/assets/sha256:{new string('0', 64)}")).StatusCode);

        // An empty keep-set means no asset is referenced, so every cached asset goes. Afterwards
        // both the route and the assets folder must be empty.
        await cache.PruneAsync(new HashSet<string>());
        Assert.Equal(HttpStatusCode.NotFound, (await shell.GetAsync($"/api/gateway/assets/{hash}")).StatusCode);
        Assert.Empty(Directory.GetFiles(hosts.Gateway.Get<GatewayStoragePaths>().AssetsPath));
    }

    [Fact]
    public async Task Content_whose_hash_differs_from_the_requested_one_is_refused()
    {
        await using var hosts = await ShellsHost.StartAsync();
        // The claimed digest is well-formed but is not the SHA-256 of the bytes sent with it.
        var claimed = "sha256:" + new string('c', 64);
        await PostAssetAsync(hosts, "other bytes"u8.ToArray(), claimed);

        // The mismatch surfaces as InvalidDataException. The config store must hold no asset
        // record for the claimed digest afterwards.
        await Assert.ThrowsAsync<InvalidDataException>(() => hosts.Gateway.Get<GatewayAssetCache>().EnsureAsync(claimed));
        Assert.Null(await hosts.Gateway.Get<GatewayConfigStore>().GetAssetAsync(claimed, CancellationToken.None));
    }

    private static async Task<string> PostAssetAsync(ShellsHost hosts, byte[] content, string? hash = null)
    {
        // Without a hash argument the endpoint reports the digest of the content. With one, the
        // content is registered under the given digest even when it does not match.
        var route = "/admin/assets?mimeType=image/png" + (hash is null ? "" : "&hash=" + hash);
        var response = await hosts.Admin.PostAsync(route, new ByteArrayContent(content));
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("hash").GetString()!;
    }
}
