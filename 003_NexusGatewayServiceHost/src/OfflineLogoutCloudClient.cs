/*
 * Declares delivery of a stored offline logout intent to the cloud with an access token, the
 * outcomes of a delivery, and the status values a stored intent can hold.
 */
namespace Nexus.Gateway.ServiceHost;

public interface IOfflineLogoutCloudClient
{
    Task<OfflineLogoutCloudDeliveryResult> DeliverOfflineLogoutIntentAsync(
        GatewayOfflineLogoutIntentRecord intent,
        string accessToken,
        CancellationToken cancellationToken);
}

public enum OfflineLogoutCloudDeliveryStatus
{
    Applied,
    Stale,
    Disabled,
    Unsupported,
    Rejected,
    RetryableFailure
}

public enum GatewayOfflineLogoutIntentStatus
{
    Pending,
    Rejected,
    DeadLetter
}
