namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The update plan the cloud holds for this gateway: which version to install and under which
/// correlation and attempt.
/// </summary>
public sealed record GatewayUpdatePlanDto(
    Guid PlanId,
    GatewayUpdateApp App,
    string TargetVersion,
    GatewayUpdateChannel Channel,
    DateTime CreatedAtUtc,
    int? TargetWorkstationId = null,
    string CorrelationId = "",
    int Attempt = 1);

/// <summary>
/// A published release: where its package lives and what it must hash to.
/// </summary>
public sealed record GatewayUpdateReleaseDto(
    Guid ReleaseId,
    GatewayUpdateApp App,
    string Version,
    GatewayUpdateChannel Channel,
    string PackageUrl,
    string PackageSha256,
    long PackageSizeBytes);

/// <summary>
/// The gateway's report on a plan, sent back to the cloud.
/// </summary>
public sealed record GatewayUpdateAckRequest(
    Guid PlanId,
    GatewayUpdateApp App,
    string TargetVersion,
    GatewayUpdateExecutionStatus Status,
    GatewayUpdateExecutionStage Stage,
    string? Message = null,
    int Attempt = 1,
    string CorrelationId = "",
    bool RollbackPerformed = false);

/// <summary>
/// A downloaded package: where it was written, its size and its SHA-256.
/// </summary>
public sealed record PackageDownloadResult(string Path, long SizeBytes, string Sha256);
