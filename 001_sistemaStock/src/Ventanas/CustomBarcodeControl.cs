/*
 * Loads and pages the product rows shown in the label grid, and keeps marked products alive when
 * they leave the visible page. Loading starts from the Loaded handler, from paging, or from filter
 * changes, and goes through ReloadProductItemsSafeAsync, which absorbs failures, and then
 * ReloadProductItemsAsync, which runs one reload at a time using the _isReloadingProducts and
 * _pendingProductsReload flags. Each pass in ReloadProductItemsCoreAsync refreshes filter options
 * when they are dirty, applies a pending label request and select-all, reads one page, swaps it
 * into Items through ApplyPage, and logs timings. The page comes from the database, or is sliced
 * in memory in the checked-only and price-changed modes. Active price lists are loaded separately
 * and decide which price columns are shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class CustomBarcodeControl
    {
        /// <summary>
        /// Picks the one row an action works on: the first marked item in LabelItems, else the
        /// grid's selected row, else the first BarcodeItemVM the current view yields. Returns null
        /// when there is none of these, or when the view is unset or empty.
        /// </summary>
        private BarcodeItemVM? GetItemForSingleAction()
        {
            var selected = LabelItems.FirstOrDefault(i => i.IsSelected);
            if (selected != null)
                return selected;

            if (dgCodes.SelectedItem is BarcodeItemVM fromGrid)
                return fromGrid;

            if (_view != null)
            {
                foreach (var obj in _view)
                    if (obj is BarcodeItemVM vm)
                        return vm;
            }

            return null;
        }

        /// <summary>
        /// This is read once at the start of each reload pass, so showing the image column or
        /// leaving the constrained mode only takes effect on the next reload.
        /// </summary>
        private bool ShouldLoadProductImages()
        {
            return colImagen.Visibility == Visibility.Visible
                && !UiRenderSafetyHelper.IsResourceConstrainedModeEnabled;
        }

        /// <summary>
        /// Runs on every Loaded event but reads only while _dataLoaded is false. A successful
        /// reload sets it and a failed one clears it, so a later Loaded retries after a failure.
        /// </summary>
        private async void CustomBarcodeControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_dataLoaded)
                return;

            // With an invalid database helper nothing is read, _dataLoaded stays false and only
            // the message is shown.
            if (!_dbHelper.IsValid)
            {
                if (TxtPageInfo != null)
                    TxtPageInfo.Text = "Base de datos no disponible.";
                return;
            }

            await ReloadProductItemsSafeAsync("Apertura");
        }

        /// <summary>
        /// Recarga la tabla. Es de a una: si llega otro pedido de recarga mientras se carga,
        /// se anota y corre de nuevo con los filtros ya actualizados.
        /// </summary>
        private async Task ReloadProductItemsAsync(string reason)
        {
            // A call that arrives during a reload only raises the pending flag and returns at
            // once, so its caller does not wait for the data it asked for.
            if (_isReloadingProducts)
            {
                _pendingProductsReload = true;
                return;
            }

            _isReloadingProducts = true;
            try
            {
                // The flag is cleared before each pass, so any number of requests arriving during
                // a pass cause exactly one more pass. That pass reuses the first caller's reason
                // text.
                do
                {
                    _pendingProductsReload = false;
                    await ReloadProductItemsCoreAsync(reason);
                }
                while (_pendingProductsReload);
            }
            finally
            {
                // Reset in finally, so an exception from the core reload does not turn every later
                // request into a pending flag that never runs.
                _isReloadingProducts = false;
            }
        }

        private async Task ReloadActivePriceListsAsync()
        {
            // Callers that arrive while a read is in flight await the same task instead of
            // starting a second read, and they see its exception too.
            if (_priceListsLoadTask != null)
            {
                await _priceListsLoadTask;
                return;
            }

            _priceListsLoadTask = ReloadActivePriceListsCoreAsync();
            PriceListsStatus = "Cargando listas…";
            try
            {
                await _priceListsLoadTask;
                PriceListsStatus = string.Empty;
            }
            catch
            {
                PriceListsStatus = "Listas no disponibles";
                // The failure text stays in the status, and the exception is rethrown to the
                // caller.
                throw;
            }
            finally
            {
                // Cleared after success or failure, so the next call starts a fresh read.
                _priceListsLoadTask = null;
            }
        }

        private async Task ReloadActivePriceListsCoreAsync()
        {
            var all = PrecioListaHelper.NormalizeListas(await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetListasPreciosAsync(ct),
                "CustomBarcode.ListasPrecios",
                CancellationToken.None,
                2500)).ToList();
            // The sort key is Orden, or Id when Orden is zero. For example, list Id 3 with Orden 0
            // and list Id 2 with Orden 5 get keys 3 and 5, so list 3 comes first. Equal keys are
            // ordered by Id.
            var activas = all.Where(l => l.Activa).OrderBy(l => l.Orden == 0 ? l.Id : l.Orden).ThenBy(l => l.Id).ToList();
            if (activas.Count == 0)
                activas = all.Where(l => l.Id == 1).ToList();
            // The bound collection is updated slot by slot and then trimmed from the end, rather
            // than being cleared and refilled.
            for (int i = 0; i < activas.Count; i++)
            {
                if (i >= ListasPreciosActivas.Count)
                    ListasPreciosActivas.Add(activas[i]);
                else
                    ListasPreciosActivas[i] = activas[i];
            }
            while (ListasPreciosActivas.Count > activas.Count)
                ListasPreciosActivas.RemoveAt(ListasPreciosActivas.Count - 1);
            // Columns are configured only after the collection matches the active lists. Each item
            // then has its chosen list checked against the active ids and its price bindings
            // notified.
            ConfigurePriceListColumns();
            foreach (var item in LabelItems)
            {
                item.EnsureSelectedListaPrecioId(ListasPreciosActivas.Select(l => l.Id));
                item.NotifyPriceListSelection();
            }
        }

        private void ConfigurePriceListColumns()
        {
            // Columns are keyed by list Id, not by position among the active lists, so a list with
            // Id 6 or higher gets no price column.
            var bySlot = new Dictionary<int, System.Windows.Controls.DataGridTextColumn>
            {
                [1] = colPrecioLista1,
                [2] = colPrecioLista2,
                [3] = colPrecioLista3,
                [4] = colPrecioLista4,
                [5] = colPrecioLista5
            };

            // All five columns start hidden with default headers, so a list that became inactive
            // loses its column.
            foreach (var column in bySlot)
            {
                column.Value.Header = $"Lista {column.Key}";
                column.Value.Visibility = Visibility.Collapsed;
            }

            foreach (var lista in ListasPreciosActivas)
            {
                if (!bySlot.TryGetValue(lista.Id, out var column))
                    continue;
                column.Header = string.IsNullOrWhiteSpace(lista.Nombre)
                    ? $"Lista {lista.Id}"
                    : lista.Nombre.Trim();
                column.Visibility = Visibility.Visible;
            }

            // The per-row print list chooser is shown only when more than one list is active.
            colListaPrecioImpresion.Visibility = ListasPreciosActivas.Count > 1
                ? Visibility.Visible
                : Visibility.Collapsed;
            SyncGlobalPriceList();
        }

        private async Task ReloadProductItemsCoreAsync(string reason)
        {
            var reloadSw = Stopwatch.StartNew();
            // The counter grows on every pass. CanApplyLabelSelection compares a request's
            // RequiredLoad with it to decide whether the request can be applied in this pass.
            int loadNumber = ++_productLoadsStarted;
            bool loadImages = ShouldLoadProductImages();
            bool variants = VariantModeHelper.AreVariantsEnabled();
            // The active ids are taken once here, so every row built in this pass uses the same
            // lists even if the price lists reload meanwhile.
            var activeListIds = ListasPreciosActivas.Select(l => l.Id).ToList();

            if (_filterOptionsDirty)
                await ReloadFilterOptionsAsync(variants);

            // Off-page marks are refreshed with false before the page read, and again with true
            // after ApplyPage when _offPageStale is set.
            await RefreshOffPageSelectionAsync(activeListIds, false);

            int? showProductId = null;
            // When the request yields a product id, the page is moved to the one containing that
            // product, so the product can be scrolled into view at the end of the pass.
            if (_pendingLabelSelection is { } selection
                && CanApplyLabelSelection(selection.RequiredLoad, loadNumber))
            {
                showProductId = await ApplyLabelRequestAsync(selection, loadImages, activeListIds, variants);
                if (showProductId.HasValue)
                    _pageNumber = await LocatePageAsync(showProductId.Value, variants);
            }

            if (_pendingSelectAll)
            {
                // The flag is cleared before awaiting, so a failing select-all is not repeated on
                // the next pass.
                _pendingSelectAll = false;
                await SelectAllMatchingAsync(variants, activeListIds);
            }

            // prepareMs covers filters, the label request and select-all, and readMs covers the
            // page read. The UI times are differences of one stopwatch: readings of 30, 42, 55 and
            // 70 ms give rows 30, filters 12, view 13 and preview 15.
            long prepareMs = reloadSw.ElapsedMilliseconds;
            // The requested page is captured so ApplyPage can tell whether the user moved to
            // another page during the read.
            int requestedPage = _pageNumber;
            LabelPage page = await ReadPageAsync(loadImages, activeListIds, variants, requestedPage);
            long readMs = reloadSw.ElapsedMilliseconds - prepareMs;
            var uiSw = Stopwatch.StartNew();
            ApplyPage(page, requestedPage);
            long rowsMs = uiSw.ElapsedMilliseconds;

            if (_offPageStale)
            {
                _offPageStale = false;
                await RefreshOffPageSelectionAsync(activeListIds, true);
                rowsMs = uiSw.ElapsedMilliseconds;
            }

            // Set only after the page is applied, so an exception in any earlier step leaves the
            // control unloaded for the next Loaded event.
            _dataLoaded = true;
            RefreshFilterOptions();
            long filtersMs = uiSw.ElapsedMilliseconds - rowsMs;
            SafeRefreshCodes("actualizar la lista de códigos", false);
            long viewMs = uiSw.ElapsedMilliseconds - rowsMs - filtersMs;
            UpdatePreview();
            long previewMs = uiSw.ElapsedMilliseconds - rowsMs - filtersMs - viewMs;

            if (showProductId.HasValue)
                ScrollToProduct(showProductId.Value);

            AppLog.Info("Etiquetas", "PaginaCargada", "Se cargó una página de productos para etiquetas.", "OK", extra: new Dictionary<string, string>
            {
                ["Motivo"] = reason,
                ["Pagina"] = _pageNumber.ToString(CultureInfo.InvariantCulture),
                ["Paginas"] = _pageCount.ToString(CultureInfo.InvariantCulture),
                ["Coinciden"] = _matchingProducts.ToString(CultureInfo.InvariantCulture),
                ["MarcadosFueraDePagina"] = _offPageSelected.Count.ToString(CultureInfo.InvariantCulture),
                ["PrepararMs"] = prepareMs.ToString(CultureInfo.InvariantCulture),
                ["LecturaMs"] = readMs.ToString(CultureInfo.InvariantCulture),
                ["FilasMs"] = rowsMs.ToString(CultureInfo.InvariantCulture),
                ["FiltrosMs"] = filtersMs.ToString(CultureInfo.InvariantCulture),
                ["VistaMs"] = viewMs.ToString(CultureInfo.InvariantCulture),
                ["VistaPreviaMs"] = previewMs.ToString(CultureInfo.InvariantCulture),
                ["TotalMs"] = reloadSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
            });
        }

        /// <summary>Una página lista para reemplazar de una sola vez lo que muestra la tabla.</summary>
        private sealed record LabelPage(IReadOnlyList<BarcodeItemVM> Rows, int Matching, int PageNumber);

        /// <summary>
        /// Todo lo que toca la base para leer una página corre acá.
        /// </summary>
        private async Task<LabelPage> ReadPageAsync(bool loadImages, IReadOnlyCollection<int> activeListIds, bool variants, int requestedPage)
        {
            var query = CurrentPageQuery(variants);

            // The checked-only mode reads nothing from the database. It filters already-marked,
            // non-custom items that pass FilterItems in memory, orders them by highest product id
            // first, and slices them.
            if (_onlyChecked)
            {
                var checkedRows = LabelItems
                    .Where(i => !i.IsCustom && i.IsSelected && FilterItems(i))
                    .OrderByDescending(i => i.ProductId)
                    .ToList();
                return SlicePage(checkedRows, requestedPage);
            }

            if (_priceChangedOnly)
            {
                // The price-changed mode reads products through the export query and pages the
                // result in memory, not in SQL.
                var products = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetStockExportItemsAsync(query, ct),
                    "CustomBarcode.PrecioCambiado",
                    CancellationToken.None,
                    2500);
                // When two items share a CacheIdentity, the first one is kept. An existing item is
                // reused only when its CacheIdentity equals the PRODUCT: key built by
                // ProductIdentity; otherwise a new item is built without images.
                var known = LabelItems.Where(i => !i.IsCustom)
                    .GroupBy(i => i.CacheIdentity)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                // PrintHistory is read on the calling thread, and only the local copy is used
                // inside the background task.
                var history = PrintHistory;
                var page = await Task.Run(() => products
                    .Select(p => known.TryGetValue(ProductIdentity(p.Id), out var existing)
                        ? existing : CreateProductItem(p, false, activeListIds))
                    .Where(history.NeedsReprint)
                    .ToList());
                return SlicePage(page, requestedPage);
            }

            var result = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetStockPageAsync(new StockPageQuery
                {
                    SearchTerm = query.SearchTerm,
                    Categoria = query.Categoria,
                    Marca = query.Marca,
                    MostrarDesglose = true,
                    ExcluirPadresConVariantes = query.ExcluirPadresConVariantes,
                    PageSize = LabelPageSize,
                    PageNumber = requestedPage
                }, ct),
                "CustomBarcode.Pagina",
                CancellationToken.None,
                2500);
            // The default path lets the database page the rows. The page number comes from the
            // result and is raised to at least 1.
            var rows = result.Items.Select(p => CreateProductItem(p, loadImages, activeListIds)).ToList();
            return new LabelPage(rows, result.TotalItems, Math.Max(1, result.CurrentPage));
        }

        private static LabelPage SlicePage(IReadOnlyList<BarcodeItemVM> all, int requestedPage)
        {
            // This is ceiling division with at least one page. With 45 rows and a page size of 20,
            // there are (45 + 19) / 20 = 3 pages, so a request for page 5 clamps to 3 and takes
            // rows 40 to 44.
            int pages = Math.Max(1, (all.Count + LabelPageSize - 1) / LabelPageSize);
            int page = Math.Clamp(requestedPage, 1, pages);
            return new LabelPage(all.Skip((page - 1) * LabelPageSize).Take(LabelPageSize).ToList(), all.Count, page);
        }

        private static string ProductIdentity(int productId)
            => "PRODUCT:" + productId.ToString(CultureInfo.InvariantCulture);

        private StockPageQuery CurrentPageQuery(bool variants)
            => new StockPageQuery
            {
                SearchTerm = TxtSearch.Text.Trim(),
                Categoria = _categoryFilter,
                Marca = _brandFilter,
                MostrarDesglose = true,
                ExcluirPadresConVariantes = variants,
                PageSize = LabelPageSize
            };

        /// <summary>
        /// Reemplaza las filas de la página actual.
        /// </summary>
        private void ApplyPage(LabelPage page, int requestedPage)
        {
            // La lectura puede haberse hecho después de que el usuario pidiera otra página.
            // En ese caso se respeta la página que pidió.
            if (_pageNumber == requestedPage)
                _pageNumber = page.PageNumber;
            _matchingProducts = page.Matching;
            // Uses the same ceiling division as SlicePage, so zero matches still give one page.
            _pageCount = Math.Max(1, ((_matchingProducts) + LabelPageSize - 1) / LabelPageSize);

            // Visible rows are matched by identity, and reused rows are matched by reference.
            var visible = new HashSet<string>(page.Rows.Select(r => r.CacheIdentity), StringComparer.Ordinal);
            var rows = new HashSet<BarcodeItemVM>(page.Rows);
            // Preview refresh is suppressed while rows are swapped; the core reload calls
            // UpdatePreview once afterwards.
            _suppressPreviewRefresh = true;
            try
            {
                // Only non-custom rows are replaced. A marked row missing from the new page goes
                // to the off-page set, while any other row not reused by reference is detached.
                foreach (var stale in Items.Where(i => !i.IsCustom).ToList())
                {
                    Items.Remove(stale);
                    if (stale.IsSelected && !visible.Contains(stale.CacheIdentity))
                    {
                        // Marcado pero fuera de la página nueva: la marca hay que mantenerla
                        // para que "Imprimir" no se olvide del producto.
                        KeepOffPage(stale);
                    }
                    else if (!rows.Contains(stale))
                    {
                        DetachItem(stale);
                    }
                }

                foreach (var row in page.Rows)
                {
                    // A product kept off-page that appears again leaves the off-page set. The kept
                    // object is detached when the new row is a different instance.
                    if (_offPageSelected.TryGetValue(row.CacheIdentity, out var carried))
                    {
                        _offPageSelected.Remove(row.CacheIdentity);
                        if (!ReferenceEquals(carried, row))
                            DetachItem(carried);
                    }

                    AttachItem(row);
                    Items.Add(row);
                }
            }
            finally
            {
                _suppressPreviewRefresh = false;
            }

            UpdatePagerUi();
        }

        private void UpdatePagerUi()
        {
            if (TxtPageInfo == null)
                return;
            TxtPageInfo.Text = PageInfoText(_pageNumber, _pageCount, _matchingProducts);
            BtnPagePrev.IsEnabled = _pageNumber > 1;
            BtnPageNext.IsEnabled = _pageNumber < _pageCount;
        }

        /// <summary>Texto de la caja de página.</summary>
        internal static string PageInfoText(int page, int pages, int products)
        {
            // Numbers use es-AR grouping. For example, page 2 of 12 with 1234 products gives
            // "Página 2 de 12 · 1.234 productos". With a single page, only the product count is
            // shown.
            var culture = CultureInfo.GetCultureInfo("es-AR");
            string productos = products == 1
                ? "1 producto"
                : products.ToString("N0", culture) + " productos";

            return pages > 1
                ? $"Página {page.ToString("N0", culture)} de {pages.ToString("N0", culture)} · {productos}"
                : productos;
        }

        private void BtnPagePrev_Click(object sender, RoutedEventArgs e) => GoToPage(_pageNumber - 1);
        private void BtnPageNext_Click(object sender, RoutedEventArgs e) => GoToPage(_pageNumber + 1);

        private void GoToPage(int page)
        {
            if (!TryFinalizeGridEdit("cambiar de página"))
                return;
            // The page is clamped to the last known page count. A grid edit that cannot be
            // finalized cancels the move. The reload is not awaited, and its failures are handled
            // by the safe wrapper.
            _pageNumber = Math.Clamp(page, 1, _pageCount);
            _ = ReloadProductItemsSafeAsync("pagina");
        }

        /// <summary>
        /// Los filtros viven en el SQL: al cambiar uno hay que volver a la primera página,
        /// porque la página donde estabas puede no existir en el nuevo resultado.
        /// </summary>
        private void ReloadFromFirstPage(string reason)
        {
            if (!TryFinalizeGridEdit(reason))
                return;

            _pageNumber = 1;
            // Before the control is loaded, only the page number resets, and the Loaded handler
            // performs the first read.
            if (IsLoaded)
                _ = ReloadProductItemsSafeAsync(reason);
        }

        /// <summary>
        /// La recarga puede fallar. Ninguna falla se propaga: se registra una advertencia
        /// y se avisa en la caja de página.
        /// </summary>
        private async Task ReloadProductItemsSafeAsync(string reason)
        {
            try
            {
                await ReloadProductItemsAsync(reason);
            }
            catch (Exception ex)
            {
                // Clearing _dataLoaded lets the next Loaded event retry. Only the exception type
                // name is logged.
                _dataLoaded = false;
                AppLog.Advertencia("Etiquetas", "PaginaCargada", "No se pudo cargar la lista de productos: " + ex.GetType().Name, "FALLA");
                if (TxtPageInfo != null)
                    TxtPageInfo.Text = "No se pudieron cargar los productos.";
            }
        }

        private async Task<int> LocatePageAsync(int productId, bool variants)
        {
            // Both in-memory modes always start at page 1, because their order is built here and
            // not by the database.
            if (_onlyChecked || _priceChangedOnly)
                return 1;
            var query = CurrentPageQuery(variants);
            var located = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.LocateStockPageAsync(query, productId, ct),
                "CustomBarcode.Ubicar",
                CancellationToken.None,
                2500);
            // A null or not-found result also falls back to page 1.
            return located != null && located.Found
                ? Math.Max(1, located.PageNumber)
                : 1;
        }

        private void ScrollToProduct(int productId)
        {
            var row = Items.FirstOrDefault(i => i.ProductId == productId);
            if (row == null)
                return;
            // The scroll is queued at Background priority so it runs after the grid has handled
            // the new rows. An InvalidOperationException from the grid is ignored.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try { dgCodes.ScrollIntoView(row); }
                catch (InvalidOperationException) { }
            }));
        }

        private async Task ReloadFilterOptionsAsync(bool variants)
        {
            var options = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetStockFilterOptionsAsync(variants, ct),
                "CustomBarcode.Filtros",
                CancellationToken.None,
                2500);
            // Null options or lists fall back to empty arrays. The dirty flag is cleared only
            // after a read that did not throw, so a failed read is retried on the next reload.
            _catalogCategories = (IReadOnlyList<string>)options?.Categorias ?? Array.Empty<string>();
            _catalogBrands = (IReadOnlyList<string>)options?.Marcas ?? Array.Empty<string>();
            _filterOptionsDirty = false;
        }
    }
}
