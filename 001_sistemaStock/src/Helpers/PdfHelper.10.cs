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
        private sealed partial class fnq
        {
            internal void awbu(ColumnDescriptor col)
            {
                // One shared state object is filled in here and read by the receptor, totals and
                // VAT callbacks below. Each field must be assigned before the callback that reads
                // it is passed to Column or Table.
                var estadoFiscal = new PdfHelper.fnr();
                estadoFiscal.awbv = this;
                // Thermal formats get a small gap between items, while A4 stacks them with no gap.
                col.Spacing(awbr.formato == PdfHelper.TicketFormato.A4 ? 0 : 1.25f);
                if (awbr.businessLogo != null)
                {
                    // Logo height is capped per format: 15 mm on 58 mm paper, 25 mm on 80 mm, and
                    // 40 mm otherwise. FitArea keeps the aspect ratio inside that cap.
                    var maxLogoHeight = awbr.formato switch
                    {
                        PdfHelper.TicketFormato.T58 => 15f,
                        PdfHelper.TicketFormato.T80 => 25f,
                        _ => 40f
                    };

                    col.Item()
                        .AlignCenter()
                        .PaddingBottom(Mm(2))
                        .MaxHeight(Mm(maxLogoHeight))
                        .Image(awbr.businessLogo)
                        .FitArea();
                }
                col.Item().LineHorizontal(1);
                if (awbr.formato == PdfHelper.TicketFormato.A4)
                    col.Item().AlignCenter().Text(etiqueta).SemiBold();
                string comprobanteTitulo = awbr.tipoNota switch
                {
                    AfipNotaTipo.Credito => $"NOTA DE CRÉDITO {awbr.letra}".Trim(),
                    AfipNotaTipo.Debito => $"NOTA DE DÉBITO {awbr.letra}".Trim(),
                    _ => "FACTURA"
                };
                comprobanteTitulo = comprobanteTitulo.ToUpperInvariant();
                string comprobanteTituloFactura = awbr.tipoNota switch
                {
                    AfipNotaTipo.Credito => $"NOTA DE CRÉDITO {awbr.letra}".Trim(),
                    AfipNotaTipo.Debito => $"NOTA DE DÉBITO {awbr.letra}".Trim(),
                    _ => $"FACTURA {awbr.letra}".Trim()
                };
                // On A4 an invoice title has no letter, because the letter is shown elsewhere on
                // that layout. Thermal tickets append the letter, so a ticket reads "FACTURA B"
                // while A4 reads "FACTURA". Credit and debit notes carry the letter in both cases.
                string tituloFiscal = awbr.formato == PdfHelper.TicketFormato.A4 ? comprobanteTitulo : comprobanteTituloFactura;
                // A4 uses 24 pt for the title, T80 uses 15 pt, and any other format falls back to
                // 12 pt.
                float comprobanteTituloFontSize = awbr.formato switch
                {
                    PdfHelper.TicketFormato.T80 => 15f,
                    PdfHelper.TicketFormato.A4  => 24f,
                    _                           => 12f
                };
                col.Item()
                    .PaddingVertical(awbr.formato == PdfHelper.TicketFormato.A4 ? 0 : Mm(1.2f))
                    .AlignCenter()
                    .Text(tituloFiscal)
                    .FontSize(comprobanteTituloFontSize)
                    .SemiBold();
                // The voucher type code is printed only on thermal tickets, as the integer value
                // of the type.
                if (awbr.formato != PdfHelper.TicketFormato.A4)
                {
                    col.Item()
                        .PaddingBottom(Mm(1.0))
                        .AlignCenter()
                        .Text($"COD. ARCA {(int)awbr.tipoCbte}")
                        .FontSize(awbr.spec.FontPt - 1.5f)
                        .LetterSpacing(0.08f);
                }
                col.Item().LineHorizontal(1);
                col.Item().PaddingVertical(awbr.formato == PdfHelper.TicketFormato.A4 ? 0 : Mm(1.2f))
                    .Column(emisor =>
                    {
                        emisor.Spacing(awbr.formato == PdfHelper.TicketFormato.A4 ? 0 : 1.5f);
                        if (!string.IsNullOrWhiteSpace(awbr.razonEmisor))
                            emisor.Item().Text(awbr.razonEmisor!).SemiBold().FontSize(awbr.spec.FontPt + 1);
                        if (!string.IsNullOrWhiteSpace(awbr.domicilioEmisor))
                            emisor.Item().Text(awbr.domicilioEmisor!);
                        if (!string.IsNullOrWhiteSpace(awbr.condicionEmisor))
                            emisor.Item().Text(awbr.condicionEmisor!.ToUpperInvariant());
                        if (!string.IsNullOrWhiteSpace(awbr.cuitEmisor))
                            emisor.Item().Text($"CUIT: {awbr.cuitEmisor}");
                        if (!string.IsNullOrWhiteSpace(awbr.ingresosBrutosEmisor))
                            emisor.Item().Text($"IIBB: {awbr.ingresosBrutosEmisor}");
                        if (awbr.inicioActEmisor.HasValue)
                            emisor.Item().Text($"INICIO DE ACT.: {awbr.inicioActEmisor:dd/MM/yyyy}");
                        // Extra header lines are printed only on credit and debit notes, never on
                        // invoices. Blank entries are skipped.
                        if (awbr.tipoNota != AfipNotaTipo.Factura)
                        {
                            foreach (var linea in awbr.notaLineas.Encabezado)
                            {
                                if (!string.IsNullOrWhiteSpace(linea))
                                    emisor.Item().Text(linea).FontSize(awbr.spec.FontPt - 1);
                            }
                        }
                    });
                col.Item().LineHorizontal(1);
                // Referencia interna.
                estadoFiscal.numeroInterno = !string.IsNullOrEmpty(awbr.cfg.NumeroInterno) ? awbr.cfg.NumeroInterno : $"{Settings.Default.TicketSeries:D4}-{Settings.Default.TicketNumber:D5}";

                // Receptor y comprobante.
                col.Item().PaddingVertical(awbr.formato == PdfHelper.TicketFormato.A4 ? 0 : Mm(1)).Column(estadoFiscal.awbw);

                col.Item().LineHorizontal(1);
                // A customer who needs no identification is printed as a fixed label. Any note
                // lines for the customer still follow it.
                if (!awbr.requiereIdentificacion)
                {
                    col.Item().PaddingVertical(Mm(1)).Text("CONSUMIDOR FINAL").SemiBold();
                    col.Item().LineHorizontal(1);
                    if (awbr.notaLineas.Cliente.Count > 0)
                    {
                        foreach (var linea in awbr.notaLineas.Cliente)
                        {
                            if (!string.IsNullOrWhiteSpace(linea))
                                col.Item().Text(linea).FontSize(awbr.spec.FontPt - 1);
                        }
                        col.Item().LineHorizontal(1);
                    }
                }
                else
                {
                    // This tracks whether any receptor line was printed, so that a closing
                    // separator is drawn only under a non-empty block.
                    bool blockerClienteMostrado = false;
                    if (!string.IsNullOrWhiteSpace(awbr.datosVenta.RazonSocialReceptor))
                    {
                        col.Item().Text(awbr.datosVenta.RazonSocialReceptor.Trim()).SemiBold();
                        blockerClienteMostrado = true;
                    }
                    if (!string.IsNullOrWhiteSpace(awbr.datosVenta.DomicilioReceptor))
                    {
                        col.Item().Text(awbr.datosVenta.DomicilioReceptor.Trim());
                        blockerClienteMostrado = true;
                    }
                    var docReceptor = PdfHelper.ObtenerDescripcionDocumento(awbr.cfg);
                    if (!string.IsNullOrEmpty(docReceptor))
                    {
                        col.Item().Text(docReceptor);
                        blockerClienteMostrado = true;
                    }
                    var condicionReceptor = PdfHelper.ObtenerLeyendaCondicionIva(awbr.cfg);
                    if (!string.IsNullOrEmpty(condicionReceptor))
                    {
                        col.Item().Text(condicionReceptor);
                        blockerClienteMostrado = true;
                    }
                    if (blockerClienteMostrado)
                        col.Item().LineHorizontal(1);

                    if (awbr.notaLineas.Cliente.Count > 0)
                    {
                        // When no receptor data was printed, this separator still sets the note
                        // lines apart from what comes before.
                        if (!blockerClienteMostrado)
                            col.Item().LineHorizontal(1);
                        foreach (var linea in awbr.notaLineas.Cliente)
                        {
                            if (!string.IsNullOrWhiteSpace(linea))
                                col.Item().Text(linea).FontSize(awbr.spec.FontPt - 1);
                        }
                        col.Item().LineHorizontal(1);
                    }
                }
                // Detalle de productos.
                col.Item().PaddingVertical(Mm(1)).Column(detalle =>
                {
                    detalle.Item().PaddingBottom(Mm(0.8f)).Text("DETALLE").SemiBold().FontSize(awbr.spec.FontPt - 1).LetterSpacing(0.08f);
                    for (int itemIndex = 0; itemIndex < awbr.itemsParaMostrar.Count; itemIndex++)
                    {
                        var it = awbr.itemsParaMostrar[itemIndex];
                        // Unit price and line total are converted with the same currency, rate and
                        // flag, so each row stays consistent with itself.
                        var precio = PdfHelper.ConvertirImporte(it.PrecioVenta, awbr.moneda, awbr.tasa, awbr.itemsEnMonedaDestino);
                        var importe = PdfHelper.ConvertirImporte(it.Total, awbr.moneda, awbr.tasa, awbr.itemsEnMonedaDestino);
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
                                        .FontSize(awbr.spec.FontPt);
                                }

                                if (!string.IsNullOrWhiteSpace(barcodeText))
                                {
                                    itemColumn.Item()
                                        .Text("Cód. " + barcodeText)
                                        .FontSize(awbr.spec.FontPt - 2);
                                }

                                itemColumn.Item()
                                    .Row(row =>
                                    {
                                        // The quantity is formatted as a weight when the item is
                                        // sold by weight.
                                        var cantTxt = PesoHelper.Format(it.Cantidad, it.VentaPorPeso, true);
                                        row.RelativeItem()
                                            .Text($"{cantTxt} × {monedas.Formato(precio, awbr.moneda, awbr.esMonedaExtranjera)}")
                                            .FontSize(awbr.spec.FontPt - 1);
                                        row.AutoItem()
                                            .AlignRight()
                                            .Text(monedas.Formato(importe, awbr.moneda, true))
                                            .FontSize(awbr.spec.FontPt)
                                            .SemiBold();
                                    });
                            });

                        // Dividers go only between items, so none follows the last one. An empty
                        // item list prints just the heading.
                        if (itemIndex < awbr.itemsParaMostrar.Count - 1)
                        {
                            detalle.Item()
                                .LineHorizontal(ThermalQrDividerThickness)
                                .LineColor(Colors.Grey.Medium);
                        }
                    }
                });
                col.Item().LineHorizontal(1);

                // Totales y pagos.
                estadoFiscal.saldoFavorFiscalConv = CurrencyHelper.ConvertAmount(awbr.datosVenta.SaldoFavor, awbr.moneda, awbr.tasa, 2);
                // The net amount is clamped at zero so a credit larger than the total never prints
                // a negative amount. For example, a total of 100 with a credit of 150 gives 0, not
                // -50.
                estadoFiscal.netoFinalFiscalConv = Math.Max(0m, awbr.totalConv - estadoFiscal.saldoFavorFiscalConv);
                col.Item().PaddingVertical(Mm(1.2f)).Table(estadoFiscal.awbx);
                // Línea gruesa antes de la sección de pagos.
                col.Item().LineHorizontal(2);
                // A missing payment list becomes an empty list, so the payment renderer never
                // receives null.
                var pagosDetalle = awbr.datosVenta.PagosDetalle?.ToList()
                    ?? new System.Collections.Generic.List<PagoDetalle>();

                PdfHelper.RenderMetodosPago(col, pagosDetalle, awbr.datosVenta.MetodoPago, awbr.moneda, awbr.datosVenta.Vuelto, awbr.datosVenta.VueltoFormateado, awbr.datosVenta.MontoPagadoFormateado, awbr.datosVenta.MontoPagadoText);

                col.Item().LineHorizontal(1);
                // IVA Desglose: desglose por alícuota. En Factura C, AFIP entiende según marco legal actual que no se discrimina IVA.
                if (!string.Equals(awbr.letra, "C", StringComparison.OrdinalIgnoreCase))
                {
                    if (awbr.mostrarIvaEscalonado)
                    {
                        var ivaEscalonado = new PdfHelper.fnt();
                        ivaEscalonado.awcd = estadoFiscal;
                        // All three VAT columns get equal relative widths. Thermal formats use 6
                        // for each and A4 uses 5.
                        var (aliCol, baseCol, ivaCol) = awbr.formato switch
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
                            .Column(ivaEscalonado.awcg);
                    }
                    else
                    {
                        col.Item().PaddingVertical(Mm(1)).Column(c =>
                        {
                            c.Spacing(1);
                            c.Item().AlignLeft().Text("Reg. transparencia fiscal al consumidor. Ley 27.743").Light().FontSize(awbr.spec.FontPt - 1);
                            c.Spacing(0.5f);
                        });
                        col.Item().PaddingVertical(Mm(1)).Column(estadoFiscal.awby);
                    }
                }
                col.Item().LineHorizontal(1);
                // The exchange-rate line needs both a USD document and a positive rate. A zero
                // rate prints nothing.
                if (awbr.esUsd && awbr.tasa > 0)
                    col.Item().AlignLeft().Text($"Tipo de cambio: 1 USD = {awbr.tasa:N2} {CurrencyFormatter.GetLocalDisplayCode()}").FontSize(awbr.spec.FontPt - 1);
                col.Item().LineHorizontal(1);
                if (awbr.mostrarLeyendaCreditoFiscal)
                {
                    col.Item().PaddingVertical(Mm(1.5)).AlignCenter().Text(LeyendaCreditoFiscalMonotributo).FontSize(awbr.spec.FontPt - 1).Italic();
                    col.Item().LineHorizontal(1);
                }
                if (awbr.formato == PdfHelper.TicketFormato.A4)
                {
                    col.Item().Padding(12f).AlignCenter().Image(awbr.arcaLogo).FitArea();
                }
                else
                {
                    // Thermal formats draw the tax-authority logo in a fixed box. The last arm is
                    // used only for a format other than T58 or T80 that is not A4, since A4 takes
                    // the other branch.
                    var (logoWidthMm, logoHeightMm) = awbr.formato switch
                    {
                        PdfHelper.TicketFormato.T58 => (28f, 13.5f),
                        PdfHelper.TicketFormato.T80 => (36f, 17f),
                        _ => (60f, 28f)
                    };
                    col.Item().PaddingVertical(Mm(1.5)).AlignCenter().Width(Mm(logoWidthMm)).Height(Mm(logoHeightMm)).Image(awbr.arcaLogo).FitArea();
                }
                // On T58 this disclaimer uses a fixed 6.5 pt instead of following the base font
                // size, which keeps it narrow on the small paper.
                col.Item().PaddingBottom(awbr.formato == PdfHelper.TicketFormato.A4 ? 4 : 1).AlignCenter().Text("Esta administracion no se responsabiliza por la veracidad de los datos ingresados en el detalle de la operacion.").FontSize(awbr.formato switch { PdfHelper.TicketFormato.T58 => 6.5f, _ => awbr.spec.FontPt - 1 }).Italic();
                // Separator thickness and QR padding come from per-format helpers, so the lines
                // around the CAE and QR match each other.
                var qrSeparatorThickness = PdfHelper.GetAfipQrDividerThickness(awbr.formato);
                var qrVerticalPaddingMm = PdfHelper.GetAfipQrVerticalPaddingMm(awbr.formato);
                col.Item().LineHorizontal(qrSeparatorThickness);
                col.Item().PaddingTop(Mm(1)).AlignCenter().Text($"C.A.E. N° {awbr.afip.Cae}").SemiBold();
                col.Item().PaddingBottom(Mm(1)).AlignCenter().Text($"Vencimiento {awbr.afip.VtoCae:dd/MM/yyyy}");
                col.Item().LineHorizontal(qrSeparatorThickness);
                // The provincial legend prints only for receptor condition code 5, and only when a
                // legend exists for the issuer's province. Its own separator is drawn only in that
                // case.
                if (awbr.datosVenta.CondIvaRecCodigo == 5 &&
                    PdfHelper.TryObtenerLeyendaProvincia(awbr.provinciaEmisor, out var leyendaProvincia))
                {
                    col.Item().AlignCenter().Text(leyendaProvincia).FontSize(awbr.spec.FontPt - 1);
                    col.Item().LineHorizontal(qrSeparatorThickness);
                }
                // The QR content is built from the unconverted total together with the currency
                // and rate, not from the converted amounts shown above.
                var fiscalQrSvg = PdfHelper.GenerarQrSvg(awbr.afip, awbr.datosVenta, awbr.total, awbr.moneda, awbr.tasa, awbr.fechaEmi, awbr.tipoCbte, awbr.itemsList, awbr.itemsEnMonedaDestino);
                // Tamaño del QR en mm según formato; A4 45×45.
                var qrPixelsTermico = awbr.formato switch
                {
                    PdfHelper.TicketFormato.T58 => 38f,
                    PdfHelper.TicketFormato.T80 => (Settings.Default.BarcodeDpi > 0 && Settings.Default.BarcodeDpi <= 203) ? 45f : 38f,
                    _ => 45f
                };
                // A4 always uses 45 mm whatever the thermal size came out as.
                float qrSizeMm = awbr.formato == PdfHelper.TicketFormato.A4 ? 45f : qrPixelsTermico;
                col.Item()
                    .PaddingVertical(Mm(qrVerticalPaddingMm))
                    .AlignCenter()
                    .Width(Mm(qrSizeMm))
                    .Height(Mm(qrSizeMm))
                    .Svg(fiscalQrSvg);
                // Only thermal tickets end with a separator and the generator footer. A4 ends at
                // the QR.
                if (awbr.formato != PdfHelper.TicketFormato.A4)
                {
                    col.Item().LineHorizontal(qrSeparatorThickness);
                    col.Item().Element(e => RenderGeneradoConPrirato(e, awbr.spec, awbr.formato));
                }
            }
        }
        private sealed partial class fnr
        {
            public string numeroInterno;
            public decimal saldoFavorFiscalConv;
            public decimal netoFinalFiscalConv;
            public PdfHelper.fnq awbv;
            public fnr()
            {
            }
        }
    }
}
