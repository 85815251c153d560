/*
 * Declares the gateway's client contracts for the cloud edge, and the status values their results
 * report. Some calls write: business intents, player actions, entitlement actions and replaced
 * club preferences. Others read: the catalog, club preferences and player experience. Every call
 * takes an access token and a cancellation token. The read calls also take a version string, and
 * their status enums share Snapshot, NotModified and Unsupported.
 */
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.ServiceHost;

public interface ICloudEdgeBusinessIntentCloudClient
{
    Task<CloudEdgeBusinessIntentCloudResult> SubmitBusinessIntentAsync(
        CloudEdgeBusinessIntentV1 intent,
        string accessToken,
        long playerUserId,
        CancellationToken cancellationToken);
}

public interface ICloudEdgeCatalogCloudClient
{
    Task<CloudEdgeCatalogSyncResult> GetCloudEdgeCatalogAsync(
        string plane,
        string version,
        string accessToken,
        CancellationToken cancellationToken);
}

public interface ICloudEdgePlayerActionCloudClient
{
    Task<CloudEdgePlayerActionCloudResult> SubmitPlayerActionAsync(
        CloudEdgePlayerActionRequestV1 request,
        string accessToken,
        CancellationToken cancellationToken);
}

public interface ICloudEdgePlayerClubPreferencesCloudClient
{
    /// <summary>
    /// Scoped by workstation, owner epoch, authority epoch and authority revision, the same four
    /// values GetPlayerExperienceAsync takes, plus the version the caller already holds.
    /// </summary>
    Task<CloudEdgePlayerClubPreferencesResult> GetPlayerClubPreferencesAsync(
        int workstationId,
        long ownerEpoch,
        Guid authorityEpoch,
        long authorityRevision,
        string knownVersion,
        string accessToken,
        CancellationToken cancellationToken);

    Task<PlayerClubPreferencesCommitResultV1> ReplacePlayerClubPreferencesAsync(
        ReplacePlayerClubPreferencesIntentV1 intent,
        string accessToken,
        CancellationToken cancellationToken);
}

public interface ICloudEdgePlayerEntitlementActionCloudClient
{
    /// <summary>
    /// Unlike the other submit calls, this one receives club, workstation and player ids as
    /// separate arguments beside the request.
    /// </summary>
    Task<CloudEdgePlayerEntitlementActionCloudResult> SubmitAsync(
        int clubId,
        int workstationId,
        long playerUserId,
        CloudEdgePlayerEntitlementActionRequestV1 request,
        string accessToken,
        CancellationToken cancellationToken);
}

public interface ICloudEdgePlayerExperienceCloudClient
{
    Task<CloudEdgePlayerExperienceResult> GetPlayerExperienceAsync(
        string module,
        int workstationId,
        long ownerEpoch,
        Guid authorityEpoch,
        long authorityRevision,
        CloudEdgePlayerExperienceQueryV1 query,
        string version,
        string accessToken,
        CancellationToken cancellationToken);
}

/// <summary>
/// The business intent and player action statuses have the same four members, so a caller can treat
/// a retryable failure apart from a plain rejection.
/// </summary>
public enum CloudEdgeBusinessIntentCloudStatus
{
    Committed,
    Rejected,
    Unsupported,
    RetryableFailure
}

public enum CloudEdgeCatalogSyncStatus
{
    Snapshot,
    NotModified,
    Unsupported
}

public enum CloudEdgePlayerActionCloudStatus
{
    Committed,
    Rejected,
    Unsupported,
    RetryableFailure
}

public enum CloudEdgePlayerClubPreferencesStatus
{
    Snapshot,
    NotModified,
    Unsupported
}

/// <summary>
/// Has no RetryableFailure member, so a failed entitlement action must map to Rejected or
/// Unsupported.
/// </summary>
public enum CloudEdgePlayerEntitlementActionCloudStatus
{
    Committed,
    Rejected,
    Unsupported
}

public enum CloudEdgePlayerExperienceStatus
{
    Snapshot,
    NotModified,
    Unsupported
}
