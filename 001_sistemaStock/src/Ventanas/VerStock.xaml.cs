/*
 * Runs the stock view's load cycle, column and filter setup, diagnostic logging and an in-memory
 * quick-search cache for the product grid. On Loaded, the control takes one of two paths. If it
 * already has rows, it reuses them and refreshes in the background only when they are older than a
 * threshold. Otherwise it awaits a full product load, and in both cases heavy metadata is then
 * queued at idle priority. Filter combos are filled from cached lists rebuilt by four parallel
 * queries, each run without its own combo's filter. After a load, a delayed background read can
 * cache every row of the current filters so typing is paged in memory, and a version counter plus
 * per-operation cancellation sources discard results that went stale in the meantime.
 */
using QRCoder;
using sistemaStock.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Properties;
using sistemaStock.Models;
using sistemaStock.Services;
using System.Windows;
using System.Windows.Controls;

namespace sistemaStock.Ventanas
{
    public partial class VerStock : UserControl
    {
        /// <summary>
        /// Handles Loaded for the control. The timing fields below end up in the log record, so a
        /// slow open can be split into the product load and the metadata scheduling.
        /// </summary>
        private async void VerStock_LoadedAsync(object sender, RoutedEventArgs e)
        {
            // The flag is set before any await, so a second Loaded arriving while the first is
            // still running returns here instead of starting a parallel load.
            if (_isControlLoaded) return;

            _isControlLoaded = true;
            var loadedSw = System.Diagnostics.Stopwatch.StartNew();
            // Stays 0 on the reuse path, where no product load is awaited, so a reused control
            // logs InitialLoadMs as 0.
            long initialLoadMs = 0;
            long metadataScheduleMs = 0;

            // Not awaited: the sample-data notice updates on its own without delaying the grid
            // load.
            _ = ActualizarAvisoEjemplosAsync();
            _connectionMonitor?.BindToControl(this);

            // Idempotent, so repeated Loaded events never attach the settings handler more than
            // once.
            EnsureSettingsPropertySubscription();
            // Runs before the filter capture, so any state applied from a pending return is
            // already in place when the combo and search values are read.
            RefreshPendingReturnStateIfNeeded();
            CaptureFilterStateFromControls();
            ApplyDeferredGridRevealState();

            // The reuse path needs all four conditions: a load has completed before, the current
            // page has rows, there is no return state to restore, and no external change is
            // flagged. If any of them fails, the full awaited load below runs. For example, after
            // NotifyExternalProductMutation sets _pendingExternalRefresh, re-entering always
            // reloads.
            if (_hasLoadedAtLeastOnce && _pagedProducts.Count > 0 && _restoreReturnState == null && !_pendingExternalRefresh)
            {
                // Re-entrada con el control ya cargado y sin cambios externos: no recargamos.
                // Refrescamos Stock en segundo plano solo si los datos quedaron rancios.
                MarcarBotonFiltroActivo();
                UpdatePaginationUi();
                UpdateSelectionUiState();

                // Measures only the queuing of the idle-priority metadata load, not the load
                // itself, which runs later.
                var scheduleSw = System.Diagnostics.Stopwatch.StartNew();
                ScheduleMetadataStockLoad();
                scheduleSw.Stop();
                metadataScheduleMs = scheduleSw.ElapsedMilliseconds;

                // The soft refresh is not awaited, so the reused rows stay visible while newer
                // data is fetched. A timestamp of DateTime.MinValue always exceeds the threshold.
                if (DateTime.UtcNow - _lastSuccessfulLoadUtc >= StockSoftRefreshThreshold)
                {
                    _ = CargarProductosAsync(reloadFilterOptions: false, prioritizeGridResponse: false);
                }

                loadedSw.Stop();
                AppLog.Info(
                    modulo: "Stock",
                    accion: "VerStockLoaded",
                    descripcion: "VerStock reutilizó el control ya cargado.",
                    resultado: "OK",
                    duracionMs: loadedSw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["InitialLoadMs"] = initialLoadMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["MetadataScheduleMs"] = metadataScheduleMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["HasLoadedAtLeastOnce"] = _hasLoadedAtLeastOnce ? "1" : "0",
                        ["PendingExternalRefresh"] = _pendingExternalRefresh ? "1" : "0",
                        ["ReturnState"] = _restoreReturnState != null ? "1" : "0"
                    });
                return;
            }

            var loadSw = System.Diagnostics.Stopwatch.StartNew();
            // Awaited here, unlike the reuse path, so the logged duration covers the whole first
            // load.
            await CargarProductosAsync(reloadFilterOptions: false, prioritizeGridResponse: false);
            loadSw.Stop();
            initialLoadMs = loadSw.ElapsedMilliseconds;

            // The await above yields to the dispatcher, so the loaded flag is read again before
            // queuing metadata.
            if (_isControlLoaded)
            {
                var scheduleSw = System.Diagnostics.Stopwatch.StartNew();
                ScheduleMetadataStockLoad();
                scheduleSw.Stop();
                metadataScheduleMs = scheduleSw.ElapsedMilliseconds;
            }

            loadedSw.Stop();
            // One dictionary serves both the info record and the slow-load warning, so both carry
            // identical keys.
            var loadedExtra = new Dictionary<string, string>
            {
                ["InitialLoadMs"] = initialLoadMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["MetadataScheduleMs"] = metadataScheduleMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["HasLoadedAtLeastOnce"] = _hasLoadedAtLeastOnce ? "1" : "0",
                ["PendingExternalRefresh"] = _pendingExternalRefresh ? "1" : "0",
                ["ReturnState"] = _restoreReturnState != null ? "1" : "0"
            };
            AppendNavigationTraceExtra(loadedExtra);
            AppLog.Info(
                modulo: "Stock",
                accion: "VerStockLoaded",
                descripcion: "VerStock terminó su carga inicial del control.",
                resultado: "OK",
                duracionMs: loadedSw.ElapsedMilliseconds,
                extra: loadedExtra);
            // Compares the total time, including metadata scheduling, against
            // SlowStockLoadWarningMs. A load faster than that produces only the info record.
            if (loadedSw.ElapsedMilliseconds >= SlowStockLoadWarningMs)
            {
                AppLog.Advertencia(
                    modulo: "Stock",
                    accion: "VerStockLoadedLento",
                    descripcion: "La apertura inicial del control de Stock demoró más de lo esperado.",
                    resultado: "LENTO",
                    duracionMs: loadedSw.ElapsedMilliseconds,
                    extra: loadedExtra);
            }
        }

        /// <summary>
        /// Posts the metadata load at ApplicationIdle so it runs after pending input and rendering
        /// work. The returned operation is not awaited, so this method returns at once.
        /// </summary>
        private void ScheduleMetadataStockLoad()
        {
            // La metadata pesada corre después sin bloquear la interacción inicial.
            _ = Dispatcher.InvokeAsync(
                () =>
                {
                    // Checked when the callback runs, because the control may have been unloaded
                    // between queuing and the idle callback.
                    if (_isControlLoaded)
                        _ = LoadStockMetadataAsync();
                },
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// From a non-UI thread the call re-posts itself at Background priority with the same
        /// productId. That way the field writes below always happen on the dispatcher thread.
        /// </summary>
        public void NotifyExternalProductMutation(int productId = 0)
        {
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.InvokeAsync(() => NotifyExternalProductMutation(productId), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            // The flag forces the next Loaded onto the full-load path, MinValue makes the
            // staleness check succeed, and the quick-search rows are dropped because they may hold
            // the old product data.
            _pendingExternalRefresh = true;
            _lastSuccessfulLoadUtc = DateTime.MinValue;
            InvalidateQuickSearchCache();

            // While unloaded nothing reloads now; the pending flag makes the next Loaded do it.
            if (_isControlLoaded)
                _ = CargarProductosAsync(reloadFilterOptions: false, prioritizeGridResponse: false);
        }

        public void BuscarPorCodigo(string termino)
        {
            // Does nothing for a blank term or before the search box exists.
            if (string.IsNullOrWhiteSpace(termino) || txtBusqueda == null) return;
            
            // Volvemos a la primera pestaña y precargamos el término de búsqueda.
            if (Content is TabControl tabCtrl && tabCtrl.Items.Count > 0 && tabCtrl.SelectedIndex != 0)
            {
                tabCtrl.SelectedIndex = 0;
            }

            // Only the trimmed term is placed in the box; leading and trailing spaces from a
            // scanner or caller are dropped.
            txtBusqueda.Text = termino.Trim();
        }

        public void MostrarFacturasCompra()
        {
            // Selects the invoices tab only while it is visible. For a hidden tab the call does
            // nothing.
            if (tabFacturas.Visibility == Visibility.Visible)
                tabFacturas.IsSelected = true;
        }

        public void MostrarEtiquetas(IEnumerable<int> productIds, string origen, bool recargarListado = false)
        {
            // Content is cast directly here, unlike the pattern check in BuscarPorCodigo, so it
            // must be a TabControl when this is called.
            var tabCtrl = (TabControl)Content;
            var etiquetasTab = tabCtrl.Items.OfType<TabItem>()
                .FirstOrDefault(t => t.Content is CustomBarcodeControl);
            var barcodeCtrl = etiquetasTab?.Content as CustomBarcodeControl;
            // Returns silently when no tab holds a CustomBarcodeControl; no tab changes in that
            // case.
            if (barcodeCtrl == null) return;

            // barcodeCtrl being non-null implies etiquetasTab was found, which justifies the
            // null-forgiving operator.
            etiquetasTab!.IsSelected = true;
            barcodeCtrl.SeleccionarParaImprimir(productIds, origen, recargarListado);
        }

        public void SetNavigationTraceContext(string? operationId, DateTime? requestedAtUtc)
        {
            // Off-thread calls re-post themselves at Background priority, so the trace fields are
            // only written on the dispatcher thread.
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.InvokeAsync(() => SetNavigationTraceContext(operationId, requestedAtUtc), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            // A blank id becomes null, which AppendNavigationTraceExtra reports as
            // NavigationTraceActive 0.
            _navigationTraceOperationId = string.IsNullOrWhiteSpace(operationId) ? null : operationId.Trim();
            _navigationTraceRequestedAtUtc = requestedAtUtc;
            // -1 means no load generation is tied to this navigation yet.
            // AppendNavigationTraceExtra writes the generation key only for values of 0 or more.
            _navigationTraceLoadGeneration = -1;
        }

        private void EnsureSettingsPropertySubscription()
        {
            // The guard keeps subscription balanced. The handler is added at most once, and the
            // remove method below only detaches it when attached. Because Settings.Default is
            // static, an attached handler keeps this control referenced until it is removed.
            if (_settingsPropertySubscribed)
                return;

            Settings.Default.PropertyChanged += Settings_PropertyChanged;
            _settingsPropertySubscribed = true;
        }

        private void RemoveSettingsPropertySubscription()
        {
            if (!_settingsPropertySubscribed)
                return;

            Settings.Default.PropertyChanged -= Settings_PropertyChanged;
            _settingsPropertySubscribed = false;
        }

        private void RefreshPendingReturnStateIfNeeded()
        {
            // Without a pending state nothing changes, including the grid reveal state.
            if (_pendingReturnState == null)
                return;

            // The pending state is consumed here, and the restore is marked as not yet scheduled,
            // so SchedulePostRenderFinalize can schedule it after the next load.
            _restoreReturnState = ConsumePendingReturnState();
            _restoreReturnStateScheduled = false;
            // Grid reveal is held back only when a state was actually obtained; a null result
            // reveals the grid normally.
            _delayGridRevealUntilRestore = _restoreReturnState != null;
            ApplyPendingReturnState();
            ApplyDeferredGridRevealState();
        }

        private Dictionary<string, string> BuildStockLoadLogExtra(
            bool reloadFilterOptions,
            bool showBusyOverlay,
            bool prioritizeGridResponse,
            bool imageColumnVisible,
            int loadGeneration,
            int visibleItems,
            int filteredItems,
            int visibleImageItems,
            long locateMs,
            long queryMs,
            long filterMs,
            long bindMs,
            long repairMs,
            long warmupScheduleMs)
        {
            // Only the presence of each filter is logged, never its value. For example, category
            // "Calzado" gives HasCategoryFilter=1.
            var hasSearch = !string.IsNullOrWhiteSpace(_filterTerm);
            var hasCategory = !string.IsNullOrWhiteSpace(_filterCategoria);
            var hasProveedor = !string.IsNullOrWhiteSpace(_filterProveedor);
            var hasVariant1 = !string.IsNullOrWhiteSpace(_filterVariante1);
            var hasVariant2 = !string.IsNullOrWhiteSpace(_filterVariante2);

            var extra = new Dictionary<string, string>
            {
                ["LoadGeneration"] = loadGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["RowsPerPage"] = _rowsPerPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["PageMode"] = _rowsPerPage <= 0 ? "Todo" : "Paginado",
                ["Presentation"] = stockCards.IsCards ? "Cards" : "Table",
                ["CurrentPage"] = _currentPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["VisibleItems"] = visibleItems.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["FilteredItems"] = filteredItems.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["VisibleImageItems"] = visibleImageItems.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["ReloadFilterOptions"] = reloadFilterOptions ? "1" : "0",
                ["BusyOverlay"] = showBusyOverlay ? "1" : "0",
                ["PrioritizeGridResponse"] = prioritizeGridResponse ? "1" : "0",
                ["ReturnState"] = _restoreReturnState != null ? "1" : "0",
                ["LocateMs"] = locateMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["QueryMs"] = queryMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["FilterMs"] = filterMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["BindMs"] = bindMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["RepairMs"] = repairMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["WarmupScheduleMs"] = warmupScheduleMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["MostrarDesglose"] = _mostrarDesglose ? "1" : "0",
                ["OcultarSinStock"] = _filterOcultarSinStock ? "1" : "0",
                ["HasSearch"] = hasSearch ? "1" : "0",
                ["HasCategoryFilter"] = hasCategory ? "1" : "0",
                ["HasProveedorFilter"] = hasProveedor ? "1" : "0",
                ["HasVariant1Filter"] = hasVariant1 ? "1" : "0",
                ["HasVariant2Filter"] = hasVariant2 ? "1" : "0",
                ["ImgColumnVisible"] = imageColumnVisible ? "1" : "0",
                ["VisualReducedMode"] = UiRenderSafetyHelper.IsResourceConstrainedModeEnabled ? "1" : "0",
                ["AppMode"] = Properties.Settings.Default.AppMode,
                ["DbHelper"] = _dbHelper?.GetType().Name ?? "N/A"
            };
            // Appended last, so the trace keys overwrite any same-named key set above.
            AppendNavigationTraceExtra(extra);
            return extra;
        }

        private Dictionary<string, string> BuildStockRenderLogExtra(
            bool imageColumnVisible,
            int loadGeneration,
            int visibleItems,
            int filteredItems,
            int visibleImageItems)
        {
            // Render records add card height and the background cache and metadata flags, which
            // show what else was running while the grid was drawn.
            var extra = new Dictionary<string, string>
            {
                ["LoadGeneration"] = loadGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["RowsPerPage"] = _rowsPerPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["PageMode"] = _rowsPerPage <= 0 ? "Todo" : "Paginado",
                ["Presentation"] = stockCards.IsCards ? "Cards" : "Table",
                ["CardHeight"] = stockCards.CardHeight.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["CurrentPage"] = _currentPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["VisibleItems"] = visibleItems.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["FilteredItems"] = filteredItems.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["VisibleImageItems"] = visibleImageItems.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["ImgColumnVisible"] = imageColumnVisible ? "1" : "0",
                ["VisualReducedMode"] = UiRenderSafetyHelper.IsResourceConstrainedModeEnabled ? "1" : "0",
                ["QuickSearchCacheLoading"] = _quickSearchCacheLoading ? "1" : "0",
                ["QuickSearchCacheReady"] = _quickSearchSourceProducts != null ? "1" : "0",
                ["MetadataLoading"] = _metadataLoading ? "1" : "0",
                ["AppMode"] = Properties.Settings.Default.AppMode,
                ["DbHelper"] = _dbHelper?.GetType().Name ?? "N/A"
            };
            AppendNavigationTraceExtra(extra);
            return extra;
        }

        private Dictionary<string, string> BuildStockBackgroundLogExtra(string operation)
        {
            // Uses _filteredItemsCount from the last load rather than caller-supplied counts,
            // because background operations run outside a specific load.
            var extra = new Dictionary<string, string>
            {
                ["Operation"] = operation,
                ["RowsPerPage"] = _rowsPerPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["CurrentPage"] = _currentPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["FilteredItems"] = _filteredItemsCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["QuickSearchCacheLoading"] = _quickSearchCacheLoading ? "1" : "0",
                ["QuickSearchCacheReady"] = _quickSearchSourceProducts != null ? "1" : "0",
                ["MetadataLoading"] = _metadataLoading ? "1" : "0",
                ["AppMode"] = Properties.Settings.Default.AppMode,
                ["DbHelper"] = _dbHelper?.GetType().Name ?? "N/A"
            };
            AppendNavigationTraceExtra(extra);
            return extra;
        }

        private void AppendNavigationTraceExtra(Dictionary<string, string> extra)
        {
            // NavigationTraceActive is always written. The other trace keys are written only when
            // their source has a value.
            extra["NavigationTraceActive"] = string.IsNullOrWhiteSpace(_navigationTraceOperationId) ? "0" : "1";
            if (!string.IsNullOrWhiteSpace(_navigationTraceOperationId))
                extra["NavigationTraceOperationId"] = _navigationTraceOperationId!;
            if (_navigationTraceRequestedAtUtc.HasValue)
            {
                extra["NavigationTraceRequestedAtUtc"] = _navigationTraceRequestedAtUtc.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
                // HasValue was checked just above, so GetNavigationTraceAgeMs returns a number
                // here, never null.
                extra["NavigationTraceAgeMs"] = GetNavigationTraceAgeMs()?.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // The generation key is omitted while the field is -1, the value
            // SetNavigationTraceContext resets it to.
            if (_navigationTraceLoadGeneration >= 0)
                extra["NavigationTraceLoadGeneration"] = _navigationTraceLoadGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private long? GetNavigationTraceAgeMs()
        {
            if (!_navigationTraceRequestedAtUtc.HasValue)
                return null;

            var age = DateTime.UtcNow - _navigationTraceRequestedAtUtc.Value;
            // A request time in the future, for example after a clock change, is reported as 0
            // instead of a negative age.
            if (age < TimeSpan.Zero)
                return 0;

            // Rounded to whole milliseconds. For example, 1234.6 ms gives 1235, and with
            // Math.Round's default to-even rule 1234.5 gives 1234.
            return (long)Math.Round(age.TotalMilliseconds);
        }

        private Dictionary<string, string> BuildPreviewLogExtra(Models.Producto? producto, string sourceKind, bool cacheHit, bool repaired, bool superseded)
        {
            // producto may be null. Then ProductoId holds null and both image flags are 0.
            return new Dictionary<string, string>
            {
                ["ProductoId"] = producto?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["SourceKind"] = sourceKind,
                ["CacheHit"] = cacheHit ? "1" : "0",
                ["Repaired"] = repaired ? "1" : "0",
                ["Superseded"] = superseded ? "1" : "0",
                ["HasImageUrl"] = !string.IsNullOrWhiteSpace(producto?.ImagenUrl) ? "1" : "0",
                ["HasImagePath"] = !string.IsNullOrWhiteSpace(producto?.ImagenPath) ? "1" : "0",
                ["CurrentPage"] = _currentPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["RowsPerPage"] = _rowsPerPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["AppMode"] = Properties.Settings.Default.AppMode
            };
        }

        private Dictionary<string, string> BuildSelectionLogExtra(Models.Producto producto, bool isChecked)
        {
            // SelectedCount comes from the by-id selection map, which keeps rows from any page,
            // while VisibleItems counts only the current page.
            return new Dictionary<string, string>
            {
                ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Checked"] = isChecked ? "1" : "0",
                ["SelectedCount"] = _selectedProductsById.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["CurrentPage"] = _currentPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["RowsPerPage"] = _rowsPerPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["VisibleItems"] = _pagedProducts.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["HasImageUrl"] = !string.IsNullOrWhiteSpace(producto.ImagenUrl) ? "1" : "0",
                ["HasImagePath"] = !string.IsNullOrWhiteSpace(producto.ImagenPath) ? "1" : "0",
                ["AppMode"] = Properties.Settings.Default.AppMode
            };
        }

        private static string BuildPerfOperationId(string prefix)
        {
            // Example: prefix "Stock" gives "Stock-" followed by the first 8 hex digits of a new
            // GUID in upper case, such as "Stock-3F9A0C12".
            return $"{prefix}-{Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant()}";
        }

        private static long? GetNavigationDurationMs(DateTime? requestedAtUtc)
        {
            // Same rule as GetNavigationTraceAgeMs but for an explicit timestamp. Null in gives
            // null out, and a future time gives 0.
            if (!requestedAtUtc.HasValue)
                return null;

            var elapsed = DateTime.UtcNow - requestedAtUtc.Value;
            if (elapsed < TimeSpan.Zero)
                return 0;

            return (long)Math.Round(elapsed.TotalMilliseconds);
        }

        private static bool IsCloudAppMode()
        {
            // Compared case-insensitively, so "nube" and "NUBE" also count as cloud mode.
            return string.Equals(Properties.Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);
        }

        private void RefreshImageColumnVisibilitySnapshot()
        {
            // Reading colImagen.Visibility off the dispatcher thread is not allowed, so off-thread
            // calls leave the previous snapshot untouched.
            if (Dispatcher?.CheckAccess() != true)
                return;

            _imageColumnVisibleSnapshot = colImagen?.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// Resource-constrained mode wins over column visibility. From the UI thread the snapshot
        /// is refreshed first. From other threads, the last value taken on the UI thread decides.
        /// </summary>
        private bool ShouldLoadProductImages()
        {
            // En modo de recursos reducidos no se cargan miniaturas.
            if (UiRenderSafetyHelper.IsResourceConstrainedModeEnabled)
                return false;

            if (Dispatcher?.CheckAccess() == true)
            {
                RefreshImageColumnVisibilitySnapshot();
                return _imageColumnVisibleSnapshot;
            }

            return _imageColumnVisibleSnapshot;
        }

        private static bool TryResolveStockBackgroundReadDb(IDatabaseHelper primaryDb, out IDatabaseHelper readDb)
        {
            // Las lecturas de fondo usan siempre la conexión principal.
            readDb = primaryDb;
            return true;
        }

        private static CancellationTokenSource CreateStockBackgroundTimeout(CancellationToken cancellationToken, int timeoutMs)
        {
            // Linked to the caller's token, so either caller cancellation or the timeout cancels
            // reads. The timeout applies only in cloud mode, so local reads have no time limit
            // here. The caller owns and disposes the source.
            var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (IsCloudAppMode())
                timeoutCts.CancelAfter(timeoutMs);
            return timeoutCts;
        }

        private static async Task<T> ExecuteStockInteractiveReadAsync<T>(
            IDatabaseHelper primaryDb,
            Func<IDatabaseHelper, CancellationToken, Task<T>> operation,
            string operationName,
            CancellationToken cancellationToken,
            Action<long>? backgroundCompleted = null)
        {
            var backgroundWatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Uses CloudStockInteractiveTimeoutMs rather than the background timeout.
                // ConfigureAwait(false) means the code after the await, including the callback,
                // may run off the UI thread.
                return await CloudOfflineFastReadHelper.ExecuteReadAsync(
                    primaryDb,
                    operation,
                    operationName,
                    cancellationToken,
                    CloudStockInteractiveTimeoutMs).ConfigureAwait(false);
            }
            finally
            {
                // Runs in finally, so the callback receives the elapsed milliseconds whether the
                // read succeeds, throws or is cancelled.
                backgroundCompleted?.Invoke(backgroundWatch.ElapsedMilliseconds);
            }
        }

        private async Task CargarFiltrosStockAsync(CancellationToken cancellationToken)
        {
            if (!_isControlLoaded)
                return;

            // Resolves the shared helper lazily from the service provider when none is set or a
            // NullDatabaseHelper is in place. If the provider has none, the read below goes to a
            // NullDatabaseHelper.
            if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
            {
                var provider = App.ServiceProvider;
                var sharedDb = provider?.GetService<IDatabaseHelper>();
                if (sharedDb is not null)
                    _dbHelper = CreateStockDatabaseHelper(sharedDb);
            }

            if (!TryResolveStockBackgroundReadDb(_dbHelper ?? new NullDatabaseHelper(), out var readDb))
                return;

            // Read once, so the query and the list building below use the same mode even if the
            // setting changes during the await.
            var enableVariants = VariantModeHelper.AreVariantsEnabled();

            Models.StockFilterOptions filterOptions;
            try
            {
                using var timeoutCts = CreateStockBackgroundTimeout(cancellationToken, CloudStockBackgroundTimeoutMs);
                filterOptions = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    readDb,
                    (helper, ct) => helper.GetStockFilterOptionsAsync(enableVariants, ct),
                    "VerStock.Filtros",
                    timeoutCts.Token);

                // Turns a caller cancellation that happened during the read into an exception, so
                // those results are never cached.
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The await may outlive the control's loaded state, so nothing is written to the
            // caches after it is unloaded.
            if (!_isControlLoaded)
                return;

            _cachedCategorias = filterOptions.Categorias.ToList();
            _cachedProveedores = filterOptions.Proveedores.ToList();

            // With variants off, both lists are emptied so values from an earlier mode do not
            // linger in the combos.
            if (enableVariants)
            {
                _cachedVariantes1 = BuildVariantFilterValues(filterOptions.Variantes1, isVariant1: true);
                _cachedVariantes2 = BuildVariantFilterValues(filterOptions.Variantes2, isVariant1: false);
            }
            else
            {
                _cachedVariantes1 = new List<string>();
                _cachedVariantes2 = new List<string>();
            }

            // Combos are filled before the variant UI is adjusted, so labels and visibility apply
            // to combos that already hold their items.
            CargarCombosFiltros();
            AplicarModoVariantesUi();
        }

        private void StartRenderProbe()
        {
            // One stopwatch times three milestones: the dispatcher reaching Render priority, row
            // containers being generated, and the first row loading. The operation id is captured
            // now, so a later navigation does not relabel these records.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var operationId = _navigationTraceOperationId;
            AppLog.Info("Stock", "RenderProbeInicio", "Se inicia la medición del render de la grilla.", "INICIO", operationId);

            // 1. Hilo visual en prioridad de render
            _ = Dispatcher.InvokeAsync(() =>
            {
                AppLog.Info("Stock", "RenderPrioridadAlcanzada", "El hilo visual alcanzó la prioridad de render.", "OK", operationId, duracionMs: sw.ElapsedMilliseconds);
            }, System.Windows.Threading.DispatcherPriority.Render);

            // 2. Flujo del ItemContainerGenerator completando todos los containers base
            EventHandler? statusChanged = null;
            // Declared as null first so the lambda can refer to itself and detach. It stays
            // attached through intermediate statuses until ContainersGenerated is reached.
            statusChanged = (_, __) =>
            {
                if (gridProductos.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    AppLog.Info("Stock", "RenderContenedoresListos", "Filas de la grilla generadas.", "OK", operationId, duracionMs: sw.ElapsedMilliseconds);
                    gridProductos.ItemContainerGenerator.StatusChanged -= statusChanged;
                }
            };
            gridProductos.ItemContainerGenerator.StatusChanged += statusChanged;

            // 3. Primer renderizado visual completo de fila
            EventHandler<System.Windows.Controls.DataGridRowEventArgs>? loadingRow = null;
            // Detaches after the first row, so only one RenderPrimeraFila record is written per
            // probe.
            loadingRow = (_, __) =>
            {
                AppLog.Info("Stock", "RenderPrimeraFila", "Primera fila de la grilla dibujada.", "OK", operationId, duracionMs: sw.ElapsedMilliseconds);
                gridProductos.LoadingRow -= loadingRow;
            };
            gridProductos.LoadingRow += loadingRow;
        }

        private void ScheduleRenderPerfProbe(
            int loadGeneration,
            string? operationId,
            System.Diagnostics.Stopwatch sw,
            bool imageColumnVisible,
            int visibleItems,
            int filteredItems,
            int visibleImageItems)
        {
            // Runs at Render priority after the queued binding work. The stopwatch belongs to the
            // caller, so the measured time includes work done before this was queued.
            _ = Dispatcher.InvokeAsync(
                () =>
                {
                    // A callback from a superseded load or an unloaded control exits without
                    // logging.
                    if (!_isControlLoaded || loadGeneration != _loadGeneration)
                        return;

                    var renderElapsedMs = sw.ElapsedMilliseconds;
                    // Fast renders log nothing; only times of SlowStockLoadWarningMs or more
                    // produce a warning.
                    if (renderElapsedMs < SlowStockLoadWarningMs)
                        return;

                    AppLog.Advertencia(
                        modulo: "Stock",
                        accion: "RenderStockLento",
                        descripcion: "La grilla de Stock demoró en quedar lista para interactuar.",
                        resultado: "LENTO",
                        duracionMs: renderElapsedMs,
                        operacionId: operationId,
                        extra: BuildStockRenderLogExtra(imageColumnVisible, loadGeneration, visibleItems, filteredItems, visibleImageItems));
                },
                System.Windows.Threading.DispatcherPriority.Render);
        }

        private void SchedulePostRenderFinalize(int loadGeneration, Action<string> logStep)
        {
            // Background priority runs after Render-priority work, so these steps follow the grid
            // being drawn. The generation check drops callbacks from loads that a newer one
            // replaced.
            _ = Dispatcher.InvokeAsync(
                () =>
                {
                    if (!_isControlLoaded || loadGeneration != _loadGeneration)
                        return;

                    MarcarBotonFiltroActivo();
                    MostrarImagen(GetLastSelectedProduct());
                    logStep("Post-carga visual");
                    // The return-state restore is scheduled only after the rows for this
                    // generation are on screen.
                    if (_restoreReturnState != null)
                        ScheduleRestoreReturnState(loadGeneration, 0);
                    UpdateSelectionUiState();
                },
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void GridProductos_Loaded(object sender, RoutedEventArgs e)
        {
            // Builds the column list once, then applies preferences. The image snapshot is taken
            // last because the preferences may have changed colImagen's visibility.
            InitializeColumnOptions();
            // persistWidths is false, so this load only applies saved column preferences and does
            // not reapply the grid layout.
            ApplyColumnPreferences(persistWidths: false);
            RefreshImageColumnVisibilitySnapshot();
        }

        private void gridProductos_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // En la vista de cards no se precalientan miniaturas por fila.
            if (stockCards?.IsCards == true)
                return;

            if (!ShouldLoadProductImages())
                return;

            if (e.Row?.Item is not Models.Producto producto)
                return;

            // The current _loadGeneration goes with the request, tying the thumbnail to the load
            // that produced the row.
            WarmThumbnailForRowAsync(producto, _loadGeneration);
        }

        private void RefreshStockGridLayout(bool forcePersistedLayout = false)
        {
            // Does nothing unless the grid is loaded, no inline edit is under way, and
            // forcePersistedLayout is true. With the default false it always returns without
            // change.
            if (gridProductos?.IsLoaded != true)
                return;

            if (_inlineEditInProgress || _suppressInlineCellEditEnding)
                return;

            if (!forcePersistedLayout)
                return;

            // Deferred to ContextIdle so the layout refresh runs after pending render work.
            _ = Dispatcher.InvokeAsync(
                () =>
                {
                    Helpers.DataGridLayoutBehavior.RefreshLayout(gridProductos);
                },
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>Cada cuánto el watchdog de la carga de stock deja registrado el paso en curso.</summary>
        private const int StockLoadProgressWatchdogMs = 5000;

        /// <summary>
        /// Arma una vez la lista de columnas configurables, con su id (el mismo de la exportación), su
        /// nombre, si arranca visible y en qué modo aplica.
        /// </summary>
        private void InitializeColumnOptions()
        {
            // A non-empty list means it was already built. A missing grid means the named columns
            // do not exist yet, so the build waits for a later call.
            if (_columnOptions.Count > 0 || gridProductos == null)
                return;

            AddColumnOption(colImagen, "Imagen", "Imagen", true, true, true);
            AddColumnOption(colId, "Id", "N°", true, true, true);
            AddColumnOption(colArticulo, "Articulo", "Artículo", true, true, true);
            AddColumnOption(colMarca, "Marca", "Marca", true, true, true);
            AddColumnOption(colCodigoBarra, "CodigoBarra", "Código de barras", true, true, true);
            AddColumnOption(colCategoria, "Categoria", "Categoría", true, true, true);
            AddColumnOption(colIva, "Iva", "IVA", false, true, true);
            // The variant columns take their display names from the configured labels at build
            // time, and AplicarModoVariantesUi updates them later.
            AddColumnOption(colTalle, "Talle", VariantModeHelper.GetAttribute1Label(), true, true, true);
            AddColumnOption(colColor, "Color", VariantModeHelper.GetAttribute2Label(), true, true, true);
            AddColumnOption(colDato, "Dato", "Dato", true, false, true);
            AddColumnOption(colUnidad, "Unidad", "Unidad", true, false, true);
            AddColumnOption(colProveedor, "Proveedor", "Proveedor", false, true, true);
            AddColumnOption(colCantidad, "Cantidad", "Cantidad", true, true, true);
            AddColumnOption(colStockMinimo, "StockMinimo", "Stock mínimo", false, true, true);
            AddColumnOption(colPrecioCosto, "PrecioCosto", "Costo", true, true, true);
            AddColumnOption(colPrecioUnitarioCosto, "PrecioUnitarioCosto", "Costo unitario", false, true, true);
            // Price headers come from BuildPrecioHeader with the list number. Whether each price
            // column is shown is decided later by IsColumnEnabledForLista.
            AddColumnOption(colPrecioVenta, "PrecioVenta", BuildPrecioHeader(1, false), true, true, true);
            AddColumnOption(colPrecioVenta2, "PrecioVenta2", BuildPrecioHeader(2, false), true, true, true);
            AddColumnOption(colPrecioVenta3, "PrecioVenta3", BuildPrecioHeader(3, false), true, true, true);
            AddColumnOption(colPrecioVenta4, "PrecioVenta4", BuildPrecioHeader(4, false), true, true, true);
            AddColumnOption(colPrecioVenta5, "PrecioVenta5", BuildPrecioHeader(5, false), true, true, true);
            AddColumnOption(colFechaRegistro, "FechaRegistro", "Fecha de alta", false, true, true);
        }

        /// <summary>Ids separados por coma o punto y coma, sin distinguir mayúsculas.</summary>
        private static HashSet<string> ParseHiddenColumns(string raw)
        {
            // Example: "Iva; Marca,,iva" gives the set {Iva, Marca}. Empty pieces are dropped, and
            // the case-insensitive comparer merges "iva" into "Iva".
            if (string.IsNullOrWhiteSpace(raw))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return new HashSet<string>(
                raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Las columnas ocultas se guardan aparte para el modo indumentaria y el general.</summary>
        private static void SaveHiddenColumns(bool modoIndumentaria, IEnumerable<string> hiddenIds)
        {
            // Example: [" Iva ", "iva", "", "Marca"] saves "Iva,Marca", keeping the first spelling
            // of each id. A null list saves an empty string, which ApplyColumnPreferences treats
            // as nothing saved and answers with the default visibility.
            var valor = string.Join(",", (hiddenIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase));
            if (modoIndumentaria)
                Settings.Default.VerStockColumnasOcultasIndumentaria = valor;
            else
                Settings.Default.VerStockColumnasOcultasGeneral = valor;
            // Saving happens on every call, so each change of hidden columns is written to the
            // user's settings right away.
            UserSettingsSaveHelper.TrySaveFromCaller();
        }

        /// <summary>Una columna de precio de venta solo se ofrece si su lista está activa.</summary>
        private bool IsColumnEnabledForLista(string columnId)
        {
            if (!columnId.StartsWith("PrecioVenta", StringComparison.OrdinalIgnoreCase))
                return true;
            var sufijo = columnId.Substring("PrecioVenta".Length);
            // Examples: "PrecioVenta" maps to list 1, "PrecioVenta3" to list 3, and a suffix that
            // is not a number falls back to list 1.
            var listaId = sufijo.Length == 0 ? 1 : int.TryParse(sufijo, out var n) ? n : 1;
            return IsListaPrecioActiva(listaId);
        }

        /// <summary>Las columnas de variantes solo existen con el modo variantes activo.</summary>
        private static bool IsColumnAvailableForCurrentContext(string columnId)
        {
            // Only the Talle and Color ids depend on variant mode; every other column counts as
            // available.
            if (string.Equals(columnId, "Talle", StringComparison.OrdinalIgnoreCase)
                || string.Equals(columnId, "Color", StringComparison.OrdinalIgnoreCase))
            {
                return VariantModeHelper.AreVariantsEnabled();
            }

            return true;
        }

        /// <summary>
        /// Muestra cada columna según el modo, la lista de precios, el contexto y lo que ocultó la
        /// persona; sin nada guardado vale la visibilidad por defecto de cada columna. Con
        /// <paramref name="persistWidths"/> el diseño de la grilla se vuelve a aplicar y guardar.
        /// </summary>
        private void ApplyColumnPreferences(bool persistWidths)
        {
            InitializeColumnOptions();
            if (_columnOptions.Count == 0)
                return;

            var modoIndumentaria = Settings.Default.ModoIndumentaria;
            var guardado = modoIndumentaria
                ? Settings.Default.VerStockColumnasOcultasIndumentaria
                : Settings.Default.VerStockColumnasOcultasGeneral;
            // The saved string is read for the current mode only, so hiding a column in one mode
            // leaves the other mode's columns untouched.
            var hidden = ParseHiddenColumns(guardado);
            foreach (var option in _columnOptions)
            {
                // All four conditions must hold. Once anything is saved, each column not in the
                // hidden set shows, even one that starts hidden. For example, a saved value of
                // "Marca" shows Iva and hides Marca.
                bool visible = option.AppliesToModo(modoIndumentaria)
                               && IsColumnEnabledForLista(option.Id)
                               && IsColumnAvailableForCurrentContext(option.Id)
                               && (string.IsNullOrWhiteSpace(guardado) ? option.DefaultVisible : !hidden.Contains(option.Id));
                var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                // Assigns only when the value differs, so unchanged columns see no property
                // change.
                if (option.Column.Visibility != visibility)
                    option.Column.Visibility = visibility;
            }

            if (persistWidths && gridProductos != null)
                DataGridLayoutBehavior.RefreshLayout(gridProductos);
        }

        /// <summary>
        /// Encabezados y filtros de variantes según el modo: con variantes se ven los dos atributos con
        /// sus nombres configurados; sin variantes se ocultan sus filtros.
        /// </summary>
        private void AplicarModoVariantesUi()
        {
            // Headers and option names follow the configured labels in both modes. Only the filter
            // labels and combos are hidden without variants; column visibility is left to
            // ApplyColumnPreferences.
            bool variantes = VariantModeHelper.AreVariantsEnabled();
            var etiqueta1 = VariantModeHelper.GetAttribute1Label();
            var etiqueta2 = VariantModeHelper.GetAttribute2Label();
            if (colTalle != null) colTalle.Header = etiqueta1;
            if (colColor != null) colColor.Header = etiqueta2;
            UpdateColumnOptionDisplayName("Talle", etiqueta1);
            UpdateColumnOptionDisplayName("Color", etiqueta2);

            var visibilidad = variantes ? Visibility.Visible : Visibility.Collapsed;
            if (lblFiltroVariante1 != null)
            {
                lblFiltroVariante1.Content = etiqueta1;
                lblFiltroVariante1.Visibility = visibilidad;
            }
            if (cmbVariante1 != null) cmbVariante1.Visibility = visibilidad;
            if (lblFiltroVariante2 != null)
            {
                lblFiltroVariante2.Content = etiqueta2;
                lblFiltroVariante2.Visibility = visibilidad;
            }
            if (cmbVariante2 != null) cmbVariante2.Visibility = visibilidad;
        }

        /// <summary>Versión del último pedido de opciones dependientes; uno más viejo se descarta.</summary>
        private int _stockFilterOptionsSnapshotVersion;

        /// <summary>Opciones de cada combo de filtro, armadas con lo elegido en los demás.</summary>
        private sealed record FilterOptionsSnapshot(
            List<string> Categorias,
            List<string> Proveedores,
            List<string> Variantes1,
            List<string> Variantes2);

        /// <summary>Toma de los controles los filtros elegidos (un combo sin selección no filtra).</summary>
        private void CaptureFilterStateFromControls()
        {
            // A combo with no selection, or a selected item that is not a string, yields null,
            // which means no filter. A missing or null search text becomes an empty, trimmed term.
            _filterCategoria = cmbCategoria?.SelectedItem as string;
            _filterProveedor = cmbProveedor?.SelectedItem as string;
            _filterVariante1 = cmbVariante1?.SelectedItem as string;
            _filterVariante2 = cmbVariante2?.SelectedItem as string;
            _filterOcultarSinStock = chkOcultarSinStock?.IsChecked == true;
            _filterTerm = txtBusqueda?.Text?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Carga los combos con las listas en caché y vuelve a marcar lo elegido si sigue en la lista;
        /// mientras tanto sus eventos no disparan recargas.
        /// </summary>
        private void CargarCombosFiltros()
        {
            // The previous value is restored in finally, so a nested call does not clear an outer
            // caller's flag, and an exception does not leave it stuck at true.
            var inicializando = _initializing;
            _initializing = true;
            try
            {
                LlenarComboFiltro(cmbCategoria, _cachedCategorias, _filterCategoria);
                LlenarComboFiltro(cmbProveedor, _cachedProveedores, _filterProveedor);
                LlenarComboFiltro(cmbVariante1, _cachedVariantes1, _filterVariante1);
                LlenarComboFiltro(cmbVariante2, _cachedVariantes2, _filterVariante2);
            }
            finally
            {
                _initializing = inicializando;
            }
        }

        private static void LlenarComboFiltro(ComboBox combo, List<string> valores, string seleccion)
        {
            if (combo == null)
                return;
            // The earlier choice is matched again case-insensitively. If it is no longer in the
            // list, the combo ends with no selection, while the matching filter field keeps its
            // old value.
            combo.ItemsSource = valores;
            combo.SelectedItem = string.IsNullOrWhiteSpace(seleccion)
                ? null
                : valores?.FirstOrDefault(v => string.Equals(v, seleccion, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Valores distintos y sin vacíos. Los del primer atributo (talles) van en orden numérico
        /// cuando son números (38, 40, 42) y después los de texto; los del segundo, alfabéticos.
        /// </summary>
        private static List<string> BuildVariantFilterValues(IEnumerable<string> valores, bool isVariant1)
        {
            // Values are trimmed before the case-insensitive Distinct, so " s" and "S" collapse
            // into the first spelling met.
            var distintos = (valores ?? Enumerable.Empty<string>())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase);
            if (!isVariant1)
                return distintos.OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase).ToList();

            // Numbers first, by value, then text in culture order. Example: ["M", "40", "38", "s",
            // "XL"] gives 38, 40, M, s, XL. The 0m key only groups the text values, which are
            // already apart from the numbers.
            return distintos
                .OrderBy(v => decimal.TryParse(v, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _) ? 0 : 1)
                .ThenBy(v => decimal.TryParse(v, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0m)
                .ThenBy(v => v, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Consulta de todas las filas con la búsqueda y los filtros actuales, salvo los de los combos,
        /// que se pasan aparte para dejar afuera el del propio combo.
        /// </summary>
        private StockPageQuery BuildFilterOptionsQuery(string categoria, string proveedor, string variante1, string variante2)
        {
            // PageSize 0 together with IncludeAllRows and page 1 asks for every matching row
            // instead of a single page.
            return new StockPageQuery
            {
                SearchTerm = _filterTerm,
                Categoria = categoria,
                Proveedor = proveedor,
                Variante1 = variante1,
                Variante2 = variante2,
                OcultarSinStock = _filterOcultarSinStock,
                ListaPrecioFiltroId = _listaPrecioFiltroId,
                MostrarDesglose = _mostrarDesglose,
                PageSize = 0,
                PageNumber = 1,
                IncludeAllRows = true
            };
        }

        /// <summary>
        /// Lee las opciones de cada combo sin su propio filtro, así elegir un valor no deja su combo
        /// con una sola entrada. null si se canceló, no hay base o falló la lectura.
        /// </summary>
        private async Task<FilterOptionsSnapshot> LoadDependentFilterOptionsSnapshotAsync()
        {
            // The helper is captured once, so a later change to the field does not affect this
            // call's four queries.
            var db = _dbHelper;
            if (db == null || db is NullDatabaseHelper)
                return null;

            try
            {
                // Cancels the previous call's queries so that only the newest request finishes. A
                // source that was already disposed throws on Cancel, and that case is ignored.
                _dependentFilterCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            var cts = new CancellationTokenSource();
            // The new source becomes current before any query starts, so the next call can cancel
            // this one.
            _dependentFilterCts = cts;
            var ct = cts.Token;
            bool variantes = VariantModeHelper.AreVariantsEnabled();
            try
            {
                // Each query omits exactly its own combo's filter. With category Calzado and a
                // supplier chosen, this query passes a null category, so the combo lists every
                // category of that supplier, not only Calzado.
                var tCats = db.GetStockExportItemsAsync(BuildFilterOptionsQuery(null, _filterProveedor, _filterVariante1, _filterVariante2), ct);
                var tProvs = db.GetStockExportItemsAsync(BuildFilterOptionsQuery(_filterCategoria, null, _filterVariante1, _filterVariante2), ct);
                // With variants off, already-completed empty lists stand in the variant slots and
                // no database call is made for them.
                var tV1 = variantes
                    ? db.GetStockExportItemsAsync(BuildFilterOptionsQuery(_filterCategoria, _filterProveedor, null, _filterVariante2), ct)
                    : Task.FromResult(new List<Producto>());
                var tV2 = variantes
                    ? db.GetStockExportItemsAsync(BuildFilterOptionsQuery(_filterCategoria, _filterProveedor, _filterVariante1, null), ct)
                    : Task.FromResult(new List<Producto>());
                // If any query throws, the whole snapshot is dropped by the handlers below, so the
                // four lists are never applied partly.
                await Task.WhenAll(tCats, tProvs, tV1, tV2);
                // A cancellation that arrives after all four queries finish still discards their
                // results.
                ct.ThrowIfCancellationRequested();

                return new FilterOptionsSnapshot(
                    BuildDistinctFilterValues(tCats.Result, p => p.Categoria),
                    BuildDistinctFilterValues(tProvs.Result, p => p.NombreProveedor),
                    BuildVariantFilterValues(tV1.Result.Select(p => p.Talle), isVariant1: true),
                    BuildVariantFilterValues(tV2.Result.Select(p => p.Color), isVariant1: false));
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Stock", "FiltrosDependientes", "No se pudieron actualizar las opciones de los filtros.", "WARN",
                    extra: new Dictionary<string, string> { ["Error"] = ex.Message });
                return null;
            }
            finally
            {
                // The field is cleared only if no newer call replaced it, and this call's source
                // is disposed on every path.
                if (ReferenceEquals(_dependentFilterCts, cts))
                    _dependentFilterCts = null;
                cts.Dispose();
            }
        }

        /// <summary>Reemplaza las listas en caché con las nuevas opciones y recarga los combos.</summary>
        private void ApplyDependentFilterOptionsSnapshot(FilterOptionsSnapshot snapshot)
        {
            // A null snapshot, from cancellation or failure, leaves the current lists and combos
            // unchanged.
            if (snapshot == null)
                return;

            _cachedCategorias = snapshot.Categorias;
            _cachedProveedores = snapshot.Proveedores;
            // The mode is read again here and may differ from when the snapshot was loaded; with
            // variants now off the lists are emptied.
            if (VariantModeHelper.AreVariantsEnabled())
            {
                _cachedVariantes1 = snapshot.Variantes1;
                _cachedVariantes2 = snapshot.Variantes2;
            }
            else
            {
                _cachedVariantes1 = new List<string>();
                _cachedVariantes2 = new List<string>();
            }

            CargarCombosFiltros();
        }

        /// <summary>Si después de la próxima carga completa se vuelve a armar el caché de búsqueda rápida.</summary>
        private bool _quickSearchWarmAfterLoad = true;

        /// <summary>Filtros (sin el texto buscado) con los que se armó el caché de búsqueda rápida.</summary>
        private string _quickSearchCacheFiltersKey;

        /// <summary>
        /// Descarta el caché de búsqueda rápida (y su armado en curso). Con
        /// <paramref name="warmAfterLoad"/> se vuelve a armar después de la próxima carga.
        /// </summary>
        private void InvalidateQuickSearchCache(bool warmAfterLoad = true)
        {
            try
            {
                // A source already disposed by its warmup throws on Cancel, and that case is
                // ignored.
                _quickSearchCacheCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            _quickSearchCacheCts = null;
            _quickSearchSourceProducts = null;
            _quickSearchCacheFiltersKey = null;
            _quickSearchCacheLoading = false;
            // Bumping the version makes an in-flight warmup discard its rows when it returns,
            // since it stores them only if its captured version still matches.
            _quickSearchCacheVersion++;
            _quickSearchWarmAfterLoad = warmAfterLoad;
        }

        /// <summary>Hay que armar el caché: no existe, no se está armando y la grilla pagina.</summary>
        private bool CanUseQuickSearchCache()
            => _quickSearchWarmAfterLoad
               && !_quickSearchCacheLoading
               && _quickSearchSourceProducts == null
               && _rowsPerPage > 0
               && _dbHelper != null
               && _dbHelper is not NullDatabaseHelper;

        /// <summary>
        /// Joins every query setting except the search term and page into one string. For example,
        /// category "Calzado", nothing else set, and a sort field whose numeric value is 0 in
        /// ascending order give "Calzado||||0||0|0|0".
        /// </summary>
        private static string QuickSearchFiltersKey(StockPageQuery query)
            => string.Join("|",
                query.Categoria ?? string.Empty,
                query.Proveedor ?? string.Empty,
                query.Variante1 ?? string.Empty,
                query.Variante2 ?? string.Empty,
                query.OcultarSinStock ? "1" : "0",
                query.ListaPrecioFiltroId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                query.MostrarDesglose ? "1" : "0",
                ((int)query.SortField).ToString(System.Globalization.CultureInfo.InvariantCulture),
                query.SortDescending ? "1" : "0");

        /// <summary>
        /// Pasado un momento sin otras cargas, lee en segundo plano todas las filas de los filtros
        /// actuales (sin el texto buscado), para que tipear en la búsqueda responda sin ir a la base.
        /// </summary>
        private void ScheduleQuickSearchCacheWarmup(int loadGeneration)
        {
            // Everything the background task needs is read here on the UI thread, because the
            // fields and query state belong to the dispatcher.
            var db = _dbHelper;
            var version = _quickSearchCacheVersion;
            var query = BuildCurrentStockQuery(includeAllRows: true);
            // Emptied so the cache holds every row of the current filters, whatever is typed
            // later.
            query.SearchTerm = string.Empty;
            var filtersKey = QuickSearchFiltersKey(query);
            var cts = new CancellationTokenSource();
            _quickSearchCacheCts = cts;
            // Set at once so CanUseQuickSearchCache does not schedule a second warmup while this
            // one is pending.
            _quickSearchCacheLoading = true;

            _ = Task.Run(async () =>
            {
                List<Producto> filas = null;
                try
                {
                    // The delay shares the token, so an invalidation during the wait cancels
                    // before any database read.
                    await Task.Delay(QuickSearchCacheWarmupDelayMs, cts.Token);
                    filas = await db.GetStockExportItemsAsync(query, cts.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // On failure filas stays null, so nothing is cached, but the loading flags are
                    // still cleared below.
                    AppLog.Advertencia("Stock", "CacheBusquedaRapida", "No se pudo armar el caché de búsqueda rápida.", "WARN",
                        extra: new Dictionary<string, string>
                        {
                            ["Error"] = ex.Message,
                            ["LoadGeneration"] = loadGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        });
                }

                // Returns to the dispatcher because the cache fields are read by UI code such as
                // TryApplyQuickSearchFromCache.
                await Dispatcher.InvokeAsync(() =>
                {
                    // Un caché invalidado mientras se leía no se guarda.
                    if (filas != null && version == _quickSearchCacheVersion)
                    {
                        _quickSearchSourceProducts = filas;
                        _quickSearchCacheFiltersKey = filtersKey;
                    }

                    // Only the warmup that is still current clears the loading state. After an
                    // invalidation, a newer warmup may already own these fields.
                    if (ReferenceEquals(_quickSearchCacheCts, cts))
                    {
                        _quickSearchCacheCts = null;
                        _quickSearchCacheLoading = false;
                    }

                    // Disposed here on every path, once the token is no longer needed by the delay
                    // or the read.
                    cts.Dispose();
                });
            });
        }

        /// <summary>
        /// Resuelve la búsqueda en memoria cuando el caché corresponde a los filtros actuales: cada
        /// palabra tiene que aparecer (sin distinguir mayúsculas ni acentos) en el artículo, la marca,
        /// el código, la categoría o las variantes. Devuelve false si hay que consultar la base.
        /// </summary>
        private bool TryApplyQuickSearchFromCache()
        {
            var cache = _quickSearchSourceProducts;
            // Without a cache, in all-rows mode, or during an inline edit, the caller must query
            // the database instead.
            if (cache == null || _rowsPerPage <= 0 || _inlineEditInProgress)
                return false;

            var query = BuildCurrentStockQuery();
            var termino = query.SearchTerm ?? string.Empty;
            query.SearchTerm = string.Empty;
            // Compared ordinally against the key saved with the cache, so any change of filter or
            // sort since the warmup sends the search back to the database.
            if (!string.Equals(QuickSearchFiltersKey(query), _quickSearchCacheFiltersKey, StringComparison.Ordinal))
                return false;

            var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
            // IgnoreNonSpace drops accents from the comparison, so "cafe" matches "Café" and
            // "CAFÉ".
            const System.Globalization.CompareOptions opciones = System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace;
            bool Contiene(string texto, string palabra) => !string.IsNullOrEmpty(texto) && compare.IndexOf(texto, palabra, opciones) >= 0;
            // Words are split on spaces. An empty term yields no words, so All is true and every
            // cached row passes.
            var palabras = termino.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var filtradas = cache
                .Where(p => palabras.All(w =>
                    Contiene(p.Articulo, w) || Contiene(p.Marca, w) || Contiene(p.CodigoBarra, w) ||
                    Contiene(p.Categoria, w) || Contiene(p.Talle, w) || Contiene(p.Color, w)))
                .ToList();

            _filteredItemsCount = filtradas.Count;
            // Example: 45 matches at 20 rows per page gives ceil(2.25) = 3 pages. A current page
            // of 5 is clamped to 3, which skips 40 rows and shows the last 5.
            _totalPages = _filteredItemsCount == 0 ? 1 : Math.Max(1, (int)Math.Ceiling(_filteredItemsCount / (double)_rowsPerPage));
            _currentPage = Math.Clamp(_currentPage, 1, _totalPages);
            var pagina = filtradas.Skip((_currentPage - 1) * _rowsPerPage).Take(_rowsPerPage).ToList();
            foreach (var producto in pagina)
            {
                // Cached objects may carry a stale selection flag. So rows in the selection map
                // are marked selected and their map entry is merged with the fresh row, and every
                // other row is cleared.
                if (_selectedProductsById.TryGetValue(producto.Id, out var seleccionado))
                {
                    producto.IsSelected = true;
                    _selectedProductsById[producto.Id] = MergeSelectionSnapshot(seleccionado, producto);
                }
                else
                {
                    producto.IsSelected = false;
                }
            }

            // The source list keeps every match across pages, while the visible collection is
            // swapped for the page in one ReplaceRange call.
            _currentSourceProducts.Clear();
            _currentSourceProducts.AddRange(filtradas);
            _pagedProducts.ReplaceRange(pagina);
            EnforceDefaultDescendingSort();
            UpdatePaginationUi();
            return true;
        }

        /// <summary>La búsqueda se aplica cuando se deja de tipear; primero se intenta con el caché.</summary>
        private void SearchDebounce_Tick(object sender, EventArgs e)
        {
            // Stopped first, so the timer fires once per pause in typing instead of repeating.
            _searchDebounce.Stop();
            // The term is read from the box now rather than from when the timer started, so the
            // last keystrokes are included.
            _filterTerm = txtBusqueda?.Text?.Trim() ?? string.Empty;
            RefreshPagedResults(resetPage: true, prioritizeGridResponse: true);
        }
    }
}
