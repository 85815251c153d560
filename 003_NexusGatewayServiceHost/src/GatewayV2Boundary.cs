namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Error codes of the gateway's V2 request boundary.
/// </summary>
internal static class GatewayV2Boundary
{
    public const string PayloadTooLargeError = "GW_PAYLOAD_TOO_LARGE";
}
