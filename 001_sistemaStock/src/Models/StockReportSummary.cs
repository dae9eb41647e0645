namespace sistemaStock.Models
{
    /// <summary>
    /// Resumen del informe de stock: totales valorizados, agrupaciones por categoría y marca,
    /// productos con precio de venta por debajo del costo y valores que no pudieron sumarse.
    /// </summary>
    public class StockReportSummary
    {
        public int TotalProductos { get; set; }
        public decimal UnidadesTotales { get; set; }
        public decimal ValorizacionCosto { get; set; }
        public decimal ValorizacionVenta { get; set; }
        public List<StockReportGroup> PorCategoria { get; set; } = new List<StockReportGroup>();
        public List<StockReportGroup> PorMarca { get; set; } = new List<StockReportGroup>();
        public List<StockReportCostIssue> ProductosBajoCosto { get; set; } = new List<StockReportCostIssue>();
        public int ProductosBajoCostoTotal { get; set; }
        public int ProductosSinPrecio { get; set; }
        public List<StockReportExcludedValue> ValoresExcluidos { get; set; } = new List<StockReportExcludedValue>();
        /// <summary>Nombres de las métricas que quedaron parciales (UnidadesTotales, ValorizacionCosto, ValorizacionVenta).</summary>
        public List<string> MetricasParciales { get; set; } = new List<string>();
        public bool MargenesCalculables { get; set; } = true;

        /// <summary>Ganancia si se vendiera todo el stock: valorización a venta menos a costo.</summary>
        public decimal GananciaPotencial => ValorizacionVenta - ValorizacionCosto;

        /// <summary>Margen sobre la venta (0,25 = 25 %); 0 sin valorización a venta.</summary>
        public decimal MargenPromedio => ValorizacionVenta > 0 ? GananciaPotencial / ValorizacionVenta : 0m;

        /// <summary>True si algún valor quedó afuera de los totales.</summary>
        public bool EsParcial => (ValoresExcluidos?.Count ?? 0) > 0 || (MetricasParciales?.Count ?? 0) > 0;

        /// <summary>Copia superficial: las listas siguen compartidas con el original.</summary>
        public StockReportSummary ClonarSuperficial() => (StockReportSummary)MemberwiseClone();
    }
}
