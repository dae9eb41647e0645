/*
 * Builds the stock-rotation, sales-cost, tax, currency-total and document-numbering results for
 * DatabaseHelper. The rotation helpers share two caller-owned sets: metric names that overflowed
 * decimal and product ids that caused it. Category sums and deltas use those sets to return 0 or
 * null instead of throwing. The report queries each normalize the date range to UTC, drop budget
 * sales (EsPresupuesto), and may add a branch filter. Per-branch numbers come from a
 * CorrelativosSucursal row per table and branch. Before the increment, that row is raised to the
 * table's current maximum, and the increment uses separate MySQL and SQLite SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Groups products by category, sums four metrics per group and sorts groups by immobilized
        /// sale value, largest first. Units are rounded to 3 decimals and money to 2. If a metric
        /// overflows in a group, that group's value is 0, and the metric and product are recorded
        /// in the shared sets.
        /// </summary>
        private static List<RotacionCategoriaRow> BuildRotacionPorCategoria(
            List<ProductoRotacionRow> items,
            ISet<string> metricasFueraDeRango,
            ISet<int> productoIdsConDesborde)
        {
            // Null, empty and whitespace categories all fall into the single GananciaSinCategoria
            // group, so they are not split into separate blank groups.
            return items
                .GroupBy(i => string.IsNullOrWhiteSpace(i.Categoria) ? GananciaSinCategoria : i.Categoria)
                .Select(g => new RotacionCategoriaRow
                {
                    Categoria = g.Key,
                    Count = g.Count(),
                    Unidades = Math.Round(SumRotacionMetric(g, item => item.Stock, "Categoria.Unidades", metricasFueraDeRango, productoIdsConDesborde), 3),
                    InmovilizadoCosto = Math.Round(SumRotacionMetric(g, item => item.ValorInmovilizadoCosto, "Categoria.InmovilizadoCosto", metricasFueraDeRango, productoIdsConDesborde), 2),
                    InmovilizadoVenta = Math.Round(SumRotacionMetric(g, item => item.ValorInmovilizadoVenta, "Categoria.InmovilizadoVenta", metricasFueraDeRango, productoIdsConDesborde), 2),
                    Margen = Math.Round(SumRotacionMetric(g, item => item.MargenInmovilizado, "Categoria.Margen", metricasFueraDeRango, productoIdsConDesborde), 2)
                })
                .OrderByDescending(c => c.InmovilizadoVenta)
                .ToList();
        }

        /// <summary>
        /// Flags products whose stock exceeds one million units as uncontrolled and zeroes their
        /// immobilized cost, sale and margin. Those products then add 0 to any sum over these
        /// fields. A null item is ignored.
        /// </summary>
        private static void MarcarStockSinControl(ProductoRotacionRow item)
        {
            // The test is strict: a stock of exactly 1,000,000 is not flagged.
            if (item == null || item.Stock <= 1000000m)
                return;

            item.StockSinControl = true;
            item.ValorInmovilizadoCosto = 0;
            item.ValorInmovilizadoVenta = 0;
            item.MargenInmovilizado = 0;
            item.Sugerencia = "Stock sin control";
            item.Segmento = "revisar";
        }

        /// <summary>
        /// Adds the selected value of every item. The sets are shared across calls, so one product
        /// can be recorded under several metric names.
        /// </summary>
        private static decimal SumRotacionMetric(
            IEnumerable<ProductoRotacionRow> items,
            Func<ProductoRotacionRow, decimal> selector,
            string metric,
            ISet<string> metricasFueraDeRango,
            ISet<int> productoIdsConDesborde)
        {
            decimal total = 0m;
            foreach (var item in items)
            {
                try
                {
                    // Decimal addition always throws OverflowException when the result is out of
                    // range. An exception thrown inside the selector is caught the same way.
                    total += selector(item);
                }
                catch (OverflowException)
                {
                    metricasFueraDeRango.Add(metric);
                    productoIdsConDesborde.Add(item.Id);
                    // Stops at the first overflow: the whole metric becomes 0 and only the product
                    // that triggered it is recorded. Later items are not checked.
                    return 0m;
                }
            }
            return total;
        }

        /// <summary>
        /// Returns no trend (null) when either side of the comparison already overflowed while
        /// summing. A partial sum of 0 would otherwise produce a false percentage.
        /// </summary>
        private static decimal? ComputeRotacionDeltaPercent(decimal actual, decimal previo, string currentMetric, string previousMetric, ISet<string> metricasFueraDeRango)
        {
            if (metricasFueraDeRango.Contains(currentMetric) || metricasFueraDeRango.Contains(previousMetric))
                return null;

            try
            {
                return ComputeDeltaPercent(actual, previo);
            }
            catch (OverflowException)
            {
                // The key gets a "Tendencia." prefix, so it marks the failed trend without
                // matching the plain metric name tested above.
                metricasFueraDeRango.Add($"Tendencia.{currentMetric}");
                return null;
            }
        }

        /// <summary>
        /// Relative change of actual over previo, scaled by MaxProductosBajoCostoInforme and
        /// rounded to one decimal.
        /// </summary>
        private static decimal? ComputeDeltaPercent(decimal actual, decimal previo)
        {
            // No base to compare against: 0 to 0 counts as no change, while growth from 0 is
            // undefined and returns null.
            if (previo == 0m)
                return actual == 0m ? 0m : null;

            // With actual 120 and previo 100, the ratio is (120 − 100) / 100 = 0.2 before scaling.
            // If actual drops to 80, the ratio is −0.2.
            return Math.Round(((actual - previo) / previo) * MaxProductosBajoCostoInforme, 1);
        }

        /// <summary>
        /// Builds the period of equal length that ends just before desde, for trend comparison. An
        /// inverted range returns (null, null).
        /// </summary>
        private static (DateTime? desde, DateTime? hasta) ComputePreviousRange(DateTime desde, DateTime hasta)
        {
            if (hasta.Date < desde.Date)
                return (null, null);

            var days = (hasta.Date - desde.Date).Days + 1;
            // Prevents AddDays from going below DateTime.MinValue, which would throw. Ranges that
            // start too close to it get no previous period.
            if ((desde.Date - DateTime.MinValue).Days < days)
                return (null, null);

            // If desde is the 10th and hasta the 16th, days is 7. The previous range then runs
            // from the 3rd at midnight to the last tick of the 9th, so it is inclusive and touches
            // without overlapping.
            var prevHasta = desde.Date.AddTicks(-1);
            var prevDesde = desde.Date.AddDays(-days);
            return (prevDesde, prevHasta);
        }
        /// <summary>
        /// Cost of goods sold: quantity times the unit cost stored at sale time, summed over
        /// non-budget sales in the range. It can be limited to one seller and, when enabled, to the
        /// operational branch.
        /// </summary>
        public async Task<decimal> GetCostoMercaderiaVendidaAsync(
            DateTime fechaDesde, DateTime fechaHasta,
            int? vendedorId = null, CancellationToken cancellationToken = default)
        {
            var sucursalFilter = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalFilter = $" AND {BuildOperationalSucursalScopeClause("v", "SucursalId")}";
            }

            // BETWEEN is inclusive at both ends, and a null EsPresupuesto counts as a real sale.
            // The {sucursalFilter} marker is replaced with text, not bound as a parameter.
            const string sqlTemplate = @"
            SELECT SUM(
                    vi.Cantidad * vi.CostoUnitarioAlVender      -- siempre ARS
                )
            FROM   VentaItems vi
            JOIN   Ventas v ON v.Id = vi.VentaId
            WHERE  v.FechaHora BETWEEN @Desde AND @Hasta
                   AND (@VendedorId IS NULL OR v.VendedorId = @VendedorId)
                   AND COALESCE(v.EsPresupuesto, 0) = 0
                   {sucursalFilter}";
            var sql = sqlTemplate.Replace("{sucursalFilter}", sucursalFilter);
            // Both bounds pass through NormalizeFechaHoraRangeUtc, so they are compared against
            // FechaHora in the form that helper produces.
            var (desde, hasta) = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            var parameters = new DynamicParameters();
            parameters.Add("Desde", desde);
            parameters.Add("Hasta", hasta);
            // Giving the null VendedorId an explicit Int32 type lets "@VendedorId IS NULL" turn
            // off the seller filter.
            parameters.Add("VendedorId", vendedorId, dbType: DbType.Int32);
            AddOperationalSucursalScopeParameter(parameters);
            var result = await ExecuteScalarAsync<decimal?>(sql, parameters, cancellationToken, nameof(GetCostoMercaderiaVendidaAsync));
            // SUM over no rows yields NULL, which is reported as 0.
            return result ?? 0m;
        }

        /// <summary>
        /// Splits the VAT of the range into non-fiscal (first value) and fiscal (second value)
        /// totals, taken from the VentasNormalizadas rows.
        /// </summary>
        public async Task<ReporteCajaImpuestos> GetImpuestosDesglosadosAsync(
            DateTime fechaDesde, DateTime fechaHasta,
            int? vendedorId = null, CancellationToken cancellationToken = default)
        {
            // The CASE picks the first source that applies per sale. Fiscal sales count 0 when the
            // issuer generates no tax credit, and otherwise prefer TotalIvaAfipArs. All sales then
            // fall back to TotalIvaVentaArs, then TotalIvaAfipArs, then TotalIvaArs ×
            // FactorAjuste, then 0. Rows whose EsFiscal is neither 0 nor 1 land in neither total.
            const string sqlTemplate = @"
                SELECT
                      COALESCE(SUM(CASE WHEN EsFiscal = 0 THEN IvaCalculado ELSE 0 END), 0) AS TotalImpuestosNoFiscales,
                    COALESCE(SUM(CASE WHEN EsFiscal = 1 THEN IvaCalculado ELSE 0 END), 0) AS TotalImpuestosFiscales
                FROM   (
                    SELECT
                        CASE
                            WHEN EsFiscal = 1 AND EmisorGeneraCreditoFiscal = 0 THEN 0
                            WHEN EsFiscal = 1 AND TotalIvaAfipArs IS NOT NULL THEN TotalIvaAfipArs
                            WHEN TotalIvaVentaArs IS NOT NULL THEN TotalIvaVentaArs
                            WHEN TotalIvaAfipArs IS NOT NULL THEN TotalIvaAfipArs
                            WHEN TotalIvaArs IS NOT NULL THEN TotalIvaArs * FactorAjuste
                            ELSE 0
                        END AS IvaCalculado,
                        EsFiscal
                    FROM   VentasNormalizadas
                ) datos;";

            // Passes the seller condition to BuildVentasNormalizadasCte, which produces the
            // VentasNormalizadas source the query reads from.
            var sql = BuildVentasNormalizadasCte(
                sqlTemplate,
                "@VendedorId IS NULL OR VendedorId = @VendedorId");

            var (desde, hasta) = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            // EmisorGeneraCreditoFiscal is sent as 1/0 to match the "= 0" test in the CASE. It is
            // derived from the fallback issuer VAT condition.
            var p = new
            {
                Desde = desde,
                Hasta = hasta,
                VendedorId = vendedorId,
                EmisorGeneraCreditoFiscal = EmisorGeneraCreditoFiscal(GetCondicionIvaEmisorFallback()) ? 1 : 0
            };

            var row = (await QueryReadAsync<(decimal?, decimal?)>(
                sql,
                p,
                cancellationToken,
                nameof(GetImpuestosDesglosadosAsync)))
                .FirstOrDefault();
            // With no row, the default tuple holds nulls, which become 0.
            return new ReporteCajaImpuestos(row.Item1 ?? 0m, row.Item2 ?? 0m);
        }
        /// <summary>
        /// Devuelve los totales del rango agrupados por moneda.
        /// </summary>
        public async Task<List<MonedaTotal>> GetTotalesPorMonedaAsync(
            DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, CancellationToken cancellationToken = default)
        {
            // ⬇️  Usamos MonedaID y TotalFinal ✔
            var sucursalFilter = string.Empty;
            // The branch clause is built against the Ventas table name, since the query has no
            // alias.
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalFilter = $" AND {BuildOperationalSucursalScopeClause("Ventas", "SucursalId")}";
            }

            // One row per MonedaId, holding the sum of TotalFinal. Amounts in different currencies
            // are never added together.
            const string sqlTemplate = @"
                SELECT
                    MonedaId AS Moneda,
                    SUM(TotalFinal) AS Total
                FROM   Ventas
                WHERE  FechaHora BETWEEN @Desde AND @Hasta
                       AND (@VendedorId IS NULL OR VendedorId = @VendedorId)
                       AND COALESCE(EsPresupuesto, 0) = 0
                       {sucursalFilter}
                GROUP  BY MonedaId";
            var sql = sqlTemplate.Replace("{sucursalFilter}", sucursalFilter);
            var (desde, hasta) = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            var parameters = new DynamicParameters();
            parameters.Add("Desde", desde);
            parameters.Add("Hasta", hasta);
            parameters.Add("VendedorId", vendedorId, dbType: DbType.Int32);
            AddOperationalSucursalScopeParameter(parameters);
            return await QueryReadAsync<MonedaTotal>(sql, parameters, cancellationToken, nameof(GetTotalesPorMonedaAsync));
        }
        /// <summary>
        /// Returns the NumeroInterno of the most recently inserted sale that has one, optionally
        /// within the operational branch. Whatever ExecuteScalarAsync gives for no match is passed
        /// through unchanged.
        /// </summary>
        public async Task<string> GetUltimoNumeroInternoAsync(CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            var sucursalFilter = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                // Sales with a null SucursalId count as branch 1. The parameter is added only
                // here, because the SQL references it only in this case.
                sucursalFilter = " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters);
            }

            // "Latest" means highest Id, not the highest number. A number inserted out of order is
            // still the one returned.
            var sql = @"SELECT NumeroInterno
                             FROM   Ventas
                             WHERE  NumeroInterno IS NOT NULL AND NumeroInterno <> ''" + sucursalFilter + @"
                             ORDER BY Id DESC
                             LIMIT 1";
            var ultimo = await ExecuteScalarAsync<string>(sql, parameters, cancellationToken, nameof(GetUltimoNumeroInternoAsync));
            return ultimo;
        }
        /// <summary>
        /// Public entry for the next internal sale number: it prepares the schema for writes, then
        /// calls the connection-level overload with no transaction.
        /// </summary>
        public async Task<string> GetNextNumeroInternoAsync(
            CancellationToken cancellationToken = default, int? sucursalId = null)
        {
            // The engine name is compared case-insensitively. Any value other than MySql takes the
            // SQLite path.
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            await EnsureCompatibilityForWriteAsync(cancellationToken);
            return await ExecuteWithRetryAsync(
                conn => GetNextNumeroInternoAsync(conn, isMySql, cancellationToken, null, sucursalId),
                cancellationToken,
                nameof(GetNextNumeroInternoAsync));
        }

        /// <summary>
        /// Returns the branch's Codigo trimmed, or null when the branch is missing or its code is
        /// blank.
        /// </summary>
        private async Task<string> GetSucursalCodigoAsync(
            DbConnection conn, int sucursalId, DbTransaction? tx,
            CancellationToken ct)
        {
            var c = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT Codigo FROM Sucursales WHERE Id = @Id LIMIT 1;",
                new { Id = sucursalId }, tx,
                cancellationToken: ct));
            return string.IsNullOrWhiteSpace(c) ? null : c.Trim();
        }

        /// <summary>
        /// Reserves and returns the next per-branch number for a table. For the same table and
        /// branch, each call raises the stored counter by one.
        /// </summary>
        private async Task<long> GetNextNumeroSucursalAsync(
            DbConnection conn, bool isMySql, string tabla,
            int sucursalId, DbTransaction? tx,
            CancellationToken ct)
        {
            // Trimming comes before the check, so a name made only of spaces is rejected as empty.
            tabla = tabla.Trim();
            if (string.IsNullOrWhiteSpace(tabla))
            {
                throw new ArgumentException("La tabla del correlativo no puede estar vacía.", nameof(tabla));
            }

            // El contador de documentos no se sincroniza con el máximo de una tabla.
            if (!string.Equals(tabla, "DocumentosNumeroInterno", StringComparison.OrdinalIgnoreCase))
            {
                // Raises the counter to the table's current NumeroSucursal maximum so it never
                // issues a number already stored. For example, with the counter at 41 and the
                // table max at 45, this call returns 46.
                await SyncBranchSequenceFromCurrentMaxAsync(conn, isMySql, tabla, sucursalId, tx, ct);
            }

            if (isMySql)
            {
                // Creates the counter at 0 if missing. On an existing row the update assigns the
                // column to itself, so the value is kept.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
                      VALUES (@Tabla, @SucursalId, 0)
                      ON DUPLICATE KEY UPDATE UltimoNumero = UltimoNumero;",
                    new { Tabla = tabla, SucursalId = sucursalId }, tx,
                    cancellationToken: ct));
                // LAST_INSERT_ID(expr) stores the new value for this connection. The SELECT below
                // then reads exactly the number this update produced.
                await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE CorrelativosSucursal
                      SET UltimoNumero = LAST_INSERT_ID(UltimoNumero + 1)
                      WHERE Tabla = @Tabla AND SucursalId = @SucursalId;",
                    new { Tabla = tabla, SucursalId = sucursalId }, tx,
                    cancellationToken: ct));
                return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT LAST_INSERT_ID();", null, tx, cancellationToken: ct));
            }

            // SQLite path: INSERT OR IGNORE creates the row at 0 only when missing, so a first
            // call returns 1. The update and read use the same connection and transaction.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT OR IGNORE INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
                  VALUES (@Tabla, @SucursalId, 0);",
                new { Tabla = tabla, SucursalId = sucursalId }, tx,
                cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE CorrelativosSucursal
                  SET UltimoNumero = UltimoNumero + 1
                  WHERE Tabla = @Tabla AND SucursalId = @SucursalId;",
                new { Tabla = tabla, SucursalId = sucursalId }, tx,
                cancellationToken: ct));
            return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                @"SELECT UltimoNumero FROM CorrelativosSucursal WHERE Tabla = @Tabla AND SucursalId = @SucursalId;",
                new { Tabla = tabla, SucursalId = sucursalId }, tx,
                cancellationToken: ct));
        }

        /// <summary>
        /// These wrappers name the MySQL unique index whose violation each caller treats as a
        /// duplicate.
        /// </summary>
        private static bool IsProductoNumeroSucursalDuplicate(MySqlException ex)
        {
            return IsUniqueIndexDuplicate(ex, "uq_Productos_Sucursal_NumeroSucursal");
        }

        private static bool IsProveedorNumeroSucursalDuplicate(MySqlException ex)
        {
            return IsUniqueIndexDuplicate(ex, "uq_Proveedores_Sucursal_NumeroSucursal");
        }

        private static bool IsClienteNumeroSucursalDuplicate(MySqlException ex)
        {
            return IsUniqueIndexDuplicate(ex, "uq_Clientes_Sucursal_NumeroSucursal");
        }

        private static bool IsProveedorNombreDuplicate(MySqlException ex)
        {
            return IsUniqueIndexDuplicate(ex, "uq_Proveedores_Sucursal_Nombre");
        }

        /// <summary>
        /// True only for a duplicate-key error whose message names the index. Only this exception
        /// is checked, not its inner exceptions.
        /// </summary>
        private static bool IsUniqueIndexDuplicate(MySqlException ex, string indexName)
        {
            if (ex.Number != (int)MySqlErrorCode.DuplicateKeyEntry)
            {
                return false;
            }

            return (ex.Message ?? string.Empty).Contains(indexName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recognizes a duplicate internal sale number from MySqlConnector, System.Data.SQLite or
        /// Microsoft.Data.Sqlite, anywhere in the exception chain.
        /// </summary>
        internal static bool IsVentaNumeroInternoDuplicateException(Exception ex)
        {
            // Recorre la cadena de InnerException buscando la violación de unicidad.
            for (var current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message ?? string.Empty;

                if (current is MySqlException mySqlEx)
                {
                    if (mySqlEx.Number == (int)MySqlErrorCode.DuplicateKeyEntry)
                    {
                        // Besides the two named indexes, any duplicate-key message that mentions
                        // both Ventas and NumeroInterno also matches.
                        if (message.Contains("uq_Ventas_Sucursal_NumeroInterno", StringComparison.OrdinalIgnoreCase)
                            || message.Contains("uq_Ventas_NumeroInterno", StringComparison.OrdinalIgnoreCase)
                            || (message.Contains("Ventas", StringComparison.OrdinalIgnoreCase)
                                && message.Contains("NumeroInterno", StringComparison.OrdinalIgnoreCase)))
                        {
                            return true;
                        }
                    }
                }

                if (current is SQLiteException sqliteEx)
                {
                    // Both the extended unique code and the generic constraint code are accepted.
                    // Only the message mention of NumeroInterno separates this violation from
                    // other constraints.
                    if (sqliteEx.ResultCode == SQLiteErrorCode.Constraint_Unique
                        || sqliteEx.ResultCode == SQLiteErrorCode.Constraint)
                    {
                        if (message.Contains("NumeroInterno", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }

                // SqliteErrorCode is the primary result code, so a unique violation shows as 19
                // (SQLITE_CONSTRAINT).
                if (current is SqliteException sqliteProviderEx
                    && sqliteProviderEx.SqliteErrorCode == 19
                    && message.Contains("NumeroInterno", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same chain walk as above, but for a repeated OfflineSyncId on Ventas. For MySQL it
        /// matches the named index or a message mentioning both Ventas and OfflineSyncId.
        /// </summary>
        internal static bool IsVentaOfflineSyncDuplicateException(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message ?? string.Empty;

                if (current is MySqlException mySqlEx
                    && mySqlEx.Number == (int)MySqlErrorCode.DuplicateKeyEntry
                    && (message.Contains("uq_Ventas_OfflineSyncId", StringComparison.OrdinalIgnoreCase)
                        || (message.Contains("Ventas", StringComparison.OrdinalIgnoreCase)
                            && message.Contains("OfflineSyncId", StringComparison.OrdinalIgnoreCase))))
                {
                    return true;
                }

                if (current is SQLiteException sqliteEx
                    && (sqliteEx.ResultCode == SQLiteErrorCode.Constraint_Unique
                        || sqliteEx.ResultCode == SQLiteErrorCode.Constraint)
                    && message.Contains("OfflineSyncId", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (current is SqliteException sqliteProviderEx
                    && sqliteProviderEx.SqliteErrorCode == 19
                    && message.Contains("OfflineSyncId", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Also matches "Productos.NumeroSucursal", the table.column form SQLite uses in
        /// unique-constraint messages.
        /// </summary>
        private static bool IsProductoNumeroSucursalDuplicateSqlite(Exception ex)
        {
            return IsSqliteUniqueConstraint(ex, "uq_Productos_Sucursal_NumeroSucursal")
                || IsSqliteUniqueConstraint(ex, "Productos.NumeroSucursal");
        }

        private static bool IsProveedorNumeroSucursalDuplicateSqlite(Exception ex)
        {
            return IsSqliteUniqueConstraint(ex, "uq_Proveedores_Sucursal_NumeroSucursal");
        }

        private static bool IsProveedorNombreDuplicateSqlite(Exception ex)
        {
            return IsSqliteUniqueConstraint(ex, "uq_Proveedores_Sucursal_Nombre");
        }

        /// <summary>
        /// Walks the exception chain for either SQLite provider's constraint error whose message
        /// contains indexName.
        /// </summary>
        private static bool IsSqliteUniqueConstraint(Exception ex, string indexName)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message ?? string.Empty;

                // Detecta SQLITE_CONSTRAINT_UNIQUE (2067) o SQLITE_CONSTRAINT (19)
                // con el nombre del índice en el mensaje.
                if (current is SQLiteException sqliteEx
                    && (sqliteEx.ResultCode == SQLiteErrorCode.Constraint_Unique
                        || sqliteEx.ResultCode == SQLiteErrorCode.Constraint)
                    && message.Contains(indexName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (current is SqliteException sqliteProviderEx
                    && sqliteProviderEx.SqliteErrorCode == 19
                    && message.Contains(indexName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Upserts the counter to the greater of its stored value and the table's current maximum,
        /// so it can rise but never fall. With 50 stored and a max of 45, it stays 50.
        /// </summary>
        private async Task SyncBranchSequenceFromCurrentMaxAsync(
            DbConnection conn, bool isMySql, string tabla,
            int sucursalId, DbTransaction? tx,
            CancellationToken ct)
        {
            // The table name is interpolated into the SQL below, so only plain identifiers are
            // allowed. A null name is rejected here too.
            if (!Regex.IsMatch(tabla ?? string.Empty, @"^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                throw new ArgumentException("Nombre de tabla inválido.", nameof(tabla));
            }

            // Rows with a null SucursalId count as branch 1. An empty table gives 0, so a new
            // counter starts at 0.
            var maxActual = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                $@"SELECT COALESCE(MAX(NumeroSucursal), 0)
                   FROM {tabla}
                   WHERE COALESCE(SucursalId, 1) = @SucursalId;",
                new { SucursalId = sucursalId }, tx,
                cancellationToken: ct));

            // The MySQL form relies on a unique key over (Tabla, SucursalId) so the insert turns
            // into the GREATEST update.
            const string mysqlSql =
                @"INSERT INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
                    VALUES (@Tabla, @SucursalId, @UltimoNumero)
                    ON DUPLICATE KEY UPDATE UltimoNumero = GREATEST(UltimoNumero, VALUES(UltimoNumero));";

            // The SQLite form requires a unique constraint on (Tabla, SucursalId) for ON CONFLICT.
            // It keeps the larger value with a CASE.
            const string sqliteSql =
                @"INSERT INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
                    VALUES (@Tabla, @SucursalId, @UltimoNumero)
                    ON CONFLICT(Tabla, SucursalId) DO UPDATE SET UltimoNumero = CASE
                        WHEN excluded.UltimoNumero > CorrelativosSucursal.UltimoNumero THEN excluded.UltimoNumero
                        ELSE CorrelativosSucursal.UltimoNumero END;";

            await conn.ExecuteAsync(new CommandDefinition(
                isMySql ? mysqlSql : sqliteSql,
                new { Tabla = tabla, SucursalId = sucursalId, UltimoNumero = maxActual.GetValueOrDefault() },
                tx, cancellationToken: ct));
        }

        /// <summary>
        /// Converts an internal number into a sortable sequence: "serie-numero" becomes serie ×
        /// 100000 + numero, a plain number stays as is, and anything else becomes 0.
        /// </summary>
        private static long ParseNumeroInternoSequence(string numeroInterno)
        {
            if (string.IsNullOrWhiteSpace(numeroInterno))
            {
                return 0;
            }

            var text = numeroInterno.Trim();
            var dash = text.IndexOf('-');
            // A dash at position 0 is not treated as a separator, so such text falls through and
            // parses as 0.
            if (dash > 0)
            {
                var serie = text.Substring(0, dash).Trim();
                var num = text.Substring(dash + 1).Trim();
                if (long.TryParse(serie, NumberStyles.None, CultureInfo.InvariantCulture, out var s) &&
                    long.TryParse(num, NumberStyles.None, CultureInfo.InvariantCulture, out var n) &&
                    s >= 0 && n >= 0)
                {
                    // "0003-00125" gives 3 × 100000 + 125 = 300125. NumberStyles.None admits
                    // digits only, with no sign or inner spaces.
                    return s * 100000L + n;
                }
            }

            // Also reached when the series form fails to parse. For example, "A1-5" contains a
            // dash, so it fails here too and returns 0.
            if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var seq))
            {
                return 0;
            }
            return seq > 0 ? seq : 0;
        }
    }
}
