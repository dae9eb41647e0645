/*
 * Builds a cash-register report for a date range, optionally narrowed to a seller, a caja session
 * or a branch. Six aggregate queries run either one after another with per-stage timing or all at
 * once: sales header and taxes, payment-method and currency totals, sold items and cost,
 * credit/debit notes, cash movements and sessions. Note impacts are then merged into the sales
 * figures, and movements are folded into per-type totals and a net physical-cash amount. From
 * these the code derives expected cash and the counted-minus-expected difference. When no session
 * is selected, sales without a session are appended as an extra "Historico previo" session row.
 */
using System.Diagnostics;
using System.Globalization;
using System.Data.Common;
using System.Text.Json;
using MySqlConnector;
using Microsoft.Data.Sqlite;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// The two Ensure calls must finish before any query runs. Every later aggregate is
        /// computed from the results of the six queries plus the optional legacy summary.
        /// </summary>
        public async Task<ReporteCajaDto> GetReporteCajaAsync(DateTime fechaDesde, DateTime fechaHasta, int? vendedorId, long? cajaSesionId, int? sucursalId, CancellationToken cancellationToken, bool incluirDetalleProductos)
        {
            // Database and caja schema setup run first, in this order, so the report queries find
            // the tables and columns they read.
            await EnsureDatabaseSetupAsync(cancellationToken).ConfigureAwait(false);
            await EnsureCajaSchemaAsync(cancellationToken).ConfigureAwait(false);
            // With a session selected, the seller filter is dropped so sales from every user of
            // that session are included. vendedorId still decides the UsuarioFiltro label and is
            // written to the slow-query log.
            var vendedorFiltro = cajaSesionId.HasValue ? null : vendedorId;
            if (cajaSesionId.HasValue && vendedorId.HasValue)
            {
                AppLog.Info(
                    "Caja",
                    "ReporteCajaSesionIgnoraVendedor",
                    "El reporte por sesion de caja incluye todos los usuarios de la sesion; UsuarioId queda solo como auditoria.",
                    "TRACE",
                    entidad: "CajaSesion",
                    entidadId: cajaSesionId.Value.ToString(CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string?>
                    {
                        ["VendedorIdRecibido"] = vendedorId.Value.ToString(CultureInfo.InvariantCulture),
                        ["SucursalId"] = sucursalId?.ToString(CultureInfo.InvariantCulture)
                    });
            }
            var scopeSucursalId = sucursalId;
            // Resolver sucursal de la sesion para que el scope tambien filtre notas y movimientos (no solo ventas/impuestos).
            if (cajaSesionId.HasValue && !scopeSucursalId.HasValue)
            {
                // The session's branch is looked up among the sessions returned for the same date
                // range with no other filters. If the session is not among them, scopeSucursalId
                // stays null and notes and movements are not branch-filtered.
                var sesionMinima = (await GetCajaSesionesAsync(fechaDesde, fechaHasta, null, null, null, null, cancellationToken).ConfigureAwait(false))
                    .FirstOrDefault(s => s.Id == cajaSesionId.Value);
                scopeSucursalId = sesionMinima?.SucursalId;
            }
            // The stopwatch is stopped right after the six queries, so elapsedMs excludes the
            // later legacy query and the in-memory math.
            var sw = Stopwatch.StartNew();
            var isLowEndHardware = SystemResourceHelper.IsLowEndHardware;
            var stageDurations = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Queries run serially on low-end hardware or when the engine is MySql, and in
            // parallel otherwise. Only the serial branch fills stageDurations, so a parallel run
            // logs "N/A" for the stage timings.
            var useSerialMySqlQueries = isLowEndHardware || _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);

            // Records a stage's elapsed milliseconds in the finally block, so a failing stage
            // still leaves its duration before the exception propagates. A repeated stage name
            // overwrites the earlier entry.
            async Task<T> TimedStageAsync<T>(string stage, Func<Task<T>> action)
            {
                var stageSw = Stopwatch.StartNew();
                try
                {
                    return await action().ConfigureAwait(false);
                }
                finally
                {
                    stageSw.Stop();
                    stageDurations[stage] = stageSw.ElapsedMilliseconds;
                }
            }

            // Left unassigned here. Both branches assign every one of them, which the compiler's
            // definite-assignment check requires before the code after the if/else reads them.
            VentasCabeceraSummary ventasCabecera;
            ReporteCajaImpuestos reporteCajaImpuestos;
            List<MetodoPagoTotal> totalesPorMetodoPago;
            List<MonedaTotal> totalesPorMoneda;
            List<VentaResumenDto> vendidos;
            decimal totalCosto;
            NotasCajaResumen notasResumen;
            List<CajaMovimientoResumen> movimientos;
            List<CajaSesion> sesionesRows;

            if (useSerialMySqlQueries)
            {
                var (cabecera, impuestos) = await TimedStageAsync(
                    "CabeceraImpuestos",
                    () => GetVentasCabeceraEImpuestosInternalAsync(fechaDesde, fechaHasta, vendedorFiltro, cajaSesionId, scopeSucursalId, cancellationToken)).ConfigureAwait(false);
                ventasCabecera = cabecera;
                reporteCajaImpuestos = impuestos;

                var (metodos, monedas) = await TimedStageAsync(
                    "MetodosPagoMonedas",
                    () => GetMetodoPagoYMonedasInternalAsync(fechaDesde, fechaHasta, vendedorFiltro, cajaSesionId, scopeSucursalId, cancellationToken)).ConfigureAwait(false);
                totalesPorMetodoPago = metodos;
                totalesPorMoneda = monedas;

                var (listaVendidos, costoTotal) = await TimedStageAsync(
                    "VendidosCosto",
                    () => GetVendidosReporteCajaInternalAsync(fechaDesde, fechaHasta, vendedorFiltro, cajaSesionId, scopeSucursalId, cancellationToken, incluirDetalleProductos)).ConfigureAwait(false);
                vendidos = listaVendidos;
                totalCosto = costoTotal;

                notasResumen = await TimedStageAsync(
                    "Notas",
                    () => GetNotasResumenCajaInternalAsync(fechaDesde, fechaHasta, vendedorFiltro, cajaSesionId, scopeSucursalId, cancellationToken)).ConfigureAwait(false);
                movimientos = await TimedStageAsync(
                    "Movimientos",
                    () => GetCajaMovimientoResumenesAsync(fechaDesde, fechaHasta, vendedorFiltro, cajaSesionId, scopeSucursalId, cancellationToken)).ConfigureAwait(false);
                // The sessions query is not given cajaSesionId. The selected session is picked out
                // in memory further down, and every returned session still appears in
                // SesionesCaja.
                sesionesRows = await TimedStageAsync(
                    "Sesiones",
                    () => GetCajaSesionesAsync(fechaDesde, fechaHasta, vendedorFiltro, scopeSucursalId, null, null, cancellationToken)).ConfigureAwait(false);
            }
            else
            {
                var ventasCabeceraTask = GetVentasCabeceraEImpuestosInternalAsync(fechaDesde, fechaHasta, vendedorFiltro, cajaSesionId, scopeSucursalId, cancellationToken);
                var totalesMediosMonedaTask = GetMetodoPagoYMonedasInternalAsync(fechaDesde, fechaHasta, vendedorFiltro, cajaSesionId, scopeSucursalId, cancellationToken);
                var detalleCostoTask = GetVendidosReporteCajaInternalAsync(fechaDesde, fechaHasta, vendedorFiltro, cajaSesionId, scopeSucursalId, cancellationToken, incluirDetalleProductos);
                var notasResumenTask = GetNotasResumenCajaInternalAsync(fechaDesde, fechaHasta, vendedorFiltro, cajaSesionId, scopeSucursalId, cancellationToken);
                var movimientosTask = GetCajaMovimientoResumenesAsync(fechaDesde, fechaHasta, vendedorFiltro, cajaSesionId, scopeSucursalId, cancellationToken);
                var sesionesTask = GetCajaSesionesAsync(fechaDesde, fechaHasta, vendedorFiltro, scopeSucursalId, null, null, cancellationToken);

                // Result is read only after WhenAll completes, so it does not block. If any query
                // faults, WhenAll rethrows and no partial report is built.
                await Task.WhenAll(ventasCabeceraTask, totalesMediosMonedaTask, detalleCostoTask, notasResumenTask, movimientosTask, sesionesTask).ConfigureAwait(false);
                (ventasCabecera, reporteCajaImpuestos) = ventasCabeceraTask.Result;
                (totalesPorMetodoPago, totalesPorMoneda) = totalesMediosMonedaTask.Result;
                (vendidos, totalCosto) = detalleCostoTask.Result;
                notasResumen = notasResumenTask.Result;
                movimientos = movimientosTask.Result;
                sesionesRows = sesionesTask.Result;
            }

            sw.Stop();
            var elapsedMs = sw.ElapsedMilliseconds;
            // Merged totals (sales plus note impacts) feed TotalCobrado, the cash-in-drawer figure
            // and the returned per-method and per-currency lists.
            var totalesNotasFiscales = MergeMetodoPagoTotalesCaja(totalesPorMetodoPago, notasResumen.ImpactosPorMetodoPago);
            var totalesNotasPorMoneda = MergeMonedaTotalesCaja(totalesPorMoneda, notasResumen.ImpactosPorMoneda);

            // Saldo a Favor is summed from the unmerged sales totals, so note impacts on that
            // method do not change TotalSaldoFavorAplicado.
            var saldoFavorAplicado = totalesPorMetodoPago
                .Where(m => string.Equals(m.MetodoPago, "Saldo a Favor", StringComparison.OrdinalIgnoreCase))
                .Sum(m => m.Total);
            var totalCobrado = totalesNotasFiscales
                .Where(m => EsCobroReal(m.MetodoPago))
                .Sum(m => m.Total);

            // Legacy sales without a session are queried only when no session is selected.
            // Otherwise this stays null and no synthetic row is added.
            LegacyCajaVentasSummary legacyVentas = null;
            if (!cajaSesionId.HasValue)
            {
                legacyVentas = await GetLegacyCajaVentasSummaryAsync(fechaDesde, fechaHasta, vendedorFiltro, scopeSucursalId, cancellationToken).ConfigureAwait(false);
            }

            // Net figures add the note impact to the sales value. For example, a TotalNeto of 1000
            // with a note ImpactoNeto of -150 gives 850.
            var totalVentasNeto = RoundCaja(ventasCabecera.TotalNeto + notasResumen.ImpactoNeto);
            var totalImpuestosNoFiscales = RoundCaja(reporteCajaImpuestos.TotalImpuestosNoFiscales + notasResumen.ImpactoImpuestosNoFiscales);
            var totalImpuestosFiscales = RoundCaja(reporteCajaImpuestos.TotalImpuestosFiscales + notasResumen.ImpactoImpuestosFiscales);
            var costoMercaderiaVendida = RoundCaja(totalCosto + notasResumen.CostoMercaderiaDeltaArs);

            decimal totalIngresosManuales = 0m;
            decimal totalAportes = 0m;
            decimal totalRetiros = 0m;
            decimal totalGastos = 0m;
            decimal totalPagos = 0m;
            decimal totalDesperdicios = 0m;
            decimal totalAjustesCaja = 0m;
            decimal netoEfectivoMovimientos = 0m;
            // Each movement's MontoArs is added to the total for its type. Physical cash rises for
            // Aporte and IngresoManual and falls for Retiro, Gasto and Pago, but only when
            // EsMetodoCajaFisica accepts the method. For example, a cash Aporte of 500, a cash
            // Retiro of 200 and a Gasto of 100 by a non-physical method give
            // netoEfectivoMovimientos 300. Types not listed are ignored.
            foreach (var mov in movimientos)
            {
                var m = mov.MontoArs;
                switch (mov.Tipo)
                {
                    case "Aporte":
                        totalAportes += m;
                        if (EsMetodoCajaFisica(mov.Metodo))
                            netoEfectivoMovimientos += m;
                        break;
                    case "Retiro":
                        totalRetiros += m;
                        if (EsMetodoCajaFisica(mov.Metodo))
                            netoEfectivoMovimientos -= m;
                        break;
                    case "IngresoManual":
                        totalIngresosManuales += m;
                        if (EsMetodoCajaFisica(mov.Metodo))
                            netoEfectivoMovimientos += m;
                        break;
                    case "Gasto":
                        totalGastos += m;
                        if (EsMetodoCajaFisica(mov.Metodo))
                            netoEfectivoMovimientos -= m;
                        break;
                    case "Pago":
                        totalPagos += m;
                        if (EsMetodoCajaFisica(mov.Metodo))
                            netoEfectivoMovimientos -= m;
                        break;
                    // Desperdicio is totaled but never touches physical cash.
                    case "Desperdicio":
                        totalDesperdicios += m;
                        break;
                    // AjusteCaja changes physical cash whatever its method, with the sign the
                    // amount already carries.
                    case "AjusteCaja":
                        totalAjustesCaja += m;
                        netoEfectivoMovimientos += m;
                        break;
                }
            }

            decimal totalAperturas = 0m;
            decimal totalCobradoCierre = 0m;
            decimal diferenciaCaja = 0m;
            // With a session selected, only that session's row is summed. Otherwise only sessions
            // with CantidadVentas > 0 count, so openings of sessions without sales stay out of the
            // totals.
            foreach (var s in cajaSesionId.HasValue ? sesionesRows.Where(s => s.Id == cajaSesionId.Value) : sesionesRows.Where(s => s.CantidadVentas > 0))
            {
                totalAperturas += s.MontoApertura;
                // A session with no counted closing amount contributes 0 to the counted total.
                totalCobradoCierre += s.MontoContadoCierre ?? 0;
                diferenciaCaja += s.DiferenciaCierre;
            }

            var cajaAperturaTotal = RoundCaja(totalAperturas);

            // Caja esperada = apertura + ventas en efectivo neto de notas + movimientos que afectan la caja fisica.
            var efectivoEnCaja = totalesNotasFiscales
                .Where(m => string.Equals(m.MetodoPago, "Efectivo", StringComparison.OrdinalIgnoreCase))
                .Sum(m => m.Total);
            // For example, an opening of 1000, Efectivo of 5000 after notes and net movements of
            // 300 give cajaEsperada 6300.
            var cajaEsperada = RoundCaja(totalAperturas + efectivoEnCaja + netoEfectivoMovimientos);
            var primeraSesionSeleccionada = cajaSesionId.HasValue
                ? sesionesRows.FirstOrDefault(s => s.Id == cajaSesionId.Value)
                : null;
            // The selected session counts as closed only when it was found among the returned rows
            // and its Estado is "Cerrada", compared ignoring case.
            var sesionCerradaSeleccionada = primeraSesionSeleccionada != null
                && string.Equals(primeraSesionSeleccionada.Estado, "Cerrada", StringComparison.OrdinalIgnoreCase);
            // For a selected closed session that has a counted amount, the difference is
            // recomputed as counted minus expected: 6250 counted against 6300 gives -50. A
            // selected session that is open or uncounted keeps its stored DiferenciaCierre.
            // Without a session, a nonzero counted sum gives counted sum minus expected, and
            // otherwise the stored differences are summed.
            var diferenciaCajaRecalculada = RoundCaja(
                cajaSesionId.HasValue && sesionCerradaSeleccionada && primeraSesionSeleccionada!.MontoContadoCierre.HasValue
                    ? primeraSesionSeleccionada.MontoContadoCierre.Value - cajaEsperada
                    : cajaSesionId.HasValue ? diferenciaCaja : totalCobradoCierre != 0 ? totalCobradoCierre - cajaEsperada : diferenciaCaja);

            // One summary row is built per returned session. The session's CantidadVentas is
            // copied into CantidadMovimientos.
            var sesiones = sesionesRows.Select(s => new CajaSesionResumen
            {
                Id = s.Id,
                UsuarioId = s.UsuarioId,
                UsuarioNombre = s.UsuarioNombre,
                SucursalId = s.SucursalId,
                SucursalNombre = s.SucursalNombre,
                TerminalId = s.TerminalId,
                TerminalNombre = s.TerminalNombre,
                FechaApertura = s.FechaApertura,
                FechaCierre = s.FechaCierre,
                Estado = s.Estado,
                MontoApertura = s.MontoApertura,
                CajaEsperada = s.CajaEsperada,
                CajaContada = s.MontoContadoCierre,
                Diferencia = s.DiferenciaCierre,
                ObservacionCierre = s.ObservacionCierre,
                CantidadMovimientos = s.CantidadVentas
            }).ToList();
            if (legacyVentas != null)
            {
                // The synthetic legacy row uses Id 0 and branch 1 when no branch is in scope. Its
                // dates fall back to the requested range bounds when the legacy summary has none.
                sesiones.Add(new CajaSesionResumen
                {
                    Id = 0,
                    UsuarioId = 0,
                    UsuarioNombre = "Historico previo",
                    SucursalId = scopeSucursalId ?? 1,
                    SucursalNombre = scopeSucursalId.HasValue ? SucursalContextHelper.GetCurrentSucursalNombre() : "Sucursal principal",
                    TerminalId = string.Empty,
                    TerminalNombre = "Sin terminal",
                    FechaApertura = legacyVentas.PrimeraFecha ?? fechaDesde,
                    FechaCierre = legacyVentas.UltimaFecha ?? fechaHasta,
                    Estado = "Legacy",
                    MontoApertura = 0m,
                    CajaEsperada = 0m,
                    CajaContada = null,
                    Diferencia = 0m,
                    ObservacionCierre = $"{legacyVentas.CantidadVentas} venta(s) historica(s) sin sesion de caja asignada. Total aprox.: {legacyVentas.TotalVentasArs.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"))}.",
                    CantidadMovimientos = 0
                });
            }

            // Logs a warning when the query phase alone reaches the slow threshold. It includes
            // the filters, the row counts and the query mode.
            if (elapsedMs >= SlowDbFileLogThresholdMs)
            {
                AppLog.Advertencia(
                    "DatabaseHelper",
                    "ReporteCajaSlow",
                    "GetReporteCajaAsync lento en MySQL.",
                    "LENTO",
                    duracionMs: elapsedMs,
                    extra: new Dictionary<string, string?>
                    {
                        ["Target"] = GetDatabaseTargetLabel(),
                        ["CajaSesionId"] = cajaSesionId?.ToString(CultureInfo.InvariantCulture),
                        ["VendedorId"] = vendedorId?.ToString(CultureInfo.InvariantCulture),
                        ["SucursalId"] = scopeSucursalId?.ToString(CultureInfo.InvariantCulture),
                        ["FechaDesde"] = fechaDesde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        ["FechaHasta"] = fechaHasta.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        ["VendidosCount"] = vendidos.Count.ToString(CultureInfo.InvariantCulture),
                        ["MovimientosCount"] = movimientos.Count.ToString(CultureInfo.InvariantCulture),
                        ["QueryMode"] = useSerialMySqlQueries ? "SERIAL" : "PARALLEL",
                        ["StageDurationsMs"] = stageDurations.Count == 0
                            ? "N/A"
                            : string.Join(";", stageDurations.Select(x => $"{x.Key}={x.Value}"))
                    });
            }

            return new ReporteCajaDto
            {
                FechaDesde = fechaDesde,
                FechaHasta = fechaHasta,
                CajaSesionId = cajaSesionId,
                CajaSesionEstado = cajaSesionId.HasValue
                    ? sesionesRows.FirstOrDefault(s => s.Id == cajaSesionId.Value)?.Estado
                    : null,
                TotalVentasBruto = ventasCabecera.TotalBruto,
                TotalDescuentos = ventasCabecera.TotalDescuentos,
                TotalRecargos = ventasCabecera.TotalRecargos,
                TotalVentasNeto = totalVentasNeto,
                NumeroVentas = ventasCabecera.Count,
                UsuarioFiltro = vendedorId.HasValue ? (App.CurrentUser?.Username ?? string.Empty) : "Todos",
                TotalImpuestosNoFiscales = totalImpuestosNoFiscales,
                TotalImpuestosFiscales = totalImpuestosFiscales,
                CostoMercaderiaVendida = costoMercaderiaVendida,
                TotalNotasCreditoFiscal = notasResumen.CreditoFiscalArs,
                TotalNotasCreditoNoFiscal = notasResumen.CreditoNoFiscalArs,
                TotalNotasDebitoFiscal = notasResumen.DebitoFiscalArs,
                TotalNotasDebitoNoFiscal = notasResumen.DebitoNoFiscalArs,
                TotalSaldoFavorAplicado = RoundCaja(saldoFavorAplicado),
                TotalCobrado = RoundCaja(totalCobrado),
                TotalesPorMetodoPago = totalesNotasFiscales,
                TotalesPorMoneda = totalesNotasPorMoneda,
                Vendidos = vendidos,
                MovimientosCaja = movimientos,
                SesionesCaja = sesiones,
                TotalIngresosManuales = RoundCaja(totalIngresosManuales),
                TotalAportes = RoundCaja(totalAportes),
                TotalRetiros = RoundCaja(totalRetiros),
                TotalGastos = RoundCaja(totalGastos),
                TotalPagos = RoundCaja(totalPagos),
                TotalDesperdicios = RoundCaja(totalDesperdicios),
                TotalAjustesCaja = RoundCaja(totalAjustesCaja),
                TotalAperturas = cajaAperturaTotal,
                CajaEsperada = cajaEsperada,
                CajaContada = RoundCaja(totalCobradoCierre),
                DiferenciaCaja = diferenciaCajaRecalculada
            };
        }
    }
}
