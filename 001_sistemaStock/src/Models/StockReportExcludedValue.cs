namespace sistemaStock.Models
{
    /// <summary>Valor de un producto que el informe de stock no pudo sumar.</summary>
    public class StockReportExcludedValue
    {
        public int Id { get; set; }
        public string Articulo { get; set; } = string.Empty;
        public string Detalle { get; set; } = string.Empty;
    }
}
