/*
 * Plain data shapes passed between the gateway and the shell: booking status, avatar choices, and
 * a snapshot of shell payload routing with its installed releases and per-workstation overrides.
 * Several of the classes declare no members.
 */
namespace Nexus.Shared.DTOs;

public sealed class TariffDto
{
}

public sealed class ShellBookingStatusDto
{
    public DateTime? BookingStartsAtUtc { get; set; }
    public DateTime? BookingEndsAtUtc { get; set; }
    /// <summary>
    /// Unlike the booking times this is not nullable, so with no booking it reads 0 unless a value
    /// is set.
    /// </summary>
    public int BookingMinutesUntil { get; set; }
    public bool Maintenance { get; set; }
}

public sealed class ShellAvatarOptionDto
{
    public string Id { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
}

public sealed class TariffPriceWarningPayload
{
}

public sealed class SessionAuthorityBatchReconcileResponse
{
}

public sealed class ShellStopSessionResponse
{
}

public sealed class ShellRoutingSnapshotDto
{
    public DateTime ObservedAtUtc { get; set; }
    public string State { get; set; } = string.Empty;
    public string? FailureReason { get; set; }
    /// <summary>
    /// Generation and release fields are nullable, so a snapshot can report a state and failure
    /// reason with no current pointer at all.
    /// </summary>
    public long? CurrentGeneration { get; set; }
    public string? CurrentMutationSource { get; set; }
    public string? CurrentOperationId { get; set; }
    public DateTime? CurrentUpdatedAtUtc { get; set; }
    public string? CurrentReleaseId { get; set; }
    public string? CurrentVersion { get; set; }
    public string? PreviousReleaseId { get; set; }
    public string? PreviousVersion { get; set; }
    public long? BackupGeneration { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so a snapshot with no releases or overrides still
    /// gives callers a list to iterate.
    /// </summary>
    public List<ShellRoutingInstalledReleaseDto> InstalledReleases { get; set; } = new();
    public List<ShellRoutingOverrideDto> Overrides { get; set; } = new();
}

public sealed class ShellRoutingInstalledReleaseDto
{
    public string ReleaseId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? FailureReason { get; set; }
    public int RequiredRuntimeHostApi { get; set; }
    public int GuardianReadinessApi { get; set; }
    public int AccessClientApi { get; set; }
    public DateTime PublishedAtUtc { get; set; }
}

public sealed class ShellRoutingOverrideDto
{
    /// <summary>
    /// An override is identified by MAC address; the workstation id may be unknown.
    /// </summary>
    public string MacAddress { get; set; } = string.Empty;
    public int? WorkstationId { get; set; }
    public string? Mode { get; set; }
    /// <summary>
    /// Unlike the snapshot's CurrentGeneration, an override always carries a generation, which is 0
    /// unless set.
    /// </summary>
    public long Generation { get; set; }
    public string? MutationSource { get; set; }
    public string? OperationId { get; set; }
    public string? ReleaseId { get; set; }
    public string? Version { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
