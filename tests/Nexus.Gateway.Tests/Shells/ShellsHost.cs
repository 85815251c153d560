/*
 * Starts the cloud stub on a free loopback port and a GatewayHost configured to call it with a
 * fixed access token and club 7. It also ties the fixed mac to workstation 12 in the gateway's
 * bindings file. The helpers issue device tokens through the stub's admin routes and open
 * bearer-authenticated HTTP clients into the gateway. They also open hub connections that return
 * only once the gateway has registered them, and push authority deliveries through the config
 * store as the program would. Disposal stops the gateway first, then the stub, then the admin
 * client.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Nexus.Gateway.CloudStub;
using Nexus.Gateway.ServiceHost;
using Nexus.Shared.DTOs.AuthorityV2;
using Nexus.Gateway.Tests.Host;

namespace Nexus.Gateway.Tests.Shells;

/// <summary>
/// The cloud stand-in started with Kestrel on 127.0.0.1 inside the test, and the program's own host
/// pointed at it (Gateway:ApiBaseUri), paired with club 7 and with one bound Shell.
/// </summary>
public sealed class ShellsHost : IAsyncDisposable
{
    /// <summary>
    /// Mac is the dashed form used on requests and tokens; NormalizedMac is the same twelve hex
    /// digits with the dashes removed.
    /// </summary>
    public const string Mac = "AA-BB-CC-00-11-22";
    public const string NormalizedMac = "AABBCC001122";
    public const int WorkstationId = 12;
    public const int ClubId = 7;

    private ShellsHost(WebApplication stub, string stubUrl)
    {
        Stub = stub;
        // Admin talks only to the stub's /admin routes, which seed cloud data and read what the
        // gateway sent.
        Admin = new HttpClient { BaseAddress = new Uri(stubUrl) };
        // The gateway is given the stub's real URL, so its outbound cloud calls go over loopback
        // to the stub.
        Gateway = new GatewayHost(settings: new()
        {
            ["Gateway:ApiBaseUri"] = stubUrl,
            ["Gateway:AccessToken"] = "gateway-access-token",
            ["Gateway:ClubId"] = ClubId.ToString(),
        });
        // The data root must exist before Bind writes the bindings file into it.
        Directory.CreateDirectory(Gateway.ProductionDataRoot);
        Bind(Mac, WorkstationId);
    }

    public WebApplication Stub { get; }
    public HttpClient Admin { get; }
    public GatewayHost Gateway { get; }

    public static async Task<ShellsHost> StartAsync()
    {
        // Port 0 lets Kestrel choose a free port, and stub.Urls reports the bound address once
        // StartAsync has finished.
        var stub = CloudStubApp.Create(["--urls", "http://127.0.0.1:0"]);
        await stub.StartAsync();
        return new ShellsHost(stub, stub.Urls.First());
    }

    /// <summary>
    /// The file is rewritten with a single entry each time, so a later call replaces the binding
    /// rather than adding one.
    /// </summary>
    public void Bind(string mac, int workstationId, string state = "Active")
        => File.WriteAllText(
            Path.Combine(Gateway.ProductionDataRoot, "workstation-bindings.json"),
            JsonSerializer.Serialize(new[] { new { mac, workstationId, state } }));

    public async Task<string> IssueTokenAsync(string mac = Mac, int workstationId = WorkstationId, string? profile = null)
    {
        // A null profile gives the stub's default issuer; the token is read from the "token"
        // property of the reply.
        var response = await Admin.PostAsJsonAsync("/admin/device-tokens", new { mac, workstationId, profile });
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    public Task PostAsync(string route, object body) => Admin.PostAsJsonAsync(route, body);

    public HttpClient CreateShellClient(string token)
    {
        var client = Gateway.CreateClient();
        // Every request from this client carries the device token as a bearer header.
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }

    /// <summary>A Shell on the local hub, passing its device token as access_token.</summary>
    public async Task<HubConnection> ConnectShellAsync(string token, string capabilities)
    {
        var server = Gateway.Server;
        var connection = new HubConnectionBuilder()
            .WithUrl(
                new Uri(server.BaseAddress, $"hubs/local?role=shell&capabilities={capabilities}&access_token={token}"),
                options =>
                {
                    // All traffic goes through the in-memory server's handler, and long polling
                    // works there because it uses plain HTTP requests.
                    options.Transports = HttpTransportType.LongPolling;
                    options.HttpMessageHandlerFactory = _ => server.CreateHandler();
                })
            .Build();
        await connection.StartAsync();
        // StartAsync returning does not mean the gateway has recorded the connection, so this
        // waits until the connection store lists it under Mac.
        await WaitUntilAsync(() => Gateway.Get<ShellConnectionStore>().GetConnections(Mac).Contains(connection.ConnectionId!));
        return connection;
    }

    public static Task WaitUntilAsync(Func<bool> condition) => WaitUntilAsync(() => Task.FromResult(condition()));

    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // Checks up to 400 times with 25 ms pauses, about ten seconds, and stops early once the
        // condition holds.
        for (var i = 0; i < 400 && !await condition(); i++) await Task.Delay(25);
        // The last check turns a timeout into a failed assertion instead of returning as if the
        // condition had held.
        Assert.True(await condition());
    }

    /// <summary>Stores a cloud authority delivery the way the program takes one in.</summary>
    public async Task<GatewayCanonicalAuthorityApplyResult> StoreAuthorityAsync(AuthorityDeliveryEnvelopeV1 delivery)
    {
        // The delivery's EndpointId serves as the endpoint, and the projection is stamped with the
        // current UTC time.
        var projection = CanonicalAuthorityCompatibilityAdapterV1.Create(
            delivery.EndpointId, delivery, new JsonSerializerOptions(JsonSerializerDefaults.Web), DateTime.UtcNow);
        return await Gateway.Get<GatewayConfigStore>().ApplyCanonicalAuthorityAsync(
            projection.Canonical, projection.CompatibilityRecord, false, CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        await Gateway.DisposeAsync();
        await Stub.DisposeAsync();
        Admin.Dispose();
    }
}
