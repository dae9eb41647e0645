/*
 * Builds the HTML for an A4 non-fiscal receipt, or a credit or debit note, from the sale items and
 * the confirmation data. It also holds helpers for starting a Chromium browser driver: finding the
 * driver through Selenium Manager, finding a Chrome executable, and turning driver start failures
 * into Spanish messages for the user. GenerarNoFiscalA4Html first works out the title, amounts,
 * customer fields and numbering. It then either hands them to ComprobanteA4Moderno or fills the
 * placeholders of the NoFiscalA4Template.html file. Item rows for both layouts come from
 * CalcularFilasItemsNoFiscalA4. Both layouts read the global Settings.Default and
 * PdfHelper.MostrarDatosFiscales, which decides whether fiscal data such as the letter and the VAT
 * condition is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.Win32;
using MySqlConnector;
using Newtonsoft.Json;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Edge;
using OpenQA.Selenium.Support.UI;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public static partial class HtmlInvoiceHelper
    {
        /// <summary>
        /// Asks Selenium Manager for the driver matching the named browser and returns the driver
        /// path, but only when that path exists on disk. The browser version and executable path
        /// are sent only when they are not blank. A null result, a blank path or a path missing on
        /// disk all end in a WebDriverException that names the browser, so callers get a driver
        /// error type in every failure case.
        /// </summary>
        private static string ResolveDriverViaSeleniumManager(string browserName, string browserVersion, string browserBinary)
        {
            var opciones = new OpenQA.Selenium.Manager.BrowserDiscoveryOptions();

            // A blank version leaves the discovery option at its default instead of sending an
            // empty string.
            if (!string.IsNullOrWhiteSpace(browserVersion))
            {
                opciones.BrowserVersion = browserVersion;
            }

            if (!string.IsNullOrWhiteSpace(browserBinary))
            {
                opciones.BrowserPath = browserBinary;
            }

            // Selenium Manager resolves (and downloads when needed) the driver for this browser
            // version; the call is synchronous here because the callers build the driver inline.
            var resultado = OpenQA.Selenium.Manager.SeleniumManager
                .DiscoverBrowserAsync(browserName, opciones, System.Threading.CancellationToken.None)
                .GetAwaiter().GetResult();
            // The null-conditional access makes a null discovery result fall through to the throw
            // below instead of raising a NullReferenceException.
            var path = resultado?.DriverPath;
            // Checking File.Exists treats a reported path that is not on disk the same as no path
            // at all.
            if (!string.IsNullOrWhiteSpace(path) &&
                File.Exists(path))
            {
                return path;
            }

            throw new WebDriverException($"Selenium Manager no devolvió un controlador válido para '{browserName}'.");
        }

        /// <summary>
        /// Returns true on every platform other than Windows NT. On Windows NT it returns true only
        /// from major version 10 up, so Windows 7 (reported as 6.1) gets false. This matches the
        /// user message below saying automatic download does not work on Windows 7.
        /// </summary>
        private static bool SupportsSeleniumManager()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return true;
            }

            return Environment.OSVersion.Version.Major >= 10;
        }

        /// <summary>
        /// Only checks that the driver-path override variable is set and not blank; it does not
        /// check that the folder or file exists.
        /// </summary>
        private static bool HasCustomDriverOverride() =>
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PRIRATO_DRIVER_PATH"));

        /// <summary>
        /// A retry is suggested only when the message contains both "only supports" and "version",
        /// ignoring case. That is the shape of a driver/browser version mismatch message such as
        /// "only supports Chrome version 120"; any other driver error returns false.
        /// </summary>
        private static bool ShouldRetryWithSeleniumManager(WebDriverException ex)
        {
            var message = ex.Message;
            return message.Contains("only supports", StringComparison.OrdinalIgnoreCase)
                && message.Contains("version", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks for the Chrome executable in three stages and stops at the first candidate that
        /// TryResolveChromeBinaryCandidate accepts. The stages are: environment variables that name
        /// the executable, install folders with the standard Google\Chrome\Application\chrome.exe
        /// suffix, and then each PATH entry.
        /// </summary>
        private static bool TryResolveChromeBinary(out string? chromeBinary)
        {
            // The out parameter must be assigned before any return; each later candidate check
            // writes it again.
            chromeBinary = null;

            // Order sets the priority: the application-specific variable comes before the two
            // generic ones. Unset variables are null and are passed to the candidate check as they
            // are.
            var envCandidates = new[]
            {
                Environment.GetEnvironmentVariable("PRIRATO_CHROME_PATH"),
                Environment.GetEnvironmentVariable("CHROME_BINARY"),
                Environment.GetEnvironmentVariable("GOOGLE_CHROME_BIN")
            };

            foreach (var candidate in envCandidates)
            {
                if (TryResolveChromeBinaryCandidate(candidate, out chromeBinary))
                {
                    return true;
                }
            }

            // These are machine-wide program folders, their 32- and 64-bit variants, and the
            // per-user local application data folder where per-user installs live. Duplicate
            // entries only lead to the same path being checked again.
            var basePaths = new List<string?>
            {
                Environment.GetEnvironmentVariable("PRIRATO_CHROME_DIR"),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetEnvironmentVariable("ProgramW6432"),
                Environment.GetEnvironmentVariable("ProgramFiles")
            };

            foreach (var basePath in basePaths)
            {
                // Unset variables and empty folder results are skipped; Path.Combine with a blank
                // base would produce a relative path that depends on the working directory.
                if (string.IsNullOrWhiteSpace(basePath))
                {
                    continue;
                }

                // For example, a base of C:\Program Files becomes C:\Program
                // Files\Google\Chrome\Application\chrome.exe.
                var candidate = Path.Combine(basePath, "Google", "Chrome", "Application", "chrome.exe");
                if (TryResolveChromeBinaryCandidate(candidate, out chromeBinary))
                {
                    return true;
                }
            }

            // fall back to whatever chrome.exe the current process PATH can resolve
            var pathVariable = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrWhiteSpace(pathVariable))
            {
                // PATH is split on the platform separator (';' on Windows), with empty segments
                // dropped. Each entry is trimmed before chrome.exe is appended, so stray spaces
                // around the separators do not break the lookup.
                var pathEntries = pathVariable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
                foreach (var entry in pathEntries)
                {
                    var candidate = Path.Combine(entry.Trim(), "chrome.exe");
                    if (TryResolveChromeBinaryCandidate(candidate, out chromeBinary))
                    {
                        return true;
                    }
                }
            }

            // Reached only after all three stages found no accepted candidate.
            return false;
        }

        /// <summary>
        /// Groups the two exception types that a Chromium driver start can throw, so callers can
        /// catch both with one filter.
        /// </summary>
        private static bool IsChromiumDriverException(Exception ex) =>
            ex is WebDriverException or InvalidOperationException;

        /// <summary>
        /// A WebDriverException is returned unchanged. Any other exception is wrapped with its own
        /// message and kept as the inner exception, so the message checks below still see the
        /// original text.
        /// </summary>
        private static WebDriverException UnwrapChromiumDriverException(Exception ex) =>
            ex as WebDriverException ?? new WebDriverException(ex.Message, ex);

        /// <summary>
        /// Picks a Spanish message for the user by matching substrings in the primary error and the
        /// optional secondary error, which the detail text labels as the Edge error. The branches
        /// are checked in order: joint failure of both browsers, version mismatch, missing Chrome
        /// executable, Selenium Manager failure, and a general fallback. The result reads friendly
        /// text + " Detalle técnico: " + technical message. Its inner exception is the secondary
        /// error when there is one, otherwise the primary.
        /// </summary>
        internal static InvalidOperationException CreateChromiumDriverFriendlyException(WebDriverException primary, WebDriverException? secondary)
        {
            var primaryMessage = primary.Message;
            string friendly;

            // When both browsers failed, this branch handles it unless Chrome's executable was
            // simply missing. That case goes to its own branch below, which can also tell whether
            // Edge was missing.
            if (secondary != null && !IsMissingChromeBinary(primary))
            {
                // A version mismatch reported by either browser selects the incompatibility text;
                // any other joint failure gets the general "neither browser could start" text.
                if (primaryMessage.Contains("only supports Chrome version", StringComparison.OrdinalIgnoreCase) ||
                    primaryMessage.Contains("only supports Microsoft Edge version", StringComparison.OrdinalIgnoreCase) ||
                    secondary.Message.Contains("only supports Chrome version", StringComparison.OrdinalIgnoreCase) ||
                    secondary.Message.Contains("only supports Microsoft Edge version", StringComparison.OrdinalIgnoreCase))
                {
                    friendly = "No se pudo iniciar Chrome ni Microsoft Edge porque el controlador no es compatible con el navegador instalado. Actualizá el navegador o reiniciá PRIRATO con conexión para preparar el controlador correcto.";
                }
                else
                {
                    friendly = "No se pudo iniciar Google Chrome ni Microsoft Edge para generar el comprobante. Cerrá y volvé a abrir PRIRATO e intentá nuevamente; si el problema continúa, revisá Ajustes > Periféricos > Preparar generador de PDF.";
                }

                // The Edge message is added to the technical detail after " | Error Edge: " so
                // both causes stay visible.
                primaryMessage = $"{primaryMessage} | Error Edge: {secondary.Message}";
            }
            else if (primaryMessage.Contains("only supports Chrome version", StringComparison.OrdinalIgnoreCase) ||
                     primaryMessage.Contains("only supports Microsoft Edge version", StringComparison.OrdinalIgnoreCase))
            {
                // Reached when there is no secondary error, or when Chrome's executable was
                // missing. Here only the primary message decides whether the cause is a version
                // mismatch.
                friendly = "No se pudo iniciar el generador de PDF porque la versión del controlador del navegador es incompatible con el navegador instalado. Actualizá el navegador o reiniciá la aplicación con conexión a Internet para que descargue la versión correcta del controlador.";
            }
            else if (IsMissingChromeBinary(primary))
            {
                // Chrome is missing and Edge was not tried, so the text suggests Edge as an
                // alternative.
                if (secondary == null)
                {
                    friendly = "No se encontró la instalación de Google Chrome necesaria para generar el PDF. Verificá que esté instalado o disponé de Microsoft Edge actualizado e intentá nuevamente.";
                }
                else if (IsMissingEdgeBinary(secondary))
                {
                    // Both executables are missing, so the text asks the user to install either
                    // browser.
                    friendly = "No se detectó una instalación compatible de Google Chrome ni de Microsoft Edge para generar el PDF. Instalá alguno de esos navegadores (versión Chromium) y volvé a intentarlo.";
                }
                else
                {
                    // Edge failed for a reason other than a missing executable, so its message is
                    // added to the technical detail in this sub-branch as well.
                    friendly = "No se encontró Google Chrome para generar el PDF y, al intentar usar Microsoft Edge, ocurrió un error adicional. Revisá la instalación de alguno de esos navegadores y volvé a intentarlo.";
                    primaryMessage = $"{primaryMessage} | Error Edge: {secondary.Message}";
                }
            }
            else if (primaryMessage.Contains("selenium manager", StringComparison.OrdinalIgnoreCase) ||
                     primaryMessage.Contains("selenium-manager", StringComparison.OrdinalIgnoreCase))
            {
                // Matches only when no earlier branch did and the primary message mentions
                // Selenium Manager in either spelling. The text tells the user how to place the
                // driver by hand, because automatic download failed and the fallback download
                // failed too.
                friendly = "No se pudo preparar el generador de PDF: la aplicación no encontró ni pudo descargar el controlador del navegador (ChromeDriver o MSEdgeDriver) y la descarga automática de respaldo también falló en este equipo. " +
                           "Podés resolverlo copiando el archivo del controlador junto a PRIRATO o dentro de la carpeta «Drivers» (o indicando esa carpeta en la variable PRIRATO_DRIVER_PATH) y volviendo a intentar. " +
                           "En Windows 7 el archivo siempre tiene que estar presente, porque la descarga automática no está soportada. " +
                           "El comprobante ya quedó guardado: reimprimilo desde Informes > Historial cuando el generador esté disponible. " +
                           "Desde Ajustes > Periféricos podés usar «Preparar generador de PDF» para reintentar la descarga.";
            }
            else
            {
                // Fallback for any primary error not matched above.
                friendly = "No se pudo iniciar el generador de PDF basado en navegadores Chromium. Revisá tu conexión a Internet y la instalación de Google Chrome o Microsoft Edge antes de reintentar.";
            }

            // Preferring the secondary error as the inner exception keeps the last attempt's
            // stack, while the message still carries the primary detail.
            return new InvalidOperationException($"{friendly} Detalle técnico: {primaryMessage}", secondary ?? (Exception)primary);
        }

        /// <summary>
        /// Any one of three substrings counts as a missing Chrome executable, ignoring case. The
        /// "chrome.exe" check matches any message that names the executable, not only not-found
        /// messages.
        /// </summary>
        private static bool IsMissingChromeBinary(WebDriverException ex)
        {
            var message = ex.Message;
            return message.Contains("cannot find Chrome binary", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Chrome executable", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("chrome.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Needs "msedge" together with either "cannot find" or "no such file". For example,
        /// "cannot find msedge binary" gives true, while "msedge crashed" gives false.
        /// </summary>
        private static bool IsMissingEdgeBinary(WebDriverException ex)
        {
            var message = ex.Message;
            return message.Contains("msedge", StringComparison.OrdinalIgnoreCase) &&
                   (message.Contains("cannot find", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("no such file", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the whole receipt HTML. Throws ArgumentNullException for null data or items.
        /// File.ReadAllText throws if the template file is missing, and the template is read even
        /// when the modern layout is returned. Amounts are converted into the display currency
        /// unless itemsEnMonedaDestino says the items already use it. A null diseno uses the
        /// non-fiscal default design.
        /// </summary>
        public static string GenerarNoFiscalA4Html(
            IEnumerable<VentaItem> items,
            IConfirmarVentaData datos,
            decimal total,
            decimal descuentoGlobal,
            decimal recargoGlobal,
            string moneda,
            decimal tasa,
            DateTime fechaEmision,
            string ticketId,
            string copiaEtiqueta,
            NotaPdfMetadata? notaMetadata = null,
            bool itemsEnMonedaDestino = false,
            string? encabezadoPersonalizado = null,
            string? barcodePayload = null,
            string? barcodeCaption = null,
            DisenoComprobanteA4? diseno = null)
        {
            if (datos == null) throw new ArgumentNullException(nameof(datos));
            if (items == null) throw new ArgumentNullException(nameof(items));

            _ = CurrencyFormatter.GetDisplayCode(moneda);
            // From here on, every conversion uses the rate returned by
            // SaleAmountsHelper.HistoricalRate, not the rate the caller passed in.
            tasa = SaleAmountsHelper.HistoricalRate(moneda, tasa);

            var templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "NoFiscalA4Template.html");
            // The branding footer is swapped in first, right after the template is read as UTF-8,
            // before any of the other placeholder replacements below.
            var template = File.ReadAllText(templatePath, Encoding.UTF8)
                .Replace("{PRIRATO_BRANDING}", PrintBranding.HtmlFooter("nf-generated"));

            var tipoNota = notaMetadata?.TipoNota ?? AfipNotaTipo.Ninguna;
            // The letter is shown only when fiscal data display is on. A note's own letter takes
            // priority over the sale's TipoCbte. For example, Letra "B" with fiscal display on
            // gives "B"; with it off, the result is empty even though a letter exists.
            var principalComprobante = !string.IsNullOrWhiteSpace(notaMetadata?.Letra)
                ? (PdfHelper.MostrarDatosFiscales ? notaMetadata!.Letra! : string.Empty)
                : (PdfHelper.MostrarDatosFiscales && !string.IsNullOrWhiteSpace(datos.TipoCbte) ? datos.TipoCbte! : string.Empty);

            // A custom header always wins. Otherwise credit and debit notes get their title plus
            // the letter, and Trim removes the trailing space when the letter is empty ("NOTA DE
            // CRÉDITO " becomes "NOTA DE CRÉDITO"). Every other note type, including Ninguna, gets
            // "COMPROBANTE NO FISCAL".
            var tituloBase = !string.IsNullOrWhiteSpace(encabezadoPersonalizado)
                ? encabezadoPersonalizado!.ToUpperInvariant()
                : tipoNota switch
                {
                    AfipNotaTipo.Credito => $"NOTA DE CRÉDITO {principalComprobante}".Trim(),
                    AfipNotaTipo.Debito => $"NOTA DE DÉBITO {principalComprobante}".Trim(),
                    _ => "COMPROBANTE NO FISCAL"
                };
            // The uppercase title serves as both the browser tab title and the printed heading.
            var tituloPrincipal = tituloBase.ToUpperInvariant();
            var documentTitle = tituloPrincipal;

            // The items are put into a list once because they are walked several times: rows,
            // discount, surcharge, subtotal and the modern rows.
            var itemsList = items.ToList();
            var filasItems = GenerarFilasItemsNoFiscalA4(itemsList, moneda, tasa, itemsEnMonedaDestino);
            var itemsHeader = "<th>Cantidad</th><th>Descripción</th><th>Precio Unit.</th><th>Subtotal</th>";

            // A positive global discount replaces the discount items. Otherwise each discount
            // item's total is rounded away from zero and summed as an absolute value. For example,
            // items of -10.005 and -5 give 10.01 + 5 = 15.01, still in the items' currency until
            // converted below.
            var descuentoCalculado = descuentoGlobal > decimal.Zero
                ? decimal.Round(descuentoGlobal, 2, MidpointRounding.AwayFromZero)
                : itemsList.Where(EsItemDescuento).Sum(it => Math.Abs(decimal.Round(it.Total, 2, MidpointRounding.AwayFromZero)));

            // Surcharge items add only their positive rounded totals; a negative surcharge item
            // counts as zero instead of lowering the sum.
            var recargoCalculado = recargoGlobal > decimal.Zero
                ? decimal.Round(recargoGlobal, 2, MidpointRounding.AwayFromZero)
                : itemsList.Where(EsItemRecargo).Sum(it => Math.Max(decimal.Zero, decimal.Round(it.Total, 2, MidpointRounding.AwayFromZero)));

            // The gross subtotal leaves out discount and surcharge items, so they are not counted
            // twice when added back as separate rows. The sum is converted to the display currency
            // with 2 decimals.
            var brutoItems = CurrencyHelper.SumConvertedAmounts(
                itemsList.Where(it => !EsItemDescuento(it) && !EsItemRecargo(it)).Select(it => it.Total),
                moneda,
                tasa,
                2,
                itemsEnMonedaDestino);

            // Conversion runs only for positive amounts; zero stays zero and later hides the row.
            var descuentoMostrado = descuentoCalculado > decimal.Zero
                ? ConvertirMoneda(descuentoCalculado, moneda, tasa, itemsEnMonedaDestino)
                : decimal.Zero;
            var recargoMostrado = recargoCalculado > decimal.Zero
                ? ConvertirMoneda(recargoCalculado, moneda, tasa, itemsEnMonedaDestino)
                : decimal.Zero;

            // Clamped so the total never goes negative. For example, gross 100, discount 15.01 and
            // surcharge 5 give 89.99.
            var totalContexto = Math.Max(decimal.Zero, brutoItems - descuentoMostrado + recargoMostrado);

            // The issuer fields from the confirmation data are passed before the stored settings,
            // so per-document values come first.
            var emisorRazon = FirstNonEmpty(datos.EmisorBusinessName, Settings.Default.BusinessName);
            var emisorDomicilio = FirstNonEmpty(datos.EmisorBusinessAddress, Settings.Default.BusinessAddress);
            // The logo set for non-fiscal notes takes priority over the general business logo.
            var logoNoFiscalPath = !string.IsNullOrWhiteSpace(Settings.Default.NotasNoFiscalesLogoPath)
                ? Settings.Default.NotasNoFiscalesLogoPath!
                : Settings.Default.BusinessLogoPath;

            var logoDataUri = string.Empty;
            // The logo is embedded only if the file exists. Its bytes are inlined as base64 with a
            // PNG type whatever the file's real format, so the HTML needs no external file.
            if (!string.IsNullOrWhiteSpace(logoNoFiscalPath) && File.Exists(logoNoFiscalPath))
            {
                var bytes = File.ReadAllBytes(logoNoFiscalPath);
                var base64 = Convert.ToBase64String(bytes);
                logoDataUri = $"<img src='data:image/png;base64,{base64}' alt='Logo' />";
            }

            // A blank customer name or VAT condition shows as "Consumidor Final".
            var clienteRazon = string.IsNullOrWhiteSpace(datos.RazonSocialReceptor) ? "Consumidor Final" : datos.RazonSocialReceptor;
            var condicionIva = string.IsNullOrWhiteSpace(datos.CondicionIvaReceptorSeleccionada) ? "Consumidor Final" : datos.CondicionIvaReceptorSeleccionada;
            var tipoDocEtiqueta = MapearEtiquetaDocumento(datos.TipoDocReceptorSeleccionado);
            var docCliente = NormalizarDocumentoValor(datos.NroDocReceptor, datos.TipoDocReceptorSeleccionado);
            // The template shows "Sin informar" for a blank address; the modern layout further
            // down passes an empty string instead.
            var domicilio = string.IsNullOrWhiteSpace(datos.DomicilioReceptor) ? "Sin informar" : datos.DomicilioReceptor!;

            var clienteNombreBlock = ConstruirCampoClienteA4Html("nf-customer-name nf-grid-right", "Nombre / Razón soc.", clienteRazon);
            var clienteDocBlock = ConstruirCampoClienteA4Html("nf-customer-doc nf-grid-left", tipoDocEtiqueta, docCliente);
            // The VAT condition block is left out entirely when fiscal data display is off.
            var clienteIvaBlock = !PdfHelper.MostrarDatosFiscales
                ? string.Empty
                : ConstruirCampoClienteA4Html("nf-customer-iva nf-grid-left", "Condición frente al IVA", condicionIva);
            var clienteDomicilioBlock = ConstruirCampoClienteA4Html("nf-customer-address", "Domicilio", domicilio);

            // Credit and debit notes change the seller label to "Hecha por", as do quotes.
            var esNotaAsociable = tipoNota == AfipNotaTipo.Credito || tipoNota == AfipNotaTipo.Debito;

            // The sale's internal number is preferred over ticketId; if both are blank the result
            // is empty.
            var numeroCompleto = !string.IsNullOrWhiteSpace(datos.NumeroInterno)
                ? datos.NumeroInterno!
                : !string.IsNullOrWhiteSpace(ticketId) ? ticketId! : string.Empty;
            var notaNumero = !string.IsNullOrWhiteSpace(notaMetadata?.NumeroInterno) ? notaMetadata!.NumeroInterno!.Trim() : string.Empty;
            var numeroPrincipalLabel = "N° Interno";
            // The note's own number comes first, then the sale number, then "-" as a visible
            // placeholder. The modern layout turns "-" back into an empty value.
            var numeroPrincipalValor = !string.IsNullOrWhiteSpace(notaNumero)
                ? notaNumero
                : !string.IsNullOrWhiteSpace(numeroCompleto) ? numeroCompleto : "-";

            var comprobanteAsociadoBlock = ConstruirComprobantesAsociadosResumenHtml(notaMetadata);

            var monedaMostrar = ObtenerMonedaMostrar(moneda);
            var monedaMostrarHtml = HttpUtility.HtmlEncode(monedaMostrar);
            var subtotalSinIva = FormatearMoneda(brutoItems, moneda);
            var totalConIva = FormatearMoneda(totalContexto, moneda);
            var descuentoValor = FormatearMoneda(descuentoMostrado, moneda);
            var recargoValor = FormatearMoneda(recargoMostrado, moneda);
            var subtotalHtml = HttpUtility.HtmlEncode(subtotalSinIva);

            // The customer's balance in favour is converted into the display currency. A positive
            // value changes the final label to "A PAGAR:" and adds two extra summary rows.
            var saldoFavorAplicado = ConvertirMoneda(datos.SaldoFavor, moneda, tasa, itemsEnMonedaDestino);
            var saldoFavorEtiqueta = saldoFavorAplicado > decimal.Zero ? "Saldo a favor aplicado:" : "Saldo a Favor:";
            var saldoFavorRow = saldoFavorAplicado > decimal.Zero
                ? $"<div class='nf-summary-row'><span>{saldoFavorEtiqueta}</span><span>-{HttpUtility.HtmlEncode(FormatearMoneda(saldoFavorAplicado, moneda))} {monedaMostrarHtml}</span></div>"
                : string.Empty;

            // The amount to pay is clamped at zero. For example, a total of 89.99 with a balance
            // in favour of 100 gives 0.
            var totalSinSaldoFavor = Math.Max(decimal.Zero, totalContexto - saldoFavorAplicado);
            var totalSaldoValor = HttpUtility.HtmlEncode(FormatearMoneda(totalSinSaldoFavor, moneda));
            // The total before the balance is shown only when a balance was applied, so the reader
            // sees both the operation total and what remains to pay.
            var totalOperacionRow = saldoFavorAplicado > decimal.Zero
                ? $"<div class='nf-summary-row'><span>Total de la operación:</span><span>{HttpUtility.HtmlEncode(FormatearMoneda(totalContexto, moneda))} {monedaMostrarHtml}</span></div>"
                : string.Empty;
            var summaryTotalLabel = saldoFavorAplicado > decimal.Zero ? "A PAGAR:" : "Total:";

            var descuentoRow = descuentoMostrado > decimal.Zero
                ? $"<div class='nf-summary-row'><span>Descuentos:</span><span>-{HttpUtility.HtmlEncode(descuentoValor)} {monedaMostrarHtml}</span></div>"
                : string.Empty;

            var recargoRow = recargoMostrado > decimal.Zero
                ? $"<div class='nf-summary-row'><span>Recargos:</span><span>{HttpUtility.HtmlEncode(recargoValor)} {monedaMostrarHtml}</span></div>"
                : string.Empty;

            // Row order: subtotal, discounts, surcharges, operation total, balance applied, then
            // the final total. Empty rows add nothing.
            var summaryBlock = "<div class='nf-summary'>" +
                              $"<div class='nf-summary-row'><span>Subtotal:</span><span>{subtotalHtml} {monedaMostrarHtml}</span></div>" +
                              descuentoRow +
                              recargoRow +
                              totalOperacionRow +
                              saldoFavorRow +
                              $"<div class='nf-summary-total'><span>{summaryTotalLabel}</span><span>{totalSaldoValor} {monedaMostrarHtml}</span></div>" +
                              "</div>";

            var signatureBlock = "<div class='nf-signature'><div>Firma</div><div>Aclaración</div></div>";

            // In a .NET custom format, '/' becomes the current culture's date separator, so the
            // printed separator depends on the machine's culture.
            var fechaEmisionStr = fechaEmision.ToString("dd/MM/yyyy HH:mm");

            // The custom legend is HTML-encoded so user text cannot inject markup.
            var notaLeyenda = string.IsNullOrWhiteSpace(notaMetadata?.LeyendaPersonalizada) ? string.Empty : "<div class='nf-custom-legend'>" + HttpUtility.HtmlEncode(notaMetadata!.LeyendaPersonalizada!) + "</div>";

            var barcodeSection = BuildPresupuestoBarcodeSection(barcodePayload, barcodeCaption);
            var vendedorNormalizado = string.IsNullOrWhiteSpace(datos.VendedorNombre) ? "Sin datos" : datos.VendedorNombre!.Trim();
            // The seller line appears only when the data asks for it, with "Hecha por" for notes
            // and quotes and "Vendido por" otherwise.
            var vendedorBloque = datos.MostrarVendedorEnComprobante
                ? $"<p><strong>{HttpUtility.HtmlEncode(((esNotaAsociable || datos.EsPresupuesto ? "Hecha por" : "Vendido por")))}:</strong> {HttpUtility.HtmlEncode(vendedorNormalizado)}</p>"
                : string.Empty;

            // The modern design returns here. The placeholder template, already read and branded
            // above, is then not used.
            if ((diseno ?? ComprobanteA4Diseno.NoFiscal) == DisenoComprobanteA4.Moderno)
            {
                // These lines repeat the summary rows for the modern layout; the final total is
                // passed separately in Total.
                var totalesModernos = new List<ComprobanteA4Moderno.LineaTotal>
                {
                    new("Subtotal", ComprobanteA4Moderno.Moneda(brutoItems, moneda))
                };
                if (descuentoMostrado > decimal.Zero)
                {
                    totalesModernos.Add(new("Descuentos", "- " + ComprobanteA4Moderno.Moneda(descuentoMostrado, moneda)));
                }
                if (recargoMostrado > decimal.Zero)
                {
                    totalesModernos.Add(new("Recargos", ComprobanteA4Moderno.Moneda(recargoMostrado, moneda)));
                }
                if (saldoFavorAplicado > decimal.Zero)
                {
                    totalesModernos.Add(new("Total de la operación", ComprobanteA4Moderno.Moneda(totalContexto, moneda)));
                    totalesModernos.Add(new("Saldo a favor aplicado", "- " + ComprobanteA4Moderno.Moneda(saldoFavorAplicado, moneda)));
                }

                // The "-" placeholder becomes an empty number for the modern layout.
                var datosModernos = new List<ComprobanteA4Moderno.Campo>
                {
                    new(numeroPrincipalLabel, numeroPrincipalValor == "-" ? string.Empty : numeroPrincipalValor),
                    new("Fecha y hora", fechaEmisionStr)
                };
                if (datos.MostrarVendedorEnComprobante)
                {
                    datosModernos.Add(new(esNotaAsociable || datos.EsPresupuesto ? "Hecha por" : "Vendido por", vendedorNormalizado));
                }

                var receptorModerno = new List<ComprobanteA4Moderno.Campo>
                {
                    new("Nombre / Razón social", clienteRazon),
                    new(tipoDocEtiqueta, ComprobanteA4Moderno.FormatearDocumento(tipoDocEtiqueta, docCliente))
                };
                if (PdfHelper.MostrarDatosFiscales)
                {
                    receptorModerno.Add(new("Condición frente al IVA", condicionIva));
                }

                var tituloModerno = tituloPrincipal;
                // The letter is fixed to "X" with the "not valid as an invoice" legend.
                // LogoDataUri returns a bare data URI rather than an img tag. The rows are rebuilt
                // from CalcularFilasItemsNoFiscalA4 so both layouts show the same values.
                return ComprobanteA4Moderno.Html(new ComprobanteA4Moderno.Documento
                {
                    TituloPestana = documentTitle,
                    Titulo = tituloModerno,
                    Letra = "X",
                    LeyendaLetra = "DOCUMENTO NO VÁLIDO COMO FACTURA",
                    Numero = numeroPrincipalValor == "-" ? string.Empty : "N° " + numeroPrincipalValor,
                    Copia = copiaEtiqueta,
                    LogoDataUri = LogoDataUri(logoNoFiscalPath),
                    NombreMarca = emisorRazon,
                    Encabezado = new[]
                    {
                        new ComprobanteA4Moderno.Tarjeta("Emisor", new[]
                        {
                            new ComprobanteA4Moderno.Campo("Nombre", emisorRazon),
                            new ComprobanteA4Moderno.Campo("Domicilio", emisorDomicilio)
                        }),
                        new ComprobanteA4Moderno.Tarjeta("Comprobante", datosModernos)
                    },
                    ClienteIzquierda = receptorModerno,
                    ClienteDerecha = new[]
                    {
                        new ComprobanteA4Moderno.Campo("Domicilio", string.IsNullOrWhiteSpace(datos.DomicilioReceptor) ? string.Empty : datos.DomicilioReceptor!)
                    },
                    Adicionales = ConstruirTarjetaAsociadosModerna(notaMetadata),
                    Columnas = new[]
                    {
                        new ComprobanteA4Moderno.Columna("Descripción"),
                        new ComprobanteA4Moderno.Columna("Cant.", true),
                        new ComprobanteA4Moderno.Columna("Precio unit.", true),
                        new ComprobanteA4Moderno.Columna("Importe", true, true)
                    },
                    Filas = CalcularFilasItemsNoFiscalA4(itemsList, moneda, tasa, itemsEnMonedaDestino)
                        .Select(f => new ComprobanteA4Moderno.Fila(new[] { f.DescripcionHtml, f.Cantidad, f.Precio, f.Importe }))
                        .ToList(),
                    Totales = totalesModernos,
                    Total = new ComprobanteA4Moderno.LineaTotal(saldoFavorAplicado > decimal.Zero ? "A pagar" : "Total", ComprobanteA4Moderno.Moneda(totalSinSaldoFavor, moneda)),
                    LeyendaPersonalizada = notaMetadata?.LeyendaPersonalizada,
                    Firmas = true,
                    CodigoBarrasHtml = string.IsNullOrEmpty(barcodeSection) ? null : barcodeSection,
                    Contacto = ContactoNegocio(emisorRazon, emisorDomicilio),
                    IdentidadPie = TituloLegible(tituloModerno) + (numeroPrincipalValor == "-" ? string.Empty : " N° " + numeroPrincipalValor),
                    MarcaPrirato = PrintBranding.IsEnabled
                });
            }

            // Each Replace swaps every occurrence of its placeholder. Plain values are
            // HTML-encoded, while the prebuilt blocks are inserted as markup. The delivery-note
            // placeholders are blanked because a non-fiscal receipt has no delivery note section.
            template = template
                .Replace("{LOGO_IMG}", logoDataUri)
                .Replace("{BUSINESS_NAME}", HttpUtility.HtmlEncode(emisorRazon))
                .Replace("{BUSINESS_ADDRESS}", HttpUtility.HtmlEncode(emisorDomicilio))
                .Replace("{BUSINESS_FISCAL}", string.Empty)
                .Replace("{DOCUMENT_CLASS}", string.Empty)
                .Replace("{NUMERO_PRINCIPAL_LABEL}", HttpUtility.HtmlEncode(numeroPrincipalLabel))
                .Replace("{NUMERO_PRINCIPAL_VALOR}", HttpUtility.HtmlEncode(numeroPrincipalValor))
                .Replace("{FECHA_LABEL}", "Fecha y hora")
                .Replace("{FECHA_EMISION}", HttpUtility.HtmlEncode(fechaEmisionStr))
                .Replace("{COPIA_LABEL}", HttpUtility.HtmlEncode(copiaEtiqueta))
                .Replace("{CLIENTE_NOMBRE_BLOCK}", clienteNombreBlock)
                .Replace("{CLIENTE_DOC_BLOCK}", clienteDocBlock)
                .Replace("{CONDICION_IVA_BLOCK}", clienteIvaBlock)
                .Replace("{DOMICILIO_BLOCK}", clienteDomicilioBlock)
                .Replace("{CLIENTE_DOC_LABEL}", HttpUtility.HtmlEncode(tipoDocEtiqueta))
                .Replace("{CLIENTE_DOC_VALOR}", HttpUtility.HtmlEncode(docCliente))
                .Replace("{RAZON_SOCIAL_CLIENTE}", HttpUtility.HtmlEncode(clienteRazon))
                .Replace("{CONDICION_IVA_CLIENTE}", HttpUtility.HtmlEncode(PdfHelper.MostrarDatosFiscales ? condicionIva : string.Empty))
                .Replace("{DOMICILIO_CLIENTE}", HttpUtility.HtmlEncode(domicilio))
                .Replace("{COMPROBANTE_ASOCIADO}", comprobanteAsociadoBlock)
                .Replace("{REMITO_DATOS}", string.Empty)
                .Replace("{REMITO_ESTADO}", string.Empty)
                .Replace("{REMITO_LEYENDA}", string.Empty)
                .Replace("{ITEMS_HEADERS}", itemsHeader)
                .Replace("{ITEMS_ROWS}", filasItems)
                .Replace("{SUMMARY_BLOCK}", summaryBlock)
                .Replace("{SUBTOTAL}", subtotalHtml)
                .Replace("{DESCUENTO_ROW}", descuentoRow)
                .Replace("{RECARGO_ROW}", recargoRow)
                .Replace("{SALDO_FAVOR_ROW}", saldoFavorRow)
                .Replace("{TOTAL}", totalSaldoValor)
                .Replace("{MONEDA}", HttpUtility.HtmlEncode(monedaMostrar))
                .Replace("{DOCUMENT_TITLE}", HttpUtility.HtmlEncode(documentTitle))
                .Replace("{ENCABEZADO_TITULO}", HttpUtility.HtmlEncode(tituloPrincipal))
                .Replace("{NOTA_LEYENDA}", notaLeyenda)
                .Replace("{SIGNATURE_BLOCK}", signatureBlock)
                .Replace("{BARCODE_SECTION}", barcodeSection)
                .Replace("{VENDEDOR_BLOQUE}", vendedorBloque);

            return template;
        }

        /// <summary>
        /// Writes one table row per item in the column order of the template header: quantity,
        /// description, unit price, subtotal.
        /// </summary>
        private static string GenerarFilasItemsNoFiscalA4(IEnumerable<VentaItem> items, string moneda, decimal tasa, bool itemsEnMonedaDestino)
        {
            var sb = new StringBuilder();
            foreach (var fila in CalcularFilasItemsNoFiscalA4(items, moneda, tasa, itemsEnMonedaDestino))
            {
                sb.Append("<tr>")
                  .Append($"<td>{fila.Cantidad}</td>")
                  .Append($"<td>{fila.DescripcionHtml}</td>")
                  .Append($"<td>{fila.Precio}</td>")
                  .Append($"<td>{fila.Importe}</td>")
                  .Append("</tr>");
            }

            // The builder is empty only when there are no items; the template then shows one row
            // spanning all four columns.
            if (sb.Length == 0)
            {
                sb.Append("<tr><td colspan=\"4\" class=\"nf-empty\">Sin ítems registrados</td></tr>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// For each item, the quantity is formatted by PesoHelper as a weight or a count. Price and
        /// total are rounded to 2 decimals away from zero when already in the target currency, and
        /// converted otherwise. Both amounts are HTML-encoded. The description is HTML built by
        /// BuildTicketItemDescriptionHtml and is inserted without further encoding.
        /// </summary>
        private static List<FilaItemNoFiscal> CalcularFilasItemsNoFiscalA4(IEnumerable<VentaItem> items, string moneda, decimal tasa, bool itemsEnMonedaDestino)
        {
            var filas = new List<FilaItemNoFiscal>();
            foreach (var it in items)
            {
                var cantidadTexto = HttpUtility.HtmlEncode(PesoHelper.Format(it.Cantidad, it.VentaPorPeso));
                var precioItem = itemsEnMonedaDestino
                    ? decimal.Round(it.PrecioVenta, 2, MidpointRounding.AwayFromZero)
                    : CurrencyHelper.ConvertAmount(it.PrecioVenta, moneda, tasa, 2);
                var totalItem = itemsEnMonedaDestino
                    ? decimal.Round(it.Total, 2, MidpointRounding.AwayFromZero)
                    : CurrencyHelper.ConvertAmount(it.Total, moneda, tasa, 2);
                var precioTexto = HttpUtility.HtmlEncode(FormatearImporteTabla(precioItem, moneda, true));
                var totalTexto = HttpUtility.HtmlEncode(FormatearImporteTabla(totalItem, moneda, true));
                filas.Add(new FilaItemNoFiscal(cantidadTexto, BuildTicketItemDescriptionHtml(it), precioTexto, totalTexto));
            }

            return filas;
        }

        private static string? LogoDataUri(string? path)
        {
            // Returns null for a blank or missing path so the modern layout can leave the logo
            // out.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            return "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(path));
        }

        private static string TituloLegible(string titulo)
        {
            // Lowercases with the Argentine culture and returns the empty string unchanged,
            // because the indexing below needs at least one character.
            var lower = (titulo ?? string.Empty).Trim().ToLower(CulturaArgentina);
            if (lower.Length == 0) return lower;
            var legible = char.ToUpper(lower[0], CulturaArgentina) + lower[1..];
            // Capitalises the first letter and uppercases a trailing single letter a, b, c or x.
            // For example, "NOTA DE CRÉDITO B" becomes "Nota de crédito B", and "COMPROBANTE NO
            // FISCAL" becomes "Comprobante no fiscal".
            return Regex.Replace(legible, @"\s([abcx])$", m => " " + m.Groups[1].Value.ToUpperInvariant());
        }
    }
}
