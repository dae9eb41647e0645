namespace sistemaStock.Services;

/// <summary>
/// Cómo se asoció una línea de factura a un producto.
/// </summary>
public enum InvoiceMatchKind
{
    None,
    Ean,
    ExactName,
    Fuzzy
}
