/*
 * Builds non-fiscal sale tickets as PDFs. The A4 format is handed off to HtmlInvoiceHelper. Every
 * other format is laid out here with QuestPDF on one page whose height is fixed before layout.
 * That height comes from line and block estimates, so the estimate must cover the blocks drawn
 * later: header, client data, associated vouchers, note, optional QR, items, adjustments, total,
 * payments and footer. The client-data and IVA-legend helpers supply the customer block. Their
 * output depends on the shared MostrarDatosFiscales flag and on the receptor's IVA code.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using sistemaStock.Models;
using sistemaStock.Services;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
namespace sistemaStock.Helpers;

public static partial class PdfHelper
{
    /// <summary>
    /// Maps the receptor's IVA code to a printed legend, or returns null when fiscal data are
    /// hidden, cv is null or the code is not 1, 4, 5 or 6. Code 6 prints the normalized selected
    /// condition if there is one, and "Monotributo" otherwise. Code 4 prints "IVA EXENTO" only when
    /// the selected text contains "Exento" in any case. For example, "Iva exento" gives "IVA
    /// EXENTO", while a null or blank selection gives "NO RESPONSABLE IVA".
    /// </summary>
    private static string? ObtenerLeyendaCondicionIva(IConfirmarVentaData? cv)
    {
        if (!MostrarDatosFiscales)
        {
            return null;
        }

        if (cv == null)
        {
            return null;
        }

        return cv.CondIvaRecCodigo switch
        {
            1 => "IVA RESPONSABLE INSCRIPTO",
            5 => "CONSUMIDOR FINAL",
            6 => !string.IsNullOrWhiteSpace(cv.CondicionIvaReceptorSeleccionada)
                ? NormalizarLeyendaMonotributo(cv.CondicionIvaReceptorSeleccionada)
                : "Monotributo",
            4 => (cv.CondicionIvaReceptorSeleccionada?.Contains("Exento", StringComparison.OrdinalIgnoreCase) ?? false)
                ? "IVA EXENTO"
                : "NO RESPONSABLE IVA",
            _ => null
        };
    }

    /// <summary>
    /// Matches by case-insensitive substring, so "Iva Responsable Inscripto" is true and null or
    /// blank text is false.
    /// </summary>
    private static bool EsResponsableInscripto(string? condicion)
    {
        if (string.IsNullOrWhiteSpace(condicion))
        {
            return false;
        }

        return condicion.Contains("RESPONSABLE INSCRIPTO", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when the emitter is Responsable Inscripto, datos is present and the receptor is a
    /// monotributista. Unlike the legend lookup, this does not read MostrarDatosFiscales. Example:
    /// an emitter of "IVA RESPONSABLE INSCRIPTO" with receptor code 5 and a blank selected
    /// condition returns false.
    /// </summary>
    internal static bool DebeMostrarLeyendaCreditoFiscal(string? condicionIvaEmisor, IConfirmarVentaData? datos)
    {
        if (!EsResponsableInscripto(condicionIvaEmisor) || datos == null)
        {
            return false;
        }

        // Code 6 is accepted before any text is checked, so a missing selected condition does not
        // matter for it.
        if (datos.CondIvaRecCodigo == 6)
        {
            return true;
        }

        var condicionReceptor = datos.CondicionIvaReceptorSeleccionada;
        if (string.IsNullOrWhiteSpace(condicionReceptor))
        {
            return false;
        }

        // For other codes the selected text decides, after the same normalization used for the
        // printed legend.
        return NormalizarLeyendaMonotributo(condicionReceptor)
            .Contains("Monotributo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the receptor lines in this order: name in semibold, address, document description,
    /// IVA legend. The return value is true whenever the client is identified, even if no line was
    /// written. GenerarNoFiscal uses that result to choose which note, voucher and vendor lines
    /// follow.
    /// </summary>
    private static bool TryAgregarDatosCliente(ColumnDescriptor col, IConfirmarVentaData? cv, bool agregarSeparadorFinal = true)
    {
        if (col is null) throw new ArgumentNullException(nameof(col));
        if (!ClienteIdentificado(cv))
        {
            return false;
        }

        if (cv == null)
        {
            return false;
        }

        var huboDatosCliente = false;
        var condicionMostrada = false;

        if (!string.IsNullOrWhiteSpace(cv.RazonSocialReceptor))
        {
            col.Item().Text(cv.RazonSocialReceptor.Trim()).SemiBold();
            huboDatosCliente = true;
        }

        if (!string.IsNullOrWhiteSpace(cv.DomicilioReceptor))
        {
            col.Item().Text(cv.DomicilioReceptor.Trim());
            huboDatosCliente = true;
        }

        var descripcionDocumento = ObtenerDescripcionDocumento(cv);
        if (!string.IsNullOrEmpty(descripcionDocumento))
        {
            col.Item().Text(descripcionDocumento);
            huboDatosCliente = true;
        }

        var leyendasIva = ObtenerLeyendaCondicionIva(cv);
        if (!string.IsNullOrEmpty(leyendasIva))
        {
            col.Item().Text(leyendasIva);
            huboDatosCliente = true;
            condicionMostrada = true;
        }

        // The closing line is drawn only when something was written and no IVA legend ended the
        // block. When the legend is shown, no separator is added here.
        if (agregarSeparadorFinal && huboDatosCliente && !condicionMostrada)
        {
            col.Item().LineHorizontal(1);
        }

        return true;
    }

    /// <summary>
    /// Variant for exchange tickets. It returns true only if at least one line was actually
    /// written, so a client whose TieneDatos is true but whose fields are all blank yields false.
    /// The IVA condition is printed as given, not mapped through a code. This method never draws a
    /// separator.
    /// </summary>
    private static bool TryAgregarDatosClienteCambio(ColumnDescriptor col,
        PdfHelper.TicketCambioClienteDatos? cliente)
    {
        if (col is null) throw new ArgumentNullException(nameof(col));
        if (cliente == null || !cliente.TieneDatos)
        {
            return false;
        }

        var huboDatos = false;

        if (!string.IsNullOrWhiteSpace(cliente.RazonSocial))
        {
            col.Item().Text(cliente.RazonSocial.Trim()).SemiBold();
            huboDatos = true;
        }

        if (!string.IsNullOrWhiteSpace(cliente.Domicilio))
        {
            col.Item().Text(cliente.Domicilio.Trim());
            huboDatos = true;
        }

        if (!string.IsNullOrWhiteSpace(cliente.Documento))
        {
            col.Item().Text(cliente.Documento.Trim());
            huboDatos = true;
        }

        // The condition line follows the same MostrarDatosFiscales switch as the sale legend.
        if (MostrarDatosFiscales && !string.IsNullOrWhiteSpace(cliente.CondicionIva))
        {
            col.Item().Text(cliente.CondicionIva.Trim());
            huboDatos = true;
        }

        return huboDatos;
    }

    /// <summary>
    /// Stacked layout for narrow tickets. Each item becomes a block holding its description, an
    /// optional "Cod." barcode line, and a row with "quantity x unit" on the left and the line
    /// amount on the right. The unit shown is PrecioVenta as stored, and the amount is it.Total,
    /// both converted with the same rate rule.
    /// </summary>
    private static void RenderNoFiscalItemsThermal(ColumnDescriptor col, IReadOnlyList<VentaItem> items, PdfHelper.Spec spec, string moneda, decimal tasa, bool itemsEnMonedaDestino, bool esMonedaExtranjera, PdfHelper.TicketFormato formato)
    {
        // Item padding is 0.8 mm on T58 and 1.0 mm on other formats.
        var sectionSpacing = formato == PdfHelper.TicketFormato.T58 ? 0.8f : 1.0f;
        col.Item().PaddingBottom(Mm(0.8f)).Text("DETALLE").SemiBold()
            .FontSize(spec.FontPt - 1).LetterSpacing(0.08f);

        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            decimal precio = ConvertirImporte(it.PrecioVenta, moneda, tasa, itemsEnMonedaDestino);
            decimal importe = ConvertirImporte(it.Total, moneda, tasa, itemsEnMonedaDestino);
            var (mainText, barcodeText) = BuildTicketItemDescriptionParts(it);

            col.Item().PaddingVertical(Mm(sectionSpacing)).Column(row =>
            {
                row.Spacing(1.5f);
                if (!string.IsNullOrWhiteSpace(mainText))
                {
                    row.Item().Text(mainText).SemiBold().FontSize(spec.FontPt);
                }

                if (!string.IsNullOrWhiteSpace(barcodeText))
                {
                    row.Item().Text("Cod. " + barcodeText).FontSize(spec.FontPt - 1);
                }

                row.Item().Row(values =>
                {
                    var cant = PesoHelper.Format(it.Cantidad, it.VentaPorPeso, true);
                    var unit = monedas.Formato(precio, moneda, esMonedaExtranjera);
                    values.RelativeItem().Text($"{cant} x {unit}").FontSize(spec.FontPt - 0.5f);
                    values.AutoItem().AlignRight().Text(monedas.Formato(importe, moneda, true))
                        .SemiBold().FontSize(spec.FontPt);
                });
            });

            // Dividers go only between items: one item gets none, and an empty list prints just
            // the "DETALLE" heading.
            if (i < items.Count - 1)
            {
                col.Item().LineHorizontal(ThermalQrDividerThickness).LineColor(Colors.Grey.Medium);
            }
        }
    }

    // Ticket/comprobante NO fiscal. Seleccionable
    public static void GenerarNoFiscal(
        IEnumerable<VentaItem> items,
        IConfirmarVentaData? cv,
        decimal total,
        string path,
        PdfHelper.TicketFormato formato, string ticketId,
        string moneda,
        decimal tasa,
        decimal descuentoGlobal,
        decimal recargoGlobal,
        int copias = 1,
        bool imprimir = false,
        DateTime? fechaEmision = null,
        NotaPdfMetadata? notaMetadata = null,
        bool itemsEnMonedaDestino = false,
        string? encabezadoPersonalizado = null,
        string? barcodePayload = null,
        string? barcodeCaption = null)
    {
        // cv is required even though the parameter is nullable; a null value throws before
        // anything is written.
        if (cv == null) throw new ArgumentNullException(nameof(cv));

        var datosVenta = cv;
        // The rate is replaced by SaleAmountsHelper.HistoricalRate before either branch, so the A4
        // and thermal outputs convert amounts with the same adjusted rate.
        tasa = SaleAmountsHelper.HistoricalRate(moneda, tasa, 0m);
        // Without an explicit date, the ticket shows the current local time.
        var fechaEmi = fechaEmision ?? DateTime.Now;
        var esMonedaExtranjera = !CurrencyFormatter.IsLocalCurrency(moneda);

        if (formato == PdfHelper.TicketFormato.A4)
        {
            // The A4 branch receives the unfiltered items and is the only place copias is passed
            // on. Nothing below runs for A4.
            HtmlInvoiceHelper.GenerarNoFiscalA4Pdf(items, cv, total, path, descuentoGlobal, recargoGlobal, moneda, tasa, fechaEmi, ticketId, copias, notaMetadata, itemsEnMonedaDestino, encabezadoPersonalizado, barcodePayload, barcodeCaption);
            return;
        }
        const string fontColor = "#000000";
        // Adjustment items are left out of the printed list. TOTAL still prints the total
        // parameter, so the sum of the listed lines may differ from it.
        var itemsList = items.Where(it => !EsItemAjuste(it)).ToList();
        var spec = PdfHelper.SNF(formato);
        // The associated-voucher lines are built once and used both for the height estimate and in
        // either client branch.
        var asociadosClienteLineas = ConstruirLineasComprobantesAsociados(notaMetadata);

        // Tamaño dinámico
        var mostrarDatosCliente = ClienteIdentificado(cv);
        // The vendor line is counted in the estimate whenever this is true, but it is drawn only
        // in the identified-client branch.
        var mostrarVendedor = DebeMostrarVendedor(cv);
        var presupuestoBarcodePayload = barcodePayload;
        var presupuestoBarcodeCaption = barcodeCaption;

        // Besides the client, vendor, note and QR lines added below, the 12 extra lines cover the
        // fixed header, totals and footer.
        int estimatedLines = EstimateLinesForTextBlocks(asociadosClienteLineas, formato)
            + EstimatePagosLineCount(cv)
            + 12;
        if (mostrarDatosCliente)
            estimatedLines += EstimateClienteLineCount(cv, formato);
        if (mostrarVendedor)
            estimatedLines++;
        if (!string.IsNullOrWhiteSpace(notaMetadata?.LeyendaPersonalizada))
            estimatedLines += EstimateTextLineCount(notaMetadata!.LeyendaPersonalizada, formato, EstimateCharactersPerLine(formato));

        float qrBlockHeightMm = 0f;
        // This must match the QR block drawn later. It reserves a square of width minus 8 mm, plus
        // 1.6 mm for the 0.8 mm top and bottom padding, plus 20 mm when a T80 ticket shows the
        // logo. For example, if spec.WidthMm were 80 with a logo, that gives 72 + 1.6 + 20 = 93.6
        // mm.
        if (!string.IsNullOrWhiteSpace(presupuestoBarcodePayload))
        {
            var logoPathEstimado = ConfiguracionLocalService.ObtenerLogoPathActual();
            var conLogo = formato == PdfHelper.TicketFormato.T80 && !string.IsNullOrWhiteSpace(logoPathEstimado);
            qrBlockHeightMm = (spec.WidthMm - 8) + 1.6f + (conLogo ? 20f : 0f);
            // The caption is drawn only alongside the logo, so it is counted only in that case;
            // one more line is always added for the block.
            if (conLogo && !string.IsNullOrWhiteSpace(presupuestoBarcodeCaption))
                estimatedLines++;
            estimatedLines++;
        }

        float heightMm = EstimateHeightMm(formato, itemsList, false, estimatedLines) + qrBlockHeightMm;
        // The page is at least the format's base height and never taller than TicketMaxHeightMm.
        // Content that does not fit continues on another page of the same size.
        float targetHeightMm = Math.Min(TicketMaxHeightMm, Math.Max(spec.HeightMm, heightMm + TicketHeightSafetyMarginMm));

        var doc = Document.Create(c =>
        {
            c.Page(p =>
            {
                p.Size(new PageSize(spec.WidthMm, targetHeightMm, Unit.Millimetre));
                // A 2 mm margin applies on every side, and all text defaults to the format's font
                // size in black.
                p.Margin(Mm(2)); p.DefaultTextStyle(t => t.FontSize(spec.FontPt).FontColor(fontColor));

                p.Content().Column(col =>
                {
                    // The header lines are part of the 12 fixed lines in the estimate; adding
                    // header lines here means raising that count.
                    col.Item().Text("COUNTER-STOCK").Bold().FontSize(spec.FontPt + 4);
                    col.Item().Text(ObtenerNombreSistema()).FontSize(spec.FontPt - 1)
                        .FontColor("#444444");
                    if (!string.IsNullOrWhiteSpace(encabezadoPersonalizado))
                    {
                        col.Item().Text(encabezadoPersonalizado).FontSize(spec.FontPt - 1)
                            .FontColor("#444444");
                    }
                    col.Item().Text($"TICKET {ticketId}").FontSize(spec.FontPt - 1)
                        .FontColor("#444444");
                    col.Item().Text($"{fechaEmi:dd/MM/yyyy HH:mm}").FontSize(spec.FontPt - 1);

                    // Datos del cliente
                    if (TryAgregarDatosCliente(col, cv))
                    {
                        // Identified clients get the note with observaciones and the vendor line.
                        // The anonymous branch below passes only the personalized legend, so both
                        // are omitted there.
                        TryAgregarLineasTexto(col, spec, asociadosClienteLineas);
                        TryAgregarNota(col, spec, notaMetadata?.LeyendaPersonalizada, notaMetadata?.Observaciones);
                        if (mostrarVendedor)
                        {
                            col.Item().PaddingTop(Mm(1.5f))
                                .Text($"Vendedor: {datosVenta.Vendedor}")
                                .FontSize(spec.FontPt - 0.5f)
                                .FontColor("#1F2937");
                        }
                        col.Item().LineHorizontal(1);
                    }
                    else
                    {
                        TryAgregarLineasTexto(col, spec, asociadosClienteLineas);
                        TryAgregarNota(col, spec, notaMetadata?.LeyendaPersonalizada);
                        col.Item().LineHorizontal(1);
                    }
                    if (!string.IsNullOrWhiteSpace(presupuestoBarcodePayload))
                    {
                        // The logo rule repeats the one used for the estimate, and the two must
                        // stay in step or the page height will be wrong.
                        var logoPath = ConfiguracionLocalService.ObtenerLogoPathActual();
                        var useLogo = formato == PdfHelper.TicketFormato.T80 && !string.IsNullOrWhiteSpace(logoPath);
                        // This value only sets the size QrHelper renders. On the page the image is
                        // always fitted to a square of width minus 8 mm.
                        var qrSize = useLogo ? 40 : 150;
                        col.Item().PaddingTop(Mm(0.8f)).PaddingBottom(Mm(0.8f)).AlignCenter()
                            .Column(qrCol =>
                            {
                                qrCol.Spacing(0.8f);
                                if (useLogo)
                                {
                                    // The logo file is read when the page is composed, so the
                                    // configured path must still exist at that point.
                                    qrCol.Item().AlignCenter().Width(Mm(20)).Height(Mm(20))
                                        .Image(File.ReadAllBytes(logoPath!)).FitArea();
                                }
                                var qrPath = QrHelper.CrearQrTemporal(presupuestoBarcodePayload, qrSize, 0);
                                qrCol.Item().AlignCenter().Width(Mm(spec.WidthMm - 8)).Height(Mm(spec.WidthMm - 8))
                                    .Image(File.ReadAllBytes(qrPath)).FitArea();
                                var presupuestoBarcodeCaptionTrimmed = presupuestoBarcodeCaption?.Trim();
                                // The caption is shown only with the logo, matching the extra
                                // estimated line.
                                if (useLogo && !string.IsNullOrWhiteSpace(presupuestoBarcodeCaptionTrimmed))
                                {
                                    qrCol.Item().AlignCenter().Text(presupuestoBarcodeCaptionTrimmed)
                                        .FontSize(spec.FontPt - 0.5f)
                                        .FontColor("#1F2937");
                                }
                            });
                        col.Item().LineHorizontal(1);
                    }

                    // Only T58 uses the stacked layout; every other non-A4 format uses the
                    // four-column table below.
                    if (formato == PdfHelper.TicketFormato.T58)
                    {
                        RenderNoFiscalItemsThermal(col, itemsList, spec, moneda, tasa, itemsEnMonedaDestino, esMonedaExtranjera, formato);
                    }
                    else
                    {
                        // Encabezado de ítems
                        col.Item().Row(r =>
                        {
                            r.RelativeItem(6).Text("Descripción").SemiBold();
                            r.RelativeItem(2).AlignCenter().Text("Cant.").SemiBold();
                            r.RelativeItem(3).AlignRight().Text("P. Unit").SemiBold();
                            r.RelativeItem(3).AlignRight().Text("Importe").SemiBold();
                        });
                        col.Item().LineHorizontal(1);

                        foreach (var it in itemsList)
                        {
                            var subtotalVenta = ConvertirImporte(it.Total, moneda, tasa, itemsEnMonedaDestino);
                            // The unit price is the discounted line price divided by quantity and
                            // rounded to 2 decimals before conversion. For example, 250 for
                            // quantity 3 gives 83.33. A zero or negative quantity shows 0.
                            var unitFormatted = it.Cantidad > 0 ? Math.Round(PrecioConDescuento(it.PrecioVenta, it.Cantidad, it.PorcentajeDescuento) / it.Cantidad, 2) : 0m;
                            var precioUnit = ConvertirImporte(unitFormatted, moneda, tasa, itemsEnMonedaDestino);
                            var itemDescription = BuildTicketItemDescriptionText(it);
                            col.Item().Row(r =>
                            {
                                r.RelativeItem(6).Text(itemDescription);
                                r.RelativeItem(2).AlignCenter().Text(PesoHelper.Format(it.Cantidad, it.VentaPorPeso, true));
                                r.RelativeItem(3).AlignRight().Text($"{monedas.Formato(precioUnit, moneda, esMonedaExtranjera)}");
                                r.RelativeItem(3).AlignRight().Text($"{monedas.Formato(subtotalVenta, moneda)}");
                            });
                        }
                        col.Item().LineHorizontal(1);
                    }

                    // Descuento / Recargo
                    if (descuentoGlobal > 0m)
                    {
                        var descEnDestino = ConvertirImporte(descuentoGlobal, moneda, tasa, itemsEnMonedaDestino);
                        col.Item().Row(rr =>
                        {
                            rr.RelativeItem().Text("Descuento:");
                            rr.ConstantItem(140).AlignRight().Text($"-{monedas.Formato(descEnDestino, moneda)}");
                        });
                    }
                    if (recargoGlobal > 0m)
                    {
                        var recEnDestino = ConvertirImporte(recargoGlobal, moneda, tasa, itemsEnMonedaDestino);
                        col.Item().Row(rr =>
                        {
                            rr.RelativeItem().Text("Recargo:");
                            rr.ConstantItem(140).AlignRight().Text($"+{monedas.Formato(recEnDestino, moneda)}");
                        });
                    }
                    col.Item().LineHorizontal(1);

                    // TOTAL
                    var totalEnDestino = ConvertirImporte(total, moneda, tasa, itemsEnMonedaDestino);
                    col.Item().Row(r =>
                    {
                        r.RelativeItem(3).Text("TOTAL:").FontSize(spec.FontPt + 2);
                        r.RelativeItem(3).AlignRight().Text($"{monedas.Formato(totalEnDestino, moneda)}").FontSize(spec.FontPt + 2);
                    });
                    // Payments are listed in each payment's own currency without conversion.
                    // Dollar payments add a line with the amount received and the change.
                    var pagos = datosVenta.PagosRegistrados;
                    if (pagos.Count > 0)
                    {
                        col.Item().LineHorizontal(1);
                        col.Item().Text("Pagos").SemiBold().FontSize(spec.FontPt - 0.5f);
                        foreach (var pago in pagos)
                        {
                            col.Item().Row(r =>
                            {
                                r.RelativeItem(2).Text(pago.Forma);
                                r.RelativeItem(1).AlignRight().Text(monedas.Formato(pago.Importe, pago.Moneda));
                            });
                            if (EsDolar(pago.Moneda))
                                col.Item().Text($"Recibido: {monedas.Formato(pago.Recibido, pago.Moneda)} | Vuelto: {monedas.Formato(pago.Vuelto, pago.Moneda)}")
                                    .FontSize(spec.FontPt - 1).FontColor("#333333");
                        }
                    }
                    // The ticket graphic is rendered from the sale data at the ticket's width and
                    // font size, followed by the thanks line and the configured ticket message.
                    col.Item().RenderGraficoTicket(datosVenta.GraficoTicket, spec.WidthMm, spec.FontPt);
                    col.Item().PaddingTop(Mm(6)).AlignCenter().Text("¡Gracias por su compra!");
                    col.Item().AlignCenter().Text(PdfHelper.ObtenerMensajeTicket());
                });
            });
        });

        // The whole PDF is produced in memory first, and only then handed to SavePdfAtomic with
        // the target path.
        SavePdfAtomic(doc.GeneratePdf(), path);
    }
}
