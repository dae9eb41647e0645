namespace sistemaStock.Models;

/// <summary>
/// Datos con los que se abre un intento de cobro Point en el journal, antes de enviarlo a la terminal.
/// </summary>
public sealed class PointCheckoutPreparation
{
    public string DatasetId { get; init; } = string.Empty;
    public string TerminalId { get; init; } = string.Empty;
    public string DraftHash { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public string Currency { get; init; } = string.Empty;
    public string SourceFingerprint { get; init; } = string.Empty;
}
