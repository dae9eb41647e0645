/*
 * Confirms a sale in this window. The constructor sets up services, receptor defaults, printer and
 * format selection, a first payment row that covers the whole net total, price lists, client
 * autocomplete and the invoice checkbox handlers. Slower work waits for window events. Loaded
 * paints the detail and starts the client and printer loads without awaiting them. ContentRendered
 * queues the AFIP prefetch at Background priority. The shared stopwatch _initSw times the
 * constructor, Loaded, the first frame and the first idle for the logs. _viewReadCts ties the
 * reads to the window's lifetime, and Closed cancels it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

using Microsoft.Extensions.DependencyInjection;

namespace sistemaStock.Ventanas
{
    public partial class ConfirmarVenta : Window, INotifyPropertyChanged, IConfirmarVentaData
    {
        public ObservableCollection<ListaPrecio> ListasPreciosActivas { get; } = new();
        /// <summary>
        /// Starts as an empty array rather than null, so reads made before the price lists are
        /// configured find nothing to iterate instead of failing.
        /// </summary>
        private IReadOnlyList<ListaPrecio> _listasPrecios = Array.Empty<ListaPrecio>();
        /// <summary>
        /// Token for the view's database reads. Closed cancels it, and CargarClientesAsync ignores
        /// a cancellation only when this source was the one cancelled.
        /// </summary>
        private readonly CancellationTokenSource _viewReadCts = new();
        /// <summary>
        /// Starts in the field initializer, before the constructor body runs. Every timing the
        /// window logs is measured from this point, so the first reading also covers
        /// InitializeComponent.
        /// </summary>
        private readonly Stopwatch _initSw = Stopwatch.StartNew();

        // --- Nuevos campos para impresoras y formatos ---
        public ObservableCollection<string> Impresoras { get; } = new();
        /// <summary>
        /// The number is the paper width in millimetres. For A4 that is 210, its short side.
        /// </summary>
        public IReadOnlyList<TicketFormatoOption> FormatosDisponibles { get; } = new[]
        {
            new TicketFormatoOption("58 mm", 58),
            new TicketFormatoOption("80 mm", 80),
            new TicketFormatoOption("A4", 210)
        };
        public ObservableCollection<Cliente> ClientesDisponibles { get; } = new();
        private bool _mostrarGuardarCliente = true;

        /// <summary>
        /// The copy count and its editable text start in step, at 1 and "1".
        /// </summary>
        private int _cantCopias = 1;
        private string _cantCopiasText = "1";
        private A4CopyPreset _selectedA4CopyPreset = A4CopyPreset.Original;
        private string _validationMessage = string.Empty;
        /// <summary>
        /// Read from the persisted user settings, so the ticket-of-change choice carries over from
        /// the last sale.
        /// </summary>
        private bool _imprimirTicketCambio =
    Settings.Default.UltimoImprimirTicketCambio;

        //Métodos de pago disponibles en el control de dinero
        public ObservableCollection<string> MetodosPago { get; } = new ObservableCollection<string>(
            PaymentMethodsSettingsHelper.LoadPaymentMethods(includePoint: false)
                .Where(m => !EsMetodoPagoPoint(m) && !MpQrCheckoutRules.EsMetodoPagoQr(m))
        );

        /// <summary>
        /// The QR offer starts hidden.
        /// </summary>
        private MpQrCheckoutOffer _ofertaQr = MpQrCheckoutOffer.Hidden;



        /// <summary>
        /// Payment rows. The constructor adds the first row with the full net total before any
        /// handler can add more.
        /// </summary>
        public ObservableCollection<PagoDetalle> Pagos { get; } = new ObservableCollection<PagoDetalle>();

        public bool ImprimirAhora { get; private set; } = true;

        private string _emailDestinatario = string.Empty;
        private string _emailClienteOriginal = string.Empty;


        /// <summary>
        /// The voucher type list starts with only "B". ActualizarTiposCbteDisponibles rebuilds it
        /// during construction.
        /// </summary>
        private List<string> _tiposCbte = new() { "B" };
        private string _tipoCbte = "B";

        /// <summary>
        /// "Cons. Final" is the default document type and matches _tipoDocReceptor.
        /// </summary>
        public ObservableCollection<string> TiposDocumentoReceptor { get; } = new() { "Cons. Final", "DNI", "CUIT", "CUIL" };
        private string _tipoDocReceptor = "Cons. Final";
        private string _nroDocReceptor = "";

        private string _razonSocialReceptor = "";
        private string _domicilioReceptor = "";
        private string _observacionesReceptor = "";
        private string _nombreReceptor = "";
        private string _apellidoReceptor = "";


        /// <summary>
        /// The list constructor copies the validation helper's conditions into a new list that this
        /// window can bind to.
        /// </summary>
        public List<string> CondicionesIvaReceptor { get; } =
new(AfipReceptorValidacion.CondicionesIva);

        private string _condIvaReceptor = "Consumidor Final";

        /// <summary>
        /// The document number field starts collapsed. ActualizarVisibilidadNroDoc sets its real
        /// state later in the constructor.
        /// </summary>
        private Visibility _nroDocVis = Visibility.Collapsed;


        /// <summary>
        /// totalsProvider, listasPrecios and saldoFavor are optional, and listaPrecioId defaults to
        /// 1. When database is null, the helper comes from the application's service provider.
        /// </summary>
        public ConfirmarVenta(long ventaId, string numeroInterno, decimal total, decimal totalConvertido, string monedaId, decimal cotizacion, IReadOnlyList<ListaPrecio>? listasPrecios = null, int listaPrecioId = 1, Func<int, (decimal Subtotal, decimal Total)>? totalsProvider = null, decimal saldoFavor = 0m, bool bloquearDatosCliente = false, IDatabaseHelper? database = null)
        {
            // Assigned before InitializeComponent, so anything that runs while the XAML loads
            // already sees the lock on the client data.
            _bloquearDatosCliente = bloquearDatosCliente;
            InitializeComponent();
            // t0 measures field setup plus InitializeComponent. LogInitTiming reports it as
            // InitializeComponentMs.
            var t0 = _initSw.ElapsedMilliseconds;
            // Every binding in the XAML resolves against this window's own properties.
            DataContext = this;
            _saldoFavor = saldoFavor;
            ConfigurarModoRegional();

            try
            {
                // If resolving the service throws for any reason, the catch swaps in
                // NullDatabaseHelper, so the window still opens without a database.
                _dbHelper = database ?? App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            }
            catch
            {
                _dbHelper = new NullDatabaseHelper();
            }
            // GetService returns null when the type is not registered. The monitor is optional,
            // hence the null-conditional bind.
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToWindow(this);
            _constanciaService = App.ServiceProvider.GetService<IConstanciaInscripcionService>()
                ?? new NullConstanciaInscripcionService();

            _numeroInterno = numeroInterno;
            _monedaId = monedaId;
            _monedaCotizacion = cotizacion;
            _totalsProvider = totalsProvider;
            ActualizarTotales(total, totalConvertido);


            // Empty when there is no current user or no username. Surrounding spaces are trimmed.
            _vendedorNombre = App.CurrentUser?.Username?.Trim() ?? string.Empty;
            _mostrarVendedorEnComprobante = UserRoleHelper.DebeMostrarVendedorEnComprobante(App.CurrentUser?.Role);

            // ───────────── Hooks de eventos (UI y datos) ─────────────
            EmitirFactura = Settings.Default.UltimoEmitirFactura;


            DomicilioReceptor = "";


            // The fiscal document box and the DNI box share the same four handlers, so both keep
            // the same typing and focus rules.
            TxtDocumentoFiscal.TextChanged += DocumentoTextBox_TextChanged;
            TxtDocumentoFiscal.KeyDown += DocumentoTextBox_KeyDown;
            TxtDocumentoFiscal.GotFocus += DocumentoTextBox_GotFocus;
            TxtDocumentoFiscal.LostFocus += DocumentoTextBox_LostFocus;
            TxtDniReceptor.TextChanged += DocumentoTextBox_TextChanged;
            TxtDniReceptor.KeyDown += DocumentoTextBox_KeyDown;
            TxtDniReceptor.GotFocus += DocumentoTextBox_GotFocus;
            TxtDniReceptor.LostFocus += DocumentoTextBox_LostFocus;

            // ── Filtro global: abrir TODOS los ComboBox por sección con mouse o rueda,
            // incluso si son ComboBoxReadable, listas internas o plantillas personalizadas.
            AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(ComboBoxOpenOnAnyClick_PreviewMouseLeftButtonDown), true);

            // The final true argument subscribes with handledEventsToo. The window sees wheel and
            // click events even after an inner control marked them handled, which is how templated
            // or custom combos are reached.
            AddHandler(UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(ComboBox_PreviewMouseWheel), true);

            // A resize of the window or of the scroll viewer reschedules the scroll viewer update.
            SizeChanged += (_, __) => ScheduleScrollViewerUpdate();
            ContentScrollViewer.SizeChanged += (_, __) => ScheduleScrollViewerUpdate();


            // ── Impresoras y formatos
            PrepararImpresorasIniciales();
            // Stamp taken after the printer list is prepared. It marks the end of the SetupBaseMs
            // stage.
            var tUiPrepared = _initSw.ElapsedMilliseconds;

            // Selección/persistencia de impresora/formato
            ImpresoraSeleccionada = SeleccionarImpresoraPreferida();
            FormatoSeleccionado = ElegirFormatoPredeterminado();

            // Tipos CBTE / Receptor
            ActualizarTiposCbteDisponibles();
            // Runs after the available voucher types are computed, so the voucher and document
            // sync works from the current list.
            SincronizarComprobanteYDoc();

            // UI de receptor/detalle
            UpdateDetallePanel();
            ActualizarVisibilidadNroDoc();
            OnAnyRelevantChange();

            // Pagos iniciales
            Pagos.CollectionChanged += Pagos_CollectionChanged;
            // The CollectionChanged handler is already attached, so it sees this first row. Monto
            // and MontoText use the same snapshot in invariant culture; for example, 1234.5
            // becomes "1234.5" with a dot whatever the regional settings.
            var totalNeto = TotalNetoEnMoneda;
            // The first row is marked IsFirst and hides its remove button, so at least this row
            // always stays.
            Pagos.Add(new PagoDetalle
            {
                Metodo = PaymentMethodsSettingsHelper.GetDefaultPaymentMethod(),
                Monto = totalNeto,
                MontoText = totalNeto.ToString(CultureInfo.InvariantCulture),
                IsFirst = true,
                ShowRemove = false
            });
            OnProp(nameof(PuedeUsarBusquedaAfip));
            // Recomputes the add/remove flags and locks once the initial row exists.
            UpdatePagosFlags(); // suma/resta y bloqueos

            var tLocalsReady = _initSw.ElapsedMilliseconds;
            ConfigurarListasPrecios(listasPrecios, listaPrecioId);

            // Autocompletar cliente
            ClienteAutocomplete.SearchProvider = async (search, token) =>
            {
                // Each query returns up to 50 clients through the cloud/offline fallback, using
                // the autocomplete's own token.
                var res = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.SearchClientesAsync(search, limit: 50, cancellationToken: ct),
                    "ConfirmarVenta.BuscarCliente",
                    token);
                // The result always starts with a "new client" entry: the one ObtenerClienteNuevo
                // returns, or a blank Cliente with Id -1 named "Nuevo".
                return new[] { ObtenerClienteNuevo() ?? new Cliente { Id = -1, RazonSocial = "Nuevo" } }.Concat(res).ToList();
            };


            OnProp(nameof(DatosClienteHabilitados));
            OnProp(nameof(ClienteComboHabilitado));

            var tEventsReady = _initSw.ElapsedMilliseconds;

            // ───────────── Ventana / carga inicial ─────────────
            // Constructor sigue siendo liviano: solo inicializa UI y estado rápido.

            SourceInitialized += ConfirmarVenta_SourceInitialized;
            // Loaded and ContentRendered each detach themselves on first run, so the deferred work
            // happens once per window.
            Loaded += OnLoaded;

            ContentRendered += ConfirmarVenta_ContentRendered;


            // Settings.Default outlives the window. The Closed handler removes this subscription
            // so settings changes stop reaching a closed window.
            Settings.Default.PropertyChanged += Settings_PropertyChanged;
            Closed += (_, __) =>
            {
                // Cancel comes before Dispose, so pending client reads see the cancellation. Any
                // constancia lookup in progress is cancelled as well.
                _viewReadCts.Cancel();
                _constanciaCts?.Cancel();
                _viewReadCts.Dispose();
                Settings.Default.PropertyChanged -= Settings_PropertyChanged;
            };


            // Turning invoicing on first checks that fiscal mode is enabled, then checks for AFIP
            // credentials. Only when both pass is the choice saved and the receptor UI refreshed.
            ChkEmitirFactura.Checked += (_, __) =>
            {
                if (!BusinessRegion.FiscalEnabled)
                {
                    // In a region without fiscal invoicing the checkbox is forced back off, and no
                    // setting is saved.
                    ForzarEmisionFiscalDeshabilitada();
                    return;
                }

                // Si AFIP todavía no fue configurado, no activar la casilla: abrir el
                // wizard para que el vendedor cargue el certificado y reintentar.
                if (!TieneCredencialesAfipConfiguradas())
                {
                    // Without credentials the certificate flow opens. The flag and the box are
                    // reset, so the sale continues without an invoice.
                    OfrecerCertificadoArca();
                    EmitirFactura = false;
                    ChkEmitirFactura.IsChecked = false;
                    return;
                }

                Settings.Default.UltimoEmitirFactura = true;
                UserSettingsSaveHelper.TrySaveFromCaller();
                UpdateDetallePanel();
                AjustarIdentificacionConsumidor();
                OnAnyRelevantChange();       // << dispara PuedeConfirmar
                // The AFIP prefetch starts only after invoicing is confirmed as enabled and
                // configured.
                DispararPrefetchAfip();
            };

            ChkEmitirFactura.Unchecked += (_, __) =>
            {
                // The choice to turn invoicing off is saved only in fiscal regions. Elsewhere the
                // stored preference is left as it was.
                if (BusinessRegion.FiscalEnabled)
                {
                    Settings.Default.UltimoEmitirFactura = false;
                    UserSettingsSaveHelper.TrySaveFromCaller();
                }
                UpdateDetallePanel();
                AjustarIdentificacionConsumidor();
                OnAnyRelevantChange();       // << idem
                                             // no necesitás cancelar prefetch acá
            };

            // One last layout pass once all defaults are set.
            ScheduleScrollViewerUpdate();
            var tConstructorEnd = _initSw.ElapsedMilliseconds;
            // The five stamps are passed in order. Each logged stage is the difference between
            // neighbouring stamps. With 120, 180, 200, 260 and 300 ms, the log shows 60, 20, 60
            // and 40 ms, and 300 ms in total.
            LogInitTiming(t0, tUiPrepared, tLocalsReady, tEventsReady, tConstructorEnd);
        }



        // ───────────────────── Infra UI existente (overlays, proveedores) ─────────────────────

        private void ComboBoxOpenOnAnyClick_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button opens combos. Other buttons keep their normal behaviour.
            if (e.ChangedButton != MouseButton.Left) return;
            // Text runs and other non-visual sources are not DependencyObjects, so the ancestor
            // search needs this guard.
            if (e.OriginalSource is not DependencyObject origin) return;

            // Ubicar cualquier ComboBox ancestro del clic, sea cual sea su plantilla/tipo
            var combo = VisualTreeHelpers.FindAncestor<ComboBox>(origin);
            // Clicks outside any ComboBox pass through untouched.
            if (combo == null) return;

            // Evitar comportamiento en combos editables/no disponibles
            if (!combo.IsEnabled || !combo.IsHitTestVisible || !combo.Focusable || combo.IsEditable || combo.IsDropDownOpen)
                return;

            // Llevar foco y abrir
            combo.Focus();
            // Focus comes before opening, so keyboard navigation works inside the list that just
            // opened.
            combo.IsDropDownOpen = true;

            // Evitar que otro tooltip/popup o el clic “se coma” la apertura
            e.Handled = true;
        }

        /// <summary>
        /// Over a closed combo, the wheel scrolls the page instead of cycling the selection. An
        /// open dropdown keeps the wheel for its own list.
        /// </summary>
        private void ComboBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject origin) return;

            var combo = VisualTreeHelpers.FindAncestor<ComboBox>(origin);
            if (combo == null || combo.IsDropDownOpen) return;

            // The event is marked handled even when there is nothing to scroll, so the closed
            // combo never changes selection from the wheel.
            e.Handled = true;

            if (ContentScrollViewer == null || ContentScrollViewer.ScrollableHeight <= 0) return;

            var targetOffset = ContentScrollViewer.VerticalOffset - e.Delta;
            // Delta is positive when the wheel turns up, so subtracting it moves the view up. The
            // result is clamped to the range 0 to ScrollableHeight; from offset 50 with a delta of
            // 120, the target is -70 and becomes 0.
            targetOffset = Math.Max(0, Math.Min(ContentScrollViewer.ScrollableHeight, targetOffset));
            ContentScrollViewer.ScrollToVerticalOffset(targetOffset);
        }


        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnProp(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Groups the notifications that depend on invoicing and receptor state, then reschedules
        /// the layout, since visible panels may change height.
        /// </summary>
        private void OnAnyRelevantChange()
        {
            OnProp(nameof(ShowCamposReceptor));
            OnProp(nameof(ShowPanelDatosCliente));
            OnProp(nameof(PuedeConfirmar)); // se recalcula también
            ScheduleScrollViewerUpdate();
        }


        /// <summary>
        /// Confirming is blocked while a constancia lookup runs or a dialog is being accepted.
        /// Callers refresh this through OnAnyRelevantChange.
        /// </summary>
        public bool PuedeConfirmar => !BuscandoConstancia && !_aceptandoDialogo;


        private void ConfirmarVenta_SourceInitialized(object? sender, EventArgs e)
        {
            // Detaches itself, so the initial height is applied once, when the native handle
            // exists and the work area can be measured.
            SourceInitialized -= ConfirmarVenta_SourceInitialized;
            AplicarAltoInicialSegunPantalla();
        }

        private void AplicarAltoInicialSegunPantalla()
        {
            // Uses the work area of the screen that holds the window, in device-independent units.
            var workArea = WindowWorkAreaHelper.GetWorkAreaInDips(this);
            if (workArea.Height <= 0)
            {
                return;
            }

            // A margin is kept below the work area. With a 1040 px work area and a 40 px margin,
            // the window gets 1000 px.
            var availableHeight = workArea.Height - WindowVerticalSafetyMargin;
            if (availableHeight <= 0)
            {
                return;
            }

            // MinHeight is lowered first, so on short screens it cannot push Height above the
            // available space.
            if (MinHeight > availableHeight)
            {
                MinHeight = availableHeight;
            }

            var safeHeight = availableHeight;

            // MaxHeight and Height both equal the available height, so the window fills the screen
            // but never grows past it.
            MaxHeight = safeHeight;
            Height = safeHeight;
            // Puts the window back on screen if it ended up outside, without centring it.
            WindowWorkAreaHelper.EnsureVisible(this, centerWhenOffscreen: false);
        }



        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Detaches itself and stores the time to Loaded. LogFirstIdleAsync and the
            // ContentRendered metrics use that time later.
            Loaded -= OnLoaded;
            _loadedMs = _initSw.ElapsedMilliseconds;

            // Pintado inicial del desglose (ticket), sin AFIP pesado
            UpdateDetallePanel();
            AjustarIdentificacionConsumidor();
            OnAnyRelevantChange();

            // Datos secundarios de la vista
            _ = CargarClientesAsync();
            // Both loads are started without awaiting them. Their errors are handled and logged
            // inside each method, not here.
            _ = CargarImpresorasAsync();
        }

        private void ConfirmarVenta_ContentRendered(object? sender, EventArgs e)
        {
            // Runs once. firstFrameMs is the time from field setup to the first rendered frame.
            ContentRendered -= ConfirmarVenta_ContentRendered;
            var firstFrameMs = _initSw.ElapsedMilliseconds;

            ScheduleScrollViewerUpdate();

            // El prefetch AFIP es caro (red + token). Se difiere a prioridad Background
            // para no competir con el pintado inicial en equipos lentos.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued at Background priority, so rendering and input run before the prefetch
                // and the idle probe.
                DispararPrefetchAfip();
                _ = LogFirstIdleAsync(nameof(ConfirmarVenta));
            }), DispatcherPriority.Background);

            AppLog.Info("Ventas", "ConfirmarVentaInit", "Métricas de inicialización de ConfirmarVenta.", "OK", duracionMs: firstFrameMs, extra: new Dictionary<string, string>
            {
                ["InitToLoadedMs"] = _loadedMs.ToString(CultureInfo.InvariantCulture),
                ["InitToContentRenderedMs"] = firstFrameMs.ToString(CultureInfo.InvariantCulture),
                ["ActualWidth"] = ActualWidth.ToString("0.##", CultureInfo.InvariantCulture),
                ["ActualHeight"] = ActualHeight.ToString("0.##", CultureInfo.InvariantCulture),
                ["LowEndHardware"] = SystemResourceHelper.IsLowEndHardware ? "SI" : "NO",
                ["Usuario"] = App.CurrentUser?.Username,
                ["Rol"] = App.CurrentUser?.Role,
                ["SucursalId"] = SucursalContextHelper.GetCurrentSucursalId().ToString(CultureInfo.InvariantCulture),
                ["TerminalId"] = SucursalContextHelper.GetCurrentTerminalId()
            });
        }

        /// <summary>
        /// Awaiting an empty action at ContextIdle resumes only after all higher-priority
        /// dispatcher work has drained. The time at that point marks the first idle moment.
        /// </summary>
        private async Task LogFirstIdleAsync(string windowName)
        {
            await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ContextIdle);
            var idleMs = _initSw.ElapsedMilliseconds;
            // The difference from Loaded is clamped at zero, so the log never shows a negative
            // interval.
            AppLog.Info("Ventas", "ConfirmarVentaFirstIdle", "La ventana llegó al primer ContextIdle posterior al render.", "OK", duracionMs: idleMs, extra: new Dictionary<string, string>
            {
                ["Window"] = windowName,
                ["LoadedMs"] = _loadedMs.ToString(CultureInfo.InvariantCulture),
                ["IdleAfterLoadedMs"] = Math.Max(0, idleMs - _loadedMs).ToString(CultureInfo.InvariantCulture)
            });
        }

        private void LogInitTiming(long initSwMs, long prepararMs, long uiMs, long listasMs, long finMs)
        {
            AppLog.Info("Ventas", "ConfirmarVentaInitTiming", "Tiempos parciales del constructor de ConfirmarVenta.", "OK", duracionMs: finMs, extra: new Dictionary<string, string>
            {
                ["InitializeComponentMs"] = initSwMs.ToString(CultureInfo.InvariantCulture),
                ["SetupBaseMs"] = (prepararMs - initSwMs).ToString(CultureInfo.InvariantCulture),
                ["PrepararImpresorasMs"] = (uiMs - prepararMs).ToString(CultureInfo.InvariantCulture),
                ["SetupUiMs"] = (listasMs - uiMs).ToString(CultureInfo.InvariantCulture),
                ["ListasPreciosMs"] = (finMs - listasMs).ToString(CultureInfo.InvariantCulture),
                ["TotalConstructorMs"] = finMs.ToString(CultureInfo.InvariantCulture)
            });
        }



        /// <summary>
        /// The selection is captured before awaiting and compared afterwards. A client picked by
        /// the user during the load wins over the automatic reselection.
        /// </summary>
        private async Task CargarClientesAsync()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var seleccionActual = _clienteSeleccionado;
                var idSeleccionado = seleccionActual?.Id ?? 0;
                // Only the digits of the document are compared, so punctuation in stored numbers
                // does not stop a match.
                var documentoSeleccionado = SoloDigitos(seleccionActual?.NroDoc);

                var clientes = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.SearchClientesAsync(string.Empty, limit: 50, cancellationToken: ct),
                    "ConfirmarVenta.Clientes",
                    _viewReadCts.Token);
                // If the selected client is not among the first 50 results, it is fetched by id
                // and added, so the reselection can still find it.
                if (idSeleccionado > 0 && !clientes.Any(c => c.Id == idSeleccionado))
                {
                    var clienteSeleccionado = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                        _dbHelper,
                        (db, ct) => db.GetClienteByIdAsync(idSeleccionado, ct),
                        "ConfirmarVenta.ClienteSeleccionado",
                        _viewReadCts.Token);
                    if (clienteSeleccionado != null)
                    {
                        clientes.Add(clienteSeleccionado);
                    }
                }
                var seleccionAntesDeAplicar = _clienteSeleccionado;
                // A selection counts as manual only if the instance changed and its id or document
                // digits differ. A new object for client 7 with the same digits is not manual;
                // switching to client 9 is.
                var seleccionManualDuranteCarga = !ReferenceEquals(seleccionAntesDeAplicar, seleccionActual) &&
                    ((seleccionAntesDeAplicar?.Id ?? 0) != idSeleccionado ||
                     SoloDigitos(seleccionAntesDeAplicar?.NroDoc) != documentoSeleccionado);
                // The flag stays raised only while the list is rebuilt. The finally block lowers
                // it even if adding an item throws.
                _reemplazandoClientesDisponibles = true;
                try
                {
                    ClientesDisponibles.Clear();
                    // The "Nuevo" entry with Id -1 is always first. When nothing else matches, it
                    // is the fallback selection.
                    ClientesDisponibles.Add(new Cliente { Id = -1, RazonSocial = "Nuevo", Nombre = "" });
                    foreach (var clienteCargado in clientes)
                    {
                        ClientesDisponibles.Add(clienteCargado);
                    }

                    // With client data locked, the loaded copy is swapped for the exact selected
                    // instance, so the selection still points to an object in the list.
                    if (_bloquearDatosCliente && seleccionActual != null && seleccionActual.Id > 0)
                    {
                        var existente = ClientesDisponibles.FirstOrDefault(c => c.Id == seleccionActual.Id);
                        if (existente != null)
                        {
                            ClientesDisponibles.Remove(existente);
                        }
                        ClientesDisponibles.Add(seleccionActual);
                    }
                }
                finally
                {
                    _reemplazandoClientesDisponibles = false;
                }

                // After a manual pick, only the presence of that client in the list is ensured.
                // The automatic reselection and the success log are skipped.
                if (seleccionManualDuranteCarga)
                {
                    if (seleccionAntesDeAplicar != null &&
                        seleccionAntesDeAplicar.Id > 0 &&
                        !ClientesDisponibles.Any(c => c.Id == seleccionAntesDeAplicar.Id))
                    {
                        ClientesDisponibles.Add(seleccionAntesDeAplicar);
                    }

                    _ = Dispatcher.BeginInvoke(new Action(ScheduleScrollViewerUpdate), DispatcherPriority.Background);
                    return;
                }

                // Matching order: by id first, then by document digits, then an unsaved new client
                // (Id -1) that has a name, business name or document.
                Cliente? cliente = null;
                if (idSeleccionado > 0)
                {
                    cliente = ClientesDisponibles.FirstOrDefault(c => c.Id == idSeleccionado);
                }
                if (cliente == null && !string.IsNullOrWhiteSpace(documentoSeleccionado))
                {
                    cliente = ClientesDisponibles.FirstOrDefault(c => SoloDigitos(c.NroDoc) == documentoSeleccionado);
                }
                if (cliente == null && seleccionActual != null && seleccionActual.Id == -1)
                {
                    if (!string.IsNullOrWhiteSpace(seleccionActual.RazonSocial) || !string.IsNullOrWhiteSpace(seleccionActual.Nombre) || !string.IsNullOrWhiteSpace(seleccionActual.NroDoc))
                    {
                        ClientesDisponibles.Add(seleccionActual);
                        cliente = seleccionActual;
                    }
                }
                // Reselects only when a match was found or nothing is selected. Otherwise the
                // current choice stays.
                if (cliente != null || _clienteSeleccionado == null)
                {
                    var predeterminado = cliente;
                    // An unsaved client that has data goes through PreseleccionarCliente. Any
                    // other choice is set directly, falling back to the first entry, "Nuevo".
                    if (predeterminado != null && predeterminado.Id == -1 &&
                        (!string.IsNullOrWhiteSpace(predeterminado.RazonSocial) || !string.IsNullOrWhiteSpace(predeterminado.Nombre) || !string.IsNullOrWhiteSpace(predeterminado.NroDoc)))
                    {
                        PreseleccionarCliente(predeterminado);
                    }
                    else
                    {
                        ClienteSeleccionado = cliente ?? ClientesDisponibles.FirstOrDefault();
                    }
                }
                // Runs on both selection paths, including when the current selection was kept.
                AplicarSeleccionClienteBloqueado();
                _ = Dispatcher.BeginInvoke(new Action(() => ScheduleScrollViewerUpdate()), DispatcherPriority.Background);

                sw.Stop();
                AppLog.Info("Ventas", "ConfirmarVentaCargarClientes", "Carga diferida de clientes para ConfirmarVenta completada.", "OK",
                    duracionMs: sw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["Clientes"] = ClientesDisponibles.Count.ToString(CultureInfo.InvariantCulture),
                        ["SeleccionCambioDuranteCarga"] = seleccionManualDuranteCarga ? "SI" : "NO"
                    });
            }
            catch (OperationCanceledException) when (_viewReadCts.IsCancellationRequested)
            {
                // La vista se cerro; no hay nada que actualizar en pantalla.
            }
            catch (Exception ex)
            {
                sw.Stop();
                AppLog.Error("Ventas", "ConfirmarVentaCargarClientes", "Error en la carga diferida de clientes.", ex, duracionMs: sw.ElapsedMilliseconds);
            }
        }



        /// <summary>
        /// The setter is private and returns early when the value is unchanged. A real change
        /// raises Total and every formatted or derived total that bindings read.
        /// </summary>
        public decimal Total
        {
            get => _total;
            private set
            {
                if (_total == value) return;
                _total = value;
                OnProp(nameof(Total));
                OnProp(nameof(TotalFacturable));
                OnProp(nameof(TotalFormateadoPrefijo));
                OnProp(nameof(TotalFormateadoParteEntera));
                OnProp(nameof(TotalFormateadoParteDecimal));
                OnProp(nameof(TotalFormateadoSufijo));
                OnProp(nameof(TotalFormateado)); // solo si lo usás en otros bindings
            }
        }
    }
}
