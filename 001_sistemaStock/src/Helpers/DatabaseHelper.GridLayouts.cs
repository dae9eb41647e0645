/*
 * Creates and migrates the tables for users, recovery codes, grid layouts, PDF snapshots and nota
 * items on MySQL or SQLite, and stores each user's grid layout JSON per branch (sucursal). Column
 * types and table options are chosen from `_engine`, so one set of statements serves both engines.
 * Grid layout reads, writes and deletes first ensure their table through a semaphore-guarded flag,
 * so the migration runs until one pass completes and is then skipped. Each public method opens its
 * own connection, disposes it on exit, and works out the sucursal id for every call.
 */
using System;
using System.Collections.Concurrent;
using sistemaStock.Services;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Asistente para operaciones de base de datos.
    /// </summary>
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Creates Usuarios if it is absent, then adds any missing LastLogin, LastLoginWeb,
        /// LastLoginDesktop or SucursalId column. `CREATE TABLE IF NOT EXISTS` leaves an existing
        /// table untouched, so older databases would otherwise never get these columns. It can run
        /// repeatedly without changing an up-to-date schema.
        /// </summary>
        public async Task EnsureUsuariosTableAsync(CancellationToken cancellationToken = default)
        {
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);

            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            var idType = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
            // With utf8mb4 each character can take 4 bytes, and 191 × 4 = 764 bytes stays under
            // InnoDB's 767-byte index key prefix limit. That matters because Username is UNIQUE
            // and indexed.
            var textType = isMySql ? "VARCHAR(191)" : "TEXT";
            // This type is also used for Role below, not only for PasswordHash.
            var hashType = isMySql ? "VARCHAR(255)" : "TEXT";
            var dateType = isMySql ? "DATETIME" : "TEXT";
            // Appended after the closing parenthesis of each CREATE TABLE; on SQLite it is empty,
            // so the statement ends at the parenthesis.
            var mysqlOptions = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : "";

            await connection.ExecuteAsync(new CommandDefinition($@"
                CREATE TABLE IF NOT EXISTS Usuarios (
                    Id {idType},
                    Username {textType} NOT NULL UNIQUE,
                    PasswordHash {hashType} NOT NULL,
                    Role {hashType} NOT NULL,
                    SucursalId INT NOT NULL DEFAULT {SucursalContextHelper.DefaultSucursalId},
                    LastLogin {dateType} NULL,
                    LastLoginWeb {dateType} NULL,
                    LastLoginDesktop {dateType} NULL
                ){mysqlOptions};", cancellationToken: cancellationToken));

            // Both the engine flag and the runtime connection type must agree. If `_engine` says
            // MySql but the connection is some other type, control falls to the SQLite check, and
            // if that fails too no column migration happens.
            if (isMySql && connection is MySqlConnection mySqlConn)
            {
                await EnsureMySqlColumnAsync(mySqlConn, "Usuarios", "LastLogin", $"{dateType} NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySqlConn, "Usuarios", "LastLoginWeb", $"{dateType} NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySqlConn, "Usuarios", "LastLoginDesktop", $"{dateType} NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySqlConn, "Usuarios", "SucursalId", $"INT NOT NULL DEFAULT {SucursalContextHelper.DefaultSucursalId}", cancellationToken);
            }
            else if (IsSqliteConnection(connection))
            {
                var userColumns = (await connection.QueryAsync<dynamic>(new CommandDefinition(
                        "PRAGMA table_info(Usuarios);",
                        cancellationToken: cancellationToken)))
                    .Select(row => (string)row.name)
                    .ToList();

                if (!userColumns.Contains("LastLogin", StringComparer.OrdinalIgnoreCase))
                {
                    await connection.ExecuteAsync(new CommandDefinition(
                        $"ALTER TABLE Usuarios ADD COLUMN LastLogin {dateType} NULL;",
                        cancellationToken: cancellationToken));
                }

                if (!userColumns.Contains("LastLoginWeb", StringComparer.OrdinalIgnoreCase))
                {
                    await connection.ExecuteAsync(new CommandDefinition(
                        $"ALTER TABLE Usuarios ADD COLUMN LastLoginWeb {dateType} NULL;",
                        cancellationToken: cancellationToken));
                }

                if (!userColumns.Contains("LastLoginDesktop", StringComparer.OrdinalIgnoreCase))
                {
                    await connection.ExecuteAsync(new CommandDefinition(
                        $"ALTER TABLE Usuarios ADD COLUMN LastLoginDesktop {dateType} NULL;",
                        cancellationToken: cancellationToken));
                }

                if (!userColumns.Contains("SucursalId", StringComparer.OrdinalIgnoreCase))
                {
                    // SQLite only allows ADD COLUMN with NOT NULL when a non-null default is
                    // given; existing rows receive DefaultSucursalId.
                    await connection.ExecuteAsync(new CommandDefinition(
                        $"ALTER TABLE Usuarios ADD COLUMN SucursalId INTEGER NOT NULL DEFAULT {SucursalContextHelper.DefaultSucursalId};",
                        cancellationToken: cancellationToken));
                }
            }

            // Indexes are created only after the column migration, because the SucursalId index
            // would fail on a table that lacks the column.
            await CreateIndexSafeAsync(connection, isMySql, "idx_Usuarios_Username", "Usuarios", "Username", unique: false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_Usuarios_SucursalId", "Usuarios", "SucursalId", unique: false, cancellationToken);
        }

        /// <summary>
        /// Creates the recovery-code table only; unlike Usuarios, its columns are never migrated.
        /// It does not ensure Usuarios itself, even though its foreign key references that table.
        /// </summary>
        public async Task EnsureCodigosRecuperacionTableAsync(CancellationToken cancellationToken = default)
        {
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);

            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            var idType = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
            var textType = isMySql ? "VARCHAR(255)" : "TEXT";
            // IsUsed is a 0/1 integer on both engines and starts at 0.
            var boolType = isMySql ? "TINYINT" : "INTEGER";
            var mysqlOptions = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : "";

            await connection.ExecuteAsync(new CommandDefinition($@"
                CREATE TABLE IF NOT EXISTS CodigosRecuperacion (
                    Id {idType},
                    UserId INT NOT NULL,
                    CodeHash {textType} NOT NULL,
                    IsUsed {boolType} NOT NULL DEFAULT 0,
                    FOREIGN KEY (UserId) REFERENCES Usuarios(Id) ON DELETE CASCADE
                ){mysqlOptions};", cancellationToken: cancellationToken));

            // The non-unique UserId index serves lookups of a user's codes.
            await CreateIndexSafeAsync(connection, isMySql, "idx_CodigosRecuperacion_UserId", "CodigosRecuperacion", "UserId", unique: false, cancellationToken);
        }

        /// <summary>
        /// Entry point used by the grid layout methods. The unlocked flag check skips all work,
        /// including opening a connection, once the migration has succeeded.
        /// </summary>
        private async Task EnsureGridLayoutsTableAsync(CancellationToken cancellationToken = default)
        {
            if (_gridLayoutsEnsured)
            {
                return;
            }

            // Usuarios is ensured first because GridLayouts declares a foreign key to
            // Usuarios(Id).
            await EnsureUsuariosTableAsync(cancellationToken);

            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);

            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            await EnsureGridLayoutsTableAsync(connection, isMySql, cancellationToken);
        }

        /// <summary>
        /// Double-checked locking: a quick check without the lock, then `_gridLayoutsLock`, then a
        /// second check so that concurrent callers who waited do not repeat the migration. The flag
        /// is set only after every step succeeds, so an exception leaves it false and the next call
        /// retries the whole sequence.
        /// </summary>
        private async Task EnsureGridLayoutsTableAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            if (_gridLayoutsEnsured)
            {
                return;
            }

            await _gridLayoutsLock.WaitAsync(cancellationToken);
            try
            {
                if (_gridLayoutsEnsured)
                {
                    return;
                }

                var idType = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
                // 191 characters for the same 767-byte key limit, since GridKey is part of the
                // composite unique index below.
                var varcharIdx = isMySql ? "VARCHAR(191)" : "TEXT";
                var dateType = isMySql ? "DATETIME" : "TEXT";
                var mysqlOptions = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

                await connection.ExecuteAsync(new CommandDefinition($@"
                CREATE TABLE IF NOT EXISTS GridLayouts (
                    Id {idType},
                    UserId INT NOT NULL,
                    GridKey {varcharIdx} NOT NULL,
                    SucursalId INT NOT NULL DEFAULT 1,
                    PayloadJson TEXT NOT NULL,
                    UpdatedAt {dateType} NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    FOREIGN KEY (UserId) REFERENCES Usuarios(Id) ON DELETE CASCADE
                ){mysqlOptions};", cancellationToken: cancellationToken));

                // MySQL path: each expected column is passed with its full definition to
                // EnsureMySqlColumnAsync.
                if (isMySql && connection is MySqlConnection mySqlConnection)
                {
                    await EnsureMySqlColumnAsync(mySqlConnection, "GridLayouts", "UserId", "INT NOT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySqlConnection, "GridLayouts", "GridKey", $"{varcharIdx} NOT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySqlConnection, "GridLayouts", "SucursalId", "INT NOT NULL DEFAULT 1", cancellationToken);
                    await EnsureMySqlColumnAsync(mySqlConnection, "GridLayouts", "PayloadJson", "TEXT NOT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySqlConnection, "GridLayouts", "UpdatedAt", $"{dateType} NOT NULL DEFAULT CURRENT_TIMESTAMP", cancellationToken);
                }
                else if (IsSqliteConnection(connection))
                {
                    // SQLite path: the column list is read once and each missing column is added
                    // with a constant default, as required for NOT NULL.
                    var columns = (await connection.QueryAsync<dynamic>(new CommandDefinition(
                            "PRAGMA table_info(GridLayouts);",
                            cancellationToken: cancellationToken)))
                        .Select(row => (string)row.name)
                        .ToList();

                    if (!columns.Contains("UserId", StringComparer.OrdinalIgnoreCase))
                    {
                        // Rows added this way get UserId 0. The read, save and delete methods
                        // reject userId <= 0, so they never match those rows.
                        await connection.ExecuteAsync(new CommandDefinition(
                            "ALTER TABLE GridLayouts ADD COLUMN UserId INTEGER NOT NULL DEFAULT 0;",
                            cancellationToken: cancellationToken));
                    }

                    if (!columns.Contains("GridKey", StringComparer.OrdinalIgnoreCase))
                    {
                        // Likewise, an empty GridKey is never matched, because a blank gridKey is
                        // rejected before any query.
                        await connection.ExecuteAsync(new CommandDefinition(
                            "ALTER TABLE GridLayouts ADD COLUMN GridKey TEXT NOT NULL DEFAULT '';",
                            cancellationToken: cancellationToken));
                    }

                    if (!columns.Contains("SucursalId", StringComparer.OrdinalIgnoreCase))
                    {
                        await connection.ExecuteAsync(new CommandDefinition(
                            $"ALTER TABLE GridLayouts ADD COLUMN SucursalId INTEGER NOT NULL DEFAULT {SucursalContextHelper.DefaultSucursalId};",
                            cancellationToken: cancellationToken));
                    }

                    if (!columns.Contains("PayloadJson", StringComparer.OrdinalIgnoreCase))
                    {
                        // Existing rows get an empty JSON object as their payload.
                        await connection.ExecuteAsync(new CommandDefinition(
                            "ALTER TABLE GridLayouts ADD COLUMN PayloadJson TEXT NOT NULL DEFAULT '{}';",
                            cancellationToken: cancellationToken));
                    }

                    if (!columns.Contains("UpdatedAt", StringComparer.OrdinalIgnoreCase))
                    {
                        // SQLite does not accept CURRENT_TIMESTAMP as the default in ADD COLUMN.
                        // The column is therefore added with '' and the second statement in the
                        // same command stamps every row with the current time.
                        await connection.ExecuteAsync(new CommandDefinition(
                            "ALTER TABLE GridLayouts ADD COLUMN UpdatedAt TEXT NOT NULL DEFAULT ''; UPDATE GridLayouts SET UpdatedAt = CURRENT_TIMESTAMP;",
                            cancellationToken: cancellationToken));
                    }
                }

                // Las tablas antiguas pudieron haberse creado con un indice unico amplio
                // por usuario+grilla. Lo retiramos antes de crear el indice nuevo por sucursal.
                try
                {
                    // MySQL path: this DROP INDEX has no IF EXISTS clause, so it throws when the
                    // old index is absent, and the empty catch below absorbs that.
                    if (isMySql)
                    {
                        await connection.ExecuteAsync(new CommandDefinition(
                            "ALTER TABLE GridLayouts DROP INDEX uq_GridLayouts_UserId_GridKey;",
                            cancellationToken: cancellationToken));
                    }
                    else
                    {
                        await connection.ExecuteAsync(new CommandDefinition(
                            "DROP INDEX IF EXISTS uq_GridLayouts_UserId_GridKey;",
                            cancellationToken: cancellationToken));
                    }
                }
                catch
                {
                    // Si el indice no existe, el nombre es distinto o ya fue retirado previamente.
                }

                // This unique index is the conflict target that both upsert statements in
                // SaveGridLayoutPayloadAsync depend on. SQLite rejects ON CONFLICT(UserId,
                // GridKey, SucursalId) without a matching unique index, and MySQL's ON DUPLICATE
                // KEY would otherwise only see the primary key.
                await CreateIndexSafeAsync(connection, isMySql, "uq_GridLayouts_UserId_GridKey_SucursalId", "GridLayouts", "UserId, GridKey, SucursalId", unique: true, cancellationToken);
                await CreateIndexSafeAsync(connection, isMySql, "idx_GridLayouts_UserId", "GridLayouts", "UserId", unique: false, cancellationToken);
                await CreateIndexSafeAsync(connection, isMySql, "idx_GridLayouts_UserId_SucursalId", "GridLayouts", "UserId, SucursalId", unique: false, cancellationToken);
                // Set last, still inside the lock, so no caller can skip the migration while it is
                // half done.
                _gridLayoutsEnsured = true;
            }
            finally
            {
                // Also runs on the early return inside the try, so a waiter is never left blocked.
                _gridLayoutsLock.Release();
            }
        }

        /// <summary>
        /// Returns the stored JSON, or null when userId is not positive, gridKey is blank, or no
        /// row exists for the current sucursal. gridKey is trimmed, so " ventas " and "ventas" read
        /// the same row.
        /// </summary>
        public async Task<string?> GetGridLayoutPayloadAsync(int userId, string gridKey, CancellationToken cancellationToken = default)
        {
            if (userId <= 0 || string.IsNullOrWhiteSpace(gridKey))
            {
                return null;
            }

            await EnsureGridLayoutsTableAsync(cancellationToken);

            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            // When sucursal scoping is off, every layout is read and written under
            // DefaultSucursalId, so one user shares a single layout per grid across branches.
            var sucursalId = ShouldScopeOperationalDataBySucursal()
                ? GetScopedOperationalSucursalId()
                : SucursalContextHelper.DefaultSucursalId;

            // COALESCE makes rows with a NULL SucursalId count as sucursal 1. ExecuteScalarAsync
            // yields the first column of the first row, or null when no row matches.
            return await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
                @"SELECT PayloadJson
                  FROM GridLayouts
                  WHERE UserId = @UserId AND GridKey = @GridKey AND COALESCE(SucursalId, 1) = @SucursalId
                  LIMIT 1;",
                new { UserId = userId, GridKey = gridKey.Trim(), SucursalId = sucursalId },
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Upserts one layout row per (user, trimmed grid key, sucursal). Invalid input, including
        /// a blank payload, returns silently without writing. The payload is stored as given and is
        /// not parsed as JSON.
        /// </summary>
        public async Task SaveGridLayoutPayloadAsync(int userId, string gridKey, string payloadJson, CancellationToken cancellationToken = default)
        {
            if (userId <= 0 || string.IsNullOrWhiteSpace(gridKey) || string.IsNullOrWhiteSpace(payloadJson))
            {
                return;
            }

            await EnsureGridLayoutsTableAsync(cancellationToken);
            await EnsureCompatibilityForWriteAsync(cancellationToken);

            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            // Resolved the same way as in the read path, so a save and a later get for the same
            // user and grid hit the same row.
            var sucursalId = ShouldScopeOperationalDataBySucursal()
                ? GetScopedOperationalSucursalId()
                : SucursalContextHelper.DefaultSucursalId;

            // MySQL upsert: ON DUPLICATE KEY fires on a collision with any unique key, and
            // VALUES(PayloadJson) refers to the value this statement tried to insert. Only the
            // payload and timestamp change, so the row keeps its Id.
            if (_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO GridLayouts (UserId, GridKey, SucursalId, PayloadJson, UpdatedAt)
                      VALUES (@UserId, @GridKey, @SucursalId, @PayloadJson, CURRENT_TIMESTAMP)
                      ON DUPLICATE KEY UPDATE
                          PayloadJson = VALUES(PayloadJson),
                          UpdatedAt = CURRENT_TIMESTAMP;",
                    new { UserId = userId, GridKey = gridKey.Trim(), SucursalId = sucursalId, PayloadJson = payloadJson },
                    cancellationToken: cancellationToken));
                // Needed so that the SQLite statement below does not also run against MySQL.
                return;
            }

            // SQLite upsert: `excluded` is the row that failed to insert. The conflict target must
            // list exactly the columns of the unique index created during the migration.
            await connection.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO GridLayouts (UserId, GridKey, SucursalId, PayloadJson, UpdatedAt)
                      VALUES (@UserId, @GridKey, @SucursalId, @PayloadJson, CURRENT_TIMESTAMP)
                      ON CONFLICT(UserId, GridKey, SucursalId) DO UPDATE SET
                          PayloadJson = excluded.PayloadJson,
                          UpdatedAt = CURRENT_TIMESTAMP;",
                new { UserId = userId, GridKey = gridKey.Trim(), SucursalId = sucursalId, PayloadJson = payloadJson },
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Removes only the layout of the current sucursal, using the same trimming and COALESCE
        /// rule as the read. Invalid input is a silent no-op, and deleting a missing row affects
        /// nothing.
        /// </summary>
        public async Task DeleteGridLayoutAsync(int userId, string gridKey, CancellationToken cancellationToken = default)
        {
            if (userId <= 0 || string.IsNullOrWhiteSpace(gridKey))
            {
                return;
            }

            await EnsureGridLayoutsTableAsync(cancellationToken);
            await EnsureCompatibilityForWriteAsync(cancellationToken);

            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            var sucursalId = ShouldScopeOperationalDataBySucursal()
                ? GetScopedOperationalSucursalId()
                : SucursalContextHelper.DefaultSucursalId;

            await connection.ExecuteAsync(new CommandDefinition(
                "DELETE FROM GridLayouts WHERE UserId = @UserId AND GridKey = @GridKey AND COALESCE(SucursalId, 1) = @SucursalId;",
                new { UserId = userId, GridKey = gridKey.Trim(), SucursalId = sucursalId },
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Has no ensured flag, so every call opens a connection and reissues CREATE TABLE IF NOT
        /// EXISTS. `_notaSnapshotsLock` serializes those calls.
        /// </summary>
        public async Task EnsureNotaPdfSnapshotsTableAsync(CancellationToken cancellationToken = default)
        {
            await _notaSnapshotsLock.WaitAsync(cancellationToken);
            try
            {
                await using var connection = GetConnection();
                await OpenConnectionAsync(connection, cancellationToken);
                var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
                await EnsureNotaPdfSnapshotsTableAsync(connection, isMySql, cancellationToken);
            }
            finally
            {
                _notaSnapshotsLock.Release();
            }
        }

        /// <summary>
        /// Runs on a connection the caller has already opened. NotaId is the primary key with no
        /// autoincrement, so the caller supplies the id and each nota has at most one snapshot row.
        /// </summary>
        private async Task EnsureNotaPdfSnapshotsTableAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            var mysqlOptions = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;
            var idType = isMySql ? "BIGINT" : "INTEGER";
            // On MySQL, TEXT holds at most 65,535 bytes, so LONGTEXT is used for snapshots that
            // may be larger.
            var jsonType = isMySql ? "LONGTEXT" : "TEXT";
            var dateType = isMySql ? "DATETIME" : "TEXT";

            await connection.ExecuteAsync(new CommandDefinition($@"
                    CREATE TABLE IF NOT EXISTS NotaPdfSnapshots (
                        NotaId {idType} PRIMARY KEY,
                        SnapshotJson {jsonType} NOT NULL,
                        UpdatedUtc {dateType} NOT NULL
                    ){mysqlOptions};", cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Only builds the CREATE statement; it does not run it, so the caller decides the
        /// connection and when it executes. Rows reference NotasAfip(Id) and are removed with their
        /// nota through ON DELETE CASCADE.
        /// </summary>
        private string BuildNotaItemsCreateTableSql(bool isMySql)
        {
            var mysqlOptions = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;
            var idType = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
            var textType = isMySql ? "VARCHAR(255)" : "TEXT";
            var boolType = isMySql ? "INT" : "INTEGER";

            // Scales differ per column: Cantidad keeps 3 decimals (for example 1.250 kg sold by
            // weight), PrecioUnitario keeps 6 and Importe keeps 2. On SQLite, DECIMAL columns get
            // NUMERIC affinity, so precision and scale are not enforced there.
            return $@"
                CREATE TABLE IF NOT EXISTS NotaItems (
                    Id {idType},
                    NotaId INT NOT NULL,
                    ProductoId INT NULL,
                    Articulo {textType} NOT NULL,
                    Cantidad DECIMAL(18,3) NOT NULL DEFAULT 0,
                    PrecioUnitario DECIMAL(31,6) NOT NULL DEFAULT 0,
                    Importe DECIMAL(31,2) NOT NULL DEFAULT 0,
                    AlicuotaIva DECIMAL(31,2) NOT NULL DEFAULT 0,
                    CostoUnitario DECIMAL(31,2) NULL,
                    ReingresarAlStock {boolType} NOT NULL DEFAULT 0,
                    VentaPorPeso {boolType} NOT NULL DEFAULT 0,
                    UnidadMedida {textType} NULL,
                    FOREIGN KEY (NotaId) REFERENCES NotasAfip(Id) ON DELETE CASCADE
                ){mysqlOptions};";
        }
    }
}
