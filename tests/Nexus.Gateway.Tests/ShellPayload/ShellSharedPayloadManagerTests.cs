/*
 * Drives ShellSharedPayloadManager, resolved from an in-process GatewayHost whose payload-root
 * setting names a temporary folder, through the life of Shell releases. It covers staging a zip
 * package, generation-checked promotion and rollback, repair of a damaged pointer, per-MAC pin and
 * inherit overrides, retention cleanup and the routing snapshot. The Package helper builds
 * packages from copies of this assembly, so the manager's file-version checks pass or fail by the
 * version string each test picks. Failure tests assert the error and also that no descriptor, app
 * folder or work file remains.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Nexus.Gateway.ServiceHost;
using Nexus.Gateway.Tests.Host;
using Nexus.Shared.Updates;

namespace Nexus.Gateway.Tests.ShellPayload;

public class ShellSharedPayloadManagerTests
{
    /// <summary>
    /// Lower-case and dash-separated; the snapshot reports this MAC as 001A2B3C4D5E.
    /// </summary>
    private const string Mac = "00-1a-2b-3c-4d-5e";

    // The package executables are copies of a managed assembly; the manager checks major, minor
    // and build of its file version, so the releases differ in the fourth part.
    private static readonly string PayloadAssembly = typeof(ShellSharedPayloadManager).Assembly.Location;
    private static readonly Version FileVersion =
        Version.Parse(FileVersionInfo.GetVersionInfo(PayloadAssembly).FileVersion!);

    private static string V(int revision) => $"{FileVersion.Major}.{FileVersion.Minor}.{FileVersion.Build}.{revision}";

    [Fact]
    public void Stages_promotes_rolls_back_repairs_and_routes_a_mac()
    {
        var root = NewFolder();
        using var host = Host(root);
        var manager = host.Get<ShellSharedPayloadManager>();

        // Both releases are staged before any promotion. TryGetReadyRelease then returns the same
        // descriptor that StageRelease returned.
        var first = manager.StageRelease(root, V(1), "stage-1", Package(V(1), "rel-1"));
        var second = manager.StageRelease(root, V(2), "stage-2", Package(V(2), "rel-2"));
        Assert.True(manager.TryGetReadyRelease(root, V(1), out var ready, out _));
        Assert.Equal(first, ready);

        // The fourth argument is the pointer generation the caller expects, 0 while no pointer
        // exists. Each promote or rollback returns the next generation and records the replaced
        // version as PreviousVersion.
        Assert.Equal(1, manager.PromoteRelease(root, V(1), first.ReleaseId, 0, "promote-1").Generation);
        var promoted = manager.PromoteRelease(root, V(2), second.ReleaseId, 1, "promote-2");
        Assert.Equal((2L, V(2), V(1)), (promoted.Generation, promoted.Version, promoted.PreviousVersion));
        // Rolling back to V(1) from generation 2 gives generation 3, with V(2) as the previous
        // version.
        var rolledBack = manager.RollbackToRelease(root, V(1), first.ReleaseId, 2, "rollback-1");
        Assert.Equal((3L, V(1), V(2)), (rolledBack.Generation, rolledBack.Version, rolledBack.PreviousVersion));

        // The rollback moved the promoted pointer into the backup; a damaged current.json is
        // restored from it.
        File.WriteAllText(ShellSharedPayloadLayout.GetPointerPath(root), "{ damaged");
        // While the primary is unreadable, further promotion is refused.
        Assert.Throws<InvalidOperationException>(
            () => manager.PromoteRelease(root, V(1), first.ReleaseId, 3, "promote-3"));
        // Repair restores from the backup, which holds the V(2) pointer. The result is at
        // generation 3 with MutationSource sysadmin:repair, and it equals what is read back
        // afterwards.
        var repaired = manager.RepairCurrentPointer(root, 3, "repair-1");
        Assert.True(manager.TryReadPointer(root, out var current));
        Assert.Equal((3L, V(2), "sysadmin:repair"), (current!.Generation, current.Version, current.MutationSource));
        Assert.Equal(repaired, current);

        // No override exists yet, so the expected override generation is 0. The pin points at the
        // app folder of V(1), and TryResolvePointerForMac then routes this MAC to V(1) and reports
        // the override as applied.
        var pin = manager.PinReleaseForMac(root, Mac, V(1), first.ReleaseId, 0, "pin-1", workstationId: 7);
        Assert.Equal(("pin", "app-" + V(1)), (pin.Mode, pin.Path));
        Assert.True(ShellSharedPayloadLayout.TryResolvePointerForMac(root, Mac, out var routed, out var applied, out _));
        Assert.True(applied);
        Assert.Equal(V(1), routed!.Version);

        // Switching to inherit passes the pin's generation, clears Path and keeps workstation id
        // 7.
        var inherit = manager.SetMacOverrideToInherit(root, Mac, pin.Generation, "inherit-1");
        Assert.Equal(("inherit", (string?)null, 7), (inherit.Mode, inherit.Path, inherit.WorkstationId));

        // After the repair the snapshot reports HEALTHY at V(2), generation 3, and lists both
        // ready releases with V(2) first. The override appears under the canonical MAC at
        // generation 2, following the pin at generation 1.
        var snapshot = manager.BuildRoutingSnapshot();
        Assert.Equal(("HEALTHY", V(2), 3L), (snapshot.State, snapshot.CurrentVersion, snapshot.CurrentGeneration));
        Assert.Equal(
            new[] { (V(2), "READY"), (V(1), "READY") },
            snapshot.InstalledReleases.Select(release => (release.Version, release.Status)));
        var macOverride = Assert.Single(snapshot.Overrides);
        Assert.Equal(("001A2B3C4D5E", "inherit", 2L), (macOverride.MacAddress, macOverride.Mode, macOverride.Generation));
    }

    [Fact]
    public void Cleanup_retires_versions_past_retention_and_keeps_current_and_previous()
    {
        var root = NewFolder();
        using var host = Host(root);
        var manager = host.Get<ShellSharedPayloadManager>();
        // Three releases are staged, but only V(1) and V(2) are promoted. That leaves V(2)
        // current, V(1) previous and V(3) never used.
        var releases = Enumerable.Range(1, 3)
            .Select(n => manager.StageRelease(root, V(n), "stage-" + n, Package(V(n), "rel-" + n)))
            .ToArray();
        manager.PromoteRelease(root, V(1), releases[0].ReleaseId, 0, "promote-1");
        var pointer = manager.PromoteRelease(root, V(2), releases[1].ReleaseId, 1, "promote-2");

        var planId = Guid.NewGuid();
        // StartAdoption records the plan id and target version, and LoadAdoptionState returns
        // both.
        manager.StartAdoption(planId, V(2));
        var state = manager.LoadAdoptionState();
        Assert.Equal((planId, V(2)), (state.PlanId, state.TargetVersion));
        // Every version is marked as last seen 48 hours ago. The state is saved and reloaded, so
        // cleanup reads these three entries back from disk.
        foreach (var n in new[] { 1, 2, 3 })
            state.VersionLastSeenUtc[V(n)] = DateTime.UtcNow.AddHours(-48);
        manager.SaveAdoptionState(state);
        state = manager.LoadAdoptionState();
        Assert.Equal(3, state.VersionLastSeenUtc.Count);

        // Cleanup keeps the current and previous folders and removes V(3). The retired area is
        // left empty, and the snapshot marks V(3) as RETIRED.
        manager.CleanupOldVersions(root, pointer, state);

        Assert.True(Directory.Exists(Path.Combine(root, "app-" + V(1))));
        Assert.True(Directory.Exists(Path.Combine(root, "app-" + V(2))));
        Assert.False(Directory.Exists(Path.Combine(root, "app-" + V(3))));
        Assert.Empty(Directory.EnumerateFileSystemEntries(ShellSharedPayloadLayout.GetRetiredDirectoryPath(root)));
        Assert.Equal("RETIRED", manager.BuildRoutingSnapshot().InstalledReleases.Single(r => r.Version == V(3)).Status);
    }

    [Fact]
    public void An_unreadable_adoption_state_is_refused()
    {
        // A corrupt adoption file raises InvalidDataException instead of being treated as empty
        // state.
        using var host = Host(NewFolder());
        var updatesRoot = host.Get<GatewayUpdateStore>().UpdatesRoot;
        Directory.CreateDirectory(updatesRoot);
        File.WriteAllText(Path.Combine(updatesRoot, "sharedpayload.adoption.json"), "not json");
        Assert.Throws<InvalidDataException>(() => host.Get<ShellSharedPayloadManager>().LoadAdoptionState());
    }

    [Theory]
    [InlineData("option", true, "")]
    [InlineData("manifest", true, "")]
    [InlineData("option", false, "payload_root_unmarked:options_override")]
    [InlineData("local-mode", true, "install_mode_not_shared:local")]
    [InlineData("none", true, "shell_install_manifest_missing")]
    public void Resolves_the_payload_root_from_the_option_or_shell_install_json(string source, bool marked, string failure)
    {
        // Only the presence of a file at the pointer path marks the folder as a payload root; here
        // it holds just {}.
        var root = NewFolder();
        if (marked) File.WriteAllText(ShellSharedPayloadLayout.GetPointerPath(root), "{}");
        // Only the option rows set the root through configuration. The manifest rows rely on
        // shell-install.json under the host's production data root.
        using var host = Host(source == "option" ? root : null);
        if (source is "manifest" or "local-mode")
        {
            Directory.CreateDirectory(host.ProductionDataRoot);
            File.WriteAllText(Path.Combine(host.ProductionDataRoot, "shell-install.json"), JsonSerializer.Serialize(
                new { installMode = source == "manifest" ? "shared-client-disk" : "local", payloadRoot = root }));
        }

        var resolved = host.Get<ShellSharedPayloadManager>().TryResolvePayloadRoot(out var payloadRoot, out var reason);

        Assert.Equal(failure == "", resolved);
        Assert.Equal(failure, reason);
        // On failure the out root is the empty string.
        Assert.Equal(resolved ? root : "", payloadRoot);
    }

    [Theory]
    [InlineData("tampered", "Payload integrity mismatch")]
    [InlineData("integrity", "do not describe the same payload")]
    [InlineData("escape", "Package entry path is invalid")]
    [InlineData("version", "Shell payload version mismatch")]
    public void Refuses_a_package_that_does_not_attest_its_payload(string fault, string message)
    {
        var root = NewFolder();
        using var host = Host(root);
        // The version row asks for a major version one above the packaged executables' file
        // version, so the version check fails.
        var version = fault == "version" ? $"{FileVersion.Major + 1}.0.0" : V(1);

        var error = Assert.ThrowsAny<Exception>(() => host.Get<ShellSharedPayloadManager>()
            .StageRelease(root, version, "stage-1", Package(version, "rel-1", fault)));

        Assert.Contains(message, error.Message);
        // Every refusal leaves no descriptor, no app folder and an empty work directory.
        Assert.False(ShellSharedPayloadLayout.TryReadReleaseDescriptor(root, version, out _, out var reason));
        Assert.Equal("release_descriptor_missing", reason);
        Assert.False(Directory.Exists(Path.Combine(root, "app-" + version)));
        Assert.Empty(Directory.EnumerateFileSystemEntries(ShellSharedPayloadLayout.GetWorkDirectoryPath(root)));
    }

    /// <summary>
    /// With no root given, the host gets empty settings and the manager has to find the root some
    /// other way.
    /// </summary>
    private static GatewayHost Host(string? payloadRoot) => new(settings: payloadRoot is null
        ? new()
        : new() { ["Gateway:ShellSharedPayloadRoot"] = payloadRoot });

    private static string NewFolder() => Directory.CreateTempSubdirectory("nexus-shell-").FullName;

    /// <summary>
    /// A Shell package as the manager reads it: the Shell, PlatformHost and Guardian executables,
    /// the package install-manifest.json and the app's install-integrity.json, both listing the
    /// SHA-256 of each executable.
    /// </summary>
    private static string Package(string version, string releaseId, string fault = "")
    {
        var executable = File.ReadAllBytes(PayloadAssembly);
        var files = new Dictionary<string, byte[]>
        {
            ["app/BrisanexShell.exe"] = executable,
            ["app/BRISANEX.PlatformHost.exe"] = Encoding.UTF8.GetBytes("platform host " + version),
            ["guardian/Nexus.Shell.Guardian.exe"] = executable
        };
        // Each record's component is the first path segment, app or guardian. Its hash and size
        // are taken before any fault is applied.
        var records = files.Select(file => new
        {
            path = file.Key,
            sha256 = Convert.ToHexString(SHA256.HashData(file.Value)),
            component = file.Key.Split('/')[0],
            sizeBytes = file.Value.LongLength
        }).ToArray();
        var integrity = new { algorithm = "SHA256", files = records };
        files["install-manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 2,
            release = new { releaseId, version },
            compatibility = new { requiredRuntimeHostApi = 3 },
            payloadIntegrity = integrity
        });
        // The integrity fault zeroes every hash in the app copy of the list, so it no longer
        // matches the package manifest.
        files["app/install-integrity.json"] = JsonSerializer.SerializeToUtf8Bytes(fault == "integrity"
            ? integrity with { files = records.Select(r => r with { sha256 = new string('0', 64) }).ToArray() }
            : integrity);
        // Tampering replaces the PlatformHost bytes after they were hashed. The escape entry is
        // added after both lists are built, so neither fault is reflected in the manifests.
        if (fault == "tampered") files["app/BRISANEX.PlatformHost.exe"] = Encoding.UTF8.GetBytes("platform host 9.9.9");
        if (fault == "escape") files["app/../../escape.txt"] = [1];

        // The zip is written to its own temporary folder, outside the payload root.
        var zipPath = Path.Combine(NewFolder(), "package.zip");
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (name, bytes) in files)
        {
            using var entry = zip.CreateEntry(name).Open();
            entry.Write(bytes);
        }

        return zipPath;
    }
}
