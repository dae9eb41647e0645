namespace sistemaStock.Helpers;

/// <summary>Sucursal que se propone al configurar la caja QR.</summary>
public enum MpQrStoreSelectionKind
{
    None,
    Existing,
    New
}
