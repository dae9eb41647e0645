namespace sistemaStock.Models
{
    /// <summary>
    /// Campos por los que la grilla de stock ordena en el servidor. Default es el orden
    /// histórico (último cargado arriba) y marca también una columna que no se ordena.
    /// </summary>
    public enum StockSortField
    {
        Default = 0,
        Numero,
        Articulo,
        Marca,
        CodigoBarra,
        Categoria,
        Talle,
        Color,
        Dato,
        UnidadMedida,
        Proveedor,
        Cantidad,
        StockMinimo,
        Precio,
        PrecioUnitario,
        PrecioVenta,
        PrecioVenta2,
        PrecioVenta3,
        PrecioVenta4,
        PrecioVenta5,
        FechaRegistro
    }
}
