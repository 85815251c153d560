/*
 * Tests the shell-facing player action endpoint. The workstation's MAC is given in the query and
 * the request in the body. Binding and body checks run before anything reaches the cloud stub, and
 * cloud refusals are mapped to gateway status codes and problem codes. Action builds a request
 * with a fresh operation id on each call, so every post is a distinct operation.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Nexus.Shared.DTOs.CloudEdge;
using Nexus.Gateway.Tests.Shells;

namespace Nexus.Gateway.Tests.Assets;

public class PlayerActionTests
{
    /// <summary>
    /// The MAC here is the one ShellsHost binds to its workstation, so requests on this route pass
    /// the binding check.
    /// </summary>
    private const string Route = "/api/v1/player-actions?mac=" + ShellsHost.Mac;

    /// <summary>
    /// The default workstation id matches the binding. Tests pass another id to provoke a mismatch.
    /// </summary>
    private static CloudEdgePlayerActionRequestV1 Action(int workstationId = ShellsHost.WorkstationId) => new()
    {
        OperationId = Guid.NewGuid(),
        RequestHash = new string('a', 64),
        ActionId = "tariff.start",
        ActionKind = PlayerActionKindsV1.TariffStart,
        WorkstationId = workstationId,
        Subject = new() { TariffId = 5, SessionId = 900 },
    };

    [Fact]
    public async Task A_valid_action_is_relayed_to_the_cloud_and_its_result_returned()
    {
        await using var hosts = await ShellsHost.StartAsync();
        var shell = hosts.CreateShellClient(await hosts.IssueTokenAsync());
        var action = Action();

        var response = await shell.PostAsJsonAsync(Route, action);
        var result = await response.Content.ReadFromJsonAsync<CloudEdgePlayerActionResultV1>();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The validator checks that the returned result answers this particular action.
        Assert.True(CloudEdgePlayerActionResultV1Validator.IsValidFor(action, result));
    }

    [Fact]
    public async Task Binding_body_and_state_checks_refuse_before_the_cloud()
    {
        await using var hosts = await ShellsHost.StartAsync();
        var shell = hosts.CreateShellClient(await hosts.IssueTokenAsync());

        // An unknown MAC gives 404 and a null body gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await shell.PostAsJsonAsync("/api/v1/player-actions?mac=AA-BB-CC-00-11-99", Action())).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await shell.PostAsync(Route, JsonContent.Create<object?>(null))).StatusCode);
        // A workstation id other than the bound one gives 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await shell.PostAsJsonAsync(Route, Action(workstationId: 13))).StatusCode);
        // Rebinding with the "Inactive" state comes last, because it changes the binding that the
        // checks above rely on. Afterwards a valid request is answered with 409.
        hosts.Bind(ShellsHost.Mac, ShellsHost.WorkstationId, "Inactive");
        Assert.Equal(HttpStatusCode.Conflict, (await shell.PostAsJsonAsync(Route, Action())).StatusCode);
    }

    [Theory]
    [InlineData(422, HttpStatusCode.UnprocessableEntity, "TARIFF_NOT_AVAILABLE")]
    [InlineData(404, HttpStatusCode.NotImplemented, "PLAYER_ACTION_UNSUPPORTED")]
    [InlineData(502, HttpStatusCode.ServiceUnavailable, "PLAYER_ACTION_CLOUD_UNAVAILABLE")]
    [InlineData(401, HttpStatusCode.Unauthorized, "PLAYER_ACTION_REJECTED", false)]
    public async Task Cloud_refusals_map_to_their_codes(int cloudStatus, HttpStatusCode expected, string code, bool withProblem = true)
    {
        await using var hosts = await ShellsHost.StartAsync();
        var shell = hosts.CreateShellClient(await hosts.IssueTokenAsync());
        // The admin endpoint sets the status, and optionally the problem body, that the stub
        // returns for player actions.
        await hosts.PostAsync("/admin/player-action-reply", new
        {
            status = cloudStatus,
            problem = withProblem ? new { code = "TARIFF_NOT_AVAILABLE", userMessage = "  Tariff is closed.  " } : null,
        });

        var response = await shell.PostAsJsonAsync(Route, Action());
        var problem = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(expected, response.StatusCode);
        Assert.Equal(code, problem.GetProperty("code").GetString());
        // The user message is passed through only for 422, with its surrounding spaces trimmed.
        if (cloudStatus == 422) Assert.Equal("Tariff is closed.", problem.GetProperty("userMessage").GetString());
    }
}
