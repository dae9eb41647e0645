/*
 * Builds the cash report PDF from caller-prepared strings: KPI cards and tabular sections whose
 * cells arrive already formatted. GenerarPdf defines one page template, and QuestPDF flows the
 * content over as many pages as needed, repeating the header, the footer and each table's header
 * rows. Layout and number compaction come from ReportPdfDesign, and the widest section decides the
 * page size. Sections are checked while the document is composed, so mismatched columns surface as
 * InvalidOperationException from this call.
 */
using QuestPDF;

using QuestPDF.Fluent;

using QuestPDF.Helpers;

using QuestPDF.Infrastructure;



using PdfDocument = QuestPDF.Fluent.Document;



namespace sistemaStock.Helpers;



/// <summary>

/// Genera el PDF del reporte de caja.

/// QuestPDF maneja paginación, encabezados y tablas de forma determinística.

/// </summary>

internal static class ReporteCajaPdfService

{

    /// <summary>
    /// Writes the document to path. For each section, Headers, Weights and every row must have the
    /// same count, and NumericColumns holds zero-based column indexes.
    /// </summary>
    internal static void GenerarPdf(

        string path,

        string title,

        string period,

        string? user,

        IReadOnlyList<ReporteCajaPdfKpi> kpis,

        IReadOnlyList<ReporteCajaPdfSection> sections,

        DateTime generatedAt,

        bool vertical = false)

    {

        PdfDocument

            .Create(document =>

            {

                document.Page(page =>
                {
                    // Counts headers across all sections, including ones with no rows, so an empty
                    // wide section can still push the page to A3. With no sections the count is 0,
                    // which gives A4 landscape unless vertical is set.
                    var maxColumns = sections.Count == 0
                        ? 0
                        : sections.Max(section => section.Headers.Count);

                    page.Size(ReportPdfDesign.ReportPageSize(maxColumns, vertical));

                    page.Margin(12, Unit.Millimetre);

                    page.DefaultTextStyle(style => style

                        .FontFamily("Segoe UI")

                        .FontSize(8.5f)

                        .FontColor(ReportPdfDesign.Ink));

                    // The period is passed as the header subtitle, so a blank period leaves that
                    // line out.
                    page.Header().Element(x => ReportPdfDesign.Header(x, "Informe de caja", title,

                        generatedAt, period));

                    page.Content().PaddingTop(12).Column(content =>

                    {

                        if (!string.IsNullOrWhiteSpace(user))

                        {

                            content.Item().Text("Usuario: " + user.Trim())

                                .FontSize(8)

                                .FontColor(ReportPdfDesign.Muted);

                        }



                        // Each KPI gets an equal relative share of the row width, so adding KPIs
                        // narrows every card.
                        if (kpis.Count > 0)

                        {

                            // KPI cards row

                            content.Item().PaddingTop(10).Row(row =>

                            {

                                foreach (var kpi in kpis)

                                {

                                    // These colors repeat the values of Surface and Accent as
                                    // literals, so changing those constants leaves the cards
                                    // unchanged.
                                    row.RelativeItem(1)

                                        .PaddingRight(7)

                                        .Background("#F3F7F9")

                                        .BorderBottom(2)

                                        .BorderColor("#117C83")

                                        .Padding(9)

                                        .Column(card =>

                                        {

                                            card.Item().Text(kpi.Label.ToUpperInvariant())

                                                .FontSize(7).SemiBold()

                                                .FontColor(ReportPdfDesign.Muted);



                                            card.Item().PaddingTop(4).Text(ReportPdfDesign.CompactFormattedNumber(kpi.Value))

                                                .FontSize(13).SemiBold()

                                                .FontColor(ReportPdfDesign.Ink);

                                        });

                                }

                            });

                        }



                        // Sections without rows are skipped entirely, so they are neither
                        // validated nor drawn.
                        foreach (var section in sections.Where(s => s.Rows.Count > 0))

                        {
                            var columnCount = section.Headers.Count;

                            // A section with no headers, or with a weight list of a different
                            // length, would break the column grid, so composition stops here.
                            if (columnCount == 0 || section.Weights.Count != columnCount)
                            {
                                throw new InvalidOperationException(
                                    "Las columnas del reporte de caja no coinciden.");
                            }

                            content.Item().PaddingTop(15).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    foreach (var weight in section.Weights)
                                        columns.RelativeColumn(weight);
                                });

                                // QuestPDF repeats this header block, the full-width title row
                                // plus the column captions, at the top of each page the table
                                // continues onto.
                                table.Header(header =>
                                {
                                    header.Cell().ColumnSpan((uint)columnCount)
                                        .Background(ReportPdfDesign.Surface)
                                        .PaddingVertical(7).PaddingHorizontal(8)
                                        .Text(section.Title)
                                        .FontSize(10).SemiBold().FontColor(ReportPdfDesign.Ink);

                                    for (var col = 0; col < columnCount; col++)
                                    {
                                        var cell = header.Cell().Element(ReportPdfDesign.TableHeader);
                                        // Numeric columns are right-aligned in both the caption
                                        // and the cells so the digits line up.
                                        if (section.NumericColumns.Contains(col))
                                            cell.AlignRight().Text(section.Headers[col]).FontSize(7.5f)
                                                .SemiBold().FontColor(ReportPdfDesign.White);
                                        else
                                            cell.Text(section.Headers[col]).FontSize(7.5f)
                                                .SemiBold().FontColor(ReportPdfDesign.White);
                                    }
                                });

                                for (var rowIndex = 0; rowIndex < section.Rows.Count; rowIndex++)
                                {
                                    var row = section.Rows[rowIndex];
                                    // Every row must match the header count. A short or long row
                                    // aborts generation instead of shifting cells into the wrong
                                    // columns.
                                    if (row.Count != columnCount)
                                    {
                                        throw new InvalidOperationException(
                                            "Una fila del reporte de caja tiene columnas faltantes.");
                                    }

                                    for (var col = 0; col < columnCount; col++)
                                    {
                                        var isNumeric = section.NumericColumns.Contains(col);
                                        // Numeric cells go through CompactFormattedNumber, which
                                        // also turns null into an empty string. Text cells replace
                                        // null directly.
                                        var value = isNumeric
                                            ? ReportPdfDesign.CompactFormattedNumber(row[col])
                                            : row[col] ?? "";
                                        // rowIndex drives the zebra striping in TableCell,
                                        // starting with White on the first data row.
                                        var cell = table.Cell().Element(x => ReportPdfDesign.TableCell(x, rowIndex));

                                        var textDesc = isNumeric
                                            ? cell.AlignRight().Text(value)
                                            : cell.Text(value);

                                        textDesc.FontSize(8).FontColor(ReportPdfDesign.Ink);

                                        // Only a numeric last column is bolded; a text last column
                                        // keeps regular weight.
                                        if (isNumeric && col == columnCount - 1)
                                            textDesc.SemiBold();
                                    }
                                }
                            });
                        }



                        // All returns true for an empty list, so having no sections also shows
                        // this message. When only some sections are empty, no message appears.
                        if (sections.All(s => s.Rows.Count == 0))

                        {

                            content.Item().PaddingTop(25).AlignCenter().Text(

                                    "No hay datos para el período seleccionado.")

                                .FontSize(10).FontColor(ReportPdfDesign.Muted);

                        }

                    });

                    // The footer title is fixed and does not use the title parameter.
                    page.Footer().Element(x => ReportPdfDesign.Footer(x, "Reporte de caja"));
                });
            })
            .GeneratePdf(path);
    }
}
