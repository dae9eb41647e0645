/*
 * Builds printable HTML for an A4 fiscal invoice, credit note or debit note from the sale lines,
 * the authorization response and the confirmed sale data. It resolves the letter and document
 * type, the issuer data (sale data first, application settings as fallback), the QR code, logos
 * and the numbers to print. Lines matched by the discount, surcharge and IsItemSeguroCaucion
 * checks are set apart from ordinary items. IVA is computed once in base amounts and once in the
 * document currency, and subtotal, adjustments, total and any applied balance are derived from it.
 * These shared values feed either a model rendered by ComprobanteA4Moderno.Html or placeholder
 * replacement on Templates/FacturaA4Template.html.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public static partial class HtmlInvoiceHelper
    {
        /// <summary>
        /// Genera el HTML de una factura fiscal A4 (vista previa / preview PDF).
        /// </summary>
        public static string GenerarFiscalA4Html(
            System.Collections.Generic.IEnumerable<VentaItem> items,
            AfipFacturaResponse afip,
            IConfirmarVentaData datos,
            decimal total,
            decimal descuentoGlobal,
            decimal recargoGlobal,
            string copia,
            string moneda,
            decimal tasa,
            DateTime fechaEmision,
            PdfHelper.TipoCbte tipoCbte,
            NotaPdfMetadata notaMetadata = null,
            bool itemsEnMonedaDestino = false,
            DisenoComprobanteA4? diseno = null)
        {
            // Both arguments are read without further checks below (afip.TipoNota,
            // afip.NumeroCbteGenerado and many dataLocal properties), so they are rejected up
            // front. Items, notaMetadata and diseno may be null.
            if (afip == null) throw new ArgumentNullException(nameof(afip));
            if (datos == null) throw new ArgumentNullException(nameof(datos));

            // This legend text is shared by both layouts and appears only when
            // PdfHelper.DebeMostrarLeyendaCreditoFiscal returns true. The legacy path HTML-encodes
            // it, while the modern path passes it as plain text in its legends list.
            const string textoLeyendaCreditoFiscal = "El crédito fiscal discriminado en el presente comprobante, sólo podrá ser computado a efectos del Régimen de Sostenimiento e Inclusión Fiscal para Pequeños Contribuyentes de la Ley Nº 27.618";

            var dataLocal = datos;
            // This is the display code of the document currency. The "USD" checks and every amount
            // suffix use this code, not the raw moneda argument.
            var monedaCodigo = CurrencyFormatter.GetDisplayCode(moneda);
            // The rate is replaced by SaleAmountsHelper.HistoricalRate before any use. The QR,
            // every currency conversion and the exchange-rate legend therefore use the adjusted
            // value rather than the one passed in.
            tasa = SaleAmountsHelper.HistoricalRate(moneda, tasa);

            // Template
            var htmlTemplatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "FacturaA4Template.html");
            // The template is read from the application base directory on every call, and a
            // missing file makes ReadAllText throw. It is loaded before the design is chosen, so
            // the file must exist whichever layout is used.
            var html = File.ReadAllText(htmlTemplatePath, System.Text.Encoding.UTF8);
            html = html.Replace("{PRIRATO_BRANDING}", PrintBranding.HtmlFooter("bill-generated"));

            // The numeric value of the enum drives the letter lookup and is also printed as the
            // code box. For example, code 6 prints as "COD. 006" in the modern layout.
            int cbteCode = (int)tipoCbte;
            string letra = AfipNotaHelper.ObtenerLetraDesdeCodigo(cbteCode);
            // When the code maps to no letter, three fallbacks are tried in order: the note
            // metadata's letter, then the sale data's TipoCbte text, then the enum member name in
            // upper case. A blank candidate is skipped and the chosen one is trimmed.
            if (string.IsNullOrWhiteSpace(letra))
            {
                letra = !string.IsNullOrWhiteSpace(notaMetadata?.Letra)
                    ? notaMetadata.Letra.Trim()
                    : (!string.IsNullOrWhiteSpace(dataLocal.TipoCbte)
                        ? dataLocal.TipoCbte.Trim()
                        : tipoCbte.ToString().ToUpperInvariant());
            }
            var tipoNotaMetadata = notaMetadata?.TipoNota;
            // A note type in the metadata wins only when it is set and differs from the enum
            // default; otherwise the type reported in the authorization response is used. For
            // example, metadata whose TipoNota is left at the default, with afip.TipoNota =
            // Credito, gives a credit note.
            var tipoNotaDocumento = tipoNotaMetadata.HasValue && tipoNotaMetadata.Value != default(AfipNotaTipo)
                ? tipoNotaMetadata.Value
                : afip.TipoNota;
            // Credit and debit notes count as adjustment documents. This switches the seller label
            // to "Hecha por" and makes the point of sale come from the sale data instead of the
            // associated voucher.
            var esDocumentoAjuste = tipoNotaDocumento == AfipNotaTipo.Credito ||
                                    tipoNotaDocumento == AfipNotaTipo.Debito;
            // Only notes append the letter to the heading; any other type yields plain "FACTURA".
            // Trim drops the trailing space when the letter is empty, and the upper-cased text
            // serves as both page title and heading.
            var encabezadoTexto = tipoNotaDocumento switch
            {
                AfipNotaTipo.Credito => $"NOTA DE CRÉDITO {letra}".Trim(),
                AfipNotaTipo.Debito => $"NOTA DE DÉBITO {letra}".Trim(),
                _ => "FACTURA"
            };
            encabezadoTexto = encabezadoTexto.ToUpperInvariant();
            var documentTitle = encabezadoTexto;

            // ConstruirNotaMeta receives whether the associated-note block came out empty, so it
            // must run after ConstruirNotaAsociadaHtml.
            var notaAsociadaHtml = ConstruirNotaAsociadaHtml(notaMetadata);
            var notaMeta = ConstruirNotaMeta(notaMetadata, string.IsNullOrEmpty(notaAsociadaHtml), true);

            var tipoDocCliente = MapearEtiquetaDocumento(dataLocal.TipoDocReceptorSeleccionado);
            // The label and the normalized value both derive from the receptor's selected document
            // type, which keeps them consistent with each other.
            var nroDocCliente = NormalizarDocumentoValor(dataLocal.NroDocReceptor, dataLocal.TipoDocReceptorSeleccionado);

            // The sequence is materialized once, and a null items argument becomes an empty list.
            // This list still contains the discount, surcharge and surety lines.
            var itemsList = items?.ToList() ?? new List<VentaItem>();

            // The caller's total, unconverted and unadjusted, is used only for the QR payload.
            // Every printed total comes from the recomputed and converted amounts below.
            var totalFinal = total;

            // Emisor
            var emisorRazon = FirstNonEmpty(dataLocal.EmisorRazonSocial, Properties.Settings.Default.RazonSocialEmisor);
            // Each issuer field prefers the value carried by the sale data and falls back to the
            // application settings. FirstNonEmpty picks the first value that is not blank.
            var emisorDomicilio = FirstNonEmpty(dataLocal.EmisorDomicilio, Properties.Settings.Default.DomicilioComercial);
            var emisorCondIva = FirstNonEmpty(dataLocal.EmisorCondicionIva, IvaHelper.NormalizarCondicionIvaEmisor(Properties.Settings.Default.CondicionIvaEmisor));
            // Numeric settings of zero or less become empty strings, so an unset gross income
            // number or CUIT prints blank rather than "0".
            var emisorIIBB = FirstNonEmpty(dataLocal.EmisorIngresosBrutos, Properties.Settings.Default.IngresosBrutos > 0 ? Properties.Settings.Default.IngresosBrutos.ToString() : string.Empty);
            var emisorCuit = FirstNonEmpty(dataLocal.EmisorCuit, Properties.Settings.Default.CuitEmisor > 0 ? Properties.Settings.Default.CuitEmisor.ToString() : string.Empty);
            // A start date equal to DateTime.MinValue in the settings is treated as unset. It
            // becomes null and later prints as an empty field.
            var emisorFechaInicioActividades = dataLocal.EmisorFechaInicioActividades
                                                ?? (Properties.Settings.Default.FechaInicioActividades > DateTime.MinValue
                                                    ? Properties.Settings.Default.FechaInicioActividades
                                                    : (DateTime?)null);
            // A point of sale of zero or less in the sale data falls back to the configured one.
            var puntoVentaComprobante = dataLocal.PuntoVentaAfip > 0
                ? dataLocal.PuntoVentaAfip
                : Properties.Settings.Default.PuntoVentaAfip;
            var emisorProvincia = FirstNonEmpty(dataLocal.EmisorProvincia, Properties.Settings.Default.ProvinciaFacturacion);

            // Leyenda Provincia Exenta (RG 5616)
            string leyendaProvincia = string.Empty;
            // The provincial legend is added only for receptor condition code 5, and only when
            // PdfHelper finds a legend for the issuer's province. The text is HTML-encoded before
            // it goes into the legacy table row, and the modern path repeats the same lookup for
            // its own legends list.
            if (dataLocal.CondIvaRecCodigo == 5 && PdfHelper.TryObtenerLeyendaProvincia(emisorProvincia, out var ley))
            {
                var safeLeyenda = HttpUtility.HtmlEncode(ley);
                leyendaProvincia = $@"<tr class=""bill-row""><td colspan=""2""><div class=""text-center"" style=""padding:5px 0;""><em>{safeLeyenda}</em></div></td></tr>";
            }

            // Generar QR base64
            var qrBase64 = afip?.Cae != null ? PdfHelper.GenerarQrBase64(
                afip, dataLocal, totalFinal, moneda, tasa, fechaEmision,
                tipoCbte, itemsList, itemsEnMonedaDestino) : string.Empty;

            // ARCA logo (Imagenes/arca-logo.png o .webp)
            var rutaLogoArca = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Imagenes", "arca-logo.png");
            // The ARCA logo is looked up as PNG first and as WebP second, and the MIME type in the
            // data URI follows the extension chosen. If neither file exists, the path still points
            // at the PNG and ReadAllBytes throws, so one of the two images must be present.
            if (!File.Exists(rutaLogoArca))
            {
                var webP = Path.ChangeExtension(rutaLogoArca, ".webp");
                if (File.Exists(webP)) rutaLogoArca = webP;
            }
            var arcaMime = Path.GetExtension(rutaLogoArca).Equals(".webp", StringComparison.OrdinalIgnoreCase) ? "webp" : "png";
            var arcaLogoBase64 = $"data:image/{arcaMime};base64,{Convert.ToBase64String(File.ReadAllBytes(rutaLogoArca))}";

            // Logo local (solo si está definido)
            var logoPath = Properties.Settings.Default.BusinessLogoPath;
            // The business logo is embedded only when a path is configured and the file exists.
            // Otherwise the legacy header is empty and the modern LogoDataUri is null. The data
            // URI is always declared as image/png.
            var logoBase64 = string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath)
                ? string.Empty
                : $"data:image/png;base64,{Convert.ToBase64String(File.ReadAllBytes(logoPath))}";

            // Header
            var logoHeader = string.IsNullOrEmpty(logoBase64)
                ? string.Empty
                : $"<div class='logo-header'><img src='{logoBase64}' alt='Logo'></div>";

            // Tipo de cambio (solo comprobantes en USD)
            var exchangeRateText = monedaCodigo.Equals("USD", StringComparison.OrdinalIgnoreCase) && tasa > 0
                ? $"Tipo de cambio: 1 USD = {CurrencyFormatter.FormatNumber(tasa, null)} {CurrencyFormatter.GetLocalDisplayCode()}"
                : string.Empty;
            // The rate text and column appear only when the display code is USD and the rate is
            // positive. Otherwise the legacy template still receives an empty column paragraph.
            var exchangeRateColumnHtml = monedaCodigo.Equals("USD", StringComparison.OrdinalIgnoreCase) && tasa > 0
                ? $"<p class='col-8 margin-b-0'><strong>{exchangeRateText}</strong></p>"
                : "<p class='col-8 margin-b-0'></p>";

            // Vendedor solo si se muestra en el comprobante
            string vendedorBloque;
            string vendedorTextoPdf;
            // When the flag is off, the legacy block and the plain text both stay empty and the
            // modern card skips the seller field. When it is on, a blank name prints as "Sin
            // datos".
            if (!dataLocal.MostrarVendedorEnComprobante)
            {
                vendedorTextoPdf = string.Empty;
                vendedorBloque = string.Empty;
            }
            else
            {
                var vendedorRaw = dataLocal.VendedorNombre;
                var vendedorTexto = string.IsNullOrWhiteSpace(vendedorRaw) ? "Sin datos" : vendedorRaw.Trim();
                vendedorTextoPdf = vendedorTexto;

                // Adjustment notes and quotes say "Hecha por"; all other documents say "Vendido
                // por". The modern layout repeats this rule.
                var etiquetaVendedorPdf = (esDocumentoAjuste || dataLocal.EsPresupuesto) ? "Hecha por" : "Vendido por";
                vendedorBloque = $@"<p><strong>{HttpUtility.HtmlEncode(etiquetaVendedorPdf)}:</strong> {HttpUtility.HtmlEncode(vendedorTexto)}</p>";
            }

            // The internal number prefers the note metadata over the sale data. When both are
            // blank it shows "-", which the modern card turns back into an empty field.
            var principalNumberText = FirstNonEmpty(notaMetadata?.NumeroInterno, dataLocal.NumeroInterno);
            var principalNumberLabel = "N° Interno";
            var principalNumberValue = string.IsNullOrWhiteSpace(principalNumberText) ? "-" : principalNumberText;

            var fiscalNumberLabel = "N° Fiscal";
            var comprobanteAutorizado = notaMetadata?.ObtenerComprobantePrincipal();
            // Credit and debit notes show the point of sale resolved for this sale. Other
            // documents prefer the point of sale of the principal voucher in the metadata, when
            // there is one.
            var ptoVtaMostrar = esDocumentoAjuste
                ? puntoVentaComprobante
                : comprobanteAutorizado?.PuntoVenta ?? puntoVentaComprobante;
            // The fiscal number comes from the authorization response when positive, otherwise
            // from the principal voucher in the metadata, padded to eight digits: 42 becomes
            // "00000042". With neither, "-" marks it as absent and no number row is rendered.
            var fiscalDocumentNumber = afip.NumeroCbteGenerado > 0
                ? afip.NumeroCbteGenerado.ToString("D8", CultureInfo.InvariantCulture)
                : (comprobanteAutorizado != null && comprobanteAutorizado.Numero > 0
                    ? comprobanteAutorizado.Numero.ToString("D8", CultureInfo.InvariantCulture)
                    : "-");
            var numeroCbteRow = string.Empty;
            if (!string.IsNullOrWhiteSpace(fiscalDocumentNumber) && fiscalDocumentNumber != "-")
            {
                numeroCbteRow = $@"<p class='col-6 margin-b-0'><strong>{HttpUtility.HtmlEncode(fiscalNumberLabel)}: {HttpUtility.HtmlEncode(fiscalDocumentNumber)}</strong></p>";
            }
            // The format string receives the associated voucher's date through its {0}
            // placeholder.
            var fechaRelacionadaRow = ConstruirFilaFechaComprobanteAsociado(
                notaMetadata,
                @"<p class=""customer-associated-date""><strong>Fecha del comprobante asociado: </strong>{0}</p>");

            // Ítems (omitimos líneas especiales)
            var itemsLocal = (items ?? Enumerable.Empty<VentaItem>()).Where(i => !EsItemDescuento(i) && !EsItemRecargo(i) && !IsItemSeguroCaucion(i)).ToList();
            // itemsLocal holds only ordinary lines. The sum of their totals is the pre-adjustment
            // amount later used when prorating the global discount.
            var itemsTotalAntesAjustes = itemsLocal.Sum(it => it.Total);
            // A positive global discount argument wins, rounded to cents; otherwise the discount
            // lines are summed as absolute values. Surcharges follow the same rule, using the
            // argument or the sum of surcharge lines, each clamped at zero. Both values are then
            // replaced by the figures returned from the IVA calculation.
            var descuentoGlobalFinal = descuentoGlobal > 0
                ? Math.Round(descuentoGlobal, 2, MidpointRounding.AwayFromZero)
                : items?.Where(EsItemDescuento).Sum(it => Math.Abs(Math.Round(it.Total, 2, MidpointRounding.AwayFromZero))) ?? 0m;
            var recargoGlobalFinal = recargoGlobal > 0
                ? Math.Round(recargoGlobal, 2, MidpointRounding.AwayFromZero)
                : items?.Where(EsItemRecargo).Sum(it => Math.Max(0, Math.Round(it.Total, 2, MidpointRounding.AwayFromZero))) ?? 0m;

            // IVA is computed from the quantity, unit price and rate of the ordinary lines only.
            // Discount and surcharge are passed separately as global amounts.
            var lineasIva = itemsLocal
                .Select(it => new IvaCalculationHelper.LineaInput(it.Cantidad, it.PrecioVenta, it.AlicuotaIva))
                .ToList();
            var resumenFormularioIva = IvaCalculationHelper.Calcular(
                lineasIva,
                descuentoGlobalFinal,
                recargoGlobalFinal);
            // The summary's gross discount and surcharge replace the input amounts, so the
            // displayed adjustments match the ones the IVA calculation used.
            descuentoGlobalFinal = Math.Round(resumenFormularioIva.DescuentoBruto, 2, MidpointRounding.AwayFromZero);
            recargoGlobalFinal = Math.Round(resumenFormularioIva.RecargoBruto, 2, MidpointRounding.AwayFromZero);
            var totalCalculado = Math.Round(resumenFormularioIva.TotalConIva, 2, MidpointRounding.AwayFromZero);
            // Adding the discount back and removing the surcharge gives the pre-adjustment total
            // the summary implies, floored at zero. If this is within two cents of the summed line
            // totals, it replaces that sum to absorb rounding drift. Example: lines sum to
            // 1000.01, the summary total is 900.00 and the discount is 100.00, so the expected
            // total is 1000.00. The difference is 0.01, so 1000.00 is used.
            var totalEsperadoPorResumen = Math.Max(0m, totalCalculado + descuentoGlobalFinal - recargoGlobalFinal);
            if (Math.Abs(totalEsperadoPorResumen - itemsTotalAntesAjustes) <= 0.02m)
            {
                itemsTotalAntesAjustes = totalEsperadoPorResumen;
            }
            // This is a second pass over the same lines and adjustments, in the document currency
            // at the adjusted rate. It uses the same itemsEnMonedaDestino flag as every other
            // conversion here.
            var resumenFiscal = SaleAmountsHelper.CalculateInCurrency(
                lineasIva,
                descuentoGlobalFinal,
                recargoGlobalFinal,
                moneda,
                tasa,
                itemsEnMonedaDestino);
            // The converted totals are keyed by rate. ToDictionary throws on a duplicate key, so
            // the helper must return at most one entry per rate.
            var ivaPorAlicuotaConvertido = resumenFiscal.TotalesPorAlicuota.ToDictionary(
                t => t.Alicuota,
                t => new { Base = t.BaseNeta, Iva = t.Iva, Total = t.TotalConIva });

            // IVA breakdown
            var ivaBreakdownConvertido = resumenFormularioIva.TotalesPorAlicuota
                .Where(t => t.Alicuota > 0)
                .Select(t =>
                {
                    // A rate present in the base summary but missing from the converted one
                    // contributes zero base and zero IVA instead of failing.
                    ivaPorAlicuotaConvertido.TryGetValue(t.Alicuota, out var v);
                    var baseConvertida = v?.Base ?? 0m;
                    var ivaConvertido = v?.Iva ?? 0m;
                    return new IvaHelper.IvaBreakdown(t.Alicuota, baseConvertida, ivaConvertido);
                })
                .ToList();
            // This is the sum of Importe over the positive-rate entries. It is the amount printed
            // in the consumer transparency legend and card.
            decimal totalIvaBreakdown = ivaBreakdownConvertido.Sum(x => x.Importe);

            // Unlike the breakdown above, this list keeps zero and exempt rates, sorted in
            // ascending order, for the detailed IVA tables.
            var ivaDesglosado = resumenFormularioIva.TotalesPorAlicuota.OrderBy(t => t.Alicuota).ToList();

            // The net taxed amount and total IVA shown in both tables come from the converted
            // summary and count only positive rates.
            var ivaTotalOriginal = ivaPorAlicuotaConvertido.Where(kvp => kvp.Key > 0).Sum(kvp => kvp.Value.Iva);
            var ivaNetoConvertido = ivaPorAlicuotaConvertido.Where(kvp => kvp.Key > 0).Sum(kvp => kvp.Value.Base);

            // Totales con moneda del comprobante
            var subtotal = itemsLocal.Select(it => Math.Round(it.Total, 2, MidpointRounding.AwayFromZero)).ToList();
            // Discount lines are read from the full list, and the global discount becomes a single
            // entry only when there are none. Surcharges follow the same rule, with each line
            // clamped at zero.
            var descuentos = itemsList.Where(EsItemDescuento).Select(it => Math.Abs(Math.Round(it.Total, 2, MidpointRounding.AwayFromZero))).ToList();
            if (!descuentos.Any() && descuentoGlobalFinal > 0)
            {
                descuentos.Add(Math.Round(descuentoGlobalFinal, 2, MidpointRounding.AwayFromZero));
            }
            var recargos = itemsList.Where(EsItemRecargo).Select(it => Math.Max(0, Math.Round(it.Total, 2, MidpointRounding.AwayFromZero))).ToList();
            if (!recargos.Any() && recargoGlobalFinal > 0)
            {
                recargos.Add(Math.Round(recargoGlobalFinal, 2, MidpointRounding.AwayFromZero));
            }
            // CurrencyHelper converts and sums each list to two decimals, with the same rate and
            // flag used everywhere else.
            var subtotalConvertido = CurrencyHelper.SumConvertedAmounts(subtotal, moneda, tasa, 2, itemsEnMonedaDestino);
            var descuentoConvertido = CurrencyHelper.SumConvertedAmounts(descuentos, moneda, tasa, 2, itemsEnMonedaDestino);
            var recargoConvertido = CurrencyHelper.SumConvertedAmounts(recargos, moneda, tasa, 2, itemsEnMonedaDestino);
            // An authorized total in the response takes precedence. Otherwise the total is
            // subtotal minus discounts plus surcharges, floored at zero and rounded: 1000.00 -
            // 100.00 + 50.00 = 950.00.
            var totalConvertido = afip?.ImporteTotalAutorizado
                ?? Math.Round(Math.Max(0m, subtotalConvertido - descuentoConvertido + recargoConvertido), 2, MidpointRounding.AwayFromZero);
            // Separadores de miles (.) y decimal (,), siempre "es-AR"
            var ArFormat = CultureInfo.GetCultureInfo("es-AR");
            // "N2" with es-AR gives thousand dots and a decimal comma, so 1234.5 prints as
            // "1.234,50".
            var subtotalStr = subtotalConvertido.ToString("N2", ArFormat);
            var totalStr = totalConvertido.ToString("N2", ArFormat);
            var descuentosStr = descuentoConvertido.ToString("N2", ArFormat);
            var recargosStr = recargoConvertido.ToString("N2", ArFormat);

            // Saldo a favor (monto ingresado en moneda base) convertido a la moneda del comprobante
            var saldoAplicadoPdf = CurrencyHelper.ConvertAmount(dataLocal.SaldoFavor, moneda, tasa, 2);

            // The balance in favour is converted from base amounts at the adjusted rate. The
            // labels and rows below all switch on whether it is positive.
            var totalDisplayLabel = saldoAplicadoPdf > 0 ? "Saldo a favor aplicado:" : "Saldo a Favor:";
            // The balance row shows the applied amount as a negative value in the document
            // currency. It is empty when no balance applies.
            var totalDisplayMonto = saldoAplicadoPdf > 0 ? $"<div class='row text-right'><p class='col-10 margin-b-0'><strong>{totalDisplayLabel}</strong></p><p class='col-2 margin-b-0'><strong>-{saldoAplicadoPdf.ToString("N2", ArFormat)} {monedaCodigo}</strong></p></div>" : string.Empty;

            // With a balance, the large total becomes the amount to pay, floored at zero, and the
            // full amount moves to a separate "Total de la operación" row. Example: a total of
            // 950.00 and a balance of 200.00 print 750,00 under "A PAGAR:", with 950,00 as the
            // operation total.
            if (saldoAplicadoPdf > 0)
            {
                var totalDisplayValue = Math.Max(0m, totalConvertido - saldoAplicadoPdf);
                totalStr = totalDisplayValue.ToString("N2", ArFormat);
            }
            var totalOperacionRow = saldoAplicadoPdf > 0
                ? $"<div class='row text-right'><p class='col-10 margin-b-0'><strong>Total de la operación:</strong></p><p class='col-2 margin-b-0'><strong>{totalConvertido.ToString("N2", ArFormat)} {monedaCodigo}</strong></p></div>"
                : string.Empty;
            var displayTotalLabel = saldoAplicadoPdf > 0 ? "A PAGAR:" : "TOTAL:";

            if (saldoAplicadoPdf > 0)
            {
                totalDisplayMonto = $"<div class='row text-right'><p class='col-10 margin-b-0'><strong>{totalDisplayLabel}</strong></p><p class='col-2 margin-b-0'><strong>-{saldoAplicadoPdf.ToString("N2", ArFormat)} {monedaCodigo}</strong></p></div>";
            }

            // Discount and surcharge rows are rendered only for positive converted amounts.
            // Discounts carry a leading minus; surcharges do not.
            var descuentoRow = descuentoConvertido > 0
                ? $"<div class='row text-right'><p class='col-10 margin-b-0'><strong>Descuentos:</strong></p><p class='col-2 margin-b-0'><strong>-{descuentosStr} {monedaCodigo}</strong></p></div>"
                : string.Empty;

            var recargoRow = recargoConvertido > 0
                ? $"<div class='row text-right'><p class='col-10 margin-b-0'><strong>Recargos:</strong></p><p class='col-2 margin-b-0'><strong>{recargosStr} {monedaCodigo}</strong></p></div>"
                : string.Empty;

            // IVA section
            var ivaBreakdownOrdenado = ivaBreakdownConvertido.OrderBy(d => d.Alicuota).ToList();
            // This checks the sale data's TipoCbte text, not the resolved letra. Together with the
            // IVA helper's decision, it enables the itemised IVA, which also requires at least one
            // positive-rate entry.
            var esFacturaA = string.Equals(dataLocal.TipoCbte, "A", StringComparison.OrdinalIgnoreCase);
            bool mostrarIvaEscalonado =
                (esFacturaA || IvaHelper.DebeMostrarIvaEscalonado(
                    dataLocal.EmisorCondicionIva,
                    dataLocal.CondIvaRecCodigo,
                    dataLocal.CondicionIvaReceptorSeleccionada))
                && ivaBreakdownOrdenado.Any();
            var legendaCreditoFiscal = PdfHelper.DebeMostrarLeyendaCreditoFiscal(emisorCondIva, dataLocal);
            // Prorating uses the raw descuentoGlobal argument and the calculated total with IVA,
            // not the reconciled discount. The same result feeds both the legacy rows and the
            // modern rows.
            var prorrateoItems = FacturaItemHelper.Prorratear(itemsList, descuentoGlobal, resumenFormularioIva.TotalConIva);
            // The row builder receives the full list, including special lines, together with the
            // reconciled pre-adjustment total.
            var itemsRows = GenerarFilasItems(itemsList, prorrateoItems, moneda, tasa, mostrarIvaEscalonado, itemsTotalAntesAjustes, descuentoGlobal, itemsEnMonedaDestino);

            var creditoFiscalLegacyHtml = legendaCreditoFiscal
                ? $"<tr class='bill-row'><td colspan='2'><div class='credit-legend'>{HttpUtility.HtmlEncode(textoLeyendaCreditoFiscal)}</div></td></tr>"
                : string.Empty;

            string ivaSection;
            // The itemised table starts with the net taxed total and then lists one row per rate.
            // It ends with total IVA, other taxes (always zero) and the document total.
            if (mostrarIvaEscalonado)
            {
                var ivaRows = new StringBuilder();
                ivaRows.Append(@"<tr class=""bill-row""><td colspan=""2""><div class=""iva-breakdown""><table class=""iva-breakdown-table""><thead><tr><th>Alicuota</th><th>Base neta</th><th>IVA</th></tr></thead><tbody>");
                ivaRows.AppendFormat("<tr class=\"iva-totals\"><td colspan=\"2\">Importe Neto Gravado</td><td>{0} {1}</td></tr>", ivaNetoConvertido.ToString("N2", ArFormat), monedaCodigo);

                foreach (var linea in ivaDesglosado)
                {
                    var esExento = linea.Alicuota <= 0;
                    // The converted value is preferred. When a rate is missing from the converted
                    // summary, TryGetValue leaves val null, and both base and IVA are converted
                    // individually instead.
                    var baseLinea = ivaPorAlicuotaConvertido.TryGetValue(linea.Alicuota, out var val)
                        ? val.Base
                        : CurrencyHelper.ConvertAmount(linea.BaseNeta, moneda, tasa, 2);
                    var ivaLinea = val?.Iva ?? CurrencyHelper.ConvertAmount(linea.Iva, moneda, tasa, 2);
                    // Exempt or zero rates are listed only when they carry a base amount.
                    if (esExento && baseLinea == 0) continue;

                    // Labels use "0.##" with the invariant culture, so 21 prints as "IVA 21%" and
                    // 10.5 as "IVA 10.5%".
                    var etiqueta = esExento
                        ? "IVA 0%"
                        : string.Format(CultureInfo.InvariantCulture, "IVA {0:0.##}%", linea.Alicuota);

                    ivaRows.Append("<tr>");
                    ivaRows.AppendFormat("<td>{0}</td>", etiqueta);
                    ivaRows.AppendFormat("<td>{0} {1}</td>", baseLinea.ToString("N2", ArFormat), monedaCodigo);
                    ivaRows.AppendFormat("<td>{0} {1}</td>", ivaLinea.ToString("N2", ArFormat), monedaCodigo);
                    ivaRows.Append("</tr>");
                }

                ivaRows.AppendFormat("<tr class=\"iva-totals\"><td colspan=\"2\">IVA total</td><td>{0} {1}</td></tr>", ivaTotalOriginal.ToString("N2", ArFormat), monedaCodigo);
                ivaRows.AppendFormat("<tr class=\"iva-totals\"><td colspan=\"2\">Importe Otros Tributos</td><td>{0} {1}</td></tr>", 0m.ToString("N2", ArFormat), monedaCodigo);
                ivaRows.AppendFormat("<tr class=\"iva-totals\"><td colspan=\"2\">Importe total</td><td>{0} {1}</td></tr>", totalConvertido.ToString("N2", ArFormat), monedaCodigo);
                ivaRows.Append("</tbody></table></div></td></tr>");
                ivaSection = ivaRows.ToString();
            }
            else
            {
                // Without itemised IVA, letter C documents get no IVA section, and every other
                // letter gets the consumer transparency legend with the summed IVA. The {0}, {1}
                // and {2} placeholders take the amount, the currency code and the " en la
                // operación" suffix used when a balance applies.
                ivaSection = letra.Equals("C", StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : string.Format(CultureInfo.InvariantCulture,
                        @"<tr class=""bill-row""><td colspan=""2""><div class=""ley-iva-row"" style=""overflow: hidden; padding-top: 10px; border-left: 1px solid; border-right: 1px solid;""><div class=""ley-iva-left""><em>Régimen transparencia fiscal al consumidor. Ley 27.743</em></div><div class=""ley-iva-right""><p><strong>IVA incluido{2}:</strong> {0} {1}</p><p><strong>Otros impuestos nacionales indirectos:</strong> 0,00</p></div></div></td></tr>",
                        totalIvaBreakdown.ToString("N2", ArFormat),
                        monedaCodigo,
                        saldoAplicadoPdf > 0 ? " en la operación" : string.Empty);
            }

            // A null design falls back to ComprobanteA4Diseno.Fiscal. The modern layout is
            // rendered only when the result equals the enum's default value; otherwise control
            // continues to template replacement.
            var disenoSeleccionado = diseno ?? ComprobanteA4Diseno.Fiscal;
            if (disenoSeleccionado == default(DisenoComprobanteA4))
            {
                // === Variables del modelo moderno (A4) ===
                var filasFiscales = CalcularFilasItemsFiscales(itemsList, prorrateoItems, moneda, tasa, itemsTotalAntesAjustes, descuentoGlobal, itemsEnMonedaDestino);
                // The discount column appears only with a positive global discount argument, a
                // positive pre-adjustment total and at least one row carrying a bonus.
                var hayBonificacion = descuentoGlobal > 0 && itemsTotalAntesAjustes > 0 && filasFiscales.Any(f => f.Bonificacion > 0);
                // The column order here must match the cell order built for each row below. Each
                // conditional column is added under exactly the same condition as its cell, so
                // changing one without the other misaligns the table.
                var columnasModerno = new List<ComprobanteA4Moderno.Columna>
                {
                    new ComprobanteA4Moderno.Columna("Descripción", false, false),
                    new ComprobanteA4Moderno.Columna("Cant.", true, false),
                    new ComprobanteA4Moderno.Columna("Unidad", false, false),
                    new ComprobanteA4Moderno.Columna("Precio unit.", true, false),
                };
                if (hayBonificacion) columnasModerno.Add(new ComprobanteA4Moderno.Columna("Bonif. %", true, false));
                // The rate column takes precedence. The discount amount column appears only when
                // there is a discount but no itemised IVA.
                if (mostrarIvaEscalonado) columnasModerno.Add(new ComprobanteA4Moderno.Columna("Alíc. IVA", true, false));
                else if (hayBonificacion) columnasModerno.Add(new ComprobanteA4Moderno.Columna("Imp. bonif.", true, false));
                columnasModerno.Add(new ComprobanteA4Moderno.Columna("Importe", true, true));

                var filasModerno = filasFiscales.Select(f =>
                {
                    // Only the quantity is encoded here. The description and unit are passed as
                    // the Html values produced by CalcularFilasItemsFiscales.
                    var cts = new List<string> { f.DescripcionHtml, HttpUtility.HtmlEncode(f.Cantidad), f.UnidadHtml, f.Precio };
                    if (hayBonificacion) cts.Add(f.PorcentajeBonificacion);
                    if (mostrarIvaEscalonado) cts.Add(f.Alicuota);
                    else if (hayBonificacion) cts.Add(f.BonificacionImporte);
                    cts.Add(f.Subtotal);
                    return new ComprobanteA4Moderno.Fila(cts);
                }).ToList();

                // The subtotal is always listed. Discounts, surcharges, and the operation total
                // with its balance line are added only when their amounts are positive.
                var totalesModerno = new List<ComprobanteA4Moderno.LineaTotal>
                {
                    new ComprobanteA4Moderno.LineaTotal("Subtotal", ComprobanteA4Moderno.Moneda(subtotalConvertido, moneda))
                };
                if (descuentoConvertido > 0) totalesModerno.Add(new ComprobanteA4Moderno.LineaTotal("Descuentos", "- " + ComprobanteA4Moderno.Moneda(descuentoConvertido, moneda)));
                if (recargoConvertido > 0) totalesModerno.Add(new ComprobanteA4Moderno.LineaTotal("Recargos", ComprobanteA4Moderno.Moneda(recargoConvertido, moneda)));
                if (saldoAplicadoPdf > 0)
                {
                    totalesModerno.Add(new ComprobanteA4Moderno.LineaTotal("Total de la operación", ComprobanteA4Moderno.Moneda(totalConvertido, moneda)));
                    totalesModerno.Add(new ComprobanteA4Moderno.LineaTotal("Saldo a favor aplicado", "- " + ComprobanteA4Moderno.Moneda(saldoAplicadoPdf, moneda)));
                }
                // This mirrors the legacy rule. With a balance the line reads "A pagar" and shows
                // the total minus the balance, floored at zero; otherwise it reads "Importe total"
                // with the full total.
                var totalModerno = new ComprobanteA4Moderno.LineaTotal(saldoAplicadoPdf > 0 ? "A pagar" : "Importe total", ComprobanteA4Moderno.Moneda(saldoAplicadoPdf > 0 ? Math.Max(0m, totalConvertido - saldoAplicadoPdf) : totalConvertido, moneda));

                var resumenesModerno = new List<ComprobanteA4Moderno.TablaResumen>();
                var tarjetasModerno = new List<ComprobanteA4Moderno.Tarjeta>();
                // The modern IVA table lists per-rate rows first, then three summary rows with an
                // empty middle cell. Unlike the legacy table, it does not repeat the document
                // total.
                if (mostrarIvaEscalonado)
                {
                    var filasIva = new List<IReadOnlyList<string>>();
                    foreach (var linea in ivaDesglosado)
                    {
                        var esExento = linea.Alicuota <= 0;
                        var baseLinea = ivaPorAlicuotaConvertido.TryGetValue(linea.Alicuota, out var val)
                            ? val.Base
                            : CurrencyHelper.ConvertAmount(linea.BaseNeta, moneda, tasa, 2);
                        var ivaLinea = val?.Iva ?? CurrencyHelper.ConvertAmount(linea.Iva, moneda, tasa, 2);
                        if (esExento && baseLinea == 0) continue;
                        // This label uses CulturaArgentina, whereas the legacy table formats the
                        // same label with the invariant culture.
                        var etiqueta = esExento ? "IVA 0%" : string.Format(CulturaArgentina, "IVA {0:0.##}%", linea.Alicuota);
                        filasIva.Add(new[]
                        {
                            etiqueta,
                            ComprobanteA4Moderno.Moneda(baseLinea, moneda),
                            ComprobanteA4Moderno.Moneda(ivaLinea, moneda)
                        });
                    }
                    filasIva.Add(new[] { "Importe neto gravado", string.Empty, ComprobanteA4Moderno.Moneda(ivaNetoConvertido, moneda) });
                    filasIva.Add(new[] { "IVA total", string.Empty, ComprobanteA4Moderno.Moneda(ivaTotalOriginal, moneda) });
                    filasIva.Add(new[] { "Importe otros tributos", string.Empty, ComprobanteA4Moderno.Moneda(0m, moneda) });
                    resumenesModerno.Add(new ComprobanteA4Moderno.TablaResumen("Detalle de IVA", new[] { "Alícuota", "Neto gravado", "IVA" }, filasIva, 3));
                }
                else if (!letra.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    // The same rule as the legacy IVA section applies: letter C gets neither a
                    // table nor a transparency card.
                    tarjetasModerno.Add(new ComprobanteA4Moderno.Tarjeta("Régimen de Transparencia Fiscal al Consumidor (Ley 27.743)", new[]
                    {
                        new ComprobanteA4Moderno.Campo(saldoAplicadoPdf > 0 ? "IVA incluido en la operación" : "IVA incluido", ComprobanteA4Moderno.Moneda(totalIvaBreakdown, moneda)),
                        new ComprobanteA4Moderno.Campo("Otros impuestos nacionales indirectos", ComprobanteA4Moderno.Moneda(0m, moneda))
                    }, true, true));
                }

                // Legends are added in this order: the credit-fiscal text, the provincial legend
                // (same code 5 and province lookup as above), then the exchange-rate line when one
                // was built.
                var leyendasModerno = new List<string>();
                if (legendaCreditoFiscal) leyendasModerno.Add(textoLeyendaCreditoFiscal);
                if (dataLocal.CondIvaRecCodigo == 5 && PdfHelper.TryObtenerLeyendaProvincia(emisorProvincia, out var leyendaProv)) leyendasModerno.Add(leyendaProv);
                if (!string.IsNullOrEmpty(exchangeRateText)) leyendasModerno.Add(exchangeRateText);

                var tieneNumeroFiscal = !string.IsNullOrWhiteSpace(fiscalDocumentNumber) && fiscalDocumentNumber != "-";
                // With a fiscal number, the display joins a five-digit point of sale to the
                // eight-digit number: point 3 and number 42 give "00003-00000042". Otherwise the
                // internal number, or "-", is shown.
                var numeroModerno = tieneNumeroFiscal
                    ? $"{ptoVtaMostrar.ToString("D5", CultureInfo.InvariantCulture)}-{fiscalDocumentNumber}"
                    : principalNumberValue;
                var tipoDocumentoModerno = tipoNotaDocumento switch
                {
                    AfipNotaTipo.Credito => "Nota de crédito",
                    AfipNotaTipo.Debito => "Nota de débito",
                    _ => "Factura"
                };
                // The payment label loses surrounding spaces and a trailing colon, and its value
                // is HTML-decoded, so this field carries plain text like the other fields.
                var pagoDatosModerno = ConstruirMetodoPagoHtml(dataLocal, monedaCodigo);
                var tarjetaComprobanteModerno = new List<ComprobanteA4Moderno.Campo>
                {
                    new ComprobanteA4Moderno.Campo("Punto de venta", ptoVtaMostrar.ToString("D5", CultureInfo.InvariantCulture))
                };
                // The fiscal number field is kept even when empty. The card therefore always has
                // the same fields, except for the optional seller.
                tarjetaComprobanteModerno.Add(new ComprobanteA4Moderno.Campo("Comprobante N°", tieneNumeroFiscal ? fiscalDocumentNumber : string.Empty));
                // Dates here use the invariant culture, so "/" stays a slash whatever the
                // machine's culture is.
                tarjetaComprobanteModerno.Add(new ComprobanteA4Moderno.Campo("Fecha de emisión", fechaEmision.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)));
                tarjetaComprobanteModerno.Add(new ComprobanteA4Moderno.Campo("CUIT", ComprobanteA4Moderno.FormatearDocumento("CUIT", emisorCuit)));
                tarjetaComprobanteModerno.Add(new ComprobanteA4Moderno.Campo("Ingresos Brutos", emisorIIBB));
                tarjetaComprobanteModerno.Add(new ComprobanteA4Moderno.Campo(
                    "Inicio de actividades",
                    emisorFechaInicioActividades?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty));
                tarjetaComprobanteModerno.Add(new ComprobanteA4Moderno.Campo(
                    "N° interno",
                    principalNumberValue == "-" ? string.Empty : principalNumberValue));
                if (dataLocal.MostrarVendedorEnComprobante)
                {
                    var etiquetaVendedorModerno = (esDocumentoAjuste || dataLocal.EsPresupuesto)
                        ? "Hecha por"
                        : "Vendido por";
                    tarjetaComprobanteModerno.Add(new ComprobanteA4Moderno.Campo(etiquetaVendedorModerno, vendedorTextoPdf));
                }

                // The brand name prefers the configured business name and falls back to the
                // issuer's legal name. It is also passed to the contact footer.
                var nombreMarcaModerno = FirstNonEmpty(Properties.Settings.Default.BusinessName, emisorRazon);
                // The tab title keeps the legacy heading, while Titulo uses the modern
                // document-type text. The CAE and its due date are empty when the response lacks
                // them, and the QR is null when none was generated.
                var documentoModerno = new ComprobanteA4Moderno.Documento
                {
                    TituloPestana = documentTitle,
                    Titulo = tipoDocumentoModerno.ToUpper(CulturaArgentina),
                    Letra = letra,
                    LeyendaLetra = "COD. " + cbteCode.ToString("D3", CultureInfo.InvariantCulture),
                    Numero = "N° " + numeroModerno,
                    Copia = copia,
                    LogoDataUri = string.IsNullOrEmpty(logoBase64) ? null : logoBase64,
                    NombreMarca = nombreMarcaModerno,
                    Encabezado = new[]
                    {
                        new ComprobanteA4Moderno.Tarjeta("Emisor", new[]
                        {
                            new ComprobanteA4Moderno.Campo("Razón social", emisorRazon),
                            new ComprobanteA4Moderno.Campo("Domicilio comercial", emisorDomicilio),
                            new ComprobanteA4Moderno.Campo("Condición frente al IVA", emisorCondIva),
                        }, false, false),
                        new ComprobanteA4Moderno.Tarjeta("Comprobante", tarjetaComprobanteModerno, false, false)
                    },
                    ClienteIzquierda = new[]
                    {
                        new ComprobanteA4Moderno.Campo(tipoDocCliente, ComprobanteA4Moderno.FormatearDocumento(tipoDocCliente, nroDocCliente)),
                        new ComprobanteA4Moderno.Campo("Condición frente al IVA", dataLocal.CondicionIvaReceptorSeleccionada ?? string.Empty),
                        new ComprobanteA4Moderno.Campo(pagoDatosModerno.Label.Trim().TrimEnd(':'), HttpUtility.HtmlDecode(pagoDatosModerno.Valor)),
                    },
                    ClienteDerecha = new[]
                    {
                        new ComprobanteA4Moderno.Campo("Nombre / Razón social", dataLocal.RazonSocialReceptor ?? string.Empty),
                        new ComprobanteA4Moderno.Campo("Domicilio", dataLocal.DomicilioReceptor ?? string.Empty),
                    },
                    Adicionales = ConstruirTarjetaAsociadosModerna(notaMetadata),
                    Columnas = columnasModerno,
                    Filas = filasModerno,
                    Totales = totalesModerno,
                    Total = totalModerno,
                    Resumenes = resumenesModerno,
                    TarjetasResumen = tarjetasModerno,
                    Leyendas = leyendasModerno,
                    Fiscal = new ComprobanteA4Moderno.PieFiscal(
                        string.IsNullOrEmpty(qrBase64) ? null : qrBase64,
                        arcaLogoBase64,
                        afip?.Cae != null ? afip.Cae.ToString() : string.Empty,
                        afip?.VtoCae?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty),
                    Contacto = ContactoNegocio(nombreMarcaModerno, FirstNonEmpty(Properties.Settings.Default.BusinessAddress, emisorDomicilio)),
                    IdentidadPie = $"{tipoDocumentoModerno} {letra} N° {numeroModerno}",
                    MarcaPrirato = PrintBranding.IsEnabled
                };
                // The modern layout returns here, so none of the template replacements below apply
                // to it.
                return ComprobanteA4Moderno.Html(documentoModerno);
            }

            // Reemplazos de template
            html = html
                .Replace("{TIPO_LETRA}", letra)
                .Replace("{COD_CBTE}", cbteCode.ToString())
                .Replace("{RAZON_SOCIAL_EMISOR}", ComprobanteA4Moderno.Escapar(emisorRazon))
                .Replace("{DOMICILIO_EMISOR}", ComprobanteA4Moderno.Escapar(emisorDomicilio))
                .Replace("{CONDICION_IVA_EMISOR}", ComprobanteA4Moderno.Escapar(emisorCondIva))
                .Replace("{PTO_VTA}", ptoVtaMostrar.ToString("D4"))
                .Replace("{NUM_CBTE_ROW}", numeroCbteRow)
                .Replace("{NUMERO_PRINCIPAL_LABEL}", HttpUtility.HtmlEncode(principalNumberLabel))
                .Replace("{NUMERO_PRINCIPAL_VALOR}", HttpUtility.HtmlEncode(principalNumberValue))
                .Replace("{FECHA_EMISION}", fechaEmision.ToString("dd/MM/yyyy HH:mm"))
                .Replace("{CUIT_EMISOR}", ComprobanteA4Moderno.Escapar(emisorCuit))
                .Replace("{IIBB}", ComprobanteA4Moderno.Escapar(emisorIIBB))
                .Replace("{FECHA_INICIO_ACT}", emisorFechaInicioActividades?.ToString("dd/MM/yyyy") ?? string.Empty)
                .Replace("{PERIODO_DESDE}", fechaEmision.ToString("dd/MM/yyyy"))
                .Replace("{PERIODO_HASTA}", fechaEmision.ToString("dd/MM/yyyy"))
                .Replace("{VTO_PAGO}", fechaEmision.ToString("dd/MM/yyyy"))
                .Replace("{CLIENTE_DOC_LABEL}", HttpUtility.HtmlEncode(tipoDocCliente))
                .Replace("{CLIENTE_DOC_VALOR}", HttpUtility.HtmlEncode(nroDocCliente))
                .Replace("{RAZON_SOCIAL_CLIENTE}", ComprobanteA4Moderno.Escapar(dataLocal.RazonSocialReceptor))
                .Replace("{CONDICION_IVA_CLIENTE}", ComprobanteA4Moderno.Escapar(dataLocal.CondicionIvaReceptorSeleccionada))
                .Replace("{DOMICILIO_CLIENTE}", ComprobanteA4Moderno.Escapar(dataLocal.DomicilioReceptor))
                .Replace("{FECHA_COMPROBANTE_ASOCIADO_ROW}", fechaRelacionadaRow);

            // The previous batch padded the point of sale to four digits (five in the modern
            // layout) and formatted dates with the current culture. It also set the period start,
            // period end and payment due dates all to the emission date. This batch inserts the
            // payment label and value as ConstruirMetodoPagoHtml returns them.
            var pagoDatos = ConstruirMetodoPagoHtml(dataLocal, monedaCodigo);
            // Each Replace substitutes every occurrence of its token in the whole document, and a
            // token absent from the template is simply ignored. {TOTAL} receives the amount to pay
            // when a balance applies, and the operation total otherwise.
            html = html
                .Replace("{PAGO_TITULO}", pagoDatos.Label)
                .Replace("{CONDICION_VENTA}", pagoDatos.Valor)
                .Replace("{VENDEDOR_BLOQUE}", vendedorBloque)
                .Replace("{ITEMS_ROWS}", itemsRows)
                .Replace("{IVA_SECTION}", ivaSection)
                .Replace("{LEYENDA_CREDITO_FISCAL}", creditoFiscalLegacyHtml)
                .Replace("{LEYENDA_PROVINCIA}", leyendaProvincia)
                .Replace("{SUBTOTAL}", subtotalStr)
                .Replace("{DESCUENTO_ROW}", descuentoRow)
                .Replace("{RECARGO_ROW}", recargoRow)
                .Replace("{TOTAL_OPERACION_ROW}", totalOperacionRow)
                .Replace("{SALDO_FAVOR_ROW}", totalDisplayMonto)
                .Replace("{TOTAL_LABEL}", displayTotalLabel)
                .Replace("{TOTAL}", totalStr)
                .Replace("{MONEDA}", monedaCodigo)
                .Replace("{TIPO_CAMBIO_COL}", exchangeRateColumnHtml)
                .Replace("{QR_BASE64}", qrBase64)
                .Replace("{LOGO_HEADER}", logoHeader)
                .Replace("{ARCA_LOGO}", arcaLogoBase64)
                .Replace("{CAE_NUM}", afip?.Cae != null ? afip.Cae.ToString() : string.Empty)
                .Replace("{CAE_VTO}", afip?.VtoCae?.ToString("dd/MM/yyyy") ?? string.Empty)
                .Replace("{DOCUMENT_TITLE}", HttpUtility.HtmlEncode(documentTitle))
                .Replace("{ENCABEZADO_TITULO}", HttpUtility.HtmlEncode(encabezadoTexto))
                .Replace("{NOTA_META_LEFT}", notaMeta.Left)
                .Replace("{NOTA_META_RIGHT}", notaMeta.Right)
                .Replace("{NOTA_ASOCIADA_CLIENTE}", notaAsociadaHtml)
                .Replace("{COPIA}", copia);

            // The legacy result is the substituted template. Any token these Replace calls do not
            // cover stays in the output as written.
            return html;
        }

    }
}
