/*
 * Part of the reports control that reads the sales history list and keeps it steady while the data
 * source moves between the server and a local offline mirror. When a cloud offline runtime is
 * present, each snapshot change with a new key cancels the running read, shows a continuity
 * message and queues a debounced reload that keeps filters and the rows already on screen.
 * ReadHistorialPageAsync picks the runtime or the plain helper, and ReadHistorialPageCoreAsync
 * rebinds saved ids, visits every row of the period into a collector and tags each row with its
 * origin and offline state. Document identity checks and the ordering key let an earlier selection
 * be found again in a new page.
 */
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Services;
using sistemaStock.Models;
using LiveCharts;
using LiveCharts.Wpf;
using sistemaStock.Ventanas.Controles;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using ClosedXML.Excel;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Documents;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by SubscribeHistoryContinuity and cleared by UnsubscribeHistoryContinuity; it stays
        /// null when the database helper has no runtime, and several handlers treat null as "not
        /// subscribed" and do nothing.
        /// </summary>
        private CloudOfflineRuntimeService _historyRuntime;
        /// <summary>
        /// Key of the last runtime snapshot handled, so notifications that do not change the key
        /// start no reload.
        /// </summary>
        private HistoryStateKey _historyStateKey;
        /// <summary>
        /// Set when a snapshot change needs a reload. It is cleared only when the debounced reload
        /// actually starts or on unsubscribe, so a queued run that bails out leaves it set.
        /// </summary>
        private bool _historyRefreshPending;
        private HistorialQuery _historyRequestedQuery;
        /// <summary>
        /// Query to restore after a connection change: the query still in flight if there is one,
        /// otherwise the last applied query.
        /// </summary>
        private HistorialQuery _historyTransitionQuery;
        /// <summary>
        /// Reset to zero on each snapshot change with a new key.
        /// </summary>
        private int _historyTransitionRetries;
        private HistorialQuery _historialQuery;
        private sistemaStock.Helpers.UiReadContext _historialQueryContext;
        private CancellationTokenSource _historialExportCts;
        private HistorialPage _historialPage;
        private sistemaStock.Models.ProductosSinVentasPageRequest _sinVentasQuery;
        private CancellationTokenSource _sinVentasReadCts;
        private bool _actualizandoNavegacionTabs;
        private readonly IDatabaseHelper _dbHelper;
        private readonly PermissionService _permissionService;
        private readonly ConnectionMonitor _connectionMonitor;
        private readonly AfipQueueService _afipQueueService;
        private readonly LowStockSnapshotService _lowStockSnapshotService;
        private readonly ReposicionService _reposicionService;
        private Action _queueUpdatedHandler;
        private const string PresupuestoBarcodeCaption = "Escaneá este código para cargar el presupuesto";
        internal const int TopRankingPantalla = 10;
        
        private DateTime _ventasDesde;
        private DateTime _ventasHasta;
        private string _etiquetaBaseImportes;
        private bool _etiquetaBaseResuelta;
        private bool _suppressGraficosSinVentasRowsPerPageSelectionChanged;
        private bool _suppressGraficosSinVentasPageJumpSelectionChanged;
        private int _graficosSinVentasFilteredItemsCount;
        private int _lastGraficosSinVentasPageJumpTotal;
        private DateTime? _rotacionConsultadaDesde;
        private DateTime? _rotacionConsultadaHasta;
        private int _rotacionConsultadaUmbral;
        private bool _generandoRotacion;
        private bool _cajaInformesLoaded;
        private bool _suppressRotacionRowsPerPageSelectionChanged;
        private bool _suppressRotacionPageJumpSelectionChanged;
        private int _rotacionFilteredItemsCount;
        private int _lastRotacionPageJumpTotal;
        private (decimal Facturacion, int Operaciones, decimal TicketPromedio, decimal Margen) _analyticsKpisActual;
        
        // Persistir las fechas del historial entre usos
        private static DateTime? _ultimaFechaHistorialDesde;
        private static DateTime? _ultimaFechaHistorialHasta;

        private bool _skipNextAutoHistorialLoad;
        private TaskCompletionSource<bool> _loadedCompletionSource;
        private string _selectedHistorialPrinter;
        private readonly DispatcherTimer _snackbarHideTimer;
        private readonly DispatcherTimer _rotacionThumbnailRefreshDebounce;
        private readonly DispatcherTimer _graficosSinVentasThumbnailRefreshDebounce;
        private bool _pendingRotacionThumbnailRefresh;
        private bool _pendingGraficosSinVentasThumbnailRefresh;
        private int _snackbarSequence;
        private bool _gananciasInformesLoaded;
        private bool _isLoadingLowStock;
        private IReadOnlyDictionary<string, long> _lowStockAlertRecencyOrder;
        private ReposicionReporte _reposicionReporte;
        private bool _actualizandoProveedoresReposicion;
        private StockReportSummary _ultimoInformeStock;
        private const int MaxGruposGraficoStock = 8;
        private const int MaxFilasBajoCostoInforme = 100;
        private bool _generatingCharts;
        private CancellationTokenSource _chartsReadCts;
        private CancellationTokenSource _chartsExportCts;
        private int _printerLoadVersion;
        private bool _chartsCurrent;
        private const string HistorialDefaultColumnsToken = "__DEFAULT__";
        private long? _ventaIdFiltroTemporal;
        private long? _ventaOrigenIdFiltroTemporal;
        private object _historialDocumentReference;
        private long? _remitoOrigenIdFiltroTemporal;
        private bool _abrirDetalleVentaForzado;
        private bool _suspendHistorialFilters;
        private bool _soloComprobantesConProblema;
        private Visibility? _estadoArcaRestaurar;
        private bool _isLoadingHistorial;
        private CancellationTokenSource _historialReadCts;
        private const int MaxVentasConsultadasPorPeriodoProblemas = 200;
        private decimal _reporteUnidades;
        private decimal _reporteIngresos;
        private decimal _reporteGanancia;
        private double _reporteMargen;
        private string _ivaGestionInformativoCobertura;
        private bool _mostrarIvaGestionInformativo;
        private Producto _productoSeleccionadoReporte;
        private bool _isSelectingProduct;

        /// <summary>
        /// Runs only when the filter links to a sale, an origin sale or an origin delivery note.
        /// Each numeric id is turned into its offline sync id and the trio is stored against the
        /// snapshot in the shared LinkedFilters map. The lock is needed because the map is static
        /// and reads can finish concurrently. Removing before adding makes a later read of the same
        /// snapshot replace the earlier entry.
        /// </summary>
        private static async Task RememberHistoryFilterAsync(IDatabaseHelper db, HistorialFilter filter,
            HistorialReadSnapshot snapshot, CancellationToken token)
        {
            if (!filter.VentaId.HasValue && !filter.VentaOrigenId.HasValue
                && !filter.RemitoOrigenId.HasValue)
                return;
            var ventaId = await db.GetOfflineSyncIdAsync("Ventas", filter.VentaId, token);
            var origenId = await db.GetOfflineSyncIdAsync("Ventas", filter.VentaOrigenId, token);
            var remitoId = await db.GetOfflineSyncIdAsync("Remitos", filter.RemitoOrigenId, token);
            var remembered = new LinkedHistoryFilter(ventaId, origenId, remitoId);
            lock (LinkedFilters)
            {
                LinkedFilters.Remove(snapshot);
                LinkedFilters.Add(snapshot, remembered);
            }
        }
        /// <summary>
        /// Used only while a transition is under way. For each linked id that has both a numeric id
        /// and a sync id, the sync id is looked up again in the current database. If it maps to a
        /// different id, for example a filter holding VentaId 42 whose sync id now resolves to 57
        /// or to nothing, the saved query is rejected with NotSupportedException. Otherwise the
        /// query comes back unchanged.
        /// </summary>
        private static async Task<HistorialQuery> RebindHistoryFilterAsync(
            IDatabaseHelper db, HistorialQuery query, CancellationToken token)
        {
            var filter = query.Filter;
            if (filter.VentaId != null && !string.IsNullOrWhiteSpace(filter.VentaOfflineSyncId))
            {
                var id = await db.GetEntityIdByOfflineSyncIdAsync(
                    "Ventas", filter.VentaOfflineSyncId, token);
                if (id != filter.VentaId)
                    throw new NotSupportedException("La consulta guardada ya no existe en esta copia local.");
            }
            if (filter.VentaOrigenId != null
                && !string.IsNullOrWhiteSpace(filter.VentaOrigenOfflineSyncId))
            {
                var id = await db.GetEntityIdByOfflineSyncIdAsync(
                    "Ventas", filter.VentaOrigenOfflineSyncId, token);
                if (id != filter.VentaOrigenId)
                    throw new NotSupportedException("La consulta guardada ya no existe en esta copia local.");
            }
            if (filter.RemitoOrigenId != null
                && !string.IsNullOrWhiteSpace(filter.RemitoOrigenOfflineSyncId))
            {
                var id = await db.GetEntityIdByOfflineSyncIdAsync(
                    "Remitos", filter.RemitoOrigenOfflineSyncId, token);
                if (id != filter.RemitoOrigenId)
                    throw new NotSupportedException("La consulta guardada ya no existe en esta copia local.");
            }
            return query;
        }

        public string HistoryContinuityMessage
        {
            get { return _historyContinuityMessage; }
            private set { _historyContinuityMessage = value; OnProp(nameof(HistoryContinuityMessage)); }
        }

        /// <summary>
        /// The ?? keeps the first TransitionFrom across repeated transitions, so the starting point
        /// is not lost when a second change arrives mid-transition. The snapshot is cleared so the
        /// next read is fresh rather than pinned.
        /// </summary>
        internal static HistorialQuery BeginHistoryTransition(HistorialQuery query,
            VentaHistorialItem selection)
            => query with
            {
                TransitionFrom = query.TransitionFrom ?? query.Snapshot,
                Snapshot = null,
                Selection = selection
            };

        /// <summary>
        /// Calling it again while subscribed does nothing. The state key is taken before hooking
        /// the event, so the first notification can be compared against the current state.
        /// </summary>
        private void SubscribeHistoryContinuity()
        {
            if (_historyRuntime != null) return;
            _historyRuntime = CloudOfflineHybridDatabaseHelper.GetRuntime(_dbHelper);
            if (_historyRuntime == null) return;
            _historyStateKey = HistoryStateKey.From(_historyRuntime.Snapshot);
            _historyRuntime.SnapshotChanged += HistorySnapshotChanged;
        }

        /// <summary>
        /// Cancelling the debouncer drops any reload still waiting, so no reload starts after the
        /// control is unsubscribed.
        /// </summary>
        private void UnsubscribeHistoryContinuity()
        {
            if (_historyRuntime != null)
                _historyRuntime.SnapshotChanged -= HistorySnapshotChanged;
            _historyRuntime = null;
            _historyContinuityDebouncer.Cancel();
            _historyRefreshPending = false;
        }

        /// <summary>
        /// The event may arrive off the UI thread, so the work is marshalled through the
        /// dispatcher. It is skipped once shutdown has started, and again inside the callback if
        /// the control was unloaded or unsubscribed in the meantime.
        /// </summary>
        private void HistorySnapshotChanged(CloudOfflineSnapshot snapshot)
        {
            if (Dispatcher.HasShutdownStarted) return;
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!IsLoaded || _historyRuntime == null) return;
                var key = HistoryStateKey.From(snapshot);
                if (key == _historyStateKey) return;
                _historyStateKey = key;
                _historyTransitionRetries = 0;
                _historyRefreshPending = true;
                _historyTransitionQuery = _historyRequestedQuery ?? _historialQuery;
                // Resolver stale-while-revalidate: cancela el read anterior y muestra
                // el placeholder de continuidad sin limpiar el DataGrid.
                _historialReadCts?.Cancel();
                HistoryContinuityMessage =
                    "Actualizando la conexión del historial. "
                    + "Se conservan los filtros y los documentos pendientes.";
                // The grid is not cleared here; it keeps the old rows until the queued reload
                // replaces them.
                QueueHistoryTransition();
            });
        }

        /// <summary>
        /// Every condition is checked again inside the debounced callback, because during the delay
        /// the read context may have gone stale, a load or export may have started, or the history
        /// tab may have been hidden. In each of those cases it returns and the pending flag stays
        /// set.
        /// </summary>
        private void QueueHistoryTransition()
        {
            if (!_historyRefreshPending || _historyRuntime == null || !IsLoaded) return;
            _ = _historyContinuityDebouncer.RunAsync(async token =>
            {
                if (token.IsCancellationRequested || !IsLoaded
                    || _historialQueryContext?.IsCurrent == false)
                    return;
                if (_isLoadingHistorial || _historialExportCts != null)
                    return;
                if (tabHistorial.Visibility != Visibility.Visible)
                    return;
                // Cleared before awaiting the reload, so another notification during the reload
                // queues a new one.
                _historyRefreshPending = false;
                await BuscarHistorialAsync(null, false, true, true, "QueueHistoryTransition");
            });
        }

        /// <summary>
        /// Matches a previous selection against a raw row. Both must be the same kind (sale, note
        /// or delivery note) and belong to the same branch. When the previous item has an offline
        /// sync id, the sync ids are compared ignoring case. Otherwise the id that fits the kind is
        /// compared: VentaId for a sale, RemitoId for a delivery note, NotaId for a note.
        /// </summary>
        internal static bool MayBeSameHistoryDocument(VentaHistorialItem previous,
            HistorialVentaDto row)
            => previous.EsNota == row.EsNota
                && previous.EsRemito == row.EsRemito
                && previous.IdentitySucursalId == row.SucursalId
                && (!string.IsNullOrWhiteSpace(previous.OfflineSyncId)
                    ? string.Equals(previous.OfflineSyncId, row.OfflineSyncId,
                        StringComparison.OrdinalIgnoreCase)
                    : !previous.EsNota
                        ? !previous.EsRemito ? previous.VentaId == row.VentaId
                            : previous.RemitoId == row.RemitoId
                        : previous.NotaId == row.NotaId);

        /// <summary>
        /// Stricter than MayBeSameHistoryDocument. Both items must belong to the current origin
        /// context, and without a sync id they must also come from the same source before their
        /// numeric ids are compared, so equal ids from different sources do not match.
        /// </summary>
        internal static bool SameHistoryDocument(VentaHistorialItem previous,
            VentaHistorialItem current)
            => DocumentOriginScope.IsCurrentContext(previous)
                && DocumentOriginScope.IsCurrentContext(current)
                && previous.EsNota == current.EsNota
                && previous.EsRemito == current.EsRemito
                && previous.IdentitySucursalId == current.IdentitySucursalId
                && (!string.IsNullOrWhiteSpace(previous.OfflineSyncId)
                    ? string.Equals(previous.OfflineSyncId, current.OfflineSyncId,
                        StringComparison.OrdinalIgnoreCase)
                    : DocumentOriginScope.SameSource(previous, current)
                        && (!previous.EsNota
                            ? !previous.EsRemito
                                ? previous.VentaId == current.VentaId
                                : previous.RemitoId == current.RemitoId
                            : previous.NotaId == current.NotaId));

        /// <summary>
        /// Restores only when the new page carries a selection. At most two matches are taken, and
        /// exactly one is required, so a missing or ambiguous match gives null instead of a guess.
        /// The chosen view format is carried over to the matched item.
        /// </summary>
        internal static VentaHistorialItem RestoreHistorySelection(
            HistorialPage page, VentaHistorialItem previous)
        {
            if (previous == null || page.Selection == null)
                return null;
            var candidates = page.Rows
                .Select(r => r.Item)
                .Where(r => SameHistoryDocument(previous, r))
                .Take(2)
                .ToArray();
            if (candidates.Length != 1)
                return null;
            candidates[0].FormatoVistaSeleccionado = previous.FormatoVistaSeleccionado;
            return candidates[0];
        }

        /// <summary>
        /// The date falls back from FechaOrden to the parsed FechaHora and then to
        /// DateTime.MinValue. An unknown sort key sorts by that date. EstadoArca sorts by the
        /// numeric state value, and rows without a state get a null primary value.
        /// </summary>
        internal static HistorialOrder HistoryOrder(VentaHistorialItem item,
            string key, HistorialFilter filter, long sequence = 0)
        {
            var fecha = item.FechaOrden ?? TryParseFecha(item.FechaHora) ?? DateTime.MinValue;
            IComparable primary = key switch
            {
                "NumeroInterno" => item.NumeroInternoSorteable,
                "NumeroFiscal" => item.NumeroFiscalDisplay,
                "Cliente" => item.Cliente,
                "Vendedor" => item.VendedorDisplay,
                "EstadoArca" => item.EstadoAfip.HasValue
                    ? (IComparable)(int)item.EstadoAfip.Value : null,
                "Creado" => item.FechaCreacionPendiente,
                "UltimoIntento" => item.UltimoIntentoPendiente,
                "Tipo" => item.Tipo,
                "MetodoPago" => item.MetodoPagoDisplay,
                "Total" => HistorialAmount(item, filter.Moneda),
                _ => fecha
            };
            // Date, internal number and the three ids are kept as tie-breakers, and sequence is
            // the final fallback.
            return new HistorialOrder(primary, fecha,
                item.NumeroInternoSorteable, item.VentaId, item.NotaId ?? 0,
                item.RemitoId, sequence);
        }

        /// <summary>
        /// A null primary value sorts before any non-null value, and Math.Sign normalises the
        /// comparison to -1, 0 or 1. Descending order flips only the primary key. The tie-breakers
        /// always put the newer date and then the higher number or id first, and the sequence
        /// ascends last. For example, two rows with the same Total dated the 10th and the 11th show
        /// the 11th first in either direction.
        /// </summary>
        private static int CompareHistoryOrder(HistorialOrder a, HistorialOrder b, bool descending)
        {
            var primary = a.Primary == null
                ? b.Primary == null ? 0 : -1
                : b.Primary == null ? 1 : Math.Sign(a.Primary.CompareTo(b.Primary));
            if (primary != 0)
                return descending ? -primary : primary;
            var comparison = b.Fecha.CompareTo(a.Fecha);
            if (comparison == 0) comparison = b.Numero.CompareTo(a.Numero);
            if (comparison == 0) comparison = b.VentaId.CompareTo(a.VentaId);
            if (comparison == 0) comparison = b.NotaId.CompareTo(a.NotaId);
            if (comparison == 0) comparison = b.RemitoId.CompareTo(a.RemitoId);
            return comparison != 0 ? comparison : a.Sequence.CompareTo(b.Sequence);
        }

        /// <summary>
        /// With the runtime enabled, the read goes through the runtime, which supplies the source
        /// and continuity state. If the query had a selection and the page resolved one that is not
        /// among its rows, the page is read again anchored on that selection with IncludeAnchor,
        /// reusing the same snapshot so the data does not shift.
        /// </summary>
        internal static async Task<HistorialPage> ReadHistorialPageAsync(IDatabaseHelper db,
            HistorialQuery query, int size, HistorialCandidate anchor, bool before,
            CancellationToken token)
        {
            var runtime = CloudOfflineHybridDatabaseHelper.GetRuntime(db);
            if (runtime?.Enabled == true)
            {
                return await runtime.ReadHistoryAsync(async (source, state) =>
                {
                    var page = await ReadHistorialPageCoreAsync(source, query, size,
                        anchor, before, token, state);
                    if (query.Selection != null && page.Selection != null
                        && !page.Rows.Any(r =>
                            SameHistoryDocument(page.Selection.Item, r.Item)))
                    {
                        page = await ReadHistorialPageCoreAsync(
                            source,
                            query with { Snapshot = page.Snapshot, IncludeAnchor = true },
                            size, page.Selection, false, token, state);
                    }
                    return page;
                }, token, true);
            }
            HistorialPage result;
            try
            {
                result = await ReadHistorialPageCoreAsync(db, query, size, anchor, before, token);
            }
            catch (DocumentOriginChangedException) when (
                query.Snapshot == null && anchor == null
                && query.OriginReference == null)
            {
                token.ThrowIfCancellationRequested();
                result = await ReadHistorialPageCoreAsync(
                    db, query, size, anchor, before, token);
            }
            return result;
        }

        private static async Task<HistorialPage> ReadHistorialPageCoreAsync(
            IDatabaseHelper db, HistorialQuery query, int size,
            HistorialCandidate anchor, bool before, CancellationToken token,
            HistoryContinuityState continuity = null)
        {
            if (query.TransitionFrom != null)
                query = await RebindHistoryFilterAsync(db, query, token);
            // The origin is taken from the snapshot, then the origin reference, then the anchor
            // item. It is disposed in the finally block even when the read fails.
            var origin = DocumentOriginScope.Capture(
                query.Snapshot ?? query.OriginReference ?? anchor?.Item);
            try
            {
                if (continuity?.Local == true)
                    DocumentOriginScope.RetainMirrorReads();
                // A number of 6 to 32 ASCII digits is also treated as a payment number. For
                // example, "123456" qualifies, while "12345" and "12a456" do not. The sales paid
                // with it are added to the filter so those rows can match.
                var number = query.Filter.Numero.Trim();
                if (number.Length is >= 6 and <= 32
                    && number.All(c => c is >= '0' and <= '9'))
                {
                    var paymentIds = await DocumentOriginScope.Bind(db)
                        .GetPointVentaIdsByPaymentNumberAsync(number, token);
                    token.ThrowIfCancellationRequested();
                    query = query with
                    {
                        Filter = query.Filter with
                        {
                            PointPaymentVentaIds = paymentIds.ToHashSet()
                        }
                    };
                }
                // The collector sees every row of the period. ScannedRows counts all visited rows,
                // while PresentedRows comes from the collector's own count.
                var collector = new HistorialPageCollector(query, size, anchor, before);
                var scanned = 0;
                var measure = Stopwatch.StartNew();
                var snapshot = await DocumentOriginScope.Bind(db).VisitHistorialAsync(
                    query.Desde,
                    query.Hasta,
                    (row, amounts) =>
                    {
                        scanned++;
                        collector.Add(row, amounts);
                    },
                    query.Snapshot,
                    query.Sources,
                    token);
                // Two timings are kept: visiting plus collecting, and finishing the page.
                var visitMs = measure.Elapsed.TotalMilliseconds;
                measure.Restart();
                var page = collector.Finish(snapshot) with
                {
                    Continuity = continuity ?? HistoryContinuityState.Online,
                    AppliedFilter = query.Filter
                };
                origin.Attach(snapshot);
                // The linked filter is remembered only for reads made through the runtime, where
                // continuity is not null.
                if (continuity != null)
                    await RememberHistoryFilterAsync(db, query.Filter, snapshot, token);
                if (page.Selection != null)
                    origin.Attach(page.Selection.Item);
                foreach (var candidate in page.Rows)
                {
                    token.ThrowIfCancellationRequested();
                    origin.Attach(candidate.Item);
                    // Only for local mirror reads. A row whose sync id has a queued operation is
                    // marked "Requiere revisión" when that operation is "blocked" and "Pendiente
                    // de subir" otherwise. Rows without a sync id or without an operation are
                    // labelled "Copia local".
                    if (continuity?.Local == true)
                        candidate.Item.ContinuityLabel = candidate.Item.OfflineSyncId
                            is string itemId
                            && continuity.Operations.TryGetValue(itemId, out var state)
                            ? state == "blocked" ? "Requiere revisión" : "Pendiente de subir"
                            : "Copia local";
                    // The PDF flag depends on the file existing on disk at read time, not only on
                    // a stored path, so each page read checks the disk once per row with a path.
                    candidate.Item.NotaTienePdf = !string.IsNullOrWhiteSpace(
                        candidate.Item.NotaPdfPath) && File.Exists(candidate.Item.NotaPdfPath);
                }
                return page with
                {
                    ScannedRows = scanned,
                    PresentedRows = collector.PresentationCount,
                    VisitAndCollectMs = visitMs,
                    FinalizePageMs = measure.Elapsed.TotalMilliseconds
                };
            }
            finally
            {
                origin?.Dispose();
            }
        }

        /// <summary>
        /// The whole period is read, every row is checked against the filter and the rows come
        /// back in the query's order. With cloud offline mode on, the read goes through its
        /// runtime so the local mirror answers while the server is away.
        /// </summary>
        private async Task<List<VentaHistorialItem>> ReadHistorialExportAsync(
            HistorialQuery query, CancellationToken token = default)
        {
            // The UI read context is captured on the calling thread and handed to the reader. The
            // scheduler then runs the export read under the name "Historial.Exportacion" with the
            // same cancellation token.
            var context = UiReadContext.Capture();
            var lectura = new HistorialExportReader { owner = this, token = token, query = query, context = context };
            return await UiReadScheduler.RunAsync(lectura.ReadHistorialAsync, "Historial.Exportacion", token);
        }
    }
}
