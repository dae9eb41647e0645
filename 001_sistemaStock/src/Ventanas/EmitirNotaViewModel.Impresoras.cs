/*
 * Holds the state of the view model that issues a debit or credit note against an existing
 * invoice, and sets it up. It also handles the choice of printer, print format and copy count, and
 * keeps the list of associated vouchers. The constructor decides the fiscal mode from the AFIP
 * service and the invoice flag, and builds the collections and their change handlers. It then
 * loads the printers, picks a format from the saved paper width and a printer from settings, and
 * seeds the invoice as the principal associated voucher. Setting the format always re-syncs the
 * copy count. Every associated voucher calls back into OnComprobantesChanged, which checks whether
 * the principal amount is still the auto-filled one and revalidates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    internal sealed partial class EmitirNotaViewModel : INotifyPropertyChanged
    {
        private readonly long _ventaId;
        private readonly FacturaAfip _factura;
        private readonly IDatabaseHelper _dbHelper;
        private readonly IAfipService _afipService;
        private readonly DateTime? _fechaFactura;
        private readonly string _numeroFiscal;
        private string? _numeroInterno;
        private string? _numeroInternoGenerado;
        private readonly string _monedaFactura;
        private readonly string _monedaFacturaDisplay;
        private decimal _totalFactura;
        private int _currentStep;
        private string _observaciones;
        /// <summary>
        /// New notes start as credit notes; PermiteReingresoStock reads this field, so stock
        /// re-entry is only offered while it stays Credito.
        /// </summary>
        private AfipNotaTipo _tipoNota = AfipNotaTipo.Credito;
        private string _modalidadCredito = "SaldoAFavor";
        private string _motivo = string.Empty;
        private string? _notaLetra;
        private decimal _totalSeleccionado;
        private decimal _totalNuevosItems;
        private decimal _netoGravado;
        private decimal _iva;
        private decimal _exento;
        private decimal _impTotConc;
        private decimal _totalBrutoVenta;
        private decimal _descuentoBrutoVenta;
        private decimal _recargoBrutoVenta;
        private decimal _descuentoAplicadoSeleccion;
        private decimal _recargoAplicadoSeleccion;
        private string? _ajusteGlobalMensaje;
        private decimal? _acreditadoPrevio;
        private string? _ajusteVentaOriginalMensaje;
        private readonly bool _afipDisponible;
        private readonly bool _facturaEsFiscal;
        /// <summary>
        /// Set in the constructor to true when AFIP is unavailable or the source invoice is not
        /// fiscal.
        /// </summary>
        private bool _emitirComoNoFiscal;
        private List<AlicIva> _alicuotasAfip = new();
        /// <summary>
        /// Per-line calculation results, keyed by the line view model instance rather than by any
        /// line value.
        /// </summary>
        private Dictionary<NotaLineaViewModel, NotaItemCalculo> _prorrateoSeleccionado = new();
        private bool _isBusy;
        private string? _errorMessage;
        private int _cantidadCopias = 1;
        private bool _imprimirNota = true;
        /// <summary>
        /// Guard flag: while it is true, OnComprobantesChanged leaves _importePrincipalAutogenerado
        /// untouched.
        /// </summary>
        private bool _actualizandoImportePrincipal;
        /// <summary>
        /// Principal voucher amount text as it was auto-filled. It is cleared once the principal is
        /// removed or its Importe text no longer matches, so an edited amount can be told apart.
        /// </summary>
        private string? _importePrincipalAutogenerado;
        /// <summary>
        /// Exchange rate of the invoice, stored as 0 when the invoice carries no positive rate.
        /// </summary>
        private readonly decimal _cotizacionFactura;
        private decimal _conversionImportesFactor = 1m;
        private bool _itemsEnMonedaDestino;
        private NotaPdfSnapshot? _ultimoSnapshotGenerado;
        private Venta? _ventaCabecera;
        private bool _reservasConfirmadas;
        private Task<EmitirNotaResultado>? _emisionEnCursoTask;
        private TicketFormatoOption? _formatoSeleccionado;
        private CopiaImpresionOption? _opcionCopiasA4Seleccionada;
        /// <summary>
        /// Extra data per added item, keyed by the item view model instance.
        /// </summary>
        private readonly Dictionary<NotaNuevoItemViewModel, NotaNuevoItemTracking> _nuevosItemsTracking = new();
        private bool _suspendirManejoCantidadNuevoItem;
        /// <summary>
        /// Always the first entry of MetodosPagoDisponibles, ahead of the real methods.
        /// </summary>
        private const string MetodoPagoSeleccionPlaceholder = "Seleccionar...";
        private bool _actualizandoPagosDebito;
        private string? _impresoraSeleccionada;
        /// <summary>
        /// Always the first entry of Impresoras, added before any discovered printer.
        /// </summary>
        private const string ImpresoraPredeterminadaOpcion = "Predeterminada del sistema";
        private bool _enviarNotaPorEmail;
        private string _emailDestinatario = string.Empty;
        private string _emailClienteOriginal = string.Empty;
        private int? _clienteIdReceptor;
        private string _nombreClienteReceptor = string.Empty;
        private bool _clienteOriginalAsignado;
        private Cliente? _clienteCuentaCorrienteSeleccionado;
        private bool _guardandoClienteCuentaCorriente;
        private bool _clienteTeniaEmail;
        private bool _guardarEmailEnCliente;
        private long? _cajaLiquidacionNotaId;

        public EmitirNotaViewModel(long ventaId, FacturaAfip factura, IDatabaseHelper dbHelper, IAfipService afipService, bool facturaEsFiscal)
        {
            _ventaId = ventaId;
            _factura = factura ?? throw new ArgumentNullException(nameof(factura));
            _dbHelper = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
            _afipService = afipService ?? throw new ArgumentNullException(nameof(afipService));
            // Computed once, with the same rule as AfipDisponible(). Fiscal mode must be enabled
            // for the region, and the service must be either an available manager or any service
            // other than the null one.
            _afipDisponible = BusinessRegion.FiscalEnabled
                && (_afipService is AfipServiceManager manager ? manager.IsAvailable : !(_afipService is NullAfipService));
            _facturaEsFiscal = facturaEsFiscal;
            // Non-fiscal emission is forced if either AFIP is unavailable or the invoice itself is
            // not fiscal.
            _emitirComoNoFiscal = !_afipDisponible || !_facturaEsFiscal;
            // Missing values become 0 and are zero-padded. For example, PtoVta 3 and NroCbte 125
            // give "0003-00000125", and a null PtoVta gives "0000-00000125".
            _numeroFiscal = $"{factura.PtoVta.GetValueOrDefault():D4}-{factura.NroCbte.GetValueOrDefault():D8}";
            _fechaFactura = ParseFecha(factura.FechaEmisionCbte);
            // A blank currency id falls back to "PES", so later display and conversion code always
            // has a code.
            _monedaFactura = string.IsNullOrWhiteSpace(factura.MonedaId) ? "PES" : factura.MonedaId;
            _monedaFacturaDisplay = CurrencyFormatter.GetDisplayCode(_monedaFactura);
            _totalFactura = factura.TotalCbte.GetValueOrDefault();
            // Zero or negative rates are normalised to 0 instead of being kept.
            _cotizacionFactura = factura.MonedaCotizacion > 0m ? factura.MonedaCotizacion : 0m;

            Items = new ObservableCollection<NotaLineaViewModel>();
            NuevosItems = new ObservableCollection<NotaNuevoItemViewModel>();
            ClientesDisponibles = new ObservableCollection<Cliente>();
            NuevosItems.CollectionChanged += OnNuevosItemsCollectionChanged;
            ObservacionesAfip = new ObservableCollection<string>();
            FormatosDisponibles = new ObservableCollection<TicketFormatoOption>(CrearOpcionesFormato());
            OpcionesCopiasA4 = new ObservableCollection<CopiaImpresionOption>(CrearOpcionesCopiasA4());
            // The first option (1 copy) is the default until the format sync adjusts it.
            _opcionCopiasA4Seleccionada = OpcionesCopiasA4.First();
            Impresoras = new ObservableCollection<string>();
            // The handler is attached before the default option is added. Adding it then updates
            // TieneImpresorasDisponibles and the selection.
            Impresoras.CollectionChanged += OnImpresorasCollectionChanged;
            Impresoras.Add(ImpresoraPredeterminadaOpcion);
            // This clears and re-adds the list. The Clear makes the handler set the selection to
            // null, and the re-add sets it back to the first entry.
            CargarImpresoras();
            // The format is matched from the saved paper width, with A4 (the first option) as
            // fallback. Assigning through the property also runs the copy sync.
            FormatoSeleccionado = FormatosDisponibles.FirstOrDefault(f => f.Formato == DeterminarFormatoPreferido())
                                   ?? FormatosDisponibles.First();
            // Replaces the selection the collection handler made with the saved printer, when it
            // is installed.
            ImpresoraSeleccionada = SeleccionarImpresoraPreferida();
            ComprobantesAsociados = new ObservableCollection<NotaAsociadaViewModel>();
            ErroresComprobantes = new ObservableCollection<string>();
            TiposComprobantesDisponibles = AfipNotaHelper.ObtenerComprobantesAsociables();
            // Current-account payments are dropped here, matched case-insensitively.
            var metodosCuenta = PaymentMethodsSettingsHelper.LoadPaymentMethods(false);
            var metodosFiltrados = metodosCuenta
                .Where(m => !string.Equals(m, "Cuenta Corriente", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // If filtering leaves nothing, the default payment method is used so the list never
            // holds only the placeholder.
            if (metodosFiltrados.Length == 0)
            {
                metodosFiltrados = new[] { PaymentMethodsSettingsHelper.GetDefaultPaymentMethod() };
            }
            MetodosPagoDisponibles = Array.AsReadOnly(
                new[] { MetodoPagoSeleccionPlaceholder }
                    .Concat(metodosFiltrados)
                    .ToArray());
            PagosDebito = new ObservableCollection<PagoDetalle>();
            PagosDebito.CollectionChanged += OnPagosDebitoCollectionChanged;
            // Fixed list of VAT rates offered for new items, from highest to zero.
            AlicuotasIvaDisponibles = new ReadOnlyCollection<decimal>(new List<decimal>
            {
                27.0m,
                21.0m,
                10.5m,
                5.0m,
                2.5m,
                0.0m
            });
            // The principal voucher is built from the invoice itself and gets
            // OnComprobantesChanged as its change callback.
            ComprobantesAsociados.Add(NotaAsociadaViewModel.CrearDesdeFactura(factura, _fechaFactura, _monedaFactura, OnComprobantesChanged, _afipDisponible));
            // Records the amount the principal voucher started with, so OnComprobantesChanged can
            // tell when the user has edited it.
            _importePrincipalAutogenerado = ComprobantesAsociados.FirstOrDefault(c => c.EsPrincipal)?.Importe;
            OnComprobantesChanged();
            AgregarComprobanteAsociadoCommand = new RelayCommand<object?>(_ => AgregarComprobanteAsociado());
            QuitarComprobanteAsociadoCommand = new RelayCommand<NotaAsociadaViewModel?>(vm => QuitarComprobanteAsociado(vm));
            // The query command can only run for a non-null voucher and when AFIP was available at
            // construction.
            ConsultarComprobanteCommand = new AsyncRelayCommand<NotaAsociadaViewModel?>(vm => ConsultarComprobanteAsync(vm!), vm => vm != null && _afipDisponible);
            QuitarNuevoItemCommand = new RelayCommand<NotaNuevoItemViewModel?>(QuitarNuevoItem);
            ActualizarNotaLetra();
            EnsurePagosDebitoInicializados();
            ActualizarPagosDebito();
            // The fiscal-mode fields were set directly, not through properties. These
            // notifications make bindings read the values worked out above.
            CurrentStep = 0;
            OnPropertyChanged(nameof(EmitirComoNoFiscal));
            OnPropertyChanged(nameof(EmitirComoFiscal));
            OnPropertyChanged(nameof(PuedeEmitirFiscalmente));
            OnPropertyChanged(nameof(MostrarAvisoAfipNoDisponible));
            OnPropertyChanged(nameof(MostrarAvisoModoEmision));
            OnPropertyChanged(nameof(MensajeModoEmision));
        }

        /// <summary>
        /// Re-evaluates availability on every call, unlike _afipDisponible, which keeps the value
        /// from construction.
        /// </summary>
        private bool AfipDisponible()
        {
            return BusinessRegion.FiscalEnabled
                && (_afipService is AfipServiceManager manager
                    ? manager.IsAvailable
                    : !(_afipService is NullAfipService));
        }

        public ObservableCollection<NotaLineaViewModel> Items { get; }

        public ObservableCollection<NotaNuevoItemViewModel> NuevosItems { get; }

        public ObservableCollection<Cliente> ClientesDisponibles { get; }

        public ObservableCollection<string> ObservacionesAfip { get; }

        public ObservableCollection<TicketFormatoOption> FormatosDisponibles { get; }

        public ObservableCollection<CopiaImpresionOption> OpcionesCopiasA4 { get; }

        /// <summary>
        /// Keeps CantidadCopias valid for the current format and notifies only when the value
        /// changes.
        /// </summary>
        private void SincronizarCopiasSegunFormato()
        {
            // Covers every format other than A4, including no selection yet. The count is clamped
            // to 1..5, so 8 becomes 5 and 0 becomes 1.
            if (_formatoSeleccionado?.Formato != PdfHelper.TicketFormato.A4)
            {
                var limitada = Math.Clamp(_cantidadCopias, 1, 5);
                if (_cantidadCopias != limitada)
                {
                    _cantidadCopias = limitada;
                    OnPropertyChanged(nameof(CantidadCopias));
                }

                return;
            }

            var cantidad = _cantidadCopias;
            // For A4 the count must match one of the fixed options (1 to 3). For example, 4 falls
            // back to the first option's count of 1.
            if (!OpcionesCopiasA4.Any(o => o.Cantidad == cantidad))
            {
                cantidad = OpcionesCopiasA4.First().Cantidad;
            }

            if (_cantidadCopias != cantidad)
            {
                _cantidadCopias = cantidad;
                OnPropertyChanged(nameof(CantidadCopias));
            }

            // Runs even when the count did not change, so the selected A4 option always matches
            // the count.
            SincronizarOpcionCopiasA4(_cantidadCopias);
        }

        /// <summary>
        /// Picks the A4 option whose count matches, or the first one. The reference check avoids a
        /// redundant notification when the same instance is already selected.
        /// </summary>
        private void SincronizarOpcionCopiasA4(int cantidad)
        {
            var seleccion = OpcionesCopiasA4.FirstOrDefault(o => o.Cantidad == cantidad)
                             ?? OpcionesCopiasA4.First();

            if (!ReferenceEquals(_opcionCopiasA4Seleccionada, seleccion))
            {
                _opcionCopiasA4Seleccionada = seleccion;
                OnPropertyChanged(nameof(OpcionCopiasA4Seleccionada));
            }
        }

        private string? SeleccionarImpresoraPreferida()
        {
            // The saved name is trimmed, and a blank setting counts as no preference.
            var preferida = string.IsNullOrWhiteSpace(Settings.Default.PrinterName)
                ? null
                : Settings.Default.PrinterName.Trim();

            if (!string.IsNullOrWhiteSpace(preferida))
            {
                // Case-insensitive match. The collection's own spelling is returned so later
                // ordinal comparisons agree with the list.
                var coincidencia = Impresoras.FirstOrDefault(i => string.Equals(i, preferida, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(coincidencia))
                {
                    return coincidencia;
                }
            }

            // Without a match this is the first entry, which is the system-default option whenever
            // the list was loaded by CargarImpresoras.
            return Impresoras.FirstOrDefault();
        }

        /// <summary>
        /// Keeps the selection pointing at an entry that is in the list after every add, remove or
        /// clear.
        /// </summary>
        private void OnImpresorasCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(TieneImpresorasDisponibles));

            if (Impresoras.Count == 0)
            {
                ImpresoraSeleccionada = null;
                return;
            }

            // A selection that is blank, or no longer in the list (compared case-insensitively),
            // moves to the first entry.
            if (string.IsNullOrWhiteSpace(ImpresoraSeleccionada) ||
                !Impresoras.Any(i => string.Equals(i, ImpresoraSeleccionada, StringComparison.OrdinalIgnoreCase)))
            {
                ImpresoraSeleccionada = Impresoras.FirstOrDefault();
            }
        }

        /// <summary>
        /// Rebuilds the printer list from the installed printers and logs the outcome.
        /// </summary>
        private void CargarImpresoras()
        {
            // The Clear and the Add each trigger OnImpresorasCollectionChanged, which leaves the
            // default option selected.
            Impresoras.Clear();
            Impresoras.Add(ImpresoraPredeterminadaOpcion);

            var resultado = PrinterDiscoveryHelper.GetInstalledPrinters();
            // Seeded with the entries already in the list, so a printer named like the default
            // option, or a duplicate that differs only in case, is skipped.
            var yaAgregadas = new HashSet<string>(Impresoras, StringComparer.OrdinalIgnoreCase);
            // Discovered printers are added even when the lookup reports failure; the Success flag
            // only affects logging.
            foreach (var impresora in resultado.Printers)
            {
                if (string.IsNullOrWhiteSpace(impresora) || !yaAgregadas.Add(impresora))
                {
                    continue;
                }

                Impresoras.Add(impresora);
            }

            // The logged count is the raw count from the lookup, which can include entries skipped
            // above. The logged selection is whatever the collection handler chose.
            if (resultado.Success)
            {
                AppLog.Info(
                    "Notas",
                    nameof(CargarImpresoras),
                    "Impresoras cargadas para emisión de notas.",
                    resultado: "OK",
                    extra: new Dictionary<string, string?>
                    {
                        ["Cantidad"] = resultado.Printers.Count.ToString(CultureInfo.InvariantCulture),
                        ["Impresoras"] = resultado.PrinterListSummary,
                        ["Seleccionada"] = ImpresoraSeleccionada
                    });
            }

            // On failure an unavailable RPC is logged as a warning, and any other exception as an
            // error. A failure with neither is not logged.
            if (!resultado.Success)
            {
                if (resultado.IsRpcUnavailable)
                {
                    AppLog.Advertencia(
                        "Notas",
                        nameof(CargarImpresoras),
                        resultado.UserMessage ?? "No se pudieron consultar las impresoras.",
                        resultado: "WARN",
                        extra: new Dictionary<string, string?>
                        {
                            ["Codigo"] = resultado.ErrorCode,
                            ["Impresoras"] = resultado.PrinterListSummary
                        });
                }
                else if (resultado.Exception is not null)
                {
                    AppLog.Error(
                        "Notas",
                        nameof(CargarImpresoras),
                        resultado.UserMessage ?? "No se pudieron consultar las impresoras.",
                        resultado.Exception,
                        "FALLA",
                        extra: new Dictionary<string, string?>
                        {
                            ["Codigo"] = resultado.ErrorCode,
                            ["Impresoras"] = resultado.PrinterListSummary
                        });
                }
            }
        }

        /// <summary>
        /// A4 must stay first, because the FormatoSeleccionado getter and the constructor fall back
        /// to the first option.
        /// </summary>
        private static IReadOnlyList<TicketFormatoOption> CrearOpcionesFormato()
        {
            return new[]
            {
                new TicketFormatoOption("Formato A4", PdfHelper.TicketFormato.A4),
                new TicketFormatoOption("Ticket 80 mm", PdfHelper.TicketFormato.T80),
                new TicketFormatoOption("Ticket 58 mm", PdfHelper.TicketFormato.T58)
            };
        }

        /// <summary>
        /// The counts 1 to 3 are the only values the A4 copy sync accepts, and the first option is
        /// its fallback.
        /// </summary>
        private static IReadOnlyList<CopiaImpresionOption> CrearOpcionesCopiasA4()
        {
            return new[]
            {
                new CopiaImpresionOption(1, "Solo original"),
                new CopiaImpresionOption(2, "Original y duplicado"),
                new CopiaImpresionOption(3, "Original, duplicado y triplicado")
            };
        }

        /// <summary>
        /// Widths up to 60 give T58 and widths from 61 to 90 give T80, so 80 gives T80. Anything
        /// wider, such as 210, gives A4.
        /// </summary>
        private static PdfHelper.TicketFormato DeterminarFormatoPreferido()
        {
            var ancho = Settings.Default.PaperWidth;
            if (ancho <= 60) return PdfHelper.TicketFormato.T58;
            if (ancho <= 90) return PdfHelper.TicketFormato.T80;
            return PdfHelper.TicketFormato.A4;
        }


        public TicketFormatoOption FormatoSeleccionado
        {
            // Falls back to the first option (A4) until a format has been assigned.
            get => _formatoSeleccionado ?? FormatosDisponibles.First();
            set
            {
                // Null and equal values are ignored, so the copy sync and the notifications run
                // only on a real change.
                if (value == null || Equals(_formatoSeleccionado, value))
                {
                    return;
                }

                _formatoSeleccionado = value;
                // Copies are adjusted before the notifications, so bindings that read
                // CantidadCopias or OpcionCopiasA4Seleccionada see the corrected values.
                SincronizarCopiasSegunFormato();

                OnPropertyChanged();
                OnPropertyChanged(nameof(PermiteCopiasMultiples));
                OnPropertyChanged(nameof(UsaOpcionesCopiasA4));
                OnPropertyChanged(nameof(MuestraEntradaCopiasManual));
                OnPropertyChanged(nameof(OpcionCopiasA4Seleccionada));
                OnPropertyChanged(nameof(CantidadCopias));
                OnPropertyChanged(nameof(PuedeEmitir));
                OnPropertyChanged(nameof(PuedeAccionPrincipal));
            }
        }

        /// <summary>
        /// Manual copy entry and fixed A4 options exclude each other; both properties are derived
        /// from the format being A4.
        /// </summary>
        public bool PermiteCopiasMultiples => !UsaOpcionesCopiasA4;

        public bool UsaOpcionesCopiasA4 => FormatoSeleccionado.Formato == PdfHelper.TicketFormato.A4;

        public bool MuestraEntradaCopiasManual => !UsaOpcionesCopiasA4;

        public bool TieneImpresorasDisponibles => Impresoras.Count > 0;

        public string? ImpresoraSeleccionada
        {
            get => _impresoraSeleccionada;
            set
            {
                // Blank input is stored as null and other input is trimmed. The ordinal comparison
                // means a change in letter case alone still counts as a change.
                var normalizado = string.IsNullOrWhiteSpace(value) ? null : value.Trim();

                if (string.Equals(_impresoraSeleccionada, normalizado, StringComparison.Ordinal))
                {
                    return;
                }

                _impresoraSeleccionada = normalizado;
                OnPropertyChanged();
            }
        }

        public CopiaImpresionOption OpcionCopiasA4Seleccionada
        {
            // Never null in practice, because the constructor assigns the first option before any
            // binding reads it.
            get => _opcionCopiasA4Seleccionada!;
            set
            {
                if (value == null || ReferenceEquals(_opcionCopiasA4Seleccionada, value))
                {
                    return;
                }

                _opcionCopiasA4Seleccionada = value;

                // The count is copied from the option only in A4 mode; in other formats the choice
                // is kept but does not change the copy count.
                if (UsaOpcionesCopiasA4)
                {
                    CantidadCopias = value.Cantidad;
                }

                OnPropertyChanged();
            }
        }

        public ObservableCollection<NotaAsociadaViewModel> ComprobantesAsociados { get; }
        public ObservableCollection<string> ErroresComprobantes { get; }
        public ObservableCollection<PagoDetalle> PagosDebito { get; }
        public ObservableCollection<string> Impresoras { get; }
        public IReadOnlyList<string> MetodosPagoDisponibles { get; }
        public IReadOnlyList<AfipNotaHelper.ComprobanteAfipOpcion> TiposComprobantesDisponibles { get; }
        public IEnumerable<PagoDetalle> PagosDebitoDetalle => PagosDebito;

        public RelayCommand<object?> AgregarComprobanteAsociadoCommand { get; }
        public RelayCommand<NotaAsociadaViewModel?> QuitarComprobanteAsociadoCommand { get; }
        public AsyncRelayCommand<NotaAsociadaViewModel?> ConsultarComprobanteCommand { get; }
        public RelayCommand<NotaNuevoItemViewModel?> QuitarNuevoItemCommand { get; }

        public IReadOnlyList<decimal> AlicuotasIvaDisponibles { get; }

        public bool PermiteReingresoStock => _tipoNota == AfipNotaTipo.Credito;

        /// <summary>
        /// Runs after any change to an associated voucher. Unless the principal amount is being set
        /// by the code, the auto-fill marker is dropped when the principal is gone or its Importe
        /// text differs under current-culture comparison.
        /// </summary>
        private void OnComprobantesChanged()
        {
            if (!_actualizandoImportePrincipal)
            {
                var principal = ComprobantesAsociados.FirstOrDefault(c => c.EsPrincipal);
                if (principal == null)
                {
                    _importePrincipalAutogenerado = null;
                }
                else if (!string.Equals(principal.Importe, _importePrincipalAutogenerado, StringComparison.CurrentCulture))
                {
                    _importePrincipalAutogenerado = null;
                }
            }

            ValidarComprobantes(false);
        }

        private void AgregarComprobanteAsociado()
        {
            // A new voucher defaults to the invoice's own voucher type, or to the first available
            // type when that code is not offered.
            var defecto = TiposComprobantesDisponibles.FirstOrDefault(o => o.Codigo == _factura.TipoCbte.GetValueOrDefault())
                           ?? TiposComprobantesDisponibles.First();
            // The invoice's point of sale is suggested as invariant text, or left empty when the
            // invoice has none.
            var puntoSugerido = _factura.PtoVta.HasValue ? _factura.PtoVta.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            var nuevo = NotaAsociadaViewModel.CrearManual(defecto, puntoSugerido, OnComprobantesChanged, _afipDisponible);
            ComprobantesAsociados.Add(nuevo);
            OnComprobantesChanged();
        }

        private void QuitarComprobanteAsociado(NotaAsociadaViewModel? vm)
        {
            // Null voucher models and ones whose PuedeEliminar is false are left in place.
            if (vm == null || !vm.PuedeEliminar)
            {
                return;
            }

            ComprobantesAsociados.Remove(vm);
            OnComprobantesChanged();
        }

        /// <summary>
        /// Looks up a voucher's data from AFIP and copies the result into the voucher model.
        /// </summary>
        private async Task ConsultarComprobanteAsync(NotaAsociadaViewModel? vm)
        {
            // Returns early when AFIP was unavailable at construction, matching the command's
            // can-execute rule.
            if (vm == null || !_afipDisponible)
            {
                return;
            }

            // Invalid input stops the query; a message is shown only when parsing produced one.
            if (!vm.TryParse(out var parsed, out var mensaje))
            {
                if (!string.IsNullOrWhiteSpace(mensaje))
                {
                    CustomMessageBox.Show(mensaje, "Notas", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                }

                return;
            }

            try
            {
                var detalle = await _afipService.ConsultarComprobanteAsync(parsed!.PuntoVenta, parsed.Tipo, parsed.Numero);
                // A failed query and a voucher that does not exist are handled the same way: the
                // message is stored on the voucher and shown. A fixed text is used when the
                // service gives none.
                if (!detalle.Success || !detalle.Existe)
                {
                    var texto = string.IsNullOrWhiteSpace(detalle.Mensaje)
                        ? "ARCA no devolvió información del comprobante solicitado."
                        : detalle.Mensaje;
                    vm.SetError(texto);
                    CustomMessageBox.Show(texto, "Notas", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    return;
                }

                // On success the voucher is updated, its error is cleared, and the change handler
                // revalidates the whole list.
                vm.ActualizarDesdeConsulta(detalle);
                vm.SetError(null);
                OnComprobantesChanged();
            }
            catch (Exception ex)
            {
                // Exceptions only show a message box; the voucher's error state is left as it was.
                CustomMessageBox.Show("No se pudo consultar el comprobante: " + ex.Message, "Notas", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }
    }
}
