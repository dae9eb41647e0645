/*
 * Swaps the main window's visible view among Inicio, Stock, Contactos, Ventas, the price finder,
 * Informes and user management, timing each switch and logging it under a shared navigation
 * operation id. Two static fields carry that trace between calls: RegisterNavigationTraceContext
 * sets the id and start time on a click, and each view-opening method clears them when it
 * finishes, matched by id. Stock, Ventas and the price finder are cached in fields and reused,
 * while Contactos, Inicio and user management are rebuilt on every visit. Informes is reused only
 * while it is already on screen. After Inicio reports its data complete, Stock can be built ahead
 * of time in the background, guarded by a generation number and by checks on user, role and
 * branch. Entry from Inicio passes through a navigation gate and a list of required permissions
 * before any view changes.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;

namespace sistemaStock.Ventanas
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Walks up from the node's parent and returns the first ancestor of type T, or null at the
        /// top of the tree; because it starts at the parent, the node itself is never returned even
        /// if it is a T.
        /// </summary>
        private static T? FindNavigationAncestor<T>(DependencyObject? node) where T : DependencyObject
        {
            var current = GetParentNode(node);
            while (current is not null)
            {
                if (current is T typed)
                    return typed;
                current = GetParentNode(current);
            }

            return null;
        }

        /// <summary>
        /// Visual and Visual3D nodes take their parent from the visual tree; any other
        /// DependencyObject, such as a content element that is not a Visual, takes it from the
        /// logical tree.
        /// </summary>
        private static DependencyObject? GetParentNode(DependencyObject? node)
        {
            if (node is Visual || node is System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(node);

            return LogicalTreeHelper.GetParent(node);
        }

        /// <summary>
        /// Reuses the pending trace id when it starts with the same prefix (case-insensitive), so a
        /// click and the view opening it triggers share one id. Otherwise it builds the prefix, a
        /// dash and the first 8 hex digits of a new GUID in upper case, e.g. "Stock-" followed by 8
        /// characters.
        /// </summary>
        private static string BuildNavigationOperationId(string prefix)
        {
            if (!string.IsNullOrWhiteSpace(_navigationTraceOperationId) &&
                _navigationTraceOperationId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return _navigationTraceOperationId;
            }

            return prefix + "-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        }

        /// <summary>
        /// Because the trace fields are static, only one pending trace exists at a time, and a new
        /// registration replaces the previous one. The click is logged with a PENDIENTE result, to
        /// be followed by the open logs under the same id.
        /// </summary>
        private static void RegisterNavigationTraceContext(string prefix, string accion, string destino)
        {
            var navigationOperationId = BuildNavigationOperationId(prefix);
            _navigationTraceOperationId = navigationOperationId;
            _navigationTraceRequestedAtUtc = DateTime.UtcNow;
            AppLog.Info("Navegacion", accion + "Click", "Click en " + destino + ".", resultado: "PENDIENTE", operacionId: navigationOperationId);
        }

        /// <summary>
        /// With an id given, clears only when it matches the pending id, so a late-finishing
        /// navigation cannot wipe a newer click's trace. With a null or blank id, it clears
        /// unconditionally.
        /// </summary>
        private static void ClearNavigationTraceContext(string? operationId = null)
        {
            if (!string.IsNullOrWhiteSpace(operationId) &&
                !string.Equals(_navigationTraceOperationId, operationId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _navigationTraceOperationId = null;
            _navigationTraceRequestedAtUtc = null;
        }

        /// <summary>
        /// Prefers the explicit request time and falls back to the shared trace start, returning
        /// null when neither is set. A negative elapsed time, as when the clock moves back, is
        /// clamped to 0, and fractions are rounded, e.g. 1234.6 ms gives 1235.
        /// </summary>
        private static long? GetNavigationDurationMs(DateTime? requestedAtUtc)
        {
            var startedAtUtc = requestedAtUtc ?? _navigationTraceRequestedAtUtc;
            if (!startedAtUtc.HasValue)
                return null;

            var elapsed = DateTime.UtcNow - startedAtUtc.Value;
            if (elapsed < TimeSpan.Zero)
                return 0;

            return (long)Math.Round(elapsed.TotalMilliseconds);
        }

        private static void LogNavigationSlowIfNeeded(string accionBase, string destino, string? navigationOperationId, DateTime? requestedAtUtc,
            string? currentContent = null, string? source = null, string? note = null, IDictionary<string, string>? extra = null)
        {
            var duracionTotalMs = GetNavigationDurationMs(requestedAtUtc);
            // A slow warning needs a known duration that reaches the threshold; an equal value
            // counts as slow, and an unknown duration is never logged.
            if (duracionTotalMs is null || duracionTotalMs.Value < NavigationSlowThresholdMs)
                return;

            AppLog.Advertencia("Navegacion", accionBase + "Lento", "La apertura de " + destino + " demoró más de lo esperado.",
                resultado: "LENTO", operacionId: navigationOperationId, duracionMs: duracionTotalMs,
                extra: BuildNavigationExtra(destino, requestedAtUtc, currentContent, source, note, extra));
        }

        /// <summary>
        /// Destino is always present, and the optional keys are added only when non-blank.
        /// RequestedAtUtc falls back to the shared trace start and is written in round-trip "O"
        /// format. Entries from extra are copied last, so an extra key with the same name, even
        /// "Destino", overwrites the built one.
        /// </summary>
        private static Dictionary<string, string> BuildNavigationExtra(string destino, DateTime? requestedAtUtc,
            string? currentContent = null, string? source = null, string? note = null, IDictionary<string, string>? extra = null)
        {
            var values = new Dictionary<string, string>
            {
                ["Destino"] = destino
            };

            if (!string.IsNullOrWhiteSpace(currentContent))
                values["CurrentContent"] = currentContent;

            if (!string.IsNullOrWhiteSpace(source))
                values["Source"] = source;

            var traceStart = requestedAtUtc ?? _navigationTraceRequestedAtUtc;
            if (traceStart.HasValue)
                values["RequestedAtUtc"] = traceStart.Value.ToString("O", CultureInfo.InvariantCulture);

            if (!string.IsNullOrWhiteSpace(note))
                values["Note"] = note;

            if (extra is not null)
            {
                foreach (var kv in extra)
                    values[kv.Key] = kv.Value;
            }

            return values;
        }

        /// <summary>
        /// DispatchDelayMs is the elapsed time since the request at the moment of this call, or 0
        /// when no start time is known. Callers build this after creating and attaching the view,
        /// so it covers that work as well.
        /// </summary>
        private static Dictionary<string, string> BuildNavigationPerfExtra(DateTime? requestedAtUtc, long createViewMs, long attachContentMs, string viewType)
        {
            var dispatchDelayMs = GetNavigationDurationMs(requestedAtUtc) ?? 0L;

            return new Dictionary<string, string>
            {
                ["DispatchDelayMs"] = dispatchDelayMs.ToString(CultureInfo.InvariantCulture),
                ["CreateViewMs"] = createViewMs.ToString(CultureInfo.InvariantCulture),
                ["AttachContentMs"] = attachContentMs.ToString(CultureInfo.InvariantCulture),
                ["ViewType"] = viewType
            };
        }

        /// <summary>
        /// Inicio is rebuilt on every visit, so its earlier state is discarded. Its construction
        /// time includes the event hookup and the warmup start.
        /// </summary>
        private void MostrarInicio(string? navigationOperationId = null, DateTime? requestedAtUtc = null)
        {
            var ctorSw = Stopwatch.StartNew();
            var inicio = new Inicio();
            // The handler captures this particular Inicio instance, and preconstruction later
            // checks that it is still the one on screen.
            inicio.DatosCompletos += (_, _) => ProgramarPreconstruccionStock(inicio);
            // The ??= starts the warmup only once; later calls keep the stored task, which never
            // faults because the warmup catches its own exceptions.
            _stockDependenciesWarmupTask ??= WarmupStockDependenciesAsync();
            ctorSw.Stop();

            var attachSw = Stopwatch.StartNew();
            MainContent.Content = inicio;
            attachSw.Stop();

            var extra = BuildNavigationExtra("Inicio", requestedAtUtc, "Inicio", "NavegacionInterna");
            extra["CtorMs"] = ctorSw.ElapsedMilliseconds.ToString();
            extra["AttachMs"] = attachSw.ElapsedMilliseconds.ToString();
            AppLog.Info("Navegacion", "InicioVistaAsignada",
                "Vista de Inicio asignada; la carga de datos continúa por separado.",
                resultado: null,
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: extra);
        }

        /// <summary>
        /// Schedules at most one build. It skips when Stock already exists, when a build is already
        /// pending, or when this Inicio is no longer shown. The returned task is discarded, and the
        /// async method logs its own failures.
        /// </summary>
        private void ProgramarPreconstruccionStock(Inicio inicio)
        {
            if (_stockView != null || _stockPreconstructionScheduled || !ReferenceEquals(MainContent.Content, inicio))
                return;

            _stockPreconstructionScheduled = true;
            _ = PreconstruirStockDiferidoAsync(inicio, _stockPreconstructionGeneration);
        }

        /// <summary>
        /// Captures user, role, branch and scoping mode up front, then re-checks them after every
        /// await so that leaving Inicio, a user or branch change, or a new generation silently
        /// cancels the build.
        /// </summary>
        private async Task PreconstruirStockDiferidoAsync(Inicio inicio, int generation)
        {
            var user = App.CurrentUser;
            var role = user?.Role;
            var branch = SucursalContextHelper.GetCurrentSucursalId();
            var scoped = SucursalContextHelper.ShouldScopeOperationalDataBySucursal();

            try
            {
                // Waits 1200 ms before any work, so the build only proceeds if the user is still
                // on Inicio a little over a second after its data completed.
                await Task.Delay(1200);
                if (!CanRunStockPreconstruction(generation, inicio, user, role, branch, scoped))
                    return;

                if (!await _permissionService.HasPermissionAsync("Stock"))
                    return;

                if (!CanRunStockPreconstruction(generation, inicio, user, role, branch, scoped))
                    return;

                _stockDependenciesWarmupTask ??= WarmupStockDependenciesAsync();
                // Awaits the shared warmup so the services the Stock view needs are resolved off
                // the UI thread before the view is constructed.
                await _stockDependenciesWarmupTask;

                if (!CanRunStockPreconstruction(generation, inicio, user, role, branch, scoped))
                    return;

                // Runs at Background priority so the view is built after pending higher-priority
                // UI work. The check is repeated inside because state can change between queuing
                // the call and its execution.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!CanRunStockPreconstruction(generation, inicio, user, role, branch, scoped))
                        return;

                    // Another path may have created Stock meanwhile, so an existing instance is
                    // never replaced.
                    if (_stockView is null)
                        _stockView = new VerStock();
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLog.Error("Stock", "PreconstruirStock", "No se pudo preparar anticipadamente Stock.", ex);
            }
            finally
            {
                // Only a run from the current generation clears the flag; a run from an older
                // generation leaves it untouched.
                if (generation == _stockPreconstructionGeneration)
                    _stockPreconstructionScheduled = false;
            }

            // Returns true only when every captured value still matches the live state and Stock
            // is still unbuilt; the role is compared case-insensitively, and the user by
            // reference.
            bool CanRunStockPreconstruction(int expectedGeneration, Inicio expectedInicio, Models.User? expectedUser,
                string? expectedRole, int expectedBranch, bool expectedScoped)
            {
                return expectedGeneration == _stockPreconstructionGeneration
                    && _stockView is null
                    && ReferenceEquals(MainContent.Content, expectedInicio)
                    && ReferenceEquals(App.CurrentUser, expectedUser)
                    && string.Equals(App.CurrentUser?.Role, expectedRole, StringComparison.OrdinalIgnoreCase)
                    && SucursalContextHelper.GetCurrentSucursalId() == expectedBranch
                    && SucursalContextHelper.ShouldScopeOperationalDataBySucursal() == expectedScoped;
            }
        }

        /// <summary>
        /// Resolves three services from the container on a thread-pool thread so that any
        /// construction cost stays off the UI thread. It returns quietly when no provider exists.
        /// ConfigureAwait(false) lets the logging continue on the pool thread. Every exception is
        /// caught and logged, so the task always completes without fault.
        /// </summary>
        private static async Task WarmupStockDependenciesAsync()
        {
            try
            {
                var sw = Stopwatch.StartNew();
                var serviceProvider = App.ServiceProvider;
                if (serviceProvider == null) return;
                await Task.Run(() =>
                {
                    _ = serviceProvider.GetService<IDatabaseHelper>();
                    _ = serviceProvider.GetService<IGeminiService>();
                    _ = serviceProvider.GetService<ProductEventService>();
                }).ConfigureAwait(false);
                AppLog.Info("Stock", "StockDependenciasPrecalentadas", "Dependencias de Stock resueltas fuera del hilo visual.",
                    duracionMs: sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                AppLog.Error("Stock", "StockDependenciasWarmup", "No se pudo precalentar dependencias de Stock.", ex);
            }
        }

        /// <summary>
        /// Entrega la instancia visible de Stock sin bloquear el hilo de UI.
        /// </summary>
        public async Task<bool> MostrarStockAsync(bool forceRefresh = false, string? navigationOperationId = null,
            DateTime? requestedAtUtc = null)
        {
            // The permission check comes before any UI change. On denial it logs, shows a message
            // and returns false, leaving MainContent as it was.
            if (!await _permissionService.HasPermissionAsync("Stock"))
            {
                AppLog.Advertencia("Navegacion", "AbrirStockDenegado", "No se pudo abrir Stock porque el usuario no tiene permiso.",
                    resultado: "DENEGADO", operacionId: navigationOperationId, duracionMs: GetNavigationDurationMs(requestedAtUtc),
                    extra: BuildNavigationExtra("Stock", requestedAtUtc, MainContent.Content?.GetType().Name, "NavegacionInterna"));
                CustomMessageBox.Show("No tenés permiso para acceder a esta sección.", "Acceso Denegado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            MostrarStockCore(forceRefresh, navigationOperationId, requestedAtUtc);
            return true;
        }

        private void MostrarStockCore(bool forceRefresh = false, string? navigationOperationId = null,
            DateTime? requestedAtUtc = null)
        {
            // True when a Stock view exists but another view is on screen, meaning the user is
            // returning to Stock. It is computed before the content is switched.
            var refreshOnNavigation = _stockView != null && !ReferenceEquals(MainContent.Content, _stockView);
            AppLog.Info("Navegacion", "AbrirStock", "Se abre Stock.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: new Dictionary<string, string>
                {
                    ["ForceRefresh"] = forceRefresh ? "1" : "0",
                    ["RefreshOnNavigation"] = refreshOnNavigation ? "1" : "0",
                    ["RequestedAtUtc"] = requestedAtUtc?.ToString("O", CultureInfo.InvariantCulture)!,
                    ["MainContentIsStock"] = ReferenceEquals(MainContent.Content, _stockView) ? "1" : "0"
                });

            var ctorSw = Stopwatch.StartNew();
            // Reuses the cached view, which may already have been built by the background
            // preconstruction, and constructs it only on first use.
            _stockView ??= new VerStock();
            ctorSw.Stop();
            // Hands the trace id and request time to the view before any refresh is triggered.
            _stockView.SetNavigationTraceContext(navigationOperationId, requestedAtUtc);
            // A refresh is requested on an explicit force or on return from another view.
            // Reopening Stock while it is already shown does neither unless forced.
            if (forceRefresh || refreshOnNavigation)
                _stockView.NotifyExternalProductMutation();

            var attachSw = Stopwatch.StartNew();
            // Assigning the same instance again is skipped, so a repeated click leaves the content
            // untouched.
            if (!ReferenceEquals(MainContent.Content, _stockView))
                MainContent.Content = _stockView;
            attachSw.Stop();

            AppLog.Info("Navegacion", "AbrirStockVisible", "Se muestra Stock en el contenedor principal.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: new Dictionary<string, string>
                {
                    ["ForceRefresh"] = forceRefresh ? "1" : "0",
                    ["RefreshOnNavigation"] = refreshOnNavigation ? "1" : "0",
                    ["RequestedAtUtc"] = requestedAtUtc?.ToString("O", CultureInfo.InvariantCulture)!,
                    ["MainContentIsStock"] = ReferenceEquals(MainContent.Content, _stockView) ? "1" : "0",
                    ["CtorMs"] = ctorSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                    ["AttachMs"] = attachSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                });

            // The note prefers ForceRefresh over ReturnRefresh, then Normal.
            LogNavigationSlowIfNeeded("AbrirStock", "Stock", navigationOperationId, requestedAtUtc,
                MainContent.Content?.GetType().Name, note: forceRefresh ? "ForceRefresh" : refreshOnNavigation ? "ReturnRefresh" : "Normal");
            // Clears the shared trace only if it still holds this navigation's id.
            ClearNavigationTraceContext(navigationOperationId);
        }

        /// <summary>
        /// Always builds a new GestionContactos, so any previous tab or edit state is dropped. Both
        /// info logs are written after the content is attached.
        /// </summary>
        private void Contactos(string? navigationOperationId = null, DateTime? requestedAtUtc = null)
        {
            var createSw = Stopwatch.StartNew();
            var contactos = new GestionContactos();
            createSw.Stop();

            var attachSw = Stopwatch.StartNew();
            MainContent.Content = contactos;
            attachSw.Stop();

            var extra = BuildNavigationPerfExtra(requestedAtUtc, createSw.ElapsedMilliseconds, attachSw.ElapsedMilliseconds, "GestionContactos");
            AppLog.Info("Navegacion", "AbrirContactos", "Se abre Contactos.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("Contactos", requestedAtUtc, MainContent.Content?.GetType().Name, extra: extra));
            AppLog.Info("Navegacion", "AbrirContactosVisible", "Contactos visible en el contenedor principal.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("Contactos", requestedAtUtc, MainContent.Content?.GetType().Name, extra: extra));

            LogNavigationSlowIfNeeded("AbrirContactos", "Contactos", navigationOperationId, requestedAtUtc,
                MainContent.Content?.GetType().Name, extra: extra);
            ClearNavigationTraceContext(navigationOperationId);
        }

        private void Ventas(string? navigationOperationId = null, DateTime? requestedAtUtc = null)
        {
            var createSw = Stopwatch.StartNew();
            // Captured before the ??= below, so it reports whether a cached instance existed
            // before this call.
            var reused = _ventasView != null;
            // A cached view that reports it cannot be reused is still reused; the only effect is a
            // CACHE_BUSY warning in the log.
            if (_ventasView != null && !_ventasView.CanReuseCachedInstance)
            {
                AppLog.Advertencia("Navegacion", "AbrirVentasCacheOcupado",
                    "Se reutiliza la instancia de Ventas aunque tenia una operacion interna pendiente.",
                    resultado: "CACHE_BUSY", operacionId: navigationOperationId,
                    extra: BuildNavigationExtra("Ventas", requestedAtUtc, MainContent.Content?.GetType().Name));
            }
            _ventasView ??= new Ventas();
            // Called on every navigation, including when Ventas is already visible, and its cost
            // is counted in the creation time.
            _ventasView.PrepareForNavigation();
            createSw.Stop();

            var alreadyVisible = ReferenceEquals(MainContent.Content, _ventasView);
            var attachSw = Stopwatch.StartNew();
            if (!alreadyVisible)
                MainContent.Content = _ventasView;
            attachSw.Stop();

            var extra = BuildNavigationPerfExtra(requestedAtUtc, createSw.ElapsedMilliseconds, attachSw.ElapsedMilliseconds, "Ventas");
            extra["ViewReused"] = reused ? "1" : "0";
            extra["AlreadyVisible"] = alreadyVisible ? "1" : "0";

            AppLog.Info("Navegacion", "AbrirVentas", "Se abre Ventas.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("Ventas", requestedAtUtc, MainContent.Content?.GetType().Name, extra: extra));
            AppLog.Info("Navegacion", "AbrirVentasVisible", "Ventas visible en el contenedor principal.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("Ventas", requestedAtUtc, MainContent.Content?.GetType().Name, extra: extra));

            LogNavigationSlowIfNeeded("AbrirVentas", "Ventas", navigationOperationId, requestedAtUtc,
                MainContent.Content?.GetType().Name, extra: extra);
            ClearNavigationTraceContext(navigationOperationId);
        }

        /// <summary>
        /// Opens Ventas without trace ids, so its logs carry no operation id or duration. It
        /// returns false only on a denied permission.
        /// </summary>
        public async Task<bool> AbrirVentasAsync()
        {
            if (!await _permissionService.HasPermissionAsync("Ventas"))
            {
                CustomMessageBox.Show("No tenés permiso para abrir Ventas.", "Acceso denegado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            HighlightButton(btnVentasBarra);
            Ventas();
            return true;
        }

        /// <summary>
        /// Navigates first, then restores the quote into the shown view. The result is the restore
        /// outcome, false when the view is missing or the restore fails.
        /// </summary>
        public async Task<bool> AgregarPresupuestoAVentasAsync(long presupuestoId)
        {
            if (!await _permissionService.HasPermissionAsync("Ventas"))
            {
                CustomMessageBox.Show("No tenés permiso para abrir Ventas.", "Acceso denegado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            HighlightButton(btnVentasBarra);
            Ventas();
            return _ventasView != null && await _ventasView.RestaurarPresupuestoAsync(presupuestoId, true);
        }

        /// <summary>
        /// A null remito throws before any permission check. Two permissions are needed in turn:
        /// opening Ventas, then converting remitos.
        /// </summary>
        public async Task<bool> ConvertirRemitoEnVentasAsync(Remito remito)
        {
            if (remito is null) throw new ArgumentNullException(nameof(remito));
            if (!await _permissionService.HasPermissionAsync("Ventas"))
            {
                CustomMessageBox.Show("No tenés permiso para abrir Ventas.", "Acceso denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (!await _permissionService.HasPermissionAsync("Ventas.ConvertirRemito"))
            {
                CustomMessageBox.Show("No tenés permiso para convertir remitos en ventas.", "Acceso denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // Creates the cached view before navigating so that the conversion check runs on the
            // same instance that will be shown. When the check fails, its message is shown and the
            // view is not brought to front.
            _ventasView ??= new Ventas();
            if (!_ventasView.PuedeIniciarConversionRemito(out var mensaje))
            {
                CustomMessageBox.Show(mensaje, "Conversión", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            HighlightButton(btnVentasBarra);
            Ventas();
            return await _ventasView.IniciarConversionRemitoAsync(remito);
        }

        /// <summary>
        /// Cached like Ventas, but it has no preparation step and no busy-cache check.
        /// </summary>
        private void BuscarPrecios(string? navigationOperationId = null, DateTime? requestedAtUtc = null)
        {
            var createSw = Stopwatch.StartNew();
            var reused = _preciosView != null;
            _preciosView ??= new BuscadorPrecios();
            createSw.Stop();

            var alreadyVisible = ReferenceEquals(MainContent.Content, _preciosView);
            var attachSw = Stopwatch.StartNew();
            if (!alreadyVisible)
                MainContent.Content = _preciosView;
            attachSw.Stop();

            var extra = BuildNavigationPerfExtra(requestedAtUtc, createSw.ElapsedMilliseconds, attachSw.ElapsedMilliseconds, "BuscadorPrecios");
            extra["ViewReused"] = reused ? "1" : "0";
            extra["AlreadyVisible"] = alreadyVisible ? "1" : "0";

            AppLog.Info("Navegacion", "AbrirBuscadorPrecios", "Se abre Buscador de precios.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("BuscadorPrecios", requestedAtUtc, MainContent.Content?.GetType().Name, extra: extra));
            AppLog.Info("Navegacion", "AbrirBuscadorPreciosVisible", "Buscador de precios visible en el contenedor principal.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("BuscadorPrecios", requestedAtUtc, MainContent.Content?.GetType().Name, extra: extra));

            LogNavigationSlowIfNeeded("AbrirBuscadorPrecios", "Buscador de precios", navigationOperationId, requestedAtUtc,
                MainContent.Content?.GetType().Name, extra: extra);
            ClearNavigationTraceContext(navigationOperationId);
        }

        /// <summary>
        /// Informes is reused only when it is the current content; otherwise a new instance
        /// replaces whatever is shown. The returned control lets callers drive it, as
        /// AbrirDesdeInicioAsync does to open a section.
        /// </summary>
        private Informes AbrirInformesControl(string? navigationOperationId = null, DateTime? requestedAtUtc = null)
        {
            if (MainContent.Content is Informes existing)
            {
                AppLog.Info("Navegacion", "AbrirInformesVisible", "Se reutiliza la vista de Informes ya cargada.",
                    operacionId: navigationOperationId,
                    duracionMs: GetNavigationDurationMs(requestedAtUtc),
                    extra: BuildNavigationExtra("Informes", null, MainContent.Content?.GetType().Name, note: "ReusedExisting"));
                LogNavigationSlowIfNeeded("AbrirInformes", "Informes", navigationOperationId, requestedAtUtc,
                    MainContent.Content?.GetType().Name, note: "ReusedExisting");
                ClearNavigationTraceContext(navigationOperationId);
                return existing;
            }

            AppLog.Info("Navegacion", "AbrirInformes", "Se abre Informes.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("Informes", requestedAtUtc, MainContent.Content?.GetType().Name));

            var createSw = Stopwatch.StartNew();
            var informesView = new Informes();
            createSw.Stop();

            var attachSw = Stopwatch.StartNew();
            MainContent.Content = informesView;
            attachSw.Stop();

            var extra = BuildNavigationPerfExtra(requestedAtUtc, createSw.ElapsedMilliseconds, attachSw.ElapsedMilliseconds, "Informes");
            AppLog.Info("Navegacion", "AbrirInformesVisible", "Informes visible en el contenedor principal.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("Informes", null, MainContent.Content?.GetType().Name, note: "NewInstance", extra: extra));
            LogNavigationSlowIfNeeded("AbrirInformes", "Informes", navigationOperationId, requestedAtUtc,
                MainContent.Content?.GetType().Name, note: "NewInstance", extra: extra);
            ClearNavigationTraceContext(navigationOperationId);
            return informesView;
        }

        /// <summary>
        /// Logs the request, then delegates; the control returned by AbrirInformesControl is not
        /// used here.
        /// </summary>
        private void Informes(string? navigationOperationId = null, DateTime? requestedAtUtc = null)
        {
            AppLog.Info("Navegacion", "AbrirInformesSolicitado", "El usuario solicita abrir Informes.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("Informes", requestedAtUtc, MainContent.Content?.GetType().Name));
            AbrirInformesControl(navigationOperationId, requestedAtUtc);
        }

        /// <summary>
        /// Always builds a new GestionUsuarios, so earlier state is not kept across visits.
        /// </summary>
        private void IrAGestionUsuarios(string? navigationOperationId = null, DateTime? requestedAtUtc = null)
        {
            var createSw = Stopwatch.StartNew();
            var gestionUsuariosView = new GestionUsuarios();
            createSw.Stop();

            var attachSw = Stopwatch.StartNew();
            MainContent.Content = gestionUsuariosView;
            attachSw.Stop();

            var extra = BuildNavigationPerfExtra(requestedAtUtc, createSw.ElapsedMilliseconds, attachSw.ElapsedMilliseconds, "GestionUsuarios");
            AppLog.Info("Navegacion", "AbrirUsuarios", "Se abre Gestion de usuarios.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("GestionUsuarios", requestedAtUtc, MainContent.Content?.GetType().Name, extra: extra));
            AppLog.Info("Navegacion", "AbrirUsuariosVisible", "Gestion de usuarios visible en el contenedor principal.",
                operacionId: navigationOperationId,
                duracionMs: GetNavigationDurationMs(requestedAtUtc),
                extra: BuildNavigationExtra("GestionUsuarios", requestedAtUtc, MainContent.Content?.GetType().Name, extra: extra));

            LogNavigationSlowIfNeeded("AbrirUsuarios", "Gestion de usuarios", navigationOperationId, requestedAtUtc,
                MainContent.Content?.GetType().Name, extra: extra);
            ClearNavigationTraceContext(navigationOperationId);
        }

        /// <summary>
        /// Lists the permissions a destination needs, all of which must pass, with the section
        /// permission before the specific one. Any other destination maps to an empty array and so
        /// requires none.
        /// </summary>
        internal static string[] PermisosInicio(InicioDestino destino) => destino switch
        {
            InicioDestino.Stock => new[] { "Stock" },
            InicioDestino.Clientes => new[] { "Contactos", "Contactos.Clientes" },
            InicioDestino.Historial => new[] { "Informes", "Informes.Historial" },
            InicioDestino.Graficos => new[] { "Informes", "Informes.Graficos" },
            InicioDestino.Productos => new[] { "Informes", "Informes.PorProducto" },
            InicioDestino.Caja => new[] { "Ventas", "Ventas.ControlCaja" },
            InicioDestino.InformesCaja => new[] { "Informes", "Informes.Caja" },
            _ => Array.Empty<string>()
        };

        internal async Task AbrirDesdeInicioAsync(InicioDestino destino, InicioCajaSesion? sesion = null)
        {
            // In compatibility-limited mode the click is only logged and ignored, before the
            // navigation gate is touched.
            if (_compatibilityLimited) { LogNavigationClickIgnored(destino.ToString(), null, TimeSpan.Zero, "modo limitado por compatibilidad"); return; }
            // When the gate refuses entry, the call returns at once. Once entered, the finally
            // block releases the token on every exit, including the early returns below.
            if (!TryEnterNavigation(destino.ToString(), out var navigationToken)) return;
            try
            {
                var userId = App.CurrentUser?.Id;
                var branch = SucursalContextHelper.GetCurrentSucursalId();
                // Checks permissions in the listed order and stops at the first denial, leaving
                // the view unchanged.
                foreach (var permission in PermisosInicio(destino))
                    if (!await HasNavigationPermissionAsync(permission)) return;

                // User id and branch are compared with the values captured before the permission
                // awaits; a branch switch aborts just as a user change does.
                if (userId != App.CurrentUser?.Id || branch != SucursalContextHelper.GetCurrentSucursalId()) return; // el usuario cambió durante la verificación
                switch (destino)
                {
                    case InicioDestino.Stock:
                        // The Stock button is highlighted only when MostrarStockAsync reports
                        // success.
                        if (await MostrarStockAsync())
                            HighlightButton(btnStockBarra); break;
                    case InicioDestino.Clientes:
                        Contactos();
                        // Contactos sets a fresh GestionContactos, so the clients tab is selected
                        // on the instance just created.
                        if (MainContent.Content is GestionContactos gestion)
                            gestion.tabClientes.IsSelected = true;
                        HighlightButton(btnContactosBarra);
                        break;
                    case InicioDestino.Historial:
                    case InicioDestino.Graficos:
                    case InicioDestino.Productos:
                    case InicioDestino.InformesCaja:
                        // The four report destinations share one Informes control and differ only
                        // in the section that MostrarSeccionInicioAsync opens.
                        var informes = AbrirInformesControl();
                        HighlightButton(btnInformesBarra);
                        await informes.MostrarSeccionInicioAsync(destino, sesion);
                        break;
                    case InicioDestino.Caja:
                        // Opens a modal window owned by this one instead of changing MainContent.
                        // ShowDialog blocks until it closes, so the navigation gate stays held for
                        // the whole time the dialog is open.
                        new ControlCajaWindow(_dbHelper, _permissionService) { Owner = this }.ShowDialog();
                        break;
                }
            }
            finally { _navigationGate.Exit(navigationToken); }
        }

    }
}
