/*
 * Declares launching from a support command, asynchronously returning a string.
 */
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost.Support;

public interface IGatewaySupportLauncher
{
    Task<string> LaunchAsync(GatewaySupportLaunchCommand command, CancellationToken ct);
}
