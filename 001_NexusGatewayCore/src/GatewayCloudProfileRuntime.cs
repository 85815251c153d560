using System;
using System.IO;

namespace Nexus.Gateway.Core;

/// <summary>
/// Per-profile filesystem roots. Production uses the installation's own roots;
/// staging uses separate data, key-ring, and runtime-update roots. Both share
/// the selection file beside the production data.
/// </summary>
public sealed record GatewayCloudProfileRuntime(
    GatewayCloudProfileDefinition Profile,
    string ProductionDataRoot,
    string ProductionKeyRingRoot,
    string DataRoot,
    string KeyRingRoot,
    string RuntimeUpdateRoot,
    string SelectionPath)
{
    /// <param name="productionDataRoot">
    /// The installation's resolved production data root.
    /// </param>
    /// <param name="productionKeyRingRoot">
    /// The production key-ring directory. Its parent is the installation root,
    /// which also holds the staging key ring.
    /// </param>
    public static GatewayCloudProfileRuntime Create(
        GatewayCloudProfileDefinition profile,
        string productionDataRoot,
        string productionKeyRingRoot)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentException.ThrowIfNullOrWhiteSpace(productionDataRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(productionKeyRingRoot);

        // Full paths make relative inputs absolute against the current directory, so roots stay
        // stable once stored.
        var normalizedProductionDataRoot = Path.GetFullPath(productionDataRoot);
        var normalizedProductionKeyRingRoot = Path.GetFullPath(productionKeyRingRoot);
        // A key-ring root that is a filesystem root has no parent and is rejected, even for
        // production, which never uses the parent.
        var installationRoot = Directory.GetParent(normalizedProductionKeyRingRoot)?.FullName
            ?? throw new ArgumentException(
                "The Gateway key-ring root must have an installation parent directory.",
                nameof(productionKeyRingRoot));

        // Production keeps the given roots unchanged. Staging derives every root from the
        // production paths, so both profiles read the same selection file.
        return profile.Id switch
        {
            GatewayCloudProfileId.Production => new GatewayCloudProfileRuntime(
                profile,
                normalizedProductionDataRoot,
                normalizedProductionKeyRingRoot,
                normalizedProductionDataRoot,
                normalizedProductionKeyRingRoot,
                GatewayDataPaths.GetProductionRuntimeUpdateRoot(normalizedProductionDataRoot),
                GatewayDataPaths.GetCloudProfileSelectionPath(normalizedProductionDataRoot)),
            GatewayCloudProfileId.Staging => new GatewayCloudProfileRuntime(
                profile,
                normalizedProductionDataRoot,
                normalizedProductionKeyRingRoot,
                GatewayDataPaths.GetStagingDataRoot(normalizedProductionDataRoot),
                Path.Combine(installationRoot, GatewayDataPaths.StagingKeyRingDirectoryName),
                GatewayDataPaths.GetStagingRuntimeUpdateRoot(normalizedProductionDataRoot),
                GatewayDataPaths.GetCloudProfileSelectionPath(normalizedProductionDataRoot)),
            _ => throw new ArgumentOutOfRangeException(
                nameof(profile),
                profile.Id,
                "Unknown Gateway cloud profile.")
        };
    }
}
