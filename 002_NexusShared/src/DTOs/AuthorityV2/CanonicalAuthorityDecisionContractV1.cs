/*
 * Gives the authority decision contract's name, capability tag and schema version, plus the string
 * used for the workstation resource type.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;

namespace Nexus.Shared.DTOs.AuthorityV2;

public static class CanonicalAuthorityDecisionContractV1
{
    public const string ContractName = "brisanex.authority.decision";
    public const string Capability = "authority_decision_v1";
    public const int SchemaVersion = 1;
    public const string WorkstationResourceType = "workstation";
}
