/*
 * Keeps one gateway token; reads yield a nullable StoredToken, and writes and deletes take no key.
 */
namespace Nexus.Gateway.Core;

public interface IGatewayTokenStorage
{
    Task<StoredToken?> TryReadAsync(CancellationToken cancellationToken);
    Task WriteAsync(StoredToken token, CancellationToken cancellationToken);
    Task DeleteAsync(CancellationToken cancellationToken);
}
