/*
 * Immutable row records for a sales report: totals per payment method, unsold products, and
 * individual notes.
 */
namespace sistemaStock.Helpers;

internal sealed record InformeVentasPdfFilaMetodoPago(string Metodo, int Cantidad, decimal Total);

internal sealed record InformeVentasPdfFilaSinVenta(string Producto, string Marca, string Categoria, decimal Stock, bool VentaPorPeso, decimal Precio);

/// <summary>
/// Fecha is a string, so dates arrive already formatted; only Total stays numeric.
/// </summary>
internal sealed record InformeVentasPdfFilaNota(
    string Fecha,
    string Tipo,
    string Modo,
    string NumeroFiscal,
    string NumeroInterno,
    string Estado,
    decimal Total);
