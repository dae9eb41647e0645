using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Sucursal de Mercado Pago propuesta al abrir la configuración de la caja QR.
/// </summary>
public sealed record MpQrStoreSelection(MpQrStoreSelectionKind Kind, MpQrStoreDto? Dto)
{
    public string? StoreId => Dto?.Id;
    public bool EsNueva => Kind == MpQrStoreSelectionKind.New;
}
