/*
 * Data records for the shell payload pointer: a state view that picks between a primary and a
 * backup pointer, and three MessagePack records for the pointer, a per-identity override and a
 * lineage marker. The pointer and override records take their integer keys from
 * ShellPayloadPointerCompatibility constants, so a field present in both uses the same key in
 * each. The state record only holds results; it does no reading or writing itself.
 */
using System;
using MessagePack;

namespace Nexus.Shared.Updates
{
    /// <summary>
    /// Holds the outcome of loading both pointer copies. A null pointer has a matching failure
    /// reason string, which defaults to empty.
    /// </summary>
    public sealed record ShellPayloadPointerState
    {
        public ShellPayloadPointer? PrimaryPointer { get; init; }

        public string PrimaryFailureReason { get; init; } = string.Empty;

        public ShellPayloadPointer? BackupPointer { get; init; }

        public string BackupFailureReason { get; init; } = string.Empty;

        public bool LineageInitialized { get; init; }

        /// <summary>
        /// The primary always wins when it is present; the backup is used only when the primary is
        /// null, and the result is null when both are missing.
        /// </summary>
        public ShellPayloadPointer? EffectivePointer => PrimaryPointer ?? BackupPointer;

        public ShellPayloadPointerSource EffectiveSource => PrimaryPointer is not null
            ? ShellPayloadPointerSource.Primary
            : BackupPointer is not null
                ? ShellPayloadPointerSource.Backup
                : ShellPayloadPointerSource.None;

        /// <summary>
        /// True only when the effective pointer came from the backup, which matches EffectiveSource
        /// being Backup.
        /// </summary>
        public bool IsDegradedToBackup => PrimaryPointer is null && BackupPointer is not null;

        /// <summary>
        /// Every condition must hold, and both reasons must equal "pointer_missing" exactly under
        /// ordinal comparison. A state built without setting any reason keeps empty strings and is
        /// not uninitialized. A missing pair with lineage already initialized also does not count.
        /// </summary>
        public bool IsUninitialized => PrimaryPointer is null &&
            BackupPointer is null &&
            !LineageInitialized &&
            string.Equals(PrimaryFailureReason, "pointer_missing", StringComparison.Ordinal) &&
            string.Equals(BackupFailureReason, "pointer_missing", StringComparison.Ordinal);
    }

    /// <summary>
    /// Unlike the other records, this one uses literal keys 0 to 5. Renumbering them would stop
    /// earlier serialized markers from reading back into the same properties.
    /// </summary>
    [MessagePackObject]
    internal sealed record ShellPayloadPointerLineageMarker
    {
        [Key(0)]
        public int SchemaVersion { get; init; } = 1;

        [Key(1)]
        public string Kind { get; init; } = "shell-default-pointer-lineage";

        [Key(2)]
        public string? OperationId { get; init; }

        [Key(3)]
        public long FirstObservedGeneration { get; init; }

        [Key(4)]
        public string? FirstObservedReleaseId { get; init; }

        [Key(5)]
        public DateTime InitializedAtUtc { get; init; }
    }

    /// <summary>
    /// The Previous fields carry the release, version and path this pointer replaced, and
    /// Generation orders successive writes.
    /// </summary>
    [MessagePackObject]
    public sealed record ShellPayloadPointer
    {
        [Key(ShellPayloadPointerCompatibility.SchemaVersionKey)]
        public int SchemaVersion { get; init; } = 1;

        [Key(ShellPayloadPointerCompatibility.GenerationKey)]
        public long Generation { get; init; }

        [Key(ShellPayloadPointerCompatibility.OperationIdKey)]
        public string? OperationId { get; init; }

        [Key(ShellPayloadPointerCompatibility.MutationSourceKey)]
        public string? MutationSource { get; init; }

        [Key(ShellPayloadPointerCompatibility.ReleaseIdKey)]
        public string? ReleaseId { get; init; }

        [Key(ShellPayloadPointerCompatibility.VersionKey)]
        public string? Version { get; init; } = string.Empty;

        [Key(ShellPayloadPointerCompatibility.PathKey)]
        public string? Path { get; init; } = string.Empty;

        [Key(ShellPayloadPointerCompatibility.RequiredRuntimeHostApiKey)]
        public int RequiredRuntimeHostApi { get; init; }

        [Key(ShellPayloadPointerCompatibility.UpdatedAtUtcKey)]
        public DateTime UpdatedAtUtc { get; init; }

        [Key(ShellPayloadPointerCompatibility.PreviousReleaseIdKey)]
        public string? PreviousReleaseId { get; init; }

        [Key(ShellPayloadPointerCompatibility.PreviousVersionKey)]
        public string? PreviousVersion { get; init; }

        [Key(ShellPayloadPointerCompatibility.PreviousPathKey)]
        public string? PreviousPath { get; init; }
    }

    /// <summary>
    /// Shares its release fields and their keys with ShellPayloadPointer and adds Identity,
    /// WorkstationId and Mode. WorkstationId is nullable, so an override can leave it unset.
    /// </summary>
    [MessagePackObject]
    public sealed record ShellPayloadOverride
    {
        [Key(ShellPayloadPointerCompatibility.SchemaVersionKey)]
        public int SchemaVersion { get; init; } = 1;

        [Key(ShellPayloadPointerCompatibility.GenerationKey)]
        public long Generation { get; init; }

        [Key(ShellPayloadPointerCompatibility.IdentityKey)]
        public string? Identity { get; init; } = string.Empty;

        [Key(ShellPayloadPointerCompatibility.WorkstationIdKey)]
        public int? WorkstationId { get; init; }

        /// <summary>
        /// "inherit" is the value used when no mode is given at construction.
        /// </summary>
        [Key(ShellPayloadPointerCompatibility.ModeKey)]
        public string? Mode { get; init; } = "inherit";

        [Key(ShellPayloadPointerCompatibility.OperationIdKey)]
        public string? OperationId { get; init; } = string.Empty;

        [Key(ShellPayloadPointerCompatibility.MutationSourceKey)]
        public string? MutationSource { get; init; }

        [Key(ShellPayloadPointerCompatibility.ReleaseIdKey)]
        public string? ReleaseId { get; init; }

        [Key(ShellPayloadPointerCompatibility.VersionKey)]
        public string? Version { get; init; }

        [Key(ShellPayloadPointerCompatibility.PathKey)]
        public string? Path { get; init; }

        [Key(ShellPayloadPointerCompatibility.RequiredRuntimeHostApiKey)]
        public int RequiredRuntimeHostApi { get; init; }

        [Key(ShellPayloadPointerCompatibility.UpdatedAtUtcKey)]
        public DateTime UpdatedAtUtc { get; init; }

        [Key(ShellPayloadPointerCompatibility.PreviousReleaseIdKey)]
        public string? PreviousReleaseId { get; init; }

        [Key(ShellPayloadPointerCompatibility.PreviousVersionKey)]
        public string? PreviousVersion { get; init; }

        [Key(ShellPayloadPointerCompatibility.PreviousPathKey)]
        public string? PreviousPath { get; init; }
    }
}
