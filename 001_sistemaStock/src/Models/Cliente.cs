using System.ComponentModel;
using System.Globalization;
using sistemaStock.Helpers;

namespace sistemaStock.Models;

/// <summary>
/// Cliente del comercio (persona física o jurídica por documento).
/// </summary>
public class Cliente : INotifyPropertyChanged
{
    private bool _isSelected;

    public int Id { get; set; }
    public int SucursalId { get; set; } = 1;
    public long? NumeroSucursal { get; set; }
    public string? SucursalCodigo { get; set; }
    public string? TipoDoc { get; set; }
    public string? NroDoc { get; set; }
    public string RazonSocial { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? CondicionIVA { get; set; }
    public string? Domicilio { get; set; }
    public string? Observaciones { get; set; }
    public string? Email { get; set; }
    public string DocumentoDisplay => string.IsNullOrWhiteSpace(NroDoc)
        ? "Sin Documento"
        : $"{TipoDoc ?? "Doc"}: {NroDoc}";

    public string TipoDocDisplay
    {
        get
        {
            // A stored type always wins over inference, even when it does not fit the number.
            if (!string.IsNullOrWhiteSpace(TipoDoc))
                return TipoDoc.Trim();

            if (BusinessRegion.IsUruguay)
            {
                // In Uruguay, a number with no letters or digits gives an empty type. This guard
                // is needed because InferirTipo returns CI for empty input.
                var soloValor = new string((NroDoc ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
                return soloValor.Length == 0
                    ? string.Empty
                    : DocumentosUruguay.InferirTipo(NroDoc);
            }

            // Outside Uruguay the Argentine rule applies: exactly 11 digits means CUIT, and any
            // other non-zero count means DNI, even 3 digits. Separators are ignored, so
            // "20-12345678-9" gives CUIT.
            var soloDigitos = new string((NroDoc ?? string.Empty).Where(char.IsDigit).ToArray());
            if (soloDigitos.Length == 11) return "CUIT";
            return soloDigitos.Length == 0 ? string.Empty : "DNI";
        }
    }
    public decimal? LimiteCredito { get; set; }
    public decimal Saldo { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The event fires only when the value really changes, which avoids redundant UI
            // updates on repeated assignment.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    /// <summary>
    /// Both names show only when both are set and differ. Otherwise RazonSocial is used, with
    /// Nombre as the fallback when RazonSocial is blank.
    /// </summary>
    public string Descripcion => (!string.IsNullOrWhiteSpace(RazonSocial) && !string.IsNullOrWhiteSpace(Nombre) && RazonSocial != Nombre)
        ? $"{RazonSocial} - {Nombre}"
        : (string.IsNullOrWhiteSpace(RazonSocial) ? Nombre : RazonSocial);

    public string IdentificadorSucursal
    {
        get
        {
            // A missing number or a number of zero or less falls back to the global Id.
            if (NumeroSucursal == null || NumeroSucursal.Value <= 0)
                return Id.ToString();

            // The number is padded to six digits, and a branch code is upper-cased as a prefix.
            // Code " ab " with number 42 gives "AB-000042"; numbers above 999999 are not
            // truncated.
            var numero = NumeroSucursal.Value.ToString("000000");
            return string.IsNullOrWhiteSpace(SucursalCodigo)
                ? numero
                : $"{SucursalCodigo!.Trim().ToUpperInvariant()}-{numero}";
        }
    }

    /// <summary>
    /// This shows the same number as IdentificadorSucursal, but without padding or a code, using
    /// invariant culture.
    /// </summary>
    public string NumeroVisibleCliente => NumeroSucursal.GetValueOrDefault() > 0
        ? NumeroSucursal!.Value.ToString(CultureInfo.InvariantCulture)
        : Id.ToString(CultureInfo.InvariantCulture);

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// Tipos, validación y codificación de los documentos válidos en
/// Uruguay: cédula de identidad CI (7 u 8 dígitos), RUT (12 dígitos) y
/// documento extranjero (alfanumérico libre).
/// </summary>
internal static class DocumentosUruguay
{
    public const string Ci = "CI";
    public const string Rut = "RUT";
    public const string Extranjero = "Documento extranjero";

    public static readonly string[] Tipos = [Ci, Rut, Extranjero];

    /// <summary>
    /// Tope de caracteres del documento extranjero.
    /// </summary>
    private const int MaximoDocumentoExtranjero = 20;

    /// <summary>
    /// Devuelve el tipo canónico que coincida con el alias recibido,
    /// o cadena vacía si el alias no corresponde a ningún tipo
    /// soportado por Uruguay (por ejemplo "DNI" de la codificación
    /// de Argentina). Comparación sin distinguir mayúsculas.
    /// </summary>
    public static string NormalizarTipo(string? tipo)
    {
        if (string.IsNullOrWhiteSpace(tipo))
            return string.Empty;

        var limpio = tipo.Trim();
        // A match is only a known alias by name, regardless of case. Input like "ci" returns "CI",
        // and "DNI" returns empty, which TryNormalizar rejects.
        return Tipos.FirstOrDefault(t => string.Equals(t, limpio, StringComparison.OrdinalIgnoreCase))
               ?? string.Empty;
    }

    /// <summary>
    /// Normaliza el número según el tipo de documento: para CI/RUT deja
    /// solo los dígitos; para extranjero acepta letras, números, espacios,
    /// puntos y guiones con máximo 20.
    /// Devuelve false con un mensaje claro para alertar al usuario.
    /// Nunca lanza excepciones.
    /// </summary>
    public static bool TryNormalizar(string? tipo, string? numero, out string normalizado, out string? error)
    {
        normalizado = string.Empty;
        error = null;

        var valor = (numero ?? string.Empty).Trim();
        var tipoCanonico = NormalizarTipo(tipo);

        switch (tipoCanonico)
        {
            case Ci:
            {
                // An input made only of separators, such as "..-", passes this check. The
                // digit-length check below is what rejects it.
                if (valor.Length == 0 || !SoloDigitosYSeparadores(valor))
                {
                    error = "La CI solo admite dígitos (con o sin puntos y guiones).";
                    return false;
                }

                var digitos = SoloDigitos(valor);
                if (digitos.Length is < 7 or > 8)
                {
                    error = "La CI debe tener 7 u 8 dígitos.";
                    return false;
                }

                normalizado = digitos;
                return true;
            }

            case Rut:
            {
                if (valor.Length == 0 || !SoloDigitosYSeparadores(valor))
                {
                    error = "El RUT solo admite dígitos (con o sin puntos y guiones).";
                    return false;
                }

                var digitos = SoloDigitos(valor);
                if (digitos.Length != 12)
                {
                    error = "El RUT debe tener 12 dígitos.";
                    return false;
                }

                normalizado = digitos;
                return true;
            }

            case Extranjero:
            {
                if (valor.Length == 0 || !CaracteresExtranjeroValidos(valor))
                {
                    error = "El documento extranjero solo admite letras, números, espacios, puntos y guiones.";
                    return false;
                }

                // The length limit is checked after upper-casing, and inner spaces, dots and
                // dashes count toward the 20 characters.
                var limpio = valor.ToUpperInvariant();
                if (limpio.Length > MaximoDocumentoExtranjero)
                {
                    error = $"El documento extranjero no puede superar {MaximoDocumentoExtranjero} caracteres.";
                    return false;
                }

                normalizado = limpio;
                return true;
            }

            default:
                error = "Elegí un tipo de documento válido.";
                return false;
        }
    }

    private static bool SoloDigitosYSeparadores(string valor)
        => valor.All(c => char.IsDigit(c) || c == ' ' || c == '-' || c == '.');

    private static bool CaracteresExtranjeroValidos(string valor)
        => valor.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '.');

    /// <summary>
    /// Infiere el tipo uruguayo a partir de un número ya almacenado.
    /// Sirve para mostrar datos existentes sin necesitar que el tipo se
    /// haya guardado aparte: 12 dígitos => RUT, 7/8 dígitos => CI,
    /// cualquier otro contenido => Documento extranjero. Nunca lanza.
    /// </summary>
    public static string InferirTipo(string? numero)
    {
        var valor = (numero ?? string.Empty).Trim();
        // An empty number is reported as CI, so callers that want an empty result must check for
        // it first.
        if (valor.Length == 0)
            return Ci;

        var esNumerico = SoloDigitosYSeparadores(valor);
        var digitos = SoloDigitos(valor);

        if (esNumerico && digitos.Length == 12)
            return Rut;

        // A numeric value of the wrong length, such as 9 digits, falls through to Extranjero.
        if (esNumerico && digitos.Length is >= 7 and <= 8)
            return Ci;

        return Extranjero;
    }

    private static string SoloDigitos(string valor)
        => new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
}

/// <summary>
/// Solicitud para cargar una página de clientes sin construir toda la lista en UI.
/// </summary>
public sealed record ClientesPageRequest
{
    public string Search { get; init; } = string.Empty;
    public int PageNumber { get; init; } = 1;
    public int PageSize { get; init; } = 50;
    /// <summary>
    /// SnapshotId lets later pages be read against the same result set as earlier ones.
    /// </summary>
    public long? SnapshotId { get; init; }
    public string SortKey { get; init; } = "Id";
    public bool Descending { get; init; } = true;
    public IReadOnlyCollection<int> SelectedIds { get; init; } = Array.Empty<int>();
}
