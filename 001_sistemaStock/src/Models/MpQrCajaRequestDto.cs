namespace sistemaStock.Models;

/// <summary>Payload de POST qr/cajas: caja de Mercado Pago de esta PC.</summary>
public sealed class MpQrCajaRequestDto
{
    public string StoreId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DeviceKey { get; set; } = string.Empty;
}
