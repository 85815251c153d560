using System.Collections.Concurrent;
using Nexus.Shared.Workstations;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The Shell connections open on LocalNexusHub, by connection id, each under its normalized MAC
/// with its role and the capabilities it negotiated.
/// </summary>
public sealed class ShellConnectionStore
{
    private readonly ConcurrentDictionary<string, Connection> _connections = new(StringComparer.Ordinal);

    public void Add(string connectionId, string? mac, string? role, IEnumerable<string> capabilities)
        => _connections[connectionId] = new Connection(
            WorkstationIdentity.NormalizeMac(mac),
            role?.Trim() ?? string.Empty,
            capabilities.ToHashSet(StringComparer.Ordinal));

    public void Remove(string connectionId) => _connections.TryRemove(connectionId, out _);

    public IReadOnlyCollection<string> GetConnections(string mac)
    {
        var normalized = WorkstationIdentity.NormalizeMac(mac);
        return _connections.Where(pair => pair.Value.Mac == normalized).Select(pair => pair.Key).ToArray();
    }

    /// <summary>
    /// Connections for the MAC in the role that negotiated the capability; with
    /// includeWithoutCapabilities, also those that negotiated no capability at all.
    /// </summary>
    public IReadOnlyCollection<string> GetConnections(string mac, string role, string capability, bool includeWithoutCapabilities)
    {
        var normalized = WorkstationIdentity.NormalizeMac(mac);
        return _connections
            .Where(pair => pair.Value.Mac == normalized
                && string.Equals(pair.Value.Role, role, StringComparison.OrdinalIgnoreCase)
                && (pair.Value.Capabilities.Contains(capability)
                    || includeWithoutCapabilities && pair.Value.Capabilities.Count == 0))
            .Select(pair => pair.Key)
            .ToArray();
    }

    public IReadOnlyCollection<string> GetAllMacs()
        => _connections.Values.Select(connection => connection.Mac).Where(mac => mac.Length > 0).Distinct().ToArray();

    private sealed record Connection(string Mac, string Role, HashSet<string> Capabilities);
}
