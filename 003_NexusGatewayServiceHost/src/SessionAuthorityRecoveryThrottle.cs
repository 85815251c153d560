/*
 * Gates recovery attempts per device key. A caller runs a recovery only when TryBegin returns
 * true, then must call Complete with the outcome. Each normalized MAC maps to a lazily created
 * state with its own lock, holding an in-flight flag, the next allowed time, the last authority
 * identity and a failure count. Success schedules a fixed cooldown. Failure schedules a doubling
 * delay capped at the maximum, with optional upward jitter.
 */
using System.Collections.Concurrent;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Throttles session authority recovery attempts per source MAC address.
/// </summary>
public sealed class SessionAuthorityRecoveryThrottle
{
    private static readonly TimeSpan DefaultSuccessCooldown = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DefaultFailureCooldown = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DefaultFailureMaxCooldown = TimeSpan.FromMinutes(2);
    private readonly TimeSpan _successCooldown;
    private readonly TimeSpan _failureCooldown;
    private readonly TimeSpan _failureMaxCooldown;
    private readonly Func<double>? _jitterSource;
    private readonly ConcurrentDictionary<string, RecoveryState> _states = new(StringComparer.OrdinalIgnoreCase);

    public SessionAuthorityRecoveryThrottle()
        : this(DefaultSuccessCooldown, DefaultFailureCooldown, DefaultFailureMaxCooldown, () => Random.Shared.NextDouble())
    {
    }

    /// <summary>
    /// Passes no jitter source and uses the failure cooldown as the maximum, so every failure waits
    /// exactly failureCooldown.
    /// </summary>
    internal SessionAuthorityRecoveryThrottle(TimeSpan successCooldown, TimeSpan failureCooldown)
        : this(successCooldown, failureCooldown, failureCooldown, null)
    {
    }

    internal SessionAuthorityRecoveryThrottle(
        TimeSpan successCooldown,
        TimeSpan failureCooldown,
        TimeSpan failureMaxCooldown,
        Func<double>? jitterSource)
    {
        _successCooldown = successCooldown;
        _failureCooldown = failureCooldown;
        // Raises the maximum to at least the base cooldown, so the cap can never shorten the first
        // failure delay.
        _failureMaxCooldown = failureMaxCooldown < failureCooldown ? failureCooldown : failureMaxCooldown;
        _jitterSource = jitterSource;
    }

    public bool TryBegin(string mac, DateTime utcNow, string? authorityIdentity = null)
    {
        var key = NormalizeMac(mac);

        if (string.IsNullOrWhiteSpace(key))
            return false;

        var state = _states.GetOrAdd(key, _ => new RecoveryState());

        lock (state.Sync)
        {
            // Allows only one attempt per key at a time; later callers are refused until Complete
            // clears the flag.
            if (state.InFlight)
                return false;

            // A non-null identity that differs from the stored one clears the wait, so recovery
            // against a new authority can start at once. A null identity leaves the stored one
            // untouched.
            if (authorityIdentity is not null &&
                !string.Equals(authorityIdentity, state.AuthorityIdentity, StringComparison.Ordinal))
            {
                state.AuthorityIdentity = authorityIdentity;
                state.NextAttemptAtUtc = DateTime.MinValue;
            }

            if (utcNow < state.NextAttemptAtUtc)
                return false;

            state.InFlight = true;
            return true;
        }
    }

    public void Complete(string mac, bool success, DateTime utcNow, bool unchanged = false)
    {
        var key = NormalizeMac(mac);

        // Ignores Complete for a key that TryBegin never created.
        if (string.IsNullOrWhiteSpace(key) || !_states.TryGetValue(key, out var state))
            return;

        lock (state.Sync)
        {
            state.InFlight = false;
            if (success)
            {
                state.ConsecutiveFailures = 0;
                // An unchanged result waits a fixed 30 seconds instead of the configured success
                // cooldown.
                state.NextAttemptAtUtc = utcNow + (unchanged ? TimeSpan.FromSeconds(30) : _successCooldown);
            }
            else
            {
                // Capping the count at 16 keeps it bounded, and the delay exponent clamps at 10
                // anyway.
                state.ConsecutiveFailures = Math.Min(state.ConsecutiveFailures + 1, 16);
                state.NextAttemptAtUtc = utcNow + CalculateFailureDelay(state.ConsecutiveFailures);
            }
        }
    }

    private TimeSpan CalculateFailureDelay(int consecutiveFailures)
    {
        // With the defaults, failures 1 to 4 wait 10, 20, 40 and 80 seconds. The fifth computes
        // 160 seconds and is capped at 120. The overflow check stops the tick product from
        // wrapping.
        var exponent = Math.Clamp(consecutiveFailures - 1, 0, 10);
        var multiplier = 1L << exponent;
        var baseTicks = Math.Min(
            _failureCooldown.Ticks > long.MaxValue / multiplier
                ? long.MaxValue
                : _failureCooldown.Ticks * multiplier,
            _failureMaxCooldown.Ticks);

        // Skips jitter once the cap is reached.
        if (_jitterSource is null || baseTicks >= _failureMaxCooldown.Ticks)
            return TimeSpan.FromTicks(baseTicks);

        // Adds up to 25% extra. For example, 40 seconds with a draw of 0.5 becomes 45 seconds,
        // still capped at the maximum.
        var jitterFraction = Math.Clamp(_jitterSource(), 0, 1) * 0.25;
        var jitterTicks = (long)(baseTicks * jitterFraction);
        return TimeSpan.FromTicks(Math.Min(baseTicks + jitterTicks, _failureMaxCooldown.Ticks));
    }

    private static string NormalizeMac(string mac)
    {
        // Drops separators, so "aa:bb-cc" and "AABBCC" share state. Null or punctuation-only input
        // yields empty, which TryBegin refuses.
        var canonical = new string((mac ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        return string.IsNullOrWhiteSpace(canonical) ? string.Empty : canonical.ToUpperInvariant();
    }

    private sealed class RecoveryState
    {
        public object Sync { get; } = new();
        public bool InFlight { get; set; }
        public DateTime NextAttemptAtUtc { get; set; } = DateTime.MinValue;
        public string? AuthorityIdentity { get; set; }
        public int ConsecutiveFailures { get; set; }
    }
}
