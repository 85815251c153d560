namespace Nexus.Gateway.ServiceHost;

// Types that first-commit records and interfaces take as parameters but whose members no line reads.

public sealed record SessionAuthorityDeliverySnapshot;

public sealed record GatewayOfflineLogoutIntentSupportSummary;

public sealed record GatewaySessionAuthoritySupportTrace;

public sealed record SessionAuthorityTraceRevisionSummary;

public sealed record GatewayOfflineLogoutIntentRecord;

public sealed record GatewayShellRoutingOperationDto;

public enum GatewayShellRoutingOperationStatus
{
}
