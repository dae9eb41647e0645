/*
 * Handles the stock that the shared sales carts still hold when a session ends, and also builds
 * the Ventas screen and answers a few readiness checks. ObtenerStockPendienteAsync snapshots the
 * current and on-hold carts on the UI thread, flushes the reservation buffer, and merges cart
 * quantities with the buffer's unpersisted deltas into per-product totals.
 * LiberarStockPendienteAsync either releases the cloud carts or writes those totals back through
 * the database helper. CompletarLiberacionStockPendiente then adds the quantities back to the
 * in-memory products, empties the carts, and calls CompleteShutdown to close the buffer shutdown
 * that PrepareForShutdownAsync began. The carts and their mode flags are static, so every instance
 * of the screen reads and clears the same state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Threading;
using System.Threading.Tasks;
using MaterialDesignThemes.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns one entry per product whose pending quantity is positive. For example, if the
        /// current cart holds product 5 with quantity 2, the on-hold cart holds product 5 with 1.5,
        /// and the buffer reports a delta of -0.5 for product 5, the result is (5,
        /// AjustarAPeso(3.5)).
        /// </summary>
        internal static async Task<List<(int ProductoId, decimal Cantidad)>> ObtenerStockPendienteAsync(CancellationToken cancellationToken = default)
        {
            // Checks for cancellation before any shared state is read or the dispatcher is
            // touched.
            cancellationToken.ThrowIfCancellationRequested();

            List<VentaItemViewModel> carritoActual;
            List<VentaItemViewModel> carritoEnEspera;
            bool carritoActualEsPresupuesto;
            bool carritoActualEsConversionRemito;
            // The shared carts belong to the UI thread. If the caller is already on it, the carts
            // are read directly; otherwise InvokeAsync marshals the read. When there is no
            // Application, the carts are read in place. ToList copies each cart so that later
            // edits on the UI do not change the data being summed.
            if (Application.Current?.Dispatcher?.CheckAccess() ?? false)
            {
                carritoActual = _sharedCarrito.ToList();
                carritoEnEspera = _carritoEnEspera?.ToList() ?? new List<VentaItemViewModel>();
                carritoActualEsPresupuesto = _sharedCarritoModoPresupuesto;
                carritoActualEsConversionRemito = _sharedCarritoConversionRemito;
            }
            else if (Application.Current?.Dispatcher != null)
            {
                (carritoActual, carritoEnEspera, carritoActualEsPresupuesto, carritoActualEsConversionRemito) =
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                        (_sharedCarrito.ToList(),
                         _carritoEnEspera?.ToList() ?? new List<VentaItemViewModel>(),
                         _sharedCarritoModoPresupuesto,
                         _sharedCarritoConversionRemito));
            }
            else
            {
                carritoActual = _sharedCarrito.ToList();
                carritoEnEspera = _carritoEnEspera?.ToList() ?? new List<VentaItemViewModel>();
                carritoActualEsPresupuesto = _sharedCarritoModoPresupuesto;
                carritoActualEsConversionRemito = _sharedCarritoConversionRemito;
            }

            // Returns per-product deltas that are not yet persisted, keyed by product id. Because
            // of ConfigureAwait(false), the remaining code may run off the UI thread, so from here
            // on it only uses the copies taken above.
            var unpersistedDeltas = await CartStockReservationBuffer
                .PrepareForShutdownAsync(cancellationToken)
                .ConfigureAwait(false);
            // Checks for cancellation again, because the flush may have taken a while.
            cancellationToken.ThrowIfCancellationRequested();

            // The current cart is left out when it is in budget (presupuesto) mode or
            // remito-conversion mode. The on-hold cart always counts.
            // CompletarLiberacionStockPendiente applies the same rule when it adds quantities
            // back.
            IEnumerable<VentaItemViewModel> carritoPersistible = (carritoActualEsPresupuesto || carritoActualEsConversionRemito)
                ? Enumerable.Empty<VentaItemViewModel>()
                : carritoActual;

            // Items with no positive product id or no positive quantity are dropped. The remaining
            // lines for the same product are summed, and each sum is normalized by AjustarAPeso.
            var cantidadesCarrito = carritoPersistible
                .Concat(carritoEnEspera)
                .Where(vm => vm.VentaItemProductoId > 0 && vm.Cantidad > 0m)
                .GroupBy(vm => vm.VentaItemProductoId)
                .ToDictionary(g => g.Key, g => PesoHelper.AjustarAPeso(g.Sum(vm => vm.Cantidad)));

            // Takes the union of product ids from the carts and from the deltas. A product that
            // appears only in the deltas counts as 0 plus its delta. Totals that end up zero or
            // negative are filtered out.
            return cantidadesCarrito.Keys
                .Concat(unpersistedDeltas.Keys)
                .Distinct()
                .Select(productoId =>
                {
                    var persistida = cantidadesCarrito.GetValueOrDefault(productoId);
                    var delta = unpersistedDeltas.GetValueOrDefault(productoId);
                    return (ProductoId: productoId, Cantidad: PesoHelper.AjustarAPeso(persistida + delta));
                })
                .Where(item => item.Cantidad > 0m)
                .ToList();
        }

        /// <summary>
        /// Gives back reserved stock. For a cloud-backed database it releases the cloud cart states
        /// and ignores pendientes. Otherwise it sends pendientes to UpdateStocksForCartAsync. Null
        /// arguments throw, and failures propagate to the caller.
        /// </summary>
        internal static async Task LiberarStockPendienteAsync(IDatabaseHelper dbHelper, IReadOnlyCollection<(int ProductoId, decimal Cantidad)> pendientes, CancellationToken cancellationToken = default)
        {
            if (dbHelper == null) throw new ArgumentNullException(nameof(dbHelper));
            if (pendientes == null) throw new ArgumentNullException(nameof(pendientes));
            // From here on, every call goes through the helper returned by BindCartDatabase, not
            // the one passed in.
            dbHelper = BindCartDatabase(dbHelper);

            try
            {
                // On the cloud path the local totals are not applied, and the return below ensures
                // the local stock update never also runs.
                if (CloudCartStockState.Supports(dbHelper))
                {
                    await _cloudCartStock.ReleaseAsync(dbHelper, cancellationToken).ConfigureAwait(false);
                    // The on-hold cloud state may be null when no sale is on hold.
                    if (_cloudCartStockEnEspera != null)
                        await _cloudCartStockEnEspera.ReleaseAsync(dbHelper, cancellationToken).ConfigureAwait(false);
                    // Carts of an earlier session are not live in this process, so the cloud
                    // runtime's sweep of abandoned reservations releases them.
                    lock (_pendingCloudCartIdsArchivo)
                        _pendingCloudCartIdsArchivo.Clear();
                    return;
                }

                if (!pendientes.Any()) return;
                // Copies the caller's collection into a new list before passing it to the database
                // call.
                var pendientesRestaurar = pendientes.Select(p => (ProductoId: p.ProductoId, Cantidad: p.Cantidad)).ToList();
                await dbHelper.UpdateStocksForCartAsync(pendientesRestaurar, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Collects the ids of the live cloud carts that still have a release pending, then adds
        /// the archived ids that are not already in the list. Each call builds a new list, so
        /// callers can change it freely.
        /// </summary>
        internal static List<string> PendingCloudCartIds
        {
            get
            {
                // The null-conditional check skips an on-hold state that is null.
                var ids = new[] { _cloudCartStock, _cloudCartStockEnEspera }
                    .Where(cart => cart?.HasPendingRelease == true)
                    .Select(cart => cart!.Id)
                    .ToList();
                // The archive set is locked here because LiberarStockPendienteAsync clears it
                // under the same lock.
                lock (_pendingCloudCartIdsArchivo)
                    ids.AddRange(_pendingCloudCartIdsArchivo.Where(id => !ids.Contains(id)));
                return ids;
            }
        }

        /// <summary>
        /// Finishes the release locally. It runs without any database call, so it is expected to
        /// follow a successful LiberarStockPendienteAsync.
        /// </summary>
        internal static void CompletarLiberacionStockPendiente()
        {
            void LimpiarColecciones()
            {
                // The old cloud states are disposed and the current one is replaced with a fresh
                // instance. The on-hold state is left null until another sale is put on hold.
                _cloudCartStock.Dispose();
                _cloudCartStockEnEspera?.Dispose();
                _cloudCartStock = new CloudCartStockState();
                _cloudCartStockEnEspera = null;

                foreach (var vm in _sharedCarrito.ToList())
                {
                    // Budget and remito-conversion carts are skipped here, just as they are
                    // excluded from the pending totals. For example, a product showing stock 10
                    // with 2 units in the cart goes back to AjustarAPeso(12).
                    if (!_sharedCarritoModoPresupuesto
                        && !_sharedCarritoConversionRemito
                        && vm.VentaItemProductoId > 0)
                    {
                        vm.ProductoOriginal.Cantidad = PesoHelper.AjustarAPeso(
                            vm.ProductoOriginal.Cantidad + vm.Cantidad);
                    }
                }

                if (_carritoEnEspera != null)
                {
                    foreach (var vm in _carritoEnEspera.ToList())
                    {
                        // Every on-hold item with a product id is returned to its product,
                        // whatever mode the current cart is in.
                        if (vm.VentaItemProductoId > 0)
                        {
                            vm.ProductoOriginal.Cantidad = PesoHelper.AjustarAPeso(
                                vm.ProductoOriginal.Cantidad + vm.Cantidad);
                        }
                    }

                    // Clearing the on-hold cart also drops the budget client that was saved with
                    // it.
                    _carritoEnEspera.Clear();
                    _clientePresupuestoEnEspera = null;
                }

                _sharedCarrito.Clear();
                _sharedCarritoModoPresupuesto = false;
                _sharedCarritoModoRemito = false;
                _sharedCarritoConversionRemito = false;
                _sharedClientePresupuesto = null;
                // This runs after both carts are emptied and every mode flag is reset, so the "if
                // empty" check sees an empty session.
                ResetCartDatabaseSessionIfEmpty();
            }

            // The synchronous Invoke makes sure the collections are cleared before the buffer
            // shutdown completes and stock listeners are notified.
            if (Application.Current?.Dispatcher?.CheckAccess() ?? false)
                LimpiarColecciones();
            else if (Application.Current?.Dispatcher != null)
                Application.Current.Dispatcher.Invoke(LimpiarColecciones);
            else
                LimpiarColecciones();

            CartStockReservationBuffer.CompleteShutdown();
            // Raises the app-wide stock-changed notification so that other views reload the
            // restored quantities.
            App.RaiseStockLevelsChanged();
        }

        /// <summary>
        /// Refers to the same static collection as _sharedCarrito, so edits made on any Ventas
        /// instance appear on every other one.
        /// </summary>
        private readonly ObservableCollection<VentaItemViewModel> _carrito = _sharedCarrito;
        private readonly List<CarritoColumnVisibilityOption> _carritoColumnOptions = new();
        private DateTime _pointCacheUtc = DateTime.MinValue;
        private readonly sistemaStock.Services.ScaleLabelBarcodeParser _scaleLabelBarcodeParser = new sistemaStock.Services.ScaleLabelBarcodeParser();

        public string BusinessName { get; private set; } = "";
        public string BusinessAddress { get; private set; } = "";
        /// <summary>
        /// Ticket paper width, starting at 80.
        /// </summary>
        public int PaperWidth { get; private set; } = 80;
        private DateTime _lastKeystrokeUtc = DateTime.MinValue;

        // ==================================
        //         CAMPOS DE ESCANER
        // ==================================
        private readonly StringBuilder _scanBuffer = new StringBuilder();
        /// <summary>
        /// Keyboard scan capture for the global scan path, which is driven by _globalScanTimer.
        /// </summary>
        private readonly sistemaStock.Helpers.CapturaEscaneoTeclado _globalScanCaptura = new sistemaStock.Helpers.CapturaEscaneoTeclado();
        // ── Multiplicador de cantidad por escaneo ──
        private int _cantidadEscaneoMultiplicador = 1;
        /// <summary>
        /// Time of a pending quantity multiplier for the next scan. DateTime.MinValue means none is
        /// pending.
        /// </summary>
        private DateTime _cantidadEscaneoPendienteUtc = DateTime.MinValue;
        // ── Atajos de teclado (configurables) ──
        private DateTime _ultimoAtajoCantidadUtc = DateTime.MinValue;
        // ── Ayuda accesible del escaneo por teclado ──
        private DateTime _ultimaAyudaCantidadUtc = DateTime.MinValue;
        /// <summary>
        /// Replaced in the constructor by the settings-loaded configuration.
        /// </summary>
        private sistemaStock.Models.ScaleConfig _scaleConfig = new sistemaStock.Models.ScaleConfig();
        /// <summary>
        /// Capacity of one, so only one automatic scale operation can hold the gate at a time.
        /// </summary>
        private readonly SemaphoreSlim _autoBalanzaGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Enter key presses that arrive before this UTC time are meant to be ignored. MinValue
        /// means no suppression.
        /// </summary>
        private DateTime _suppressEnterUntilUtc = DateTime.MinValue;
        private string _autoBalanzaEstadoTexto = "Balanza: desactivada";

        private IReadOnlyList<ListaPrecio> _listasPrecios = Array.Empty<ListaPrecio>();
        public ObservableCollection<ListaPrecio> ListasPreciosActivas { get; } = new();
        private string _snackbarMessage = "";
        private string _mensajeGeneracionComprobante = string.Empty;
        // ── Panel rail de acciones ──
        private double _ventasRailExpandedWidth = 250;
        /// <summary>
        /// Empty string means no reservation failure is being reported.
        /// </summary>
        private string _reservationFailureMessage = string.Empty;

        /// <summary>
        /// Each phase time is the growth of the cumulative stopwatch reading minus the earlier
        /// phases. For example, if dependencies finish at 40 ms and RefreshConfig at 55 ms,
        /// refreshConfigMs is 15.
        /// </summary>
        public Ventas()
        {
            var perfSw = Stopwatch.StartNew();
            long depsMs = 0, refreshConfigMs = 0, sharedViewMs = 0, commandsMs = 0, bindingsMs = 0, runtimeActivationMs = 0;

            InitializeComponent();
            VentasRailCompactButton.Click += VentasRailCompactButton_Click;
            SizeChanged += Ventas_SizeChangedForRail;
            try
            {
                // The first failing GetRequiredService jumps to the catch block, so any service
                // after it keeps its default value.
                _dbHelper = BindCartDatabase(App.ServiceProvider.GetRequiredService<IDatabaseHelper>());
                _geminiService  = App.ServiceProvider.GetRequiredService<IGeminiService>();
                _afipService    = App.ServiceProvider.GetRequiredService<IAfipService>();
                _cfgAfip        = App.ServiceProvider.GetRequiredService<IOptions<AfipSettings>>().Value;
                _permissionService = App.ServiceProvider.GetRequiredService<PermissionService>();
                _connectionMonitor = App.ServiceProvider.GetService<sistemaStock.Helpers.ConnectionMonitor>();
                _scaleService = App.ServiceProvider.GetService<ScaleService>();
                _scaleLabelBarcodeProfileService = App.ServiceProvider.GetService<ScaleLabelBarcodeProfileService>();
            }
            catch (Exception ex) 
            { 
                // Failures whose message mentions AFIP, a certificate or a CUIT keep the screen
                // enabled and silent. Any other failure shows an error and disables the control.
                // In both cases the fallbacks below are installed.
                if (!ex.Message.ToLowerInvariant().Contains("afip") && !ex.Message.ToLowerInvariant().Contains("certificado") && !ex.Message.ToLowerInvariant().Contains("cuit"))
                {
                    Msg("Error crítico al cargar dependencias: " + ex.Message + "\nLa funcionalidad puede estar limitada.", "Error Dependencias", MessageBoxImage.Error);
                    IsEnabled = false;
                }
                // A null AFIP service that carries the error message, default AFIP settings, and a
                // permission service backed by a null database helper built from app settings.
                _afipService = new NullAfipService(ex.Message);
                _cfgAfip = new AfipSettings { TimeoutSeconds = 30, PuntoVenta = 1 };
                var seguridadFallback = AccessControlHelper.LoadFromAppSettings();
                _permissionService = new PermissionService(new NullDatabaseHelper(), Options.Create(seguridadFallback));
            }
            depsMs = perfSw.ElapsedMilliseconds;

            RefreshConfig();
            refreshConfigMs = perfSw.ElapsedMilliseconds - depsMs;

            // The shared view is prepared once with no view, then a per-instance
            // ListCollectionView is built over the shared cart and prepared again with that view.
            EnsureSharedCarritoViewReadyForBinding(null);
            _carritoView = new ListCollectionView(_carrito);
            EnsureSharedCarritoViewReadyForBinding(_carritoView);
            sharedViewMs = perfSw.ElapsedMilliseconds - depsMs - refreshConfigMs;
            if (_connectionMonitor != null)
            {
                _connectionMonitor.ConnectionLost += ConnectionMonitor_ConnectionLost;
                _connectionMonitor.ConnectionRestored += ConnectionMonitor_ConnectionRestored;
            }

            // Siempre usamos _carritoView como ItemsSource; DataContext no define el ItemsControl.
            dgVentas.ItemsSource = _carritoView;
            // Runs after ItemsSource is set, so the variant columns are applied to the grid that
            // shows this view.
            AplicarColumnasVariantesCarrito();

            // ── Inicializar comandos ──
            CmdEliminar             = new AsyncRelayCommand<VentaItemViewModel>(EliminarItemAsync);
            // Each command wraps an async method, and most of them ignore the command parameter.
            CobrarVentaCommand      = new AsyncRelayCommand<object>(_ => CobrarVentaAsync());
            VaciarCarritoCommand    = new AsyncRelayCommand<object>(_ => ConfirmarVaciarCarritoAsync());
            CrearPresupuestoCommand = new AsyncRelayCommand<object>(_ => GestionarPresupuestoAsync());
            IngresoManualCommand    = new AsyncRelayCommand<object>(_ => IngresoManualAsync());
            AplicarAjusteCommand    = new AsyncRelayCommand<object>(_ => AplicarAjusteAsync());
            PonerEnEsperaCommand    = new AsyncRelayCommand<object>(ToggleEsperaAsync);
            ControlCajaCommand      = new AsyncRelayCommand<object>(MostrarControlCajaAsync);
            ChangeCurrencyCommand   = new AsyncRelayCommand<object>(_ => OnChangeCurrencyAsync());
            EditarPrecioCommand     = new AsyncRelayCommand<object>(_ => EditarPrecioAsync());
            // Subscribes to a static event, so the subscription stays in place for as long as this
            // instance is subscribed.
            CheckoutGate.BecameIdle += OfrecerVentasPointPorRetomarSiHay;

            commandsMs = perfSw.ElapsedMilliseconds - depsMs - refreshConfigMs - sharedViewMs;

            // ── Temporizador de captura de escaneo por caracteres rápidos ──
            _scanCompletionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SCAN_COMPLETION_IDLE_MS) };
            // Both scan timers use the same idle interval. Each tick handler treats a pause in
            // typing as the end of a scan.
            _scanCompletionTimer.Tick += ScanCompletionTimer_Tick;

            _globalScanTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SCAN_COMPLETION_IDLE_MS) };
            _globalScanTimer.Tick += GlobalScanTimer_Tick;

            // Bindings in the XAML resolve against this control's own properties.
            DataContext = this;

            _scaleConfig = ScaleConfigHelper.LoadFromSettings();
            // The status text depends only on whether the loaded scale configuration is enabled.
            AutoBalanzaEstadoTexto = _scaleConfig.Enabled ? "Balanza: lista" : "Balanza: no configurada";

            // Notifies bindings of properties computed from shared cart state, so the buttons
            // reflect carts left by earlier use.
            OnPropertyChanged(nameof(HayVentaEnEspera));
            OnPropertyChanged(nameof(BotonEsperaTexto));
            OnPropertyChanged(nameof(ModoPresupuestoActivo));
            OnPropertyChanged(nameof(BotonPresupuestoTexto));
            OnPropertyChanged(nameof(PuedeCobrarVenta));
            // Restores the sale currency, the exchange rate and the ticket series and number from
            // user settings.
            SaleCurrency = Settings.Default.MonedaId;
            SaleRate     = Settings.Default.MonedaCotizacion;
            _ticketSeries = Settings.Default.TicketSeries;
            _ticketNumber = Settings.Default.TicketNumber;
            NotifyTotalChanged();
            OnPropertyChanged(nameof(HayProductosEnCarrito));

            // ── Command Bindings ──
            CommandBindings.Add(new CommandBinding(AbrirAgregarProductoCmd, async (s, e) => await AbrirAgregarProducto_ExecutedAsync(s, e), (s, e) => AbrirAgregarProducto_CanExecute(s, e)));
            // The scale variant reuses the CanExecute check of the normal add-product command.
            CommandBindings.Add(new CommandBinding(AbrirAgregarProductoBalanzaCmd, async (s, e) => await AbrirAgregarProductoBalanza_ExecutedAsync(s, e), (s, e) => AbrirAgregarProducto_CanExecute(s, e)));
            // Targets this control, so the routed command reaches the CommandBindings registered
            // above.
            btnIngresoMultiple.CommandTarget = this;
            btnIngresoMultiple.Command = AbrirAgregarProductoCmd;

            // A three-second interval, handled by SnackbarHideTimer_Tick.
            _snackbarHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _snackbarHideTimer.Tick += SnackbarHideTimer_Tick;

            Loaded += Ventas_Loaded;
            Unloaded += Ventas_Unloaded;
            _productEventService = App.ServiceProvider.GetService<ProductEventService>();
            bindingsMs = perfSw.ElapsedMilliseconds - depsMs - refreshConfigMs - sharedViewMs - commandsMs;
            // Uses the same activation that PrepareForNavigation calls, tagged with the
            // "constructor" label.
            ActivateRuntimeBindings("constructor");
            runtimeActivationMs = perfSw.ElapsedMilliseconds - depsMs - refreshConfigMs - sharedViewMs - commandsMs - bindingsMs;
            perfSw.Stop();
            var perfDetails = new Dictionary<string, string>
            {
                ["DependenciesMs"] = depsMs.ToString(CultureInfo.InvariantCulture),
                ["RefreshConfigMs"] = refreshConfigMs.ToString(CultureInfo.InvariantCulture),
                ["SharedViewMs"] = sharedViewMs.ToString(CultureInfo.InvariantCulture),
                ["CommandsMs"] = commandsMs.ToString(CultureInfo.InvariantCulture),
                ["BindingsMs"] = bindingsMs.ToString(CultureInfo.InvariantCulture),
                ["RuntimeActivationMs"] = runtimeActivationMs.ToString(CultureInfo.InvariantCulture),
                ["LowEndHardware"] = SystemResourceHelper.IsLowEndHardware ? "SI" : "NO"
            };
            // Logs the total construction time with the per-phase breakdown and a low-end hardware
            // flag.
            AppLog.Info("Ventas", "VentasConstructor", "Constructor de Ventas inicializado.", "OK", duracionMs: perfSw.ElapsedMilliseconds, extra: perfDetails);
        }

        /// <summary>
        /// A cached instance can be reused only when no charge, checkout or multiple-entry dialog
        /// is running or open.
        /// </summary>
        public bool CanReuseCachedInstance =>
            !_cobroEnCurso && !CheckoutGate.IsCheckoutActive && !IsIngresoMultipleBusy && !HasPendingIngresoMultipleOpen;

        /// <summary>
        /// True if anything would be lost or left reserved on exit: an active checkout, a cloud
        /// cart awaiting release, items in either cart, a sale on hold, or any special cart mode.
        /// </summary>
        internal static bool HasPendingSessionWork =>
            CheckoutGate.IsCheckoutActive
            || PendingCloudCartIds.Count > 0
            || _sharedCarrito.Count > 0
            || (_carritoEnEspera?.Count ?? 0) > 0
            || _hayVentaEnEspera
            || _sharedCarritoModoPresupuesto
            || _sharedCarritoModoRemito
            || _sharedCarritoConversionRemito;

        internal static bool IsCheckoutOpen => CheckoutGate.IsCheckoutActive;

        /// <summary>
        /// Re-runs the runtime activation and configuration, and restores the grid's ItemsSource
        /// only if something replaced it.
        /// </summary>
        public void PrepareForNavigation()
        {
            ActivateRuntimeBindings("navigation");
            RefreshConfig();
            EnsureSharedCarritoViewReadyForBinding(_carritoView);
            if (!ReferenceEquals(dgVentas.ItemsSource, _carritoView))
                dgVentas.ItemsSource = _carritoView;
            AplicarColumnasVariantesCarrito();
            ApplyCarritoColumnPreferences();
            NotifyTotalChanged();
            OnPropertyChanged(nameof(HayProductosEnCarrito));
            OnPropertyChanged(nameof(PuedeCobrarVenta));
        }

        /// <summary>
        /// Runs three checks in order and returns the first failure's message. First, cloud mode
        /// needs a live online connection. Next, no charge or other conversion may be in progress.
        /// Finally, there must be no cart, held sale, budget or remito mode. If the cloud runtime
        /// service is missing or disabled, the first check is skipped.
        /// </summary>
        public bool PuedeIniciarConversionRemito(out string mensaje)
        {
            var cloudRuntimeRemito = App.ServiceProvider?.GetService<CloudOfflineRuntimeService>();
            if (cloudRuntimeRemito != null
                && cloudRuntimeRemito.Enabled
                && (!cloudRuntimeRemito.IsConnected || cloudRuntimeRemito.Snapshot.Mode != CloudOfflineMode.Online))
            {
                mensaje = "La conversión de remitos requiere conexión con PRIRATO Nube cuando trabajás en modo Nube. Reconectate e intentá nuevamente.";
                return false;
            }

            if (_cobroEnCurso || _preparandoConversionRemito)
            {
                mensaje = "Ventas está terminando otra operación. Intentá nuevamente en unos segundos.";
                return false;
            }

            if (_carrito.Any()
                || (_carritoEnEspera?.Any() ?? false)
                || HayVentaEnEspera
                || ModoPresupuestoActivo
                || ModoRemitoActivo)
            {
                mensaje = "Primero finalizá o vaciá el carrito actual antes de cargar un remito.";
                return false;
            }

            // An empty message goes with a true result.
            mensaje = string.Empty;
            return true;
        }
    }
}
