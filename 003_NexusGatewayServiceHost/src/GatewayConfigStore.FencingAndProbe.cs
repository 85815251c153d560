/*
 * Guards the application of a session authority against identities already retired for a mac, and
 * probes the configuration database's identity and integrity. The fence works out which stored
 * identities an incoming one supersedes and passes them to the retirement step. That step rejects
 * retired or superseded identities, records the superseded ones and caps the retired rows per mac,
 * all within the caller's connection and transaction. The probe reads the database identity twice
 * inside one transaction, around an optional integrity check, so a change between the reads shows
 * up as a diagnostic.
 */
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Data.Sqlite;

namespace Nexus.Gateway.ServiceHost;

public sealed partial class GatewayConfigStore : IShellAuthPersistence
{
    /// <summary>
    /// Fences the incoming identity against the stored ones before any revision comparison.
    /// Returns null when the authority may proceed, otherwise the status that rejects it.
    /// </summary>
    private static Task<GatewaySessionAuthorityApplyStatus?> FenceAuthorityIdentityAsync(
        SqliteConnection connection, SqliteTransaction transaction, string mac,
        AuthorityIdentity? incoming, AuthorityIdentity? compatibility, AuthorityIdentity? canonical,
        CancellationToken token)
    {
        // A delivery of the identity already stored retires nothing and goes on to the revision
        // comparison; only the retired-identity check applies to it. On a switch, the stored
        // identities that differ from the incoming one are retired.
        var switched = (compatibility ?? incoming) != incoming || (canonical ?? incoming) != incoming;
        // Example: with compatibility A, canonical A and incoming B, switched is true, so A is
        // passed in both slots and retired once. With incoming A and both stored as A, nulls are
        // passed and only the retired check runs.
        return ExecuteAuthorityRetirementAsync(connection, transaction, mac, incoming,
            compatibility == incoming ? null : compatibility, switched ? canonical : null, token);
    }

    private static async Task<GatewaySessionAuthorityApplyStatus?> ExecuteAuthorityRetirementAsync(
        SqliteConnection connection, SqliteTransaction transaction, string mac,
        AuthorityIdentity? incoming, AuthorityIdentity? compatibility, AuthorityIdentity? canonical,
        CancellationToken token)
    {
        // With no incoming identity there is nothing to fence or retire, so the authority proceeds
        // even if stored identities exist.
        if (incoming is null) return null;
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            SELECT COUNT(*) FROM gateway_retired_authority_identity
            WHERE mac = $mac AND workstation_id = $ws AND authority_epoch = $epoch;
            """;
        cmd.Parameters.AddWithValue("$mac", mac);
        cmd.Parameters.AddWithValue("$ws", incoming.Value.WorkstationId);
        // The epoch is matched by its "D" text form, and the inserts below use the same format so
        // these lookups find those rows.
        cmd.Parameters.AddWithValue("$epoch", incoming.Value.Epoch.ToString("D"));
        if (Convert.ToInt64(await cmd.ExecuteScalarAsync(token)) != 0)
            return GatewaySessionAuthorityApplyStatus.Stale;
        // Example: with compatibility A, canonical B and incoming B, both are passed here and B is
        // rejected as Stale before anything is retired.
        if (compatibility is not null && canonical is not null &&
            compatibility != canonical && incoming == canonical)
            return GatewaySessionAuthorityApplyStatus.Stale;
        // Nulls are dropped and equal identities collapse, so an identity held in both slots is
        // inserted once. An empty list means nothing is retired and the cap is not checked.
        var authorities = new[] { compatibility, canonical }.Where(value => value is not null).Distinct().ToArray();
        if (authorities.Length == 0) return null;
        foreach (var authority in authorities)
        {
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // If a constraint already covers the row, OR IGNORE skips it instead of raising an
            // error that would fail the transaction.
            insert.CommandText = """
                INSERT OR IGNORE INTO gateway_retired_authority_identity (mac, workstation_id, authority_epoch)
                VALUES ($mac, $ws, $epoch);
                """;
            insert.Parameters.AddWithValue("$mac", mac);
            insert.Parameters.AddWithValue("$ws", authority!.Value.WorkstationId);
            insert.Parameters.AddWithValue("$epoch", authority.Value.Epoch.ToString("D"));
            await insert.ExecuteNonQueryAsync(token);
        }
        await using var count = connection.CreateCommand();
        count.Transaction = transaction;
        // The cap is checked after the inserts and counts every retired row for this mac. An apply
        // that takes the total past 128 yields ProtocolViolation with its rows already written in
        // the caller's transaction.
        count.CommandText = "SELECT COUNT(*) FROM gateway_retired_authority_identity WHERE mac = $mac;";
        count.Parameters.AddWithValue("$mac", mac);
        return Convert.ToInt64(await count.ExecuteScalarAsync(token)) > 128
            ? GatewaySessionAuthorityApplyStatus.ProtocolViolation : null;
    }


    /// <summary>
    /// Compatible is reported only when all three expectations are supplied, none mismatches, the
    /// integrity check passes and the stored state is Compatible.
    /// </summary>
    public async Task<GatewayDbProbeResult> ProbeAsync(Guid? expectedDatabaseInstanceId = null,
        int? expectedSchemaMin = null, int? expectedSchemaMax = null, CancellationToken ct = default)
    {
        using var guard = _operationFence.EnterCriticalOperation("gateway-db.probe");
        await using var connection = await OpenConnectionAsync(ct);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct);
        GatewayDatabaseIdentity first = await GatewayRuntimeDatabaseContinuity.ReadIdentityAsync(connection, ct, transaction);
        var diagnostics = new List<string>();
        if (expectedDatabaseInstanceId is not null && expectedDatabaseInstanceId != first.ConfigStoreInstanceId)
            diagnostics.Add("config_store_instance_mismatch");
        if (expectedSchemaMin is not null && first.SchemaMin != expectedSchemaMin)
            diagnostics.Add("schema_min_mismatch");
        if (expectedSchemaMax is not null && first.SchemaMax != expectedSchemaMax)
            diagnostics.Add("schema_max_mismatch");
        // The integrity check is skipped once a mismatch is found or the stored state is not
        // Compatible, since the result is already incompatible.
        if (diagnostics.Count == 0 && first.CompatibilityState == GatewayDatabaseIdentity.Compatible)
        {
            await using var integrity = connection.CreateCommand();
            integrity.Transaction = transaction;
            integrity.CommandText = "PRAGMA integrity_check;";
            string? result = await integrity.ExecuteScalarAsync(ct) as string;
            if (!Equals(result, "ok")) diagnostics.Add("integrity_failed");
        }
        // A second read in the same transaction detects an identity that changed while the probe
        // ran.
        GatewayDatabaseIdentity second = await GatewayRuntimeDatabaseContinuity.ReadIdentityAsync(connection, ct, transaction);
        if (second != first) diagnostics.Add("identity_disturbed");
        bool compatible = expectedDatabaseInstanceId is not null && expectedSchemaMin is not null &&
            expectedSchemaMax is not null && diagnostics.Count == 0 &&
            first.CompatibilityState == GatewayDatabaseIdentity.Compatible;
        // Example: if only the instance id is expected and everything matches, compatible is false
        // and the identity is reported with its state set to Incompatible.
        GatewayDatabaseIdentity reported = compatible
            ? first : first with { CompatibilityState = GatewayDatabaseIdentity.Incompatible };
        return new GatewayDbProbeResult(reported, compatible, diagnostics, first == second);
    }
}
