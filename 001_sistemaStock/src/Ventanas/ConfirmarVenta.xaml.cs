/*
 * Backs the sale confirmation window's customer and receiver section, and its fiscal-mode display
 * switches. Emitter data and the fiscal-credential checks are read from Settings.Default each time
 * a property is read. Choosing a customer goes through the ClienteSeleccionado setter, which
 * copies that customer's data into the receiver fields. The flags _omitirSincronizacionCliente and
 * _cargandoClienteDesdeSeleccion pause that copy, or the save-button recalculation, while fields
 * are filled in bulk. CapturarPrefill takes a snapshot of the form so AplicarPrefill can restore
 * it later. AplicarPrefill must set EmitirFactura before it preselects the customer, then
 * overwrite the receiver fields from the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas.Controles;

namespace sistemaStock.Ventanas
{
    public partial class ConfirmarVenta : Window, INotifyPropertyChanged, IConfirmarVentaData
    {
        readonly IDatabaseHelper _dbHelper;
        readonly ConnectionMonitor _connectionMonitor;
        readonly string _monedaId;
        readonly decimal _monedaCotizacion;
        private decimal _totalEnMoneda;
        private readonly decimal _saldoFavor;
        private bool _usaFormatoA4;

        private bool _inicializandoCopiasA4;
        string _impresoraSeleccionada;
        private TicketFormatoOption _formatoSeleccionado;
        private readonly IConstanciaInscripcionService _constanciaService;
        private CancellationTokenSource? _constanciaCts;
        private bool _buscandoConstancia;
        private readonly string _vendedorNombre;
        private readonly bool _mostrarVendedorEnComprobante;
        private readonly Func<int, (decimal subtotal, decimal iva)> _totalsProvider;
        private bool _cargandoListasPrecios;
        private ListaPrecio? _listaPrecioSeleccionada;

        private const int CUIT_AUTOCOMPLETE_DIGITS = 11;
        private const int DNI_AUTOCOMPLETE_DIGITS = 8;
        private const string ImpresoraPredeterminadaOpcion = "Predeterminada del sistema";

        private ToolTip _cuitTooltip;
        private bool _cuitTooltipShown;
        private DispatcherTimer _cuitTooltipTimer;
        private TextBox _documentoTooltipTarget;
        private bool _scrollViewerUpdatePending;
        private int _ultimoTipoCbtePrefetch;
        private const double WindowVerticalSafetyMargin = 12;
        private long _loadedMs;
        private Cliente? _clienteSeleccionado;
        /// <summary>
        /// While true, the ClienteSeleccionado setter only stores and announces the new customer,
        /// without copying its data into the receiver fields.
        /// </summary>
        private bool _omitirSincronizacionCliente;
        /// <summary>
        /// While true, a null pushed into ClienteSeleccionado is ignored, so replacing the customer
        /// list does not wipe the current selection.
        /// </summary>
        private bool _reemplazandoClientesDisponibles;
        /// <summary>
        /// While true, ActualizarVisibilidadGuardarCliente returns at once, so partly loaded
        /// receiver fields do not toggle the save-customer option.
        /// </summary>
        private bool _cargandoClienteDesdeSeleccion;
        private bool _aceptandoDialogo;
        /// <summary>
        /// Set only around the condition and document-type assignments in the ClienteSeleccionado
        /// setter, and reset in a finally block.
        /// </summary>
        private bool _forzarDniConsumidorFinal;
        /// <summary>
        /// Null or non-positive means no lock; ClienteBloqueadoPorSaldoFavor compares it with zero,
        /// and null compares as false.
        /// </summary>
        private int? _clienteBloqueadoPorSaldoFavorId;
        /// <summary>
        /// When true, the ClienteSeleccionado setter rejects any change once a customer is set, and
        /// DatosClienteHabilitados is false.
        /// </summary>
        private readonly bool _bloquearDatosCliente;
        /// <summary>
        /// Remembers the printer restored by AplicarPrefill, which may not have been in the
        /// detected printer list.
        /// </summary>
        private string? _impresoraRestaurada;
        private decimal _total;
        private bool _esPresupuesto;
        private TextBlock _fieldFeedback;
        private RowDefinition _feedbackRow;
        private bool _emitirFactura;
        private bool _identificarClienteNoFiscal;
        public const string MetodoPagoPoint = "Mercado Pago Point";
        public const string MetodoPagoQr = "QR Mercado Pago";
        private bool _enviarFacturaPorEmail;
        private bool _clienteTeniaEmail;
        private bool _guardarEmailEnCliente;
        private bool _guardarCliente;
        private string _numeroInterno;

        /// <summary>
        /// The setter also raises PuedeUsarBusquedaAfip and PuedeConfirmar, because both read this
        /// flag, and it raises nothing when the value does not change.
        /// </summary>
        public bool BuscandoConstancia
        {
            get => _buscandoConstancia;
            private set
            {
                if (_buscandoConstancia == value)
                    return;
                _buscandoConstancia = value;
                OnProp(nameof(BuscandoConstancia));
                OnProp(nameof(PuedeUsarBusquedaAfip));
                OnProp(nameof(PuedeConfirmar));
            }
        }

        /// <summary>
        /// True only when the certificate path is set, the file exists on disk at the moment of the
        /// call, and a password is stored; callers re-run this disk check on every read.
        /// </summary>
        private static bool TieneCredencialesAfipConfiguradas()
        {
            return !string.IsNullOrWhiteSpace(Settings.Default.RutaCertificadoPfx)
                   && File.Exists(Settings.Default.RutaCertificadoPfx)
                   && !string.IsNullOrWhiteSpace(Settings.Default.PasswordCertificado);
        }

        /// <summary>
        /// The lookup is shown only when the region is fiscal, credentials are usable, and the
        /// injected service is not the NullConstanciaInscripcionService placeholder type.
        /// </summary>
        public bool PuedeMostrarBusquedaAfip =>
            BusinessRegion.FiscalEnabled
            && TieneCredencialesAfipConfiguradas()
            && !(_constanciaService is NullConstanciaInscripcionService);

        /// <summary>
        /// Beyond being visible, the lookup needs a typed document number and no lookup already
        /// running.
        /// </summary>
        public bool PuedeUsarBusquedaAfip =>
            PuedeMostrarBusquedaAfip && !string.IsNullOrWhiteSpace(NroDocReceptor) && !BuscandoConstancia;

        /// <summary>
        /// With a fiscal region and no credentials, this and DebeMostrarIconoCertificadoArca are
        /// opposites chosen by the saved expander setting; when credentials exist, both are false.
        /// </summary>
        public bool DebeMostrarAvisoCertificadoArca =>
            BusinessRegion.FiscalEnabled && !TieneCredencialesAfipConfiguradas() && Settings.Default.ConfirmarVentaFiscalAutoExpanderExpanded;

        public bool DebeMostrarIconoCertificadoArca =>
            BusinessRegion.FiscalEnabled && !TieneCredencialesAfipConfiguradas() && !Settings.Default.ConfirmarVentaFiscalAutoExpanderExpanded;

        /// <summary>
        /// The choice is persisted right away, then both dependent properties are raised so the
        /// notice and the icon swap in the same step.
        /// </summary>
        private void CambiarVisibilidadOfertaArca(bool visible)
        {
            Settings.Default.ConfirmarVentaFiscalAutoExpanderExpanded = visible;
            UserSettingsSaveHelper.TrySaveFromCaller(true);
            OnProp(nameof(DebeMostrarAvisoCertificadoArca));
            OnProp(nameof(DebeMostrarIconoCertificadoArca));
        }

        private void OcultarOfertaArca_Click(object sender, RoutedEventArgs e)
        {
            CambiarVisibilidadOfertaArca(false);
        }

        private void MostrarOfertaArca_Click(object sender, RoutedEventArgs e)
        {
            CambiarVisibilidadOfertaArca(true);
        }

        /// <summary>
        /// In a fiscal region the method returns early and the controls keep their markup defaults.
        /// Otherwise it switches emission off and collapses every fiscal-only control and label.
        /// </summary>
        private void ConfigurarModoRegional()
        {
            if (BusinessRegion.FiscalEnabled)
                return;

            ForzarEmisionFiscalDeshabilitada();
            ChkEmitirFactura.Visibility = Visibility.Collapsed;
            LblNoFiscal.Visibility = Visibility.Collapsed;
            LblFiscal.Visibility = Visibility.Collapsed;
            BorderAvisoFacturacionFiscal.Visibility = Visibility.Collapsed;
            BtnInfoCertificadoArca.Visibility = Visibility.Collapsed;
            LblCondIvaReceptor.Visibility = Visibility.Collapsed;
            CmbIvaReceptor.Visibility = Visibility.Collapsed;
            LblTipoComp.Visibility = Visibility.Collapsed;
            GridTipoComp.Visibility = Visibility.Collapsed;
            ChkIdentificarClienteNoFiscal.Content = "Identificar cliente";
            LblRazonSocialFiscal.Text = "Nombre o razón social:";
        }

        /// <summary>
        /// Both the backing field and the checkbox are reset. The check uses != false so an
        /// indeterminate (null) box is also cleared. SetCurrentValue changes the value without
        /// replacing any binding on IsChecked.
        /// </summary>
        private void ForzarEmisionFiscalDeshabilitada()
        {
            if (BusinessRegion.FiscalEnabled)
                return;

            if (_emitirFactura)
            {
                _emitirFactura = false;
                OnProp(nameof(EmitirFactura));
            }

            if (ChkEmitirFactura.IsChecked != false)
            {
                ChkEmitirFactura.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, false);
            }
        }

        public string VendedorNombre => _vendedorNombre;

        public bool MostrarVendedorEnComprobante => _mostrarVendedorEnComprobante;

        public string EmisorRazonSocial => (Settings.Default.RazonSocialEmisor ?? string.Empty).Trim();

        public string EmisorDomicilio => (Settings.Default.DomicilioComercial ?? string.Empty).Trim();

        private string CondicionIvaEmisorNormalizada => IvaHelper.NormalizarCondicionIvaEmisor(Settings.Default.CondicionIvaEmisor);

        public string EmisorCondicionIva => CondicionIvaEmisorNormalizada;

        public string EmisorBusinessName => (Settings.Default.BusinessName ?? string.Empty).Trim();

        public string EmisorBusinessAddress => (Settings.Default.BusinessAddress ?? string.Empty).Trim();

        /// <summary>
        /// A stored value of zero or less is treated as not configured and shown as an empty
        /// string.
        /// </summary>
        public string EmisorIngresosBrutos
        {
            get
            {
                long ingresosBrutos = Settings.Default.IngresosBrutos;
                return ingresosBrutos <= 0 ? string.Empty : ingresosBrutos.ToString();
            }
        }

        public string EmisorProvincia => (Settings.Default.ProvinciaFacturacion ?? string.Empty).Trim();

        /// <summary>
        /// Same rule as the gross income number: zero or negative gives an empty string, so an
        /// unset CUIT prints nothing.
        /// </summary>
        public string EmisorCuit
        {
            get
            {
                long cuit = Settings.Default.CuitEmisor;
                return cuit <= 0 ? string.Empty : cuit.ToString();
            }
        }

        /// <summary>
        /// DateTime.MinValue stands for "never set" and becomes null.
        /// </summary>
        public DateTime? EmisorFechaInicioActividades
        {
            get
            {
                DateTime fecha = Settings.Default.FechaInicioActividades;
                return fecha > DateTime.MinValue ? fecha : (DateTime?)null;
            }
        }

        public int PuntoVentaAfip => Settings.Default.PuntoVentaAfip;

        public decimal SaldoFavor => _saldoFavor;

        /// <summary>
        /// A null customer makes the lifted comparison null &gt; 0, which is false.
        /// </summary>
        private bool ClienteRegistradoSeleccionado => _clienteSeleccionado?.Id > 0;

        public int? ClienteAceptadoId { get; private set; }

        public bool ClienteBloqueadoPorSaldoFavor => _clienteBloqueadoPorSaldoFavorId > 0;

        public bool DatosClienteHabilitados => !_bloquearDatosCliente;

        /// <summary>
        /// The combo stays usable only when the customer is neither locked for the balance in favor
        /// nor frozen by _bloquearDatosCliente.
        /// </summary>
        public bool ClienteComboHabilitado => !ClienteBloqueadoPorSaldoFavor && DatosClienteHabilitados;

        public bool MostrarGuardarCliente
        {
            get => _mostrarGuardarCliente;
            private set
            {
                if (_mostrarGuardarCliente == value)
                    return;
                _mostrarGuardarCliente = value;
                OnProp(nameof(MostrarGuardarCliente));
            }
        }

        private static string NormalizarTextoComparacion(string? valor)
        {
            return (valor ?? string.Empty).Trim();
        }

        /// <summary>
        /// Trims both sides, maps null to empty, and ignores case, so null, "" and "  " all compare
        /// equal.
        /// </summary>
        private static bool TextoIgual(string? actual, string? esperado)
        {
            return string.Equals(NormalizarTextoComparacion(actual), NormalizarTextoComparacion(esperado), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both sides go through SoloDigitos before an ordinal comparison, so only what that helper
        /// keeps is compared.
        /// </summary>
        private static bool DocumentoIgual(string? actual, string? esperado)
        {
            return string.Equals(SoloDigitos(actual), SoloDigitos(esperado), StringComparison.Ordinal);
        }

        /// <summary>
        /// The form's first and last names are joined with one space and trimmed before comparing.
        /// Example: "Ana" plus an empty last name gives "Ana " and trims to "Ana", which matches a
        /// stored "Ana".
        /// </summary>
        private static bool NombreCompletoIgual(string? nombreActual, string? apellidoActual, string? nombreEsperado)
        {
            return string.Equals(
                NormalizarTextoComparacion(nombreActual + " " + apellidoActual),
                NormalizarTextoComparacion(nombreEsperado),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies only to a registered customer (Id &gt; 0) and returns on the first differing
        /// field. The IVA condition and document type are normalized or inferred the same way the
        /// setter fills them. A customer loaded and left untouched therefore reports no changes.
        /// </summary>
        private bool TieneCambiosEnClienteSeleccionado()
        {
            var cliente = _clienteSeleccionado;
            if (cliente == null || cliente.Id <= 0)
                return false;

            if (!DocumentoIgual(NroDocReceptor, cliente.NroDoc))
                return true;
            if (!TextoIgual(RazonSocialReceptor, cliente.RazonSocial))
                return true;
            if (!TextoIgual(DomicilioReceptor, cliente.Domicilio))
                return true;
            if (!TextoIgual(ObservacionesReceptor, cliente.Observaciones))
                return true;
            if (!NombreCompletoIgual(NombreReceptor, ApellidoReceptor, cliente.Nombre))
                return true;
            if (!string.Equals(NormalizarCondicionIvaCliente(cliente.CondicionIVA), CondicionIvaReceptorSeleccionada, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.Equals(InferirTipoDocumentoCliente(cliente), TipoDocReceptorSeleccionado, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Offers saving when the data is editable, not locked, and either no registered customer
        /// is chosen or the form differs from it. Hiding the option also clears GuardarCliente.
        /// When the option first appears for an edited registered customer, saving is pre-checked;
        /// for a new customer the checkbox keeps its current value.
        /// </summary>
        private void ActualizarVisibilidadGuardarCliente()
        {
            if (_cargandoClienteDesdeSeleccion)
                return;

            bool mostrar = DatosClienteHabilitados
                           && !ClienteBloqueadoPorSaldoFavor
                           && (!ClienteRegistradoSeleccionado || TieneCambiosEnClienteSeleccionado());
            if (MostrarGuardarCliente == mostrar)
                return;

            bool mostrabaAntes = MostrarGuardarCliente;
            MostrarGuardarCliente = mostrar;
            if (!mostrar)
            {
                GuardarCliente = false;
                return;
            }

            if (!mostrabaAntes && ClienteRegistradoSeleccionado)
            {
                GuardarCliente = true;
            }
        }

        /// <summary>
        /// Ids of zero or less are ignored. Otherwise the two derived properties are raised, and
        /// the customer is selected if it is in ClientesDisponibles.
        /// </summary>
        public void FijarClienteBloqueadoPorSaldoFavor(int clienteId)
        {
            if (clienteId <= 0)
                return;

            _clienteBloqueadoPorSaldoFavorId = clienteId;
            OnProp(nameof(ClienteBloqueadoPorSaldoFavor));
            OnProp(nameof(ClienteComboHabilitado));
            AplicarSeleccionClienteBloqueado();
        }

        /// <summary>
        /// A registered customer goes through the setter for the full sync. An unregistered one is
        /// stored directly, and both flags suppress the setter's sync and the save-option
        /// recalculation while fields are filled. The last word of the name becomes the last name:
        /// "Ana María López" gives "Ana María" and "López", and "Ana" gives "Ana" and "".
        /// </summary>
        public void PreseleccionarCliente(Cliente cliente)
        {
            if (cliente == null)
                return;

            if (cliente.Id > 0)
            {
                ClienteSeleccionado = cliente;
                return;
            }

            _omitirSincronizacionCliente = true;
            _cargandoClienteDesdeSeleccion = true;
            try
            {
                _clienteSeleccionado = cliente;
                OnProp(nameof(ClienteSeleccionado));
                NroDocReceptor = cliente.NroDoc ?? string.Empty;
                RazonSocialReceptor = cliente.RazonSocial ?? string.Empty;
                DomicilioReceptor = cliente.Domicilio ?? string.Empty;
                ObservacionesReceptor = cliente.Observaciones ?? string.Empty;
                string nombreCompleto = cliente.Nombre ?? string.Empty;
                string[] partes = nombreCompleto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                NombreReceptor = partes.Length > 1 ? string.Join(" ", partes.Take(partes.Length - 1)) : nombreCompleto;
                ApellidoReceptor = partes.Length > 1 ? partes[partes.Length - 1] : string.Empty;
                CondicionIvaReceptorSeleccionada = NormalizarCondicionIvaCliente(cliente.CondicionIVA);
                TipoDocReceptorSeleccionado = InferirTipoDocumentoCliente(cliente);
                GuardarCliente = false;
                // Without fiscal emission, showing a preselected customer's data needs the
                // non-fiscal identification turned on.
                if (!EmitirFactura)
                {
                    IdentificarClienteNoFiscal = true;
                }
            }
            finally
            {
                _cargandoClienteDesdeSeleccion = false;
                _omitirSincronizacionCliente = false;
            }

            // The recalculations run only after the finally block has cleared both flags, so they
            // see the fully loaded form.
            OnAnyRelevantChange();
            ActualizarVisibilidadGuardarCliente();
            UpdateDetallePanel();
        }

        /// <summary>
        /// Only the paper width of the format is kept, and the A4 preset is stored as an int.
        /// Payments are rebuilt as method and amount text, then passed through
        /// ConfirmarVentaPrefillRules.SinMercadoPago.
        /// </summary>
        public ConfirmarVentaPrefill CapturarPrefill()
        {
            return new ConfirmarVentaPrefill(
                ClienteSeleccionado,
                EmitirFactura,
                IdentificarClienteNoFiscal,
                TipoCbte,
                TipoDocReceptorSeleccionado,
                NroDocReceptor,
                RazonSocialReceptor,
                DomicilioReceptor,
                ObservacionesReceptor,
                NombreReceptor,
                ApellidoReceptor,
                CondicionIvaReceptorSeleccionada,
                ImpresoraSeleccionada,
                _formatoSeleccionado?.PaperWidthMm,
                CantCopiasText,
                (int)SelectedA4CopyPreset,
                ImprimirTicketCambio,
                EnviarFacturaPorEmail,
                EmailDestinatario,
                GuardarEmailEnCliente,
                GuardarCliente,
                ConfirmarVentaPrefillRules.SinMercadoPago(
                    Pagos.Select(p => new ConfirmarVentaPagoPrefill(p.Metodo, p.MontoText))));
        }

        /// <summary>
        /// EmitirFactura is set first because PreseleccionarCliente reads it. The receiver fields
        /// are set after the preselection, so the snapshot values override what the customer sync
        /// filled in.
        /// </summary>
        public void AplicarPrefill(ConfirmarVentaPrefill prefill)
        {
            EmitirFactura = prefill.EmitirFactura;

            var cliente = prefill.Cliente;
            // A customer with no id, business name, name or document is skipped, so an empty
            // placeholder does not clear the form.
            if (cliente != null
                && (cliente.Id > 0
                    || !string.IsNullOrWhiteSpace(cliente.RazonSocial)
                    || !string.IsNullOrWhiteSpace(cliente.Nombre)
                    || !string.IsNullOrWhiteSpace(cliente.NroDoc)))
            {
                PreseleccionarCliente(cliente);
            }

            IdentificarClienteNoFiscal = prefill.IdentificarClienteNoFiscal;
            TipoCbte = prefill.TipoCbte;
            TipoDocReceptorSeleccionado = prefill.TipoDocReceptor;
            NroDocReceptor = prefill.NroDocReceptor;
            RazonSocialReceptor = prefill.RazonSocialReceptor;
            DomicilioReceptor = prefill.DomicilioReceptor;
            ObservacionesReceptor = prefill.ObservacionesReceptor;
            NombreReceptor = prefill.NombreReceptor;
            ApellidoReceptor = prefill.ApellidoReceptor;
            CondicionIvaReceptorSeleccionada = prefill.CondicionIvaReceptor;

            if (!string.IsNullOrWhiteSpace(prefill.Impresora))
            {
                _impresoraRestaurada = prefill.Impresora;
                // A saved printer that is not detected now is added to the list (case-insensitive
                // check) so the selection can still be set.
                if (!Impresoras.Contains(prefill.Impresora, StringComparer.OrdinalIgnoreCase))
                {
                    Impresoras.Add(prefill.Impresora);
                }
                ImpresoraSeleccionada = prefill.Impresora;
            }

            // The format is matched by paper width; with no match the current format stays.
            if (prefill.FormatoAnchoMm is int ancho)
            {
                var formato = FormatosDisponibles.FirstOrDefault(f => f.PaperWidthMm == ancho);
                if (formato != null)
                {
                    FormatoSeleccionado = formato;
                }
            }

            CantCopiasText = prefill.CantCopiasText;
            // An int that is not a defined A4CopyPreset member is ignored instead of being cast.
            if (Enum.IsDefined(typeof(A4CopyPreset), prefill.CopiasA4Preset))
            {
                SelectedA4CopyPreset = (A4CopyPreset)prefill.CopiasA4Preset;
            }

            ImprimirTicketCambio = prefill.ImprimirTicketCambio;
            EnviarFacturaPorEmail = prefill.EnviarFacturaPorEmail;
            EmailDestinatario = prefill.EmailDestinatario;
            GuardarEmailEnCliente = prefill.GuardarEmailEnCliente;
            GuardarCliente = prefill.GuardarCliente;

            // An empty payment list in the snapshot leaves the current payments untouched;
            // otherwise they are replaced in full.
            if (prefill.Pagos.Count > 0)
            {
                Pagos.Clear();
                foreach (var pago in prefill.Pagos)
                {
                    Pagos.Add(new PagoDetalle { Metodo = pago.Metodo, MontoText = pago.MontoText });
                }
            }
        }

        /// <summary>
        /// Does nothing when the lock id is null or not positive, or when that customer is not in
        /// ClientesDisponibles.
        /// </summary>
        private void AplicarSeleccionClienteBloqueado()
        {
            if (_clienteBloqueadoPorSaldoFavorId is not int id || id <= 0)
                return;

            var cliente = ClientesDisponibles.FirstOrDefault(c => c.Id == id);
            if (cliente != null)
            {
                ClienteSeleccionado = cliente;
            }
        }

        /// <summary>Moneda del comprobante según la moneda de la venta.</summary>
        public string MonedaReferencia => SaleAmountsHelper.IsUsd(_monedaId) ? "USD" : "PES";

        /// <summary>Nombre del cliente elegido en la lista; vacío sin cliente.</summary>
        public string SelectedClienteNombre =>
            (!string.IsNullOrWhiteSpace(ClienteSeleccionado?.RazonSocial) ? ClienteSeleccionado!.RazonSocial : ClienteSeleccionado?.Nombre ?? string.Empty).Trim();

        /// <summary>CUIT del receptor: el cargado como documento, o el del cliente elegido.</summary>
        public string ClienteCuit =>
            string.Equals(TipoDocReceptorSeleccionado, "CUIT", StringComparison.OrdinalIgnoreCase)
                ? NroDocReceptor
                : string.Equals(ClienteSeleccionado?.TipoDoc, "CUIT", StringComparison.OrdinalIgnoreCase)
                    ? (ClienteSeleccionado!.NroDoc ?? string.Empty).Trim()
                    : string.Empty;

        /// <summary>
        /// The guards run in order: a frozen form rejects any other customer, and a null pushed
        /// during a list replacement is dropped. Any other null is replaced by ObtenerClienteNuevo.
        /// Re-selecting the same object only clears the fields when null was requested.
        /// </summary>
        public Cliente? ClienteSeleccionado
        {
            get => _clienteSeleccionado;
            set
            {
                if (_bloquearDatosCliente && _clienteSeleccionado != null && !ReferenceEquals(_clienteSeleccionado, value))
                    return;

                if (_reemplazandoClientesDisponibles && value == null)
                    return;

                var nuevo = value ?? ObtenerClienteNuevo();
                if (ReferenceEquals(_clienteSeleccionado, nuevo))
                {
                    if (value == null)
                    {
                        LimpiarDatosCliente();
                    }
                    return;
                }

                _clienteSeleccionado = nuevo;
                OnProp(nameof(ClienteSeleccionado));

                if (_omitirSincronizacionCliente)
                    return;

                // A null result or a customer with Id -1 clears the receiver fields instead of
                // copying data.
                if (nuevo == null || nuevo.Id == -1)
                {
                    LimpiarDatosCliente();
                }
                else
                {
                    if (!EmitirFactura && !IdentificarClienteNoFiscal)
                    {
                        IdentificarClienteNoFiscal = true;
                    }

                    GuardarCliente = false;
                    // The original email is recorded so the save-email option can compare later
                    // edits with it. A customer with an email turns sending by email on; one
                    // without turns it off.
                    _clienteTeniaEmail = !string.IsNullOrWhiteSpace(nuevo.Email);
                    _emailClienteOriginal = NormalizarEmail(nuevo.Email);
                    if (!string.IsNullOrWhiteSpace(nuevo.Email))
                    {
                        EmailDestinatario = nuevo.Email.Trim();
                        EnviarFacturaPorEmail = true;
                    }
                    else
                    {
                        EmailDestinatario = string.Empty;
                        EnviarFacturaPorEmail = false;
                    }
                    GuardarEmailEnCliente = false;
                    OnProp(nameof(MostrarCheckboxGuardarEmail));
                    OnProp(nameof(GuardarEmailTexto));
                    OnProp(nameof(EmailAyudaTexto));
                    OnProp(nameof(MostrarAyudaEmail));

                    string condicionIva = NormalizarCondicionIvaCliente(nuevo.CondicionIVA);
                    string tipoDoc = InferirTipoDocumentoCliente(nuevo);
                    // The flag is true only for a Consumidor Final customer whose document is a
                    // DNI. The finally block resets it even if a setter throws.
                    _forzarDniConsumidorFinal = condicionIva == "Consumidor Final" && tipoDoc == "DNI";
                    try
                    {
                        CondicionIvaReceptorSeleccionada = condicionIva;
                        TipoDocReceptorSeleccionado = tipoDoc;
                    }
                    finally
                    {
                        _forzarDniConsumidorFinal = false;
                    }

                    // The document, notes, name and business name are filled under this flag, so
                    // the save option is not recalculated halfway through.
                    _cargandoClienteDesdeSeleccion = true;
                    try
                    {
                        NroDocReceptor = nuevo.NroDoc ?? string.Empty;
                        ObservacionesReceptor = nuevo.Observaciones ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(nuevo.Nombre))
                        {
                            // Split uses StringSplitOptions.None, unlike PreseleccionarCliente, so
                            // "Ana  López" with two spaces gives the first name "Ana " and the
                            // last name "López".
                            string[] partes = nuevo.Nombre.Split(' ', StringSplitOptions.None);
                            if (partes.Length > 1)
                            {
                                NombreReceptor = string.Join(" ", partes.Take(partes.Length - 1));
                                ApellidoReceptor = partes.Last();
                            }
                            else
                            {
                                NombreReceptor = nuevo.Nombre;
                                ApellidoReceptor = string.Empty;
                            }
                        }
                        else
                        {
                            NombreReceptor = string.Empty;
                            ApellidoReceptor = string.Empty;
                        }
                        RazonSocialReceptor = nuevo.RazonSocial;
                    }
                    finally
                    {
                        _cargandoClienteDesdeSeleccion = false;
                    }

                    // The address is assigned after the loading flag is cleared, so its setter
                    // runs with the normal recalculation.
                    DomicilioReceptor = nuevo.Domicilio ?? string.Empty;
                }

                // These run after every real change, including the clearing branch.
                OnAnyRelevantChange();
                ActualizarVisibilidadGuardarCliente();
                UpdateDetallePanel();
            }
        }

        /// <summary>
        /// Matches keywords in a fixed order, ignoring case. "IVA RESPONSABLE INSCRIPTO" gives "IVA
        /// Responsable Inscripto", while "Responsable Monotributo" lacks "INSCRIP" and gives
        /// "Monotributo". Empty or unmatched input becomes "Consumidor Final".
        /// </summary>
        private static string NormalizarCondicionIvaCliente(string? condicion)
        {
            string valor = (condicion ?? string.Empty).Trim();
            if (valor.Contains("RESPONSABLE", StringComparison.OrdinalIgnoreCase)
                && valor.Contains("INSCRIP", StringComparison.OrdinalIgnoreCase))
                return "IVA Responsable Inscripto";
            if (valor.Contains("MONOTRIB", StringComparison.OrdinalIgnoreCase))
                return "Monotributo";
            if (valor.Contains("EXENT", StringComparison.OrdinalIgnoreCase))
                return "Exento";
            return "Consumidor Final";
        }

        /// <summary>
        /// Uruguay delegates to DocumentosUruguay. Otherwise the trimmed text must match exactly
        /// and with the same case, so "dni" gives an empty string. "Consumidor Final" is folded
        /// into "Cons. Final".
        /// </summary>
        private static string NormalizarTipoDocumentoCliente(string? tipoDoc)
        {
            if (BusinessRegion.IsUruguay)
                return DocumentosUruguay.NormalizarTipo(tipoDoc);

            return (tipoDoc ?? string.Empty).Trim() switch
            {
                "DNI" => "DNI",
                "CUIT" => "CUIT",
                "CUIL" => "CUIL",
                "Cons. Final" => "Cons. Final",
                "Consumidor Final" => "Cons. Final",
                _ => string.Empty
            };
        }

        /// <summary>
        /// An unrecognized type keeps the receiver's current type instead of blanking it.
        /// </summary>
        private string NormalizarTipoDocumentoReceptor(string? tipoDoc)
        {
            string normalizado = NormalizarTipoDocumentoCliente(tipoDoc);
            if (!string.IsNullOrWhiteSpace(normalizado))
                return normalizado;
            return _tipoDocReceptor;
        }

        /// <summary>
        /// In Uruguay the stored type wins, and the number is used only when the type is empty.
        /// Otherwise a "Cons. Final" customer with a number other than "0" is re-typed: 11 digits
        /// give CUIT, any other length gives DNI, so "00" becomes DNI. Without a stored type, 11
        /// digits give CUIT and 1 to 8 digits give DNI. An empty number, 9, 10 or 12 or more digits
        /// give "Cons. Final".
        /// </summary>
        private static string InferirTipoDocumentoCliente(Cliente cliente)
        {
            if (BusinessRegion.IsUruguay)
            {
                string tipoUruguay = DocumentosUruguay.NormalizarTipo(cliente.TipoDoc);
                if (!string.IsNullOrEmpty(tipoUruguay))
                    return tipoUruguay;
                return DocumentosUruguay.InferirTipo(cliente.NroDoc);
            }

            string tipo = NormalizarTipoDocumentoCliente(cliente.TipoDoc);
            string digitos = SoloDigitos(cliente.NroDoc);

            if (tipo == "Cons. Final" && !string.IsNullOrWhiteSpace(digitos) && digitos != "0")
            {
                return digitos.Length == CUIT_AUTOCOMPLETE_DIGITS ? "CUIT" : "DNI";
            }

            if (!string.IsNullOrWhiteSpace(tipo))
                return tipo;

            if (digitos.Length == CUIT_AUTOCOMPLETE_DIGITS)
                return "CUIT";

            if (digitos.Length > 0 && digitos.Length <= 8)
                return "DNI";

            return "Cons. Final";
        }

        /// <summary>
        /// Resets the receiver to an anonymous final consumer, with CI as the document type in
        /// Uruguay. It also clears all email state and raises the email-derived properties, then
        /// recalculates the save option once at the end.
        /// </summary>
        private void LimpiarDatosCliente()
        {
            NroDocReceptor = string.Empty;
            RazonSocialReceptor = string.Empty;
            DomicilioReceptor = string.Empty;
            NombreReceptor = string.Empty;
            ApellidoReceptor = string.Empty;
            CondicionIvaReceptorSeleccionada = "Consumidor Final";
            TipoDocReceptorSeleccionado = BusinessRegion.IsUruguay ? "CI" : "Cons. Final";
            ObservacionesReceptor = string.Empty;
            GuardarCliente = false;
            _clienteTeniaEmail = false;
            _emailClienteOriginal = string.Empty;
            EmailDestinatario = string.Empty;
            EnviarFacturaPorEmail = false;
            GuardarEmailEnCliente = false;
            OnProp(nameof(MostrarCheckboxGuardarEmail));
            OnProp(nameof(GuardarEmailTexto));
            OnProp(nameof(EmailAyudaTexto));
            OnProp(nameof(MostrarAyudaEmail));
            ActualizarVisibilidadGuardarCliente();
        }

        /// <summary>
        /// Changes the selection without copying the customer's data into the fields, so the values
        /// already typed stay. The finally block restores normal syncing even if the setter throws.
        /// </summary>
        private void SeleccionarClienteParaAutocompletar(Cliente destino)
        {
            _omitirSincronizacionCliente = true;
            try
            {
                ClienteSeleccionado = destino;
            }
            finally
            {
                _omitirSincronizacionCliente = false;
            }
        }

        /// <summary>
        /// Clears only the text fields; the IVA condition, document type, selection and email
        /// settings are kept.
        /// </summary>
        private void LimpiarCamposReceptorParaNuevaConsulta()
        {
            NroDocReceptor = string.Empty;
            RazonSocialReceptor = string.Empty;
            DomicilioReceptor = string.Empty;
            NombreReceptor = string.Empty;
            ApellidoReceptor = string.Empty;
            ObservacionesReceptor = string.Empty;
        }
    }
}
