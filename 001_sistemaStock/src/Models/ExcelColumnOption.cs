namespace sistemaStock.Models
{
    /// <summary>
    /// Una columna de la hoja que se puede vincular a un campo: su letra y el texto del encabezado.
    /// La opción vacía (sin letra) deja el campo sin columna.
    /// </summary>
    public sealed class ExcelColumnOption
    {
        public string Letter { get; set; } = string.Empty;

        public string Header { get; set; } = string.Empty;

        /// <summary>"B - Precio" para el combo y la vista previa; solo la letra si no hay encabezado.</summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(Letter))
                return string.Empty;
            return string.IsNullOrWhiteSpace(Header) ? Letter : $"{Letter} - {Header.Trim()}";
        }
    }
}
