using System.Globalization;
using System.Text.RegularExpressions;

namespace sistemaStock.Helpers;

internal static class GananciaPrecio
{
    public static decimal GananciaPorUnidad(decimal precioVenta, decimal costoUnitario)
        => precioVenta - costoUnitario;

    public static decimal? PorcentajeSobreCosto(decimal precioVenta, decimal costoUnitario)
        => costoUnitario > 0m ? (precioVenta - costoUnitario) / costoUnitario * 100m : null;

    public static decimal? MargenSobrePrecio(decimal precioVenta, decimal costoUnitario)
        => precioVenta > 0m ? (precioVenta - costoUnitario) / precioVenta * 100m : null;

    /// <summary>
    /// The price is rounded to 2 decimals before rounding up: cost 80 at 25 % gives 100.00.
    /// </summary>
    public static decimal PrecioDesdePorcentaje(decimal costoUnitario, decimal porcentaje, RedondeoPrecio redondeo)
        => RedondearHaciaArriba(Math.Round(costoUnitario * (1m + porcentaje / 100m), 2), redondeo);

    /// <summary>Redondeo comercial: siempre arriba al múltiplo configurado, nunca al más cercano.</summary>
    public static decimal RedondearHaciaArriba(decimal precio, RedondeoPrecio redondeo)
    {
        // Zero, negative prices and Ninguno pass through unchanged, since the enum value is used
        // as the divisor.
        if (redondeo == RedondeoPrecio.Ninguno || precio <= 0m) return precio;
        decimal m = (decimal)redondeo;
        // With A10, 123.40 becomes 130, and an exact multiple such as 120 stays 120.
        return Math.Ceiling(precio / m) * m;
    }

    public static bool VendeABajoCosto(decimal precioVenta, decimal costoUnitario)
        => precioVenta > 0m && costoUnitario > 0m && precioVenta < costoUnitario;

    /// <summary>Costo por unidad a partir del total pagado de un paquete o bulto.</summary>
    public static bool TryCostoDesdePaquete(decimal total, decimal unidades, out decimal costoUnitario)
    {
        costoUnitario = 0m;
        // A zero or negative unit count fails instead of dividing by it; a total of zero is
        // accepted and gives cost 0.
        if (total < 0m || unidades <= 0m) return false;
        costoUnitario = Math.Round(total / unidades, 2);
        return true;
    }

    /// <summary>
    /// Any value other than 10 or 100 falls back to no rounding.
    /// </summary>
    public static RedondeoPrecio ParseRedondeo(int valor) => valor switch
    {
        10  => RedondeoPrecio.A10,
        100 => RedondeoPrecio.A100,
        _   => RedondeoPrecio.Ninguno,
    };

    public static string FormatearImporte(decimal monto)
    {
        // Se quitan los ceros finales de la escala antes de mostrar.
        decimal mostrado = monto / 1.0000000000000000000000000000m;
        // Whole amounts show no decimals, for example 1250 prints as 1.250.
        if (mostrado == decimal.Truncate(mostrado)) return mostrado.ToString("N0", Cultura);

        // La escala real del decimal fija los decimales a mostrar, con un piso de 2.
        int decimales = Math.Max(2, (decimal.GetBits(mostrado)[3] >> 16) & 0xFF);
        return mostrado.ToString("N" + decimales, Cultura);
    }

    private static readonly CultureInfo Cultura = new("es-AR");

    private static readonly Regex AgrupadoEsAr =
        new(@"^[1-9]\d{0,2}(\.\d{3})+(,\d+)?$", RegexOptions.CultureInvariant);

    /// <summary>Importe escrito a mano: admite la forma agrupada es-AR de
    /// <see cref="FormatearImporte"/> (86.032,7826) y, si no coincide, el análisis
    /// flexible (6689.13, 1000.2).</summary>
    public static bool TryParseImporte(string? texto, out decimal valor)
    {
        string limpio = texto?.Trim() ?? string.Empty;
        // Agrupado es-AR: el punto es siempre separador de millares (1.250 son mil
        // doscientos cincuenta, nunca 1,25).
        if (AgrupadoEsAr.IsMatch(limpio) &&
            decimal.TryParse(limpio.Replace(".", string.Empty).Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out valor))
            return true;
        return NumberParsingHelper.TryParseDecimalFlexible(texto, out valor);
    }

    /// <summary>Monto en valor absoluto, redondeado a 2 decimales, con separadores
    /// de la cultura es-AR.</summary>
    public static string FormatearMonto(decimal monto)
        => "$ " + FormatearImporte(Math.Round(Math.Abs(monto), 2, MidpointRounding.AwayFromZero));

    /// <summary>
    /// One decimal at most: 12.34 shows as "12,3 %" and 12 as "12 %".
    /// </summary>
    public static string FormatearPorcentaje(decimal porcentaje)
        => Math.Round(porcentaje, 1).ToString("0.#", Cultura) + " %";
}
