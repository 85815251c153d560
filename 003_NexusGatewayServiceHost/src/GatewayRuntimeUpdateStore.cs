/*
 * Persists the hosted update worker's progress as one JSON file under a runtime state root, and
 * writes downloaded manifests into a downloads folder beneath it. GatewayRuntimeUpdatePaths fixes
 * that layout, and it derives the package and manifest file names for each release from the
 * release id. Save validates a state record, serializes it, caps it at 64 KiB, and writes it
 * through a temporary file that is then moved over the target. As a result, the file on disk is
 * always either the old version or the complete new one. A state's package and manifest paths must
 * equal its release's candidate paths, which sit directly inside the downloads folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nexus.Gateway.Core.RuntimeHost;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Validate enforces the record's rules: TransactionId is non-empty exactly when Phase is Accepted,
/// Attempt ranges from 1 to 32, and UpdatedAtUtc has a zero offset.
/// </summary>
internal sealed record GatewayRuntimeUpdateWorkerState
{
    public required int SchemaVersion { get; init; }
    public required Guid PlanId { get; init; }
    public required Guid ReleaseId { get; init; }
    public required string TargetVersion { get; init; }
    public required GatewayUpdateChannel Channel { get; init; }
    public required string PackageUrl { get; init; }
    public required string PackageSha256 { get; init; }
    public required long PackageSizeBytes { get; init; }
    public required string PackagePath { get; init; }
    public required string ManifestPath { get; init; }
    public required string ManifestSha256 { get; init; }
    public required GatewayRuntimeUpdateWorkerPhase Phase { get; init; }
    public Guid? TransactionId { get; init; }
    public required int Attempt { get; init; }
    public required string CorrelationId { get; init; }
    public required DateTimeOffset UpdatedAtUtc { get; init; }
}

internal sealed class GatewayRuntimeUpdatePaths
{
    private const string StateFileName = "hosted-update-worker.v1.json";

    /// <summary>
    /// Uses the machine-wide root chosen by ResolveRuntimeStateRoot.
    /// </summary>
    public GatewayRuntimeUpdatePaths()
        : this(ResolveRuntimeStateRoot())
    {
    }

    /// <summary>
    /// A relative root is rejected, and GetFullPath then normalizes the root so that later
    /// full-path comparisons against DownloadsRoot line up.
    /// </summary>
    internal GatewayRuntimeUpdatePaths(string stateRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateRoot);
        if (!Path.IsPathFullyQualified(stateRoot))
        {
            throw new ArgumentException("RuntimeHost state root must be absolute.", nameof(stateRoot));
        }

        StateRoot = Path.GetFullPath(stateRoot);
        DownloadsRoot = Path.Combine(StateRoot, "downloads");
        WorkerStatePath = Path.Combine(StateRoot, StateFileName);
    }

    public string StateRoot { get; }
    public string DownloadsRoot { get; }
    public string WorkerStatePath { get; }

    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens, so each release maps to gateway-&lt;32
    /// hex&gt;.zip and gateway-&lt;32 hex&gt;.manifest-v2.json in DownloadsRoot.
    /// </summary>
    public (string PackagePath, string ManifestPath) CandidatePaths(Guid releaseId)
    {
        if (releaseId == Guid.Empty)
        {
            throw new ArgumentException("Release ID is required.", nameof(releaseId));
        }

        var suffix = releaseId.ToString("N");
        return (
            Path.Combine(DownloadsRoot, $"gateway-{suffix}.zip"),
            Path.Combine(DownloadsRoot, $"gateway-{suffix}.manifest-v2.json"));
    }

    /// <summary>
    /// Falls back to C:\ProgramData when PROGRAMDATA is unset, blank or relative, so the result is
    /// always &lt;root&gt;\Nexus\Gateway\runtime.
    /// </summary>
    internal static string ResolveRuntimeStateRoot()
    {
        var programData = Environment.GetEnvironmentVariable("PROGRAMDATA");
        var root = !string.IsNullOrWhiteSpace(programData) && Path.IsPathFullyQualified(programData)
            ? programData
            : @"C:\ProgramData";
        return Path.Combine(root, "Nexus", "Gateway", "runtime");
    }
}

internal sealed class GatewayRuntimeUpdateStore
{
    /// <summary>
    /// Validate rejects a state whose SchemaVersion differs from this value in any way.
    /// </summary>
    public const int SchemaVersion = 1;
    /// <summary>
    /// This cap on the serialized state also sets the FileStream buffer size in WriteAtomically.
    /// </summary>
    private const int MaxStateBytes = 64 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    private readonly GatewayRuntimeUpdatePaths _paths;

    public GatewayRuntimeUpdateStore(GatewayRuntimeUpdatePaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    /// <summary>
    /// Validation runs before serializing, so an invalid record never reaches disk, and an empty or
    /// oversized payload is refused as well.
    /// </summary>
    public void Save(GatewayRuntimeUpdateWorkerState state)
    {
        Validate(state);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        if (bytes.Length <= 0 || bytes.Length > MaxStateBytes)
        {
            throw new InvalidDataException("Runtime update worker state size is invalid.");
        }
        WriteAtomically(_paths.WorkerStatePath, bytes);
    }

    /// <summary>
    /// Manifest bytes must be non-empty and within the contract's MaxContractBytes, and the path
    /// must lie directly inside the downloads folder.
    /// </summary>
    public void SaveManifest(string path, ReadOnlySpan<byte> manifestBytes)
    {
        EnsureCanonicalDownloadPath(path);
        if (manifestBytes.Length <= 0 || manifestBytes.Length > GatewayRuntimeContractVersions.MaxContractBytes)
        {
            throw new InvalidDataException("Runtime manifest size is invalid.");
        }
        WriteAtomically(path, manifestBytes);
    }

    /// <summary>
    /// Does nothing when no state file exists.
    /// </summary>
    public void Clear()
    {
        if (File.Exists(_paths.WorkerStatePath))
        {
            File.Delete(_paths.WorkerStatePath);
        }
    }

    /// <summary>
    /// An empty ReleaseId makes CandidatePaths throw ArgumentException here, before the
    /// InvalidDataException checks below. On the transaction rule, Accepted with a null
    /// TransactionId gives true != false and throws, and any other phase with a non-empty id throws
    /// too.
    /// </summary>
    internal void Validate(GatewayRuntimeUpdateWorkerState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var candidatePaths = _paths.CandidatePaths(state.ReleaseId);
        var hasTransaction = state.Phase == GatewayRuntimeUpdateWorkerPhase.Accepted;
        if (
            state.SchemaVersion != SchemaVersion
            || state.PlanId == Guid.Empty
            || state.ReleaseId == Guid.Empty
            || string.IsNullOrWhiteSpace(state.TargetVersion)
            || state.TargetVersion.Length > 128
            || string.IsNullOrWhiteSpace(state.PackageUrl)
            || state.PackageUrl.Length > 2048
            || state.PackageSizeBytes <= 0
            || !IsSha256(state.PackageSha256)
            || !IsSha256(state.ManifestSha256)
            || !String.Equals(Path.GetFullPath(state.PackagePath), candidatePaths.PackagePath, StringComparison.OrdinalIgnoreCase)
            || !String.Equals(Path.GetFullPath(state.ManifestPath), candidatePaths.ManifestPath, StringComparison.OrdinalIgnoreCase)
            || state.Attempt is < 1 or > 32
            || string.IsNullOrWhiteSpace(state.CorrelationId)
            || state.CorrelationId.Length > 64
            || state.UpdatedAtUtc == default
            || state.UpdatedAtUtc.Offset != TimeSpan.Zero
            || hasTransaction != (state.TransactionId is { } transactionId && transactionId != Guid.Empty))
        {
            throw new InvalidDataException("Runtime update worker state is invalid.");
        }
        // The equality checks above resolve relative paths against the working directory, so this
        // call separately requires the stored paths to be fully qualified.
        EnsureCanonicalDownloadPath(state.PackagePath);
        EnsureCanonicalDownloadPath(state.ManifestPath);
    }

    /// <summary>
    /// The prefix test carries a trailing separator so that a sibling such as downloads2 fails, and
    /// the parent test rejects subfolders: &lt;downloads&gt;\sub\a.zip passes the prefix test but
    /// has ...\sub as its parent.
    /// </summary>
    private void EnsureCanonicalDownloadPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!Path.IsPathFullyQualified(path))
        {
            throw new InvalidDataException("Runtime update path must be absolute.");
        }
        var fullPath = Path.GetFullPath(path);
        var downloadsRoot = Path.GetFullPath(_paths.DownloadsRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (
            !fullPath.StartsWith(downloadsRoot, StringComparison.OrdinalIgnoreCase)
            || !String.Equals(Path.GetDirectoryName(fullPath), _paths.DownloadsRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Runtime update path is outside the canonical downloads directory.");
        }
    }

    /// <summary>
    /// The temporary file is created next to the target, so the final move is a rename within one
    /// folder. CreateNew with a fresh guid avoids clashing with another writer's temporary file.
    /// </summary>
    private static void WriteAtomically(string path, ReadOnlySpan<byte> bytes)
    {
        var fullPath = Path.GetFullPath(path);
        var parent = Path.GetDirectoryName(fullPath);
        if (parent is null)
        {
            throw new InvalidDataException("Runtime update path has no parent directory.");
        }
        Directory.CreateDirectory(parent);
        var temporaryPath = Path.Combine(parent, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, MaxStateBytes, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                // Flushing to disk before the move ensures the renamed file already holds all its
                // bytes.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this delete only
            // removes leftovers from a failed write. Its IO and access errors are swallowed so
            // they cannot mask the original exception.
            try { File.Delete(temporaryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Requires exactly 64 hex digits, in either case.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Web defaults give camelCase property names, and enums are written as camelCase strings with
    /// integer values refused. Unknown members, comments, trailing commas and quoted numbers are
    /// rejected, and nesting is capped at depth 16.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() =>
        new(JsonSerializerDefaults.Web)
        {
            AllowTrailingCommas = false,
            MaxDepth = 16,
            NumberHandling = JsonNumberHandling.Strict,
            PropertyNameCaseInsensitive = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) }
        };
}
