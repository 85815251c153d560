/*
 * Checks a runtime-host bridge journal and a runtime status record field by field, reporting each
 * broken rule through the Require helpers of the wider partial class. Each method starts with the
 * schema version, then checks identities and nested objects through ValidateLegacyServiceSnapshot,
 * ValidatePointer and ValidateReleaseIdentity. Optional fields are checked only when present, and
 * timestamps and terminal error codes come last.
 */
namespace Nexus.Gateway.Core.RuntimeHost;

public static partial class GatewayRuntimeContractValidator
{
    /// <summary>
    /// Optional fields are checked only when recorded; the hosted pointer and legacy snapshot are
    /// always validated.
    /// </summary>
    public static void ValidateBridgeJournal(GatewayRuntimeBridgeJournal value)
    {
        Require(value.SchemaVersion == 1, "Bridge journal schema must be 1.");
        Require(value.TransactionId, nameof(value.TransactionId));
        ValidateLegacyServiceSnapshot(value.LegacyService);
        ValidatePointer(value.HostedPointer);
        // An unrecorded database instance id is allowed; a recorded one goes through the same
        // Require check as the transaction id.
        if (value.ExpectedDatabaseInstanceId is { } databaseInstanceId)
        {
            Require(databaseInstanceId, nameof(value.ExpectedDatabaseInstanceId));
        }

        // Each schema bound may be left unrecorded, but a recorded bound must be positive: null or
        // 3 passes, 0 fails.
        Require(value.ExpectedDatabaseSchemaMin is null or > 0, nameof(value.ExpectedDatabaseSchemaMin));
        Require(value.ExpectedDatabaseSchemaMax is null or > 0, nameof(value.ExpectedDatabaseSchemaMax));
        // Lifted comparison: false when either bound is unrecorded.
        Require(!(value.ExpectedDatabaseSchemaMax < value.ExpectedDatabaseSchemaMin),
            nameof(value.ExpectedDatabaseSchemaMax));
        // When recorded, the port must be a valid TCP port from 1 through 65535, so both 0 and
        // 70000 fail.
        Require(value.GatewayListenPort is null or (> 0 and <= 65535), nameof(value.GatewayListenPort));
        if (value.RuntimeHostSha256 is not null)
        {
            RequireSha256(value.RuntimeHostSha256, nameof(value.RuntimeHostSha256));
        }

        Require(value.StartedAtUtc, nameof(value.StartedAtUtc));
        Require(value.PhaseUpdatedAtUtc, nameof(value.PhaseUpdatedAtUtc));
        // Equal times pass, so a journal whose phase has not moved since it started is still
        // valid.
        Require(value.PhaseUpdatedAtUtc >= value.StartedAtUtc, "Phase clock cannot move backwards.");
        ValidateTerminalErrorCode(value.TerminalErrorCode, nameof(value.TerminalErrorCode));
    }

    public static void ValidateRuntimeStatus(GatewayRuntimeStatus value)
    {
        Require(value.SchemaVersion == 1, "Runtime status schema must be 1.");
        Require(value.RuntimeHostApi == GatewayRuntimeContractVersions.RuntimeHostApi, "Runtime host API must be 1.");
        if (value.Current is not null)
        {
            ValidateReleaseIdentity(value.Current);
        }

        if (value.Previous is not null)
        {
            ValidateReleaseIdentity(value.Previous);
            // With Current null this compares against null, so any Previous passes; with both
            // present, the same release id in both slots is refused.
            Require(value.Previous.ReleaseId != value.Current?.ReleaseId,
                "Status must not alias current and previous releases.");
        }

        if (value.ActivationTransactionId is { } transactionId)
        {
            Require(transactionId, nameof(value.ActivationTransactionId));
        }

        // A recorded child process id must be positive, so 0 is refused along with negative
        // values.
        Require(value.ChildProcessId is null or > 0, nameof(value.ChildProcessId));
        if (value.DatabaseInstanceId is { } databaseInstanceId)
        {
            Require(databaseInstanceId, nameof(value.DatabaseInstanceId));
        }

        Require(value.DatabaseSchemaVersion is null or > 0, nameof(value.DatabaseSchemaVersion));
        // Zero failures is valid; only a negative count is refused.
        Require(value.FailureCount >= 0, nameof(value.FailureCount));
        if (value.LastProgressAtUtc is { } lastProgressAt)
        {
            Require(lastProgressAt, nameof(value.LastProgressAtUtc));
        }

        ValidateTerminalErrorCode(value.LastErrorCode, nameof(value.LastErrorCode));
        Require(value.UpdatedAtUtc, nameof(value.UpdatedAtUtc));
    }
}
