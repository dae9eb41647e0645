/*
 * Sums the suggested quantities and estimated costs of replenishment items, keeping units and
 * kilograms apart, and groups items under an optional title with their subtotal.
 */
namespace sistemaStock.Helpers;

using sistemaStock.Models;


using ClosedXML.Excel;

using Microsoft.Win32;

internal sealed record ReposicionTotales(decimal Unidades, decimal Kg, decimal Costo, int SinCosto)
{
    /// <summary>
    /// Sugerido goes to kg or units by the weight flag. An item with no cost estimate counts in
    /// SinCosto only when something is suggested for it.
    /// </summary>
    public static ReposicionTotales De(IEnumerable<ReposicionItem> items)
    {
        decimal unidades = 0m;
        decimal kg = 0m;
        decimal costo = 0m;
        var sinCosto = 0;

        foreach (var item in items)
        {
            if (item.VentaPorPeso)
            {
                kg += item.Sugerido;
            }
            else
            {
                unidades += item.Sugerido;
            }

            if (item.CostoEstimado is not null)
            {
                costo += item.CostoEstimado.Value;
            }
            else if (item.Sugerido > 0)
            {
                sinCosto++;
            }
        }

        return new ReposicionTotales(unidades, kg, costo, sinCosto);
    }

    /// <summary>Cantidad sugerida en la unidad correcta, como se muestra en el informe.</summary>
    public string Texto()
    {
        var u = InformesExportPdfService.FormatearCantidad(Unidades) + " u";
        var k = InformesExportPdfService.FormatearCantidad(Kg) + " kg";
        // Both totals positive gives "u + kg"; only kg gives kg; otherwise the units text, even
        // when both are zero.
        return Unidades > 0m && Kg > 0m ? $"{u} + {k}"
            : Kg > 0m ? k
            : u;
    }
}

internal sealed class ReposicionGrupo
{
    public ReposicionGrupo(string? titulo, IReadOnlyList<ReposicionItem> items)
    {
        Titulo = titulo;
        Items = items;
        // The subtotal is computed once, from the list passed in.
        Subtotal = ReposicionTotales.De(items);
    }

    public string? Titulo { get; }
    public IReadOnlyList<ReposicionItem> Items { get; }
    public ReposicionTotales Subtotal { get; }
}
