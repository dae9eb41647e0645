/*
 * Removes cart items, rebuilds cart rows from stored sale lines and remito lines, picks the price
 * list and price for each product, and handles grid edits of a row's list and quantity. A list
 * change goes from the row combo through TryGetSelectedListaPrecioId and
 * CambiarListaPrecioItemAsync to TryResolverListaPrecioParaProducto. The change then merges into
 * an equal row found by BuscarItemCarritoEquivalente or switches the row's list, before totals and
 * grid are refreshed. The methods share _carrito, _notaCreditoAplicada and several guard flags.
 * dgVentas_BeginningEdit must run before dgVentas_CellEditEnding so _cantidadOriginal holds the
 * quantity from before the edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ClosedXML.Excel;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Helpers;
using QRCoder;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Removes an item optimistically: the row leaves the grid first, then the stock
        /// reservation is updated, and the row returns to its old position if anything throws. The
        /// mutation token from CheckoutGate is held until the method ends, across every await.
        /// </summary>
        private async Task EliminarItemAsync(VentaItemViewModel itemVm)
        {
            // A null token means the gate refused this mutation, so the method returns without
            // touching the cart.
            using var cartMutation = CheckoutGate.TryBeginMutation();
            if (cartMutation == null)
            {
                return;
            }

            // Removal is refused while a remito conversion is running; the helper shows its own
            // message when asked to.
            if (RechazarMutacionDuranteConversion(mostrarMensaje: true))
            {
                return;
            }

            if (itemVm == null) return;
            // The index and the applied credit note are captured before any change so the catch
            // block can restore both; IndexOf gives -1 when the item is no longer in the cart.
            var indiceOriginal = _carrito.IndexOf(itemVm);
            var removidoVisualmente = false;
            var notaCreditoOriginal = _notaCreditoAplicada;
            var swTotal = Stopwatch.StartNew();

            try
            {
                if (indiceOriginal >= 0)
                {
                    _carrito.RemoveAt(indiceOriginal);
                    removidoVisualmente = true;
                    // A saldo-a-favor row belongs to the applied credit note, so removing it also
                    // clears the note before totals are recalculated.
                    if (EsItemSaldoAFavor(itemVm)) _notaCreditoAplicada = null;
                    NotifyTotalChanged();
                    // Yielding at Render priority lets the grid repaint without the row before the
                    // reservation call, which can take time.
                    await Dispatcher.Yield(DispatcherPriority.Render);
                }

                // No permitir remover ítems de ajuste (opcional: permitir). Aquí lo permitimos.
                var swStock = Stopwatch.StartNew();
                // Only product rows (id above zero) hold a reservation, and only when the cart
                // reserves stock; the stock value returned is written back to the product.
                if (!CarritoSinReservaStock && itemVm.VentaItemProductoId > 0) // si es producto
                {
                    var nuevoStock = await UpdateCartStockReservationAsync(
                        itemVm.ProductoOriginal,
                        itemVm.Cantidad);
                    itemVm.ProductoOriginal.Cantidad = nuevoStock;
                }
                swStock.Stop();

                // When the item was not found by index at the start, it is removed by reference
                // only after the reservation step, so the catch block has nothing to restore.
                if (!removidoVisualmente)
                {
                    _carrito.Remove(itemVm);
                    if (EsItemSaldoAFavor(itemVm)) _notaCreditoAplicada = null;
                    NotifyTotalChanged();
                }
                // Once the cart has changed, a pending remito conversion is cancelled if the cart
                // is now empty, and the service's product cache is invalidated when that service
                // exists.
                CancelarConversionRemitoSiCarritoVacio();
                _geminiService?.InvalidateProductCache();
                // Other views are notified of stock changes only for reserved product rows, and
                // not when cart stock changes are kept in a local buffer.
                if (!CarritoSinReservaStock && itemVm.VentaItemProductoId > 0 && !UsesBufferedLocalCartStock())
                {
                    App.RaiseStockLevelsChanged();
                }
                swTotal.Stop();

                // Invariant culture keeps ids and quantities such as 1.5 written with a dot
                // whatever the user's locale.
                AppLog.Info(
                    "Ventas",
                    "EliminarItem",
                    "Item eliminado del carrito.",
                    resultado: "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["ProductoId"] = itemVm.VentaItemProductoId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Producto"] = itemVm.Articulo,
                        ["Cantidad"] = itemVm.Cantidad.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    });

                // Focus returns to the control at Input priority, after the grid has handled the
                // removal; Focus() is a second try when Keyboard.Focus left focus outside it.
                await Dispatcher.InvokeAsync(() =>
                {
                    Keyboard.Focus(this);

                    if (!IsKeyboardFocusWithin)
                    {
                        Focus();
                    }
                }, DispatcherPriority.Input);
            }
            catch (Exception ex)
            {
                // Rollback happens only if this call removed the row and it is still missing.
                // Math.Clamp keeps the index valid if the cart shrank meanwhile: original index 4
                // in a cart now holding 2 items restores at position 2, the end.
                if (removidoVisualmente && !_carrito.Contains(itemVm))
                {
                    var indiceRestaurado = Math.Clamp(indiceOriginal, 0, _carrito.Count);
                    _carrito.Insert(indiceRestaurado, itemVm);

                    // The previous credit note is put back only for a credit row; for other rows
                    // the field was never changed here.
                    if (EsItemSaldoAFavor(itemVm)) _notaCreditoAplicada = notaCreditoOriginal;
                    NotifyTotalChanged();
                }

                // A resync pause is not treated as an error: the row is already restored, the user
                // is told, and the method returns before the error log.
                if (CartReservationFailure.EsPausaDeResincronizacion(ex))
                {
                    Msg(
                        CloudResyncStockMessage,
                        "Stock",
                        MessageBoxImage.Information);

                    AppLog.Advertencia(
                        "Ventas",
                        "EliminarItemResync",
                        "Se pospuso quitar el producto porque se están sincronizando las reservas. Se conservó el ítem.",
                        "REINTENTO");
                    return;
                }

                Msg("Error al eliminar item: " + ex.Message, "Error Interno", MessageBoxImage.Error);
                AppLog.Error(
                    "Ventas",
                    "EliminarItem",
                    "Error al eliminar item del carrito.",
                    ex,
                    resultado: "FALLA");
            }
        }

        /// <summary>
        /// Rebuilds a cart row from a stored sale line. A line without unit price gets amount /
        /// quantity rounded to 2 decimals, e.g. Importe 100 and Cantidad 3 give 33.33; with
        /// quantity 0 the stored price is kept. The product holds only the fields copied from the
        /// line.
        /// </summary>
        private VentaItemViewModel CrearViewModelDesdeVentaItem(VentaItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            var precioUnitario = item.PrecioVenta;
            if (precioUnitario <= 0 && item.Cantidad > 0)
            {
                precioUnitario = Math.Round(item.Importe / item.Cantidad, 2, MidpointRounding.AwayFromZero);
            }

            var producto = new Producto
            {
                Id = item.ProductoId,
                SucursalId = item.ProductoSucursalId,
                NumeroSucursal = item.ProductoNumeroSucursal,
                Articulo = item.Articulo ?? string.Empty,
                Marca = item.Marca,
                Categoria = item.Categoria,
                CodigoBarra = item.CodigoBarra,
                PrecioVenta = precioUnitario,
                AlicuotaIva = item.AlicuotaIva,
                VentaPorPeso = item.VentaPorPeso,
                UnidadMedida = item.UnidadMedida,
                Talle = item.Talle,
                Color = item.Color,
                VarianteAtributo1Nombre = item.Atributo1Nombre,
                VarianteAtributo2Nombre = item.Atributo2Nombre
            };

            // Usar constructor del VM que preserva precio/subtotal (no recalcula por fecha)
            var listaId = item.ListaPrecioId <= 0 ? 1 : item.ListaPrecioId;
            // A list id of 0 or below becomes list 1, and the resolved unit price is handed to the
            // constructor before the offered lists are loaded.
            var itemVm = new VentaItemViewModel(
                producto,
                item.Cantidad,
                item.CostoUnitarioAlVender,
                listaId,
                ObtenerNombreListaPrecio(listaId),
                precioUnitario);
            ActualizarListasPrecioDisponibles(itemVm);
            return itemVm;
        }
        /// <summary>
        /// Builds a cart row from a remito line. The quantity passes through
        /// PesoHelper.AjustarAPeso before the price division, so a derived unit price matches the
        /// adjusted quantity. Unlike the sale-line version, it does not load the offered lists.
        /// </summary>
        private VentaItemViewModel CrearViewModelDesdeRemitoItem(RemitoItem item, int listaPrecioCabecera)
        {
            var cantidad = PesoHelper.AjustarAPeso(item.Cantidad);
            var precioUnitario = item.PrecioUnitario;
            if (precioUnitario <= 0 && cantidad > 0)
            {
                precioUnitario = Math.Round(item.Importe / cantidad, 2, MidpointRounding.AwayFromZero);
            }

            var listaId = item.ListaPrecioId > 0
                ? item.ListaPrecioId
                : (listaPrecioCabecera > 0 ? listaPrecioCabecera : 1);
            // A missing product id becomes 0, a missing branch becomes the current branch, and the
            // product's stock quantity is set to 0.
            var producto = new Producto
            {
                Id = item.ProductoId ?? 0,
                SucursalId = item.SucursalId > 0
                    ? item.SucursalId
                    : SucursalContextHelper.GetCurrentSucursalId(),
                Articulo = item.Articulo ?? string.Empty,
                Marca = item.Marca,
                Categoria = item.Categoria,
                CodigoBarra = item.CodigoBarra,
                PrecioVenta = precioUnitario,
                PrecioUnitario = precioUnitario,
                AlicuotaIva = item.AlicuotaIvaAplicada,
                VentaPorPeso = item.VentaPorPeso,
                UnidadMedida = item.UnidadMedida,
                Talle = item.Talle,
                Color = item.Color,
                VarianteAtributo1Nombre = item.Atributo1Nombre,
                VarianteAtributo2Nombre = item.Atributo2Nombre,
                Cantidad = 0
            };

            return new VentaItemViewModel(
                producto,
                cantidad,
                item.CostoUnitario,
                listaId,
                ObtenerNombreListaPrecio(listaId),
                precioUnitario);
        }

        /// <summary>
        /// Looks the name up in _listasPrecios, then in ListasPreciosActivas, and falls back to
        /// "Lista {id}", so the result is never null; ids of 0 or below are looked up as 1.
        /// </summary>
        private string ObtenerNombreListaPrecio(int listaPrecioId)
        {
            var id = listaPrecioId <= 0 ? 1 : listaPrecioId;

            return _listasPrecios.FirstOrDefault(l => l.Id == id)?.Nombre
                   ?? ListasPreciosActivas.FirstOrDefault(l => l.Id == id)?.Nombre
                   ?? $"Lista {id}";
        }

        /// <summary>
        /// Offers the active lists, or the active entries of _listasPrecios when that collection is
        /// empty, keeping only lists where the product's price is above zero. Orden 0 sorts by id
        /// instead, with id as tie-break: {Id 1, Orden 0}, {Id 2, Orden 5}, {Id 3, Orden 2} sort as
        /// 1, 3, 2.
        /// </summary>
        private IReadOnlyList<ListaPrecio> ObtenerListasPrecioDisponibles(Producto producto)
        {
            if (producto == null)
            {
                return Array.Empty<ListaPrecio>();
            }

            return (ListasPreciosActivas.Count > 0
                    ? ListasPreciosActivas
                    : new ObservableCollection<ListaPrecio>(_listasPrecios.Where(l => l.Activa)))
                .Where(l => l != null && PrecioListaHelper.GetPrecioVenta(producto, l.Id) > 0)
                .OrderBy(l => l.Orden == 0 ? l.Id : l.Orden)
                .ThenBy(l => l.Id)
                .ToList();
        }

        /// <summary>
        /// Chooses, in order, the preferred list if it has a price, the only offered list, list 1
        /// if offered, or the first offered list in display order. hizoFallback is true when the
        /// chosen list differs from the preferred one. False means no list gave a price above zero,
        /// and the outputs stay at list 1 and price 0.
        /// </summary>
        private bool TryResolverListaPrecioParaProducto(
            Producto producto,
            int listaPrecioIdPreferida,
            out int listaPrecioResuelta,
            out decimal precioResuelto,
            out bool hizoFallback)
        {
            listaPrecioResuelta = 1;
            precioResuelto = 0m;
            hizoFallback = false;

            if (producto == null)
            {
                return false;
            }

            var preferida = listaPrecioIdPreferida <= 0 ? 1 : listaPrecioIdPreferida;
            var precioPreferido = PrecioListaHelper.GetPrecioVenta(producto, preferida);
            if (precioPreferido > 0)
            {
                listaPrecioResuelta = preferida;
                precioResuelto = precioPreferido;
                return true;
            }

            var disponibles = ObtenerListasPrecioDisponibles(producto);

            // Example: preferred list 2 has no price and only list 3 has one, so the result is
            // list 3 with hizoFallback true.
            if (disponibles.Count == 1)
            {
                listaPrecioResuelta = disponibles[0].Id;
                precioResuelto = PrecioListaHelper.GetPrecioVenta(producto, disponibles[0].Id);
                hizoFallback = listaPrecioResuelta != preferida;
                return true;
            }

            // Regla de producto único: mostrar/cobrar siempre lista 1 cuando exista.
            if (disponibles.FirstOrDefault(l => l.Id == 1) != null)
            {
                listaPrecioResuelta = 1;
                precioResuelto = PrecioListaHelper.GetPrecioVenta(producto, 1);
                hizoFallback = preferida != 1;
                return precioResuelto > 0;
            }

            // The offered lists already exclude those without a positive price, so this is the
            // earliest one in display order.
            var primera = disponibles.FirstOrDefault();
            if (primera != null)
            {
                listaPrecioResuelta = primera.Id;
                precioResuelto = PrecioListaHelper.GetPrecioVenta(producto, primera.Id);
                hizoFallback = primera.Id != preferida;
                return precioResuelto > 0;
            }

            return false;
        }

        /// <summary>
        /// Replaces the row's offered lists through SetListasPreciosDisponibles; null items, rows
        /// without a product id and adjustment rows are skipped.
        /// </summary>
        private void ActualizarListasPrecioDisponibles(VentaItemViewModel itemVm)
        {
            if (itemVm == null || itemVm.VentaItemProductoId <= 0 || EsItemAjuste(itemVm))
            {
                return;
            }

            itemVm.SetListasPreciosDisponibles(ObtenerListasPrecioDisponibles(itemVm.ProductoOriginal));
        }

        /// <summary>
        /// Uses the same filter as ActualizarListasPrecioDisponibles, but clears and refills the
        /// row's ListasPreciosDisponibles collection directly instead of calling
        /// SetListasPreciosDisponibles.
        /// </summary>
        private void CargarListasPrecioDisponiblesSinCambiarPrecio(VentaItemViewModel itemVm)
        {
            if (itemVm == null || itemVm.VentaItemProductoId <= 0 || EsItemAjuste(itemVm))
            {
                return;
            }

            itemVm.ListasPreciosDisponibles.Clear();
            foreach (var lista in ObtenerListasPrecioDisponibles(itemVm.ProductoOriginal))
            {
                itemVm.ListasPreciosDisponibles.Add(lista);
            }
        }

        /// <summary>
        /// The header list is the list of the first product row in cart order, skipping
        /// adjustments. With no product rows, or a first row whose list is 0 or less, it falls back
        /// to ListaPrecioSeleccionadaId.
        /// </summary>
        private int ObtenerListaPrecioCabeceraVenta()
        {
            var item = _carrito
                .Where(vm => vm.VentaItemProductoId > 0 && !EsItemAjuste(vm))
                .ToList();

            if (item.Count == 0)
            {
                return ListaPrecioSeleccionadaId;
            }

            var lista = item[0].ListaPrecioId;
            return lista > 0 ? lista : ListaPrecioSeleccionadaId;
        }

        /// <summary>
        /// Finds a row to merge into: same product id, same list (0 or less counts as 1), not an
        /// adjustment, unit price equal within 0.000001. The excluded row is compared by reference
        /// so a row never matches itself; producto must not be null.
        /// </summary>
        private VentaItemViewModel BuscarItemCarritoEquivalente(
            Producto producto,
            int listaPrecioId,
            decimal precioVentaUnitario,
            VentaItemViewModel excluir = null)
        {
            var productoId = producto.Id;
            var listaId = listaPrecioId <= 0 ? 1 : listaPrecioId;

            return _carrito.FirstOrDefault(item =>
                !ReferenceEquals(item, excluir) &&
                item.VentaItemProductoId == productoId &&
                item.ListaPrecioId == listaId &&
                !EsItemAjuste(item) &&
                Math.Abs(item.PrecioVentaUnitario - precioVentaUnitario) < 0.000001m);
        }

        /// <summary>
        /// Handles a row's price-list combo. The mutation token is held across the await, and when
        /// the change is rejected the combo is set back to the row's current list.
        /// </summary>
        private async void ListaPrecioItem_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using var cartMutation = CheckoutGate.TryBeginMutation();
            if (cartMutation == null)
            {
                return;
            }

            // During a direct remito conversion the combo is forced back to the row's current
            // list, so the row's list cannot change.
            if (ConversionRemitoDirectaActiva)
            {
                if (sender is ComboBox lockedCombo && lockedCombo.DataContext is VentaItemViewModel lockedItemVm)
                {
                    lockedCombo.SelectedValue = lockedItemVm.ListaPrecioId;
                }

                return;
            }

            if (sender is not ComboBox combo ||
                combo.DataContext is not VentaItemViewModel itemVm ||
                !TryGetSelectedListaPrecioId(combo.SelectedValue, out var listaPrecioId))
            {
                return;
            }

            // A selection equal to the row's current list ends here without changes, which also
            // covers the combo being set back below.
            if (listaPrecioId == itemVm.ListaPrecioId) return;

            if (!await CambiarListaPrecioItemAsync(itemVm, listaPrecioId))
            {
                combo.SelectedValue = itemVm.ListaPrecioId;
            }
        }

        /// <summary>
        /// Accepts int, short, long up to int.MaxValue and invariant-culture integer strings; only
        /// values above zero are valid. "3" gives 3 and true, and 0L gives false. A long above
        /// int.MaxValue reaches default and gives false with the out value left at 1.
        /// </summary>
        private static bool TryGetSelectedListaPrecioId(object selectedValue, out int listaPrecioId)
        {
            listaPrecioId = 1;

            switch (selectedValue)
            {
                case int int32Value:
                    listaPrecioId = int32Value;
                    return int32Value > 0;
                case long int64Value when int64Value <= int.MaxValue:
                    listaPrecioId = (int)int64Value;
                    return listaPrecioId > 0;
                case short int16Value:
                    listaPrecioId = int16Value;
                    return int16Value > 0;
                case string text when int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed):
                    listaPrecioId = parsed;
                    return parsed > 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; false means the row did not change. If
        /// another row has the same product, resolved list and price, the quantities are merged
        /// into it and this row is removed; otherwise this row takes the new list and price.
        /// </summary>
        private Task<bool> CambiarListaPrecioItemAsync(VentaItemViewModel itemVm, int listaPrecioId)
        {
            if (itemVm.VentaItemProductoId <= 0 || EsItemAjuste(itemVm)) return Task.FromResult(false);

            if (!TryResolverListaPrecioParaProducto(itemVm.ProductoOriginal, listaPrecioId, out var listaResuelta, out var precioResuelto, out var hizoFallback))
            {
                Msg($"El producto '{itemVm.Articulo}' no tiene precio disponible en ninguna lista activa.", "Precio no disponible", MessageBoxImage.Warning);
                return Task.FromResult(false);
            }

            // Warns only when the resolver moved away from the chosen list, e.g. choosing list 2,
            // which has no price, for a product priced only in list 1 resolves to list 1.
            if (hizoFallback && listaResuelta != listaPrecioId)
            {
                Msg($"El producto '{itemVm.Articulo}' no tiene precio para {ObtenerNombreListaPrecio(listaPrecioId)}. Se mantiene {ObtenerNombreListaPrecio(listaResuelta)}.", "Precio no disponible", MessageBoxImage.Warning);
            }

            var itemExistente = BuscarItemCarritoEquivalente(itemVm.ProductoOriginal, listaResuelta, precioResuelto, itemVm);
            if (itemExistente != null)
            {
                // Rows of 2 and 3 become one row of 5, then adjusted by PesoHelper.AjustarAPeso.
                itemExistente.Cantidad = PesoHelper.AjustarAPeso(itemExistente.Cantidad + itemVm.Cantidad);
                ActualizarListasPrecioDisponibles(itemExistente);
                _carrito.Remove(itemVm);
            }
            else
            {
                itemVm.SetListaPrecio(listaResuelta, ObtenerNombreListaPrecio(listaResuelta), precioResuelto);
                ActualizarListasPrecioDisponibles(itemVm);
            }

            NotifyTotalChanged();
            RefreshVentasGrid();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Moves every product row to the given list with the same resolution and merge rules as a
        /// single-row change. _aplicandoListaPrecioATodos blocks re-entry during the loop and is
        /// reset in finally even on an exception; the call does nothing during a direct remito
        /// conversion.
        /// </summary>
        private void AplicarListaPrecioSeleccionadaATodos(int listaPrecioId)
        {
            if (_aplicandoListaPrecioATodos || ConversionRemitoDirectaActiva)
            {
                return;
            }

            // The rows are copied with ToList because merges remove rows from _carrito during the
            // loop.
            var itemsProducto = _carrito
                .Where(item => item.VentaItemProductoId > 0 && !EsItemAjuste(item))
                .ToList();

            if (itemsProducto.Count == 0)
            {
                return;
            }

            _aplicandoListaPrecioATodos = true;

            try
            {
                var itemsFallback = 0;
                var itemsSinPrecio = 0;

                foreach (var itemVm in itemsProducto)
                {
                    if (!TryResolverListaPrecioParaProducto(
                        itemVm.ProductoOriginal,
                        listaPrecioId,
                        out var listaResuelta,
                        out var precioResuelto,
                        out var hizoFallback))
                    {
                        // A row with no price in any list keeps its list and price and is counted
                        // for the summary.
                        ActualizarListasPrecioDisponibles(itemVm);
                        itemsSinPrecio++;
                        continue;
                    }

                    if (hizoFallback)
                    {
                        itemsFallback++;
                    }

                    // A row already on the resolved list at the same price is left as it is,
                    // though it was still counted as a fallback above if the resolver fell back.
                    var yaTieneListaYPrecio =
                        itemVm.ListaPrecioId == listaResuelta &&
                        Math.Abs(itemVm.PrecioVentaUnitario - precioResuelto) < 0.000001m;
                    if (yaTieneListaYPrecio)
                    {
                        ActualizarListasPrecioDisponibles(itemVm);
                        continue;
                    }

                    // Two rows of one product that resolve to the same list and price end up
                    // merged into a single row.
                    var itemExistente = BuscarItemCarritoEquivalente(itemVm.ProductoOriginal, listaResuelta, precioResuelto, itemVm);
                    if (itemExistente != null)
                    {
                        itemExistente.Cantidad = PesoHelper.AjustarAPeso(itemExistente.Cantidad + itemVm.Cantidad);
                        ActualizarListasPrecioDisponibles(itemExistente);
                        _carrito.Remove(itemVm);
                    }
                    else
                    {
                        itemVm.SetListaPrecio(listaResuelta, ObtenerNombreListaPrecio(listaResuelta), precioResuelto);
                        ActualizarListasPrecioDisponibles(itemVm);
                    }
                }

                NotifyTotalChanged();
                RefreshVentasGrid();

                // One summary covers the whole run: 2 fallbacks and 1 row without price give two
                // sentences joined by ". " plus a final period.
                if (itemsFallback > 0 || itemsSinPrecio > 0)
                {
                    var mensajes = new List<string>();

                    if (itemsFallback > 0)
                    {
                        mensajes.Add($"{itemsFallback} producto(s) pasaron automáticamente a una lista con precio disponible");
                    }

                    if (itemsSinPrecio > 0)
                    {
                        mensajes.Add($"{itemsSinPrecio} producto(s) se dejaron sin cambios porque no tienen ningún precio activo");
                    }

                    Msg(string.Join(". ", mensajes) + ".", "Aplicación parcial de lista", MessageBoxImage.Information);
                }
            }
            finally
            {
                _aplicandoListaPrecioATodos = false;
            }
        }



        /// <summary>
        /// Every column's edit is cancelled when PuedeMutarCarrito is false. Columns are matched by
        /// header text, so this logic and CellEditEnding depend on the header staying "Cantidad".
        /// </summary>
        private void dgVentas_BeginningEdit(object s, DataGridBeginningEditEventArgs e)
        {
            if (!PuedeMutarCarrito)
            {
                e.Cancel = true;
                return;
            }

            var headerText = e.Column.Header?.ToString();
            if (headerText == "Cantidad")
            {
                if (e.Row.Item is VentaItemViewModel item)
                {
                    _cantidadOriginal = item.Cantidad; // ✅ Guardar para posible revert
                }
            }
        }

        /// <summary>
        /// Focuses and selects the quantity editor at Input priority, after the cell has built its
        /// editing element, so typing replaces the old value.
        /// </summary>
        private void dgVentas_PreparingCellForEdit(object s, DataGridPreparingCellForEditEventArgs e)
        {
            var headerText = e.Column.Header?.ToString();
            if (headerText != "Cantidad") return;

            if (FindCantidadEditor(e.EditingElement) is TextBox tb)
            {
                tb.Dispatcher.BeginInvoke(() =>
                {
                    tb.Focus();
                    tb.SelectAll();
                }, DispatcherPriority.Input);
            }
        }

/// <summary>
/// Skips commits raised by its own CommitEdit, cancelled edits and other columns, then reads,
/// validates and adjusts the quantity. Unchanged values are ignored; otherwise WPF's own commit is
/// cancelled, the change is processed asynchronously, and the cell is committed in code only when
/// processing returns true.
/// </summary>
private async void dgVentas_CellEditEnding(object s, DataGridCellEditEndingEventArgs e)
{
    if (_omitirCellEditEnding) return;
    if (e.EditAction == DataGridEditAction.Cancel) return;
    if (e.Column.Header?.ToString() != "Cantidad") return;

    var item = e.Row.Item;
    if (item is not VentaItemViewModel itemVm) return;

    // The editing element may be the TextBox itself or a container holding it; tb can remain null.
    TextBox tb = e.EditingElement as TextBox;
    if (tb == null && e.EditingElement is FrameworkElement fe)
    {
        tb = FindCantidadEditor(fe);
    }

    if (!TryObtenerCantidadEditada(itemVm, tb, out var cantNueva))
    {
        e.Cancel = true; // detenemos el edit; el foco lo mantendremos en el editor
        return;
    }
    cantNueva = PesoHelper.AjustarAPeso(cantNueva);

    // SÓLO si cambió lo procesamos (evita reentradas por otros cambios)
    if (cantNueva == _cantidadOriginal) return;
    // While an earlier ProcesarEdicionCantidadAsync is still awaiting, a second edit is simply
    // dropped.
    if (_procesandoEdicionCantidad) return;   // guardia extra

    // Cancelamos el commit visual mientras validamos/actualizamos,
    // para evitar side-effects de CellEditEnding con transform/decimals.
    e.Cancel = true;

    _procesandoEdicionCantidad = true;
    try
    {
        if (await ProcesarEdicionCantidadAsync(itemVm, cantNueva, tb))
        {
            // Confirmar ediciun aqui evita reentrar en CellEditEnding y corrompe la fila con Enter.
            if (s is DataGrid dg)
            {
                // The flag makes the CellEditEnding raised by CommitEdit return at once, and
                // finally clears it even if the commit throws.
                _omitirCellEditEnding = true;
                try
                {
                    dg.CommitEdit(DataGridEditingUnit.Cell, true);
                }
                finally
                {
                    _omitirCellEditEnding = false;
                }
            }
        }
        // NO volvemos a tocar e.EditingElement ni e.Cancel aquí.
    }
    catch (Exception ex) when (IsCloudResyncException(ex))
    {
        // On a cloud resync the original quantity comes back and the user is asked to retry; other
        // exceptions also restore it but are logged as errors, and finally clears the processing
        // flag on both paths.
        RestaurarCantidadOriginal(itemVm, tb);
        Msg(
            CloudResyncStockMessage,
            "Stock",
            MessageBoxImage.Information);
        AppLog.Advertencia(
            "Ventas",
            "EditarCantidadResync",
            "La edición de cantidad se pospuso porque PRIRATO Nube está actualizando operaciones pendientes.",
            "REINTENTO");
    }
    catch (Exception ex)
    {
        RestaurarCantidadOriginal(itemVm, tb);

        Msg(
            "No se pudo aplicar la cantidad ingresada. La cantidad original fue restaurada.",
            "Edición de cantidad",
            MessageBoxImage.Warning);

        AppLog.Error(
            "Ventas",
            "EditarCantidadNoControlada",
            "Se controló una excepción inesperada al editar la cantidad del carrito.",
            ex,
            resultado: "FALLA");
    }
    finally
    {
        _procesandoEdicionCantidad = false;
    }
}

        /// <summary>
        /// Without a TextBox the row's current quantity is used if above zero. Text that does not
        /// parse, is zero or negative, or fails the row's own validation restores the original
        /// quantity, warns and returns false.
        /// </summary>
        private bool TryObtenerCantidadEditada(VentaItemViewModel itemVm, TextBox tb, out decimal cantidad)
        {
            cantidad = itemVm.Cantidad;

            if (tb == null)
            {
                if (cantidad <= 0)
                {
                    RestaurarCantidadOriginal(itemVm, tb);
                    Msg("Cantidad inválida.", "Edición Inválida", MessageBoxImage.Warning);
                    return false;
                }

                return true;
            }

            var txt = tb.Text;

            if (string.IsNullOrWhiteSpace(txt))
            {
                // Clearing the cell and confirming sets the quantity to 1, written back in the
                // current culture's format.
                cantidad = 1;
                tb.Text = FormatCantidadEditable(itemVm, cantidad, System.Globalization.CultureInfo.CurrentCulture);
                return true;
            }

            if (!NumberParsingHelper.TryParseCantidad(txt, out var parsed) || parsed <= 0)
            {
                RestaurarCantidadOriginal(itemVm, tb);
                Msg("Cantidad inválida.", "Edición Inválida", MessageBoxImage.Warning);
                return false;
            }

            cantidad = parsed;

            // When the row's validator gives no message, a generic "too large" text is shown
            // instead.
            if (!itemVm.TryValidateCantidad(cantidad, out var validationError))
            {
                RestaurarCantidadOriginal(itemVm, tb);
                Msg(
                    validationError ?? "La cantidad ingresada es demasiado grande para este item.",
                    "Edición Inválida",
                    MessageBoxImage.Warning);
                return false;
            }

            return true;
        }
    }
}
