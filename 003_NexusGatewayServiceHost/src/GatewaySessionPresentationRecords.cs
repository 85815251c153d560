/*
 * Records for a stored session presentation payload per MAC, and the status, version and ETag
 * returned by an apply attempt.
 */
using System;

namespace Nexus.Gateway.ServiceHost;

public sealed record GatewaySessionPresentationRecord(
    string Mac,
    long Version,
    string PayloadJson,
    string ETag,
    string SourceChannel,
    DateTime UpdatedAtUtc);

public readonly record struct GatewaySessionPresentationApplyResult(
    GatewaySessionPresentationApplyStatus Status,
    long? StoredVersion,
    string? StoredETag);
