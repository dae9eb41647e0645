/*
 * Keeps bool bindings from passing null in either direction. Null, unset and unreadable values
 * become false, bools pass through, and strings are read with bool.TryParse, which accepts "True"
 * or "false" in any case.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace sistemaStock.Converters;

public sealed class NullableBoolSafeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null || value == DependencyProperty.UnsetValue)
            return false;

        if (value is bool b)
            return b;

        if (value is string s && bool.TryParse(s, out var parsed))
            return parsed;

        return false;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Blank strings also map to false here, so a nullable source receives false instead of
        // null.
        if (value is null || value == DependencyProperty.UnsetValue)
            return false;

        if (value is bool b)
            return b;

        if (value is string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;

            if (bool.TryParse(s, out var parsed))
                return parsed;
        }

        return false;
    }
}
