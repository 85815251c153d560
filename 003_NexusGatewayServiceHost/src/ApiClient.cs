/*
 * Wraps the cloud's gateway HTTP API: session presentation sync and batch reconcile, asset
 * download, player action relay, and update plan, release, runtime manifest and acknowledgement
 * calls. Every request is built by CreateRequest, which picks the base URI and sets the bearer
 * token, and JSON uses web defaults. Absence is mapped per call: 204 or 404 to Empty or null, 304
 * to NotModified, a missing route to Unsupported. Other non-success codes throw through
 * EnsureSuccessStatusCode, except in the player action relay, which turns outcomes into a result
 * status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Nexus.Shared.DTOs;
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The gateway's HTTP client to the cloud, at Gateway:ApiBaseUri when set, else the active
/// profile's origin; each call carries the gateway's access token as bearer.
/// </summary>
public sealed class ApiClient : ICloudEdgePlayerActionCloudClient
{
    /// <summary>
    /// Routes are relative without a leading slash, so new Uri(baseUri, route) resolves them
    /// against the base path; a leading slash would replace that path.
    /// </summary>
    private const string GatewayRoutePrefix = "api/gateway/";
    private const string UpdatesRoutePrefix = GatewayRoutePrefix + "updates/";
    /// <summary>
    /// Sent as the capability header value on batch reconcile requests.
    /// </summary>
    public const string SessionPresentationBatchCapability = "session_presentation_batch_reconcile_v1";
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly GatewayOptions _options;

    public ApiClient(HttpClient httpClient, IOptions<GatewayOptions> options)
    {
        _httpClient = httpClient;
        // The options value is captured once at construction.
        _options = options.Value;
    }

    /// <summary>
    /// The cloud's presentation for one workstation: 304 on a matching ETag is NotModified, 204 or
    /// 404 Empty.
    /// </summary>
    public async Task<SessionPresentationSyncResult> SyncSessionPresentationAsync(
        int workstationId, string accessToken, string? etag, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(
            HttpMethod.Get,
            $"{GatewayRoutePrefix}{SessionPresentationContracts.CloudSnapshotRoute}?workstationId={workstationId}",
            accessToken);
        if (!string.IsNullOrWhiteSpace(etag))
            request.Headers.TryAddWithoutValidation("If-None-Match", etag.StartsWith('"') ? etag : $"\"{etag}\"");

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotModified) return SessionPresentationSyncResult.NotModified;
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return SessionPresentationSyncResult.Empty;
        response.EnsureSuccessStatusCode();
        var snapshot = await response.Content.ReadFromJsonAsync<SessionPresentationSnapshotResponse>(JsonOptions, cancellationToken);
        // A 200 whose body is null or has no envelope is treated like no presentation.
        return snapshot?.Envelope is null
            ? SessionPresentationSyncResult.Empty
            : SessionPresentationSyncResult.FromSnapshot(snapshot);
    }

    /// <summary>
    /// Batch reconcile of many workstations' presentations; a cloud without the route (404, 405,
    /// 501) is Unsupported.
    /// </summary>
    public async Task<SessionPresentationBatchReconcileResult> ReconcileSessionPresentationsAsync(
        SessionPresentationBatchReconcileRequest batchRequest, string accessToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(
            HttpMethod.Post,
            GatewayRoutePrefix + SessionPresentationContracts.CloudBatchReconcileRoute,
            accessToken);
        request.Headers.Add(SessionPresentationBatchReconcileContract.CapabilityHeaderName, SessionPresentationBatchCapability);
        request.Content = JsonContent.Create(batchRequest, options: JsonOptions);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented)
            return SessionPresentationBatchReconcileResult.Unsupported;
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<SessionPresentationBatchReconcileResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Presentation batch reconcile response is empty.");
        return SessionPresentationBatchReconcileResult.FromResponse(reply);
    }

    /// <summary>An asset by its content hash, with the MIME type the cloud serves it as.</summary>
    public async Task<(byte[] Content, string MimeType)> DownloadGatewayAssetAsync(
        string hash, string accessToken, CancellationToken cancellationToken)
    {
        // Escaping keeps the hash a single path segment.
        using var request = CreateRequest(HttpMethod.Get, $"{GatewayRoutePrefix}assets/{Uri.EscapeDataString(hash)}", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A response without a Content-Type is labelled application/octet-stream.
        return (await response.Content.ReadAsByteArrayAsync(cancellationToken),
            response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream");
    }

    /// <summary>
    /// Relays a player action. Committed only for a result that IsValidFor ties to the request; a
    /// cloud without the route is Unsupported, a cloud that is unreachable, failing or answers an
    /// unbound result RetryableFailure, and any other refusal Rejected with the cloud's code.
    /// </summary>
    public async Task<CloudEdgePlayerActionCloudResult> SubmitPlayerActionAsync(
        CloudEdgePlayerActionRequestV1 action, string accessToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, CloudEdgePlayerActionContractV1.CloudRoute, accessToken);
        request.Content = JsonContent.Create(action, options: JsonOptions);
        // The response is declared outside the try so that only the send is guarded; the using
        // block below then disposes it.
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            // Only transport failures are turned into a retryable 503 result; cancellation and
            // other exceptions still propagate.
            return new(CloudEdgePlayerActionCloudStatus.RetryableFailure, StatusCodes.Status503ServiceUnavailable, null, "PLAYER_ACTION_CLOUD_UNAVAILABLE");
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<CloudEdgePlayerActionResultV1>(JsonOptions, cancellationToken);
                // A success whose result IsValidFor does not accept for this action is reported as
                // a retryable 503, never as committed.
                return CloudEdgePlayerActionResultV1Validator.IsValidFor(action, result)
                    ? new(CloudEdgePlayerActionCloudStatus.Committed, status, result)
                    : new(CloudEdgePlayerActionCloudStatus.RetryableFailure, StatusCodes.Status503ServiceUnavailable, null, "PLAYER_ACTION_RESULT_INVALID");
            }

            // Checks run in this order, so a 404 counts as unsupported rather than rejected, and
            // 408 or 429 count as retryable though they are below 500.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented)
                return new(CloudEdgePlayerActionCloudStatus.Unsupported, StatusCodes.Status501NotImplemented, null, "PLAYER_ACTION_UNSUPPORTED");
            if (status >= 500 || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)
                return new(CloudEdgePlayerActionCloudStatus.RetryableFailure, StatusCodes.Status503ServiceUnavailable, null, "PLAYER_ACTION_CLOUD_UNAVAILABLE");

            // A refusal may come without a problem body (for example a bare 401).
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Only a body starting with { is parsed; an empty or plain-text body leaves problem at
            // default, whose ValueKind is Undefined, so Read returns null for both fields.
            var problem = body.TrimStart().StartsWith('{') ? JsonSerializer.Deserialize<JsonElement>(body) : default;
            string? Read(string name) => problem.ValueKind == JsonValueKind.Object && problem.TryGetProperty(name, out var value) ? value.GetString() : null;
            // For example a 409 with body {"code":"X"} gives Rejected, status 409 and code X, with
            // the user message passed through CloudPlayerMessageLimits.Normalize.
            return new(
                CloudEdgePlayerActionCloudStatus.Rejected,
                status,
                null,
                Read("code"),
                CloudPlayerMessageLimits.Normalize(Read("userMessage")));
        }
    }

    /// <summary>
    /// The update plan the cloud holds for this gateway's app; none (204 or 404) is null.
    /// </summary>
    public async Task<GatewayUpdatePlanDto?> GetUpdatePlanAsync(
        GatewayUpdateApp app, string accessToken, CancellationToken cancellationToken, int runtimeHostApi)
    {
        // The app name is lowercased by AppSegment and sent with the runtime host API level in the
        // query.
        using var request = CreateRequest(
            HttpMethod.Get,
            $"{UpdatesRoutePrefix}plan?app={AppSegment(app)}&runtimeHostApi={runtimeHostApi}",
            accessToken);
        return await ReadJsonOrNullAsync<GatewayUpdatePlanDto>(request, cancellationToken);
    }

    /// <summary>
    /// One published release of the app; an unknown version (204 or 404) is null.
    /// </summary>
    public async Task<GatewayUpdateReleaseDto?> GetUpdateReleaseAsync(
        GatewayUpdateApp app, string version, string accessToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(
            HttpMethod.Get,
            $"{UpdatesRoutePrefix}releases/{AppSegment(app)}/{Uri.EscapeDataString(version)}",
            accessToken);
        return await ReadJsonOrNullAsync<GatewayUpdateReleaseDto>(request, cancellationToken);
    }

    /// <summary>
    /// The raw bytes of a gateway release's runtime manifest for a channel; none (204 or 404) is null.
    /// </summary>
    public async Task<byte[]?> GetGatewayRuntimeManifestAsync(
        string version, GatewayUpdateChannel channel, string accessToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(
            HttpMethod.Get,
            $"{UpdatesRoutePrefix}runtime-manifests/{Uri.EscapeDataString(version)}?channel={channel.ToString().ToLowerInvariant()}",
            accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        // The manifest bytes are returned as sent, without parsing here.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public async Task AckUpdateAsync(GatewayUpdateAckRequest ack, string accessToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, UpdatesRoutePrefix + "ack", accessToken);
        request.Content = JsonContent.Create(ack, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // Any non-success status throws; this call has no 204 or 404 tolerance.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Shared by the plan and release lookups: 204 and 404 mean none, other failures throw, and a
    /// JSON null body also yields null.
    /// </summary>
    private async Task<T?> ReadJsonOrNullAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken)
        where T : class
    {
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
    }

    private static string AppSegment(GatewayUpdateApp app) => app.ToString().ToLowerInvariant();

    private HttpRequestMessage CreateRequest(HttpMethod method, string route, string accessToken)
    {
        // Gateway:ApiBaseUri, when set, overrides the profile origin held in BaseUri, and with
        // neither set every call fails before sending. A malformed ApiBaseUri throws
        // UriFormatException here, whereas GatewayClient falls back to the profile origin.
        var baseUri = string.IsNullOrWhiteSpace(_options.ApiBaseUri)
            ? _options.BaseUri ?? throw new InvalidOperationException("No cloud base URI is configured.")
            : new Uri(_options.ApiBaseUri);
        var request = new HttpRequestMessage(method, new Uri(baseUri, route));
        // The token comes from the caller, not from options, so each call decides which token to
        // send.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }
}
