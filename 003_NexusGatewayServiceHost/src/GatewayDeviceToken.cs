using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Nexus.Gateway.Core;
using Nexus.Shared.Workstations;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The GatewayDeviceToken policy: a Shell calls with its device token, a JWT the cloud issues, as
/// a bearer header, or as access_token on the local hub's connection. The signature is checked
/// against the active profile's JWKS (read from the same path on Gateway:ApiBaseUri when that is
/// set), the issuer and audience against the profile's. The token names the Shell's MAC and
/// workstation in the "mac" and "workstation_id" claims.
/// </summary>
internal static class GatewayDeviceToken
{
    public const string PolicyName = "GatewayDeviceToken";
    public const string MacClaim = "mac";
    public const string WorkstationClaim = "workstation_id";

    public static IServiceCollection AddGatewayDeviceToken(
        this IServiceCollection services, GatewayCloudProfileDefinition profile, string? apiBaseUri, string hubPath)
    {
        var overridden = !string.IsNullOrWhiteSpace(apiBaseUri);
        var jwksUri = overridden ? new Uri(new Uri(apiBaseUri!), profile.JwksUri.PathAndQuery) : profile.JwksUri;
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
        {
            options.MapInboundClaims = false;
            options.ConfigurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                jwksUri.AbsoluteUri, new JwksRetriever(), new HttpDocumentRetriever { RequireHttps = !overridden });
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = profile.TokenIssuer,
                ValidAudience = profile.TokenAudience,
            };
            options.Events = new JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    if (context.Request.Path.StartsWithSegments(hubPath))
                        context.Token ??= context.Request.Query["access_token"];
                    return Task.CompletedTask;
                }
            };
        });
        services.AddAuthorization(options => options.AddPolicy(PolicyName, policy => policy
            .AddAuthenticationSchemes(JwtBearerDefaults.AuthenticationScheme)
            .RequireAuthenticatedUser()));
        return services;
    }

    /// <summary>Reads a bare JWKS document as the signing keys of a configuration.</summary>
    private sealed class JwksRetriever : IConfigurationRetriever<OpenIdConnectConfiguration>
    {
        public async Task<OpenIdConnectConfiguration> GetConfigurationAsync(
            string address, IDocumentRetriever retriever, CancellationToken cancel)
        {
            var keys = new JsonWebKeySet(await retriever.GetDocumentAsync(address, cancel));
            var configuration = new OpenIdConnectConfiguration();
            foreach (var key in keys.GetSigningKeys()) configuration.SigningKeys.Add(key);
            return configuration;
        }
    }
}

public static class WorkstationBindingGuard
{
    /// <summary>
    /// True when the caller's device token names the binding's MAC (compared normalized) and its
    /// workstation id.
    /// </summary>
    public static bool IsBound(WorkstationBinding binding, ClaimsPrincipal user)
    {
        var mac = WorkstationIdentity.NormalizeMac(user.FindFirst(GatewayDeviceToken.MacClaim)?.Value);
        return mac.Length > 0
            && string.Equals(mac, binding.NormalizedMac, StringComparison.Ordinal)
            && int.TryParse(user.FindFirst(GatewayDeviceToken.WorkstationClaim)?.Value, out var workstationId)
            && workstationId == binding.WorkstationId;
    }
}
