/*
 * Backs one editable row describing a comprobante that a note is associated with. One factory
 * fills it from a FacturaAfip as the principal row, whose type is locked and which cannot be
 * removed; the other creates an empty manual row. Each setter stores the text as typed, raises
 * PropertyChanged and then calls the owner's onChanged callback. TryParse later turns the texts
 * into an AsociadoParsed and reports the first failing field through Error.
 * ActualizarDesdeConsulta writes values from an AfipComprobanteDetalle back through the same
 * setters, and document checks depend on the receptor document type captured at creation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using sistemaStock;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas;

internal sealed class NotaAsociadaViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Owner callback, invoked after every effective edit of a user field; changes to Error do not
    /// invoke it.
    /// </summary>
    private readonly Action _onChanged;
    /// <summary>
    /// Receptor document type taken from the invoice; null for manual rows, which therefore fall
    /// through to the generic document length rule.
    /// </summary>
    private readonly int? _docTipoReceptor;
    private AfipNotaHelper.ComprobanteAfipOpcion _tipoSeleccionado;
    private string _puntoVenta;
    private string _numero;
    private DateTime? _fecha;
    private string? _cuit;
    private string? _importe;
    private string? _error;
    private readonly bool _afipDisponible;

    private NotaAsociadaViewModel(
        bool esPrincipal,
        AfipNotaHelper.ComprobanteAfipOpcion tipo,
        string puntoVenta,
        string numero,
        DateTime? fecha,
        string? cuit,
        string? importe,
        int? docTipoReceptor,
        Action onChanged,
        bool afipDisponible)
    {
        EsPrincipal = esPrincipal;
        _tipoSeleccionado = tipo;
        _puntoVenta = puntoVenta;
        _numero = numero;
        _fecha = fecha;
        _cuit = cuit;
        _importe = importe;
        _docTipoReceptor = docTipoReceptor;
        _onChanged = onChanged;
        _afipDisponible = afipDisponible;
    }

    public static NotaAsociadaViewModel CrearDesdeFactura(
        FacturaAfip factura,
        DateTime? fechaFactura,
        string moneda,
        Action onChanged,
        bool afipDisponible)
    {
        // Picks the option whose code matches the invoice type, with a null type counting as 0;
        // when none matches, the first associable option is used, and First throws if that list is
        // empty.
        AfipNotaHelper.ComprobanteAfipOpcion tipo = AfipNotaHelper
            .ObtenerComprobantesAsociables()
            .FirstOrDefault(o => o.Codigo == factura.TipoCbte.GetValueOrDefault())
            ?? AfipNotaHelper.ObtenerComprobantesAsociables().First();

        string puntoVenta = factura.PtoVta?.ToString(CultureInfo.InvariantCulture) ?? "";
        string numero = factura.NroCbte?.ToString(CultureInfo.InvariantCulture) ?? "";
        string? cuit = factura.DocNroReceptor?.ToString(CultureInfo.InvariantCulture);
        // A missing total becomes 0 and is shown with two decimals in the current culture, the
        // same culture TryParse reads Importe with.
        string importe = (factura.TotalCbte ?? 0m).ToString("N2", CultureInfo.CurrentCulture);

        return new NotaAsociadaViewModel(
            true,
            tipo,
            puntoVenta,
            numero,
            fechaFactura,
            cuit,
            importe,
            factura.DocTipoReceptor,
            onChanged,
            afipDisponible);
    }

    public static NotaAsociadaViewModel CrearManual(
        AfipNotaHelper.ComprobanteAfipOpcion tipo,
        string puntoVentaPorDefecto,
        Action onChanged,
        bool afipDisponible)
    {
        // A whitespace-only default is replaced by an empty string, so the field starts blank.
        string puntoVenta = string.IsNullOrWhiteSpace(puntoVentaPorDefecto) ? "" : puntoVentaPorDefecto;

        return new NotaAsociadaViewModel(
            false,
            tipo,
            puntoVenta,
            string.Empty,
            null,
            null,
            null,
            null,
            onChanged,
            afipDisponible);
    }

    public bool EsPrincipal { get; }
    public bool PuedeEliminar => !EsPrincipal;
    public bool PermiteEditarTipo => !EsPrincipal;

    /// <summary>
    /// Consulting needs both the availability flag and a positive type code.
    /// </summary>
    public bool PuedeConsultarAfip => _afipDisponible && _tipoSeleccionado.Codigo > 0;

    public int TipoCodigo
    {
        get => _tipoSeleccionado.Codigo;
        set
        {
            // Codes not in the associable list are ignored without any notification, and setting
            // the current option again does nothing.
            AfipNotaHelper.ComprobanteAfipOpcion? nuevo = AfipNotaHelper
                .ObtenerComprobantesAsociables()
                .FirstOrDefault(o => o.Codigo == value);
            if (nuevo != null && !_tipoSeleccionado.Equals(nuevo))
            {
                _tipoSeleccionado = nuevo;
                OnPropertyChanged(nameof(TipoCodigo));
                // TipoDescripcion is derived from the selected option, so it is raised together
                // with TipoCodigo.
                OnPropertyChanged(nameof(TipoDescripcion));
                _onChanged();
            }
        }
    }

    public string TipoDescripcion => _tipoSeleccionado.Descripcion;

    public string PuntoVenta
    {
        get => _puntoVenta;
        set
        {
            if (!string.Equals(_puntoVenta, value, StringComparison.Ordinal))
            {
                // A null assignment is stored as an empty string, so PuntoVenta and Numero are
                // never null when TryParse reads them.
                _puntoVenta = value ?? string.Empty;
                OnPropertyChanged(nameof(PuntoVenta));
                _onChanged();
            }
        }
    }

    public string Numero
    {
        get => _numero;
        set
        {
            if (!string.Equals(_numero, value, StringComparison.Ordinal))
            {
                _numero = value ?? string.Empty;
                OnPropertyChanged(nameof(Numero));
                _onChanged();
            }
        }
    }

    public DateTime? Fecha
    {
        get => _fecha;
        set
        {
            if (_fecha != value)
            {
                _fecha = value;
                OnPropertyChanged(nameof(Fecha));
                _onChanged();
            }
        }
    }

    public string? Cuit
    {
        get => _cuit;
        set
        {
            if (!string.Equals(_cuit, value, StringComparison.Ordinal))
            {
                _cuit = value;
                OnPropertyChanged(nameof(Cuit));
                _onChanged();
            }
        }
    }

    public string? Importe
    {
        get => _importe;
        set
        {
            if (!string.Equals(_importe, value, StringComparison.Ordinal))
            {
                _importe = value;
                OnPropertyChanged(nameof(Importe));
                _onChanged();
            }
        }
    }

    public string? Error
    {
        get => _error;
        private set
        {
            if (!string.Equals(_error, value, StringComparison.Ordinal))
            {
                _error = value;
                OnPropertyChanged(nameof(Error));
                // TieneError is derived from Error, so it is refreshed whenever Error changes.
                OnPropertyChanged(nameof(TieneError));
            }
        }
    }

    public bool TieneError => !string.IsNullOrWhiteSpace(Error);

    /// <summary>
    /// Checks run in order: punto de venta, número, document, importe. The first failure sets Error
    /// and returns false with parsed left at default; success clears Error.
    /// </summary>
    public bool TryParse(out AsociadoParsed parsed, out string? error)
    {
        error = null;
        parsed = default;

        // NumberStyles.Integer allows surrounding spaces and a sign; empty text fails to parse, 0
        // is accepted and negatives are rejected.
        if (!int.TryParse(PuntoVenta, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ptoVenta) || ptoVenta < 0)
        {
            error = "Ingresá un punto de venta válido.";
            SetError(error);
            return false;
        }

        // The number must be a positive long; for example "00012" parses to 12, while "0" is
        // rejected.
        if (string.IsNullOrWhiteSpace(Numero) || !long.TryParse(Numero, NumberStyles.Integer, CultureInfo.InvariantCulture, out long numero) || numero <= 0)
        {
            error = "Ingresá un número de comprobante válido.";
            SetError(error);
            return false;
        }

        long? docTipoReceptor = null;
        if (!string.IsNullOrWhiteSpace(Cuit))
        {
            // Non-digit characters are stripped, so "20-12345678-9" becomes "20123456789" before
            // the length rules apply.
            string digitos = new string(Cuit.Where(char.IsDigit).ToArray());
            if (digitos.Length == 0)
            {
                error = ObtenerMensajeDocumentoInvalido();
                SetError(error);
                return false;
            }

            if (!TryValidarDocumento(digitos, out string? mensajeDocumento))
            {
                error = mensajeDocumento;
                SetError(error);
                return false;
            }

            // char.IsDigit also accepts non-ASCII decimal digits, which long.TryParse with the
            // invariant culture rejects, so this can still fail after the length check passed.
            if (!long.TryParse(digitos, NumberStyles.Integer, CultureInfo.InvariantCulture, out long cuitValor))
            {
                error = ObtenerMensajeDocumentoInvalido();
                SetError(error);
                return false;
            }

            // The parsed document number is what is stored in docTipoReceptor and passed on.
            docTipoReceptor = cuitValor;
        }

        decimal? importe = null;
        if (!string.IsNullOrWhiteSpace(Importe))
        {
            // Parsed with the current culture and NumberStyles.Number, so the N2 text produced on
            // load reads back: in a culture using '.' for thousands and ',' for decimals,
            // "1.234,50" becomes 1234.50.
            if (!decimal.TryParse(Importe, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal imp))
            {
                error = "Ingresá un importe válido.";
                SetError(error);
                return false;
            }

            // Rounds to two decimals with the default to-even midpoint rule: 10.005 becomes 10.00
            // and 10.015 becomes 10.02.
            importe = Math.Round(imp, 2);
        }

        parsed = new AsociadoParsed(
            _tipoSeleccionado.Codigo,
            ptoVenta,
            numero,
            Fecha,
            docTipoReceptor,
            importe,
            EsPrincipal);

        SetError(null);
        return true;
    }

    /// <summary>
    /// Only fields present in the detail overwrite the row. Each one goes through its setter, so
    /// notifications and onChanged fire once per changed field, and Cuit and the type are left
    /// untouched.
    /// </summary>
    public void ActualizarDesdeConsulta(AfipComprobanteDetalle detalle)
    {
        if (detalle.PuntoVenta.HasValue)
        {
            PuntoVenta = detalle.PuntoVenta.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (detalle.NumeroComprobante.HasValue)
        {
            Numero = detalle.NumeroComprobante.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (detalle.FechaComprobante.HasValue)
        {
            Fecha = detalle.FechaComprobante.Value;
        }

        if (detalle.ImporteTotal.HasValue)
        {
            Importe = detalle.ImporteTotal.Value.ToString("N2", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Public entry to the private Error setter; passing null clears the error.
    /// </summary>
    public void SetError(string? mensaje)
    {
        Error = mensaje;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Length rules by receptor type: CUIT codes need exactly 11 digits, 96 accepts 6 to 8, 99
    /// accepts "0" or 6 to 11, and any other or null type accepts 6 to 11. On failure, error
    /// carries the message for that branch.
    /// </summary>
    private bool TryValidarDocumento(string digitos, out string? error)
    {
        error = null;

        if (EsDocumentoTipoCuit())
        {
            if (digitos.Length == 11)
            {
                return true;
            }

            error = "Ingresá un CUIT válido (11 dígitos).";
            return false;
        }

        if (_docTipoReceptor == 96)
        {
            if (digitos.Length >= 6 && digitos.Length <= 8)
            {
                return true;
            }

            error = "Ingresá un DNI válido (7 u 8 dígitos, sin puntos).";
            return false;
        }

        if (_docTipoReceptor == 99)
        {
            if (digitos == "0")
            {
                return true;
            }

            if (digitos.Length >= 6 && digitos.Length <= 11)
            {
                return true;
            }

            error = "Ingresá un documento válido (solo números, sin puntos).";
            return false;
        }

        if (digitos.Length >= 6 && digitos.Length <= 11)
        {
            return true;
        }

        error = "Ingresá un documento válido (solo números, sin puntos).";
        return false;
    }

    /// <summary>
    /// Message used when the input has no usable digits, chosen by the same receptor-type branches
    /// as TryValidarDocumento.
    /// </summary>
    private string ObtenerMensajeDocumentoInvalido()
    {
        if (EsDocumentoTipoCuit())
        {
            return "Ingresá un CUIT válido (11 dígitos).";
        }

        if (_docTipoReceptor == 96)
        {
            return "Ingresá un DNI válido (7 u 8 dígitos, sin puntos).";
        }

        return "Ingresá un documento válido (solo números, sin puntos).";
    }

    /// <summary>
    /// True only for a non-null type of 80, 86 or 87.
    /// </summary>
    private bool EsDocumentoTipoCuit()
        => _docTipoReceptor.HasValue
            && (_docTipoReceptor.Value == 80 || _docTipoReceptor.Value is >= 86 and <= 87);
}
