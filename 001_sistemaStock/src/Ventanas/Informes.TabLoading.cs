/*
 * Covers the tab side of the reports control. It creates the Caja and Ganancias child controls
 * lazily, shows or hides tabs by permission, and logs how long tabs and preview windows take to
 * render. It also keeps the history date range between visits, loads printers for history
 * printing, formats chart labels, and reads the low-stock and reposición filter controls. Requests
 * from the Ganancias control wait until this control is loaded, check the matching permission, and
 * then open the history or Caja tab for the requested period. _tabSelectionStopwatches is shared
 * by the timing helpers and an entry is removed once its tab goes idle. OnUnloaded cancels pending
 * reads, exports and debounces, and bumps _printerLoadVersion so a printer load still in flight
 * discards its result.
 */
using ClosedXML.Excel;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Brushes = System.Windows.Media.Brushes;
using SkiaSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;

using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Queues two nested dispatcher callbacks. The Render-priority one logs once the tab has
        /// gone through a render pass, and only then queues the ContextIdle one, so the idle log
        /// always comes after the render log for the same selection.
        /// </summary>
        private void TrackTabRenderTiming(TabItem tab)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LogTabTiming(tab, "Primer render", "TRACE", new Dictionary<string, string>
                {
                    ["Stage"] = "AfterRender"
                });
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LogTabTiming(tab, "UI idle", "OK", new Dictionary<string, string>
                    {
                        ["Stage"] = "ContextIdle"
                    });
                    // Ends the measurement for this selection; any later LogTabTiming for the tab
                    // reports 0 ms unless a new stopwatch is added for it.
                    _tabSelectionStopwatches.Remove(tab);
                }), DispatcherPriority.ContextIdle);
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Elapsed time comes from the tab's stopwatch in _tabSelectionStopwatches, or 0 when the
        /// tab has none, so a log call never fails for lack of timing.
        /// </summary>
        private void LogTabTiming(TabItem tab, string stageDescription, string result, IDictionary<string, string>? extra = null)
        {
            // Uses the header text when there is one and falls back to the control name when
            // Header is null.
            var tabName = tab.Header?.ToString() ?? tab.Name;
            var elapsed = _tabSelectionStopwatches.TryGetValue(tab, out var sw)
                ? sw.ElapsedMilliseconds
                : 0;

            var details = new Dictionary<string, string>
            {
                ["TabName"]      = tab.Name,
                ["Header"]       = tabName,
                ["IsSelected"]   = tab.IsSelected.ToString(),
                ["ContentLoaded"] = (tab.Content is FrameworkElement fe && fe.IsLoaded).ToString()
            };
            // Extra entries are merged after the base keys, so an extra key such as "Stage" is
            // added and a clashing key would replace the base value.
            MergeTimingExtra(details, extra);

            AppLog.Info("Informes", "TabRenderTiming",
                descripcion: $"Tab informes: {stageDescription} ({tabName}).",
                resultado: result,
                duracionMs: elapsed,
                extra: details);
        }
        /// <summary>
        /// Walks up the visual tree starting at the given element itself, so an element that
        /// already is a T is returned. Gives null for a null start or when no ancestor matches.
        /// </summary>
        private static T? FindVisualAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T typed)
                    return typed;

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// The flag makes the Caja control get created once only. When the host is missing, nothing
        /// is added and the flag stays false, so a later call can still create it.
        /// </summary>
        private void CargarCajaInformesSiHaceFalta()
        {
            if (_cajaInformesLoaded || cajaInformeHost == null)
                return;

            cajaInformeHost.Children.Add(new CajaInformesControl());
            _cajaInformesLoaded = true;
        }

        /// <summary>
        /// Created once, so the three request handlers are attached once. Each handler starts the
        /// async method without awaiting it.
        /// </summary>
        private void CargarGananciasInformesSiHaceFalta()
        {
            if (_gananciasInformesLoaded || gananciasInformeHost == null)
                return;

            var control = new GananciasInformesControl();
            control.HistorialSolicitado += pedido => MostrarHistorialDesdeGananciasAsync(pedido);
            control.CuentasCorrientesSolicitadas += () => AbrirCuentasCorrientesDesdeGananciasAsync();
            control.CajaMovimientosSolicitados += pedido => MostrarCajaDesdeGananciasAsync(pedido);
            gananciasInformeHost.Children.Add(control);
            _gananciasInformesLoaded = true;
        }


        /// <summary>
        /// Only acts when the application's main window is a MainWindow; any exception is logged
        /// with result FALLA instead of reaching the caller.
        /// </summary>
        private async Task AbrirCuentasCorrientesDesdeGananciasAsync()
        {
            try
            {
                if (Application.Current?.MainWindow is MainWindow mw)
                    await mw.AbrirDesdeInicioAsync(InicioDestino.Clientes);
            }
            catch (Exception ex)
            {
                AppLog.Error("Ganancias", "AbrirCuentasCorrientes", "No se pudieron abrir las cuentas corrientes desde Ganancias.", ex, resultado: "FALLA");
            }
        }

        /// <summary>
        /// Waits for this control to be loaded before checking the Caja permission. Without that
        /// permission it returns without any message.
        /// </summary>
        private async Task MostrarCajaDesdeGananciasAsync(GananciasCajaSolicitud pedido)
        {
            try
            {
                if (!IsLoaded)
                    await WaitForControlLoadedAsync();

                if (!await _permissionService.HasPermissionAsync("Informes.Caja"))
                    return;

                await AbrirCajaDelPeriodoAsync(pedido.Desde, pedido.Hasta);
            }
            catch (Exception ex)
            {
                AppLog.Error("Ganancias", "AbrirMovimientosCaja", "No se pudieron abrir los movimientos de Caja desde Ganancias.", ex, resultado: "FALLA");
            }
        }

        /// <summary>
        /// The tab is selected before the control is created, so the new Caja control appears in
        /// the visible tab. When no CajaInformesControl is found in the host, the period is not
        /// applied.
        /// </summary>
        internal async Task AbrirCajaDelPeriodoAsync(DateTime desde, DateTime hasta)
        {
            tabCaja.IsSelected = true;
            CargarCajaInformesSiHaceFalta();

            var control = cajaInformeHost.Children
                .OfType<CajaInformesControl>()
                .FirstOrDefault();
            if (control != null)
                await control.MostrarPeriodoAsync(desde, hasta);
        }

        /// <summary>
        /// The order matters: wait for load, check permission, switch to the history tab, wait for
        /// its loading, then set the filters and run the search last so it uses them.
        /// </summary>
        private async Task MostrarHistorialDesdeGananciasAsync(GananciasHistorialSolicitud pedido)
        {
            if (!IsLoaded)
                await WaitForControlLoadedAsync();

            if (!await _permissionService.HasPermissionAsync("Informes.Historial"))
                return;

            SeleccionarTabHistorial();
            await WaitForHistorialCargaAsync();
            PrepararHistorialDesdeGanancias(pedido);
            await BuscarHistorialAsync(null, false, false, false, nameof(MostrarHistorialDesdeGananciasAsync));
        }

        /// <summary>
        /// _suspendHistorialFilters is set while the filters are changed and cleared in finally, so
        /// it is reset even if resetting the filters throws.
        /// </summary>
        private void PrepararHistorialDesdeGanancias(GananciasHistorialSolicitud pedido)
        {
            _suspendHistorialFilters = true;
            try
            {
                RestablecerFiltrosHistorial(pedido.Desde.Date, pedido.Hasta.Date);

                // The seller is matched by item text, ignoring case; when no item matches, a new
                // item with that text is added and selected, so the filter always shows the
                // requested seller.
                if (!string.IsNullOrWhiteSpace(pedido.Vendedor))
                {
                    var item = cmbVendedorHistorial.Items
                        .OfType<ComboBoxItem>()
                        .FirstOrDefault(i => string.Equals(i.Content?.ToString(), pedido.Vendedor, StringComparison.OrdinalIgnoreCase));
                    if (item == null)
                    {
                        item = new ComboBoxItem { Content = pedido.Vendedor };
                        cmbVendedorHistorial.Items.Add(item);
                    }
                    cmbVendedorHistorial.SelectedItem = item;
                }
            }
            finally
            {
                _suspendHistorialFilters = false;
            }

            // The temporary filters by sale, origin sale, origin remito and document reference are
            // cleared so they don't narrow the search for the requested period.
            _ventaIdFiltroTemporal = null;
            _ventaOrigenIdFiltroTemporal = null;
            _remitoOrigenIdFiltroTemporal = null;
            _historialDocumentReference = null;
            PersistirFechasHistorial();
        }

        /// <summary>
        /// Each tab's visibility is set before SeleccionarPrimerTabVisible runs, so a tab that was
        /// just hidden is not left selected.
        /// </summary>
        private async Task AplicarPermisosTabsInformesAsync()
        {
            TabGanancias.Visibility = await AccessControlHelper.PuedeVerGananciasAsync(_permissionService)
                ? Visibility.Visible
                : Visibility.Collapsed;

            await SetTabVisibilityAsync(tabHistorial, "Informes.Historial");
            await SetTabVisibilityAsync(tabPorProducto, "Informes.PorProducto");
            await SetTabVisibilityAsync(tabGraficos, "Informes.Graficos");
            await SetTabVisibilityAsync(tabRotacion, "Informes.Rotacion");
            await SetTabVisibilityAsync(tabCaja, "Informes.Caja");
            await SetTabVisibilityAsync(tabBajoStock, "Informes.BajoStock");
            await SetTabVisibilityAsync(tabInformeStock, "Informes.Stock");

            // The three remito permission flags are set first and change notifications raised
            // after, so bindings read the new values.
            PuedeVerRemitos = await _permissionService.HasPermissionAsync("Informes.VerRemitos");
            PuedeConvertirRemitos = await _permissionService.HasPermissionAsync("Ventas.ConvertirRemito");
            PuedeAnularRemitos = await _permissionService.HasPermissionAsync("Informes.AnularRemito");
            OnProp(nameof(PuedeVerRemitos));
            OnProp(nameof(PuedeConvertirRemitos));
            OnProp(nameof(PuedeAnularRemitos));

            await ResolverPermisoEliminarVentasAsync();

            // When remitos can't be seen, their filter item is hidden, and if it was the selected
            // fiscal filter the selection goes back to index 0.
            if (cmbItemRemitos != null)
            {
                cmbItemRemitos.Visibility = PuedeVerRemitos ? Visibility.Visible : Visibility.Collapsed;
                if (!PuedeVerRemitos)
                {
                    if (cmbFiscal?.SelectedItem == cmbItemRemitos)
                        cmbFiscal.SelectedIndex = 0;
                }
            }

            SeleccionarPrimerTabVisible();
            RefrescarOpcionesTabsInformes();
            ActualizarNavegacionTabsInformes();
        }

        /// <summary>
        /// A null tab is ignored; otherwise the tab is collapsed when the permission key is not
        /// granted.
        /// </summary>
        private async Task SetTabVisibilityAsync(TabItem? tab, string permissionKey)
        {
            if (tab == null)
                return;
            tab.Visibility = await _permissionService.HasPermissionAsync(permissionKey)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Keeps the current tab when it is still visible. Otherwise it picks the first visible tab
        /// in item order, and when no tab is visible the selection is left as it is.
        /// </summary>
        private void SeleccionarPrimerTabVisible()
        {
            if (tabInformes == null)
                return;

            if (tabInformes.SelectedItem is TabItem current && current.Visibility == Visibility.Visible)
                return;

            var firstVisible = tabInformes.Items.OfType<TabItem>()
                .FirstOrDefault(tab => tab.Visibility == Visibility.Visible);
            if (firstVisible != null)
                tabInformes.SelectedItem = firstVisible;
        }

        /// <summary>
        /// Bumping _printerLoadVersion makes any printer load still awaiting discovery drop its
        /// result. The debounce timers are stopped and their pending flags cleared so no thumbnail
        /// refresh runs after unloading.
        /// </summary>
        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            UnsubscribeHistoryContinuity();
            _printerLoadVersion++;
            _historialReadCts?.Cancel();
            _historialFilterDebouncer.Cancel();
            _historialExportCts?.Cancel();
            _chartsReadCts?.Cancel();
            _chartsExportCts?.Cancel();
            _sinVentasReadCts?.Cancel();
            _rotacionThumbnailRefreshDebounce.Stop();
            _pendingRotacionThumbnailRefresh = false;
            _graficosSinVentasThumbnailRefreshDebounce.Stop();
            _pendingGraficosSinVentasThumbnailRefresh = false;

            // The AFIP queue handler is detached only when both the service and the stored handler
            // exist.
            if (_afipQueueService != null && _queueUpdatedHandler != null)
                _afipQueueService.QueueUpdated -= _queueUpdatedHandler;
        }


        /// <summary>
        /// Worked out from DateTime.Today on every read. AddMonths keeps the day of month but
        /// clamps to the end of a shorter month, so the 31st becomes the 30th or the last day of
        /// February.
        /// </summary>
        public static DateTime HistorialDesdeDefault => DateTime.Today.AddMonths(-1);
        public static DateTime HistorialHastaDefault => DateTime.Today;
        /// <summary>
        /// First day of the current month.
        /// </summary>
        public static DateTime GraficosDesdeDefault => new(DateTime.Today.Year, DateTime.Today.Month, 1);

        /// <summary>
        /// Uses the last remembered dates, or the defaults when none are stored. If desde is after
        /// hasta, hasta is moved up to desde so the range covers at least one day. The result is
        /// stored again.
        /// </summary>
        private void RestablecerFechasHistorialPersistidas()
        {
            if (dpHistorialDesde == null || dpHistorialHasta == null)
                return;

            var desde = (_ultimaFechaHistorialDesde ?? HistorialDesdeDefault).Date;
            var hasta = (_ultimaFechaHistorialHasta ?? HistorialHastaDefault).Date;
            if (desde > hasta)
                hasta = desde;

            dpHistorialDesde.SelectedDate = desde;
            dpHistorialHasta.SelectedDate = hasta;
            PersistirFechasHistorial();
        }

        /// <summary>
        /// Stores only the date part; a missing picker or empty selection stores null, which the
        /// next restore turns into the default.
        /// </summary>
        private void PersistirFechasHistorial()
        {
            _ultimaFechaHistorialDesde = dpHistorialDesde?.SelectedDate?.Date;
            _ultimaFechaHistorialHasta = dpHistorialHasta?.SelectedDate?.Date;
        }

        /// <summary>
        /// Builds the common keys for history timing logs; NotaId and Formato are added only when
        /// they have a value.
        /// </summary>
        private static Dictionary<string, string> CreateHistorialTimingExtra(
            VentaHistorialItem item,
            string origin,
            PdfHelper.TicketFormato? formato = null)
        {
            var extra = new Dictionary<string, string>
            {
                ["Origin"]        = origin,
                ["VentaId"]       = item.VentaId.ToString(),
                ["NumeroInterno"] = item.NumeroInterno,
                ["EsNota"]        = item.EsNota ? "SI" : "NO",
                ["EsFiscal"]      = item.EsComprobanteFiscal ? "SI" : "NO"
            };

            if (item.NotaId.HasValue)
                extra["NotaId"] = item.NotaId.Value.ToString();

            if (formato.HasValue)
                extra["Formato"] = formato.Value.ToString();

            return extra;
        }

        /// <summary>
        /// Copies each extra pair into target, replacing any existing key; a null extra leaves
        /// target unchanged.
        /// </summary>
        private static void MergeTimingExtra(
            IDictionary<string, string> target,
            IDictionary<string, string>? extra)
        {
            if (extra == null)
                return;

            foreach (var pair in extra)
                target[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Reads the elapsed time at the moment of logging without stopping the stopwatch, so
        /// several stages can be logged from one stopwatch.
        /// </summary>
        private void LogHistorialTiming(
            string action,
            string description,
            Stopwatch stopwatch,
            VentaHistorialItem item,
            string origin,
            PdfHelper.TicketFormato? formato = null,
            IDictionary<string, string>? extra = null,
            string result = "TRACE")
        {
            var details = CreateHistorialTimingExtra(item, origin, formato);
            MergeTimingExtra(details, extra);

            AppLog.Info("Informes", action,
                description,
                resultado: result,
                duracionMs: stopwatch.ElapsedMilliseconds,
                extra: details);
        }

        /// <summary>
        /// ContentRendered can be raised more than once; the captured logged flag makes only the
        /// first one write a log. The handler stays attached to the window.
        /// </summary>
        private void TrackWindowFirstRender(
            Window window,
            Stopwatch stopwatch,
            VentaHistorialItem item,
            string action,
            string origin,
            PdfHelper.TicketFormato? formato = null,
            IDictionary<string, string>? extra = null)
        {
            var logged = false;
            window.ContentRendered += (_, _) =>
            {
                if (logged)
                    return;

                logged = true;
                LogHistorialTiming(
                    action + ".FirstRender",
                    "Tiempo hasta el primer render del preview.",
                    stopwatch,
                    item,
                    origin,
                    formato,
                    extra);
            };
        }

        // INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnProp(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        // ────────── IMPRESORA ──────────
        private async Task CargarImpresorasHistorialAsync()
        {
            // Each call takes a new version number. After the await, the result is dropped if the
            // control was unloaded or a newer call started: if call A gets 5 and call B gets 6, a
            // late A sees 6 and returns without touching the list.
            var version = ++_printerLoadVersion;
            var previousSelection = SelectedHistorialPrinter;
            var discovery = await PrinterDiscoveryHelper.GetInstalledPrintersAsync();
            if (!IsLoaded || version != _printerLoadVersion)
                return;

            // The list is refilled in place rather than replaced, so the same collection object
            // stays in use.
            HistorialPrinters.Clear();
            foreach (var printer in discovery.Printers)
                HistorialPrinters.Add(printer);

            // With no printers, the selection is cleared and the combo is disabled, with the
            // discovery message as tooltip or a generic text when there is none.
            if (HistorialPrinters.Count == 0)
            {
                SelectedHistorialPrinter = null;
                if (cmbImpresoraHistorial != null)
                {
                    cmbImpresoraHistorial.IsEnabled = false;
                    cmbImpresoraHistorial.ToolTip = discovery.UserMessage
                        ?? "No se encontraron impresoras instaladas.";
                }
                return;
            }

            AppLog.Info("Informes", "CargarImpresorasHistorial",
                "Impresoras cargadas para historial.",
                resultado: "OK", extra: new Dictionary<string, string>
                {
                    ["Cantidad"] = discovery.Printers.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Impresoras"] = discovery.PrinterListSummary,
                    ["SeleccionadaAnterior"] = previousSelection
                });

            // Preference order: the previous selection, then the saved PrinterName setting, then
            // the discovery default. Names are compared ignoring case, and a blank name never
            // counts as present.
            var selected = ContainsPrinterName(HistorialPrinters, previousSelection)
                ? previousSelection
                : ContainsPrinterName(HistorialPrinters, Settings.Default.PrinterName)
                    ? Settings.Default.PrinterName
                    : discovery.DefaultPrinter;

            // If even the discovery default is not in the list, the first printer is chosen, so a
            // non-empty list always ends with a selection.
            if (ContainsPrinterName(HistorialPrinters, selected))
                SelectedHistorialPrinter = selected;
            else
                SelectedHistorialPrinter = HistorialPrinters.FirstOrDefault();

            if (cmbImpresoraHistorial != null)
            {
                cmbImpresoraHistorial.IsEnabled = true;
                cmbImpresoraHistorial.ToolTip = "La impresora elegida aquí solo se usa para imprimir desde Historial.";
            }
        }

        /// <summary>
        /// A blank selection gives null rather than an empty string.
        /// </summary>
        private string? GetSelectedHistorialPrinterName()
        {
            if (!string.IsNullOrWhiteSpace(SelectedHistorialPrinter))
                return SelectedHistorialPrinter;

            return null;
        }

        /// <summary>
        /// False for a null or blank name; otherwise true when any entry matches it ignoring case.
        /// </summary>
        private static bool ContainsPrinterName(IEnumerable<string> printers, string? printerName)
            => !string.IsNullOrWhiteSpace(printerName) &&
               printers.Any(p => string.Equals(p, printerName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Greedy word wrap on single spaces. With the default 18, "Ventas totales del mes actual"
        /// fills "Ventas totales del" (6+1+7+1+3 = 18) and then breaks before "mes", giving "Ventas
        /// totales del\nmes actual". A word longer than the limit stays whole on its own line.
        /// </summary>
        private static string? WrapLabel(string? label, int maxLineLength = 18)
        {
            if (string.IsNullOrWhiteSpace(label) || label.Length <= maxLineLength)
                return label;

            var words = label.Split(' ');
            var result = new StringBuilder(words[0]);
            var lineLength = words[0].Length;

            foreach (var word in words.Skip(1))
            {
                if (lineLength + 1 + word.Length > maxLineLength)
                {
                    result.Append('\n');
                    result.Append(word);
                    lineLength = word.Length;
                }
                else
                {
                    result.Append(' ');
                    result.Append(word);
                    lineLength += 1 + word.Length;
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Formats with N and the current culture, then trims trailing zeros and a leftover decimal
        /// separator. With a comma separator, 3.0 at 2 places gives "3,00", then "3,", then "3".
        /// </summary>
        private static string FormatAxisValue(double value, int decimalPlaces)
        {
            if (decimalPlaces < 0) decimalPlaces = 0;

            var formatted = value.ToString($"N{decimalPlaces}", CultureInfo.CurrentCulture);
            // The trimming must be skipped at 0 places: without this return, "100" would lose its
            // zeros and become "1".
            if (decimalPlaces == 0)
                return formatted;

            var decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            formatted = formatted.TrimEnd('0');
            if (formatted.EndsWith(decimalSeparator, StringComparison.CurrentCulture))
                formatted = formatted[..^decimalSeparator.Length];

            return formatted;
        }

        /// <summary>
        /// Negative thresholds become 0; other values pass through unchanged.
        /// </summary>
        private static int NormalizeLowStockThreshold(int threshold)
        {
            return Math.Max(0, threshold);
        }

        /// <summary>
        /// Does nothing when the tab is hidden, and does not set the selection again when the tab
        /// is already selected.
        /// </summary>
        private void SeleccionarTabBajoStock()
        {
            if (tabInformes == null || tabBajoStock == null)
                return;

            if (tabBajoStock.Visibility != Visibility.Visible)
                return;

            if (!Equals(tabInformes.SelectedItem, tabBajoStock))
                tabInformes.SelectedItem = tabBajoStock;
        }

        /// <summary>
        /// Parses as an invariant integer, so "1.000" fails. On failure or a negative number, it
        /// returns false with the saved UmbralBajoStock (clamped at 0) as the threshold, and shows
        /// a message only when asked.
        /// </summary>
        private bool TryGetLowStockThreshold(out int threshold, bool showValidationError)
        {
            if (!int.TryParse(txtThreshold.Text,
                              NumberStyles.Integer,
                              CultureInfo.InvariantCulture,
                              out var requested) ||
                requested < 0)
            {
                threshold = NormalizeLowStockThreshold(Settings.Default.UmbralBajoStock);
                if (showValidationError)
                    CustomMessageBox.Show("Umbral invalido");
                return false;
            }

            threshold = NormalizeLowStockThreshold(requested);

            return true;
        }

        private string GetSelectedReposicionProveedor()
        {
            return (cmbReposicionProveedor?.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        }

        // Completa el desplegable de proveedores con los reales que traiga el reporte (más "Sin proveedor" si hay
        // artículos sin definir).
        private void PoblarProveedoresReposicion(ReposicionReporte reporte)
        {
            if (cmbReposicionProveedor == null)
                return;

            // The previous choice is remembered by tag, and the flag keeps SelectionChanged from
            // applying the view while the items are rebuilt.
            var anterior = GetSelectedReposicionProveedor();
            _actualizandoProveedoresReposicion = true;
            try
            {
                cmbReposicionProveedor.Items.Clear();
                cmbReposicionProveedor.Items.Add(new ComboBoxItem { Content = "Todos", Tag = "" });
                foreach (var proveedor in ReposicionCalculator.ProveedoresDisponibles(reporte.Items))
                    cmbReposicionProveedor.Items.Add(new ComboBoxItem { Content = proveedor, Tag = proveedor });
                if (reporte.Items.Any(i => string.IsNullOrWhiteSpace(i.Proveedor)))
                    cmbReposicionProveedor.Items.Add(new ComboBoxItem { Content = "Sin proveedor", Tag = "\u0001sin-proveedor" });

                var seleccionado = cmbReposicionProveedor.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => string.Equals(i.Tag as string, anterior, StringComparison.CurrentCultureIgnoreCase));
                cmbReposicionProveedor.SelectedItem = seleccionado ?? cmbReposicionProveedor.Items[0];
            }
            finally
            {
                _actualizandoProveedoresReposicion = false;
            }
        }

        /// <summary>
        /// Ignores changes made while the list is being rebuilt; otherwise it applies the view with
        /// the new supplier.
        /// </summary>
        private void CmbReposicionProveedor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_actualizandoProveedoresReposicion)
                return;
            ApplyReposicionView();
        }

        // El período de base de la proyección de ventas del reporte de reposición; las únicas opciones que ofrece
        // la pantalla, en línea con ReposicionCalculator.PeriodosVentas.
        private int GetReposicionDiasVentas()
        {
            // The tag must parse as an integer and be one of ReposicionCalculator.PeriodosVentas;
            // any other tag, or no selection, gives 30.
            if (cmbReposicionDias?.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var dias) &&
                ReposicionCalculator.PeriodosVentas.Contains(dias))
            {
                return dias;
            }
            return 30;
        }

        /// <summary>
        /// Trims the text and checks it with EsPedirParaValido. On failure it gives 30 days and
        /// returns false, and when asked it warns and moves focus back to the text box for
        /// correction.
        /// </summary>
        private bool TryGetReposicionPedirPara(out int dias, bool showValidationError)
        {
            if (!int.TryParse(txtReposicionPedirPara?.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out dias)
                || !ReposicionCalculator.EsPedirParaValido(dias))
            {
                dias = 30;
                if (showValidationError)
                {
                    CustomMessageBox.Show("«Pedir para» debe ser un número entero de días entre 1 y 365.", "Reposición",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtReposicionPedirPara?.Focus();
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// The item tag is parsed as a ReposicionOrden; a missing or unparsable tag gives Urgencia.
        /// </summary>
        private ReposicionOrden GetSelectedReposicionOrden()
        {
            if (cmbOrdenBajoStock?.SelectedItem is ComboBoxItem item &&
                Enum.TryParse(item.Tag?.ToString(), out ReposicionOrden orden))
            {
                return orden;
            }
            return ReposicionOrden.Urgencia;
        }

        private ReposicionFiltro GetSelectedReposicionFiltro()
        {
            if (cmbReposicionMotivo?.SelectedItem is ComboBoxItem item &&
                Enum.TryParse(item.Tag?.ToString(), out ReposicionFiltro filtro))
            {
                return filtro;
            }
            return ReposicionFiltro.Todos;
        }

        /// <summary>
        /// Selects the first item whose tag parses to the requested order; when none matches, or
        /// the combo is missing, the selection stays as it was.
        /// </summary>
        private void SelectLowStockSortOrder(ReposicionOrden orden)
        {
            if (cmbOrdenBajoStock == null)
                return;
            foreach (var item in cmbOrdenBajoStock.Items.OfType<ComboBoxItem>())
            {
                if (Enum.TryParse(item.Tag?.ToString(), out ReposicionOrden itemOrden) && itemOrden == orden)
                {
                    cmbOrdenBajoStock.SelectedItem = item;
                    return;
                }
            }
        }
    }
}
