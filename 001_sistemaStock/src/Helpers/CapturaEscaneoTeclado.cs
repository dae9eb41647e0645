using System.Text;

namespace sistemaStock.Helpers;

/// <summary>
/// Acumula la ráfaga de teclas producida por un lector de código de barras
/// (HID keyboard wedge) hasta recibir su Enter terminador.
///
/// Cuando el gap entre teclas supera <see cref="IntervaloMaximoEntreTeclasMs"/>
/// se considera que el buffer quedó contaminado y se descarta. Las reglas
/// viven en esta clase para poder probarlas sin levantar la ventana de venta.
/// </summary>
internal sealed class CapturaEscaneoTeclado
{
    /// <summary>
    /// Largo mínimo de un código aceptable; los códigos de menos de 4
    /// caracteres solo se aceptan si combinan letras y dígitos.
    /// </summary>
    internal const int LongitudMinimaCodigo = 2;

    /// <summary>
    /// Intervalo máximo entre teclas de una misma ráfaga.
    /// </summary>
    internal const int IntervaloMaximoEntreTeclasMs = 300;

    internal bool Vacia => _buffer.Length == 0;

    internal int Longitud => _buffer.Length;

    internal DateTime UltimaTeclaUtc => _ultimaTeclaUtc;

    /// <summary>
    /// Anota un carácter recibido en <paramref name="ahora"/>. Si el gap con la
    /// tecla anterior supera el máximo, el buffer se vacía antes de anotarlo.
    /// Los caracteres de control no se anotan.
    /// </summary>
    internal bool RegistrarCaracter(char caracter, DateTime ahora)
    {
        // Control characters such as Enter or Tab are not stored; the caller must call Cerrar when
        // the terminator arrives.
        if (char.IsControl(caracter))
            return false;

        // The gap is only checked when something is already buffered, so the first key of a burst
        // is never discarded.
        if (_buffer.Length > 0 && _ultimaTeclaUtc != DateTime.MinValue)
        {
            var gap = (ahora - _ultimaTeclaUtc).TotalMilliseconds;
            // A gap of exactly 300 ms is still the same burst; only a longer gap starts over.
            if (gap > IntervaloMaximoEntreTeclasMs)
            {
                // Only the earlier characters are dropped; the current character starts the new
                // burst.
                _buffer.Clear();
            }
        }

        _ultimaTeclaUtc = ahora;
        _buffer.Append(caracter);
        return true;
    }

    /// <summary>
    /// Cierra la captura al llegar la tecla terminadora.
    /// Devuelve el contenido acumulado y recortado si es utilizable; si no, <c>null</c>.
    /// El buffer se vacía siempre al cerrar, aceptado o no.
    /// </summary>
    internal string? Cerrar() => Cerrar(out _);

    /// <summary>
    /// Cierra la captura y, si el contenido no se acepta como código de barras,
    /// informa qué se descartó en <paramref name="descartado"/>.
    /// </summary>
    internal string? Cerrar(out string? descartado)
    {
        var valor = _buffer.ToString().Trim();
        // The buffer is cleared before validating, so a rejected code never mixes into the next
        // scan.
        Limpiar();
        if (EsUtilizable(valor))
        {
            descartado = null;
            return valor;
        }

        descartado = valor;
        return null;
    }

    internal static bool EsUtilizable(string? codigo)
    {
        var v = (codigo ?? string.Empty).Trim();
        // Four or more characters are always accepted, whatever they contain.
        if (v.Length >= 4)
            return true;

        // Los códigos cortos solo se aceptan si mezclan letras y dígitos.
        if (v.Length < LongitudMinimaCodigo)
            return false;

        bool hasLetter = false;
        bool hasDigit = false;
        foreach (var c in v)
        {
            hasLetter |= char.IsLetter(c);
            hasDigit |= char.IsDigit(c);
        }

        // Two or three characters pass only with at least one letter and one digit, e.g. "A1"
        // passes and "12" fails.
        return hasLetter & hasDigit;
    }

    internal void Limpiar()
    {
        _buffer.Clear();
        _ultimaTeclaUtc = DateTime.MinValue;
    }

    private readonly StringBuilder _buffer = new();
    private DateTime _ultimaTeclaUtc = DateTime.MinValue;
}
