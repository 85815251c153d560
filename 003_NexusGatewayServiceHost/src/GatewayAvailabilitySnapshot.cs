/*
 * Holds a station's latest booking and repair records, with a revision and last-event time, and
 * converts them to a shell booking status once both are known.
 */
using System;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

public sealed record GatewayAvailabilitySnapshot(
    GatewayBookingRecord? Booking,
    GatewayStationAvailabilityRecord? Repair,
    long Revision,
    DateTime? LastEventAtUtc)
{
    /// <summary>
    /// Resource snapshots are populated independently. Never expose a synthetic
    /// available state for a resource until its first freshness event arrives.
    /// </summary>
    public bool IsComplete => Booking is not null && Repair is not null;

    /// <summary>
    /// Fresh only when both records exist and each update time is not in the future and is younger
    /// than ttl, so a zero ttl is never fresh.
    /// </summary>
    public bool IsFresh(DateTime nowUtc, TimeSpan ttl) =>
        Booking is not null && Repair is not null &&
        nowUtc >= Booking.UpdatedAtUtc &&
        nowUtc - Booking.UpdatedAtUtc < ttl &&
        nowUtc >= Repair.UpdatedAtUtc &&
        nowUtc - Repair.UpdatedAtUtc < ttl;

    public ShellBookingStatusDto ToDto(DateTime nowUtc)
    {
        if (!IsComplete)
            throw new InvalidOperationException("Station availability is not fully known.");

        // Minutes until start round up and floor at zero: a start 90 seconds ahead gives 2, and a
        // past start gives 0.
        return new ShellBookingStatusDto
        {
            BookingStartsAtUtc = Booking?.StartsAtUtc,
            BookingEndsAtUtc = Booking?.EndsAtUtc,
            BookingMinutesUntil = (int)Math.Clamp(
                Math.Ceiling((Booking?.StartsAtUtc ?? nowUtc).Subtract(nowUtc).TotalMinutes),
                0,
                int.MaxValue),
            Maintenance = Repair!.Maintenance,
        };
    }
}
