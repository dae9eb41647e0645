/*
 * Keeps the AfipPendientes table in the shape the rest of DatabaseHelper uses, on either MySQL or
 * SQLite. EnsureAfipPendientesStructureReadyAsync is the entry point. When the shared
 * _afipPendientesEnsured flag is already set, it checks that the DedupeKey column still exists; if
 * it is gone, it clears the flag and logs a warning. It then calls
 * EnsureAfipPendientesStructureAsync, which holds _afipPendientesLock while it works. That method
 * creates the table when it is absent, rebuilds it through a rename, copy and drop when it finds
 * old column types or a unique VentaId constraint, or else adds missing columns; it then fixes
 * indexes and backfills DedupeKey before setting the flag.
 */
using Dapper;
using MySqlConnector;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        private async Task EnsureAfipPendientesStructureAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            // Lock-free fast path. Once the flag is set, every later call returns here, so schema
            // drift is noticed only by the Ready wrapper clearing the flag.
            if (_afipPendientesEnsured)
                return;

            // The wait happens before the try, so a cancelled wait throws without reaching the
            // Release in finally; the lock is released only when it was actually taken.
            await _afipPendientesLock.WaitAsync(cancellationToken);
            try
            {
                // Checked again under the lock because another caller may have finished the whole
                // setup while this one was waiting.
                if (_afipPendientesEnsured)
                    return;

                // Dialect fragments. For example, VentaId becomes INT on MySQL and INTEGER on
                // SQLite; intType is also the exact type name the rebuild check compares against.
                string autoIncrement = isMySql
                    ? "INT AUTO_INCREMENT PRIMARY KEY"
                    : "INTEGER PRIMARY KEY AUTOINCREMENT";
                string bigIntType = isMySql ? "BIGINT" : "INTEGER";
                string intType = isMySql ? "INT" : "INTEGER";
                string tableOptions = isMySql
                    ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci"
                    : string.Empty;
                string dateType = isMySql ? "DATETIME" : "TEXT";
                // On MySQL the key is capped at 191 characters, and the unique index at the end is
                // declared on the same 191-character prefix.
                string dedupeType = isMySql ? "VARCHAR(191)" : "TEXT";
                // CREATE statement shared by the fresh-create path and the rebuild path; the
                // rebuild strips IF NOT EXISTS so the statement fails instead of silently skipping
                // when the name is still taken.
                string createSql = $@"
            CREATE TABLE IF NOT EXISTS AfipPendientes (
                Id {autoIncrement},
                VentaId {intType} NOT NULL,
                RequestJson TEXT NOT NULL,
                Estado INT NOT NULL DEFAULT 0,
                Intentos INTEGER NOT NULL DEFAULT 0,
                UltimoError TEXT NULL,
                NumeroCbte {bigIntType} NULL,
                Cae {bigIntType} NULL,
                VtoCae {dateType} NULL,
                FechaCreacion {dateType} NOT NULL DEFAULT CURRENT_TIMESTAMP,
                UltimoIntento {dateType} NULL,
                DedupeKey {dedupeType} NULL,
                FOREIGN KEY (VentaId) REFERENCES Ventas(Id) ON DELETE CASCADE
            ){tableOptions};";

                // PRAGMA table_info en SQLite e INFORMATION_SCHEMA en MySQL.
                var columns = IsSqliteConnection(connection)
                    ? (await connection.QueryAsync(new CommandDefinition("PRAGMA table_info(AfipPendientes);", cancellationToken: cancellationToken)))
                        .Select(row => ((string)row.name, (string)row.type))
                        .ToList()
                    : (await connection.QueryAsync<(string Name, string Type)>(new CommandDefinition(
                        "SELECT COLUMN_NAME as Name, DATA_TYPE as Type FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'AfipPendientes'",
                        cancellationToken: cancellationToken))).ToList();

                // Both lookups return no rows for a table that does not exist, so an empty list
                // means the table is created from scratch and no migration runs.
                if (columns.Count == 0)
                {
                    await connection.ExecuteAsync(new CommandDefinition(createSql, cancellationToken: cancellationToken));
                }
                else
                {
                    bool legacyDedupeIndex = false;
                    // SQLite cannot drop a table-level UNIQUE constraint with ALTER, so the stored
                    // CREATE text in sqlite_master is searched for UNIQUE(VentaId), with or
                    // without the space; a match forces a rebuild.
                    if (!isMySql)
                    {
                        string? tableSql = await connection.ExecuteScalarAsync<string>(new CommandDefinition(
                            "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = 'AfipPendientes';",
                            cancellationToken: cancellationToken));
                        legacyDedupeIndex = tableSql?.IndexOf("UNIQUE (VentaId)", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            tableSql?.IndexOf("UNIQUE(VentaId)", StringComparison.OrdinalIgnoreCase) >= 0;
                    }

                    // A rebuild is needed when EstadoTexto exists, when Estado's type lacks INT,
                    // when VentaId's type differs from intType, or when the legacy unique
                    // constraint was found. Example: a SQLite VentaId declared as INT does not
                    // equal INTEGER, so the table is rebuilt.
                    bool requiresRebuild = HasColumn("EstadoTexto", ref columns) ||
                                           (HasColumn("Estado", ref columns) && GetColumnType("Estado", ref columns)?.Contains("INT", StringComparison.OrdinalIgnoreCase) != true) ||
                                           (HasColumn("VentaId", ref columns) && !string.Equals(GetColumnType("VentaId", ref columns), intType, StringComparison.OrdinalIgnoreCase)) ||
                                           legacyDedupeIndex;

                    if (requiresRebuild)
                    {
                        // When the old text column exists, it is the source for the new integer
                        // Estado.
                        string estadoColumn = HasColumn("EstadoTexto", ref columns) ? "EstadoTexto" : "Estado";
                        string estadoAsText = isMySql ? $"CAST({estadoColumn} AS CHAR)" : $"CAST({estadoColumn} AS TEXT)";
                        string estadoAsInt = isMySql ? $"CAST({estadoColumn} AS SIGNED)" : $"CAST({estadoColumn} AS INTEGER)";
                        // Numeric strings '0' through '3' are cast directly, and the names
                        // Pendiente, Error, Aprobado and Procesando map to 0, 1, 2 and 3. Anything
                        // else, including NULL or '7', falls to ELSE 0.
                        string estadoCopy = $@"CASE WHEN {estadoAsText} IN ('0', '1', '2', '3') THEN {estadoAsInt}
	                                                    WHEN {estadoAsText} = 'Pendiente' THEN 0 WHEN {estadoAsText} = 'Error' THEN 1
	                                                    WHEN {estadoAsText} = 'Aprobado' THEN 2 WHEN {estadoAsText} = 'Procesando' THEN 3 ELSE 0 END";
                        // Renaming first frees the original name for the new table; the old rows
                        // stay readable under AfipPendientes_old for the copy.
                        await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE AfipPendientes RENAME TO AfipPendientes_old;", cancellationToken: cancellationToken));
                        string createTableSql = createSql.Replace("IF NOT EXISTS ", string.Empty);
                        await connection.ExecuteAsync(new CommandDefinition(createTableSql, cancellationToken: cancellationToken));

                        // Columns the old table may lack are replaced by expressions, because a
                        // SELECT naming a missing column would fail. A row with Id 42 and no key
                        // gets 'legacy:42', and Id-based keys stay distinct for the unique index.
                        string dedupeProjection = HasColumn("DedupeKey", ref columns)
                            ? (isMySql ? "COALESCE(DedupeKey, CONCAT('legacy:', Id))" : "COALESCE(DedupeKey, 'legacy:' || Id)")
                            : (isMySql ? "CONCAT('legacy:', Id)" : "'legacy:' || Id");
                        string intentosProjection = HasColumn("Intentos", ref columns) ? "COALESCE(Intentos,0)" : "0";
                        string fechaCreacionProjection = HasColumn("FechaCreacion", ref columns) ? "COALESCE(FechaCreacion, CURRENT_TIMESTAMP)" : "CURRENT_TIMESTAMP";
                        string ultimoIntentoProjection = HasColumn("UltimoIntento", ref columns) ? "UltimoIntento" : "NULL";

                        // Id is copied explicitly so existing row ids are kept. RequestJson,
                        // UltimoError, NumeroCbte, Cae and VtoCae are selected as they are, so the
                        // old table must already have them.
                        string copySql = $@"INSERT INTO AfipPendientes (Id, VentaId, RequestJson, Estado, Intentos, UltimoError, NumeroCbte, Cae, VtoCae, FechaCreacion, UltimoIntento, DedupeKey)
	                                        SELECT Id, VentaId, RequestJson,
	                                               {estadoCopy},
	                                               {intentosProjection}, UltimoError, NumeroCbte, Cae, VtoCae,
	                                               {fechaCreacionProjection}, {ultimoIntentoProjection},
	                                               {dedupeProjection}
	                                        FROM AfipPendientes_old;";
                        await connection.ExecuteAsync(new CommandDefinition(copySql, cancellationToken: cancellationToken));
                        // The old table is dropped only after the copy statement has completed.
                        await connection.ExecuteAsync(new CommandDefinition("DROP TABLE AfipPendientes_old;", cancellationToken: cancellationToken));
                    }
                    else
                    {
                        // No rebuild is needed, so only absent columns are added in place. Unlike
                        // the CREATE statement, FechaCreacion is added nullable with no default,
                        // so rows that already exist get NULL there.
                        if (!HasColumn("Estado", ref columns))
                            await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE AfipPendientes ADD COLUMN Estado INT NOT NULL DEFAULT 0", cancellationToken: cancellationToken));
                        if (!HasColumn("Intentos", ref columns))
                            await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE AfipPendientes ADD COLUMN Intentos INTEGER NOT NULL DEFAULT 0", cancellationToken: cancellationToken));
                        if (!HasColumn("FechaCreacion", ref columns))
                            await connection.ExecuteAsync(new CommandDefinition($"ALTER TABLE AfipPendientes ADD COLUMN FechaCreacion {dateType} NULL", cancellationToken: cancellationToken));
                        if (!HasColumn("UltimoIntento", ref columns))
                            await connection.ExecuteAsync(new CommandDefinition($"ALTER TABLE AfipPendientes ADD COLUMN UltimoIntento {dateType} NULL", cancellationToken: cancellationToken));
                        if (!HasColumn("DedupeKey", ref columns))
                            await connection.ExecuteAsync(new CommandDefinition($"ALTER TABLE AfipPendientes ADD COLUMN DedupeKey {dedupeType} NULL", cancellationToken: cancellationToken));
                    }
                }

                if (isMySql)
                {
                    // Ensures a non-unique VentaId index exists before any unique one is dropped,
                    // because MySQL will not drop an index that a foreign key still relies on.
                    await CreateIndexSafeAsync(connection, true, "idx_AfipPendientes_VentaId", "AfipPendientes", "VentaId", false, cancellationToken);
                    // Selects unique, non-primary indexes made of exactly one column, VentaId;
                    // composite unique indexes that include VentaId are left alone by the COUNT(*)
                    // = 1 condition.
                    List<string> legacyVentaIdIndexes = (await connection.QueryAsync<string>(new CommandDefinition(
                        @"
	                        SELECT INDEX_NAME
	                        FROM INFORMATION_SCHEMA.STATISTICS
	                        WHERE TABLE_SCHEMA = DATABASE()
	                          AND TABLE_NAME = 'AfipPendientes'
	                          AND NON_UNIQUE = 0
	                          AND INDEX_NAME <> 'PRIMARY'
	                        GROUP BY INDEX_NAME
	                        HAVING COUNT(*) = 1
	                           AND SUM(CASE WHEN COLUMN_NAME = 'VentaId' THEN 1 ELSE 0 END) = 1",
                        cancellationToken: cancellationToken))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    foreach (string indexName in legacyVentaIdIndexes)
                        await DropMySqlAfipPendientesVentaIndexAsync(connection, indexName, cancellationToken);
                }
                else
                {
                    // SQLite counterpart of the MySQL drop; IF EXISTS makes it a no-op when the
                    // index was never created.
                    await connection.ExecuteAsync(new CommandDefinition("DROP INDEX IF EXISTS uq_AfipPendientes_VentaId;", cancellationToken: cancellationToken));
                }

                // Rows added through the add-column path, and rows with empty keys, get 'legacy:'
                // plus their Id. Several empty strings would collide under the unique index
                // created below, so this must run first.
                string dedupeBackfillSql = isMySql
                    ? "UPDATE AfipPendientes SET DedupeKey = CONCAT('legacy:', Id) WHERE DedupeKey IS NULL OR DedupeKey = '';"
                    : "UPDATE AfipPendientes SET DedupeKey = 'legacy:' || Id WHERE DedupeKey IS NULL OR DedupeKey = '';";
                await connection.ExecuteAsync(new CommandDefinition(dedupeBackfillSql, cancellationToken: cancellationToken));

                await CreateIndexSafeAsync(connection, isMySql, "idx_AfipPendientes_VentaId", "AfipPendientes", "VentaId", false, cancellationToken);
                await CreateIndexSafeAsync(connection, isMySql, "idx_AfipPendientes_Estado", "AfipPendientes", "Estado", false, cancellationToken);
                // The unique index is what enforces deduplication; on MySQL it is built on a
                // 191-character prefix that matches the column length.
                await CreateIndexSafeAsync(connection, isMySql, "uq_AfipPendientes_DedupeKey", "AfipPendientes", isMySql ? "DedupeKey(191)" : "DedupeKey", true, cancellationToken);

                // Set only after every step has succeeded; an exception leaves it false, so the
                // next call runs the whole routine again.
                _afipPendientesEnsured = true;
            }
            finally
            {
                _afipPendientesLock.Release();
            }
        }

        /// <summary>
        /// Public-facing wrapper. The caller name is filled in by the compiler and is recorded only
        /// in the log entries.
        /// </summary>
        private async Task EnsureAfipPendientesStructureReadyAsync(DbConnection connection, CancellationToken cancellationToken, [CallerMemberName] string caller = "")
        {
            bool isMySql = connection is MySqlConnection;
            bool schemaDriftDetected = false;
            // Started before the drift check so that the logged duration covers both the check and
            // the repair.
            Stopwatch repairStopwatch = Stopwatch.StartNew();

            // The column query runs only when the flag claims the table is ready; otherwise the
            // full inspection below happens anyway.
            if (_afipPendientesEnsured)
            {
                bool hasDedupeKey = false;
                if (isMySql)
                {
                    int dedupeColumnCount = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                        @"SELECT COUNT(*)
                          FROM INFORMATION_SCHEMA.COLUMNS
                          WHERE TABLE_SCHEMA = DATABASE()
                            AND TABLE_NAME = 'AfipPendientes'
                            AND COLUMN_NAME = 'DedupeKey';",
                        cancellationToken: cancellationToken));
                    hasDedupeKey = dedupeColumnCount > 0;
                }
                else
                {
                    IEnumerable<dynamic> columnRows = await connection.QueryAsync(
                        new CommandDefinition("PRAGMA table_info(AfipPendientes);", cancellationToken: cancellationToken));
                    hasDedupeKey = columnRows.Any(row => string.Equals((string)row.name, "DedupeKey", StringComparison.OrdinalIgnoreCase));
                }

                if (!hasDedupeKey)
                {
                    // Clearing the flag, outside the lock, makes the following call take the full
                    // path instead of its fast return.
                    _afipPendientesEnsured = false;
                    schemaDriftDetected = true;
                    AppLog.Advertencia(
                        nameof(DatabaseHelper),
                        "AfipPendientesSchemaDrift",
                        "La tabla AfipPendientes no tenía la columna DedupeKey pese a estar marcada como inicializada. Se reintentará asegurar el esquema.",
                        "RECUPERANDO",
                        extra: new Dictionary<string, string>
                        {
                            ["Engine"] = _engine,
                            ["Table"] = "AfipPendientes",
                            ["Column"] = "DedupeKey",
                            ["Caller"] = caller
                        });
                }
            }

            // Always called. With the flag still set and no drift found, it returns immediately.
            await EnsureAfipPendientesStructureAsync(connection, isMySql, cancellationToken);
            repairStopwatch.Stop();

            // The repair is logged only when drift was found and the ensure call returned without
            // throwing.
            if (schemaDriftDetected)
            {
                AppLog.Info(
                    nameof(DatabaseHelper),
                    "AfipPendientesSchemaRepaired",
                    "La tabla AfipPendientes recuperó la columna DedupeKey y quedó lista para continuar.",
                    "OK",
                    duracionMs: repairStopwatch.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["Engine"] = _engine,
                        ["Caller"] = caller,
                        ["Column"] = "DedupeKey"
                    });
            }
        }
    }
}
