/*
 * Builds the stock valuation report and handles price lists and product deletion on the shared
 * DatabaseHelper. GetStockReportSummaryAsync builds one branch-scoped WHERE clause that skips
 * parent products. On non-SQLite engines it runs six aggregate queries. On SQLite it passes the
 * clause to an in-memory path that reads each product row, converts its cells to decimal, and
 * builds totals, category and brand groups, below-cost items and a list of excluded values. Small
 * helpers parse, multiply and describe values without letting OverflowException escape. Price
 * lists are read with defaults seeded when the table is empty and saved as per-row upserts. A
 * product is deleted inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Returns product count, units, cost and sale valuations, category and brand groups, and
        /// below-cost products within the current branch scope. limiteBajoCosto caps only the
        /// listed below-cost products, while ProductosBajoCostoTotal counts all of them. Null means
        /// no cap, and any value below 1 becomes 1: a limit of 0 still lists one product.
        /// </summary>
        public async System.Threading.Tasks.Task<StockReportSummary> GetStockReportSummaryAsync(
            System.Threading.CancellationToken cancellationToken = default,
            int? limiteBajoCosto = 100)
        {
            // Every query below embeds the same baseWhere, so they all share this one parameter
            // bag.
            var scopeParams = new DynamicParameters();
            // "WHERE 1=1" lets each later condition be appended with " AND " without checking
            // whether it is the first.
            var baseWhere = "WHERE 1=1";
            // A blank clause means no branch restriction, and then no parameter is added either.
            var scopeClause = BuildSucursalScopeClause("Productos", "SucursalId");
            if (!string.IsNullOrWhiteSpace(scopeClause))
            {
                AddSucursalScopeParameter(scopeParams, "SucursalId");
                baseWhere += " AND " + scopeClause;
            }
            // Los productos padre (con variantes) no se reportan: sus variantes ya los representan.
            baseWhere += " AND Id NOT IN (SELECT DISTINCT PadreID FROM Productos WHERE PadreID IS NOT NULL AND PadreID > 0)";
            // The engine name is compared case-insensitively, and any engine other than SQLite
            // takes the SQL aggregation path below.
            var isSqlite = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
            // On SQLite the expressions are cast to REAL, so numeric cells reach C# as floating
            // values that TryReadStockReportValue converts. Elsewhere the columns are used as
            // stored. Missing prices count as 0 through COALESCE, but a null quantity stays null
            // and drops out of SUM.
            var qty = isSqlite ? "CAST(Cantidad AS REAL)" : "Cantidad";
            var cost = isSqlite ? "CAST(COALESCE(PrecioUnitario, 0) AS REAL)" : "COALESCE(PrecioUnitario, 0)";
            var saleValue = isSqlite ? "CAST(COALESCE(PrecioVenta, 0) AS REAL)" : "COALESCE(PrecioVenta, 0)";
            // SQLite returns early with a summary computed in memory. Only that path fills
            // ValoresExcluidos and MetricasParciales.
            if (isSqlite)
            {
                return await GetStockReportSummarySqliteAsync(
                    baseWhere,
                    qty,
                    cost,
                    saleValue,
                    scopeParams,
                    limiteBajoCosto,
                    cancellationToken);
            }
            // Both group queries share this select list. COALESCE turns the SUM of a group with no
            // usable values into 0.
            var groupValues = $@"COALESCE(SUM({qty}), 0) AS Unidades,
                       COALESCE(SUM({qty} * {cost}), 0) AS ValorCosto,
                       COALESCE(SUM({qty} * {saleValue}), 0) AS ValorVenta";
            var totalSql = $@"SELECT COUNT(*) AS TotalProductos,
                       COALESCE(SUM({qty}), 0) AS UnidadesTotales,
                       COALESCE(SUM({qty} * {cost}), 0) AS ValorizacionCosto,
                       COALESCE(SUM({qty} * {saleValue}), 0) AS ValorizacionVenta
                FROM Productos {baseWhere}";
            // Blank or whitespace-only categories fold into one "Sin categoría" group. GROUP BY 1
            // groups by that computed first column, so NULL and '' land together.
            var porCategoriaSql = $@"SELECT CASE WHEN COALESCE(TRIM(Categoria), '') = '' THEN 'Sin categoría' ELSE Categoria END AS Nombre,
                       COUNT(*) AS Productos,
                       {groupValues}
                FROM Productos {baseWhere}
                GROUP BY 1
                ORDER BY ValorVenta DESC";
            // Same grouping as the category query, with blank brands collected under "Sin marca".
            var porMarcaSql = $@"SELECT CASE WHEN COALESCE(TRIM(Marca), '') = '' THEN 'Sin marca' ELSE Marca END AS Nombre,
                       COUNT(*) AS Productos,
                       {groupValues}
                FROM Productos {baseWhere}
                GROUP BY 1
                ORDER BY ValorVenta DESC";
            // Below cost means both prices are positive and the sale price is under cost: cost 50
            // with sale 40 qualifies. A sale price of 0 is counted by sinPrecioSql instead.
            var lowCostBaseSql = $@"FROM Productos {baseWhere}
                  AND {cost} > 0
                  AND {saleValue} > 0
                  AND {saleValue} < {cost}";
            // Diferencia is negative for every row here, so ascending order puts the biggest loss
            // first. 10 units at cost 50 sold at 40 give -100, which comes ahead of 2 units losing
            // 30 each (-60).
            var bajoCostoSql = $@"SELECT Id, Articulo, Marca, Categoria,
                       {qty} AS Cantidad,
                       {cost} AS PrecioUnitario,
                       {saleValue} AS PrecioVenta,
                       ({qty} * ({saleValue} - {cost})) AS Diferencia
                {lowCostBaseSql}
                ORDER BY Diferencia{(limiteBajoCosto.HasValue ? $" LIMIT {Math.Max(1, limiteBajoCosto.Value)}" : string.Empty)}";
            // Reuses the same FROM and WHERE without ORDER BY or LIMIT, so the count covers every
            // below-cost product, not just the listed ones.
            var bajoCostoTotalSql = "SELECT COUNT(*) " + lowCostBaseSql;
            // Counts products that have stock and a positive cost but no positive sale price. A
            // null sale price is included because COALESCE turns it into 0.
            var sinPrecioSql = $@"SELECT COUNT(*)
                FROM Productos {baseWhere}
                  AND {qty} > 0
                  AND {cost} > 0
                  AND {saleValue} <= 0";
            // If no row comes back, a new summary is used so the list properties below can still
            // be assigned.
            var summary = (await QueryReadAsync<StockReportSummary>(
                totalSql,
                scopeParams,
                cancellationToken,
                operationName: nameof(GetStockReportSummaryAsync))).FirstOrDefault() ?? new StockReportSummary();
            summary.PorCategoria = await QueryReadAsync<StockReportGroup>(
                porCategoriaSql,
                scopeParams,
                cancellationToken,
                operationName: nameof(GetStockReportSummaryAsync));
            summary.PorMarca = await QueryReadAsync<StockReportGroup>(
                porMarcaSql,
                scopeParams,
                cancellationToken,
                operationName: nameof(GetStockReportSummaryAsync));
            summary.ProductosBajoCosto = await QueryReadAsync<StockReportCostIssue>(
                bajoCostoSql,
                scopeParams,
                cancellationToken,
                operationName: nameof(GetStockReportSummaryAsync));
            // FirstOrDefault yields 0 when the count query returns no row.
            summary.ProductosBajoCostoTotal = (await QueryReadAsync<int>(
                bajoCostoTotalSql,
                scopeParams,
                cancellationToken,
                operationName: nameof(GetStockReportSummaryAsync))).FirstOrDefault();
            // Same shape as the below-cost total: a single scalar count, with 0 as the fallback.
            summary.ProductosSinPrecio = (await QueryReadAsync<int>(
                sinPrecioSql,
                scopeParams,
                cancellationToken,
                operationName: nameof(GetStockReportSummaryAsync))).FirstOrDefault();
            // Only checks that the margin arithmetic on these totals cannot overflow. The margins
            // themselves are not stored.
            summary.MargenesCalculables = TryCalcularMargenesStock(summary.ValorizacionVenta, summary.ValorizacionCosto);
            return summary;
        }

        /// <summary>
        /// In-memory SQLite variant. It takes the prepared WHERE clause and cast expressions, reads
        /// every matching product ordered by Id, and builds the same summary shape. Along the way
        /// it tracks which metrics became partial and which values had to be excluded.
        /// </summary>
        private async System.Threading.Tasks.Task<StockReportSummary> GetStockReportSummarySqliteAsync(
            string whereClause,
            string cantidadExpr,
            string costoExpr,
            string ventaExpr,
            DynamicParameters parameters,
            int? limiteBajoCosto,
            System.Threading.CancellationToken cancellationToken)
        {
            // Pulls raw per-product rows instead of aggregating in SQL, so each cell can be
            // validated on its own before it is summed.
            var rows = await QueryReadAsync<StockReportRawRow>(
                $@"SELECT Id, Articulo, Marca, Categoria,
                          {cantidadExpr} AS Cantidad,
                          {costoExpr} AS PrecioUnitario,
                          {ventaExpr} AS PrecioVenta
                    FROM Productos {whereClause}
                    ORDER BY Id",
                parameters,
                cancellationToken,
                operationName: nameof(GetStockReportSummarySqliteAsync));

            // totales holds the report-wide sums. The two dictionaries hold one accumulator per
            // group name, created the first time a name appears via ObtenerAcumuladoStock.
            var totales = new StockReportAccumulator();
            // Ordinal keys keep names that differ only in case or accents as separate groups.
            var porCategoria = new Dictionary<string, StockReportAccumulator>(StringComparer.Ordinal);
            var porMarca = new Dictionary<string, StockReportAccumulator>(StringComparer.Ordinal);
            var valoresExcluidos = new List<StockReportExcludedValue>();
            var bajoCosto = new List<StockReportCostIssue>();
            // Counts rows with stock, a positive cost and a sale price of zero or less. It only
            // increases when all three values were readable.
            var sinPrecio = 0;

            foreach (var row in rows)
            {
                // Every row counts as a product, even if all its numeric values are later
                // excluded.
                totales.Productos++;
                // Blank names go to the GananciaSinCategoria and "Sin marca" buckets. The brand
                // label matches the one used in the SQL path.
                var categoria = string.IsNullOrWhiteSpace(row.Categoria) ? GananciaSinCategoria : row.Categoria;
                var marca = string.IsNullOrWhiteSpace(row.Marca) ? "Sin marca" : row.Marca;
                var acumuladoCategoria = ObtenerAcumuladoStock(porCategoria, categoria);
                var acumuladoMarca = ObtenerAcumuladoStock(porMarca, marca);
                acumuladoCategoria.Productos++;
                acumuladoMarca.Productos++;

                // Each read returns false only for values that cannot become a decimal. Null cells
                // read as true with a value of 0.
                var hasCantidad = TryReadStockReportValue(row.Cantidad, out var cantidad);
                var hasCosto = TryReadStockReportValue(row.PrecioUnitario, out var costo);
                var hasVenta = TryReadStockReportValue(row.PrecioVenta, out var venta);

                // Without a quantity neither valuation can be computed. So units, cost value and
                // sale value are all marked partial at the total, category and brand levels.
                if (!hasCantidad)
                {
                    valoresExcluidos.Add(StockReportExcludedValueFor(row, "Cantidad", row.Cantidad));
                    totales.MarcarUnidadesParcial();
                    acumuladoCategoria.MarcarUnidadesParcial();
                    acumuladoMarca.MarcarUnidadesParcial();
                    totales.MarcarValorCostoParcial();
                    acumuladoCategoria.MarcarValorCostoParcial();
                    acumuladoMarca.MarcarValorCostoParcial();
                    totales.MarcarValorVentaParcial();
                    acumuladoCategoria.MarcarValorVentaParcial();
                    acumuladoMarca.MarcarValorVentaParcial();
                }
                // A missing cost affects only the cost valuation. Units and the sale valuation of
                // this row can still be summed.
                if (!hasCosto)
                {
                    valoresExcluidos.Add(StockReportExcludedValueFor(row, "Precio unitario", row.PrecioUnitario));
                    totales.MarcarValorCostoParcial();
                    acumuladoCategoria.MarcarValorCostoParcial();
                    acumuladoMarca.MarcarValorCostoParcial();
                }
                if (!hasVenta)
                {
                    valoresExcluidos.Add(StockReportExcludedValueFor(row, "Precio de venta", row.PrecioVenta));
                    totales.MarcarValorVentaParcial();
                    acumuladoCategoria.MarcarValorVentaParcial();
                    acumuladoMarca.MarcarValorVentaParcial();
                }

                // Only an overflow of the report-wide sum is recorded as an excluded value. The
                // group accumulators are added to without checking their result.
                if (hasCantidad)
                {
                    if (!totales.TryAddUnidades(cantidad))
                    {
                        valoresExcluidos.Add(StockReportExcludedSumFor(row, "Unidades", cantidad));
                    }
                    acumuladoCategoria.TryAddUnidades(cantidad);
                    acumuladoMarca.TryAddUnidades(cantidad);
                }
                // If quantity × cost exceeds the decimal range (for example 10^20 units at 10^9
                // each), nothing is added and the cost valuation is marked partial at every level.
                if (hasCantidad && hasCosto)
                {
                    if (TryMultiplyStockReportValues(cantidad, costo, out var valorCosto))
                    {
                        if (!totales.TryAddValorCosto(valorCosto))
                        {
                            valoresExcluidos.Add(StockReportExcludedSumFor(row, "Valorización a costo", valorCosto));
                        }
                        acumuladoCategoria.TryAddValorCosto(valorCosto);
                        acumuladoMarca.TryAddValorCosto(valorCosto);
                    }
                    else
                    {
                        valoresExcluidos.Add(StockReportExcludedValueFor(
                            row,
                            "Cantidad × costo unitario",
                            $"{DescribeStockReportValue(cantidad)} × {DescribeStockReportValue(costo)}"));
                        totales.MarcarValorCostoParcial();
                        acumuladoCategoria.MarcarValorCostoParcial();
                        acumuladoMarca.MarcarValorCostoParcial();
                    }
                }
                // Mirrors the cost branch for the sale valuation, with its own exclusion label and
                // partial flags.
                if (hasCantidad && hasVenta)
                {
                    if (TryMultiplyStockReportValues(cantidad, venta, out var valorVenta))
                    {
                        if (!totales.TryAddValorVenta(valorVenta))
                        {
                            valoresExcluidos.Add(StockReportExcludedSumFor(row, "Valorización a venta", valorVenta));
                        }
                        acumuladoCategoria.TryAddValorVenta(valorVenta);
                        acumuladoMarca.TryAddValorVenta(valorVenta);
                    }
                    else
                    {
                        valoresExcluidos.Add(StockReportExcludedValueFor(
                            row,
                            "Cantidad × precio de venta",
                            $"{DescribeStockReportValue(cantidad)} × {DescribeStockReportValue(venta)}"));
                        totales.MarcarValorVentaParcial();
                        acumuladoCategoria.MarcarValorVentaParcial();
                        acumuladoMarca.MarcarValorVentaParcial();
                    }
                }

                // The below-cost and missing-price checks need all three values. A row with any
                // unreadable value is left out of both results.
                if (hasCantidad && hasCosto && hasVenta)
                {
                    if (costo > 0 && venta > 0 && venta < costo)
                    {
                        // Diferencia = cantidad × (venta − costo), so 10 units at cost 50 and sale
                        // 40 give -100. If the product overflows, the row is recorded as excluded
                        // rather than listed.
                        if (TryMultiplyStockReportValues(cantidad, venta - costo, out var diferencia))
                        {
                            bajoCosto.Add(new StockReportCostIssue
                            {
                                Id = row.Id,
                                Articulo = row.Articulo ?? string.Empty,
                                Marca = row.Marca,
                                Categoria = row.Categoria,
                                Cantidad = cantidad,
                                PrecioUnitario = costo,
                                PrecioVenta = venta,
                                Diferencia = diferencia
                            });
                        }
                        else
                        {
                            valoresExcluidos.Add(StockReportExcludedValueFor(
                                row,
                                "Diferencia de venta bajo costo",
                                $"{DescribeStockReportValue(cantidad)} × ({DescribeStockReportValue(venta)} - {DescribeStockReportValue(costo)})"));
                        }
                    }

                    // venta <= 0 includes null sale prices, because they were read as 0.
                    if (cantidad > 0 && costo > 0 && venta <= 0)
                    {
                        sinPrecio++;
                    }
                }
            }

            // The partial-metric names come from the totals accumulator and are compared below
            // against StockReportSummary property names.
            var metricasParciales = totales.ObtenerMetricasParcialesResumen();
            // Uses the same ordering and cap as the SQL path: ascending Diferencia, at most max(1,
            // limit) items, while ProductosBajoCostoTotal keeps the full count. Margins count as
            // calculable only when neither valuation total is partial and the margin arithmetic
            // does not overflow.
            var summary = new StockReportSummary
            {
                TotalProductos = totales.Productos,
                UnidadesTotales = totales.Unidades,
                ValorizacionCosto = totales.ValorCosto,
                ValorizacionVenta = totales.ValorVenta,
                PorCategoria = ConstruirGruposStock(porCategoria),
                PorMarca = ConstruirGruposStock(porMarca),
                ProductosBajoCosto = bajoCosto
                    .OrderBy(item => item.Diferencia)
                    .Take(limiteBajoCosto.HasValue ? Math.Max(1, limiteBajoCosto.Value) : int.MaxValue)
                    .ToList(),
                ProductosBajoCostoTotal = bajoCosto.Count,
                ProductosSinPrecio = sinPrecio,
                ValoresExcluidos = valoresExcluidos,
                MetricasParciales = metricasParciales,
                MargenesCalculables = !metricasParciales.Contains(nameof(StockReportSummary.ValorizacionCosto))
                    && !metricasParciales.Contains(nameof(StockReportSummary.ValorizacionVenta))
                    && TryCalcularMargenesStock(totales.ValorVenta, totales.ValorCosto)
            };

            // Logs one warning per report, not one per value. It reports the number of distinct
            // affected product ids, the total number of exclusions, the partial metric names and
            // up to three examples.
            if (valoresExcluidos.Count > 0)
            {
                AppLog.Advertencia(
                    "Informes",
                    "StockValoresExcluidos",
                    "El informe de stock quedó parcial: hay valores que no pueden representarse como Decimal y se excluyeron de los totales.",
                    resultado: "PARCIAL",
                    extra: new Dictionary<string, string>
                    {
                        ["ProductosAfectados"] = valoresExcluidos.Select(valor => valor.Id).Distinct().Count().ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["ValoresExcluidos"] = valoresExcluidos.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["MetricasParciales"] = string.Join(", ", metricasParciales),
                        ["Ejemplos"] = string.Join(" | ", valoresExcluidos.Take(3).Select(valor => $"{valor.Id} {valor.Articulo}: {valor.Detalle}"))
                    });
            }

            return summary;
        }

        /// <summary>
        /// Get-or-create: returns the accumulator for nombre, or inserts a fresh one the first time
        /// that name appears, so later rows add to the same instance.
        /// </summary>
        private static StockReportAccumulator ObtenerAcumuladoStock(
            Dictionary<string, StockReportAccumulator> grupos,
            string nombre)
        {
            if (!grupos.TryGetValue(nombre, out var acumulado))
            {
                acumulado = new StockReportAccumulator();
                grupos[nombre] = acumulado;
            }
            return acumulado;
        }

        /// <summary>
        /// Turns the accumulators into groups sorted by sale valuation, highest first, matching the
        /// SQL path's ORDER BY. Each group carries its own list of partial metrics.
        /// </summary>
        private static List<StockReportGroup> ConstruirGruposStock(Dictionary<string, StockReportAccumulator> grupos)
        {
            return grupos
                .Select(par => new StockReportGroup
                {
                    Nombre = par.Key,
                    Productos = par.Value.Productos,
                    Unidades = par.Value.Unidades,
                    ValorCosto = par.Value.ValorCosto,
                    ValorVenta = par.Value.ValorVenta,
                    MetricasParciales = par.Value.ObtenerMetricasParcialesGrupo()
                })
                .OrderByDescending(grupo => grupo.ValorVenta)
                .ToList();
        }

        /// <summary>
        /// Overflow probe only. It computes the margin and, when sale &gt; 0, the margin ratio,
        /// then discards both. For example, sale = decimal.MaxValue with cost = -1 overflows the
        /// subtraction and returns false. A sale of zero or less skips the division, so it cannot
        /// divide by zero.
        /// </summary>
        private static bool TryCalcularMargenesStock(decimal valorVenta, decimal valorCosto)
        {
            try
            {
                var margenTotal = valorVenta - valorCosto;
                if (valorVenta > 0)
                {
                    _ = margenTotal / valorVenta;
                }
                return true;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the exclusion entry for a raw value that could not be read, or for a product that
        /// overflowed. The value text comes from DescribeStockReportValue.
        /// </summary>
        private static StockReportExcludedValue StockReportExcludedValueFor(
            StockReportRawRow row,
            string campo,
            object? valorCrudo)
        {
            return new StockReportExcludedValue
            {
                Id = row.Id,
                Articulo = row.Articulo ?? string.Empty,
                Detalle = $"{campo} = {DescribeStockReportValue(valorCrudo)} (no representable como Decimal)"
            };
        }

        /// <summary>
        /// Builds the exclusion entry for a contribution that was valid on its own but would push a
        /// running total past the decimal range.
        /// </summary>
        private static StockReportExcludedValue StockReportExcludedSumFor(
            StockReportRawRow row,
            string campo,
            decimal aporte)
        {
            return new StockReportExcludedValue
            {
                Id = row.Id,
                Articulo = row.Articulo ?? string.Empty,
                Detalle = $"{campo} = {DescribeStockReportValue(aporte)} (excluido: el total acumulado supera el rango representable)"
            };
        }

        /// <summary>
        /// Uses the invariant culture so logged values look the same on any machine. "R" prints
        /// doubles in round-trippable form, and null or DBNull shows as "vacío".
        /// </summary>
        private static string DescribeStockReportValue(object? raw)
        {
            return raw switch
            {
                null or DBNull => "vacío",
                double numero => numero.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => raw.ToString() ?? string.Empty
            };
        }

        /// <summary>
        /// Decimal multiplication throws OverflowException instead of wrapping around. This turns
        /// that into a false result with 0 as the value.
        /// </summary>
        private static bool TryMultiplyStockReportValues(decimal left, decimal right, out decimal result)
        {
            try
            {
                result = left * right;
                return true;
            }
            catch (OverflowException)
            {
                result = default;
                return false;
            }
        }

        /// <summary>
        /// Converts a raw cell to decimal. It handles decimal, double, float, long, int, strings
        /// and UTF-8 byte arrays; any other runtime type returns false and becomes an excluded
        /// value.
        /// </summary>
        private static bool TryReadStockReportValue(object? raw, out decimal value)
        {
            value = 0m;
            if (raw is null or DBNull)
            {
                // Celda nula: se trata como 0, no como desconocido.
                return true;
            }

            switch (raw)
            {
                case decimal number:
                    value = number;
                    return true;
                // The guard rejects NaN, infinities and magnitudes beyond decimal.MaxValue before
                // converting. The literal rounds up slightly when stored as a double, so a value
                // right at the edge can pass the guard and still throw; the catch turns that into
                // false.
                case double number when double.IsFinite(number) && number <= 79228162514264337593543950335.0 && number >= -79228162514264337593543950335.0:
                    try
                    {
                        value = Convert.ToDecimal(number, System.Globalization.CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (OverflowException)
                    {
                        return false;
                    }
                // Same guard and fallback as the double case, applied to single-precision values.
                case float number when float.IsFinite(number) && number <= 79228162514264337593543950335.0f && number >= -79228162514264337593543950335.0f:
                    try
                    {
                        value = Convert.ToDecimal(number, System.Globalization.CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (OverflowException)
                    {
                        return false;
                    }
                // long and int always fit in a decimal, so they convert without checks.
                case long number:
                    value = number;
                    return true;
                case int number:
                    value = number;
                    return true;
                case string text:
                    return TryParseStockReportText(text, out value);
                // Bytes are decoded as UTF-8 text and then parsed the same way as a string.
                case byte[] bytes:
                    return TryParseStockReportText(System.Text.Encoding.UTF8.GetString(bytes), out value);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Blank text counts as 0, consistent with null cells. NumberStyles.Float accepts
        /// surrounding whitespace, a sign, a decimal point and an exponent, so " 1.5e3 " parses to
        /// 1500. Thousands separators and comma decimals fail to parse.
        /// </summary>
        private static bool TryParseStockReportText(string texto, out decimal value)
        {
            var trimmed = texto.Trim();
            if (trimmed.Length == 0)
            {
                value = 0m;
                return true;
            }

            return decimal.TryParse(
                trimmed,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Lists price lists ordered by Orden, then Id. If the table is empty, defaults are built,
        /// saved and returned as built; otherwise the rows pass through NormalizeListas before
        /// being returned.
        /// </summary>
        public async System.Threading.Tasks.Task<List<ListaPrecio>> GetListasPreciosAsync(
            System.Threading.CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            const string sql = @"SELECT Id, Nombre, BaseListId, Porcentaje, Activa, Orden, FechaMod
                                 FROM ListasPrecios
                                 ORDER BY Orden, Id";
            var items = await QueryReadAsync<ListaPrecio>(
                sql,
                cancellationToken: cancellationToken,
                operationName: nameof(GetListasPreciosAsync));
            if (items == null || items.Count == 0)
            {
                var defaults = PrecioListaHelper.BuildDefaultListas().ToList();
                await SaveListasPreciosAsync(defaults, cancellationToken);
                return defaults;
            }
            return PrecioListaHelper.NormalizeListas(items).ToList();
        }

        /// <summary>
        /// Upserts each normalized list by Id, one statement per list. Lists missing from the input
        /// are not deleted.
        /// </summary>
        public async System.Threading.Tasks.Task SaveListasPreciosAsync(
            IEnumerable<ListaPrecio> listas,
            System.Threading.CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            // Null input is passed on to NormalizeListas as null.
            var normalized = PrecioListaHelper.NormalizeListas(listas?.ToList()).ToList();
            const string sqlSqlite = @"INSERT INTO ListasPrecios (Id, Nombre, BaseListId, Porcentaje, Activa, Orden, FechaMod)
                    VALUES (@Id, @Nombre, @BaseListId, @Porcentaje, @Activa, @Orden, @FechaMod)
                    ON CONFLICT(Id) DO UPDATE SET
                        Nombre = excluded.Nombre,
                        BaseListId = excluded.BaseListId,
                        Porcentaje = excluded.Porcentaje,
                        Activa = excluded.Activa,
                        Orden = excluded.Orden,
                        FechaMod = excluded.FechaMod;";
            const string sqlMySql = @"INSERT INTO ListasPrecios (Id, Nombre, BaseListId, Porcentaje, Activa, Orden, FechaMod)
                    VALUES (@Id, @Nombre, @BaseListId, @Porcentaje, @Activa, @Orden, @FechaMod)
                    ON DUPLICATE KEY UPDATE
                        Nombre = VALUES(Nombre),
                        BaseListId = VALUES(BaseListId),
                        Porcentaje = VALUES(Porcentaje),
                        Activa = VALUES(Activa),
                        Orden = VALUES(Orden),
                        FechaMod = VALUES(FechaMod);";
            // Only an engine named "MySql" (any case) gets the ON DUPLICATE KEY form. Every other
            // engine uses the SQLite ON CONFLICT form.
            var sql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) ? sqlMySql : sqlSqlite;
            foreach (var lista in normalized)
            {
                var param = new DynamicParameters();
                param.Add("Id", lista.Id, DbType.Int32);
                // Names are trimmed before storing, and a null name is stored as an empty string.
                param.Add("Nombre", lista.Nombre?.Trim() ?? string.Empty, DbType.String);
                param.Add("BaseListId", lista.BaseListId, DbType.Int32);
                AddDecimalParameter(param, "Porcentaje", lista.Porcentaje, 2, 18);
                param.Add("Activa", lista.Activa ? 1 : 0, DbType.Int32);
                // An Orden of 0 falls back to the Id, so list 3 with Orden 0 is stored with Orden
                // 3. A missing FechaMod becomes the current local time.
                param.Add("Orden", lista.Orden == 0 ? lista.Id : lista.Orden, DbType.Int32);
                param.Add("FechaMod", lista.FechaMod ?? DateTime.Now, DbType.DateTime);
                await ExecuteAsync(sql, param, cancellationToken, nameof(SaveListasPreciosAsync));
            }
        }

        /// <summary>
        /// Deletes one product inside a single transaction. It checks open carts, queues a remote
        /// unlink, marks the mappings as unlinked, then deletes the row within the branch scope.
        /// Any exception rolls everything back and is rethrown.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteProductoAsync(
            int productoId,
            System.Threading.CancellationToken cancellationToken = default)
        {
            await EnsureCompatibilityForWriteAsync(cancellationToken);
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);

            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                var parameters = new DynamicParameters();
                parameters.Add("Id", productoId, DbType.Int32);
                // The scope clause and its parameter go together: the parameter is added only when
                // the clause will be appended to the DELETE.
                var sucursalClause = BuildSucursalScopeClause("Productos", "SucursalId");
                if (!string.IsNullOrWhiteSpace(sucursalClause))
                {
                    AddSucursalScopeParameter(parameters, "SucursalId");
                }

                // Runs before any write, so if it throws, the catch rolls back and nothing has
                // changed.
                await EnsureProductsNotInOpenCartsAsync(connection, transaction, new[] { productoId }, cancellationToken);
                // Queued on the same connection and transaction, so the sync entry is committed
                // only together with the delete.
                await QueueTiendaNubeSyncAsync(
                    connection,
                    transaction,
                    productoId,
                    "unlink_remote",
                    payload: new { scope = "single", productoId },
                    cancellationToken: cancellationToken);
                await MarkTiendaNubeMapsUnlinkedAsync(connection, transaction, productoId, false, cancellationToken);

                // A product outside the branch scope matches no row. The DELETE then affects
                // nothing, and no error is raised here.
                var deleteSql = "DELETE FROM Productos WHERE Id = @Id" + (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : " AND " + sucursalClause);
                await connection.ExecuteAsync(
                    new CommandDefinition(deleteSql, parameters, transaction: transaction, cancellationToken: cancellationToken));

                // Commit comes last, so the cart check, sync queueing, mapping update and delete
                // either all persist or none do.
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }
    }
}
