/*
 * Runs a four-step wizard that picks a label printer type, the printer, the label size and gap,
 * and then prints a test label with horizontal-shift calibration. The choices live in a
 * LabelPrinterWizardState until the test step, which writes them into Settings.Default so the
 * supplied print callback sees them. The settings are saved only when Finish runs. If the window
 * is cancelled after that write, Window_Closing restores the snapshot taken in the constructor.
 * Event handlers share the _loading counter, so changes the code makes to controls are not taken
 * as user edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class LabelPrinterWizardWindow : Window
    {
        private const int LastStep = 3; // pages are 0..LastStep

        /// <summary>
        /// Callback the test step awaits. It reads whatever configuration is in Settings.Default at
        /// that moment.
        /// </summary>
        private readonly Func<Task> _printTest;
        private readonly LabelPrinterSnapshot _original;
        private readonly LabelPrinterWizardState _state;
        private int _step;
        /// <summary>
        /// Counter rather than a flag, so nested programmatic updates stay suppressed until the
        /// outermost one finishes. Handlers return early while it is above zero.
        /// </summary>
        private int _loading;
        /// <summary>
        /// Incremented on each discovery call so that a slower, older result is discarded when a
        /// newer call has started.
        /// </summary>
        private int _printerLoadVersion;
        private IReadOnlyList<string> _installed = Array.Empty<string>();
        /// <summary>
        /// Set once the test step has written the wizard's configuration into Settings.Default,
        /// which is when closing without finishing must roll it back.
        /// </summary>
        private bool _applied;
        private bool _finished;
        private bool _testPrinted;

        /// <param name="printTest">Imprime una etiqueta de prueba usando la configuración visible del asistente.</param>
        /// <param name="printers">Lista de impresoras ya descubierta (opcional; si no se pasa se consulta sola).</param>
        internal LabelPrinterWizardWindow(Func<Task> printTest, IReadOnlyList<string>? printers = null)
        {
            InitializeComponent();

            _printTest = printTest;

            // Vista previa transaccional: guardamos lo que había para restaurarlo si el usuario cancela o cierra la ventana.
            _original = LabelPrinterSetup.Capture(Settings.Default);
            // The state starts from the currently stored setup, so a second run of the wizard
            // opens with the previous answers.
            _state = LabelPrinterWizardState.From(LabelPrinterSetup.Read(Settings.Default));

            TxtNoCutTip.Text = "Te recomendamos configurar tu impresora térmica en 'No Cut [No Feed]'. Podés hacerlo desde la configuración de la impresora.";

            Closing += Window_Closing;

            // Preselección del paso 1 (carga en frío, sin disparar el evento de selección).
            if (_state.Type is { } type)
            {
                // Checking the radio raises PrinterType_Checked; the counter makes that handler
                // ignore the change because the state already holds this type.
                _loading++;
                try { TypeRadio(type).IsChecked = true; }
                finally { _loading--; }
            }

            ShowStep(0);

            // A supplied list skips discovery entirely. Otherwise discovery runs after the window
            // has loaded, and LoadPrintersAsync refreshes step 1 if it is showing.
            if (printers != null)
                _installed = printers;
            else
                Loaded += async (_, _) => await LoadPrintersAsync();
        }

        internal bool Completed => _finished;

        /// <summary>
        /// Any type not listed, including A4, maps to the A4 radio button.
        /// </summary>
        private RadioButton TypeRadio(LabelPrinterType type) => type switch
        {
            LabelPrinterType.Roll58 => RadRoll58,
            LabelPrinterType.Roll80 => RadRoll80,
            LabelPrinterType.Zebra => RadZebra,
            LabelPrinterType.Xprinter => RadXprinter,
            _ => RadA4,
        };

        #region Navegación entre pasos

        /// <summary>
        /// Shows exactly one of the four panels. For example, step 2 gives "Paso 3 de 4" and a
        /// progress value of 3. Each step's setup method then reloads its controls from _state, so
        /// going back and forth keeps earlier answers.
        /// </summary>
        private void ShowStep(int step)
        {
            _step = step;
            StepType.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
            StepPrinter.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            StepSize.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            StepTest.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

            TxtStepCounter.Text = $"Paso {step + 1} de {LastStep + 1}";
            PrgSteps.Value = step + 1;
            BtnBack.Visibility = step == 0 ? Visibility.Collapsed : Visibility.Visible;
            BtnNext.Content = step == LastStep ? "Finalizar" : "Siguiente";

            switch (step)
            {
                case 1: EnterPrinterStep(); break;
                case 2: EnterSizeStep(); break;
                case 3: EnterTestStep(); break;
            }

            // Runs after the step setup, because EnterPrinterStep may just have set PrinterName.
            UpdateNext();
        }

        private void UpdateNext()
        {
            // Steps 0 and 1 block Next until a type or a non-blank printer name exists. Steps 2
            // and 3 are always enabled, with the gap checked at click time instead.
            BtnNext.IsEnabled = _step switch
            {
                0 => _state.Type != null,
                1 => !string.IsNullOrWhiteSpace(_state.PrinterName),
                _ => true,
            };
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // The gap text is validated only when leaving step 2 forward; going back skips the
            // check.
            if (_step == 2 && !TryReadGap())
                return;

            if (_step == LastStep)
            {
                Finish();
                return;
            }

            ShowStep(_step + 1);
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            if (_step > 0)
                ShowStep(_step - 1);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        #endregion

        #region Paso 1: tipo de impresora

        private void PrinterType_Checked(object sender, RoutedEventArgs e)
        {
            // Ignores the preselection in the constructor and any radio whose Tag does not parse
            // as a LabelPrinterType.
            if (_loading > 0 || sender is not RadioButton radio)
                return;
            if (!Enum.TryParse(radio.Tag?.ToString(), out LabelPrinterType type))
                return;

            _state.SelectType(type);
            UpdateNext();
        }

        #endregion

        #region Paso 2: impresora

        private async Task LoadPrintersAsync()
        {
            int version = ++_printerLoadVersion;
            var result = await PrinterDiscoveryHelper.GetInstalledPrintersAsync();
            // Drops the result if the window has been unloaded meanwhile or another discovery call
            // has started.
            if (!IsLoaded || version != _printerLoadVersion)
                return;

            _installed = result.Printers;
            TxtPrinterWarning.Text = result.UserMessage ?? string.Empty;
            TxtPrinterWarning.Visibility = string.IsNullOrWhiteSpace(result.UserMessage) ? Visibility.Collapsed : Visibility.Visible;

            if (_step == 1)
                EnterPrinterStep();
        }

        private void EnterPrinterStep()
        {
            // The suggestion depends on the chosen type and the installed list. If nothing is
            // suggested, a previously saved name is kept even when that printer is no longer
            // installed.
            string? choice = _state.Type is { } type ? LabelPrinterSetup.SuggestPrinter(type, _installed, _state.PrinterName) : null;
            if (choice == null && !string.IsNullOrWhiteSpace(_state.PrinterName))
                choice = _state.PrinterName; // Guardada pero ya no instalada: se conserva el nombre.

            _loading++;
            try
            {
                CmbPrinter.Items.Clear();
                foreach (string printer in _installed)
                    CmbPrinter.Items.Add(printer);

                // Matching ignores case. A saved "ZEBRA" with an installed "Zebra" is not inserted
                // twice, and the First below selects the installed spelling.
                if (choice != null && !CmbPrinter.Items.Cast<string>().Any(p => string.Equals(p, choice, StringComparison.OrdinalIgnoreCase)))
                    CmbPrinter.Items.Insert(0, choice);

                CmbPrinter.SelectedItem = choice == null ? null : CmbPrinter.Items.Cast<string>().First(p => string.Equals(p, choice, StringComparison.OrdinalIgnoreCase));
                // Writes back the selected spelling, or an empty string when there is no choice,
                // which keeps Next disabled on step 1.
                _state.PrinterName = CmbPrinter.SelectedItem as string ?? string.Empty;
            }
            finally { _loading--; }
        }

        private void CmbPrinter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading > 0)
                return;
            _state.PrinterName = CmbPrinter.SelectedItem as string ?? string.Empty;
            UpdateNext();
        }

        #endregion

        #region Paso 3: tamaño y calibración

        private void EnterSizeStep()
        {
            bool a4 = _state.Type == LabelPrinterType.A4;
            PnlSizeFields.Visibility = a4 ? Visibility.Collapsed : Visibility.Visible;
            TxtA4Note.Visibility = a4 ? Visibility.Visible : Visibility.Collapsed;
            TxtSizeError.Visibility = Visibility.Collapsed;

            // A4 hides the size fields and keeps no width, height, gap or DPI from this step.
            if (a4 || _state.Type is not { } type)
                return;

            _loading++;
            try
            {
                var sizes = LabelPrinterSetup.CommonSizes(type).ToList();
                var current = new LabelSizeChoice(_state.LabelWidthMm, _state.LabelHeightMm);
                // Contains relies on LabelSizeChoice equality. A stored size absent from the
                // common list is put first so it can still be selected.
                if (!sizes.Contains(current))
                    sizes.Insert(0, current); // El tamaño guardado que no está en la lista sigue disponible.

                CmbSize.ItemsSource = sizes;
                CmbSize.SelectedItem = current;

                TxtGap.Text = _state.GapMm.ToString(CultureInfo.InvariantCulture);
                // A stored 300 selects the second entry; any other value, for example 203, selects
                // the first.
                CmbDpi.SelectedIndex = _state.Dpi == 300 ? 1 : 0;
            }
            finally { _loading--; }
        }

        private void CmbSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading > 0 || CmbSize.SelectedItem is not LabelSizeChoice size)
                return;
            _state.LabelWidthMm = size.WidthMm;
            _state.LabelHeightMm = size.HeightMm;
        }

        private void CmbDpi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading > 0)
                return;
            if (int.TryParse((CmbDpi.SelectedItem as ComboBoxItem)?.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int dpi))
                _state.Dpi = dpi;
        }

        private void TxtGap_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading > 0)
                return;
            // Text that is not a non-negative integer, such as "2.5" or "-1", leaves the previous
            // GapMm in place. TryReadGap then rejects it when Next is clicked.
            if (int.TryParse(TxtGap.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int gap) && gap >= 0)
            {
                _state.GapMm = gap;
                TxtSizeError.Visibility = Visibility.Collapsed;
            }
        }

        private bool TryReadGap()
        {
            if (_state.Type == LabelPrinterType.A4)
                return true; // A4 no tiene espacio entre etiquetas.

            if (int.TryParse(TxtGap.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int gap) && gap >= 0)
            {
                _state.GapMm = gap;
                return true;
            }

            TxtSizeError.Text = "Ingresá el espacio entre etiquetas en milímetros (0 si no hay).";
            TxtSizeError.Visibility = Visibility.Visible;
            return false;
        }

        #endregion

        #region Paso 4: prueba de impresión + calibración

        private void EnterTestStep()
        {
            // A partir de acá la impresión de prueba usa la combinación visible del asistente.
            var config = _state.ToConfig();
            // Only the in-memory settings change here. Nothing is persisted until Finish, and
            // Window_Closing undoes this write if the user cancels.
            LabelPrinterSetup.Apply(Settings.Default, config);
            _applied = true;

            bool raw = LabelPrinterSetup.SupportsCalibration(config.ThermalLanguage);
            TxtRawNote.Visibility = raw ? Visibility.Collapsed : Visibility.Visible;
            // The centring panel appears only for a language that supports calibration and only
            // after at least one test print. Revisiting the step keeps it visible.
            PnlCentered.Visibility = raw && _testPrinted ? Visibility.Visible : Visibility.Collapsed;

            RefreshShift();
        }

        private async void BtnTestPrint_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while printing, so tests cannot overlap. If the callback
            // throws, _testPrinted stays false and the finally re-enables the button.
            BtnTestPrint.IsEnabled = false;
            try
            {
                await _printTest();
                _testPrinted = true;
                BtnTestPrint.Content = "Imprimir otra prueba";
                if (LabelPrinterSetup.SupportsCalibration(Settings.Default.ThermalLanguage))
                    PnlCentered.Visibility = Visibility.Visible;
            }
            finally { BtnTestPrint.IsEnabled = true; }
        }

        private void RefreshShift()
        {
            // The shift is read per printer name from PrintHelpers, not from _state.
            TxtShift.Text = LabelPrinterSetup.FormatShiftMm(Helpers.PrintHelpers.GetHorizontalShiftMm(_state.PrinterName));
        }

        private void Nudge(int direction)
        {
            // The direction is -1 or +1 from the arrow buttons. The new shift is read back
            // afterwards rather than computed here.
            LabelPrinterSetup.NudgeHorizontalShift(_state.PrinterName, direction);
            RefreshShift();
        }

        private void BtnShiftLeft_Click(object sender, RoutedEventArgs e) => Nudge(-1);

        private void BtnShiftRight_Click(object sender, RoutedEventArgs e) => Nudge(1);

        #endregion

        #region Cierre

        private void Finish()
        {
            // Applies again because the settings may have changed since the test step was entered.
            LabelPrinterSetup.Apply(Settings.Default, _state.ToConfig());
            // Recién acá se guardan de verdad los ajustes: al cancelar o cerrar con la X nunca llegan a persistirse.
            UserSettingsSaveHelper.TrySaveFromCaller(reportFailure: true);
            // Set before closing so that Window_Closing skips the restore.
            _finished = true;

            try
            {
                // Setting DialogResult throws InvalidOperationException when the window was not
                // opened with ShowDialog; in that case it is simply closed.
                DialogResult = true;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Nothing to undo if the wizard finished, or if it never reached the test step, since
            // Settings.Default was untouched.
            if (_finished || !_applied)
                return;

            // Cancelado o cerrado con la X: devolvemos la configuración de impresión a su valor original.
            LabelPrinterSetup.Restore(Settings.Default, _original);
            // The save runs here too, so the restored values are persisted.
            UserSettingsSaveHelper.TrySaveFromCaller(reportFailure: true);
        }

        #endregion
    }
}
