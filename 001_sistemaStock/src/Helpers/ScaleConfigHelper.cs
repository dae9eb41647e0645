using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Único punto para leer/guardar la configuración de balanza en user.config.
    /// Antes las 5 capas (ScalePage, VentaManual/VentaMaxi/TicketPage, ScaleWpfReader)
    /// accedían a <see cref="Settings"/> por su cuenta: era fácil olvidar un campo o
    /// guardar un default distinto al que lee el reader (bug de WeightDecimals).
    /// </summary>
    public static class ScaleConfigHelper
    {
        /// <summary>
        /// Null strings from settings become empty, and missing parity and stop bits fall back to
        /// "None" and "One", so callers never see null in these fields.
        /// </summary>
        public static ScaleConfig LoadFromSettings() => new()
        {
            Enabled = Settings.Default.ScaleEnabled,
            PresetId = Settings.Default.ScalePresetId ?? string.Empty,
            PortName = Settings.Default.ScalePortName ?? string.Empty,
            Protocol = Settings.Default.ScaleProtocol ?? string.Empty,
            Mode = Settings.Default.ScaleMode ?? string.Empty,
            BaudRate = Settings.Default.ScaleBaudRate,
            DataBits = Settings.Default.ScaleDataBits,
            Parity = Settings.Default.ScaleParity ?? "None",
            StopBits = Settings.Default.ScaleStopBits ?? "One",
            RequestCommand = Settings.Default.ScaleRequestCommand,
            ReadTimeoutMs = Settings.Default.ScaleReadTimeoutMs,
            // 0 en settings = decimales automáticos: config.WeightDecimals queda null
            // (= usar el default del protocolo), igual que el reader original.
            WeightDecimals = Settings.Default.ScaleWeightDecimals > 0
                ? Settings.Default.ScaleWeightDecimals
                : null,
            RequireStable = Settings.Default.ScaleRequireStable,
            StableDebounceMs = Settings.Default.ScaleStableDebounceMs,
        };

        /// <summary>
        /// Mirror of LoadFromSettings: every field read there must be written here, or a save
        /// followed by a load loses it. Only sets values; persisting is left to the caller.
        /// </summary>
        public static void ApplyToSettings(ScaleConfig config)
        {
            Settings.Default.ScaleEnabled = config.Enabled;
            Settings.Default.ScalePresetId = config.PresetId;
            Settings.Default.ScalePortName = config.PortName;
            Settings.Default.ScaleProtocol = config.Protocol;
            Settings.Default.ScaleMode = config.Mode;
            Settings.Default.ScaleBaudRate = config.BaudRate;
            Settings.Default.ScaleDataBits = config.DataBits;
            Settings.Default.ScaleParity = config.Parity;
            Settings.Default.ScaleStopBits = config.StopBits;
            // A null request command is stored as empty, so a round trip turns null into an empty
            // string.
            Settings.Default.ScaleRequestCommand = config.RequestCommand ?? string.Empty;
            Settings.Default.ScaleReadTimeoutMs = config.ReadTimeoutMs;
            // Null (protocol default) is stored as 0, which LoadFromSettings reads back as null,
            // so automatic decimals survive a round trip.
            Settings.Default.ScaleWeightDecimals = config.WeightDecimals ?? 0;
            Settings.Default.ScaleRequireStable = config.RequireStable;
            Settings.Default.ScaleStableDebounceMs = config.StableDebounceMs;
        }

        /// <summary>
        /// Config armada desde un preset ya cargado (ajustes de integración), con el
        /// puerto que el operador eligió en ese momento.
        /// </summary>
        public static ScaleConfig BuildFromPreset(ScalePreset preset, string portName) => new()
        {
            Enabled = true,
            PresetId = preset.Id,
            PortName = portName,
            Protocol = preset.Protocol,
            Mode = preset.Mode,
            BaudRate = preset.BaudRate,
            DataBits = preset.DataBits,
            Parity = preset.Parity,
            StopBits = preset.StopBits,
            RequestCommand = preset.RequestCommand,
            ReadTimeoutMs = preset.ReadTimeoutMs,
            WeightDecimals = preset.WeightDecimals,
            RequireStable = true,
            StableDebounceMs = preset.StableDebounceMs,
        };
    }
}
