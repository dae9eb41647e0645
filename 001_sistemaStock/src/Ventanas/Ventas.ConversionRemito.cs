/*
 * Converts an issued direct remito into a sale. It loads the remito's items, discount, surcharge,
 * currency and receptor into the Ventas cart, then starts checkout. If preparation fails before
 * checkout begins, the previous cart context is put back. The same partial class also pairs the
 * wiring and unwiring of runtime event subscriptions behind one flag, shows or hides cart grid
 * columns from a comma-separated user setting, drives the receipt progress overlay and snackbar,
 * builds log extras for slow checkout stages, and runs work on a dedicated STA thread.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
#pragma warning restore CA1416
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Every rejected or failed case shows a message and returns false; true is returned only
        /// after CobrarVentaAsync completes. The checks run in this order: origin and state, stock
        /// impact, permission, then PuedeIniciarConversionRemito. Items that are null or have a
        /// quantity of zero or less are dropped before the empty check.
        /// </summary>
        public async Task<bool> IniciarConversionRemitoAsync(Remito remito)
        {
            // The scope is disposed when the method returns, so it spans the whole conversion,
            // including the awaited checkout.
            using var documentOrigin = DocumentOriginScope.Use(remito);
            if (remito == null)
                throw new ArgumentNullException(nameof(remito));

            if (remito.Origen != RemitoOrigen.Directo || remito.Estado != RemitoEstado.Emitido)
            {
                Msg("Solo un remito directo emitido puede convertirse en venta.",
                    "Conversión", MessageBoxImage.Information);
                return false;
            }
            if (!remito.ImpactaStock)
            {
                Msg("El remito no descontó stock al emitirse y no puede convertirse sin una revisión previa.",
                    "Conversión", MessageBoxImage.Warning);
                return false;
            }
            if (!await _permissionService.HasPermissionAsync("Ventas.ConvertirRemito"))
            {
                Msg("No tenés permiso para convertir remitos en ventas.",
                    "Acceso Denegado", MessageBoxImage.Warning);
                return false;
            }
            if (!PuedeIniciarConversionRemito(out var conversionMessage))
            {
                Msg(conversionMessage, "Conversión", MessageBoxImage.Information);
                return false;
            }

            // For example, items with Cantidad 3, 0 and -1 leave only the first, so Count is 1 and
            // the conversion continues.
            var items = remito.Items.Where(item => item != null && item.Cantidad > 0).ToList();
            if (items.Count == 0)
            {
                Msg("El remito no tiene artículos válidos para cargar.",
                    "Conversión", MessageBoxImage.Warning);
                return false;
            }

            // El conversor selecciona descuentos/ajustes y cliente antes de
            // disparar el cobro. Bloqueamos alertas del carrito manual mientras
            // puebla Ventas y siempre se desactiva antes de abrir el checkout.
            _preparandoConversionRemito = true;
            // contextPrepared records that the conversion fields were set, so the catch block
            // knows to clear them. cobroInvocado records that checkout was entered, so the catch
            // block leaves the cart alone from that point on.
            var contextPrepared = false;
            var cobroInvocado = false;
            // These snapshots are taken before anything changes. They feed the rollback in the
            // catch block and are also copied into the *AnteriorConversionRemito fields, so the
            // old context can be restored once the conversion ends.
            var monedaAnterior = SaleCurrency;
            var cotizacionAnterior = SaleRate;
            var descuentoAnterior = _descuento;
            var clienteAnterior = _sharedClientePresupuesto;
            var notaCreditoAnterior = _notaCreditoAplicada;
            try
            {
                // Lets queued background-priority work run first, then checks the cart again; if
                // items appeared in the meantime, the conversion stops instead of overwriting
                // them.
                await Dispatcher.Yield(DispatcherPriority.Background);
                if (_carrito.Any())
                {
                    Msg("El carrito se modificó mientras se preparaba la conversión. No se reemplazó.",
                        "Carrito ocupado", MessageBoxImage.Information);
                    return false;
                }

                // Only "USD", in any letter case, keeps dollars; any other MonedaId becomes the
                // local currency for the region. For example, "usd" gives "USD", and "ARS" under a
                // Uruguay region gives "UYU".
                var moneda = string.Equals(remito.MonedaId, "USD", StringComparison.OrdinalIgnoreCase)
                    ? "USD" : BusinessRegion.IsUruguay ? "UYU" : "ARS";
                decimal cotizacion;
                try
                {
                    // Uses the rate stored on the remito. A helper failure here is shown to the
                    // user and aborts before any cart or currency state is touched.
                    cotizacion = SaleAmountsHelper.HistoricalRate(remito.MonedaId, remito.MonedaCotizacion);
                }
                catch (InvalidOperationException ex)
                {
                    Msg(ex.Message, "Cotización histórica", MessageBoxImage.Warning);
                    return false;
                }
                var esDolar = moneda == "USD";
                // The client is built before any state changes. If this call throws, the catch
                // block runs with both flags still false and only resets the basic sale values.
                var cliente = await CrearClienteDesdeRemitoAsync(remito);

                // Currency and rate are set first so that every item view model created below
                // converts its amounts with them.
                SaleCurrency = moneda;
                SaleRate = cotizacion;
                OnPropertyChanged(nameof(SaleCurrency));
                OnPropertyChanged(nameof(SaleRate));
                _carrito.Clear();
                _remitoEnConversion = remito;
                _sharedCarritoConversionRemito = true;
                _conversionRemitoResultadoIncierto = false;
                _monedaAnteriorConversionRemito = monedaAnterior;
                _cotizacionAnteriorConversionRemito = cotizacionAnterior;
                _descuentoAnteriorConversionRemito = descuentoAnterior;
                _clienteAnteriorConversionRemito = clienteAnterior;
                _notaAnteriorConversionRemito = notaCreditoAnterior;
                // Raised once all conversion fields hold their new values, so listeners see a
                // consistent state.
                NotificarEstadoConversionRemito();
                // From here on, a failure must also clear the conversion fields and the saved
                // previous context.
                contextPrepared = true;
                _sharedClientePresupuesto = cliente;
                _notaCreditoAplicada = null;
                // Math.Abs makes the stored discount positive whatever its sign, then converts it
                // from the stored amount into the sale currency at the historical rate.
                _descuento = SaleAmountsHelper.FromStored(Math.Abs(remito.Descuento), esDolar, cotizacion);

                foreach (var item in items)
                {
                    var vm = CrearViewModelDesdeRemitoItem(item, remito.ListaPrecioId);
                    vm.UpdateCurrency(SaleCurrency, SaleRate);
                    _carrito.Add(vm);
                }

                // The 0.01 threshold ignores rounding leftovers. The discount becomes a line with
                // a negative unit price placed first in the cart; for example, 150 becomes a line
                // of -150 x 1.
                if (_descuento > 0.01m)
                {
                    var ajusteDescuento = new VentaItemViewModel(
                        AjusteDescuentoLabel, -_descuento, 1m, 0m);
                    ajusteDescuento.UpdateCurrency(SaleCurrency, SaleRate);
                    _carrito.Insert(0, ajusteDescuento);
                }

                // Math.Max turns a negative stored surcharge into zero, so only positive
                // surcharges become a line, appended after the items.
                var recargo = SaleAmountsHelper.FromStored(
                    Math.Max(0m, remito.Recargo), esDolar, cotizacion);
                if (recargo > 0.01m)
                {
                    var ajusteRecargo = new VentaItemViewModel(
                        AjusteRecargoLabel, recargo, 1m, 0m);
                    ajusteRecargo.UpdateCurrency(SaleCurrency, SaleRate);
                    _carrito.Add(ajusteRecargo);
                }

                // Totals and the dependent properties are notified once, after every line,
                // including the adjustment lines, has been added.
                NotifyTotalChanged();
                OnPropertyChanged(nameof(Descuento));
                OnPropertyChanged(nameof(DescuentoText));
                OnPropertyChanged(nameof(HayProductosEnCarrito));
                OnPropertyChanged(nameof(PuedeCobrarVenta));
                RefreshVentasGrid();
                // La subida programática de los RadioButton de moneda debe
                // terminar antes de habilitar el checkout; ese evento usa los
                // alias estáticos de preparación.
                await Dispatcher.Yield(DispatcherPriority.Background);
                // Set before the call so that an exception thrown from inside checkout skips the
                // rollback and leaves the cart to checkout.
                cobroInvocado = true;
                await CobrarVentaAsync();
                return true;
            }
            catch (Exception ex)
            {
                // Rollback happens only when the failure came before checkout started. It restores
                // the snapshot values taken at the start of the method.
                if (!cobroInvocado)
                {
                    _carrito.Clear();
                    _sharedClientePresupuesto = clienteAnterior;
                    _notaCreditoAplicada = notaCreditoAnterior;
                    _descuento = descuentoAnterior;
                    SaleCurrency = monedaAnterior;
                    SaleRate = cotizacionAnterior;
                    OnPropertyChanged(nameof(SaleCurrency));
                    OnPropertyChanged(nameof(SaleRate));
                    NotifyTotalChanged();
                    OnPropertyChanged(nameof(Descuento));
                    OnPropertyChanged(nameof(DescuentoText));
                    // The conversion fields are cleared only if they had been set, and listeners
                    // are notified of the change.
                    if (contextPrepared)
                    {
                        _remitoEnConversion = null;
                        _sharedCarritoConversionRemito = false;
                        LimpiarContextoAnteriorConversionRemito();
                        NotificarEstadoConversionRemito();
                    }
                }
                Msg("No se pudo cargar el remito en Ventas. Detalle: " + ex.Message,
                    "Conversión", MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // Runs on every exit path, including early returns and after checkout returns, so
                // cart alerts are never left blocked.
                _preparandoConversionRemito = false;
            }
        }

        /// <summary>
        /// Builds the sale's client from the remito's receptor fields, falling back to the stored
        /// client for any field the remito leaves blank.
        /// </summary>
        private async Task<Cliente> CrearClienteDesdeRemitoAsync(Remito remito)
        {
            Cliente clienteActual = null;
            if (remito.ClienteId > 0)
            {
                // A lookup failure is swallowed and leaves clienteActual null. The result is then
                // built from the remito alone, with Id set to -1.
                try { clienteActual = await _dbHelper.GetClienteByIdAsync(remito.ClienteId); }
                catch (Exception)
                {
                }
            }
            // Returns null only when there is no client id and no receptor name, document or
            // delivery address.
            if (!(remito.ClienteId > 0)
                && string.IsNullOrWhiteSpace(remito.RazonSocialReceptor)
                && string.IsNullOrWhiteSpace(remito.NroDocReceptor)
                && string.IsNullOrWhiteSpace(remito.DomicilioEntrega))
            {
                return null;
            }

            var nombre = string.IsNullOrWhiteSpace(remito.RazonSocialReceptor)
                ? clienteActual?.RazonSocial ?? string.Empty
                : remito.RazonSocialReceptor.Trim();
            // Id keeps ClienteId only if the lookup found that client; otherwise it is -1. TipoDoc
            // maps codes 80, 86 and 96 directly; other codes fall back to the document length,
            // with 11 giving CUIT and 8 giving DNI, and then to the stored type or "Cons. Final".
            // For example, code 99 with "20123456789" gives CUIT.
            return new Cliente
            {
                Id = clienteActual != null ? remito.ClienteId : -1,
                RazonSocial = nombre,
                Nombre = nombre,
                TipoDoc = remito.TipoDocReceptor switch
                {
                    80 => "CUIT",
                    86 => "CUIL",
                    96 => "DNI",
                    _ when remito.NroDocReceptor?.Length == 11 => "CUIT",
                    _ when remito.NroDocReceptor?.Length == 8 => "DNI",
                    _ => clienteActual?.TipoDoc ?? "Cons. Final"
                },
                NroDoc = string.IsNullOrWhiteSpace(remito.NroDocReceptor)
                    ? clienteActual?.NroDoc ?? string.Empty
                    : remito.NroDocReceptor.Trim(),
                CondicionIVA = string.IsNullOrWhiteSpace(remito.CondicionIvaReceptor)
                    ? clienteActual?.CondicionIVA ?? "Consumidor Final"
                    : remito.CondicionIvaReceptor,
                Domicilio = !string.IsNullOrWhiteSpace(remito.DomicilioEntrega)
                    ? remito.DomicilioEntrega.Trim()
                    : clienteActual?.Domicilio,
                Email = clienteActual?.Email,
                Observaciones = clienteActual?.Observaciones,
                LimiteCredito = clienteActual?.LimiteCredito,
                Saldo = clienteActual?.Saldo ?? 0
            };
        }


        /// <summary>
        /// Does nothing if the bindings are already active, so repeated calls subscribe only once.
        /// DeactivateRuntimeBindings undoes each subscription.
        /// </summary>
        private void ActivateRuntimeBindings(string reason)
        {
            if (_runtimeBindingsActive)
                return;

            _runtimeBindingsActive = true;
            CheckoutGate.Changed += CheckoutGateChanged;
            _carrito.CollectionChanged += Carrito_CollectionChanged;
            foreach (var item in _carrito)
            {
                // Removing before adding keeps each item subscribed exactly once, even if it
                // already had the handler.
                item.PropertyChanged -= Item_PropertyChanged;
                item.PropertyChanged += Item_PropertyChanged;
            }
            if (_connectionMonitor != null)
            {
                _connectionMonitor.ConnectionLost += ConnectionMonitor_ConnectionLost;
                _connectionMonitor.ConnectionRestored += ConnectionMonitor_ConnectionRestored;
            }
            if (_productEventService != null)
                _productEventService.ProductUpdated += ProductEventService_ProductUpdated;
            App.ProductPriceChanged += App_ProductPriceChanged;
            Settings.Default.PropertyChanged += Settings_PropertyChanged;
            _scanCompletionTimer.Tick += ScanCompletionTimer_Tick;
            IsVisibleChanged += Ventas_IsVisibleChanged;
            ActualizarCapturaGlobalEscaneo();
            // Passing true as the last argument means the handler also receives button clicks that
            // other handlers have already marked as handled.
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnAnyButtonClickWhilePreparingIngresoMultiple), true);

            // DeactivateRuntimeBindings sets ItemsSource to null, so the view is attached again
            // here, but only when it differs, which avoids needlessly rebinding the grid.
            if (!ReferenceEquals(dgVentas.ItemsSource, _carritoView))
                dgVentas.ItemsSource = _carritoView;
            UpdateAutoBalanzaState();
            // Called once directly so the dependent properties match the current gate state
            // without waiting for a change event.
            CheckoutGateChanged();
            AppLog.Info("Ventas", "VentasRuntimeActivado", "Ventas activó bindings y eventos de runtime.",
                "OK", extra: new Dictionary<string, string> { { "Reason", reason } });
        }

        /// <summary>
        /// The gate may change on any thread. Off the UI thread the call is queued to the
        /// dispatcher, and it is skipped while the dispatcher shuts down.
        /// </summary>
        private void CheckoutGateChanged()
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(CheckoutGateChanged));
                return;
            }
            OnPropertyChanged(nameof(PuedeMutarCarrito));
            OnPropertyChanged(nameof(PuedeCobrarVenta));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Reverses ActivateRuntimeBindings and does nothing when the bindings are already
        /// inactive. It also stops the scale, the snackbar and the scan timer, and detaches the
        /// grid.
        /// </summary>
        private void DeactivateRuntimeBindings(string reason)
        {
            if (!_runtimeBindingsActive)
                return;
            _runtimeBindingsActive = false;
            CheckoutGate.Changed -= CheckoutGateChanged;
            CancelPendingIngresoMultipleOpen(reason);
            // A new delegate for the same method and target compares equal, so this removes the
            // handler added during activation.
            RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnAnyButtonClickWhilePreparingIngresoMultiple));

            EnsureSharedCarritoViewReadyForBinding(_carritoView);

            _carrito.CollectionChanged -= Carrito_CollectionChanged;
            foreach (var item in _carrito)
                item.PropertyChanged -= Item_PropertyChanged;

            if (_connectionMonitor != null)
            {
                _connectionMonitor.ConnectionLost -= ConnectionMonitor_ConnectionLost;
                _connectionMonitor.ConnectionRestored -= ConnectionMonitor_ConnectionRestored;
            }
            if (_productEventService != null)
                _productEventService.ProductUpdated -= ProductEventService_ProductUpdated;
            App.ProductPriceChanged -= App_ProductPriceChanged;
            Settings.Default.PropertyChanged -= Settings_PropertyChanged;
            StopAutoBalanza();
            _snackbarHideTimer.Stop();
            ShowSnackbar = false;
            SnackbarMessage = string.Empty;
            dgVentas.ItemsSource = null;
            _scanCompletionTimer.Tick -= ScanCompletionTimer_Tick;
            _scanCompletionTimer.Stop();
            IsVisibleChanged -= Ventas_IsVisibleChanged;
            ActualizarCapturaGlobalEscaneo();

        }

        /// <summary>
        /// Sets the variant column headers from the current labels, then hands final visibility to
        /// ApplyCarritoColumnPreferences, which also applies the user's hidden columns.
        /// </summary>
        private void AplicarColumnasVariantesCarrito()
        {
            var variantesHabilitadas = VariantModeHelper.AreVariantsEnabled();

            if (colVentaAtributo1 != null)
            {
                colVentaAtributo1.Header = VariantModeHelper.GetAttribute1Label();
                colVentaAtributo1.Visibility = variantesHabilitadas ? Visibility.Visible : Visibility.Collapsed;
            }

            if (colVentaAtributo2 != null)
            {
                colVentaAtributo2.Header = VariantModeHelper.GetAttribute2Label();
                colVentaAtributo2.Visibility = variantesHabilitadas ? Visibility.Visible : Visibility.Collapsed;
            }

            ApplyCarritoColumnPreferences();
        }

        /// <summary>
        /// Built only once, guarded by the Count check, so the variant labels stored in the options
        /// are the ones current at the first call.
        /// </summary>
        private void InitializeCarritoColumnOptions()
        {
            if (_carritoColumnOptions.Count > 0)
                return;

            void Add(DataGridColumn column, string id, string label, bool isOptional, bool requiresVariants, bool requiresMultiplePriceLists)
            {
                _carritoColumnOptions.Add(new CarritoColumnVisibilityOption(id, label, column, isOptional, requiresVariants, requiresMultiplePriceLists));
            }

            Add(colVentaImagen, "Imagen", "Imagen", true, false, false);
            Add(colVentaArticulo, "Articulo", "Artículo", true, false, false);
            Add(colVentaCodigoBarra, "CodigoBarra", "Código de barras", true, false, false);
            Add(colVentaMarca, "Marca", "Marca", true, false, false);
            Add(colVentaAtributo1, "Atributo1", VariantModeHelper.GetAttribute1Label(), true, true, false);
            Add(colVentaAtributo2, "Atributo2", VariantModeHelper.GetAttribute2Label(), true, true, false);
            Add(colVentaCategoria, "Categoria", "Categoría", true, false, false);
            Add(colVentaListaPrecio, "ListaPrecio", "Lista", true, false, true);
            Add(colPrecioVenta, "PrecioUnitario", "Precio unit.", true, false, false);
            Add(colVentaCantidad, "Cantidad", "Cantidad", true, false, false);
            Add(colVentaTotal, "Total", "Total", true, false, false);
        }

        /// <summary>
        /// Separators can be commas or semicolons, and matching ignores case. For example, "Marca;
        /// imagen,," gives {Marca, imagen}, which also hides the "Imagen" column.
        /// </summary>
        private static HashSet<string> ParseCarritoHiddenColumns(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            return new HashSet<string>(
                raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank ids are dropped, the rest are trimmed, and duplicates that differ only in case
        /// collapse to the first one; for example, [" Marca", "marca", ""] gives "Marca".
        /// </summary>
        private static string SerializeCarritoHiddenColumns(IEnumerable<string> identifiers)
        {
            return string.Join(",", identifiers
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase));
        }

        private void SaveCarritoHiddenColumns(IEnumerable<string> hiddenColumns)
        {
            Settings.Default.VentasCarritoColumnasOcultas = SerializeCarritoHiddenColumns(hiddenColumns);
            UserSettingsSaveHelper.TrySave("Ventas.CarritoColumnasOcultas", false);
        }

        /// <summary>
        /// A column is shown unless the user hid it or it needs a feature that is off: variants, or
        /// several price lists. Those features override the saved preference.
        /// </summary>
        private void ApplyCarritoColumnPreferences()
        {
            if (dgVentas == null)
                return;

            InitializeCarritoColumnOptions();

            var variantesHabilitadas = VariantModeHelper.AreVariantsEnabled();
            var multiplesListas = MostrarSelectorListaPrecio;
            var hiddenColumns = ParseCarritoHiddenColumns(Settings.Default.VentasCarritoColumnasOcultas);

            foreach (var option in _carritoColumnOptions)
            {
                var isVisible = !hiddenColumns.Contains(option.Id);
                if (option.RequiresVariants && !variantesHabilitadas)
                    isVisible = false;
                if (option.RequiresMultiplePriceLists && !multiplesListas)
                    isVisible = false;

                option.Column.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }

            // Clears the current cell when its column was just collapsed, so focus doesn't stay on
            // a column that is no longer visible.
            if (dgVentas.CurrentCell.IsValid && dgVentas.CurrentCell.Column != null
                && dgVentas.CurrentCell.Column.Visibility != Visibility.Visible)
            {
                dgVentas.CurrentCell = default;
            }

            dgVentas.InvalidateMeasure();
            dgVentas.InvalidateVisual();
            DataGridLayoutBehavior.RefreshLayout(dgVentas);
        }

        private async void BtnConfigurarColumnasCarrito_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InitializeCarritoColumnOptions();

                var hiddenColumns = ParseCarritoHiddenColumns(Settings.Default.VentasCarritoColumnasOcultas);
                var variantesHabilitadas = VariantModeHelper.AreVariantsEnabled();
                var multiplesListas = MostrarSelectorListaPrecio;

                // Only columns whose required feature is enabled are offered. Because saving
                // replaces the whole setting with the dialog's hidden ids, ids for columns not
                // offered here are dropped from the setting.
                var selections = _carritoColumnOptions
                    .Where(option => !option.RequiresVariants || variantesHabilitadas)
                    .Where(option => !option.RequiresMultiplePriceLists || multiplesListas)
                    .Select(option => option.CreateSelection(!hiddenColumns.Contains(option.Id)))
                    .ToList();

                if (selections.Count == 0)
                {
                    Msg("No hay columnas configurables en el carrito.", "Columnas visibles", MessageBoxImage.Information);
                    return;
                }

                var dialog = new ColumnVisibilitySettingsWindow(
                    selections,
                    "Elegí qué columnas querés ver en el carrito de ventas.",
                    "Columnas del carrito",
                    canResetWidths: true);

                // The dialog's owner is the window hosting this control, or the main window if
                // there is none.
                var owner = Window.GetWindow(this);
                if (owner != null)
                    dialog.Owner = owner;
                else if (Application.Current?.MainWindow != null)
                    dialog.Owner = Application.Current.MainWindow;

                // Cancelling or closing the dialog leaves the setting and the columns unchanged.
                if (dialog.ShowDialog() != true)
                    return;

                var newHiddenColumns = dialog.GetSelections()
                    .Where(selection => !selection.IsVisible)
                    .Select(selection => selection.ColumnId)
                    .ToList();

                SaveCarritoHiddenColumns(newHiddenColumns);
                ApplyCarritoColumnPreferences();
                // Widths are reset only after visibility has been saved and applied.
                if (dialog.ResetWidthsRequested)
                    await DataGridLayoutBehavior.ResetPersistedLayoutAsync(dgVentas);
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ShowError(ex, "No se pudo abrir la configuración de columnas del carrito:", "Error de interfaz");
            }

        }

        public string SnackbarMessage
        {
            get => _snackbarMessage;
            set { _snackbarMessage = value; OnPropertyChanged(nameof(SnackbarMessage)); }
        }

        public bool ShowSnackbar
        {
            get => _showSnackbar;
            set { _showSnackbar = value; OnPropertyChanged(nameof(ShowSnackbar)); }
        }

        public bool EstaGenerandoComprobante
        {
            get => _estaGenerandoComprobante;
            set { _estaGenerandoComprobante = value; OnPropertyChanged(nameof(EstaGenerandoComprobante)); }
        }
        public string MensajeGeneracionComprobante
        {
            get => _mensajeGeneracionComprobante;
            set { _mensajeGeneracionComprobante = value; OnPropertyChanged(nameof(MensajeGeneracionComprobante)); }
        }

        /// <summary>
        /// Marshals synchronously to the UI thread. It hides any snackbar first, so the progress
        /// overlay is never shown together with it.
        /// </summary>
        private void MostrarProgresoGeneracion(string mensaje)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => MostrarProgresoGeneracion(mensaje));
                return;
            }
            _snackbarHideTimer.Stop();
            ShowSnackbar = false;
            SnackbarMessage = string.Empty;
            MensajeGeneracionComprobante = mensaje;
            EstaGenerandoComprobante = true;
        }

        private void OcultarProgresoGeneracion()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(OcultarProgresoGeneracion);
                return;
            }
            EstaGenerandoComprobante = false;
            MensajeGeneracionComprobante = string.Empty;
        }

        /// <summary>
        /// The yield lets the overlay render before the caller goes on with its work.
        /// </summary>
        private async Task MostrarProgresoGeneracionAsync(string mensaje)
        {
            MostrarProgresoGeneracion(mensaje);
            await Dispatcher.Yield(DispatcherPriority.Background);
        }
        /// <summary>
        /// Logs a warning only when the duration reaches the threshold; for example, 1200 ms with a
        /// 1000 ms threshold is logged, 999 ms is not.
        /// </summary>
        private static void LogCobroEtapaLenta(string accion, string descripcion, string operacionId,
            long duracionMs, long thresholdMs, IDictionary<string, string> extra = null)
        {
            if (duracionMs < thresholdMs)
                return;
            AppLog.Advertencia("Ventas", accion, descripcion, "LENTO", operacionId, duracionMs: duracionMs, extra: extra);
        }

        /// <summary>
        /// Always includes Items, Factura, Imprimir and Formato. VentaId is added only when
        /// positive, and Etapa only when not blank. Entries in extra override base keys with the
        /// same name.
        /// </summary>
        private static Dictionary<string, string> BuildCobroPerfExtra(
            long? ventaId,
            int itemsCount,
            bool emitirFactura,
            bool imprimir,
            string formatoTicket,
            string etapa = null,
            bool? carritoRestaurado = null,
            IDictionary<string, string> extra = null)
        {
            var values = new Dictionary<string, string>
            {
                ["Items"] = itemsCount.ToString(CultureInfo.InvariantCulture),
                ["Factura"] = emitirFactura ? "SI" : "NO",
                ["Imprimir"] = imprimir ? "SI" : "NO",
                ["Formato"] = formatoTicket
            };
            if (ventaId.HasValue && ventaId.Value > 0)
                values["VentaId"] = ventaId.Value.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(etapa))
                values["Etapa"] = etapa;
            if (carritoRestaurado.HasValue)
                values["CarritoRestaurado"] = carritoRestaurado.Value ? "SI" : "NO";
            if (extra != null)
                foreach (var kv in extra)
                    values[kv.Key] = kv.Value;
            return values;
        }

        /// <summary>
        /// Runs the action on a new background STA thread and hands its completion or exception to
        /// the returned task. RunContinuationsAsynchronously keeps awaiting code from running
        /// inline on that thread.
        /// </summary>
        private static async Task RunOnStaAsync(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                    tcs.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            })
            { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            await tcs.Task.ConfigureAwait(false);
        }
    }
}
