/*
 * Keeps the gateway's state in one SQLite file: session presentation, bookings, availability,
 * delivery and session authority, assets and shell auth records. Each public method goes through
 * ExecuteWithConnectionAsync, which first runs the one-time InitializeAsync, refuses work once the
 * store is marked fatal, opens a fresh unpooled connection and sends non-cancellation failures to
 * HandleDatabaseException before rethrowing. Writes also pass through
 * ExecuteMutationWithConnectionAsync, which holds a fence critical operation around the whole
 * call. The shared state is the initialized flag, guarded by a one-permit semaphore, and the fatal
 * flag with its reason. The authority helpers read and upsert rows inside a transaction that the
 * caller supplies.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Nexus.Gateway.Core;
using Nexus.Shared.Workstations;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The gateway's SQLite database at the active runtime's &lt;DataRoot&gt;/gateway.db. Every
/// operation opens its own connection; writes run as critical operations of the operation fence,
/// so a drain waits for them and refuses new ones.
/// </summary>
public sealed partial class GatewayConfigStore : IShellAuthPersistence
{
    /// <summary>
    /// Every statement is CREATE TABLE IF NOT EXISTS, so running the script at each initialization
    /// changes nothing once the tables exist. Times are stored as round-trip "O" text and GUIDs as
    /// "D" text. The primary keys on mac, workstation_id or hash are the conflict targets that the
    /// upserts below rely on. The retired identity table uses a composite key, so one MAC can hold
    /// several workstation and epoch pairs.
    /// </summary>
    private const string StoreSchema = """
        CREATE TABLE IF NOT EXISTS gateway_session_presentation (
            mac TEXT PRIMARY KEY,
            version INTEGER NOT NULL,
            payload_json TEXT NOT NULL,
            etag TEXT NOT NULL,
            source_channel TEXT NOT NULL,
            updated_at_utc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS gateway_booking (
            workstation_id INTEGER PRIMARY KEY,
            starts_at_utc TEXT,
            ends_at_utc TEXT,
            minutes_until INTEGER NOT NULL,
            updated_at_utc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS gateway_availability_sync (
            workstation_id INTEGER PRIMARY KEY,
            revision INTEGER NOT NULL,
            last_event_at_utc TEXT
        );
        CREATE TABLE IF NOT EXISTS gateway_station_availability (
            workstation_id INTEGER PRIMARY KEY,
            maintenance INTEGER NOT NULL,
            updated_at_utc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS gateway_retired_authority_identity (
            mac TEXT NOT NULL,
            workstation_id INTEGER NOT NULL,
            authority_epoch TEXT NOT NULL,
            PRIMARY KEY (mac, workstation_id, authority_epoch)
        );
        CREATE TABLE IF NOT EXISTS gateway_delivery_authority (
            mac TEXT PRIMARY KEY,
            workstation_id INTEGER NOT NULL,
            authority_epoch TEXT NOT NULL,
            revision INTEGER NOT NULL,
            decision_id TEXT NOT NULL,
            delivery_id TEXT NOT NULL,
            payload_hash TEXT NOT NULL,
            payload_json TEXT NOT NULL,
            compatibility_etag TEXT NOT NULL,
            source_channel TEXT NOT NULL,
            updated_at_utc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS gateway_asset (
            hash TEXT PRIMARY KEY,
            file_name TEXT NOT NULL,
            mime_type TEXT NOT NULL,
            size_bytes INTEGER NOT NULL,
            updated_at_utc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS gateway_shell_auth (
            mac TEXT PRIMARY KEY,
            payload_json TEXT NOT NULL,
            updated_at_utc TEXT NOT NULL
        );
        """;

    /// <summary>
    /// The continuity bootstrap makes gateway_session_authority with a required session_state and
    /// without the identity columns that canonical deliveries write. SQLite cannot alter a column,
    /// so the table is rebuilt once, its rows kept: a delivery row without a session state gets ''.
    /// </summary>
    private const string SessionAuthorityRebuild = """
        CREATE TABLE gateway_session_authority_rebuilt (
            mac TEXT PRIMARY KEY,
            revision INTEGER NOT NULL,
            session_state TEXT NOT NULL DEFAULT '',
            payload_json TEXT NOT NULL,
            etag TEXT NOT NULL,
            source_channel TEXT NOT NULL,
            updated_at_utc TEXT NOT NULL,
            workstation_id INTEGER,
            authority_epoch TEXT,
            payload_hash TEXT
        );
        INSERT INTO gateway_session_authority_rebuilt (
            mac, revision, session_state, payload_json, etag, source_channel, updated_at_utc)
        SELECT mac, revision, session_state, payload_json, etag, source_channel, updated_at_utc
        FROM gateway_session_authority;
        DROP TABLE gateway_session_authority;
        ALTER TABLE gateway_session_authority_rebuilt RENAME TO gateway_session_authority;
        """;

    /// <summary>
    /// Computed once in the constructor, so the store keeps using the DataRoot that was active when
    /// it was built.
    /// </summary>
    private readonly string _databasePath;
    private readonly GatewayOperationFence _operationFence;
    private readonly ILogger<GatewayConfigStore> _logger;
    /// <summary>
    /// Serializes InitializeAsync, so concurrent first callers cannot run the bootstrap, schema
    /// script or rebuild twice.
    /// </summary>
    private readonly SemaphoreSlim _initializeGate = new(1, 1);
    /// <summary>
    /// Read and written through Volatile for the lock-free fast path, and set only after the schema
    /// transaction commits.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Holds 0 or 1, and HandleDatabaseException sets it to 1. OpenConnectionAsync checks it and
    /// then throws instead of opening a connection.
    /// </summary>
    private int _dbFatal;
    /// <summary>
    /// Keeps the message of the first fatal error, because later ones do not overwrite it.
    /// </summary>
    private string? _dbFatalReason;

    /// <summary>
    /// Only builds the path. No file is opened until the first operation triggers InitializeAsync.
    /// </summary>
    public GatewayConfigStore(
        GatewayCloudProfileRuntime runtime,
        GatewayOperationFence operationFence,
        ILogger<GatewayConfigStore> logger)
    {
        _databasePath = Path.Combine(runtime.DataRoot, "gateway.db");
        _operationFence = operationFence;
        _logger = logger;
    }

    /// <summary>
    /// Creates the database when it is missing (the continuity bootstrap stamps its identity and
    /// probe row), then the store's own tables. Runs once per store; a failure is thrown and the
    /// next call tries again.
    /// </summary>
    internal async Task InitializeAsync(CancellationToken ct)
    {
        // Fast path: once initialization has committed, callers skip the semaphore entirely.
        if (Volatile.Read(ref _initialized)) return;
        // If cancellation happens while waiting, the exception is thrown before the try block, so
        // Release is correctly skipped for a permit that was never taken.
        await _initializeGate.WaitAsync(ct);
        try
        {
            // Checked again under the gate, because a caller that waited may find that the
            // previous holder already finished.
            if (_initialized) return;
            // Makes sure the database file exists before the ReadWrite connection below, which
            // cannot create it. An invalid result throws its Code as the message and leaves
            // _initialized false, so the next call retries.
            var continuity = await GatewayRuntimeDatabaseContinuity.EnsureProfileDatabaseAsync(_databasePath, ct);
            if (!continuity.IsValid) throw new InvalidOperationException(continuity.Code);
            // Uses OpenConnection rather than OpenConnectionAsync, since the latter calls
            // InitializeAsync again and would wait on this same non-reentrant semaphore forever.
            await using var connection = OpenConnection();
            await connection.OpenAsync(ct);
            // The schema script and the rebuild commit together. If either throws, disposing the
            // uncommitted transaction rolls both back.
            await using var transaction = connection.BeginTransaction();
            await using var schema = CreateCommand(connection, transaction, StoreSchema);
            await schema.ExecuteNonQueryAsync(ct);
            await using var column = CreateCommand(connection, transaction,
                "SELECT COUNT(*) FROM pragma_table_info('gateway_session_authority') WHERE name = 'authority_epoch';");
            // The scalar comes back boxed, so Convert.ToInt64 turns it into a number to compare
            // with 0.
            if (Convert.ToInt64(await column.ExecuteScalarAsync(ct)) == 0)
            {
                // The rebuilt table's identity columns are nullable, and copied rows get NULL
                // there. ReadSessionAuthorityAsync turns those NULLs into 0, Guid.Empty and null.
                await using var rebuild = CreateCommand(connection, transaction, SessionAuthorityRebuild);
                await rebuild.ExecuteNonQueryAsync(ct);
            }
            await transaction.CommitAsync(ct);
            // Set only after the commit, so a failed attempt never marks the store as initialized.
            Volatile.Write(ref _initialized, true);
        }
        finally
        {
            // Runs on the early return and on exceptions too, so a failed attempt does not block
            // later callers.
            _initializeGate.Release();
        }
    }

    /// <summary>
    /// Every call makes a new handle with no pooling and a private cache, so disposing the
    /// connection closes the file handle. ReadWrite mode opens an existing file only, and
    /// DefaultTimeout sets the command timeout to 10 seconds.
    /// </summary>
    private SqliteConnection OpenConnection()
        => new(new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 10
        }.ToString());

    /// <summary>
    /// Order matters: initialize first, then check the fatal flag, then open the connection.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken ct)
    {
        await InitializeAsync(ct);
        // This throw happens inside ExecuteWithConnectionAsync's try block. It is not a
        // SqliteException, so HandleDatabaseException only logs a warning and the caller gets the
        // stored reason.
        if (Volatile.Read(ref _dbFatal) == 1) throw new InvalidOperationException(_dbFatalReason);
        var connection = OpenConnection();
        await connection.OpenAsync(ct);
        return connection;
    }

    /// <summary>
    /// The connection is disposed before the result is returned. Exceptions from initialization,
    /// opening and the operation are all classified here. Cancellation is excluded, so it is
    /// neither logged nor able to mark the store fatal.
    /// </summary>
    private async Task<T> ExecuteWithConnectionAsync<T>(
        Func<SqliteConnection, CancellationToken, Task<T>> operation, CancellationToken ct)
    {
        try
        {
            await using var connection = await OpenConnectionAsync(ct);
            return await operation(connection, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The plain throw afterwards keeps the original stack trace. Classification only logs
            // or flags, and never swallows the error.
            HandleDatabaseException(ex);
            throw;
        }
    }

    /// <summary>
    /// The await sits inside the using scope, so the fence entry covers the connection's whole
    /// lifetime and is left only once the mutation has finished or failed.
    /// </summary>
    private async Task<T> ExecuteMutationWithConnectionAsync<T>(
        string operationName, Func<SqliteConnection, CancellationToken, Task<T>> mutation, CancellationToken ct)
    {
        using var operation = _operationFence.EnterCriticalOperation(operationName);
        return await ExecuteWithConnectionAsync(mutation, ct);
    }

    /// <summary>
    /// A damaged file (SQLITE_CORRUPT) or one that is no database (SQLITE_NOTADB) stays so: the
    /// store is marked fatal and refuses further work, and probes report the reason. Other faults
    /// are only logged.
    /// </summary>
    private void HandleDatabaseException(Exception exception)
    {
        // A corrupt or non-database file is the only case that marks the store fatal. Busy,
        // constraint and initialization errors fall through to the warning.
        if (exception is SqliteException { SqliteErrorCode: SQLitePCL.raw.SQLITE_CORRUPT or SQLitePCL.raw.SQLITE_NOTADB })
        {
            // The reason is written before the flag, so a reader that sees _dbFatal == 1 also
            // finds a reason set.
            _dbFatalReason ??= "gateway_database_unusable: " + exception.Message;
            Volatile.Write(ref _dbFatal, 1);
            _logger.LogCritical(exception, "Gateway DB marked fatal. Path={Path}", _databasePath);
            return;
        }
        _logger.LogWarning(exception, "Gateway DB operation failed. Path={Path}", _databasePath);
    }

    /// <summary>
    /// A null value is bound as DBNull.Value so that it becomes SQL NULL, which the nullable
    /// identity columns of gateway_session_authority rely on. Single-statement writes pass a null
    /// transaction.
    /// </summary>
    private static SqliteCommand CreateCommand(
        SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Stored times are round-trip text; one without an offset is read as UTC.
    /// </summary>
    private static DateTime ParseUtc(string value)
        => DateTime.Parse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// The shared MAC form (12 upper-case hex digits); null for an empty or reserved MAC.
    /// </summary>
    private static string? NormalizeMac(string? mac)
        => WorkstationIdentity.NormalizeMac(mac) is { Length: > 0 } normalized ? normalized : null;

    /// <summary>
    /// A canonical decision record carries its workstation and epoch directly, so only a missing
    /// record gives no identity.
    /// </summary>
    private static AuthorityIdentity? ReadAuthorityIdentity(GatewayCanonicalAuthorityDecisionRecord? record)
        => record is null ? null : new AuthorityIdentity(record.WorkstationId, record.AuthorityEpoch);

    /// <summary>
    /// A compatibility row carries an identity only when it came from a canonical delivery.
    /// </summary>
    private static AuthorityIdentity? ReadAuthorityIdentity(GatewaySessionAuthorityRecord? record)
        => record is null || record.AuthorityEpoch == Guid.Empty
            ? null : new AuthorityIdentity(record.WorkstationId, record.AuthorityEpoch);

    /// <summary>
    /// Only passes its arguments on to GatewayCanonicalAuthorityRecovery.Compare, and the nullable
    /// result comes from there.
    /// </summary>
    private static GatewayCanonicalAuthorityApplyResult? CompareCanonicalDelivery(
        GatewayCanonicalAuthorityDecisionRecord canonical,
        GatewaySessionAuthorityRecord compatibility,
        GatewayCanonicalAuthorityDecisionRecord? existingCanonical,
        GatewaySessionAuthorityRecord? existingCompatibility)
        => GatewayCanonicalAuthorityRecovery.Compare(canonical, compatibility, existingCanonical, existingCompatibility);

    /// <summary>
    /// Reads the delivery authority row for an already normalized MAC inside the caller's
    /// transaction. mac is the primary key, so LIMIT 1 can match at most one row.
    /// </summary>
    private static async Task<GatewayCanonicalAuthorityDecisionRecord?> ReadCanonicalAuthorityDecisionAsync(
        SqliteConnection connection, SqliteTransaction transaction, string mac, CancellationToken token)
    {
        await using var command = CreateCommand(connection, transaction, """
            SELECT workstation_id, authority_epoch, revision, decision_id, delivery_id, payload_hash,
                   payload_json, compatibility_etag, source_channel, updated_at_utc
            FROM gateway_delivery_authority
            WHERE mac = $mac
            LIMIT 1;
            """, ("$mac", mac));
        await using var reader = await command.ExecuteReaderAsync(token);
        // Reader ordinals follow the SELECT list. GUID columns go through Guid.Parse, which throws
        // on text that is not a GUID, and times go through ParseUtc.
        return !await reader.ReadAsync(token) ? null : new GatewayCanonicalAuthorityDecisionRecord(
            mac, reader.GetInt32(0), Guid.Parse(reader.GetString(1)), reader.GetInt64(2),
            Guid.Parse(reader.GetString(3)), Guid.Parse(reader.GetString(4)), reader.GetString(5),
            reader.GetString(6), reader.GetString(7), reader.GetString(8), ParseUtc(reader.GetString(9)));
    }

    /// <summary>The session authority row stored for the MAC, or null when there is none.</summary>
    public Task<GatewaySessionAuthorityRecord?> GetSessionAuthorityAsync(string mac, CancellationToken cancellationToken)
        => ExecuteWithConnectionAsync(async (connection, token) =>
        {
            // An empty or reserved MAC returns null without touching the table.
            if (NormalizeMac(mac) is not { } normalized) return null;
            // A deferred transaction takes no write lock for this read. It is disposed without a
            // commit, which just rolls back a transaction that wrote nothing.
            await using var transaction = connection.BeginTransaction(deferred: true);
            return await ReadSessionAuthorityAsync(connection, transaction, normalized, token);
        }, cancellationToken);

    /// <summary>
    /// NULL identity columns, from rows copied by the rebuild or written without an identity, come
    /// back as WorkstationId 0, Guid.Empty and null. ReadAuthorityIdentity treats Guid.Empty as
    /// having no identity, so these rows round-trip unchanged.
    /// </summary>
    private static async Task<GatewaySessionAuthorityRecord?> ReadSessionAuthorityAsync(
        SqliteConnection connection, SqliteTransaction transaction, string mac, CancellationToken token)
    {
        await using var command = CreateCommand(connection, transaction, """
            SELECT revision, session_state, payload_json, etag, source_channel, updated_at_utc,
                   workstation_id, authority_epoch, payload_hash
            FROM gateway_session_authority
            WHERE mac = $mac
            LIMIT 1;
            """, ("$mac", mac));
        await using var reader = await command.ExecuteReaderAsync(token);
        if (!await reader.ReadAsync(token)) return null;
        return new GatewaySessionAuthorityRecord(
            mac, reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
            reader.GetString(4), ParseUtc(reader.GetString(5)))
        {
            WorkstationId = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
            AuthorityEpoch = reader.IsDBNull(7) ? Guid.Empty : Guid.Parse(reader.GetString(7)),
            PayloadHash = reader.IsDBNull(8) ? null : reader.GetString(8)
        };
    }

    /// <summary>
    /// Replaces every column of the MAC's row on conflict. GUIDs are written in "D" form to match
    /// Guid.Parse on read. Times are converted to UTC first, so a Local 12:00 at UTC+2 is stored as
    /// 10:00Z.
    /// </summary>
    private static async Task UpsertCanonicalAuthorityDecisionAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        GatewayCanonicalAuthorityDecisionRecord record, CancellationToken token)
    {
        await using var command = CreateCommand(connection, transaction, """
            INSERT INTO gateway_delivery_authority (
                mac, workstation_id, authority_epoch, revision, decision_id, delivery_id,
                payload_hash, payload_json, compatibility_etag, source_channel, updated_at_utc)
            VALUES ($mac, $ws, $epoch, $revision, $decisionId, $deliveryId,
                    $hash, $json, $etag, $source, $updated)
            ON CONFLICT(mac) DO UPDATE SET
                workstation_id = excluded.workstation_id, authority_epoch = excluded.authority_epoch,
                revision = excluded.revision, decision_id = excluded.decision_id,
                delivery_id = excluded.delivery_id, payload_hash = excluded.payload_hash,
                payload_json = excluded.payload_json, compatibility_etag = excluded.compatibility_etag,
                source_channel = excluded.source_channel, updated_at_utc = excluded.updated_at_utc;
            """,
            ("$mac", record.Mac), ("$ws", record.WorkstationId), ("$epoch", record.AuthorityEpoch.ToString("D")),
            ("$revision", record.Revision), ("$decisionId", record.DecisionId.ToString("D")),
            ("$deliveryId", record.DeliveryId.ToString("D")), ("$hash", record.PayloadHash),
            ("$json", record.PayloadJson), ("$etag", record.CompatibilityETag), ("$source", record.SourceChannel),
            ("$updated", record.UpdatedAtUtc.ToUniversalTime().ToString("O")));
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Identity comes from ReadAuthorityIdentity, so a record whose epoch is Guid.Empty writes NULL
    /// for both workstation_id and authority_epoch, even when its WorkstationId is non-zero. A null
    /// SessionState is stored as '' to satisfy NOT NULL.
    /// </summary>
    private static async Task UpsertSessionAuthorityAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        GatewaySessionAuthorityRecord record, CancellationToken token)
    {
        var identity = ReadAuthorityIdentity(record);
        await using var command = CreateCommand(connection, transaction, """
            INSERT INTO gateway_session_authority (
                mac, revision, session_state, payload_json, etag, source_channel, updated_at_utc,
                workstation_id, authority_epoch, payload_hash)
            VALUES ($mac, $revision, $sessionState, $payload, $etag, $source, $updated, $ws, $epoch, $hash)
            ON CONFLICT(mac) DO UPDATE SET
                revision = excluded.revision, session_state = excluded.session_state,
                payload_json = excluded.payload_json, etag = excluded.etag,
                source_channel = excluded.source_channel, updated_at_utc = excluded.updated_at_utc,
                workstation_id = excluded.workstation_id, authority_epoch = excluded.authority_epoch,
                payload_hash = excluded.payload_hash;
            """,
            ("$mac", record.Mac), ("$revision", record.Revision), ("$sessionState", record.SessionState ?? string.Empty),
            ("$payload", record.PayloadJson), ("$etag", record.ETag), ("$source", record.SourceChannel),
            ("$updated", record.UpdatedAtUtc.ToUniversalTime().ToString("O")), ("$ws", identity?.WorkstationId),
            ("$epoch", identity?.Epoch.ToString("D")), ("$hash", record.PayloadHash));
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Reads without a transaction, ordered by MAC. An empty table gives an empty list.
    /// </summary>
    public Task<IReadOnlyList<GatewayAuthRecord>> GetAllAuthAsync(CancellationToken cancellationToken)
        => ExecuteWithConnectionAsync<IReadOnlyList<GatewayAuthRecord>>(async (connection, token) =>
        {
            await using var command = CreateCommand(connection, null,
                "SELECT mac, payload_json, updated_at_utc FROM gateway_shell_auth ORDER BY mac;");
            await using var reader = await command.ExecuteReaderAsync(token);
            var records = new List<GatewayAuthRecord>();
            while (await reader.ReadAsync(token))
                records.Add(new GatewayAuthRecord(reader.GetString(0), reader.GetString(1), ParseUtc(reader.GetString(2))));
            return records;
        }, cancellationToken);

    /// <summary>
    /// record.Mac is stored exactly as given, since this path does not call NormalizeMac. The
    /// affected-row count is returned to the helper, but the public Task drops it.
    /// </summary>
    public Task SaveAuthAsync(GatewayAuthRecord record, CancellationToken cancellationToken)
        => ExecuteMutationWithConnectionAsync("gateway-db.save-shell-auth", async (connection, token) =>
        {
            await using var command = CreateCommand(connection, null, """
                INSERT INTO gateway_shell_auth (mac, payload_json, updated_at_utc)
                VALUES ($mac, $payload, $updated)
                ON CONFLICT(mac) DO UPDATE SET
                    payload_json = excluded.payload_json, updated_at_utc = excluded.updated_at_utc;
                """,
                ("$mac", record.Mac), ("$payload", record.PayloadJson),
                ("$updated", record.UpdatedAtUtc.ToUniversalTime().ToString("O")));
            return await command.ExecuteNonQueryAsync(token);
        }, cancellationToken);

    /// <summary>
    /// Deleting a MAC that has no row affects 0 rows and raises no error.
    /// </summary>
    public Task DeleteAuthAsync(string mac, CancellationToken cancellationToken)
        => ExecuteMutationWithConnectionAsync("gateway-db.delete-shell-auth", async (connection, token) =>
        {
            await using var command = CreateCommand(connection, null,
                "DELETE FROM gateway_shell_auth WHERE mac = $mac;", ("$mac", mac));
            return await command.ExecuteNonQueryAsync(token);
        }, cancellationToken);

    /// <summary>
    /// hash is the primary key, so the filtered read returns at most one record, and FirstOrDefault
    /// gives null when there is none.
    /// </summary>
    public Task<GatewayAssetRecord?> GetAssetAsync(string hash, CancellationToken cancellationToken)
        => ExecuteWithConnectionAsync(async (connection, token) =>
            (await ReadAssetsAsync(connection, "WHERE hash = $hash", ("$hash", hash), token)).FirstOrDefault(),
            cancellationToken);

    public Task<IReadOnlyList<GatewayAssetRecord>> GetAllAssetsAsync(CancellationToken cancellationToken)
        => ExecuteWithConnectionAsync(
            (connection, token) => ReadAssetsAsync(connection, "ORDER BY hash", null, token), cancellationToken);

    /// <summary>
    /// An existing hash has its metadata replaced, so saving the same hash twice leaves one row
    /// holding the latest values.
    /// </summary>
    public Task SaveAssetAsync(GatewayAssetRecord record, CancellationToken cancellationToken)
        => ExecuteMutationWithConnectionAsync("gateway-db.save-asset", async (connection, token) =>
        {
            await using var command = CreateCommand(connection, null, """
                INSERT INTO gateway_asset (hash, file_name, mime_type, size_bytes, updated_at_utc)
                VALUES ($hash, $file, $mime, $size, $updated)
                ON CONFLICT(hash) DO UPDATE SET
                    file_name = excluded.file_name, mime_type = excluded.mime_type,
                    size_bytes = excluded.size_bytes, updated_at_utc = excluded.updated_at_utc;
                """,
                ("$hash", record.Hash), ("$file", record.FileName), ("$mime", record.MimeType),
                ("$size", record.SizeBytes), ("$updated", record.UpdatedAtUtc.ToUniversalTime().ToString("O")));
            return await command.ExecuteNonQueryAsync(token);
        }, cancellationToken);

    public Task DeleteAssetAsync(string hash, CancellationToken cancellationToken)
        => ExecuteMutationWithConnectionAsync("gateway-db.delete-asset", async (connection, token) =>
        {
            await using var command = CreateCommand(connection, null,
                "DELETE FROM gateway_asset WHERE hash = $hash;", ("$hash", hash));
            return await command.ExecuteNonQueryAsync(token);
        }, cancellationToken);

    /// <summary>
    /// The filter is added to the SQL as text while the optional parameter is bound separately.
    /// Callers pass literal clauses such as "WHERE hash = $hash" or "ORDER BY hash".
    /// </summary>
    private static async Task<IReadOnlyList<GatewayAssetRecord>> ReadAssetsAsync(
        SqliteConnection connection, string filter, (string, object?)? parameter, CancellationToken token)
    {
        // A parameter is passed as a one-element array, or an empty one when absent, to fill
        // CreateCommand's params argument.
        await using var command = CreateCommand(connection, null,
            "SELECT hash, file_name, mime_type, size_bytes, updated_at_utc FROM gateway_asset " + filter + ";",
            parameter is { } value ? [value] : []);
        await using var reader = await command.ExecuteReaderAsync(token);
        var records = new List<GatewayAssetRecord>();
        // Ordinals follow the SELECT list, and size_bytes is read as a 64-bit integer.
        while (await reader.ReadAsync(token))
            records.Add(new GatewayAssetRecord(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                reader.GetInt64(3), ParseUtc(reader.GetString(4))));
        return records;
    }
}
