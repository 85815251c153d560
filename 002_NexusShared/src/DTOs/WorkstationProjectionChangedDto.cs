/*
 * Describes a club-level change event that carries a list of per-workstation state entries and a
 * RefreshInventory flag. By default each new event gets its own id and the current contract
 * version.
 */
namespace Nexus.Shared.DTOs
{
    public sealed class WorkstationProjectionChangedDto
    {
        public const int CurrentContractVersion = 1;

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens. A deserialized event keeps this
        /// freshly generated id when the payload has no EventId.
        /// </summary>
        public string EventId { get; set; } = Guid.NewGuid().ToString("N");

        public int ContractVersion { get; set; } = CurrentContractVersion;

        public int ClubId { get; set; }

        public DateTime OccurredAtUtc { get; set; }

        public string Reason { get; set; } = "workstation_changed";

        /// <summary>
        /// Defaults to an empty array, so a newly built event can be enumerated without a null
        /// check.
        /// </summary>
        public IReadOnlyList<WorkstationProjectionPatchDto> Workstations { get; set; }
            = Array.Empty<WorkstationProjectionPatchDto>();

        public bool RefreshInventory { get; set; }
    }

    public sealed class WorkstationProjectionPatchDto
    {
        public int WorkstationId { get; set; }

        public int? ZoneId { get; set; }

        public string? Status { get; set; }

        public string? PresenceStatus { get; set; }

        public DateTime? LastSeenAtUtc { get; set; }

        public DateTime? LastShellHeartbeatUtc { get; set; }

        public string? PowerState { get; set; }

        public string? ShellStatus { get; set; }

        public string? SessionRuntimeState { get; set; }

        public bool? Maintenance { get; set; }

        public bool? BookingActive { get; set; }

        public bool? HighAccess { get; set; }

        public bool? Locked { get; set; }

        public bool HasAuthenticationSnapshot { get; set; }

        public long? AuthUserId { get; set; }

        public string? AuthUserName { get; set; }

        public string? AuthState { get; set; }

        public DateTime? AuthAtUtc { get; set; }
    }
}
