/*
 * Runs the sales screen's cart and its checkout. Every instance shares one static cart, a gate
 * that freezes the cart while a charge runs, and a cloud stock state whose id names the cart's
 * stock reservation. CobrarVentaCoreAsync checks the cart and the cash session, flushes
 * reservations and opens the confirmation dialog. It then moves the reserved stock to a sale
 * operation, takes any Mercado Pago Point or QR charge before invoicing, requests the CAE, saves
 * the sale and queues the receipt and e-mail. If a step fails before the sale is saved, the stock
 * is released and the cart snapshot restored; once Mercado Pago approved, the sale is left to the
 * pending charges instead. Static helpers build Point operation ids, SHA-256 draft hashes and
 * state checks, merge leftover stock, and keep one database session alive until the cart holds no
 * local state.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every Ventas instance works on the same lines. The name resolver set in the
        /// static constructor and CartHoldsNoLocalState both read this collection directly.
        /// </summary>
        private static readonly ObservableCollection<VentaItemViewModel> _sharedCarrito = new ObservableCollection<VentaItemViewModel>();
        /// <summary>
        /// One gate for all instances: TryBeginCheckout hands back a disposable scope, or null
        /// while another operation holds it. Its BecameIdle and StartingOperation events are wired
        /// in the static constructor.
        /// </summary>
        private static readonly CartCheckoutGate CheckoutGate = new CartCheckoutGate();
        private string _pointOriginOverride = null;

        // Por-usuario: avisa una sola vez por instancia (sesion) de Ventas que hay cobros
        // pendientes/a reconciliar del corte anterior, para no repetirlo en cada operacion.
        private bool _pointPendientesAvisadosEnEstaInstancia = false;
        /// <summary>
        /// Created lazily by the factory in BindCartDatabase and disposed by
        /// ResetCartDatabaseSessionIfEmpty. Both read and write it only under
        /// CartDatabaseSessionLock, so they never swap it at the same moment.
        /// </summary>
        private static CartDatabaseSession _cartDatabaseSession;
        private static readonly object CartDatabaseSessionLock = new object();
        private readonly ListCollectionView _carritoView;
        /// <summary>
        /// Global discount read through Descuento; CobrarVentaCoreAsync copies it into the
        /// confirmation context as descuentoSnapshot.
        /// </summary>
        private decimal _descuento = 0m;
        private readonly DispatcherTimer _snackbarHideTimer;
        private int _snackbarSequence = 0;
        private bool _procesandoEdicionCantidad = false;
        private bool _omitirCellEditEnding = false;
        private const string PresupuestoBarcodeCaption = "Escaneá este código para cargar el presupuesto";
        private const long SlowCobroPersistWarningMs = 1500;
        private const long SlowCobroAfipWarningMs = 3000;
        private const long SlowCobroPdfWarningMs = 2500;
        private const long SlowCobroPrintWarningMs = 2500;
        private const long SlowCobroTotalWarningMs = 4000;
        /// <summary>
        /// Shown when FlushCartStockReservationsAsync reports it could not write the in-memory
        /// reservations; the charge stops before any stock moves, and the user retries.
        /// </summary>
        private const string CloudResyncStockMessage = "PRIRATO Nube está actualizando operaciones pendientes. La acción se pausó para proteger el stock. Intentá nuevamente en unos segundos.";
        /// <summary>
        /// Count of open product selectors, incremented with Interlocked by
        /// HoldCartSessionForSelector and read with Volatile.Read. While it is not zero,
        /// CartHoldsNoLocalState is false and the shared session stays alive.
        /// </summary>
        private static int _openProductSelectors;
        /// <summary>
        /// In cloud mode its Id is reused as the sale's operation id, so saving the sale closes
        /// this reservation. After a saved sale it is disposed and replaced with a fresh state for
        /// the next cart.
        /// </summary>
        private static CloudCartStockState _cloudCartStock = new CloudCartStockState();
        /// <summary>
        /// A parked cart's cloud reservation; a pending release on it also keeps the database
        /// session alive.
        /// </summary>
        private static CloudCartStockState _cloudCartStockEnEspera;
        // Cloud carts that an earlier session left reserved, read back from the pending-stock file.
        private static readonly HashSet<string> _pendingCloudCartIdsArchivo = new(StringComparer.Ordinal);

        // Point: estados del ciclo de vida del cobro con tarjeta.
        internal const string PointEstadoPreparado = "Prepared";
        /// <summary>
        /// Approved, ApprovedPendingPersistence and Persisted are the approved family tested by
        /// EsPointEstadoAprobadoFamilia. ValidarReanudacionPoint refuses to resume a charge already
        /// marked Persisted.
        /// </summary>
        internal const string PointEstadoAprobado = "Approved";
        internal const string PointEstadoAprobadoPendientePersistencia = "ApprovedPendingPersistence";
        internal const string PointEstadoRegistrado = "Persisted";
        /// <summary>
        /// Belongs to neither the approved family nor the negative set, so EsPointEstadoTerminal
        /// returns false for it.
        /// </summary>
        internal const string PointEstadoDesconocido = "Unknown";
        private static readonly TimeSpan PointEsperaMaxima = TimeSpan.FromMinutes(5);
        private const int PointDraftMaximoCaracteres = 2000000;
        private static readonly TimeSpan PointCacheVigencia = TimeSpan.FromMinutes(10);
        private bool _pointDisponibleCache;
        private string _pointTerminalCache;
        private int _pointRefrescoEnCurso;
        /// <summary>
        /// GuardarEstadoPointCache replaces the cached object as a whole. Being volatile, the new
        /// reference is seen by readers on other threads without a lock.
        /// </summary>
        private volatile PointEstadoCache _pointEstadoCache;

        /// <summary>
        /// Runs once per process. It makes the gate drop the shared database session whenever it
        /// goes idle or an operation is about to start; the handler itself checks that the cart is
        /// empty. It also lets the cloud stock state name products from the shared cart.
        /// </summary>
        static Ventas()
        {
            CheckoutGate.BecameIdle += ResetCartDatabaseSessionIfEmpty;
            CheckoutGate.StartingOperation += ResetCartDatabaseSessionIfEmpty;
            // The resolver returns the Articulo of the first shared-cart line with that product
            // id, or null when no line matches.
            CloudCartStockState.ProductNameResolver = id =>
            {
                // If the collection changes while LINQ enumerates it, enumeration throws
                // InvalidOperationException. The resolver then returns null instead of passing the
                // exception to the stock state.
                try
                {
                    return _sharedCarrito.FirstOrDefault(item => item.VentaItemProductoId == id)?.Articulo;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            };
        }

        public decimal Descuento => _descuento;

        /// <summary>
        /// A null product has zero tolerance. The weight-sale flag counts only when
        /// ModoIndumentaria is off; otherwise PesoHelper receives false with the product's
        /// ToleranciaPeso.
        /// </summary>
        private static decimal ObtenerToleranciaEfectiva(Producto producto)
            => producto == null
                ? 0m
                : PesoHelper.ObtenerToleranciaEfectiva(producto.VentaPorPeso && !Properties.Settings.Default.ModoIndumentaria, producto.ToleranciaPeso);
        /// <summary>
        /// A null item passes a null product, so its tolerance is zero too.
        /// </summary>
        private static decimal ObtenerToleranciaEfectiva(VentaItemViewModel item)
            => ObtenerToleranciaEfectiva(item?.ProductoOriginal);

        /// <summary>
        /// Cobra el carrito: abre la confirmación, pasa el stock reservado por el carrito a la
        /// operación de la venta, emite la factura si se pidió, guarda la venta con sus ítems y
        /// pagos y encola el comprobante. Si la venta no se guarda, el stock vuelve al carrito y
        /// el carrito queda como estaba.
        /// </summary>
        private async Task CobrarVentaCoreAsync()
        {
            // Lines for which EsItemAjuste is true are dropped. A cart holding only such lines
            // counts as empty and is refused.
            var itemsReales = _carrito.Where(vm => vm != null && !EsItemAjuste(vm)).ToList();
            if (itemsReales.Count == 0)
            {
                Msg("Agregá artículos al carrito antes de cobrar.", "Cobrar", MessageBoxImage.Information);
                return;
            }

            // A null session ends the charge here without a message from this method; nothing has
            // been reserved or changed yet.
            var sesionCaja = await AsegurarCajaActivaParaCobroAsync();
            if (sesionCaja == null)
                return;

            // Las reservas que el carrito tiene en memoria se escriben antes de tomar el stock
            // para la venta.
            if (!await FlushCartStockReservationsAsync())
            {
                Msg(CloudResyncStockMessage, "Stock", MessageBoxImage.Information, false);
                return;
            }

            // Example: a cart of 1000 with a credit line whose SubtotalConIva is -300 gives a
            // credit of 300, whatever the sign of the line. The check below compares that credit
            // with the total.
            decimal totalSinSaldoArs = GetCartAmountsArs().Sum();
            decimal saldoAFavorArs = Math.Abs(_carrito.Where(EsItemSaldoAFavor).Sum(i => i.SubtotalConIva));
            // Returns text describing the problem, or null when the credit can be applied to this
            // total.
            var errorSaldo = await VerificarSaldoAFavorAplicadoAsync(totalSinSaldoArs, saldoAFavorArs);
            if (errorSaldo != null)
            {
                Msg(errorSaldo, "Saldo a favor", MessageBoxImage.Warning);
                return;
            }

            // Cloud mode changes two later steps: the operation id comes from the cart's
            // reservation, and no local stock operation is created.
            bool nube = CloudCartStockState.Supports(_dbHelper);
            var venta = new ConfirmacionVentaContexto
            {
                control = this,
                // En la nube la venta cierra la reserva del carrito con su mismo id.
                ventaOperationId = nube ? _cloudCartStock.Id : VentaOperacionIdentidad.Nueva(),
                clientePresupuestoSnapshot = _sharedClientePresupuesto,
                descuentoSnapshot = _descuento,
                esConversionRemito = ConversionRemitoDirectaActiva,
                remitoEnConversion = _remitoEnConversion,
                sesionCajaActiva = sesionCaja,
                saldoAFavorAplicado = saldoAFavorArs,
                mostrarVendedorEnComprobante = UserRoleHelper.DebeMostrarVendedorEnComprobante(App.CurrentUser?.Role)
            };

            // The dialog receives the ARS total and the total converted to the sale currency. Its
            // callback recalculates the cart when the user picks another price list, which is why
            // the items and totals are read again after it closes.
            var dlg = new ConfirmarVenta(
                0,
                string.Empty,
                totalSinSaldoArs,
                CurrencyHelper.SumConvertedAmounts(GetCartAmountsArs(), SaleCurrency, SaleRate),
                SaleCurrency,
                SaleRate,
                _listasPrecios,
                ObtenerListaPrecioCabeceraVenta(),
                lista => RecalcularTotalesCarritoPorLista(lista),
                saldoAFavorArs,
                bloquearDatosCliente: venta.esConversionRemito,
                database: _dbHelper)
            {
                Owner = Window.GetWindow(this)
            };
            // A prefill kept from an earlier attempt is applied before the dialog shows.
            if (_prefillAplicarEnCobro != null)
                dlg.AplicarPrefill(_prefillAplicarEnCobro);
            // El saldo a favor aplicado pertenece al cliente del carrito.
            if (saldoAFavorArs > 0m && _sharedClientePresupuesto?.Id is int clienteSaldo && clienteSaldo > 0)
                dlg.FijarClienteBloqueadoPorSaldoFavor(clienteSaldo);
            // Cancelling here leaves the cart and its reservations exactly as they were, because
            // no stock has moved yet.
            if (dlg.ShowDialog() != true)
                return;

            // Desde que se confirma hasta que termina el cobro nadie más cambia el carrito (la
            // lista de precios elegida en la confirmación ya quedó aplicada).
            using var checkout = CheckoutGate.TryBeginCheckout();
            // Null means another operation holds the gate. The dialog's choices are dropped and
            // the user must charge again.
            if (checkout == null)
            {
                Msg("El carrito se está actualizando. Volvé a cobrar en unos segundos.", "Cobrar", MessageBoxImage.Information);
                return;
            }

            // Keeping the dialog on the context lets later steps, including the e-mail and PDF
            // jobs, read its choices.
            venta.dlg = dlg;
            // Los ítems y los importes se toman de nuevo con la lista de precios elegida.
            itemsReales = _carrito.Where(vm => vm != null && !EsItemAjuste(vm)).ToList();
            // Re-read after the dialog because a price-list change inside it may have repriced the
            // lines.
            totalSinSaldoArs = GetCartAmountsArs().Sum();
            venta.itemsReales = itemsReales;
            venta.carritoSnapshot = _carrito.ToList();
            // Discount lines are summed and made positive; surcharge lines are summed with their
            // own sign.
            venta.descuentoGlobalAplicado = Math.Abs(_carrito.Where(EsItemDescuento).Sum(i => i.SubtotalConIva));
            venta.recargoGlobalAplicado = _carrito.Where(EsItemRecargo).Sum(i => i.SubtotalConIva);
            venta.itemsOriginalesParaPdfYCliente = itemsReales.Select(vm => vm.ToVentaItem()).ToList();
            venta.fechaVenta = DateTime.Now;
            venta.metodoPago = dlg.MetodoPagoDb;
            venta.emitirFactura = dlg.EmitirFactura;
            // The paper width in millimetres becomes invariant text. EncolarComprobanteVenta maps
            // "58" and "80" to ticket formats and any other value to A4.
            venta.formatoElegido = (dlg.FormatoSeleccionado?.PaperWidthMm ?? Settings.Default.TamanoHojaTicket)
                .ToString(CultureInfo.InvariantCulture);
            venta.imprimir = dlg.ImprimirAhora;
            // At least one copy: a dialog value of 0 becomes 1.
            venta.copias = Math.Max(1, dlg.CantCopias);
            venta.tipoDocDb = dlg.TipoDocReceptorAfipCodigo;
            // A document number of zero or below is stored as null.
            venta.nroDocDb = dlg.NumeroDocumentoReceptorLong > 0 ? dlg.NumeroDocumentoReceptorLong : null;
            venta.razonSocialDb = dlg.RazonSocialReceptor;
            venta.condIvaDb = dlg.CondicionIvaReceptorSeleccionada;
            venta.domicilio = dlg.DomicilioReceptor;
            venta.clienteVentaId = await ResolveClienteVentaIdAsync(dlg);

            try
            {
                // The ticket number is taken per branch of the cash session. If it fails, the
                // charge ends before any stock operation is created, so there is nothing to undo.
                venta.ticketId = await NextTicketIdAsync(sesionCaja.SucursalId);
            }
            catch (Exception ex)
            {
                AppLog.Error("Ventas", "NumeroTicket", "No se pudo obtener el número del comprobante.", ex, "FALLA",
                    venta.ventaOperationId);
                Msg(MensajeVentaSinNumero(ex), "Venta no registrada", MessageBoxImage.Warning, true);
                return;
            }
            // The dialog shows the internal number just reserved, and the PDF snapshot below
            // captures it.
            dlg.ActualizarNumeroInterno(venta.ticketId);
            venta.datosClienteParaPdf = new CobroVentaDataSnapshot(
                dlg, venta.ticketId, venta.imprimir, venta.copias,
                App.CurrentUser?.Username, venta.mostrarVendedorEnComprobante, venta.saldoAFavorAplicado);

            // El stock que reservó el carrito pasa a la operación de la venta: si la venta no se
            // guarda, la operación lo devuelve una sola vez.
            venta.ventaStockChanges = itemsReales
                .Where(vm => vm.VentaItemProductoId > 0 && vm.Cantidad > 0m)
                .GroupBy(vm => vm.VentaItemProductoId)
                .Select(g => (Id: g.Key, Delta: -PesoHelper.AjustarAPeso(g.Sum(vm => vm.Cantidad))))
                .ToList();
            // The stock changes above group lines by product with negative deltas; two lines of
            // product 7 with 1.5 and 0.5 give (7, -2). In cloud mode, except for a remito
            // conversion, this scope receives the positive quantities under the sale operation id.
            // The using disposes it when the method returns.
            using var cartCheckout = nube && !venta.esConversionRemito
                ? new CartStockCheckoutScope(venta.ventaOperationId,
                    venta.ventaStockChanges.ToDictionary(c => c.Id, c => -c.Delta))
                : null;
            // Locally, with reservations on and something to move, the operation is created and
            // then marked applied. The two flags tell LiberarStockOperacionVentaAsync and the
            // completion step how far it got.
            if (!nube && !CarritoSinReservaStock && venta.ventaStockChanges.Count > 0)
            {
                await _dbHelper.CreateVentaStockOperationAsync(venta.ventaOperationId,
                    venta.ventaStockChanges.Select(c => (c.Id, c.Delta)));
                venta.ventaStockOperationCreated = true;
                await _dbHelper.MarkVentaStockOperationAppliedAsync(venta.ventaOperationId);
                venta.ventaStockOperationApplied = true;
            }

            // The invoicing, saving and receipt steps share this context; the IVA breakdown is
            // computed once here from quantity, unit price and rate per line.
            var registro = new RegistroVentaContexto
            {
                contextoVenta = venta,
                emisorRazonSocial = dlg.EmisorRazonSocial,
                emisorDomicilio = dlg.EmisorDomicilio,
                emisorCondicionIva = dlg.EmisorCondicionIva,
                emisorBusinessName = dlg.EmisorBusinessName,
                emisorBusinessAddress = dlg.EmisorBusinessAddress,
                emisorIngresosBrutos = dlg.EmisorIngresosBrutos,
                emisorProvincia = dlg.EmisorProvincia,
                emisorCuit = dlg.EmisorCuit,
                emisorInicioActividades = dlg.EmisorFechaInicioActividades?.ToString("yyyy-MM-dd"),
                itemRequestsParaInsert = venta.CrearItemsInsertRequest(),
                calculoIva = IvaCalculationHelper.Calcular(
                    itemsReales.Select(vm => new IvaCalculationHelper.LineaInput(vm.Cantidad, vm.PrecioVentaUnitario, vm.AlicuotaIvaPct)),
                    venta.descuentoGlobalAplicado,
                    venta.recargoGlobalAplicado)
            };
            // Every amount for the request and the receipt is derived through Conv from ARS
            // totals.
            registro.impTotalUSD = Conv(totalSinSaldoArs);
            // Un comprobante C va a ARCA sin IVA: el neto es el total y no lleva alícuotas.
            bool esComprobanteC = AfipNotaHelper.EsComprobanteTipoC(dlg.TipoComprobanteAfipCodigo);
            // For a type C receipt, the net amount equals the total and the IVA is zero, whatever
            // the line rates.
            registro.netoGravUSD = esComprobanteC ? registro.impTotalUSD : Conv(registro.calculoIva.SubtotalNeto);
            registro.ivaUSD = esComprobanteC ? 0m : Conv(registro.calculoIva.IvaTotal);

            // La parte cobrada con Mercado Pago (lector Point o QR) se cobra antes de facturar y
            // guardar, para no registrar una venta que el cliente no pagó.
            if (dlg.UsaPagoPoint || dlg.UsaPagoQr)
            {
                // Runs before invoicing and saving, so a declined charge leaves nothing recorded.
                var cobroMp = await CobrarConMercadoPagoAsync(venta, registro);
                // On a background wait, or a failure whose outcome is unknown, the cart is cleared
                // without releasing stock. The pending charge's operation keeps the stock until
                // its result arrives.
                if (cobroMp.EsperandoEnSegundoPlano || (!cobroMp.Continuar && cobroMp.Incierto))
                {
                    // El stock queda con la operación del cobro pendiente, que registra la venta
                    // o lo libera cuando se conoce el resultado.
                    LimpiarVentaActual();
                    Msg(string.IsNullOrWhiteSpace(cobroMp.Mensaje)
                            ? "El cobro con Mercado Pago sigue en curso. La venta se registrará al confirmarse el pago."
                            : cobroMp.Mensaje,
                        "Mercado Pago", MessageBoxImage.Information);
                    return;
                }
                // A clear refusal or a decline releases the sale operation and restores the cart,
                // so the user can charge again with another method.
                if (!cobroMp.Continuar || !cobroMp.Aprobado)
                {
                    await venta.LiberarStockOperacionVentaAsync();
                    venta.RestaurarVentaSnapshot();
                    Msg(cobroMp.Mensaje, "Mercado Pago", MessageBoxImage.Warning);
                    return;
                }
                // From here on, each failure path must not release stock, because the customer
                // already paid.
                venta.pointAprobado = true;
            }

            // A CAE request that gets no answer counts as success. False comes only from a
            // rejection by ARCA.
            if (venta.emitirFactura && !await EmitirFacturaVentaAsync(registro))
            {
                // Without Mercado Pago, a rejected invoice undoes the stock move and the cart, so
                // nothing is recorded.
                if (!venta.pointAprobado)
                {
                    await venta.LiberarStockOperacionVentaAsync();
                    venta.RestaurarVentaSnapshot();
                    return;
                }
                // Ya cobrada con Mercado Pago, la venta se guarda igual y la factura rechazada
                // queda en cola para revisarla antes de volver a emitirla.
                registro.falloRedAfip = true;
                // The with expression copies the request record and sets the review flag, so the
                // queued request is looked at before it is sent again.
                registro.afipReq = registro.afipReq with { RequiereRevisionAntesDeReemitir = true };
            }

            try
            {
                // A sale already saved for this invoice is reused; only otherwise is a new one
                // inserted.
                MostrarProgresoGeneracion("Guardando la venta…");
                if (!await registro.ReutilizarVentaAfipRegistradaAsync())
                    venta.ventaId = await registro.InsertarVentaAsync();
            }
            catch (Exception ex) when (DatabaseOutcomeUnknownException.Contains(ex))
            {
                // Se perdió la confirmación del guardado: se busca la venta por su operación.
                var verificada = await VerificarVentaTrasCorteAsync(venta.ventaOperationId, venta.ventaOperationId);
                // True for null (unknown) and for any value of zero or below (checked and not
                // found); only a positive id counts as saved.
                if (verificada is not > 0)
                {
                    // The flag is raised only when the outcome is truly unknown, not when the
                    // lookup found no sale.
                    _ventaResultadoIncierto = verificada == null;
                    if (venta.pointAprobado)
                    {
                        DejarVentaCobradaParaRegistrar();
                        return;
                    }
                    await venta.LiberarStockOperacionVentaAsync();
                    venta.RestaurarVentaSnapshot();
                    Msg("No se pudo confirmar que la venta quedó registrada. Revisá el historial antes de volver a cobrar.",
                        "Venta", MessageBoxImage.Warning, true);
                    return;
                }
                // The lookup found the sale, so the method continues as if the insert had returned
                // normally.
                venta.ventaId = verificada.Value;
            }
            catch (Exception ex)
            {
                // Any other saving error is logged with the operation id, so the log lines of this
                // charge can be matched.
                AppLog.Error("Ventas", "GuardarVenta", "No se pudo registrar la venta.", ex, "FALLA",
                    venta.ventaOperationId, entidad: "Venta");
                if (venta.pointAprobado)
                {
                    DejarVentaCobradaParaRegistrar();
                    return;
                }
                await venta.LiberarStockOperacionVentaAsync();
                venta.RestaurarVentaSnapshot();
                // The message names a credit note already used when the error chain says so;
                // otherwise it shows the base exception's text.
                Msg(ContieneNotaCreditoYaUtilizada(ex)
                        ? "La nota de crédito aplicada como saldo a favor ya fue utilizada. La venta no se registró."
                        : "No se pudo registrar la venta: " + ex.GetBaseException().Message,
                    "Venta no registrada", MessageBoxImage.Error, true);
                return;
            }
            finally
            {
                // Runs on every path, including the early returns in the catch blocks.
                OcultarProgresoGeneracion();
            }

            // Links the local stock operation to the saved sale id. In cloud mode the flag is
            // false and this is skipped.
            if (venta.ventaStockOperationCreated && !venta.ventaStockOperationCompleted)
            {
                await _dbHelper.CompleteVentaStockOperationAsync(venta.ventaOperationId, venta.ventaId);
                venta.ventaStockOperationCompleted = true;
            }
            // Marks the Point charge as persisted with the sale id. An invoice that got no answer
            // is then queued with VentaId set, except for a remito conversion.
            if (venta.pointAprobado)
                await MarcarPointPersistidoSeguroAsync(venta.pointOperacionId, venta.ventaId, _dbHelper);
            // La factura que no llegó a enviarse queda en cola con la venta ya guardada (la
            // conversión de un remito la encola al guardar).
            if (venta.emitirFactura && registro.falloRedAfip && registro.afipReq != null && !venta.esConversionRemito)
                await _dbHelper.EnqueueAfipRequestAsync(venta.ventaId, registro.afipReq with { VentaId = venta.ventaId });
            // The reservation closed with the sale. Replacing the state makes the next cart
            // reserve under a new id.
            if (nube)
            {
                // La reserva quedó cerrada con la venta; el próximo carrito usa una nueva.
                _cloudCartStock.Dispose();
                _cloudCartStock = new CloudCartStockState();
            }

            // Queued after saving, so a PDF problem cannot undo a recorded sale.
            EncolarComprobanteVenta(registro);
            // Fire and forget. The fiscal number joins point of sale and receipt number padded to
            // 4 and 8 digits: 3 and 125 give 0003-00000125.
            if (dlg.EnviarFacturaPorEmail && !string.IsNullOrWhiteSpace(dlg.EmailDestinatario))
            {
                _ = EnviarFacturaEmailPostVentaAsync(
                    dlg.EmailDestinatario, venta.clienteVentaId, venta.emitirFactura && registro.afipResp?.Ok == true,
                    venta.itemsOriginalesParaPdfYCliente, venta.datosClienteParaPdf, registro.afipResp,
                    Conv(totalSinSaldoArs), SaleCurrency, SaleRate,
                    Conv(venta.descuentoGlobalAplicado), Conv(venta.recargoGlobalAplicado),
                    venta.fechaVenta, dlg.TipoComprobanteAfipCodigo, venta.ticketId,
                    registro.afipResp?.Ok == true ? $"{Settings.Default.PuntoVentaAfip:D4}-{registro.afipResp.NumeroCbteGenerado:D8}" : null,
                    dlg.GuardarEmailEnCliente);
            }

            // The log entry holds the ticket, the number of real items and whether an invoice was
            // requested.
            AppLog.Info("Ventas", "Cobrar", "Venta registrada.", "OK", venta.ventaOperationId,
                entidad: "Venta", entidadId: venta.ventaId.ToString(CultureInfo.InvariantCulture),
                extra: new Dictionary<string, string>
                {
                    ["Ticket"] = venta.ticketId ?? string.Empty,
                    ["Items"] = itemsReales.Count.ToString(CultureInfo.InvariantCulture),
                    ["Factura"] = venta.emitirFactura ? "SI" : "NO"
                });
            // Clears the cart only after everything above read its snapshot.
            LimpiarVentaActual();
            // La conversión de un remito termina con su venta: vuelven la moneda y el contexto
            // que había antes de cargarlo, después de encolar el comprobante en la moneda de la
            // venta.
            if (venta.esConversionRemito)
                CompletarContextoConversionRemito();
            // Shown through the snackbar queue, not as a modal dialog.
            EnqueueSnackbar($"Venta registrada. Ticket: {venta.ticketId}");
        }

        /// <summary>
        /// El cliente ya pagó con Mercado Pago pero la venta no se pudo guardar: el stock queda con
        /// la operación del cobro y la venta se registra desde su borrador en los cobros
        /// pendientes, así que el carrito se vacía para no cobrarla dos veces.
        /// </summary>
        private void DejarVentaCobradaParaRegistrar()
        {
            // The cart is cleared without releasing stock, because the charge's pending operation
            // keeps it for the later registration.
            LimpiarVentaActual();
            Msg("El pago con Mercado Pago quedó aprobado, pero la venta no se pudo guardar. " +
                "No vuelvas a cobrar: se registrará desde los cobros pendientes de Mercado Pago.",
                "Venta cobrada", MessageBoxImage.Warning, true);
        }

        /// <summary>
        /// Pide el CAE antes de guardar la venta. Devuelve false si ARCA rechazó el comprobante;
        /// si no se pudo enviar, la venta se guarda y la factura queda en cola para reintentarla.
        /// </summary>
        private async Task<bool> EmitirFacturaVentaAsync(RegistroVentaContexto registro)
        {
            // The request is built from the dialog, the converted totals in registro and the sale
            // date.
            var venta = registro.contextoVenta;
            var dlg = venta.dlg;
            var calculo = registro.calculoIva;
            // The positional zeros, the 1 and the nulls are passed as they stand. The amounts are
            // the converted totals, the IVA rates come from ConstruirAlicuotasAfip and the
            // currency goes through MapMonedaToAfip.
            registro.afipReq = new AfipFacturaRequest(
                0L,
                Settings.Default.PuntoVentaAfip,
                dlg.TipoComprobanteAfipCodigo,
                0L,
                1,
                dlg.TipoDocReceptorAfipCodigo,
                dlg.NumeroDocumentoReceptorLong,
                dlg.RazonSocialReceptor,
                dlg.CondIvaRecCodigo,
                dlg.DomicilioReceptor,
                dlg.EnviarFacturaPorEmail ? dlg.EmailDestinatario : null,
                registro.impTotalUSD,
                registro.netoGravUSD,
                registro.ivaUSD,
                0m,
                0m,
                0m,
                ConstruirAlicuotasAfip(calculo, dlg.TipoComprobanteAfipCodigo),
                venta.fechaVenta,
                null,
                null,
                null,
                MapMonedaToAfip(SaleCurrency),
                SaleRate,
                MetodoPago: venta.metodoPago,
                UsuarioEmisor: App.CurrentUser?.Username);

            // The progress banner and the waiting notice are both released on every path, through
            // the finally and the using.
            try
            {
                MostrarProgresoGeneracion("Solicitando el CAE a ARCA…");
                // Pasado el umbral, un aviso no modal avisa que se sigue esperando a ARCA; se cierra solo.
                using var avisoEspera = new AfipEsperaAviso(Window.GetWindow(this));
                // Starts the waiting notice, which shows itself only after its threshold and is
                // disposed when the try ends.
                avisoEspera.Iniciar();
                // A configured timeout of zero or below falls back to 60 seconds; for example, 0
                // gives a 60-second limit.
                var timeoutSegundos = _cfgAfip.TimeoutSeconds > 0 ? _cfgAfip.TimeoutSeconds : 60;
                // When the timer fires, the token is cancelled. The resulting
                // OperationCanceledException is handled below like a connection error.
                using var afipTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSegundos));
                registro.afipResp = await _afipService.EmitirFacturaAsync(registro.afipReq, afipTimeout.Token);
            }
            catch (Exception ex) when (EsErrorDeConexion(ex) || ex is OperationCanceledException)
            {
                // A null response counts as not sent, so the checks below treat it as a network
                // failure.
                registro.afipResp = null;
                AppLog.Advertencia("Ventas", "FacturaSinEnviar",
                    "ARCA no respondió; la venta se guarda y la factura queda en cola.", "PENDIENTE",
                    venta.ventaOperationId, extra: new Dictionary<string, string> { ["Error"] = ex.GetBaseException().Message });
            }
            finally
            {
                OcultarProgresoGeneracion();
            }

            // An authorised CAE is recorded right away with the ticket, receipt type and converted
            // total.
            if (registro.afipResp?.Ok == true)
            {
                RegistrarCaeAutorizado("Venta", venta.ticketId, dlg.TipoComprobanteAfipCodigo, registro.afipResp, registro.impTotalUSD);
                return true;
            }

            // Not sent: the sale goes on to be saved and the caller queues the request. Returning
            // true keeps the cart from being restored.
            if (registro.afipResp == null || registro.afipResp.NoEnviado)
            {
                registro.falloRedAfip = true;
                return true;
            }

            // A real rejection is shown. ventaGuardada tells the message box that a Mercado Pago
            // charge already went through.
            MsgBoxAfipError(registro.afipResp.ErrorMsg, ventaGuardada: venta.pointAprobado);
            return false;
        }

        /// <summary>Las alícuotas de IVA de la venta en la moneda del comprobante; un comprobante C no lleva.</summary>
        private List<AlicIva> ConstruirAlicuotasAfip(IvaCalculationHelper.Resultado calculo, int tipoComprobanteAfip)
            => AfipNotaHelper.EsComprobanteTipoC(tipoComprobanteAfip) ? new List<AlicIva>() : calculo.TotalesPorAlicuota
                .Select(a => new AlicIva(MapearAlicuotaPorcentajeACodigoAfip(a.Alicuota), Conv(a.BaseNeta), Conv(a.Iva)))
                .ToList();

        /// <summary>
        /// Cobra con Mercado Pago la parte de los pagos elegida con el lector Point o con QR. Antes
        /// de enviar el cobro se guarda la fila durable con el borrador de la venta, para poder
        /// registrarla o liberar su stock si el resultado llega más tarde.
        /// </summary>
        private async Task<PointCobroResultado> CobrarConMercadoPagoAsync(ConfirmacionVentaContexto venta, RegistroVentaContexto registro)
        {
            // Both the Point and the QR path read the payment rows and the client data from the
            // same confirmation dialog.
            var dlg = venta.dlg;
            // When the dialog reports QR, the QR path is taken even if Point is also flagged.
            bool esQr = dlg.UsaPagoQr;
            // Sums only the payment rows paid with the chosen method; a sale paid 600 by Point and
            // 400 in cash charges 600.
            decimal importe = CalcularPointPorcion(
                dlg.PagosDetalle.Select(p => (p.Metodo, p.Monto)),
                esQr ? ConfirmarVenta.MetodoPagoQr : ConfirmarVenta.MetodoPagoPoint);
            // Only PES and ARS give ARS; any other sale currency gives null, and that null goes
            // into the hash and the row as it is.
            string moneda = NormalizarMonedaParaPoint(SaleCurrency);
            string? terminal;
            if (esQr)
            {
                // The QR path needs a local configuration ready to charge. Its cash-register
                // external id is encoded as the charge target.
                var config = MpQrLocalConfig.Load();
                if (!config.ListoParaCobrar)
                    return new PointCobroResultado { Continuar = false, Mensaje = "El cobro con QR de Mercado Pago no está configurado en esta caja." };
                terminal = MpQrCheckoutRules.EncodeTarget(config.CajaExternalId!);
            }
            else
            {
                bool disponible;
                (disponible, terminal) = await ResolverPointParaCobroAsync();
                // An unavailable reader, or one with no terminal id, ends the charge with a clear
                // refusal; the caller then releases the stock.
                if (!disponible || string.IsNullOrWhiteSpace(terminal))
                    return new PointCobroResultado { Continuar = false, Mensaje = "El lector Mercado Pago Point no está disponible para cobrar." };
            }

            // A remito conversion gets "point-remito-{id}", so converting remito 42 always reuses
            // "point-remito-42". Any other sale uses its own operation id.
            string operationId = ConstruirPointOperationId(venta.esConversionRemito, venta.remitoEnConversion?.Id, venta.ventaOperationId, null);
            // The economic hash covers amount, currency, terminal, total, payment method, item
            // lines and cash session. The full hash also folds in the client fields, so a
            // client-only change alters the full hash but not the economic one.
            string hashEconomico = CalcularPointDraftHashEconomico(
                importe, moneda, terminal, registro.impTotalUSD, venta.metodoPago,
                ConstruirMaterialItemsPoint(registro.itemRequestsParaInsert),
                venta.sesionCajaActiva.Id.ToString(CultureInfo.InvariantCulture));
            string hash = CalcularPointDraftHashCompleto(hashEconomico, ConstruirMaterialClientePoint(
                venta.clienteVentaId, dlg.TipoDocReceptorAfipCodigo, dlg.NumeroDocumentoReceptorLong,
                dlg.RazonSocialReceptor, dlg.CondIvaRecCodigo));
            // Stored on the context so later steps, such as MarcarPointPersistidoSeguroAsync,
            // refer to the same charge.
            venta.pointOperacionId = operationId;
            venta.pointHashAsociacion = hashEconomico;

            // The draft holds everything needed to register the sale later without this screen:
            // amounts, IVA rates, client and document data.
            var draft = ConstruirPointSaleDraft(
                operationId, dlg, venta.esConversionRemito, venta.remitoEnConversion?.Id, venta.metodoPago,
                venta.descuentoGlobalAplicado, venta.ticketId, venta.formatoElegido, venta.saldoAFavorAplicado,
                venta.clienteVentaId, venta.sesionCajaActiva.Id, venta.sesionCajaActiva.SucursalId,
                registro.impTotalUSD, registro.netoGravUSD, registro.ivaUSD, 0m, 0m, 0m,
                ConstruirAlicuotasAfip(registro.calculoIva, dlg.TipoComprobanteAfipCodigo),
                venta.tipoDocDb, venta.nroDocDb, venta.razonSocialDb, venta.condIvaDb, venta.domicilio,
                dlg.TipoDocReceptorAfipCodigo, dlg.NumeroDocumentoReceptorLong, dlg.RazonSocialReceptor, dlg.CondIvaRecCodigo);
            // Items and receipt lines are copied into new lists, so later changes to the context
            // lists do not reach the draft.
            draft.Items = registro.itemRequestsParaInsert.ToList();
            draft.ReceiptItems = venta.itemsOriginalesParaPdfYCliente.ToList();
            draft.Receipt = PointReceiptSnapshot.Capture(venta.datosClienteParaPdf);
            draft.Recargo = Conv(venta.recargoGlobalAplicado);
            draft.ImprimirTicketCambio = dlg.ImprimirTicketCambio;
            // A QR charge stores an empty terminal in the draft; the row below still keeps the
            // encoded QR target.
            draft.PointTerminalId = esQr ? string.Empty : terminal;

            // The durable row is written before the charge is sent, so a result that arrives after
            // a crash or a timeout can still be matched to this sale.
            var fila = new PointCheckoutDbRow
            {
                OperationId = operationId,
                OriginId = venta.ventaOperationId,
                Amount = importe,
                Currency = moneda,
                TerminalId = terminal,
                DraftHash = hash,
                DraftHashEconomico = hashEconomico,
                SaleDraftJson = SerializarPointSaleDraft(draft)
            };
            // False means a row for this operation already exists. Its persisted hash is then
            // read, so the charge step can compare it with the new draft hash.
            bool insertada = await _dbHelper.TryInsertPointCheckoutAsync(fila);
            var solicitud = new PointCobroSolicitud
            {
                Importe = importe,
                FilaYaExistia = !insertada,
                DraftHashPersistido = insertada ? null : (await _dbHelper.GetPointCheckoutAsync(operationId))?.DraftHash,
                OperationId = operationId,
                Moneda = moneda,
                TerminalId = terminal,
                DraftHash = hash
            };
            // Point path: the reader is charged and, if no final answer arrives, the wait goes on
            // in the background.
            if (!esQr)
            {
                // The result carries whether to continue, whether it was approved, whether the
                // outcome is unknown, and whether it is waiting in the background.
                var resultadoPoint = await EjecutarCobroPointAsync(solicitud);
                // El cobro que todavía no se confirmó se sigue en segundo plano con su aviso, y la
                // venta queda registrada o su stock liberado cuando llega el resultado.
                if (resultadoPoint.EsperandoEnSegundoPlano
                    && PointBackgroundRunner.TryOwnTerminal(terminal, out var terminalOwnership)
                    && terminalOwnership != null)
                {
                    // The background follow-up holds the cart's database session, so it is not
                    // disposed while the charge is pending, even after the cart clears.
                    var (database, retention) = CartDatabaseSession.Retain(_dbHelper);
                    // Argentine formatting; 1234.5 is shown as "$ 1.234,50".
                    string importeTexto = "$ " + importe.ToString("N2", CultureInfo.GetCultureInfo("es-AR"));
                    var aviso = new PointEsperaWindow { Owner = Window.GetWindow(this) };
                    aviso.Actualizar(importeTexto, "Esperando el pago. Podés continuar con otra venta.", "Terminal: " + terminal);
                    // Cancelling from the notice only asks for cancellation. The background
                    // follow-up still decides the final result.
                    aviso.CancelarSolicitado += (_, _) =>
                    {
                        aviso.MarcarCancelacionSolicitada();
                        _ = SolicitarCancelacionPointSeguraAsync(operationId);
                    };
                    // Non-modal, so the user can start another sale while the charge is pending.
                    aviso.Show();
                    SeguirCobroPointEnSegundoPlano(fila, database, PointIntegrationFactory.Coordinator, draft,
                        UiReadContext.Capture(), null, retention, terminalOwnership, aviso, importeTexto, null);
                }
                // Returned even when it is waiting in the background; the caller then clears the
                // cart and keeps the stock with this operation.
                return resultadoPoint;
            }

            // Una fila Point cerrada sin venta deja lugar a la fila del QR bajo la misma operación.
            var resultado = await EjecutarCobroQrAsync(solicitud,
                MpQrPointSwitch.ReplacePointRow(_dbHelper, PointIntegrationFactory.Coordinator, operationId, fila));
            // El QR que sigue abierto se observa en segundo plano con su chip.
            if (resultado.EsperandoEnSegundoPlano)
                AsegurarObservadorQr(fila);
            // The QR result is returned the same way; an open QR charge is watched through its
            // chip.
            return resultado;
        }

        /// <summary>Encola el PDF del comprobante (fiscal o no) y su impresión.</summary>
        private void EncolarComprobanteVenta(RegistroVentaContexto registro)
        {
            // Reads only the saved context, so it runs after the sale id exists.
            var venta = registro.contextoVenta;
            // A PDF is fiscal only when an invoice was requested and ARCA answered OK. An invoice
            // still in the queue yields a non-fiscal PDF for now.
            bool fiscal = venta.emitirFactura && registro.afipResp?.Ok == true;
            var destino = FileHelpers.ResolveDestinoPdf(fiscal);
            // Without a usable folder, the sale stays recorded and only a snackbar asks to
            // regenerate the receipt from history.
            if (!destino.Success || string.IsNullOrWhiteSpace(destino.Path))
            {
                EnqueueSnackbar("La venta quedó registrada, pero no se pudo preparar el comprobante. Regeneralo desde Historial.");
                return;
            }

            // Example: "80" gives the 80 mm ticket; "210" or any other text falls to A4.
            registro.formatoPdf = venta.formatoElegido switch
            {
                "58" => PdfHelper.TicketFormato.T58,
                "80" => PdfHelper.TicketFormato.T80,
                _ => PdfHelper.TicketFormato.A4
            };
            // The file name carries the ticket id, for example ticket-A-15.pdf for ticket A-15.
            registro.pathPdfFinal = Path.Combine(destino.Path, $"ticket-{venta.ticketId}.pdf");
            // impTotalUSD is the Conv of the ARS total, so the receipt shows the same amount sent
            // to ARCA.
            decimal total = registro.impTotalUSD;
            if (fiscal)
            {
                // The fiscal job also carries the ARCA response, the receipt type and the padded
                // fiscal number.
                QueueFiscalPdfGeneration(new CobroFiscalPdfJob
                {
                    Afip = registro.afipResp,
                    DatosVenta = venta.datosClienteParaPdf,
                    Items = venta.itemsOriginalesParaPdfYCliente,
                    Total = total,
                    PathPdf = registro.pathPdfFinal,
                    CarpetaDestino = destino.Path,
                    FormatoPdf = registro.formatoPdf,
                    TipoCbte = (PdfHelper.TipoCbte)venta.dlg.TipoComprobanteAfipCodigo,
                    DescuentoGlobal = Conv(venta.descuentoGlobalAplicado),
                    RecargoGlobal = Conv(venta.recargoGlobalAplicado),
                    TicketId = venta.ticketId,
                    GenerarTicketCambio = venta.dlg.ImprimirTicketCambio,
                    Moneda = SaleCurrency,
                    Tasa = SaleRate,
                    Copias = venta.copias,
                    VentaId = venta.ventaId,
                    FechaVenta = venta.fechaVenta,
                    VendedorNombre = App.CurrentUser?.Username,
                    MostrarVendedor = venta.mostrarVendedorEnComprobante,
                    OperacionId = venta.ventaOperationId,
                    ItemsCount = venta.itemsReales.Count,
                    NumeroFiscal = $"{Settings.Default.PuntoVentaAfip:D4}-{registro.afipResp.NumeroCbteGenerado:D8}",
                    TipoComprobante = venta.dlg.TipoCbte,
                    ImprimirDespuesDeGenerar = venta.imprimir,
                    FormatoTicket = venta.formatoElegido
                });
                // Returns so a fiscal sale never queues the non-fiscal job as well.
                return;
            }

            // Same data as the fiscal job minus the ARCA fields.
            QueueNoFiscalPdfGeneration(new CobroNoFiscalPdfJob
            {
                Items = venta.itemsOriginalesParaPdfYCliente,
                DatosVenta = venta.datosClienteParaPdf,
                Total = total,
                PathPdf = registro.pathPdfFinal,
                CarpetaDestino = destino.Path,
                FormatoPdf = registro.formatoPdf,
                TicketId = venta.ticketId,
                Moneda = SaleCurrency,
                Tasa = SaleRate,
                DescuentoGlobal = Conv(venta.descuentoGlobalAplicado),
                RecargoGlobal = Conv(venta.recargoGlobalAplicado),
                Copias = venta.copias,
                GenerarTicketCambio = venta.dlg.ImprimirTicketCambio,
                VentaId = venta.ventaId,
                FechaVenta = venta.fechaVenta,
                VendedorNombre = App.CurrentUser?.Username,
                MostrarVendedor = venta.mostrarVendedorEnComprobante,
                OperacionId = venta.ventaOperationId,
                ItemsCount = venta.itemsReales.Count,
                FormatoTicket = venta.formatoElegido,
                ImprimirDespuesDeGenerar = venta.imprimir
            });
        }

        /// <summary>
        /// Merges the stock this session still holds with the lines saved in the pending-stock
        /// file by a session that closed early. A product in both keeps the larger quantity, so
        /// the same reservation is never given back twice; products that no longer exist are
        /// dropped, because releasing them would fail the whole batch.
        /// </summary>
        internal static async Task<List<(int ProductoId, decimal Cantidad)>> ConsolidarStockPendienteAsync(
            IDatabaseHelper dbHelper,
            IEnumerable<(int ProductId, decimal Quantity)> itemsArchivo,
            CancellationToken cancellationToken = default)
        {
            // The database is needed below to check that each product still exists.
            if (dbHelper == null) throw new ArgumentNullException(nameof(dbHelper));
            // Stock this session still holds, read from memory.
            var enMemoria = await ObtenerStockPendienteAsync(cancellationToken).ConfigureAwait(false);
            // In-memory lines are summed per product: two lines of product 5 with 1 and 2 become
            // 3.
            var consolidado = enMemoria
                .GroupBy(p => p.ProductoId)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.Cantidad));
            // Non-positive ids and quantities from the file are ignored before grouping.
            foreach (var grupo in (itemsArchivo ?? Enumerable.Empty<(int ProductId, decimal Quantity)>())
                         .Where(p => p.ProductId > 0 && p.Quantity > 0m)
                         .GroupBy(p => p.ProductId))
            {
                var cantidadArchivo = PesoHelper.AjustarAPeso(grupo.Sum(p => p.Quantity));
                // The larger quantity wins rather than the sum. Memory 3 and file 2 give 3; no
                // memory entry and file 2 give 2.
                consolidado[grupo.Key] = Math.Max(consolidado.GetValueOrDefault(grupo.Key), cantidadArchivo);
            }

            var resultado = new List<(int ProductoId, decimal Cantidad)>();
            foreach (var (productoId, cantidad) in consolidado)
            {
                // Entries of zero or below are skipped.
                if (cantidad <= 0m) continue;
                // One existence query per product; a missing product is logged and left out.
                if (!await dbHelper.ExisteProductoAsync(productoId, cancellationToken).ConfigureAwait(false))
                {
                    AppLog.Advertencia("Ventas", "ConsolidarStockPendiente",
                        "Se descartó stock pendiente de un producto que ya no existe.", "OMITIDO",
                        entidad: "Producto", entidadId: productoId.ToString(CultureInfo.InvariantCulture));
                    continue;
                }
                // Each quantity is adjusted to weight precision again before it is returned.
                resultado.Add((productoId, PesoHelper.AjustarAPeso(cantidad)));
            }

            return resultado;
        }

        /// <summary>Registers cloud carts that an earlier session left reserved.</summary>
        internal static void AddPendingCloudCartIds(IEnumerable<string> cartIds)
        {
            // The set itself is the lock, so concurrent callers add one at a time.
            lock (_pendingCloudCartIdsArchivo)
            {
                // A null sequence adds nothing.
                foreach (var id in cartIds ?? Enumerable.Empty<string>())
                {
                    // Blank ids are skipped and the rest trimmed. The ordinal HashSet collapses
                    // duplicates, so " c1" and "c1" end up as one entry.
                    if (!string.IsNullOrWhiteSpace(id))
                        _pendingCloudCartIdsArchivo.Add(id.Trim());
                }
            }
        }

        /// <summary>
        /// Raising the quantity of a variant line beyond that variant's own stock spreads the
        /// extra over its sibling rows (same article, size and colour) the way adding does.
        /// NoAplica leaves the edit to the plain reservation; Rechazado restores the line.
        /// </summary>
        private async Task<AjusteCantidadResultado> TryAjustarCantidadConFifoAsync(VentaItemViewModel itemVm, decimal nuevaCantidad, TextBox? tb)
        {
            // The product behind the line supplies its own stock and the variant keys used below.
            var producto = itemVm.ProductoOriginal;
            // The increase is measured against _cantidadOriginal and rounded to weight precision.
            var delta = PesoHelper.AjustarAPeso(nuevaCantidad - _cantidadOriginal);
            // Example: from 2 to 5 gives delta 3. If the variant has 4 in stock, 3 <= 4, so the
            // plain reservation handles it; a decrease never gets here.
            if (delta <= 0m || !EsVarianteParaFifo(producto) || delta <= producto.Cantidad)
                return AjusteCantidadResultado.NoAplica;

            // Only sibling variants with stock are fetched, keyed by barcode, article, brand,
            // category, size and colour; parent rows that have variants are dropped.
            var variantes = ExcluirPadresConVariantes(await _dbHelper.GetVariantesAsync(
                producto.CodigoBarra,
                producto.Articulo, producto.Marca, producto.Categoria,
                producto.Talle, producto.Color,
                soloConStock: true));
            // With no sibling row holding stock the edit stays a plain reservation on this line.
            if (!variantes.Any(v => v.Id != producto.Id))
                return AjusteCantidadResultado.NoAplica;

            // Spreads the whole delta over the variants FIFO with this product's tolerance and the
            // line's price list; it returns the quantity actually added.
            var agregado = await AgregarProductoFIFOAsync(
                variantes, delta, ObtenerToleranciaEfectiva(producto), producto.Articulo, true, itemVm.ListaPrecioId);
            // Nothing added means the extra could not be placed anywhere, so the line goes back to
            // its earlier quantity.
            if (agregado <= 0m)
            {
                RestaurarCantidadOriginal(itemVm, tb);
                return AjusteCantidadResultado.Rechazado;
            }

            // Rewrites the edit box so it shows the line's quantity after the FIFO add.
            if (tb is not null)
                tb.Text = FormatCantidadEditable(itemVm, itemVm.Cantidad);
            // Totals change because new sibling lines may have been added.
            NotifyTotalChanged();
            return AjusteCantidadResultado.Aplicado;
        }
        private void GuardarEstadoPointCache(PointStatusDto status)
        {
            // A null status clears the cache; otherwise the terminal id is reduced to whether one
            // is set.
            _pointEstadoCache = status == null
                ? null
                : new PointEstadoCache(status.Enabled, status.Linked, status.CanCharge,
                    !string.IsNullOrWhiteSpace(status.TerminalId), status.QrEnabled, status.AccountCurrency);
        }

        // El QR va a la cuenta de Mercado Pago segun el pais del tenant: UYU en UY, ARS en AR.
        // Si el pais cambio despues del ultimo refresco, la cuenta vigente suele ser la otra moneda —
        // mostrarla, porque es el dato que se le informa al cliente junto con el QR.
        internal static string DescribirDiscrepanciaCuentaQr(string monedaCuenta)
        {
            // The expected currency follows the tenant region: UYU for Uruguay, ARS otherwise.
            string esperada = MpQrCheckoutRules.CurrencyFor(BusinessRegion.IsUruguay);
            // Null means no mismatch, so nothing extra is shown next to the QR.
            if (!MpQrCheckoutRules.IsAccountCurrencyMismatch(monedaCuenta, esperada))
            {
                return null;
            }
            // The account currency is trimmed and uppercased before it goes into the description.
            return MpQrCheckoutRules.DescribeAccountCurrencyMismatch(monedaCuenta.Trim().ToUpperInvariant(), esperada);
        }
        // Porcion del pago saldada con Point, por nombre de metodo.
        internal static decimal CalcularPointPorcion(
            IEnumerable<(string NombreMetodo, decimal Monto)> pagos, string metodoPoint)
        {
            // A null list means nothing is paid with Point.
            if (pagos == null)
            {
                return 0m;
            }
            // Method names are trimmed and compared without case, and a null name counts as empty.
            // With ("Point ", 300), ("Efectivo", 200) and ("point", 100), method "Point" gives
            // 400.
            return pagos
                .Where(pago => string.Equals((pago.NombreMetodo ?? string.Empty).Trim(), metodoPoint,
                    StringComparison.OrdinalIgnoreCase))
                .Sum(pago => pago.Monto);
        }
        internal static string ConstruirPointOperationId(bool esConversionRemito, long? remitoId, string ventaOperationId, string overrideId)
        {
            // A remito conversion with a positive id wins over any override, so a retried charge
            // for the same remito lands on the same row.
            if (esConversionRemito && remitoId.HasValue && remitoId.Value > 0)
            {
                return $"point-remito-{remitoId.Value}";
            }
            // The override is trimmed; a blank one falls through.
            if (!string.IsNullOrWhiteSpace(overrideId))
            {
                return overrideId.Trim();
            }
            // Otherwise the sale operation id itself is the Point operation id.
            return ventaOperationId;
        }
        /// <summary>
        /// Passes null items and cash session, which the hash turns into empty fields, so the
        /// material ends with two empty "|" fields.
        /// </summary>
        internal static string CalcularPointDraftHash(decimal importe, string moneda, string terminalId, decimal totalVenta, string metodoPagoDb)
            => CalcularPointDraftHashEconomico(importe, moneda, terminalId, totalVenta, metodoPagoDb, null, null);
        /// <summary>
        /// Amounts use invariant "0.##" text and the currency is trimmed and uppercased. A total of
        /// 1500.50 in " ars" therefore hashes the same as 1500.5 in "ARS".
        /// </summary>
        internal static string CalcularPointDraftHashEconomico(
            decimal importe, string moneda, string terminalId, decimal totalVenta, string metodoPagoDb,
            string itemsMaterial, string cajaMaterial)
            => CalcularSha256Hex(string.Join("|",
                importe.ToString("0.##", CultureInfo.InvariantCulture),
                (moneda ?? string.Empty).Trim().ToUpperInvariant(),
                (terminalId ?? string.Empty).Trim(),
                totalVenta.ToString("0.##", CultureInfo.InvariantCulture),
                metodoPagoDb ?? string.Empty,
                itemsMaterial ?? string.Empty,
                cajaMaterial ?? string.Empty));
        /// <summary>
        /// Hashes the economic hash, then "|cliente|", then the client material.
        /// </summary>
        internal static string CalcularPointDraftHashCompleto(string hashEconomico, string clienteMaterial)
            => CalcularSha256Hex((hashEconomico ?? string.Empty) + "|cliente|" + (clienteMaterial ?? string.Empty));
        /// <summary>
        /// Returns 64 lowercase hex characters; null material is hashed as empty text.
        /// </summary>
        internal static string CalcularSha256Hex(string material)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(material ?? string.Empty));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        /// <summary>
        /// Fields are joined with "~" and lines with ";"; quantities keep four decimals. A line of
        /// product 12, 1.5 units, price 100, rate 21, IVA 31.5, size M, colour Rojo gives
        /// "12~1.5~100~21~31.5~M~Rojo".
        /// </summary>
        internal static string ConstruirMaterialItemsPoint(IEnumerable<sistemaStock.Models.VentaItemInsertRequest> items)
        {
            if (items == null)
            {
                return string.Empty;
            }
            return string.Join(";", items.Select(item => string.Join("~",
                item.ProductoId.ToString(CultureInfo.InvariantCulture),
                item.Cantidad.ToString("0.####", CultureInfo.InvariantCulture),
                item.PrecioVentaUnitario.ToString("0.##", CultureInfo.InvariantCulture),
                item.AlicuotaIvaAplicada.ToString("0.##", CultureInfo.InvariantCulture),
                item.MontoIvaItem.ToString("0.##", CultureInfo.InvariantCulture),
                item.Talle ?? string.Empty,
                item.Color ?? string.Empty)));
        }
        /// <summary>
        /// A missing client is written as "-", so "no client" differs from every real id.
        /// </summary>
        internal static string ConstruirMaterialClientePoint(int? clienteId, int tipoDoc, long nroDoc, string razonSocial, int condIvaCodigo)
            => string.Join("|",
                clienteId?.ToString(CultureInfo.InvariantCulture) ?? "-",
                tipoDoc.ToString(CultureInfo.InvariantCulture),
                nroDoc.ToString(CultureInfo.InvariantCulture),
                razonSocial ?? string.Empty,
                condIvaCodigo.ToString(CultureInfo.InvariantCulture));
        /// <summary>
        /// Compared as literal strings without case, not through the state constants above.
        /// </summary>
        internal static bool EsPointEstadoNegativoTerminal(string estado)
            => string.Equals(estado, "Rejected", StringComparison.OrdinalIgnoreCase)
               || string.Equals(estado, "Canceled", StringComparison.OrdinalIgnoreCase)
               || string.Equals(estado, "Expired", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The approved family: Approved, ApprovedPendingPersistence and Persisted, matched without
        /// case.
        /// </summary>
        internal static bool EsPointEstadoAprobadoFamilia(string estado)
            => string.Equals(estado, PointEstadoAprobado, StringComparison.OrdinalIgnoreCase)
               || string.Equals(estado, PointEstadoAprobadoPendientePersistencia, StringComparison.OrdinalIgnoreCase)
               || string.Equals(estado, PointEstadoRegistrado, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Terminal means approved or negative; Prepared, Unknown and any other text are not
        /// terminal.
        /// </summary>
        internal static bool EsPointEstadoTerminal(string estado)
            => EsPointEstadoAprobadoFamilia(estado) || EsPointEstadoNegativoTerminal(estado);
        // True cuando el estado registrado ocupa la terminal Point: mientras esto sea cierto el servicio rechaza abrir otro cobro en la MISMA terminal.
        // An unrecognised value STAYS blocking (fail-closed).
        internal static bool PointEstadoRetieneReserva(string estado)
        {
            // An empty state holds no reservation.
            if (string.IsNullOrWhiteSpace(estado))
            {
                return false;
            }
            // Parsed without case. A parsed phase answers through BlocksNewCharge; text that does
            // not parse counts as blocking.
            return Enum.TryParse(estado, ignoreCase: true, out PointCheckoutPhase phase)
                ? phase.BlocksNewCharge()
                : true;
        }
        /// <summary>
        /// Returns null when a pending charge may be resumed; otherwise it returns the message for
        /// the first check that fails, in the order below.
        /// </summary>
        internal static string ValidarReanudacionPoint(
            string estadoJournal, decimal? montoJournal, string monedaJournal,
            bool contextChanged, decimal montoFila, string monedaFila)
        {
            // A charge from another data context is refused before its state is even looked at.
            if (contextChanged)
            {
                return "El cobro Point pertenece a otro contexto de datos (otra base o instalación) y no se aplicará en esta. No vuelvas a cobrar: resolvelo desde la instalación original.";
            }
            // Without a journal state, approval cannot be verified, so nothing is registered.
            if (string.IsNullOrWhiteSpace(estadoJournal))
            {
                return "No hay registro del cobro en el servicio de Point: no se puede completar el registro sin verificar la aprobación. No vuelvas a cobrar; consultá el estado en Mercado Pago.";
            }
            string estado = estadoJournal.Trim();
            // Persisted with no sale found is left for manual review instead of registering it
            // again.
            if (string.Equals(estado, PointEstadoRegistrado, StringComparison.OrdinalIgnoreCase))
            {
                return "El servicio ya marca este cobro como registrado y no encontramos su venta asociada: revisalo manualmente antes de registrar nada.";
            }
            // Any state outside the approved family, such as Rejected or Prepared, blocks
            // resuming.
            if (!EsPointEstadoAprobadoFamilia(estado))
            {
                return $"El cobro Point no está aprobado (estado actual: {estado}). No se registró ninguna venta: resolvelo desde la ventana de operaciones Point.";
            }
            // The amount must be positive and equal to the row's. Decimal equality ignores scale,
            // so 1000.00 matches 1000, but 999.99 does not.
            if (!montoJournal.HasValue || montoJournal.Value <= 0m || montoJournal.Value != montoFila)
            {
                return "El importe registrado por el servicio no coincide con el borrador local. No se registró ninguna venta: verificá el cobro en Mercado Pago antes de continuar.";
            }
            // Currencies are trimmed and compared without case; a null row currency counts as
            // empty and never matches.
            if (string.IsNullOrWhiteSpace(monedaJournal)
                || !string.Equals(monedaJournal.Trim(), (monedaFila ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return "La moneda registrada por el servicio no coincide con el borrador local. No se registró ninguna venta: verificá el cobro en Mercado Pago antes de continuar.";
            }
            return null;
        }
        /// <summary>
        /// Serialised with the default JsonSerializer options, matching the deserialiser below.
        /// </summary>
        internal static string SerializarPointSaleDraft(PointSaleDraft draft)
            => JsonSerializer.Serialize(draft);
        /// <summary>
        /// Blank text or any deserialisation error gives null, so callers cannot tell a broken
        /// draft from a missing one.
        /// </summary>
        internal static PointSaleDraft DeserializarPointSaleDraft(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<PointSaleDraft>(json);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Deshace lo que un agregado FIFO ya sumó al carrito cuando no se pudo reservar el stock:
        /// resta a cada línea lo agregado (devolviendo el stock visible) y quita la que queda en cero.
        /// </summary>
        private void RevertItemsAgregados(
            List<(VentaItemViewModel Item, decimal Agregado)> itemsAgregados,
            (VentaItemViewModel Item, decimal Agregado)? itemTolerancia)
        {
            // Works on a copy, so the caller's list is not changed. The tolerance line goes last
            // and is therefore undone first.
            var aRevertir = new List<(VentaItemViewModel Item, decimal Agregado)>(itemsAgregados);
            if (itemTolerancia is { } tolerancia)
                aRevertir.Add(tolerancia);

            // Walks backwards, so the latest addition is undone first.
            for (int i = aRevertir.Count - 1; i >= 0; i--)
            {
                var (item, agregado) = aRevertir[i];
                // Null entries and amounts of zero or less are skipped.
                if (item is null || agregado <= 0m)
                    continue;

                // The added amount goes back to the product's visible stock.
                item.ProductoOriginal.Cantidad = PesoHelper.AjustarAPeso(item.ProductoOriginal.Cantidad + agregado);
                // Example: a line of 3 with 2 added keeps 1; with 3 added it reaches 0 and is
                // removed.
                var restante = PesoHelper.AjustarAPeso(item.Cantidad - agregado);
                if (restante <= 0m)
                    _carrito.Remove(item);
                else
                    item.Cantidad = restante;
            }

            // Totals are refreshed once, after every line is reverted.
            NotifyTotalChanged();
        }

        // Clave de moneda de los totales de caja: vacía cuenta como "PES"; si no, recortada y en mayúsculas.
        private static string NormalizarMoneda(string? moneda)
            => string.IsNullOrWhiteSpace(moneda) ? "PES" : moneda.Trim().ToUpperInvariant();

        // Solo "PES" y el codigo de la moneda del pais se normalizan; cualquier otra moneda devuelve null.
        internal static string NormalizarMonedaParaPoint(string moneda)
            => (moneda ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "PES" or "ARS" => "ARS",
                _ => null,
            };
        /// <summary>
        /// Outside Uruguay, the Point rule applies (PES or ARS gives ARS). In Uruguay, PES or UYU
        /// gives UYU and anything else, ARS included, gives null.
        /// </summary>
        internal static string NormalizarMonedaParaMercadoPago(string moneda, bool esUruguay)
        {
            if (!esUruguay)
            {
                return NormalizarMonedaParaPoint(moneda);
            }
            return (moneda ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "PES" or "UYU" => "UYU",
                _ => null,
            };
        }
        private static readonly ConcurrentDictionary<string, PointCheckoutPhase> UltimaFaseRegistrada =
            new ConcurrentDictionary<string, PointCheckoutPhase>(StringComparer.Ordinal);
        private static readonly Dictionary<string, CloudCartStockState> QrStockRetenido =
            new Dictionary<string, CloudCartStockState>(StringComparer.Ordinal);
        internal static readonly ObservableCollection<MpQrChipViewModel> QrChips =
            new ObservableCollection<MpQrChipViewModel>();
        private static DispatcherTimer _qrChipTimer = null;
        private static readonly TimeSpan QrEsperaFondoMaxima = TimeSpan.FromMinutes(15);
        private NotifyCollectionChangedEventHandler _qrChipsCambio;
        private PointVentasPorRetomarFlujo _ventasPointPorRetomar;

        private readonly IDatabaseHelper _dbHelper;
        private readonly IGeminiService _geminiService;
        private readonly IAfipService _afipService;
        private readonly AfipSettings _cfgAfip;
        private readonly PermissionService _permissionService;
        private readonly ConnectionMonitor _connectionMonitor;
        private readonly ProductEventService _productEventService;
        private readonly ScaleLabelBarcodeProfileService _scaleLabelBarcodeProfileService;

        /// <summary>
        /// Returns the database unchanged unless its cloud offline runtime is enabled. In that case
        /// it is bound to a session the factory below supplies.
        /// </summary>
        private static IDatabaseHelper BindCartDatabase(IDatabaseHelper database)
        {
            CloudOfflineRuntimeService runtime = CloudOfflineHybridDatabaseHelper.GetRuntime(database);
            if (runtime?.Enabled != true)
            {
                return database;
            }
            // The factory runs under the lock: an ended session is dropped and a new one created,
            // so every bind shares the one live session.
            return CartDatabaseSession.Bind(database, () =>
            {
                lock (CartDatabaseSessionLock)
                {
                    if (_cartDatabaseSession?.IsEnded == true)
                    {
                        _cartDatabaseSession = null;
                    }
                    if (_cartDatabaseSession == null)
                    {
                        // The new session receives CartHoldsNoLocalState, so it can ask whether
                        // the cart still holds anything.
                        _cartDatabaseSession = new CartDatabaseSession(runtime, CartHoldsNoLocalState);
                    }
                    return _cartDatabaseSession;
                }
            });
        }

        private static void ResetCartDatabaseSessionIfEmpty()
        {
            // Never while an operation is alive — the whole point of the session.
            if (CheckoutGate.IsBusy || !CartHoldsNoLocalState())
            {
                // Leaves the session alone while the gate is busy or the cart still holds lines, a
                // parked cart, a pending release or an open selector.
                return;
            }
            // Disposing under the same lock as the factory keeps a bind from handing out the
            // session while it is being disposed.
            lock (CartDatabaseSessionLock)
            {
                _cartDatabaseSession?.Dispose();
                _cartDatabaseSession = null;
            }
        }

        /// <summary>
        /// True only when no checkout is active, the shared and parked carts are empty, neither
        /// cloud state has a pending release, and no selector is open.
        /// </summary>
        private static bool CartHoldsNoLocalState()
            => !CheckoutGate.IsCheckoutActive
                && _sharedCarrito.Count == 0
                && (_carritoEnEspera?.Count ?? 0) == 0
                && !_cloudCartStock.HasPendingRelease
                && _cloudCartStockEnEspera?.HasPendingRelease != true
                && Volatile.Read(ref _openProductSelectors) == 0;

        /// <summary>
        /// The returned object is the hold; callers dispose it when the selector closes.
        /// </summary>
        internal static IDisposable HoldCartSessionForSelector()
        {
            Interlocked.Increment(ref _openProductSelectors);
            return new SelectorCartSessionHold();
        }

        /// <summary>
        /// Holds the session for the whole awaited add, so it cannot be reset between the
        /// selector's choice and the stock reservation.
        /// </summary>
        internal static async Task<T> AgregarConSesionDelSelectorAsync<T>(Func<Task<T>> agregar)
        {
            using IDisposable hold = HoldCartSessionForSelector();
            return await agregar();
        }

        /// <summary>
        /// Static with a two-second timeout, so every instance reuses one client.
        /// </summary>
        private static readonly HttpClient _afipPingClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        private NotaAfip _notaCreditoAplicada = null;
        private const string SaldoAFavorLabel = "Saldo a favor";
        private const string AjusteDescuentoLabel = "Descuento general";
        private const string AjusteRecargoLabel = "Recargo general";

        #region Contador de Tickets
        private int _ticketSeries = 0;
        private int _ticketNumber = 0;

        #endregion

        private bool _procesandoAtajoFuncion = false;
        private bool _cobroEnCurso = false;
        private bool _runtimeBindingsActive = false;
        private static bool _setupPanelCerradoEnSesion = false;
        private bool _setupPermisosCargados = false;
        private bool _setupPuedeDatosNoFiscales = false;
        private bool _setupPuedeImpresora = false;
        private bool _setupPuedeIntegraciones = false;
        private int _setupPanelEnCurso = 0;
        private bool _isIngresoMultipleBusy = false;
        private CancellationTokenSource _abrirIngresoMultipleCts = null;

        private bool _cargandoListasPrecios;
        private bool _aplicandoListaPrecioATodos;
        private ListaPrecio _listaPrecioSeleccionada;
        private bool _aplicarListaPrecioATodos;

        private static ObservableCollection<VentaItemViewModel> _carritoEnEspera = null;
        private static Cliente _clientePresupuestoEnEspera;
        private bool _restaurandoPresupuesto;
        private static bool _sharedCarritoModoPresupuesto;
        private static bool _sharedCarritoModoRemito;
        private static bool _sharedCarritoConversionRemito;
        private static Cliente _sharedClientePresupuesto;
        private static bool _hayVentaEnEspera = false;

        private Remito _remitoEnConversion;
        private bool _preparandoConversionRemito;
        private string _monedaAnteriorConversionRemito;
        private decimal _cotizacionAnteriorConversionRemito;
        private decimal _descuentoAnteriorConversionRemito;
        private Cliente _clienteAnteriorConversionRemito;
        private NotaAfip _notaAnteriorConversionRemito;
        private bool _conversionRemitoResultadoIncierto;
        private bool _ventaResultadoIncierto;

        private bool _showSnackbar;
        private bool _estaGenerandoComprobante;

        private bool _ventasRailCompact;
        private bool _ventasRailPrefersCompact;
        private bool _ventasRailNarrow;
        private const double VentasRailAutoCompactBelow = 860;
        private const double VentasRailDefaultWidth = 250;
        private const double VentasRailMinimumWidth = 190;
        private const double VentasRailMaximumWidth = 360;
        private const double VentasRailCompactWidth = 64;

        private decimal _cantidadOriginal;
        private ConfirmarVentaPrefill _prefillReaperturaCobro;
        private ConfirmarVentaPrefill _prefillAplicarEnCobro;

        #region Operación Eliminar Producto
        /// <summary>
        /// Routed commands owned by Ventas, for opening the product picker and its scale variant.
        /// </summary>
        public static readonly RoutedCommand AbrirAgregarProductoCmd =
    new RoutedCommand(nameof(AbrirAgregarProductoCmd), typeof(Ventas));
        public static readonly RoutedCommand AbrirAgregarProductoBalanzaCmd =
            new RoutedCommand(nameof(AbrirAgregarProductoBalanzaCmd), typeof(Ventas));
        /// <summary>
        /// Pausa máxima entre caracteres durante ráfaga de teclas rápidas.
        /// La mayoría de pistolas láser escribe cada dígito con ~30-80ms.
        /// 300ms cubre holgadamente teclados suaves y deja margen para keymaps con delay extra.
        /// </summary>
        private const int SCAN_INTERCHAR_RESET_MS = 300;

        /// <summary>
        /// Cuánto espera el buffer después del ÚLTIMO caracter antes de disparar el escaneo.
        /// </summary>
        private const int SCAN_COMPLETION_IDLE_MS = 420;

        /// <summary>
        /// Fires after the idle time that follows the last scanned character, which completes the
        /// scan.
        /// </summary>
        private readonly DispatcherTimer _scanCompletionTimer;

        private DispatcherTimer _globalScanTimer;
        private bool _globalScanCaptureActive = false;
        private string _cantidadEscaneoPendiente;
        /// <summary>
        /// Millisecond durations: 10 s for the quantity help and 4 s for a pending scan quantity.
        /// </summary>
        private const int AYUDA_CANTIDAD_MS = 10000;
        private const int CANTIDAD_ESCANEO_PENDIENTE_MS = 4000;

        /// <summary>
        /// Standard Win32 message identifiers for character, key-down and system key-down messages.
        /// </summary>
        private const int WM_CHAR = 0x0102;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

        // Virtual-key codes.
        private const int VK_BACK = 0x08;
        /// <summary>
        /// Standard Win32 virtual-key codes for Enter, Escape, numeric-pad multiply and add, and
        /// the main-keyboard plus key.
        /// </summary>
        private const int VK_RETURN = 0x0D;
        private const int VK_ESCAPE = 0x1B;
        private const int VK_MULTIPLY = 0x6A;
        private const int VK_ADD = 0x6B;
        private const int VK_OEM_PLUS = 0xBB;

        #endregion
        #region Balanza IoS
        /// <summary>
        /// Scale access used by the scale features of this screen.
        /// </summary>
        private readonly ScaleService _scaleService;

        // Cancelación del polling de auto-pesaje.
        private CancellationTokenSource _autoBalanzaCts = null;
        #endregion
    }
}
