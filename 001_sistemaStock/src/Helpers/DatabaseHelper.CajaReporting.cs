/*
 * Builds the consolidated cash-register report for a date range, optionally narrowed to one
 * register session, seller and branch. It first forces the seller filter to the logged-in seller
 * when one is set, then loads sessions. Next it runs the sales header, tax, payment and item
 * queries over one shared connection and parameter object. When the header reports zero sales but
 * item rows exist, totals are rebuilt from the items; otherwise the payment and tax breakdowns are
 * normalized to the header. Item currency ids are resolved to canonical ids and merged with the
 * payment breakdown, and optional credit notes, cash movements and shift data complete the
 * returned ReporteCajaDto.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Holds a total sold amount and a sale count as one result shape.
        /// </summary>
        private sealed class LegacyCajaVentasSummary
        {
            public decimal TotalVendido { get; set; }
            public int CantidadVentas { get; set; }
        }

        /// <summary>
        /// Only opening the connection observes cancellationToken; every query below is given
        /// CancellationToken.None. cajaSesionId switches session loading from the date range to a
        /// single lookup and also enables the shift section. incluirDetalleProductos turns on the
        /// credit-note and cash-movement queries and the totals that depend on them.
        /// </summary>
        public async Task<ReporteCajaDto> GetCajaReporteConsolidadoAsync(long? cajaSesionId, DateTime fechaDesde, DateTime fechaHasta, int? vendedorId = null, int? sucursalId = null, bool incluirDetalleProductos = false, CancellationToken cancellationToken = default)
        {
            await using var conn = await GetConnectionStateAsync(cancellationToken);
            // Started before any query, so the time logged at the end covers session loading, all
            // queries and currency resolution.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Entregar/vendedor: si el perfil tiene vendedorId configurado, usar ese valor (forzar filtro por vendedor)
            int? authenticatedVendedorId = UsuarioSesionHelper.CurrentVendedorId;
            
            WriteLog($"[ConsultaCaja] Caja sesiÃ³n: {authenticatedVendedorId}");
            
            // A null or non-positive current seller id leaves the caller's vendedorId untouched. A
            // positive one replaces it, so reports run under a seller profile are filtered to that
            // seller.
            if (authenticatedVendedorId > 0)
                vendedorId = authenticatedVendedorId;

            // The resolved branch is used both to filter date-range sessions and as SucursalId
            // inside ventasCtx for the sales queries.
            var scopedSucursalId = DatabaseHelper.ResolveScopedSucursalId(sucursalId);

            // 1) Sesiones
            var sesiones = new List<CajaSesion>();
            // With an explicit session id only that session is loaded. A missing session or a
            // lookup error leaves the list empty, and the report still runs.
            if (cajaSesionId.HasValue)
            {
                try
                {
                    var s = await GetCajaSesionByIdAsync(cajaSesionId.Value);
                    if (s != null)
                        sesiones.Add(s);
                }
                catch (Exception ex)
                {
                    WriteLog($"Error obteniendo caja sesiÃ³n por id: {ex.Message}");
                }
            }
            else
            {
                try
                {
                    // Usar sesión por vigencia de fechas (tiempo de apertura)
                    var loaded = await GetCajasSesionesByDateRangeAsync(fechaDesde, fechaHasta);
                    // A null result keeps the empty list, so the filtering below never runs on
                    // null.
                    if (loaded != null)
                        sesiones = loaded;

                    // Respeta el rango seleccionado en filtros de consulta (incluye df/dt de UI).
                    sesiones = sesiones
                        .Where(s => s.FechaApertura >= fechaDesde && s.FechaApertura <= fechaHasta)
                        .OrderByDescending(s => s.FechaApertura)
                        .ToList();

                    // Branch filtering applies only when a scoped branch resolved; otherwise
                    // sessions from every branch stay.
                    if (scopedSucursalId.HasValue)
                    {
                        sesiones = sesiones
                            .Where(s => SucursalContextHelper.Matches(s.SucursalId, scopedSucursalId))
                            .ToList();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure here is logged and swallowed, and sesiones keeps whatever was
                    // assigned before the throw. The extra Logger entry is skipped when
                    // IsSchemaMissingError recognises the exception.
                    var inner = ex.InnerException?.Message ?? "N/A";
                    WriteLog($"Error obteniendo sesiones por rango: {ex.Message} | Inner: {inner}", isError: true);
                    // Sin sesión no existe tabla/columna de caja: no es error bloqueante para el reporte
                    if (!IsSchemaMissingError(ex))
                        Logger.Log($"[DB] Reporte caja - No se pudieron cargar sesiones (se continúa sin sesión): {ex.Message}", isError: true);
                }
            }

            // 2) Ventas base
            var isMySql = conn is MySqlConnection;
            // One parameter object is shared by the header, tax, item, credit-note and movement
            // queries. UsuarioId becomes 0 when no user is signed in, and Vendedor holds the
            // possibly overridden seller id.
            var ventasCtx = new
            {
                Vendedor = vendedorId,
                Desde = fechaDesde,
                Hasta = fechaHasta,
                UsuarioId = UsuarioSesionHelper.CurrentUserId.GetValueOrDefault(),
                SucursalId = scopedSucursalId
            };

            // 3) Totales y pagos
            var t1 = GetVentasCabeceraSummaryAsync(conn, ventasCtx, vendedorId, fechaDesde, fechaHasta, CancellationToken.None);
            // t1, t2 and t4 are each awaited as soon as they start, so they run one after another
            // on the shared connection. t3 takes no connection and is started without waiting; it
            // is only joined by the WhenAll below.
            await t1;
            var t2 = GetVentasImpuestosReportSummaryAsync(conn, ventasCtx, vendedorId, fechaDesde, fechaHasta, CancellationToken.None);
            await t2;
            var t3 = GetMetodosCajaPagoAsync(cajaSesionId, vendedorId, fechaDesde, fechaHasta, CancellationToken.None);
            var t4 = GetVentasCajaReporteItemsAsync(conn, isMySql, ventasCtx, vendedorId, fechaDesde, fechaHasta, CancellationToken.None);
            await t4;
            Task<NotasCajaResumen>? tNotas = incluirDetalleProductos
                ? GetNotasCajaResumenAsync(conn, ventasCtx, vendedorId, fechaDesde, fechaHasta, CancellationToken.None)
                : null;
            if (tNotas != null)
                await tNotas;
            Task<List<CajaMovimientoResumen>>? tMov = incluirDetalleProductos
                ? GetMovimientosCajaResumenAsync(conn, ventasCtx, vendedorId, fechaDesde, fechaHasta, cajaSesionId, CancellationToken.None)
                : null;

            // The null-forgiving operators hold because tNotas and tMov are both created whenever
            // incluirDetalleProductos is true.
            var tasks = incluirDetalleProductos ? new Task[] { t1, t2, t3, t4, tNotas!, tMov! } : new Task[] { t1, t2, t3, t4 };
            await Task.WhenAll(tasks);

            // Awaiting tasks that have already finished only unwraps their results. t1 yields the
            // header summary with the tax report, t2 the payment methods with per-currency totals,
            // t3 an object exposing TotalVendido, and t4 the sale item rows.
            var (ventasSummary, impuestosReporte) = await t1;
            var (metodosPago, monedasReporte) = await t2;
            var legacySummary = await t3;
            var ventasItems = await t4;

            VentasCabeceraSummary effectiveSummary;
            ReporteCajaImpuestos effectiveImpuestos;
            List<MetodoPagoTotal> effectiveMetodos;
            List<MonedaTotal> effectiveMonedas;
            // Fallback case: the header found no sales yet item rows exist, so summary, taxes and
            // payments are rebuilt from the items, and the payment split also receives t3's
            // TotalVendido. Example: TotalVentas 0 with 3 item rows takes this branch, while
            // TotalVentas 0 with no items keeps the empty header results.
            if (ventasSummary.TotalVentas == 0 && ventasItems.Count > 0)
            {
                effectiveSummary = BuildFallbackSummaryFromItems(ventasItems);
                effectiveImpuestos = BuildFallbackImpuestosFromItems(ventasItems);
                (effectiveMetodos, effectiveMonedas) = BuildFallbackPagosFromItems(ventasItems, legacySummary.TotalVendido);
            }
            else
            {
                // Normal case: header results are used, then the payment and tax breakdowns are
                // adjusted against the header summary. They are passed by ref, so reassigned lists
                // and tax objects replace these locals.
                effectiveSummary = ventasSummary;
                effectiveImpuestos = impuestosReporte;
                effectiveMetodos = metodosPago;
                effectiveMonedas = monedasReporte;

                NormalizeReportePagosToCabecera(ref effectiveMetodos, ref effectiveMonedas, effectiveSummary);
                NormalizeReporteImpuestosToCabecera(ref effectiveImpuestos, effectiveSummary);
            }

            // The first pass labels items without a payment currency as Sin moneda. It also
            // collects the distinct ids of the other items for a single batch lookup.
            var monedaIds = new HashSet<int?>();
            foreach (var item in ventasItems)
            {
                if (!item.PagoMoneda.HasValue)
                    item.PagoMonedaNombre = "Sin moneda";
                else
                    monedaIds.Add(item.PagoMoneda.Value);
            }

            Dictionary<int, int>? monedaMap = null;
            // No lookup runs when no item has a currency.
            if (monedaIds.Count > 0)
            {
                // Resolver IDs de cotizacion a IDs canonicos de moneda (solo una vez)
                monedaMap = await ResolveMonedaIdsAsync(conn, monedaIds, CancellationToken.None);

                // Recalcular PagoMoneda resuelto por item (usando ID cacheado)
                foreach (var item in ventasItems)
                {
                    if (!item.PagoMoneda.HasValue)
                        continue;

                    // Ids found in the batch map are swapped for their canonical id. Ids the map
                    // lacks fall back to one ResolveMonedaIdAsync call per item, whose result also
                    // overwrites PagoMoneda.
                    if (monedaMap.TryGetValue(item.PagoMoneda.Value, out var canonicalId))
                        item.PagoMoneda = canonicalId;
                    else
                        item.PagoMoneda = await ResolveMonedaIdAsync(conn, item.PagoMoneda.Value, CancellationToken.None);
                }
            }

            // Construir MonedaTotal desde items reales vendidos (la fuente de verdad para qué monedas se cobraron)
            var realMonedaTotales = ventasItems
                .Where(i => i.PagoMoneda.HasValue && i.PagoMoneda.Value > 0)
                .GroupBy(i => i.PagoMoneda!.Value)
                .Select(g => new MonedaTotal
                {
                    MonedaId = g.Key,
                    MonedaNombre = g.First().PagoMonedaNombre,
                    Total = g.Sum(i => i.PagoMontoReal ?? i.Subtotal)
                })
                .ToList();

            // realMonedaTotales groups items by a positive resolved currency id and sums
            // PagoMontoReal, or Subtotal when that is null; items with no id or id 0 are dropped.
            // Example: two items in currency 2 with PagoMontoReal 100 and null with Subtotal 50
            // give Total 150. Only breakdown currencies that appear in this set are kept here.
            var monedasQuePagaron = realMonedaTotales.Select(m => m.MonedaId).ToHashSet();
            var monedasConPago = effectiveMonedas
                .Where(m => monedasQuePagaron.Contains(m.MonedaId))
                .ToList();

            // Si se encontraron monedas que pagaron el checkout pero no están en el desglose de VentaPagos, añadirlas
            foreach (var rm in realMonedaTotales)
            {
                // Currencies paid by items but absent from the breakdown are added with their
                // item-derived total. Their name is looked up by id, replacing the first item's
                // name. Breakdown entries that matched keep their own totals.
                if (!monedasConPago.Any(m => m.MonedaId == rm.MonedaId))
                {
                    rm.MonedaNombre = await ResolveMonedaNombreAsync(conn, rm.MonedaId, CancellationToken.None);
                    monedasConPago.Add(rm);
                }
            }

            // Stays 0 unless detail is requested, in which case TotalVendidoNeto equals the header
            // total. Example: a header total of 1000 with notes of 150 gives TotalVendidoNeto 850.
            decimal notasCreditoTotal = 0m;
            if (incluirDetalleProductos && tNotas != null)
            {
                await tNotas;
                notasCreditoTotal = tNotas.Result.TotalNotas;
            }

            // 8) Sesiones y movimientos para totales de caja (opcional)
            var totalEntradas = 0m;
            var totalRetiros = 0m;
            // Movements are split by sign: amounts of 0 or more add to totalEntradas, and negative
            // amounts add to totalRetiros, which therefore stays zero or negative. Example: +500,
            // -200 and 0 give entradas 500 and retiros -200.
            if (incluirDetalleProductos && tMov != null)
            {
                await tMov;
                foreach (var mov in tMov.Result)
                {
                    if (mov.Monto >= 0) totalEntradas += mov.Monto; else totalRetiros += mov.Monto;
                }
            }

            // 9) CajaTurno para reporte de cajeros/turnos (si hay una sola sesiÃ³n con aperturas multi-turno)
            ReporteCajaCajero cajaCajero = null;
            // Shift data is only queried for an explicit session. cajaCajero stays null unless
            // that session has more than one shift.
            if (cajaSesionId.HasValue)
            {
                var turnos = await ConsultarCajaTurnoPorSesionAsync(cajaSesionId.Value);
                if (turnos != null && turnos.Count > 1)
                {
                    cajaCajero = new ReporteCajaCajero
                    {
                        SesionId = cajaSesionId.Value,
                        Turnos = turnos.Select(t => new ReporteCajaTurnoItem
                        {
                            TurnoId = t.CajaTurnoId,
                            FechaCierre = t.FechaCierre,
                            ConteoArqueoJson = t.ConteoArqueoJson
                        }).ToList()
                    };
                }
            }

            // 10) DevoluciÃ³n consolidada
            var vendidoNeto = effectiveSummary.TotalVentaTotal - notasCreditoTotal;

            sw.Stop();
            Logger.Log($"[DB] GetCajaReporteConsolidadoAsync totalMs={sw.ElapsedMilliseconds}");

            // VentaResumenes is a lighter projection of the same item list. Both
            // TotalVentaSinItemsCero and TotalVendidoNeto come from the effective header, while
            // MonedasPago comes from the merged currency list rather than directly from
            // effectiveMonedas.
            return new ReporteCajaDto
            {
                FechaDesde = fechaDesde,
                FechaHasta = fechaHasta,
                Sesiones = sesiones,
                Ventas = ventasItems,
                VentaResumenes = ventasItems.Select(v => new VentaResumenDto
                {
                    Id = v.Id,
                    NumeroInterno = v.NumeroInterno,
                    Fecha = v.Fecha,
                    TipoComprobante = v.TipoComprobante,
                    TipoComprobanteInterno = v.TipoComprobanteInterno,
                    LetraComprobante = v.LetraComprobante,
                    DomicilioComercial = v.DomicilioComercial,
                    CondicionIva = v.CondicionIva,
                    ClienteNombre = v.ClienteNombre,
                    TotalVenta = v.TotalVenta
                }).ToList(),
                MetodosPago = effectiveMetodos,
                MonedasPago = monedasConPago,
                TotalNotasCredito = notasCreditoTotal,
                TotalVentaSinItemsCero = effectiveSummary.TotalVentaTotal,
                TotalVendidoNeto = vendidoNeto,
                TotalVentaSimple = effectiveImpuestos.TotalVentaSimple,
                TotalVendidoSinItemCero = effectiveImpuestos.TotalVendidoSinItemCero,
                TotalEntradas = totalEntradas,
                TotalRetiros = totalRetiros,
                CajaCajero = cajaCajero
            };
        }
    }
}
