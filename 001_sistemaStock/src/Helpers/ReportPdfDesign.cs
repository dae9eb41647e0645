/*
 * Shared styling and formatting for the PDF reports. It covers es-AR money and number formatting,
 * a page-size rule based on column count, and the header, footer and table-cell containers that
 * report builders pass into QuestPDF's fluent calls. The color constants are hex strings used both
 * by these helpers and by callers that style their own text. Header and footer read the business
 * name setting and the branding toggle while the document is being composed.
 */
using System.Globalization;

using System.Text.RegularExpressions;

using QuestPDF.Fluent;

using QuestPDF.Helpers;

using QuestPDF.Infrastructure;

namespace sistemaStock.Helpers;

internal static class ReportPdfDesign
{
    /// <summary>
    /// The es-AR culture formats numbers with '.' for thousands and ',' for decimals, and
    /// CompactFormattedNumber depends on that.
    /// </summary>
    private static readonly CultureInfo ArgentineCulture = CultureInfo.GetCultureInfo("es-AR");

    internal const string Ink = "#183153",
        Accent = "#117C83",
        Muted = "#64748B",
        Surface = "#F3F7F9",
        Line = "#DCE5E9",
        White = "#FFFFFF",
        Positive = "#147D64",
        Warning = "#A75B13",
        Danger = "#B23A48";

    /// <summary>
    /// A value with no fractional part drops its decimals: 1500m uses C0, while 1500.5m keeps two
    /// places. value % 1 is zero only for integers, negatives included.
    /// </summary>
    internal static string FormatMoney(decimal value) =>
        value.ToString(value % 1 == 0 ? "C0" : "C2", ArgentineCulture);
    internal static string FormatAmount(decimal value) =>
        value.ToString(value % 1 == 0 ? "N0" : "N2", ArgentineCulture);

    /// <summary>
    /// Strips a ',00' that follows a digit and ends the number, so '1.234,00' becomes '1.234'.
    /// '12,005' stays unchanged because a digit follows. A null input gives an empty string.
    /// </summary>
    internal static string CompactFormattedNumber(string? value) =>
        Regex.Replace(value ?? string.Empty, @"(?<=\d),00(?=\D|$)", string.Empty);

    /// <summary>
    /// Portrait always uses A4. In landscape, up to 10 columns fit on A4, and 11 or more switch to
    /// A3.
    /// </summary>
    internal static PageSize ReportPageSize(int columnCount, bool vertical) =>
        vertical ? PageSizes.A4.Portrait() :
        columnCount <= 10 ? PageSizes.A4.Landscape() :
        PageSizes.A3.Landscape();

    internal static void Header(
        IContainer container,
        string category,
        string title,
        DateTime generatedAt,
        string? subtitle = null)
    {
        container.Column(column =>
        {
            column.Item().Height(4).Background(Accent);
            column.Item().PaddingTop(12).Row(row =>
            {
                row.RelativeItem().Column(left =>
                {
                    left.Item().Text(category.ToUpperInvariant())
                        .FontSize(8).SemiBold().FontColor(Accent)
                        .LetterSpacing(0.6f);
                    left.Item().PaddingTop(3).Text(title)
                        .FontSize(21).SemiBold().FontColor(Ink);
                    if (!string.IsNullOrWhiteSpace(subtitle))
                        left.Item().PaddingTop(4).Text(subtitle.Trim())
                            .FontSize(9).FontColor(Muted);
                });
                // The fixed 185-point column keeps the business name and issue time on the right
                // edge whatever the title's length.
                row.ConstantItem(185).AlignRight().Column(right =>
                {
                    right.Item().AlignRight().Text(GetBusinessName())
                        .FontSize(10).SemiBold().FontColor(Ink);
                    right.Item().PaddingTop(4).AlignRight()
                        .Text($"Emitido el {generatedAt:dd/MM/yyyy HH:mm}")
                        .FontSize(8).FontColor(Muted);
                });
            });
            column.Item().PaddingTop(12).LineHorizontal(1).LineColor(Line);
        });
    }

    internal static void Footer(IContainer container, string title)
    {
        container.BorderTop(1).BorderColor(Line).PaddingTop(7).Column(column =>
        {
            // Branding is drawn above the title row only when it is enabled. Otherwise the row's
            // top padding drops to zero so no gap is left.
            if (PrintBranding.IsEnabled)
                column.Item().Element(item => PrintBranding.Compose(item, 40));

            column.Item().PaddingTop(PrintBranding.IsEnabled ? 4 : 0).Row(row =>
            {
                row.RelativeItem().Text(title)
                    .FontSize(8).FontColor(Muted);
                row.ConstantItem(125).AlignRight().DefaultTextStyle(style =>
                    style.FontSize(8).FontColor(Muted)).Text(text =>
                {
                    text.Span("Página ");
                    text.CurrentPageNumber();
                    text.Span(" de ");
                    text.TotalPages();
                });
            });
        });
    }

    internal static IContainer TableHeader(IContainer container) =>
        container.Background(Ink)
            .PaddingVertical(7).PaddingHorizontal(8);

    /// <summary>
    /// Alternates backgrounds by row parity: even indexes get White and odd ones Surface, so
    /// callers pass a zero-based row index.
    /// </summary>
    internal static IContainer TableCell(IContainer container, int rowIndex) =>
        container.Background(rowIndex % 2 == 0 ? White : Surface)
            .BorderBottom(0.5f).BorderColor(Line)
            .PaddingVertical(5.5f).PaddingHorizontal(8);

    internal static string GetBusinessName()
    {
        // A blank or missing setting falls back to a fixed default name; any other value is
        // trimmed.
        var value = Settings.Default.BusinessName;
        return string.IsNullOrWhiteSpace(value) ? "PRIRATO" : value.Trim();
    }
}
