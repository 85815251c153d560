/*
 * Options for the periodic tariff availability refresh, bound from the configuration section named
 * below, with range limits for validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Nexus.Shared.Settings;

public sealed class TariffAvailabilityRefreshSettings
{
    public const string SectionName = "TariffAvailabilityRefresh";

    public bool Enabled { get; set; } = true;

    [Range(5, 60)]
    public int PollIntervalSeconds { get; set; } = 10;

    [Range(15, 600)]
    public int ScheduleReloadSeconds { get; set; } = 60;

    /// <summary>
    /// The minimum of 61 keeps the grace period above one minute.
    /// </summary>
    [Range(61, 180)]
    public int GatewayCacheGraceSeconds { get; set; } = 65;

    [Range(0, 60)]
    public int ClubJitterSeconds { get; set; } = 10;

    [Range(1, 60)]
    public int CatchUpMinutes { get; set; } = 15;

    [Range(1, 500)]
    public int CommandBatchSize { get; set; } = 50;

    [Range(0, 5000)]
    public int CommandBatchDelayMilliseconds { get; set; } = 200;

    /// <summary>
    /// Caps the number of club refreshes handled in a single poll tick.
    /// </summary>
    [Range(1, 500)]
    public int MaxClubRefreshesPerTick { get; set; } = 50;

    [Range(1, 20)]
    public int MaxDispatchAttempts { get; set; } = 6;

    public bool EnableLeaderLock { get; set; } = true;

    /// <summary>
    /// The range requires a positive key, so the default of 540003 is valid.
    /// </summary>
    [Range(1, long.MaxValue)]
    public long LeaderLockKey { get; set; } = 540003L;
}
