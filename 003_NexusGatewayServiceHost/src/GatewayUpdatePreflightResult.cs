/*
 * Holds the preflight outcome that RunAsync turns into one camelCase JSON line with exit code 0 or
 * 10, plus public records for a pending update and an applied one.
 */
using System.Security.Cryptography;

namespace Nexus.Gateway.ServiceHost;

internal sealed record GatewayUpdatePreflightResult
{
    public required bool Success { get; init; }
    public required string Code { get; init; }
    public Guid? ReleaseId { get; init; }
    public Guid? DatabaseInstanceId { get; init; }
    public int? DatabaseSchemaVersion { get; init; }

    /// <summary>
    /// Only Success and Code are set, so ReleaseId and both database fields stay null on every
    /// failed check.
    /// </summary>
    public static GatewayUpdatePreflightResult Failure(string code)
    {
        return new GatewayUpdatePreflightResult { Success = false, Code = code };
    }
}

public sealed record GatewayPendingUpdate(
    Guid PlanId,
    GatewayUpdateApp App,
    string TargetVersion,
    string PackageUrl,
    string Sha256,
    long SizeBytes,
    string StagingPath,
    DateTime CreatedAtUtc,
    int? TargetWorkstationId = null,
    string CorrelationId = "",
    int Attempt = 0);

/// <summary>
/// Attempt defaults to 1 here but to 0 on a pending update, and Status defaults to Done.
/// </summary>
public sealed record GatewayAppliedUpdate(
    Guid PlanId,
    GatewayUpdateApp App,
    string TargetVersion,
    DateTime AppliedAtUtc,
    GatewayUpdateExecutionStatus Status = GatewayUpdateExecutionStatus.Done,
    string? Message = null,
    int Attempt = 1,
    string CorrelationId = "",
    bool RollbackPerformed = false);
