/*
 * Checks the program's command-line launch modes against a database the gateway host created. The
 * first test lets a host make gateway.db and read its instance id. It then runs bootstrap on that
 * data root and expects the same id and schema 1. Update preflight must answer "ok" for that id
 * and exit 10 with a mismatch code for any other id. The second test runs both modes on an empty
 * folder and expects exit 10 with gateway_database_missing and no file created.
 */
using System.Text.Json;
using Nexus.Gateway.ServiceHost;
using Nexus.Gateway.Tests.Host;

namespace Nexus.Gateway.Tests.Store;

public class DatabaseLaunchModeTests
{
    [Fact]
    public async Task Bootstrap_and_update_preflight_read_the_database_the_host_made()
    {
        string dataRoot;
        Guid? hostInstanceId;
        using (var host = new GatewayHost())
        {
            var store = host.Get<GatewayConfigStore>();
            dataRoot = host.ProductionDataRoot;
            // The program made the database before it served.
            Assert.True(File.Exists(Path.Combine(dataRoot, "gateway.db")));
            // With no expected instance id or schema range, the probe only reports the database's
            // current instance id.
            hostInstanceId = (await store.ProbeContinuityAsync(null, null, null, default)).DatabaseInstanceId;
        }

        // The host has been disposed, so the separate process is the only thing using the data
        // root.
        var bootstrap = await RunAsync(0, "--bootstrap-runtime-database", "--runtime-data-root", dataRoot);
        Assert.True(bootstrap.GetProperty("success").GetBoolean());
        var instanceId = bootstrap.GetProperty("databaseInstanceId").GetGuid();
        // A matching id shows bootstrap opened the host's database instead of making a new one.
        Assert.Equal(hostInstanceId, instanceId);
        Assert.Equal(1, bootstrap.GetProperty("databaseSchemaVersion").GetInt32());

        var releaseId = Guid.NewGuid();
        var passed = await RunAsync(0, Preflight(releaseId, dataRoot, instanceId));
        Assert.Equal("ok", passed.GetProperty("code").GetString());
        Assert.Equal(releaseId, passed.GetProperty("releaseId").GetGuid());
        Assert.Equal(instanceId, passed.GetProperty("databaseInstanceId").GetGuid());

        // Only the expected instance id differs here, and the process exits with code 10.
        var mismatch = await RunAsync(10, Preflight(releaseId, dataRoot, Guid.NewGuid()));
        Assert.False(mismatch.GetProperty("success").GetBoolean());
        Assert.Equal("gateway_database_instance_mismatch", mismatch.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Launch_modes_report_a_missing_database_with_exit_10()
    {
        var empty = Directory.CreateTempSubdirectory("nexus-gw-").FullName;
        var bootstrap = await RunAsync(10, "--bootstrap-runtime-database", "--runtime-data-root", empty);
        Assert.Equal("gateway_database_missing", bootstrap.GetProperty("code").GetString());
        var preflight = await RunAsync(10, Preflight(Guid.NewGuid(), empty, Guid.NewGuid()));
        Assert.Equal("gateway_database_missing", preflight.GetProperty("code").GetString());
        // A failed launch mode must not leave a new database behind in the folder.
        Assert.False(File.Exists(Path.Combine(empty, "gateway.db")));
    }

    /// <summary>
    /// Builds the --validate-update arguments; the schema range 1 to 2 admits the version 1 that
    /// bootstrap reported.
    /// </summary>
    private static string[] Preflight(Guid releaseId, string dataRoot, Guid instanceId) =>
    [
        "--validate-update", "--release-id", releaseId.ToString(), "--runtime-data-root", dataRoot,
        "--expected-database-instance-id", instanceId.ToString(),
        "--expected-database-schema-min", "1", "--expected-database-schema-max", "2"
    ];

    /// <summary>Runs the program as a user does and reads its one JSON line.</summary>
    private static async Task<JsonElement> RunAsync(int expectedExitCode, params string[] args)
    {
        // The third tuple item is discarded, so only the exit code and the captured output are
        // checked.
        var (exitCode, output, _) = await HostStartTests.RunProgramAsync(args);
        Assert.Equal(expectedExitCode, exitCode);
        // Assert.Single requires exactly one non-empty line of output, which must parse as JSON.
        return JsonDocument.Parse(Assert.Single(output.Split('\n', StringSplitOptions.RemoveEmptyEntries))).RootElement;
    }
}
