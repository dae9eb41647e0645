/*
 * Lets the user pick which current-account movements of one client to print, then renders them to
 * a temporary PDF and either previews it or sends it straight to a printer. The constructor wraps
 * every movement in a selectable PrintRow. On Loaded the filter, format and printer combos are
 * filled, preferences are applied and the filter runs once. From then on, filter changes rebuild
 * the visible list, while selection totals are computed over all rows. Generate_Click reads the
 * options, can load each sale's line items and header adjustments from the database service,
 * builds the PDF on a worker thread and deletes the file afterwards. Per-printer alignment
 * calibration is kept as JSON in a user setting, loaded when the printer changes and written back
 * on generation.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CustomMessageBox = sistemaStock.Helpers.CustomMessageBox;
using PrintHelpers = sistemaStock.Helpers.PrintHelpers;

namespace sistemaStock.Ventanas;

public partial class ClienteCuentaPrintWindow : Window
{
    private const string DefaultPrinterLabel = "Predeterminada del sistema";
    /// <summary>
    /// Holds every movement passed in, in input order. Selection lives here, so rows hidden by a
    /// filter keep their state and are still totalled and printed.
    /// </summary>
    private readonly List<PrintRow> _allRows;
    /// <summary>
    /// Subset of _allRows shown in the grid, rebuilt by ApplyFilters.
    /// </summary>
    private readonly ObservableCollection<PrintRow> _visibleRows = new();
    private readonly ObservableCollection<ColumnOption> _columnOptions;
    private readonly Cliente _cliente;
    /// <summary>
    /// Non-null only while Generate_Click runs; the cancel buttons and window close signal it, and
    /// Generate_Click's finally disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _generationCts;
    /// <summary>
    /// Blocks re-entry into Generate_Click and keeps the generate button disabled in
    /// UpdateSelectionSummary while true.
    /// </summary>
    private bool _isGenerating;

    public Cliente Cliente => _cliente;

    public ClienteCuentaPrintWindow(Cliente cliente, IReadOnlyCollection<MovimientoCuentaCorrienteViewModel> movements)
    {
        InitializeComponent();
        _cliente = cliente;
        // Bindings resolve against the window itself, for example the Cliente property.
        DataContext = this;

        // Every row starts selected, and each row calls UpdateSelectionSummary whenever its
        // IsSelected value changes.
        _allRows = movements.Select(x => new PrintRow(x, true, UpdateSelectionSummary)).ToList();
        _columnOptions = new ObservableCollection<ColumnOption>(CreateColumnOptions());
        dgRows.ItemsSource = _visibleRows;
        columnsList.ItemsSource = _columnOptions;

        Loaded += Window_Loaded;
        // Closing the window while a generation is running cancels its token, so pending
        // sale-detail loads stop.
        Closed += (_, _) =>
        {
            _generationCts?.Cancel();
            _generationCts?.Dispose();
        };
    }

    /// <summary>
    /// Order matters: the combos must be filled before LoadPreferences picks indexes, and
    /// ApplyFilters runs last because it needs the type filter already selected.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        LoadFilterOptions();
        LoadOutputOptions();
        LoadPreferences();
        ApplyFilters();
        WindowWorkAreaHelper.EnsureVisible(this);
    }

    private void LoadFilterOptions()
    {
        // Index 0 is the "all types" entry, whose null Value turns the type filter off. The rest
        // are distinct non-blank type labels, deduplicated ignoring case and sorted by current
        // culture, so "Venta" and "venta" yield one entry.
        cmbTipo.Items.Clear();
        cmbTipo.Items.Add(new FilterOption("Todos los tipos", null));
        foreach (var tipo in _allRows
                     .Select(x => x.Movimiento.TipoMovimientoDisplay)
                     .Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
        {
            cmbTipo.Items.Add(new FilterOption(tipo!, tipo));
        }
        cmbTipo.SelectedIndex = 0;
    }

    private void LoadOutputOptions()
    {
        // This order fixes the indexes LoadPreferences relies on: 0 is A4, 1 is 80 mm and 2 is 58
        // mm.
        cmbFormat.ItemsSource = new[]
        {
            new EnumOption<ClienteCuentaPrintFormat>("A4", ClienteCuentaPrintFormat.A4),
            new EnumOption<ClienteCuentaPrintFormat>("Ticket 80 mm", ClienteCuentaPrintFormat.Thermal80),
            new EnumOption<ClienteCuentaPrintFormat>("Ticket 58 mm", ClienteCuentaPrintFormat.Thermal58)
        };

        // Index 0 is the system-default label; elsewhere it is compared by value so that no
        // printer name is passed on.
        cmbPrinter.Items.Add(DefaultPrinterLabel);
        // Any printers returned are listed even when discovery reports failure; the result only
        // decides which log entry is written.
        var printerDiscoveryResult = PrinterDiscoveryHelper.GetInstalledPrinters();
        foreach (var printer in printerDiscoveryResult.Printers)
        {
            cmbPrinter.Items.Add(printer);
        }
        cmbPrinter.SelectedIndex = 0;

        if (printerDiscoveryResult.Success)
        {
            AppLog.Info("Cliente", "CargarImpresorasCuenta", "Impresoras cargadas para impresion de cuenta corriente.", "OK", null, null, null, null, new Dictionary<string, string?>
            {
                ["Cantidad"] = printerDiscoveryResult.Printers.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Impresoras"] = printerDiscoveryResult.PrinterListSummary
            });
            return;
        }

        // An unavailable print service or a transient error is logged as a warning. Other failures
        // are logged as errors only when an exception is attached; otherwise nothing is logged.
        if (printerDiscoveryResult.IsRpcUnavailable || printerDiscoveryResult.IsTransient)
        {
            AppLog.Advertencia("Cliente", "CargarImpresorasCuenta", printerDiscoveryResult.UserMessage ?? "No se pudieron consultar las impresoras.", "WARN", null, null, null, null, new Dictionary<string, string?>
            {
                ["Codigo"] = printerDiscoveryResult.ErrorCode,
                ["Impresoras"] = printerDiscoveryResult.PrinterListSummary
            });
        }
        else if (printerDiscoveryResult.Exception is not null)
        {
            AppLog.Error("Cliente", "CargarImpresorasCuenta", printerDiscoveryResult.UserMessage ?? "No se pudieron consultar las impresoras.", printerDiscoveryResult.Exception, "FALLA", null, null, null, null, new Dictionary<string, string?>
            {
                ["Codigo"] = printerDiscoveryResult.ErrorCode,
                ["Impresoras"] = printerDiscoveryResult.PrinterListSummary
            });
        }
    }

    private void LoadPreferences()
    {
        // Maps the stored paper width to a format index: 200 or more picks A4, 1 to 60 picks 58
        // mm, and anything else, including 0 or 61–199, picks 80 mm. For example, 80 gives index 1
        // and 58 gives index 2.
        cmbFormat.SelectedIndex = Settings.Default.PaperWidth >= 200 ? 0 : (Settings.Default.PaperWidth > 0 && Settings.Default.PaperWidth <= 60 ? 2 : 1);
        chkSortAscending.IsChecked = false;
        chkSummary.IsChecked = true;
        chkProductos.IsChecked = Settings.Default.CuentaCorrienteIncluirDetalleProductos;
        txtTitle.Text = $"Cuenta Corriente - {_cliente.RazonSocial}";
        txtCopies.Text = "1";
        rbPreview.IsChecked = true;

        // All column options start selected each time the window loads.
        foreach (var option in _columnOptions)
        {
            option.IsSelected = true;
        }
        _columnOptions.First(x => x.Key == "Saldo").IsSelected = true;
    }

    private void ChkProductos_Click(object sender, RoutedEventArgs e)
    {
        var valor = chkProductos.IsChecked == true;
        // Writes and saves the setting only when the checkbox value differs from what is stored.
        if (Settings.Default.CuentaCorrienteIncluirDetalleProductos == valor) return;

        Settings.Default.CuentaCorrienteIncluirDetalleProductos = valor;
        UserSettingsSaveHelper.TrySaveFromCaller();
    }

    private void ApplyFilters()
    {
        // Change events raised before the window has loaded are ignored; Window_Loaded runs the
        // filter itself once the combos are filled.
        if (!IsLoaded) return;

        var tipo = GetFilter(cmbTipo);
        var search = txtSearch.Text?.Trim() ?? string.Empty;

        IEnumerable<PrintRow> rows = _allRows;
        // The type filter runs first, then a free-text search over the type label and the
        // description, as a case-insensitive substring under the current culture. For example,
        // searching "fact" keeps a row whose description is "Factura A".
        rows = FilterExact(rows, tipo, x => x.Movimiento.TipoMovimientoDisplay);

        if (!string.IsNullOrWhiteSpace(search))
        {
            rows = rows.Where(x => new[]
            {
                x.Movimiento.TipoMovimientoDisplay,
                x.Movimiento.Descripcion
            }.Any(value => value?.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0));
        }

        // Clearing and re-adding, rather than assigning a new collection, keeps the grid bound to
        // the same instance.
        _visibleRows.Clear();
        foreach (var row in rows)
        {
            _visibleRows.Add(row);
        }

        // Totals do not depend on visibility, but the summary is refreshed so the generate button
        // reflects the current state.
        UpdateSelectionSummary();
    }

    private static IEnumerable<PrintRow> FilterExact(IEnumerable<PrintRow> rows, string? expected, Func<PrintRow, string?> selector)
    {
        // A blank or null expected value means no filtering.
        if (string.IsNullOrWhiteSpace(expected))
        {
            return rows;
        }

        // The row value is trimmed before comparison and the expected value is not; the comparison
        // is ordinal and ignores case.
        return rows.Where(x => string.Equals(selector(x)?.Trim(), expected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null for the "all types" entry or when nothing is selected.
    /// </summary>
    private static string? GetFilter(ComboBox combo) => (combo.SelectedItem as FilterOption)?.Value;

    private void UpdateSelectionSummary()
    {
        // Count and totals span all rows, including those hidden by filters. A row adds its
        // Importe to Debe when its debit display text is non-empty, and to Haber when its credit
        // text is non-empty. Example: selected debits of 1000 and 500 plus a credit of 300 give
        // Debe 1500, Haber 300 and Saldo 1200.
        var selectedCount = _allRows.Count(x => x.IsSelected);
        var debe = _allRows.Where(x => x.IsSelected && !string.IsNullOrEmpty(x.Movimiento.ImporteDebeDisplay)).Sum(x => x.Movimiento.Importe);
        var haber = _allRows.Where(x => x.IsSelected && !string.IsNullOrEmpty(x.Movimiento.ImporteHaberDisplay)).Sum(x => x.Movimiento.Importe);
        tbSelectionSummary.Text = $"{selectedCount} seleccionados";
        tbTotals.Text = $"Debe: {debe.ToCurrencyClean(CurrencyFormatter.LocalCulture)} | Haber: {haber.ToCurrencyClean(CurrencyFormatter.LocalCulture)} | Saldo: {(debe - haber).ToCurrencyClean(CurrencyFormatter.LocalCulture)}";
        // Generation needs at least one selected row and no generation in progress.
        btnGenerate.IsEnabled = selectedCount > 0 && !_isGenerating;
    }

    private void SetSelection(Func<MovimientoCuentaCorrienteViewModel, bool> predicate, bool selected, bool onlyVisible = false)
    {
        // With onlyVisible set, the predicate runs over the grid rows; otherwise it runs over
        // every row.
        foreach (var row in (onlyVisible ? (IEnumerable<PrintRow>)_visibleRows : _allRows).Where(x => predicate(x.Movimiento)))
        {
            // Each changed row already triggers UpdateSelectionSummary through its callback; the
            // call after the loop covers the case where nothing changed.
            row.IsSelected = selected;
        }

        UpdateSelectionSummary();
    }

    private void ApplyPreset(Func<MovimientoCuentaCorrienteViewModel, bool> predicate)
    {
        // Unlike SetSelection, presets overwrite the selection on every row, visible or not.
        foreach (var row in _allRows)
        {
            row.IsSelected = predicate(row.Movimiento);
        }

        UpdateSelectionSummary();
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second click arriving while the awaits below are pending.
        if (_isGenerating) return;

        var selected = _allRows.Where(x => x.IsSelected).Select(x => x.Movimiento).ToList();
        if (selected.Count == 0)
        {
            CustomMessageBox.Show("Selecciona al menos un movimiento.", "Impresion de cuenta", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Copies must parse as an integer from 1 to 10 inclusive, so "0", "11" or "abc" are
        // rejected before any work starts.
        if (!int.TryParse(txtCopies.Text?.Trim(), out var copies) || copies is < 1 or > 10)
        {
            CustomMessageBox.Show("La cantidad de copias debe estar entre 1 y 10.", "Impresion de cuenta", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Si hay una impresora concreta seleccionada, guardar su
        // calibracion de alineacion/ancho de impresion.
        if (cmbPrinter.SelectedItem is string printerSelected
            && printerSelected != DefaultPrinterLabel)
        {
            // Calibration is stored before generation starts, so it is kept even if generation
            // later fails or is cancelled.
            GuardarCalibracionImpresora(printerSelected);
        }

        // Busy state is set before the first await, so the guard above and the disabled buttons
        // hold for the whole run; the finally block restores them.
        _isGenerating = true;
        busyPanel.Visibility = Visibility.Visible;
        btnGenerate.IsEnabled = false;
        btnCancel.IsEnabled = false;
        _generationCts = new CancellationTokenSource();

        string? generatedPath = null;
        // UI values are read here on the UI thread because the Task.Run body below must not touch
        // controls. The title falls back only when Text is null; an empty box gives an empty
        // title.
        var selectedFormat = ((EnumOption<ClienteCuentaPrintFormat>)cmbFormat.SelectedItem).Value;
        var documentTitle = txtTitle.Text?.Trim() ?? $"Cuenta Corriente - {_cliente.RazonSocial}";
        var documentNote = txtNote.Text?.Trim();
        var incluirProductos = chkProductos.IsChecked == true;

        try
        {
            // Cargar items de cada venta de forma aislada para no descarrilar
            // toda la generacion si una venta puntual no responde.
            IReadOnlyDictionary<long, IReadOnlyList<VentaItem>> productosPorVenta = new Dictionary<long, IReadOnlyList<VentaItem>>();
            IReadOnlyDictionary<long, CuentaCorrienteVentaAjuste> ajustesPorVenta = new Dictionary<long, CuentaCorrienteVentaAjuste>();
            // Without product detail both dictionaries stay empty, and the PDF shows only movement
            // totals.
            if (incluirProductos)
            {
                (productosPorVenta, ajustesPorVenta) = await CargarDetalleDeVentasAsync(selected, _generationCts.Token);
            }

            // The token is checked only before the worker starts; once GenerarPdf is running it is
            // not interrupted.
            generatedPath = await Task.Run(() =>
            {
                var now = DateTime.Now;
                // Characters invalid in file names split the name and are replaced by underscores,
                // so "A/B" becomes "A_B". The timestamp, down to the second, keeps names distinct
                // between runs.
                var safeRazonSocial = string.Join("_", (_cliente.RazonSocial ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
                var baseFileName = $"Cuenta_CC_{safeRazonSocial}_{now:dd-MM-yyyy_HH.mm.ss}.pdf";
                var path = Path.Combine(Path.GetTempPath(), baseFileName);
                ReciboCuentaCorrientePdfHelper.GenerarPdf(_cliente, selected, path, documentTitle, documentNote, selectedFormat, productosPorVenta, ajustesPorVenta);
                return path;
            }, _generationCts.Token);

            // Paper width in mm for printing: 80 or 58 for thermal formats and 210 for A4.
            var paperMm = selectedFormat switch { ClienteCuentaPrintFormat.Thermal80 => 80, ClienteCuentaPrintFormat.Thermal58 => 58, _ => 210 };
            if (rbDirect.IsChecked == true)
            {
                var printerName = cmbPrinter.SelectedItem as string;
                // The default-printer label maps to null, so the helper uses the system default.
                string? phys = printerName is not null && printerName != DefaultPrinterLabel ? printerName : null;
                PrintHelpers.ImprimirSilencioso(generatedPath, copies, paperMm, phys);
                // Direct printing deletes the temp file right away; clearing generatedPath stops
                // the catch blocks from deleting it again.
                TryDelete(generatedPath);
                generatedPath = null;
            }
            else
            {
                var preview = new PdfPreviewWindow(generatedPath, txtTitle.Text?.Trim() ?? $"Cuenta {_cliente.RazonSocial}")
                {
                    Owner = this
                };
                // The handler captures the variable, not its value. ShowDialog blocks until the
                // preview closes, so the handler runs while generatedPath still holds the path,
                // and only afterwards is it cleared.
                preview.Closed += (_, _) => TryDelete(generatedPath);
                preview.ShowDialog();
                generatedPath = null;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is silent apart from removing any file already produced.
            TryDelete(generatedPath);
        }
        catch (Exception ex)
        {
            TryDelete(generatedPath);
            // Other failures, including database errors not absorbed per sale, are reported with
            // the exception message.
            CustomMessageBox.Show($"No se pudo generar el documento. {ex.Message}", "Impresion de cuenta", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every exit path; UpdateSelectionSummary re-enables generation if rows are
            // still selected.
            _generationCts?.Dispose();
            _generationCts = null;
            _isGenerating = false;
            busyPanel.Visibility = Visibility.Collapsed;
            btnCancel.IsEnabled = true;
            UpdateSelectionSummary();
        }
    }

    private void Filter_Changed(object sender, EventArgs e) => ApplyFilters();

    private void RowSelection_Click(object sender, RoutedEventArgs e) => UpdateSelectionSummary();

    private void PresetAll_Click(object sender, RoutedEventArgs e) => ApplyPreset(_ => true);
    private void PresetNone_Click(object sender, RoutedEventArgs e) => ApplyPreset(_ => false);
    /// <summary>
    /// Presets compare the type display label exactly; the notes preset below instead matches any
    /// label containing "Nota", case-sensitively.
    /// </summary>
    private void PresetVentas_Click(object sender, RoutedEventArgs e) => ApplyPreset(x => x.TipoMovimientoDisplay == "Venta");
    private void PresetPagos_Click(object sender, RoutedEventArgs e) => ApplyPreset(x => x.TipoMovimientoDisplay == "Pago");
    private void PresetNotas_Click(object sender, RoutedEventArgs e) => ApplyPreset(x => x.TipoMovimientoDisplay.Contains("Nota"));
    private void PresetAjustes_Click(object sender, RoutedEventArgs e) => ApplyPreset(x => x.TipoMovimientoDisplay == "Ajuste");

    private void HeaderSelection_Click(object sender, RoutedEventArgs e)
    {
        // Toggles only the visible rows. If any visible row is unselected, all visible rows become
        // selected; otherwise all visible rows are deselected. Hidden rows are left untouched.
        var shouldSelectAll = _visibleRows.Any(x => !x.IsSelected);
          SetSelection(_ => true, shouldSelectAll, true);
    }

    /// <summary>
    /// Para cada venta referenciada en los movimientos a imprimir, trae los items
    /// desde el backend y los divide en productos visibles (= cantidad x nombre)
    /// y ajuste de descuento/recargo. El diccionario de salida se pasa al generador
    /// del recibo para que opcionalmente imprima la lista bajo cada fila de Venta.
    /// Carga aislada por venta: si el backend tarda o falla, esa venta sale sin productos
    /// (la cuenta corriente sigue imprimiendola, pero solo muestra el total de la venta).
    /// Devuelve dos diccionarios:
    /// - productosPorVenta: items visibles (sin los artificiales de descuento/recargo),
    ///   que se imprimen uno a uno bajo cada fila de Venta.
    /// - ajustesPorVenta: bolsa de descuento/recargo agregada por venta, para
    ///   sumarle o restarle al Neto del recibo y cerrar el balance.
    /// </summary>
    private async Task<(IReadOnlyDictionary<long, IReadOnlyList<VentaItem>> productosPorVenta, IReadOnlyDictionary<long, CuentaCorrienteVentaAjuste> ajustesPorVenta)> CargarDetalleDeVentasAsync(IReadOnlyList<MovimientoCuentaCorrienteViewModel> movimientos, CancellationToken cancellationToken)
    {
        var productosPorVenta = new Dictionary<long, IReadOnlyList<VentaItem>>();
        var ajustesPorVenta = new Dictionary<long, CuentaCorrienteVentaAjuste>();
        // Without the database service, the receipt is built with no product detail.
        var db = App.ServiceProvider.GetService<IDatabaseHelper>();
        if (db is null) return (productosPorVenta, ajustesPorVenta);

        // Only Venta movements with a positive sale id are looked up, and each id only once, even
        // if several movements reference it.
        var ventaIds = movimientos
            .Where(m => m.TipoMovimiento == TipoMovimientoCuenta.Venta && m.VentaId is > 0)
            .Select(m => m.VentaId!.Value)
            .Distinct()
            .ToList();

        foreach (var ventaId in ventaIds)
        {
            // Checked between sales, so a cancellation stops before the next round trip.
            cancellationToken.ThrowIfCancellationRequested();
            List<VentaItem> itemsVenta;
            try
            {
                var loaded = await db.GetVentaItemsByVentaIdAsync(ventaId, cancellationToken);
                // A null result is treated as a sale with no items.
                itemsVenta = loaded ?? [];
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to Generate_Click; only other failures are absorbed per
                // sale.
                throw;
            }
            catch
            {
                // No frenamos el resto del recibo si una venta no se pudo consultar.
                productosPorVenta[ventaId] = [];
                continue;
            }

            // Discount and surcharge lines, identified by article name, are removed from the
            // visible list; the full list is still used below to measure them.
            var productos = itemsVenta.Where(item => !EsItemAjuste(item)).ToList();
            productosPorVenta[ventaId] = productos;

            // With no visible products the header is not fetched and no adjustment is recorded for
            // this sale.
            if (productos.Count == 0) continue;

            try
            {
                var venta = await db.GetVentaCabeceraAsync(ventaId, cancellationToken);
                if (venta is null) continue;

                // The header's final total, discount and currency feed the reconstruction; the
                // currency falls back to the local display code when the sale has none.
                var reconstruido = SaleAmountsHelper.HistoricalAdjustments(
                    productos,
                    venta.TotalFinal,
                    venta.Descuento,
                    venta.MonedaId ?? CurrencyFormatter.GetLocalDisplayCode(),
                    venta.MonedaCotizacion);

                // Para que la cuenta corriente cierre, sumamos o restamos a
                // Neto la diferencia entre el Total Final real de la venta y
                // la suma de los items visibles. Mezclamos el snapshot de
                // cabecera con los items artificiales persistidos para no
                // depender de un solo origen de datos inconsistente.
                var descuentoEnItems = Math.Abs(itemsVenta.Where(EsItemDescuento).Sum(item => item.Importe));
                var recargoEnItems = Math.Abs(itemsVenta.Where(EsItemRecargo).Sum(item => item.Importe));
                var ajuste = new CuentaCorrienteVentaAjuste(
                    Math.Max(reconstruido.Descuento, descuentoEnItems),
                    Math.Max(reconstruido.Recargo, recargoEnItems));
                // Only sales whose adjustment reports one are stored; other sales get no key in
                // ajustesPorVenta.
                if (ajuste.TieneAjuste) ajustesPorVenta[ventaId] = ajuste;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // si falla la cabecera, la venta sale sin ajuste
            }
        }

        return (productosPorVenta, ajustesPorVenta);
    }

    /// <summary>
    /// True si el item es un ajuste artificial generado por la edicion de venta
    /// (Descuento o Recargo). Se oculta del detalle visible pero se descuenta del
    /// Neto para que la tira cierre con el importe real cobrado/pagado.
    /// </summary>
    private static bool EsItemAjuste(VentaItem item) => EsItemDescuento(item) || EsItemRecargo(item);

    /// <summary>
    /// Matches the article name "Descuento" exactly, ignoring case; names with extra text do not
    /// match.
    /// </summary>
    private static bool EsItemDescuento(VentaItem item) => string.Equals(item.Articulo, "Descuento", StringComparison.OrdinalIgnoreCase);

    private static bool EsItemRecargo(VentaItem item) => string.Equals(item.Articulo, "Recargo", StringComparison.OrdinalIgnoreCase);

    // Cuando cambia la impresora seleccionada, refresca los campos de
    // desplazamiento y ancho con el valor que tenia guardado para esa
    // impresora. Si nunca se le calibro nada, los deja vacios.
    private void Printer_Changed(object sender, SelectionChangedEventArgs e)
    {
        CargarCalibracionImpresora();
    }

    private void CargarCalibracionImpresora()
    {
        // Fields are cleared first, so a printer without calibration, or unreadable JSON, shows
        // blanks rather than the previous printer's values.
        txtHorizontalShift.Text = string.Empty;
        txtPrintableWidth.Text = string.Empty;
        chkThermalCompatibilityMode.IsChecked = false;

        var printerName = cmbPrinter.SelectedItem as string;
        // The default-printer label is also a non-empty string, so calibration is looked up under
        // that label too.
        if (printerName is null || string.IsNullOrWhiteSpace(printerName)) return;

        // Compatibility mode is read through PrintHelpers, separately from the JSON below.
        chkThermalCompatibilityMode.IsChecked = PrintHelpers.GetThermalCompatibilityMode(printerName);

        var json = Settings.Default.ThermalPrinterCalibrations ?? string.Empty;
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        try
        {
            // Two shapes are read: an object keyed by printer name, or an array of objects that
            // each carry a "printer" field. Names match ignoring case, and in the array the first
            // match wins.
            var token = JsonConvert.DeserializeObject<JToken>(json);
            float? horizontalShiftMm = null;
            float? printableWidthMm = null;

            if (token is JObject root)
            {
                if (root.TryGetValue(printerName, StringComparison.OrdinalIgnoreCase, out var o) && o is JObject jo)
                {
                    horizontalShiftMm = jo.Value<float?>("horizontalShiftMm");
                    printableWidthMm = jo.Value<float?>("printableWidthMm");
                }
            }
            else if (token is JArray arr)
            {
                foreach (var entry in arr)
                {
                    if (entry is not JObject obj) continue;
                    var name = obj.Value<string>("printer")?.Trim();
                    if (!string.Equals(name, printerName, StringComparison.OrdinalIgnoreCase)) continue;
                    horizontalShiftMm = obj.Value<float?>("horizontalShiftMm");
                    printableWidthMm = obj.Value<float?>("printableWidthMm");
                    break;
                }
            }

            // A zero shift and a non-positive width are shown as empty, matching how
            // GuardarCalibracionImpresora drops them.
            if (horizontalShiftMm.HasValue && horizontalShiftMm.Value != 0f)
            {
                txtHorizontalShift.Text = horizontalShiftMm.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            }

            if (printableWidthMm.HasValue && printableWidthMm.Value > 0f)
            {
                txtPrintableWidth.Text = printableWidthMm.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        catch
        {
            // ignoramos calibracion corrupta
        }
    }

    // Guarda la calibracion fina de alineacion de la impresora termica.
    // Se dispara desde Generate_Click cuando hay una impresora concreta
    // seleccionada.
    private void GuardarCalibracionImpresora(string printerName)
    {
        // Compatibility mode is stored through PrintHelpers, separately from the JSON calibration.
        PrintHelpers.SetThermalCompatibilityMode(printerName, chkThermalCompatibilityMode.IsChecked == true);

        float? horizontalShiftMm = null;
        var horizontalShiftText = txtHorizontalShift.Text?.Trim() ?? string.Empty;
        // Text that does not parse under invariant culture leaves the value null, which later
        // removes the key.
        if (!string.IsNullOrEmpty(horizontalShiftText)
            && float.TryParse(horizontalShiftText,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var shift))
        {
            horizontalShiftMm = shift;
        }

        float? printableWidthMm = null;
        var printableWidthText = txtPrintableWidth.Text?.Trim() ?? string.Empty;
        // The width must also be greater than zero to be kept.
        if (!string.IsNullOrEmpty(printableWidthText)
            && float.TryParse(printableWidthText,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var width)
            && width > 0f)
        {
            printableWidthMm = width;
        }

        JObject root;
        var json = Settings.Default.ThermalPrinterCalibrations ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // Only an object-shaped setting is merged into. An array or unreadable JSON starts
                // a new object, so entries in those forms are not carried over.
                root = JsonConvert.DeserializeObject<JToken>(json) as JObject
                       ?? new JObject();
            }
            catch
            {
                root = new JObject();
            }
        }
        else
        {
            root = new JObject();
        }

        JObject entry;
        // An existing entry matched ignoring case is edited in place, keeping any other keys it
        // holds; otherwise a new entry is added under the exact name given.
        if (root.TryGetValue(printerName, StringComparison.OrdinalIgnoreCase, out var existing)
            && existing is JObject existingObj)
        {
            entry = existingObj;
        }
        else
        {
            entry = new JObject();
            root[printerName] = entry;
        }

        // A shift of 0 counts as none and removes the key.
        if (horizontalShiftMm.HasValue && horizontalShiftMm.Value != 0f)
        {
            entry["horizontalShiftMm"] = horizontalShiftMm.Value;
        }
        else
        {
            entry.Remove("horizontalShiftMm");
        }

        if (printableWidthMm.HasValue)
        {
            entry["printableWidthMm"] = printableWidthMm.Value;
        }
        else
        {
            entry.Remove("printableWidthMm");
        }

        // An entry left with no keys is removed, and an empty root is saved as an empty string.
        // Example: clearing both fields for the only calibrated printer leaves the setting empty.
        if (!entry.HasValues)
        {
            root.Remove(printerName);
        }

        // The setting is assigned as compact JSON with no indentation.
        Settings.Default.ThermalPrinterCalibrations = root.HasValues
            ? root.ToString(Formatting.None)
            : string.Empty;
    }

    private void txtHorizontalShift_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Builds the text as it would read after the keystroke by inserting the typed characters
        // at the caret position.
        var nuevoTexto = (txtHorizontalShift.Text ?? string.Empty)
            .Insert(txtHorizontalShift.SelectionStart, e.Text);
        // Lone sign states are let through so a negative number can be started. After that, the
        // whole text must parse under invariant culture, so "-1.5" is accepted and "1,5" is not.
        if (nuevoTexto == "-" || nuevoTexto == "-." || nuevoTexto == "-,")
        {
            e.Handled = false;
            return;
        }
        e.Handled = !float.TryParse(nuevoTexto,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out _);
    }

    // Bloquea el botón derecho "Pegar"/drag con texto no numérico.
    private void txtHorizontalShift_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Only the pasted text itself is parsed, not the result of combining it with the current
        // contents; non-text or empty data is rejected.
        if (e.DataObject.GetDataPresent(typeof(string)) &&
            e.DataObject.GetData(typeof(string)) is string texto &&
            !string.IsNullOrEmpty(texto))
        {
            if (float.TryParse(texto,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out _))
            {
                return;
            }
        }
        e.CancelCommand();
        e.Handled = true;
    }

    private void txtPrintableWidth_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var nuevoTexto = (txtPrintableWidth.Text ?? string.Empty)
            .Insert(txtPrintableWidth.SelectionStart, e.Text);
        // A width cannot start with a minus sign because "-" alone does not parse, and any
        // negative value is rejected.
        e.Handled = !float.TryParse(nuevoTexto,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var valor) || valor < 0f;
    }

    private void txtPrintableWidth_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Same rule as the shift field: the pasted text alone must parse as a number.
        if (e.DataObject.GetDataPresent(typeof(string)) &&
            e.DataObject.GetData(typeof(string)) is string texto &&
            !string.IsNullOrEmpty(texto))
        {
            if (float.TryParse(texto,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out _))
            {
                return;
            }
        }
        e.CancelCommand();
        e.Handled = true;
    }

    private void CancelGeneration_Click(object sender, RoutedEventArgs e)
    {
        // Has an effect only while a generation owns a token source.
        _generationCts?.Cancel();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While a generation is running this button cancels it instead of closing the window.
        if (_isGenerating)
        {
            _generationCts?.Cancel();
        }
        else
        {
            Close();
        }
    }

    private static void TryDelete(string? path)
    {
        // Best-effort cleanup: missing paths are ignored, and delete errors, such as a file still
        // held open, are swallowed.
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Key and label are the same for each column; LoadPreferences looks options up by Key.
    /// </summary>
    private static IEnumerable<ColumnOption> CreateColumnOptions() =>
    [
        new("Fecha", "Fecha"),
        new("Tipo", "Tipo"),
        new("Descripcion", "Descripcion"),
        new("Debe", "Debe"),
        new("Haber", "Haber"),
        new("Saldo", "Saldo")
    ];

    private sealed record FilterOption(string Label, string? Value)
    {
        /// <summary>
        /// ToString supplies the text the combo box displays.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed record EnumOption<T>(string Label, T Value)
        where T : struct, Enum
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Wraps one movement with a selection flag; the callback lets the window recompute totals when
    /// a grid checkbox changes.
    /// </summary>
    private sealed class PrintRow : INotifyPropertyChanged
    {
        private bool _isSelected;
        private readonly Action _changed;

        public PrintRow(MovimientoCuentaCorrienteViewModel movimiento, bool isSelected, Action changed)
        {
            Movimiento = movimiento;
            _isSelected = isSelected;
            _changed = changed;
        }

        public MovimientoCuentaCorrienteViewModel Movimiento { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the same value does nothing, so no notification or callback fires.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                // The callback runs after the change notification, so the summary sees the new
                // value.
                _changed();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Column choice bound to the column list; unlike PrintRow it only notifies the binding and has
    /// no callback.
    /// </summary>
    private sealed class ColumnOption : INotifyPropertyChanged
    {
        private bool _isSelected;

        public ColumnOption(string key, string label)
        {
            Key = key;
            Label = label;
        }

        public string Key { get; }
        public string Label { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
