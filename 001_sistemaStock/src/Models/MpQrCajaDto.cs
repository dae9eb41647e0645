namespace sistemaStock.Models;

/// <summary>Caja (punto de venta QR) de Mercado Pago.</summary>
public sealed class MpQrCajaDto
{
    public string Id { get; set; } = string.Empty;
    public string? ExternalId { get; set; }
    public string? Name { get; set; }
    public string? StoreId { get; set; }
    public string? PrintUrl { get; set; }
    public string? ImageUrl { get; set; }
}
