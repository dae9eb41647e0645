/*
 * Builds the sales reports for this helper class: profit by category or brand, sale counts,
 * payment-method totals, header summaries, per-sale analytics, credit-note totals and products
 * with no sales. Most queries filter by a date range, skip quotes (EsPresupuesto) and, when
 * operational data is scoped by branch, keep only the current branch. BuildVentasNormalizadasCte
 * produces a chain of CTEs that convert each sale to ARS and work out item totals, surcharges and
 * VAT. The header and analytics queries then append their own final SELECT to that chain. Any
 * caller of the CTE must bind Desde, Hasta, VendedorId and EmisorGeneraCreditoFiscalFallback,
 * because the SQL references all four.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        // ── Ganancia agrupada por categoría o marca ───────────────────────────
        /// <summary>
        /// Agrega ventas y ganancia neta por categoría o por marca.
        /// Retorna: (nombre, ventas, gananciaNeta) ordenado por gananciaNeta desc.
        /// </summary>
        public async Task<List<(string Nombre, decimal Ventas, decimal Ganancia)>>
            GetGananciaAgrupadaAsync(DateTime fechaDesde, DateTime fechaHasta,
                string groupBy, CancellationToken cancellationToken = default)
        {
            // The comparison ignores case, so "marca" and "MARCA" are both accepted; any value
            // other than Categoria or Marca throws before a query runs.
            var porCategoria = groupBy.Equals("Categoria", StringComparison.OrdinalIgnoreCase);
            if (!porCategoria && !groupBy.Equals("Marca", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Agrupación no válida.", nameof(groupBy));

            // One report with rankings enabled feeds both branches: the category path uses its
            // ready-made PorCategoria groups, and the brand path rebuilds its groups from
            // PorProducto.
            var reporte = await GetGananciaReporteAsync(
                CrearConsultaGananciaPeriodo(fechaDesde, fechaHasta, incluirRankings: true),
                cancellationToken);

            if (porCategoria)
            {
                // Sorts by profit, highest first, and breaks ties by name without regard to case;
                // the category values are returned as the report holds them, with no rounding
                // here.
                return reporte.PorCategoria
                    .OrderByDescending(g => g.Ganancia)
                    .ThenBy(g => g.Nombre, StringComparer.CurrentCultureIgnoreCase)
                    .Select(g => (g.Nombre, g.Ventas, g.Ganancia))
                    .ToList();
            }

            // Looks up brand metadata, keyed by ProductoId, only for the products in the report,
            // so each product line below can find its brand.
            var metadataProductos = await GetGananciaProductosArticuloMarcaAsync(
                reporte.PorProducto, cancellationToken);
            var porMarca = new Dictionary<string, (string Nombre, decimal Ventas, decimal Ganancia)>(
                StringComparer.OrdinalIgnoreCase);

            foreach (var producto in reporte.PorProducto)
            {
                // A product with no ProductoId, or one missing from the metadata, gets a null
                // brand and ends up in the "Sin Marca" bucket.
                var marcaReal = producto.ProductoId.HasValue
                    && metadataProductos.TryGetValue(producto.ProductoId.Value, out var metadata)
                        ? metadata.Marca
                        : null;
                // Trimming, together with the OrdinalIgnoreCase dictionary, merges spellings such
                // as "Acme " and "ACME" into one bucket, and the name shown is the first trimmed
                // spelling met.
                var marca = string.IsNullOrWhiteSpace(marcaReal) ? "Sin Marca" : marcaReal.Trim();

                // When the key is missing, TryGetValue leaves actual as the default tuple (null
                // name, zero totals), so the first product starts from zero and Nombre ?? marca
                // supplies the name.
                porMarca.TryGetValue(marca, out var actual);
                porMarca[marca] = (
                    actual.Nombre ?? marca,
                    actual.Ventas + producto.Ventas,
                    actual.Ganancia + producto.Ganancia);
            }

            // Sorting uses the unrounded sums, and each value is then rounded to 2 decimals away
            // from zero, so 10.005 becomes 10.01 and -10.005 becomes -10.01.
            return porMarca.Values
                .OrderByDescending(g => g.Ganancia)
                .ThenBy(g => g.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => (
                    g.Nombre,
                    Math.Round(g.Ventas, 2, MidpointRounding.AwayFromZero),
                    Math.Round(g.Ganancia, 2, MidpointRounding.AwayFromZero)))
                .ToList();
        }

        /// <summary>Cantidad de ventas en el rango (para advertencia de DataGrid grande).</summary>
        public async Task<int> GetVentasCountAsync(DateTime fechaDesde, DateTime fechaHasta,
            CancellationToken cancellationToken = default)
        {
            (fechaDesde, fechaHasta) = NormalizeInclusiveDateTimeRange(fechaDesde, fechaHasta);
            // The bounds are bound as text in "yyyy-MM-dd HH:mm:ss" format after inclusive
            // normalization, so BETWEEN compares FechaHora with these strings, not with the UTC
            // values the other queries in this class use.
            var parameters = new DynamicParameters();
            parameters.Add("Desde", fechaDesde.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            parameters.Add("Hasta", fechaHasta.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            var operationalSucursalFilter = string.Empty;
            // The branch clause and its parameter are added together, only when scoping applies,
            // so the SQL never references a parameter that was not bound.
            if (ShouldScopeOperationalDataBySucursal())
            {
                operationalSucursalFilter = $" AND {BuildOperationalSucursalScopeClause("Ventas", "SucursalId")}";
                AddOperationalSucursalScopeParameter(parameters);
            }
            const string sqlTemplate = @"SELECT COUNT(Id) FROM Ventas
                           WHERE FechaHora BETWEEN @Desde AND @Hasta{0}";
            // With no scoping, {0} is replaced by an empty string and the query ends at the date
            // condition.
            var sql = string.Format(sqlTemplate, operationalSucursalFilter);
            var count = await ExecuteScalarAsync<int?>(sql, parameters, cancellationToken, nameof(GetVentasCountAsync));
            // A null scalar becomes 0, so an empty range returns 0.
            return count ?? 0;
        }

        /// <summary>
        /// Wraps one article and brand pair in a one-item batch and reuses the multi-product query;
        /// if no result comes back, it returns (0, 0).
        /// </summary>
        public async Task<(decimal Ventas, decimal Ganancia)> GetGananciaProductoAsync(string articulo, string marca,
            DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default)
        {
            var resultados = await GetGananciasProductosAsync(
                new[] { (articulo, marca) }, fechaDesde, fechaHasta, cancellationToken);
            return resultados.Count > 0 ? resultados[0] : (0m, 0m);
        }

        /// <summary>Single query: groups ventas by MetodoPago for the date range.</summary>
        public async Task<List<MetodoPagoTotal>> GetMetodoPagoSummaryAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, CancellationToken cancellationToken = default)
        {
            // Nota: Como no podemos hacer GROUP BY fácilmente de un campo multipago JSON y además convertir monedas a ARS dinámicamente en SQL plano simple, 
            // la forma más segura y precisa es traer las ventas, deserializar el JSON y mapear en C#.
            // Para rendimiento, seleccionamos solo las columnas necesarias.
            var operationalSucursalFilter = string.Empty;
            // Only the SQL clause depends on scoping here; the scope parameter is added further
            // down in every case.
            if (ShouldScopeOperationalDataBySucursal())
            {
                operationalSucursalFilter = $" AND {BuildOperationalSucursalScopeClause("Ventas", "SucursalId")}";
            }

            // A null @VendedorId turns the seller condition off, quotes are left out, and a null
            // SaldoFavor is read as 0 so the arithmetic below never sees null.
            const string sqlTemplate = @"SELECT MetodoPago, TotalFinal, MonedaId, MonedaCotizacion, COALESCE(SaldoFavor, 0) AS SaldoFavor
                         FROM   Ventas
                         WHERE  FechaHora BETWEEN @Desde AND @Hasta
                                AND (@VendedorId IS NULL OR VendedorId = @VendedorId)
                                AND COALESCE(EsPresupuesto, 0) = 0
                                {0}";
            var sql = string.Format(sqlTemplate, operationalSucursalFilter);

            // The range is normalized to UTC values and bound as typed parameters, not as
            // formatted strings.
            var (desde, hasta) = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            var parameters = new DynamicParameters();
            parameters.Add("Desde", desde);
            parameters.Add("Hasta", hasta);
            parameters.Add("VendedorId", vendedorId, DbType.Int32);
            AddOperationalSucursalScopeParameter(parameters);

            // Rows are grouped in memory: dict holds one MetodoPagoTotal per method name, ignoring
            // case, and the local function Acumular fills it.
            var rows = await QueryReadAsync<MetodoPagoRow>(sql, parameters, cancellationToken, nameof(GetMetodoPagoSummaryAsync));

            var dict = new Dictionary<string, MetodoPagoTotal>(StringComparer.OrdinalIgnoreCase);

            foreach (var r in rows)
            {
                // The currency flag only affects amounts read from the payment JSON; the net
                // amount goes through NetDueArs with the currency and exchange rate.
                var isUsd = SaleAmountsHelper.IsUsd(r.MonedaId);

                // A negative SaldoFavor is clamped to 0. A positive one is counted as its own
                // "Saldo a Favor" method and is also passed to NetDueArs together with the sale
                // total.
                var saldoFavorAplicado = Math.Max(0m, r.SaldoFavor);
                if (saldoFavorAplicado > 0m)
                {
                    Acumular("Saldo a Favor", saldoFavorAplicado);
                }

                // metodosNeto is the single ARS figure for the sale. It is used when the sale has
                // one payment method, a plain-text method, or a payment field that cannot be read.
                var metodosNeto = SaleAmountsHelper.NetDueArs(
                    r.TotalFinal,
                    saldoFavorAplicado,
                    r.MonedaId,
                    r.MonedaCotizacion);

                // Only a value whose first non-blank character is "[" is treated as a JSON list of
                // payments; any other non-blank text is used as the method name.
                if (!string.IsNullOrWhiteSpace(r.MetodoPago) && r.MetodoPago.TrimStart().StartsWith("["))
                {
                    try
                    {
                        // A JSON null gives an empty list, which falls to the "Desconocido" branch
                        // below.
                        var pagos = JsonSerializer.Deserialize<List<PagoDetalle>>(r.MetodoPago) ?? new List<PagoDetalle>();
                        // Entries with a blank method are dropped. For a USD sale each amount is
                        // multiplied by the exchange rate, so 60 USD at a rate of 1000 becomes
                        // 60000 ARS.
                        var parsed = pagos
                            .Where(p => !string.IsNullOrWhiteSpace(p.Metodo))
                            .Select(p =>
                            {
                                var montoArs = p.Monto;
                                if (isUsd)
                                    montoArs *= r.MonedaCotizacion;
                                return (Metodo: p.Metodo.Trim(), Monto: montoArs);
                            })
                            .ToList();
                        // With one method, the whole net amount goes to it and the JSON amount is
                        // ignored. With several, each JSON amount is added separately, so a sale
                        // paid 60/40 in USD at 1000 adds 60000 and 40000 and raises both counts by
                        // one.
                        if (parsed.Count == 1)
                            Acumular(parsed[0].Metodo, metodosNeto);
                        else if (parsed.Count > 1)
                        {
                            foreach (var (metodo, monto) in parsed)
                                Acumular(metodo, monto);
                        }
                        else
                            Acumular("Desconocido", metodosNeto);
                    }
                    catch
                    {
                        // Any deserialization error sends the sale's whole net amount to
                        // "Desconocido" and does not stop the loop.
                        Acumular("Desconocido", metodosNeto);
                    }
                }
                else
                {
                    // Plain-text names are used untrimmed as keys, so "Efectivo" and "efectivo"
                    // share one entry, while "Efectivo " gets its own.
                    Acumular(string.IsNullOrWhiteSpace(r.MetodoPago) ? "Desconocido" : r.MetodoPago, metodosNeto);
                }
            }

            // Credit-note impacts are applied after the sales. If loading them fails, a warning is
            // logged and the totals built from sales alone are returned.
            try
            {
                var notasCaja = await GetNotasResumenCajaInternalAsync(
                    fechaDesde, fechaHasta, vendedorId, cajaSesionId: null, sucursalId: GetOperationalSucursalIdForNotas(), cancellationToken: cancellationToken);

                foreach (var impacto in notasCaja.ImpactosPorMetodoPago)
                {
                    // Blank method names and deltas within ±0.0005 are skipped.
                    if (string.IsNullOrWhiteSpace(impacto.MetodoPago) || Math.Abs(impacto.TotalDelta) <= 0.0005m)
                        continue;

                    // An existing method only has its total changed by the delta, and its count
                    // stays as it was; a new method takes its count from CantidadMovimientos.
                    if (dict.TryGetValue(impacto.MetodoPago, out var actual))
                    {
                        actual.Total += impacto.TotalDelta;
                    }
                    else
                    {
                        dict[impacto.MetodoPago] = new MetodoPagoTotal
                        {
                            MetodoPago = impacto.MetodoPago,
                            Cantidad = impacto.CantidadMovimientos,
                            Total = impacto.TotalDelta
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "Informes",
                    "MetodoPagoNotas",
                    "No se pudo aplicar el impacto de notas al resumen de métodos de pago.",
                    "WARN",
                    extra: new Dictionary<string, string?> { ["Error"] = ex.Message });
            }

            // Cantidad counts one per addition for each method name, starting at 1 per new key.
            // Later additions also add to Total.
            void Acumular(string nombre, decimal monto)
            {
                // The local function writes into dict, declared above it; a C# local function can
                // be called before the line where it is declared.
                if (dict.TryGetValue(nombre, out var e))
                {
                    e.Cantidad++;
                    e.Total += monto;
                }
                else
                {
                    dict[nombre] = new MetodoPagoTotal { MetodoPago = nombre, Cantidad = 1, Total = monto };
                }
            }

            // Methods whose total nets to within ±0.0005 are dropped, so a method with a 500 sale
            // and a -500 note does not appear. The rest are sorted by total, highest first.
            return dict.Values
                .Where(m => Math.Abs(m.Total) > 0.0005m)
                .OrderByDescending(m => m.Total)
                .ToList();
        }

        private static string GetCondicionIvaEmisorFallback()
        {
            // Reads the issuer's VAT condition from the application settings and normalizes it
            // with IvaHelper; it is used when a sale has no condition of its own.
            return IvaHelper.NormalizarCondicionIvaEmisor(Properties.Settings.Default.CondicionIvaEmisor);
        }

        private static bool EmisorGeneraCreditoFiscal(string? condicionIva)
        {
            // A blank condition counts as generating fiscal credit; the SQL fallback parameter
            // gets its value from this result.
            if (string.IsNullOrWhiteSpace(condicionIva))
                return true;

            // Both substrings must appear after upper-casing, so "Responsable Inscripto" returns
            // true and "Monotributo" returns false, the same rule as the LIKE tests in the CTE.
            var normalizada = condicionIva.Trim().ToUpperInvariant();
            return normalizada.Contains("RESPONSABLE", StringComparison.Ordinal)
                   && normalizada.Contains("INSCRIP", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true only for types 11, 12 and 13 and false for null, matching the CTE branch
        /// that sets EmisorGeneraCreditoFiscal to 0 for those types.
        /// </summary>
        private static bool TipoComprobanteSinCreditoFiscal(int? tipoCbte)
            => tipoCbte.HasValue && tipoCbte.Value is 11 or 12 or 13;

        /// <summary>
        /// Returns the CTE chain followed by selectSql, so the caller's SELECT can read
        /// VentasFiltradas, VentasNormalizadas and the CTEs in between.
        /// </summary>
        private static string BuildVentasNormalizadasCte(string selectSql, string? ventasWhereExtra = null)
        {
            // Base filter: date range and no quotes. Every later CTE reads sales only through
            // VentasFiltradas.
            var ventasWhere = "WHERE  FechaHora BETWEEN @Desde AND @Hasta AND COALESCE(EsPresupuesto,0) = 0";
            if (ShouldScopeOperationalDataBySucursal())
            {
                // A null SucursalId is treated as branch 1, and the scoped branch id is written
                // into the SQL text, not bound as a parameter.
                ventasWhere += $" AND COALESCE(SucursalId, 1) = {GetScopedOperationalSucursalId()}";
            }
            // The extra filter is wrapped in parentheses so an OR inside it stays grouped.
            // "@VendedorId IS NULL OR VendedorId = @VendedorId" would otherwise bind only its
            // second half to the date filter.
            if (!string.IsNullOrWhiteSpace(ventasWhereExtra))
                ventasWhere += " AND (" + ventasWhereExtra + ")";

            // Items are summed per sale, both in ARS and divided back into the sale currency, and
            // lines named "recargo" are summed apart. Sales with AFIP invoices get EsFiscal 1 and
            // their largest invoice VAT. In the sale currency, TotalFinal + Descuento - items,
            // when positive, is converted and added to the recargo lines: 1100 + 0 - 1000 adds
            // 100. FactorAjuste is TotalFinalArs / TotalItemsArs, so 900/1000 gives 0.9, and it is
            // 1 when items are 0 or less.
            return @"
                WITH VentasFiltradas AS (
                    SELECT Id, MonedaId, MonedaCotizacion, TotalFinal, COALESCE(SaldoFavor, 0) AS SaldoFavor, Descuento, TotalIva, EmisorCondicionIva, TipoComprobanteAfip
                    FROM   Ventas
                    " + ventasWhere + @"
                ),
                TotalesPorVenta AS (
                    SELECT
                        vi.VentaId,
                        SUM(vi.Importe) AS TotalItems,
                        SUM(ROUND(vi.Importe / CASE WHEN vf.MonedaId IN ('USD', 'DOL')
                            AND vf.MonedaCotizacion > 0 THEN vf.MonedaCotizacion ELSE 1 END, 2)) AS TotalItemsMoneda,
                        SUM(vi.MontoIvaItem)          AS TotalIva,
                        SUM(CASE WHEN LOWER(TRIM(vi.Articulo)) = 'recargo' THEN vi.Importe ELSE 0 END) AS TotalRecargos
                    FROM   VentaItems vi
                    INNER JOIN VentasFiltradas vf ON vf.Id = vi.VentaId
                    GROUP  BY vi.VentaId
                ),
                IvaAfipPorVenta AS (
                    SELECT
                        fa.VentaId,
                        1 AS EsFiscal,
                        MAX(fa.TotalIVA) AS TotalIVA
                    FROM   FacturasAfip fa
                    WHERE  fa.VentaId IN (SELECT Id FROM VentasFiltradas)
                    GROUP  BY fa.VentaId
                ),
                VentasNormalizadasBase AS (
                    SELECT
                        vf.Id,
                        vf.MonedaId,
                        vf.MonedaCotizacion,
                        vf.EmisorCondicionIva,
                        vf.TipoComprobanteAfip,
                        CASE vf.MonedaId
                            WHEN 'USD' THEN vf.TotalFinal * vf.MonedaCotizacion
                            ELSE            vf.TotalFinal
                        END                                   AS TotalFinalArs,
                        CASE vf.MonedaId
                            WHEN 'USD' THEN vf.Descuento * vf.MonedaCotizacion
                            ELSE            vf.Descuento
                        END                                   AS DescuentoArs,
                        CASE vf.MonedaId
                            WHEN 'USD' THEN COALESCE(tv.TotalItems, 0) * vf.MonedaCotizacion
                            ELSE            COALESCE(tv.TotalItems, 0)
                        END                                   AS TotalItemsArs,
                        CASE
                            WHEN ROUND(vf.TotalFinal + COALESCE(vf.Descuento, 0) - COALESCE(tv.TotalItemsMoneda, 0), 2) > 0
                            THEN ROUND(vf.TotalFinal + COALESCE(vf.Descuento, 0) - COALESCE(tv.TotalItemsMoneda, 0), 2) *
                                CASE WHEN vf.MonedaId IN ('USD', 'DOL') THEN vf.MonedaCotizacion ELSE 1 END
                                + COALESCE(tv.TotalRecargos, 0)
                            ELSE COALESCE(tv.TotalRecargos, 0)
                        END                                   AS TotalRecargosArs,
                        CASE vf.MonedaId
                            WHEN 'USD' THEN COALESCE(tv.TotalIva, 0) * vf.MonedaCotizacion
                            ELSE            COALESCE(tv.TotalIva, 0)
                        END                                   AS TotalIvaArs,
                        CASE
                            WHEN vf.TotalIva IS NULL THEN NULL
                            WHEN vf.MonedaId = 'USD' THEN vf.TotalIva * vf.MonedaCotizacion
                            ELSE vf.TotalIva
                         END                                   AS TotalIvaVentaArs,
                        CASE
                            WHEN fa.TotalIVA IS NULL THEN NULL
                            WHEN vf.MonedaId = 'USD' THEN fa.TotalIVA * vf.MonedaCotizacion
                            ELSE fa.TotalIVA
                        END                                   AS TotalIvaAfipArs,
                        COALESCE(fa.EsFiscal, 0)               AS EsFiscal,
                        CASE
                            WHEN COALESCE(vf.TipoComprobanteAfip, 0) IN (11, 12, 13) THEN 0
                            WHEN NULLIF(TRIM(vf.EmisorCondicionIva), '') IS NULL THEN @EmisorGeneraCreditoFiscalFallback
                            WHEN UPPER(vf.EmisorCondicionIva) LIKE '%RESPONSABLE%'
                             AND UPPER(vf.EmisorCondicionIva) LIKE '%INSCRIP%' THEN 1
                            ELSE 0
                        END                                   AS EmisorGeneraCreditoFiscal
                    FROM   VentasFiltradas vf
                    LEFT JOIN TotalesPorVenta tv ON tv.VentaId = vf.Id
                    LEFT JOIN IvaAfipPorVenta fa ON fa.VentaId = vf.Id
                ),
                VentasNormalizadas AS (
                    SELECT
                        *,
                        CASE
                            WHEN TotalItemsArs <= 0 THEN 1
                            ELSE TotalFinalArs / NULLIF(TotalItemsArs, 0)
                        END                                   AS FactorAjuste,
                        CASE
                            WHEN MonedaId = 'USD' THEN MonedaCotizacion
                            ELSE 1
                        END                                   AS FactorMonedaArs
                    FROM   VentasNormalizadasBase
                )
            " + selectSql;
        }

        /// <summary>
        /// Resumen de cabecera de ventas sobre el CTE normalizado: cantidad, bruto, descuentos, neto y recargos en ARS.
        /// </summary>
        public async Task<VentasCabeceraSummary> GetVentasCabeceraSummaryAsync(
            DateTime fechaDesde,
            DateTime fechaHasta,
            int? vendedorId = null,
            CancellationToken cancellationToken = default)
        {
            // Gross is net plus discount, discounts are summed as absolute values, and with no
            // matching sales COUNT gives 0 and the COALESCE calls turn null sums into 0.
            const string sqlCabecera = @"
                SELECT
                    COUNT(*)                                                     AS Count,
                    COALESCE(SUM(TotalFinalArs + COALESCE(DescuentoArs, 0)), 0)  AS TotalBruto,
                    COALESCE(SUM(ABS(DescuentoArs)), 0)                          AS TotalDescuentos,
                    COALESCE(SUM(TotalFinalArs), 0)                              AS TotalNeto,
                    COALESCE(SUM(TotalRecargosArs), 0) AS TotalRecargos
                FROM   VentasNormalizadas;";

            // The seller filter goes through the CTE's parenthesized extra filter, and a null
            // seller id turns it off.
            var sql = BuildVentasNormalizadasCte(
                sqlCabecera,
                "@VendedorId IS NULL OR VendedorId = @VendedorId");
            var (desde, hasta) = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            // EmisorGeneraCreditoFiscalFallback must be bound because the CTE references it for
            // sales without their own VAT condition.
            var parameters = new
            {
                Desde = desde,
                Hasta = hasta,
                VendedorId = vendedorId,
                EmisorGeneraCreditoFiscalFallback = EmisorGeneraCreditoFiscal(GetCondicionIvaEmisorFallback()) ? 1 : 0
            };

            // The aggregate returns a single row. FirstOrDefault gives a zeroed tuple if nothing
            // comes back, and the long count is cast to int.
            var t = (await QueryReadAsync<(long Count, decimal? TotalBruto, decimal? TotalDescuentos, decimal? TotalNeto, decimal? TotalRecargos)>(
                sql,
                parameters,
                cancellationToken,
                nameof(GetVentasCabeceraSummaryAsync))).FirstOrDefault();
            return new VentasCabeceraSummary(
                (int)t.Count,
                t.TotalBruto ?? 0m,
                t.TotalDescuentos ?? 0m,
                t.TotalNeto ?? 0m,
                t.TotalRecargos ?? 0m
            );
        }

        private string BuildVentasAnalyticsSql()
        {
            // Joins back to Ventas for branch, date, seller and client. Costs are quantity times
            // the unit cost at sale time, with a missing cost taken as 0, summed only over
            // VentasFiltradas. The LEFT JOINs keep sales with no user or no items.
            var sql = BuildVentasNormalizadasCte(@"
                SELECT
                    vn.Id,
                    COALESCE(v.SucursalId, 1)                          AS SucursalId,
                    v.FechaHora,
                    vn.TotalFinalArs                                   AS TotalArs,
                    COALESCE(c.Costo, 0)                               AS CostoArs,
                    v.VendedorId,
                    u.Username                                         AS VendedorNombre,
                    v.ClienteId,
                    v.RazonSocialReceptor                              AS ClienteNombre
                FROM VentasNormalizadas vn
                JOIN Ventas v ON v.Id = vn.Id
                LEFT JOIN Usuarios u ON u.Id = v.VendedorId
                LEFT JOIN (
                    SELECT vi.VentaId, SUM(vi.Cantidad * COALESCE(vi.CostoUnitarioAlVender, 0)) AS Costo
                    FROM VentaItems vi
                    INNER JOIN VentasFiltradas vf ON vf.Id = vi.VentaId
                    GROUP BY vi.VentaId
                ) c ON c.VentaId = vn.Id;",
                "@VendedorId IS NULL OR VendedorId = @VendedorId");
            // The row list and the streamed summary both use this SQL, so changing it affects both
            // methods.
            return sql;
        }

        /// <summary>
        /// Builds the same parameter set as the header summary, including the fiscal-credit
        /// fallback the CTE needs.
        /// </summary>
        private object GetVentasAnalyticsParameters(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId)
        {
            var (desde, hasta) = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            return new { Desde = desde, Hasta = hasta, VendedorId = vendedorId, EmisorGeneraCreditoFiscalFallback = EmisorGeneraCreditoFiscal(GetCondicionIvaEmisorFallback()) ? 1 : 0 };
        }

        /// <summary>
        /// Materializes every analytics row of the range into a list.
        /// </summary>
        public Task<List<VentaAnalyticsRow>> GetVentasAnalyticsRowsAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default, int? vendedorId = null)
        {
            var sql = BuildVentasAnalyticsSql();
            var parameters = GetVentasAnalyticsParameters(fechaDesde, fechaHasta, vendedorId);
            return QueryReadAsync<VentaAnalyticsRow>(sql, parameters, cancellationToken, nameof(GetVentasAnalyticsRowsAsync));
        }

        public Task<VentasAnalyticsResumen> GetVentasAnalyticsResumenAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default)
        {
            // Sends the same query as the row list with no seller filter, but feeds rows to an
            // accumulator and never builds a list.
            var sql = BuildVentasAnalyticsSql();
            var parameters = GetVentasAnalyticsParameters(fechaDesde, fechaHasta, vendedorId: null);

            return ExecuteWithRetryAsync(async connection =>
            {
                // Compares calendar dates only: January 1 to April 1 of a non-leap year is 90
                // days, so the flag passed to the accumulator is false, and one more day makes it
                // true.
                var rangeDays = (fechaHasta.Date - fechaDesde.Date).TotalDays;
                // The accumulator is created inside the delegate, so each time
                // ExecuteWithRetryAsync invokes the delegate it starts from an empty accumulator.
                var accumulator = new VentasAnalyticsAccumulator(rangeDays > 90);

                using var reader = await connection.ExecuteReaderAsync(new CommandDefinition(
                    sql,
                    parameters,
                    flags: CommandFlags.Buffered,
                    cancellationToken: cancellationToken));
                // The row parser is built once from the reader's columns and reused for every row.
                var parse = reader.GetRowParser<VentaAnalyticsRow>();

                while (reader is not null
                    ? await reader.ReadAsync(cancellationToken)
                    : reader.Read())
                {
                    // Cancellation is checked once per row, so a long range can be stopped partway
                    // through.
                    cancellationToken.ThrowIfCancellationRequested();
                    accumulator.Add(parse(reader));
                }

                return accumulator.Complete();
            }, cancellationToken, nameof(GetVentasAnalyticsResumenAsync));
        }

        /// <summary>
        /// Notas de crédito del rango: impacto neto y costo de mercadería, con el signo invertido.
        /// </summary>
        public async Task<(decimal MontoTotalArs, decimal CardMontoArs)> GetNotaCreditoTotalesAsync(
            DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default, int? vendedorId = null)
        {
            // Both values are the negated note totals, so an ImpactoNeto of -300 is reported as
            // 300.
            var notasCaja = await GetNotasResumenCajaInternalAsync(fechaDesde, fechaHasta, vendedorId, cajaSesionId: null, sucursalId: GetOperationalSucursalIdForNotas(), cancellationToken: cancellationToken);
            return (
                MontoTotalArs: -notasCaja.ImpactoNeto,
                CardMontoArs: -notasCaja.CostoMercaderiaDeltaArs);
        }

        /// <summary>
        /// Productos sin ventas en el rango, leídos en una sola consulta.
        /// </summary>
        public async Task<List<ProductoSinVentaRow>> GetProductosSinVentasAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default)
        {
            // Makes one page request with the same range and PageSize 0, and copies the page's
            // items into a new list.
            var page = await GetProductosSinVentasPageAsync(new ProductosSinVentasPageRequest
            {
                Desde = fechaDesde,
                Hasta = fechaHasta,
                PageSize = 0
            }, cancellationToken);
            return page.Items.ToList();
        }
    }
}
