/*
 * Manages the sales screen's lifecycle and the reactions it needs at runtime. On load it refreshes
 * the price lists and re-reads cart prices, on unload it tears down bindings, and settings changes
 * either re-apply the variant columns or restart the scale polling loop. That loop runs as a
 * background task: a semaphore gate serializes its reads, a token source that Start and Stop
 * replace cancels it, and it posts status text back through the application dispatcher. Cart
 * collection events subscribe to item changes so totals are re-notified. Mode switches between
 * sale, budget and delivery note run under the checkout gate and `_cobroEnCurso`, reserving stock
 * when a budget cart is turned into a sale or delivery note.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SQLite;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Writes an authorized voucher into the emission journal, using the issuer CUIT and
        /// production flag from settings. It is static, so it can be called without a screen
        /// instance.
        /// </summary>
        internal static void RegistrarCaeAutorizado(
            string origen,
            string referencia,
            int tipoCbte,
            AfipFacturaResponse resp,
            decimal total)
        {
            // Only fully authorized responses are journaled: `Ok` must be set, the CAE must be
            // present and positive, and the generated number must be positive. Anything else
            // returns silently.
            if (!resp.Ok || !resp.Cae.HasValue || resp.Cae.Value <= 0 || resp.NumeroCbteGenerado <= 0)
                return;

            // The point of sale comes from the response and falls back to the configured one. CAE
            // expiry and voucher dates become yyyyMMdd strings, or null when absent. The timestamp
            // is UTC.
            AfipEmisionJournal.Default.TryRegistrar(new AfipEmisionJournalEntry(
                Settings.Default.CuitEmisor,
                Settings.Default.AfipModoProduccion,
                tipoCbte,
                resp.PuntoVentaAutorizado ?? Settings.Default.PuntoVentaAfip,
                resp.NumeroCbteGenerado,
                resp.Cae.Value,
                resp.VtoCae?.ToString("yyyyMMdd"),
                resp.FechaCbteAutorizada?.ToString("yyyyMMdd"),
                total,
                origen,
                referencia,
                DateTime.UtcNow));
        }

        private void MsgBoxAfipOk(AfipFacturaResponse afipResponse)
        {
            var mensaje = "Factura ARCA generada con éxito";
            // `Dispatcher.Invoke` blocks the caller until the snackbar is queued on the UI thread,
            // so this can be called from a background continuation.
            Dispatcher.Invoke(() => EnqueueSnackbar(mensaje));
        }
        private void Ventas_Unloaded(object sender, RoutedEventArgs e)
        {
            // Bindings are deactivated first and then the QR chips are disconnected, so an
            // unloaded screen stops reacting to either.
            DeactivateRuntimeBindings("unloaded");
            DesconectarChipsQr();
        }

        /// <summary>Reacciona a cambios en los settings para aplicarlos en la sesión actual.</summary>
        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Siempre volver al hilo UI antes de tocar ObservableCollection / bindings.
            if (!Dispatcher.CheckAccess())
            {
                // Re-posts the same event to the UI thread and returns at once. On the second pass
                // `CheckAccess` is true, so execution falls through to the checks below.
                Dispatcher.InvokeAsync(() => Settings_PropertyChanged(sender, e));
                return;
            }

            if (e.PropertyName == nameof(Settings.ModoIndumentaria) ||
                e.PropertyName == nameof(Settings.SoporteVariantes))
            {
                // Cart column visibility depends on the clothing mode and variant support
                // settings, so a change to either reapplies it right away.
                AplicarColumnasVariantesCarrito();
            }

            if (e.PropertyName == nameof(Settings.ScaleEnabled) ||
                e.PropertyName == nameof(Settings.ScalePortName) ||
                e.PropertyName == nameof(Settings.ScaleProtocol) ||
                e.PropertyName == nameof(Settings.ScaleMode) ||
                e.PropertyName == nameof(Settings.ScaleBaudRate) ||
                e.PropertyName == nameof(Settings.ScaleDataBits) ||
                e.PropertyName == nameof(Settings.ScaleParity) ||
                e.PropertyName == nameof(Settings.ScaleStopBits) ||
                e.PropertyName == nameof(Settings.ScaleRequestCommand) ||
                e.PropertyName == nameof(Settings.ScaleReadTimeoutMs) ||
                e.PropertyName == nameof(Settings.ScaleWeightDecimals) ||
                e.PropertyName == nameof(Settings.ScaleRequireStable) ||
                e.PropertyName == nameof(Settings.ScaleStableDebounceMs))
            {
                // Any scale setting change rebuilds the whole configuration from settings rather
                // than patching one field. `UpdateAutoBalanzaState` then decides whether the
                // polling loop should run.
                _scaleConfig = ScaleConfigHelper.LoadFromSettings();
                if (!_scaleConfig.Enabled)
                {
                    AutoBalanzaEstadoTexto = "Balanza: no configurada";
                }
                UpdateAutoBalanzaState();
            }
        }

        /// <summary>
        /// Chooses one of three outcomes. If the scale is disabled or there is no service, the loop
        /// stops and shows "no configurada". In any non-continuous mode the loop stops and shows "a
        /// pedido". In continuous mode the loop is (re)started.
        /// </summary>
        private void UpdateAutoBalanzaState()
        {
            if (!_scaleConfig.Enabled || _scaleService == null)
            {
                StopAutoBalanza();
                AutoBalanzaEstadoTexto = "Balanza: no configurada";
                return;
            }

            if (_scaleConfig.ModeEnum != ScaleMode.Continuous)
            {
                StopAutoBalanza();
                AutoBalanzaEstadoTexto = "Balanza: en modo a pedido";
                return;
            }

            StartAutoBalanza();
        }

        private void StartAutoBalanza()
        {
            // Stopping first cancels any earlier token source, so a restart replaces the previous
            // loop instead of adding a second one.
            StopAutoBalanza();
            _autoBalanzaCts = new CancellationTokenSource();
            // The task is discarded; the loop's lifetime is controlled only by cancelling the
            // token through `StopAutoBalanza`.
            _ = Task.Run(() => AutoBalanzaLoopAsync(_autoBalanzaCts.Token));
        }

        private void StopAutoBalanza()
        {
            // Idempotent: when no loop has been started, or it was already stopped, there is
            // nothing to cancel.
            if (_autoBalanzaCts is null) return;
            _autoBalanzaCts.Cancel();
            _autoBalanzaCts.Dispose();
            _autoBalanzaCts = null;
        }

        /// <summary>
        /// Each cycle re-reads `_scaleConfig` and `_scaleService`, so settings changes take effect
        /// without restarting. If disabled it waits 800 ms; otherwise it reads under the gate and
        /// waits 600 ms. A cancellation raised by `Task.Delay` outside the try block ends the task
        /// as cancelled.
        /// </summary>
        private async Task AutoBalanzaLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                if (!_scaleConfig.Enabled || _scaleService == null)
                {
                    await DispatchSetEstadoAsync("Balanza: no configurada");
                    await Task.Delay(800, token);
                    continue;
                }

                // Tracks whether `WaitAsync` actually entered the gate, so `finally` never
                // releases a slot this iteration did not take, for example when cancellation fires
                // while waiting.
                var gateAcquired = false;
                try
                {
                    // The gate ensures that only one weight read guarded by `_autoBalanzaGate`
                    // talks to the scale at a time.
                    await _autoBalanzaGate.WaitAsync(token);
                    gateAcquired = true;

                    var read = await _scaleService.ReadWeightDetailedAsync(_scaleConfig, token);
                    var reading = read.Reading;
                    if (reading == null)
                    {
                        // No reading was obtained; the status text explains why, based on the
                        // detailed read result and the current configuration.
                        await DispatchSetEstadoAsync("Balanza: " + ScaleReadMessages.Status(read, _scaleConfig));
                    }
                    else
                    {
                        var estabilidad = reading.IsStable ? "estable" : "inestable";
                        // Formats the weight in kilograms for display. The status ends up like
                        // "Balanza: <peso> (estable)" or "(inestable)".
                        var texto = PesoHelper.Format(reading.WeightKg, true, true);
                        await DispatchSetEstadoAsync($"Balanza: {texto} ({estabilidad})");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the wait or the read leaves the loop; the gate is still
                    // released by `finally` if it was acquired.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is shown in the status text and the loop keeps polling
                    // after the normal delay.
                    await DispatchSetEstadoAsync("Balanza: error (" + ex.Message + ")");
                }
                finally
                {
                    if (gateAcquired)
                    {
                        _autoBalanzaGate.Release();
                    }
                }

                await Task.Delay(600, token);
            }
        }

        private Task DispatchSetEstadoAsync(string mensaje)
        {
            // Uses the application's dispatcher rather than the control's. If there is no current
            // application, nothing is updated and a completed task is returned.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            return dispatcher?.InvokeAsync(() => AutoBalanzaEstadoTexto = mensaje).Task ?? Task.CompletedTask;
        }

        /// <summary>
        /// Re-entrancy is blocked by `_cargandoListasPrecios`: a call made while another load is
        /// running returns immediately. The read goes through the cloud/offline fast-read helper
        /// with a 2500 ms timeout.
        /// </summary>
        private async Task CargarListasPreciosAsync()
        {
            if (_cargandoListasPrecios)
                return;

            _cargandoListasPrecios = true;
            try
            {
                var listasPrecios = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetListasPreciosAsync(ct),
                    "Ventas.ListasPrecios",
                    timeoutMs: 2500);
                _listasPrecios = PrecioListaHelper.NormalizeListas(listasPrecios).ToList();
                // Active lists are sorted by `Orden`, with `Orden` 0 treated as the list's own Id,
                // and ties broken by Id. Example: {Id 1, Orden 0}, {Id 2, Orden 1}, {Id 3, Orden
                // 0} give keys 1, 1, 3, so the order is 1, 2, 3.
                var activas = _listasPrecios
                    .Where(l => l.Activa)
                    .OrderBy(l => l.Orden == 0 ? l.Id : l.Orden)
                    .ThenBy(l => l.Id)
                    .ToList();
                if (activas.Count == 0)
                {
                    // When no list is active, list Id 1 is offered on its own if it exists.
                    // Otherwise the selector stays empty.
                    activas = _listasPrecios.Where(l => l.Id == 1).ToList();
                }

                ListasPreciosActivas.Clear();
                foreach (var lista in activas)
                    ListasPreciosActivas.Add(lista);

                OnPropertyChanged(nameof(ListasPreciosActivas));
                OnPropertyChanged(nameof(MostrarSelectorListaPrecio));

                // Keeps the previous selection if it is still active, else prefers Id 1, else
                // takes the first active list. The backing field is set directly, bypassing the
                // property setter, and both bound properties are notified by hand.
                int preferida = _listaPrecioSeleccionada?.Id ?? 1;
                var seleccion = activas.FirstOrDefault(l => l.Id == preferida) ?? activas.FirstOrDefault();
                if (seleccion != null)
                {
                    _listaPrecioSeleccionada = seleccion;
                    OnPropertyChanged(nameof(ListaPrecioSeleccionada));
                    OnPropertyChanged(nameof(ListaPrecioSeleccionadaId));
                }

                // `TryBeginMutation` can return null. In that case the filter below skips every
                // item, but the price header and column preferences are still applied.
                using (var cartMutation = CheckoutGate.TryBeginMutation())
                {
                    // Only catalog products are repriced; items without a product id and
                    // adjustment items are skipped.
                    foreach (var item in _carrito.Where(i => cartMutation != null && i.VentaItemProductoId > 0 && !EsItemAjuste(i)))
                    {
                        if (_remitoEnConversion != null)
                        {
                            // During a delivery-note conversion the stored price snapshot is kept;
                            // only the list choices offered for the item are refreshed.
                            CargarListasPrecioDisponiblesSinCambiarPrecio(item);
                            continue;
                        }

                        if (TryResolverListaPrecioParaProducto(
                                item.ProductoOriginal,
                                item.ListaPrecioId,
                                out var listaId,
                                out var precio,
                                out var fueFallback))
                        {
                            // Applies the resolved list id, its display name and the price
                            // together, so the item's list and price stay consistent.
                            item.SetListaPrecio(
                                listaId,
                                ObtenerNombreListaPrecio(listaId),
                                precio);
                        }

                        ActualizarListasPrecioDisponibles(item);
                    }

                    ActualizarHeaderPrecioVenta();
                    ApplyCarritoColumnPreferences();
                }
            }
            catch (Exception)
            {
                // Silencioso
            }
            finally
            {
                // Reset in `finally`, so an exception swallowed above does not block later loads.
                _cargandoListasPrecios = false;
            }
        }

        private void ActualizarHeaderPrecioVenta()
        {
            if (colPrecioVenta != null)
            {
                colPrecioVenta.Header = "Precio Unit.";
            }
        }

        private void ActualizarPreciosCarritoPorLista(int listaPrecioId)
        {
            // Does not touch item prices; it only re-raises total notifications and refreshes the
            // grid.
            NotifyTotalChanged();
            RefreshVentasGrid();
        }

        private (decimal total, decimal totalUsd) RecalcularTotalesCarritoPorLista(int listaPrecioId)
        {
            // Si esta activo un remito directo, usar los precios guardados sin recalcular
            if (ConversionRemitoDirectaActiva)
            {
                // A direct delivery-note conversion keeps its stored amounts. The selected list is
                // not changed and both totals come straight from the cart amounts.
                var conversionAmountsArs = GetCartAmountsArs(false);
                return (
                    conversionAmountsArs.Sum(),
                    CurrencyHelper.SumConvertedAmounts(conversionAmountsArs, SaleCurrency, SaleRate));
            }

            if (ListaPrecioSeleccionadaId != listaPrecioId)
            {
                var nuevaLista = ListasPreciosActivas.FirstOrDefault(l => l.Id == listaPrecioId);
                if (nuevaLista != null)
                {
                    // Raising `_cargandoListasPrecios` around the assignment makes any
                    // `CargarListasPreciosAsync` call that starts meanwhile return early.
                    _cargandoListasPrecios = true;
                    ListaPrecioSeleccionada = nuevaLista;
                    _cargandoListasPrecios = false;
                }
            }

            var amountsArs = GetCartAmountsArs(false);
            var total = amountsArs.Sum();
            // Both totals come from the same ARS amounts. The second converts them with the sale
            // currency and rate, so the pair always describes one cart state.
            var totalUsd = CurrencyHelper.SumConvertedAmounts(amountsArs, SaleCurrency, SaleRate);
            return (total, totalUsd);
        }

        /// <summary>
        /// An async void event handler, so exceptions here are not returned to any caller. Price
        /// lists are loaded first so that re-reading cart prices resolves against current lists.
        /// </summary>
        private async void Ventas_Loaded(object sender, RoutedEventArgs e)
        {
            var totalSw = Stopwatch.StartNew();
            var listasSw = Stopwatch.StartNew();
            await CargarListasPreciosAsync();
            listasSw.Stop();

            if (_remitoEnConversion != null)
            {
                AppLog.Info("Ventas", "VentasLoadedConversion", "Se conserva el snapshot de precios del remito durante la carga de Ventas.",
                    "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["RemitoId"] = _remitoEnConversion.Id.ToString(CultureInfo.InvariantCulture)
                    });
                // During a delivery-note conversion cart prices are left untouched and no load
                // timing is logged.
                return;
            }

            var carritoSw = Stopwatch.StartNew();
            var itemsRehidratados = 0;
            // Iterates over a copy, so changes to the cart during the awaits do not break the
            // enumeration. Items with a product id are repriced by id, the rest by barcode, and
            // items with neither are left as they are.
            foreach (var item in _carrito.ToList())
            {
                if (item.VentaItemProductoId > 0)
                {
                    await ActualizarPrecioEnCarritoAsync(new[] { item.VentaItemProductoId }, listaPrecioId: item.ListaPrecioId);
                    itemsRehidratados++;
                    continue;
                }

                var codigoBarra = item.ProductoOriginal.CodigoBarra;
                if (!string.IsNullOrWhiteSpace(codigoBarra))
                {
                    await ActualizarPrecioEnCarritoAsync(codigoBarra, listaPrecioId: item.ListaPrecioId);
                    itemsRehidratados++;
                }
            }

            carritoSw.Stop();
            totalSw.Stop();
            var detalles = new Dictionary<string, string>
            {
                ["CargarListasPreciosMs"] = listasSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                ["RehidratarCarritoMs"] = carritoSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                ["ItemsRehidratados"] = itemsRehidratados.ToString(CultureInfo.InvariantCulture),
                ["CarritoItems"] = _carrito.Count.ToString(CultureInfo.InvariantCulture)
            };
            AppLog.Info("Ventas", "VentasLoaded", "Ventas terminó su carga diferida.",
                "OK",
                duracionMs: totalSw.ElapsedMilliseconds,
                extra: detalles);
            // A slow load is also logged as a warning. The threshold is `SlowCobroAfipWarningMs`,
            // the same constant used for the checkout warning.
            if (totalSw.ElapsedMilliseconds >= SlowCobroAfipWarningMs)
            {
                AppLog.Advertencia("Ventas", "VentasLoadedLento", "La carga diferida de Ventas demoró más de lo esperado.",
                    "LENTO",
                    duracionMs: totalSw.ElapsedMilliseconds,
                    extra: detalles);
            }
        }

        private void ConnectionMonitor_ConnectionLost()
        {
            Dispatcher.Invoke(() =>
            {
                // The cloud/offline handler gets the first chance; only if it does not take the
                // event is the whole control disabled.
                if (sistemaStock.Helpers.ConnectionMonitorExtensions.TryHandleCloudOfflineConnectionLost())
                    return;

                IsEnabled = false;
            });
        }

        private void ConnectionMonitor_ConnectionRestored()
        {
            Dispatcher.Invoke(() =>
            {
                // Mirror of the connection-lost handler: the control is re-enabled only when the
                // cloud/offline handler did not handle the restore.
                if (sistemaStock.Helpers.ConnectionMonitorExtensions.TryHandleCloudOfflineConnectionRestored())
                    return;

                IsEnabled = true;
            });
        }

        private async Task<bool> IsAfipReachableAsync()
        {
            try
            {
                // Probes the WSFE WSDL of the configured environment, production or test.
                var baseUrl = _cfgAfip.IsProdEnvironment ? _cfgAfip.ProdWsfeUrl : _cfgAfip.TestWsfeUrl;
                var url = $"{baseUrl}?wsdl";

                using var headRequest = new HttpRequestMessage(HttpMethod.Head, url);
                using var headResponse = await _afipPingClient.SendAsync(headRequest, HttpCompletionOption.ResponseHeadersRead);
                // Any HTTP answer from the server means it is reachable: success, 404, or 405 for
                // servers that reject HEAD.
                if (headResponse.IsSuccessStatusCode || headResponse.StatusCode == System.Net.HttpStatusCode.NotFound || headResponse.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
                    return true;

                using var getRequest = new HttpRequestMessage(HttpMethod.Get, url);
                using var getResponse = await _afipPingClient.SendAsync(getRequest, HttpCompletionOption.ResponseHeadersRead);
                // Fallback GET for servers whose HEAD response was anything else; success or 404
                // counts as reachable. A network error or timeout in either request returns false.
                return getResponse.IsSuccessStatusCode || getResponse.StatusCode == System.Net.HttpStatusCode.NotFound;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mensaje para mostrar en la modal de venta interrumpida cuando no pudimos
        /// reservar el numero de comprobante (NextTicketIdAsync cayó). El carrito
        /// queda intacto precisamente para que el usuario pueda reintentar.
        /// </summary>
        internal static string MensajeVentaSinNumero(Exception ex)
        {
            // Two message variants. A lost database connection or an offline write block gets a
            // connectivity hint; any other error shows its own message. Both say the cart was
            // kept.
            if (DatabaseOutcomeUnknownException.Contains(ex) || CloudOfflinePolicyHelper.EsBloqueoDeEscrituraOffline(ex))
            {
                return
                    "No se pudo obtener el número del comprobante. La venta no se registró y el carrito se conserva: volvé a cobrar.\n\n" +
                    "Se cortó la conexión con la base de datos. Si vuelve a pasar, revisá la conexión a internet.";
            }

            return
                "No se pudo obtener el número del comprobante. La venta no se registró y el carrito se conserva: volvé a cobrar.\n\n" +
                $"Detalle: {ex.Message}";
        }

        private async Task<string> NextTicketIdAsync(int? sucursalId = null)
        {
            // The database reserves the number. If this call throws, the exception propagates and
            // settings are not touched.
            var consecutivo = await _dbHelper.GetNextNumeroInternoAsync(sucursalId: sucursalId);

            try
            {
                // Mirrors a "series-number" value into settings. For example, "3-1542" sets series
                // 3 and number 1542. Values with a different shape or non-numeric parts leave
                // settings unchanged, and the string is returned as is.
                var partes = consecutivo.Split('-', StringSplitOptions.RemoveEmptyEntries);
                if (partes.Length == 2 && int.TryParse(partes[0], out var series) && int.TryParse(partes[1], out var number))
                {
                    _ticketSeries = series;
                    _ticketNumber = number;
                    Settings.Default.TicketSeries = _ticketSeries;
                    Settings.Default.TicketNumber = _ticketNumber;
                    UserSettingsSaveHelper.TrySaveFromCaller(true);
                }
            }
            catch
            {
                // El consecutivo confiable lo emite la base de datos; este fallback de settings
                // es best-effort y no debe invalidar una numeración ya reservada.
            }

            return consecutivo;
        }

        // Reaccionar a cambios en la colección (cuando se elimina el último producto)
        private void Carrito_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Suscribir los ítems agregados y desuscribir los eliminados
            if (e.NewItems != null)
            {
                // Items added to the cart are subscribed so that quantity or subtotal edits
                // recompute the total.
                foreach (VentaItemViewModel item in e.NewItems.OfType<VentaItemViewModel>())
                {
                    item.PropertyChanged += Item_PropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (VentaItemViewModel item in e.OldItems.OfType<VentaItemViewModel>())
                {
                    // Removed items are unsubscribed so they no longer raise total updates.
                    item.PropertyChanged -= Item_PropertyChanged;
                }
            }

            // Verificar si la colección quedó vacía
            if (_carrito.Count == 0)
            {
                // An empty cart drops the client carried over from a budget, so the next sale
                // starts without it.
                _sharedClientePresupuesto = null;
            }

            NotifyTotalChanged();
            OnPropertyChanged(nameof(HayProductosEnCarrito));
            OnPropertyChanged(nameof(PuedeCobrarVenta));
        }

        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only changes that affect money re-notify the total; other item properties are
            // ignored.
            if (e.PropertyName == nameof(VentaItemViewModel.SubtotalConIva) ||
                e.PropertyName == nameof(VentaItemViewModel.Cantidad))
            {
                NotifyTotalChanged();
            }
        }

        public string TotalText
        {
            get
            {
                // Converts the ARS cart amounts into the sale currency. USD is shown as a plain
                // number followed by " USD"; any other currency is prefixed with "$" and formatted
                // for es-AR.
                var totalAmount = CurrencyHelper.SumConvertedAmounts(GetCartAmountsArs(true), SaleCurrency, SaleRate);
                if (SaleCurrency == "USD")
                {
                    return CurrencyFormatter.FormatNumber(totalAmount, null) + " USD";
                }

                return "$" + CurrencyFormatter.FormatNumber(totalAmount, CultureInfo.GetCultureInfo("es-AR"));
            }
        }

        public decimal TotalAmountInCurrency => CurrencyHelper.SumConvertedAmounts(GetCartAmountsArs(true), SaleCurrency, SaleRate);

        public string CurrencyLabel
        {
            get
            {
                if (SaleCurrency == "USD")
                {
                    return "USD";
                }

                var culture = CultureInfo.GetCultureInfo("es-AR");
                // For es-AR the currency symbol is "$".
                return culture.NumberFormat.CurrencySymbol;
            }
        }

        /// <summary>Total de venta en la moneda de pago, formateado al estilo argentino.</summary>
        public string TotalAmountFormatted => TotalAmountInCurrency.ToString("N2", CultureInfo.GetCultureInfo("es-AR"));

        /// <summary>Separa el monto total formateado en parte entera y parte decimal; omite los decimales en cero.</summary>
        private (string integer, string decimals) GetTotalAmountFormattedParts()
        {
            // Example: 1234.5 formats as "1.234,50" and splits at the last "," into ("1.234",
            // ",50"). 1234 formats as "1.234,00", which ends in ",00", so the last three
            // characters are dropped, giving ("1.234", "").
            var formatted = TotalAmountFormatted;
            var decimalSeparator = CultureInfo.GetCultureInfo("es-AR").NumberFormat.NumberDecimalSeparator;

            if (formatted.EndsWith(decimalSeparator + "00"))
            {
                return (formatted[..^3], string.Empty);
            }

            var split = formatted.LastIndexOf(decimalSeparator, StringComparison.Ordinal);
            if (split >= 0)
            {
                var integer = formatted[..split];
                var decimals = formatted[split..];
                return (integer, decimals);
            }

            return (formatted, string.Empty);
        }

        /// <summary>Parte entera del monto total formateado al estilo argentino.</summary>
        public string TotalAmountIntegerPart => GetTotalAmountFormattedParts().integer;

        /// <summary>Parte decimal del monto total, incluido el separador decimal, en el estilo argentino.</summary>
        public string TotalAmountDecimalPart => GetTotalAmountFormattedParts().decimals;

        /// <summary>Etiqueta de moneda mostrada antes del monto, o vacía si no aplica.</summary>
        public string PrefixCurrencyLabel => SaleCurrency == "USD" ? string.Empty : "$";

        /// <summary>Etiqueta de moneda mostrada después del monto, o vacía si no aplica.</summary>
        public string SuffixCurrencyLabel => SaleCurrency == "USD" ? " USD" : string.Empty;

        private async Task GestionarPresupuestoAsync()
        {
            // Checks run in a fixed order: conversion rejection, then the checkout gate, then the
            // in-progress flag. Only after all three does the mode change start.
            if (RechazarMutacionDuranteConversion(mostrarMensaje: true))
                return;

            // A null gate means another cart load or edit holds it. The gate and the
            // critical-operation scope are disposed when the method returns.
            using var modeChange = CheckoutGate.TryBeginCheckout();
            if (modeChange == null)
            {
                EnqueueSnackbar("Esperá a que termine la carga o edición del carrito antes de cambiar de modo.");
                return;
            }

            if (_cobroEnCurso)
                return;

            // `_cobroEnCurso` is shared with checkout, so a mode change and a payment never
            // overlap. `finally` clears it even when the core throws.
            _cobroEnCurso = true;
            using var criticalOperation = App.BeginSaleCriticalOperation("CambiarModoDocumento");
            try
            {
                await GestionarPresupuestoCoreAsync();
            }
            finally
            {
                _cobroEnCurso = false;
            }
        }

        private async Task GestionarPresupuestoCoreAsync()
        {
            if (_remitoEnConversion != null)
            {
                Msg("La conversión del remito está cargada en el carrito. Confirmala o vaciá el carrito antes de cambiar de documento.",
                    "Conversión", MessageBoxImage.Information);
                return;
            }

            // Validar permisos ANTES de cambiar el modo
            var canCreateBudget = await _permissionService.HasPermissionAsync("Ventas.CrearPresupuesto");
            var canCreateRemito = await _permissionService.HasPermissionAsync("Ventas.CrearRemito");

            // Derives the current mode; budget wins over delivery note if both flags were set.
            var currentMode = ModoPresupuestoActivo
                ? EntryMode.Budget
                : ModoRemitoActivo
                    ? EntryMode.Delivery
                    : EntryMode.Sale;
            var nextMode = NextEntryMode(currentMode, canCreateBudget, canCreateRemito);

            // If `NextEntryMode` returns the current mode, there is no mode to move to, and that
            // is reported as lacking both permissions.
            if (nextMode == currentMode)
            {
                Msg("No tenés permiso para crear presupuestos ni remitos.", "Acceso denegado", MessageBoxImage.Warning);
                return;
            }

            if (nextMode == EntryMode.Delivery)
            {
                await ActivarModoRemitoAsync();
            }
            else if (nextMode == EntryMode.Sale)
            {
                if (ModoPresupuestoActivo)
                {
                    // Leaving budget mode for a sale first reserves the cart's stock. On failure
                    // the budget and its cart stay as they were.
                    var stockReservado = await ReservarStockCarritoAsync();
                    if (!stockReservado)
                    {
                        Msg(_reservationFailureMessage + " Se conservó el presupuesto y su carrito.",
                            "Reserva de stock", MessageBoxImage.Warning);
                        return;
                    }
                }

                ModoPresupuestoActivo = false;
                ModoRemitoActivo = false;
                RefreshVentasGrid();

                EnqueueSnackbar("Modo ventas activo.");
                ReenfocarParaScanner();
            }
            else
            {
                await ActivarModoPresupuestoAsync();
            }
        }

        private async Task ActivarModoRemitoAsync()
        {
            // Validar permiso antes de activar
            var canCreateRemito = await _permissionService.HasPermissionAsync("Ventas.CrearRemito");
            if (!canCreateRemito)
            {
                Msg("No tenés permiso para crear remitos.", "Acceso Denegado", MessageBoxImage.Warning);
                return;
            }

            // Si ya está activo, no hacer nada
            if (ModoRemitoActivo)
                return;

            // Converting a non-empty budget into a delivery note also reserves stock first; an
            // empty budget switches without reserving.
            if (ModoPresupuestoActivo && _carrito.Any())
            {
                var stockReservado = await ReservarStockCarritoAsync();
                if (!stockReservado)
                {
                    Msg(_reservationFailureMessage + " Se conservó el presupuesto y su carrito.",
                        "Reserva de stock", MessageBoxImage.Warning);
                    return;
                }
            }

            // Both flags are set explicitly, so the two modes are never active together after this
            // point.
            ModoPresupuestoActivo = false;
            ModoRemitoActivo = true;
            RefreshVentasGrid();

            // Cartel temporal indicando que se habilitó el modo remito
            EnqueueSnackbar("Modo remito activo.");
            ReenfocarParaScanner();
        }
    }
}
