/*
 * Drives the home dashboard's data flow. Loading binds the connection monitor, logs how long the
 * control took to appear, starts a one-minute refresh timer and a 15-second status timer, starts
 * the first-steps card and runs the first dashboard load. RefreshDashboardAsync snapshots the
 * user, role, branch, branch scoping and the amounts permission, and publishes partial and final
 * results only while all of them still match. Clicks on cards, rows, the chart, history, stock and
 * top products all go through ShowDetailsAsync, which allows one modal detail viewer at a time and
 * guards its page reads and report exports with the same kind of context checks. Unloading stops
 * both timers, cancels any load or viewer and removes the monitor handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class Inicio : UserControl
    {
        /// <summary>
        /// Application instance cast once here; it supplies the demo flag, expiration and days
        /// remaining shown in the status footer.
        /// </summary>
        readonly App _app;
        /// <summary>
        /// Resolved with GetService, so it is null when the container has no ConnectionMonitor.
        /// Every use checks for null first.
        /// </summary>
        readonly ConnectionMonitor _connectionMonitor;
        /// <summary>
        /// Compared against the time since construction, not the Loaded handler alone. For example,
        /// 3200 ms logs both the normal entry and the slow-load warning.
        /// </summary>
        const long SlowInicioLoadWarningMs = 3000;
        /// <summary>
        /// Started by the field initializer, so its elapsed time covers InitializeComponent and any
        /// wait until Loaded fires.
        /// </summary>
        readonly Stopwatch _initStopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Token source of the refresh now running. EsVigente compares it by reference to spot a
        /// newer run, Unloaded cancels it, and the refresh clears it when it finishes.
        /// </summary>
        CancellationTokenSource _loadCts;
        /// <summary>
        /// Single-flight guard. A refresh requested while another runs returns at once and is not
        /// queued.
        /// </summary>
        bool _loading;
        /// <summary>
        /// Set before the first await in ShowDetailsAsync, so a second click made while the viewer
        /// is loading or open is ignored.
        /// </summary>
        bool _openingDetail;
        /// <summary>
        /// Token of the open detail viewer, kept here only so Unloaded can cancel it.
        /// </summary>
        CancellationTokenSource _detailCts;
        /// <summary>
        /// DispatcherTimer ticks run on the UI thread, so the handlers can touch controls directly.
        /// </summary>
        readonly DispatcherTimer _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        readonly DispatcherTimer _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };

        public Inicio()
        {
            InitializeComponent();
            _app = (App)Application.Current;
            // Runs before the first layout so the cloud promo starts in the right state for the
            // configured mode.
            UpdateCloudPromoVisibility();
            var version = UpdateChecker.GetAssemblyVersion();
            // The demo expiration appears only in this first text. UpdateSystemStatus later
            // replaces it with the plain version string.
            VersionTextBlock.Text = _app.IsDemo && _app.DemoExpiration.HasValue
                ? $"Versión {version} - Demo hasta {_app.DemoExpiration.Value:dd/MM/yyyy}"
                : "Versión " + version;
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            // A missing user or a missing role gives false, so the placeholder layout is the
            // non-admin one.
            var admin = App.CurrentUser?.Role.Equals("Administrador", StringComparison.OrdinalIgnoreCase) == true;
            // Placeholder dashboard that stays bound until the first load replaces it.
            DataContext = InicioDashboardService.Skeleton(admin);
            Loaded += Inicio_Loaded;
            Unloaded += Inicio_Unloaded;
            // Background refresh runs only while the control is visible and its window is the
            // active one. A control with no window counts as inactive.
            _refreshTimer.Tick += async (_, _) =>
            {
                if (IsVisible && (Window.GetWindow(this)?.IsActive ?? false))
                    await RefreshDashboardAsync(silent: true);
            };
            _statusTimer.Tick += (_, _) => { if (IsVisible) UpdateSystemStatus(); };
        }

        /// <summary>
        /// WPF can raise Loaded more than once when the control is re-attached. The monitor
        /// subscriptions made here are paired with the removals in Inicio_Unloaded.
        /// </summary>
        async void Inicio_Loaded(object sender, RoutedEventArgs e)
        {
            var sw = Stopwatch.StartNew();
            long connectionBindingMs = 0;
            var usaMySql = Settings.Default.DbEngine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            // UpdateSystemStatus, called later in this handler, sets this block visible again and
            // gives it a text for both engines.
            ConnectionStatusTextBlock.Visibility = usaMySql ? Visibility.Visible : Visibility.Collapsed;
            if (usaMySql && _connectionMonitor != null)
            {
                var stage = Stopwatch.StartNew();
                ConnectionStatusTextBlock.Text = _connectionMonitor.IsConnected ? GetConnectedLabel() : "Desconectado";
                SetConnectionStatusForeground(_connectionMonitor.IsConnected);
                _connectionMonitor.ConnectionLost += ConnectionMonitor_ConnectionLost;
                _connectionMonitor.ConnectionRestored += ConnectionMonitor_ConnectionRestored;
                stage.Stop();
                connectionBindingMs = stage.ElapsedMilliseconds;
            }

            sw.Stop();
            // Invariant culture keeps the logged millisecond values free of locale-specific digit
            // grouping.
            var detalles = new Dictionary<string, string>
            {
                ["InitSinceConstructorMs"] = _initStopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                ["LoadedHandlerMs"] = sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                ["ConnectionBindingMs"] = connectionBindingMs.ToString(CultureInfo.InvariantCulture),
                ["UsarMySql"] = usaMySql ? "1" : "0",
                ["CloudMode"] = IsCloudMode ? "1" : "0"
            };
            AppLog.Info("Inicio", "InicioLoaded", "Inicio terminó su carga visual.", "OK",
                duracionMs: _initStopwatch.ElapsedMilliseconds, extra: detalles);

            if (_initStopwatch.ElapsedMilliseconds >= SlowInicioLoadWarningMs)
            {
                AppLog.Advertencia("Inicio", "InicioLoadedLento",
                    "La carga de Inicio demoró más de lo esperado.", "LENTO",
                    duracionMs: _initStopwatch.ElapsedMilliseconds,
                    extra: detalles);
            }

            // Order matters: the timers start first, so the first automatic refresh comes a minute
            // after load. The first-steps card is started without awaiting because it handles its
            // own errors, and the initial full refresh is awaited last.
            _refreshTimer.Start();
            UpdateSystemStatus();
            _statusTimer.Start();
            _ = CargarPrimerosPasosAsync();
            await RefreshDashboardAsync();
        }

        void Inicio_Unloaded(object sender, RoutedEventArgs e)
        {
            _refreshTimer.Stop();
            _statusTimer.Stop();
            // Cancelling makes EsVigente false, so a load or viewer still in progress publishes
            // nothing after the control leaves the tree.
            _loadCts?.Cancel();
            _detailCts?.Cancel();
            if (_connectionMonitor != null)
            {
                _connectionMonitor.ConnectionLost -= ConnectionMonitor_ConnectionLost;
                _connectionMonitor.ConnectionRestored -= ConnectionMonitor_ConnectionRestored;
            }
        }

        /// <summary>
        /// Marshals to the UI thread with a synchronous Invoke, so the thread that raised the event
        /// waits until the footer is redrawn.
        /// </summary>
        void ConnectionMonitor_ConnectionLost() => Dispatcher.Invoke(() =>
        {
            UpdateSystemStatus();
        });

        void ConnectionMonitor_ConnectionRestored() => Dispatcher.Invoke(() =>
        {
            UpdateSystemStatus();
        });

        /// <summary>
        /// Loads the dashboard through InicioDashboardService. A silent refresh keeps the current
        /// screen and button state until the complete result is ready. A normal refresh shows each
        /// partial section as it arrives and reports errors in LoadStatus.
        /// </summary>
        async Task RefreshDashboardAsync(bool silent = false)
        {
            if (_loading || !IsLoaded || App.CurrentUser == null) return;
            var dashboardWatch = Stopwatch.StartNew();
            _loading = true;
            // Because the outer finally clears the field, this is usually null. It only disposes a
            // source left over from an earlier run.
            _loadCts?.Dispose();
            var cts = new CancellationTokenSource(); _loadCts = cts;
            try
            {
                // Snapshot of the session the data is requested for. A result is dropped if any of
                // these values has changed by the time it arrives.
                var user = App.CurrentUser;
                var role = user.Role;
                var branch = SucursalContextHelper.GetCurrentSucursalId();
                var scoped = SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
                // The local function closes over this run's cts, so a later run replacing _loadCts
                // makes this run's callbacks stale.
                bool EsVigente() => !cts.IsCancellationRequested && IsLoaded && _loadCts == cts
                    && App.CurrentUser?.Id == user.Id && App.CurrentUser.Role == role
                    && branch == SucursalContextHelper.GetCurrentSucursalId()
                    && scoped == SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
                if (!silent) { RefreshButton.IsEnabled = false; LoadStatus.Text = string.Empty; }
                try
                {
                    var permissions = App.ServiceProvider.GetRequiredService<PermissionService>();
                    // El KPI financiero exige el permiso al iniciar y al actualizar. Si cambia,
                    // este proceso deja de publicar.
                    var amounts = await permissions.HasPermissionAsync("Inicio.VerImportes");
                    // When the permission is gone but the screen still shows amounts, the binding
                    // is cleared at once rather than after the reload.
                    if (!amounts && DataContext is InicioDashboard currentData && currentData.ImportesVisibles)
                        DataContext = null;
                    var service = new InicioDashboardService(InicioDatabase());
                    var firstSection = true;
                    // Dispatcher.InvokeAsync plus Unwrap gives the service a task that completes
                    // only after the whole async callback has run, including its permission check.
                    var result = await service.LoadAsync(user, amounts, cts.Token,
                        parcial => Dispatcher.InvokeAsync(async () =>
                        {
                            if (!EsVigente()) return;
                            // A permission change in the middle of a load clears the screen,
                            // cancels the rest of this run and asks the user to refresh by hand.
                            if (amounts != await permissions.HasPermissionAsync("Inicio.VerImportes"))
                            {
                                DataContext = null;
                                cts.Cancel();
                                LoadStatus.Text = "Los permisos cambiaron. Actualizá el resumen.";
                                return;
                            }
                            // Silent refreshes skip partial publication so the previous complete
                            // dashboard stays on screen until this one is done.
                            if (!EsVigente() || silent) return;
                            DataContext = parcial;
                            ArrangeDashboard();
                            if (firstSection)
                            {
                                firstSection = false;
                                AppLog.Info("Performance", "InicioPrimeraSeccion",
                                    "Primera sección de Inicio disponible; otros bloques siguen cargando.",
                                    duracionMs: dashboardWatch.ElapsedMilliseconds);
                            }
                        }).Task.Unwrap());
                    // The cash-box action needs an employee, an available cash box and the Caja
                    // destination permissions. On top of that, either the box is already open or
                    // the user may open it; an employee with a closed box and no
                    // Ventas.ControlCaja.Abrir gets false.
                    result.PuedeAccionarCaja = result.EsEmpleado && result.CajaDisponible
                        && await PuedeAbrirDestinoAsync(InicioDestino.Caja)
                        && (result.CajaAbierta || await permissions.HasPermissionAsync("Ventas.ControlCaja.Abrir"));
                    // Same conditions as EsVigente, checked again after the cash-box permission
                    // awaits above.
                    if (cts.IsCancellationRequested || !IsLoaded || _loadCts != cts
                        || App.CurrentUser?.Id != user.Id || App.CurrentUser.Role != role
                        || branch != SucursalContextHelper.GetCurrentSucursalId() || scoped != SucursalContextHelper.ShouldScopeOperationalDataBySucursal())
                        return;

                    // Final permission check. A mismatch here only clears the screen, since the
                    // load has already finished.
                    var canViewAmounts = await permissions.HasPermissionAsync("Inicio.VerImportes");
                    if (amounts != canViewAmounts)
                    {
                        DataContext = null;
                        LoadStatus.Text = "Los permisos cambiaron. Actualizá el resumen.";
                        return;
                    }
                    DataContext = result;
                    UpdateSystemStatus();
                    if (!silent) LoadStatus.Text = string.Empty;
                    ArrangeDashboard();
                    // Inicio es informativo: no debe bloquear Ventas mientras WPF termina de
                    // pintar Top/Historial. El layout queda en cola antes de reportar éxito.
                    await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ContextIdle);
                    if (silent)
                        AppLog.Info("Performance", "InicioDatosVisiblesSilencioso",
                            "Resumen de Inicio actualizado en segundo plano sin reiniciar la presentacion.",
                            duracionMs: dashboardWatch.ElapsedMilliseconds,
                            extra: new Dictionary<string, string> { ["Rol"] = result.EsAdministrador ? "Administrador" : "Empleado" });
                    else AppLog.Info("Performance", "InicioDatosVisibles", "Resumen de Inicio aplicado a la interfaz.",
                        duracionMs: dashboardWatch.ElapsedMilliseconds,
                        extra: new Dictionary<string, string> { ["HardwareLimitado"] = SystemResourceHelper.IsLowEndHardware.ToString(), ["Rol"] = result.EsAdministrador ? "Administrador" : "Empleado" });
                    // DatosCompletos fires only after non-silent loads. Exceptions from its
                    // subscribers are swallowed so they cannot become a load-failure message.
                    if (!silent) { try { DatosCompletos?.Invoke(this, EventArgs.Empty); } catch { } }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) when (!silent)
                {
                    LoadStatus.Text = "No se pudo cargar Inicio. Usá Actualizar para reintentar.";
                    AppLog.Error("Inicio", "Dashboard", "No se pudo cargar el resumen.", ex, "FALLA");
                }
                catch (Exception ex)
                {
                    AppLog.Error("Inicio", "DashboardSilencioso",
                        "No se pudo actualizar el resumen en segundo plano.", ex, "FALLA");
                }
                finally
                {
                    // Runs on every exit, including cancellation and stale returns, so the guard
                    // and the button are always restored.
                    _loading = false;
                    if (!silent)
                        RefreshButton.IsEnabled = true;
                    _loadCts = null;
                }
            }
            finally
            {
                // Disposed after the inner finally has cleared _loadCts, so the field no longer
                // refers to it.
                cts.Dispose();
            }
        }
        /// <summary>
        /// Does nothing while another refresh is still running, because of the _loading guard.
        /// </summary>
        async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshDashboardAsync();

        /// <summary>
        /// True only when the destination is not Ninguno and every permission listed by
        /// MainWindow.PermisosInicio is granted. It stops at the first denied permission, and an
        /// empty list gives true.
        /// </summary>
        static async Task<bool> PuedeAbrirDestinoAsync(InicioDestino destino)
        {
            if (destino == InicioDestino.Ninguno) return false;
            var permissions = App.ServiceProvider.GetRequiredService<PermissionService>();
            foreach (var permiso in MainWindow.PermisosInicio(destino))
                if (!await permissions.HasPermissionAsync(permiso)) return false;
            return true;
        }

        /// <summary>
        /// After opening Caja, or after declining to open it, a silent refresh picks up any change
        /// to the cash-box state. As an async void handler, it must catch its own exceptions.
        /// </summary>
        async void Caja_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (await PuedeAbrirDestinoAsync(InicioDestino.Caja)
                    && Window.GetWindow(this) is MainWindow main)
                    await main.AbrirDesdeInicioAsync(InicioDestino.Caja);
                await RefreshDashboardAsync(silent: true);
            }
            catch (Exception ex)
            {
                AppLog.Error("Inicio", "AbrirCaja", "No se pudo abrir el control de caja.", ex, "FALLA");
                LoadStatus.Text = "No se pudo abrir Caja. Volvé a intentar.";
            }
        }

        private void Dashboard_SizeChanged(object sender, SizeChangedEventArgs e) => ArrangeDashboard();

        /// <summary>
        /// Places the cards by the root width. For example, 500 px gives one KPI column, one
        /// summary column and a single stacked column; 900 px gives 2 KPI columns side by side;
        /// 1200 px gives 4 KPI columns for an admin and 3 for an employee.
        /// </summary>
        void ArrangeDashboard()
        {
            // Guards calls made before the named elements exist.
            if (BodyGrid == null) return;
            // With no dashboard bound yet, the layout is arranged as for an admin.
            bool admin = !(DataContext is InicioDashboard d) || d.EsAdministrador;
            double width = DashboardRoot.ActualWidth;
            // Los KPIs son el estado del negocio: se adaptan al ancho disponible
            // hasta llegar a la proporción original en monitores grandes.
            bool narrow = width < 880;
            KpiColumns = width < 560 ? 1 : width < 1100 ? 2 : admin ? 4 : 3;
            // Las operaciones necesitan espacio útil antes que un resumen paralelo forzado.
            SummaryColumns = width < 600 ? 1 : 3;
            // Narrow layouts collapse the second body column to zero width, and every card below
            // is placed in column 0.
            BodyGrid.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            UpdateCloudPromoVisibility();
            SetGrid(ChartCard, 0, 0);
            // Wide admin: row 0, column 1. Narrow admin: row 1, column 0. Non-admin: row 0, column
            // 0, the same cell as ChartCard.
            SetGrid(HistoryCard, admin && narrow ? 1 : 0, narrow || !admin ? 0 : 1);
            SetGrid(StockCard, narrow ? 1 : 0, narrow ? 0 : 1);
            // SummaryCard and TopCard are always given the same cell.
            SetGrid(SummaryCard, narrow ? 2 : 1, 0);
            SetGrid(TopCard, narrow ? 2 : 1, 0);
            SetGrid(HelpStatusPanel, narrow ? 3 : 1, narrow ? 0 : 1);
        }

        internal static void SetGrid(UIElement item, int row, int col)
        {
            Grid.SetRow(item, row);
            Grid.SetColumn(item, col);
        }

        /// <summary>
        /// Opens the modal detail viewer. The rows passed in are shown as-is unless loadRows
        /// re-reads them. loadPage supplies paged queries, and history builds its own paged loader
        /// over movements. Afterwards it may open the module the viewer asked for, and it then
        /// refreshes silently.
        /// </summary>
        async Task ShowDetailsAsync(string title, string description, IReadOnlyList<InicioFila> rows,
            bool history = false, PackIconKind icon = (PackIconKind)7137, string summary = null,
            string summaryLabel = "Registros", string valueHeading = "Valor / cantidad",
            InicioDocumento document = null, InicioDestino destino = InicioDestino.Ninguno,
            Func<CancellationToken, Task<IReadOnlyList<InicioFila>>> loadRows = null,
            Func<InicioDetalleConsulta, CancellationToken, Task<InicioDetallePagina>> loadPage = null)
        {
            // Un solo visor modal: evita compartir CTS y refrescos entre ventanas.
            if (_openingDetail) return;
            _openingDetail = true;
            // Per-viewer source, published in _detailCts so Unloaded can cancel it. It is disposed
            // only in the outer finally, after the inner finally has cleared the field.
            var detailCts = new CancellationTokenSource();
            try
            {
            _detailCts = detailCts;
            try
            {
                if (App.CurrentUser == null) return;
                // The permission is read once. Every later check compares against this value
                // rather than re-reading it.
                bool allowed = await App.ServiceProvider.GetRequiredService<PermissionService>()
                    .HasPermissionAsync("Inicio.VerImportes");
                // The viewer is not opened in this case: the stale amounts are cleared and a
                // normal refresh runs instead.
                if (!allowed && DataContext is InicioDashboard visibleData && visibleData.ImportesVisibles)
                {
                    // El resumen en pantalla todavía muestra importes: se descarta y se
                    // recarga sin ellos.
                    DataContext = null;
                    await RefreshDashboardAsync();
                    return;
                }
                var user = App.CurrentUser;
                var branch = SucursalContextHelper.GetCurrentSucursalId();
                bool scopeBranch = SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
                // The row reload runs only when no paged loader applies. It runs on a pool thread
                // under a wait cursor, and ClearValue puts back the inherited cursor.
                if (loadRows != null && loadPage == null && !history)
                {
                    Cursor = Cursors.Wait;
                    try { rows = await Task.Run(() => loadRows(detailCts.Token), detailCts.Token); }
                    finally { ClearValue(CursorProperty); }
                    detailCts.Token.ThrowIfCancellationRequested();
                    // Si el usuario, la sucursal o los permisos cambiaron durante la carga,
                    // el detalle no se muestra.
                    if (!IsLoaded || App.CurrentUser?.Id != user.Id || branch != SucursalContextHelper.GetCurrentSucursalId()
                        || scopeBranch != SucursalContextHelper.ShouldScopeOperationalDataBySucursal()
                        || allowed != await App.ServiceProvider.GetRequiredService<PermissionService>().HasPermissionAsync("Inicio.VerImportes"))
                        return;
                    // The rows were just re-read, but the summary figure still comes from the last
                    // dashboard load, so the label says so.
                    summaryLabel = "Resumen al actualizar Inicio";
                }
                var service = new InicioDashboardService(InicioDatabase());
                if (history)
                {
                    var today = ArgentinaTimeHelper.Now.Date;
                    loadPage = (query, token) =>
                    {
                        // With no filter, the range covers 30 calendar days: from midnight 29 days
                        // ago to one tick before tomorrow's midnight. A Hasta date likewise
                        // extends to the end of that day.
                        var from = query.Desde ?? today.AddDays(-29);
                        var to = (query.Hasta ?? today).AddDays(1).AddTicks(-1);
                        return service.GetMovimientosPageAsync(user, allowed, from, to, query, token);
                    };
                }
                var detailContext = UiReadContext.Capture();
                // Wraps each page read. It is cancelled by the viewer's token or by Unloaded, and
                // it checks the captured UI context and the amounts permission both before and
                // after the read. A change throws InicioDetalleContextChangedException instead of
                // returning the page.
                async Task<InicioDetallePagina> ReadDetailAsync(InicioDetalleConsulta query, CancellationToken token)
                {
                    // Cada lectura se cancela con el token del visor o al descargar Inicio.
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, detailCts.Token);
                    async Task ValidateContextAsync()
                    {
                        var readToken = linked.Token;
                        readToken.ThrowIfCancellationRequested();
                        if (!detailContext.IsCurrent
                            || allowed != await App.ServiceProvider.GetRequiredService<PermissionService>()
                                .HasPermissionAsync("Inicio.VerImportes"))
                            throw new InicioDetalleContextChangedException();
                    }

                    await ValidateContextAsync();
                    var page = await loadPage(query, linked.Token);
                    await ValidateContextAsync();
                    return page;
                }

                // Generates and shows a voucher. The session is checked before generation and
                // again before display, and the result is logged under the current incident
                // operation id, or an empty id.
                async Task GenerateReportAsync(InicioDocumento reference, Window owner)
                {
                    async Task ValidateContextAsync()
                    {
                        // PDF/Excel recibe el filtro exacto, pero también debe permanecer
                        // válido a la sesión que abrió el detalle durante toda la exportación.
                        bool stale = App.CurrentUser?.Id != user.Id || branch != SucursalContextHelper.GetCurrentSucursalId()
                            || scopeBranch != SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
                        // This delegate is handed to the viewer only when allowed is true, so
                        // requiring the permission here means it must still be unchanged.
                        if (!stale && !await App.ServiceProvider.GetRequiredService<PermissionService>()
                            .HasPermissionAsync("Inicio.VerImportes"))
                            stale = true;
                        if (stale)
                            throw new InvalidOperationException("El contexto o los permisos cambiaron.");
                    }
                    using var operation = IncidentOperationContext.Begin();
                    var operacionId = IncidentOperationContext.CurrentId ?? string.Empty;
                    await ValidateContextAsync();
                    var path = await InicioDocumentoService.GenerarAsync(InicioDatabase(), reference, user, branch);
                    AppLog.Info("Inicio", "ComprobanteGenerado", "Comprobante de Inicio generado.",
                        "OK", operacionId, reference.Tipo, reference.Id.ToString(), null, null);
                    await ValidateContextAsync();
                    // A blank path or a failed viewer becomes an exception, which the viewer's
                    // caller is left to handle.
                    if (string.IsNullOrWhiteSpace(path) || !PdfViewerHelper.ShowPdf(path, "Comprobante · Inicio", owner))
                        throw new InvalidOperationException("No se pudo mostrar el comprobante.");
                }

                // The navigation label exists only when the destination is permitted. Graficos,
                // Historial, Productos and any other unlisted destination fall to the generic
                // reports label.
                var sesion = destino != InicioDestino.Ninguno && await PuedeAbrirDestinoAsync(destino) ? destino switch
                {
                    InicioDestino.Stock => "Ir a Stock",
                    InicioDestino.Clientes => "Ir a Clientes",
                    InicioDestino.Caja => "Ir a Caja",
                    InicioDestino.InformesCaja => "Ir a Informes de caja",
                    _ => "Ir a Informes"
                } : null;
                // Without the amounts permission no report generator is passed. The page reader
                // and the refreshed-summary label are used only when a paged loader exists.
                var window = new InicioDetalleWindow(title, description, rows,
                    null, icon, summary,
                    loadPage == null ? summaryLabel : "Resumen al actualizar Inicio",
                    valueHeading, allowed ? GenerateReportAsync : null,
                    document, sesion, loadPage == null ? null : ReadDetailAsync,
                    history,
                    null);
                window.Owner = Window.GetWindow(this);
                window.ShowDialog();
                // The requested module opens only if the user, branch and branch scoping are the
                // same as when the viewer opened, and the control is still hosted in MainWindow.
                if (window.SolicitaModulo && App.CurrentUser?.Id == user.Id
                    && branch == SucursalContextHelper.GetCurrentSucursalId()
                    && scopeBranch == SucursalContextHelper.ShouldScopeOperationalDataBySucursal()
                    && Window.GetWindow(this) is MainWindow main)
                    await main.AbrirDesdeInicioAsync(destino, window.SesionSolicitada);
                // Refreshes silently after the viewer closes so changes made from it show up
                // without resetting the screen.
                await RefreshDashboardAsync(silent: true);
            }
            catch (OperationCanceledException) when (detailCts.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                AppLog.Error("Inicio", "Detalle", "No se pudo abrir el detalle.", ex, "FALLA");
                LoadStatus.Text = "No se pudo abrir el detalle. Volvé a intentar.";
            }
            finally { _openingDetail = false; _detailCts = null; }
            }
            finally { detailCts.Dispose(); }
        }

        /// <summary>
        /// The card's own loaders are passed through. The value column reads "Stock actual" when
        /// the card title contains "stock" in any letter case.
        /// </summary>
        async void Card_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: InicioTarjeta tarjeta })
                await ShowDetailsAsync(tarjeta.Titulo, tarjeta.Detalle, tarjeta.Filas, icon: tarjeta.Icono,
                    summary: tarjeta.Valor,
                    summaryLabel: "Resumen", valueHeading: tarjeta.Titulo.Contains("stock", StringComparison.OrdinalIgnoreCase) ? "Stock actual" : "Valor",
                    destino: tarjeta.Destino, loadRows: tarjeta.CargarFilas, loadPage: tarjeta.CargarPagina);
        }
        /// <summary>
        /// A row with no child details is shown as a one-row list of itself. No loaders are passed,
        /// so the rows are displayed as they are.
        /// </summary>
        async void Row_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: InicioFila fila })
                await ShowDetailsAsync(fila.Titulo, fila.Descripcion, fila.Detalles.Count > 0 ? fila.Detalles : new[] { fila },
                    icon: fila.Icono, summary: fila.Valor, summaryLabel: "Resumen", valueHeading: "Información",
                    document: fila.Documento, destino: fila.Destino);
        }

        async void Chart_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is InicioDashboard dashboard)
                await ShowDetailsAsync("Ventas netas de los últimos 7 días", "Ventas menos notas de crédito, más notas de débito, en " + CurrencyFormatter.GetLocalDisplayCode() + ". Los ajustes se atribuyen a su fecha de emisión.",
                    dashboard.VentasSemana, icon: (PackIconKind)1606,
                    summary: dashboard.CantidadVentasSemana.ToString(),
                    summaryLabel: "Ventas del período", valueHeading: "Importe",
                    destino: InicioDestino.Graficos, loadRows: dashboard.CargarVentasSemana,
                    loadPage: dashboard.CargarPaginaVentasSemana);
        }

        /// <summary>
        /// Requires a signed-in user. Passing history: true makes ShowDetailsAsync build a paged
        /// loader over the last 30 days instead of using the preview rows alone.
        /// </summary>
        async void History_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is InicioDashboard dashboard) || App.CurrentUser == null) return;
            await ShowDetailsAsync(dashboard.MovimientosTitulo, dashboard.MovimientosDescripcion,
                dashboard.Movimientos, history: true, icon: (PackIconKind)3762, summary: "Últimos 30 días",
                summaryLabel: "Registros", valueHeading: "Importe", destino: InicioDestino.Historial);
        }

        async void Stock_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is InicioDashboard dashboard)
                await ShowDetailsAsync("Productos con bajo stock", "Stock actual, mínimo por producto o umbral general.",
                    dashboard.Stock, icon: (PackIconKind)5063, summary: dashboard.StockTotal.ToString(),
                    summaryLabel: "Productos", valueHeading: "Stock actual",
                    destino: InicioDestino.Stock, loadRows: dashboard.CargarStock,
                    loadPage: dashboard.CargarPaginaStock);
        }

        /// <summary>
        /// No loaders are passed, so the viewer shows the products already loaded, and the summary
        /// is their count.
        /// </summary>
        async void Top_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is InicioDashboard dashboard)
                await ShowDetailsAsync("Mis productos más vendidos", "Semana actual, desde el lunes. Hasta 50 productos, cantidades netas de devoluciones.",
                    dashboard.Productos, icon: (PackIconKind)1613, summary: dashboard.Productos.Count.ToString(),
                    summaryLabel: "Productos", valueHeading: "Cantidad vendida",
                    destino: InicioDestino.Productos);
        }

        void Help_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var help = new InicioAyudaWindow { Owner = owner };
            help.ShowDialog();
            // The guided tour starts only when the help window asked for it and the owner is the
            // main window.
            if (help.VerRecorridoSolicitado && owner is MainWindow main)
                main.AbrirGuiaInicial(ofrecida: false);
        }

        void CloudPromo_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var window = new PriratoNubeWindow { Owner = owner };
            window.ShowDialog();
        }
    }
}
