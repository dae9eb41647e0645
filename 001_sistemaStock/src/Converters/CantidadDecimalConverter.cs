/*
 * Formats quantities for display and parses typed quantities back, as either a single-value or a
 * multi-value converter. The single-value members wrap their argument and delegate to the
 * multi-value ones, so they always format as a unit amount. Input is parsed with
 * NumberParsingHelper and normalized with PesoHelper.AjustarAPeso before it reaches the source.
 */
using sistemaStock.Helpers;
using System;
using System.Globalization;
using System.Windows.Data;

namespace sistemaStock.Converters;

/// <summary>
/// Converter que formatea cantidad decimal según si la venta es por peso.
/// </summary>
public class CantidadDecimalConverter : IValueConverter, IMultiValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Convert(new[] { value }, targetType, parameter, culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var values = ConvertBack(value, new[] { targetType }, parameter, culture);
        return values.Length > 0 ? values[0] : Binding.DoNothing;
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length == 0)
            return string.Empty;

        var cultura = culture ?? CultureInfo.CurrentCulture;
        // The second value is the optional sell-by-weight flag. An amount that cannot be read,
        // such as null, shows as empty text.
        bool ventaPorPeso = values.Length > 1 && ToBoolean(values[1]);
        if (!TryGetDecimal(values[0], out var cantidad))
            return string.Empty;

        return FormatCantidad(cantidad, ventaPorPeso, cultura);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        // Every slot starts as Binding.DoNothing, so only the first target receives a value and
        // sources behind unusable text keep their current value.
        var results = InitializeResults(targetTypes.Length);
        if (value is not string raw)
            return results;

        var trimmed = raw.Trim();
        // Cleared text defaults the quantity to 1. Text that does not parse, or that gives zero or
        // a negative amount, is ignored.
        if (string.IsNullOrEmpty(trimmed))
        {
            if (results.Length > 0)
                results[0] = 1m;
            return results;
        }

        if (!NumberParsingHelper.TryParseCantidad(trimmed, out var cantidad) || cantidad <= 0m)
            return results;

        cantidad = PesoHelper.AjustarAPeso(cantidad);
        if (results.Length > 0)
            results[0] = cantidad;

        return results;
    }

    private static object[] InitializeResults(int length)
    {
        if (length <= 0)
            return Array.Empty<object>();

        var results = new object[length];
        for (var i = 0; i < results.Length; i++)
            results[i] = Binding.DoNothing;
        return results;
    }

    private static bool TryGetDecimal(object value, out decimal cantidad)
    {
        switch (value)
        {
            case decimal decimalValue:
                cantidad = decimalValue;
                return true;
            // Other convertible values are read with the invariant culture, so the string "1.5"
            // means one and a half. A failed conversion reports false.
            case IConvertible convertible:
                try
                {
                    cantidad = System.Convert.ToDecimal(convertible, CultureInfo.InvariantCulture);
                    return true;
                }
                catch
                {
                    break;
                }
        }

        cantidad = default;
        return false;
    }

    private static bool ToBoolean(object value)
    {
        if (value is bool bValue)
            return bValue;

        if (value is IConvertible convertible)
        {
            try
            {
                return System.Convert.ToInt32(convertible, CultureInfo.InvariantCulture) != 0;
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    private static string FormatCantidad(decimal cantidad, bool ventaPorPeso, CultureInfo culture)
    {
        var normalizada = PesoHelper.AjustarAPeso(cantidad);

        // Weight amounts show up to three decimals with trailing zeros dropped, so a normalized
        // 1.25 prints as "1,25" in es-AR.
        if (ventaPorPeso)
        {
            int decimales = Math.Max(0, 3);
            string formatoPeso = decimales == 0
                ? "#,##0"
                : "#,##0." + new string('#', decimales);
            return normalizada.ToString(formatoPeso, culture);
        }

        // Amounts within the tolerance of a whole number print without decimals; others show up to
        // two, so 2.5 prints as "2,5" in es-AR.
        string formatoUnidad = Math.Abs(normalizada % 1m) < 0.0000001m
            ? "#,##0"
            : "#,##0.##";
        return normalizada.ToString(formatoUnidad, culture);
    }
}
