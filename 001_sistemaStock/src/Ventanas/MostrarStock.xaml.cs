/*
 * Hosts the stock view's setup, the banner for demo example products, and the sizing and wheel
 * scrolling of the stock page. The constructor sets the initial control state and restores any
 * saved return snapshot. It then resolves the database, Gemini and event services from
 * App.ServiceProvider, falling back to null objects, subscribes to load, unload and invoice
 * events, and logs how long each phase took. The banner reads the user's current example ids
 * through DbParaEjemplos, and a revision counter lets only the newest read update it. The delete
 * button removes exactly the ids that read returned, then reloads products and reads the banner
 * again.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using MySqlConnector;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Newtonsoft.Json;
using PdfiumViewer;
using SkiaSharp;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Path = System.IO.Path;
using Row = ClosedXML.Excel.IXLRow;
using RowDefinition = System.Windows.Controls.RowDefinition;

namespace sistemaStock.Ventanas;

public partial class VerStock : UserControl
{
    /// <summary>
    /// Raised by each banner read before it awaits, so a read that finishes after a newer one has
    /// started can tell it is stale and drop its result.
    /// </summary>
    private int _ejemplosRevision;
    private bool _isLoading = false;
    private bool _isControlLoaded = false;
    private System.Threading.CancellationTokenSource _loadCts;
    private System.Threading.CancellationTokenSource _metadataCts;
    private System.Threading.CancellationTokenSource _dependentFilterCts;
    private System.Threading.CancellationTokenSource _thumbnailWarmupCts;
    private System.Threading.CancellationTokenSource _assetMaintenanceCts;
    private int _loadGeneration = 0;
    private string _filterCategoria;
    private string _filterProveedor;
    private string _filterVariante1;
    private string _filterVariante2;
    private bool _filterOcultarSinStock;
    private int? _listaPrecioFiltroId;
    private Button _botonFiltroActivo;
    private readonly List<Producto> _currentSourceProducts = new List<Producto>();
    private List<string> _cachedCategorias = new List<string>();
    private List<string> _cachedProveedores = new List<string>();
    private List<string> _cachedVariantes1 = new List<string>();
    private List<string> _cachedVariantes2 = new List<string>();
    private IDatabaseHelper _dbHelper;
    private IGeminiService _geminiService;
    private ProductEventService _productEventService;
    private bool _initializing;
    private readonly ConnectionMonitor _connectionMonitor;
    private string _filterTerm = string.Empty;
    private readonly ObservableCollection<ListaPrecioFiltroItem> _listasPreciosFiltro = new ObservableCollection<ListaPrecioFiltroItem>();
    private readonly ObservableRangeCollection<Producto> _pagedProducts = new ObservableRangeCollection<Producto>();
    private readonly ImageSource _placeholder = new BitmapImage(new Uri(PlaceholderUri));
    private readonly Dictionary<string, ImageSource> _imageCache = new Dictionary<string, ImageSource>();
    /// <summary>
    /// Static, so a value stored here is visible to the next VerStock built in the same process;
    /// the constructor consumes it through ConsumePendingReturnState.
    /// </summary>
    private static VerStock.StockGridReturnState _pendingReturnState;
    private int _navigationTraceLoadGeneration = -1;
    private string _navigationTraceOperationId;
    private DateTime? _navigationTraceRequestedAtUtc;
    private const string SportlineBaseUrl = "https://www.sportline.com.ar";
    private const string CoppelBaseUrl = "https://www.coppel.com.ar";
    private const string SoloDeportesBaseUrl = "https://www.solodeportes.com.ar";
    private readonly Dictionary<int, Producto> _selectedProductsById = new Dictionary<int, Producto>();
    private readonly List<int> _selectionOrder = new List<int>();
    private int? _lastSelectedProductId;
    /// <summary>
    /// Starts from the saved setting and is pushed into chkDesglose by the constructor.
    /// </summary>
    private bool _mostrarDesglose = Settings.Default.MostrarDesgloseStock;
    private bool _cargarErrorMostrado;
    /// <summary>
    /// A 200 ms timer created in the constructor, whose Tick runs SearchDebounce_Tick.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;
    private StockGridReturnState _restoreReturnState;
    private bool _restoreReturnStateScheduled;
    private bool _suppressGridSelectionClearOnce;
    private bool _delayGridRevealUntilRestore;
    private bool _settingsPropertySubscribed;
    private bool _hasLoadedAtLeastOnce;
    private bool _pendingThumbnailRefresh;
    private bool _pendingExternalRefresh;
    private readonly List<ColumnVisibilityOption> _columnOptions = new List<ColumnVisibilityOption>();
    private IReadOnlyList<ListaPrecio> _listasPrecios = Array.Empty<ListaPrecio>();
    private readonly HashSet<int> _listasPreciosActivas = new HashSet<int>();
    private bool _imageColumnVisibleSnapshot = true;
    private bool _hasLoggedFirstRenderProbe;
    private bool _inlineEditInProgress;
    private bool _suppressInlineCellEditEnding;
    private System.Threading.CancellationTokenSource _quickSearchCacheCts;
    private List<Producto> _quickSearchSourceProducts;
    private bool _quickSearchCacheLoading;
    private int _quickSearchCacheVersion;
    private bool _metadataLoading;
    private bool _stockSortDescending = true;
    private bool _scrollToTopOnNextRender;
    private int _rowsPerPage;
    private int _currentPage = 1;
    private int _totalPages = 1;
    private int _filteredItemsCount;
    private int _previewRequestVersion;
    private bool _suppressRowsPerPageSelectionChanged;
    private readonly ObservableCollection<int> _pageJumpOptions = new ObservableCollection<int>();
    private bool _suppressPageJumpSelectionChanged;
    private int _lastPageJumpTotal = -1;
    private DateTime _lastSuccessfulLoadUtc = DateTime.MinValue;
    private StockSortField _stockSortField;
    /// <summary>
    /// A 180 ms timer at Background priority, created in the constructor, whose Tick runs
    /// ThumbnailRefreshDebounce_Tick.
    /// </summary>
    private readonly DispatcherTimer _thumbnailRefreshDebounce;
    private const int ThumbnailWarmupParallelism = 2;
    private const int ThumbnailWarmupBatchLimit = 12;
    private const long SlowStockLoadWarningMs = 3000;
    private const long SlowSelectionWarningMs = 500;
    private const long SlowPreviewWarningMs = 1500;
    private const int QuickSearchCacheWarmupDelayMs = 2500;
    private const int CloudStockInteractiveTimeoutMs = 10000;
    private const int CloudStockBackgroundTimeoutMs = 12000;
    private const int CloudQuickSearchCacheTimeoutMs = 15000;
    private const int DeleteLogMaxProducts = 20;
    /// <summary>
    /// Number of grid rows whose height is always reserved inside _stockListMinimum.
    /// </summary>
    private const int StockListMinimumRows = 4;
    /// <summary>
    /// A 300 px default used until the grid has a measured height; after that UpdateStockPageHeight
    /// recomputes it on each pass.
    /// </summary>
    private double _stockListMinimum = 300;
    /// <summary>
    /// Guards against re-entry, because assigning stockPageContent.Height can raise SizeChanged and
    /// call UpdateStockPageHeight again while it is still running.
    /// </summary>
    private bool _stockPageUpdating;
    /// <summary>
    /// Ids from the last successful banner read. They are emptied whenever the banner is hidden,
    /// and the delete button deletes this snapshot.
    /// </summary>
    private IReadOnlyList<int> _ejemplosVigentes = Array.Empty<int>();
    // la lógica y los límites viven en DemoEjemplosPolicy; el store solo conoce IDatabaseHelper.
    private IDatabaseHelper DbParaEjemplos()
    {
        // Retries resolution whenever no real helper is held, so the banner still works if the
        // constructor fell back to NullDatabaseHelper.
        if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
        {
            var servicio = App.ServiceProvider?.GetService<IDatabaseHelper>();
            if (servicio != null)
                _dbHelper = CreateStockDatabaseHelper(servicio);
        }
        // Returns null rather than the null object, so callers can check for null and skip the
        // database work.
        return _dbHelper == null || _dbHelper is NullDatabaseHelper ? null : _dbHelper;
    }

    private async Task ActualizarAvisoEjemplosAsync()
    {
        // The revision is taken before the await; it is compared again once the read returns.
        var revision = ++_ejemplosRevision;
        try
        {
            var db = DbParaEjemplos();
            // With no database the banner is hidden and its ids cleared instead of keeping stale
            // ones.
            if (db == null) { OcultarAvisoEjemplos(); return; }
            var vigentes = await DemoEjemplosStore.LeerVigentesAsync(db, App.CurrentUser?.Username);
            // A newer call has started meanwhile, so this result is dropped and the newer call's
            // result is the one shown.
            if (revision != _ejemplosRevision) return;
            _ejemplosVigentes = vigentes;
            txtAvisoEjemplos.Text = "Estás viendo productos de ejemplo.";
            btnBorrarEjemplos.Content = "Borrar ejemplos";
            // Se ve mientras queden ejemplos del usuario.
            bdAvisoEjemplos.Visibility = vigentes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Only the newest call hides the banner on failure, so an old failure cannot hide a
            // banner that a later read has shown. The warning is logged in every case.
            if (revision == _ejemplosRevision) OcultarAvisoEjemplos();
            AppLog.Advertencia("Stock", "AvisoEjemplosFallo", "No se pudo leer la lista de productos de ejemplo.", "FALLA", null, null, null, null, new Dictionary<string, string> { ["Error"] = $"{ex.GetType().Name}: {ex.Message}" });
        }
    }

    private void OcultarAvisoEjemplos()
    {
        _ejemplosVigentes = Array.Empty<int>();
        bdAvisoEjemplos.Visibility = Visibility.Collapsed;
    }

    private async void BtnBorrarEjemplos_Click(object sender, RoutedEventArgs e)
    {
        // ButtonActionGuard reports Skipped when this action is not allowed to run now, and the
        // handler then does nothing.
        using var accionUnica = ButtonActionGuard.Enter(sender, "Borrar productos de ejemplo");
        if (accionUnica.Skipped)
            return;

        // The ids are captured before the confirmation dialog, so the count shown and the ids
        // deleted come from the same snapshot.
        var reales = _ejemplosVigentes;
        if (reales.Count == 0) { OcultarAvisoEjemplos(); return; }
        var confirmar = CustomMessageBox.Show(Window.GetWindow(this), DemoEjemplosPolicy.TextoConfirmarBorrado(reales.Count), "Productos de ejemplo", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None);
        if (confirmar != MessageBoxResult.Yes) { AppLog.Info("Stock", "BorrarEjemplosCancelado", "El usuario canceló el borrado de los productos de ejemplo.", "CANCELADO"); return; }
        // The wait cursor is cleared in both the success and error paths and again in finally, so
        // no exit path leaves it set.
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var db = DbParaEjemplos() ?? throw new InvalidOperationException("No hay base de datos disponible.");
            var resultado = await DemoEjemplosStore.BorrarAsync(db, reales, App.CurrentUser?.Username);
            // Caches are invalidated only when at least one row was actually deleted.
            if (resultado.Borrados > 0) { _geminiService?.InvalidateProductCache(); InvalidateQuickSearchCache(false); }
            ClearSelection();
            // Products are reloaded before the banner is read again, so the grid and the banner
            // both reflect the rows that remain.
            await CargarProductosAsync(reloadFilterOptions: true, prioritizeGridResponse: false);
            await ActualizarAvisoEjemplosAsync();
            // The cursor is reset before Msg runs, so the result message appears with the normal
            // cursor.
            System.Windows.Input.Mouse.OverrideCursor = null;
            Msg(DemoEjemplosPolicy.TextoResultadoBorrado(resultado.Borrados, resultado.Quedaron));
        }
        catch (Exception ex)
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
            Msg("No pudimos borrar los productos de ejemplo: " + ex.Message);
            AppLog.Error("Stock", "BorrarEjemplos", "Error al borrar los productos de ejemplo.", ex, "FALLA");
            // The banner is read again after a failure because some ids may have been deleted
            // before the error occurred.
            await ActualizarAvisoEjemplosAsync();
        }
        finally
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
    }

    private static string PlaceholderUri => AssetPathHelper.PlaceholderUri;

    /// <summary>
    /// The constructor and DbParaEjemplos both build their helper here, so the stock view always
    /// uses the same CartDatabaseSession.WithoutCart wrapping.
    /// </summary>
    internal static IDatabaseHelper CreateStockDatabaseHelper(IDatabaseHelper database) =>
        CartDatabaseSession.WithoutCart(database);

    public VerStock()
    {
        // One stopwatch times every phase; each phaseMs value is the time since the previous
        // checkpoint, and all of them are logged at the end.
        Stopwatch sw = Stopwatch.StartNew();
        this.InitializeComponent();
        long initializeComponentMs = sw.ElapsedMilliseconds;
        long phaseMs1 = initializeComponentMs;
        // Rows per page come from a static field, so a new VerStock starts with the page size from
        // earlier in the session.
        this._rowsPerPage = VerStock._sessionRowsPerPage;
        this.itemsListasFiltro.ItemsSource = (IEnumerable) this._listasPreciosFiltro;
        this.gridProductos.ItemsSource = (IEnumerable) this._pagedProducts;
        ((FrameworkElement)this.gridProductos).Loaded += new RoutedEventHandler(this.GridProductos_Loaded);
        this._searchDebounce = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMilliseconds(200.0)
        };
        this._searchDebounce.Tick += new EventHandler(this.SearchDebounce_Tick);
        this._thumbnailRefreshDebounce = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(180.0)
        };
        this._thumbnailRefreshDebounce.Tick += new EventHandler(this.ThumbnailRefreshDebounce_Tick);
        this.Unloaded += new RoutedEventHandler(this.VerStock_Unloaded);
        ((FrameworkElement) this).Loaded += (RoutedEventHandler) ((_, _) =>
        {
            // Removing the handler before adding it keeps exactly one subscription even when
            // Loaded fires more than once, as it does each time the control is added back to the
            // tree.
            ImportUndoStore.Changed -= ActualizarBotonDeshacerImportacion;
            ImportUndoStore.Changed += ActualizarBotonDeshacerImportacion;
            ActualizarBotonDeshacerImportacion();
        });
        ((FrameworkElement) this).Unloaded += (RoutedEventHandler) ((_, _) => ImportUndoStore.Changed -= ActualizarBotonDeshacerImportacion);
        long phaseMs2 = sw.ElapsedMilliseconds - phaseMs1; phaseMs1 = sw.ElapsedMilliseconds;
        // Set while the initial values below are written into the controls, and cleared before the
        // services are resolved.
        this._initializing = true;
        this.imgSeleccion.Source = (ImageSource) this._placeholder;
        this.chkDesglose.IsChecked = new bool?(this._mostrarDesglose);
        this.txtBusqueda.Text = string.Empty;
        this.chkOcultarSinStock.IsChecked = new bool?(false);
        this._restoreReturnState = VerStock.ConsumePendingReturnState();
        // Si hay un snapshot para restaurar, retenemos la primera revelación del DataGrid
        // hasta que ApplyPendingReturnState lo restaure por completo (page, search, scroll).
        // Así el usuario ve la grilla ya restaurada en un único frame, sin el flash intermedio
        // de la página 1 por defecto.
        this._delayGridRevealUntilRestore = this._restoreReturnState != null;
        // Runs before the services are resolved. At this point _dbHelper still holds its default
        // null value.
        this.ApplyPendingReturnState();
        this.ApplyDeferredGridRevealState();
        long phaseMs3 = sw.ElapsedMilliseconds - phaseMs1; phaseMs1 = sw.ElapsedMilliseconds;
        this.InitializePaginationControls();
        long phaseMs4 = sw.ElapsedMilliseconds - phaseMs1; phaseMs1 = sw.ElapsedMilliseconds;
        this.InitializeColumnOptions();
        long phaseMs5 = sw.ElapsedMilliseconds - phaseMs1; phaseMs1 = sw.ElapsedMilliseconds;
        this.AplicarModoVariantesUi();
        long phaseMs6 = sw.ElapsedMilliseconds - phaseMs1; phaseMs1 = sw.ElapsedMilliseconds;
        this.ApplyColumnPreferences(false);
        long phaseMs7 = sw.ElapsedMilliseconds - phaseMs1; phaseMs1 = sw.ElapsedMilliseconds;
        this.UpdateSelectionUiState();
        long phaseMs8 = sw.ElapsedMilliseconds - phaseMs1; phaseMs1 = sw.ElapsedMilliseconds;
        this._initializing = false;
        try
        {
            // If no service is registered, the field gets a null object, so later code can call
            // _dbHelper and _geminiService without null checks. _productEventService and
            // _connectionMonitor are left null instead.
            IDatabaseHelper service1 = App.ServiceProvider?.GetService<IDatabaseHelper>();
            this._dbHelper = service1 != null
                ? CreateStockDatabaseHelper(service1)
                : (IDatabaseHelper) new NullDatabaseHelper();
            IGeminiService service2 = App.ServiceProvider?.GetService<IGeminiService>();
            this._geminiService = service2 ?? (IGeminiService) new NullGeminiService();
            this._productEventService = App.ServiceProvider?.GetService<ProductEventService>();
        }
        catch (Exception ex)
        {
            // On failure the whole control is disabled but still gets null objects, so later
            // handlers do not fail on null fields.
            Msg("Error crítico al cargar dependencias: " + ex.Message);
            ((UIElement) this).IsEnabled = false;
            this._dbHelper = (IDatabaseHelper) new NullDatabaseHelper();
            this._geminiService = (IGeminiService) new NullGeminiService();
        }
        long phaseMs9 = sw.ElapsedMilliseconds - phaseMs1; phaseMs1 = sw.ElapsedMilliseconds;
        ((FrameworkElement)this).Loaded += new RoutedEventHandler(this.VerStock_LoadedAsync);
        this._connectionMonitor = App.ServiceProvider?.GetService<ConnectionMonitor>();
        this.facturasControl.StockActualizado += (EventHandler) (async (_, _) =>
        {
            // The quick search cache is invalidated even while the control is not loaded; the
            // product reload happens only when it is loaded.
            this.InvalidateQuickSearchCache(warmAfterLoad: true);
            if (this._isControlLoaded)
                await this.CargarProductosAsync(reloadFilterOptions: true, prioritizeGridResponse: false);
        });
        long phaseMs10 = sw.ElapsedMilliseconds - phaseMs1;
        sw.Stop();
        AppLog.Info("Stock", "VerStockCtor", "Vista de Stock construida.", "OK", null, null, null, sw.ElapsedMilliseconds, new Dictionary<string, string>
        {
            ["InitializeComponentMs"] = initializeComponentMs.ToString(CultureInfo.InvariantCulture),
            ["WiringMs"] = phaseMs2.ToString(CultureInfo.InvariantCulture),
            ["EstadoInicialMs"] = phaseMs3.ToString(CultureInfo.InvariantCulture),
            ["PaginacionMs"] = phaseMs4.ToString(CultureInfo.InvariantCulture),
            ["ColumnasMs"] = phaseMs5.ToString(CultureInfo.InvariantCulture),
            ["VariantesMs"] = phaseMs6.ToString(CultureInfo.InvariantCulture),
            ["PrefsColumnasMs"] = phaseMs7.ToString(CultureInfo.InvariantCulture),
            ["SeleccionMs"] = phaseMs8.ToString(CultureInfo.InvariantCulture),
            ["DependenciasMs"] = phaseMs9.ToString(CultureInfo.InvariantCulture),
            ["SuscripcionesMs"] = phaseMs10.ToString(CultureInfo.InvariantCulture)
        });
    }

    private void StockPage_SizeChanged(object sender, SizeChangedEventArgs e) =>
        this.UpdateStockPageHeight();

    private void UpdateStockPageHeight()
    {
        // Skips the pass until the scroll viewer and the cards have a real size, since a zero
        // height would compute a useless target.
        if (this._stockPageUpdating || this.stockPageScroll == null || this.stockPageContent == null ||
            stockCards == null ||
            this.stockPageScroll.ActualHeight <= 0.0 || stockCards.ActualHeight <= 0.0)
            return;

        this._stockPageUpdating = true;
        try
        {
            // The minimum is recomputed only once the grid has been measured; otherwise the
            // previous or default value is kept.
            if (this.gridProductos.ActualHeight > 0.0)
            {
                // The part of the cards not taken by the grid, for example the action bar. It is
                // clamped at zero in case the grid is measured taller than the cards.
                double actionsHeight = Math.Max(0.0, stockCards.ActualHeight - this.gridProductos.ActualHeight);
                double headerHeight = FindVisualChild<DataGridColumnHeadersPresenter>(this.gridProductos)
                    ?.ActualHeight ?? 0.0;
                // Falls back to ColumnHeaderHeight, or 38 px when that is NaN, until a header
                // presenter exists in the visual tree.
                if (headerHeight <= 0.0)
                    headerHeight = double.IsNaN(this.gridProductos.ColumnHeaderHeight)
                        ? 38.0
                        : this.gridProductos.ColumnHeaderHeight;
                double rowHeight = FindVisualChild<DataGridRow>(this.gridProductos)?.ActualHeight ?? 0.0;
                // With no realized row yet, MinRowHeight plus 3 px estimates one row.
                if (rowHeight <= 0.0)
                    rowHeight = this.gridProductos.MinRowHeight + 3.0;
                // For example, cards 700 px and grid 500 px give actionsHeight 200. Adding a 38 px
                // header, 4 rows of 30 px and a 17 px scroll bar gives a minimum of 375 px.
                this._stockListMinimum = actionsHeight
                    + headerHeight
                    + StockListMinimumRows * rowHeight
                    + SystemParameters.HorizontalScrollBarHeight;
            }

            RowDefinitionCollection rows = this.stockPageContent.RowDefinitions;
            // Adds the actual heights of rows 0, 2 and 3 to the grid minimum. Row 1 is counted
            // through _stockListMinimum rather than its measured height.
            double actualContentHeight = rows[0].ActualHeight + rows[2].ActualHeight + rows[3].ActualHeight
                + this._stockListMinimum;
            // The content never gets shorter than the viewport, and it grows past the viewport,
            // making the outer page scroll, when the grid minimum does not fit.
            double targetHeight = Math.Max(this.stockPageScroll.ActualHeight, actualContentHeight);

            // The 0.5 px tolerance avoids repeated layout passes caused by rounding noise.
            if (double.IsNaN(this.stockPageContent.Height) || Math.Abs(this.stockPageContent.Height - targetHeight) > 0.5)
                this.stockPageContent.Height = targetHeight;
        }
        finally
        {
            this._stockPageUpdating = false;
        }
    }

    private void StockCards_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Nothing happens when the outer page has no room to scroll, so the event stays with the
        // inner controls.
        if (e.Handled || this.stockPageScroll == null
            || this.stockPageScroll.ScrollableHeight <= 0.0)
            return;

        // Walks up from the element under the mouse toward stockCards, looking for a nested
        // ScrollViewer other than the page's own.
        for (DependencyObject node = e.OriginalSource as DependencyObject;
             node != null && node != stockCards;
             node = GetParentOf(node))
        {
            if (node is not ScrollViewer scroller || scroller == this.stockPageScroll)
                continue;

            // Checks whether the nested scroller can still move in the wheel's direction: up needs
            // offset above 0, down needs offset below ScrollableHeight.
            bool canScroll = e.Delta > 0
                ? scroller.VerticalOffset > 0.0
                : scroller.VerticalOffset < scroller.ScrollableHeight;
            // Leaves the event unhandled so the inner scroller keeps the wheel while it can move.
            if (canScroll)
                return;
            // Only the innermost nested scroller is checked. If it is at its end, the page scrolls
            // instead.
            break;
        }

        // Delta is 120 per notch, so one notch down (Delta -120) with 3 wheel lines moves the page
        // 1 × 3 × 16 = 48 px.
        this.stockPageScroll.ScrollToVerticalOffset(this.stockPageScroll.VerticalOffset
            - e.Delta / 120.0 * SystemParameters.WheelScrollLines * 16.0);
        e.Handled = true;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent accepts only Visual or Visual3D. Other elements, such as text
    /// content inside a TextBlock, go through the logical tree so the walk can continue.
    /// </summary>
    private static DependencyObject GetParentOf(DependencyObject node) =>
        node is Visual || node is System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(node)
            : LogicalTreeHelper.GetParent(node);
}
