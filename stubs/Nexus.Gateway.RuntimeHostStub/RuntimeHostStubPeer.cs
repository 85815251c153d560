// STAND-IN, not the product: the runtime-host broker's side of the gateway's control pipe, for runs
// and tests. One framed JSON request per connection (4-byte little-endian length, then the body),
// answered with the Core contracts:
// - SubmitCandidate reads the manifest file the request names, checks its SHA-256 against the
//   request, and returns a receipt with the manifest's release identity and a new transaction id;
//   the plan's result is worked out then from the package file (size and SHA-256 as the manifest
//   gives them): Committed, or FailedUnchanged with CANDIDATE_PACKAGE_INVALID.
// - GetResult returns the result remembered for the plan; AckResult checks the transaction id and
//   sets AcknowledgedAtUtc. An unknown plan is answered with PLAN_NOT_FOUND.
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Nexus.Gateway.Core.RuntimeHost;

namespace Nexus.Gateway.RuntimeHostStub;

public sealed class RuntimeHostStubPeer
{
    /// <summary>The pipe name GatewayRuntimeHostClient connects to by default.</summary>
    public const string DefaultPipeName = "BRISANEX.Gateway.RuntimeHost.Control.v1";
    private const int MaxFrameBytes = GatewayRuntimeContractVersions.MaxIpcEnvelopeBytes;

    private readonly string _pipeName;
    private readonly object _sync = new();
    private readonly Dictionary<Guid, (GatewayRuntimeCandidateReceipt Receipt, GatewayRuntimeActivationResult Result)> _plans = new();

    public RuntimeHostStubPeer(string pipeName)
    {
        _pipeName = pipeName;
    }

    /// <summary>Accepts connections until cancelled; each connection is answered on its own task.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var server = new NamedPipeServerStream(
                _pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                await server.DisposeAsync();
                return;
            }
            _ = AnswerAsync(server);
        }
    }

    /// <summary>Starts <see cref="RunAsync"/> in the background; disposing the result stops it.</summary>
    public static IAsyncDisposable Start(string pipeName)
    {
        var stop = new CancellationTokenSource();
        var run = Task.Run(() => new RuntimeHostStubPeer(pipeName).RunAsync(stop.Token));
        return new Running(stop, run);
    }

    private async Task AnswerAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            try
            {
                var header = new byte[4];
                await pipe.ReadExactlyAsync(header);
                var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
                if (length is 0 or > MaxFrameBytes) return;
                var body = new byte[length];
                await pipe.ReadExactlyAsync(body);
                var envelope = GatewayRuntimeContractJson.DeserializeIpc<GatewayRuntimeIpcEnvelope>(body);

                var response = Answer(envelope);
                var bytes = GatewayRuntimeContractJson.SerializeIpcToUtf8(response);
                BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)bytes.Length);
                await pipe.WriteAsync(header);
                await pipe.WriteAsync(bytes);
                await pipe.FlushAsync();
            }
            catch (Exception exception) when (exception is IOException or GatewayRuntimeContractException or JsonException)
            {
                // A broken or malformed request gets no answer; the client sees the closed pipe.
            }
        }
    }

    private GatewayRuntimeIpcResponse Answer(GatewayRuntimeIpcEnvelope envelope)
    {
        object? payload;
        string? errorCode;
        try
        {
            (payload, errorCode) = envelope.Command switch
            {
                GatewayRuntimeIpcCommand.SubmitCandidate => Submit(Read<GatewayRuntimeSubmitCandidateRequest>(envelope)),
                GatewayRuntimeIpcCommand.GetResult => Get(Read<GatewayRuntimePlanResultRequest>(envelope).PlanId),
                GatewayRuntimeIpcCommand.AckResult => Ack(Read<GatewayRuntimeAckResultRequest>(envelope)),
                _ => (null, "IPC_COMMAND_UNSUPPORTED"),
            };
        }
        catch (Exception exception) when (exception is GatewayRuntimeContractException or JsonException)
        {
            (payload, errorCode) = (null, "IPC_REQUEST_INVALID");
        }

        var response = new GatewayRuntimeIpcResponse
        {
            ProtocolVersion = GatewayRuntimeContractVersions.IpcProtocol,
            RequestId = envelope.RequestId,
            Success = errorCode is null,
            RespondedAtUtc = DateTimeOffset.UtcNow,
            ErrorCode = errorCode,
        };
        if (payload is null) return response;
        using var document = JsonDocument.Parse(GatewayRuntimeContractJson.SerializeToUtf8(payload, writeIndented: false));
        return response with { Payload = document.RootElement.Clone() };
    }

    private (object?, string?) Submit(GatewayRuntimeSubmitCandidateRequest request)
    {
        lock (_sync)
        {
            if (_plans.TryGetValue(request.PlanId, out var known)) return (known.Receipt, null);
        }

        byte[] manifestBytes;
        try
        {
            manifestBytes = File.ReadAllBytes(request.ManifestPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return (null, "CANDIDATE_MANIFEST_UNREADABLE");
        }
        if (Sha256Hex(manifestBytes) != request.ManifestSha256) return (null, "CANDIDATE_MANIFEST_SHA256_MISMATCH");
        var manifest = GatewayRuntimeContractJson.Deserialize<GatewayRuntimeReleaseManifest>(manifestBytes);

        var now = DateTimeOffset.UtcNow;
        var receipt = new GatewayRuntimeCandidateReceipt
        {
            SchemaVersion = 1,
            PlanId = request.PlanId,
            TransactionId = Guid.NewGuid(),
            Phase = GatewayRuntimeActivationPhase.CandidateAccepted,
            Candidate = manifest.ToIdentity(),
            AcceptedAtUtc = now,
        };
        var packageValid = File.Exists(request.PackagePath)
            && new FileInfo(request.PackagePath).Length == manifest.PackageSize
            && Sha256Hex(File.ReadAllBytes(request.PackagePath)) == manifest.PackageSha256;
        var result = new GatewayRuntimeActivationResult
        {
            SchemaVersion = 1,
            PlanId = request.PlanId,
            TransactionId = receipt.TransactionId,
            Candidate = receipt.Candidate,
            Outcome = packageValid ? GatewayRuntimeActivationResultOutcome.Committed : GatewayRuntimeActivationResultOutcome.FailedUnchanged,
            RollbackPerformed = false,
            TerminalErrorCode = packageValid ? null : "CANDIDATE_PACKAGE_INVALID",
            CompletedAtUtc = now,
        };
        lock (_sync)
        {
            _plans[request.PlanId] = (receipt, result);
        }
        return (receipt, null);
    }

    private (object?, string?) Get(Guid planId)
    {
        lock (_sync)
        {
            return _plans.TryGetValue(planId, out var plan) ? (plan.Result, null) : (null, "PLAN_NOT_FOUND");
        }
    }

    private (object?, string?) Ack(GatewayRuntimeAckResultRequest request)
    {
        lock (_sync)
        {
            if (!_plans.TryGetValue(request.PlanId, out var plan)) return (null, "PLAN_NOT_FOUND");
            if (plan.Result.TransactionId != request.TransactionId) return (null, "TRANSACTION_ID_MISMATCH");
            var acknowledged = plan.Result with { AcknowledgedAtUtc = plan.Result.AcknowledgedAtUtc ?? DateTimeOffset.UtcNow };
            _plans[request.PlanId] = (plan.Receipt, acknowledged);
            return (acknowledged, null);
        }
    }

    private static T Read<T>(GatewayRuntimeIpcEnvelope envelope)
        => GatewayRuntimeContractJson.DeserializeIpc<T>(Encoding.UTF8.GetBytes(envelope.Payload.GetRawText()));

    private static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private sealed class Running(CancellationTokenSource stop, Task run) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            stop.Cancel();
            await run;
            stop.Dispose();
        }
    }
}
