namespace Nexus.Shared.DTOs.CloudEdge;

/// <summary>
/// Cloud-authored result for business commands accepted through the CloudEdge path.
/// </summary>
public static class CloudEdgeBusinessCommitContractV1
{
    public const string ContractName = "brisanex.cloud.business_commit_result";
    public const int SchemaVersion = 1;
    public const string Capability = "commerce_loyalty_commit_result_v1";
    /// <summary>
    /// Outcomes are lowercase snake case, unlike CloudCommitOutcomesV1, so the two sets never
    /// compare equal verbatim.
    /// </summary>
    public const string CommittedOutcome = "committed";
    public const string AlreadyAppliedOutcome = "already_applied";
}
