namespace sistemaStock.Models;

/// <summary>Payload de POST qr/stores: alta de una sucursal de Mercado Pago.</summary>
public sealed class MpQrStoreRequestDto
{
    public string Name { get; set; } = string.Empty;
    public string? StreetName { get; set; }
    public string? StreetNumber { get; set; }
    public string CityName { get; set; } = string.Empty;
    public string StateName { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}
