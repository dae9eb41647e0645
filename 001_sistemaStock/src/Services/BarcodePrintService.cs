/*
 * Produces barcode label print jobs in one of two ways: as a WPF FixedDocument printed through the
 * Windows driver, or as raw ZPL, ESC/POS or TSPL command text sent straight to a printer queue.
 * CreateDocumentAsync repeats each selected item once per copy and renders one panel per label. It
 * lays the panels out one per page for roll media or in a grid for A4 sheets, then decodes and
 * freezes their images. PrintAsync later takes that document; for roll media it moves the content
 * onto fresh pages, offset and scaled for the chosen printer, before printing.
 * EffectiveThermalLanguage picks the route: A4 media or an unknown language always goes through
 * the driver. Dialogs, rendering and printing run on the application dispatcher at Background
 * priority, and a job that is sent is recorded in HistoryStore and logged.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using static sistemaStock.Ventanas.CustomBarcodeControl;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace sistemaStock.Services;

/// <summary>
/// Instances keep no state between calls apart from HistoryStore; sizes, dpi and printer come from
/// the Settings passed in and from Settings.Default on every call.
/// </summary>
public class BarcodePrintService
{
    // Medida física (mm) del medio A4 en vertical (210 × 297 mm).
    private const double A4PaperWidthMm = 210;
    private const double A4PaperHeightMm = 297;

    // Tope de etiquetas físicas por artículo en la copia cableada.
    internal const int MaxCopiesPerLabel = 999;

    // Copias efectivas para la copia CABLEADA por barcode (ZPL / ESC-POS / TSPL),
    // acotadas a [1, MaxCopiesPerLabel].
    internal static int EffectiveCopies(int requested)
        => Math.Clamp(requested, 1, MaxCopiesPerLabel);

    /// <summary>
    /// Device-independent units are 1/96 inch, so 25.4 mm gives 96 DIU and a 57 mm label gives
    /// about 215.43 DIU.
    /// </summary>
    private static double MmToDiu(double mm) => (mm / 25.4) * 96.0;

    // Conversión inversa de unidades independientes de dispositivo (96 por pulgada) a mm.
    // Se usa para registrar las dimensiones reales del template de etiqueta al imprimir.
    internal static double DiuToMm(double diu) => (diu / 96.0) * 25.4;

    // ── Entrada pública ──────────────────────────────────────────────

    /// <summary>
    /// Arma el FixedDocument de etiquetas en el hilo del dispatcher y reporta el avance
    /// por <paramref name="progress"/>.
    /// </summary>
    public async Task<FixedDocument> CreateDocumentAsync(
        IEnumerable<BarcodeItemVM> items,
        BarcodeLabelTemplate template,
        Settings cfg,
        IProgress<double> progress = null,
        CancellationToken cancellationToken = default,
        int startCell = 1)
    {
        // An item with Copies 3 becomes three consecutive entries, so three pages or cells;
        // unselected items and those with zero or negative copies are dropped, and this path
        // applies no 999 cap.
        var etiquetas = items
            .Where(c => c.IsSelected && c.Copies > 0)
            .SelectMany(static c => Enumerable.Repeat(c, c.Copies)) // "0/negativas" no imprimen
            .ToList();
        // The check runs before anything is queued on the dispatcher, so an empty selection
        // surfaces as an exception from the awaited task rather than as an empty document.
        if (etiquetas.Count == 0)
            throw new InvalidOperationException("Seleccione al menos un código.");

        // Crear y congelar imágenes en el hilo UI (Dispatcher): las imágenes quedan Freeze(),
        // listas para render barato y reutilizable.
        return await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Checked again inside the callback because cancellation may be requested while the
            // work waits in the Background-priority queue.
            cancellationToken.ThrowIfCancellationRequested();
            // Panels and pages are WPF elements owned by the dispatcher thread, so they are built
            // here; progress runs 0 to 0.5 while panels are built and 0.5 to 1 while pages are
            // assembled.
            var doc = CreateDocument(etiquetas, template, cfg, progress, cancellationToken, startCell);
            PrepareImages(doc);
            // Pagination is forced now, so the returned document already has its page count when a
            // viewer or the printer reads it.
            doc.DocumentPaginator.ComputePageCount();
            return doc;
        }, System.Windows.Threading.DispatcherPriority.Background, cancellationToken).Task;
    }

    /// <summary>
    /// Envía a impresión un documento ya generado por <see cref="CreateDocumentAsync"/>.
    /// No lo recrea ni recalcula las imágenes. Devuelve true solo si el trabajo se envió.
    /// </summary>
    public async Task<bool> PrintAsync(
        FixedDocument document,
        IEnumerable<BarcodeItemVM> items,
        BarcodeLabelTemplate template,
        Settings cfg,
        CancellationToken cancellationToken)
    {
        // None selects the driver path with the prepared document; ZPL, EscPos and Tspl ignore the
        // document and rebuild labels from items.
        var lang = EffectiveThermalLanguage(cfg);
        if (lang == ThermalLanguage.None)
        {
            return await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // queueResolved comes back true only when a configured printer name was found in
                // the spooler, and only then is the dialog skipped.
                var pd = ConfigurePrintDialog(cfg, out bool queueResolved);
                // Solo se muestra el diálogo cuando no hay impresora configurada o la configurada
                // no se puede resolver en el spooler; si no, imprime directo.
                if (ShouldAskWithPrintDialog(BarcodePrintSettingsHelper.GetPrinterName(cfg), queueResolved)
                    && pd.ShowDialog() != true)
                    return false;
                // Any exception in this block, from the driver or from placement, ends in an error
                // message and a false result.
                try
                {
                    // El diálogo puede recrear el PrintTicket: se vuelve a aplicar el ticket
                    // justo antes de imprimir.
                    ApplyTicketSettings(pd.PrintTicket, cfg);
                    // On A4 this returns the same document; on roll media it returns a new one
                    // whose pages take over the elements of document, so the document passed in is
                    // left with empty pages and a later print needs a new CreateDocumentAsync.
                    var placed = ApplyDriverPlacement(document, pd, cfg);
                    pd.PrintDocument(placed.DocumentPaginator, "Etiquetas de códigos de barras");
                    // Logging and history run only after PrintDocument returns without throwing;
                    // the log records the queue that the dialog ended with.
                    LogPrintJob("WPF", pd.PrintQueue?.FullName, items, template, cfg, lang);
                    HistoryStore.RecordPrinted(items);
                    return true;
                }
                catch (Exception ex)
                {
                    // The message appends the exception text to a fixed prefix; the method then
                    // falls through to return false.
                    CustomMessageBox.Show("No se pudo imprimir. " + ex.Message, "Impresión",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return false;
            }, System.Windows.Threading.DispatcherPriority.Background, cancellationToken).Task;
        }
        // On this route the FixedDocument argument is not used; each selected item is encoded
        // again in the chosen printer language.
        return await PrintRawThermalAsync(items, template, cfg, lang, cancellationToken);
    }

    // ── Impresión térmica RAW ────────────────────────────────────────

    /// <summary>
    /// Lenguaje térmico efectivo: nunca en tamaño A4 (se usa el driver Windows).
    /// Si no, el configurado.
    /// </summary>
    internal static ThermalLanguage EffectiveThermalLanguage(Settings cfg)
    {
        // A4 media always wins over the configured language, so sheet printing never produces raw
        // commands.
        if (BarcodePrintSettingsHelper.UsesA4Media(cfg))
            return ThermalLanguage.None;
        // The value is trimmed and upper-cased, so " zpl " maps to ZPL, while null, "NONE",
        // "ESC-POS" with a hyphen or any other unknown text maps to None.
        var earlyLang = (cfg.ThermalLanguage?.Trim().ToUpperInvariant() ?? "NONE") switch
        {
            "ZPL" => ThermalLanguage.ZPL,
            "ESC_POS" => ThermalLanguage.EscPos,
            "TSPL" => ThermalLanguage.Tspl,
            _ => ThermalLanguage.None
        };
        return earlyLang;
    }

    /// <summary>
    /// Unlike the driver route, this path always shows the dialog, and the raw data goes to the
    /// full name of whatever queue is chosen there.
    /// </summary>
    private async Task<bool> PrintRawThermalAsync(
        IEnumerable<BarcodeItemVM> items,
        BarcodeLabelTemplate template,
        Settings cfg,
        ThermalLanguage mode,
        CancellationToken ct)
    {
        return await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                // El comando térmico se envía al spool RAW de la impresora elegida en el diálogo.
                var pd = ConfigurePrintDialog(cfg);
                // Closing or cancelling the dialog returns false with nothing sent, logged or
                // recorded.
                if (pd.ShowDialog() != true)
                    return false;
                var printerName = pd.PrintQueue.FullName;

                // Defaults of 57 × 30 mm and 203 dpi apply whenever the settings hold zero or
                // less.
                var (labelWidth, labelHeight, gap, thermalDpi) = ResolveThermalDims(cfg);
                // All three backends get the same dpi, but BuildThermalPayload uses only the one
                // that matches mode.
                var zpl = new ZplBackend(thermalDpi);
                var esc = new EscPosBackend(thermalDpi);
                var tspl = new TsplBackend(thermalDpi);

                // Same filter as CreateDocumentAsync, but here an empty selection shows a warning
                // and returns false instead of throwing.
                var selected = items.Where(c => c.IsSelected && c.Copies > 0).ToList();
                if (selected.Count == 0)
                {
                    CustomMessageBox.Show("Seleccione al menos un código.", "Impresión",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                var sb = new StringBuilder();
                // Each item is encoded once and its text repeated EffectiveCopies times, so Copies
                // 5 appends it five times and Copies 2000 appends it 999 times.
                foreach (var it in selected)
                {
                    ct.ThrowIfCancellationRequested();
                    var labelPayload = BuildThermalPayload(mode, zpl, esc, tspl,
                        labelWidth, labelHeight, gap, it, template);
                    // A blank payload adds no copies at all, so an item whose backend returns
                    // nothing is left out of the job.
                    if (string.IsNullOrWhiteSpace(labelPayload))
                        continue;
                    // Las copias viajan cableadas en UN solo paquete por barcode.
                    for (int c = 0; c < EffectiveCopies(it.Copies); c++)
                        sb.Append(labelPayload);
                }
                // When every payload came out blank, nothing is sent and no history is written.
                if (sb.Length == 0)
                    return false;

                // ESC/POS and TSPL use their backend's TextEncoding; ZPL, and any other mode, use
                // ASCII.
                var encoding = ResolveThermalEncoding(mode, esc, tspl);
                // Every label and copy travels in one string, so the whole selection is a single
                // raw spool job.
                RawPrinterHelper.SendStringToPrinter(printerName, sb.ToString(), encoding);

                // Only the filtered selection is recorded, and only after the send call returns
                // without an exception.
                HistoryStore.RecordPrinted(selected);
                // From PrintAsync only ZPL, Tspl or EscPos reach this method, so the fallback arm
                // names EscPos.
                var modeName = mode switch
                {
                    ThermalLanguage.ZPL => "ZPL",
                    ThermalLanguage.Tspl => "TSPL",
                    _ => "ESC_POS"
                };
                LogPrintJob(modeName, printerName, selected, template, cfg, mode);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the callback, including the OperationCanceledException
                // from the ct checks, end here as a message box and false.
                CustomMessageBox.Show("No se pudo imprimir. " + ex.Message, "Impresión",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }, System.Windows.Threading.DispatcherPriority.Background, ct).Task;
    }

    /// <summary>
    /// Dimensiones térmicas de la etiqueta en mm (ancho, alto, separación) y dpi, tomadas
    /// de la configuración con sus valores por defecto.
    /// </summary>
    private static (double widthMm, double heightMm, double gap, int dpi) ResolveThermalDims(Settings cfg)
    {
        // A configured size of zero or less falls back to 57 mm wide and 30 mm tall, and the outer
        // Max keeps each dimension at 1 mm or more.
        double pw = Math.Max(1, cfg.LabelPaperWidth > 0 ? cfg.LabelPaperWidth : 57);
        double ph = Math.Max(1, cfg.LabelPaperHeight > 0 ? cfg.LabelPaperHeight : 30);
        // A negative gap becomes 0, so the thermal backends never receive a negative separation.
        double gap = Math.Max(0, cfg.LabelGap);
        // Dpi is read from Settings.Default, not from cfg, and falls back to 203 when it is zero
        // or less.
        int dpi = Settings.Default.BarcodeDpi > 0 ? Settings.Default.BarcodeDpi : 203;
        return (pw, ph, gap, dpi);
    }

    /// <summary>
    /// Every backend gets the same argument list from the item and template; None produces an empty
    /// string, which callers skip or append as nothing.
    /// </summary>
    private static string BuildThermalPayload(
        ThermalLanguage mode,
        ZplBackend zpl,
        EscPosBackend esc,
        TsplBackend tspl,
        double wMm,
        double hMm,
        double gap,
        BarcodeItemVM it,
        BarcodeLabelTemplate template)
        => mode switch
        {
            ThermalLanguage.ZPL => zpl.BuildLabel(wMm, hMm, gap, it.Code, it.Articulo, it.Price,
                template.ShowName, template.ShowPrice, it.VentaPorPeso, template, it.Iva, it.Dato, it.UnidadMedida,
                it.Talle, it.Color, it.Marca),
            ThermalLanguage.EscPos => esc.BuildLabel(wMm, hMm, gap, it.Code, it.Articulo, it.Price,
                template.ShowName, template.ShowPrice, it.VentaPorPeso, template, it.Iva, it.Dato, it.UnidadMedida,
                it.Talle, it.Color, it.Marca),
            ThermalLanguage.Tspl => tspl.BuildLabel(wMm, hMm, gap, it.Code, it.Articulo, it.Price,
                template.ShowName, template.ShowPrice, it.VentaPorPeso, template, it.Iva, it.Dato, it.UnidadMedida,
                it.Talle, it.Color, it.Marca),
            _ => string.Empty
        };

    /// <summary>
    /// Selects the text encoding for the raw send, matching the backend chosen for the payload.
    /// </summary>
    private static Encoding ResolveThermalEncoding(ThermalLanguage mode, EscPosBackend esc, TsplBackend tspl)
        => mode switch
        {
            ThermalLanguage.EscPos => esc.TextEncoding,
            ThermalLanguage.Tspl => tspl.TextEncoding,
            _ => Encoding.ASCII
        };

    /// <summary>
    /// Always builds ZPL whatever language is configured, and returns the millimetre size and dpi
    /// it used along with the command text.
    /// </summary>
    public (string zpl, double widthMm, double heightMm, int dpi) BuildZplPreview(
        BarcodeItemVM item,
        BarcodeLabelTemplate template,
        Settings cfg)
    {
        var (wMm, hMm, gap, dpi) = ResolveThermalDims(cfg);
        var zpl = new ZplBackend(dpi).BuildLabel(wMm, hMm, gap, item.Code, item.Articulo,
            item.Price, template.ShowName, template.ShowPrice, item.VentaPorPeso, template, item.Iva, item.Dato, item.UnidadMedida,
            item.Talle, item.Color, item.Marca);
        return (zpl, wMm, hMm, dpi);
    }

    /// <summary>
    /// Etiqueta de prueba. La impresora se elige SIEMPRE por el diálogo; cancelarlo no imprime.
    /// </summary>
    public async Task PrintTestAsync(BarcodeItemVM item, BarcodeLabelTemplate template, Settings cfg, CancellationToken ct)
    {
        // The test uses the route of the configured language, but it takes its printer from the
        // dialog instead of the saved printer name.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var pd = ConfigurePrintDialog(cfg);
                if (pd.ShowDialog() != true)
                    return;

                // On the driver branch this name is not used; the dialog's own queue receives the
                // document.
                string printerName = pd.PrintQueue.FullName;
                var lang = EffectiveThermalLanguage(cfg);
                // The driver branch builds a one-item document synchronously here, so the item is
                // printed once whatever its Copies or IsSelected values.
                if (lang == ThermalLanguage.None)
                {
                    // No progress is reported, and startCell keeps its default of 1, so on A4 the
                    // label goes in the first cell.
                    var doc = CreateDocument(new List<BarcodeItemVM> { item }, template, cfg, null, ct);
                    // The ticket is applied again after the dialog, as in PrintAsync, before
                    // placement and printing.
                    ApplyTicketSettings(pd.PrintTicket, cfg);
                    var placed = ApplyDriverPlacement(doc, pd, cfg);
                    pd.PrintDocument(placed.DocumentPaginator, "Etiqueta de prueba");
                }
                else
                {
                    var (labelWidth, labelHeight, gap, thermalDpi) = ResolveThermalDims(cfg);
                    var zpl = new ZplBackend(thermalDpi);
                    var esc = new EscPosBackend(thermalDpi);
                    var tspl = new TsplBackend(thermalDpi);
                    var labelPayload = BuildThermalPayload(lang, zpl, esc, tspl,
                        labelWidth, labelHeight, gap, item, template);
                    // A single payload is sent with no copy repetition, and a test print writes
                    // neither history nor a log entry.
                    if (!string.IsNullOrWhiteSpace(labelPayload))
                        RawPrinterHelper.SendStringToPrinter(printerName, labelPayload, ResolveThermalEncoding(lang, esc, tspl));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancellation is caught just before this handler and ignored without a message;
                // every other failure is reported here.
                CustomMessageBox.Show("No se pudo imprimir la prueba. " + ex.Message, "Impresión",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }, System.Windows.Threading.DispatcherPriority.Background, ct).Task;
    }

    /// <summary>
    /// Comandos de impresora etiquetera (ZPL/ESC-POS/TSPL) para las etiquetas seleccionadas,
    /// con el tamaño/DPI configurados. null en modo off o nada seleccionado.
    /// </summary>
    public string BuildThermalCommands(IEnumerable<BarcodeItemVM> items, BarcodeLabelTemplate template, Settings cfg)
    {
        // Builds the same text as a raw print but appends each item once, so Copies only decides
        // whether an item is included.
        var lang = EffectiveThermalLanguage(cfg);
        if (lang == ThermalLanguage.None) return null;
        var selected = items.Where(c => c.IsSelected && c.Copies > 0).ToList();
        if (selected.Count == 0) return null;
        var (wMm, hMm, gap, dpi) = ResolveThermalDims(cfg);
        var zpl = new ZplBackend(dpi);
        var esc = new EscPosBackend(dpi);
        var tspl = new TsplBackend(dpi);

        var sb = new StringBuilder();
        foreach (var it in selected)
            sb.Append(BuildThermalPayload(lang, zpl, esc, tspl, wMm, hMm, gap, it, template));
        return sb.ToString();
    }

    /// <summary>Diálogo de impresora con el ticket de etiqueta aplicado.</summary>
    private PrintDialog ConfigurePrintDialog(Settings cfg)
        => ConfigurePrintDialog(cfg, out _);

    /// <summary>
    /// Igual que <see cref="ConfigurePrintDialog(Settings)"/> pero informa por
    /// <paramref name="queueResolved"/> si la impresora configurada se encontró en el spooler.
    /// </summary>
    internal PrintDialog ConfigurePrintDialog(Settings cfg, out bool queueResolved)
    {
        // A fresh dialog starts on its default queue, which stays in place when no name is
        // configured or the lookup throws.
        var pd = new PrintDialog();
        queueResolved = false;
        string name = BarcodePrintSettingsHelper.GetPrinterName(cfg);
        if (!string.IsNullOrWhiteSpace(name))
        {
            try
            {
                // The lookup uses a PrintServer for the local machine; an unknown name throws and
                // is swallowed below, leaving queueResolved false.
                pd.PrintQueue = new PrintServer().GetPrintQueue(name);
                queueResolved = pd.PrintQueue != null;
            }
            catch { /* si no se encuentra, el diálogo pregunta */ }
        }
        // ApplyTicketSettings writes to the ticket, so a dialog without one gets an empty ticket
        // first.
        pd.PrintTicket ??= new PrintTicket();
        ApplyTicketSettings(pd.PrintTicket, cfg);
        return pd;
    }

    /// <summary>
    /// Se pregunta con el diálogo cuando no hay impresora configurada o no se pudo resolver.
    /// </summary>
    internal static bool ShouldAskWithPrintDialog(string configuredPrinterName, bool queueResolved)
        => string.IsNullOrWhiteSpace(configuredPrinterName) || !queueResolved;

    /// <summary>
    /// Requested media is label height plus gap, so 57 × 30 mm with a 2 mm gap becomes 57 × 32 mm,
    /// about 215.43 × 120.94 DIU.
    /// </summary>
    private void ApplyTicketSettings(PrintTicket ticket, Settings cfg)
    {
        // Unlike ResolveThermalDims, there is no 1 mm floor here; only zero or less falls back to
        // a default.
        double heightMm = cfg.LabelPaperHeight > 0 ? cfg.LabelPaperHeight : 30;
        double gapMm = Math.Max(0, cfg.LabelGap);
        double pageHeightMm = heightMm + gapMm;
        double widthMm = cfg.LabelPaperWidth > 0 ? cfg.LabelPaperWidth : 57;

        // En rollo se pide el tamaño de la etiqueta más la separación; en A4, la hoja completa.
        if (BarcodePrintSettingsHelper.UsesA4Media(cfg))
            ticket.PageMediaSize = new PageMediaSize(MmToDiu(A4PaperWidthMm), MmToDiu(A4PaperHeightMm));
        else if (widthMm > 0 && pageHeightMm > 0)
            ticket.PageMediaSize = new PageMediaSize(MmToDiu(widthMm), MmToDiu(pageHeightMm));

        // Some drivers reject the borderless request; the exception is ignored so media size and
        // resolution still apply.
        try
        {
            ticket.PageBorderless = PageBorderless.Borderless;
        }
        catch
        {
        }

        // A square resolution is requested only when a dpi is configured; otherwise the driver's
        // resolution stays as it is.
        if (Settings.Default.BarcodeDpi > 0)
        {
            try
            {
                int dpi = Settings.Default.BarcodeDpi;
                ticket.PageResolution = new PageResolution(dpi, dpi);
            }
            catch
            {
            }
        }

        // El driver valida el ticket; la media validada se conserva solo si no es menor
        // que la pedida.
        try
        {
            // Validation runs against the configured printer, or against the local default queue
            // when no name is set, not necessarily the queue chosen in the dialog.
            var server = new PrintServer();
            string printerName = BarcodePrintSettingsHelper.GetPrinterName(cfg);
            PrintQueue queue = !string.IsNullOrWhiteSpace(printerName)
                ? server.GetPrintQueue(printerName)
                : LocalPrintServer.GetDefaultPrintQueue();
            if (queue is not null)
            {
                // The requested ticket is merged over the queue's user ticket, and the driver
                // returns what it will actually use.
                var validated = queue.MergeAndValidatePrintTicket(queue.UserPrintTicket, ticket);
                if (validated.ValidatedPrintTicket is { } vpt)
                {
                    // With a request of 215 × 121 DIU, a validated 216 × 121 is adopted, while a
                    // validated 200 × 121 is ignored and the request kept.
                    if (vpt.PageMediaSize is { Width: { } ew, Height: { } eh } &&
                        ticket.PageMediaSize is { Width: { } pw, Height: { } ph } &&
                        ew >= pw && eh >= ph)
                        ticket.PageMediaSize = vpt.PageMediaSize;
                    // Resolution and borderless setting, unlike media size, are taken from the
                    // validated ticket whenever it has them.
                    if (vpt.PageResolution is not null)
                        ticket.PageResolution = vpt.PageResolution;
                    if (vpt.PageBorderless is { } borderlessValue)
                        ticket.PageBorderless = borderlessValue;
                }
            }
        }
        catch
        {
            // Si no se pueden validar las capacidades, se sigue con el ticket pedido.
        }
    }

    // ── Helpers privados ─────────────────────────────────────────────

    private static void LogPrintJob(
        string modeName,
        string printerName,
        IEnumerable<BarcodeItemVM> items,
        BarcodeLabelTemplate template,
        Settings cfg,
        ThermalLanguage thermalLanguage)
    {
        // The selection is recomputed with the same filter as the print paths; for the WPF route
        // the log therefore describes selected items even though the full sequence is passed in.
        var selected = items.Where(c => c.IsSelected && c.Copies > 0).ToList();
        // Copies 3 and 2 give 5; the raw route's 999 cap is not applied to this count.
        int totalCopies = selected.Sum(c => Math.Max(1, c.Copies));
        int dpi = Settings.Default.BarcodeDpi > 0 ? Settings.Default.BarcodeDpi : 203;
        double paperWidthMm = cfg.LabelPaperWidth > 0 ? cfg.LabelPaperWidth : 57;
        double paperHeightMm = cfg.LabelPaperHeight > 0 ? cfg.LabelPaperHeight : 30;
        // Template image sizes are in DIU, so an ImageWidth of 192 is logged as 50.8 mm.
        double barcodeWidthMm = Math.Round(DiuToMm(template.ImageWidth), 2);
        double barcodeHeightMm = Math.Round(DiuToMm(template.ImageHeight), 2);

        // Each entry reads as code, an optional bracketed variant summary and the copy count, and
        // at most 20 are listed.
        string selectedItems = string.Join(" | ", selected.Take(20).Select(static it =>
        {
            string variant = string.Empty;
            if (!string.IsNullOrWhiteSpace(it.Talle) || !string.IsNullOrWhiteSpace(it.Color))
            {
                string summary = VariantModeHelper.GetCompactVariantSummary(null, it.Talle, null, it.Color);
                if (!string.IsNullOrWhiteSpace(summary))
                    variant = $" [{summary}]";
            }
            return $"{it.Code}{variant} x{Math.Max(1, it.Copies)}";
        }));
        // With 25 selected items, 20 are listed and the text ends with "... +5 más".
        if (selected.Count > 20)
            selectedItems += $" | ... +{selected.Count - 20} más";

        // Numbers use the invariant culture, so decimal separators in the log do not depend on the
        // machine's regional settings.
        IDictionary<string, string> d = new Dictionary<string, string>
        {
            ["Impresora"] = string.IsNullOrWhiteSpace(printerName) ? "(predeterminada)" : printerName,
            ["Modo"] = modeName,
            ["LenguajeTermico"] = thermalLanguage.ToString(),
            ["EtiquetasDistintas"] = selected.Count.ToString(CultureInfo.InvariantCulture),
            ["EtiquetasTotales"] = totalCopies.ToString(CultureInfo.InvariantCulture),
            ["LabelSizeMm"] = $"{paperWidthMm.ToString("0.##", CultureInfo.InvariantCulture)}x{paperHeightMm.ToString("0.##", CultureInfo.InvariantCulture)}",
            ["BarcodeSizeMm"] = $"{barcodeWidthMm.ToString("0.##", CultureInfo.InvariantCulture)}x{barcodeHeightMm.ToString("0.##", CultureInfo.InvariantCulture)}",
            ["GapMm"] = cfg.LabelGap.ToString(CultureInfo.InvariantCulture),
            ["SpacingDiu"] = template.Spacing.ToString("0.##", CultureInfo.InvariantCulture),
            ["Media"] = BarcodePrintSettingsHelper.UsesA4Media(cfg) ? "A4" : "ROLL",
            ["PaperWidthMm"] = paperWidthMm.ToString(CultureInfo.InvariantCulture),
            ["Dpi"] = dpi.ToString(CultureInfo.InvariantCulture),
            ["ShowName"] = template.ShowName.ToString(),
            ["ShowPrice"] = template.ShowPrice.ToString(),
            ["ShowTalle"] = template.ShowTalle.ToString(),
            ["ShowColor"] = template.ShowColor.ToString(),
            ["ShowMarca"] = template.ShowMarca.ToString(),
            ["Modelo"] = template.Modelo,
            ["TalleEstilo"] = template.TalleEstilo,
            ["Bloques"] = string.Join(",", template.OrdenBloques),
            ["ShowTalleColor"] = template.ShowTalleColor.ToString(),
            ["TalleDivisor"] = Settings.Default.BarcodeTalleDivisor.ToString(CultureInfo.InvariantCulture),
            ["FontPrice"] = template.PriceFontSize.ToString("0.##", CultureInfo.InvariantCulture),
            ["FontCode"] = template.CodeFontSize.ToString("0.##", CultureInfo.InvariantCulture),
            ["FontName"] = template.NameFontSize.ToString("0.##", CultureInfo.InvariantCulture),
            ["FontDetail"] = template.DetailsFontSize.ToString("0.##", CultureInfo.InvariantCulture),
            ["Items"] = selectedItems
        };
        AppLog.Info("Etiquetas", "ImprimirCodigosBarra",
            "Se enviaron etiquetas de códigos de barras a impresión.", "OK", extra: d);
    }

    // ── Generación del documento ─────────────────────────────────────

    internal FixedDocument CreateDocument(
        List<BarcodeItemVM> etiquetas,
        BarcodeLabelTemplate template,
        Settings cfg,
        IProgress<double> progress,
        CancellationToken cancellationToken,
        int startCell = 1)
    {
        // Tamaño de la etiqueta en milímetros — viene de Settings, no del template.
        int labelWidthMm = cfg.LabelPaperWidth > 0 ? cfg.LabelPaperWidth : 57;
        // Same 57 × 30 mm defaults as the driver ticket; the template does not decide the label
        // size.
        double labelHeightMm = cfg.LabelPaperHeight > 0 ? cfg.LabelPaperHeight : 30;
        double gap = Math.Max(0, cfg.LabelGap);

        // The sheet geometry is resolved even on roll media, but it is only read when useA4 is
        // true.
        bool useA4 = ShouldUseA4Layout(cfg);
        // En A4 cada celda usa la medida de la grilla de la hoja.
        SheetGeometry a4Sheet = BarcodeSheetLayout.Resolve(
            cfg.BarcodeA4Grid, labelWidthMm, labelHeightMm, gap);
        // On A4 each panel is rendered at the grid cell's size, and the configured label size is
        // used only as input to the geometry.
        double labelWidth = useA4 ? a4Sheet.CellWidthMm : labelWidthMm;
        if (useA4) labelHeightMm = a4Sheet.CellHeightMm;

        int totalItems = etiquetas.Count;

        // Fase 1: construir los paneles (la parte lenta).
        var panels = new List<FrameworkElement>(totalItems);
        // Progress for four labels reports 0, 0.125, 0.25 and 0.375; the page phase then carries
        // it to 1.0.
        for (int i = 0; i < totalItems; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = etiquetas[i];
            // Every repeated copy gets its own panel, because one element cannot sit on more than
            // one page.
            var panel = BarcodeLabelRenderer.BuildBarcodePanel(
                new CustomBarcode(item.Code, item.Articulo, item.Price, item.VentaPorPeso),
                template, labelWidth, labelHeightMm, item.Iva, item.Dato, item.UnidadMedida,
                item.Talle, item.Color, item.Marca);
            panels.Add(panel);

            progress?.Report((double)i / totalItems * 0.5);
        }

        // Fase 2: armar las páginas (rápido).
        double labelWidthDiu = MmToDiu(labelWidth);
        double labelHeightDiu = MmToDiu(labelHeightMm);
        double gapDiu = MmToDiu(gap);
        // startCell matters only on the A4 path; roll documents always start with the first label.
        if (!useA4)
            return CreateRollDocument(panels, labelWidthDiu, labelHeightDiu, gapDiu, progress, cancellationToken);
        return CreateA4Document(panels, a4Sheet, startCell, progress, cancellationToken);
    }

    /// <summary>
    /// Mide y ordena cada página, decodifica las imágenes guardadas en Base64 en el Tag
    /// y congela los bitmaps.
    /// </summary>
    private static void PrepareImages(FixedDocument doc)
    {
        // Runs a full layout pass per page so that VisualTreeHelper can reach the Image elements,
        // which the visual tree holds only after layout.
        foreach (PageContent pageContent in doc.Pages)
        {
            FixedPage page = pageContent.GetPageRoot(forceReload: true);
            if (page is null) continue;
            page.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            page.Arrange(new Rect(page.DesiredSize));
            page.UpdateLayout();
            bool changed = false;
            foreach (Image img in FindImages(page))
            {
                // Images without a bitmap source but with Base64 text in Tag are decoded; OnLoad
                // makes EndInit read the whole stream, so it can be disposed when the block ends.
                if (img.Source is not BitmapSource && img.Tag is string base64 && base64.Length > 0)
                {
                    try
                    {
                        byte[] encoded = System.Convert.FromBase64String(base64);
                        using var encodedStream = new MemoryStream(encoded);
                        var decoded = new BitmapImage();
                        decoded.BeginInit();
                        decoded.CacheOption = BitmapCacheOption.OnLoad;
                        decoded.StreamSource = encodedStream;
                        decoded.EndInit();
                        // A frozen bitmap is immutable and can be read from threads other than the
                        // one that created it.
                        decoded.Freeze();
                        img.Source = decoded;
                        changed = true;
                    }
                    catch { /* imagen no decodificable: se deja como está */ }
                }
                // Bitmaps assigned elsewhere are frozen here too when possible.
                if (img.Source is BitmapSource bmp && bmp.CanFreeze && !bmp.IsFrozen)
                { bmp.Freeze(); changed = true; }
                // changed is not reset between images, so after the first change the page layout
                // runs again for every later image on that page.
                if (changed)
                {
                    page.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    page.Arrange(new Rect(page.DesiredSize));
                    page.UpdateLayout();
                }
            }
        }
    }

    /// <summary>
    /// A null cfg always gives the roll layout.
    /// </summary>
    private static bool ShouldUseA4Layout(Settings cfg)
        => cfg is not null && BarcodePrintSettingsHelper.UsesA4Media(cfg);

    /// <summary>
    /// Each panel gets its own page of label height plus gap, and the document's page size matches
    /// that page.
    /// </summary>
    private FixedDocument CreateRollDocument(
        List<FrameworkElement> panels,
        double labelWidth,
        double labelHeight,
        double gap,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        double pageWidth = labelWidth;
        double pageHeight = labelHeight + gap;

        var doc = new FixedDocument
        {
            DocumentPaginator = { PageSize = new Size(pageWidth, pageHeight) }
        };

        int done = 0;
        int total = panels.Count;
        foreach (var panelElement in panels)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = new FixedPage
            {
                Width = pageWidth,
                Height = pageHeight,
                Background = Brushes.White
            };
            var pageContainer = new Grid
            {
                Width = pageWidth,
                Height = pageHeight,
                Background = Brushes.White
            };
            // The first row holds the label at its exact height; the second is the gap, which has
            // zero height when gap is 0.
            pageContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(labelHeight) });
            pageContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(gap) });
            Grid.SetRow(panelElement, 0);
            pageContainer.Children.Add(panelElement);

            if (gap > 0)
            {
                var gapPanel = new Grid { Background = Brushes.Transparent };
                Grid.SetRow(gapPanel, 1);
                // BarcodeDpi is an integer, so 203 / 300 gives 0 and the line is 1 DIU thick,
                // while 600 dpi gives 2 DIU; the black rule sits at the bottom of the gap row.
                double separatorHeight = Math.Max(1, Settings.Default.BarcodeDpi / 300);
                var separator = new Rectangle
                {
                    Fill = Brushes.Black,
                    Height = separatorHeight,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Opacity = 1
                };
                gapPanel.Children.Add(separator);
                pageContainer.Children.Add(gapPanel);
            }

            // The container is placed at the page origin; ApplyRollPlacement later moves it,
            // because it is the only Grid that is a direct child of the page.
            FixedPage.SetTop(pageContainer, 0);
            FixedPage.SetLeft(pageContainer, 0);
            page.Children.Add(pageContainer);

            // IAddChild is how a FixedPage is attached to a PageContent in code.
            var pageContent = new PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
            doc.Pages.Add(pageContent);

            done++;
            // done is counted before reporting, so the last page reports exactly 1.0.
            progress?.Report(0.5 + (double)done / total * 0.5);
        }

        // With no panels the loop never reports, so completion is reported here.
        if (total == 0) progress?.Report(1.0);
        return doc;
    }

    /// <summary>
    /// Sheet pages are A4 size, and each label goes at its cell position; for example, a 5 mm left
    /// margin, 50 mm cells and a 2 mm gap put column 2 at 5 + 2 × 52 = 109 mm.
    /// </summary>
    private FixedDocument CreateA4Document(
        List<FrameworkElement> panels,
        SheetGeometry sheet,
        int startCell,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        double pageWidth = MmToDiu(A4PaperWidthMm);
        double pageHeight = MmToDiu(A4PaperHeightMm);
        double cellWidth = MmToDiu(sheet.CellWidthMm);
        double cellHeight = MmToDiu(sheet.CellHeightMm);
        double marginLeft = MmToDiu(sheet.MarginLeftMm);
        double marginTop = MmToDiu(sheet.MarginTopMm);
        double gapX = MmToDiu(sheet.GapXMm);
        double gapY = MmToDiu(sheet.GapYMm);

        var doc = new FixedDocument
        {
            DocumentPaginator = { PageSize = new Size(pageWidth, pageHeight) }
        };

        int total = panels.Count;
        int done = 0;
        FixedPage currentPage = null;
        int currentSheet = -1;
        foreach (SheetSlot slot in BarcodeSheetLayout.Place(total, startCell, sheet))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A page opens whenever the slot's sheet index differs from the last one, so slots
            // must arrive grouped by sheet to fill one page per sheet.
            if (slot.Sheet != currentSheet)
            {
                // Hoja nueva con el tamaño de la hoja física.
                currentSheet = slot.Sheet;
                currentPage = new FixedPage
                {
                    Width = pageWidth,
                    Height = pageHeight,
                    Background = Brushes.White
                };
                var pageContent = new PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(currentPage);
                doc.Pages.Add(pageContent);
            }

            // Panels are used in list order, one per slot, so Place must not yield more slots than
            // there are panels.
            FrameworkElement panel = panels[done++];
            FixedPage.SetLeft(panel, marginLeft + slot.Column * (cellWidth + gapX));
            FixedPage.SetTop(panel, marginTop + slot.Row * (cellHeight + gapY));
            currentPage.Children.Add(panel);

            progress?.Report(0.5 + (double)done / total * 0.5);
        }

        if (total == 0) progress?.Report(1.0);
        return doc;
    }

    /// <summary>
    /// Aplica al documento el desplazamiento y la escala de la etiqueta que corresponden a la
    /// impresora elegida. En A4 el documento se imprime tal cual.
    /// </summary>
    private FixedDocument ApplyDriverPlacement(FixedDocument doc, PrintDialog pd, Settings cfg)
    {
        // Formats an optional millimetre value with up to three decimals, or "-" when it is null.
        static string Mm(double? value) => value?.ToString("0.###", CultureInfo.InvariantCulture) ?? "-";

        // Sheet documents are printed with no offset or scale; images are prepared again and the
        // pages recounted.
        if (ShouldUseA4Layout(cfg))
        {
            PrepareImages(doc);
            doc.DocumentPaginator.ComputePageCount();
            return doc;
        }

        string queueName = pd.PrintQueue?.FullName ?? string.Empty;
        double labelWidthMm = cfg.LabelPaperWidth > 0 ? cfg.LabelPaperWidth : 57;
        // The placement depends on the queue name, the label width, the queue's capabilities and
        // the ticket already applied.
        var capabilities = new PrintQueueCapabilities(pd.PrintQueue);
        LabelPlacement p = BarcodeLabelOffset.Resolve(queueName, labelWidthMm, capabilities, pd.PrintTicket);
        FixedDocument placed = PlaceForRoll(doc, p);

        // Registro informativo del área imprimible del driver y la calibración aplicada.
        try
        {
            // Placement happens before this block, so a failure in the logging below cannot change
            // what gets printed.
            var ima = capabilities.GetImageableArea(pd.PrintTicket);
            var (calH, calV, calW) = PrintHelpers.GetCalibrationMm(queueName);
            AppLog.Info("Etiquetas", "AreaImprimibleDriver",
                "Area imprimible reportada por el driver y desplazamiento aplicado a la etiqueta.",
                "TRACE", extra: new Dictionary<string, string>
                {
                    ["Impresora"] = string.IsNullOrWhiteSpace(queueName) ? "(predeterminada)" : queueName,
                    ["EtiquetaAnchoMm"] = Mm(labelWidthMm),
                    ["OrigenXMm"] = Mm(ima?.OriginX),
                    ["OrigenYMm"] = Mm(ima?.OriginY),
                    ["ImprimibleAnchoMm"] = Mm(ima?.ExtentWidth),
                    ["ImprimibleAltoMm"] = Mm(ima?.ExtentHeight),
                    ["CalibracionHorizontalMm"] = Mm(calH),
                    ["CalibracionVerticalMm"] = Mm(calV),
                    ["CalibracionAnchoMm"] = Mm(calW),
                    ["DesplazamientoXMm"] = Mm(p.LeftMm),
                    ["DesplazamientoYMm"] = Mm(p.TopMm),
                    ["Escala"] = p.Scale.ToString("0.####", CultureInfo.InvariantCulture)
                });
        }
        catch { /* informativo: nunca bloquea la impresión */ }

        return placed;
    }

    /// <summary>
    /// Carril de impresora de rollo: pasa las etiquetas a un documento nuevo, les aplica el
    /// desplazamiento/escala y prepara las imágenes.
    /// </summary>
    internal static FixedDocument PlaceForRoll(FixedDocument document, LabelPlacement placement)
    {
        // The order matters: elements move to new pages first, then receive offset and scale, and
        // only then are images decoded and frozen on the final pages.
        FixedDocument output = WithFreshPages(document);
        ApplyRollPlacement(output, placement);
        PrepareImages(output);
        output.DocumentPaginator.ComputePageCount();
        return output;
    }

    // Mueve el contenido de cada página a páginas nuevas de un FixedDocument nuevo con el
    // mismo tamaño. Los elementos se quitan de las páginas originales.
    private static FixedDocument WithFreshPages(FixedDocument shown)
    {
        // The new document keeps the paginator page size of the document it takes the elements
        // from.
        var fresh = new FixedDocument();
        fresh.DocumentPaginator.PageSize = shown.DocumentPaginator.PageSize;
        foreach (PageContent pageContent in shown.Pages)
        {
            FixedPage shownPage = pageContent.GetPageRoot(forceReload: false);
            if (shownPage is null) continue;
            var newPage = new FixedPage
            {
                Width = shownPage.Width,
                Height = shownPage.Height,
                Background = shownPage.Background
            };
            // A snapshot is iterated because the collection changes during the loop; each child is
            // removed first, since an element can have only one parent.
            foreach (UIElement child in shownPage.Children.Cast<UIElement>().ToList())
            {
                shownPage.Children.Remove(child);
                newPage.Children.Add(child);
            }
            var newContent = new PageContent();
            ((System.Windows.Markup.IAddChild)newContent).AddChild(newPage);
            fresh.Pages.Add(newContent);
        }
        return fresh;
    }

    /// <summary>
    /// Desplaza cada contenedor de etiqueta de la página y, si la escala es menor a 1,
    /// reduce su contenido.
    /// </summary>
    internal static void ApplyRollPlacement(FixedDocument doc, LabelPlacement placement)
    {
        // Every page gets the same offset; only Grid children of the page move, which in a roll
        // document means the label container.
        foreach (PageContent pageContent in doc.Pages)
        {
            FixedPage page = pageContent.GetPageRoot(forceReload: true);
            if (page is null) continue;
            foreach (Grid slot in page.Children.OfType<Grid>())
            {
                // Offsets are in millimetres and are converted here, so LeftMm 2 moves the
                // container about 7.56 DIU to the right.
                FixedPage.SetLeft(slot, MmToDiu(placement.LeftMm));
                FixedPage.SetTop(slot, MmToDiu(placement.TopMm));
                // Only the first child, the label panel, is scaled, and only when Scale is below
                // 1: 0.95 shrinks it and 1.2 leaves it at Identity; as a render transform it
                // leaves layout unchanged and shrinks toward the top-left corner.
                if (slot.Children.Count > 0)
                    slot.Children[0].RenderTransform = placement.Scale < 1
                        ? new ScaleTransform(placement.Scale, placement.Scale)
                        : Transform.Identity;
            }
        }
    }

    /// <summary>
    /// Walks the visual tree depth-first and also returns Image elements nested below other Image
    /// elements.
    /// </summary>
    private static IEnumerable<Image> FindImages(DependencyObject parent)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is Image img) yield return img;
            foreach (Image nested in FindImages(child)) yield return nested;
        }
    }

    /// <summary>
    /// Defaults to the shared LabelPrintHistoryStore.Default; the setter lets another store receive
    /// the printed-item records.
    /// </summary>
    internal LabelPrintHistoryStore HistoryStore { get; set; } = LabelPrintHistoryStore.Default;
}
