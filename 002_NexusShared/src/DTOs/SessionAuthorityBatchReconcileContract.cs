namespace Nexus.Shared.DTOs;

/// <summary>
/// Batch-reconcile capability contract for edge session authority snapshots.
/// </summary>
public static class SessionAuthorityBatchReconcileContract
{
    public const int ContractVersion = 1;
    /// <summary>
    /// A batch holds at most 250 snapshots, so a larger set needs several requests.
    /// </summary>
    public const int MaxItemsPerRequest = 250;
    public const string CapabilityHeaderName = "X-Nexus-Gateway-Capability";
}
