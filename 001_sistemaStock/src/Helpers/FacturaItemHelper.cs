using sistemaStock.Models;

namespace sistemaStock.Helpers;

public static class FacturaItemHelper
{
    /// <summary>
    /// Calcula precio unitario y subtotal por ítem. El descuento global y el impuesto de
    /// cierre se prorratean con <see cref="IvaCalculationHelper"/>.
    /// </summary>
    public static IReadOnlyList<ItemProrrateado> Prorratear(
        IEnumerable<VentaItem> items,
        decimal descuentoGlobal,
        decimal totalFinal)
    {
        if (items is null) throw new ArgumentNullException(nameof(items));

        var lista = items.ToList();
        // An empty list returns before the closing-tax math and the IVA helper are reached, so
        // neither sees zero lines.
        if (lista.Count == 0) return Array.Empty<ItemProrrateado>();

        // Si el total final supera la suma de subtotales menos el descuento, la
        // diferencia se prorratea como impuesto de cierre.
        decimal totalSubtotales = lista.Sum(it => it.Total);
        decimal descuento       = Math.Max(0, descuentoGlobal);
        decimal impuestoCierre  = 0m;
        if (totalSubtotales > 0m)
        {
            decimal baseConIvaAlta = Math.Max(0m, totalSubtotales - descuento);
            // Only an excess over the discounted base becomes closing tax; a final total below the
            // base is never turned into a negative adjustment.
            if (totalFinal > baseConIvaAlta)
                impuestoCierre = totalFinal - baseConIvaAlta;
        }

        var iva = IvaCalculationHelper.Calcular(
            lista.Select(it => new IvaCalculationHelper.LineaInput(
                                   it.Cantidad, it.PrecioVenta, it.AlicuotaIva)).ToList(),
            descuento,
            impuestoCierre);

        // El subtotal de cada línea se redondea a 2 decimales y el unitario se deriva
        // dividiéndolo por la cantidad.
        var resultado = new List<ItemProrrateado>(lista.Count);
        for (int i = 0; i < lista.Count; i++)
        {
            var it = lista[i];
            // Lines are matched to the IVA result by index, so the order of the input list must be
            // kept.
            decimal tiItem = Math.Round(iva.Lineas[i].TotalConIva, 2, MidpointRounding.AwayFromZero);
            // A zero quantity yields a unit price of 0 instead of dividing by zero.
            decimal unit = it.Cantidad == 0m
                ? 0m
                : Math.Round(tiItem / it.Cantidad, 2, MidpointRounding.AwayFromZero);
            resultado.Add(new ItemProrrateado(it, unit, tiItem));
        }

        return resultado;
    }

    public sealed record ItemProrrateado(VentaItem Item, decimal PrecioUnitarioConAjuste, decimal SubtotalConAjuste);
}
