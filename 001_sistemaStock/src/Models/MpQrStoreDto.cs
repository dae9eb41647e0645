/*
 * Mercado Pago store data: a required Id and an optional name and address.
 */
namespace sistemaStock.Models;

/// <summary>Sucursal de Mercado Pago.</summary>
public sealed class MpQrStoreDto
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? AddressLine { get; set; }
}
