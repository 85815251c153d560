/*
 * Unit tests for the session authority helpers. They use fixed instants or a hand-advanced clock
 * instead of real waits. They cover the recovery throttle's success and failure delays, the
 * reconcile state's freshness, backoff, reset and capacity, the stop-actor policy, and
 * deterministic stop decision ids.
 */
using Nexus.Gateway.ServiceHost;
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.Tests.Shells;

public class SessionAuthorityHelpersTests
{
    private const string Mac = ShellsHost.NormalizedMac;
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Recovery_throttle_waits_after_success_backs_off_failures_and_restarts_for_a_new_identity()
    {
        // The arguments are the wait after success, the first failure delay, the cap and a jitter
        // source. A source returning 0 gives exact delays.
        var throttle = new SessionAuthorityRecoveryThrottle(
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(2), () => 0);
        // The colon form and the normalised form share one entry, so while the first attempt is
        // open the second is refused.
        Assert.True(throttle.TryBegin("aa:bb:cc:00:11:22", T0, "identity-1"));
        Assert.False(throttle.TryBegin(Mac, T0));
        throttle.Complete(Mac, success: true, T0);
        // After a success the next attempt waits exactly 5 s. After a success marked unchanged it
        // waits 30 s, from 5 s to 35 s.
        Assert.False(throttle.TryBegin(Mac, T0.AddSeconds(4.9)));
        Assert.True(throttle.TryBegin(Mac, T0.AddSeconds(5)));
        throttle.Complete(Mac, success: true, T0.AddSeconds(5), unchanged: true);
        Assert.False(throttle.TryBegin(Mac, T0.AddSeconds(34.9)));

        var now = T0.AddSeconds(35);
        Assert.True(throttle.TryBegin(Mac, now));
        // Consecutive failures double the delay from 10 s up to the 2-minute cap: 10, 20, 40, 80,
        // 120, 120. Each delay is checked one tick early and then exactly on time.
        foreach (var seconds in new[] { 10, 20, 40, 80, 120, 120 })
        {
            throttle.Complete(Mac, success: false, now);
            Assert.False(throttle.TryBegin(Mac, now.AddSeconds(seconds).AddTicks(-1)));
            now = now.AddSeconds(seconds);
            Assert.True(throttle.TryBegin(Mac, now));
        }

        throttle.Complete(Mac, success: false, now);
        // After a failure the same identity still has to wait, but a new identity may start at
        // once.
        Assert.False(throttle.TryBegin(Mac, now, "identity-1"));
        Assert.True(throttle.TryBegin(Mac, now, "identity-2"));

        // With a jitter source returning 1, the first failure delay becomes 12.5 s instead of 10
        // s.
        var jittered = new SessionAuthorityRecoveryThrottle(
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(2), () => 1);
        jittered.TryBegin(Mac, T0);
        jittered.Complete(Mac, success: false, T0);
        Assert.False(jittered.TryBegin(Mac, T0.AddSeconds(12.4)));
        Assert.True(jittered.TryBegin(Mac, T0.AddSeconds(12.5)));
    }

    [Fact]
    public void Reconcile_state_is_fresh_for_five_seconds_backs_off_failures_and_drops_results_from_before_a_reset()
    {
        var clock = new ManualClock();
        var state = new SessionAuthorityReconcileState(clock);
        var identity = Identity(Mac);
        // A confirmed identity is fresh and not due for 5 s. The same identity with another
        // revision counts as unseen and is due at once.
        state.Confirm(identity, state.Begin());
        Assert.True(state.IsFresh(identity));
        Assert.False(state.IsDue(identity));
        Assert.False(state.IsFresh(identity with { Revision = 2 }));
        Assert.True(state.IsDue(identity with { Revision = 2 }));
        clock.Advance(TimeSpan.FromSeconds(5));
        Assert.False(state.IsFresh(identity));
        Assert.True(state.IsDue(identity));

        // Failures back off from 12.5 s to 25 s. Each step is checked just before and then at its
        // due time.
        foreach (var (notYet, due) in new[] { (9.99, 12.5), (19.99, 25.0) })
        {
            var attempt = state.Begin();
            state.Fail(identity, attempt);
            clock.Advance(TimeSpan.FromSeconds(notYet));
            Assert.False(state.IsDue(identity));
            clock.Advance(TimeSpan.FromSeconds(due - notYet));
            Assert.True(state.IsDue(identity));
        }

        // Reset clears every entry and makes attempts begun before it stale, so confirming one of
        // them afterwards records nothing.
        var stale = state.Begin();
        state.Reset();
        Assert.Equal(0, state.Count);
        Assert.False(state.IsCurrent(stale));
        state.Confirm(identity, stale);
        Assert.False(state.IsFresh(identity));
    }

    [Fact]
    public void Reconcile_state_evicts_the_oldest_mac_at_capacity()
    {
        var clock = new ManualClock();
        var state = new SessionAuthorityReconcileState(clock);
        // Confirms one more MAC than the capacity, each a tick apart so their ages differ. The
        // first MAC is evicted and the count stays at capacity.
        for (var i = 0; i <= SessionAuthorityReconcileState.Capacity; i++)
        {
            clock.Advance(TimeSpan.FromTicks(1));
            state.Confirm(Identity($"MAC{i}"), state.Begin());
        }

        Assert.Equal(SessionAuthorityReconcileState.Capacity, state.Count);
        Assert.False(state.IsFresh(Identity("MAC0")));
        Assert.True(state.IsFresh(Identity("MAC1")));
    }

    [Theory]
    [InlineData("none", 5L, true, 5L, null)]
    [InlineData("none", null, false, 0L, "player_authentication_required")]
    [InlineData("v1", 5L, true, 5L, null)]
    [InlineData("invalid", 5L, false, 0L, "player_authority_invalid")]
    [InlineData("owner", null, true, 42L, null)]
    [InlineData("owner", 42L, true, 42L, null)]
    [InlineData("owner", 43L, false, 0L, "player_owner_mismatch")]
    [InlineData("locked", 5L, false, 0L, "player_owner_required")]
    public void Stop_actor_is_the_v2_owner_or_else_the_cached_user(
        string authority, long? cachedUserId, bool resolved, long userId, string? error)
    {
        var owner = Authorities.Delivery(Guid.NewGuid()).CompatibilityEnvelope!;
        // Rows: with no envelope or a schema 1 envelope, the cached user is used. A v2 envelope
        // rewritten to schema 1 is invalid. A v2 owner wins, and a differing cached user is a
        // mismatch. A locked envelope with no owner fails even when a user is cached.
        SessionAuthorityEnvelope? envelope = authority switch
        {
            "v1" => new SessionAuthorityEnvelope { SchemaVersion = 1, SessionState = "Active" },
            "invalid" => Change(owner, e => e.SchemaVersion = 1),
            "owner" => owner,
            "locked" => Change(owner, e =>
            {
                (e.OwnerUserId, e.OwnerEpoch, e.AuthSessionId, e.SessionId) = (null, null, null, null);
                (e.AccessState, e.BillingMode, e.TransitionReason) = ("Locked", "None", "ReconnectRepair");
            }),
            _ => null,
        };

        Assert.Equal(resolved, SessionStopActorPolicy.TryResolve(
            envelope is null ? null : new SessionAuthorityLkgEntry(envelope), cachedUserId, out var actual, out var code));
        Assert.Equal((userId, error), (actual, code));
    }

    [Fact]
    public void Stop_decision_id_is_stable_for_the_same_stop_and_differs_for_another()
    {
        var epoch = Guid.Parse("8b7c1f0e-4a52-4d3a-9f41-2f3b5c6d7e80");
        // The id is deterministic. Spaces around the auth session id do not change it, and the
        // last argument gives the same id for 0 and 5 but not for 3. A null session changes it.
        var id = SessionStopIntentIdentity.CreateDecisionId(12, 42, 900, epoch, 3, " auth-1 ", 0);
        Assert.Equal(Guid.Parse("49ef14f6-5cd5-4b09-bb0e-9464e5c76868"), id);
        Assert.Equal(id, SessionStopIntentIdentity.CreateDecisionId(12, 42, 900, epoch, 3, "auth-1", 5));
        Assert.NotEqual(id, SessionStopIntentIdentity.CreateDecisionId(12, 42, 900, epoch, 3, "auth-1", 3));
        Assert.NotEqual(id, SessionStopIntentIdentity.CreateDecisionId(12, 42, null, epoch, 3, "auth-1", 0));
    }

    private static SessionAuthorityReconcileState.Identity Identity(string mac)
        => new(mac, ShellsHost.ClubId, ShellsHost.WorkstationId, "token", Guid.Empty, Guid.Empty, 1, "hash");

    /// <summary>
    /// Mutates the envelope in place and returns it, so the change can be used inside the switch
    /// expression.
    /// </summary>
    private static SessionAuthorityEnvelope Change(SessionAuthorityEnvelope envelope, Action<SessionAuthorityEnvelope> change)
    {
        change(envelope);
        return envelope;
    }

    /// <summary>
    /// The timestamp frequency is ticks per second, so timestamps count TimeSpan ticks. Time moves
    /// only when Advance is called.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        private long _ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => _ticks;
        public void Advance(TimeSpan by) => _ticks += by.Ticks;
    }
}
