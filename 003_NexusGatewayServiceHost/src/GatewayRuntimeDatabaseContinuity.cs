/*
 * Keeps a SQLite gateway database tied to a stable identity and checks it before use.
 * EnsureProfileDatabaseAsync creates a missing file with the two base tables, then hands over to
 * BootstrapLegacyAsync. BootstrapLegacyAsync adds a metadata row holding a random instance GUID
 * and schema version, plus a probe row whose nonce is rewritten on each bootstrap.
 * InspectReadOnlyAsync later opens the same file without writing and confirms all four tables, the
 * stored GUID and a caller-supplied schema range. Both paths run an integrity quick check first,
 * share ReadIdentityAsync, and report most failures as reason codes rather than exceptions.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Nexus.Gateway.ServiceHost;

internal static class GatewayRuntimeDatabaseContinuity
{
    /// <summary>
    /// The bootstrap writes this value into a new metadata row and then demands an exact match;
    /// read-only inspection uses the caller's range instead.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public const string MetadataTable = "gateway_runtime_metadata";
    public const string ProbeTable = "gateway_runtime_probe";

    /// <summary>
    /// Read-only inspection cannot create anything, so the two runtime tables must already exist
    /// from an earlier bootstrap.
    /// </summary>
    private static readonly string[] RequiredTables =
    [
        "gateway_config",
        "gateway_session_authority",
        MetadataTable,
        ProbeTable
    ];

    /// <summary>
    /// Tables that must exist before bootstrap; the runtime tables are not listed because bootstrap
    /// creates them itself.
    /// </summary>
    private static readonly string[] LegacyRequiredTables =
    [
        "gateway_config",
        "gateway_session_authority"
    ];

    /// <summary>
    /// Creates the file and its parent directory when needed, then always runs the bootstrap, so an
    /// existing file reaches BootstrapLegacyAsync with its content untouched here.
    /// </summary>
    public static async Task<GatewayDatabaseContinuityInspection> EnsureProfileDatabaseAsync(
        string databasePath,
        CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(databasePath);
        // GetDirectoryName returns null for a root path, which becomes an ArgumentException thrown
        // to the caller rather than a failure result.
        Directory.CreateDirectory(
            Path.GetDirectoryName(fullPath) ??
            throw new ArgumentException("gateway_database_parent_missing", nameof(databasePath)));
        // Only a missing file gets the base schema; BootstrapLegacyAsync opens without create
        // mode, so the file must exist before that call.
        if (!File.Exists(fullPath))
        {
            // With pooling off, disposing the connection releases the file handle instead of
            // keeping it in a pool; DefaultTimeout is the command timeout in seconds.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = fullPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private,
                Pooling = false,
                DefaultTimeout = 10
            };
            await using var emptyConnection = new SqliteConnection(builder.ToString());
            await emptyConnection.OpenAsync(cancellationToken);
            await using var emptyCommand = emptyConnection.CreateCommand();
            // Only the two base tables; an existing file lacking either one fails the bootstrap
            // table check instead of being repaired here.
            emptyCommand.CommandText =
                """
                CREATE TABLE IF NOT EXISTS gateway_config (
                    id INTEGER PRIMARY KEY CHECK (id = 1),
                    version TEXT NOT NULL,
                    payload_json TEXT NOT NULL,
                    updated_at_utc TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS gateway_session_authority (
                    mac TEXT PRIMARY KEY,
                    revision INTEGER NOT NULL,
                    session_state TEXT NOT NULL,
                    payload_json TEXT NOT NULL,
                    etag TEXT NOT NULL,
                    source_channel TEXT NOT NULL,
                    updated_at_utc TEXT NOT NULL
                );
                """;
            await emptyCommand.ExecuteNonQueryAsync(cancellationToken);
        }
        return await BootstrapLegacyAsync(fullPath, cancellationToken);
    }

    /// <summary>
    /// Adds the runtime tables and identity to a database that already has the base tables, all in
    /// one transaction, and returns the stored identity.
    /// </summary>
    public static async Task<GatewayDatabaseContinuityInspection> BootstrapLegacyAsync(
        string databasePath,
        CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(databasePath);
        // ReadWrite mode below cannot create the file, so a missing path is reported before
        // opening.
        if (!File.Exists(fullPath))
        {
            return GatewayDatabaseContinuityInspection.Failure("gateway_database_missing");
        }
        try
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = fullPath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private,
                Pooling = false,
                DefaultTimeout = 10
            };
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(cancellationToken);
            // A damaged file is rejected before any write is attempted.
            if (!await QuickCheckAsync(connection, cancellationToken))
            {
                return GatewayDatabaseContinuityInspection.Failure("gateway_database_quick_check_failed");
            }
            foreach (var requiredTable in LegacyRequiredTables)
            {
                if (!await TableExistsAsync(connection, requiredTable, cancellationToken))
                {
                    return GatewayDatabaseContinuityInspection.Failure("gateway_database_table_missing:" + requiredTable);
                }
            }

            // Table creation, both inserts and the identity read share this transaction; an early
            // return disposes it uncommitted, which rolls all of them back.
            await using var transaction = connection.BeginTransaction();
            // The round-trip "O" format gives an ISO 8601 UTC string, and both rows get the same
            // timestamp.
            var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            await using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite requires a command on a connection with an open transaction to
            // be enlisted in it, and throws otherwise.
            command.Transaction = transaction;
            // INSERT OR IGNORE keeps an existing metadata row, so the GUID generated below is
            // stored only on the first bootstrap and later calls keep it; the probe upsert
            // replaces the nonce every time.
            command.CommandText =
                """
                CREATE TABLE IF NOT EXISTS gateway_runtime_metadata (
                    id INTEGER PRIMARY KEY CHECK (id = 1),
                    database_instance_id TEXT NOT NULL,
                    schema_version INTEGER NOT NULL CHECK (schema_version > 0),
                    updated_at_utc TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS gateway_runtime_probe (
                    id INTEGER PRIMARY KEY CHECK (id = 1),
                    nonce TEXT NOT NULL,
                    updated_at_utc TEXT NOT NULL
                );
                INSERT OR IGNORE INTO gateway_runtime_metadata (
                    id,
                    database_instance_id,
                    schema_version,
                    updated_at_utc
                ) VALUES (1, $databaseInstanceId, $databaseSchemaVersion, $updatedAtUtc);
                INSERT INTO gateway_runtime_probe (id, nonce, updated_at_utc)
                VALUES (1, $probeNonce, $updatedAtUtc)
                ON CONFLICT(id) DO UPDATE SET
                    nonce = excluded.nonce,
                    updated_at_utc = excluded.updated_at_utc;
                """;
            command.Parameters.AddWithValue("$databaseInstanceId", Guid.NewGuid().ToString("D"));
            command.Parameters.AddWithValue("$databaseSchemaVersion", CurrentSchemaVersion);
            command.Parameters.AddWithValue("$updatedAtUtc", now);
            command.Parameters.AddWithValue("$probeNonce", Guid.NewGuid().ToString("D"));
            await command.ExecuteNonQueryAsync(cancellationToken);

            // Read inside the transaction so it sees the row either just inserted or kept from an
            // earlier run.
            var identity = await ReadIdentityAsync(connection, cancellationToken, transaction);
            // A stored version is never rewritten by the bootstrap. Example: stored schema_version
            // 2 against CurrentSchemaVersion 1 returns gateway_database_schema_mismatch with that
            // identity, and because the commit is skipped the probe nonce update is rolled back.
            if (identity.SchemaVersion != CurrentSchemaVersion)
            {
                return GatewayDatabaseContinuityInspection.Failure(
                    "gateway_database_schema_mismatch",
                    identity);
            }
            await transaction.CommitAsync(cancellationToken);
            return GatewayDatabaseContinuityInspection.Success(identity);
        }
        catch (Exception ex) when (
            ex is SqliteException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // The filter includes InvalidOperationException, so identity errors from
            // ReadIdentityAsync end here as
            // gateway_database_bootstrap_failed:InvalidOperationException; other exception types,
            // cancellation among them, propagate.
            return GatewayDatabaseContinuityInspection.Failure(
                "gateway_database_bootstrap_failed:" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Reads the single metadata row and throws InvalidOperationException when it is absent or
    /// malformed; callers turn that into a failure result through their catch filters.
    /// </summary>
    public static async Task<GatewayDatabaseIdentity> ReadIdentityAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken,
        SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        // Null means no transaction; a caller holding an open transaction must pass it, under the
        // same enlistment rule as the bootstrap.
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT database_instance_id, schema_version
            FROM gateway_runtime_metadata
            WHERE id = 1
            LIMIT 1;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("gateway_database_identity_missing");
        }
        // Rejects text that is not a GUID and the all-zero GUID, which InspectReadOnlyAsync also
        // refuses as an expected value.
        if (!Guid.TryParse(reader.GetString(0), out var instanceId) || instanceId == Guid.Empty)
        {
            throw new InvalidOperationException("gateway_database_identity_invalid");
        }
        // The bootstrap's CHECK enforces a positive version, but a row written elsewhere is still
        // validated here.
        var schemaVersion = reader.GetInt32(1);
        if (schemaVersion <= 0)
        {
            throw new InvalidOperationException("gateway_database_schema_invalid");
        }
        return new GatewayDatabaseIdentity(instanceId, schemaVersion);
    }

    /// <summary>
    /// Checks an existing database without changing it: arguments, file, integrity, all four
    /// tables, instance GUID and schema range, in that order, returning the first failure found.
    /// </summary>
    public static async Task<GatewayDatabaseContinuityInspection> InspectReadOnlyAsync(
        string databasePath,
        Guid expectedDatabaseInstanceId,
        int expectedSchemaMin,
        int expectedSchemaMax,
        CancellationToken cancellationToken = default)
    {
        if (expectedDatabaseInstanceId == Guid.Empty)
        {
            return GatewayDatabaseContinuityInspection.Failure("database_instance_id_invalid");
        }
        // The range is inclusive at both ends. Example: min 1 and max 3 accept stored versions 1
        // to 3; min 2 and max 1 fail here before any file access.
        if (expectedSchemaMin <= 0 || expectedSchemaMax < expectedSchemaMin)
        {
            return GatewayDatabaseContinuityInspection.Failure("database_schema_range_invalid");
        }
        var fullPath = Path.GetFullPath(databasePath);
        if (!File.Exists(fullPath))
        {
            return GatewayDatabaseContinuityInspection.Failure("gateway_database_missing");
        }
        try
        {
            // The timeout here is shorter than the bootstrap's 10 seconds.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = fullPath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
                Pooling = false,
                DefaultTimeout = 5
            };
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(cancellationToken);
            await using var queryOnly = connection.CreateCommand();
            // query_only makes the connection refuse any statement that would change the database,
            // on top of the read-only open mode.
            queryOnly.CommandText = "PRAGMA query_only=ON;";
            await queryOnly.ExecuteNonQueryAsync(cancellationToken);
            if (!await QuickCheckAsync(connection, cancellationToken))
            {
                return GatewayDatabaseContinuityInspection.Failure("gateway_database_quick_check_failed");
            }
            foreach (var requiredTable in RequiredTables)
            {
                if (!await TableExistsAsync(connection, requiredTable, cancellationToken))
                {
                    return GatewayDatabaseContinuityInspection.Failure("gateway_database_table_missing:" + requiredTable);
                }
            }
            var identity = await ReadIdentityAsync(connection, cancellationToken);
            // A database at this path with a different instance GUID fails here even when its
            // tables and schema are valid.
            if (identity.DatabaseInstanceId != expectedDatabaseInstanceId)
            {
                return GatewayDatabaseContinuityInspection.Failure("gateway_database_instance_mismatch", identity);
            }
            if (identity.SchemaVersion < expectedSchemaMin || identity.SchemaVersion > expectedSchemaMax)
            {
                return GatewayDatabaseContinuityInspection.Failure("gateway_database_schema_mismatch", identity);
            }
            return GatewayDatabaseContinuityInspection.Success(identity);
        }
        catch (Exception ex) when (
            ex is SqliteException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Malformed identity rows surface here as
            // gateway_database_read_failed:InvalidOperationException.
            return GatewayDatabaseContinuityInspection.Failure(
                "gateway_database_read_failed:" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// quick_check(1) stops after at most one error row; a healthy file yields the single value
    /// "ok", which ExecuteScalar takes from the first row.
    /// </summary>
    private static async Task<bool> QuickCheckAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var quickCheck = connection.CreateCommand();
        quickCheck.CommandText = "PRAGMA quick_check(1);";
        var value = Convert.ToString(await quickCheck.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        return string.Equals(value, "ok", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only entries of type 'table' count, so a view or index with the same name does not satisfy
    /// the check.
    /// </summary>
    private static async Task<bool> TableExistsAsync(SqliteConnection connection, string tableName, CancellationToken cancellationToken)
    {
        await using var tableCheck = connection.CreateCommand();
        tableCheck.CommandText =
            """
            SELECT COUNT(1)
            FROM sqlite_master
            WHERE type = 'table' AND name = $name;
            """;
        tableCheck.Parameters.AddWithValue("$name", tableName);
        var count = await tableCheck.ExecuteScalarAsync(cancellationToken);
        // COUNT always returns one row, so the scalar is never missing; a value of 1 means the
        // table exists.
        return Convert.ToInt32(count, CultureInfo.InvariantCulture) == 1;
    }
}

internal readonly partial record struct GatewayDatabaseIdentity(
    Guid DatabaseInstanceId,
    int SchemaVersion);
