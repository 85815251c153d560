using System.Text.Json;
using Nexus.Gateway.Core;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Reads the pairing token saved at GatewayDataPaths.GetTokenPath under the active data root.
/// </summary>
public sealed class TokenStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;

    public TokenStore(GatewayStoragePaths paths)
    {
        _path = GatewayDataPaths.GetTokenPath(paths.DataRoot);
    }

    /// <summary>Null when no token has been saved.</summary>
    public async Task<StoredToken?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path)) return null;
        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<StoredToken>(stream, SerializerOptions, cancellationToken);
    }
}
