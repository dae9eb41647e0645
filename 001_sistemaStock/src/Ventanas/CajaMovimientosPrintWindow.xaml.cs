/*
 * Lets the user choose cash-register movements, filter them, pick columns, format and printer, and
 * then build a PDF to preview or print silently. Each movement passed in is wrapped once in a
 * PrintRow that carries its own checkbox state. Filters only rebuild the visible subset bound to
 * the grid, so a selection survives when its row is filtered out. On Loaded, the combos are filled
 * first and the saved preferences are applied afterwards. Generation sends the selected movements
 * and an options object read from the controls to the PDF service, then deletes the temporary
 * file. Preferences are saved after a successful generation and when the window closes;
 * per-printer calibration is kept as JSON in an application setting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class CajaMovimientosPrintWindow : Window
    {
        /// <summary>
        /// Sentinel first entry of the printer combo meaning no explicit printer. BuildOptions
        /// turns it into a null PrinterName, and the calibration code skips it when saving.
        /// </summary>
        private const string DefaultPrinterLabel = "Predeterminada del sistema";

        /// <summary>
        /// Every movement passed to the constructor, in its original order; selection totals and
        /// presets always work on this list, never on the filtered view.
        /// </summary>
        private readonly List<PrintRow> _allRows;
        /// <summary>
        /// The filtered subset bound to the grid, rebuilt by ApplyFilters; it holds the same
        /// PrintRow instances as _allRows, so checking a row here selects it everywhere.
        /// </summary>
        private readonly ObservableCollection<PrintRow> _visibleRows = new();
        /// <summary>
        /// Column choices shown in the columns list; their Key values end up in the options'
        /// Columns set and in saved preferences.
        /// </summary>
        private readonly ObservableCollection<ColumnOption> _columnOptions;
        /// <summary>
        /// Key passed to the preferences store, so each calling module keeps its own print
        /// settings.
        /// </summary>
        private readonly string _moduleKey;

        /// <summary>
        /// Exists only while a generation is running; it is created in Generate_Click and disposed
        /// and nulled in its finally block.
        /// </summary>
        private CancellationTokenSource? _generationCts;
        /// <summary>
        /// Guards against a second generation starting and keeps the Generate button disabled while
        /// one runs.
        /// </summary>
        private bool _isGenerating;
        /// <summary>
        /// Set only at the end of LoadPreferences; until then, format changes don't touch the
        /// item-details checkbox and closing the window saves nothing.
        /// </summary>
        private bool _formatInitialized;

        public CajaMovimientosPrintWindow(
            IReadOnlyCollection<CajaMovimientoResumen> movements,
            IEnumerable<long>? initiallySelectedIds,
            string moduleKey)
        {
            // When initiallySelectedIds is null or empty, every row starts selected; otherwise
            // only matching ids do. For example, ids {5, 9} check just those two rows, and ids
            // with no matching movement are ignored.
            InitializeComponent();

            _moduleKey = moduleKey;

            // Si la sucursal se omite en la interfaz, su filtro se oculta. Las
            // columnas se crean acá (no en una colección estática) porque
            // dependen de ese ajuste.
            if (SucursalContextHelper.ShouldOmitSucursalFromUserInterface)
            {
                cmbSucursal.Visibility = Visibility.Collapsed;
            }

            var selectedIds = new HashSet<long>(initiallySelectedIds ?? Array.Empty<long>());
            var selectAll = selectedIds.Count == 0;

            // Each row gets UpdateSelectionSummary as its change callback, so any checkbox change
            // refreshes the totals. The callback runs only on later changes, never while the rows
            // are being built here.
            _allRows = movements
                .Select(x => new PrintRow(x, selectAll || selectedIds.Contains(x.Id), UpdateSelectionSummary))
                .ToList();

            _columnOptions = new ObservableCollection<ColumnOption>(
                CreateColumnOptions(includeSucursal: !SucursalContextHelper.ShouldOmitSucursalFromUserInterface));

            dgRows.ItemsSource = _visibleRows;
            columnsList.ItemsSource = _columnOptions;
            // Height is fitted to the work area before the window is first shown; the visibility
            // check waits until Loaded.
            SourceInitialized += delegate
            {
                WindowWorkAreaHelper.ApplyInitialWorkAreaHeight(this);
            };
            Loaded += Window_Loaded;
            Closed += Window_Closed;
        }

        /// <summary>
        /// Saves the current choices even if nothing was generated, and cancels any generation
        /// still running.
        /// </summary>
        private void Window_Closed(object? sender, EventArgs e)
        {
            SaveCurrentPreferences();
            _generationCts?.Cancel();
            _generationCts?.Dispose();
        }

        /// <summary>
        /// Order matters: the output combos must be filled before LoadPreferences selects items in
        /// them, and ApplyFilters runs last so the grid sees the final filter and preference state.
        /// </summary>
        private void Window_Loaded(object? sender, RoutedEventArgs e)
        {
            LoadFilterOptions();
            LoadOutputOptions();
            LoadPreferences();
            ApplyFilters();
            WindowWorkAreaHelper.EnsureVisible(this);
        }

        /// <summary>
        /// Each filter combo lists the distinct values actually found in the movements. The session
        /// filter compares ids as invariant-culture text, which is the same form ApplyFilters uses.
        /// </summary>
        private void LoadFilterOptions()
        {
            SetComboValues(cmbTipo, "Todos los tipos", _allRows.Select(x => x.Movement.TipoDisplay));
            SetComboValues(cmbCategoria, "Todas las categorias", _allRows.Select(x => x.Movement.CategoriaNombre));
            SetComboValues(cmbMetodo, "Todos los metodos", _allRows.Select(x => x.Movement.Metodo));
            SetComboValues(cmbUsuario, "Todos los usuarios", _allRows.Select(x => x.Movement.UsuarioCajaNombre));
            SetComboValues(cmbSesion, "Todas las sesiones", _allRows.Select(x => x.Movement.CajaSesionId.ToString(CultureInfo.InvariantCulture)));
            SetComboValues(cmbTerminal, "Todas las terminales", _allRows.Select(x => x.Movement.TerminalNombre));
            if (cmbSucursal.Visibility == Visibility.Visible)
            {
                SetComboValues(cmbSucursal, "Todas las sucursales", _allRows.Select(x => x.Movement.SucursalNombre));
            }
        }

        /// <summary>
        /// Rebuilds a combo with an "all" entry whose Value is null, which GetFilter and
        /// FilterExact treat as no filter. Values are trimmed and de-duplicated ignoring case,
        /// keeping the first spelling, then sorted. For example, " Efectivo", "efectivo" and ""
        /// give a single "Efectivo".
        /// </summary>
        private static void SetComboValues(ComboBox combo, string allLabel, IEnumerable<string> values)
        {
            combo.Items.Clear();
            combo.Items.Add(new FilterOption(allLabel, null));
            foreach (var value in values
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
            {
                combo.Items.Add(new FilterOption(value, value));
            }

            // Selecting the "all" entry resets the filter whenever the combo is refilled.
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Fills the format, grouping and printer combos. The Sucursal grouping is offered only
        /// when branches appear in the interface.
        /// </summary>
        private void LoadOutputOptions()
        {
            cmbFormat.ItemsSource = new[]
            {
                new EnumOption<CajaMovimientosPrintFormat>("A4 horizontal", CajaMovimientosPrintFormat.A4),
                new EnumOption<CajaMovimientosPrintFormat>("Ticket 80 mm", CajaMovimientosPrintFormat.Thermal80),
                new EnumOption<CajaMovimientosPrintFormat>("Ticket 58 mm", CajaMovimientosPrintFormat.Thermal58)
            };

            var groupings = new List<EnumOption<CajaMovimientosPrintGrouping>>
            {
                new("Sin agrupar", CajaMovimientosPrintGrouping.None),
                new("Tipo", CajaMovimientosPrintGrouping.Tipo),
                new("Categoria", CajaMovimientosPrintGrouping.Categoria),
                new("Metodo", CajaMovimientosPrintGrouping.Metodo),
                new("Usuario", CajaMovimientosPrintGrouping.Usuario),
                new("Sesion", CajaMovimientosPrintGrouping.Sesion)
            };
            if (!SucursalContextHelper.ShouldOmitSucursalFromUserInterface)
            {
                groupings.Add(new("Sucursal", CajaMovimientosPrintGrouping.Sucursal));
            }

            cmbGrouping.ItemsSource = groupings;

            // The default-printer label sits at index 0, ahead of whatever printers discovery
            // returns; printers are added even when discovery reports a failure.
            cmbPrinter.Items.Add(DefaultPrinterLabel);
            var discovery = PrinterDiscoveryHelper.GetInstalledPrinters();
            foreach (var printer in discovery.Printers)
            {
                cmbPrinter.Items.Add(printer);
            }

            cmbPrinter.SelectedIndex = 0;

            // Logging depends on the discovery outcome: success is info, RPC-unavailable or
            // transient failures are warnings, and any other failure with an exception is an
            // error. A failure with no exception and no transient flag logs nothing.
            if (discovery.Success)
            {
                AppLog.Info(
                    modulo: "Caja",
                    accion: "CargarImpresorasMovimientos",
                    descripcion: "Impresoras cargadas para impresión de movimientos de caja.",
                    resultado: "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Cantidad"] = discovery.Printers.Count.ToString(CultureInfo.InvariantCulture),
                        ["Impresoras"] = discovery.PrinterListSummary
                    });
            }
            else if (discovery.IsRpcUnavailable || discovery.IsTransient)
            {
                AppLog.Advertencia(
                    modulo: "Caja",
                    accion: "CargarImpresorasMovimientos",
                    descripcion: discovery.UserMessage ?? "No se pudieron consultar las impresoras.",
                    resultado: "WARN",
                    extra: new Dictionary<string, string>
                    {
                        ["Codigo"] = discovery.ErrorCode,
                        ["Impresoras"] = discovery.PrinterListSummary
                    });
            }
            else if (discovery.Exception != null)
            {
                AppLog.Error(
                    modulo: "Caja",
                    accion: "CargarImpresorasMovimientos",
                    descripcion: discovery.UserMessage ?? "No se pudieron consultar las impresoras.",
                    ex: discovery.Exception,
                    resultado: "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Codigo"] = discovery.ErrorCode,
                        ["Impresoras"] = discovery.PrinterListSummary
                    });
            }
        }

        /// <summary>
        /// Applies saved preferences to controls that already hold their items. Title, copies and
        /// preview mode are reset every time rather than restored.
        /// </summary>
        private void LoadPreferences()
        {
            var options = CajaMovimientosPrintPreferences.Load(_moduleKey);

            cmbFormat.SelectedItem = cmbFormat.Items.Cast<EnumOption<CajaMovimientosPrintFormat>>()
                .First(x => x.Value == options.Format);
            // A saved grouping that is no longer offered falls back to None, for example Sucursal
            // when branches are hidden.
            cmbGrouping.SelectedItem = cmbGrouping.Items.Cast<EnumOption<CajaMovimientosPrintGrouping>>()
                .FirstOrDefault(x => x.Value == options.Grouping)
                ?? cmbGrouping.Items.Cast<EnumOption<CajaMovimientosPrintGrouping>>()
                .First(x => x.Value == CajaMovimientosPrintGrouping.None);
            chkSortAscending.IsChecked = options.SortAscending;
            chkSummary.IsChecked = options.IncludeSummary;
            chkSubtotals.IsChecked = options.IncludeSubtotals;
            chkCurrencyTotals.IsChecked = options.IncludeOriginalCurrencyTotals;
            chkItemDetails.IsChecked = options.IncludeItemDetails;
            txtTitle.Text = "Movimientos de caja";
            txtCopies.Text = "1";
            rbPreview.IsChecked = true;

            // A column is checked only if its key appears in the saved set; keys with no matching
            // column are ignored.
            foreach (var column in _columnOptions)
            {
                column.IsSelected = options.Columns.Contains(column.Key);
            }

            // A saved printer that is no longer installed falls back to the default label; the
            // match ignores case.
            var preferredPrinter = options.PrinterName;
            if (!string.IsNullOrWhiteSpace(preferredPrinter))
            {
                cmbPrinter.SelectedItem = cmbPrinter.Items.Cast<string>()
                    .FirstOrDefault(x => string.Equals(x, preferredPrinter, StringComparison.OrdinalIgnoreCase))
                    ?? DefaultPrinterLabel;
            }

            _formatInitialized = true;
        }

        /// <summary>
        /// Returns early when the window closes before preferences were loaded, because
        /// BuildOptions casts the combo selections directly.
        /// </summary>
        private void SaveCurrentPreferences()
        {
            if (!_formatInitialized || cmbFormat.SelectedItem is not EnumOption<CajaMovimientosPrintFormat> ||
                cmbGrouping.SelectedItem is not EnumOption<CajaMovimientosPrintGrouping>)
            {
                return;
            }

            // Invalid copy text saves 1, and out-of-range numbers are clamped, so "25" is saved as
            // 10 and "0" as 1.
            var copies = int.TryParse(txtCopies.Text?.Trim(), out var parsedCopies)
                ? Math.Clamp(parsedCopies, 1, 10)
                : 1;
            CajaMovimientosPrintPreferences.Save(_moduleKey, BuildOptions(copies));
        }

        /// <summary>
        /// Skips calls made before the window has loaded, when the filter combos may not be filled
        /// yet.
        /// </summary>
        private void ApplyFilters()
        {
            if (!IsLoaded)
            {
                return;
            }

            var tipo = GetFilter(cmbTipo);
            var categoria = GetFilter(cmbCategoria);
            var metodo = GetFilter(cmbMetodo);
            var usuario = GetFilter(cmbUsuario);
            var sesion = GetFilter(cmbSesion);
            var terminal = GetFilter(cmbTerminal);
            var sucursal = GetFilter(cmbSucursal);
            var search = txtSearch.Text?.Trim() ?? string.Empty;

            // Filters are chained lazily and evaluated only once, when the visible collection is
            // rebuilt below.
            IEnumerable<PrintRow> rows = _allRows;
            rows = FilterExact(rows, tipo, x => x.Movement.TipoDisplay);
            rows = FilterExact(rows, categoria, x => x.Movement.CategoriaNombre);
            rows = FilterExact(rows, metodo, x => x.Movement.Metodo);
            rows = FilterExact(rows, usuario, x => x.Movement.UsuarioCajaNombre);
            rows = FilterExact(rows, sesion, x => x.Movement.CajaSesionId.ToString(CultureInfo.InvariantCulture));
            rows = FilterExact(rows, terminal, x => x.Movement.TerminalNombre);
            rows = FilterExact(rows, sucursal, x => x.Movement.SucursalNombre);

            // Free-text search keeps a row if any of these eight fields contains the text, using
            // current-culture comparison that ignores case. Null fields never match because the
            // null-conditional result is not >= 0.
            if (!string.IsNullOrWhiteSpace(search))
            {
                rows = rows.Where(x => new[]
                {
                    x.Movement.TipoDisplay,
                    x.Movement.CategoriaNombre,
                    x.Movement.Metodo,
                    x.Movement.EntidadNombre,
                    x.Movement.ObservacionVisual,
                    x.Movement.ReferenciaExterna,
                    x.Movement.CreadoPorUsuarioNombre,
                    x.Movement.UsuarioCajaNombre
                }.Any(value => value?.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0));
            }

            // The visible rows are rebuilt in place, so the grid keeps its binding to the same
            // collection instance.
            _visibleRows.Clear();
            foreach (var row in rows)
            {
                _visibleRows.Add(row);
            }

            // Refreshed after filtering because the hidden-selection notice depends on which
            // selected rows are still visible.
            UpdateSelectionSummary();
            UpdatePresetToggleStates();
        }

        /// <summary>
        /// A null or blank expected value returns the input unchanged. Otherwise the selected field
        /// is trimmed and compared ignoring case, matching how SetComboValues built the choices.
        /// </summary>
        private static IEnumerable<PrintRow> FilterExact(
            IEnumerable<PrintRow> rows,
            string? expected,
            Func<PrintRow, string?> selector)
        {
            return string.IsNullOrWhiteSpace(expected)
                ? rows
                : rows.Where(x => string.Equals(selector(x)?.Trim(), expected, StringComparison.OrdinalIgnoreCase));
        }

        private static string? GetFilter(ComboBox combo)
        {
            return (combo.SelectedItem as FilterOption)?.Value;
        }

        /// <summary>
        /// Totals cover all selected rows, including filtered-out ones. Zero amounts count as
        /// income: selected amounts 100, -40 and 0 give income 100, expenses 40 and net 60.
        /// </summary>
        private void UpdateSelectionSummary()
        {
            var totalSelected = _allRows.Count(x => x.IsSelected);
            var visibleSelected = _visibleRows.Count(x => x.IsSelected);
            // Selected rows hidden by the current filters; any above zero show the notice that
            // offers to clear them.
            var hiddenSelected = totalSelected - visibleSelected;
            var totalIncome = _allRows.Where(x => x.IsSelected && x.Movement.MontoArsVisual >= 0).Sum(x => x.Movement.MontoArsVisual);
            var totalExpense = _allRows.Where(x => x.IsSelected && x.Movement.MontoArsVisual < 0).Sum(x => Math.Abs(x.Movement.MontoArsVisual));

            tbSelectionSummary.Text = $"{totalSelected} seleccionados";
            tbTotals.Text = $"Ingresos: {totalIncome.ToCurrencyClean()} | Egresos: {totalExpense.ToCurrencyClean()} | Neto: {(totalIncome - totalExpense).ToCurrencyClean()}";
            hiddenSelectionPanel.Visibility = hiddenSelected > 0 ? Visibility.Visible : Visibility.Collapsed;
            tbHiddenSelection.Text = hiddenSelected == 1
                ? "Hay 1 movimiento seleccionado que no coincide con los filtros actuales."
                : $"Hay {hiddenSelected} movimientos seleccionados que no coinciden con los filtros actuales.";
            // Generate stays disabled with nothing selected or during generation; the finally
            // block of Generate_Click calls this again to re-enable it.
            btnGenerate.IsEnabled = totalSelected > 0 && !_isGenerating;
        }

        /// <summary>
        /// Sets matching rows to one state; with onlyVisible, rows outside the current filter keep
        /// their state. Each changed row also fires the summary callback, and the summary is
        /// refreshed once more at the end.
        /// </summary>
        private void SetSelection(Func<CajaMovimientoResumen, bool> predicate, bool selected, bool onlyVisible = false)
        {
            IEnumerable<PrintRow> source = onlyVisible ? _visibleRows : _allRows;
            foreach (var row in source.Where(x => predicate(x.Movement)))
            {
                row.IsSelected = selected;
            }

            UpdateSelectionSummary();
            UpdatePresetToggleStates();
        }

        /// <summary>
        /// Unlike SetSelection, this sets every row: rows matching the predicate are checked and
        /// all others are unchecked.
        /// </summary>
        private void ApplyPreset(Func<CajaMovimientoResumen, bool> predicate)
        {
            foreach (var row in _allRows)
            {
                row.IsSelected = predicate(row.Movement);
            }

            UpdateSelectionSummary();
            UpdatePresetToggleStates();
        }

        /// <summary>
        /// Reads the toggle's state after the click and selects or deselects every matching row
        /// across all movements, not only visible ones. The preset toggles are then re-synced,
        /// since other toggles share rows with this one.
        /// </summary>
        private void TogglePreset(ToggleButton? toggle, Func<CajaMovimientoResumen, bool> predicate)
        {
            var selected = toggle?.IsChecked ?? false;
            SetSelection(predicate, selected);
            UpdatePresetToggleStates();
        }

        /// <summary>
        /// The predicates here must match the ones in the Preset*_Click handlers, or a toggle will
        /// not reflect what it selects. Gasto and Pago are compared case-sensitively, while the
        /// other types ignore case.
        /// </summary>
        private void UpdatePresetToggleStates()
        {
            SyncPresetToggle(tglPresetIncome, x => x.MontoArsVisual >= 0);
            SyncPresetToggle(tglPresetExpenses, x => x.MontoArsVisual < 0);
            SyncPresetToggle(tglPresetExpensesPayments, x => x.Tipo == "Gasto" || x.Tipo == "Pago");
            SyncPresetToggle(tglPresetWaste, x => string.Equals(x.Tipo, "Desperdicio", StringComparison.OrdinalIgnoreCase));
            SyncPresetToggle(tglPresetAdjustments, x => string.Equals(x.Tipo, "AjusteCaja", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A toggle is checked only when its category has at least one row and all of them are
        /// selected; with no waste rows, for example, the waste toggle stays unchecked.
        /// </summary>
        private void SyncPresetToggle(ToggleButton? toggle, Func<CajaMovimientoResumen, bool> predicate)
        {
            if (toggle is null)
            {
                return;
            }

            var rows = _allRows.Where(x => predicate(x.Movement)).ToList();
            toggle.IsChecked = rows.Count > 0 && rows.All(x => x.IsSelected);
        }

        /// <summary>
        /// Validation runs in order: selection, then copies, then columns, and each failure shows a
        /// message and stops before the UI is locked.
        /// </summary>
        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            if (_isGenerating)
            {
                return;
            }

            // The selection is taken from all rows, so movements hidden by the filters are still
            // printed if they are checked.
            var selected = _allRows.Where(x => x.IsSelected).Select(x => x.Movement).ToList();
            if (selected.Count == 0)
            {
                CustomMessageBox.Show("Selecciona al menos un movimiento.", "Impresion de caja", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Copies must be a whole number from 1 to 10; unlike SaveCurrentPreferences, this
            // rejects bad values instead of clamping them.
            if (!int.TryParse(txtCopies.Text?.Trim(), out var copies) || copies is < 1 or > 10)
            {
                CustomMessageBox.Show("La cantidad de copias debe estar entre 1 y 10.", "Impresion de caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var options = BuildOptions(copies);
            if (options.Columns.Count == 0)
            {
                CustomMessageBox.Show("Selecciona al menos una columna.", "Impresion de caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Guardar parámetros de calibración de la impresora antes de generar.
            if (cmbPrinter.SelectedItem is string printerStr && printerStr != DefaultPrinterLabel)
            {
                GuardarCalibracionImpresora(printerStr);
            }

            // Locks the UI for the await. Cancel stays disabled, so the busy panel's cancel
            // control is the way to stop generation.
            _isGenerating = true;
            busyPanel.Visibility = Visibility.Visible;
            btnGenerate.IsEnabled = false;
            btnCancel.IsEnabled = false;
            _generationCts = new CancellationTokenSource();
            string? generatedPath = null;

            try
            {
                generatedPath = await CajaMovimientosPdfService.GenerateAsync(new CajaMovimientosPrintRequest
                {
                    Movements = selected,
                    Options = options,
                    GeneratedAt = DateTime.Now,
                    GeneratedBy = App.CurrentUser?.Username ?? string.Empty
                }, _generationCts.Token);

                // Preferences are saved only after the PDF was produced; a failed or cancelled run
                // leaves the stored ones unchanged until the window closes.
                CajaMovimientosPrintPreferences.Save(_moduleKey, options);

                if (options.Action == CajaMovimientosPrintAction.DirectPrint)
                {
                    // Paper width in millimetres passed to the silent printer: 80 and 58 for the
                    // two ticket formats, and 210 for A4.
                    var widthMm = options.Format switch
                    {
                        CajaMovimientosPrintFormat.Thermal80 => 80,
                        CajaMovimientosPrintFormat.Thermal58 => 58,
                        _ => 210
                    };
                    PrintHelpers.ImprimirSilencioso(generatedPath, options.Copies, widthMm, options.PrinterName);
                    // Once printed, the temporary file is deleted and the path cleared so the
                    // catch blocks don't act on it again.
                    TryDelete(generatedPath);
                    generatedPath = null;
                }
                else
                {
                    var preview = new PdfPreviewWindow(generatedPath, options.Title)
                    {
                        Owner = this
                    };
                    // The handler captures the generatedPath variable itself, so it must still
                    // hold the path when the preview closes; it is nulled only after ShowDialog
                    // returns.
                    preview.Closed += delegate
                    {
                        TryDelete(generatedPath);
                    };
                    preview.ShowDialog();
                    generatedPath = null;
                }
            }
            catch (OperationCanceledException)
            {
                TryDelete(generatedPath);
            }
            catch (Exception ex)
            {
                TryDelete(generatedPath);
                CustomMessageBox.Show("No se pudo generar el documento. " + ex.Message, "Impresion de caja", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restores the idle state; UpdateSelectionSummary runs last so it sees
                // _isGenerating as false and can re-enable Generate.
                _generationCts?.Dispose();
                _generationCts = null;
                _isGenerating = false;
                busyPanel.Visibility = Visibility.Collapsed;
                btnCancel.IsEnabled = true;
                UpdateSelectionSummary();
            }
        }

        /// <summary>
        /// Reads every output setting from the controls. It casts the format and grouping
        /// selections directly, so callers must make sure both combos have a selection. Blank title
        /// falls back to the default text, and a blank note becomes null.
        /// </summary>
        private CajaMovimientosPrintOptions BuildOptions(int copies)
        {
            return new CajaMovimientosPrintOptions
            {
                Format = ((EnumOption<CajaMovimientosPrintFormat>)cmbFormat.SelectedItem).Value,
                Action = rbDirect.IsChecked == true ? CajaMovimientosPrintAction.DirectPrint : CajaMovimientosPrintAction.Preview,
                Grouping = ((EnumOption<CajaMovimientosPrintGrouping>)cmbGrouping.SelectedItem).Value,
                SortAscending = chkSortAscending.IsChecked == true,
                IncludeSummary = chkSummary.IsChecked == true,
                IncludeSubtotals = chkSubtotals.IsChecked == true,
                IncludeOriginalCurrencyTotals = chkCurrencyTotals.IsChecked == true,
                IncludeItemDetails = chkItemDetails.IsChecked == true,
                Title = string.IsNullOrWhiteSpace(txtTitle.Text) ? "Movimientos de caja" : txtTitle.Text.Trim(),
                Note = string.IsNullOrWhiteSpace(txtNote.Text) ? null : txtNote.Text.Trim(),
                PrinterName = cmbPrinter.SelectedItem is string printer && printer != DefaultPrinterLabel ? printer : null,
                Copies = copies,
                Columns = new HashSet<string>(_columnOptions.Where(x => x.IsSelected).Select(x => x.Key), StringComparer.OrdinalIgnoreCase)
            };
        }

        private void Filter_Changed(object sender, EventArgs e)
        {
            ApplyFilters();
        }

        private void RowSelection_Click(object sender, RoutedEventArgs e)
        {
            UpdateSelectionSummary();
            UpdatePresetToggleStates();
        }

        /// <summary>
        /// Selects every movement, including those hidden by filters.
        /// </summary>
        private void PresetAll_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(_ => true);
            UpdatePresetToggleStates();
        }

        /// <summary>
        /// Clears the selection of every movement, including those hidden by filters.
        /// </summary>
        private void PresetNone_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(_ => false);
            UpdatePresetToggleStates();
        }

        private void PresetIncome_Click(object sender, RoutedEventArgs e)
        {
            TogglePreset(sender as ToggleButton, x => x.MontoArsVisual >= 0);
        }

        private void PresetExpenses_Click(object sender, RoutedEventArgs e)
        {
            TogglePreset(sender as ToggleButton, x => x.MontoArsVisual < 0);
        }

        private void PresetExpensesPayments_Click(object sender, RoutedEventArgs e)
        {
            TogglePreset(sender as ToggleButton, x => x.Tipo == "Gasto" || x.Tipo == "Pago");
        }

        private void PresetWaste_Click(object sender, RoutedEventArgs e)
        {
            TogglePreset(sender as ToggleButton, x => string.Equals(x.Tipo, "Desperdicio", StringComparison.OrdinalIgnoreCase));
        }

        private void PresetAdjustments_Click(object sender, RoutedEventArgs e)
        {
            TogglePreset(sender as ToggleButton, x => string.Equals(x.Tipo, "AjusteCaja", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Acts like a header checkbox for the visible rows: if any visible row is unchecked, all
        /// visible rows are checked; otherwise all are unchecked. Hidden rows are not touched.
        /// </summary>
        private void HeaderSelection_Click(object sender, RoutedEventArgs e)
        {
            var shouldSelect = _visibleRows.Any(x => !x.IsSelected);
            SetSelection(_ => true, shouldSelect, onlyVisible: true);
        }

        /// <summary>
        /// Unchecks every selected row that is not in the current visible set, comparing by
        /// movement id.
        /// </summary>
        private void RemoveHiddenSelection_Click(object sender, RoutedEventArgs e)
        {
            var visible = new HashSet<long>(_visibleRows.Select(x => x.Movement.Id));
            foreach (var row in _allRows.Where(x => !visible.Contains(x.Movement.Id)))
            {
                row.IsSelected = false;
            }

            UpdateSelectionSummary();
            UpdatePresetToggleStates();
        }

        /// <summary>
        /// Ticket 58 mm turns item details off and other formats turn them on. The guard keeps
        /// LoadPreferences from overwriting the saved item-details choice while it sets the format.
        /// </summary>
        private void Format_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_formatInitialized || cmbFormat.SelectedItem is not EnumOption<CajaMovimientosPrintFormat> selectedFormat)
            {
                return;
            }

            chkItemDetails.IsChecked = selectedFormat.Value != CajaMovimientosPrintFormat.Thermal58;
        }

        private void Printer_Changed(object sender, SelectionChangedEventArgs e)
        {
            CargarCalibracionImpresora();
        }

        /// <summary>
        /// Fields are cleared first so values from the previously selected printer never carry
        /// over. The compatibility flag is read even for the default-printer label, since any
        /// string selection passes the null check.
        /// </summary>
        private void CargarCalibracionImpresora()
        {
            txtHorizontalShift.Text = string.Empty;
            txtPrintableWidth.Text = string.Empty;
            chkThermalCompatibilityMode.IsChecked = false;
            var printerName = cmbPrinter.SelectedItem as string;
            if (printerName == null || string.IsNullOrWhiteSpace(printerName)) return;
            chkThermalCompatibilityMode.IsChecked = PrintHelpers.GetThermalCompatibilityMode(printerName);

            // The setting is read in two JSON shapes: an object keyed by printer name, or an array
            // of objects with a "printer" field. Both lookups ignore case.
            var raw = Settings.Default.ThermalPrinterCalibrations ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw)) return;
            try
            {
                var tokenRoot = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JToken>(raw);
                float? shift = null;
                float? width = null;
                if (tokenRoot is Newtonsoft.Json.Linq.JObject objRoot)
                {
                    if (objRoot.TryGetValue(printerName, StringComparison.OrdinalIgnoreCase, out var tokenVal))
                    {
                        if (tokenVal is Newtonsoft.Json.Linq.JObject obj)
                        {
                            shift = obj.Value<float?>("horizontalShiftMm");
                            width = obj.Value<float?>("printableWidthMm");
                        }
                    }
                }
                else if (tokenRoot is Newtonsoft.Json.Linq.JArray jArray)
                {
                    foreach (var entry in jArray)
                    {
                        if (entry is Newtonsoft.Json.Linq.JObject item)
                        {
                            var name = item.Value<string>("printer")?.Trim();
                            if (string.Equals(name, printerName, StringComparison.OrdinalIgnoreCase))
                            {
                                shift = item.Value<float?>("horizontalShiftMm");
                                width = item.Value<float?>("printableWidthMm");
                                break;
                            }
                        }
                    }
                }

                // A zero shift and a non-positive width are shown as blank fields. Values are
                // written with invariant culture and at most two decimals, so 3.456 shows as
                // "3.46".
                if (shift != null && shift.Value != 0f) txtHorizontalShift.Text = shift.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                if (width != null && width.Value > 0f) txtPrintableWidth.Text = width.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the compatibility flag and the shift and width for one printer. Unparsable or
        /// zero shift and unparsable or non-positive width count as unset and remove that key.
        /// </summary>
        private void GuardarCalibracionImpresora(string printerName)
        {
            PrintHelpers.SetThermalCompatibilityMode(printerName, chkThermalCompatibilityMode.IsChecked == true);
            float? shift = null;
            var shiftText = txtHorizontalShift.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(shiftText) && float.TryParse(shiftText, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var shiftVal)) shift = shiftVal;

            float? width = null;
            var widthText = txtPrintableWidth.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(widthText) && float.TryParse(widthText, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var widthVal) && widthVal > 0f) width = widthVal;

            // The root is always written back as an object keyed by printer name; a setting that
            // does not parse to an object is replaced by a new empty one.
            Newtonsoft.Json.Linq.JObject root;
            var raw = Settings.Default.ThermalPrinterCalibrations ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    root = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JToken>(raw) as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject();
                }
                catch
                {
                    root = new Newtonsoft.Json.Linq.JObject();
                }
            }
            else
            {
                root = new Newtonsoft.Json.Linq.JObject();
            }

            // An existing entry is found ignoring case and updated in place; otherwise a new entry
            // is added under the name exactly as given.
            if (!root.TryGetValue(printerName, StringComparison.OrdinalIgnoreCase, out var existingProp) || existingProp is not Newtonsoft.Json.Linq.JObject obj)
            {
                obj = new Newtonsoft.Json.Linq.JObject();
                root[printerName] = obj;
            }
            if (shift != null && shift.Value != 0f) obj["horizontalShiftMm"] = shift.Value; else obj.Remove("horizontalShiftMm");
            if (width != null) obj["printableWidthMm"] = width.Value; else obj.Remove("printableWidthMm");

            // Empty entries are removed and an empty root saves an empty string. For example,
            // shift "-1.5" with a blank width leaves only {"horizontalShiftMm":-1.5} under that
            // printer.
            if (!obj.HasValues) root.Remove(printerName);

            Settings.Default.ThermalPrinterCalibrations = root.HasValues ? root.ToString(Newtonsoft.Json.Formatting.None) : string.Empty;
        }

        /// <summary>
        /// Checks the text that would result from inserting the typed characters at the caret and
        /// blocks it unless it parses as an invariant-culture float. Partial negatives such as "-"
        /// or "-." are allowed so a negative number can be typed.
        /// </summary>
        private void txtHorizontalShift_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var proposed = (txtHorizontalShift.Text ?? string.Empty).Insert(txtHorizontalShift.SelectionStart, e.Text);
            if (proposed == "-" || proposed == "-." || proposed == "-,")
            {
                e.Handled = false;
                return;
            }
            e.Handled = !float.TryParse(proposed, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// Pasted text is accepted only if it parses as a float on its own; anything else,
        /// including non-text data, is cancelled.
        /// </summary>
        private void txtHorizontalShift_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var text = e.DataObject.GetData(typeof(string)) as string;
                if (!string.IsNullOrEmpty(text) && float.TryParse(text, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)) return;
            }
            e.CancelCommand();
            e.Handled = true;
        }

        /// <summary>
        /// Width must parse as an invariant-culture float and not be negative after the typed text
        /// is inserted at the caret.
        /// </summary>
        private void txtPrintableWidth_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var proposed = (txtPrintableWidth.Text ?? string.Empty).Insert(txtPrintableWidth.SelectionStart, e.Text);
            e.Handled = !float.TryParse(proposed, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 0f;
        }

        /// <summary>
        /// Same rule as the shift field: the pasted text alone must parse as a float.
        /// </summary>
        private void txtPrintableWidth_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var text = e.DataObject.GetData(typeof(string)) as string;
                if (!string.IsNullOrEmpty(text) && float.TryParse(text, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)) return;
            }
            e.CancelCommand();
            e.Handled = true;
        }

        private void CancelGeneration_Click(object sender, RoutedEventArgs e)
        {
            _generationCts?.Cancel();
        }

        /// <summary>
        /// While generating, this requests cancellation instead of closing the window.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isGenerating)
            {
                _generationCts?.Cancel();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Best-effort delete: blank paths return at once, and missing files or delete errors are
        /// ignored.
        /// </summary>
        private static void TryDelete(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Key is the identifier stored in preferences and in the options' Columns set, while Label
        /// is only shown to the user. The amount label uses the local currency code.
        /// </summary>
        private static IEnumerable<ColumnOption> CreateColumnOptions(bool includeSucursal)
        {
            var columns = new[]
            {
                new ColumnOption("Fecha", "Fecha"),
                new ColumnOption("Id", "ID"),
                new ColumnOption("Sesion", "Sesion"),
                new ColumnOption("Tipo", "Tipo"),
                new ColumnOption("Categoria", "Categoria"),
                new ColumnOption("Metodo", "Metodo"),
                new ColumnOption("Entidad", "Entidad"),
                new ColumnOption("Observacion", "Observacion"),
                new ColumnOption("DetalleItems", "Detalle de productos"),
                new ColumnOption("Moneda", "Moneda"),
                new ColumnOption("MontoOriginal", "Importe original"),
                new ColumnOption("MontoArs", $"Importe {BusinessRegion.LocalCurrencyCode}"),
                new ColumnOption("Creador", "Creador"),
                new ColumnOption("UsuarioCaja", "Usuario de caja"),
                new ColumnOption("Terminal", "Terminal"),
                new ColumnOption("Sucursal", "Sucursal"),
                new ColumnOption("Referencia", "Referencia")
            };

            // Drops the Sucursal column when branches are hidden from the interface.
            return includeSucursal ? columns : columns.Where(x => x.Key != "Sucursal");
        }

        /// <summary>
        /// Grid row that pairs a movement with its checkbox state. The setter notifies the binding
        /// and then runs the window's callback, and it does nothing when the value is unchanged.
        /// </summary>
        private sealed class PrintRow : INotifyPropertyChanged
        {
            private bool _isSelected;
            private readonly Action _changed;

            public PrintRow(CajaMovimientoResumen movement, bool isSelected, Action changed)
            {
                Movement = movement;
                _isSelected = isSelected;
                _changed = changed;
            }

            public CajaMovimientoResumen Movement { get; }

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected == value)
                    {
                        return;
                    }

                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    _changed();
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Column checkbox item. It has no callback because its state is read only when
        /// BuildOptions runs.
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
                    if (_isSelected == value)
                    {
                        return;
                    }

                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Filter combo item; ToString supplies the displayed text, and a null Value means no
        /// filter.
        /// </summary>
        private sealed record FilterOption(string Label, string? Value)
        {
            public override string ToString() => Label;
        }

        /// <summary>
        /// Combo item pairing a display label with an enum value; LoadPreferences finds items by
        /// comparing Value.
        /// </summary>
        private sealed record EnumOption<T>(string Label, T Value) where T : struct, Enum
        {
            public override string ToString() => Label;
        }
    }
}
