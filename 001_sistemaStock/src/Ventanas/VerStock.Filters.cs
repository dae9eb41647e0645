/*
 * Holds the stock view's filter, pagination, thumbnail and product-action handlers. Filter and
 * paging handlers copy control values into fields, and BuildCurrentStockQuery later turns those
 * fields into a StockPageQuery. Most of them then call RefreshPagedResults. A counter discards
 * filter-option snapshots that a newer refresh has overtaken. A load-generation number, checked
 * again on the dispatcher, keeps background image work from touching a grid that has since
 * reloaded. Grid refreshes go through a debounce timer so that many thumbnail completions cause
 * one redraw, postponed while a cell is being edited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class VerStock : UserControl
    {
        // Función auxiliar para obtener una lista de valores distintos y ordenados
        private static List<string> BuildDistinctFilterValues(
    IEnumerable<Producto> productos,
    Func<Producto, string> selector)
        {
            // Blank values are dropped and the rest are trimmed, then deduplicated without regard
            // to case. For example " Rojo", "rojo" and "" become a single entry, and which
            // spelling survives depends on the input order. The result is then sorted with
            // current-culture, case-insensitive rules.
            return productos
                .Select(selector)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private async Task RefreshDependentFilterOptionsAsync()
        {
            // Each call takes a new version number before awaiting. If a newer call starts while
            // this one is loading, the field moves past this call's number. For example, two quick
            // combo changes take versions 5 and 6. When version 5 finishes, the field already
            // reads 6, so its snapshot is thrown away.
            int snapshotVersion = Interlocked.Increment(ref _stockFilterOptionsSnapshotVersion);
            FilterOptionsSnapshot? snapshot = await LoadDependentFilterOptionsSnapshotAsync();
            if (snapshotVersion != _stockFilterOptionsSnapshotVersion)
            {
                return;
            }

            // The snapshot is applied on the UI thread at Render priority, because it updates the
            // combo boxes.
            await ((UIElement)this).Dispatcher.InvokeAsync(
                () => ApplyDependentFilterOptionsSnapshot(snapshot),
                DispatcherPriority.Render);
        }
        private void TxtBusqueda_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text edits don't query at once. Each keystroke stops and restarts the debounce
            // timer, so only a pause in typing lets it fire.
            if (_initializing || !_isControlLoaded) return;
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }
        private void ChkOcultarSinStock_Changed(object sender, RoutedEventArgs e)
        {
            if (_initializing || !_isControlLoaded) return;
            // The checkbox bypasses the debounce and goes straight back to page 1.
            RefreshPagedResults(resetPage: true);
        }
        private async void FiltroCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Unlike the text and checkbox handlers, this one only checks _initializing and not
            // _isControlLoaded.
            if (_initializing) return;
            // The order matters here. Control values are captured first so the dependent options
            // are computed from the new choice, and results are paged only after the options are
            // refreshed.
            CaptureFilterStateFromControls();
            await RefreshDependentFilterOptionsAsync();
            RefreshPagedResults(resetPage: true);
        }
        private void BtnToggleFiltros_Click(object sender, RoutedEventArgs e)
        {
            if (panelFiltrosAvanzados == null) return;

            if (panelFiltrosAvanzados.Visibility == Visibility.Visible)
            {
                // The advanced panel won't collapse while any of its four combos still has a
                // selection, so an active filter can't be hidden. The click is simply ignored.
                if (cmbCategoria.SelectedItem != null || cmbProveedor.SelectedItem != null ||
                    cmbVariante1.SelectedItem != null || cmbVariante2.SelectedItem != null)
                {
                    return;
                }
                panelFiltrosAvanzados.Visibility = Visibility.Collapsed;
                ClearSelection();
            }
            else
            {
                panelFiltrosAvanzados.Visibility = Visibility.Visible;
            }
        }
        private void BtnSeleccionarTodosVisibles_Click(object sender, RoutedEventArgs e)
        {
            SetVisibleProductsSelectionState(true);
        }
        private void BtnDeseleccionarTodosVisibles_Click(object sender, RoutedEventArgs e)
        {
            SetVisibleProductsSelectionState(false);
        }
        private async void ResetFiltros_Click(object sender, RoutedEventArgs e)
        {
            // The text and checkbox are written only when they hold a non-default value, so their
            // change handlers fire only when something actually changes.
            if (txtBusqueda != null && !string.IsNullOrEmpty(txtBusqueda.Text))
            {
                txtBusqueda.Text = string.Empty;
            }
            if (chkOcultarSinStock != null && chkOcultarSinStock.IsChecked == true)
            {
                chkOcultarSinStock.IsChecked = false;
            }

            // All four combos are cleared before the state is captured once, so the query sees
            // every filter cleared at the same time.
            cmbCategoria.SelectedItem = null;
            cmbProveedor.SelectedItem = null;
            cmbVariante1.SelectedItem = null;
            cmbVariante2.SelectedItem = null;
            CaptureFilterStateFromControls();
            await RefreshDependentFilterOptionsAsync();
            RefreshPagedResults(resetPage: true);
        }
        private void CmbFilasPorPagina_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressRowsPerPageSelectionChanged)
                return;

            // Nothing happens unless the selected value is an int that differs from the current
            // size. The value is stored both as the active page size and as the session
            // preference, and the view jumps back to page 1 with scroll reset.
            if (cmbFilasPorPagina?.SelectedValue is not int newRowsPerPage || newRowsPerPage == _rowsPerPage)
                return;

            _rowsPerPage = newRowsPerPage;
            _sessionRowsPerPage = newRowsPerPage;
            _scrollToTopOnNextRender = true;
            RefreshPagedResults(resetPage: true);
        }
        private void CmbPaginaActual_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The suppress flag lets code fill or reselect the page combo without this handler
            // navigating.
            if (_suppressPageJumpSelectionChanged || cmbPaginaActual == null)
                return;

            if (cmbPaginaActual.SelectedItem is int requestedPage)
            {
                NavigateToPage(requestedPage);
            }
        }
        private void CmbPaginaActual_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || cmbPaginaActual == null)
                return;

            // Enter is marked handled so the combo doesn't run its default key behavior, and the
            // typed page number is committed.
            e.Handled = true;
            CommitTypedPageSelection(cmbPaginaActual.Text);
        }

        private void CmbPaginaActual_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (cmbPaginaActual == null)
                return;

            // Leaving the combo commits what was typed, just as Enter does.
            CommitTypedPageSelection(cmbPaginaActual.Text);
        }

        private void CommitTypedPageSelection(string rawText)
        {
            // A page size of 0 or less means all rows are shown, so there is nothing to navigate.
            // The controls are just redrawn from the current state.
            if (_rowsPerPage <= 0)
            {
                UpdatePaginationUi();
                return;
            }

            // Text is trimmed and parsed as a plain invariant integer. " 3 " gives 3, while "abc"
            // or "1,000" fail to parse and only cause a redraw, so the displayed page is restored.
            if (!int.TryParse((rawText ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int requestedPage))
            {
                UpdatePaginationUi();
                return;
            }

            NavigateToPage(requestedPage);
        }

        private void NavigateToPage(int requestedPage)
        {
            if (_rowsPerPage <= 0)
            {
                UpdatePaginationUi();
                return;
            }

            // The request is clamped to the range 1 to _totalPages, with _totalPages of 0 treated
            // as 1. With 4 pages, 9 becomes 4 and 0 becomes 1. Landing on the current page only
            // redraws the controls and runs no query.
            int clampedPage = Math.Clamp(requestedPage, 1, Math.Max(1, _totalPages));
            if (clampedPage == _currentPage)
            {
                UpdatePaginationUi();
                return;
            }

            _currentPage = clampedPage;
            _scrollToTopOnNextRender = true;
            RefreshPagedResults(resetPage: false);
        }

        private void BtnPaginaAnterior_Click(object sender, RoutedEventArgs e)
        {
            // The buttons do nothing in all-rows mode or at the first or last page. Otherwise they
            // step by one page and keep the filters (resetPage: false).
            if (_rowsPerPage <= 0 || _currentPage <= 1)
                return;

            _currentPage--;
            _scrollToTopOnNextRender = true;
            RefreshPagedResults(resetPage: false);
        }

        private void BtnPaginaSiguiente_Click(object sender, RoutedEventArgs e)
        {
            if (_rowsPerPage <= 0 || _currentPage >= _totalPages)
                return;

            _currentPage++;
            _scrollToTopOnNextRender = true;
            RefreshPagedResults(resetPage: false);
        }
        private void FiltroListaPrecio_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button botonFiltro)
                return;

            // The button's Tag holds the price-list id. A missing, non-numeric, zero or negative
            // Tag clears the filter, which means all lists.
            if (!int.TryParse(botonFiltro.Tag?.ToString(), out int listaPrecioId) || listaPrecioId <= 0)
            {
                _listaPrecioFiltroId = null;
            }
            else
            {
                _listaPrecioFiltroId = listaPrecioId;
            }

            // The "all" button is marked active first. The clicked button then replaces it only
            // when a positive id was set, so exactly one filter button ends up highlighted.
            SetFiltroButtonActivo(btnFiltroTodas);
            if (_listaPrecioFiltroId.HasValue && _listaPrecioFiltroId.Value > 0)
            {
                SetFiltroButtonActivo(botonFiltro);
            }

            // Column preferences are reapplied before the refresh, because the chosen price list
            // affects the columns, and the results restart at page 1.
            ApplyColumnPreferences(true);
            RefreshPagedResults(resetPage: true);
        }

        internal static bool StockTieneFiltros(StockPageQuery query)
        {
            // Returns true when any text filter is non-blank, either boolean filter is set, or a
            // price list is chosen. Breakdown mode, paging and sort don't count as filters.
            return !string.IsNullOrWhiteSpace(query.SearchTerm)
                   || !string.IsNullOrWhiteSpace(query.Categoria)
                   || !string.IsNullOrWhiteSpace(query.Marca)
                   || !string.IsNullOrWhiteSpace(query.Proveedor)
                   || !string.IsNullOrWhiteSpace(query.Variante1)
                   || !string.IsNullOrWhiteSpace(query.Variante2)
                   || query.OcultarSinStock
                   || query.SoloVentaPorPeso
                   || query.ListaPrecioFiltroId.HasValue;
        }

        private void LimpiarFiltrosStockVacio_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the "all" button is simulated first to drop the price-list filter, then the
            // regular reset clears the other filters. The reset is async void and isn't awaited.
            if (_listaPrecioFiltroId.HasValue)
                FiltroListaPrecio_Click(btnFiltroTodas, e);
            ResetFiltros_Click(sender, e);
        }
        private StockPageQuery BuildCurrentStockQuery(bool includeAllRows = false)
        {
            // The query is built from the captured filter fields, not from the controls, so values
            // only count after CaptureFilterStateFromControls has run. IncludeAllRows is forced on
            // when the page size is 0 or less.
            return new StockPageQuery
            {
                SearchTerm = _filterTerm,
                Categoria = _filterCategoria,
                Proveedor = _filterProveedor,
                Variante1 = _filterVariante1,
                Variante2 = _filterVariante2,
                OcultarSinStock = _filterOcultarSinStock,
                ListaPrecioFiltroId = _listaPrecioFiltroId,
                MostrarDesglose = _mostrarDesglose,
                PageSize = _rowsPerPage,
                PageNumber = _currentPage,
                IncludeAllRows = includeAllRows || _rowsPerPage <= 0,
                SortField = _stockSortField,
                SortDescending = _stockSortDescending
            };
        }

        private static Producto MergeSelectionSnapshot(Producto existing, Producto current)
        {
            // The merge starts from the current row's Clone() and marks it selected. Empty image
            // URL or key values are then filled in from the earlier snapshot.
            var merged = current.Clone();
            merged.IsSelected = true;

            if (string.IsNullOrWhiteSpace(merged.RutaImagenCruda))
                merged.ImagenPath = existing.RutaImagenCruda;

            if (string.IsNullOrWhiteSpace(merged.ImagenUrl))
                merged.ImagenUrl = existing.ImagenUrl;

            if (string.IsNullOrWhiteSpace(merged.ImagenKey))
                merged.ImagenKey = existing.ImagenKey;

            return merged;
        }

        private void StartThumbnailWarmup(IEnumerable<Producto> productos, int loadGeneration)
        {
            // Warmup is skipped in card mode or when product images are disabled.
            if (stockCards?.IsCards == true || !ShouldLoadProductImages())
                return;

            try
            {
                // Any earlier warmup is cancelled and disposed before the new batch is built, even
                // if that batch turns out empty. Errors from cancelling or disposing are ignored.
                _thumbnailWarmupCts?.Cancel();
                _thumbnailWarmupCts?.Dispose();
            }
            catch
            {
            }

            // Only products with an image reference are used, at most ThumbnailWarmupBatchLimit of
            // them. The background work gets Clone() results rather than the grid's bound items.
            var targets = productos
                .Where(p => p != null && p.TieneImagenReferencia)
                .Take(ThumbnailWarmupBatchLimit)
                .Select(p => p.Clone())
                .ToList();

            if (targets.Count == 0)
                return;

            var warmupCts = new CancellationTokenSource();
            _thumbnailWarmupCts = warmupCts;
            var token = warmupCts.Token;

            // The warmup runs on the thread pool and isn't awaited. Its CancellationTokenSource is
            // kept in a field so the next call can cancel it.
            _ = Task.Run(() => WarmThumbnailsInBackgroundAsync(targets, loadGeneration, token));
        }
        private void StartDeferredAssetMaintenance(IReadOnlyCollection<Producto> productos, int loadGeneration)
        {
            if (!ShouldLoadProductImages())
                return;

            try
            {
                // As with warmup, the previous maintenance run is cancelled before a new one
                // starts.
                _assetMaintenanceCts?.Cancel();
                _assetMaintenanceCts?.Dispose();
            }
            catch
            {
            }

            if (productos.Count == 0)
                return;

            var maintenanceCts = new CancellationTokenSource();
            _assetMaintenanceCts = maintenanceCts;
            // The run isn't awaited. It starts synchronously and continues in the background after
            // its first await.
            _ = RunDeferredAssetMaintenanceAsync(productos, loadGeneration, maintenanceCts.Token);
        }

        private async Task RunDeferredAssetMaintenanceAsync(
            IReadOnlyCollection<Producto> productos,
            int loadGeneration,
            CancellationToken cancellationToken)
        {
            try
            {
                if (!ShouldLoadProductImages())
                    return;

                // A 250 ms pause comes first, and a cancellation during it ends the run through
                // the OperationCanceledException catch.
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                await RepairTransientCloudImagesAsync(productos, cancellationToken).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
                // The generation is read with Volatile because this code may be running off the UI
                // thread after ConfigureAwait(false). It is checked again inside the dispatcher
                // callback, because a reload can happen between the two checks.
                if (!_isControlLoaded || loadGeneration != Volatile.Read(ref _loadGeneration))
                    return;

                await Dispatcher.InvokeAsync(() =>
                {
                    // Maintenance hands off to thumbnail warmup only when the control is still
                    // loaded and no newer load has started. This creates the chain of repair, then
                    // warmup, then a grid refresh.
                    if (_isControlLoaded && loadGeneration == _loadGeneration)
                        StartThumbnailWarmup(productos, loadGeneration);
                }, DispatcherPriority.Background, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // ignore deferred asset maintenance issues to keep stock usable
            }
        }

        private async Task WarmThumbnailsInBackgroundAsync(IReadOnlyCollection<Producto> productos, int loadGeneration, CancellationToken cancellationToken)
        {
            // At most two thumbnails resolve at the same time.
            using var throttler = new SemaphoreSlim(2);

            var tasks = productos.Select(async producto =>
            {
                // If this wait is cancelled, the exception comes before the try block, so Release
                // isn't called for a slot that was never taken.
                await throttler.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    var preferredPath = producto.ImagenPath;
                    // Already cached thumbnails are skipped. Resolving a missing one stores it in
                    // the converter's cache, which the grid's converter reads on its next redraw.
                    if (!ProductThumbnailConverter.IsCached(producto.ImagenUrl, preferredPath))
                    {
                        await ProductThumbnailConverter.ResolveAsync(producto.ImagenUrl, preferredPath).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that WhenAll ends with cancellation. Any other
                    // per-item failure is swallowed, so one bad image doesn't stop the batch.
                    throw;
                }
                catch (Exception)
                {
                    // ignore background warmup failures
                }
                finally
                {
                    throttler.Release();
                }
            }).ToArray();

            try
            {
                // The grid is redrawn once after the whole batch, and only if the control is still
                // loaded, still on the same generation and still in list mode.
                await Task.WhenAll(tasks).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                await Dispatcher.InvokeAsync(() =>
                {
                    if (_isControlLoaded && loadGeneration == _loadGeneration && stockCards?.IsCards != true)
                    {
                        try
                        {
                            _pendingThumbnailRefresh = false;
                            // The direct refresh clears the pending flag so that a debounce tick
                            // scheduled earlier doesn't redraw again.
                            gridProductos.Items.Refresh();
                        }
                        catch (InvalidOperationException)
                        {
                            // Items.Refresh throws InvalidOperationException during an edit or add
                            // transaction, so the redraw falls back to the debounced path, which
                            // retries later.
                            RequestThumbnailGridRefresh();
                        }
                    }
                }, DispatcherPriority.Background, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task WarmThumbnailForRowAsync(Producto producto, int loadGeneration)
        {
            if (stockCards?.IsCards == true || !ShouldLoadProductImages())
                return;

            if (producto == null || !producto.TieneImagenReferencia)
                return;

            try
            {
                // A Clone() snapshot is resolved on the thread pool. The result says whether
                // anything new was fetched.
                var snapshot = producto.Clone();
                var didResolve = await Task.Run(async () =>
                {
                    var preferredPath = snapshot.ImagenPath;
                    if (ProductThumbnailConverter.IsCached(snapshot.ImagenUrl, preferredPath))
                        return false;

                    await ProductThumbnailConverter.ResolveAsync(snapshot.ImagenUrl, preferredPath).ConfigureAwait(false);
                    return true;
                }).ConfigureAwait(false);

                // Nothing is redrawn when the thumbnail was already cached.
                if (!didResolve)
                    return;

                await Dispatcher.InvokeAsync(() =>
                {
                    if (_isControlLoaded && loadGeneration == _loadGeneration)
                        RequestThumbnailGridRefresh();
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // ignore thumbnail warmup issues per-row
            }
        }

        private void RequestThumbnailGridRefresh()
        {
            if (!_isControlLoaded || gridProductos == null)
                return;

            // Restarting the timer on every request means a burst of requests causes a single
            // tick, one interval after the last request.
            _pendingThumbnailRefresh = true;
            _thumbnailRefreshDebounce.Stop();
            _thumbnailRefreshDebounce.Start();
        }

        private void ThumbnailRefreshDebounce_Tick(object sender, EventArgs e)
        {
            // The timer is stopped at once, so each request produces at most one tick.
            _thumbnailRefreshDebounce.Stop();

            if (!_pendingThumbnailRefresh || !_isControlLoaded || gridProductos == null)
                return;

            // Redrawing during an inline edit would interfere with the edit, so the refresh is
            // rescheduled until editing ends.
            if (_inlineEditInProgress || _suppressInlineCellEditEnding)
            {
                RequestThumbnailGridRefresh();
                return;
            }

            _pendingThumbnailRefresh = false;
            try
            {
                gridProductos.Items.Refresh();
            }
            catch (InvalidOperationException)
            {
                RequestThumbnailGridRefresh();
            }
        }
        private Producto GetLastSelectedProduct()
        {
            // Returns null when no product was last selected or when that id has since left the
            // selection map.
            if (_lastSelectedProductId.HasValue && _selectedProductsById.TryGetValue(_lastSelectedProductId.Value, out var lastSelectedProduct))
                return lastSelectedProduct;

            return null;
        }
        private void BtnIrAjustesListas_Click(object sender, RoutedEventArgs e)
        {
            // The main window's content area is swapped for the settings control. If the main
            // window or its content host isn't available, an error box is shown instead.
            if (Application.Current.MainWindow is MainWindow mainWindow && mainWindow.MainContent != null)
            {
                mainWindow.MainContent.Content = new AjustesControl(6);
                return;
            }

            CustomMessageBox.Show("No se pudo abrir Ajustes.", "Error UI", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        private void AplicarFiltrosPredeterminados(bool resetPage = false)
        {
            // This only refreshes the page. Whether it returns to page 1 depends on the caller's
            // flag.
            RefreshPagedResults(resetPage: resetPage);
        }
        private async void ChkDesglose_Changed(object sender, RoutedEventArgs e)
        {
            if (_initializing) return;

            // The breakdown choice is saved to user settings and then triggers a full reload, not
            // just a page refresh.
            _mostrarDesglose = chkDesglose.IsChecked == true;
            Settings.Default.MostrarDesgloseStock = _mostrarDesglose;
            UserSettingsSaveHelper.TrySaveFromCaller();
            await CargarProductosAsync();
        }
        private void btnNuevo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The form is opened inside the window that hosts this control. If that window
                // isn't a MainWindow, a message is shown instead, and any exception while opening
                // is reported in a message box.
                MainWindow? mainWindow = Window.GetWindow(this) as MainWindow;
                if (mainWindow == null)
                {
                    Msg("No se encontró la ventana principal.");
                    return;
                }

                mainWindow.MainContent.Content = new NuevoProducto();
            }
            catch (Exception ex)
            {
                Msg($"Error al abrir el formulario: {ex.Message}");
            }
        }

        private void CardEditarProducto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not Producto product)
                return;

            // Pending grid edits must finish first. If they can't be finalized, editing doesn't
            // open.
            if (!DataGridEditDismissBehavior.FinalizePendingEditsSafely(gridProductos))
                return;

            AbrirEdicionProducto(product, BuildPerfOperationId("STKEDIT"), DateTime.UtcNow);
        }

        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            string operationId = BuildPerfOperationId("STKEDIT");
            DateTime startedAtUtc = DateTime.UtcNow;
            AppLog.Info(
                "Stock",
                "EditarProductoSolicitado",
                "El usuario hizo click en Editar.",
                "OK",
                operationId,
                extra: new Dictionary<string, string>
                {
                    ["Source"] = "BotonEditar",
                    ["CurrentPage"] = _currentPage.ToString(CultureInfo.InvariantCulture),
                    ["RowsPerPage"] = _rowsPerPage.ToString(CultureInfo.InvariantCulture),
                });

            // A row button's own product takes priority over the checkbox selection. Without one,
            // exactly one selected product is required, and zero or several cause a warning and a
            // log entry.
            var rowProduct = (sender as FrameworkElement)?.DataContext as Producto;
            var seleccionados = rowProduct == null
                ? Seleccionados()
                : new List<Producto> { rowProduct };
            if (seleccionados.Count == 0)
            {
                Msg("Seleccione un producto para editar.");
                AppLog.Advertencia("Stock", "EditarProducto", "No hay producto seleccionado.", "FALLA", operationId);
                return;
            }

            if (seleccionados.Count > 1)
            {
                Msg("Seleccione solo un producto para editar.");
                AppLog.Advertencia("Stock", "EditarProducto", "Seleccion multiple al editar.", "FALLA", operationId);
                return;
            }

            var producto = seleccionados.Single();
            AppLog.Info(
                "Stock",
                "EditarProducto",
                "Se abre edicion de producto.",
                "OK",
                operationId,
                duracionMs: GetNavigationDurationMs(startedAtUtc),
                extra: new Dictionary<string, string>
                {
                    ["ProductoId"] = producto.Id.ToString(CultureInfo.InvariantCulture),
                    ["Producto"] = producto.Articulo
                });
            AbrirEdicionProducto(producto, operationId, startedAtUtc);
        }
        private async void btnEliminar_Click(object s, RoutedEventArgs e)
        {
            // The guard drops reentrant clicks while a deletion is still running, and the using
            // statement releases it on every exit path.
            using var accionUnica = ButtonActionGuard.Enter(s, "Eliminar productos seleccionados");
            if (accionUnica.Skipped)
            {
                return;
            }

            var sel = Seleccionados();
            if (sel.Count == 0)
            {
                Msg("Seleccione al menos un producto para eliminar.");
                AppLog.Advertencia("Stock", "EliminarProductos", "No hay productos seleccionados.", "FALLA");
                return;
            }

            int eliminadosOk = 0;
            int errores = 0;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // A missing or placeholder database helper is replaced from the DI container when
                // one is registered. Otherwise a NullDatabaseHelper is used.
                if (_dbHelper is null or NullDatabaseHelper)
                {
                    var sp = App.ServiceProvider;
                    var dbFromDi = sp?.GetService<IDatabaseHelper>();
                    if (dbFromDi != null)
                        _dbHelper = CreateStockDatabaseHelper(dbFromDi);
                }

                var db = _dbHelper ?? new NullDatabaseHelper();
                // Validation may shrink the list or cancel, and null means stop. It runs again
                // after the dialog, and a null at either point returns before anything is deleted.
                var preConfirmSel = await ValidateProductsForDeletionAsync(sel, db, "BotonEliminar");
                if (preConfirmSel == null)
                    return;

                sel = preConfirmSel;
                // The wait cursor is cleared while the modal dialog is open and set again once the
                // user confirms.
                Mouse.OverrideCursor = null;

                AppLog.Info("Stock", "EliminarProductosSolicitado", "Se solicita confirmacion para eliminar productos seleccionados.", "PENDIENTE", extra: BuildDeleteLogExtra(sel, "BotonEliminar"));
                var confirmWindow = new DeleteConfirmationWindow(sel)
                {
                    Owner = Window.GetWindow(this)
                };

                if (confirmWindow.ShowDialog() != true)
                {
                    AppLog.Info("Stock", "EliminarProductosCancelado", "El usuario cancelo la eliminacion de productos.", "CANCELADO", extra: BuildDeleteLogExtra(sel, "BotonEliminar"));
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;

                var confirmedSel = await ValidateProductsForDeletionAsync(sel, db, "BotonEliminarConfirmacion");
                if (confirmedSel == null)
                    return;

                sel = confirmedSel;
                // Products whose database delete succeeds are tracked so only their remote images
                // are removed.
                var eliminados = new List<Producto>();

                foreach (var p in sel)
                {
                    try
                    {
                        // A product with no positive PadreID is deleted together with its
                        // variants, while a variant is deleted alone.
                        bool isParent = p.PadreID == null || p.PadreID <= 0;
                        if (isParent)
                            await db.DeleteProductoConVariantesAsync(p.Id);
                        else
                            await db.DeleteProductoAsync(p.Id);
                        eliminadosOk++;
                        eliminados.Add(p);
                    }
                    catch (Exception ex)
                    {
                        // A failure is counted and logged, and the loop goes on to the remaining
                        // products.
                        errores++;
                        AppLog.Error("Stock", "EliminarProducto", "Error al eliminar producto individual.", ex, "FALLA", extra: new Dictionary<string, string>
                        {
                            ["ProductoId"] = p.Id.ToString(CultureInfo.InvariantCulture),
                            ["Producto"] = p.Articulo
                        });
                    }
                }

                // Remote images are removed after the database loop, only for products whose
                // delete succeeded.
                var remoteKeys = CollectRemoteImageKeys(eliminados);
                await TryDeleteRemoteImagesAsync(remoteKeys);
                // With 3 successes and 1 failure the message reads "3 producto(s) eliminado(s)."
                // followed by a line saying 1 could not be deleted. The second line appears only
                // when errors exist.
                Msg($"{eliminadosOk} producto(s) eliminado(s).{(errores > 0 ? $"\n{errores} producto(s) no se pudieron eliminar." : "")}");
                AppLog.Info("Stock", "EliminarProductos", "Eliminacion finalizada.", "OK", extra: BuildDeleteLogExtra(sel, "BotonEliminar", eliminadosOk, errores));

                if (eliminadosOk > 0)
                {
                    // The product caches are invalidated only when at least one delete succeeded.
                    _geminiService?.InvalidateProductCache();
                    InvalidateQuickSearchCache();
                }

                // The selection is cleared before reloading, so deleted ids don't stay selected.
                ClearSelection();
                await CargarProductosAsync();
            }
            catch (Exception ex)
            {
                Msg($"Error durante la eliminación: {ex.Message}");
                AppLog.Error("Stock", "EliminarProductos", "Error al eliminar productos.", ex, "FALLA");
            }
            finally
            {
                // The cursor is reset on every exit, including the early returns after validation.
                Mouse.OverrideCursor = null;
            }
        }
    }
}
