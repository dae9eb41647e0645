using System;
using System.Globalization;
using System.Windows.Data;

namespace sistemaStock.Converters;

/// <summary>
/// Compara un valor string contra el parámetro y devuelve <c>true</c> si son iguales
/// (sin distinguir mayúsculas). De vuelta, un <c>true</c> devuelve el parámetro; cualquier otro
/// valor no toca la fuente.
///
/// Ejemplo:
/// <code>
/// &lt;RadioButton IsChecked="{Binding Amount,
///         Converter={StaticResource StringEqualsToBool},
///         ConverterParameter='Enero', Mode=OneWay}"
///         Command="{Binding AccountingCommand, Mode=OneTime}"
///         CommandParameter="Enero" /&gt;
/// </code>
/// </summary>
public sealed class StringEqualsToBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null on either side never matches, so a RadioButton bound to a null value shows
        // unchecked.
        if (value == null || parameter == null) return false;
        // Both sides go through ToString, so a non-string value such as an enum is compared by its
        // text.
        return string.Equals(value.ToString(), parameter.ToString(),
            StringComparison.OrdinalIgnoreCase);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a check sets the value; an uncheck returns DoNothing, so clearing one RadioButton
        // never blanks the shared source.
        if (value is bool b && b && parameter != null)
            return parameter.ToString() ?? Binding.DoNothing;
        return Binding.DoNothing;
    }
}
