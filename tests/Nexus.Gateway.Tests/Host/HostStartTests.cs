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
        Assert.Equal(host.ProductionDataRoot, host.Get<GatewayStoragePaths>().DataRoot);
    }

    [Theory]
    [InlineData("runtime_launch_mode_conflict", "--validate-update", "--bootstrap-runtime-database")]
    [InlineData("release_id_missing", "--release-id")]
    public async Task Wrong_launch_options_print_their_code_and_exit_2(string code, params string[] args)
    {
        var (exitCode, _, error) = await RunProgramAsync(args);
        Assert.Equal(2, exitCode);
        Assert.Equal(code, error.Trim());
    }

    [Fact]
    public void Saved_staging_selection_moves_the_host_to_the_staging_data_root()
    {
        var root = Directory.CreateTempSubdirectory("nexus-gw-").FullName;
        var productionDataRoot = Path.Combine(root, "data");
        GatewayCloudProfileSelectionStore.Save(
            GatewayDataPaths.GetCloudProfileSelectionPath(productionDataRoot), GatewayCloudProfiles.Staging);
        using var host = new GatewayHost(root);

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
        File.WriteAllText(GatewayDataPaths.GetTokenPath(Path.Combine(root, "data")),
            $$"""{"schemaVersion":2,"token":"device-token","clubId":7,"profileId":"{{profileId}}","cloudOrigin":"{{origin}}"}""");
        using var host = new GatewayHost(root);

        var options = host.Get<IOptions<GatewayOptions>>().Value;
        Assert.Equal(paired ? "device-token" : string.Empty, options.AccessToken);
        Assert.Equal(paired ? 7 : 0, options.ClubId);
        Assert.Equal(new Uri(GatewayCloudProfiles.ProductionOrigin), options.BaseUri);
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
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }
}
