/*
 * Turns HTML receipts and delivery notes into A4 PDFs, either through the NReco wkhtmltopdf
 * converter or through a headless Chrome, or Edge when Chrome can't start, driven by Selenium.
 * Each HTML copy is rendered on its own, and its pages are imported in order into one PdfSharp
 * document that is then saved or returned as bytes. The Chromium path starts one driver per
 * document and reuses it for every copy. Each copy is written to a temporary HTML file, opened
 * through a file URL, and printed with the DevTools Page.printToPDF command. Driver creation tries
 * Chrome first, then Edge, and for each one looks for a driver executable whose major version
 * matches the installed browser.
 */
namespace sistemaStock.Helpers;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using sistemaStock.Models;
using sistemaStock.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Chromium;
using OpenQA.Selenium.Edge;
using OpenQA.Selenium.Remote;

public static partial class HtmlInvoiceHelper
{
    internal static byte[] GenerarPdfA4ConNReco(IReadOnlyList<string> htmlCopies)
    {
        // The list must be non-null and non-empty; each entry becomes at least one PDF page.
        ArgumentNullException.ThrowIfNull(htmlCopies);

        if (htmlCopies.Count == 0)
        {
            throw new InvalidOperationException("No hay páginas HTML para generar el comprobante A4.");
        }

        var converter = new NReco.PdfGenerator.HtmlToPdfConverter
        {
            Size = NReco.PdfGenerator.PageSize.A4,
            Orientation = NReco.PdfGenerator.PageOrientation.Portrait,
            CustomWkHtmlArgs = "--viewport-size 794x1122",
            Zoom = 1.25f,
            Margins = new NReco.PdfGenerator.PageMargins
            {
                Top = 0,
                Bottom = 0,
                Left = 0,
                Right = 0
            }
        };
        // If a PdfTools folder sits next to the application it must contain wkhtmltopdf.exe, and
        // the converter is pointed at it; without the folder the converter keeps its own default
        // tool location.
        var localWkhtmlToolPath = Path.Combine(AppContext.BaseDirectory, "PdfTools");
        if (Directory.Exists(localWkhtmlToolPath))
        {
            if (!File.Exists(Path.Combine(localWkhtmlToolPath, "wkhtmltopdf.exe")))
            {
                throw new InvalidOperationException("Falta un componente del generador PDF. Reinstalá PRIRATO con el instalador actualizado.");
            }

            converter.PdfToolPath = localWkhtmlToolPath;
        }

        // Pages from every copy are appended in list order, so two copies of one page each give a
        // two-page PDF, with the first copy first.
        using var merged = new PdfDocument();
        foreach (var html in htmlCopies)
        {
            var pdf = converter.GeneratePdf(PrepararHtmlNoFiscalA4ParaNReco(html));
            if (pdf.Length == 0)
            {
                throw new InvalidOperationException("NReco no generó contenido para una copia del comprobante A4.");
            }

            // PdfSharp can only copy pages out of a document opened in Import mode, which is why
            // each generated PDF is reopened here.
            using var source = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            foreach (PdfPage page in source.Pages)
            {
                merged.AddPage(page);
            }
        }

        // Reached only if every copy produced a PDF with no pages; an empty byte result was
        // already rejected per copy.
        if (merged.PageCount == 0)
        {
            throw new InvalidOperationException("NReco no generó páginas para el comprobante A4.");
        }

        using var output = new MemoryStream();
        merged.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// Adds the compatibility stylesheet to a template that is already complete. The template must
    /// contain at least one closing style tag, and the match ignores case.
    /// </summary>
    private static string PrepararHtmlNoFiscalA4ParaNReco(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            throw new ArgumentException("Se requiere el HTML del comprobante A4.", nameof(html));
        }

        var insertAt = html.LastIndexOf("</style>", StringComparison.OrdinalIgnoreCase);
        if (insertAt < 0)
        {
            throw new InvalidOperationException("La plantilla A4 no contiene un bloque de estilos donde aplicar la compatibilidad del generador alternativo.");
        }

        // The extra rules go just before the last closing style tag, so they are the final rules
        // in that block and win over earlier rules of equal specificity. For "<style>p{}</style>"
        // they land between "p{}" and "</style>".
        return html.Insert(insertAt, Environment.NewLine + EstilosCompatibilidadNRecoA4 + Environment.NewLine);
    }

    /// <summary>
    /// tmpDir must already exist, because files are written into it without creating it. An empty
    /// list still starts a browser driver and then fails with the no-pages exception.
    /// </summary>
    internal static byte[] GenerarPdfA4ConChromium(IReadOnlyList<string> htmlCopies, string tmpDir)
    {
        // A single browser session serves all copies, and it is disposed when the method returns
        // or throws.
        using var driver = CreateConfiguredChromiumDriver();
        using var merged = new PdfDocument();

        foreach (var html in htmlCopies)
        {
            var tmpPath = Path.Combine(tmpDir, Path.GetRandomFileName() + ".html");
            try
            {
                File.WriteAllText(tmpPath, html, Encoding.UTF8);
                // The footer template is taken from the copy's own HTML, so each copy can carry
                // its own footer.
                var pdf = ChromePrintToPdf(driver, tmpPath, piePagina: ComprobanteA4Moderno.PieDesdeHtml(html));
                if (pdf.Length == 0)
                {
                    throw new InvalidOperationException("Chrome y Edge no generaron contenido para una copia del comprobante A4.");
                }

                using var source = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
                foreach (PdfPage page in source.Pages)
                {
                    merged.AddPage(page);
                }
            }
            finally
            {
                // The temporary HTML is removed whether or not printing worked; a failed delete is
                // ignored so it can't hide the real outcome.
                try { File.Delete(tmpPath); } catch { }
            }
        }

        if (merged.PageCount == 0)
        {
            throw new InvalidOperationException("Chrome y Edge no generaron páginas para el comprobante A4.");
        }

        using var output = new MemoryStream();
        merged.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// Builds the PDF at pathPdf, using GenerarRemitoA4Html to render each labelled copy with the
    /// optional seller name.
    /// </summary>
    public static void GenerarRemitoA4Pdf(
        Remito remito,
        string pathPdf,
        string? vendedorNombre = null,
        bool mostrarVendedor = false,
        int copias = 1)
    {
        ArgumentNullException.ThrowIfNull(remito);
        if (string.IsNullOrWhiteSpace(pathPdf))
        {
            throw new ArgumentException("Ruta de PDF requerida.", nameof(pathPdf));
        }

        // The copias parameter is passed through as the copy count.
        GenerarA4PdfDesdeHtml(
            pathPdf,
            copias,
            copiaEtiqueta => GenerarRemitoA4Html(remito, copiaEtiqueta, vendedorNombre, mostrarVendedor),
            "remito");
    }

    /// <summary>
    /// Writes a file only when at least one page was produced, and overwrites any file already at
    /// pathPdf. The builder is called once per copy with that copy's label.
    /// </summary>
    private static void GenerarA4PdfDesdeHtml(string pathPdf, int copias, Func<string, string> construirHtml, string tipoDocumento)
    {
        // A fixed folder under the system temp path holds the per-copy HTML files, and
        // CreateDirectory does nothing if it already exists.
        var tempDir = Path.Combine(Path.GetTempPath(), "prirato_html");
        Directory.CreateDirectory(tempDir);

        var etiquetas = new[] { "ORIGINAL", "DUPLICADO", "TRIPLICADO" };
        // The copy count is clamped to the label count: copias 5 gives ORIGINAL, DUPLICADO and
        // TRIPLICADO, while 0 or a negative value still gives one ORIGINAL.
        var totalCopias = Math.Clamp(copias, 1, etiquetas.Length);
        using var driver = CreateConfiguredChromiumDriver();
        using var output = new PdfDocument();
        for (var indiceCopia = 0; indiceCopia < totalCopias; indiceCopia++)
        {
            string? htmlTemp = null;
            try
            {
                var copiaEtiqueta = etiquetas[indiceCopia];
                var htmlCopia = construirHtml(copiaEtiqueta);
                htmlTemp = Path.Combine(tempDir, Path.GetRandomFileName() + ".html");
                File.WriteAllText(htmlTemp, htmlCopia, Encoding.UTF8);

                var pdfBytes = ChromePrintToPdf(driver, htmlTemp, piePagina: ComprobanteA4Moderno.PieDesdeHtml(htmlCopia));
                if (pdfBytes.Length == 0)
                {
                    throw new InvalidOperationException($"No se pudo generar la copia '{copiaEtiqueta}' del {tipoDocumento} en formato A4.");
                }

                // Unlike the NReco path, each copy's PDF is opened in Import mode so its pages can
                // be added to the shared output document.
                using var copyDoc = PdfReader.Open(new MemoryStream(pdfBytes), PdfDocumentOpenMode.Import);
                foreach (var page in copyDoc.Pages)
                {
                    output.AddPage(page);
                }
            }
            finally
            {
                // htmlTemp stays null if the builder throws before the path is set, and then there
                // is nothing to delete.
                if (!string.IsNullOrWhiteSpace(htmlTemp))
                {
                    try { File.Delete(htmlTemp); } catch { }
                }
            }
        }

        if (output.PageCount == 0)
        {
            throw new InvalidOperationException("No se generó ninguna página para el " + tipoDocumento + " en formato A4.");
        }

        output.Save(pathPdf);
    }

    /// <summary>
    /// Returns an empty array, never null, when printing fails. Callers check the length and throw
    /// their own message.
    /// </summary>
    private static byte[] ChromePrintToPdf(ChromiumDriver driver, string htmlPath, string? piePagina = null)
    {
        if (driver is null)
        {
            throw new ArgumentNullException(nameof(driver));
        }

        if (string.IsNullOrWhiteSpace(htmlPath))
        {
            throw new ArgumentException("Se requiere una ruta válida del archivo HTML a imprimir.", nameof(htmlPath));
        }

        var fullPath = Path.GetFullPath(htmlPath).Replace("\\", "/");
        driver.Navigate().GoToUrl("file:///" + fullPath);
        WaitForPageToBeReady(driver, TimeSpan.FromSeconds(10));
        try
        {
            // Transient errors while enabling the Page domain are ignored; the print retry loop
            // below deals with a page that isn't ready yet.
            driver.ExecuteCdpCommand("Page.enable", new Dictionary<string, object>());
        }
        catch (WebDriverException ex) when (IsTransientPrintError(ex))
        {
        }

        // preferCSSPageSize lets the template's @page rules set paper size and margins, and
        // printBackground keeps background colours and images in the output.
        var settings = new Dictionary<string, object>
        {
            ["printBackground"] = true,
            ["preferCSSPageSize"] = true
        };

        // The header bar and the footer are only drawn when a footer template is given; without
        // one, Chrome prints with no header or footer.
        if (piePagina != null)
        {
            settings["displayHeaderFooter"] = true;
            settings["headerTemplate"] = "<div style=\"position:absolute;top:0;left:0;width:100%;height:5pt;margin:0;background:#0B5B92;-webkit-print-color-adjust:exact;print-color-adjust:exact;\"></div>";
            settings["footerTemplate"] = piePagina;
        }

        WebDriverException? lastEx = null;
        // Up to three attempts. A transient exception waits 300 ms, then 600 ms, reloads the page
        // and waits up to 5 s for it. A reply with no usable data waits 150, 300 or 450 ms; the
        // last of these waits happens after the final attempt too.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                if (TryExtractPdfBytes(driver.ExecuteCdpCommand("Page.printToPDF", settings), out var pdfBytes))
                {
                    return pdfBytes;
                }
            }
            catch (WebDriverException ex) when (IsTransientPrintError(ex))
            {
                lastEx = ex;
                // After a transient failure on the third attempt, the loop ends without reloading.
                // Non-transient WebDriverExceptions are not caught here and reach the caller.
                if (attempt == 3)
                {
                    break;
                }

                System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(300 * attempt));
                driver.Navigate().Refresh();
                WaitForPageToBeReady(driver, TimeSpan.FromSeconds(5));
                continue;
            }

            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(150 * attempt));
        }

        // Only exception failures are logged. Three replies that came back without data return an
        // empty array and log nothing.
        if (lastEx != null)
        {
            AppLog.Error("Impresion", "HtmlPdf", "No se pudo generar el PDF mediante Chrome DevTools.", lastEx);
        }

        return Array.Empty<byte>();
    }

    /// <summary>
    /// The DevTools reply is expected to be a dictionary whose "data" entry holds the PDF as
    /// Base64. Text that is not valid Base64 makes Convert throw a FormatException, which this
    /// method does not catch.
    /// </summary>
    private static bool TryExtractPdfBytes(object? resultObj, out byte[] pdfBytes)
    {
        if (resultObj is Dictionary<string, object> result &&
            result.TryGetValue("data", out var dataObj) &&
            dataObj is string dataString &&
            !string.IsNullOrWhiteSpace(dataString))
        {
            pdfBytes = Convert.FromBase64String(dataString);
            return true;
        }

        pdfBytes = Array.Empty<byte>();
        return false;
    }

    /// <summary>
    /// Decides by case-insensitive substrings of the message alone, so any WebDriverException whose
    /// text mentions printToPDF counts as transient.
    /// </summary>
    private static bool IsTransientPrintError(WebDriverException ex)
    {
        if (ex is null)
        {
            return false;
        }

        var message = ex.Message ?? string.Empty;
        return message.Contains("Printing failed", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("printToPDF", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("inspector error", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Polls every 100 ms until readyState is "interactive" or "complete", then waits a further 250
    /// ms. When the timeout runs out it simply returns, so the caller goes on printing a page that
    /// may still be loading.
    /// </summary>
    private static void WaitForPageToBeReady(ChromiumDriver driver, TimeSpan timeout)
    {
        // A driver that can't run scripts gets no wait at all.
        if (driver is not IJavaScriptExecutor javaScriptExecutor)
        {
            return;
        }

        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow <= deadline)
        {
            try
            {
                var readyState = javaScriptExecutor.ExecuteScript("return document.readyState") as string;
                if (readyState != null &&
                    (readyState.Equals("complete", StringComparison.OrdinalIgnoreCase) ||
                     readyState.Equals("interactive", StringComparison.OrdinalIgnoreCase)))
                {
                    // Chrome puede reportar estado “complete” antes de dejar listo el modelo de impresión.
                    // Un pequeño margen ayuda a que Page.printToPDF abra correctamente el HTML temporal.
                    System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(250));
                    break;
                }
            }
            catch (InvalidOperationException)
            {
                // Momentos transitorios de navegación/carga.
            }
            catch (WebDriverException ex) when (IsTransientPrintError(ex))
            {
                // La página todavía no está disponible para recibir comandos de impresión.
            }

            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(100));
        }
    }

    /// <summary>
    /// Gives other helpers the same Chrome-then-Edge driver that PDF printing uses. The caller owns
    /// the driver and must dispose it.
    /// </summary>
    internal static ChromiumDriver CreateAutomationChromiumDriver()
    {
        return CreateConfiguredChromiumDriver();
    }

    private static ChromiumDriver CreateConfiguredChromiumDriver()
    {
        Func<ChromiumDriver>? createChrome = null;
        // Chrome is only tried when a Chrome binary was found; otherwise the fallback goes
        // straight to Edge.
        if (TryResolveChromeBinary(out var chromeBinary))
        {
            createChrome = () => CreateChromeDriver(chromeBinary);
        }

        return CreateWithChromiumFallback(
            createChrome,
            CreateEdgeDriver);
    }

    /// <summary>
    /// Only exceptions accepted by IsChromiumDriverException lead to the fallback, and any other
    /// exception from either factory propagates as it is. If both fail, the friendly exception gets
    /// Chrome's failure first and Edge's as the second argument. When Chrome was never tried,
    /// Edge's failure comes first and the second argument is null.
    /// </summary>
    internal static TDriver CreateWithChromiumFallback<TDriver>(
        Func<TDriver>? createChrome,
        Func<TDriver> createEdge)
    {
        WebDriverException? firstFailure = null;

        if (createChrome != null)
        {
            try
            {
                return createChrome();
            }
            catch (Exception ex) when (IsChromiumDriverException(ex))
            {
                firstFailure = UnwrapChromiumDriverException(ex);
            }
        }

        try
        {
            return createEdge();
        }
        catch (Exception ex) when (IsChromiumDriverException(ex))
        {
            var edgeFailure = UnwrapChromiumDriverException(ex);
            throw CreateChromiumDriverFriendlyException(firstFailure ?? edgeFailure, firstFailure is null ? null : edgeFailure);
        }
    }

    /// <summary>
    /// Reads the major version from the executable's file version, or its product version if that
    /// is missing, so "120.0.6099.109" gives 120. An unreadable file or a non-numeric first part
    /// gives null.
    /// </summary>
    private static int? TryGetDriverMajorVersion(string driverPath)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(driverPath);
            var version = info.FileVersion ?? info.ProductVersion;
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }

            // RemoveEmptyEntries drops empty parts, so a version string that starts with a dot
            // still yields its first number.
            var parts = version.Split('.', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 && int.TryParse(parts[0], out var major) ? major : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same parsing as the file-version reader, but applied to a version string that has already
    /// been read.
    /// </summary>
    private static int? ParseMajorOrNull(string? versionStr)
    {
        if (string.IsNullOrWhiteSpace(versionStr)) return null;
        var parts = versionStr.Split('.', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 && int.TryParse(parts[0], out var major) ? major : null;
    }

    /// <summary>
    /// Tries four sources for the driver in order: the manager download that matches the installed
    /// Chrome version, a local executable, a mismatch check, and Selenium Manager as the last
    /// resort.
    /// </summary>
    private static ChromeDriver CreateChromeDriver(string chromeBinary)
    {
        var options = new ChromeOptions();
        ConfigureCommonChromiumOptions(options);
        if (!string.IsNullOrWhiteSpace(chromeBinary))
        {
            options.BinaryLocation = chromeBinary;
        }

        // The return value is ignored, so the version may stay null; the download step is then
        // skipped and the major-version check has nothing to compare against.
        ChromiumDriverManager.TryGetInstalledChromeVersion(out var chromeVersion);
        var chromeMajor = ParseMajorOrNull(chromeVersion);

        string? driverPath = null;
        string? downloadFailure = null;

        // Buscar chromedriver que coincida con la versión de Chrome instalada
        try
        {
            if (!string.IsNullOrWhiteSpace(chromeVersion))
            {
                driverPath = ChromiumDriverManager.EnsureChromeDriver(chromeVersion);
            }
        }
        catch (Exception ex)
        {
            // A failed download is only remembered, so that its message can be added to a later
            // Selenium Manager error.
            downloadFailure = ex.Message;
        }

        if (driverPath is null)
        {
            // On old Windows this lookup may download a legacy driver, and an error from that
            // download propagates out of this method.
            driverPath = ResolveDriverExecutable("chromedriver.exe");
        }

        if (driverPath is not null && chromeMajor.HasValue)
        {
            var driverMajor = TryGetDriverMajorVersion(driverPath);
            // A local driver whose major version differs from the browser's is dropped, so a 119
            // driver next to Chrome 120 goes to Selenium Manager instead. A driver whose version
            // can't be read is kept.
            if (driverMajor.HasValue && driverMajor.Value != chromeMajor.Value)
            {
                driverPath = null;
            }
        }

        if (driverPath is not null)
        {
            return CreateChromeDriverFromPath(driverPath, options);
        }

        try
        {
            return CreateChromeDriverUsingSeleniumManager(options, chromeVersion, chromeBinary);
        }
        catch (WebDriverException ex) when (!string.IsNullOrWhiteSpace(downloadFailure))
        {
            // The Selenium Manager error is enriched with the earlier download error only when
            // there was one; otherwise it propagates unchanged.
            throw new WebDriverException($"{ex.Message} | Descarga propia (Chrome {chromeVersion}): {downloadFailure}", ex);
        }
    }

    /// <summary>
    /// Uses the same order as the Chrome path, with Edge's driver name and version. There is no
    /// legacy-driver download for Edge, because that download only applies to chromedriver.exe.
    /// </summary>
    private static EdgeDriver CreateEdgeDriver()
    {
        var options = new EdgeOptions();
        ConfigureCommonChromiumOptions(options);

        ChromiumDriverManager.TryGetInstalledEdgeVersion(out var edgeVersion);
        var edgeMajor = ParseMajorOrNull(edgeVersion);

        string? driverPath = null;
        string? downloadFailure = null;

        try
        {
            if (!string.IsNullOrWhiteSpace(edgeVersion))
            {
                driverPath = ChromiumDriverManager.EnsureEdgeDriver(edgeVersion);
            }
        }
        catch (Exception ex)
        {
            downloadFailure = ex.Message;
        }

        if (driverPath is null)
        {
            driverPath = ResolveDriverExecutable("msedgedriver.exe");
        }

        if (driverPath is not null && edgeMajor.HasValue)
        {
            var driverMajor = TryGetDriverMajorVersion(driverPath);
            if (driverMajor.HasValue && driverMajor.Value != edgeMajor.Value)
            {
                driverPath = null;
            }
        }

        if (driverPath is not null)
        {
            return CreateEdgeDriverFromPath(driverPath, options);
        }

        // The Edge executable path is passed to Selenium Manager, and it may be null when no Edge
        // installation was found.
        var edgeBinary = ChromiumDriverManager.TryFindEdgeExecutable();
        try
        {
            return CreateEdgeDriverUsingSeleniumManager(options, edgeVersion, edgeBinary);
        }
        catch (WebDriverException ex) when (!string.IsNullOrWhiteSpace(downloadFailure))
        {
            throw new WebDriverException($"{ex.Message} | Descarga propia (Edge {edgeVersion}): {downloadFailure}", ex);
        }
    }

    private static void ConfigureCommonChromiumOptions(ChromiumOptions options)
    {
        // The headless flag is added first and then the shared switches; Chrome and Edge both
        // receive the same list.
        foreach (var argument in ResolveHeadlessArguments())
        {
            options.AddArgument(argument);
        }

        options.AddArgument("--disable-gpu");
        options.AddArgument("--no-sandbox");
        options.AddArgument("--disable-dev-shm-usage");
        options.AddArgument("--disable-extensions");
    }

    private static IEnumerable<string> ResolveHeadlessArguments()
    {
        if (SupportsNewHeadlessMode())
        {
            yield return "--headless=new";
        }
        else
        {
            yield return "--headless";
        }
    }

    /// <summary>
    /// Any non-Windows platform is treated as supporting the new headless mode; on Windows this
    /// requires major version 10 or later.
    /// </summary>
    private static bool SupportsNewHeadlessMode()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            return true;
        }

        return Environment.OSVersion.Version.Major >= 10;
    }

    private static ChromeDriver CreateChromeDriverFromPath(string driverPath, ChromeOptions options)
    {
        // The service is given the driver's folder and file name separately, so a renamed or
        // versioned driver executable still works.
        var service = ChromeDriverService.CreateDefaultService(Path.GetDirectoryName(driverPath)!, Path.GetFileName(driverPath));
        ConfigureDriverService(service);
        return new ChromeDriver(service, options);
    }

    private static EdgeDriver CreateEdgeDriverFromPath(string driverPath, EdgeOptions options)
    {
        var service = EdgeDriverService.CreateDefaultService(Path.GetDirectoryName(driverPath)!, Path.GetFileName(driverPath));
        ConfigureDriverService(service);
        return new EdgeDriver(service, options);
    }

    /// <summary>
    /// Selenium Manager, alineado con la versión de Chrome instalada.
    /// </summary>
    private static ChromeDriver CreateChromeDriverUsingSeleniumManager(ChromeOptions options, string? chromeVersion, string? chromeBinary)
    {
        // If the driver that Selenium Manager returns has a different major version from the
        // installed Chrome, the manager download for that exact Chrome version replaces it;
        // exceptions from that download are not caught here.
        var driverPath = ResolveDriverViaSeleniumManager("chrome", chromeVersion, chromeBinary);
        var driverMajor = TryGetDriverMajorVersion(driverPath);
        var chromeMajor = ParseMajorOrNull(chromeVersion);
        if (driverMajor.HasValue && chromeMajor.HasValue && driverMajor.Value != chromeMajor.Value &&
            !string.IsNullOrWhiteSpace(chromeVersion))
        {
            driverPath = ChromiumDriverManager.EnsureChromeDriver(chromeVersion);
        }

        return CreateChromeDriverFromPath(driverPath, options);
    }

    private static EdgeDriver CreateEdgeDriverUsingSeleniumManager(EdgeOptions options, string? edgeVersion, string? edgeBinary)
    {
        var driverPath = ResolveDriverViaSeleniumManager("edge", edgeVersion, edgeBinary);
        var driverMajor = TryGetDriverMajorVersion(driverPath);
        var edgeMajor = ParseMajorOrNull(edgeVersion);
        if (driverMajor.HasValue && edgeMajor.HasValue && driverMajor.Value != edgeMajor.Value &&
            !string.IsNullOrWhiteSpace(edgeVersion))
        {
            driverPath = ChromiumDriverManager.EnsureEdgeDriver(edgeVersion);
        }

        return CreateEdgeDriverFromPath(driverPath, options);
    }

    /// <summary>
    /// Keeps the driver process from opening a console window and skips its startup banner output.
    /// </summary>
    private static void ConfigureDriverService(DriverService service)
    {
        service.HideCommandPromptWindow = true;
        service.SuppressInitialDiagnosticInformation = true;
    }

    private static IEnumerable<DriverAttempt<ChromeDriver>> EnumerateChromeDriverAttempts(
        ChromeOptions options,
        bool preferBundledFirst,
        bool supportsSeleniumManager,
        string? localDriverPath)
    {
        if (preferBundledFirst && localDriverPath is not null)
        {
            yield return new DriverAttempt<ChromeDriver>(() => CreateChromeDriverFromPath(localDriverPath, options), DriverResolutionStrategy.Bundled);
        }

        if (supportsSeleniumManager)
        {
            yield return new DriverAttempt<ChromeDriver>(() => CreateChromeDriverUsingSeleniumManager(options, null, null), DriverResolutionStrategy.SeleniumManager);
        }

        if (!preferBundledFirst && localDriverPath is not null)
        {
            yield return new DriverAttempt<ChromeDriver>(() => CreateChromeDriverFromPath(localDriverPath, options), DriverResolutionStrategy.Bundled);
        }
    }

    private static IEnumerable<DriverAttempt<EdgeDriver>> EnumerateEdgeDriverAttempts(
        EdgeOptions options,
        bool preferBundledFirst,
        bool supportsSeleniumManager,
        string? localDriverPath)
    {
        if (preferBundledFirst && localDriverPath is not null)
        {
            yield return new DriverAttempt<EdgeDriver>(() => CreateEdgeDriverFromPath(localDriverPath, options), DriverResolutionStrategy.Bundled);
        }

        if (supportsSeleniumManager)
        {
            yield return new DriverAttempt<EdgeDriver>(() => CreateEdgeDriverUsingSeleniumManager(options, null, null), DriverResolutionStrategy.SeleniumManager);
        }

        if (!preferBundledFirst && localDriverPath is not null)
        {
            yield return new DriverAttempt<EdgeDriver>(() => CreateEdgeDriverFromPath(localDriverPath, options), DriverResolutionStrategy.Bundled);
        }
    }

    /// <summary>
    /// The first existing candidate wins. "Drivers" and "drivers" are both checked because file
    /// systems that respect case treat them as different folders; on file systems that ignore case
    /// the second check repeats the first.
    /// </summary>
    private static string? ResolveDriverExecutable(string executableName)
    {
        var baseDirectory = AppContext.BaseDirectory;
        var candidateHints = new List<string>();

        // Entries in PRIRATO_DRIVER_PATH are separated with the platform path separator and are
        // checked before the application folders; the first existing file wins.
        var environmentHint = Environment.GetEnvironmentVariable("PRIRATO_DRIVER_PATH");
        if (!string.IsNullOrWhiteSpace(environmentHint))
        {
            foreach (var rawHint in environmentHint.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                candidateHints.AddRange(ExpandPathHints(executableName, rawHint.Trim()));
            }
        }

        candidateHints.Add(Path.Combine(baseDirectory, executableName));
        candidateHints.Add(Path.Combine(baseDirectory, "Drivers", executableName));
        candidateHints.Add(Path.Combine(baseDirectory, "drivers", executableName));

        foreach (var candidate in candidateHints)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Reached only when no candidate file exists. For chromedriver.exe on old Windows this
        // returns a downloaded driver or throws; in every other case it returns null.
        if (ShouldDownloadLegacyChromeDriver(executableName))
        {
            return EnsureLegacyChromeDriver(baseDirectory);
        }

        return null;
    }

    /// <summary>
    /// True only for chromedriver.exe on Windows NT versions with major 6 and minor 0 or 1: 6.1
    /// matches, while 6.2 and 5.1 do not.
    /// </summary>
    private static bool ShouldDownloadLegacyChromeDriver(string executableName)
    {
        if (!executableName.Equals("chromedriver.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            return false;
        }

        var version = Environment.OSVersion.Version;
        return version.Major == 6 && version.Minor <= 1;
    }

    /// <summary>
    /// A driver already in Drivers/win7 is reused without downloading. Otherwise the archive goes
    /// to a temp file with a unique name and is removed in the finally block. Any failure in either
    /// step is wrapped in an exception that explains how to install the driver by hand.
    /// </summary>
    private static string EnsureLegacyChromeDriver(string baseDirectory)
    {
        var driverDirectory = Path.Combine(baseDirectory, "Drivers", "win7");
        var driverPath = Path.Combine(driverDirectory, "chromedriver.exe");
        if (File.Exists(driverPath))
        {
            return driverPath;
        }

        Directory.CreateDirectory(driverDirectory);

        var tempZipPath = Path.Combine(Path.GetTempPath(), $"chromedriver_win7_{Guid.NewGuid():N}.zip");
        try
        {
            DownloadFile(LegacyChromeDriverDownloadUri, tempZipPath);
            ExtractChromedriverExecutable(tempZipPath, driverPath);
            return driverPath;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "No se pudo obtener automáticamente ChromeDriver 109.0.5414.74 compatible con Windows 7. " +
                $"Descargá manualmente el paquete desde {LegacyChromeDriverDownloadUri} y ubicá chromedriver.exe junto a la aplicación, en la carpeta Drivers " +
                "o definí la variable PRIRATO_DRIVER_PATH.",
                ex);
        }
        finally
        {
            TryDeleteFile(tempZipPath);
        }
    }

    /// <summary>
    /// The status code is checked before the destination file is created, so an error response
    /// leaves no partial file. The 60-second timeout covers the request up to the response headers;
    /// the body is then streamed into the file.
    /// </summary>
    private static void DownloadFile(Uri source, string destinationPath)
    {
        using var httpClient = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };
        using var response = httpClient.GetAsync(source, System.Net.Http.HttpCompletionOption.ResponseHeadersRead)
            .GetAwaiter()
            .GetResult();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"La descarga de ChromeDriver desde {source} falló con el código {(int)response.StatusCode}.");
        }

        using var contentStream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
        using var fileStream = File.Create(destinationPath);
        contentStream.CopyTo(fileStream);
    }

    private static void ExtractChromedriverExecutable(string zipPath, string targetPath)
    {
        using var zipStream = File.OpenRead(zipPath);
        using var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read);
        // GetEntry matches the full entry name, so the executable has to sit at the root of the
        // archive; a copy inside a subfolder is not found.
        var entry = archive.GetEntry("chromedriver.exe");
        if (entry is null)
        {
            throw new InvalidOperationException("El paquete descargado no contiene el ejecutable esperado de ChromeDriver (chromedriver.exe).");
        }

        using var stream = entry.Open();
        // File.Create overwrites any earlier partial executable at the target path.
        using var output = File.Create(targetPath);
        stream.CopyTo(output);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Ignorar si no se puede eliminar el archivo temporal.
        }
    }

    /// <summary>
    /// A hint that names an existing file is used as it is. A hint that names an existing folder
    /// gives that folder joined with the executable name. Anything else gives nothing, so
    /// "C:\\tools" holding no driver still yields the candidate C:\\tools\\chromedriver.exe, which
    /// the caller later rejects because the file does not exist.
    /// </summary>
    private static IEnumerable<string> ExpandPathHints(string executableName, string hint)
    {
        if (string.IsNullOrWhiteSpace(hint))
        {
            yield break;
        }

        if (File.Exists(hint))
        {
            yield return hint;
            yield break;
        }

        if (Directory.Exists(hint))
        {
            yield return Path.Combine(hint, executableName);
        }
    }
}
