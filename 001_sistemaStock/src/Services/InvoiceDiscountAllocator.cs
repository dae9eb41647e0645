using sistemaStock.Models;

namespace sistemaStock.Services;

/// <summary>
/// Reparte los renglones de descuento de una factura de compra sobre el costo de sus productos.
/// </summary>
internal static class InvoiceDiscountAllocator
{
    /// <summary>
    /// Factor por el que se multiplica el costo de cada producto: (productos − descuentos) /
    /// productos. 1 sin descuentos; null si los descuentos igualan o superan a los productos.
    /// </summary>
    public static decimal? CostFactor(IEnumerable<FacturaCompraItem> items)
    {
        var lineas = items?.Where(i => i != null).ToList() ?? new List<FacturaCompraItem>();
        var productos = lineas.Where(i => !i.EsDescuento).Sum(i => i.Subtotal);
        var descuentos = lineas.Where(i => i.EsDescuento).Sum(i => Math.Abs(i.Subtotal));
        if (descuentos == 0m)
            return 1m;
        if (productos <= 0m || descuentos >= productos)
            return null;
        return (productos - descuentos) / productos;
    }
}
