using System;

namespace sistemaStock.Models
{
    /// <summary>
    /// Fila de Ventas usada por la vista de Análisis (LiveCharts), sin BLOBs ni columnas pesadas.
    /// </summary>
    public class VentaAnalyticsRow
    {
        /// <summary>
        /// Lightweight projection of a sale for charting. Amounts are decimal to avoid rounding
        /// drift when aggregated.
        /// </summary>
        public int Id { get; set; }
        /// <summary>Id de sucursal donde se registró la venta.</summary>
        public int SucursalId { get; set; } = 1;
        public DateTime FechaHora { get; set; }
        public decimal TotalArs { get; set; }
        public decimal CostoArs { get; set; }
        /// <summary>
        /// Seller and customer are optional. Nullable ids mean the sale had none, and the names are
        /// null with them.
        /// </summary>
        public int? VendedorId { get; set; }
        public string? VendedorNombre { get; set; }
        public int? ClienteId { get; set; }
        public string? ClienteNombre { get; set; }
    }
}
