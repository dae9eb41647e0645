namespace sistemaStock.Models;

/// <summary>Payload de POST orders/qr: cobro con el QR de una caja de Mercado Pago.</summary>
public sealed class PointQrOrderRequestDto
{
    public string OperationId { get; set; } = string.Empty;
    /// <summary>Importe ya normalizado como texto invariante ("1500.50").</summary>
    public string Amount { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string PosExternalId { get; set; } = string.Empty;
    public string DraftHash { get; set; } = string.Empty;
}
