/*
 * Status values for session presentation sync, apply, batch reconcile and ingress. Unlike the
 * authority statuses, apply has no Conflict member, and sync can report Empty.
 */
namespace Nexus.Gateway.ServiceHost;

public enum SessionPresentationSyncStatus
{
    Snapshot,
    NotModified,
    Empty
}

public enum GatewaySessionPresentationApplyStatus
{
    Applied,
    Duplicate,
    Stale,
    ProtocolViolation
}

public enum SessionPresentationBatchReconcileStatus
{
    Success,
    Unsupported
}

public enum SessionPresentationIngressStatus
{
    Invalid,
    Applied,
    Duplicate,
    Stale,
    ProtocolViolation
}
