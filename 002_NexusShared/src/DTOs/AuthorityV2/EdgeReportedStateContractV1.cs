namespace Nexus.Shared.DTOs.AuthorityV2;

/// <summary>
/// Workstation state as reported by the edge.
/// </summary>
public static class EdgeReportedStateContractV1
{
    public const string ContractName = "brisanex.edge.reported-state";
    public const int SchemaVersion = 1;
    /// <summary>
    /// Underscores are used here where the contract name uses a dot and a hyphen, so the two
    /// strings are not interchangeable.
    /// </summary>
    public const string Capability = "reported_state_v1";
}
