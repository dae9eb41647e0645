using Dapper;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Pads too-short numeric barcodes with zeros. It reads all non-blank barcodes and picks
        /// the candidates to pad. It drops any candidate whose padded value is shared by another
        /// candidate or already used by some product, then writes the rest in one transaction.
        /// </summary>
        private async Task NormalizeProductoShortBarcodesPatchAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            // Backup and snapshot databases are left untouched.
            if (_databaseRole is SqliteDatabaseRole.Backup or SqliteDatabaseRole.Snapshot)
                return;

            var rows = (await connection.QueryAsync<ProductoBarcodeShortRow>(new CommandDefinition(@"SELECT Id, CodigoBarra
                                      FROM Productos
                                      WHERE CodigoBarra IS NOT NULL AND TRIM(CodigoBarra) <> ''; ",
cancellationToken: cancellationToken))).ToList();

            if (rows.Count == 0)
                return;

            // Trimmed set of every barcode already stored; padded values found here are skipped so
            // that two products never end up with the same code.
            var barcodesActuales = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                // Stored values may carry surrounding spaces, so each comparison and each padding
                // step works on the trimmed text.
                var actual = (row.CodigoBarra ?? string.Empty).Trim();
                if (actual.Length > 0)
                    barcodesActuales.Add(actual);
            }

            var candidatos = new List<(int Id, string Antiguo, string Nuevo)>();
            int cortosNoRellenables = 0;
            foreach (var row in rows)
            {
                var actual = (row.CodigoBarra ?? string.Empty).Trim();
                // Barcodes of acceptable length are left as they are, and short ones with
                // non-numeric characters are only counted, never changed.
                if (!BarcodeLookupHelper.EsDemasiadoCorto(actual))
                    continue;
                if (!BarcodeLookupHelper.EsNumericoParaRelleno(actual))
                {
                    cortosNoRellenables++;
                    continue;
                }

                var nuevo = BarcodeLookupHelper.CompletarConCeros(actual);
                // A value that padding leaves unchanged needs no update and is not a candidate.
                if (!string.Equals(nuevo, actual, StringComparison.Ordinal))
                    candidatos.Add((row.Id, actual, nuevo));
            }

            // Padded values produced by more than one candidate. For example, if two short
            // barcodes both pad to the same value X, it is ambiguous which product should get X,
            // so neither is updated.
            var candidatosAmbiguos = candidatos
                .GroupBy(c => c.Nuevo, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToHashSet(StringComparer.Ordinal);

            var aActualizar = new List<(int Id, string Antiguo, string Nuevo)>();
            int ambiguos = 0;
            foreach (var c in candidatos)
            {
                // A candidate is skipped when its padded value is ambiguous or when another
                // product already stores it as its barcode.
                if (candidatosAmbiguos.Contains(c.Nuevo) || barcodesActuales.Contains(c.Nuevo))
                {
                    ambiguos++;
                    continue;
                }
                aActualizar.Add(c);
            }

            if (aActualizar.Count == 0)
            {
                return;
            }

            // All updates share one transaction. If any UPDATE throws, CommitAsync is never
            // reached and disposing the uncommitted transaction leaves no partial padding behind.
            var tx = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                foreach (var u in aActualizar)
                {
                    await connection.ExecuteAsync(new CommandDefinition(@"UPDATE Productos SET CodigoBarra = @Nuevo WHERE Id = @Id;",
new { Nuevo = u.Nuevo, Id = u.Id }, tx, cancellationToken: cancellationToken));
                }
                await tx.CommitAsync(cancellationToken);
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }

        /// <summary>
        /// Runs each repair once per database, in the order listed, through the local
        /// EnsurePatchAsync. The order matters: the NumeroInterno column repair runs before the
        /// per-branch unique index that depends on it. A repair that returns early, such as when
        /// its table is missing, still counts as completed and is recorded.
        /// </summary>
        private async Task ApplyFastPathSafetyRepairsAsync(
            DbConnection connection,
            bool isMySql,
            Func<string, Task<bool>> patchExists,
            Func<string, Task> markPatch,
            CancellationToken cancellationToken)
        {
            await EnsurePatchAsync(
                patchId: "fast_path_ventas_numero_interno_column_20260702",
                patchName: "FastPathVentasNumeroInternoColumn",
                operation: () => EnsureVentasNumeroInternoColumnCurrentAsync(connection, isMySql, cancellationToken));

            // Brings the money and quantity columns of Productos, Ventas and ItemsVenta to a
            // decimal type through EnsureDecimalColumnAsync, one column after another inside a
            // single recorded repair.
            await EnsurePatchAsync(
                patchId: "fast_path_decimal_columns_20260702",
                patchName: "FastPathDecimalColumns",
                operation: async () =>
                {
                    await EnsureDecimalColumnAsync(connection, isMySql, "Productos", "Precio", cancellationToken);
                    await EnsureDecimalColumnAsync(connection, isMySql, "Productos", "PrecioBase", cancellationToken);
                    await EnsureDecimalColumnAsync(connection, isMySql, "Ventas", "Total", cancellationToken);
                    await EnsureDecimalColumnAsync(connection, isMySql, "Ventas", "TotalBruto", cancellationToken);
                    await EnsureDecimalColumnAsync(connection, isMySql, "ItemsVenta", "Precio", cancellationToken);
                    await EnsureDecimalColumnAsync(connection, isMySql, "ItemsVenta", "Cantidad", cancellationToken);
                    await EnsureDecimalColumnAsync(connection, isMySql, "ItemsVenta", "Subtotal", cancellationToken);
                });

            await EnsurePatchAsync(
                patchId: "fast_path_fecha_registro_productos_20260702",
                patchName: "FastPathFechaRegistroProductos",
                operation: () => NormalizeProductosFechaRegistroAsync(connection, isMySql, cancellationToken));

            await EnsurePatchAsync(
                patchId: "retro_vp_20250917",
                patchName: "FastPathRetroVentaPorPeso",
                operation: () => ApplyRetroVentaPorPesoPatchAsync(connection, cancellationToken));

            await EnsurePatchAsync(
                patchId: "tolpeso_20241006",
                patchName: "FastPathToleranciaPeso",
                operation: () => ApplyToleranciaPesoPatchAsync(connection, cancellationToken));

            await EnsurePatchAsync(
                patchId: "fast_path_afip_pendientes_20260702",
                patchName: "FastPathAfipPendientesSchema",
                operation: () => EnsureAfipPendientesStructureAsync(connection, isMySql, cancellationToken));

            await EnsurePatchAsync(
                patchId: "fast_path_venta_stock_operaciones_20260805",
                patchName: "FastPathVentaStockOperaciones",
                operation: () => EnsureVentaStockOperationsTableAsync(connection, isMySql, cancellationToken));

            await EnsurePatchAsync(
                patchId: "fast_path_point_cobros_20261006",
                patchName: "FastPathPointCobros",
                operation: () => EnsurePointTablesAsync(connection, isMySql, cancellationToken));

            await EnsurePatchAsync(
                patchId: "fast_path_point_receipt_ids_20261008",
                patchName: "FastPathPointReceiptIdentifiers",
                operation: () => EnsurePointReceiptIdentifierIndexesAsync(connection, isMySql, cancellationToken));

            await EnsurePatchAsync(
                patchId: "fast_path_nota_pdf_snapshots_20260702",
                patchName: "FastPathNotaPdfSnapshots",
                operation: () => EnsureNotaPdfSnapshotsTableAsync(connection, isMySql, cancellationToken));

            await EnsurePatchAsync(
                patchId: "fast_path_numero_interno_sequences_20260702",
                patchName: "FastPathNumeroInternoSequences",
                operation: () => EnsureNumeroInternoSucursalSequencesCurrentAsync(connection, isMySql, cancellationToken));

            await EnsurePatchAsync(
                patchId: "fast_path_ventas_numero_interno_index_20260702",
                patchName: "FastPathVentasNumeroInternoIndex",
                operation: () => EnsureVentasNumeroInternoIndexCurrentAsync(connection, isMySql, cancellationToken));

            await EnsurePatchAsync(
                patchId: "fast_path_productos_updated_at_utc_20260706",
                patchName: "FastPathProductosUpdatedAtUtc",
                operation: () => EnsureProductosUpdatedAtUtcColumnAsync(connection, isMySql, cancellationToken));

            await EnsurePatchAsync(
                patchId: "fast_path_ajustes_negocio_20261022",
                patchName: "FastPathAjustesNegocio",
                operation: () => EnsureAjustesNegocioTableAsync(connection, isMySql, cancellationToken));

            // A patch already recorded under its id is skipped; otherwise it runs and is recorded
            // only after it succeeds, so a failed patch is retried on the next setup.
            async Task EnsurePatchAsync(string patchId, string patchName, Func<Task> operation)
            {
                // A throwing operation skips markPatch, so the exception reaches the caller and
                // the id stays unrecorded.
                if (await patchExists(patchId))
                    return;

                await operation();
                await markPatch(patchId);
                AppLog.Info("DatabaseHelper", "SchemaPatch", $"Parche aplicado: {patchName}", "OK", operacionId: patchId);
            }
        }

        /// <summary>
        /// Creates the VentaStockOperaciones table, keyed by a text OperationId, plus a non-unique
        /// index on Estado. CREATE TABLE IF NOT EXISTS makes a rerun harmless, but it does not
        /// alter a table that already exists.
        /// </summary>
        private async Task EnsureVentaStockOperationsTableAsync(
            DbConnection connection,
            bool isMySql,
            CancellationToken cancellationToken)
        {
            // On MySQL, text keys are capped at 191 characters: with utf8mb4 at up to 4 bytes per
            // character, 191 × 4 = 764 bytes, which stays inside InnoDB's common 767-byte index
            // key limit.
            var operationType = isMySql ? "VARCHAR(191)" : "TEXT";
            // SQLite has no DATETIME or BIGINT storage of its own, so those columns map to TEXT
            // and INTEGER there.
            var bigIntType = isMySql ? "BIGINT" : "INTEGER";
            var dateTimeType = isMySql ? "DATETIME" : "TEXT";
            var mysqlTableOptions = isMySql
                ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci"
                : string.Empty;

            await connection.ExecuteAsync(new CommandDefinition($@"CREATE TABLE IF NOT EXISTS VentaStockOperaciones (
                    OperationId {operationType} NOT NULL PRIMARY KEY,
                    Estado {operationType} NOT NULL,
                    CambiosJson TEXT NOT NULL,
                    VentaId {bigIntType} NULL,
                    CreatedAtUtc {dateTimeType} NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAtUtc {dateTimeType} NOT NULL DEFAULT CURRENT_TIMESTAMP
                ){mysqlTableOptions};", cancellationToken: cancellationToken));

            await CreateIndexSafeAsync(
                connection,
                isMySql,
                "idx_VentaStockOperaciones_Estado",
                "VentaStockOperaciones",
                "Estado",
                unique: false,
                ct: cancellationToken);
        }

        /// <summary>
        /// Makes sure Ventas has a NumeroInterno column. It renames a legacy NumeroTicket column
        /// when only that one exists, adds NumeroInterno when neither exists, and copies values
        /// across when both exist. A missing Ventas table, or a connection that is neither MySQL
        /// nor SQLite, leaves everything unchanged.
        /// </summary>
        private async Task EnsureVentasNumeroInternoColumnCurrentAsync(
            DbConnection connection,
            bool isMySql,
            CancellationToken cancellationToken)
        {
            if (isMySql && connection is MySqlConnection mySql)
            {
                if (!await MySqlTableExistsAsync(mySql, "Ventas", cancellationToken))
                {
                    return;
                }

                var hasNumeroInterno = await MySqlColumnExistsAsync(mySql, "Ventas", "NumeroInterno", cancellationToken);
                var hasNumeroTicket = await MySqlColumnExistsAsync(mySql, "Ventas", "NumeroTicket", cancellationToken);

                // Renaming keeps the existing ticket values in place, so no copy is needed
                // afterwards. The flags are updated to say so.
                if (hasNumeroTicket && !hasNumeroInterno)
                {
                    await mySql.ExecuteAsync(new CommandDefinition(
                        "ALTER TABLE Ventas CHANGE NumeroTicket NumeroInterno VARCHAR(255) NULL;",
                        cancellationToken: cancellationToken));
                    hasNumeroInterno = true;
                    hasNumeroTicket = false;
                }

                if (!hasNumeroInterno)
                {
                    // The flag is set here so the copy step below can see that the column now
                    // exists.
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "NumeroInterno", "VARCHAR(255) NULL", cancellationToken);
                    hasNumeroInterno = true;
                }

                // With both columns present, the copy fills only blank NumeroInterno values from
                // non-blank NumeroTicket values. Values already in NumeroInterno are never
                // overwritten.
                if (hasNumeroInterno && hasNumeroTicket)
                {
                    await mySql.ExecuteAsync(new CommandDefinition(@"
                        UPDATE Ventas
                        SET NumeroInterno = NumeroTicket
                        WHERE (NumeroInterno IS NULL OR TRIM(NumeroInterno) = '')
                          AND NumeroTicket IS NOT NULL
                          AND TRIM(NumeroTicket) <> '';",
                        cancellationToken: cancellationToken));
                }

                return;
            }

            if (!IsSqliteConnection(connection) || !await SqliteTableExistsAsync(connection, "Ventas", cancellationToken))
            {
                return;
            }

            var sqliteColumns = (await connection.QueryAsync<string>(
                new CommandDefinition("SELECT name FROM pragma_table_info('Ventas');", cancellationToken: cancellationToken)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var sqliteHasNumeroInterno = sqliteColumns.Contains("NumeroInterno");
            var sqliteHasNumeroTicket = sqliteColumns.Contains("NumeroTicket");

            if (sqliteHasNumeroTicket && !sqliteHasNumeroInterno)
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    "ALTER TABLE Ventas RENAME COLUMN NumeroTicket TO NumeroInterno;",
                    cancellationToken: cancellationToken));
                sqliteHasNumeroInterno = true;
                sqliteHasNumeroTicket = false;
            }

            if (!sqliteHasNumeroInterno)
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    "ALTER TABLE Ventas ADD COLUMN NumeroInterno TEXT NULL;",
                    cancellationToken: cancellationToken));
                sqliteHasNumeroInterno = true;
            }

            if (sqliteHasNumeroInterno && sqliteHasNumeroTicket)
            {
                await connection.ExecuteAsync(new CommandDefinition(@"
                    UPDATE Ventas
                    SET NumeroInterno = NumeroTicket
                    WHERE (NumeroInterno IS NULL OR TRIM(NumeroInterno) = '')
                      AND NumeroTicket IS NOT NULL
                      AND TRIM(NumeroTicket) <> '';",
                    cancellationToken: cancellationToken));
            }
        }

        /// <summary>
        /// Sets FechaRegistro to NULL where it holds blank text or the all-zero date, so later code
        /// that reads it as a date or copies it sees NULL instead.
        /// </summary>
        private async Task NormalizeProductosFechaRegistroAsync(
            DbConnection connection,
            bool isMySql,
            CancellationToken cancellationToken)
        {
            if (!await TableExistsForEngineAsync(connection, isMySql, "Productos", cancellationToken)
                || !await ColumnExistsForEngineAsync(connection, isMySql, "Productos", "FechaRegistro", cancellationToken))
            {
                return;
            }

            // MySQL casts to CHAR so the check also works when FechaRegistro is a DATETIME column.
            // SQLite stores dates as text and compares them directly.
            var sql = isMySql
                ? @"UPDATE Productos
                    SET FechaRegistro = NULL
                    WHERE FechaRegistro IS NOT NULL
                      AND (
                            LENGTH(TRIM(CAST(FechaRegistro AS CHAR))) = 0
                            OR CAST(FechaRegistro AS CHAR) = '0000-00-00 00:00:00'
                          );"
                : @"UPDATE Productos
                    SET FechaRegistro = NULL
                    WHERE FechaRegistro IS NOT NULL
                      AND (
                            TRIM(IFNULL(FechaRegistro,'')) = ''
                            OR FechaRegistro = '0000-00-00 00:00:00'
                          );";

            await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Clears VentaPorPeso on products whose unit is G or KG, ignoring case and spaces, when
        /// they have no FechaRegistro or were registered on or before the cutoff. Nothing runs
        /// unless all three columns exist.
        /// </summary>
        private async Task ApplyRetroVentaPorPesoPatchAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            if (!await ProductosColumnsExistAsync(connection, "VentaPorPeso", "UnidadMedida", "FechaRegistro", cancellationToken))
                return;

            // The text comparison and the DATE() comparison together also match rows whose stored
            // value sorts after the cutoff as text but falls on the cutoff day or earlier.
            await connection.ExecuteAsync(new CommandDefinition(@"UPDATE Productos
                SET VentaPorPeso = 0
                WHERE VentaPorPeso <> 0
                  AND UPPER(TRIM(COALESCE(UnidadMedida,''))) IN ('G','KG')
                  AND (
                        FechaRegistro IS NULL
                     OR FechaRegistro <= @FechaCorte
                     OR DATE(FechaRegistro) <= DATE(@FechaCorte)
                  )", new { FechaCorte = "2025-09-17 23:59:59" }, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Rewrites ToleranciaPeso on every row, with no WHERE clause. Products sold by weight keep
        /// a positive tolerance and have NULL or non-positive values replaced by the default. All
        /// other products get NULL. For example, VentaPorPeso 1 with -2 becomes 0, VentaPorPeso 1
        /// with 0.5 stays 0.5, and VentaPorPeso 0 with 0.5 becomes NULL.
        /// </summary>
        private async Task ApplyToleranciaPesoPatchAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            if (!await ProductosColumnsExistAsync(connection, "VentaPorPeso", "ToleranciaPeso", cancellationToken))
                return;

            // The decimal is formatted with InvariantCulture because it is pasted into the SQL
            // text, and a culture-specific separator such as a comma would break the literal.
            var defaultTolerance = 0m.ToString(CultureInfo.InvariantCulture);
            var sql = @"UPDATE Productos
                SET ToleranciaPeso = CASE
                    WHEN VentaPorPeso = 1 THEN
                        CASE
                            WHEN IFNULL(ToleranciaPeso, 0) <= 0 THEN " + defaultTolerance + @"
                            ELSE ToleranciaPeso
                        END
                    ELSE NULL
                END;";

            await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Replaces the old unique index on NumeroInterno alone with one that is unique per branch,
        /// on SucursalId plus NumeroInterno. It first cleans the data, and it creates nothing and
        /// drops nothing while duplicate pairs remain.
        /// </summary>
        private async Task EnsureVentasNumeroInternoIndexCurrentAsync(
            DbConnection connection,
            bool isMySql,
            CancellationToken cancellationToken)
        {
            if (!await TableExistsForEngineAsync(connection, isMySql, "Ventas", cancellationToken)
                || !await ColumnExistsForEngineAsync(connection, isMySql, "Ventas", "SucursalId", cancellationToken)
                || !await ColumnExistsForEngineAsync(connection, isMySql, "Ventas", "NumeroInterno", cancellationToken))
            {
                return;
            }

            // A missing or non-positive SucursalId becomes 1, and blank NumeroInterno becomes
            // NULL. Unique indexes on both engines let many NULLs coexist, so blank numbers no
            // longer collide.
            var normalizeSql = isMySql
                ? @"UPDATE Ventas
                    SET SucursalId = CASE WHEN SucursalId IS NULL OR SucursalId <= 0 THEN 1 ELSE SucursalId END,
                        NumeroInterno = CASE WHEN NumeroInterno IS NOT NULL AND TRIM(CAST(NumeroInterno AS CHAR)) = '' THEN NULL ELSE NumeroInterno END
                    WHERE SucursalId IS NULL OR SucursalId <= 0 OR (NumeroInterno IS NOT NULL AND TRIM(CAST(NumeroInterno AS CHAR)) = '');"
                : @"UPDATE Ventas
                    SET SucursalId = CASE WHEN SucursalId IS NULL OR SucursalId <= 0 THEN 1 ELSE SucursalId END,
                        NumeroInterno = CASE WHEN NumeroInterno IS NOT NULL AND TRIM(NumeroInterno) = '' THEN NULL ELSE NumeroInterno END
                    WHERE SucursalId IS NULL OR SucursalId <= 0 OR (NumeroInterno IS NOT NULL AND TRIM(NumeroInterno) = '');";

            await connection.ExecuteAsync(new CommandDefinition(normalizeSql, cancellationToken: cancellationToken));

            // Counts the duplicate groups, not the duplicate rows. For example, rows (1,'A1'),
            // (1,'A1') and (2,'A1') form one group, so the result is 1 and the index is skipped.
            var duplicateCountSql = isMySql
                ? @"SELECT COUNT(1)
                    FROM (
                        SELECT COALESCE(SucursalId, 1), NumeroInterno
                        FROM Ventas
                        WHERE NumeroInterno IS NOT NULL AND TRIM(CAST(NumeroInterno AS CHAR)) <> ''
                        GROUP BY COALESCE(SucursalId, 1), NumeroInterno
                        HAVING COUNT(*) > 1
                    ) d;"
                : @"SELECT COUNT(1)
                    FROM (
                        SELECT COALESCE(SucursalId, 1), NumeroInterno
                        FROM Ventas
                        WHERE NumeroInterno IS NOT NULL AND TRIM(NumeroInterno) <> ''
                        GROUP BY COALESCE(SucursalId, 1), NumeroInterno
                        HAVING COUNT(*) > 1
                    ) d;";

            var duplicates = await connection.ExecuteScalarAsync<long>(
                new CommandDefinition(duplicateCountSql, cancellationToken: cancellationToken));
            // The early return still counts as success to EnsurePatchAsync, so the id is recorded
            // after the warning is logged.
            if (duplicates > 0)
            {
                AppLog.Advertencia(
                    "Startup",
                    "FastPathVentasNumeroInternoIndex",
                    "No se creo el indice unico por sucursal porque existen numeros internos duplicados en la misma sucursal.",
                    "SKIP",
                    extra: new Dictionary<string, string> { ["Duplicados"] = duplicates.ToString(CultureInfo.InvariantCulture) });
                return;
            }

            await CreateIndexSafeAsync(
                connection,
                isMySql,
                "uq_Ventas_Sucursal_NumeroInterno",
                "Ventas",
                isMySql ? "SucursalId, NumeroInterno(191)" : "SucursalId, NumeroInterno",
                unique: true,
                ct: cancellationToken);

            // The old index is dropped only after the new one is created, so Ventas always keeps
            // some uniqueness constraint. MySQL has no DROP INDEX IF EXISTS on a table, hence the
            // existence check first.
            if (isMySql && connection is MySqlConnection mySqlConnection
                && await MySqlIndexExistsAsync(mySqlConnection, "Ventas", "uq_Ventas_NumeroInterno", cancellationToken))
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    "ALTER TABLE Ventas DROP INDEX uq_Ventas_NumeroInterno;",
                    cancellationToken: cancellationToken));
            }
            else if (!isMySql)
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    "DROP INDEX IF EXISTS uq_Ventas_NumeroInterno;",
                    cancellationToken: cancellationToken));
            }
        }

        /// <summary>
        /// Adds Productos.UpdatedAtUtc when it is missing and backfills it from FechaRegistro,
        /// falling back to the current UTC time.
        /// </summary>
        private async Task EnsureProductosUpdatedAtUtcColumnAsync(
            DbConnection connection,
            bool isMySql,
            CancellationToken cancellationToken)
        {
            if (!await TableExistsForEngineAsync(connection, isMySql, "Productos", cancellationToken))
            {
                return;
            }

            if (isMySql && connection is MySqlConnection mySql)
            {
                // This is captured before adding the column. Adding it with DEFAULT
                // CURRENT_TIMESTAMP stamps every existing row with the current time, and the flag
                // lets the UPDATE below replace those stamps on every row instead of only the NULL
                // or zero-date ones.
                var columnaNueva = !await MySqlColumnExistsAsync(mySql, "Productos", "UpdatedAtUtc", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Productos", "UpdatedAtUtc", "DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP", cancellationToken);

                await connection.ExecuteAsync(new CommandDefinition(
                    @"UPDATE Productos
                      SET UpdatedAtUtc = CASE
                          WHEN FechaRegistro IS NULL
                               OR CAST(FechaRegistro AS CHAR) = '0000-00-00 00:00:00'
                              THEN UTC_TIMESTAMP()
                          ELSE FechaRegistro
                      END
                      WHERE @ColumnaNueva = 1
                         OR UpdatedAtUtc IS NULL
                         OR CAST(UpdatedAtUtc AS CHAR) = '0000-00-00 00:00:00';",
                    new { ColumnaNueva = columnaNueva },
                    cancellationToken: cancellationToken));
                return;
            }

            if (!IsSqliteConnection(connection))
            {
                return;
            }

            // On SQLite the column is nullable TEXT, so existing rows start as NULL and the WHERE
            // UpdatedAtUtc IS NULL backfill reaches them. datetime('now') gives UTC time.
            await EnsureSqliteColumnsIfMissingAsync(
                connection,
                "Productos",
                cancellationToken,
                new[] { ("UpdatedAtUtc", "TEXT NULL") });

            await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE Productos SET UpdatedAtUtc = COALESCE(FechaRegistro, datetime('now')) WHERE UpdatedAtUtc IS NULL;",
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Both overloads detect MySQL from the connection type, since the callers pass no engine
        /// flag.
        /// </summary>
        private Task<bool> ProductosColumnsExistAsync(DbConnection connection, string column1, string column2, CancellationToken cancellationToken)
            => ColumnsExistForEngineAsync(
                connection,
                connection is MySqlConnection,
                "Productos",
                cancellationToken,
                column1,
                column2);

        private Task<bool> ProductosColumnsExistAsync(DbConnection connection, string column1, string column2, string column3, CancellationToken cancellationToken)
            => ColumnsExistForEngineAsync(
                connection,
                connection is MySqlConnection,
                "Productos",
                cancellationToken,
                column1,
                column2,
                column3);

        /// <summary>
        /// If the flag says MySQL but the connection is not a MySqlConnection, the lookup falls
        /// through to the SQLite check.
        /// </summary>
        private async Task<bool> TableExistsForEngineAsync(
            DbConnection connection,
            bool isMySql,
            string tableName,
            CancellationToken cancellationToken)
        {
            if (isMySql && connection is MySqlConnection mySql)
            {
                return await MySqlTableExistsAsync(mySql, tableName, cancellationToken);
            }

            return await SqliteTableExistsAsync(connection, tableName, cancellationToken);
        }

        private async Task<bool> ColumnExistsForEngineAsync(
            DbConnection connection,
            bool isMySql,
            string tableName,
            string columnName,
            CancellationToken cancellationToken)
        {
            if (isMySql && connection is MySqlConnection mySql)
            {
                return await MySqlColumnExistsAsync(mySql, tableName, columnName, cancellationToken);
            }

            return await ColumnsExistForEngineAsync(connection, false, tableName, cancellationToken, columnName);
        }

        /// <summary>
        /// Returns true only when the table exists and every named column is present. On MySQL the
        /// checks are sent as (table, column) pairs in one call to MySqlColumnsExistAsync. On
        /// SQLite a missing table gives false before any column lookup.
        /// </summary>
        private async Task<bool> ColumnsExistForEngineAsync(
            DbConnection connection,
            bool isMySql,
            string tableName,
            CancellationToken cancellationToken,
            params string[] columnNames)
        {
            if (isMySql && connection is MySqlConnection mySql)
            {
                return await MySqlColumnsExistAsync(mySql, cancellationToken, columnNames.Select(column => (tableName, column)).ToArray());
            }

            if (!await SqliteTableExistsAsync(connection, tableName, cancellationToken))
                return false;

            var columns = (await connection.QueryAsync<string>(
                new CommandDefinition(
                    "SELECT name FROM pragma_table_info(@TableName);",
                    new { TableName = tableName },
                    cancellationToken: cancellationToken)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Column names are compared ignoring case. For example, if the columns are {Id,
            // VentaPorPeso} and VentaPorPeso and ToleranciaPeso are requested, the result is
            // false. An empty list of names returns true once the table exists.
            return columnNames.All(columns.Contains);
        }
    }
}
