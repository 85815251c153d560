/*
 * Declares storage for gateway auth records: load all, save one, or delete by mac. Also lists the
 * outcomes of dispatching a shell command.
 */
namespace Nexus.Gateway.ServiceHost;

public interface IShellAuthPersistence
{
    Task<IReadOnlyList<GatewayAuthRecord>> GetAllAuthAsync(CancellationToken cancellationToken);

    Task SaveAuthAsync(GatewayAuthRecord record, CancellationToken cancellationToken);

    Task DeleteAuthAsync(string mac, CancellationToken cancellationToken);
}

public enum ShellCommandDispatchResult
{
    Dispatched,
    NoConnections,
    Failed,
    Ignored
}
