/*
 * Reports a change to one workstation's booking: optional start and end times, a minutes-until
 * count, an optional maintenance flag, and a reason that defaults to "changed".
 */
namespace Nexus.Shared.DTOs
{
    public sealed class WorkstationBookingChangedDto
    {
        public int WorkstationId { get; set; }

        public DateTime? BookingStartsAtUtc { get; set; }

        public DateTime? BookingEndsAtUtc { get; set; }

        public int BookingMinutesUntil { get; set; }

        public bool? Maintenance { get; set; }

        public DateTime ChangedAtUtc { get; set; }

        public string Reason { get; set; } = "changed";
    }
}
