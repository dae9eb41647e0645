/*
 * Exception raised when stock cannot cover a request. It keeps the product data and the available
 * and requested amounts as properties, and builds a readable message from them before the fields
 * are set.
 */
using System;
using System.Globalization;

namespace sistemaStock.Helpers;

public class StockInsuficienteException : InvalidOperationException
{
    public int ProductoId { get; }
    public string Articulo { get; }
    public string? Marca { get; }
    public string? Talle { get; }
    public string? Color { get; }
    public decimal Disponible { get; }
    public decimal Solicitud { get; }

    public StockInsuficienteException(int productoId, string articulo, string? marca, string? talle, string? color, decimal disponible, decimal solicitud)
        : base(ConstruirMensaje(articulo, marca, talle, color, disponible, solicitud))
    {
        ProductoId = productoId;
        Articulo = articulo;
        Marca = marca;
        Talle = talle;
        Color = color;
        Disponible = disponible;
        Solicitud = solicitud;
    }

    private static string ConstruirMensaje(string articulo, string? marca, string? talle, string? color, decimal disponible, decimal solicitud)
    {
        // A null articulo becomes "Producto", and blank marca, talle or color are left out, so the
        // identifier only lists the parts that exist.
        var identificador = articulo ?? "Producto";
        if (!string.IsNullOrWhiteSpace(marca)) identificador += $" · {marca}";
        if (!string.IsNullOrWhiteSpace(talle))
        {
            identificador += $" · {VariantModeHelper.GetAttribute1Label((sistemaStock.Models.Producto?)null)} {talle}";
        }
        if (!string.IsNullOrWhiteSpace(color))
        {
            identificador += $" · {VariantModeHelper.GetAttribute2Label((sistemaStock.Models.Producto?)null)} {color}";
        }

        var cultura = CultureInfo.GetCultureInfo("es-AR");
        // Prints the value in es-AR format with three decimals, then drops trailing zeros and the
        // comma. For example, 2.5 becomes "2,500" and then "2,5", and 3 becomes "3,000" and then
        // "3". Solicitud is stored but never appears in the message.
        var formatoDisponible = disponible.ToString("N3", cultura).TrimEnd('0').TrimEnd(',');
        if (string.IsNullOrEmpty(formatoDisponible))
        {
            formatoDisponible = "0";
        }

        return $"No hay stock suficiente para '{identificador}'. Disponible: {formatoDisponible}.";
    }
}
