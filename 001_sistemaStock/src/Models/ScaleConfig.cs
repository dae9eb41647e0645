using System;

namespace sistemaStock.Models
{
    /// <summary>
    /// Configuración de la balanza serie (puerto, trama y reglas de lectura).
    /// </summary>
    public sealed class ScaleConfig
    {
        public bool Enabled { get; set; }
        public string PresetId { get; set; } = string.Empty;
        public string PortName { get; set; } = string.Empty;
        public string Protocol { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public string Parity { get; set; } = "None";
        public string StopBits { get; set; } = "One";
        public string? RequestCommand { get; set; }
        public int ReadTimeoutMs { get; set; } = 1200;
        /// <summary>Null: los decimales por defecto del protocolo.</summary>
        public int? WeightDecimals { get; set; }
        public bool RequireStable { get; set; }
        public int StableDebounceMs { get; set; } = 300;

        /// <summary>Un protocolo vacío o desconocido se lee como trama genérica.</summary>
        public ScaleProtocol ProtocolEnum =>
            Enum.TryParse<ScaleProtocol>((Protocol ?? string.Empty).Trim(), true, out var protocol) ? protocol : ScaleProtocol.Generic;

        /// <summary>Sólo "Request" pide el peso; cualquier otro valor es transmisión continua.</summary>
        public ScaleMode ModeEnum =>
            string.Equals((Mode ?? string.Empty).Trim(), nameof(ScaleMode.Request), StringComparison.OrdinalIgnoreCase)
                ? ScaleMode.Request
                : ScaleMode.Continuous;
    }
}
