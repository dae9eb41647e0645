using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas;

/// <summary>
/// Ventana modal para corregir los datos del receptor de una factura que ARCA
/// rechazó y volver a intentar el mismo comprobante con los datos corregidos.
///
/// Si la búsqueda está disponible, el diálogo muestra un botón "Buscar en ARCA"
/// que completa el formulario con la constancia de inscripción; si no, los
/// datos se cargan a mano.
///
/// El estado y las reglas viven en <see cref="CorregirReceptorModelo"/>, que no
/// depende de WPF ni de la base de datos. Este archivo es solo el pegamento de
/// la interfaz.
/// </summary>
public partial class CorregirReceptorWindow : Window
{
    private readonly CorregirReceptorModelo _modelo;

    private CancellationTokenSource? _busquedaCts;

    /// <summary>Los datos del cliente, ya validados. Válido solo si la
    /// ventana se confirmó (DialogResult == true).</summary>
    public AfipReceptorDatos? Datos { get; private set; }

    /// <param name="oferta">El rechazo con los datos del receptor prefillados.</param>
    /// <param name="constancia">
    /// El servicio de constancia de ARCA, para el botón "Buscar en ARCA".
    /// </param>
    /// <param name="busquedaDisponible">
    /// Si se ofrece "Buscar en ARCA". Nulo lo deriva de la región fiscal, de las
    /// credenciales locales de AFIP y de que haya un servicio de constancia real.
    /// </param>
    internal CorregirReceptorWindow(AfipCorreccionReceptorOferta oferta)
        : this(oferta, App.ServiceProvider?.GetService(typeof(IConstanciaInscripcionService)) as IConstanciaInscripcionService, null)
    {
    }

    internal CorregirReceptorWindow(AfipCorreccionReceptorOferta oferta,
        IConstanciaInscripcionService? constancia, bool? busquedaDisponible)
    {
        InitializeComponent();
        // A null value means the window decides for itself. All three conditions must hold.
        bool mostrarBusqueda = busquedaDisponible ?? (BusinessRegion.FiscalEnabled
            && AfipCredencialesLocales.EstanConfiguradas()
            && constancia is not NullConstanciaInscripcionService);
        _modelo = new CorregirReceptorModelo(oferta, constancia, mostrarBusqueda);
        DataContext = _modelo;

        Loaded += (_, _) => EnfocarPrimerProblema();
        Closed += (_, _) => _busquedaCts?.Cancel();

        // Cuando cambia la lista de tipos de documento, el combo vuelve a
        // mostrar el tipo elegido en el modelo.
        _modelo.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CorregirReceptorModelo.TiposDocumento))
                MostrarElTipoElegido();
        };
    }

    private void EnfocarPrimerProblema()
    {
        // With no specific field at fault, the number box gets the focus. If that box is disabled
        // (consumidor final), the type combo gets it instead.
        var control = _modelo.CampoConProblema switch
        {
            AfipReceptorCampo.CondicionIva => (Control)CmbCondicionIva,
            AfipReceptorCampo.TipoDocumento => CmbTipoDocumento,
            AfipReceptorCampo.RazonSocial => TxtRazonSocial,
            AfipReceptorCampo.Domicilio => TxtDomicilio,
            _ => TxtNumeroDocumento.IsEnabled ? TxtNumeroDocumento : CmbTipoDocumento
        };
        control.Focus();
    }

    // Al reemplazarse la lista del combo, el tipo elegido se vuelve a
    // seleccionar por índice.
    private void MostrarElTipoElegido() =>
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // This runs at Background priority, after the combo has taken the new list. When
            // ItemsSource is replaced, the SelectedItem binding can lose the choice, so the index
            // is looked up in the new list and set again. An index of -1 means the type is missing
            // from the list, and the combo is left alone.
            var indice = _modelo.TipoDocumentoSeleccionado == null
                ? -1 : _modelo.TiposDocumento.ToList().IndexOf(_modelo.TipoDocumentoSeleccionado);
            if (indice >= 0 && CmbTipoDocumento.SelectedIndex != indice)
                CmbTipoDocumento.SelectedIndex = indice;
        });

    // "Buscar en ARCA" corre al tocar el botón o al apretar Enter en el campo
    // de documento.
    private async void Numero_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter starts a search only when one is possible. Otherwise Enter is left unhandled and
        // keeps its normal behaviour.
        if (e.Key != Key.Enter || !_modelo.PuedeBuscar) return;
        // Marking the key handled stops the same Enter from being processed further.
        e.Handled = true;
        await BuscarEnArcaAsync();
    }

    private async void BuscarArca_Click(object sender, RoutedEventArgs e) =>
        await BuscarEnArcaAsync();

    private async Task BuscarEnArcaAsync()
    {
        if (!_modelo.PuedeBuscar) return;

        // The search keeps its own token source. Closing the window cancels it through
        // _busquedaCts, and the field is cleared before dispose so Closed never cancels a disposed
        // source.
        var cts = new CancellationTokenSource();
        _busquedaCts = cts;
        CorregirReceptorBusqueda resultado;
        try
        {
            // Reloj de arena mientras se consulta ARCA y se completa el diálogo.
            Mouse.OverrideCursor = Cursors.Wait;
            resultado = await _modelo.BuscarEnArcaAsync(cts.Token);
        }
        finally
        {
            // This is in finally so the wait cursor is never left stuck when the search throws.
            Mouse.OverrideCursor = null;
            _busquedaCts = null;
            cts.Dispose();
        }

        // Warnings are shown even when the search succeeded. A Mensaje, if present, follows in a
        // second box.
        if (resultado.Advertencias.Count > 0)
            CustomMessageBox.Show(this, ConstanciaReceptorMapper.MensajeAdvertencias(resultado.Advertencias),
                "Advertencias de ARCA", MessageBoxButton.OK, MessageBoxImage.Information);

        // Cancelled and busy results carry no message, so nothing is shown for them.
        if (resultado.Mensaje != null)
            CustomMessageBox.Show(this, resultado.Mensaje, resultado.Titulo, MessageBoxButton.OK, resultado.Icono);
    }

    private void Corregir_Click(object sender, RoutedEventArgs e)
    {
        // Evita que un click o Enter repetido confirme el diálogo dos veces.
        using var guard = ButtonActionGuard.Enter(sender, "Corregir y reintentar comprobante ARCA");
        // A repeated click or Enter while one is still being handled is skipped.
        if (guard.Skipped) return;

        var datos = _modelo.ObtenerDatos();
        if (datos == null) return;

        Datos = datos;
        DialogResult = true;
    }
}

/// <summary>
/// Estado y reglas de la ventana de corrección de receptor de ARCA, sin
/// dependencia de WPF ni de la base.
///
/// Las reglas en sí están en <see cref="AfipReceptorValidacion"/>; acá vive el
/// estado del formulario y la revalidación en cada cambio.
/// </summary>
internal sealed class CorregirReceptorModelo : INotifyPropertyChanged
{
    private readonly string _letra;
    private readonly decimal _totalEnPesos;

    private readonly IConstanciaInscripcionService? _constancia;
    private bool _buscando;

    private IReadOnlyList<string> _tiposDocumento;
    private string _condicion = null!;
    private string _tipoDocumento = null!;
    private string _numeroDocumento;
    private string _razonSocial;
    private string _domicilio;
    private string _errorMensaje = string.Empty;
    private string _avisoArca = string.Empty;
    private AfipReceptorCampo? _campoConProblema;
    private bool _puedeConfirmar;

    public CorregirReceptorModelo(AfipCorreccionReceptorOferta oferta,
        IConstanciaInscripcionService? constancia = null, bool busquedaDisponible = false)
    {
        ArgumentNullException.ThrowIfNull(oferta);

        _constancia = constancia;
        // The model checks again so it never offers a search without a real service, whatever the
        // caller passes.
        BusquedaVisible = busquedaDisponible && constancia != null
            && constancia is not NullConstanciaInscripcionService;

        _letra = oferta.LetraComprobante;
        _totalEnPesos = oferta.TotalEnPesos;

        ComprobanteTexto = $"Comprobante: Factura {oferta.LetraComprobante}";
        string simbolo = string.Equals(oferta.MonedaId, "DOL", StringComparison.OrdinalIgnoreCase)
            ? "US$" : "$";
        // Uses a comma for decimals and a dot for thousands, so 1234.5 shows as "1.234,50".
        TotalTexto = $"Total: {simbolo} {oferta.Total.ToString("N2", Argentina)}";
        Motivo = oferta.Motivo;
        MensajeArcaTexto = string.IsNullOrWhiteSpace(oferta.MensajeArca)
            ? string.Empty
            : $"Mensaje de ARCA: {oferta.MensajeArca.Trim()}";

        // Prefill con los datos del comprobante rechazado: la condición frente
        // al IVA resuelta como en la emisión y el tipo de documento usado, así
        // el usuario solo tiene que corregir lo que está mal.
        int condicion = AfipService.ResolverCondicionIvaReceptor(oferta.CondicionIva, oferta.TipoDocumento);
        // A non-positive resolved code counts as "no condition" and is passed as null.
        _condicion = AfipReceptorValidacion.NombreCondicionIva(condicion > 0 ? condicion : null);
        _tipoDocumento = AfipReceptorValidacion.NombreTipoDocumento(oferta.TipoDocumento);
        _tiposDocumento = AfipReceptorValidacion.TiposDocumentoPara(_condicion);

        // The number is left blank when it is zero or the type is Cons. Final, so no "0" appears
        // in a disabled box. The invariant culture keeps the number as plain digits with no
        // grouping.
        _numeroDocumento = oferta.NumeroDocumento > 0 && _tipoDocumento != "Cons. Final"
            ? oferta.NumeroDocumento.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
        _razonSocial = oferta.RazonSocial ?? string.Empty;
        _domicilio = oferta.Domicilio ?? string.Empty;

        Revalidar();
    }

    // Resumen fijo del comprobante rechazado, mostrado como contexto.
    public string ComprobanteTexto { get; }
    public string TotalTexto { get; }
    public string Motivo { get; }
    public string MensajeArcaTexto { get; }
    public bool MostrarDetalleArca => MensajeArcaTexto.Length > 0;

    /// <summary>
    /// Si se ofrece "Buscar en ARCA" en este diálogo. Lo decide quien abre la
    /// ventana y además requiere que haya un servicio de constancia real.
    /// </summary>
    public bool BusquedaVisible { get; }

    /// <summary>Hay una consulta a ARCA en curso.</summary>
    public bool Buscando => _buscando;

    /// <summary>
    /// Searching needs the button visible, no search already running, an enabled number box and at
    /// least one digit.
    /// </summary>
    public bool PuedeBuscar => BusquedaVisible && !_buscando && NumeroDocumentoHabilitado
        && AfipReceptorValidacion.SoloDigitos(_numeroDocumento).Length > 0;

    public string AvisoArca => _avisoArca;
    public bool MostrarAvisoArca => _avisoArca.Length > 0;

    // ----- Combos -----

    public IReadOnlyList<string> CondicionesIva => AfipReceptorValidacion.CondicionesIva;
    public IReadOnlyList<string> TiposDocumento => _tiposDocumento;

    public string CondicionIvaSeleccionada
    {
        get => _condicion;
        set
        {
            // A null from the combo while its list is being replaced is ignored.
            if (value == null || value == _condicion) return;
            _condicion = value;

            var despues = AfipReceptorValidacion.TiposDocumentoPara(value);

            // Si el tipo elegido no existe para la nueva condición, se pasa a
            // DNI cuando hay número cargado, o al primer tipo posible.
            string? elegido = _tipoDocumento;
            // Fallback when the current type is not valid for the new condition. DNI is chosen
            // only if that type is allowed and the number box has digits, so typed digits are
            // kept. Otherwise the first type in the list is used, which assumes the list is never
            // empty.
            if (elegido == null || !despues.Contains(elegido))
                elegido = despues.Contains("DNI") && AfipReceptorValidacion.SoloDigitos(_numeroDocumento).Length > 0
                    ? "DNI" : despues[0];
            _tipoDocumento = elegido;
            // Consumidor final carries no number, so any leftover digits are dropped. The
            // NumeroDocumento notification below updates the box.
            if (elegido == "Cons. Final") _numeroDocumento = string.Empty;

            _tiposDocumento = despues;
            Notificar(nameof(CondicionIvaSeleccionada));
            Notificar(nameof(TiposDocumento));
            Notificar(nameof(TipoDocumentoSeleccionado));
            Notificar(nameof(NumeroDocumento));
            Notificar(nameof(NumeroDocumentoHabilitado));
            Notificar(nameof(PuedeBuscar));
            Revalidar();
        }
    }

    public string TipoDocumentoSeleccionado
    {
        get => _tipoDocumento;
        set
        {
            if (value == null || value == _tipoDocumento) return;
            _tipoDocumento = value;
            if (value == "Cons. Final")
            {
                _numeroDocumento = string.Empty;
                Notificar(nameof(NumeroDocumento));
            }
            Notificar(nameof(TipoDocumentoSeleccionado));
            Notificar(nameof(NumeroDocumentoHabilitado));
            Notificar(nameof(PuedeBuscar));
            Revalidar();
        }
    }

    public string NumeroDocumento
    {
        get => _numeroDocumento;
        set
        {
            // Null from the binding is treated as empty text, so the fields are never null.
            if (value == null) value = string.Empty;
            if (value == _numeroDocumento) return;
            _numeroDocumento = value;
            Notificar(nameof(NumeroDocumento));
            Notificar(nameof(PuedeBuscar));
            LimpiarAvisoArca();
            Revalidar();
        }
    }

    /// <summary>True si el documento debe completarse; false cuando es
    /// consumidor final.</summary>
    public bool NumeroDocumentoHabilitado => _tipoDocumento != "Cons. Final";

    public string RazonSocial
    {
        get => _razonSocial;
        set
        {
            if (value == null) value = string.Empty;
            if (value == _razonSocial) return;
            _razonSocial = value;
            Notificar(nameof(RazonSocial));
            Revalidar();
        }
    }

    public string Domicilio
    {
        get => _domicilio;
        set
        {
            if (value == null) value = string.Empty;
            if (value == _domicilio) return;
            _domicilio = value;
            Notificar(nameof(Domicilio));
            Revalidar();
        }
    }

    // ----- Validación en vivo -----

    public string ErrorMensaje => _errorMensaje;

    /// <summary>
    /// Qué campo tiene el problema que se está mostrando — se usa para darle
    /// el foco al abrir la ventana.
    /// </summary>
    public AfipReceptorCampo? CampoConProblema => _campoConProblema;

    public bool PuedeConfirmar => _puedeConfirmar;

    /// <summary>
    /// Lee el formulario como la reemisión lo necesita: el tipo de documento en
    /// su código de AFIP, el número sin guiones (0 para consumidor final), la
    /// razón social, la condición frente al IVA y el domicilio. Los textos
    /// vacíos quedan null. Devuelve null si el formulario no es válido.
    /// </summary>
    public AfipReceptorDatos? ObtenerDatos()
    {
        // This relies on the last Revalidar run. long.Parse is reached only when validation
        // accepted the current fields. Consumidor final is sent as 0.
        if (!_puedeConfirmar) return null;

        bool sinDocumento = _tipoDocumento == "Cons. Final";
        return new AfipReceptorDatos(
            AfipReceptorValidacion.CodigoTipoDocumento(_tipoDocumento),
            sinDocumento
                ? 0L
                : long.Parse(AfipReceptorValidacion.SoloDigitos(_numeroDocumento), System.Globalization.CultureInfo.InvariantCulture),
            string.IsNullOrWhiteSpace(_razonSocial) ? null : _razonSocial.Trim(),
            AfipReceptorValidacion.CodigoCondicionIva(_condicion),
            string.IsNullOrWhiteSpace(_domicilio) ? null : _domicilio.Trim());
    }

    /// <summary>
    /// Consulta la constancia de inscripción en ARCA con el documento del
    /// formulario y, si volvieron datos, completa el formulario.
    ///
    /// <paramref name="ct"/> cancela la consulta si el diálogo se cierra.
    /// </summary>
    public async Task<CorregirReceptorBusqueda> BuscarEnArcaAsync(CancellationToken ct = default)
    {
        // Guard against re-entry. A second Enter or click during a search gets Ocupada, with no
        // message.
        if (_buscando)
            return CorregirReceptorBusqueda.De(CorregirReceptorBusquedaEstado.Ocupada);
        // This repeats the checks of PuedeBuscar so the model can be called directly without it.
        if (!BusquedaVisible || _constancia == null)
            return CorregirReceptorBusqueda.De(CorregirReceptorBusquedaEstado.NoDisponible,
                "Configura tus credenciales en Ajustes → Datos ARCA para poder consultar ARCA.",
                "Servicio no disponible", MessageBoxImage.Information);

        string documento = AfipReceptorValidacion.SoloDigitos(_numeroDocumento);
        if (documento.Length == 0)
            return CorregirReceptorBusqueda.De(CorregirReceptorBusquedaEstado.SinDocumento,
                "Ingresá un CUIT o DNI antes de realizar la búsqueda.",
                "Documento requerido", MessageBoxImage.Information);

        // The flag is raised before the await and cleared in finally, so PuedeBuscar always
        // recovers, whether the call succeeds, is cancelled or fails.
        CambiarBuscando(true);
        try
        {
            var persona = await _constancia.BuscarPersonaAsync(documento, ct);
            if (persona == null)
                return CorregirReceptorBusqueda.De(CorregirReceptorBusquedaEstado.SinResultados,
                    "No se encontraron datos para el documento ingresado.",
                    "Sin resultados", MessageBoxImage.Information);

            var datos = ConstanciaReceptorMapper.ParaReceptor(persona, documento);
            Aplicar(datos);
            return CorregirReceptorBusqueda.De(CorregirReceptorBusquedaEstado.Completada,
                advertencias: datos.Advertencias);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is expected when the dialog closes, so it returns without a message.
            return CorregirReceptorBusqueda.De(CorregirReceptorBusquedaEstado.Cancelada);
        }
        catch (ConstanciaInscripcionException ex)
        {
            return CorregirReceptorBusqueda.De(CorregirReceptorBusquedaEstado.ConError,
                ex.Message, "Respuesta de ARCA", MessageBoxImage.Warning);
        }
        catch (Exception e)
        {
            // Only the exception type name goes to the log, not its message.
            AppLog.Advertencia("AFIP", "CorregirReceptorBusqueda",
                "Falló la consulta a ARCA desde la ventana para corregir los datos del cliente.",
                "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["ExceptionType"] = e.GetType().Name
                });
            return CorregirReceptorBusqueda.De(CorregirReceptorBusquedaEstado.ConError,
                "No se pudo consultar ARCA en este momento. Probá de nuevo en un rato o cargá los datos a mano.",
                "Error al consultar ARCA", MessageBoxImage.Error);
        }
        finally
        {
            CambiarBuscando(false);
        }
    }

    private void Aplicar(ConstanciaReceptorDatos datos)
    {
        // El aviso se arma comparando contra lo que había antes de tocar nada.
        string tipoAntes = _tipoDocumento;
        string docAntes = AfipReceptorValidacion.SoloDigitos(_numeroDocumento);

        // The order matters. The condition goes first because its setter swaps the list of
        // document types and may reset the type. The type comes next, then the number, which Cons.
        // Final would otherwise blank. The NumeroDocumento setter clears the ARCA notice, so the
        // new notice has to be written at the end.
        CondicionIvaSeleccionada = datos.CondicionIva;
        TipoDocumentoSeleccionado = datos.TipoDocumento;
        NumeroDocumento = datos.Documento;
        if (datos.Nombre != null) RazonSocial = datos.Nombre;
        if (datos.Domicilio != null) Domicilio = datos.Domicilio;

        var campos = new List<string>(4);
        // Condition is always listed because the lookup always sets it. Document is listed only if
        // the type or the digits changed. For example, a new type, a name and no address give
        // "documento, nombre y condición frente al IVA".
        if (tipoAntes != datos.TipoDocumento || docAntes != datos.Documento) campos.Add("documento");
        if (datos.Nombre != null) campos.Add("nombre");
        campos.Add("condición frente al IVA");
        if (datos.Domicilio != null) campos.Add("domicilio");

        // A single field is shown alone. Otherwise all fields but the last are joined with ", "
        // and the last is joined with " y ".
        string lista = campos.Count == 1
            ? campos[0]
            : string.Join(", ", campos.Take(campos.Count - 1)) + " y " + campos[^1];
        _avisoArca = $"Datos tomados de ARCA: {lista}.";
        Notificar(nameof(AvisoArca));
        Notificar(nameof(MostrarAvisoArca));
    }

    private void LimpiarAvisoArca()
    {
        if (_avisoArca.Length == 0) return;
        _avisoArca = string.Empty;
        Notificar(nameof(AvisoArca));
        Notificar(nameof(MostrarAvisoArca));
    }

    private void CambiarBuscando(bool buscando)
    {
        _buscando = buscando;
        Notificar(nameof(Buscando));
        Notificar(nameof(PuedeBuscar));
    }

    // ----- internos -----

    private void Revalidar()
    {
        var error = AfipReceptorValidacion.Validar(_letra, _condicion, _tipoDocumento,
            _numeroDocumento, _razonSocial, _domicilio, _totalEnPesos);
        string mensaje = error?.Mensaje ?? string.Empty;
        bool puede = error == null;
        // The field is updated without a notification. It is only read when the window loads, to
        // decide where to put the focus.
        _campoConProblema = error?.Campo;

        // Notifications are raised only on a real change, which avoids redundant binding updates
        // on every keystroke.
        if (mensaje != _errorMensaje) { _errorMensaje = mensaje; Notificar(nameof(ErrorMensaje)); }
        if (puede != _puedeConfirmar) { _puedeConfirmar = puede; Notificar(nameof(PuedeConfirmar)); }
    }

    private void Notificar([CallerMemberName] string? nombre = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nombre));

    public event PropertyChangedEventHandler? PropertyChanged;

    private static readonly System.Globalization.NumberFormatInfo Argentina = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = "."
    };
}

/// <summary>
/// Qué pasó al buscar en ARCA desde la ventana de corrección, y el mensaje que
/// hay que mostrar si corresponde.
///
/// <see cref="Advertencias"/> son los matices que volvieron de la constancia aun
/// cuando la búsqueda sirvió.
/// </summary>
internal sealed record CorregirReceptorBusqueda(
    CorregirReceptorBusquedaEstado Estado,
    string? Mensaje,
    string Titulo,
    MessageBoxImage Icono,
    IReadOnlyList<string> Advertencias)
{
    /// <summary>
    /// Missing warnings become an empty array, so Advertencias is never null.
    /// </summary>
    internal static CorregirReceptorBusqueda De(
        CorregirReceptorBusquedaEstado estado,
        string? mensaje = null,
        string titulo = "",
        MessageBoxImage icono = MessageBoxImage.None,
        IReadOnlyList<string>? advertencias = null)
        => new(estado, mensaje, titulo, icono, advertencias ?? Array.Empty<string>());
}
