/*
 * Immutable weight reading: the constructor stores each value once and exposes it through get-only
 * properties.
 */
namespace sistemaStock.Models
{
    /// <summary>Peso leído de la balanza, con su trama original.</summary>
    public sealed class ScaleReading
    {
        public ScaleReading(decimal weightKg, bool isStable, string unit, string status, string rawFrame)
        {
            WeightKg = weightKg;
            IsStable = isStable;
            // A null unit becomes kg and a null status or frame becomes empty, so these properties
            // never return null.
            Unit = unit ?? "kg";
            Status = status ?? string.Empty;
            Raw = rawFrame ?? string.Empty;
        }

        public decimal WeightKg { get; }
        public bool IsStable { get; }
        public string Unit { get; }
        public string Status { get; }
        public string Raw { get; }
    }
}
