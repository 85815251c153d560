/*
 * Reads the expiry from a three-part dot-separated token and judges whether the token will still
 * be valid after a fixed lead time. The DateTime overload converts its input to UTC and passes it
 * to the DateTimeOffset overload, which relies on TryGetExpiresAtUtc. Any malformed or unreadable
 * token counts as unusable and raises no exception.
 */
using System.Text.Json;

namespace Nexus.Shared.Security;

public static class DeviceTokenLifetimePolicy
{
    public static readonly TimeSpan RefreshLeadTime = TimeSpan.FromMinutes(5);

    public static bool HasUsableLifetime(string? token, DateTimeOffset utcNow)
    {
        // The token must outlive now plus five minutes: with exp at 10:00 and now at 9:56, the
        // check compares 10:00 > 10:01, so the result is false.
        return TryGetExpiresAtUtc(token, out var expiresAtUtc) && expiresAtUtc > utcNow.Add(RefreshLeadTime);
    }

    public static bool HasUsableLifetime(string? token, DateTime utcNow)
    {
        // An Unspecified kind is taken to be UTC already, with no offset applied.
        var normalizedUtcNow = utcNow.Kind switch
        {
            DateTimeKind.Utc => utcNow,
            DateTimeKind.Local => utcNow.ToUniversalTime(),
            _ => DateTime.SpecifyKind(utcNow, DateTimeKind.Utc),
        };

        return HasUsableLifetime(token, new DateTimeOffset(normalizedUtcNow));
    }

    public static bool TryGetExpiresAtUtc(string? token, out DateTimeOffset expiresAtUtc)
    {
        expiresAtUtc = default;
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        try
        {
            var parts = token.Split('.');
            // Only the middle segment, the claims, is decoded, and the signature is never checked.
            if (parts.Length != 3 || string.IsNullOrWhiteSpace(parts[1]))
            {
                return false;
            }

            using var document = JsonDocument.Parse(DecodeBase64Url(parts[1]));
            if (!document.RootElement.TryGetProperty("exp", out var expiresElement))
            {
                return false;
            }

            // A non-integer number, an unparsable string or any other JSON kind becomes 0 and is
            // rejected below.
            var expiresAtUnixSeconds = expiresElement.ValueKind switch
            {
                JsonValueKind.Number when expiresElement.TryGetInt64(out var value) => value,
                JsonValueKind.String when long.TryParse(expiresElement.GetString(), out var value) => value,
                _ => 0L,
            };

            if (expiresAtUnixSeconds <= 0)
            {
                return false;
            }

            // Values beyond the DateTimeOffset range throw ArgumentOutOfRangeException, which the
            // catch below turns into false.
            expiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(expiresAtUnixSeconds);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static byte[] DecodeBase64Url(string input)
    {
        var normalized = input
            .Replace('-', '+')
            .Replace('_', '/');

        // Restores the padding that base64url omits: a length of 3 gets "=" and a length of 2 gets
        // "==", while a remainder of 1 can never be valid base64.
        normalized = (normalized.Length % 4) switch
        {
            0 => normalized,
            2 => normalized + "==",
            3 => normalized + "=",
            _ => throw new FormatException("Invalid base64url payload length."),
        };

        return Convert.FromBase64String(normalized);
    }
}
