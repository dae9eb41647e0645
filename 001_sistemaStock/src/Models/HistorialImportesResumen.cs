using System;

namespace sistemaStock.Models;

/// <summary>
/// Desglose de importes de un ticket/NC/ND para el resumen del popup.
/// </summary>
public sealed class HistorialImportesResumen
{
    /// <summary>Neto de productos (ventas)/líneas (NC/ND), redondeado a 2 decimales.</summary>
    public decimal Subtotal { get; private set; }

    /// <summary>Descuentos, en valor absoluto.</summary>
    public decimal Descuentos { get; private set; }

    /// <summary>Recargos, en valor absoluto.</summary>
    public decimal Recargos { get; private set; }

    /// <summary>
    /// Distribuye un importe de línea según su artículo:
    /// "Descuento" y "Recargo" se acumulan en valor absoluto, el resto es producto.
    /// </summary>
    public void Add(decimal importe, string? articulo)
    {
        // Each line is rounded before it is added, so the totals are sums of rounded lines. For
        // example, 1.005 becomes 1.01 and -0.125 becomes -0.13 (midpoints move away from zero).
        var r = decimal.Round(importe, 2, MidpointRounding.AwayFromZero);
        // The match ignores case. A null or any other article text counts as product and goes to
        // Subtotal with its sign kept. Discount and surcharge lines are added as positive values,
        // whatever their sign.
        if (string.Equals(articulo, "Descuento", StringComparison.OrdinalIgnoreCase))
            Descuentos += Math.Abs(r);
        else if (string.Equals(articulo, "Recargo", StringComparison.OrdinalIgnoreCase))
            Recargos += Math.Abs(r);
        else
            Subtotal += r;
    }
}
