/*
 * Declares two immutable records: a snapshot of a service's name, image path, start type, account,
 * running flag and directories, and a journal that nests that snapshot alongside a transaction id,
 * phase, pointer, timestamps and optional database and listener expectations. Members marked
 * required must be set in the object initializer or construction fails to compile.
 */
namespace Nexus.Gateway.Core.RuntimeHost;

public sealed record GatewayRuntimeLegacyServiceSnapshot
{
    public required string ServiceName { get; init; }
    public required string ImagePath { get; init; }
    public required GatewayRuntimeServiceStartType StartType { get; init; }
    public required string AccountName { get; init; }
    public required bool WasRunning { get; init; }
    public required string PayloadDirectory { get; init; }
    public required string DataRoot { get; init; }
}

public sealed record GatewayRuntimeBridgeJournal
{
    public required int SchemaVersion { get; init; }
    public required Guid TransactionId { get; init; }
    public required GatewayRuntimeBridgePhase Phase { get; init; }
    /// <summary>
    /// Record equality compares this nested snapshot by value, so two journals match only if their
    /// snapshots match too.
    /// </summary>
    public required GatewayRuntimeLegacyServiceSnapshot LegacyService { get; init; }
    public required GatewayRuntimePointer HostedPointer { get; init; }
    /// <summary>
    /// Fields without required, through the error code, may be omitted and then stay null.
    /// </summary>
    public Guid? ExpectedDatabaseInstanceId { get; init; }
    public int? ExpectedDatabaseSchemaMin { get; init; }
    public int? ExpectedDatabaseSchemaMax { get; init; }
    public int? GatewayListenPort { get; init; }
    public string? RuntimeHostSha256 { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    public required DateTimeOffset PhaseUpdatedAtUtc { get; init; }
    public string? TerminalErrorCode { get; init; }
}
