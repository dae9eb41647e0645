/*
 * Handles the checkout side of the sales screen: putting the cart on hold and getting it back,
 * charging, checking whether a sale was saved after a lost connection, changing currency and
 * editing prices. Each cart-changing action first takes CheckoutGate.TryBeginMutation, and
 * charging takes TryBeginCheckout. When the gate returns null the action ends, so these steps
 * never overlap on the shared cart. The methods share _carrito, the hold fields (_carritoEnEspera,
 * _cloudCartStockEnEspera, _clientePresupuestoEnEspera), _cloudCartStock and the charge flags.
 * Price changes from the edit dialog and from the app-wide price event both reach
 * ActualizarPrecioEnCarritoAsync on the dispatcher.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Application = System.Windows.Application;
using MessageBox = sistemaStock.Helpers.CustomMessageBox;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Works as a toggle on HayVentaEnEspera. If a held sale exists, it returns stock for the
        /// current cart, clears the cart and restores the held cart. If none exists, it moves the
        /// current cart into the hold slot and starts an empty cart.
        /// </summary>
        private async Task ToggleEsperaAsync(object parameter)
        {
            using IDisposable? cartMutation = CheckoutGate.TryBeginMutation();
            // A null gate means another cart or checkout operation holds the cart. The toggle is
            // dropped without a message, while a refused checkout does show a snackbar.
            if (cartMutation is null)
            {
                return;
            }

            // The conversion check runs before the permission query, so no permission lookup
            // happens while a conversion blocks changes.
            if (RechazarMutacionDuranteConversion()) return;

            if (!await _permissionService.HasPermissionAsync("Ventas.PonerEnEspera"))
            {
                Msg("No tenés permiso para poner en espera.", "Acceso Denegado", MessageBoxImage.Warning);

                AppLog.Advertencia("Ventas", "VentaEnEspera", "Acceso denegado para poner en espera.", "FALLA");
                return;
            }

            // NO se puede poner en espera el modo presupuesto
            if (ModoPresupuestoActivo)
            {
                Msg("El modo presupuesto no se puede poner en espera. Finalizalo o salí del modo presupuesto.",
                    "Presupuesto", MessageBoxImage.Information);
                return;
            }

            if (_remitoEnConversion != null)
            {
                Msg("La conversión del remito no se puede poner en espera. Confirmala o vaciá el carrito.",
                    "Conversión", MessageBoxImage.Information);
                return;
            }

            // Restore branch. The held cart only comes back after the current cart's stock has
            // been handed back.
            if (HayVentaEnEspera)
            {
                // The flag can be true while no cart is stored. In that case the else branch only
                // clears the flag.
                if (_carritoEnEspera != null) {
                    if (_carrito.Any()) {
                        // Answering No leaves both the current cart and the held cart untouched.
                        if (MessageBox.Show("Tenés items en el carrito actual.\n¿Deseas descartarlos para recuperar la venta en espera?",
                            "Recuperar Venta en Espera", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) return;

                        // Groups current lines by product id and sums their quantities, skipping
                        // lines with id 0 or below and lines with zero or negative quantity. For
                        // example, two lines of product 7 with quantities 2 and 3 give one entry
                        // (7, 5).
                        var devoluciones = _carrito.Where(vm => vm.VentaItemProductoId > 0 && vm.Cantidad > 0)
                            .GroupBy(vm => vm.VentaItemProductoId)
                            .Select(g => (Id: g.Key, Cant: g.Sum(vm => vm.Cantidad)))
                            .ToList();
                        try
                        {
                            if (devoluciones.Count > 0)
                            {
                                // There are two return paths. The buffered local reservation is
                                // updated per product; otherwise the database stock is updated in
                                // one batch and read back.
                                if (UsesBufferedLocalCartStock())
                                {
                                    foreach (var devolucion in devoluciones)
                                    {
                                        // The first cart line of that product supplies the product
                                        // object for the reservation call. The group came from
                                        // this cart, so a match exists.
                                        var productoDestino = _carrito
                                            .First(vm => vm.VentaItemProductoId == devolucion.Id)
                                            .ProductoOriginal;
                                        // The new reservation amount is written to every line of
                                        // the same product, so duplicate lines agree.
                                        var nuevaReserva = await UpdateCartStockReservationAsync(productoDestino, devolucion.Cant);
                                        foreach (var itemDestino in _carrito
                                            .Where(vm => vm.VentaItemProductoId == devolucion.Id))
                                            itemDestino.ProductoOriginal.Cantidad = nuevaReserva;
                                    }
                                }
                                else
                                {
                                    // Every grouped return is sent in one call before any stock is
                                    // read back.
                                    await UpdateCartStocksAsync(devoluciones.Select(
                                        d => (d.Id, d.Cant)));
                                    foreach (var devolucion in devoluciones) {
                                        // Priorizar consulta de BD para validar que sea el stock que realmente tenemos
                                        decimal stockReal = await _dbHelper.GetStockAsync(devolucion.Id);
                                        foreach (var item in _carrito.Where(vm => vm.VentaItemProductoId == devolucion.Id))
                                            item.ProductoOriginal.Cantidad = stockReal;
                                    }
                                    // Tells the rest of the app that stock levels moved, but only
                                    // on the database path.
                                    App.RaiseStockLevelsChanged();
                                }
                            }
                        // The cart is cleared only after every return succeeded. If a step throws,
                        // the catch keeps the current cart and aborts the restore.
                        _carrito.Clear();
                        // The client saved with the held sale becomes the shared budget client
                        // again, and the hold slot is emptied.
                        _sharedClientePresupuesto = _clientePresupuestoEnEspera;
                        _clientePresupuestoEnEspera = null;
                        // The product cache is dropped because stock values just changed.
                        _geminiService?.InvalidateProductCache();
                        }
                        catch (Exception ex)
                        {
                            Msg("No se pudieron descartar los artículos actuales porque falló la devolución de stock.",
                                "Recuperar Venta en Espera", MessageBoxImage.Error);
                            AppLog.Error("Ventas", "VentaEnEspera",
                                "Error al devolver stock al recuperar venta en espera.", ex, "FALLA");
                            return;
                        }
                    }

                    // The existing _carrito collection is refilled item by item rather than
                    // replaced, so its identity stays the same.
                    foreach (var item in _carritoEnEspera) {
                        _carrito.Add(item);
                    }
                    // The empty cart's cloud stock state is disposed. The held state takes its
                    // place, or a fresh one when none was kept.
                    _cloudCartStock.Dispose();
                    _cloudCartStock = _cloudCartStockEnEspera
                        ?? new CloudCartStockState();
                    _cloudCartStockEnEspera = null;
                    _carritoEnEspera = null;
                    HayVentaEnEspera = false;
                    // The manual discount is cleared on restore, as it is when a sale is put on
                    // hold.
                    _descuento = 0;
                    NotifyTotalChanged();
                    AppLog.Info("Ventas", "VentaEnEspera", "Venta recuperada desde espera.", "OK");
                }
                else 
                {
                    HayVentaEnEspera = false;
                }
            }
            else
            {
                // An empty cart cannot be put on hold.
                if (!_carrito.Any()) {
                    Msg("El carrito actual está vacío, nada que poner en espera.", "Carrito Vacío", MessageBoxImage.Information);
                    AppLog.Advertencia("Ventas", "VentaEnEspera", "Carrito vacio, no se puede poner en espera.", "FALLA");
                    return;
                }

                // Copies the items into a new collection, so clearing _carrito below does not
                // empty the held sale.
                _carritoEnEspera = new System.Collections.ObjectModel.ObservableCollection<VentaItemViewModel>(_carrito);
                // The cloud stock state moves with the held cart and the new cart gets a fresh
                // state. No stock is returned when holding, so held items keep what they reserved.
                _cloudCartStockEnEspera = _cloudCartStock;
                _cloudCartStock = new CloudCartStockState();

                // Guardar el cliente presupuesto junto con el carrito en espera
                _clientePresupuestoEnEspera = _sharedClientePresupuesto;

                _carrito.Clear();
                _descuento = 0; // Reset any manual discount when putting on hold

                HayVentaEnEspera = true;
                NotifyTotalChanged();
                AppLog.Info("Ventas", "VentaEnEspera", "Venta puesta en espera.", "OK", extra: new Dictionary<string, string>
                {
                    ["Items"] = _carritoEnEspera.Count.ToString()
                });
            }
        }
        // Aplica descuento, prepara el modelo y guarda en una sola operación.
        private async Task CobrarVentaAsync()
        {
            // Open grid edits are committed first. If that cannot be done, the charge is not
            // started, so a half-edited row is never charged.
            if (!DataGridEditDismissBehavior.FinalizePendingEditsSafely(dgVentas))
            {
                return;
            }

            // Exclusión atómica sobre el carrito compartido de la instancia única.
            using IDisposable? checkout = CheckoutGate.TryBeginCheckout();
            // Unlike cart mutations, a refused checkout tells the user through a snackbar and a
            // log entry.
            if (checkout is null)
            {
                AppLog.Info("Ventas", "CobroEsperaCarrito",
                    "Todavía está terminando una operación del carrito; no se inició otro cobro.", "PENDIENTE");
                EnqueueSnackbar("Esperá a que termine la carga o edición del carrito antes de cobrar.");
                return;
            }

            // An unresolved earlier sale blocks a new charge until the user checks the history.
            // This avoids charging the same cart twice.
            if (_ventaResultadoIncierto)
            {
                Msg("La venta anterior tiene un resultado pendiente de verificar. Revisá Historial antes de repetir el cobro.",
                    "Resultado por verificar", MessageBoxImage.Warning);
                return;
            }

            if (_conversionRemitoResultadoIncierto)
            {
                Msg("La conversión anterior tiene un resultado pendiente de verificar. Revisá el historial antes de volver a finalizar.",
                    "Conversión pendiente", MessageBoxImage.Warning);
                return;
            }

            // Re-entry guard. The finally block below is what always resets this flag.
            if (_cobroEnCurso) return;

            // These scopes stay open for the whole method, reopened charges included, and are
            // disposed in reverse order when it ends.
            using var checkoutCriticalScope = App.BeginSaleCriticalOperation("ConfirmarYGuardarDocumento");
            using var cartSource = CartDatabaseSession.Enter(_dbHelper);
            using var operacion = IncidentOperationContext.Begin();
            try
            {
                _cobroEnCurso = true;

                // In budget or remito mode the document is finalized through its own dialog. The
                // permission checked depends on the mode. A direct remito conversion skips this
                // and goes through the normal charge path.
                if (!ConversionRemitoDirectaActiva && (ModoPresupuestoActivo || ModoRemitoActivo))
                {
                    string permisoFinalizar = ModoPresupuestoActivo
                        ? "Ventas.CrearPresupuesto" : "Ventas.CrearRemito";
                    if (!await _permissionService.HasPermissionAsync(permisoFinalizar))
                    {
                        Msg("No tenés permiso para finalizar este documento.", "Acceso denegado", MessageBoxImage.Warning);
                        return;
                    }

                    if (ModoPresupuestoActivo)
                        await AbrirFinalizacionPresupuestoAsync();
                    else
                        await AbrirFinalizacionRemitoAsync();
                    return;
                }

                // Cleared before the first run, so only a prefill set during this call can start a
                // reopen.
                _prefillReaperturaCobro = null;
                await CobrarVentaCoreAsync();

                // Reabre el cobro mientras quede un formulario para reaplicar y el carrito siga vigente.
                while (_prefillReaperturaCobro is { } prefill
                    && !_ventaResultadoIncierto
                    && !_conversionRemitoResultadoIncierto
                    && _carrito.Count > 0)
                {
                    // Each pass consumes the pending prefill and sets the flag again. The loop
                    // stops once a run leaves no prefill, a result becomes uncertain, or the cart
                    // is empty.
                    _prefillReaperturaCobro = null;
                    _cobroEnCurso = true;
                    _prefillAplicarEnCobro = prefill;
                    try
                    {
                        await CobrarVentaCoreAsync();
                    }
                    finally
                    {
                        // The prefill applies only to the run it was handed to, even if that run
                        // throws.
                        _prefillAplicarEnCobro = null;
                    }
                }
            }
            finally
            {
                // Clears the reopen request and the guard, and hides progress, even when a run
                // throws or finalization returns early.
                _prefillReaperturaCobro = null;
                _cobroEnCurso = false;
                OcultarProgresoGeneracion();
            }
        }
        // Reconsulta la BD con la operación exacta si se perdió la confirmación;
        // nunca decide reintentos ni cobros nuevos.
        private async Task<long?> VerificarVentaTrasCorteAsync(string ventaOperationId, string cobroOperationId)
        {
            // Uses the online database from CloudOfflineRuntimeService when the service is
            // registered and exposes one; otherwise it uses the local helper.
            IDatabaseHelper database =
                App.ServiceProvider?.GetService<CloudOfflineRuntimeService>()?.OnlineDb
                ?? _dbHelper;
            // The stopwatch feeds the logged durations and the delay rule passed below. The delay
            // is half the elapsed time, so after 10 seconds the next wait is 5 seconds and waits
            // grow over time.
            var reloj = Stopwatch.StartNew();
            var extra = new Dictionary<string, string> { ["OperationId"] = ventaOperationId };
            using var cts = new CancellationTokenSource();

            // Cancelar y liberar la espera si el cierre ya empezó: el diálogo no puede
            // mantener vivo o bloqueado el cierre.
            var dispatcher = Dispatcher;
            // A local function, so the same delegate can be unsubscribed in the finally block.
            void CancelarPorCierre(object? sender, EventArgs args) => cts.Cancel();
            dispatcher.ShutdownStarted += CancelarPorCierre;

            // The notice is owned by this window and disposed when the method returns.
            using var aviso = new VentaVerificacionAviso(Window.GetWindow(this));
            AppLog.Advertencia("Ventas", "VentaVerificacion",
                "Se perdió la confirmación del guardado; se verifica si la venta quedó registrada.",
                "PENDIENTE", cobroOperationId, extra: extra);
            MostrarProgresoGeneracion(
                "Se cortó la conexión al guardar. Verificando si la venta quedó registrada…");
            try
            {
                // The verifier receives a lookup by the normalized operation id, the notice's wait
                // and show delegates, and the delay rule. It never starts a new charge.
                var verificador = new VentaVerificador(
                    token => database.GetVentaIdPorOperacionAsync(
                        VentaOperacionIdentidad.NormalizarComoId(ventaOperationId), token),
                    aviso.EsperarAsync,
                    aviso.Mostrar,
                    () => TimeSpan.FromSeconds(reloj.Elapsed.TotalSeconds * 0.5));
                long? ventaId = await verificador.VerificarAsync(cts.Token);
                // A null result is logged as 0.
                extra["VentaId"] = (ventaId ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Only a positive id counts as registered. Any other result is logged as not
                // registered and returned unchanged.
                if (ventaId is > 0)
                {
                    AppLog.Info("Ventas", "VentaVerificacion",
                        "La venta quedó registrada pese al corte; se completa normalmente.", "REGISTRADA",
                        cobroOperationId, duracionMs: reloj.ElapsedMilliseconds, extra: extra);
                }
                else
                {
                    AppLog.Advertencia("Ventas", "VentaVerificacion",
                        "La venta no llegó a registrarse; se devuelve el carrito.", "NO_REGISTRADA",
                        cobroOperationId, duracionMs: reloj.ElapsedMilliseconds, extra: extra);
                }
                return ventaId;
            }
            catch (OperationCanceledException)
            {
                // Cancellation at shutdown and any lookup error both return null, and both are
                // logged as uncertain.
                AppLog.Advertencia("Ventas", "VentaVerificacion",
                    "Se interrumpió la verificación de la venta al cerrar PRIRATO.", "INCIERTO",
                    cobroOperationId, duracionMs: reloj.ElapsedMilliseconds, extra: extra);
                return null;
            }
            catch (Exception exVerif)
            {
                AppLog.Error("Ventas", "VentaVerificacion",
                    "No se pudo verificar si la venta quedó registrada.", exVerif,
                    "INCIERTO", cobroOperationId, duracionMs: reloj.ElapsedMilliseconds,
                    extra: extra);
                return null;
            }
            finally
            {
                // Unsubscribes from shutdown, so the handler does not keep the token source
                // reachable after the method ends.
                dispatcher.ShutdownStarted -= CancelarPorCierre;
            }
        }

        private void SuprimirEnterTransitorio()
        {
            // Records a UTC time 350 milliseconds from now for suppressing a pending Enter key.
            _suppressEnterUntilUtc = DateTime.UtcNow.AddMilliseconds(350);

            // Quitar el foco para que la tecla Enter pendiente no burbujee a un control no esperado.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs at Input priority, so focus moves to this control before queued input is
                // handled.
                System.Windows.Input.Keyboard.ClearFocus();
                Focus();
                System.Windows.Input.Keyboard.Focus(this);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        private async Task OnChangeCurrencyAsync()
        {
            using IDisposable? cartMutation = CheckoutGate.TryBeginMutation();
            if (cartMutation is null)
            {
                return;
            }

            if (RechazarMutacionDuranteConversion()) return;

            if (!await _permissionService.HasPermissionAsync("Ventas.CambiarMoneda"))
            {
                Msg("No tenés permiso para cambiar la moneda.", "Acceso Denegado", MessageBoxImage.Warning);

                AppLog.Advertencia("Ventas", "CambiarMoneda", "Acceso denegado para cambiar moneda.", "FALLA");
                return;
            }

            // The dialog opens with the current currency and rate.
            var win = new ChangeCurrencyWindow(SaleCurrency, SaleRate) { Owner = Window.GetWindow(this) };

            if (win.ShowDialog() == true)
            {
                // Update ViewModel State
                this.SaleCurrency = win.SelectedCurrency;
                this.SaleRate = win.EnteredRate;

                // Recalculate all items
                foreach (var item in _carrito)
                {
                    // Every cart line recalculates its amounts with the new currency and rate
                    // before totals are raised.
                    item.UpdateCurrency(this.SaleCurrency, this.SaleRate);
                }

                // Update Properties to refresh UI
                OnPropertyChanged(nameof(SaleCurrency));
                OnPropertyChanged(nameof(SaleRate));
                NotifyTotalChanged();

                // Persist selection
                Settings.Default.MonedaId = SaleCurrency;
                Settings.Default.MonedaCotizacion = SaleRate;

                RefreshVentasGrid();
                AppLog.Info("Ventas", "CambiarMoneda", "Moneda cambiada.", "OK", extra: new Dictionary<string, string>
                {
                    ["Moneda"] = SaleCurrency,
                    ["Cotizacion"] = SaleRate.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
            }
        }

        private async Task EditarPrecioAsync()
        {
            using IDisposable? cartMutation = CheckoutGate.TryBeginMutation();
            if (cartMutation is null)
            {
                return;
            }

            if (RechazarMutacionDuranteConversion()) return;

            if (!await _permissionService.HasPermissionAsync("Ventas.EditarPrecio"))
            {
                Msg("No tenés permiso para editar precios.", "Acceso Denegado", MessageBoxImage.Warning);

                AppLog.Advertencia("Ventas", "EditarPrecio", "Acceso denegado para editar precios.", "FALLA");
                return;
            }

            // La lista inicial es la del ítem seleccionado cuando es un producto real.
            var itemSeleccionado = dgVentas?.SelectedItem as VentaItemViewModel;
            // Uses the selected line's price list only for a real product (id above 0) that is not
            // an adjustment line. Otherwise it uses the screen's selected list.
            int listaPrecioInicial = itemSeleccionado is not null && itemSeleccionado.VentaItemProductoId > 0 && !EsItemAjuste(itemSeleccionado)
                ? itemSeleccionado.ListaPrecioId
                : ListaPrecioSeleccionadaId;

            // Operar contra la captura creada en esta sesión.
            var dbCapturado = CartDatabaseSession.Capture(_dbHelper);
            var w = new AddProductoVenta(
                null,
                null,
                null,
                null,
                false,
                listaPrecioInicial,
                false,
                "Ver o editar precios",
                true,
                false,
                default,
                dbCapturado)
            {
                Owner = Window.GetWindow(this)
            };
            // Each confirmed edit is posted to the dispatcher and applied to the cart by product
            // ids, barcode, price and list.
            w.PrecioEditado += (_, e) => Dispatcher.InvokeAsync(async () =>
            {
                await ActualizarPrecioEnCarritoAsync(e.ProductoIds, e.CodigoBarra, e.NuevoPrecio, e.ListaPrecioId);
            });

            w.ShowDialog();
            // Logging and cache invalidation happen only when the dialog reports a saved edit.
            if (!w.HuboEdicionPrecio) return;

            _geminiService?.InvalidateProductCache();
            AppLog.Info("Ventas", "EditarPrecio", "Precio editado desde ventas.", "OK", extra: new Dictionary<string, string>
            {
                ["ProductoIds"] = string.Join(",", w.ProductoIdsEditados),
                ["ListaPrecioId"] = w.ListaPrecioSeleccionadaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["NuevoPrecio"] = w.NuevoPrecioGuardado?.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        // Solo actualiza el precio de venta y el total, sin tocar Costo/Utilidad.
        // Acepta una colección de IDs porque el mismo código de barras puede pertenecer a
        // productos distintos de la sucursal actual.
        private async Task ActualizarPrecioEnCarritoAsync(string ean, decimal? nuevoPrecio = null,
            int listaPrecioId = 1)
            => await ActualizarPrecioEnCarritoAsync(null, ean, nuevoPrecio, listaPrecioId);

        /// <summary>
        /// Product ids take precedence over the barcode. When no price is passed, it is read from
        /// the database for the given price list.
        /// </summary>
        private async Task ActualizarPrecioEnCarritoAsync(IEnumerable<int>? productoIds, string? ean = null,
            decimal? nuevoPrecio = null, int listaPrecioId = 1)
        {
            using IDisposable? cartMutation = CheckoutGate.TryBeginMutation();
            if (cartMutation is null)
            {
                return;
            }

            // Una respuesta lenta de una edición abierta antes de convertir no se aplica
            // mientras la conversión directa está activa.
            if (ConversionRemitoDirectaActiva) return;

            // Keeps only positive, distinct ids. With no ids and a blank barcode there is nothing
            // to match, so the method returns.
            var idsObjetivo = productoIds?.Where(id => id > 0).Distinct().ToHashSet() ?? new HashSet<int>();
            if (idsObjetivo.Count == 0 && string.IsNullOrWhiteSpace(ean)) return;

            decimal nuevoPrecioValue;
            if (nuevoPrecio is null)
            {
                // The price column comes from the list id and is placed into the SQL text; the
                // ids, barcode and branch are bound as parameters.
                string columnaPrecio = PrecioListaHelper.GetColumnName(listaPrecioId);
                if (idsObjetivo.Count > 0)
                {
                    // The branch clause is added only when it is not blank. The newest product by
                    // FechaRegistro supplies the price.
                    string filtroSucursalBarcode = ProductosSucursalClause("");
                    string sqlId =
                        $"SELECT {columnaPrecio} FROM Productos WHERE Id IN @Ids" +
                        (string.IsNullOrWhiteSpace(filtroSucursalBarcode) ? string.Empty
                            : " AND " + filtroSucursalBarcode) + " ORDER BY FechaRegistro DESC LIMIT 1";
                    decimal precioPorId = await _dbHelper.ExecuteScalarAsync<decimal>(
                        sqlId,
                        new
                        {
                            Ids = idsObjetivo.ToArray(),
                            ProductosSucursalId = GetScopedProductosSucursalId()
                        },
                        default,
                        "ActualizarPrecioEnCarritoAsync");
                    nuevoPrecio = precioPorId;
                }
                else
                {
                    string filtroSucursalBarcode = ProductosSucursalClause("");
                    string sql =
                        $"SELECT {columnaPrecio} FROM Productos WHERE CodigoBarra = @Ean" +
                        (string.IsNullOrWhiteSpace(filtroSucursalBarcode) ? string.Empty
                            : " AND " + filtroSucursalBarcode) + " ORDER BY FechaRegistro DESC LIMIT 1";
                    decimal precioConsultado = await _dbHelper.ExecuteScalarAsync<decimal>(
                        sql,
                        new { Ean = ean, ProductosSucursalId = GetScopedProductosSucursalId() },
                        default,
                        "ActualizarPrecioEnCarritoAsync");
                    nuevoPrecio = precioConsultado;
                }
            }

            // Mientras se consultaba la BD pudo haberse iniciado una conversión directa.
            if (ConversionRemitoDirectaActiva) return;

            // La edición del catálogo ya fue confirmada; aquí sólo se actualiza el comprobante vigente.
            nuevoPrecioValue = nuevoPrecio.Value;
            // Tracks whether any line matched, so the refresh below only runs when something
            // changed.
            bool huboCambio = false;

            // Lines match by product id when ids were given; otherwise they match by barcode.
            foreach (var itemEncontrado in _carrito.Where(it =>
                (idsObjetivo.Count > 0 && idsObjetivo.Contains(it.ProductoOriginal.Id))
                || (idsObjetivo.Count == 0 && it.ProductoOriginal.CodigoBarra == ean)))
            {
                // The price is stored on the product for that list. The visible unit price changes
                // only if the line uses that list; a line on list 2 keeps its price when list 1 is
                // edited.
                PrecioListaHelper.SetPrecioVenta(itemEncontrado.ProductoOriginal, listaPrecioId,
                    nuevoPrecioValue);
                ActualizarListasPrecioDisponibles(itemEncontrado);
                if (listaPrecioId == itemEncontrado.ListaPrecioId)
                {
                    itemEncontrado.PrecioVentaUnitario = nuevoPrecioValue;
                }
                // Recomputes the converted amounts with the line's own currency and rate.
                itemEncontrado.UpdateCurrency(itemEncontrado.SaleCurrency, itemEncontrado.SaleRate);
                huboCambio = true;
            }

            if (huboCambio)
            {
                NotifyTotalChanged();
                RefreshVentasGrid();
            }
        }
        // Mantiene el precio visible del carrito sincronizado tras una edición confirmada.
        private void App_ProductPriceChanged(string ean, decimal nuevoPrecio, int listaPrecioId)
        {
            // The update is posted to the UI dispatcher and not awaited, so this handler returns
            // right away.
            Dispatcher.InvokeAsync(async () =>
            {
                await ActualizarPrecioEnCarritoAsync(ean, nuevoPrecio, listaPrecioId);
            });
        }
        /// <summary>
        /// Static helper that clears a pending add or edit on the shared cart's default view and on
        /// an optional extra view.
        /// </summary>
        private static void EnsureSharedCarritoViewReadyForBinding(
            System.ComponentModel.IEditableCollectionView? extraView = null)
        {
            static void EnsureViewClean(System.ComponentModel.IEditableCollectionView editableView)
            {
                // A pending new item is committed. If the commit throws, it is cancelled, and a
                // failing cancel is ignored.
                if (editableView.IsAddingNew)
                {
                    try
                    {
                        editableView.CommitNew();
                    }
                    catch (InvalidOperationException)
                    {
                        try
                        {
                            editableView.CancelNew();
                        }
                        catch (InvalidOperationException)
                        {
                            // La vista perdió AddingNew durante el cierre; no queda item nuevo pendiente.
                        }
                    }
                }

                // Same for an open edit, except that it is cancelled only when the view allows it.
                if (editableView.IsEditingItem)
                {
                    try
                    {
                        editableView.CommitEdit();
                    }
                    catch (InvalidOperationException)
                    {
                        if (editableView.CanCancelEdit)
                        {
                            try
                            {
                                editableView.CancelEdit();
                            }
                            catch (InvalidOperationException)
                            {
                                // Ya no hay edición activa que deshacer.
                            }
                        }
                    }
                }
            }

            if (System.Windows.Data.CollectionViewSource.GetDefaultView(_sharedCarrito)
                is System.ComponentModel.IEditableCollectionView sharedView)
            {
                EnsureViewClean(sharedView);
            }

            // The extra view is skipped when it is the default view already cleaned above.
            if (extraView is not null &&
                !ReferenceEquals(extraView, System.Windows.Data.CollectionViewSource.GetDefaultView(_sharedCarrito)))
            {
                EnsureViewClean(extraView);
            }
        }
        private void RefreshVentasGrid()
        {
            // Confirmar cualquier edición abierta antes de disparar el refresh; evita perder cambios
            // pendientes del usuario y cumple la guarda contra DataBindingException del DataGrid.
            dgVentas.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            dgVentas.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            // Limpia AddingNew y cualquier edición remanente antes y justo antes de ejecutar Refresh().
            EnsureSharedCarritoViewReadyForBinding(_carritoView);
            // Background priority makes the refresh run after pending input and layout work.
            Dispatcher.InvokeAsync(() =>
            {
                EnsureSharedCarritoViewReadyForBinding(_carritoView);
                dgVentas.Items.Refresh();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// Builds a three-line warning. A null error shows "Desconocido", and the last line says
        /// whether the sale was saved without fiscal data or is still open for a retry.
        /// </summary>
        private void MsgBoxAfipError(string errorMsg, bool ventaGuardada = true) {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("ARCA rechazó o hubo un error:");
            sb.AppendLine(errorMsg ?? "Desconocido");
            sb.AppendLine(ventaGuardada ? "Venta guardada SIN datos fiscales." : "La venta sigue abierta para que corrijas la configuración o los datos y reintentes.");
            MessageBox.Show(sb.ToString(), "Error ARCA", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
