/*
 * Record of sale header totals; the parameterless constructor builds a summary with every count
 * and amount set to zero.
 */
namespace sistemaStock.Models
{
    public sealed record VentasCabeceraSummary(
        int Count,
        decimal TotalBruto,
        decimal TotalDescuentos,
        decimal TotalNeto,
        decimal TotalRecargos)
    {
        public VentasCabeceraSummary()
            : this(0, 0m, 0m, 0m, 0m)
        {
        }
    }
}
