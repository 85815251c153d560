/*
 * Keeps one JSON snapshot of a player's club preferences per club and player pair, stored as a
 * ".v1.json" file under a root directory. Reads and saves for the same pair are serialized by a
 * per-key SemaphoreSlim. GetAsync returns null when the file is missing or fails size, contract or
 * identity checks, logging a warning for a bad file. SaveAsync validates and serializes first,
 * then under the lock rejects older or conflicting revisions and writes through a temporary file
 * moved over the entry. GetReferencedAssetHashesAsync scans every entry file without locks to
 * collect wallpaper hashes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Thrown by SaveAsync when an incoming snapshot has a lower revision than the stored one, or the
/// same revision with a different Version.
/// </summary>
public sealed class StalePlayerClubPreferenceCacheException : Exception
{
    public StalePlayerClubPreferenceCacheException(string message) : base(message)
    {
    }
}

public sealed class GatewayPlayerClubPreferencesCacheStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _rootPath;
    /// <summary>
    /// One gate per key, created on first use and not removed by this class, so the dictionary
    /// grows with each distinct pair seen.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();
    private readonly ILogger<GatewayPlayerClubPreferencesCacheStore> _logger;

    public GatewayPlayerClubPreferencesCacheStore(
        GatewayStoragePaths paths,
        ILogger<GatewayPlayerClubPreferencesCacheStore> logger)
        : this(paths.PlayerClubPreferencesPath, logger)
    {
    }

    internal GatewayPlayerClubPreferencesCacheStore(
        string rootPath,
        ILogger<GatewayPlayerClubPreferencesCacheStore> logger)
    {
        // Resolved once here, so later path combinations ignore any change to the current
        // directory.
        _rootPath = Path.GetFullPath(rootPath);
        _logger = logger;
        // Ensures the directory exists so the enumeration in GetReferencedAssetHashesAsync works
        // on a fresh store.
        Directory.CreateDirectory(_rootPath);
    }

    public async Task<PlayerClubPreferencesSnapshotV1?> GetAsync(
        int clubId,
        long playerUserId,
        CancellationToken cancellationToken = default)
    {
        ValidateKey(clubId, playerUserId);
        var key = BuildKey(clubId, playerUserId);
        var gate = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        // If cancellation throws here, the gate was never acquired, and the finally below is not
        // entered to release it.
        await gate.WaitAsync(cancellationToken);
        try
        {
            var path = GetPath(key);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var length = new FileInfo(path).Length;
                // Rejects empty files and files over 65,536 bytes, the same cap SaveAsync applies
                // before writing.
                if (length <= 0 || length > 64 * 1024)
                {
                    throw new InvalidDataException("Player club preference cache size is invalid.");
                }

                await using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    16 * 1024,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                var snapshot = await JsonSerializer.DeserializeAsync<PlayerClubPreferencesSnapshotV1>(stream, JsonOptions, cancellationToken);
                // Catches a file whose contents name a different club or player than its file
                // name.
                if (!IsValidForKey(snapshot, clubId, playerUserId))
                {
                    throw new InvalidDataException("Player club preference cache identity is invalid.");
                }

                return snapshot;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Reached for I/O, JSON, size or identity failures; cancellation from the caller's
                // token is excluded by the filter and propagates instead.
                _logger.LogWarning(
                    ex,
                    "Player club preference cache entry is invalid. ClubId={ClubId} PlayerUserId={PlayerUserId}",
                    clubId,
                    playerUserId);
            }

            // A bad entry is logged and reported as a miss; the file stays on disk until a later
            // save replaces it.
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(
        PlayerClubPreferencesSnapshotV1? snapshot,
        CancellationToken cancellationToken = default)
    {
        if (!PlayerClubPreferencesContractV1Validator.IsValidSnapshot(snapshot))
        {
            throw new InvalidDataException("Player club preference snapshot is invalid.");
        }

        var key = BuildKey(snapshot!.ClubId, snapshot.PlayerUserId);
        // Serialization happens before the lock, so the gate is held only for the revision check
        // and the write.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonOptions);
        if (bytes.Length > 64 * 1024)
        {
            throw new InvalidDataException("Player club preference snapshot is oversized.");
        }
        var gate = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // The gate is already held here. Parse or read errors from this call propagate out of
            // SaveAsync. An entry whose identity does not match counts as absent, so it can be
            // overwritten.
            var existing = await ReadWithoutLockAsync(snapshot.ClubId, snapshot.PlayerUserId, cancellationToken);
            if (existing != null)
            {
                // With a stored revision of 5, incoming 4 throws, incoming 5 with the same Version
                // is rewritten, and incoming 6 replaces it.
                if (snapshot.Revision < existing.Revision)
                {
                    throw new StalePlayerClubPreferenceCacheException("Stale preference revision cannot replace a newer cache entry.");
                }

                if (snapshot.Revision == existing.Revision
                    && !string.Equals(snapshot.Version, existing.Version, StringComparison.Ordinal))
                {
                    throw new StalePlayerClubPreferenceCacheException("Equal preference revision has a different content hash.");
                }
            }

            // The write happens under the same gate as the check, so two saves for one key in this
            // process cannot both pass the check against the old entry.
            await WriteAtomicAsync(GetPath(key), bytes, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlySet<string>> GetReferencedAssetHashesAsync(CancellationToken cancellationToken = default)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Temporary files end in ".tmp" and do not match this pattern. The atomic move means each
        // matched file holds either the old or the new content.
        foreach (var path in Directory.EnumerateFiles(_rootPath, "*.v1.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Oversized files are skipped without logging.
                if (new FileInfo(path).Length > 64 * 1024)
                {
                    continue;
                }

                var json = await File.ReadAllTextAsync(path, cancellationToken);
                var snapshot = JsonSerializer.Deserialize<PlayerClubPreferencesSnapshotV1>(json, JsonOptions);
                // Only valid snapshots with a wallpaper hash contribute. The set ignores case, so
                // "AB" and "ab" count once.
                if (PlayerClubPreferencesContractV1Validator.IsValidSnapshot(snapshot)
                    && snapshot!.WallpaperHash != null)
                {
                    result.Add(snapshot.WallpaperHash);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One unreadable file is logged at debug level and skipped, so the scan continues.
                _logger.LogDebug(ex, "Skipped invalid preference asset reference. Path={Path}", path);
            }
        }

        return result;
    }

    private async Task<PlayerClubPreferencesSnapshotV1?> ReadWithoutLockAsync(
        int clubId,
        long playerUserId,
        CancellationToken cancellationToken)
    {
        var path = GetPath(BuildKey(clubId, playerUserId));
        if (!File.Exists(path))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(path, cancellationToken);
        var snapshot = JsonSerializer.Deserialize<PlayerClubPreferencesSnapshotV1>(json, JsonOptions);
        return IsValidForKey(snapshot, clubId, playerUserId) ? snapshot : null;
    }

    private static async Task WriteAtomicAsync(string destination, byte[] bytes, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The GUID suffix gives each save its own temporary name beside the target, so the move
        // stays in one directory.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails instead of reusing a file if the name already exists.
            await using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                16 * 1024,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(bytes, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Forces the bytes to disk before the rename, so the entry is not replaced by a
                // file whose content is not yet durable.
                stream.Flush(flushToDisk: true);
            }

            // Replaces any existing entry in a single move.
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone; after a failure, the partial
            // file is removed here.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private static bool IsValidForKey(
        PlayerClubPreferencesSnapshotV1? snapshot,
        int clubId,
        long playerUserId)
    {
        return PlayerClubPreferencesContractV1Validator.IsValidSnapshot(snapshot)
               && snapshot!.ClubId == clubId
               && snapshot.PlayerUserId == playerUserId;
    }

    private static void ValidateKey(int clubId, long playerUserId)
    {
        // Zero and negative ids are rejected for both parts of the key.
        if (clubId <= 0 || playerUserId <= 0)
        {
            throw new ArgumentException("Player club preference cache key is invalid.");
        }
    }

    private static string BuildKey(int clubId, long playerUserId)
    {
        ValidateKey(clubId, playerUserId);
        // Club 7 and player 42 give "club-7-player-42", stored as "club-7-player-42.v1.json".
        return $"club-{clubId}-player-{playerUserId}";
    }

    private string GetPath(string key) => Path.Combine(_rootPath, key + ".v1.json");
}
