using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Brings the envelope's times to UTC, so the same instant always gives the same text and hash:
/// Unspecified values are taken as UTC, Local values are converted.
/// </summary>
public static class SessionAuthorityTiming
{
    public static void NormalizeDeterministicTiming(SessionAuthorityEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        envelope.IssuedAtUtc = ToUtc(envelope.IssuedAtUtc);
        envelope.EnforcementDeadlineUtc = envelope.EnforcementDeadlineUtc is { } deadline ? ToUtc(deadline) : null;
        envelope.TariffSelectionExpiresAtUtc = envelope.TariffSelectionExpiresAtUtc is { } expires ? ToUtc(expires) : null;
    }

    internal static DateTime ToUtc(DateTime value)
        => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
}

/// <summary>
/// Lowercase hex SHA-256 over every envelope field but PayloadHash, one field a line in key order;
/// null is an empty line and times are UTC in round-trip "O" form.
/// </summary>
public static class SessionAuthorityEnvelopeFingerprint
{
    public static string Compute(SessionAuthorityEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var material = string.Join(
            '\n',
            Text(envelope.SchemaVersion),
            Text(envelope.ClubId),
            Text(envelope.WorkstationId),
            envelope.DeviceId,
            Text(envelope.Revision),
            Text(envelope.SessionId),
            envelope.SessionState,
            envelope.AuthorityEpoch?.ToString("D"),
            envelope.DecisionId?.ToString("D"),
            envelope.EntitlementId?.ToString("D"),
            envelope.AccessState,
            Text(envelope.OwnerUserId),
            Text(envelope.OwnerEpoch),
            envelope.AuthSessionId,
            envelope.BillingMode,
            envelope.TimerMode,
            Text(envelope.EnforcementDeadlineUtc),
            Text(envelope.TariffSelectionExpiresAtUtc),
            envelope.ContinuityPolicy,
            envelope.TransitionReason,
            Text(envelope.IssuedAtUtc));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    private static string? Text(long? value) => value?.ToString(CultureInfo.InvariantCulture);

    private static string? Text(DateTime? value)
        => value is { } time ? SessionAuthorityTiming.ToUtc(time).ToString("O", CultureInfo.InvariantCulture) : null;
}
