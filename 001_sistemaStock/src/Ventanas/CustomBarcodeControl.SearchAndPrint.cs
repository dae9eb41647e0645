/*
 * Handles the label screen's search filtering, row selection, printing, copying thermal commands
 * and the label preview. Selected rows that sit on pages no longer loaded are kept in
 * _offPageSelected and re-read from the database so their data is current. Visibility changes and
 * external product updates set the _offPageStale and _filterOptionsDirty flags, then reload the
 * current page. Bulk changes to IsSelected run with _suppressPreviewRefresh set, and a single
 * UpdatePreview follows them. Printing first commits any pending grid edit, builds the document
 * under a cancellable token, can show a preview, and then refreshes lists that depend on print
 * history.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class CustomBarcodeControl : UserControl
    {
        /// <summary>
        /// Recalcula contra la base los productos marcados que están en otra página (por su Id conservado en
        /// el cache), para no mostrar precios viejos de páginas que no se recargaron del servidor.
        /// Los marcados de la página visible ya vienen frescos: se ignoran para no pisar ediciones en curso.
        /// </summary>
        private async Task RefreshOffPageSelectionAsync(IReadOnlyCollection<int> activeListIds, bool refreshKnown)
        {
            // Identities of the rows already in LabelItems, compared ordinally. A selected product
            // in the print cache that matches one of these is not re-read, because its row is
            // already loaded.
            var known = new HashSet<string>(LabelItems.Select(i => i.CacheIdentity), StringComparer.Ordinal);
            // Product ids marked in the print cache with no matching row in LabelItems; these are
            // the only ids read unless refreshKnown adds more.
            var toRead = new HashSet<int>(
                BarcodePrintCacheManager.SelectedProductIds().Where(id => !known.Contains(ProductIdentity(id))));
            // When refreshKnown is set, every row already kept off-page is re-read as well, so its
            // price gets refreshed. The HashSet keeps an id that is both in the cache and off-page
            // from being read twice.
            if (refreshKnown)
                foreach (var persisted in _offPageSelected.Values)
                    toRead.Add(persisted.ProductId);
            // Nothing to re-read, so no database call is made.
            if (toRead.Count == 0) return;

            var products = new List<Producto>();
            // Ids are read in groups of IdBatchSize using Enumerable.Chunk; if IdBatchSize were
            // 100, 250 ids would take three reads of 100, 100 and 50.
            foreach (var batch in toRead.Chunk(IdBatchSize))
            {
                var chunk = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetProductosPorIdsAsync(batch, ct),
                    "CustomBarcode.Marcados");
                // A null result for a batch is treated as an empty list, so the remaining batches
                // are still added.
                products.AddRange(chunk ?? new List<Producto>());
            }

            var found = new HashSet<int>();
            var pageIdentities = new HashSet<string>(Items.Select(i => i.CacheIdentity), StringComparer.Ordinal);
            foreach (var producto in products)
            {
                // An Id returned more than once is handled only the first time; found also records
                // which requested ids came back.
                if (!found.Add(producto.Id)) continue;
                var item = CreateProductItem(producto, false, activeListIds);
                // Only rows that are still selected and are not on the visible page are kept
                // off-page, so rows the user may be editing on screen are not replaced.
                if (item.IsSelected && !pageIdentities.Contains(item.CacheIdentity))
                    KeepOffPage(item);
            }
            // A requested id that the database did not return counts as gone: its off-page row is
            // removed and detached, and the product is dropped from the print cache.
            foreach (var id in toRead.Where(id => !found.Contains(id)))
            {
                if (_offPageSelected.Remove(ProductIdentity(id), out var missing)) DetachItem(missing);
                BarcodePrintCacheManager.RemoveProduct(id);
            }
        }

        private async void CustomBarcodeControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only reacts when the control becomes visible and has already loaded; NewValue
            // arrives as a boxed bool.
            if (!(e.NewValue is bool visible) || !visible || !IsLoaded) return;
            // This is an async void handler, so nothing awaits it; any exception is caught here
            // and not passed on.
            try
            {
                // Active price lists are reloaded first, so the rows rebuilt by the page reload
                // use the current lists; the off-page flag is set before the reload so the reload
                // sees it.
                await ReloadActivePriceListsAsync();
                _offPageStale = true;
                await ReloadProductItemsAsync("visible");
            }
            catch (Exception)
            {
            }
        }

        private void ProductEventService_ProductUpdated(object sender,
            ProductUpdatedEventArgs e)
        {
            // The event can be raised from a non-UI thread. In that case the work is queued on the
            // dispatcher at Background priority and the returned task is discarded.
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.InvokeAsync(() => HandleExternalProductMutationAsync(e.ProductId),
                    DispatcherPriority.Background);
                return;
            }
            _ = HandleExternalProductMutationAsync(e.ProductId);
        }

        private async Task HandleExternalProductMutationAsync(int productId)
        {
            try
            {
                // Both flags are set before the loaded and visible checks, so the change is
                // remembered even when no reload happens now.
                _filterOptionsDirty = true;
                _offPageStale = true;
                // Not loaded yet: the data is marked as not loaded and nothing else runs.
                if (!IsLoaded)
                {
                    _dataLoaded = false;
                    return;
                }

                // Loaded but hidden: the flags stay set, and the IsVisibleChanged handler reloads
                // the page when the control is shown again.
                if (!IsVisible) return;
                await ReloadProductItemsAsync($"producto actualizado {productId}");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Detaches from the product event service and from the static Settings.Default, because a
        /// handler still attached there keeps this control reachable. It also stops the timers and
        /// clears pending flags, so no queued refresh runs after unload.
        /// </summary>
        private void CustomBarcodeControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_productEventService != null)
                _productEventService.ProductUpdated -=
                    ProductEventService_ProductUpdated;
            Settings.Default.PropertyChanged -=
                Settings_PropertyChanged;
            IsVisibleChanged -=
                CustomBarcodeControl_IsVisibleChanged;
            SavePrefs();
            _searchDebounce.Stop();
            _previewTimer?.Stop();
            _previewRefreshPending = false;
            _fitJob = null;
            _dataLoaded = false;
            _pendingProductsReload = false;
        }

        /// <summary>
        /// Collection view filter. Every active condition must pass; a null category or brand
        /// filter means no restriction. Category and brand are trimmed and compared ignoring case
        /// in the current culture.
        /// </summary>
        private bool FilterItems(object obj)
        {
            if (obj is not BarcodeItemVM p) return false;
            if (_categoryFilter != null && !string.Equals(p.Categoria?.Trim(), _categoryFilter, StringComparison.CurrentCultureIgnoreCase)) return false;
            if (_brandFilter != null && !string.Equals(p.Marca?.Trim(), _brandFilter, StringComparison.CurrentCultureIgnoreCase)) return false;
            if (_onlyChecked && !p.IsSelected) return false;
            if (_priceChangedOnly && !PrintHistory.NeedsReprint(p)) return false;
            // WPF controls belong to their dispatcher thread, so when the filter runs on another
            // thread the text is read through Dispatcher.Invoke.
            string txt = TxtSearch.Dispatcher.CheckAccess() ? TxtSearch.Text : TxtSearch.Dispatcher.Invoke(() => TxtSearch.Text);
            txt = txt.Trim();
            // An empty search box accepts every row that passed the earlier checks.
            if (txt.Length == 0) return true;
            return ProductKeywordSearchHelper.Matches(txt, p.Articulo, p.Code, p.Marca, p.Categoria, p.Talle, p.Color);
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke restarts the timer, so the tick fires only after typing pauses.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private void SearchDebounce_Tick(object sender, EventArgs e)
        {
            // The timer is stopped so it fires once per pause. The reload starts from the first
            // page because the page number held before the search may not exist in the new
            // results.
            _searchDebounce.Stop();
            SafeRefreshCodes("actualizar la búsqueda", false);
            ReloadFromFirstPage("actualizar la búsqueda");
        }

        private void DgCodes_LoadingRow(object sender,
            DataGridRowEventArgs e)
        {
            // When product images are turned off, no thumbnail is loaded for new rows; the load is
            // fire-and-forget.
            if (!ShouldLoadProductImages()) return;
            if (e.Row?.Item is BarcodeItemVM item)
                _ = WarmThumbnailForRowAsync(item);
        }

        private async Task WarmThumbnailForRowAsync(BarcodeItemVM item)
        {
            try
            {
                // Skips rows with no image URL or path, and images the converter already has
                // cached. When a thumbnail does load, a grid refresh is queued at Background
                // priority so the row redraws with it.
                if (item == null || !ShouldLoadProductImages() ||
                    (string.IsNullOrWhiteSpace(item.ImagenUrl) &&
                     string.IsNullOrWhiteSpace(item.ImagenPath)) ||
                    ProductThumbnailConverter.IsCached(
                        item.ImagenUrl,
                        item.ImagenPath))
                    return;
                await item.EnsureThumbnailAsync();
                await Dispatcher.InvokeAsync(
                    RequestThumbnailGridRefresh,
                    DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
                // La miniatura no se alcanzó a cargar. Se reintenta en la próxima.
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Many thumbnails can finish close together; each request restarts the debounce timer, so
        /// they collapse into one Items.Refresh.
        /// </summary>
        private void RequestThumbnailGridRefresh()
        {
            if (!IsLoaded || dgCodes == null) return;
            _pendingThumbnailRefresh = true;
            _thumbnailRefreshDebounce.Stop();
            _thumbnailRefreshDebounce.Start();
        }

        private void ThumbnailRefreshDebounce_Tick(object sender, EventArgs e)
        {
            _thumbnailRefreshDebounce.Stop();
            // Runs only if a refresh is still pending and the grid is present; the flag is cleared
            // before refreshing.
            if (!_pendingThumbnailRefresh || !IsLoaded || dgCodes == null) return;
            _pendingThumbnailRefresh = false;
            try
            {
                // Items.Refresh throws InvalidOperationException while an edit or add transaction
                // is open; in that case the refresh is requested again and retried on a later
                // tick.
                dgCodes.Items.Refresh();
            }
            catch (InvalidOperationException)
            {
                RequestThumbnailGridRefresh();
            }
        }

        private void ChkOnlyManual_Changed(object sender, RoutedEventArgs e)
        {
            // Rebuilds the view with the manual-code filter applied.
            SafeRefreshCodes("aplicar el filtro manual", true);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Only checked custom rows are deleted; checked product rows are left alone.
            var toRemove = Items.Where(c => c.IsSelected && c.IsCustom).ToList();
            if (toRemove.Count == 0) return;
            foreach (var item in toRemove)
            {
                // The selection handler is detached before removal, so the removed row no longer
                // reports selection changes to this control.
                item.SelectedChanged -= Item_SelectedChanged;
                Items.Remove(item);
                // The row is removed from the page, from the print cache by identity, size and
                // color, and from the stored custom barcodes. The preview is redrawn once after
                // the loop.
                BarcodePrintCacheManager.Remove(item.CacheIdentity, item.Talle, item.Color);
                CustomBarcodeManager.Remove(new CustomBarcode(item.Code, item.Articulo, item.Price, item.VentaPorPeso));
            }
            UpdatePreview();
        }

        private void BtnSelectVisible_Click(object sender, RoutedEventArgs e)
        {
            // Stops if a pending grid edit cannot be committed.
            if (!TryFinalizeGridEdit("marcar los productos", false)) return;
            // Turns off preview refreshes while many rows change, so one UpdatePreview runs at the
            // end; the finally block turns them back on even if setting a row throws.
            _suppressPreviewRefresh = true;
            try
            {
                // Uses the filtered view when there is one, or all Items otherwise. Only custom
                // rows are marked directly here.
                var visible = (_view as IEnumerable)?.Cast<BarcodeItemVM>() ?? Items;
                foreach (var item in visible.Where(i => i.IsCustom).ToList())
                    item.IsSelected = true;
            }
            finally
            {
                _suppressPreviewRefresh = false;
            }
            // Product rows, including those on other pages, are marked by a reload flagged with
            // _pendingSelectAll; this is skipped when the list shows only checked rows.
            if (!_onlyChecked)
            {
                _pendingSelectAll = true;
                ReloadProductItemsSafeAsync("seleccionar todo");
            }
            UpdatePreview();
        }

        private async Task SelectAllMatchingAsync(bool variants,
            IReadOnlyCollection<int> activeListIds)
        {
            try
            {
                // The matching rows are fetched before any row changes, so a failed read leaves
                // the selection as it was.
                var toSelect = await MatchingProductRowsAsync(
                    variants,
                    activeListIds);
                // Page rows are looked up by identity, so a row rebuilt from the database marks
                // the visible row instead of being kept off-page as a copy.
                var pageIdentities = Items
                    .GroupBy(i => i.CacheIdentity)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                // Preview refreshes stay off while the rows are marked; the finally block restores
                // them.
                _suppressPreviewRefresh = true;
                try
                {
                    foreach (var item in toSelect)
                    {
                        // A match that is on the current page marks the existing row. Any other
                        // match is kept off-page first and then marked.
                        if (pageIdentities.TryGetValue(item.CacheIdentity, out var pageItem))
                        {
                            pageItem.IsSelected = true;
                            continue;
                        }
                        KeepOffPage(item);
                        item.IsSelected = true;
                    }
                }
                finally
                {
                    _suppressPreviewRefresh = false;
                }
            }
            catch (Exception ex)
            {
                // The failure is logged with the exception type and message, and the user is asked
                // to try again.
                AppLog.Advertencia(
                    "Etiquetas",
                    "SeleccionarTodo",
                    "No se pudieron marcar los productos: " +
                    $"{ex.GetType().Name}: {ex.Message}");
                CustomMessageBox.Show(
                    "No se pudieron marcar todos los productos. " +
                    "Probá de nuevo.",
                    "Etiquetas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private async Task<List<BarcodeItemVM>> MatchingProductRowsAsync(
            bool variants,
            IReadOnlyCollection<int> activeListIds)
        {
            // Existing non-custom label rows by identity; when identities repeat, the first row
            // wins. These rows are reused in the normal path so their current objects are kept.
            var known = LabelItems
                .Where(item => !item.IsCustom)
                .GroupBy(item => item.CacheIdentity)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.Ordinal);

            // With the "new price or date only" filter, a fresh row is built for every query
            // result and its reprint badge is computed from print history. Only rows flagged
            // MostrarSoloNuevaImpresion are returned; known rows are not reused in this path.
            if (_priceChangedOnly)
            {
                var query = CurrentPageQuery(variants);
                var products = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetStockExportItemsAsync(query, ct),
                    "CustomBarcode.SeleccionarTodo");
                // Print history is read once on the calling thread, before the mapping moves to
                // the thread pool.
                var history = PrintHistory;
                return await Task.Run(() =>
                    (products ?? new List<Producto>())
                        .Select(producto =>
                        {
                            var item = CreateProductItem(
                                producto,
                                false,
                                activeListIds);
                            item.IsSelected = true;
                            item.RefreshReprintBadge(history);
                            return item;
                        })
                        .Where(item => item.MostrarSoloNuevaImpresion)
                        .ToList());
            }

            // Otherwise every product matching the current query is returned selected. A known row
            // is reused when one exists; otherwise a new row is built.
            var allQuery = CurrentPageQuery(variants);
            var all = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetStockExportItemsAsync(allQuery, ct),
                "CustomBarcode.SeleccionarTodo");
            // Mapping the products to rows runs on the thread pool.
            return await Task.Run(() => (all ?? new List<Producto>()).Select(producto =>
            {
                var item = known.TryGetValue(ProductIdentity(producto.Id),
                    out var knownItem)
                    ? knownItem
                    : CreateProductItem(producto, false, activeListIds);
                item.IsSelected = true;
                return item;
            }).ToList());
        }

        private void SelectionBar_ClearRequested(object sender, RoutedEventArgs e)
        {
            _suppressPreviewRefresh = true;
            try
            {
                // Clears the checks on every label row with preview refreshes turned off.
                foreach (var item in LabelItems) item.IsSelected = false;
            }
            finally
            {
                _suppressPreviewRefresh = false;
            }
            // When only checked rows are shown, the list changes after clearing, so it is rebuilt
            // from the first page.
            if (_onlyChecked)
            {
                SafeRefreshCodes("actualizar la lista", false);
                ReloadFromFirstPage("actualizar la lista");
            }
            UpdatePreview();
        }

        private async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // Confirma la edición de precio/fecha que pueda estar pendiente en la grilla,
            // así la impresión refleja el valor que el usuario está escribiendo y no el del foco anterior.
            dgCodes.CommitEdit(DataGridEditingUnit.Cell, true);
            // Both the cell and the row are committed, so an edited value in a row still in edit
            // mode reaches the item.
            dgCodes.CommitEdit(DataGridEditingUnit.Row, true);

            // The printer wizard may be offered before the label size is checked; printing stops
            // if no valid size can be ensured.
            if (LabelPrinterSetup.ShouldOfferWizard(Settings.Default)) OpenPrinterWizard();
            if (!TryEnsureSelectedLabelSize(out _, out _)) return;
            var template = BuildCurrentTemplate();

            // A new token source is made for each print; the Cancel button cancels it. It is
            // cleared in finally, so a Cancel click after the print has ended does nothing.
            _printCts = new CancellationTokenSource();
            // Progress created on the UI thread posts its callbacks back to that thread, so
            // updating the progress bar from here is allowed.
            var progress = new Progress<double>(p => PrgPrint.Value = p);
            try
            {
                BtnPrint.IsEnabled = false;
                BtnCancelPrint.Visibility = Visibility.Visible;
                PrgPrint.Visibility = Visibility.Visible;

                // The same collection reference is used to build the document and to print it.
                var labelItems = LabelItems;
                var doc = await _printService.CreateDocumentAsync(labelItems, template,
                    Settings.Default, progress, _printCts.Token,
                    UsesA4 ? _a4StartCell : 1);

                // A null document or a cancelled token means nothing is shown or printed.
                if (doc != null && !_printCts.Token.IsCancellationRequested)
                {
                    if (LabelPrinterSetup.UsesPreview(Settings.Default) && !ConfirmPrintPreview(doc))
                    {
                        // Cancelada en la vista previa: no se imprime ni se marca como impreso.
                    }
                    else if (await _printService.PrintAsync(doc, labelItems,
                        template, Settings.Default, _printCts.Token))
                    {
                        if (_priceChangedOnly)
                        {
                            // Las etiquetas recién impresas desaparecen del filtro "solo con
                            // fecha/precio nuevo"; se refresca para que ya no queden en la grilla.
                            SafeRefreshCodes("actualizar la lista", false);
                            // The page reload is fire-and-forget.
                            ReloadProductItemsSafeAsync("etiquetas impresas");
                        }
                        if (UsesA4)
                        {
                            // After a successful A4 print, the starting cell is reset for the next
                            // sheet.
                            ResetA4StartAfterPrint();
                        }
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException messages are shown to the user as warnings, without
                // any added text.
                CustomMessageBox.Show(ex.Message, "Impresión", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (OperationCanceledException)
            {
                // El usuario canceló la vista previa o la impresión: no se muestra aviso ni se marca.
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Ocurrió un error durante la impresión: " + ex.Message, "Impresión", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                PrgPrint.Visibility = Visibility.Collapsed;
                BtnCancelPrint.Visibility = Visibility.Collapsed;
                PrgPrint.Value = 0;
                _printCts = null;
                // In every outcome the progress UI is hidden and reset, and the selection actions
                // are re-enabled.
                UpdateSelectionActions();
            }
        }

        // Abre la ventana de vista previa con el documento ya generado. Devuelve false si el
        // usuario la cierra sin confirmar (equivale a Cancelar la impresión).
        private static bool ConfirmPrintPreview(FixedDocument doc)
        {
            var win = new sistemaStock.Ventanas.PrintPreviewWindow(doc);
            bool? res = win.ShowDialog();
            // ShowDialog returns a nullable bool; printing goes ahead only when it returned true
            // and the window's ShouldPrint is set.
            return res == true && win.ShouldPrint;
        }

        private void BtnCancelPrint_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no print is running.
            _printCts?.Cancel();
        }

        // Genera el código de impresión para la impresora térmica configurada (ZPL, TSPL o
        // ESC/POS BitImage) de los códigos marcados y lo copia al portapapeles, sin mandarlo a
        // ninguna impresora. Sirve para previsualizarlo en el navegador (ZPL) o depurarlo.
        private void CopyThermalCommands()
        {
            // Confirma la edición de precio/fecha que pueda estar pendiente en la grilla.
            dgCodes.CommitEdit(DataGridEditingUnit.Cell, true);
            dgCodes.CommitEdit(DataGridEditingUnit.Row, true);

            var template = BuildCurrentTemplate();
            var text = _printService.BuildThermalCommands(LabelItems, template, Settings.Default);
            // An empty result means there are no labels to print or no thermal mode is selected,
            // so nothing is copied.
            if (string.IsNullOrEmpty(text))
            {
                CustomMessageBox.Show("Seleccioná al menos un código y un modo térmico (ZPL / TSPL / ESC-POS) para copiar los comandos.",
                    "Comandos térmicos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // Clipboard access can throw when another process holds the clipboard; that error
                // is shown to the user.
                System.Windows.Clipboard.SetText(text);
                CustomMessageBox.Show("Comandos copiados al portapapeles.\n\nPara ZPL podés pegarlos en labelary.com/viewer.html (203 dpi, tamaño exacto de etiqueta) y previsualizar la etiqueta sin imprimir.",
                    "Comandos térmicos", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("No se pudieron copiar los comandos. " + ex.Message, "Comandos térmicos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static Grid WithOutline(FrameworkElement label, bool problem = false)
        {
            // The outline is added after the label in the same Grid cell, so it draws on top. It
            // ignores hit testing, so clicks still reach the label.
            var outline = new Border { IsHitTestVisible = false, Tag = "LabelOutline" };
            MarkFitOutline(outline, problem);
            var grid = new Grid();
            grid.Children.Add(label);
            grid.Children.Add(outline);
            return grid;
        }

        private void UpdatePreview()
        {
            // Redraws from scratch on each call; the pending flag is cleared so a queued refresh
            // does not redraw again.
            _previewRefreshPending = false;
            PreviewRedraws++;
            UpdateSelectionActions();
            ScheduleFitCheck();
            PreviewPanel.Children.Clear();
            var template = BuildCurrentTemplate();
            int w = Settings.Default.LabelPaperWidth;
            double h = Settings.Default.LabelPaperHeight;
            // Label sizes of zero or less in settings fall back to 57 wide and 30 high.
            if (w <= 0) w = 57;
            if (h <= 0) h = 30;

            // Se imprimen SOLO los marcados (si no hay ninguno, el seleccionado); la vista
            // previa refleja ese mismo pedido.
            var checkedLabels = LabelItems.Where(i => i.IsSelected).ToList();
            // With no checked rows, only the grid's current row is previewed; with neither, the
            // list is empty.
            var labelsToPrint = checkedLabels.Count > 0 ? checkedLabels
                : (dgCodes.SelectedItem is BarcodeItemVM sel ? new List<BarcodeItemVM> { sel } : new List<BarcodeItemVM>());

            bool a4 = UsesA4;
            var sheet = CurrentSheet();

            // Cantidad de etiquetas a imprimir en la hoja A4.
            int printCount = a4 ? CountLabelsToPrint(LabelItems) : 0;

            // En A4 la celda de inicio se ajusta a la cantidad de celdas por hoja y la vista
            // previa recorre las hojas en lugar de las etiquetas.
            if (a4)
            {
                // The start cell is clamped to the sheet's cell count before sheets are counted,
                // because the start cell changes how many sheets are needed.
                _a4StartCell = BarcodeSheetLayout.ClampStart(
                    _a4StartCell, sheet.CellsPerSheet);
            }
            // In A4 mode the navigation moves through sheets; otherwise it moves through
            // individual labels.
            int previewTotal = a4
                ? BarcodeSheetLayout.SheetCount(
                    printCount, _a4StartCell, sheet.CellsPerSheet)
                : labelsToPrint.Count;

            PnlPreviewBox.Visibility = a4 ? Visibility.Collapsed : Visibility.Visible;
            PnlSheetPreview.Visibility = a4 ? Visibility.Visible : Visibility.Collapsed;
            PnlSheetStart.Visibility = a4 ? Visibility.Visible : Visibility.Collapsed;

            // The preview index is clamped to the new total, since the selection may have shrunk
            // since the last redraw.
            _previewIndex = ClampPreviewIndex(_previewIndex, previewTotal);
            TxtPreviewEmpty.Visibility = !a4 && labelsToPrint.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            PnlPreviewNav.Visibility = previewTotal == 0 ? Visibility.Collapsed : Visibility.Visible;
            TxtPreviewPosition.Text = a4
                ? SheetPositionText(_previewIndex, previewTotal)
                : PreviewPositionText(_previewIndex, labelsToPrint.Count);
            BtnPreviewPrev.IsEnabled = _previewIndex > 0;
            BtnPreviewNext.IsEnabled = _previewIndex < previewTotal - 1;
            TxtPreviewLimit.Text = string.Empty;
            TxtPreviewLimit.Visibility = Visibility.Collapsed;

            // In A4 mode the design gallery always shows the first label; otherwise it shows the
            // label at the current index.
            var previewItem = labelsToPrint.Count == 0 ? null :
                labelsToPrint[a4 ? 0 : _previewIndex];
            RefreshDesignGallery(previewItem);

            if (a4)
            {
                RenderSheetPreview(sheet, printCount, _previewIndex);
                return;
            }
            if (labelsToPrint.Count == 0) return;

            try
            {
                var item = labelsToPrint[_previewIndex];
                var barcode = new CustomBarcode(item.Code, item.Articulo, item.Price, item.VentaPorPeso);
                var panel = BarcodeLabelRenderer.BuildBarcodePanel(barcode, template, w, h, item.Iva, item.Dato, item.UnidadMedida, item.Talle, item.Color, item.Marca);

                // The outline is marked as a problem only when the row is checked and the fit
                // cache already lists issues for it.
                PreviewPanel.Children.Add(WithOutline(panel,
                    item.IsSelected && HasFitProblems(item)));
            }
            catch (OutOfMemoryException)
            {
                PreviewPanel.Children.Clear();
                TxtPreviewLimit.Text = "No se pudo generar la vista previa por falta de memoria. Intentá nuevamente con una selección menor.";
                TxtPreviewLimit.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                PreviewPanel.Children.Clear();
                TxtPreviewLimit.Text = "No se pudo generar la vista previa de las etiquetas.";
                TxtPreviewLimit.Visibility = Visibility.Visible;
            }
        }

        // Contadores internos: cuántas veces se redibujó la vista previa y cuántas etiquetas
        // se evaluaron/construyeron.
        internal int PreviewRedraws { get; private set; }
        /// <summary>
        /// Read-only counters; only this class can change them.
        /// </summary>
        internal int FitEvaluations { get; private set; }
        internal int FitLabelsBuilt { get; private set; }
        // Texto del resumen: "N etiquetas tienen problemas".
        internal static string FitSummaryText(int labels)
        {
            // One label uses the singular form; any other count, including 0, uses the plural, for
            // example 3 gives "3 etiquetas tienen problemas". The number is formatted with the
            // invariant culture.
            return labels == 1
                ? "1 etiqueta tiene problemas"
                : labels.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " etiquetas tienen problemas";
        }

        /// <summary>
        /// The fit cache key is built from every value passed to the label renderer, so a change to
        /// any of them yields a new key. Until that new key is evaluated, the row reports no fit
        /// problems.
        /// </summary>
        private static FitKey FitKeyOf(BarcodeItemVM item) => new(
            item.Code, item.Articulo, item.Price, item.VentaPorPeso, item.Iva, item.Dato,
            item.UnidadMedida, item.Talle, item.Color, item.Marca);

        // ¿Este producto ya se construyó y tiene problemas de ajuste?
        private bool HasFitProblems(BarcodeItemVM item) =>
            _fitCache.TryGetValue(FitKeyOf(item), out var issues)
            && issues.Count > 0;
    }
}
