using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace sistemaStock.Helpers;

/// <summary>
/// Draws the sale's ticket graphic (a PNG image) at the foot of a thermal ticket.
/// </summary>
public static class GraficoTicketExtensions
{
    /// <summary>
    /// The image is centred at the paper width minus a 4 mm margin, with a space of half a line
    /// above it; without an image nothing is drawn.
    /// </summary>
    public static void RenderGraficoTicket(this IContainer container, byte[]? grafico, float anchoPapelMm, float fontPt)
    {
        if (grafico is not { Length: > 0 })
            return;

        container.PaddingTop(fontPt / 2f)
            .AlignCenter()
            .Width(System.Math.Max(10f, anchoPapelMm - 4f), Unit.Millimetre)
            .Image(grafico)
            .FitWidth();
    }
}
