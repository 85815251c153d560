// STAND-IN, not the product: a plain stand-in for the gateway's cloud backend, which is not rebuilt.
// A small web app on 127.0.0.1 (default http://127.0.0.1:5090) for runs and tests. It keeps what a
// run posts to its /admin routes and answers the gateway's routes from that only:
// - the two session presentation routes (snapshot per workstation, batch reconcile), and the batch
//   answered as unsupported, or with a raw reply, when a run says so;
// - a JWKS of its own RSA key at the path of the active profile's JwksUri, and device tokens signed
//   with that key for a MAC and workstation a run names, with the active profile's issuer and
//   audience (Stub:Profile, default production) or another profile's when asked;
// - gateway assets a run posts to /admin/assets (under their SHA-256, or under a hash it names);
// - player actions, committed from the request itself, or refused as /admin/player-action-reply
//   says (the status and problem body a run gives it);
// - the cloud hub at the profile's HubPath, which pushes a presentation a run posts to
//   /admin/push-presentation to every connected gateway.
// - the update routes: the plan per app, a release per app and version and a runtime manifest's
//   bytes per version and channel, as a run posts them; the acks it gets are kept and listed.
// Start: dotnet run --project stubs/Nexus.Gateway.CloudStub [-- --urls http://127.0.0.1:5090]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using Nexus.Gateway.Core;
using Nexus.Shared.DTOs;
using Nexus.Shared.DTOs.CloudEdge;
using Nexus.Shared.Workstations;

namespace Nexus.Gateway.CloudStub;

public static class CloudStubApp
{
    public const string DefaultUrl = "http://127.0.0.1:5090";
    public const string BatchCapability = "session_presentation_batch_reconcile_v1";
    private const string ApiPrefix = "/api/gateway/";

    public static async Task Main(string[] args)
    {
        await using var app = Create(args);
        await app.RunAsync();
    }

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        var profile = GatewayCloudProfiles.Resolve(builder.Configuration["Stub:Profile"]);
        builder.Services.AddSignalR();
        var app = builder.Build();
        app.MapHub<CloudHub>(profile.HubPath);

        var key = RSA.Create(2048);
        var kid = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        var presentations = new ConcurrentDictionary<int, SessionPresentationEnvelope>();
        var batch = new BatchMode();
        var assets = new ConcurrentDictionary<string, (byte[] Content, string MimeType)>(StringComparer.OrdinalIgnoreCase);
        PlayerActionReply? actionReply = null;

        app.MapGet(profile.JwksUri.AbsolutePath, () =>
        {
            var p = key.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid, n = B64(p.Modulus!), e = B64(p.Exponent!) } } });
        });

        app.MapPost("/admin/device-tokens", (TokenRequest request) =>
        {
            var issuedFor = request.Profile is null ? profile : GatewayCloudProfiles.Resolve(request.Profile);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var header = new JsonObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = kid };
            var payload = new JsonObject
            {
                ["iss"] = issuedFor.TokenIssuer,
                ["aud"] = issuedFor.TokenAudience,
                ["sub"] = request.Mac,
                ["mac"] = request.Mac,
                ["workstation_id"] = request.WorkstationId,
                ["iat"] = now,
                ["nbf"] = now,
                ["exp"] = now + (request.LifetimeSeconds ?? 3600),
            };
            var signed = B64(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." + B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            var signature = key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Results.Json(new { token = signed + "." + B64(signature) });
        });

        app.MapPost("/admin/session-presentations", (SessionPresentationEnvelope envelope) =>
        {
            presentations[envelope.WorkstationId] = envelope;
            return Results.NoContent();
        });

        app.MapPost("/admin/push-presentation", async (SessionPresentationEnvelope envelope, IHubContext<CloudHub> hub) =>
        {
            await hub.Clients.All.SendAsync(SessionPresentationContracts.CloudEventName, envelope);
            return Results.NoContent();
        });

        app.MapPost("/admin/assets", async (HttpRequest request, string mimeType, string? hash) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var content = body.ToArray();
            hash ??= "sha256:" + Convert.ToHexStringLower(SHA256.HashData(content));
            assets[hash] = (content, mimeType);
            return Results.Json(new { hash });
        });

        app.MapGet(ApiPrefix + "assets/{hash}", (HttpRequest request, string hash) =>
            !HasBearer(request) ? Results.Unauthorized()
            : assets.TryGetValue(hash, out var asset) ? Results.Bytes(asset.Content, asset.MimeType)
            : Results.NotFound());

        app.MapPost("/admin/player-action-reply", (PlayerActionReply? reply) =>
        {
            actionReply = reply;
            return Results.NoContent();
        });

        app.MapPost(CloudEdgePlayerActionContractV1.CloudRoute, (HttpRequest request, CloudEdgePlayerActionRequestV1 action) =>
        {
            if (!HasBearer(request)) return Results.Unauthorized();
            if (actionReply is { } reply) return Results.Json(reply.Problem, statusCode: reply.Status);
            return Results.Json(new CloudEdgePlayerActionResultV1
            {
                OperationId = action.OperationId,
                RequestHash = action.RequestHash,
                ActionId = action.ActionId,
                ActionKind = action.ActionKind,
                Outcome = PlayerActionOutcomesV1.Committed,
                DeliveryState = "delivered",
                SessionId = action.Subject.SessionId,
                EntitlementId = action.Subject.EntitlementId,
            });
        });

        app.MapPost("/admin/batch-reconcile", (BatchMode mode) =>
        {
            batch.Unsupported = mode.Unsupported;
            batch.Reply = mode.Reply;
            return Results.NoContent();
        });

        app.MapGet(ApiPrefix + SessionPresentationContracts.CloudSnapshotRoute, (HttpRequest request, int workstationId) =>
        {
            if (!HasBearer(request)) return Results.Unauthorized();
            if (!presentations.TryGetValue(workstationId, out var envelope)) return Results.NoContent();
            if (request.Headers.IfNoneMatch.Any(value => value == $"\"{envelope.ETag}\""))
                return Results.StatusCode(StatusCodes.Status304NotModified);
            return Results.Json(new SessionPresentationSnapshotResponse { Envelope = envelope, GatewayServerTimeUtc = DateTime.UtcNow });
        });

        app.MapPost(ApiPrefix + SessionPresentationContracts.CloudBatchReconcileRoute, (HttpRequest request, SessionPresentationBatchReconcileRequest body) =>
        {
            if (!HasBearer(request)) return Results.Unauthorized();
            if (batch.Unsupported || request.Headers[SessionPresentationBatchReconcileContract.CapabilityHeaderName] != BatchCapability)
                return Results.NotFound();
            if (batch.Reply is { } reply) return Results.Text(reply.GetRawText(), "application/json");

            var response = new SessionPresentationBatchReconcileResponse { ServerNowUtc = DateTime.UtcNow };
            foreach (var item in body.Items)
            {
                if (!presentations.TryGetValue(item.WorkstationId, out var stored))
                    response.MissingPresentationWorkstationIds.Add(item.WorkstationId);
                else if (WorkstationIdentity.NormalizeMac(stored.DeviceId) != WorkstationIdentity.NormalizeMac(item.DeviceId))
                    response.DeviceMismatchWorkstationIds.Add(item.WorkstationId);
                else if (stored.ETag == item.ETag)
                    response.UnchangedCount++;
                else
                    response.ChangedEnvelopes.Add(stored);
            }

            return Results.Json(response);
        });

        MapUpdates(app);
        return app;
    }

    private static void MapUpdates(WebApplication stub)
    {
        var plans = new ConcurrentDictionary<string, JsonElement>();
        var releases = new ConcurrentDictionary<string, JsonElement>();
        var manifests = new ConcurrentDictionary<string, byte[]>();
        var acks = new ConcurrentQueue<JsonElement>();

        stub.MapPost("/admin/update-plans/{app}", (string app, JsonElement plan) => { plans[app] = plan; return Results.NoContent(); });
        stub.MapPost("/admin/update-releases/{app}/{version}", (string app, string version, JsonElement release) =>
        {
            releases[$"{app}/{version}"] = release;
            return Results.NoContent();
        });
        stub.MapPost("/admin/runtime-manifests/{version}", async (HttpRequest request, string version, string channel) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            manifests[$"{version}/{channel}"] = body.ToArray();
            return Results.NoContent();
        });
        stub.MapGet("/admin/update-acks", () => Results.Json(acks.ToArray()));

        stub.MapGet(ApiPrefix + "updates/plan", (HttpRequest request, string app) =>
            !HasBearer(request) ? Results.Unauthorized()
            : plans.TryGetValue(app, out var plan) ? Results.Json(plan) : Results.NoContent());
        stub.MapGet(ApiPrefix + "updates/releases/{app}/{version}", (HttpRequest request, string app, string version) =>
            !HasBearer(request) ? Results.Unauthorized()
            : releases.TryGetValue($"{app}/{version}", out var release) ? Results.Json(release) : Results.NotFound());
        stub.MapGet(ApiPrefix + "updates/runtime-manifests/{version}", (HttpRequest request, string version, string channel) =>
            !HasBearer(request) ? Results.Unauthorized()
            : manifests.TryGetValue($"{version}/{channel}", out var bytes) ? Results.Bytes(bytes, "application/json") : Results.NotFound());
        stub.MapPost(ApiPrefix + "updates/ack", (HttpRequest request, JsonElement ack) =>
        {
            if (!HasBearer(request)) return Results.Unauthorized();
            acks.Enqueue(ack);
            return Results.NoContent();
        });
    }

    private static bool HasBearer(HttpRequest request)
        => request.Headers.Authorization.ToString() is { Length: > 7 } value && value.StartsWith("Bearer ", StringComparison.Ordinal);

    private static string B64(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The gateway's cloud connection; it only receives pushes.</summary>
    public sealed class CloudHub : Hub
    {
    }

    public sealed record TokenRequest(string Mac, int WorkstationId, string? Profile = null, int? LifetimeSeconds = null);

    public sealed record PlayerActionReply(int Status, JsonElement? Problem);

    public sealed class BatchMode
    {
        public bool Unsupported { get; set; }
        public JsonElement? Reply { get; set; }
    }
}
