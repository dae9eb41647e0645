using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Models
{
    /// <summary>
    /// Regla de un perfil de etiqueta: prefijos admitidos y reparto en tramos del resto del código.
    /// </summary>
    public sealed class ScaleLabelBarcodeRule
    {
        public string? Id { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>product (un artículo) o sum (total de varios).</summary>
        public string? Kind { get; set; }
        /// <summary>amount, weight, custom…: cómo se interpreta la etiqueta al vender.</summary>
        public string? Mode { get; set; }
        public List<string> Prefixes { get; set; } = new();
        public List<ScaleLabelBarcodeSegment> Segments { get; set; } = new();
        /// <summary>amount/importe o weight/peso/quantity…</summary>
        public string? ValueType { get; set; }
        public int ValueDecimals { get; set; }

        public string KindNormalized => (Kind ?? string.Empty).Trim().ToLowerInvariant();
        public string ModeNormalized => (Mode ?? string.Empty).Trim().ToLowerInvariant();
        public string ValueTypeNormalized => (ValueType ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>Dígitos que cubren los tramos (los de longitud negativa no cuentan).</summary>
        public int SegmentsLength => Segments?.Where(s => s != null).Sum(s => System.Math.Max(0, s.Len)) ?? 0;
    }
}
