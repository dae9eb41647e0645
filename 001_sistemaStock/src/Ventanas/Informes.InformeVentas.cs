/*
 * Builds the sales report for the Informes control. It checks the date range and cancels any
 * earlier chart or no-sales read. It then starts parallel database reads through UiReadScheduler
 * for the chosen period and for an equally long period just before it. From the results it fills
 * the top-sellers, top-profit and payment-method charts and passes the totals to BuildAnalytics.
 * Shared fields such as _chartsReadCts, _generatingCharts, _chartsCurrent and ChartsStatus record
 * whether a run is active and whether the visible data matches the range. Profit reads and profit
 * panels depend on a permission that is resolved again on every run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Microsoft.Extensions.DependencyInjection;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// A newer call supersedes this one by cancelling _chartsReadCts. Results are applied only
        /// if the token was not cancelled and the captured read context is still current once all
        /// reads finish.
        /// </summary>
        private async Task GenerarInformeVentasAsync()
        {
            var desdeSel = dpDesde.SelectedDate;
            var hastaSel = dpHasta.SelectedDate;

            // Only Desde is required. When Hasta is empty it falls back to Desde, which gives a
            // one-day range.
            if (!desdeSel.HasValue)
            {
                CustomMessageBox.Show("Seleccione una fecha 'Desde' válida.", "Fecha Inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var desde = desdeSel.Value.Date;
            // "Hasta" es inclusivo: un rango de un solo día (Hasta == Desde) cubre el día completo,
            // no sólo la fecha seleccionada a medianoche.
            var hasta = (hastaSel.HasValue ? hastaSel.Value.Date : desde).AddDays(1).AddTicks(-1);

            // Because hasta has already been pushed to the last tick of its day, this rejects only
            // a Hasta day strictly before Desde. With Desde on day D and Hasta on day D-1, hasta
            // is D-1 at 23:59:59.9999999, which is earlier than D at midnight.
            if (hasta < desde)
            {
                CustomMessageBox.Show("La fecha 'Hasta' no puede ser anterior a la fecha 'Desde'.", "Rango Inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AppLog.Info("Informes", "GenerarInformeVentas", "Inicio de generacion de informe de ventas.", resultado: "OK", extra: new Dictionary<string, string>
            {
                ["Desde"] = desde.ToString("yyyy-MM-dd"),
                ["Hasta"] = hasta.ToString("yyyy-MM-dd")
            });

            // The previous run's source is cancelled before the new one is created. The outer
            // try/finally then disposes readCts on every path from here on.
            _chartsReadCts?.Cancel();
            var readCts = new CancellationTokenSource();
            CancellationToken token;
            try
            {
                // Any in-flight read tracked by _sinVentasReadCts is cancelled too, so only this
                // run's reads stay active.
                _sinVentasReadCts?.Cancel();
                _chartsReadCts = readCts;
                token = readCts.Token;
                var readContext = UiReadContext.Capture();

                // These flags mark a run in progress and the charts as stale. The OnProp calls
                // make bindings re-read CanGenerateCharts and CanExportCharts.
                _generatingCharts = true;
                _chartsCurrent = false;
                ChartsStatus = $"Actualizando {desde:dd/MM/yyyy} – {hasta:dd/MM/yyyy}… Los datos visibles aún corresponden a la consulta anterior.";
                OnProp(nameof(CanGenerateCharts));
                OnProp(nameof(CanExportCharts));
                try
                {
                    // The permission is resolved before any read starts, because it decides
                    // whether the two profit tasks query the database. Cancellation is rechecked
                    // after this await.
                    var puedeVerGanancias = await ResolverPermisoGananciasAsync();
                    token.ThrowIfCancellationRequested();

                    // None of these tasks is awaited when it is created, so all the reads run at
                    // the same time under the same token.
                    var topVendidosTask = CargarMasVendidosAsync(desde, hasta, TopRankingPantalla, token);

                    var metodosPagoTask = UiReadScheduler.RunAsync(
                        () => _dbHelper.GetMetodoPagoSummaryAsync(desde, hasta, cancellationToken: token),
                        "Graficos.Pagos",
                        token);

                    // Período previo de la misma cantidad de días, inmediatamente anterior a "Desde".
                    var dias = (hasta.Date - desde.Date).Days + 1;
                    // The previous period has the same length as the current one. For example, a
                    // 7-day range starting on day 8 gives dias = 7, prevDesde = day 1 and
                    // prevHasta = the tick before day 8, so it covers days 1 to 7.
                    var prevDesde = desde.AddDays(-dias);
                    var prevHasta = desde.AddTicks(-1);

                    var analyticsActualTask = UiReadScheduler.RunAsync(
                        () => _dbHelper.GetVentasAnalyticsResumenAsync(desde, hasta, token),
                        "Graficos.Actual",
                        token);

                    var analyticsPrevioTask = UiReadScheduler.RunAsync(
                        () => _dbHelper.GetVentasAnalyticsResumenAsync(prevDesde, prevHasta, token),
                        "Graficos.Previa",
                        token);

                    var notasActualTask = UiReadScheduler.RunAsync(
                        () => _dbHelper.GetNotaCreditoTotalesAsync(desde, hasta, token),
                        "Graficos.Notas",
                        token);

                    var notasPrevioTask = UiReadScheduler.RunAsync(
                        () => _dbHelper.GetNotaCreditoTotalesAsync(prevDesde, prevHasta, token),
                        "Graficos.NotasPrevias",
                        token);

                    // Without permission, a completed null task stands in for the profit read.
                    // Task.WhenAll still works the same way, and gananciaActual ends up null
                    // further down.
                    var gananciaActualTask = puedeVerGanancias
                        ? UiReadScheduler.RunAsync(
                            () => _dbHelper.GetGananciaReporteAsync(new GananciaConsulta { Desde = desde, Hasta = hasta, Agrupacion = GananciaAgrupacion.Dia }, token),
                            "Graficos.Ganancia",
                            token)
                        : Task.FromResult<GananciaReporte>(null);

                    // The previous-period profit report asks for monthly grouping with
                    // IncluirRankings off, unlike the current one, which groups by day.
                    var gananciaPrevioTask = puedeVerGanancias
                        ? UiReadScheduler.RunAsync(
                            () => _dbHelper.GetGananciaReporteAsync(new GananciaConsulta { Desde = prevDesde, Hasta = prevHasta, Agrupacion = GananciaAgrupacion.Mes, IncluirRankings = false }, token),
                            "Graficos.GananciaPrevia",
                            token)
                        : Task.FromResult<GananciaReporte>(null);

                    // If any read faults or is cancelled, WhenAll throws into the catch blocks
                    // below. The individual awaits that follow only unwrap results that are
                    // already complete.
                    await Task.WhenAll(
                        topVendidosTask,
                        metodosPagoTask,
                        analyticsActualTask,
                        analyticsPrevioTask,
                        notasActualTask,
                        notasPrevioTask,
                        gananciaActualTask,
                        gananciaPrevioTask);

                    token.ThrowIfCancellationRequested();
                    // A stale read context makes the method return without touching charts or
                    // status. The finally block still clears the flags, because this run still
                    // owns _chartsReadCts.
                    if (!readContext.IsCurrent) return;

                    var topV = await topVendidosTask;
                    var gananciaActual = await gananciaActualTask;
                    var gananciaPrevio = await gananciaPrevioTask;
                    // Only products with positive profit are kept. A null report (no permission)
                    // gives an empty list, so the top-profit chart comes out empty. The top
                    // TopRankingPantalla entries are taken in the order the report returns them.
                    var gananciaPositiva = (gananciaActual?.PorProducto ?? new List<GananciaGrupo>()).Where(g => g.Ganancia > 0m).ToList();
                    var topG = gananciaPositiva.Take(TopRankingPantalla).ToList();
                    var metodosP = await metodosPagoTask;
                    // Copies of the results are stored together with the queried range, so other
                    // members of the class work from this run's data.
                    _topVendidosData = topV.ToList();
                    _topGananciaData = topG.ToList();
                    _gananciaPositivaTodos = gananciaPositiva;
                    _metodosPagoData = metodosP.ToList();
                    _ventasDesde = desde;
                    _ventasHasta = hasta;
                    // _etiquetaBaseResuelta separates "no profit report" from a report whose label
                    // happens to be null.
                    _etiquetaBaseImportes = gananciaActual == null ? null : GananciasPresentacion.EtiquetaBase(gananciaActual);
                    _etiquetaBaseResuelta = gananciaActual != null;

                    // Product names, with variants and without the brand for simple items, are
                    // wrapped at width 18 so the axis labels stay readable.
                    TopVendidosLabels = topV.Select(x => WrapLabel(FormatearProductoConVariantes(x.Articulo, x.Marca, x.Talle, x.Color, incluirMarcaSiSimple: false), 18)).ToList();
                    TopVendidosSeries.Clear();
                    TopVendidosSeries.Add(new ColumnSeries
                    {
                        Title = "Unid.",
                        Values = new ChartValues<decimal>(topV.Select(x => x.CantidadVendida))
                    });
                    OnProp(nameof(TopVendidosLabels));
                    OnProp(nameof(TopVendidosSeries));

                    TopGananciaLabels = topG.Select(x => WrapLabel(x.Nombre, 18)).ToList();
                    TopGananciaSeries.Clear();
                    TopGananciaSeries.Add(new ColumnSeries
                    {
                        Title = "Ganancia",
                        Values = new ChartValues<decimal>(topG.Select(x => x.Ganancia)),
                        DataLabels = true,
                        LabelPoint = point =>
                        {
                            // point.Key is used as an index into topG, so each bar label shows
                            // that product's profit and margin. Indexes outside the list get an
                            // empty label.
                            return point.Key >= 0 && point.Key < topG.Count
                                ? FormatearGananciaConMargen(topG[point.Key])
                                : string.Empty;
                        }
                    });
                    OnProp(nameof(TopGananciaLabels));
                    OnProp(nameof(TopGananciaSeries));

                    MetodoPagoSeries.Clear();
                    // A null or empty summary leaves the pie empty, but the property change is
                    // still raised so the chart clears.
                    if (metodosP != null && metodosP.Any())
                    {
                        foreach (var item in metodosP)
                        {
                            // A blank payment method is shown under the label "Desconocido".
                            var metodoLabel = string.IsNullOrWhiteSpace(item.MetodoPago) ? "Desconocido" : item.MetodoPago;
                            MetodoPagoSeries.Add(new PieSeries
                            {
                                Title = metodoLabel,
                                Values = new ChartValues<int> { item.Cantidad },
                                DataLabels = true
                            });
                        }
                    }
                    OnProp(nameof(MetodoPagoSeries));

                    var analyticsActual = await analyticsActualTask;
                    var analyticsPrevio = await analyticsPrevioTask;
                    var notasActual = await notasActualTask;
                    var notasPrevio = await notasPrevioTask;
                    // Analytics are built only after the three charts are filled, and they use
                    // both periods together with the credit-note totals.
                    BuildAnalytics(analyticsActual, analyticsPrevio, notasActual, notasPrevio, gananciaActual, gananciaPrevio, desde, hasta);

                    _chartsCurrent = true;
                    ChartsStatus = $"Período consultado: {desde:dd/MM/yyyy} – {hasta:dd/MM/yyyy} · ARS · Actualizado {DateTime.Now:HH:mm}.";
                    // With zero sales in the period, the status adds a note that adjustments are
                    // shown separately.
                    if (analyticsActual.Cantidad == 0)
                    {
                        ChartsStatus += " No hay ventas en este período; los ajustes se muestran por separado.";
                    }

                    AppLog.Info("Informes", "GenerarInformeVentas", "Informe de ventas generado.", resultado: "OK", extra: new Dictionary<string, string>
                    {
                        ["TopVendidos"] = _topVendidosData.Count.ToString(),
                        ["TopGanancia"] = _topGananciaData.Count.ToString(),
                        ["MetodosPago"] = _metodosPagoData.Count.ToString()
                    });
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    // Any exception raised after cancellation ends the run silently, leaving the
                    // status text set by the newer run.
                    return;
                }
                catch (Exception ex)
                {
                    // On other failures the previous chart data stays on screen but is marked as
                    // not current, and the status explains this.
                    _chartsCurrent = false;
                    ChartsStatus = "No se pudo actualizar el informe. Los datos visibles no están confirmados para el período elegido. Revisá la conexión y volvé a Generar; no se reemplazaron por ceros.";
                    AppLog.Error("Informes", "GenerarInformeVentas", "Error al generar informe de ventas.", ex, resultado: "FALLA");
                }
                finally
                {
                    // Only the run that still owns _chartsReadCts resets the shared flags. A
                    // superseded run leaves them for its successor to manage.
                    if (ReferenceEquals(_chartsReadCts, readCts))
                    {
                        _chartsReadCts = null;
                        _generatingCharts = false;
                        OnProp(nameof(CanGenerateCharts));
                        OnProp(nameof(CanExportCharts));
                    }
                }
            }
            finally
            {
                // Disposal comes after the inner finally, so the ownership check above still
                // compares against a live source.
                readCts.Dispose();
            }
        }

        /// <summary>
        /// Set by ResolverPermisoGananciasAsync on every generation and read when choosing which
        /// profit reads to start.
        /// </summary>
        internal bool PuedeVerGanancias { get; private set; }

        /// <summary>
        /// A failure to resolve the permission counts as denied. The visibility of the profit
        /// elements is updated in both cases.
        /// </summary>
        private async Task<bool> ResolverPermisoGananciasAsync()
        {
            try
            {
                PuedeVerGanancias = await AccessControlHelper.PuedeVerGananciasAsync(_permissionService);
            }
            catch (Exception ex)
            {
                PuedeVerGanancias = false;
                AppLog.Error("Informes", "PermisoGanancias", "No se pudo resolver el permiso Informes.Ganancias; se ocultan costo, margen y ganancia.", ex);
            }

            AplicarVisibilidadGanancias();
            return PuedeVerGanancias;
        }

        /// <summary>
        /// Each named element is null-checked and skipped when absent. Hiding the profit cards also
        /// reduces gridEstadisticasProducto from 2 rows to 1.
        /// </summary>
        private void AplicarVisibilidadGanancias()
        {
            var visibilidad = PuedeVerGanancias ? Visibility.Visible : Visibility.Collapsed;

            if (cardMargenComercialGraficos != null)
            {
                cardMargenComercialGraficos.Visibility = visibilidad;
            }

            if (panelTopGananciaGraficos != null)
            {
                panelTopGananciaGraficos.Visibility = visibilidad;
            }

            if (cardMargenComercialProducto != null)
            {
                cardMargenComercialProducto.Visibility = visibilidad;
            }

            if (cardMargenPorcentajeProducto != null)
            {
                cardMargenPorcentajeProducto.Visibility = visibilidad;
            }

            if (colCostoHistoricoProducto != null)
            {
                colCostoHistoricoProducto.Visibility = visibilidad;
            }

            if (gridEstadisticasProducto != null)
            {
                gridEstadisticasProducto.Rows = PuedeVerGanancias ? 2 : 1;
            }
        }

        /// <summary>
        /// The margin is formatted as a whole percent in CulturaArs, so 0.253 shows as 25. A
        /// missing margin shows "—" next to the formatted profit.
        /// </summary>
        private static string FormatearGananciaConMargen(GananciaGrupo fila)
        {
            var margen = fila.Margen.HasValue ? fila.Margen.Value.ToString("P0", CulturaArs) : "—";
            return ReportPdfDesign.FormatMoney(fila.Ganancia) + " · " + margen;
        }
    }
}
