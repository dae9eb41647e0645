/*
 * Classifies a cash-register difference by its sign into one of three state strings, usable
 * directly through Clasificar or as a binding converter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace sistemaStock.Converters
{
    public sealed class CajaDiferenciaEstadoConverter : IValueConverter
    {
        public const string Faltante = "Faltante";
        public const string Sobrante = "Sobrante";
        public const string Neutro = "Neutro";

        public static string Clasificar(decimal diferencia)
        {
            if (diferencia < 0m) return Faltante;
            if (diferencia > 0m) return Sobrante;
            return Neutro;
        }

        /// <summary>
        /// Values that are not boxed decimals, including null, fall back to Neutro instead of
        /// failing; for example -150m gives Faltante and 0m gives Neutro.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is decimal diferencia)
                return Clasificar(diferencia);

            return Neutro;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
