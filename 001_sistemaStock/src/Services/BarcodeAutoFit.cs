namespace sistemaStock.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

/// <summary>
/// Achica una etiqueta que no entra en la celda de la grilla antes de imprimir.
///
/// Se busca la escala más alta a la que la etiqueta entra sola en su celda: arranca en 100%
/// —no se toca nada que ya anda— y encoge lo necesario, o agranda hasta <see cref="MaxScale"/>
/// si sobra lugar.
///
/// La escala se aplica a los tamaños de letra de los bloques y a la altura del código de
/// barras, y después se vuelve a medir la etiqueta.
/// </summary>
public static class BarcodeAutoFit
{
    /// <summary>Escala más chica que se prueba.</summary>
    public const double MinScale = 0.2;

    /// <summary>Escala más grande que se prueba.</summary>
    public const double MaxScale = 8.0;

    /// <summary>Pasos de la búsqueda binaria.</summary>
    private const int Steps = 10;

    /// <summary>
    /// La escala más alta que el contenido entrega sin que nada se desborde, o <c>null</c> si
    /// ni <see cref="MinScale"/> alcanza.
    /// </summary>
    public static double? FindScale(Func<double, bool> fits)
    {
        // The search assumes fits is monotonic: if a scale fits, every smaller one does too.
        // Otherwise the bisection can settle on a wrong boundary.
        ArgumentNullException.ThrowIfNull(fits);

        double lo, hi;
        // Testing 100% first keeps the search on the side of the current size, so a label that
        // already fits is never shrunk.
        if (fits(1.0))
        {
            // Plenty of room: this skips the search and returns the top scale straight away.
            if (fits(MaxScale))
                return MaxScale;

            lo = 1.0;
            hi = MaxScale;
        }
        else
        {
            // Even the smallest scale overflows, so no scale can help and the caller gets null.
            if (!fits(MinScale))
                return null;

            lo = MinScale;
            hi = 1.0;
        }

        // Ten halvings narrow the range by a factor of 1024: about 0.0068 between 1 and 8, or
        // about 0.00078 between 0.2 and 1.
        for (var i = 0; i < Steps; i++)
        {
            var mid = (lo + hi) / 2;
            // lo always holds a scale that was shown to fit, and hi one that was shown not to (or
            // the unchecked top).
            if (fits(mid))
                lo = mid;
            else
                hi = mid;
        }

        // Returns the last scale known to fit, not the midpoint, so the result never overflows.
        return lo;
    }

    /// <summary>
    /// Tamaño de letra de un bloque a la escala dada, redondeado al entero (los medios hacia
    /// arriba), y nunca menos de 1pt.
    /// </summary>
    public static double ScaledSize(double size, double scale) =>
        Math.Max(1, Math.Round(size * scale, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Si la etiqueta incluye el bloque, y por lo tanto su escala debe achicarlo.
    /// </summary>
    public static bool Scales(BarcodeLabelTemplate template, BarcodeBlockKind kind)
    {
        ArgumentNullException.ThrowIfNull(template);

        // Size and colour also scale when their Show flag is set, even if they are not in
        // OrdenBloques.
        return kind switch
        {
            BarcodeBlockKind.Talle => template.OrdenBloques.Contains(kind) || template.ShowTalle,
            BarcodeBlockKind.Color => template.OrdenBloques.Contains(kind) || template.ShowColor,
            _ => template.OrdenBloques.Contains(kind),
        };
    }

    /// <summary>
    /// Aplica la escala a los tamaños de letra de la plantilla. El código de barras achica
    /// juntos la letra de su texto y la altura de su imagen, esta nunca más allá de
    /// <paramref name="maxImageHeight"/>.
    /// </summary>
    public static void ApplyScale(BarcodeLabelTemplate template, double scale, double maxImageHeight)
    {
        ArgumentNullException.ThrowIfNull(template);

        if (Scales(template, BarcodeBlockKind.Precio))
            template.PriceFontSize = ScaledSize(template.PriceFontSize, scale);

        if (Scales(template, BarcodeBlockKind.Articulo))
            template.NameFontSize = ScaledSize(template.NameFontSize, scale);

        if (Scales(template, BarcodeBlockKind.Marca))
            template.MarcaFontSize = ScaledSize(template.MarcaFontSize, scale);

        if (Scales(template, BarcodeBlockKind.Talle))
            template.TalleFontSize = ScaledSize(template.TalleFontSize, scale);

        if (Scales(template, BarcodeBlockKind.Color))
            template.ColorFontSize = ScaledSize(template.ColorFontSize, scale);

        // Taxes and unit price share DetailsFontSize, so either block being present scales it.
        if (Scales(template, BarcodeBlockKind.Impuestos) || Scales(template, BarcodeBlockKind.PrecioUnidad))
            template.DetailsFontSize = ScaledSize(template.DetailsFontSize, scale);

        if (Scales(template, BarcodeBlockKind.CodigoBarras))
        {
            template.CodeFontSize = ScaledSize(template.CodeFontSize, scale);
            // Tope en la altura máxima de la imagen, y nunca menos de 1.
            template.ImageHeight = Math.Min(template.ImageHeight * scale, Math.Max(1, maxImageHeight));
        }
    }

    /// <summary>
    /// Si una evaluación de la etiqueta la da por entrada. Solo cuentan el texto que no entra,
    /// el precio más ancho que su bloque y el contenido más alto que la etiqueta; el código
    /// ilegible o ausente no se arregla cambiando la escala.
    /// </summary>
    public static bool Fits(IReadOnlyList<BarcodeFitIssue> issues)
    {
        // An empty list counts as fitting.
        return !issues.Any(i => i.Kind is BarcodeFitIssueKind.TextOverflow
            or BarcodeFitIssueKind.PriceTooWide
            or BarcodeFitIssueKind.ContentTooTall);
    }
}
