/*
 * Status values for applying session authority, reconciling a batch, and ingress. Invalid exists
 * only for ingress, and Conflict only for apply.
 */
namespace Nexus.Gateway.ServiceHost;

public enum GatewaySessionAuthorityApplyStatus
{
    Applied,
    Duplicate,
    Stale,
    ProtocolViolation,
    Conflict
}

public enum SessionAuthorityBatchReconcileStatus
{
    Success,
    Unsupported
}

public enum SessionAuthorityIngressStatus
{
    Invalid,
    Applied,
    Duplicate,
    Stale,
    ProtocolViolation
}
