/*
 * Handles the remito, email and print buttons on the rows of the sales history in the Informes
 * view. Each button handler checks that its sender is a Button bound to a VentaHistorialItem and,
 * where the action needs it, checks the user's permission before doing anything. It then swaps the
 * button content for a loading icon and sets a wait cursor, and puts both back in a finally block.
 * Most work goes through _dbHelper, PdfHelper and dialog windows, and after a change succeeds the
 * history is reloaded with BuscarHistorialAsync(null). Most handlers open a DocumentOriginScope
 * from the row's data context, and `using var` disposes it when the handler returns, early returns
 * included.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using sistemaStock;
using sistemaStock.Helpers;
using Microsoft.Win32;
using PdfiumViewer;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using MaterialDesignThemes.Wpf;
using LiveCharts;
using LiveCharts.Wpf;
using LiveCharts.Wpf.Charts.Base;
using ClosedXML.Excel;
using sistemaStock.Models;
using Microsoft.Extensions.Options;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class Informes : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        // ==========================================
        // LÓGICA DE REMITOS
        // ==========================================

        private async void BtnGenerarRemitoVenta_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The scope opens before the sender checks, so even the silent early return below
            // disposes it. It is built from the sender's DataContext, which is null when the
            // sender is not a FrameworkElement.
            using var _originScope = Helpers.DocumentOriginScope.Use((sender as System.Windows.FrameworkElement)?.DataContext);
            // Returns without a message if the sender is not a button, the row is not a history
            // item, or the item says a remito cannot be generated from this sale.
            if (!(sender is System.Windows.Controls.Button btn) || !(btn.DataContext is VentaHistorialItem item) || !item.PuedeGenerarRemitoDesdeVenta)
                return;

            // Verificar permiso
            if (!await _permissionService.HasPermissionAsync("Ventas.CrearRemito"))
            {
                Helpers.CustomMessageBox.Show("No tenés permiso para crear remitos.", "Acceso Denegado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The permission check above runs before this point, so a user without permission
            // never sees the spinner. The button stays disabled while the modal dialog is open, so
            // a second click cannot open another generator.
            var originalContent = btn.Content;
            btn.IsEnabled = false;
            btn.Content = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.Loading,
                Width = 16,
                Height = 16
            };
            // A global cursor override. Every path through the try reaches the finally, which
            // clears it.
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // The generator gets only the sale id. Setting Owner to the window that holds this
                // control keeps the dialog modal over it. An exception thrown while building the
                // window is caught below.
                var window = new GenerarRemitoVentaWindow(item.VentaId)
                {
                    Owner = System.Windows.Window.GetWindow(this)
                };

                bool? dialogResult = window.ShowDialog();
                // Both conditions must hold. For example, if the dialog closes with true but
                // RemitoGeneradoId is 0, nothing is shown, logged or reloaded.
                if (dialogResult == true && window.RemitoGeneradoId > 0)
                {
                    Helpers.CustomMessageBox.Show("Remito generado correctamente.", "Remito", MessageBoxButton.OK, MessageBoxImage.Information);
                    Helpers.AppLog.Info("Informes", "GenerarRemitoVenta", "Remito parcial generado desde venta.", "OK", null, null, null, null, new Dictionary<string, string>
                    {
                        ["VentaId"] = item.VentaId.ToString(),
                        ["RemitoId"] = window.RemitoGeneradoId.ToString()
                    });
                    // Reloads the history so this row's flags reflect the new remito.
                    await BuscarHistorialAsync(null);
                }
            }
            catch (Exception ex)
            {
                Helpers.CustomMessageBox.Show($"No se pudo abrir el generador de remitos: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // Puts back the content saved before the spinner, so the button looks as it did
                // before the click.
                btn.Content = originalContent;
                btn.IsEnabled = true;
            }
        }

        private async void BtnConvertirRemito_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using var _originScope = Helpers.DocumentOriginScope.Use((sender as System.Windows.FrameworkElement)?.DataContext);
            // Same guard as the generator, but it checks PuedeConvertirRemito.
            if (!(sender is System.Windows.Controls.Button btn) || !(btn.DataContext is VentaHistorialItem item) || !item.PuedeConvertirRemito)
                return;

            var originalContent = btn.Content;
            btn.IsEnabled = false;
            btn.Content = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.Loading,
                Width = 16,
                Height = 16
            };
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // Unlike the generator, the permission check is inside the try. A refused user
                // gets the button and cursor back through the finally.
                if (!await _permissionService.HasPermissionAsync("Ventas.ConvertirRemito"))
                {
                    Helpers.CustomMessageBox.Show("No tenés permiso para convertir remitos en ventas.",
                        "Acceso Denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Loads the full remito by the row's RemitoId. Null means the row no longer
                // matches a stored remito, and the conversion stops with a warning.
                Remito? remito = await _dbHelper.GetRemitoAsync(item.RemitoId);
                if (remito == null)
                {
                    Helpers.CustomMessageBox.Show("No se encontró el remito seleccionado.", "Conversión",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Uses the window that holds this control first and falls back to the
                // application's main window. Either one becomes null through the `as` cast if it
                // is not a MainWindow.
                var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow
                    ?? System.Windows.Application.Current.MainWindow as MainWindow;
                if (mainWindow == null)
                {
                    Helpers.CustomMessageBox.Show("No se encontró la ventana principal para abrir Ventas.", "Conversión",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The remito is stamped through the origin scope before it is handed to the main
                // window for conversion.
                Helpers.DocumentOriginScope.Stamp(remito);
                // The history is reloaded only when the conversion reports success. A cancelled or
                // failed conversion leaves the list as it is.
                if (await mainWindow.ConvertirRemitoEnVentasAsync(remito))
                    await BuscarHistorialAsync(null);
            }
            catch (Exception ex)
            {
                Helpers.CustomMessageBox.Show($"No se pudo abrir la conversión: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                btn.Content = originalContent;
                btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds the PDF for a remito row and then either prints it without a dialog (imprimir
        /// true) or shows it in the PDF viewer. BtnImprimirHistorial_Click calls it with true for
        /// remito rows.
        /// </summary>
        private async Task GenerarYSalirRemitoPdfAsync(System.Windows.Controls.Button btn, VentaHistorialItem item, bool imprimir)
        {
            using var _originScope = Helpers.DocumentOriginScope.Use(item);
            // The permission is checked before the button is touched, so a refusal leaves the
            // button enabled and unchanged.
            if (!await _permissionService.HasPermissionAsync("Informes.VerRemitos"))
            {
                Helpers.CustomMessageBox.Show("No tenés permiso para consultar remitos.", "Acceso Denegado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The output format is read from the button's context. It sets both the PDF layout and
            // the paper width used for printing.
            PdfHelper.TicketFormato formato = ObtenerFormatoDesdeContexto(btn);
            var original = btn.Content;
            btn.IsEnabled = false;
            btn.Content = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.Loading,
                Width = 16,
                Height = 16
            };
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                var remito = await _dbHelper.GetRemitoAsync(item.RemitoId);
                if (remito == null)
                {
                Helpers.CustomMessageBox.Show("No se encontró el remito.", "Remito",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If a destination folder is resolved, the file goes there. Otherwise it goes to the
            // temp folder after TempDocumentPathHelper.Preparar. For example, NumeroInterno "R-15"
            // gives the file name remito-R-15.pdf in either place.
            var pdfDestination = FileHelpers.ResolveDestinoPdf(false, true, true);
            var path = pdfDestination.Success
                ? Path.Combine(pdfDestination.Path!, $"remito-{remito.NumeroInterno}.pdf")
                : TempDocumentPathHelper.Preparar(Path.Combine(Path.GetTempPath(), $"remito-{remito.NumeroInterno}.pdf"));
            // The row's seller name is used only when the remito has a VendedorId and the name is
            // not blank. Otherwise the logged-in user's name is used, or an empty string when
            // nobody is logged in.
            string vendedor = remito.VendedorId.HasValue && !string.IsNullOrWhiteSpace(item.VendedorDisplay)
                ? item.VendedorDisplay
                : App.CurrentUser?.Username ?? string.Empty;
            // Whether the seller appears on the document depends on the current user's role, not
            // on the remito.
            bool mostrarVendedor = UserRoleHelper.DebeMostrarVendedorEnComprobante(App.CurrentUser?.Role);

            // Generation runs on a worker thread so the UI stays responsive. It is awaited so the
            // file exists before printing or viewing starts.
            await Task.Run(() => PdfHelper.GenerarRemito(remito, path, formato, vendedor, mostrarVendedor));

            if (imprimir)
            {
                // Obtener impresora seleccionada
                string? impresora = GetSelectedHistorialPrinterName();
                // The paper width in millimetres follows the format: A4 gives 210, T80 gives 80,
                // and any other format gives 58. A null or blank printer name is passed through,
                // and the log then records "(predeterminada)".
                PrintHelpers.ImprimirSilencioso(path, 1,
                    formato == PdfHelper.TicketFormato.A4 ? 210 :
                    formato == PdfHelper.TicketFormato.T80 ? 80 : 58,
                    impresora);
                Helpers.AppLog.Info("Informes", "ImprimirRemitoHistorial", "Remito enviado a la impresora seleccionada en Historial.", "OK", null, null, null, null, new Dictionary<string, string>
                {
                    ["RemitoId"] = item.RemitoId.ToString(CultureInfo.InvariantCulture),
                    ["Printer"] = string.IsNullOrWhiteSpace(impresora) ? "(predeterminada)" : impresora,
                    ["Formato"] = formato.ToString()
                });
            }
            else
            {
                // ShowPdf returns false when the viewer cannot open the file. That case gets a
                // warning instead of an exception.
                if (!Helpers.PdfViewerHelper.ShowPdf(path, $"Remito {remito.NumeroInterno}", System.Windows.Window.GetWindow(this)))
                {
                    Helpers.CustomMessageBox.Show("No se pudo abrir el remito en el visor de PDF.", "Remitos",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            }
            catch (Exception ex)
            {
                // This catch covers failures while loading the remito, resolving the path,
                // generating the PDF or printing.
                Helpers.CustomMessageBox.Show($"No se pudo generar el PDF del remito: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                btn.Content = original;
                btn.IsEnabled = true;
            }
        }

        private async void BtnVerRemito_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only remito rows open the detail. Other rows are ignored without a message.
            if (!(sender is System.Windows.Controls.Button btn) || !(btn.DataContext is VentaHistorialItem item) || !item.EsRemito)
                return;

            await MostrarRemitoDetalleAsync(item);
        }

        /// <summary>
        /// Shows a remito's detail in a modal window. Unlike the other actions, there is no button
        /// spinner or wait cursor. Its own permission check means any caller gets the same gate.
        /// </summary>
        private async Task MostrarRemitoDetalleAsync(VentaHistorialItem item)
        {
            using var _originScope = Helpers.DocumentOriginScope.Use(item);
            if (!await _permissionService.HasPermissionAsync("Informes.VerRemitos"))
            {
                CustomMessageBox.Show("No tenés permiso para consultar remitos.", "Acceso Denegado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The owner window is read before the first await inside the try, so it is already
            // known when the dialog is created.
            System.Windows.Window? parentWindow = System.Windows.Window.GetWindow(this);
            try
            {
                Remito? remito = await _dbHelper.GetRemitoAsync(item.RemitoId);
                if (remito == null)
                {
                    CustomMessageBox.Show("No se encontró el remito seleccionado.", "Remitos",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The detail window gets the shared database helper and permission service, so any
                // action it offers runs under the same permission checks.
                var window = new RemitoDetalleWindow(remito, _dbHelper, _permissionService)
                {
                    Owner = parentWindow
                };
                bool? dialogResult = window.ShowDialog();
                // The history is reloaded only when the detail dialog closes with true. The inner
                // catch keeps a reload failure from reaching the outer catch, which would report
                // it as a failure to open the detail.
                if (dialogResult == true)
                {
                    try
                    {
                        await BuscarHistorialAsync(null);
                    }
                    catch
                    {
                        // No romper la interfaz si falla recargar.
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No fue posible abrir el detalle del remito: {ex.Message}", "Remitos",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void BtnAnularRemito_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using var _originScope = Helpers.DocumentOriginScope.Use((sender as System.Windows.FrameworkElement)?.DataContext);
            // Only remito rows can be voided. The permission is checked next, before the dialog
            // opens.
            if (!(sender is System.Windows.Controls.Button btn) || !(btn.DataContext is VentaHistorialItem item) || !item.EsRemito)
                return;

            if (!await _permissionService.HasPermissionAsync("Informes.AnularRemito"))
            {
                CustomMessageBox.Show("No tenés permiso para anular remitos.", "Acceso Denegado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The dialog gets the remito number and whether the remito affects stock, so it can
            // show that information before asking for a reason.
            var window = new AnularRemitoWindow(item.NumeroInterno, item.RemitoImpactaStock)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };

            // Cancelling the dialog or leaving the reason blank stops here, before any database
            // call, and the wait cursor is not set yet.
            if (window.ShowDialog() != true || string.IsNullOrWhiteSpace(window.Motivo))
                return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The reason is trimmed before saving. The user id is null when nobody is logged
                // in.
                bool anulado = await _dbHelper.AnularRemitoAsync(item.RemitoId, App.CurrentUser?.Id, window.Motivo.Trim());

                // False from AnularRemitoAsync is read as "already voided", and the message below
                // says so.
                if (anulado)
                {
                    // The stock-changed event fires on every successful void. The message mentions
                    // that stock was returned only when RemitoImpactaStock is true.
                    App.RaiseStockLevelsChanged();
                    CustomMessageBox.Show("Remito anulado correctamente." + (item.RemitoImpactaStock ? " El stock fue devuelto." : string.Empty),
                        "Remito", MessageBoxButton.OK, MessageBoxImage.Information);
                    Helpers.AppLog.Info("Informes", "AnularRemito", "Remito anulado desde historial.", "OK", null, null, null, null, new Dictionary<string, string>
                    {
                        ["RemitoId"] = item.RemitoId.ToString()
                    });
                    await BuscarHistorialAsync(null);
                }
                else
                {
                    CustomMessageBox.Show("El remito ya estaba anulado.", "Remito", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (InvalidOperationException ex)
            {
                CustomMessageBox.Show(ex.Message, "No se puede anular", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Error al anular el remito: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }


        /// <summary>
        /// The MailAddress constructor throws on a malformed address, which yields false. A parsed
        /// address must also contain '@' and '.'. For example, "ana@local" parses but has no '.',
        /// so it returns false.
        /// </summary>
        private static bool EmailValido(string email)
        {
            try { var _ = new MailAddress(email); return email.Contains('@') && email.Contains('.'); }
            catch { return false; }
        }

        /// <summary>
        /// Sales in USD (the code is matched without regard to case) show TotalMoneda followed by "
        /// USD". Any other currency, including a null MonedaVenta, shows TotalPesos formatted for
        /// es-AR.
        /// </summary>
        private static string FormatearTotalHistorial(VentaHistorialItem item)
        {
            if (item.MonedaVenta?.Equals("USD", StringComparison.OrdinalIgnoreCase) == true)
                return Helpers.CurrencyFormatter.FormatNumber(item.TotalMoneda) + " USD";
            return item.TotalPesos.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));
        }

        private async void BtnEnviarFacturaEmail_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using var _originScope = Helpers.DocumentOriginScope.Use((sender as System.Windows.FrameworkElement)?.DataContext);
            if (!(sender is System.Windows.Controls.Button btn) || !(btn.DataContext is VentaHistorialItem item)) return;

            // The plan check runs before any database access. A blocked plan gets the reason in a
            // snackbar and nothing else happens.
            if (!PlanGatingHelper.PuedeEnviarFacturasEmail())
            {
                MostrarSnackbar(PlanGatingHelper.MotivoBloqueo(), PackIconKind.InformationOutline);
                return;
            }

            Cliente? cliente = null;
            try
            {
                // Item1 of the tuple is the sale. A missing sale, a null ClienteId or an id of 0
                // or less skips the client lookup, so cliente stays null.
                int? clienteId = (await _dbHelper.GetVentaCompletaAsync(item.VentaId)).Item1?.ClienteId;
                if (clienteId.HasValue && clienteId.Value > 0)
                    cliente = await _dbHelper.GetClienteByIdAsync(clienteId.Value);
            }
            catch (Exception ex)
            {
                // Only DocumentOriginChangedException stops the send. Any other exception is
                // dropped: cliente stays null and the prompt opens with an empty email.
                if (ex is DocumentOriginChangedException)
                {
                    MostrarSnackbar(ex.Message, PackIconKind.InformationOutline);
                    return;
                }
            }

            var emailActual = cliente?.Email?.Trim() ?? string.Empty;
            // The prompt starts from the client's current email and is told whether a client was
            // found. It returns the confirmed text and whether to save it to the client record.
            var (textoConfirmado, guardarEnFicha) = InputDialog.PromptEmail(
                "Enviar factura por email",
                "Revisá o corregí el email antes de enviar la factura.",
                emailActual,
                emailActual,
                cliente != null,
                false);
            // A blank answer is treated as a cancel.
            if (string.IsNullOrWhiteSpace(textoConfirmado))
                return;

            var email = textoConfirmado.Trim();
            if (!EmailValido(email))
            {
                MostrarSnackbar("El email ingresado no es válido.", PackIconKind.AlertCircleOutline);
                return;
            }
            if (guardarEnFicha && cliente != null && !string.Equals(emailActual, email, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    cliente.Email = email;
                    await _dbHelper.SaveClienteAsync(cliente, true);
                }
                catch
                {
                    // El destinatario se corrigió para esta venta aunque no pudo actualizarse la ficha.
                }
            }

            // The spinner appears only after the address has been confirmed and checked, so a
            // cancel or a bad address never disables the button.
            var original = btn.Content;
            btn.IsEnabled = false;
            btn.Content = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.Loading,
                Width = 16,
                Height = 16
            };
            Mouse.OverrideCursor = Cursors.Wait;
            // Once the background send has started, the finally no longer restores the button. The
            // button and its original content are handed to
            // IniciarEnvioDocumentoEmailEnSegundoPlano instead.
            bool envioIniciado = false;

            try
            {
                // Generar PDF A4.
                var path = await GenerarVentaPdfA4Async(item.VentaId);
                // If the path is empty or the file does not exist, the send is abandoned. Because
                // envioIniciado is still false, the finally puts the button back.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    MostrarSnackbar("No se pudo generar el PDF.", PackIconKind.AlertCircleOutline);
                    return;
                }

                // The fiscal number is preferred as the document number, with the internal number
                // used when it is blank. The recipient name comes from the client or, when there
                // is none, from the row's receiver business name.
                var datos = new FacturaEmailDatos
                {
                    NombreComercio = Settings.Default.BusinessName,
                    NombreCliente = cliente?.Nombre ?? item.RazonSocialReceptor,
                    NumeroComprobante = string.IsNullOrWhiteSpace(item.NumeroFiscal) ? item.NumeroInterno : item.NumeroFiscal,
                    Fecha = item.FechaHoraFormateada,
                    TotalTexto = FormatearTotalHistorial(item)
                };

                // The flag is set before the background send is started, so the finally leaves the
                // button to that process.
                envioIniciado = true;
                MostrarSnackbar($"Enviando factura a {email}...", PackIconKind.EmailFastOutline);
                IniciarEnvioDocumentoEmailEnSegundoPlano(
                    btn,
                    original,
                    email,
                    datos,
                    path,
                    "comprobante",
                    $"Factura enviada a {email}.",
                    "No se pudo enviar. Revisá la conexión.");
            }
            finally
            {
                Mouse.OverrideCursor = null;
                if (!envioIniciado)
                {
                    btn.Content = original;
                    btn.IsEnabled = true;
                }
            }
        }

        private async void BtnImprimirHistorial_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using var _originScope = Helpers.DocumentOriginScope.Use((sender as System.Windows.FrameworkElement)?.DataContext);
            var btn = (System.Windows.Controls.Button)sender;
            // Remito rows take the remito PDF path with imprimir true and return, so the
            // sale-specific options below never apply to them.
            if (btn.DataContext is VentaHistorialItem item)
            {
                if (item.EsRemito)
                {
                    await GenerarYSalirRemitoPdfAsync(btn, item, true);
                    return;
                }

                // Determinar formato (A4 o Ticket)
                PdfHelper.TicketFormato format = ObtenerFormatoDesdeContexto(btn);

                // Preguntar opciones si es Modo Indumentaria o formato A4
                bool esIndumentaria = Settings.Default.ModoIndumentaria;
                bool esPresupuesto = item.EsPresupuesto;
                bool imprimirCompra = true;
                bool imprimirCambio = false;
                int cantCopias = 1;
                // The options dialog appears in clothing mode for anything that is not a quote, or
                // for any A4 print. A ticket print that is not in clothing mode, or a
                // clothing-mode quote on a ticket, goes straight to printing one purchase copy.
                if ((esIndumentaria && !esPresupuesto) || format == PdfHelper.TicketFormato.A4)
                {
                    // Preguntar si es cambio
                    var options = new HistorialPrintOptionsWindow
                    {
                        Owner = System.Windows.Window.GetWindow(this)
                    };
                    // The first flag controls whether the purchase/exchange choice is offered, and
                    // the second whether the copy count is offered.
                    options.Configurar(esIndumentaria && !esPresupuesto, format == PdfHelper.TicketFormato.A4);

                    if (options.ShowDialog() != true)
                        return;

                    // Whenever clothing mode is on, the purchase/exchange choices are read from
                    // the dialog. Outside clothing mode, A4 prints the purchase copy only.
                    if (esIndumentaria)
                    {
                        imprimirCompra = options.ImprimirCompra;
                        imprimirCambio = options.ImprimirCambio;

                        // If both purchase and exchange are unchecked, there is nothing to print,
                        // and the handler returns before the button is touched.
                        if (!imprimirCompra && !imprimirCambio)
                            return;
                    }
                    else
                    {
                        imprimirCompra = true;
                        imprimirCambio = false;
                    }

                    // The copy count is used only for A4. A ticket print keeps one copy even after
                    // the dialog.
                    if (format == PdfHelper.TicketFormato.A4)
                        cantCopias = options.CantCopias;
                }
                else
                {
                    // No es indumentaria: comportamiento predeterminado
                    imprimirCompra = true;
                    imprimirCambio = false;
                }

                // Feedback de carga
                var originalContent = btn.Content;
                btn.IsEnabled = false;
                btn.Content = new MaterialDesignThemes.Wpf.PackIcon
                {
                    Kind = MaterialDesignThemes.Wpf.PackIconKind.Loading,
                    Width = 16,
                    Height = 16
                };
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                try
                {
                    // The printer chosen in the history view is passed along, together with the
                    // purchase/exchange choice and the copy count.
                    await ShowVentaPdfAsync(item.VentaId, format, false, item.NumeroInterno, item.FechaOrden,
                        imprimirCompra, imprimirCambio, cantCopias, GetSelectedHistorialPrinterName());
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                    btn.Content = originalContent;
                    btn.IsEnabled = true;
                }
            }
        }

        private async void BtnVerNota_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button btn) || !(btn.DataContext is VentaHistorialItem item))
                return;

            // The stopwatch starts at the click and is logged as a TRACE entry. The same stopwatch
            // is handed to the detail method, so later timings are measured from the click.
            var trace = Stopwatch.StartNew();
            LogHistorialTiming(
                "HistorialVerNotaTrace",
                "Click en ver detalle de nota.",
                trace,
                item,
                "NotaDetalle",
                null,
                null,
                "TRACE");

            await MostrarNotaDetalleAsync(item, trace);
        }

        private async void BtnAbrirNotaPdf_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button btn) || !(btn.DataContext is VentaHistorialItem item))
                return;

            // The format is read before the trace starts, so it can be included in the first
            // timing entry.
            PdfHelper.TicketFormato formato = ObtenerFormatoDesdeContexto(btn);
            var trace = Stopwatch.StartNew();
            LogHistorialTiming(
                "HistorialAbrirNotaPdfTrace",
                "Click en abrir PDF de nota.",
                trace,
                item,
                "NotaPdf",
                formato,
                null,
                "TRACE");

            var originalContent = btn.Content;
            btn.IsEnabled = false;
            btn.Content = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.Loading,
                Width = 16,
                Height = 16
            };

            // There is no wait cursor here, only the button spinner. The second argument is false
            // here and true in BtnImprimirNota_Click.
            try
            {
                await AbrirNotaPdfAsync(item, false, formato, trace);
            }
            finally
            {
                btn.Content = originalContent;
                btn.IsEnabled = true;
            }
        }

        private async void BtnImprimirNota_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button btn) || !(btn.DataContext is VentaHistorialItem item))
                return;

            PdfHelper.TicketFormato format = ObtenerFormatoDesdeContexto(btn);
            var originalContent = btn.Content;
            btn.IsEnabled = false;
            btn.Content = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.Loading,
                Width = 16,
                Height = 16
            };
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            try
            {
                // Printing passes no stopwatch, so no trace runs from this click. The printer
                // selected in the history view is passed through.
                await AbrirNotaPdfAsync(item, true, format, null, GetSelectedHistorialPrinterName());
            }
            finally
            {
                Mouse.OverrideCursor = null;
                btn.Content = originalContent;
                btn.IsEnabled = true;
            }
        }
    }
}
