/*
 * Stores per-device session presentation rows and per-workstation availability (booking times,
 * maintenance flag and a sync revision) in SQLite. Reads run through ExecuteWithConnectionAsync,
 * and writes run through ExecuteMutationWithConnectionAsync under a named operation. Both
 * availability write entry points go into WriteAvailabilityAsync. It reads the current snapshot
 * with ReadAvailabilityAsync inside a transaction, refuses the write when the revision or event
 * time check fails, then upserts the booking and sync rows and, when given, the maintenance row.
 * Each accepted write raises the revision by one, and callers can get current revisions in bulk
 * from GetAvailabilityRevisionsAsync for revision-checked saves.
 */
using Microsoft.Data.Sqlite;
using Nexus.Shared.DTOs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Nexus.Gateway.ServiceHost;

public sealed partial class GatewayConfigStore : IShellAuthPersistence
{
/// <summary>
/// Returns null when no row exists for the mac; the stored timestamp text is turned back into a
/// DateTime by ParseUtc.
/// </summary>
public async Task<GatewaySessionPresentationRecord?> GetSessionPresentationAsync(
    string mac, CancellationToken cancellationToken)
    => await ExecuteWithConnectionAsync(async (connection, token) =>
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT version, payload_json, etag, source_channel, updated_at_utc
            FROM gateway_session_presentation
            WHERE mac = $mac
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$mac", mac);
        await using var reader = await command.ExecuteReaderAsync(token);
        return !await reader.ReadAsync(token) ? null
            : new GatewaySessionPresentationRecord(mac, reader.GetInt64(0), reader.GetString(1),
                reader.GetString(2), reader.GetString(3), ParseUtc(reader.GetString(4)));
    }, cancellationToken);

public async Task<GatewaySessionPresentationApplyResult> TryApplySessionPresentationAsync(
    GatewaySessionPresentationRecord record, CancellationToken cancellationToken)
    => await ExecuteMutationWithConnectionAsync(
        "gateway-db.save-session-presentation", async (connection, token) =>
        {
            // The stored updated_at_utc is this store's clock at write time; the record's own
            // UpdatedAtUtc is not written.
            var writtenAt = DateTime.UtcNow.ToString("O");
            await using var command = connection.CreateCommand();
            // The WHERE clause guards only the update branch, so a new mac is always inserted. An
            // existing row is replaced when the incoming version is strictly higher, or whenever
            // the source channel is 'grpc' or 'signalr', even at a lower version. changes() gives
            // 1 for an insert or an allowed update and 0 when the WHERE refused; for example,
            // stored version 5 against an incoming version 5 from another channel gives 0, which
            // becomes Stale.
            command.CommandText = """
                INSERT INTO gateway_session_presentation(
                    mac, version, payload_json, etag, source_channel, updated_at_utc)
                VALUES($mac, $version, $payload, $etag, $source, $updatedAt)
                ON CONFLICT(mac) DO UPDATE SET
                    version = excluded.version,
                    payload_json = excluded.payload_json,
                    etag = excluded.etag,
                    source_channel = excluded.source_channel,
                    updated_at_utc = excluded.updated_at_utc
                WHERE excluded.version > gateway_session_presentation.version
                   OR excluded.source_channel IN ('grpc', 'signalr');
                SELECT changes();
                """;
            command.Parameters.AddWithValue("$mac", record.Mac);
            command.Parameters.AddWithValue("$version", record.Version);
            command.Parameters.AddWithValue("$payload", record.PayloadJson);
            command.Parameters.AddWithValue("$etag", record.ETag);
            command.Parameters.AddWithValue("$source", record.SourceChannel);
            command.Parameters.AddWithValue("$updatedAt", writtenAt);
            var applied = Convert.ToInt64(await command.ExecuteScalarAsync(token)) == 1;
            // The result carries no stored version or etag here, only the status.
            return new GatewaySessionPresentationApplyResult(applied ? GatewaySessionPresentationApplyStatus.Applied : GatewaySessionPresentationApplyStatus.Stale, null, null);
        }, cancellationToken);

    public Task<GatewayAvailabilitySnapshot> GetAvailabilitySnapshotAsync(int workstationId, CancellationToken ct)
        => ExecuteWithConnectionAsync((c, t) => ReadAvailabilityAsync(c, null, workstationId, t), ct);

    public Task<Dictionary<int, long>> GetAvailabilityRevisionsAsync(IReadOnlyCollection<int> workstationIds, CancellationToken ct)
        => ExecuteWithConnectionAsync(async (connection, token) =>
        {
            // Duplicate ids collapse, and ids with no sync row keep revision 0, which matches the
            // COALESCE default in ReadAvailabilityAsync.
            var revisions = workstationIds.Distinct().ToDictionary(id => id, _ => 0L);
            // Chunking bounds the parameters per statement; for example, 1200 ids run as queries
            // of 500, 500 and 200.
            foreach (var chunk in revisions.Keys.ToArray().Chunk(500))
            {
                await using var command = connection.CreateCommand();
                // Parameter names restart at $id0 for each chunk because each chunk gets its own
                // command.
                var parameters = chunk.Select((id, index) => $"$id{index}").ToArray();
                command.CommandText = "SELECT workstation_id, revision FROM gateway_availability_sync WHERE workstation_id IN ("
                    + string.Join(",", parameters) + ");";
                for (var i = 0; i < chunk.Length; i++) command.Parameters.AddWithValue(parameters[i], chunk[i]);
                await using var reader = await command.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token)) revisions[reader.GetInt32(0)] = reader.GetInt64(1);
            }
            return revisions;
        }, ct);

    /// <summary>
    /// Optimistic save: it succeeds only if the stored revision still equals expectedRevision, and
    /// the maintenance flag is taken from the snapshot itself.
    /// </summary>
    public Task<bool> TrySaveAvailabilitySnapshotAsync(
        int workstationId,
        ShellBookingStatusDto value,
        long expectedRevision,
        CancellationToken ct)
        => WriteAvailabilityAsync(workstationId, value, value.Maintenance, expectedRevision, null, ct);

    /// <summary>
    /// Event path: there is no revision check, and ordering relies on ChangedAtUtc instead. A
    /// default timestamp skips the ordering check.
    /// </summary>
    public Task<bool> ApplyAvailabilityEventAsync(WorkstationBookingChangedDto change, CancellationToken ct)
        => WriteAvailabilityAsync(
            change.WorkstationId,
            new ShellBookingStatusDto
            {
                BookingStartsAtUtc = change.BookingStartsAtUtc,
                BookingEndsAtUtc = change.BookingEndsAtUtc,
                BookingMinutesUntil = change.BookingMinutesUntil
            },
            change.Maintenance,
            null,
            change.ChangedAtUtc == default ? null : change.ChangedAtUtc,
            ct);

    private Task<bool> WriteAvailabilityAsync(
        int workstationId, ShellBookingStatusDto value, bool? maintenance,
        long? expectedRevision, DateTime? eventAtUtc, CancellationToken ct)
        => ExecuteMutationWithConnectionAsync("gateway-db.save-availability-snapshot", async (connection, token) =>
        {
            // The read, the checks and every upsert share this transaction. Returning early
            // disposes it uncommitted, so nothing from a refused write is kept.
            using var transaction = connection.BeginTransaction();
            var current = await ReadAvailabilityAsync(connection, transaction, workstationId, token);
            // For example, expected revision 3 against a stored revision 4 returns false without
            // writing.
            if (expectedRevision is { } expected && current.Revision != expected) return false;
            // Equal timestamps are also refused, so a replayed event with the same ChangedAtUtc
            // does not apply twice.
            if (eventAtUtc is { } observedAt && current.LastEventAtUtc is { } lastObservedAt && observedAt <= lastObservedAt)
                return false;
            var received = DateTime.UtcNow.ToString("O");
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO gateway_booking (workstation_id, starts_at_utc, ends_at_utc, minutes_until, updated_at_utc)
                VALUES ($id, $starts, $ends, $minutes, $received)
                ON CONFLICT(workstation_id) DO UPDATE SET
                    starts_at_utc = excluded.starts_at_utc, ends_at_utc = excluded.ends_at_utc,
                    minutes_until = excluded.minutes_until, updated_at_utc = excluded.updated_at_utc;
                INSERT INTO gateway_availability_sync (workstation_id, revision, last_event_at_utc)
                VALUES ($id, $revision, $event)
                ON CONFLICT(workstation_id) DO UPDATE SET
                    revision = excluded.revision, last_event_at_utc = excluded.last_event_at_utc;
                """;
            command.Parameters.AddWithValue("$id", workstationId);
            command.Parameters.AddWithValue("$starts", value.BookingStartsAtUtc?.ToString("O") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$ends", value.BookingEndsAtUtc?.ToString("O") ?? (object)DBNull.Value);
            // A negative minutes-until value is stored as 0.
            command.Parameters.AddWithValue("$minutes", Math.Max(0, value.BookingMinutesUntil));
            command.Parameters.AddWithValue("$received", received);
            // A workstation with no sync row reads as revision 0, so its first write stores 1.
            // checked makes the increment throw instead of wrapping at long.MaxValue.
            command.Parameters.AddWithValue("$revision", checked(current.Revision + 1));
            // When no event time is given, the previous last event time is kept, so plain snapshot
            // saves do not erase event ordering.
            var effectiveEventAt = eventAtUtc ?? current.LastEventAtUtc;
            command.Parameters.AddWithValue("$event", effectiveEventAt?.ToString("O") ?? (object)DBNull.Value);
            await command.ExecuteNonQueryAsync(token);
            // A null maintenance value leaves the station row untouched. When it is set, the row
            // gets the same received timestamp as the booking row.
            if (maintenance.HasValue)
            {
                await using var repair = connection.CreateCommand();
                repair.Transaction = transaction;
                repair.CommandText = """
                    INSERT INTO gateway_station_availability (workstation_id, maintenance, updated_at_utc)
                    VALUES ($id, $maintenance, $received)
                    ON CONFLICT(workstation_id) DO UPDATE SET
                        maintenance = excluded.maintenance, updated_at_utc = excluded.updated_at_utc;
                    """;
                repair.Parameters.AddWithValue("$id", workstationId);
                repair.Parameters.AddWithValue("$maintenance", maintenance.Value ? 1 : 0);
                repair.Parameters.AddWithValue("$received", received);
                await repair.ExecuteNonQueryAsync(token);
            }
            await transaction.CommitAsync(token);
            return true;
        }, ct);

    private static async Task<GatewayAvailabilitySnapshot> ReadAvailabilityAsync(
        SqliteConnection connection, SqliteTransaction? transaction, int workstationId, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The one-row derived table w makes the query return exactly one row even when none of the
        // three tables has the id. Absent joins come back as nulls and the revision comes back as
        // 0, which is why the ReadAsync result is not checked.
        command.CommandText = """
            SELECT b.starts_at_utc, b.ends_at_utc, b.minutes_until, b.updated_at_utc,
                   a.maintenance, a.updated_at_utc, COALESCE(s.revision, 0), s.last_event_at_utc
            FROM (SELECT $id AS workstation_id) w
            LEFT JOIN gateway_booking b ON b.workstation_id = w.workstation_id
            LEFT JOIN gateway_station_availability a ON a.workstation_id = w.workstation_id
            LEFT JOIN gateway_availability_sync s ON s.workstation_id = w.workstation_id;
            """;
        command.Parameters.AddWithValue("$id", workstationId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        await reader.ReadAsync(ct);
        // Whether a booking row exists is judged by its updated_at_utc column, which every write
        // fills. The start and end columns may legitimately be null.
        var booking = reader.IsDBNull(3) ? null : new GatewayBookingRecord(
            workstationId,
            reader.IsDBNull(0) ? null : ParseUtc(reader.GetString(0)),
            reader.IsDBNull(1) ? null : ParseUtc(reader.GetString(1)),
            reader.GetInt32(2),
            ParseUtc(reader.GetString(3)));
        // Maintenance is stored as 1 or 0, and only 1 reads as true.
        var station = reader.IsDBNull(5) ? null : new GatewayStationAvailabilityRecord(
            workstationId, reader.GetInt32(4) == 1, ParseUtc(reader.GetString(5)));
        return new GatewayAvailabilitySnapshot(booking, station, reader.GetInt64(6),
            reader.IsDBNull(7) ? null : ParseUtc(reader.GetString(7)));
    }

    /// <summary>
    /// Authority identity: workstation and epoch. An identity change is a switch, not a regression.
    /// </summary>
    private readonly record struct AuthorityIdentity(int WorkstationId, Guid Epoch);
}
