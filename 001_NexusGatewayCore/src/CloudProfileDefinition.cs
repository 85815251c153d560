/*
 * Defines the two built-in cloud endpoint profiles and how one is chosen by id string, by enum
 * value or by a stored origin. Both Resolve overloads map to the same two static instances.
 * TryResolveOrigin scans BuiltIn and compares each entry with OriginsEqual. OriginsEqual,
 * NormalizeOrigin and IsLoopbackDevelopmentOrigin share NormalizePath, so a bare host and the same
 * host with a trailing slash count as the same root. The profile instances are built once during
 * static initialization, and BuiltIn depends on them being assigned first.
 */
using System;
using System.Collections.Generic;

namespace Nexus.Gateway.Core;

/// <summary>
/// Immutable non-secret endpoint contract.
/// </summary>
public sealed record GatewayCloudProfileDefinition(
    GatewayCloudProfileId Id,
    string ProfileId,
    string DisplayName,
    Uri CloudOrigin,
    string HubPath,
    Uri JwksUri,
    string TokenIssuer,
    string TokenAudience,
    string DataProtectionApplicationName);

/// <summary>
/// Built-in non-secret cloud profiles.
/// </summary>
public static class GatewayCloudProfiles
{
    /// <summary>
    /// These ids are the strings that the selection store persists and that Resolve(string) matches
    /// case-insensitively after trimming.
    /// </summary>
    public const string ProductionProfileId = "production";
    public const string StagingProfileId = "staging";

    public const string ProductionOrigin = "https://api.gateway-cloud.example";
    public const string StagingOrigin = "https://api-stage.gateway-cloud.example";

    public const string ProductionIssuer = "Nexus";
    public const string ProductionAudience = "NexusClients";
    public const string StagingIssuer = "Nexus.Staging";
    public const string StagingAudience = "NexusClients.Staging";

    public const string ProductionDataProtectionApplicationName = "Nexus.Gateway";
    public const string StagingDataProtectionApplicationName = "Nexus.Gateway.Staging";

    /// <param name="profileId">
    /// Case-insensitive profile id. Null/empty selects the production default.
    /// </param>
    /// <exception cref="ArgumentException">Unknown profile id.</exception>
    public static GatewayCloudProfileDefinition Resolve(string? profileId)
    {
        // Blank input falls through to production here, so " PRODUCTION ", "" and null all return
        // the same instance.
        if (String.IsNullOrWhiteSpace(profileId)
            || String.Equals(profileId.Trim(), ProductionProfileId, StringComparison.OrdinalIgnoreCase))
        {
            return Production;
        }

        // Trimming and ignoring case means " Staging " resolves here as well.
        if (String.Equals(profileId.Trim(), StagingProfileId, StringComparison.OrdinalIgnoreCase))
        {
            return Staging;
        }

        // The selection store's Load catches ArgumentException and rewraps it, so an unknown id in
        // that file surfaces as InvalidDataException.
        throw new ArgumentException(
            "Unknown Gateway cloud profile.",
            nameof(profileId));
    }

    /// <summary>
    /// Any enum value other than the two named members, such as a value cast from an integer,
    /// throws instead of defaulting to production.
    /// </summary>
    public static GatewayCloudProfileDefinition Resolve(GatewayCloudProfileId profileId) =>
        profileId switch
        {
            GatewayCloudProfileId.Production => Production,
            GatewayCloudProfileId.Staging => Staging,
            _ => throw new ArgumentOutOfRangeException(
                nameof(profileId),
                profileId,
                "Unknown Gateway cloud profile.")
        };

    /// <summary>
    /// Maps a stored cloud origin to its built-in profile. Unknown origins
    /// yield the production profile and false.
    /// </summary>
    public static bool TryResolveOrigin(Uri? origin, out GatewayCloudProfileDefinition profile)
    {
        if (origin is not null)
        {
            // The first built-in whose origin matches wins, so the order of BuiltIn decides which
            // profile a match returns.
            foreach (var builtIn in BuiltIn)
            {
                if (OriginsEqual(builtIn.CloudOrigin, origin))
                {
                    profile = builtIn;
                    return true;
                }
            }
        }

        // On a miss the out value is still production, so callers must check the return value
        // rather than the profile.
        profile = Production;
        return false;
    }

    /// <summary>
    /// Exact origin equality: scheme, host, port, and normalized path must match,
    /// and neither side may carry a query, fragment, or user information.
    /// </summary>
    public static bool OriginsEqual(Uri? left, Uri? right)
    {
        // A relative or null URI is never equal to anything, including itself.
        if (left is null || right is null || !left.IsAbsoluteUri || !right.IsAbsoluteUri)
        {
            return false;
        }

        return String.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
            && String.Equals(left.IdnHost, right.IdnHost, StringComparison.OrdinalIgnoreCase)
            && left.Port == right.Port
            && String.Equals(
                NormalizePath(left.AbsolutePath),
                NormalizePath(right.AbsolutePath),
                StringComparison.Ordinal)
            && String.IsNullOrEmpty(left.Query)
            && String.IsNullOrEmpty(right.Query)
            && String.IsNullOrEmpty(left.Fragment)
            && String.IsNullOrEmpty(right.Fragment)
            && String.IsNullOrEmpty(left.UserInfo)
            && String.IsNullOrEmpty(right.UserInfo);
    }

    /// <summary>
    /// Returns the canonical scheme, host, and port form of an origin that has no
    /// path, query, fragment, or user information.
    /// </summary>
    public static string NormalizeOrigin(Uri origin)
    {
        ArgumentNullException.ThrowIfNull(origin);
        // A URI that fails any of these checks is rejected with an exception rather than
        // normalized.
        if (!origin.IsAbsoluteUri || !String.IsNullOrEmpty(origin.UserInfo)
            || !String.IsNullOrEmpty(origin.Query)
            || !String.IsNullOrEmpty(origin.Fragment)
            || NormalizePath(origin.AbsolutePath) != "/")
        {
            throw new ArgumentException(
                "A Gateway origin must be an absolute HTTPS origin without path, query, fragment, or user information.",
                nameof(origin));
        }

        return origin.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    /// <summary>
    /// Whether an admitted origin is only a loopback development listener.
    /// </summary>
    public static bool IsLoopbackDevelopmentOrigin(Uri origin)
    {
        ArgumentNullException.ThrowIfNull(origin);
        // Only a root-path URI with an http or https scheme and a loopback or localhost host
        // qualifies; a path such as "/api" makes it false.
        return origin.IsAbsoluteUri
            && String.IsNullOrEmpty(origin.UserInfo)
            && String.IsNullOrEmpty(origin.Query)
            && String.IsNullOrEmpty(origin.Fragment)
            && NormalizePath(origin.AbsolutePath) == "/"
            && (origin.IsLoopback
                || String.Equals(origin.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                || String.Equals(origin.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || String.Equals(origin.Host, "[::1]", StringComparison.OrdinalIgnoreCase))
            && (String.Equals(origin.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || String.Equals(origin.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank input and "/" both become "/", and other paths lose trailing slashes, so "/hub/" and
    /// "/hub" normalize to "/hub".
    /// </summary>
    private static string NormalizePath(string path) =>
        String.IsNullOrWhiteSpace(path) || String.Equals(path, "/", StringComparison.Ordinal)
            ? "/"
            : path.TrimEnd('/');

    /// <summary>
    /// Cloud transport and identity parameters for the production endpoint.
    /// </summary>
    public static readonly GatewayCloudProfileDefinition Production = new(
        GatewayCloudProfileId.Production,
        ProductionProfileId,
        "nexus public cloud",
        new Uri(ProductionOrigin),
        GatewayCloudTransportDefaults.HubPath,
        new Uri(GatewayCloudTransportDefaults.JwksUri),
        ProductionIssuer,
        ProductionAudience,
        ProductionDataProtectionApplicationName);

    /// <summary>
    /// Staging shares the hub path with production but uses its own origin, JWKS URI, issuer,
    /// audience and data-protection name.
    /// </summary>
    public static readonly GatewayCloudProfileDefinition Staging = new(
        GatewayCloudProfileId.Staging,
        StagingProfileId,
        "nexus staging cloud",
        new Uri(StagingOrigin),
        GatewayCloudTransportDefaults.HubPath,
        new Uri(GatewayCloudTransportDefaults.StagingJwksUri),
        StagingIssuer,
        StagingAudience,
        StagingDataProtectionApplicationName);

    /// <summary>
    /// Static initializers run in textual order, so this list must stay below Production and
    /// Staging or it would capture null entries.
    /// </summary>
    public static IReadOnlyList<GatewayCloudProfileDefinition> BuiltIn { get; } =
        new GatewayCloudProfileDefinition[]
        {
            Production,
            Staging
        };
}
