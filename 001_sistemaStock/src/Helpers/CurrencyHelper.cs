using System;
using System.Collections.Generic;

namespace sistemaStock.Helpers;

/// <summary>
/// Conversión de importes en moneda local (pesos) a la moneda de la venta, y códigos de moneda ARCA.
/// </summary>
public static class CurrencyHelper
{
    /// <summary>
    /// True para dólares ("USD" o el código ARCA "DOL"); cualquier otro código es moneda local.
    /// </summary>
    private static bool EsDolar(string? moneda)
    {
        var codigo = (moneda ?? string.Empty).Trim();
        return codigo.Equals("USD", StringComparison.OrdinalIgnoreCase)
            || codigo.Equals("DOL", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Convierte un importe en pesos a la moneda indicada (dividiendo por la cotización), o de esa
    /// moneda a pesos con <paramref name="toLocalCurrency"/> (multiplicando). En moneda local o sin
    /// cotización válida el importe queda igual; siempre se redondea a <paramref name="decimals"/>.
    /// </summary>
    public static decimal ConvertAmount(decimal amount, string? moneda, decimal cotizacion, int decimals = 2, bool toLocalCurrency = false)
    {
        if (!EsDolar(moneda) || cotizacion <= 0m)
            return decimal.Round(amount, decimals, MidpointRounding.AwayFromZero);

        var convertido = toLocalCurrency ? amount * cotizacion : amount / cotizacion;
        return decimal.Round(convertido, decimals, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Suma importes convirtiendo y redondeando cada uno por separado, como se imprimen línea a línea.
    /// Con <paramref name="itemsEnMonedaDestino"/> los importes ya están en la moneda destino y solo se redondean.
    /// </summary>
    public static decimal SumConvertedAmounts(IEnumerable<decimal> amounts, string? moneda, decimal cotizacion, int decimals = 2, bool itemsEnMonedaDestino = false)
    {
        if (amounts is null)
            return 0m;

        decimal total = 0m;
        foreach (var amount in amounts)
        {
            total += itemsEnMonedaDestino
                ? decimal.Round(amount, decimals, MidpointRounding.AwayFromZero)
                : ConvertAmount(amount, moneda, cotizacion, decimals);
        }

        return total;
    }

    /// <summary>
    /// Código de moneda de ARCA: "DOL" para dólares, "PES" para el resto.
    /// </summary>
    public static string ToAfipCurrencyId(string? moneda) => EsDolar(moneda) ? "DOL" : "PES";
}
