/*
 * Handles the note and sale actions on the history grid: viewing a note's detail, opening or
 * printing a note PDF, deleting a sale or dismissing its pending fiscal request, and generating
 * sale PDFs. Each action starts from a VentaHistorialItem row and runs inside a
 * DocumentOriginScope that is disposed when the method ends. For notes, the record is loaded
 * through _dbHelper, a PDF path is picked and then regenerated by NotaPdfRegenerator, and the
 * result is either printed silently or handed to a PdfPreviewWindow. Sale deletion checks the
 * permission first, then asks which option to take, and may dismiss the pending request through
 * _afipQueueService before deleting the row. One Stopwatch can be passed through these calls so
 * that every timing log measures from the same starting click.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using System.ComponentModel;
using ClosedXML.Excel;
using MaterialDesignThemes.Wpf;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Text.Json;
using System.Windows.Shell;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lógica de interacción para Informes.xaml
    /// </summary>
    public partial class Informes : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        // Busca los productos de una venta y los muestra
        private async Task MostrarNotaDetalleAsync(VentaHistorialItem item, Stopwatch? stopwatch = null)
        {
            // The scope stays open for the whole method, including the awaited load and the modal
            // dialog, because it is only disposed when the method returns.
            using var documentOrigin = DocumentOriginScope.Use(item);

            // A caller that already started a stopwatch passes it in, so the logged stages measure
            // from that earlier moment and not from here.
            stopwatch ??= Stopwatch.StartNew();

            // This guard sits outside the try, so a row without a note id only gets a warning and
            // the database is never queried.
            if (item.NotaId == null)
            {
                CustomMessageBox.Show("La nota seleccionada no tiene un identificador válido.", "Notas",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // This is the only database read in this method; any exception it throws, like one
                // from building the window, ends up in the catch below as an error message.
                var notaDetallada = await _dbHelper.GetNotaAfipByIdAsync(item.NotaId.Value);
                LogHistorialTiming(
                    "HistorialVerNotaTrace",
                    "Nota cargada desde base de datos.",
                    stopwatch,
                    item,
                    "NotaDetalle",
                    extra: new Dictionary<string, string>
                    {
                        ["Stage"] = "LoadNota"
                    });

                if (notaDetallada == null)
                {
                    CustomMessageBox.Show("No se encontró la nota seleccionada en la base de datos.", "Notas",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Setting Owner to the containing window keeps the detail window tied to the
                // history screen while it is open.
                var detalle = new NotaDetalleWindow(notaDetallada)
                {
                    Owner = Window.GetWindow(this)
                };
                // Tracking is registered before ShowDialog because ShowDialog does not return
                // until the window is closed, so anything attached afterwards would miss the first
                // render.
                TrackWindowFirstRender(
                    detalle,
                    stopwatch,
                    item,
                    "HistorialVerNotaTrace",
                    "NotaDetalle",
                    extra: new Dictionary<string, string>
                    {
                        ["Stage"] = "WindowFirstRender"
                    });
                detalle.ShowDialog();
                return;
            }
            catch (Exception ex)
            {
                // No exception leaves this method; the user only sees the exception message.
                CustomMessageBox.Show($"No fue posible abrir el detalle de la nota: {ex.Message}", "Notas",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        // Carga los remitos asociados a una venta para mostrarlos en el panel del detalle
        private async Task<List<Remito>> CargarRemitosAsociadosAsync(long ventaId)
        {
            // A failure is logged with just the sale id and turned into an empty list, so the
            // detail panel shows no remitos instead of failing to open.
            try
            {
                return await _dbHelper.GetRemitosByVentaOrigenIdAsync(ventaId);
            }
            catch (Exception)
            {
                AppLog.Advertencia("Informes", "VentaDetalleRemitos", "No se pudieron cargar los remitos asociados a la venta.", "FALLA", extra: new Dictionary<string, string>
                {
                    ["VentaId"] = ventaId.ToString(CultureInfo.InvariantCulture)
                });
                return new List<Remito>();
            }
        }

        /// <summary>
        /// Printing prepares the PDF right away and sends it to the printer, while viewing passes
        /// the preparation to a non-modal preview window; both paths log against the same
        /// stopwatch.
        /// </summary>
        private async Task AbrirNotaPdfAsync(VentaHistorialItem item, bool imprimir, PdfHelper.TicketFormato formato,
            Stopwatch? stopwatch = null, string? printerName = null)
        {
            using var documentOrigin = DocumentOriginScope.Use(item);

            stopwatch ??= Stopwatch.StartNew();

            try
            {
                if (imprimir)
                {
                    // With no viewer there is nothing that could cancel the work, so preparation
                    // for printing runs with CancellationToken.None.
                    var printPdfPath = await PrepararNotaPdfPathAsync(item, formato, CancellationToken.None);
                    LogHistorialTiming(
                        "HistorialAbrirNotaPdfTrace",
                        "PDF de nota preparado para impresión.",
                        stopwatch,
                        item,
                        "NotaPdf",
                        formato,
                        new Dictionary<string, string>
                        {
                            ["Stage"] = "PreparePdfForPrint",
                            ["Path"] = LogSanitizer.SafePath(printPdfPath)
                        });

                    ImprimirPdf(printPdfPath, formato, printerName);
                }
                else
                {
                    var parentWindow = Window.GetWindow(this);
                    // The PDF is not prepared here: the delegate is given to the window, which
                    // calls it with its own cancellation token, and that token is passed on to the
                    // database read and the regeneration.
                    var window = new PdfPreviewWindow(async cancellationToken =>
                    {
                        var path = await PrepararNotaPdfPathAsync(item, formato, cancellationToken);
                        LogHistorialTiming(
                            "HistorialAbrirNotaPdfTrace",
                            "PDF de nota preparado.",
                            stopwatch,
                            item,
                            "NotaPdf",
                            formato,
                            new Dictionary<string, string>
                            {
                                ["Stage"] = "PreparePdf",
                                ["Path"] = LogSanitizer.SafePath(path)
                            });
                        return path;
                    }, "Nota")
                    {
                        Owner = parentWindow
                    };
                    TrackWindowFirstRender(
                        window,
                        stopwatch,
                        item,
                        "HistorialAbrirNotaPdfTrace",
                        "NotaPdf",
                        formato,
                        new Dictionary<string, string>
                        {
                            ["Stage"] = "WindowFirstRender"
                        });
                    // Show is non-modal and returns at once, so the ViewerShowRequested log that
                    // follows marks when the viewer was asked for, not when the PDF was ready.
                    window.Show();
                    LogHistorialTiming(
                        "HistorialAbrirNotaPdfTrace",
                        "Visor de nota solicitado.",
                        stopwatch,
                        item,
                        "NotaPdf",
                        formato,
                        new Dictionary<string, string>
                        {
                            ["Stage"] = "ViewerShowRequested"
                        });
                }
            }
            catch (Exception ex)
            {
                // One catch serves both modes, and the wording depends on whether the user was
                // printing or opening.
                CustomMessageBox.Show(
                    imprimir ? $"No se pudo imprimir la nota: {ex.Message}" : $"No se pudo abrir el PDF: {ex.Message}",
                    "Notas",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Picks a source path, ensures the note record is loaded, adjusts the path to the
        /// requested format, and then always regenerates the file. Trace: if the grid path exists
        /// on disk, the first read is skipped and the read at 227 loads the note. If the path is
        /// missing and the record does not exist, both reads run and the method throws at 235.
        /// </summary>
        private async Task<string> PrepararNotaPdfPathAsync(VentaHistorialItem item, PdfHelper.TicketFormato formato,
            CancellationToken cancellationToken = default)
        {
            using var documentOrigin = DocumentOriginScope.Use(item);

            if (item.NotaId == null)
                throw new InvalidOperationException("La nota seleccionada no tiene un identificador válido.");

            NotaAfip? nota = null;
            // The path stored on the grid row is used only when it is not blank and the file still
            // exists on disk.
            var basePath = item.NotaPdfPath;
            if (string.IsNullOrWhiteSpace(basePath) || !File.Exists(basePath))
            {
                try
                {
                    nota = await _dbHelper.GetNotaAfipByIdAsync(item.NotaId.Value, cancellationToken);
                    // basePath becomes null when the note is not found or has no stored PdfPath.
                    basePath = nota?.PdfPath;
                }
                catch (Exception ex)
                {
                    // The database exception is wrapped with a user-facing message and kept as the
                    // inner exception.
                    throw new InvalidOperationException($"No fue posible recuperar el PDF de la nota: {ex.Message}", ex);
                }
            }

            // This runs when the grid path was usable and the note was never read, or when the
            // first read returned null.
            if (nota == null)
            {
                try
                {
                    nota = await _dbHelper.GetNotaAfipByIdAsync(item.NotaId.Value, cancellationToken);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"No se pudo obtener la información de la nota: {ex.Message}", ex);
                }
            }

            if (nota == null)
                throw new InvalidOperationException("No se encontró la nota seleccionada en la base de datos.");

            // Logging happens before the format adjustment, so the log shows the chosen base path
            // next to the stored database path.
            LogPrepararNotaPdfSeleccion(item, nota, basePath);

            // Uses basePath when it is not blank and the stored note path otherwise; when basePath
            // came from the database the two are the same.
            var pathForFormat = string.IsNullOrWhiteSpace(basePath) ? nota.PdfPath : basePath;
            if (!string.IsNullOrWhiteSpace(pathForFormat))
            {
                try
                {
                    // Example: the chosen path is inferred as T80 and A4 is requested, so the path
                    // is parsed and rebuilt as its A4 variant. If the format already matches, the
                    // path is kept as it is, and if any helper throws, the unadjusted path is
                    // kept.
                    var existingFormat = NotaPdfFileHelper.InferFormatFromPath(pathForFormat);
                    if (existingFormat != formato)
                    {
                        var parts = NotaPdfFileHelper.Parse(pathForFormat);
                        nota.PdfPath = NotaPdfFileHelper.GetPathForFormat(parts, formato);
                    }
                    else
                    {
                        nota.PdfPath = pathForFormat;
                    }
                }
                catch
                {
                    nota.PdfPath = pathForFormat;
                }
            }

            // The PDF is regenerated in the chosen format; the result path replaces the note path
            // because regeneration may produce a file other than the one chosen above.
            var ensureResult = await NotaPdfRegenerator.EnsurePdfAsync(nota, formato, forceRegenerate: true, _dbHelper, cancellationToken);
            // Both a reported failure and a successful result with a blank path count as errors;
            // the regenerator's own message is preferred when there is one.
            if (!ensureResult.Success || string.IsNullOrWhiteSpace(ensureResult.PdfPath))
                throw new InvalidOperationException(ensureResult.ErrorMessage ?? "No se pudo regenerar el PDF de la nota.");

            // The note object is updated as well, so it carries the same path that is returned.
            nota.PdfPath = ensureResult.PdfPath;
            return ensureResult.PdfPath;
        }

        /// <summary>
        /// Compares the grid row with the loaded note and logs either a warning or an info entry
        /// with both sets of values.
        /// </summary>
        private static void LogPrepararNotaPdfSeleccion(VentaHistorialItem item, NotaAfip nota, string? basePath)
        {
            // The whole body is wrapped so that any exception in comparing or logging is discarded
            // and never interrupts PDF preparation.
            try
            {
                // A field only counts as a mismatch when both sides have a value. Internal numbers
                // are compared trimmed and ignoring case, and the point of sale only counts when
                // both sides are above zero; for example, a grid point of sale of 0 against a
                // stored 3 is not a mismatch.
                var mismatch = (item.NotaNumeroComprobante.HasValue &&
                                nota.NumeroComprobante.HasValue &&
                                item.NotaNumeroComprobante.Value != nota.NumeroComprobante.Value) ||
                               (!string.IsNullOrWhiteSpace(item.NotaNumeroInterno) &&
                                !string.IsNullOrWhiteSpace(nota.NumeroInterno) &&
                                !string.Equals(item.NotaNumeroInterno.Trim(), nota.NumeroInterno.Trim(),
                                    StringComparison.OrdinalIgnoreCase)) ||
                               (item.NotaPuntoVenta.HasValue && item.NotaPuntoVenta.Value > 0 &&
                                nota.PuntoVenta > 0 && item.NotaPuntoVenta.Value != nota.PuntoVenta);

                // GridNumeroInterno falls back to the sale's own internal number when the row has
                // no note number, and a stored point of sale of 0 is logged as null.
                var context = new Dictionary<string, string>
                {
                    ["GridNotaId"] = item.NotaId?.ToString(CultureInfo.InvariantCulture),
                    ["DbNotaId"] = nota.Id.ToString(CultureInfo.InvariantCulture),
                    ["GridVentaId"] = item.VentaId.ToString(CultureInfo.InvariantCulture),
                    ["DbVentaId"] = nota.VentaId?.ToString(CultureInfo.InvariantCulture),
                    ["GridNumeroInterno"] = item.NotaNumeroInterno ?? item.NumeroInterno,
                    ["DbNumeroInterno"] = nota.NumeroInterno,
                    ["GridPuntoVenta"] = item.NotaPuntoVenta?.ToString(CultureInfo.InvariantCulture),
                    ["DbPuntoVenta"] = nota.PuntoVenta > 0 ? nota.PuntoVenta.ToString(CultureInfo.InvariantCulture) : null,
                    ["GridNumeroComprobante"] = item.NotaNumeroComprobante?.ToString(CultureInfo.InvariantCulture),
                    ["DbNumeroComprobante"] = nota.NumeroComprobante?.ToString(CultureInfo.InvariantCulture),
                    ["GridPdfPath"] = item.NotaPdfPath,
                    ["DbPdfPath"] = nota.PdfPath,
                    ["BasePath"] = basePath
                };

                if (mismatch)
                    AppLog.Advertencia("Informes", "PrepararNotaPdf",
                        "La fila de historial no coincide con la nota recuperada para PDF.", "MISMATCH", extra: context);
                else
                    AppLog.Info("Informes", "PrepararNotaPdf", "Nota seleccionada para regenerar PDF.", "OK",
                        extra: context);
            }
            catch
            {
            }
        }

        private static void ImprimirPdf(string pdfPath, PdfHelper.TicketFormato formato, string? printerName = null)
        {
            // Paper width is in millimetres: 58 and 80 for the ticket formats and 210 for A4. Any
            // other format passes null and leaves the width to the print helper.
            int? ancho = formato switch
            {
                PdfHelper.TicketFormato.T58 => 58,
                PdfHelper.TicketFormato.T80 => 80,
                PdfHelper.TicketFormato.A4 => 210,
                _ => null
            };

            // Prints one copy to the named printer, or with no printer name when none was given.
            PrintHelpers.ImprimirSilencioso(pdfPath, copiasPorArchivo: 1, anchoPapelMm: ancho, impresora: printerName);
        }

        /// <summary>
        /// Returns true when the caller may go on, either because the request was dismissed or
        /// because there was nothing to dismiss, and false after any refusal or error shown to the
        /// user.
        /// </summary>
        private async Task<bool> DescartarPendienteFiscalAsync(VentaHistorialItem item, string motivo, bool silencioso = false)
        {
            // Rows without a pending id, or an instance without a queue service, count as success
            // without any call.
            if (item.AfipPendienteId is not { } pendienteId || _afipQueueService is null) return true;
            try
            {
                var difundido = await _afipQueueService.DismissPendienteAsync(pendienteId, motivo);
                // A false result means the dismissal did not reach the cloud, so the user is told
                // that it needs a connection and nothing is treated as dismissed.
                if (!difundido)
                {
                    CustomMessageBox.Show(
                        "Para descartar un comprobante pendiente necesitás conexión con PRIRATO Nube. Si se quitara sólo de esta PC, el próximo refresco lo traería de vuelta y el aviso seguiría apareciendo.",
                        "Sin conexión", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
                AppLog.Info("Informes", "DescartarPendiente", "Se descartó un comprobante fiscal pendiente desde Historial.", "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = item.VentaId.ToString(CultureInfo.InvariantCulture),
                        ["PendienteId"] = pendienteId.ToString(CultureInfo.InvariantCulture),
                        ["Motivo"] = motivo
                    });
                // The silent mode is used by the delete flow, which skips the snackbar and the
                // history reload so that the row is still in the list when the deletion runs.
                if (!silencioso)
                {
                    MostrarSnackbar("Se descartó el comprobante pendiente; la venta queda como no fiscal.", PackIconKind.BroomSilent);
                    await BuscarHistorialAsync(null, reason: "DescartarPendienteFiscalAsync");
                }
                return true;
            }
            catch (AfipPendienteAprobadoNoDescartableException ex)
            {
                // An already approved request cannot be dismissed; the message is shown and no
                // reload happens.
                CustomMessageBox.Show(ex.Message, "Comprobante fiscal", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            catch (AfipPendienteCompletadoNoDescartadoException ex)
            {
                // The history is reloaded here unless silent, so the grid shows the request's
                // completed state.
                CustomMessageBox.Show(ex.Message, "Comprobante fiscal", MessageBoxButton.OK, MessageBoxImage.Warning);
                if (!silencioso)
                {
                    await BuscarHistorialAsync(null, reason: "DescartarPendienteFiscalAsync");
                }
                return false;
            }
            catch (AfipPendienteRevisionRequeridaException ex)
            {
                CustomMessageBox.Show(ex.Message, "Revisión de comprobante ARCA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            catch (DocumentOriginChangedException ex)
            {
                // The row no longer matches its source document, so the user is asked to refresh,
                // and the reload happens right away unless silent.
                CustomMessageBox.Show(ex.Message, "Actualizá el historial",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                if (!silencioso)
                {
                    await BuscarHistorialAsync(null, reason: "DescartarPendienteFiscalAsync");
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure goes to the shared error report with a hint to check the
                // connection.
                ErrorReportHelper.ShowError(ex, "No se pudo descartar el comprobante pendiente. Revisá la conexión e intentá de nuevo.", "Comprobante pendiente");
                return false;
            }
        }

        /// <summary>
        /// The permission is checked again on every call instead of relying on a cached value; any
        /// failure denies it. The change notice is raised in both cases so bindings stay in sync.
        /// </summary>
        private async Task<bool> ResolverPermisoEliminarVentasAsync()
        {
            try { PuedeEliminarVentas = await _permissionService.HasPermissionAsync("Informes.EliminarVenta"); }
            catch (Exception ex)
            {
                PuedeEliminarVentas = false;
                AppLog.Error("Informes", "PermisoEliminarVentas", "No se pudo resolver el permiso Informes.EliminarVenta; no se permite eliminar ventas.", ex);
            }
            OnProp(nameof(PuedeEliminarVentas));
            return PuedeEliminarVentas;
        }

        private async void BtnEliminarVenta_Click(object sender, RoutedEventArgs e)
        {
            // The scope is opened from the DataContext of any FrameworkElement, even before
            // checking that it is a history row.
            using var documentOrigin = DocumentOriginScope.Use((sender as FrameworkElement)?.DataContext);

            if ((sender as Button)?.DataContext is not VentaHistorialItem item) return;

            // Las notas no se eliminan desde Historial.
            if (item.EsNota)
                return;

            var puedeEliminar = await ResolverPermisoEliminarVentasAsync();
            // Pending rows get through without permission because they can still be dismissed or
            // sent to Notes; only the delete option needs the permission.
            if (!puedeEliminar && !item.Pendiente)
            {
                CustomMessageBox.Show(
                    "No tenés permiso para eliminar ventas. Pedile a un administrador que lo habilite en Gestión de usuarios → Permisos de empleados.",
                    "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // When the conflict check returns true, the click ends here and no options are shown.
            if (item.Pendiente && await ResolverConflictoNumeroAjenoAsync(item)) return;

            int opcion;
            int opcionNota;
            int opcionEliminar;
            // -1 means the discard option is not offered, so the check at 478 cannot match it for
            // non-pending rows.
            int opcionDescartarPendiente = -1;

            if (item.Pendiente)
            {
                var pendienteMsg = new StringBuilder();
                pendienteMsg.AppendLine("Este comprobante quedó pendiente de facturación ante ARCA.");
                pendienteMsg.AppendLine("Descartar quita el pedido de facturación: la venta queda como no fiscal y no se emitirá.");
                pendienteMsg.AppendLine("Si querés emitirlo, usá el botón Reintentar de la fila.");
                pendienteMsg.AppendLine();
                pendienteMsg.Append("¿Cómo querés continuar?");

                // Without permission only three buttons are shown, so index 2 is Cancelar while
                // opcionEliminar is still 2. Example: a user without permission picks Cancelar,
                // opcion is 2, and the check at 493 returns because puedeEliminar is false.
                opcion = puedeEliminar
                    ? CustomMessageBox.ShowStackedOptions(
                        pendienteMsg.ToString(),
                        "Comprobante fiscal pendiente", 190,
                        "Descartar pendiente", "Ir a Notas", "Eliminar registro", "Cancelar")
                    : CustomMessageBox.ShowStackedOptions(
                        pendienteMsg.ToString(),
                        "Comprobante fiscal pendiente", 190,
                        "Descartar pendiente", "Ir a Notas", "Cancelar");
                opcionDescartarPendiente = 0;
                opcionNota = 1;
                opcionEliminar = 2;
            }
            else if (item.EsComprobanteFiscal)
            {
                var msgFactura = new StringBuilder();
                msgFactura.AppendLine("Para mantener una contabilidad prolija te recomendamos generar una nota desde la sección Notas.");
                msgFactura.AppendLine("Si eliminás la factura desde Historial solo se quitará el registro: el stock y los cálculos permanecerán iguales.");
                msgFactura.AppendLine();
                msgFactura.Append("¿Cómo querés continuar?");
                // Button indices are 0 for Notas, 1 for deletion and 2 for Cancelar; any result
                // other than 0 or 1 ends at 493.
                opcion = CustomMessageBox.ShowOptions(
                    msgFactura.ToString(),
                    "Factura fiscal", 170, "Ir a Notas", "Eliminar registro", "Cancelar");
                opcionNota = 0;
                opcionEliminar = 1;
            }
            else
            {
                var msgVenta = new StringBuilder();
                msgVenta.AppendLine("Podés generar una nota desde la sección Notas para dejar registro del ajuste.");
                msgVenta.AppendLine("Si eliminás la venta desde Historial solo se quitará el registro: el stock y los cálculos permanecerán iguales.");
                msgVenta.AppendLine();
                msgVenta.Append("¿Cómo querés continuar?");
                opcion = CustomMessageBox.ShowOptions(
                    msgVenta.ToString(),
                    "Venta no fiscal", 170, "Ir a Notas", "Eliminar registro", "Cancelar");
                opcionNota = 0;
                opcionEliminar = 1;
            }

            if (opcionDescartarPendiente >= 0 && opcion == opcionDescartarPendiente)
            {
                await DescartarPendienteFiscalAsync(item, "Descartado por el usuario desde Historial");
                return;
            }

            if (opcion == opcionNota)
            {
                // Navigation only happens when the main window is a MainWindow, but the redirect
                // is logged either way.
                if (Application.Current?.MainWindow is MainWindow main)
                    await main.MostrarNotasDesdeHistorialAsync(item);
                AppLog.Info("Informes", "EliminarVenta", "Se deriva a Notas desde historial.", "OK",
                    extra: new Dictionary<string, string> { ["VentaId"] = item.VentaId.ToString() });
                return;
            }

            if (!puedeEliminar || opcion != opcionEliminar)
                return;

            // For pending rows the request must be dismissed silently first; if that fails, the
            // sale is not deleted.
            if (item.Pendiente && !await DescartarPendienteFiscalAsync(item, "Venta eliminada desde Historial", silencioso: true))
                return;

            try
            {
                // The wait cursor is cleared in finally, so it is reset even when the delete
                // throws.
                Mouse.OverrideCursor = Cursors.Wait;
                // The row is removed from the bound collection only after the database delete
                // succeeds, so a failed delete leaves the grid unchanged.
                await _dbHelper.DeleteVentaCompletaAsync(item.VentaId);

                // Remover del DataGrid bindeado
                HistorialVentasList.Remove(item);

                CustomMessageBox.ShowInfo(
                    $"Se eliminó la venta N° {item.NumeroInterno} del historial.{Environment.NewLine}" +
                    $"Recordá que el stock no se modifica automáticamente.",
                    "Historial");

                AppLog.Info("Informes", "EliminarVenta", "Venta eliminada del historial.", "OK",
                    extra: new Dictionary<string, string> { ["VentaId"] = item.VentaId.ToString() });
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error al eliminar la venta: " + ex.Message,
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.Error("Informes", "EliminarVenta", "Error al eliminar venta del historial.", ex, "FALLA",
                    extra: new Dictionary<string, string> { ["VentaId"] = item.VentaId.ToString() });
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// This handler never deletes anything: it explains that notes are managed in Notes, opens
        /// that section without a selected sale, and logs the note id.
        /// </summary>
        private async void BtnEliminarNota_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is not VentaHistorialItem item) return;

            // Las notas no se eliminan desde Historial: se deriva a la sección Notas.
            CustomMessageBox.ShowInfo("Las notas de débito y crédito se gestionan desde la sección Notas. Desde Historial solo podés consultarlas.", "Notas");
            if (Application.Current?.MainWindow is MainWindow main)
                await main.MostrarNotasDesdeHistorialAsync(null);
            AppLog.Info("Informes", "EliminarNota", "Se deriva a Notas desde historial.", "OK",
                extra: new Dictionary<string, string> { ["NotaId"] = item.NotaId?.ToString() });
        }

        // Genera el PDF A4 de la venta indicada sin visualizarlo ni imprimirlo y devuelve su ruta.
        public async Task<string?> GenerarVentaPdfA4Async(long ventaId)
        {
            // Runs the normal sale PDF path with a capture list: an A4 copy with the purchase
            // ticket, no exchange ticket and one copy. The first captured path is returned, or
            // null if nothing was captured, including when a document-origin change was reported
            // instead.
            var archivos = new List<string>();
            await ShowVentaPdfAsync(ventaId, PdfHelper.TicketFormato.A4, true, null, null, true, false, 1, null, null, null, archivos);
            return archivos.Count > 0 ? archivos[0] : null;
        }

        /// <summary>
        /// Only passes the arguments on in the order the history method expects. A sale id of
        /// 2147483648 makes the checked cast throw OverflowException, which ShowVentaPdfAsync does
        /// not catch.
        /// </summary>
        private Task ShowVentaPdfCoreAsync(long ventaId, PdfHelper.TicketFormato formato, bool soloCopia, string? numeroInterno,
            DateTime? fechaVentaOverride, bool incluirTicketCompra, bool incluirTicketCambio, int copiasA4,
            string? printerName, VentaHistorialItem? traceItem, Stopwatch? traceStopwatch, List<string>? capturarArchivos)
        {
            // Sale ids come from the history rows, which read them as int; a larger value cannot
            // belong to a stored sale.
            return AbrirVentaDesdeHistorialAsync(checked((int)ventaId), formato, copiasA4, incluirTicketCompra, incluirTicketCambio,
                printerName, fechaVentaOverride, numeroInterno, capturarArchivos, soloCopia, traceItem, traceStopwatch);
        }

        private async Task ShowVentaPdfAsync(long ventaId, PdfHelper.TicketFormato formato, bool soloCopia = false, string? numeroInterno = null,
            DateTime? fechaVentaOverride = null, bool incluirTicketCompra = true, bool incluirTicketCambio = false, int copiasA4 = 1,
            string? printerName = null, VentaHistorialItem? traceItem = null, Stopwatch? traceStopwatch = null,
            List<string>? capturarArchivos = null)
        {
            // traceItem may be null, for example when the call comes from GenerarVentaPdfA4Async.
            using var origin = DocumentOriginScope.Use(traceItem);
            // Only a document-origin change is turned into a message here; every other exception
            // reaches the caller.
            try { await ShowVentaPdfCoreAsync(ventaId, formato, soloCopia, numeroInterno, fechaVentaOverride, incluirTicketCompra, incluirTicketCambio, copiasA4, printerName, traceItem, traceStopwatch, capturarArchivos); }
            catch (DocumentOriginChangedException ex)
            { CustomMessageBox.Show(ex.Message, "Actualizá el historial", MessageBoxButton.OK, MessageBoxImage.Information); }
        }
    }
}
