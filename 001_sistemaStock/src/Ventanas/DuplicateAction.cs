namespace sistemaStock.Ventanas;

/// <summary>Qué hacer con un producto que ya está en la lista.</summary>
public enum DuplicateAction
{
    Skip,
    SkipAll,
    Sum,
    SumAll,
    SumAndUpdatePrices,
    SumAllAndUpdatePrices,
    Replace,
    ReplaceAll,
    AddAll,
    AddAllWithPrices
}
