/*
 * Saves a delivery note (remito) straight from the sales cart and resets the cart and the
 * remito-conversion context afterwards. The save path builds line items and totals from a snapshot
 * of the cart, resolves or links the customer, reserves stock in the cloud cart when the data
 * layer supports it, and inserts the remito. Only then does it write, print and email the PDF, so
 * a failure in those steps warns but never undoes the saved remito. Helpers send remitos and
 * quotes by email, build customer names, keep only the digits of documents and map document types
 * to numeric codes. The conversion helpers restore the currency, rate, discount, customer and
 * credit note saved before a conversion started.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
namespace sistemaStock.Ventanas;

public partial class Ventas : UserControl, INotifyPropertyChanged
{
    // Guardado directo de remito: descuenta stock. El PDF puede regenerarse desde Historial si falla.
    private async Task GuardarRemitoDirectoAsync(
        IReadOnlyList<VentaItemViewModel> itemsSnapshot,
        CrearDocumentoNoFiscalWindow.RemitoSolicitud solicitud,
        decimal totalRemito)
    {
        // The progress indicator is hidden in the finally block, so it goes away on success, on an
        // early return and on error.
        MostrarProgresoGeneracion("Generando remito...");
        try
        {
            var fechaRemito = DateTime.Now;
            // This id becomes the remito's NumeroInterno and also names the PDF file and appears
            // in the email subject data.
            var ticketId = await NextTicketIdAsync();

            // Adjustment rows are left out of the printed items and the stock targets. The
            // discount and surcharge totals below still read from the full snapshot.
            var itemsVenta = itemsSnapshot.Where(vm => !EsItemAjuste(vm)).ToList();

            // A ProductoId of zero or less becomes null, which keeps that line out of the stock
            // targets. Importe rounds price times the weight-adjusted quantity away from zero at 2
            // decimals: 3.35 × 1.5 = 5.025 gives 5.03. Items are never flagged as sold by weight
            // when clothing mode is on.
            var itemsRemito = itemsVenta.Select(vm => new RemitoItem
            {
                ProductoId = vm.VentaItemProductoId > 0 ? vm.VentaItemProductoId : null,
                Articulo = vm.Articulo,
                Marca = vm.ProductoOriginal.Marca,
                Categoria = vm.ProductoOriginal.Categoria,
                CodigoBarra = vm.ProductoOriginal.CodigoBarra,
                Cantidad = Helpers.PesoHelper.AjustarAPeso(vm.Cantidad),
                PrecioUnitario = vm.PrecioVentaUnitario,
                Importe = Math.Round(vm.PrecioVentaUnitario * Helpers.PesoHelper.AjustarAPeso(vm.Cantidad), 2, MidpointRounding.AwayFromZero),
                ListaPrecioId = vm.ListaPrecioId,
                VentaPorPeso = vm.ProductoOriginal.VentaPorPeso && !Settings.Default.ModoIndumentaria,
                UnidadMedida = vm.ProductoOriginal.UnidadMedida,
                Talle = vm.Talle,
                Color = vm.Color,
                Atributo1Nombre = vm.ProductoOriginal.VarianteAtributo1Nombre,
                Atributo2Nombre = vm.ProductoOriginal.VarianteAtributo2Nombre,
                AlicuotaIvaAplicada = vm.AlicuotaIvaPct,
                MontoIvaItem = vm.MontoIva,
                CostoUnitario = vm.CostoUnitarioAlVender,
            }).ToList();

            // The subtotal adds the VAT-inclusive subtotals of the real sale lines and rounds only
            // the final sum to 2 decimals.
            decimal subtotal = Math.Round(itemsVenta
                .Where(vm => !EsItemDescuento(vm) && !EsItemRecargo(vm))
                .Sum(vm => vm.SubtotalConIva),
                2, MidpointRounding.AwayFromZero);
            // Math.Abs stores the discount as a positive amount whatever the sign of the rows:
            // rows of -150 and -50 give 200. Neither this sum nor the surcharge is rounded, unlike
            // the subtotal.
            decimal descuentoGlobalAplicado = Math.Abs(itemsSnapshot
                .Where(EsItemDescuento)
                .Sum(vm => vm.SubtotalConIva));
            decimal recargoGlobalAplicado = itemsSnapshot
                .Where(EsItemRecargo)
                .Sum(vm => vm.SubtotalConIva);

            var cliente = solicitud.Cliente;
            // A ClienteId that is null, zero or negative is treated as no linked customer.
            var clienteId = cliente.ClienteId is > 0 ? cliente.ClienteId : (int?)null;
            // The customer record is saved only when the user asked both to save it and to
            // identify the customer.
            await GuardarClienteNoFiscalAsync(cliente, solicitud.GuardarCliente && solicitud.IdentificarCliente);

            // Si no se resolvió un cliente vinculado pero hay documento, intentamos enlazarlo.
            if (clienteId is null && solicitud.IdentificarCliente)
            {
                // The lookup uses the document reduced to digits, so "20-12345678-9" is searched
                // as "20123456789".
                var nroDocLookup = SoloDigitos(cliente.Documento);
                if (!string.IsNullOrWhiteSpace(nroDocLookup))
                {
                    try
                    {
                        // Any lookup error is swallowed. clienteId then stays null and the remito
                        // is stored with ClienteId 0.
                        var existente = await _dbHelper.GetClientePorNroDocAsync(nroDocLookup);
                        clienteId = existente?.Id;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            string? razonSocialFinal = null;
            // The receptor name is the joined name and surname, else the trimmed document, else
            // null. The header below then falls back again, to the builder or to "Consumidor
            // Final".
            if (solicitud.IdentificarCliente && cliente.TieneDatos)
            {
                var nombre = ConstruirRazonSocialCliente(cliente);
                razonSocialFinal = string.IsNullOrWhiteSpace(nombre)
                    ? (string.IsNullOrWhiteSpace(cliente.Documento) ? null : cliente.Documento.Trim())
                    : nombre;
            }

            // Subtotal, discount and surcharge pass through Conv, while TotalFinal is taken
            // exactly as the caller passed it. Issuer numbers that are zero, and a start date
            // equal to DateTime.MinValue, become empty strings rather than "0" or a minimum date.
            var remito = new Remito
            {
                FechaHora = fechaRemito,
                NumeroInterno = ticketId,
                Origen = RemitoOrigen.Directo,
                Estado = RemitoEstado.Emitido,
                ImpactaStock = true,
                MostrarPrecios = solicitud.MostrarPrecios,
                MonedaId = SaleCurrency,
                MonedaCotizacion = SaleRate,
                Subtotal = Conv(subtotal),
                Descuento = Conv(descuentoGlobalAplicado),
                Recargo = Conv(recargoGlobalAplicado),
                TotalFinal = totalRemito,
                ListaPrecioId = ObtenerListaPrecioCabeceraVenta(),
                ClienteId = clienteId ?? 0,
                RazonSocialReceptor = razonSocialFinal ?? (solicitud.IdentificarCliente
                    ? ConstruirRazonSocialCliente(cliente)
                    : "Consumidor Final"),
                TipoDocReceptor = solicitud.IdentificarCliente
                    ? MapearTipoDocumentoAfip(cliente.TipoDocumento)
                    : null,
                NroDocReceptor = solicitud.IdentificarCliente
                    ? SoloDigitos(cliente.Documento)
                    : null,
                CondicionIvaReceptor = solicitud.IdentificarCliente ? cliente.CondicionIva : null,
                DomicilioEntrega = solicitud.DomicilioEntrega?.Trim() ?? string.Empty,
                FechaEntrega = solicitud.FechaEntrega,
                ReceptorNombre = solicitud.ReceptorNombre,
                ReceptorDocumento = solicitud.ReceptorDocumento,
                Transportista = solicitud.Transportista,
                Vehiculo = solicitud.Vehiculo,
                Patente = solicitud.Patente,
                CantidadBultos = solicitud.CantidadBultos,
                OrdenCompra = solicitud.OrdenCompra,
                Observaciones = string.IsNullOrWhiteSpace(solicitud.Observaciones)
                    ? null
                    : solicitud.Observaciones,
                Leyenda = string.IsNullOrWhiteSpace(solicitud.Leyenda)
                    ? null
                    : solicitud.Leyenda,
                EmisorRazonSocial = (Settings.Default.RazonSocialEmisor ?? string.Empty).Trim(),
                EmisorDomicilio = (Settings.Default.DomicilioComercial ?? string.Empty).Trim(),
                EmisorCondicionIva = IvaHelper.NormalizarCondicionIvaEmisor(Settings.Default.CondicionIvaEmisor),
                EmisorBusinessName = (Settings.Default.BusinessName ?? string.Empty).Trim(),
                EmisorBusinessAddress = (Settings.Default.BusinessAddress ?? string.Empty).Trim(),
                EmisorIngresosBrutos = Settings.Default.IngresosBrutos > 0
                    ? Settings.Default.IngresosBrutos.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : string.Empty,
                EmisorProvincia = (Settings.Default.ProvinciaFacturacion ?? string.Empty).Trim(),
                EmisorCuit = Settings.Default.CuitEmisor > 0
                    ? Settings.Default.CuitEmisor.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : string.Empty,
                EmisorInicioActividades = Settings.Default.FechaInicioActividades > DateTime.MinValue
                    ? Settings.Default.FechaInicioActividades.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                    : string.Empty,
                VendedorId = App.CurrentUser?.Id,
                Items = itemsRemito,
            };

            // Stock targets group the lines by product and sum their quantities. Two lines of
            // product 7 with 1.5 and 2 give {7: 3.5} after the weight adjustment.
            var cloudCart = CloudCartStockState.Supports(_dbHelper);
            var checkoutStock = _cloudCartStock;
            var stockTargets = itemsRemito
                .Where(i => i.ProductoId is > 0)
                .GroupBy(i => i.ProductoId!.Value)
                .ToDictionary(g => g.Key, g => Helpers.PesoHelper.AjustarAPeso(g.Sum(i => i.Cantidad)));
            if (cloudCart)
            {
                // Esta reserva es OBLIGATORIA: si falla, ninguna venta se guarda con stock todavía
                // no reservado.
                remito.OfflineSyncId = checkoutStock.Id;
                // The reservation is confirmed before the insert. If it throws, control jumps to
                // the outer catch and nothing is inserted.
                await checkoutStock.ConfirmAsync(_dbHelper, stockTargets);
            }
            // The scope is a using declaration, so it stays alive through the insert and the rest
            // of the method. It is null, and disposing it does nothing, when the cloud cart is not
            // supported.
            using var checkoutScope = cloudCart
                ? new CartStockCheckoutScope(checkoutStock.Id, stockTargets)
                : null;
            var remitoId = await _dbHelper.InsertRemitoAsync(remito);
            if (cloudCart)
            {
                // After a successful insert the confirmed cart state is disposed and replaced, so
                // the next sale gets a fresh reservation id. If the insert throws, this
                // replacement is skipped.
                checkoutStock.Dispose();
                _cloudCartStock = new CloudCartStockState();
            }

            // Persistir la leyenda predeterminada si el usuario eligió recordar
            RemitoLeyendaHelper.PersistirPredeterminada(solicitud.Leyenda, solicitud.RecordarLeyenda);

            // Guardar el email en la ficha del cliente si el usuario pidió envío por email
            // y el cliente está guardado/vinculado.
            if (solicitud.GuardarEmailEnCliente && clienteId.HasValue && !string.IsNullOrWhiteSpace(solicitud.EmailDestinatario))
            {
                // Failures while updating the customer's email are swallowed. The write happens
                // only when the stored email differs, compared without regard to case.
                try
                {
                    var clienteEditable = await _dbHelper.GetClienteByIdAsync(clienteId.Value);
                    if (clienteEditable != null
                        && !string.Equals(clienteEditable.Email, solicitud.EmailDestinatario, StringComparison.OrdinalIgnoreCase))
                    {
                        clienteEditable.Email = solicitud.EmailDestinatario;
                        await _dbHelper.SaveClienteAsync(clienteEditable, true);
                    }
                }
                catch (Exception)
                {
                }
            }

            string? pdfPath = null;
            // If no folder can be prepared, pdfPath stays null, so no PDF, printing or email
            // happens. The remito is still kept and the success message still shows.
            var destinoPdf = Helpers.FileHelpers.ResolveDestinoPdf(false, includeConfiguredPath: true);
            if (!destinoPdf.Success)
            {
                var msgError = destinoPdf.WarningMessage ?? "No se pudo preparar la carpeta para guardar el remito.";
                Msg(msgError, "Error al preparar carpeta", MessageBoxImage.Error, false);
            }
            else
            {
                if (destinoPdf.UsedFallback && !string.IsNullOrWhiteSpace(destinoPdf.WarningMessage))
                {
                    Msg(destinoPdf.WarningMessage!, "Carpeta de remitos", MessageBoxImage.Warning, false);
                }
                // The file is named after the internal number, for example remito-123.pdf in the
                // resolved folder.
                pdfPath = Path.Combine(destinoPdf.Path, $"remito-{ticketId}.pdf");
            }
            string? emailPdfPath = null;
            if (!string.IsNullOrEmpty(pdfPath))
            {
                try
                {
                    var formatoRemito = solicitud.Formato.Formato;
                    // For A4 the requested copies are clamped to 1–3 and laid out inside the PDF,
                    // so 5 becomes 3. Other formats pass the count through unchanged.
                    PdfHelper.GenerarRemito(
                        remito,
                        pdfPath,
                        formatoRemito,
                        App.CurrentUser?.Username,
                        Helpers.UserRoleHelper.DebeMostrarVendedorEnComprobante(App.CurrentUser?.Role),
                        formatoRemito == PdfHelper.TicketFormato.A4
                            ? Math.Clamp(solicitud.Copias, 1, 3)
                            : solicitud.Copias);
                    if (solicitud.EnviarPorEmail)
                    {
                        // The email always carries an A4 document. An A4 print file is reused; any
                        // other format gets a separate one-copy A4 file in the temp folder.
                        emailPdfPath = formatoRemito == PdfHelper.TicketFormato.A4
                            ? pdfPath
                            : Path.Combine(Path.GetTempPath(), $"remito-email-{Guid.NewGuid():N}.pdf");

                        if (emailPdfPath != pdfPath)
                        {
                            PdfHelper.GenerarRemito(
                                remito,
                                emailPdfPath,
                                PdfHelper.TicketFormato.A4,
                                App.CurrentUser?.Username,
                                Helpers.UserRoleHelper.DebeMostrarVendedorEnComprobante(App.CurrentUser?.Role),
                                1);
                        }
                    }
                    if (solicitud.Imprimir)
                    {
                        try
                        {
                            // A4 sends one print job because its copies are already in the PDF,
                            // while ticket formats ask the printer for the copies. A print error
                            // only shows a message and does not reach the PDF catch below.
                            PrintHelpers.ImprimirSilencioso(pdfPath, formatoRemito == PdfHelper.TicketFormato.A4 ? 1 : solicitud.Copias, solicitud.Formato.PaperWidthMm, solicitud.Impresora);
                        }
                        catch (Exception)
                        {
                            Msg("No se pudo imprimir el remito. Verificá la impresora.", "Error de impresión", MessageBoxImage.Error, false);
                        }
                    }
                    if (solicitud.EnviarPorEmail && !string.IsNullOrWhiteSpace(solicitud.EmailDestinatario))
                    {
                        // emailPdfPath is set whenever EnviarPorEmail is true, so the fallback to
                        // pdfPath is not reached in this flow.
                        await EnviarRemitoPorEmailAsync(emailPdfPath ?? pdfPath, solicitud, ticketId);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure generating the PDF lands here and is logged with a
                    // saved-with-warning tag. The user is told to reprint from the history view.
                    AppLog.Error("Ventas", "PdfRemito", "Remito guardado; PDF pendiente de regenerar desde Historial.", ex, "GUARDADO_CON_ADVERTENCIA");
                    Msg("El remito se guardó pero no se pudo generar el PDF. Podés reimprimirlo desde Historial.", "Advertencia", MessageBoxImage.Warning, false);
                }
            }

            // This remembers which non-fiscal document was used last. If saving the settings
            // fails, the user gets a warning, but the remito itself is unaffected.
            Settings.Default.UltimoDocumentoNoFiscalGuardado = "Remito";
            if (!sistemaStock.Helpers.UserSettingsSaveHelper.TrySaveFromCaller(true))
            {
                Msg("El remito quedó guardado. No se pudo recordar la preferencia del último documento.", "Preferencia no guardada", MessageBoxImage.Warning, false);
            }
            Msg("Remito generado correctamente.", "Remito", MessageBoxImage.Information, false);
            // The cart is cleared only on this success path. On any error the cart is kept so the
            // user can retry.
            LimpiarCarritoTrasDocumento();
        }
        catch (Exception ex)
        {
            // A resync pause is reported as a temporary wait, logged as a retry and returned
            // early. The finally block still hides the progress indicator.
            if (CartReservationFailure.EsPausaDeResincronizacion(ex))
            {
                Msg("PRIRATO Nube está actualizando operaciones pendientes. La acción se pausó para proteger el stock. Intentá nuevamente en unos segundos. El remito no se guardó.", "Stock", MessageBoxImage.Information, false);
                AppLog.Advertencia("Ventas", "GuardarRemitoResync", "El guardado del remito se pospuso porque PRIRATO Nube está actualizando pendientes.", "REINTENTO");
                return;
            }

            // Any other failure, including a failed reservation or insert, shows the exception
            // message and leaves the cart untouched.
            Msg("No se pudo guardar el remito. Detalle: " + ex.Message, "Error", MessageBoxImage.Error, false);
        }
        finally
        {
            OcultarProgresoGeneracion();
        }
    }

    private async Task EnviarRemitoPorEmailAsync(string pdfPath, CrearDocumentoNoFiscalWindow.RemitoSolicitud solicitud, string numeroInterno)
    {
        try
        {
            // TotalTexto is left empty for remitos, while quotes fill it with a formatted total.
            var datos = new FacturaEmailDatos
            {
                NombreComercio = Settings.Default.BusinessName,
                NombreCliente = ConstruirNombreCompletoCliente(solicitud.Cliente),
                NumeroComprobante = numeroInterno,
                Fecha = DateTime.Now.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                TotalTexto = string.Empty,
            };

            // A false result and an exception both end in the same warning dialog. Only success
            // produces the snackbar.
            var ok = await FacturaEmailService.EnviarFacturaAsync(solicitud.EmailDestinatario, datos, pdfPath, tipoDocumento: "remito");
            if (ok) EnqueueSnackbar("Remito enviado por email.");
            else Msg("No se pudo enviar el email del remito.", "Email", MessageBoxImage.Warning, false);
        }
        catch (Exception)
        {
            Msg("No se pudo enviar el email del remito.", "Email", MessageBoxImage.Warning, false);
        }
        finally
        {
            // Only files under the temp path are deleted, so the A4 PDF kept in the configured
            // folder survives the send. Delete errors are ignored.
            try { if (!string.IsNullOrWhiteSpace(pdfPath) && pdfPath.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) File.Delete(pdfPath); } catch { }
        }
    }

    private async Task EnviarPresupuestoPorEmailAsync(string pdfPath, CrearPresupuestoWindow.PresupuestoSolicitud solicitud, string numeroInterno, decimal total)
    {
        try
        {
            // The plan check runs first. When sending is blocked, the snackbar shows the reason
            // and nothing is sent.
            if (!PlanGatingHelper.PuedeEnviarFacturasEmail())
            {
                EnqueueSnackbar(PlanGatingHelper.MotivoBloqueo());
                return;
            }
            // The address is trimmed before the emptiness and validity checks. Each failed check
            // stops with its own snackbar.
            var email = (solicitud.EmailDestinatario ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                EnqueueSnackbar("No se ingresó un email para enviar el presupuesto.");
                return;
            }
            if (!EsEmailValido(email))
            {
                EnqueueSnackbar("El email ingresado no es válido.");
                return;
            }

            var datos = new FacturaEmailDatos
            {
                NombreComercio = Settings.Default.BusinessName,
                NombreCliente = ConstruirNombreCompletoCliente(solicitud.Cliente),
                NumeroComprobante = numeroInterno,
                Fecha = DateTime.Now.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                TotalTexto = total.ToCurrencyClean(System.Globalization.CultureInfo.GetCultureInfo("es-AR")),
            };

            var ok = await FacturaEmailService.EnviarFacturaAsync(email, datos, pdfPath, tipoDocumento: "presupuesto");
            if (ok) EnqueueSnackbar($"Presupuesto enviado a {email}.");
            else EnqueueSnackbar("No se pudo enviar el presupuesto. Revisá la conexión.");
        }
        catch (Exception)
        {
            EnqueueSnackbar("Error al enviar el presupuesto por email.");
        }
        finally
        {
            // Cleanup deletes the file only when its path contains "presupuesto-email-" and the
            // file exists, so a quote PDF saved under any other name is kept.
            try { if (!string.IsNullOrWhiteSpace(pdfPath) && pdfPath.IndexOf("presupuesto-email-", StringComparison.OrdinalIgnoreCase) >= 0 && File.Exists(pdfPath)) File.Delete(pdfPath); } catch { }
        }
    }

    /// <summary>
    /// Name and surname are trimmed and joined, skipping blank parts: " Ana " and null give "Ana".
    /// With no name, it returns the trimmed document, or an empty string when that is null.
    /// </summary>
    private static string ConstruirRazonSocialCliente(CrearPresupuestoWindow.PresupuestoCliente cliente)
    {
        var partes = new[]
        {
            cliente.Nombre?.Trim(),
            cliente.Apellido?.Trim()
        }.Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();
        return partes.Length > 0 ? string.Join(" ", partes) : (cliente.Documento?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Unlike the razón social builder, there is no document fallback, so a customer without a name
    /// or surname yields an empty string.
    /// </summary>
    private static string ConstruirNombreCompletoCliente(CrearPresupuestoWindow.PresupuestoCliente cliente)
    {
        return string.Join(" ", new[]
        {
            cliente.Nombre?.Trim(),
            cliente.Apellido?.Trim()
        }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private static string SoloDigitos(string? valor)
    {
        // char.IsDigit keeps Unicode decimal digits and drops everything else. Null becomes an
        // empty string.
        return new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// The trimmed, upper-cased type chooses a fixed code: "cuit " maps like "CUIT". Null, empty
    /// and unknown types all get 99.
    /// </summary>
    private static int MapearTipoDocumentoAfip(string? tipo) => (tipo ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "CUIT" => 80,
        "CUIL" => 86,
        "DNI" => 96,
        _ => 99
    };

    /// <summary>
    /// Resets the credit note, items, discount and both document modes, then raises change
    /// notifications so bound totals and the discount text refresh.
    /// </summary>
    private void LimpiarCarritoTrasDocumento()
    {
        _notaCreditoAplicada = null;
        _carrito.Clear();
        _descuento = 0m;
        ModoPresupuestoActivo = false;
        ModoRemitoActivo = false;
        OnPropertyChanged(nameof(Descuento));
        OnPropertyChanged(nameof(DescuentoText));
        OnPropertyChanged(nameof(HayProductosEnCarrito));
        NotifyTotalChanged();
    }

    private void CancelarConversionRemitoSiCarritoVacio()
    {
        // Nothing happens while the cart still has items or when no conversion is in progress,
        // either one loaded here or flagged in the shared cart.
        if (_carrito.Any() || (_remitoEnConversion is null && !_sharedCarritoConversionRemito))
            return;
        _remitoEnConversion = null;
        _sharedCarritoConversionRemito = false;
        _conversionRemitoResultadoIncierto = false;
        // The earlier context is restored before the state notification, so listeners see the
        // restored currency and discount.
        RestaurarContextoAnteriorConversionRemito();
        NotificarEstadoConversionRemito();
    }

    private void RestaurarContextoAnteriorConversionRemito()
    {
        // A null saved currency means no context was captured. The method then returns without
        // touching the current values.
        if (_monedaAnteriorConversionRemito is null) return;
        SaleCurrency = _monedaAnteriorConversionRemito;
        SaleRate = _cotizacionAnteriorConversionRemito;
        _descuento = _descuentoAnteriorConversionRemito;
        _sharedClientePresupuesto = _clienteAnteriorConversionRemito;
        _notaCreditoAplicada = _notaAnteriorConversionRemito;
        // The saved values are cleared right after they are restored, so a second call finds a
        // null currency and does nothing.
        LimpiarContextoAnteriorConversionRemito();
        OnPropertyChanged(nameof(SaleCurrency));
        OnPropertyChanged(nameof(SaleRate));
        OnPropertyChanged(nameof(Descuento));
        OnPropertyChanged(nameof(DescuentoText));
        NotifyTotalChanged();
    }

    /// <summary>
    /// This performs the same reset as the cancel path, but unconditionally, whether or not the
    /// cart is empty.
    /// </summary>
    private void CompletarContextoConversionRemito()
    {
        _remitoEnConversion = null;
        _sharedCarritoConversionRemito = false;
        _conversionRemitoResultadoIncierto = false;
        RestaurarContextoAnteriorConversionRemito();
        NotificarEstadoConversionRemito();
    }

    private void LimpiarContextoAnteriorConversionRemito()
    {
        _monedaAnteriorConversionRemito = null;
        _cotizacionAnteriorConversionRemito = 0m;
        _descuentoAnteriorConversionRemito = 0m;
        _clienteAnteriorConversionRemito = null;
        _notaAnteriorConversionRemito = null;
    }

    private void LimpiarCarritoTrasPresupuesto()
    {
        // Quotes use exactly the same reset as other documents.
        LimpiarCarritoTrasDocumento();
    }
}
