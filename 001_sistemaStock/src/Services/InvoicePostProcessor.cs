using sistemaStock.Models;

namespace sistemaStock.Services;

/// <summary>
/// Completa una factura leída: asocia cada renglón con el producto encontrado en el catálogo,
/// calcula los subtotales que falten y concilia el total impreso.
/// </summary>
internal static class InvoicePostProcessor
{
    /// <param name="matches">Un resultado por renglón, en el orden de <see cref="FacturaCompra.Items"/>.</param>
    public static void Apply(FacturaCompra factura, IReadOnlyList<InvoiceProductMatch> matches, string path, decimal tolerancia)
    {
        ArgumentNullException.ThrowIfNull(factura);
        var items = factura.Items.ToList();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item.Subtotal == 0m && item.Cantidad != 0m && item.Precio != 0m)
                item.Subtotal = Math.Round(item.Cantidad * item.Precio, 2);

            // Los descuentos no son productos: no se asocian al catálogo.
            if (item.EsDescuento)
            {
                item.MatchTipo = string.Empty;
                continue;
            }

            var match = matches != null && i < matches.Count ? matches[i] : null;
            if (match?.Producto != null)
            {
                // El renglón toma el producto del catálogo; el costo lo sigue dando la factura.
                item.Producto = match.Producto.Clone();
                item.MatchTipo = match.Tipo;
            }
            else
            {
                item.MatchTipo = string.Empty;
            }
        }

        if (string.IsNullOrWhiteSpace(factura.Archivo))
            factura.Archivo = path;
        factura.ActualizarConciliacion(tolerancia);
    }
}
