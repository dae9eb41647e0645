using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas;

/// <summary>
/// Configuración manual de una impresora de etiquetas: rol, formato del rollo, DPI, modo de
/// impresión, tamaño de etiqueta y ajuste de posición. Todo se persiste en configuraciones y las
/// acciones de impresión se delegan en <see cref="LabelPrinterActions"/>.
/// </summary>
public partial class LabelPrinterSetupWindow : Window
{
    private readonly LabelPrinterActions _actions;

    /// <summary>Impresoras instaladas ya resueltas; null si todavía no están listadas.</summary>
    private IReadOnlyList<string>? _installed;

    /// <summary>
    /// Contador de carga de controles. Distinto de 0 se están aplicando valores desde
    /// configuraciones (o refrescando la ventana desde ellas), así que los eventos no deben
    /// escribir de vuelta. Centralizarlo evita olvidarse del guard en cada handler.
    /// </summary>
    private int _loading;

    /// <summary>Versión de la última carga de impresoras; invalida cargas en vuelo obsoletas.</summary>
    private int _printerLoadVersion;

    /// <param name="printers">
    /// Impresoras instaladas ya resueltas; null para resolverlas en segundo plano mientras la
    /// ventana está abierta.
    /// </param>
    internal LabelPrinterSetupWindow(LabelPrinterActions actions,
        IReadOnlyList<string>? printers = null)
    {
        InitializeComponent();
        _actions = actions;
        _installed = printers;

        // Si se completaron valores por defecto, se persisten.
        if (BarcodePrintSettingsHelper.EnsureInitialized(Settings.Default))
            Save();

        // Constante: no es un valor del programa, sólo una recomendación para el operador.
        TxtNoCutTip.Text = "Te recomendamos configurar tu impresora térmica en 'No Cut [No Feed]'. " +
            "Podés hacerlo desde la configuración de la impresora.";

        LoadFromSettings();

        if (printers != null)
            FillPrinters(printers);
        else
            Loaded += async (_, _) => await LoadPrintersAsync();
    }

    /// <summary>
    /// I/O de configuraciones, tolerante a fallas. Ver
    /// <see cref="UserSettingsSaveHelper.TrySaveFromCaller"/>.
    /// </summary>
    private static void Save() => UserSettingsSaveHelper.TrySaveFromCaller();

    /// <summary>Tamaños de etiqueta del recurso "LabelSizes", en el orden en que se ofrecen.</summary>
    private LabelSize[] LabelSizes => ((IEnumerable<LabelSize>)FindResource("LabelSizes")).ToArray();

    private void LoadFromSettings()
    {
        _loading++;
        try
        {
            // Stored values are applied under the guard so the SelectionChanged and TextChanged
            // handlers do not save them back.
            var config = LabelPrinterSetup.Read(Settings.Default);

            SelectByTag(CmbMedia, config.MediaMode);
            SelectByTag(CmbThermalMode, config.ThermalLanguage);
            // Any DPI other than 203 selects the 300 entry.
            CmbDpi.SelectedIndex = config.Dpi == 203 ? 0 : 1;
            TxtGap.Text = config.GapMm.ToString(CultureInfo.InvariantCulture);

            // Si la medida guardada no coincide con ningún preset, se selecciona el último
            // (custom) y se muestran sus medidas para editarlas.
            var sizes = LabelSizes;
            // A saved size matches a preset only if both width and height are equal; the custom
            // entry is excluded so it never counts as a match even when its dimensions coincide.
            var preset = sizes.FirstOrDefault(s => !s.IsCustom
                && s.Width == config.LabelWidthMm && s.Height == config.LabelHeightMm);
            // This relies on the custom entry being last in the "LabelSizes" resource; reordering
            // the resource would pick a fixed preset for unmatched sizes.
            CmbLabelSize.SelectedItem = preset ?? sizes.Last();
            PnlCustomLabel.Visibility = preset == null ? Visibility.Visible : Visibility.Collapsed;

            if (preset == null)
            {
                TxtCustomLabelWidth.Text = config.LabelWidthMm.ToString(CultureInfo.InvariantCulture);
                TxtCustomLabelHeight.Text = config.LabelHeightMm.ToString(CultureInfo.InvariantCulture);
            }

            SelectPrinter(config.PrinterName);
        }
        finally
        {
            _loading--;
        }

        // These refreshes run after the guard is released, because they only read settings and
        // update the UI; they never write back.
        RefreshModeState();
        RefreshShift();
        // La validación se evalúa con el tamaño guardado en configuraciones.
        ShowSizeError(LabelPrinterSetup.ValidateLabelSize(
            LabelPrinterSetup.Read(Settings.Default).MediaMode,
            Settings.Default.LabelPaperWidth, Settings.Default.LabelPaperHeight));
    }

    /// <summary>
    /// Deja seleccionado el ComboBoxItem cuyo Tag coincide, o el primero si no hay ninguno.
    /// </summary>
    private static void SelectByTag(ComboBox combo, string tag)
    {
        var item = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase));

        // When no tag matches, the first item is selected, so an unknown stored value shows the
        // first option without saving it.
        combo.SelectedItem = item ?? combo.Items[0];
    }

    /// <summary>Tag del ítem seleccionado en un ComboBox de opciones.</summary>
    private static string? SelectedTag(ComboBox combo)
        => (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString();

    private async Task LoadPrintersAsync()
    {
        // La versión descarta la respuesta si hay una carga más reciente.
        var version = ++_printerLoadVersion;
        var result = await PrinterDiscoveryHelper.GetInstalledPrintersAsync();
        // The window may have closed, or a newer load may have started, while awaiting; either way
        // this result is dropped so stale data cannot overwrite the list.
        if (!IsLoaded || version != _printerLoadVersion)
            return;

        _installed = result.Printers;
        FillPrinters(result.Printers, result.UserMessage);
    }

    private void FillPrinters(IReadOnlyList<string> printers, string? warning = null)
    {
        _loading++;
        try
        {
            CmbPrinter.Items.Clear();
            foreach (var printer in printers)
                CmbPrinter.Items.Add(printer);

            SelectPrinter(LabelPrinterSetup.Read(Settings.Default).PrinterName);
        }
        finally
        {
            _loading--;
        }

        CmbPrinter.IsEnabled = CmbPrinter.Items.Count > 0;

        // TxtPrinterWarning es el aviso del resolvedor de impresoras, no un error de guardado.
        TxtPrinterWarning.Text = warning ?? string.Empty;
        TxtPrinterWarning.Visibility = string.IsNullOrWhiteSpace(warning)
            ? Visibility.Collapsed : Visibility.Visible;

        // Las impresoras pueden cargarse después de RefreshModeState: el corrimiento
        // depende de la seleccionada.
        RefreshShift();
    }

    private void SelectPrinter(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            CmbPrinter.SelectedItem = null;
            return;
        }

        var match = CmbPrinter.Items.Cast<string>()
            .FirstOrDefault(printer => string.Equals(printer, name, StringComparison.OrdinalIgnoreCase));

        // Conserva una impresora guardada aunque no esté instalada (apagada, red caída),
        // agregándola al inicio de la lista.
        if (match == null)
        {
            // Inserting the saved name here runs inside a loading guard, so the SelectionChanged
            // this raises does not save the name again.
            CmbPrinter.Items.Insert(0, name);
            match = name;
        }

        CmbPrinter.SelectedItem = match;
    }

    private void CmbPrinter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading > 0 || CmbPrinter.SelectedItem is not string printer)
            return;

        // Only a string selection is saved; clearing the selection leaves the stored printer as it
        // was.
        Settings.Default.BarcodePrinterName = printer;
        Save();
        RefreshShift();
    }

    private void CmbMedia_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading > 0 || SelectedTag(CmbMedia) is not string mode)
            return;

        Settings.Default.BarcodeMediaMode = mode;
        Save();
        RefreshModeState();
        ShowSizeError(LabelPrinterSetup.ValidateLabelSize(
            mode, Settings.Default.LabelPaperWidth, Settings.Default.LabelPaperHeight));
    }

    private void CmbThermalMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading > 0 || SelectedTag(CmbThermalMode) is not string language)
            return;

        Settings.Default.ThermalLanguage = language;
        Save();
        RefreshModeState();
    }

    private void CmbDpi_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A DPI that is unchanged or does not parse is skipped, so re-selecting the same item does
        // not save.
        if (_loading > 0 || !int.TryParse(SelectedTag(CmbDpi), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var dpi) || dpi <= 0
            || Settings.Default.BarcodeDpi == dpi)
            return;

        Settings.Default.BarcodeDpi = dpi;
        Save();
    }

    private void CmbLabelSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Visibility of the custom panel is updated before the loading check, so it also follows
        // selections made while loading from settings.
        var custom = CmbLabelSize.SelectedItem is LabelSize { IsCustom: true };
        PnlCustomLabel.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;

        if (_loading > 0 || CmbLabelSize.SelectedItem is not LabelSize size)
            return;

        if (custom)
            ApplyCustomLabelSize();
        else
            ApplyLabelSize(size.Width, size.Height);
    }

    private void CustomLabelSize_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading > 0 || CmbLabelSize.SelectedItem is not LabelSize { IsCustom: true })
            return;

        ApplyCustomLabelSize();
    }

    /// <summary>
    /// Convierte texto a milímetros enteros, tolerando vacío y cualquier cultura (coma o punto
    /// decimal). Lo que no sea un número o sea negativo se reporta como inválido.
    /// </summary>
    internal static bool TryParseMillimeters(string text, out int millimeters)
    {
        millimeters = 0;

        if (!NumberParsingHelper.TryParseDecimalFlexible(text, out var value)
            || value < 0 || value > int.MaxValue)
            return false;

        // Rounds half away from zero, so 12.5 becomes 13 and 12.4 becomes 12. Values up to
        // int.MaxValue pass the check above, but the rounding can still go one past that range at
        // the very top.
        millimeters = (int)Math.Round(value, MidpointRounding.AwayFromZero);
        return true;
    }

    private void ApplyCustomLabelSize()
    {
        // Return values are ignored: unparsable or empty text becomes 0, and ValidateLabelSize is
        // what rejects it, so nothing invalid gets saved.
        TryParseMillimeters(TxtCustomLabelWidth.Text, out var width);
        TryParseMillimeters(TxtCustomLabelHeight.Text, out var height);
        ApplyLabelSize(width, height);
    }

    private void ApplyLabelSize(int width, int height)
    {
        // La validación se evalúa con el formato guardado en configuraciones.
        var error = LabelPrinterSetup.ValidateLabelSize(
            LabelPrinterSetup.Read(Settings.Default).MediaMode, width, height);

        ShowSizeError(error);
        // While an error is showing, the last valid size stays in settings and the error text is
        // the only sign of the rejected input.
        if (error != null)
            return;

        // Each setter runs only when the value differs, which avoids raising change notifications
        // needlessly; Save still runs every time.
        if (Settings.Default.LabelPaperWidth != width)
            Settings.Default.LabelPaperWidth = width;
        if (Settings.Default.LabelPaperHeight != height)
            Settings.Default.LabelPaperHeight = height;
        Save();
    }

    private void ShowSizeError(string? error)
    {
        TxtSizeError.Text = error ?? string.Empty;
        TxtSizeError.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void TxtGap_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading > 0 || !TryParseMillimeters(TxtGap.Text, out var gap))
            return;

        // TryParseMillimeters already rejects negatives; this clamp keeps the gap non-negative
        // regardless.
        gap = Math.Max(0, gap);
        if (Settings.Default.LabelGap == gap)
            return;

        Settings.Default.LabelGap = gap;
        Save();
    }

    /// <summary>
    /// Refleja en la interfaz el formato y el idioma térmico actuales: en hoja A4 se deshabilita
    /// la elección de idioma y se trata como impresión por el driver de Windows.
    /// </summary>
    private void RefreshModeState()
    {
        var config = LabelPrinterSetup.Read(Settings.Default);
        var language = config.ThermalLanguage;
        var sheet = config.MediaMode == "A4";

        CmbThermalMode.IsEnabled = !sheet;
        CmbThermalMode.ToolTip = sheet
            ? "En hoja A4 siempre se imprime con el driver de Windows."
            : null;

        // On A4 the saved thermal language is ignored for display; it is only overridden here, not
        // in settings.
        if (sheet)
            language = "None";

        // Only languages that support calibration hide the command panel and the calibration note;
        // the Windows-driver mode shows both.
        var thermal = LabelPrinterSetup.SupportsCalibration(language);

        PnlCommands.Visibility = thermal ? Visibility.Collapsed : Visibility.Visible;
        BtnZplPreview.Visibility = string.Equals(language, "ZPL", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        TxtCalibrationNote.Visibility = thermal ? Visibility.Collapsed : Visibility.Visible;

        RefreshShift();
    }

    private void RefreshShift()
    {
        var config = LabelPrinterSetup.Read(Settings.Default);
        var selected = !string.IsNullOrWhiteSpace(config.PrinterName);
        var sheet = config.MediaMode == "A4";

        // The shift is editable only with a selected printer, roll media and a calibratable
        // language.
        PnlCalibration.IsEnabled = selected && !sheet
            && LabelPrinterSetup.SupportsCalibration(config.ThermalLanguage);
        PnlCalibration.ToolTip = sheet
            ? "En hoja A4 cada etiqueta se ubica por su grilla: el corrimiento es sólo para el rollo."
            : null;
        // The shift is stored per printer name, so changing the printer changes the value shown.
        TxtShift.Text = selected
            ? LabelPrinterSetup.FormatShiftMm(PrintHelpers.GetHorizontalShiftMm(config.PrinterName))
            : "—";
    }

    private void Nudge(int direction)
    {
        var printer = LabelPrinterSetup.Read(Settings.Default).PrinterName;
        // Without a saved printer there is nowhere to store the shift, so the nudge is ignored.
        if (string.IsNullOrWhiteSpace(printer))
            return;

        LabelPrinterSetup.NudgeHorizontalShift(printer, direction);
        Save();
        RefreshShift();
    }

    private void BtnShiftLeft_Click(object sender, RoutedEventArgs e) => Nudge(-1);

    private void BtnShiftRight_Click(object sender, RoutedEventArgs e) => Nudge(1);

    private async void BtnTestPrint_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while printing so repeated clicks cannot queue overlapping test prints; the
        // finally re-enables it even if printing throws.
        BtnTestPrint.IsEnabled = false;
        try
        {
            await _actions.PrintTest();
        }
        finally
        {
            BtnTestPrint.IsEnabled = true;
        }
    }

    private void BtnCopyThermal_Click(object sender, RoutedEventArgs e) => _actions.CopyCommands();

    private async void BtnZplPreview_Click(object sender, RoutedEventArgs e)
    {
        BtnZplPreview.IsEnabled = false;
        try
        {
            await _actions.PreviewZpl(this);
        }
        finally
        {
            BtnZplPreview.IsEnabled = true;
        }
    }

    /// <summary>
    /// El asistente toca las mismas configuraciones; si se cierra aceptado se vuelven a
    /// leer en este ComboBox y en los controles de formato.
    /// </summary>
    private void BtnWizard_Click(object sender, RoutedEventArgs e)
    {
        // The wizard receives the same printer list, which is null if the list has not resolved
        // yet.
        var wizard = new LabelPrinterWizardWindow(_actions.PrintTest, _installed) { Owner = this };
        if (wizard.ShowDialog() != true)
            return;

        // After the wizard, settings are reloaded first, and the printer list is then rebuilt with
        // the new saved name; if no list is available yet, the pending background load fills it
        // later.
        LoadFromSettings();
        if (_installed != null)
            FillPrinters(_installed);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
