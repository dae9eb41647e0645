/*
 * Immutable records carrying report data as label/value pairs for filters and KPIs, plus typed
 * rows for stock rotation and for sales grouped by name, product units or profit.
 */
namespace sistemaStock.Helpers;

internal sealed record InformePdfFiltro(string Etiqueta, string Valor);

/// <summary>
/// Detalle defaults to null, so a KPI needs only a label and a value.
/// </summary>
internal sealed record InformePdfKpi(string Etiqueta, string Valor, string? Detalle = null);

/// <summary>
/// DiasSinVender is nullable, so a row can hold no day count.
/// </summary>
internal sealed record InformeRotacionPdfFila(string Producto, decimal Stock, bool VentaPorPeso, decimal Vendidos,
    string UltimaVenta, int? DiasSinVender, decimal InmovilizadoVenta, decimal MargenInmovilizado, string Sugerencia);

internal sealed record InformeVentasPdfFilaNombre(string Nombre, int Cantidad, decimal Monto);

internal sealed record InformeVentasPdfFilaProducto(string Producto, string Marca, decimal Unidades);

internal sealed record InformeVentasPdfFilaGanancia(string Producto, string Marca, decimal Ventas, decimal Costo,
    decimal Ganancia, decimal Porcentaje);
