namespace sistemaStock.Models
{
    /// <summary>Una agrupación (categoría o marca) del informe de stock.</summary>
    public class StockReportGroup
    {
        public string Nombre { get; set; } = string.Empty;
        public int Productos { get; set; }
        public decimal Unidades { get; set; }
        public decimal ValorCosto { get; set; }
        public decimal ValorVenta { get; set; }
        public List<string> MetricasParciales { get; set; } = new List<string>();
    }
}
