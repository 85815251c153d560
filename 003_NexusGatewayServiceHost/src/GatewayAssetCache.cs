/*
 * Keeps a local on-disk cache of assets that are addressed by their SHA-256 digest. EnsureAsync
 * normalizes the hash and waits on a lock for that hash. It then skips work if a record and its
 * file already exist, or if no access token is configured. Otherwise it downloads the asset,
 * checks its size and digest, writes the file atomically, and only then saves the record to the
 * config store. PruneAsync removes the file and then the record of every stored asset whose hash
 * is not in the retained set.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;

namespace Nexus.Gateway.ServiceHost;

public sealed class GatewayAssetCache
{
    private const string Sha256Prefix = "sha256:";
    private const int MaximumAssetBytes = 8 * 1024 * 1024;
    private readonly ApiClient _apiClient;
    private readonly GatewayConfigStore _store;
    private readonly GatewayStoragePaths _paths;
    private readonly GatewayOptions _options;
    private readonly ILogger<GatewayAssetCache> _logger;
    /// <summary>
    /// Holds one semaphore per normalized hash, created on first use and never removed. Concurrent
    /// EnsureAsync calls for the same asset therefore run one at a time, while different assets
    /// proceed in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);

    public GatewayAssetCache(ApiClient apiClient, GatewayConfigStore store, GatewayStoragePaths paths, IOptions<GatewayOptions> options, ILogger<GatewayAssetCache> logger)
    {
        _apiClient = apiClient;
        _store = store;
        _paths = paths;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Returns true only when a new file was downloaded and recorded. Returns false when the asset
    /// is already present or no token is configured. Throws on an unparseable hash or on failed
    /// validation.
    /// </summary>
    public async Task<bool> EnsureAsync(string hash, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeHash(hash) ?? throw new ArgumentException("Asset hash is invalid.", nameof(hash));
        var gate = _locks.GetOrAdd(normalized, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            var cached = await _store.GetAssetAsync(normalized, cancellationToken);
            // A record whose file is missing counts as absent, so the asset is downloaded again.
            if (cached is not null && System.IO.File.Exists(_paths.GetAssetPath(cached.FileName)))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(_options.AccessToken))
            {
                return false;
            }

            var (content, mimeType) = await _apiClient.DownloadGatewayAssetAsync(normalized, _options.AccessToken, cancellationToken);
            // Empty content, content over 8 MiB, or content whose digest differs from the hash is
            // rejected before anything is written to disk.
            if (content.Length is <= 0 or > MaximumAssetBytes || !MatchesHash(normalized, content))
            {
                throw new InvalidDataException("Downloaded asset failed size or hash validation.");
            }

            var fileName = BuildAssetFileName(normalized, mimeType);
            var destination = _paths.GetAssetPath(fileName);
            Directory.CreateDirectory(_paths.AssetsPath);
            // The file is written before the record is saved, so a saved record always follows a
            // completed write from this call.
            await WriteAtomicAsync(destination, content, cancellationToken);
            await _store.SaveAssetAsync(new GatewayAssetRecord(normalized, fileName, mimeType, content.Length, DateTime.UtcNow), cancellationToken);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task PruneAsync(IReadOnlySet<string> retainedHashes, CancellationToken cancellationToken = default)
    {
        foreach (var asset in await _store.GetAllAssetsAsync(cancellationToken))
        {
            // Hashes are compared as stored; the set's own comparer decides whether case matters.
            if (retainedHashes.Contains(asset.Hash))
            {
                continue;
            }

            var path = _paths.GetAssetPath(asset.FileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            await _store.DeleteAssetAsync(asset.Hash, cancellationToken);
            _logger.LogInformation("Gateway asset pruned. Hash={Hash} File={File}", asset.Hash, asset.FileName);
        }
    }

    private static string? NormalizeHash(string? rawHash)
    {
        if (string.IsNullOrWhiteSpace(rawHash))
        {
            return null;
        }

        var normalized = rawHash.Trim().ToLowerInvariant();
        // Collapses stacked prefixes, so "sha256:sha256:ab…" becomes "sha256:ab…". A bare 64-digit
        // hex string gets the prefix added below.
        while (normalized.StartsWith("sha256:sha256:", StringComparison.Ordinal))
        {
            normalized = normalized[Sha256Prefix.Length..];
        }

        if (!normalized.StartsWith(Sha256Prefix, StringComparison.Ordinal))
        {
            normalized = Sha256Prefix + normalized;
        }

        // The prefix, then the 64 lowercase hex digits of a SHA-256 digest.
        return normalized.Length == Sha256Prefix.Length + 64 && normalized[Sha256Prefix.Length..].All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f')
            ? normalized
            : null;
    }

    private static bool MatchesHash(string hash, byte[] content)
    {
        // The hash is already normalized, so the text after the prefix is valid hex for 32 bytes.
        var expected = Convert.FromHexString(hash[Sha256Prefix.Length..]);
        var actual = SHA256.HashData(content);
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    private static string BuildAssetFileName(string hash, string mimeType)
    {
        var extension = mimeType switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/webp" => ".webp",
            _ => ".bin"
        };
        // For example, "sha256:ab12…" with "image/png" becomes "sha256_ab12….png", which keeps the
        // colon out of the file name.
        return hash.Replace(':', '_') + extension;
    }

    private static async Task WriteAtomicAsync(string destination, byte[] content, CancellationToken cancellationToken)
    {
        // A unique temporary name beside the destination lets the final move stay in one
        // directory, and CreateNew refuses to reuse an existing file.
        var temporary = $"{destination}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 32768, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(content, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Forces the operating system buffers to disk before the rename, so the
                // destination never points at unflushed data.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // leftovers from a failed write or move.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
