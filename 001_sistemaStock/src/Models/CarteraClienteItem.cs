/*
 * Holds one client's balance split into aging buckets and derives display values from them: the
 * amount over the credit limit, the overdue total, the oldest tier that has debt, and formatted
 * balance, delay and date.
 */
using System.Globalization;
using sistemaStock.Helpers;

namespace sistemaStock.Models;

public sealed class CarteraClienteItem
{
    public int ClienteId { get; set; }
    public string RazonSocial { get; set; } = string.Empty;
    public string? DocumentoDisplay { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }
    public decimal? LimiteCredito { get; set; }
    public decimal Saldo { get; set; }
    public decimal DeudaHasta30 { get; set; }
    public decimal Deuda31A60 { get; set; }
    public decimal Deuda61A90 { get; set; }
    public decimal DeudaMas90 { get; set; }
    public DateTime? DeudaMasAntigua { get; set; }
    public int DiasAtraso { get; set; }

    public decimal? ExcesoSobreLimite
    {
        get
        {
            // No overrun is reported when there is no limit, the limit is zero or negative, or the
            // balance is within it. With a limit of 1000, a balance of 1250 gives 250, and a
            // balance of 1000 gives null.
            if (!LimiteCredito.HasValue || LimiteCredito.Value <= 0 || Saldo <= LimiteCredito.Value)
                return null;

            return Saldo - LimiteCredito.Value;
        }
    }

    public bool ExcedeLimite => ExcesoSobreLimite.HasValue;

    /// <summary>
    /// The up-to-30-days bucket is not counted as overdue.
    /// </summary>
    public decimal DeudaVencida => Deuda31A60 + Deuda61A90 + DeudaMas90;

    public bool TieneDeudaVencida => DeudaVencida > 0;

    public string SaldoDisplay => Saldo.ToCurrencyClean(
        CultureInfo.GetCultureInfo("es-AR"));

    public string TramoDisplay
    {
        get
        {
            // Buckets are checked from oldest to newest, so the label names the worst tier that
            // holds any debt.
            if (DeudaMas90 > 0) return "Más de 90 días";
            if (Deuda61A90 > 0) return "61 a 90 días";
            if (Deuda31A60 > 0) return "31 a 60 días";
            if (DeudaHasta30 > 0) return "Hasta 30 días";
            return "Sin deuda";
        }
    }

    public string DiasAtrasoDisplay => DiasAtraso > 0 ? $"{DiasAtraso} {(DiasAtraso == 1 ? "día" : "días")}" : "Al día";

    /// <summary>
    /// No culture is passed, so the "/" separator follows the current culture.
    /// </summary>
    public string DeudaMasAntiguaDisplay => DeudaMasAntigua?.ToString("dd/MM/yyyy") ?? "—";
}
