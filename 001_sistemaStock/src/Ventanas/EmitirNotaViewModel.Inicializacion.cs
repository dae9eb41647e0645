/*
 * Prepares the data behind issuing a credit or debit note against an existing sale, and lets the
 * user add debit lines to it. InitializeAsync loads the sale's items, header and client, works out
 * a currency conversion factor, and builds one line per sold item. It then splits any gap between
 * the items' gross total and the invoice total into a discount or a surcharge, and recalculates
 * totals. For debit notes, product lines reserve stock and record the reservations in
 * _nuevosItemsTracking, keyed by the line instance. Manual lines and adjustment lines reserve
 * nothing. Failures land in ErrorMessage or in a returned message, and each step is written to
 * AppLog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    internal sealed partial class EmitirNotaViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Entry point for loading the note's data; call it before the add methods, because those
        /// depend on _conversionImportesFactor and on the sale's items. Any exception is caught and
        /// shown through ErrorMessage, and the finally block resets IsBusy on every path, including
        /// the early return.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                AppLog.Info("Notas", "PrepararAsistente", "Se inicia la carga de datos para emitir la nota.", "OK", null, null, null, null, new Dictionary<string, string>
                {
                    ["VentaId"] = _ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["FacturaFiscal"] = _facturaEsFiscal ? "Si" : "No"
                });
                // IsBusy stays true for the whole load, and ErrorMessage is cleared so a message
                // from an earlier attempt does not linger.
                IsBusy = true;
                ErrorMessage = null;

                var ventaItems = await _dbHelper.GetVentaItemsByVentaIdAsync(_ventaId);
                // A sale with no items leaves nothing to adjust, so loading stops here. Items,
                // totals and the conversion factor keep whatever values they had before.
                if (ventaItems == null || ventaItems.Count == 0)
                {
                    ErrorMessage = "La venta seleccionada no posee ítems para ajustar.";
                    AppLog.Advertencia("Notas", "PrepararAsistente", "La venta seleccionada no posee items para la nota.", "FALLA", null, null, null, null, new Dictionary<string, string>
                    {
                        ["VentaId"] = _ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
                    return;
                }

                var ventaCabecera = await _dbHelper.GetVentaCabeceraAsync(_ventaId);
                _ventaCabecera = ventaCabecera;
                // The header is stored before the client lookup so the internal number and later
                // totals can be read from it. It may be null, and every use below checks for that.
                _numeroInterno = ResolverNumeroInterno(ventaCabecera);
                // Only a positive client id triggers the lookup. The pattern match also skips a
                // null header or a null ClienteId.
                if (ventaCabecera?.ClienteId is int ventaClienteId && ventaClienteId > 0)
                {
                    // A failed client lookup is swallowed on purpose: the note can still go ahead,
                    // and the code then falls back to the client picker loaded further down.
                    try
                    {
                        var clienteOriginal = await _dbHelper.GetClienteByIdAsync(ventaClienteId);
                        if (clienteOriginal != null)
                        {
                            _clienteOriginalAsignado = true;
                            _clienteIdReceptor = clienteOriginal.Id;
                            _nombreClienteReceptor = clienteOriginal.Nombre;
                            // _clienteTeniaEmail records whether the client already has an
                            // address. Together with GuardarEmailEnCliente being reset, it drives
                            // the save-email checkbox and help texts raised just below.
                            _clienteTeniaEmail = !string.IsNullOrWhiteSpace(clienteOriginal.Email);
                            _emailClienteOriginal = NormalizarEmail(clienteOriginal.Email);

                            if (!string.IsNullOrWhiteSpace(clienteOriginal.Email))
                            {
                                // The recipient address is prefilled only when the client actually
                                // has one, so a blank email never overwrites what the user typed.
                                EmailDestinatario = clienteOriginal.Email.Trim();
                            }

                            GuardarEmailEnCliente = false;
                            OnPropertyChanged(nameof(MostrarCheckboxGuardarEmail));
                            OnPropertyChanged(nameof(GuardarEmailTexto));
                            OnPropertyChanged(nameof(EmailAyudaTexto));
                            OnPropertyChanged(nameof(MostrarAyudaEmail));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                OnPropertyChanged(nameof(PuedeAplicarACuentaCorriente));
                OnPropertyChanged(nameof(MostrarSelectorClienteCuentaCorriente));

                // The client list is loaded only when the sale had no usable client, so the user
                // can pick one for the current account.
                if (!_clienteOriginalAsignado)
                {
                    await CargarClientesCuentaCorrienteAsync();
                }
                // Without a header, _totalFactura keeps its previous value, and the rounded total
                // below starts from that.
                if (ventaCabecera != null)
                {
                    _totalFactura = ventaCabecera.TotalFinal;
                    OnPropertyChanged(nameof(TotalVentaOriginalTexto));
                }

                await CargarAcreditadoPrevioAsync();

                // totalFacturaDestino feeds the conversion factor, while totalFacturaRedondeado is
                // later compared with the items' gross total. Both use two decimals, rounding away
                // from zero.
                var totalFacturaRedondeado = Math.Round(_totalFactura, 2, MidpointRounding.AwayFromZero);
                var totalFacturaDestino = totalFacturaRedondeado;
                if (ventaCabecera != null && ventaCabecera.TotalFinal > 0m)
                {
                    totalFacturaDestino = Math.Round(ventaCabecera.TotalFinal, 2, MidpointRounding.AwayFromZero);
                }

                var cotizacionPreferida = ObtenerCotizacionPreferida(ventaCabecera);
                _conversionImportesFactor = DeterminarFactorConversionCorregido(ventaItems, totalFacturaDestino, cotizacionPreferida);
                // A factor that differs from 1 by more than 0.0001 means the item prices are being
                // converted. For example, 1.00005 counts as no conversion, while 0.002 does.
                _itemsEnMonedaDestino = Math.Abs(_conversionImportesFactor - 1m) > 0.0001m;

                Items.Clear();
                // Distinct positive ids only, so the lookup below runs once per product, and items
                // with id 0 or less never count as having a product.
                var productosIds = ventaItems
                    .Select(i => i.ProductoId)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();

                var productosConStockIds = new HashSet<int>();
                if (productosIds.Count > 0)
                {
                    try
                    {
                        // This query returns the ids from the list that still exist in Productos.
                        // A sold item whose product is gone is built with tieneStockActual false.
                        productosConStockIds = (await _dbHelper.QueryAsync<int>(
                            "SELECT Id FROM Productos WHERE Id IN @Ids;",
                            new { Ids = productosIds }
                        )).ToHashSet();
                    }
                    catch
                    {
                        // Si falla la consulta, se consideran todos los productos
                        productosConStockIds = productosIds.ToHashSet();
                    }
                }

                foreach (var ventaItem in ventaItems)
                {
                    var tieneStockActual = ventaItem.ProductoId > 0 && productosConStockIds.Contains(ventaItem.ProductoId);
                    // Each line gets RecalcularTotales as a callback, along with the display
                    // currency and the same conversion factor, so every line uses the same scale.
                    var lineaViewModel = new NotaLineaViewModel(ventaItem, _monedaFacturaDisplay, RecalcularTotales, tieneStockActual, _conversionImportesFactor);
                    Items.Add(lineaViewModel);
                }

                // The thumbnails are started without being awaited, so loading goes on while
                // images arrive. CargarMiniaturasAsync handles its own errors.
                _ = CargarMiniaturasAsync();

                // The gross total is computed from the built lines, which means it uses their
                // possibly converted prices, rounded to two decimals.
                _totalBrutoVenta = Items.Sum(i => i.CantidadOriginal * i.PrecioUnitario);
                _totalBrutoVenta = Math.Round(_totalBrutoVenta, 2, MidpointRounding.AwayFromZero);

                // Positive means the items add up to more than the invoice, so the sale carried a
                // discount; negative means it carried a surcharge. For example, gross 1000.00
                // against an invoice of 950.00 gives 50.00, a discount of 50.00.
                var ajusteCalculado = Math.Round(_totalBrutoVenta - totalFacturaRedondeado, 2, MidpointRounding.AwayFromZero);
                // For a foreign-currency invoice where no factor was applied, the items count as
                // already being in the invoice's currency when their gross matches the invoice
                // within 0.05.
                if (!_itemsEnMonedaDestino && !CurrencyFormatter.IsLocalCurrency(_monedaFactura))
                {
                    _itemsEnMonedaDestino = Math.Abs(ajusteCalculado) <= 0.05m;
                }

                // Differences of 0.05 or less are treated as rounding noise. For example, 1000.00
                // against 1000.03 gives -0.03, which becomes 0 with no surcharge.
                if (Math.Abs(ajusteCalculado) <= 0.05m)
                {
                    ajusteCalculado = 0m;
                }

                if (ajusteCalculado > 0m)
                {
                    _descuentoBrutoVenta = ajusteCalculado;
                    _recargoBrutoVenta = 0m;
                }
                else if (ajusteCalculado < 0m)
                {
                    _descuentoBrutoVenta = 0m;
                    _recargoBrutoVenta = Math.Abs(ajusteCalculado);
                }
                else
                {
                    _descuentoBrutoVenta = 0m;
                    _recargoBrutoVenta = 0m;
                }

                OnPropertyChanged(nameof(TotalVentaOriginalTexto));
                ActualizarMensajeVentaOriginal();

                // The user's choices on the adjustments start at zero, so the original discount or
                // surcharge is not applied to the note until the user selects it.
                DescuentoAplicadoSeleccion = 0m;
                RecargoAplicadoSeleccion = 0m;
                AjusteGlobalMensaje = null;

                RecalcularTotales();
                AppLog.Info("Notas", "PrepararAsistente", "Se cargaron los items para emitir la nota.", "OK", null, null, null, null, new Dictionary<string, string>
                {
                    ["VentaId"] = _ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Items"] = Items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Moneda"] = _monedaFacturaDisplay,
                    ["Conversion"] = _conversionImportesFactor.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = $"No fue posible preparar los ítems de la nota: {ex.Message}";
                AppLog.Error("Notas", "PrepararAsistente", "Error al preparar los items de la nota.", ex, "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["VentaId"] = _ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs every line's thumbnail load at the same time and waits for all of them. If any load
        /// fails, the exception is dropped and the lines simply show no image.
        /// </summary>
        private async Task CargarMiniaturasAsync()
        {
            try
            {
                // Cargar miniaturas de forma paralela para mejorar la performance
                var tareasCarga = Items.Select(item => item.CargarMiniaturaAsync());
                await Task.WhenAll(tareasCarga);
            }
            catch (Exception)
            {
                // Si falla la carga de miniaturas, continúa sin ellas
            }
        }

        /// <summary>
        /// Fills ClientesDisponibles through the cloud/offline read helper; the string passed in
        /// names the operation.
        /// </summary>
        private async Task CargarClientesCuentaCorrienteAsync()
        {
            try
            {
                var clientes = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetAllClientesAsync(ct),
                    "EmitirNota.ClientesCuentaCorriente");

                // The list is cleared only after the read succeeds, so a failed read leaves the
                // earlier list in place.
                ClientesDisponibles.Clear();
                // Clients are sorted by Descripcion using the current culture, ignoring case, so
                // the picker order matches what the user sees.
                foreach (var cliente in clientes.OrderBy(c => c.Descripcion, StringComparer.CurrentCultureIgnoreCase))
                {
                    ClientesDisponibles.Add(cliente);
                }
            }
            catch (Exception)
            {
                // Ignorar errores de carga de clientes.
            }
        }

        /// <summary>
        /// Returns null on success, or otherwise a user-facing message; exceptions are caught and
        /// returned as text rather than thrown. On success the new client is added to the picker
        /// and selected.
        /// </summary>
        public async Task<string> GuardarClienteCuentaCorrienteAsync(Cliente nuevoCliente)
        {
            if (nuevoCliente == null)
            {
                return "No se recibió una ficha de cliente válida.";
            }

            // Guard against re-entry: a second call while a save is pending is rejected instead of
            // creating a duplicate. The flag is cleared in finally, so every exit, including the
            // early duplicate return, releases it.
            if (_guardandoClienteCuentaCorriente)
            {
                return "Ya se está guardando un cliente.";
            }

            _guardandoClienteCuentaCorriente = true;
            try
            {
                // Validar que no exista un cliente con la misma razón social
                var clienteExistente = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetClientePorRazonSocialAsync(nuevoCliente.RazonSocial, ct),
                    "EmitirNota.ValidarClienteExistente");

                // A client that already exists with the same RazonSocial blocks the save. The
                // match is whatever GetClientePorRazonSocialAsync considers equal.
                if (clienteExistente != null)
                {
                    return $"Ya existe un cliente con la razón social '{nuevoCliente.RazonSocial}'.";
                }

                await _dbHelper.SaveClienteAsync(nuevoCliente, isUpdate: false);

                // The Id is read back from the same object after saving, so this check depends on
                // SaveClienteAsync writing the new id onto it.
                if (nuevoCliente.Id <= 0)
                {
                    return "El cliente se guardó, pero no se pudo obtener su identificador.";
                }

                // The client is added to the list only if it is not already there by Id, which
                // prevents duplicate entries in the picker.
                var clienteCargado = ClientesDisponibles.FirstOrDefault(c => c.Id == nuevoCliente.Id);
                if (clienteCargado == null)
                {
                    ClientesDisponibles.Add(nuevoCliente);
                    clienteCargado = nuevoCliente;
                }

                ClienteCuentaCorrienteSeleccionado = clienteCargado;
                return null;
            }
            catch (Exception ex)
            {
                return $"No pudimos guardar el cliente: {ex.Message}";
            }
            finally
            {
                _guardandoClienteCuentaCorriente = false;
            }
        }

        /// <summary>
        /// Adds a product line to a debit note and returns the quantity actually added. It returns
        /// 0 when nothing was added: for other note types, or on bad quantity, bad price or failed
        /// reservation. Failures are reported through ErrorMessage. A null product is an argument
        /// error.
        /// </summary>
        public async Task<decimal> AgregarNuevoItemDesdeProductoAsync(Producto producto, decimal cantidad, int listaPrecioId = 1)
        {
            if (producto == null)
            {
                throw new ArgumentNullException(nameof(producto));
            }

            if (_tipoNota != AfipNotaTipo.Debito)
            {
                return 0m;
            }

            // Products sold by weight use PesoHelper's rounding. All others have negatives clamped
            // to 0 and are rounded to three decimals, so -2 becomes 0 and is rejected below.
            var cantidadNormalizada = producto.VentaPorPeso ? PesoHelper.AjustarAPeso(cantidad) : Math.Round(Math.Max(0m, cantidad), 3, MidpointRounding.AwayFromZero);
            if (cantidadNormalizada <= 0m)
            {
                ErrorMessage = "La cantidad seleccionada debe ser mayor a cero.";
                AppLog.Advertencia("Notas", "AgregarProductoDebito", "Cantidad invalida al agregar producto.", "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Cantidad"] = cantidad.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                return 0m;
            }

            var precio = Math.Round(PrecioListaHelper.GetPrecioVenta(producto, listaPrecioId), 2, MidpointRounding.AwayFromZero);
            // The list price is scaled into the note's currency with the same factor as the sold
            // lines. For example, 1000.00 with a factor of 500 becomes 2.00. A price that rounds
            // to 0 is rejected below.
            if (_conversionImportesFactor > 0m && Math.Abs(_conversionImportesFactor - 1m) > 0.0001m)
            {
                precio = Math.Round(precio / _conversionImportesFactor, 2, MidpointRounding.AwayFromZero);
            }

            if (precio <= 0m)
            {
                ErrorMessage = "El precio del producto no es válido para la nota.";
                AppLog.Advertencia("Notas", "AgregarProductoDebito", "Precio invalido al agregar producto.", "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Precio"] = precio.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                return 0m;
            }

            var descripcion = ConstruirDescripcionProducto(producto);

            // Stock is reserved before the line is touched. The reservation may cover only part of
            // the requested quantity, and CantidadReservada is what gets added.
            var reservaResultado = await ReservarStockParaNuevoItemAsync(producto, cantidadNormalizada);
            if (!reservaResultado.FueExitoso)
            {
                ErrorMessage = reservaResultado.Mensaje ?? "No fue posible reservar el stock para el producto seleccionado.";
                AppLog.Advertencia("Notas", "AgregarProductoDebito", "No se pudo reservar stock para el producto.", "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Cantidad"] = cantidadNormalizada.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Detalle"] = reservaResultado.Mensaje
                });
                return 0m;
            }

            var cantidadAAgregar = reservaResultado.CantidadReservada;
            if (cantidadAAgregar <= 0m)
            {
                ErrorMessage = reservaResultado.Mensaje ?? "No hay stock disponible para el producto seleccionado.";
                AppLog.Advertencia("Notas", "AgregarProductoDebito", "No hay stock disponible para el producto.", "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Cantidad"] = cantidadNormalizada.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Detalle"] = reservaResultado.Mensaje
                });
                return 0m;
            }

            // Lines are merged only when product, unit price and VAT rate all match within 0.0001.
            // The same product at a different price or rate gets its own line.
            var itemExistente = NuevosItems.FirstOrDefault(i => i.ProductoId.HasValue
                                                                && i.ProductoId.Value == producto.Id
                                                                && Math.Abs(i.PrecioUnitario - precio) < 0.0001m
                                                                && Math.Abs(i.AlicuotaIva - producto.AlicuotaIva) < 0.0001m);

            if (itemExistente != null)
            {
                var tracking = ObtenerORegistrarTracking(itemExistente, producto);
                // The new reservations are added to the tracking for the existing line, so its
                // recorded total keeps pace with the quantity added.
                tracking.Reservas.AddRange(reservaResultado.Reservas);

                try
                {
                    // The flag stops OnNuevoItemCantidadModificada from reacting to this
                    // programmatic change, which would otherwise handle the stock for a quantity
                    // that was just reserved here. It is reset in finally even if setting the
                    // quantity throws.
                    _suspendirManejoCantidadNuevoItem = true;
                    itemExistente.Cantidad += cantidadAAgregar;
                }
                finally
                {
                    _suspendirManejoCantidadNuevoItem = false;
                }

                // After a partial reservation, the merged quantity is capped at what the tracking
                // says is reserved in total. For example, a line of 3 plus 4 requested with only 2
                // available, where the line's tracking shows 4 reserved, ends at 4, not 5.
                if (reservaResultado.EsParcial && itemExistente.Cantidad > tracking.TotalReservado)
                {
                    try
                    {
                        _suspendirManejoCantidadNuevoItem = true;
                        itemExistente.Cantidad = tracking.TotalReservado;
                    }
                    finally
                    {
                        _suspendirManejoCantidadNuevoItem = false;
                    }
                }
            }
            else
            {
                var nuevoItem = CrearNuevoItemViewModel(producto, descripcion, cantidadAAgregar, precio);
                // A new line gets its own tracking entry, built from a clone of the product plus
                // the reservations just made.
                var tracking = new NotaNuevoItemTracking(producto.Clone());
                tracking.Reservas.AddRange(reservaResultado.Reservas);
                _nuevosItemsTracking[nuevoItem] = tracking;
                NuevosItems.Add(nuevoItem);
            }

            // ErrorMessage is set to the reservation's message, which may hold a notice about
            // partial stock. When there is no message it becomes null, clearing any earlier error.
            ErrorMessage = reservaResultado.Mensaje;
            AppLog.Info("Notas", "AgregarProductoDebito", "Producto agregado a la nota de debito.", "OK", null, null, null, null, new Dictionary<string, string>
            {
                ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Cantidad"] = cantidadAAgregar.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Parcial"] = reservaResultado.EsParcial ? "Si" : "No"
            });

            return cantidadAAgregar;
        }

        /// <summary>
        /// Adds a free-text debit line with no product, so no stock is reserved or tracked. Invalid
        /// input sets ErrorMessage and adds nothing; other note types return silently.
        /// </summary>
        public void AgregarNuevoItemManual(string descripcion, decimal precioUnitario, decimal cantidad, decimal alicuotaIva)
        {
            if (_tipoNota != AfipNotaTipo.Debito)
            {
                return;
            }

            ErrorMessage = null;

            var textoDescripcion = string.IsNullOrWhiteSpace(descripcion) ? string.Empty : descripcion.Trim();
            if (string.IsNullOrWhiteSpace(textoDescripcion))
            {
                ErrorMessage = "Ingresá una descripción para el ítem manual.";
                AppLog.Advertencia("Notas", "AgregarItemManualDebito", "Descripcion vacia en item manual.", "FALLA", null, null, null, null, null);
                return;
            }

            // Negative prices are clamped to 0, then rounded and converted with the same factor as
            // product lines. Whatever rounds to zero is rejected.
            var precio = Math.Round(Math.Max(0m, precioUnitario), 2, MidpointRounding.AwayFromZero);
            if (_conversionImportesFactor > 0m && Math.Abs(_conversionImportesFactor - 1m) > 0.0001m)
            {
                precio = Math.Round(precio / _conversionImportesFactor, 2, MidpointRounding.AwayFromZero);
            }

            if (precio <= 0m)
            {
                ErrorMessage = "El precio ingresado debe ser mayor a cero.";
                AppLog.Advertencia("Notas", "AgregarItemManualDebito", "Precio invalido en item manual.", "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["Precio"] = precioUnitario.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                return;
            }

            // Manual quantities are always rounded to three decimals. Weight rounding is never
            // applied here, because the line is built as not sold by weight.
            var cantidadNormalizada = Math.Round(Math.Max(0m, cantidad), 3, MidpointRounding.AwayFromZero);
            if (cantidadNormalizada <= 0m)
            {
                ErrorMessage = "La cantidad ingresada debe ser mayor a cero.";
                AppLog.Advertencia("Notas", "AgregarItemManualDebito", "Cantidad invalida en item manual.", "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["Cantidad"] = cantidad.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                return;
            }

            // A negative VAT rate becomes 0; any other rate is rounded to two decimals.
            var ivaNormalizado = alicuotaIva < 0m ? 0m : Math.Round(alicuotaIva, 2, MidpointRounding.AwayFromZero);

            // Merging is limited to manual lines, meaning those with no ProductoId. The
            // description is compared ignoring case, and price and VAT within 0.0001, so "Flete"
            // and "flete" at the same price end up as one line.
            var itemExistente = NuevosItems.FirstOrDefault(i => !i.ProductoId.HasValue
                                                                && string.Equals(i.Descripcion, textoDescripcion, StringComparison.OrdinalIgnoreCase)
                                                                && Math.Abs(i.PrecioUnitario - precio) < 0.0001m
                                                                && Math.Abs(i.AlicuotaIva - ivaNormalizado) < 0.0001m);

            if (itemExistente != null)
            {
                itemExistente.Cantidad += cantidadNormalizada;
            }
            else
            {
                // No product id, reference price or unit, and no quantity-change callback, so
                // changing this line's quantity never involves stock.
                var nuevoItem = new NotaNuevoItemViewModel(
                    null,
                    textoDescripcion,
                    cantidadNormalizada,
                    precio,
                    ivaNormalizado,
                    false,
                    _monedaFacturaDisplay,
                    null,
                    null,
                    RecalcularTotales,
                    null);

                NuevosItems.Add(nuevoItem);
            }

            ErrorMessage = null;
            RecalcularTotales();
            AppLog.Info("Notas", "AgregarItemManualDebito", "Item manual agregado a la nota de debito.", "OK", null, null, null, null, new Dictionary<string, string>
            {
                ["Descripcion"] = textoDescripcion,
                ["Cantidad"] = cantidadNormalizada.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Precio"] = precio.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Adds a one-unit adjustment line from an amount in local currency and reports the result
        /// both through errorMessage and ErrorMessage. Positive amounts become a surcharge and
        /// negative ones a discount, and each call adds a separate line.
        /// </summary>
        public bool IntentarAgregarAjusteDebito(decimal ajusteArs, out string errorMessage)
        {
            errorMessage = null;

            if (_tipoNota != AfipNotaTipo.Debito)
            {
                errorMessage = "El ajuste solo está disponible para notas de débito.";
                ErrorMessage = errorMessage;
                return false;
            }

            // The amount is rounded to two decimals first, so input such as 0.004 becomes 0 and is
            // rejected as empty.
            var ajusteRedondeado = Math.Round(ajusteArs, 2, MidpointRounding.AwayFromZero);
            if (ajusteRedondeado == 0m)
            {
                errorMessage = "Ingresá un importe válido para aplicar el ajuste.";
                ErrorMessage = errorMessage;
                AppLog.Advertencia("Notas", "AjusteDebito", "Ajuste en cero no permitido.", "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["AjusteArs"] = ajusteArs.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                return false;
            }

            // Only the absolute amount is converted to the note's currency, and the sign is
            // applied afterwards. An amount that converts to 0 or less is rejected as too small.
            var montoDestino = ConvertirArsANota(Math.Abs(ajusteRedondeado));
            if (montoDestino <= 0m)
            {
                errorMessage = "El ajuste ingresado es demasiado pequeño para la moneda seleccionada.";
                ErrorMessage = errorMessage;
                AppLog.Advertencia("Notas", "AjusteDebito", "Ajuste demasiado pequeno para la moneda.", "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["AjusteArs"] = ajusteArs.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                return false;
            }

            var esRecargo = ajusteRedondeado > 0m;
            // A discount is stored as a negative unit price on one unit with 0 VAT, so adding it
            // to the totals lowers the note.
            var montoConSigno = esRecargo ? montoDestino : -montoDestino;
            var descripcionAjuste = esRecargo ? "Recargo" : "Descuento";

            var itemAjuste = new NotaNuevoItemViewModel(
                null,
                descripcionAjuste,
                1m,
                montoConSigno,
                0m,
                false,
                _monedaFacturaDisplay,
                null,
                null,
                RecalcularTotales,
                null,
                true,
                true);

            NuevosItems.Add(itemAjuste);
            ErrorMessage = null;
            RecalcularTotales();
            AppLog.Info("Notas", "AjusteDebito", "Ajuste agregado como item.", "OK", null, null, null, null, new Dictionary<string, string>
            {
                ["AjusteArs"] = ajusteArs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Tipo"] = esRecargo ? "Recargo" : "Descuento"
            });
            return true;
        }

        /// <summary>
        /// Builds a product line whose quantity changes are routed to
        /// OnNuevoItemCantidadModificada. The reference price is PrecioUnitario if positive,
        /// otherwise Precio if positive, otherwise null.
        /// </summary>
        private NotaNuevoItemViewModel CrearNuevoItemViewModel(Producto producto, string descripcion, decimal cantidad, decimal precioUnitario)
        {
            // The variable is declared before construction so the lambda can capture it. Using it
            // inside its own initializer would not compile. The callback sees the built line only
            // once this assignment is done.
            NotaNuevoItemViewModel nuevo = null;

            nuevo = new NotaNuevoItemViewModel(
                producto.Id,
                descripcion,
                cantidad,
                precioUnitario,
                producto.AlicuotaIva,
                producto.VentaPorPeso,
                _monedaFacturaDisplay,
                (producto.PrecioUnitario > 0m ? producto.PrecioUnitario : (producto.Precio > 0m ? (decimal?)producto.Precio : null)),
                producto.UnidadMedida,
                RecalcularTotales,
                (anterior, actual) => OnNuevoItemCantidadModificada(nuevo, anterior, actual));

            return nuevo;
        }

        /// <summary>
        /// Returns the tracking for a line, creating one from a cloned product if the line has
        /// none. Lookup is by line instance.
        /// </summary>
        private NotaNuevoItemTracking ObtenerORegistrarTracking(NotaNuevoItemViewModel item, Producto producto)
        {
            if (_nuevosItemsTracking.TryGetValue(item, out var tracking))
            {
                // A line already tracked for a different product would mix reservations between
                // products, so this throws instead.
                if (tracking.ProductoBase.Id != producto.Id)
                {
                    throw new InvalidOperationException("El producto asociado al ítem no coincide con el stock reservado.");
                }

                return tracking;
            }

            tracking = new NotaNuevoItemTracking(producto.Clone());
            _nuevosItemsTracking[item] = tracking;
            return tracking;
        }
    }
}
