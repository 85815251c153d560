/*
 * Defines the request and response records sent over the runtime host IPC channel. Each carries a
 * protocol version, a request Guid, a UTC timestamp and a JSON payload, and
 * GatewayRuntimeContractValidator checks all of them.
 */
namespace Nexus.Gateway.Core.RuntimeHost;

using System.Text.Json;

public sealed record GatewayRuntimeIpcEnvelope
{
    public required int ProtocolVersion { get; init; }

    public required Guid RequestId { get; init; }

    public required GatewayRuntimeIpcCommand Command { get; init; }

    public required DateTimeOffset SentAtUtc { get; init; }

    /// <summary>
    /// Defaults to an empty JSON object, the only payload kind the validator accepts.
    /// </summary>
    public JsonElement Payload { get; init; } = JsonSerializer.SerializeToElement(new { });
}

public sealed record GatewayRuntimeIpcResponse
{
    public required int ProtocolVersion { get; init; }

    public required Guid RequestId { get; init; }

    public required bool Success { get; init; }

    public required DateTimeOffset RespondedAtUtc { get; init; }

    public JsonElement Payload { get; init; } = JsonSerializer.SerializeToElement(new { });

    public string? ErrorCode { get; init; }
}
