/*
 * Manages a shared shell payload directory on a fixed local volume. The root comes from an options
 * override or from the shell install manifest. StageRelease extracts a zip package within size
 * limits, checks executable versions and SHA-256 integrity records, and moves the verified tree
 * into an app directory with a release descriptor. Promote, rollback, repair and per-MAC override
 * calls take the layout mutation lock, re-read the pointer state, re-validate the target release
 * and then write a generation-numbered pointer or override. BuildRoutingSnapshot reports this
 * state without changing it, and CleanupOldVersions retires unprotected app directories once the
 * retention window in the adoption state has passed.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Nexus.Shared.DTOs;
using Nexus.Shared.Updates;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The only state the instance holds is configuration, resolved paths and the serializer options.
/// File-level mutations are serialized through the lock returned by
/// ShellSharedPayloadLayout.AcquireMutationLock. The in-process _adoptionSync lock guards only the
/// adoption state file.
/// </summary>
public sealed class ShellSharedPayloadManager
{
    private const string ShellExeName = "BrisanexShell.exe";
    private const string SetupExeName = "BRISANEX.PlatformHost.exe";
    private const string GuardianExeName = "Nexus.Shell.Guardian.exe";
    private const string AdoptionStateFileName = "sharedpayload.adoption.json";
    /// <summary>
    /// The extract root counts as depth 0. Directories at depth 3 are checked for the target file
    /// but are not expanded further, so a payload nested four levels deep is not found.
    /// </summary>
    private const int PayloadSearchMaxDepth = 3;
    private const string LegacyShellRuntime = "legacy-wpf";
    private const string NativeAsxosRuntime = "asxos-native";
    /// <summary>
    /// ValidatePackageShellRuntimeContract rejects any other declared contract version, including a
    /// missing one once WebView2 fields are present.
    /// </summary>
    private const int ManagedRuntimeContractVersion = 1;
    private const string ManagedWebView2ExecutableName = "msedgewebview2.exe";
    /// <summary>
    /// Compared ordinally against the descriptor's SignaturePolicy, so the package must carry this
    /// exact text, case included.
    /// </summary>
    private const string ManagedWebView2SignaturePolicy = "authenticode-all-code;core-microsoft";
    private const string AllRestrictedApplicationPackagesSid = "S-1-15-2-2";
    private const string AllApplicationPackagesSid = "S-1-15-2-1";
    /// <summary>
    /// These values are compared with the result of GetDriveTypeW. Only DriveTypeFixed passes,
    /// DriveTypeRemote gets its own failure token, and the rest are named by DescribeDriveType.
    /// </summary>
    private const uint DriveTypeUnknown = 0;
    private const uint DriveTypeNoRootDirectory = 1;
    private const uint DriveTypeRemovable = 2;
    internal const uint DriveTypeFixed = 3;
    internal const uint DriveTypeRemote = 4;
    private const uint DriveTypeCdRom = 5;
    private const uint DriveTypeRamDisk = 6;
    /// <summary>
    /// Archive limits checked by ValidateShellArchiveResourceLimits before any entry is written.
    /// The reserve is added to twice the expanded size, because staging holds both the extracted
    /// tree and its copy in the app directory.
    /// </summary>
    internal const long MaximumShellPackageBytes = 1_000_000_000L;
    internal const long MaximumShellArchiveExpandedBytes = 2L * 1024L * 1024L * 1024L;
    internal const long MaximumShellArchiveEntryBytes = 1024L * 1024L * 1024L;
    internal const int MaximumShellArchiveEntries = 20000;
    internal const long ShellArchiveExtractionReserveBytes = 512L * 1024L * 1024L;

    private readonly GatewayOptions _options;
    private readonly string _dataRoot;
    /// <summary>
    /// Adoption state lives beside the update store rather than under the payload root, so it
    /// survives payload root changes and is not touched by cleanup.
    /// </summary>
    private readonly string _adoptionStatePath;
    private readonly ILogger<ShellSharedPayloadManager> _logger;
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property binding, matching how the install
    /// manifest and adoption state are read and written here.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Serializes LoadAdoptionState and SaveAdoptionState within this process only. Payload
    /// mutations rely on the layout mutation lock instead.
    /// </summary>
    private readonly object _adoptionSync = new();

    /// <summary>
    /// Passed as a delegate into TryValidateWindowsFixedLocalPayloadPath and reached only after
    /// OperatingSystem.IsWindows() is true.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    [return: MarshalAs(UnmanagedType.U4)]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern uint GetDriveTypeW(string lpRootPathName);

    public ShellSharedPayloadManager(
        GatewayStoragePaths paths,
        GatewayUpdateStore updateStore,
        ILogger<ShellSharedPayloadManager> logger,
        IOptions<GatewayOptions> options)
    {
        _options = options.Value;
        _dataRoot = paths.DataRoot;
        // The adoption state file path is fixed here once, from the update store's root.
        _adoptionStatePath = Path.Combine(
            updateStore.UpdatesRoot,
            AdoptionStateFileName);
        _logger = logger;
    }

    /// <summary>Reads shell-install.json if present; returns null otherwise.</summary>
    public ShellInstallManifest? ReadInstallManifest()
    {
        var manifestPath = Path.Combine(_dataRoot, "shell-install.json");
        // Any I/O or JSON failure is logged and mapped to null. TryResolvePayloadRoot then reports
        // a corrupt manifest with the same token as a missing one.
        try
        {
            if (!File.Exists(manifestPath)) return null;
            var text = File.ReadAllText(manifestPath);
            // A JSON document whose value is null also deserializes to null and follows the
            // missing-manifest path.
            return JsonSerializer.Deserialize<ShellInstallManifest>(text, _json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read shell install manifest.");
            return null;
        }
    }

    /// <summary>
    /// Resolution order: a non-blank options override is validated on its own and the install
    /// manifest is never consulted. Otherwise the manifest must exist and declare the
    /// shared-client-disk mode. The failure reasons are short tokens that BuildRoutingSnapshot
    /// copies into its UNREGISTERED state.
    /// </summary>
    public bool TryResolvePayloadRoot(out string? payloadRoot, out string? failureReason)
    {
        // On every failure path the out root is left as an empty string rather than null.
        payloadRoot = string.Empty;
        var overrideRoot = _options.ShellSharedPayloadRoot;
        if (!string.IsNullOrWhiteSpace(overrideRoot))
        {
            return ValidatePayloadRoot(
                overrideRoot.Trim(),
                "options_override",
                out payloadRoot,
                out failureReason);
        }

        var manifest = ReadInstallManifest();
        if (manifest is null)
        {
            failureReason = "shell_install_manifest_missing";
            return false;
        }

        if (!string.Equals(
                manifest.InstallMode,
                "shared-client-disk",
                StringComparison.OrdinalIgnoreCase))
        {
            // The mode is echoed into the reason, for example install_mode_not_shared:local, or
            // install_mode_not_shared: when the manifest has no mode.
            failureReason = $"install_mode_not_shared:{manifest.InstallMode}";
            return false;
        }

        return ValidatePayloadRoot(
            manifest.PayloadRoot,
            "install_manifest",
            out payloadRoot,
            out failureReason);
    }

    /// <summary>
    /// Normalizes the candidate, then requires the directory to exist and to carry at least one of
    /// the pointer file or its backup. The source label appears only in the unmarked reason, for
    /// example payload_root_unmarked:options_override. A root marked only by a backup passes here
    /// and later shows as REPAIR_REQUIRED or BROKEN.
    /// </summary>
    private bool ValidatePayloadRoot(
        string? candidate,
        string source,
        out string? payloadRoot,
        out string? failureReason)
    {
        payloadRoot = string.Empty;
        if (!TryNormalizePayloadRoot(candidate, out var normalized, out failureReason)) return false;
        if (!Directory.Exists(normalized))
        {
            failureReason = "payload_root_missing";
            return false;
        }

        if (!File.Exists(ShellSharedPayloadLayout.GetPointerPath(normalized))
            && !File.Exists(ShellSharedPayloadLayout.GetPointerBackupPath(normalized)))
        {
            failureReason = $"payload_root_unmarked:{source}";
            return false;
        }

        payloadRoot = normalized;
        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// On Windows the drive check runs on the raw candidate before GetFullPath, so relative,
    /// drive-relative and UNC inputs are rejected. On other platforms only GetFullPath applies, and
    /// it resolves a relative input against the current directory.
    /// </summary>
    private static bool TryNormalizePayloadRoot(
        string? candidate,
        out string normalized,
        out string? failureReason)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            failureReason = "payload_root_invalid:empty";
            return false;
        }

        if (OperatingSystem.IsWindows()
            && !TryValidateWindowsFixedLocalPayloadPath(
                candidate,
                GetDriveTypeW,
                out failureReason))
        {
            return false;
        }

        try
        {
            normalized = Path.GetFullPath(candidate);
            failureReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // A path that GetFullPath cannot process is reported by exception type, for example
            // payload_root_invalid:ArgumentException.
            failureReason = $"payload_root_invalid:{ex.GetType().Name}";
            return false;
        }
    }

    /// <summary>
    /// Throwing form of TryNormalizePayloadRoot. Every mutating entry point calls it first, so a
    /// bad root fails before any lock is taken.
    /// </summary>
    private static string RequireFixedLocalPayloadRoot(string candidate)
    {
        if (TryNormalizePayloadRoot(candidate, out var normalized, out var failureReason)) return normalized;
        throw new InvalidOperationException(
            "Shared shell payload root must be an absolute path on a local fixed volume: "
            + failureReason);
    }

    /// <summary>
    /// Validates the literal drive letter of an absolute path and accepts it
    /// only when Windows reports that drive as a fixed local volume.
    /// </summary>
    internal static bool TryValidateWindowsFixedLocalPayloadPath(
        string candidate,
        Func<string, uint> getDriveType,
        out string? failureReason)
    {
        ArgumentNullException.ThrowIfNull(getDriveType);
        // Only a drive letter, a colon and a separator are accepted. "C:\payload" and "d:/payload"
        // pass, while "C:", "C:payload" and "\\server\share" fail with
        // payload_root_not_absolute_local_drive.
        if (string.IsNullOrWhiteSpace(candidate)
            || candidate.Length < 3
            || !char.IsAsciiLetter(candidate[0])
            || candidate[1] != ':'
            || (candidate[2] != '\\' && candidate[2] != '/'))
        {
            failureReason = "payload_root_not_absolute_local_drive";
            return false;
        }

        // Only the drive root is queried, with its letter upper-cased. For "d:/payload" the probe
        // is "D:\".
        var rootPathName = $"{char.ToUpperInvariant(candidate[0])}:\\";
        var driveType = getDriveType(rootPathName);
        // Only the fixed type is accepted. Removable, RAM disk, CD-ROM, unknown and missing roots
        // all fall through to the generic rejection below.
        if (driveType == DriveTypeFixed)
        {
            failureReason = string.Empty;
            return true;
        }

        if (driveType == DriveTypeRemote)
        {
            failureReason = "payload_root_network_volume";
            return false;
        }

        failureReason = $"payload_root_volume_not_fixed:{DescribeDriveType(driveType)}";
        return false;
    }

    /// <summary>
    /// Fixed and remote are handled before this call. Any unlisted value is kept visible, for
    /// example 9 becomes value_9.
    /// </summary>
    private static string DescribeDriveType(uint driveType) => driveType switch
    {
        DriveTypeUnknown => "unknown",
        DriveTypeNoRootDirectory => "no_root",
        DriveTypeRemovable => "removable",
        DriveTypeCdRom => "cdrom",
        DriveTypeRamDisk => "ramdisk",
        _ => $"value_{driveType}"
    };

    /// <summary>
    /// Reads only the primary pointer and discards the failure reason. Unlike BuildRoutingSnapshot
    /// it does not fall back to the backup, and it does not normalize the root.
    /// </summary>
    public bool TryReadPointer(
        string payloadRoot, out ShellPayloadPointer? pointer)
    {
        return ShellSharedPayloadLayout.TryReadPointer(
            payloadRoot,
            out pointer,
            out _);
    }

    /// <summary>
    /// Runs the full READY validation, which hashes every integrity-protected file and may rewrite
    /// WebView2 ACLs, so this check is neither cheap nor read-only.
    /// </summary>
    public bool HasInstalledVersion(string payloadRoot, string version)
        => TryGetReadyRelease(payloadRoot, version, out _, out _);

    /// <summary>
    /// Returns true only when the descriptor is readable and the release passes
    /// ValidateAndRepairReadyRelease. Any exception from that step is turned into release_not_ready
    /// plus the message, and the descriptor is nulled so callers never receive a descriptor for a
    /// failing release.
    /// </summary>
    public bool TryGetReadyRelease(
        string payloadRoot,
        string version,
        out ShellPayloadReleaseDescriptor? descriptor,
        out string? failureReason)
    {
        // The payloadRoot parameter is reused as the out target, so every later call sees the
        // normalized full path.
        if (!TryNormalizePayloadRoot(payloadRoot, out payloadRoot, out failureReason))
        {
            descriptor = null;
            return false;
        }

        if (!ShellSharedPayloadLayout.TryReadReleaseDescriptor(
                payloadRoot,
                version,
                out descriptor,
                out failureReason)
            || descriptor is null)
        {
            return false;
        }

        try
        {
            ValidateAndRepairReadyRelease(payloadRoot, descriptor);
            failureReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            descriptor = null;
            failureReason = "release_not_ready:" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Always returns a snapshot and never throws. The states are UNREGISTERED (root unresolved),
    /// HEALTHY (primary readable), REPAIR_REQUIRED (only the backup is readable), BROKEN (neither
    /// is readable) and ERROR (an exception occurred while reading).
    /// </summary>
    public ShellRoutingSnapshotDto BuildRoutingSnapshot()
    {
        var observedAt = DateTime.UtcNow;
        var snapshot = new ShellRoutingSnapshotDto { ObservedAtUtc = observedAt };
        if (!TryResolvePayloadRoot(out var payloadRoot, out var resolutionFailure))
        {
            snapshot.State = "UNREGISTERED";
            snapshot.FailureReason = resolutionFailure;
            return snapshot;
        }

        try
        {
            var primaryOk = ShellSharedPayloadLayout.TryReadPointer(payloadRoot!, out var primaryPointer, out var primaryFailure);
            var backupOk = ShellSharedPayloadLayout.TryReadBackupPointer(payloadRoot!, out var backupPointer, out var backupFailure);
            // Pointer fields come from the primary when it is readable, otherwise from the backup,
            // so a REPAIR_REQUIRED snapshot still shows what RepairCurrentPointer would restore.
            var effectivePointer = primaryOk ? primaryPointer : (backupOk ? backupPointer : null);
            snapshot.State = primaryOk ? "HEALTHY" : (backupOk ? "REPAIR_REQUIRED" : "BROKEN");
            // With a healthy primary the reason is null. Otherwise both reasons are joined, for
            // example primary=x;backup= when only the backup is readable.
            snapshot.FailureReason = primaryOk
                ? null
                : BuildPointerFailure(primaryFailure, backupFailure);
            snapshot.CurrentGeneration = effectivePointer?.Generation;
            snapshot.CurrentMutationSource = effectivePointer?.MutationSource;
            snapshot.CurrentOperationId = effectivePointer?.OperationId;
            snapshot.CurrentUpdatedAtUtc = effectivePointer?.UpdatedAtUtc;
            snapshot.CurrentReleaseId = effectivePointer?.ReleaseId;
            snapshot.CurrentVersion = effectivePointer?.Version;
            snapshot.PreviousReleaseId = effectivePointer?.PreviousReleaseId;
            snapshot.PreviousVersion = effectivePointer?.PreviousVersion;
            // Always taken from the backup, even when the primary supplied the other fields, so a
            // generation gap between the two files stays visible.
            snapshot.BackupGeneration = backupPointer?.Generation;

            AddReleaseSnapshots(payloadRoot!, snapshot);
            AddOverrideSnapshots(payloadRoot!, snapshot);
            return snapshot;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to build shared payload routing snapshot.");
            snapshot.State = "ERROR";
            snapshot.FailureReason = ex.Message;
            return snapshot;
        }
    }

    /// <summary>
    /// Lists every descriptor file whose name is a safe version and whose content can be read.
    /// Unreadable descriptors are skipped silently, and release health comes from the light
    /// file-existence inspection rather than full hashing.
    /// </summary>
    private void AddReleaseSnapshots(
        string payloadRoot,
        ShellRoutingSnapshotDto snapshot)
    {
        var releasesRoot = ShellSharedPayloadLayout.GetReleasesDirectoryPath(payloadRoot);
        if (!Directory.Exists(releasesRoot)) return;

        foreach (var releasePath in Directory
                     .EnumerateFiles(
                         releasesRoot,
                         "*.json",
                         SearchOption.TopDirectoryOnly)
                     .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            var version = Path.GetFileNameWithoutExtension(releasePath);
            if (!ShellSharedPayloadLayout.IsSafeVersion(version)) continue;

            var readable = ShellSharedPayloadLayout.TryReadReleaseDescriptor(
                payloadRoot,
                version,
                out var descriptor,
                out var descriptorFailure);
            if (!readable || descriptor is null) continue;

            var inspection = InspectReleaseFiles(payloadRoot, descriptor);
            snapshot.InstalledReleases.Add(new ShellRoutingInstalledReleaseDto
            {
                ReleaseId = descriptor.ReleaseId,
                Version = descriptor.Version,
                Path = descriptor.Path,
                Status = inspection.Status,
                FailureReason = inspection.FailureReason,
                RequiredRuntimeHostApi = descriptor.RequiredRuntimeHostApi,
                GuardianReadinessApi = descriptor.GuardianReadinessApi,
                AccessClientApi = descriptor.AccessClientApi,
                PublishedAtUtc = descriptor.PublishedAtUtc
            });
        }

        // Re-sorted newest first by numeric version, with ties broken by release id. For example
        // 2.0.5, 10.0.0 and 2.1.0 list as 10.0.0, 2.1.0, 2.0.5. Unparseable versions sort last as
        // 0.0.
        snapshot.InstalledReleases = snapshot.InstalledReleases
            .OrderByDescending(release => ParseVersionForOrdering(release.Version))
            .ThenBy(release => release.ReleaseId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Checks presence only, never hashes or versions. A missing directory is RETIRED, the first
    /// missing file in the listed order makes it FAILED (for example
    /// required_file_missing:install-integrity.json), and otherwise it is READY.
    /// </summary>
    private static (string Status, string? FailureReason) InspectReleaseFiles(
        string payloadRoot,
        ShellPayloadReleaseDescriptor descriptor)
    {
        var releaseDirectory = Path.Combine(payloadRoot, descriptor.Path);
        if (!Directory.Exists(releaseDirectory))
            return ("RETIRED", "release_directory_missing");

        var required = new[]
        {
            Path.Combine(releaseDirectory, ShellExeName),
            Path.Combine(releaseDirectory, SetupExeName),
            Path.Combine(releaseDirectory, "Guardian", GuardianExeName),
            Path.Combine(releaseDirectory, "install-manifest.json"),
            Path.Combine(releaseDirectory, "install-integrity.json")
        };
        var missing = required.FirstOrDefault(path => !File.Exists(path));
        return missing is null
            ? ("READY", null)
            : ("FAILED", "required_file_missing:" + Path.GetFileName(missing));
    }

    /// <summary>
    /// Lists mac-*.json files whose suffix normalizes as a MAC address. The override is then read
    /// by the normalized address rather than by the enumerated path. Files that fail either step
    /// are left out without a reason.
    /// </summary>
    private static void AddOverrideSnapshots(
        string payloadRoot,
        ShellRoutingSnapshotDto snapshot)
    {
        var overridesRoot = ShellSharedPayloadLayout.GetOverridesDirectoryPath(payloadRoot);
        if (!Directory.Exists(overridesRoot)) return;

        foreach (var path in Directory
                     .EnumerateFiles(
                         overridesRoot,
                         "mac-*.json",
                         SearchOption.TopDirectoryOnly)
                     .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            var fileName = Path.GetFileNameWithoutExtension(path);
            // The glob already guarantees the prefix. The check only guards the slice, and an
            // empty suffix fails normalization.
            var rawMac = fileName.StartsWith("mac-", StringComparison.OrdinalIgnoreCase)
                ? fileName["mac-".Length..]
                : string.Empty;
            if (!ShellSharedPayloadLayout.TryNormalizeMacAddress(rawMac, out var normalizedMac))
            {
                continue;
            }
            if (!ShellSharedPayloadLayout.TryReadOverride(
                    payloadRoot, normalizedMac, out var workstationOverride, out _)
                || workstationOverride is null)
            {
                continue;
            }

            snapshot.Overrides.Add(new ShellRoutingOverrideDto
            {
                MacAddress = normalizedMac,
                WorkstationId = workstationOverride.WorkstationId,
                Mode = workstationOverride.Mode,
                Generation = workstationOverride.Generation,
                MutationSource = workstationOverride.MutationSource,
                OperationId = workstationOverride.OperationId,
                ReleaseId = workstationOverride.ReleaseId,
                Version = workstationOverride.Version,
                UpdatedAtUtc = workstationOverride.UpdatedAtUtc
            });
        }
    }

    /// <summary>
    /// Null parts render as empty text, for example primary=pointer_missing;backup=.
    /// </summary>
    private static string BuildPointerFailure(string? primaryFailure, string? backupFailure)
        => "primary=" + primaryFailure + ";backup=" + backupFailure;

    /// <summary>
    /// Unparseable versions map to 0.0, so descending ordering puts them after every real version.
    /// </summary>
    private static Version ParseVersionForOrdering(string version)
        => Version.TryParse(version, out var parsed) ? parsed : new Version(0, 0);

    /// <summary>
    /// Stages one immutable release under the mutation lock. An existing descriptor is validated
    /// first: a missing directory or a missing required file is tolerated and rebuilt from the
    /// package, while any other failure, such as a hash mismatch, aborts. The package is extracted
    /// into a private work root, checked and copied into an app tree, and compared with any
    /// published descriptor. The verified tree is then moved into place and the descriptor
    /// published only if none existed.
    /// </summary>
    public ShellPayloadReleaseDescriptor StageRelease(
        string payloadRoot,
        string version,
        string operationId,
        string packageZipPath)
    {
        // The payloadRoot parameter is replaced with the normalized full path for every later
        // layout call.
        payloadRoot = RequireFixedLocalPayloadRoot(payloadRoot);
        if (!ShellSharedPayloadLayout.IsSafeVersion(version))
        {
            throw new ArgumentException(
                "Version must be a canonical numeric version.",
                nameof(version));
        }
        ShellSharedPayloadLayout.VerifyStorageCapabilities(payloadRoot);
        if (string.IsNullOrWhiteSpace(operationId))
            throw new ArgumentException("Operation ID is required.", nameof(operationId));
        if (!File.Exists(packageZipPath))
            throw new FileNotFoundException("Shell payload package was not found.", packageZipPath);

        // The lock is held across extraction, hashing and publication, so concurrent staging,
        // promotion, override and cleanup calls on this root wait for the whole operation.
        using var mutationLock = ShellSharedPayloadLayout.AcquireMutationLock(payloadRoot);
        // The return value is ignored on purpose. The branches below tell a missing descriptor,
        // which is the only acceptable failure, from an unreadable one.
        ShellSharedPayloadLayout.TryReadReleaseDescriptor(
            payloadRoot,
            version,
            out var existingDescriptor,
            out var existingDescriptorFailure);
        var missingRequiredFile = false;
        if (existingDescriptor is not null)
        {
            try
            {
                ValidateAndRepairReadyRelease(payloadRoot, existingDescriptor);
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (FileNotFoundException)
            {
                missingRequiredFile = true;
            }
        }
        else if (!string.Equals(
                     existingDescriptorFailure,
                     "release_descriptor_missing",
                     StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Release descriptor is unreadable: "
                + existingDescriptorFailure);
        }

        // Each attempt gets a unique work root. For version 2.3.1 and operation id op#42/x the
        // name is stage-2.3.1.partial.op42x followed by 32 hex digits.
        var releaseWorkRoot = Path.Combine(
            ShellSharedPayloadLayout.GetWorkDirectoryPath(payloadRoot),
            $"stage-{version}.partial.{GetOperationFileToken(operationId)}.{Guid.NewGuid():N}");
        var extractRoot = Path.Combine(releaseWorkRoot, "extract");
        var targetAppDirectory = Path.Combine(releaseWorkRoot, "app");
        Directory.CreateDirectory(releaseWorkRoot);
        try
        {
            ExtractZipSafely(packageZipPath, extractRoot);
            var shellDirectory = LocateShellPayloadDirectory(extractRoot)
                                 ?? throw new InvalidOperationException(
                                     "Package does not contain a shell payload (BrisanexShell.exe not found).");
            var guardianDirectory = LocateGuardianPayloadDirectory(extractRoot)
                                    ?? throw new InvalidOperationException(
                                        "Package does not contain a Guardian payload.");
            // Reading the metadata also enforces that the manifest's version equals the requested
            // version and that its API levels are supported, before anything is copied.
            var packageMetadata = ReadPackageMetadata(extractRoot, version);

            var shellVersion = VerifyPayloadVersion(
                shellDirectory,
                ShellExeName,
                "Shell",
                version);
            var guardianVersion = VerifyPayloadVersion(
                guardianDirectory,
                GuardianExeName,
                "Guardian",
                version);
            // The shell tree lands at the app root and Guardian in its Guardian subfolder, which
            // is how ResolveIntegrityPath maps the app/ and guardian/ integrity prefixes.
            CopyDirectory(shellDirectory, targetAppDirectory);
            CopyDirectory(
                guardianDirectory,
                Path.Combine(targetAppDirectory, "Guardian"));
            // The manifest may sit anywhere within the search depth of the package, so it is
            // copied to the fixed name at the app root that ValidateReleaseDirectory expects.
            // Overwrite replaces any copy already brought along by the shell tree.
            File.Copy(
                packageMetadata.ManifestPath,
                Path.Combine(targetAppDirectory, "install-manifest.json"),
                overwrite: true);
            // Integrity is verified against the copied tree rather than the extracted one, so a
            // failed or partial copy is caught before the move.
            var integrityManifestSha256 = VerifyInstallIntegrityManifest(
                targetAppDirectory,
                packageMetadata.PayloadIntegrity,
                packageMetadata.ManagedWebView2);
            if (packageMetadata.ManagedWebView2 is not null)
            {
                // Only releases with a managed WebView2 runtime need the AppContainer ACL. Classic
                // shells skip this step.
                GrantAndVerifyManagedWebView2AppContainerAccess(
                    Path.Combine(
                        targetAppDirectory,
                        ManagedRuntimeLayout.RequireWebView2Directory(
                            packageMetadata.ManagedWebView2.RelativePath,
                            packageMetadata.ManagedWebView2.Executable)));
            }

            // The descriptor records both hashes from the manifest bytes.
            // AssertReadyReleasePackageMetadataMatchesDescriptor later compares each of them with
            // the manifest in the published directory.
            var candidateDescriptor = new ShellPayloadReleaseDescriptor
            {
                SchemaVersion = 1,
                ReleaseId = packageMetadata.ReleaseId,
                OperationId = operationId,
                Version = version,
                Path = ShellSharedPayloadLayout.GetAppDirectoryName(version),
                ShellVersion = shellVersion,
                GuardianVersion = guardianVersion,
                RequiredRuntimeHostApi = packageMetadata.RequiredRuntimeHostApi,
                GuardianReadinessApi = packageMetadata.GuardianReadinessApi,
                AccessClientApi = packageMetadata.AccessClientApi,
                PackageSha256 = packageMetadata.ManifestSha256,
                InstallManifestSha256 = packageMetadata.ManifestSha256,
                IntegrityManifestSha256 = integrityManifestSha256,
                PublishedAtUtc = DateTime.UtcNow
            };
            // The comparison ignores OperationId, PublishedAtUtc and SchemaVersion, so re-staging
            // the same package under a new operation id is accepted. A different package for the
            // same version is refused.
            if (existingDescriptor is not null
                && !DescriptorsIdentifySameRelease(
                    existingDescriptor,
                    candidateDescriptor))
            {
                throw new InvalidOperationException(
                    "Immutable release conflict for " + version
                    + ": package metadata differs from the published descriptor.");
            }

            var releaseDirectory = Path.Combine(payloadRoot, candidateDescriptor.Path);
            // A published directory that lacks a required file is moved into the work root, which
            // is removed below, so the verified copy takes its place.
            if (missingRequiredFile)
            {
                Directory.Move(releaseDirectory, Path.Combine(releaseWorkRoot, "damaged"));
            }
            // The directory can exist either because the existing release validated, or because an
            // earlier interrupted run moved it in without publishing a descriptor. In the second
            // case it must validate against the candidate before the candidate is published.
            if (Directory.Exists(releaseDirectory))
            {
                ValidateAndRepairReadyRelease(
                    payloadRoot,
                    existingDescriptor ?? candidateDescriptor);
                if (existingDescriptor is not null)
                {
                    return existingDescriptor;
                }
            }
            else
            {
                // Reached for a new release, a descriptor whose directory had vanished, and a
                // damaged directory moved aside above.
                Directory.Move(targetAppDirectory, releaseDirectory);
            }

            // With an existing descriptor the published metadata is kept as is, even when its
            // directory was just rebuilt.
            if (existingDescriptor is null)
            {
                ShellSharedPayloadLayout.PublishReleaseDescriptor(
                    payloadRoot,
                    candidateDescriptor,
                    mutationLock);
                return candidateDescriptor;
            }

            return existingDescriptor;
        }
        finally
        {
            // Runs on success and failure alike. It removes the extract tree, any unused app tree
            // and any moved-aside damaged directory, and ignores errors.
            TryDeleteDirectory(releaseWorkRoot);
        }
    }

    /// <summary>
    /// Adapter returning only the release's relative directory. The operation id is derived from
    /// the version, so repeated calls for one version share it.
    /// </summary>
    public string InstallVersion(
        string payloadRoot,
        string version,
        string packageZipPath,
        string workRoot)
        => StageRelease(
            payloadRoot,
            version,
            "legacy-stage:" + version,
            packageZipPath).Path;

    /// <summary>
    /// Same as RollbackToRelease except for the operation name, which appears in MutationSource,
    /// logs and errors. No version ordering is enforced, so either call can select any READY
    /// release.
    /// </summary>
    public ShellPayloadPointer PromoteRelease(
        string payloadRoot,
        string version,
        string releaseId,
        long expectedGeneration,
        string operationId)
        => SelectDefaultRelease(
            payloadRoot,
            version,
            releaseId,
            expectedGeneration,
            operationId,
            "promote");

    public ShellPayloadPointer RollbackToRelease(
        string payloadRoot,
        string version,
        string releaseId,
        long expectedGeneration,
        string operationId)
        => SelectDefaultRelease(
            payloadRoot,
            version,
            releaseId,
            expectedGeneration,
            operationId,
            "rollback");

    /// <summary>
    /// Restores the primary pointer from its backup when the primary is unreadable. If the primary
    /// is valid, a call with the same operation id returns it as an idempotent retry and any other
    /// call throws. The backup must be schema 2, carry a release id and match its READY descriptor.
    /// The repaired pointer keeps the backup's content with the generation advanced by one, for
    /// example 7 becomes 8.
    /// </summary>
    public ShellPayloadPointer RepairCurrentPointer(
        string payloadRoot,
        long expectedGeneration,
        string operationId)
    {
        payloadRoot = RequireFixedLocalPayloadRoot(payloadRoot);
        if (string.IsNullOrWhiteSpace(operationId))
            throw new ArgumentException("Operation ID is required.", nameof(operationId));

        using var mutationLock = ShellSharedPayloadLayout.AcquireMutationLock(payloadRoot);
        var state = ShellSharedPayloadLayout.ReadPointerState(payloadRoot, mutationLock);
        if (state.PrimaryPointer is not null)
        {
            if (string.Equals(
                    state.PrimaryPointer.OperationId,
                    operationId,
                    StringComparison.Ordinal))
            {
                // An idempotent retry still re-checks the managed WebView2 ACL of the selected
                // release, without a full hash pass.
                if (state.PrimaryPointer.SchemaVersion == 2)
                {
                    RepairSelectedReadyReleaseManagedWebView2Acl(
                        payloadRoot,
                        state.PrimaryPointer.Version,
                        state.PrimaryPointer.ReleaseId,
                        state.PrimaryPointer.Path,
                        state.PrimaryPointer.RequiredRuntimeHostApi,
                        "Repaired current pointer");
                }

                return state.PrimaryPointer;
            }

            throw new InvalidOperationException(
                "current.json is already valid; RepairCurrent was not applied.");
        }

        var backup = state.BackupPointer
                     ?? throw new InvalidOperationException(
                         "RepairCurrent requires a valid current.json.bak; backup state is "
                         + state.BackupFailureReason + ".");
        if (backup.SchemaVersion != 2 || string.IsNullOrWhiteSpace(backup.ReleaseId))
            throw new InvalidOperationException(
                "RepairCurrent requires a schema-2 backup with immutable release identity.");
        // The caller's expected generation is checked against the backup's generation and only
        // logged. It never blocks the repair.
        LogGenerationDrift(
            "repair",
            expectedGeneration,
            backup.Generation,
            operationId);

        if (!ShellSharedPayloadLayout.TryReadReleaseDescriptor(
                payloadRoot,
                backup.Version,
                out var descriptor,
                out var descriptorFailure)
            || descriptor is null)
        {
            throw new InvalidOperationException(
                "Backup release " + backup.Version + " is not READY: " + descriptorFailure);
        }

        if (!PointerMatchesDescriptor(backup, descriptor))
            throw new InvalidOperationException(
                "Backup pointer metadata does not match READY release " + backup.Version + ".");
        ValidateAndRepairReadyRelease(payloadRoot, descriptor);

        // The record copy keeps the backup's release and Previous fields and replaces only the
        // generation, operation id, source and timestamp.
        var repaired = backup with
        {
            Generation = checked(backup.Generation + 1),
            OperationId = operationId,
            MutationSource = "sysadmin:repair",
            UpdatedAtUtc = DateTime.UtcNow
        };
        ShellSharedPayloadLayout.WriteRepairedPointer(payloadRoot, repaired, mutationLock);
        _logger.LogWarning(
            "Repaired shared payload primary pointer from backup release {ReleaseId} version {Version}; generation advanced from {PreviousGeneration} to {Generation}.",
            repaired.ReleaseId,
            repaired.Version,
            backup.Generation,
            repaired.Generation);
        return repaired;
    }

    /// <summary>
    /// Adapter for callers that know only a version. The descriptor is read only to get its release
    /// id. The expected generation comes from the previous pointer, or 0 when there is none. The
    /// operation id is deterministic, for example legacy-promote:2.3.1:from:5, so a retry with the
    /// same previous pointer reaches the idempotent branch of SelectDefaultRelease.
    /// </summary>
    public void FlipPointer(
        string payloadRoot,
        string version,
        ShellPayloadPointer? previous)
    {
        if (!ShellSharedPayloadLayout.TryReadReleaseDescriptor(
                payloadRoot,
                version,
                out var descriptor,
                out var failure)
            || descriptor is null)
        {
            throw new InvalidOperationException(
                "Release " + version + " is not READY: " + failure);
        }

        var expectedGeneration = previous?.Generation ?? 0L;
        PromoteRelease(
            payloadRoot,
            version,
            descriptor.ReleaseId,
            expectedGeneration,
            $"legacy-promote:{version}:from:{expectedGeneration}");
    }

    /// <summary>
    /// Pass-through that normalizes neither the root nor the MAC address before reading.
    /// </summary>
    public bool TryReadOverride(
        string payloadRoot,
        string macAddress,
        out ShellPayloadOverride? workstationOverride,
        out string? failureReason)
        => ShellSharedPayloadLayout.TryReadOverride(
            payloadRoot,
            macAddress,
            out workstationOverride,
            out failureReason);

    /// <summary>
    /// Pins one workstation, keyed by MAC address, to a READY release. The release id must match
    /// the catalog entry for the version.
    /// </summary>
    public ShellPayloadOverride PinReleaseForMac(
        string payloadRoot,
        string macAddress,
        string version,
        string releaseId,
        long expectedGeneration,
        string operationId,
        int? workstationId = null)
        => WriteMacOverride(
            payloadRoot,
            macAddress,
            "pin",
            version,
            releaseId,
            expectedGeneration,
            operationId,
            workstationId);

    /// <summary>
    /// Clears a pin so the workstation follows the default pointer. The override file is kept with
    /// empty release fields rather than deleted.
    /// </summary>
    public ShellPayloadOverride SetMacOverrideToInherit(
        string payloadRoot,
        string macAddress,
        long expectedGeneration,
        string operationId,
        int? workstationId = null)
        => WriteMacOverride(
            payloadRoot,
            macAddress,
            "inherit",
            null,
            null,
            expectedGeneration,
            operationId,
            workstationId);

    /// <summary>
    /// Writes the default pointer for promote and rollback. The pointer state must be primary-valid
    /// or uninitialized. A retry with the same operation id and target returns the current pointer.
    /// Otherwise the release must be READY and its id must match, and a new pointer is written with
    /// generation plus one and the old selection in its Previous fields.
    /// </summary>
    private ShellPayloadPointer SelectDefaultRelease(
        string payloadRoot,
        string version,
        string releaseId,
        long expectedGeneration,
        string operationId,
        string operationName)
    {
        payloadRoot = RequireFixedLocalPayloadRoot(payloadRoot);
        if (string.IsNullOrWhiteSpace(releaseId))
            throw new ArgumentException("Release ID is required.", nameof(releaseId));
        if (string.IsNullOrWhiteSpace(operationId))
            throw new ArgumentException("Operation ID is required.", nameof(operationId));

        using var mutationLock = ShellSharedPayloadLayout.AcquireMutationLock(payloadRoot);
        var pointerState = ShellSharedPayloadLayout.ReadPointerState(payloadRoot, mutationLock);
        // A readable backup with an unreadable primary must be repaired first, so a selection
        // never builds on a pointer chain that the primary file does not reflect.
        if (pointerState.IsDegradedToBackup)
        {
            throw new InvalidOperationException(
                $"current.json is {pointerState.PrimaryFailureReason}; RepairCurrent is required before {operationName}.");
        }

        // An uninitialized root is allowed through with a null current pointer, and its first
        // selection becomes generation 1.
        if (pointerState.PrimaryPointer is null && !pointerState.IsUninitialized)
            throw new InvalidOperationException(
                $"Default pointer has no valid recovery source: primary={pointerState.PrimaryFailureReason}, "
                + $"backup={pointerState.BackupFailureReason}.");
        var current = pointerState.PrimaryPointer;
        // Idempotent retry: same operation id, release, version, directory and a supported API
        // level. Nothing is written, and only the WebView2 ACL of that release is re-checked. A
        // reused operation id with a different target is not refused here and continues as a new
        // selection.
        if (current?.SchemaVersion == 2
            && string.Equals(current.OperationId, operationId, StringComparison.Ordinal)
            && string.Equals(current.ReleaseId, releaseId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(current.Version, version, StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                current.Path,
                ShellSharedPayloadLayout.GetAppDirectoryName(version),
                StringComparison.OrdinalIgnoreCase)
            && current.RequiredRuntimeHostApi is >= 1 and <= ShellSharedPayloadLayout.CurrentRuntimeHostApiVersion)
        {
            RepairSelectedReadyReleaseManagedWebView2Acl(
                payloadRoot,
                current.Version,
                current.ReleaseId,
                current.Path,
                current.RequiredRuntimeHostApi,
                "Idempotent default selection");
            return current;
        }

        // The expected generation is only compared for logging, so the write proceeds
        // last-writer-wins. For example, expected 4 with actual 6 is logged and the new pointer
        // gets generation 7.
        var actualGeneration = current?.Generation ?? 0L;
        LogGenerationDrift(
            operationName,
            expectedGeneration,
            actualGeneration,
            operationId);

        if (!ShellSharedPayloadLayout.TryReadReleaseDescriptor(
                payloadRoot,
                version,
                out var descriptor,
                out var descriptorFailure)
            || descriptor is null)
        {
            throw new InvalidOperationException(
                $"Release {version} is not READY: {descriptorFailure}");
        }

        if (!string.Equals(
                descriptor.ReleaseId,
                releaseId,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Release ID mismatch for {version}: requested {releaseId}, catalog has {descriptor.ReleaseId}.");
        }

        // A descriptor and immutable management record may have been published
        // before a process interruption. Byte-exactly repair/attest the existing
        // release before advancing its default pointer.
        ValidateAndRepairReadyRelease(
            payloadRoot,
            descriptor);

        // The release is already selected under another operation id. The current pointer is
        // returned unchanged, and its generation and operation id are kept.
        if (current is not null
            && current.SchemaVersion == 2
            && string.Equals(current.ReleaseId, descriptor.ReleaseId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(current.Version, descriptor.Version, StringComparison.OrdinalIgnoreCase)
            && string.Equals(current.Path, descriptor.Path, StringComparison.OrdinalIgnoreCase)
            && current.RequiredRuntimeHostApi == descriptor.RequiredRuntimeHostApi)
        {
            return current;
        }

        // Previous fields record the pointer being replaced and are null on the first selection.
        // CleanupOldVersions protects PreviousPath, so one step of rollback always has its files
        // on disk.
        var pointer = new ShellPayloadPointer
        {
            SchemaVersion = 2,
            Generation = checked(actualGeneration + 1L),
            OperationId = operationId,
            MutationSource = "sysadmin:" + operationName,
            ReleaseId = descriptor.ReleaseId,
            Version = descriptor.Version,
            Path = descriptor.Path,
            RequiredRuntimeHostApi = descriptor.RequiredRuntimeHostApi,
            UpdatedAtUtc = DateTime.UtcNow,
            PreviousReleaseId = current?.ReleaseId,
            PreviousVersion = current?.Version,
            PreviousPath = current?.Path
        };
        ShellSharedPayloadLayout.WritePointer(
            payloadRoot,
            pointer,
            mutationLock);
        _logger.LogInformation(
            "Shared payload {Operation} selected release {ReleaseId} version {Version} generation {Generation}.",
            operationName,
            pointer.ReleaseId,
            pointer.Version,
            pointer.Generation);
        return pointer;
    }

    /// <summary>
    /// Writes one workstation override under the mutation lock, with the same pointer-state gates
    /// as default selection because inherit mode records the default pointer as the previous
    /// release. Reusing an operation id is allowed only for identical content. Identical content
    /// under a new id returns the stored override without a write. Otherwise a new override with
    /// its own generation counter is written.
    /// </summary>
    private ShellPayloadOverride WriteMacOverride(
        string payloadRoot,
        string macAddress,
        string mode,
        string? version,
        string? releaseId,
        long expectedGeneration,
        string operationId,
        int? workstationId)
    {
        payloadRoot = RequireFixedLocalPayloadRoot(payloadRoot);
        // Normalizes the address, so differently formatted spellings of one address share one
        // override file.
        if (!ShellSharedPayloadLayout.TryNormalizeMacAddress(
                macAddress,
                out var normalizedMac))
        {
            throw new ArgumentException(
                "MAC address must contain exactly 12 hexadecimal digits.",
                nameof(macAddress));
        }
        if (string.IsNullOrWhiteSpace(operationId))
            throw new ArgumentException("Operation ID is required.", nameof(operationId));

        using var mutationLock = ShellSharedPayloadLayout.AcquireMutationLock(payloadRoot);
        var pointerState = ShellSharedPayloadLayout.ReadPointerState(payloadRoot, mutationLock);
        if (pointerState.IsDegradedToBackup)
        {
            throw new InvalidOperationException(
                "current.json is " + pointerState.PrimaryFailureReason
                + "; RepairCurrent is required before changing workstation overrides.");
        }

        if (pointerState.PrimaryPointer is null && !pointerState.IsUninitialized)
        {
            throw new InvalidOperationException(
                $"Default pointer has no valid recovery source: primary={pointerState.PrimaryFailureReason}, "
                + $"backup={pointerState.BackupFailureReason}.");
        }

        // A missing override is normal and leaves current null. Any other read failure aborts
        // rather than overwriting a file that cannot be inspected.
        ShellPayloadOverride? current = null;
        if (!ShellSharedPayloadLayout.TryReadOverride(
                payloadRoot,
                normalizedMac,
                out current,
                out var readFailure)
            && !string.Equals(
                readFailure,
                "override_missing",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Workstation override is unreadable: " + readFailure);
        }

        // An explicit workstation id wins, otherwise the stored one is kept. It is null when
        // neither exists.
        var effectiveWorkstationId = workstationId ?? current?.WorkstationId;
        // Same operation id: identical content returns the stored override, re-checking the ACL
        // only for pins, and different content throws. Inherit content means API level 0 and blank
        // release fields, while pin content must name the requested release and its directory.
        if (current is not null
            && string.Equals(
                current.OperationId,
                operationId,
                StringComparison.Ordinal))
        {
            if (current.SchemaVersion == 2
                && string.Equals(current.Mode, mode, StringComparison.OrdinalIgnoreCase)
                && current.WorkstationId == effectiveWorkstationId
                && (
                    string.Equals(mode, "inherit", StringComparison.OrdinalIgnoreCase)
                        ? current.RequiredRuntimeHostApi == 0
                            && string.IsNullOrWhiteSpace(current.ReleaseId)
                            && string.IsNullOrWhiteSpace(current.Version)
                            && string.IsNullOrWhiteSpace(current.Path)
                        : current.RequiredRuntimeHostApi is >= 1 and <= ShellSharedPayloadLayout.CurrentRuntimeHostApiVersion
                            && string.Equals(
                                current.ReleaseId,
                                releaseId,
                                StringComparison.OrdinalIgnoreCase)
                            && string.Equals(
                                current.Version,
                                version,
                                StringComparison.OrdinalIgnoreCase)
                            && string.Equals(
                                current.Path,
                                ShellSharedPayloadLayout.GetAppDirectoryName(version!),
                                StringComparison.OrdinalIgnoreCase)))
            {
                if (string.Equals(mode, "pin", StringComparison.OrdinalIgnoreCase))
                {
                    RepairSelectedReadyReleaseManagedWebView2Acl(
                        payloadRoot,
                        current.Version,
                        current.ReleaseId,
                        current.Path,
                        current.RequiredRuntimeHostApi,
                        "Idempotent pinned override");
                }

                return current;
            }

            throw new InvalidOperationException(
                "Operation " + operationId + " was already used for a different override mutation.");
        }

        // The override generation is counted per MAC file and is independent of the default
        // pointer's generation. A first override gets generation 1.
        var actualGeneration = current?.Generation ?? 0L;
        LogGenerationDrift(
            "override:" + mode,
            expectedGeneration,
            actualGeneration,
            operationId);

        ShellPayloadReleaseDescriptor? selectedRelease = null;
        // Callers pass the literals pin and inherit, so the exact comparison here agrees with the
        // case-insensitive ones elsewhere.
        if (string.Equals(mode, "pin", StringComparison.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(releaseId))
                throw new InvalidOperationException(
                    "A pinned override requires an explicit release version and release ID.");

            if (!ShellSharedPayloadLayout.TryReadReleaseDescriptor(
                    payloadRoot,
                    version,
                    out selectedRelease,
                    out var failure)
                || selectedRelease is null)
            {
                throw new InvalidOperationException(
                    "Pinned release " + version + " is not READY: " + failure);
            }

            if (!string.Equals(selectedRelease.ReleaseId, releaseId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Release ID mismatch for {version}: requested {releaseId}, catalog has {selectedRelease.ReleaseId}.");

            ValidateAndRepairReadyRelease(
                payloadRoot,
                selectedRelease);
        }

        // Content already matches under a different operation id, so the stored override is
        // returned without a write and its generation is not advanced. In pin mode selectedRelease
        // is non-null because the pin branch threw otherwise.
        if (current?.SchemaVersion == 2
            && string.Equals(current.Mode, mode, StringComparison.OrdinalIgnoreCase)
            && current.WorkstationId == effectiveWorkstationId
            && (string.Equals(mode, "inherit", StringComparison.OrdinalIgnoreCase)
                ? current.RequiredRuntimeHostApi == 0
                  && string.IsNullOrWhiteSpace(current.ReleaseId)
                  && string.IsNullOrWhiteSpace(current.Version)
                  && string.IsNullOrWhiteSpace(current.Path)
                : current.RequiredRuntimeHostApi
                    == selectedRelease!.RequiredRuntimeHostApi
                  && string.Equals(
                      current.ReleaseId,
                      selectedRelease!.ReleaseId,
                      StringComparison.OrdinalIgnoreCase)
                  && string.Equals(
                      current.Version,
                      selectedRelease.Version,
                      StringComparison.OrdinalIgnoreCase)
                  && string.Equals(
                      current.Path,
                      selectedRelease.Path,
                      StringComparison.OrdinalIgnoreCase)))
        {
            return current;
        }

        var defaultPointer = pointerState.PrimaryPointer;
        // Previous fields capture what the workstation ran before this change: the old pin when
        // there was one, otherwise the default pointer. For example, moving from inherit under a
        // default of 2.3.1 to a pin of 2.4.0 records 2.3.1. Inherit leaves the release fields null
        // and the API level 0.
        var workstationOverride = new ShellPayloadOverride
        {
            SchemaVersion = 2,
            Generation = checked(actualGeneration + 1L),
            Identity = "mac:" + normalizedMac,
            WorkstationId = effectiveWorkstationId,
            Mode = mode,
            OperationId = operationId,
            MutationSource = "sysadmin:" + mode,
            ReleaseId = selectedRelease?.ReleaseId,
            Version = selectedRelease?.Version,
            Path = selectedRelease?.Path,
            RequiredRuntimeHostApi = selectedRelease?.RequiredRuntimeHostApi ?? 0,
            UpdatedAtUtc = DateTime.UtcNow,
            PreviousReleaseId = string.Equals(current?.Mode, "pin", StringComparison.OrdinalIgnoreCase)
                ? current?.ReleaseId
                : defaultPointer?.ReleaseId,
            PreviousVersion = string.Equals(current?.Mode, "pin", StringComparison.OrdinalIgnoreCase)
                ? current?.Version
                : defaultPointer?.Version,
            PreviousPath = string.Equals(current?.Mode, "pin", StringComparison.OrdinalIgnoreCase)
                ? current?.Path
                : defaultPointer?.Path
        };
        ShellSharedPayloadLayout.WriteOverride(
            payloadRoot,
            normalizedMac,
            workstationOverride,
            mutationLock);
        return workstationOverride;
    }

    /// <summary>
    /// Generation checks are advisory. A mismatch produces an information log and never stops the
    /// mutation.
    /// </summary>
    private void LogGenerationDrift(
        string operationName,
        long observedGeneration,
        long actualGeneration,
        string operationId)
    {
        if (observedGeneration == actualGeneration)
            return;
        _logger.LogInformation(
            "Shell routing observation was stale; applying last-writer-wins. Operation={Operation} OperationId={OperationId} ObservedGeneration={ObservedGeneration} ActualGeneration={ActualGeneration}",
            operationName,
            operationId,
            observedGeneration,
            actualGeneration);
    }

    /// <summary>
    /// A missing file yields a fresh state. A present file that cannot be parsed, or that lacks
    /// either collection, throws InvalidDataException, so callers that depend on it, such as
    /// cleanup, stop instead of acting on empty history.
    /// </summary>
    public SharedPayloadAdoptionState LoadAdoptionState()
    {
        lock (_adoptionSync)
        {
            if (!File.Exists(_adoptionStatePath))
                return new SharedPayloadAdoptionState();
            try
            {
                var state = JsonSerializer.Deserialize<SharedPayloadAdoptionState>(
                    File.ReadAllText(_adoptionStatePath),
                    _json);
                if (state?.ReportedWorkstationIds is null
                    || state.VersionLastSeenUtc is null)
                {
                    throw new InvalidDataException(
                        "Shared payload adoption state is incomplete.");
                }

                return state;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Failed to read shared payload adoption state; retention cleanup is blocked.");
                throw new InvalidDataException(
                    "Shared payload adoption state is unreadable; retention cleanup is blocked.",
                    ex);
            }
        }
    }

    /// <summary>
    /// Atomic replace: the state is written to a uniquely named temporary file with write-through
    /// and flushed to disk. It then replaces the target with a .bak copy of the old file, or is
    /// moved in when no target exists. A crash leaves either the old or the new file whole.
    /// </summary>
    public void SaveAdoptionState(SharedPayloadAdoptionState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_adoptionSync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_adoptionStatePath)
                                      ?? throw new InvalidOperationException(
                                          "Adoption state path has no parent directory."));
            var temporaryPath = _adoptionStatePath + ".tmp."
                                + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(
                           temporaryPath,
                           FileMode.CreateNew,
                           FileAccess.Write,
                           FileShare.None,
                           bufferSize: 4096,
                           FileOptions.WriteThrough))
                {
                    JsonSerializer.Serialize(stream, state, _json);
                    stream.Flush(flushToDisk: true);
                }

                if (File.Exists(_adoptionStatePath))
                {
                    File.Replace(
                        temporaryPath,
                        _adoptionStatePath,
                        _adoptionStatePath + ".bak",
                        ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(temporaryPath, _adoptionStatePath);
                }
            }
            finally
            {
                // After a successful replace or move the temporary file no longer exists. This
                // deletion only matters when serialization or the swap failed.
                try
                {
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
                catch
                {
                    // Best-effort staging cleanup.
                }
            }
        }
    }

    /// <summary>
    /// Begins a new adoption plan. Only the per-version last-seen timestamps carry over and every
    /// other field of the old state is dropped. LoadAdoptionState throws on an unreadable file, so
    /// a plan cannot start on top of corrupt history.
    /// </summary>
    public void StartAdoption(Guid planId, string targetVersion)
    {
        var existing = LoadAdoptionState();
        SaveAdoptionState(new SharedPayloadAdoptionState
        {
            PlanId = planId,
            TargetVersion = targetVersion,
            FlippedAtUtc = DateTime.UtcNow,
            VersionLastSeenUtc = existing.VersionLastSeenUtc
        });
    }

    /// <summary>
    /// Retires old app directories in two phases. Under the lock it re-reads the pointers, builds
    /// the protected set, queues leftovers in the retired folder and moves unprotected app
    /// directories past retention into it. After the lock is released it deletes the queued paths,
    /// so slow recursive deletes never hold the mutation lock. An unreadable primary pointer or
    /// override skips the whole run.
    /// </summary>
    public void CleanupOldVersions(
        string payloadRoot,
        ShellPayloadPointer pointer,
        SharedPayloadAdoptionState state)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        ArgumentNullException.ThrowIfNull(state);
        payloadRoot = RequireFixedLocalPayloadRoot(payloadRoot);

        // Retention is at least one hour: an option of 0 or below becomes 1 hour, and 72 stays 72
        // hours.
        var retention = TimeSpan.FromHours(
            Math.Max(1, _options.ShellSharedPayloadRetentionHours));
        var pathsToDelete = new List<string>();

        using (var mutationLock = ShellSharedPayloadLayout.AcquireMutationLock(payloadRoot))
        {
            var pointerState = ShellSharedPayloadLayout.ReadPointerState(payloadRoot, mutationLock);
            if (pointerState.PrimaryPointer is null)
            {
                _logger.LogWarning(
                    "Shared payload cleanup skipped because current.json is not readable. Primary={PrimaryFailure} Backup={BackupFailure}",
                    pointerState.PrimaryFailureReason,
                    pointerState.BackupFailureReason);
                return;
            }

            // Protected names compare case-insensitively against bare directory names. They cover
            // the primary and backup pointer paths with their previous paths, plus every
            // override's previous path and pinned path.
            var pinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddPointerPaths(pointerState.PrimaryPointer, pinned);
            AddPointerPaths(pointerState.BackupPointer, pinned);
            if (!TryAddPinnedOverridePaths(payloadRoot, pinned, out var overrideFailure))
            {
                _logger.LogWarning(
                    "Shared payload cleanup skipped because an override is unreadable: {Reason}",
                    overrideFailure);
                return;
            }

            var retiredDirectory =
                ShellSharedPayloadLayout.GetRetiredDirectoryPath(payloadRoot);
            Directory.CreateDirectory(retiredDirectory);
            // Folders left in the retired area by earlier runs whose deletion failed are queued
            // again here.
            pathsToDelete.AddRange(Directory.EnumerateDirectories(retiredDirectory));

            foreach (var directory in Directory.EnumerateDirectories(
                         payloadRoot,
                         "app-*",
                         SearchOption.TopDirectoryOnly))
            {
                var directoryName = Path.GetFileName(directory);
                if (pinned.Contains(directoryName)) continue;
                // The version key is the name after the prefix, for example app-2.3.1 gives 2.3.1
                // for the last-seen lookup.
                var version = directoryName["app-".Length..];
                DateTime lastSeenUtc;
                if (state.VersionLastSeenUtc.TryGetValue(
                        version,
                        out var persistedLastSeenUtc))
                {
                    lastSeenUtc = persistedLastSeenUtc;
                }
                else
                {
                    // A version with no recorded sighting falls back to the directory's last write
                    // time, so an unreported directory is still kept for one retention window
                    // after it was written.
                    lastSeenUtc = Directory.GetLastWriteTimeUtc(directory);
                }

                // For example, last seen 10 hours ago with 24-hour retention keeps the directory
                // this round.
                if (DateTime.UtcNow - lastSeenUtc < retention)
                    continue;

                // A GUID suffix keeps retired names unique when the same version is retired more
                // than once.
                var retired = Path.Combine(
                    retiredDirectory,
                    directoryName + "." + Guid.NewGuid().ToString("N"));
                try
                {
                    Directory.Move(directory, retired);
                    pathsToDelete.Add(retired);
                    _logger.LogInformation(
                        "Retired shared payload version {Directory}.",
                        directoryName);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(
                        ex,
                        "Shared payload version {Directory} still in use; skipping cleanup.",
                        directoryName);
                }
            }
        }

        foreach (var path in pathsToDelete.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(
                    ex,
                    "Retired shared payload path {Path} still in use; deletion deferred.",
                    path);
            }
        }
    }

    /// <summary>
    /// A null pointer, such as a missing backup, adds nothing. PreviousPath is added only when it
    /// is set.
    /// </summary>
    private static void AddPointerPaths(
        ShellPayloadPointer? pointer,
        HashSet<string> keep)
    {
        if (pointer is null) return;
        keep.Add(pointer.Path);
        if (!string.IsNullOrWhiteSpace(pointer.PreviousPath))
            keep.Add(pointer.PreviousPath);
    }

    /// <summary>
    /// Any unreadable override fails the whole set, because a lost pin could otherwise let cleanup
    /// retire a release that a workstation is still pinned to. Previous paths are kept for every
    /// mode. The current path is kept only for pins, since inherit overrides have none.
    /// </summary>
    private static bool TryAddPinnedOverridePaths(
        string payloadRoot,
        HashSet<string> keep,
        out string failureReason)
    {
        failureReason = string.Empty;
        var overridesRoot = ShellSharedPayloadLayout.GetOverridesDirectoryPath(payloadRoot);
        if (!Directory.Exists(overridesRoot)) return true;
        foreach (var file in Directory.EnumerateFiles(
                     overridesRoot,
                     "mac-*.json",
                     SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileNameWithoutExtension(file);
            var identity = fileName["mac-".Length..];
            if (!ShellSharedPayloadLayout.TryReadOverride(
                    payloadRoot,
                    identity,
                    out var workstationOverride,
                    out var readFailure)
                || workstationOverride is null)
            {
                failureReason = fileName + ":" + readFailure;
                return false;
            }

            if (!string.IsNullOrWhiteSpace(workstationOverride.PreviousPath))
                keep.Add(workstationOverride.PreviousPath);
            if (string.Equals(
                    workstationOverride.Mode,
                    "pin",
                    StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(workstationOverride.Path))
            {
                keep.Add(workstationOverride.Path);
            }
        }

        return true;
    }

    /// <summary>
    /// Two passes. First every entry is checked and sized without writing anything, then the totals
    /// pass ValidateShellArchiveResourceLimits, and only then are files extracted. A rejected
    /// package therefore leaves at most an empty destination.
    /// </summary>
    private static void ExtractZipSafely(string zipPath, string destinationRoot)
    {
        Directory.CreateDirectory(destinationRoot);
        var destinationFullPath = Path.GetFullPath(destinationRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        var packageBytes = new FileInfo(zipPath).Length;
        using var archive = ZipFile.OpenRead(zipPath);

        var extractions = new List<(ZipArchiveEntry Entry, string Target, bool IsDirectory)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var totalExpandedBytes = 0L;
        var largestEntryBytes = 0L;
        foreach (var entry in archive.Entries)
        {
            // Backslashes are folded to forward slashes, so "app\x.dll" and "app/x.dll" resolve
            // alike. A trailing slash marks a directory entry.
            var normalizedEntryName = entry.FullName.Replace('\\', '/');
            var isDirectory = normalizedEntryName.EndsWith("/", StringComparison.Ordinal);
            var entryPath = normalizedEntryName.TrimEnd('/');
            var segments = entryPath.Split('/');
            // Rejects empty segments such as "app//x.dll", dot segments such as "../x" and colons,
            // which Windows would read as a drive or stream marker.
            if (string.IsNullOrWhiteSpace(entryPath) ||
                segments.Any(segment =>
                    string.IsNullOrWhiteSpace(segment)
                    || segment is "." or ".."
                    || segment.Contains(':')))
            {
                throw new InvalidOperationException($"Package entry path is invalid: {entry.FullName}");
            }

            var dosPath = string.Join(Path.DirectorySeparatorChar, segments);
            var targetPath = Path.GetFullPath(Path.Combine(destinationRoot, dosPath));
            // The prefix ends in a separator, so a sibling such as "extract2" does not count as
            // inside "extract".
            if (!targetPath.StartsWith(destinationFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Package entry escapes destination: {entry.FullName}");
            }
            // Case-insensitive, so "App/a.dll" and "app/A.dll" are reported as a duplicate instead
            // of one silently overwriting the other.
            if (!seen.Add(targetPath))
            {
                throw new InvalidOperationException(
                    $"Package contains a duplicate Windows path: {entry.FullName}");
            }

            // Sizes are the uncompressed lengths from the archive's entry records. The checked sum
            // throws on overflow rather than wrapping.
            totalExpandedBytes = checked(totalExpandedBytes + entry.Length);
            largestEntryBytes = Math.Max(largestEntryBytes, entry.Length);
            extractions.Add((entry, targetPath, isDirectory));
        }

        var volumeRoot = Path.GetPathRoot(destinationFullPath)
                         ?? throw new InvalidOperationException(
                             "Shell package extraction target has no volume root.");
        // Free space is measured on the destination's own volume, which the staged copy also uses.
        var availableFreeSpaceBytes = new DriveInfo(volumeRoot).AvailableFreeSpace;
        ValidateShellArchiveResourceLimits(
            packageBytes,
            extractions.Count,
            totalExpandedBytes,
            largestEntryBytes,
            availableFreeSpaceBytes);

        foreach (var (entry, targetPath, isDirectory) in extractions)
        {
            if (isDirectory)
            {
                Directory.CreateDirectory(targetPath);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            // Overwrite is off, so any target that exists despite the duplicate check makes
            // extraction throw.
            entry.ExtractToFile(targetPath, overwrite: false);
        }
    }

    /// <summary>
    /// Each limit rejects both zero and excess, so an archive holding only empty directories fails
    /// on expanded size 0. Free space must cover twice the expanded size plus the reserve: a
    /// package expanding to 300 MiB needs 1112 MiB available.
    /// </summary>
    internal static void ValidateShellArchiveResourceLimits(
        long packageBytes,
        int entryCount,
        long expandedBytes,
        long largestEntryBytes,
        long availableFreeSpaceBytes)
    {
        if (packageBytes <= 0 || packageBytes > MaximumShellPackageBytes)
        {
            throw new InvalidDataException(
                $"Shell package size {packageBytes} exceeds the {MaximumShellPackageBytes} byte safety limit.");
        }

        if (entryCount <= 0 || entryCount > MaximumShellArchiveEntries)
        {
            throw new InvalidDataException(
                $"Shell package entry count {entryCount} exceeds the {MaximumShellArchiveEntries} entry safety limit.");
        }

        if (expandedBytes <= 0 || expandedBytes > MaximumShellArchiveExpandedBytes)
        {
            throw new InvalidDataException(
                $"Shell package expands to {expandedBytes} bytes, beyond the {MaximumShellArchiveExpandedBytes} byte safety limit.");
        }

        if (largestEntryBytes < 0 || largestEntryBytes > MaximumShellArchiveEntryBytes)
        {
            throw new InvalidDataException(
                $"Shell package contains a {largestEntryBytes} byte entry, beyond the {MaximumShellArchiveEntryBytes} byte safety limit.");
        }

        var requiredFreeSpaceBytes = checked(expandedBytes * 2L + ShellArchiveExtractionReserveBytes);
        if (availableFreeSpaceBytes < requiredFreeSpaceBytes)
        {
            throw new IOException(
                $"Shell package staging requires {requiredFreeSpaceBytes} free bytes, but only {availableFreeSpaceBytes} are available.");
        }
    }

    private static string? LocateShellPayloadDirectory(string extractRoot)
        => LocatePayloadDirectory(
            extractRoot,
            ShellExeName,
            "app");

    private static string? LocateGuardianPayloadDirectory(string extractRoot)
        => LocatePayloadDirectory(
            extractRoot,
            GuardianExeName,
            "guardian");

    /// <summary>
    /// Searches the extracted package breadth-first for directories holding the
    /// executable, preferring the named leaf directory and then the shortest path.
    /// </summary>
    private static string? LocatePayloadDirectory(
        string extractRoot,
        string executableName,
        string preferredLeafName)
    {
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((extractRoot, 0));
        var matches = new List<string>();
        while (queue.Count > 0)
        {
            var (dir, depth) = queue.Dequeue();
            if (File.Exists(Path.Combine(dir, executableName)))
            {
                matches.Add(dir);
                // A matching directory is not searched further, so copies nested below a match are
                // never candidates.
                continue;
            }

            if (depth >= PayloadSearchMaxDepth) continue;
            foreach (var sub in Directory.EnumerateDirectories(dir))
                queue.Enqueue((sub, depth + 1));
        }

        if (matches.Count == 0) return null;
        // A directory named like the preferred leaf wins first, then the shortest path. Example:
        // if both extract\app and extract\pkg\bin hold BrisanexShell.exe, extract\app is chosen.
        return matches.OrderByDescending(path => string.Equals(
                Path.GetFileName(path),
                preferredLeafName,
                StringComparison.OrdinalIgnoreCase))
            .ThenBy(path => path.Length)
            .First();
    }

    /// <summary>
    /// Returns the install-manifest.json with the shortest path found within
    /// the search depth of the extracted package.
    /// </summary>
    private static string? LocatePackageInstallManifest(string extractRoot)
    {
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((extractRoot, 0));
        var matches = new List<string>();
        while (queue.Count > 0)
        {
            var (dir, depth) = queue.Dequeue();
            var candidate = Path.Combine(dir, "install-manifest.json");
            if (File.Exists(candidate)) matches.Add(candidate);
            if (depth >= PayloadSearchMaxDepth) continue;
            foreach (var sub in Directory.EnumerateDirectories(dir))
                queue.Enqueue((sub, depth + 1));
        }

        return matches.OrderBy(path => path.Length).FirstOrDefault();
    }

    private static PackageReleaseMetadata ReadPackageMetadata(
        string extractRoot,
        string expectedVersion)
    {
        var manifestPath = LocatePackageInstallManifest(extractRoot)
                           ?? throw new InvalidOperationException(
                               "Package does not contain install-manifest.json.");
        return ReadPackageMetadataFile(manifestPath, expectedVersion);
    }

    /// <summary>
    /// Used both when staging and whenever a READY release is validated, so a published manifest
    /// must still satisfy every rule here. It requires schema 2, a release id, a version equal to
    /// the expected one, SHA256 integrity records with at least one file, a host API level between
    /// 1 and the supported one, and guardian and access levels that default to 0 and must not
    /// exceed the supported ones.
    /// </summary>
    private static PackageReleaseMetadata ReadPackageMetadataFile(
        string manifestPath,
        string expectedVersion)
    {
        PackageInstallManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<PackageInstallManifest>(
                File.ReadAllText(manifestPath),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Package install manifest is unreadable.",
                ex);
        }

        if (manifest?.SchemaVersion != 2
            || manifest.Release is null
            || string.IsNullOrWhiteSpace(manifest.Release.ReleaseId)
            || string.IsNullOrWhiteSpace(manifest.Release.Version)
            || !string.Equals(
                manifest.Release.Version,
                expectedVersion,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Package install manifest identity does not match requested version "
                + expectedVersion + ".");
        }

        if (manifest.PayloadIntegrity is null
            || !string.Equals(
                manifest.PayloadIntegrity.Algorithm,
                "SHA256",
                StringComparison.OrdinalIgnoreCase)
            || manifest.PayloadIntegrity.Files is not { Count: > 0 })
        {
            throw new InvalidOperationException(
                "Package install manifest has no SHA256 payload integrity records.");
        }

        var hostApi = manifest.Compatibility?.RequiredRuntimeHostApi;
        if (hostApi is not { } requiredRuntimeHostApi)
            throw new InvalidOperationException(
                "Package install manifest has no RuntimeHost API requirement.");
        if (requiredRuntimeHostApi is < 1 or > ShellSharedPayloadLayout.CurrentRuntimeHostApiVersion)
        {
            throw new InvalidOperationException(
                $"RuntimeHost API is incompatible: required {requiredRuntimeHostApi}, " +
                $"supported {ShellSharedPayloadLayout.CurrentRuntimeHostApiVersion}.");
        }

        var guardianReadinessApi = manifest.Compatibility?.GuardianReadinessApi ?? 0;
        if (guardianReadinessApi is < 0 or > ShellSharedPayloadLayout.CurrentGuardianReadinessApiVersion)
        {
            throw new InvalidOperationException(
                $"Guardian readiness API is incompatible: required {guardianReadinessApi}, " +
                $"supported {ShellSharedPayloadLayout.CurrentGuardianReadinessApiVersion}.");
        }

        var accessClientApi = manifest.Compatibility?.AccessClientApi ?? 0;
        if (accessClientApi is < 0 or > ShellSharedPayloadLayout.CurrentAccessClientApiVersion)
        {
            throw new InvalidOperationException(
                $"Access client API is incompatible: required {accessClientApi}, " +
                $"supported {ShellSharedPayloadLayout.CurrentAccessClientApiVersion}.");
        }

        // Hashes the manifest file bytes. AssertReadyReleasePackageMetadataMatchesDescriptor later
        // compares this value with both hashes stored in the descriptor.
        var manifestSha256 = ComputeSha256(manifestPath);
        // The id is trimmed, so " r1 " is stored and compared as "r1".
        var releaseId = manifest.Release.ReleaseId.Trim();
        var managedWebView2 = ValidatePackageShellRuntimeContract(
            manifest.BrisanexShell,
            manifest.PayloadIntegrity);
        return new PackageReleaseMetadata(
            manifestPath,
            manifestSha256,
            releaseId,
            requiredRuntimeHostApi,
            guardianReadinessApi,
            accessClientApi,
            manifest.PayloadIntegrity,
            managedWebView2);
    }

    /// <summary>
    /// Returns a validated WebView2 descriptor only for the native runtime with a managed contract,
    /// and null for classic shells. The legacy runtime must not declare contract fields. Any
    /// runtime other than the two known ones throws once any field is present, including a missing
    /// one reported as &lt;missing&gt;.
    /// </summary>
    private static ManagedWebView2Descriptor? ValidatePackageShellRuntimeContract(
        PackageBrisanexShell? brisanexShell,
        PayloadIntegrityManifest payloadIntegrity)
    {
        // No BrisanexShell section, or one with none of the three fields set, means a classic shell
        // with no managed WebView2 runtime.
        if (brisanexShell is null
            || (brisanexShell.Runtime is null
                && brisanexShell.ManagedRuntimeContractVersion is null
                && brisanexShell.WebView2 is null))
        {
            return null;
        }

        var runtime = brisanexShell.Runtime?.Trim();
        if (string.Equals(runtime, LegacyShellRuntime, StringComparison.OrdinalIgnoreCase))
        {
            if (brisanexShell.ManagedRuntimeContractVersion is not null
                || brisanexShell.WebView2 is not null)
            {
                throw new InvalidOperationException(
                    "Classic Shell packages must not declare a managed runtime contract.");
            }
            return null;
        }

        if (!string.Equals(runtime, NativeAsxosRuntime, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Shell package declares an unsupported runtime: " + (runtime ?? "<missing>") + ".");
        }
        // A native runtime with neither contract field set carries no managed WebView2 runtime and
        // is treated like a classic shell.
        if (brisanexShell.ManagedRuntimeContractVersion is null && brisanexShell.WebView2 is null)
        {
            return null;
        }

        if (brisanexShell.ManagedRuntimeContractVersion != ManagedRuntimeContractVersion)
        {
            throw new InvalidOperationException(
                "ASXOS package has an unsupported managed runtime contract version: "
                + (brisanexShell.ManagedRuntimeContractVersion?.ToString() ?? "<missing>") + ".");
        }

        var descriptor = brisanexShell.WebView2
                         ?? throw new InvalidOperationException(
                             "ASXOS package is missing the required brisanexShell.webView2 descriptor.");
        ValidateManagedWebView2Descriptor(descriptor, payloadIntegrity);
        return descriptor;
    }

    /// <summary>
    /// Checks the fixed-mode rules: required, no fallback, x64, a four-part numeric version, a
    /// 64-hex digest, positive counts and the exact signature policy. It then cross-checks the
    /// descriptor against the package integrity records under the runtime folder for file count,
    /// total size, required files, a locale pack and a canonical digest of those records.
    /// </summary>
    private static void ValidateManagedWebView2Descriptor(
        ManagedWebView2Descriptor descriptor,
        PayloadIntegrityManifest payloadIntegrity)
    {
        var webView2DirectoryRelativePath = ManagedRuntimeLayout.RequireWebView2Directory(
            descriptor.RelativePath,
            descriptor.Executable);
        if (!string.Equals(descriptor.Mode, "fixed", StringComparison.OrdinalIgnoreCase)
            || !descriptor.Required
            || descriptor.FallbackAllowed
            || !string.Equals(descriptor.Architecture, "x64", StringComparison.OrdinalIgnoreCase)
            || !IsFourPartNumericVersion(descriptor.Version)
            || descriptor.ContentDigestSha256 is not { Length: 64 }
            || !descriptor.ContentDigestSha256.All(Uri.IsHexDigit)
            || descriptor.FileCount <= 0
            || descriptor.SizeBytes <= 0
            || !string.Equals(
                descriptor.SignaturePolicy,
                ManagedWebView2SignaturePolicy,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "ASXOS brisanexShell.webView2 descriptor is invalid or permits Evergreen fallback.");
        }

        var integrityFiles = BuildComponentIntegrityMap(payloadIntegrity.Files
                                 ?? throw new InvalidOperationException(
                                     "Package install manifest has no payload integrity files."));
        var runtimePrefix = "app/" + webView2DirectoryRelativePath + "/";
        // Record paths lose the "app/<runtime folder>/" prefix and hashes are upper-cased, so the
        // canonical digest does not depend on the hex case used in the manifest. Ordinal sorting
        // makes the record order case-sensitive and stable.
        var runtimeRecords = integrityFiles
            .Where(pair => pair.Key.StartsWith(runtimePrefix, StringComparison.OrdinalIgnoreCase))
            .Select(pair => new ManagedWebView2IntegrityRecord(
                pair.Key[runtimePrefix.Length..],
                pair.Value.SizeBytes,
                pair.Value.Sha256.ToUpperInvariant()))
            .OrderBy(record => record.RelativePath, StringComparer.Ordinal)
            .ToArray();
        var totalBytes = 0L;
        foreach (var record in runtimeRecords)
        {
            totalBytes = checked(totalBytes + record.SizeBytes);
        }
        // For example, a descriptor claiming 3 files and 900 bytes fails against records totalling
        // 3 files and 850 bytes.
        if (runtimeRecords.Length != descriptor.FileCount || totalBytes != descriptor.SizeBytes)
        {
            throw new InvalidOperationException(
                $"ASXOS WebView2 layout metadata mismatch: descriptor={descriptor.FileCount}/{descriptor.SizeBytes}, integrity={runtimeRecords.Length}/{totalBytes}.");
        }

        var byPath = runtimeRecords.ToDictionary(
            record => record.RelativePath,
            StringComparer.OrdinalIgnoreCase);
        foreach (var requiredFile in new[]
                 {
                     ManagedWebView2ExecutableName,
                     "msedge.dll",
                     "msedge_elf.dll",
                     "icudtl.dat",
                     "resources.pak",
                     "v8_context_snapshot.bin",
                     descriptor.Version + ".manifest"
                 })
        {
            if (!byPath.TryGetValue(requiredFile, out var requiredRecord)
                || requiredRecord.SizeBytes <= 0)
            {
                throw new InvalidOperationException(
                    "ASXOS WebView2 integrity metadata is missing required file: " + requiredFile + ".");
            }
        }
        // Only files directly inside Locales count: "Locales/en.pak" qualifies, "Locales/x/en.pak"
        // does not.
        if (!runtimeRecords.Any(record =>
                record.RelativePath.StartsWith("Locales/", StringComparison.OrdinalIgnoreCase)
                && record.RelativePath["Locales/".Length..] is { Length: > 0 } localeLeaf
                && !localeLeaf.Contains('/')
                && localeLeaf.EndsWith(".pak", StringComparison.OrdinalIgnoreCase)
                && record.SizeBytes > 0))
        {
            throw new InvalidOperationException(
                "ASXOS WebView2 integrity metadata contains no direct Locales/*.pak resource.");
        }

        // Each record becomes one line "path|size|HASH" ending in a newline. For example
        // "msedge.dll|1234|AB…\n" is hashed together with the others as UTF-8 with SHA-256, and
        // the hex result is compared case-insensitively with the descriptor's digest.
        var contentDescription = new StringBuilder();
        foreach (var record in runtimeRecords)
        {
            contentDescription.Append(record.RelativePath)
                .Append('|')
                .Append(record.SizeBytes)
                .Append('|')
                .Append(record.Sha256)
                .Append('\n');
        }
        var actualDigest = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(contentDescription.ToString())));
        if (!string.Equals(actualDigest, descriptor.ContentDigestSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"ASXOS WebView2 canonical digest mismatch: descriptor={descriptor.ContentDigestSha256}, integrity={actualDigest}.");
        }
    }

    private static bool IsFourPartNumericVersion(string? value)
    {
        var parts = value?.Split('.');
        return parts?.Length == 4
               && parts.All(part => part.Length > 0 && part.All(char.IsAsciiDigit));
    }

    private static string VerifyPayloadVersion(
        string payloadDirectory,
        string executableName,
        string componentName,
        string expectedVersion)
    {
        if (!Version.TryParse(expectedVersion, out var expected))
        {
            throw new InvalidOperationException(
                "Requested version is invalid: " + expectedVersion);
        }

        var executablePath = Path.Combine(payloadDirectory, executableName);
        var actualVersionText = FileVersionInfo.GetVersionInfo(executablePath).FileVersion;
        if (!Version.TryParse(actualVersionText, out var actual))
        {
            throw new InvalidOperationException(componentName
                + " payload has unreadable version metadata: "
                + actualVersionText);
        }

        if (actual.Major != expected.Major ||
            actual.Minor != expected.Minor ||
            actual.Build != Math.Max(0, expected.Build))
        {
            throw new InvalidOperationException(
                $"{componentName} payload version mismatch: expected {expectedVersion}, found {actualVersionText}.");
        }

        return actualVersionText!;
    }

    /// <summary>
    /// Throws DirectoryNotFoundException, rather than a general error, for a missing directory.
    /// StageRelease catches exactly this type to rebuild the directory.
    /// </summary>
    private static void ValidateReadyRelease(
        string payloadRoot,
        ShellPayloadReleaseDescriptor descriptor)
    {
        var releaseDirectory = Path.Combine(payloadRoot, descriptor.Path);
        if (!Directory.Exists(releaseDirectory))
            throw new DirectoryNotFoundException(
                "Release directory is missing: " + descriptor.Path);
        ValidateReleaseDirectory(releaseDirectory, descriptor);
    }

    /// <summary>
    /// Validation runs first, so the ACL repair only ever touches a directory whose content has
    /// just been attested.
    /// </summary>
    private static void ValidateAndRepairReadyRelease(
        string payloadRoot,
        ShellPayloadReleaseDescriptor descriptor)
    {
        ValidateReadyRelease(payloadRoot, descriptor);
        RepairReadyReleaseManagedWebView2Acl(payloadRoot, descriptor);
    }

    /// <summary>
    /// Used on idempotent paths where a full hash pass is skipped. The stored selection must still
    /// match the READY descriptor field for field before the ACL is re-checked, and any gap in the
    /// selection's identity throws.
    /// </summary>
    private static void RepairSelectedReadyReleaseManagedWebView2Acl(
        string payloadRoot,
        string? version,
        string? releaseId,
        string? path,
        int? requiredRuntimeHostApi,
        string selectionName)
    {
        if (string.IsNullOrWhiteSpace(version)
            || string.IsNullOrWhiteSpace(releaseId)
            || string.IsNullOrWhiteSpace(path)
            || requiredRuntimeHostApi is null)
        {
            throw new InvalidOperationException(
                selectionName + " has incomplete immutable release identity.");
        }

        if (!ShellSharedPayloadLayout.TryReadReleaseDescriptor(
                payloadRoot,
                version,
                out var descriptor,
                out var failure)
            || descriptor is null)
        {
            throw new InvalidOperationException(
                $"{selectionName} release {version} is not READY: {failure}");
        }

        if (!string.Equals(descriptor.ReleaseId, releaseId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(descriptor.Version, version, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(descriptor.Path, path, StringComparison.OrdinalIgnoreCase)
            || descriptor.RequiredRuntimeHostApi != requiredRuntimeHostApi.Value)
        {
            throw new InvalidOperationException(
                selectionName + " metadata does not match READY release " + version + ".");
        }

        RepairReadyReleaseManagedWebView2Acl(payloadRoot, descriptor);
    }

    /// <summary>
    /// Re-reads the published manifest to learn whether the release has a managed WebView2 runtime.
    /// Classic releases return at once. For managed ones the ACL is asserted first and granted and
    /// re-verified only when the assertion fails, so a correct ACL is never rewritten.
    /// </summary>
    private static void RepairReadyReleaseManagedWebView2Acl(
        string payloadRoot,
        ShellPayloadReleaseDescriptor descriptor)
    {
        var releaseDirectory = Path.Combine(payloadRoot, descriptor.Path);
        var packageMetadata = ReadPackageMetadataFile(
            Path.Combine(releaseDirectory, "install-manifest.json"),
            descriptor.Version);
        AssertReadyReleasePackageMetadataMatchesDescriptor(packageMetadata, descriptor);
        if (packageMetadata.ManagedWebView2 is null)
        {
            return;
        }

        var runtimePath = Path.Combine(
            releaseDirectory,
            ManagedRuntimeLayout.RequireWebView2Directory(
                packageMetadata.ManagedWebView2.RelativePath,
                packageMetadata.ManagedWebView2.Executable));
        try
        {
            AssertManagedWebView2AppContainerAccess(runtimePath);
        }
        catch (InvalidOperationException)
        {
            // A mutable staging/intermediate release is not a READY release until
            // both this ACL and the exact integrity closure attest it.
            GrantAndVerifyManagedWebView2AppContainerAccess(runtimePath);
        }
    }

    /// <summary>
    /// Requires the fixed files, re-parses the published manifest against the descriptor, re-hashes
    /// every integrity-protected file and checks the integrity file's own hash. It also compares
    /// the executables' version texts with the stored ones. The last check is stricter than
    /// staging, which compared only major, minor and build.
    /// </summary>
    private static void ValidateReleaseDirectory(
        string releaseDirectory,
        ShellPayloadReleaseDescriptor descriptor)
    {
        var shellPath = Path.Combine(releaseDirectory, ShellExeName);
        var setupPath = Path.Combine(releaseDirectory, SetupExeName);
        var guardianPath = Path.Combine(releaseDirectory, "Guardian", GuardianExeName);
        var packageManifestPath = Path.Combine(releaseDirectory, "install-manifest.json");
        if (!File.Exists(shellPath)) throw new FileNotFoundException("READY release is missing BrisanexShell.exe.", shellPath);
        if (!File.Exists(setupPath)) throw new FileNotFoundException("READY release is missing BRISANEX.PlatformHost.exe.", setupPath);
        if (!File.Exists(guardianPath)) throw new FileNotFoundException("READY release is missing Guardian.", guardianPath);
        if (!File.Exists(packageManifestPath))
            throw new FileNotFoundException("READY release is missing its package install manifest.", packageManifestPath);

        var packageMetadata = ReadPackageMetadataFile(packageManifestPath, descriptor.Version);
        AssertReadyReleasePackageMetadataMatchesDescriptor(packageMetadata, descriptor);
        var integrityManifestSha256 = VerifyInstallIntegrityManifest(
            releaseDirectory,
            packageMetadata.PayloadIntegrity,
            packageMetadata.ManagedWebView2);
        if (!string.Equals(
                integrityManifestSha256,
                descriptor.IntegrityManifestSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "READY release integrity manifest hash does not match its catalog descriptor.");
        }

        var shellVersion = GetReadableFileVersion(
            shellPath,
            "Shell");
        var guardianVersion = GetReadableFileVersion(
            guardianPath,
            "Guardian");

        if (!string.Equals(shellVersion, descriptor.ShellVersion, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(guardianVersion, descriptor.GuardianVersion, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "READY release component versions do not match its catalog descriptor.");
        }
    }

    /// <summary>
    /// Compares the release id, the three API levels and the manifest hash against both hashes
    /// stored in the descriptor. Any difference means the published directory no longer holds the
    /// package the descriptor was created from.
    /// </summary>
    private static void AssertReadyReleasePackageMetadataMatchesDescriptor(
        PackageReleaseMetadata packageMetadata,
        ShellPayloadReleaseDescriptor descriptor)
    {
        if (!string.Equals(
                packageMetadata.ReleaseId,
                descriptor.ReleaseId,
                StringComparison.OrdinalIgnoreCase)
            || packageMetadata.RequiredRuntimeHostApi
            != descriptor.RequiredRuntimeHostApi
            || packageMetadata.GuardianReadinessApi
            != descriptor.GuardianReadinessApi
            || packageMetadata.AccessClientApi
            != descriptor.AccessClientApi
            || !string.Equals(
                packageMetadata.ManifestSha256,
                descriptor.PackageSha256,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                packageMetadata.ManifestSha256,
                descriptor.InstallManifestSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "READY release metadata does not match its catalog descriptor.");
        }
    }

    /// <summary>
    /// install-integrity.json in the release directory must agree with the package manifest: the
    /// same WebView2 declaration, or none for classic shells, and the same per-path size and hash
    /// for every app and Guardian record. Every listed file is then re-hashed on disk. The return
    /// value is the SHA-256 of the integrity file itself, which the descriptor stores.
    /// </summary>
    private static string VerifyInstallIntegrityManifest(
        string releaseDirectory,
        PayloadIntegrityManifest packageIntegrity,
        ManagedWebView2Descriptor? expectedManagedWebView2)
    {
        var integrityPath = Path.Combine(releaseDirectory, "install-integrity.json");
        if (!File.Exists(integrityPath))
            throw new FileNotFoundException("Shell payload has no install-integrity.json.", integrityPath);

        PayloadIntegrityManifest? integrity;
        try
        {
            integrity = JsonSerializer.Deserialize<PayloadIntegrityManifest>(
                File.ReadAllText(integrityPath),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Shell install-integrity.json is unreadable.", ex);
        }

        // A null document or algorithm fails the comparison first, so Files is only read from a
        // non-null document.
        if (!string.Equals(integrity?.Algorithm, "SHA256", StringComparison.OrdinalIgnoreCase)
            || integrity.Files is not { Count: > 0 })
        {
            throw new InvalidOperationException("Shell install-integrity.json must use SHA256.");
        }

        var integrityManagedWebView2 = integrity.Release?.WebView2;
        if (expectedManagedWebView2 is null
            ? integrityManagedWebView2 is not null
            : integrityManagedWebView2 is null
                || !ManagedWebView2DescriptorsMatch(
                    expectedManagedWebView2,
                    integrityManagedWebView2))
        {
            throw new InvalidOperationException(
                expectedManagedWebView2 is null
                    ? "Classic Shell install-integrity.json must not declare a managed WebView2 runtime."
                    : "Package install-manifest.json and app install-integrity.json declare different WebView2 runtimes.");
        }

        var files = BuildComponentIntegrityMap(integrity.Files);
        var packageFiles = BuildComponentIntegrityMap(packageIntegrity.Files);
        // Host-component records are dropped from both maps, so only app and Guardian records must
        // agree.
        if (files.Count == 0 || files.Count != packageFiles.Count
            || files.Any(pair => !packageFiles.TryGetValue(pair.Key, out var packageFile)
                || packageFile.SizeBytes != pair.Value.SizeBytes
                || !string.Equals(packageFile.Sha256, pair.Value.Sha256, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "Package install-manifest.json and app install-integrity.json do not describe the same payload.");
        }

        // PlatformHost must be listed under the app component, since records filed under the host
        // component are dropped from the map.
        var shellPath = NormalizeIntegrityPath("app/BrisanexShell.exe");
        var hostPath = NormalizeIntegrityPath("app/BRISANEX.PlatformHost.exe");
        var guardianPath = NormalizeIntegrityPath("guardian/Nexus.Shell.Guardian.exe");
        if (!files.ContainsKey(shellPath) || !files.ContainsKey(hostPath) || !files.ContainsKey(guardianPath))
        {
            throw new InvalidOperationException(
                "Integrity metadata does not cover Shell, PlatformHost, and Guardian executables.");
        }

        foreach (var record in files)
        {
            var absolutePath = ResolveIntegrityPath(releaseDirectory, record.Key);
            // A path that ResolveIntegrityPath cannot place inside the release counts as missing.
            if (absolutePath is null || !File.Exists(absolutePath))
                throw new InvalidOperationException(
                    "Integrity-protected payload file is missing: " + record.Key);
            var file = new FileInfo(absolutePath);
            var actualSha256 = ComputeSha256(absolutePath);
            if (file.Length != record.Value.SizeBytes
                || !string.Equals(actualSha256, record.Value.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Payload integrity mismatch: " + record.Key);
            }
        }

        return ComputeSha256(integrityPath);
    }

    /// <summary>
    /// Relative path and executable compare with either slash direction. Version and signature
    /// policy compare ordinally, and the remaining text fields ignore case.
    /// </summary>
    private static bool ManagedWebView2DescriptorsMatch(
        ManagedWebView2Descriptor left,
        ManagedWebView2Descriptor right)
        => string.Equals(left.Mode, right.Mode, StringComparison.OrdinalIgnoreCase)
           && left.Required == right.Required
           && left.FallbackAllowed == right.FallbackAllowed
           && string.Equals(left.RelativePath?.Replace('\\', '/'), right.RelativePath?.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.Executable?.Replace('\\', '/'), right.Executable?.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.Version, right.Version, StringComparison.Ordinal)
           && string.Equals(left.Architecture, right.Architecture, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.ContentDigestSha256, right.ContentDigestSha256, StringComparison.OrdinalIgnoreCase)
           && left.FileCount == right.FileCount
           && left.SizeBytes == right.SizeBytes
           && string.Equals(left.SignaturePolicy, right.SignaturePolicy, StringComparison.Ordinal);

    /// <summary>
    /// Grants only read+execute inheritance to Microsoft's two AppContainer
    /// broker SIDs, first by S-1-15-2-2 (ALL RESTRICTED APPLICATION PACKAGES)
    /// and then by S-1-15-2-1 (ALL APPLICATION PACKAGES). The ACE deliberately
    /// has no write rights and grants no package-level capabilities.
    ///
    /// The operation succeeds only after an independent DACL re-read verifies
    /// both allow ACEs.
    /// </summary>
    internal static void GrantAndVerifyManagedWebView2AppContainerAccess(string runtimePath)
    {
        // Non-Windows hosts fail here instead of staging a managed runtime without its ACL.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "ASXOS managed WebView2 staging requires Windows ACL support.");
        }

        GrantAndVerifyManagedWebView2AppContainerAccessWindows(runtimePath);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void GrantAndVerifyManagedWebView2AppContainerAccessWindows(
        string runtimePath)
    {
        var directory = new DirectoryInfo(Path.GetFullPath(runtimePath));
        if (!directory.Exists)
        {
            throw new DirectoryNotFoundException(
                "ASXOS managed WebView2 runtime is missing: " + directory.FullName);
        }

        // Only the access-rule section is read and written back, so owner and audit settings are
        // left as they are.
        var security = directory.GetAccessControl(AccessControlSections.Access);
        var requiredRights = FileSystemRights.ReadAndExecute;
        var inheritanceFlags = InheritanceFlags.ContainerInherit
                               | InheritanceFlags.ObjectInherit;
        // No propagation flags together with both inherit flags make the rule apply to the folder
        // itself, its subfolders and its files.
        const PropagationFlags propagationFlags = PropagationFlags.None;
        string[] brokerSids =
        [
            AllRestrictedApplicationPackagesSid,
            AllApplicationPackagesSid
        ];
        foreach (var sidValue in brokerSids)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sidValue),
                requiredRights,
                inheritanceFlags,
                propagationFlags,
                AccessControlType.Allow));
        }

        // The DACL is written once with both rules and then re-read from disk by the assertion, so
        // a write that did not take effect still fails.
        directory.SetAccessControl(security);
        AssertManagedWebView2AppContainerAccessWindows(directory.FullName);
    }

    internal static void AssertManagedWebView2AppContainerAccess(string runtimePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "ASXOS managed WebView2 ACL verification requires Windows.");
        }

        AssertManagedWebView2AppContainerAccessWindows(runtimePath);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void AssertManagedWebView2AppContainerAccessWindows(string runtimePath)
    {
        var directory = new DirectoryInfo(Path.GetFullPath(runtimePath));
        if (!directory.Exists)
        {
            throw new DirectoryNotFoundException(
                "ASXOS managed WebView2 runtime is missing: " + directory.FullName);
        }

        var requiredRights = FileSystemRights.ReadAndExecute;
        var requiredInheritance = InheritanceFlags.ContainerInherit
                                  | InheritanceFlags.ObjectInherit;
        // Inherited rules count, so access inherited from a parent folder satisfies the check
        // without an explicit rule.
        var rules = directory.GetAccessControl(AccessControlSections.Access)
            .GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .ToArray();
        foreach (var sidValue in new[]
                 {
                     AllRestrictedApplicationPackagesSid,
                     AllApplicationPackagesSid
                 })
        {
            // The rights test is a superset test: a rule granting full control also passes. The
            // rule must inherit to both subfolders and files.
            var hasInheritableAllow = rules.Any(rule =>
                rule.IdentityReference is SecurityIdentifier sid
                && string.Equals(sid.Value, sidValue, StringComparison.Ordinal)
                && rule.AccessControlType == AccessControlType.Allow
                && (rule.FileSystemRights & requiredRights) == requiredRights
                && (rule.InheritanceFlags & requiredInheritance) == requiredInheritance);
            if (!hasInheritableAllow)
            {
                throw new InvalidOperationException(
                    "ASXOS WebView2 runtime ACL is missing inheritable read/execute access for AppContainer SID " + sidValue + ".");
            }
        }
    }

    /// <summary>
    /// Builds a path-to-record map per component. Host records are skipped, and anything other than
    /// app or guardian throws. Each path's first segment must equal its component, so guardian with
    /// "app/x.dll" is rejected. Hashes must be 64 hex digits and sizes present and non-negative.
    /// Keys compare case-insensitively, so "app/A.dll" and "app\a.dll" are duplicates.
    /// </summary>
    private static Dictionary<string, PayloadIntegrityRecord> BuildComponentIntegrityMap(
        IEnumerable<PayloadIntegrityFile> files)
    {
        var records = new Dictionary<string, PayloadIntegrityRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var component = file.Component?.Trim().ToLowerInvariant();
            if (string.Equals(component, "host", StringComparison.OrdinalIgnoreCase))
                continue;
            if (component is not "app" and not "guardian")
                throw new InvalidOperationException("Unknown integrity component: " + component);
            var path = NormalizeIntegrityPath(file.Path);
            var prefix = path.Split('/', 2, StringSplitOptions.RemoveEmptyEntries)[0];
            if (!string.Equals(prefix, component, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Integrity path {file.Path} does not belong to component {component}.");
            if (string.IsNullOrWhiteSpace(file.Sha256)
                || file.Sha256.Length != 64
                || !file.Sha256.All(Uri.IsHexDigit)
                || file.SizeBytes is not { } sizeBytes
                || sizeBytes < 0
                || !records.TryAdd(path, new PayloadIntegrityRecord(
                    file.Sha256,
                    file.SizeBytes.Value)))
            {
                throw new InvalidOperationException(
                    "Invalid or duplicate integrity record: " + file.Path);
            }
        }

        return records;
    }

    /// <summary>
    /// Rejects rooted paths and requires at least two segments with no empty or dot ones.
    /// "app\sub\x.dll" becomes "app/sub/x.dll", while "app" alone or "app/../x" throws.
    /// </summary>
    private static string NormalizeIntegrityPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith('/') || path.StartsWith('\\') || Path.IsPathRooted(path))
            throw new InvalidOperationException("Integrity record path is invalid: " + path);
        var segments = path.Replace('\\', '/').Split('/');
        if (segments.Length < 2 || segments.Any(segment =>
                string.IsNullOrWhiteSpace(segment) || segment is "." or ".."))
        {
            throw new InvalidOperationException("Integrity record path escapes the release: " + path);
        }

        return string.Join('/', segments);
    }

    /// <summary>
    /// Maps the first segment to the release directory (app) or its Guardian folder (guardian) and
    /// returns null for anything else. After combining, the full path must stay under that root, so
    /// a path that resolves outside it also gives null.
    /// </summary>
    private static string? ResolveIntegrityPath(string releaseDirectory, string manifestPath)
    {
        var parts = manifestPath.Split(
            '/',
            2,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2) return null;
        string? root = parts[0].ToLowerInvariant() switch
        {
            "app" => releaseDirectory,
            "guardian" => Path.Combine(releaseDirectory, "Guardian"),
            _ => null
        };
        if (root is null)
            return null;
        var rootFull = Path.GetFullPath(root);
        var prefix = rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(root, parts[1]));
        if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;
        return candidate;
    }

    /// <summary>
    /// Returns the raw version text, not a parsed value, because ValidateReleaseDirectory compares
    /// it as text with the descriptor.
    /// </summary>
    private static string GetReadableFileVersion(string filePath, string componentName)
    {
        var version = FileVersionInfo.GetVersionInfo(filePath).FileVersion;
        if (!Version.TryParse(version, out _))
            throw new InvalidOperationException(
                componentName + " has unreadable version metadata: " + version);
        return version;
    }

    /// <summary>
    /// Facts taken from one validated install manifest. ManagedWebView2 is null for classic shells.
    /// </summary>
    private sealed record PackageReleaseMetadata(
        string ManifestPath,
        string ManifestSha256,
        string ReleaseId,
        int RequiredRuntimeHostApi,
        int GuardianReadinessApi,
        int AccessClientApi,
        PayloadIntegrityManifest PayloadIntegrity,
        ManagedWebView2Descriptor? ManagedWebView2);

    /// <summary>
    /// Bound from install-manifest.json with web (camelCase) naming. Only the fields read by
    /// ReadPackageMetadataFile are declared.
    /// </summary>
    private sealed class PackageInstallManifest
    {
        public int SchemaVersion { get; init; }
        public PackageReleaseIdentity? Release { get; init; }
        public PackageCompatibility? Compatibility { get; init; }
        public PackageBrisanexShell? BrisanexShell { get; init; }
        public PayloadIntegrityManifest? PayloadIntegrity { get; init; }
    }

    /// <summary>
    /// Runtime selects the classic or native path. The other two fields must be absent for classic
    /// shells.
    /// </summary>
    private sealed class PackageBrisanexShell
    {
        public string? Runtime { get; init; }
        public int? ManagedRuntimeContractVersion { get; init; }
        public ManagedWebView2Descriptor? WebView2 { get; init; }
    }

    /// <summary>
    /// Shared by the package manifest and the integrity file, so ManagedWebView2DescriptorsMatch
    /// can compare the two declarations field by field.
    /// </summary>
    private sealed class ManagedWebView2Descriptor
    {
        public string? Mode { get; init; }
        public bool Required { get; init; }
        public bool FallbackAllowed { get; init; }
        public string? RelativePath { get; init; }
        public string? Executable { get; init; }
        public string? Version { get; init; }
        public string? Architecture { get; init; }
        public string? ContentDigestSha256 { get; init; }
        public int FileCount { get; init; }
        public long SizeBytes { get; init; }
        public string? SignaturePolicy { get; init; }
    }

    private sealed class PackageReleaseIdentity
    {
        public string? ReleaseId { get; init; }
        public string? Version { get; init; }
    }

    private sealed class PackageCompatibility
    {
        public int? RequiredRuntimeHostApi { get; init; }
        public int? GuardianReadinessApi { get; init; }
        public int? AccessClientApi { get; init; }
    }

    /// <summary>
    /// Used for both the manifest's integrity section and install-integrity.json. Release is read
    /// only from the latter.
    /// </summary>
    private sealed class PayloadIntegrityManifest
    {
        public string Algorithm { get; init; } = string.Empty;
        public PayloadIntegrityRelease? Release { get; init; }
        public List<PayloadIntegrityFile> Files { get; init; } = new();
    }

    private sealed class PayloadIntegrityRelease
    {
        public ManagedWebView2Descriptor? WebView2 { get; init; }
    }

    /// <summary>
    /// SizeBytes is nullable so that a missing size is rejected by BuildComponentIntegrityMap
    /// instead of defaulting to 0.
    /// </summary>
    private sealed class PayloadIntegrityFile
    {
        public string Path { get; init; } = string.Empty;
        public string Sha256 { get; init; } = string.Empty;
        public string? Component { get; init; }
        public long? SizeBytes { get; init; }
    }

    private sealed record PayloadIntegrityRecord(string Sha256, long SizeBytes);

    private sealed record ManagedWebView2IntegrityRecord(
        string RelativePath,
        long SizeBytes,
        string Sha256);

    /// <summary>
    /// Produces upper-case hex. Every comparison with stored hashes ignores case.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Keeps letters, digits, hyphens and underscores, up to 48 characters, so the id can be used
    /// in a directory name. An id with none of these becomes "operation".
    /// </summary>
    private static string GetOperationFileToken(string operationId)
    {
        var safe = new string(operationId.Where(character => char.IsLetterOrDigit(character)
                                                             || character is '-' or '_')
            .Take(48)
            .ToArray());
        return safe.Length == 0 ? "operation" : safe;
    }

    /// <summary>
    /// Leaves out OperationId, PublishedAtUtc and SchemaVersion, so only the content and
    /// compatibility identity must match.
    /// </summary>
    private static bool DescriptorsIdentifySameRelease(
        ShellPayloadReleaseDescriptor left,
        ShellPayloadReleaseDescriptor right)
        => string.Equals(left.ReleaseId, right.ReleaseId, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.Version, right.Version, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.Path, right.Path, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.ShellVersion, right.ShellVersion, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.GuardianVersion, right.GuardianVersion, StringComparison.OrdinalIgnoreCase)
           && left.RequiredRuntimeHostApi == right.RequiredRuntimeHostApi
           && left.GuardianReadinessApi == right.GuardianReadinessApi
           && left.AccessClientApi == right.AccessClientApi
           && string.Equals(left.PackageSha256, right.PackageSha256, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.InstallManifestSha256, right.InstallManifestSha256, StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.IntegrityManifestSha256, right.IntegrityManifestSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The fields a pointer copies from its descriptor. Schema 2 is required because earlier
    /// pointers carry no release id.
    /// </summary>
    private static bool PointerMatchesDescriptor(
        ShellPayloadPointer pointer,
        ShellPayloadReleaseDescriptor descriptor)
        => pointer.SchemaVersion == 2
           && string.Equals(pointer.ReleaseId, descriptor.ReleaseId, StringComparison.OrdinalIgnoreCase)
           && string.Equals(pointer.Version, descriptor.Version, StringComparison.OrdinalIgnoreCase)
           && string.Equals(pointer.Path, descriptor.Path, StringComparison.OrdinalIgnoreCase)
           && pointer.RequiredRuntimeHostApi == descriptor.RequiredRuntimeHostApi;

    /// <summary>
    /// Swallows every error, so cleanup of staging leftovers never masks the exception that ended
    /// StageRelease.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates the whole directory tree first so every file has its parent. Overwrite lets the
    /// Guardian copy replace same-named files already placed by the shell copy.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, dir);
            Directory.CreateDirectory(Path.Combine(destination, rel));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            File.Copy(file, Path.Combine(destination, rel), overwrite: true);
        }
    }
}
