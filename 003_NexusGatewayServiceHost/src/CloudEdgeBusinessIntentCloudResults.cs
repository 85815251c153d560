/*
 * Result records for cloud calls that commit business intents and sync catalogs, with factory
 * helpers for outcomes that carry no payload.
 */
namespace Nexus.Gateway.ServiceHost;

public sealed record CloudEdgeBusinessIntentCloudResult(
    CloudEdgeBusinessIntentCloudStatus Status,
    int StatusCode,
    Nexus.Shared.DTOs.CloudEdge.CloudEdgeBusinessCommitResultV1? Commit,
    string? ErrorCode,
    string? UserMessage = null)
{
    /// <summary>
    /// These helpers set only the status and HTTP code, leaving Commit and ErrorCode null.
    /// </summary>
    public static CloudEdgeBusinessIntentCloudResult Unsupported(int statusCode)
        => new(CloudEdgeBusinessIntentCloudStatus.Unsupported, statusCode, null, null);

    public static CloudEdgeBusinessIntentCloudResult Retryable(int statusCode)
        => new(CloudEdgeBusinessIntentCloudStatus.RetryableFailure, statusCode, null, null);
}

public sealed record CloudEdgeCatalogSyncResult(
    CloudEdgeCatalogSyncStatus Status,
    Nexus.Shared.DTOs.CloudEdge.CloudEdgeCatalogSnapshotV1? Snapshot)
{
    /// <summary>
    /// These two outcomes carry no snapshot, so single shared instances serve every caller.
    /// </summary>
    public static readonly CloudEdgeCatalogSyncResult NotModified = new(CloudEdgeCatalogSyncStatus.NotModified, null);
    public static readonly CloudEdgeCatalogSyncResult Unsupported = new(CloudEdgeCatalogSyncStatus.Unsupported, null);
    public static CloudEdgeCatalogSyncResult FromSnapshot(Nexus.Shared.DTOs.CloudEdge.CloudEdgeCatalogSnapshotV1 snapshot)
        => new(CloudEdgeCatalogSyncStatus.Snapshot, snapshot);
}
