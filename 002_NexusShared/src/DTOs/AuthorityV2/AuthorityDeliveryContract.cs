/*
 * Defines the names of the delivery envelope and acknowledgement contracts, along with their
 * shared schema version and capability tag. It then lists the delivery states and the
 * acknowledgement stages as string constants.
 */
namespace Nexus.Shared.DTOs.AuthorityV2;

public static class AuthorityDeliveryContractV1
{
    public const string EnvelopeContractName = "brisanex.edge.delivery";
    public const string AckContractName = "brisanex.edge.delivery-ack";
    public const int SchemaVersion = 1;
    public const string Capability = "authority_delivery_ack_v1";
}

/// <summary>
/// Persisted, Applied and Rendered also appear as ack stages below, but in lowercase, so an ordinal
/// string comparison across the two sets will not match them.
/// </summary>
public static class AuthorityDeliveryStatesV1
{
    public const string Pending = "Pending";
    public const string Offline = "Offline";
    public const string Unknown = "Unknown";
    public const string Persisted = "Persisted";
    public const string Applied = "Applied";
    public const string Rendered = "Rendered";
}

public static class AuthorityDeliveryAckStagesV1
{
    public const string Received = "received";
    public const string Persisted = "persisted";
    public const string Applied = "applied";
    public const string Rendered = "rendered";
}
