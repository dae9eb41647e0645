/*
 * Holds the state of one checkout and the steps that save the sale, give back reserved stock when
 * the sale fails, or attach an already authorised invoice to a sale saved earlier.
 * ConfirmacionVentaContexto carries the cart snapshot, the payment choices, the customer's fiscal
 * data and the flags of the stock operation named by ventaOperationId. RegistroVentaContexto adds
 * the IVA calculation, the AFIP request and response, the issuer data and the item requests, and
 * reaches the first context through contextoVenta. Both use the Ventas control in the control
 * field for database access, messages and cart state. RestaurarVentaSnapshot reads
 * reservaCarritoPerdida, so it only acts correctly once the stock release step has run.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        private sealed partial class CronometroContexto
        {
            // Arranca al crear el contexto del cobro.
            private readonly System.Diagnostics.Stopwatch reloj = System.Diagnostics.Stopwatch.StartNew();

            /// <summary>
            /// Reports the time since this context was created, because the stopwatch field starts
            /// when the object is built and is never reset.
            /// </summary>
            internal TimeSpan ObtenerTiempoTranscurrido()
            {
                return reloj.Elapsed;
            }
        }

        /// <summary>
        /// Shared state of one sale confirmation: the stock helpers, the insert mapping and the
        /// ticket-number callback all read and write these fields instead of passing parameters.
        /// </summary>
        private sealed class ConfirmacionVentaContexto
        {
            /// <summary>
            /// Pairs of product id and quantity delta that UpdateStocksForCartAsync applies to
            /// reserve the cart's stock again.
            /// </summary>
            public List<(int Id, decimal Delta)> ventaStockChanges;
            /// <summary>
            /// Set only when that re-reservation fails; RestaurarVentaSnapshot then clears the sale
            /// instead of restoring the cart.
            /// </summary>
            public bool reservaCarritoPerdida;
            public string ventaOperationId;
            /// <summary>
            /// Created means a stock operation exists under ventaOperationId, Completed means it
            /// was tied to a saved sale and must not be released, and Applied means its stock was
            /// actually taken.
            /// </summary>
            public bool ventaStockOperationCreated;
            public bool ventaStockOperationCompleted;
            public bool ventaStockOperationApplied;
            public List<VentaItemViewModel> carritoSnapshot;
            public Cliente clientePresupuestoSnapshot;
            public decimal descuentoSnapshot;
            public List<VentaItemViewModel> itemsReales;
            public bool esConversionRemito;
            public Remito remitoEnConversion;
            public CajaSesion sesionCajaActiva;
            public string pointOperacionId;
            public DateTime fechaVenta;
            public string metodoPago;
            public decimal descuentoGlobalAplicado;
            public string ticketId;
            public string formatoElegido;
            public bool emitirFactura;
            public ConfirmarVenta dlg;
            public int? tipoDocDb;
            public long? nroDocDb;
            public string razonSocialDb;
            public string condIvaDb;
            public string domicilio;
            public decimal saldoAFavorAplicado;
            public long ventaId;
            public CobroVentaDataSnapshot datosClienteParaPdf;
            public bool imprimir;
            public int copias;
            public bool mostrarVendedorEnComprobante;
            /// <summary>
            /// Set just before the remito conversion insert, so it stays true even if that insert
            /// throws.
            /// </summary>
            public bool persistenciaConversionIntentada;
            public int? clienteVentaId;
            /// <summary>
            /// Only when this is true do pointOperacionId and pointHashAsociacion reach the sale
            /// insert; otherwise both are passed as null.
            /// </summary>
            public bool pointAprobado;
            public string pointHashAsociacion;
            public List<VentaItem> itemsOriginalesParaPdfYCliente;
            public decimal recargoGlobalAplicado;
            public Ventas control;

            /// <summary>
            /// Reserves the cart's stock again after a released operation gave it back, so the
            /// restored cart matches stock that is actually held.
            /// </summary>
            internal async Task ReservarStockCarritoRestauradoAsync()
            {
                try
                {
                    await control._dbHelper.UpdateStocksForCartAsync(ventaStockChanges);
                    // Stock listeners are only notified after the update succeeded; on failure
                    // nothing was changed for them to reload.
                    App.RaiseStockLevelsChanged();
                }
                catch (Exception ex)
                {
                    // Algún artículo del carrito se quedó sin stock mientras la venta fallaba:
                    // re-reservarlo ya no es posible y no se puede dejar el carrito con stock
                    // sin descontar (mostraría una cantidad que nadie reservó realmente).
                    reservaCarritoPerdida = true;
                    AppLog.Error("Ventas", "ReservarStockCarritoRestaurado",
                        "No se pudo volver a reservar el stock del carrito después de una venta fallida; se descartó el carrito.",
                        ex, "FALLA", null, null, null, null,
                        new Dictionary<string, string> { ["OperationId"] = ventaOperationId });
                    control.Msg("La venta no se registró y el stock de algunos artículos ya no está disponible para volver a reservarlo. " +
                        "Para no vender sin descontar stock, el carrito se vació: cargá los artículos de nuevo.\n\nDetalle: " + ex.GetBaseException().Message,
                        "Stock", MessageBoxImage.Warning, false);
                }
            }

            internal async Task LiberarStockOperacionVentaAsync()
            {
                // Nothing to release when no operation was created, or when it was already
                // completed against a saved sale, for example by CompletarVentaExistenteAsync.
                if (!ventaStockOperationCreated || ventaStockOperationCompleted)
                    return;

                bool stockAplicado;
                try
                {
                    await control._dbHelper.ReleaseVentaStockOperationAsync(ventaOperationId);
                    ventaStockOperationCreated = false;
                    // The Applied flag is read before it is reset on the next line, so the
                    // decision to re-reserve uses its value from before the release.
                    stockAplicado = ventaStockOperationApplied;
                    ventaStockOperationApplied = false;
                }
                catch (Exception ex)
                {
                    AppLog.Error("Ventas", "LiberarStockOperacionVenta",
                        "No se pudo liberar de forma automatica el stock reservado por una venta fallida.",
                        ex, "FALLA", null, null, null, null,
                        new Dictionary<string, string> { ["OperationId"] = ventaOperationId });
                    // On failure the flags are left untouched, so Created stays true and a later
                    // call tries the release again; the cart is not re-reserved because the stock
                    // may still be held.
                    return;
                }

                // Re-reserves only when the released operation had taken stock; if it was created
                // but never applied, nothing was given back and nothing needs reserving.
                if (stockAplicado)
                    await ReservarStockCarritoRestauradoAsync();
            }

            /// <summary>
            /// Puts back the cart, the budget customer and the discount captured before the sale,
            /// unless the stock for that cart could not be reserved again.
            /// </summary>
            internal void RestaurarVentaSnapshot()
            {
                if (reservaCarritoPerdida)
                {
                    // With the reservation lost, the whole current sale is cleared so no cart line
                    // shows stock that nobody holds.
                    control.LimpiarVentaActual();
                    return;
                }

                // The cart is cleared and refilled with the snapshot's items one by one, so the
                // collection keeps its identity while its contents are replaced.
                control._carrito.Clear();
                foreach (var item in carritoSnapshot)
                    control._carrito.Add(item);
                // Assigned without the control reference, so it is a static field of Ventas shared
                // by every instance.
                _sharedClientePresupuesto = clientePresupuestoSnapshot;
                control._descuento = descuentoSnapshot;
                // Each notification refreshes the bindings for discount, total and cart state,
                // since _descuento is written directly and does not raise them by itself.
                control.OnPropertyChanged(nameof(Ventas.Descuento));
                control.OnPropertyChanged(nameof(Ventas.DescuentoText));
                control.NotifyTotalChanged();
                control.OnPropertyChanged(nameof(Ventas.HayProductosEnCarrito));
                control.RefreshVentasGrid();
            }

            /// <summary>
            /// Maps itemsReales in order, keeping each item's position as its index so the remito's
            /// items line up with the cart's.
            /// </summary>
            internal List<VentaItemInsertRequest> CrearItemsInsertRequest()
            {
                return itemsReales.Select((vm, index) => MapearItemInsertRequest(vm, index)).ToList();
            }

            /// <summary>
            /// For a remito conversion the IVA rate and amount come from the remito item at the
            /// same index; when the remito, that item or its value is missing, the view model's
            /// value is used. With 2 remito items, index 2 falls back to vm.AlicuotaIvaPct. Sale by
            /// weight is forced off in clothing mode, and sesionCajaActiva must not be null.
            /// </summary>
            internal VentaItemInsertRequest MapearItemInsertRequest(VentaItemViewModel vm, int index)
            {
                return new VentaItemInsertRequest
                {
                    ProductoId = vm.VentaItemProductoId,
                    Articulo = vm.Articulo,
                    Cantidad = vm.Cantidad,
                    PrecioVentaUnitario = vm.PrecioVentaUnitario,
                    CostoUnitarioAlVender = vm.CostoUnitarioAlVender,
                    IvaGestionPorcentaje = vm.IvaGestionPorcentaje,
                    AlicuotaIvaAplicada   = (esConversionRemito ? remitoEnConversion?.Items.ElementAtOrDefault(index)?.AlicuotaIvaAplicada : null) ?? vm.AlicuotaIvaPct,
                    MontoIvaItem          = (esConversionRemito ? remitoEnConversion?.Items.ElementAtOrDefault(index)?.MontoIvaItem : null) ?? vm.MontoIva,
                    VentaPorPeso = vm.ProductoOriginal.VentaPorPeso && !Settings.Default.ModoIndumentaria,
                    UnidadMedida = vm.ProductoOriginal.UnidadMedida,
                    Talle = vm.Talle,
                    Color = vm.Color,
                    Atributo1Nombre = vm.ProductoOriginal.VarianteAtributo1Nombre,
                    Atributo2Nombre = vm.ProductoOriginal.VarianteAtributo2Nombre,
                    CodigoBarra = vm.ProductoOriginal.CodigoBarra,
                    ListaPrecioId = vm.ListaPrecioId,
                    PrecioUnitarioVenta = vm.PrecioVentaUnitario,
                    SucursalId = sesionCajaActiva.SucursalId
                };
            }

            /// <summary>
            /// Takes a newly generated internal number; a blank one is ignored so an existing
            /// ticketId is kept. The PDF snapshot is rebuilt so it carries the new number.
            /// </summary>
            internal void AlGenerarNumeroInterno(string nuevoTicket)
            {
                if (string.IsNullOrWhiteSpace(nuevoTicket)) return;

                ticketId = nuevoTicket;
                dlg.ActualizarNumeroInterno(ticketId);
                datosClienteParaPdf = new CobroVentaDataSnapshot(
                    dlg, ticketId, imprimir, copias,
                    App.CurrentUser?.Username, mostrarVendedorEnComprobante, saldoAFavorAplicado);
            }
        }

        private sealed partial class RegistroVentaContexto
        {
            /// <summary>
            /// Its Lineas are indexed in the same order as the cart items, which
            /// MapearItemAjustadoParaAfip relies on.
            /// </summary>
            public IvaCalculationHelper.Resultado calculoIva;
            public decimal impTotalUSD;
            public AfipFacturaResponse afipResp;
            public decimal netoGravUSD;
            public decimal ivaUSD;
            public string emisorRazonSocial;
            public string emisorDomicilio;
            public string emisorCondicionIva;
            public string emisorBusinessName;
            public string emisorBusinessAddress;
            public string emisorIngresosBrutos;
            public string emisorProvincia;
            public string emisorCuit;
            public string emisorInicioActividades;
            /// <summary>
            /// Set by CompletarVentaExistenteAsync when the voucher is attached to a sale already
            /// saved instead of inserting a new one.
            /// </summary>
            public bool ventaRegistradaPreviamente;
            public bool ventaTeniaItemsRegistrados;
            public FacturaAfip facturaAfipExistente;
            public List<VentaItemInsertRequest> itemRequestsParaInsert;
            /// <summary>
            /// When an invoice was requested and this is set, afipReq is handed to the remito
            /// conversion insert; otherwise that argument is null.
            /// </summary>
            public bool falloRedAfip;
            public AfipFacturaRequest afipReq;
            public string pathPdfFinal;
            public PdfHelper.TicketFormato formatoPdf;
            public ConfirmacionVentaContexto contextoVenta;

            /// <summary>
            /// The index must be valid in calculoIva.Lineas; the taxable base and IVA come from
            /// that line, not from the view model.
            /// </summary>
            internal ItemAjustadoParaAfip MapearItemAjustadoParaAfip(VentaItemViewModel vm, int index)
            {
                var linea = calculoIva.Lineas[index];
                return new ItemAjustadoParaAfip
                {
                    ProductoId = vm.VentaItemProductoId,
                    Articulo = vm.Articulo,
                    Cantidad = vm.Cantidad,
                    CostoUnitarioAlVender = vm.CostoUnitarioAlVender,
                    AlicuotaIvaPct = vm.AlicuotaIvaPct,
                    BaseImponibleAjustada = linea.BaseNeta,
                    MontoIvaAjustado = linea.Iva
                };
            }

            /// <summary>
            /// Returns true only when an invoice was requested, AFIP authorised it and a matching
            /// saved sale is found; that sale then gets the voucher data and the stock operation
            /// instead of a new insert.
            /// </summary>
            internal async Task<bool> ReutilizarVentaAfipRegistradaAsync(long? ventaExistenteId = null)
            {
                if (!contextoVenta.emitirFactura || !(afipResp?.Ok ?? false))
                    return false;

                long? ventaId = ventaExistenteId;
                if (!ventaId.HasValue)
                {
                    // Without a given id, looks up the sale by voucher type, the configured point
                    // of sale and the number AFIP generated.
                    ventaId = await contextoVenta.control._dbHelper.GetVentaIdPorAfipAsync(
                        contextoVenta.dlg.TipoComprobanteAfipCodigo,
                        Settings.Default.PuntoVentaAfip,
                        afipResp.NumeroCbteGenerado);
                }

                // No sale carries this voucher, so the caller has to insert one.
                if (!ventaId.HasValue)
                    return false;

                contextoVenta.ventaId = ventaId.Value;
                await CompletarVentaExistenteAsync(contextoVenta.ventaId);
                return true;
            }

            /// <summary>
            /// Attaches the authorised voucher to a sale that was already saved (an earlier try
            /// whose confirmation was lost): its fiscal data is written and the stock operation
            /// that reserved this cart is completed against that sale, so nothing is saved twice
            /// and the reserved stock is not given back.
            /// </summary>
            internal async Task CompletarVentaExistenteAsync(long ventaId)
            {
                var venta = contextoVenta;
                var db = venta.control._dbHelper;
                // Set before any database call, so it stays true even if the updates below throw.
                ventaRegistradaPreviamente = true;
                if (afipResp?.Ok == true)
                {
                    // The authorised point of sale is used when AFIP returned one, otherwise the
                    // configured one; the CAE due date is written as yyyyMMdd.
                    await db.UpdateVentaAfipDataAsync(
                        ventaId,
                        venta.dlg.TipoComprobanteAfipCodigo,
                        afipResp.PuntoVentaAutorizado ?? Settings.Default.PuntoVentaAfip,
                        afipResp.NumeroCbteGenerado,
                        afipResp.Cae,
                        afipResp.VtoCae?.ToString("yyyyMMdd"));
                }

                // Completes the operation only once and only when it has an id, so a second call
                // does not complete it again.
                if (venta.ventaStockOperationCreated && !venta.ventaStockOperationCompleted
                    && !string.IsNullOrWhiteSpace(venta.ventaOperationId))
                {
                    await db.CompleteVentaStockOperationAsync(venta.ventaOperationId, ventaId);
                    venta.ventaStockOperationCompleted = true;
                }
            }

            /// <summary>
            /// Inserts the sale with its items and fiscal data and returns the id from the insert;
            /// a remito conversion uses a separate insert that also records the source remito.
            /// </summary>
            internal async Task<long> InsertarVentaAsync()
            {
                var venta = contextoVenta;
                var dlg = venta.dlg;
                bool afipOk = afipResp?.Ok ?? false;

                // The applied credit note id is passed only for normal sales; a conversion gets
                // null. The scope is disposed when the block ends, also on an exception.
                using (SaleCreditNoteScope.Begin(venta.esConversionRemito ? null : venta.control._notaCreditoAplicada?.Id))
                {
                    // Does the same as AlGenerarNumeroInterno: a blank number is ignored,
                    // otherwise the dialog and the PDF snapshot get the new ticket.
                    Action<string> onNumeroInternoGenerado = nuevoTicket =>
                    {
                        if (string.IsNullOrWhiteSpace(nuevoTicket)) return;

                        venta.ticketId = nuevoTicket;
                        dlg.ActualizarNumeroInterno(venta.ticketId); // SE PROPAGA AL UI EN PANTALLA

                        venta.datosClienteParaPdf = new CobroVentaDataSnapshot(
                            dlg, venta.ticketId, venta.imprimir, venta.copias,
                            App.CurrentUser?.Username, venta.mostrarVendedorEnComprobante, venta.saldoAFavorAplicado);
                    };

                    if (venta.esConversionRemito)
                    {
                        // A conversion cannot proceed without its source remito, so the missing
                        // case throws before anything is marked as tried.
                        var remito = venta.remitoEnConversion
                            ?? throw new InvalidOperationException("No se encontró el remito de origen para completar la conversión.");
                        venta.persistenciaConversionIntentada = true;

                        // Le agregamos un tag explicativo al ticket original para tener trazabilidad
                        string obsTicket = $"Convertida desde remito {remito.NumeroInterno}";

                        // Voucher type and point of sale are sent whenever an invoice was
                        // requested, but the number, CAE, due date, net and IVA only when AFIP
                        // authorised it, so a failed request saves a sale without those values.
                        return await venta.control._dbHelper.InsertVentaConDatosFiscalesAsync(
                            venta.metodoPago, venta.control.Conv(venta.descuentoGlobalAplicado), impTotalUSD,
                            venta.ticketId, venta.formatoElegido,
                            venta.emitirFactura ? (int?)dlg.TipoComprobanteAfipCodigo : null,
                            venta.emitirFactura ? (int?)Settings.Default.PuntoVentaAfip : null,
                            afipOk ? afipResp.NumeroCbteGenerado : null,
                            afipOk ? afipResp.Cae : null,
                            afipOk ? afipResp.VtoCae?.ToString("yyyyMMdd") : null,
                            venta.tipoDocDb, venta.nroDocDb, venta.razonSocialDb, venta.condIvaDb, venta.domicilio,
                            afipOk ? netoGravUSD : null,
                            afipOk ? ivaUSD : null,
                            venta.control.SaleCurrency, venta.control.SaleRate,
                            dlg.MontoPagado, dlg.Vuelto, venta.saldoAFavorAplicado,
                            emisorRazonSocial, emisorDomicilio, emisorCondicionIva,
                            emisorBusinessName, emisorBusinessAddress, emisorIngresosBrutos, emisorProvincia, emisorCuit, emisorInicioActividades,
                            App.CurrentUser?.Id,
                            CancellationToken.None,
                            venta.control.ObtenerListaPrecioCabeceraVenta(),
                            false,
                            venta.clienteVentaId,
                            venta.sesionCajaActiva.Id,
                            null,
                            itemRequestsParaInsert,
                            obsTicket,
                            onNumeroInternoGenerado,
                            true,
                            remito.Id,
                            (venta.emitirFactura && falloRedAfip) ? afipReq : null,
                            venta.pointAprobado ? venta.pointOperacionId : null,
                            venta.pointAprobado ? venta.pointHashAsociacion : null);
                    }

                    // Normal sale: the same fiscal rule applies, and ventaOperationId is passed
                    // with the item requests and the ticket-number callback.
                    return await venta.control._dbHelper.InsertVentaConItemsAsync(
                        venta.metodoPago, venta.control.Conv(venta.descuentoGlobalAplicado), impTotalUSD,
                        venta.ticketId, venta.formatoElegido,
                        venta.emitirFactura ? (int?)dlg.TipoComprobanteAfipCodigo : null,
                        venta.emitirFactura ? (int?)Settings.Default.PuntoVentaAfip : null,
                        afipOk ? afipResp.NumeroCbteGenerado : null,
                        afipOk ? afipResp.Cae : null,
                        afipOk ? afipResp.VtoCae?.ToString("yyyyMMdd") : null,
                        venta.tipoDocDb, venta.nroDocDb, venta.razonSocialDb, venta.condIvaDb, venta.domicilio,
                        afipOk ? netoGravUSD : null,
                        afipOk ? ivaUSD : null,
                        venta.control.SaleCurrency, venta.control.SaleRate,
                        dlg.MontoPagado, dlg.Vuelto, venta.saldoAFavorAplicado,
                        emisorRazonSocial, emisorDomicilio, emisorCondicionIva,
                        emisorBusinessName, emisorBusinessAddress, emisorIngresosBrutos, emisorProvincia, emisorCuit, emisorInicioActividades,
                        itemRequestsParaInsert,
                        App.CurrentUser?.Id,
                        CancellationToken.None,
                        venta.control.ObtenerListaPrecioCabeceraVenta(),
                        false,
                        venta.clienteVentaId,
                        venta.sesionCajaActiva.Id,
                        venta.ventaOperationId,
                        onNumeroInternoGenerado,
                        false,
                        venta.pointAprobado ? venta.pointOperacionId : null,
                        venta.pointAprobado ? venta.pointHashAsociacion : null);
                }
            }
        }
    }
}
