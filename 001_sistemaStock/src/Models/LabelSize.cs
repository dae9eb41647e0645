/*
 * Holds a label size in millimetres, with a flag that marks the custom entry.
 */
namespace sistemaStock.Models
{
    /// <summary>
    /// Representa un tamaño de etiqueta en milímetros
    /// </summary>
    public class LabelSize
    {
        public LabelSize() { }
        
        public LabelSize(int width, int height, bool isCustom = false)
        {
            Width = width;
            Height = height;
            IsCustom = isCustom;
        }
        
        public int Width { get; set; }
        public int Height { get; set; }
        public bool IsCustom { get; set; }
        /// <summary>
        /// Custom entries show a fixed prompt; otherwise a width of 50 and height of 30 shows
        /// "50x30mm".
        /// </summary>
        public string Display => IsCustom ? "Personalizado..." : $"{Width}x{Height}mm";
    }
}
