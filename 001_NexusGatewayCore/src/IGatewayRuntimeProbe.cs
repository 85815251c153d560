/*
 * Checks a gateway install, reads its listen port (nullable), and probes health on a path.
 */
namespace Nexus.Gateway.Core;

public interface IGatewayRuntimeProbe
{
    bool IsGatewayInstalled(string installDir);

    int? TryReadGatewayListenPort(string installDir);

    Task<bool> ProbeHealthAsync(int port, string path, CancellationToken cancellationToken);
}
