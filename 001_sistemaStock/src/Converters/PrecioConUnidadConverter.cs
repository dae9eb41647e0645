using System;
using System.Globalization;
using System.Windows.Data;
using sistemaStock.Helpers;

namespace sistemaStock.Converters
{
    /// <summary>
    /// Construye el string de precio + unidad para listas de artículos:
    ///   convertir=True  → "#,##0 $/kg"
    ///   convertir=False → "#,##0 $"
    /// Parámetro usado por el consumidor = sufijo de unidad ("/kg", "/lt", "/mt"…).
    /// En modo indumentaria NUNCA se muestra "/kg" (la unidad de venta siempre es pieza).
    /// </summary>
    public class PrecioConUnidadConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects values[0] = price and values[1] = whether the item sells by weight; fewer than
        /// two values yields an empty string.
        /// </summary>
        public object Convert(object[] values, Type targetType,
                              object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
                return string.Empty;

            // Null, DBNull or an unconvertible price shows as 0 instead of breaking the binding.
            decimal precio = ToDecimal(values[0]);
            bool    conv  = ToBool(values[1]);

            // En Indumentaria la unidad de venta siempre es pieza, nunca /kg
            if (Settings.Default.ModoIndumentaria)
                conv = false;

            // Without a converter parameter the suffix defaults to "/kg".
            string unidad = conv ? (parameter as string ?? "/kg") : string.Empty;

            var culturaLocal = culture ?? CultureInfo.GetCultureInfo("es-AR");
            string precioFormateado = precio.ToCurrencyClean(culturaLocal);
            // Trims a trailing ",00" so whole prices read "1.500 $/kg" instead of "1.500,00 $/kg";
            // only a comma-decimal format matches this check.
            if (precioFormateado.EndsWith(",00"))
                precioFormateado = precioFormateado[..^3];

            return precioFormateado + unidad;
        }

        public object[] ConvertBack(object value, Type[] targetTypes,
                                    object parameter, CultureInfo culture)
            => throw new NotSupportedException();

        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            try   { return System.Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return 0m; }
        }

        private static bool ToBool(object value)
        {
            if (value is bool b) return b;
            // Numeric flags such as 1 or 0 from the data source count as true or false; anything
            // unconvertible counts as false.
            try   { return System.Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) != 0; }
            catch { return false; }
        }
    }
}
