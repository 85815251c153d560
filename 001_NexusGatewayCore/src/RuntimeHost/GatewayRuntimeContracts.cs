/*
 * Shared runtime-host contract types: release channels, runtime and activation states, activation
 * outcomes, IPC commands, service start types and bridge phases, along with version numbers and
 * byte limits for the serialized contracts.
 */
using System.Text.Json;

namespace Nexus.Gateway.Core.RuntimeHost;

public enum GatewayRuntimeReleaseChannel
{
    Stable,
    Beta,
    Canary,
    Internal,
}

/// <summary>
/// Legacy is the first member, so an unset GatewayRuntimeState defaults to it.
/// </summary>
public enum GatewayRuntimeState
{
    Legacy,
    Starting,
    Healthy,
    Activating,
    Probation,
    RollingBack,
    Recovery,
    Failed,
}

/// <summary>
/// Members take their numbers from declaration order; HealthyRunning, Committing and RollingBack
/// come last, so the numbers don't follow lifecycle order.
/// </summary>
public enum GatewayRuntimeActivationPhase
{
    CandidateAccepted,
    Staged,
    WaitingSafePoint,
    DrainingCurrent,
    CandidateSelected,
    CandidateStarting,
    Probation,
    Committed,
    RollbackStarting,
    RollbackPointerSelected,
    PreviousStarting,
    RollbackProbation,
    RolledBack,
    FailedUnchanged,
    RecoveryFailed,
    HealthyRunning,
    Committing,
    RollingBack,
}

/// <summary>
/// The four outcomes share their names with the Committed, RolledBack, FailedUnchanged and
/// RecoveryFailed activation phases.
/// </summary>
public enum GatewayRuntimeActivationResultOutcome
{
    Committed,
    RolledBack,
    FailedUnchanged,
    RecoveryFailed,
}

public enum GatewayRuntimeIpcCommand
{
    GetStatus,
    SubmitCandidate,
    GetResult,
    AckResult,
    PrepareActivation,
    ReportProgress,
}

public enum GatewayRuntimeServiceStartType
{
    Automatic,
    AutomaticDelayed,
    Manual,
    Disabled,
}

public enum GatewayRuntimeBridgePhase
{
    Prepared,
    Staged,
    ReadyToCommit,
    ServiceCommitted,
    Probation,
    Committed,
    RollbackStarting,
    RolledBack,
    Failed,
}

public static class GatewayRuntimeContractVersions
{
    public const int ReleaseManifest = 2;
    public const int RuntimeState = 1;
    public const int RuntimeHostApi = 1;
    public const int IpcProtocol = 1;
    public const int CandidateHandoff = 1;
    public const int CandidateEvidence = 1;
    public const int ActivationResult = 1;
    /// <summary>
    /// Size caps: 4 * 1024 * 1024 = 4,194,304 bytes per contract, and 256 * 1024 = 262,144 bytes
    /// per IPC envelope.
    /// </summary>
    public const int MaxContractBytes = 4 * 1024 * 1024;
    public const int MaxIpcEnvelopeBytes = 256 * 1024;
}
