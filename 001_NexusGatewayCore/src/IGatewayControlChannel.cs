/*
 * Control channel contract for status, pairing, unpairing and cloud profile switching. Status and
 * pairing each come in two forms, one taking an explicit cloud base URI and one without.
 */
namespace Nexus.Gateway.Core;

public interface IGatewayControlChannel
{
    Task<GatewayControlStatus> GetStatusAsync(CancellationToken cancellationToken);

    Task<GatewayControlStatus> GetStatusAsync(Uri cloudBaseUri, CancellationToken cancellationToken);

    Task<GatewayControlPairResult> PairAsync(string code, CancellationToken cancellationToken);

    Task<GatewayControlPairResult> PairAsync(Uri cloudBaseUri, string code, CancellationToken cancellationToken);

    Task UnpairAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The profile arrives as a plain string, not a GatewayCloudProfileId value.
    /// </summary>
    Task<GatewayControlSwitchCloudProfileResult> SwitchCloudProfileAsync(string profileId, CancellationToken cancellationToken);
}
