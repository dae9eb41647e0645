/*
 * Declares the row for a product without sales: identity, barcode, brand, two attribute values,
 * category with a display fallback, stock, sale price, a sold-by-weight flag and image sources.
 */
namespace sistemaStock.Models
{
    public class ProductoSinVentaRow
    {
        public int Id { get; set; }
        public string Articulo { get; set; } = string.Empty;
        public string? CodigoBarra { get; set; }
        public string? Marca { get; set; }
        public string? Atributo1Valor { get; set; }
        public string? Atributo2Valor { get; set; }
        public string? Categoria { get; set; }
        /// <summary>
        /// Any null, empty or blank category shows as "Sin categoría".
        /// </summary>
        public string CategoriaDisplay => !string.IsNullOrWhiteSpace(Categoria) ? Categoria! : "Sin categoría";
        public decimal Stock { get; set; }
        public decimal PrecioVenta { get; set; }
        public bool VentaPorPeso { get; set; }
        public string? ImagenUrl { get; set; }
        public string? ImagenPath { get; set; }
    }
}
