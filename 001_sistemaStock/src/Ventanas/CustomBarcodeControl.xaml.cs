/*
 * Manages the list of products for barcode labels in a WPF control: the current page of rows plus
 * products checked on other pages, each row's print choices and requests from other screens to
 * mark products for printing. Each row's checked state, copies and price list are saved to a print
 * cache keyed by product identity, size and color. Those choices are restored when a row is
 * created and written back whenever they change. A request from another screen is stored as
 * pending and then applied by ApplyLabelRequestAsync, which fetches the products by id in batches
 * and marks exactly those products. Static helpers build button captions and format millimetres.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;

namespace sistemaStock.Ventanas;

public partial class CustomBarcodeControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// 96 device-independent units per inch, so MmToDiu(25.4) is 96 and MmToDiu(10) is about 37.8;
    /// DiuToMm is its inverse.
    /// </summary>
    private const double Dpi = 96.0;
    private const double PaddingFraction = 0.07;
    private const double PrintableRatio = 0.86;

    private static double MmToDiu(double mm) => mm / 25.4 * Dpi;
    private static double DiuToMm(double diu) => diu / Dpi * 25.4;

    internal const int LabelPageSize = 100;
    private int _matchingProducts;
    private bool _offPageStale;
    private bool _pendingSelectAll;
    /// <summary>
    /// Maximum number of ids per product query in ApplyLabelRequestAsync; 1,200 requested ids are
    /// fetched as batches of 500, 500 and 200.
    /// </summary>
    internal const int IdBatchSize = 500;
    private Task _priceListsLoadTask;
    /// <summary>
    /// Set by SeleccionarParaImprimir and cleared at the start of ApplyLabelRequestAsync; a newer
    /// request replaces one that has not been applied yet.
    /// </summary>
    private PendingLabelSelection _pendingLabelSelection;
    /// <summary>
    /// Its value is recorded in a pending request that needs a reload, and CanApplyLabelSelection
    /// compares later load numbers against it.
    /// </summary>
    private int _productLoadsStarted;
    private const string AllCategories = "Todas las categorías";
    private const string AllBrands = "Todas las marcas";
    private string _categoryFilter;
    private string _brandFilter;
    private bool _onlyChecked;
    private bool _priceChangedOnly;
    private bool _syncingFilters;
    private bool _syncingGlobalPriceList;
    private int _previewIndex;
    private System.ComponentModel.ICollectionView _view;
    private readonly IDatabaseHelper _dbHelper;
    private bool _dataLoaded;
    private CancellationTokenSource _printCts;
    private readonly ConnectionMonitor _connectionMonitor;
    private readonly ProductEventService _productEventService;
    private readonly DispatcherTimer _searchDebounce;
    private readonly DispatcherTimer _thumbnailRefreshDebounce;
    private bool _advancedVisible;
    private int _updating;
    private bool _isReloadingProducts;
    private bool _pendingProductsReload;
    private bool _pendingThumbnailRefresh;
    /// <summary>
    /// While true, selection and property changes on rows skip preview refreshes and selection
    /// action updates, so bulk changes do not redraw once per row.
    /// </summary>
    private bool _suppressPreviewRefresh;
    private bool _loadingBlocks;
    private const double MinFontSize = 1.0;
    private const double MaxFontSize = 1024.0;
    private const double MinBarcodeSizeMm = 1.0;
    private bool _syncingLettering;
    private const double CustomizePreviewMaxHeight = 120.0;
    private const double CustomizeSheetMaxHeight = 120.0;
    private bool _syncingDesign;
    private const int AutoFitSampleCount = 6;
    private const double SheetCanvasUnitsPerMm = 2.0;
    private int _syncingA4;
    private int _editingA4Custom;
    private DispatcherTimer _previewTimer;
    private FitJob _fitJob;
    private bool _previewRefreshPending;
    private int _sheetCursor;

    /// <summary>Productos de la página actual más los marcados en otras páginas.</summary>
    private List<BarcodeItemVM> LabelItems
    {
        // Current-page rows come first, then off-page rows that are still checked and not already
        // in the grid, newest product id first; a new list is built on each read.
        get
        {
            var visibles = new List<BarcodeItemVM>(Items.Count + _offPageSelected.Count);
            visibles.AddRange(Items);
            if (_offPageSelected.Count > 0)
            {
                // Compared by CacheIdentity, so an off-page instance of a product that is also on
                // the page is not listed twice.
                var inGrid = new HashSet<string>(Items.Select(i => i.CacheIdentity), StringComparer.Ordinal);
                visibles.AddRange(_offPageSelected.Values
                    .Where(i => i.IsSelected && !inGrid.Contains(i.CacheIdentity))
                    .OrderByDescending(i => i.ProductId));
            }
            return visibles;
        }
    }

    public string PriceListsStatus
    {
        // Backed by a dependency property so bindings see changes; only this class can set it.
        get => (string)GetValue(PriceListsStatusProperty);
        private set => SetValue(PriceListsStatusProperty, value);
    }

    /// <summary>
    /// The row is attached first so later changes reach the cache, and its saved choices are
    /// restored before it is shown; the final call refreshes the preview as a selection change
    /// would.
    /// </summary>
    private void AddItem(BarcodeItemVM item)
    {
        AttachItem(item);
        RestorePrintChoices(item, ListasPreciosActivas.Select(l => l.Id).ToList());
        Items.Add(item);
        Item_SelectedChanged(item, EventArgs.Empty);
    }

    /// <summary>
    /// A cache hit restores checked state, copies and price list; EnsureSelectedListaPrecioId then
    /// runs in every case, with or without a saved entry, against the ids of the active price
    /// lists.
    /// </summary>
    private static void RestorePrintChoices(BarcodeItemVM item, IReadOnlyCollection<int> activeListIds)
    {
        var guardada = BarcodePrintCacheManager.Get(item.CacheIdentity, item.Talle, item.Color);
        if (guardada != null)
        {
            item.IsSelected = guardada.IsSelected;
            item.Copies = guardada.Copies;
            item.SelectedListaPrecioId = guardada.ListaPrecioId;
        }
        item.EnsureSelectedListaPrecioId(activeListIds);
    }

    internal static BarcodeItemVM CreateProductItem(Producto p, bool loadImages, IReadOnlyCollection<int> activeListIds)
    {
        // A null barcode or article becomes an empty string; loadThumbnail passes through the
        // caller's choice about loading images.
        var item = new BarcodeItemVM(
            code: p.CodigoBarra ?? string.Empty,
            articulo: p.Articulo ?? string.Empty,
            price: p.PrecioVenta,
            iva: p.AlicuotaIva,
            isCustom: false,
            price2: p.PrecioVenta2,
            price3: p.PrecioVenta3,
            price4: p.PrecioVenta4,
            price5: p.PrecioVenta5,
            dato: p.Dato,
            unidadMedida: p.UnidadMedida,
            talle: p.Talle,
            color: p.Color,
            marca: p.Marca,
            categoria: p.Categoria,
            ventaPorPeso: p.VentaPorPeso,
            imagenUrl: p.ImagenUrl,
            imagenPath: p.ImagenPath,
            productId: p.Id,
            loadThumbnail: loadImages,
            parentProductId: p.PadreID);
        RestorePrintChoices(item, activeListIds);
        return item;
    }

    private void AttachItem(BarcodeItemVM item)
    {
        // The set prevents subscribing twice, which would make every change run the handlers
        // twice; HashSet.Add returns false if the item is already present.
        if (!_attachedItems.Add(item))
            return;

        item.SelectedChanged += Item_SelectedChanged;
        item.PropertyChanged += Item_PropertyChanged;
    }

    private void DetachItem(BarcodeItemVM item)
    {
        // Unsubscribes only items that were attached, so extra calls do nothing.
        if (!_attachedItems.Remove(item))
            return;

        item.SelectedChanged -= Item_SelectedChanged;
        item.PropertyChanged -= Item_PropertyChanged;
    }

    private void KeepOffPage(BarcodeItemVM item)
    {
        // A different instance already stored under the same identity is detached, so only the
        // stored instance keeps writing to the cache.
        if (_offPageSelected.TryGetValue(item.CacheIdentity, out var anterior) && anterior != item)
            DetachItem(anterior);

        AttachItem(item);
        _offPageSelected[item.CacheIdentity] = item;
    }

    private void Item_SelectedChanged(object? sender, EventArgs e)
    {
        if (_suppressPreviewRefresh)
            return;

        UpdatePreview();
    }

    private void Item_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is BarcodeItemVM item)
        {
            // Only these three properties are saved to the print cache; other property changes are
            // not saved.
            if (e.PropertyName is nameof(BarcodeItemVM.IsSelected) or nameof(BarcodeItemVM.Copies)
                or nameof(BarcodeItemVM.SelectedListaPrecioId))
            {
                BarcodePrintCacheManager.Update(item.CacheIdentity, item.Talle, item.Color,
                    item.IsSelected, item.Copies, item.SelectedListaPrecioId);

                // Desmarcar un producto de otra página lo saca de los marcados fuera de página.
                if (!item.IsSelected && _offPageSelected.TryGetValue(item.CacheIdentity, out var guardado)
                    && guardado == item && !Items.Contains(item))
                {
                    _offPageSelected.Remove(item.CacheIdentity);
                    DetachItem(item);
                }

                // A price list change skips the selection action update here and refreshes the
                // preview below instead.
                if (!_suppressPreviewRefresh && e.PropertyName != nameof(BarcodeItemVM.SelectedListaPrecioId))
                    UpdateSelectionActions();
            }
        }

        // This check looks only at the property name, so it also fires for senders that are not
        // BarcodeItemVM.
        if (!_suppressPreviewRefresh && e.PropertyName == nameof(BarcodeItemVM.SelectedListaPrecioId))
            UpdatePreview();

        // En A4 las copias de un producto marcado cambian la distribución de la hoja.
        if (!_suppressPreviewRefresh && UsesA4 && sender is BarcodeItemVM it && it.IsSelected
            && e.PropertyName == nameof(BarcodeItemVM.Copies))
            RequestPreviewRefresh();
    }

    /// <summary>
    /// -1 means no reload is required. Otherwise the load must have started after the request: if 3
    /// loads had started when it arrived, load 3 does not qualify but load 4 does.
    /// </summary>
    internal static bool CanApplyLabelSelection(int requiredLoad, int loadNumber)
        => requiredLoad < 0 || loadNumber > requiredLoad;

    /// <summary>
    /// Each id selects its exact product (the first row with that id wins). Otherwise it selects
    /// every variant whose parent has that id, and anything else, including ids of zero or less, is
    /// reported as unknown. If nothing matches, no row changes. Otherwise exactly the matched rows
    /// end up checked, with copies reset to 1. Example: ids 10 and 20, where 20 is the parent of 21
    /// and 22, check three rows and Checked is 3.
    /// </summary>
    internal static LabelSelectionResult SelectProductsForLabels(
        IEnumerable<BarcodeItemVM> items,
        IReadOnlyCollection<int> productIds)
    {
        var all = items.ToList();
        var byProductId = new Dictionary<int, BarcodeItemVM>();
        foreach (var item in all.Where(i => i.ProductId > 0))
            byProductId.TryAdd(item.ProductId, item);

        var variantsByParent = all
            .Where(i => i.ParentProductId is > 0)
            .ToLookup(i => i.ParentProductId!.Value);
        var matchedItems = new HashSet<BarcodeItemVM>();
        var unknownIds = new List<int>();
        foreach (int id in productIds.Distinct())
        {
            if (byProductId.TryGetValue(id, out var exact))
                matchedItems.Add(exact);
            else if (id > 0 && variantsByParent.Contains(id))
                matchedItems.UnionWith(variantsByParent[id]);
            else
                unknownIds.Add(id);
        }

        if (matchedItems.Count == 0)
            return new LabelSelectionResult(0, unknownIds);

        foreach (var item in all)
        {
            bool shouldBeSelected = matchedItems.Contains(item);
            if (item.IsSelected != shouldBeSelected)
                item.IsSelected = shouldBeSelected;
            if (shouldBeSelected && item.Copies != 1)
                item.Copies = 1;
        }
        return new LabelSelectionResult(matchedItems.Count, unknownIds);
    }

    public void SeleccionarParaImprimir(
        IEnumerable<int> productIds,
        string origen,
        bool recargarListado = false)
    {
        // A null argument becomes an empty list, and duplicates are removed once here before the
        // call may be forwarded to the UI thread.
        var ids = productIds?.Distinct().ToList() ?? [];
        if (!Dispatcher.CheckAccess())
        {
            // Called from another thread, it is re-queued at Background priority on the UI thread
            // with the already-deduplicated ids and returns at once.
            _ = Dispatcher.InvokeAsync(() => SeleccionarParaImprimir(ids, origen, recargarListado),
                DispatcherPriority.Background);
            return;
        }

        AppLog.Info("Etiquetas", "SeleccionDesdeOrigen",
            "Otra pantalla pidió imprimir etiquetas de unos productos.",
            _dataLoaded ? "LISTADO_CARGADO" : "ESPERA_LISTADO",
            extra: new Dictionary<string, string>
            {
                ["Origen"] = origen,
                ["Productos"] = ids.Count.ToString(CultureInfo.InvariantCulture)
            });
        // With a reload, the current load count is stored so CanApplyLabelSelection only accepts a
        // load started after this request.
        _pendingLabelSelection = new PendingLabelSelection(
            ids,
            origen,
            recargarListado ? _productLoadsStarted : -1);
        if (recargarListado)
            _filterOptionsDirty = true;

        // If the control is not loaded and visible, the request stays pending.
        if (IsLoaded && IsVisible)
            _ = ReloadProductItemsSafeAsync("seleccion pedida");
    }

    private async Task<int?> ApplyLabelRequestAsync(
        PendingLabelSelection request,
        bool loadImages,
        IReadOnlyCollection<int> activeListIds,
        bool variants)
    {
        // Cleared first so the same request cannot be applied twice.
        _pendingLabelSelection = null;

        var ids = request.ProductIds.Where(id => id > 0).Distinct().ToList();
        var products = new List<Producto>();
        var seen = new System.Collections.Generic.HashSet<int>();
        foreach (var batch in ids.Chunk(IdBatchSize))
        {
            // Product rows are read in batches; a null result is treated as an empty list.
            var encontrados = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetStockExportItemsAsync(new StockPageQuery
                {
                    ProductoIds = batch,
                    ExcluirPadresConVariantes = variants
                }, ct),
                "CustomBarcode.Pedidos",
                CancellationToken.None,
                2500);
            // A product returned by more than one batch is kept only once, by Id.
            products.AddRange((encontrados ?? new List<Producto>())
                .Where(p => seen.Add(p.Id)));
        }

        // Existing rows are reused by identity, so rows already on the page keep their instance
        // and their subscriptions.
        var byIdentity = LabelItems
            .Where(i => !i.IsCustom)
            .GroupBy(i => i.CacheIdentity, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var callbackItems = new List<BarcodeItemVM>(byIdentity.Values);
        foreach (var producto in products)
        {
            var item = CreateProductItem(producto, loadImages, activeListIds);
            // A fetched product only gets a new row if no row with the same identity exists.
            if (!byIdentity.ContainsKey(item.CacheIdentity))
            {
                byIdentity[item.CacheIdentity] = item;
                callbackItems.Add(item);
            }
        }

        // La búsqueda podría ocultar los productos pedidos: se limpia antes de aplicar la solicitud.
        TxtSearch.Text = string.Empty;
        // The search is cleared, and stopping the debounce drops any search it had queued.
        _searchDebounce.Stop();

        LabelSelectionResult resultado;
        // Suppression covers the bulk marking and is reset in finally even if it throws.
        _suppressPreviewRefresh = true;
        try
        {
            foreach (var item in callbackItems)
                AttachItem(item);
            // Quedan marcados solo los productos pedidos; los que no están en la página se guardan aparte.
            resultado = SelectProductsForLabels(callbackItems, ids);
            // Checked rows that are not on the page are kept with the off-page selections so they
            // still print.
            foreach (var item in callbackItems.Where(i => i.IsSelected && !Items.Contains(i)))
                KeepOffPage(item);
        }
        finally
        {
            _suppressPreviewRefresh = false;
        }

        // Unchecked rows that are not on the page, including new ones that were never shown, are
        // unsubscribed so they stop updating the cache. The return value is the largest product id
        // among checked rows; DefaultIfEmpty guards Max against an empty sequence.
        foreach (var item in callbackItems.Where(i => !i.IsSelected && !Items.Contains(i)))
            DetachItem(item);

        // Se registra el resultado, con los ids que no se encontraron.
        var detalle = new System.Collections.Generic.Dictionary<string, string> { ["Origen"] = request.Origen };
        detalle["Marcados"] = resultado.Checked.ToString(CultureInfo.InvariantCulture);
        // Unknown ids are joined with commas; the list is empty when every id matched.
        detalle["IdsDesconocidos"] = string.Join(",", resultado.UnknownIds);
        if (resultado.UnknownIds.Count == 0)
            AppLog.Info("Etiquetas", "SeleccionDesdeOrigenAplicada", "Se marcaron los productos pedidos por otra pantalla.",
                "OK", extra: detalle);
        else
            AppLog.Advertencia("Etiquetas", "SeleccionDesdeOrigenAplicada",
                "Algunos productos pedidos por otra pantalla no están en el listado y se ignoraron.", "IDS_DESCONOCIDOS",
                extra: detalle);

        // Devuelve el mayor id marcado, o null si no se marcó ninguno.
        return resultado.Checked == 0
            ? default(int?)
            : callbackItems.Where(i => i.IsSelected).Select(i => i.ProductId).DefaultIfEmpty(0).Max();
    }

    /// <summary>Suma de copias de las filas marcadas, para el texto del botón Imprimir.</summary>
    internal static int CountLabelsToPrint(IEnumerable<BarcodeItemVM> items)
        => items.Where(i => i.IsSelected).Sum(i => i.Copies);

    /// <summary>Texto del botón Imprimir según la cantidad de etiquetas.</summary>
    internal static string PrintButtonText(int labels) => labels switch
    {
        <= 0 => "Imprimir etiquetas",
        1 => "Imprimir 1 etiqueta",
        _ => "Imprimir " + labels.ToString(CultureInfo.InvariantCulture) + " etiquetas"
    };

    /// <summary>Idem, para cuando hay avisos pendientes.</summary>
    internal static string PrintButtonText(int labels, bool withProblems)
        => withProblems && labels > 0
            ? "Imprimir igual (" + labels.ToString(CultureInfo.InvariantCulture)
                + (labels == 1 ? " etiqueta)" : " etiquetas)")
            : PrintButtonText(labels);

    /// <summary>Texto del botón de selección masiva, según esté la búsqueda activa o no.</summary>
    internal static string SelectVisibleText(int visibleRows, bool searching)
        => !searching ? "Seleccionar todo"
            : visibleRows switch
            {
                <= 0 => "Sin resultados para seleccionar",
                1 => "Seleccionar el de la búsqueda",
                _ => "Seleccionar los " + visibleRows.ToString(CultureInfo.InvariantCulture) + " de la búsqueda"
            };

    /// <summary>Milímetros con hasta dos decimales.</summary>
    internal static string FormatMm(double mm)
        => Math.Round(mm, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// La plantilla actual a la escala dada; la altura del código de barras nunca pasa de
    /// <paramref name="maxImageHeight"/>.
    /// </summary>
    private sistemaStock.Models.BarcodeLabelTemplate BuildTemplateWithHeight(double scale, double maxImageHeight)
    {
        var template = BuildCurrentTemplate();
        // The height cap is passed to BarcodeAutoFit.ApplyScale together with the scale, and the
        // adjusted template is returned.
        BarcodeAutoFit.ApplyScale(template, scale, maxImageHeight);
        return template;
    }
}
