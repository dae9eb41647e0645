/*
 * Runs two kinds of actions from the sales history: emailing a sale's note as an A4 PDF, and
 * resolving pending fiscal documents through _afipQueueService. The email path checks the plan,
 * loads the customer's email, lets the user correct and optionally save it, builds the PDF and
 * then hands the send to a background task that later restores the button on the UI thread. Each
 * fiscal offer method first checks that the service and the item's AfipPendienteId exist, asks the
 * service whether its case applies, confirms with the user through a dialog whose answer is
 * logged, calls the service, stamps UltimoIntentoPendiente and reloads the history with
 * BuscarHistorialAsync. The bool-returning offers give false when their case does not apply or
 * could not be read, and true once the user has been shown the choice, whether they confirmed,
 * cancelled or the emission failed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using SkiaSharp;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        private async void BtnEnviarNotaEmail_Click(object sender, RoutedEventArgs e)
        {
            // A using declaration, so the scope opened from the clicked element's DataContext
            // stays open until the handler returns, across every await below where
            // DocumentOriginChangedException is caught.
            using var documentOrigin = DocumentOriginScope.Use((sender as FrameworkElement)?.DataContext);
            // Returns silently unless the sender is a Button bound to a history row.
            if (sender is not Button btn || btn.DataContext is not VentaHistorialItem item) return;
            // Plan gating runs before any database access, so a blocked plan only shows the reason
            // and touches nothing.
            if (!PlanGatingHelper.PuedeEnviarFacturasEmail())
            {
                MostrarSnackbar(PlanGatingHelper.MotivoBloqueo(), PackIconKind.AlertCircleOutline);
                return;
            }
            Cliente? cliente = null;
            // Load failures are swallowed here except DocumentOriginChangedException, which
            // aborts; any other failure leaves cliente null, so the prompt opens empty and without
            // the save option.
            try
            {
                // Item1 of the result carries the sale header; a missing header or a ClienteId of
                // zero or less means no customer is loaded.
                int? clienteId = (await _dbHelper.GetVentaCompletaAsync(item.VentaId)).Item1?.ClienteId;
                if (clienteId.HasValue && clienteId.Value > 0)
                    cliente = await _dbHelper.GetClienteByIdAsync(clienteId.Value);
            }
            catch (Exception ex)
            {
                if (ex is DocumentOriginChangedException)
                {
                    MostrarSnackbar(ex.Message, PackIconKind.AlertCircleOutline);
                    return;
                }
            }

            // Trimmed stored email, or an empty string when there is no customer or no email on
            // file.
            string emailActual = cliente?.Email?.Trim() ?? string.Empty;
            // The save checkbox is offered only when a customer was loaded, and it starts
            // unchecked.
            var (email, guardar) = InputDialog.PromptEmail(
                "Enviar nota por email",
                "Revisá o corregí el email antes de enviar la nota.",
                emailActual,
                emailActual,
                mostrarGuardar: cliente != null,
                guardarPorDefecto: false);
            // A blank result, including a cancelled prompt, ends the handler without a message.
            if (string.IsNullOrWhiteSpace(email)) return;
            email = email.Trim();
            if (!EmailValido(email))
            {
                MostrarSnackbar("El email ingresado no es válido.", PackIconKind.AlertCircle);
                return;
            }
            if (guardar && cliente != null && !string.Equals(emailActual, email, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    cliente.Email = email;
                    await _dbHelper.SaveClienteAsync(cliente, isUpdate: true);
                }
                catch (Exception)
                {
                }
            }

            // The original content is kept so the button can be restored, and disabling it
            // prevents a second send while this one is in progress.
            object? original = btn.Content;
            btn.IsEnabled = false;
            btn.Content = new PackIcon { Kind = PackIconKind.Loading, Width = 16, Height = 16 };
            Mouse.OverrideCursor = Cursors.Wait;
            // Decides who restores the button: once the background send starts it owns the
            // restore, and the finally block below only restores when that handoff never happened.
            bool envioIniciado = false;
            try
            {
                // Any missing path or a file that does not exist on disk stops the send before
                // anything is queued.
                string? pdfPath = await PrepararNotaPdfPathAsync(item, PdfHelper.TicketFormato.A4);
                if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
                {
                    MostrarSnackbar("No se pudo generar el PDF de la nota.", PackIconKind.AlertCircle);
                    return;
                }
                // NumeroComprobante prefers the fiscal number and falls back to the internal
                // number when the fiscal one is blank.
                var datos = new FacturaEmailDatos
                {
                    NombreComercio = Properties.Settings.Default.BusinessName,
                    NombreCliente = cliente?.Nombre ?? item.RazonSocialReceptor,
                    NumeroComprobante = string.IsNullOrWhiteSpace(item.NumeroFiscal) ? item.NumeroInterno : item.NumeroFiscal,
                    Fecha = item.FechaHoraFormateada,
                    TotalTexto = FormatearTotalHistorial(item)
                };
                // Set just before the handoff so that the early returns and exceptions above still
                // reach the restore in finally.
                envioIniciado = true;
                MostrarSnackbar("Enviando nota a " + email + "...", PackIconKind.EmailSending);
                IniciarEnvioDocumentoEmailEnSegundoPlano(
                    btn,
                    original,
                    email,
                    datos,
                    pdfPath,
                    "nota",
                    "Nota enviada a " + email + ".",
                    "No se pudo enviar la nota. Revisá la conexión.");
            }
            catch (DocumentOriginChangedException currentOriginEx)
            {
                MostrarSnackbar(currentOriginEx.Message, PackIconKind.AlertCircleOutline);
            }
            finally
            {
                // The wait cursor is cleared even after a handoff, because the background send is
                // not awaited and the UI stays usable.
                Mouse.OverrideCursor = null;
                if (!envioIniciado)
                {
                    btn.Content = original;
                    btn.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Fire-and-forget sender: runs the email send on the thread pool, logs any exception, and
        /// then marshals back to the UI thread to restore the button and show the outcome. A false
        /// return from the service and an exception both end in the same error message.
        /// </summary>
        private void IniciarEnvioDocumentoEmailEnSegundoPlano(
            Button btn,
            object? originalContent,
            string email,
            FacturaEmailDatos datos,
            string pdfPath,
            string tipoDocumento,
            string mensajeExito,
            string mensajeError)
        {
            // The task is discarded deliberately; exceptions from the send are caught inside, so
            // they are logged rather than left unobserved.
            _ = Task.Run(async () =>
            {
                bool ok = false;
                try
                {
                    ok = await FacturaEmailService.EnviarFacturaAsync(email, datos, pdfPath, tipoDocumento: tipoDocumento);
                }
                catch (Exception ex)
                {
                    AppLog.Error(
                        "Email",
                        "EnvioBackground",
                        "Error enviando documento por email en segundo plano.",
                        ex,
                        "FALLA");
                }

                // Button and snackbar belong to the WPF UI thread, so they are only touched
                // through the Dispatcher after the pool thread finishes.
                await Dispatcher.InvokeAsync(() =>
                {
                    btn.Content = originalContent;
                    btn.IsEnabled = true;
                    MostrarSnackbar(
                        ok ? mensajeExito : mensajeError,
                        ok ? PackIconKind.CheckCircle : PackIconKind.AlertCircle);
                });
            });
        }

        /// <summary>
        /// Emits a pending document under a fresh number after the user confirms; returns silently
        /// when there is no queue service or no pending id.
        /// </summary>
        private async Task OfrecerEmitirConNumeroNuevoAsync(VentaHistorialItem item)
        {
            if (_afipQueueService == null || item.AfipPendienteId == null) return;
            if (!ConfirmarEmisionConNumeroNuevo(item)) return;

            try
            {
                AfipEmisionNumeroNuevoResultado resultado =
                    await _afipQueueService.EmitirConNumeroNuevoTrasVerificacionAsync(item.AfipPendienteId.Value);
                // El intento quedó registrado (con número nuevo o con el emitido por ARCA): la columna
                // "Último intento" muestra ahora.
                item.UltimoIntentoPendiente = DateTime.UtcNow;
                await BuscarHistorialAsync(null);

                // Only the already-authorized outcome gets a dialog; other results are left to the
                // reloaded history.
                if (resultado == AfipEmisionNumeroNuevoResultado.ComprobanteYaAutorizado)
                {
                    CustomMessageBox.Show(
                        "ARCA ya tenía autorizado este comprobante y coincide con esta venta. Se registró ese comprobante; no se emitió ninguno nuevo.",
                        "Comprobante ARCA", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (AfipPendienteRevisionRequeridaException revisionEx)
            {
                // A revision-required failure shows the service's own message as a warning and
                // still reloads, while any other exception shows an error report without
                // reloading.
                CustomMessageBox.Show(revisionEx.Message, "Revisión de comprobante ARCA", MessageBoxButton.OK, MessageBoxImage.Warning);
                await BuscarHistorialAsync(null);
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex,
                    "No se pudo completar la emisión con un número nuevo. Verificá el estado del comprobante antes de repetir la acción.",
                    titulo: "Comprobante pendiente");
            }
        }

        /// <summary>
        /// Option index 0 is "Emitir ahora"; any other index returned by the dialog is treated as a
        /// cancel.
        /// </summary>
        private static bool ConfirmarEmisionConNumeroNuevo(VentaHistorialItem item)
        {
            var mensaje = new StringBuilder();
            mensaje.AppendLine("ARCA confirmó que este comprobante nunca se emitió.");
            mensaje.AppendLine("Se va a emitir ahora con un número nuevo. Antes de enviarlo, PRIRATO vuelve a consultar a ARCA.");
            mensaje.AppendLine();
            mensaje.Append("¿Querés emitirlo ahora?");
            int opcion = CustomMessageBox.ShowOptions(mensaje.ToString(), "Emitir comprobante con número nuevo", 190, "Emitir ahora", "Cancelar");

            // The decision is logged either way, with the pending id, the sale id and the raw
            // option index for tracing.
            AppLog.Info("AFIP", "ConfirmacionEmisionNumeroNuevo", "El usuario resolvió la confirmación de emitir con un número nuevo tras una verificación.", opcion == 0 ? "CONFIRMADO" : "CANCELADO",
                null, "AfipPendiente", item.AfipPendienteId?.ToString(CultureInfo.InvariantCulture), null,
                new Dictionary<string, string> { ["VentaId"] = item.VentaId.ToString(CultureInfo.InvariantCulture), ["Opcion"] = opcion.ToString(CultureInfo.InvariantCulture) });

            return opcion == 0;
        }

        /// <summary>
        /// Offers to emit a pending document dated today instead of the sale date; the service's
        /// offer decides whether this case applies.
        /// </summary>
        private async Task<bool> OfrecerEmitirConFechaDeHoyAsync(VentaHistorialItem item)
        {
            if (_afipQueueService == null || item.AfipPendienteId == null) return false;

            long pendienteId = item.AfipPendienteId.Value;
            AfipEmisionConFechaDeHoyOferta? oferta;
            try
            {
                oferta = await _afipQueueService.ObtenerOfertaEmisionConFechaDeHoyAsync(pendienteId);
            }
            catch (Exception ex)
            {
                // A failed offer lookup is only logged with the exception type name and reported
                // as not applicable, so the user sees nothing here.
                AppLog.Advertencia("Informes", "OfertaFechaDeHoy", "No se pudo leer si el pendiente admite emitirse con la fecha de hoy.", "FALLA",
                    null, null, null, null, new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                return false;
            }

            // A null offer means the pending item does not qualify for today's date.
            if (oferta == null) return false;

            // Cancelling still returns true, because the offer was shown and handled.
            if (!ConfirmarEmisionConFechaDeHoy(item, oferta)) return true;

            try
            {
                AfipEmisionConFechaDeHoyResultado resultado = await _afipQueueService.EmitirConFechaDeHoyAsync(pendienteId);
                item.UltimoIntentoPendiente = DateTime.UtcNow;
                await BuscarHistorialAsync(null);

                // NoEmitido gets a warning dialog; the reason itself is read from the history that
                // was just reloaded.
                if (resultado == AfipEmisionConFechaDeHoyResultado.NoEmitido)
                {
                    CustomMessageBox.Show(
                        "No se pudo emitir el comprobante con la fecha de hoy. El motivo quedó guardado en el Historial. Si tenés dudas, consultalo con tu contador.",
                        "Comprobante ARCA", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (AfipPendienteRevisionRequeridaException revisionEx)
            {
                CustomMessageBox.Show(revisionEx.Message, "Revisión de comprobante ARCA", MessageBoxButton.OK, MessageBoxImage.Warning);
                await BuscarHistorialAsync(null);
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex,
                    "No se pudo completar la emisión con la fecha de hoy. Verificá el estado del comprobante antes de repetir la acción.",
                    titulo: "Comprobante pendiente");
            }

            // True even after a failed emission, since the user already went through this path.
            return true;
        }

        /// <summary>
        /// Builds the confirmation text from the two dates, both formatted day/month/year; the "/"
        /// in the format is replaced by the current culture's date separator. It has no side
        /// effects, so it can be called without any UI.
        /// </summary>
        internal static string ConstruirAvisoEmisionConFechaDeHoy(DateTime fechaVenta, DateTime hoy)
        {
            var mensaje = new StringBuilder();
            mensaje.AppendLine("ARCA solo acepta comprobantes de hasta 5 días de antigüedad.");
            mensaje.AppendLine($"La venta tiene fecha {fechaVenta:dd/MM/yyyy}: el comprobante va a salir con la fecha de hoy, {hoy:dd/MM/yyyy}.");
            mensaje.AppendLine("La venta conserva su fecha en PRIRATO; solo cambia la fecha del comprobante.");
            mensaje.AppendLine("Antes de emitir, PRIRATO controla en ARCA que la fecha de hoy no sea anterior a la del último comprobante.");
            mensaje.AppendLine("Si tenés dudas, consultalo con tu contador.");
            mensaje.AppendLine();
            mensaje.Append("¿Querés emitirlo con la fecha de hoy?");
            return mensaje.ToString();
        }

        private static bool ConfirmarEmisionConFechaDeHoy(VentaHistorialItem item, AfipEmisionConFechaDeHoyOferta oferta)
        {
            // Button index 0 is the confirm option; any other index counts as a cancel.
            int opcion = CustomMessageBox.ShowOptions(
                ConstruirAvisoEmisionConFechaDeHoy(oferta.FechaOriginal, oferta.Hoy),
                "Emitir con fecha de hoy",
                220,
                "Emitir con fecha de hoy", "Cancelar");

            // Logs both dates in invariant yyyy-MM-dd form, so the log does not depend on the UI
            // culture.
            AppLog.Info("AFIP", "ConfirmacionEmisionFechaDeHoy", "El usuario resolvió la confirmación de emitir con la fecha de hoy.", opcion == 0 ? "CONFIRMADO" : "CANCELADO",
                null, "AfipPendiente", item.AfipPendienteId?.ToString(CultureInfo.InvariantCulture), null,
                new Dictionary<string, string>
                {
                    ["VentaId"] = item.VentaId.ToString(CultureInfo.InvariantCulture),
                    ["FechaOriginal"] = oferta.FechaOriginal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["FechaNueva"] = oferta.Hoy.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["Opcion"] = opcion.ToString(CultureInfo.InvariantCulture)
                });

            return opcion == 0;
        }

        /// <summary>
        /// Lets the user correct the receiver's data on a pending document in a modal window and
        /// then emit it with those data.
        /// </summary>
        private async Task<bool> OfrecerCorregirReceptorAsync(VentaHistorialItem item)
        {
            if (_afipQueueService == null || item.AfipPendienteId == null) return false;

            long pendienteId = item.AfipPendienteId.Value;
            AfipCorreccionReceptorOferta? oferta;
            try
            {
                oferta = await _afipQueueService.ObtenerOfertaCorreccionReceptorAsync(pendienteId);
            }
            catch (Exception ex)
            {
                // As with the other offers, a failed lookup is logged and treated as not
                // applicable.
                AppLog.Advertencia("Informes", "OfertaCorregirReceptor", "No se pudo leer si el pendiente admite corregir los datos del cliente.", "FALLA",
                    null, null, null, null, new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                return false;
            }
            if (oferta == null) return false;

            // The owner is the window hosting this control, or the application's main window as a
            // fallback, so the modal centers on and blocks the right window.
            var ventana = new CorregirReceptorWindow(oferta)
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow
            };
            bool? resultado = ventana.ShowDialog();
            // Confirmed only when the dialog returned true and produced data; this check is what
            // makes the null-forgiving Datos! below valid.
            bool confirmado = resultado == true && ventana.Datos != null;
            AppLog.Info("AFIP", "ConfirmacionCorregirReceptor", "El usuario resolvió la ventana para corregir los datos del cliente de un comprobante pendiente.", confirmado ? "CONFIRMADO" : "CANCELADO",
                null, "AfipPendiente", pendienteId.ToString(CultureInfo.InvariantCulture), null,
                new Dictionary<string, string> { ["VentaId"] = item.VentaId.ToString(CultureInfo.InvariantCulture) });
            // A cancelled correction still counts as handled.
            if (!confirmado) return true;

            try
            {
                AfipCorreccionReceptorResultado emision = await _afipQueueService.CorregirReceptorYEmitirAsync(pendienteId, ventana.Datos!);
                item.UltimoIntentoPendiente = DateTime.UtcNow;
                await BuscarHistorialAsync(null);
                // NoEmitido shows a warning; other outcomes are shown only through the refreshed
                // history.
                if (emision == AfipCorreccionReceptorResultado.NoEmitido)
                {
                    CustomMessageBox.Show("No se pudo emitir el comprobante con los datos corregidos. El motivo quedó guardado en el Historial.",
                        "Comprobante ARCA", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (AfipPendienteRevisionRequeridaException ex)
            {
                CustomMessageBox.Show(ex.Message, "Revisión de comprobante ARCA", MessageBoxButton.OK, MessageBoxImage.Warning);
                await BuscarHistorialAsync(null);
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex,
                    "No se pudo completar la emisión con los datos corregidos. Verificá el estado del comprobante antes de repetir la acción.",
                    titulo: "Comprobante pendiente");
            }
            // Returns true after any attempt, successful or not.
            return true;
        }

        /// <summary>
        /// Returns a blocking message only when the cloud is connected and the row has a non-blank
        /// ContinuityLabel. For example, cloudConnected false returns null whatever the label is;
        /// connected with a null item or a blank label also returns null, which means no warning.
        /// </summary>
        internal static string? GetAfipReprocessLocalHistoryWarning(VentaHistorialItem? item, bool cloudConnected)
        {
            if (!cloudConnected || string.IsNullOrWhiteSpace(item?.ContinuityLabel))
                return null;
            return "Este comprobante proviene de la copia local del Historial, que puede diferir de PRIRATO Nube. "
                + "No se inició el reprocesamiento. Actualizá el Historial y volvé a seleccionar el comprobante; "
                + "si continúa en modo copia local, resolvé primero las operaciones pendientes o que requieren revisión.";
        }


        /// <summary>
        /// Handles a pending document whose reserved number is already held by another sale. The
        /// user either discards it as a duplicate of that sale or re-emits it under a new number.
        /// </summary>
        private async Task<bool> ResolverConflictoNumeroAjenoAsync(VentaHistorialItem item)
        {
            if (_afipQueueService == null || item.AfipPendienteId == null) return false;

            long? ventaOcupanteId;
            try
            {
                // A null result means no sale holds the number, so this case does not apply.
                ventaOcupanteId =
                    await _afipQueueService.ObtenerVentaOcupanteDelNumeroAsync(item.AfipPendienteId.Value);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Informes", "ConflictoNumeroAjeno", "No se pudo leer si el pendiente tiene un número ocupado por otra venta.", "FALLA",
                    null, null, null, null, new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                return false;
            }
            // Unwraps the nullable id into ocupante; from here on a conflict is known to exist.
            if (ventaOcupanteId is not { } ocupante) return false;

            var mensaje = new StringBuilder();
            mensaje.AppendLine($"El número de comprobante reservado para la venta {item.VentaId} ya lo tiene la venta {ocupante}.");
            mensaje.AppendLine($"Es la misma venta que la {ocupante}: se descarta este pendiente y no se emite nada.");
            mensaje.AppendLine($"Es otra venta: se emite su factura con un número nuevo. La venta {ocupante} no se modifica.");
            mensaje.AppendLine();
            mensaje.Append("¿Cuál es el caso?");
            // Three stacked options: index 0 is the same sale, 1 is a different sale, and anything
            // else, including "Cancelar", does nothing further.
            int opcion = CustomMessageBox.ShowStackedOptions(mensaje.ToString(), "Comprobante en conflicto", 190,
                $"Es la misma venta que la {ocupante}", "Es otra venta", "Cancelar");

            // Both resolving options are logged as CONFIRMADO; any other index is logged as
            // CANCELADO.
            AppLog.Info("AFIP", "ConflictoNumeroAjenoDecision", "El usuario resolvió el conflicto de número fiscal de un pendiente.",
                opcion is 0 or 1 ? "CONFIRMADO" : "CANCELADO",
                null, "AfipPendiente", item.AfipPendienteId.Value.ToString(CultureInfo.InvariantCulture), null,
                new Dictionary<string, string>
                {
                    ["VentaId"] = item.VentaId.ToString(CultureInfo.InvariantCulture),
                    ["VentaOcupante"] = ocupante.ToString(CultureInfo.InvariantCulture),
                    ["Opcion"] = opcion.ToString(CultureInfo.InvariantCulture)
                });

            if (opcion == 0)
            {
                // Discards the pending item with a reason that names the sale holding the number;
                // nothing is sent to ARCA.
                await DescartarPendienteFiscalAsync(
                    item,
                    $"Misma venta que la {ocupante}: descartado desde Historial");
            }
            else if (opcion == 1)
            {
                try
                {
                    // A different sale gets a new number; the sale holding the old number is not
                    // modified.
                    await _afipQueueService.ReemitirConNumeroNuevoAsync(item.AfipPendienteId.Value);
                    item.UltimoIntentoPendiente = DateTime.UtcNow;
                    await BuscarHistorialAsync(null);
                }
                catch (AfipPendienteRevisionRequeridaException revisionEx)
                {
                    CustomMessageBox.Show(revisionEx.Message, "Revisión de comprobante ARCA", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch (Exception ex)
                {
                    ErrorReportHelper.ShowError(ex,
                        "No se pudo completar la emisión con un número nuevo. Verificá el estado del comprobante antes de repetir la acción.",
                        titulo: "Comprobante pendiente");
                }
            }

            // True whenever the conflict dialog was shown, whatever the user chose.
            return true;
        }

        /// <summary>
        /// Confirms a manual retry and warns about the pending item's age when it is at least one
        /// whole day old.
        /// </summary>
        private static bool ConfirmarReintentoFiscal(VentaHistorialItem item)
        {
            var mensaje = new StringBuilder();
            mensaje.AppendLine("Se va a enviar el comprobante a ARCA para emitirlo.");
            mensaje.AppendLine("Si ya lo emitiste por otro medio, cancelá y descartá el pendiente en su lugar.");
            // Age in days from the pending item's creation to now in UTC; items without a creation
            // date count as 0 and get no age warning. For example, DiasDesde returning 3 adds
            // "hace 3 día(s)".
            int diasPendiente = item.FechaCreacionPendiente.HasValue
                ? AfipPendienteReintentoPolicy.DiasDesde(item.FechaCreacionPendiente.Value, DateTime.UtcNow)
                : 0;
            if (diasPendiente >= 1)
                mensaje.AppendLine($"Quedó pendiente hace {diasPendiente} día(s): se emite con los datos guardados del pedido y ARCA puede rechazarlo por fecha vieja.");
            mensaje.AppendLine();
            mensaje.Append("¿Querés emitirlo ahora?");
            // Index 0 is "Emitir ahora"; every other index means cancel.
            int opcion = CustomMessageBox.ShowOptions(mensaje.ToString(), "Reintentar emisión fiscal", 190, "Emitir ahora", "Cancelar");

            AppLog.Info("AFIP", "ConfirmacionReintentoManual", "El usuario resolvió la confirmación de reemisión fiscal.", opcion == 0 ? "CONFIRMADO" : "CANCELADO",
                null, "AfipPendiente", item.AfipPendienteId?.ToString(CultureInfo.InvariantCulture), null,
                new Dictionary<string, string> { ["VentaId"] = item.VentaId.ToString(CultureInfo.InvariantCulture), ["Opcion"] = opcion.ToString(CultureInfo.InvariantCulture) });

            return opcion == 0;
        }

        /// <summary>
        /// Confirms a verification-only check of a document whose result was uncertain; the text
        /// states that no new invoice is issued.
        /// </summary>
        private static bool ConfirmarVerificacionFiscal(VentaHistorialItem item)
        {
            var mensaje = new StringBuilder();
            mensaje.AppendLine("Se va a verificar en ARCA si este comprobante quedó autorizado.");
            mensaje.AppendLine("No se emite ninguna factura nueva: si ARCA ya lo autorizó, se registra ese comprobante; si no lo encuentra, el caso queda para revisión.");
            mensaje.AppendLine();
            mensaje.Append("¿Querés verificarlo ahora?");
            int opcion = CustomMessageBox.ShowOptions(mensaje.ToString(), "Verificar comprobante en ARCA", 190, "Verificar ahora", "Cancelar");

            // Logged with the pending id, the sale id and the option index, in the same way as the
            // other confirmations.
            AppLog.Info("AFIP", "ConfirmacionVerificacionManual", "El usuario resolvió la confirmación de verificación de un comprobante con resultado incierto.", opcion == 0 ? "CONFIRMADO" : "CANCELADO",
                null, "AfipPendiente", item.AfipPendienteId?.ToString(CultureInfo.InvariantCulture), null,
                new Dictionary<string, string> { ["VentaId"] = item.VentaId.ToString(CultureInfo.InvariantCulture), ["Opcion"] = opcion.ToString(CultureInfo.InvariantCulture) });

            // Only index 0 ("Verificar ahora") confirms; any other index is a cancel.
            return opcion == 0;
        }
    }
}
