using System.Collections.Generic;

namespace sistemaStock.Models
{
    /// <summary>Perfil de códigos de etiqueta de balanza (EAN con PLU e importe o peso).</summary>
    public sealed class ScaleLabelBarcodeProfile
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        /// <summary>Largo del código con su dígito de control; 0 o menos es EAN-13.</summary>
        public int EanLength { get; set; } = 13;
        /// <summary>Con dígito de control inválido, preguntar al cajero en lugar de rechazar.</summary>
        public bool AskOnInvalidChecksum { get; set; }
        public List<ScaleLabelBarcodeRule> Rules { get; set; } = new();

        public int EffectiveEanLength => EanLength > 0 ? EanLength : 13;

        public override string ToString() => string.IsNullOrWhiteSpace(Name) ? Id : Name;
    }
}
