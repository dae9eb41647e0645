/*
 * Builds a replenishment report as a PDF with QuestPDF from a ReposicionExportPlan. ConstruirKpis
 * and ConstruirFiltros turn the plan and the report settings into KPI cards and filter labels, and
 * the caller passes these to Generar along with the output path. Generar lays out a single page
 * template: a header, a filter strip, rows of KPI cards, and then a table. The table's columns
 * come from plan.Columnas. It can include a heading row and a subtotal row for each titled group,
 * and it ends with one grand-total row. When the plan has no items, the table is replaced by a
 * short message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

internal static class ReposicionPdfExport
{
    internal const string Titulo = "Reposición";

    /// <summary>
    /// The three count cards are always present and are formatted with es-AR "N0", so 1234 prints
    /// as "1.234". The unit and kg cards appear only if at least one item of that kind exists, so a
    /// mixed list shows both. The cost card appears only when plan.ConCosto is set.
    /// </summary>
    internal static IReadOnlyList<InformePdfKpi> ConstruirKpis(ReposicionExportPlan plan)
    {
        var cultura = CultureInfo.GetCultureInfo("es-AR");
        var items = plan.Items;
        // Resumir returns two counts taken from the same item list that is shown in the first
        // card.
        var (bajoMinimo, agotanPronto) = ReposicionCalculator.Resumir(items);
        var kpis = new List<InformePdfKpi>
        {
            new("Productos listados", items.Count.ToString("N0", cultura), null),
            new("Bajo el mínimo", bajoMinimo.ToString("N0", cultura), null),
            new("Se agotan pronto", agotanPronto.ToString("N0", cultura), null),
        };

        if (items.Any(i => !i.VentaPorPeso))
            kpis.Add(new InformePdfKpi("Sugerido en unidades", InformesExportPdfService.FormatearCantidad(plan.Total.Unidades), null));
        if (items.Any(i => i.VentaPorPeso))
            kpis.Add(new InformePdfKpi("Sugerido en kg", InformesExportPdfService.FormatearCantidad(plan.Total.Kg), null));
        // The note appears only when some items lack a cost. For example, SinCosto = 3 gives "3
        // sin costo, no suman". Otherwise the note is null and Kpis draws no note line.
        if (plan.ConCosto)
            kpis.Add(new InformePdfKpi(
                "Costo estimado del pedido",
                ReportPdfDesign.FormatMoney(plan.Total.Costo),
                plan.Total.SinCosto > 0 ? $"{plan.Total.SinCosto} sin costo, no suman" : null));

        return kpis;
    }

    /// <summary>
    /// The filters always come out in this fixed order. Proveedor is added only when it is not
    /// blank. Filtros later drops any entry whose Valor is blank, so a blank mostrar or orden also
    /// disappears from the PDF.
    /// </summary>
    internal static IReadOnlyList<InformePdfFiltro> ConstruirFiltros(
        ReposicionReporte reporte, ReposicionExportPlan plan,
        string mostrar, string orden, string proveedor, bool variantes)
    {
        var filtros = new List<InformePdfFiltro>
        {
            new("Ventas de los últimos", $"{reporte.DiasVentas} días ({reporte.Desde:dd/MM/yyyy} al {reporte.Hasta:dd/MM/yyyy})"),
            new("Pedir para", $"{reporte.PedirParaDias} días"),
            new("Umbral general", reporte.Umbral.ToString(CultureInfo.InvariantCulture)),
            new("Mostrar", mostrar),
        };
        if (!string.IsNullOrWhiteSpace(proveedor))
            filtros.Add(new InformePdfFiltro("Proveedor", proveedor));
        filtros.Add(new InformePdfFiltro("Orden", orden));
        filtros.Add(new InformePdfFiltro("Agrupar por", ReposicionExportPlan.EtiquetaAgrupacion(plan.Agrupacion)));
        filtros.Add(new InformePdfFiltro("Variantes", variantes ? "Activadas" : "Desactivadas"));
        return filtros;
    }

    /// <summary>
    /// These are relative weights, not absolute sizes. Articulo at 2.4 gets 2.4 times the width of
    /// a column that falls to the default of 1, such as Sugerido or Vendidas.
    /// </summary>
    private static float AnchoRelativo(ReposicionColumna columna) => columna switch
    {
        ReposicionColumna.Codigo => 1.1f,
        ReposicionColumna.Articulo => 2.4f,
        ReposicionColumna.Marca => 1.1f,
        ReposicionColumna.Atributo1 => 0.9f,
        ReposicionColumna.Atributo2 => 0.9f,
        ReposicionColumna.Categoria => 1.1f,
        ReposicionColumna.Proveedor => 1.3f,
        ReposicionColumna.CantidadActual => 0.9f,
        ReposicionColumna.Minimo => 0.9f,
        ReposicionColumna.Origen => 0.8f,
        ReposicionColumna.Motivo => 1.3f,
        ReposicionColumna.CostoEstimado => 1.2f,
        _ => 1f,
    };

    /// <summary>
    /// Numeric columns are right-aligned in both the header and the body cells, so the digits line
    /// up.
    /// </summary>
    private static bool EsNumerica(ReposicionColumna columna) => columna switch
    {
        ReposicionColumna.CantidadActual or ReposicionColumna.Minimo or ReposicionColumna.Vendidas
            or ReposicionColumna.AlcanzaPara or ReposicionColumna.Sugerido or ReposicionColumna.CostoUnitario
            or ReposicionColumna.CostoEstimado => true,
        _ => false,
    };

    internal static void Generar(
        string path, ReposicionExportPlan plan,
        IReadOnlyList<InformePdfFiltro> filtros, IReadOnlyList<InformePdfKpi> kpis,
        DateTime generado, bool vertical = false)
    {
        var columnas = plan.Columnas;
        Document.Create(container =>
        {
            container.Page(page =>
            {
                // The page size depends on how many columns are shown and on the vertical flag.
                page.Size(ReportPdfDesign.ReportPageSize(columnas.Count, vertical));
                page.Margin(12, Unit.Millimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(8.5f).FontColor("#183153"));

                page.Header().Element(x => ReportPdfDesign.Header(x, "Informes", Titulo, generado,
                    "Qué reponer según el stock actual y las ventas recientes"));

                page.Content().PaddingTop(13).Column(column =>
                {
                    Filtros(column, filtros);
                    Kpis(column, kpis);

                    // This return only leaves the content lambda. The header, filters, KPIs and
                    // footer are still rendered, but no table is.
                    if (plan.Items.Count == 0)
                    {
                        column.Item().PaddingTop(8).Text("No hay productos para reponer con los criterios consultados.")
                            .FontSize(9).FontColor("#64748B");
                        return;
                    }

                    column.Item().PaddingTop(16).Table(table =>
                    {
                        // The definitions, header cells and body cells all iterate plan.Columnas
                        // in the same order. QuestPDF fills cells row by row, so this shared order
                        // is what keeps each value under its own header.
                        table.ColumnsDefinition(definicion =>
                        {
                            foreach (var columna in columnas)
                                definicion.RelativeColumn(AnchoRelativo(columna));
                        });

                        table.Header(header =>
                        {
                            foreach (var columna in columnas)
                                Encabezado(header, plan.Titulo(columna), EsNumerica(columna));
                        });

                        // The row counter is passed to ReportPdfDesign.TableCell and keeps
                        // counting across groups instead of resetting at each one.
                        var fila = 0;
                        foreach (var grupo in plan.Grupos)
                        {
                            // A null group title means the rows are not grouped, so no heading and
                            // no subtotal are drawn. A titled group of one item reads, for
                            // example, "Lácteos  ·  1 producto".
                            if (grupo.Titulo is not null)
                            {
                                var cantidad = grupo.Items.Count;
                                var encabezado = $"{grupo.Titulo}  ·  {cantidad} {(cantidad == 1 ? "producto" : "productos")}";
                                // One cell spanning every column takes up the whole table row, so
                                // the following item cells start on a fresh row.
                                table.Cell().ColumnSpan((uint)columnas.Count).Background("#F3F7F9")
                                    .BorderBottom(1).BorderColor("#117C83")
                                    .PaddingVertical(5).PaddingHorizontal(6)
                                    .Text(encabezado).SemiBold().FontSize(9).FontColor("#117C83");
                            }

                            foreach (var item in grupo.Items)
                            {
                                foreach (var columna in columnas)
                                {
                                    // The Motivo cell is colored only when the item is below its
                                    // minimum. Articulo and Sugerido are drawn bold.
                                    Celda(
                                        table,
                                        ReposicionExportPlan.Texto(item, columna),
                                        fila,
                                        derecha: EsNumerica(columna),
                                        fuerte: columna == ReposicionColumna.Articulo || columna == ReposicionColumna.Sugerido,
                                        color: columna == ReposicionColumna.Motivo && item.Motivo == ReposicionMotivo.BajoElMinimo
                                            ? "#A75B13"
                                            : null);
                                }
                                fila++;
                            }

                            // Only titled groups get a subtotal row. The grand total below is
                            // always added once, after the last group.
                            if (grupo.Titulo is not null)
                                Resumen(table, plan, plan.Resumen(grupo.Subtotal, grupo.Titulo));
                        }

                        Resumen(table, plan, plan.Resumen(plan.Total, null));
                    });
                });

                page.Footer().Element(x => ReportPdfDesign.Footer(x, Titulo));
            });
        }).GeneratePdf(path);
    }

    /// <summary>
    /// Fila de cierre: el total general al pie y, con agrupación, el de cada grupo.
    /// </summary>
    private static void Resumen(TableDescriptor table, ReposicionExportPlan plan, ReposicionFilaResumen resumen)
    {
        var columnas = plan.Columnas;

        // The label covers the first EtiquetaColumnas columns, and the loop adds exactly one cell
        // for each remaining column so the row is complete. With 8 columns and EtiquetaColumnas =
        // 3, the label spans columns 0–2 and cells 3–7 follow. A Sugerido or cost index below
        // EtiquetaColumnas is never reached, so that value is not shown.
        table.Cell().ColumnSpan((uint)resumen.EtiquetaColumnas).Element(ResumenCelda)
            .Text(resumen.Etiqueta).SemiBold().FontSize(8).FontColor("#183153");

        for (var indice = resumen.EtiquetaColumnas; indice < columnas.Count; indice++)
        {
            var celda = table.Cell().Element(ResumenCelda);
            // Only the cells under the suggested-quantity and estimated-cost columns get values,
            // and only when the summary carries them. Every other cell is left empty but is still
            // added, to keep the grid aligned.
            if (indice == plan.IndiceSugerido && resumen.Sugerido is not null)
                celda.AlignRight().Text(resumen.Sugerido).SemiBold().FontSize(8).FontColor("#183153");
            else if (indice == plan.IndiceCostoEstimado && resumen.Costo.HasValue)
                celda.AlignRight().Text(ReportPdfDesign.FormatMoney(resumen.Costo.Value))
                    .SemiBold().FontSize(8).FontColor("#183153");
            else
                celda.Text(string.Empty);
        }
    }

    private static IContainer ResumenCelda(IContainer container) => container
        .Background("#F3F7F9").BorderTop(1).BorderColor("#DCE5E9").PaddingVertical(4).PaddingHorizontal(5);

    private static void Filtros(ColumnDescriptor column, IReadOnlyList<InformePdfFiltro> filtros)
    {
        // A null list and null entries are both tolerated. If nothing remains after filtering, the
        // strip is not drawn at all.
        var aplicables = (filtros ?? Array.Empty<InformePdfFiltro>())
            .Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Valor))
            .ToList();
        if (aplicables.Count == 0) return;

        column.Item().PaddingTop(13).Background("#F3F7F9").BorderLeft(3).BorderColor("#117C83")
            .PaddingVertical(6).PaddingHorizontal(9)
            .Text(text =>
            {
                text.Span("FILTROS   ").FontSize(7).SemiBold().FontColor("#64748B").LetterSpacing(0.4f);
                for (var i = 0; i < aplicables.Count; i++)
                {
                    // Separators go only between entries, never before the first one.
                    if (i > 0)
                        text.Span("   ·   ").FontSize(8).FontColor("#DCE5E9");

                    text.Span(aplicables[i].Etiqueta + ": ").FontSize(8).SemiBold().FontColor("#64748B");
                    text.Span(aplicables[i].Valor).FontSize(8.5f).FontColor("#183153");
                }
            });
    }

    private static void Kpis(ColumnDescriptor column, IReadOnlyList<InformePdfKpi> kpis)
    {
        var items = (kpis ?? Array.Empty<InformePdfKpi>()).Where(k => k is not null).ToList();
        if (items.Count == 0) return;

        // The cards are laid out in rows of four. Six KPIs give a full row followed by a row of
        // two cards and two empty cells. The empty cells keep every card the same width.
        for (var i = 0; i < items.Count; i += 4)
        {
            var fila = items.Skip(i).Take(4).ToList();
            column.Item().PaddingTop(11).Row(row =>
            {
                for (var columna = 0; columna < 4; columna++)
                {
                    var celda = row.RelativeItem();
                    // Gutters go only between cells: the first cell has no left padding and the
                    // fourth has no right padding.
                    if (columna > 0) celda = celda.PaddingLeft(7);
                    if (columna < 3) celda = celda.PaddingRight(7);
                    if (columna >= fila.Count)
                    {
                        celda.Text(string.Empty);
                        continue;
                    }

                    var kpi = fila[columna];
                    // Only the third positional component, the optional note, is needed here.
                    // Label and value are read by property.
                    var (_, _, nota) = kpi;
                    celda.Background("#F3F7F9").BorderBottom(2).BorderColor("#117C83").Padding(9).Column(c =>
                    {
                        c.Item().Text(kpi.Etiqueta.ToUpperInvariant()).FontSize(7).SemiBold()
                            .FontColor("#64748B").LetterSpacing(0.3f);
                        c.Item().PaddingTop(4).Text(kpi.Valor).FontSize(13).SemiBold().FontColor("#117C83");
                        if (!string.IsNullOrWhiteSpace(nota))
                            c.Item().PaddingTop(2).Text(nota).FontSize(7).FontColor("#64748B");
                    });
                }
            });
        }
    }

    /// <summary>
    /// Header text is always white and semibold. It is right-aligned for numeric columns to match
    /// their body cells.
    /// </summary>
    private static void Encabezado(TableCellDescriptor header, string texto, bool derecha = false)
    {
        var cell = header.Cell().Element(ReportPdfDesign.TableHeader);
        if (derecha)
            cell.AlignRight().Text(texto).SemiBold().FontSize(7.5f).FontColor("#FFFFFF");
        else
            cell.Text(texto).SemiBold().FontSize(7.5f).FontColor("#FFFFFF");
    }

    private static void Celda(TableDescriptor table, string texto, int fila,
        bool derecha = false, bool fuerte = false, string? color = null)
    {
        // The row index goes to ReportPdfDesign.TableCell so that the cell styling can depend on
        // the row position.
        var cell = table.Cell().Element(x => ReportPdfDesign.TableCell(x, fila));
        var texto2 = derecha ? cell.AlignRight().Text(texto) : cell.Text(texto);
        // When no color is given, the text uses the default body color.
        texto2.FontSize(8).FontColor(color ?? "#183153");
        if (fuerte) texto2.SemiBold();
    }
}
