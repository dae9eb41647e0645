/*
 * Loads a saved quote into the sales cart, gives stock back for returned cart rows, and sends an
 * invoice by email after a sale. RestaurarPresupuestoAsync reads the quote header and items and,
 * only when the cart is empty, takes over the quote's client, currency and historical rate. It
 * then adds each item through either the FIFO path or the simple path, capped by current stock,
 * and scales the quote's discount and surcharge to the share of its subtotal that actually reached
 * the cart. RestituirStockAsync applies returned quantities through one of three stock back ends
 * and copies the resulting stock onto the affected cart rows. The shared state is _carrito,
 * _descuento, SaleCurrency, SaleRate and the _restaurandoPresupuesto re-entry flag.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Properties;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace sistemaStock.Ventanas
{
    public partial class Ventas
        : UserControl, INotifyPropertyChanged, IComponentConnector, IStyleConnector
    {
        #region Helper: Restituir stock por devolucion
        /// <summary>
        /// Returns true when there is nothing to give back or the return succeeded. Returns false,
        /// after showing a warning, when any step throws; that includes a cancellation exception,
        /// which reaches the same catch.
        /// </summary>
        private async Task<bool> RestituirStockAsync(
            IEnumerable<VentaItemViewModel> items,
            CancellationToken cancellationToken = default)
        {
            if (items == null)
            {
                return true;
            }

            // Rows with quantity zero stay in this list, so they still receive the refreshed stock
            // of their product in the write-back loops below.
            var itemList = items.Where(vm => vm != null).ToList();
            // Rows of the same product are merged into one return. For example, two rows of
            // product 7 with 1.5 and 2 become (7, AjustarAPeso(3.5)). Rows without a positive
            // product id or quantity are excluded, and a product is dropped again if weight
            // adjustment brings its total to zero.
            var devoluciones = itemList
                .Where(vm => vm != null && vm.VentaItemProductoId > 0 && vm.Cantidad > 0m)
                .GroupBy(vm => vm.VentaItemProductoId)
                .Select(g => (ProductoId: g.Key, Cantidad: PesoHelper.AjustarAPeso(g.Sum(vm => vm.Cantidad))))
                .Where(tuple => tuple.Cantidad > 0m)
                .ToList();

            if (!devoluciones.Any())
            {
                return true;
            }

            try
            {
                // The back ends are tried in this order: cloud cart stock, buffered local
                // reservation, and a direct update followed by a re-read.
                if (CloudCartStockState.Supports(_dbHelper))
                {
                    // ApplyAsync returns new stock keyed by product id. Rows whose product is
                    // missing from that map keep their current Cantidad.
                    var newStocks = await _cloudCartStock.ApplyAsync(_dbHelper, devoluciones, cancellationToken);
                    foreach (var vm in itemList)
                    {
                        if (newStocks.TryGetValue(vm.VentaItemProductoId, out decimal stock))
                        {
                            vm.ProductoOriginal.Cantidad = stock;
                        }
                    }
                    App.RaiseStockLevelsChanged();
                }
                else if (UsesBufferedLocalCartStock())
                {
                    foreach (var devolucion in devoluciones)
                    {
                        // First always finds a match here, because every grouped product id was
                        // taken from a row of itemList.
                        var producto = itemList.First(vm => vm.VentaItemProductoId == devolucion.ProductoId).ProductoOriginal;
                        // The reservation receives the whole grouped quantity of the product at
                        // once, and the stock it returns is copied onto every row of that product.
                        var nuevoStock = await UpdateCartStockReservationAsync(
                            producto,
                            devolucion.Cantidad,
                            cancellationToken);

                        var filas = itemList.Where(vm => vm.VentaItemProductoId == devolucion.ProductoId);

                        foreach (var fila in filas)
                        {
                            fila.ProductoOriginal.Cantidad = nuevoStock;
                        }
                    }
                }
                else
                {
                    // The update result is not used; the new quantities are read back from
                    // Productos below.
                    await UpdateCartStocksAsync(
                        devoluciones.Select(d => (d.ProductoId, d.Cantidad)),
                        cancellationToken);

                    var idsAfectados = devoluciones.Select(d => d.ProductoId).Distinct().ToArray();
                    if (idsAfectados.Length > 0)
                    {
                        // When the branch clause is blank, only the id filter applies. ts_v is
                        // sent with the query and carries GetScopedProductosSucursalId().
                        var productosSql = ProductosSucursalClause("");
                        var sqlStock = "SELECT Id, CAST(Cantidad AS DECIMAL(18,7)) AS Cantidad FROM Productos " +
                                       "WHERE Id IN @Ids" +
                                       (string.IsNullOrWhiteSpace(productosSql) ? string.Empty : " AND " + productosSql);
                        var stockActual = (await _dbHelper.QueryAsync<Producto>(
                                sqlStock,
                                new { Ids = idsAfectados, ts_v = GetScopedProductosSucursalId() },
                                cancellationToken,
                                "RestituirStockAsync"))
                            .ToDictionary(p => p.Id, p => p.Cantidad);

                        // Rows without a product, or whose product the query did not return (for
                        // example, one excluded by the branch clause), keep their old stock value.
                        foreach (var vm in itemList)
                        {
                            if (vm.VentaItemProductoId <= 0 ||
                                !stockActual.TryGetValue(vm.VentaItemProductoId, out decimal nuevoStock))
                            {
                                continue;
                            }

                            vm.ProductoOriginal.Cantidad = nuevoStock;
                        }
                    }

                    App.RaiseStockLevelsChanged();
                }

                // Runs after every successful branch, so later product lookups from that service
                // do not reuse stock values cached before the return.
                _geminiService?.InvalidateProductCache();

                return true;
            }
            catch (Exception ex)
            {
                // The message is shown even when only part of the return was applied. Any stock
                // already changed is not rolled back here.
                Msg(
                    "No pudimos devolver el stock de algunos productos del presupuesto. " +
                    "Revisá el inventario. Detalle: " + ex.Message,
                    "Stock",
                    MessageBoxImage.Warning);
                return false;
            }
        }
        #endregion
        #region Presupuestos: crear cliente desde presupuesto
        /// <summary>
        /// Returns null only when the quote has no positive ClienteId and also lacks a receptor
        /// name, a positive document number and an address. Otherwise it builds a Cliente whose Id
        /// is -1 when there is no positive id. RazonSocial and Nombre both get the trimmed name, or
        /// an empty string. TipoDoc follows the switch, with any other code mapped to the
        /// final-consumer label. CondicionIVA defaults to Consumidor Final when blank.
        /// </summary>
        private static Cliente CrearClienteDesdePresupuesto(Venta presupuesto)
        {
            if (!presupuesto.ClienteId.HasValue || presupuesto.ClienteId.Value <= 0)
            {
                if (string.IsNullOrWhiteSpace(presupuesto.RazonSocialReceptor) &&
                    (!presupuesto.NroDocReceptor.HasValue || presupuesto.NroDocReceptor.Value <= 0) &&
                    string.IsNullOrWhiteSpace(presupuesto.DomicilioReceptor))
                {
                    return null;
                }
            }

            var razonSocial = presupuesto.RazonSocialReceptor?.Trim() ?? string.Empty;

            var cliente = new Cliente
            {
                Id = presupuesto.ClienteId.HasValue && presupuesto.ClienteId.Value > 0 ? presupuesto.ClienteId.Value : -1,
                RazonSocial = razonSocial,
                Nombre = razonSocial,
                TipoDoc = presupuesto.TipoDocReceptor switch
                {
                    80 => "CUIT",
                    86 => "CUIL",
                    96 => "DNI",
                    _ => "Cons. Final"
                },
                NroDoc = presupuesto.NroDocReceptor.HasValue && presupuesto.NroDocReceptor.Value > 0
                    ? presupuesto.NroDocReceptor.Value.ToString(CultureInfo.InvariantCulture)
                    : string.Empty,
                CondicionIVA = string.IsNullOrWhiteSpace(presupuesto.CondicionIvaReceptor) 
                    ? "Consumidor Final" 
                    : presupuesto.CondicionIvaReceptor,
                Domicilio = presupuesto.DomicilioReceptor?.Trim()
            };

            return cliente;
        }
        
        /// <summary>
        /// Scales a historical discount or surcharge by the ratio between the subtotal actually
        /// added and the quote's subtotal. Example: adjustment 100, quote subtotal 1000, added 750
        /// gives a ratio of 0.75 and a result of 75.00. Non-positive inputs are returned unchanged,
        /// and nothing added gives 0. A ratio within 0.0001 of 1 returns the original amount
        /// without rounding.
        /// </summary>
        internal static decimal EscalarAjusteDePresupuesto(
            decimal ajusteHistorico, decimal subtotalHistorico, decimal subtotalActual)
        {
            if (ajusteHistorico <= 0m || subtotalHistorico <= 0m)
            {
                return ajusteHistorico;
            }

            if (subtotalActual <= 0m)
            {
                return 0m;
            }

            var ratio = subtotalActual / subtotalHistorico;
            if (Math.Abs(ratio - 1m) < 0.0001m)
            {
                return ajusteHistorico;
            }

            return Math.Round(ajusteHistorico * ratio, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Adds a quote's items to the cart, merging them with rows already there, and returns true
        /// on success. The checkout gate handle is held until the method returns, and a null handle
        /// means the cart cannot be changed right now. Validation messages depend on
        /// mostrarConfirmacion, but the historical-rate error and the stock summary are shown
        /// regardless of it.
        /// </summary>
        public async Task<bool> RestaurarPresupuestoAsync(long presupuestoId, bool mostrarConfirmacion = true)
        {
            using var cartMutation = CheckoutGate.TryBeginMutation();
            if (cartMutation == null) return false;
            if (RechazarMutacionDuranteConversion(true)) return false;
            if (presupuestoId <= 0)
            {
                if (mostrarConfirmacion)
                {
                    Msg("El código de presupuesto es inválido.", "Presupuesto", MessageBoxImage.Warning);
                }

                return false;
            }

            // Blocks re-entry while a restore is in progress. The flag is set before the try
            // block, so the finally clause always clears it.
            if (_restaurandoPresupuesto)
            {
                return false;
            }

            _restaurandoPresupuesto = true;

            try
            {
                var cabecera = await _dbHelper.GetVentaCabeceraAsync(presupuestoId);
                if (cabecera == null)
                {
                    if (mostrarConfirmacion)
                    {
                        Msg("No encontramos el presupuesto solicitado.", "Presupuesto", MessageBoxImage.Warning);
                    }

                    return false;
                }

                if (!cabecera.EsPresupuesto)
                {
                    if (mostrarConfirmacion)
                    {
                        Msg("El código escaneado no corresponde a un presupuesto.", "Presupuesto", MessageBoxImage.Warning);
                    }

                    return false;
                }

                var items = await _dbHelper.GetVentaItemsByVentaIdAsync(presupuestoId);

                // Only an empty cart takes the quote's client, currency and rate. When merging
                // into a non-empty cart, the added items use the cart's current SaleCurrency and
                // SaleRate.
                bool carritoInicialmenteVacio = !_carrito.Any();
                decimal descuentoAnterior = _descuento;

                if (carritoInicialmenteVacio)
                {
                    _sharedClientePresupuesto = CrearClienteDesdePresupuesto(cabecera);

                    // The quote's discount is added back later as an adjustment row, so the
                    // running discount starts from zero here.
                    _descuento = 0m;

                    // El carrito debe conservar la moneda/cotización de creación:
                    // convertirlo antes de cargar los items produce un undercharge silencioso
                    // cuando el presupuesto se restaura después de cambiar el dólar.
                    decimal tasaHistorica;
                    try
                    {
                        // If this throws, the method aborts before any item is added. By then,
                        // only the client and the discount have been changed.
                        tasaHistorica = SaleAmountsHelper.HistoricalRate(
                            cabecera.MonedaId, cabecera.MonedaCotizacion, 0m);
                    }
                    catch (InvalidOperationException ex)
                    {
                        Msg(ex.Message, "Cotización histórica", MessageBoxImage.Warning);
                        return false;
                    }
                    // A blank currency falls back to the regional default, UYU or ARS.
                    SaleCurrency = string.IsNullOrWhiteSpace(cabecera.MonedaId)
                        ? (BusinessRegion.IsUruguay ? "UYU" : "ARS")
                        : cabecera.MonedaId.Trim();
                    SaleRate = tasaHistorica;
                    OnPropertyChanged(nameof(SaleCurrency));
                    OnPropertyChanged(nameof(SaleRate));
                }

                var parciales = new List<string>();
                var sinStock = new List<string>();
                var productosInexistentes = new List<string>();
                bool modoIndumentaria = Settings.Default.ModoIndumentaria;
                // Captura el subtotal del carrito existente ANTES de agregar los ítems del presupuesto,
                // para poder calcular cuánto aportó el presupuesto (diferencia) con el carrito final.
                decimal subtotalCarritoAntes = _carrito
                    .Where(vm => !EsItemAjuste(vm))
                    .Sum(vm => vm.SubtotalConIva);

                foreach (var item in items)
                {
                    // The same weight adjustment is used when computing subtotalPresupuesto, so
                    // skipped rows are left out of both sides of the scaling.
                    var cantidadSolicitada = PesoHelper.AjustarAPeso(item.Cantidad);
                    if (cantidadSolicitada <= 0)
                    {
                        continue;
                    }

                    // Rows without a product are recreated as manual rows, with no stock check,
                    // and converted to the sale currency.
                    if (item.ProductoId <= 0)
                    {
                        var manual = CrearViewModelDesdeVentaItem(item);
                        manual.UpdateCurrency(SaleCurrency, SaleRate);
                        _carrito.Add(manual);
                        continue;
                    }

                    var producto = await ObtenerProductoPorIdAsync(item.ProductoId);
                    if (producto == null)
                    {
                        productosInexistentes.Add($"• {item.Descripcion}: el producto ya no existe en el inventario.");
                        continue;
                    }

                    // The loaded product is overwritten with the quote's snapshot of price, VAT
                    // rate, unit and weight mode, so the cart charges the quoted price.
                    producto.AlicuotaIva = item.AlicuotaIva;
                    producto.PrecioUnitario = item.CostoUnitarioAlVender;
                    producto.UnidadMedida = item.UnidadMedida;
                    producto.VentaPorPeso = item.VentaPorPeso;

                    var agregado = 0m;
                    // Decide si se agrega con lógica FIFO o simple evaluando el estado ACTUAL del producto en lugar
                    // de confiar ciegamente en el snapshot del ítem en el presupuesto.
                    var ventaPorPeso = producto.VentaPorPeso && !modoIndumentaria;

                    // This is true for weighted products, for FIFO variants, and for any product
                    // with a non-blank barcode in either mode. Only non-weighted, non-variant
                    // products without a barcode take the simple path.
                    bool usaFifoEnPresupuesto = (ventaPorPeso || EsVarianteParaFifo(producto)) ||
                        (!modoIndumentaria && !string.IsNullOrWhiteSpace(producto.CodigoBarra)) ||
                        (modoIndumentaria && !string.IsNullOrWhiteSpace(producto.CodigoBarra));

                    if (usaFifoEnPresupuesto)
                    {
                        // Usar el PrecioUnitario y AlicuotaIva del snapshot
                        // original del presupuesto, no del producto actual.
                        var candidatosPresupuesto = await ConstruirCandidatosFifoParaPresupuestoAsync(producto, modoIndumentaria);

                        // Each FIFO candidate also gets the quote's snapshot values, because the
                        // candidates are loaded fresh and would otherwise carry current prices.
                        foreach (var candidato in candidatosPresupuesto)
                        {
                            candidato.AlicuotaIva = item.AlicuotaIva;
                            candidato.PrecioUnitario = item.CostoUnitarioAlVender;
                            candidato.UnidadMedida = item.UnidadMedida;
                            candidato.VentaPorPeso = item.VentaPorPeso;
                        }

                        var toleranciaPresupuesto = ObtenerToleranciaEfectiva(producto);

                        // Returns the quantity actually added across candidates, which may be less
                        // than requested.
                        agregado = await AgregarProductoFIFOAsync(
                            candidatosPresupuesto,
                            cantidadSolicitada,
                            toleranciaPresupuesto,
                            producto.Articulo,
                            false,
                            item.ListaPrecioId);
                    }
                    else
                    {
                        // Negative stock counts as zero. For example, with stock 3 and a request
                        // of 5, the code takes 3, and the item is later reported as partial, 3 of
                        // 5.
                        var stockDisponible = PesoHelper.AjustarAPeso(Math.Max(0m, producto.Cantidad));
                        var tomar = Math.Min(stockDisponible, cantidadSolicitada);

                        if (tomar > 0)
                        {
                            var vmAgregado = await AgregarProductoAsync(
                                producto,
                                tomar,
                                listaPrecioId: item.ListaPrecioId);

                            // A null view model means nothing was added, so agregado stays 0 and
                            // the product is listed as having no stock.
                            if (vmAgregado != null)
                            {
                                agregado = tomar;
                            }
                        }
                    }

                    if (agregado <= 0)
                    {
                        sinStock.Add($"• {producto.Articulo}: sin stock disponible para {PesoHelper.Format(cantidadSolicitada, ventaPorPeso)}.");
                    }
                    else if (agregado < cantidadSolicitada)
                    {
                        parciales.Add($"• {producto.Articulo}: agregamos {PesoHelper.Format(agregado, ventaPorPeso)} de {PesoHelper.Format(cantidadSolicitada, ventaPorPeso)}.");
                    }
                }

                // Ajustes históricos en la moneda de la venta.
                var (merIva, descHist, recHist) = SaleAmountsHelper.HistoricalAdjustments(
                    items, cabecera.TotalFinal, cabecera.Descuento, cabecera.MonedaId, cabecera.MonedaCotizacion);

                // The quote subtotal includes manual rows and products that no longer exist. The
                // subtotal added only counts cart rows that actually changed.
                var subtotalPresupuesto = items
                    .Where(i => PesoHelper.AjustarAPeso(i.Cantidad) > 0m)
                    .Sum(i => i.Total);

                // Subtotal aportado por este presupuesto (después de agregarlo al carrito existente).
                var subtotalCarritoDespues = _carrito
                    .Where(vm => !EsItemAjuste(vm))
                    .Sum(vm => vm.SubtotalConIva) - subtotalCarritoAntes;

                // Example: a quote subtotal of 1000 with a discount of 100, of which only 600 was
                // added, gives a discount of 60.
                var descuento = EscalarAjusteDePresupuesto(
                    descHist, subtotalPresupuesto, subtotalCarritoDespues);

                // Amounts of 0.01 or less produce no row. The discount is inserted at the top as a
                // negative row and added to _descuento, so merges accumulate.
                if (descuento > 0.01m)
                {
                    var ajuste = new VentaItemViewModel(AjusteDescuentoLabel, -descuento, 1m, 0m);
                    ajuste.UpdateCurrency(SaleCurrency, SaleRate);
                    _carrito.Insert(0, ajuste);
                    _descuento += descuento;
                }
                else if (carritoInicialmenteVacio)
                {
                    _descuento = 0m;
                }

                var recargo = EscalarAjusteDePresupuesto(
                    recHist, subtotalPresupuesto, subtotalCarritoDespues);

                // The surcharge row is appended at the end of the cart and does not change
                // _descuento.
                if (recargo > 0.01m)
                {
                    var ajuste = new VentaItemViewModel(AjusteRecargoLabel, recargo, 1m, 0m);
                    ajuste.UpdateCurrency(SaleCurrency, SaleRate);
                    _carrito.Add(ajuste);
                }

                // One warning collects partial, out-of-stock and missing products, each under its
                // own heading.
                if (parciales.Count > 0 || sinStock.Count > 0 || productosInexistentes.Count > 0)
                {
                    var mensaje = new StringBuilder();

                    if (parciales.Count > 0)
                    {
                        mensaje.AppendLine("Algunos productos se cargaron parcialmente por falta de stock:");
                        foreach (var linea in parciales)
                        {
                            mensaje.AppendLine(linea);
                        }
                    }

                    if (sinStock.Count > 0)
                    {
                        // A blank line separates a section only when a previous section was
                        // written.
                        if (mensaje.Length > 0)
                        {
                            mensaje.AppendLine();
                        }

                        mensaje.AppendLine("No hay stock para:");
                        foreach (var linea in sinStock)
                        {
                            mensaje.AppendLine(linea);
                        }
                    }

                    if (productosInexistentes.Count > 0)
                    {
                        if (mensaje.Length > 0)
                        {
                            mensaje.AppendLine();
                        }

                        mensaje.AppendLine("Otros productos ya no existen en el inventario:");
                        foreach (var linea in productosInexistentes)
                        {
                            mensaje.AppendLine(linea);
                        }
                    }

                    Msg(mensaje.ToString().TrimEnd(), "Presupuesto", MessageBoxImage.Warning);
                }

                // If nothing reached the cart, the client taken from the quote is dropped.
                if (!_carrito.Any())
                {
                    _sharedClientePresupuesto = null;
                }

                // Discount notifications fire only when the final discount differs from the value
                // captured before the restore.
                if (_descuento != descuentoAnterior)
                {
                    OnPropertyChanged(nameof(Descuento));
                    OnPropertyChanged(nameof(DescuentoText));
                }

                NotifyTotalChanged();

                OnPropertyChanged(nameof(HayProductosEnCarrito));
                RefreshVentasGrid();

                // Después de cargar el carrito desde el presupuesto, devolvemos el foco
                // a la vista para que el flujo manual siga funcionando normalmente.
                await Dispatcher.InvokeAsync(() =>
                {
                    Keyboard.Focus(this);
                    if (!IsKeyboardFocusWithin)
                    {
                        Focus();
                    }
                }, DispatcherPriority.Input);

                if (mostrarConfirmacion)
                {
                    // Shows the quote's internal number when present, and otherwise its numeric
                    // id.
                    var numero = !string.IsNullOrWhiteSpace(cabecera.NumeroInterno)
                        ? cabecera.NumeroInterno.Trim()
                        : presupuestoId.ToString(CultureInfo.InvariantCulture);

                    Msg(
                        $"Presupuesto {numero} agregado al carrito.",
                        "Presupuesto",
                        MessageBoxImage.Information);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Rows added before the exception stay in the cart. The error message depends on
                // mostrarConfirmacion.
                if (mostrarConfirmacion)
                {
                    Msg(
                        "No pudimos cargar el presupuesto. Detalle: " + ex.Message,
                        "Presupuesto",
                        MessageBoxImage.Error);
                }

                return false;
            }
            finally
            {
                _restaurandoPresupuesto = false;
            }
        }
        #endregion

        #region Email Post-Venta Helpers

        /// <summary>
        /// An address must parse as a MailAddress and also contain '@' and '.'. A null or malformed
        /// value makes the constructor throw, which is caught and returns false.
        /// </summary>
        private static bool EsEmailValido(string email) { try { new MailAddress(email); return email.Contains('@') && email.Contains('.'); } catch { return false; } }

        /// <summary>
        /// Builds a PDF in a uniquely named temp file, optionally saves the email address on the
        /// client, sends the invoice, and reports the result. The temp file is removed in finally
        /// on every path.
        /// </summary>
        private async Task EnviarFacturaEmailPostVentaAsync(
            string email, int? clienteId, bool esFiscal, List<VentaItem> items,
            CobroVentaDataSnapshot datos, AfipFacturaResponse afipResp,
            decimal total, string moneda, decimal tasa, decimal descuento, decimal recargo,
            DateTime fechaVenta, int tipoCbteAfip, string? ticketId, string? numeroFiscal,
            bool guardarEmailEnCliente = true)
        {
            string tmpPath = Path.Combine(Path.GetTempPath(), $"factura-email-{Guid.NewGuid():N}.pdf");
            try
            {
                // A fiscal A4 PDF is produced only when the sale is fiscal and an AFIP response
                // exists. Otherwise the code uses the non-fiscal A4 ticket with ticketId, or an
                // empty string when it is null.
                if (esFiscal && afipResp != null)
                {
                    await Task.Run(() => HtmlInvoiceHelper.GenerarFiscalA4PdfAsync(
                        items, afipResp, datos, total, tmpPath,
                        descuento, recargo, moneda, tasa, fechaVenta, (PdfHelper.TipoCbte)tipoCbteAfip,
                        copias: 1));
                }
                else
                {
                    await Task.Run(() => PdfHelper.GenerarNoFiscal(
                        items, datos, total, tmpPath,
                        PdfHelper.TicketFormato.A4, ticketId ?? string.Empty,
                        moneda, tasa, descuento, recargo, 1, false));
                }

                // If generation left no file, a warning is logged and nothing is sent.
                if (!File.Exists(tmpPath))
                {
                    AppLog.Advertencia("Email", "FacturaEnvioVenta",
                        "No se generó el PDF A4 para el email.", "FALLA");
                    return;
                }

                // The receptor name is the fallback, and a found client's Nombre replaces it.
                string? nombreCliente = datos?.RazonSocialReceptor;
                if (clienteId.HasValue && clienteId.Value > 0)
                {
                    try
                    {
                        var cliente = await _dbHelper.GetClienteByIdAsync(clienteId.Value);
                        // The address is saved only when it differs from the stored one, ignoring
                        // case and surrounding spaces in the stored value.
                        if (guardarEmailEnCliente &&
                            cliente != null &&
                            !string.Equals(
                                cliente.Email?.Trim(),
                                email,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            cliente.Email = email;
                            await _dbHelper.SaveClienteAsync(cliente, isUpdate: true);
                        }

                        nombreCliente = cliente?.Nombre ?? nombreCliente;
                    }
                    catch (Exception)
                    {
                        // El envío sigue siendo válido aunque la persistencia del email al
                        // cliente falle.
                    }
                }

                // The receipt number is the fiscal number when present, and the ticket id
                // otherwise. USD totals are shown as a plain number followed by USD, and other
                // currencies use es-AR currency formatting.
                var facturaDatos = new sistemaStock.Services.FacturaEmailDatos
                {
                    NombreComercio = Settings.Default.BusinessName,
                    NombreCliente  = nombreCliente,
                    NumeroComprobante = string.IsNullOrWhiteSpace(numeroFiscal) ? ticketId : numeroFiscal,
                    Fecha = fechaVenta.ToString("dd/MM/yyyy"),
                    TotalTexto = moneda.Equals("USD", StringComparison.OrdinalIgnoreCase)
                        ? Helpers.CurrencyFormatter.FormatNumber(total) + " USD"
                        : total.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"))
                };

                bool ok = await sistemaStock.Services.FacturaEmailService.EnviarFacturaAsync(email, facturaDatos, tmpPath, null, "comprobante");

                // The result message is shown through the Dispatcher. Errors thrown after this
                // point are only logged.
                await Dispatcher.InvokeAsync(() =>
                    Msg(ok ? $"Factura enviada por email a {email}." : "No se pudo enviar la factura por email.",
                        "Envío por email",
                        ok ? MessageBoxImage.Information : MessageBoxImage.Warning));
            }
            catch (Exception ex)
            {
                // Failures are logged and not shown to the user.
                AppLog.Error("Email", "FacturaEnvioVenta",
                    "Error enviando la factura por email post-venta.", ex, "FALLA");
            }
            finally
            {
                // Deletion is best effort, and any error from it is ignored.
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch {}
            }
        }

        /// <summary>
        /// Resolves the sale's client in priority order: the accepted id, then the selected client,
        /// then a lookup by normalized document number. Returns null when none gives a positive id.
        /// </summary>
        private async Task<int?> ResolveClienteVentaIdAsync(ConfirmarVenta dlg)
        {
            var sw = Stopwatch.StartNew();

            if (dlg.ClienteAceptadoId.HasValue && dlg.ClienteAceptadoId.Value > 0)
            {
                sw.Stop();
                return dlg.ClienteAceptadoId.Value;
            }

            if (dlg.ClienteSeleccionado?.Id > 0)
            {
                sw.Stop();
                return dlg.ClienteSeleccionado.Id;
            }

            var nroDoc = NormalizeClienteDocumentoVenta(dlg.NroDocReceptor);
            if (string.IsNullOrWhiteSpace(nroDoc))
            {
                sw.Stop();
                return null;
            }

            var swCliente = Stopwatch.StartNew();
            var cliente = await _dbHelper.GetClientePorNroDocAsync(nroDoc);
            swCliente.Stop();
            sw.Stop();

            return cliente?.Id > 0 ? cliente.Id : null;
        }

        /// <summary>
        /// Keeps only digits, so "20-12345678-9" becomes "20123456789". A result of exactly "0"
        /// counts as no document and becomes empty.
        /// </summary>
        private static string NormalizeClienteDocumentoVenta(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var onlyDigits = new string(value.Where(char.IsDigit).ToArray());
            return onlyDigits == "0" ? string.Empty : onlyDigits;
        }

        #endregion
    }
}
