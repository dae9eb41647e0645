/*
 * Lets the user set up a serial-port scale and the rules for reading scale-printed EAN-13 labels,
 * with every value stored in Settings.Default. The constructor resolves services, fills the
 * preset, label-profile and port lists, copies the stored settings into the controls and only then
 * hooks the label auto-save handlers. Scale settings are written only by Guardar_Click and
 * Restablecer_Click. Label settings are also written by a 450 ms debounced timer whenever a label
 * control changes. Probar_Click reads the scale once and appends a diagnostic block to a text log,
 * and ProbarEtiqueta_Click parses a typed barcode without saving anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas;

public partial class ConfigurarBalanzaControl : UserControl
{
/// <summary>
/// Required services; resolution fails at construction if they are not registered.
/// </summary>
private readonly ScalePresetService _presetService;
private readonly ScaleService _scaleService;
/// <summary>
/// Optional services; the constructor creates plain instances when the container lacks them.
/// </summary>
private readonly ScaleLabelBarcodeProfileService _scaleLabelBarcodeProfileService;
private readonly ScaleLabelBarcodeParser _scaleLabelBarcodeParser;
/// <summary>
/// Debounce timer for the label auto-save; each change restarts it, so a save runs 450 ms after the
/// last change.
/// </summary>
private readonly DispatcherTimer _etiquetaAutoSaveTimer;
/// <summary>
/// Raised while CargarConfiguracionEtiquetas fills the label controls, so those programmatic
/// changes do not schedule an auto-save.
/// </summary>
private bool _suppressEtiquetaAutoSave;
/// <summary>
/// Item source of cmbEtiquetaPerfil: the service profiles followed by the custom placeholder.
/// </summary>
private readonly List<ScaleLabelBarcodeProfile> _labelProfiles = new();
/// <summary>
/// Item source of cmbPreset, with _customPreset always at index 0.
/// </summary>
private readonly List<ScalePreset> _presets = new();
/// <summary>
/// The Kretz value type in effect before the latest combo change.
/// AjustarDecimalesKretzSugeridosSiCorresponde compares against it to tell whether the decimals box
/// still holds the old type's default.
/// </summary>
private string _lastKretzValueType = "Amount";
/// <summary>
/// Fallback preset: used when the stored preset id matches no preset or nothing is selected, and
/// its Id is what opens the advanced panel.
/// </summary>
private readonly ScalePreset _customPreset = new()
{
    Id = "custom",
    Brand = "Personalizado",
    Model = "",
    Protocol = "KretzAscii",
    Mode = "Request",
    BaudRate = 9600,
    DataBits = 8,
    Parity = "None",
    StopBits = "One",
    RequestCommand = "",
    ReadTimeoutMs = 1200,
    WeightDecimals = 0,
    StableDebounceMs = 300
};

/// <summary>
/// Order matters: the item sources must exist before CargarConfiguracion selects items in them.
/// </summary>
public ConfigurarBalanzaControl()
{
    InitializeComponent();
    _presetService = App.ServiceProvider.GetRequiredService<ScalePresetService>();
    _scaleService = App.ServiceProvider.GetRequiredService<ScaleService>();
    // The label services fall back to direct construction rather than throwing like the scale
    // services.
    _scaleLabelBarcodeProfileService = App.ServiceProvider.GetService<ScaleLabelBarcodeProfileService>() ?? new ScaleLabelBarcodeProfileService();
    _scaleLabelBarcodeParser = App.ServiceProvider.GetService<ScaleLabelBarcodeParser>() ?? new ScaleLabelBarcodeParser();
    _etiquetaAutoSaveTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromMilliseconds(450)
    };
    _etiquetaAutoSaveTimer.Tick += EtiquetaAutoSaveTimer_Tick;

    // Keeps the port combo in step when ScalePortName changes elsewhere. The handler is removed on
    // Unloaded because Settings.Default outlives this control.
    Settings.Default.PropertyChanged += Settings_PropertyChanged;
    Unloaded += (_, _) =>
    {
        Settings.Default.PropertyChanged -= Settings_PropertyChanged;
        // Stopping the timer on unload drops any pending label auto-save tick.
        _etiquetaAutoSaveTimer.Stop();
    };

    CargarPresets();
    CargarPerfilesEtiqueta();
    CargarPuertos();
    CargarConfiguracion();
    // Hooked last, so loading the stored label values cannot fire these handlers.
    HookEtiquetaAutoSaveEvents();
}

/// <summary>
/// Rebuilds the preset list with the custom preset first. Clearing first means repeated calls never
/// duplicate entries.
/// </summary>
private void CargarPresets()
{
    _presets.Clear();
    _presets.Add(_customPreset);
    _presets.AddRange(_presetService.GetPresets());
    cmbPreset.ItemsSource = _presets;
}

/// <summary>
/// The custom placeholder goes last, so the first-enabled fallback in CargarConfiguracionEtiquetas
/// prefers a real profile.
/// </summary>
private void CargarPerfilesEtiqueta()
{
    _labelProfiles.Clear();
    _labelProfiles.AddRange(_scaleLabelBarcodeProfileService.GetProfiles());
    _labelProfiles.Add(ScaleLabelBarcodeRuntimeHelper.CreateCustomProfilePlaceholder());
    cmbEtiquetaPerfil.ItemsSource = _labelProfiles;
}

/// <summary>
/// Selects the stored port with a case-insensitive match, or the first port if it is missing. With
/// no ports the combo stays empty, and BuildConfigFromUi then yields an empty port name.
/// </summary>
private void CargarPuertos()
{
    var items = BuildPortItems();
    cmbPuerto.ItemsSource = items;
    if (items.Count > 0)
    {
        var saved = Settings.Default.ScalePortName ?? string.Empty;
        var selected = items.FirstOrDefault(p => string.Equals(p.PortName, saved, StringComparison.OrdinalIgnoreCase));
        if (selected is not null)
            cmbPuerto.SelectedItem = selected;
        else
            cmbPuerto.SelectedIndex = 0;
    }
}

/// <summary>
/// Restores the scale section from Settings.Default. The preset is selected first so
/// AplicarPresetAUi can fall back to its values.
/// </summary>
private void CargarConfiguracion()
{
    chkHabilitar.IsChecked = Settings.Default.ScaleEnabled;

    var presetId = Settings.Default.ScalePresetId ?? string.Empty;
    // An empty or unknown stored id selects the custom preset.
    var selectedPreset = _presets.FirstOrDefault(p => string.Equals(p.Id, presetId, StringComparison.OrdinalIgnoreCase))
                         ?? _customPreset;
    cmbPreset.SelectedItem = selectedPreset;

    // Re-applies the stored port if it exists in the current list; otherwise the choice made by
    // CargarPuertos stays.
    if (!string.IsNullOrWhiteSpace(Settings.Default.ScalePortName) && cmbPuerto.ItemsSource is IEnumerable<PortItem> items)
    {
        var item = items.FirstOrDefault(p => string.Equals(p.PortName, Settings.Default.ScalePortName, StringComparison.OrdinalIgnoreCase));
        if (item is not null)
            cmbPuerto.SelectedItem = item;
    }

    // Overrides on: the UI shows what was saved, not the preset's factory values.
    AplicarPresetAUi(selectedPreset, usarOverrides: true);
    CargarConfiguracionEtiquetas();
}

/// <summary>
/// Loads every label control from Settings.Default, passing the enum-like strings through the
/// runtime helper's normalizers.
/// </summary>
private void CargarConfiguracionEtiquetas()
{
    _suppressEtiquetaAutoSave = true;
    chkEtiquetaHabilitar.IsChecked = Settings.Default.ScaleLabelBarcodeEnabled;

    var profileId = Settings.Default.ScaleLabelBarcodeProfileId ?? string.Empty;
    var selected = _labelProfiles.FirstOrDefault(p => string.Equals(p.Id, profileId, StringComparison.OrdinalIgnoreCase));
    if (selected is null)
    {
        // Unknown stored profile: take the first enabled profile, else the first of any.
        selected = _labelProfiles.FirstOrDefault(p => p.Enabled) ?? _labelProfiles.FirstOrDefault();
    }

    if (selected is not null)
        cmbEtiquetaPerfil.SelectedItem = selected;
    else
        cmbEtiquetaPerfil.SelectedItem = null;

    cmbEtiquetaSinMatchAccion.SelectedValue = ScaleLabelBarcodeRuntimeHelper.NormalizeNoMatchAction(Settings.Default.ScaleLabelBarcodeNoMatchAction);
    chkEtiquetaIgnorarChecksum.IsChecked = Settings.Default.ScaleLabelBarcodeIgnoreInvalidChecksum;
    cmbEtiquetaKretzValor.SelectedValue = ScaleLabelBarcodeRuntimeHelper.NormalizeKretzValueType(Settings.Default.ScaleLabelKretzValueType);
    // The decimals shown depend on both the stored decimals and the stored value type, as resolved
    // by the helper.
    txtEtiquetaKretzDecimals.Text = ScaleLabelBarcodeRuntimeHelper.NormalizeKretzValueDecimals(Settings.Default.ScaleLabelKretzValueDecimals, Settings.Default.ScaleLabelKretzValueType).ToString(CultureInfo.InvariantCulture);
    txtEtiquetaCustomPrefijos.Text = Settings.Default.ScaleLabelCustomPrefixes ?? string.Empty;
    // Clamps the displayed lengths to at least 1 and the decimals to at least 0, so a stored 0
    // length shows as "1".
    txtEtiquetaCustomPluLen.Text = Math.Max(1, Settings.Default.ScaleLabelCustomPluLength).ToString(CultureInfo.InvariantCulture);
    txtEtiquetaCustomValueLen.Text = Math.Max(1, Settings.Default.ScaleLabelCustomValueLength).ToString(CultureInfo.InvariantCulture);
    txtEtiquetaCustomDecimals.Text = Math.Max(0, Settings.Default.ScaleLabelCustomValueDecimals).ToString(CultureInfo.InvariantCulture);
    cmbEtiquetaCustomValueType.SelectedValue = ScaleLabelBarcodeRuntimeHelper.NormalizeCustomValueType(Settings.Default.ScaleLabelCustomValueType);
    // Seeds the last-type tracker from the normalized combo value. The first Kretz type change
    // then compares against what was loaded.
    _lastKretzValueType = cmbEtiquetaKretzValor.SelectedValue?.ToString() ?? "Amount";
    txtEtiquetaResultado.Text = "Sin prueba.";
    ActualizarEstadoControlesEtiquetas();
    // Cleared only after ActualizarEstadoControlesEtiquetas so its own changes stay suppressed
    // too.
    _suppressEtiquetaAutoSave = false;
}

/// <summary>
/// With usarOverrides, mode and protocol come from Settings only when non-blank, while every other
/// field comes from Settings unconditionally. Without it, all fields come from the preset and
/// "require stable" is forced on.
/// </summary>
private void AplicarPresetAUi(ScalePreset preset, bool usarOverrides)
{
    var mode = usarOverrides && !string.IsNullOrWhiteSpace(Settings.Default.ScaleMode)
        ? Settings.Default.ScaleMode
        : preset.Mode;
    var protocol = usarOverrides && !string.IsNullOrWhiteSpace(Settings.Default.ScaleProtocol)
        ? Settings.Default.ScaleProtocol
        : preset.Protocol;

    txtBaudRate.Text = (usarOverrides ? Settings.Default.ScaleBaudRate : preset.BaudRate)
        .ToString(CultureInfo.InvariantCulture);
    txtDataBits.Text = (usarOverrides ? Settings.Default.ScaleDataBits : preset.DataBits)
        .ToString(CultureInfo.InvariantCulture);
    cmbParidad.SelectedValue = usarOverrides ? Settings.Default.ScaleParity : preset.Parity;
    cmbStopBits.SelectedValue = usarOverrides ? Settings.Default.ScaleStopBits : preset.StopBits;
    cmbModo.SelectedValue = mode;
    cmbProtocolo.SelectedValue = protocol;
    // The ?? binds only to the preset branch; the stored command is shown as it is.
    txtComando.Text = usarOverrides ? Settings.Default.ScaleRequestCommand : preset.RequestCommand ?? string.Empty;
    txtTimeout.Text = (usarOverrides ? Settings.Default.ScaleReadTimeoutMs : preset.ReadTimeoutMs)
        .ToString(CultureInfo.InvariantCulture);
    // A preset with no WeightDecimals shows 0.
    var decimales = usarOverrides ? Settings.Default.ScaleWeightDecimals : preset.WeightDecimals ?? 0;
    txtDecimales.Text = decimales.ToString(CultureInfo.InvariantCulture);
    chkEstable.IsChecked = usarOverrides ? Settings.Default.ScaleRequireStable : true;
    txtDebounce.Text = (usarOverrides ? Settings.Default.ScaleStableDebounceMs : preset.StableDebounceMs)
        .ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Finds the item whose Tag matches value case-insensitively. A blank value or no match returns the
/// first ComboBoxItem, or null if there is none.
/// </summary>
private static ComboBoxItem? FindComboItem(ComboBox combo, string? value)
{
    if (string.IsNullOrWhiteSpace(value))
        return combo.Items.OfType<ComboBoxItem>().FirstOrDefault();

    return combo.Items.OfType<ComboBoxItem>()
               .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
           ?? combo.Items.OfType<ComboBoxItem>().FirstOrDefault();
}

/// <summary>
/// Builds a ScaleConfig from the controls, with the selected preset (or the custom one) as the
/// source of fallbacks.
/// </summary>
private ScaleConfig BuildConfigFromUi()
{
    var preset = cmbPreset.SelectedItem as ScalePreset ?? _customPreset;
    var portName = (cmbPuerto.SelectedItem as PortItem)?.PortName ?? string.Empty;

    // Failed parses leave 0, which the non-positive checks below turn into preset values. For
    // example, baud "abc" with the custom preset becomes 9600.
    int.TryParse(txtBaudRate.Text, out var baud);
    int.TryParse(txtDataBits.Text, out var dataBits);
    int.TryParse(txtTimeout.Text, out var timeout);
    int.TryParse(txtDecimales.Text, out var decimals);
    int.TryParse(txtDebounce.Text, out var debounce);

    // Unselected combos take the preset's values.
    var protocol = cmbProtocolo.SelectedValue?.ToString() ?? preset.Protocol;
    var mode = cmbModo.SelectedValue?.ToString() ?? preset.Mode;
    var request = txtComando.Text?.Trim() ?? string.Empty;

    // Decimals: a blank box keeps the preset value, which may be null and is then logged as
    // "auto". Non-numeric or negative text becomes 0 through TryParse and Math.Max.
    return new ScaleConfig
    {
        Enabled = chkHabilitar.IsChecked == true,
        PresetId = preset.Id,
        PortName = portName,
        Protocol = protocol,
        Mode = mode,
        BaudRate = baud > 0 ? baud : preset.BaudRate,
        DataBits = dataBits > 0 ? dataBits : preset.DataBits,
        Parity = cmbParidad.SelectedValue?.ToString() ?? preset.Parity,
        StopBits = cmbStopBits.SelectedValue?.ToString() ?? preset.StopBits,
        RequestCommand = request,
        ReadTimeoutMs = timeout > 0 ? timeout : preset.ReadTimeoutMs,
        WeightDecimals = string.IsNullOrWhiteSpace(txtDecimales.Text)
            ? preset.WeightDecimals
            : Math.Max(0, decimals),
        RequireStable = chkEstable.IsChecked == true,
        StableDebounceMs = debounce > 0 ? debounce : preset.StableDebounceMs
    };
}

/// <summary>
/// Runs one detailed read with the on-screen settings, so nothing has to be saved before testing.
/// The log file is written whatever the outcome.
/// </summary>
private async void Probar_Click(object sender, RoutedEventArgs e)
{
    var config = BuildConfigFromUi();
    if (!ValidarConfig(config))
        return;

    // Clears the previous results before the await so stale values are not shown while reading.
    txtEstado.Text = "Estado: leyendo...";
    txtPeso.Text = "Peso: --";
    txtRaw.Text = "Trama: --";

    ScaleReading? lectura = null;
    ScaleReadResult? lecturaResultado = null;
    try
    {
        lecturaResultado = await _scaleService.ReadWeightDetailedAsync(config);
        lectura = lecturaResultado.Reading;
    }
    catch (Exception ex)
    {
        // Only exceptions reach here, so lectura is still null and the exception message is logged
        // as the error.
        WriteScaleLog(config, lectura, ex.Message);
        txtEstado.Text = "Estado: error al leer";
        AppLog.Error("Balanza", "ProbarBalanza", "Error al leer balanza.", ex, "FALLA", extra: new Dictionary<string, string>
        {
            ["Puerto"] = config.PortName
        });
        return;
    }

    // Logs the status text only when no reading came back; a successful read is logged without an
    // error line.
    WriteScaleLog(config, lectura, lectura is null ? ScaleReadMessages.Status(lecturaResultado, config) : null);

    // A null reading is a handled failure, and ScaleReadMessages turns its Failure into the status
    // shown.
    if (lectura is null)
    {
        txtEstado.Text = $"Estado: {ScaleReadMessages.Describe(lecturaResultado, config)}";
        AppLog.Advertencia("Balanza", "ProbarBalanza", "Sin respuesta de balanza.", "FALLA", extra: new Dictionary<string, string>
        {
            ["Puerto"] = config.PortName,
            ["Motivo"] = lecturaResultado.Failure.ToString()
        });
        return;
    }

    // Shows "inestable" only when stability is required; the weight and raw frame are still
    // displayed.
    if (config.RequireStable && !lectura.IsStable)
        txtEstado.Text = "Estado: inestable";
    else
        txtEstado.Text = $"Estado: {lectura.Status}";

    txtPeso.Text = $"Peso: {PesoHelper.Format(lectura.WeightKg, true, true)}";
    txtRaw.Text = $"Trama: {lectura.Raw}";

    AppLog.Info("Balanza", "ProbarBalanza", "Lectura de balanza exitosa.", "OK", extra: new Dictionary<string, string>
    {
        ["Puerto"] = config.PortName,
        ["Peso"] = lectura.WeightKg.ToString(CultureInfo.InvariantCulture),
        ["Estable"] = lectura.IsStable ? "SI" : "NO"
    });
}

/// <summary>
/// Appends one block of diagnostics to a text file in a folder under local application data,
/// creating the folder if needed. Any exception is swallowed so a logging problem never disturbs
/// the scale test.
/// </summary>
private void WriteScaleLog(ScaleConfig config, ScaleReading? lectura, string? error)
{
    try
    {
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = Path.Combine(baseDir, "JalraFen", "PRIRATO");
        Directory.CreateDirectory(folder);
        var logPath = Path.Combine(folder, "balanza_log.txt");

        // Version, OS and architecture are included so a log file sent alone shows the
        // environment.
        var appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "N/A";
        var osDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        var osArch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        // Ports available at the moment of logging, which may differ from the combo list if
        // devices changed.
        var ports = string.Join(", ", SerialPort.GetPortNames());
        var lines = new List<string>
        {
            "----",
            $"Fecha: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            $"Version app: {appVersion}",
            $"SO: {osDescription} ({osArch})",
            $"Puerto: {config.PortName}",
            $"Protocolo: {config.Protocol}",
            $"Modo: {config.Mode}",
            $"Baudios: {config.BaudRate}",
            $"Bits de datos: {config.DataBits}",
            $"Paridad: {config.Parity}",
            $"Bits de stop: {config.StopBits}",
            $"Comando: {config.RequestCommand}",
            $"Comando (hex): {FormatHex(ScaleService.BuildRequestBytes(config.RequestCommand ?? string.Empty))}",
            $"Timeout: {config.ReadTimeoutMs}",
            $"Decimales: {config.WeightDecimals?.ToString() ?? "auto"}",
            $"Requiere estable: {config.RequireStable}",
            $"Debounce: {config.StableDebounceMs}",
            $"Puertos disponibles: {ports}"
        };

        if (!string.IsNullOrWhiteSpace(error))
            lines.Add($"Error: {error}");

        if (lectura is not null)
        {
            lines.Add($"Peso: {lectura.WeightKg}");
            lines.Add($"Estable: {lectura.IsStable}");
            lines.Add($"Estado: {lectura.Status}");
            lines.Add($"Trama: {lectura.Raw}");
            // Encoding.ASCII turns any non-ASCII character into '?', so the hex line shows only
            // what ASCII can represent.
            lines.Add($"Trama (hex): {FormatHex(System.Text.Encoding.ASCII.GetBytes(lectura.Raw))}");
        }

        // Frames kept by ScaleService, which may include ones from earlier reads; each is written
        // as text and as hex.
        var frames = _scaleService.GetRecentFrames();
        if (frames.Count > 0)
        {
            lines.Add("Tramas recientes:");
            foreach (var frame in frames)
            {
                lines.Add(frame);
                lines.Add(FormatHex(System.Text.Encoding.ASCII.GetBytes(frame)));
            }
        }

        File.AppendAllLines(logPath, lines);
    }
    catch
    {
        // ignorar errores de log
    }
}

/// <summary>
/// BitConverter gives dash-separated pairs, so bytes 0x02, 0x41 become "02-41". An empty array
/// becomes "(vacio)" so the log line is never blank.
/// </summary>
private static string FormatHex(byte[] bytes)
{
    if (bytes.Length == 0)
        return "(vacio)";
    return BitConverter.ToString(bytes);
}

/// <summary>
/// Combines the scale config with the label settings. The label settings are read from
/// Settings.Default, not the controls, so the log shows what is stored.
/// </summary>
private static Dictionary<string, string> BuildConfigLogExtra(ScaleConfig config, ScalePreset? preset)
{
    var extra = new Dictionary<string, string>
    {
        ["Habilitada"] = config.Enabled ? "SI" : "NO",
        ["Preset"] = config.PresetId,
        ["Puerto"] = config.PortName,
        ["Protocolo"] = config.Protocol,
        ["Modo"] = config.Mode,
        ["Baudios"] = config.BaudRate.ToString(CultureInfo.InvariantCulture),
        ["DataBits"] = config.DataBits.ToString(CultureInfo.InvariantCulture),
        ["Paridad"] = config.Parity,
        ["StopBits"] = config.StopBits,
        ["Comando"] = config.RequestCommand,
        ["TimeoutMs"] = config.ReadTimeoutMs.ToString(CultureInfo.InvariantCulture),
        ["Decimales"] = config.WeightDecimals?.ToString(CultureInfo.InvariantCulture) ?? "auto",
        ["RequiereEstable"] = config.RequireStable ? "SI" : "NO",
        ["DebounceMs"] = config.StableDebounceMs.ToString(CultureInfo.InvariantCulture),
        ["EtiquetaEAN13"] = Settings.Default.ScaleLabelBarcodeEnabled ? "SI" : "NO",
        ["PerfilEtiqueta"] = Settings.Default.ScaleLabelBarcodeProfileId,
        ["EtiquetaSinMatch"] = ScaleLabelBarcodeRuntimeHelper.NormalizeNoMatchAction(Settings.Default.ScaleLabelBarcodeNoMatchAction),
        ["IgnorarChecksum"] = Settings.Default.ScaleLabelBarcodeIgnoreInvalidChecksum ? "SI" : "NO",
        ["KretzValor"] = ScaleLabelBarcodeRuntimeHelper.NormalizeKretzValueType(Settings.Default.ScaleLabelKretzValueType),
        ["KretzDecimales"] = ScaleLabelBarcodeRuntimeHelper.NormalizeKretzValueDecimals(Settings.Default.ScaleLabelKretzValueDecimals, Settings.Default.ScaleLabelKretzValueType).ToString(CultureInfo.InvariantCulture),
        ["CustomPrefijos"] = Settings.Default.ScaleLabelCustomPrefixes,
        ["CustomPluLen"] = Settings.Default.ScaleLabelCustomPluLength.ToString(CultureInfo.InvariantCulture),
        ["CustomValueLen"] = Settings.Default.ScaleLabelCustomValueLength.ToString(CultureInfo.InvariantCulture),
        ["CustomDecimals"] = Settings.Default.ScaleLabelCustomValueDecimals.ToString(CultureInfo.InvariantCulture),
        ["CustomValor"] = ScaleLabelBarcodeRuntimeHelper.NormalizeCustomValueType(Settings.Default.ScaleLabelCustomValueType)
    };

    // The preset's display name is added only when there is one; the id is always present.
    if (preset != null && !string.IsNullOrWhiteSpace(preset.DisplayName))
        extra["PresetNombre"] = preset.DisplayName;

    return extra;
}

/// <summary>
/// Order: validate, write the scale config into Settings, write and validate the label settings,
/// then persist. A label validation failure returns before persisting and shows its own message.
/// </summary>
private void Guardar_Click(object sender, RoutedEventArgs e)
{
    var config = BuildConfigFromUi();
    if (!ValidarConfig(config))
        return;

    ScaleConfigHelper.ApplyToSettings(config);
    if (!TryStoreEtiquetaSettings(showValidationMessage: true))
        return;
    var preset = cmbPreset.SelectedItem as ScalePreset;
    try
    {
        // Persist errors are caught here so the user sees a message and the log records the full
        // config.
        UserSettingsSaveHelper.TrySaveFromCaller();
    }
    catch (Exception ex)
    {
        CustomMessageBox.Show($"No se pudo guardar la configuracion. {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        AppLog.Error("Balanza", "GuardarConfiguracion", "Error al guardar configuracion de balanza.", ex, "FALLA", extra: BuildConfigLogExtra(config, preset));
        return;
    }

    CustomMessageBox.Show("Configuracion de balanza guardada.", "Balanza", MessageBoxButton.OK, MessageBoxImage.Information);
    AppLog.Info("Balanza", "GuardarConfiguracion", "Configuracion de balanza guardada.", "OK", extra: BuildConfigLogExtra(config, preset));
}

/// <summary>
/// A disabled config passes every check, so it can be saved with no port. The checks run in order
/// (port, protocol, baud and data bits) and stop at the first failure.
/// </summary>
private bool ValidarConfig(ScaleConfig config)
{
    if (!config.Enabled)
        return true;

    if (string.IsNullOrWhiteSpace(config.PortName))
    {
        CustomMessageBox.Show("Selecciona un puerto COM.", "Balanza", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    if (string.IsNullOrWhiteSpace(config.Protocol))
    {
        CustomMessageBox.Show("Selecciona un protocolo.", "Balanza", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    // BuildConfigFromUi already swaps non-positive entries for preset values, so this triggers
    // only when the preset itself has a non-positive value.
    if (config.BaudRate <= 0 || config.DataBits <= 0)
    {
        CustomMessageBox.Show("Configura un baudrate y data bits validos.", "Balanza", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    return true;
}

/// <summary>
/// The enable checkbox gates every label control. The Kretz and custom panels are shown by profile
/// type alone, but their inputs are editable only when labels are enabled as well.
/// </summary>
private void ActualizarEstadoControlesEtiquetas()
{
    var enabled = chkEtiquetaHabilitar.IsChecked == true;
    cmbEtiquetaPerfil.IsEnabled = enabled;
    cmbEtiquetaSinMatchAccion.IsEnabled = enabled;
    chkEtiquetaIgnorarChecksum.IsEnabled = enabled;
    txtEtiquetaCodigoPrueba.IsEnabled = enabled;

    var selected = cmbEtiquetaPerfil.SelectedItem as ScaleLabelBarcodeProfile;
    // Kretz-ness and custom-ness are decided by the runtime helper, not by comparing ids here.
    var isKretz = selected is not null && ScaleLabelBarcodeRuntimeHelper.IsKretzProfile(selected);
    panelEtiquetaKretzValor.Visibility = isKretz ? Visibility.Visible : Visibility.Collapsed;
    cmbEtiquetaKretzValor.IsEnabled = enabled && isKretz;
    txtEtiquetaKretzDecimals.IsEnabled = enabled && isKretz;

    var isCustom = selected is not null && ScaleLabelBarcodeRuntimeHelper.IsCustomProfile(selected);
    panelEtiquetaPersonalizada.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;
    txtEtiquetaCustomPrefijos.IsEnabled = enabled && isCustom;
    txtEtiquetaCustomPluLen.IsEnabled = enabled && isCustom;
    txtEtiquetaCustomValueLen.IsEnabled = enabled && isCustom;
    txtEtiquetaCustomDecimals.IsEnabled = enabled && isCustom;
    cmbEtiquetaCustomValueType.IsEnabled = enabled && isCustom;
}

private void ChkEtiquetaHabilitar_CheckedChanged(object sender, RoutedEventArgs e)
{
    ActualizarEstadoControlesEtiquetas();
    ProgramarAutoGuardadoEtiquetas();
}

private void CmbEtiquetaPerfil_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
    ActualizarEstadoControlesEtiquetas();
    ProgramarAutoGuardadoEtiquetas();
}

/// <summary>
/// Tests the typed barcode against the on-screen profile without saving, first strictly and then
/// with the checksum relaxed.
/// </summary>
private void ProbarEtiqueta_Click(object sender, RoutedEventArgs e)
{
    var barcode = txtEtiquetaCodigoPrueba.Text?.Trim() ?? string.Empty;
    if (string.IsNullOrWhiteSpace(barcode))
    {
        txtEtiquetaResultado.Text = "Ingresá un EAN-13 para probar.";
        return;
    }

    var profile = cmbEtiquetaPerfil.SelectedItem as ScaleLabelBarcodeProfile;
    if (profile is null)
    {
        txtEtiquetaResultado.Text = "Seleccioná un perfil de etiquetas.";
        return;
    }

    // Si es el perfil personalizado, tomamos los campos de pantalla y
    // construimos un perfil al vuelo para la prueba.
    if (ScaleLabelBarcodeRuntimeHelper.IsCustomProfile(profile))
    {
        var prefixes = txtEtiquetaCustomPrefijos.Text;
        // Preview-only defaults (5, 5, 3) stand in for invalid boxes. The save path instead
        // rejects invalid boxes.
        var pluLen = ParsePositiveIntOrDefault(txtEtiquetaCustomPluLen.Text, 5);
        var valueLen = ParsePositiveIntOrDefault(txtEtiquetaCustomValueLen.Text, 5);
        var decimals = ParseNonNegativeIntOrDefault(txtEtiquetaCustomDecimals.Text, 3);
        var valueType = cmbEtiquetaCustomValueType.SelectedValue?.ToString();
        // On success, profile is replaced by the built custom profile, which the parses below use.
        if (!ScaleLabelBarcodeRuntimeHelper.TryBuildCustomProfile(prefixes, pluLen, valueLen, decimals, valueType, out profile, out var customError))
        {
            txtEtiquetaResultado.Text = customError ?? "Configuración personalizada inválida.";
            return;
        }
    }

    var ignorarChecksum = chkEtiquetaIgnorarChecksum.IsChecked == true;

    // A strict parse success shows the result with the on-screen Kretz overrides applied.
    if (_scaleLabelBarcodeParser.TryParse(barcode, profile, out var result))
    {
        result = AplicarOverridesEtiquetaParaPreview(profile, result);
        txtEtiquetaResultado.Text = FormatearResultadoEtiqueta(result);
        return;
    }

    // The true argument relaxes the checksum check. Success here means the structure matches and
    // only the check digit is wrong; the result is shown only if the user chose to ignore
    // checksums.
    if (_scaleLabelBarcodeParser.TryParse(barcode, profile, out var resultWithInvalidChecksum, true))
    {
        resultWithInvalidChecksum = AplicarOverridesEtiquetaParaPreview(profile, resultWithInvalidChecksum);
        txtEtiquetaResultado.Text = ignorarChecksum
            ? FormatearResultadoEtiqueta(resultWithInvalidChecksum, checksumIgnored: true)
            : "La estructura coincide con el perfil activo, pero el dígito de control EAN-13 es inválido.";
        return;
    }

    txtEtiquetaResultado.Text = "No coincide con ninguna regla del perfil activo.";
}

/// <summary>
/// Amount shows up to two decimals and Quantity up to three, so 12.5 is "12.5" and 3 is "3";
/// missing values show "-".
/// </summary>
private static string FormatearResultadoEtiqueta(ScaleLabelParseResult result, bool checksumIgnored = false)
{
    var plu = string.IsNullOrWhiteSpace(result.Plu) ? "-" : result.Plu;
    var importe = result.Amount?.ToString("0.##", CultureInfo.InvariantCulture) ?? "-";
    var cantidad = result.Quantity?.ToString("0.###", CultureInfo.InvariantCulture) ?? "-";
    var items = result.ItemsCount?.ToString(CultureInfo.InvariantCulture) ?? "-";
    var tipo = TraducirTipoEtiqueta(result.Kind);
    var modo = TraducirModoEtiqueta(result.Mode);
    // A valid checksum always wins; "Ignorado" appears only when the caller passes
    // checksumIgnored.
    var checksum = result.ChecksumValid ? "Correcto" : checksumIgnored ? "Ignorado" : "Inválido";
    return $"Tipo={tipo} | Modo={modo} | PLU={plu} | Importe={importe} | Cantidad={cantidad} | Ítems={items} | Dígito control={checksum}";
}

/// <summary>
/// Case- and space-insensitive; unknown kinds come back trimmed and untranslated, and null or blank
/// gives "-".
/// </summary>
private static string TraducirTipoEtiqueta(string? kind)
{
    var normalized = (kind ?? string.Empty).Trim().ToLowerInvariant();
    return normalized switch
    {
        "product" => "Producto",
        "sum" => "Suma",
        _ => string.IsNullOrWhiteSpace(kind) ? "-" : kind.Trim()
    };
}

/// <summary>
/// Accepts both English and Spanish spellings of each mode.
/// </summary>
private static string TraducirModoEtiqueta(string? mode)
{
    var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
    return normalized switch
    {
        "weight" => "Peso",
        "peso" => "Peso",
        "amount" => "Importe",
        "importe" => "Importe",
        "unit" => "Unidad",
        "unidad" => "Unidad",
        "sum" => "Suma",
        "custom" => "Personalizado",
        _ => string.IsNullOrWhiteSpace(mode) ? "-" : mode.Trim()
    };
}

/// <summary>
/// Only Kretz profiles get the runtime value type and decimals from the controls; other results are
/// returned unchanged.
/// </summary>
private ScaleLabelParseResult AplicarOverridesEtiquetaParaPreview(ScaleLabelBarcodeProfile profile, ScaleLabelParseResult result)
{
    if (!ScaleLabelBarcodeRuntimeHelper.IsKretzProfile(profile))
        return result;

    // An invalid box passes -1, the same value AjustarDecimalesKretzSugeridosSiCorresponde uses to
    // ask the helper for a type's default.
    var decimals = ScaleLabelBarcodeRuntimeHelper.NormalizeKretzValueDecimals(
        ParseNonNegativeIntOrDefault(txtEtiquetaKretzDecimals.Text, -1),
        cmbEtiquetaKretzValor.SelectedValue?.ToString());

    return ScaleLabelBarcodeRuntimeHelper.ApplyRuntimeOverrides(
        profile,
        result,
        cmbEtiquetaKretzValor.SelectedValue?.ToString(),
        decimals);
}

/// <summary>
/// Invariant-culture parse; "7" gives 7, while "0", "-3", "abc" or null give the fallback.
/// </summary>
private static int ParsePositiveIntOrDefault(string? text, int fallback)
{
    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
        return fallback;

    return parsed;
}

/// <summary>
/// Like ParsePositiveIntOrDefault but "0" is accepted; only negatives and non-numbers give the
/// fallback.
/// </summary>
private static int ParseNonNegativeIntOrDefault(string? text, int fallback)
{
    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
        return fallback;

    return parsed;
}

/// <summary>
/// Both Checked and Unchecked are needed because each fires only for its own transition.
/// </summary>
private void HookEtiquetaAutoSaveEvents()
{
    chkEtiquetaIgnorarChecksum.Checked += EtiquetaConfigToggleChanged;
    chkEtiquetaIgnorarChecksum.Unchecked += EtiquetaConfigToggleChanged;
    cmbEtiquetaSinMatchAccion.SelectionChanged += EtiquetaConfigControlChanged;
    cmbEtiquetaKretzValor.SelectionChanged += EtiquetaConfigControlChanged;
    cmbEtiquetaCustomValueType.SelectionChanged += EtiquetaConfigControlChanged;
    txtEtiquetaKretzDecimals.TextChanged += EtiquetaConfigTextChanged;
    txtEtiquetaCustomPrefijos.TextChanged += EtiquetaConfigTextChanged;
    txtEtiquetaCustomPluLen.TextChanged += EtiquetaConfigTextChanged;
    txtEtiquetaCustomValueLen.TextChanged += EtiquetaConfigTextChanged;
    txtEtiquetaCustomDecimals.TextChanged += EtiquetaConfigTextChanged;
}

/// <summary>
/// A Kretz type change may rewrite the decimals box first; that TextChanged just restarts the same
/// timer.
/// </summary>
private void EtiquetaConfigControlChanged(object? sender, SelectionChangedEventArgs e)
{
    if (ReferenceEquals(sender, cmbEtiquetaKretzValor))
        AjustarDecimalesKretzSugeridosSiCorresponde();

    ProgramarAutoGuardadoEtiquetas();
}

private void EtiquetaConfigTextChanged(object? sender, TextChangedEventArgs e)
    => ProgramarAutoGuardadoEtiquetas();

private void EtiquetaConfigToggleChanged(object? sender, RoutedEventArgs e)
    => ProgramarAutoGuardadoEtiquetas();

/// <summary>
/// Stop then Start restarts the interval, so a run of keystrokes produces one save 450 ms after the
/// last one.
/// </summary>
private void ProgramarAutoGuardadoEtiquetas()
{
    if (_suppressEtiquetaAutoSave)
        return;

    _etiquetaAutoSaveTimer.Stop();
    _etiquetaAutoSaveTimer.Start();
}

/// <summary>
/// Stopping on the first tick makes the timer one-shot until the next change restarts it.
/// </summary>
private void EtiquetaAutoSaveTimer_Tick(object? sender, EventArgs e)
{
    _etiquetaAutoSaveTimer.Stop();
    _ = GuardarConfiguracionEtiquetasSilentAsync();
}

/// <summary>
/// Runs synchronously and returns a completed task. Validation failures skip persisting silently,
/// and exceptions are only logged, since no user action is waiting.
/// </summary>
private Task GuardarConfiguracionEtiquetasSilentAsync()
{
    try
    {
        if (!TryStoreEtiquetaSettings(showValidationMessage: false))
            return Task.CompletedTask;

        UserSettingsSaveHelper.TrySaveFromCaller();
    }
    catch (Exception ex)
    {
        AppLog.Error("Balanza", "AutoGuardarEtiquetas", "Error al auto-guardar configuración de etiquetas.", ex, "FALLA");
    }

    return Task.CompletedTask;
}

/// <summary>
/// Copies the label controls into Settings.Default before validating. A false result therefore
/// still leaves the valid fields updated in memory; callers only skip persisting.
/// </summary>
private bool TryStoreEtiquetaSettings(bool showValidationMessage)
{
    Settings.Default.ScaleLabelBarcodeEnabled = chkEtiquetaHabilitar.IsChecked == true;
    Settings.Default.ScaleLabelBarcodeProfileId = (cmbEtiquetaPerfil.SelectedItem as ScaleLabelBarcodeProfile)?.Id ?? string.Empty;
    Settings.Default.ScaleLabelBarcodeNoMatchAction = ScaleLabelBarcodeRuntimeHelper.NormalizeNoMatchAction(cmbEtiquetaSinMatchAccion.SelectedValue?.ToString());
    Settings.Default.ScaleLabelBarcodeIgnoreInvalidChecksum = chkEtiquetaIgnorarChecksum.IsChecked == true;
    Settings.Default.ScaleLabelKretzValueType = ScaleLabelBarcodeRuntimeHelper.NormalizeKretzValueType(
        cmbEtiquetaKretzValor.SelectedValue?.ToString());
    var decimalsText = txtEtiquetaKretzDecimals.Text?.Trim() ?? string.Empty;
    // -1 marks an invalid box, so the stored Kretz decimals stay unchanged unless the text is a
    // non-negative integer.
    var parsedKretzDecimals = ParseNonNegativeIntOrDefault(decimalsText, -1);
    var hasKretzDecimals = parsedKretzDecimals >= 0;
    if (hasKretzDecimals)
        Settings.Default.ScaleLabelKretzValueDecimals = parsedKretzDecimals;

    Settings.Default.ScaleLabelCustomPrefixes = txtEtiquetaCustomPrefijos.Text?.Trim() ?? string.Empty;
    Settings.Default.ScaleLabelCustomValueType = ScaleLabelBarcodeRuntimeHelper.NormalizeCustomValueType(
        cmbEtiquetaCustomValueType.SelectedValue?.ToString());
    // 0 and -1 cannot be valid results of these parsers, so they serve as "invalid" markers.
    var customPluLen = ParsePositiveIntOrDefault(txtEtiquetaCustomPluLen.Text, 0);
    var customValueLen = ParsePositiveIntOrDefault(txtEtiquetaCustomValueLen.Text, 0);
    var customDecimals = ParseNonNegativeIntOrDefault(txtEtiquetaCustomDecimals.Text, -1);
    // The three custom numbers are stored together or not at all. For example, PLU "5", value "0",
    // decimals "2" stores none of them.
    var hasCustomValid = customPluLen > 0 && customValueLen > 0 && customDecimals >= 0;
    if (hasCustomValid)
    {
        Settings.Default.ScaleLabelCustomPluLength = customPluLen;
        Settings.Default.ScaleLabelCustomValueLength = customValueLen;
        Settings.Default.ScaleLabelCustomValueDecimals = customDecimals;
    }

    var selectedProfile = cmbEtiquetaPerfil.SelectedItem as ScaleLabelBarcodeProfile;
    // Invalid Kretz decimals block saving only when a Kretz profile is selected.
    if (selectedProfile is not null &&
        ScaleLabelBarcodeRuntimeHelper.IsKretzProfile(selectedProfile) &&
        !hasKretzDecimals)
    {
        if (showValidationMessage)
        {
            CustomMessageBox.Show(
                "Los decimales de Kretz deben ser un número válido mayor o igual a cero.",
                "Balanza",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        return false;
    }

    if (selectedProfile is not null &&
        ScaleLabelBarcodeRuntimeHelper.IsCustomProfile(selectedProfile))
    {
        string? customError = null;
        // The builder runs only when the numbers parsed. Otherwise customError stays null and the
        // generic message is shown.
        var customProfile = hasCustomValid
            ? ScaleLabelBarcodeRuntimeHelper.TryBuildCustomProfile(
                txtEtiquetaCustomPrefijos.Text,
                customPluLen,
                customValueLen,
                customDecimals,
                cmbEtiquetaCustomValueType.SelectedValue?.ToString(),
                out _,
                out customError)
            : false;

        if (!customProfile)
        {
            if (showValidationMessage)
            {
                CustomMessageBox.Show(
                    customError ?? "La configuración personalizada de etiquetas es inválida.",
                    "Balanza",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return false;
        }
    }

    return true;
}

/// <summary>
/// Replaces the decimals box with the new type's default only when it is empty or still holds the
/// old type's default, so a value the user typed survives a type switch. For example, if the old
/// default were 2 and the box reads "4", it stays "4".
/// </summary>
private void AjustarDecimalesKretzSugeridosSiCorresponde()
{
    var previo = ScaleLabelBarcodeRuntimeHelper.NormalizeKretzValueType(_lastKretzValueType);
    var actual = ScaleLabelBarcodeRuntimeHelper.NormalizeKretzValueType(
        cmbEtiquetaKretzValor.SelectedValue?.ToString());
    var defaultPrevio = ScaleLabelBarcodeRuntimeHelper.NormalizeKretzValueDecimals(-1, previo);
    var defaultActual = ScaleLabelBarcodeRuntimeHelper.NormalizeKretzValueDecimals(-1, actual);
    var decimalsActual = txtEtiquetaKretzDecimals.Text?.Trim() ?? string.Empty;

    if (string.IsNullOrWhiteSpace(decimalsActual) ||
        string.Equals(decimalsActual, defaultPrevio.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
    {
        txtEtiquetaKretzDecimals.Text = defaultActual.ToString(CultureInfo.InvariantCulture);
    }

    // Always updated, so the next switch compares against this type's default.
    _lastKretzValueType = actual;
}

/// <summary>
/// Stored overrides are shown only when the saved preset is reselected; any other preset shows its
/// own values.
/// </summary>
private void CmbPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
    if (cmbPreset.SelectedItem is ScalePreset preset)
    {
        var isCustom = preset.Id == _customPreset.Id;
        var useOverrides = string.Equals(preset.Id, Settings.Default.ScalePresetId, StringComparison.OrdinalIgnoreCase);
        AplicarPresetAUi(preset, useOverrides);
        // El panel avanzado solo se despliega con el preset "Personalizado".
        expAvanzado.IsExpanded = isCustom;
    }
}

/// <summary>
/// Resets the fields to the chosen preset's values and saves them at once, without Guardar_Click.
/// It keeps the selected port and the enabled flag and leaves the label settings untouched.
/// </summary>
private void Restablecer_Click(object sender, RoutedEventArgs e)
{
    if (cmbPreset.SelectedItem is not ScalePreset preset)
        return;

    AplicarPresetAUi(preset, usarOverrides: false);
    expAvanzado.IsExpanded = preset.Id == _customPreset.Id;

    var portName = (cmbPuerto.SelectedItem as PortItem)?.PortName ?? string.Empty;
    var config = ScaleConfigHelper.BuildFromPreset(preset, portName);
    config.Enabled = chkHabilitar.IsChecked == true;
    ScaleConfigHelper.ApplyToSettings(config);
    UserSettingsSaveHelper.TrySaveFromCaller();
    AppLog.Info("Balanza", "RestablecerPreset", "Preset restablecido.", "OK", extra: BuildConfigLogExtra(config, preset));
}

/// <summary>
/// Rebuilds the list and reselects the stored port if it is still present.
/// </summary>
private void ActualizarPuertos_Click(object sender, RoutedEventArgs e)
{
    CargarPuertos();
    AppLog.Info("Balanza", "ActualizarPuertos", "Puertos actualizados.", "OK");
}

/// <summary>
/// Reacts only to ScalePortName; a port not in the current list leaves the selection as it is.
/// </summary>
private void Settings_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
{
    if (e.PropertyName == nameof(Settings.ScalePortName) &&
        cmbPuerto.ItemsSource is IEnumerable<PortItem> items)
    {
        var item = items.FirstOrDefault(p => string.Equals(p.PortName, Settings.Default.ScalePortName, StringComparison.OrdinalIgnoreCase));
        if (item is not null)
            cmbPuerto.SelectedItem = item;
    }
}

/// <summary>
/// Lists the system's serial ports and adds device names from a WMI query when available. Only
/// ports from GetPortNames appear; WMI names just decorate them, and a WMI failure leaves plain
/// names.
/// </summary>
private static List<PortItem> BuildPortItems()
{
    // The default string comparer sorts text, not numbers: COM1, COM10, COM3.
    var ports = SerialPort.GetPortNames().OrderBy(p => p).ToList();
    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    try
    {
        using var searcher = new System.Management.ManagementObjectSearcher(
            "SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
        foreach (var obj in searcher.Get())
        {
            var name = obj["Name"]?.ToString();
            if (string.IsNullOrWhiteSpace(name))
                continue;
            // Uses the last "(COM" and last ")" so a name with earlier parentheses still yields
            // the trailing port.
            var start = name.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
            var end = name.LastIndexOf(")", StringComparison.OrdinalIgnoreCase);
            if (start >= 0 && end > start)
            {
                // Skips "(" and drops ")": for "Dev (COM3)", start is 4 and end is 9, so
                // Substring(5, 4) gives "COM3".
                var comName = name.Substring(start + 1, end - start - 1);
                // The first device found for a port keeps its name; later duplicates are ignored.
                if (!map.ContainsKey(comName))
                    map[comName] = name;
            }
        }
    }
    catch
    {
        // Si WMI no esta disponible, usar solo COM
    }

    var list = new List<PortItem>();
    foreach (var port in ports)
    {
        if (map.TryGetValue(port, out var friendly))
            list.Add(new PortItem(port, $"{port} - {friendly}"));
        else
            list.Add(new PortItem(port, port));
    }
    return list;
}

/// <summary>
/// PortName is what gets stored and compared; DisplayName is the text shown in the combo.
/// </summary>
private sealed record PortItem(string PortName, string DisplayName);
}
