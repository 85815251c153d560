namespace Nexus.Shared.DTOs.AuthorityV2;

/// <summary>
/// The operation-identity contract shared by the cloud and the gateway, used to
/// deduplicate retryable side effects.
/// </summary>
public static class CommandOperationContractV1
{
    public const string ContractName = "brisanex.command.operation";
    public const int SchemaVersion = 1;
    /// <summary>
    /// The v1 suffix is separate from SchemaVersion, so raising one does not raise the other.
    /// </summary>
    public const string Capability = "command_operation_v1";
}
