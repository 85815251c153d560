namespace Nexus.Gateway.ServiceHost;

// The parts of the session authority support evidence, the offline logout intent that
// OfflineLogoutCloudClient sends, and the Shell routing operation that the retry store keeps.

public sealed record SessionAuthorityDeliverySnapshot;

public sealed record GatewayOfflineLogoutIntentSupportSummary;

public sealed record GatewaySessionAuthoritySupportTrace;

public sealed record SessionAuthorityTraceRevisionSummary;

public sealed record GatewayOfflineLogoutIntentRecord;

public sealed record GatewayShellRoutingOperationDto;

public enum GatewayShellRoutingOperationStatus
{
}
