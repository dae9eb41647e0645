namespace sistemaStock.Services;

/// <summary>Resultado de buscar en la Nube el producto equivalente a uno creado offline.</summary>
public enum OfflineMatchKind
{
    None,
    Match,
    Ambiguous
}
