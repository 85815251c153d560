/*
 * Runs two operations against the gateway's SQLite store. ProbeContinuityAsync checks, in one
 * transaction, that the database identity matches the caller's expected instance id and schema
 * range, then proves a write round-trips by storing a fresh nonce in the probe row and reading it
 * back. Mismatches come back as Unhealthy results with a reason code, not as exceptions.
 * SaveCanonicalAuthorityAsync checks that a canonical decision and its compatibility session
 * record describe one delivery. It reads the stored pair for the normalized MAC, lets
 * GatewayCanonicalAuthorityRecovery classify the incoming pair, and either rolls back or upserts
 * both tables in one commit.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Nexus.Gateway.ServiceHost;

public sealed partial class GatewayConfigStore : IShellAuthPersistence
{
    public async Task<GatewayDbProbeResult> ProbeContinuityAsync(
        Guid? expectedDatabaseInstanceId,
        int? expectedSchemaMin,
        int? expectedSchemaMax,
        CancellationToken ct)
    {
        // A set fatal flag short-circuits the probe before any database work. The stored reason is
        // reported, or a generic message if none was recorded.
        if (Volatile.Read(ref _dbFatal) == 1)
        {
            return GatewayDbProbeResult.Unhealthy(_dbFatalReason ?? "Gateway DB is in fatal state.");
        }

        try
        {
            await InitializeAsync(ct);
            // The operation scope opened here stays held until the method returns, so it covers
            // the whole probe including the commit.
            using var operation = _operationFence.EnterCriticalOperation("gateway-db.runtime-continuity-probe");
            await using var connection = OpenConnection();
            await connection.OpenAsync(ct);
            // The identity read, nonce write and readback share this transaction. Only the success
            // path commits. Every early return disposes it uncommitted, and Microsoft.Data.Sqlite
            // rolls that back, so a failed probe leaves no nonce behind.
            await using var tx = connection.BeginTransaction();
            var identity = await GatewayRuntimeDatabaseContinuity.ReadIdentityAsync(
                connection,
                ct,
                tx);

            // A null expectation skips its check. The schema bounds are inclusive: with min 3 and
            // max 5, version 5 passes and version 6 is a schema mismatch.
            if (expectedDatabaseInstanceId.HasValue &&
                identity.DatabaseInstanceId != expectedDatabaseInstanceId.Value)
            {
                return GatewayDbProbeResult.Unhealthy(
                    "gateway_database_instance_mismatch",
                    identity);
            }

            if ((expectedSchemaMin.HasValue && identity.SchemaVersion < expectedSchemaMin.Value) ||
                (expectedSchemaMax.HasValue && identity.SchemaVersion > expectedSchemaMax.Value))
            {
                return GatewayDbProbeResult.Unhealthy(
                    "gateway_database_schema_mismatch",
                    identity);
            }

            // A new GUID per probe means the readback can only match if this probe's write landed,
            // not a value left by an earlier probe.
            var nonce = Guid.NewGuid().ToString("D");

            await using var write = connection.CreateCommand();
            write.Transaction = tx;
            write.CommandText = """
UPDATE gateway_runtime_probe
SET nonce = $nonce, updated_at_utc = $updatedAtUtc
WHERE id = 1;
""";
            write.Parameters.AddWithValue("$nonce", nonce);
            write.Parameters.AddWithValue(
                "$updatedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));

            var rows = await write.ExecuteNonQueryAsync(ct);
            // The UPDATE only touches an existing row with id 1 and never creates it. A missing
            // row gives 0 affected rows and is reported as its own reason.
            if (rows != 1)
            {
                return GatewayDbProbeResult.Unhealthy(
                    "gateway_database_probe_row_missing",
                    identity);
            }

            await using var read = connection.CreateCommand();
            read.Transaction = tx;
            read.CommandText =
                "SELECT nonce FROM gateway_runtime_probe WHERE id = 1 LIMIT 1;";

            // A null scalar becomes an empty string here, which never equals the GUID text, so a
            // vanished row fails verification.
            var observed = Convert.ToString(
                await read.ExecuteScalarAsync(ct),
                CultureInfo.InvariantCulture);
            if (!string.Equals(observed, nonce, StringComparison.Ordinal))
            {
                return GatewayDbProbeResult.Unhealthy(
                    "gateway_database_probe_verification_failed",
                    identity);
            }

            await tx.CommitAsync(ct);
            return GatewayDbProbeResult.Healthy(identity, writeVerified: true);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is first passed to HandleDatabaseException. It
            // is then reported as Unhealthy carrying only the exception message, with no identity
            // attached.
            HandleDatabaseException(ex);
            return GatewayDbProbeResult.Unhealthy(ex.Message);
        }
    }

    public async Task<GatewayCanonicalAuthorityApplyResult>
        SaveCanonicalAuthorityAsync(
            GatewayCanonicalAuthorityDecisionRecord canonical,
            GatewaySessionAuthorityRecord compatibility,
            bool allowRevisionRegressionForIdentitySwitch,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(canonical);
        ArgumentNullException.ThrowIfNull(compatibility);
        // All three checks run before any database work. The MAC match ignores case, but the
        // revision must be equal and the ETags must match exactly. For example, "AA-01" against
        // "aa-01" passes, while ETag "Abc" against "abc" throws.
        if (!string.Equals(
                canonical.Mac,
                compatibility.Mac,
                StringComparison.OrdinalIgnoreCase) ||
            canonical.Revision != compatibility.Revision ||
            !string.Equals(
                canonical.CompatibilityETag,
                compatibility.ETag,
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Canonical and compatibility authority records must describe the same delivery.");
        }

        // The mutation helper supplies the connection and token. Everything inside runs under the
        // label given here.
        return await ExecuteMutationWithConnectionAsync(
            "gateway-db.save-canonical-authority",
            async (connection, token) =>
            {
                await using var tx = connection.BeginTransaction();
                // The lookups and both upserts use the normalized MAC. A MAC that fails
                // normalization throws inside the mutation, before anything is read.
                var mac = NormalizeMac(canonical.Mac) ??
                          throw new ArgumentException("Canonical authority MAC was invalid.");
                // Both stored rows are read inside the same transaction as the writes, so the
                // evaluation and the upserts see one consistent state.
                var existingCanonical =
                    await ReadCanonicalAuthorityDecisionAsync(
                        connection,
                        tx,
                        mac,
                        token);
                var existingCompatibility =
                    await ReadSessionAuthorityAsync(
                        connection,
                        tx,
                        mac,
                        token);
                // The flag is passed straight through. Whether a lower revision is accepted is
                // decided inside EvaluateStoredPair, not here.
                var decision =
                    GatewayCanonicalAuthorityRecovery.EvaluateStoredPair(
                        existingCanonical,
                        existingCompatibility,
                        canonical,
                        compatibility,
                        allowRevisionRegressionForIdentitySwitch);
                // Both of these dispositions roll back and return the stored records rather than
                // the incoming ones. Every other disposition falls through to the writes below.
                if (decision.Disposition is GatewayDeliveryApplyDisposition.Idempotent
                    or GatewayDeliveryApplyDisposition.StaleOrDivergent)
                {
                    await tx.RollbackAsync(token);
                    return new GatewayCanonicalAuthorityApplyResult(
                        decision.Disposition,
                        existingCanonical,
                        existingCompatibility,
                        decision.Reason);
                }

                // The upsert replaces every column of an existing row for this MAC, so no stale
                // field survives. GUIDs are stored as "D" strings. Times are converted to UTC and
                // written in round-trip "O" format, and ToUniversalTime treats an Unspecified Kind
                // as local.
                using var update = connection.CreateCommand();
                update.Transaction = tx;
                update.CommandText = """
INSERT INTO gateway_delivery_authority (
    mac, workstation_id, authority_epoch, revision,
    decision_id, delivery_id, payload_hash, payload_json,
    compatibility_etag, source_channel, updated_at_utc)
VALUES ($mac, $ws, $epoch, $revision, $decisionId,
        $deliveryId, $hash, $json, $etag, $source, $updated)
ON CONFLICT(mac) DO UPDATE SET
    workstation_id = excluded.workstation_id,
    authority_epoch = excluded.authority_epoch,
    revision = excluded.revision,
    decision_id = excluded.decision_id,
    delivery_id = excluded.delivery_id,
    payload_hash = excluded.payload_hash,
    payload_json = excluded.payload_json,
    compatibility_etag = excluded.compatibility_etag,
    source_channel = excluded.source_channel,
    updated_at_utc = excluded.updated_at_utc;
""";
                update.Parameters.AddWithValue("$mac", mac);
                update.Parameters.AddWithValue(
                    "$ws", canonical.WorkstationId);
                update.Parameters.AddWithValue(
                    "$epoch", canonical.AuthorityEpoch.ToString("D"));
                update.Parameters.AddWithValue(
                    "$revision", canonical.Revision);
                update.Parameters.AddWithValue(
                    "$decisionId", canonical.DecisionId.ToString("D"));
                update.Parameters.AddWithValue(
                    "$deliveryId", canonical.DeliveryId.ToString("D"));
                update.Parameters.AddWithValue(
                    "$hash", canonical.PayloadHash);
                update.Parameters.AddWithValue(
                    "$json", canonical.PayloadJson);
                update.Parameters.AddWithValue(
                    "$etag", canonical.CompatibilityETag);
                update.Parameters.AddWithValue(
                    "$source", canonical.SourceChannel);
                update.Parameters.AddWithValue(
                    "$updated", canonical.UpdatedAtUtc.ToUniversalTime().ToString("O"));
                await update.ExecuteNonQueryAsync(token);

                // The session row's payload_json is serialized from compatibility.Shell rather
                // than copied as a string. Its etag equals the canonical row's compatibility_etag
                // because of the check at the top.
                using var sessionUpdate = connection.CreateCommand();
                sessionUpdate.Transaction = tx;
                sessionUpdate.CommandText = """
INSERT INTO gateway_session_authority (
    mac, workstation_id, authority_epoch, revision,
    payload_hash, payload_json, etag, source_channel, updated_at_utc)
VALUES ($mac, $workstationId, $authorityEpoch, $revision,
        $payloadHash, $payloadJson, $etag, $sourceChannel, $updatedAtUtc)
ON CONFLICT(mac) DO UPDATE SET
    workstation_id = excluded.workstation_id,
    authority_epoch = excluded.authority_epoch,
    revision = excluded.revision,
    payload_hash = excluded.payload_hash,
    payload_json = excluded.payload_json,
    etag = excluded.etag,
    source_channel = excluded.source_channel,
    updated_at_utc = excluded.updated_at_utc;
""";
                sessionUpdate.Parameters.AddWithValue("$mac", mac);
                sessionUpdate.Parameters.AddWithValue(
                    "$workstationId", compatibility.WorkstationId);
                sessionUpdate.Parameters.AddWithValue(
                    "$authorityEpoch", compatibility.AuthorityEpoch.ToString("D"));
                sessionUpdate.Parameters.AddWithValue(
                    "$revision", compatibility.Revision);
                sessionUpdate.Parameters.AddWithValue(
                    "$payloadHash", compatibility.PayloadHash);
                sessionUpdate.Parameters.AddWithValue(
                    "$payloadJson", JsonSerializer.Serialize(compatibility.Shell));
                sessionUpdate.Parameters.AddWithValue(
                    "$etag", compatibility.ETag);
                sessionUpdate.Parameters.AddWithValue(
                    "$sourceChannel", compatibility.SourceChannel);
                sessionUpdate.Parameters.AddWithValue(
                    "$updatedAtUtc",
                    compatibility.UpdatedAtUtc.ToUniversalTime().ToString("O"));
                await sessionUpdate.ExecuteNonQueryAsync(token);

                // Both upserts commit together, so an exception in either one leaves neither table
                // changed. The result returns the incoming records with the evaluated disposition
                // and reason.
                await tx.CommitAsync(token);
                return new GatewayCanonicalAuthorityApplyResult(
                    decision.Disposition,
                    canonical,
                    compatibility,
                    decision.Reason);
            },
            cancellationToken);
    }
}

/// <summary>
/// Row shape for gateway_delivery_authority. CompatibilityETag and Revision must match the paired
/// session record for SaveCanonicalAuthorityAsync to accept it.
/// </summary>
public sealed record GatewayCanonicalAuthorityDecisionRecord(
    string Mac,
    int WorkstationId,
    Guid AuthorityEpoch,
    long Revision,
    Guid DecisionId,
    Guid DeliveryId,
    string PayloadHash,
    string PayloadJson,
    string CompatibilityETag,
    string SourceChannel,
    DateTime UpdatedAtUtc);
