/*
 * Tests the gateway's named-pipe client for the runtime host. The first test runs the stub peer on
 * the default pipe and writes a candidate package and manifest to disk. It then drives a plan
 * through the client the host registers: an unknown plan fails with PLAN_NOT_FOUND, submit returns
 * the release id, and the result shows Committed and unacknowledged until the ack. The other tests
 * use a hand-built pipe server speaking 4-byte little-endian length-prefixed frames to answer with
 * a wrong request id, and a pipe with no listener, and check the error codes. RuntimeCandidate
 * writes random package bytes with a manifest describing their size and SHA-256.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using Nexus.Gateway.Core.RuntimeHost;
using Nexus.Gateway.RuntimeHostStub;
using Nexus.Gateway.ServiceHost;
using Nexus.Gateway.Tests.Host;

namespace Nexus.Gateway.Tests.Updates;

public class RuntimeHostClientTests
{
    [Fact]
    public async Task Registered_client_submits_gets_and_acks_a_candidate_with_the_runtime_host()
    {
        var root = Directory.CreateTempSubdirectory("nexus-gw-").FullName;
        var (packagePath, manifestPath, manifest) = RuntimeCandidate.Write(root);
        // The stub peer listens on the default pipe name, which the client registered in the host
        // is expected to use.
        await using var peer = RuntimeHostStubPeer.Start(RuntimeHostStubPeer.DefaultPipeName);
        using var host = new GatewayHost();
        var client = host.Get<IGatewayRuntimeHostClient>();
        var planId = Guid.NewGuid();

        // Before any submit, the peer knows no plan with this id and reports PLAN_NOT_FOUND.
        var unknown = await Assert.ThrowsAsync<GatewayRuntimeHostClientException>(
            () => client.GetResultAsync(new GatewayRuntimePlanResultRequest { SchemaVersion = 1, PlanId = planId }));
        Assert.Equal("PLAN_NOT_FOUND", unknown.ErrorCode);

        var receipt = await client.SubmitCandidateAsync(new GatewayRuntimeSubmitCandidateRequest
        {
            SchemaVersion = 1,
            PlanId = planId,
            PackagePath = packagePath,
            ManifestPath = manifestPath,
            ManifestSha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(manifestPath))),
        });
        Assert.Equal((planId, manifest.ReleaseId), (receipt.PlanId, receipt.Candidate.ReleaseId));

        var result = await client.GetResultAsync(new GatewayRuntimePlanResultRequest { SchemaVersion = 1, PlanId = planId });
        Assert.Equal(GatewayRuntimeActivationResultOutcome.Committed, result.Outcome);
        Assert.Equal(receipt.TransactionId, result.TransactionId);
        // The result carries no acknowledgement time until AckResultAsync has been called.
        Assert.Null(result.AcknowledgedAtUtc);

        var acked = await client.AckResultAsync(new GatewayRuntimeAckResultRequest
        {
            SchemaVersion = 1, PlanId = planId, TransactionId = receipt.TransactionId,
        });
        Assert.NotNull(acked.AcknowledgedAtUtc);
    }

    [Fact]
    public async Task Answer_with_another_request_id_is_refused()
    {
        var pipeName = $"nexus-test-{Guid.NewGuid():N}";
        // A single-instance, byte-mode, asynchronous server that the client connects to by name.
        await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var answer = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var header = new byte[4];
            // Reads the 4-byte length prefix, then reads and discards that many bytes of request
            // body.
            await server.ReadExactlyAsync(header);
            await server.ReadExactlyAsync(new byte[BinaryPrimitives.ReadUInt32LittleEndian(header)]);
            var reply = GatewayRuntimeContractJson.SerializeIpcToUtf8(new GatewayRuntimeIpcResponse
            {
                ProtocolVersion = 1, RequestId = Guid.NewGuid(), Success = true, RespondedAtUtc = DateTimeOffset.UtcNow,
            });
            // The reply is framed the same way: its length as 4 little-endian bytes, then the
            // body.
            BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)reply.Length);
            await server.WriteAsync(header);
            await server.WriteAsync(reply);
        });

        var error = await Assert.ThrowsAsync<GatewayRuntimeHostClientException>(
            () => CreateClient(pipeName).GetResultAsync(new GatewayRuntimePlanResultRequest { SchemaVersion = 1, PlanId = Guid.NewGuid() }));
        Assert.Equal("IPC_REQUEST_ID_MISMATCH", error.ErrorCode);
        // Awaiting the server task surfaces any exception thrown on the server side.
        await answer;
    }

    [Fact]
    public async Task No_peer_listening_gives_a_transport_error_code()
    {
        var error = await Assert.ThrowsAsync<GatewayRuntimeHostClientException>(
            () => CreateClient($"nexus-test-{Guid.NewGuid():N}").GetResultAsync(
                new GatewayRuntimePlanResultRequest { SchemaVersion = 1, PlanId = Guid.NewGuid() }));
        // With nobody listening on the name, the client reports IPC_TIMEOUT.
        Assert.Equal("IPC_TIMEOUT", error.ErrorCode);
    }

    private static GatewayRuntimeHostClient CreateClient(string pipeName)
        => new(pipeName, TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
}

/// <summary>A gateway release candidate on disk: a package and its runtime manifest.</summary>
internal static class RuntimeCandidate
{
    public static GatewayRuntimeReleaseManifest Create(Guid releaseId, byte[] package, string version = "1.2.3")
    {
        // The entry file's size and hash are fixed strings not computed from real file bytes.
        var entryPoint = new GatewayRuntimeReleaseFile { Path = "Nexus.Gateway.ServiceHost.exe", Size = 1, Sha256 = new string('a', 64) };
        return new GatewayRuntimeReleaseManifest
        {
            SchemaVersion = 2, ReleaseId = releaseId, App = GatewayRuntimeReleaseManifest.ManagedAppIdentifier,
            Version = version, DirectoryName = $"{version}.{releaseId:N}", Channel = GatewayRuntimeReleaseChannel.Stable,
            PackageSize = package.Length, PackageSha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
            PayloadManifestSha256 = new string('b', 64), CreatedAtUtc = DateTimeOffset.UtcNow,
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(1), MinGatewayVersion = "1.0.0", MinRuntimeHostApi = 1,
            MinLocalDbSchemaVersion = 1, ProducedLocalDbSchemaVersion = 1, EntryPoint = entryPoint.Path, Files = [entryPoint],
        };
    }

    public static (string PackagePath, string ManifestPath, GatewayRuntimeReleaseManifest Manifest) Write(string folder)
    {
        // 256 random bytes give each candidate a distinct package hash.
        var package = RandomNumberGenerator.GetBytes(256);
        var manifest = Create(Guid.NewGuid(), package);
        var packagePath = Path.Combine(folder, "candidate.zip");
        var manifestPath = Path.Combine(folder, "candidate.manifest-v2.json");
        File.WriteAllBytes(packagePath, package);
        // The manifest is written with the contract's own serializer.
        File.WriteAllBytes(manifestPath, GatewayRuntimeContractJson.SerializeToUtf8(manifest));
        return (packagePath, manifestPath, manifest);
    }
}
