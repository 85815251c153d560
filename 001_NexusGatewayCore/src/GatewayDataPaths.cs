using System.IO;

namespace Nexus.Gateway.Core;

/// <summary>
/// File and directory names under the Gateway data roots. Staging lives inside the production
/// data root, and the selection file sits in the production data root for both profiles.
/// </summary>
public static class GatewayDataPaths
{
    /// <summary>
    /// Sibling of the production key-ring directory under the installation root.
    /// </summary>
    public const string StagingKeyRingDirectoryName = "keyring-staging";

    private const string RuntimeUpdateDirectoryName = "runtime-updates";

    public static string GetProductionRuntimeUpdateRoot(string productionDataRoot) =>
        Path.Combine(productionDataRoot, RuntimeUpdateDirectoryName);

    public static string GetStagingDataRoot(string productionDataRoot) =>
        Path.Combine(productionDataRoot, "profiles", GatewayCloudProfiles.StagingProfileId);

    public static string GetStagingRuntimeUpdateRoot(string productionDataRoot) =>
        Path.Combine(GetStagingDataRoot(productionDataRoot), RuntimeUpdateDirectoryName);

    public static string GetCloudProfileSelectionPath(string productionDataRoot) =>
        Path.Combine(productionDataRoot, "cloud-profile.json");

    public static string GetTokenPath(string dataRoot) =>
        Path.Combine(dataRoot, "token.json");
}
