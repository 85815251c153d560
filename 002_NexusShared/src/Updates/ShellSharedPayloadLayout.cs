/*
 * Manages a shared payload directory on disk: a primary pointer file and its backup, per-MAC
 * override files, a catalog of immutable release descriptors, a lineage marker and a lock file.
 * Readers resolve the app directory to run with TryReadPointer or TryResolvePointerForMac and then
 * TryResolveShellExecutable. Every JSON read goes through TryReadJsonFile, which retries I/O
 * errors, and validation rejects records whose Path is not "app-" plus their version. Writers
 * first call AcquireMutationLock and pass the returned lock to each mutating call, which checks it
 * against the same root. Writes go through WriteJsonAtomically, and VerifyStorageCapabilities
 * probes whether the storage supports the locking and replace steps those writes rely on.
 */
using System.Text;
using System.Text.Json;

namespace Nexus.Shared.Updates;

public static class ShellSharedPayloadLayout
{
    /// <summary>
    /// Pause between read attempts in TryReadJsonFile; with three attempts a read waits through at
    /// most two pauses, 300 ms, before it reports failure.
    /// </summary>
    private static readonly TimeSpan PointerReadRetryDelay = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Shared by every read and write, so files are written camelCase and indented and read back
    /// whatever the casing of their property names.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public const string PointerFileName = "current.json";
    public const string PointerBackupFileName = "current.json.bak";
    public const string AppDirectoryPrefix = "app-";
    public const string OverridesDirectoryName = "overrides";
    public const string OverrideFilePrefix = "mac-";
    public const string CatalogDirectoryName = "catalog";
    public const string ReleasesDirectoryName = "releases";
    public const string MutationLockFileName = ".mutation.lock";
    public const string PointerLineageFileName = "pointer-lineage.json";
    public const string WorkDirectoryName = "work";
    public const string RetiredDirectoryName = "retired";
    public const string InstallManifestFileName = "shell-install.json";
    public const string PackageInstallManifestFileName = "install-manifest.json";
    public const string IntegrityManifestFileName = "install-integrity.json";
    public const string SharedClientDiskInstallMode = "shared-client-disk";
    public const string OverrideModePin = "pin";
    public const string OverrideModeInherit = "inherit";
    /// <summary>
    /// Upper bound for RequiredRuntimeHostApi in a release descriptor: descriptors requiring 1 to 3
    /// pass, and 4 is rejected.
    /// </summary>
    public const int CurrentRuntimeHostApiVersion = 3;
    /// <summary>
    /// Upper bound for a descriptor's GuardianReadinessApi, which may also be 0.
    /// </summary>
    public const int CurrentGuardianReadinessApiVersion = 1;
    public const int CurrentAccessClientApiVersion = 1;

    /// <summary>
    /// Pointers and overrides are accepted only with schema 1 or 2; schema 1 records get the looser
    /// checks in IsValidPointer and IsValidOverride.
    /// </summary>
    private const int MinimumRoutingSchemaVersion = 1;
    private const int CurrentRoutingSchemaVersion = 2;
    /// <summary>
    /// The start directory plus at most three ancestors are searched, so four directories in all.
    /// </summary>
    private const int MaxRootProbeDepth = 3;
    /// <summary>
    /// Applies to every JSON read (pointer, override and release descriptor) and counts the first
    /// try.
    /// </summary>
    private const int PointerReadAttempts = 3;

    /// <summary>
    /// Example: "2.4.1" gives "app-2.4.1"; the validators require a record's Path to equal this
    /// name, ignoring case.
    /// </summary>
    public static string GetAppDirectoryName(string version)
    {
        return AppDirectoryPrefix + version;
    }

    public static string GetPointerPath(string payloadRoot)
    {
        return Path.Combine(payloadRoot, PointerFileName);
    }

    public static string GetPointerBackupPath(string payloadRoot)
    {
        return Path.Combine(payloadRoot, PointerBackupFileName);
    }

    public static string GetOverridesDirectoryPath(string payloadRoot)
    {
        return Path.Combine(payloadRoot, OverridesDirectoryName);
    }

    public static string GetCatalogDirectoryPath(string payloadRoot)
    {
        return Path.Combine(payloadRoot, CatalogDirectoryName);
    }

    public static string GetReleasesDirectoryPath(string payloadRoot)
    {
        return Path.Combine(GetCatalogDirectoryPath(payloadRoot), ReleasesDirectoryName);
    }

    /// <summary>
    /// The lock file lives inside the catalog directory, which AcquireMutationLock creates before
    /// opening it.
    /// </summary>
    public static string GetMutationLockPath(string payloadRoot)
    {
        return Path.Combine(GetCatalogDirectoryPath(payloadRoot), MutationLockFileName);
    }

    public static string GetPointerLineagePath(string payloadRoot)
    {
        return Path.Combine(GetCatalogDirectoryPath(payloadRoot), PointerLineageFileName);
    }

    public static string GetWorkDirectoryPath(string payloadRoot)
    {
        return Path.Combine(payloadRoot, WorkDirectoryName);
    }

    public static string GetRetiredDirectoryPath(string payloadRoot)
    {
        return Path.Combine(payloadRoot, RetiredDirectoryName);
    }

    /// <summary>
    /// Throws rather than returning a path; only canonical versions such as "1.2.3" get through, so
    /// the file name holds only digits and dots.
    /// </summary>
    public static string GetReleaseDescriptorPath(string payloadRoot, string version)
    {
        if (!IsSafeVersion(version))
            throw new ArgumentException("Release version must be a canonical numeric version.", nameof(version));
        return Path.Combine(GetReleasesDirectoryPath(payloadRoot), version + ".json");
    }

    /// <summary>
    /// Different spellings of one address, such as "aa-bb-cc-dd-ee-ff" and "AABB.CCDD.EEFF", map to
    /// the same file, "mac-AABBCCDDEEFF.json".
    /// </summary>
    public static string GetOverridePath(string payloadRoot, string macAddress)
    {
        if (!TryNormalizeMacAddress(macAddress, out var canonicalMac))
            throw new ArgumentException("MAC address must be a valid 12-digit unicast hardware address.", nameof(macAddress));
        return Path.Combine(GetOverridesDirectoryPath(payloadRoot), OverrideFilePrefix + canonicalMac + ".json");
    }

    /// <summary>
    /// The canonical form is 12 uppercase hex digits with no separators; on failure canonicalMac is
    /// left empty.
    /// </summary>
    public static bool TryNormalizeMacAddress(string? value, out string canonicalMac)
    {
        canonicalMac = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var characters = new char[12];
        var count = 0;
        var compact = value.Trim();
        // Hex digits are collected; '-', '.', ':' and whitespace are skipped wherever they appear;
        // any other character, or a 13th hex digit, fails at once.
        for (var index = 0; index < compact.Length; index++)
        {
            var character = compact[index];
            if (Uri.IsHexDigit(character))
            {
                if (count >= characters.Length)
                    return false;
                characters[count++] = char.ToUpperInvariant(character);
                continue;
            }
            if (character is '-' or '.' or ':')
                continue;
            if (!char.IsWhiteSpace(character))
                return false;
        }
        // Fewer than 12 hex digits also fail.
        if (count != characters.Length)
            return false;
        var normalized = new string(characters);
        // Rejects all zeros, the all-F broadcast address and any address with the low bit of the
        // first octet set. Example: "01005E000001" starts with 0x01, so it is rejected;
        // "AABBCCDDEEFF" starts with 0xAA, low bit clear, so it is accepted.
        if (normalized.All(character => character == '0') ||
            normalized.All(character => character == 'F') ||
            (Convert.ToByte(normalized[..2], 16) & 0x01) != 0)
        {
            return false;
        }
        canonicalMac = normalized;
        return true;
    }

    /// <summary>
    /// Walks upward to find the directory that contains current.json; any exception from the path
    /// or the file system ends the search with false.
    /// </summary>
    public static bool TryFindPayloadRoot(string? startDirectory, out string payloadRoot)
    {
        payloadRoot = string.Empty;
        if (string.IsNullOrWhiteSpace(startDirectory))
            return false;
        try
        {
            var current = new DirectoryInfo(startDirectory);
            // Depth 0 is the start directory itself.
            for (var depth = 0; current != null && depth <= MaxRootProbeDepth; depth++, current = current.Parent)
            {
                if (File.Exists(Path.Combine(current.FullName, PointerFileName)))
                {
                    payloadRoot = current.FullName;
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Reads only the primary pointer and never falls back to the backup.
    /// </summary>
    public static bool TryReadPointer(string payloadRoot, out ShellPayloadPointer? pointer, out string failureReason)
    {
        return TryReadPointerFile(GetPointerPath(payloadRoot), out pointer, out failureReason);
    }

    public static bool TryReadBackupPointer(string payloadRoot, out ShellPayloadPointer? pointer, out string failureReason)
    {
        return TryReadPointerFile(GetPointerBackupPath(payloadRoot), out pointer, out failureReason);
    }

    /// <summary>
    /// Requires the mutation lock. Both files are read independently, and the state reports each
    /// one's pointer or failure reason.
    /// </summary>
    public static ShellPayloadPointerState ReadPointerState(string payloadRoot, ShellPayloadMutationLock mutationLock)
    {
        EnsureMutationLock(payloadRoot, mutationLock);
        var primary = TryReadPointer(payloadRoot, out var primaryPointer, out var primaryFailure);
        var backup = TryReadBackupPointer(payloadRoot, out var backupPointer, out var backupFailure);
        // The primary wins when both are valid; the backup is chosen only when the primary is
        // unreadable, and only to seed the lineage marker.
        var selected = primary ? primaryPointer : backup ? backupPointer : null;
        var lineageInitialized = PointerLineageMarkerExists(payloadRoot);

        // The first time any valid pointer is seen, the lineage marker is written from it, so
        // LineageInitialized is then true whenever either pointer was readable.
        if (selected != null && !lineageInitialized)
        {
            EnsurePointerLineageMarker(payloadRoot, selected);
            lineageInitialized = true;
        }

        return new ShellPayloadPointerState
        {
            PrimaryPointer = primary ? primaryPointer : null,
            PrimaryFailureReason = primary ? string.Empty : primaryFailure,
            BackupPointer = backup ? backupPointer : null,
            BackupFailureReason = backup ? string.Empty : backupFailure,
            LineageInitialized = lineageInitialized
        };
    }

    /// <summary>
    /// Resolution always starts from the primary pointer; failing to read it is the only case that
    /// returns false.
    /// </summary>
    public static bool TryResolvePointerForMac(string payloadRoot, string? macAddress,
        out ShellPayloadPointer? pointer, out bool overrideApplied, out string failureReason)
    {
        overrideApplied = false;
        if (!TryReadPointer(payloadRoot, out pointer, out failureReason) || pointer == null)
            return false;
        // With no MAC, the default pointer is returned with an empty reason.
        if (string.IsNullOrWhiteSpace(macAddress))
        {
            failureReason = string.Empty;
            return true;
        }
        // An invalid MAC, or an unreadable or invalid override, still returns true with the
        // default pointer; failureReason then says why the override was ignored. A missing
        // override file is normal and clears the reason.
        if (!TryNormalizeMacAddress(macAddress, out var canonicalMac))
        {
            failureReason = "override_identity_invalid";
            return true;
        }
        if (!TryReadOverride(payloadRoot, canonicalMac, out var workstationOverride, out var overrideReason))
        {
            failureReason = string.Equals(overrideReason, "override_missing", StringComparison.Ordinal)
                ? string.Empty
                : overrideReason;
            return true;
        }
        // Inherit mode keeps the default pointer.
        if (workstationOverride == null || string.Equals(workstationOverride.Mode, OverrideModeInherit, StringComparison.OrdinalIgnoreCase))
        {
            failureReason = string.Empty;
            return true;
        }
        // A pinned override replaces the whole pointer with the override's own target fields;
        // nothing from the default pointer is kept.
        pointer = new ShellPayloadPointer
        {
            SchemaVersion = workstationOverride.SchemaVersion,
            Generation = workstationOverride.Generation,
            OperationId = workstationOverride.OperationId,
            ReleaseId = workstationOverride.ReleaseId,
            Version = workstationOverride.Version,
            Path = workstationOverride.Path,
            RequiredRuntimeHostApi = workstationOverride.RequiredRuntimeHostApi,
            UpdatedAtUtc = workstationOverride.UpdatedAtUtc,
            PreviousReleaseId = workstationOverride.PreviousReleaseId,
            PreviousVersion = workstationOverride.PreviousVersion,
            PreviousPath = workstationOverride.PreviousPath
        };
        overrideApplied = true;
        failureReason = string.Empty;
        return true;
    }

    public static bool TryReadOverride(string payloadRoot, string macAddress,
        out ShellPayloadOverride? workstationOverride, out string failureReason)
    {
        workstationOverride = null;
        // The address is normalized again, so callers may pass any spelling that
        // TryNormalizeMacAddress accepts.
        if (!TryNormalizeMacAddress(macAddress, out var canonicalMac))
        {
            failureReason = "override_identity_invalid";
            return false;
        }
        // Read failures pass through as "override_missing", "override_invalid" or
        // "override_read_failed".
        if (!TryReadJsonFile(GetOverridePath(payloadRoot, canonicalMac), "override",
                out workstationOverride, out failureReason) || workstationOverride == null)
        {
            return false;
        }
        // The stored Identity must be "mac:" plus the canonical address, so a file stored under
        // another MAC's name is rejected.
        if (!IsValidOverride(workstationOverride, canonicalMac))
        {
            workstationOverride = null;
            failureReason = "override_invalid";
            return false;
        }
        failureReason = string.Empty;
        return true;
    }

    public static bool TryReadReleaseDescriptor(string payloadRoot, string version,
        out ShellPayloadReleaseDescriptor? descriptor, out string failureReason)
    {
        descriptor = null;
        // The version is checked first because GetReleaseDescriptorPath throws on an unsafe
        // version.
        if (!IsSafeVersion(version))
        {
            failureReason = "release_descriptor_invalid";
            return false;
        }
        if (!TryReadJsonFile(GetReleaseDescriptorPath(payloadRoot, version), "release_descriptor",
                out descriptor, out failureReason) || descriptor == null)
        {
            return false;
        }
        // The descriptor's own Version must match the version its file was looked up by, ignoring
        // case.
        if (!IsValidReleaseDescriptor(descriptor) ||
            !string.Equals(descriptor.Version, version, StringComparison.OrdinalIgnoreCase))
        {
            descriptor = null;
            failureReason = "release_descriptor_invalid";
            return false;
        }
        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Uses the primary pointer only; no override or backup is consulted. executableNames are tried
    /// in order, and the first existing file wins.
    /// </summary>
    public static bool TryResolveShellExecutable(string payloadRoot, string[] executableNames, out string shellPath, out string failureReason)
    {
        shellPath = string.Empty;
        if (!TryReadPointer(payloadRoot, out var pointer, out failureReason) || pointer == null)
            return false;
        // Path passed IsSafeAppDirectoryName during validation, so it names a single directory
        // directly under the root.
        var appDirectory = Path.Combine(payloadRoot, pointer.Path);
        if (!Directory.Exists(appDirectory))
        {
            failureReason = "app_dir_missing";
            return false;
        }
        foreach (var executableName in executableNames)
        {
            var candidate = Path.Combine(appDirectory, executableName);
            if (File.Exists(candidate))
            {
                shellPath = candidate;
                failureReason = string.Empty;
                return true;
            }
        }
        failureReason = "shell_exe_missing";
        return false;
    }

    /// <summary>
    /// Opens the lock file with FileShare.None, so while the returned object is alive a second
    /// AcquireMutationLock on the same root fails with an IOException instead of waiting. Dispose
    /// the result to release it.
    /// </summary>
    public static ShellPayloadMutationLock AcquireMutationLock(string payloadRoot)
    {
        var fullPayloadRoot = Path.GetFullPath(payloadRoot);
        Directory.CreateDirectory(GetCatalogDirectoryPath(fullPayloadRoot));
        var stream = new FileStream(
            GetMutationLockPath(fullPayloadRoot),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        return new ShellPayloadMutationLock(fullPayloadRoot, stream);
    }

    /// <summary>
    /// Runs the file operations the writers rely on inside a throwaway directory under the root: an
    /// exclusive open, File.Replace with a backup and a directory rename. Any failure is wrapped in
    /// ShellPayloadStorageCapabilityException.
    /// </summary>
    public static void VerifyStorageCapabilities(string payloadRoot)
    {
        var root = Path.GetFullPath(payloadRoot);
        var probe = Path.Combine(root, ".storage-probe-" + Guid.NewGuid().ToString("N"));
        var renamedProbe = probe + ".renamed";
        try
        {
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(probe);

            var lockPath = Path.Combine(probe, "exclusive.lock");
            using (var exclusive = new FileStream(lockPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                exclusive.WriteByte(0x41);
                exclusive.Flush(flushToDisk: true);
                // Opening a second handle must fail; if it succeeds, the sentinel exception is
                // thrown. The filter swallows only other IOExceptions, such as the expected
                // sharing violation, so the sentinel reaches the outer catch.
                try
                {
                    using var competing = new FileStream(
                        lockPath,
                        FileMode.Open,
                        FileAccess.ReadWrite,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    throw new IOException("exclusive_lock_not_enforced");
                }
                catch (IOException error) when (!string.Equals(error.Message, "exclusive_lock_not_enforced", StringComparison.Ordinal))
                {
                }
            }

            // Mirrors the real pointer update: after the replace, current must hold "new" and the
            // backup must hold "old".
            var current = Path.Combine(probe, PointerFileName);
            var temp = Path.Combine(probe, PointerFileName + ".tmp");
            var backup = Path.Combine(probe, PointerBackupFileName);
            WriteProbeFile(current, "old");
            WriteProbeFile(temp, "new");
            File.Replace(temp, current, backup, ignoreMetadataErrors: true);
            if (!string.Equals(File.ReadAllText(current), "new", StringComparison.Ordinal) ||
                !string.Equals(File.ReadAllText(backup), "old", StringComparison.Ordinal))
            {
                throw new IOException("atomic_replace_verification_failed");
            }

            // A failed rename is reported like the other probes.
            Directory.Move(probe, renamedProbe);
        }
        catch (Exception error)
        {
            throw new ShellPayloadStorageCapabilityException(root, error);
        }
        finally
        {
            // Both names are tried because the probe may or may not have been renamed; cleanup
            // errors are ignored.
            TryDeleteProbeDirectory(probe);
            TryDeleteProbeDirectory(renamedProbe);
        }
    }

    /// <summary>
    /// Takes the lock and releases it around this one write; it fails if another holder has the
    /// lock.
    /// </summary>
    public static void WritePointer(string payloadRoot, ShellPayloadPointer pointer)
    {
        using var mutationLock = AcquireMutationLock(payloadRoot);
        WritePointer(payloadRoot, pointer, mutationLock);
    }

    public static void WritePointer(string payloadRoot, ShellPayloadPointer pointer, ShellPayloadMutationLock mutationLock)
    {
        EnsureMutationLock(payloadRoot, mutationLock);
        if (!IsValidPointer(pointer))
            throw new ArgumentException("Pointer must carry a valid version, generation, and plain app directory name.", nameof(pointer));
        // Reading the state also creates the lineage marker if it is missing.
        var state = ReadPointerState(payloadRoot, mutationLock);
        if (state.PrimaryPointer == null)
        {
            // With the primary unreadable, only a root whose state reports IsUninitialized may be
            // written here; otherwise the primary has to go through WriteRepairedPointer.
            if (!state.IsUninitialized)
            {
                throw new InvalidOperationException(
                    "Default pointer has no writable primary: " +
                    $"primary={state.PrimaryFailureReason}, backup={state.BackupFailureReason}, lineageInitialized={state.LineageInitialized}.");
            }

            // First-write order is backup, lineage marker, then primary, and none of them replaces
            // an existing file. If this stops after the backup, a later ReadPointerState finds a
            // readable backup and seeds the lineage marker from it.
            WriteJsonAtomically(GetPointerBackupPath(payloadRoot), pointer, pointer.OperationId, replaceExisting: false, backupPath: null);
            EnsurePointerLineageMarker(payloadRoot, pointer);
            WriteJsonAtomically(GetPointerPath(payloadRoot), pointer, pointer.OperationId, replaceExisting: false, backupPath: null);
            return;
        }
        // Normal update: File.Replace moves the current primary into current.json.bak, so after
        // each such write the backup holds the previous primary.
        WriteJsonAtomically(
            GetPointerPath(payloadRoot),
            pointer,
            pointer.OperationId,
            replaceExisting: true,
            backupPath: GetPointerBackupPath(payloadRoot));
    }

    /// <summary>
    /// Rewrites only the primary and leaves the backup as it was; a missing current.json is created
    /// by a move, and an existing unreadable one is replaced.
    /// </summary>
    public static void WriteRepairedPointer(string payloadRoot, ShellPayloadPointer pointer, ShellPayloadMutationLock mutationLock)
    {
        EnsureMutationLock(payloadRoot, mutationLock);
        if (!IsValidPointer(pointer))
            throw new ArgumentException("Pointer must carry a valid version, generation, and plain app directory name.", nameof(pointer));
        var state = ReadPointerState(payloadRoot, mutationLock);
        if (state.PrimaryPointer != null || state.BackupPointer == null)
        {
            throw new InvalidOperationException(
                "Pointer repair requires an unreadable primary and valid backup: " +
                $"primary={state.PrimaryFailureReason}, backup={state.BackupFailureReason}.");
        }
        WriteJsonAtomically(
            GetPointerPath(payloadRoot),
            pointer,
            pointer.OperationId,
            replaceExisting: true,
            backupPath: null);
    }

    /// <summary>
    /// Overrides may be overwritten freely and keep no backup.
    /// </summary>
    public static void WriteOverride(string payloadRoot, string macAddress,
        ShellPayloadOverride workstationOverride, ShellPayloadMutationLock mutationLock)
    {
        EnsureMutationLock(payloadRoot, mutationLock);
        if (!TryNormalizeMacAddress(macAddress, out var canonicalMac) ||
            !IsValidOverride(workstationOverride, canonicalMac))
        {
            throw new ArgumentException("Override identity, mode, generation, or release target is invalid.",
                nameof(workstationOverride));
        }
        WriteJsonAtomically(GetOverridePath(payloadRoot, canonicalMac), workstationOverride,
            workstationOverride.OperationId, replaceExisting: true, backupPath: null);
    }

    /// <summary>
    /// Descriptors are immutable: publishing a version that already has a file throws an
    /// IOException.
    /// </summary>
    public static void PublishReleaseDescriptor(string payloadRoot,
        ShellPayloadReleaseDescriptor descriptor, ShellPayloadMutationLock mutationLock)
    {
        EnsureMutationLock(payloadRoot, mutationLock);
        if (!IsValidReleaseDescriptor(descriptor))
            throw new ArgumentException("Release descriptor is incomplete or invalid.", nameof(descriptor));
        WriteJsonAtomically(GetReleaseDescriptorPath(payloadRoot, descriptor.Version), descriptor,
            descriptor.OperationId, replaceExisting: false, backupPath: null);
    }

    public static bool IsSafeVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Version.TryParse(value, out var parsed))
            return false;
        return parsed.Major >= 0 && parsed.Minor >= 0 && parsed.Build >= 0 && parsed.Revision >= -1 &&
               string.Equals(parsed.ToString(), value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts a single path segment: no separators, not "." or "..", and no character the platform
    /// forbids in file names.
    /// </summary>
    public static bool IsSafeAppDirectoryName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        if (value.IndexOfAny(['/', '\\']) >= 0 || value == "." || value == "..")
            return false;
        return value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    /// <summary>
    /// Invalid content reports "pointer_invalid"; missing or unreadable files keep the reason from
    /// TryReadJsonFile.
    /// </summary>
    private static bool TryReadPointerFile(string pointerPath, out ShellPayloadPointer? pointer, out string failureReason)
    {
        if (!TryReadJsonFile(pointerPath, "pointer", out pointer, out failureReason) || pointer == null)
            return false;
        if (!IsValidPointer(pointer))
        {
            pointer = null;
            failureReason = "pointer_invalid";
            return false;
        }
        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Reasons are the prefix plus "_missing", "_invalid" or "_read_failed". A missing file, a JSON
    /// null and malformed JSON return at once; only other exceptions, such as a file held open by a
    /// writer, are retried.
    /// </summary>
    private static bool TryReadJsonFile<T>(string path, string reasonPrefix,
        out T? value, out string failureReason) where T : class
    {
        value = null;
        failureReason = reasonPrefix + "_missing";
        for (var attempt = 1; attempt <= PointerReadAttempts; attempt++)
        {
            try
            {
                if (!File.Exists(path))
                {
                    failureReason = reasonPrefix + "_missing";
                    return false;
                }

                value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), SerializerOptions);
                if (value == null)
                {
                    failureReason = reasonPrefix + "_invalid";
                    return false;
                }

                failureReason = string.Empty;
                return true;
            }
            catch (JsonException)
            {
                failureReason = reasonPrefix + "_invalid";
                return false;
            }
            catch (Exception)
            {
                failureReason = reasonPrefix + "_read_failed";
                if (attempt < PointerReadAttempts)
                    Thread.Sleep(PointerReadRetryDelay);
            }
        }
        // Reached only after every attempt threw, leaving the "_read_failed" reason.
        return false;
    }

    /// <summary>
    /// Schema 1 pointers need only the common checks. Schema 2 also needs a generation and host API
    /// of at least 1, operation and release ids, a canonical version and Path equal to "app-" plus
    /// that version, for example Version "3.0.1" with Path "app-3.0.1".
    /// </summary>
    private static bool IsValidPointer(ShellPayloadPointer pointer)
    {
        if (!IsSupportedRoutingSchema(pointer.SchemaVersion) || pointer.Generation < 0 ||
            pointer.RequiredRuntimeHostApi < 0 || string.IsNullOrWhiteSpace(pointer.Version) ||
            !IsSafeAppDirectoryName(pointer.Path) ||
            (!string.IsNullOrWhiteSpace(pointer.PreviousPath) && !IsSafeAppDirectoryName(pointer.PreviousPath)))
        {
            return false;
        }
        if (pointer.SchemaVersion == 1)
            return true;
        return pointer.Generation >= 1 &&
               pointer.RequiredRuntimeHostApi >= 1 &&
               !string.IsNullOrWhiteSpace(pointer.OperationId) &&
               !string.IsNullOrWhiteSpace(pointer.ReleaseId) &&
               IsSafeVersion(pointer.Version) &&
               string.Equals(pointer.Path, GetAppDirectoryName(pointer.Version), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsValidOverride(ShellPayloadOverride workstationOverride, string canonicalMac)
    {
        if (!IsSupportedRoutingSchema(workstationOverride.SchemaVersion) ||
            workstationOverride.Generation < 0 ||
            workstationOverride.RequiredRuntimeHostApi < 0 ||
            string.IsNullOrWhiteSpace(workstationOverride.OperationId) ||
            !string.Equals(workstationOverride.Identity, "mac:" + canonicalMac, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(workstationOverride.PreviousPath) &&
             !IsSafeAppDirectoryName(workstationOverride.PreviousPath)))
        {
            return false;
        }
        // Schema 2 overrides need a generation of at least 1.
        if (workstationOverride.SchemaVersion == 2 && workstationOverride.Generation < 1)
            return false;
        // A schema 2 inherit override must carry no target: host API 0 and an empty release id,
        // version and path.
        if (string.Equals(workstationOverride.Mode, OverrideModeInherit, StringComparison.OrdinalIgnoreCase))
        {
            return workstationOverride.SchemaVersion == 1 ||
                (workstationOverride.RequiredRuntimeHostApi == 0 &&
                 string.IsNullOrWhiteSpace(workstationOverride.ReleaseId) &&
                 string.IsNullOrWhiteSpace(workstationOverride.Version) &&
                 string.IsNullOrWhiteSpace(workstationOverride.Path));
        }
        // A pin needs a full target, and for schema 2 a host API of at least 1. Any other mode
        // string fails.
        if (string.Equals(workstationOverride.Mode, OverrideModePin, StringComparison.OrdinalIgnoreCase) &&
            (workstationOverride.SchemaVersion == 1 || workstationOverride.RequiredRuntimeHostApi >= 1) &&
            !string.IsNullOrWhiteSpace(workstationOverride.ReleaseId) &&
            IsSafeVersion(workstationOverride.Version) &&
            IsSafeAppDirectoryName(workstationOverride.Path))
        {
            return string.Equals(workstationOverride.Path, GetAppDirectoryName(workstationOverride.Version),
                StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private static bool IsSupportedRoutingSchema(int schemaVersion)
    {
        return schemaVersion is >= MinimumRoutingSchemaVersion and <= CurrentRoutingSchemaVersion;
    }

    /// <summary>
    /// Only schema 1 exists for descriptors; each API level must fall in its range, and all three
    /// hashes must be SHA-256 hex.
    /// </summary>
    private static bool IsValidReleaseDescriptor(ShellPayloadReleaseDescriptor descriptor)
    {
        return descriptor.SchemaVersion == 1 &&
               !string.IsNullOrWhiteSpace(descriptor.ReleaseId) &&
               !string.IsNullOrWhiteSpace(descriptor.OperationId) &&
               IsSafeVersion(descriptor.Version) &&
               string.Equals(descriptor.Path, GetAppDirectoryName(descriptor.Version), StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(descriptor.ShellVersion) &&
               !string.IsNullOrWhiteSpace(descriptor.GuardianVersion) &&
               descriptor.RequiredRuntimeHostApi is >= 1 and <= CurrentRuntimeHostApiVersion &&
               descriptor.GuardianReadinessApi is >= 0 and <= CurrentGuardianReadinessApiVersion &&
               descriptor.AccessClientApi is >= 0 and <= CurrentAccessClientApiVersion &&
               IsSha256(descriptor.PackageSha256) &&
               IsSha256(descriptor.InstallManifestSha256) &&
               IsSha256(descriptor.IntegrityManifestSha256);
    }

    /// <summary>
    /// 64 hex characters in either case; null fails.
    /// </summary>
    private static bool IsSha256(string? value)
    {
        return value is { Length: 64 } && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// The lock must still be live and taken for the same root after full-path normalization.
    /// </summary>
    private static void EnsureMutationLock(string payloadRoot, ShellPayloadMutationLock? mutationLock)
    {
        if (mutationLock == null || !mutationLock.IsHeldFor(payloadRoot))
        {
            throw new InvalidOperationException(
                "An exclusive mutation lock for this payload root is required.");
        }
    }

    /// <summary>
    /// A directory with the marker's name also counts as present, so EnsurePointerLineageMarker
    /// then writes nothing.
    /// </summary>
    private static bool PointerLineageMarkerExists(string payloadRoot)
    {
        var markerPath = GetPointerLineagePath(payloadRoot);
        return File.Exists(markerPath) || Directory.Exists(markerPath);
    }

    /// <summary>
    /// Written once and never replaced; it records the first pointer observed.
    /// </summary>
    private static void EnsurePointerLineageMarker(string payloadRoot, ShellPayloadPointer pointer)
    {
        if (PointerLineageMarkerExists(payloadRoot))
            return;
        WriteJsonAtomically(
            GetPointerLineagePath(payloadRoot),
            new ShellPayloadPointerLineageMarker
            {
                OperationId = pointer.OperationId,
                FirstObservedGeneration = pointer.Generation,
                FirstObservedReleaseId = pointer.ReleaseId,
                InitializedAtUtc = DateTime.UtcNow
            },
            pointer.OperationId,
            replaceExisting: false,
            backupPath: null);
    }

    /// <summary>
    /// Writes a uniquely named temp file beside the destination and flushes it to disk, then swaps
    /// it in with File.Replace or File.Move, so the destination is never written piecemeal.
    /// </summary>
    private static void WriteJsonAtomically<T>(
        string destinationPath,
        T value,
        string operationId,
        bool replaceExisting,
        string? backupPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        var operationToken = GetOperationFileToken(operationId);
        // Example: operation "op:42/a" gives "current.json.tmp.op42a." followed by a GUID, which
        // keeps concurrent temp files apart.
        var temporaryPath = destinationPath + ".tmp." + operationToken + "." + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, SerializerOptions);
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(destinationPath))
            {
                // Immutable targets throw here, and the finally block then removes the temp file.
                if (!replaceExisting)
                    throw new IOException("Immutable file already exists: " + destinationPath);
                // When backupPath is null, the old file is replaced without being kept.
                File.Replace(temporaryPath, destinationPath, backupPath, ignoreMetadataErrors: true);
                return;
            }
            File.Move(temporaryPath, destinationPath);
        }
        finally
        {
            // After a successful replace or move the temp file is gone, so this only cleans up
            // after a failure; its own errors are ignored so the original exception is not masked.
            try
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_', up to 48 characters; an empty result falls back to
    /// "operation".
    /// </summary>
    private static string GetOperationFileToken(string operationId)
    {
        if (string.IsNullOrWhiteSpace(operationId))
            return "operation";
        var token = new string(operationId.Where(character => char.IsLetterOrDigit(character) || character is '-' or '_')
            .Take(48).ToArray());
        return token.Length == 0 ? "operation" : token;
    }

    /// <summary>
    /// Writes UTF-8 without a byte-order mark, so the read-back comparison sees exactly the text
    /// written.
    /// </summary>
    private static void WriteProbeFile(string path, string value)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), -1, leaveOpen: true);
        writer.Write(value);
        writer.Flush();
        stream.Flush(flushToDisk: true);
    }

    private static void TryDeleteProbeDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Holds the exclusive handle on one root's lock file; the mutating methods accept it only while
/// IsHeldFor is true.
/// </summary>
public sealed class ShellPayloadMutationLock : IDisposable
{
    private FileStream? _stream;
    private readonly string _payloadRoot;

    internal ShellPayloadMutationLock(string payloadRoot, FileStream stream)
    {
        _payloadRoot = Path.GetFullPath(payloadRoot);
        _stream = stream;
    }

    /// <summary>
    /// Trailing separators are trimmed and case is ignored on Windows, so "C:\Payload\" and
    /// "c:\payload" match. After Dispose this returns false.
    /// </summary>
    internal bool IsHeldFor(string payloadRoot)
    {
        return _stream != null && string.Equals(
            _payloadRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(payloadRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    public void Dispose()
    {
        // The exchange makes Dispose idempotent: only the first call gets the stream to close.
        System.Threading.Interlocked.Exchange(ref _stream, null)?.Dispose();
    }
}

/// <summary>
/// Thrown by VerifyStorageCapabilities with the failing operation's exception as the inner
/// exception.
/// </summary>
public sealed class ShellPayloadStorageCapabilityException : IOException
{
    public ShellPayloadStorageCapabilityException(string payloadRoot, Exception innerException)
        : base("Shared payload storage does not support safe atomic publication: " + payloadRoot, innerException)
    {
        PayloadRoot = payloadRoot;
    }

    public string PayloadRoot { get; }
}
