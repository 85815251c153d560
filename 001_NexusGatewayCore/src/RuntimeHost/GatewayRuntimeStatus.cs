namespace Nexus.Gateway.Core.RuntimeHost;

/// <summary>
/// Holds one immutable runtime status snapshot: the state, the current and previous release
/// identities, optional activation, process and database details, a failure count and timestamps.
/// The required members must be set when the record is created.
/// </summary>
public sealed record GatewayRuntimeStatus
{
    public required int SchemaVersion { get; init; }
    public required int RuntimeHostApi { get; init; }
    public required GatewayRuntimeState State { get; init; }
    public GatewayRuntimeReleaseIdentity? Current { get; init; }
    public GatewayRuntimeReleaseIdentity? Previous { get; init; }
    public Guid? ActivationTransactionId { get; init; }
    public int? ChildProcessId { get; init; }
    public Guid? DatabaseInstanceId { get; init; }
    public int? DatabaseSchemaVersion { get; init; }
    /// <summary>
    /// This count is required, so a caller has to write zero explicitly rather than rely on the
    /// default.
    /// </summary>
    public required int FailureCount { get; init; }
    public DateTimeOffset? LastProgressAtUtc { get; init; }
    public string? LastErrorCode { get; init; }
    public required DateTimeOffset UpdatedAtUtc { get; init; }
}
