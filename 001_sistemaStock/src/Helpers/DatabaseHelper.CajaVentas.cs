/*
 * Builds the sales side of the cash register report: products sold with their merchandise cost,
 * header totals with an optional VAT split, totals per payment method and currency, a summary of
 * sales that have no cash session, and credit and debit note headers. The sales queries share one
 * filter pattern: a range from NormalizeFechaHoraRangeUtc, quotes (EsPresupuesto) excluded, user
 * scope from CajaUsuarioScopeSql, and optional session and branch filters in which a null
 * parameter disables the filter and a sale with no branch counts as branch 1. Rows come back
 * through QueryReadAsync, and money totals are rounded with RoundCaja. The product list is then
 * adjusted by the returns that GetNotaCreditoItemAjustesAsync yields.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Returns the sold items grouped by article, brand, size and color, plus the merchandise
        /// cost. The cost is the sum of quantity times CostoUnitarioAlVender, so it uses the unit
        /// cost stored on the item rather than the product's current cost. With
        /// incluirDetalleProductos false, only the cost is computed and returns are never queried.
        /// </summary>
        private async Task<(List<VentaResumenDto> Vendidos, decimal CostoMercaderia)> GetVendidosReporteCajaInternalAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId, long? cajaSesionId, int? sucursalId, CancellationToken cancellationToken, bool incluirDetalleProductos = true)
        {
            // The LEFT JOIN keeps items whose product row is missing, giving them a null Marca and
            // VentaPorPeso 0. MAX over VentaPorPeso yields one flag per group even when the
            // grouped items point to different products.
            string sql = @"
                SELECT
                    vi.Articulo,
                    p.Marca,
                    vi.Talle,
                    vi.Color,
                    CAST(COALESCE(SUM(vi.Cantidad), 0) AS REAL) AS CantidadVendida,
                    MAX(COALESCE(p.VentaPorPeso, 0)) AS VentaPorPeso,
                    CAST(COALESCE(SUM(vi.Cantidad * vi.CostoUnitarioAlVender), 0) AS REAL) AS CostoGrupo
                FROM VentaItems vi
                JOIN Ventas v ON v.Id = vi.VentaId
                LEFT JOIN Productos p ON p.Id = vi.ProductoId
                WHERE v.FechaHora BETWEEN @Desde AND @Hasta
                  AND COALESCE(v.EsPresupuesto, 0) = 0
                  AND " + CajaUsuarioScopeSql("v.CajaSesionId", "v.VendedorId", "@VendedorId") + @"
                  AND (@CajaSesionId IS NULL OR v.CajaSesionId = @CajaSesionId)
                  AND (@SucursalId IS NULL OR COALESCE(v.SucursalId, 1) = @SucursalId)
                GROUP BY vi.Articulo, p.Marca, vi.Talle, vi.Color
                ORDER BY vi.Articulo, p.Marca, vi.Talle, vi.Color;";
            if (!incluirDetalleProductos)
            {
                // Everything from the last ORDER BY onward, including the closing semicolon, is
                // cut off so the grouped SELECT can be nested as the derived table "costos".
                // Because the grouping is kept, the cost rows and their sum match the detailed
                // path.
                sql = "SELECT CostoGrupo FROM (" + sql.Substring(0, sql.LastIndexOf("ORDER BY", StringComparison.Ordinal)) + ") costos";
            }

            // The local range is turned into the string bounds that the BETWEEN on v.FechaHora
            // compares against.
            var rango = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            string fechaDesdeStr = rango.Desde;
            string fechaHastaStr = rango.Hasta;

            var ventasParams = new { Desde = fechaDesdeStr, Hasta = fechaHastaStr, VendedorId = vendedorId, CajaSesionId = cajaSesionId, SucursalId = sucursalId };
            // Both subqueries are timed only to feed the slow-query warning below.
            var swVentas = Stopwatch.StartNew();
            var vendidosRaw = await QueryReadAsync<CajaVendidoConCostoRaw>(sql, ventasParams, cancellationToken, nameof(GetVendidosReporteCajaInternalAsync));
            swVentas.Stop();

            if (!incluirDetalleProductos)
            {
                // Cost-only path: the list is empty and the cost comes from the same grouped rows
                // as in the full path.
                return (new List<VentaResumenDto>(), RoundCaja(vendidosRaw.Sum(r => r.CostoGrupo)));
            }

            var vendidos = vendidosRaw.Select(r => new VentaResumenDto(r.Articulo, r.Marca, r.Talle, r.Color, r.CantidadVendida, r.VentaPorPeso)).ToList();
            // The merchandise cost is summed before returns are applied and is not reduced by
            // them. Only the product list is adjusted by returns.
            decimal costoMercaderia = RoundCaja(vendidosRaw.Sum(r => r.CostoGrupo));

            var swDevoluciones = Stopwatch.StartNew();
            // Returns receive the original local dates and filters, so they cover the same scope
            // as the sales query.
            var devoluciones = await GetNotaCreditoItemAjustesAsync(fechaDesde, fechaHasta, vendedorId, cajaSesionId, sucursalId, cancellationToken);
            swDevoluciones.Stop();
            // The warning fires only on the MySql engine, when either query alone reaches the
            // threshold. The logged duration is the sum of both timings, and the extra data gives
            // each timing separately with both row counts.
            if (_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) &&
                (swVentas.ElapsedMilliseconds >= CajaReportQueryDiagnosticThresholdMs || swDevoluciones.ElapsedMilliseconds >= CajaReportQueryDiagnosticThresholdMs))
            {
                AppLog.Advertencia(
                    nameof(DatabaseHelper),
                    "CajaReporteSubconsultaLenta",
                    "Una subconsulta del reporte de caja tardó más de lo esperado en MySQL.",
                    "LENTO",
                    duracionMs: swVentas.ElapsedMilliseconds + swDevoluciones.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["Operation"] = nameof(GetVendidosReporteCajaInternalAsync),
                        ["Target"] = GetDatabaseTargetLabel(),
                        ["VentasQueryMs"] = swVentas.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                        ["DevolucionesQueryMs"] = swDevoluciones.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                        ["VendidosRows"] = vendidos.Count.ToString(CultureInfo.InvariantCulture),
                        ["DevolucionesRows"] = devoluciones.Count.ToString(CultureInfo.InvariantCulture),
                        ["CajaSesionId"] = cajaSesionId?.ToString(CultureInfo.InvariantCulture),
                        ["SucursalId"] = sucursalId?.ToString(CultureInfo.InvariantCulture)
                    });
            }

            // The sales list is passed with the return adjustments. The cost stays as computed
            // from sales.
            return (AplicarDevolucionesAVendidos(vendidos, devoluciones), costoMercaderia);
        }

        /// <summary>
        /// Header totals for the scoped sales: count, gross, absolute discounts, net and
        /// surcharges. The filter columns are unqualified because the where clause is placed inside
        /// the VentasNormalizadas CTE.
        /// </summary>
        private async Task<VentasCabeceraSummary> GetVentasCabeceraSummaryInternalAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId, long? cajaSesionId, int? sucursalId, CancellationToken cancellationToken)
        {
            string ventasWhere = CajaUsuarioScopeSql("CajaSesionId", "VendedorId", "@VendedorId") +
                " AND (@CajaSesionId IS NULL OR CajaSesionId = @CajaSesionId)" +
                " AND (@SucursalId IS NULL OR COALESCE(SucursalId, 1) = @SucursalId)";

            // Gross adds the discount back onto the final total. For example, TotalFinalArs 900
            // with DescuentoArs 100 gives gross 1000, discounts 100 and net 900. ABS keeps the
            // discount total positive whatever sign the discount is stored with.
            string sql = BuildVentasNormalizadasCte(
                @"
                SELECT
                    COUNT(*)                                                     AS Count,
                    COALESCE(SUM(TotalFinalArs + COALESCE(DescuentoArs, 0)), 0)  AS TotalBruto,
                    COALESCE(SUM(ABS(DescuentoArs)), 0)                          AS TotalDescuentos,
                    COALESCE(SUM(TotalFinalArs), 0)                              AS TotalNeto,
                    COALESCE(SUM(TotalRecargosArs), 0)                           AS TotalRecargos
                FROM VentasNormalizadas;",
                ventasWhere);

            var rango = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            string fechaDesdeStr = rango.Desde;
            string fechaHastaStr = rango.Hasta;
            // The emitter's fiscal-credit condition is sent to the SQL as 1 or 0 in
            // EmisorGeneraCreditoFiscalFallback, where the CTE can use it.
            bool emisorGenera = EmisorGeneraCreditoFiscal(GetCondicionIvaEmisorFallback());

            // The tuple fields follow the order of the SELECT columns, not the aliases.
            var rows = await QueryReadAsync<(long Conteo, decimal? Bruto, decimal? DescBruto, decimal? Neto, decimal? Recargos)>(
                sql,
                new { Desde = fechaDesdeStr, Hasta = fechaHastaStr, VendedorId = vendedorId, CajaSesionId = cajaSesionId, SucursalId = sucursalId, EmisorGeneraCreditoFiscalFallback = emisorGenera ? 1 : 0 },
                cancellationToken,
                nameof(GetVentasCabeceraSummaryInternalAsync));

            // An aggregate with no GROUP BY returns a single row. If none arrives, the default
            // tuple has Conteo 0 and null amounts, and these become a summary of zeros.
            var row = rows.FirstOrDefault();
            return new VentasCabeceraSummary(
                (int)row.Conteo,
                row.Bruto ?? 0m,
                row.DescBruto ?? 0m,
                row.Neto ?? 0m,
                row.Recargos ?? 0m);
        }

        /// <summary>
        /// Same header totals as GetVentasCabeceraSummaryInternalAsync, plus VAT totals split into
        /// fiscal and non-fiscal sales, all from one query.
        /// </summary>
        private async Task<(VentasCabeceraSummary Cabecera, ReporteCajaImpuestos Impuestos)> GetVentasCabeceraEImpuestosInternalAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId, long? cajaSesionId, int? sucursalId, CancellationToken cancellationToken)
        {
            string ventasWhere = CajaUsuarioScopeSql("CajaSesionId", "VendedorId", "@VendedorId") +
                " AND (@CajaSesionId IS NULL OR CajaSesionId = @CajaSesionId)" +
                " AND (@SucursalId IS NULL OR COALESCE(SucursalId, 1) = @SucursalId)";

            // IvaCalculado takes the first matching CASE branch. A fiscal sale from an emitter
            // without fiscal credit counts 0. Otherwise a fiscal sale uses TotalIvaAfipArs when
            // present, and any sale then falls back to TotalIvaVentaArs, then TotalIvaAfipArs,
            // then TotalIvaArs times FactorAjuste, else 0. For example, a non-fiscal sale with
            // only TotalIvaArs 210 and FactorAjuste 0.9 adds 189 to the non-fiscal total.
            string sql = BuildVentasNormalizadasCte(
                @"
                SELECT
                    COUNT(*)                                                     AS Count,
                    COALESCE(SUM(TotalFinalArs + COALESCE(DescuentoArs, 0)), 0)  AS TotalBruto,
                    COALESCE(SUM(ABS(DescuentoArs)), 0)                          AS TotalDescuentos,
                    COALESCE(SUM(TotalFinalArs), 0)                              AS TotalNeto,
                    COALESCE(SUM(TotalRecargosArs), 0)                           AS TotalRecargos,
                    COALESCE(SUM(CASE WHEN EsFiscal = 0 THEN IvaCalculado ELSE 0 END), 0) AS TotalImpuestosNoFiscales,
                    COALESCE(SUM(CASE WHEN EsFiscal = 1 THEN IvaCalculado ELSE 0 END), 0) AS TotalImpuestosFiscales
                FROM (
                    SELECT
                        vn.TotalFinalArs,
                        vn.DescuentoArs,
                        vn.TotalRecargosArs,
                        vn.EsFiscal,
                        vn.EmisorGeneraCreditoFiscal,
                        vn.TotalIvaAfipArs,
                        vn.TotalIvaVentaArs,
                        vn.TotalIvaArs,
                        vn.FactorAjuste,
                        CASE
                            WHEN vn.EsFiscal = 1 AND vn.EmisorGeneraCreditoFiscal = 0 THEN 0
                            WHEN vn.EsFiscal = 1 AND vn.TotalIvaAfipArs IS NOT NULL THEN vn.TotalIvaAfipArs
                            WHEN vn.TotalIvaVentaArs IS NOT NULL THEN vn.TotalIvaVentaArs
                            WHEN vn.TotalIvaAfipArs IS NOT NULL THEN vn.TotalIvaAfipArs
                            WHEN vn.TotalIvaArs IS NOT NULL THEN vn.TotalIvaArs * vn.FactorAjuste
                            ELSE 0
                        END AS IvaCalculado
                    FROM VentasNormalizadas vn
                ) datos;",
                ventasWhere);

            var rango = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            string fechaDesdeStr = rango.Desde;
            string fechaHastaStr = rango.Hasta;
            bool emisorGenera = EmisorGeneraCreditoFiscal(GetCondicionIvaEmisorFallback());

            var rows = await QueryReadAsync<(long Conteo, decimal? Bruto, decimal? DescBruto, decimal? Neto, decimal? Recargos, decimal? ImpNF, decimal? ImpF)>(
                sql,
                new { Desde = fechaDesdeStr, Hasta = fechaHastaStr, VendedorId = vendedorId, CajaSesionId = cajaSesionId, SucursalId = sucursalId, EmisorGeneraCreditoFiscalFallback = emisorGenera ? 1 : 0 },
                cancellationToken,
                nameof(GetVentasCabeceraEImpuestosInternalAsync));

            // As in the summary-only method, a missing row turns into zeros for every field,
            // including both VAT totals.
            var row = rows.FirstOrDefault();
            return (
                new VentasCabeceraSummary(
                    (int)row.Conteo,
                    row.Bruto ?? 0m,
                    row.DescBruto ?? 0m,
                    row.Neto ?? 0m,
                    row.Recargos ?? 0m),
                new ReporteCajaImpuestos(
                    row.ImpNF ?? 0m,
                    row.ImpF ?? 0m));
        }

        /// <summary>
        /// Summarizes sales with no cash session (CajaSesionId NULL) in the range. Here the seller
        /// filter is a plain equality, not the CajaUsuarioScopeSql scope. It throws
        /// ReporteCajaDatosIncompletosException when any row's currency cannot be converted, and
        /// returns null when there are no sales.
        /// </summary>
        internal async Task<LegacyCajaVentasSummary?> GetLegacyCajaVentasSummaryAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId, int? sucursalId, CancellationToken cancellationToken)
        {
            // Normalizes the sale currency: a null or blank MonedaId becomes PES, and the value is
            // trimmed and uppercased, so ' usd ' and 'USD' match.
            const string monedaResultado = "UPPER(COALESCE(NULLIF(TRIM(v.MonedaId), ''), 'PES'))";
            // A row is invalid when it is in USD or DOL with a rate of 1 or less (a missing rate
            // counts as 0), or when its currency is none of PES, USD, DOL or the local display
            // code passed as @MonedaLocal.
            const string invalidoSql = @"((" + monedaResultado + @" IN ('USD', 'DOL') AND COALESCE(v.MonedaCotizacion, 0) <= 1) OR (" + monedaResultado + @" NOT IN ('PES', 'USD', 'DOL', @MonedaLocal)))";
            // USD and DOL totals are multiplied by their rate; other currencies are added as
            // stored. MIN gives one representative invalid currency and rate for the error
            // message, not a list of them.
            string sql = $@"
                SELECT
                    COUNT(*) AS CantidadVentas,
                    COALESCE(SUM(CASE WHEN {invalidoSql} THEN 1 ELSE 0 END), 0) AS FilasInvalidas,
                    MIN(CASE WHEN {invalidoSql} THEN {monedaResultado} END) AS MonedaInvalida,
                    MIN(CASE WHEN {invalidoSql} AND {monedaResultado} IN ('USD', 'DOL')
                        THEN COALESCE(v.MonedaCotizacion, 0) END) AS CotizacionInvalida,
                    COALESCE(SUM(
                        CASE
                            WHEN {monedaResultado} IN ('USD', 'DOL')
                                THEN COALESCE(v.TotalFinal, 0) * COALESCE(v.MonedaCotizacion, 1)
                            ELSE COALESCE(v.TotalFinal, 0)
                        END
                    ), 0) AS TotalVentasArs,
                    MIN(v.FechaHora) AS PrimeraFecha,
                    MAX(v.FechaHora) AS UltimaFecha
                FROM Ventas v
                WHERE v.FechaHora BETWEEN @Desde AND @Hasta
                  AND COALESCE(v.EsPresupuesto, 0) = 0
                  AND v.CajaSesionId IS NULL
                  AND (@VendedorId IS NULL OR v.VendedorId = @VendedorId)
                  AND (@SucursalId IS NULL OR COALESCE(v.SucursalId, 1) = @SucursalId);";

            var rango = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            var row = (await QueryReadAsync<LegacyCajaVentasSummaryRaw>(
                sql,
                new
                {
                    Desde = rango.Desde,
                    Hasta = rango.Hasta,
                    MonedaLocal = CurrencyFormatter.GetLocalDisplayCode(),
                    VendedorId = vendedorId,
                    SucursalId = sucursalId
                },
                cancellationToken,
                nameof(GetLegacyCajaVentasSummaryAsync))).FirstOrDefault();

            // Invalid rows are checked before the empty check, so even one bad row aborts the
            // report. A null row makes the null-conditional comparison false and moves on.
            if (row?.FilasInvalidas > 0)
            {
                throw new ReporteCajaDatosIncompletosException(
                    BuildLegacyCajaIncompleteMessage(row, CurrencyFormatter.GetLocalDisplayCode()));
            }

            // No result row or a count of zero means there is nothing to consolidate, and the
            // caller gets null.
            if (row == null || row.CantidadVentas <= 0)
            {
                return null;
            }

            // Only the total is rounded; the count and the first and last dates pass through
            // unchanged.
            return new LegacyCajaVentasSummary
            {
                CantidadVentas = row.CantidadVentas,
                TotalVentasArs = RoundCaja(row.TotalVentasArs),
                PrimeraFecha = row.PrimeraFecha,
                UltimaFecha = row.UltimaFecha
            };
        }

        /// <summary>
        /// Builds the error text from the single sample currency and rate chosen in SQL. For
        /// example, FilasInvalidas 3, MonedaInvalida "USD" and rate 0.5 give "3 ventas en USD sin
        /// cotización histórica válida (cotización registrada: 0.5)". A null rate prints as 0.
        /// </summary>
        private static string BuildLegacyCajaIncompleteMessage(LegacyCajaVentasSummaryRaw row, string localCurrencyCode)
        {
            var moneda = string.IsNullOrWhiteSpace(row.MonedaInvalida) ? "(sin moneda)" : row.MonedaInvalida;
            string cantidad = row.FilasInvalidas == 1 ? "1 venta" : $"{row.FilasInvalidas} ventas";
            string detalle = moneda is "USD" or "DOL"
                ? $"en {moneda} sin cotización histórica válida (cotización registrada: {row.CotizacionInvalida.GetValueOrDefault().ToString("0.##", CultureInfo.InvariantCulture)})"
                : $"en {moneda}, una moneda distinta de la del negocio ({localCurrencyCode})";

            return $"El informe de caja no puede consolidar las ventas históricas sin sesión de caja: hay {cantidad} {detalle}. " +
                   "Corregí esos comprobantes o consultá con soporte antes de generar el informe.";
        }

        /// <summary>
        /// Totals per payment method in ARS, plus raw totals per currency, for the scoped sales. A
        /// positive saldo a favor is counted under its own "Saldo a Favor" method, and NetDueArs
        /// receives that same clamped amount.
        /// </summary>
        private async Task<(List<MetodoPagoTotal> Metodos, List<MonedaTotal> Monedas)> GetMetodoPagoYMonedasInternalAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId, long? cajaSesionId, int? sucursalId, CancellationToken cancellationToken)
        {
            string sqlMetodo = @"SELECT MetodoPago, TotalFinal, MonedaId, MonedaCotizacion, COALESCE(SaldoFavor, 0) AS SaldoFavor
                                 FROM Ventas
                                 WHERE FechaHora BETWEEN @Desde AND @Hasta
                                   AND " + CajaUsuarioScopeSql("CajaSesionId", "VendedorId", "@VendedorId") + @"
                                   AND (@CajaSesionId IS NULL OR CajaSesionId = @CajaSesionId)
                                   AND (@SucursalId IS NULL OR COALESCE(SucursalId, 1) = @SucursalId)
                                   AND COALESCE(EsPresupuesto, 0) = 0";
            var rango = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            var rows = await QueryReadAsync<MetodoPagoRow>(sqlMetodo, new { Desde = rango.Desde, Hasta = rango.Hasta, VendedorId = vendedorId, CajaSesionId = cajaSesionId, SucursalId = sucursalId }, cancellationToken, nameof(GetMetodoPagoYMonedasInternalAsync));

            // The case-insensitive comparer merges names such as "efectivo" and "Efectivo" into
            // one entry, and the first spelling seen is the one kept.
            var dict = new Dictionary<string, MetodoPagoTotal>(StringComparer.OrdinalIgnoreCase);
            // Local accumulator. A blank method name goes under "Desconocido", and the entry is
            // created at zero on first use.
            void Sumar(string metodo, decimal monto)
            {
                if (string.IsNullOrWhiteSpace(metodo))
                    metodo = "Desconocido";
                if (!dict.TryGetValue(metodo, out var item))
                {
                    item = new MetodoPagoTotal { MetodoPago = metodo, Total = 0 };
                    dict[metodo] = item;
                }
                item.Total += monto;
            }

            foreach (var r in rows)
            {
                // The rate applies only to sales that IsUsd recognizes; any other currency uses 1.
                decimal cotRow = SaleAmountsHelper.IsUsd(r.MonedaId) ? r.MonedaCotizacion : 1;
                // A negative SaldoFavor is clamped to 0, so it neither creates a "Saldo a Favor"
                // entry nor raises the net due.
                decimal saldoFavor = Math.Max(0m, r.SaldoFavor);
                if (saldoFavor > 0)
                    Sumar("Saldo a Favor", saldoFavor);
                decimal netoREnMedioPago = SaleAmountsHelper.NetDueArs(r.TotalFinal, saldoFavor, r.MonedaId, r.MonedaCotizacion);

                // A MetodoPago that starts with "[" is read as a JSON array of PagoDetalle (split
                // payment); any other text is a single method name.
                if (!string.IsNullOrWhiteSpace(r.MetodoPago) && r.MetodoPago.TrimStart().StartsWith("[", StringComparison.Ordinal))
                {
                    try
                    {
                        var detalles = JsonSerializer.Deserialize<List<PagoDetalle>>(r.MetodoPago) ?? new();
                        var montosEnMedioPago = detalles
                            .Where(p => !string.IsNullOrWhiteSpace(p.Metodo))
                            .Select(p =>
                            {
                                decimal monto = p.Monto;
                                if (SaleAmountsHelper.IsUsd(r.MonedaId))
                                    monto *= cotRow;

                                return new
                                {
                                    Metodo = p.Metodo.Trim(),
                                    Monto = monto
                                };
                            })
                            .ToList();

                        // With one named part, the whole net due is booked to it and the part's
                        // own Monto is ignored. With several parts, each is booked with its own
                        // Monto converted to ARS. For example, a USD sale at rate 1000 with parts
                        // of 10 and 5 adds 10000 and 5000. With no named parts, the net due goes
                        // to "Desconocido".
                        if (montosEnMedioPago.Count == 1)
                        {
                            Sumar(montosEnMedioPago[0].Metodo, netoREnMedioPago);
                        }
                        else if (montosEnMedioPago.Count > 1)
                        {
                            foreach (var pago in montosEnMedioPago)
                                Sumar(pago.Metodo, pago.Monto);
                        }
                        else
                        {
                            Sumar("Desconocido", netoREnMedioPago);
                        }
                    }
                    catch
                    {
                        // JSON that cannot be parsed still counts: the net due goes to
                        // "Desconocido", so the row is not lost.
                        Sumar("Desconocido", netoREnMedioPago);
                    }
                }
                else
                {
                    Sumar(string.IsNullOrWhiteSpace(r.MetodoPago) ? "Desconocido" : r.MetodoPago.Trim(), netoREnMedioPago);
                }
            }

            // Methods are listed from the largest total to the smallest.
            var metodos = dict.Values.OrderByDescending(x => x.Total).ToList();
            // Currency totals sum the raw TotalFinal in each sale's own currency, with no rate and
            // no saldo a favor deduction. The grouping uses MonedaId exactly as stored, so case or
            // spacing differences make separate groups.
            var monedas = rows
                .GroupBy(r => r.MonedaId)
                .Select(g => new MonedaTotal { Moneda = g.Key, Total = g.Sum(x => x.TotalFinal) })
                .ToList();

            return (metodos, monedas);
        }

        /// <summary>
        /// A note is pending when its state, trimmed and compared case-insensitively, is
        /// "pendiente" or "p". A null state is not pending.
        /// </summary>
        private static bool EsNotaPendienteCaja(string? estado)
        {
            return estado != null && (
                estado.Trim().Equals("pendiente", StringComparison.OrdinalIgnoreCase) ||
                estado.Trim().Equals("p", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the credit and debit note headers in scope, together with the issuing sale's IVA
        /// condition. When incluirPendientesParaEfectivo is true, the accepted states are widened
        /// to include pending notes.
        /// </summary>
        private async Task<List<NotaCajaRaw>> GetNotasCabecerasFinancierasAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId, long? cajaSesionId, int? sucursalId, CancellationToken cancellationToken, bool incluirPendientesParaEfectivo = false)
        {
            var estadosSql = incluirPendientesParaEfectivo ? "'emitida', 'a', 'aprobada', 'autorizada', 'pendiente', 'p'" : NotaEstadosAceptadosSql;
            // The note items table is created if needed before any note query runs.
            await EnsureNotaItemsTableAsync(cancellationToken);

            // El reporte recibe rangos en hora local de Argentina; las tablas guardan UTC.
            var desde = fechaDesde;
            var hasta = fechaHasta;

            // A reversed range is swapped, so the query still returns the notes between the two
            // dates.
            if (hasta < desde)
            {
                var tmp = hasta;
                hasta = desde;
                desde = tmp;
            }

            // Convertir rango local a UTC considerando caja/notas guardadas en UTC.
            var desdeUtc = ArgentinaTimeHelper.FromArgentinaLocalToUtc(desde);
            var hastaUtc = ArgentinaTimeHelper.FromArgentinaLocalToUtc(hasta);
            // The UTC bounds are formatted as text and compared against CajaFechaTextoSql of
            // n.CreatedUtc, so both sides must use the same text format for the comparison to
            // order correctly.
            var desdeStr = desdeUtc.ToString("yyyy-MM-dd HH:mm:ss");
            var hastaStr = hastaUtc.ToString("yyyy-MM-dd HH:mm:ss");

            // The LEFT JOIN keeps notes with no sale; those notes get a null seller and fall back
            // to the configured emitter condition. A blank Estado is treated as 'Emitida'. The
            // branch comes from the note, then from the sale, then defaults to 1.
            string sql = $@"SELECT
                        n.Id,
                        n.CreatedUtc,
                        n.TipoNota,
                        n.EsFiscal AS EsFiscalFlag,
                        n.Letra,
                        n.TipoCbte,
                        n.Total,
                        n.MonedaId,
                        n.MonedaCotizacion,
                        n.MetodoPago,
                        n.ModalidadCredito,
                        n.SaldoAFavorEnVentaId,
                        n.Estado,
                        COALESCE(NULLIF(v.EmisorCondicionIva, ''), @CondicionIvaEmisorFallback) AS EmisorCondicionIva
                    FROM NotasAfip n
                    LEFT JOIN Ventas v ON v.Id = n.VentaId
                    WHERE n.CreatedUtc IS NOT NULL
                      AND {CajaFechaTextoSql("n.CreatedUtc")} >= @DesdeUtc
                      AND {CajaFechaTextoSql("n.CreatedUtc")} <= @HastaUtc
                      AND {CajaUsuarioScopeSql("n.CajaSesionId", "v.VendedorId", "@VendedorId")}
                      AND (@CajaSesionId IS NULL OR n.CajaSesionId = @CajaSesionId)
                      AND LOWER(COALESCE(NULLIF(TRIM(n.Estado), ''), 'Emitida')) IN ({estadosSql})
                      AND (@SucursalId IS NULL OR COALESCE(n.SucursalId, v.SucursalId, 1) = @SucursalId);";

            return await QueryReadAsync<NotaCajaRaw>(
                sql,
                new
                {
                    DesdeUtc = desdeStr,
                    HastaUtc = hastaStr,
                    VendedorId = vendedorId,
                    CajaSesionId = cajaSesionId,
                    SucursalId = sucursalId,
                    CondicionIvaEmisorFallback = GetCondicionIvaEmisorFallback()
                },
                cancellationToken,
                nameof(GetNotasCabecerasFinancierasAsync));
        }

        /// <summary>
        /// Signed ARS effect of a note: credit notes are positive, debit notes negative, and any
        /// other type is 0. A zero or negative converted total gives 0. For example, a credit note
        /// converting to 500 returns 500, and a debit note of the same amount returns -500.
        /// </summary>
        private static decimal GetNotaCreditoNetoArs(NotaCajaRaw fila)
        {
            // TipoNota is compared case-insensitively and without trimming, so a value with
            // surrounding spaces matches neither type.
            bool esCredito = string.Equals(fila.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase);
            bool esDebito = string.Equals(fila.TipoNota, "Debito", StringComparison.OrdinalIgnoreCase);

            if (!esCredito && !esDebito)
            {
                return 0m;
            }

            decimal totalArs = ToArsMovimiento(fila.MonedaId, fila.MonedaCotizacion, fila.Total);

            if (totalArs <= 0)
            {
                return 0m;
            }

            if (esCredito)
            {
                return totalArs;
            }

            if (esDebito)
            {
                return -totalArs;
            }

            return 0m;
        }

    }
}
