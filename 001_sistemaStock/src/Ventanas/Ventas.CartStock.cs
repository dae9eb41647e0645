/*
 * Adds products to the sales cart while reserving their stock, as part of the Ventas control. The
 * multiple-entry dialog opener hands its callbacks to AgregarProductoFIFOAsync. That method fills
 * the requested quantity across variants in order, with one extra tolerance slice, and adds each
 * slice through AgregarProductoAsync. It then persists all the stock deltas in one call and copies
 * the refreshed stock back onto the cart items. Stock writes go one of three ways: the cloud cart
 * stock service, a buffered local reservation queue, or a direct database update. The CheckoutGate
 * mutation, _abrirIngresoMultipleCts, IsIngresoMultipleBusy and _carrito are the state these
 * methods share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Opens the product selector once at a time, guarded three ways. It needs a CheckoutGate
        /// mutation, no running conversion, and the busy flag being clear. _abrirIngresoMultipleCts
        /// then acts as an ownership slot for the duration of the setup. If the user accepts the
        /// dialog, its chosen product is added and a snackbar reports the added quantity.
        /// Cancellation is swallowed without a message. Other errors are logged but not shown to
        /// the user. Focus always returns to the scanner.
        /// </summary>
        private async Task AbrirAgregarProductoInternalAsync(bool autoReadScale)
        {
            using var cartMutation = CheckoutGate.TryBeginMutation();
            if (cartMutation is null) return;
            if (RechazarMutacionDuranteConversion(true)) return;
            if (IsIngresoMultipleBusy) return;
            using CancellationTokenSource cts = new();
            // CompareExchange stores this call's source only when the slot is empty, so a second
            // concurrent open returns here without touching the first one's state.
            if (Interlocked.CompareExchange(ref _abrirIngresoMultipleCts, cts, null) is not null)
            {
                return;
            }

            CancellationToken cancellationToken = cts.Token;
            IsIngresoMultipleBusy = true;
            try
            {
                // The permission check comes before any UI is built, so a denied user sees only
                // the warning and a logged FALLA entry.
                if (!await _permissionService.HasPermissionAsync("Ventas.IngresoMultiple"))
                {
                    Msg("No tenés permiso para ingreso multiple.", "Acceso Denegado", MessageBoxImage.Warning, false);
                    AppLog.Advertencia("Ventas", "IngresoMultiple", "Acceso denegado a ingreso multiple.", "FALLA");
                    return;
                }
                AppLog.Info("Ventas", "IngresoMultiple", "Se abre ingreso multiple.", "OK", null, null, null, null,
                    new Dictionary<string, string> { ["BalanzaAuto"] = autoReadScale ? "SI" : "NO" });
                // Cancellation is checked between each awaited or UI step, so a cancelled open
                // stops before the dialog is created.
                cancellationToken.ThrowIfCancellationRequested();
                var owner = Window.GetWindow(this);
                if (owner is null)
                {
                    Msg("Error: Ventana contenedora no encontrada.", "Error UI", MessageBoxImage.Error, false);
                    return;
                }
                cancellationToken.ThrowIfCancellationRequested();
                // The selector session is held by the using until the method leaves, which covers
                // the whole time the modal dialog is open.
                using var selectorSession = HoldCartSessionForSelector();
                // The first callback runs the FIFO add with mostrarMensaje false, so the dialog's
                // own adds raise no stock or price message boxes. The second callback routes
                // quick-selector picks through the same method used after the dialog closes.
                var selectorDialog = new AddProductoVenta(null,
                    (vars, cant, tol, nombre, listaId) => AgregarProductoFIFOAsync(vars, cant, tol, nombre, false, listaId),
                    async (prod, cant, listaId) => await AgregarProductoDesdeSelectorRapidoAsync(prod, cant, listaId),
                    null,
                    autoReadScale,
                    ListaPrecioSeleccionadaId,
                    false,
                    null,
                    false,
                    CarritoSinReservaStock,
                    externalLoadCancellationToken: cancellationToken,
                    database: CartDatabaseSession.Capture(_dbHelper))
                { Owner = owner };

                // The slot and busy flag are released before ShowDialog blocks, so the setup guard
                // covers only the preparation and not the time the user spends in the dialog.
                Interlocked.CompareExchange(ref _abrirIngresoMultipleCts, null, cts);
                IsIngresoMultipleBusy = false;
                if (selectorDialog.ShowDialog() == true && selectorDialog.Resultado.HasValue)
                {
                    // Resultado holds the product, quantity and price list id. The quantity
                    // actually added may be smaller than requested and is what the snackbar shows.
                    var (prod, cant, selectedPriceListId) = selectorDialog.Resultado.Value;
                    var cantidadAgregada = await AgregarProductoDesdeSelectorRapidoAsync(prod, cant, selectedPriceListId);
                    MostrarProductoAgregadoSnackbar(prod, cantidadAgregada);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex, "No se pudo preparar 'Agregar Producto'.", "Error UI", mostrarUsuario: false);
                AppLog.Error("Ventas", "IngresoMultiple", "Error preparando agregar producto.", ex, "FALLA");
            }
            finally
            {
                // The slot is cleared only if it still holds this call's source, so a newer open
                // that has already claimed it keeps its entry.
                if (ReferenceEquals(_abrirIngresoMultipleCts, cts))
                {
                    Interlocked.CompareExchange(ref _abrirIngresoMultipleCts, null, cts);
                }
                IsIngresoMultipleBusy = false;
                ReenfocarParaScanner();
            }
        }

        /// <summary>
        /// Logs a failed reservation with the amount formatted in invariant culture and only the
        /// exception type name, not its message. resultado separates retry cases (REINTENTO) from
        /// hard failures (FALLA).
        /// </summary>
        private static void RegistrarReservaFallida(string nombreProducto, decimal cantidadPedida, Exception ex, string resultado)
        {
            AppLog.Advertencia("Ventas", "AgregarProductoReservaFallida", "No se pudo reservar el stock al agregar el producto; se revirtió el carrito.", resultado, null, null, null, null,
                new Dictionary<string, string>
                {
                    ["Producto"] = nombreProducto,
                    ["CantidadPedida"] = cantidadPedida.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Error"] = ex.GetType().Name
                });
        }

        /// <summary>
        /// Returns the quantity actually added, which can be less than requested, or 0 when nothing
        /// was added or the reservation was rolled back.
        /// </summary>
        private async Task<decimal> AgregarProductoFIFOAsync(
            IList<Producto> variantes,
            decimal cantidadDeseada,
            decimal tolerancia,
            string nombreProducto,
            bool mostrarMensaje = true,
            int? listaPrecioId = null)
        {
            using var cartMutation = CheckoutGate.TryBeginMutation();
            if (cartMutation is null) return 0;

            // An explicit list id wins over the selected one, and any value of zero or below falls
            // back to list 1.
            int listaIdSolicitada = listaPrecioId ?? ListaPrecioSeleccionadaId;
            if (listaIdSolicitada <= 0) listaIdSolicitada = 1;

            // Both amounts are normalised through PesoHelper.AjustarAPeso first, so the FIFO
            // arithmetic compares values on the same scale.
            cantidadDeseada = PesoHelper.AjustarAPeso(cantidadDeseada);
            tolerancia = PesoHelper.AjustarAPeso(tolerancia);

            decimal restante = cantidadDeseada;
            // Actualizaremos el stock en memoria (Delta) y persistiremos al final.
            var cambios = new List<(int ProductoId, decimal Delta)>();
            var itemsAgregados = new List<(VentaItemViewModel Item, decimal Agregado)>();
            (VentaItemViewModel Item, decimal Agregado)? itemTolerancia = null;

            // Quote mode branches off here, before any buffered reservations are flushed, because
            // it reserves no stock.
            var variantesFiltradas = ExcluirPadresConVariantes(variantes);
            if (CarritoSinReservaStock)
                return await AgregarProductoPresupuestoAsync(variantesFiltradas, cantidadDeseada, nombreProducto, mostrarMensaje, listaIdSolicitada);

            // Pending buffered reservations are flushed before new ones are computed. If a cloud
            // resync blocks the flush, the add aborts with 0 and an informational message.
            if (!await FlushCartStockReservationsAsync())
            {
                if (mostrarMensaje)
                    Msg(CloudResyncStockMessage, "Stock", MessageBoxImage.Information, false);
                return 0;
            }

            Producto? ultimo = null;
            // Stock of the last variant before this call; AgregarProductoAsync may overwrite its
            // Cantidad with the stock left after the reservation.
            decimal stockUltimo = 0m;
            // Set when a variant with stock is skipped for lacking a price in the requested list.
            // It later decides between the missing-price message and the stock message.
            bool precioNoDisponible = false;

            // Variants are consumed in the given order, and each takes min(stock, remaining).
            // Example: stocks 3 and 2 with 6 requested take 3 and then 2, leaving 1. Variants with
            // no stock are skipped but still become ultimo.
            foreach (var varProd in variantesFiltradas)
            {
                ultimo = varProd;
                stockUltimo = varProd.Cantidad;
                if (varProd.Cantidad <= 0) continue;

                if (!TryResolverListaPrecioParaProducto(varProd, listaIdSolicitada, out var listaPrecioIdSeleccionada, out _, out _))
                {
                    precioNoDisponible = true;
                    continue;
                }

                var tomar = PesoHelper.AjustarAPeso(Math.Min(varProd.Cantidad, restante));
                if (tomar <= 0) continue;

                // A null result means the cart refused the slice, so it is neither recorded as
                // added nor deducted from restante.
                var itemAgregado = await AgregarProductoAsync(varProd, tomar, listaPrecioId: listaPrecioIdSeleccionada, usarProductoSeleccionadoDirectamente: true);
                if (itemAgregado is null) continue;

                itemsAgregados.Add((itemAgregado, tomar));
                // Deltas are only collected here, as negative amounts, and are written together
                // after the loop so they can be rolled back as a unit.
                cambios.Add((varProd.Id, -tomar)); // Reducimos del disponible
                restante = PesoHelper.AjustarAPeso(restante - tomar);

                if (restante <= 0) break;
            }

            if (ultimo == null && variantesFiltradas.Count > 0)
                ultimo = variantesFiltradas.Last();

            // 2. Tolerancia (usando el último)
            if (restante > 0 && tolerancia > 0 && ultimo != null)
            {
                // Recomputes the last variant's stock left after this call's own deductions, from
                // the value captured before AgregarProductoAsync could change Cantidad.
                var stockRestanteUltimo = stockUltimo + cambios.Where(c => c.ProductoId == ultimo.Id).Sum(c => c.Delta);
                // Continuing the example with tolerance 0.5: the last variant has 2 - 2 = 0 left,
                // so maxTolerancia is 0.5, tomar is min(0.5, 1) = 0.5, and 0.5 stays missing. With
                // -0.2 left it would be 0.3, and Max clamps anything below zero to 0.
                var maxTolerancia = PesoHelper.AjustarAPeso(Math.Max(0, tolerancia + stockRestanteUltimo));
                var tomar = PesoHelper.AjustarAPeso(Math.Min(maxTolerancia, restante));

                if (tomar > 0)
                {
                    if (!TryResolverListaPrecioParaProducto(ultimo, listaIdSolicitada, out var listaPrecioIdTolerancia, out _, out _))
                    {
                        precioNoDisponible = true;
                    }
                    else
                    {
                        // The tolerance slice is added with ignorarStock, since by construction it
                        // may go past the variant's available stock.
                        var itemAgregadoTolerancia = await AgregarProductoAsync(ultimo, tomar, ignorarStock: true, listaPrecioId: listaPrecioIdTolerancia, usarProductoSeleccionadoDirectamente: true);
                        if (itemAgregadoTolerancia is not null)
                        {
                            itemTolerancia = (itemAgregadoTolerancia, tomar);
                            cambios.Add((ultimo.Id, -tomar));
                            restante = PesoHelper.AjustarAPeso(restante - tomar);
                        }
                    }
                }
            }

            // The missing-price message replaces the stock message only when nothing at all was
            // added. If a price gap and a stock shortage mix, the shortage warning below is shown
            // instead.
            if (itemsAgregados.Count == 0 && itemTolerancia is null && precioNoDisponible && mostrarMensaje)
            {
                var listaNombre = ObtenerNombreListaPrecio(listaIdSolicitada);
                Msg($"El producto '{nombreProducto}' no tiene precio para {listaNombre}.", "Precio no disponible", MessageBoxImage.Warning, false);
                return 0;
            }
            // Persistir cambios en BD
            if (cambios.Count > 0)
            {
                try
                {
                    // All deltas go in one call on the fast local path. On either failure below,
                    // every item added in this call, including the tolerance item, is reverted, so
                    // the cart and the stored stock stay consistent.
                    await UpdateCartStocksAsync(cambios, fastLocalCartCommit: true);
                    App.RaiseStockLevelsChanged();
                }
                catch (CloudResyncInProgressException ex)
                {
                    RegistrarReservaFallida(nombreProducto, cantidadDeseada, ex, "REINTENTO");
                    RevertItemsAgregados(itemsAgregados, itemTolerancia);
                    Msg(CloudResyncStockMessage, "Stock", MessageBoxImage.Information, false);
                    return 0;
                }
                catch (InvalidOperationException ex)
                {
                    RegistrarReservaFallida(nombreProducto, cantidadDeseada, ex, "FALLA");
                    RevertItemsAgregados(itemsAgregados, itemTolerancia);
                    // A denied write permission gets its own informational box that shows the
                    // exception text as is.
                    if (CartReservationFailure.EsPermisoDeEscrituraDenegado(ex))
                    {
                        Msg(ex.Message, "Escritura sin conexión", MessageBoxImage.Information, false);
                        return 0;
                    }

                    Msg($"Error actualizando stock: {ex.Message}", "Stock", MessageBoxImage.Warning, false);
                    return 0;
                }

                // Stock is reread for each touched product, limited to the scoped branch when a
                // branch clause exists. It is cast to DECIMAL(18,7) so fractional weights come
                // back as decimals.
                var ids = cambios.Select(c => c.ProductoId).Distinct().ToArray();
                const string sqlRefresh = "SELECT Id, CAST(Cantidad AS DECIMAL(18,7)) AS Cantidad FROM Productos WHERE Id IN @Ids";
                var sucursalClause = ProductosSucursalClause("");
                var sqlRefreshSucursal = sqlRefresh + (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : " AND " + sucursalClause);
                var refrescados = await _dbHelper.QueryAsync<Producto>(sqlRefreshSucursal,
                    new { Ids = ids, SucursalId = GetScopedProductosSucursalId() },
                    operationName: nameof(AgregarProductoFIFOAsync));

                foreach (var pRef in refrescados)
                {
                    // Only the first cart line with that product id gets the refreshed stock on
                    // its ProductoOriginal.
                    var itemCarrito = _carrito.FirstOrDefault(vm => vm.VentaItemProductoId == pRef.Id);
                    if (itemCarrito != null)
                    {
                        itemCarrito.ProductoOriginal.Cantidad = pRef.Cantidad;
                    }
                }
            }

            // Example: requesting 6 with 0.5 still missing gives 5.5 added, which triggers the
            // warning and the FALLA log entry.
            decimal agregado = PesoHelper.AjustarAPeso(cantidadDeseada - restante);
            if (restante > 0 && mostrarMensaje)
            {
                Msg($"Se agregaron {agregado} de {cantidadDeseada} para '{nombreProducto}'. Faltaron {PesoHelper.AjustarAPeso(restante)}.",
                    "Stock Agotado", MessageBoxImage.Warning, false);
                AppLog.Advertencia("Ventas", "AgregarProducto", "Stock insuficiente al agregar por FIFO.", "FALLA", null, null, null, null,
                    new Dictionary<string, string>
                    {
                        ["Producto"] = nombreProducto,
                        ["CantidadPedida"] = cantidadDeseada.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["CantidadAgregada"] = agregado.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
            }
            else
            {
                AppLog.Info("Ventas", "AgregarProducto", "Producto agregado por FIFO.", "OK", null, null, null, null,
                    new Dictionary<string, string>
                    {
                        ["Producto"] = nombreProducto,
                        ["Cantidad"] = agregado.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
            }

            return agregado;
        }

        /// <summary>
        /// Adds the full quantity to the first non-null candidate that has a price in the list,
        /// without checking or reserving stock. It returns the requested quantity rather than
        /// reading it back from the cart item, and returns 0 on zero or negative input.
        /// </summary>
        private async Task<decimal> AgregarProductoPresupuestoAsync(
            IList<Producto> candidatos,
            decimal cantidadDeseada,
            string nombreProducto,
            bool mostrarMensaje,
            int listaPrecioId)
        {
            cantidadDeseada = PesoHelper.AjustarAPeso(cantidadDeseada);
            if (cantidadDeseada <= 0)
                return 0;

            var producto = candidatos
                .Where(p => p is not null)
                .FirstOrDefault(p => TryResolverListaPrecioParaProducto(p, listaPrecioId, out _, out _, out _));

            if (producto is null)
            {
                if (mostrarMensaje)
                    Msg($"No se pudo agregar '{nombreProducto}' al presupuesto.", "Presupuesto", MessageBoxImage.Warning, false);
                return 0;
            }

            // ignorarStock is true here, so the add is not limited by stock, since a
            // quote reserves nothing.
            var item = await AgregarProductoAsync(producto, cantidadDeseada, ignorarStock: true, listaPrecioId: listaPrecioId, usarProductoSeleccionadoDirectamente: true);
            if (item is null)
                return 0;

            AppLog.Info("Ventas", "AgregarProducto", "Producto agregado a presupuesto sin reservar stock.", "OK", null, null, null, null,
                new Dictionary<string, string>
                {
                    ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Producto"] = producto.Articulo,
                    ["Cantidad"] = cantidadDeseada.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
            return cantidadDeseada;
        }

        private bool UsesBufferedLocalCartStock()
        {
            return CartStockReservationBuffer.IsSupported(_dbHelper);
        }

        /// <summary>
        /// With the buffer active, the effective stock comes from the buffer, which is given the
        /// stored Cantidad. Without it, the stored Cantidad is used, normalised.
        /// </summary>
        private decimal GetEffectiveCartStock(Producto producto)
        {
            return UsesBufferedLocalCartStock()
                ? CartStockReservationBuffer.GetEffectiveStock(producto.Id, producto.Cantidad)
                : PesoHelper.AjustarAPeso(producto.Cantidad);
        }

        /// <summary>
        /// Cloud support is checked first, then the local buffer. Only the buffer path completes
        /// synchronously, with the value returned by Enqueue. The product's descriptive fields are
        /// passed along with the delta to the queue.
        /// </summary>
        private Task<decimal> UpdateCartStockReservationAsync(
            Producto producto,
            decimal delta,
            CancellationToken cancellationToken = default)
        {
            if (CloudCartStockState.Supports(_dbHelper))
                return UpdateCloudCartStockAsync(producto.Id, delta, cancellationToken);
            if (!UsesBufferedLocalCartStock())
                return _dbHelper.UpdateStockForCartAsync(producto.Id, delta, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(CartStockReservationBuffer.Enqueue(_dbHelper,
                producto.Id,
                producto.Cantidad,
                delta,
                producto.Articulo,
                producto.Marca,
                producto.Talle,
                producto.Color));
        }

        private async Task<decimal> UpdateCloudCartStockAsync(
            int productId,
            decimal delta,
            CancellationToken cancellationToken = default)
        {
            // Sends a single delta and expects that product's new stock back. A missing entry is
            // turned into an InvalidOperationException, which the FIFO caller handles by reverting
            // its adds. This relies on _cloudCartStock being set whenever cloud support is
            // reported.
            var stocks = await _cloudCartStock!.ApplyAsync(_dbHelper,
                new[] { (productId, delta) },
                cancellationToken);
            if (!stocks.TryGetValue(productId, out var stock))
                throw new InvalidOperationException("La reserva pertenece a una operación ya cerrada. No se modificó el carrito.");
            return stock;
        }

        /// <summary>
        /// fastLocalCartCommit only chooses between the two local batch updates. The cloud path
        /// ignores it.
        /// </summary>
        private Task UpdateCartStocksAsync(
            IEnumerable<(int Id, decimal CantidadDelta)> changes,
            CancellationToken cancellationToken = default,
            bool fastLocalCartCommit = false)
        {
            if (CloudCartStockState.Supports(_dbHelper))
                return _cloudCartStock!.ApplyAsync(_dbHelper, changes, cancellationToken);
            return fastLocalCartCommit
                ? _dbHelper.UpdateStocksForCartAsync(changes, cancellationToken)
                : _dbHelper.UpdateStocksAsync(changes, cancellationToken);
        }

        /// <summary>
        /// Unlike the reservation method, this has no buffered path and no cancellation token.
        /// </summary>
        private Task<decimal> UpdateCartStockByIdAsync(int productId, decimal delta)
        {
            return CloudCartStockState.Supports(_dbHelper)
                ? UpdateCloudCartStockAsync(productId, delta)
                : _dbHelper.UpdateStockAsync(productId, delta);
        }

        /// <summary>
        /// Returns false only for a cloud resync, logged as REINTENTO. Any other flush exception
        /// propagates to the caller.
        /// </summary>
        private async Task<bool> FlushCartStockReservationsAsync(CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                await CartStockReservationBuffer.FlushAsync(_dbHelper, cancellationToken);
                return true;
            }
            catch (CloudResyncInProgressException)
            {
                AppLog.Advertencia("Ventas", "StockResyncEnCurso",
                    "Se pospuso una reserva de stock porque PRIRATO Nube está actualizando operaciones pendientes.",
                    "REINTENTO");
                return false;
            }
            finally
            {
                sw.Stop();
            }
        }

        private static bool IsCloudResyncException(Exception exception)
        {
            // Walks the InnerException chain, so a resync exception wrapped by other layers is
            // still recognised.
            for (var current = exception; current is not null; current = current.InnerException)
            {
                if (current is CloudResyncInProgressException)
                    return true;
            }
            return false;
        }
    }
}
