/*
 * Two immutable records, each carrying an OperationId and a SchemaVersion: one for an operation's
 * final outcome, one for its pending retry schedule and last error.
 */
using System;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The result fields are nullable, so an outcome may have no generation, release or version.
/// </summary>
public sealed record GatewayShellRoutingTerminalResult(
    int SchemaVersion,
    Guid OperationId,
    GatewayShellRoutingOperationStatus Status,
    string Message,
    long? ResultGeneration,
    string? ResultReleaseId,
    string? ResultVersion,
    int AttemptCount,
    DateTime CompletedAtUtc);

public sealed record GatewayShellRoutingRetryState(
    int SchemaVersion,
    Guid OperationId,
    GatewayShellRoutingOperationDto Operation,
    int AttemptCount,
    DateTime NextAttemptAtUtc,
    string? LastError,
    DateTime UpdatedAtUtc);
