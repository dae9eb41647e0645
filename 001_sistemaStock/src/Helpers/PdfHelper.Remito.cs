/*
 * Lays out a non-fiscal delivery note (remito) as one QuestPDF page, either as an A4 sheet with
 * margins and an item grid or as a thermal roll where each item is a stacked block. The caller
 * fills RemitoLayout's fields, then calls ComponerPagina, which reads them together with the
 * remito and stacks header, issuer, receiver, delivery data, items, totals, notes, a barcode and
 * legends in a single column. Item amounts go through FormatearPrecio and header totals through
 * FormatearMonto; both turn the amount into the remito currency before formatting it. The nested
 * Barcode class draws the remito number as an image above its text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using sistemaStock.Models;
using PdfColors = QuestPDF.Helpers.Colors;

namespace sistemaStock.Helpers
{
    public static partial class PdfHelper
    {
        private sealed partial class RemitoLayout
        {
            /// <summary>Width of the barcode under the items on thermal rolls.</summary>
            private const float ThermalBarcodeWidthMm = 44f;

            /// <summary>
            /// ComponerPagina reads these fields without checking them, so they must be set first;
            /// logisticas must not be null because its Count is read.
            /// </summary>
            public Remito remito;
            public TicketFormato formato;
            public float anchoMm;
            public float altoMm;
            public bool esA4;
            public string fontFamily;
            public float basePt;
            public string? vendedorNombre;
            public bool mostrarVendedor;
            /// <summary>
            /// Each pair is printed as "Titulo: Valor" under DATOS DE ENTREGA; an empty list hides
            /// the whole block.
            /// </summary>
            public List<(string Titulo, string Valor)> logisticas;
            /// <summary>
            /// These flags gate blocks that dereference Observaciones and Leyenda with "!", so they
            /// must be true only when those texts are non-null.
            /// </summary>
            public bool tieneObservaciones;
            public bool tieneLeyenda;

            /// <summary>
            /// Style for table header cells: light grey fill, a full-weight bottom rule and
            /// semibold text.
            /// </summary>
            private static IContainer HeadCell(IContainer c) =>
                c.Background(PdfColors.Grey.Lighten3).BorderBottom(1).PaddingVertical(3).PaddingHorizontal(2).DefaultTextStyle(t => t.SemiBold());

            /// <summary>
            /// Style for table body cells: a thin light-grey rule under each row.
            /// </summary>
            private static IContainer BodyCell(IContainer c) =>
                c.BorderBottom(0.5f).BorderColor(PdfColors.Grey.Lighten2).PaddingVertical(2).PaddingHorizontal(2);

            /// <summary>Item amount in the remito currency (converted for dollar remitos).</summary>
            private string FormatearPrecio(decimal importe) =>
                CurrencyFormatter.FormatDisplay(ImporteItemRemitoEnMoneda(importe, remito), remito.MonedaId, remito.MonedaSimbolo);

            /// <summary>Header total in the remito currency (converted only for dollar remitos from a sale).</summary>
            private string FormatearMonto(decimal importe) =>
                CurrencyFormatter.FormatDisplay(ImporteCabeceraRemitoEnMoneda(importe, remito), remito.MonedaId, remito.MonedaSimbolo);

            /// <summary>
            /// CODE_128 barcode of the remito number with the number printed under it.
            /// </summary>
            private static class Barcode
            {
                internal static void RenderRemito(IContainer c, string numero)
                {
                    // The image is always requested 44 mm wide and 10 tall, even for the 64 mm A4
                    // slot, and it is drawn at the width the result reports; when null comes back,
                    // only the number text is shown.
                    var imagen = TryGenerateBarcodeImage(numero, ThermalBarcodeWidthMm, 10f);
                    c.Column(col =>
                    {
                        if (imagen != null)
                            col.Item().AlignCenter().Width(Mm(imagen.WidthMm)).Image(imagen.Bytes).FitWidth();
                        // A null number prints as empty text instead of failing.
                        col.Item().AlignCenter().Text(numero ?? string.Empty).FontSize(7);
                    });
                }
            }

            internal void ComponerPagina(PageDescriptor page)
            {
                // Page size comes straight from anchoMm by altoMm; A4 gets a 16 margin while rolls
                // get none, so roll content spans the full width.
                page.Size(Mm(anchoMm), Mm(altoMm));
                page.Margin(esA4 ? Mm(16) : 0);
                page.DefaultTextStyle(t => t.FontFamily(fontFamily).FontSize(basePt));

                page.Content().Column(col =>
                {
                    col.Spacing(1);
                    col.Item().AlignCenter()
                        .Text("REMITO").Bold().FontSize(basePt + (esA4 ? 6 : 3.5f));
                    col.Item().AlignCenter()
                        .Text("DOCUMENTO NO FISCAL · NO VÁLIDO COMO FACTURA").FontSize(basePt - 0.6f);
                    col.Item().LineHorizontal(1);

                    // Estado
                    col.Item().PaddingTop(3).AlignCenter().Text(t =>
                    {
                        t.Span("ESTADO: ").SemiBold();
                        // The translated status is shown in red only for annulled remitos.
                        var sStatus = t.Span(PdfHelper.TraducirEstadoRemito(remito.Estado));
                        if (remito.Estado == sistemaStock.Models.RemitoEstado.Anulado)
                            sStatus.FontColor(PdfColors.Red.Accent4);
                    });

                    // Número + Fecha
                    col.Item().PaddingTop(3).Row(row =>
                    {
                        // The number takes the free width and the emission date sits at its
                        // natural width on the right, in day/month/year hours:minutes form.
                        row.RelativeItem().Text(t =>
                        {
                            t.Span("N°: ").SemiBold();
                            t.Span(remito.NumeroInterno);
                        });
                        row.AutoItem().Text($"EMISIÓN: {remito.FechaHora:dd/MM/yyyy HH:mm}");
                    });

                    col.Item().LineHorizontal(1);

                    // Datos del emisor
                    col.Item().PaddingTop(6).Column(e =>
                    {
                        // Prefers the legal name; if it is blank, falls back to the trimmed
                        // business name, or to an empty line when that is null.
                        var nombreEmisor = !string.IsNullOrWhiteSpace(remito.EmisorRazonSocial)
                            ? remito.EmisorRazonSocial.Trim()
                            : remito.EmisorBusinessName?.Trim() ?? string.Empty;
                        e.Item().Text(nombreEmisor).SemiBold();
                        if (!string.IsNullOrWhiteSpace(remito.EmisorDomicilio))
                            e.Item().Text(remito.EmisorDomicilio);
                        // Joins only the non-blank fiscal parts with a spaced dot: with a CUIT and
                        // an IVA condition set and gross income blank, the line shows two parts
                        // and one separator. If all are blank, the result is empty and the line is
                        // skipped.
                        var idFiscalEmisor = string.Join("  ·  ", new[] {
                            string.IsNullOrWhiteSpace(remito.EmisorCuit) ? null : $"CUIT {remito.EmisorCuit}",
                            remito.EmisorCondicionIva,
                            remito.EmisorIngresosBrutos
                        }.Where(v => !string.IsNullOrWhiteSpace(v)));
                        if (MostrarDatosFiscales && !string.IsNullOrWhiteSpace(idFiscalEmisor))
                            e.Item().Text(idFiscalEmisor);
                    });

                    col.Item().LineHorizontal(1);

                    // Datos del receptor
                    if (!string.IsNullOrWhiteSpace(remito.RazonSocialReceptor))
                        col.Item().Text(t => { t.Span("CLIENTE: ").SemiBold(); t.Span(remito.RazonSocialReceptor); });
                    // The label comes from DescribirDocumentoRemito for the document type, and the
                    // number is trimmed before printing.
                    if (!string.IsNullOrWhiteSpace(remito.NroDocReceptor))
                        col.Item().Text(t => { t.Span($"{DescribirDocumentoRemito(remito.TipoDocReceptor)}: ").SemiBold(); t.Span(remito.NroDocReceptor.Trim()); });
                    if (MostrarDatosFiscales && !string.IsNullOrWhiteSpace(remito.CondicionIvaReceptor))
                        col.Item().Text(t => { t.Span("CONDICIÓN FRENTE AL IVA: ").SemiBold(); t.Span(remito.CondicionIvaReceptor.Trim()); });
                    if (!string.IsNullOrWhiteSpace(remito.DomicilioEntrega))
                        col.Item().PaddingTop(5).Text(t => { t.Span("DOMICILIO DE ENTREGA: ").SemiBold(); t.Span(remito.DomicilioEntrega.Trim()); });

                    // The seller line needs both the flag and a non-blank name.
                    if (mostrarVendedor && !string.IsNullOrWhiteSpace(vendedorNombre))
                        col.Item().Text("HECHO POR: " + vendedorNombre);

                    // Datos de entrega / logística
                    if (logisticas.Count > 0)
                    {
                        col.Item().PaddingTop(5).Column(lg =>
                        {
                            lg.Item().Text("DATOS DE ENTREGA").SemiBold();
                            foreach (var (label, valor) in logisticas)
                            {
                                // Copies the pair into locals used by the Text callback for this
                                // row.
                                var etiqueta = label;
                                var contenido = valor;
                                lg.Item().Text(t => { t.Span(etiqueta + ": ").SemiBold(); t.Span(contenido); });
                            }
                        });
                    }

                    col.Item().PaddingVertical(3).LineHorizontal(1);

                    col.Item().Text("ARTÍCULOS").SemiBold().FontSize(basePt - 0.6f);

                    // Tabla de artículos: grilla en A4; en ticket, un bloque por artículo.
                    if (esA4)
                    {
                        // The A4 grid has fixed code and quantity columns and a description that
                        // takes the rest. The two price columns exist only when prices are shown,
                        // so the column, header and row checks on MostrarPrecios must agree, or
                        // cells would shift into the wrong columns.
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(Mm(34));
                                columns.RelativeColumn(3);
                                columns.ConstantColumn(Mm(18));
                                if (remito.MostrarPrecios)
                                {
                                    columns.ConstantColumn(Mm(24));
                                    columns.ConstantColumn(Mm(26));
                                }
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(HeadCell).Text("Código");
                                header.Cell().Element(HeadCell).Text("Descripción");
                                header.Cell().Element(HeadCell).Text("Cant.");
                                if (remito.MostrarPrecios)
                                {
                                    header.Cell().Element(HeadCell).Text("Precio");
                                    header.Cell().Element(HeadCell).Text("Importe");
                                }
                            });

                            foreach (var it in remito.Items)
                            {
                                // A null barcode still produces an empty cell, which keeps every
                                // row at the same cell count as the columns.
                                table.Cell().Element(BodyCell).Text(it.CodigoBarra ?? string.Empty);
                                table.Cell().Element(BodyCell).Text(it.DescripcionCompleta);
                                table.Cell().Element(BodyCell).Text(FormatearCantidadRemito(it));
                                if (remito.MostrarPrecios)
                                {
                                    table.Cell().Element(BodyCell).Text(FormatearPrecio(it.PrecioUnitario));
                                    table.Cell().Element(BodyCell).Text(FormatearPrecio(it.Importe));
                                }
                            }
                        });
                    }
                    else
                    {
                        // An index loop is used so the grey divider is drawn only between items
                        // and never after the last one.
                        for (var i = 0; i < remito.Items.Count; i++)
                        {
                            var it = remito.Items[i];
                            col.Item().PaddingTop(3).Column(c =>
                            {
                                c.Item().Text(t =>
                                {
                                    // The code, plus the three-space gap after it, is printed only
                                    // when the item has one; otherwise the line starts at the
                                    // quantity.
                                    if (!string.IsNullOrWhiteSpace(it.CodigoBarra))
                                        t.Span(it.CodigoBarra!).SemiBold();
                                    if (!string.IsNullOrWhiteSpace(it.CodigoBarra))
                                        t.Span("   ");
                                    t.Span($"Cant: {FormatearCantidadRemito(it)}");
                                    // Unit price (P) and line amount (I) are appended only when
                                    // the remito shows prices.
                                    if (remito.MostrarPrecios)
                                    {
                                        t.Span($"   P: {FormatearPrecio(it.PrecioUnitario)}");
                                        t.Span($"   I: {FormatearPrecio(it.Importe)}");
                                    }
                                });
                                // The full description goes on its own line below the code and
                                // quantity line, so long names wrap there.
                                c.Item().Text(it.DescripcionCompleta);
                            });

                            // Separador entre artículos
                            if (i < remito.Items.Count - 1)
                                col.Item().LineHorizontal(ThermalQrDividerThickness).LineColor(PdfColors.Grey.Medium);
                        }
                    }

                    col.Item().PaddingVertical(3).LineHorizontal(1);

                    // Totales
                    if (remito.MostrarPrecios)
                    {
                        // Totals are printed only when prices are shown, and they use the header
                        // conversion through FormatearMonto rather than the item one.
                        col.Item().PaddingTop(6).Column(tot =>
                        {
                            tot.Item().PaddingVertical(2).LineHorizontal(1);
                            tot.Item().Row(r => { r.RelativeItem().Text("Subtotal"); r.AutoItem().Text(FormatearMonto(remito.Subtotal)); });
                            // The discount is printed as a minus sign plus its absolute value, so
                            // a stored 50 or -50 both show as minus 50; zero discounts and zero
                            // surcharges are left out.
                            if (remito.Descuento != 0m)
                                tot.Item().Row(r => { r.RelativeItem().Text("Descuento"); r.AutoItem().Text("-" + FormatearMonto(Math.Abs(remito.Descuento))); });
                            if (remito.Recargo != 0m)
                                tot.Item().Row(r => { r.RelativeItem().Text("Recargo"); r.AutoItem().Text(FormatearMonto(remito.Recargo)); });
                            tot.Item().PaddingTop(3).Row(r =>
                            {
                                r.RelativeItem().Text("TOTAL").Bold().FontSize(basePt + 2);
                                r.AutoItem().Text(FormatearMonto(remito.TotalFinal)).Bold().FontSize(basePt + 2);
                            });
                        });
                    }

                    // Observaciones
                    if (tieneObservaciones)
                    {
                        // The extra rule before the notes is drawn only when the totals block sits
                        // above them.
                        if (remito.MostrarPrecios)
                            col.Item().PaddingVertical(3).LineHorizontal(1);
                        col.Item().PaddingTop(6).Column(obs =>
                        {
                            obs.Item().Text("OBSERVACIONES:").SemiBold();
                            obs.Item().Text(remito.Observaciones!);
                        });
                    }

                    col.Item().PaddingVertical(3).LineHorizontal(1);

                    // Código de barras del número de remito
                    col.Item().PaddingTop(esA4 ? 26 : 14).Row(r =>
                    {
                        if (!esA4)
                        {
                            r.RelativeItem();
                            r.ConstantItem(Mm(ThermalBarcodeWidthMm)).Element(c => Barcode.RenderRemito(c, remito.NumeroInterno));
                            r.RelativeItem();
                        }
                        else
                        {
                            r.RelativeItem();
                            r.ConstantItem(Mm(64)).Element(c => Barcode.RenderRemito(c, remito.NumeroInterno));
                        }
                    });

                    // Leyenda del remito en recuadro suave
                    if (tieneLeyenda)
                    {
                        // The legend box trims the text and shrinks the font by 0.4 on T80 or 0.2
                        // on other formats, never below 1: basePt 8 on T80 gives 7.6. The fixed
                        // conformity line that follows is always printed last, one point below
                        // basePt.
                        col.Item().PaddingVertical(3).LineHorizontal(1);
                        col.Item()
                            .Border(0.6f).BorderColor(PdfColors.Grey.Medium)
                            .Background(PdfColors.Grey.Lighten4)
                            .PaddingVertical(4).PaddingHorizontal(3)
                            .AlignCenter()
                            .Text(remito.Leyenda!.Trim())
                            .FontSize(Math.Max(1f, basePt - (formato == TicketFormato.T80 ? 0.4f : 0.2f)))
                            .LineHeight(1.15f);
                    }

                    // Leyenda de conformidad de recepción
                    col.Item().AlignCenter().PaddingTop(8).Text(
                        "Conformidad de recepción: la firma implica conformidad con las cantidades recibidas.")
                        .FontSize(basePt - 1);
                });
            }
        }
    }
}
