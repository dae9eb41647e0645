/*
 * Turns a sale into A4 invoice PDFs from HTML. The fiscal path renders one HTML page per copy
 * label, prints each page to PDF through a single Chromium driver, and merges the pages into one
 * PdfSharp document. The non-fiscal path builds every copy's HTML first and tries a Chromium
 * renderer. It falls back to NReco only when that renderer fails with a browser-driver exception.
 * The private helpers turn note metadata (associated vouchers, their dates, amounts, CUIT,
 * receptor document and motive) into HTML fragments or card fields for the templates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Text;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Edge;
using OpenQA.Selenium.Chromium;
using NReco.PdfGenerator;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using sistemaStock.Models;
using System.Web;
using System.Windows.Media.TextFormatting;
 
namespace sistemaStock.Helpers
{
    public static partial class HtmlInvoiceHelper
    {
        /// <summary>
        /// Copies are clamped to 1..3 and print in label order, each with its own HTML render, temp
        /// file and PDF print. For example, copias = 5 gives ORIGINAL, DUPLICADO and TRIPLICADO,
        /// and copias = 0 gives only ORIGINAL. All pages are appended to one document, which is
        /// saved at pathPdf only after every copy succeeded. One driver serves all copies and is
        /// disposed in the finally block even when a copy throws.
        /// </summary>
        public static async Task GenerarFiscalA4PdfAsync(IEnumerable<VentaItem> items,AfipFacturaResponse afip,
                    IConfirmarVentaData datos,
                    decimal total,string pathPdf,decimal descuentoGlobal,decimal recargoGlobal,
                    string moneda, decimal tasa,DateTime fechaEmision,PdfHelper.TipoCbte tipoCbte,sistemaStock.Models.NotaPdfMetadata? notaMetadata = null,int copias = 3,bool itemsEnMonedaDestino = false)
        {
            string tmpDir;
            string[] labels;
            int copiasAImprimir;
            PdfSharp.Pdf.PdfDocument consolidado;
            ChromiumDriver driver;

            // Temp HTML files go into one fixed folder under the system temp path. CreateDirectory
            // does nothing when the folder already exists, so repeated calls share it.
            tmpDir = Path.Combine(Path.GetTempPath(), "prirato_html");
			Directory.CreateDirectory(tmpDir);
			labels = new[] { "ORIGINAL", "DUPLICADO", "TRIPLICADO" };
			// Clamping keeps Take within the three labels. A negative or zero count still prints
			// the ORIGINAL.
			copiasAImprimir = Math.Clamp(copias, 1, labels.Length);
									consolidado = new PdfSharp.Pdf.PdfDocument();
		
					// The driver is created before the try, so a failure here leaves nothing to
					// dispose and no PDF is written.
					driver = CreateConfiguredChromiumDriver();
					try
					{
						foreach (var lab in labels.Take(copiasAImprimir))
						{
											string html;
						string tmpHtml;
						byte[] pagePdf;
						PdfSharp.Pdf.PdfDocument pageDoc;
		
							// The HTML is rebuilt for each label because the copy label is printed
							// inside the page. All other inputs are the same for every copy.
							html = GenerarFiscalA4Html(
								items,
								afip,
								datos,
								total,
								descuentoGlobal,
								recargoGlobal,
								lab,
								moneda,
								tasa,
								fechaEmision, tipoCbte, notaMetadata, itemsEnMonedaDestino);
							// A random file name keeps the copies of one call, and concurrent
							// calls, from overwriting each other's HTML.
							tmpHtml = Path.Combine(tmpDir, Path.GetRandomFileName() + ".html");
							await File.WriteAllTextAsync(
								tmpHtml,
								html,
								Encoding.UTF8);
							// The footer is pulled out of the generated HTML and passed to the
							// print call separately from the page file.
							pagePdf = ChromePrintToPdf(driver, tmpHtml, ComprobanteA4Moderno.PieDesdeHtml(html));
							// An empty byte array counts as a failed copy. Throwing here aborts
							// the whole document, so a partial set of copies is never saved.
							if (pagePdf.Length == 0)
							{
								throw new InvalidOperationException($"No se pudo generar la copia '{lab}' en formato A4.");
							}
							// PdfSharp only lets pages be added to another document when the
							// source is opened in Import mode. The using block closes each
							// per-copy document after its pages are copied.
							using (pageDoc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pagePdf), PdfDocumentOpenMode.Import))
							{
								foreach (PdfSharp.Pdf.PdfPage page in pageDoc.Pages)
								{
									consolidado.AddPage(page);
								}
							}
						}
		
								// Quit runs only on the success path. The finally block still
								// disposes the driver when any step above throws.
								driver.Quit();
							// Guards against a print that returned bytes but no pages, so an empty
							// PDF is never saved.
							if (consolidado.PageCount == 0)
							{
								throw new InvalidOperationException("No se generó ninguna página para la factura en formato A4.");
							}
							consolidado.Save(pathPdf);
						}
						finally
						{
							driver?.Dispose();
						}
					}
        /// <summary>
        /// Returns an empty result for null metadata. Otherwise it collects HTML paragraphs into
        /// two lists and wraps each non-empty list in a nota-meta div; an empty list becomes an
        /// empty string. The motive goes to the supplemental block only when
        /// splitMotivoObservaciones is true, otherwise everything lands in the primary block. The
        /// associated-voucher lines are skipped when includeAsociado is false.
        /// </summary>
        private static NotaMetaHtml ConstruirNotaMeta(NotaPdfMetadata? metadata, bool includeAsociado = true, bool splitMotivoObservaciones = false)
        {
            if (metadata == null)
            {
                return NotaMetaHtml.Empty;
            }

            var primaryParagraphs = new List<string>();
            var observacionesParagraphs = new List<string>();
            // Amounts are keyed by (type, point of sale, number). Grouping first keeps only the
            // first amount for a repeated key, so ToDictionary cannot throw on duplicates.
            var montosAsociados = metadata.ComprobantesAsociadosMontosLista
                .GroupBy(m => (m.Tipo, m.PuntoVenta, m.Numero))
                .ToDictionary(g => g.Key, g => g.First());

            // Empty fragments are dropped so they never count toward a block and never produce an
            // empty wrapper div.
            void AddParagraph(List<string> target, string html)
            {
                if (string.IsNullOrEmpty(html))
                {
                    return;
                }

                target.Add(html);
            }

            string BuildBlock(List<string> paragraphs)
            {
                if (paragraphs.Count == 0)
                {
                    return string.Empty;
                }

                var builder = new StringBuilder("<div class='nota-meta'>");
                foreach (var paragraph in paragraphs)
                {
                    builder.Append(paragraph);
                }
                builder.Append("</div>");
                return builder.ToString();
            }

            // Every amount in the block is formatted with this one display code taken from the
            // metadata's effective currency.
            string monedaCodigo = CurrencyFormatter.GetDisplayCode(metadata.MonedaIdEfectiva);

            if (includeAsociado)
            {
                var asociados = metadata.ComprobantesAsociadosLista;
                for (int i = 0; i < asociados.Count; i++)
                {
                    var asociado = asociados[i];
                    // When the voucher carries no description of its own, one is derived from its
                    // voucher type.
                    string descripcionAsociado = string.IsNullOrWhiteSpace(asociado.TipoDescripcion)
                        ? AfipNotaHelper.ObtenerDescripcionComprobante(asociado.TipoCbte)
                        : asociado.TipoDescripcion;

                    // Example: point of sale 3 and number 125 give "0003-00000125". The string
                    // contains only digits and a dash, so it is inserted without HTML encoding.
                    string asociadoNumero = $"{asociado.PuntoVenta:D4}-{asociado.Numero:D8}";

                    // Numbering appears only with several vouchers: "Comprobante asociado 1",
                    // "Comprobante asociado 2", and so on. A single voucher keeps the bare label.
                    string label = asociados.Count > 1 ? $"Comprobante asociado {i + 1}" : "Comprobante asociado";
                    string asociadoHtml = string.Format(
                        CultureInfo.InvariantCulture,
                        "<p><strong>{0}:</strong> {1} {2}</p>",
                        HttpUtility.HtmlEncode(label),
                        HttpUtility.HtmlEncode(descripcionAsociado),
                        asociadoNumero);
                    AddParagraph(primaryParagraphs, asociadoHtml);

                    if (asociado.Fecha.HasValue)
                    {
                        string fechaAsociadoHtml = string.Format(
                            CultureInfo.InvariantCulture,
                            "<p><strong>Fecha asociada:</strong> {0:dd/MM/yyyy}</p>",
                            asociado.Fecha.Value);
                        AddParagraph(primaryParagraphs, fechaAsociadoHtml);
                    }

                    // The voucher's TipoCbte is matched against the amount list's Tipo. A voucher
                    // with no matching amount simply gets no amount line.
                    if (montosAsociados.TryGetValue((asociado.TipoCbte, asociado.PuntoVenta, asociado.Numero), out var montoAsociado))
                    {
                        string montoAsociadoHtml = string.Format(
                            CultureInfo.InvariantCulture,
                            "<p><strong>Monto de comprobante asociado:</strong> {0}</p>",
                            HttpUtility.HtmlEncode(CurrencyFormatter.Format(montoAsociado.Importe, monedaCodigo)));
                        AddParagraph(primaryParagraphs, montoAsociadoHtml);
                    }

                    // FormatearCuit returns null for a missing or non-positive CUIT, so the line
                    // is omitted in that case.
                    string? cuitFormateado = FormatearCuit(asociado.Cuit);
                    if (!string.IsNullOrWhiteSpace(cuitFormateado))
                    {
                        AddParagraph(primaryParagraphs, string.Format(
                            CultureInfo.InvariantCulture,
                            "<p><strong>CUIT asociado:</strong> {0}</p>",
                            HttpUtility.HtmlEncode(cuitFormateado)));
                    }

                    if (!string.IsNullOrWhiteSpace(asociado.RazonSocial))
                    {
                        AddParagraph(primaryParagraphs, string.Format(
                            CultureInfo.InvariantCulture,
                            "<p><strong>Cliente asociado:</strong> {0}</p>",
                            HttpUtility.HtmlEncode(asociado.RazonSocial)));
                    }

                    // The document line needs a positive number and a known type. If either is
                    // missing, or the number is zero, nothing is shown.
                    if (asociado.DocNroReceptor.HasValue)
                    {
                        if (asociado.DocNroReceptor.Value > 0)
                        {
                            if (asociado.TipoDocReceptor.HasValue)
                            {
                                string documentoDescripcion = DescribirDocumentoAfip(asociado.TipoDocReceptor);
                                AddParagraph(primaryParagraphs, string.Format(
                                    CultureInfo.InvariantCulture,
                                    "<p><strong>Documento:</strong> {0} {1}</p>",
                                    HttpUtility.HtmlEncode(documentoDescripcion),
                                    asociado.DocNroReceptor.Value));
                            }
                        }
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(metadata.Motivo))
            {
                string motivoHtml = string.Format(
                    CultureInfo.InvariantCulture,
                    "<p><strong>Motivo:</strong> {0}</p>",
                    HttpUtility.HtmlEncode(metadata.Motivo));

                // With splitting on, the motive is the only paragraph that can reach the
                // supplemental block.
                if (splitMotivoObservaciones)
                {
                    AddParagraph(observacionesParagraphs, motivoHtml);
                }
                else
                {
                    AddParagraph(primaryParagraphs, motivoHtml);
                }
            }

            string supplementalBlock = BuildBlock(observacionesParagraphs);
            string primaryBlock = BuildBlock(primaryParagraphs);

            // The supplemental block is the first constructor argument and the primary block the
            // second.
            return new NotaMetaHtml(supplementalBlock, primaryBlock);
        }
        /// <summary>
        /// Uses the date of the first associated voucher that has one and ignores the later
        /// vouchers. The formatoHtml string must contain a {0} placeholder for the encoded
        /// dd/MM/yyyy date. An empty string is returned when there is no metadata or no dated
        /// voucher.
        /// </summary>
        private static string ConstruirFilaFechaComprobanteAsociado(NotaPdfMetadata? metadata, string formatoHtml)
        {
            if (metadata == null)
            {
                return string.Empty;
            }

            var fechaAsociado = metadata.ComprobantesAsociadosLista
                .Select(asociado => asociado.Fecha)
                .FirstOrDefault(f => f.HasValue);

            if (!fechaAsociado.HasValue)
            {
                return string.Empty;
            }

            string fechaAsociadoTexto = HttpUtility.HtmlEncode(
                fechaAsociado.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));

            return string.Format(
                CultureInfo.InvariantCulture,
                formatoHtml,
                fechaAsociadoTexto);
        }

        /// <summary>
        /// Emits spans positioned on explicit CSS grid rows in the right-hand column. It returns an
        /// empty string when there is no metadata or no associated voucher.
        /// </summary>
        private static string ConstruirComprobantesAsociadosResumenHtml(NotaPdfMetadata? metadata)
        {
            if (metadata == null)
            {
                return string.Empty;
            }

            var asociados = metadata.ComprobantesAsociadosLista;
            if (asociados.Count == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            var montosAsociados = metadata.ComprobantesAsociadosMontosLista
                .GroupBy(m => (m.Tipo, m.PuntoVenta, m.Numero))
                .ToDictionary(g => g.Key, g => g.First());
            string monedaCodigo = CurrencyFormatter.GetDisplayCode(metadata.MonedaIdEfectiva);

            for (int i = 0; i < asociados.Count; i++)
            {
                var asociado = asociados[i];
                // Each voucher reserves three consecutive rows starting at row 2: i = 0 uses rows
                // 2, 3 and 4, and i = 1 uses rows 5, 6 and 7. A missing date or amount leaves its
                // row unused rather than shifting later vouchers up.
                int order = 2 + (i * 3);
                string descripcionAsociado = string.IsNullOrWhiteSpace(asociado.TipoDescripcion)
                    ? AfipNotaHelper.ObtenerDescripcionComprobante(asociado.TipoCbte)
                    : asociado.TipoDescripcion;

                string etiquetaAsociado = $"{asociado.PuntoVenta:D4}-{asociado.Numero:D8}";
                string label = asociados.Count > 1 ? $"Comprobante asociado {i + 1}" : "Comprobante asociado";

                builder.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "<span class=\"nf-associated-doc nf-grid-right\" style=\"grid-row: {0};\"><strong>{1}:</strong> {2} {3}</span>",
                    order,
                    HttpUtility.HtmlEncode(label),
                    HttpUtility.HtmlEncode(descripcionAsociado),
                    HttpUtility.HtmlEncode(etiquetaAsociado));

                if (asociado.Fecha.HasValue)
                {
                    string fechaAsociado = asociado.Fecha.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    builder.AppendFormat(
                        CultureInfo.InvariantCulture,
                        "<span class=\"nf-associated-date nf-grid-right\" style=\"grid-row: {0};\"><strong>Fecha del comprobante asociado:</strong> {1}</span>",
                        order + 1,
                        HttpUtility.HtmlEncode(fechaAsociado));
                }

                if (montosAsociados.TryGetValue((asociado.TipoCbte, asociado.PuntoVenta, asociado.Numero), out var montoAsociado))
                {
                    builder.AppendFormat(
                        CultureInfo.InvariantCulture,
                        "<span class=\"nf-associated-amount nf-grid-right\" style=\"grid-row: {0};\"><strong>Monto de comprobante asociado:</strong> {1}</span>",
                        order + 2,
                        HttpUtility.HtmlEncode(CurrencyFormatter.Format(montoAsociado.Importe, monedaCodigo)));
                }
            }

            return builder.ToString();
        }
        /// <summary>
        /// Produces a plain list for the customer area with one line per voucher and, when present,
        /// its amount. Dates are not shown here. The result is empty when there is no metadata or
        /// no voucher.
        /// </summary>
        private static string ConstruirNotaAsociadaHtml(NotaPdfMetadata? metadata)
        {
            if (metadata == null)
                return string.Empty;

            var asociados = metadata.ComprobantesAsociadosLista;
            if (asociados.Count == 0)
                return string.Empty;

            var sb = new StringBuilder("<div class='customer-associated-documents'>");
            var montosAsociados = metadata.ComprobantesAsociadosMontosLista
                .GroupBy(m => (m.Tipo, m.PuntoVenta, m.Numero))
                .ToDictionary(g => g.Key, g => g.First());
            string monedaCodigo = CurrencyFormatter.GetDisplayCode(metadata.MonedaIdEfectiva);

            for (int i = 0; i < asociados.Count; i++)
            {
                var asociado = asociados[i];
                string descripcionAsociado = string.IsNullOrWhiteSpace(asociado.TipoDescripcion)
                    ? AfipNotaHelper.ObtenerDescripcionComprobante(asociado.TipoCbte)
                    : asociado.TipoDescripcion;
                string etiquetaAsociado = $"{asociado.PuntoVenta:D4}-{asociado.Numero:D8}";
                // Unlike the other builders, the label is not numbered even when there are several
                // vouchers.
                string label = "Comprobante asociado";

                sb.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "<p class='customer-associated-line'><strong>{0}:</strong> {1} {2}</p>",
                    HttpUtility.HtmlEncode(label),
                    HttpUtility.HtmlEncode(descripcionAsociado),
                    HttpUtility.HtmlEncode(etiquetaAsociado));

                if (montosAsociados.TryGetValue((asociado.TipoCbte, asociado.PuntoVenta, asociado.Numero), out var montoAsociado))
                {
                    sb.AppendFormat(
                        CultureInfo.InvariantCulture,
                        "<p class='customer-associated-line'><strong>Monto de comprobante asociado:</strong> {0}</p>",
                        HttpUtility.HtmlEncode(CurrencyFormatter.Format(montoAsociado.Importe, monedaCodigo)));
                }
            }

            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds at most one card. Its fields are every voucher's number, date and amount,
        /// followed by the motive. If no field was produced, an empty list is returned.
        /// </summary>
        private static IReadOnlyList<ComprobanteA4Moderno.Tarjeta> ConstruirTarjetaAsociadosModerna(NotaPdfMetadata? metadata)
        {
            if (metadata == null)
                return Array.Empty<ComprobanteA4Moderno.Tarjeta>();

            var asociados = metadata.ComprobantesAsociadosLista;
            var montosAsociados = metadata.ComprobantesAsociadosMontosLista
                .GroupBy(m => (m.Tipo, m.PuntoVenta, m.Numero))
                .ToDictionary(g => g.Key, g => g.First());
            var campos = new List<ComprobanteA4Moderno.Campo>();
            for (int i = 0; i < asociados.Count; i++)
            {
                var asociado = asociados[i];
                string descripcionAsociado = string.IsNullOrWhiteSpace(asociado.TipoDescripcion)
                    ? AfipNotaHelper.ObtenerDescripcionComprobante(asociado.TipoCbte)
                    : asociado.TipoDescripcion;
                // The index suffix appears only with two or more vouchers. For example, the second
                // voucher's fields become "Comprobante 2", "Fecha 2" and "Importe 2".
                string indice = asociados.Count <= 1 ? string.Empty : " " + (i + 1).ToString(CultureInfo.InvariantCulture);
                // This card pads the point of sale to five digits, so point of sale 3 shows as
                // 00003, while the HTML builders use four.
                campos.Add(new ComprobanteA4Moderno.Campo("Comprobante" + indice, $"{descripcionAsociado} {asociado.PuntoVenta:D5}-{asociado.Numero:D8}"));
                if (asociado.Fecha.HasValue) campos.Add(new ComprobanteA4Moderno.Campo("Fecha" + indice, asociado.Fecha.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
                // Amounts here go through the template's own Moneda formatter with the raw
                // currency id, not through CurrencyFormatter.
                if (montosAsociados.TryGetValue((asociado.TipoCbte, asociado.PuntoVenta, asociado.Numero), out var montoAsociado))
                    campos.Add(new ComprobanteA4Moderno.Campo("Importe" + indice, ComprobanteA4Moderno.Moneda(montoAsociado.Importe, metadata.MonedaIdEfectiva)));
            }
            if (!string.IsNullOrWhiteSpace(metadata.Motivo))
                campos.Add(new ComprobanteA4Moderno.Campo("Motivo", metadata.Motivo.Trim()));
            if (campos.Count == 0)
                return Array.Empty<ComprobanteA4Moderno.Tarjeta>();
            string titulo = asociados.Count > 1 ? "Comprobantes asociados" : "Comprobante asociado";
            // When there are no vouchers but a motive exists, the card is titled "Motivo" instead
            // of a voucher title.
            return new[] { new ComprobanteA4Moderno.Tarjeta(asociados.Count == 0 ? "Motivo" : titulo, campos, false, false) };
        }

        /// <summary>
        /// Joins name, address and the phone, email and website settings with " · ", skipping blank
        /// parts. Each part is trimmed and has Environment.NewLine replaced by a space, so a
        /// multi-line address stays on one line.
        /// </summary>
        private static string ContactoNegocio(string nombre, string domicilio)
            => string.Join(" · ", new[] { nombre, domicilio, Properties.Settings.Default.BusinessPhone,
                Properties.Settings.Default.BusinessEmail, Properties.Settings.Default.BusinessWebsite }
                .Where(parte => !string.IsNullOrWhiteSpace(parte)).Select(parte => parte.Trim().Replace(Environment.NewLine, " ")));
        /// <summary>
        /// Returns null when the CUIT is missing, zero or negative. An 11-digit value is split
        /// 2-8-1, so 20123456784 becomes "20-12345678-4". Any other length is returned as bare
        /// digits.
        /// </summary>
        private static string? FormatearCuit(long? cuit)
        {
            if (!cuit.HasValue || cuit.Value <= 0)
            {
                return null;
            }

            string digits = Math.Abs(cuit.Value).ToString(CultureInfo.InvariantCulture);

            if (digits.Length == 11)
            {
                // Formato estándar de CUIT: 20-12345678-4
                return $"{digits.Substring(0, 2)}-{digits.Substring(2, 8)}-{digits[^1]}";
            }

            return digits;
        }

        /// <summary>
        /// Maps the receptor document type to its label. Any other code, including null, falls back
        /// to "Documento".
        /// </summary>
        private static string DescribirDocumentoAfip(int? tipo)
        {
            return tipo switch
            {
                80 => "CUIT",
                86 => "CUIL",
                96 => "DNI",
                99 => "Cons. Final",
                _ => "Documento"
            };
        }

        /// <summary>
        /// Works like the fiscal path but defaults to one copy and builds all copies' HTML before
        /// rendering. The rendered bytes are written to pathPdf only after a renderer succeeds.
        /// </summary>
        public static void GenerarNoFiscalA4Pdf(IEnumerable<VentaItem> items,IConfirmarVentaData datos,decimal total,string pathPdf,
            decimal descuentoGlobal,decimal recargoGlobal,string moneda,decimal tasa,DateTime fechaEmision,string ticketId,int copias = 1,NotaPdfMetadata? notaMetadata = null,bool itemsEnMonedaDestino = false,string? encabezadoPersonalizado = null ,string? barcodePayload = null,string? barcodeCaption = null)
        {
            ArgumentNullException.ThrowIfNull(datos);
            _ = CurrencyFormatter.GetDisplayCode(moneda);
            // The rate passed in is replaced by the helper's result before any HTML is built, so
            // every copy uses the same adjusted rate.
            tasa = SaleAmountsHelper.HistoricalRate(moneda, tasa);

            var tmpDir = Path.Combine(Path.GetTempPath(), "prirato_html");
            Directory.CreateDirectory(tmpDir);
            var labels = new[] { "ORIGINAL", "DUPLICADO", "TRIPLICADO" };
            int copiasAImprimir = Math.Clamp(copias, 1, labels.Length);
            // The design is fixed to the non-fiscal one, so the local function and the
            // alternative-copy selection below always receive this value.
            var disenoElegido = ComprobanteA4Diseno.NoFiscal;
            // One HTML page per printed copy, each labelled ORIGINAL, DUPLICADO or TRIPLICADO.
            IReadOnlyList<string> ArmarCopiasHtmlNoFiscal(DisenoComprobanteA4 diseno)
                => labels.Take(copiasAImprimir)
                    .Select(etiqueta => GenerarNoFiscalA4Html(items, datos, total, descuentoGlobal, recargoGlobal, moneda, tasa,
                        fechaEmision, ticketId, etiqueta, notaMetadata, itemsEnMonedaDestino, encabezadoPersonalizado,
                        barcodePayload, barcodeCaption, diseno))
                    .ToList();
            var copiasHtml = ArmarCopiasHtmlNoFiscal(disenoElegido);
            // Chromium renders the prepared copies. The NReco path asks
            // CopiasParaGeneradorAlternativo which copies to use. Because the design here is not
            // Clasico, that call returns the HTML copies it was given, and the page-wrapping
            // delegate is never invoked.
            var pdfBytes = GenerarNoFiscalA4PdfConFallback(
                copiasHtml,
                htmlCopies => GenerarPdfA4ConChromium(copiasHtml, tmpDir),
                htmlCopies => GenerarPdfA4ConNReco(CopiasParaGeneradorAlternativo(
                    disenoElegido,
                    htmlCopies,
                    () => copiasHtml.Select(BuildNcrPageDocument).ToArray())));
            File.WriteAllBytes(pathPdf, pdfBytes);
        }

        /// <summary>
        /// The alternative renderer needs a whole page document; an HTML fragment is wrapped in one.
        /// </summary>
        private static string BuildNcrPageDocument(string html)
        {
            // Any input that already contains "<html", matched case-insensitively, is passed
            // through unchanged. Other input is wrapped in a UTF-8 page, and null becomes an empty
            // body because concatenating null yields an empty string.
            if (html != null && html.Contains("<html", StringComparison.OrdinalIgnoreCase))
                return html;
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" + html + "</body></html>";
        }

        /// <summary>
        /// The classic copies are built lazily: the delegate runs only when the design is Clasico,
        /// and otherwise the given copies are returned as they are.
        /// </summary>
        internal static IReadOnlyList<string> CopiasParaGeneradorAlternativo(
            DisenoComprobanteA4 disenoElegido,
            IReadOnlyList<string> copias,
            Func<IReadOnlyList<string>> copiasClasicas)
        {
            return disenoElegido == DisenoComprobanteA4.Clasico ? copiasClasicas() : copias;
        }

        /// <summary>
        /// Renders with Chromium first. Only exceptions that IsChromiumDriverException accepts
        /// trigger the NReco attempt; any other Chromium failure propagates unchanged. If NReco
        /// also throws, both failures are wrapped in one AggregateException inside an
        /// InvalidOperationException.
        /// </summary>
        internal static byte[] GenerarNoFiscalA4PdfConFallback(
            IReadOnlyList<string> htmlCopies,
            Func<IReadOnlyList<string>, byte[]> renderWithChromium,
            Func<IReadOnlyList<string>, byte[]> renderWithNReco)
        {
            ArgumentNullException.ThrowIfNull(htmlCopies);
            ArgumentNullException.ThrowIfNull(renderWithChromium);
            ArgumentNullException.ThrowIfNull(renderWithNReco);

            try
            {
                return renderWithChromium(htmlCopies);
            }
            catch (Exception driverFailure) when (IsChromiumDriverException(driverFailure))
            {
                // The fallback is logged before NReco runs, recording the browser exception type,
                // the number of copies and the renderer used, so the log entry exists even when
                // NReco also fails.
                AppLog.Info(
                    "Ventas",
                    "NoFiscalA4NRecoFallback",
                    "Chrome y Edge no pudieron generar el comprobante A4; se intentará con el generador alternativo.",
                    operacionId: "FALLBACK",
                    extra: new Dictionary<string, string?>
                    {
                        ["BrowserFailureType"] = driverFailure.GetType().FullName,
                        ["CopyCount"] = htmlCopies.Count.ToString(CultureInfo.InvariantCulture),
                        ["FallbackRenderer"] = "NReco.PdfGenerator/wkhtmltopdf"
                    });

                try
                {
                    return renderWithNReco(htmlCopies);
                }
                catch (Exception nRecoFailure)
                {
                    throw new InvalidOperationException(
                        "No se pudo generar el comprobante no fiscal A4 con Chrome, Edge ni con el generador alternativo.",
                        new AggregateException(driverFailure, nRecoFailure));
                }
            }
        }
    }
}
