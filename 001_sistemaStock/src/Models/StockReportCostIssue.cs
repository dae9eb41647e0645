namespace sistemaStock.Models
{
    /// <summary>Producto cuyo precio de venta quedó por debajo del costo.</summary>
    public class StockReportCostIssue
    {
        public int Id { get; set; }
        public string Articulo { get; set; } = string.Empty;
        public string Marca { get; set; }
        public string Categoria { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal PrecioVenta { get; set; }
        /// <summary>Cantidad × (venta − costo): negativa.</summary>
        public decimal Diferencia { get; set; }
    }
}
