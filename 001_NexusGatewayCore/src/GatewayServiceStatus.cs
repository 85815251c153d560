namespace Nexus.Gateway.Core;

/// <summary>
/// Service state as reported by IGatewayServiceController; the default is Unknown.
/// </summary>
public sealed record GatewayServiceStatus(GatewayServiceState State);
