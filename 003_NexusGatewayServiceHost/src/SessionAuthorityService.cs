using System.Text.Json;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

/// <summary>The session authority the gateway holds for a MAC; IsV2 when it validates as a V2 contract.</summary>
public sealed record SessionAuthorityLkgEntry(SessionAuthorityEnvelope Envelope)
{
    public bool IsV2 => SessionAuthorityV2Semantics.Validate(Envelope).IsV2;
}

/// <summary>
/// Reads the session authority the store holds for a MAC, for the runtime's decisions (what a Shell
/// is shown, who may stop a session).
/// </summary>
public sealed class SessionAuthorityService(GatewayConfigStore store, ILogger<SessionAuthorityService> logger)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Null when nothing is stored for the MAC or the stored payload does not parse.</summary>
    public async Task<SessionAuthorityLkgEntry?> GetForRuntimeAsync(string mac, CancellationToken cancellationToken)
    {
        var record = await store.GetSessionAuthorityAsync(mac, cancellationToken);
        if (record is null) return null;
        try
        {
            return JsonSerializer.Deserialize<SessionAuthorityEnvelope>(record.PayloadJson, JsonOptions) is { } envelope
                ? new SessionAuthorityLkgEntry(envelope)
                : null;
        }
        catch (JsonException exception)
        {
            logger.LogError(exception, "Stored session authority is invalid. mac={Mac}", record.Mac);
            return null;
        }
    }
}
