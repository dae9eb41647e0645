/*
 * Handles the quote (presupuesto) and delivery-note (remito) paths of the sales screen, plus a
 * helper that reserves the cart's stock. Turning on quote mode first hands back the stock the cart
 * had reserved. Finishing a quote snapshots the cart and total, shows a dialog, and then saves the
 * sale header with issuer settings, item rows and an optional customer link. It can also store the
 * customer and their email, build a non-fiscal PDF, print it or email it, and then clear the cart.
 * Stock restitution during a save is tracked by two flags, so a failed return can be retried in
 * the catch block and an unattempted one is still done in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using sistemaStock.Helpers;
using MW = MaterialDesignThemes.Wpf;
using Padding = System.Windows.Thickness;
using WFBinding = System.Windows.Data.Binding;
using WFGrid = System.Windows.Controls.Grid;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Reserves stock by sending negative deltas per product through UpdateCartStocksAsync. It
        /// returns true when the update succeeds or there is nothing to reserve. It returns false
        /// when the update throws, leaving the explanation in _reservationFailureMessage for the
        /// caller.
        /// </summary>
        private async Task<bool> ReservarStockCarritoAsync()
        {
            // Cleared first so that a message from an earlier failed attempt is never read after a
            // success.
            _reservationFailureMessage = string.Empty;
            // Skips null lines, lines with product id 0 or less, non-positive quantities and
            // adjustment items. Quantities of lines sharing a product are summed, passed through
            // PesoHelper.AjustarAPeso and negated. For example, two lines of product 7 with 1.5
            // and 2 become one delta of -AjustarAPeso(3.5). Any group whose adjusted delta is not
            // below zero is dropped.
            var stockDeltas = _carrito
                .Where(vm => vm != null && vm.VentaItemProductoId > 0 && vm.Cantidad > 0m && !EsItemAjuste(vm))
                .GroupBy(vm => vm.VentaItemProductoId)
                .Select(g => (productoId: g.Key,
                    delta: -PesoHelper.AjustarAPeso(g.Sum(vm => vm.Cantidad))))
                .Where(t => t.delta < 0m)
                .ToList();

            // An empty delta list means no stock has to move, so it counts as a successful
            // reservation.
            if (!stockDeltas.Any())
                return true;

            try
            {
                // One call applies every product's delta. CancellationToken.None means the caller
                // cannot cancel it, although a cancellation raised inside is still handled below.
                await UpdateCartStocksAsync(
                    stockDeltas, CancellationToken.None, true);
                return true;
            }
            catch (Exception ex)
            {
                // The text is built from the exception before logging, so both log branches and
                // the caller see the same message.
                _reservationFailureMessage =
                    CartReservationFailure.Explain(ex);

                // Insufficient stock and cancellation are expected outcomes and are logged as
                // warnings without the exception. Any other failure is logged as an error with the
                // exception attached. Both record the result NO_CONFIRMADA.
                if (ex is StockInsuficienteException ||
                    ex is OperationCanceledException)
                {
                    AppLog.Advertencia(
                        "Ventas",
                        "ReservaCambioModo",
                        _reservationFailureMessage,
                        resultado: "NO_CONFIRMADA");
                }
                else
                {
                    AppLog.Error(
                        "Ventas",
                        "ReservaCambioModo",
                        "No se pudo confirmar la reserva al cambiar de modo; " +
                        "se conservó el carrito.",
                        ex,
                        resultado: "NO_CONFIRMADA");
                }

                // The cart is left untouched on failure; deciding what to do next is up to the
                // caller.
                return false;
            }
        }

        /// <summary>
        /// Switches the screen into quote mode after a permission check. All stock reserved by the
        /// cart is returned first, and the mode flag is set only after that succeeds or when the
        /// cart is empty. If restitution fails the method returns early, so the flag, grid and
        /// snackbar stay unchanged and the items keep their reserved stock.
        /// </summary>
        private async Task ActivarModoPresupuestoAsync()
        {
            // The permission key must match the one granted to users; without it no stock is
            // touched.
            if (!await _permissionService.HasPermissionAsync("Ventas.CrearPresupuesto"))
            {
                Msg("No tenés permiso para crear presupuestos.", "Acceso denegado",
                    MessageBoxImage.Warning);
                return;
            }

            // Devolver el stock reservado antes del cambio de modo. Si no se puede
            // devolver, se cancela el modo (los items quedan con stock descontado).
            if (_carrito.Any())
            {
                // A copy of the cart is passed, so the restitution works on a fixed list even if
                // the cart changes during the await.
                bool stockRestituido = await RestituirStockAsync(_carrito.ToList());
                if (!stockRestituido)
                {
                    Msg("No se pudo activar el modo presupuesto porque falló la liberación del stock reservado.",
                        "Presupuesto", MessageBoxImage.Warning);
                    return;
                }
            }
            // Set only after the stock has been returned, so quote mode never coexists with stock
            // the cart still holds.
            ModoPresupuestoActivo = true;
            RefreshVentasGrid();
            EnqueueSnackbar("Modo presupuesto activo.");
            ReenfocarParaScanner();
        }

        /// <summary>
        /// Collects the quote details in a dialog and saves them. An empty cart only shows a
        /// snackbar.
        /// </summary>
        private async Task AbrirFinalizacionPresupuestoAsync()
        {
            if (!HayProductosEnCarrito)
            {
                EnqueueSnackbar("Agregá productos al carrito antes de finalizar el presupuesto.");
                return;
            }

            // The items and total are captured before the dialog opens, so the saved quote
            // reflects the cart at the moment the user asked to finish.
            var itemsSnapshot = _carrito.ToList();
            var totalPresupuesto = TotalAmountInCurrency;

            try
            {
                var owner = Window.GetWindow(this);
                // A database session snapshot is taken now and handed to the dialog.
                var frameSnapshot =
                    CartDatabaseSession.Capture(_dbHelper);
                var win = new CrearPresupuestoWindow(
                    totalPresupuesto,
                    SaleCurrency,
                    PrefixCurrencyLabel,
                    SuffixCurrencyLabel,
                    frameSnapshot);

                // An owner is set only when the hosting window exists and is loaded.
                if (owner != null && owner.IsLoaded) win.Owner = owner;
                // Saving happens only on a confirmed dialog with a result. It passes false for
                // stock restitution, so this save never returns stock.
                if (win.ShowDialog() == true && win.Resultado != null)
                    await GuardarPresupuestoAsync(itemsSnapshot, win.Resultado, totalPresupuesto, false);
            }
            catch (Exception)
            {
                // Any exception from building or showing the dialog, or one escaping the save,
                // ends up here with a generic message. The exception itself is not logged.
                Msg("No pudimos abrir la ventana de presupuestos. Intentá nuevamente.", "Error",
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves one quote and then produces its documents. The order is: ticket number, item and
        /// total data, optional customer save and lookup, header fields, the database insert, email
        /// on the customer, optional stock restitution, barcode, and finally PDF, print and email.
        /// Failures after the insert are reported as warnings and the cart is still cleared. A
        /// failure up to and including the insert shows an error and keeps the cart.
        /// </summary>
        private async Task GuardarPresupuestoAsync(
            IReadOnlyList<VentaItemViewModel> itemsSnapshot,
            CrearPresupuestoWindow.PresupuestoSolicitud solicitud,
            decimal totalPresupuesto,
            bool restituirStockAlGuardar = true)
        {
            // Matched by OcultarProgresoGeneracion in finally, so the progress indicator is hidden
            // on every path.
            MostrarProgresoGeneracion("Generando presupuesto...");
            // Starts as true when no restitution is requested, so the catch and finally checks
            // skip it entirely.
            var stockRestituido = !restituirStockAlGuardar;
            bool restitucionIntentada = false;

            try
            {
                var fechaPresupuesto = DateTime.Now;
                // This number may be replaced by the insert's callback further down, and the PDF
                // name and email use the final value.
                var ticketId = await NextTicketIdAsync();
                // Adjustment lines are left out of both the PDF rows and the stored item rows. The
                // full snapshot is still used below for the discount and surcharge totals.
                var itemsRealesSnapshot = itemsSnapshot.Where(vm => !EsItemAjuste(vm)).ToList();
                var itemsParaPdf = itemsRealesSnapshot.Select(VmExt.ToVentaItem).ToList();
                // One insert request per real item. VentaPorPeso is forced to false when the
                // clothing mode setting is on. The branch id is read once per item from the
                // current context.
                var itemRequestsParaInsert = itemsRealesSnapshot.Select(vm => new sistemaStock.Models.VentaItemInsertRequest
                {
                    ProductoId = vm.VentaItemProductoId,
                    Articulo = vm.Articulo,
                    Cantidad = vm.Cantidad,
                    PrecioVentaUnitario = vm.PrecioVentaUnitario,
                    CostoUnitarioAlVender = vm.CostoUnitarioAlVender,
                    IvaGestionPorcentaje = vm.IvaGestionPorcentaje,
                    AlicuotaIvaAplicada = vm.AlicuotaIvaPct,
                    MontoIvaItem = vm.MontoIva,
                    VentaPorPeso = vm.ProductoOriginal.VentaPorPeso && !Properties.Settings.Default.ModoIndumentaria,
                    UnidadMedida = vm.ProductoOriginal.UnidadMedida,
                    Talle = vm.Talle,
                    Color = vm.Color,
                    Atributo1Nombre = vm.ProductoOriginal.VarianteAtributo1Nombre,
                    Atributo2Nombre = vm.ProductoOriginal.VarianteAtributo2Nombre,
                    CodigoBarra = vm.ProductoOriginal.CodigoBarra,
                    ListaPrecioId = vm.ListaPrecioId,
                    PrecioUnitarioVenta = vm.PrecioVentaUnitario,
                    SucursalId = SucursalContextHelper.GetCurrentSucursalId()
                }).ToList();

                // Discount lines carry negative subtotals, so their sum is made positive. For
                // example, lines of -100 and -50 give a discount of 150.
                var descuentoGlobalAplicado = Math.Abs(
                    itemsSnapshot.Where(EsItemDescuento).Sum(vm => vm.SubtotalConIva));
                // Surcharge subtotals are summed as they are.
                var recargoGlobalAplicado = itemsSnapshot.Where(EsItemRecargo).Sum(vm => vm.SubtotalConIva);
                const string metodoPago = "Presupuesto";
                var formatoElegido = solicitud.Formato.Codigo;

                // Only a positive id links a customer; 0 or less leaves the link empty, to be
                // filled by the lookup below.
                var clienteId = solicitud.Cliente.ClienteId > 0
                    ? (int?)solicitud.Cliente.ClienteId
                    : null;

                // The customer is saved before the lookup, so a customer stored here can be found
                // by document and linked in the same run.
                if (solicitud.GuardarCliente)
                    await GuardarClienteDePresupuestoAsync(solicitud);

                // This lookup runs only when no id came from the dialog and the customer is
                // identified. It searches by the document reduced to digits.
                if (clienteId == null && solicitud.IdentificarCliente)
                {
                    var documentoDigitos = SoloDigitos(
                        solicitud.Cliente.Documento);
                    if (!string.IsNullOrWhiteSpace(documentoDigitos))
                    {
                        try
                        {
                            var clienteExistente =
                                await _dbHelper.GetClientePorNroDocAsync(
                                    documentoDigitos);
                            // No match leaves the quote without a linked customer.
                            clienteId = clienteExistente?.Id;
                        }
                        catch (Exception)
                        {
                            // Si la búsqueda falla, se guarda el presupuesto
                            // sin vincular el cliente.
                        }
                    }
                }

                // The stored business name is first and last name, trimmed and joined by a space,
                // with the document as fallback. For example, " Ana " and a null surname give
                // "Ana". The name stays null when the customer is not identified or has no data.
                string? razonSocialDb = null;
                if (solicitud.IdentificarCliente &&
                    solicitud.Cliente.TieneDatos)
                {
                    var partes = new[]
                    {
                        solicitud.Cliente.Nombre?.Trim(),
                        solicitud.Cliente.Apellido?.Trim()
                    }.Where(part => !string.IsNullOrWhiteSpace(part));
                    var nombreCompleto = string.Join(" ", partes);

                    if (!string.IsNullOrWhiteSpace(nombreCompleto))
                        razonSocialDb = nombreCompleto;
                    else if (!string.IsNullOrWhiteSpace(
                        solicitud.Cliente.Documento))
                        razonSocialDb =
                            solicitud.Cliente.Documento.Trim();
                }

                // Documento/DocTipo/DocNro en el encabezado de la venta.
                var documentoTexto = solicitud.IdentificarCliente
                    ? (solicitud.Cliente.Documento ?? string.Empty).Trim()
                    : null;

                // The header number is set only when the trimmed text parses as a whole integer.
                // Text containing dots or dashes, such as "20-12345678-9", leaves it null.
                long? docNroCabecera = null;
                if (!string.IsNullOrWhiteSpace(documentoTexto) &&
                    long.TryParse(documentoTexto, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var documentoNumero))
                {
                    docNroCabecera = documentoNumero;
                }

                var condicionIvaCabecera = solicitud.IdentificarCliente
                    ? solicitud.Cliente.CondicionIva
                    : null; // un presupuesto sin identificación de cliente nunca envía condición IVA

                // Every mapped code except 99 is recorded for an identified customer. Code 99 is
                // recorded only when a numeric document number was parsed.
                int? docTipoCabecera = null;
                if (solicitud.IdentificarCliente)
                {
                    var codigo = MapearTipoDocumentoAfip(solicitud.Cliente.TipoDocumento);
                    if (codigo != 99 || docNroCabecera.HasValue)
                        docTipoCabecera = codigo;
                }

                // Snapshot de configuración del emisor: sólo lectura de Settings, no toca BD.
                var emisorRazonSocial = (Properties.Settings.Default.RazonSocialEmisor ?? string.Empty).Trim();
                // Each text setting is trimmed, and a null setting becomes an empty string.
                var emisorDomicilio = (Properties.Settings.Default.DomicilioComercial ?? string.Empty).Trim();
                var emisorCondicionIva = sistemaStock.Helpers.IvaHelper.NormalizarCondicionIvaEmisor(
                    Properties.Settings.Default.CondicionIvaEmisor);
                var emisorBusinessName = (Properties.Settings.Default.BusinessName ?? string.Empty).Trim();
                var emisorBusinessAddress = (Properties.Settings.Default.BusinessAddress ?? string.Empty).Trim();
                // Gross-income and CUIT numbers are written only when positive; otherwise they are
                // empty strings.
                var emisorIngresosBrutos = Properties.Settings.Default.IngresosBrutos > 0
                    ? Properties.Settings.Default.IngresosBrutos.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : string.Empty;
                var emisorProvincia = (Properties.Settings.Default.ProvinciaFacturacion ?? string.Empty).Trim();
                var emisorCuit = Properties.Settings.Default.CuitEmisor > 0
                    ? Properties.Settings.Default.CuitEmisor.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : string.Empty;
                // A start date equal to DateTime.MinValue counts as unset and becomes null. It
                // also becomes an empty string in its yyyy-MM-dd form.
                var emisorFechaInicio = Properties.Settings.Default.FechaInicioActividades > DateTime.MinValue
                    ? (DateTime?)Properties.Settings.Default.FechaInicioActividades
                    : null;
                var emisorFechaInicioString = emisorFechaInicio?.ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

                // Stores header, items, issuer fields, customer link and observations in one call
                // and returns the sale id used for the barcode. The payment method is the fixed
                // text Presupuesto. Blank observations are stored as null.
                long ventaId = await _dbHelper.InsertVentaConDatosFiscalesAsync(
                    metodoPago,
                    Conv(descuentoGlobalAplicado),
                    totalPresupuesto,
                    ticketId,
                    formatoElegido,
                    null,
                    null,
                    null,
                    null,
                    null,
                    docTipoCabecera,
                    docNroCabecera,
                    razonSocialDb,
                    condicionIvaCabecera,
                    solicitud.IdentificarCliente ? (solicitud.Cliente.Domicilio ?? string.Empty) : null,
                    null,
                    null,
                    SaleCurrency,
                    SaleRate,
                    0m,
                    0m,
                    0m,
                    emisorRazonSocial,
                    emisorDomicilio,
                    emisorCondicionIva,
                    emisorBusinessName,
                    emisorBusinessAddress,
                    emisorIngresosBrutos,
                    emisorProvincia,
                    emisorCuit,
                    emisorFechaInicioString,
                    App.CurrentUser?.Id,
                    CancellationToken.None,
                    ObtenerListaPrecioCabeceraVenta(),
                    true,
                    clienteId,
                    null,
                    null,
                    itemRequestsParaInsert,
                    string.IsNullOrWhiteSpace(solicitud.Observaciones)
                        ? null
                        : solicitud.Observaciones,
                    nuevoTicket =>
                    {
                        // Adopts a ticket number reported by the insert only when it is not blank,
                        // so later names and emails match the stored record.
                        if (!string.IsNullOrWhiteSpace(nuevoTicket))
                            ticketId = nuevoTicket;
                    },
                    false,
                    null,
                    null,
                    null,
                    null);

                // Runs after the insert so that an id resolved by the document lookup can also
                // receive the email.
                await GuardarEmailPresupuestoEnClienteAsync(solicitud, clienteId);

                // Only requested restitutions run here. Its result decides whether the catch block
                // retries.
                if (restituirStockAlGuardar)
                {
                    stockRestituido = await RestituirStockAsync(itemsSnapshot);
                    restitucionIntentada = true;
                }

                string? barcodePayload = null;
                try
                {
                    // A failed payload leaves barcodePayload null, and the PDF is produced without
                    // a code.
                    barcodePayload = PresupuestoBarcodeHelper.CreatePayload(ventaId);
                }
                catch (Exception)
                {
                    // Sin payload, el presupuesto se guarda sin código.
                }

                // Note metadata is created only when there are observations. The list holds at
                // most that one trimmed entry, joined by newlines.
                sistemaStock.Models.NotaPdfMetadata? notaPdfMetadata = null;
                var observacionesNota = new List<string>();

                if (!string.IsNullOrWhiteSpace(solicitud.Observaciones))
                    observacionesNota.Add(solicitud.Observaciones.Trim());

                if (observacionesNota.Count > 0)
                {
                    var notaPlana = string.Join(Environment.NewLine, observacionesNota);
                    notaPdfMetadata = new sistemaStock.Models.NotaPdfMetadata(
                        TipoNota: sistemaStock.Models.AfipNotaTipo.Ninguna,
                        Letra: string.Empty,
                        Observaciones: notaPlana,
                        MonedaId: SaleCurrency);
                }

                string? pdfFolder = null;
                string? filePath = null;
                // When no folder can be prepared, an error is shown but the flow continues. The
                // quote is already stored and no PDF, print or email happens.
                var pdfDestination = FileHelpers.ResolveDestinoPdf(
                    esFiscal: false);
                if (!pdfDestination.Success)
                {
                    var msg = pdfDestination.WarningMessage
                        ?? "No se pudo preparar la carpeta para guardar el presupuesto.";
                    Msg(msg, "Error al preparar carpeta", MessageBoxImage.Error);
                }
                else
                {
                    // A fallback folder is still used, but the user is warned when there is a
                    // message to show.
                    if (pdfDestination.UsedFallback
                        && !string.IsNullOrWhiteSpace(pdfDestination.WarningMessage))
                    {
                        Msg(pdfDestination.WarningMessage,
                            "Carpeta de presupuestos", MessageBoxImage.Warning);
                    }

                    pdfFolder = pdfDestination.Path;
                    // The file is named after the final ticket number, for example
                    // presupuesto-123.pdf.
                    var pdfFileName = $"presupuesto-{ticketId}.pdf";
                    filePath = System.IO.Path.Combine(pdfFolder, pdfFileName);
                }

                // The point-of-sale number falls back to 1 when the setting is 0 or negative.
                var presupuestoData = new PresupuestoVentaData(
                    ticketId,
                    metodoPago,
                    solicitud,
                    razonSocialDb,
                    documentoTexto,
                    solicitud.IdentificarCliente ? solicitud.Cliente.Domicilio : null,
                    vendedorNombre: App.CurrentUser?.Username,
                    mostrarVendedor: sistemaStock.Helpers.UserRoleHelper.DebeMostrarVendedorEnComprobante(
                        App.CurrentUser?.Role),
                    emisorRazonSocial: emisorRazonSocial,
                    emisorDomicilio: emisorDomicilio,
                    emisorCondicionIva: emisorCondicionIva,
                    emisorBusinessName: emisorBusinessName,
                    emisorBusinessAddress: emisorBusinessAddress,
                    emisorIngresosBrutos: emisorIngresosBrutos,
                    emisorProvincia: emisorProvincia,
                    emisorCuit: emisorCuit,
                    puntoVentaAfip: Properties.Settings.Default.PuntoVentaAfip > 0
                        ? Properties.Settings.Default.PuntoVentaAfip
                        : 1,
                    emisorFechaInicio: emisorFechaInicio);

                // Documents are produced only when a file path was resolved above.
                if (!string.IsNullOrEmpty(filePath) && pdfFolder != null)
                {
                    try
                    {
                        var selectedFormat = solicitud.Formato.Formato;
                        string? pdfPathEmail = null;

                        // For A4 the requested copies are clamped to 1–3; other formats pass the
                        // count unchanged.
                        PdfHelper.GenerarNoFiscal(
                            itemsParaPdf,
                            presupuestoData,
                            totalPresupuesto,
                            filePath,
                            selectedFormat,
                            ticketId,
                            SaleCurrency,
                            SaleRate,
                            Conv(descuentoGlobalAplicado),
                            Conv(recargoGlobalAplicado),
                            copias: selectedFormat == PdfHelper.TicketFormato.A4 ? Math.Clamp(solicitud.Copias, 1, 3) : solicitud.Copias,
                            fechaEmision: fechaPresupuesto,
                            notaMetadata: notaPdfMetadata,
                            encabezadoPersonalizado: "PRESUPUESTO",
                            barcodePayload: barcodePayload,
                            barcodeCaption: PresupuestoBarcodeCaption);

                        // Email always carries an A4 PDF. An A4 quote reuses its file, while other
                        // formats get a second A4 file with a unique name in the temp folder.
                        if (solicitud.EnviarPorEmail)
                        {
                            if (selectedFormat == PdfHelper.TicketFormato.A4)
                            {
                                pdfPathEmail = filePath;
                            }
                            else
                            {
                                pdfPathEmail = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"presupuesto-email-{Guid.NewGuid():N}.pdf");
                                PdfHelper.GenerarNoFiscal(
                                    itemsParaPdf,
                                    presupuestoData,
                                    totalPresupuesto,
                                    pdfPathEmail,
                                    PdfHelper.TicketFormato.A4,
                                    ticketId,
                                    SaleCurrency,
                                    SaleRate,
                                    Conv(descuentoGlobalAplicado),
                                    Conv(recargoGlobalAplicado),
                                    copias: 1,
                                    fechaEmision: fechaPresupuesto,
                                    notaMetadata: notaPdfMetadata,
                                    encabezadoPersonalizado: "PRESUPUESTO",
                                    barcodePayload: barcodePayload,
                                    barcodeCaption: PresupuestoBarcodeCaption);
                            }
                        }

                        if (solicitud.Imprimir)
                        {
                            try
                            {
                                // A4 prints a single time, while other formats print the requested
                                // number of copies. A print failure only shows a message and does
                                // not stop the email.
                                PrintHelpers.ImprimirSilencioso(
                                    filePath,
                                    selectedFormat == PdfHelper.TicketFormato.A4 ? 1 : solicitud.Copias,
                                    solicitud.Formato.PaperWidthMm,
                                    solicitud.Impresora);
                            }
                            catch (Exception)
                            {
                                Msg(
                                    "No se pudo imprimir el presupuesto. Verificá la impresora.",
                                    "Error de impresión",
                                    MessageBoxImage.Error);
                            }
                        }

                        // Uses the A4 path chosen above, falling back to the saved file.
                        if (solicitud.EnviarPorEmail)
                            await EnviarPresupuestoPorEmailAsync(
                                pdfPathEmail ?? filePath,
                                solicitud,
                                ticketId,
                                totalPresupuesto);
                    }
                    catch (Exception ex)
                    {
                        // A failure in PDF, print or email after the insert is logged with the
                        // result GUARDADO_CON_ADVERTENCIA, and the flow still reaches the success
                        // message.
                        AppLog.Error("Ventas", "PdfPresupuesto",
                            "Presupuesto guardado; PDF pendiente de regenerar desde Historial.",
                            ex, resultado: "GUARDADO_CON_ADVERTENCIA");
                        Msg(
                            "El presupuesto quedó guardado, pero no se pudo generar su PDF. Podés regenerarlo desde Historial.",
                            "Presupuesto guardado con advertencia",
                            MessageBoxImage.Warning);
                    }
                }

                // Also reached when the folder could not be prepared or the PDF failed, since the
                // quote itself was stored.
                Msg("Presupuesto generado correctamente.", "Presupuesto", MessageBoxImage.Information);
                LimpiarCarritoTrasPresupuesto();
            }
            catch (Exception ex)
            {
                // A failure up to and including the insert lands here. Stock that was requested
                // but not yet returned is returned now, including a second attempt after a failed
                // one.
                if (restituirStockAlGuardar && !stockRestituido)
                {
                    stockRestituido = await RestituirStockAsync(itemsSnapshot);
                    restitucionIntentada = true;
                }

                Msg(
                    "No se pudo guardar el presupuesto. Detalle: " + ex.Message,
                    "Error",
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs restitution only if no attempt was recorded. This covers a restitution call
                // in the catch block that threw before setting the flag.
                if (restituirStockAlGuardar && !stockRestituido && !restitucionIntentada)
                {
                    await RestituirStockAsync(itemsSnapshot);
                    restitucionIntentada = true;
                }

                OcultarProgresoGeneracion();
            }
        }

        /// <summary>
        /// Nothing is saved unless the user asked to save and also chose to identify the customer.
        /// </summary>
        private async Task GuardarClienteDePresupuestoAsync(CrearPresupuestoWindow.PresupuestoSolicitud solicitud)
        {
            await GuardarClienteNoFiscalAsync(
                solicitud.Cliente,
                solicitud.GuardarCliente && solicitud.IdentificarCliente);
        }

        /// <summary>
        /// Updates the linked customer's email only when requested, when the id is positive and the
        /// trimmed address passes EsEmailValido. The save happens only when the address differs
        /// from the stored one, compared case-insensitively after trimming. Failures are logged,
        /// not shown, because the quote is already stored.
        /// </summary>
        private async Task GuardarEmailPresupuestoEnClienteAsync(
            CrearPresupuestoWindow.PresupuestoSolicitud solicitud,
            int? clienteId)
        {
            if (!solicitud.GuardarEmailEnCliente || !clienteId.HasValue || clienteId.Value <= 0)
                return;

            var email = (solicitud.EmailDestinatario ?? string.Empty).Trim();
            if (!EsEmailValido(email))
                return;

            try
            {
                var cliente = await _dbHelper.GetClienteByIdAsync(clienteId.Value);
                if (cliente != null &&
                    !string.Equals(cliente.Email?.Trim(), email, StringComparison.OrdinalIgnoreCase))
                {
                    cliente.Email = email;
                    await _dbHelper.SaveClienteAsync(cliente, isUpdate: true);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Presupuestos", "GuardarEmailCliente",
                    "Presupuesto guardado; no se pudo actualizar el email del cliente.", ex,
                    resultado: "GUARDADO_CON_ADVERTENCIA");
            }
        }

        /// <summary>
        /// Creates or overwrites a customer from the dialog data. Both the digit-only document and
        /// a business name are required, and each missing one shows a warning and stops. If a
        /// customer with that document exists, the user must confirm the overwrite; declining saves
        /// nothing. Save errors are shown in a message box and not rethrown, so the quote save
        /// continues.
        /// </summary>
        private async Task GuardarClienteNoFiscalAsync(
            CrearPresupuestoWindow.PresupuestoCliente cliente,
            bool guardarCliente)
        {
            if (!guardarCliente)
                return;

            var documento = SoloDigitos(cliente.Documento);
            if (string.IsNullOrWhiteSpace(documento))
            {
                CustomMessageBox.Show("El documento es obligatorio para guardar el cliente.", "Dato faltante",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var razonSocial = ConstruirRazonSocialCliente(cliente);
            if (string.IsNullOrWhiteSpace(razonSocial))
            {
                CustomMessageBox.Show("El nombre o la razón social es obligatorio para guardar el cliente.", "Dato faltante",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A blank address is stored as null, and the document is stored digits only.
            var nuevo = new sistemaStock.Models.Cliente
            {
                RazonSocial = razonSocial.Trim(),
                Nombre = ConstruirNombreCompletoCliente(cliente),
                TipoDoc = cliente.TipoDocumento,
                NroDoc = documento,
                CondicionIVA = cliente.CondicionIva,
                Domicilio = string.IsNullOrWhiteSpace(cliente.Domicilio) ? null : cliente.Domicilio.Trim()
            };

            try
            {
                var isUpdate = false;
                var existente = await _dbHelper.GetClientePorNroDocAsync(documento);
                if (existente != null)
                {
                    var result = CustomMessageBox.Show(
                        $"Ya existe un cliente con el documento {documento}. ¿Deseás sobrescribirlo?",
                        "Cliente existente", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result != MessageBoxResult.Yes)
                        return;

                    // Reusing the existing id makes the save an update of that customer instead of
                    // a new row.
                    nuevo.Id = existente.Id;
                    isUpdate = true;
                }

                await _dbHelper.SaveClienteAsync(nuevo, isUpdate);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error al guardar cliente: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Delivery-note counterpart of the quote flow. The cart and total are snapshotted, and a
        /// non-fiscal dialog opens locked to its remito tab, with quotes disabled and selection
        /// mode off. Only a confirmed dialog with a remito result is saved. Any exception shows a
        /// generic message.
        /// </summary>
        private async Task AbrirFinalizacionRemitoAsync()
        {
            if (!HayProductosEnCarrito)
            {
                EnqueueSnackbar("Agregá productos al carrito antes de finalizar el remito.");
                return;
            }

            var itemsSnapshot = _carrito.ToList();
            var totalRemito = TotalAmountInCurrency;

            try
            {
                var owner = Window.GetWindow(this);
                var win = new CrearDocumentoNoFiscalWindow(
                    totalRemito,
                    SaleCurrency,
                    PrefixCurrencyLabel,
                    SuffixCurrencyLabel,
                    modoSeleccion: false,
                    permitirPresupuesto: false,
                    permitirRemito: true,
                    tabInicial: CrearDocumentoNoFiscalWindow.DocumentoNoFiscal.Remito,
                    bloquearTab: true);

                if (owner != null && owner.IsLoaded) win.Owner = owner;
                if (win.ShowDialog() == true && win.ResultadoRemito != null)
                    await GuardarRemitoDirectoAsync(itemsSnapshot, win.ResultadoRemito, totalRemito);
            }
            catch (Exception)
            {
                Msg("No pudimos abrir la ventana de remitos. Intentá nuevamente.", "Error",
                    MessageBoxImage.Error);
            }
        }
    }
}
