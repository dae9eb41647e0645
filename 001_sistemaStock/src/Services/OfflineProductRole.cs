namespace sistemaStock.Services;

/// <summary>Lugar de un producto en su familia de variantes.</summary>
public enum OfflineProductRole
{
    Standalone,
    FamilyParent,
    Variant
}
