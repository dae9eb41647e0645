/*
 * Runs a WPF product picker for a sale. It lists products either from a list handed in by the
 * caller, filtered in memory, or from paged database queries, and offers text and barcode search,
 * filters, scale reading and inline price editing. Rows pass through FiltrarPadreSiHayVariantes,
 * which merges lots and variants into one row each, and then into a sorted ICollectionView whose
 * filter reads the fields captured by CaptureFilterSnapshot. Accepting a row checks quantity and
 * stock, then either stores Resultado and closes, or, when the keep-open setting and a caller
 * delegate allow, adds the product itself and raises ProductoAgregado. Page loads wait for the
 * price lists, and Closed cancels the pending window reads, page load and batch thumbnail warmup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Converters;
using sistemaStock.Models;
using Task = System.Threading.Tasks.Task;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class AddProductoVenta
            : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Culture for showing prices in the inline editor and in the price snackbar with the
        /// pattern "0.##", so 1500.5 shows as "1500,5" and 1500 as "1500". Parsing the typed price
        /// back goes through NumberParsingHelper.TryParseDecimalFlexible, not through this culture.
        /// </summary>
        private static readonly CultureInfo PrecioEditCulture = CultureInfo.GetCultureInfo("es-AR");

        private static readonly IReadOnlyList<PageSizeOption> PageSizeOptions = new[]
        {
            new PageSizeOption("25", 25),
            new PageSizeOption("50", 50),
            new PageSizeOption("100", 100),
            new PageSizeOption("Todo", 0)
        };

        private readonly IDatabaseHelper _dbHelper;
        private readonly ConnectionMonitor _connectionMonitor;
        /// <summary>
        /// Default view over _cachedVista. VincularProductos replaces it on every bind, and it
        /// stays null until the first bind, which TxtBuscar_TextChanged uses to trigger a first
        /// load.
        /// </summary>
        private ICollectionView _view;
        /// <summary>
        /// Products handed in by the caller, materialised once, and null in paged mode. Besides the
        /// preloaded bind, it is the first source for FIFO lots, for price-edit target ids and for
        /// the parent-with-variants check.
        /// </summary>
        private List<Producto> _cachedProductos;
        /// <summary>
        /// Fixed by the constructor. It is true when the caller passed a list, even an empty one,
        /// which switches filtering to the in-memory view filter and hides the pagination panel.
        /// When false, every filter or page change reloads from the database.
        /// </summary>
        private readonly bool _usesPreloadedProducts;
        /// <summary>
        /// Source of the page load in progress. A forced refresh, a barcode Enter or Closed cancels
        /// it, and only the load that still owns it clears it afterwards.
        /// </summary>
        private CancellationTokenSource _loadCts;
        private CancellationTokenSource _thumbnailWarmupCts;
        /// <summary>
        /// Caller delegate for adding through lots. It receives the lots, the quantity, the weight
        /// tolerance, the article name and the price-list id, and returns the quantity actually
        /// added; a result of zero or less makes the window do nothing further.
        /// </summary>
        private readonly Func<IList<Producto>, decimal, decimal, string, int, Task<decimal>> _agregarProductoFifo;
        /// <summary>
        /// Caller delegate for a direct add of a product not sold by weight. It receives the
        /// product, the quantity and the price-list id, and returns the quantity added.
        /// </summary>
        private readonly Func<Producto, decimal, int, Task<decimal>> _agregarProductoSimpleAsync;
        private readonly string _codigoInicial;
        /// <summary>
        /// When true, the Loaded handler asks the scale for a weight once the scale settings are
        /// loaded.
        /// </summary>
        private readonly bool _autoReadScale;
        private readonly ScaleService _scaleService;
        private ScaleConfig _scaleConfig;
        /// <summary>
        /// True while the quantity box holds a weight written by the scale. Any other text change
        /// clears it, and SelectionChanged keeps that weight when the next selected product is also
        /// sold by weight.
        /// </summary>
        private bool _pesoDesdeBalanza;
        /// <summary>
        /// Set only while LeerBalanza_Click writes the weight into the box, so
        /// TxtCantidad_TextChanged does not clear _pesoDesdeBalanza for that write.
        /// </summary>
        private bool _actualizandoPesoDesdeBalanza;
        /// <summary>
        /// Together with _variantSelectionPromptCode, this limits the "choose a variant" message to
        /// one showing per scanned code. A selection change or a different code resets it.
        /// </summary>
        private bool _variantSelectionPromptShown;
        private string _variantSelectionPromptCode;
        /// <summary>
        /// True while RefreshProductosAsync runs. Non-forced refreshes and page changes are skipped
        /// while it is set.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Total rows reported by the last paged query; it drives TotalPages and the summary text.
        /// </summary>
        private int _totalItems;
        /// <summary>
        /// Set while code fills the page and page-size combos, so their SelectionChanged handlers
        /// do not start a reload for a change made by code.
        /// </summary>
        private bool _updatingPaginationControls;
        /// <summary>
        /// _filterTipo, _filterValor and _filterOcultarSinStock are the filter values copied from
        /// the controls by CaptureFilterSnapshot. The view filter, AplicarFiltros and the page
        /// query read these copies, not the controls.
        /// </summary>
        private string _filterTipo;
        private string _filterValor;
        private bool _filterOcultarSinStock;
        private readonly bool _modoIndumentaria;
        private readonly bool _variantesHabilitadas;
        /// <summary>
        /// Current price-list id. Every write maps values of zero or below to 1, so it is never
        /// below 1.
        /// </summary>
        private int _listaPrecioSeleccionadaId;
        /// <summary>
        /// True for selection-only mode or inline price editing. In that case accepting returns the
        /// product with quantity 1, and the quantity controls are hidden.
        /// </summary>
        private readonly bool _selectionOnly;
        private readonly string _selectionOnlyTitle;
        private readonly bool _inlinePriceEdit;
        /// <summary>
        /// When true, accepting skips the stock comparison, so quantities above the stock are
        /// allowed.
        /// </summary>
        private readonly bool _permitirSinStock;
        /// <summary>
        /// Caller token that is linked into every page load, so the caller can stop loads without
        /// closing the window.
        /// </summary>
        private readonly CancellationToken _externalLoadCancellationToken;
        private readonly DispatcherTimer _snackbarHideTimer;
        private readonly DispatcherTimer _thumbnailRefreshDebounce;
        /// <summary>
        /// Incremented for each snackbar message. A queued show whose number is no longer current
        /// is dropped, so only the latest message appears.
        /// </summary>
        private int _snackbarSequence;
        /// <summary>
        /// True while an inline price is being saved. It blocks new edits, view changes and
        /// selection clearing until the save ends.
        /// </summary>
        private bool _guardandoPrecioInline;
        /// <summary>
        /// Last column snapshot written by the layout trace, kept so a new entry is logged only
        /// when the columns change.
        /// </summary>
        private string _gridResultadosTraceSnapshot;
        private bool _pendingThumbnailRefresh;
        /// <summary>
        /// _initialFocusApplied stays true once focus has reached the preferred box.
        /// _initialFocusQueued prevents a second focus attempt from being queued while one is
        /// pending.
        /// </summary>
        private bool _initialFocusApplied;
        private bool _initialFocusQueued;
        /// <summary>
        /// Value stored in LastPesoUnidad when the user sold by amount. SeleccionarUnidadPorDefecto
        /// maps it back to the third unit item.
        /// </summary>
        private const string MoneyUnidadSettingValue = "__moneda__";
        /// <summary>
        /// At most two thumbnails resolve at once, and one warmup batch takes at most twelve
        /// products whose image is not yet cached.
        /// </summary>
        private const int ThumbnailWarmupParallelism = 2;
        private const int ThumbnailWarmupBatchLimit = 12;
        /// <summary>
        /// Win32 message source of this window, kept so Closed can remove the hook added in
        /// SourceInitialized.
        /// </summary>
        private HwndSource _windowMessageSource;

        // Exponemos para el caller
        public event EventHandler<ProductoVentaAgregadoEventArgs>? ProductoAgregado;
        /// <summary>
        /// Raised after an inline price is saved, with the updated ids, the edited product's
        /// barcode, the new price and the list id. Subscriber exceptions are shown to the user and
        /// do not stop the save flow.
        /// </summary>
        public event EventHandler<PrecioProductoEditadoEventArgs>? PrecioEditado;

        /// <summary>
        /// Product, quantity and list id chosen when the window closes and leaves the add to the
        /// caller. It stays null in keep-open mode, where the window adds the product itself, and
        /// PrepararVentanaParaNuevoIngreso resets it.
        /// </summary>
        public (Producto Producto, decimal Cantidad, int ListaPrecioId)? Resultado { get; private set; }
        /// <summary>
        /// Grid tracing is on only while a debugger is attached, and the trace handlers are wired
        /// only in that case.
        /// </summary>
        private static bool GridTraceEnabled => Debugger.IsAttached;
        /// <summary>
        /// Read from user settings on every access, so a change takes effect at the next
        /// acceptance.
        /// </summary>
        private bool DebeMantenerVentanaAbierta => Settings.Default.AddProductoVentaMantenerAbierta;

        /// <summary>
        /// Used as an exception filter around the add delegates. After the window has closed, it
        /// logs a warning and returns true, so the catch ends the flow quietly. While the window is
        /// open, it returns false and the exception continues to Aceptar_Click.
        /// </summary>
        private bool RegistrarFalloTrasCerrar(Exception ex, string accion)
        {
            if (!_cerrada)
            {
                return false;
            }

            AppLog.Advertencia(
                "Ventas",
                accion,
                "Falló después de cerrar Agregar producto: " + ex.GetType().Name,
                resultado: "OMITIDO_POR_CIERRE");
            return true;
        }

public int FiltroTipoSeleccionadoIndex { get; set; }
        public string ValorFiltroSeleccionado { get; set; }
        /// <summary>
        /// HuboEdicionPrecio, NuevoPrecioGuardado and ProductoIdsEditados are set only by a
        /// successful inline price save, for the caller to read after the window closes.
        /// </summary>
        public bool HuboEdicionPrecio { get; private set; }
        public decimal? NuevoPrecioGuardado { get; private set; }

        private ListaPrecio _listaPrecioSeleccionada;
        /// <summary>
        /// Selecting a list: null or the same id is ignored. Otherwise the id is stored (0 or below
        /// becomes 1), both bound properties are notified, the price header is rebuilt, and the
        /// grid re-reads its rows so the price cells show the new list.
        /// </summary>
        public ListaPrecio ListaPrecioSeleccionada
        {
            get => _listaPrecioSeleccionada;
            set
            {
                if (value == null || _listaPrecioSeleccionada?.Id == value.Id)
                    return;

                _listaPrecioSeleccionada = value;
                _listaPrecioSeleccionadaId = value.Id <= 0 ? 1 : value.Id;
                OnPropertyChanged(nameof(ListaPrecioSeleccionada));
                OnPropertyChanged(nameof(ListaPrecioSeleccionadaId));
                ActualizarHeaderPrecioVenta();
                gridResultados?.Items.Refresh();
            }
        }

        /// <summary>
        /// The list picker is shown only with two or more active lists. CargarListasPreciosAsync
        /// raises this property's change after filling ListasPreciosActivas.
        /// </summary>
        public bool MostrarSelectorListaPrecio => ListasPreciosActivas.Count > 1;

    // ★ Propiedad que envuelve la lista filtrada + orden
    List<Producto> _cachedVista = new List<Producto>();
    /// <summary>
    /// Distinct brands or categories for each filter type, keyed by "Marca" or "Categoría" and
    /// loaded once per window. A failed load stores nothing, so choosing the type again retries the
    /// load.
    /// </summary>
    private readonly Dictionary<string, List<string>> _filtroCache = new();
    /// <summary>
    /// Search typing goes through a 250 ms debouncer. The work checks its token after awaiting, and
    /// a barcode Enter or Closed cancels the pending run.
    /// </summary>
    private readonly AsyncDebouncer _searchDebouncer = new AsyncDebouncer(TimeSpan.FromMilliseconds(250));
    /// <summary>
    /// Current page, starting at 1, and rows per page, 50 by default or 0 for all rows.
    /// ActualizarControlesPaginacion clamps the page to the valid range.
    /// </summary>
    private int _currentPage = 1;
    private int _pageSize = 50;
    /// <summary>
    /// Trimmed search text used by the view filter and by the page query. Text of one character
    /// shows no rows.
    /// </summary>
    private string _searchTerm = string.Empty;
    /// <summary>
    /// All price lists after normalisation, active or not. The header lookup uses this list.
    /// </summary>
    private IReadOnlyList<ListaPrecio> _listasPrecios = Array.Empty<ListaPrecio>();
    /// <summary>
    /// Starts as a completed task so a load before Loaded does not wait. Loaded replaces it with
    /// the price-list load, and page loads await it before binding, so prices show for the right
    /// list.
    /// </summary>
    private Task _listPricesLoadTask = Task.CompletedTask;
    /// <summary>
    /// Cancelled by Closed. It stops the price-list read and the rest of the Loaded handler.
    /// </summary>
    private readonly CancellationTokenSource _windowReadCts = new();
    /// <summary>
    /// Column visibility entries, filled once by InitializeColumnOptions.
    /// </summary>
    private readonly List<ColumnVisibilityOption> _columnOptions = new();

        /// <summary>
        /// Filter type names are compared as literal strings ("Marca", "Categoría", "Peso")
        /// throughout the window, so renaming one here breaks the matching filter. "Peso" is
        /// removed in clothing mode.
        /// </summary>
        public ObservableCollection<string> FiltrosDisponibles { get; }
            = new ObservableCollection<string> { "Todos", "Marca", "Categoría", "Peso" };

        public ObservableCollection<string> ValoresFiltroDisponibles { get; }
            = new ObservableCollection<string>();

        /// <summary>
        /// Ids updated by the last inline price save; empty until a save succeeds.
        /// </summary>
        public IReadOnlyList<int> ProductoIdsEditados { get; private set; } = Array.Empty<int>();

        public ObservableCollection<ListaPrecio> ListasPreciosActivas { get; }
            = new ObservableCollection<ListaPrecio>();

        /// <summary>
        /// Read-only view of the stored id, which is never below 1.
        /// </summary>
        public int ListaPrecioSeleccionadaId => _listaPrecioSeleccionadaId;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        /// <summary>
        /// Builds the window in a fixed order. Named controls exist only after InitializeComponent,
        /// and the mode fields are set before the Aplicar* methods read them. Column options and
        /// preferences come before pagination, and the database service is resolved before any
        /// product is bound. A non-empty preloaded list is bound at once through the same merge,
        /// sort and view filter used later; otherwise the grid starts empty and the Loaded handler
        /// loads the first page.
        /// </summary>
        public AddProductoVenta(
            IEnumerable<Producto> preloaded = null,
            Func<IList<Producto>, decimal, decimal, string,
                 int, Task<decimal>> agregarProductoFifoAsync = null,
            Func<Producto, decimal, int, Task<decimal>> agregarProductoSimpleAsync = null,
            string codigoInicial = null, // ⬅️ NUEVO
            bool autoReadScale = false,   // ⬅️ NUEVO: lectura automática opcional
            int listaPrecioId = 1,
            bool selectionOnly = false,
            string selectionOnlyTitle = null,
            bool inlinePriceEdit = false,
            bool permitirSinStock = false,
            CancellationToken externalLoadCancellationToken = default,
            IDatabaseHelper database = null)
        {

            InitializeComponent();
            // The help topic follows the mode: inline price editing takes precedence over scale
            // reading, which takes precedence over multiple entry.
            helpButton.Topic = inlinePriceEdit ? "venta.precio" : autoReadScale ? "venta.peso" : "venta.ingreso-multiple";
            // Applied before SourceInitialized, which may still replace the height with one fitted
            // to the work area.
            ApplyPersistedWindowSize();
            DataContext = this;
            // The snackbar hides 2.2 seconds after it is shown.
            _snackbarHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2.2)
            };
            _snackbarHideTimer.Tick += SnackbarHideTimer_Tick;
            // Background-priority timer that merges thumbnail-ready notices into one grid refresh,
            // 180 ms after the last notice.
            _thumbnailRefreshDebounce = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(180)
            };
            _thumbnailRefreshDebounce.Tick += ThumbnailRefreshDebounce_Tick;
            SourceInitialized += AddProductoVenta_SourceInitialized;
            // ContentRendered, Activated and Loaded can each try the initial focus. The flags in
            // ScheduleInitialFocus limit it to one successful attempt.
            ContentRendered += (_, _) =>
            {
                WindowWorkAreaHelper.EnsureVisible(this);
                ScheduleInitialFocus();
            };
            Activated += (_, _) => ScheduleInitialFocus();

        // Guardar en campo privado para RefreshProductosAsync
        _usesPreloadedProducts = preloaded != null;
        // ToList materialises the caller's sequence once. The Producto objects inside still belong
        // to the caller, so price updates made later through ActualizarPrecioLocal change them
        // too.
        _cachedProductos = preloaded?.ToList();
        _agregarProductoFifo = agregarProductoFifoAsync;
            _agregarProductoSimpleAsync = agregarProductoSimpleAsync;
            _codigoInicial = codigoInicial;
            _autoReadScale = autoReadScale;
            _modoIndumentaria = Settings.Default.ModoIndumentaria;
            _variantesHabilitadas = sistemaStock.Helpers.VariantModeHelper.AreVariantsEnabled();
            // Normalised the same way as in the setter: 0 or a negative id becomes list 1.
            _listaPrecioSeleccionadaId = listaPrecioId <= 0 ? 1 : listaPrecioId;
            _inlinePriceEdit = inlinePriceEdit;
            // Inline price editing implies selection-only behaviour, so the quantity controls are
            // hidden in that mode too.
            _selectionOnly = selectionOnly || inlinePriceEdit;
            _selectionOnlyTitle = selectionOnlyTitle;
            _permitirSinStock = permitirSinStock;
            _externalLoadCancellationToken = externalLoadCancellationToken;
            // AplicarModoEdicionPrecioInline calls AplicarModoEdicionGridResultados again when
            // needed. AplicarColumnasVariantes already triggers InitializeColumnOptions and
            // ApplyColumnPreferences, so the later calls find the options filled and only reapply
            // visibility.
            AplicarModoEdicionGridResultados();
            AplicarModoSoloSeleccion();
            AplicarModoEdicionPrecioInline();
            AplicarColumnasVariantes();
            InitializeColumnOptions();
            ApplyColumnPreferences();
            InicializarPaginacion();

            // Weight selling is not offered in clothing mode.
            if (_modoIndumentaria)
            {
                FiltrosDisponibles.Remove("Peso");
            }

            
            // An explicit database argument takes precedence over the service provider. If
            // resolution fails, the error is shown, the window closes, and an
            // InvalidOperationException wrapping the original error reaches the caller.
            try
            {
                _dbHelper = database ?? App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
                // GetService returns null when no scale service is registered, and
                // LeerBalanza_Click treats null as a scale that is not configured.
                _scaleService = App.ServiceProvider.GetService<ScaleService>();
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex, "Error al obtener servicio de BD:", "Datos");
                Close();
                throw new InvalidOperationException("No se pudo obtener IDatabaseHelper", ex);
            }

            // Optional: when a connection monitor is registered, it is bound to this window.
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToWindow(this);
            // ★ Si ya trajimos todo, bindeamos de una:

            if (_cachedProductos != null && _cachedProductos.Any())
            {
                

                // Same steps as VincularProductos: merge lots and variants, sort by Id descending,
                // and build the default view. DeferRefresh applies the sort and the filter in one
                // refresh instead of one per setting.
                var productosIniciales = FiltrarPadreSiHayVariantes(_cachedProductos, _variantesHabilitadas);
                _cachedVista = productosIniciales.OrderByDescending(p => p.Id).ToList();
                _view = CollectionViewSource.GetDefaultView(_cachedVista);

                using (_view.DeferRefresh())
                {
                    _view.SortDescriptions.Clear();
                    _view.SortDescriptions.Add(
                        new SortDescription("Id", ListSortDirection.Descending));
                    _view.Filter = ApplyViewFilter;
                }

                // Column headers get the matching sort arrow: descending on Id and none on the
                // other columns.
                gridResultados.ItemsSource = _view;

                foreach (var col in gridResultados.Columns)
                {
                    if (col.SortMemberPath == "Id")
                        col.SortDirection = ListSortDirection.Descending;
                    else
                        col.SortDirection = null;
                }

                // In preloaded mode this captures the filter controls and refreshes the view. It
                // needs the view built above, since it returns early without one.
                RefreshFilterView();
            }
            else
            {
                // Si preloaded es null, dejamos un DataGrid vacío
                gridResultados.ItemsSource = new List<Producto>();
            }

            // The paging controls are shown only for database pages.
            panelPaginacion.Visibility = _usesPreloadedProducts ? Visibility.Collapsed : Visibility.Visible;

            // Trace handlers are attached only when a debugger is attached.
            if (GridTraceEnabled)
            {
                gridResultados.Loaded += GridResultados_TraceLoaded;
                gridResultados.Unloaded += GridResultados_TraceUnloaded;
                gridResultados.LayoutUpdated += GridResultados_TraceLayoutUpdated;
            }

            // Loaded runs the first data steps in order. It starts the price-list load, then loads
            // a page if the grid is not bound to a view, which is always the case in paged mode.
            // It then waits for the lists and fills the initial code, the weight unit and the
            // scale settings. A cancelled _windowReadCts after an await means the window closed,
            // so the rest is skipped.
            Loaded += async (_, __) =>
            {
                var visibleWatch = Stopwatch.StartNew();
                ScheduleInitialFocus();
                _listPricesLoadTask = CargarListasPreciosAsync();
                // Garantiza fallback: si por algún motivo el constructor dejó el grid sin origen, lo recarga una sola vez.
                if (_cachedProductos == null || _view == null || gridResultados.ItemsSource != _view)
                    await RefreshProductosAsync(forceReload: false);
                await _listPricesLoadTask;
                if (_windowReadCts.IsCancellationRequested)
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(_codigoInicial))
                    txtCodigo.Text = _codigoInicial;

                // Unit and scale settings are read here, so the automatic scale read below has its
                // configuration.
                SeleccionarUnidadPorDefecto();
                CargarConfiguracionBalanza();
                LogGridResultadosTrace("WindowLoadedAfterRefresh");

                // ContextIdle is below input and render priority, so this await returns only after
                // the first rows have been laid out and drawn. The elapsed time logged below
                // therefore measures up to that point.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                if (_windowReadCts.IsCancellationRequested)
                {
                    return;
                }
                AppLog.Info(
                    "Performance",
                    "SelectorDatosVisibles",
                    "Primera carga del selector presentada.",
                    duracionMs: visibleWatch.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["VisibleRows"] = gridResultados.Items.Count.ToString(CultureInfo.InvariantCulture)
                    });
                // The automatic read runs last, after the scale settings were loaded above.
                if (_autoReadScale)
                    TriggerAutoReadFromScale();
            };

            // Handlers wired here in code run in both preloaded and paged modes.
            txtCantidad.TextChanged += TxtCantidad_TextChanged;
            gridResultados.SelectionChanged += GridResultados_SelectionChanged;
            gridResultados.LoadingRow += GridResultados_LoadingRow;
            cmbFiltroTipo.SelectionChanged += CmbFiltroTipo_SelectionChanged;
            cmbUnidadPeso.SelectionChanged += CmbUnidadPeso_SelectionChanged;
            ActualizarEtiquetaMoneda();
            // Closed marks the window first, so late callbacks see _cerrada. It then cancels
            // reads, the page load and the thumbnail warmup, removes the message hook, stops both
            // timers and clears the snackbar.
            Closed += (_, __) =>
            {
                _cerrada = true;
                _windowReadCts.Cancel();
                SourceInitialized -= AddProductoVenta_SourceInitialized;
                if (_windowMessageSource != null)
                {
                    _windowMessageSource.RemoveHook(AddProductoVenta_WindowMessageHook);
                    _windowMessageSource = null;
                }

                LogGridResultadosTrace("WindowClosed");

                try
                {
                    _loadCts?.Cancel();
                }
                catch
                {
                }

                try
                {
                    _thumbnailWarmupCts?.Cancel();
                    _thumbnailWarmupCts = null;
                }
                catch
                {
                }

                _searchDebouncer.Cancel();
                _snackbarHideTimer.Stop();
                _thumbnailRefreshDebounce.Stop();
                _pendingThumbnailRefresh = false;
                if (SnackbarHost != null)
                    SnackbarHost.Visibility = Visibility.Collapsed;
                if (SnackbarText != null)
                    SnackbarText.Text = string.Empty;
            };

        }
        /// <summary>
        /// Message value named for the end of a move or resize loop. The hook saves the size once
        /// per drag instead of on every size change.
        /// </summary>
        const int WmExitSizeMove = 0x0232;

        /// <summary>
        /// Restores the last saved size. A stored 0, NaN or infinite value is ignored, and smaller
        /// values are raised to the minimum: a saved width of 300 with MinWidth 800 gives 800.
        /// </summary>
        private void ApplyPersistedWindowSize()
        {
            var width = Settings.Default.AddProductoVentaWindowWidth;
            var height = Settings.Default.AddProductoVentaWindowHeight;

            if (IsValidPersistedWindowDimension(width))
                Width = Math.Max(MinWidth, width);

            if (IsValidPersistedWindowDimension(height))
                Height = Math.Max(MinHeight, height);
        }

        private static bool IsValidPersistedWindowDimension(double value) =>
            value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Fits the window to the screen. When the work area is taller than 16 DIPs, the height
        /// becomes the area minus 16 (1040 gives MaxHeight and Height of 1024), and MinHeight is
        /// lowered if it would exceed that. The message hook is attached here because the window
        /// handle first exists at this event.
        /// </summary>
        private void AddProductoVenta_SourceInitialized(object? sender, EventArgs e)
        {
            var workArea = WindowWorkAreaHelper.GetWorkAreaInDips(this);
            if (workArea.Height > 16)
            {
                SizeToContent = SizeToContent.Manual;
                MaxHeight = workArea.Height - 16;
                MinHeight = Math.Min(MinHeight, MaxHeight);
                Height = MaxHeight;
                WindowWorkAreaHelper.EnsureVisible(this);
            }

            _windowMessageSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _windowMessageSource?.AddHook(AddProductoVenta_WindowMessageHook);
        }

        /// <summary>
        /// Observes messages without handling them: handled stays false and zero is returned, so
        /// normal processing continues.
        /// </summary>
        private IntPtr AddProductoVenta_WindowMessageHook(
            IntPtr hwnd,
            int msg,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled)
        {
            if (msg == WmExitSizeMove)
            {
                SavePersistedWindowSize();
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Saves only in the normal window state, using the rendered size rounded to whole units.
        /// The write is skipped when both values are within 0.5 of the stored ones; for example,
        /// 1023.6 rounds to 1024 and matches a stored 1024.
        /// </summary>
        private void SavePersistedWindowSize()
        {
            if (WindowState != WindowState.Normal)
                return;

            var width = ActualWidth > 0 ? ActualWidth : Width;
            var height = ActualHeight > 0 ? ActualHeight : Height;
            if (!IsValidPersistedWindowDimension(width) || !IsValidPersistedWindowDimension(height))
                return;

            width = Math.Round(width);
            height = Math.Round(height);
            if (Math.Abs(Settings.Default.AddProductoVentaWindowWidth - width) < 0.5 &&
                Math.Abs(Settings.Default.AddProductoVentaWindowHeight - height) < 0.5)
            {
                return;
            }

            Settings.Default.AddProductoVentaWindowWidth = width;
            Settings.Default.AddProductoVentaWindowHeight = height;
            UserSettingsSaveHelper.TrySave("AddProductoVenta.WindowSize");
        }

        private void GridResultados_TraceLoaded(object? sender, RoutedEventArgs e)
        {
            LogGridResultadosTrace("DataGridLoaded");
        }

        private void GridResultados_TraceUnloaded(object? sender, RoutedEventArgs e)
        {
            LogGridResultadosTrace("DataGridUnloaded");
        }

        /// <summary>
        /// LayoutUpdated fires very often, so an entry is logged only when the column snapshot text
        /// differs from the last one.
        /// </summary>
        private void GridResultados_TraceLayoutUpdated(object? sender, EventArgs e)
        {
            var snapshot = BuildGridResultadosTraceSnapshot();
            if (string.Equals(snapshot, _gridResultadosTraceSnapshot, StringComparison.Ordinal))
                return;

            _gridResultadosTraceSnapshot = snapshot;
            LogGridResultadosTrace("LayoutUpdated", snapshot);
        }

        /// <summary>
        /// Trace logging never throws: any error while building or writing the entry is caught.
        /// </summary>
        private void LogGridResultadosTrace(string evento, string? snapshot = null)
        {
            if (!GridTraceEnabled)
                return;

            try
            {
                snapshot ??= BuildGridResultadosTraceSnapshot();
                var gridKey = DataGridLayoutBehavior.GetGridLayoutKey(gridResultados) ?? "<null>";
                var msg = $"[AddProductoVenta.GridTrace] {evento} | GridKey={gridKey} | IsLoaded={gridResultados.IsLoaded} | ItemsSource={gridResultados.ItemsSource?.GetType().Name ?? "<null>"} | Columns={gridResultados.Columns.Count} | Snapshot={snapshot}";
                AppLog.Info("GridLayout", "AddProductoVentaTrace", evento, resultado: "TRACE", extra:
                    new Dictionary<string, string>
                    {
                        ["GridKey"] = gridKey,
                        ["Snapshot"] = snapshot
                    });
            }
            catch
            {
            }
        }

        /// <summary>
        /// The snapshot lists the columns in display order as header, rendered width and width
        /// unit, e.g. "N°:60:Pixel, Artículo:240.5:Star".
        /// </summary>
        private string BuildGridResultadosTraceSnapshot()
        {
            return string.Join(", ", gridResultados.Columns
                .OrderBy(c => c.DisplayIndex)
                .Select(c =>
                {
                    var header = c.Header?.ToString() ?? "<null>";
                    return $"{header}:{c.ActualWidth:0.##}:{c.Width.UnitType}";
                }));
        }

        /// <summary>
        /// Variant columns take their headers from the configured attribute labels and are shown
        /// only when variants are enabled. ApplyColumnPreferences then applies the user's hidden
        /// list on top.
        /// </summary>
        private void AplicarColumnasVariantes()
        {
            if (colAtributo1 != null)
            {
                colAtributo1.Header = VariantModeHelper.GetAttribute1Label();
                colAtributo1.Visibility = _variantesHabilitadas ? Visibility.Visible : Visibility.Collapsed;
            }

            if (colAtributo2 != null)
            {
                colAtributo2.Header = VariantModeHelper.GetAttribute2Label();
                colAtributo2.Visibility = _variantesHabilitadas ? Visibility.Visible : Visibility.Collapsed;
            }

            ApplyColumnPreferences();
        }

        /// <summary>
        /// Builds the option list once. The ids are the keys stored in
        /// AddProductoVentaColumnasOcultas, so renaming an id stops an earlier saved hidden state
        /// for that column from applying.
        /// </summary>
        private void InitializeColumnOptions()
        {
            if (_columnOptions.Count > 0)
                return;

            AddColumnOption(colImagen, "Imagen", "Imagen");
            AddColumnOption(colId, "Id", "N°");
            AddColumnOption(colArticulo, FocusArticuloSettingValue, "Artículo");
            AddColumnOption(colCodigoBarra, "CodigoBarra", "Código de barras");
            AddColumnOption(colMarca, "Marca", "Marca");
            AddColumnOption(colCategoria, "Categoria", "Categoría");
            AddColumnOption(colAtributo1, "Atributo1", VariantModeHelper.GetAttribute1Label(), requiresVariants: true);
            AddColumnOption(colAtributo2, "Atributo2", VariantModeHelper.GetAttribute2Label(), requiresVariants: true);
            AddColumnOption(colPrecioVenta, "PrecioVenta", "P. Venta", forceVisibleWhenInlinePriceEdit: true);
            AddColumnOption(colCantidad, "Cantidad", "Cantidad");
        }

        /// <summary>
        /// Columns missing from the template are skipped, so later loops can use option.Column
        /// without null checks.
        /// </summary>
        private void AddColumnOption(
            DataGridColumn column,
            string id,
            string displayName,
            bool defaultVisible = true,
            bool requiresVariants = false,
            bool forceVisibleWhenInlinePriceEdit = false)
        {
            if (column == null)
                return;

            _columnOptions.Add(new ColumnVisibilityOption(
                id,
                displayName,
                column,
                defaultVisible,
                requiresVariants,
                forceVisibleWhenInlinePriceEdit));
        }

        /// <summary>
        /// Parses the saved hidden ids: split on comma or semicolon, trimmed, and compared ignoring
        /// case. " imagen ; Marca,," yields {imagen, Marca}, which matches "Imagen". Null or blank
        /// input gives an empty set.
        /// </summary>
        private static HashSet<string> ParseHiddenColumns(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            return new HashSet<string>(
                raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the ids trimmed, without blanks and without case-insensitive repeats, joined by
        /// commas: ["Marca", "marca ", " "] becomes "Marca".
        /// </summary>
        private static string SerializeHiddenColumns(IEnumerable<string> identifiers)
        {
            return string.Join(",",
                identifiers
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Select(id => id.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase));
        }

        private void SaveHiddenColumns(IEnumerable<string> hiddenColumns)
        {
            Settings.Default.AddProductoVentaColumnasOcultas = SerializeHiddenColumns(hiddenColumns);
            UserSettingsSaveHelper.TrySave("AddProductoVenta.ColumnasOcultas");
        }

        /// <summary>
        /// Decides visibility for each column. A variant column is hidden when variants are off;
        /// otherwise the price column is forced visible during inline price editing; otherwise the
        /// saved hidden list decides. The method returns early before the grid exists.
        /// </summary>
        private void ApplyColumnPreferences()
        {
            if (gridResultados == null)
                return;

            InitializeColumnOptions();

            var hiddenColumns = ParseHiddenColumns(Settings.Default.AddProductoVentaColumnasOcultas);

            foreach (var option in _columnOptions)
            {
                var isVisible = !hiddenColumns.Contains(option.Id);

                if (option.RequiresVariants && !_variantesHabilitadas)
                    isVisible = false;
                else if (_inlinePriceEdit && option.ForceVisibleWhenInlinePriceEdit)
                    isVisible = true;

                option.Column.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }

            // A current cell on a column that was just hidden is cleared, so keyboard navigation
            // and editing do not stay on a column the user cannot see.
            if (gridResultados.CurrentCell.IsValid
                && gridResultados.CurrentCell.Column is not null
                && gridResultados.CurrentCell.Column.Visibility != Visibility.Visible)
            {
                gridResultados.CurrentCell = new DataGridCellInfo();
            }

            // Invalidation and the layout helper make the grid recompute widths after columns
            // appear or disappear.
            gridResultados.InvalidateMeasure();
            gridResultados.InvalidateVisual();
            DataGridLayoutBehavior.RefreshLayout(gridResultados);
        }

        /// <summary>
        /// Opens the button's own context menu below it on a normal click.
        /// </summary>
        private void BtnConfigurarVista_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.ContextMenu == null)
                return;

            element.ContextMenu.PlacementTarget = element;
            element.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            element.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Offers only configurable columns: variant columns when variants are on, and not the
        /// price column in inline editing, where it is always shown. Each checkbox starts from the
        /// saved hidden list. On OK the new hidden list is saved and applied, then the widths are
        /// reset if requested.
        /// </summary>
        private async void BtnConfigurarColumnas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InitializeColumnOptions();
                var hiddenColumns = ParseHiddenColumns(Settings.Default.AddProductoVentaColumnasOcultas);
                var options = _columnOptions
                    .Where(option => !option.RequiresVariants || _variantesHabilitadas)
                    .Where(option => !_inlinePriceEdit || !option.ForceVisibleWhenInlinePriceEdit)
                    .Select(option => option.CreateSelection(!hiddenColumns.Contains(option.Id)))
                    .ToList();

                if (options.Count == 0)
                {
                    CustomMessageBox.Show(this, "No hay columnas configurables para esta vista.", "Columnas visibles", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var detail = _inlinePriceEdit
                    ? "Elegí qué columnas querés ver. En este modo, la columna de precio permanece visible para poder editarla."
                    : "Elegí qué columnas querés ver en Ingreso múltiple.";
                var window = new ColumnVisibilitySettingsWindow(options, detail, "Columnas de ingreso múltiple", canResetWidths: true) { Owner = this };
                if (window.ShowDialog() != true)
                    return;

                // The saved string is replaced by the hidden ids from this dialog alone, so ids of
                // columns not offered here are not carried over.
                var hidden = window.GetSelections()
                    .Where(selection => !selection.IsVisible)
                    .Select(selection => selection.ColumnId)
                    .ToList();
                SaveHiddenColumns(hidden);
                ApplyColumnPreferences();

                if (window.ResetWidthsRequested)
                {
                    await DataGridLayoutBehavior.ResetPersistedLayoutAsync(gridResultados);
                }
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex, "No se pudo abrir la configuración de columnas:", "Error de interfaz");
            }
        }


        /// <summary>
        /// Selection-only mode: a custom title replaces the default, and the quantity, unit and
        /// scale controls are hidden, with the quantity fixed at "1".
        /// </summary>
        private void AplicarModoSoloSeleccion()
        {
            if (!_selectionOnly)
                return;

            if (!string.IsNullOrWhiteSpace(_selectionOnlyTitle))
                Title = _selectionOnlyTitle;

            if (lblCantidad != null)
                lblCantidad.Visibility = Visibility.Collapsed;

            if (txtCantidad != null)
            {
                txtCantidad.Visibility = Visibility.Collapsed;
                txtCantidad.Text = "1";
            }

            if (cmbUnidadPeso != null)
                cmbUnidadPeso.Visibility = Visibility.Collapsed;

            if (btnLeerBalanza != null)
                btnLeerBalanza.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Sets editing for the mode. Inline price editing allows cell selection and an editable
        /// price column with its own cell style. Otherwise the grid is read-only and selects whole
        /// rows, and any open edit, current cell and cell selection are dropped, with errors from
        /// those calls ignored.
        /// </summary>
        private void AplicarModoEdicionGridResultados()
        {
            if (gridResultados == null)
                return;

            var inlinePriceEdit = _inlinePriceEdit;
            gridResultados.IsReadOnly = !inlinePriceEdit;
            gridResultados.SelectionUnit = inlinePriceEdit
                ? DataGridSelectionUnit.Cell
                : DataGridSelectionUnit.FullRow;

            if (colPrecioVenta != null)
            {
                colPrecioVenta.IsReadOnly = !inlinePriceEdit;
                colPrecioVenta.CellStyle = FindResource(inlinePriceEdit
                    ? "AddProductoPrecioEditableCellStyle"
                    : "AddProductoPrecioBaseCellStyle") as Style;
            }

            if (!inlinePriceEdit)
            {
                try
                {
                    gridResultados.CancelEdit(DataGridEditingUnit.Cell);
                    gridResultados.CancelEdit(DataGridEditingUnit.Row);
                }
                catch
                {
                }

                if (gridResultados.CurrentCell.IsValid)
                    gridResultados.CurrentCell = new DataGridCellInfo();

                try
                {
                    gridResultados.UnselectAllCells();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Inline price mode: the title defaults to "Ver o editar precios" and the hint is shown.
        /// The accept button is hidden and is no longer the default, and the cancel button becomes
        /// "Cerrar", bound to Escape.
        /// </summary>
        private void AplicarModoEdicionPrecioInline()
        {
            if (!_inlinePriceEdit)
                return;

            var titulo = !string.IsNullOrWhiteSpace(_selectionOnlyTitle)
                ? _selectionOnlyTitle
                : "Ver o editar precios";
            Title = titulo;
            if (priceEditHint != null)
                priceEditHint.Visibility = Visibility.Visible;

            if (gridResultados != null)
                AplicarModoEdicionGridResultados();

            if (btnAceptar != null)
            {
                btnAceptar.Visibility = Visibility.Collapsed;
                btnAceptar.IsDefault = false;
            }

            if (btnCancelar != null)
            {
                btnCancelar.Content = "Cerrar";
                btnCancelar.IsCancel = true;
            }
        }

        /// <summary>
        /// Loads the price lists. Active lists are sorted by Orden, where 0 means "use the Id",
        /// then by Id: Id 1 (Orden 0), Id 2 (Orden 1) and Id 3 (Orden 0) get keys 1, 1 and 3, so
        /// the order is 1, 2, 3. With no active list, only list 1 is offered, if it exists.
        /// </summary>
        private async Task CargarListasPreciosAsync()
        {
            try
            {
                var listas = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetListasPreciosAsync(ct),
                    "AddProductoVenta.ListasPrecios",
                    _windowReadCts.Token,
                    2500);
                _listasPrecios = PrecioListaHelper.NormalizeListas(listas).ToList();
                if (_windowReadCts.IsCancellationRequested)
                    return;
                var activas = _listasPrecios
                    .Where(l => l.Activa)
                    .OrderBy(l => l.Orden == 0 ? l.Id : l.Orden)
                    .ThenBy(l => l.Id)
                    .ToList();

                if (activas.Count == 0)
                    activas = _listasPrecios.Where(l => l.Id == 1).ToList();

                ListasPreciosActivas.Clear();
                foreach (var lista in activas)
                    ListasPreciosActivas.Add(lista);

                    // Keeps the requested list when it is active, else the first active one, else
                    // list 1 from all lists. The fields are set directly instead of through the
                    // setter, which returns early on the same id and refreshes the grid itself.
                    var seleccionada = activas.FirstOrDefault(l => l.Id == _listaPrecioSeleccionadaId)
                                  ?? activas.FirstOrDefault()
                                  ?? _listasPrecios.FirstOrDefault(l => l.Id == 1);
                    if (seleccionada != null)
                    {
                        _listaPrecioSeleccionada = seleccionada;
                        _listaPrecioSeleccionadaId = seleccionada.Id;
                        OnPropertyChanged(nameof(ListaPrecioSeleccionada));
                        OnPropertyChanged(nameof(ListaPrecioSeleccionadaId));
                    }

                // One grid refresh after the choice makes the price cells read the selected list.
                OnPropertyChanged(nameof(MostrarSelectorListaPrecio));
                ActualizarHeaderPrecioVenta();
                gridResultados.Items.Refresh();
            }
            catch (OperationCanceledException) when (_windowReadCts.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Header text comes from the selected list in _listasPrecios. Before the lists load, the
        /// lookup gives null and the helper builds the header without a list.
        /// </summary>
        private void ActualizarHeaderPrecioVenta()
        {
            var listaActual = _listasPrecios.FirstOrDefault(l => l.Id == ListaPrecioSeleccionadaId);
            if (colPrecioVenta != null)
                colPrecioVenta.Header = PrecioListaHelper.BuildPrecioHeader("P. Venta", listaActual);
        }

        /// <summary>
        /// Scale settings are read from the user settings when the window loads;
        /// TriggerAutoReadFromScale and LeerBalanza_Click rely on them.
        /// </summary>
        private void CargarConfiguracionBalanza()
        {
            _scaleConfig = ScaleConfigHelper.LoadFromSettings();
        }

        /// <summary>
        /// The automatic read goes through the same click handler, so it shows the same messages.
        /// It is posted at Loaded priority so it runs after the current load work.
        /// </summary>
        private void TriggerAutoReadFromScale()
        {
            if (_scaleConfig == null || !_scaleConfig.Enabled)
                return;

            
            Dispatcher.BeginInvoke(new Action(() => LeerBalanza_Click(btnLeerBalanza, new RoutedEventArgs())),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Reads a weight. Without a service or an enabled configuration, it tells the user where
        /// to turn the scale on. The button is disabled during the read; a missing reading shows
        /// the described failure, and an unstable reading is refused when the setting requires
        /// stability.
        /// </summary>
        private async void LeerBalanza_Click(object sender, RoutedEventArgs e)
        {
            if (_scaleService == null || _scaleConfig == null || !_scaleConfig.Enabled)
            {
                CustomMessageBox.Show("Activá tu balanza en Ajustes → Periféricos para utilizarla.", "Balanza", MessageBoxButton.OK, MessageBoxImage.Information);
                AppLog.Advertencia("Ventas", "LeerBalanza", "Balanza no configurada.", "FALLA");
                return;
            }

            btnLeerBalanza.IsEnabled = false;
            var lectura = await _scaleService.ReadWeightDetailedAsync(_scaleConfig);
            var lectureValue = lectura.Reading;
            btnLeerBalanza.IsEnabled = true;

            if (lectureValue == null)
            {
                CustomMessageBox.Show(
                    ScaleReadMessages.Describe(lectura, _scaleConfig),
                    "Balanza",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                AppLog.Advertencia(
                    "Ventas",
                    "LeerBalanza",
                    "Sin lectura de balanza.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Motivo"] = lectura.Failure.ToString()
                    });
                return;
            }

            if (_scaleConfig.RequireStable && !lectureValue.IsStable)
            {
                CustomMessageBox.Show("El peso esta inestable. Intenta nuevamente.", "Balanza", MessageBoxButton.OK, MessageBoxImage.Warning);
                AppLog.Advertencia("Ventas", "LeerBalanza", "Peso inestable.", "FALLA");
                return;
            }

            // Kilograms are selected before the text is written, so the unit and the value agree.
            // The reading is written in kilograms with up to three decimals under es-AR, so 1.25
            // becomes "1,25".
            cmbUnidadPeso.SelectedIndex = 1; // kg
            // The guard is raised around the write so TextChanged leaves the scale flag alone; the
            // flag itself is set after the write.
            _actualizandoPesoDesdeBalanza = true;
            txtCantidad.Text = lectureValue.WeightKg.ToString("0.###", CultureInfo.GetCultureInfo("es-AR"));
            _pesoDesdeBalanza = true;
            _actualizandoPesoDesdeBalanza = false;
            AppLog.Info(
                "Ventas",
                "LeerBalanza",
                "Lectura de balanza aplicada.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["Peso"] = lectureValue.WeightKg.ToString(CultureInfo.InvariantCulture)
                });
        }

        /// <summary>
        /// Loads or rebinds products. Preloaded mode rebinds the cached list. Paged mode captures
        /// the filters, builds a page query, waits for the price lists, binds the page and updates
        /// paging; a query over 500 ms or a total over 1000 ms is logged as slow. The whole call is
        /// refused while an inline price edit cannot be committed.
        /// </summary>
        public async Task RefreshProductosAsync(bool forceReload = false)
        {
            if (!PrepareGridResultadosForViewChange())
                return;

            var sw = Stopwatch.StartNew();
            long lastMs = 0;
            void Step(string step)
            {
                var now = sw.ElapsedMilliseconds;
                lastMs = now;
            }

            Step("Inicio");

            // A non-forced call while a load runs, such as the Loaded fallback or the first search
            // keystroke, returns and lets the running load bind its result.
            if (_isLoading)
            {
                if (!forceReload)
                {
                    Step("Carga en progreso; se omite");
                    return;
                }

                // Si el usuario pidió recargar (ej. cambió página o filtro), cancelamos la carga en
                // curso para que la nueva empiece con los parámetros actuales. Si no, un tipeo de
                // filtro extremadamente rápido quedaba congelado en la búsqueda anterior.
                try { _loadCts?.Cancel(); } catch { }
            }

            _isLoading = true;
            // Each load gets its own source linked to the caller's token. Storing it in _loadCts
            // lets a later forced load, a barcode Enter or Closed cancel it.
            var loadCts = CancellationTokenSource.CreateLinkedTokenSource(_externalLoadCancellationToken);
            _loadCts = loadCts;
            var token = loadCts.Token;

            try
            {
                if (_usesPreloadedProducts)
                {
                    if (_cachedProductos == null)
                        return;

                    VincularProductosPrecargados(_cachedProductos);
                    Step($"Usando lista precargada: {_cachedProductos.Count}");
                }
                else
                {
                    CaptureFilterSnapshot();
                    _searchTerm = txtBuscar.Text.Trim();
                    // One typed character is too short to search: the grid is emptied and paging
                    // shows "Sin resultados". "a" gives no rows, "ab" is sent as the search term,
                    // and an empty box sends no term.
                    if (_searchTerm.Length == 1)
                    {
                        _totalItems = 0;
                        _currentPage = 1;
                        VincularPagina(Array.Empty<Producto>());
                        ActualizarControlesPaginacion();
                        return;
                    }
                    // Each filter type maps to one query field: "Marca" to Marca, "Categoría" to
                    // Categoria and "Peso" to SoloVentaPorPeso. A page size of 0 asks for all
                    // rows.
                    var query = new StockPageQuery
                    {
                        SearchTerm = _searchTerm.Length >= 2 ? _searchTerm : string.Empty,
                        Marca = _filterTipo == "Marca" ? _filterValor : null,
                        Categoria = _filterTipo == "Categoría" ? _filterValor : null,
                        OcultarSinStock = _filterOcultarSinStock,
                        SoloVentaPorPeso = _filterTipo == "Peso",
                        MostrarDesglose = false,
                        PageNumber = _currentPage,
                        PageSize = _pageSize,
                        IncludeAllRows = _pageSize <= 0
                    };

                    Step($"Consultando página {_currentPage} de productos");
                    var queryWatch = Stopwatch.StartNew();
                    var result = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                        _dbHelper,
                        (db, ct) => db.GetStockPageAsync(query, ct),
                        "AddProductoVenta.ProductosPaginados",
                        token);
                    queryWatch.Stop();
                    // The wait uses the load token, so a cancel still ends it. Binding waits for
                    // the lists so the price cells use the selected list.
                    await _listPricesLoadTask.WaitAsync(token);
                    token.ThrowIfCancellationRequested();
                    // The page reported back is adopted, so a page number adjusted by the query is
                    // the one shown.
                    _currentPage = result.CurrentPage;
                    _totalItems = result.TotalItems;
                    // SourceItems is bound when the result has any; otherwise Items is bound.
                    VincularPagina(result.SourceItems.Count > 0
                        ? result.SourceItems
                        : result.Items);
                    ActualizarControlesPaginacion();
                    Step($"Página cargada: {result.Items.Count}/{result.TotalItems}");
                    if (queryWatch.ElapsedMilliseconds >= 500 || sw.ElapsedMilliseconds >= 1000)
                    {
                        AppLog.Advertencia(
                            "Ventas",
                            "IngresoMultipleCargaLenta",
                            "La carga paginada de productos superó el umbral esperado.",
                            resultado: "LENTO",
                            duracionMs: sw.ElapsedMilliseconds,
                            extra: new Dictionary<string, string>
                            {
                                ["QueryMs"] = queryWatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                                ["SearchLength"] = _searchTerm.Length.ToString(CultureInfo.InvariantCulture),
                                ["Page"] = _currentPage.ToString(CultureInfo.InvariantCulture),
                                ["PageSize"] = _pageSize.ToString(CultureInfo.InvariantCulture),
                                ["TotalItems"] = result.TotalItems.ToString(CultureInfo.InvariantCulture),
                                ["VisibleItems"] = result.Items.Count.ToString(CultureInfo.InvariantCulture),
                                ["MostrarDesglose"] = query.MostrarDesglose ? "1" : "0"
                            });
                    }
                }

                StartThumbnailWarmup();
                Step("Finalizado OK");
            }
            catch (OperationCanceledException)
            {
                Step("Cancelado");
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex, "No se pudieron cargar los productos.", "Agregar producto", logErrors: false);
                Step("Error");
            }
            finally
            {
                // Only the load that still owns _loadCts resets the shared state. If a forced load
                // B cancels load A, A finishes later but leaves _isLoading true for B. The source
                // is disposed in every case.
                if (ReferenceEquals(_loadCts, loadCts))
                {
                    _loadCts = null;
                    _isLoading = false;
                }
                Step("Fin");
                loadCts.Dispose();
            }
        }

        /// <summary>
        /// Queues one focus attempt at Input priority. The attempt is skipped once focus has been
        /// applied. If it fails or the window is not yet visible, the next Activated,
        /// ContentRendered or Loaded queues it again.
        /// </summary>
        private void ScheduleInitialFocus()
        {
            if (_initialFocusApplied || _initialFocusQueued)
                return;

            _initialFocusQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _initialFocusQueued = false;
                if (_initialFocusApplied || !IsLoaded || !IsVisible)
                    return;

                _initialFocusApplied = TryApplyInitialFocus();
            }), DispatcherPriority.Input);
        }

        internal const string FocusArticuloSettingValue = "Articulo";
        internal const string FocusCodigoSettingValue = "Codigo";

        /// <summary>
        /// Only "Codigo", in any case, sends the first focus to the barcode box; null or any other
        /// value means the search box.
        /// </summary>
        internal static bool ShouldFocusCodigo(string? preference)
        {
            return string.Equals(preference, FocusCodigoSettingValue, StringComparison.OrdinalIgnoreCase);
        }

        private void ApplyInitialFocus()
        {
            TryApplyInitialFocus();
        }

        /// <summary>
        /// Returns whether the preferred box really holds keyboard focus. A disabled or hidden
        /// preferred box returns false without a fallback; only an exception falls back to the
        /// search box.
        /// </summary>
        private bool TryApplyInitialFocus()
        {
            try
            {
                var preferredInput = ShouldFocusCodigo(Settings.Default.AddProductoVentaDefaultFocus)
                    ? txtCodigo
                    : txtBuscar;
                if (!preferredInput.IsEnabled || preferredInput.Visibility != Visibility.Visible)
                    return false;

                preferredInput.Focus();
                Keyboard.Focus(preferredInput);
                preferredInput.SelectAll();
                return preferredInput.IsKeyboardFocusWithin;
            }
            catch
            {
                try
                {
                    txtBuscar.Focus();
                    Keyboard.Focus(txtBuscar);
                    txtBuscar.SelectAll();
                    return txtBuscar.IsKeyboardFocusWithin;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// After the focus setting is accepted, the new preference is applied at once.
        /// </summary>
        private void BtnConfigurarFoco_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = new AddProductoVentaFocusSettingsWindow { Owner = this };
                if (window.ShowDialog() == true)
                {
                    ApplyInitialFocus();
                    AppLog.Info("Ventas", "ConfigurarFoco", "Preferencia de foco actualizada.", "OK");
                }
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex, "No se pudo abrir la configuración de foco:", "Error de interfaz");
                AppLog.Error("Ventas", "ConfigurarFoco", "Error al abrir configuracion de foco.", ex, "FALLA");
            }
        }

        /// <summary>
        /// A left click on a row, outside any button in it, moves focus to the quantity box after
        /// the selection changes. This does nothing in selection-only and inline modes.
        /// </summary>
        private void GridResultados_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_selectionOnly || _inlinePriceEdit)
                return;

            if (e.OriginalSource is not DependencyObject source)
                return;

            if (VisualTreeHelpers.FindAncestor<ButtonBase>(source) != null)
                return;

            var row = VisualTreeHelpers.FindAncestor<DataGridRow>(source);
            if (row?.Item is not Producto producto)
                return;

            ScheduleCantidadFocus(producto);
        }

        /// <summary>
        /// Runs at Background priority, after the click has updated the selection. It does nothing
        /// unless the same product is still selected and the quantity box is visible and enabled.
        /// </summary>
        private void ScheduleCantidadFocus(Producto producto)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLoaded
                    || _selectionOnly
                    || _inlinePriceEdit
                    || !ReferenceEquals(gridResultados.SelectedItem, producto)
                    || txtCantidad.Visibility != Visibility.Visible
                    || !txtCantidad.IsEnabled)
                {
                    return;
                }

                txtCantidad.Focus();
                txtCantidad.SelectAll();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Prepares the quantity box for the selected product; in selection-only mode only the
        /// variant prompt state is reset. Products sold by weight get the "Peso/monto:" label and
        /// the unit combo, and the box is cleared unless it holds a scale weight. Other products
        /// hide the unit combo and keep any text: "250" typed for a weight item stays as quantity
        /// 250 after a unit item is selected, while an empty box becomes "1".
        /// </summary>
        private void GridResultados_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridResultados.SelectedItem is Producto producto)
            {
                if (_selectionOnly)
                {
                    _variantSelectionPromptShown = false;
                    _variantSelectionPromptCode = null;
                    return;
                }

                _variantSelectionPromptShown = false;
                _variantSelectionPromptCode = null;
                bool esPeso = !Settings.Default.ModoIndumentaria && producto.VentaPorPeso;
                lblCantidad.Text = esPeso ? "Peso/monto:" : "Cantidad:";

                if (esPeso)
                {
                    if (!_pesoDesdeBalanza || string.IsNullOrWhiteSpace(txtCantidad.Text))
                        txtCantidad.Text = string.Empty;

                    cmbUnidadPeso.Visibility = Visibility.Visible;
                    SeleccionarUnidadPorDefecto();
                    // A scale weight is always in kilograms, so the unit is set back to kg after
                    // the default unit was applied.
                    if (_pesoDesdeBalanza && !string.IsNullOrWhiteSpace(txtCantidad.Text))
                        cmbUnidadPeso.SelectedIndex = 1; // kg
                }
                else
                {
                    _pesoDesdeBalanza = false;
                    cmbUnidadPeso.Visibility = Visibility.Collapsed;
                    if (string.IsNullOrWhiteSpace(txtCantidad.Text))
                        txtCantidad.Text = "1";
                    txtCantidad.ToolTip = null;
                }
                // Focus moves to quantity only when the change came from the grid, so a selection
                // made from the search box does not take focus away from it.
                if (gridResultados.IsKeyboardFocusWithin)
                    ScheduleCantidadFocus(producto);
            }
        }
        /// <summary>
        /// Any user edit means the text is no longer a scale reading.
        /// </summary>
        private void TxtCantidad_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_actualizandoPesoDesdeBalanza)
                return;

            _pesoDesdeBalanza = false;
        }
        private void ActualizarEtiquetaMoneda()
        {
            if (cmbUnidadPesoMoneda == null)
                return;

            cmbUnidadPesoMoneda.Content = ObtenerEtiquetaMonedaActual();
        }

        /// <summary>
        /// Subscriber errors are shown to the user instead of escaping into the accept flow.
        /// </summary>
        private void NotificarProductoAgregado(Producto producto, decimal cantidad)
        {
            try
            {
                ProductoAgregado?.Invoke(this, new ProductoVentaAgregadoEventArgs(producto, cantidad, ListaPrecioSeleccionadaId));
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex, "No se pudo notificar el producto agregado:", "Error de notificación");
            }
        }

        private void NotificarPrecioEditado(IReadOnlyList<int> productoIds, string? codigoBarra, decimal nuevoPrecio)
        {
            try
            {
                PrecioEditado?.Invoke(this, new PrecioProductoEditadoEventArgs(productoIds, codigoBarra, nuevoPrecio, _listaPrecioSeleccionadaId));
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex, "No se pudo notificar la edición del precio:", "Error de notificación");
            }
        }

        /// <summary>
        /// Shows a short message. Calls from other threads are posted to the UI thread, and nothing
        /// happens before load or when the same text is already visible. The host is hidden, the
        /// text set, and the host shown again at Background priority. With two quick messages
        /// numbered 1 and 2, the show queued for 1 sees 2 as current and returns, so only the
        /// second appears.
        /// </summary>
        private void EnqueueSnackbar(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => EnqueueSnackbar(texto)));
                return;
            }

            if (!IsLoaded || SnackbarHost == null || SnackbarText == null)
                return;

            var mensaje = texto.Trim();
            if (SnackbarHost.Visibility == Visibility.Visible
                && string.Equals(SnackbarText.Text, mensaje, StringComparison.Ordinal))
            {
                return;
            }

            var sequence = ++_snackbarSequence;
            _snackbarHideTimer.Stop();
            SnackbarHost.Visibility = Visibility.Collapsed;
            SnackbarText.Text = mensaje;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLoaded || SnackbarHost == null || sequence != _snackbarSequence)
                    return;

                SnackbarHost.Visibility = Visibility.Visible;
                _snackbarHideTimer.Start();
            }), DispatcherPriority.Background);
        }

        private void SnackbarHideTimer_Tick(object? sender, EventArgs e)
        {
            _snackbarHideTimer.Stop();
            if (SnackbarHost == null)
                return;

            SnackbarHost.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The message reads "Agregado: &lt;article&gt; (&lt;quantity&gt;)", with the quantity
        /// formatted as a weight when the product is sold by weight outside clothing mode. A null
        /// product or a quantity of zero or less shows nothing.
        /// </summary>
        private void MostrarProductoAgregadoSnackbar(Producto producto, decimal cantidadAgregada)
        {
            if (producto == null || cantidadAgregada <= 0)
                return;

            var venderPorPeso = producto.VentaPorPeso && !Settings.Default.ModoIndumentaria;
            var nombreProducto = producto.Articulo?.Trim() ?? "Producto";
            var cantidadTexto = PesoHelper.Format(cantidadAgregada, venderPorPeso, true);

            EnqueueSnackbar($"Agregado: {nombreProducto} ({cantidadTexto})");
        }

        private static bool ShouldScopeProductosBySucursal() =>
            SucursalContextHelper.ShouldScopeOperationalDataBySucursal();

        private static int GetScopedProductosSucursalId() =>
            SucursalContextHelper.GetScopedOperationalSucursalId();

        private static string ProductosSucursalClause(string alias = "") =>
            !ShouldScopeProductosBySucursal()
                ? string.Empty
                : $"COALESCE({(string.IsNullOrWhiteSpace(alias) ? string.Empty : alias + ".")}SucursalId, 1) = @SucursalId";

        /// <summary>
        /// Rereads stock with one of three queries, chosen in order. A variant identity (size or
        /// colour set) matches every identity field; otherwise a barcode matches all rows with that
        /// barcode; otherwise article, brand and category are matched among rows without a barcode.
        /// Only positive quantities are summed, so lots of 3, 2 and -1 give 5, and no matching row
        /// gives 0.
        /// </summary>
        private async Task<decimal> ObtenerStockVisibleActualAsync(Producto productoSeleccionado)
        {
            // Productos con variantes (Talle/Color): sumar todos los registros del mismo artículo
            // no sirve para determinar si UN producto concreto tiene stock. Usamos talle/color.
            if (!string.IsNullOrWhiteSpace(productoSeleccionado.Talle) || !string.IsNullOrWhiteSpace(productoSeleccionado.Color))
            {
                var sucursalClauseVariante = ProductosSucursalClause();
                var sqlVariante = @"SELECT CAST(SUM(Cantidad) AS DECIMAL(18,3)) FROM Productos
                    WHERE Articulo=@Art AND IFNULL(Marca,'')=IFNULL(@Marca,'')
                      AND IFNULL(CodigoBarra,'')=IFNULL(@Cod,'')
                      AND IFNULL(Categoria,'')=IFNULL(@Cat,'')
                      AND IFNULL(Talle,'')=IFNULL(@Talle,'')
                      AND IFNULL(Color,'')=IFNULL(@Color,'')
                      AND Cantidad > 0"
                    + (string.IsNullOrWhiteSpace(sucursalClauseVariante) ? string.Empty : " AND " + sucursalClauseVariante);
                return await _dbHelper.ExecuteScalarAsync<decimal?>(
                    sqlVariante,
                    new
                    {
                        Art = productoSeleccionado.Articulo,
                        Marca = productoSeleccionado.Marca ?? string.Empty,
                        Cod = productoSeleccionado.CodigoBarra ?? string.Empty,
                        Cat = productoSeleccionado.Categoria ?? string.Empty,
                        Talle = productoSeleccionado.Talle ?? string.Empty,
                        Color = productoSeleccionado.Color ?? string.Empty,
                        SucursalId = GetScopedProductosSucursalId()
                    },
                    operationName: "ObtenerStockVisibleActualAsync") ?? 0m;
            }

            if (!string.IsNullOrWhiteSpace(productoSeleccionado.CodigoBarra))
            {
                var sucursalClauseCodigo = ProductosSucursalClause();
                var sqlCodigo = @"SELECT CAST(SUM(Cantidad) AS DECIMAL(18,3))
                                           FROM Productos
                                           WHERE CodigoBarra = @CodigoBarra
                                             AND Cantidad > 0"
                    + (string.IsNullOrWhiteSpace(sucursalClauseCodigo) ? string.Empty : " AND " + sucursalClauseCodigo);
                return await _dbHelper.ExecuteScalarAsync<decimal?>(
                    sqlCodigo,
                    new { CodigoBarra = productoSeleccionado.CodigoBarra, SucursalId = GetScopedProductosSucursalId() },
                    operationName: "ObtenerStockVisibleActualAsync") ?? 0m;
            }

            // Rows with a barcode are excluded here, so this sum covers only products identified
            // by article, brand and category.
            var sucursalClauseArticulo = ProductosSucursalClause();
            var sqlArticulo = @"SELECT CAST(SUM(Cantidad) AS DECIMAL(18,3))
                                         FROM Productos
                                         WHERE Articulo = @Articulo
                                           AND IFNULL(Marca,'') = IFNULL(@Marca,'')
                                           AND IFNULL(Categoria,'') = IFNULL(@Categoria,'')
                                           AND (CodigoBarra IS NULL OR CodigoBarra = '')
                                           AND Cantidad > 0"
                + (string.IsNullOrWhiteSpace(sucursalClauseArticulo) ? string.Empty : " AND " + sucursalClauseArticulo);
            var total = await _dbHelper.ExecuteScalarAsync<decimal?>(
                sqlArticulo,
                new
                {
                    Articulo = productoSeleccionado.Articulo,
                    Marca = productoSeleccionado.Marca ?? string.Empty,
                    Categoria = productoSeleccionado.Categoria ?? string.Empty,
                    SucursalId = GetScopedProductosSucursalId()
                },
                operationName: "ObtenerStockVisibleActualAsync");

            return total ?? 0m;
        }

        /// <summary>
        /// After an add, waits 120 ms when asked to (the accept flow asks after a delegate add),
        /// then rereads the stock; a failed read leaves the shown stock unchanged. Negative totals
        /// show as 0, and the view refresh reapplies the filter, so a product that reached 0
        /// disappears while items without stock are hidden.
        /// </summary>
        private async Task ActualizarStockVisibleDespuesDeAgregarAsync(Producto productoSeleccionado, bool esperarCommitExterno = false)
        {
            if (productoSeleccionado == null)
                return;

            if (esperarCommitExterno)
                await Task.Delay(120);

            decimal stockActual;
            try
            {
                stockActual = await ObtenerStockVisibleActualAsync(productoSeleccionado);
            }
            catch (Exception)
            {
                return;
            }

            var stockNormalizado = Math.Max(0m, stockActual);
            productoSeleccionado.Cantidad = stockNormalizado;

            _view?.Refresh();
        }
        /// <summary>
        /// Resets the window for the next product in keep-open mode. Clearing the search box also
        /// starts the debounced search, and in paged mode RefreshFilterView reloads page 1.
        /// </summary>
        private void PrepararVentanaParaNuevoIngreso()
        {
            Resultado = null;
            txtBuscar.Clear();
            txtCodigo.Clear();
            txtCantidad.Text = "1";
            gridResultados.SelectedItem = null;
            RefreshFilterView();
            ApplyInitialFocus();
        }
        /// <summary>
        /// Only "USD" (any case, trimmed) is shown as USD; every other currency id shows "$".
        /// </summary>
        private static string ObtenerEtiquetaMonedaActual()
        {
            var monedaActual = Settings.Default.MonedaId?.Trim().ToUpperInvariant() ?? string.Empty;
            return monedaActual == "USD" ? "USD" : "$";
        }

        /// <summary>
        /// Factor that turns an amount into local money: 1 for non-USD, or the configured rate for
        /// USD. A rate of 0 or below gives null, which blocks selling by amount.
        /// </summary>
        private static decimal? ObtenerFactorConversionMoneda()
        {
            var monedaActual = Settings.Default.MonedaId?.Trim().ToUpperInvariant() ?? string.Empty;

            if (monedaActual == "USD")
            {
                var cotizacion = Settings.Default.MonedaCotizacion;
                return cotizacion <= 0 ? null : cotizacion;
            }

            return 1m;
        }
        /// <summary>
        /// Restores the last unit. The stored money marker picks the third item and "kg" (any case)
        /// the second; anything else, including a missing setting read as "g", picks the first.
        /// </summary>
        private void SeleccionarUnidadPorDefecto()
        {
            ActualizarEtiquetaMoneda();

            var ultimaUnidad = Settings.Default.LastPesoUnidad ?? "g";
            if (ultimaUnidad == MoneyUnidadSettingValue)
                cmbUnidadPeso.SelectedIndex = 2;
            else if (ultimaUnidad.Equals("kg", StringComparison.OrdinalIgnoreCase))
                cmbUnidadPeso.SelectedIndex = 1;
            else
                cmbUnidadPeso.SelectedIndex = 0;

            ActualizarTooltipCantidad();
        }

        /// <summary>
        /// Changes made while the combo is hidden do not touch the tooltip.
        /// </summary>
        private void CmbUnidadPeso_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbUnidadPeso.Visibility != Visibility.Visible)
                return;

            ActualizarTooltipCantidad();
        }

        /// <summary>
        /// The tooltip follows the unit text: text matching the currency label asks for an amount,
        /// "kg" asks for kilograms, and anything else asks for grams.
        /// </summary>
        private void ActualizarTooltipCantidad()
        {
            if (cmbUnidadPeso.Visibility != Visibility.Visible)
                return;

            var seleccionado = (cmbUnidadPeso.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "g";
            if (seleccionado == ObtenerEtiquetaMonedaActual())
                txtCantidad.ToolTip = $"Ingresá el monto en {seleccionado}.";
            else if (seleccionado.Equals("kg", StringComparison.OrdinalIgnoreCase))
                txtCantidad.ToolTip = "Ingresá el peso en kilogramos.";
            else
                txtCantidad.ToolTip = "Ingresá el peso en gramos.";
        }

        private void ChkOcultarSinStock_Changed(object sender, RoutedEventArgs e) => RefreshFilterView();
        /// <summary>
        /// Toggles the filter panel and its button text together.
        /// </summary>
        private void BtnMostrarFiltros_Click(object sender, RoutedEventArgs e)
        {
            bool visible = panelFiltros.Visibility != Visibility.Visible;
            panelFiltros.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            btnMostrarFiltros.Content = visible ? "Ocultar filtros" : "Filtros";
        }
        /// <summary>
        /// Applying filters goes through RefreshFilterView, which reloads page 1 in paged mode.
        /// </summary>
        private void BtnAplicarFiltro_Click(object sender, RoutedEventArgs e)
        {
            RefreshFilterView();
            AppLog.Info(
                "Ventas",
                "FiltrarProductos",
                "Filtro aplicado en agregar producto.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["Tipo"] = cmbFiltroTipo.SelectedItem?.ToString(),
                    ["Valor"] = cmbFiltroValor.SelectedItem?.ToString()
                });
        }
        private void BtnLimpiarFiltro_Click(object sender, RoutedEventArgs e)
        {
            cmbFiltroTipo.SelectedIndex = 0;
            cmbFiltroValor.Clear();
            RefreshFilterView();
            AppLog.Info("Ventas", "FiltrarProductos", "Filtros limpiados en agregar producto.", "OK");
        }

        /// <summary>
        /// Fills the value list for the chosen type without applying it. Brands and categories come
        /// from the database once per window, limited to the current branch, sorted and without
        /// blank values. A load error is shown and leaves the list empty; other types disable the
        /// value combo.
        /// </summary>
        private async void CmbFiltroTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ValoresFiltroDisponibles.Clear();
            cmbFiltroValor.Clear();

            // cmbFiltroTipo.SelectedItem es un string en FiltrosDisponibles
            string tipoSeleccionado = cmbFiltroTipo.SelectedItem as string;

            if (tipoSeleccionado == "Marca")
            {
                if (!_filtroCache.TryGetValue("Marca", out var marcas))
                {
                    try
                    {
                        var sucursalClause = ProductosSucursalClause();
                        var sqlMarcas = "SELECT DISTINCT Marca FROM Productos WHERE Marca IS NOT NULL AND Marca <> ''"
                            + (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : " AND " + sucursalClause)
                            + " ORDER BY Marca";

                        var lista = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                            _dbHelper,
                            (db, ct) => db.QueryAsync<string>(sqlMarcas, new { SucursalId = GetScopedProductosSucursalId() }, ct),
                            "AddProductoVenta.CargarMarcasFiltro");
                        marcas = lista.ToList();
                        _filtroCache["Marca"] = marcas;
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.Show(ErrorReportHelper.DescribeForUser(ex, "Error obteniendo marcas: " + ex.Message));
                    }
                }
                if (marcas != null)
                {
                    foreach (var m in marcas)
                        ValoresFiltroDisponibles.Add(m);
                    cmbFiltroValor.IsEnabled = true;
                }
            }
            else if (tipoSeleccionado == "Categoría")
            {
                if (!_filtroCache.TryGetValue("Categoría", out var marcas))
                {
                    try
                    {
                        var sucursalClause = ProductosSucursalClause();
                        var sqlCategorias = "SELECT DISTINCT Categoria FROM Productos WHERE Categoria IS NOT NULL AND Categoria <> ''"
                            + (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : " AND " + sucursalClause)
                            + " ORDER BY Categoria";
                        var lista = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                            _dbHelper,
                            (db, ct) => db.QueryAsync<string>(sqlCategorias, new { SucursalId = GetScopedProductosSucursalId() }, ct),
                            "AddProductoVenta.CargarCategoriasFiltro");
                        // materializamos la lista para poder almacenarla en el caché y luego iterar
                        marcas = lista.ToList();
                        _filtroCache["Categoría"] = marcas;
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.Show(ErrorReportHelper.DescribeForUser(ex, "Error obteniendo categorías: " + ex.Message));
                    }
                }
                if (marcas != null)
                {
                    foreach (var c in marcas)
                        ValoresFiltroDisponibles.Add(c);
                    cmbFiltroValor.IsEnabled = true;
                }
            }
            else
            {
                cmbFiltroValor.IsEnabled = false;
            }
        }

        /// <summary>
        /// Copies the filter controls into fields so one load or filter pass uses a single
        /// consistent set, and writes the summary. With the checkbox on and category "Bebidas", it
        /// reads "Sólo con stock · Categoría: Bebidas". A brand or category type without a value
        /// adds no chip.
        /// </summary>
        private void CaptureFilterSnapshot()
        {
            _filterOcultarSinStock = chkOcultarSinStock.IsChecked == true;
            _filterTipo = cmbFiltroTipo.SelectedItem as string;
            _filterValor = cmbFiltroValor.SelectedItem as string;

            var chips = new List<string>();
            if (_filterOcultarSinStock)
                chips.Add("Sólo con stock");
            if (_filterTipo == "Peso")
                chips.Add("Venta por peso");
            else if ((_filterTipo is "Marca" or "Categoría") && !string.IsNullOrWhiteSpace(_filterValor))
                chips.Add($"{_filterTipo}: {_filterValor}");

            ActiveFilterSummary.Text = chips.Count == 0
                ? "Sin filtros avanzados · La búsqueda se aplica al escribir."
                : string.Join(" · ", chips);
        }

        /// <summary>
        /// Guards every rebind or refresh of the grid. Outside inline price editing it always
        /// allows the change, and during a save it refuses. Otherwise a pending price edit must
        /// commit; if it cannot, the typed text stays and a message asks the user to fix or cancel
        /// it.
        /// </summary>
        private bool PrepareGridResultadosForViewChange()
        {
            if (!_inlinePriceEdit)
                return true;

            if (_guardandoPrecioInline)
                return false;

            if (!DataGridEditDismissBehavior.FinalizePendingEditsSafely(gridResultados))
            {
                EnqueueSnackbar("Corregí el precio o cancelá su edición con Escape antes de cambiar el listado. Lo ingresado se conserva.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reapplies the filters. Paged mode restarts at page 1 with a forced reload that is not
        /// awaited. Preloaded mode returns without a view; otherwise it captures the filters and
        /// search text and puts the view back if a barcode search had replaced the grid source with
        /// a plain list. It then refreshes and warms thumbnails.
        /// </summary>
        private void RefreshFilterView()
        {
            if (!PrepareGridResultadosForViewChange())
                return;

            if (!_usesPreloadedProducts)
            {
                // Los filtros se aplican en la consulta paginada: se vuelve a pedir la página 1.
                _currentPage = 1;
                _ = RefreshProductosAsync(forceReload: true);
                return;
            }

            if (_view == null)
                return;

            CaptureFilterSnapshot();
            _searchTerm = txtBuscar.Text.Trim();
            if (gridResultados.ItemsSource != _view)
                gridResultados.ItemsSource = _view;

            _view.Refresh();
            StartThumbnailWarmup();
        }

        /// <summary>
        /// Starts one batch of thumbnail loads for the current view when the image column is shown
        /// and the low-resource mode is off. The previous batch is cancelled first. The batch takes
        /// at most twelve products with an image URL or path that is not cached yet.
        /// </summary>
        private void StartThumbnailWarmup()
        {
            if (colImagen is not { Visibility: Visibility.Visible } ||
                UiRenderSafetyHelper.IsResourceConstrainedModeEnabled)
            {
                return;
            }

            try
            {
                _thumbnailWarmupCts?.Cancel();
            }
            catch
            {
            }

            var itemsActuales = _view?.Cast<object?>().OfType<Producto>() ?? Enumerable.Empty<Producto>();
            var productos = itemsActuales
                .Where(p => p is not null &&
                            (!string.IsNullOrWhiteSpace(p!.ImagenUrl) || !string.IsNullOrWhiteSpace(p.ImagenPath)) &&
                            !ProductThumbnailConverter.IsCached(p!.ImagenUrl, p.ImagenPath))
                .Take(ThumbnailWarmupBatchLimit)
                .ToList();
            if (productos.Count == 0)
                return;

            var cts = new CancellationTokenSource();
            _thumbnailWarmupCts = cts;
            _ = WarmVisibleThumbnailsAsync(productos, cts);
        }

        /// <summary>
        /// Resolves the batch two at a time, then asks on the UI thread for one debounced grid
        /// refresh. Cancellation ends it quietly. The field is cleared only if no newer batch has
        /// replaced it, and this batch's source is disposed here.
        /// </summary>
        private async Task WarmVisibleThumbnailsAsync(IReadOnlyList<Producto> productos, CancellationTokenSource warmupCts)
        {
            var cancellationToken = warmupCts.Token;
            try
            {
                using var gate = new SemaphoreSlim(ThumbnailWarmupParallelism);
                await Task.WhenAll(productos.Select(async producto =>
                {
                    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        await ProductThumbnailConverter.ResolveAsync(producto.ImagenUrl, producto.ImagenPath).ConfigureAwait(false);
                    }
                    finally
                    {
                        gate.Release();
                    }
                })).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                        RequestThumbnailGridRefresh();
                }, DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                if (ReferenceEquals(_thumbnailWarmupCts, warmupCts))
                    _thumbnailWarmupCts = null;
                warmupCts.Dispose();
            }
        }

        /// <summary>
        /// The preloaded bind keeps the local filter on, then RefreshFilterView applies the current
        /// filter values.
        /// </summary>
        void VincularProductosPrecargados(IEnumerable<Producto> productos)
        {
            var productosFinales = FiltrarPadreSiHayVariantes(productos, _variantesHabilitadas);
            VincularProductos(productosFinales, aplicarFiltroLocal: true);
            RefreshFilterView();
        }

        /// <summary>
        /// Database pages are already filtered by the query, so the view gets no local filter.
        /// </summary>
        void VincularPagina(IEnumerable<Producto> productos)
        {
            var productosFinales = FiltrarPadreSiHayVariantes(productos, _variantesHabilitadas);
            VincularProductos(productosFinales, aplicarFiltroLocal: false);
        }

        /// <summary>
        /// Rebinds the grid. A new list sorted by Id descending gets its default view, with the
        /// sort and filter set in one deferred refresh, and the selection is cleared. The rebind is
        /// refused while a pending price edit cannot commit.
        /// </summary>
        void VincularProductos(IEnumerable<Producto> productos, bool aplicarFiltroLocal)
        {
            if (!PrepareGridResultadosForViewChange())
                return;

            // Re-ordenamos descendente primero
            _cachedVista = productos
                .OrderByDescending(p => p.Id)
                .ToList();

            _view = CollectionViewSource.GetDefaultView(_cachedVista);

            using (_view.DeferRefresh())
            {
                _view.SortDescriptions.Clear();
                _view.SortDescriptions.Add(
                    new SortDescription("Id", ListSortDirection.Descending));
                _view.Filter = aplicarFiltroLocal ? ApplyViewFilter : null;
            }

            gridResultados.ItemsSource = _view;
            gridResultados.SelectedItem = null;

            foreach (var col in gridResultados.Columns)
            {
                if (col.SortMemberPath == "Id")
                    col.SortDirection = ListSortDirection.Descending;
                else
                    col.SortDirection = null;
            }
        }

        /// <summary>
        /// The guard keeps the initial selection of 50 from starting a load.
        /// </summary>
        private void InicializarPaginacion()
        {
            _updatingPaginationControls = true;
            try
            {
                cmbFilasPorPagina.ItemsSource = PageSizeOptions;
                cmbFilasPorPagina.SelectedValuePath = "Value";
                cmbFilasPorPagina.SelectedValue = _pageSize;
            }
            finally
            {
                _updatingPaginationControls = false;
            }

            ActualizarControlesPaginacion();
        }

        /// <summary>
        /// Page count from the last total: 0 items give 1 page, 101 items at 50 per page give 3,
        /// and showing all rows gives 1.
        /// </summary>
        private int TotalPages => _pageSize > 0
            ? Math.Max(1, (int)Math.Ceiling((double)_totalItems / _pageSize))
            : 1;

        /// <summary>
        /// Clamps the page, lists pages 1 to N, enables paging only when there is a page size, and
        /// writes the summary. With 101 items at 50 per page, page 3 reads "Mostrando 101-101 de
        /// 101" and page 1 reads "Mostrando 1-50 de 101".
        /// </summary>
        private void ActualizarControlesPaginacion()
        {
            if (cmbPaginaActual == null)
                return;

            _updatingPaginationControls = true;
            try
            {
                var totalPages = TotalPages;
                _currentPage = Math.Clamp(_currentPage, 1, totalPages);
                cmbPaginaActual.ItemsSource = Enumerable.Range(1, totalPages).ToList();
                cmbPaginaActual.SelectedItem = _currentPage;
                txtPaginaTotal.Text = $"de {totalPages}";

                var paginado = _pageSize > 0;
                cmbPaginaActual.IsEnabled = paginado;
                btnPaginaAnterior.IsEnabled = paginado && _currentPage > 1;
                btnPaginaSiguiente.IsEnabled = paginado && _currentPage < totalPages;

                if (_totalItems == 0)
                {
                    txtResumenPaginacion.Text = "Sin resultados";
                    return;
                }

                if (!paginado)
                {
                    txtResumenPaginacion.Text = $"Mostrando todo: {_totalItems}";
                    return;
                }

                var desde = (_currentPage - 1) * _pageSize + 1;
                var hasta = Math.Min(_currentPage * _pageSize, _totalItems);
                txtResumenPaginacion.Text = $"Mostrando {desde}-{hasta} de {_totalItems}";
            }
            finally
            {
                _updatingPaginationControls = false;
            }
        }

        /// <summary>
        /// Page changes are ignored in preloaded mode, during a load and when showing all rows. The
        /// target is clamped and an unchanged page does nothing, so "next" on page 3 of 3 clamps 4
        /// back to 3 and stops.
        /// </summary>
        private async Task CambiarPaginaAsync(int pagina)
        {
            if (_usesPreloadedProducts || _isLoading || _pageSize <= 0)
                return;

            var destino = Math.Clamp(pagina, 1, TotalPages);
            if (destino == _currentPage)
                return;

            _currentPage = destino;
            await RefreshProductosAsync(forceReload: true);
        }

        private async void BtnPaginaAnterior_Click(object sender, RoutedEventArgs e)
        {
            await CambiarPaginaAsync(_currentPage - 1);
        }

        private async void BtnPaginaSiguiente_Click(object sender, RoutedEventArgs e)
        {
            await CambiarPaginaAsync(_currentPage + 1);
        }

        /// <summary>
        /// A new page size restarts at page 1; changes made by code and the same size are ignored.
        /// </summary>
        private async void CmbFilasPorPagina_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingPaginationControls
                || cmbFilasPorPagina.SelectedValue is not int pageSize
                || pageSize == _pageSize)
            {
                return;
            }

            _pageSize = pageSize;
            _currentPage = 1;
            await RefreshProductosAsync(forceReload: true);
        }

        private async void CmbPaginaActual_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingPaginationControls || cmbPaginaActual.SelectedItem is not int pagina)
                return;

            await CambiarPaginaAsync(pagina);
        }

        /// <summary>
        /// Enter applies a typed page number, and Handled keeps the combo from processing the key
        /// itself.
        /// </summary>
        private async void CmbPaginaActual_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            e.Handled = true;
            await AplicarPaginaEscritaAsync();
        }

        /// <summary>
        /// Leaving the page combo applies a typed number, as Enter does.
        /// </summary>
        private async void CmbPaginaActual_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            await AplicarPaginaEscritaAsync();
        }

        /// <summary>
        /// A typed number goes through CambiarPaginaAsync and its clamping, while text such as
        /// "abc" restores the combo to the current page.
        /// </summary>
        private async Task AplicarPaginaEscritaAsync()
        {
            if (_updatingPaginationControls || _pageSize <= 0)
                return;

            if (int.TryParse(cmbPaginaActual.Text, out var pagina))
                await CambiarPaginaAsync(pagina);
            else
                ActualizarControlesPaginacion();
        }

        /// <summary>
        /// Each realised row starts a warmup for its own thumbnail, which covers rows beyond the
        /// first batch.
        /// </summary>
        private void GridResultados_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row?.Item is Producto producto)
                _ = WarmThumbnailForRowAsync(producto);
        }

        /// <summary>
        /// Uses the same conditions as the batch warmup. The thumbnail is resolved without
        /// returning to the UI context, then a grid refresh is requested on the dispatcher.
        /// Failures are caught so a missing image does not affect the grid.
        /// </summary>
        private async Task WarmThumbnailForRowAsync(Producto producto)
        {
            try
            {
                if (producto == null
                    || colImagen is not { Visibility: Visibility.Visible }
                    || UiRenderSafetyHelper.IsResourceConstrainedModeEnabled
                    || (string.IsNullOrWhiteSpace(producto.ImagenUrl) && string.IsNullOrWhiteSpace(producto.ImagenPath))
                    || ProductThumbnailConverter.IsCached(producto.ImagenUrl, producto.ImagenPath))
                {
                    return;
                }

                await ProductThumbnailConverter.ResolveAsync(producto.ImagenUrl, producto.ImagenPath).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(RequestThumbnailGridRefresh, DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Marks a refresh as pending and restarts the 180 ms timer, so many thumbnails finishing
        /// together cause one Items.Refresh.
        /// </summary>
        private void RequestThumbnailGridRefresh()
        {
            if (!IsLoaded || gridResultados == null)
                return;

            _pendingThumbnailRefresh = true;
            _thumbnailRefreshDebounce.Stop();
            _thumbnailRefreshDebounce.Start();
        }

        /// <summary>
        /// If the grid throws InvalidOperationException on refresh, the refresh is requested again
        /// for the next tick.
        /// </summary>
        private void ThumbnailRefreshDebounce_Tick(object? sender, EventArgs e)
        {
            _thumbnailRefreshDebounce.Stop();
            if (!_pendingThumbnailRefresh || !IsLoaded || gridResultados == null)
                return;

            _pendingThumbnailRefresh = false;
            try
            {
                gridResultados.Items.Refresh();
            }
            catch (InvalidOperationException)
            {
                RequestThumbnailGridRefresh();
            }
        }

        // ★ Filtrado por tipo y valor, stock y texto libre
        bool ApplyViewFilter(object obj)
        {
            // View filter for preloaded mode, checked in order. Non-products are hidden, and so is
            // stock of 0 or less when requested. A search term must have two or more characters
            // and match keywords in article, brand, barcode, category, size or colour, so "a"
            // hides every row. Then brand or category must match exactly, ignoring case, or the
            // weight flag must be set. A brand or category type without a value filters nothing.
            if (!(obj is Producto p))
                return false;

            // 1) Stock = 0
            if (_filterOcultarSinStock && p.Cantidad <= 0)
                return false;

            if (!string.IsNullOrEmpty(_searchTerm))
            {
                if (_searchTerm.Length < 2)
                    return false;
                if (!ProductKeywordSearchHelper.Matches(_searchTerm,
                        p.Articulo, p.Marca, p.CodigoBarra, p.Categoria, p.Talle, p.Color))
                    return false;
            }

            // 3) Marca exacta
            if (_filterTipo == "Marca" && !string.IsNullOrEmpty(_filterValor))
                return string.Equals(p.Marca, _filterValor, StringComparison.OrdinalIgnoreCase);

            // 4) Categoría exacta
            if (_filterTipo == "Categoría" && !string.IsNullOrEmpty(_filterValor))
                return string.Equals(p.Categoria, _filterValor, StringComparison.OrdinalIgnoreCase);

            // 5) Peso
            if (_filterTipo == "Peso")
                return p.VentaPorPeso;

            return true;
        }

        /// <summary>
        /// Applies the stock, brand, category and weight filters, but not the search text, to
        /// barcode search results. The result is deferred: its conditions read the snapshot fields
        /// when enumerated, so a later CaptureFilterSnapshot changes what it yields.
        /// </summary>
        IEnumerable<Producto> AplicarFiltros(IEnumerable<Producto> productos)
        {
            CaptureFilterSnapshot();
            IEnumerable<Producto> q = productos;

            if (_filterOcultarSinStock)
                q = q.Where(p => p.Cantidad > 0);

            if (_filterTipo == "Marca" && !string.IsNullOrEmpty(_filterValor))
                q = q.Where(p => string.Equals(p.Marca, _filterValor, StringComparison.OrdinalIgnoreCase));
            else if (_filterTipo == "Categoría" && !string.IsNullOrEmpty(_filterValor))
                q = q.Where(p => string.Equals(p.Categoria, _filterValor, StringComparison.OrdinalIgnoreCase));
            else if (_filterTipo == "Peso")
                q = q.Where(p => p.VentaPorPeso);

            return q;
        }

        /// <summary>
        /// Merges rows so each product shows once; each product is classified once by Id. With
        /// variants off, similar rows are merged by ConsolidarProductosSimilares. With variants on,
        /// rows are grouped by family: a family with variant-classified rows keeps only those, one
        /// per size and colour, and other families keep their non-parent rows merged. A kept row
        /// clones the newest Id with summed stock: size M red with Id 10 (2) and Id 12 (3) becomes
        /// a clone of 12 with 5.
        /// </summary>
        internal static List<Producto> FiltrarPadreSiHayVariantes(IEnumerable<Producto>? productos, bool variantesHabilitadas)
        {
            var productosLista = productos?.ToList() ?? new List<Producto>();
            if (productosLista.Count == 0)
            {
                return new List<Producto>();
            }

            var idsConHijos = VariantModeHelper.BuildChildParentIds(productosLista);
            var estados = new Dictionary<int, ProductoVariantFamilyState>(productosLista.Count);

            foreach (var producto in productosLista)
            {
                if (!estados.TryGetValue(producto.Id, out _))
                {
                    estados[producto.Id] = VariantModeHelper.Classify(producto, idsConHijos.Contains(producto.Id));
                }
            }

            if (!variantesHabilitadas)
            {
                return ConsolidarProductosSimilares(productosLista).ToList();
            }

            var resultado = new List<Producto>(productosLista.Count);

            foreach (var grupoVariantes in productosLista.GroupBy(p => VarianteFamiliaHelper.BuildGroupKey(p, idsConHijos, NormalizarAgrupador)))
            {
                var varianteValida = grupoVariantes
                    .Where(p =>
                    {
                        if (!estados.TryGetValue(p.Id, out var estado))
                            estado = VariantModeHelper.Classify(p, idsConHijos.Contains(p.Id));

                        return estado == ProductoVariantFamilyState.Variant
                               || estado == ProductoVariantFamilyState.UniqueVariant
                               || estado == ProductoVariantFamilyState.Inconsistent;
                    })
                    .ToList();

                if (varianteValida.Count > 0)
                {
                    var key = varianteValida
                        .GroupBy(v => (NormalizarAgrupador(v.Talle), NormalizarAgrupador(v.Color)));

                    foreach (var variante in key)
                    {
                        var elegido = variante
                            .OrderByDescending(p => p.Id)
                            .First()
                            .Clone();

                        elegido.Cantidad = variante.Sum(p => p.Cantidad);
                        // A blank barcode on the newest row is filled with the first non-blank
                        // barcode in the group.
                        if (string.IsNullOrWhiteSpace(elegido.CodigoBarra))
                        {
                            elegido.CodigoBarra = variante
                                .Select(p => p.CodigoBarra)
                                .FirstOrDefault(cb => !string.IsNullOrWhiteSpace(cb));
                        }

                        resultado.Add(elegido);
                    }

                    continue;
                }

                resultado.AddRange(ConsolidarProductosSimilares(grupoVariantes
                    .Where(p =>
                    {
                        if (!estados.TryGetValue(p.Id, out var estado))
                            estado = VariantModeHelper.Classify(p, idsConHijos.Contains(p.Id));

                        return estado != ProductoVariantFamilyState.Parent;
                    })));
            }

            return resultado;
        }

        /// <summary>
        /// Merges rows whose normalised barcode, article, brand, category, size, colour, weight
        /// flag and parent id all match, so "pan " and "PAN" fall together. The newest Id is
        /// cloned, the stock summed and a blank barcode filled from the group.
        /// </summary>
        private static IEnumerable<Producto> ConsolidarProductosSimilares(IEnumerable<Producto> items)
        {
            return items
                .GroupBy(p => new
                {
                    Barcode = NormalizarAgrupador(p.CodigoBarra),
                    Name = NormalizarAgrupador(p.Articulo),
                    Brand = NormalizarAgrupador(p.Marca),
                    Category = NormalizarAgrupador(p.Categoria),
                    Talle = NormalizarAgrupador(p.Talle),
                    Color = NormalizarAgrupador(p.Color),
                    IsWeightBased = p.VentaPorPeso,
                    ParentId = p.PadreID
                })
                .Select(grp =>
                {
                    var elegido = grp
                        .OrderByDescending(p => p.Id)
                        .First()
                        .Clone();

                    elegido.Cantidad = grp.Sum(p => p.Cantidad);
                    if (string.IsNullOrWhiteSpace(elegido.CodigoBarra))
                    {
                        elegido.CodigoBarra = grp
                            .Select(p => p.CodigoBarra)
                            .FirstOrDefault(cb => !string.IsNullOrWhiteSpace(cb));
                    }

                    return elegido;
                });
        }

        /// <summary>
        /// A row is a variant when it has a parent link or its own variant identity, as judged by
        /// VariantModeHelper.
        /// </summary>
        private static bool EsVariante(Producto producto)
        {
            return VariantModeHelper.HasParentLink(producto) || VariantModeHelper.HasVariantIdentity(producto);
        }

        /// <summary>
        /// Decides whether a row is a parent that acceptance must refuse. It is false when variants
        /// are off or the Id is not positive, and true with the visual parent flag. Otherwise the
        /// parent ids are rebuilt on each call from the preloaded list, or from the view list in
        /// paged mode.
        /// </summary>
        private bool EsPadreConVariantes(Producto producto)
        {
            if (!_variantesHabilitadas || producto == null || producto.Id <= 0)
                return false;

            if (producto.EsProductoPadreVisual)
                return true;

            var idsConHijos = VariantModeHelper.BuildChildParentIds(_cachedProductos ?? _cachedVista ?? Enumerable.Empty<Producto>());
            return VariantModeHelper.IsCanonicalParent(producto, idsConHijos.Contains(producto.Id));
        }

        /// <summary>
        /// Grouping key: null or blank becomes empty, and anything else is trimmed and upper-cased,
        /// so " rojo " gives "ROJO".
        /// </summary>
        private static string NormalizarAgrupador(string? valor)
        {
            return string.IsNullOrWhiteSpace(valor) ? string.Empty : valor.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Two rows show the same product when they are the same family variant or share a
        /// normalised barcode, and also agree on article, brand, category, size, colour, weight
        /// flag and parent id. Two lots with blank barcodes and the same names therefore match.
        /// </summary>
        internal static bool CoincideProductoVisual(Producto producto, Producto referencia)
        {
            return (VarianteFamiliaHelper.MismaVarianteDeLaFamilia(producto, referencia)
                    || NormalizarAgrupador(producto.CodigoBarra) == NormalizarAgrupador(referencia.CodigoBarra))
                   && NormalizarAgrupador(producto.Articulo) == NormalizarAgrupador(referencia.Articulo)
                   && NormalizarAgrupador(producto.Marca) == NormalizarAgrupador(referencia.Marca)
                   && NormalizarAgrupador(producto.Categoria) == NormalizarAgrupador(referencia.Categoria)
                   && NormalizarAgrupador(producto.Talle) == NormalizarAgrupador(referencia.Talle)
                   && NormalizarAgrupador(producto.Color) == NormalizarAgrupador(referencia.Color)
                   && producto.VentaPorPeso == referencia.VentaPorPeso
                   && producto.PadreID == referencia.PadreID;
        }

        /// <summary>
        /// Search typing: after the debounce, it loads once if nothing is bound and no load is
        /// running, then reapplies the filters. The token checks stop the run once the debouncer
        /// cancels it.
        /// </summary>
        private async void TxtBuscar_TextChanged(object s, TextChangedEventArgs e)
            => await _searchDebouncer.RunAsync(async token =>
            {
                if (_view == null && !_isLoading)
                {
                    await RefreshProductosAsync();
                    if (token.IsCancellationRequested)
                        return;
                }

                if (token.IsCancellationRequested)
                    return;

                RefreshFilterView();
            });

        /// <summary>
        /// Enter in the search box: with exactly one visible row, that row is selected, then
        /// acceptance runs. With several rows or none, acceptance uses the current selection or
        /// asks for one.
        /// </summary>
        private void TxtBuscar_KeyDown(object sender, KeyEventArgs e)
        {
            if (_inlinePriceEdit || e.Key != Key.Enter)
                return;

            e.Handled = true;
            if (TryGetSingleVisibleProduct(out var producto))
            {
                if (!(gridResultados.SelectedItem is Producto seleccionado && seleccionado.Id == producto.Id))
                    SeleccionarProductoVisible(producto);
            }

            Aceptar_Click(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// Fallback barcode match. The search text goes to the database, and a result is kept only
        /// when its stored barcode matches one of the candidates generated from the scanned code,
        /// or its normalised form. A code that normalises to empty finds nothing.
        /// </summary>
        private async Task<IEnumerable<Producto>> BuscarPorCodigoNormalizadoAsync(string codigo)
        {
            var normalizadoBuscado = BarcodeLookupHelper.Normalizar(codigo);
            if (normalizadoBuscado.Length == 0)
                return Array.Empty<Producto>();

            var candidatos = BarcodeLookupHelper.GenerarCandidatos(codigo);
            var todosProductos = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.SearchProductosAsync(codigo, ct),
                "AddProductoVenta.BuscarPorCodigo.CodigoNormalizado");
            var resultados = todosProductos
                .Where(p => BarcodeLookupHelper.CoincideConCandidatos(p.CodigoBarra, candidatos, normalizadoBuscado))
                .ToList();

            if (resultados.Count > 0)
            {
                AppLog.Info(
                    "Ventas",
                    "ScanCodigoNormalizado",
                    "El código buscado se encontró normalizando mayúsculas y signos.",
                    "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["CodigoEscaneado"] = codigo,
                        ["CodigoNormalizado"] = normalizadoBuscado,
                        ["ProductosEncontrados"] = resultados.Count.ToString(CultureInfo.InvariantCulture),
                        ["CodigoGuardado"] = resultados[0].CodigoBarra
                    });
            }

            return AplicarFiltros(resultados);
        }

        /// <summary>
        /// Tries each candidate code in order and returns the variants for the first one that finds
        /// any; if none does, the result is empty.
        /// </summary>
        private async Task<IEnumerable<Producto>> BuscarVariantesPorCodigoConCerosAsync(string codigo)
        {
            var candidatos = BarcodeLookupHelper.GenerarCandidatos(codigo);
            foreach (var candidato in candidatos)
            {
                var variantes = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetVariantesAsync(candidato, null, null, null, null, null, false, false, ct),
                    "AddProductoVenta.BuscarPorCodigo.Variantes");
                if (variantes.Any())
                    return variantes;
            }

            return Array.Empty<Producto>();
        }

        /// <summary>
        /// Enter in the barcode box cancels the pending search and the page load before searching,
        /// so neither overwrites the barcode results.
        /// </summary>
        private async void TxtCodigo_KeyDown(object s, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            e.Handled = true;

            var code = txtCodigo.Text.Trim();
            if (string.IsNullOrEmpty(code))
                return;

            _searchDebouncer.Cancel();
            _loadCts?.Cancel(); // detener carga previa

            await BuscarPorCodigoAsync(code);
        }

        /// <summary>
        /// Barcode search: variants by candidate codes, then the filters; if nothing remains, the
        /// normalised fallback; if still nothing, a message. Results without size or colour are
        /// widened to related products of the same article, brand and category when those have size
        /// or colour. The merged rows replace the grid source with a plain list, not the view. A
        /// single row is selected, while several variants ask the user to choose.
        /// </summary>
        private async Task BuscarPorCodigoAsync(string code, bool forceCantidadFocus = false)
        {
            try
            {
                var normalizedCode = code.Trim();

                // 1) Primero buscamos variantes con los candidatos del código
                var resultados = await BuscarVariantesPorCodigoConCerosAsync(code);

                // 2) Aplicamos filtros de stock/marca/categoría/peso
                resultados = AplicarFiltros(resultados);

                if (!resultados.Any())
                {
                    // 3) FALLBACK: buscamos por el código normalizado
                    resultados = await BuscarPorCodigoNormalizadoAsync(code);
                }

                if (!resultados.Any())
                {
                    CustomMessageBox.Show("No existe ese código");
                    return;
                }

                // For example, scanning a code stored only on the base row finds no sizes. The
                // related query by article, brand and category can return the sized rows, which
                // then replace the results after filtering.
                if (!resultados.Any(p => !string.IsNullOrWhiteSpace(p.Talle) || !string.IsNullOrWhiteSpace(p.Color)))
                {
                    var primerMatch = resultados.First();
                    var relacionados = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                        _dbHelper,
                        (db, ct) => db.GetVariantesAsync(
                            null,
                            primerMatch.Articulo,
                            primerMatch.Marca,
                            primerMatch.Categoria,
                            null,
                            null,
                            false,
                            false,
                            ct),
                        "AddProductoVenta.BuscarPorCodigo.Relacionados");

                    if (relacionados.Any(r => !string.IsNullOrWhiteSpace(r.Talle) || !string.IsNullOrWhiteSpace(r.Color)))
                    {
                        resultados = AplicarFiltros(relacionados);
                    }
                }

                var productosFinales = FiltrarPadreSiHayVariantes(resultados, _variantesHabilitadas)
                    .OrderByDescending(p => p.Id)
                    .ToList();

                if (!PrepareGridResultadosForViewChange())
                    return;

                gridResultados.ItemsSource = productosFinales;
                gridResultados.SelectedItem = null;

                if (productosFinales.Count == 0)
                {
                    return;
                }

                var productoSeleccionado = productosFinales[0];
                gridResultados.ScrollIntoView(productoSeleccionado);

                // Several rows that include a variant mean the user must pick one; otherwise the
                // first row is selected directly.
                bool hayVariantesEnCodigo = productosFinales.Count > 1 && productosFinales.Any(EsVariante);

                if (!hayVariantesEnCodigo)
                {
                    gridResultados.SelectedItem = productoSeleccionado;
                    _variantSelectionPromptShown = false;
                    _variantSelectionPromptCode = null;
                }
                else
                {
                    // The prompt appears once per code, compared ignoring case. Scanning the same
                    // code again skips it, and a different code shows it again.
                    var sameCode = string.Equals(_variantSelectionPromptCode, normalizedCode, StringComparison.OrdinalIgnoreCase);
                    if (!_variantSelectionPromptShown || !sameCode)
                    {
                        _variantSelectionPromptShown = true;
                        _variantSelectionPromptCode = normalizedCode;
                        CustomMessageBox.Show("Seleccione una de las variantes disponibles.", "Variantes disponibles", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }

                // Focus goes to the quantity box for a single result; otherwise it goes to the
                // grid so the user can choose.
                if (!_selectionOnly)
                {
                    if (forceCantidadFocus || productosFinales.Count == 1)
                    {
                        txtCantidad.Focus();
                        txtCantidad.SelectAll();
                        return;
                    }
                }

                gridResultados.Focus();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error buscando código: " + ex.Message);
            }
        }

        /// <summary>
        /// One click on a price cell starts editing. The row and cell become current and the grid
        /// scrolls to them, then BeginEdit runs at Input priority, after the click is processed. A
        /// NullReferenceException from BeginEdit cancels the edit. The click is marked handled so
        /// the grid does not process it again.
        /// </summary>
        private void PrecioCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_inlinePriceEdit || _guardandoPrecioInline)
                return;

            if (sender is not DataGridCell cell
                || cell.IsEditing
                || !ReferenceEquals(cell.Column, colPrecioVenta)
                || cell.DataContext is not Producto producto)
            {
                return;
            }

            gridResultados.SelectedItem = producto;
            gridResultados.CurrentCell = new DataGridCellInfo(producto, colPrecioVenta);
            gridResultados.ScrollIntoView(producto, colPrecioVenta);
            cell.Focus();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_guardandoPrecioInline
                    && !cell.IsEditing
                    && cell.DataContext != null)
                {
                    try
                    {
                        gridResultados.BeginEdit();
                    }
                    catch (NullReferenceException)
                    {
                        gridResultados.CancelEdit();
                    }
                }
            }), DispatcherPriority.Input);
            e.Handled = true;
        }

        /// <summary>
        /// The editor opens with the price for the selected list (1500.5 shows as "1500,5"), then
        /// takes focus with all its text selected once input is processed.
        /// </summary>
        private void PrecioEditTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.DataContext is not Producto producto)
                return;

            textBox.Text = PrecioListaHelper.GetPrecioVenta(producto, _listaPrecioSeleccionadaId)
                .ToString("0.##", PrecioEditCulture);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                textBox.Focus();
                textBox.SelectAll();
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// The first click into the editor selects all the text instead of placing the caret; later
        /// clicks behave normally.
        /// </summary>
        private void PrecioEditTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            if (!textBox.IsKeyboardFocusWithin)
            {
                textBox.Focus();
                textBox.SelectAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// A click outside rows, headers, resize thumbs and scroll bars clears the price selection,
        /// at Background priority after the click.
        /// </summary>
        private void RootGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_inlinePriceEdit)
                return;

            if (e.OriginalSource is not DependencyObject source)
                return;

            if (VisualTreeHelpers.FindAncestor<DataGridRow>(source) != null
                || VisualTreeHelpers.FindAncestor<DataGridColumnHeader>(source) != null
                || VisualTreeHelpers.FindAncestor<System.Windows.Controls.Primitives.Thumb>(source) != null
                || VisualTreeHelpers.FindAncestor<System.Windows.Controls.Primitives.ScrollBar>(source) != null)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(ClearInlinePriceSelection), DispatcherPriority.Background);
        }

        /// <summary>
        /// Clearing first commits any pending price edit, and stops if the edit cannot be
        /// committed.
        /// </summary>
        private void ClearInlinePriceSelection()
        {
            if (!_inlinePriceEdit || _guardandoPrecioInline)
                return;

            if (!PrepareGridResultadosForViewChange())
                return;

            if (gridResultados.CurrentCell.IsValid)
                gridResultados.CurrentCell = new DataGridCellInfo();

            try
            {
                gridResultados.UnselectAllCells();
            }
            catch
            {
            }

            gridResultados.UnselectAll();
            gridResultados.SelectedItem = null;
        }

        /// <summary>
        /// Only the price column can be edited, only in inline mode and never during a save.
        /// </summary>
        private void GridResultados_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (!_inlinePriceEdit || _guardandoPrecioInline || !ReferenceEquals(e.Column, colPrecioVenta))
                e.Cancel = true;
        }

        /// <summary>
        /// Saves an edited price. Only commits on the price column count. Text that does not parse,
        /// or a price of 0 or less, cancels the commit and keeps the editor open with a message.
        /// Prices are rounded to 2 decimals away from zero (10.005 becomes 10.01), and an unchanged
        /// price saves nothing.
        /// </summary>
        private async void GridResultados_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            TextBox textBox = null;

            if (!_inlinePriceEdit || _guardandoPrecioInline || !ReferenceEquals(e.Column, colPrecioVenta))
                return;

            if (e.EditAction != DataGridEditAction.Commit)
                return;

            if (e.Row.Item is not Producto producto)
                return;

            textBox = e.EditingElement as TextBox
                ?? VisualTreeHelpers.FindDescendant<TextBox>(e.EditingElement);

            if (textBox == null)
                return;

            if (!NumberParsingHelper.TryParseDecimalFlexible(textBox.Text.Trim(), out var nuevoPrecio) || nuevoPrecio <= 0)
            {
                e.Cancel = true;
                EnqueueSnackbar("Ingresá un precio válido mayor a 0.");
                return;
            }

            nuevoPrecio = Math.Round(nuevoPrecio, 2, MidpointRounding.AwayFromZero);
            var precioActual = Math.Round(PrecioListaHelper.GetPrecioVenta(producto, _listaPrecioSeleccionadaId), 2, MidpointRounding.AwayFromZero);
            if (nuevoPrecio == precioActual)
                return;

            // Yielding lets the grid finish ending the edit before the save disables it.
            await Dispatcher.Yield(DispatcherPriority.Background);
            await GuardarPrecioInlineAsync(producto, nuevoPrecio);
        }

        /// <summary>
        /// Collects every row id that shows the same product, from the preloaded list and the view
        /// list, keeping positive ids without repeats. A merged row that stands for Ids 10 and 12
        /// yields both. The product's own id is the fallback.
        /// </summary>
        private IReadOnlyList<int> ObtenerProductoIdsObjetivoParaPrecio(Producto producto)
        {
            // Edición inline = actualizar el precio del mismo producto en todas las filas que lo repiten.
            var ids = (_cachedProductos ?? Enumerable.Empty<Producto>())
                .Concat(_cachedVista)
                .Where(p => CoincideProductoVisual(p, producto))
                .Select(p => p.Id)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (ids.Count == 0 && producto.Id > 0)
                ids.Add(producto.Id);

            return ids;
        }

        /// <summary>
        /// Writes the new price for the list into every matching row of the preloaded list, the
        /// view list and the grid source (a plain list after a barcode search), and into the edited
        /// row itself, then refreshes the view.
        /// </summary>
        private void ActualizarPrecioLocal(Producto referencia, IReadOnlyCollection<int> idsObjetivo, decimal nuevoPrecio)
        {
            var ids = idsObjetivo.Where(id => id > 0).ToHashSet();

            void Aplicar(System.Collections.IEnumerable? productos)
            {
                if (productos == null)
                    return;

                foreach (var item in productos.OfType<Producto>())
                {
                    if (ids.Contains(item.Id) || CoincideProductoVisual(item, referencia))
                        PrecioListaHelper.SetPrecioVenta(item, _listaPrecioSeleccionadaId, nuevoPrecio);
                }
            }

            Aplicar(_cachedProductos);
            Aplicar(_cachedVista);
            Aplicar(gridResultados.ItemsSource);
            PrecioListaHelper.SetPrecioVenta(referencia, _listaPrecioSeleccionadaId, nuevoPrecio);
            RefrescarVistaPrecios();
        }

        /// <summary>
        /// The view refresh is skipped while an edit is pending, and only the exception raised for
        /// refreshing during an edit is caught.
        /// </summary>
        private void RefrescarVistaPrecios()
        {
            if (_view == null)
                return;

            if (HayEdicionPendienteEnResultados())
                return;

            try
            {
                _view.Refresh();
            }
            catch (InvalidOperationException ex) when (DataGridEditDismissBehavior.IsCollectionViewOperationDuringEditException(ex, nameof(ICollectionView.Refresh)))
            {
                // La fila visible ya se actualizó de forma segura; el refresh de la vista espera
                // a que se confirme o cancele el control de edición nativo.
            }
        }

        /// <summary>
        /// A collection counts as editing when it is adding or editing an item; a source without
        /// IEditableCollectionView never counts.
        /// </summary>
        internal static bool HayEdicionPendienteEnColeccion(object? origen)
        {
            return origen is IEditableCollectionView editable && (editable.IsAddingNew || editable.IsEditingItem);
        }

        private bool HayEdicionPendienteEnResultados()
        {
            return HayEdicionPendienteEnColeccion(_view)
                   || HayEdicionPendienteEnColeccion(gridResultados?.Items);
        }

        /// <summary>
        /// Distinct, trimmed, non-blank barcodes of the updated ids within the current branch; each
        /// one is announced app-wide after a save.
        /// </summary>
        private async Task<IReadOnlyList<string>> ObtenerCodigosBarraObjetivoAsync(IReadOnlyCollection<int> idsObjetivo)
        {
            if (idsObjetivo == null || idsObjetivo.Count == 0)
                return Array.Empty<string>();

            var sucursalClause = ProductosSucursalClause();
            var sql = @"
                SELECT DISTINCT CodigoBarra
                  FROM Productos
                 WHERE Id IN @Ids
                   AND CodigoBarra IS NOT NULL
                   AND CodigoBarra <> ''"
                + (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : " AND " + sucursalClause);
            var codigos = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.QueryAsync<string>(
                    sql,
                    new { Ids = idsObjetivo, SucursalId = GetScopedProductosSucursalId() },
                    ct),
                "AddProductoVenta.ObtenerCodigosBarraObjetivo");

            return codigos
                .Where(codigo => !string.IsNullOrWhiteSpace(codigo))
                .Select(codigo => codigo.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Saves a price for all rows of the same product. The UI is locked with the flag, a
        /// disabled grid and a wait cursor. The database update returns the ids it changed, which
        /// replace the local ids when there are any. The local rows, public results, PrecioEditado
        /// event and one app-wide notice per barcode follow. Errors are shown and logged, and the
        /// lock is always released with the price cell made current again.
        /// </summary>
        private async Task GuardarPrecioInlineAsync(Producto producto, decimal nuevoPrecio)
        {
            var idsObjetivoLocales = ObtenerProductoIdsObjetivoParaPrecio(producto);
            if (idsObjetivoLocales.Count == 0)
            {
                EnqueueSnackbar("No se encontraron productos para actualizar.");
                return;
            }

            _guardandoPrecioInline = true;
            gridResultados.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                var filasMostradas = idsObjetivoLocales.Count;
                var idsActualizados = await _dbHelper.ActualizarPrecioVentaMismoProductoAsync(
                    idsObjetivoLocales,
                    _listaPrecioSeleccionadaId,
                    nuevoPrecio);

                if (idsActualizados.Count > 0)
                    idsObjetivoLocales = idsActualizados;

                ActualizarPrecioLocal(producto, idsObjetivoLocales, nuevoPrecio);

                ProductoIdsEditados = idsObjetivoLocales.ToList();

                NuevoPrecioGuardado = nuevoPrecio;
                HuboEdicionPrecio = true;

                NotificarPrecioEditado(ProductoIdsEditados, producto.CodigoBarra?.Trim(), nuevoPrecio);
                var codigosActualizados = await ObtenerCodigosBarraObjetivoAsync(idsObjetivoLocales);
                foreach (var codigoBarra in codigosActualizados)
                    App.RaiseProductPriceChanged(codigoBarra, nuevoPrecio, _listaPrecioSeleccionadaId);

                var nombre = string.IsNullOrWhiteSpace(producto.Articulo) ? "Producto" : producto.Articulo.Trim();
                // Extra scope text appears only when the database changed more rows than were
                // shown: 2 shown and 5 updated adds the batch text for 5.
                var alcance = idsObjetivoLocales.Count > filasMostradas
                    ? " " + LotesTextos.PrecioActualizado(idsObjetivoLocales.Count)
                    : string.Empty;
                EnqueueSnackbar($"Precio actualizado: {nombre} a {nuevoPrecio.ToString("0.##", PrecioEditCulture)}{alcance}");
                AppLog.Info("Ventas", "EditarPrecio", "Precio actualizado desde selector de ventas.", "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["ProductoIds"] = string.Join(",", idsObjetivoLocales),
                        ["CodigoBarra"] = producto.CodigoBarra,
                        ["Articulo"] = producto.Articulo,
                        ["ListaPrecioId"] = _listaPrecioSeleccionadaId.ToString(CultureInfo.InvariantCulture),
                        ["NuevoPrecio"] = nuevoPrecio.ToString(CultureInfo.InvariantCulture)
                    });
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("No se pudo guardar el precio:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.Error("Ventas", "EditarPrecio", "Error al guardar precio desde selector de ventas.", ex, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["ProductoId"] = producto.Id.ToString(CultureInfo.InvariantCulture),
                        ["CodigoBarra"] = producto.CodigoBarra,
                        ["Articulo"] = producto.Articulo,
                        ["ListaPrecioId"] = _listaPrecioSeleccionadaId.ToString(CultureInfo.InvariantCulture)
                    });
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _guardandoPrecioInline = false;
                gridResultados.IsEnabled = true;
                gridResultados.CurrentCell = new DataGridCellInfo(producto, colPrecioVenta);
                gridResultados.Focus();
            }
        }

        /// <summary>
        /// Starts editing a product's price from a key, a double click or a card. In card view it
        /// first switches to the grid and stops if the switch is refused. BeginEdit runs at Input
        /// priority, and only if the product is still in the grid and no save has started.
        /// </summary>
        private void IniciarEdicionPrecioInline(Producto producto)
        {
            if (!_inlinePriceEdit || _guardandoPrecioInline)
                return;

            // Desde una card, abrir la edición implica trabajar sobre el grid real.
            if (productCards.IsCards && !productCards.SetCards(false, false))
                return;

            gridResultados.SelectedItem = producto;
            gridResultados.CurrentCell = new DataGridCellInfo(producto, colPrecioVenta);
            gridResultados.ScrollIntoView(producto, colPrecioVenta);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_guardandoPrecioInline
                    && gridResultados.Items.Contains(producto))
                {
                    try
                    {
                        gridResultados.Focus();
                        gridResultados.BeginEdit();
                    }
                    catch (NullReferenceException)
                    {
                        gridResultados.CancelEdit();
                    }
                }
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// True only when the current cell is the price cell of a realised row and that cell is
        /// editing; a row scrolled out of view counts as not editing.
        /// </summary>
        private bool EstaEditandoPrecioActual()
        {
            if (gridResultados.CurrentItem is not Producto producto
                || gridResultados.CurrentCell.Column is not DataGridColumn column
                || !ReferenceEquals(column, colPrecioVenta))
            {
                return false;
            }

            if (gridResultados.ItemContainerGenerator.ContainerFromItem(producto) is not DataGridRow row)
                return false;

            var cell = VisualTreeHelpers.FindDescendant<DataGridCell>(row, c => ReferenceEquals(c.Column, colPrecioVenta));
            return cell?.IsEditing == true;
        }

        /// <summary>
        /// Enter in inline mode starts price editing unless a price edit is already open.
        /// Otherwise, with a row selected, it accepts.
        /// </summary>
        private void GridResultados_KeyDown(object sender, KeyEventArgs e)
        {
            if (_inlinePriceEdit)
            {
                if (e.Key == Key.Enter && !_guardandoPrecioInline
                    && gridResultados.SelectedItem is Producto producto
                    && !EstaEditandoPrecioActual())
                {
                    e.Handled = true;
                    IniciarEdicionPrecioInline(producto);
                }

                return;
            }

            if (e.Key != Key.Enter)
                return;

            if (gridResultados.SelectedItem is Producto)
            {
                e.Handled = true;
                Aceptar_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// True only with exactly one visible row. It works both for the filtered view and for the
        /// plain list bound by a barcode search, and reads at most two items.
        /// </summary>
        private bool TryGetSingleVisibleProduct(out Producto producto)
        {
            producto = null;

            IEnumerable<Producto>? productosVisibles = gridResultados.ItemsSource switch
            {
                ICollectionView collectionView => collectionView.Cast<object>().OfType<Producto>(),
                IEnumerable<Producto> productos => productos,
                _ => null
            };

            if (productosVisibles is null)
                return false;

            using var enumerator = productosVisibles.GetEnumerator();
            if (!enumerator.MoveNext())
                return false;

            var first = enumerator.Current;
            if (enumerator.MoveNext())
                return false;

            producto = first;
            return true;
        }

        private void SeleccionarProductoVisible(Producto? producto)
        {
            if (producto == null)
                return;

            gridResultados.SelectedItem = producto;
            gridResultados.CurrentItem = producto;
            gridResultados.ScrollIntoView(producto);
            gridResultados.Focus();
        }

        /// <summary>
        /// Escape closes the window from anywhere, with a false result.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            e.Handled = true;
            CerrarVentanaDeFormaSegura(false);
        }

        /// <summary>
        /// A double click in inline mode starts price editing on the selected row; otherwise it
        /// accepts the selection.
        /// </summary>
        private void GridResultados_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Dentro de una card, los botones se resuelven con el clic único de la tarjeta;
            // el doble clic no debe volver a ejecutarlos.
            if (productCards.IsCards
                && CardGridHost.Ancestor<System.Windows.Controls.Primitives.ButtonBase>(
                    e.OriginalSource as DependencyObject) != null)
            {
                return;
            }

            if (_inlinePriceEdit)
            {
                if (!_guardandoPrecioInline
                    && gridResultados.SelectedItem is Producto producto)
                {
                    e.Handled = true;
                    IniciarEdicionPrecioInline(producto);
                }

                return;
            }

            if (gridResultados.SelectedItem is Producto)
            {
                Aceptar_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// The direct add is used only when a simple delegate exists and the product is not sold by
        /// weight; weight products go through the FIFO delegate.
        /// </summary>
        private bool PuedeUsarAgregadoDirectoRapido(Producto? productoSeleccionado)
        {
            return productoSeleccionado != null
                   && _agregarProductoSimpleAsync != null
                   && !productoSeleccionado.VentaPorPeso;
        }

        // Card de serie: manda el producto al que apunta la tarjeta, no la fila seleccionada, y replica
        // exactamente el resultado de un clic en su fila — no es un atajo paralelo.
        private void CardProductoAction_Click(object sender, RoutedEventArgs e)
        {
            // Selecting the card's product first makes the shared paths below act on that product.
            if (sender is not FrameworkElement card || card.DataContext is not Producto producto)
            {
                return;
            }

            gridResultados.SelectedItem = producto;
            if (_inlinePriceEdit)
            {
                // Clic a la tarjeta = clic en la celda de precio de esa fila: mismo camino que el grid.
                IniciarEdicionPrecioInline(producto);
            }
            else
            {
                // Exactamente el mismo método que “Agregar”, con el producto de la tarjeta.
                Aceptar_Click(sender, e);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Blocks a second Enter or double click while an acceptance is still awaiting.
        /// </summary>
        private bool _procesandoAceptar;
        private bool _cerrada; // Ventana ya cerrada: se ignoran callbacks diferidos tardíos
        /// <summary>
        /// Only cart-session changes, found anywhere in the inner exception chain, are explained
        /// here, and not once the window has closed. The guard is always released.
        /// </summary>
        private async void Aceptar_Click(object s, RoutedEventArgs e)
        {
            if (_procesandoAceptar)
                return;
            _procesandoAceptar = true;
            try
            {
                await AceptarSeleccionActualAsync();
            }
            catch (Exception ex) when (EsSesionDeCarritoCambiada(ex))
            {
                if (_cerrada)
                    return;

                CustomMessageBox.Show(
                    CartReservationFailure.Explain(FindCartSessionChange(ex)),
                    "Carrito",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            finally
            {
                _procesandoAceptar = false;
            }
        }

        /// <summary>
        /// Toma el producto seleccionado y la cantidad (o el peso, en g/kg o por monto) y lo entrega:
        /// con la ventana en modo "mantener abierta" lo agrega al carrito desde acá y deja la ventana
        /// lista para el próximo; si no, deja el <see cref="Resultado"/> y cierra para que lo agregue
        /// la venta.
        /// </summary>
        private async Task AceptarSeleccionActualAsync()
        {
            if (gridResultados.SelectedItem is not Producto producto)
            {
                CustomMessageBox.Show("Seleccioná un producto de la lista.", "Agregar producto", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Selection-only mode returns quantity 1 and closes.
            if (_selectionOnly)
            {
                Resultado = (producto, 1m, ListaPrecioSeleccionadaId);
                CerrarVentanaDeFormaSegura(true);
                return;
            }

            // A parent row is refused so that a concrete variant is sold.
            if (EsPadreConVariantes(producto))
            {
                CustomMessageBox.Show("Seleccione una de las variantes disponibles.", "Variantes disponibles", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            bool esPeso = !_modoIndumentaria && producto.VentaPorPeso;
            // An invalid quantity keeps the window open, with the box selected for correction.
            if (!TryObtenerCantidadIngresada(producto, esPeso, out var cantidad, out var error))
            {
                CustomMessageBox.Show(error, "Cantidad", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtCantidad.Focus();
                txtCantidad.SelectAll();
                return;
            }

            // When more than the visible stock is asked, the product is reread first. Visible 2,
            // asked 3 and 5 in the database lets the sale pass; a failed reread keeps 2 and
            // refuses.
            if (!_permitirSinStock && cantidad > producto.Cantidad)
            {
                await RefrescarCantidadAntesDeRechazarAsync(producto, cantidad);
                // The reread awaits, so the window may have closed in the meantime.
                if (_cerrada)
                    return;

                if (cantidad > producto.Cantidad)
                {
                    CustomMessageBox.Show(
                        $"Stock insuficiente: hay {PesoHelper.Format(Math.Max(0m, producto.Cantidad), esPeso, true)} disponibles.",
                        "Stock",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            // The unit used for a weight sale becomes the default next time.
            if (esPeso)
            {
                Settings.Default.LastPesoUnidad = EsUnidadMonedaSeleccionada() ? MoneyUnidadSettingValue : ObtenerUnidadPesoSeleccionada();
                UserSettingsSaveHelper.TrySave("AddProductoVenta.UnidadPeso");
            }

            // The window adds the product itself only when keep-open is set and a delegate can
            // take this product; otherwise the caller adds it from Resultado.
            bool agregaDesdeVentana = DebeMantenerVentanaAbierta
                                      && (_agregarProductoFifo != null || PuedeUsarAgregadoDirectoRapido(producto));
            if (!agregaDesdeVentana)
            {
                Resultado = (producto, cantidad, ListaPrecioSeleccionadaId);
                CerrarVentanaDeFormaSegura(true);
                return;
            }

            decimal agregada;
            try
            {
                if (PuedeUsarAgregadoDirectoRapido(producto))
                {
                    agregada = await _agregarProductoSimpleAsync(producto, cantidad, ListaPrecioSeleccionadaId);
                }
                else
                {
                    // Los lotes del mismo código salen por FIFO, como al escanear en la venta.
                    var lotes = string.IsNullOrWhiteSpace(producto.CodigoBarra)
                        ? new List<Producto> { producto }
                        : (_cachedProductos ?? _cachedVista ?? new List<Producto> { producto })
                            .Where(p => string.Equals(p.CodigoBarra, producto.CodigoBarra, StringComparison.OrdinalIgnoreCase))
                            .DefaultIfEmpty(producto)
                            .ToList();
                    // Lots are the rows of the preloaded list, or of the view in paged mode, that
                    // share the barcode, compared ignoring case. With no barcode or no match, the
                    // product alone is the lot.
                    var tolerancia = PesoHelper.ObtenerToleranciaEfectiva(producto.VentaPorPeso, producto.ToleranciaPeso);
                    agregada = await _agregarProductoFifo(lotes, cantidad, tolerancia, producto.Articulo, ListaPrecioSeleccionadaId);
                }
            }
            catch (Exception ex) when (RegistrarFalloTrasCerrar(ex, "AgregarProducto"))
            {
                // Reached only when the window had already closed; the filter has logged the
                // failure.
                return;
            }

            // A closed window, or nothing added, ends the flow quietly.
            if (_cerrada || agregada <= 0m)
                return;

            NotificarProductoAgregado(producto, agregada);
            MostrarProductoAgregadoSnackbar(producto, agregada);
            // Stock is reread after the caller's add so the row shows what remains.
            await ActualizarStockVisibleDespuesDeAgregarAsync(producto, esperarCommitExterno: true);
            if (!_cerrada)
                PrepararVentanaParaNuevoIngreso();
        }

        /// <summary>
        /// Cantidad de la caja de texto: unidades enteras o decimales; para productos por peso, en
        /// gramos, kilos o un monto que se pasa a kilos con el precio de la lista elegida.
        /// </summary>
        private bool TryObtenerCantidadIngresada(Producto producto, bool esPeso, out decimal cantidad, out string error)
        {
            // Three parses are possible. An amount is converted to kilos using the list price;
            // otherwise a flexible quantity is read and divided by 1000 when in grams. Weights are
            // then adjusted by PesoHelper and must stay above 0.
            cantidad = 0m;
            error = null;
            var texto = txtCantidad.Text?.Trim() ?? string.Empty;

            if (esPeso && EsUnidadMonedaSeleccionada())
            {
                if (!NumberParsingHelper.TryParseDecimalFlexible(texto, out var monto) || monto <= 0m)
                {
                    error = "Ingresá un monto válido.";
                    return false;
                }

                var factor = ObtenerFactorConversionMoneda();
                if (factor is null)
                {
                    error = "Configurá la cotización de USD antes de vender por monto.";
                    return false;
                }

                var precioPorKg = PrecioListaHelper.GetPrecioVenta(producto, _listaPrecioSeleccionadaId);
                if (precioPorKg <= 0m)
                {
                    error = "El producto no tiene un precio por kilogramo configurado.";
                    return false;
                }

                // The amount is turned into local money and rounded to 4 decimals before
                // conversion: 2 USD at a rate of 1000 passes 2000 along with the per-kilo price.
                cantidad = PesoHelper.ConvertirMontoAKilos(Math.Round(monto * factor.Value, 4), precioPorKg);
            }
            else if (!NumberParsingHelper.TryParseCantidad(texto, out var valor) || valor <= 0m)
            {
                error = esPeso ? "Ingresá un peso válido." : "Ingresá una cantidad válida.";
                return false;
            }
            else
            {
                // Grams become kilos: "250" in g gives 0.25, "1,5" in kg gives 1.5, and unit
                // products keep the value.
                cantidad = esPeso && !ObtenerUnidadPesoSeleccionada().Equals("kg", StringComparison.OrdinalIgnoreCase)
                    ? valor / 1000m
                    : valor;
            }

            if (esPeso)
                cantidad = PesoHelper.AjustarAPeso(cantidad);

            // A weight adjusted down to 0 is reported as too low.
            if (cantidad <= 0m)
            {
                error = esPeso ? "El peso ingresado es demasiado bajo." : "Ingresá una cantidad válida.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unit text of the selected item, or "g" when nothing is selected.
        /// </summary>
        private string ObtenerUnidadPesoSeleccionada()
            => (cmbUnidadPeso.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "g";

        /// <summary>
        /// Money is detected by the selected item itself, not by its text, because its label
        /// changes with the currency.
        /// </summary>
        private bool EsUnidadMonedaSeleccionada()
            => ReferenceEquals(cmbUnidadPeso.SelectedItem, cmbUnidadPesoMoneda);

        private static bool EsSesionDeCarritoCambiada(Exception ex) => FindCartSessionChange(ex) != null;

        /// <summary>
        /// Walks the inner exception chain and returns the first cart-session change; a wrapper
        /// around CartDatabaseSessionChangedException yields the inner exception.
        /// </summary>
        private static Exception? FindCartSessionChange(Exception? error)
        {
            for (var actual = error; actual != null; actual = actual.InnerException)
            {
                if (actual is CartDatabaseSessionChangedException or CartMirrorIdentityConflictException)
                    return actual;
            }

            return null;
        }

        // El local no es de confianza por sí solo: antes de rechazar por stock se relee el producto
        // en la base, solo si la cantidad pedida supera el stock visible.
        private async Task RefrescarCantidadAntesDeRechazarAsync(Producto producto, decimal cantidadDeseada)
        {
            // Skips invalid ids and quantities that already fit, with the stock compared floored
            // at 0. A found row replaces the local stock, and other failures keep it.
            if (producto.Id <= 0 || cantidadDeseada <= Math.Max(0m, producto.Cantidad))
                return;

            try
            {
                var enBase = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetProductoPorIdAsync(producto.Id, ct),
                    "AddProductoVenta.ReleerStockAntesDeRechazar");
                if (enBase != null)
                    producto.Cantidad = enBase.Cantidad;
            }
            catch (Exception ex) when (!EsSesionDeCarritoCambiada(ex))
            {
                // Una sesión cambiada SÍ se propaga: decidir cantidad sobre una base incorrecta
                // es justamente el error que el chequeo atrapa.
            }
        }

        /// <summary>
        /// DialogResult is set only when that is possible; if setting it throws
        /// InvalidOperationException, a plain Close follows.
        /// </summary>
        private void CerrarVentanaDeFormaSegura(bool resultado)
        {
            if (PuedeEstablecerDialogResult())
            {
                try
                {
                    DialogResult = resultado;
                    return;
                }
                catch (InvalidOperationException)
                {
                    // Si la ventana cambió justo al asignar el resultado, caemos al cierre simple.
                }
            }

            Close();
        }

        /// <summary>
        /// DialogResult is only set for a loaded, visible window that has a handle while the thread
        /// runs modally.
        /// </summary>
        private bool PuedeEstablecerDialogResult()
        {
            if (!IsLoaded || !IsVisible)
                return false;

            try
            {
                if (new WindowInteropHelper(this).Handle == IntPtr.Zero)
                    return false;
            }
            catch
            {
                return false;
            }

            return ComponentDispatcher.IsThreadModal;
        }

        /// <summary>
        /// Closes the window without setting a result.
        /// </summary>
        private void Cerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Allows typing only when the text, with the new input inserted at the caret, parses as a
        /// non-negative number. A trailing comma or dot is accepted when the part before it parses,
        /// so typing "," after "12" gives "12,", which checks "12".
        /// </summary>
        private void Decimal_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox txt)
                return;

            var nuevoContenido = txt.Text.Insert(txt.SelectionStart, e.Text);

            if (nuevoContenido.EndsWith(",") || nuevoContenido.EndsWith("."))
            {
                var sinSimboloFinal = nuevoContenido[..^1];
                e.Handled = !NumberParsingHelper.TryParseDecimalFlexible(sinSimboloFinal, out var valorSinSimbolo)
                            || valorSinSimbolo < 0;
                return;
            }

            e.Handled = !NumberParsingHelper.TryParseDecimalFlexible(nuevoContenido, out var valor) || valor < 0;
        }


        /// <summary>
        /// Pasting follows the same rule on the text with the selection replaced, and non-text data
        /// is refused.
        /// </summary>
        private void Decimal_Paste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            var txt = (TextBox)sender;
            var textoPegado = (string)e.DataObject.GetData(typeof(string));
            var nuevoContenido = txt.Text.Remove(txt.SelectionStart, txt.SelectionLength);
            nuevoContenido = nuevoContenido.Insert(txt.SelectionStart, textoPegado);

            if (nuevoContenido.EndsWith(",") || nuevoContenido.EndsWith("."))
            {
                if (!NumberParsingHelper.TryParseDecimalFlexible(nuevoContenido[..^1], out var sinSimboloFinal) || sinSimboloFinal < 0)
                {
                    e.CancelCommand();
                }
                return;
            }

            if (!NumberParsingHelper.TryParseDecimalFlexible(nuevoContenido, out var valor) || valor < 0)
                e.CancelCommand();
        }

        /// <summary>
        /// Arguments for ProductoAgregado: the product is required, and a list id of 0 or below
        /// becomes 1.
        /// </summary>
        public class ProductoVentaAgregadoEventArgs : EventArgs
        {
            public ProductoVentaAgregadoEventArgs(Producto producto, decimal cantidad, int listaPrecioId)
            {
                Producto = producto ?? throw new ArgumentNullException(nameof(producto));
                Cantidad = cantidad;
                ListaPrecioId = listaPrecioId <= 0 ? 1 : listaPrecioId;
            }

            public Producto Producto { get; }
            public decimal Cantidad { get; }
            public int ListaPrecioId { get; }
        }

        /// <summary>
        /// Arguments for PrecioEditado: null ids become an empty list, and the list id is passed as
        /// given.
        /// </summary>
        public class PrecioProductoEditadoEventArgs : EventArgs
        {
            public PrecioProductoEditadoEventArgs(IReadOnlyList<int> productoIds, string? codigoBarra, decimal nuevoPrecio, int listaPrecioId)
            {
                ProductoIds = productoIds ?? Array.Empty<int>();
                CodigoBarra = codigoBarra;
                NuevoPrecio = nuevoPrecio;
                ListaPrecioId = listaPrecioId;
            }

            public IReadOnlyList<int> ProductoIds { get; }
            public string? CodigoBarra { get; }
            public decimal NuevoPrecio { get; }
            public int ListaPrecioId { get; }
        }

        /// <summary>
        /// Links a persisted column id to its column and to the rules that ApplyColumnPreferences
        /// uses.
        /// </summary>
        private sealed class ColumnVisibilityOption
        {
            public ColumnVisibilityOption(
                string id,
                string fallbackDisplayName,
                DataGridColumn column,
                bool defaultVisible,
                bool requiresVariants,
                bool forceVisibleWhenInlinePriceEdit)
            {
                Id = id;
                FallbackDisplayName = fallbackDisplayName;
                Column = column;
                DefaultVisible = defaultVisible;
                RequiresVariants = requiresVariants;
                ForceVisibleWhenInlinePriceEdit = forceVisibleWhenInlinePriceEdit;
            }

            public string Id { get; }
            public string FallbackDisplayName { get; }
            public DataGridColumn Column { get; }
            public bool DefaultVisible { get; }
            public bool RequiresVariants { get; }
            public bool ForceVisibleWhenInlinePriceEdit { get; }

            /// <summary>
            /// The dialog shows the live header when it has text, such as the price header rebuilt
            /// for the list, and the fallback name otherwise.
            /// </summary>
            public ColumnVisibilitySelection CreateSelection(bool isVisible)
            {
                var displayName = Column.Header?.ToString();
                if (string.IsNullOrWhiteSpace(displayName))
                    displayName = FallbackDisplayName;

                return new ColumnVisibilitySelection(Id, displayName, DefaultVisible, isVisible);
            }
        }

        /// <summary>
        /// Item for the rows-per-page combo; Value is read through SelectedValuePath.
        /// </summary>
        private sealed class PageSizeOption
        {
            public PageSizeOption(string display, int value)
            {
                Display = display;
                Value = value;
            }

            public string Display { get; }
            public int Value { get; }
        }
    }

}
