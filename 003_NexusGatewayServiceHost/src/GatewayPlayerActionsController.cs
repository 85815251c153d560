/*
 * Accepts a player action posted by a device-token caller for the workstation named by a MAC query
 * value, and forwards it to the cloud client only after a chain of binding checks. The MAC is
 * normalized, looked up in the workstation mapping store and tested against the caller's identity;
 * then the body's workstation id and the binding's active state are checked, in that order. An
 * accepted action is submitted with the gateway's configured access token, and every failure is
 * returned as a ProblemDetails whose "code" extension names the reason.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.ServiceHost;

[ApiController]
[Authorize(Policy = "GatewayDeviceToken")]
[Route("api/v1/player-actions")]
public sealed partial class GatewayPlayerActionsController : ControllerBase
{
    private readonly WorkstationMappingStore _workstations;
    private readonly ShellAuthStore _authStore;
    private readonly ICloudEdgePlayerActionCloudClient _cloud;
    private readonly GatewayOptions _options;
    private readonly ILogger<GatewayPlayerActionsController> _logger;

    public GatewayPlayerActionsController(
        WorkstationMappingStore workstations,
        ShellAuthStore authStore,
        ICloudEdgePlayerActionCloudClient cloud,
        IOptions<GatewayOptions> options,
        ILogger<GatewayPlayerActionsController> logger)
    {
        _workstations = workstations;
        _authStore = authStore;
        _cloud = cloud;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Each check returns early, so the first failing rule decides the status: 404, then 400, 403,
    /// 409, and finally the outcome of the cloud call.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(CloudEdgePlayerActionContractV1.MaximumRequestBytes)]
    [ProducesResponseType(typeof(CloudEdgePlayerActionResultV1), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    [ProducesResponseType(StatusCodes.Status501NotImplemented)]
    [ProducesResponseType(StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> Post([FromQuery] string? mac, [FromBody] CloudEdgePlayerActionRequestV1? action, CancellationToken cancellationToken)
    {
        // Normalizing lets "aa:bb-cc" and "AABBCC" look up the same binding.
        var normalized = NormalizeMac(mac);
        // Binding and identity are checked before the body, so an unknown MAC or one bound to
        // another identity gets 404 even when the body is missing.
        if (!_workstations.TryGetBinding(normalized, out var binding)
            || !WorkstationBindingGuard.IsBound(binding, User))
        {
            return NotFound(new ProblemDetails
            {
                Status = StatusCodes.Status404NotFound,
                Title = "WorkstationBindingIdentityMismatch",
                Extensions = { ["code"] = "WORKSTATION_BINDING_IDENTITY_MISMATCH" },
            });
        }

        if (action is null)
        {
            return Problem(statusCode: StatusCodes.Status400BadRequest, title: "Missing player action.");
        }

        // The workstation in the body must be the one the MAC is bound to; another is refused with
        // 403.
        if (normalized != binding.NormalizedMac || action.WorkstationId != binding.WorkstationId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new ProblemDetails
            {
                Status = StatusCodes.Status403Forbidden,
                Title = "WorkstationMacMismatch",
                Extensions = { ["code"] = "GW_WORKSTATION_MAC_MISMATCH" },
            });
        }

        // Only an Active binding may submit; any other status gets 409 after the mismatch check
        // has passed.
        if (binding.Status != WorkstationBindingState.Active)
        {
            return Conflict(new ProblemDetails
            {
                Status = StatusCodes.Status409Conflict,
                Title = "WorkstationNotBound",
                Extensions = { ["code"] = "WORKSTATION_NOT_BOUND" },
            });
        }

        try
        {
            // The cloud call uses the gateway's own configured access token, not a credential from
            // the caller.
            var result = await _cloud.SubmitPlayerActionAsync(action, _options.AccessToken, cancellationToken);
            // Any status other than Committed is a rejection; its HTTP status comes from the cloud
            // result and falls back to 409 when that has none.
            if (result.Status != CloudEdgePlayerActionCloudStatus.Committed)
            {
                var problem = BuildRejectedProblem(result);
                return StatusCode(problem.Status ?? StatusCodes.Status409Conflict, problem);
            }

            // Returns the cloud's committed result, already checked against the request.
            return Ok(result.Commit);
        }
        catch (InvalidOperationException ex)
        {
            // This catch also takes subclasses of InvalidOperationException; cancellation
            // exceptions match none of these catches and propagate out of Post.
            _logger.LogWarning(ex, "Player action rejected by Vendor command boundary.");
            return Conflict(new ProblemDetails
            {
                Status = StatusCodes.Status409Conflict,
                Title = "PlayerActionRejected",
                Detail = ex.Message,
                Extensions = { ["code"] = "PLAYER_ACTION_REJECTED" },
            });
        }
        catch (TimeoutException ex)
        {
            _logger.LogWarning(ex, "Player action timed out waiting for Vendor.");
            return Problem(statusCode: StatusCodes.Status503ServiceUnavailable, title: "VendorCommandTimeout", detail: ex.Message, extensions: new Dictionary<string, object?> { ["code"] = "VENDOR_COMMAND_TIMEOUT" });
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Player action failed communicating with Vendor.");
            return Problem(statusCode: StatusCodes.Status503ServiceUnavailable, title: "VendorCommandUnavailable", detail: ex.Message, extensions: new Dictionary<string, object?> { ["code"] = "VENDOR_COMMAND_UNAVAILABLE" });
        }
        catch (ArgumentOutOfRangeException ex)
        {
            // An ArgumentOutOfRangeException from the submission is reported as 400 with the
            // shared payload-too-large code.
            return Problem(statusCode: StatusCodes.Status400BadRequest, title: "Player action exceeds the gateway boundary.", detail: ex.Message, extensions: new Dictionary<string, object?> { ["code"] = GatewayV2Boundary.PayloadTooLargeError });
        }
    }

    /// <summary>
    /// ErrorCode becomes both title and code, with PLAYER_ACTION_REJECTED when it is null;
    /// userMessage is added only when it is not blank.
    /// </summary>
    private static ProblemDetails BuildRejectedProblem(CloudEdgePlayerActionCloudResult result)
    {
        var code = result.ErrorCode ?? "PLAYER_ACTION_REJECTED";
        var problem = new ProblemDetails
        {
            Status = result.StatusCode,
            Title = code,
            Extensions = { ["code"] = code },
        };
        if (!string.IsNullOrWhiteSpace(result.UserMessage))
        {
            problem.Extensions["userMessage"] = result.UserMessage;
        }

        return problem;
    }

    /// <summary>
    /// Null or blank input gives an empty string; otherwise only letters and digits are kept and
    /// upper-cased, so "aa:bb-cc.dd:ee:ff" becomes "AABBCCDDEEFF". char.IsLetterOrDigit accepts any
    /// Unicode letter, not only hex digits.
    /// </summary>
    private static string NormalizeMac(string? mac)
    {
        return string.IsNullOrWhiteSpace(mac)
            ? string.Empty
            : new string(mac.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }
}
