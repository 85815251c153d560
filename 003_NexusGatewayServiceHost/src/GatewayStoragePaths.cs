namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Files the gateway keeps under the active cloud profile's data root.
/// </summary>
public sealed class GatewayStoragePaths
{
    public GatewayStoragePaths(string dataRoot)
    {
        DataRoot = Path.GetFullPath(dataRoot);
    }

    public string DataRoot { get; }
    public string AssetsPath => Path.Combine(DataRoot, "assets");
    public string ShellAvatarSettingsPath => Path.Combine(DataRoot, "shell-avatars.json");
    public string PlayerClubPreferencesPath => Path.Combine(DataRoot, "player-club-preferences");

    public string GetAssetPath(string fileName) => Path.Combine(AssetsPath, fileName);
}
