/*
 * The Global\ prefix makes this named kernel object visible across all sessions.
 */
namespace Nexus.Gateway.Core;

public static class GatewayControlPlaneReadiness
{
    public const string ReadyEventName = @"Global\NexusGateway.ControlReady";
}
