/*
 * Stores the shell avatar list as an indented JSON file and returns it with a SHA-256 hash of the
 * stored text and a timestamp. Reading falls back to writing a built-in six-colour default list
 * when the file is missing, holds no entries, or cannot be read or parsed. Saving drops null
 * entries and also substitutes the defaults when nothing is left. Both paths hash the exact JSON
 * text written or read, so a read right after a save reports the same hash.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

public sealed record GatewayAvatarRecord(
    IReadOnlyList<ShellAvatarOptionDto> Avatars,
    string Hash,
    DateTime UpdatedAtUtc);

public sealed class GatewayAvatarStore
{
    private readonly GatewayStoragePaths _paths;
    private readonly ILogger<GatewayAvatarStore> _logger;
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private static readonly List<ShellAvatarOptionDto> DefaultAvatars =
    [
        new() { Id = "blue", Color = "#6C8BFF" },
        new() { Id = "green", Color = "#4DE3B2" },
        new() { Id = "orange", Color = "#FFB347" },
        new() { Id = "pink", Color = "#FF5D7A" },
        new() { Id = "teal", Color = "#2EDBFF" },
        new() { Id = "purple", Color = "#A88BFF" }
    ];

    public GatewayAvatarStore(GatewayStoragePaths paths, ILogger<GatewayAvatarStore> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public async Task<GatewayAvatarRecord> GetAsync(CancellationToken ct)
    {
        var path = _paths.ShellAvatarSettingsPath;
        if (!File.Exists(path))
            return await SaveAsync(DefaultAvatars, ct);

        try
        {
            var json = await File.ReadAllTextAsync(path, ct);
            // A JSON null literal deserializes to null, and the coalesced empty list then falls
            // into the default rewrite below.
            var avatars = JsonSerializer.Deserialize<List<ShellAvatarOptionDto>>(json, SerializerOptions) ?? new();
            if (avatars.Count == 0)
                return await SaveAsync(DefaultAvatars, ct);
            var hash = ComputeHash(json);
            // The timestamp here is the file's last write time, while SaveAsync reports the
            // current clock, so the two can differ slightly for the same write.
            return new GatewayAvatarRecord(avatars, hash, File.GetLastWriteTimeUtc(path));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read shell avatar settings from gateway storage.");
            // A corrupt file is overwritten with the defaults rather than left in place.
            return await SaveAsync(DefaultAvatars, ct);
        }
    }

    public async Task<GatewayAvatarRecord> SaveAsync(IReadOnlyList<ShellAvatarOptionDto> avatars, CancellationToken ct)
    {
        var path = _paths.ShellAvatarSettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A null argument or a list such as [null, null] ends up empty here and is replaced by the
        // defaults; ToList copies, so later changes to the caller's list do not reach the returned
        // record.
        var safe = avatars?.Where(item => item != null).ToList() ?? new List<ShellAvatarOptionDto>();
        if (safe.Count == 0) safe = DefaultAvatars.ToList();
        var json = JsonSerializer.Serialize(safe, SerializerOptions);
        await File.WriteAllTextAsync(path, json, ct);
        var hash = ComputeHash(json);
        return new GatewayAvatarRecord(safe, hash, DateTime.UtcNow);
    }

    /// <summary>
    /// Lowercase hex of the hash of the UTF-8 bytes: 32 bytes give 64 characters after the
    /// "sha256:" prefix.
    /// </summary>
    private static string ComputeHash(string payload)
    {
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload));
        var sb = new System.Text.StringBuilder(bytes.Length * 2);
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return $"sha256:{sb}";
    }
}
