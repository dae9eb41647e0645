/*
 * Moves data between a branch's local SQLite database and a shared MySQL database, and keeps a
 * lock-guarded record of the current migration location for logs. A branch merge reads the highest
 * Id on both sides and copies the SQLite file to a temp work copy. It deletes other branches' rows
 * from the copy, shifts every remaining Id and reference by one offset, pushes the copy to MySQL
 * and raises the branch's numbering counters. The reverse direction creates the core schema in
 * SQLite first, then copies MySQL tables column by column and assigns rows without a valid branch
 * to the default branch. The context setters record stage, then table, then row and column, and
 * the log helpers read that record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using QRCoder;
using sistemaStock;

namespace sistemaStock.Helpers
{
    public static partial class DatabaseMigrator
    {
        private const int MaxVarcharIdx = 191;
        private const int MaxVarcharLarge = 255;
        /// <summary>
        /// Default grid layout payload. The SQL-literal constant below holds the same JSON quoted
        /// for a SELECT list, so the two must change together.
        /// </summary>
        private const string DefaultGridLayoutPayloadJson = "{\"version\":1,\"columns\":{}}";
        private const string DefaultGridLayoutPayloadJsonSqlLiteral = "'{\"version\":1,\"columns\":{}}' AS PayloadJson";

        /// <summary>
        /// Replaces the whole context, so table, row and column from an earlier stage are cleared.
        /// </summary>
        private static void ResetMigrationContext(string stage)
        {
            lock (_contextLock)
                _migrationContext = new MigrationContext(stage, null, null, null);
        }

        /// <summary>
        /// A blank table name leaves the context untouched. Otherwise RowId and Column are cleared
        /// so the new table does not report the previous table's last row.
        /// </summary>
        private static void SetMigrationTable(string table)
        {
            if (string.IsNullOrWhiteSpace(table))
                return;

            lock (_contextLock)
                _migrationContext = _migrationContext with { Table = table, RowId = null, Column = null };
        }

        /// <summary>
        /// Does nothing for a null row or blank column name.
        /// </summary>
        private static void UpdateMigrationContext(IDictionary<string, object> row, string columnName)
        {
            if (row == null || string.IsNullOrWhiteSpace(columnName))
                return;

            lock (_contextLock)
            {
                // A RowId already recorded is kept, and the row's Id is read only when none is
                // set. SetMigrationTable or SetMigrationLocation clear or replace it.
                var rowId = _migrationContext.RowId ?? GetRowIdForLog(row);
                _migrationContext = _migrationContext with { RowId = rowId, Column = columnName };
            }
        }

        private static void SetMigrationLocation(string table, string rowId, string column)
        {
            lock (_contextLock)
                _migrationContext = _migrationContext with { Table = table, RowId = rowId, Column = column };
        }

        /// <summary>
        /// Returns null when the row has no Id value or it is null or DBNull. A value whose
        /// normalized form is blank falls back to its plain ToString text.
        /// </summary>
        private static string GetRowIdForLog(IDictionary<string, object> row)
        {
            if (TryGetValueInsensitive(row, "Id", out var raw) && raw != null && raw is not DBNull)
            {
                var normalized = NormalizeOptionalString(raw);
                if (!string.IsNullOrWhiteSpace(normalized))
                    return normalized;

                return raw.ToString();
            }

            return null;
        }

        /// <summary>
        /// Returns a new dictionary, so callers get a snapshot that later context changes do not
        /// alter. Values may be null.
        /// </summary>
        public static IDictionary<string, string> GetMigrationContextForLog()
        {
            lock (_contextLock)
            {
                return new Dictionary<string, string>
                {
                    ["Etapa"] = _migrationContext.Stage,
                    ["Tabla"] = _migrationContext.Table,
                    ["RowId"] = _migrationContext.RowId,
                    ["Columna"] = _migrationContext.Column
                };
            }
        }

        public static string GetMigrationContextSummary()
        {
            lock (_contextLock)
            {
                // Null parts print as N/A, for example "Etapa=X | Tabla=N/A | RowId=N/A |
                // Columna=N/A" right after a reset.
                return $"Etapa={_migrationContext.Stage ?? "N/A"} | " +
                       $"Tabla={_migrationContext.Table ?? "N/A"} | " +
                       $"RowId={_migrationContext.RowId ?? "N/A"} | " +
                       $"Columna={_migrationContext.Column ?? "N/A"}";
            }
        }

        /// <summary>
        /// Without the column every row is reported as branch 1. With it, a NULL SucursalId also
        /// becomes 1.
        /// </summary>
        private static string BuildOptionalSucursalSelect(HashSet<string> columns)
        {
            if (!columns.Contains("SucursalId"))
                return "1 AS SucursalId";

            return "COALESCE(SucursalId, 1) AS SucursalId";
        }

        private static string BuildOptionalGridPayloadSelect(HashSet<string> columns)
        {
            if (!columns.Contains("PayloadJson"))
                return DefaultGridLayoutPayloadJsonSqlLiteral;

            return "PayloadJson";
        }

        /// <summary>
        /// Example: columnName "Activo" with fallbackSql "0" gives "0 AS Activo" when missing, or
        /// just "Activo" when present.
        /// </summary>
        private static string BuildOptionalColumnSelect(HashSet<string> columns, string columnName, string fallbackSql)
        {
            if (!columns.Contains(columnName))
                return fallbackSql + " AS " + columnName;

            return columnName;
        }

        public static async Task MergeSqliteIntoMySqlByBranchAsync(string sqlitePath, string mySqlConnStr, int sucursalId, IProgress<string> progress = null)
        {
            // Only a positive branch id is accepted. The check runs before any connection is
            // opened.
            RegionalSqliteGuard.EnsureProviderRegistration();
            if (sucursalId <= 0) throw new ArgumentOutOfRangeException(nameof(sucursalId), "Sucursal inválida para el merge.");
            progress?.Report($"Preparando merge de la sucursal {sucursalId}...");

            long offset;
            await using (var probeCloud = new MySqlConnection(mySqlConnStr))
            {
                await probeCloud.OpenAsync();
                // The maximum Id is taken over all branch-scoped tables on both sides, so one
                // offset moves every local Id above every cloud Id.
                var cloudMax = await GetMaxIdAcrossTablesAsync(probeCloud, BranchScopedTablesWithId);
                long localMax;
                using (var probeLocal = new System.Data.SQLite.SQLiteConnection("Data Source=" + sqlitePath + ";Version=3;Read Only=True;"))
                {
                    await probeLocal.OpenAsync();
                    localMax = await GetMaxIdAcrossTablesAsync(probeLocal, BranchScopedTablesWithId);
                }
                // Example: cloud max 5000 and local max 1200 give offset 7200. Local Id 1 becomes
                // 7201, above every cloud Id with 1000 to spare.
                offset = cloudMax + localMax + 1000;
            }

            var tempFolder = Path.GetTempPath();
            // The transform deletes and rewrites rows, so it runs on a uniquely named temp copy
            // and the source file is left as it was.
            var workCopy = Path.Combine(tempFolder, $"prirato_merge_{sucursalId}_{Guid.NewGuid():N}.sqlite");
            File.Copy(sqlitePath, workCopy, overwrite: true);

            try
            {
                progress?.Report("Aislando la sucursal y desplazando identificadores...");
                using (var probe = new System.Data.SQLite.SQLiteConnection("Data Source=" + workCopy + ";Version=3;"))
                {
                    await probe.OpenAsync();
                    await ApplyBranchOffsetTransformAsync(probe, sucursalId, offset, progress);
                }

                // The shifted copy is pushed before the counters are repaired, because the repair
                // reads the NumeroSucursal values that the push wrote.
                await MigrateSqliteToMySqlAsync(workCopy, mySqlConnStr, progress, sucursalId);
                await using (var probeCloud = new MySqlConnection(mySqlConnStr))
                {
                    await probeCloud.OpenAsync();
                    await RepairBranchCorrelativosAsync(probeCloud, sucursalId, progress);
                }

                progress?.Report($"Merge de la sucursal {sucursalId} finalizado.");
            }
            finally
            {
                // The work copy is removed even when a step throws. A failed delete is ignored so
                // it does not hide the original exception.
                try { if (File.Exists(workCopy)) File.Delete(workCopy); } catch { }
            }
        }

        /// <summary>
        /// A table whose query fails, for example because it is missing, adds nothing. With no rows
        /// anywhere the result is 0.
        /// </summary>
        private static async Task<long> GetMaxIdAcrossTablesAsync(IDbConnection conn, string[] tables)
        {
            long max = 0;
            foreach (var table in tables)
            {
                try
                {
                    var v = await conn.ExecuteScalarAsync<long?>($"SELECT MAX(Id) FROM {table};");
                    if (v.HasValue && v.Value > max) max = v.Value;
                }
                catch { }
            }

            return max;
        }

        /// <summary>
        /// Any exception is swallowed, so a missing table or column makes that statement a silent
        /// no-op and later statements still run.
        /// </summary>
        private static async Task TryExecAsync(IDbConnection conn, string sql, object param = null)
        {
            try { await conn.ExecuteAsync(sql, param); }
            catch { }
        }

        private static async Task ApplyBranchOffsetTransformAsync(System.Data.SQLite.SQLiteConnection sqlite, int branchId, long offset, IProgress<string> progress)
        {
            // Foreign key enforcement is off on this connection for the whole transform, so
            // parents and children can be deleted and renumbered in any order.
            await sqlite.ExecuteAsync("PRAGMA foreign_keys=OFF;");

            const int _defSucursal = 1;
            var p = new { b = branchId, d = _defSucursal };
            var o = new { o = offset };

            var branchIsolatedTables = new[] { "Proveedores", "Clientes", "Productos", "Ventas", "VentaItems", "NotasAfip", "NotaItems", "CajaSesiones", "CajaMovimientos", "MovimientosCuentaCorriente", "StockPorSucursal", "GridLayouts" };
            // COALESCE treats a NULL SucursalId as branch 1. Merging branch 1 keeps unassigned
            // rows, and merging any other branch drops them.
            foreach (var t in branchIsolatedTables)
                await TryExecAsync(sqlite, $"DELETE FROM {t} WHERE COALESCE(SucursalId, @d) <> @b;", p);

            // These child tables are filtered through their parents, so they must run after the
            // parent deletes above to remove rows left without a parent.
            await TryExecAsync(sqlite, "DELETE FROM NotaComprobantesAsociados WHERE NotaId NOT IN (SELECT Id FROM NotasAfip);");
            await TryExecAsync(sqlite, "DELETE FROM NotaPdfSnapshots WHERE NotaId NOT IN (SELECT Id FROM NotasAfip);");
            await TryExecAsync(sqlite, "DELETE FROM FacturasAfip WHERE VentaId NOT IN (SELECT Id FROM Ventas);");
            await TryExecAsync(sqlite, "DELETE FROM AfipPendientes WHERE VentaId NOT IN (SELECT Id FROM Ventas);");
            await TryExecAsync(sqlite, "DELETE FROM CajaMovimientoItems WHERE CajaMovimientoId NOT IN (SELECT Id FROM CajaMovimientos);");

            progress?.Report("Aplicando offset de identificadores...");

            // Every table uses the same offset, so a reference stays consistent after the shift:
            // Cliente 5 becomes 5+o, and so does a Venta's ClienteId of 5.
            await TryExecAsync(sqlite, "UPDATE Proveedores SET Id = Id + @o;", o);
            await TryExecAsync(sqlite, "UPDATE Clientes SET Id = Id + @o;", o);
            // Reference columns that are NULL or not positive are left as they are. Example:
            // PadreID 0 stays 0 while PadreID 12 becomes 12+o.
            await TryExecAsync(sqlite, "UPDATE Productos SET Id = Id + @o, PadreID = CASE WHEN PadreID IS NOT NULL AND PadreID > 0 THEN PadreID + @o ELSE PadreID END, ProveedorPredeterminadoID = CASE WHEN ProveedorPredeterminadoID IS NOT NULL AND ProveedorPredeterminadoID > 0 THEN ProveedorPredeterminadoID + @o ELSE ProveedorPredeterminadoID END;", o);
            // Only the ProductoId is shifted in this table. Its own Id is left as it is.
            await TryExecAsync(sqlite, "UPDATE StockPorSucursal SET ProductoId = ProductoId + @o;", o);
            await TryExecAsync(sqlite, "UPDATE CajaSesiones SET Id = Id + @o;", o);

            await TryExecAsync(sqlite, "UPDATE Ventas SET Id = Id + @o, ClienteId = CASE WHEN ClienteId IS NOT NULL AND ClienteId > 0 THEN ClienteId + @o ELSE ClienteId END, CajaSesionId = CASE WHEN CajaSesionId IS NOT NULL AND CajaSesionId > 0 THEN CajaSesionId + @o ELSE CajaSesionId END;", o);
            await TryExecAsync(sqlite, "UPDATE VentaItems SET Id = Id + @o, VentaId = VentaId + @o, ProductoId = CASE WHEN ProductoId IS NOT NULL AND ProductoId > 0 THEN ProductoId + @o ELSE ProductoId END;", o);
            // Only the sale reference moves here. This table's own Id is not shifted.
            await TryExecAsync(sqlite, "UPDATE FacturasAfip SET VentaId = CASE WHEN VentaId IS NOT NULL AND VentaId > 0 THEN VentaId + @o ELSE VentaId END;", o);

            await TryExecAsync(sqlite, "UPDATE NotasAfip SET Id = Id + @o, VentaId = CASE WHEN VentaId IS NOT NULL AND VentaId > 0 THEN VentaId + @o ELSE VentaId END, FacturaOrigenId = CASE WHEN FacturaOrigenId IS NOT NULL AND FacturaOrigenId > 0 THEN FacturaOrigenId + @o ELSE FacturaOrigenId END;", o);
            await TryExecAsync(sqlite, "UPDATE NotaItems SET Id = Id + @o, NotaId = NotaId + @o, ProductoId = CASE WHEN ProductoId IS NOT NULL AND ProductoId > 0 THEN ProductoId + @o ELSE ProductoId END;", o);
            await TryExecAsync(sqlite, "UPDATE NotaComprobantesAsociados SET Id = Id + @o, NotaId = NotaId + @o;", o);
            await TryExecAsync(sqlite, "UPDATE NotaPdfSnapshots SET NotaId = NotaId + @o;", o);
            await TryExecAsync(sqlite, "UPDATE AfipPendientes SET Id = Id + @o, VentaId = VentaId + @o;", o);

            await TryExecAsync(sqlite, "UPDATE CajaMovimientos SET Id = Id + @o, CajaSesionId = CASE WHEN CajaSesionId IS NOT NULL AND CajaSesionId > 0 THEN CajaSesionId + @o ELSE CajaSesionId END, ProveedorId = CASE WHEN ProveedorId IS NOT NULL AND ProveedorId > 0 THEN ProveedorId + @o ELSE ProveedorId END;", o);
            await TryExecAsync(sqlite, "UPDATE CajaMovimientoItems SET Id = Id + @o, CajaMovimientoId = CajaMovimientoId + @o, ProductoId = CASE WHEN ProductoId IS NOT NULL AND ProductoId > 0 THEN ProductoId + @o ELSE ProductoId END;", o);
            await TryExecAsync(sqlite, "UPDATE MovimientosCuentaCorriente SET Id = Id + @o, ClienteId = CASE WHEN ClienteId IS NOT NULL AND ClienteId > 0 THEN ClienteId + @o ELSE ClienteId END;", o);
        }

        /// <summary>
        /// Deletes a branch's rows from MySQL. Rows with a NULL SucursalId count as branch 1.
        /// </summary>
        private static async Task DeleteCloudBranchSliceAsync(IDbConnection mysql, int branchId, IProgress<string> progress)
        {
            progress?.Report($"Limpiando datos previos de la sucursal {branchId} en la nube...");

            const int _defSucursal = 1;
            var p = new { b = branchId, d = _defSucursal };

            // Child tables with no branch column are selected through their parents, so they are
            // deleted while those parent rows still exist.
            await TryExecAsync(mysql, "DELETE FROM NotaComprobantesAsociados WHERE NotaId IN (SELECT Id FROM NotasAfip WHERE COALESCE(SucursalId, @d) = @b);", p);
            await TryExecAsync(mysql, "DELETE FROM NotaPdfSnapshots WHERE NotaId IN (SELECT Id FROM NotasAfip WHERE COALESCE(SucursalId, @d) = @b);", p);
            await TryExecAsync(mysql, "DELETE FROM FacturasAfip WHERE VentaId IN (SELECT Id FROM Ventas WHERE COALESCE(SucursalId, @d) = @b);", p);
            await TryExecAsync(mysql, "DELETE FROM AfipPendientes WHERE VentaId IN (SELECT Id FROM Ventas WHERE COALESCE(SucursalId, @d) = @b);", p);
            await TryExecAsync(mysql, "DELETE FROM CajaMovimientoItems WHERE CajaMovimientoId IN (SELECT Id FROM CajaMovimientos WHERE COALESCE(SucursalId, @d) = @b);", p);

            // The order runs from item and movement tables to their parents, which keeps the
            // subqueries above valid.
            foreach (var t in new[] { "VentaItems", "NotaItems", "MovimientosCuentaCorriente", "StockPorSucursal", "CajaMovimientos", "CajaSesiones", "NotasAfip", "Ventas", "Productos", "Clientes", "Proveedores", "GridLayouts" })
                await TryExecAsync(mysql, $"DELETE FROM {t} WHERE COALESCE(SucursalId, @d) = @b;", p);
        }

        /// <summary>
        /// Raises, and never lowers, each table's per-branch counter to the highest NumeroSucursal
        /// stored for the branch.
        /// </summary>
        private static async Task RepairBranchCorrelativosAsync(IDbConnection mysql, int branchId, IProgress<string> progress)
        {
            progress?.Report("Reparando numeración por sucursal...");

            const int _defSucursal = 1;

            var tablas = new[] { "Productos", "Clientes", "Proveedores", "Ventas", "NotasAfip" };

            foreach (var tabla in tablas)
            {
                // When a row for the table and branch already exists, GREATEST keeps the larger
                // value. Stored 40 with max 35 stays 40, and max 50 gives 50. A branch with no
                // rows inserts 0.
                await TryExecAsync(mysql, $@"INSERT INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
                      VALUES (@t, @b, COALESCE((SELECT MAX(NumeroSucursal) FROM {tabla} WHERE COALESCE(SucursalId, @d) = @b), 0))
                      ON DUPLICATE KEY UPDATE UltimoNumero = GREATEST(UltimoNumero, VALUES(UltimoNumero));", new { t = tabla, b = branchId, d = _defSucursal });
            }
        }
    
        private const int LegacySucursalId = SucursalContextHelper.DefaultSucursalId;

        /// <summary>
        /// True when the column already is DECIMAL(precision, scale), or does not exist and so
        /// cannot be altered; false when its type has to be widened.
        /// </summary>
        private static bool NeedsDecimal(IReadOnlyCollection<MySqlColumnInfo> columns, string columnName, int precision, int scale)
        {
            // Column names match case-insensitively, and so does the "decimal" type name. Example:
            // with precision 18 and scale 2, a decimal(18,2) column gives true and decimal(10,2)
            // gives false.
            var column = columns.FirstOrDefault(c => string.Equals(c.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
            if (column is null)
                return true;
            return string.Equals(column.DataType, "decimal", StringComparison.OrdinalIgnoreCase)
                && column.NumericPrecision == precision
                && column.NumericScale == scale;
        }
    
        /// <summary>
        /// Copia una tabla de MySQL a la base de destino con las columnas que ambas tienen. Una
        /// tabla que falta en el origen o en el destino se saltea. Sin keepIdentity el destino
        /// asigna sus propios Id; scopedSourceExpression filtra las filas del origen.
        /// </summary>
        private static async Task CopyTableAsync(
            MySqlConnection source,
            IDbConnection destination,
            string sourceTable,
            string destinationTable,
            IProgress<string>? progress,
            bool keepIdentity = true,
            string? scopedSourceExpression = null)
        {
            SetMigrationTable(destinationTable);
            // The source table is matched case-insensitively in the current schema. Its stored
            // name is reused in the SELECT.
            var sourceColumns = (await source.QueryAsync<(string TableName, string ColumnName)>(
                @"SELECT TABLE_NAME AS TableName, COLUMN_NAME AS ColumnName FROM INFORMATION_SCHEMA.COLUMNS
                  WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) = LOWER(@Table)
                  ORDER BY ORDINAL_POSITION;",
                new { Table = sourceTable })).ToList();
            var destinationColumns = (await destination.QueryAsync<dynamic>($"PRAGMA table_info({destinationTable});"))
                .Select(row => (string)row.name)
                .ToList();
            if (sourceColumns.Count == 0 || destinationColumns.Count == 0)
            {
                progress?.Report($"Sin datos para migrar en {destinationTable}.");
                return;
            }

            // The column list follows destination order and keeps only names the source also has.
            // Id is dropped when keepIdentity is false.
            var columnas = destinationColumns
                .Where(c => sourceColumns.Any(s => string.Equals(s.ColumnName, c, StringComparison.OrdinalIgnoreCase)))
                .Where(c => keepIdentity || !string.Equals(c, "Id", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (columnas.Count == 0)
                return;

            progress?.Report($"Migrando tablas: {destinationTable}...");
            // Columns are quoted with backticks for MySQL. The scoped expression is appended as
            // raw SQL text.
            string selectSql = $"SELECT {string.Join(", ", columnas.Select(c => "`" + c + "`"))} FROM `{sourceColumns[0].TableName}`"
                + (string.IsNullOrWhiteSpace(scopedSourceExpression) ? string.Empty : " WHERE " + scopedSourceExpression);
            // INSERT OR REPLACE overwrites an existing destination row with the same key, so
            // running the copy again updates rows instead of failing.
            string insertSql = $"INSERT OR REPLACE INTO {destinationTable} ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", columnas.Select((_, i) => "@p" + i))});";

            int copiadas = 0;
            foreach (IDictionary<string, object> fila in await source.QueryAsync(selectSql))
            {
                var parametros = new DynamicParameters();
                for (int i = 0; i < columnas.Count; i++)
                {
                    // A key absent from the row leaves the value null, which is inserted as NULL.
                    fila.TryGetValue(columnas[i], out var valor);
                    // DateTime values become invariant "yyyy-MM-dd HH:mm:ss" text, so fractional
                    // seconds are dropped. Other values pass through unchanged.
                    parametros.Add("p" + i, valor is DateTime fecha
                        ? fecha.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        : valor);
                }
                // Rows are written one at a time, each with its own statement.
                await destination.ExecuteAsync(insertSql, parametros);
                copiadas++;
            }

            progress?.Report($"{destinationTable}: {copiadas.ToString(CultureInfo.InvariantCulture)} filas migradas.");
        }

        private static Task CopyGridLayoutsFromMySqlAsync(MySqlConnection source, IDbConnection destination, IProgress<string>? progress) =>
            CopyTableAsync(source, destination, "GridLayouts", "GridLayouts", progress);

        /// <summary>Sólo la configuración de la sucursal de este equipo.</summary>
        private static string CurrentConfigurationSourceExpression() =>
            "COALESCE(SucursalId, 1) = " + SucursalContextHelper.GetCurrentSucursalId().ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Las filas copiadas sin sucursal (o con una no válida) quedan en la sucursal principal.
        /// </summary>
        private static async Task FinalizeSucursalMigrationValuesAsync(IDbConnection destination)
        {
            foreach (var tabla in new[] { "Productos", "Clientes", "Proveedores", "Ventas", "VentaItems", "Usuarios", "NotasAfip", "MovimientosCuentaCorriente", "CajaSesiones", "CajaMovimientos", "Remitos" })
            {
                var columnas = (await destination.QueryAsync<dynamic>($"PRAGMA table_info({tabla});")).Select(row => (string)row.name);
                if (!columnas.Contains("SucursalId", StringComparer.OrdinalIgnoreCase))
                    continue;
                // Only NULL, zero and negative values are rewritten. Rows that already have a
                // positive branch keep it.
                await destination.ExecuteAsync(
                    $"UPDATE {tabla} SET SucursalId = @SucursalId WHERE SucursalId IS NULL OR SucursalId <= 0;",
                    new { SucursalId = LegacySucursalId });
            }
        }

        /// <summary>El destino SQLite tiene el esquema base completo antes de recibir filas.</summary>
        private static async Task EnsureMigrationWriteSchemaAsync(SQLiteConnection destination)
        {
            // Statements run in the order given, and the first failure throws before any later
            // statement runs.
            foreach (var sql in DatabaseHelper.BuildCoreSchemaSql(isMySql: false))
                await destination.ExecuteAsync(sql);
        }

        /// <summary>
        /// Despite its name, this starts a fresh migration context whose stage names the
        /// destination file.
        /// </summary>
        private static void ClearSqliteMigrationWarnings(SQLiteConnection destination) =>
            ResetMigrationContext("MySql->SQLite " + System.IO.Path.GetFileName(destination.FileName));

        private static void DisableSqliteForeignKeyChecks(SQLiteConnection connection) => SetSqliteForeignKeys(connection, false);

        private static void EnableSqliteForeignKeyChecks(SQLiteConnection connection) => SetSqliteForeignKeys(connection, true);

        /// <summary>
        /// The setting applies to this connection only. SQLite ignores it while a transaction is
        /// open, so it must be called outside one.
        /// </summary>
        private static void SetSqliteForeignKeys(SQLiteConnection connection, bool enabled)
        {
            using var command = connection.CreateCommand();
            command.CommandText = enabled ? "PRAGMA foreign_keys = ON;" : "PRAGMA foreign_keys = OFF;";
            command.ExecuteNonQuery();
        }
    }
}
