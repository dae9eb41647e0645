/*
 * Builds a thermal-ticket PDF for a sale that is not fiscally reported, as one page whose width
 * depends on the ticket format. GenerarNoFiscal first gets the page size and font size from SNF,
 * then the reference currency, whether the items are already in that currency, and the exchange
 * rate. It then lays out one QuestPDF column from top to bottom: logo, title, business data,
 * internal number and date, client lines, item detail, totals, payments, legend, an optional
 * barcode and a closing footer. The sections are drawn in the order they are added, so moving a
 * block moves it on paper. The finished bytes are written to the output folder through
 * SavePdfAtomic.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public static partial class PdfHelper
    {
        // ======================================================================
        //  COMPROBANTE NO FISCAL TICKET
        // ======================================================================
        /// <summary>
        /// Arma un comprobante no fiscal en formato ticket.
        /// </summary>
        /// <param name="ruta">Carpeta de salida.</param>
        /// <param name="datosVenta">Datos de la venta / comprobante.</param>
        /// <param name="ticketId">Número correlativo interno.</param>
        /// <param name="fecha">Fecha de emisión (por defecto ahora).</param>
        /// <param name="formato">Formato de ticket (T58 = 58 mm, T80 = 80 mm).</param>
        /// <param name="mostrarVendedor">Si TRUE imprime el nombre del vendedor.</param>
        /// <param name="mostrarDatosCliente">Si TRUE imprime razón social y CUIT del receptor.</param>
        /// <param name="encabezadoPersonalizado">Título que reemplaza al título por defecto.</param>
        /// <param name="asociadosClienteLineas">Líneas asociadas al cliente que se anexan al ticket.</param>
        /// <param name="descuentoGlobal">Descuento global de la venta.</param>
        /// <param name="recargoGlobal">Recargo global de la venta.</param>
        /// <param name="esMonedaExtranjera">Si TRUE los ítems se muestran en moneda extranjera.</param>
        /// <param name="presupuestoBarcodePayload">Contenido del código para cargar el presupuesto.</param>
        /// <param name="presupuestoBarcodeCaption">Texto que acompaña al código del presupuesto.</param>
        public static void GenerarNoFiscal(
            string                ruta,
            IConfirmarVentaData   datosVenta,
            string?               ticketId                   = null,
            DateTime?             fecha                      = null,
            TicketFormato         formato                    = TicketFormato.T58,
            bool                  mostrarVendedor            = false,
            bool                  mostrarDatosCliente        = false,
            string?               encabezadoPersonalizado    = null,
            IReadOnlyList<string> asociadosClienteLineas     = null,
            decimal               descuentoGlobal            = 0m,
            decimal               recargoGlobal              = 0m,
            bool                  esMonedaExtranjera         = false,
            string?               presupuestoBarcodePayload  = null,
            string?               presupuestoBarcodeCaption  = null)
        {
            // QuestPDF needs a license type set before a document is generated, so it is set at
            // the start of every call.
            QuestPDF.Settings.License = LicenseType.Community;
            // ---- 1. Dimensiones de página -----------------------------------------------------
            var spec = SNF(formato);

            // Without an explicit date, the local current time is used. It is printed later to the
            // minute as dd/MM/yyyy HH:mm.
            DateTime fechaEmi = fecha ?? DateTime.Now;

            IConfirmarVentaData cv = datosVenta;
            // Turning a null list into an empty array lets the client section use Count and
            // foreach without null checks.
            asociadosClienteLineas ??= Array.Empty<string>();

            // ---- 2. Detectar moneda de referencia del comprobante ----
            string moneda = datosVenta.MonedaReferencia;

            // Rows with AlicuotaIva >= 0 are treated as products. Rows with -9999 are treated as
            // discounts and rows with -9998 as surcharges. Both the detail and the totals rely on
            // these markers.
            List<VentaItem> itemsList = datosVenta.Items;
            // The flag, the currency and the rate below are computed once. They are passed both to
            // the item renderer and to every total conversion, so detail and totals use the same
            // basis.
            bool itemsEnMonedaDestino = ItemsAlreadyInTargetCurrency(itemsList, moneda);

            decimal tasa = ResolveComprobanteExchangeRate(datosVenta);
            var notaMetadata = datosVenta.NotaMetadata;

            QuestPDF.Settings.License = LicenseType.Community;
            var doc = Document.Create(d =>
            {
                d.Page(p =>
                {
                    // Mm converts millimetres to QuestPDF points. The zero margin leaves the full
                    // paper width to the content.
                    p.ContinuousSize(Mm(spec.WidthMm));   // ancho fijo, alto libre
                    p.Margin(0);
                    p.DefaultTextStyle(t => t
                        .FontFamily(GetTicketFontFamily(formato))
                        .FontSize(spec.FontPt));

                    p.Content()
                     .Column(col =>
                     {
                         // The narrower 58 mm format gets tighter vertical spacing between
                         // sections than the other formats.
                         col.Spacing(formato == TicketFormato.T58 ? 1f : 1.25f);

                         // ------------------------------------------------------------------------------------
                         // Logo empresa (si existe)
                         // ------------------------------------------------------------------------------------
                         var logoBytes = LoadBusinessLogoBytes();
                         // When no logo bytes are available, the ticket starts directly at the
                         // first separator line.
                         if (logoBytes != null)
                         {
                             // The logo height cap grows with paper width: 15 mm on T58 and 25 mm
                             // on T80. Any other format value falls back to 40 mm. FitArea then
                             // scales the image to fit inside that box while keeping its
                             // proportions.
                             float maxLogoHeightMm = formato switch
                             {
                                 TicketFormato.T58 => 15f,
                                 TicketFormato.T80 => 25f,
                                 _                 => 40f
                             };

                             col.Item()
                                .AlignCenter()
                                .PaddingBottom(Mm(2))
                                .MaxHeight(Mm(maxLogoHeightMm))
                                .Image(logoBytes)
                                .FitArea();
                         }

                         // ------------------------------------------------------------------------------------
                         // Encabezado
                         // ------------------------------------------------------------------------------------
                         col.Item().LineHorizontal(1);

                         // Without metadata, the ticket is treated as a plain receipt rather than
                         // a credit or debit note.
                         var tipoNota = notaMetadata?.TipoNota ?? AfipNotaTipo.Ninguna;
                         // A non-blank custom heading always wins. Otherwise a credit note prints
                         // "NOTA DE CRÉDITO", a debit note prints "NOTA DE DÉBITO", and anything
                         // else prints "COMPROBANTE NO FISCAL".
                         string comprobanteTitulo = !string.IsNullOrWhiteSpace(encabezadoPersonalizado)
                             ? encabezadoPersonalizado
                             : tipoNota switch
                             {
                                 AfipNotaTipo.Credito => "NOTA DE CRÉDITO",
                                 AfipNotaTipo.Debito  => "NOTA DE DÉBITO",
                                 _                    => "COMPROBANTE NO FISCAL"
                             };

                         // The title is always prefixed with "X · " and set three points above the
                         // base font.
                         col.Item()
                            .PaddingVertical(Mm(.8))
                            .AlignCenter()
                            .Text("X · " + comprobanteTitulo)
                            .SemiBold()
                            .FontSize(spec.FontPt + 3);

                         col.Item().LineHorizontal(1);

                         // ------------------------------------------------------------------------------------
                         // Encabezado negocio
                         // ------------------------------------------------------------------------------------
                         col.Item()
                            .PaddingVertical(Mm(1))
                            .Column(emisor =>
                            {
                                emisor.Spacing(1.5f);

                                // Missing business settings print as empty lines instead of
                                // failing.
                                emisor.Item().AlignCenter().Text(Settings.Default.BusinessName ?? "").SemiBold().FontSize(spec.FontPt + 1);
                                emisor.Item().AlignCenter().Text(Settings.Default.BusinessAddress ?? "");
                            });

                         col.Item().LineHorizontal(1);

                         // ------------------------------------------------------------------------------------
                         // Comprobante interno
                         // ------------------------------------------------------------------------------------
                         string numeroInternoMeta = !string.IsNullOrWhiteSpace(notaMetadata?.NumeroInterno)
                             ? notaMetadata.NumeroInterno.Trim()
                             : string.Empty;
                         // The number is chosen in this order: the trimmed note number from
                         // metadata, then ticketId as given, then a dash. For example, metadata "
                         // 0012 " prints "0012" even when a ticketId is also passed.
                         string numeroInternoValor = !string.IsNullOrWhiteSpace(numeroInternoMeta)
                             ? numeroInternoMeta
                             : !string.IsNullOrWhiteSpace(ticketId) ? ticketId : "—";

                         col.Item()
                            .PaddingVertical(Mm(1))
                            .Column(meta =>
                            {
                                meta.Spacing(1.5f);
                                meta.Item().Text($"FECHA: {fechaEmi:dd/MM/yyyy HH:mm}");
                                meta.Item().Text("N° INTERNO  " + numeroInternoValor).SemiBold();

                                if (mostrarVendedor)
                                {
                                    // Credit notes, debit notes and quotes use "Hecha por", since
                                    // no sale took place. Ordinary sales use "Vendido por".
                                    string etiquetaVendedor =
                                        tipoNota is AfipNotaTipo.Credito or AfipNotaTipo.Debito || (cv?.EsPresupuesto ?? false)
                                            ? "Hecha por"
                                            : "Vendido por";
                                    meta.Item().Text($"{etiquetaVendedor}: {ObtenerVendedor(cv)}");
                                }
                            });

                         // ------------------------------------------------------------------------------------
                         // Datos cliente
                         // ------------------------------------------------------------------------------------
                         if (mostrarDatosCliente)
                         {
                             col.Item().LineHorizontal(1);
                             // The client block is rendered by TryAgregarDatosCliente into the
                             // same column, so it appears right after the separator.
                             TryAgregarDatosCliente(col, cv, false);

                             // Blank associated lines are skipped, and the rest print one point
                             // below the base font.
                             foreach (var l in asociadosClienteLineas)
                             {
                                 if (!string.IsNullOrWhiteSpace(l))
                                 {
                                     col.Item().Text(l).FontSize(spec.FontPt - 1);
                                 }
                             }
                         }
                         else if (asociadosClienteLineas.Count > 0)
                         {
                             // Aunque NO se imprimen datos del cliente, igual se anexan líneas asociadas
                             col.Item().LineHorizontal(1);
                             // Associated lines are still printed when client data is hidden, but
                             // only if there is at least one. This keeps an empty separator off
                             // the ticket.
                             foreach (var l in asociadosClienteLineas)
                             {
                                 if (!string.IsNullOrWhiteSpace(l))
                                 {
                                     col.Item().Text(l).FontSize(spec.FontPt - 1);
                                 }
                             }
                         }

                         col.Item().LineHorizontal(1);

                         // ------------------------------------------------------------------------------------
                         // Detalle
                         // ------------------------------------------------------------------------------------
                         RenderNoFiscalItemsThermal(col, itemsList, spec, moneda, tasa, itemsEnMonedaDestino, esMonedaExtranjera, formato);

                         col.Item().LineHorizontal(1);

                         // ------------------------------------------------------------------------------------
                         // Totales
                         // ------------------------------------------------------------------------------------
                         decimal subVal  = itemsList.Where(x => x.AlicuotaIva >= 0).Sum(x => x.Importe);
                         // A positive global discount wins and is rounded half away from zero. For
                         // example, 12.345 becomes 12.35. If it is zero or negative, the discount
                         // comes from item rows marked with AlicuotaIva -9999 instead.
                         decimal descVal = (descuentoGlobal > 0)
                             ? Math.Round(descuentoGlobal, 2, MidpointRounding.AwayFromZero)
                             : itemsList.Where(x => x.AlicuotaIva == -9999).Sum(x => x.Importe);
                         // Same rule as the discount, for surcharges. A positive global value
                         // wins; otherwise rows marked with AlicuotaIva -9998 are summed.
                         decimal recVal  = (recargoGlobal > 0)
                             ? Math.Round(recargoGlobal, 2, MidpointRounding.AwayFromZero)
                             : itemsList.Where(x => x.AlicuotaIva == -9998).Sum(x => x.Importe);
                         decimal totalApagarImporte = Math.Max(0m, subVal - descVal + recVal);
                         decimal totalFinalConv = Math.Max(0m, totalApagarImporte + descVal - recVal);
                         if (Math.Abs(totalFinalConv - subVal) <= 0.02m)
                         {
                             subVal = totalFinalConv;
                             totalApagarImporte = Math.Max(0m, subVal - descVal + recVal);
                         }
                         totalApagarImporte = Math.Round(totalApagarImporte, 2, MidpointRounding.AwayFromZero);

                         // Listas convertidas para mantener paridad línea a línea
                         var subtotalesConv = itemsList
                             .Where(x => x.AlicuotaIva >= 0)
                             .Select(x => x.Importe)
                             .ToList();

                         // Printed discounts come from the marked rows. The rounded discount value
                         // is added as a single line only when no marked discount rows exist.
                         var descuentosConv = itemsList
                             .Where(x => x.AlicuotaIva == -9999)
                             .Select(x => x.Importe)
                             .ToList();
                         if (!descuentosConv.Any() && descVal > 0)
                         {
                             descuentosConv.Add(Math.Round(descVal, 2, MidpointRounding.AwayFromZero));
                         }

                         // Surcharges follow the same rule: the marked rows if any exist,
                         // otherwise one rounded line holding the surcharge value when it is
                         // positive.
                         var recargosConv = itemsList
                             .Where(x => x.AlicuotaIva == -9998)
                             .Select(x => x.Importe)
                         .ToList();
                         if (!recargosConv.Any() && recVal > 0)
                         {
                             recargosConv.Add(Math.Round(recVal, 2, MidpointRounding.AwayFromZero));
                         }

                         // Each list is summed through CurrencyHelper at 2 decimals with the same
                         // currency, rate and flag. The helper receives every line separately
                         // instead of one pre-summed amount.
                         decimal subConv  = CurrencyHelper.SumConvertedAmounts(subtotalesConv, moneda, tasa, 2, itemsEnMonedaDestino);
                         decimal descConv = CurrencyHelper.SumConvertedAmounts(descuentosConv, moneda, tasa, 2, itemsEnMonedaDestino);
                         decimal recargoConv = CurrencyHelper.SumConvertedAmounts(recargosConv, moneda, tasa, 2, itemsEnMonedaDestino);
                         // The printed total is subtotal minus discounts plus surcharges, floored
                         // at zero and rounded half away from zero. For example, 100.00 - 10.00 +
                         // 5.00 gives 95.00, while 100.00 - 120.00 gives 0.00.
                         decimal totConv  = Math.Round(Math.Max(0m, subConv - descConv + recargoConv), 2, MidpointRounding.AwayFromZero);

                         col.Item()
                           .PaddingVertical(Mm(1.2))
                           .Table(t =>
                           {
                               // On 58 mm paper the amount column gets the larger share (4:7) so
                               // long formatted amounts fit. Wider formats give the label the
                               // larger share (7:4).
                               t.ColumnsDefinition(c =>
                               {
                                   if (formato == TicketFormato.T58)
                                   {
                                       c.RelativeColumn(4);
                                       c.RelativeColumn(7);
                                   }
                                   else
                                   {
                                       c.RelativeColumn(7);
                                       c.RelativeColumn(4);
                                   }
                               });

                               // The two cells added in each step fill one row of the two-column
                               // table, so labels and amounts must always be added in pairs.
                               t.Cell().AlignLeft().Text("Subtotal");
                               t.Cell().AlignRight().Text(monedas.Formato(subConv, moneda, true));

                               // Discount and surcharge rows appear only when their converted sums
                               // are positive. A discount is shown with a leading minus sign.
                               if (descConv > 0)
                               {
                                   t.Cell().AlignLeft().Text("Descuentos:");
                                   t.Cell().AlignRight().Text("-" + monedas.Formato(descConv, moneda, true));
                               }

                               if (recargoConv > 0)
                               {
                                   t.Cell().AlignLeft().Text("Recargos:");
                                   t.Cell().AlignRight().Text(monedas.Formato(recargoConv, moneda, true));
                               }

                               // The customer's credit balance is converted with the same currency
                               // and rate as the totals.
                               decimal saldoFavor = CurrencyHelper.ConvertAmount(datosVenta.SaldoFavor, moneda, tasa, 2);
                               // With a credit balance, the gross total and the applied credit are
                               // shown before the amount due, and the final label becomes "A
                               // PAGAR" instead of "TOTAL".
                               if (saldoFavor > 0)
                               {
                                   t.Cell().AlignLeft().Text("Total de la operación:");
                                   t.Cell().AlignRight().Text(monedas.Formato(totConv, moneda, true));
                                   t.Cell().AlignLeft().Text("Saldo a favor aplicado:");
                                   t.Cell().AlignRight().Text("-" + monedas.Formato(saldoFavor, moneda, true));
                               }

                               // The credit can reduce the amount due to zero but not below it.
                               // For example, a total of 95.00 and a credit of 120.00 print 0.00.
                               decimal totalConvertido = Math.Max(0m, totConv - saldoFavor);
                               // The final total label is one point larger on formats other than
                               // T58.
                               float totalLabelFont = formato == TicketFormato.T58 ? spec.FontPt + 3 : spec.FontPt + 4;
                                t.Cell().PaddingTop(Mm(1)).AlignLeft().Text(saldoFavor > 0 ? "A PAGAR" : "TOTAL").Bold().FontSize(totalLabelFont);
                                t.Cell().PaddingTop(Mm(1)).AlignRight().Text(monedas.Formato(totalConvertido, moneda, true)).Bold().FontSize(totalLabelFont);
                            });

                         // ------------------------------------------------------------------------------------
                         // Métodos de pago
                         // ------------------------------------------------------------------------------------
                         col.Item().LineHorizontal(1);

                         // A null payment detail becomes an empty list, so RenderMetodosPago
                         // always receives a list along with the single payment method and change
                         // fields.
                         var pagosDet = datosVenta.PagosDetalle?.ToList() ?? new List<PagoDetalle>();
                         RenderMetodosPago(col, pagosDet, datosVenta.MetodoPago, moneda,
                             datosVenta.Vuelto, datosVenta.VueltoFormateado,
                             datosVenta.MontoPagadoFormateado, datosVenta.MontoPagadoText);

                         col.Item().LineHorizontal(1);

                         // ------------------------------------------------------------------------------------
                         // Pie
                         // ------------------------------------------------------------------------------------
                         if (!string.IsNullOrWhiteSpace(notaMetadata?.LeyendaPersonalizada))
                         {
                             // Math.Max keeps the legend font at least 1 point, so a very small
                             // base font can't produce a zero or negative size.
                             col.Item()
                                .AlignCenter()
                                .PaddingTop(Mm(1))
                                .PaddingBottom(Mm(1))
                                .Text(notaMetadata!.LeyendaPersonalizada!)
                                .FontSize(Math.Max(1f, (float)(spec.FontPt - 1)));

                             col.Item().LineHorizontal(1);
                         }

                         if (!string.IsNullOrWhiteSpace(presupuestoBarcodePayload))
                         {
                             // If the barcode can't be built, TryBuildPayloadBarcode returns null
                             // and the whole barcode section, caption included, is skipped.
                             var presupuestoBarcode = TryBuildPayloadBarcode(presupuestoBarcodePayload!, formato, true);

                             if (presupuestoBarcode != null)
                             {
                                 col.Item().LineHorizontal(1);

                                 // A blank caption falls back to the default scan instruction, and
                                 // a given caption is trimmed.
                                 var captionPresupuesto = string.IsNullOrWhiteSpace(presupuestoBarcodeCaption)
                                     ? "Escaneá este código para cargar el presupuesto"
                                     : presupuestoBarcodeCaption!.Trim();

                                 col.Item()
                                    .PaddingTop(2)
                                    .AlignCenter()
                                    .Text(captionPresupuesto)
                                    .FontSize(Math.Max(1f, spec.FontPt - 1))
                                    .LineHeight(1.2f);

                                // The barcode sits on a white box sized from the built barcode's
                                // own millimetre width, height and padding. The image is scaled
                                // inside that box.
                                col.Item()
                                    .PaddingVertical(2)
                                    .AlignCenter()
                                    .Element(container => container
                                        .MaxWidth(Mm(presupuestoBarcode.WidthMm))
                                        .Height(Mm(presupuestoBarcode.HeightMm))
                                        .Background(Colors.White)
                                        .PaddingHorizontal(Mm(presupuestoBarcode.HorizontalPaddingMm))
                                        .PaddingVertical(Mm(presupuestoBarcode.VerticalPaddingMm))
                                        .AlignCenter()
                                        .Image(presupuestoBarcode.Bytes)
                                        .FitArea());
                            }
                        }

                        // The closing footer is added after every other section, so it always ends
                        // the ticket.
                        col.Item()
                            .Element(e => RenderGeneradoConPrirato(e, spec, formato));
                     });
                });
            });

            // The ticket is saved as "ticket-<id>.pdf" in the output folder.
            SavePdfAtomic(doc.GeneratePdf(), Path.Combine(ruta, $"ticket-{ticketId}.pdf"));
        }
    }
}
