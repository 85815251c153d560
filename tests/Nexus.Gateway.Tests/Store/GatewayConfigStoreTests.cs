/*
 * Tests GatewayConfigStore on one host shared across the class, so the authority tests use fresh
 * random macs to keep their rows apart. The availability test covers polls guarded by an expected
 * revision, booking events ordered by their time, and a bulk revision lookup. The authority tests
 * build canonical deliveries with Delivery and check which status each save or apply returns,
 * including identity switches, mac normalization and a legacy database written by hand. The last
 * test damages the database file and expects probes, reads and /health to report it.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Nexus.Gateway.ServiceHost;
using Nexus.Gateway.Tests.Host;
using Nexus.Shared.DTOs;
using Nexus.Shared.DTOs.AuthorityV2;

namespace Nexus.Gateway.Tests.Store;

public sealed class StoreHostFixture : IDisposable
{
    /// <summary>
    /// xUnit builds this fixture once for GatewayConfigStoreTests, so every test in the class uses
    /// the same host and database.
    /// </summary>
    public GatewayHost Host { get; } = new();
    public GatewayConfigStore Store => Host.Get<GatewayConfigStore>();
    public void Dispose() => Host.Dispose();
}

public class GatewayConfigStoreTests(StoreHostFixture fixture) : IClassFixture<StoreHostFixture>
{
    /// <summary>
    /// A fixed issue time keeps deliveries identical apart from their mac, epoch, revision and
    /// decision id.
    /// </summary>
    private static readonly DateTime Issued = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly GatewayConfigStore _store = fixture.Store;

    [Fact]
    public async Task Availability_polls_are_revision_guarded_and_events_ordered_by_their_time()
    {
        var now = DateTime.UtcNow;
        // A workstation with nothing saved reads back at revision 0 and has no data to turn into a
        // DTO.
        var unknown = await _store.GetAvailabilitySnapshotAsync(101, default);
        Assert.Equal(0, unknown.Revision);
        Assert.Throws<InvalidOperationException>(() => unknown.ToDto(now));

        var poll = new ShellBookingStatusDto { BookingStartsAtUtc = now.AddMinutes(30), BookingEndsAtUtc = now.AddMinutes(90), BookingMinutesUntil = 30, Maintenance = true };
        // The third argument is the expected current revision: saving at 0 succeeds and moves it
        // to 1, so the identical save at 0 is then refused.
        Assert.True(await _store.TrySaveAvailabilitySnapshotAsync(101, poll, 0, default));
        Assert.False(await _store.TrySaveAvailabilitySnapshotAsync(101, poll, 0, default));

        WorkstationBookingChangedDto Event(DateTime at) => new() { WorkstationId = 101, BookingMinutesUntil = -5, Maintenance = false, ChangedAtUtc = at };
        // The event moves the revision from 1 to 2; a second event with the same time is refused.
        Assert.True(await _store.ApplyAvailabilityEventAsync(Event(now), default));
        Assert.False(await _store.ApplyAvailabilityEventAsync(Event(now), default));
        // A poll keeps the last event time, so an older event stays refused after it.
        Assert.True(await _store.TrySaveAvailabilitySnapshotAsync(101, poll, 2, default));
        // The poll moved the revision from 2 to 3, and an event one second older than the last
        // event is still refused.
        Assert.False(await _store.ApplyAvailabilityEventAsync(Event(now.AddSeconds(-1)), default));

        var snapshot = await _store.GetAvailabilitySnapshotAsync(101, default);
        // Three accepted writes give revision 3: the first poll, the event, and the second poll.
        Assert.Equal(3, snapshot.Revision);
        Assert.True(snapshot.IsFresh(DateTime.UtcNow, TimeSpan.FromMinutes(1)));
        // A read taken two minutes later is no longer fresh against a one-minute limit.
        Assert.False(snapshot.IsFresh(DateTime.UtcNow.AddMinutes(2), TimeSpan.FromMinutes(1)));
        var dto = snapshot.ToDto(now);
        // The DTO shows the last poll's 30 minutes and maintenance flag, not the event's -5 and
        // false, because that poll came after the event.
        Assert.Equal((30, true), (dto.BookingMinutesUntil, dto.Maintenance));

        // There are 1201 ids but 101 also appears in 1 to 1200, so the result has 1200 keys, and
        // unknown ids map to 0.
        var revisions = await _store.GetAvailabilityRevisionsAsync([.. Enumerable.Range(1, 1200), 101], default);
        Assert.Equal(1200, revisions.Count);
        Assert.Equal(3, revisions[101]);
        Assert.Equal(0, revisions[1200]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Canonical_delivery_applies_once_and_is_refused_when_stale_or_conflicting(bool save)
    {
        var mac = NewMac();
        var epoch = Guid.NewGuid();
        // The theory runs the same checks through Save and through Apply by choosing the path from
        // the parameter.
        Task<GatewayCanonicalAuthorityApplyResult> Store(CanonicalAuthorityCompatibilityProjection p) => save
            ? _store.SaveCanonicalAuthorityAsync(p.Canonical, p.CompatibilityRecord, false, default)
            : _store.ApplyCanonicalAuthorityAsync(p.Canonical, p.CompatibilityRecord, false, default);

        var second = Delivery(mac, epoch, 2);
        Assert.Equal(GatewaySessionAuthorityApplyStatus.Applied, (await Store(second)).Status);
        // Sending the identical delivery again reports Duplicate together with the stored revision
        // 2.
        var duplicate = await Store(second);
        Assert.Equal((GatewaySessionAuthorityApplyStatus.Duplicate, 2L), (duplicate.Status, duplicate.StoredRevision!.Value));
        // Same epoch and revision but a new decision id, and so a different etag, is a Conflict,
        // not a Duplicate.
        Assert.Equal(GatewaySessionAuthorityApplyStatus.Conflict, (await Store(Delivery(mac, epoch, 2))).Status);
        // A lower revision under the same epoch is Stale.
        Assert.Equal(GatewaySessionAuthorityApplyStatus.Stale, (await Store(Delivery(mac, epoch, 1))).Status);
        // One identity goes on taking newer revisions, and the runtime reads the newest.
        Assert.Equal(GatewaySessionAuthorityApplyStatus.Applied, (await Store(Delivery(mac, epoch, 3))).Status);
        Assert.Equal(GatewaySessionAuthorityApplyStatus.Applied, (await Store(Delivery(mac, epoch, 4))).Status);
        Assert.Equal(4, (await fixture.Host.Get<SessionAuthorityService>().GetForRuntimeAsync(mac, default))!.Envelope.Revision);
        // What one path stored, the other reads.
        var third = await (save
            ? _store.ApplyCanonicalAuthorityAsync(second.Canonical, second.CompatibilityRecord, false, default)
            : _store.SaveCanonicalAuthorityAsync(second.Canonical, second.CompatibilityRecord, false, default));
        // The other path sees revision 4 stored by the first path and reports revision 2 as Stale.
        Assert.Equal((GatewaySessionAuthorityApplyStatus.Stale, 4L), (third.Status, third.StoredRevision!.Value));
    }

    [Fact]
    public async Task Identity_switch_applies_a_lower_revision_and_retires_the_old_identity()
    {
        var mac = NewMac();
        var first = Guid.NewGuid();
        await Apply(Delivery(mac, first, 5));

        // A new epoch is accepted at revision 1 even though the old identity had reached 5.
        Assert.Equal(GatewaySessionAuthorityApplyStatus.Applied, (await Apply(Delivery(mac, Guid.NewGuid(), 1))).Status);
        // Once replaced, the old epoch is refused even at a revision higher than any it had sent.
        Assert.Equal(GatewaySessionAuthorityApplyStatus.Stale, (await Apply(Delivery(mac, first, 6))).Status);
    }

    [Fact]
    public async Task Save_refuses_a_pair_that_describes_two_deliveries()
    {
        var projection = Delivery(NewMac(), Guid.NewGuid(), 2);
        // The compatibility record says revision 3 while the canonical decision says 2, and the
        // save throws instead of storing either.
        await Assert.ThrowsAsync<ArgumentException>(() => _store.SaveCanonicalAuthorityAsync(
            projection.Canonical, projection.CompatibilityRecord with { Revision = 3 }, false, default));
    }

    [Fact]
    public async Task Save_keys_the_session_row_on_the_normalized_mac()
    {
        var mac = NewMac();
        // Lowercases the mac and joins byte pairs with colons, e.g. "02AB…" becomes "02:ab:…".
        var raw = string.Join(':', mac.ToLowerInvariant().Chunk(2).Select(pair => new string(pair)));
        var projection = Delivery(mac, Guid.NewGuid(), 2);
        await _store.SaveCanonicalAuthorityAsync(projection.Canonical with { Mac = raw }, projection.CompatibilityRecord with { Mac = raw }, false, default);

        // Reading with the plain upper-case form finds the row written under the colon form.
        Assert.Equal(2, (await _store.GetSessionAuthorityAsync(mac, default))?.Revision);
    }

    [Theory]
    [InlineData(false, GatewaySessionAuthorityApplyStatus.Stale, GatewaySessionAuthorityApplyStatus.Stale)]
    [InlineData(true, GatewaySessionAuthorityApplyStatus.Applied, GatewaySessionAuthorityApplyStatus.Duplicate)]
    public async Task A_legacy_database_keeps_its_rows_and_takes_delivery_writes(
        bool allowRegression, GatewaySessionAuthorityApplyStatus saved, GatewaySessionAuthorityApplyStatus appliedAfter)
    {
        var root = Directory.CreateTempSubdirectory("nexus-gw-").FullName;
        var database = Path.Combine(root, "data", "gateway.db");
        // Creates the database file under data/gateway.db in the fresh root before any host opens
        // it.
        Assert.True((await GatewayRuntimeDatabaseContinuity.EnsureProfileDatabaseAsync(database)).IsValid);
        var mac = NewMac();
        await using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            await connection.OpenAsync();
            var insert = connection.CreateCommand();
            // The hand-written row has revision 9, no authority epoch and no decision id.
            insert.CommandText = """
                INSERT INTO gateway_session_authority (mac, revision, session_state, payload_json, etag, source_channel, updated_at_utc)
                VALUES ($mac, 9, 'Locked', '{}', 'W/"legacy"', 'grpc', '2026-01-01T00:00:00.0000000Z');
                """;
            insert.Parameters.AddWithValue("$mac", mac);
            await insert.ExecuteNonQueryAsync();
        }

        // The host opens the root that already holds the legacy row.
        using var host = new GatewayHost(root);
        var store = host.Get<GatewayConfigStore>();
        var projection = Delivery(mac, Guid.NewGuid(), 4);
        // The identity-less legacy row (revision 9) is the baseline unless an identity switch may regress.
        Assert.Equal(saved, (await store.SaveCanonicalAuthorityAsync(projection.Canonical, projection.CompatibilityRecord, allowRegression, default)).Status);
        // After an allowed save, applying the same delivery is a Duplicate; without regression it
        // stays Stale.
        Assert.Equal(appliedAfter, (await store.ApplyCanonicalAuthorityAsync(projection.Canonical, projection.CompatibilityRecord, allowRegression, default)).Status);
    }

    [Fact]
    public async Task Probe_checks_identity_and_a_damaged_file_leaves_the_store_fatal()
    {
        using var host = new GatewayHost();
        var store = host.Get<GatewayConfigStore>();
        // An expected schema range of 1 to 1 contains the current version, and the read-write
        // probe passes.
        var healthy = await store.ProbeContinuityAsync(null, 1, 1, default);
        Assert.True(healthy.IsHealthy && healthy.ReadWriteProbe);
        var mismatch = await store.ProbeContinuityAsync(Guid.NewGuid(), null, null, default);
        // A mismatched expected id is reported, and the probe still returns the database's actual
        // instance id.
        Assert.Equal(("gateway_database_instance_mismatch", healthy.DatabaseInstanceId), (mismatch.Message, mismatch.DatabaseInstanceId));
        // A range of 2 to 3 excludes the current schema version 1.
        Assert.Equal("gateway_database_schema_mismatch", (await store.ProbeContinuityAsync(null, 2, 3, default)).Message);

        // Overwrites the database with 8192 zero bytes so it can no longer be read as a database.
        await File.WriteAllBytesAsync(Path.Combine(host.ProductionDataRoot, "gateway.db"), new byte[8192]);
        Assert.False((await store.ProbeContinuityAsync(null, null, null, default)).IsHealthy);
        Assert.StartsWith("gateway_database_unusable", (await store.ProbeContinuityAsync(null, null, null, default)).Message);
        // Once the file is found unusable, ordinary store reads throw instead of returning data.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.GetAvailabilitySnapshotAsync(1, default));
        // The health endpoint reports the same state as the body text "Unhealthy".
        Assert.Equal("Unhealthy", await (await host.CreateClient().GetAsync("/health")).Content.ReadAsStringAsync());
    }

    private Task<GatewayCanonicalAuthorityApplyResult> Apply(CanonicalAuthorityCompatibilityProjection p)
        => _store.ApplyCanonicalAuthorityAsync(p.Canonical, p.CompatibilityRecord, false, default);

    /// <summary>
    /// Twelve upper-case hex digits with no separators: "02" followed by five random bytes.
    /// </summary>
    private static string NewMac() => "02" + Convert.ToHexString(Guid.NewGuid().ToByteArray()[..5]);

    /// <summary>A locked, ownerless delivery; each call has its own decision id, so its own etag.</summary>
    private static CanonicalAuthorityCompatibilityProjection Delivery(string mac, Guid epoch, long revision, int workstationId = 7)
    {
        var decisionId = Guid.NewGuid();
        var decision = new CanonicalAuthorityDecisionV1
        {
            ClubId = 3,
            Resource = new() { ResourceId = $"ws:{workstationId}" },
            Authority = new() { Epoch = epoch, Revision = revision, DecisionId = decisionId, IssuedAtUtc = Issued }
        };
        // The payload hash is computed from the finished decision and then set on it.
        decision.Authority.PayloadHash = CanonicalAuthorityDecisionV1Fingerprint.Compute(decision);
        var envelope = new SessionAuthorityEnvelope
        {
            SchemaVersion = 2, ClubId = 3, WorkstationId = workstationId, DeviceId = mac, Revision = revision,
            SessionState = "Locked", AuthorityEpoch = epoch, DecisionId = decisionId, AccessState = "Locked",
            BillingMode = "None", TimerMode = "None", ContinuityPolicy = "PreserveOwnerAndProcesses",
            TransitionReason = "ReconnectRepair", IssuedAtUtc = DateTime.SpecifyKind(Issued, DateTimeKind.Unspecified)
        };
        var delivery = new AuthorityDeliveryEnvelopeV1 { DeliveryId = decisionId, EndpointId = mac, Decision = decision, CompatibilityEnvelope = envelope };
        // The mac serves as the endpoint id, and web JSON defaults are used for the projection.
        return CanonicalAuthorityCompatibilityAdapterV1.Create(mac, delivery, JsonSerializerOptions.Web, DateTime.UtcNow);
    }
}
