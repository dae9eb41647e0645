/*
 * The profile list starts empty, so a new document holds an empty list, not null.
 */
using System.Collections.Generic;

namespace sistemaStock.Models
{
    /// <summary>Raíz de Assets/scale_label_barcode_profiles.json.</summary>
    public sealed class ScaleLabelBarcodeProfilesDocument
    {
        public List<ScaleLabelBarcodeProfile> Profiles { get; set; } = new();
    }
}
