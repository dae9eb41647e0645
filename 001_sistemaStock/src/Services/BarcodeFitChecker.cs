namespace sistemaStock.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using sistemaStock.Models;

public enum BarcodeFitIssueKind
{
    TextOverflow,
    PriceTooWide,
    BarcodeTooFine,
    NoBarcode,

    /// <summary>
    /// El conjunto de la etiqueta es más alto que su celda, sin que sea un texto lo que se
    /// desborda: es la suma de los bloques lo que no entra.
    /// </summary>
    ContentTooTall,
}

public sealed record BarcodeFitIssue(BarcodeFitIssueKind Kind, string Message);

/// <summary>
/// Mide si una etiqueta entra en su panel de impresión tal como quedaría impresa.
///
/// Mide contra reglas concretas:
/// - que los bloques no sean más altos que la etiqueta,
/// - que un precio más ancho que su bloque no se corte, y
/// - que las barras del código no sean demasiado finas para el lector.
/// </summary>
public static class BarcodeFitChecker
{
    /// <summary>Mínimo de puntos de impresora por módulo del código de barras.</summary>
    public const double MinDotsPerModule = 2;

    /// <summary>Margen de medición del ancho de las barras.</summary>
    private const double DotsTolerance = 0.1;

    /// <summary>
    /// Margen de medición del diseño, para que los redondeos no marquen «no entra» en una
    /// etiqueta que se ve bien.
    /// </summary>
    private const double LayoutTolerance = 0.5;

    private const int MaxSnippet = 24;

    /// <summary>El texto que reemplaza al código de barras cuando no se puede generar.</summary>
    internal const string NoBarcodeText = "Código de barras no disponible";

    /// <summary>Los problemas de la etiqueta de <paramref name="panel"/> tal como se imprime.</summary>
    public static IReadOnlyList<BarcodeFitIssue> Evaluate(Border panel, BarcodeLabelTemplate template, int dpi)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(template);

        var stack = FindContentStack(panel);
        if (stack is null)
            return Array.Empty<BarcodeFitIssue>();

        // Con la altura y el ancho libres: así el alto natural de cada bloque no depende de
        // lo que el panel tenga reservado.
        stack.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        // An explicit stack height wins. Otherwise the panel height minus its vertical padding is
        // used, clamped at 0.
        var available = double.IsFinite(stack.Height)
            ? stack.Height
            : Math.Max(0, panel.Height - panel.Padding.Top - panel.Padding.Bottom);

        var issues = new List<BarcodeFitIssue>();
        var visible = stack.Children.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

        // The fallback text is recognised by exact comparison with NoBarcodeText, so changing
        // either string breaks detection.
        if (visible.OfType<TextBlock>().Any(t => t.Text == NoBarcodeText))
            issues.Add(new BarcodeFitIssue(
                BarcodeFitIssueKind.NoBarcode,
                "no tiene código de barras"));

        AddHeightIssue(issues, visible, available);

        // Only the first price-looking block with a fixed width is checked. Blocks with automatic
        // width have no limit to compare against.
        if (template.ShowPrice &&
            visible.OfType<TextBlock>().FirstOrDefault(t =>
                IsPrice(t.Text) && double.IsFinite(t.Width) && IsWiderThanItsSpace(t)) is not null)
        {
            issues.Add(new BarcodeFitIssue(
                BarcodeFitIssueKind.PriceTooWide,
                "el precio es más ancho que la etiqueta"));
        }

        // Un código que directamente no se puede generar ya figura arriba: no se suman los dos
        // mensajes sobre el mismo problema.
        if (!issues.Any(i => i.Kind == BarcodeFitIssueKind.NoBarcode))
        {
            // A dpi of zero or less falls back to 203.
            var density = dpi > 0 ? dpi : 203;

            // Only the first visible image is measured. No image, or an unreadable one, adds no
            // issue.
            if (visible.OfType<Image>().FirstOrDefault() is { } image &&
                NarrowestModuleDots(image, density) is { } dots &&
                dots < MinDotsPerModule - DotsTolerance)
            {
                issues.Add(new BarcodeFitIssue(
                    BarcodeFitIssueKind.BarcodeTooFine,
                    $"las barras del código son muy finas para leerse a {density} dpi"));
            }
        }

        return issues;
    }

    /// <summary>
    /// El StackPanel con los bloques de la etiqueta, sea el hijo directo del panel o el primero
    /// dentro de un Grid.
    /// </summary>
    private static StackPanel? FindContentStack(Border panel)
    {
        return panel.Child switch
        {
            StackPanel stack => stack,
            Grid grid => grid.Children.OfType<StackPanel>().FirstOrDefault(),
            _ => null,
        };
    }

    /// <summary>
    /// Suma la altura de los bloques visibles y marca el primer texto que queda fuera de la
    /// etiqueta o, si no hay texto desbordado, que el contenido es más alto que la etiqueta.
    /// </summary>
    private static void AddHeightIssue(List<BarcodeFitIssue> issues, List<UIElement> visible, double available)
    {
        var used = 0.0;
        string? overflowingText = null;
        bool overflowingOther = false;

        foreach (var child in visible)
        {
            // The running total never decreases, so once it passes the limit every later block
            // counts as overflowing too. Only the first text is reported.
            used += child.DesiredSize.Height;
            if (used <= available + LayoutTolerance)
                continue;

            if (child is TextBlock block)
                overflowingText ??= block.Text;
            else
                overflowingOther = true;
        }

        // An overflowing text takes priority, so ContentTooTall is reported only when no text lies
        // past the limit.
        if (overflowingText is not null)
        {
            issues.Add(new BarcodeFitIssue(
                BarcodeFitIssueKind.TextOverflow,
                "el texto «" + Shorten(overflowingText) + "» no entra en la etiqueta"));
        }
        else if (overflowingOther)
        {
            issues.Add(new BarcodeFitIssue(
                BarcodeFitIssueKind.ContentTooTall,
                "el contenido es más alto que la etiqueta"));
        }
    }

    private static string Shorten(string text)
    {
        // Collapses line breaks and repeated spaces to single spaces so the snippet reads on one
        // line. For example, "a\n  b" becomes "a b".
        var collapsed = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Longer text is cut to 24 characters, trailing space is trimmed, and an ellipsis is
        // added.
        return collapsed.Length <= MaxSnippet
            ? collapsed
            : collapsed[..MaxSnippet].TrimEnd() + "…";
    }

    /// <summary>
    /// Price blocks are recognised only by these exact prefixes, including the space.
    /// </summary>
    private static bool IsPrice(string text) =>
        text.StartsWith("$ ", StringComparison.Ordinal) ||
        text.StartsWith("USD ", StringComparison.Ordinal);

    /// <summary>
    /// Si el precio, dicho en una sola línea, es más ancho que el bloque que lo contiene, y por
    /// lo tanto se cortaría.
    /// </summary>
    private static bool IsWiderThanItsSpace(TextBlock block)
    {
        // This copies the font properties but forces NoWrap, so the measurement gives the width of
        // the text on a single line.
        var single = new TextBlock
        {
            Text = block.Text,
            FontFamily = block.FontFamily,
            FontSize = block.FontSize,
            FontStyle = block.FontStyle,
            FontWeight = block.FontWeight,
            FontStretch = block.FontStretch,
            TextWrapping = TextWrapping.NoWrap,
        };
        single.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        return single.DesiredSize.Width > block.Width + LayoutTolerance;
    }

    /// <summary>
    /// El ancho, en puntos de la impresora, de la barra más angosta del código. Se mide sobre
    /// la imagen ya generada, en una sola fila por la mitad del código.
    /// </summary>
    private static double? NarrowestModuleDots(Image image, int dpi)
    {
        // Needs at least two pixels across and one row. Otherwise there is nothing to measure.
        if (image.Source is not BitmapSource source || source.PixelWidth <= 1 || source.PixelHeight < 1)
            return null;

        if (!double.IsFinite(image.Width) || image.Width <= 0)
            return null;

        var width = source.PixelWidth;
        // Room for one row in Bgra32 format, 4 bytes per pixel.
        var pixels = new byte[width * 4];

        // El formato se convierte para leer los píxeles oscuros sin importar cuál devuelva el
        // generador.
        new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0)
            .CopyPixels(new Int32Rect(0, source.PixelHeight / 2, width, 1), pixels, pixels.Length, 0);

        var narrowest = int.MaxValue;
        var run = 0;

        for (var x = 0; x < width; x++)
        {
            // A pixel is dark when it is mostly opaque and its blue byte is below 128. Blue stands
            // in for the whole colour.
            if (pixels[x * 4 + 3] >= 128 && pixels[x * 4] < 128)
            {
                run++;
                continue;
            }

            if (run > 0)
                narrowest = Math.Min(narrowest, run);

            run = 0;
        }

        // A bar touching the right edge ends without a light pixel after it, so it is closed here.
        if (run > 0)
            narrowest = Math.Min(narrowest, run);

        // Converts pixels to printer dots through device-independent units (96 per inch). For
        // example, 1 px in a 100 px bitmap shown 200 units wide is 2 units, and 2/96 × 203 ≈ 4.2
        // dots. No dark run gives null.
        return narrowest == int.MaxValue
            ? null
            : narrowest * (image.Width / width) / 96.0 * dpi;
    }
}
