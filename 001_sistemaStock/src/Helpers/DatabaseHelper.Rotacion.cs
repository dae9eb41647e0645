/*
 * Builds a slow-moving stock report: for each product it reads stock, net units sold in a date
 * range, last sale and value tied up in stock, then turns those rows into a suggestion, a segment
 * and report totals. ReadRotacionLotesAsync runs one SQL query and maps each raw row into a
 * ProductoRotacionRow while keeping the raw stock beside it. BuildRotacionReporteAsync calls a
 * supplied reader for the requested range and, when ComputePreviousRange yields one, for a
 * previous range as well. It then runs FinalizarRotacion on both lists, filters them by the sales
 * threshold and sums totals, segments, categories and period-over-period deltas. Sums that go out
 * of range are recorded in shared sets and logged, and the report is still returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Returns one RotacionLote per product the query keeps, sorted by sale-price value tied up
        /// in stock, highest first. Sales and returns are counted only inside the range, but the
        /// last sale date is searched across all dates.
        /// </summary>
        private async Task<List<RotacionLote>> ReadRotacionLotesAsync(
            DateTime fechaDesde,
            DateTime fechaHasta,
            bool incluirSinStock,
            CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            // When products without stock are excluded, a null Cantidad counts as 0, so such
            // products are dropped too. "1 = 1" keeps the clause valid, so later conditions can
            // always be joined with AND.
            var baseStockClause = incluirSinStock
                ? "1 = 1"
                : "COALESCE(p.Cantidad, 0) > 0";
            // An empty result means no branch filter applies to products, so neither the clause
            // nor its parameter is added.
            var sucursalProductoClause = BuildSucursalScopeClause("p", "SucursalId");
            if (!string.IsNullOrWhiteSpace(sucursalProductoClause))
            {
                AddSucursalScopeParameter(parameters, "SucursalId");
                baseStockClause = $"{baseStockClause} AND {sucursalProductoClause}";
            }

            // Quotes (EsPresupuesto non-zero) and sale lines without a product are excluded.
            // BETWEEN includes both ends of the range.
            var ventasFiltro = "v.FechaHora BETWEEN @Desde AND @Hasta AND COALESCE(v.EsPresupuesto, 0) = 0 AND vi.ProductoId IS NOT NULL";
            if (ShouldScopeOperationalDataBySucursal())
            {
                ventasFiltro += " AND " + BuildOperationalSucursalScopeClause("v", "SucursalId");
                // The same SucursalId parameter serves both sales filters, so it is added only
                // once here.
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }

            // Has no date condition, so UltimaVenta is the product's latest non-quote sale ever,
            // not only within the range.
            var ultimaVentaFiltro = "COALESCE(v.EsPresupuesto, 0) = 0 AND vi.ProductoId IS NOT NULL";
            if (ShouldScopeOperationalDataBySucursal())
            {
                ultimaVentaFiltro += " AND " + BuildOperationalSucursalScopeClause("v", "SucursalId");
            }

            // Counts only credit notes whose items go back into stock, dated inside the same
            // inclusive range. These returned units are subtracted from the units sold.
            var devolucionesFiltro = "LOWER(COALESCE(n.TipoNota, '')) = 'credito' AND COALESCE(ni.ReingresarAlStock, 0) <> 0 AND n.CreatedUtc IS NOT NULL AND n.CreatedUtc >= @Desde AND n.CreatedUtc <= @Hasta AND ni.ProductoId IS NOT NULL";
            if (ShouldScopeOperationalDataBySucursal())
            {
                // The branch id is written into the SQL text. COALESCE makes notes with no
                // SucursalId count for the scoped branch as well.
                devolucionesFiltro += $" AND COALESCE(n.SucursalId, {GetScopedOperationalSucursalId()}) = {GetScopedOperationalSucursalId()}";
            }

            // On SQLite the numeric columns are cast to REAL so that stock and price products come
            // back as floating-point values. Other engines use the columns as they are.
            var isSqlite = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
            var stockExpression = isSqlite ? "CAST(p.Cantidad AS REAL)" : "p.Cantidad";
            var unidadesVendidasExpression = isSqlite
                ? "CAST(COALESCE(vp.UnidadesVendidas, 0) - COALESCE(dp.UnidadesDevueltas, 0) AS REAL)"
                : "COALESCE(vp.UnidadesVendidas, 0) - COALESCE(dp.UnidadesDevueltas, 0)";
            var precioUnitarioExpression = isSqlite ? "CAST(COALESCE(p.PrecioUnitario, 0) AS REAL)" : "COALESCE(p.PrecioUnitario, 0)";
            var precioVentaExpression = isSqlite ? "CAST(COALESCE(p.PrecioVenta, 0) AS REAL)" : "COALESCE(p.PrecioVenta, 0)";

            // Three CTEs group sales, returns and last sale by product and are LEFT JOINed, so
            // products with no movement still appear with zeros or a null date. Products that
            // appear as another product's PadreID are excluded, so only products without children
            // are reported. The value columns are stock multiplied by cost and by sale price.
            var sql = $@"
                WITH ventas_periodo AS (
                    SELECT
                        vi.ProductoId,
                        COALESCE(SUM(vi.Cantidad), 0) AS UnidadesVendidas
                    FROM VentaItems vi
                    JOIN Ventas v ON v.Id = vi.VentaId
                    WHERE {ventasFiltro}
                    GROUP BY vi.ProductoId
                ),
                devoluciones_periodo AS (
                    SELECT
                        ni.ProductoId,
                        COALESCE(SUM(ni.Cantidad), 0) AS UnidadesDevueltas
                    FROM NotaItems ni
                    JOIN NotasAfip n ON n.Id = ni.NotaId
                    WHERE {devolucionesFiltro}
                    GROUP BY ni.ProductoId
                ),
                ultima_venta AS (
                    SELECT
                        vi.ProductoId,
                        MAX(v.FechaHora) AS UltimaVenta
                    FROM VentaItems vi
                    JOIN Ventas v ON v.Id = vi.VentaId
                    WHERE {ultimaVentaFiltro}
                    GROUP BY vi.ProductoId
                )
                SELECT
                    p.Id,
                    p.CodigoBarra,
                    p.Articulo,
                    p.Marca,
                    p.Talle AS Atributo1Valor,
                    p.Color AS Atributo2Valor,
                    p.Categoria,
                    {stockExpression} AS Stock,
                    {unidadesVendidasExpression} AS UnidadesVendidas,
                    uv.UltimaVenta,
                    {precioUnitarioExpression} AS PrecioUnitario,
                    {precioVentaExpression} AS PrecioVenta,
                    ({stockExpression} * {precioUnitarioExpression}) AS ValorInmovilizadoCosto,
                    ({stockExpression} * {precioVentaExpression}) AS ValorInmovilizadoVenta,
                    COALESCE(p.VentaPorPeso, 0) AS VentaPorPeso,
                    p.UnidadMedida,
                    p.ImagenUrl,
                    p.ImagenPath
                FROM Productos p
                LEFT JOIN ventas_periodo vp ON vp.ProductoId = p.Id
                LEFT JOIN devoluciones_periodo dp ON dp.ProductoId = p.Id
                LEFT JOIN ultima_venta uv ON uv.ProductoId = p.Id
                WHERE {baseStockClause}
                  AND p.Id NOT IN (
                      SELECT PadreID FROM Productos WHERE PadreID IS NOT NULL AND PadreID > 0
                  )
                ORDER BY ValorInmovilizadoVenta DESC, p.Articulo ASC";

            // The range goes through NormalizeFechaHoraRangeUtc, and its two results are bound as
            // @Desde and @Hasta. These serve both the sales filter and the returns filter.
            var fechaRangeUtc = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            var desdeUtcText = fechaRangeUtc.Item1;
            var hastaUtcText = fechaRangeUtc.Item2;
            parameters.Add("Desde", desdeUtcText);
            parameters.Add("Hasta", hastaUtcText);

            var rows = await QueryReadAsync<ProductoRotacionDbRow>(sql, parameters, cancellationToken, "ReadRotacionLotesAsync");
            // Adds up, across every row, how many of the six numeric fields
            // CountUnsafeNumericValue flags. Only the total and the row count reach the log, not
            // which products were involved.
            var unsafeValues = rows.Sum(item =>
                CountUnsafeNumericValue(item.Stock) +
                CountUnsafeNumericValue(item.UnidadesVendidas) +
                CountUnsafeNumericValue(item.PrecioUnitario) +
                CountUnsafeNumericValue(item.PrecioVenta) +
                CountUnsafeNumericValue(item.ValorInmovilizadoCosto) +
                CountUnsafeNumericValue(item.ValorInmovilizadoVenta));

            // The report is not stopped. A warning tagged DEGRADADO is logged and the flagged
            // fields go through ToDecimalOrZero below.
            if (unsafeValues > 0)
            {
                AppLog.Advertencia(
                    "Informes",
                    "RotacionValorFueraDeRango",
                    "El informe de rotación omitió valores numéricos que no podían representarse como Decimal.",
                    "DEGRADADO",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                {
                    ["ValoresOmitidos"] = unsafeValues.ToString(CultureInfo.InvariantCulture),
                    ["Filas"] = rows.Count.ToString(CultureInfo.InvariantCulture)
                });
            }

            // StockCrudo keeps the raw database stock next to the converted Row. The unit margin
            // is clamped at zero: with a sale price of 80 and a cost of 100 it is 0, not -20.
            // MargenInmovilizado multiplies the converted stock by that clamped margin through
            // MultiplyDecimalOrZero, with 2 passed as its last argument.
            return rows.Select(item => new RotacionLote
            {
                StockCrudo = item.Stock,
                Row = new ProductoRotacionRow
                {
                    Id = item.Id,
                    CodigoBarra = item.CodigoBarra,
                    Articulo = item.Articulo ?? string.Empty,
                    Marca = item.Marca,
                    Atributo1Valor = item.Atributo1Valor,
                    Atributo2Valor = item.Atributo2Valor,
                    Categoria = item.Categoria,
                    Stock = ToDecimalOrZero(item.Stock),
                    UnidadesVendidas = ToDecimalOrZero(item.UnidadesVendidas),
                    UltimaVenta = item.UltimaVenta,
                    PrecioUnitario = ToDecimalOrZero(item.PrecioUnitario),
                    PrecioVenta = ToDecimalOrZero(item.PrecioVenta),
                    ValorInmovilizadoCosto = ToDecimalOrZero(item.ValorInmovilizadoCosto),
                    ValorInmovilizadoVenta = ToDecimalOrZero(item.ValorInmovilizadoVenta),
                    VentaPorPeso = item.VentaPorPeso,
                    UnidadMedida = item.UnidadMedida,
                    ImagenUrl = item.ImagenUrl,
                    ImagenPath = item.ImagenPath,
                    MargenUnitario = Math.Max(0m, ToDecimalOrZero(item.PrecioVenta) - ToDecimalOrZero(item.PrecioUnitario)),
                    MargenInmovilizado = MultiplyDecimalOrZero(
                        ToDecimalOrZero(item.Stock),
                        Math.Max(0m, ToDecimalOrZero(item.PrecioVenta) - ToDecimalOrZero(item.PrecioUnitario)),
                        2)
                }
            }).ToList();
        }

        /// <summary>
        /// Fills in the derived fields of each row in place: days without selling, the
        /// StockSinControl flag, the image path, the suggestion and the segment. It must run before
        /// any filtering or summing that reads StockSinControl or Segmento.
        /// </summary>
        private static void FinalizarRotacion(List<ProductoRotacionRow> items)
        {
            // Both today and the last sale are converted to Argentina time and cut to the date. A
            // sale at 23:00 on the 10th seen on the 12th counts as 2 days, whatever the hour.
            var hoy = ArgentinaTimeHelper.ToArgentinaTime(DateTime.UtcNow).Date;

            foreach (var item in items)
            {
                if (item.UltimaVenta.HasValue)
                {
                    var ultimaVenta = ArgentinaTimeHelper.ToArgentinaTime(item.UltimaVenta.Value).Date;
                    // Clamped at 0, so a last sale dated after today gives 0 instead of a negative
                    // count. Without a last sale, DiasSinVender is not set here.
                    item.DiasSinVender = Math.Max(0, (hoy - ultimaVenta).Days);
                }

                // Must run before the suggestion is picked, because StockSinControl overrides
                // every other branch.
                MarcarStockSinControl(item);

                // A relative path is looked up first under
                // LocalApplicationData\JalraFen\PRIRATO\ImgProductos, then under the application's
                // Imagenes folder. If neither file exists, the path stays relative.
                if (!string.IsNullOrWhiteSpace(item.ImagenPath) && !Path.IsPathRooted(item.ImagenPath))
                {
                    var roamingImg = Path.Combine(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "JalraFen", "PRIRATO", "ImgProductos"),
                        item.ImagenPath);

                    if (File.Exists(roamingImg))
                    {
                        item.ImagenPath = roamingImg;
                    }
                    else
                    {
                        var baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Imagenes");
                        var absImg = Path.Combine(baseDir, item.ImagenPath);
                        if (File.Exists(absImg))
                            item.ImagenPath = absImg;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(item.ImagenPath))
                {
                    // Rooted paths are not checked on disk here. They go to
                    // Producto.ResolveStoredFullPath together with Producto.ImgDir.
                    item.ImagenPath = Producto.ResolveStoredFullPath(item.ImagenPath, Producto.ImgDir);
                }

                // The order of the checks decides the result. A product with net sales of 0 that
                // last sold 200 days ago gets "Liquidar o no reponer", and at 100 days it gets
                // "Sin ventas". Net sales can be negative after returns, and "<= 0" treats that as
                // no sales. With 2 units sold, 10 days idle and stock 12, the bar is max(2×5, 3) =
                // 10, so 12 gives "Promocionar". Products sold by weight use a minimum of 5
                // instead of 3.
                item.Sugerencia = item.StockSinControl
                    ? "Stock sin control"
                    : item.UnidadesVendidas <= 0 && !item.UltimaVenta.HasValue
                        ? "Sin ventas históricas"
                        : item.UnidadesVendidas <= 0 && (item.DiasSinVender ?? int.MaxValue) >= 180
                            ? "Liquidar o no reponer"
                            : item.UnidadesVendidas <= 0
                                ? "Sin ventas"
                            : item.DiasSinVender >= 90
                                ? "Revisar precio"
                                : item.Stock >= Math.Max(item.UnidadesVendidas * 5m, item.VentaPorPeso ? 5m : 3m)
                                    ? "Promocionar"
                                    : "Poca rotación";
                // "Stock sin control" is placed in "revisar", and "Poca rotación" or any other
                // text falls into "vigilar".
                item.Segmento = item.Sugerencia switch
                {
                    "Sin ventas históricas" or "Liquidar o no reponer" or "Sin ventas" => "liquidarYa",
                    "Revisar precio" or "Promocionar" or "Stock sin control" => "revisar",
                    _ => "vigilar"
                };
            }
        }

        /// <summary>
        /// Wires the shared builder to GetProductosBajaRotacionAsync as the reader for both
        /// periods.
        /// </summary>
        public Task<RotacionReporte> GetRotacionReporteAsync(
            DateTime fechaDesde,
            DateTime fechaHasta,
            int umbralVentas,
            CancellationToken cancellationToken = default)
            => BuildRotacionReporteAsync(
                fechaDesde,
                fechaHasta,
                umbralVentas,
                GetProductosBajaRotacionAsync,
                cancellationToken);

        /// <summary>
        /// Takes the reader as a delegate, so any function returning rows for a date range can
        /// drive it. Cancellation is passed through unchanged. Any other failure comes out as
        /// InvalidOperationException with the original as inner exception.
        /// </summary>
        internal static async Task<RotacionReporte> BuildRotacionReporteAsync(
            DateTime fechaDesde,
            DateTime fechaHasta,
            int umbralVentas,
            Func<DateTime, DateTime, CancellationToken, Task<List<ProductoRotacionRow>>> read,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var reporte = new RotacionReporte();
            var metricasFueraDeRango = new HashSet<string>(StringComparer.Ordinal);
            var productoIdsConDesborde = new HashSet<int>();
            // An end date at exactly midnight is taken as a whole day. For example, 31/03 00:00
            // becomes 31/03 23:59:59.9999999, so that day's sales are included.
            if (fechaHasta.TimeOfDay == TimeSpan.Zero)
            {
                fechaHasta = fechaHasta.Date.AddDays(1).AddTicks(-1);
            }

            try
            {
                // The previous range is computed from the already widened end date, and it may be
                // absent. In that case there is no comparison.
                var (previousDesde, previousHasta) = ComputePreviousRange(fechaDesde, fechaHasta);

                // Both reads are started before either is awaited, so they can run at the same
                // time.
                var currentTask = read(fechaDesde, fechaHasta, cancellationToken);
                Task<List<ProductoRotacionRow>>? previousTask = null;
                if (previousDesde.HasValue && previousHasta.HasValue)
                {
                    previousTask = read(previousDesde.Value, previousHasta.Value, cancellationToken);
                }

                List<ProductoRotacionRow> current;
                try
                {
                    current = await currentTask.ConfigureAwait(false);
                }
                catch
                {
                    // If the current read fails, the previous task is still awaited and its own
                    // error discarded. This ensures no faulted task is left unobserved before the
                    // current error is rethrown.
                    if (previousTask != null)
                    {
                        try
                        {
                            await previousTask.ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }

                    throw;
                }

                // Stays empty when there is no previous range or its read fails. FinalizarRotacion
                // can then run on it without a null check.
                var previous = new List<ProductoRotacionRow>();
                var comparisonFailed = false;
                if (previousTask != null)
                {
                    try
                    {
                        previous = await previousTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failed previous-period read only drops the comparison. The flag later
                        // sets ConsultaAnteriorFallida, while a cancellation is still rethrown
                        // above.
                        comparisonFailed = true;
                        AppLog.Advertencia(
                                    "Informes",
                                    "RotacionComparacion",
                                    "No se pudo consultar el período anterior. Se conserva el informe actual sin comparación.",
                                    "DEGRADADO",
                                    null,
                                    null,
                                    null,
                                    null,
                                    new Dictionary<string, string>
                                    {
                                        ["ErrorType"] = ex.GetType().Name
                                    });
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The previous list is finalized too, because its StockSinControl flags decide
                // which of its rows enter the trend sums.
                FinalizarRotacion(current);
                FinalizarRotacion(previous);

                // TotalProductos counts every row before the threshold filter, while Items keeps
                // rows whose net sales are at or below umbralVentas. Ties in value are ordered by
                // most days idle, and never-sold rows count as the largest.
                reporte.TotalProductos = current.Count;
                reporte.Items = current
                    .Where(x => x.UnidadesVendidas <= umbralVentas)
                    .OrderByDescending(x => x.ValorInmovilizadoVenta)
                    .ThenByDescending(x => x.DiasSinVender ?? int.MaxValue)
                    .ToList();

                reporte.ProductosBajaRotacion = reporte.Items.Count;
                // Products without stock control are counted and kept in Items, but left out of
                // every money and unit total below.
                reporte.ProductosStockSinControl = reporte.Items.Count(item => item.StockSinControl);
                var itemsControlados = reporte.Items.Where(item => !item.StockSinControl).ToList();
                // Each total goes through SumRotacionMetric under its own metric name. An overflow
                // is recorded in the shared sets, so the report keeps going and lists the metric
                // later.
                reporte.UnidadesParadas = Math.Round(
                    SumRotacionMetric(itemsControlados, item => item.Stock, "UnidadesParadas", metricasFueraDeRango, productoIdsConDesborde),
                    3);
                reporte.ValorInmovilizadoCosto = Math.Round(
                    SumRotacionMetric(itemsControlados, item => item.ValorInmovilizadoCosto, "ValorInmovilizadoCosto", metricasFueraDeRango, productoIdsConDesborde),
                    2);
                reporte.ValorInmovilizadoVenta = Math.Round(
                    SumRotacionMetric(itemsControlados, item => item.ValorInmovilizadoVenta, "ValorInmovilizadoVenta", metricasFueraDeRango, productoIdsConDesborde),
                    2);
                reporte.MargenInmovilizado = Math.Round(
                    SumRotacionMetric(itemsControlados, item => item.MargenInmovilizado, "MargenInmovilizado", metricasFueraDeRango, productoIdsConDesborde),
                    2);
                // The share of the catalog that rotates slowly, to one decimal: 25 of 200 products
                // gives 12.5. An empty catalog gives 0 instead of dividing by zero.
                reporte.PorcentajeCatalogo = reporte.TotalProductos > 0
                    ? Math.Round((reporte.ProductosBajaRotacion * 100m) / reporte.TotalProductos, 1)
                    : 0m;

                reporte.Segmentacion = BuildRotacionSegmentacion(
                    itemsControlados,
                    metricasFueraDeRango,
                    productoIdsConDesborde);
                reporte.PorCategoria = BuildRotacionPorCategoria(
                    itemsControlados,
                    metricasFueraDeRango,
                    productoIdsConDesborde);

                // A comparison is built only when a previous range existed and its read succeeded.
                // Otherwise Tendencia is marked unavailable.
                if (!comparisonFailed && previousTask != null && previousDesde.HasValue && previousHasta.HasValue)
                {
                    // The previous period uses the same threshold and the same exclusion of rows
                    // without stock control, so both sides are counted alike.
                    var previousFiltered = previous.Where(i => i.UnidadesVendidas <= umbralVentas).ToList();
                    var previousItemsControlados = previousFiltered.Where(item => !item.StockSinControl).ToList();
                    // The "Tendencia." prefix keeps overflow in the previous period apart from
                    // overflow in the current totals.
                    var prevValorInmovilizadoCosto = SumRotacionMetric(previousItemsControlados, item => item.ValorInmovilizadoCosto, "Tendencia.ValorInmovilizadoCosto", metricasFueraDeRango, productoIdsConDesborde);
                    var prevValorInmovilizadoVenta = SumRotacionMetric(previousItemsControlados, item => item.ValorInmovilizadoVenta, "Tendencia.ValorInmovilizadoVenta", metricasFueraDeRango, productoIdsConDesborde);
                    var prevMargenInmovilizado = SumRotacionMetric(previousItemsControlados, item => item.MargenInmovilizado, "Tendencia.MargenInmovilizado", metricasFueraDeRango, productoIdsConDesborde);

                    // The previous sums are rounded to 2 places before the delta, matching the
                    // rounding of the current totals. The product-count delta compares plain
                    // counts through ComputeDeltaPercent.
                    reporte.Tendencia = new RotacionTendencia
                    {
                        Disponible = true,
                        PeriodoAnteriorDesde = previousDesde.Value.ToString("dd/MM/yyyy", CultureInfo.CreateSpecificCulture("es-AR")),
                        PeriodoAnteriorHasta = previousHasta.Value.ToString("dd/MM/yyyy", CultureInfo.CreateSpecificCulture("es-AR")),
                        ProductosBajaRotacionDelta = ComputeDeltaPercent(reporte.ProductosBajaRotacion, previousFiltered.Count),
                        ValorInmovilizadoCostoDelta = ComputeRotacionDeltaPercent(reporte.ValorInmovilizadoCosto, Math.Round(prevValorInmovilizadoCosto, 2), "ValorInmovilizadoCosto", "Tendencia.ValorInmovilizadoCosto", metricasFueraDeRango),
                        ValorInmovilizadoVentaDelta = ComputeRotacionDeltaPercent(reporte.ValorInmovilizadoVenta, Math.Round(prevValorInmovilizadoVenta, 2), "ValorInmovilizadoVenta", "Tendencia.ValorInmovilizadoVenta", metricasFueraDeRango),
                        MargenInmovilizadoDelta = ComputeRotacionDeltaPercent(reporte.MargenInmovilizado, Math.Round(prevMargenInmovilizado, 2), "MargenInmovilizado", "Tendencia.MargenInmovilizado", metricasFueraDeRango)
                    };
                }
                else
                {
                    reporte.Tendencia = new RotacionTendencia
                    {
                        Disponible = false,
                        ConsultaAnteriorFallida = comparisonFailed
                    };
                }

                // Sorted with ordinal comparison so the list and the logged text keep a stable
                // order.
                reporte.MetricasFueraDeRango = metricasFueraDeRango.OrderBy(metric => metric, StringComparer.Ordinal).ToList();
                // Only the 20 lowest overflowing product ids are kept, in the report and in the
                // log sample.
                reporte.ProductoIdsConDesborde = productoIdsConDesborde.OrderBy(id => id).Take(20).ToList();
                if (reporte.MetricasFueraDeRango.Count > 0)
                {
                    AppLog.Advertencia(
                        "Informes",
                        "RotacionTotalesFueraDeRango",
                        "El informe de rotación conservó los productos, pero algunos totales excedieron el rango numérico.",
                        "DEGRADADO",
                        null,
                        null,
                        null,
                        null,
                        new Dictionary<string, string>
                    {
                        ["Metricas"] = string.Join(",", reporte.MetricasFueraDeRango),
                        ["ProductoIdsMuestra"] = string.Join(",", reporte.ProductoIdsConDesborde),
                        ["Items"] = reporte.Items.Count.ToString(CultureInfo.InvariantCulture)
                    });
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Cancellation is rethrown unwrapped just above. Every other error is wrapped with
                // its message prefixed, and the original is kept as the inner exception.
                throw new InvalidOperationException($"No se pudo generar el reporte de rotación: {ex.Message}", ex);
            }

            return reporte;
        }

        /// <summary>
        /// Sums units, cost value, sale value and margin for each segment. Results are rounded to 3
        /// places for units and 2 for money.
        /// </summary>
        private static Dictionary<string, RotacionSegmentacion> BuildRotacionSegmentacion(
            List<ProductoRotacionRow> items,
            ISet<string> metricasFueraDeRango,
            ISet<int> productoIdsConDesborde)
        {
            // All three keys are created up front, so a segment with no products still appears
            // with a count of 0 and zero totals.
            var resultado = new Dictionary<string, RotacionSegmentacion>
            {
                ["liquidarYa"] = new RotacionSegmentacion(),
                ["revisar"] = new RotacionSegmentacion(),
                ["vigilar"] = new RotacionSegmentacion()
            };

            // Any Segmento value other than "liquidarYa" or "revisar", including null, is grouped
            // under "vigilar". Every group key therefore exists in resultado.
            foreach (var grupo in items.GroupBy(item => item.Segmento switch
            {
                "liquidarYa" => "liquidarYa",
                "revisar" => "revisar",
                _ => "vigilar"
            }))
            {
                var rows = grupo.ToList();
                var target = resultado[grupo.Key];
                target.Count = rows.Count;
                target.Unidades = SumRotacionMetric(rows, item => item.Stock, "Segmentacion.Unidades", metricasFueraDeRango, productoIdsConDesborde);
                target.InmovilizadoCosto = SumRotacionMetric(rows, item => item.ValorInmovilizadoCosto, "Segmentacion.InmovilizadoCosto", metricasFueraDeRango, productoIdsConDesborde);
                target.InmovilizadoVenta = SumRotacionMetric(rows, item => item.ValorInmovilizadoVenta, "Segmentacion.InmovilizadoVenta", metricasFueraDeRango, productoIdsConDesborde);
                target.Margen = SumRotacionMetric(rows, item => item.MargenInmovilizado, "Segmentacion.Margen", metricasFueraDeRango, productoIdsConDesborde);
            }

            // Rounding happens after summing, so small rounding errors do not build up across
            // rows. It also runs on the segments that stayed empty.
            foreach (var key in resultado.Keys.ToList())
            {
                var data = resultado[key];
                data.Unidades = Math.Round(data.Unidades, 3);
                data.InmovilizadoCosto = Math.Round(data.InmovilizadoCosto, 2);
                data.InmovilizadoVenta = Math.Round(data.InmovilizadoVenta, 2);
                data.Margen = Math.Round(data.Margen, 2);
            }

            return resultado;
        }
    }
}
