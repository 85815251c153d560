/*
 * Tests two pairing policies. One decides whether a stored token may be used under the active
 * cloud profile and always gives a reason. The other turns a pairing exception into a friendly
 * message by checking its type and text in a fixed order.
 */
using Nexus.Gateway.Core;

namespace Nexus.Gateway.Tests.Core;

public class PairingTests
{
    [Theory]
    [InlineData(0, null, null, "production", true)]
    [InlineData(0, null, null, "staging", false)]
    [InlineData(2, "STAGING", "https://api-stage.gateway-cloud.example/", "staging", true)]
    [InlineData(2, "staging", "https://api-stage.gateway-cloud.example", "production", false)]
    [InlineData(2, "production", "https://api-stage.gateway-cloud.example", "production", false)]
    [InlineData(2, "production", "not an origin", "production", false)]
    [InlineData(3, "production", "https://api.gateway-cloud.example", "production", false)]
    [InlineData(0, "production", null, "production", false)]
    public void Stored_token_is_compatible_only_with_the_profile_it_was_paired_for(
        int schema, string? profileId, string? origin, string activeProfile, bool expected)
    {
        // When both profile and origin are null, the two-argument constructor builds a legacy
        // token with no profile fields.
        var token = profileId is null && origin is null
            ? new StoredToken("jwt", 42)
            : new StoredToken("jwt", 42, profileId!, origin!, schema);

        Assert.Equal(expected, GatewayStoredTokenPolicy.IsCompatible(
            token, GatewayCloudProfiles.Resolve(activeProfile), out var reason));
        Assert.False(string.IsNullOrWhiteSpace(reason));
    }

    [Theory]
    [InlineData(false, "Response status code 409 (Conflict), timed out", "Franchise couldn't connect")]
    [InlineData(false, "Response status code 404", "Franchise couldn't connect")]
    [InlineData(false, "Pairing is DISABLED for this club", "Pairing is temporarily disabled")]
    [InlineData(true, "No worker response: cloud gateway completed", "Pairing may have completed")]
    [InlineData(true, "No worker response from cloud", "Gateway couldn't confirm")]
    [InlineData(true, "Operation timed out", "Pairing timed out")]
    [InlineData(false, "Operation timed out", "Couldn't finish Gateway pairing")]
    public void Pairing_errors_map_to_friendly_messages_in_order(bool timeout, string message, string expectedStart)
    {
        Exception error = timeout ? new TimeoutException(message) : new InvalidOperationException(message);
        Assert.StartsWith(expectedStart, GatewayPairingErrorPolicy.ToFriendlyMessage(error));
    }
}
