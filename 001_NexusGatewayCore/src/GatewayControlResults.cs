namespace Nexus.Gateway.Core;

/// <summary>
/// Status message returned by the gateway over the control channel.
/// </summary>
public sealed class GatewayControlStatus
{
}

/// <summary>
/// Response message from gateway after attempting to pair.
/// </summary>
public sealed class GatewayControlPairResult
{
}
