/*
 * Pins down the static cloud profile helpers. These cover name resolution with trimming and case
 * folding, the data, key ring and update roots derived for each profile, and the selection file
 * recording the chosen profile. They also cover the URI rules for comparing, mapping, normalizing
 * and admitting loopback origins. Each theory row gives an input and the answer the helper must
 * return.
 */
using Nexus.Gateway.Core;

namespace Nexus.Gateway.Tests.Core;

public class CloudProfileTests
{
    [Fact]
    public void Staging_resolves_gets_its_own_roots_and_its_selection_reads_back()
    {
        var root = Directory.CreateTempSubdirectory("nexus-profile-").FullName;
        var (data, keys) = (Path.Combine(root, "data"), Path.Combine(root, "keys"));
        // Resolve trims and ignores case and returns the same instance as the enum overload. A
        // blank name resolves to Production.
        var staging = GatewayCloudProfiles.Resolve(" Staging ");
        Assert.Same(staging, GatewayCloudProfiles.Resolve(GatewayCloudProfileId.Staging));
        Assert.Same(GatewayCloudProfiles.Production, GatewayCloudProfiles.Resolve(" "));

        var runtime = GatewayCloudProfileRuntime.Create(staging, data, keys);
        // Staging data lives under data/profiles/staging, and its key ring sits beside the keys
        // folder as keyring-staging. Production keeps the given roots unchanged.
        Assert.Equal(Path.Combine(data, "profiles", "staging"), runtime.DataRoot);
        Assert.Equal(Path.Combine(root, "keyring-staging"), runtime.KeyRingRoot);
        Assert.Equal(Path.Combine(runtime.DataRoot, "runtime-updates"), runtime.RuntimeUpdateRoot);
        var production = GatewayCloudProfileRuntime.Create(GatewayCloudProfiles.Production, data, keys);
        Assert.Equal((data, keys, Path.Combine(data, "runtime-updates")),
            (production.DataRoot, production.KeyRingRoot, production.RuntimeUpdateRoot));
        // One selection file under the base data root serves both profiles.
        Assert.Equal(Path.Combine(data, "cloud-profile.json"), runtime.SelectionPath);
        Assert.Equal(runtime.SelectionPath, production.SelectionPath);

        // With no selection file written yet, Load returns Production.
        Assert.Same(GatewayCloudProfiles.Production, GatewayCloudProfileSelectionStore.Load(runtime.SelectionPath));
        GatewayCloudProfileSelectionStore.Save(runtime.SelectionPath, staging);
        Assert.Same(staging, GatewayCloudProfileSelectionStore.Load(runtime.SelectionPath));
        GatewayCloudProfileSelectionStore.Save(runtime.SelectionPath, GatewayCloudProfiles.Production);
        Assert.Same(GatewayCloudProfiles.Production, GatewayCloudProfileSelectionStore.Load(runtime.SelectionPath));
    }

    [Fact]
    public void Unknown_profiles_and_a_rootless_key_ring_throw()
    {
        Assert.Throws<ArgumentException>(() => GatewayCloudProfiles.Resolve("qa"));
        Assert.Throws<ArgumentOutOfRangeException>(() => GatewayCloudProfiles.Resolve((GatewayCloudProfileId)7));
        // A key ring root that is a filesystem root is refused even for production.
        Assert.Throws<ArgumentException>(() =>
            GatewayCloudProfileRuntime.Create(GatewayCloudProfiles.Production, "/tmp/data", Path.GetPathRoot(Path.GetTempPath())!));
    }

    [Theory]
    [InlineData("{\"schemaVersion\":1,\"profileId\":\"qa\"}")]
    [InlineData("{\"schemaVersion\":2,\"profileId\":\"staging\"}")]
    [InlineData("{\"schemaVersion\":1,\"profileId\":\"\"}")]
    [InlineData("not json")]
    public void A_bad_selection_file_throws_instead_of_falling_back(string content)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("nexus-profile-").FullName, "cloud-profile.json");
        File.WriteAllText(path, content);
        Assert.Throws<InvalidDataException>(() => GatewayCloudProfileSelectionStore.Load(path));
    }

    [Theory]
    [InlineData("https://a.example", "https://A.EXAMPLE/", true)]
    [InlineData("https://a.example:443/x/", "https://a.example/x", true)]
    [InlineData("http://a.example", "https://a.example", false)]
    [InlineData("https://a.example:8443", "https://a.example", false)]
    [InlineData("https://a.example/x", "https://a.example", false)]
    [InlineData("https://a.example/?q=1", "https://a.example", false)]
    [InlineData("https://u@a.example", "https://a.example", false)]
    public void OriginsEqual_compares_scheme_host_port_and_path_only(string left, string right, bool expected)
    {
        Assert.Equal(expected, GatewayCloudProfiles.OriginsEqual(new Uri(left), new Uri(right)));
        // Relative URIs are never equal, even to themselves.
        Assert.False(GatewayCloudProfiles.OriginsEqual(new Uri("/a", UriKind.Relative), new Uri("/a", UriKind.Relative)));
    }

    [Theory]
    [InlineData("https://api-stage.gateway-cloud.example/", true, "staging")]
    [InlineData("https://api.gateway-cloud.example", true, "production")]
    [InlineData("https://other.example", false, "production")]
    [InlineData(null, false, "production")]
    public void TryResolveOrigin_maps_built_in_origins_and_falls_back_to_production(string? origin, bool found, string profileId)
    {
        Assert.Equal(found, GatewayCloudProfiles.TryResolveOrigin(origin is null ? null : new Uri(origin), out var profile));
        Assert.Equal(profileId, profile.ProfileId);
    }

    [Theory]
    [InlineData("https://API.Example:8443/", "https://api.example:8443")]
    [InlineData("https://api.example:443", "https://api.example")]
    [InlineData("http://127.0.0.1:5000", "http://127.0.0.1:5000")]
    [InlineData("https://api.example/v1", null)]
    [InlineData("https://api.example/#x", null)]
    public void NormalizeOrigin_keeps_scheme_host_and_port_and_refuses_paths(string origin, string? expected)
    {
        if (expected is null)
        {
            Assert.Throws<ArgumentException>(() => GatewayCloudProfiles.NormalizeOrigin(new Uri(origin)));
            return;
        }

        Assert.Equal(expected, GatewayCloudProfiles.NormalizeOrigin(new Uri(origin)));
    }

    [Theory]
    [InlineData("http://127.0.0.1:5000", true)]
    [InlineData("https://localhost/", true)]
    [InlineData("http://[::1]:8080", true)]
    [InlineData("ftp://127.0.0.1", false)]
    [InlineData("http://127.0.0.1/api", false)]
    [InlineData("https://api.gateway-cloud.example", false)]
    public void IsLoopbackDevelopmentOrigin_admits_only_bare_http_loopback(string origin, bool expected)
    {
        Assert.Equal(expected, GatewayCloudProfiles.IsLoopbackDevelopmentOrigin(new Uri(origin)));
    }
}
