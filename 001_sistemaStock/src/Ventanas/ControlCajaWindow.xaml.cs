/*
 * Drives the cash-control window for one branch and terminal. It loads the user's cash permissions
 * and finds the active cash session, then shows that session's totals and movements. From there
 * the user can open a session, record or void movements, count cash and close the session. Startup
 * runs once through InitializeAsync after the first render, and it loads permissions before the
 * first refresh so button states are known. RefrescarAsync is where every action returns: it bumps
 * _refreshVersion and replaces a cancellation source, so background loads started by an older
 * refresh drop their results. ApplyPermissionStateToControls recomputes every button from the
 * permission flags, the active session and the loaded report, and runs after each state change.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class ControlCajaWindow : Window
    {
        /// <summary>
        /// Raised only after CerrarCajaSesionAsync succeeds in BtnCerrarSesion_Click. Because it is
        /// static, code elsewhere can react to a closed session without holding a reference to this
        /// window. Subscriber exceptions are swallowed at the raise site, so they never stop the
        /// refresh that follows.
        /// </summary>
        internal static event Action? SesionCerrada;

        /// <summary>
        /// Set once in the constructor to the helper returned by CartDatabaseSession.Bind. Every
        /// read and write in this window goes through it.
        /// </summary>
        private readonly IDatabaseHelper _dbHelper;
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Comes from the service provider when one is registered, otherwise it is built over
        /// _dbHelper. Its only use here is deciding whether blind counting is active for the
        /// current user.
        /// </summary>
        private readonly CajaBlindCountPolicy _blindCountPolicy;
        /// <summary>
        /// Read from the policy once in CargarPermisosAsync. While true, expected totals are hidden
        /// and the count/close prompts never show the expected cash.
        /// </summary>
        private bool _arqueoCiego;
        /// <summary>
        /// Started when the field initializes, before the constructor body runs. Every timing value
        /// logged during startup is read from this one clock.
        /// </summary>
        private readonly Stopwatch _initSw = Stopwatch.StartNew();
        /// <summary>
        /// Holds the single startup task so that repeated InitializeAsync calls share it instead of
        /// loading twice.
        /// </summary>
        private Task? _initializationTask;
        /// <summary>
        /// Stays false until every permission check has completed. Every button enablement and
        /// EnsurePermission requires it, so a failed or pending load leaves all actions blocked.
        /// </summary>
        private bool _permissionsLoaded;
        private bool _canAbrirCaja;
        private bool _canIngresoManual;
        private bool _canAporte;
        private bool _canRetiro;
        private bool _canGasto;
        private bool _canPago;
        private bool _canDesperdicio;
        private bool _canArqueo;
        private bool _canCerrarSesion;
        private bool _canVerInformeSesion;
        private bool _canAnularMovimiento;
        /// <summary>
        /// Display labels of the manual-movement actions the user lacks, rebuilt by
        /// CargarPermisosAsync. ApplyPermissionStateToControls turns the list into the warning
        /// shown over the movements section, and an empty list hides that warning.
        /// </summary>
        private List<string> _accionesDeMovimientoBloqueadas = new();
        /// <summary>
        /// Tracks the buttons whose tooltip and show-on-disabled flag were set by
        /// AplicarAyudaDePermiso. Only those buttons get the values cleared when the permission
        /// comes back.
        /// </summary>
        private readonly HashSet<Button> _botonesConAyudaDePermiso = new();
        /// <summary>
        /// True while BtnAbrirCaja_Click is awaiting the database. It keeps the open button
        /// disabled and makes a second click return at once.
        /// </summary>
        private bool _isOpeningCaja;

        // Indicación mostrada en cada cuadro de texto de monto: el arqueo y el cierre
        // cuentan solo el efectivo, así que aclaramos qué no debe incluirse.
        internal const string IndicacionConteoEfectivo =
            "Contá solo el efectivo del cajón. Transferencias, tarjetas y Mercado Pago no se cuentan acá.";
        /// <summary>
        /// The session the window is acting on, or null when none is open. It is replaced on each
        /// refresh, and every movement, void and report action checks it before doing anything.
        /// </summary>
        private CajaSesion? _sesionActiva;
        /// <summary>
        /// The report loaded for the active session. It stays null until the background load
        /// finishes, and arqueo and close stay disabled until then because both compare against its
        /// CajaEsperada.
        /// </summary>
        private ReporteCajaDto? _reporteSesion;
        /// <summary>
        /// Unfiltered movements from the last report. AplicarFiltroMovimientos always filters from
        /// this list, never from the grid's current rows.
        /// </summary>
        private List<CajaMovimientoResumen> _movimientos = new();
        /// <summary>
        /// Incremented at the start of each RefrescarAsync. Background loads capture the value they
        /// started with and skip UI updates once it no longer matches. Example: refresh 3 is still
        /// waiting on the database when refresh 4 starts, so refresh 3 sees 3 != 4 and returns.
        /// </summary>
        private int _refreshVersion;
        /// <summary>
        /// Cancelled and replaced on every refresh, so database reads still running from the
        /// previous refresh observe cancellation.
        /// </summary>
        private CancellationTokenSource? _refreshCts;

        /// <summary>
        /// Both dependencies are required: a null for either throws ArgumentNullException before
        /// any other field is set.
        /// </summary>
        public ControlCajaWindow(IDatabaseHelper dbHelper, PermissionService permissionService)
        {
            InitializeComponent();
            // The local-amount column header reads "Monto pesos" for Uruguay; elsewhere it uses
            // the local currency display code.
            colMontoLocal.Header = BusinessRegion.IsUruguay ? "Monto pesos" : $"Monto {CurrencyFormatter.GetLocalDisplayCode()}";
            long constructorMs = _initSw.ElapsedMilliseconds;
            // The injected helper is unwrapped and then bound again with a callback that returns
            // null. The result is the only database helper this window uses.
            _dbHelper = CartDatabaseSession.Bind(CartDatabaseSession.Unwrap(dbHelper ?? throw new ArgumentNullException(nameof(dbHelper))), () => null);
            _permissionService = permissionService ?? throw new ArgumentNullException(nameof(permissionService));
            _blindCountPolicy = App.ServiceProvider?.GetService<CajaBlindCountPolicy>()
                ?? new CajaBlindCountPolicy(_dbHelper);
            // Runs before any data loads, so every action button starts disabled and shows its
            // permission tooltip until CargarPermisosAsync completes.
            ResetPermissionState();
            Loaded += ControlCajaWindow_Loaded;
            DpiChanged += (_, _) => WindowWorkAreaHelper.EnsureVisible(this);
            SourceInitialized += (_, _) => WindowWorkAreaHelper.ApplyInitialWorkAreaHeight(this);
            // Read in the constructor just like constructorMs. InitToLoadedMs in the log is
            // therefore the time between these two readings inside the constructor.
            long loadedMs = _initSw.ElapsedMilliseconds;
            ContentRendered += ControlCajaWindow_ContentRendered;
            // Logs the three startup timings once the content has rendered, and re-checks that the
            // window fits the work area at its final size.
            ContentRendered += (_, _) =>
            {
                long renderedMs = _initSw.ElapsedMilliseconds;
                WindowWorkAreaHelper.EnsureVisible(this);
                AppLog.Info(
                    "Caja",
                    "ControlCajaWindowInit",
                    "Métricas de inicialización de ControlCajaWindow.",
                    "OK",
                    duracionMs: renderedMs,
                    extra: new Dictionary<string, string>
                    {
                        ["ConstructorMs"] = constructorMs.ToString(CultureInfo.InvariantCulture),
                        ["InitToLoadedMs"] = (loadedMs - constructorMs).ToString(CultureInfo.InvariantCulture),
                        ["InitToContentRenderedMs"] = renderedMs.ToString(CultureInfo.InvariantCulture)
                    });
            };
        }

        /// <summary>
        /// Returns the same task to every caller thanks to ??=. The first call starts
        /// InitializeCoreAsync, and later calls, including the one from ContentRendered, await the
        /// same work rather than loading again.
        /// </summary>
        public Task InitializeAsync()
        {
            return _initializationTask ??= InitializeCoreAsync();
        }

        private void ControlCajaWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes itself, so the work-area check runs only on the first Loaded.
            Loaded -= ControlCajaWindow_Loaded;
            WindowWorkAreaHelper.EnsureVisible(this);
        }

        /// <summary>
        /// Async void because it is an event handler, so the try/catch below is the only place
        /// startup failures are caught. Without it they would reach the dispatcher unhandled.
        /// </summary>
        private async void ControlCajaWindow_ContentRendered(object? sender, EventArgs e)
        {
            // Removes itself first so a later ContentRendered cannot start initialization again.
            ContentRendered -= ControlCajaWindow_ContentRendered;
#pragma warning disable CS4014
            LogFirstIdleAsync();
#pragma warning restore CS4014
            try
            {
                await InitializeAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Caja",
                    "ControlCajaInitFallo",
                    "No se pudo cargar el estado inicial del control de caja.",
                    ex,
                    resultado: "ERROR");
                // On failure both panels are hidden and the status text asks for a reopen.
                // Permission flags stay as reset, or as partly loaded, and
                // ApplyPermissionStateToControls reflects that.
                tbEstadoGeneral.Text = "No se pudo cargar el estado de caja. Cerrá esta ventana y volvé a abrirla.";
                tbCierresObservados.Text = string.Empty;
                pnlApertura.Visibility = Visibility.Collapsed;
                pnlSesionActiva.Visibility = Visibility.Collapsed;
                ApplyPermissionStateToControls();
            }
        }

        private async Task LogFirstIdleAsync()
        {
            // Awaiting an empty dispatcher operation at ContextIdle priority resumes only after
            // the queued higher-priority work, including layout and render, has been processed.
            // That makes the timestamp below the first idle point after rendering.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);

            long idleMs = _initSw.ElapsedMilliseconds;
            AppLog.Info(
                "Caja",
                "ControlCajaWindowFirstIdle",
                "La ventana llegó al primer ContextIdle posterior al render.",
                "OK",
                duracionMs: idleMs,
                extra: new Dictionary<string, string>
                {
                    ["ActualWidth"] = ActualWidth.ToString("0.##", CultureInfo.InvariantCulture),
                    ["ActualHeight"] = ActualHeight.ToString("0.##", CultureInfo.InvariantCulture),
                    ["WorkAreaWidth"] = WindowWorkAreaHelper.GetWorkAreaInDips(this).Width.ToString("0.##", CultureInfo.InvariantCulture),
                    ["WorkAreaHeight"] = WindowWorkAreaHelper.GetWorkAreaInDips(this).Height.ToString("0.##", CultureInfo.InvariantCulture),
                    ["SizeToContent"] = SizeToContent.ToString(),
                    ["LowEndHardware"] = SystemResourceHelper.IsLowEndHardware ? "SI" : "NO",
                    ["Usuario"] = App.CurrentUser?.Username,
                    ["Rol"] = App.CurrentUser?.Role,
                    ["SucursalId"] = SucursalContextHelper.GetCurrentSucursalId().ToString(CultureInfo.InvariantCulture),
                    ["TerminalId"] = SucursalContextHelper.GetCurrentTerminalId()
                });
        }

        /// <summary>
        /// The order matters. Permissions load before the first refresh so that blind-count mode
        /// and button states are in place before session data appears.
        /// </summary>
        private async Task InitializeCoreAsync()
        {
            long inicioMs = _initSw.ElapsedMilliseconds;
            // Clears any permission state before reloading it, so a stale true flag never survives
            // into the new load.
            ResetPermissionState();
            // Selects the first filter item. AplicarFiltroMovimientos treats an item with an empty
            // or missing Tag as no type filter.
            cmbFiltroTipo.SelectedIndex = 0;
            await CargarPermisosAsync();
            long permisosMs = _initSw.ElapsedMilliseconds;
            await RefrescarAsync();
            long totalMs = _initSw.ElapsedMilliseconds;
            AppLog.Info(
                "Caja",
                "ControlCajaInitTiming",
                "Tiempos parciales de inicialización de Control de caja.",
                "OK",
                duracionMs: totalMs,
                extra: new Dictionary<string, string>
                {
                    ["DiferidoMs"] = inicioMs.ToString(CultureInfo.InvariantCulture),
                    ["PermisosMs"] = (permisosMs - inicioMs).ToString(CultureInfo.InvariantCulture),
                    ["RefrescarMs"] = (totalMs - permisosMs).ToString(CultureInfo.InvariantCulture),
                    ["TotalInitMs"] = totalMs.ToString(CultureInfo.InvariantCulture)
                });
        }

        private void ResetPermissionState()
        {
            _permissionsLoaded = false;
            _canAbrirCaja = false;
            _canIngresoManual = false;
            _canAporte = false;
            _canRetiro = false;
            _canGasto = false;
            _canPago = false;
            _canDesperdicio = false;
            _canArqueo = false;
            _canCerrarSesion = false;
            _canVerInformeSesion = false;
            _canAnularMovimiento = false;
            ApplyPermissionStateToControls();
        }

        /// <summary>
        /// Only the active-session lookup is awaited here. The report, the suggested opening amount
        /// and the observed-close summary load in background tasks that each check refreshVersion
        /// before touching the UI.
        /// </summary>
        private async Task RefrescarAsync()
        {
            int refreshVersion = ++_refreshVersion;
            // Cancelling the previous source tells any still-running report read to stop. The new
            // token is handed to this refresh's own reads.
            _refreshCts?.Cancel();
            _refreshCts?.Dispose();
            _refreshCts = new CancellationTokenSource();
            var refreshToken = _refreshCts.Token;

            var swRefrescar = Stopwatch.StartNew();
            // While loading, both panels are hidden and the report button is disabled so no action
            // runs against the previous session's data.
            tbEstadoGeneral.Text = "Cargando estado de caja...";
            tbCierresObservados.Text = "Cierres con observación en esta terminal: cargando...";
            pnlApertura.Visibility = Visibility.Collapsed;
            pnlSesionActiva.Visibility = Visibility.Collapsed;
            btnVerInformeSesion.IsEnabled = false;

            // With no current user, or an id of 0 or less, nothing is queried and both panels stay
            // hidden.
            int usuarioId = App.CurrentUser?.Id ?? 0;
            if (usuarioId <= 0)
            {
                tbEstadoGeneral.Text = "No se pudo determinar el usuario actual.";
                pnlApertura.Visibility = Visibility.Collapsed;
                pnlSesionActiva.Visibility = Visibility.Collapsed;
                tbMontoAperturaHint.Visibility = Visibility.Collapsed;
                ApplyPermissionStateToControls();
                return;
            }

            // Resolves to the current sucursal id. The other values that method reads are only
            // logged.
            int sucursalId = ResolveCajaSucursalIdForControl("Refrescar");
            string terminalId = SucursalContextHelper.GetCurrentTerminalId();
            _sesionActiva = await ObtenerCajaSesionActivaParaControlAsync(usuarioId, sucursalId, terminalId, refreshToken);
            long sesionMs = swRefrescar.ElapsedMilliseconds;
            // Another refresh started, or this one was cancelled, while the lookup was pending.
            // Returning here leaves the UI to the newer refresh.
            if (refreshVersion != _refreshVersion || refreshToken.IsCancellationRequested)
            {
                return;
            }

            // A session opened by another user at the same sucursal and terminal is kept and used
            // as-is; this branch only logs that the session is shared.
            if (_sesionActiva != null && _sesionActiva.UsuarioId != usuarioId)
            {
                AppLog.Info(
                    "Caja",
                    "CajaSesionActivaCompartidaUsuarioDistinto",
                    "Se usara una caja activa abierta por otro usuario en la misma sucursal y terminal.",
                    "OK",
                    entidad: "CajaSesion",
                    entidadId: _sesionActiva.Id.ToString(CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string>
                    {
                        ["UsuarioActualId"] = usuarioId.ToString(CultureInfo.InvariantCulture),
                        ["UsuarioActual"] = App.CurrentUser?.Username,
                        ["SesionUsuarioId"] = _sesionActiva.UsuarioId.ToString(CultureInfo.InvariantCulture),
                        ["SesionUsuario"] = _sesionActiva.UsuarioNombre,
                        ["SucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                        ["TerminalId"] = terminalId
                    });
            }

            // The session's own sucursal wins when it has a positive id. As a result the mismatch
            // check below can only fire for a session whose SucursalId is 0 or less and differs
            // from the current id, and that session is then dropped.
            if (_sesionActiva != null && _sesionActiva.SucursalId > 0)
            {
                sucursalId = _sesionActiva.SucursalId;
            }

            if (_sesionActiva != null && _sesionActiva.SucursalId != sucursalId)
            {
                AppLog.Advertencia(
                    "Caja",
                    "CajaSesionContextMismatch",
                    "Se ignora una sesion de caja porque no coincide con la sucursal efectiva del Control de caja.",
                    "IGNORADO",
                    entidad: "CajaSesion",
                    entidadId: _sesionActiva.Id.ToString(CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string>
                    {
                        ["SesionSucursalId"] = _sesionActiva.SucursalId.ToString(CultureInfo.InvariantCulture),
                        ["CurrentSucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                        ["CurrentSucursalName"] = SucursalContextHelper.GetCurrentSucursalNombre(),
                        ["CatalogMode"] = SucursalContextHelper.GetCurrentCatalogMode(),
                        ["TerminalId"] = terminalId
                    });
                _sesionActiva = null;
            }

            long cierresMs = swRefrescar.ElapsedMilliseconds;
            // Exactly one of the open panel and the session panel is visible, chosen by whether a
            // session survived the checks above.
            pnlApertura.Visibility = _sesionActiva == null ? Visibility.Visible : Visibility.Collapsed;
            pnlSesionActiva.Visibility = _sesionActiva != null ? Visibility.Visible : Visibility.Collapsed;
            btnVerInformeSesion.IsEnabled = _sesionActiva != null;

            if (_sesionActiva == null)
            {
                tbEstadoGeneral.Text = $"No hay una sesión de caja abierta para {SucursalContextHelper.GetCajaSucursalTerminalParaMostrar()}.";
                dgMovimientos.ItemsSource = null;
                _movimientos = new List<CajaMovimientoResumen>();
                _reporteSesion = null;
                txtMontoApertura.Text = "0";
                txtObservacionApertura.Clear();
                tbMontoAperturaHint.Visibility = Visibility.Collapsed;
                // With no session open, the suggested opening amount and the observed-close count
                // load in the background; both ignore their results if another refresh has
                // started.
                _ = CargarMontoAperturaSugeridoDiferidoAsync(sucursalId, terminalId, refreshVersion);
                _ = ActualizarResumenCierresObservadosDiferidoAsync(sucursalId, terminalId, refreshVersion);
                AppLog.Info(
                    "Caja",
                    "RefrescarCajaSinSesion",
                    "No se encontro caja activa para la sucursal y terminal actuales.",
                    "SIN_SESION",
                    duracionMs: swRefrescar.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["SesionCheckMs"] = sesionMs.ToString(CultureInfo.InvariantCulture),
                        ["CierresObservados"] = "DIFERIDO",
                        ["MontoAperturaSugerido"] = "DIFERIDO",
                        ["SucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                        ["TerminalId"] = terminalId,
                        ["UsuarioActualId"] = usuarioId.ToString(CultureInfo.InvariantCulture),
                        ["UsuarioActual"] = App.CurrentUser?.Username
                    });
            }
            else
            {
                // Fills every total with "Cargando..." and clears the grid and report. This keeps
                // the previous session's numbers from showing while the new report loads.
                tbMontoAperturaHint.Visibility = Visibility.Collapsed;
                string sucursalMostrar = SucursalContextHelper.GetSucursalTerminalParaMostrar(
                    ResolveCajaSucursalDisplayName(_sesionActiva),
                    _sesionActiva.TerminalNombre);
                tbEstadoGeneral.Text = $"Sesión abierta desde {_sesionActiva.FechaApertura:dd/MM/yyyy HH:mm} por {_sesionActiva.UsuarioNombre} en {sucursalMostrar}. Cargando movimientos y totales...";
                tbMontoAperturaSesion.Text = "Cargando...";
                tbVentasSesion.Text = "Cargando...";
                tbIngresosSesion.Text = "Cargando...";
                tbEgresosSesion.Text = "Cargando...";
                tbDesperdiciosSesion.Text = "Cargando...";
                tbCajaEsperadaSesion.Text = "Cargando...";
                icMediosPagoSesion.ItemsSource = null;
                tbMediosPagoSesionVacio.Visibility = Visibility.Collapsed;
                dgMovimientos.ItemsSource = null;
                _movimientos = new List<CajaMovimientoResumen>();
                _reporteSesion = null;
                AppLog.Info(
                    "Caja",
                    "RefrescarCajaVistaLista",
                    "Control de caja muestra la sesion activa y carga el reporte definitivo en segundo plano.",
                    "OK",
                    duracionMs: swRefrescar.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["SesionCheckMs"] = sesionMs.ToString(CultureInfo.InvariantCulture),
                        ["CierresObservadosMs"] = (cierresMs - sesionMs).ToString(CultureInfo.InvariantCulture),
                        ["CierresObservados"] = "DIFERIDO",
                        ["ReporteLoadMs"] = "DIFERIDO",
                        ["UiUpdateMs"] = "0",
                        ["TotalMs"] = swRefrescar.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                        ["SesionId"] = _sesionActiva.Id.ToString(CultureInfo.InvariantCulture),
                        ["SesionUsuarioId"] = _sesionActiva.UsuarioId.ToString(CultureInfo.InvariantCulture),
                        ["UsuarioActualId"] = usuarioId.ToString(CultureInfo.InvariantCulture),
                        ["Reporte"] = "DIFERIDO"
                    });
                // Not awaited: the session panel is already visible, and the report fills it in
                // later only if this refresh is still current.
                _ = CargarReporteCajaSesionActivaDiferidoAsync(
                    _sesionActiva,
                    usuarioId,
                    sucursalId,
                    terminalId,
                    refreshVersion,
                    refreshToken,
                    swRefrescar,
                    sesionMs,
                    cierresMs);
            }

            // Runs whether or not a session was found, so arqueo and close are disabled again
            // until the new report has loaded.
            ApplyPermissionStateToControls();
            // Queued at Loaded priority so the visibility check runs after the layout change
            // caused by toggling the panels.
            _ = Dispatcher.BeginInvoke(
                () => WindowWorkAreaHelper.EnsureVisible(this, false),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// One payment-method line for the session panel; EsEfectivo drives both the cash marker
        /// and the sort order.
        /// </summary>
        internal sealed record MedioPagoChip(string Texto, bool EsEfectivo);

        private static readonly CultureInfo CulturaArs = CultureInfo.GetCultureInfo("es-AR");
        /// <summary>
        /// Returns an empty list for null input. It drops totals whose absolute value is 0.005 or
        /// less, labels blank methods "Sin medio indicado" and appends "· va a la caja" to cash.
        /// Cash comes first, then the rest by total descending. Example: Tarjeta 300, Efectivo 100,
        /// Transferencia 0.001 gives Efectivo 100 first, then Tarjeta 300, and Transferencia is
        /// dropped.
        /// </summary>
        internal static IReadOnlyList<MedioPagoChip> ConstruirMediosPago(IEnumerable<MetodoPagoTotal>? totales, CultureInfo cultura)
        {
            return (totales ?? Enumerable.Empty<MetodoPagoTotal>())
                .Where(m => Math.Abs(m.Total) > 0.005m)
                .Select(m =>
                {
                    string metodo = string.IsNullOrWhiteSpace(m.MetodoPago) ? "Desconocido" : m.MetodoPago.Trim();
                    bool esEfectivo = string.Equals(metodo, "Efectivo", StringComparison.OrdinalIgnoreCase);
                    // A method literally named "Desconocido" gets the same "Sin medio indicado"
                    // label as a blank one.
                    string texto = (string.Equals(metodo, "Desconocido", StringComparison.OrdinalIgnoreCase)
                        ? "Sin medio indicado"
                        : metodo)
                        + " " + m.Total.ToCurrencyClean(cultura)
                        + (esEfectivo ? " · va a la caja" : string.Empty);
                    return (chip: new MedioPagoChip(texto, esEfectivo), total: m.Total);
                })
                .OrderByDescending(x => x.chip.EsEfectivo)
                .ThenByDescending(x => x.total)
                .Select(x => x.chip)
                .ToList();
        }

        /// <summary>
        /// Shows the empty-state text only when ConstruirMediosPago returned no items.
        /// </summary>
        private void PintarMediosPago(IEnumerable<MetodoPagoTotal>? totales)
        {
            var items = ConstruirMediosPago(totales, CulturaArs);
            icMediosPagoSesion.ItemsSource = items;
            tbMediosPagoSesionVacio.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task CargarReporteCajaSesionActivaDiferidoAsync(
            CajaSesion sesion,
            int usuarioId,
            int sucursalId,
            string terminalId,
            int refreshVersion,
            CancellationToken refreshToken,
            Stopwatch swRefrescar,
            long sesionMs,
            long cierresMs)
        {
            try
            {
                // An open session has no close date, so the report runs up to the current time.
                DateTime hasta = sesion.FechaCierre ?? DateTime.Now;
                var reporte = await Helpers.UiReadScheduler.RunAsync(
                    () => _dbHelper.GetReporteCajaAsync(
                        sesion.FechaApertura,
                        hasta,
                        cajaSesionId: sesion.Id,
                        sucursalId: sesion.SucursalId,
                        cancellationToken: refreshToken),
                    "Caja.ControlResumen",
                    refreshToken);
                long reporteMs = swRefrescar.ElapsedMilliseconds;
                // Three guards before applying the report: a newer refresh, a cancelled token, or
                // a different active session all mean this result is stale and is dropped.
                if (refreshVersion != _refreshVersion || refreshToken.IsCancellationRequested || _sesionActiva?.Id != sesion.Id)
                {
                    return;
                }

                _reporteSesion = reporte;
                // A null movement list from the report becomes an empty list, so filtering and
                // counting never see null.
                _movimientos = reporte.MovimientosCaja ?? new List<CajaMovimientoResumen>();
                string sucursalMostrar = SucursalContextHelper.GetSucursalTerminalParaMostrar(
                    ResolveCajaSucursalDisplayName(sesion),
                    sesion.TerminalNombre);
                tbEstadoGeneral.Text = $"Sesión abierta desde {sesion.FechaApertura:dd/MM/yyyy HH:mm} por {sesion.UsuarioNombre} en {sucursalMostrar}.";
                tbMontoAperturaSesion.Text = sesion.MontoApertura.ToCurrencyClean(CulturaArs);
                tbVentasSesion.Text = reporte.TotalVentasNeto.ToCurrencyClean(CulturaArs);
                tbCobradoSesion.Text = "Cobros netos (sin deuda ni saldo a favor): " + reporte.TotalCobrado.ToCurrencyClean(CulturaArs);
                // Ingresos combines manual income and contributions; egresos combines withdrawals,
                // expenses and payments. Waste has its own card and is not part of either.
                tbIngresosSesion.Text = (reporte.TotalIngresosManuales + reporte.TotalAportes).ToCurrencyClean(CulturaArs);
                tbEgresosSesion.Text = (reporte.TotalRetiros + reporte.TotalGastos + reporte.TotalPagos).ToCurrencyClean(CulturaArs);
                tbDesperdiciosSesion.Text = reporte.TotalDesperdicios.ToCurrencyClean(CulturaArs);
                tbCajaEsperadaSesion.Text = reporte.CajaEsperada.ToCurrencyClean(CulturaArs);
                PintarMediosPago(reporte.TotalesPorMetodoPago);
                // Re-applies the current type and text filters to the new movements rather than
                // resetting them.
                AplicarFiltroMovimientos();
                // Enables arqueo and close now that _reporteSesion is set, and enables print if
                // the filtered grid has rows.
                ApplyPermissionStateToControls();

                long totalMs = swRefrescar.ElapsedMilliseconds;
                AppLog.Info(
                    "Caja",
                    "RefrescarCaja",
                    "Refresco de caja completado con el reporte canonico.",
                    "OK",
                    duracionMs: swRefrescar.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["SesionCheckMs"] = sesionMs.ToString(CultureInfo.InvariantCulture),
                        ["CierresObservadosMs"] = (cierresMs - sesionMs).ToString(CultureInfo.InvariantCulture),
                        ["CierresObservados"] = "DIFERIDO",
                        ["ReporteLoadMs"] = (reporteMs - cierresMs).ToString(CultureInfo.InvariantCulture),
                        ["UiUpdateMs"] = (totalMs - reporteMs).ToString(CultureInfo.InvariantCulture),
                        ["TotalMs"] = swRefrescar.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                        ["SesionId"] = _sesionActiva.Id.ToString(CultureInfo.InvariantCulture),
                        ["SesionUsuarioId"] = _sesionActiva.UsuarioId.ToString(CultureInfo.InvariantCulture),
                        ["UsuarioActualId"] = usuarioId.ToString(CultureInfo.InvariantCulture),
                        ["Movimientos"] = _movimientos.Count.ToString(CultureInfo.InvariantCulture),
                        ["VentasNeto"] = _reporteSesion.TotalVentasNeto.ToString(CultureInfo.InvariantCulture),
                        ["CajaEsperada"] = _reporteSesion.CajaEsperada.ToString(CultureInfo.InvariantCulture)
                    });
                // The observed-close summary is loaded only after the report, keeping it off the
                // path that fills the session totals.
                _ = ActualizarResumenCierresObservadosDiferidoAsync(sucursalId, terminalId, refreshVersion);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A failure from a stale refresh is dropped silently. Only the current refresh
                // reports the error in the status text.
                if (refreshVersion != _refreshVersion)
                {
                    return;
                }
                tbEstadoGeneral.Text = $"Sesión abierta desde {sesion.FechaApertura:dd/MM/yyyy HH:mm} por {sesion.UsuarioNombre}. No se pudieron cargar los totales.";
                ApplyPermissionStateToControls();
                AppLog.Advertencia(
                    "Caja",
                    "ReporteCajaSesionActivaDiferido",
                    "No se pudo cargar el reporte definitivo de caja activa fuera del camino critico.",
                    "FALLA",
                    duracionMs: swRefrescar.ElapsedMilliseconds,
                    entidad: "CajaSesion",
                    entidadId: sesion.Id.ToString(CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.Message,
                        ["Tipo"] = ex.GetType().Name,
                        ["SucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                        ["TerminalId"] = terminalId
                    });
            }
        }

        /// <summary>
        /// Returns the current sucursal id unchanged. The settings, secrets and user sucursal
        /// values are read only so the log shows every source side by side; a user without a
        /// SucursalId is logged as 1.
        /// </summary>
        private int ResolveCajaSucursalIdForControl(string reason)
        {
            int currentSucursalId = SucursalContextHelper.GetCurrentSucursalId();
            int userSucursalId = App.CurrentUser?.SucursalId ?? 1;
            int resolvedSucursalId = currentSucursalId;
            var preference = CloudSecretsConfig.GetCloudBranchPreference();
            AppLog.Info(
                "Caja",
                "CajaSucursalContextoControl",
                "Contexto de sucursal usado por Control de caja.",
                "TRACE",
                extra: new Dictionary<string, string>
                {
                    ["Reason"] = reason,
                    ["ResolvedSucursalId"] = resolvedSucursalId.ToString(CultureInfo.InvariantCulture),
                    ["CurrentSucursalId"] = currentSucursalId.ToString(CultureInfo.InvariantCulture),
                    ["CurrentSucursalName"] = SucursalContextHelper.GetCurrentSucursalNombre(),
                    ["SettingsBranchId"] = Settings.Default.CloudBranchId.ToString(CultureInfo.InvariantCulture),
                    ["SettingsBranchName"] = Settings.Default.CloudBranchName,
                    ["SecretsBranchId"] = preference.branchId.ToString(CultureInfo.InvariantCulture),
                    ["SecretsBranchName"] = preference.branchName,
                    ["UserSucursalId"] = userSucursalId.ToString(CultureInfo.InvariantCulture),
                    ["CatalogMode"] = SucursalContextHelper.GetCurrentCatalogMode()
                });
            return resolvedSucursalId;
        }

        /// <summary>
        /// Passes the token through, so a newer refresh can cancel this lookup.
        /// </summary>
        private async Task<CajaSesion?> ObtenerCajaSesionActivaParaControlAsync(
            int usuarioId,
            int sucursalId,
            string terminalId,
            CancellationToken cancellationToken)
        {
            return await _dbHelper.GetCajaSesionActivaAsync(
                usuarioId,
                sucursalId,
                terminalId,
                cancellationToken);
        }

        /// <summary>
        /// An empty string is returned when the UI omits the sucursal. For a session with id above
        /// 1 and a blank or generic "Sucursal principal" name, the secrets preference is tried
        /// first, then settings, then "Sucursal {id}". Example: id 3 with the generic name and a
        /// preference of 3/"Centro" gives "Centro"; with no match it gives "Sucursal 3".
        /// </summary>
        private static string ResolveCajaSucursalDisplayName(CajaSesion sesion)
        {
            if (SucursalContextHelper.ShouldOmitSucursalFromUserInterface)
            {
                return string.Empty;
            }

            string? sesionNombre = sesion.SucursalNombre?.Trim();
            bool nombreGenerico = string.Equals(sesionNombre, "Sucursal principal", StringComparison.OrdinalIgnoreCase);
            if (sesion.SucursalId > 1 && (string.IsNullOrWhiteSpace(sesionNombre) || nombreGenerico))
            {
                var preference = CloudSecretsConfig.GetCloudBranchPreference();
                if (preference.branchId == sesion.SucursalId && !string.IsNullOrWhiteSpace(preference.branchName))
                {
                    return preference.branchName.Trim();
                }

                if (Settings.Default.CloudBranchId == sesion.SucursalId
                    && !string.IsNullOrWhiteSpace(Settings.Default.CloudBranchName))
                {
                    return Settings.Default.CloudBranchName.Trim();
                }

                return $"Sucursal {sesion.SucursalId}";
            }

            // A specific stored name is used as-is. Otherwise, and only for ids of 1 or less, the
            // current sucursal name is used.
            if (!string.IsNullOrWhiteSpace(sesionNombre))
            {
                return sesionNombre;
            }

            return SucursalContextHelper.GetCurrentSucursalNombre();
        }

        /// <summary>
        /// Swallows and logs every failure so the fire-and-forget call in RefrescarAsync never
        /// surfaces an unobserved exception. The success log marks the result STALE when a newer
        /// refresh had already started.
        /// </summary>
        private async Task ActualizarResumenCierresObservadosDiferidoAsync(int sucursalId, string terminalId, int refreshVersion)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                await ActualizarResumenCierresObservadosAsync(sucursalId, terminalId, refreshVersion);
                AppLog.Info(
                    "Caja",
                    "CierresObservadosDiferido",
                    "Resumen de cierres observados cargado fuera del camino critico.",
                    refreshVersion == _refreshVersion ? "OK" : "STALE",
                    duracionMs: sw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["SucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                        ["TerminalId"] = terminalId,
                        ["RefreshVersion"] = refreshVersion.ToString(CultureInfo.InvariantCulture),
                        ["CurrentRefreshVersion"] = _refreshVersion.ToString(CultureInfo.InvariantCulture)
                    });
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "Caja",
                    "CierresObservadosDiferido",
                    "No se pudo cargar el resumen de cierres observados fuera del camino critico.",
                    "FALLA",
                    duracionMs: sw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.Message,
                        ["Tipo"] = ex.GetType().Name,
                        ["SucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                        ["TerminalId"] = terminalId
                    });
            }
        }

        private async Task ActualizarResumenCierresObservadosAsync(int sucursalId, string terminalId, int refreshVersion)
        {
            // Reads every closed session for this sucursal and terminal. No token is passed, so a
            // stale result is caught only by the version check below.
            List<CajaSesion> sesiones = await _dbHelper.GetCajaSesionesAsync(
                null,
                null,
                null,
                sucursalId,
                terminalId,
                "Cerrada");
            if (refreshVersion != _refreshVersion)
            {
                return;
            }

            // Keeps closes with a non-blank observation, newest first by close date (falling back
            // to opening date), with the higher id breaking ties.
            List<CajaSesion> cerradasObservadas = sesiones
                .Where(s => !string.IsNullOrWhiteSpace(s.ObservacionCierre))
                .OrderByDescending(s => s.FechaCierre ?? s.FechaApertura)
                .ThenByDescending(s => s.Id)
                .ToList();

            if (cerradasObservadas.Count == 0)
            {
                tbCierresObservados.Text = "Cierres con observación en esta terminal: 0";
                return;
            }

            CajaSesion ultima = cerradasObservadas[0];
            DateTime fechaReferencia = ultima.FechaCierre ?? ultima.FechaApertura;
            string fechaTexto = fechaReferencia.ToString("dd/MM/yyyy HH:mm");
            // Example: three observed closes, the newest being #42, give "Cierres con observación
            // en esta terminal: 3. Último #42 (date): observation".
            tbCierresObservados.Text =
                $"Cierres con observación en esta terminal: {cerradasObservadas.Count}. " +
                $"Último #{ultima.Id} ({fechaTexto}): {ultima.ObservacionCierre?.Trim()}";
        }

        /// <summary>
        /// Same pattern as the observed-close wrapper: the failure is logged and swallowed, and a
        /// superseded refresh is logged as STALE.
        /// </summary>
        private async Task CargarMontoAperturaSugeridoDiferidoAsync(int sucursalId, string terminalId, int refreshVersion)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                await CargarMontoAperturaSugeridoAsync(sucursalId, terminalId, refreshVersion);
                AppLog.Info(
                    "Caja",
                    "MontoAperturaSugeridoDiferido",
                    "Monto de apertura sugerido cargado fuera del camino critico.",
                    refreshVersion == _refreshVersion ? "OK" : "STALE",
                    duracionMs: sw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["SucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                        ["TerminalId"] = terminalId,
                        ["RefreshVersion"] = refreshVersion.ToString(CultureInfo.InvariantCulture),
                        ["CurrentRefreshVersion"] = _refreshVersion.ToString(CultureInfo.InvariantCulture)
                    });
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "Caja",
                    "MontoAperturaSugeridoDiferido",
                    "No se pudo cargar el monto de apertura sugerido fuera del camino critico.",
                    "FALLA",
                    duracionMs: sw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.Message,
                        ["Tipo"] = ex.GetType().Name,
                        ["SucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                        ["TerminalId"] = terminalId
                    });
            }
        }

        private async Task CargarMontoAperturaSugeridoAsync(int sucursalId, string terminalId, int refreshVersion)
        {
            List<CajaSesion> sesiones = await _dbHelper.GetCajaSesionesAsync(
                null,
                null,
                null,
                sucursalId,
                terminalId,
                "Cerrada");
            if (refreshVersion != _refreshVersion)
            {
                return;
            }

            // The most recent closed session by close date (falling back to opening date), with
            // the higher id breaking ties; null when the terminal has never closed a session.
            CajaSesion? ultimaCerrada = sesiones
                .OrderByDescending(s => s.FechaCierre ?? s.FechaApertura)
                .ThenByDescending(s => s.Id)
                .FirstOrDefault();

            // The suggestion is the cash counted at the last close, or 0 when there is none. It is
            // written with N2 in the current culture, and BtnAbrirCaja_Click parses it back with
            // TryParseDecimalFlexible.
            decimal montoSugerido = ultimaCerrada?.MontoContadoCierre ?? 0m;
            txtMontoApertura.Text = montoSugerido.ToString("N2", CultureInfo.CurrentCulture);
            txtObservacionApertura.Clear();

            // The hint appears only when a previous close exists; its text includes the close time
            // only when FechaCierre has a value.
            tbMontoAperturaHint.Visibility = ultimaCerrada != null ? Visibility.Visible : Visibility.Collapsed;
            if (ultimaCerrada?.FechaCierre is DateTime fecha)
            {
                tbMontoAperturaHint.Text = $"Sugerido según el último cierre de esta terminal ({fecha:dd/MM/yyyy HH:mm}).";
            }
            else
            {
                tbMontoAperturaHint.Text = "Sugerido según el último cierre de esta terminal.";
            }
        }

        /// <summary>
        /// Returns the six flags exactly as given. The movement permissions are therefore
        /// independent, and the general Movimientos permission does not widen or narrow them.
        /// </summary>
        internal static (bool CanIngresoManual, bool CanAporte, bool CanRetiro, bool CanGasto, bool CanPago, bool CanDesperdicio)
            ResolverPermisosDeAccionesMovimiento(
                bool ingresoManual,
                bool aporte,
                bool retiro,
                bool gasto,
                bool pago,
                bool desperdicio)
        {
            return (
                ingresoManual,
                aporte,
                retiro,
                gasto,
                pago,
                desperdicio);
        }

        /// <summary>
        /// Starts all eleven permission checks and the blind-count check concurrently and awaits
        /// them together. If any one throws, WhenAll rethrows, _permissionsLoaded stays false, and
        /// the exception reaches the ContentRendered handler.
        /// </summary>
        private async Task CargarPermisosAsync()
        {
            var swPermisos = Stopwatch.StartNew();
            Task<bool> tMover = _permissionService.HasPermissionAsync("Ventas.ControlCaja.Movimientos");
            Task<bool> tAbrir = _permissionService.HasPermissionAsync("Ventas.ControlCaja.Abrir");
            Task<bool> tIngresoManual = _permissionService.HasPermissionAsync("Ventas.ControlCaja.IngresoManual");
            Task<bool> tAporte = _permissionService.HasPermissionAsync("Ventas.ControlCaja.Aporte");
            Task<bool> tRetiro = _permissionService.HasPermissionAsync("Ventas.ControlCaja.Retiro");
            Task<bool> tGasto = _permissionService.HasPermissionAsync("Ventas.ControlCaja.Gasto");
            Task<bool> tPago = _permissionService.HasPermissionAsync("Ventas.ControlCaja.Pago");
            Task<bool> tDesperdicio = _permissionService.HasPermissionAsync("Ventas.ControlCaja.Desperdicios");
            Task<bool> tArqueo = _permissionService.HasPermissionAsync("Ventas.ControlCaja.Arqueo");
            Task<bool> tCerrar = _permissionService.HasPermissionAsync("Ventas.ControlCaja.Cerrar");
            Task<bool> tVerInforme = _permissionService.HasPermissionAsync("Ventas.ControlCaja.VerInforme");
            Task<bool> tArqueoCiego = _blindCountPolicy.IsActiveForCurrentUserAsync();

            await Task.WhenAll(
                tMover,
                tAbrir,
                tIngresoManual,
                tAporte,
                tRetiro,
                tGasto,
                tPago,
                tDesperdicio,
                tArqueo,
                tCerrar,
                tVerInforme,
                tArqueoCiego);

            // Reading Result here does not block, because WhenAll has already completed every
            // task.
            _arqueoCiego = tArqueoCiego.Result;
            // Blind mode is applied as soon as it is known, before any report values can be
            // written to the cards it hides.
            AplicarModoArqueoCiego();

            bool puedeMover = tMover.Result;
            var permisosMovimientos = ResolverPermisosDeAccionesMovimiento(
                tIngresoManual.Result,
                tAporte.Result,
                tRetiro.Result,
                tGasto.Result,
                tPago.Result,
                tDesperdicio.Result);
            _canAbrirCaja = tAbrir.Result;
            _canIngresoManual = permisosMovimientos.CanIngresoManual;
            _canAporte = permisosMovimientos.CanAporte;
            _canRetiro = permisosMovimientos.CanRetiro;
            _canGasto = permisosMovimientos.CanGasto;
            _canPago = permisosMovimientos.CanPago;
            _canDesperdicio = permisosMovimientos.CanDesperdicio;
            _canArqueo = tArqueo.Result;
            _canCerrarSesion = tCerrar.Result;
            _canVerInformeSesion = tVerInforme.Result;
            // Voiding a movement is governed only by the general Movimientos permission, not by
            // the per-type flags.
            _canAnularMovimiento = puedeMover;
            _permissionsLoaded = true;

            // Cuáles de los permisos de "Movimientos manuales" le faltan (para el aviso
            // que se muestra sobre esa sección).
            var accionesDeMovimientoBloqueadas = new List<string>();
            // Only the six movement types and Arqueo feed the warning over the movements section;
            // close and report permissions are not listed.
            AgregarSiBloqueado(_canIngresoManual, "Ingreso manual");
            AgregarSiBloqueado(_canAporte, "Aporte");
            AgregarSiBloqueado(_canRetiro, "Retiro");
            AgregarSiBloqueado(_canGasto, "Gasto");
            AgregarSiBloqueado(_canPago, "Pago");
            AgregarSiBloqueado(_canDesperdicio, "Desperdicio");
            AgregarSiBloqueado(_canArqueo, "Arqueo");

            // Diagnóstico: registra los permisos efectivos que llegaron a la pantalla.
            swPermisos.Stop();
            // A load taking more than 500 ms is logged as LENTO instead of OK.
            AppLog.Info(
                "Caja",
                "CargarPermisosCaja",
                "Carga de permisos de Control de caja completada.",
                swPermisos.ElapsedMilliseconds > 500 ? "LENTO" : "OK",
                duracionMs: swPermisos.ElapsedMilliseconds,
                extra: new Dictionary<string, string>
                {
                    ["PuedeMover"] = puedeMover ? "SI" : "NO",
                    ["Abrir"] = _canAbrirCaja ? "SI" : "NO",
                    ["Cerrar"] = _canCerrarSesion ? "SI" : "NO",
                    ["VerInforme"] = _canVerInformeSesion ? "SI" : "NO",
                    ["Anular"] = _canAnularMovimiento ? "SI" : "NO",
                    ["IngresoManual"] = _canIngresoManual ? "SI" : "NO",
                    ["Aporte"] = _canAporte ? "SI" : "NO",
                    ["Retiro"] = _canRetiro ? "SI" : "NO",
                    ["Gasto"] = _canGasto ? "SI" : "NO",
                    ["Pago"] = _canPago ? "SI" : "NO",
                    ["Desperdicio"] = _canDesperdicio ? "SI" : "NO",
                    ["Arqueo"] = _canArqueo ? "SI" : "NO",
                    ["Bloqueadas"] = CajaPermisosAyuda.ResumirBloqueadas(accionesDeMovimientoBloqueadas)
                });

            // The list is stored only after logging, and the ApplyPermissionStateToControls call
            // that follows is what shows or hides the warning built from it.
            _accionesDeMovimientoBloqueadas = accionesDeMovimientoBloqueadas;
            ApplyPermissionStateToControls();

            void AgregarSiBloqueado(bool permitido, string accion)
            {
                if (!permitido)
                {
                    accionesDeMovimientoBloqueadas.Add(accion);
                }
            }
        }

        /// <summary>
        /// En arqueo ciego no se muestran montos esperados de la caja (ventas,
        /// ingresos, egresos, desperdicios ni caja esperada). Queda visible la apertura.
        /// </summary>
        private void AplicarModoArqueoCiego()
        {
            // Called only from CargarPermisosAsync, which runs once per window, so the mode is
            // fixed for the window's lifetime.
            Visibility esperados = _arqueoCiego ? Visibility.Collapsed : Visibility.Visible;
            cardVentasSesion.Visibility = esperados;
            cardIngresosSesion.Visibility = esperados;
            cardEgresosSesion.Visibility = esperados;
            cardDesperdiciosSesion.Visibility = esperados;
            cardCajaEsperadaSesion.Visibility = esperados;
        }

        /// <summary>
        /// Recomputes every button from current state and is safe to call repeatedly. Opening needs
        /// no session and no open in progress; arqueo and close need the loaded report; the report
        /// button needs a session; printing needs visible grid rows.
        /// </summary>
        private void ApplyPermissionStateToControls()
        {
            btnAbrirCaja.IsEnabled = _permissionsLoaded && _canAbrirCaja && _sesionActiva == null && !_isOpeningCaja;
            btnIngresoManual.IsEnabled = _permissionsLoaded && _canIngresoManual;
            btnAporte.IsEnabled = _permissionsLoaded && _canAporte;
            btnRetiro.IsEnabled = _permissionsLoaded && _canRetiro;
            btnGasto.IsEnabled = _permissionsLoaded && _canGasto;
            btnPago.IsEnabled = _permissionsLoaded && _canPago;
            btnDesperdicio.IsEnabled = _permissionsLoaded && _canDesperdicio;
            btnArqueo.IsEnabled = _permissionsLoaded && _canArqueo && _reporteSesion != null;
            btnCerrarSesion.IsEnabled = _permissionsLoaded && _canCerrarSesion && _reporteSesion != null;
            btnVerInformeSesion.IsEnabled = _permissionsLoaded && _canVerInformeSesion && _sesionActiva != null;
            // Items.Count reflects the filtered rows, so printing is disabled when a filter hides
            // every movement.
            btnImprimirMovimientos.IsEnabled = _permissionsLoaded && _canVerInformeSesion && dgMovimientos.Items.Count > 0;

            // El botón deshabilitado muestra el motivo al posar el mouse sobre él.
            AplicarAyudaDePermiso(btnIngresoManual, _canIngresoManual, "registrar ingresos manuales", "Ingreso manual");
            AplicarAyudaDePermiso(btnAporte, _canAporte, "registrar aportes", "Aporte");
            AplicarAyudaDePermiso(btnRetiro, _canRetiro, "registrar retiros", "Retiro");
            AplicarAyudaDePermiso(btnGasto, _canGasto, "registrar gastos", "Gasto");
            AplicarAyudaDePermiso(btnPago, _canPago, "registrar pagos", "Pago");
            // Anulación and printing get no tooltip here; their checks happen only in
            // EnsurePermission when clicked.
            AplicarAyudaDePermiso(btnDesperdicio, _canDesperdicio, "registrar desperdicios", "Registrar desperdicios");
            AplicarAyudaDePermiso(btnArqueo, _canArqueo, "hacer el arqueo de caja", "Arqueo de caja");
            AplicarAyudaDePermiso(btnCerrarSesion, _canCerrarSesion, "cerrar la caja", "Cerrar caja");
            AplicarAyudaDePermiso(btnVerInformeSesion, _canVerInformeSesion, "ver el informe de caja", "Ver informe de caja");

            // Aviso visible sobre "Movimientos manuales" cuando faltan permisos.
            string? avisoPermisos = CajaPermisosAyuda.MensajeAyudaMovimientos(_accionesDeMovimientoBloqueadas);
            MovimientosPermisosHint.Visibility = avisoPermisos == null ? Visibility.Collapsed : Visibility.Visible;
            MovimientosPermisosHintText.Text = avisoPermisos ?? string.Empty;
        }

        /// <summary>
        /// WPF no muestra el tooltip de un botón deshabilitado, así que para los
        /// que están deshabilitados por permisos se fuerza. Al recuperar el permiso
        /// se limpian el tooltip y ese ajuste.
        /// </summary>
        private void AplicarAyudaDePermiso(Button boton, bool permitido, string accion, params string[] permisosRequeridos)
        {
            // The Remove check makes clearing happen only for buttons this method had marked,
            // leaving tooltips on other buttons alone.
            if (permitido)
            {
                if (_botonesConAyudaDePermiso.Remove(boton))
                {
                    boton.ClearValue(ToolTipService.ShowOnDisabledProperty);
                    boton.ClearValue(FrameworkElement.ToolTipProperty);
                }
                return;
            }

            // Adding an already-tracked button is a no-op in the set, and the tooltip is simply
            // rewritten.
            _botonesConAyudaDePermiso.Add(boton);
            ToolTipService.SetShowOnDisabled(boton, true);
            boton.ToolTip = CajaPermisosAyuda.MensajeBloqueo(accion, permisosRequeridos);
        }

        /// <summary>
        /// Checked again at click time because a button can still raise Click when its state
        /// changed since the last ApplyPermissionStateToControls. When permissions never loaded,
        /// the message points to reopening instead of naming missing permissions.
        /// </summary>
        private bool EnsurePermission(bool allowed, string actionLabel, params string[] permisosRequeridos)
        {
            if (_permissionsLoaded && allowed)
            {
                return true;
            }

            CustomMessageBox.Show(
                _permissionsLoaded
                    ? CajaPermisosAyuda.MensajeBloqueo(actionLabel, permisosRequeridos)
                    : "No se pudieron cargar los permisos de esta ventana. Cerrá y volvé a abrir Control de caja; si continúa, revisá la conexión con la base.",
                "Acceso denegado",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Both filters apply together. An empty type Tag means all types, and the text matches
        /// case-insensitively anywhere in type, category, method, entity name or visual
        /// observation, skipping null fields. Example: type "Gasto" with text "luz" keeps only
        /// expenses whose listed fields contain "luz".
        /// </summary>
        private void AplicarFiltroMovimientos()
        {
            var movimientos = _movimientos.AsEnumerable();
            string tipoFiltro = (cmbFiltroTipo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;
            string texto = txtFiltroTexto.Text?.Trim() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(tipoFiltro))
            {
                movimientos = movimientos.Where(m => string.Equals(m.Tipo, tipoFiltro, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(texto))
            {
                movimientos = movimientos.Where(m =>
                    (m.Tipo?.IndexOf(texto, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                    (m.CategoriaNombre?.IndexOf(texto, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                    (m.Metodo?.IndexOf(texto, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                    (m.EntidadNombre?.IndexOf(texto, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                    (m.ObservacionVisual?.IndexOf(texto, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0);
            }

            // Materialized with ToList so the grid gets a fixed list that can later be re-read as
            // IEnumerable when printing.
            dgMovimientos.ItemsSource = movimientos.ToList();
        }

        private async void BtnAbrirCaja_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsurePermission(_canAbrirCaja, "abrir caja", "Abrir caja"))
            {
                return;
            }
            // Stops a second open while the first is still awaiting the database.
            if (_isOpeningCaja)
            {
                return;
            }

            int usuarioId = App.CurrentUser?.Id ?? 0;
            if (usuarioId <= 0)
            {
                CustomMessageBox.Show("No se pudo determinar el usuario actual.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A session known locally means the button should not have been enabled; the refresh
            // brings the panels back in line.
            if (_sesionActiva != null)
            {
                CustomMessageBox.Show($"Ya tenés una sesión de caja abierta en {SucursalContextHelper.GetCajaSucursalTerminalParaMostrar()}.", "Caja", MessageBoxButton.OK, MessageBoxImage.Information);
                await RefrescarAsync();
                return;
            }

            // An unparsable opening amount stops the open before any database call.
            if (!NumberParsingHelper.TryParseDecimalFlexible(txtMontoApertura.Text, out decimal montoApertura))
            {
                CustomMessageBox.Show("Ingresá un monto de apertura válido.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Set before the first await so the button disables right away; the finally block
                // always clears it and re-enables.
                _isOpeningCaja = true;
                ApplyPermissionStateToControls();

                int sucursalId = ResolveCajaSucursalIdForControl("AbrirCaja");
                string terminalId = SucursalContextHelper.GetCurrentTerminalId();

                // Checks the database again, because another user or window may have opened a
                // session at this sucursal and terminal since the last refresh.
                CajaSesion? existente = await _dbHelper.GetCajaSesionActivaAsync(usuarioId, sucursalId, terminalId);
                if (existente != null)
                {
                    _sesionActiva = existente;
                    CustomMessageBox.Show($"Ya existe una sesión de caja abierta en {SucursalContextHelper.GetCajaSucursalTerminalParaMostrar()}.", "Caja", MessageBoxButton.OK, MessageBoxImage.Information);
                    await RefrescarAsync();
                    return;
                }

                // The expected closing amount starts equal to the opening amount. The sucursal
                // name is the current name only when the ids match, and "Sucursal {id}" otherwise.
                // A blank observation is stored as null.
                await _dbHelper.AbrirCajaSesionAsync(new CajaSesion
                {
                    UsuarioId = usuarioId,
                    UsuarioNombre = App.CurrentUser?.Username ?? string.Empty,
                    SucursalId = sucursalId,
                    SucursalNombre = sucursalId == SucursalContextHelper.GetCurrentSucursalId()
                        ? SucursalContextHelper.GetCurrentSucursalNombre()
                        : $"Sucursal {sucursalId}",
                    TerminalId = terminalId,
                    TerminalNombre = SucursalContextHelper.GetCurrentTerminalNombre(),
                    FechaApertura = DateTime.Now,
                    MontoApertura = montoApertura,
                    MontoEsperadoCierre = montoApertura,
                    ObservacionApertura = string.IsNullOrWhiteSpace(txtObservacionApertura.Text)
                        ? null
                        : txtObservacionApertura.Text.Trim()
                });

                await RefrescarAsync();
            }
            catch (Exception ex) when (CloudOfflinePolicyHelper.EsBloqueoDeEscrituraOffline(ex))
            {
                CustomMessageBox.Show(ex.GetBaseException().Message, "Apertura de caja", MessageBoxButton.OK, MessageBoxImage.Information);
                AppLog.Advertencia(
                    "Caja",
                    "AbrirCajaBloqueado",
                    "Se pospuso abrir caja por una restricción de escritura del modo nube.",
                    "BLOQUEADO");
            }
            catch (InvalidOperationException ex) when (ex.Message.IndexOf("sesión de caja abierta", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                CustomMessageBox.Show($"La caja ya estaba abierta en {SucursalContextHelper.GetCajaSucursalTerminalParaMostrar()}. Se va a refrescar el estado.", "Caja", MessageBoxButton.OK, MessageBoxImage.Information);
                await RefrescarAsync();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo abrir la caja.\n\n{ex.Message}", "Caja", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isOpeningCaja = false;
                ApplyPermissionStateToControls();
            }
        }

        /// <summary>
        /// Shared by the four plain movement buttons and the pago button. The dialog builds the
        /// movement, and this method stamps it with the session and creating user before saving it
        /// and refreshing.
        /// </summary>
        private async Task RegistrarMovimientoAsync(string tipoMovimiento)
        {
            if (_sesionActiva == null)
            {
                CustomMessageBox.Show("Abrí una sesión de caja antes de registrar movimientos.", "Caja", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var window = new CajaMovimientoWindow(_dbHelper, tipoMovimiento)
            {
                Owner = this
            };
            // A cancelled dialog, or one that produced no movement, ends the action without
            // saving.
            if (window.ShowDialog() != true || window.Movimiento == null)
            {
                return;
            }

            window.Movimiento.CajaSesionId = _sesionActiva.Id;
            window.Movimiento.CreadoPorUsuarioId = App.CurrentUser?.Id;
            window.Movimiento.CreadoPorUsuarioNombre = App.CurrentUser?.Username;

            // A movement dated before the session opened is rejected here, before any write.
            if (window.Movimiento.Fecha < _sesionActiva.FechaApertura)
            {
                CustomMessageBox.Show($"La fecha del movimiento no puede ser anterior a la apertura de la caja ({_sesionActiva.FechaApertura:dd/MM/yyyy HH:mm}).",
                    "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                await _dbHelper.SaveCajaMovimientoAsync(window.Movimiento);
                await RefrescarAsync();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo guardar el movimiento de caja.\n\n{ex.Message}",
                    "Caja", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnAnularMovimiento_Click(object sender, RoutedEventArgs e)
        {
            // Holding the guard for the whole handler keeps a second click from running the same
            // action while this one is in progress; Skipped is true for that second click.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Anular movimiento de caja");
            if (accionUnica.Skipped)
            {
                return;
            }

            // Each row's button carries its movement as DataContext; any other sender is ignored.
            if (sender is not Button { DataContext: CajaMovimientoResumen mov })
            {
                return;
            }

            if (!EnsurePermission(_canAnularMovimiento, "anular movimientos de caja", "Registrar movimientos"))
            {
                return;
            }

            // Annulment rows cannot themselves be voided, which rules out a void of a void.
            if (mov.EsAnulacion)
            {
                CustomMessageBox.Show("Este movimiento ya es una anulación y no puede anularse.", "Caja", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_sesionActiva == null)
            {
                CustomMessageBox.Show("Abrí una sesión de caja para anular movimientos.", "Caja", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string descripcion = $"Tipo: {mov.TipoDisplay}\n" +
                                 $"Fecha: {mov.Fecha:dd/MM/yyyy HH:mm}\n" +
                                 (string.IsNullOrWhiteSpace(mov.CategoriaNombre) ? string.Empty : $"Categoría: {mov.CategoriaNombre}\n") +
                                 $"Monto: {mov.MontoArsVisual.ToCurrencyClean(CurrencyFormatter.LocalCulture)}";

            var confirm = CustomMessageBox.Show(
                "¿Seguro que querés ANULAR el siguiente movimiento de caja?\n\n" + descripcion + "\n\n" +
                "Se creará un movimiento compensatorio para revertir su impacto en la caja. El original se conserva para auditoría.",
                "Confirmar anulación", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Only the movement id is sent. After it succeeds, the refresh reloads the report
                // so the grid and totals include the change.
                await _dbHelper.AnularCajaMovimientoAsync(mov.Id);
                await RefrescarAsync();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo anular el movimiento.\n\n{ex.Message}",
                    "Caja", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnIngresoManual_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Registrar ingreso manual");
            if (accionUnica.Skipped)
            {
                return;
            }

            // Ingreso manual, aporte, retiro, gasto and pago all follow the same steps: guard,
            // permission check, then the shared dialog flow with their own type name.
            if (!EnsurePermission(_canIngresoManual, "registrar ingresos manuales", "Registrar movimientos", "Ingreso manual"))
            {
                return;
            }
            await RegistrarMovimientoAsync("IngresoManual");
        }

        private async void BtnAporte_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Registrar aporte");
            if (accionUnica.Skipped)
            {
                return;
            }

            if (!EnsurePermission(_canAporte, "registrar aportes", "Registrar movimientos", "Aporte"))
            {
                return;
            }
            await RegistrarMovimientoAsync("Aporte");
        }

        private async void BtnRetiro_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Registrar retiro");
            if (accionUnica.Skipped)
            {
                return;
            }

            if (!EnsurePermission(_canRetiro, "registrar retiros", "Registrar movimientos", "Retiro"))
            {
                return;
            }
            await RegistrarMovimientoAsync("Retiro");
        }

        private async void BtnGasto_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Registrar gasto");
            if (accionUnica.Skipped)
            {
                return;
            }

            if (!EnsurePermission(_canGasto, "registrar gastos", "Registrar movimientos", "Gasto"))
            {
                return;
            }
            await RegistrarMovimientoAsync("Gasto");
        }

        private async void BtnPago_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Registrar pago");
            if (accionUnica.Skipped)
            {
                return;
            }

            if (!EnsurePermission(_canPago, "registrar pagos", "Registrar movimientos", "Pago"))
            {
                return;
            }
            await RegistrarMovimientoAsync("Pago");
        }

        private async void BtnDesperdicio_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Registrar desperdicio");
            if (accionUnica.Skipped)
            {
                return;
            }

            // Waste uses its own dialog and also saves the dialog's Items with the movement, so it
            // does not go through RegistrarMovimientoAsync.
            if (!EnsurePermission(_canDesperdicio, "registrar desperdicios", "Registrar desperdicios"))
            {
                return;
            }
            if (_sesionActiva == null)
            {
                CustomMessageBox.Show("Abrí una sesión de caja antes de registrar desperdicios.", "Caja", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var window = new CajaDesperdicioWindow(_dbHelper)
            {
                Owner = this
            };
            // The movement is stamped with the session and creating user the same way as in
            // RegistrarMovimientoAsync, but no date check is made here.
            if (window.ShowDialog() != true || window.Movimiento == null)
            {
                return;
            }

            window.Movimiento.CajaSesionId = _sesionActiva.Id;
            window.Movimiento.CreadoPorUsuarioId = App.CurrentUser?.Id;
            window.Movimiento.CreadoPorUsuarioNombre = App.CurrentUser?.Username;

            try
            {
                await _dbHelper.SaveCajaMovimientoAsync(window.Movimiento, window.Items);
                await RefrescarAsync();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo guardar el desperdicio.\n\n{ex.Message}",
                    "Caja", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnArqueo_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Realizar arqueo");
            if (accionUnica.Skipped)
            {
                return;
            }

            if (!EnsurePermission(_canArqueo, "realizar arqueos", "Arqueo de caja"))
            {
                return;
            }
            // The report can be missing when the button state lagged behind a refresh; the click
            // then does nothing.
            if (_reporteSesion == null)
            {
                return;
            }

            // In blind mode the prompt opens empty and shows no expected amount. Otherwise the
            // expected cash is shown and pre-filled.
            bool ciego = _arqueoCiego;
            var input = ciego
                ? InputDialog.Prompt(
                    "Arqueo de caja",
                    IndicacionConteoEfectivo + "\n\nIngresá el efectivo contado:",
                    string.Empty,
                    false,
                    60)
                : InputDialog.Prompt(
                    "Arqueo de caja",
                    IndicacionConteoEfectivo
                    + "\n\nEfectivo esperado: " + _reporteSesion.CajaEsperada.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"))
                    + "\n\nIngresá el efectivo contado:",
                    _reporteSesion.CajaEsperada.ToString("N2", CultureInfo.CurrentCulture),
                    false,
                    60);
            if (string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            if (!NumberParsingHelper.TryParseDecimalFlexible(input, out decimal efectivoContado))
            {
                CustomMessageBox.Show("Efectivo contado inválido.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A blind count only echoes the amount back. Nothing is compared or saved, and the
            // counted cash is recorded only by closing the session.
            if (ciego)
            {
                CustomMessageBox.Show(
                    "Efectivo contado: " + efectivoContado.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR")) + ".\n\n"
                    + "Este arqueo es solo una verificación y no se guarda. El conteo queda "
                    + "registrado cuando cerrás la caja.",
                    "Arqueo de caja",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The difference is rounded to cents, away from zero. Example: expected 1000 and
            // counted 999.50 give -0.50; anything with an absolute value above 0.009 after
            // rounding shows a warning icon.
            decimal diferencia = decimal.Round(efectivoContado - _reporteSesion.CajaEsperada, 2, MidpointRounding.AwayFromZero);

            CustomMessageBox.Show(
                $"Efectivo esperado: {_reporteSesion.CajaEsperada.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"))}\n" +
                $"Efectivo contado: {efectivoContado.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"))}\n" +
                $"Diferencia: {diferencia.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"))}",
                "Arqueo de caja",
                MessageBoxButton.OK,
                Math.Abs(diferencia) > 0.009m ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private async void BtnCerrarSesion_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Cerrar caja");
            if (accionUnica.Skipped)
            {
                return;
            }

            if (!EnsurePermission(_canCerrarSesion, "cerrar la caja", "Cerrar caja"))
            {
                return;
            }
            // The session and report are copied into locals so a refresh during the prompts cannot
            // swap them under this close.
            var sesion = _sesionActiva;
            var reporte = _reporteSesion;
            if (sesion == null || reporte == null)
            {
                return;
            }

            bool ciego = _arqueoCiego;
            string montoEsperadoFormateado = reporte.CajaEsperada.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));
            var input = ciego
                ? InputDialog.Prompt(
                    "Cerrar caja",
                    IndicacionConteoEfectivo + "\n\nIngresá el efectivo contado:",
                    string.Empty)
                : InputDialog.Prompt(
                    "Cerrar caja",
                    IndicacionConteoEfectivo
                    + "\n\nEfectivo esperado: " + montoEsperadoFormateado
                    + "\n\nIngresá el efectivo contado:",
                    reporte.CajaEsperada.ToString("N2", CultureInfo.CurrentCulture));
            if (string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            if (!NumberParsingHelper.TryParseDecimalFlexible(input, out decimal montoContado))
            {
                CustomMessageBox.Show("Efectivo contado inválido.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string? observacion = null;
            // Example: expected 1500 and counted 1480 give a difference of -20.00. In normal mode
            // that makes an observation mandatory; in blind mode the observation is optional
            // whatever the difference.
            decimal diferencia = decimal.Round(montoContado - reporte.CajaEsperada, 2, MidpointRounding.AwayFromZero);
            if (ciego)
            {
                observacion = InputDialog.Prompt("Observación (opcional)", "Si querés, ingresá una observación para el cierre:");
                if (string.IsNullOrWhiteSpace(observacion))
                {
                    observacion = null;
                }
            }
            else if (Math.Abs(diferencia) > 0.009m)
            {
                observacion = InputDialog.Prompt("Observación obligatoria", "La caja tiene diferencia. Ingresá una observación:");
                if (string.IsNullOrWhiteSpace(observacion))
                {
                    CustomMessageBox.Show("La observación es obligatoria cuando hay diferencia de caja.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            try
            {
                // Only the counted amount and the observation are sent; the expected amount from
                // the report is not passed here.
                await _dbHelper.CerrarCajaSesionAsync(sesion.Id, montoContado, observacion);
                // Subscriber exceptions are discarded so the refresh after a successful close
                // always runs.
                try { SesionCerrada?.Invoke(); } catch { }
                await RefrescarAsync();
            }
            catch (VersionCompatibilityException ex)
            {
                CustomMessageBox.Show(ex.Message, "Actualización requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo cerrar la caja.\n\n{ex.Message}", "Caja", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnVerInformeSesion_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsurePermission(_canVerInformeSesion, "ver el informe de caja", "Ver informe de caja"))
            {
                return;
            }
            if (_sesionActiva == null)
            {
                CustomMessageBox.Show("No hay una sesión abierta para mostrar.", "Caja", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Reads the report straight from the database rather than reusing _reporteSesion, and
            // without a cancellation token.
            DateTime hasta = _sesionActiva.FechaCierre ?? DateTime.Now;
            // The cache is invalidated so the report reflects the latest movements. A failed read
            // is shown here, since nothing above this async void handler catches it.
            try
            {
                var reporte = await _dbHelper.GetReporteCajaAsync(
                    _sesionActiva.FechaApertura,
                    hasta,
                    cajaSesionId: _sesionActiva.Id,
                    sucursalId: _sesionActiva.SucursalId);
                // Sets the report's user filter to the session's user name before handing it to
                // the report window.
                reporte.UsuarioFiltro = _sesionActiva.UsuarioNombre;

                var window = new ReporteCajaWindow(reporte)
                {
                    Owner = this
                };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo cargar el informe de caja.\n\n{ex.Message}", "Caja", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CmbFiltroTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AplicarFiltroMovimientos();
        }

        /// <summary>
        /// The placeholder shows only while the search box is blank or whitespace; the filter is
        /// re-applied on every change.
        /// </summary>
        private void TxtFiltroTexto_TextChanged(object sender, TextChangedEventArgs e)
        {
            txtFiltroPlaceholder.Visibility = string.IsNullOrWhiteSpace(txtFiltroTexto.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            AplicarFiltroMovimientos();
        }

        /// <summary>
        /// Resetting the controls may already trigger their own handlers, but the explicit call
        /// makes sure the grid is re-filtered even when neither control changed.
        /// </summary>
        private void BtnLimpiarFiltros_Click(object sender, RoutedEventArgs e)
        {
            cmbFiltroTipo.SelectedIndex = 0;
            txtFiltroTexto.Clear();
            AplicarFiltroMovimientos();
        }

        private void BtnImprimirMovimientos_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsurePermission(_canVerInformeSesion, "imprimir movimientos de caja", "Ver informe de caja"))
            {
                return;
            }

            // Prints what the grid currently shows, so active filters limit the output.
            var movimientos = (dgMovimientos.ItemsSource as IEnumerable<CajaMovimientoResumen>)?.ToList()
                ?? new List<CajaMovimientoResumen>();
            if (movimientos.Count == 0)
            {
                CustomMessageBox.Show("No hay movimientos visibles para imprimir.", "Caja",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only the ids of the selected rows are passed, alongside the full visible list.
            long[] seleccionados = dgMovimientos.SelectedItems
                .Cast<CajaMovimientoResumen>()
                .Select(x => x.Id)
                .ToArray();

            var window = new CajaMovimientosPrintWindow(movimientos, seleccionados, "ControlCaja")
            {
                Owner = this
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Only closes the window; it does not touch the cash session.
        /// </summary>
        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
