/*
 * Serves cached asset files to callers that satisfy the "GatewayDeviceToken" policy. It looks up
 * the record by hash, confirms the file exists, and streams it with range support and long-lived
 * cache headers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Nexus.Gateway.ServiceHost;

[ApiController]
[Authorize(Policy = "GatewayDeviceToken")]
[Route("api/gateway")]
public sealed class GatewayAssetController : ControllerBase
{
    private readonly GatewayConfigStore _store;
    private readonly GatewayStoragePaths _paths;

    public GatewayAssetController(GatewayConfigStore store, GatewayStoragePaths paths)
    {
        _store = store;
        _paths = paths;
    }

    [HttpGet("assets/{hash}")]
    public async Task<IActionResult> GetAsset(string hash, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(hash))
        {
            return BadRequest("hash is required");
        }

        // The route value is looked up as received, without the prefix normalization that
        // GatewayAssetCache applies.
        var asset = await _store.GetAssetAsync(hash, ct);
        if (asset is null)
        {
            return NotFound();
        }

        var path = _paths.GetAssetPath(asset.FileName);
        if (!System.IO.File.Exists(path))
        {
            return NotFound();
        }

        var mimeType = string.IsNullOrWhiteSpace(asset.MimeType) ? "application/octet-stream" : asset.MimeType;
        // The FileStreamResult takes the stream and disposes it after the response is written.
        var stream = System.IO.File.OpenRead(path);
        // The URL names a content hash, so its bytes do not change, which permits a 365-day
        // immutable cache.
        Response.Headers[HeaderNames.CacheControl] = "public, max-age=31536000, immutable";
        return File(stream, mimeType, enableRangeProcessing: true);
    }
}
