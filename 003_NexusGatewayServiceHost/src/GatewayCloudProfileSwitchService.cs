/*
 * Switches the gateway to a different cloud profile, but only with explicit confirmation and while
 * no club is paired. A request for the active profile returns at once without a restart.
 * Otherwise, inside a critical-operation lease, it prepares the target profile's directories and
 * database, removes any pairing token files there, clears the in-memory pairing, stops the gateway
 * client and saves the new selection. The change takes effect only after a restart, which the
 * result reports together with the need to pair again.
 */
using Nexus.Gateway.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Nexus.Gateway.ServiceHost;

public sealed class GatewayCloudProfileSwitchService
{
    private readonly GatewayCloudProfileRuntime _activeRuntime;
    private readonly TokenStore _tokenStore;
    private readonly GatewayClient _gatewayClient;
    private readonly GatewayOptions _gatewayOptions;
    private readonly GatewayOperationFence _operationFence;
    private readonly ILogger<GatewayCloudProfileSwitchService> _logger;

    public GatewayCloudProfileSwitchService(
        GatewayCloudProfileRuntime activeRuntime,
        TokenStore tokenStore,
        GatewayClient gatewayClient,
        IOptions<GatewayOptions> gatewayOptions,
        GatewayOperationFence operationFence,
        ILogger<GatewayCloudProfileSwitchService> logger)
    {
        _activeRuntime = activeRuntime;
        _tokenStore = tokenStore;
        _gatewayClient = gatewayClient;
        _gatewayOptions = gatewayOptions.Value;
        _operationFence = operationFence;
        _logger = logger;
    }

    /// <summary>
    /// Errors surface as GatewayException codes. The paired check comes before the same-profile
    /// check, so even a no-op switch is refused while a club is paired.
    /// </summary>
    public async Task<GatewayControlSwitchCloudProfileResult> SwitchAsync(string profileId, bool confirm, CancellationToken cancellationToken)
    {
        if (!confirm)
        {
            throw new GatewayException("INVALID_ARGUMENT", "Cloud profile switch requires explicit confirmation.");
        }

        GatewayCloudProfileDefinition target;
        try
        {
            target = GatewayCloudProfiles.Resolve(profileId);
        }
        catch (ArgumentException exception)
        {
            throw new GatewayException("CLOUD_PROFILE_INVALID", exception.Message);
        }

        var pairing = await _tokenStore.LoadAsync(cancellationToken);
        // Paired means a positive club id and a non-blank token; a stored token with club id 0
        // does not block the switch.
        if (pairing is not null && pairing.ClubId > 0 && !string.IsNullOrWhiteSpace(pairing.Token))
        {
            throw new GatewayException("CLOUD_PROFILE_PAIRED", "Disconnect the club before changing the Cloud profile.");
        }
        if (target.Id == _activeRuntime.Profile.Id)
        {
            return BuildResult(target, requiresRestart: false);
        }

        // The lease is disposed when the method returns or throws, and it covers every step from
        // directory creation to saving the selection.
        using var operationLease = _operationFence.EnterCriticalOperation("gateway-cloud-profile.switch");
        var targetRuntime = GatewayCloudProfileRuntime.Create(
            target,
            _activeRuntime.ProductionDataRoot,
            _activeRuntime.ProductionKeyRingRoot);
        Directory.CreateDirectory(targetRuntime.DataRoot);
        Directory.CreateDirectory(Path.Combine(targetRuntime.DataRoot, "assets"));
        Directory.CreateDirectory(targetRuntime.KeyRingRoot);
        Directory.CreateDirectory(targetRuntime.RuntimeUpdateRoot);

        // The target database is checked before any pairing state is cleared. An invalid result
        // aborts with its code and leaves the selection and pairing unchanged.
        var continuity = await GatewayRuntimeDatabaseContinuity.EnsureProfileDatabaseAsync(
            Path.Combine(targetRuntime.DataRoot, "gateway.db"),
            cancellationToken);
        if (!continuity.IsValid)
        {
            throw new GatewayException("CLOUD_PROFILE_STORAGE_INVALID", continuity.Code);
        }

        DeleteTargetPairing(targetRuntime.DataRoot);
        // An active in-memory pairing must not survive into the new origin.
        _gatewayOptions.AccessToken = string.Empty;
        _gatewayOptions.ClubId = 0;
        // If StopAsync throws, the selection is not saved, although the target token files and the
        // in-memory pairing have already been cleared.
        await _gatewayClient.StopAsync(cancellationToken);
        GatewayCloudProfileSelectionStore.Save(_activeRuntime.SelectionPath, target);
        _logger.LogWarning(
            "Gateway Cloud profile changed. PreviousProfile={PreviousProfile} NewProfile={NewProfile} RestartRequired=true PairingRequired=true",
            _activeRuntime.Profile.ProfileId,
            target.ProfileId);
        return BuildResult(target, requiresRestart: true);
    }

    /// <summary>
    /// RequiresPairing follows requiresRestart: an actual change reports both, and a same-profile
    /// request reports neither.
    /// </summary>
    private static GatewayControlSwitchCloudProfileResult BuildResult(GatewayCloudProfileDefinition profile, bool requiresRestart)
    {
        return new GatewayControlSwitchCloudProfileResult
        {
            ProfileId = profile.ProfileId,
            CloudOrigin = GatewayCloudProfiles.NormalizeOrigin(profile.CloudOrigin),
            RequiresRestart = requiresRestart,
            RequiresPairing = requiresRestart
        };
    }

    /// <summary>
    /// Removes the token file, its .bak copy and any top-level token.json.tmp.* leftovers, so the
    /// target profile starts unpaired.
    /// </summary>
    private static void DeleteTargetPairing(string dataRoot)
    {
        var path = GatewayDataPaths.GetTokenPath(dataRoot);
        TryDelete(path);
        TryDelete(path + ".bak");
        foreach (var temp in Directory.EnumerateFiles(dataRoot, "token.json.tmp.*", SearchOption.TopDirectoryOnly))
        {
            TryDelete(temp);
        }
    }

    /// <summary>
    /// Missing files are skipped. IO or access errors become InvalidOperationException, which
    /// aborts the switch before the in-memory pairing is cleared.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("cloud_profile_target_token_clear_failed", exception);
        }
    }
}
