namespace sistemaStock.Models
{
    /// <summary>
    /// Una fila de FacturasAfip: el comprobante ARCA autorizado (o temporal) de una venta.
    /// </summary>
    public class FacturaAfip
    {
        public long Id { get; set; }
        public long VentaId { get; set; }
        public int? PtoVta { get; set; }
        public int? TipoCbte { get; set; }
        public long? NroCbte { get; set; }
        public long? Cae { get; set; }
        /// <summary>Vencimiento del CAE en formato yyyyMMdd.</summary>
        public string? VtoCae { get; set; }
        public string? PdfPath { get; set; }
        /// <summary>Fecha del comprobante en formato yyyyMMdd.</summary>
        public string? FechaEmisionCbte { get; set; }
        public decimal? TotalIVA { get; set; }
        public decimal? TotalNeto { get; set; }
        public decimal? TotalCbte { get; set; }
        public string? Resultado { get; set; }
        public string? Observaciones { get; set; }
        public int? Concepto { get; set; }
        public int? DocTipoReceptor { get; set; }
        public long? DocNroReceptor { get; set; }
        public string? NombreReceptor { get; set; }
        public int? CondicionIVAReceptor { get; set; }
        public string MonedaId { get; set; } = "PES";
        public decimal MonedaCotizacion { get; set; } = 1m;
        public string? DomicilioReceptor { get; set; }
    }
}
