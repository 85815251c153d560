/*
 * String error codes for gateway failures, compared as whole strings; most share a GATEWAY_
 * prefix, which groups them by source.
 */
namespace Nexus.Gateway.Core;

public static class GatewayErrorCodes
{
    public const string ApiRequestFailed = "GATEWAY_API_REQUEST_FAILED";
    public const string InvalidResponse = "GATEWAY_INVALID_RESPONSE";
    public const string ConnectionNotStarted = "GATEWAY_CONNECTION_NOT_STARTED";
    public const string ConnectionNotBuilt = "GATEWAY_CONNECTION_NOT_BUILT";
    public const string ConnectionUnavailable = "GATEWAY_CONNECTION_UNAVAILABLE";
    public const string ConfigInvalid = "GATEWAY_CONFIG_INVALID";
    public const string AuthFailed = "GATEWAY_AUTH_FAILED";
    public const string HeartbeatCancelled = "GATEWAY_HEARTBEAT_CANCELLED";
    /// <summary>
    /// Unlike the codes above, these two have no GATEWAY_ prefix, so a prefix check alone will not
    /// catch them.
    /// </summary>
    public const string SubscriptionExpired = "SUBSCRIPTION_EXPIRED";
    public const string RateLimited = "RATE_LIMITED";
}
