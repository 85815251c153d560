namespace Nexus.Gateway.Core;

/// <summary>
/// Non-secret transport endpoints shared by the built-in cloud profiles; each JWKS URI sits on
/// its profile's origin.
/// </summary>
public static class GatewayCloudTransportDefaults
{
    public const string HubPath = "/hubs/gateway";
    public const string JwksUri = GatewayCloudProfiles.ProductionOrigin + "/.well-known/jwks.json";
    public const string StagingJwksUri = GatewayCloudProfiles.StagingOrigin + "/.well-known/jwks.json";
}
