/*
 * Handles two cart changes in the sales screen: it refreshes cart lines when a product changes,
 * and it adds a manual adjustment or credit-balance line. The product handler re-reads each
 * affected product from the database and updates the line's cached product data and price list.
 * The adjustment method runs the user through a guard chain (checkout gate, conversion state,
 * permission, owner window, existing credit), then a dialog. It inserts the resulting line at the
 * top of the cart and logs it. Both paths hold a checkout-gate mutation token for their whole run,
 * so they don't overlap with other guarded cart changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using static sistemaStock.Helpers.PdfHelper;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Microsoft.Data.Sqlite;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        private void ProductEventService_ProductUpdated(object sender, ProductUpdatedEventArgs e)
        {
            // The event can arrive off the UI thread, so the work is queued on the dispatcher,
            // which also serializes access to the cart collection.
            Dispatcher.InvokeAsync(async () =>
            {
                if (ConversionRemitoDirectaActiva)
                    return;

                // If the gate is busy the update is dropped rather than queued. The token is
                // disposed only when the async lambda finishes, after all awaited queries.
                using var mutacion = CheckoutGate.TryBeginMutation();
                if (mutacion == null)
                    return;

                // A non-positive ProductId means "refresh everything", so every line tied to a
                // real product (id > 0) is reloaded. Otherwise only lines for that one product are
                // reloaded.
                List<VentaItemViewModel> afectados = e.ProductId <= 0
                    ? _carrito.Where(vm => vm.VentaItemProductoId > 0).ToList()
                    : _carrito.Where(vm => vm.VentaItemProductoId == e.ProductId).ToList();

                foreach (var item in afectados)
                {
                    try
                    {
                        // The branch filter is appended only when non-empty. This keeps the query
                        // valid when no branch scoping applies.
                        string filtroSucursal = ProductosSucursalClause("");
                        string sql = "SELECT ImagenPath, ImagenUrl, Articulo, Marca, Categoria, PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5 FROM Productos WHERE Id = @Id"
                            + (string.IsNullOrWhiteSpace(filtroSucursal) ? string.Empty : " AND " + filtroSucursal)
                            + " LIMIT 1";

                        var producto = (await _dbHelper.QueryAsync<Producto>(sql, new { Id = item.VentaItemProductoId, SucursalId = GetScopedProductosSucursalId() })).FirstOrDefault();
                        if (producto != null)
                        {
                            item.ProductoOriginal.ImagenPath = producto.ImagenPath;
                            item.ProductoOriginal.ImagenUrl = producto.ImagenUrl;
                            item.ProductoOriginal.Articulo = producto.Articulo;
                            item.ProductoOriginal.Marca = producto.Marca;
                            item.ProductoOriginal.Categoria = producto.Categoria;
                            item.ProductoOriginal.PrecioVenta = producto.PrecioVenta;
                            item.ProductoOriginal.PrecioVenta2 = producto.PrecioVenta2;
                            item.ProductoOriginal.PrecioVenta3 = producto.PrecioVenta3;
                            item.ProductoOriginal.PrecioVenta4 = producto.PrecioVenta4;
                            item.ProductoOriginal.PrecioVenta5 = producto.PrecioVenta5;

                            // The line keeps its current price list if it still resolves. When
                            // resolution fails, the line's price is left as it was.
                            if (TryResolverListaPrecioParaProducto(item.ProductoOriginal, item.ListaPrecioId, out int listaId, out decimal precio, out bool _))
                            {
                                item.SetListaPrecio(listaId, ObtenerNombreListaPrecio(listaId), precio);
                            }

                            ActualizarListasPrecioDisponibles(item);
                            // ProductoOriginal was mutated in place, so bindings for these derived
                            // properties must be raised by hand.
                            item.OnPropertyChanged("Articulo");
                            item.OnPropertyChanged("Marca");
                            item.OnPropertyChanged("Categoria");
                            item.OnPropertyChanged("ImagenPath");
                            item.OnPropertyChanged("ImagenUrl");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Runs once after all lines are processed, even if some reloads failed and were
                // skipped by the empty catch.
                RefreshVentasGrid();
            });
        }

        private async Task AplicarAjusteAsync()
        {
            using var mutacion = CheckoutGate.TryBeginMutation();
            if (mutacion == null)
                return;

            // These early exits sit outside the try, so they skip the scanner refocus in the
            // finally block.
            if (RechazarMutacionDuranteConversion(true))
                return;

            if (!await _permissionService.HasPermissionAsync("Ventas.AplicarAjuste"))
            {
                Msg("No tenés permiso para aplicar ajustes.", "Acceso Denegado", MessageBoxImage.Warning, false);
                AppLog.Advertencia("Ventas", "AplicarAjuste", "Acceso denegado para aplicar ajustes.", "FALLA");
                return;
            }

            var owner = Window.GetWindow(this);
            if (owner == null)
                return;

            // Only one credit-balance line may be in the cart at a time.
            if (_carrito.Any(EsItemSaldoAFavor))
            {
                Msg("Ya hay un saldo a favor aplicado. Quitalo del carrito antes de aplicar otro.", SaldoAFavorLabel, MessageBoxImage.Information, false);
                return;
            }

            try
            {
                // The credit line is excluded so the dialog sees the goods subtotal. A rate of
                // zero or less falls back to 1; e.g. subtotal 1000 with SaleRate 0 is converted at
                // rate 1.
                decimal subtotal = _carrito.Where(i => !EsItemSaldoAFavor(i)).Sum(i => i.SubtotalConIva);
                decimal cotizacion = SaleRate <= 0m ? 1m : SaleRate;
                decimal subtotalMoneda = CurrencyHelper.ConvertAmount(subtotal, SaleCurrency, cotizacion, 2);

                var dlg = new AjusteVentana(subtotal, subtotalMoneda, SaleCurrency, cotizacion) { Owner = owner };
                if (dlg.ShowDialog() != true)
                    return;

                decimal ajuste = dlg.Ajuste;
                // A zero adjustment adds no line and logs nothing.
                if (ajuste == 0m)
                    return;

                if (dlg.EsSaldoAFavor)
                {
                    // The selected credit note is kept in a field for later use; it may be null,
                    // which the log line tolerates.
                    _notaCreditoAplicada = dlg.NotaCreditoSeleccionada;
                    var itemSaldo = new VentaItemViewModel(SaldoAFavorLabel, ajuste, 1m, 0m, true);
                    // The line is priced with SaleRate itself, not the clamped rate shown in the
                    // dialog.
                    itemSaldo.UpdateCurrency(SaleCurrency, SaleRate);
                    _carrito.Insert(0, itemSaldo);
                    NotifyTotalChanged();

                    var datosSaldo = new Dictionary<string, string>
                    {
                        ["Tipo"] = SaldoAFavorLabel,
                        ["Monto"] = ajuste.ToString(CultureInfo.InvariantCulture)
                    };
                    datosSaldo["NotaId"] = _notaCreditoAplicada?.Id.ToString();
                    AppLog.Info("Ventas", "AplicarAjuste", "Saldo a favor aplicado.", "OK", null, null, null, null, datosSaldo);
                    return;
                }

                // The sign decides the label: +50 becomes a surcharge line, -50 a discount line.
                // The amount is stored as-is, with quantity 1.
                string tipo = ajuste > 0m ? AjusteRecargoLabel : AjusteDescuentoLabel;
                var itemAjuste = new VentaItemViewModel(tipo, ajuste, 1m, 0m, false);
                itemAjuste.UpdateCurrency(SaleCurrency, SaleRate);
                _carrito.Insert(0, itemAjuste);
                NotifyTotalChanged();

                var datos = new Dictionary<string, string>
                {
                    ["Tipo"] = tipo,
                    ["Monto"] = ajuste.ToString(CultureInfo.InvariantCulture)
                };
                AppLog.Info("Ventas", "AplicarAjuste", "Ajuste aplicado.", "OK", null, null, null, null, datos);
            }
            finally
            {
                // Runs on cancel, on zero, and on both insert paths, so the barcode scanner gets
                // focus back.
                ReenfocarParaScanner();
            }
        }
    }
}
