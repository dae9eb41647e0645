/*
 * A scale model's factory serial settings, with the same defaults as ScaleConfig. DisplayName
 * joins brand and model for showing the preset.
 */
namespace sistemaStock.Models
{
    /// <summary>Configuración de fábrica de un modelo de balanza (Assets/scale_presets.json).</summary>
    public sealed class ScalePreset
    {
        public string Id { get; set; } = string.Empty;
        public string Brand { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Protocol { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public string Parity { get; set; } = "None";
        public string StopBits { get; set; } = "One";
        public string? RequestCommand { get; set; }
        public int ReadTimeoutMs { get; set; } = 1200;
        /// <summary>
        /// Null leaves the protocol's own default number of decimals.
        /// </summary>
        public int? WeightDecimals { get; set; }
        public int StableDebounceMs { get; set; } = 300;

        /// <summary>Marca y modelo, por ejemplo "Kretz Report"; sin modelo, sólo la marca.</summary>
        public string DisplayName =>
            string.IsNullOrWhiteSpace(Model) ? (Brand ?? string.Empty).Trim() : $"{Brand} {Model}".Trim();

        /// <summary>
        /// Makes lists show the DisplayName. Brand "A" with an empty model gives "A". A null brand
        /// with model "B" gives " B", which is trimmed to "B".
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
