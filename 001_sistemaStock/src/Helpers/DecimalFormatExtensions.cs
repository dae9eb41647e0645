using System;
using System.Globalization;

namespace sistemaStock.Helpers;

/// <summary>
/// Formato monetario sin ceros decimales innecesarios.
/// </summary>
public static class DecimalFormatExtensions
{
    /// <summary>
    /// Importe con el símbolo de moneda de la cultura: sin decimales si es entero ("$ 1.500"),
    /// con dos si no ("$ 1.500,50"). Sin cultura se usa la actual.
    /// </summary>
    public static string ToCurrencyClean(this decimal value, CultureInfo? culture = null)
    {
        var cultura = culture ?? CultureInfo.CurrentCulture;
        var redondeado = decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        var formato = redondeado == decimal.Truncate(redondeado) ? "C0" : "C2";
        return redondeado.ToString(formato, cultura);
    }
}
