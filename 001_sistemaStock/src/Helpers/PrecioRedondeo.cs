/*
 * Rounds prices to two decimals and applies price changes by a fixed amount or a percentage. When
 * typed text is parsed, a trailing "%" makes the value relative to the current price.
 */
using System;

namespace sistemaStock.Helpers;

public static class PrecioRedondeo
{
    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal Redondear(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    public static bool PorcentajeDejaPrecioPositivo(decimal porcentajeConSigno)
    {
        return porcentajeConSigno > -100m;
    }

    /// <summary>
    /// For a non-positive result, nuevo is set to 0 and true is returned only if the current price
    /// was already non-positive. For example, 50 minus 60 by amount gives 0 and false.
    /// </summary>
    public static bool TryAjustar(decimal precioActual, decimal valor, bool porMonto, bool incrementar, out decimal nuevo)
    {
        decimal raw;
        if (porMonto)
        {
            raw = precioActual + (incrementar ? valor : -valor);
        }
        else
        {
            var delta = incrementar ? valor : -valor;
            raw = precioActual * (1m + delta / 100m);
        }

        nuevo = Redondear(raw);
        if (nuevo > 0m)
        {
            return true;
        }

        nuevo = 0m;
        return precioActual <= 0m;
    }

    public static bool TryParseValor(string? text, out decimal value)
    {
        return NumberParsingHelper.TryParseDecimalFlexible(text?.Trim(), out value);
    }

    /// <summary>
    /// With a current price of 200, "10%" gives 220, "-150%" is rejected, "250" gives 250, and "0"
    /// returns false.
    /// </summary>
    public static bool TryParseNuevoPrecio(string? text, decimal precioActual, out decimal nuevo)
    {
        nuevo = 0m;
        var s = (text ?? string.Empty).Trim();
        if (s.Length == 0)
        {
            return false;
        }

        if (s.EndsWith('%'))
        {
            if (!TryParseValor(s.TrimEnd('%'), out var pct) || !PorcentajeDejaPrecioPositivo(pct))
            {
                return false;
            }

            nuevo = Redondear(precioActual * (1m + pct / 100m));
            return nuevo > 0m;
        }

        if (!TryParseValor(s, out var absolute))
        {
            return false;
        }

        nuevo = absolute;
        return nuevo > 0m;
    }
}
