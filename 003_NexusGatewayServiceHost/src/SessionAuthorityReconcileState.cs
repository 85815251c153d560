/*
 * Keeps, per MAC address, the result of the last backend check of a session authority envelope, so
 * an identical input is skipped while fresh and a failed one is retried only after a growing
 * delay. Callers take an Attempt from Begin before the round-trip and pass it to Confirm or Fail
 * afterwards. Reset bumps the generation and clears all entries, so results from attempts begun
 * earlier are dropped. One lock guards all state.
 */
using System.Collections.Concurrent;

namespace Nexus.Gateway.ServiceHost;

/// <summary>Bounded per-input dedupe.</summary>
internal sealed class SessionAuthorityReconcileState(TimeProvider clock)
{
  /// <summary>
  /// When full, storing a new MAC evicts the entry with the oldest timestamp.
  /// </summary>
  internal const int Capacity = 2048;
  private readonly object _sync = new();
  private readonly Dictionary<string, Evidence> _entries =
    new(StringComparer.Ordinal);
  /// <summary>
  /// Stamped into each Attempt; only attempts carrying the current value may write.
  /// </summary>
  private long _generation;
  /// <summary>Short enough for operator intent; long enough to coalesce one admission.</summary>
  internal static readonly TimeSpan Freshness = TimeSpan.FromSeconds(5);
  /// <summary>None of these fields may cross a reset/reconnect boundary.</summary>
  private sealed record Evidence(Identity Identity, long Timestamp,
    bool Confirmed, int Failures, TimeSpan Delay);
  /// <summary>Invariant-bearing cache key.</summary>
  internal sealed record Identity(string Mac, int ClubId, int WorkstationId,
    string AccessToken, Guid? Epoch, Guid? DecisionId, long Revision, string Hash)
  {
    internal static Identity From(string mac, string token,
      Nexus.Shared.DTOs.SessionAuthorityEnvelope envelope)
      => new(mac, envelope.ClubId, envelope.WorkstationId, token,
        envelope.AuthorityEpoch, envelope.DecisionId, envelope.Revision,
        envelope.PayloadHash);
  }
  /// <summary>Attempt bound before a backend round-trip.</summary>
  internal readonly record struct Attempt(long Generation, long StartedAt);
  internal int Count { get { lock (_sync) return _entries.Count; } }
  internal Attempt Begin()
  { lock (_sync) return new Attempt(_generation, clock.GetTimestamp()); }
  internal bool IsCurrent(Attempt attempt)
  { lock (_sync) return attempt.Generation == _generation; }
  internal void Reset()
  { lock (_sync) { _generation++; _entries.Clear(); } }
  internal bool IsFresh(Identity identity)
  {
    // Needs the same full identity, a confirmed result, and under five seconds elapsed since the
    // attempt started, not since it finished.
    lock (_sync) return _entries.TryGetValue(identity.Mac, out var evidence) &&
      evidence.Identity == identity && evidence.Confirmed &&
      clock.GetElapsedTime(evidence.Timestamp) < Freshness;
  }
  internal bool IsDue(Identity identity)
  {
    // Due when nothing is stored for the MAC, the identity differs, or the entry's delay has
    // passed; a confirmed entry's delay equals Freshness.
    lock (_sync) return !_entries.TryGetValue(identity.Mac, out var evidence) ||
      evidence.Identity != identity ||
      clock.GetElapsedTime(evidence.Timestamp) >= evidence.Delay;
  }
  internal void Confirm(Identity identity, Attempt attempt)
  {
    lock (_sync)
    {
      if (attempt.Generation != _generation) return;
      Put(identity.Mac, new Evidence(identity, attempt.StartedAt, true, 0, Freshness));
    }
  }
  internal void Fail(Identity identity, Attempt attempt)
  {
    lock (_sync)
    {
      if (attempt.Generation != _generation) return;
      // The count grows only while the identity stays equal; any change restarts it at 1, and it
      // is capped at 5.
      var failures = _entries.TryGetValue(identity.Mac, out var previous) &&
        previous.Identity == identity ? Math.Min(previous.Failures + 1, 5) : 1;
      // 10·2^(failures−1) seconds plus up to 25% jitter, capped at 120: failure 1 gives 10–12.5 s,
      // failure 5 gives 160+ s, so 120.
      var seconds = Math.Min(120d, 10 * (1 << (failures - 1)) *
        (1 + System.Random.Shared.NextDouble() * 0.25));
      Put(identity.Mac, new Evidence(identity, clock.GetTimestamp(), false, failures,
        TimeSpan.FromSeconds(seconds)));
    }
  }
  private void Put(string mac, Evidence evidence)
  {
    // Overwriting a MAC already present never evicts.
    if (!_entries.ContainsKey(mac) && _entries.Count >= Capacity)
      _entries.Remove(_entries.MinBy(pair => pair.Value.Timestamp).Key);
    _entries[mac] = evidence;
  }
}
