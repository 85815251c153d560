/*
 * Writes an incoming session-authority record for one MAC inside a single SQLite transaction, or
 * refuses it with a status. It loads the stored compatibility row and the canonical authority
 * decision, then lets an identity fence veto the write. Next it checks revision and ETag against
 * the canonical decision, then against the stored row, before upserting. Every refusal rolls back,
 * and only the Applied path commits.
 */
using Microsoft.Data.Sqlite;

namespace Nexus.Gateway.ServiceHost;

public sealed partial class GatewayConfigStore : IShellAuthPersistence
{
    private static async Task<GatewaySessionAuthorityApplyResult> ApplySessionAuthorityAsync(
        SqliteConnection connection,
        GatewaySessionAuthorityRecord record,
        bool allowRevisionRegressionForIdentitySwitch,
        CancellationToken token)
    {
        // Passing false starts a non-deferred (immediate) SQLite transaction, so the write lock is
        // taken before the reads and the checks see the same state the upsert overwrites.
        await using var transaction = connection.BeginTransaction(false);
        GatewaySessionAuthorityRecord? existing = null;

        const string compatibilityQuery = """
            SELECT revision, session_state, payload_json, etag, source_channel, updated_at_utc
            FROM gateway_session_authority
            WHERE mac = $mac
            LIMIT 1;
            """;
        await using var compatibilityCommand = connection.CreateCommand();
        compatibilityCommand.Transaction = transaction;
        compatibilityCommand.CommandText = compatibilityQuery;
        compatibilityCommand.Parameters.AddWithValue("$mac", record.Mac);
        await using (var compatibilityReader = await compatibilityCommand.ExecuteReaderAsync(token))
        {
            // With no row for this MAC, existing stays null and the stored-row revision checks
            // further down are skipped entirely.
            if (await compatibilityReader.ReadAsync(token))
            {
                existing = new GatewaySessionAuthorityRecord(
                    record.Mac,
                    compatibilityReader.GetInt64(0),
                    compatibilityReader.GetString(1),
                    compatibilityReader.GetString(2),
                    compatibilityReader.GetString(3),
                    compatibilityReader.GetString(4),
                    ParseUtc(compatibilityReader.GetString(5)));
            }
        }

        var incomingIdentity = ReadAuthorityIdentity(record);
        var existingIdentity = ReadAuthorityIdentity(existing);
        var canonicalDecision = await ReadCanonicalAuthorityDecisionAsync(
            connection,
            transaction,
            record.Mac,
            token);
        var fenceStatus = await FenceAuthorityIdentityAsync(
            connection,
            transaction,
            record.Mac,
            incomingIdentity,
            existingIdentity,
            ReadAuthorityIdentity(canonicalDecision),
            token);
        // A non-null fence status refuses the write and reports the stored row's revision and
        // ETag, which are null when no row exists.
        if (fenceStatus.HasValue)
        {
            await transaction.RollbackAsync(token);
            return new GatewaySessionAuthorityApplyResult(
                fenceStatus.Value,
                existing?.Revision,
                existing?.ETag);
        }

        // This applies only when the incoming identity equals the canonical decision's identity.
        // Example: canonical revision 5 with ETag "a": incoming 4 gives Stale, incoming 5 with "b"
        // gives Conflict, and incoming 5 with "a" falls through. Unlike the other refusals, it
        // reports the canonical revision and ETag.
        if (incomingIdentity.HasValue
            && ReadAuthorityIdentity(canonicalDecision) == incomingIdentity
            && (record.Revision < canonicalDecision.Revision
                || (record.Revision == canonicalDecision.Revision
                    && !string.Equals(
                        record.ETag,
                        canonicalDecision.CompatibilityETag,
                        StringComparison.Ordinal))))
        {
            await transaction.RollbackAsync(token);
            return new GatewaySessionAuthorityApplyResult(
                record.Revision < canonicalDecision.Revision
                    ? GatewaySessionAuthorityApplyStatus.Stale
                    : GatewaySessionAuthorityApplyStatus.Conflict,
                canonicalDecision.Revision,
                canonicalDecision.CompatibilityETag);
        }

        // Counts as a change only when both identities are known and differ; a change bypasses the
        // stored-row revision checks, so a lower revision can overwrite.
        var identityChanged =
            incomingIdentity.HasValue
            && existingIdentity.HasValue
            && incomingIdentity != existingIdentity;
        // Regression is allowed only when the caller asks for it and the stored row carries no
        // identity.
        var regressionAllowed =
            allowRevisionRegressionForIdentitySwitch
            && !existingIdentity.HasValue;
        if (existing is not null && !identityChanged && !regressionAllowed)
        {
            // Example: stored revision 7 and incoming 6 returns Stale without writing.
            if (record.Revision < existing.Revision)
            {
                await transaction.RollbackAsync(token);
                return new GatewaySessionAuthorityApplyResult(
                    GatewaySessionAuthorityApplyStatus.Stale,
                    existing.Revision,
                    existing.ETag);
            }

            if (record.Revision == existing.Revision)
            {
                // At equal revisions, an identical ETag is a harmless resend (Duplicate), while a
                // different one is a Conflict. Neither writes anything.
                var status = string.Equals(record.ETag, existing.ETag, StringComparison.Ordinal)
                    ? GatewaySessionAuthorityApplyStatus.Duplicate
                    : GatewaySessionAuthorityApplyStatus.Conflict;
                await transaction.RollbackAsync(token);
                return new GatewaySessionAuthorityApplyResult(
                    status,
                    existing.Revision,
                    existing.ETag);
            }
        }

        // Keyed on mac, so an existing row is replaced column for column and no second row per MAC
        // appears.
        const string upsert = """
            INSERT INTO gateway_session_authority (mac, revision, session_state, payload_json, etag, source_channel, updated_at_utc)
            VALUES ($mac, $revision, $sessionState, $payload, $etag, $sourceChannel, $updated)
            ON CONFLICT(mac) DO UPDATE SET
                revision = excluded.revision,
                session_state = excluded.session_state,
                payload_json = excluded.payload_json,
                etag = excluded.etag,
                source_channel = excluded.source_channel,
                updated_at_utc = excluded.updated_at_utc;
            """;
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = upsert;
            command.Parameters.AddWithValue("$mac", record.Mac);
            command.Parameters.AddWithValue("$revision", record.Revision);
            command.Parameters.AddWithValue("$sessionState", record.SessionState);
            command.Parameters.AddWithValue("$payload", record.PayloadJson);
            command.Parameters.AddWithValue("$etag", record.ETag);
            command.Parameters.AddWithValue("$sourceChannel", record.SourceChannel);
            command.Parameters.AddWithValue(
                "$updated",
                record.UpdatedAtUtc.ToString("O"));
            await command.ExecuteNonQueryAsync(token);
            // The result carries the row's previous revision and ETag, which are null when this
            // insert created the row.
            await transaction.CommitAsync(token);
            return new GatewaySessionAuthorityApplyResult(
                GatewaySessionAuthorityApplyStatus.Applied,
                existing?.Revision,
                existing?.ETag);
        }
    }
}
