/*
 * Formats numeric amounts as currency text with ToCurrencyClean and parses edited text back into a
 * decimal. Cultura picks the culture instead of the binding's culture: the business region's local
 * culture once the region is configured, es-AR before that.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using sistemaStock.Helpers;

namespace sistemaStock.Converters;

/// <summary>
/// Convierte una cantidad numérica en texto monetario sin ceros decimales innecesarios.
/// </summary>
public sealed class CurrencyCleanConverter : IValueConverter
{
    private static readonly CultureInfo CulturaArs = CultureInfo.GetCultureInfo("es-AR");
    private static readonly object DependencyProperty_UnsetValue = DependencyProperty.UnsetValue;

    private static CultureInfo Cultura()
    {
        // Si la región del negocio no está configurada, se usa la cultura es-AR.
        if (!BusinessRegion.IsConfigured)
            return CulturaArs;

        return CurrencyFormatter.LocalCulture;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null and unset values show as empty. Decimal, double and int amounts are converted to
        // decimal and formatted, and non-blank strings pass through unchanged.
        if (value is null || ReferenceEquals(value, DependencyProperty_UnsetValue))
            return string.Empty;

        if (value is decimal m)
            return m.ToCurrencyClean(Cultura());

        if (value is double d)
            return ((decimal)d).ToCurrencyClean(Cultura());

        if (value is int i)
            return ((decimal)i).ToCurrencyClean(Cultura());

        if (value is string s && !string.IsNullOrWhiteSpace(s))
            return s;

        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string s || string.IsNullOrWhiteSpace(s))
            return Binding.DoNothing;

        // The "$" and "USD" markers, in any case, are stripped before parsing, so "USD 1.234,50"
        // reaches the parser as "1.234,50". Blank or unparsable text leaves the source unchanged.
        var limpio = s.Replace("$", string.Empty)
                      .Replace("USD", string.Empty, StringComparison.OrdinalIgnoreCase)
                      .Trim();

        return NumberParsingHelper.TryParseDecimalFlexible(limpio, out var parsed)
            ? parsed
            : Binding.DoNothing;
    }
}
