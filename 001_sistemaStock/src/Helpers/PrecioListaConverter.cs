using System;
using System.Globalization;
using System.Windows.Data;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Resuelve el precio de venta para la lista activa del detalle.
/// Values = [Producto, ListaActiva]; usa la Lista 1 si el segundo no es un entero.
/// ConverterParameter: formato numerico (ej. "N2", "#,##0.00").
/// </summary>
public sealed class PrecioListaConverter : IMultiValueConverter
{
    /// <summary>
    /// The culture is fixed, so the digit grouping and decimal separator do not depend on the
    /// binding's culture.
    /// </summary>
    private static readonly CultureInfo Cultura = new("es-AR");

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2 || values[0] is not Producto producto)
        {
            return string.Empty;
        }

        // Any non-int value, such as null or an unset binding, falls back to list 1.
        var listaId = values[1] is int id ? id : 1;
        var precio = PrecioListaHelper.GetPrecioVenta(producto, listaId);
        // A null or empty parameter falls back to two decimals with grouping.
        var format = parameter is string { Length: > 0 } texto ? texto : "#,##0.00";

        return precio.ToString(format, Cultura);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
