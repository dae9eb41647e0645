/*
 * Runs the slow parts of a checkout off the UI thread and manages the sales screen's setup panel
 * and snackbar messages. QueueNoFiscalPdfGeneration and QueueFiscalPdfGeneration each start a
 * background task that writes the main receipt PDF, may write an exchange ticket beside it, and,
 * if printing was requested, hand a list of CobroPrintJob entries to QueueCobroPrintJobs. That
 * method prints them one after another in its own task. Failures are logged through AppLog rather
 * than thrown back to the caller. The setup panel is prepared by
 * IniciarPanelConfiguracionVentasAsync, which loads permissions once and then lets
 * ActualizarPanelConfiguracionVentas build the checklist shown to the user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PdfiumViewer;
using SkiaSharp;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfImage = System.Windows.Controls.Image;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPasswordBox = System.Windows.Controls.PasswordBox;
using WpfSlider = System.Windows.Controls.Slider;
using WpfTextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns as soon as the work is scheduled, so the caller never sees when the PDF is ready
        /// or whether it failed. An empty or whitespace PathPdf makes the method do nothing at all,
        /// not even write a log entry.
        /// </summary>
        private void QueueNoFiscalPdfGeneration(CobroNoFiscalPdfJob job)
        {
            if (string.IsNullOrWhiteSpace(job.PathPdf))
                return;

            // The task is discarded on purpose. The outcome is reported only through the AppLog
            // entries and the disk-full notice in the catch block below.
            _ = Task.Run(() =>
            {
                // Measures the whole background stage: main PDF, optional exchange ticket and
                // queuing of prints. It does not include the printing itself, which runs in the
                // separate task started by QueueCobroPrintJobs.
                var sw = Stopwatch.StartNew();
                // Stays null unless the exchange ticket was written successfully. The print step
                // uses it to decide whether a second print job is added.
                string? pathPdfCambio = null;

                try
                {
                    AppLog.Info("Ventas", "CobroNoFiscalSegundoPlanoInicio", "Se inicia la generacion no fiscal en segundo plano.", "TRACE", job.OperacionId,
                        null, null, null,
                        new Dictionary<string, string?>
                        {
                            ["VentaId"] = job.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["Items"] = job.ItemsCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["Imprimir"] = job.ImprimirDespuesDeGenerar ? "SI" : "NO",
                            ["Formato"] = job.FormatoTicket,
                            ["Archivo"]  = job.PathPdf
                        });

                    // Runs synchronously on the thread-pool thread. If it throws, the exchange
                    // ticket, the printing and the slow-stage log are all skipped and control goes
                    // straight to the catch block.
                    PdfHelper.GenerarNoFiscal(
                        items: job.Items,
                        cv: job.DatosVenta,
                        total: job.Total,
                        path: job.PathPdf,
                        formato: job.FormatoPdf,
                        ticketId: job.TicketId,
                        moneda: job.Moneda,
                        tasa: job.Tasa,
                        descuentoGlobal: job.DescuentoGlobal,
                        recargoGlobal: job.RecargoGlobal,
                        copias: job.Copias);

                    // Both the flag and a destination folder are required. With no folder the
                    // exchange ticket is skipped silently and only the main ticket can be printed.
                    if (job.GenerarTicketCambio && !string.IsNullOrWhiteSpace(job.CarpetaDestino))
                    {
                        var swTicketCambio = Stopwatch.StartNew();
                        string? ticketBarcodePayload = null;
                        // A barcode is added only in clothing mode and only for a stored sale with
                        // a positive VentaId. If creating the payload throws, the error is
                        // swallowed and the ticket is still generated, just without a barcode.
                        if (Settings.Default.ModoIndumentaria && job.VentaId > 0)
                        {
                            try { ticketBarcodePayload = Helpers.HistorialBarcodeHelper.CreatePayload(job.VentaId, job.TicketId); }
                            catch (Exception) { }
                        }

                        // VentaId values of zero or less become null. Copias is forced to 1 for A4
                        // and otherwise copies job.Copias, so a T80 sale with Copias 2 asks for
                        // two copies inside the exchange-ticket PDF.
                        var ticketCambioDatos = new PdfHelper.TicketCambioDatos
                        {
                            EsFiscal = false,
                            NumeroFiscal = null,
                            NumeroInterno = job.TicketId,
                            VentaId = job.VentaId > 0 ? job.VentaId : (long?)null,
                            Fecha = job.FechaVenta,
                            Moneda = job.Moneda,
                            Tasa = job.Tasa,
                            DescuentoGlobal = job.DescuentoGlobal,
                            Copias = job.FormatoPdf == PdfHelper.TicketFormato.A4 ? 1 : job.Copias,
                            VendedorNombre = job.VendedorNombre,
                            MostrarVendedor = job.MostrarVendedor,
                            EmisorRazonSocial = job.DatosVenta.EmisorRazonSocial,
                            EmisorBusinessName = job.DatosVenta.EmisorBusinessName,
                            EmisorDomicilio   = job.DatosVenta.EmisorDomicilio,
                            EmisorBusinessAddress = job.DatosVenta.EmisorBusinessAddress,
                            EmisorCondicionIva = job.DatosVenta.EmisorCondicionIva,
                            EmisorIngresosBrutos = job.DatosVenta.EmisorIngresosBrutos,
                            EmisorProvincia = job.DatosVenta.EmisorProvincia,
                            EmisorCuit        = job.DatosVenta.EmisorCuit,
                            EmisorFechaInicioActividades = job.DatosVenta.EmisorFechaInicioActividades,
                            Cliente           = PdfHelper.CrearTicketCambioCliente(job.DatosVenta),
                            BarcodePayload = ticketBarcodePayload,
                            BarcodeCaption = "Escanea este codigo para ver la venta"
                        };

                        // The file goes into CarpetaDestino and is named after the ticket; for a
                        // TicketId of 123 it becomes ticket-cambio-123.pdf.
                        var rutaTicketCambio = Path.Combine(job.CarpetaDestino, $"ticket-cambio-{job.TicketId}.pdf");
                        // Uses the Try pattern, so a failure arrives through the out parameter
                        // instead of an exception. It is logged as a warning and does not stop the
                        // flow: the main ticket is still printed if printing was requested.
                        if (!PdfHelper.TryGenerarTicketCambio(job.Items, rutaTicketCambio, job.FormatoPdf, ticketCambioDatos, out var errorTicketCambio))
                        {
                            AppLog.Advertencia("Ventas", "CobroPdfSegundoPlano", "No se pudo generar el ticket de cambio no fiscal en segundo plano.", "FALLA", job.OperacionId,
                                null, null, null,
                                new Dictionary<string, string?>
                                {
                                    ["VentaId"] = job.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    ["Error"] = errorTicketCambio?.Message
                                });
                        }
                        else
                        {
                            pathPdfCambio = rutaTicketCambio;
                            swTicketCambio.Stop();
                            AppLog.Info("Ventas", "CobroNoFiscalSegundoPlanoCambio", "Se genero el ticket de cambio no fiscal en segundo plano.", "TRACE", job.OperacionId,
                                null, null, swTicketCambio.ElapsedMilliseconds,
                                new Dictionary<string, string?>
                                {
                                    ["VentaId"] = job.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    ["Archivo"] = rutaTicketCambio,
                                    ["Formato"] = job.FormatoTicket
                                });
                        }
                    }

                    if (job.ImprimirDespuesDeGenerar)
                    {
                        // Maps the format to a paper width for the printer: T58 gives 58, T80
                        // gives 80, and any other format, including A4, gives 210.
                        var paperWidthMm = job.FormatoPdf == PdfHelper.TicketFormato.T58
                            ? 58
                            : job.FormatoPdf == PdfHelper.TicketFormato.T80 ? 80 : 210;
                        var isA4Print = job.FormatoPdf == PdfHelper.TicketFormato.A4;

                        // The main ticket always comes first in the list. A4 prints once; thermal
                        // formats print job.Copias times, so T58 with Copias 3 prints three.
                        var printJobs = new List<CobroPrintJob>
                        {
                            new(job.PathPdf, isA4Print ? 1 : job.Copias, paperWidthMm, "el ticket")
                        };

                        if (job.GenerarTicketCambio && !string.IsNullOrWhiteSpace(pathPdfCambio))
                        {
                            // The exchange ticket is printed once, after the main ticket, and only
                            // if its file was actually written earlier in this task.
                            printJobs.Add(new CobroPrintJob(pathPdfCambio, 1, paperWidthMm, "el ticket de cambio"));
                        }

                        AppLog.Info("Ventas", "CobroNoFiscalSegundoPlanoImpresion", "Se encolo la impresion no fiscal despues de generar el PDF.", "TRACE", job.OperacionId,
                            null, null, null,
                            new Dictionary<string, string?>
                            {
                                ["VentaId"] = job.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                ["Trabajos"] = printJobs.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                ["Formato"] = job.FormatoTicket
                            }); 

                        // Printing goes to its own background task, so this task finishes without
                        // waiting for the printer.
                        QueueCobroPrintJobs(printJobs, job.OperacionId, job.VentaId, job.ItemsCount, emitirFactura: false, formatoTicket: job.FormatoTicket);
                    }

                    sw.Stop();
                    // Logs only when the elapsed time passes SlowCobroPdfWarningMs. The etapa
                    // label records whether printing was queued, so the two kinds of timing can be
                    // told apart.
                    LogCobroEtapaLenta(
                        "CobroPdfSegundoPlanoLento",
                        "La generacion del comprobante no fiscal en segundo plano demoro mas de lo esperado.",
                        job.OperacionId,
                        sw.ElapsedMilliseconds,
                        SlowCobroPdfWarningMs,
                        BuildCobroPerfExtra(
                            ventaId: job.VentaId,
                            itemsCount: job.ItemsCount,
                            emitirFactura: false,
                            imprimir: job.ImprimirDespuesDeGenerar,
                            formatoTicket: job.FormatoTicket,
                            etapa: job.ImprimirDespuesDeGenerar ? "GeneracionPdfNoFiscalSegundoPlanoConImpresion" : "GeneracionPdfNoFiscalSegundoPlano"));
                }
                catch (Exception ex)
                {
                    AppLog.Error("Ventas", "CobroPdfSegundoPlano", "No se pudo generar el comprobante no fiscal en segundo plano.", ex, "FALLA", job.OperacionId,
                        null, null, null,
                        new Dictionary<string, string?>
                        {
                            ["VentaId"] = job.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["Archivo"] = job.PathPdf,
                            ["Formato"] = job.FormatoTicket
                        });

                    // A full disk additionally triggers a user-facing notice. It gets the file
                    // path and whether printing had been requested.
                    if (DiskSpaceHelper.IsDiskFull(ex))
                        DiskSpaceHelper.NotifyReceiptNotSaved(job.PathPdf, job.ImprimirDespuesDeGenerar);
                }
            });
        }

        /// <summary>
        /// Follows the same flow as the non-fiscal path but takes fiscal data, so the exchange
        /// ticket carries the fiscal number and voucher type.
        /// </summary>
        private void QueueFiscalPdfGeneration(CobroFiscalPdfJob job)
        {
            if (string.IsNullOrWhiteSpace(job.PathPdf))
                return;

            // The lambda is async because the A4 fiscal invoice is produced by an awaited
            // HTML-based helper.
            _ = Task.Run(async () =>
            {
                var sw = Stopwatch.StartNew();
                var swCaea = Stopwatch.StartNew();
                string? pathPdfCambio = null;

                try
                {
                    AppLog.Info("Ventas", "CobroFiscalSegundoPlanoInicio", "Se inicia la generacion fiscal en segundo plano.", "TRACE", job.OperacionId,
                        null, null, null,
                        new Dictionary<string, string?>
                        {
                            ["VentaId"] = job.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["Items"] = job.ItemsCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["Imprimir"] = job.ImprimirDespuesDeGenerar ? "SI" : "NO",
                            ["Formato"] = job.FormatoTicket,
                            ["Archivo"]  = job.PathPdf
                        });

                    // A4 fiscal receipts are rendered through HtmlInvoiceHelper and awaited; T58
                    // and T80 go through PdfHelper.GenerarFiscal synchronously.
                    // ConfigureAwait(false) keeps the rest of the work on the thread pool.
                    if (job.FormatoPdf == PdfHelper.TicketFormato.A4)
                    {
                        await HtmlInvoiceHelper.GenerarFiscalA4PdfAsync(
                            items: job.Items,
                            afip: job.Afip,
                            datos: job.DatosVenta,
                            total: job.Total,
                            pathPdf: job.PathPdf,
                            descuentoGlobal: job.DescuentoGlobal,
                            recargoGlobal: job.RecargoGlobal,
                            moneda: job.Moneda,
                            tasa: job.Tasa,
                            fechaEmision: job.FechaVenta,
                            tipoCbte: job.TipoCbte,
                            copias: job.Copias).ConfigureAwait(false);
                    }
                    else
                    {
                        PdfHelper.GenerarFiscal(
                            items: job.Items,
                            afip: job.Afip,
                            cfg: job.DatosVenta,
                            total: job.Total,
                            path: job.PathPdf,
                            formato: job.FormatoPdf,
                            tipoCbte: job.TipoCbte,
                            moneda: job.Moneda,
                            tasa: job.Tasa,
                            descuentoGlobal: job.DescuentoGlobal,
                            recargoGlobal: job.RecargoGlobal,
                            copias: job.Copias,
                            fechaEmision: job.FechaVenta);
                    }

                    // Same conditions as the non-fiscal branch: the exchange ticket needs both the
                    // flag and a destination folder.
                    if (job.GenerarTicketCambio && !string.IsNullOrWhiteSpace(job.CarpetaDestino))
                    {
                        var swTicketCambio = Stopwatch.StartNew();
                        string? ticketBarcodePayload = null;
                        // The barcode is added only in clothing mode with a positive VentaId. A
                        // failure while building the payload is swallowed and leaves the ticket
                        // without a barcode.
                        if (Settings.Default.ModoIndumentaria && job.VentaId > 0)
                        {
                            try { ticketBarcodePayload = Helpers.HistorialBarcodeHelper.CreatePayload(job.VentaId, job.TicketId); }
                            catch (Exception) { }
                        }

                        // Unlike the non-fiscal ticket, this one is marked fiscal and carries
                        // NumeroFiscal and TipoComprobante. Copias is forced to 1 for A4.
                        var ticketCambioDatos = new PdfHelper.TicketCambioDatos
                        {
                            EsFiscal = true,
                            NumeroFiscal = job.NumeroFiscal,
                            TipoComprobante = job.TipoComprobante,
                            NumeroInterno = job.TicketId,
                            VentaId = job.VentaId > 0 ? job.VentaId : (long?)null,
                            Fecha = job.FechaVenta,
                            Moneda = job.Moneda,
                            Tasa = job.Tasa,
                            DescuentoGlobal = job.DescuentoGlobal,
                            Copias = job.FormatoPdf == PdfHelper.TicketFormato.A4 ? 1 : job.Copias,
                            VendedorNombre = job.VendedorNombre,
                            MostrarVendedor = job.MostrarVendedor,
                            EmisorRazonSocial = job.DatosVenta.EmisorRazonSocial,
                            EmisorBusinessName = job.DatosVenta.EmisorBusinessName,
                            EmisorDomicilio = job.DatosVenta.EmisorDomicilio,
                            EmisorBusinessAddress = job.DatosVenta.EmisorBusinessAddress,
                            EmisorCondicionIva = job.DatosVenta.EmisorCondicionIva,
                            EmisorIngresosBrutos = job.DatosVenta.EmisorIngresosBrutos,
                            EmisorProvincia = job.DatosVenta.EmisorProvincia,
                            EmisorCuit = job.DatosVenta.EmisorCuit,
                            EmisorFechaInicioActividades = job.DatosVenta.EmisorFechaInicioActividades,
                            Cliente = PdfHelper.CrearTicketCambioCliente(job.DatosVenta),
                            BarcodePayload = ticketBarcodePayload,
                            BarcodeCaption = "Escaneá este código para ver la venta"
                        };

                        // The file name has the same shape as in the non-fiscal path, e.g.
                        // ticket-cambio-123.pdf for a TicketId of 123.
                        var rutaTicketCambio = Path.Combine(job.CarpetaDestino, $"ticket-cambio-{job.TicketId}.pdf");
                        // A failed exchange ticket is only logged as a warning; the main fiscal
                        // receipt is still printed if printing was requested.
                        if (!PdfHelper.TryGenerarTicketCambio(job.Items, rutaTicketCambio, job.FormatoPdf, ticketCambioDatos, out var errorTicketCambio))
                        {
                            AppLog.Advertencia("Ventas", "CobroPdfFiscalSegundoPlano", "No se pudo generar el ticket de cambio fiscal en segundo plano.", "FALLA", job.OperacionId,
                                null, null, null,
                                new Dictionary<string, string?>
                                {
                                    ["VentaId"] = job.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    ["Error"] = errorTicketCambio?.Message
                                });
                        }
                        else
                        {
                            pathPdfCambio = rutaTicketCambio;
                            swTicketCambio.Stop();
                            AppLog.Info("Ventas", "CobroFiscalSegundoPlanoCambio", "Se genero el ticket de cambio fiscal en segundo plano.", "TRACE", job.OperacionId,
                                null, null, swTicketCambio.ElapsedMilliseconds,
                                new Dictionary<string, string?>
                                {
                                    ["VentaId"] = job.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    ["Archivo"] = rutaTicketCambio,
                                    ["Formato"] = job.FormatoTicket
                                });
                        }
                    }

                    if (job.ImprimirDespuesDeGenerar)
                    {
                        // Uses the same width mapping as the non-fiscal path: 58, 80, or 210 for
                        // A4 and anything else.
                        var paperWidthMm = job.FormatoPdf == PdfHelper.TicketFormato.T58
                            ? 58
                            : job.FormatoPdf == PdfHelper.TicketFormato.T80 ? 80 : 210;

                        // The fiscal main ticket is queued with a single print copy whatever the
                        // format. job.Copias is passed only to the PDF generators above.
                        var printJobs = new List<CobroPrintJob>
                        {
                            new(job.PathPdf, 1, paperWidthMm, "el ticket")
                        };

                        if (job.GenerarTicketCambio && !string.IsNullOrWhiteSpace(pathPdfCambio))
                        {
                            printJobs.Add(new CobroPrintJob(pathPdfCambio, 1, paperWidthMm, "el ticket de cambio"));
                        }

                        AppLog.Info("Ventas", "CobroFiscalSegundoPlanoImpresion", "Se encolo la impresion fiscal despues de generar el PDF.", "TRACE", job.OperacionId,
                            null, null, null,
                            new Dictionary<string, string?>
                            {
                                ["VentaId"] = job.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                ["Trabajos"] = printJobs.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                ["Formato"] = job.FormatoTicket
                            });

                        // emitirFactura is true here, so the print stage's log entries are tagged
                        // as fiscal.
                        QueueCobroPrintJobs(printJobs, job.OperacionId, job.VentaId, job.ItemsCount, emitirFactura: true, formatoTicket: job.FormatoTicket);
                    }

                    sw.Stop();
                    // The threshold is the same as for the non-fiscal path, but the event name and
                    // etapa values are fiscal-specific.
                    LogCobroEtapaLenta(
                        "CobroPdfFiscalSegundoPlanoLento",
                        "La generacion del comprobante fiscal en segundo plano demoro mas de lo esperado.",
                        job.OperacionId,
                        sw.ElapsedMilliseconds,
                        SlowCobroPdfWarningMs,
                        BuildCobroPerfExtra(
                            ventaId: job.VentaId,
                            itemsCount: job.ItemsCount,
                            emitirFactura: true,
                            imprimir: job.ImprimirDespuesDeGenerar,
                            formatoTicket: job.FormatoTicket,
                            etapa: job.ImprimirDespuesDeGenerar ? "GeneracionPdfFiscalSegundoPlanoConImpresion" : "GeneracionPdfFiscalSegundoPlano"));
                }
                catch (Exception ex)
                {
                    AppLog.Error("Ventas", "CobroPdfFiscalSegundoPlano", "No se pudo generar el comprobante fiscal en segundo plano.", ex, "FALLA", job.OperacionId,
                        null, null, null,
                        new Dictionary<string, string?>
                        {
                            ["VentaId"] = job.VentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["Archivo"] = job.PathPdf,
                            ["Formato"] = job.FormatoTicket
                        });

                    // The disk-full check matches the non-fiscal path and gets the same path and
                    // print flag.
                    if (DiskSpaceHelper.IsDiskFull(ex))
                        DiskSpaceHelper.NotifyReceiptNotSaved(job.PathPdf, job.ImprimirDespuesDeGenerar);
                }
            });
        }

        /// <summary>
        /// Prints the jobs in list order, one at a time, in a single background task, so within one
        /// call the main ticket always finishes before the exchange ticket starts. A failed job is
        /// logged and shown to the user, and the loop then moves on to the next job.
        /// </summary>
        private void QueueCobroPrintJobs(IReadOnlyList<CobroPrintJob> jobs, string operacionId, long ventaId, int itemsCount, bool emitirFactura, string formatoTicket)
        {
            // An empty list returns without starting a task or writing any log entry.
            if (jobs.Count == 0)
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    var swColaImpresion = Stopwatch.StartNew();
                    foreach (var job in jobs)
                    {
                        try
                        {
                            var swJob = Stopwatch.StartNew();
                            // The print call is wrapped by RunOnStaAsync and awaited before the
                            // next job begins. Copias and PaperWidthMm come straight from the
                            // CobroPrintJob built by the caller.
                            await RunOnStaAsync(() => PrintHelpers.ImprimirSilencioso(job.Path, job.Copias, job.PaperWidthMm)).ConfigureAwait(false);
                            swJob.Stop();
                        }
                        catch (Exception ex)
                        {
                            // A VentaId of zero or less is logged as null rather than as a number.
                            AppLog.Error("Ventas", "CobroImpresion", $"No se pudo imprimir {job.Descripcion}.", ex, "FALLA", operacionId,
                                null, null, null,
                                new Dictionary<string, string?>
                                {
                                    ["VentaId"] = ventaId > 0 ? ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                                    ["Archivo"] = job.Path,
                                    ["Copias"] = job.Copias.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    ["Formato"] = formatoTicket
                                });

                            try
                            {
                                // The error message is sent through the Dispatcher because this
                                // code runs on a pool thread. Any exception from showing it is
                                // swallowed so the remaining jobs still print.
                                await Dispatcher.InvokeAsync(() =>
                                    Msg($"No se pudo imprimir {job.Descripcion}. Verifique la impresora.",
                                        "Error de impresion", MessageBoxImage.Error));
                            }
                            catch (Exception) { }
                        }
                    }
                    // The total covers every job, including failed ones and the awaited
                    // error-message dispatch. It is compared against SlowCobroPrintWarningMs, not
                    // the PDF threshold.
                    swColaImpresion.Stop();
                    LogCobroEtapaLenta(
                        "CobroImpresionLenta",
                        "La impresion del comprobante demoro mas de lo esperado.",
                        operacionId,
                        swColaImpresion.ElapsedMilliseconds,
                        SlowCobroPrintWarningMs,
                        BuildCobroPerfExtra(
                            ventaId,
                            itemsCount,
                            emitirFactura,
                            imprimir: true,
                            formatoTicket: formatoTicket,
                            etapa: "ImpresionSegundoPlano"));
                }
                catch (Exception ex)
                {
                    // Catches failures outside the per-job handling, such as in the slow-stage
                    // logging. It reuses the perf extras so the entry carries the same sale
                    // context.
                    AppLog.Error("Ventas", "CobroImpresion", "La cola de impresion en segundo plano fallo.", ex, "FALLA", operacionId,
                        null, null, null,
                        BuildCobroPerfExtra(
                            ventaId,
                            itemsCount,
                            emitirFactura,
                            imprimir: true,
                            formatoTicket: formatoTicket,
                            etapa: "ImpresionSegundoPlano"));
                }
            });
        }

        #region Snackbar animado

        /// <summary>
        /// Kept as a thin entry point; queuing and display order are handled by EnqueueSnackbar.
        /// </summary>
        private void MostrarSnackbar(string texto)
        {
            EnqueueSnackbar(texto);
        }

        /// <summary>
        /// The timer is used one-shot: it stops itself before hiding, so it does not fire again
        /// until something restarts it.
        /// </summary>
        private void SnackbarHideTimer_Tick(object? sender, EventArgs e)
        {
            _snackbarHideTimer.Stop();
            ShowSnackbar = false;
        }

        private void MostrarProductoAgregadoSnackbar(sistemaStock.Models.Producto producto, decimal cantidadAgregada)
        {
            // A null product or a quantity of zero or less adds no message.
            if (producto == null || cantidadAgregada <= 0) return;

            // The quantity is formatted as a decimal only for products sold by weight, and never
            // in clothing mode.
            var quantityIsDecimal = producto.VentaPorPeso && !Settings.Default.ModoIndumentaria;
            // A null article name falls back to "Producto"; a non-null name is trimmed.
            var label = producto.Articulo?.Trim() ?? "Producto";
            var cantStr = sistemaStock.Helpers.PesoHelper.Format(cantidadAgregada, quantityIsDecimal, true);

            if (!string.IsNullOrWhiteSpace(producto.Talle) || !string.IsNullOrWhiteSpace(producto.Color))
            {
                // Joins only the non-blank parts. Talle " M " with Color "Rojo" gives "M/Rojo";
                // Color alone gives "Rojo". The label then becomes e.g. "Remera M/Rojo".
                var variante = string.Join("/",
                    new[] { producto.Talle?.Trim(), producto.Color?.Trim() }
                        .Where(v => !string.IsNullOrWhiteSpace(v)));
                if (!string.IsNullOrWhiteSpace(variante))
                    label += " " + variante;
            }

            EnqueueSnackbar($"Agregado: {label} ({cantStr})");
        }

        #endregion

        /// <summary>
        /// Reloads business name, address and paper width from Settings. Change notification is
        /// raised explicitly only for the two name fields.
        /// </summary>
        public void RefreshConfig()
        {
            try
            {
                BusinessName        = Settings.Default.BusinessName;
                BusinessAddress     = Settings.Default.BusinessAddress;
                // A width of zero or less falls back to 80, so 0 becomes 80 while 58 stays 58.
                PaperWidth          = Settings.Default.PaperWidth is <= 0 ? 80 : Settings.Default.PaperWidth;

                OnPropertyChanged(nameof(BusinessName));
                OnPropertyChanged(nameof(BusinessAddress));
            }
            catch (Exception ex)
            {
                // Errors are shown to the user in a message box and are not written to AppLog.
                Msg("Error recargando la configuración: " + ex.Message, "Error Config", MessageBoxImage.Error);
            }
        }

        // ── Panel de configuración contextual no modal ────────────────────────

        private async Task IniciarPanelConfiguracionVentasAsync()
        {
            // Re-entry guard: Exchange sets the flag to 1 and returns its previous value, so a
            // second call made while one is running returns at once. Every path after this point,
            // including the early return below, goes through the finally block that clears the
            // flag.
            if (Interlocked.Exchange(ref _setupPanelEnCurso, 1) == 1)
                return;

            try
            {
                // Hiding the hint in Settings or closing the panel in this session collapses it
                // before any permission lookup happens.
                if (Settings.Default.OcultarHintVentas || _setupPanelCerradoEnSesion)
                {
                    VentasSetupPanel.Visibility = Visibility.Collapsed;
                    return;
                }

                // Permissions are loaded once per instance. If loading throws, the flag stays
                // false and the next call retries.
                if (!_setupPermisosCargados)
                    await CargarPermisosPanelConfiguracionAsync();

                ActualizarPanelConfiguracionVentas();

                // Reads the cached state into a local once, so the null check and the CanCharge
                // check both see the same snapshot.
                var estadoCache = _pointEstadoCache;
                // The background refresh runs only when the region is configured and there is
                // either no cached state or a state that cannot charge.
                if (BusinessRegion.IsConfigured && (estadoCache == null || !estadoCache.CanCharge))
                    RefrescarPointDisponibleEnSegundoPlano();
            }
            catch (Exception ex)
            {
                // Only the base exception's message is logged, as a warning. The panel keeps
                // whatever visibility it had before.
                AppLog.Advertencia("Ventas", "PanelPreparacion", "No se pudo preparar el panel de configuración de ventas.",
                    "FALLA", null, null, null, null, new Dictionary<string, string?>
                    {
                        ["Error"] = ex.GetBaseException().Message
                    });
            }
            finally
            {
                Interlocked.Exchange(ref _setupPanelEnCurso, 0);
            }
        }

        /// <summary>
        /// Starts the four permission checks together and waits for all of them. Each
        /// sub-permission also requires the parent "Ajustes"; for example, Ajustes false with
        /// Impresora true still leaves _setupPuedeImpresora false.
        /// </summary>
        private async Task CargarPermisosPanelConfiguracionAsync()
        {
            var ajustesTask = _permissionService.HasPermissionAsync("Ajustes");
            var datosTask = _permissionService.HasPermissionAsync("Ajustes.DatosNoFiscales");
            var impresoraTask = _permissionService.HasPermissionAsync("Ajustes.Impresora");
            var integracionesTask = _permissionService.HasPermissionAsync("Ajustes.Integraciones");

            // If any check throws, WhenAll rethrows before the loaded flag is set, so the panel
            // stays collapsed until a later successful load.
            await Task.WhenAll(ajustesTask, datosTask, impresoraTask, integracionesTask);

            // Reading Result does not block here, because WhenAll has already completed every
            // task.
            var puedeAjustes = ajustesTask.Result;
            _setupPuedeDatosNoFiscales = puedeAjustes && datosTask.Result;
            _setupPuedeImpresora = puedeAjustes && impresoraTask.Result;
            _setupPuedeIntegraciones = puedeAjustes && integracionesTask.Result;
            _setupPermisosCargados = true;
        }

        /// <summary>
        /// Can be called on its own to refresh the panel. Until permissions are loaded it just
        /// keeps the panel collapsed.
        /// </summary>
        private void ActualizarPanelConfiguracionVentas()
        {
            try
            {
                if (VentasSetupPanel is null) return;

                if (Settings.Default.OcultarHintVentas || _setupPanelCerradoEnSesion || !_setupPermisosCargados)
                {
                    VentasSetupPanel.Visibility = Visibility.Collapsed;
                    return;
                }

                var pointEstado = _pointEstadoCache;
                // The QR option counts as ready only if the local config says so and the account
                // currency matches the currency of the business region (Uruguay or not).
                var mpQrListo = MpQrLocalConfig.Load().ListoParaCobrar;
                mpQrListo = mpQrListo && !MpQrCheckoutRules.IsAccountCurrencyMismatch(pointEstado?.AccountCurrency, MpQrCheckoutRules.CurrencyFor(BusinessRegion.IsUruguay));
                var cuentaMpQrIncompatible = MpQrCheckoutRules.IsAccountCurrencyMismatch(pointEstado?.AccountCurrency, MpQrCheckoutRules.CurrencyFor(BusinessRegion.IsUruguay));
                // With no configured region, Mercado Pago is reported as not available and the
                // cached point state is ignored.
                var mpEstado = BusinessRegion.IsConfigured
                    ? VentasSetupChecklist.ResolveMercadoPago(
                        pointEstado != null,
                        pointEstado?.Enabled == true,
                        pointEstado?.CanCharge == true,
                        pointEstado?.TieneTerminal == true,
                        mpQrListo,
                        cuentaMpQrIncompatible)
                    : MercadoPagoChargeState.NoDisponible;
                // Combines settings, the Mercado Pago state and the three permission flags into a
                // checklist. The checklist's ShowPanel decides visibility, and the panel binds to
                // it through DataContext.
                var estado = VentasSetupChecklist.Build(new VentasSetupInput(
                    BusinessName: Settings.Default.BusinessName,
                    BusinessAddress: Settings.Default.BusinessAddress,
                    PrinterName: Settings.Default.PrinterName,
                    PointAvailable: BusinessRegion.IsConfigured,
                    MercadoPago: mpEstado,
                    CanEditTicketData: _setupPuedeDatosNoFiscales,
                    CanEditPrinter: _setupPuedeImpresora,
                    CanOpenIntegrations: _setupPuedeIntegraciones));

                VentasSetupPanel.DataContext = estado;
                VentasSetupPanel.Visibility = estado.ShowPanel ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception) { }
        }

        // Handlers del panel ───────────────────────────────────────────────────

        private async void VentasSetupAction_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the clicked element's DataContext is a VentasSetupItem whose CanAct
            // is true; any other sender is ignored.
            if ((sender as FrameworkElement)?.DataContext is not sistemaStock.Helpers.VentasSetupItem item || !item.CanAct)
                return;

            try
            {
                // Uses the window hosting this control, or the application's main window if that
                // is not a MainWindow.
                var mainWindow = Window.GetWindow(this) as MainWindow ?? Application.Current.MainWindow as MainWindow;
                if (mainWindow is null)
                {
                    Msg("No se pudo abrir Ajustes.", "Error UI", MessageBoxImage.Error);
                    return;
                }

                // Opens the settings screen at the section named by the item's Destination.
                await mainWindow.AbrirAjustesEnAsync(item.Destination);
            }
            catch (Exception ex)
            {
                AppLog.Error("Ventas", "PanelPreparacionAbrirAjustes", "No se pudo abrir Ajustes desde el panel de preparación.", ex, "FALLA");
                // Failures are both logged and shown to the user together with the exception
                // message.
                Msg("No se pudo abrir Ajustes: " + ex.Message, "Error UI", MessageBoxImage.Error);
            }
        }

        private void VentasSetupCerrar_Click(object sender, RoutedEventArgs e)
        {
            // Closing lasts only for the life of this instance, not in Settings. The same flag is
            // checked by both the preparation and the update paths, so neither shows the panel
            // again.
            _setupPanelCerradoEnSesion = true;
            VentasSetupPanel.Visibility = Visibility.Collapsed;
            // Returns focus so the barcode scanner's input goes to the sales screen again.
            ReenfocarParaScanner();
        }
    }
}
