/*
 * Wraps the outcomes of gateway session operations in small immutable records that pair a status
 * with an optional payload. Snapshot and reconcile results expose shared static instances for
 * payload-less outcomes, and factory methods that set the success status together with a payload,
 * so callers read Status before touching the nullable payload.
 */
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

public sealed record SessionPresentationSyncResult(
    SessionPresentationSyncStatus Status,
    SessionPresentationSnapshotResponse? Snapshot)
{
    /// <summary>
    /// NotModified and Empty are single shared instances, but records compare by value, so an equal
    /// record built elsewhere also matches them.
    /// </summary>
    public static readonly SessionPresentationSyncResult NotModified = new(
        SessionPresentationSyncStatus.NotModified,
        Snapshot: null);

    public static readonly SessionPresentationSyncResult Empty = new(
        SessionPresentationSyncStatus.Empty,
        Snapshot: null);

    public static SessionPresentationSyncResult FromSnapshot(SessionPresentationSnapshotResponse snapshot)
    {
        return new SessionPresentationSyncResult(SessionPresentationSyncStatus.Snapshot, snapshot);
    }
}

public sealed record SessionPresentationBatchReconcileResult(
    SessionPresentationBatchReconcileStatus Status,
    SessionPresentationBatchReconcileResponse? Response)
{
    public static readonly SessionPresentationBatchReconcileResult Unsupported = new(
        SessionPresentationBatchReconcileStatus.Unsupported,
        Response: null);

    /// <summary>
    /// FromResponse always pairs the response with Success, while Unsupported carries a null
    /// Response.
    /// </summary>
    public static SessionPresentationBatchReconcileResult FromResponse(
        SessionPresentationBatchReconcileResponse response)
    {
        return new SessionPresentationBatchReconcileResult(
            SessionPresentationBatchReconcileStatus.Success,
            response);
    }
}

public sealed record SessionAuthorityBatchReconcileResult(
    SessionAuthorityBatchReconcileStatus Status,
    SessionAuthorityBatchReconcileResponse? Response)
{
    public static readonly SessionAuthorityBatchReconcileResult Unsupported = new(
        SessionAuthorityBatchReconcileStatus.Unsupported,
        Response: null);

    public static SessionAuthorityBatchReconcileResult FromResponse(
        SessionAuthorityBatchReconcileResponse response)
    {
        return new SessionAuthorityBatchReconcileResult(
            SessionAuthorityBatchReconcileStatus.Success,
            response);
    }
}

/// <summary>
/// This record has no factories, so a caller can set Status, Response and Error in any combination.
/// </summary>
public sealed record OfflineLogoutCloudDeliveryResult(
    OfflineLogoutCloudDeliveryStatus Status,
    ShellStopSessionResponse? Response,
    string? Error);
