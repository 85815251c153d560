/*
 * Pairing contract that exchanges a code for a ClaimResponse, then may resolve a club name from
 * the token, or null.
 */
namespace Nexus.Gateway.Core;

public interface IGatewayCloudPairingClient
{
    Task<ClaimResponse> ClaimAsync(Uri cloudBaseUri, string code, CancellationToken cancellationToken);
    Task<string?> TryResolveClubNameAsync(Uri cloudBaseUri, string gatewayToken, CancellationToken cancellationToken);
}
