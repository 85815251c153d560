/*
 * Wraps an API client to fetch gateway update plans, releases and runtime manifests and to send
 * update acknowledgements, always passing the configured access token. ResolvePackageSource turns
 * a release's package URL into an absolute http or https URI, paired with the bearer token to use
 * for the download. Relative URLs are resolved against the API base and must stay on its origin.
 * Absolute URLs may point elsewhere, but they get the token only when scheme, host and port match
 * the API base. Rejected URLs raise GatewayRuntimeUpdateRejectedException with the code
 * runtime_package_url_invalid.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Nexus.Gateway.Core.RuntimeHost;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// A null BearerToken means the download must be made without an Authorization token.
/// </summary>
internal sealed record GatewayRuntimePackageSource(Uri Uri, string? BearerToken);

internal sealed class GatewayRuntimeUpdateCloudClient : IGatewayRuntimeUpdateCloudClient
{
    private readonly ApiClient _apiClient;
    private readonly GatewayOptions _options;

    public GatewayRuntimeUpdateCloudClient(ApiClient apiClient, IOptions<GatewayOptions> options)
    {
        _apiClient = apiClient;
        _options = options.Value;
    }

    /// <summary>
    /// Needs a non-blank access token and a positive club id; a club id of zero or below counts as
    /// unconfigured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_options.AccessToken) && _options.ClubId > 0;
    public int ClubId => _options.ClubId;

    /// <summary>
    /// Only the plan request passes the RuntimeHostApi contract version.
    /// </summary>
    public Task<GatewayUpdatePlanDto?> GetPlanAsync(CancellationToken cancellationToken) =>
        _apiClient.GetUpdatePlanAsync(GatewayUpdateApp.Gateway, _options.AccessToken, cancellationToken, GatewayRuntimeContractVersions.RuntimeHostApi);

    public Task<GatewayUpdateReleaseDto?> GetReleaseAsync(string version, CancellationToken cancellationToken) =>
        _apiClient.GetUpdateReleaseAsync(GatewayUpdateApp.Gateway, version, _options.AccessToken, cancellationToken);

    public Task<byte[]?> GetRuntimeManifestAsync(string version, GatewayUpdateChannel channel, CancellationToken cancellationToken) =>
        _apiClient.GetGatewayRuntimeManifestAsync(version, channel, _options.AccessToken, cancellationToken);

    public async Task AckAsync(GatewayUpdateAckRequest request, CancellationToken cancellationToken) =>
        await _apiClient.AckUpdateAsync(request, _options.AccessToken, cancellationToken);

    /// <summary>
    /// Throws ArgumentException for a null or blank URL before any resolving is done.
    /// </summary>
    public GatewayRuntimePackageSource ResolvePackageSource(string packageUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageUrl);
        var apiBase = ResolveApiBaseUri();
        if (Uri.TryCreate(packageUrl, UriKind.Absolute, out var absoluteUri))
        {
            if (!IsHttpUri(absoluteUri))
            {
                throw new GatewayRuntimeUpdateRejectedException("runtime_package_url_invalid");
            }
            // A foreign-origin absolute URI is still accepted but carries no token, and so does
            // any absolute URI when no API base is known.
            var sameOrigin = apiBase is not null && IsSameOrigin(absoluteUri, apiBase);
            return new GatewayRuntimePackageSource(absoluteUri, sameOrigin ? _options.AccessToken : null);
        }

        if (apiBase is null)
        {
            throw new InvalidOperationException("Relative Gateway package URL requires an absolute API base URI.");
        }
        // Only UriFormatException from combining is caught here; the rejections thrown inside the
        // try pass through unchanged.
        try
        {
            var resolved = new Uri(apiBase, packageUrl);
            // The combined result is checked again, because joining a reference to the base does
            // not by itself prove the base origin is kept.
            if (!IsHttpUri(resolved) || !IsSameOrigin(resolved, apiBase))
            {
                throw new GatewayRuntimeUpdateRejectedException("runtime_package_url_invalid");
            }
            return new GatewayRuntimePackageSource(resolved, _options.AccessToken);
        }
        catch (UriFormatException exception)
        {
            throw new GatewayRuntimeUpdateRejectedException("runtime_package_url_invalid", exception.Message);
        }
    }

    /// <summary>
    /// An absolute ApiBaseUri string wins, and a blank or relative one falls back to BaseUri, which
    /// may be null.
    /// </summary>
    private Uri? ResolveApiBaseUri()
    {
        if (Uri.TryCreate(_options.ApiBaseUri, UriKind.Absolute, out var configured))
        {
            return configured;
        }
        return _options.BaseUri;
    }

    /// <summary>
    /// Rejects any URI that carries user info, as well as every scheme other than http and https,
    /// which are compared case-insensitively.
    /// </summary>
    private static bool IsHttpUri(Uri uri) =>
        string.IsNullOrEmpty(uri.UserInfo)
        && (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Uri.Port yields the scheme's default port when none is written, so an explicit 443 matches
    /// an implicit https port; IdnHost compares the ASCII-encoded host form.
    /// </summary>
    private static bool IsSameOrigin(Uri left, Uri right) =>
        string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(left.IdnHost, right.IdnHost, StringComparison.OrdinalIgnoreCase)
        && left.Port == right.Port;
}

/// <summary>
/// ErrorCode holds the machine-readable reason, and the message defaults to that same code when
/// none is given.
/// </summary>
internal sealed class GatewayRuntimeUpdateRejectedException(string errorCode, string? message = null) : Exception(message ?? errorCode)
{
    public string ErrorCode { get; } = errorCode;
}
