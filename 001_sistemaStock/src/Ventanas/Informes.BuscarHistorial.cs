/*
 * Loads the sales-history grid one page at a time, with the newest request winning over older
 * ones. BuscarHistorialAsync builds a HistorialQuery either from the stored query or from the date
 * pickers. It reads the page off the UI thread through UiReadScheduler and drops the result if the
 * UI context or the remito permission changed meanwhile. Otherwise it stores the query with the
 * returned snapshot, rebinds rows, selection, sort glyphs and totals, and logs timings.
 * BuscarSinVentasRotacionAsync follows the same cancel-and-replace pattern for unsold products,
 * and Informes_Loaded decides whether the first load re-runs the previous query or starts from the
 * persisted dates.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using PdfiumViewer;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lógica de interacción para Informes.xaml
    /// </summary>
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// anchor and before are passed straight to ReadHistorialPageAsync for paging, and reason
        /// is only written to the logs. The outcome variable records how the call ended, and
        /// finally logs every result other than APPLIED.
        /// </summary>
        private async Task BuscarHistorialAsync(HistorialCandidate? anchor, bool before = false, bool transition = false, bool keepFilter = false, string reason = "Informes")
        {
            var loadWatch                   = Stopwatch.StartNew();
            var performanceId               = "HIST-" + Guid.NewGuid().ToString("N");
            var readMeasurement             = new UiReadMeasurement(performanceId);
            // Stays REJECTED when validation returns early, so those exits are still logged as
            // discarded requests.
            var outcome = "REJECTED";
            var viewMode = historyCards.IsCards ? "Cards" : "Table";
            // Cancels any pending debounced search and the previous read, then installs a fresh
            // token source. The older call's finally then no longer matches _historialReadCts, so
            // it leaves the busy state to this call.
            _historialFilterDebouncer.Cancel();
            _historialReadCts?.Cancel();
            var cts                         = new CancellationTokenSource();
            _historialReadCts               = cts;
            var token                       = cts.Token;
            _isLoadingHistorial             = true;
            SetHistorialBusy(true);
            long tQuery = 0;
            long tBind  = 0;
            // Raised after _isLoadingHistorial is set to true, and raised again in finally once
            // the flag is cleared.
            NotifyHistorialPaging();
            try
            {
                // Captured before the await so the result can be checked against the context that
                // was current when the request started.
                var readContext = UiReadContext.Capture();
                bool canSeeRemito = PuedeVerRemitos;
                var selectedItem = dgHistorialVentas.SelectedItem as VentaHistorialItem;
           
                HistorialQuery queryActual;
                // Reuses the stored query instead of reading the pickers. In a transition it
                // prefers _historyTransitionQuery when one is queued. The current sort always
                // overrides the stored one, and any selection or anchor inclusion is dropped.
                if (keepFilter && _historialQuery is not null)
                {
                    queryActual = (transition ? _historyTransitionQuery ?? _historialQuery : _historialQuery) with
                    {
                        SortKey = _historialSortKey,
                        Descending = _historialSortDescending,
                        Selection = null,
                        IncludeAnchor = false
                    };
                }
                else
                {
                    var selectedDate = dpHistorialDesde.SelectedDate;

                    // Returning here still runs finally, which clears the busy state because this
                    // call's token source is still the current one.
                    if (!selectedDate.HasValue)
                    {
                        CustomMessageBox.Show("Seleccione fecha 'Desde'.");
                        return;
                    }

                    var desde = selectedDate.Value;

                    var selectedHasta = dpHistorialHasta.SelectedDate;

                    // Extends Hasta to the last tick of its day so that whole day is included.
                    // With Desde on day D and Hasta empty, hasta becomes D plus one day minus one
                    // tick, the end of D.
                    var hasta = (selectedHasta ?? desde)
                        .Date
                        .AddDays(1)
                        .AddTicks(-1);

                    // Compared against desde.Date, so a time of day on Desde does not matter, and
                    // Hasta on the same day as Desde passes.
                    if (hasta < desde.Date)
                    {
                        CustomMessageBox.Show(
                            "Fecha 'Hasta' no puede ser anterior a 'Desde'.");

                        return;
                    }

                    // Dates are persisted only after both checks pass.
                    PersistirFechasHistorial();

                    // Without permission to see remitos, the read is limited to Ventas sources.
                    queryActual = new HistorialQuery(
                        desde.Date,
                        hasta,
                        CaptureHistorialFilter(),
                        _historialSortKey,
                        _historialSortDescending,
                        Snapshot: null,
                        Sources: canSeeRemito
                            ? HistorialSources.All
                            : HistorialSources.Ventas,
                        OriginReference: _historialDocumentReference);
                }

                if (transition)
                {
                    // The transition is anchored on the grid's current selection, or on the first
                    // visible row when nothing is selected.
                    queryActual = BeginHistoryTransition(
                        queryActual,
                        selectedItem ?? _historialPage?.Rows.FirstOrDefault()?.Item);
                }

                // Kept so the origin-changed handler can queue the request that failed; finally
                // clears it.
                _historyRequestedQuery = queryActual;
                var pageSize = HistorialPageSize;
                var querySw = Stopwatch.StartNew();
                // ConfigureAwait(true) resumes on the UI thread, which the binding code below
                // needs because it touches controls directly.
                var page = await UiReadScheduler.RunAsync(
                        () => ReadHistorialPageAsync(
                            _dbHelper, queryActual, pageSize, anchor, before, token),
                        "Historial.Pagina", token, readMeasurement)
                    .ConfigureAwait(true);
                tQuery = querySw.ElapsedMilliseconds;

                token.ThrowIfCancellationRequested();
                // A page read under a different context or a different remito permission is thrown
                // away without touching the visible page.
                if (!readContext.IsCurrent || canSeeRemito != PuedeVerRemitos)
                {
                    outcome = "DISCARDED_CONTEXT";
                    return;
                }

                var bindSw = Stopwatch.StartNew();
                // Storing the page snapshot lets later keepFilter and paging calls query the same
                // data. The filter the page actually applied replaces the requested one, and
                // OriginReference becomes the snapshot only when one was set.
                _historialQuery = queryActual with
                {
                    Snapshot       = page.Snapshot,
                    Selection      = null,
                    IncludeAnchor  = false,
                    TransitionFrom = null,
                    Filter         = page.AppliedFilter ?? queryActual.Filter,
                    OriginReference = queryActual.OriginReference is null ? null : page.Snapshot
                };
                // After a transition, the temporary document filters take the values the server
                // applied.
                if (transition && page.AppliedFilter is not null)
                {
                    _ventaIdFiltroTemporal = page.AppliedFilter.VentaId;
                    _ventaOrigenIdFiltroTemporal = page.AppliedFilter.VentaOrigenId;
                    _remitoOrigenIdFiltroTemporal = page.AppliedFilter.RemitoOrigenId;
                    if (_historialDocumentReference is not null)
                        _historialDocumentReference = page.Snapshot;
                }
                _historialQueryContext          = readContext;
                _historialPage                  = page;
                // A new collection replaces the old one instead of being changed in place.
                HistorialVentasList             = new ObservableCollection<VentaHistorialItem>(
                    page.Rows.Select(r => r.Item));
                // The empty-state view depends on whether rows came back and on whether the
                // filters differ from the default dates.
                historyCards.SetEmptyState(CardGridHost.ResolveEmptyState(page.Rows.Count > 0,
                    HistorialTieneFiltrosElegidos(_historialQuery, HistorialDesdeDefault, HistorialHastaDefault)));
                if (transition)
                {
                    // If the earlier selection cannot be found in the new page, the selection
                    // stays empty instead of moving to another document, and the message explains
                    // why.
                    var restored = RestoreHistorySelection(page, selectedItem);
                    dgHistorialVentas.SelectedItem = restored;
                    if (restored is not null)
                        dgHistorialVentas.ScrollIntoView(restored);
                    HistoryContinuityMessage = page.Continuity.Description +
                        (selectedItem is not null && restored is null
                            ? " La selección anterior no pudo verificarse dentro de este filtro; no se seleccionó otro comprobante."
                            : " Se conservaron los filtros y el orden.");
                }
                else
                {
                    // The continuity description is shown only when _historyRuntime exists.
                    HistoryContinuityMessage = _historyRuntime is null ? "" : page.Continuity.Description;
                }
                // The sync column is visible only for pages served locally, which the log reports
                // as Mirror.
                colHistSync.Visibility = page.Continuity.Local ? Visibility.Visible : Visibility.Collapsed;
                // Any queued transition query has now been used, so it is cleared.
                _historyTransitionQuery = null;

                // The suspension flag is set while vendor options, the client search and sort
                // glyphs are updated. Its previous value is restored even if one of these throws.
                bool previousFilters = _suspendHistorialFilters;
                _suspendHistorialFilters = true;
                try
                {
                    ActualizarOpcionesVendedor();
                    if (txtCliente.SearchProvider is null)
                        txtCliente.SearchProvider = new HistorialLoadScope { owner = this, token = token }.SearchClientesAsync;
                    foreach (var column in dgHistorialVentas.Columns)
                    {
                        // Only the column whose layout key equals the query's sort key shows a
                        // direction; every other column is cleared.
                        column.SortDirection = DataGridLayoutBehavior.GetColumnLayoutKey(column) == queryActual.SortKey
                            ? queryActual.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending
                            : null;
                    }
                    historyCards.RefreshSortStatus();
                }
                finally { _suspendHistorialFilters = previousFilters; }
                ActualizarTotales();
                outcome = "APPLIED";
                tBind = bindSw.ElapsedMilliseconds;
                var appliedMs = loadWatch.ElapsedMilliseconds;
                // ResumeUiMs is the query time left over after queueing and reading, with a floor
                // of zero. A query of 120 ms with 30 ms queued and 80 ms reading logs 10.
                AppLog.Info("Informes", "BuscarHistorial", "Página y totales del historial cargados.", "OK", operacionId: performanceId, duracionMs: loadWatch.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["Documentos"] = page.TotalCount.ToString(),
                        ["Filas"] = page.Rows.Count.ToString(),
                        ["QueryMs"] = tQuery.ToString(CultureInfo.InvariantCulture),
                        ["BindMs"] = tBind.ToString(CultureInfo.InvariantCulture),
                        ["QueueMs"] = readMeasurement.QueueMs.ToString("F2", CultureInfo.InvariantCulture),
                        ["ReadMs"] = readMeasurement.ReadMs.ToString("F2", CultureInfo.InvariantCulture),
                        ["ResumeUiMs"] = Math.Max(0, tQuery - readMeasurement.QueueMs - readMeasurement.ReadMs).ToString("F2", CultureInfo.InvariantCulture),
                        ["ScannedRows"] = page.ScannedRows.ToString(CultureInfo.InvariantCulture),
                        ["PresentedRows"] = page.PresentedRows.ToString(CultureInfo.InvariantCulture),
                        ["VisitAndCollectMs"] = page.VisitAndCollectMs.ToString("F2", CultureInfo.InvariantCulture),
                        ["FinalizePageMs"] = page.FinalizePageMs.ToString("F2", CultureInfo.InvariantCulture),
                        ["Reason"] = reason,
                        ["View"] = viewMode,
                        ["Transition"] = transition.ToString(),
                        ["PageSize"] = pageSize.ToString(CultureInfo.InvariantCulture),
                        ["Sort"] = queryActual.SortKey,
                        ["Source"] = page.Continuity.Local ? "Mirror" : "Primary"
                    });

                // Queued at ContextIdle so the cards rebuild after the higher-priority binding and
                // layout work has run.
                _ = Dispatcher.BeginInvoke(new Action(() => historyCards.RebuildFromOrderedRows()), DispatcherPriority.ContextIdle);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Any exception raised once this call's token is cancelled counts as CANCELLED,
                // not only cancellation exceptions.
                outcome = "CANCELLED";
            }
            catch (DocumentOriginChangedException exception)
            {
                // Outside a transition, with a runtime present, the failed or current query is
                // kept as the transition query and a refresh is marked pending. In a transition
                // the previous page stays and the message explains why. Otherwise the user is only
                // informed.
                outcome = "ORIGIN_CHANGED";
                if (_historyRuntime is not null && !transition)
                {
                    _historyRefreshPending = true;
                    _historyTransitionQuery = _historyRequestedQuery ?? _historialQuery;
                }
                else if (transition)
                {
                    HistoryContinuityMessage =
                        "Se conservó el historial anterior: el filtro está vinculado a un documento cuyo nuevo origen no pudo verificarse. " +
                        exception.Message;
                }
                else
                {
                    ShowHistorialMessage(exception.Message, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                outcome = "ERROR";
                AppLog.Error("Informes", "BuscarHistorial", "Error al buscar historial.", ex, "FALLA", performanceId);
                if (transition)
                {
                    // The counter rises on each failed transition, and a refresh stays pending
                    // only while it is at most 2. The first and second failures retry, and the
                    // third gives up and asks for a manual refresh.
                    _historyRefreshPending = ++_historyTransitionRetries <= 2;
                    HistoryContinuityMessage =
                        _historyRefreshPending
                            ? "La conexión está cambiando. Se conserva el historial y se reintentará automáticamente."
                            : "No se pudo actualizar la conexión del historial. Se conserva la consulta anterior, incluidos sus pendientes. Usá Actualizar para reintentar.";
                }
                else
                {
                    ShowHistorialMessage(
                        "No se pudo cargar el historial. Se conservó la consulta anterior; volvé a intentar.",
                        MessageBoxImage.Error);
                }
            }
            finally
            {
                // Every exit that did not replace the visible page is logged, including validation
                // rejects, stale contexts, cancellations and errors.
                if (outcome != "APPLIED")
                {
                    AppLog.Info("Performance", "HistorialDescartado",
                        "La solicitud terminó sin reemplazar la página visible.",
                        outcome, performanceId, duracionMs: loadWatch.ElapsedMilliseconds,
                        extra: new Dictionary<string, string>
                        {
                            ["Reason"] = reason,
                            ["View"] = viewMode,
                            ["ReadOutcome"] = readMeasurement.Outcome,
                            ["QueueMs"] = readMeasurement.QueueMs.ToString("F2", CultureInfo.InvariantCulture),
                            ["ReadMs"] = readMeasurement.ReadMs.ToString("F2", CultureInfo.InvariantCulture)
                        });
                }

                // Only the request that still owns the current token source clears the busy state
                // and queues the next transition. A superseded call skips this so it does not end
                // the newer request's loading state.
                if (ReferenceEquals(_historialReadCts, cts))
                {
                    _historialReadCts = null;
                    SetHistorialBusy(false);
                    _isLoadingHistorial = false;
                    _historyRequestedQuery = null;
                    NotifyHistorialPaging();
                    QueueHistoryTransition();
                }
                // Each call disposes its own token source, whether or not it was superseded.
                cts.Dispose();
            }
        }

        /// <summary>
        /// Uses the same cancel-and-replace pattern as the history search. Desde is used as passed,
        /// while Hasta is extended to the last tick of its day.
        /// </summary>
        private async Task BuscarSinVentasRotacionAsync(DateTime desde, DateTime hasta)
        {
            _sinVentasReadCts?.Cancel();
            var cts = new CancellationTokenSource();
            _sinVentasReadCts = cts;
            try
            {
                var context = UiReadContext.Capture();
                var query = new ProductosSinVentasPageRequest
                {
                    Desde = desde,
                    Hasta = hasta.Date.AddDays(1).AddTicks(-1),
                    PageSize = _graficosSinVentasRowsPerPage,
                    SortKey = _sinVentasSortKey,
                    Descending = _sinVentasDescending
                };
                var page = await UiReadScheduler.RunAsync(
                    () => _dbHelper.GetProductosSinVentasPageAsync(
                        query, cts.Token),
                    "Rotacion.SinVentas", cts.Token).ConfigureAwait(true);

                cts.Token.ThrowIfCancellationRequested();
                // The page is applied only if the UI context captured before the read is still
                // current.
                if (context.IsCurrent)
                    ApplyUnsoldPage(query, page);
            }
            catch (Exception) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                AppLog.Error("Informes", "SinVentasRotacion",
                    "No se pudo cargar los productos con stock sin ventas.", ex);
            }
            finally
            {
                // Only the newest request clears the field, so an older call finishing late leaves
                // the newer token source in place.
                if (ReferenceEquals(_sinVentasReadCts, cts))
                    _sinVentasReadCts = null;
                cts.Dispose();
            }
        }

        /// <summary>
        /// Runs each time the control is loaded, so the queue handler is removed before it is added
        /// again, which keeps it from being attached twice.
        /// </summary>
        private async void Informes_Loaded(object sender, RoutedEventArgs e)
        {
            SubscribeHistoryContinuity();
            if (_afipQueueService is not null && _queueUpdatedHandler is not null)
            {
                _afipQueueService.QueueUpdated -= _queueUpdatedHandler;
                _afipQueueService.QueueUpdated += _queueUpdatedHandler;
            }
            try
            {
                ActualizarColoresGraficos();
                // These two are started without being awaited, so the history load does not wait
                // for them.
                CargarImpresorasHistorialAsync();
                ActualizarEtiquetaNumeroHistorialAsync();
                // Awaited so that the tab visibility checked below reflects the current
                // permissions.
                await AplicarPermisosTabsInformesAsync();

                // Skips the automatic load one time only, because finally always resets the flag.
                if (_skipNextAutoHistorialLoad)
                    return;
                if (tabHistorial?.Visibility != Visibility.Visible)
                    return;

                // If a previous query exists and its context is still current, it is re-run as a
                // transition that keeps its filters and sort. Otherwise the persisted dates are
                // restored and a fresh search starts.
                if (_historialQuery is not null && (_historialQueryContext?.IsCurrent ?? false))
                {
                    await BuscarHistorialAsync(null, false, true, true, "Informes_Loaded");
                    return;
                }

                RestablecerFechasHistorialPersistidas();
                await BuscarHistorialAsync(null, false, false, false, "Informes_Loaded");
            }
            finally
            {
                // Runs even after the early returns or an exception, so anyone waiting on the
                // completion source is released and the source is then dropped.
                _skipNextAutoHistorialLoad = false;
                _loadedCompletionSource?.TrySetResult(true);
                _loadedCompletionSource = null;
            }
        }
    }
}
