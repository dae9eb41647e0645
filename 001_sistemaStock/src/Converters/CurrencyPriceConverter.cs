/*
 * Builds a price label from three bound values: currency code, USD rate and price in pesos. USD
 * prices are converted with CurrencyHelper at two decimals and get a "USD" suffix. An empty or
 * local code shows the peso price in the local culture, and any other code shows a fixed message.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using sistemaStock.Helpers;

namespace sistemaStock.Converters
{
    public class CurrencyPriceConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var moneda = values[0] as string ?? string.Empty;
            // Values that are not boxed decimals become null here and then count as 0. For USD, a
            // zero rate produces the missing-rate message.
            var rawCotizacion = values[1] as decimal?;
            var rawPrecioPesos = values[2] as decimal?;

            var cotizacion = rawCotizacion ?? 0m;
            var precioPesos = rawPrecioPesos ?? 0m;

            if (CurrencyFormatter.IsUsdCurrency(moneda))
            {
                // Cotización USD = 0 significa "no cargada": se marca explícitamente
                // en lugar de mostrar un precio 0.
                if (cotizacion <= 0m)
                    return "Sin cotización USD";
                var precioOriginal = CurrencyHelper.ConvertAmount(precioPesos, moneda, cotizacion, 2);
                return $"{CurrencyFormatter.FormatNumber(precioOriginal)} USD";
            }

            if (string.IsNullOrWhiteSpace(moneda) || CurrencyFormatter.IsLocalCurrency(moneda))
            {
                return precioPesos.ToCurrencyClean(CurrencyFormatter.LocalCulture);
            }

            return "Moneda no compatible";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
