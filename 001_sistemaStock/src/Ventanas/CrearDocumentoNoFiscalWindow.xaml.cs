/*
 * Collects the data for a non-fiscal document, a quote (presupuesto) or a delivery note (remito),
 * in a WPF dialog that binds to itself and raises PropertyChanged for every editable field. In
 * selection mode it only records which document type was picked. Otherwise it validates the
 * delivery-note form and returns a RemitoSolicitud through ResultadoRemito. The constructor fixes
 * the tab, printer and format defaults. Loaded then fetches clients and applies any preloaded
 * delivery data once, and SizeChanged keeps the window inside the monitor work area. Choosing a
 * client fills empty delivery fields from that client's record.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Properties;
using sistemaStock.Ventanas.Controles;

namespace sistemaStock.Ventanas;

public partial class CrearDocumentoNoFiscalWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Cantidad mínima permitida de copias por documento no fiscal.
    /// </summary>
    private const int CopiasMinimas = 1;

    /// <summary>
    /// Cantidad máxima permitida de copias por documento no fiscal.
    /// </summary>
    private const int CopiasMaximas = 10;

    /// <summary>
    /// Margen vertical de seguridad que se deja bajo el borde del área de trabajo del monitor
    /// al acotar el alto inicial de la ventana.
    /// </summary>
    private const double WindowVerticalSafetyMargin = 12.0;

    /// <summary>
    /// Resolved from the service provider in the constructor, or a NullDatabaseHelper when
    /// resolution throws, so client loading and saving always have an object to call.
    /// </summary>
    private readonly IDatabaseHelper _dbHelper;
    /// <summary>
    /// Single "Consumidor Final" entry kept at the top of ClientesDisponibles. Its Id of -1 fails
    /// every "Id &gt; 0" check, so choosing it gives an unidentified client. Validation recognises
    /// it by reference, not by value.
    /// </summary>
    private readonly Cliente _clienteManualPlaceholder = new()
    {
        Id = -1,
        RazonSocial = "Consumidor Final",
        Nombre = string.Empty
    };
    /// <summary>
    /// Written only by Comenzar_Click and read only through ModoElegido.
    /// </summary>
    private DocumentoNoFiscal _modoElegido;
    /// <summary>
    /// Stays null until Comenzar_Click sets it to true, so ModoElegido returns null after a cancel
    /// or after a delivery-note save.
    /// </summary>
    private bool? _resultadoSeleccion;
    /// <summary>
    /// True while a deferred work-area update is queued on the dispatcher, so repeated size changes
    /// queue at most one callback.
    /// </summary>
    private bool _pendingWorkAreaUpdate;
    /// <summary>
    /// Re-entrancy guard for ApplyWorkAreaConstraints, in case positioning the window raises
    /// another request while one is still running.
    /// </summary>
    private bool _applyingWorkArea;
    /// <summary>
    /// When set, the window is the second step of a delivery-note flow. It changes the subtitle and
    /// the cancel text, and its values are copied into the form after the clients load.
    /// </summary>
    private readonly RemitoDatosIniciales? _remitoInicial;
    /// <summary>
    /// Makes AplicarRemitoInicial run at most once, even though CargarClientesAsync runs again
    /// after a new client is created.
    /// </summary>
    private bool _remitoInicialAplicado;
    private int _indiceTabSeleccionado;
    /// <summary>
    /// Starts true, so the client block is visible and a client is required until the user turns
    /// identification off.
    /// </summary>
    private bool _identificarClienteRemito = true;
    private Cliente? _clienteRemitoSeleccionado;
    /// <summary>
    /// Holds the Email of the client used in the last successful TryCrearSolicitudRemito. The
    /// ClienteRemitoSeleccionado setter reuses it.
    /// </summary>
    private string? _emailDestinatarioGuardado;
    private string _domicilioEntrega = string.Empty;
    /// <summary>
    /// Defaults to the current date and time. AplicarRemitoInicial replaces it with DateTime.Today,
    /// at midnight, when the preloaded date is null.
    /// </summary>
    private DateTime? _fechaEntrega = DateTime.Now;
    private string _receptorNombre = string.Empty;
    private string _receptorDocumento = string.Empty;
    private string _transportista = string.Empty;
    private string _vehiculo = string.Empty;
    private string _patente = string.Empty;
    private string _bultosText = string.Empty;
    private string _ordenCompra = string.Empty;
    private bool _mostrarPrecios;
    private string _observacionesRemito = string.Empty;
    private string _leyendaRemito = string.Empty;
    private bool _recordarLeyendaRemito;
    private string? _impresoraSeleccionada;
    private CrearPresupuestoWindow.PresupuestoFormatoOption? _formatoSeleccionado;
    /// <summary>
    /// Holds text rather than an int so the box can be empty or invalid while the user types.
    /// CopiasValidas checks it on every read.
    /// </summary>
    private string _copiasText = CopiasMinimas.ToString(CultureInfo.InvariantCulture);
    private bool _enviarPorEmail;
    private string _emailDestinatario = string.Empty;
    private bool _guardarEmailEnCliente;

    public DocumentoNoFiscal? ModoElegido
    {
        // Returns null unless the dialog ended through Comenzar_Click, even though _modoElegido
        // defaults to Presupuesto.
        get => _resultadoSeleccion == true ? _modoElegido : null;
    }

    /// <summary>
    /// Set only by the two save buttons, after validation succeeds, just before the dialog closes
    /// with true.
    /// </summary>
    public RemitoSolicitud? ResultadoRemito { get; private set; }

    /// <summary>
    /// Filled from installed printers. When none are found, the constructor adds a single
    /// "Predeterminada del sistema" entry.
    /// </summary>
    public ObservableCollection<string> Impresoras { get; } = new();
    public ObservableCollection<Cliente> ClientesDisponibles { get; } = new();
    /// <summary>
    /// Fixed in the constructor to three options: 58 mm, 80 mm and A4, with a width of 210.
    /// </summary>
    public IReadOnlyList<CrearPresupuestoWindow.PresupuestoFormatoOption> FormatosDisponibles { get; }
    public bool ModoSeleccion { get; }
    public bool TabBloqueado { get; }
    /// <summary>
    /// Computed from the tab index. IndiceTabSeleccionado raises change notifications for it and
    /// for the subtitle.
    /// </summary>
    public string TituloDocumento => EsTabRemito ? "REMITO" : "PRESUPUESTO";
    public string SubtituloDocumento => EsTabRemito
        ? (_remitoInicial != null
            ? "Paso 2 de 2 · Confirmá los datos de entrega y emisión"
            : "Documento no fiscal de entrega de mercadería")
        : "Documento no fiscal de cotización";
    /// <summary>
    /// "Volver" when the window was opened with preloaded delivery data, so cancel acts as a step
    /// back rather than an abort.
    /// </summary>
    public string CancelarDocumentoTexto => _remitoInicial != null ? "Volver" : "Cancelar";
    public Visibility ModoSeleccionVisibilidad => ModoSeleccion ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FinalizacionVisibilidad => ModoSeleccion ? Visibility.Collapsed : Visibility.Visible;
    public Visibility PresupuestoTabVisibilidad { get; }
    public Visibility RemitoTabVisibilidad { get; }
    /// <summary>
    /// Calls PlanGatingHelper on every read, so the email options depend on the current plan as
    /// well as the mode.
    /// </summary>
    public Visibility EmailOpcionesVisibilidad => !ModoSeleccion && PuedeEnviarEmail ? Visibility.Visible : Visibility.Collapsed;
    public bool ImpresionVisible => true;

    /// <summary>Índice del tab seleccionado (0 = Presupuesto, 1 = Remito).</summary>
    public int IndiceTabSeleccionado
    {
        get => _indiceTabSeleccionado;
        set
        {
            // The equality check runs before clamping. An out-of-range value such as 5, while on
            // tab 1, passes the check, is clamped back to 1 and still raises the notifications.
            if (_indiceTabSeleccionado == value)
            {
                return;
            }

            // Limits the index to the two tabs: any negative value becomes 0 and any value above 1
            // becomes 1.
            _indiceTabSeleccionado = Math.Clamp(value, 0, 1);
            OnPropertyChanged(nameof(IndiceTabSeleccionado));
            OnPropertyChanged(nameof(EsTabRemito));
            OnPropertyChanged(nameof(TituloDocumento));
            OnPropertyChanged(nameof(SubtituloDocumento));
            OnPropertyChanged(nameof(DatosClienteRemitoVisibility));
        }
    }

    /// <summary>
    /// Index 1 is the delivery-note tab. The constructor maps DocumentoNoFiscal.Remito to 1 and
    /// Presupuesto to 0.
    /// </summary>
    public bool EsTabRemito => IndiceTabSeleccionado == 1;

    /// <summary>Solo se puede cambiar entre Presupuesto y Remito en modo selección y cuando
    /// el tab no está bloqueado.</summary>
    public bool PuedeCambiarTab => ModoSeleccion && !TabBloqueado;
    /// <summary>
    /// Set once in the constructor from the caller's arguments. These four properties have no
    /// setters or notifications, so the view reads them a single time.
    /// </summary>
    public string PrefixCurrency { get; }
    public string SuffixCurrency { get; }
    /// <summary>
    /// TotalIntegerPart and TotalDecimalPart split the formatted total at its last decimal
    /// separator so the view can style the two parts separately.
    /// </summary>
    public string TotalIntegerPart { get; }
    public string TotalDecimalPart { get; }

    /// <summary>
    /// Turning this off makes validation accept any client selection, because the client condition
    /// then evaluates to true.
    /// </summary>
    public bool IdentificarClienteRemito
    {
        get => _identificarClienteRemito;
        set
        {
            if (_identificarClienteRemito == value)
            {
                return;
            }

            _identificarClienteRemito = value;
            OnPropertyChanged(nameof(IdentificarClienteRemito));
            OnPropertyChanged(nameof(DatosClienteRemitoVisibility));
        }
    }

    /// <summary>Bloque de datos del cliente del remito (cliente, domicilio y receptor): visible
    /// únicamente cuando <see cref="IdentificarClienteRemito"/> está activo.</summary>
    public Visibility DatosClienteRemitoVisibility =>
        IdentificarClienteRemito ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The setter compares by reference, so selecting a different object with the same data still
    /// counts as a change and triggers the autofill below.
    /// </summary>
    public Cliente? ClienteRemitoSeleccionado
    {
        get => _clienteRemitoSeleccionado;
        set
        {
            if (ReferenceEquals(_clienteRemitoSeleccionado, value))
            {
                return;
            }

            _clienteRemitoSeleccionado = value;
            OnPropertyChanged(nameof(ClienteRemitoSeleccionado));
            OnPropertyChanged(nameof(HayClienteConId));

            // Completa domicilio y receptor desde la ficha del cliente
            // cuando el formulario de entrega todavía no tiene esos datos cargados.
            if (value is { Id: > 0 })
            {
                // Each autofill copies only into a field that is empty or whitespace, so data
                // already typed or preloaded survives. The receptor name uses Nombre, or
                // RazonSocial when Nombre is blank.
                if (string.IsNullOrWhiteSpace(DomicilioEntrega) && !string.IsNullOrWhiteSpace(value.Domicilio))
                {
                    DomicilioEntrega = value.Domicilio;
                }

                if (string.IsNullOrWhiteSpace(ReceptorNombre))
                {
                    ReceptorNombre = string.IsNullOrWhiteSpace(value.Nombre)
                        ? value.RazonSocial ?? string.Empty
                        : value.Nombre;
                }

                if (string.IsNullOrWhiteSpace(ReceptorDocumento) && !string.IsNullOrWhiteSpace(value.NroDoc))
                {
                    ReceptorDocumento = value.NroDoc;
                }
            }

            // When sending by email is on and a remembered email exists, it replaces the recipient
            // even if one is typed. Otherwise the client's trimmed Email fills the recipient only
            // when it is empty. Neither branch runs for the placeholder.
            if (value is { Id: > 0 } && !string.IsNullOrWhiteSpace(_emailDestinatarioGuardado) && EnviarPorEmail)
            {
                EmailDestinatario = _emailDestinatarioGuardado;
            }
            else if (value is { Id: > 0 } && string.IsNullOrWhiteSpace(EmailDestinatario) && !string.IsNullOrWhiteSpace(value.Email))
            {
                EmailDestinatario = value.Email.Trim();
            }
        }
    }

    /// <summary>
    /// The comparison happens before null is turned into an empty string, and
    /// ErrorDomicilioVisibilidad is notified so the warning tracks the text.
    /// </summary>
    public string DomicilioEntrega
    {
        get => _domicilioEntrega;
        set
        {
            if (_domicilioEntrega == value)
            {
                return;
            }

            _domicilioEntrega = value ?? string.Empty;
            OnPropertyChanged(nameof(DomicilioEntrega));
            OnPropertyChanged(nameof(ErrorDomicilioVisibilidad));
        }
    }

    /// <summary>
    /// Shows the required-address warning while the address is empty or only whitespace.
    /// </summary>
    public Visibility ErrorDomicilioVisibilidad =>
        string.IsNullOrWhiteSpace(DomicilioEntrega) ? Visibility.Visible : Visibility.Collapsed;

    public DateTime? FechaEntrega
    {
        get => _fechaEntrega;
        set
        {
            if (Nullable.Equals(_fechaEntrega, value))
            {
                return;
            }

            _fechaEntrega = value;
            OnPropertyChanged(nameof(FechaEntrega));
        }
    }

    /// <summary>
    /// Like the other free-text fields below, the setter turns null into an empty string and raises
    /// the notification without an equality check. TryCrearSolicitudRemito trims these values
    /// later.
    /// </summary>
    public string ReceptorNombre
    {
        get => _receptorNombre;
        set
        {
            _receptorNombre = value ?? string.Empty;
            OnPropertyChanged(nameof(ReceptorNombre));
        }
    }

    public string ReceptorDocumento
    {
        get => _receptorDocumento;
        set
        {
            _receptorDocumento = value ?? string.Empty;
            OnPropertyChanged(nameof(ReceptorDocumento));
        }
    }

    public string Transportista
    {
        get => _transportista;
        set
        {
            _transportista = value ?? string.Empty;
            OnPropertyChanged(nameof(Transportista));
        }
    }

    public string Vehiculo
    {
        get => _vehiculo;
        set
        {
            _vehiculo = value ?? string.Empty;
            OnPropertyChanged(nameof(Vehiculo));
        }
    }

    public string Patente
    {
        get => _patente;
        set
        {
            _patente = value ?? string.Empty;
            OnPropertyChanged(nameof(Patente));
        }
    }

    /// <summary>
    /// Notifies BultosValidos as well, because that property is computed from this text on every
    /// read.
    /// </summary>
    public string BultosText
    {
        get => _bultosText;
        set
        {
            _bultosText = value ?? string.Empty;
            OnPropertyChanged(nameof(BultosText));
            OnPropertyChanged(nameof(BultosValidos));
        }
    }

    /// <summary>
    /// The rule comes from RemitoFormularioValidator. TryCrearSolicitudRemito parses BultosText
    /// only after that validator reports nothing missing.
    /// </summary>
    public bool BultosValidos => RemitoFormularioValidator.EsBultosValido(BultosText);

    public string OrdenCompra
    {
        get => _ordenCompra;
        set
        {
            _ordenCompra = value ?? string.Empty;
            OnPropertyChanged(nameof(OrdenCompra));
        }
    }

    /// <summary>Opción interna del remito: define si se imprimen los importes unitarios y totales.</summary>
    public bool MostrarPrecios
    {
        get => _mostrarPrecios;
        set
        {
            _mostrarPrecios = value;
            OnPropertyChanged(nameof(MostrarPrecios));
        }
    }

    public string ObservacionesRemito
    {
        get => _observacionesRemito;
        set
        {
            _observacionesRemito = value ?? string.Empty;
            OnPropertyChanged(nameof(ObservacionesRemito));
        }
    }

    public string LeyendaRemito
    {
        get => _leyendaRemito;
        set
        {
            _leyendaRemito = value ?? string.Empty;
            OnPropertyChanged(nameof(LeyendaRemito));
        }
    }

    public bool RecordarLeyendaRemito
    {
        get => _recordarLeyendaRemito;
        set
        {
            _recordarLeyendaRemito = value;
            OnPropertyChanged(nameof(RecordarLeyendaRemito));
        }
    }

    /// <summary>
    /// Any non-blank value, including the "Predeterminada del sistema" entry, is passed to the
    /// request unchanged. Blank becomes null.
    /// </summary>
    public string? ImpresoraSeleccionada
    {
        get => _impresoraSeleccionada;
        set
        {
            if (_impresoraSeleccionada == value)
            {
                return;
            }

            _impresoraSeleccionada = value;
            OnPropertyChanged(nameof(ImpresoraSeleccionada));
        }
    }

    /// <summary>
    /// Compared by reference. The options are the fixed instances from FormatosDisponibles, so the
    /// selector and ElegirFormatoPredeterminado share the same objects.
    /// </summary>
    public CrearPresupuestoWindow.PresupuestoFormatoOption? FormatoSeleccionado
    {
        get => _formatoSeleccionado;
        set
        {
            if (ReferenceEquals(_formatoSeleccionado, value))
            {
                return;
            }

            _formatoSeleccionado = value;
            OnPropertyChanged(nameof(FormatoSeleccionado));
        }
    }

    /// <summary>
    /// Notifies CopiasValidas too, so the view can flag invalid input as the user types.
    /// </summary>
    public string CopiasText
    {
        get => _copiasText;
        set
        {
            _copiasText = value ?? string.Empty;
            OnPropertyChanged(nameof(CopiasText));
            OnPropertyChanged(nameof(CopiasValidas));
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and group separators. "03" is accepted as 3, while "
    /// 3", "+3", "0" and "11" are all invalid because the range is 1 to 10.
    /// </summary>
    public bool CopiasValidas => int.TryParse(
        CopiasText,
        NumberStyles.None,
        CultureInfo.InvariantCulture,
        out var copias) && copias >= CopiasMinimas && copias <= CopiasMaximas;

    /// <summary>
    /// Only this and the email remembered on the last request decide whether choosing a client
    /// overwrites the recipient address.
    /// </summary>
    public bool EnviarPorEmail
    {
        get => _enviarPorEmail;
        set
        {
            if (_enviarPorEmail == value)
            {
                return;
            }

            _enviarPorEmail = value;
            OnPropertyChanged(nameof(EnviarPorEmail));
        }
    }

    /// <summary>
    /// TryCrearSolicitudRemito trims this value. The remembered email is written here only when
    /// sending by email is on.
    /// </summary>
    public string EmailDestinatario
    {
        get => _emailDestinatario;
        set
        {
            _emailDestinatario = value ?? string.Empty;
            OnPropertyChanged(nameof(EmailDestinatario));
        }
    }

    public bool GuardarEmailEnCliente
    {
        get => _guardarEmailEnCliente;
        set
        {
            _guardarEmailEnCliente = value;
            OnPropertyChanged(nameof(GuardarEmailEnCliente));
        }
    }

    /// <summary>
    /// True cuando el cliente actualmente elegido en el formulario del remito es un cliente
    /// real de la base de datos (<c>Id &gt; 0</c>) y no el suplente "Consumidor Final".
    /// </summary>
    public bool HayClienteConId => ClienteRemitoSeleccionado is { Id: > 0 };

    /// <summary>
    /// Valid means a client with Id greater than 0, or exactly the placeholder instance. A null
    /// selection, or any other object with an Id of 0 or less, fails.
    /// </summary>
    private bool ClienteRemitoSeleccionadoValido =>
        ClienteRemitoSeleccionado is { Id: > 0 } || ReferenceEquals(ClienteRemitoSeleccionado, _clienteManualPlaceholder);

    /// <summary>
    /// Read again on every access, not cached.
    /// </summary>
    public bool PuedeEnviarEmail => PlanGatingHelper.PuedeEnviarFacturasEmail();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// tabInicial overrides the saved preference. bloquearTab together with modoSeleccion decides
    /// PuedeCambiarTab, and remitoInicial switches the window into the second-step wording.
    /// </summary>
    public CrearDocumentoNoFiscalWindow(
        decimal total,
        string currencyCode,
        string prefixCurrency,
        string suffixCurrency,
        bool modoSeleccion,
        bool permitirPresupuesto,
        bool permitirRemito,
        DocumentoNoFiscal? tabInicial = null,
        bool bloquearTab = false,
        RemitoDatosIniciales? remitoInicial = null)
    {
        // These get-only values are assigned before InitializeComponent so the first bindings
        // already see them.
        ModoSeleccion = modoSeleccion;
        TabBloqueado = bloquearTab;
        _remitoInicial = remitoInicial;
        PresupuestoTabVisibilidad = permitirPresupuesto ? Visibility.Visible : Visibility.Collapsed;
        RemitoTabVisibilidad = permitirRemito ? Visibility.Visible : Visibility.Collapsed;
        PrefixCurrency = prefixCurrency;
        SuffixCurrency = suffixCurrency;
        // The total is always formatted with es-AR, whatever the UI culture, and is rounded half
        // away from zero first: 10.005 becomes 10.01.
        var cultura = CultureInfo.GetCultureInfo("es-AR");
        var totalFormateado = CurrencyFormatter.FormatNumber(decimal.Round(total, 2, MidpointRounding.AwayFromZero), cultura);
        var separador = cultura.NumberFormat.NumberDecimalSeparator;
        // The split uses the last occurrence of the culture's decimal separator. If the formatter
        // gave "1.234,57", the integer part would be "1.234" and the decimal part ",57", separator
        // included. With no separator, the decimal part is empty.
        var idxSeparador = totalFormateado.LastIndexOf(separador, StringComparison.Ordinal);
        TotalIntegerPart = idxSeparador >= 0
            ? totalFormateado[..idxSeparador]
            : totalFormateado;
        TotalDecimalPart = idxSeparador >= 0
            ? totalFormateado[idxSeparador..]
            : string.Empty;
        // Any failure to resolve the service, for example when no provider is configured, falls
        // back to a NullDatabaseHelper instead of stopping the window from opening.
        try
        {
            _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
        }
        catch
        {
            _dbHelper = new NullDatabaseHelper();
        }
        FormatosDisponibles = new[]
        {
            new CrearPresupuestoWindow.PresupuestoFormatoOption(
                "58",
                "58 mm",
                PdfHelper.TicketFormato.T58,
                58),
            new CrearPresupuestoWindow.PresupuestoFormatoOption(
                "80",
                "80 mm",
                PdfHelper.TicketFormato.T80,
                80),
            new CrearPresupuestoWindow.PresupuestoFormatoOption(
                "A4",
                "A4",
                PdfHelper.TicketFormato.A4,
                210)
        };
        // The placeholder is added and selected before InitializeComponent, so the client selector
        // binds to a list that already has a valid selection.
        ClientesDisponibles.Add(_clienteManualPlaceholder);
        ClienteRemitoSeleccionado = _clienteManualPlaceholder;
        InitializeComponent();
        DataContext = this;
        // The default legend is loaded only when delivery notes are allowed. Remembering is
        // pre-ticked exactly when a non-blank default exists.
        if (permitirRemito)
        {
            LeyendaRemito = RemitoLeyendaHelper.ObtenerPredeterminada();
            RecordarLeyendaRemito = !string.IsNullOrWhiteSpace(LeyendaRemito);
        }

        // Both handlers unsubscribe themselves, so the screen-height fit and the first client load
        // each run once per window.
        SourceInitialized += CrearDocumentoNoFiscal_SourceInitialized;
        Loaded += OnWindowLoaded;
        CargarImpresoras();
        // The fallback entry guarantees that ImpresoraSeleccionada below gets a non-null first
        // item.
        if (Impresoras.Count == 0)
        {
            Impresoras.Add("Predeterminada del sistema");
        }

        ImpresoraSeleccionada = Impresoras.FirstOrDefault();
        // The default format comes from the saved paper width. See ElegirFormatoPredeterminado.
        FormatoSeleccionado = ElegirFormatoPredeterminado();
        // Enum.TryParse also accepts numeric text, so a saved "1" gives Remito. Empty or unknown
        // text falls back to Presupuesto.
        var tabElegido = tabInicial
            ?? (Enum.TryParse(Settings.Default.UltimoDocumentoNoFiscalGuardado, ignoreCase: true, out DocumentoNoFiscal guardado)
                ? guardado
                : DocumentoNoFiscal.Presupuesto);
        // Permissions override the preference: a saved "Remito" with delivery notes disabled opens
        // on Presupuesto. If neither tab is allowed, the choice stays as it was.
        if (!permitirRemito && tabElegido == DocumentoNoFiscal.Remito)
        {
            tabElegido = DocumentoNoFiscal.Presupuesto;
        }
        else if (!permitirPresupuesto && tabElegido == DocumentoNoFiscal.Presupuesto)
        {
            tabElegido = DocumentoNoFiscal.Remito;
        }

        // Setting 0 while the index is already 0 returns early without notifications, which is
        // harmless because the bindings read the index after DataContext was set.
        IndiceTabSeleccionado = tabElegido == DocumentoNoFiscal.Remito ? 1 : 0;
    }

    /// <summary>
    /// Maps the saved PaperWidth, in millimetres, to an option: 200 or more gives A4, 1 to 60 gives
    /// 58 mm, and anything else, including 0, negatives and 61 to 199, gives 80 mm. For example, 72
    /// gives 80 mm.
    /// </summary>
    private CrearPresupuestoWindow.PresupuestoFormatoOption? ElegirFormatoPredeterminado()
    {
        var widthMm = Settings.Default.PaperWidth;
        if (widthMm >= 200) return FormatosDisponibles.First(o => o.Codigo == "A4");
        if (widthMm > 0 && widthMm <= 60) return FormatosDisponibles.First(o => o.Codigo == "58");
        return FormatosDisponibles.First(o => o.Codigo == "80");
    }

    /// <summary>
    /// async void because it is an event handler. CargarClientesAsync catches its own exceptions,
    /// so none escape here.
    /// </summary>
    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first prevents a second client load if Loaded fires again, for example
        // after the window is re-parented.
        Loaded -= OnWindowLoaded;
        await CargarClientesAsync();
        // Runs after the client list is filled, since that content can change whether the window
        // needs to grow to the full work-area height.
        RequestWorkAreaUpdate(immediate: true);
    }

    /// <summary>
    /// Runs once, when the native window handle exists, which is the first point where the
    /// monitor's work area can be read.
    /// </summary>
    private void CrearDocumentoNoFiscal_SourceInitialized(object? sender, EventArgs e)
    {
        SourceInitialized -= CrearDocumentoNoFiscal_SourceInitialized;
        AplicarAltoInicialSegunPantalla();
    }

    /// <summary>
    /// Ajusta el alto inicial (y el alto máximo) al área de trabajo del monitor, menos un margen
    /// de seguridad, y asegura que la ventana quede visible.
    /// </summary>
    private void AplicarAltoInicialSegunPantalla()
    {
        // A zero or negative height means no usable work area was found, so the height set in the
        // XAML is kept.
        var workArea = WindowWorkAreaHelper.GetWorkAreaInDips(this);
        if (workArea.Height <= 0)
        {
            return;
        }

        // With a work area of 1040 the window gets 1028. If MinHeight is larger, say 1100,
        // MinHeight wins even though it exceeds the screen.
        var altoMaximo = Math.Max(MinHeight, workArea.Height - WindowVerticalSafetyMargin);
        MaxHeight = altoMaximo;
        Height = altoMaximo;
        WindowWorkAreaHelper.EnsureVisible(this, false);
    }

    /// <summary>
    /// Reubica la ventana dentro del área de trabajo cuando cambia su tamaño.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only real size changes queue an update. The positioning itself is deferred and merged in
        // RequestWorkAreaUpdate.
        if (e.HeightChanged || e.WidthChanged)
        {
            RequestWorkAreaUpdate(immediate: false);
        }
    }

    /// <summary>
    /// Immediate mode applies the constraints synchronously. Otherwise a single Background-priority
    /// callback is queued, so the layout settles first and a burst of resize events costs one
    /// adjustment.
    /// </summary>
    private void RequestWorkAreaUpdate(bool immediate = false)
    {
        if (immediate)
        {
            _pendingWorkAreaUpdate = false;
            ApplyWorkAreaConstraints();
            return;
        }

        // A callback is already queued, and it will read the latest size when it runs.
        if (_pendingWorkAreaUpdate)
        {
            return;
        }

        _pendingWorkAreaUpdate = true;
        Dispatcher.BeginInvoke(new Action(ApplyWorkAreaConstraints), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Clears the pending flag before working, so a size change raised while the window is being
    /// positioned queues one new pass instead of being lost or nested.
    /// </summary>
    private void ApplyWorkAreaConstraints()
    {
        // Skips nested calls made while EnsureVisible is still running on this window.
        if (_applyingWorkArea)
        {
            return;
        }

        _pendingWorkAreaUpdate = false;
        _applyingWorkArea = true;
        try
        {
            var expandirHastaElBorde = ShouldExpandToWorkAreaHeight();
            WindowWorkAreaHelper.EnsureVisible(this, expandirHastaElBorde);
        }
        finally
        {
            _applyingWorkArea = false;
        }
    }

    /// <summary>
    /// Solo aprovecha toda la altura cuando el contenido interno todavía desborda la ventana.
    /// </summary>
    private bool ShouldExpandToWorkAreaHeight()
    {
        // A tolerance of one device-independent unit keeps sub-pixel rounding in ScrollableHeight
        // from counting as overflow. A visible vertical scrollbar also counts.
        return ContentScrollViewer.ScrollableHeight > 1
            || ContentScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the list as the placeholder followed by the database clients, sorted by Descripcion
    /// with the current culture, ignoring case. On any exception the list keeps whatever it held at
    /// that point.
    /// </summary>
    private async Task CargarClientesAsync()
    {
        try
        {
            // The read goes through the cloud/offline fallback helper. The text is an operation
            // label, not a query.
            var clientes = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                _dbHelper,
                static (db, ct) => db.GetAllClientesAsync(ct),
                "CrearDocumentoNoFiscal.Clientes");
            ClientesDisponibles.Clear();
            ClientesDisponibles.Add(_clienteManualPlaceholder);
            // Without preloaded data the selection is reset to the placeholder, because Clear may
            // have removed the previously selected object from the list. With preloaded data,
            // AplicarRemitoInicial picks the client.
            if (_remitoInicial == null)
            {
                ClienteRemitoSeleccionado = _clienteManualPlaceholder;
            }

            foreach (var cliente in clientes.OrderBy(c => c.Descripcion, StringComparer.CurrentCultureIgnoreCase))
            {
                ClientesDisponibles.Add(cliente);
            }

            // Must run after the clients are added, because the preloaded ClienteId is looked up
            // in ClientesDisponibles.
            AplicarRemitoInicial();
        }
        catch
        {
            // Silenciar errores de carga de clientes; el placeholder queda disponible.
        }
    }

    /// <summary>
    /// Precarga el formulario de entrega con los datos iniciales recibidos al abrir la ventana.
    /// </summary>
    private void AplicarRemitoInicial()
    {
        // Does nothing without preloaded data, or when the data was already applied by an earlier
        // load.
        if (_remitoInicial is not { } inicial || _remitoInicialAplicado)
        {
            return;
        }

        // Set before the fields are assigned, so a reload triggered from inside this method cannot
        // apply the data twice.
        _remitoInicialAplicado = true;
        // The preloaded delivery fields are written before the client is selected, so the client's
        // autofill only fills fields that were left empty. A null date becomes today at midnight.
        DomicilioEntrega = inicial.DomicilioEntrega ?? string.Empty;
        FechaEntrega = inicial.FechaEntrega ?? DateTime.Today;
        ReceptorNombre = inicial.ReceptorNombre ?? string.Empty;
        ReceptorDocumento = inicial.ReceptorDocumento ?? string.Empty;

        // A ClienteId that is null, 0 or negative, or that matches no loaded client, falls back to
        // the placeholder. For example, ClienteId 42 with no client 42 in the list selects
        // "Consumidor Final".
        var clienteInicial = inicial.ClienteId is > 0 and var idCliente
            ? ClientesDisponibles.FirstOrDefault(c => c.Id == idCliente) ?? _clienteManualPlaceholder
            : _clienteManualPlaceholder;
        ClienteRemitoSeleccionado = clienteInicial;

        // Applied after the client is selected, so a preloaded non-blank address wins over the
        // client's own email.
        if (!string.IsNullOrWhiteSpace(inicial.EmailDestinatario))
        {
            EmailDestinatario = inicial.EmailDestinatario.Trim();
        }

    }

    /// <summary>
    /// Opens the client dialog, rejects a duplicate razón social, saves, reloads the list and
    /// selects the new entry. Cancelling the dialog or a failed save leaves the current selection
    /// unchanged.
    /// </summary>
    private async void BtnNuevoClienteRemito_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ClienteDialog(null)
        {
            Owner = this
        };
        // Continues only when the dialog returned true and produced a Cliente.
        if (dialog.ShowDialog() != true || dialog.ClienteEditado is not Cliente nuevoCliente)
        {
            return;
        }

        try
        {
            // Despite the variable name, only the razón social is looked up, so a second client
            // with the same name is rejected whatever its document number.
            var existenteMismaRazonYDoc = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetClientePorRazonSocialAsync(nuevoCliente.RazonSocial, ct),
                "CrearDocumentoNoFiscal.ValidarClienteExistente");
            if (existenteMismaRazonYDoc != null)
            {
                CustomMessageBox.Show(
                    this,
                    $"Ya existe un cliente con la razón social '{nuevoCliente.RazonSocial}'.",
                    "Nombre duplicado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Any exception from the lookup or the save is shown to the user, and the list is not
            // reloaded.
            await _dbHelper.SaveClienteAsync(nuevoCliente, isUpdate: false);
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show(
                this,
                $"Error al guardar el cliente: {ex.Message}",
                "Clientes",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // The reload gives the new client its database Id. When no preloaded data exists it also
        // resets the selection to the placeholder, before the new client is selected below.
        await CargarClientesAsync();
        var razonNueva = (nuevoCliente.RazonSocial ?? string.Empty).Trim();
        // Documents are compared as digits only: "20-12345678-9" and "20123456789" both become
        // "20123456789".
        var docNuevo = SoloDigitos(nuevoCliente.NroDoc);
        // Looks first for a match on trimmed razón social, ignoring case, and on the digit-only
        // document, then on razón social alone. If neither matches, the placeholder stays
        // selected.
        var clienteRecienCreado =
            ClientesDisponibles.FirstOrDefault(c => c.Id > 0
                && string.Equals((c.RazonSocial ?? string.Empty).Trim(), razonNueva, StringComparison.OrdinalIgnoreCase)
                && SoloDigitos(c.NroDoc) == docNuevo)
            ?? ClientesDisponibles.FirstOrDefault(c => c.Id > 0
                && string.Equals((c.RazonSocial ?? string.Empty).Trim(), razonNueva, StringComparison.OrdinalIgnoreCase));
        if (clienteRecienCreado != null)
        {
            ClienteRemitoSeleccionado = clienteRecienCreado;
        }
    }

    /// <summary>
    /// Clears the list and adds every installed printer with a non-blank name, in the order
    /// PrinterDiscoveryHelper reports them.
    /// </summary>
    private void CargarImpresoras()
    {
        Impresoras.Clear();
        var informe = PrinterDiscoveryHelper.GetInstalledPrinters();
        foreach (var nombre in informe.Printers)
        {
            if (!string.IsNullOrWhiteSpace(nombre))
            {
                Impresoras.Add(nombre);
            }
        }
    }

    private void Comenzar_Click(object sender, RoutedEventArgs e)
    {
        // Only the tab is recorded here. Nothing on the delivery-note form is validated in
        // selection mode.
        _modoElegido = EsTabRemito ? DocumentoNoFiscal.Remito : DocumentoNoFiscal.Presupuesto;
        _resultadoSeleccion = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Guardar and GuardarEImprimir differ only in the imprimir flag. On failed validation the
    /// window stays open, with focus on the problem field.
    /// </summary>
    private void Guardar_Click(object sender, RoutedEventArgs e)
    {
        if (TryCrearSolicitudRemito(imprimir: false, out var solicitud))
        {
            ResultadoRemito = solicitud;
            DialogResult = true;
            Close();
        }
    }

    private void GuardarEImprimir_Click(object sender, RoutedEventArgs e)
    {
        if (TryCrearSolicitudRemito(imprimir: true, out var solicitud))
        {
            ResultadoRemito = solicitud;
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Valida el formulario del <b>REMITO</b> antes de cerrar la ventana: si falta un dato
    /// obligatorio o no está en el formato esperado, avisa con un mensaje claro y deja el foco
    /// en el campo para corregirlo. El cliente del remito es un dato <b>obligatorio</b>.
    /// </summary>
    private bool TryCrearSolicitudRemito(bool imprimir, out RemitoSolicitud? solicitud)
    {
        // Stays null on every return path that reports false.
        solicitud = null;

        // The client requirement applies only when client identification is on; the order of fields
        // in PrimerFaltante decides which single problem is reported first.
        var estado = new EstadoFormularioRemito(
            FormatoSeleccionado is not null,
            CopiasValidas,
            BultosValidos,
            !IdentificarClienteRemito || ClienteRemitoSeleccionadoValido,
            DomicilioEntrega,
            EnviarPorEmail,
            EmailDestinatario,
            GuardarEmailEnCliente,
            HayClienteConId);
        // Only the first missing or invalid field is reported. Its case shows a message and
        // returns false, so the user corrects one field at a time.
        var faltante = RemitoFormularioValidator.PrimerFaltante(estado);
        switch (faltante)
        {
            case CampoRemitoFaltante.Formato:
                return AvisarFaltante(cmbFormatoRemito, "Seleccioná el formato de impresión.", "Formato de impresión", MessageBoxImage.Information);
            case CampoRemitoFaltante.Copias:
                return AvisarFaltante(txtCopias, $"Ingresá un número de copias entre {CopiasMinimas} y {CopiasMaximas}.", "Cantidad de copias");
            case CampoRemitoFaltante.Bultos:
                return AvisarFaltante(txtBultos, "La cantidad de bultos debe ser un número entero mayor que cero.", "Bultos");
            case CampoRemitoFaltante.Cliente:
                return AvisarFaltante(acClienteRemito, "Seleccioná un cliente para el remito.", "Cliente requerido", MessageBoxImage.Information);
            case CampoRemitoFaltante.Domicilio:
                return AvisarFaltante(txtDomicilioEntrega, "Ingresá el domicilio de entrega.", "Domicilio requerido", MessageBoxImage.Information);
            case CampoRemitoFaltante.EmailDestinatario:
                return AvisarFaltante(txtEmailDestinatario, "Ingresá el email del destinatario o desmarcá el envío por email.", "Email requerido", MessageBoxImage.Information);
            case CampoRemitoFaltante.EmailDelCliente:
                return AvisarFaltante(acClienteRemito, "Para guardar el email en la ficha del cliente, elegí un cliente de la lista o desmarcá esa opción.", "Email del cliente", MessageBoxImage.Information);
        }

        // Reached when the validator reports no field handled above. The values are checked again
        // here because the request needs the parsed copy count and a non-null format.
        if (FormatoSeleccionado is null || !int.TryParse(CopiasText, NumberStyles.None, CultureInfo.InvariantCulture, out var copias))
        {
            return false;
        }

        // Without client identification or a selection the placeholder is used. The placeholder
        // has Id -1, so it yields an unidentified client.
        var clienteActual = ClienteRemitoSeleccionado ?? _clienteManualPlaceholder;
        // The client is identified only when identification is on and a real client with Id
        // greater than 0 is selected. The placeholder and a disabled switch both give
        // PresupuestoCliente.SinIdentificar.
        var identificarCliente = IdentificarClienteRemito && clienteActual.Id > 0;
        // Remembered for the ClienteRemitoSeleccionado setter, which copies it into the recipient
        // address when a real client is later selected while sending by email is on.
        _emailDestinatarioGuardado = clienteActual.Email;
        // Text fields are trimmed. The receptor document keeps only digits, the plate is
        // upper-cased (" ab 123 cd " becomes "AB 123 CD"), and empty Bultos becomes null.
        // GuardarCliente is always false, and saving the email to the client requires a real
        // client.
        solicitud = new RemitoSolicitud(
            imprimir,
            copias,
            string.IsNullOrWhiteSpace(ImpresoraSeleccionada) ? null : ImpresoraSeleccionada,
            FormatoSeleccionado,
            identificarCliente,
            false,
            identificarCliente
                ? new CrearPresupuestoWindow.PresupuestoCliente(
                    clienteActual.Nombre ?? string.Empty,
                    string.Empty,
                    clienteActual.NroDoc ?? string.Empty,
                    clienteActual.Domicilio ?? string.Empty,
                    NormalizarCondicionIva(clienteActual.CondicionIVA),
                    NormalizarTipoDoc(clienteActual.TipoDoc),
                    clienteActual.Id)
                : CrearPresupuestoWindow.PresupuestoCliente.SinIdentificar,
            DomicilioEntrega.Trim(),
            FechaEntrega,
            ReceptorNombre.Trim(),
            SoloDigitos(ReceptorDocumento),
            Transportista.Trim(),
            Vehiculo.Trim(),
            Patente.Trim().ToUpperInvariant(),
            string.IsNullOrWhiteSpace(BultosText) ? null : int.Parse(BultosText, CultureInfo.InvariantCulture),
            OrdenCompra.Trim(),
            MostrarPrecios,
            ObservacionesRemito.Trim(),
            LeyendaRemito.Trim(),
            RecordarLeyendaRemito,
            EnviarPorEmail,
            EmailDestinatario.Trim(),
            GuardarEmailEnCliente && HayClienteConId);
        // The caller stores the request and closes the dialog with true.
        return true;
    }

    /// <summary>Muestra el mensaje indicado, enfoca el campo faltante y devuelve
    /// <c>false</c> para que el llamador no cierre la ventana.</summary>
    private bool AvisarFaltante(Control? campo, string mensaje, string titulo, MessageBoxImage icono = MessageBoxImage.Warning)
    {
        // The message is modal, so focus moves to the field only after the user dismisses it.
        CustomMessageBox.Show(this, mensaje, titulo, MessageBoxButton.OK, icono);
        EnfocarCampo(campo);
        return false;
    }

    /// <summary>Lleva el foco a un <see cref="Control"/> dentro de la ventana (y, si es un
    /// <see cref="TextBox"/>, selecciona su contenido para corregirlo directamente).</summary>
    private void EnfocarCampo(Control? campo)
    {
        if (campo is null)
        {
            return;
        }

        // BringIntoView runs first so a field below the fold inside the scroll viewer is visible
        // before it takes focus.
        campo.BringIntoView();
        campo.Focus();
        if (campo is TextBox textBox)
        {
            textBox.SelectAll();
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming. "Responsable Inscripto" becomes "IVA
    /// Responsable Inscripto", and any other text, including "monotributo" in lower case, null or
    /// empty, becomes "Consumidor Final".
    /// </summary>
    private static string NormalizarCondicionIva(string? condicion)
    {
        var valor = condicion?.Trim() ?? string.Empty;
        return valor switch
        {
            "Responsable Inscripto" or "IVA Responsable Inscripto" => "IVA Responsable Inscripto",
            "Monotributo" => "Monotributo",
            "Exento" => "Exento",
            _ => "Consumidor Final"
        };
    }

    /// <summary>
    /// CUIT and CUIL, in any case, both map to "CUIT". Every other value, including null and empty,
    /// maps to "DNI".
    /// </summary>
    private static string NormalizarTipoDoc(string? tipoDoc)
    {
        var valor = tipoDoc?.Trim() ?? string.Empty;
        return valor.Equals("CUIT", StringComparison.OrdinalIgnoreCase) ||
               valor.Equals("CUIL", StringComparison.OrdinalIgnoreCase)
            ? "CUIT"
            : "DNI";
    }

    /// <summary>
    /// Keeps every char for which char.IsDigit is true, in order: null gives "", and "DNI
    /// 30.123.456" gives "30123456".
    /// </summary>
    private static string SoloDigitos(string? valor) => new(
        (valor ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Closing with false leaves ModoElegido null and ResultadoRemito unset.
    /// </summary>
    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Atajos de teclado para finalizar el documento. Se trata en <c>PreviewKeyDown</c> para
    /// interceptarlos aunque el foco esté dentro de un campo de texto. Solo se ejecuta si no
    /// hay ningún selector abierto y si el botón correspondiente está visible y habilitado.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Whether a multiline field has focus is passed in, so the resolver can tell when a key
        // belongs to the text rather than to a shortcut.
        var accion = AtajosFinalizacionDocumento.Resolver(
            e.Key,
            System.Windows.Input.Keyboard.Modifiers,
            AtajosFinalizacionDocumento.CampoMultilineaEnFoco());
        if (accion == AccionFinalizacionDocumento.Ninguna)
        {
            return;
        }
        if (AtajosFinalizacionDocumento.HaySelectorAbierto())
        {
            return;
        }
        // Save-and-print is used for every action other than Guardar that the resolver returns.
        var boton = accion == AccionFinalizacionDocumento.Guardar ? BtnGuardarDocumento : BtnGuardarEImprimirDocumento;
        if (boton.Visibility != Visibility.Visible || !boton.IsEnabled)
        {
            return;
        }
        // Marked handled before raising the click, so the key does not also reach the focused
        // control.
        e.Handled = true;
        // Raising ClickEvent runs the same handler as a mouse click, so the shortcut goes through
        // the same validation.
        boton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }

    /// <summary>
    /// Acepta solo dígitos en los campos numéricos enteros: bloquea letras y símbolos al
    /// tipear y al pegar. Usado por <b>Bultos</b> (<c>txtBultos</c>) y <b>Copias</b>
    /// (<c>txtCopias</c>).
    /// </summary>
    private void EnterosTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Empty composition text is let through, because All over no characters is true.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void EnterosTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Pastes with no text format, such as images or files, are cancelled outright.
        if (!e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var pegado = e.DataObject.GetData(DataFormats.Text)?.ToString() ?? string.Empty;
        // A single non-digit cancels the whole paste rather than filtering it, so "1 2" pastes
        // nothing.
        if (pegado.Any(ch => !char.IsDigit(ch)))
        {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// The CallerMemberName default lets setters omit the name. Every setter in this window passes
    /// it explicitly with nameof.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Datos del remito ingresados en el formulario de "Finalizar documento".
    /// </summary>
    public sealed record RemitoSolicitud(
        bool Imprimir,
        int Copias,
        string? Impresora,
        CrearPresupuestoWindow.PresupuestoFormatoOption? Formato,
        bool IdentificarCliente,
        bool GuardarCliente,
        CrearPresupuestoWindow.PresupuestoCliente Cliente,
        string DomicilioEntrega,
        DateTime? FechaEntrega,
        string ReceptorNombre,
        string ReceptorDocumento,
        string Transportista,
        string Vehiculo,
        string Patente,
        int? CantidadBultos,
        string OrdenCompra,
        bool MostrarPrecios,
        string Observaciones,
        string Leyenda,
        bool RecordarLeyenda,
        bool EnviarPorEmail,
        string EmailDestinatario,
        bool GuardarEmailEnCliente = false);

    /// <summary>
    /// Datos precargados del formulario de entrega al abrir la ventana para un remito.
    /// </summary>
    public sealed record RemitoDatosIniciales(
        int? ClienteId,
        string? DomicilioEntrega,
        DateTime? FechaEntrega,
        string? ReceptorNombre,
        string? ReceptorDocumento,
        string? EmailDestinatario = null);

    /// <summary>
    /// The tab is chosen from this value in the constructor, and Comenzar_Click writes it back
    /// through _modoElegido. The name is parsed from the saved preference text.
    /// </summary>
    public enum DocumentoNoFiscal
    {
        /// <summary>
        /// The numbers match the tab indexes, so a saved setting of "0" or "1" also parses to the
        /// intended tab.
        /// </summary>
        Presupuesto = 0,
        Remito = 1
    }

}
