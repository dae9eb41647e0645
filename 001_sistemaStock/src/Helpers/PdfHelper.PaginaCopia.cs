/*
 * Builds the body of one copy of a fiscal receipt as a QuestPDF column, switching sizes, spacing
 * and optional blocks between A4 and the 58/80 mm thermal formats. ComponerContenido reads
 * everything from the shared contexto and stacks the sections top to bottom, each closed by a
 * horizontal line: logo, title, issuer, metadata, receiver, items, totals, payments, VAT, exchange
 * rate, legends, CAE and QR. Values computed for this copy go on an EstadoFiscal instance that
 * points back to the page. Its composer methods are handed over as section builders, so each field
 * is assigned before the section that follows it.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Helpers
{
    public static partial class PdfHelper
    {
        private sealed partial class PaginaCopia
        {
            /// <summary>
            /// Adds every element of the copy to col in reading order, so moving a block here moves
            /// it on the printed page. The items and the fiscal amounts come from contexto, which
            /// has to be fully populated before this runs.
            /// </summary>
            internal void ComponerContenido(ColumnDescriptor col)
            {
                // A fresh state object per call keeps the internal number and converted totals of
                // one copy from leaking into another. The back-reference lets its composers reach
                // the page's context.
                var estadoFiscal = new PdfHelper.EstadoFiscal();
                estadoFiscal.pagina = this;
                // A4 relies on explicit padding and uses no gap between items; thermal formats get
                // a 1.25 pt gap.
                col.Spacing(contexto.formato == PdfHelper.TicketFormato.A4 ? 0 : 1.25f);
                if (contexto.businessLogo != null)
                {
                    // The logo height cap is in millimetres: 15 for T58, 25 for T80 and 40 for any
                    // other format, including A4.
                    var maxLogoHeight = contexto.formato switch
                    {
                        PdfHelper.TicketFormato.T58 => 15f,
                        PdfHelper.TicketFormato.T80 => 25f,
                        _ => 40f
                    };

                    col.Item()
                        .AlignCenter()
                        .PaddingBottom(Mm(2))
                        .MaxHeight(Mm(maxLogoHeight))
                        .Image(contexto.businessLogo)
                        .FitArea();
                }
                col.Item().LineHorizontal(1);
                // The copy label (etiqueta) is printed only on A4.
                if (contexto.formato == PdfHelper.TicketFormato.A4)
                    col.Item().AlignCenter().Text(etiqueta).SemiBold();
                // Trim drops the trailing space when letra is empty, so a credit note with letra
                // "A" reads "NOTA DE CRÉDITO A" and with an empty letra reads "NOTA DE CRÉDITO".
                // Plain invoices get no letter in this variant.
                string comprobanteTitulo = contexto.tipoNota switch
                {
                    AfipNotaTipo.Credito => $"NOTA DE CRÉDITO {contexto.letra}".Trim(),
                    AfipNotaTipo.Debito => $"NOTA DE DÉBITO {contexto.letra}".Trim(),
                    _ => "FACTURA"
                };
                // The upper-casing only affects the A4 title, because the thermal title is taken
                // from the second switch.
                comprobanteTitulo = comprobanteTitulo.ToUpperInvariant();
                // This variant adds the letter to plain invoices, for example "FACTURA B".
                string comprobanteTituloFactura = contexto.tipoNota switch
                {
                    AfipNotaTipo.Credito => $"NOTA DE CRÉDITO {contexto.letra}".Trim(),
                    AfipNotaTipo.Debito => $"NOTA DE DÉBITO {contexto.letra}".Trim(),
                    _ => $"FACTURA {contexto.letra}".Trim()
                };
                // A4 shows "FACTURA" without the letter, while thermal shows "FACTURA B". Notes
                // read the same in both.
                string tituloFiscal = contexto.formato == PdfHelper.TicketFormato.A4 ? comprobanteTitulo : comprobanteTituloFactura;
                // The title is 24 pt on A4, 15 pt on T80 and 12 pt on T58 or any other format.
                float comprobanteTituloFontSize = contexto.formato switch
                {
                    PdfHelper.TicketFormato.T80 => 15f,
                    PdfHelper.TicketFormato.A4  => 24f,
                    _                           => 12f
                };
                col.Item()
                    .PaddingVertical(contexto.formato == PdfHelper.TicketFormato.A4 ? 0 : Mm(1.2f))
                    .AlignCenter()
                    .Text(tituloFiscal)
                    .FontSize(comprobanteTituloFontSize)
                    .SemiBold();
                // The numeric voucher type code (the enum cast to int) is printed only on thermal
                // copies. On A4 it is left out of this block.
                if (contexto.formato != PdfHelper.TicketFormato.A4)
                {
                    col.Item()
                        .PaddingBottom(Mm(1.0))
                        .AlignCenter()
                        .Text($"COD. ARCA {(int)contexto.tipoCbte}")
                        .FontSize(contexto.spec.FontPt - 1.5f)
                        .LetterSpacing(0.08f);
                }
                col.Item().LineHorizontal(1);
                // Each issuer line appears only when its value is present, so a missing address or
                // IIBB leaves no blank row.
                col.Item().PaddingVertical(contexto.formato == PdfHelper.TicketFormato.A4 ? 0 : Mm(1.2f))
                    .Column(emisor =>
                    {
                        emisor.Spacing(contexto.formato == PdfHelper.TicketFormato.A4 ? 0 : 1.5f);
                        if (!string.IsNullOrWhiteSpace(contexto.razonEmisor))
                            emisor.Item().Text(contexto.razonEmisor!).SemiBold().FontSize(contexto.spec.FontPt + 1);
                        if (!string.IsNullOrWhiteSpace(contexto.domicilioEmisor))
                            emisor.Item().Text(contexto.domicilioEmisor!);
                        if (!string.IsNullOrWhiteSpace(contexto.condicionEmisor))
                            emisor.Item().Text(contexto.condicionEmisor!.ToUpperInvariant());
                        if (!string.IsNullOrWhiteSpace(contexto.cuitEmisor))
                            emisor.Item().Text($"CUIT: {contexto.cuitEmisor}");
                        if (!string.IsNullOrWhiteSpace(contexto.ingresosBrutosEmisor))
                            emisor.Item().Text($"IIBB: {contexto.ingresosBrutosEmisor}");
                        if (contexto.inicioActEmisor.HasValue)
                            emisor.Item().Text($"INICIO DE ACT.: {contexto.inicioActEmisor:dd/MM/yyyy}");
                        // Header lines of the note are added only for credit and debit notes.
                        // Blank entries are skipped.
                        if (contexto.tipoNota != AfipNotaTipo.Factura)
                        {
                            foreach (var linea in contexto.notaLineas.Encabezado)
                            {
                                if (!string.IsNullOrWhiteSpace(linea))
                                    emisor.Item().Text(linea).FontSize(contexto.spec.FontPt - 1);
                            }
                        }
                    });
                col.Item().LineHorizontal(1);
                // Referencia interna.
                estadoFiscal.numeroInterno = !string.IsNullOrEmpty(contexto.cfg.NumeroInterno) ? contexto.cfg.NumeroInterno : $"{Settings.Default.TicketSeries:D4}-{Settings.Default.TicketNumber:D5}";

                // Receptor y comprobante.
                col.Item().PaddingVertical(contexto.formato == PdfHelper.TicketFormato.A4 ? 0 : Mm(1)).Column(estadoFiscal.ComponerMetadatos);

                col.Item().LineHorizontal(1);
                // When no receiver identification is required, a fixed "CONSUMIDOR FINAL" line
                // replaces the receiver data. Any client note lines follow after their own
                // divider.
                if (!contexto.requiereIdentificacion)
                {
                    col.Item().PaddingVertical(Mm(1)).Text("CONSUMIDOR FINAL").SemiBold();
                    col.Item().LineHorizontal(1);
                    if (contexto.notaLineas.Cliente.Count > 0)
                    {
                        foreach (var linea in contexto.notaLineas.Cliente)
                        {
                            if (!string.IsNullOrWhiteSpace(linea))
                                col.Item().Text(linea).FontSize(contexto.spec.FontPt - 1);
                        }
                        col.Item().LineHorizontal(1);
                    }
                }
                else
                {
                    // Tracks whether any receiver line was printed, so exactly one divider closes
                    // the receiver block. If the block is empty, a divider still opens the client
                    // note lines.
                    bool blockerClienteMostrado = false;
                    if (!string.IsNullOrWhiteSpace(contexto.datosVenta.RazonSocialReceptor))
                    {
                        col.Item().Text(contexto.datosVenta.RazonSocialReceptor.Trim()).SemiBold();
                        blockerClienteMostrado = true;
                    }
                    if (!string.IsNullOrWhiteSpace(contexto.datosVenta.DomicilioReceptor))
                    {
                        col.Item().Text(contexto.datosVenta.DomicilioReceptor.Trim());
                        blockerClienteMostrado = true;
                    }
                    var docReceptor = PdfHelper.ObtenerDescripcionDocumento(contexto.cfg);
                    if (!string.IsNullOrEmpty(docReceptor))
                    {
                        col.Item().Text(docReceptor);
                        blockerClienteMostrado = true;
                    }
                    var condicionReceptor = PdfHelper.ObtenerLeyendaCondicionIva(contexto.cfg);
                    if (!string.IsNullOrEmpty(condicionReceptor))
                    {
                        col.Item().Text(condicionReceptor);
                        blockerClienteMostrado = true;
                    }
                    if (blockerClienteMostrado)
                        col.Item().LineHorizontal(1);

                    // Example: with no name, address, document or VAT legend but two note lines,
                    // one divider comes before the notes and one after. With a name and two note
                    // lines, one divider follows the name and one follows the notes.
                    if (contexto.notaLineas.Cliente.Count > 0)
                    {
                        if (!blockerClienteMostrado)
                            col.Item().LineHorizontal(1);
                        foreach (var linea in contexto.notaLineas.Cliente)
                        {
                            if (!string.IsNullOrWhiteSpace(linea))
                                col.Item().Text(linea).FontSize(contexto.spec.FontPt - 1);
                        }
                        col.Item().LineHorizontal(1);
                    }
                }
                // Detalle de productos.
                col.Item().PaddingVertical(Mm(1)).Column(detalle =>
                {
                    detalle.Item().PaddingBottom(Mm(0.8f)).Text("DETALLE").SemiBold().FontSize(contexto.spec.FontPt - 1).LetterSpacing(0.08f);
                    // An index loop is used instead of foreach so the last item can be told apart
                    // and gets no grey divider beneath it. Three items yield two dividers, and an
                    // empty list yields only the "DETALLE" header.
                    for (int itemIndex = 0; itemIndex < contexto.itemsParaMostrar.Count; itemIndex++)
                    {
                        var it = contexto.itemsParaMostrar[itemIndex];
                        // Unit price and line total are converted separately with the same
                        // currency, rate and items-already-converted flag. The quantity-by-price
                        // text and the line amount therefore share one currency.
                        var precio = PdfHelper.ConvertirImporte(it.PrecioVenta, contexto.moneda, contexto.tasa, contexto.itemsEnMonedaDestino);
                        var importe = PdfHelper.ConvertirImporte(it.Total, contexto.moneda, contexto.tasa, contexto.itemsEnMonedaDestino);
                        // Item1 is the main description and Item2 the barcode text. Either may be
                        // blank, in which case its row is omitted.
                        var descripcion = PdfHelper.BuildTicketItemDescriptionParts(it);
                        var mainText = descripcion.Item1;
                        var barcodeText = descripcion.Item2;
                        detalle.Item()
                            .PaddingVertical(Mm(0.7f))
                            .Column(itemColumn =>
                            {
                                itemColumn.Spacing(1.5f);

                                if (!string.IsNullOrWhiteSpace(mainText))
                                {
                                    itemColumn.Item()
                                        .Text(mainText)
                                        .SemiBold()
                                        .FontSize(contexto.spec.FontPt);
                                }

                                if (!string.IsNullOrWhiteSpace(barcodeText))
                                {
                                    itemColumn.Item()
                                        .Text("Cód. " + barcodeText)
                                        .FontSize(contexto.spec.FontPt - 2);
                                }

                                itemColumn.Item()
                                    .Row(row =>
                                    {
                                        // The quantity is formatted according to whether the item
                                        // sells by weight, then shown as "quantity × unit price".
                                        // The line total is right-aligned in an auto-sized cell.
                                        var cantTxt = PesoHelper.Format(it.Cantidad, it.VentaPorPeso, true);
                                        row.RelativeItem()
                                            .Text($"{cantTxt} × {monedas.Formato(precio, contexto.moneda, contexto.esMonedaExtranjera)}")
                                            .FontSize(contexto.spec.FontPt - 1);
                                        row.AutoItem()
                                            .AlignRight()
                                            .Text(monedas.Formato(importe, contexto.moneda, true))
                                            .FontSize(contexto.spec.FontPt)
                                            .SemiBold();
                                    });
                            });

                        if (itemIndex < contexto.itemsParaMostrar.Count - 1)
                        {
                            detalle.Item()
                                .LineHorizontal(ThermalQrDividerThickness)
                                .LineColor(Colors.Grey.Medium);
                        }
                    }
                });
                col.Item().LineHorizontal(1);

                // Totales y pagos.
                estadoFiscal.saldoFavorFiscalConv = CurrencyHelper.ConvertAmount(contexto.datosVenta.SaldoFavor, contexto.moneda, contexto.tasa, 2);
                // The converted favour balance is subtracted from the converted total, and the
                // result never drops below zero. A total of 100 with a balance of 30 gives 70, and
                // with a balance of 150 gives 0. Both fields are set before the totals table is
                // composed.
                estadoFiscal.netoFinalFiscalConv = Math.Max(0m, contexto.totalConv - estadoFiscal.saldoFavorFiscalConv);
                col.Item().PaddingVertical(Mm(1.2f)).Table(estadoFiscal.ComponerTotales);
                // Línea gruesa antes de la sección de pagos.
                col.Item().LineHorizontal(2);
                // A missing payment list becomes an empty list, so RenderMetodosPago always
                // receives a non-null collection.
                var pagosDetalle = contexto.datosVenta.PagosDetalle?.ToList()
                    ?? new System.Collections.Generic.List<PagoDetalle>();

                PdfHelper.RenderMetodosPago(col, pagosDetalle, contexto.datosVenta.MetodoPago, contexto.moneda, contexto.datosVenta.Vuelto, contexto.datosVenta.VueltoFormateado, contexto.datosVenta.MontoPagadoFormateado, contexto.datosVenta.MontoPagadoText);

                col.Item().LineHorizontal(1);
                // IVA Desglose: desglose por alícuota. En Factura C, AFIP entiende según marco legal actual que no se discrimina IVA.
                if (!string.Equals(contexto.letra, "C", StringComparison.OrdinalIgnoreCase))
                {
                    // The itemised breakdown by rate uses its own context object, which shares
                    // this copy's fiscal state. Otherwise a transparency legend and the
                    // VAT-included summary are printed.
                    if (contexto.mostrarIvaEscalonado)
                    {
                        var ivaEscalonado = new PdfHelper.IvaDiscriminadoContexto();
                        ivaEscalonado.estadoFiscal = estadoFiscal;
                        // All three column widths are 6 on T58 and T80 and 5 on A4 and any other
                        // format.
                        var (aliCol, baseCol, ivaCol) = contexto.formato switch
                        {
                            PdfHelper.TicketFormato.T58 => (6f, 6f, 6f),
                            PdfHelper.TicketFormato.T80 => (6f, 6f, 6f),
                            _ => (5f, 5f, 5f)
                        };
                        ivaEscalonado.aliCol = aliCol;
                        ivaEscalonado.baseCol = baseCol;
                        ivaEscalonado.ivaCol = ivaCol;

                        col.Item()
                            .PaddingVertical(Mm(1))
                            .Column(ivaEscalonado.ComponerIvaDiscriminado);
                    }
                    else
                    {
                        col.Item().PaddingVertical(Mm(1)).Column(c =>
                        {
                            c.Spacing(1);
                            c.Item().AlignLeft().Text("Reg. transparencia fiscal al consumidor. Ley 27.743").Light().FontSize(contexto.spec.FontPt - 1);
                            c.Spacing(0.5f);
                        });
                        col.Item().PaddingVertical(Mm(1)).Column(estadoFiscal.ComponerIvaIncluido);
                    }
                }
                col.Item().LineHorizontal(1);
                // The exchange rate line appears only for USD receipts that have a positive rate,
                // formatted with two decimals against the local currency code.
                if (contexto.esUsd && contexto.tasa > 0)
                    col.Item().AlignLeft().Text($"Tipo de cambio: 1 USD = {contexto.tasa:N2} {CurrencyFormatter.GetLocalDisplayCode()}").FontSize(contexto.spec.FontPt - 1);
                col.Item().LineHorizontal(1);
                if (contexto.mostrarLeyendaCreditoFiscal)
                {
                    col.Item().PaddingVertical(Mm(1.5)).AlignCenter().Text(LeyendaCreditoFiscalMonotributo).FontSize(contexto.spec.FontPt - 1).Italic();
                    col.Item().LineHorizontal(1);
                }
                // On A4 the logo is only padded and fitted, while thermal formats size it
                // explicitly: 28×13.5 mm on T58 and 36×17 mm on T80. The 60×28 fallback is never
                // reached here, because A4 takes the other branch.
                if (contexto.formato == PdfHelper.TicketFormato.A4)
                {
                    col.Item().Padding(12f).AlignCenter().Image(contexto.arcaLogo).FitArea();
                }
                else
                {
                    var (logoWidthMm, logoHeightMm) = contexto.formato switch
                    {
                        PdfHelper.TicketFormato.T58 => (28f, 13.5f),
                        PdfHelper.TicketFormato.T80 => (36f, 17f),
                        _ => (60f, 28f)
                    };
                    col.Item().PaddingVertical(Mm(1.5)).AlignCenter().Width(Mm(logoWidthMm)).Height(Mm(logoHeightMm)).Image(contexto.arcaLogo).FitArea();
                }
                // The disclaimer uses a fixed 6.5 pt on T58. Other formats use one point below the
                // base font.
                col.Item().PaddingBottom(contexto.formato == PdfHelper.TicketFormato.A4 ? 4 : 1).AlignCenter().Text("Esta administracion no se responsabiliza por la veracidad de los datos ingresados en el detalle de la operacion.").FontSize(contexto.formato switch { PdfHelper.TicketFormato.T58 => 6.5f, _ => contexto.spec.FontPt - 1 }).Italic();
                // Divider thickness and QR padding depend on the format and frame the CAE block,
                // the optional province legend and the QR.
                var qrSeparatorThickness = PdfHelper.GetAfipQrDividerThickness(contexto.formato);
                var qrVerticalPaddingMm = PdfHelper.GetAfipQrVerticalPaddingMm(contexto.formato);
                col.Item().LineHorizontal(qrSeparatorThickness);
                col.Item().PaddingTop(Mm(1)).AlignCenter().Text($"C.A.E. N° {contexto.afip.Cae}").SemiBold();
                col.Item().PaddingBottom(Mm(1)).AlignCenter().Text($"Vencimiento {contexto.afip.VtoCae:dd/MM/yyyy}");
                col.Item().LineHorizontal(qrSeparatorThickness);
                // The province legend is added only for receiver condition code 5, and only when a
                // legend exists for the issuer's province.
                if (contexto.datosVenta.CondIvaRecCodigo == 5 &&
                    PdfHelper.TryObtenerLeyendaProvincia(contexto.provinciaEmisor, out var leyendaProvincia))
                {
                    col.Item().AlignCenter().Text(leyendaProvincia).FontSize(contexto.spec.FontPt - 1);
                    col.Item().LineHorizontal(qrSeparatorThickness);
                }
                // The QR receives the unconverted total together with currency and rate, plus the
                // full item list rather than the displayed one.
                var fiscalQrSvg = PdfHelper.GenerarQrSvg(contexto.afip, contexto.datosVenta, contexto.total, contexto.moneda, contexto.tasa, contexto.fechaEmi, contexto.tipoCbte, contexto.itemsList, contexto.itemsEnMonedaDestino);
                // Tamaño del QR en mm según formato; A4 45×45.
                var qrPixelsTermico = contexto.formato switch
                {
                    PdfHelper.TicketFormato.T58 => 38f,
                    PdfHelper.TicketFormato.T80 => (Settings.Default.BarcodeDpi > 0 && Settings.Default.BarcodeDpi <= 203) ? 45f : 38f,
                    _ => 45f
                };
                float qrSizeMm = contexto.formato == PdfHelper.TicketFormato.A4 ? 45f : qrPixelsTermico;
                col.Item()
                    .PaddingVertical(Mm(qrVerticalPaddingMm))
                    .AlignCenter()
                    .Width(Mm(qrSizeMm))
                    .Height(Mm(qrSizeMm))
                    .Svg(fiscalQrSvg);
                // Thermal copies end with a divider and the generated-by footer. A4 ends at the
                // QR.
                if (contexto.formato != PdfHelper.TicketFormato.A4)
                {
                    col.Item().LineHorizontal(qrSeparatorThickness);
                    col.Item().Element(e => RenderGeneradoConPrirato(e, contexto.spec, contexto.formato));
                }
            }
        }
        private sealed partial class EstadoFiscal
        {
            /// <summary>
            /// Internal reference, set just before the receipt metadata section is composed.
            /// </summary>
            public string numeroInterno;
            /// <summary>
            /// Favour balance converted to the receipt currency and rounded to two decimals.
            /// </summary>
            public decimal saldoFavorFiscalConv;
            /// <summary>
            /// Converted total minus the converted favour balance, clamped at zero.
            /// </summary>
            public decimal netoFinalFiscalConv;
            /// <summary>
            /// Back-reference to the page this state belongs to, assigned right after construction.
            /// </summary>
            public PdfHelper.PaginaCopia pagina;
            public EstadoFiscal()
            {
            }
        }
    }
}
