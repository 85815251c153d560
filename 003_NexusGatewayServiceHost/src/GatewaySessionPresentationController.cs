/*
 * Serves a device's current session presentation over an authorized GET. When nothing is stored
 * locally it asks the deferred cloud queue to recover it and answers 204. Otherwise it returns the
 * envelope with a quoted ETag, or 304 when the client's If-None-Match matches exactly.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace Nexus.Gateway.ServiceHost;

[ApiController]
[Authorize(Policy = "GatewayDeviceToken")]
[Route("api/gateway/runtime")]
public sealed class GatewaySessionPresentationController(
    SessionPresentationService presentationService,
    IGatewayDeferredCloudWorkQueue deferredCloudWorkQueue,
    ILogger<GatewaySessionPresentationController> logger) : ControllerBase
{
    private readonly SessionPresentationService _presentationService = presentationService;
    private readonly IGatewayDeferredCloudWorkQueue _deferredCloudWorkQueue = deferredCloudWorkQueue;
    private readonly ILogger<GatewaySessionPresentationController> _logger = logger;

    [HttpGet("session-presentation")]
    public async Task<IActionResult> GetSnapshot([FromQuery] string mac, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(mac))
        {
            return BadRequest("mac is required");
        }

        var entry = await _presentationService.GetCurrentAsync(mac, cancellationToken);
        // A false return from the queue only logs a warning; the request still gets 204.
        if (entry is null && !_deferredCloudWorkQueue.TryQueueSessionPresentationRecovery())
        {
            _logger.LogWarning("Session presentation recovery was not queued after local LKG miss.");
        }
        if (entry is null)
        {
            Response.Headers[HeaderNames.CacheControl] = "no-store";
            return NoContent();
        }

        var etag = QuoteEtag(entry.ETag);
        Response.Headers[HeaderNames.CacheControl] = "no-store";
        Response.Headers[HeaderNames.ETag] = etag;
        // Each If-None-Match value is compared whole and ordinally, so a weak tag such as W/"x" or
        // several tags joined by commas in one value never match.
        if (Request.Headers[HeaderNames.IfNoneMatch].Any(value => string.Equals(value, etag, StringComparison.Ordinal)))
        {
            return StatusCode(StatusCodes.Status304NotModified);
        }

        return Ok(entry.Envelope);
    }

    /// <summary>
    /// An unquoted tag such as abc becomes "abc"; a tag already starting with a quote is kept.
    /// </summary>
    private static string QuoteEtag(string etag)
        => etag.StartsWith('"') ? etag : $"\"{etag}\"";
}
