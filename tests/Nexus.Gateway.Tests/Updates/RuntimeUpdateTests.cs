/*
 * Tests the update side of the gateway. The registered cloud client must read a plan, release and
 * manifest seeded in the stub and post acks back to it. The worker-state store must write its
 * state under the runtime update root, read back equal, clear the state, and refuse states or
 * manifest paths that don't match the release id. The last test checks how package URLs resolve
 * against the API base, with the access token attached only on the API's origin.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nexus.Gateway.Core;
using Nexus.Gateway.ServiceHost;
using Nexus.Gateway.Tests.Host;
using Nexus.Gateway.Tests.Shells;

namespace Nexus.Gateway.Tests.Updates;

public class RuntimeUpdateTests
{
    [Fact]
    public async Task Registered_cloud_client_reads_plan_release_and_manifest_and_acks_through_the_cloud()
    {
        await using var run = await ShellsHost.StartAsync();
        var client = run.Gateway.Get<IGatewayRuntimeUpdateCloudClient>();
        Assert.True(client.IsConfigured);
        // With no plan seeded in the stub yet, the client returns null.
        Assert.Null(await client.GetPlanAsync(CancellationToken.None));

        var plan = new GatewayUpdatePlanDto(Guid.NewGuid(), GatewayUpdateApp.Gateway, "1.2.3", GatewayUpdateChannel.Beta, DateTime.UtcNow, CorrelationId: "corr-1");
        var release = new GatewayUpdateReleaseDto(Guid.NewGuid(), GatewayUpdateApp.Gateway, "1.2.3", GatewayUpdateChannel.Beta,
            "packages/gateway-1.2.3.zip", new string('a', 64), 256);
        // The manifest is raw bytes, and the client must hand back exactly these bytes.
        var manifest = "{\"schemaVersion\":2}"u8.ToArray();
        await run.PostAsync("/admin/update-plans/gateway", plan);
        await run.PostAsync("/admin/update-releases/gateway/1.2.3", release);
        await run.Admin.PostAsync("/admin/runtime-manifests/1.2.3?channel=beta", new ByteArrayContent(manifest));

        Assert.Equal(plan, await client.GetPlanAsync(CancellationToken.None));
        Assert.Equal(release, await client.GetReleaseAsync("1.2.3", CancellationToken.None));
        // A version the stub doesn't know gives null rather than an exception.
        Assert.Null(await client.GetReleaseAsync("9.9.9", CancellationToken.None));
        Assert.Equal(manifest, await client.GetRuntimeManifestAsync("1.2.3", GatewayUpdateChannel.Beta, CancellationToken.None));

        await client.AckAsync(new GatewayUpdateAckRequest(plan.PlanId, GatewayUpdateApp.Gateway, "1.2.3",
            GatewayUpdateExecutionStatus.Done, GatewayUpdateExecutionStage.Completed), CancellationToken.None);
        var acks = await run.Admin.GetFromJsonAsync<JsonElement[]>("/admin/update-acks");
        // Exactly one ack reached the stub, carrying the plan's id.
        Assert.Equal(plan.PlanId, Assert.Single(acks!).GetProperty("planId").GetGuid());
    }

    [Fact]
    public void Update_store_saves_a_state_writes_its_manifest_and_clears_under_the_runtime_update_root()
    {
        using var host = new GatewayHost();
        var paths = host.Get<GatewayRuntimeUpdatePaths>();
        var store = host.Get<GatewayRuntimeUpdateStore>();
        // The store's root is the production runtime update root under the host's data root.
        Assert.Equal(GatewayDataPaths.GetProductionRuntimeUpdateRoot(host.ProductionDataRoot), paths.StateRoot);
        var state = CreateState(paths);

        store.Save(state);
        // Read back with web defaults and camelCase string enums; record equality then checks
        // every field made the round trip.
        var saved = JsonSerializer.Deserialize<GatewayRuntimeUpdateWorkerState>(
            File.ReadAllBytes(paths.WorkerStatePath),
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) } });
        Assert.Equal(state, saved);

        // The manifest is written to the state's own manifest path, which comes from
        // CandidatePaths.
        store.SaveManifest(state.ManifestPath, "{\"manifest\":true}"u8);
        Assert.Equal("{\"manifest\":true}", File.ReadAllText(state.ManifestPath));

        store.Clear();
        // Clear removes the worker state file.
        Assert.False(File.Exists(paths.WorkerStatePath));
    }

    [Fact]
    public void Update_store_refuses_a_state_whose_package_path_is_not_its_release_ids()
    {
        // A store built directly on a temp root, without a host.
        var paths = new GatewayRuntimeUpdatePaths(Directory.CreateTempSubdirectory("nexus-gw-").FullName);
        var store = new GatewayRuntimeUpdateStore(paths);
        var state = CreateState(paths);

        // A package path derived from a different release id is rejected with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => store.Save(
            state with { PackagePath = paths.CandidatePaths(Guid.NewGuid()).PackagePath }));
        // A manifest path that isn't a candidate path under the state root is rejected the same
        // way.
        Assert.Throws<InvalidDataException>(() => store.SaveManifest(
            Path.Combine(paths.StateRoot, "elsewhere.manifest-v2.json"), "{}"u8));
        // Neither rejected call left a worker state file on disk.
        Assert.False(File.Exists(paths.WorkerStatePath));
    }

    /// <summary>
    /// Cases: same origin as the API keeps the token, another host gets none, a relative path
    /// resolves under the API base with the token, and an ftp URL is refused.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:5999/packages/a.zip", "http://127.0.0.1:5999/packages/a.zip", true)]
    [InlineData("https://cdn.example/packages/a.zip", "https://cdn.example/packages/a.zip", false)]
    [InlineData("packages/a.zip", "http://127.0.0.1:5999/api/packages/a.zip", true)]
    [InlineData("ftp://127.0.0.1:5999/a.zip", null, false)]
    public void Package_source_carries_the_token_only_on_the_api_origin(string packageUrl, string? expectedUri, bool withToken)
    {
        using var host = new GatewayHost(settings: new()
        {
            ["Gateway:ApiBaseUri"] = "http://127.0.0.1:5999/api/",
            ["Gateway:AccessToken"] = "gateway-access-token",
        });
        var client = host.Get<IGatewayRuntimeUpdateCloudClient>();
        if (expectedUri is null)
        {
            var refused = Assert.Throws<GatewayRuntimeUpdateRejectedException>(() => client.ResolvePackageSource(packageUrl));
            Assert.Equal("runtime_package_url_invalid", refused.ErrorCode);
            return;
        }

        var source = client.ResolvePackageSource(packageUrl);
        Assert.Equal(new Uri(expectedUri), source.Uri);
        Assert.Equal(withToken ? "gateway-access-token" : null, source.BearerToken);
    }

    private static GatewayRuntimeUpdateWorkerState CreateState(GatewayRuntimeUpdatePaths paths)
    {
        var releaseId = Guid.NewGuid();
        // Both paths come from the release id, which is what Save checks against PackagePath.
        var (packagePath, manifestPath) = paths.CandidatePaths(releaseId);
        return new GatewayRuntimeUpdateWorkerState
        {
            SchemaVersion = GatewayRuntimeUpdateStore.SchemaVersion, PlanId = Guid.NewGuid(), ReleaseId = releaseId,
            TargetVersion = "1.2.3", Channel = GatewayUpdateChannel.Stable, PackageUrl = "packages/a.zip",
            PackageSha256 = new string('a', 64), PackageSizeBytes = 256, PackagePath = packagePath,
            ManifestPath = manifestPath, ManifestSha256 = new string('b', 64), Phase = GatewayRuntimeUpdateWorkerPhase.Prepared,
            Attempt = 1, CorrelationId = "corr-1", UpdatedAtUtc = DateTimeOffset.UtcNow,
        };
    }
}
