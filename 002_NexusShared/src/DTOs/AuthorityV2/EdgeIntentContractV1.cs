namespace Nexus.Shared.DTOs.AuthorityV2;

/// <summary>
/// Edge-originated command contract used by interactive gateways.
/// </summary>
public static class EdgeIntentContractV1
{
    public const string ContractName = "brisanex.edge.intent";
    public const int SchemaVersion = 1;
    public const string Capability = "edge_intent_v1";
    /// <summary>
    /// This is its own header, distinct from the X-Nexus-Gateway-Capability header that the
    /// reconcile contracts share.
    /// </summary>
    public const string CapabilityHeaderName = "X-BRISANEX-Edge-Intent-Capability";
}
