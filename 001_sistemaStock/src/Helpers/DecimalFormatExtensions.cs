using System.Globalization;

namespace sistemaStock.Helpers
{
    public static class DecimalFormatExtensions
    {
        /// <summary>
        /// Importe en formato moneda de la cultura (la local si no se indica), con espacios normales
        /// en lugar de los no separables que usa .NET.
        /// </summary>
        public static string ToCurrencyClean(this decimal value, CultureInfo? culture = null)
        {
            return value.ToString("C2", culture ?? CurrencyFormatter.LocalCulture)
                .Replace('\u00A0', ' ')
                .Replace('\u202F', ' ');
        }
    }
}
