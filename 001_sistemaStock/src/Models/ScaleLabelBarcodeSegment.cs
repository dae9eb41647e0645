namespace sistemaStock.Models
{
    /// <summary>Tramo de dígitos de una etiqueta de balanza: a qué campo va y cuántos dígitos ocupa.</summary>
    public sealed class ScaleLabelBarcodeSegment
    {
        /// <summary>plu, value, items_count, fixed, o vacío para dígitos que se ignoran.</summary>
        public string? Field { get; set; }
        public int Len { get; set; }
        /// <summary>Dígitos exactos que debe tener un tramo "fixed".</summary>
        public string? Literal { get; set; }

        public string FieldNormalized => (Field ?? string.Empty).Trim().ToLowerInvariant();
    }
}
