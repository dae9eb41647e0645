namespace sistemaStock.Services;

/// <summary>
/// Resultado de conciliar la suma de los ítems con el total impreso de la factura.
/// </summary>
public enum InvoiceTotalStatus
{
    NoPrintedTotal,
    Matches,
    MatchesWithTax,
    Mismatch
}
