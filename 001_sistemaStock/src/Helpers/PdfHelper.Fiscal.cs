/*
 * Builds receipt PDFs with QuestPDF. GenerarFiscal takes the sale items, the AFIP response and the
 * sale data, and leaves out discount and surcharge lines. It recalculates discounts, surcharges
 * and VAT through IvaCalculationHelper, converts amounts to the chosen currency, estimates the
 * page height, lays out the document and writes it with SavePdfAtomic. ConstruirLineasNotaFiscal
 * turns credit or debit note metadata into the text lines that GenerarFiscal prints in the header
 * and receiver areas. The non-fiscal and exchange-ticket entry points are thin wrappers over
 * generators defined elsewhere in the class. TryGenerateBarcodeImage renders a Code 128 PNG.
 * Settings.Default supplies the fallback emitter data, the barcode resolution and the point of
 * sale when the sale data leaves them empty or zero.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;
using sistemaStock.Models;                       // namespace dentro del mismo proyecto
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfiumViewer;
using ZXing;

namespace sistemaStock.Helpers
{
    public static partial class PdfHelper
    {
        /// <summary>
        /// Encodes the payload as Code 128, draws the bars as solid rectangles at a whole-pixel
        /// scale and returns the PNG bytes together with the real printed width in millimetres. It
        /// returns null for a blank payload. Any exception is caught, logged as a warning that
        /// carries only the exception type name, and also turned into null, so callers must handle
        /// a missing barcode.
        /// </summary>
        private static GeneratedBarcodeImage? TryGenerateBarcodeImage(string payload, float maxWidthMm, float heightMm)
        {
            if (string.IsNullOrWhiteSpace(payload))
                return null;

            var value = payload.Trim();
            if (value.Length == 0)
                return null;

            try
            {
                // The margin hint adds a quiet zone of light modules around the code. Because the
                // bitmap is drawn straight from the matrix, that quiet zone ends up inside the
                // image.
                var hints = new Dictionary<EncodeHintType, object>
                {
                    [EncodeHintType.MARGIN] = 4,
                    [EncodeHintType.PURE_BARCODE] = true
                };

                var writer = new MultiFormatWriter();

                // A requested size of 1 by 1 makes the writer return the matrix at its minimum
                // width, one column per module. The integer scale is then chosen below. Only row 0
                // is read, since every column of a one-dimensional code is uniform.
                var bitMatrix = writer.encode(value, BarcodeFormat.CODE_128, 1, 1, hints);
                
                // A BarcodeDpi setting of zero or less falls back to 203.
                var targetDpi = Settings.Default.BarcodeDpi > 0 ? Settings.Default.BarcodeDpi : 203;
                // Converts the allowed width from millimetres to pixels and floors it, but never
                // goes below the matrix width, so the scale is at least 1. Example: 50 mm at 203
                // dpi gives 50 / 25.4 * 203 = 399.6, floored to 399 px.
                var targetWidthPx = Math.Max(bitMatrix.Width, (int)Math.Floor(maxWidthMm / 25.4f * targetDpi));
                // Integer division gives every module the same whole number of pixels, which keeps
                // the bar edges sharp. Example: 399 px over a 101-module matrix gives scale 3 and
                // an image 303 px wide, narrower than the allowed width. The image only exceeds
                // maxWidthMm when the matrix alone is already wider than it.
                var scale = Math.Max(1, targetWidthPx / bitMatrix.Width);
                var imageWidthPx = bitMatrix.Width * scale;
                // Height is rounded rather than floored and kept at one pixel or more. Example: 15
                // mm at 203 dpi gives 119.9, rounded to 120 px.
                var imageHeightPx = Math.Max(1, (int)Math.Round(heightMm / 25.4f * targetDpi));
                // Reports the width the bars actually occupy, so the caller can place the image
                // without stretching it. Example: 303 px * 25.4 / 203 is about 37.9 mm, not the 50
                // mm that was allowed.
                var widthMm = bitMatrix.Width * scale * 25.4f / targetDpi;

                using var bitmap = new Bitmap(imageWidthPx, imageHeightPx, PixelFormat.Format24bppRgb);
                // Stores the same dpi in the bitmap metadata, so a consumer that honours it sizes
                // the image at widthMm.
                bitmap.SetResolution(targetDpi, targetDpi);

                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(System.Drawing.Color.White);
                    // Anti-aliasing and pixel offset are switched off so each rectangle covers
                    // whole pixels with no grey edges, which a scanner might misread.
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;

                    // Scans the single row and merges consecutive dark modules into one run. The
                    // inner while leaves x on the first light module or at the end of the row, and
                    // the loop's own increment then skips that light module, which needs no
                    // drawing.
                    for (var x = 0; x < bitMatrix.Width; x++)
                    {
                        if (!bitMatrix[x, 0])
                            continue;

                        var runStart = x;
                        while (x < bitMatrix.Width && bitMatrix[x, 0])
                            x++;

                        // Each run becomes one rectangle spanning the full image height, scaled
                        // horizontally by the same integer factor as every other module.
                        graphics.FillRectangle(
                            System.Drawing.Brushes.Black,
                            runStart * scale,
                            0,
                            (x - runStart) * scale,
                            imageHeightPx);
                    }
                }

                // ToArray copies the PNG bytes out before the stream and bitmap are disposed at
                // the end of the block.
                using var memory = new MemoryStream();
                bitmap.Save(memory, ImageFormat.Png);
                return new GeneratedBarcodeImage(memory.ToArray(), widthMm);
            }
            catch (Exception ex)
            {
                // Only the exception type name goes into the log extras. The method returns null
                // instead of rethrowing.
                AppLog.Advertencia(
                    "Impresion",
                    "PdfBarcode",
                    "No se pudo generar el código de barras del comprobante PDF.",
                    resultado: "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["ExceptionType"] = ex.GetType().Name
                    });
                return null;
            }
        }

        /// <summary>
        /// Passes every argument through unchanged to GenerarNoFiscal, then returns the same
        /// destinoPdf path it received, so callers can use the result directly as the file
        /// location.
        /// </summary>
        public static string GenerarYOpcImprimirTicketNF(
            IEnumerable<VentaItem> items,
            IConfirmarVentaData cv,
            decimal total,
            string destinoPdf,
            PdfHelper.TicketFormato formato,
            string ticketId,
            string moneda,
            decimal tasa,
            decimal descuentoGlobal,
            decimal recargoGlobal,
            int copias = 1,
            bool imprimir = false)
        {
            GenerarNoFiscal(
                items,
                cv,
                total,
                destinoPdf,
                formato,
                ticketId,
                moneda,
                tasa,
                descuentoGlobal,
                recargoGlobal,
                copias,
                imprimir);

            return destinoPdf;
        }
        
        /// <summary>
        /// Turns exceptions from GenerarTicketCambio into a false result. The exception is logged
        /// as an error and handed back through error. On success error is null. Nothing is
        /// rethrown, so callers must check the return value.
        /// </summary>
        public static bool TryGenerarTicketCambio(
            IEnumerable<VentaItem> items,
            string destinoPdf,
            PdfHelper.TicketFormato formato,
            PdfHelper.TicketCambioDatos datos,
            out Exception? error)
        {
            try
            {
                GenerarTicketCambio(items, destinoPdf, formato, datos);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("Impresion", "TicketCambio", "No se pudo generar el ticket de cambio en PDF.", ex);
                error = ex;
                return false;
            }
        }

        /// <summary>
        /// Forwards all arguments, including imprimir, which defaults to false here too, to
        /// GenerarYOpcImprimirTicketNF, and returns the path that method returns.
        /// </summary>
        public static string GenerarEImprimirNoFiscal(
            IEnumerable<VentaItem> items,
            IConfirmarVentaData cv,
            decimal total,
            string destinoPdf,
            PdfHelper.TicketFormato formato,
            string ticketId,
            string moneda,
            decimal tasa,
            decimal descuentoGlobal,
            decimal recargoGlobal,
            int copias = 1,
            bool imprimir = false)
        {
            return GenerarYOpcImprimirTicketNF(
                items,
                cv,
                total,
                destinoPdf,
                formato,
                ticketId,
                moneda,
                tasa,
                descuentoGlobal,
                recargoGlobal,
                copias,
                imprimir);
        }

        /// <summary>
        /// Writes a fiscal invoice or note PDF to path. Only cfg is checked for null. items and
        /// afip are dereferenced directly, so both must be non-null. The A4 format gets bordered
        /// emitter and receiver boxes plus an authorization block. Other formats use a
        /// continuous-height page showing only the item list, the totals, date and number, and the
        /// AFIP logo.
        /// </summary>
        public static void GenerarFiscal(
            IEnumerable<VentaItem> items,
            AfipFacturaResponse afip,
            IConfirmarVentaData cfg,
            decimal total,
            string path,
            PdfHelper.TicketFormato formato,
            PdfHelper.TipoCbte tipoCbte,
            string moneda,
            decimal tasa,
            decimal descuentoGlobal,
            decimal recargoGlobal,
            int copias = 1,
            bool imprimir = false,
            DateTime? fechaEmision = null,
            NotaPdfMetadata? notaMetadata = null,
            bool itemsEnMonedaDestino = false)
        {
            if (cfg == null)
                throw new ArgumentNullException(nameof(cfg));

            IConfirmarVentaData datosVenta = cfg;
            // tasa is replaced before any use, so every later conversion, the QR data and the
            // printed RATE line all use the rate HistoricalRate returns.
            tasa = SaleAmountsHelper.HistoricalRate(moneda, tasa);

            // items is materialized once because it is enumerated several times below.
            var itemsList = items.ToList();
            // Discount, surcharge and card-surcharge lines are removed from the displayed list.
            // Discounts and surcharges come back as single summary lines.
            var itemsParaMostrar = itemsList.Where(it => !EsItemDescuento(it) && !EsItemRecargo(it) && !EsRecargoTarjeta(it)).ToList();

            // spec supplies the base page width, height, margin and font size for the chosen
            // format.
            var spec     = SFiscal(formato);          // Font/Width/Height base
            var notaLineas = ConstruirLineasNotaFiscal(notaMetadata);

            // This flag decides whether the A4 receiver box prints name and document details, and
            // whether their lines count toward the height estimate.
            var requiereIdentificacion = cfg.TipoDocReceptorAfipCodigo != 99; // 99 = Consumidor Final
            var esMonedaExtranjera = !CurrencyFormatter.IsLocalCurrency(moneda);
            var esUsd = string.Equals(
                CurrencyFormatter.GetDisplayCode(moneda),
                "USD",
                StringComparison.OrdinalIgnoreCase);
            // The height estimate adds up lines from the note header and client texts, the
            // payments, a fixed 24 lines for fixed content, the receiver lines when identification
            // is required and the custom legend. Two more lines are added further down when the
            // credit-fiscal legend is shown.
            var estimatedExtraLinesBefore = EstimateLinesForTextBlocks(notaLineas.Encabezado, formato) +
                                            EstimateLinesForTextBlocks(notaLineas.Cliente, formato);
            var estimatedExtraLines = estimatedExtraLinesBefore +
                                      EstimatePagosLineCount(cfg) +
                                      24;
            if (requiereIdentificacion)
                estimatedExtraLines += EstimateClienteLineCount(cfg, formato);
            if (!string.IsNullOrWhiteSpace(notaMetadata?.LeyendaPersonalizada))
                estimatedExtraLines += EstimateTextLineCount(notaMetadata.LeyendaPersonalizada, formato, EstimateCharactersPerLine(formato));

            // Letra desde tipoCbte; si no resulta, la de la metadata.
            var letra = AfipNotaHelper.ObtenerLetraDesdeCodigo((int)tipoCbte);
            if (string.IsNullOrWhiteSpace(letra) && !string.IsNullOrWhiteSpace(notaMetadata?.Letra))
                letra = notaMetadata!.Letra;
            // A note type in the metadata overrides the one AFIP returned, unless the metadata
            // says Ninguna. Only Credito and Debito count as fiscal notes for the number fallback
            // below.
            var tipoNota = afip.TipoNota;
            if (notaMetadata?.TipoNota is { } tipoMetadata && tipoMetadata != AfipNotaTipo.Ninguna)
                tipoNota = tipoMetadata;
            var esNotaFiscal = tipoNota == AfipNotaTipo.Credito || tipoNota == AfipNotaTipo.Debito;

            // Fecha de emisión efectiva: parámetro, o la autorizada, o ahora.
            var fechaEmi = fechaEmision ?? afip.FechaCbteAutorizada ?? DateTime.Now;

            // Logotipos: comercio y marca de homologación ARCA.
            var businessLogo = LoadBusinessLogoBytes();
            var arcaLogo     = LoadArcaLogoBytes();

            // Datos fiscales del EMISOR desde la venta o desde Settings.
            var razonEmisor  = PrimerValorNoVacio(cfg.EmisorRazonSocial, Settings.Default.RazonSocialEmisor);
            var domicilioEmisor = PrimerValorNoVacio(cfg.EmisorDomicilio, Settings.Default.DomicilioComercial);
            var condicionEmisor = PrimerValorNoVacio(cfg.EmisorCondicionIva, IvaHelper.NormalizarCondicionIvaEmisor(Settings.Default.CondicionIvaEmisor));
            // Numeric settings are only turned into text when positive. A zero becomes an empty
            // string, so the matching A4 line is left out.
            var ingresosBrutosEmisor = PrimerValorNoVacio(
                cfg.EmisorIngresosBrutos,
                Settings.Default.IngresosBrutos > 0 ? Settings.Default.IngresosBrutos.ToString() : string.Empty);
            var provinciaEmisor = PrimerValorNoVacio(cfg.EmisorProvincia, Settings.Default.ProvinciaFacturacion);
            var cuitEmisor = PrimerValorNoVacio(
                cfg.EmisorCuit,
                Settings.Default.CuitEmisor > 0 ? Settings.Default.CuitEmisor.ToString() : string.Empty);
            DateTime? inicioActEmisor = cfg.EmisorFechaInicioActividades
                ?? (Settings.Default.FechaInicioActividades > DateTime.MinValue
                    ? Settings.Default.FechaInicioActividades
                    : (DateTime?)null);

            // A positive point of sale in the sale data wins over the configured one.
            var puntoVentaConfigurado = cfg.PuntoVentaAfip > 0
                ? cfg.PuntoVentaAfip
                : Settings.Default.PuntoVentaAfip;

            var comprobantePrincipal = notaMetadata?.ObtenerComprobantePrincipal();

            var puntoVentaFactura = cfg.PuntoVentaAfip > 0
                ? cfg.PuntoVentaAfip
                : puntoVentaConfigurado;

            string? numeroComprobanteLabel = null;
            string? numeroComprobanteValor = null;

            var numeroFiscal = afip.NumeroCbteGenerado;

            // The number AFIP assigned takes priority. The modulo keeps the last eight digits and
            // D8 pads them with zeros, for example 123456789 becomes 23456789 and 42 becomes
            // 00000042.
            if (numeroFiscal > 0)
            {
                var numeroComprobante8 = numeroFiscal % 100_000_000L;

                numeroComprobanteLabel = "N° Fiscal";
                numeroComprobanteValor = numeroComprobante8.ToString("D8", CultureInfo.InvariantCulture);
            }
            else if (esNotaFiscal &&
                     comprobantePrincipal != null &&
                     comprobantePrincipal.Numero > 0)
            {
                // For a credit or debit note without its own number, the associated principal
                // voucher supplies both the point of sale and the number. That point of sale then
                // also goes into the QR data.
                puntoVentaFactura = comprobantePrincipal.PuntoVenta;

                var numeroComprobante8 = comprobantePrincipal.Numero % 100_000_000L;

                numeroComprobanteLabel = "N° Fiscal";
                numeroComprobanteValor = numeroComprobante8.ToString("D8", CultureInfo.InvariantCulture);
            }

            var subtotal   = itemsParaMostrar.Sum(it => it.Total);
            // An explicit global discount wins, rounded to cents away from zero. Otherwise
            // discount lines are each rounded and summed, and the absolute value is taken, so
            // negative line totals become a positive discount.
            var descuentosRaw = descuentoGlobal > 0m
                ? decimal.Round(descuentoGlobal, 2, MidpointRounding.AwayFromZero)
                : Math.Abs(itemsList.Where(EsItemDescuento).Sum(it => decimal.Round(it.Total, 2, MidpointRounding.AwayFromZero)));
            // Same rule for surcharges. Each surcharge line is floored at zero, so a negative
            // surcharge line adds nothing.
            var recargoGlobalRaw = recargoGlobal > 0m
                ? decimal.Round(recargoGlobal, 2, MidpointRounding.AwayFromZero)
                : itemsList.Where(EsItemRecargo)
                    .Sum(it => Math.Max(0m, decimal.Round(it.Total, 2, MidpointRounding.AwayFromZero)));
            // This first total is replaced a few lines below by the VAT calculation's own rounded
            // total.
            var totalSintaseRaw = Math.Max(0m, subtotal - descuentosRaw + recargoGlobalRaw);
            // Recomputes the sale from quantity, unit price and VAT rate of each displayed line,
            // with the discount and surcharge applied. Its gross discount, gross surcharge and
            // total then replace the figures above, so the rest of the method follows its
            // rounding.
            var conversionIvaRaw = IvaCalculationHelper.Calcular(
                itemsParaMostrar.Select(it => new IvaCalculationHelper.LineaInput(it.Cantidad, it.PrecioVenta, it.AlicuotaIva)),
                descuentosRaw,
                recargoGlobalRaw);

            descuentosRaw = decimal.Round(conversionIvaRaw.DescuentoBruto, 2, MidpointRounding.AwayFromZero);
            recargoGlobalRaw = decimal.Round(conversionIvaRaw.RecargoBruto, 2, MidpointRounding.AwayFromZero);
            totalSintaseRaw = decimal.Round(conversionIvaRaw.TotalConIva, 2, MidpointRounding.AwayFromZero);

            // Rebuilds the pre-adjustment amount from the recomputed figures. If it is within two
            // cents of the summed line totals, it replaces the subtotal. Example: line totals
            // 100.01, total 90.00, discount 10.00, surcharge 0 give 100.00, a difference of 0.01,
            // so the subtotal becomes 100.00.
            var totalEsperadoRaw = Math.Max(0m, totalSintaseRaw + descuentosRaw - recargoGlobalRaw);
            if (Math.Abs(totalEsperadoRaw - subtotal) <= 0.02m)
                subtotal = totalEsperadoRaw;

            // Repeats the calculation in the target currency. itemsEnMonedaDestino tells the
            // helper whether the prices are already expressed in that currency.
            var conversionIvaLocal = SaleAmountsHelper.CalculateInCurrency(
                itemsParaMostrar.Select(it => new IvaCalculationHelper.LineaInput(it.Cantidad, it.PrecioVenta, it.AlicuotaIva)),
                descuentosRaw,
                recargoGlobalRaw,
                moneda,
                tasa,
                itemsEnMonedaDestino);

            // Indexes the converted per-rate totals by rate. ToDictionary throws if the same rate
            // appears twice, so the helper's result must hold one entry per rate.
            var conversionPorAlicuota = conversionIvaLocal.TotalesPorAlicuota.ToDictionary(
                t => t.Alicuota,
                t => (Base: t.BaseNeta, Iva: t.Iva, Total: t.TotalConIva));
            // These are the VAT lines that get printed. For each positive rate in the unconverted
            // calculation, the converted base and VAT are used when that rate exists in the
            // converted result. Otherwise the unconverted figures for that rate are kept.
            var ivasConvertidos = conversionIvaRaw.TotalesPorAlicuota
                .Where(t => t.Alicuota > 0m)
                .Select(t => conversionPorAlicuota.TryGetValue(t.Alicuota, out var conv)
                    ? new IvaHelper.IvaBreakdown(t.Alicuota, conv.Base, conv.Iva)
                    : new IvaHelper.IvaBreakdown(t.Alicuota, t.BaseNeta, t.Iva))
                .ToList();
            var ivaConv = ivasConvertidos.Sum(x => x.Importe);

            var resumenAlicuotas = conversionIvaRaw.TotalesPorAlicuota.OrderBy(t => t.Alicuota).ToList();

            var netosGravadosConvertidos = resumenAlicuotas
                .Where(t => t.Alicuota > 0m)
                .Sum(t => t.BaseNeta);

            var ivaTotalConvertido = conversionPorAlicuota
                .Where(kvp => kvp.Key > 0m)
                .Sum(kvp => kvp.Value.Iva);

            var totalConIvaConvertido = conversionPorAlicuota.Sum(kvp => kvp.Value.Total);

            var importeNetoGravadoConvertido = conversionPorAlicuota
                .Where(kvp => kvp.Key > 0m)
                .Sum(kvp => kvp.Value.Base);

            // Each displayed line is rounded to cents on its own and passed to the converter as
            // part of a list, together with the discount and surcharge lists built next.
            var subtotalItemsOriginales = itemsParaMostrar
                .Select(it => decimal.Round(it.Total, 2, MidpointRounding.AwayFromZero))
                .ToList();

            var descuentosOriginales = itemsList
                .Where(EsItemDescuento)
                .Select(it => Math.Abs(decimal.Round(it.Total, 2, MidpointRounding.AwayFromZero)))
                .ToList();

            // When the discount came only from the global parameter, there are no discount lines,
            // so the total is added as one entry. Otherwise the converted discount would be zero.
            if (!descuentosOriginales.Any() && descuentosRaw > 0m)
                descuentosOriginales.Add(decimal.Round(descuentosRaw, 2, MidpointRounding.AwayFromZero));

            var recargosOriginales = itemsList
                .Where(EsItemRecargo)
                .Select(it => Math.Max(0m, decimal.Round(it.Total, 2, MidpointRounding.AwayFromZero)))
                .ToList();

            // Same fallback for a surcharge that came only from the global parameter.
            if (!recargosOriginales.Any() && recargoGlobalRaw > 0m)
                recargosOriginales.Add(decimal.Round(recargoGlobalRaw, 2, MidpointRounding.AwayFromZero));

            var subtotalConv = CurrencyHelper.SumConvertedAmounts(subtotalItemsOriginales, moneda, tasa, decimals: 2, itemsEnMonedaDestino: itemsEnMonedaDestino);
            var descuentosConv = CurrencyHelper.SumConvertedAmounts(descuentosOriginales, moneda, tasa, decimals: 2, itemsEnMonedaDestino: itemsEnMonedaDestino);
            var recargoConv = CurrencyHelper.SumConvertedAmounts(recargosOriginales, moneda, tasa, decimals: 2, itemsEnMonedaDestino: itemsEnMonedaDestino);
            // The total AFIP authorized is printed as is when present. Otherwise the converted
            // parts are combined, floored at zero and rounded, for example 1000.00 - 100.00 +
            // 50.00 = 950.00.
            var totalConv = afip.ImporteTotalAutorizado
                        ?? Math.Round(Math.Max(0m, subtotalConv - descuentosConv + recargoConv), 2, MidpointRounding.AwayFromZero);

            var esFacturaA = string.Equals(letra, "A", StringComparison.OrdinalIgnoreCase);
            // The per-rate VAT breakdown appears for letter A, or when IvaHelper decides the
            // emitter and receiver conditions require it. In both cases at least one positive rate
            // must exist.
            var mostrarIvaEscalonado = (esFacturaA || IvaHelper.DebeMostrarIvaEscalonado(cfg.EmisorCondicionIva, cfg.CondIvaRecCodigo, cfg.CondicionIvaReceptorSeleccionada))
                                       && ivasConvertidos.Any();
            var mostrarLeyendaCreditoFiscal = DebeMostrarLeyendaCreditoFiscal(condicionEmisor, cfg);

            if (mostrarLeyendaCreditoFiscal)
                estimatedExtraLines += 2;

            var estimatedHeight = EstimateHeightMm(formato, itemsParaMostrar, true, estimatedExtraLines);
            // The page is never shorter than the format's base height and never taller than
            // TicketMaxHeightMm. Between those limits it follows the estimate plus a safety
            // margin, so a long estimate is cut to the maximum.
            var pageHeightMm = Math.Min(TicketMaxHeightMm, Math.Max(spec.HeightMm, estimatedHeight + TicketHeightSafetyMarginMm));

            var doc = Document.Create(c =>
            {
                c.Page(p =>
                {
                    p.Size(spec.WidthMm, pageHeightMm, Unit.Millimetre);
                    // Non-A4 formats get a continuous page whose height grows with the content at
                    // a fixed width. A4 keeps the fixed size.
                    if (formato != TicketFormato.A4)
                    {
                        p.ContinuousSize(spec.WidthMm, Unit.Millimetre);
                    }
                    p.Margin(spec.Margin);
                    p.DefaultTextStyle(t => t.FontSize(spec.FontPt).SemiBold());
                    // The A4 margins are set after spec.Margin, so the 15 mm values replace it on
                    // every side.
                    if (formato == PdfHelper.TicketFormato.A4)
                    {
                        p.MarginLeft(15, Unit.Millimetre);
                        p.MarginRight(15, Unit.Millimetre);
                        p.MarginTop(15, Unit.Millimetre);
                        p.MarginBottom(15, Unit.Millimetre);
                    }

                    p.Content().Column(col =>
                    {
                        // Texto personalizado arriba
                        foreach (var parrafo in notaLineas.Encabezado.Where(linea => !string.IsNullOrWhiteSpace(linea)))
                            col.Item().AlignCenter().Text(parrafo);

                        // One-point black rule that separates the note header text from the body.
                        col.Item()
                            .ExtendHorizontal()
                            .Height(1)
                            .Background(Colors.Black);

                        col.Item().Height(8);

                        // ─── Encabezado A4 con datos del EMISOR + RECEPTOR ───
                        if (formato == PdfHelper.TicketFormato.A4)
                        {
                            // The bordered emitter and receiver boxes exist only on A4. Tickets go
                            // straight from the rule to the item list.
                            col.Item()
                               .Border(1)
                               .Padding(10)
                               .Row(row =>
                               {
                                   // Columna izquierda: datos del EMISOR
                                   row.RelativeItem().Column(left =>
                                   {
                                       // The logo appears only when its bytes were loaded, scaled
                                       // to a 60-point height.
                                       if (businessLogo != null)
                                       {
                                           left.Item()
                                               .Height(60)
                                               .AlignLeft()
                                               .Image(businessLogo)
                                               .FitHeight();
                                       }

                                       // The business name is always printed, with a dash as
                                       // fallback.
                                       left.Item()
                                           .Text(razonEmisor ?? "—")
                                           .Bold()
                                           .FontSize(14);

                                       if (!string.IsNullOrWhiteSpace(domicilioEmisor))
                                           left.Item().Text(domicilioEmisor);

                                       if (!string.IsNullOrWhiteSpace(condicionEmisor))
                                           left.Item().Text("Condición frente al IVA: " + condicionEmisor);

                                       if (!string.IsNullOrWhiteSpace(ingresosBrutosEmisor))
                                           left.Item().Text("Ingresos Brutos: " + ingresosBrutosEmisor);

                                       if (!string.IsNullOrWhiteSpace(provinciaEmisor))
                                           left.Item().Text("Provincia: " + provinciaEmisor);

                                       if (!string.IsNullOrWhiteSpace(cuitEmisor))
                                           left.Item().Text("CUIT: " + cuitEmisor);
                                   });

                                   // Columna derecha: tipo de comprobante
                                   row.RelativeItem().Column(right =>
                                   {
                                       // Caja con letra de comprobante y código (formato AFIP típico)
                                       const float boxHeight = 90f;

                                       // Fixed 80 by 90 point box holding the voucher letter and
                                       // its numeric type code.
                                       right.Item()
                                            .Width(80)
                                            .Height(boxHeight)
                                            .Border(1)
                                            .AlignCenter()
                                            .AlignMiddle()
                                            .Column(letraCol =>
                                            {
                                                letraCol.Item().Height(10);

                                                letraCol.Item()
                                                        .AlignCenter()
                                                        .Text(letra)
                                                        .FontSize(28);

                                                letraCol.Item()
                                                        .AlignCenter()
                                                        .Text($"COD. {(int)tipoCbte}")
                                                        .FontSize(9);

                                                letraCol.Item().Height(10);
                                            });

                                       right.Item().Text("")
                                            .FontSize(10)
                                            .SemiBold();

                                       if (!string.IsNullOrWhiteSpace(domicilioEmisor))
                                           right.Item().Text(domicilioEmisor);
                                   });
                               });

                            col.Item().Height(10);

                            // ─── RECEPTOR (cliente) ───
                            col.Item()
                               .Border(1)
                               .Padding(10)
                               .Column(rcol =>
                               {
                                   if (requiereIdentificacion)
                                   {
                                       // The receiver name comes from the client's business name,
                                       // then the selected client name, then a dash.
                                       var razon = !string.IsNullOrWhiteSpace(cfg.ClienteRazonSocial)   ? cfg.ClienteRazonSocial   :
                                                   !string.IsNullOrWhiteSpace(cfg.SelectedClienteNombre) ? cfg.SelectedClienteNombre :
                                                   "-";

                                       rcol.Item().Text("Receptor: " + razon).Bold();
                                       if (!string.IsNullOrWhiteSpace(cfg.ClienteDomicilioFiscal))
                                           rcol.Item().Text("Domicilio: " + cfg.ClienteDomicilioFiscal);

                                       if (!string.IsNullOrWhiteSpace(cfg.ClienteCondicionIva))
                                           rcol.Item().Text("Condición frente al IVA: " + cfg.ClienteCondicionIva);

                                       // The document number prefers the AFIP receiver number,
                                       // then the client's CUIT, trimmed. If both are blank it
                                       // stays null and no document line is printed.
                                       var docNro = !string.IsNullOrWhiteSpace(cfg.ReceptorDocNroAfip) ? cfg.ReceptorDocNroAfip.Trim() :
                                                    (!string.IsNullOrWhiteSpace(cfg.ClienteCuit) ? cfg.ClienteCuit.Trim() : null);

                                       // A positive AFIP document code is used as is. Otherwise
                                       // the type is guessed from the length after removing
                                       // hyphens: eleven characters means CUIT and anything else
                                       // means DNI. For example, 20-12345678-3 becomes
                                       // 20123456789, which is eleven long, so CUIT.
                                       int? tipoDocReceptor = cfg.TipoDocReceptorAfipCodigo > 0 ? cfg.TipoDocReceptorAfipCodigo : null;
                                       if (!tipoDocReceptor.HasValue && !string.IsNullOrWhiteSpace(docNro))
                                       {
                                           var docLimpio = docNro.Replace("-", "");
                                           tipoDocReceptor = docLimpio.Length == 11 ? AfipTipoDocumentoReceptor.Cuit : AfipTipoDocumentoReceptor.Dni;
                                       }

                                       if (!string.IsNullOrWhiteSpace(docNro) && tipoDocReceptor.HasValue)
                                       {
                                           var etiqueta = AfipTipoDocumentoReceptor.Snapshot.ObtenerNombre(tipoDocReceptor);
                                           rcol.Item().Text(etiqueta + " " + docNro);
                                       }
                                   }

                                   // Associated-voucher lines from the note metadata are printed
                                   // inside the receiver box, even when the receiver needs no
                                   // identification.
                                   if (notaLineas.Cliente.Any())
                                   {
                                       rcol.Item().Height(6);
                                       foreach (var linea in notaLineas.Cliente)
                                           rcol.Item().Text(linea);
                                   }

                                   // Línea y fecha al pie del cuadro de receptor
                                   rcol.Item().Height(6);
                                   rcol.Item()
                                       .ExtendHorizontal()
                                       .Height(1)
                                       .Background(Colors.Black);
                                   rcol.Item().Height(4);
                                   // The A4 date shows only the day, while the ticket footer adds
                                   // hours and minutes.
                                   rcol.Item().Text("Fecha: " + fechaEmi.ToString("dd/MM/yyyy"));
                               });

                            col.Item().Height(4);
                        }



                        col.Item().Height(4);
                        // Column header laid out with tabs in a monospaced font so it lines up
                        // with the padded item rows.
                        col.Item().Text("CANT.\t  PRODUCTO\t\t\t\t\t\t  TOTAL")
                           .FontFamily("Lucida Console"); // monoespaciada

                        foreach (var it in itemsParaMostrar)
                        {
                            // Whole quantities print without decimals and fractional ones with
                            // two, for example 3 prints as 3 and 1.5 as 1.50.
                            var qty = it.Cantidad == Math.Truncate(it.Cantidad)
                                      ? it.Cantidad.ToString("0")        // sin decimales
                                      : it.Cantidad.ToString("0.00");    // con 2 decimales
                            
                            // Each item prints the quantity right-aligned in 6 characters, the
                            // description padded to 70, the line total right-aligned in 14, and
                            // then the unit price on a second line. Both amounts are formatted
                            // with moneda.
                            col.Item().Text($"{qty,6}   {it.Descripcion,-70} {CurrencyFormatter.Format(it.Total, moneda),14}\n {CurrencyFormatter.Format(it.PrecioVenta, moneda),14}")
                               .FontFamily("Lucida Console"); // monoespaciada
                        }

                        col.Item()
                           .ExtendHorizontal()
                           .Height(1)
                           .Background(Colors.Black);

                        // The discount line appears only when the converted discount rounds to
                        // more than zero. The surcharge line below follows the same rule.
                        if (decimal.Round(descuentosConv, 2, MidpointRounding.AwayFromZero) > 0m)
                        {
                            col.Item().Text($"{"Import. Bonif/Desc:",-23} {CurrencyFormatter.Format(descuentosConv, moneda),16}")
                               .FontFamily("Lucida Console")
                               .FontSize(spec.FontPt + 1);
                        }

                        if (decimal.Round(recargoConv, 2, MidpointRounding.AwayFromZero) > 0m)
                        {
                            col.Item().Text($"{"Import. Recargo:",-23} {CurrencyFormatter.Format(recargoConv, moneda),16}")
                               .FontFamily("Lucida Console")
                               .FontSize(spec.FontPt + 1);
                        }

                        // Net base and VAT of each rate above zero, one pair of lines per rate.
                        if (mostrarIvaEscalonado)
                        {
                            foreach (var iva in ivasConvertidos)
                            {
                                // Labels are padded to 23 characters so the amounts line up with
                                // the discount and surcharge lines.
                                col.Item().Text($"{"Neto gravado " + FormatearAlicuota(iva.Alicuota) + ":",-23} {CurrencyFormatter.Format(iva.BaseImponible, moneda),16}")
                                   .FontFamily("Lucida Console")
                                   .FontSize(spec.FontPt + 1);
                                col.Item().Text($"{"IVA " + FormatearAlicuota(iva.Alicuota) + ":",-23} {CurrencyFormatter.Format(iva.Importe, moneda),16}")
                                   .FontFamily("Lucida Console")
                                   .FontSize(spec.FontPt + 1);
                            }
                        }

                        // Si hay conversión de moneda, mostramos el total en la moneda seleccionada
                        if (esMonedaExtranjera)
                        {
                            // A foreign currency total gets its symbol from SymbolMonedaPdfFonts.
                            // A local total prints as a bare number. Both use two decimals in the
                            // current culture.
                            col.Item().Text($"{"TOTAL:",-20} {SymbolMonedaPdfFonts.agregarSymbol(moneda)}{totalConv,16:0.00}")
                               .FontFamily("Lucida Console")
                               .FontSize(spec.FontPt + 3)
                               .Bold();
                        }
                        else
                        {
                            col.Item().Text($"{"TOTAL:",-20} {totalConv,16:0.00}")
                               .FontFamily("Lucida Console")
                               .FontSize(spec.FontPt + 3)
                               .Bold();
                        }

                        // Si es USD, mostramos RATE y Total en Pesos
                        if (esUsd == true && tasa > 0)
                        {
                            // For USD with a positive rate, the total is converted back to local
                            // currency and printed under the rate used.
                            var subtotalPesos = CurrencyHelper.ConvertAmount(totalConv, moneda, tasa, 2, toLocalCurrency: true);

                            col.Item().Text($"{"RATE:",-20} ${tasa,16:0.00}")
                               .FontFamily("Lucida Console")
                               .FontSize(spec.FontPt + 2);
                            col.Item().Text($"{"Total $:",-20} ${subtotalPesos,16:0.00}")
                               .FontFamily("Lucida Console")
                               .FontSize(spec.FontPt + 2);
                        }

                        // Notice for a Monotributo receiver of a Responsable Inscripto issuer.
                        if (mostrarLeyendaCreditoFiscal)
                        {
                            // Printed one point smaller and in italics. Its two lines were already
                            // counted in the height estimate.
                            col.Item().PaddingTop(4).AlignCenter().Text(LeyendaCreditoFiscalMonotributo).FontSize(spec.FontPt - 1).Italic();
                        }

                        col.Item().Height(8);

                        // ─── PIE CON QR FISCAL ───
                        var qrPath = QrHelper.GenerarPngMetodo3303(
                            CuitEmisorFiscal: string.IsNullOrWhiteSpace(cuitEmisor) ? null : cuitEmisor,
                            PuntoVenta: puntoVentaFactura > 0 ? puntoVentaFactura : null,
                            TipoComprobante: (int)tipoCbte,
                            NumeroComprobante: afip.NumeroCbteGenerado > 0 ? afip.NumeroCbteGenerado : null,
                            Fecha: fechaEmi,
                            ImporteTotal: totalConv,
                            cotizacion: tasa,
                            TipoDocReceptor: cfg.TipoDocReceptorAfipCodigo,
                            NroDocReceptor: ObtenerNroDocReceptor(cfg),
                            codigoAutorizacion: afip.Cae?.ToString(),
                            moneda: moneda,
                            tipoCodigoAutorizacion: afip.Cae is > 0 ? "E" : null);
                    

                        col.Item().Row(row =>
                        {
                            if (formato == PdfHelper.TicketFormato.A4 && qrPath != null)
                            {
                                row.ConstantItem(90).Image(qrPath);
                            }

                            col.Item().Height(6);

                            col.Item().Row(row =>
                            {
                                row.RelativeItem().Column(textcol =>
                                {
                                    // Tickets show date, time and fiscal number, the number only
                                    // when AFIP assigned one. A4 shows the authorization text, the
                                    // CAE with a dash when missing, and the CAE expiry when
                                    // present.
                                    if (formato != TicketFormato.A4)
                                    {
                                        // Ticket: solo fecha y número
                                        textcol.Item().Text("FECHA: " + fechaEmi.ToString("dd/MM/yyyy HH:mm"));
                                        if (afip.NumeroCbteGenerado > 0)
                                            textcol.Item().Text("NRO: " + afip.NumeroCbteGenerado);
                                    }
                                    else
                                    {
                                        // A4: autorizado an AFIP + CAE
                                        textcol.Item().Text("Comprobante autorizado");
                                        textcol.Item().Text("Esta Administración Federal no se responsabiliza por los datos ingresados en el detalle de la operación").FontSize(8);
                                        textcol.Item().Text("CAE: " + (afip.Cae?.ToString() ?? "-"));
                                        if (afip.VtoCae.HasValue)
                                            textcol.Item().Text("Vto. CAE: " + afip.VtoCae.Value.ToString("dd/MM/yyyy"));
                                    }
                                });

                                if (arcaLogo != null)
                                {
                                    // The AFIP logo is scaled to 70 points wide on A4 and 55 on
                                    // tickets, and is shown only when its bytes were loaded.
                                    var logoSize = formato == PdfHelper.TicketFormato.A4 ? 70f : 55f;
                                    row.ConstantItem(logoSize)
                                       .AlignRight()
                                       .AlignMiddle()
                                       .Image(arcaLogo)
                                       .FitWidth();
                                }
                            });
                        });
                    });
                });
            });
            // The whole document is rendered to bytes in memory before SavePdfAtomic writes it to
            // path.
            SavePdfAtomic(doc.GeneratePdf(), path);
        }

        /// <summary>
        /// Turns note metadata into two line lists. The client list gets, for each associated
        /// voucher, its type and number, its date when known and its amount when one matches. The
        /// header list gets the reason. Null metadata returns NotaFiscalLineas.Empty.
        /// </summary>
        private static NotaFiscalLineas ConstruirLineasNotaFiscal(NotaPdfMetadata? metadata)
        {
            if (metadata == null)
                return NotaFiscalLineas.Empty;

            var encabezado = new List<string>();
            var cliente = new List<string>();

            // Diccionario para búsqueda rápida O(1) de los importes asociados usando una tupla como clave
            var montosAsociadosDict = metadata.ComprobantesAsociadosMontosLista
                .GroupBy(m => (m.Tipo, m.PuntoVenta, m.Numero))
                .ToDictionary(g => g.Key, g => g.First());

            // Amounts are formatted with the display code of the note's effective currency.
            string monedaDisplay = CurrencyFormatter.GetDisplayCode(metadata.MonedaIdEfectiva);

            // Recorremos la lista real de comprobantes asociados de la nota de crédito/débito
            foreach (var comp in metadata.ComprobantesAsociadosLista)
            {
                // An empty description falls back to the one AfipNotaHelper derives from the
                // voucher type code.
                var tipoDesc = string.IsNullOrWhiteSpace(comp.TipoDescripcion)
                               ? AfipNotaHelper.ObtenerDescripcionComprobante(comp.TipoCbte)
                               : comp.TipoDescripcion;
                // The point of sale is padded to four digits and the number to eight, for example
                // 3 and 1234 give 0003-00001234.
                var nroAsoc = $"{comp.PuntoVenta:D4}-{comp.Numero:D8}";

                cliente.Add($"Comprobante asociado: {tipoDesc} {nroAsoc}");

                if (comp.Fecha.HasValue)
                    cliente.Add($"Fecha del comprobante asociado: {comp.Fecha.Value:dd/MM/yyyy}");

                // The amount line is added only when an amount entry has the same type, point of
                // sale and number as the voucher.
                if (montosAsociadosDict.TryGetValue((comp.TipoCbte, comp.PuntoVenta, comp.Numero), out var montoAsoc))
                    cliente.Add($"Monto de comprobante asociado: {CurrencyFormatter.Format(montoAsoc.Importe, monedaDisplay)}");
            }

            // The reason goes into the header list, which GenerarFiscal prints centred above the
            // first rule.
            if (!string.IsNullOrWhiteSpace(metadata.Motivo))
                encabezado.Add($"Motivo: {metadata.Motivo}");

            return new NotaFiscalLineas(encabezado, cliente);
        }
    }
}
