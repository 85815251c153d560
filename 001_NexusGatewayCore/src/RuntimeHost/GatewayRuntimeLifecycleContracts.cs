namespace Nexus.Gateway.Core.RuntimeHost;

/// <summary>
/// Strict JSON contract failure for the persistent runtime-host protocol.
/// </summary>
public sealed class GatewayRuntimeContractException : Exception {
    /// <summary>Initializes the exception with a diagnostic message.</summary>
    public GatewayRuntimeContractException(string message) : base(message) { }
}

/// <summary>Submits a durable runtime-host candidate package for elevated validation.</summary>
public sealed record GatewayRuntimeSubmitCandidateRequest {
    /// <summary>Runtime contract schema version.</summary>
    public required int SchemaVersion { get; init; }
    /// <summary>Control-API-generated plan identifier.</summary>
    public required Guid PlanId { get; init; }
    /// <summary>Server-owned immutable candidate package path.</summary>
    public required string PackagePath { get; init; }
    /// <summary>Server-owned candidate manifest path.</summary>
    public required string ManifestPath { get; init; }
    /// <summary>Runtime-computed candidate manifest SHA-256.</summary>
    public required string ManifestSha256 { get; init; }
}

/// <summary>Requests durable status for one runtime plan.</summary>
public sealed record GatewayRuntimePlanResultRequest {
    /// <summary>Runtime contract schema version.</summary>
    public required int SchemaVersion { get; init; }
    /// <summary>Control-API-generated plan identifier.</summary>
    public required Guid PlanId { get; init; }
}

/// <summary>Acknowledges a committed runtime-host result.</summary>
public sealed record GatewayRuntimeAckResultRequest {
    /// <summary>Runtime contract schema version.</summary>
    public required int SchemaVersion { get; init; }
    /// <summary>Control-API-generated plan identifier.</summary>
    public required Guid PlanId { get; init; }
    /// <summary>Committed runtime-host transaction identifier.</summary>
    public required Guid TransactionId { get; init; }
}

/// <summary>Release identity returned by runtime validation and inventory.</summary>
public sealed record GatewayRuntimeReleaseIdentity {
    /// <summary>Release identifier from the trusted manifest.</summary>
    public required Guid ReleaseId { get; init; }
    /// <summary>Semantic release version.</summary>
    public required string Version { get; init; }
    /// <summary>Immutable release directory name.</summary>
    public required string DirectoryName { get; init; }
    /// <summary>Complete-package SHA-256.</summary>
    public required string PackageSha256 { get; init; }
    /// <summary>Canonical payload-manifest SHA-256.</summary>
    public required string PayloadManifestSha256 { get; init; }
    /// <summary>Minimum compatible runtime-host API version.</summary>
    public required int MinRuntimeHostApi { get; init; }
    /// <summary>Minimum supported local-database schema version.</summary>
    public required int MinLocalDbSchemaVersion { get; init; }
    /// <summary>Local-database schema version produced by the release.</summary>
    public required int ProducedLocalDbSchemaVersion { get; init; }
    /// <summary>Service entry point assembly or executable name.</summary>
    public required string EntryPoint { get; init; }
}

/// <summary>File entry in the authenticated runtime-host inventory.</summary>
public sealed record GatewayRuntimeReleaseFile {
    /// <summary>Normalized relative path using slash separators.</summary>
    public required string Path { get; init; }
    /// <summary>Exact manifest-declared length in bytes.</summary>
    public required long Size { get; init; }
    /// <summary>Lowercase SHA-256 bytes of the file.</summary>
    public required string Sha256 { get; init; }
}
