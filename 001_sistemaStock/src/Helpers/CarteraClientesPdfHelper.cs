/*
 * Builds and saves a one-page-layout PDF of clients with outstanding balances. It shows three
 * summary cards, then a table with one row per client split into aging buckets, then a totals row.
 * Totals are computed once up front and reused by the cards and the table. Shared styling comes
 * from ReportPdfDesign, and the private helpers style single cells.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public static class CarteraClientesPdfHelper
{
    /// <summary>
    /// Writes the PDF straight to filePath. When vertical is true it is passed to
    /// ReportPdfDesign.ReportPageSize to pick the page size.
    /// </summary>
    public static void GenerarPdf(
        string filePath,
        IReadOnlyCollection<CarteraClienteItem>? clientes,
        bool vertical = false)
    {
        // This culture is used only for the client count. Money formatting is left to
        // ReportPdfDesign.FormatMoney.
        var cultura = CultureInfo.GetCultureInfo("es-AR");
        // A null collection becomes an empty list. Both sums are then 0, so the cards show zero
        // and the placeholder text replaces the table.
        var items = clientes?.ToList() ?? [];
        var total = items.Sum(c => c.Saldo);
        var vencido = items.Sum(c => c.DeudaVencida);
        // The time is read once, so the header shows a single generation time.
        var generatedAt = System.DateTime.Now;

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(ReportPdfDesign.ReportPageSize(8, vertical));
                page.Margin(14, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(8.5f).FontColor("#183153"));
                page.Header().Element(x => ReportPdfDesign.Header(
                    x,
                    "Cobranza",
                    "Cartera de clientes",
                    generatedAt,
                    "Saldos pendientes y antigüedad de la deuda"));
                page.Content().PaddingTop(13).Column(content =>
                {
                    content.Item().Row(summary =>
                    {
                        summary.RelativeItem().PaddingRight(7).Element(x => SummaryCard(
                            x,
                            "CLIENTES CON SALDO",
                            items.Count.ToString("N0", cultura),
                            ReportPdfDesign.Accent));
                        summary.RelativeItem().PaddingHorizontal(3).Element(x => SummaryCard(
                            x,
                            "SALDO TOTAL",
                            ReportPdfDesign.FormatMoney(total),
                            ReportPdfDesign.Ink));
                        summary.RelativeItem().PaddingLeft(7).Element(x => SummaryCard(
                            x,
                            "DEUDA VENCIDA",
                            ReportPdfDesign.FormatMoney(vencido),
                            ReportPdfDesign.Danger));
                    });

                    if (items.Count == 0)
                    {
                        content.Item().PaddingTop(28).AlignCenter().Text(
                                "No hay clientes para los criterios seleccionados.")
                            .FontSize(10).FontColor("#64748B");
                        // This exits only the content lambda, so no table is added, but the page
                        // footer is still set and rendered.
                        return;
                    }

                    content.Item().PaddingTop(15).Table(table =>
                    {
                        // The eight widths match the eight header titles: Cliente, Documento,
                        // Saldo, four aging buckets, and Atraso. The client name gets the widest
                        // column.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2.6f);
                            columns.RelativeColumn(1.4f);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1f);
                            columns.RelativeColumn(1f);
                            columns.RelativeColumn(1f);
                            columns.RelativeColumn(1f);
                            columns.RelativeColumn(0.8f);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(ReportPdfDesign.TableHeader).Text("Cliente")
                                .SemiBold().FontSize(8).FontColor(Colors.White);
                            header.Cell().Element(ReportPdfDesign.TableHeader).Text("Documento")
                                .SemiBold().FontSize(8).FontColor(Colors.White);
                            foreach (var title in new[]
                                     {
                                         "Saldo", "Hasta 30 días", "31-60 días",
                                         "61-90 días", "Más de 90 días", "Atraso"
                                     })
                            {
                                header.Cell().Element(ReportPdfDesign.TableHeader)
                                    .AlignRight().Text(title).SemiBold().FontSize(8).FontColor(Colors.White);
                            }
                        });

                        // Every cell in a row gets the same index i, so ReportPdfDesign.TableCell
                        // styles the whole row alike.
                        for (var i = 0; i < items.Count; i++)
                        {
                            var c = items[i];
                            BodyCell(table, c.RazonSocial, i);
                            BodyCell(table, c.DocumentoDisplay ?? "-", i);
                            // The balance is always formatted, even at zero, unlike the bucket
                            // cells, which go through MoneyOrDash.
                            BodyCell(table, ReportPdfDesign.FormatMoney(c.Saldo), i, true, "#183153", true);
                            BodyCell(table, MoneyOrDash(c.DeudaHasta30), i, true);
                            // A bucket turns #A75B13 only when it is positive. For example,
                            // Deuda31A60 = 0 shows "-" in the base color, while 1500 shows the
                            // formatted amount in #A75B13.
                            BodyCell(
                                table,
                                MoneyOrDash(c.Deuda31A60),
                                i,
                                true,
                                c.Deuda31A60 > 0 ? "#A75B13" : "#183153");
                            BodyCell(
                                table,
                                MoneyOrDash(c.Deuda61A90),
                                i,
                                true,
                                c.Deuda61A90 > 0 ? "#A75B13" : "#183153");
                            // Debt over 90 days uses the stronger #B23A48 instead of the middle
                            // buckets' color.
                            BodyCell(
                                table,
                                MoneyOrDash(c.DeudaMas90),
                                i,
                                true,
                                c.DeudaMas90 > 0 ? "#B23A48" : "#183153");
                            BodyCell(table, c.DiasAtrasoDisplay, i, true);
                        }

                        // Spanning two columns places the label under Cliente and Documento. This
                        // lines up the next five totals under Saldo and the four buckets.
                        table.Cell().ColumnSpan(2).Background("#F3F7F9").Padding(8).Text("TOTAL CARTERA")
                            .SemiBold().FontSize(8).FontColor("#183153");
                        // The stored sum is reused, so this matches the SALDO TOTAL card.
                        TotalCell(table, total);
                        TotalCell(table, items.Sum(x => x.DeudaHasta30));
                        TotalCell(table, items.Sum(x => x.Deuda31A60));
                        TotalCell(table, items.Sum(x => x.Deuda61A90));
                        TotalCell(table, items.Sum(x => x.DeudaMas90));
                        // The empty cell fills the eighth column, Atraso, which has no total. This
                        // completes the row.
                        table.Cell().Background("#F3F7F9").Padding(8).Text("");
                    });
                });
                page.Footer().Element(x => ReportPdfDesign.Footer(x, "Cartera de clientes"));
            });
        }).GeneratePdf(filePath);
    }

    private static void SummaryCard(IContainer container, string label, string value, string accent)
    {
        container.Background("#F3F7F9").BorderBottom(2).BorderColor(accent).Padding(10).Column(column =>
        {
            column.Item().Text(label).SemiBold().FontSize(7.5f).FontColor("#64748B");
            column.Item().PaddingTop(5).Text(value).SemiBold().FontSize(15).FontColor(accent);
        });
    }

    /// <summary>
    /// rowIndex goes to ReportPdfDesign.TableCell. color falls back to the base ink #183153, and
    /// strong adds semibold weight.
    /// </summary>
    private static void BodyCell(
        TableDescriptor table,
        string value,
        int rowIndex,
        bool alignRight = false,
        string? color = null,
        bool strong = false)
    {
        var cell = table.Cell().Element(x => ReportPdfDesign.TableCell(x, rowIndex));
        // Alignment must be set on the container before Text is called, so the branch picks the
        // chain before any text styling.
        var text = alignRight
            ? cell.AlignRight().Text(value)
            : cell.Text(value);
        text.FontSize(8).FontColor(color ?? "#183153");
        if (strong)
            text.SemiBold();
    }

    private static void TotalCell(TableDescriptor table, decimal amount)
    {
        table.Cell().Background("#F3F7F9").Padding(8)
            .AlignRight()
            .Text(ReportPdfDesign.FormatMoney(amount))
            .SemiBold().FontSize(8).FontColor("#183153");
    }

    /// <summary>
    /// Only an exact zero becomes a dash. Negative amounts are still formatted.
    /// </summary>
    private static string MoneyOrDash(decimal amount)
        => amount == 0 ? "-" : ReportPdfDesign.FormatMoney(amount);
}
