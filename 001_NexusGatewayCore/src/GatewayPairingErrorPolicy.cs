/*
 * Turns a pairing exception into one of several fixed user-facing messages. It tests the message
 * text with case-insensitive substring checks, then the exception type, in a fixed order where the
 * first match wins.
 */
namespace Nexus.Gateway.Core;

public static class GatewayPairingErrorPolicy
{
    /// <summary>
    /// Compatibility policy: maps technical exception to user-friendly message.
    /// </summary>
    public static string ToFriendlyMessage(Exception ex)
    {
        // The status-code checks run for every exception type and before the timeout branch, so a
        // TimeoutException whose message holds "404" gets the reconnect text.
        var message = ex.Message;

        // Check for conflict/unknown club patterns
        if (message.Contains("409", StringComparison.OrdinalIgnoreCase))
            return "Franchise couldn't connect this Gateway. Generate a fresh Gateway code after sign-in.";

        if (message.Contains("404", StringComparison.OrdinalIgnoreCase))
            return "Franchise couldn't connect this Gateway. Generate a fresh Gateway code after sign-in.";

        // Check for unavailable/disabled patterns
        if (message.Contains("unavailable", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("disabled", StringComparison.OrdinalIgnoreCase))
            return "Pairing is temporarily disabled. Please try again later.";

        // Check for timeout causes
        if (ex is TimeoutException)
        {
            if (message.Contains("worker response", StringComparison.OrdinalIgnoreCase))
            {
                // Cloud likely completed pairing but response wasn't relayed
                if (message.Contains("cloud", StringComparison.OrdinalIgnoreCase))
                {
                    // This text needs "worker response", "cloud", and either "gateway" or
                    // "completed". For example, "worker response lost after cloud completed"
                    // yields the may-have-completed message.
                    if (message.Contains("gateway", StringComparison.OrdinalIgnoreCase) ||
                        message.Contains("completed", StringComparison.OrdinalIgnoreCase))
                    {
                        return "Pairing may have completed; restart Gateway and check status. Don't generate another code.";
                    }
                }
                return "Gateway couldn't confirm pairing. Try again with a fresh code.";
            }

            // A TimeoutException without "worker response" ends here; other exception types with
            // no match fall through to the generic message.
            return "Pairing timed out. Try again with a new code.";
        }

        // Fallback
        return "Couldn't finish Gateway pairing. Try again with a fresh code.";
    }
}
