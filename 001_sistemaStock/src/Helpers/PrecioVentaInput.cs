using System;

namespace sistemaStock.Helpers;

/// <summary>
/// Reglas puras del ingreso de "precio de venta", sin dependencia de UI (WPF),
/// para que sean testeables sin levantar la Application.
/// </summary>
internal static class PrecioVentaInput
{
    /// <summary>
    /// Parseo FINAL de un precio o porcentaje de venta (NumberParsingHelper). Un sufijo
    /// "%" es ESTRICTO: se recorta el "%" y se parsea el resto como porcentaje sobre el
    /// costo; un "%" suelto (sin dígitos antes) devuelve false sin fallback a precio fijo.
    /// Sin "%": precio fijo directo.
    /// </summary>
    public static bool TryCalcular(string src, decimal costoUnitario, out decimal precioVenta)
    {
        precioVenta = 0;
        if (string.IsNullOrWhiteSpace(src))
        {
            return false;
        }

        src = src.Trim();
        if (src.EndsWith("%", StringComparison.Ordinal))
        {
            if (!NumberParsingHelper.TryParseDecimalFlexible(src.TrimEnd('%').Trim(), out var pct))
            {
                return false;
            }

            // Unlike PrecioRedondeo, this uses Math.Round's default banker's rounding. Example: a
            // cost of 10 with 2.345% gives 10.23, not 10.24. A negative percentage is not
            // rejected.
            precioVenta = Math.Round(costoUnitario * (1m + (pct / 100m)), 2);
            return true;
        }

        // A plain number is taken as is, even if it is zero or negative.
        return NumberParsingHelper.TryParseDecimalFlexible(src, out precioVenta);
    }

    /// <summary>
    /// Forma PARCIAL tolerada durante el tipeo de un precio o porcentaje: solo dígitos,
    /// '.', ',' y un '%' como último carácter (sufijo de porcentaje); el número debe
    /// parsear y no ser negativo. Un '%' sin dígitos se rechaza. Lo que quede al salir
    /// del campo se valida aparte al parsear el valor final.
    /// </summary>
    public static bool EsTextoParcialPermitido(string texto)
    {
        if (string.IsNullOrEmpty(texto))
        {
            // An empty field counts as valid while typing, so the user can clear it.
            return true;
        }

        foreach (var ch in texto)
        {
            if (!char.IsDigit(ch) && ch != '.' && ch != ',' && ch != '%')
            {
                return false;
            }
        }

        var percentIndex = texto.IndexOf('%');
        if (percentIndex >= 0 && percentIndex != texto.Length - 1)
        {
            return false;
        }

        var candidate = texto.TrimEnd('%');
        if (candidate.Length == 0)
        {
            // A "%" on its own is rejected. Text made only of separators goes on to the parse
            // check instead.
            return percentIndex < 0;
        }

        return NumberParsingHelper.TryParseDecimalFlexible(candidate, out var value)
            && value >= 0m;
    }
}
