/*
 * Loads one page of stock products into the grid, optionally reloading the filter option lists and
 * first finding the page that holds a previously highlighted product. Each call cancels any load
 * already running and takes a new generation number. After each awaited read it drops its results
 * if the control was unloaded or a newer load has started. Reads go through
 * ExecuteStockInteractiveReadAsync using a database helper taken from the service provider, or a
 * null helper when none is available. After binding, it merges stored selections into the fresh
 * rows, decides whether to repair cloud images now or defer them, and schedules the render probes
 * and post-render finalization. The finally block logs timings, and only the load that still owns
 * _loadCts unlocks the overlay and the grid and clears the loading flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using sistemaStock.Models;
using sistemaStock.Services;
using ClosedXML.Excel;
using sistemaStock.Helpers;
using Newtonsoft.Json;
namespace sistemaStock.Ventanas
{
    public partial class VerStock : UserControl
    {
        /// <summary>
        /// reloadFilterOptions starts the filter-options read alongside the page read and rebuilds
        /// the combos afterwards. prioritizeGridResponse moves image repair into deferred
        /// background maintenance so rows show sooner.
        /// </summary>
        private async Task CargarProductosAsync(
            bool reloadFilterOptions = false,
            bool prioritizeGridResponse = false)
        {
            // Before the control is loaded this returns at once, with no logging and no change to
            // state.
            if (!_isControlLoaded)
            {
                return;
            }

            // The using scope ends at method exit, so the mirror-sensitive operation covers the
            // whole load, including the finally block.
            using var mirrorScope = App.BeginMirrorSensitiveOperation("VerStock.CargarProductos");
            var operationId = BuildPerfOperationId("STKLOAD");
            // One stopwatch feeds both MarkStep and the final log. Each phase duration below stays
            // 0 when its phase does not run; for example, locateMs stays 0 when no highlighted
            // product is restored.
            var sw = Stopwatch.StartNew();
            long lastMs = 0;
            long locateMs = 0;
            long queryMs = 0;
            long filterMs = 0;
            long bindMs = 0;
            long repairMs = 0;
            long warmupScheduleMs = 0;
            var visibleImageItems = 0;
            var visibleItems = 0;
            var filteredItems = 0;
            var completedSuccessfully = false;
            Exception? loadException = null;
            var currentStep = "Inicio";
            // The image column visibility is read once so every image decision in this load uses
            // the same value, even if the column is toggled during an await. Images load only when
            // the column is visible and resource-constrained mode is off.
            RefreshImageColumnVisibilitySnapshot();
            var imageColumnVisibleSnapshot = _imageColumnVisibleSnapshot;
            var shouldLoadProductImagesSnapshot = imageColumnVisibleSnapshot
                && !UiRenderSafetyHelper.IsResourceConstrainedModeEnabled;

            // Logs the time since the previous mark and the total elapsed time. For example, marks
            // at 120 ms and then 450 ms log a 330 ms delta with "T+450 ms". currentStep is kept so
            // the success log can report the last stage reached.
            void MarkStep(string step)
            {
                currentStep = step;
                var now = sw.ElapsedMilliseconds;
                var delta = Math.Max(0, now - lastMs);
                lastMs = now;
                AppLog.Info(
                    "Stock",
                    "CargarStockPaso",
                    $"Paso completado en {delta} ms.",
                    $"T+{now} ms");
            }

            MarkStep("Inicio");

            var perfMeta = new Dictionary<string, string>
            {
                ["ReloadFilterOptions"] = reloadFilterOptions ? "1" : "0",
                ["PrioritizeGridResponse"] = prioritizeGridResponse ? "1" : "0",
                ["RowsPerPage"] = _rowsPerPage.ToString(CultureInfo.InvariantCulture),
                ["CurrentPage"] = _currentPage.ToString(CultureInfo.InvariantCulture),
                ["HasSearch"] = string.IsNullOrWhiteSpace(txtBusqueda?.Text) ? "0" : "1",
                ["Presentation"] = stockCards.IsCards ? "Cards" : "Table",
                ["OcultarSinStock"] = chkOcultarSinStock.IsChecked == true ? "1" : "0",
                ["MostrarDesglose"] = _mostrarDesglose ? "1" : "0"
            };
            AppendNavigationTraceExtra(perfMeta);
            AppLog.Info(
                "Stock",
                "CargarStockInicio",
                "Se inicia carga de Stock.",
                "INICIO",
                operationId,
                extra: perfMeta);

            // Cancelling the running load's token makes its pending reads throw
            // OperationCanceledException. That load then only marks "Cancelado", and because
            // _loadCts no longer points at its source, it leaves the UI unlock to this load.
            if (_isLoading)
            {
                try
                {
                    _loadCts?.Cancel();
                    _assetMaintenanceCts?.Cancel();
                    MarkStep("Carga previa cancelada");
                }
                catch
                {
                    // Ignorar cancelación de carga anterior
                }
            }

            // This runs on every call, not only when a load was in progress, because maintenance
            // always works on the page that is about to be replaced.
            try
            {
                _assetMaintenanceCts?.Cancel();
                _assetMaintenanceCts?.Dispose();
                _assetMaintenanceCts = null;
            }
            catch
            {
                // Ignorar cancelación de mantenimiento anterior
            }

            _isLoading = true;
            // The source is disposed when the method exits. _loadCts refers to it until the
            // finally block clears the field, which happens only if this load still owns it.
            using var cts = new CancellationTokenSource();
            _loadCts = cts;
            var ct = cts.Token;
            // Each load gets its own generation number. If load 7 is still awaiting when load 8
            // starts, load 7 later sees _loadGeneration == 8 and returns without binding.
            var loadGeneration = Interlocked.Increment(ref _loadGeneration);
            // The navigation trace attaches only to the first load after a navigation request; -1
            // means not yet assigned, and the finally block resets it.
            if (!string.IsNullOrWhiteSpace(_navigationTraceOperationId) && _navigationTraceLoadGeneration < 0)
            {
                _navigationTraceLoadGeneration = loadGeneration;
            }
            // The busy overlay appears only on the first load, on a filter reload, or when
            // returning with saved state; other reloads keep the grid usable.
            var showBusyOverlay = !_hasLoadedAtLeastOnce || reloadFilterOptions || _restoreReturnState != null;
            using var progressWatchdogCts = new CancellationTokenSource();
            var progressWatchdogToken = progressWatchdogCts.Token;
            // This diagnostic loop runs on the thread pool and is not awaited. After
            // StockLoadProgressWatchdogMs, and again every interval after that, it posts MarkStep
            // to the UI thread at Background priority, so a slow load leaves periodic log entries.
            // Cancelling it in the finally block ends the loop through OperationCanceledException.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(StockLoadProgressWatchdogMs, progressWatchdogToken);
                    if (progressWatchdogToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // MarkStep writes locals that the UI thread shares, so it is dispatched rather
                    // than called from the pool thread.
                    Dispatcher.BeginInvoke(
                        () => MarkStep("Seguimiento de etapa activo"),
                        DispatcherPriority.Background);

                    while (!progressWatchdogToken.IsCancellationRequested)
                    {
                        await Task.Delay(StockLoadProgressWatchdogMs, progressWatchdogToken);
                        Dispatcher.BeginInvoke(
                            () => MarkStep("Seguimiento de etapa activo"),
                            DispatcherPriority.Background);
                    }
                }
                catch (OperationCanceledException)
                {
                    // La carga terminó antes del umbral de seguimiento.
                }
                catch
                {
                    // El seguimiento es solo diagnóstico; no debe afectar la lectura.
                }
            }, CancellationToken.None);

            if (showBusyOverlay)
            {
                BusyOverlay.Visibility = Visibility.Visible;
                gridProductos.IsEnabled = false;
                MarkStep("UI bloqueada");
            }

            // When the field is null or holds the null-object helper, this resolves an
            // IDatabaseHelper from the service provider, wraps it with CreateStockDatabaseHelper
            // and caches it in the field for later loads.
            if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
            {
                var sp = App.ServiceProvider;
                if (sp != null)
                {
                    var injected = sp.GetService<IDatabaseHelper>();
                    if (injected != null)
                        _dbHelper = CreateStockDatabaseHelper(injected);
                }
            }
            // If nothing could be resolved, the reads below run against a NullDatabaseHelper
            // instead of handling null.
            var dbHelper = (IDatabaseHelper?)_dbHelper ?? new NullDatabaseHelper();

            try
            {
                // The filter-options task is started but not awaited, so it runs while the locate
                // and page queries run. It is awaited only after the page arrives, and any failure
                // in it surfaces there.
                Task<StockFilterOptions>? filterOptionsTask = null;
                if (reloadFilterOptions)
                {
                    var enableVariants = VariantModeHelper.AreVariantsEnabled();
                    filterOptionsTask = ExecuteStockInteractiveReadAsync(
                        dbHelper,
                        (helper, token) => helper.GetStockFilterOptionsAsync(enableVariants, token),
                        "VerStock.FiltrosCarga",
                        ct);
                }

                // Locating runs only when returning with a highlighted product, paging is on
                // (_rowsPerPage > 0) and the saved state did not ask to skip it.
                var skipLocateOnReturn = _restoreReturnState?.SkipLocateOnReturn == true;
                if (_restoreReturnState?.HighlightedProductId is int highlightedProductId &&
                    _rowsPerPage > 0 &&
                    !skipLocateOnReturn)
                {
                    var locateWatch = Stopwatch.StartNew();
                    var locateResult = await ExecuteStockInteractiveReadAsync(
                        dbHelper,
                        (helper, token) => helper.LocateStockPageAsync(
                            BuildCurrentStockQuery(),
                            highlightedProductId,
                            token),
                        "VerStock.LocatePage",
                        ct);
                    locateMs = locateWatch.ElapsedMilliseconds;
                    // When the product is found, the page is clamped to at least 1 and the saved
                    // state is rebuilt with that page. The visible row id falls back from the
                    // located row to the saved row to the product id itself, and
                    // SkipLocateOnReturn is cleared.
                    if (locateResult.Found)
                    {
                        _currentPage = Math.Max(1, locateResult.PageNumber);
                        if (_restoreReturnState != null)
                        {
                            _restoreReturnState = new StockGridReturnState
                            {
                                SearchTerm = _restoreReturnState.SearchTerm,
                                Categoria = _restoreReturnState.Categoria,
                                Proveedor = _restoreReturnState.Proveedor,
                                Variante1 = _restoreReturnState.Variante1,
                                Variante2 = _restoreReturnState.Variante2,
                                OcultarSinStock = _restoreReturnState.OcultarSinStock,
                                MostrarDesglose = _restoreReturnState.MostrarDesglose,
                                ListaPrecioFiltroId = _restoreReturnState.ListaPrecioFiltroId,
                                VerticalOffset = _restoreReturnState.VerticalOffset,
                                HorizontalOffset = _restoreReturnState.HorizontalOffset,
                                TopProductId = _restoreReturnState.TopProductId,
                                HighlightedProductId = _restoreReturnState.HighlightedProductId,
                                HighlightedVisibleRowId = locateResult.VisibleRowId ?? _restoreReturnState.HighlightedVisibleRowId ?? highlightedProductId,
                                RowsPerPage = _restoreReturnState.RowsPerPage,
                                CurrentPage = Math.Max(1, locateResult.PageNumber),
                                SkipLocateOnReturn = false
                            };
                        }
                    }
                    MarkStep($"LocatePage completado en {locateMs} ms; found={locateResult.Found}; page={locateResult.PageNumber}");
                }
                else
                {
                    // When skipping, the current page is reused as it stands; this branch only
                    // logs that choice.
                    if (_restoreReturnState?.HighlightedProductId is int skippedHighlightedProductId &&
                        _rowsPerPage > 0 &&
                        skipLocateOnReturn)
                    {
                        MarkStep($"LocatePage omitido; se reutiliza CurrentPage={_currentPage} para HighlightedProductId={skippedHighlightedProductId}");
                    }
                }

                MarkStep("Consultando stock paginado");
                // _rowsPerPage <= 0 means no paging, so every matching row is requested.
                var stockQuery = BuildCurrentStockQuery(includeAllRows: _rowsPerPage <= 0);
                var backgroundReadMs = 0L;
                var queryWatch = Stopwatch.StartNew();
                // The callback receives the pure background read time. Its difference from queryMs
                // is logged as the delay before the UI resumed; for example, 300 ms total with a
                // 220 ms read gives 80 ms.
                var pageResult = await ExecuteStockInteractiveReadAsync(
                    dbHelper,
                    (helper, token) => helper.GetStockPageAsync(stockQuery, token),
                    "VerStock.Page",
                    ct,
                    readMs => backgroundReadMs = readMs);
                queryMs = queryWatch.ElapsedMilliseconds;
                AppLog.Info(
                    "Stock",
                    "StockReadPresentation",
                    "Lectura y espera para retomar la interfaz separadas.",
                    "OK",
                    operationId,
                    extra: new Dictionary<string, string>
                    {
                        ["BackgroundReadMs"] = backgroundReadMs.ToString(CultureInfo.InvariantCulture),
                        ["UiResumeDelayMs"] = Math.Max(0, queryMs - backgroundReadMs).ToString(CultureInfo.InvariantCulture),
                        ["CurrentPage"] = stockQuery.PageNumber.ToString(CultureInfo.InvariantCulture),
                        ["VisibleItems"] = pageResult.Items.Count.ToString(CultureInfo.InvariantCulture)
                    },
                    duracionMs: queryMs);
                MarkStep($"Stock paginado recibido: items={pageResult.Items.Count}, source={pageResult.SourceItems.Count}, total={pageResult.TotalItems}");
                // The token check catches loads cancelled by a newer call. The generation check
                // also catches an unloaded control or a newer load whose cancellation arrived too
                // late.
                ct.ThrowIfCancellationRequested();

                if (!_isControlLoaded || loadGeneration != _loadGeneration)
                {
                    return;
                }

                if (filterOptionsTask != null)
                {
                    var filterOptionsWatch = Stopwatch.StartNew();
                    var filterOptions = await filterOptionsTask;
                    filterMs = filterOptionsWatch.ElapsedMilliseconds;
                    MarkStep("Filtros recibidos");
                    ct.ThrowIfCancellationRequested();

                    if (!_isControlLoaded || loadGeneration != _loadGeneration)
                    {
                        return;
                    }

                    // The variant caches are rebuilt only in variant mode. Without a reload and
                    // with variants off, they are emptied so old values do not stay in the combos.
                    _cachedCategorias = filterOptions.Categorias.ToList();
                    _cachedProveedores = filterOptions.Proveedores.ToList();
                    if (VariantModeHelper.AreVariantsEnabled())
                    {
                        _cachedVariantes1 = BuildVariantFilterValues(filterOptions.Variantes1, isVariant1: true);
                        _cachedVariantes2 = BuildVariantFilterValues(filterOptions.Variantes2, isVariant1: false);
                    }
                }
                else if (!VariantModeHelper.AreVariantsEnabled())
                {
                    _cachedVariantes1 = new List<string>();
                    _cachedVariantes2 = new List<string>();
                }

                // Combos and variant UI are refreshed only when new options were read.
                if (filterOptionsTask != null)
                {
                    CargarCombosFiltros();
                    AplicarModoVariantesUi();
                    MarkStep("Combos cargados");
                }

                // Source products are replaced, not appended, so they always reflect only the
                // latest page result.
                _currentSourceProducts.Clear();
                _currentSourceProducts.AddRange(pageResult.SourceItems);
                _filteredItemsCount = pageResult.TotalItems;
                filteredItems = pageResult.TotalItems;
                // With paging off or no matches, there is 1 page; otherwise the count is rounded
                // up. For example, 45 items at 20 per page gives ceil(2.25) = 3. The current page
                // is then taken from the result, which may differ from the page requested.
                _totalPages = _rowsPerPage <= 0 || _filteredItemsCount == 0
                    ? 1
                    : Math.Max(1, (int)Math.Ceiling(_filteredItemsCount / (double)_rowsPerPage));
                _currentPage = pageResult.CurrentPage;

                var bindWatch = Stopwatch.StartNew();
                var productosVisibles = new List<Producto>(pageResult.Items.Count);
                // Selection is tracked by id across pages. Fresh rows found in
                // _selectedProductsById are marked selected and their saved snapshot is merged
                // with the new data. All other rows are explicitly cleared.
                foreach (var producto in pageResult.Items)
                {
                    if (_selectedProductsById.TryGetValue(producto.Id, out var selectedSnapshot))
                    {
                        producto.IsSelected = true;
                        _selectedProductsById[producto.Id] = MergeSelectionSnapshot(selectedSnapshot, producto);
                    }
                    else
                    {
                        producto.IsSelected = false;
                    }

                    productosVisibles.Add(producto);
                }

                visibleItems = productosVisibles.Count;
                var showProductImages = shouldLoadProductImagesSnapshot;
                // This count only feeds the logs and the render probe; it is 0 when images are not
                // shown.
                visibleImageItems = showProductImages
                    ? productosVisibles.Count(p => p.TieneImagenReferencia)
                    : 0;
                MarkStep("Items preparados");
                // If the grid is in the middle of an edit, nothing is bound. The refresh is queued
                // with the same priority flag and the method returns before marking success, so
                // _pendingExternalRefresh stays true while the finally block still unlocks the UI.
                var gridReady = await TryPrepareGridProductosForRefreshAsync();
                if (!gridReady)
                {
                    MarkStep("Refresh diferido por edicion activa");
                    _pendingExternalRefresh = true;
                    ScheduleStockRefreshAfterEdit(prioritizeGridResponse);
                    return;
                }
                // The empty state needs the new total and the filters, so it is set after the rows
                // are replaced and sorted. This lets it tell "no products" apart from "filtered
                // out".
                _pagedProducts.ReplaceRange(productosVisibles);
                EnforceDefaultDescendingSort();
                stockCards.SetEmptyState(
                    CardGridHost.ResolveEmptyState(_filteredItemsCount > 0, StockTieneFiltros(stockQuery)));
                bindMs = bindWatch.ElapsedMilliseconds;
                MarkStep("Items asignados al grid");

                // The branches are checked in order: images off or reduced mode, then cards view,
                // then prioritized response, then inline repair. Only the last one awaits image
                // work before pagination updates.
                var visualModeActive = stockCards?.IsCards == true;
                if (!showProductImages)
                {
                    MarkStep("Imagenes omitidas por columna oculta o modo visual reducido");
                }
                else if (visualModeActive)
                {
                    StartDeferredAssetMaintenance(productosVisibles, loadGeneration);
                    MarkStep("Imágenes diferidas por vista tarjetas");
                }
                else if (prioritizeGridResponse)
                {
                    StartDeferredAssetMaintenance(productosVisibles, loadGeneration);
                    MarkStep("Imágenes diferidas por búsqueda");
                }
                else
                {
                    var repairWatch = Stopwatch.StartNew();
                    // The repair honours the load token, so a newer load can cut it short through
                    // OperationCanceledException.
                    await RepairTransientCloudImagesAsync(productosVisibles, ct);
                    repairMs = repairWatch.ElapsedMilliseconds;
                    MarkStep("Imágenes cloud verificadas");

                    var scheduleWatch = Stopwatch.StartNew();
                    StartThumbnailWarmup(productosVisibles, loadGeneration);
                    warmupScheduleMs = scheduleWatch.ElapsedMilliseconds;
                    MarkStep("Miniaturas diferidas programadas");
                }
                ScrollGridToTopIfRequested();
                UpdatePaginationUi();
                ScheduleRenderPerfProbe(
                    loadGeneration,
                    operationId,
                    sw,
                    imageColumnVisibleSnapshot,
                    visibleItems,
                    filteredItems,
                    visibleImageItems);
                MarkStep($"Items visibles: {_pagedProducts.Count}");
                if (!_hasLoggedFirstRenderProbe)
                {
                    _hasLoggedFirstRenderProbe = true;
                    StartRenderProbe();
                }
                // Finalization waits until after rendering and receives MarkStep so its stages
                // appear in this load's log.
                SchedulePostRenderFinalize(loadGeneration, MarkStep);

                // Resetting this flag lets the next failure show a message again.
                _cargarErrorMostrado = false;
                _hasLoadedAtLeastOnce = true;
                _lastSuccessfulLoadUtc = DateTime.UtcNow;
                _pendingExternalRefresh = false;
                completedSuccessfully = true;
                App.MarkInteractiveStockLoadCompleted();
                MarkStep("Finalizado OK");

                // The quick-search cache warmup is tied to this generation, so a newer load can
                // supersede it.
                if (CanUseQuickSearchCache())
                {
                    ScheduleQuickSearchCacheWarmup(loadGeneration);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled load leaves both completedSuccessfully false and loadException null,
                // so the finally block writes no end, slow or error log for it.
                MarkStep("Cancelado");
            }
            catch (Exception ex)
            {
                loadException = ex;
                if (!_cargarErrorMostrado)
                {
                    // Only the first failure since the last successful load shows a message;
                    // repeated failures are only logged.
                    Msg(ErrorReportHelper.DescribeForUser(ex, $"Error al cargar productos: {ex.Message}"));
                    _cargarErrorMostrado = true;
                }
                MarkStep("Error");
            }
            finally
            {
                // The watchdog is stopped first so no further progress marks are posted after the
                // load ends.
                progressWatchdogCts.Cancel();
                var totalMs = sw.ElapsedMilliseconds;
                // Only one of these logs is written. A slow success at or above
                // SlowStockLoadWarningMs logs a warning in place of the normal end log, which
                // means EtapaFinal is recorded only for normal-speed successes.
                if (completedSuccessfully && totalMs >= SlowStockLoadWarningMs)
                {
                    AppLog.Advertencia(
                        "Stock",
                        "CargarStockLento",
                        "La carga de Stock superó el umbral esperado.",
                        "LENTO",
                        operationId,
                        duracionMs: totalMs,
                        extra: BuildStockLoadLogExtra(
                            reloadFilterOptions,
                            showBusyOverlay,
                            prioritizeGridResponse,
                            imageColumnVisibleSnapshot,
                            loadGeneration,
                            visibleItems,
                            filteredItems,
                            visibleImageItems,
                            locateMs,
                            queryMs,
                            filterMs,
                            bindMs,
                            repairMs,
                            warmupScheduleMs));
                }
                else if (loadException != null)
                {
                    AppLog.Error(
                        "Stock",
                        "CargarStock",
                        "Error al cargar Stock.",
                        loadException,
                        "FALLA",
                        operationId,
                        duracionMs: totalMs,
                        extra: BuildStockLoadLogExtra(
                            reloadFilterOptions,
                            showBusyOverlay,
                            prioritizeGridResponse,
                            imageColumnVisibleSnapshot,
                            loadGeneration,
                            visibleItems,
                            filteredItems,
                            visibleImageItems,
                            locateMs,
                            queryMs,
                            filterMs,
                            bindMs,
                            repairMs,
                            warmupScheduleMs));
                }
                else if (completedSuccessfully)
                {
                    var endExtra = BuildStockLoadLogExtra(
                        reloadFilterOptions,
                        showBusyOverlay,
                        prioritizeGridResponse,
                        imageColumnVisibleSnapshot,
                        loadGeneration,
                        visibleItems,
                        filteredItems,
                        visibleImageItems,
                        locateMs,
                        queryMs,
                        filterMs,
                        bindMs,
                        repairMs,
                        warmupScheduleMs);
                    endExtra["EtapaFinal"] = currentStep;
                    AppLog.Info(
                        "Stock",
                        "CargarStockFin",
                        "La carga de Stock finalizó.",
                        "OK",
                        operationId,
                        duracionMs: totalMs,
                        extra: endExtra);
                }

                // Only the load that still owns _loadCts restores the UI; a superseded load leaves
                // that to the newer one. While _delayGridRevealUntilRestore is set, an overlay
                // shown by this load stays visible and the grid stays disabled.
                if (ReferenceEquals(_loadCts, cts))
                {
                    if (_isControlLoaded && showBusyOverlay && !_delayGridRevealUntilRestore)
                    {
                        BusyOverlay.Visibility = Visibility.Collapsed;
                        gridProductos.IsEnabled = true;
                    }
                    else if (_isControlLoaded && !showBusyOverlay)
                    {
                        gridProductos.IsEnabled = true;
                    }
                    _loadCts = null;
                    _isLoading = false;
                    if (_isControlLoaded)
                    {
                        UpdatePaginationUi();
                    }
                    if (showBusyOverlay)
                    {
                        MarkStep("UI desbloqueada");
                    }
                }

                // The navigation trace is cleared when the load it attached to ends, whatever the
                // outcome, so the next navigation can attach to a new load.
                if (_navigationTraceLoadGeneration == loadGeneration)
                {
                    _navigationTraceOperationId = null;
                    _navigationTraceRequestedAtUtc = null;
                    _navigationTraceLoadGeneration = -1;
                }
            }
        }
    }
}
