/*
 * Per-day sales summary keyed by a "yyyy-MM-dd" string; Fecha converts to and from that key with
 * the invariant culture, dropping time of day on set and throwing if FechaClave is malformed.
 */
using System;
using System.Globalization;

namespace sistemaStock.Models
{
    public sealed class VentasDiaResumen
    {
        public string FechaClave { get; set; } = "0001-01-01";
        public int Cantidad { get; set; }
        public int Clientes { get; set; }
        public decimal TotalArs { get; set; }

        public DateTime Fecha
        {
            get => DateTime.ParseExact(FechaClave, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            set => FechaClave = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
