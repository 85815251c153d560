/*
 * Declares the contracts a runtime update worker uses. The cloud client fetches the update plan, a
 * release by version and a runtime manifest by version and channel. It also sends acknowledgements
 * and resolves a package URL to a source. The downloader writes a package to a destination, given
 * a bearer token and the expected size and SHA-256.
 */
namespace Nexus.Gateway.ServiceHost;

internal interface IGatewayRuntimeUpdateCloudClient
{
    bool IsConfigured { get; }
    int ClubId { get; }

    /// <summary>
    /// The plan, release and manifest calls return nullable values, so callers must handle null.
    /// </summary>
    Task<GatewayUpdatePlanDto?> GetPlanAsync(CancellationToken cancellationToken);

    Task<GatewayUpdateReleaseDto?> GetReleaseAsync(
        string version,
        CancellationToken cancellationToken);

    Task<byte[]?> GetRuntimeManifestAsync(
        string version,
        GatewayUpdateChannel channel,
        CancellationToken cancellationToken);

    Task AckAsync(
        GatewayUpdateAckRequest request,
        CancellationToken cancellationToken);

    GatewayRuntimePackageSource ResolvePackageSource(string packageUrl);
}

internal interface IGatewayRuntimePackageDownloader
{
    Task<PackageDownloadResult> DownloadAsync(
        Uri downloadUri,
        string destination,
        string bearerToken,
        long expectedSize,
        string expectedSha256,
        CancellationToken cancellationToken);
}

internal enum GatewayRuntimeUpdateWorkerPhase
{
    Prepared,
    Submitting,
    Accepted
}

public enum GatewayUpdateChannel
{
    Stable,
    Beta,
    Canary
}

public enum GatewayUpdateExecutionStage
{
    Unknown,
    Claimed,
    Downloading,
    Verifying,
    Applying,
    HealthChecking,
    Completed,
    RollingBack,
    Failed
}
