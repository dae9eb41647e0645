namespace sistemaStock.Models
{
    /// <summary>Bloques que puede mostrar una etiqueta de código de barras.</summary>
    public enum BarcodeBlockKind
    {
        Marca,
        Articulo,
        Color,
        Talle,
        Precio,
        CodigoBarras,
        Impuestos,
        PrecioUnidad
    }
}
