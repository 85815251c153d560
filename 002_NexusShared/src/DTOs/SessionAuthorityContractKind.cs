/*
 * Invalid is zero, so a default or unset value reads as Invalid.
 */
namespace Nexus.Shared.DTOs;

public enum SessionAuthorityContractKind
{
    Invalid = 0,
    V1 = 1,
    V2 = 2
}
