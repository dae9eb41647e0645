namespace sistemaStock.Services;

/// <summary>Línea de la factura: subtotal neto y porcentaje de IVA, si se conoce.</summary>
internal sealed record InvoiceTotalLine(decimal Subtotal, decimal? IvaPercent);

internal sealed record InvoiceTotalReconciliation(
    InvoiceTotalStatus Status,
    decimal? Printed,
    decimal ItemsNet,
    decimal ItemsWithIva)
{
    /// <summary>
    /// Any status other than Mismatch counts as reconciled, including those where no printed total
    /// was compared.
    /// </summary>
    public bool Reconciles => Status != InvoiceTotalStatus.Mismatch;
}
