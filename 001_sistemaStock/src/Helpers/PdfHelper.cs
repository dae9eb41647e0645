/*
 * Builds PDF documents with QuestPDF and holds helpers that the rest of this partial class uses
 * for tickets and delivery notes (remitos). Thermal rolls (58 and 80 mm) need a fixed page size
 * before layout, so the page height is estimated from line counts: item descriptions, customer
 * fields and payment lines are each turned into wrapped-line counts and then into millimetres.
 * Remito amounts are converted from the stored base currency to dollars when the remito's currency
 * is USD. Customer checks (DocumentoInformado, ClienteIdentificado) decide whether customer blocks
 * are printed and counted. Finished PDF bytes are written to a temporary file, copied over the
 * target with retries, and the temporary file is then removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using sistemaStock.Models;
using sistemaStock.Properties;

namespace sistemaStock.Helpers
{
    public static partial class PdfHelper
    {
        /// <summary>
        /// Printable roll widths in millimetres. Thermal remitos use them as the page width, and
        /// EstimateHeightMm divides the spec width by them to get its horizontal scale.
        /// </summary>
        private const float Ticket58PrintableWidthMm = 48f;
        private const float Ticket80PrintableWidthMm = 72f;
        private const float ThermalTicketFontPt = 9f;
        /// <summary>
        /// Both families hold the same name, so GetTicketFontFamily's switch only changes the
        /// output if one of them is edited.
        /// </summary>
        private const string ThermalTicketFontFamily = "Segoe UI";
        private const string DefaultTicketFontFamily = "Segoe UI";
        /// <summary>
        /// The divider above the fiscal QR is 0.35 on thermal rolls and 1 on other formats, as
        /// chosen by GetAfipQrDividerThickness.
        /// </summary>
        private const float ThermalQrDividerThickness = 0.35f;
        private const float DefaultQrDividerThickness = 1f;
        /// <summary>
        /// Thermal rolls get 1.5 mm of vertical space around the QR; GetAfipQrVerticalPaddingMm
        /// gives 0 for other formats.
        /// </summary>
        private const float ThermalQrVerticalPaddingMm = 1.5f;
        private const float TicketCambioA4ContentWidthMm = 188f;
        private const float TicketCambioA4ContentHeightMm = 275f;
        internal const string LeyendaCreditoFiscalMonotributo = "El crédito fiscal discriminado en el presente comprobante, sólo podrá ser computado a efectos del Régimen de Sostenimiento e Inclusión Fiscal para Pequeños Contribuyentes de la Ley Nº 27.618";
        private const float TicketHeightSafetyMarginMm = 120f;
        private const float TicketMaxHeightMm = 3500f;
        private const float BarcodeOuterHorizontalPaddingMm = 1.5f;
        private const float BarcodeVerticalPaddingFraction = 0.03f;

        /// <summary>
        /// Expression-bodied, so BusinessRegion.FiscalEnabled is read again on every access.
        /// Fiscal-only lines such as IVA conditions, the CUIT label and province legends follow
        /// whatever the region says at render time.
        /// </summary>
        internal static bool MostrarDatosFiscales => BusinessRegion.FiscalEnabled;

        /// <summary>
        /// True only when Articulo or Descripcion is exactly "Recargo", ignoring case. A line such
        /// as "Recargo tarjeta" does not match here; EsRecargoTarjeta uses a prefix test for those
        /// lines.
        /// </summary>
        internal static bool EsItemRecargo(VentaItem it)
        {
            return (it.Articulo != null && string.Equals(it.Articulo, "Recargo", StringComparison.OrdinalIgnoreCase)) ||
                   (it.Descripcion != null && string.Equals(it.Descripcion, "Recargo", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Líneas artificiales de descuento o recargo global: no son productos.</summary>
        internal static bool EsItemAjuste(VentaItem it) => EsItemDescuento(it) || EsItemRecargo(it);

        /// <summary>Recargo por pago con tarjeta: una línea «Recargo …» que nombra la tarjeta.</summary>
        private static bool EsRecargoTarjeta(VentaItem it)
        {
            // Descripcion takes precedence. Articulo is only used when Descripcion is null; an
            // empty but non-null Descripcion is kept and then fails the prefix test.
            var texto = it.Descripcion ?? it.Articulo;
            // Leading spaces are ignored, the text must start with "Recargo" and "tarjeta" may
            // appear anywhere. For example "  recargo por pago con TARJETA" matches, while
            // "Tarjeta: recargo" fails because its prefix is wrong.
            return texto != null
                && texto.TrimStart().StartsWith("Recargo", StringComparison.OrdinalIgnoreCase)
                && texto.Contains("tarjeta", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True cuando los importes de los items ya están en la moneda del comprobante (moneda
        /// extranjera cuyo precio guardado coincide con el original), así no se convierten dos veces.
        /// </summary>
        private static bool ItemsAlreadyInTargetCurrency(IReadOnlyList<VentaItem> items, string moneda)
        {
            // A local currency never counts as already converted, so local tickets always go
            // through normal conversion.
            if (SaleAmountsHelper.IsLocal(moneda))
                return false;
            // Null entries and discount or surcharge lines are skipped, because adjustment lines
            // carry no original product price to compare.
            var lista = (items ?? Array.Empty<VentaItem>()).Where(it => it != null && !EsItemAjuste(it)).ToList();
            // With no product lines there is nothing to compare, so the answer is false.
            if (lista.Count == 0)
                return false;
            // Every product line must be in the target currency, have a nonzero original price,
            // and a sale price equal to that original. For example, a USD item with PrecioOriginal
            // 10 and PrecioVenta 10 passes; if PrecioVenta were 12500, the stored price differs
            // and the list is not treated as already converted.
            return lista.All(it => string.Equals(it.MonedaId, moneda, StringComparison.OrdinalIgnoreCase)
                && it.PrecioOriginal != 0m
                && it.PrecioVenta == it.PrecioOriginal);
        }

        /// <summary>
        /// Tasa única del comprobante: la cotización guardada en los items de la venta (la histórica),
        /// 1 en moneda local.
        /// </summary>
        private static decimal ResolveComprobanteExchangeRate(IConfirmarVentaData datos)
        {
            // Only a USD reference currency looks up a rate; any other currency yields 1.
            var moneda = datos.MonedaReferencia;
            if (!SaleAmountsHelper.IsUsd(moneda))
                return 1m;
            // Takes the rate of the first non-null item whose MonedaCotizacion is above 1; rates
            // of 1 or less are treated as unset. When no item qualifies, FirstOrDefault gives 0,
            // which is what HistoricalRate then receives.
            var cotizacion = (datos.Items ?? new List<VentaItem>())
                .Where(it => it != null && it.MonedaCotizacion > 1m)
                .Select(it => it.MonedaCotizacion)
                .FirstOrDefault();
            return SaleAmountsHelper.HistoricalRate(moneda, cotizacion);
        }

        /// <summary>
        /// Both roll formats map to the thermal family, and A4 or any other format maps to the
        /// default family.
        /// </summary>
        private static string GetTicketFontFamily(TicketFormato formato)
        {
            return formato switch
            {
                TicketFormato.T58 => ThermalTicketFontFamily,
                TicketFormato.T80 => ThermalTicketFontFamily,
                _ => DefaultTicketFontFamily
            };
        }

        /// <summary>
        /// Rolls use the thinner divider because a 1-point rule is heavy on 48 or 72 mm paper; A4
        /// and any other format get 1.
        /// </summary>
        private static float GetAfipQrDividerThickness(TicketFormato formato)
        {
            return formato switch
            {
                TicketFormato.T58 => ThermalQrDividerThickness,
                TicketFormato.T80 => ThermalQrDividerThickness,
                _ => DefaultQrDividerThickness
            };
        }

        /// <summary>
        /// Only the two roll formats get the extra QR padding; every other format returns 0.
        /// </summary>
        private static float GetAfipQrVerticalPaddingMm(TicketFormato formato)
        {
            return formato switch
            {
                TicketFormato.T58 => ThermalQrVerticalPaddingMm,
                TicketFormato.T80 => ThermalQrVerticalPaddingMm,
                _ => 0f
            };
        }

        /// <summary>
        /// Estimates the page height of a ticket in millimetres. A4 returns the spec height
        /// unchanged. For rolls, the result is a base height plus a fixed step per wrapped line,
        /// multiplied by spec.WidthMm divided by the printable width. For example, T58 non-fiscal
        /// with 10 item lines and 5 additional lines gives 200 + 15 × 7 = 305 mm before scaling.
        /// </summary>
        private static float EstimateHeightMm(
            TicketFormato formato,
            IEnumerable<VentaItem> items,
            bool fiscal,
            int additionalLines = 0)
        {
            // A null sequence is treated as no items, so the result falls back to the base height.
            items ??= Enumerable.Empty<VentaItem>();

            // A4 pages are not sized by content; they take the fiscal or non-fiscal spec height.
            if (formato == TicketFormato.A4)
            {
                var fallback = fiscal ? SFiscal(formato) : SNF(formato);
                return fallback.HeightMm;
            }

            var spec = fiscal ? SFiscal(formato) : SNF(formato);
            var printableWidthMm = formato switch
            {
                TicketFormato.T58 => Ticket58PrintableWidthMm,
                TicketFormato.T80 => Ticket80PrintableWidthMm,
                _ => spec.WidthMm
            };
            // A non-positive printable width would divide by zero or flip the sign, so the scale
            // falls back to 1.
            var horizontalScale = printableWidthMm <= 0 ? 1f : spec.WidthMm / printableWidthMm;
            // The same characters-per-line value is reused for every item so that all lines are
            // counted on one scale.
            var charsPerLine = EstimateCharactersPerLine(formato);

            var itemLines = 0;
            foreach (var item in items)
            {
                // Null items add nothing to the count.
                if (item == null) continue;
                itemLines += EstimateItemLineCount(item, formato, charsPerLine);
            }

            // Negative additional lines are clamped to zero so they cannot shrink the height below
            // the base.
            var totalLines = Math.Max(0, itemLines + Math.Max(0, additionalLines));
            // Starting height before any lines: 200 or 240 mm for T58 and 220 or 250 mm for T80,
            // non-fiscal or fiscal. Fiscal tickets start taller.
            var baseLineMm = formato switch
            {
                TicketFormato.T58 => fiscal ? 240f : 200f,
                TicketFormato.T80 => fiscal ? 250f : 220f,
                _ => spec.HeightMm
            };
            // Each wrapped line adds 7 mm on 58 mm rolls and 6 mm on 80 mm rolls. Other formats
            // add nothing, so their height stays at the spec height.
            var estimated = baseLineMm + (totalLines * formato switch
            {
                TicketFormato.T58 => 7.0f,
                TicketFormato.T80 => 6.0f,
                _ => 0f
            });
            return estimated * horizontalScale;
        }

        /// <summary>
        /// Counts the wrapped lines of one item. It prefers the composed title-plus-barcode text,
        /// then Descripcion, then Articulo; when all three are blank the item still takes one line.
        /// </summary>
        private static int EstimateItemLineCount(VentaItem item, TicketFormato formato, int charactersPerLine)
        {
            if (item == null) return 0;

            var description = BuildTicketItemDescriptionText(item);
            if (string.IsNullOrWhiteSpace(description))
            {
                description = item.Descripcion;
            }
            if (string.IsNullOrWhiteSpace(description))
            {
                description = item.Articulo;
            }

            description ??= string.Empty;
            if (string.IsNullOrWhiteSpace(description))
                return 1;

            return EstimateTextLineCount(description, formato, charactersPerLine);
        }

        /// <summary>
        /// Splits an item into a title and a code. With an Articulo, the title is that name plus
        /// the compact suffix for its two variant attributes (Talle and Color with their attribute
        /// names); without one, it is the trimmed Descripcion. The code is the trimmed barcode,
        /// empty when there is none.
        /// </summary>
        internal static (string Titulo, string Codigo) BuildTicketItemDescriptionParts(VentaItem item)
        {
            if (item == null)
                return (string.Empty, string.Empty);

            var titulo = string.IsNullOrWhiteSpace(item.Articulo)
                ? (item.Descripcion ?? string.Empty).Trim()
                : VariantModeHelper.AppendCompactVariantSuffix(
                    item.Articulo,
                    item.Atributo1Nombre,
                    item.Talle,
                    item.Atributo2Nombre,
                    item.Color)
                    .Trim();

            var codigo = (item.CodigoBarra ?? string.Empty).Trim();
            return (titulo, codigo);
        }

        /// <summary>
        /// Joins the parts as "title - code". A blank title gives the code alone, which may be
        /// empty; a blank code gives the title alone.
        /// </summary>
        internal static string BuildTicketItemDescriptionText(VentaItem item)
        {
            var parts = BuildTicketItemDescriptionParts(item);
            var titulo = parts.Titulo;
            var codigo = parts.Codigo;

            if (string.IsNullOrWhiteSpace(titulo))
                return codigo;

            if (!string.IsNullOrWhiteSpace(codigo))
                return $"{titulo} - {codigo}";

            return titulo;
        }

        /// <summary>
        /// Sums wrapped lines over several texts. Unlike EstimateTextLineCount, which counts a
        /// blank text as one line, blank or null texts here add nothing; a null sequence gives 0.
        /// </summary>
        private static int EstimateLinesForTextBlocks(IEnumerable<string> texts, TicketFormato formato)
        {
            if (texts == null)
                return 0;

            var charsPerLine = EstimateCharactersPerLine(formato);
            var total = 0;

            foreach (var text in texts)
            {
                if (string.IsNullOrWhiteSpace(text))
                    continue;

                total += EstimateTextLineCount(text, formato, charsPerLine);
            }

            return total;
        }

        /// <summary>
        /// Wrapped-line estimate for one text, counting each paragraph separately; the result is
        /// never below 1.
        /// </summary>
        private static int EstimateTextLineCount(string text, TicketFormato formato, int charactersPerLine)
        {
            // Zero or negative widths cannot be divided by, so the text is assumed to fit on one
            // line.
            if (charactersPerLine <= 0)
                return 1;

            if (string.IsNullOrWhiteSpace(text))
                return 1;

            // Uses four characters fewer than the nominal width, with a floor of 8, so the
            // estimate leans toward more lines. For T58, 30 becomes 26 and a 60-character
            // paragraph gives ceil(60 / 26) = 3 lines.
            var safeChars = Math.Max(8, charactersPerLine - 4);
            var total = 0;

            // CRLF is folded to LF first so Windows line breaks do not leave stray carriage
            // returns. Each piece between breaks is then a paragraph.
            foreach (var paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
            {
                var normalized = paragraph.Trim();
                // An empty paragraph (a blank line in the text) still occupies one printed line.
                if (normalized.Length == 0)
                {
                    total++;
                    continue;
                }

                total += Math.Max(1, (int)Math.Ceiling((double)normalized.Length / safeChars));
            }

            return Math.Max(total, 1);
        }

        /// <summary>
        /// Nominal characters per line for each format: 30 on 58 mm, 44 on 80 mm, 90 on A4, and 40
        /// for any other value.
        /// </summary>
        private static int EstimateCharactersPerLine(TicketFormato formato) => formato switch
        {
            TicketFormato.T58 => 30,
            TicketFormato.T80 => 44,
            TicketFormato.A4 => 90,
            _ => 40
        };

        /// <summary>
        /// Lines of the sale's customer block. It returns 0 unless ClienteIdentificado holds;
        /// otherwise it adds the wrapped lines of the business name, address, document text and IVA
        /// legend, skipping each one that is blank.
        /// </summary>
        private static int EstimateClienteLineCount(IConfirmarVentaData cv, TicketFormato formato)
        {
            // ClienteIdentificado already returns false for null, so the cv == null test never
            // decides the result on its own.
            if (!ClienteIdentificado(cv) || cv == null) return 0;

            var charsPerLine = EstimateCharactersPerLine(formato);
            var lines = 0;

            if (!string.IsNullOrWhiteSpace(cv.RazonSocialReceptor))
                lines += EstimateTextLineCount(cv.RazonSocialReceptor.Trim(), formato, charsPerLine);

            if (!string.IsNullOrWhiteSpace(cv.DomicilioReceptor))
                lines += EstimateTextLineCount(cv.DomicilioReceptor.Trim(), formato, charsPerLine);

            var documento = ObtenerDescripcionDocumento(cv);
            if (!string.IsNullOrWhiteSpace(documento))
                lines += EstimateTextLineCount(documento, formato, charsPerLine);

            var leyendaIva = ObtenerLeyendaCondicionIva(cv);
            if (!string.IsNullOrWhiteSpace(leyendaIva))
                lines += EstimateTextLineCount(leyendaIva, formato, charsPerLine);

            return lines;
        }

        /// <summary>
        /// Same count for a change ticket's customer data. The IVA condition is counted only in
        /// fiscal mode, matching whether that line is printed.
        /// </summary>
        private static int EstimateClienteCambioLineCount(TicketCambioClienteDatos cliente, TicketFormato formato)
        {
            if (cliente == null || !cliente.TieneDatos)
                return 0;

            var charsPerLine = EstimateCharactersPerLine(formato);
            var lines = 0;

            if (!string.IsNullOrWhiteSpace(cliente.RazonSocial))
                lines += EstimateTextLineCount(cliente.RazonSocial.Trim(), formato, charsPerLine);

            if (!string.IsNullOrWhiteSpace(cliente.Domicilio))
                lines += EstimateTextLineCount(cliente.Domicilio.Trim(), formato, charsPerLine);

            if (!string.IsNullOrWhiteSpace(cliente.Documento))
                lines += EstimateTextLineCount(cliente.Documento.Trim(), formato, charsPerLine);

            if (MostrarDatosFiscales && !string.IsNullOrWhiteSpace(cliente.CondicionIva))
                lines += EstimateTextLineCount(cliente.CondicionIva.Trim(), formato, charsPerLine);

            return lines;
        }

        /// <summary>
        /// Lines of the payment block. With a payment breakdown, it counts a header, one line per
        /// payment and one change line when Vuelto is positive; for example, two payments with
        /// change give 4. Without a breakdown, MetodoPago is used.
        /// </summary>
        private static int EstimatePagosLineCount(IConfirmarVentaData cv)
        {
            if (cv == null) return 0;

            var lines = 0;

            // PagosDetalle is enumerated again by Count(), so it is read twice.
            if (cv.PagosDetalle?.Any() == true)
            {
                lines += 1;
                lines += cv.PagosDetalle.Count();
                if (cv.Vuelto > 0)
                {
                    lines += 1;
                }

                return lines;
            }

            if (string.IsNullOrWhiteSpace(cv.MetodoPago))
                return lines;

            var raw = cv.MetodoPago.Trim();
            // A method text starting with '[' is read as a JSON list of payments. A non-empty list
            // counts a header plus one line per payment.
            if (raw.StartsWith("["))
            {
                try
                {
                    var detalle = JsonSerializer.Deserialize<List<PagoDetalle>>(raw) ?? new List<PagoDetalle>();

                    if (detalle.Any())
                    {
                        lines += 1;
                        lines += detalle.Count;
                    }
                    else
                    {
                        // An empty JSON list still prints one line.
                        lines += 1;
                    }
                }
                catch
                {
                    // Text that starts like JSON but fails to parse is counted as a single plain
                    // method line.
                    lines += 1;
                }
            }
            else
            {
                lines += 1;
            }

            // The change line is added only when the method text is exactly "Efectivo", ignoring
            // case. A JSON method list never equals that, so it gets no change line here.
            if (cv.MetodoPago.Equals("Efectivo", StringComparison.OrdinalIgnoreCase) && cv.Vuelto > 0)
            {
                lines += 1;
            }

            return lines;
        }

        /// <summary>
        /// A remito counts as dollars when its currency id's display code is "USD", compared
        /// without case.
        /// </summary>
        internal static bool EsRemitoEnDolares(Remito remito)
        {
            return CurrencyFormatter.GetDisplayCode(remito.MonedaId)
                .Equals("USD", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Divides a base amount by the remito's rate and rounds to 2 decimals, away from zero. A
        /// zero or negative rate is treated as 1, so the amount passes through unchanged. For
        /// example, 12500 at 1250 gives 10.00, and 1000 at 3 gives 333.33.
        /// </summary>
        private static decimal ConvertirBaseADolares(decimal importeBase, Remito remito)
        {
            var cotizacion = remito.MonedaCotizacion <= 0 ? 1m : remito.MonedaCotizacion;
            return decimal.Round(importeBase / cotizacion, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Item amounts are converted whenever the remito is in dollars, whatever its origin.
        /// </summary>
        internal static decimal ImporteItemRemitoEnMoneda(decimal importeBase, Remito remito)
        {
            return EsRemitoEnDolares(remito)
                ? ConvertirBaseADolares(importeBase, remito)
                : importeBase;
        }

        /// <summary>
        /// Header totals are converted only for dollar remitos whose origin is a sale. For any
        /// other origin, or a non-dollar remito, the value is returned as given.
        /// </summary>
        internal static decimal ImporteCabeceraRemitoEnMoneda(decimal importeCabecera, Remito remito)
        {
            if (!EsRemitoEnDolares(remito) || remito.Origen != RemitoOrigen.Venta)
                return importeCabecera;

            // Las ventas se guardan en ARS y el remito conserva la misma moneda para mostrarla en comprobantes.
            return ConvertirBaseADolares(importeCabecera, remito);
        }

        /// <summary>
        /// Writes a remito PDF to path. A4 goes to the HTML-based generator; the rolls are laid out
        /// here on a single page whose height is estimated up front, because a roll page cannot
        /// grow during layout.
        /// </summary>
        public static void GenerarRemito(
            Remito remito,
            string path,
            TicketFormato formato,
            string? vendedorNombre = null,
            bool mostrarVendedor = false,
            int copias = 1)
        {
            // A null remito or a blank path fails before any work is done.
            ArgumentNullException.ThrowIfNull(remito);
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Ruta de PDF requerida.", nameof(path));

            var esA4 = formato == TicketFormato.A4;
            // Page width is 210 mm for A4, 72 mm for T80, and 48 mm for any other format.
            var anchoMm = esA4 ? 210f : formato == TicketFormato.T80 ? Ticket80PrintableWidthMm : Ticket58PrintableWidthMm;
            var fontFamily = GetTicketFontFamily(formato);
            // Base font size in points: 9.5 for A4, 8.6 for 80 mm and 7.4 for the other rolls.
            // Headings and small lines are offsets from it.
            var basePt = esA4 ? 9.5f : formato == TicketFormato.T80 ? 8.6f : 7.4f;

            // A4 remitos are produced entirely by HtmlInvoiceHelper with the same seller and copy
            // options. The rest of the method only runs for roll formats.
            if (esA4)
            {
                HtmlInvoiceHelper.GenerarRemitoA4Pdf(remito, path, vendedorNombre, mostrarVendedor, copias);
                return;
            }

            // Candidate delivery lines as title and value. Null or blank values are removed next,
            // so only filled fields are printed and counted in the height.
            var logisticas = new List<(string Titulo, string Valor)>
            {
                ("FECHA DE ENTREGA", remito.FechaEntrega?.ToString("dd/MM/yyyy")),
                ("RECIBE", remito.ReceptorNombre),
                ("DOCUMENTO RECEPTOR", remito.ReceptorDocumento),
                ("TRANSPORTISTA", remito.Transportista),
                ("VEHÍCULO", remito.Vehiculo),
                ("DOMINIO", remito.Patente),
                ("BULTOS", remito.CantidadBultos?.ToString(CultureInfo.InvariantCulture))
            };
            logisticas.RemoveAll(l => string.IsNullOrWhiteSpace(l.Valor));

            // Observation lines are estimated at about 42 characters per line, capped at 8. For
            // example, 100 characters gives ceil(100 / 42) = 3 lines, which adds 15 mm.
            var observacionesLineas = string.IsNullOrWhiteSpace(remito.Observaciones)
                ? 0
                : Math.Min(8, (int)Math.Ceiling(remito.Observaciones.Length / 42d));
            var tieneObservaciones = !string.IsNullOrWhiteSpace(remito.Observaciones);
            var tieneLeyenda = !string.IsNullOrWhiteSpace(remito.Leyenda);
            // The legend uses the shared line estimate with the format's nominal width rather than
            // the 42-character rule used for observations.
            var leyendaLineas = tieneLeyenda
                ? EstimateTextLineCount(remito.Leyenda.Trim(), formato, EstimateCharactersPerLine(formato))
                : 0;

            float altoMm;
            if (esA4)
            {
                altoMm = 297f;
            }
            else
            {
                // Sums fixed and per-line heights in millimetres. For example, a T80 remito with 3
                // delivery lines, 4 items, no observations or legend and prices shown gives 70 +
                // 15 + 52 + 26 + 10 + 8 = 181, plus 18 for prices = 199 mm.
                var extra = 70f + (logisticas.Count * 5f) + (remito.Items.Count * (formato == TicketFormato.T80 ? 13f : 11f))
                    + (observacionesLineas * 5f) + (leyendaLineas * 5f)
                    + (tieneLeyenda ? 14f : 0f)
                    + 26f // Cantidad de items
                    + 10f // Estado + plazo renovación
                    + 8f; // Márgenes internos

                if (remito.MostrarPrecios) extra += 18f;
                // The height is kept between 110 and 1450 mm, so a short remito still gets a
                // usable page and a very long one is capped.
                altoMm = Math.Clamp(extra, 110f, 1450f);
            }

            Document.Create(doc =>
            {
                doc.Page(p =>
                {
                    // Roll pages have no margin, because the printable width already excludes the
                    // paper edges.
                    p.Size(anchoMm, altoMm, Unit.Millimetre);
                    p.Margin(esA4 ? 12 : 0);
                    p.DefaultTextStyle(t => t.FontFamily(fontFamily).FontSize(basePt).FontColor(Colors.Black));

                    p.Content().Column(col =>
                    {
                        // Regular and bold resolve to the same family; weight comes from the
                        // Bold() calls. The continuous font is the monospaced one used for
                        // document numbers.
                        var regularFont = ResolveTicketRegularFont(formato);
                        var boldFont = ResolveTicketBoldFont(formato);
                        var continuousFont = ResolveTicketContinuousFont(formato);

                        col.Item().Text(DescribirTipoComprobante(remito.TipoComprobanteInterno))
                            .FontFamily(boldFont)
                            .FontSize(basePt + 3)
                            .Bold()
                            .AlignCenter();
                        col.Item().Text(remito.NumeroInterno).FontFamily(continuousFont).Bold().AlignCenter();
                        col.Item().Text(TraducirEstadoRemito(remito.Estado)).FontFamily(regularFont).FontSize(basePt - 1).AlignCenter();
                        // With a renewal date the line reads "Vigencia hasta dd/MM/yyyy"; without
                        // one it reads "Sin vigencia definida".
                        col.Item().Text(remito.PlazoRenovacionVenta?.ToString("dd/MM/yyyy") is { } vigencia ? $"Vigencia hasta {vigencia}" : "Sin vigencia definida").FontFamily(boldFont).FontSize(basePt - 1).AlignCenter();
                        col.Item().Text($"Fecha y hora: {remito.FechaHora:dd/MM/yyyy HH:mm}").FontFamily(regularFont).FontSize(basePt - 1).AlignCenter();
                        // The seller's name is printed only when the caller asks for it and the
                        // name is not blank; otherwise the line still prints with "Sin datos".
                        col.Item().Text($"Vendedor: {(mostrarVendedor && !string.IsNullOrWhiteSpace(vendedorNombre) ? vendedorNombre.Trim() : "Sin datos")}")
                            .FontFamily(regularFont)
                            .FontSize(basePt - 1)
                            .AlignCenter();

                        // Datos del emisor
                        col.Item().Background(C("#F4F7F9")).Border(0.8f).BorderColor(C("#A9BCCB")).CornerRadius(4)
                            .Padding(6).Column(c =>
                            {
                                c.Item().Text(BuildTicketPocLine(remito.EmisorRazonSocial));
                                c.Item().Text(BuildTicketPocLine(remito.EmisorDomicilio));
                                // The issuer's stored IVA description wins over the name looked up
                                // from its code, and the line is printed only in fiscal mode.
                                var condIvaEmisor = FormatearCondicionIva(remito.EmisorCondicionIvaCodigo, remito.EmisorCondicionIva);
                                if (MostrarDatosFiscales && !string.IsNullOrWhiteSpace(condIvaEmisor))
                                    c.Item().Text(BuildTicketPocLine(condIvaEmisor));
                                // Branding is drawn inside the issuer box at 32 mm wide on 58 mm
                                // rolls and 40 mm on 80 mm rolls.
                                if (PrintBranding.IsEnabled)
                                    PrintBranding.Compose(c.Item(), esA4 ? 50f : formato == TicketFormato.T58 ? 32f : 40f);
                            });


                        // Datos del receptor
                        col.Item().Background(C("#FAFBFC")).Border(0.8f).BorderColor(C("#A9BCCB")).CornerRadius(4)
                            .Padding(6).Column(c =>
                            {
                                c.Item().Text("Datos del Receptor:").Bold();
                                c.Item().Text(BuildTicketPocLine($"Razón Social: {remito.RazonSocialReceptor}"));
                                c.Item().Text(BuildTicketPocLine($"Domicilio: {remito.DomicilioEntrega}"));
                                // In fiscal mode the receptor's document is always labelled CUIT.
                                // Otherwise the label comes from the document type code through
                                // DescribirDocumentoRemito.
                                if (MostrarDatosFiscales)
                                    c.Item().Text(BuildTicketPocLine($"CUIT: {remito.ReceptorDocumento}"));
                                else
                                    c.Item().Text(BuildTicketPocLine($"{DescribirDocumentoRemito(remito.TipoDocReceptor)}: {remito.ReceptorDocumento}"));

                                // The receptor's IVA condition prints only in fiscal mode, with a
                                // positive code and a non-blank looked-up name.
                                var leyendaN = MostrarDatosFiscales ? AfipReceptorValidacion.NombreCondicionIva(remito.ReceptorCondIvaCodigo) : null;
                                if (MostrarDatosFiscales && remito.ReceptorCondIvaCodigo > 0 && !string.IsNullOrWhiteSpace(leyendaN))
                                {
                                    c.Item().Text(BuildTicketPocLine($"Condición IVA receptor: {leyendaN}"));
                                }
                            });



                        col.Item()
                            .Text($"{DescribirTipoComprobante(remito.TipoComprobanteInterno)} {remito.NumeroInterno}")
                            .FontFamily(continuousFont)
                            .FontSize(basePt + 1)
                            .Bold();

                        // The delivery box appears only when some delivery field has a value. Only
                        // the first six lines are printed, so with all seven filled, BULTOS is
                        // left out.
                        if (logisticas.Count > 0)
                        {
                            col.Item().Background(C("#F7FAFC")).Border(0.8f).BorderColor(C("#A9BCCB")).CornerRadius(4)
                                .Padding(6).Column(c =>
                                {
                                    c.Item().Text("Entrega").Bold();
                                    foreach (var linea in logisticas.Take(6))
                                        c.Item().Text(BuildTicketPocLine($"{linea.Titulo}: {linea.Valor}"));
                                });
                        }

                        if (remito.Items.Count > 0)
                        {
                            col.Item().Text("DETALLE:").Bold();
                        }

                        // Each item prints a description row (with its amount when prices are
                        // shown), a quantity row, and a "-----" separator.
                        foreach (var it in remito.Items)
                        {
                            col.Item().Row(r =>
                            {
                                r.RelativeItem().Text(TicketTextNormalizer.Normalize(it.DescripcionCompleta));
                                if (remito.MostrarPrecios)
                                {
                                    // Item amounts and unit prices are converted to dollars for
                                    // dollar remitos before formatting in the remito's currency.
                                    var importeItemMostrar = ImporteItemRemitoEnMoneda(it.Importe, remito);
                                    r.ConstantItem(TicketLayoutMetrics.DetailValueColumnWidthMm, Unit.Millimetre).PaddingRight(TicketLayoutMetrics.DetailValueRightGapMm, Unit.Millimetre).AlignRight().Text(BuildTicketValueText(CurrencyFormatter.FormatDisplay(importeItemMostrar, remito.MonedaId, remito.MonedaSimbolo)));
                                }
                            });
                            col.Item().Row(r =>
                            {
                                // With prices hidden, only the quantity is printed.
                                r.RelativeItem().Text(TicketTextNormalizer.Normalize($"{FormatearCantidadRemito(it)}{(remito.MostrarPrecios ? " x " + CurrencyFormatter.FormatDisplay(ImporteItemRemitoEnMoneda(it.PrecioUnitario, remito), remito.MonedaId, remito.MonedaSimbolo) : string.Empty)}"));
                            });
                            col.Item().Text(TicketTextNormalizer.Normalize("-----"));
                        }

                        if (tieneObservaciones)
                        {
                            col.Item().Text("Observaciones:").Bold();
                            col.Item().Text(remito.Observaciones).FontSize(basePt - 1);
                        }

                        if (tieneLeyenda)
                        {
                            col.Item().Text("Leyenda final:").Bold();
                            col.Item().Text(remito.Leyenda.Trim()).FontSize(basePt - 1);
                        }

                        // Total quantity across items. Item quantities are summed as they are, so
                        // 3 units plus 2.5 kg prints 5.5.
                        col.Item().Text(TicketTextNormalizer.Normalize($"Cantidad de items: {remito.Items.Sum(x => x.Cantidad):##,##0.###}"));
                        var plazoTexto = remito.PlazoRenovacionVenta.HasValue
                            ? $"Renovable hasta: {remito.PlazoRenovacionVenta:dd/MM/yyyy}"
                            : "Renovable hasta: sin vigencia";
                        // Repeats the status together with the renewal date, or "sin vigencia"
                        // when there is none.
                        col.Item().Text(BuildTicketPocLine($"Estado: {TraducirEstadoRemito(remito.Estado)} · {plazoTexto}"));

                        if (remito.MostrarPrecios)
                        {
                            // Header totals go through ImporteCabeceraRemitoEnMoneda, so they are
                            // converted only for dollar remitos that come from a sale.
                            var totalRemitoMostrar = ImporteCabeceraRemitoEnMoneda(remito.TotalFinal, remito);
                            var desglose = BuildTicketTotalDesglose(ImporteCabeceraRemitoEnMoneda(remito.Subtotal, remito), ImporteCabeceraRemitoEnMoneda(remito.IvaTotal, remito), ImporteCabeceraRemitoEnMoneda(remito.Otros, remito), totalRemitoMostrar, remito.MonedaId, remito.MonedaSimbolo);
                            col.Item().Text(BuildTicketPocLine(desglose.Desglose));
                            ComposeTicketTotalLabelValue(col, string.Empty, CurrencyFormatter.FormatDisplay(totalRemitoMostrar, remito.MonedaId, remito.MonedaSimbolo), basePt + 2);
                        }
                    });
                });

            }).GeneratePdf(path);
        }

        /// <summary>
        /// Labels for AFIP document type codes: 80 CUIT, 86 CUIL, 96 DNI and 99 final consumer.
        /// Null or any other code prints "DOCUMENTO".
        /// </summary>
        private static string DescribirDocumentoRemito(int? tipo) => tipo switch
        {
            80 => "CUIT",
            86 => "CUIL",
            96 => "DNI",
            99 => "CONS. FINAL",
            _ => "DOCUMENTO"
        };

        /// <summary>
        /// Any status other than Convertido or Anulado prints as "EMITIDO".
        /// </summary>
        private static string TraducirEstadoRemito(RemitoEstado estado) => estado switch
        {
            RemitoEstado.Convertido => "CONVERTIDO EN VENTA",
            RemitoEstado.Anulado => "ANULADO",
            _ => "EMITIDO"
        };

        /// <summary>
        /// Whole quantities print without decimals and others with up to three, in invariant
        /// culture: 2 becomes "2", 1.25 stays "1.25" and 0.3333 becomes "0.333". The unit is
        /// appended only for items sold by weight that have a unit.
        /// </summary>
        private static string FormatearCantidadRemito(RemitoItem item)
        {
            var cantidad = item.Cantidad.ToString(item.Cantidad == Math.Truncate(item.Cantidad) ? "0" : "0.###", CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(item.UnidadMedida) || !item.VentaPorPeso)
                return cantidad;
            return $"{cantidad} {item.UnidadMedida}";
        }

        /// <summary>
        /// Title of an internal (non-fiscal) document kind: "R" is a remito; any other code prints
        /// as a non-fiscal voucher.
        /// </summary>
        private static string DescribirTipoComprobante(string? tipoInterno) =>
            (tipoInterno ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "R" => "REMITO",
                _ => "COMPROBANTE NO FISCAL"
            };

        /// <summary>
        /// The stored description wins; without one the AFIP code is turned into its name. Both
        /// blank gives an empty string.
        /// </summary>
        private static string FormatearCondicionIva(int codigo, string? descripcion)
        {
            if (!string.IsNullOrWhiteSpace(descripcion))
                return descripcion.Trim();
            return AfipReceptorValidacion.NombreCondicionIva(codigo) ?? string.Empty;
        }

        private static string ResolveTicketRegularFont(TicketFormato formato) => GetTicketFontFamily(formato);

        private static string ResolveTicketBoldFont(TicketFormato formato) => GetTicketFontFamily(formato);

        /// <summary>
        /// Numbers and document ids use a monospaced face so their digits line up on the roll.
        /// </summary>
        private static string ResolveTicketContinuousFont(TicketFormato formato) =>
            formato == TicketFormato.A4 ? GetTicketFontFamily(formato) : "Lucida Console";

        /// <summary>
        /// Colour given as hex text ("#RRGGBB"); a missing '#' is added.
        /// </summary>
        private static string C(string hex) =>
            hex.StartsWith('#') ? hex.ToUpperInvariant() : "#" + hex.ToUpperInvariant();

        /// <summary>
        /// One printable ticket line: thermal-safe characters and single spaces; null prints as an
        /// empty line.
        /// </summary>
        private static string BuildTicketPocLine(string? texto) => TicketTextNormalizer.Normalize(texto);

        /// <summary>
        /// An amount printed in the value column: its spaces become non-breaking so the symbol
        /// never wraps away from the number.
        /// </summary>
        private static string BuildTicketValueText(string valor) =>
            TicketTextNormalizer.Normalize(valor).Replace(' ', '\u00A0');

        /// <summary>
        /// Breakdown line printed above the total: subtotal, VAT and other adjustments, each in
        /// the document currency. Zero VAT or zero adjustments are left out of the line.
        /// </summary>
        private static (string Desglose, string TotalTexto) BuildTicketTotalDesglose(
            decimal subtotal, decimal ivaTotal, decimal otros, decimal total, string? monedaId, string? simbolo)
        {
            // Subtotal is always included; IVA and Otros are added only when nonzero. For example,
            // subtotal 1000, IVA 210 and otros 0 give "Subtotal: … · IVA: …".
            var partes = new List<string> { $"Subtotal: {CurrencyFormatter.FormatDisplay(subtotal, monedaId, simbolo)}" };
            if (ivaTotal != 0m)
                partes.Add($"IVA: {CurrencyFormatter.FormatDisplay(ivaTotal, monedaId, simbolo)}");
            if (otros != 0m)
                partes.Add($"Otros: {CurrencyFormatter.FormatDisplay(otros, monedaId, simbolo)}");
            return (string.Join(" · ", partes), CurrencyFormatter.FormatDisplay(total, monedaId, simbolo));
        }

        /// <summary>
        /// The total row: label on the left (may be empty), the value right-aligned in bold.
        /// </summary>
        private static void ComposeTicketTotalLabelValue(ColumnDescriptor col, string etiqueta, string valor, float fontPt)
        {
            // The value uses an auto-sized column so it keeps its full width on the right, while
            // the label takes the remaining space.
            col.Item().Row(r =>
            {
                r.RelativeItem().Text(etiqueta ?? string.Empty).Bold().FontSize(fontPt);
                r.AutoItem().AlignRight().Text(BuildTicketValueText(valor)).Bold().FontSize(fontPt);
            });
        }

        /// <summary>
        /// Adds the non-blank lines in a smaller size. Returns whether any line was added.
        /// </summary>
        private static bool TryAgregarLineasTexto(ColumnDescriptor col, Spec spec, IReadOnlyList<string>? lineas)
        {
            // Lines are trimmed and printed half a point below the spec font. Null input is
            // treated as an empty list.
            var visibles = (lineas ?? Array.Empty<string>()).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            foreach (var linea in visibles)
                col.Item().Text(linea.Trim()).FontSize(spec.FontPt - 0.5f);
            return visibles.Count > 0;
        }

        /// <summary>
        /// Adds the custom legend and then the observation, each only when it has text. Returns
        /// whether anything was added.
        /// </summary>
        private static bool TryAgregarNota(ColumnDescriptor col, Spec spec, string? leyenda, string? observacion = null)
        {
            var agregado = false;
            if (!string.IsNullOrWhiteSpace(leyenda))
            {
                // Each note has 1 mm of space above it, converted to points by Mm.
                col.Item().PaddingTop(Mm(1)).Text(leyenda.Trim()).FontSize(spec.FontPt - 0.5f);
                agregado = true;
            }
            if (!string.IsNullOrWhiteSpace(observacion))
            {
                col.Item().PaddingTop(Mm(1)).Text($"Observación: {observacion.Trim()}").FontSize(spec.FontPt - 0.5f);
                agregado = true;
            }
            return agregado;
        }

        /// <summary>
        /// Line amount after a percentage discount, rounded to 2 decimals; 0 % leaves price times
        /// quantity.
        /// </summary>
        private static decimal PrecioConDescuento(decimal precioUnitario, decimal cantidad, decimal porcentajeDescuento) =>
            Math.Round(precioUnitario * cantidad * (1m - porcentajeDescuento / 100m), 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Thin wrapper so callers in this class test USD the same way CurrencyFormatter does.
        /// </summary>
        private static bool EsDolar(string? moneda) => CurrencyFormatter.IsUsdCurrency(moneda);

        /// <summary>
        /// Name printed under the ticket heading: the configured business name, blank when unset.
        /// </summary>
        private static string ObtenerNombreSistema() => (Settings.Default.BusinessName ?? string.Empty).Trim();

        /// <summary>
        /// Closing message of non-fiscal tickets: the configured legend for non-fiscal documents.
        /// </summary>
        internal static string ObtenerMensajeTicket() => (Settings.Default.NotasNoFiscalesLeyenda ?? string.Empty).Trim();

        /// <summary>
        /// Receptor document number for the fiscal QR: the typed number when positive, otherwise
        /// the digits of the document text; null when neither gives a number.
        /// </summary>
        private static long? ObtenerNroDocReceptor(IConfirmarVentaData cfg)
        {
            // A positive typed number wins. Otherwise the document text is parsed by ParseCuitQr,
            // whose null result means no number.
            if (cfg.NumeroDocumentoReceptorLong > 0)
                return cfg.NumeroDocumentoReceptorLong;
            return ParseCuitQr(cfg.NroDocReceptor);
        }

        /// <summary>
        /// Fiscal and non-fiscal layout specs come from separate tables keyed by format.
        /// </summary>
        private static Spec SFiscal(TicketFormato f) => _specsFiscal[f];

        private static Spec SNF(TicketFormato f) => _specsNF[f];

        /// <summary>
        /// Footer block of tickets. On rolls it has a fixed height of twice the text size plus
        /// twice the line height, in points: for T58 that is 7 × 2 + 6.25 × 2 = 26.5. Without
        /// branding the same height is reserved empty, so the block's height is the same either
        /// way.
        /// </summary>
        private static IContainer RenderGeneradoConPrirato(IContainer container, Spec spec, TicketFormato formato)
        {
            if (formato is TicketFormato.T58 or TicketFormato.T80)
            {
                // T58 uses 7 pt; T80 uses one point below the spec font, but never below 7.
                var footerTextSize = formato == TicketFormato.T58 ? 7f : MathF.Max(7f, spec.FontPt - 1f);
                var footerLineHeight = formato == TicketFormato.T58 ? 6.25f : 6.75f;
                var footerBlockHeight = footerTextSize * 2 + footerLineHeight * 2;

                if (!PrintBranding.IsEnabled)
                {
                    return container.Height(footerBlockHeight);
                }

                // With branding, the roll footer is framed by top and bottom rules, and the image
                // is centred inside it at 32 or 40 mm wide, scaled to fit.
                var framed = container.BorderTop(1).BorderBottom(1).Height(footerBlockHeight);

                framed.AlignMiddle()
                      .AlignCenter()
                      .Width(formato == TicketFormato.T58 ? 32 : 40, Unit.Millimetre)
                      .Image(PrintBranding.GetImageBytes())
                      .FitArea();

                return framed;
            }

            // A4 and other formats add no footer without branding; with it, they get framed
            // branding at 50 mm with 6 points of vertical padding.
            if (!PrintBranding.IsEnabled) return container;

            var meta = container
                .BorderTop(1)
                .BorderBottom(1)
                .PaddingVertical(6);

            PrintBranding.Compose(meta, 50f);
            return meta;
        }

        /// <summary>
        /// Converts millimetres to points at 72 points per inch and 25.4 mm per inch, so Mm(1) is
        /// about 2.83.
        /// </summary>
        private static float Mm(double mm) => (float)(mm * 72.0 / 25.4);

        /// <summary>
        /// Province legend for fiscal tickets. Outside fiscal mode it returns false with an empty
        /// legend. It tries the given province first and then the configured billing province.
        /// </summary>
        public static bool TryObtenerLeyendaProvincia(string? provincia, out string leyenda)
        {
            if (!MostrarDatosFiscales)
            {
                leyenda = string.Empty;
                return false;
            }

            if (LeyendaFiscalResolver.TryObtenerLeyendaProvincia(provincia, out leyenda))
                return true;
            return LeyendaFiscalResolver.TryObtenerLeyendaProvincia(Settings.Default.ProvinciaFacturacion, out leyenda);
        }

        /// <summary>
        /// Logo bytes, or null when no path is configured or the file is missing, so callers can
        /// skip the logo.
        /// </summary>
        private static byte[]? LoadBusinessLogoBytes()
        {
            var path = Settings.Default.BusinessLogoPath;
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                ? File.ReadAllBytes(path)
                : null;
        }

        /// <summary>
        /// Reads the ARCA logo from the Imagenes folder next to the application. When the PNG is
        /// absent it uses a .webp file of the same name. If neither exists, ReadAllBytes throws
        /// FileNotFoundException.
        /// </summary>
        private static byte[] LoadArcaLogoBytes()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var path = Path.Combine(baseDir, "Imagenes", "arca-logo.png");
            
            if (!File.Exists(path))
            {
                var legacyPath = Path.ChangeExtension(path, ".webp");
                if (File.Exists(legacyPath))
                    path = legacyPath;
            }

            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Writes the bytes to path.tmp, then copies that over the target. Each copy that fails
        /// with IOException waits 200 ms and is retried, up to three times. A fourth copy outside
        /// the loop lets its exception reach the caller, and the finally block removes the
        /// temporary file in every case.
        /// </summary>
        private static void SavePdfAtomic(byte[] bytes, string path)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("La ruta de destino no puede estar vacía.", nameof(path));

            // The target folder is created first so the temporary write cannot fail on a missing
            // directory.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            var tempPath = path + ".tmp";
            File.WriteAllBytes(tempPath, bytes);

            try
            {
                const int maxReplaceAttempts = 3;
                for (var attempt = 0; attempt < maxReplaceAttempts; attempt++)
                {
                    try
                    {
                        File.Copy(tempPath, path, overwrite: true);
                        EnsureReadable(path);
                        // On success the temporary file is deleted here and again in finally.
                        // DeleteFileSafe returns early when the file is already gone.
                        DeleteFileSafe(tempPath);
                        return;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(200);
                    }
                }

                // Último intento: si ya no se puede sobrescribir, dejar explícito el error.
                File.Copy(tempPath, path, overwrite: true);
                EnsureReadable(path);
            }
            finally
            {
                DeleteFileSafe(tempPath);
            }
        }

        /// <summary>
        /// Confirms the written PDF can be opened for reading. Three attempts with 200 ms pauses
        /// swallow IOException; the last open outside the loop lets the error surface to
        /// SavePdfAtomic.
        /// </summary>
        private static void EnsureReadable(string path)
        {
            const int attempts = 3;
            for (var i = 0; i < attempts; i++)
            {
                try
                {
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    return;
                }
                catch (IOException)
                {
                    Thread.Sleep(200);
                }
            }

            using var finalStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Up to five delete attempts, each clearing the read-only flag first and waiting 200 ms on
        /// IO or access errors. A last attempt after the loop logs a trace warning instead of
        /// throwing, so cleanup never fails the save.
        /// </summary>
        private static void DeleteFileSafe(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            const int attempts = 5;
            for (var i = 0; i < attempts; i++)
            {
                try
                {
                    if (!File.Exists(path))
                        return;

                    ClearReadOnlyAttribute(path);
                    File.Delete(path);
                    return;
                }
                catch (IOException)
                {
                    Thread.Sleep(200);
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(200);
                }
            }

            try
            {
                if (File.Exists(path))
                {
                    ClearReadOnlyAttribute(path);
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning($"No se pudo eliminar el archivo temporal '{path}': {ex.Message}");
            }
        }

        /// <summary>
        /// Removes only the read-only bit and keeps the other attributes. Failures are logged and
        /// not thrown, leaving File.Delete to report the real error.
        /// </summary>
        private static void ClearReadOnlyAttribute(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;

                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning($"No se pudo ajustar los atributos del archivo temporal '{path}': {ex.Message}");
            }
        }

        /// <summary>
        /// The sign is dropped. Eleven digits are grouped as 2-8-1, so 20123456789 becomes
        /// "20-12345678-9". Other lengths are printed plainly, and the "00" format pads a single
        /// digit, so 5 becomes "05".
        /// </summary>
        private static string FormatCuit(long cuit)
        {
            var digits = Math.Abs(cuit);
            if (digits == 0) return "0";

            var str = digits.ToString("00", CultureInfo.InvariantCulture);
            if (str.Length == 11)
            {
                return $"{str.Substring(0, 2)}-{str.Substring(2, 8)}-{str[^1]}";
            }

            return str;
        }

        /// <summary>
        /// Blank or null seller names print as "Sin datos".
        /// </summary>
        private static string NormalizarEtiquetaVendedor(string? vendedor)
        {
            if (string.IsNullOrWhiteSpace(vendedor))
                return "Sin datos";

            return vendedor.Trim();
        }

        private static string ObtenerVendedor(IConfirmarVentaData? datos)
        {
            return NormalizarEtiquetaVendedor(datos?.VendedorNombre);
        }

        private static bool DebeMostrarVendedor(IConfirmarVentaData? datos)
        {
            // A null data object never shows the seller.
            return datos?.MostrarVendedorEnComprobante ?? false;
        }

        private static bool DebeMostrarVendedor(TicketCambioDatos? datos)
        {
            return datos?.MostrarVendedor ?? false;
        }

        /// <summary>
        /// True when the text is blank or all of its digits are zero. For example, "00-00000000-0"
        /// counts as zero, while "ABC" has no digits and is not all '0', so it does not.
        /// </summary>
        private static bool DocumentoCadenaEquivaleACero(string? documento)
        {
            if (string.IsNullOrWhiteSpace(documento)) return true;
            var s = documento.Trim();
            if (s.Length == 0) return true;
            var digits = new string(s.Where(char.IsDigit).ToArray());
            if (digits.Length > 0)
                return digits.All(c => c == '0');
            return s.All(c => c == '0');
        }

        /// <summary>
        /// The typed number counts when positive. Otherwise the document text counts only when it
        /// is neither blank nor equivalent to zero.
        /// </summary>
        private static bool DocumentoInformado(IConfirmarVentaData datos)
        {
            if (datos.NumeroDocumentoReceptorLong > 0)
                return true;
            if (string.IsNullOrWhiteSpace(datos.NroDocReceptor))
                return false;
            return !DocumentoCadenaEquivaleACero(datos.NroDocReceptor);
        }

        private static bool EsConsumidorFinalNoIdentificado(IConfirmarVentaData? datos)
        {
            if (datos == null)
                return false;

            // Final consumer is detected by the IVA code or by the selected IVA text containing
            // "CONSUMIDOR FINAL", ignoring case.
            var esCf = datos.CondIvaRecCodigo == (int)CondicionIVAReceptor.ConsumidorFinal
                || (!string.IsNullOrWhiteSpace(datos.CondicionIvaReceptorSeleccionada)
                    && datos.CondicionIvaReceptorSeleccionada.Contains("CONSUMIDOR FINAL", StringComparison.OrdinalIgnoreCase));

            if (!esCf)
                return false;

            return !DocumentoInformado(datos);
        }

        /// <summary>
        /// A customer is identified when it has a document, business name, address or usable IVA
        /// condition. A final consumer without a document is never identified, which hides the
        /// customer and IVA blocks.
        /// </summary>
        private static bool ClienteIdentificado(IConfirmarVentaData? cv)
        {
            if (cv == null)
                return false;

            // Tratar Consumidor Final sin documento como no identificado para ocultar bloques de IVA/cliente
            if (EsConsumidorFinalNoIdentificado(cv))
                return false;

            var tieneDocumento = DocumentoInformado(cv);
            var tieneRazonSocial = !string.IsNullOrWhiteSpace(cv.RazonSocialReceptor);
            var tieneDomicilio = !string.IsNullOrWhiteSpace(cv.DomicilioReceptor);
            // An IVA condition counts only when both the code is positive and the selected text is
            // filled.
            var tieneCondicionIva = cv.CondIvaRecCodigo > 0
                && !string.IsNullOrWhiteSpace(cv.CondicionIvaReceptorSeleccionada);

            // Para Consumidor Final, no exigir Condición IVA utilizable (ya se valida arriba).
            if (cv.CondIvaRecCodigo == (int)CondicionIVAReceptor.ConsumidorFinal)
                return tieneDocumento || tieneRazonSocial || tieneDomicilio;

            return tieneDocumento || tieneRazonSocial || tieneDomicilio || tieneCondicionIva;
        }

        /// <summary>
        /// Builds customer data for a change ticket from the sale, or null when the customer is not
        /// identified. Names and addresses are trimmed, and the document and IVA texts are taken
        /// from the same helpers the sale ticket uses.
        /// </summary>
        public static TicketCambioClienteDatos? CrearTicketCambioCliente(IConfirmarVentaData? datos)
        {
            if (datos == null)
                return null;

            if (!ClienteIdentificado(datos))
                return null;

            var razonSocial = string.IsNullOrWhiteSpace(datos.RazonSocialReceptor)
                ? null
                : datos.RazonSocialReceptor.Trim();
            var domicilio = string.IsNullOrWhiteSpace(datos.DomicilioReceptor)
                ? null
                : datos.DomicilioReceptor.Trim();
            var documento = ObtenerDescripcionDocumento(datos);
            var condicion = ObtenerLeyendaCondicionIva(datos);

            // Returns null when every field came out blank, so a change ticket never gets an empty
            // customer block.
            if (string.IsNullOrWhiteSpace(razonSocial)
                && string.IsNullOrWhiteSpace(domicilio)
                && string.IsNullOrWhiteSpace(documento)
                && string.IsNullOrWhiteSpace(condicion))
            {
                return null;
            }

            return new TicketCambioClienteDatos
            {
                RazonSocial = razonSocial,
                Domicilio = domicilio,
                Documento = documento,
                CondicionIva = condicion
            };
        }

        /// <summary>
        /// Codes 80, 86 and 87 are printed as a grouped CUIT. Other codes print the plain absolute
        /// value, and 0 prints "0".
        /// </summary>
        private static string FormatearNumeroDocumento(int tipoDocCodigo, long numero)
        {
            var digits = Math.Abs(numero);
            if (digits == 0)
                return "0";

            string valor;
            // CUIT/CUIL/CDI
            if (tipoDocCodigo == 80 || tipoDocCodigo == 86 || tipoDocCodigo == 87)
            {
                valor = FormatCuit(digits);
            }
            else
            {
                valor = digits.ToString(CultureInfo.InvariantCulture);
            }

            return valor;
        }

        /// <summary>
        /// Prefers the typed number, formatted by document type; otherwise it uses the trimmed text
        /// unless that is equivalent to zero. The label is the selected type name, or "Documento"
        /// when none is set. For example, type "DNI" with 30111222 gives "DNI: 30111222"; with no
        /// usable number the result is null.
        /// </summary>
        private static string? ObtenerDescripcionDocumento(IConfirmarVentaData? cv)
        {
            if (cv == null)
                return null;

            var numero = string.Empty;

            if (cv.NumeroDocumentoReceptorLong > 0)
            {
                numero = FormatearNumeroDocumento(cv.TipoDocReceptorAfipCodigo, cv.NumeroDocumentoReceptorLong);
            }
            else if (!string.IsNullOrWhiteSpace(cv.NroDocReceptor))
            {
                var raw = cv.NroDocReceptor.Trim();
                if (!DocumentoCadenaEquivaleACero(raw))
                    numero = raw;
            }

            if (string.IsNullOrEmpty(numero))
                return null;

            var etiqueta = string.IsNullOrWhiteSpace(cv.TipoDocReceptorSeleccionado)
                ? "Documento"
                : cv.TipoDocReceptorSeleccionado.Trim();

            return $"{etiqueta}: {numero}";
        }

        /// <summary>
        /// Blank input and "RESPONSABLE MONOTRIBUTO" give "Monotributo". Any text containing
        /// MONOTRIBUTISTA gives "Monotributista", and this test runs first because that word also
        /// contains MONOTRIBUT. Other text containing MONOTRIBUTO gives "Monotributo", and anything
        /// else is returned trimmed.
        /// </summary>
        private static string NormalizarLeyendaMonotributo(string? descripcionSeleccionada)
        {
            if (string.IsNullOrWhiteSpace(descripcionSeleccionada))
                return "Monotributo";

            var limpio = descripcionSeleccionada.Trim();
            if (limpio.Equals("RESPONSABLE MONOTRIBUTO", StringComparison.OrdinalIgnoreCase))
                return "Monotributo";
            if (limpio.Contains("MONOTRIBUTISTA", StringComparison.OrdinalIgnoreCase))
                return "Monotributista";
            if (limpio.Contains("MONOTRIBUTO", StringComparison.OrdinalIgnoreCase))
                return "Monotributo";

            return limpio;
        }
    }
}
