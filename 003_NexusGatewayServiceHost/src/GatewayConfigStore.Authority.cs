namespace Nexus.Gateway.ServiceHost;

public sealed partial class GatewayConfigStore
{
    /// <summary>The session authority row stored for the MAC, or null when there is none.</summary>
    public Task<GatewaySessionAuthorityRecord?> GetSessionAuthorityAsync(string mac, CancellationToken cancellationToken)
        => ExecuteWithConnectionAsync(async (connection, token) =>
        {
            if (NormalizeMac(mac) is not { } normalized) return null;
            await using var transaction = connection.BeginTransaction(deferred: true);
            return await ReadSessionAuthorityAsync(connection, transaction, normalized, token);
        }, cancellationToken);
}
