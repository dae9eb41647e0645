namespace sistemaStock.Models;

/// <summary>Payload de POST orders: cobro en una terminal Point.</summary>
public sealed class PointOrderRequestDto
{
    public string OperationId { get; set; } = string.Empty;
    /// <summary>Importe ya normalizado como texto invariante ("1500.50").</summary>
    public string Amount { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string TerminalId { get; set; } = string.Empty;
    public string DraftHash { get; set; } = string.Empty;
}
