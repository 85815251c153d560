/*
 * Derives a deterministic stop decision id: the same inputs always yield the same Guid, taken from
 * the first 16 bytes of a SHA-256 hash over a colon-joined string.
 */
using System.Security.Cryptography;
using System.Text;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

internal static class SessionStopIntentIdentity
{
    public static Guid CreateDecisionId(
        int workstationId,
        long userId,
        long? sessionId,
        Guid authorityEpoch,
        long ownerEpoch,
        string authSessionId,
        int stopReason)
    {
        var intent = GatewaySessionStopIntents.FromStopReason(stopReason) ?? "legacy_stop";
        // A missing session is written as "none", and the auth session id is trimmed.
        var material = $"session-stop:{workstationId}:{userId}:{sessionId?.ToString() ?? "none"}:{authorityEpoch:N}:{ownerEpoch}:{authSessionId.Trim()}:{intent}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return new Guid(bytes.AsSpan(0, 16));
    }
}
