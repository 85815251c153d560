#nullable enable

using System;

namespace Nexus.Shared.DTOs;

/// <summary>
/// Bitmask of notification kinds an operator subscribes to. The bit positions are the
/// contract: stored subscriptions keep the raw integer, so reordering or renumbering
/// would corrupt them.
/// </summary>
[Flags]
public enum TelegramEventKinds : int
{
    /// <summary>
    /// Zero means no kinds. Kinds combine by OR: Shift | Deposit is 5, all thirteen kinds together
    /// are 8191, and a new kind takes bit 13.
    /// </summary>
    None = 0,

    /// <summary>Shift open/close (the digest).</summary>
    Shift = 1 << 0,

    /// <summary>Shell locked / unlocked, login suspended / reactivated.</summary>
    ShellState = 1 << 1,

    /// <summary>Cashier deposit awaiting confirmation.</summary>
    Deposit = 1 << 2,

    /// <summary>Player bonus awaiting confirmation.</summary>
    Bonus = 1 << 3,

    /// <summary>Refund request awaiting confirmation (physical cash-out only).</summary>
    Refund = 1 << 4,

    /// <summary>New order awaiting confirmation.</summary>
    Orders = 1 << 5,

    /// <summary>Hardware down / out of service / login unavailable / Hand or USB cable missing / reception lost.</summary>
    Hardware = 1 << 6,

    /// <summary>Cashbox inventory threshold crossed.</summary>
    Products = 1 << 7,

    /// <summary>Repeated staff-authentication lockout.</summary>
    StaffAuth = 1 << 8,

    /// <summary>New first-party 5-star ratings today.</summary>
    Reviews = 1 << 9,

    /// <summary>Achievements unlocked today.</summary>
    Achievements = 1 << 10,

    /// <summary>Promocodes generated today.</summary>
    Promocodes = 1 << 11,

    /// <summary>Tariffs sold today.</summary>
    Tariffs = 1 << 12,
}
