/*
 * Adds products to the sale cart and empties it, keeping reserved stock in step with cart
 * quantities. The product-based AgregarProductoAsync first opens a cart mutation through
 * CheckoutGate. It then resolves the price list and sends talle/color variants to the FIFO
 * distribution. Otherwise it grows a matching cart line or inserts a new one, then reserves stock,
 * and undoes the cart change if the reservation throws. The id-based overload loads the product
 * with a branch-scoped query and delegates to it. ConfirmarVaciarCarritoAsync returns each
 * product's summed quantity to stock before clearing the cart, and helpers drop parent products
 * that have variants from candidate lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using QRCoder;
using CustomMsgBox = sistemaStock.Helpers.CustomMessageBox;
using sistemaStock.Models;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the cart line that received the quantity, or null when the gate is busy, a
        /// conversion blocks changes, validation fails or an error was already shown.
        /// actualizarStock reserves stock through UpdateCartStockReservationAsync, ignorarStock
        /// skips the out-of-stock check, usarProductoSeleccionadoDirectamente bypasses the FIFO
        /// split and omitirValidacionPadre skips the parent-with-variants query.
        /// </summary>
        private async Task<VentaItemViewModel?> AgregarProductoAsync(Producto producto, decimal cantidad = 1m, bool actualizarStock = true, bool ignorarStock = false, int? listaPrecioId = null, bool usarProductoSeleccionadoDirectamente = false, bool omitirValidacionPadre = false)
        {
            using var cartMutation = CheckoutGate.TryBeginMutation();
            // A null scope means another cart mutation holds the gate, so the call is dropped
            // silently without touching the cart.
            if (cartMutation == null)
                return null;
            // Rejected silently while a conversion is in progress, so the cart is not changed
            // mid-conversion.
            if (RechazarMutacionDuranteConversion(mostrarMensaje: false))
                return null;

            var swTotal = Stopwatch.StartNew();

            try
            {
                var listaSolicitada = listaPrecioId ?? ListaPrecioSeleccionadaId;
                // A zero or negative list id falls back to list 1; for example a selection of 0 is
                // treated as list 1.
                if (listaSolicitada <= 0) listaSolicitada = 1;
                // A cart that keeps no stock reservation forces both flags, which also disables
                // the FIFO branch and the out-of-stock check below.
                if (CarritoSinReservaStock)
                {
                    actualizarStock = false;
                    ignorarStock = true;
                }
                // In buffered local mode the product's Cantidad is replaced with the value from
                // GetEffectiveCartStock, so the stock check below works on that figure rather than
                // the loaded one.
                if (actualizarStock && !ignorarStock && UsesBufferedLocalCartStock())
                    producto.Cantidad = GetEffectiveCartStock(producto);

                var swPadre = Stopwatch.StartNew();
                // The && short-circuits, so with omitirValidacionPadre the database count in
                // EsProductoPadreConVariantesAsync is not run at all.
                var esPadreConVariantes = !omitirValidacionPadre && await EsProductoPadreConVariantesAsync(producto);
                swPadre.Stop();
                if (esPadreConVariantes)
                {
                    Msg("No se puede vender el producto padre directamente. Seleccioná una de sus variantes.", "Seleccioná una variante", MessageBoxImage.Information);
                    return null;
                }

                // FIFO Multi-Variante (Feature: Distribuir venta multi-variante)
                // Producto con talle/color.
                if (actualizarStock && !ignorarStock && EsVarianteParaFifo(producto) && !usarProductoSeleccionadoDirectamente)
                {
                    // Looks up items sharing this product's code, article, brand, category, talle
                    // and color. The last argument is always true here because the branch requires
                    // !ignorarStock, and parents with variants are removed from the result.
                    var variantes = ExcluirPadresConVariantes(await _dbHelper.GetVariantesAsync(
                        producto.CodigoBarra,
                        producto.Articulo, producto.Marca, producto.Categoria,
                        producto.Talle, producto.Color,
                        !ignorarStock));

                    // With no variants found, control falls through to the normal single-product
                    // path below.
                    if (variantes.Count > 0)
                    {
                        // Reutilizamos la lógica que ya existía para el botón manual pero de forma automática
                        decimal toleranciaEfectiva = ObtenerToleranciaEfectiva(producto);
                        // AgregarProductoFIFOAsync adds the lines itself. This method only looks
                        // up the result afterwards.
                        await AgregarProductoFIFOAsync(variantes, cantidad, toleranciaEfectiva, producto.Articulo, true, listaSolicitada);
                        // The FIFO split may create several lines, so the returned line is the one
                        // matching this product's identity. It is looked up under the resolved
                        // list, or under the requested list when no price can be resolved.
                        return (TryResolverListaPrecioParaProducto(producto, listaSolicitada, out var listaFifo, out _, out _)
                            ? BuscarItemCarritoPorVariante(producto, listaFifo)
                            : BuscarItemCarritoPorVariante(producto, listaSolicitada));
                    }
                }

                // Zero or negative stock blocks the sale. The exception is a product sold by
                // weight outside clothing mode: with VentaPorPeso true and ModoIndumentaria false
                // it may be sold into negative stock.
                if (!ignorarStock && producto.Cantidad <= 0 && (!producto.VentaPorPeso || Settings.Default.ModoIndumentaria))
                {
                    Msg($"Stock ya agotado para '{producto.Articulo}'.", "Stock Agotado", MessageBoxImage.Warning);
                    AppLog.Advertencia("Ventas", "AgregarProducto", "Stock agotado.", "FALLA", extra: new Dictionary<string, string> { { "ProductoId", producto.Id.ToString(CultureInfo.InvariantCulture) }, { "Producto", producto.Articulo }, { "Cantidad", cantidad.ToString(CultureInfo.InvariantCulture) } });
                    return null;
                }

                // Yields the list actually used, its price, and whether it differs from the
                // requested one. Failure means no active list has a price.
                if (!TryResolverListaPrecioParaProducto(producto, listaSolicitada, out var listaPrecioFinal, out var precioFinal, out var listaFueAjustada))
                {
                    var nombreListaSolicitada = ObtenerNombreListaPrecio(listaSolicitada);
                    Msg($"El producto '{producto.Articulo}' no tiene precio para {nombreListaSolicitada} ni para ninguna lista alternativa activa.",
                        "Precio no disponible", MessageBoxImage.Warning);
                    return null;
                }

                // The user is only informed here. The sale continues with the alternative list.
                if (listaFueAjustada && listaPrecioFinal != listaSolicitada)
                {
                    var nombreListaSolicitada = ObtenerNombreListaPrecio(listaSolicitada);
                    var nombreListaFinal = ObtenerNombreListaPrecio(listaPrecioFinal);
                    Msg($"El producto '{producto.Articulo}' no tiene precio para {nombreListaSolicitada}. Se usó {nombreListaFinal}.",
                        "Lista ajustada", MessageBoxImage.Information);
                }

                // The lookup uses the final list and price, so the same product added at another
                // list or price can end up on its own line.
                var itemExistente = BuscarItemCarritoEquivalente(producto, listaPrecioFinal, precioFinal);

                // These values are kept only to roll back an existing line if the stock step
                // fails. For a new line the rollback removes it instead.
                decimal cantidadOriginal = 0m, stockOriginal = producto.Cantidad;
                bool itemAgregado = false;
                VentaItemViewModel vm;

                if (itemExistente != null)
                {
                    vm = itemExistente;
                    cantidadOriginal = vm.Cantidad;
                    stockOriginal = vm.ProductoOriginal.Cantidad;
                    // Quantities are summed and normalized by PesoHelper.AjustarAPeso; for example
                    // 0.5 already in the cart plus 0.25 gives 0.75. The unit price is replaced by
                    // the newly resolved price.
                    vm.Cantidad = PesoHelper.AjustarAPeso(vm.Cantidad + cantidad);
                    vm.PrecioVentaUnitario = precioFinal;
                }
                else
                {
                    // The new line carries the product cost (PrecioUnitario) and the resolved sale
                    // price. Inserting at index 0 keeps the newest line at the top of the cart.
                    vm = new VentaItemViewModel(producto, cantidad, producto.PrecioUnitario, listaPrecioFinal, ObtenerNombreListaPrecio(listaPrecioFinal), precioFinal);
                    ActualizarListasPrecioDisponibles(vm);
                    vm.UpdateCurrency(SaleCurrency, SaleRate);
                    _carrito.Insert(0, vm);
                    itemAgregado = true;
                }

                // An existing line also gets its available lists refreshed after its quantity
                // changed.
                if (itemExistente != null)
                    ActualizarListasPrecioDisponibles(vm);

                // The cart changes before stock is reserved. Yielding at Render priority lets the
                // row paint before the stock call awaits, and the catches below undo the change on
                // failure.
                NotifyTotalChanged();
                await Dispatcher.Yield(DispatcherPriority.Render);

                try
                {
                    var swStock = Stopwatch.StartNew();
                    // Three cases. Reserving passes a negative delta and may throw
                    // StockInsuficienteException. Ignoring stock keeps the current value.
                    // Otherwise the quantity is subtracted locally: stock 5 minus 2 gives 3.
                    var nuevoStock = actualizarStock
                        ? await UpdateCartStockReservationAsync(producto, -cantidad)
                        : (ignorarStock ? producto.Cantidad : PesoHelper.AjustarAPeso(producto.Cantidad - cantidad));
                    swStock.Stop();

                    // For a new line, ProductoOriginal is the same producto passed in, so the
                    // reserved value is what the cart shows.
                    vm.ProductoOriginal.Cantidad = nuevoStock;
                    _geminiService?.InvalidateProductCache();

                    // In buffered local mode no global stock-change event is raised here; other
                    // modes notify listeners after a real reservation.
                    if (actualizarStock && !UsesBufferedLocalCartStock())
                        App.RaiseStockLevelsChanged();

                    swTotal.Stop();
                    AppLog.Info("Ventas", "AgregarProducto", "Producto agregado al carrito.", "OK",
                        extra: new Dictionary<string, string> { { "ProductoId", producto.Id.ToString(CultureInfo.InvariantCulture) }, { "Producto", producto.Articulo }, { "Cantidad", cantidad.ToString(CultureInfo.InvariantCulture) }, { "StockNuevo", nuevoStock.ToString(CultureInfo.InvariantCulture) } });
                    return vm;
                }
                catch (StockInsuficienteException sex)
                {
                    // A new line is removed. An existing line gets back its previous quantity and
                    // stock, and the totals are refreshed.
                    if (itemAgregado) _carrito.Remove(vm);
                    else { vm.Cantidad = cantidadOriginal; vm.ProductoOriginal.Cantidad = stockOriginal; }

                    Msg(sex.Message, "Stock insuficiente", MessageBoxImage.Warning);
                    AppLog.Advertencia("Ventas", "AgregarProducto", "Stock insuficiente al agregar producto.", "FALLA", extra: new Dictionary<string, string> { { "ProductoId", producto.Id.ToString(CultureInfo.InvariantCulture) }, { "Producto", producto.Articulo }, { "Cantidad", cantidad.ToString(CultureInfo.InvariantCulture) } });
                    NotifyTotalChanged();
                    return null;
                }
                catch
                {
                    // Any other failure rolls back the same way, then rethrows to the outer catch
                    // so it can be classified.
                    if (itemAgregado) _carrito.Remove(vm);
                    else { vm.Cantidad = cantidadOriginal; vm.ProductoOriginal.Cantidad = stockOriginal; }
                    NotifyTotalChanged();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // The outer catch also receives errors from before the cart change, such as the
                // parent query or the FIFO path. A reservation resync pause is shown as
                // information and postponed instead of being logged as an error.
                if (CartReservationFailure.EsPausaDeResincronizacion(ex))
                {
                    Msg(CloudResyncStockMessage, "Stock", MessageBoxImage.Information);
                    AppLog.Advertencia("Ventas", "AgregarProductoResync",
                        "Se pospuso agregar el producto porque se están sincronizando las reservas.", "REINTENTO");
                    return null;
                }
                // Offline write permission denied: the base exception's message is shown to the
                // user.
                if (CartReservationFailure.EsPermisoDeEscrituraDenegado(ex))
                {
                    Msg(ex.GetBaseException().Message, "Escritura sin conexión", MessageBoxImage.Information);
                    AppLog.Advertencia("Ventas", "AgregarProductoBloqueado",
                        "Se pospuso agregar el producto porque esta PC no tiene permiso de escritura offline.",
                        "BLOQUEADO");
                    return null;
                }

                // Every other failure is reported as an internal error and logged with the product
                // and quantity.
                Msg("Error agregando producto: " + ex.Message, "Error Interno", MessageBoxImage.Error);
                AppLog.Error("Ventas", "AgregarProducto", "Error agregando producto al carrito.", ex, "FALLA",
                    extra: new Dictionary<string, string> { { "ProductoId", producto.Id.ToString(CultureInfo.InvariantCulture) }, { "Producto", producto.Articulo }, { "Cantidad", cantidad.ToString(CultureInfo.InvariantCulture) } });
                return null;
            }
        }

        // Ventas.xaml.cs - Método auxiliar para verificar si es una variante para FIFO
        /// <summary>
        /// Un producto entra a la distribucion por variantes si tiene talle o color.
        /// </summary>
        private static bool EsVarianteParaFifo(Producto producto)
        {
            // A null product is never treated as a variant.
            if (producto == null) return false;
            return !string.IsNullOrWhiteSpace(producto.Talle)
                || !string.IsNullOrWhiteSpace(producto.Color);
        }

        /// <summary>
        /// Always returns a new list, empty for null input. It is returned unfiltered when variants
        /// are disabled or no item is referenced as a parent. Otherwise IsCanonicalParent decides
        /// each item, given whether its Id is a parent id within the same set.
        /// </summary>
        private static List<Producto> ExcluirPadresConVariantes(IList<Producto>? productos)
        {
            var candidatos = productos?.ToList() ?? new List<Producto>();
            if (!VariantModeHelper.AreVariantsEnabled() || candidatos.Count == 0)
                return candidatos;

            var parentIds = VariantModeHelper.BuildChildParentIds(candidatos);
            if (parentIds.Count == 0)
                return candidatos;

            return candidatos
                .Where(p => !VariantModeHelper.IsCanonicalParent(p, parentIds.Contains(p.Id)))
                .ToList();
        }

        /// <summary>
        /// Returns false without querying when variants are disabled, the product is null, its Id
        /// is not positive, or it already links to a parent. Otherwise its children are counted in
        /// the database.
        /// </summary>
        private async Task<bool> EsProductoPadreConVariantesAsync(Producto producto)
        {
            if (!VariantModeHelper.AreVariantsEnabled() || producto == null || producto.Id <= 0 ||
                VariantModeHelper.HasParentLink(producto))
            {
                return false;
            }

            var sucursalClause = ProductosSucursalClause();
            // The branch clause is appended with AND only when non-blank. Its @SucursalId
            // parameter comes from GetScopedProductosSucursalId.
            var hijosSql = "SELECT COUNT(1) FROM Productos WHERE PadreID = @PadreId" +
                           (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : " AND " + sucursalClause);
            var cantidadHijos = await _dbHelper.ExecuteScalarAsync<long>(
                hijosSql,
                new
                {
                    PadreId = producto.Id,
                    SucursalId = GetScopedProductosSucursalId()
                });
            return VariantModeHelper.IsCanonicalParent(producto, cantidadHijos > 0);
        }

        /// <summary>
        /// Builds FIFO candidates for a quote. The saved product comes first when its Id is
        /// positive, followed by in-stock variants, and parents with variants are removed at the
        /// end.
        /// </summary>
        private async Task<IList<Producto>> ConstruirCandidatosFifoParaPresupuestoAsync(
            Producto producto,
            bool modoIndumentaria)
        {
            if (producto == null) return Array.Empty<Producto>();

            var candidatos = new List<Producto>();
            if (producto.Id > 0)
                candidatos.Add(producto);

            var codigoBarra = string.IsNullOrWhiteSpace(producto.CodigoBarra)
                ? null
                : producto.CodigoBarra;
            // A product sold by weight outside clothing mode also uses the text fields for the
            // lookup.
            var variosNporPeso = producto.VentaPorPeso && !modoIndumentaria;
            var productoEsVariante = EsVarianteParaFifo(producto);

            // Comparar talle/color cuando el modo lo pide (modoIndumentaria) o cuando el producto seleccionado es una variante real.
            var compararTalleColor = modoIndumentaria || productoEsVariante;
            // The text fields are used when the code alone is not enough. For example, a product
            // with a barcode, not sold by weight, outside clothing mode and without talle or color
            // is searched by barcode only.
            var usarFallbackTexto = variosNporPeso ||
                                    compararTalleColor ||
                                    string.IsNullOrWhiteSpace(codigoBarra);
            var variantes = await _dbHelper.GetVariantesAsync(
                codigoBarra,
                usarFallbackTexto ? producto.Articulo : null,
                usarFallbackTexto ? producto.Marca : null,
                usarFallbackTexto ? producto.Categoria : null,
                compararTalleColor || string.IsNullOrWhiteSpace(codigoBarra) ? producto.Talle : null,
                compararTalleColor || string.IsNullOrWhiteSpace(codigoBarra) ? producto.Color : null,
                soloConStock: true);

            // When talle and color matter, results are narrowed to items with the same variant
            // identity.
            if (compararTalleColor)
                variantes = VariantModeHelper.FilterSameVariantIdentity(variantes, producto);

            foreach (var variante in variantes)
            {
                // Skips the selected product so it is not listed twice.
                if (variante.Id != producto.Id)
                    candidatos.Add(variante);
            }

            return ExcluirPadresConVariantes(candidatos);
        }

        /// <summary>
        /// Returns the first cart line with the same article, brand, code, talle and color,
        /// compared case-insensitively with null brand, code, talle and color treated as empty. A
        /// given list id is clamped to at least 1, so 0 matches list 1; without one, every list
        /// matches.
        /// </summary>
        private VentaItemViewModel? BuscarItemCarritoPorVariante(Producto producto, int? listaPrecioId = null)
        {
            var articulo = producto.Articulo;
            var marca = producto.Marca ?? string.Empty;
            var codigo = producto.CodigoBarra ?? string.Empty;
            var talle = producto.Talle ?? string.Empty;
            var color = producto.Color ?? string.Empty;
            int? listaId = listaPrecioId.HasValue ? Math.Max(1, listaPrecioId.Value) : null;

            return _carrito.FirstOrDefault(vm =>
                (!listaId.HasValue || vm.ListaPrecioId == listaId.Value) &&
                string.Equals(vm.ProductoOriginal.Articulo, articulo, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(vm.ProductoOriginal.Marca ?? string.Empty, marca, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(vm.ProductoOriginal.CodigoBarra ?? string.Empty, codigo, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(vm.ProductoOriginal.Talle ?? string.Empty, talle, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(vm.ProductoOriginal.Color ?? string.Empty, color, StringComparison.OrdinalIgnoreCase));
        }

        // Vaciar carrito (foco protegido + stock + logging)
        private async Task ConfirmarVaciarCarritoAsync()
        {
            // Empties the cart after confirmation, returning stock first. If the stock step
            // throws, the catch shows the message and the cart is left as it was.
            using var cartMutation = CheckoutGate.TryBeginMutation();
            if (cartMutation == null)
                return;
            if (_carrito.Count == 0)
            {
                Msg("No hay artículos en el carrito para borrar.", "Carrito vacío", MessageBoxImage.Information);
                AppLog.Advertencia("Ventas", "VaciarCarrito", "Carrito vacio.", "FALLA");
                return;
            }

            // While a direct remito conversion is active, clearing the cart also cancels that
            // conversion, so the wording changes.
            var mensaje = ConversionRemitoDirectaActiva
                ? "Se va a cancelar la conversión y quitar el remito del carrito. ¿Querés continuar?"
                : "Se van a borrar todos los artículos del carrito. ¿Querés continuar?";
            var titulo = ConversionRemitoDirectaActiva ? "Cancelar conversión" : "Vaciar carrito";

            var owner = Window.GetWindow(this);
            // The dialog is owned by the window only when it is loaded and visible. Otherwise it
            // opens without an owner.
            var resultado = (owner?.IsLoaded == true && owner.IsVisible)
                ? CustomMsgBox.Show(owner, mensaje, titulo,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None)
                : CustomMsgBox.Show(mensaje, titulo,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None);

            if (resultado != MessageBoxResult.Yes)
            {
                AppLog.Advertencia("Ventas", "VaciarCarrito", "El usuario cancelo vaciar carrito.", "CANCELADO");
                return;
            }

            // The snapshot drives the stock return and the logged item count after the cart is
            // cleared.
            var itemsSnapshot = _carrito.ToList();
            // Quantities are summed per product and returned as positive deltas. For example, two
            // lines of product 7 with 2 and 3 give (7, 5). Lines without a product id or with no
            // quantity are skipped, and nothing is returned when the cart holds no reservation.
            List<(int ProductoId, decimal AjusteCantidad)> ajustesStock = CarritoSinReservaStock
                ? new List<(int ProductoId, decimal AjusteCantidad)>()
                : itemsSnapshot
                    .Where(vm => vm.VentaItemProductoId > 0 && vm.Cantidad > 0m)
                    .GroupBy(vm => vm.VentaItemProductoId)
                    .Select(g => (g.Key, g.Sum(vm => vm.Cantidad)))
                    .ToList();

            try
            {
                var bufferedLocalStock = UsesBufferedLocalCartStock();
                if (bufferedLocalStock)
                {
                    // Buffered mode makes one reservation call per product and writes the result
                    // to every line of that product.
                    foreach (var ajuste in ajustesStock)
                    {
                        var producto = itemsSnapshot.First(vm =>
                            vm.VentaItemProductoId == ajuste.ProductoId).ProductoOriginal;
                        var nuevoStock = await UpdateCartStockReservationAsync(
                            producto, ajuste.AjusteCantidad);
                        foreach (var sc in itemsSnapshot.Where(vm =>
                                     vm.VentaItemProductoId == ajuste.ProductoId))
                            sc.ProductoOriginal.Cantidad = nuevoStock;
                    }
                }
                else if (ajustesStock.Count > 0)
                {
                    var ajustesPendientes = ajustesStock
                        .Select(a => (a.ProductoId, a.AjusteCantidad))
                        .ToList();
                    IReadOnlyDictionary<int, decimal>? stocksActuales = null;
                    // The cloud cart stock state returns persisted stock values. Otherwise a batch
                    // local update is made with fastLocalCartCommit.
                    if (CloudCartStockState.Supports(_dbHelper))
                    {
                        stocksActuales = await _cloudCartStock
                            .ApplyAsync(_dbHelper, ajustesPendientes);
                    }
                    else
                    {
                        await UpdateCartStocksAsync(ajustesPendientes, fastLocalCartCommit: true);
                    }

                    foreach (var ajuste in ajustesStock)
                    {
                        var items = itemsSnapshot
                            .Where(vm => vm.VentaItemProductoId == ajuste.ProductoId)
                            .ToList();
                        // The persisted value is preferred. Without it the stock is computed
                        // locally: a line showing 10 with 5 returned gives 15.
                        var nuevoStock =
                            (stocksActuales != null &&
                             stocksActuales.TryGetValue(ajuste.ProductoId, out var stockPersistido))
                                ? stockPersistido
                                : PesoHelper.AjustarAPeso(
                                    items[0].ProductoOriginal.Cantidad + ajuste.AjusteCantidad);
                        foreach (var vm in items)
                            vm.ProductoOriginal.Cantidad = nuevoStock;
                    }
                }

                // Listeners are notified only when stock was returned outside buffered mode.
                if (ajustesStock.Count > 0 && !bufferedLocalStock)
                    App.RaiseStockLevelsChanged();

                // The applied credit note and the cart are cleared only after all stock was
                // returned.
                _notaCreditoAplicada = null;
                _carrito.Clear();
                CancelarConversionRemitoSiCarritoVacio();
                _geminiService?.InvalidateProductCache();

                AppLog.Info("Ventas", "VaciarCarrito", "Carrito vaciado.", "OK",
                    extra: new Dictionary<string, string> { { "Items", itemsSnapshot.Count.ToString(CultureInfo.InvariantCulture) } });

                // Focus is restored at Input priority so keyboard shortcuts keep reaching this
                // control after the dialog closes.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    Keyboard.Focus(this);
                    if (!this.IsKeyboardFocusWithin)
                        this.Focus();
                }, DispatcherPriority.Input);
            }
            catch (Exception ex)
            {
                Msg("No se pudieron eliminar los artículos del carrito: " + ex.Message, titulo, MessageBoxImage.Error);
                AppLog.Error("Ventas", "VaciarCarrito", "Error al vaciar carrito.", ex, "FALLA");
            }
        }

        /// <summary>
        /// Loads one product by Id within the current branch scope, casting Cantidad and
        /// ToleranciaPeso to decimal. It reads through CloudOfflineFastReadHelper with the value
        /// 2500 passed as given, and returns null when no row matches.
        /// </summary>
        private async Task<Producto?> ObtenerProductoPorIdAsync(int productoId, CancellationToken cancellationToken = default)
        {
            var sucursalClause = ProductosSucursalClause();
            var sql = @"SELECT Id, SucursalId, NumeroSucursal, Articulo, Marca, Categoria, Talle, Color, CodigoBarra, PrecioVenta,
                                         PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5,
                                         CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad, PrecioUnitario,
                                         AlicuotaIva, VentaPorPeso,
                                         CAST(ToleranciaPeso AS DECIMAL(18,3)) AS ToleranciaPeso, ImagenPath, ImagenUrl
                                 FROM Productos WHERE Id = @Id" +
                                 (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : " AND " + sucursalClause);
            return (await CloudOfflineFastReadHelper.ExecuteReadAsync(_dbHelper,
                (db, ct) => db.QueryAsync<Producto>(sql, new { Id = productoId, SucursalId = GetScopedProductosSucursalId() }, ct, nameof(ObtenerProductoPorIdAsync)),
                "Ventas.ObtenerProductoPorId",
                cancellationToken,
                2500))
                .FirstOrDefault();
        }

        /// <summary>
        /// Takes the cart gate before loading, so a busy gate or an unknown Id returns null. It
        /// always runs the parent-with-variants check when delegating.
        /// </summary>
        private async Task<VentaItemViewModel?> AgregarProductoAsync(int productoIdParaAgregar, decimal cantidad = 1m, bool actualizarStock = true, bool ignorarStock = false, int? listaPrecioId = null)
        {
            using var cartMutation = CheckoutGate.TryBeginMutation();
            if (cartMutation == null)
                return null;

            var producto = await ObtenerProductoPorIdAsync(productoIdParaAgregar);
            if (producto == null) return null;
            return await AgregarProductoAsync(producto, cantidad, actualizarStock, ignorarStock, listaPrecioId, omitirValidacionPadre: false);
        }

        /// <summary>
        /// Swaps the main content for a new NuevoProducto view. A message is shown if the main
        /// window is not MainWindow or has no content host.
        /// </summary>
        private void btnNuevo_Click(object s, RoutedEventArgs e)
        {
            try
            {
                if (Application.Current.MainWindow is MainWindow mainWindow && mainWindow.MainContent != null)
                    mainWindow.MainContent.Content = new NuevoProducto();
                else Msg("No se pudo abrir 'Nuevo Producto'.", "Error UI", MessageBoxImage.Error);
            }
            catch (Exception ex) { Msg("Error al abrir 'Nuevo Producto':\n" + ex.Message, "Error UI", MessageBoxImage.Error); }
        }
    }
}
