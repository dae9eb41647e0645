/*
 * Private helper classes nested in the Informes control, each holding the values one step of the
 * reports screen works on, set through public fields before its methods run. Sales history is read
 * from the database or through a hybrid cloud/offline runtime, filtered row by row, then sorted;
 * exports and page loads enumerate those rows. Most readers check a UiReadContext so work started
 * for one session or branch stops once it is no longer current. Other helpers remap record ids by
 * sync id, build analytics rows, log first-render timings, search clients and show tickets and
 * snackbars through shared owner state such as the snackbar sequence counter.
 */
using MaterialDesignThemes.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas.Exportacion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        private sealed partial class HistorialExportReader
        {
            public Informes owner;
            public CancellationToken token;
            public HistorialQuery query;
            public sistemaStock.Helpers.UiReadContext context;
            /// <summary>
            /// Created on the first read and kept, so later reads on the same reader reuse the same
            /// delegate.
            /// </summary>
            public Comparison<HistorialOrder> orderComparison;
            public Func<VentaHistorialItem, HistorialOrder> orderSelector;

            internal async Task<List<VentaHistorialItem>> ReadHistorialAsync()
            {
                // With no runtime, or a disabled one, history is read straight from the owner's
                // helper as Online. Otherwise the runtime is handed ReadHistorialFromSourceAsync
                // as a callback and supplies the source and continuity state itself.
                sistemaStock.Services.CloudOfflineRuntimeService runtime = sistemaStock.Helpers.CloudOfflineHybridDatabaseHelper.GetRuntime(owner._dbHelper);
                List<VentaHistorialItem> result;
                if (runtime == null || !runtime.Enabled)
                {
                    result = await ReadHistorialFromSourceAsync(owner._dbHelper, HistoryContinuityState.Online);
                }
                else
                {
                    result = await runtime.ReadHistoryAsync<List<VentaHistorialItem>>(new Func<sistemaStock.Helpers.IDatabaseHelper, HistoryContinuityState, Task<List<VentaHistorialItem>>>(ReadHistorialFromSourceAsync), token, true);
                }
                return result;
            }

            internal async Task<List<VentaHistorialItem>> ReadHistorialFromSourceAsync(sistemaStock.Helpers.IDatabaseHelper source, HistoryContinuityState state)
            {
                List<VentaHistorialItem> rows;
                // The origin comes from the query snapshot, or from OriginReference when there is
                // none. It is disposed in the finally block even when the read is cancelled.
                DocumentOriginScope origin = DocumentOriginScope.Capture(query.Snapshot ?? query.OriginReference);
                try
                {
                    // RetainMirrorReads is only requested for local reads, and before any rows are
                    // visited.
                    if (state.Local)
                        DocumentOriginScope.RetainMirrorReads();
                    rows = new List<VentaHistorialItem>();
                    // The callback runs once per row and checks cancellation and context on every
                    // row, so a session or branch change stops the read partway. Rows are filtered
                    // as they arrive, so rows that do not match are never stored.
                    await DocumentOriginScope.Bind(source).VisitHistorialAsync(query.Desde, query.Hasta, (row, imports) => {
                        token.ThrowIfCancellationRequested();
                        if (!context.IsCurrent)
                            throw new OperationCanceledException("La sesión o sucursal cambió durante la lectura.");
                        VentaHistorialItem item = Informes.CreateHistorialItem(row, imports);
                        if (Informes.MatchesHistorial(item, query.Filter))
                            rows.Add(item);
                    }, null, query.Sources, token);
                    // Checked again after the visit, because the context can change after the last
                    // row or when no rows were visited.
                    if (!context.IsCurrent)
                        throw new OperationCanceledException("La sesión o sucursal cambió durante la lectura.");
                    Comparison<HistorialOrder> comparison = orderComparison;
                    if (comparison == null)
                    {
                        comparison = orderComparison = (HistorialOrder left, HistorialOrder right) => {
                            return Informes.CompareHistoryOrder(left, right, query.Descending);
                        };
                    }
                    Comparer<HistorialOrder> comparer = Comparer<HistorialOrder>.Create(comparison);
                    List<VentaHistorialItem> sourceRows = rows;
                    Func<VentaHistorialItem, HistorialOrder> selector = orderSelector;
                    if (selector == null)
                    {
                        selector = orderSelector = (VentaHistorialItem r) => {
                            return Informes.HistoryOrder(r, query.SortKey, query.Filter);
                        };
                    }

                    // OrderBy is a stable sort, so rows whose order keys compare equal keep the
                    // order in which they were visited.
                    return sourceRows.OrderBy(selector, comparer).ToList();
                }
                finally { origin?.Dispose(); }
            }
        }

        private sealed class HistorialRebindScope
        {
            public IDatabaseHelper db;
            public CancellationToken token;

            public HistorialRebindScope()
            {
            }

            /// <summary>
            /// Maps an old record id to the current Id of the row that has the same OfflineSyncId.
            /// Any ambiguity is raised as DocumentOriginChangedException. The value of previousId
            /// is only tested for presence.
            /// </summary>
            internal async Task<long?> RebindIdAsync(string table, long? previousId, string sync)
            {
                if (!previousId.HasValue)
                    return null;
                if (string.IsNullOrWhiteSpace(sync))
                    throw new DocumentOriginChangedException();
                // The table name is concatenated into the SQL and cannot be bound as a parameter,
                // so only plain identifiers pass. "Ventas" matches, while "Ventas x" or a name
                // starting with a digit throws.
                if (table == null || !Regex.IsMatch(table, "^[A-Za-z_][A-Za-z0-9_]*$"))
                    throw new DocumentOriginChangedException();
                // LIMIT 2 is enough to tell none, one and several matches apart; only exactly one
                // match is accepted.
                List<long> matches = await db.QueryAsync<long>("SELECT Id FROM " + table + " WHERE OfflineSyncId=@sync LIMIT 2",
                    new { sync }, token, "RebindHistoryFilterAsync");
                if (matches.Count != 1)
                    throw new DocumentOriginChangedException();
                bool exists;
                // Any table other than "Ventas" is confirmed through GetRemitoAsync.
                if (table == "Ventas")
                {
                    exists = await db.GetVentaCabeceraAsync(matches[0], token) != null;
                }
                else
                {
                    exists = await db.GetRemitoAsync(matches[0], token) != null;
                }
                if (!exists)
                    throw new DocumentOriginChangedException();
                return matches[0];
            }
        }

        private sealed class WindowFirstRenderTrace
        {
            public bool logged;
            public Window window;
            public Informes owner;
            public string action;
            public Stopwatch stopwatch;
            public VentaHistorialItem item;
            public string origin;
            public PdfHelper.TicketFormato? formato;
            public IDictionary<string, string> extra;

            /// <summary>
            /// The logged flag and the unsubscribe make sure the first-render timing is written
            /// once, even if the event fires again.
            /// </summary>
            internal void OnContentRendered(object sender, EventArgs args)
            {
                if (logged)
                    return;
                logged = true;
                window.ContentRendered -= OnContentRendered;
                owner.LogHistorialTiming(action, "La ventana terminó de renderizarse por primera vez.", stopwatch, item, origin, formato, extra);
            }
        }

        private sealed class ProductosSinVentasLoader
        {
            public Informes owner;
            public ProductosSinVentasPageRequest query;
            public CancellationTokenSource cts;

            internal Task<ListPage<ProductoSinVentaRow>> LoadPageAsync()
            {
                // The token is read from cts when the call starts, so cancelling cts afterwards
                // reaches the page query.
                return owner._dbHelper.GetProductosSinVentasPageAsync(query, cts.Token);
            }
        }

        private sealed class AnalyticsBuildScope
        {
            public VentasAnalyticsResumen rowsPrevio;
            public bool porMes;
            public Dictionary<DateTime, decimal> gananciaPorDia;
            public bool hayGanancia;
            public VentasAnalyticsResumen rowsActual;
            public string[] nombresDias;

            /// <summary>
            /// Percentage change of the current value against the previous one, with a sign, a
            /// theme brush and a label. With no previous rows, or a zero previous value, it returns
            /// a neutral label and avoids dividing by zero. Example: actual 150 and previous 120
            /// give 30 / 120 * 100 = 25, shown as "+25.0" in CulturaArs formatting. Abs on the
            /// divisor keeps growth positive: actual 50 and previous -100 give +150. A change of
            /// zero also gets "+" and the success brush.
            /// </summary>
            internal (string texto, Brush brush) FormatVariacion(decimal actualVal, decimal previoVal)
            {
                if (rowsPrevio.Cantidad == 0 || previoVal == decimal.Zero)
                    return ("— sin período anterior", Informes.ThemeBrush("AppNeutralBrush"));
                decimal variacion = (actualVal - previoVal) / Math.Abs(previoVal) * 100m;
                string signo = variacion >= decimal.Zero ? "+" : "";
                Brush brush = variacion >= decimal.Zero ? Informes.ThemeBrush("AppSuccessForegroundBrush") : Informes.ThemeBrush("AppDangerBrush");
                return (signo + variacion.ToString("N1", Informes.CulturaArs) + "% vs período anterior", brush);
            }

            /// <summary>
            /// In daily mode this is a lookup by date that returns zero when the date is missing.
            /// In monthly mode it sums every day in the same year and month, so entries on the 3rd
            /// and the 17th are added together.
            /// </summary>
            internal decimal GananciaDelPeriodo(DateTime periodo)
            {
                if (!porMes)
                {
                    decimal ganancia;
                    if (!gananciaPorDia.TryGetValue(periodo.Date, out ganancia))
                        return decimal.Zero;
                    return ganancia;
                }
                return gananciaPorDia.Where((KeyValuePair<DateTime, decimal> d) => {
                    return d.Key.Year == periodo.Year && d.Key.Month == periodo.Month;
                }).Sum((KeyValuePair<DateTime, decimal> d) => {
                    return d.Value;
                });
            }

            internal (string periodo, decimal total, decimal gan, int tv) ToPeriodoRow((DateTime periodo, decimal total, decimal gan, int tv) g)
            {
                // The label is MM/yyyy per month or dd/MM per day. The incoming g.gan is replaced
                // by GananciaDelPeriodo, or by zero when there is no profit data.
                return (porMes ? g.periodo.ToString("MM/yyyy") : g.periodo.ToString("dd/MM"), g.total, hayGanancia ? GananciaDelPeriodo(g.periodo) : decimal.Zero, g.tv);
            }

            internal (string dia, decimal total, int tv) ToDiaRow(DayOfWeek d, int i)
            {
                // When no entry exists for the day, FirstOrDefault yields the default tuple, so
                // the row shows 0 total and 0 sales. The label is taken from nombresDias by
                // position i, not by d, so the caller must pass matching pairs.
                var (_, t, tv) = rowsActual.Dias.FirstOrDefault((x) => {
                    return x.Item1 == d;
                });
                return (nombresDias[i], t, tv);
            }

            internal (int hora, decimal total, int tv) ToHoraRow(int h)
            {
                // A missing hour also falls back to the default tuple, giving 0 total and 0 sales.
                var (_, t, tv) = rowsActual.Horas.FirstOrDefault((x) => {
                    return x.Item1 == h;
                });
                return (h, t, tv);
            }
        }

        private sealed class HistorialExportScope
        {
            public List<VentaHistorialItem> filasVisibles;
            public CancellationToken token;
            public sistemaStock.Helpers.UiReadContext context;
            public ExportacionService service;
            public List<ColumnSelection> columnasSeleccionadas;
            public string filePath;
            public bool pdfVertical;

            /// <summary>
            /// The rows are produced lazily while the exporter consumes them, and each one checks
            /// cancellation and context. A branch or session change therefore aborts an export that
            /// is already running.
            /// </summary>
            internal IEnumerable<VentaHistorialItem> EnumerateRows()
            {
                foreach (VentaHistorialItem row in filasVisibles)
                {
                    token.ThrowIfCancellationRequested();
                    if (!context.IsCurrent)
                        throw new OperationCanceledException("La sesión o sucursal cambió durante la exportación.");
                    yield return row;
                }
            }

            internal void ExportExcel()
            {
                service.ExportarExcel(EnumerateRows(), columnasSeleccionadas, filePath, "Historial", token);
            }

            internal void ExportPdf(string temporary)
            {
                // This writes to the temporary path supplied by the caller, not to filePath.
                // Cancellation still reaches the PDF export through EnumerateRows, even though no
                // token is passed.
                service.ExportarPdf(EnumerateRows(), columnasSeleccionadas, temporary, "Historial de ventas", pdfVertical);
            }

            internal bool IsContextCurrent()
            {
                return context.IsCurrent;
            }
        }

        private sealed class HistorialLoadScope
        {
            public Informes owner;
            public HistorialCandidate anchor;
            public bool before;
            public CancellationToken token;
            public sistemaStock.Helpers.UiReadContext readContext;
            public string performanceId;
            public Stopwatch loadWatch;
            public string reason;
            public string viewMode;

            internal async Task<IEnumerable> SearchClientesAsync(string search, CancellationToken searchToken)
            {
                // Results go through CloudOfflineUiFallbackHelper under the
                // "Informes.BuscarCliente" name and are capped at 50 by the call.
                List<Cliente> clientes = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(owner._dbHelper, (IDatabaseHelper db, CancellationToken ct) => {
                    return db.SearchClientesAsync(search, 50, ct);
                },
                "Informes.BuscarCliente", searchToken);
                return new Cliente[]
                {
                    new Cliente {
                        Nombre = "Todos los clientes",
                        RazonSocial = "Todos los clientes"
                    }
                }.Concat(clientes).ToList();
            }
        }

        private sealed class HistorialPageScope
        {
            public HistorialQuery query;
            public int size;
            public HistorialPage page;
            public long appliedMs;
            public Informes.HistorialLoadScope load;

            internal Task<HistorialPage> ReadPageAsync()
            {
                // Reads one page relative to the anchor; before selects the direction from the
                // anchor.
                return Informes.ReadHistorialPageAsync(load.owner._dbHelper, query, size, load.anchor, load.before, load.token);
            }

            internal void LogContextIdle()
            {
                // Only logs when the control is still loaded, the context is current and this page
                // is still the one shown. Otherwise a newer load has replaced it. AfterApplyMs is
                // the elapsed time minus appliedMs, for example 340 - 300 = 40.
                if (!load.owner.IsLoaded || !load.readContext.IsCurrent || load.owner._historialPage != page)
                    return;
                sistemaStock.Helpers.AppLog.Info("Performance", "HistorialPresentacion", "La página de historial alcanzó reposo de interfaz.", null, load.performanceId, null, null, new long?(load.loadWatch.ElapsedMilliseconds), new Dictionary<string, string> {
            { "Stage", "ContextIdle" },
            { "VisibleRows", page.Rows.Count.ToString() },
            { "AfterApplyMs", (load.loadWatch.ElapsedMilliseconds - appliedMs).ToString(CultureInfo.InvariantCulture) },
            { "Reason", load.reason },
            { "View", load.viewMode }
        });
            }
        }

        private sealed class ComboSelectionMatcher
        {
            public string seleccionActual;

            internal bool Matches(ComboBoxItem it)
            {
                // Compares the item text ignoring case. An item with null Content only matches a
                // null selection.
                return string.Equals(it.Content?.ToString(), seleccionActual, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class TicketPreviewScope
        {
            public bool soloCopia;
            public Window ownerWindow;
            public VentaHistorialItem traceItem;
            public Stopwatch traceStopwatch;
            public Informes owner;
            public PdfHelper.TicketFormato formato;

            internal void OnCambioTicketError(Exception ex)
            {
                string message = "No se pudo generar el ticket de cambio.";
                // soloCopia decides whether the message says only the available ticket will open
                // or that the requested ticket will continue. Exception details are appended only
                // when the message is not blank.
                message += soloCopia ? " Se abrirá únicamente el ticket disponible." : " Se continuará con el ticket solicitado.";
                if (!string.IsNullOrWhiteSpace(ex?.Message))
                    message = message + "\nDetalle: " + ex.Message;
                CustomMessageBox.Show(message, "Ticket de cambio", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            internal bool ShowPdf(string path)
            {
                PdfViewerTrace trace = new PdfViewerTrace();
                trace.preview = this;
                trace.path = path;
                try
                {
                    // Any failure while opening the viewer is reported as false instead of
                    // propagating. The callback attaches first-render tracing to the viewer once
                    // it opens.
                    return PdfViewerHelper.ShowPdf(trace.path, "Comprobante", ownerWindow, new Action<PdfPreviewWindow>(trace.OnViewerOpened));
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private sealed class PdfViewerTrace
        {
            public string path;
            public TicketPreviewScope preview;

            public PdfViewerTrace()
            {
            }

            internal void OnViewerOpened(PdfPreviewWindow viewer)
            {
                // Tracing is skipped unless both a trace item and a stopwatch were provided. The
                // path is passed through SafePath before it is logged.
                if (preview.traceItem == null || preview.traceStopwatch == null)
                    return;
                preview.owner.TrackWindowFirstRender(viewer, preview.traceStopwatch, preview.traceItem, "HistorialAbrirVentaPdfTrace", "VentaPdf", preview.formato, new Dictionary<string, string> {
            { "Stage", "WindowFirstRender" },
            { "Path", LogSanitizer.SafePath(path) }
        });
            }
        }

        private sealed class SnackbarScope
        {
            public Informes owner;
            public string texto;
            public PackIconKind icono;

            internal void Show()
            {
                if (!owner.IsLoaded || owner.SnackbarHost == null || owner.SnackbarText == null || owner.SnackbarIcon == null)
                    return;
                string text = texto.Trim();
                Informes target = owner;
                // Every call takes a new sequence number, so a reveal queued by an earlier call
                // sees a mismatch and does nothing.
                int next = owner._snackbarSequence + 1;
                target._snackbarSequence = next;
                int sequence = next;
                // The timer is stopped and the host collapsed before the new text and icon are
                // set, so the previous message is hidden while they change. The host is shown
                // again at Background priority.
                owner._snackbarHideTimer.Stop();
                owner.SnackbarHost.Visibility = Visibility.Collapsed;
                owner.SnackbarText.Text = text;
                owner.SnackbarIcon.Kind = icono;
                owner.Dispatcher.BeginInvoke(new Action(() => {
                    // Only the most recent Show reveals the host and restarts the hide timer.
                    if (!owner.IsLoaded || owner.SnackbarHost == null || sequence != owner._snackbarSequence)
                        return;
                    owner.SnackbarHost.Visibility = Visibility.Visible;
                    owner._snackbarHideTimer.Start();
                }), DispatcherPriority.Background, Array.Empty<object>());
            }
        }

        private sealed class SnackbarReveal
        {
            public int sequence;
            public SnackbarScope snackbar;

            internal void Reveal()
            {
                // Same guard as the queued reveal in Show. It uses the sequence stored in this
                // object, so a reveal that has been superseded does nothing.
                if (!snackbar.owner.IsLoaded || snackbar.owner.SnackbarHost == null || sequence != snackbar.owner._snackbarSequence)
                    return;
                snackbar.owner.SnackbarHost.Visibility = Visibility.Visible;
                snackbar.owner._snackbarHideTimer.Start();
            }
        }
    }
}
