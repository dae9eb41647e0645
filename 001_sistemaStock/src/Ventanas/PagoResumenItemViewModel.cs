/*
 * Holds one payment method's amount, its preformatted main and equivalent text, and a one-line
 * summary built from them.
 */
namespace sistemaStock.Ventanas;

public sealed class PagoResumenItemViewModel
{
    public PagoResumenItemViewModel(string metodo, decimal monto, string montoPrincipal, string montoEquivalente)
    {
        Metodo = metodo;
        MontoDecimal = monto;
        MontoPrincipal = montoPrincipal;
        MontoEquivalente = montoEquivalente;
    }

    public string Metodo { get; }
    public decimal MontoDecimal { get; }
    public string MontoPrincipal { get; }
    public string MontoEquivalente { get; }
    /// <summary>
    /// A null or whitespace-only equivalent counts as absent, so Resumen then omits the
    /// parenthesized part.
    /// </summary>
    public bool TieneEquivalente => !string.IsNullOrWhiteSpace(MontoEquivalente);

    public string Resumen => TieneEquivalente
        ? $"{Metodo}: {MontoPrincipal} ({MontoEquivalente})"
        : $"{Metodo}: {MontoPrincipal}";
}
