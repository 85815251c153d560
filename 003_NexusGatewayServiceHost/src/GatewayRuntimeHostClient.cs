/*
 * Implements the client side of a request/response protocol to the runtime host over a local named
 * pipe. Each public call wraps its typed request in a versioned envelope with a fresh request id
 * and opens its own connection. It then writes one length-prefixed frame, reads one frame back,
 * checks that the reply echoes the id and reports success, and deserializes the reply payload into
 * the typed result. Failures surface as GatewayRuntimeHostClientException carrying a code, while
 * cancellation by the caller propagates unchanged.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Nexus.Gateway.Core.RuntimeHost;

namespace Nexus.Gateway.ServiceHost;

internal sealed class GatewayRuntimeHostClient : IGatewayRuntimeHostClient
{
    internal const string DefaultPipeName = "BRISANEX.Gateway.RuntimeHost.Control.v1";

    private static readonly TimeSpan DefaultConnectTimeout =
        TimeSpan.FromSeconds(3);

    private static readonly TimeSpan DefaultCommandTimeout =
        TimeSpan.FromSeconds(30);

    private static readonly TimeSpan DefaultSubmitTimeout =
        TimeSpan.FromMinutes(16);

    private readonly string _pipeName;
    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _commandTimeout;
    private readonly TimeSpan _submitTimeout;

    /// <summary>
    /// The defaults are 3 s to connect, 30 s per command and 16 min per submission, all within the
    /// 30-minute cap that RequirePositive enforces.
    /// </summary>
    public GatewayRuntimeHostClient()
        : this(
            DefaultPipeName,
            DefaultConnectTimeout,
            DefaultCommandTimeout,
            DefaultSubmitTimeout)
    {
    }

    /// <summary>
    /// Names that are empty or contain a slash or backslash are rejected, and each timeout must lie
    /// in (0, 30 min].
    /// </summary>
    internal GatewayRuntimeHostClient(
        string pipeName,
        TimeSpan connectTimeout,
        TimeSpan commandTimeout,
        TimeSpan submitTimeout)
    {
        if (string.IsNullOrWhiteSpace(pipeName) ||
            pipeName.Contains('\\') ||
            pipeName.Contains('/'))
        {
            throw new ArgumentException(
                "Named-pipe name is invalid.",
                nameof(pipeName));
        }

        _pipeName = pipeName;
        _connectTimeout = RequirePositive(connectTimeout, nameof(connectTimeout));
        _commandTimeout = RequirePositive(commandTimeout, nameof(commandTimeout));
        _submitTimeout = RequirePositive(submitTimeout, nameof(submitTimeout));
    }

    /// <summary>
    /// Submission gets the long submit timeout for its write and reply, while GetResult and
    /// AckResult use the shorter command timeout.
    /// </summary>
    public Task<GatewayRuntimeCandidateReceipt> SubmitCandidateAsync(
        GatewayRuntimeSubmitCandidateRequest request,
        CancellationToken cancellationToken = default)
        => SendAsync<GatewayRuntimeSubmitCandidateRequest, GatewayRuntimeCandidateReceipt>(
            GatewayRuntimeIpcCommand.SubmitCandidate,
            request,
            _submitTimeout,
            cancellationToken);

    public Task<GatewayRuntimeActivationResult> GetResultAsync(
        GatewayRuntimePlanResultRequest request,
        CancellationToken cancellationToken = default)
        => SendAsync<GatewayRuntimePlanResultRequest, GatewayRuntimeActivationResult>(
            GatewayRuntimeIpcCommand.GetResult,
            request,
            _commandTimeout,
            cancellationToken);

    public Task<GatewayRuntimeActivationResult> AckResultAsync(
        GatewayRuntimeAckResultRequest request,
        CancellationToken cancellationToken = default)
        => SendAsync<GatewayRuntimeAckResultRequest, GatewayRuntimeActivationResult>(
            GatewayRuntimeIpcCommand.AckResult,
            request,
            _commandTimeout,
            cancellationToken);

    private async Task<TResponse> SendAsync<TRequest, TResponse>(
        GatewayRuntimeIpcCommand command,
        TRequest request,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // The request is serialized compactly, then reparsed and cloned so the envelope's Payload
        // outlives the disposed JsonDocument.
        var payloadBytes = GatewayRuntimeContractJson.SerializeToUtf8(
            request,
            writeIndented: false);
        using var payloadDocument = JsonDocument.Parse(payloadBytes);
        // A new id per call lets the reply be matched to this request.
        var requestId = Guid.NewGuid();
        var envelope = new GatewayRuntimeIpcEnvelope
        {
            ProtocolVersion = GatewayRuntimeContractVersions.IpcProtocol,
            RequestId = requestId,
            Command = command,
            SentAtUtc = DateTimeOffset.UtcNow,
            Payload = payloadDocument.RootElement.Clone()
        };

        var envelopeBytes = GatewayRuntimeContractJson.SerializeIpcToUtf8(
            envelope);
        // The server "." is the local machine, and the pipe is disposed when the call ends, so no
        // connection is reused between calls.
        using var pipe = new System.IO.Pipes.NamedPipeClientStream(
            ".",
            _pipeName,
            System.IO.Pipes.PipeDirection.InOut,
            System.IO.Pipes.PipeOptions.Asynchronous);

        try
        {
            // This timeout covers only ConnectAsync, and the command timeout starts afterwards, so
            // a submission can wait up to 3 s plus 16 min.
            using (var connectTimeout = CreateTimeoutToken(
                _connectTimeout,
                cancellationToken))
            {
                await pipe.ConnectAsync(connectTimeout.Token);
            }

            using (var commandTimeout = CreateTimeoutToken(
                timeout,
                cancellationToken))
            {
                // The write and the read share one token, so a single timeout covers both sending
                // the request and waiting for the reply.
                await WriteFrameAsync(
                    pipe,
                    envelopeBytes,
                    commandTimeout.Token);

                var responseBytes = await ReadFrameAsync(
                    pipe,
                    commandTimeout.Token);
                var response = GatewayRuntimeContractJson.DeserializeIpc<
                    GatewayRuntimeIpcResponse>(responseBytes);

                if (response.RequestId != requestId)
                {
                    // Every reply is checked against the request id before its success flag or
                    // payload is used.
                    throw new GatewayRuntimeHostClientException(
                        "IPC_REQUEST_ID_MISMATCH");
                }

                if (!response.Success)
                {
                    // Without a remote error code the generic IPC_REMOTE_ERROR is used.
                    throw new GatewayRuntimeHostClientException(
                        response.ErrorCode ?? "IPC_REMOTE_ERROR");
                }

                // The payload's raw JSON text is re-encoded as UTF-8 and deserialized under the
                // same size cap that frames obey.
                return GatewayRuntimeContractJson.Deserialize<TResponse>(
                    System.Text.Encoding.UTF8.GetBytes(
                        response.Payload.GetRawText()),
                    GatewayRuntimeContractVersions.MaxIpcEnvelopeBytes);
            }
        }
        catch (GatewayRuntimeHostClientException)
        {
            // Codes already chosen by this client are rethrown as they are.
            throw;
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            throw new GatewayRuntimeHostClientException("IPC_TIMEOUT");
        }
        catch (Exception ex) when (
            ex is IOException or
                  UnauthorizedAccessException or
                  GatewayRuntimeContractException or
                  JsonException)
        {
            throw new GatewayRuntimeHostClientException(
                "IPC_TRANSPORT_OR_CONTRACT_FAILED",
                ex);
        }
    }

    /// <summary>
    /// A frame is a 4-byte little-endian unsigned length followed by the payload; for example, a
    /// 300-byte payload gets the header 2C 01 00 00.
    /// </summary>
    private static async Task WriteFrameAsync(
        Stream stream,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        // Empty or oversized payloads are rejected before any byte is written.
        if (payload.Length <= 0 ||
            payload.Length > GatewayRuntimeContractVersions.MaxIpcEnvelopeBytes)
        {
            throw new GatewayRuntimeHostClientException(
                "IPC_FRAME_SIZE_INVALID");
        }

        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(
            header,
            checked((uint)payload.Length));
        await stream.WriteAsync(header, cancellationToken);
        await stream.WriteAsync(payload, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    private static async Task<byte[]> ReadFrameAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        var header = new byte[4];
        // If the pipe closes early, ReadExactlyAsync throws EndOfStreamException, an IOException,
        // which SendAsync reports as IPC_TRANSPORT_OR_CONTRACT_FAILED.
        await stream.ReadExactlyAsync(header, cancellationToken);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // The length is checked before the buffer is allocated, so a bad header cannot request a
        // huge allocation.
        if (length == 0 ||
            length > GatewayRuntimeContractVersions.MaxIpcEnvelopeBytes)
        {
            throw new GatewayRuntimeHostClientException(
                "IPC_FRAME_SIZE_INVALID");
        }

        var payload = new byte[checked((int)length)];
        await stream.ReadExactlyAsync(payload, cancellationToken);
        return payload;
    }

    /// <summary>
    /// The linked source cancels when either the caller cancels or the timeout elapses, and the
    /// caller must dispose it.
    /// </summary>
    private static CancellationTokenSource CreateTimeoutToken(
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        source.CancelAfter(timeout);
        return source;
    }

    private static TimeSpan RequirePositive(TimeSpan value, string parameterName)
    {
        if (value <= TimeSpan.Zero || value > TimeSpan.FromMinutes(30))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        return value;
    }
}

/// <summary>
/// ErrorCode repeats the message text so callers can branch on it without parsing.
/// </summary>
internal sealed class GatewayRuntimeHostClientException : Exception
{
    public GatewayRuntimeHostClientException(
        string errorCode,
        Exception? innerException = null)
        : base(errorCode, innerException)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}
