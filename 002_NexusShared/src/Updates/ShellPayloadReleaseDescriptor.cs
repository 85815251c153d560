/*
 * Holds the MessagePack key numbers shared by the shell payload pointer and override types, and an
 * immutable descriptor of one published shell payload release with its versions, required API
 * levels and SHA-256 hashes.
 */
namespace Nexus.Shared.Updates
{
    /// <summary>
    /// MessagePack keys shared by ShellPayloadPointer and ShellPayloadOverride.
    /// </summary>
    public static class ShellPayloadPointerCompatibility
    {
        /// <summary>
        /// Keys 0 through 14 are fixed wire positions; renumbering one changes which field earlier
        /// payloads decode into, so new fields need new numbers.
        /// </summary>
        public const int SchemaVersionKey = 0;
        public const int GenerationKey = 1;
        public const int OperationIdKey = 2;
        public const int MutationSourceKey = 3;
        public const int ReleaseIdKey = 4;
        public const int VersionKey = 5;
        public const int PathKey = 6;
        public const int RequiredRuntimeHostApiKey = 7;
        public const int UpdatedAtUtcKey = 8;
        public const int PreviousReleaseIdKey = 9;
        public const int PreviousVersionKey = 10;
        public const int PreviousPathKey = 11;
        public const int IdentityKey = 12;
        public const int WorkstationIdKey = 13;
        public const int ModeKey = 14;
    }

    /// <summary>
    /// Init-only properties make a descriptor unchangeable after it is built, and as a record it
    /// compares by value: two descriptors with equal fields are equal.
    /// </summary>
    public sealed record ShellPayloadReleaseDescriptor
    {
        public int SchemaVersion { get; init; }
        public string ReleaseId { get; init; } = string.Empty;
        public string OperationId { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public string Path { get; init; } = string.Empty;
        public string ShellVersion { get; init; } = string.Empty;
        public string GuardianVersion { get; init; } = string.Empty;
        public int RequiredRuntimeHostApi { get; init; }
        public int GuardianReadinessApi { get; init; }
        public int AccessClientApi { get; init; }
        /// <summary>
        /// The three hashes are plain strings, empty by default; nothing in this record checks
        /// their format.
        /// </summary>
        public string PackageSha256 { get; init; } = string.Empty;
        public string InstallManifestSha256 { get; init; } = string.Empty;
        public string IntegrityManifestSha256 { get; init; } = string.Empty;
        public DateTime PublishedAtUtc { get; init; }
    }
}
