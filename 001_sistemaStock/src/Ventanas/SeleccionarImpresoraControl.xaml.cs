/*
 * Lets the user choose a receipt printer, a label printer, a receipt paper width, label media and
 * size, and per-printer thermal calibration, and stores them in Settings.Default. When the control
 * loads, it discovers the installed printers in the background, fills both printer lists and
 * restores every selector from the saved settings. If discovery reports a transient failure, it
 * retries a few times. A load counter goes up on each load and on unload, so results that arrive
 * late are discarded. While loaded, the control follows settings changes to keep the selectors in
 * sync. Paper width is saved as soon as it changes; everything else is saved on accept, with
 * calibrations kept in one JSON setting keyed by printer name.
 */
using NPOI.SS.Formula.Functions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Image = System.Windows.Controls.Image;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;
using UserControl = System.Windows.Controls.UserControl;
using sistemaStock.Models;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Control de usuario que maneja la configuración y selección de impresora
    /// </summary>
    public partial class SeleccionarImpresoraControl : UserControl
    {
        /// <summary>
        /// Holds the user-facing message from the latest discovery. Aceptar_Click shows it when no
        /// printer can be selected, and the retry loop uses it to decide whether to keep trying.
        /// </summary>
        private string _lastPrinterLoadWarning;
        /// <summary>
        /// Keeps the PropertyChanged subscription to a single one across repeated Loaded and
        /// Unloaded events.
        /// </summary>
        private bool _settingsSubscribed;
        /// <summary>
        /// Generation counter. Each LoadPrintersAsync call and each unload increments it, and a
        /// load or retry that finds a different value afterwards abandons its work.
        /// </summary>
        private int _printerLoadVersion;
        /// <summary>
        /// Set only while RefreshPrintersAfterTimeoutAsync runs a nested load, so that load does
        /// not start a second retry loop.
        /// </summary>
        private bool _retryingPrinterLoad;

        public SeleccionarImpresoraControl()
        {
            InitializeComponent();
            // Subscriptions are made on Loaded rather than in the constructor because the control
            // can be loaded and unloaded more than once.
            Loaded += SeleccionarImpresoraControl_Loaded;
            Unloaded += SeleccionarImpresoraControl_Unloaded;
        }

        private void SeleccionarImpresoraControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_settingsSubscribed)
            {
                Settings.Default.PropertyChanged += Settings_PropertyChanged;
                _settingsSubscribed = true;
            }
            // Fire-and-forget: the handler returns at once and the lists fill in when discovery
            // completes.
            _ = LoadPrintersAsync();
        }

        private void SeleccionarImpresoraControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Incrementing the counter makes any discovery still awaiting drop its result instead
            // of touching a control that is no longer shown.
            _printerLoadVersion++;
            if (_settingsSubscribed)
            {
                Settings.Default.PropertyChanged -= Settings_PropertyChanged;
                _settingsSubscribed = false;
            }
        }

        /// <summary>
        /// Carga impresoras sin bloquear la UI. Garantiza valores por defecto válidos.
        /// </summary>
        private async Task LoadPrintersAsync()
        {
            // Captures this call's generation. A later load or an unload changes
            // _printerLoadVersion, and the check after the await then returns early.
            int version = ++_printerLoadVersion;
            var discovery = await PrinterDiscoveryHelper.GetInstalledPrintersAsync();
            if (!IsLoaded || version != _printerLoadVersion)
            {
                return;
            }
            // Fills in missing label-printing defaults and saves only when the helper returns
            // true.
            if (BarcodePrintSettingsHelper.EnsureInitialized(Settings.Default))
            {
                UserSettingsSaveHelper.TrySaveFromCaller();
            }

            // Detached while selections are restored programmatically, so that choosing the saved
            // width does not write PaperWidth back and save it. It is reattached at the end of the
            // method.
            cmbWidth.SelectionChanged -= cmbWidth_SelectionChanged;
            // Both lists are rebuilt from the same discovery result, so the receipt and label
            // printers are always chosen from the same set of names.
            cmb.Items.Clear();
            cmbBarcode.Items.Clear();
            foreach (var p in discovery.Printers)
            {
                cmb.Items.Add(p);
                cmbBarcode.Items.Add(p);
            }
            _lastPrinterLoadWarning = discovery.UserMessage;
            // Enables the printer combos only when at least one printer exists, and shows or hides
            // the discovery message.
            UpdatePrinterWarningUi(discovery);

            if (discovery.Success)
            {
                var successData = new Dictionary<string, string>
                {
                    { "Cantidad", discovery.Printers.Count.ToString(CultureInfo.InvariantCulture) },
                    { "Impresoras", discovery.PrinterListSummary },
                    { "SeleccionadaGuardada", Settings.Default.PrinterName },
                };
                AppLog.Info("Impresora", "CargarImpresoras", "Impresoras cargadas para configuración.", "OK", extra: successData);
            }
            if (!discovery.Success)
            {
                var warningData = new Dictionary<string, string>
                {
                    { "Codigo", discovery.ErrorCode },
                    { "Cantidad", discovery.Printers.Count.ToString() },
                    { "MensajeTecnico", discovery.Exception?.Message },
                    { "Impresoras", discovery.PrinterListSummary },
                };
                // RPC-unavailable and transient results are logged as warnings, and only transient
                // ones schedule retries. Any other failure that carries an exception is logged as
                // an error.
                if (discovery.IsRpcUnavailable || discovery.IsTransient)
                {
                    AppLog.Advertencia("Impresora", "CargarImpresoras", discovery.UserMessage ?? "No se pudieron consultar las impresoras.", "WARN", extra: warningData);
                    // Inside a retry the nested load skips this, so only one retry loop runs at a
                    // time.
                    if (discovery.IsTransient && !_retryingPrinterLoad)
                    {
                        _ = RefreshPrintersAfterTimeoutAsync(version);
                    }
                }
                else if (discovery.Exception != null)
                {
                    AppLog.Error("Impresora", "CargarImpresoras", discovery.UserMessage ?? "No se pudieron consultar las impresoras.", discovery.Exception, "FALLA", extra: warningData);
                }
            }

            // The saved name is trimmed and compared ignoring case. For example, a saved " hp
            // laser " selects the item "HP Laser". With no match, the first printer is chosen, and
            // an empty list leaves no selection.
            string saved = (Settings.Default.PrinterName ?? string.Empty).Trim();
            var preferred = string.IsNullOrEmpty(saved)
                ? null
                : cmb.Items.Cast<string>().FirstOrDefault(item => string.Equals(item, saved, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrEmpty(preferred))
            {
                cmb.SelectedItem = preferred;
            }
            else if (cmb.Items.Count > 0)
            {
                cmb.SelectedIndex = 0;
            }
            else
            {
                cmb.SelectedItem = null;
            }

            // The label printer is restored with the same rule as the receipt printer: exact match
            // ignoring case, otherwise the first item, otherwise nothing.
            string savedBarcode = BarcodePrintSettingsHelper.GetPrinterName(Settings.Default);
            var preferredBarcode = string.IsNullOrEmpty(savedBarcode)
                ? null
                : cmbBarcode.Items.Cast<string>().FirstOrDefault(item => string.Equals(item, savedBarcode, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(preferredBarcode))
            {
                cmbBarcode.SelectedItem = preferredBarcode;
            }
            else if (cmbBarcode.Items.Count > 0)
            {
                cmbBarcode.SelectedIndex = 0;
            }
            else
            {
                cmbBarcode.SelectedItem = null;
            }

            // Cargar corrimiento físico para la impresora actual
            CargarCorrimientoDeImpresora();
            // The simulation button is shown only when PrintHelpers reports the feature as
            // enabled.
            btnThermalRasterSimulation.Visibility = PrintHelpers.IsThermalRasterSimulationEnabled()
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The label sizes come from the XAML resource. The last entry serves as the custom
            // option both here and in Settings_PropertyChanged.
            var sizes = ((IEnumerable<LabelSize>)Resources["LabelSizes"]).ToArray();

            int paperWidth = Settings.Default.PaperWidth;
            foreach (ComboBoxItem item in cmbWidth.Items)
            {
                // Width items carry their value in millimetres in Tag. If no Tag matches the saved
                // PaperWidth, the first item is selected.
                if (int.TryParse(item.Tag?.ToString(), out var width) && width == paperWidth)
                {
                    cmbWidth.SelectedItem = item;
                    break;
                }
            }
            if (cmbWidth.SelectedItem == null && cmbWidth.Items.Count > 0)
            {
                cmbWidth.SelectedIndex = 0;
            }

            // Media mode is upper-cased before comparison. A saved value that matches no item's
            // Tag falls back to the first item.
            string barcodeMedia = Settings.Default.BarcodeMediaMode?.Trim().ToUpperInvariant() ?? string.Empty;
            foreach (ComboBoxItem item in cmbBarcodeMedia.Items)
            {
                if (string.Equals(item.Tag?.ToString(), barcodeMedia, StringComparison.OrdinalIgnoreCase))
                {
                    cmbBarcodeMedia.SelectedItem = item;
                    break;
                }
            }
            if (cmbBarcodeMedia.SelectedItem == null && cmbBarcodeMedia.Items.Count > 0)
            {
                cmbBarcodeMedia.SelectedIndex = 0;
            }

            int lsW = Settings.Default.LabelPaperWidth;
            int lsH = Settings.Default.LabelPaperHeight;
            // Only preset (non-custom) sizes are matched on both width and height. For example, a
            // stored 50x30 that is not a preset selects the last (custom) entry and fills the
            // custom boxes with 50 and 30.
            var matchingSize = sizes.FirstOrDefault(x => !x.IsCustom && x.Width == lsW && x.Height == lsH);
            if (matchingSize != null)
            {
                cmbLabelSize.SelectedItem = matchingSize;
                pnlCustomLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                cmbLabelSize.SelectedItem = sizes.Last();
                pnlCustomLabel.Visibility = Visibility.Visible;
                txtCustomLabelWidth.Text = lsW.ToString();
                txtCustomLabelHeight.Text = lsH.ToString();
            }

            cmbWidth.SelectionChanged += cmbWidth_SelectionChanged;
        }


        /// <summary>
        /// Retries discovery up to 3 times, 4 seconds apart, so at most about 12 seconds of
        /// waiting. It stops early if the control unloads or another load has started.
        /// </summary>
        private async Task RefreshPrintersAfterTimeoutAsync(int version)
        {
            const int maxAttempts = 3;
            for (int intento = 0; intento < maxAttempts; intento++)
            {
                await Task.Delay(TimeSpan.FromSeconds(4));
                if (!IsLoaded)
                {
                    return;
                }
                // Another load has taken over since this retry loop began, so that load is
                // responsible for the result.
                if (version != _printerLoadVersion)
                {
                    return;
                }
                _retryingPrinterLoad = true;
                try
                {
                    // The nested load increments _printerLoadVersion itself, so the counter is
                    // higher afterwards than the version checked above.
                    await LoadPrintersAsync();
                }
                finally
                {
                    _retryingPrinterLoad = false;
                }
                // Stops once printers appear or discovery no longer reports a message.
                if (cmb.Items.Count > 0 || string.IsNullOrWhiteSpace(_lastPrinterLoadWarning))
                {
                    return;
                }
                // Takes the generation just used by the nested load so the next iteration's check
                // matches it. For example, load 1 fails, the retry runs load 2, and version
                // becomes 2 before the next wait.
                version = _printerLoadVersion;
            }
        }

        private void UpdatePrinterWarningUi(PrinterDiscoveryHelper.PrinterDiscoveryResult discovery)
        {
            // With no printers, both combos are disabled, so Aceptar_Click finds no selection and
            // shows the stored warning.
            cmb.IsEnabled = discovery.Printers.Count > 0;
            cmbBarcode.IsEnabled = discovery.Printers.Count > 0;

            if (string.IsNullOrWhiteSpace(discovery.UserMessage))
            {
                txtPrinterWarning.Text = string.Empty;
                txtPrinterWarning.Visibility = Visibility.Collapsed;
                return;
            }

            txtPrinterWarning.Text = discovery.UserMessage;
            txtPrinterWarning.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Valida y guarda la configuración, cerrando la ventana si es modal
        /// </summary>
        private void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // A null selection means the list is empty or nothing was chosen. Nothing is saved in
            // that case.
            string? selectedPrinter = cmb.SelectedItem as string;
            if (selectedPrinter == null)
            {
                string warning = string.IsNullOrWhiteSpace(_lastPrinterLoadWarning)
                    ? "No hay impresoras disponibles para seleccionar."
                    : _lastPrinterLoadWarning;
                CustomMessageBox.Show(warning, "Impresoras no disponibles", MessageBoxButton.OK, MessageBoxImage.Warning);
                AppLog.Advertencia("Impresora", "GuardarConfiguracion", "Intento de guardar sin una impresora disponible.", "FALLA", extra: new Dictionary<string, string> { { "Motivo", warning } });
                return;
            }

            // Stays 0 if no width item is selected or its Tag is not an integer, and 0 is then
            // saved as the paper width.
            var paperWidth = 0;
            if (cmbWidth.SelectedItem is ComboBoxItem selectedWidth && int.TryParse(selectedWidth.Tag?.ToString(), out var w))
            {
                paperWidth = w;
            }

            // Falls back to the receipt printer when no label printer is selected. Media falls
            // back to "ROLL" when none is selected.
            string barcodePrinter = (cmbBarcode.SelectedItem as string) ?? selectedPrinter;
            string barcodeMedia = (cmbBarcodeMedia.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ROLL";

            // Stay 0 when no label size is selected, and that 0x0 size is saved as is.
            int lblW = 0;
            int lblH = 0;
            if (cmbLabelSize.SelectedItem is LabelSize selectedSize)
            {
                if (selectedSize.IsCustom)
                {
                    // A custom size needs two positive integers. Any parse failure or non-positive
                    // value stops the save with an error.
                    if (!int.TryParse(txtCustomLabelWidth.Text, out lblW) ||
                        !int.TryParse(txtCustomLabelHeight.Text, out lblH) ||
                        lblW <= 0 || lblH <= 0)
                    {
                        CustomMessageBox.Show("Ingresá un tamaño válido para la etiqueta.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    lblW = selectedSize.Width;
                    lblH = selectedSize.Height;
                }
            }

            // The width limit of 210 mm (A4 width) applies only to A4 media, while the 190 mm
            // height limit applies to any media. For example, A4 at 220x100 is rejected for width,
            // roll at 220x100 passes, and any media at 100x200 is rejected for height. When both
            // fail, the width message is shown.
            bool widthExceedsA4 = string.Equals(barcodeMedia, "A4", StringComparison.OrdinalIgnoreCase) && lblW > 210;
            if (widthExceedsA4 || lblH > 190)
            {
                CustomMessageBox.Show(widthExceedsA4 ? "La etiqueta no puede ser más ancha que una hoja A4." : "La etiqueta no puede ser más alta de 190 mm.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // All values are assigned before saving so that a single save persists them together.
            Settings.Default.PrinterName = selectedPrinter;
            Settings.Default.PaperWidth = paperWidth;
            Settings.Default.BarcodePrinterName = barcodePrinter;
            Settings.Default.BarcodeMediaMode = barcodeMedia;
            Settings.Default.LabelPaperWidth = lblW;
            Settings.Default.LabelPaperHeight = lblH;

            // Writes the calibration JSON into Settings before the save below, so it is persisted
            // with the rest. The calibration is keyed by the label printer, not the receipt
            // printer.
            GuardarCorrimientoDeImpresora(barcodePrinter);
            PrintHelpers.SetThermalCompatibilityMode(barcodePrinter, chkThermalCompatibilityMode.IsChecked == true);

            try
            {
                UserSettingsSaveHelper.TrySaveFromCaller();
            }
            catch (Exception ex)
            {
                // On failure the user is told, the error is logged, and the window stays open.
                CustomMessageBox.Show($"No se pudo guardar la configuración. {ex.Message}\nVerificá los permisos e intentá nuevamente.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.Error("Impresora", "GuardarConfiguracion", "Error al guardar configuracion de impresora.", ex, "FALLA");
                return;
            }

            string mediaLabel = string.Equals(barcodeMedia, "A4", StringComparison.OrdinalIgnoreCase)
                ? "Hoja A4"
                : "Rollo";
            CustomMessageBox.Show(
                $"Comprobantes: {selectedPrinter}, {paperWidth}mm\nEtiquetas: {barcodePrinter}, {mediaLabel}\nTamaño etiqueta: {lblW}x{lblH}mm",
                "Configuración", MessageBoxButton.OK, MessageBoxImage.Information);

            AppLog.Info("Impresora", "GuardarConfiguracion", "Configuracion de impresora guardada.", "OK", extra: new Dictionary<string, string>
            {
                { "Impresora", selectedPrinter },
                { "Ancho", paperWidth.ToString() },
                { "ImpresoraEtiquetas", barcodePrinter },
                { "MedioEtiquetas", barcodeMedia },
                { "Etiqueta", $"{lblW}x{lblH}" },
                { "PrintableWidthMm", txtPrintableWidth.Text },
                { "HorizontalShiftMm", txtHorizontalShift.Text },
                { "CompatibilityMode", chkThermalCompatibilityMode.IsChecked == true ? "SI" : "NO" },
                { "ImpresorasDisponibles", PrinterDiscoveryHelper.BuildPrinterListSummary(cmb.Items.Cast<string>().ToList(), 12) },
            });

            var window = Window.GetWindow(this);
            // Closes only when hosted in a separate window. When embedded in the main window, the
            // control stays on screen after saving.
            if (window != null && window != Application.Current.MainWindow)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        /// <summary>
        /// Shows the custom width and height boxes only when the custom label size is selected.
        /// </summary>
        private void cmbLabelSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbLabelSize.SelectedItem is LabelSize selected && selected.IsCustom)
            {
                pnlCustomLabel.Visibility = Visibility.Visible;
            }
            else
            {
                pnlCustomLabel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Cierra la ventana sin guardar cambios
        /// </summary>
        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            // Reloads printers and re-reads all selectors from the saved settings, discarding
            // unsaved edits when the control stays visible. If the window closes, the unload
            // increments the counter and that load is dropped.
            _ = LoadPrintersAsync();
            var window = Window.GetWindow(this);
            if (window != null && window != Application.Current.MainWindow)
            {
                window.DialogResult = false;
                window.Close();
            }
            AppLog.Advertencia("Impresora", "GuardarConfiguracion", "Configuracion cancelada.", "CANCELADO");
        }

        private async void SimularRaster_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here even though the button is hidden when the feature is off.
            if (!PrintHelpers.IsThermalRasterSimulationEnabled())
            {
                return;
            }

            // The output folder is placed on the user's desktop and passed to the generator.
            string outputDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "PRIRATO-raster-termico");

            try
            {
                string? printerName = cmb.SelectedItem as string;
                // Generation runs on a thread-pool thread so the UI stays responsive. A
                // non-positive PaperWidth is passed as null.
                IReadOnlyList<string> generated = await Task.Run(() => PrintHelpers.GenerateThermalRasterDiagnostic(
                    outputDirectory,
                    Settings.Default.PaperWidth > 0 ? Settings.Default.PaperWidth : null,
                    printerName));
                try
                {
                    // Opens the output folder through the shell. Any failure to open it is
                    // ignored, and the result message is still shown.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = outputDirectory,
                        UseShellExecute = true,
                    });
                }
                catch
                {
                }
                CustomMessageBox.Show(
                    $"Se generaron {generated.Count} imagenes de simulacion y el PDF de prueba.\n\nCarpeta:\n{outputDirectory}",
                    "Simulacion termica", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLog.Error("Impresora", "SimularRasterTermico", "No se pudo generar la simulacion de raster termico.", ex, "FALLA");
                CustomMessageBox.Show($"No se pudo generar la simulacion. {ex.Message}", "Simulacion termica", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unlike the other fields, the paper width is saved immediately on selection, without
        /// Aceptar_Click.
        /// </summary>
        private void cmbWidth_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbWidth.SelectedItem is ComboBoxItem selectedWidth && int.TryParse(selectedWidth.Tag?.ToString(), out var w))
            {
                Settings.Default.PaperWidth = w;
                UserSettingsSaveHelper.TrySaveFromCaller();
                AppLog.Info("Impresora", "CambiarAnchoPapel", "Ancho de papel actualizado.", "OK", extra: new Dictionary<string, string> { { "Ancho", w.ToString() } });
            }
        }

        /// <summary>
        /// Mirrors external changes to these settings into the selectors. Unlike LoadPrintersAsync,
        /// no branch here picks a fallback when nothing matches.
        /// </summary>
        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PaperWidth")
            {
                foreach (ComboBoxItem item in cmbWidth.Items)
                {
                    if (int.TryParse(item.Tag?.ToString(), out var w) && w == Settings.Default.PaperWidth)
                    {
                        cmbWidth.SelectedItem = item;
                        break;
                    }
                }
            }

            // Uses the same preset-or-custom rule as LoadPrintersAsync, reading width and height
            // straight from Settings.
            if (e.PropertyName == "LabelPaperWidth" || e.PropertyName == "LabelPaperHeight")
            {
                var sizes = ((IEnumerable<LabelSize>)Resources["LabelSizes"]).ToArray();

                var matchingSize = sizes.FirstOrDefault(x => !x.IsCustom && x.Width == Settings.Default.LabelPaperWidth && x.Height == Settings.Default.LabelPaperHeight);
                if (matchingSize != null)
                {
                    cmbLabelSize.SelectedItem = matchingSize;
                    pnlCustomLabel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    cmbLabelSize.SelectedItem = sizes.Last();
                    pnlCustomLabel.Visibility = Visibility.Visible;
                    txtCustomLabelWidth.Text = Settings.Default.LabelPaperWidth.ToString();
                    txtCustomLabelHeight.Text = Settings.Default.LabelPaperHeight.ToString();
                }
            }

            // Reselects the label printer only if it exists in the current list; otherwise the
            // selection is left as is.
            if (e.PropertyName == "BarcodePrinterName")
            {
                string saved = BarcodePrintSettingsHelper.GetPrinterName(Settings.Default);
                var preferred = cmbBarcode.Items.Cast<string>().FirstOrDefault(item => string.Equals(item, saved, StringComparison.OrdinalIgnoreCase));
                if (preferred != null)
                {
                    cmbBarcode.SelectedItem = preferred;
                }
            }

            if (e.PropertyName == "BarcodeMediaMode")
            {
                string mediaMode = Settings.Default.BarcodeMediaMode?.Trim().ToUpperInvariant() ?? string.Empty;
                foreach (ComboBoxItem item in cmbBarcodeMedia.Items)
                {
                    if (string.Equals(item.Tag?.ToString(), mediaMode, StringComparison.OrdinalIgnoreCase))
                    {
                        cmbBarcodeMedia.SelectedItem = item;
                        break;
                    }
                }
            }
        }

        private void cmb_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
        }

        private void cmbBarcode_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Each label printer has its own calibration, so changing the selection reloads the
            // fields for the new printer.
            CargarCorrimientoDeImpresora();
        }

        /// <summary>
        /// Busca el corrimiento físico almacenado para la impresora de etiquetas seleccionada y
        /// lo precarga en el campo de texto. Si no hay nada guardado, deja vacío.
        /// </summary>
        private void CargarCorrimientoDeImpresora()
        {
            // Cleared first so values from the previously selected printer never remain when the
            // new one has nothing stored.
            txtHorizontalShift.Text = string.Empty;
            txtPrintableWidth.Text = string.Empty;
            chkThermalCompatibilityMode.IsChecked = false;
            string? barcodePrinter = cmbBarcode.SelectedItem as string;
            if (barcodePrinter == null || string.IsNullOrWhiteSpace(barcodePrinter))
            {
                return;
            }

            // Compatibility mode is read before the JSON checks, so it is applied even when no
            // calibration JSON is stored.
            chkThermalCompatibilityMode.IsChecked = PrintHelpers.GetThermalCompatibilityMode(barcodePrinter);

            string json = Settings.Default.ThermalPrinterCalibrations ?? string.Empty;
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }
            try
            {
                var token = JsonConvert.DeserializeObject<JToken?>(json);
                float? foundShift = null;
                float? storedPrintableWidth = null;

                // Formato nuevo: { "Printer": { "horizontalShiftMm": X, "printableWidthMm": Y } }
                if (token is JObject mainObj)
                {
                    // Printer names are matched ignoring case, as in the other lookups.
                    if (mainObj.TryGetValue(barcodePrinter, StringComparison.OrdinalIgnoreCase, out var printerToken) &&
                        printerToken is JObject printerObj)
                    {
                        foundShift = printerObj.Value<float?>("horizontalShiftMm");
                        storedPrintableWidth = printerObj.Value<float?>("printableWidthMm");
                    }
                }
                // Formato viejo (legado): [ { "printer": "X", "horizontalShiftMm": Y } ]
                else if (token is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        if (item is JObject cobj)
                        {
                            // Legacy entries are matched by their "printer" field, and the first
                            // match wins.
                            var storedPrinter = cobj.Value<string>("printer")?.Trim();
                            if (string.Equals(storedPrinter, barcodePrinter, StringComparison.OrdinalIgnoreCase))
                            {
                                foundShift = cobj.Value<float?>("horizontalShiftMm");
                                storedPrintableWidth = cobj.Value<float?>("printableWidthMm");
                                break;
                            }
                        }
                    }
                }

                // A shift of 0 is shown as an empty box, the same as none. A printable width is
                // shown only when positive.
                if (foundShift != null && foundShift.Value != 0f)
                {
                    // Invariant "0.##" keeps "." as the decimal mark, which the invariant parsing
                    // in GuardarCorrimientoDeImpresora and the input filters expects. For example,
                    // -1.5 shows "-1.5" and 3 shows "3".
                    txtHorizontalShift.Text = foundShift.Value.ToString("0.##", CultureInfo.InvariantCulture);
                }
                if (storedPrintableWidth.HasValue && storedPrintableWidth.Value > 0f)
                {
                    txtPrintableWidth.Text = storedPrintableWidth.Value.ToString("0.##", CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                // JSON malformado o de formato desconocido: dejamos el campo vacío.
            }
        }

        /// <summary>
        /// Almacena (o elimina, si está vacío) el corrimiento físico y el recorte opcional para la
        /// impresora indicada en `ThermalPrinterCalibrations` (formato nuevo:
        /// `{ "Printer": { "horizontalShiftMm": X, "printableWidthMm": Y } }`).
        /// Mantiene los demás perfiles guardados sin tocarlos.
        /// </summary>
        private void GuardarCorrimientoDeImpresora(string printerName)
        {
            // Text that does not parse with invariant culture leaves the value null, and the key
            // is then removed rather than stored.
            float? horizontalShift = null;
            string shiftText = txtHorizontalShift.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(shiftText) &&
                float.TryParse(shiftText, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedShift))
            {
                horizontalShift = parsedShift;
            }
            float? printableWidth = null;
            string printableWidthText = txtPrintableWidth.Text?.Trim() ?? string.Empty;
            // The printable width must also be greater than 0; zero or less is treated as empty.
            if (!string.IsNullOrEmpty(printableWidthText) &&
                float.TryParse(printableWidthText, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedPrintableWidth) &&
                parsedPrintableWidth > 0f)
            {
                printableWidth = parsedPrintableWidth;
            }

            // Cargamos el JSON existente (o creamos uno nuevo si está vacío).
            var existingJson = Settings.Default.ThermalPrinterCalibrations ?? string.Empty;
            JObject root;
            if (!string.IsNullOrWhiteSpace(existingJson))
            {
                try
                {
                    // Anything other than a JSON object, such as the legacy array or malformed
                    // text, is replaced by a new empty object, so entries held only in the array
                    // format are not carried over.
                    root = JsonConvert.DeserializeObject<JToken?>(existingJson) as JObject ?? new JObject();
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

            JObject printerObj;
            // Matching ignores case, so saving for "HP Laser" updates an existing "hp laser" entry
            // in place. printerObj refers into root, so edits to it change root directly. Other
            // keys in the entry are kept.
            if (root.TryGetValue(printerName, StringComparison.OrdinalIgnoreCase, out var existingToken) &&
                existingToken is JObject existingObj)
            {
                printerObj = existingObj;
            }
            else
            {
                printerObj = new JObject();
                root[printerName] = printerObj;
            }

            // A shift of 0 counts as no shift and removes the key, matching how the loader shows 0
            // as empty.
            if (horizontalShift != null && horizontalShift.Value != 0f)
            {
                printerObj["horizontalShiftMm"] = horizontalShift.Value;
            }
            else
            {
                printerObj.Remove("horizontalShiftMm");
            }
            if (printableWidth.HasValue)
            {
                printerObj["printableWidthMm"] = printableWidth.Value;
            }
            else
            {
                printerObj.Remove("printableWidthMm");
            }

            // An entry left with no keys is removed. For example, shift "0" with an empty width
            // removes the printer's entry.
            if (!printerObj.HasValues)
            {
                root.Remove(printerName);
            }

            // With no printers left, the setting becomes an empty string rather than "{}", which
            // the loader treats as nothing stored.
            Settings.Default.ThermalPrinterCalibrations = root.HasValues ? root.ToString(Formatting.None) : string.Empty;
        }

        /// <summary>
        /// Validación en vivo: solo deja escribir números decimales (positivos o negativos) en el
        /// campo de corrimiento.
        /// </summary>
        private void txtHorizontalShift_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Builds the text as it would look after inserting the typed characters at the caret,
            // and accepts the input only if that text parses with invariant culture. For example,
            // typing 1, ".", 5 gives "1", "1.", "1.5", all accepted.
            string candidate = (txtHorizontalShift.Text ?? string.Empty)
                .Insert(txtHorizontalShift.SelectionStart, e.Text);
            // A lone minus sign, or a minus followed by a decimal mark, does not parse yet but is
            // allowed as a partial entry.
            if (candidate == "-" || candidate == "-." || candidate == "-,")
            {
                e.Handled = false;
                return;
            }
            e.Handled = !float.TryParse(candidate, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// Bloquea pegado de texto inválido al campo de corrimiento.
        /// </summary>
        private void txtHorizontalShift_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Checks only the pasted text, not the result of inserting it. Non-text data or text
            // that does not parse cancels the paste.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string? pasted = e.DataObject.GetData(typeof(string)) as string;
                if (!string.IsNullOrEmpty(pasted) && float.TryParse(pasted, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    return;
                }
            }
            e.CancelCommand();
            e.Handled = true;
        }

        private void txtPrintableWidth_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Same rule as the shift field but without the minus exception, and negative values
            // are rejected, so the printable width can never go below 0.
            string candidate = (txtPrintableWidth.Text ?? string.Empty)
                .Insert(txtPrintableWidth.SelectionStart, e.Text);
            e.Handled = !float.TryParse(candidate, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedPrintableWidth) ||
                parsedPrintableWidth < 0f;
        }

        private void txtPrintableWidth_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string? pasted = e.DataObject.GetData(typeof(string)) as string;
                // The paste is accepted only when the pasted text alone parses with invariant
                // culture to a value of 0 or more.
                if (!string.IsNullOrEmpty(pasted) && float.TryParse(pasted, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedPrintableWidth) &&
                    parsedPrintableWidth >= 0f)
                {
                    return;
                }
            }

            e.CancelCommand();
            e.Handled = true;
        }
    }
}
