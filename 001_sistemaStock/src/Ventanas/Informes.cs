/*
 * Informes is the reports screen of the stock system. It exposes chart series, KPI texts and list
 * collections as public properties, and sets itself as its own DataContext so the XAML binds to
 * them directly. The constructor wires controls and commands, takes its services from
 * App.ServiceProvider, and subscribes to the ARCA queue so the sales history can refresh. It also
 * creates the snackbar timer and the thumbnail debounce timers. Selecting a tab loads that tab's
 * report on demand, deferred to Loaded priority, and the time from click to render is logged per
 * tab.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using LiveCharts;
using LiveCharts.Wpf;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Interaction logic for Informes.xaml
    /// </summary>
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
    /// <summary>
    /// A 350 ms debouncer for the history continuity check, kept apart from the 250 ms filter
    /// debouncer below so each can have its own delay.
    /// </summary>
    private readonly sistemaStock.Helpers.AsyncDebouncer _historyContinuityDebouncer = new(TimeSpan.FromMilliseconds(350));
    private string _historyContinuityMessage = "";
    private readonly sistemaStock.Helpers.AsyncDebouncer _historialFilterDebouncer = new(TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// History sort state starts on the FechaHora key in descending order.
        /// </summary>
        private string _historialSortKey = "FechaHora";
        private bool _historialSortDescending = true;
        /// <summary>
        /// Starts at 50, the first entry of HistorialPageSizes, so the default is always one of the
        /// offered sizes.
        /// </summary>
        private int _historialPageSize = 50;
        public IReadOnlyList<int> HistorialPageSizes { get; } = new[] { 50, 100, 200 };
        /// <summary>
        /// The products-without-sales list starts sorted by Stock, descending.
        /// </summary>
        private string _sinVentasSortKey = "Stock";
        private bool _sinVentasDescending = true;
        /// <summary>
        /// These LiveCharts series and label lists are bound from XAML through DataContext = this;
        /// each chart's labels belong to the series of the same name.
        /// </summary>
        public SeriesCollection TopVendidosSeries { get; set; } = new SeriesCollection();
        public List<string> TopVendidosLabels { get; set; } = new();
        public SeriesCollection TopGananciaSeries { get; set; } = new SeriesCollection();
        public List<string> TopGananciaLabels { get; set; } = new();
        public SeriesCollection MetodoPagoSeries { get; set; } = new SeriesCollection();
        public SeriesCollection TendenciaSeries { get; set; } = new SeriesCollection();
        public List<string> TendenciaLabels { get; set; } = new();
        public SeriesCollection DiaSemanaSeries { get; set; } = new SeriesCollection();
        public List<string> DiaSemanaLabels { get; set; } = new();
        public SeriesCollection HorasSeries { get; set; } = new SeriesCollection();
        public List<string> HorasLabels { get; set; } = new();
        public SeriesCollection VendedoresSeries { get; set; } = new SeriesCollection();
        /// <summary>
        /// These collections are get-only, so bindings always see the same instance and their
        /// contents have to be changed in place.
        /// </summary>
        public ObservableCollection<TopClienteVm> TopClientesList { get; } = new ObservableCollection<TopClienteVm>();
        public ObservableCollection<ProductoSinVentaRow> ProductosSinVentasList { get; } = new ObservableCollection<ProductoSinVentaRow>();
        // KPI properties for Resumen de Ventas
        public string KpiFacturacion { get; private set; } = "—";
        /// <summary>
        /// KPI texts show "—" until a report has filled them.
        /// </summary>
        public string KpiVentas { get; private set; } = "—";
        public string KpiTicketPromedio { get; private set; } = "—";
        public string KpiGanancia { get; private set; } = "—";
        /// <summary>
        /// Variation texts start empty; CalcVar produces the text and brush pair that fills each
        /// text with its matching brush below.
        /// </summary>
        public string KpiFacturacionVar { get; private set; } = "";
        public string KpiVentasVar { get; private set; } = "";
        public string KpiTicketPromedioVar { get; private set; } = "";
        public string KpiGananciaVar { get; private set; } = "";
        /// <summary>
        /// Variation brushes start on the neutral theme brush, the same colour CalcVar returns when
        /// there is no previous period.
        /// </summary>
        public Brush KpiFacturacionVarBrush { get; private set; } = ThemeBrush("AppNeutralBrush", null);
        public Brush KpiVentasVarBrush { get; private set; } = ThemeBrush("AppNeutralBrush", null);
        public Brush KpiTicketPromedioVarBrush { get; private set; } = ThemeBrush("AppNeutralBrush", null);
        public Brush KpiGananciaVarBrush { get; private set; } = ThemeBrush("AppNeutralBrush", null);
        public string VendedorDestacado { get; private set; } = "";
        /// <summary>
        /// Default header for the products-without-sales section, shown before any report runs.
        /// </summary>
        public string ProductosSinVentasHeader { get; private set; } = "Productos con stock sin ventas en el período";
        public ObservableCollection<ProductoRotacionRow> RotacionProductosList { get; } = new();
        public SeriesCollection RotacionInmovilizadoSeries { get; set; } = new SeriesCollection();
        public List<string> RotacionInmovilizadoLabels { get; set; } = new();
        public SeriesCollection RotacionCategoriaSeries { get; set; } = new SeriesCollection();
        /// <summary>
        /// Rotation KPI and segment texts (liquidar, revisar, vigilar) start as "—" or "0" until
        /// the rotation report runs.
        /// </summary>
        public string RotacionKpiProductos { get; private set; } = "—";
        public string RotacionKpiUnidades { get; private set; } = "—";
        public string RotacionKpiCosto { get; private set; } = "—";
        public string RotacionKpiVenta { get; private set; } = "—";
        public string RotacionKpiPorcentaje { get; private set; } = "—";
        public string RotacionKpiMargen { get; private set; } = "—";
        public string RotacionLiquidarCount { get; private set; } = "0";
        public string RotacionLiquidarInmovilizado { get; private set; } = "—";
        public string RotacionLiquidarMargen { get; private set; } = "—";
        public string RotacionLiquidarUnidades { get; private set; } = "—";
        public string RotacionRevisarCount { get; private set; } = "0";
        public string RotacionRevisarInmovilizado { get; private set; } = "—";
        public string RotacionRevisarMargen { get; private set; } = "—";
        public string RotacionRevisarUnidades { get; private set; } = "—";
        public string RotacionVigilarCount { get; private set; } = "0";
        public string RotacionVigilarInmovilizado { get; private set; } = "—";
        public string RotacionVigilarMargen { get; private set; } = "—";
        public string RotacionVigilarUnidades { get; private set; } = "—";
        public string RotacionTendenciaProductosDelta { get; private set; } = "—";
        public string RotacionTendenciaCostoDelta { get; private set; } = "—";
        public string RotacionTendenciaVentaDelta { get; private set; } = "—";
        public string RotacionTendenciaMargenDelta { get; private set; } = "—";
        public string RotacionTendenciaSubtitulo { get; private set; } = "";
        public string RotacionSegmentoFiltro { get; private set; } = "todos";
        private int _rotacionPeriodoDias = 90;
        public Brush RotacionTendenciaProductosBrush { get; private set; } = ThemeBrush("AppNeutralBrush", null);
        public Brush RotacionTendenciaCostoBrush { get; private set; } = ThemeBrush("AppNeutralBrush", null);
        public Brush RotacionTendenciaVentaBrush { get; private set; } = ThemeBrush("AppNeutralBrush", null);
        public Brush RotacionTendenciaMargenBrush { get; private set; } = ThemeBrush("AppNeutralBrush", null);
        /// <summary>
        /// A CollectionViewSource over the rotation rows, which gives the grid a view that can be
        /// sorted and filtered.
        /// </summary>
        public CollectionViewSource RotacionProductosViewSource { get; } = new();
        /// <summary>
        /// The currency axis formatter puts "$ " in front of FormatAxisValue(v, 3).
        /// </summary>
        public Func<double, string> FormatterMoneda { get; } = v => $"$ {FormatAxisValue(v, 3)}";
        private string _monedaActual = "ALL";
        /// <summary>
        /// The exchange rate is read from Settings once, when the field is initialised at
        /// construction; later settings changes do not reach this field through this line.
        /// </summary>
        private decimal _cotizacionActual = Settings.Default.MonedaCotizacion;
        /// <summary>
        /// Last report results, kept as plain lists alongside the bound chart series and
        /// collections.
        /// </summary>
        private List<Helpers.VentaResumenDto> _topVendidosData = new();
        private List<GananciaGrupo> _topGananciaData = new();
        private List<GananciaGrupo> _gananciaPositivaTodos = new();
        private List<TopClienteVm> _analyticsClientesTodos = new();
        private List<MetodoPagoTotal> _metodosPagoData = new();
        /// <summary>
        /// Analytics tuples: trend per label (billing, profit, sales count), weekday and hour
        /// totals, and per-seller totals.
        /// </summary>
        private List<(string Etiqueta, decimal Facturacion, decimal Ganancia, int Ventas)> _analyticsTendencia = new();
        private List<(string Etiqueta, decimal Monto, int Cantidad)> _analyticsDiaSemana = new();
        private List<(int Hora, decimal Monto, int Cantidad)> _analyticsHoras = new();
        private List<(string Nombre, decimal Monto, int Cantidad)> _analyticsVendedores = new();
        private List<TopClienteVm> _analyticsTopClientes = new();
        private List<ProductoSinVentaRow> _productosSinVentasData = new();
        /// <summary>
        /// The full products-without-sales list and the slice shown on the current page. The pager
        /// counters start at page 1 of 1, so it has a valid state before any data loads.
        /// </summary>
        private List<ProductoSinVentaRow> _productosSinVentasPageData = new();
        private int _graficosSinVentasRowsPerPage = 100;
        private int _graficosSinVentasCurrentPage = 1;
        private int _graficosSinVentasTotalPages = 1;
        private readonly ObservableCollection<int> _graficosSinVentasPageJumpOptions = new();
        private List<ProductoRotacionRow> _productosRotacionData = new();
        private List<ProductoRotacionRow> _productosRotacionPageData = new();
        /// <summary>
        /// Starts true so the first selection of the rotation tab generates the report;
        /// TabInformes_Selected checks this flag.
        /// </summary>
        private bool _rotacionNeedsRefresh = true;
        private int _rotacionRowsPerPage = 100;
        private int _rotacionCurrentPage = 1;
        private int _rotacionTotalPages = 1;
        private readonly ObservableCollection<int> _rotacionPageJumpOptions = new();
        /// <summary>
        /// Variation texts for the analytics KPIs (billing, operations, ticket, margin), empty
        /// until computed.
        /// </summary>
        private (string Fact, string Ops, string Ticket, string Margen) _analyticsKpisVar =
            ("", "", "", "");

        public ObservableCollection<string> HistorialPrinters { get; } = new();
        /// <summary>
        /// One stopwatch per tab, started on mouse-down or on selection, used to log how long a tab
        /// takes to open.
        /// </summary>
        private readonly Dictionary<TabItem, Stopwatch> _tabSelectionStopwatches = new();
        /// <summary>
        /// One cancellation source per DataGrid, so a thumbnail warm-up for one grid can be
        /// cancelled on its own.
        /// </summary>
        private readonly Dictionary<DataGrid, CancellationTokenSource> _thumbnailWarmups = new();

        // Stock (gráfico adicional)
        public SeriesCollection StockValorSeries { get; set; } = new SeriesCollection();
        public SeriesCollection StockUnidadesSeries { get; set; } = new SeriesCollection();
        public List<string> StockGruposLabels { get; set; } = new();
    /// <summary>
    /// Stock chart titles and summary texts stay empty until the stock report fills them.
    /// </summary>
    public string StockValorChartTitle { get; set; } = string.Empty;
    public string StockUnidadesChartTitle { get; set; } = string.Empty;
    public string StockGananciaPotencial { get; set; } = string.Empty;
    public string StockMargenPromedio { get; set; } = string.Empty;
    /// <summary>
    /// Status text shown before the charts report has been generated.
    /// </summary>
    private string _chartsStatus = "Generá el informe para consultar el período. Importes expresados en ARS.";

        // Colección observable para el historial de ventas
        private ObservableCollection<VentaHistorialItem> _historialVentasList = new();
        public ObservableCollection<Cliente> ClientesHistorial { get; } = new();
        /// <summary>
        /// Filled by AddHistorialColumnOption; the order of registration is the order of the
        /// options.
        /// </summary>
        private readonly List<HistorialColumnOption> _historialColumnOptions = new();

        // Colección para las ventas del reporte
        private ObservableCollection<VentaItem> _reporteVentasList = new();

        /// <summary>
        /// Trend chart series and labels for the sales report.
        /// </summary>
        public SeriesCollection ReporteTrendSeries { get; set; } = new SeriesCollection();
        public List<string> ReporteTrendLabels { get; set; } = new();
        /// <summary>
        /// The axis value is cast to decimal so the chart shows amounts in the same format
        /// ReportPdfDesign uses.
        /// </summary>
        public Func<double, string> FormatterTrend { get; set; } = (value =>
            Helpers.ReportPdfDesign.FormatAmount((decimal)value));
        /// <summary>
        /// Starts as an empty array rather than null, so code that reads it can enumerate it
        /// without a null check.
        /// </summary>
        private IReadOnlyList<Helpers.IvaGestionSummaryHelper.FilaInformativa> _ivaGestionInformativoFilas =
            Array.Empty<Helpers.IvaGestionSummaryHelper.FilaInformativa>();
        public string IvaGestionInformativoTitulo { get; } = "IVA incluido en las ventas del período (informativo)";

        private void AddHistorialColumnOption(DataGridColumn column, string id, string displayName, bool defaultVisible = true)
        {
            // A column missing from the view is simply not offered.
            if (column == null)
                return;
            // The option keeps its id, display name, column and default visibility.
            _historialColumnOptions.Add(new HistorialColumnOption(id, displayName, column, defaultVisible));
        }

        /// <summary>
        /// Variación contra el período anterior: "+25,0% vs período anterior" en verde si sube o
        /// se mantiene, en rojo si baja; sin base (anterior en cero) queda neutra.
        /// </summary>
        private static (string text, Brush brush) CalcVar(decimal actual, decimal previo)
        {
            if (previo == decimal.Zero)
                return ("— sin período anterior", ThemeBrush("AppNeutralBrush"));
            // Dividing by the absolute value of the base keeps the sign meaningful for negative
            // bases. For example, 125 against 100 gives +25,0%, and -50 against -100 gives (50 /
            // 100) × 100 = +50,0%, an improvement.
            decimal variacion = (actual - previo) / Math.Abs(previo) * 100m;
            // A variation of exactly zero counts as a rise: it gets "+" and the success colour.
            string signo = variacion >= decimal.Zero ? "+" : "";
            Brush brush = variacion >= decimal.Zero ? ThemeBrush("AppSuccessForegroundBrush") : ThemeBrush("AppDangerBrush");
            // N1 with the Argentine culture gives one decimal with a comma, as in "25,0".
            return (signo + variacion.ToString("N1", CulturaArs) + "% vs período anterior", brush);
        }

        /// <summary>Detalle de una tarjeta del PDF: la variación en pantalla, o nada si no hay.</summary>
        private static string? FormatVariation(string? variacion)
            => string.IsNullOrWhiteSpace(variacion) ? null : variacion.Trim();

        /// <summary>
        /// Fecha que se imprime al reimprimir: la guardada en UTC (o local) pasa a hora argentina;
        /// una sin tipo ya está en hora argentina y queda igual.
        /// </summary>
        private static DateTime ObtenerFechaRegistroHistorial(DateTime fecha)
            => fecha.Kind != DateTimeKind.Unspecified ? Helpers.ArgentinaTimeHelper.ToArgentinaTime(fecha) : fecha;

        /// <summary>Fecha de ARCA (yyyyMMdd) o ISO; vacía o ilegible da null.</summary>
        private static DateTime? ParseDateNullable(string? valor)
        {
            // Null, empty or whitespace input gives null without trying to parse.
            if (string.IsNullOrWhiteSpace(valor))
                return null;
            var texto = valor.Trim();
            // The compact yyyyMMdd form is tried first and matched exactly.
            if (DateTime.TryParseExact(texto, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var afip))
                return afip;
            // Otherwise any invariant-culture date format is accepted; when both attempts fail the
            // result is null.
            return DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out var iso) ? iso : null;
        }

        /// <summary>Importe de un texto de pantalla ("$ 1.234,56", "US$ 12,50"); ilegible da null.</summary>
        private static decimal? ParseCurrency(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return null;
            // Only digits, comma, dot and minus are kept, so currency symbols and letters are
            // dropped. "US$ 12,50" becomes "12,50", which is 12.50. "$ 1.234,56" becomes
            // "1.234,56", which NumberStyles.Number reads as 1234.56 with the dot as thousands
            // separator.
            var limpio = new string(texto.Where(c => char.IsDigit(c) || c is ',' or '.' or '-').ToArray());
            return decimal.TryParse(limpio, NumberStyles.Number, CulturaArs, out var valor) ? valor : null;
        }

        /// <summary>Un filtro de combo sin elegir: vacío o su opción "todos".</summary>
        private static bool Same(string? valor, string opcionTodos)
            => string.IsNullOrWhiteSpace(valor) || string.Equals(valor.Trim(), opcionTodos, StringComparison.OrdinalIgnoreCase);

        private static bool EsFiltroElegido(string? valor) => !Same(valor, "Todos");

        /// <summary>Une los PDF en uno solo, en el orden dado.</summary>
        private static void MergePdfs(string destino, IReadOnlyList<string> archivos)
        {
            // The output document is disposed when the method ends, after Save.
            using var salida = new PdfDocument();
            foreach (var archivo in archivos)
            {
                // Import mode is the PdfSharp open mode that lets a document's pages be added to
                // another document. Each source is disposed after its pages are copied.
                using var origen = PdfSharp.Pdf.IO.PdfReader.Open(archivo, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                // Pages are appended in list order, so the file order decides the page order of
                // the result.
                foreach (var pagina in origen.Pages)
                    salida.AddPage(pagina);
            }
            salida.Save(destino);
        }

        private void LogHistorialError(
            string action,
            Exception ex,
            Stopwatch stopwatch,
            VentaHistorialItem item,
            string origin,
            Helpers.PdfHelper.TicketFormato? formato = null,
            IDictionary<string, string>? extra = null)
        {
            // Builds the standard timing details for the item, origin and format, then merges in
            // the caller's extra details before logging.
            var details = CreateHistorialTimingExtra(item, origin, formato);
            MergeTimingExtra(details, extra);
            // Logged at error level with state "FALLA" and the elapsed time of the caller's
            // stopwatch.
            Helpers.AppLog.Error("Informes", action, "Fallo en una acción del historial.", ex, "FALLA",
                duracionMs: stopwatch.ElapsedMilliseconds, extra: details);
        }

        public Informes()
        {
            // Must run first, because every named control used below is created here.
            InitializeComponent();
            // Without ARCA reprocessing, the problems button and the fiscal columns are hidden.
            // The columns are checked for null in case the view does not define them.
            if (!ReprocesoAfipDisponible)
            {
                btnHistorialProblemasAfip.Visibility = Visibility.Collapsed;
                if (colHistNumeroFiscal != null) colHistNumeroFiscal.Visibility = Visibility.Collapsed;
                if (colEstadoAfip != null) colEstadoAfip.Visibility = Visibility.Collapsed;
            }
            // The history cards hand sorting and detail display back to this control through these
            // delegates.
            historyCards.QuerySortAsync = SortHistoryAsync;
            historyCards.ShowDetailsAsync = item => ShowHistoryCardDetailsAsync(item);
            // Makes every public property of this control available to the XAML bindings.
            DataContext = this;
            CargarMetodosPagoHistorial();
            // Sets the plain label first; ActualizarEtiquetaNumeroHistorialAsync can widen it
            // later once Point payments are known.
            AplicarEtiquetaNumeroHistorial(false);
            AplicarColumnasVariantesInformes();
            // Default rotation range: 89 days back through today, 90 days in all, matching
            // _rotacionPeriodoDias.
            if (dpRotDesde != null)
                dpRotDesde.SelectedDate = DateTime.Today.AddDays(-89);
            if (dpRotHasta != null)
                dpRotHasta.SelectedDate = DateTime.Today;
            ActualizarPeriodoBotonSeleccionado();
            InicializarPaginacionRotacion();
            InicializarPaginacionGraficosSinVentas();
            // Async commands bound from XAML. The history search command runs as a plain search,
            // tagged with its own origin for logging.
            ReintentarAfipCommand = new Helpers.AsyncRelayCommand<VentaHistorialItem>(
                ReintentarAfipAsync);
            GenerarInformeVentasCommand = new Helpers.AsyncRelayCommand<object>(_ => GenerarInformeVentasAsync());
            ExportarVentasCommand = new Helpers.AsyncRelayCommand<object>(_ => ExportarVentasAsync());
            BuscarHistorialCommand = new Helpers.AsyncRelayCommand<object>(_ => BuscarHistorialAsync(null, false, false, false, "BuscarHistorialCommand"));
            FormatterVendidos = v => FormatAxisValue(v, 3);
            FormatterGanancia = v => FormatAxisValue(v, 3);

            // DI: resolve required services once at construction
            try
            {
                // GetRequiredService throws when the database helper is not registered, which
                // sends control to the catch block. The permission service falls back to one built
                // on a null database helper with the access settings from appsettings.
                _dbHelper = App.ServiceProvider.GetRequiredService<Helpers.IDatabaseHelper>();
                _permissionService = App.ServiceProvider.GetService<Services.PermissionService>()
                    ?? new Services.PermissionService(new Helpers.NullDatabaseHelper(),
                       Microsoft.Extensions.Options.Options.Create(Helpers.AccessControlHelper.LoadFromAppSettings()));
                // The ARCA queue service is optional; without it the history does not refresh on
                // queue updates.
                _afipQueueService = App.ServiceProvider.GetService<Services.AfipQueueService>();
                if (_afipQueueService != null)
                {
                    // Runs on the UI thread through Dispatcher.Invoke. Before the history runtime
                    // exists it does a full search; otherwise it marks a refresh as pending and
                    // queues a transition using the requested query, or the current one when none
                    // is requested.
                    _queueUpdatedHandler = () => Dispatcher.Invoke(() =>
                    {
                        if (_historyRuntime == null)
                            _ = BuscarHistorialAsync(null, false, false, false, "ArcaQueueUpdated");
                        else
                        {
                            _historyRefreshPending = true;
                            _historyTransitionQuery = _historyRequestedQuery ?? _historialQuery;
                            QueueHistoryTransition();
                        }
                    });
                    // The delegate is stored in a field because removing it with -= needs that
                    // same instance.
                    _afipQueueService.QueueUpdated += _queueUpdatedHandler;
                }
            }
            catch (Exception ex)
            {
                // Fallback when service resolution fails: a null database helper, a disabled
                // control and an error message.
                _dbHelper = new Helpers.NullDatabaseHelper();
                _permissionService = new Services.PermissionService(new Helpers.NullDatabaseHelper(),
                    Microsoft.Extensions.Options.Options.Create(Helpers.AccessControlHelper.LoadFromAppSettings()));
                this.IsEnabled = false;
                Helpers.CustomMessageBox.Show("Ocurrió un problema al cargar esta sección. Intente cerrar y volver a abrir la aplicación.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Both branches above assign _dbHelper, so these services always get a helper, a null
            // one after a failure.
            _lowStockSnapshotService = new Services.LowStockSnapshotService(_dbHelper);
            _reposicionService = new Services.ReposicionService(_dbHelper, _lowStockSnapshotService);
            // Negative settings are clamped to 0, so -5 shows as "0". The invariant culture keeps
            // the number free of culture formatting.
            txtThreshold.Text = Math.Max(0, Settings.Default.UmbralBajoStock).ToString(CultureInfo.InvariantCulture);
            Loaded += Informes_Loaded;
            // The connection monitor is optional and is bound only when registered.
            _connectionMonitor = App.ServiceProvider.GetService<Helpers.ConnectionMonitor>();
            _connectionMonitor?.BindToControl(this);
            Unloaded += OnUnloaded;

            // Hides the snackbar after 3 seconds.
            _snackbarHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            _snackbarHideTimer.Tick += SnackbarHideTimer_Tick;

            // 120 ms debounce timers, so bursts of thumbnail refresh requests for the rotation and
            // products-without-sales grids lead to one refresh each.
            _rotacionThumbnailRefreshDebounce = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            _rotacionThumbnailRefreshDebounce.Tick += RotacionThumbnailRefreshDebounce_Tick;

            _graficosSinVentasThumbnailRefreshDebounce = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            _graficosSinVentasThumbnailRefreshDebounce.Tick += GraficosSinVentasThumbnailRefreshDebounce_Tick;
        }

        private static void OfferOpenFile(string path)
        {
            // The extension is lower-cased, so ".PDF" is treated as PDF as well. Any other
            // extension gets the Excel message.
            var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? "";
            var msg = ext == ".pdf"
                ? "Informe exportado a PDF.\n¿Desea abrirlo?"
                : "Informe exportado a Excel exitosamente.\n¿Desea abrirlo?";
            var result = Helpers.CustomMessageBox.Show(msg, "Exportación Completa", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                if (ext == ".pdf")
                {
                    // PDFs open in the in-app preview as a modal dialog instead of the shell.
                    var w = new PdfPreviewWindow(path);
                    w.ShowDialog();
                    return;
                }
                // UseShellExecute = true makes the OS open the file with its associated
                // application; on .NET Core it defaults to false.
                var psi = new ProcessStartInfo(path) { UseShellExecute = true };
                Process.Start(psi);
            }
        }

        private void CargarMetodosPagoHistorial()
        {
            // The current choice is read before Clear, which drops the selection, so it can be
            // restored afterwards.
            var seleccionActual = cmbMetodoPagoHistorial.SelectedItem as string;
            cmbMetodoPagoHistorial.Items.Clear();
            cmbMetodoPagoHistorial.Items.Add("Todos");

            // includePoint keeps the integrated methods (Point, QR) in the filter, since past sales
            // may have used them; the helper itself falls back to the defaults when settings hold
            // none.
            var metodos = Helpers.PaymentMethodsSettingsHelper.LoadPaymentMethods(includePoint: true);
            foreach (var metodo in metodos)
            {
                cmbMetodoPagoHistorial.Items.Add(metodo);
            }

            if (!string.IsNullOrWhiteSpace(seleccionActual))
            {
                foreach (var item in cmbMetodoPagoHistorial.Items)
                {
                    if (string.Equals(item?.ToString(), seleccionActual, StringComparison.OrdinalIgnoreCase))
                    {
                        cmbMetodoPagoHistorial.SelectedItem = item;
                        return;
                    }
                }
            }

            cmbMetodoPagoHistorial.SelectedIndex = 0;
        }

        private async Task ActualizarEtiquetaNumeroHistorialAsync()
        {
            bool pointIntegrado;
            try
            {
                // On a query failure the label is left as it was.
                pointIntegrado = await _dbHelper.HasPointCobrosAsync();
            }
            catch (Exception)
            {
                return;
            }

            AplicarEtiquetaNumeroHistorial(pointIntegrado);
        }

        private void AplicarEtiquetaNumeroHistorial(bool pointIntegrado)
        {
            if (lblHistNumeroInterno == null) return;

            bool afipDisponible = ReprocesoAfipDisponible;
            // Four label variants, one for each combination of ARCA availability and Point
            // integration.
            lblHistNumeroInterno.Text = afipDisponible && pointIntegrado
                ? "N° Interno / Fiscal / Operación Point:"
                : afipDisponible
                    ? "N° Interno / Fiscal:"
                    : pointIntegrado
                        ? "N° Interno / Operación Point:"
                        : "N° Interno:";

            if (txtBuscarNumero != null)
            {
                // The fiscal-number search hint appears only when ARCA is available; the Point
                // hint is added when Point is integrated.
                var ayudaFiscal = afipDisponible
                    ? " o por el número fiscal (por ejemplo 0003-00000456, 3-456 o solo 456)"
                    : string.Empty;

                txtBuscarNumero.ToolTip = pointIntegrado
                    ? $"Podés buscar por número interno{ayudaFiscal} o por el número de operación impreso en el ticket de Mercado Pago Point."
                    : $"Buscá por número interno{ayudaFiscal}.";
            }
        }

        private void AplicarColumnasVariantesInformes()
        {
            // The headers are set even when the columns stay hidden, so turning variants on later
            // shows the right names.
            bool areVariants = Helpers.VariantModeHelper.AreVariantsEnabled();
            var attr1Label = Helpers.VariantModeHelper.GetAttribute1Label();
            var attr2Label = Helpers.VariantModeHelper.GetAttribute2Label();

            if (colBajoStockAtributo1 != null)
            {
                colBajoStockAtributo1.Header = attr1Label;
                colBajoStockAtributo1.Visibility = areVariants ? Visibility.Visible : Visibility.Collapsed;
            }

            if (colBajoStockAtributo2 != null)
            {
                colBajoStockAtributo2.Header = attr2Label;
                colBajoStockAtributo2.Visibility = areVariants ? Visibility.Visible : Visibility.Collapsed;
            }

            if (colGraficosSinVentasAtributo1 != null)
            {
                colGraficosSinVentasAtributo1.Header = attr1Label;
                colGraficosSinVentasAtributo1.Visibility = areVariants ? Visibility.Visible : Visibility.Collapsed;
            }

            if (colGraficosSinVentasAtributo2 != null)
            {
                colGraficosSinVentasAtributo2.Header = attr2Label;
                colGraficosSinVentasAtributo2.Visibility = areVariants ? Visibility.Visible : Visibility.Collapsed;
            }

            if (colRotacionAtributo1 != null)
            {
                colRotacionAtributo1.Header = attr1Label;
                colRotacionAtributo1.Visibility = areVariants ? Visibility.Visible : Visibility.Collapsed;
            }

            if (colRotacionAtributo2 != null)
            {
                colRotacionAtributo2.Header = attr2Label;
                colRotacionAtributo2.Visibility = areVariants ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private static string FormatearProductoConVariantes(
            string articulo,
            string marca,
            string? atributo1Valor,
            string? atributo2Valor,
            bool incluirMarcaSiSimple = false)
        {
            // Null inputs become empty and whitespace is trimmed, so " Remera " gives "Remera".
            var articuloTexto = articulo?.Trim() ?? string.Empty;
            var marcaTexto = marca?.Trim() ?? string.Empty;

            // Without variants, the brand is added as "article - brand" only when requested and
            // not blank.
            if (!Helpers.VariantModeHelper.AreVariantsEnabled())
            {
                return incluirMarcaSiSimple && !string.IsNullOrWhiteSpace(marcaTexto)
                    ? $"{articuloTexto} - {marcaTexto}"
                    : articuloTexto;
            }

            var variantes = Helpers.VariantModeHelper.GetVariantSummary(
                Helpers.VariantModeHelper.GetAttribute1Label(),
                atributo1Valor,
                Helpers.VariantModeHelper.GetAttribute2Label(),
                atributo2Valor);

            // In variant mode the brand is never added. When the summary is "Sin variantes" only
            // the article is returned; otherwise the summary follows a dash.
            return string.Equals(variantes, "Sin variantes", StringComparison.OrdinalIgnoreCase)
                ? articuloTexto
                : $"{articuloTexto} - {variantes}";
        }

        private async void TabInformes_Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Queued at Loaded priority, below Render, so it runs after the new tab's pending
            // layout and render work.
            Dispatcher.BeginInvoke(new Action(ActualizarColoresGraficos), DispatcherPriority.Loaded);

            // SelectionChanged can bubble up from nested selectors; OfType<TabItem> and the
            // Contains checks below keep those events from starting timings or loads.
            foreach (var addedTab in e.AddedItems.OfType<TabItem>())
            {
                // A click may already have started this tab's stopwatch; the method starts one
                // only when none exists.
                StartTabTimingIfMissing(addedTab, "SelectionChanged");
                LogTabTiming(addedTab, "Seleccionado", "TRACE", new Dictionary<string, string>
                {
                    ["Stage"] = "SelectionChanged"
                });
                TrackTabRenderTiming(addedTab);
            }

            // Stock and charts reload on every selection, the charts with their default range
            // ending today. Rotation reloads only when flagged; cash and profit load only when
            // needed.
            if (e.AddedItems.Contains(tabInformeStock))
            {
                Dispatcher.BeginInvoke(new Action(async () => await GenerarInformeStockAsync()), DispatcherPriority.Loaded);
            }

            if (e.AddedItems.Contains(tabRotacion) && _rotacionNeedsRefresh)
            {
                Dispatcher.BeginInvoke(new Action(async () => await GenerarInformeRotacionAsync()), DispatcherPriority.Loaded);
            }

            if (e.AddedItems.Contains(tabCaja))
            {
                CargarCajaInformesSiHaceFalta();
            }

            if (e.AddedItems.Contains(TabGanancias))
            {
                CargarGananciasInformesSiHaceFalta();
            }

            if (e.AddedItems.Contains(tabGraficos))
            {
                Dispatcher.BeginInvoke(new Action(async () =>
                    await AplicarRangoGraficosAsync(GraficosDesdeDefault, DateTime.Today)),
                    DispatcherPriority.Loaded);
            }
        }

        private void TabInformes_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Finds the TabItem under the click. Clicks outside a tab, or on the tab already
            // selected, start no timing.
            var tab = FindVisualAncestor<TabItem>(e.OriginalSource as DependencyObject);
            if (tab == null || tab.IsSelected)
            {
                return;
            }

            // This overwrites any earlier stopwatch, so timing runs from this click.
            _tabSelectionStopwatches[tab] = Stopwatch.StartNew();
            LogTabTiming(tab, "Click", "TRACE", new Dictionary<string, string>
            {
                ["Stage"] = "Input",
                ["Input"] = "MouseLeftButtonDown"
            });
        }

        private void StartTabTimingIfMissing(TabItem tab, string origin)
        {
            // Does not restart a stopwatch already running, so the click-based timing is kept when
            // SelectionChanged follows.
            if (_tabSelectionStopwatches.ContainsKey(tab))
            {
                return;
            }

            _tabSelectionStopwatches[tab] = Stopwatch.StartNew();
            LogTabTiming(tab, "Inicio", "TRACE", new Dictionary<string, string>
            {
                ["Stage"] = "Start",
                ["Origin"] = origin
            });
        }
    }
    }
