/*
 * Immutable record contracts describing a gateway runtime release: the full release manifest, the
 * evidence recorded with an accepted candidate manifest, a pointer to the current and an optional
 * previous release identity, and a health observation of a release's running process. The
 * manifest's ToIdentity reduces it to the identity type the pointer stores. Every property is
 * init-only, and all except Previous are required, so each initializer must set them.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nexus.Gateway.Core.RuntimeHost;

public sealed record GatewayRuntimeReleaseManifest
{
   public const string ManagedAppIdentifier = "gateway";

   public required int SchemaVersion { get; init; }
   public required Guid ReleaseId { get; init; }
   public required string App { get; init; }
   public required string Version { get; init; }
   public required string DirectoryName { get; init; }
   public required GatewayRuntimeReleaseChannel Channel { get; init; }
   public required long PackageSize { get; init; }
   public required string PackageSha256 { get; init; }
   public required string PayloadManifestSha256 { get; init; }
   public required DateTimeOffset CreatedAtUtc { get; init; }
   public required DateTimeOffset ExpiresAtUtc { get; init; }
   public required string MinGatewayVersion { get; init; }
   public required int MinRuntimeHostApi { get; init; }
   public required int MinLocalDbSchemaVersion { get; init; }
   public required int ProducedLocalDbSchemaVersion { get; init; }
   public required string EntryPoint { get; init; }
   /// <summary>
   /// Record equality compares this list by reference, so two manifests with equal file entries in
   /// different list instances are not equal.
   /// </summary>
   public required IReadOnlyList<GatewayRuntimeReleaseFile> Files { get; init; }

   /// <summary>
   /// Copies nine fields into a new identity; App, Channel, Files, package size, timestamps,
   /// MinGatewayVersion and SchemaVersion are dropped, so a pointer built from identities cannot
   /// recover them.
   /// </summary>
   public GatewayRuntimeReleaseIdentity ToIdentity()
   {
      return new GatewayRuntimeReleaseIdentity
      {
         ReleaseId = ReleaseId,
         Version = Version,
         DirectoryName = DirectoryName,
         PackageSha256 = PackageSha256,
         PayloadManifestSha256 = PayloadManifestSha256,
         MinRuntimeHostApi = MinRuntimeHostApi,
         MinLocalDbSchemaVersion = MinLocalDbSchemaVersion,
         ProducedLocalDbSchemaVersion = ProducedLocalDbSchemaVersion,
         EntryPoint = EntryPoint,
      };
   }
}

public sealed record GatewayRuntimeCandidateEvidence
{
   public required int SchemaVersion { get; init; }
   public required Guid PlanId { get; init; }
   public required Guid TransactionId { get; init; }
   public required string SourceManifestSha256 { get; init; }
   public required DateTimeOffset AcceptedAtUtc { get; init; }
   /// <summary>
   /// Equality of this record includes the nested manifest, and through it the reference comparison
   /// of its Files list.
   /// </summary>
   public required GatewayRuntimeReleaseManifest Manifest { get; init; }
}

public sealed record GatewayRuntimePointer
{
   public required int SchemaVersion { get; init; }
   public required long Generation { get; init; }
   public required Guid OperationId { get; init; }
   public required GatewayRuntimeReleaseIdentity Current { get; init; }
   /// <summary>
   /// The only optional member in these records, so readers of a pointer must handle null here.
   /// </summary>
   public GatewayRuntimeReleaseIdentity? Previous { get; init; }
   public required DateTimeOffset UpdatedAtUtc { get; init; }
}

public sealed record GatewayRuntimeHealthEvidence
{
   public required Guid ReleaseId { get; init; }
   public required int ProcessId { get; init; }
   public required DateTimeOffset ProcessStartedAtUtc { get; init; }
   public required bool ProcessLive { get; init; }
   public required bool ControlReady { get; init; }
   public required bool UpdateReady { get; init; }
   public required Guid DatabaseInstanceId { get; init; }
   public required int DatabaseSchemaVersion { get; init; }
   public required DateTimeOffset ObservedAtUtc { get; init; }
}
