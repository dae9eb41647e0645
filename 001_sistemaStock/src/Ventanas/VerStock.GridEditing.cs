/*
 * Handles the products grid's row selection, the selected product's image preview, repair of cloud
 * image URLs and inline cell editing. The grid's own row selection is cleared on every change
 * unless a one-shot flag lets it stand, so selection is carried by the row checkboxes; a checkbox
 * click updates selection state and queues a preview load. Each preview load takes a new request
 * version from a shared counter, and only the newest request may set the image or write a log
 * entry. When a URL fails to load, the cloud service is asked to resolve the image key again, and
 * the new URL is saved and retried. Inline edits are saved from CellEditEnding while the cell
 * stays in edit mode, then committed again with a suppression flag so the handler does not run
 * twice. The flags _inlineEditInProgress and _suppressInlineCellEditEnding are shared state that
 * the wait loops poll before a new edit or a stock refresh begins.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System.Windows.Media.Animation;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using DataGrid = System.Windows.Controls.DataGrid;
using Point = System.Windows.Point;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Ventana de Stock con paginación nativa WPF
    /// </summary>
    public partial class VerStock : UserControl
    {
        /// <summary>
        /// Grid row selection is cleared on every change, so selection lives only in the
        /// checkboxes. The one-shot flag lets a single selection stand and is reset at once, so the
        /// next change clears again.
        /// </summary>
        private void gridProductos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressGridSelectionClearOnce)
            {
                _suppressGridSelectionClearOnce = false;
                UpdateSelectionUiState();
                return;
            }

            // Setting these can raise SelectionChanged again. That pass finds nothing selected and
            // only refreshes the selection UI state.
            if (gridProductos.SelectedItem != null)
            {
                gridProductos.SelectedItem = null;
            }

            if (gridProductos.SelectedItems.Count > 0)
            {
                gridProductos.SelectedItems.Clear();
            }

            UpdateSelectionUiState();
        }

        private void SeleccionCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Only clicks from a checkbox bound to a Producto are handled. The clicked row's
            // product is selected or deselected to match the box.
            if (sender is CheckBox checkBox && checkBox.DataContext is Producto producto)
            {
                var perfOperationId = BuildPerfOperationId("STKSEL");
                var stopwatch = Stopwatch.StartNew();
                // IsChecked is a nullable bool, so only an explicit true selects. Null, the
                // indeterminate state, is treated as a deselect.
                var shouldSelect = checkBox.IsChecked == true;

                SetProductSelectionState(producto, shouldSelect);

                // The preview is queued at Background priority so the selection state and UI
                // update first. It shows whatever GetLastSelectedProduct returns when the queued
                // call runs, not necessarily the clicked product.
                _ = Dispatcher.BeginInvoke((Action)(() => MostrarImagen(GetLastSelectedProduct())), DispatcherPriority.Background);

                UpdateSelectionUiState();

                // The operation id and the running stopwatch are passed on so the probe can time
                // the click through to rendering.
                ScheduleSelectionRenderProbe(perfOperationId, stopwatch, producto, shouldSelect);
            }
        }

        /// <summary>
        /// Batch repair of image URLs in cloud mode. It runs only when product images are enabled,
        /// AppMode is "Nube" and the cloud service is configured. Products with an image key and an
        /// empty or transient URL are grouped by key, and each key is resolved once. Rows are then
        /// updated in the database, and every product in the group gets the new URL and has its
        /// stale cache entries removed.
        /// </summary>
        private async Task RepairTransientCloudImagesAsync(IEnumerable<Producto> productos, CancellationToken cancellationToken)
        {
            if (!ShouldLoadProductImages())
                return;

            if (!string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase))
                return;

            var cloudImageService = App.ServiceProvider?.GetService<CloudImageService>();
            if (cloudImageService == null || !cloudImageService.IsConfigured)
                return;

            // A missing helper, or a NullDatabaseHelper, is replaced with one built from the
            // service provider. If none is registered, the fallback below uses a
            // NullDatabaseHelper.
            if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
            {
                var db = App.ServiceProvider?.GetService<IDatabaseHelper>();
                if (db != null)
                    _dbHelper = CreateStockDatabaseHelper(db);
            }

            var helperDb = _dbHelper ?? new NullDatabaseHelper();
            var candidatos = new List<Producto>();
            foreach (var producto in productos)
            {
                // Cancellation is checked per product and per group and throws out of the method.
                // A cancellation raised inside the resolve call is swallowed by its catch and only
                // surfaces at the next group's check.
                cancellationToken.ThrowIfCancellationRequested();

                if (producto == null || string.IsNullOrWhiteSpace(producto.ImagenKey))
                    continue;

                // Products without a key are skipped because there is nothing to resolve. A
                // product qualifies when its URL is blank or IsTransientCloudImageUrl flags it.
                if (string.IsNullOrWhiteSpace(producto.ImagenUrl) || IsTransientCloudImageUrl(producto.ImagenUrl))
                {
                    candidatos.Add(producto);
                }
            }

            // Keys are trimmed and compared without case, so "abc ", "ABC" and "Abc" form one
            // group and cost a single resolve call.
            var grupos = candidatos
                .GroupBy(p => p.ImagenKey.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var grupo in grupos)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var key = grupo.Key;
                string? repairedUrl = null;
                try
                {
                    // A failed resolve leaves repairedUrl null, and the group is skipped below
                    // with its current URLs unchanged.
                    repairedUrl = await cloudImageService.ResolveImageUrlAsync(key, cancellationToken: cancellationToken);
                }
                catch (Exception)
                {
                    // Keep the current value if the cloud service cannot resolve it.
                }

                if (string.IsNullOrWhiteSpace(repairedUrl))
                    continue;

                try
                {
                    // The WHERE clause applies the candidate test in SQL as well (null, empty or a
                    // '/tmp/' path), so rows that already hold a lasting URL are not overwritten.
                    await helperDb.ExecuteAsync(
                        "UPDATE Productos SET ImagenUrl=@Url WHERE ImagenKey=@Key AND (ImagenUrl IS NULL OR ImagenUrl='' OR ImagenUrl LIKE '%/tmp/%')",
                        new { Url = repairedUrl, Key = key },
                        cancellationToken: cancellationToken,
                        operationName: nameof(RepairTransientCloudImagesAsync));
                }
                catch (Exception)
                {
                    // Local repair should not block the grid.
                }

                // Every product in the group gets the new URL in memory even if the database write
                // failed. The old and new URLs are dropped from the thumbnail converter,
                // ImageHelper and the local cache, so the grid and the preview fetch fresh images.
                foreach (var producto in grupo)
                {
                    var oldUrl = producto.ImagenUrl;
                    producto.ImagenUrl = repairedUrl;
                    if (!string.IsNullOrWhiteSpace(oldUrl))
                    {
                        ProductThumbnailConverter.InvalidateEntry(oldUrl);
                    }

                    ProductThumbnailConverter.InvalidateEntry(repairedUrl);

                    if (!string.IsNullOrWhiteSpace(oldUrl))
                    {
                        ImageHelper.InvalidateCache(oldUrl);
                    }

                    ImageHelper.InvalidateCache(repairedUrl);

                    _imageCache.Remove(repairedUrl);
                    if (!string.IsNullOrWhiteSpace(oldUrl))
                    {
                        _imageCache.Remove(oldUrl);
                    }
                }
            }
        }

        /// <summary>
        /// Repairs one product after its preview failed to load. It returns true only when the key
        /// resolves to a URL that actually loads an image; any failed precondition, resolve or load
        /// returns false. Unlike the batch repair, it does not check ShouldLoadProductImages, and
        /// its UPDATE has no condition on the stored URL.
        /// </summary>
        private async Task<bool> TryRepairBrokenCloudImageAsync(Producto producto)
        {
            if (producto == null || string.IsNullOrWhiteSpace(producto.ImagenKey))
                return false;

            if (!string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase))
                return false;

            var cloudImageService = App.ServiceProvider?.GetService<CloudImageService>();
            if (cloudImageService == null || !cloudImageService.IsConfigured)
                return false;

            var normalizedKey = producto.ImagenKey.Trim();
            var oldUrl = string.IsNullOrWhiteSpace(producto.ImagenUrl) ? null : producto.ImagenUrl.Trim();
            // The old URL is evicted before resolving. Even when the repair fails, the next load
            // then fetches fresh instead of reusing a cached entry.
            if (!string.IsNullOrWhiteSpace(oldUrl))
            {
                ImageHelper.InvalidateCache(oldUrl);
                ProductThumbnailConverter.InvalidateEntry(oldUrl);
            }

            string repairedUrl;
            try
            {
                repairedUrl = await cloudImageService.ResolveImageUrlAsync(normalizedKey);
            }
            catch (Exception)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(repairedUrl))
                return false;

            BitmapSource? loadedImage;
            try
            {
                // This load only checks that the URL works. The bitmap is discarded, and
                // MostrarImagen loads the URL again after a true result.
                loadedImage = await ImageHelper.LoadImageFromUrlAsync(repairedUrl);
            }
            catch
            {
                return false;
            }

            if (loadedImage == null)
                return false;

            if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
            {
                var db = App.ServiceProvider?.GetService<IDatabaseHelper>();
                if (db != null)
                    _dbHelper = CreateStockDatabaseHelper(db);
            }

            // Memory is updated before the database. A failed write still leaves the current
            // session with the working URL.
            producto.ImagenUrl = repairedUrl;
            ProductThumbnailConverter.InvalidateEntry(repairedUrl);
            _imageCache.Remove(repairedUrl);

            var helperDb = _dbHelper ?? new NullDatabaseHelper();
            try
            {
                // This write takes no cancellation token and matches every row with the key,
                // whatever URL it holds.
                await helperDb.ExecuteAsync(
                    "UPDATE Productos SET ImagenUrl=@Url WHERE ImagenKey=@Key",
                    new { Url = repairedUrl, Key = normalizedKey },
                    operationName: nameof(TryRepairBrokenCloudImageAsync));
            }
            catch (Exception)
            {
                // Memory refresh is enough for the current session even if persistence fails.
            }

            return true;
        }

        /// <summary>
        /// Loads the preview image for a product. The URL is preferred over the local path, and
        /// both use _imageCache, keyed by the URL or the path actually read. Each call takes a new
        /// version number. After every await, imgSeleccion is set only if that number is still the
        /// latest, so if request 5 finishes after request 6 started, request 6's image stays. As an
        /// async void handler, it catches its own exceptions.
        /// </summary>
        private async void MostrarImagen(Producto p)
        {
            // When the preview panel is collapsed, no work is done and the counter is not
            // advanced. An earlier request still in flight can therefore still set the image.
            if (((FrameworkElement)imgSeleccion.Parent).Visibility == Visibility.Collapsed)
                return;

            var operationId = BuildPerfOperationId("STKIMG");
            var stopwatch = Stopwatch.StartNew();
            var requestVersion = Interlocked.Increment(ref _previewRequestVersion);
            var cacheHit = false;
            var repaired = false;
            var sourceKind = "Placeholder";
            Exception? previewException = null;

            try
            {
                // This runs before the emptiness check, so anything it sets on the product is
                // taken into account.
                if (p != null)
                    await EnsureSharedImageForSelectionAsync(p);

                if (p == null || (string.IsNullOrWhiteSpace(p.ImagenUrl) && string.IsNullOrWhiteSpace(p.ImagenPath)))
                {
                    if (requestVersion == _previewRequestVersion)
                        imgSeleccion.Source = _placeholder;
                    return;
                }

                // A product with both a URL and a path uses only the URL. The path branch runs
                // only when the URL is blank.
                if (!string.IsNullOrWhiteSpace(p.ImagenUrl))
                {
                    sourceKind = "Url";
                    string toLoad = p.ImagenUrl;
                    if (_imageCache.TryGetValue(toLoad, out var cached))
                    {
                        cacheHit = true;
                        if (requestVersion == _previewRequestVersion)
                            imgSeleccion.Source = cached;
                        return;
                    }

                    try
                    {
                        var img = await ImageHelper.LoadImageFromUrlAsync(toLoad);
                        if (img != null)
                        {
                            _imageCache[toLoad] = img;
                            if (requestVersion == _previewRequestVersion)
                                imgSeleccion.Source = img;
                        }
                        else
                        {
                            if (requestVersion == _previewRequestVersion)
                                imgSeleccion.Source = _placeholder;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A URL load failure gets one repair attempt. The original exception is
                        // logged only if the repaired URL does not produce an image.
                        repaired = await TryRepairBrokenCloudImageAsync(p);
                        if (repaired && !string.IsNullOrWhiteSpace(p.ImagenUrl))
                        {
                            try
                            {
                                var repairedImage = await ImageHelper.LoadImageFromUrlAsync(p.ImagenUrl);
                                if (repairedImage != null)
                                {
                                    _imageCache[p.ImagenUrl] = repairedImage;
                                    if (requestVersion == _previewRequestVersion)
                                        imgSeleccion.Source = repairedImage;
                                    return;
                                }
                            }
                            catch (Exception)
                            {
                                // Keep the placeholder if the repaired image still cannot be loaded.
                            }
                        }

                        previewException = ex;
                        if (requestVersion == _previewRequestVersion)
                            imgSeleccion.Source = _placeholder;
                    }
                }
                else
                {
                    string localPath = p.ImagenPath!;
                    sourceKind = "Path";

                    // If the stored file is missing, a .webp file with the same name is tried, for
                    // example "foto.png" becomes "foto.webp". The path that was used becomes the
                    // cache key.
                    if (!File.Exists(localPath))
                    {
                        var path = System.IO.Path.ChangeExtension(localPath, ".webp");
                        if (File.Exists(path))
                            localPath = path;
                    }

                    if (_imageCache.TryGetValue(localPath, out var cached))
                    {
                        cacheHit = true;
                        if (requestVersion == _previewRequestVersion)
                            imgSeleccion.Source = cached;
                        return;
                    }

                    try
                    {
                        // Decoding runs on the thread pool to keep the UI thread free. If
                        // LoadBitmapImage returns null, CargarImagenSinDistorsion is used instead,
                        // and its result is cached even when it is the placeholder.
                        var bmp = await Task.Run(() => ImageHelper.LoadBitmapImage(localPath));
                        if (bmp != null)
                        {
                            _imageCache[localPath] = bmp;
                            if (requestVersion == _previewRequestVersion)
                                imgSeleccion.Source = bmp;
                        }
                        else
                        {
                            var preview = await Task.Run(() => CargarImagenSinDistorsion(localPath));
                            _imageCache[localPath] = preview;
                            if (requestVersion == _previewRequestVersion)
                                imgSeleccion.Source = preview;
                        }
                    }
                    catch (Exception ex)
                    {
                        previewException = ex;
                        if (requestVersion == _previewRequestVersion)
                            imgSeleccion.Source = _placeholder;
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers failures outside the inner handlers, such as in
                // EnsureSharedImageForSelectionAsync. It keeps any exception already recorded.
                if (previewException == null)
                    previewException = ex;

                if (requestVersion == _previewRequestVersion)
                    imgSeleccion.Source = _placeholder;
            }
            finally
            {
                // Only the newest request writes a log entry. Any recorded error is logged.
                // Otherwise a non-placeholder load, cache hits included, gets a warning when it
                // took at least SlowPreviewWarningMs.
                var latestRequest = requestVersion == _previewRequestVersion;
                if (latestRequest && previewException != null)
                {
                    AppLog.Error(
                        "Stock",
                        "PreviewImagen",
                        "Error al cargar la vista previa de imagen.",
                        ex: previewException,
                        resultado: "FALLA",
                        operacionId: operationId,
                        duracionMs: stopwatch.ElapsedMilliseconds,
                        extra: BuildPreviewLogExtra(p, sourceKind, cacheHit, repaired, !latestRequest));
                }
                else if (latestRequest && stopwatch.ElapsedMilliseconds >= SlowPreviewWarningMs && !string.Equals(sourceKind, "Placeholder", StringComparison.Ordinal))
                {
                    AppLog.Advertencia(
                        "Stock",
                        "PreviewImagenLenta",
                        "La vista previa de imagen tardó más de lo esperado.",
                        resultado: "LENTO",
                        operacionId: operationId,
                        duracionMs: stopwatch.ElapsedMilliseconds,
                        extra: BuildPreviewLogExtra(p, sourceKind, cacheHit, repaired, !latestRequest));
                }
            }
        }

        // Método auxiliar para cargar la imagen evitando distorsión con decodificación optimizada
        private static ImageSource CargarImagenSinDistorsion(string path, int maxDimension = 400)
        {
            // The header is read first with DelayCreation to learn the pixel size, then the image
            // is decoded with the longer side limited to maxDimension. For example, 1200x800 with
            // the default 400 sets DecodePixelWidth to 400, and WPF keeps the ratio (about
            // 400x267); a 300x200 image decodes at full size. OnLoad is needed because the stream
            // is disposed when the using ends. Freeze lets the bitmap cross from the Task.Run
            // thread to the UI.
            try
            {
                using var fs = File.OpenRead(path);
                var tempFrame = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                // Reading the header can move the stream position, so it is rewound before the
                // full decode.
                fs.Seek(0, SeekOrigin.Begin);

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = fs;

                if (tempFrame.PixelWidth > maxDimension || tempFrame.PixelHeight > maxDimension)
                {
                    if (tempFrame.PixelWidth >= tempFrame.PixelHeight)
                        bmp.DecodePixelWidth = maxDimension;
                    else
                        bmp.DecodePixelHeight = maxDimension;
                }

                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch (Exception)
            {
                // If the stream decode fails, the path is loaded as a URI. If that also fails, the
                // frozen placeholder is returned.
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
                catch (Exception)
                {
                    var bmp = new BitmapImage(new Uri(PlaceholderUri));
                    bmp.Freeze();
                    return bmp;
                }
            }
        }

        #region Edicion Inline de Celdas

        /// <summary>
        /// Starts editing on a single click. If another cell is editing, or an inline save is
        /// running, the click is consumed, the pending edit is committed, and the code waits for
        /// the save. The target is then reopened by item and column, because the clicked container
        /// may no longer be valid. Otherwise editing starts at once with the mouse event.
        /// </summary>
        private async void StockEditableCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGridCell cell ||
                cell.IsEditing ||
                cell.IsReadOnly)
            {
                return;
            }

            // Item and column are captured before any await, because the cell's DataContext can
            // change while waiting.
            var targetItem = cell.DataContext;
            var targetColumn = cell.Column;

            if (targetItem == null)
            {
                return;
            }

            if (!cell.IsFocused)
            {
                cell.Focus();
            }

            var grid = cell.FindAncestor<DataGrid>();
            if (grid == null)
            {
                return;
            }

            try
            {
                var editingCell = grid.FindDescendant<DataGridCell>(c => c.IsEditing);
                var shouldCommitCurrentEdit = editingCell != null && editingCell != cell;
                // _suppressInlineCellEditEnding is set only around a CommitEdit call from the save
                // handler. Either flag means a save is still finishing.
                var shouldWaitForInlineEdit = _inlineEditInProgress || _suppressInlineCellEditEnding;

                if (shouldCommitCurrentEdit || shouldWaitForInlineEdit)
                {
                    e.Handled = true;

                    if (shouldCommitCurrentEdit)
                    {
                        // The cell is committed before the row, matching the grid's two-level edit
                        // transaction. The row is left open while an inline save is running.
                        grid.CommitEdit(DataGridEditingUnit.Cell, true);
                        if (!_inlineEditInProgress)
                            grid.CommitEdit(DataGridEditingUnit.Row, true);
                    }

                    await WaitForInlineEditToFinishAsync();
                    await BeginInlineEditAfterCommitAsync(grid, targetItem, targetColumn);
                    return;
                }

                BeginInlineEdit(grid, cell, e);
                e.Handled = true;
            }
            catch (Exception)
            {
                // Any failure cancels the current edit so the grid is not left half in edit mode.
                grid.CancelEdit();
            }
        }

        private async Task BeginInlineEditAfterCommitAsync(DataGrid grid, object item, DataGridColumn column)
        {
            // Runs at Background priority, after pending layout work. Read-only and blocking rules
            // are checked again because state may have changed during the wait.
            await grid.Dispatcher.InvokeAsync(() =>
            {
                if (!grid.IsLoaded || column.IsReadOnly)
                {
                    return;
                }

                if (item is Producto producto && IsInlineEditBlocked(producto, column))
                {
                    return;
                }

                try
                {
                    // Scrolling and forcing layout realize the row container so the cell can be
                    // found. If it still cannot be found, setting CurrentCell and calling
                    // BeginEdit is the fallback. Failures here are ignored, and the click simply
                    // opens no editor.
                    grid.ScrollIntoView(item, column);
                    grid.UpdateLayout();

                    var targetCell = ResolveDataGridCell(grid, item, column);
                    if (targetCell != null)
                    {
                        BeginInlineEdit(grid, targetCell, null);
                        return;
                    }

                    grid.CurrentCell = new DataGridCellInfo(item, column);
                    grid.Focus();
                    grid.BeginEdit();
                }
                catch (Exception)
                {
                }
            }, DispatcherPriority.Background);
        }

        private static DataGridCell? ResolveDataGridCell(DataGrid grid, object item, DataGridColumn column)
        {
            // Returns null when the row is not realized, for example when virtualization has not
            // created it.
            var row = grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
            if (row == null)
                return null;

            return row.FindDescendant<DataGridCell>(c => c.Column == column);
        }

        private async Task WaitForInlineEditToFinishAsync()
        {
            // Polls every 25 ms while either flag is set and gives up after 8000 ms of counted
            // delay (320 polls). It returns either way, so callers must check the flags again.
            for (var elapsed = 0; (_inlineEditInProgress || _suppressInlineCellEditEnding) && elapsed < 8000; elapsed += 25)
            {
                await Task.Delay(25);
            }
        }

        private async Task<bool> TryPrepareGridProductosForRefreshAsync()
        {
            // From another thread, Dispatcher.InvokeAsync yields the core method's own task, so it
            // is awaited twice to get the bool.
            if (!Dispatcher.CheckAccess())
            {
                return await await Dispatcher.InvokeAsync(
                    TryPrepareGridProductosForRefreshCoreAsync,
                    DispatcherPriority.Background);
            }

            return await TryPrepareGridProductosForRefreshCoreAsync();
        }

        private async Task<bool> TryPrepareGridProductosForRefreshCoreAsync()
        {
            // Committing can start an inline save through CellEditEnding, so the wait runs both
            // before and after the commit. The result is true only when no edit transaction
            // remains.
            await WaitForInlineEditToFinishAsync();

            PrepareGridProductosForRefresh();

            await WaitForInlineEditToFinishAsync();

            return !IsGridProductosEditTransactionActive();
        }

        /// <summary>
        /// Commits the cell, then the row, ignoring InvalidOperationException from either. It then
        /// forces the collection view out of any add or edit state. When ItemsSource is null,
        /// _pagedProducts is used to find the view.
        /// </summary>
        private void PrepareGridProductosForRefresh()
        {
            if (gridProductos == null)
                return;

            try
            {
                gridProductos.CommitEdit(DataGridEditingUnit.Cell, true);
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                gridProductos.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch (InvalidOperationException)
            {
            }

            var itemsSource = gridProductos.ItemsSource ?? _pagedProducts;
            if (CollectionViewSource.GetDefaultView(itemsSource) is IEditableCollectionView editableView)
            {
                EnsureEditableViewClean(editableView);
            }
        }

        private bool IsGridProductosEditTransactionActive()
        {
            // The checks run from cheapest to costliest: the flags, the grid's Items view, the
            // source's default view, and finally a visual-tree scan for any cell still editing.
            if (_inlineEditInProgress || _suppressInlineCellEditEnding)
                return true;

            if (gridProductos == null)
                return false;

            if (gridProductos.Items is IEditableCollectionView gridEditableView &&
                (gridEditableView.IsAddingNew || gridEditableView.IsEditingItem))
            {
                return true;
            }

            if (CollectionViewSource.GetDefaultView(gridProductos.ItemsSource) is IEditableCollectionView sourceEditableView &&
                (sourceEditableView.IsAddingNew || sourceEditableView.IsEditingItem))
            {
                return true;
            }

            return gridProductos.FindDescendant<DataGridCell>(cell => cell.IsEditing) != null;
        }

        /// <summary>
        /// Queues a grid reload after an edit: it waits for the inline save, then 100 ms more. The
        /// reload is dropped, not retried, if the control is unloaded, a load is running or an edit
        /// is active.
        /// </summary>
        private void ScheduleStockRefreshAfterEdit(bool prioritizeGridResponse)
        {
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await WaitForInlineEditToFinishAsync();
                await Task.Delay(100);

                if (!_isControlLoaded || _isLoading || IsGridProductosEditTransactionActive())
                    return;

                await CargarProductosAsync(false, prioritizeGridResponse);
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Each pending add or edit is committed first and cancelled only if the commit throws.
        /// Exceptions from either step are swallowed, so this method does not throw
        /// InvalidOperationException.
        /// </summary>
        private static void EnsureEditableViewClean(IEditableCollectionView editableView)
        {
            if (editableView.IsAddingNew)
            {
                try
                {
                    editableView.CommitNew();
                }
                catch (InvalidOperationException)
                {
                    try
                    {
                        editableView.CancelNew();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            if (editableView.IsEditingItem)
            {
                try
                {
                    editableView.CommitEdit();
                }
                catch (InvalidOperationException)
                {
                    if (editableView.CanCancelEdit)
                    {
                        try
                        {
                            editableView.CancelEdit();
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// BeginEdit(e) passes the triggering event so the grid can forward it to the editor.
        /// Deferred calls pass null and begin a plain edit. A NullReferenceException while starting
        /// the edit cancels it.
        /// </summary>
        private static void BeginInlineEdit(DataGrid grid, DataGridCell cell, RoutedEventArgs? e)
        {
            if (cell.DataContext == null || cell.IsEditing || cell.IsReadOnly)
            {
                return;
            }

            if (!cell.IsFocused)
            {
                cell.Focus();
            }

            grid.CurrentCell = new DataGridCellInfo(cell.DataContext, cell.Column);

            try
            {
                if (e == null)
                {
                    grid.BeginEdit();
                }
                else
                {
                    grid.BeginEdit(e);
                }
            }
            catch (NullReferenceException)
            {
                grid.CancelEdit();
            }
        }

        private void gridProductos_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Blocked product fields are cancelled here, before any editor is created.
            if (e.Row.Item is Producto producto && IsInlineEditBlocked(producto, e.Column))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Saves an inline edit. Re-entry is skipped while a save is running or while the handler's
        /// own commit is in progress. Only commits on stored products (Id above 0) in columns
        /// mapped to a field are handled. Setting e.Cancel keeps the cell in edit mode during the
        /// async save, and the in-progress flag holds off clicks and refreshes.
        /// </summary>
        private async void gridProductos_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (_suppressInlineCellEditEnding || _inlineEditInProgress)
            {
                return;
            }

            if (e.EditAction != DataGridEditAction.Commit
                || e.Row.Item is not Producto producto
                || producto.Id <= 0)
            {
                return;
            }

            var fieldName = GetInlineEditableFieldName(e.Column);
            if (fieldName == null)
            {
                return;
            }

            if (sender is not DataGrid grid)
            {
                return;
            }

            var editor = ExtractInlineEditor(e.EditingElement);
            var textoEditado = editor?.Text ?? string.Empty;

            e.Cancel = true;
            _inlineEditInProgress = true;

            try
            {
                var db = _dbHelper ?? CreateStockDatabaseHelper(App.ServiceProvider?.GetService<IDatabaseHelper>() ?? new NullDatabaseHelper());
                var preparation = await PrepareInlineEditAsync(producto, e.Column, textoEditado, db, CancellationToken.None);

                // Invalid input cancels the edit, which puts the old value back, and shows the
                // message if there is one.
                if (!preparation.IsValid)
                {
                    grid.CancelEdit();
                    if (!string.IsNullOrWhiteSpace(preparation.ErrorMessage))
                    {
                        Msg(preparation.ErrorMessage);
                    }
                    return;
                }

                // With no real change, the cell is committed under the suppression flag, so the
                // CellEditEnding raised again returns early.
                if (!preparation.HasChanges || preparation.ProductoActualizado == null)
                {
                    _suppressInlineCellEditEnding = true;
                    try
                    {
                        grid.CommitEdit(DataGridEditingUnit.Cell, true);
                        return;
                    }
                    finally
                    {
                        _suppressInlineCellEditEnding = false;
                    }
                }

                var updated = preparation.ProductoActualizado;
                // A quantity edit saves the difference together with the stock change. For
                // example, 10 to 7.5 gives a delta of -2.5, adjusted by PesoHelper.AjustarAPeso.
                // Other columns are saved as a plain update.
                if (e.Column == colCantidad)
                {
                    var deltaCantidad = PesoHelper.AjustarAPeso(updated.Cantidad - producto.Cantidad);
                    await db.SaveProductoConStockAsync(updated, deltaCantidad, isUpdate: true);
                }
                else
                {
                    await db.SaveProductoAsync(updated, isUpdate: true);
                }

                // The view model and caches are updated only after the database save succeeds. If
                // the save throws, none of this runs.
                ApplyInlineEditToViewModel(producto, updated, e.Column);
                UpdateQuickSearchCacheProduct(updated);
                SyncInlineEditedSelectionSnapshot(producto);

                if (e.Column == colCantidad)
                {
                    await RefreshParentQuantityAfterVariantEditAsync(updated, db, CancellationToken.None);
                }

                // Invalidar contexto IA para que la próxima consulta use datos frescos
                _geminiService?.InvalidateProductCache();

                if (preparation.RefreshMetadata)
                {
                    // Reloading metadata is started without awaiting, so the cell commit below
                    // does not wait for it.
                    _ = LoadStockMetadataAsync();
                }
                _productEventService?.NotifyProductUpdated(updated.Id);

                // dejar que WPF confirme la celda sin reentrar al handler.
                _suppressInlineCellEditEnding = true;
                try
                {
                    grid.CommitEdit(DataGridEditingUnit.Cell, true);
                    return;
                }
                finally
                {
                    _suppressInlineCellEditEnding = false;
                }
            }
            catch (Exception ex)
            {
                // On failure the edit is cancelled, the field and the typed value are logged, and
                // the user sees the error.
                grid.CancelEdit();
                AppLog.Error("Stock", "EditarProductoInline", "No se pudo guardar una edición inline de producto.", ex, "FALLA", entidad: "Producto", entidadId: producto.Id.ToString(CultureInfo.InvariantCulture), extra: new Dictionary<string, string> { ["Campo"] = fieldName, ["Valor"] = textoEditado });
                Msg($"No se pudo guardar el cambio en '{fieldName}': {ex.Message}");
            }
            finally
            {
                // Cleared on every path, which releases callers waiting in
                // WaitForInlineEditToFinishAsync.
                _inlineEditInProgress = false;
            }
        }

        private void gridProductos_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            var editor = ExtractInlineEditor(e.EditingElement);
            if (editor == null)
            {
                return;
            }

            // Focus is deferred at Input priority until the editor is in the visual tree.
            // SelectAll makes typing replace the old value.
            _ = Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    editor.Focus();
                    Keyboard.Focus(editor);
                    editor.SelectAll();
                }
                catch (Exception)
                {
                }
            }), DispatcherPriority.Input);
        }

        #endregion
    }
}
