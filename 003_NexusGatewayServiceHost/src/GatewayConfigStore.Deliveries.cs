/*
 * Applies two kinds of versioned per-MAC deliveries to the gateway database, each inside one
 * transaction run through ExecuteMutationWithConnectionAsync. Session presentation deliveries are
 * checked against the stored row by version and etag, and are written only when no row exists or
 * the incoming version is higher. Canonical authority deliveries read the canonical decision row
 * and the compatibility session-authority row, fence on authority identity, and let
 * CompareCanonicalDelivery reject the delivery. Otherwise both rows are upserted together. Every
 * early return rolls back, so nothing is written unless all checks pass.
 */
namespace Nexus.Gateway.ServiceHost;

public sealed partial class GatewayConfigStore : IShellAuthPersistence
{
    public Task<GatewaySessionPresentationApplyResult> ApplySessionPresentationAsync(
        GatewaySessionPresentationRecord record,
        CancellationToken cancellationToken)
        => ExecuteMutationWithConnectionAsync("gateway-db.apply-session-presentation", async (connection, token) =>
        {
            await using var tx = connection.BeginTransaction();

            GatewaySessionPresentationRecord? current;
            await using (var select = connection.CreateCommand())
            {
                select.Transaction = tx;
                select.CommandText = """
                    SELECT version, payload_json, etag, source_channel, updated_at_utc
                    FROM gateway_session_presentation
                    WHERE mac = $mac
                    LIMIT 1;
                    """;
                select.Parameters.AddWithValue("$mac", record.Mac);
                await using var reader = await select.ExecuteReaderAsync(token);
                // Columns are read by ordinal in SELECT order. No row gives null, which means this
                // is the first delivery for the MAC.
                current = await reader.ReadAsync(token)
                    ? new GatewaySessionPresentationRecord(
                        record.Mac,
                        reader.GetInt64(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetString(3),
                        ParseUtc(reader.GetString(4)))
                    : null;
            }

            if (current is not null)
            {
                // A lower version is rejected as Stale. The stored version and etag are returned
                // so the caller can see what is held.
                if (record.Version < current.Version)
                {
                    await tx.RollbackAsync(token);
                    return new GatewaySessionPresentationApplyResult(
                        GatewaySessionPresentationApplyStatus.Stale,
                        current.Version,
                        current.ETag);
                }

                // At equal versions the etag decides. With stored v5 etag "a", an incoming v5 "a"
                // is a Duplicate redelivery and v5 "b" is Stale, so differing content at the same
                // version never overwrites. An incoming v6 falls through to the upsert.
                if (record.Version == current.Version)
                {
                    var status = string.Equals(record.ETag, current.ETag, StringComparison.Ordinal)
                        ? GatewaySessionPresentationApplyStatus.Duplicate
                        : GatewaySessionPresentationApplyStatus.Stale;
                    await tx.RollbackAsync(token);
                    return new GatewaySessionPresentationApplyResult(
                        status,
                        current.Version,
                        current.ETag);
                }
            }

            await using var command = connection.CreateCommand();
            command.Transaction = tx;
            // Inserts a new row, or replaces every column of the existing row for the MAC. This is
            // reached only when no row exists or the incoming version is strictly higher.
            command.CommandText = """
                INSERT INTO gateway_session_presentation (
                    mac,
                    version,
                    payload_json,
                    etag,
                    source_channel,
                    updated_at_utc)
                VALUES ($mac, $version, $payload, $etag, $sourceChannel, $updated)
                ON CONFLICT(mac) DO UPDATE SET
                    version = excluded.version,
                    payload_json = excluded.payload_json,
                    etag = excluded.etag,
                    source_channel = excluded.source_channel,
                    updated_at_utc = excluded.updated_at_utc;
                """;
            command.Parameters.AddWithValue("$mac", record.Mac);
            command.Parameters.AddWithValue("$version", record.Version);
            command.Parameters.AddWithValue("$payload", record.PayloadJson);
            command.Parameters.AddWithValue("$etag", record.ETag);
            command.Parameters.AddWithValue("$sourceChannel", record.SourceChannel);
            // Stored in round-trip "O" format, which ParseUtc reads back when the row is selected.
            command.Parameters.AddWithValue("$updated", record.UpdatedAtUtc.ToString("O"));
            await command.ExecuteNonQueryAsync(token);
            await tx.CommitAsync(token);
            // Reports the previous version and etag, both null when the row was newly inserted.
            return new GatewaySessionPresentationApplyResult(
                GatewaySessionPresentationApplyStatus.Applied,
                current?.Version,
                current?.ETag);
        }, cancellationToken);

    public Task<GatewayCanonicalAuthorityApplyResult> ApplyCanonicalAuthorityAsync(
        GatewayCanonicalAuthorityDecisionRecord canonical,
        GatewaySessionAuthorityRecord compatibility,
        bool allowRevisionRegressionForIdentitySwitch,
        CancellationToken cancellationToken)
        => ExecuteMutationWithConnectionAsync("gateway-db.apply-canonical-authority", async (connection, token) =>
        {
            // Requested as non-deferred, so both reads and both upserts below run in one
            // transaction.
            await using var tx = connection.BeginTransaction(deferred: false);
            var currentCanonical = await ReadCanonicalAuthorityDecisionAsync(
                connection,
                tx,
                canonical.Mac,
                token);
            var currentCompatibility = await ReadSessionAuthorityAsync(
                connection,
                tx,
                compatibility.Mac,
                token);
            var requestedIdentity = ReadAuthorityIdentity(canonical);
            // A non-null result is a rejection status. It is returned with the stored
            // compatibility revision and canonical payload hash, and nothing is written.
            var rejection = await FenceAuthorityIdentityAsync(
                connection,
                tx,
                canonical.Mac,
                requestedIdentity,
                ReadAuthorityIdentity(currentCompatibility),
                ReadAuthorityIdentity(currentCanonical),
                token);
            if (rejection.HasValue)
            {
                await tx.RollbackAsync(token);
                return new GatewayCanonicalAuthorityApplyResult(
                    rejection.Value,
                    currentCompatibility?.Revision,
                    currentCanonical?.PayloadHash);
            }
            // The stored canonical row is compared only when its identity matches the incoming
            // one. A different identity's row is treated as absent, so its revision cannot block
            // this delivery.
            var existingCanonical =
                ReadAuthorityIdentity(currentCanonical) == ReadAuthorityIdentity(canonical)
                ? currentCanonical : null;
            var currentIdentity = ReadAuthorityIdentity(currentCompatibility);
            // && binds tighter than ||. The stored compatibility row is compared when its identity
            // matches the requested one, or when it has no identity and regression is not allowed.
            // With the flag set and a null identity, the row is ignored, so a lower revision can
            // replace it.
            var existingCompatibility =
                currentIdentity == requestedIdentity
                || currentIdentity is null
                    && !allowRevisionRegressionForIdentitySwitch
                ? currentCompatibility : null;
            // A non-null decision is the final answer for this delivery, so the transaction is
            // rolled back without writing.
            var decided = CompareCanonicalDelivery(
                canonical,
                compatibility,
                existingCanonical,
                existingCompatibility);
            if (decided.HasValue)
            {
                await tx.RollbackAsync(token);
                return decided.Value;
            }

            // Both rows are written in the same transaction and only become visible together at
            // commit.
            await UpsertCanonicalAuthorityDecisionAsync(
                connection,
                tx,
                canonical,
                token);
            await UpsertSessionAuthorityAsync(
                connection,
                tx,
                compatibility,
                token);
            await tx.CommitAsync(token);
            // The prior revision prefers the canonical row and falls back to the compatibility
            // revision. The prior hash falls back to the compatibility ETag.
            return new GatewayCanonicalAuthorityApplyResult(
                GatewaySessionAuthorityApplyStatus.Applied,
                currentCanonical?.Revision ?? currentCompatibility?.Revision,
                currentCanonical?.PayloadHash ?? currentCompatibility?.ETag);
        }, cancellationToken);
}
