/*
 * Tests the runtime host contract layer. It covers strict JSON for IPC envelopes with a size cap,
 * validation of IPC responses, release manifests and activation journals, an atomic file writer
 * that validates before replacing, and the payload fingerprint over a release's file list.
 * Envelope, Manifest and Pointer build valid baselines. Each test changes one thing and expects
 * GatewayRuntimeContractException, or a JsonException from the parser, when a rule is broken.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Nexus.Gateway.Core.RuntimeHost;

namespace Nexus.Gateway.Tests.Core;

public class RuntimeContractTests
{
    /// <summary>
    /// A lower-case 64-character hex string, the shape the validator demands of every SHA-256
    /// field.
    /// </summary>
    private static readonly string HashA = new('a', 64);
    /// <summary>
    /// A fixed release id, so the directory name can embed it.
    /// </summary>
    private static readonly Guid ReleaseId = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");

    private static GatewayRuntimeIpcEnvelope Envelope(string payload = "{}") => new()
    {
        ProtocolVersion = 1,
        RequestId = Guid.NewGuid(),
        Command = GatewayRuntimeIpcCommand.SubmitCandidate,
        SentAtUtc = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero),
        Payload = JsonDocument.Parse(payload).RootElement,
    };

    /// <summary>
    /// The directory name is the version, a dot, and the release id as 32 hex digits without
    /// hyphens. The entry point "Gateway.exe" is listed as "gateway.EXE", so the lookup ignores
    /// case. The manifest expires one month after it is created.
    /// </summary>
    private static GatewayRuntimeReleaseManifest Manifest() => new()
    {
        SchemaVersion = 2,
        ReleaseId = ReleaseId,
        App = GatewayRuntimeReleaseManifest.ManagedAppIdentifier,
        Version = "1.2.3",
        DirectoryName = "1.2.3." + ReleaseId.ToString("N"),
        Channel = GatewayRuntimeReleaseChannel.Stable,
        PackageSize = 100,
        PackageSha256 = HashA,
        PayloadManifestSha256 = HashA,
        CreatedAtUtc = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero),
        ExpiresAtUtc = new DateTimeOffset(2026, 2, 1, 0, 0, 0, TimeSpan.Zero),
        MinGatewayVersion = "1.0.0",
        MinRuntimeHostApi = 1,
        MinLocalDbSchemaVersion = 1,
        ProducedLocalDbSchemaVersion = 2,
        EntryPoint = "Gateway.exe",
        Files = [new() { Path = "gateway.EXE", Size = 10, Sha256 = HashA }, new() { Path = "lib/a.dll", Size = 5, Sha256 = HashA }],
    };

    /// <summary>
    /// Pointers differ only by generation and leave Previous unset.
    /// </summary>
    private static GatewayRuntimePointer Pointer(long generation) => new()
    {
        SchemaVersion = 1,
        Generation = generation,
        OperationId = Guid.NewGuid(),
        Current = Manifest().ToIdentity(),
        UpdatedAtUtc = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero).AddTicks(5),
    };

    [Fact]
    public void Ipc_envelope_round_trips_as_compact_camel_case_json()
    {
        var envelope = Envelope("{\"planId\":\"p\"}");
        var bytes = GatewayRuntimeContractJson.SerializeIpcToUtf8(envelope);
        // The command enum is written as a camel-case string.
        Assert.Contains("\"command\":\"submitCandidate\"", Encoding.UTF8.GetString(bytes));

        var read = GatewayRuntimeContractJson.DeserializeIpc<GatewayRuntimeIpcEnvelope>(bytes);
        Assert.Equal((envelope.RequestId, envelope.Command, envelope.SentAtUtc), (read.RequestId, read.Command, read.SentAtUtc));
        Assert.Equal("p", read.Payload.GetProperty("planId").GetString());
        // A value that is not a contract type is rejected.
        Assert.Throws<GatewayRuntimeContractException>(() => GatewayRuntimeContractValidator.Validate("not a contract"));
    }

    [Theory]
    [InlineData("\"protocolVersion\":1", "\"protocolVersion\":1,\"extra\":1")]
    [InlineData("\"command\":\"getStatus\"", "\"command\":0")]
    [InlineData("10:00:00Z", "10:00:00+02:00")]
    [InlineData("\"protocolVersion\":1,", "")]
    [InlineData("{\"protocolVersion\"", "/* c */{\"protocolVersion\"")]
    [InlineData("\"protocolVersion\":1", "\"protocolVersion\":2")]
    [InlineData("\"payload\":{}", "\"payload\":[]")]
    [InlineData(null, "null")]
    [InlineData(null, "")]
    public void Strict_ipc_json_refuses_anything_off_contract(string? find, string replace)
    {
        const string valid = "{\"protocolVersion\":1,\"requestId\":\"0f8fad5b-d9cb-469f-a165-70867728950e\"," +
            "\"command\":\"getStatus\",\"sentAtUtc\":\"2026-01-01T10:00:00Z\",\"payload\":{}}";
        Assert.Equal(GatewayRuntimeIpcCommand.GetStatus,
            GatewayRuntimeContractJson.DeserializeIpc<GatewayRuntimeIpcEnvelope>(Encoding.UTF8.GetBytes(valid)).Command);

        var body = Encoding.UTF8.GetBytes(find is null ? replace : valid.Replace(find, replace));
        // Record.Exception returns null when nothing is thrown, so an accepted body fails the type
        // check too.
        var error = Record.Exception(() => GatewayRuntimeContractJson.DeserializeIpc<GatewayRuntimeIpcEnvelope>(body));
        Assert.True(error is JsonException or GatewayRuntimeContractException, error?.ToString());
    }

    [Fact]
    public void An_oversized_ipc_body_is_refused_while_the_general_cap_admits_it()
    {
        // A payload of about 300 KiB is over the IPC cap but under the general one.
        // SerializeToUtf8 with indenting off builds the bytes without the IPC check.
        var envelope = Envelope(JsonSerializer.Serialize(new { blob = new string('x', 300 * 1024) }));
        var bytes = GatewayRuntimeContractJson.SerializeToUtf8(envelope, writeIndented: false);

        Assert.Throws<GatewayRuntimeContractException>(() => GatewayRuntimeContractJson.SerializeIpcToUtf8(envelope));
        Assert.Throws<GatewayRuntimeContractException>(() => GatewayRuntimeContractJson.DeserializeIpc<GatewayRuntimeIpcEnvelope>(bytes));
        Assert.Equal(envelope.RequestId, GatewayRuntimeContractJson.Deserialize<GatewayRuntimeIpcEnvelope>(bytes).RequestId);
        // An explicit limit of 1024 bytes makes the general Deserialize refuse the same bytes.
        Assert.Throws<GatewayRuntimeContractException>(() => GatewayRuntimeContractJson.Deserialize<GatewayRuntimeIpcEnvelope>(bytes, 1024));
    }

    [Theory]
    [InlineData(true, null, true)]
    [InlineData(false, "PEER_BUSY", true)]
    [InlineData(true, "PEER_BUSY", false)]
    [InlineData(false, null, false)]
    [InlineData(false, "peer_busy", false)]
    public void Ipc_response_success_must_agree_with_its_error_code(bool success, string? errorCode, bool valid)
    {
        var response = new GatewayRuntimeIpcResponse
        {
            ProtocolVersion = 1,
            RequestId = Guid.NewGuid(),
            Success = success,
            RespondedAtUtc = DateTimeOffset.UtcNow,
            ErrorCode = errorCode,
        };
        var error = Record.Exception(() => GatewayRuntimeContractValidator.Validate(response));
        Assert.Equal(valid, error is null);
        Assert.True(error is null or GatewayRuntimeContractException);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("uppercase-hash")]
    [InlineData("directory")]
    [InlineData("entry-point-not-listed")]
    [InlineData("entry-point-with-path")]
    [InlineData("duplicate-path")]
    [InlineData("unsafe-path")]
    [InlineData("expired-before-created")]
    [InlineData("wrong-app")]
    public void Release_manifest_rules(string? fault)
    {
        var manifest = Manifest();
        manifest = fault switch
        {
            "uppercase-hash" => manifest with { PackageSha256 = HashA.ToUpperInvariant() },
            "directory" => manifest with { DirectoryName = "1.2.3." + ReleaseId },
            "entry-point-not-listed" => manifest with { EntryPoint = "other.exe" },
            "entry-point-with-path" => manifest with { EntryPoint = "lib/Gateway.exe" },
            "duplicate-path" => manifest with { Files = [.. manifest.Files, new() { Path = "LIB/A.dll", Size = 1, Sha256 = HashA }] },
            "unsafe-path" => manifest with { Files = [.. manifest.Files, new() { Path = "lib/../x.dll", Size = 1, Sha256 = HashA }] },
            "expired-before-created" => manifest with { ExpiresAtUtc = manifest.CreatedAtUtc },
            "wrong-app" => manifest with { App = "shell" },
            _ => manifest,
        };

        var error = Record.Exception(() => GatewayRuntimeContractValidator.Validate(manifest));
        Assert.Equal(fault is null, error is null);
        Assert.True(error is null or GatewayRuntimeContractException);
    }

    [Theory]
    [InlineData(GatewayRuntimeActivationPhase.Committed, false, true)]
    [InlineData(GatewayRuntimeActivationPhase.Committed, true, false)]
    [InlineData(GatewayRuntimeActivationPhase.RolledBack, true, true)]
    [InlineData(GatewayRuntimeActivationPhase.RolledBack, false, false)]
    public void Activation_journal_health_comes_from_the_release_its_phase_runs(GatewayRuntimeActivationPhase phase, bool fromCurrent, bool valid)
    {
        var at = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
        var candidateId = Guid.NewGuid();
        var candidate = (Manifest() with { ReleaseId = candidateId, DirectoryName = "1.2.3." + candidateId.ToString("N") }).ToIdentity();
        var database = Guid.NewGuid();
        var journal = new GatewayRuntimeActivationJournal
        {
            SchemaVersion = 1, RuntimeHostApi = 1, TransactionId = Guid.NewGuid(), PlanId = Guid.NewGuid(), Attempt = 1,
            RollbackAttempt = 0, Phase = phase, Current = Manifest().ToIdentity(), Candidate = candidate,
            ExpectedDatabaseInstanceId = database, ExpectedDatabaseSchemaMin = 1, ExpectedDatabaseSchemaMax = 1,
            PointerGeneration = 1, AccumulatedHealthyMilliseconds = 0, ChildProcessId = 42, ChildProcessStartedAtUtc = at,
            StartedAtUtc = at, PhaseUpdatedAtUtc = at, RollbackPerformed = phase == GatewayRuntimeActivationPhase.RolledBack,
            HealthEvidence = new()
            {
                ReleaseId = fromCurrent ? ReleaseId : candidateId, ProcessId = 42, ProcessStartedAtUtc = at, ProcessLive = true,
                ControlReady = true, UpdateReady = true, DatabaseInstanceId = database, DatabaseSchemaVersion = 1, ObservedAtUtc = at,
            },
        };

        Assert.Equal(valid, Record.Exception(() => GatewayRuntimeContractValidator.Validate(journal)) is null);
    }

    [Fact]
    public void Atomic_json_file_writes_replaces_and_reads_back_a_validated_pointer()
    {
        var directory = Directory.CreateTempSubdirectory("nexus-runtime-").FullName;
        var path = Path.Combine(directory, "state", "pointer.json");
        // The second write replaces the first, and the read returns an equal record.
        GatewayRuntimeAtomicJsonFile.Write(path, Pointer(1));
        var second = Pointer(2);
        GatewayRuntimeAtomicJsonFile.Write(path, second);
        Assert.Equal(second, GatewayRuntimeAtomicJsonFile.Read<GatewayRuntimePointer>(path));

        // A pointer whose Previous equals its Current fails validation before the file is touched,
        // so generation 2 stays on disk.
        var aliased = Pointer(3) with { Previous = second.Current };
        Assert.Throws<GatewayRuntimeContractException>(() => GatewayRuntimeAtomicJsonFile.Write(path, aliased));
        Assert.Equal(2, GatewayRuntimeAtomicJsonFile.Read<GatewayRuntimePointer>(path).Generation);
        // Reading with a 64-byte cap refuses the file. Only the target file is left in the folder,
        // with no temporary leftovers.
        Assert.Throws<GatewayRuntimeContractException>(() => GatewayRuntimeAtomicJsonFile.Read<GatewayRuntimePointer>(path, 64));
        Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void Payload_fingerprint_hashes_the_sorted_file_list_in_its_fixed_format()
    {
        // This local helper hides System.IO.File inside the method.
        GatewayRuntimeReleaseFile File(string path, long size, char hash) => new() { Path = path, Size = size, Sha256 = new string(hash, 64) };
        var files = new[] { File("b/x.dll", 1200, 'b'), File("app.exe", 5, 'c'), File("App.exe", 7, 'a') };
        // The expected digest is built from the UTF-8 header line, then each file as path, NUL,
        // decimal size, NUL and hash, then a newline. Files are sorted in byte order, so "App.exe"
        // (A is 0x41) precedes "app.exe" (0x61) and "b/x.dll". The SHA-256 is written as
        // lower-case hex.
        var expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "gateway-payload-v2\n" +
            $"App.exe\0" + "7\0" + new string('a', 64) + "\n" +
            $"app.exe\0" + "5\0" + new string('c', 64) + "\n" +
            $"b/x.dll\0" + "1200\0" + new string('b', 64) + "\n"))).ToLowerInvariant();

        Assert.Equal(expected, GatewayRuntimePayloadManifestFingerprint.Compute(files));
        // Reversed input gives the same result, and a one-byte size change alters it.
        Assert.Equal(expected, GatewayRuntimePayloadManifestFingerprint.Compute(files.Reverse()));
        Assert.NotEqual(expected, GatewayRuntimePayloadManifestFingerprint.Compute([File("b/x.dll", 1201, 'b'), files[1], files[2]]));
        // A null entry throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => GatewayRuntimePayloadManifestFingerprint.Compute([files[0], null!]));
    }
}
