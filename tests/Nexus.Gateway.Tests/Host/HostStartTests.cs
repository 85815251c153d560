/*
 * Starts the service host in two ways and checks how it boots. One way is in memory through
 * GatewayHost. The other is as a separate dotnet process running the built assembly, through
 * RunProgramAsync or a hand-built process. The tests cover health on an empty data folder, the
 * error codes and exit status for bad launch options, how a saved profile selection and a stored
 * token act on startup, and the managed child launch mode. Some tests write files under a temp
 * root before the host starts, so startup reads them.
 */
using System.Diagnostics;
using Microsoft.Extensions.Options;
using Nexus.Gateway.Core;
using Nexus.Gateway.ServiceHost;

namespace Nexus.Gateway.Tests.Host;

public class HostStartTests
{
    [Fact]
    public async Task Health_answers_on_an_empty_data_folder()
    {
        using var host = new GatewayHost();
        var response = await host.CreateClient().GetAsync("/health");
        // Unpaired, the host has no cloud heartbeat, which only degrades it.
        Assert.Equal("Degraded", await response.Content.ReadAsStringAsync());
        // GatewayHost sets Gateway:DataRoot to the "data" folder under its root, and the
        // registered storage paths must report exactly that folder.
        Assert.Equal(host.ProductionDataRoot, host.Get<GatewayStoragePaths>().DataRoot);
    }

    [Theory]
    [InlineData("runtime_launch_mode_conflict", "--validate-update", "--bootstrap-runtime-database")]
    [InlineData("release_id_missing", "--release-id")]
    [InlineData("release_id_missing", "--runtime-host-child", "--runtime-data-root", "/tmp/nexus-gw-child",
        "--expected-database-instance-id", "6f1c3a52-9a52-4d8e-9f34-0b8f5f3e2a11",
        "--expected-database-schema-min", "1", "--expected-database-schema-max", "1")]
    public async Task Wrong_launch_options_print_their_code_and_exit_2(string code, params string[] args)
    {
        // Each case must exit with status 2 and print only the code on standard error, hence the
        // Trim. The first case combines two launch modes, the second gives --release-id with no
        // value, and the third gives every child value except a release id.
        var (exitCode, _, error) = await RunProgramAsync(args);
        Assert.Equal(2, exitCode);
        Assert.Equal(code, error.Trim());
    }

    [Fact]
    public void Saved_staging_selection_moves_the_host_to_the_staging_data_root()
    {
        var root = Directory.CreateTempSubdirectory("nexus-gw-").FullName;
        var productionDataRoot = Path.Combine(root, "data");
        // The selection file is written before the host is built, so the staging choice is already
        // on disk when startup reads it.
        GatewayCloudProfileSelectionStore.Save(
            GatewayDataPaths.GetCloudProfileSelectionPath(productionDataRoot), GatewayCloudProfiles.Staging);
        using var host = new GatewayHost(root);

        // Storage moves to the staging root derived from the production data root, and the active
        // runtime profile becomes staging.
        Assert.Equal(GatewayDataPaths.GetStagingDataRoot(productionDataRoot), host.Get<GatewayStoragePaths>().DataRoot);
        Assert.Equal(GatewayCloudProfileId.Staging, host.Get<GatewayCloudProfileRuntime>().Profile.Id);
    }

    [Theory]
    [InlineData(GatewayCloudProfiles.ProductionProfileId, GatewayCloudProfiles.ProductionOrigin, true)]
    [InlineData(GatewayCloudProfiles.StagingProfileId, GatewayCloudProfiles.StagingOrigin, false)]
    public void Stored_token_pairs_the_host_only_for_the_active_profile(string profileId, string origin, bool paired)
    {
        var root = Directory.CreateTempSubdirectory("nexus-gw-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "data"));
        // The token file is stamped with a profile id and origin. The expected results show the
        // host accepts it only when that stamp matches the active profile, which is production
        // here because no selection was saved.
        File.WriteAllText(GatewayDataPaths.GetTokenPath(Path.Combine(root, "data")),
            $$"""{"schemaVersion":2,"token":"device-token","clubId":7,"profileId":"{{profileId}}","cloudOrigin":"{{origin}}"}""");
        using var host = new GatewayHost(root);

        var options = host.Get<IOptions<GatewayOptions>>().Value;
        Assert.Equal(paired ? "device-token" : string.Empty, options.AccessToken);
        Assert.Equal(paired ? 7 : 0, options.ClubId);
        // In both cases BaseUri is the production origin, so a token stamped for staging neither
        // pairs the host nor moves its origin.
        Assert.Equal(new Uri(GatewayCloudProfiles.ProductionOrigin), options.BaseUri);
    }

    [Fact]
    public async Task Managed_child_with_its_required_values_starts_the_web_host()
    {
        // The broker names the identity of the database the program made under the data root.
        var root = Directory.CreateTempSubdirectory("nexus-gw-").FullName;
        var productionDataRoot = Path.Combine(root, "data");
        Guid instanceId;
        // An in-process host creates the database under the data root and reports its instance id.
        // It is disposed before the child process starts on the same folders.
        using (var made = new GatewayHost(root))
        {
            // Passing nulls to the probe is enough to read back the instance id the child must be
            // told to expect.
            instanceId = (await made.Get<GatewayConfigStore>().ProbeContinuityAsync(null, null, null, default)).DatabaseInstanceId!.Value;
        }
        // A free loopback port is picked up front so the child's URL is known before it starts.
        var url = $"http://127.0.0.1:{FreePort()}";
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The child gets the built assembly, a fresh release id, its own runtime folder, the
        // expected database identity, a schema range of 1 to 2, and the production root and
        // profile. The key ring root points at the same keys folder the in-process host used.
        foreach (var arg in new[]
        {
            typeof(Program).Assembly.Location, "--runtime-host-child", "--release-id", Guid.NewGuid().ToString(),
            "--runtime-data-root", Path.Combine(root, "runtime"), "--expected-database-instance-id", instanceId.ToString(),
            "--expected-database-schema-min", "1", "--expected-database-schema-max", "2",
            "--production-data-root", productionDataRoot, "--cloud-profile-id", GatewayCloudProfiles.ProductionProfileId,
            "--urls", url, $"--Gateway:KeyRingRoot={Path.Combine(root, "keys")}",
        })
        {
            start.ArgumentList.Add(arg);
        }
        using var process = Process.Start(start)!;
        try
        {
            using var http = new HttpClient();
            string? health = null;
            // Polls up to 120 times, 250 ms apart (about 30 s plus request time). The loop stops
            // early if the child exits, and health then stays null so the assertion fails.
            for (var attempt = 0; attempt < 120 && health is null && !process.HasExited; attempt++)
            {
                try { health = await http.GetStringAsync(url + "/health"); }
                catch (HttpRequestException) { await Task.Delay(250); }
            }
            Assert.Equal("Degraded", health); // unpaired: no cloud heartbeat
            // The log file is expected under the production data root, not under the child's
            // runtime data root.
            Assert.True(File.Exists(Path.Combine(productionDataRoot, "logs", "gateway.log")));
        }
        finally
        {
            // Runs even when an assertion fails, so no child process is left running after the
            // test.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
    }

    private static int FreePort()
    {
        // Port 0 makes the OS choose an unused port. The listener is disposed on return, freeing
        // the port for the child.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Runs the built service host as a process, as a user starts it.</summary>
    internal static async Task<(int ExitCode, string Output, string Error)> RunProgramAsync(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both streams are read concurrently before waiting for exit. Otherwise a child that fills
        // one pipe buffer would block, and WaitForExitAsync would never return.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }
}
