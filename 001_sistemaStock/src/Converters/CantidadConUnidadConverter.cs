/*
 * Formats a quantity from two bound values, the amount and a sell-by-weight flag, with the unit
 * suffix taken from the converter parameter. Weight amounts go through PesoHelper.Format, and
 * other amounts get grouped integer or two-decimal formatting. Clothing mode forces the non-weight
 * path, and any conversion failure falls back to the value's plain text.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using sistemaStock.Helpers;

namespace sistemaStock.Converters
{
    public class CantidadConUnidadConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2)
                return string.Empty;

            var valueObj = values[0];
            var ventaPorPeso = ToBoolean(values[1]);

            // En Indumentaria la unidad de venta siempre es pieza → mostrar entero
            if (Settings.Default.ModoIndumentaria)
                ventaPorPeso = false;

            if (valueObj is IConvertible)
            {
                try
                {
                    var cantidad = System.Convert.ToDecimal(valueObj, CultureInfo.InvariantCulture);
                    var unidad = parameter as string ?? string.Empty;

                    string formatted;
                    // Only an exact "kg" parameter lets PesoHelper add the suffix itself. Any
                    // other unit is appended here: directly when it starts with a space or slash,
                    // as "/lt" does, and after a space otherwise, so "lt" becomes " lt".
                    if (ventaPorPeso)
                    {
                        var esKilogramo = unidad.Trim() == "kg";
                        formatted = PesoHelper.Format(cantidad, ventaPorPeso: true, incluirSufijo: esKilogramo);

                        if (!esKilogramo && !string.IsNullOrEmpty(unidad))
                        {
                            if (unidad.StartsWith(" ") || unidad.StartsWith("/"))
                                formatted += unidad;
                            else
                                formatted += " " + unidad;
                        }
                    }
                    else
                    {
                        var cultura = culture ?? CultureInfo.GetCultureInfo("es-AR");
                        // Whole amounts drop decimals, so in es-AR 3m gives "3" and 1234.5m gives
                        // "1.234,50".
                        string formatoUnidad = Math.Abs(cantidad % 1m) < 0.0001m ? "#,##0" : "#,##0.00";
                        formatted = cantidad.ToString(formatoUnidad, cultura);
                    }

                    return formatted;
                }
                catch
                {
                    // continúa al final si la conversión no es válida
                }
            }

            return valueObj?.ToString() ?? string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Non-bool flags count as true when they convert to a non-zero integer, and as false when
        /// they cannot convert.
        /// </summary>
        private static bool ToBoolean(object value)
        {
            if (value is bool b)
                return b;

            try
            {
                return System.Convert.ToInt32(value) != 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
