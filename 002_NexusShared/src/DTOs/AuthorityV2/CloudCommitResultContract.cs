/*
 * Identifies the cloud commit-result contract by name, schema version and capability, and lists
 * its three outcome strings: committed, replayed and rejected.
 */
namespace Nexus.Shared.DTOs.AuthorityV2;

public static class CloudCommitResultContractV1
{
    public const string ContractName = "brisanex.cloud.commit-result";
    public const int SchemaVersion = 1;
    public const string Capability = "cloud_commit_result_v1";
}

public static class CloudCommitOutcomesV1
{
    public const string Committed = "Committed";
    public const string Replayed = "Replayed";
    public const string Rejected = "Rejected";
}
