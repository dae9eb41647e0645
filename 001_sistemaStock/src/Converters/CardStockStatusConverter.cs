using System;
using System.Globalization;
using System.Windows.Data;

namespace sistemaStock.Converters;

/// <summary>
/// Labels a stock amount against its minimum. The minimum comes from the second value when it is a
/// decimal, else from the third when it is an int, else 0.
/// </summary>
public sealed class CardStockStatusConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 3 || values[0] is not decimal actual)
            return "";

        var minimo = values[1] is decimal md ? md : (values[2] is int mi ? (decimal)mi : 0m);

        // The checks run in order, so zero stock with a zero minimum reads "Sin stock", and 5
        // against a minimum of 5 reads "En el mínimo".
        if (actual <= 0m) return "Sin stock";
        if (actual < minimo) return "Bajo mínimo";
        if (actual == minimo) return "En el mínimo";
        return "Disponible";
    }

    public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
