/*
 * Exercises the on-disk layout of a shared Shell payload root, and each test starts from a fresh
 * temporary folder. The tests call the static layout API directly: pointer writes that keep a
 * primary and a backup, per-MAC override files, one-time release descriptors, the exclusive
 * mutation lock that several writers take as an argument, and the storage capability probe.
 * Several tests damage files by hand between calls. They then check that reads report a reason
 * code rather than trusting the content.
 */
using Nexus.Shared.Updates;

namespace Nexus.Gateway.Tests.ShellPayload;

public class ShellSharedPayloadLayoutTests
{
    /// <summary>
    /// Each call creates a new, empty, uniquely named folder under the system temp directory, so no
    /// two tests share state.
    /// </summary>
    private static string NewRoot() => Directory.CreateTempSubdirectory("nexus-layout-").FullName;

    /// <summary>
    /// The pointer's Path is the directory name the layout derives from the version, which
    /// WritePointer requires. The generation also seeds OperationId, so each pointer built here
    /// differs.
    /// </summary>
    private static ShellPayloadPointer Pointer(string version, long generation) => new()
    {
        SchemaVersion = 2,
        Generation = generation,
        OperationId = "op-" + generation,
        ReleaseId = "rel-" + version,
        Version = version,
        Path = ShellSharedPayloadLayout.GetAppDirectoryName(version),
        RequiredRuntimeHostApi = 3,
        UpdatedAtUtc = DateTime.UtcNow
    };

    [Fact]
    public void Pointer_writes_keep_a_backup_and_a_damaged_primary_needs_repair()
    {
        var root = NewRoot();
        // On an empty root the read fails with the reason code pointer_missing instead of
        // throwing.
        Assert.False(ShellSharedPayloadLayout.TryReadPointer(root, out _, out var missing));
        Assert.Equal("pointer_missing", missing);

        ShellSharedPayloadLayout.WritePointer(root, Pointer("1.0.0", 1));
        // Writing over a readable primary keeps the earlier pointer as the backup. After these two
        // writes the primary holds 1.1.0 and the backup holds 1.0.0.
        ShellSharedPayloadLayout.WritePointer(root, Pointer("1.1.0", 2));
        Assert.True(ShellSharedPayloadLayout.TryReadPointer(root, out var primary, out _));
        Assert.True(ShellSharedPayloadLayout.TryReadBackupPointer(root, out var backup, out _));
        Assert.Equal(("1.1.0", "1.0.0"), (primary!.Version, backup!.Version));

        // A pointer whose path is not "app-" plus its version is refused.
        Assert.Throws<ArgumentException>(() => ShellSharedPayloadLayout.WritePointer(
            root, Pointer("1.2.0", 3) with { Path = "app-9.9.9" }));

        // JSON with an unknown schema version makes the primary unreadable. The read then reports
        // pointer_invalid, and a plain WritePointer throws, so an ordinary write never lands over
        // a damaged primary.
        File.WriteAllText(ShellSharedPayloadLayout.GetPointerPath(root), "{ \"schemaVersion\": 7 }");
        Assert.False(ShellSharedPayloadLayout.TryReadPointer(root, out _, out var invalid));
        Assert.Equal("pointer_invalid", invalid);
        Assert.Throws<InvalidOperationException>(
            () => ShellSharedPayloadLayout.WritePointer(root, Pointer("1.2.0", 3)));
        // Repair goes through the mutation lock. ReadPointerState reports that only the backup is
        // usable, and WriteRepairedPointer then replaces the damaged primary.
        using (var mutationLock = ShellSharedPayloadLayout.AcquireMutationLock(root))
        {
            Assert.True(ShellSharedPayloadLayout.ReadPointerState(root, mutationLock).IsDegradedToBackup);
            ShellSharedPayloadLayout.WriteRepairedPointer(root, Pointer("1.0.0", 3), mutationLock);
            // Repair needs an unreadable primary: a second one is refused.
            Assert.Throws<InvalidOperationException>(
                () => ShellSharedPayloadLayout.WriteRepairedPointer(root, Pointer("1.0.0", 4), mutationLock));
        }
        // The repaired pointer reads back with the generation it was written with (3), not the
        // backup's generation 1.
        Assert.True(ShellSharedPayloadLayout.TryReadPointer(root, out var repaired, out _));
        Assert.Equal(("1.0.0", 3L), (repaired!.Version, repaired.Generation));
    }

    [Fact]
    public void Override_is_written_and_read_under_its_canonical_mac_only()
    {
        var root = NewRoot();
        // The override's Identity is the MAC in canonical form: twelve upper-case hex digits with
        // no separators. Any address passed to WriteOverride must reduce to that value.
        var pin = new ShellPayloadOverride
        {
            SchemaVersion = 2, Generation = 1, Identity = "mac:001A2B3C4D5E", Mode = "pin", OperationId = "pin-1",
            ReleaseId = "rel-1", Version = "1.0.0", Path = "app-1.0.0", RequiredRuntimeHostApi = 3
        };
        using (var mutationLock = ShellSharedPayloadLayout.AcquireMutationLock(root))
        {
            // A colon-separated, lower-case address is accepted because it normalises to the
            // Identity. A MAC that differs in its last digit is refused, and so is a pin with no
            // Path.
            ShellSharedPayloadLayout.WriteOverride(root, "00:1a:2b:3c:4d:5e", pin, mutationLock);
            Assert.Throws<ArgumentException>(() => ShellSharedPayloadLayout.WriteOverride(
                root, "00-1A-2B-3C-4D-5F", pin, mutationLock));
            Assert.Throws<ArgumentException>(() => ShellSharedPayloadLayout.WriteOverride(
                root, "00-1A-2B-3C-4D-5E", pin with { Path = null }, mutationLock));
        }

        // A dotted form of the same MAC finds the same file. The refused write left no file under
        // the other MAC.
        Assert.True(ShellSharedPayloadLayout.TryReadOverride(root, "001A.2B3C.4D5E", out var read, out _));
        Assert.Equal(pin, read);
        Assert.False(File.Exists(ShellSharedPayloadLayout.GetOverridePath(root, "00-1A-2B-3C-4D-5F")));
        // Multicast and short addresses are no workstation identity.
        Assert.False(ShellSharedPayloadLayout.TryReadOverride(root, "01-00-5E-00-00-01", out _, out var multicast));
        Assert.False(ShellSharedPayloadLayout.TryReadOverride(root, "00-1A-2B", out _, out var shortMac));
        Assert.Equal(("override_identity_invalid", "override_identity_invalid"), (multicast, shortMac));

        // A file whose identity names another MAC is not trusted.
        var path = ShellSharedPayloadLayout.GetOverridePath(root, "001A2B3C4D5E");
        // Editing the stored identity to name another MAC makes the file fail validation with
        // override_invalid, even though it sits at the requested MAC's path.
        File.WriteAllText(path, File.ReadAllText(path).Replace("001A2B3C4D5E", "001A2B3C4D5F"));
        Assert.False(ShellSharedPayloadLayout.TryReadOverride(root, "001A2B3C4D5E", out _, out var invalid));
        Assert.Equal("override_invalid", invalid);
    }

    [Fact]
    public void Release_descriptor_is_published_once_and_read_only_when_complete()
    {
        var root = NewRoot();
        // Sixty-four characters is the hex length of a SHA-256 digest. A three-character value is
        // refused before anything is written.
        var hash = new string('A', 64);
        var descriptor = new ShellPayloadReleaseDescriptor
        {
            SchemaVersion = 1, ReleaseId = "rel-1", OperationId = "stage-1", Version = "1.0.0", Path = "app-1.0.0",
            ShellVersion = "1.0.0.0", GuardianVersion = "1.0.0.0", RequiredRuntimeHostApi = 3,
            PackageSha256 = hash, InstallManifestSha256 = hash, IntegrityManifestSha256 = hash,
            PublishedAtUtc = DateTime.UtcNow
        };
        using var mutationLock = ShellSharedPayloadLayout.AcquireMutationLock(root);
        Assert.Throws<ArgumentException>(() => ShellSharedPayloadLayout.PublishReleaseDescriptor(
            root, descriptor with { PackageSha256 = "abc" }, mutationLock));
        // The refused publish wrote nothing, so the descriptor still reads as missing.
        Assert.False(ShellSharedPayloadLayout.TryReadReleaseDescriptor(root, "1.0.0", out _, out var missing));
        Assert.Equal("release_descriptor_missing", missing);

        ShellSharedPayloadLayout.PublishReleaseDescriptor(root, descriptor, mutationLock);
        Assert.True(ShellSharedPayloadLayout.TryReadReleaseDescriptor(root, "1.0.0", out var read, out _));
        Assert.Equal(descriptor, read);
        // A descriptor is published once per version. A second publish fails with IOException,
        // even under the same lock and with another operation id.
        Assert.Throws<IOException>(() => ShellSharedPayloadLayout.PublishReleaseDescriptor(
            root, descriptor with { OperationId = "stage-2" }, mutationLock));
        // A version string that differs from the published 1.0.0 only by an extra digit is
        // reported as invalid, not missing.
        Assert.False(ShellSharedPayloadLayout.TryReadReleaseDescriptor(root, "1.0.00", out _, out var unsafeVersion));
        Assert.Equal("release_descriptor_invalid", unsafeVersion);
    }

    [Fact]
    public void Mutation_lock_is_exclusive_and_bound_to_its_root()
    {
        var root = NewRoot();
        // While one lock on the root is held, a second acquire fails with IOException.
        var held = ShellSharedPayloadLayout.AcquireMutationLock(root);
        Assert.Throws<IOException>(() => ShellSharedPayloadLayout.AcquireMutationLock(root));
        // A lock is checked against the root it was taken for, and it is refused once disposed. A
        // fresh lock taken after disposal works.
        Assert.Throws<InvalidOperationException>(
            () => ShellSharedPayloadLayout.WritePointer(NewRoot(), Pointer("1.0.0", 1), held));
        held.Dispose();
        Assert.Throws<InvalidOperationException>(
            () => ShellSharedPayloadLayout.WritePointer(root, Pointer("1.0.0", 1), held));
        using var again = ShellSharedPayloadLayout.AcquireMutationLock(root);
        ShellSharedPayloadLayout.WritePointer(root, Pointer("1.0.0", 1), again);
    }

    [Fact]
    public void Storage_check_accepts_a_local_folder_and_refuses_an_unusable_one()
    {
        var root = NewRoot();
        // The capability check on a usable folder leaves nothing behind in it.
        ShellSharedPayloadLayout.VerifyStorageCapabilities(root);
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));

        var file = Path.Combine(root, "not-a-folder");
        File.WriteAllText(file, "x");
        // Pointing the check at a file fails with the dedicated exception, which carries the root
        // it was given.
        var error = Assert.Throws<ShellPayloadStorageCapabilityException>(
            () => ShellSharedPayloadLayout.VerifyStorageCapabilities(file));
        Assert.Equal(file, error.PayloadRoot);
    }
}
