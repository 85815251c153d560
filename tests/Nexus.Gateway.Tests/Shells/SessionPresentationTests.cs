/*
 * Exercises the gateway's session-presentation endpoint and its recovery service against the cloud
 * stub. A shell's first GET answers 204, and the presentation then appears in the gateway's store.
 * The endpoint keeps answering 204 until a session authority is stored for the mac. After that it
 * serves the presentation with an ETag that a conditional request turns into 304. Recovery pushes
 * updates only to hub connections that declared session_presentation_v1. The other tests check the
 * per-mac snapshot fallback when the cloud refuses batch reconcile, and that a batch reply leaving
 * a workstation out throws.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Nexus.Gateway.ServiceHost;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.Tests.Shells;

public class SessionPresentationTests
{
    /// <summary>
    /// Uses the dashed mac that ShellsHost binds and issues tokens for by default.
    /// </summary>
    private const string Url = $"/api/gateway/runtime/session-presentation?mac={ShellsHost.Mac}";

    [Fact]
    public async Task A_miss_recovers_the_presentation_from_the_cloud_and_serves_it_once_its_authority_is_stored()
    {
        await using var hosts = await ShellsHost.StartAsync();
        var token = await hosts.IssueTokenAsync();
        // Both hub connections share one token and so one mac, and differ only in their capability
        // list.
        var capable = await hosts.ConnectShellAsync(token, "session_presentation_v1");
        var plain = await hosts.ConnectShellAsync(token, "");
        // TrySetResult keeps the first push and ignores any later ones instead of throwing.
        var pushed = new TaskCompletionSource<SessionPresentationEnvelope>();
        var plainUpdates = 0;
        capable.On<SessionPresentationEnvelope>("SessionPresentationUpdate", envelope => pushed.TrySetResult(envelope));
        plain.On<SessionPresentationEnvelope>("SessionPresentationUpdate", _ => plainUpdates++);
        // Version 1 now exists only in the cloud stub; the gateway has nothing stored for the mac
        // yet.
        await hosts.PostAsync("/admin/session-presentations", Authorities.Presentation(version: 1));
        var shell = hosts.CreateShellClient(token);

        var miss = await shell.GetAsync(Url);
        Assert.Equal(HttpStatusCode.NoContent, miss.StatusCode);
        var presentations = hosts.Gateway.Get<SessionPresentationService>();
        // Polls for up to about ten seconds until the presentation recovered after the miss is in
        // the gateway store.
        await ShellsHost.WaitUntilAsync(async () => await presentations.GetStoredAsync(ShellsHost.Mac, default) is not null);
        // Having the presentation stored is not enough: with no authority stored for the mac, the
        // answer is still 204.
        Assert.Equal(HttpStatusCode.NoContent, (await shell.GetAsync(Url)).StatusCode);

        // Storing an authority delivery through the config store is the step that lets the next
        // GET answer 200.
        await hosts.StoreAuthorityAsync(Authorities.Delivery(Guid.NewGuid()));
        var hit = await shell.GetAsync(Url);
        Assert.Equal(HttpStatusCode.OK, hit.StatusCode);
        // The tag is quoted and carries the version, so version 1 yields "presentation-1".
        Assert.Equal("\"presentation-1\"", hit.Headers.ETag!.Tag);
        Assert.Equal(1, (await hit.Content.ReadFromJsonAsync<SessionPresentationEnvelope>())!.Version);
        var conditional = new HttpRequestMessage(HttpMethod.Get, Url);
        conditional.Headers.TryAddWithoutValidation("If-None-Match", "\"presentation-1\"");
        // An If-None-Match equal to the current tag yields 304.
        Assert.Equal(HttpStatusCode.NotModified, (await shell.SendAsync(conditional)).StatusCode);
        // An empty mac query is rejected outright with 400 rather than treated as a miss.
        Assert.Equal(HttpStatusCode.BadRequest, (await shell.GetAsync("/api/gateway/runtime/session-presentation?mac=")).StatusCode);

        // Both connections sit on the one mac, and the sync reports 1.
        Assert.Equal(1, await hosts.Gateway.Get<SessionPresentationRecoveryService>().SyncConnectedShellsAsync("test", default));
        Assert.Equal(1, (await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10))).Version);
        // The connection registered without the capability receives nothing from the same sync.
        Assert.Equal(0, plainUpdates);

        // A client with no bearer token is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await hosts.Gateway.CreateClient().GetAsync(Url)).StatusCode);
        // A token issued under the "staging" profile is refused even though its mac and
        // workstation match the binding.
        var otherIssuer = hosts.CreateShellClient(await hosts.IssueTokenAsync(profile: "staging"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await otherIssuer.GetAsync(Url)).StatusCode);
    }

    [Fact]
    public async Task Recovery_falls_back_to_the_per_mac_snapshot_when_the_cloud_has_no_batch_reconcile()
    {
        await using var hosts = await ShellsHost.StartAsync();
        await hosts.ConnectShellAsync(await hosts.IssueTokenAsync(), "session_presentation_v1");
        await hosts.PostAsync("/admin/session-presentations", Authorities.Presentation(version: 2));
        // Makes the stub refuse batch reconcile, so the recovery has to reach the presentation
        // another way.
        await hosts.PostAsync("/admin/batch-reconcile", new { unsupported = true });

        var recovery = hosts.Gateway.Get<SessionPresentationRecoveryService>();
        Assert.Equal(1, await recovery.SyncConnectedShellsAsync("test", default));
        var stored = await hosts.Gateway.Get<SessionPresentationService>().GetStoredAsync(ShellsHost.Mac, default);
        // SourceChannel "snapshot" shows the per-mac route supplied the stored row, with the tag
        // for version 2.
        Assert.Equal(("presentation-2", "snapshot"), (stored!.ETag, stored.SourceChannel));
        // The per-mac sync can also be called on its own for one mac and reports success.
        Assert.True(await recovery.SyncSnapshotForMacAsync(ShellsHost.Mac, "test", default));
    }

    [Fact]
    public async Task A_batch_reply_that_leaves_a_workstation_unclassified_is_refused()
    {
        await using var hosts = await ShellsHost.StartAsync();
        await hosts.ConnectShellAsync(await hosts.IssueTokenAsync(), "session_presentation_v1");
        // An empty batch reply classifies none of the connected workstations.
        await hosts.PostAsync("/admin/batch-reconcile", new { reply = new SessionPresentationBatchReconcileResponse() });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => hosts.Gateway.Get<SessionPresentationRecoveryService>().SyncConnectedShellsAsync("test", default));
        // The error names the rule that every connected workstation must appear exactly once in
        // the reply.
        Assert.Contains("exactly once", error.Message);
    }
}
