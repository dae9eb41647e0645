using System;
using System.Buffers.Binary;
using System.Data;
using System.Linq;
using System.IO;
using System.Data.Common;
using System.Data.SQLite;
using System.Security.Cryptography;
using MySqlConnector;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using Antlr4.Runtime;
using Dapper;
using sistemaStock.Models;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using Microsoft.Web.WebView2.Wpf;
using ClosedXML.Excel;
using System.Text.Json;
using QRCoder;
using System.Management;
using Microsoft.Extensions.Hosting;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Json;
using SkiaSharp;
using System.IO.Compression;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Builds the offline-sync schema in a fixed order: create tables, add missing columns,
        /// backfill UpdatedAtUtc, then create indexes. On MySQL it returns early unless AppMode
        /// equals "Nube" (case-insensitive) and the offline-critical setting is on; on SQLite it
        /// always runs. isMySql only picks the DDL types, while the column and backfill branch is
        /// chosen by the connection's runtime type, so a connection of neither type gets tables and
        /// indexes but no added columns.
        /// </summary>
        private async Task EnsureCloudOfflineSchemaAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            if (isMySql)
            {
                // La cola offline es exclusiva PC Nube -> cloud-sync. En la app Local la cloud
                // nunca sincroniza, asi que evitar DDL innecesario.
                if (!string.Equals(Properties.Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase))
                    return;
                if (!CloudSecretsConfig.GetOfflineCriticalEnabled())
                    return;
            }

            // MySQL needs bounded VARCHAR lengths on indexed columns: 191 characters at up to 4
            // bytes each in utf8mb4 is 764 bytes, within the 767-byte key limit of older InnoDB
            // row formats. SQLite ignores lengths and stores everything as TEXT.
            var textNullable = isMySql ? "VARCHAR(191)" : "TEXT";
            var textShort = isMySql ? "VARCHAR(255)" : "TEXT";
            var textMedium = isMySql ? "VARCHAR(80)" : "TEXT";
            var textCode = isMySql ? "VARCHAR(64)" : "TEXT";
            var textEnum = isMySql ? "VARCHAR(32)" : "TEXT";
            var longText = isMySql ? "LONGTEXT" : "TEXT";
            var dateType = isMySql ? "DATETIME" : "TEXT";
            // SQLite accepts AUTOINCREMENT only on a column declared exactly INTEGER PRIMARY KEY,
            // so BIGINT cannot be used there.
            var pkAuto = isMySql ? "BIGINT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
            // Appended after the closing parenthesis of each CREATE TABLE; empty on SQLite, which
            // has no engine or charset clauses.
            var tableOpts = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;
            // In SQLite, CURRENT_TIMESTAMP as a default stores UTC text in the form YYYY-MM-DD
            // HH:MM:SS.
            var nowExpr = isMySql ? "CURRENT_TIMESTAMP" : "CURRENT_TIMESTAMP";

            // SucursalId is the primary key, so each branch holds at most one lease row; a new
            // lease for a branch must update that row, not insert another one.
            await connection.ExecuteAsync(new CommandDefinition($@"
                CREATE TABLE IF NOT EXISTS CloudOfflineLeases (
                    SucursalId INT NOT NULL PRIMARY KEY,
                    DeviceId {textNullable} NOT NULL,
                    DeviceLabel {textShort} NULL,
                    GrantedMode {textEnum} NOT NULL DEFAULT 'readonly',
                    AcquiredAtUtc {dateType} NOT NULL DEFAULT {nowExpr},
                    ExpiresAtUtc {dateType} NOT NULL DEFAULT {nowExpr},
                    UpdatedAtUtc {dateType} NOT NULL DEFAULT {nowExpr}
                ){tableOpts};", cancellationToken: cancellationToken));

            // Key/value store for sync progress; StateKey is the primary key, so writing a key a
            // second time must update the existing row.
            await connection.ExecuteAsync(new CommandDefinition($@"
                CREATE TABLE IF NOT EXISTS CloudOfflineSyncState (
                    StateKey {textMedium} NOT NULL PRIMARY KEY,
                    StateValue {longText} NULL,
                    UpdatedAtUtc {dateType} NOT NULL DEFAULT {nowExpr}
                ){tableOpts};", cancellationToken: cancellationToken));

            // Maps a local row id to a sync id and a remote id for each EntityType. Uniqueness
            // does not come from this statement but from the two composite indexes created at the
            // end of the method.
            await connection.ExecuteAsync(new CommandDefinition($@"
                CREATE TABLE IF NOT EXISTS CloudOfflineIdMap (
                    Id {pkAuto},
                    EntityType {textCode} NOT NULL,
                    LocalId BIGINT NOT NULL,
                    EntitySyncId {textCode} NULL,
                    RemoteId BIGINT NULL,
                    UpdatedAtUtc {dateType} NOT NULL DEFAULT {nowExpr}
                ){tableOpts};", cancellationToken: cancellationToken));

            // Queue of commands waiting to be sent: a new row starts as Status 'pending' with
            // Attempts 0. DedupeKey is NOT NULL and gets a unique index below, so enqueueing the
            // same key twice fails rather than sending a command twice.
            await connection.ExecuteAsync(new CommandDefinition($@"
                CREATE TABLE IF NOT EXISTS CloudOfflineOutbox (
                    Id {pkAuto},
                    OperationId {textCode} NOT NULL,
                    EntitySyncId {textCode} NULL,
                    TenantAlias {textMedium} NOT NULL,
                    SucursalId INT NOT NULL,
                    UsuarioId INT NULL,
                    DeviceId {textNullable} NOT NULL,
                    CommandType {textCode} NOT NULL,
                    ProductId INT NULL,
                    PayloadJson {longText} NOT NULL,
                    CreatedAtUtc {dateType} NOT NULL DEFAULT {nowExpr},
                    Status {textEnum} NOT NULL DEFAULT 'pending',
                    Attempts INT NOT NULL DEFAULT 0,
                    LastError {longText} NULL,
                    DedupeKey {textNullable} NOT NULL,
                    UpdatedAtUtc {dateType} NOT NULL DEFAULT {nowExpr}
                ){tableOpts};", cancellationToken: cancellationToken));

            // CREATE TABLE IF NOT EXISTS never alters a table that already exists, so sync columns
            // are added to existing business tables one by one, and only when missing. This
            // includes CloudOfflineOutbox.ProductId for outbox tables that already existed without
            // it.
            if (connection is MySqlConnection mySql)
            {
                await EnsureMySqlColumnAsync(mySql, "Clientes", "OfflineSyncId", "VARCHAR(64) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Clientes", "UpdatedAtUtc", "DATETIME NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Clientes", "Email", "VARCHAR(255) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Ventas", "OfflineSyncId", "VARCHAR(64) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Ventas", "UpdatedAtUtc", "DATETIME NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "OfflineSyncId", "VARCHAR(64) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaSesiones", "UpdatedAtUtc", "DATETIME NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "OfflineSyncId", "VARCHAR(64) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CajaMovimientos", "UpdatedAtUtc", "DATETIME NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Productos", "OfflineSyncId", "VARCHAR(64) NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "CloudOfflineOutbox", "ProductId", "INT NULL", cancellationToken);
                // Backfill fills only NULL values, so running it again never overwrites a stamp.
                // Each table falls back through its own dates: a CajaSesiones row with FechaCierre
                // NULL and FechaApertura set gets FechaApertura, and one with both NULL gets the
                // current UTC time.
                await connection.ExecuteAsync(new CommandDefinition("UPDATE Clientes SET UpdatedAtUtc = UTC_TIMESTAMP() WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));
                await connection.ExecuteAsync(new CommandDefinition("UPDATE Ventas SET UpdatedAtUtc = COALESCE(FechaHora, UTC_TIMESTAMP()) WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));
                await connection.ExecuteAsync(new CommandDefinition("UPDATE CajaSesiones SET UpdatedAtUtc = COALESCE(FechaCierre, FechaApertura, UTC_TIMESTAMP()) WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));
                await connection.ExecuteAsync(new CommandDefinition("UPDATE CajaMovimientos SET UpdatedAtUtc = COALESCE(FechaCreacionUtc, Fecha, UTC_TIMESTAMP()) WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));
            }
            else if (IsSqliteConnection(connection))
            {
                // The SQLite helper takes several column definitions per table in one call. The
                // backfill below copies the same fallback order as the MySQL branch.
                await EnsureSqliteColumnsIfMissingAsync(connection, "Clientes", cancellationToken,
                    ("OfflineSyncId", "TEXT NULL"),
                    ("UpdatedAtUtc", "TEXT NULL"),
                    ("Email", "TEXT NULL"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "Ventas", cancellationToken,
                    ("OfflineSyncId", "TEXT NULL"),
                    ("UpdatedAtUtc", "TEXT NULL"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "CajaSesiones", cancellationToken,
                    ("OfflineSyncId", "TEXT NULL"),
                    ("UpdatedAtUtc", "TEXT NULL"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "CajaMovimientos", cancellationToken,
                    ("OfflineSyncId", "TEXT NULL"),
                    ("UpdatedAtUtc", "TEXT NULL"));
                await EnsureSqliteColumnsIfMissingAsync(connection, "Productos", cancellationToken,
                    ("OfflineSyncId", "TEXT NULL"));
                // The product an outbox command touches, when it touches one, so the stock refresh
                // can keep exactly those products; NULL means the command was not tied to one.
                await EnsureSqliteColumnsIfMissingAsync(connection, "CloudOfflineOutbox", cancellationToken,
                    ("ProductId", "INTEGER NULL"));
                // datetime('now') returns UTC in SQLite, which matches UTC_TIMESTAMP() on MySQL.
                await connection.ExecuteAsync(new CommandDefinition("UPDATE Clientes SET UpdatedAtUtc = datetime('now') WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));
                await connection.ExecuteAsync(new CommandDefinition("UPDATE Ventas SET UpdatedAtUtc = COALESCE(FechaHora, datetime('now')) WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));
                await connection.ExecuteAsync(new CommandDefinition("UPDATE CajaSesiones SET UpdatedAtUtc = COALESCE(FechaCierre, FechaApertura, datetime('now')) WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));
                await connection.ExecuteAsync(new CommandDefinition("UPDATE CajaMovimientos SET UpdatedAtUtc = COALESCE(FechaCreacionUtc, Fecha, datetime('now')) WHERE UpdatedAtUtc IS NULL;", cancellationToken: cancellationToken));
            }

            // Indexes come last because each one needs its columns to exist. Both engines let a
            // unique index hold many NULLs, so rows without an OfflineSyncId do not collide with
            // one another.
            await CreateIndexSafeAsync(connection, isMySql, "uq_Clientes_OfflineSyncId", "Clientes", "OfflineSyncId", true, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "uq_Ventas_OfflineSyncId", "Ventas", "OfflineSyncId", true, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "uq_CajaSesiones_OfflineSyncId", "CajaSesiones", "OfflineSyncId", true, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "uq_CajaMovimientos_OfflineSyncId", "CajaMovimientos", "OfflineSyncId", true, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "uq_Productos_OfflineSyncId", "Productos", "OfflineSyncId", true, cancellationToken);
            // The two composite unique indexes allow one IdMap row per (EntityType, LocalId) and
            // one per (EntityType, EntitySyncId). The same local id may therefore appear once for
            // each entity type.
            await CreateIndexSafeAsync(connection, isMySql, "uq_CloudOfflineIdMap_EntityLocal", "CloudOfflineIdMap", "EntityType, LocalId", true, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "uq_CloudOfflineIdMap_EntitySync", "CloudOfflineIdMap", "EntityType, EntitySyncId", true, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "uq_CloudOfflineOutbox_DedupeKey", "CloudOfflineOutbox", "DedupeKey", true, cancellationToken);
            // Non-unique indexes that support scanning the outbox by Status in creation order,
            // looking commands up by EntitySyncId, and finding leases by expiry.
            await CreateIndexSafeAsync(connection, isMySql, "idx_CloudOfflineOutbox_StatusCreated", "CloudOfflineOutbox", "Status, CreatedAtUtc", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_CloudOfflineOutbox_EntitySyncId", "CloudOfflineOutbox", "EntitySyncId", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_CloudOfflineLeases_ExpiresAtUtc", "CloudOfflineLeases", "ExpiresAtUtc", false, cancellationToken);
        }

        /// <summary>
        /// Opens a dedicated connection, which await using disposes on return. isMySql is derived
        /// from the runtime connection type, so on MySQL the AppMode and offline-setting gate
        /// inside the schema method still applies.
        /// </summary>
        public async Task EnsureCloudOfflineSchemaReadyAsync(CancellationToken cancellationToken = default)
        {
            await using var connection = CreateConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            await EnsureCloudOfflineSchemaAsync(connection, connection is MySqlConnection, cancellationToken);
        }

        /// <summary>
        /// Runs once per process, before the first use of DatabaseHelper. The dictionaries compare
        /// keys with OrdinalIgnoreCase, so keys that differ only in case share one lock or cache
        /// entry. The Dapper handlers are registered on the global SqlMapper, so they affect every
        /// Dapper query in the process for DateTime and decimal values, not only queries made by
        /// this class.
        /// </summary>
        static DatabaseHelper()
        {
            _cajaSchemaLock = new SemaphoreSlim(1, 1);
            CajaDifferenceTolerance = 0.009m;
            CajaFechaAperturaMargenFuturo = TimeSpan.FromHours(24);
            MySqlCantidadStorageMax = 999999999999999.999m;
            StockSinControlMaximoParaTotales = 1000000m;
            CompatibilityMetadataLogCooldown = TimeSpan.FromMinutes(2);
            MySqlHostBlockedDialogCooldown = TimeSpan.FromMinutes(5);
            MySqlHostBlockedLogCooldown = TimeSpan.FromMinutes(2);
            CloudBranchDbSyncSkipLogCooldown = TimeSpan.FromMinutes(30);
            _afipPendientesLock = new SemaphoreSlim(1, 1);
            _notaSnapshotsLock = new SemaphoreSlim(1, 1);
            _notaItemsLock = new SemaphoreSlim(1, 1);
            _gridLayoutsLock = new SemaphoreSlim(1, 1);
            _rolPermisosExcepcionesLock = new SemaphoreSlim(1, 1);
            // Per-database locks and caches, keyed by GetSetupCacheKey. They are static, so every
            // instance that targets the same database sees the same entries.
            _setupLocks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
            _setupCompletedByKey = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _coreCompatibilitySnapshotLocks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
            _coreCompatibilitySnapshotsByKey = new ConcurrentDictionary<string, CoreCompatibilityColumnSnapshot>(StringComparer.OrdinalIgnoreCase);
            _connectionLimiters = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
            _sequenceLocks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
            _compatibilityMetadataLogByKey = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            _mysqlHostBlockedDialogByKey = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            _mysqlHostBlockedLogByKey = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            _cloudBranchDbSyncSkipLogByKey = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            _sqliteCorruptionReported = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            // An AsyncLocal value flows with the async call chain, so each logical operation reads
            // its own depth even when several run at once on the same instance.
            RepeatableWriteDepth = new AsyncLocal<int>();
            SqlMapper.AddTypeHandler<DateTime>(new DateTimeUtcHandler());
            SqlMapper.AddTypeHandler<DateTime?>(new NullableDateTimeUtcHandler());
            SqlMapper.AddTypeHandler<decimal>(new DecimalHandler());
            SqlMapper.AddTypeHandler<decimal?>(new NullableDecimalHandler());
        }

        public event Action<Exception>? OnConnectionError;

        private readonly int _maxRetries = 3;
        private readonly TimeSpan _retryDelay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// engine is matched case-insensitively as "SQLite" or "MySql"; any other value only sets
        /// the concurrency limit. A missing, zero or negative maxConcurrentOperations falls back to
        /// DefaultMySqlConcurrencyLimit.
        /// </summary>
        public DatabaseHelper(string connectionString, string engine = "SQLite", ConnectionMonitor? monitor = null, int? maxConcurrentOperations = null, SqliteDatabaseRole databaseRole = SqliteDatabaseRole.MainLocal)
        {
            _connectionString = connectionString;
            _engine = engine;
            _monitor = monitor;
            _databaseRole = databaseRole;
            int defaultLimit = maxConcurrentOperations.HasValue && maxConcurrentOperations.Value > 0
                ? maxConcurrentOperations.Value
                : DefaultMySqlConcurrencyLimit;
            if (_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            {
                // SQLCipher connection strings are left untouched. For plain strings the Contains
                // checks are ordinal and case-sensitive, so only those exact spellings count as
                // already present.
                if (!SecureSqliteDatabase.IsSqlCipherConnectionString(_connectionString))
                {
                    if (!_connectionString.Contains("Journal Mode="))
                    {
                        // WAL lets readers continue while one writer is active, and
                        // BusyTimeout=5000 makes a locked database wait up to 5 seconds rather
                        // than fail at once.
                        _connectionString += ";Journal Mode=WAL";
                    }
                    if (!_connectionString.Contains("BusyTimeout="))
                    {
                        _connectionString += ";BusyTimeout=5000";
                    }
                }
                // On SQLite the limit is only recorded; no shared limiter is created in this
                // branch.
                _maxConcurrentOperations = defaultLimit;
            }
            else if (_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                // A value of zero is treated as unset and replaced with a default. Non-zero values
                // from the caller are kept as they are, and the rebuilt string replaces the stored
                // one.
                MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(_connectionString);
                if (builder.MaximumPoolSize == 0)
                {
                    builder.MaximumPoolSize = 20;
                }
                if (builder.MinimumPoolSize == 0)
                {
                    builder.MinimumPoolSize = 1;
                }
                if (builder.ConnectionTimeout == 0)
                {
                    builder.ConnectionTimeout = 10;
                }
                if (builder.DefaultCommandTimeout == 0)
                {
                    builder.DefaultCommandTimeout = 30;
                }
                if (builder.ConnectionIdleTimeout == 0u)
                {
                    builder.ConnectionIdleTimeout = 300u;
                }
                if (builder.Keepalive == 0u)
                {
                    builder.Keepalive = 30u;
                }
                _connectionString = builder.ConnectionString;
                // The limit is clamped between 1 and the pool size, so the number of operations
                // allowed at once can never exceed the available pooled connections. Example:
                // requested 50 with a pool of 20 gives 20; requested 8 with a pool of 20 gives 8.
                _maxConcurrentOperations = Math.Max(1, Math.Min(defaultLimit, (int)builder.MaximumPoolSize));
                string setupKey = GetSetupCacheKey();
                // Instances that share a server, port and database share one semaphore. Its
                // capacity is set by whichever instance created it first, and a later instance
                // with a different limit reuses it unchanged.
                _connectionLimiter = _connectionLimiters.GetOrAdd(setupKey, (_) => new SemaphoreSlim(_maxConcurrentOperations, _maxConcurrentOperations));
            }
            else
            {
                _maxConcurrentOperations = defaultLimit;
            }
        }

        /// <summary>
        /// Interlocked.Read keeps each 64-bit counter read atomic, but the two counters are read
        /// one after the other, so the pair is not a single snapshot.
        /// </summary>
        public (long successful, long failed) GetStatistics()
        {
            return (System.Threading.Interlocked.Read(ref _successfulQueries), System.Threading.Interlocked.Read(ref _failedQueries));
        }

        /// <summary>
        /// Returns the stored string after the constructor's changes, such as added WAL or pool
        /// defaults, not the string that was passed in.
        /// </summary>
        public string GetConnectionString()
        {
            return _connectionString;
        }

        /// <summary>
        /// Builds a log label that never includes the server name itself: the engine name for
        /// non-MySQL, otherwise LocalHost, RedLocal or Remoto depending on the host. If the
        /// connection string cannot be parsed, it returns "MySql".
        /// </summary>
        private string GetDatabaseTargetLabel()
        {
            if (!_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                return _engine;
            }
            try
            {
                var builder = new MySqlConnectionStringBuilder(_connectionString);
                string server = builder.Server?.Trim() ?? string.Empty;
                if (CloudApiEndpointHelper.IsLocalHost(server))
                {
                    return "LocalHost";
                }
                return NetworkHostHelper.IsLocalNetworkHost(server) ? "RedLocal" : "Remoto";
            }
            catch
            {
                return "MySql";
            }
        }

        /// <summary>
        /// Each call returns a new, unopened connection, and the caller owns its disposal. A
        /// positive timeout override changes only this connection's copy of the string; null or
        /// zero keeps the stored default.
        /// </summary>
        private DbConnection CreateConnection(int? mySqlCommandTimeoutOverrideSeconds = null)
        {
            RegionalSqliteGuard.EnsureProviderRegistration();
            if (_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                if (mySqlCommandTimeoutOverrideSeconds.HasValue && mySqlCommandTimeoutOverrideSeconds.Value > 0)
                {
                    var mySqlBuilder = new MySqlConnectionStringBuilder(_connectionString)
                    {
                        DefaultCommandTimeout = (uint)mySqlCommandTimeoutOverrideSeconds.Value
                    };
                    return new MySqlConnection(mySqlBuilder.ConnectionString);
                }
                return new MySqlConnection(_connectionString);
            }
            // Any engine other than MySql ends up on the SQLite path here, which picks the
            // encrypted provider or System.Data.SQLite by the shape of the connection string.
            if (SecureSqliteDatabase.IsSqlCipherConnectionString(_connectionString))
            {
                return SecureSqliteDatabase.CreateConnection(_connectionString);
            }

            return new SQLiteConnection(_connectionString);
        }

        public DbConnection GetConnection()
        {
            return CreateConnection();
        }

        /// <summary>
        /// The new string is stored exactly as given, without the WAL and BusyTimeout defaults the
        /// constructor adds. ResetSetupState runs after the assignment, so it clears cache entries
        /// for the new database's key; entries under the old key stay.
        /// </summary>
        public void UpdateSqliteConnectionString(string connectionString)
        {
            if (!_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("El motor configurado no es SQLite: " + _engine);
            }
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("La cadena de conexion SQLite no puede estar vacia.", nameof(connectionString));
            }

            _connectionString = connectionString;
            ResetSetupState();
        }

        /// <summary>
        /// Throws for MySQL and for SQLCipher strings, because this method can only return a
        /// System.Data.SQLite connection.
        /// </summary>
        public SQLiteConnection GetSqliteConnection()
        {
            if (!_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("El motor configurado no es SQLite: " + _engine);
            }
            if (SecureSqliteDatabase.IsSqlCipherConnectionString(_connectionString))
            {
                throw new NotSupportedException("La base SQLite cifrada usa Microsoft.Data.Sqlite; use GetConnection().");
            }

            return new SQLiteConnection(_connectionString);
        }

        public SQLiteCommand CreateCommand(string sql)
        {
            var connection = GetSqliteConnection();
            connection.Open();
            connection.BindFunction(new SQLiteFunctionAttribute("prirato_normalize", 1, FunctionType.Scalar), new SqliteProductKeywordSearchFunction());
            var command = new SQLiteCommand(sql, connection);
            // The command owns the connection it opened, so disposing the command closes it.
            command.Disposed += (_, _) => connection.Dispose();
            return command;
        }

        /// <summary>
        /// Clears both this instance's flags and the static caches for its key. Because the caches
        /// are shared, every instance pointing at the same database will run setup again.
        /// </summary>
        public void ResetSetupState()
        {
            _cajaSchemaEnsured = false;
            _afipPendientesEnsured = false;
            _notaItemsEnsured = false;
            _gridLayoutsEnsured = false;
            string cacheKey = GetSetupCacheKey();
            _setupCompletedByKey.TryRemove(cacheKey, out _);
            _coreCompatibilitySnapshotsByKey.TryRemove(cacheKey, out _);
        }

        private static bool IsSqliteConnection(DbConnection connection)
        {
            return connection is SQLiteConnection || connection is Microsoft.Data.Sqlite.SqliteConnection;
        }

        /// <summary>
        /// The normalize function is registered on every open because SQLite functions belong to a
        /// single connection; queries that call prirato_normalize fail on a connection that
        /// skipped this.
        /// </summary>
        private static async Task OpenConnectionAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            // The open is retried inside a scope that limits the provider timeout. The scope is
            // disposed before functions are registered, so its limit covers only the open itself.
            using (SqliteStartupRetry.LimitProviderTimeoutWhileOpening(connection))
            {
                await SqliteStartupRetry.OpenWithRetryAsync(connection, (c, ct) => c.OpenAsync(ct), cancellationToken);
            }

            if (connection is SQLiteConnection sqLiteConnection)
            {
                sqLiteConnection.BindFunction(new SQLiteFunctionAttribute("prirato_normalize", 1, FunctionType.Scalar), new SqliteProductKeywordSearchFunction());
            }
            else if (connection is Microsoft.Data.Sqlite.SqliteConnection dataSqliteConnection)
            {
                dataSqliteConnection.CreateFunction("prirato_normalize", (string? value) => ProductKeywordSearchHelper.Normalize(value), isDeterministic: true);
            }
            RegionalSqliteGuard.EnsureFunctionOnConnection(connection);

            if (connection is SQLiteConnection || connection is Microsoft.Data.Sqlite.SqliteConnection)
            {
                int? syncTimeoutSeconds = SqliteStartupScope.IsActive
                    ? 5
                    : null;
                await connection.ExecuteAsync(new CommandDefinition(
                    "PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;",
                    commandTimeout: syncTimeoutSeconds,
                    cancellationToken: cancellationToken));

                // Logs once per process. The flag is set before the queries run, so a failed
                // diagnostic is not retried on later opens. The message adds a warning when the
                // path contains the OneDrive folder name.
                if (!_firstSqliteOpenLogged)
                {
                    _firstSqliteOpenLogged = true;
                    try
                    {
                        string dataSource = connection.DataSource ?? connection.Database ?? "(desconocida)";
                        string journalMode = await connection.ExecuteScalarAsync<string>(
                            new CommandDefinition("PRAGMA journal_mode;", cancellationToken: cancellationToken)) ?? "?";
                        int syncLevel = await connection.ExecuteScalarAsync<int>(
                            new CommandDefinition("PRAGMA synchronous;", cancellationToken: cancellationToken));
                        string sqliteProvider = connection is Microsoft.Data.Sqlite.SqliteConnection
                            ? "Microsoft.Data.Sqlite (SQLCipher)"
                            : "System.Data.SQLite";
                        bool dbInOneDrive = dataSource.Contains("OneDrive", StringComparison.OrdinalIgnoreCase);
                        string mensaje = $"SQLite abierta. Proveedor={sqliteProvider} " +
                                         $"journal_mode={journalMode} synchronous={syncLevel} " +
                                         $"Ruta={LogSanitizer.SafePath(dataSource)}" +
                                         (dbInOneDrive ? " [ADVERTENCIA: ruta en OneDrive]" : string.Empty);
                        AppLog.Info("DatabaseHelper", "SQLiteFirstOpen", mensaje);
                    }
                    catch
                    {
                        // Solo diagnostico: no afecta la apertura de la base.
                    }
                }
            }
        }

        /// <summary>
        /// Builds a key that identifies the target database. Example: Server " DB1 ", port 3306,
        /// Database "Stock" gives "mysql::db1:3306:stock". Non-MySQL, non-SQLite engines use the
        /// lowercased engine name plus the raw string.
        /// </summary>
        private string GetSetupCacheKey()
        {
            if (_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(_connectionString);
                string server = (builder.Server ?? string.Empty).Trim().ToLowerInvariant();
                uint port = builder.Port;
                string database = (builder.Database ?? string.Empty).Trim().ToLowerInvariant();
                return $"mysql::{server}:{port}:{database}";
            }

            if (_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            {
                string? dataSource;
                try
                {
                    // If the data source cannot be extracted or parsing throws, the whole
                    // connection string is used in the key.
                    if (!SecureSqliteDatabase.TryGetDataSource(_connectionString, out dataSource))
                    {
                        dataSource = _connectionString;
                    }
                }
                catch
                {
                    dataSource = _connectionString;
                }
                string normalized = dataSource ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(dataSource))
                {
                    try
                    {
                        // GetFullPath resolves a relative path against the current directory, so
                        // "stock.db" maps to different keys under different working directories.
                        // The whole key is then lowercased, so paths that differ only in case
                        // share one key.
                        normalized = Path.GetFullPath(dataSource);
                    }
                    catch
                    {
                        normalized = dataSource;
                    }
                }
                return ("sqlite::" + normalized).ToLowerInvariant();
            }

            return _engine.ToLowerInvariant() + "::" + _connectionString;
        }
    }
}
