namespace sistemaStock.Services;

/// <summary>
/// Efecto del cambio de un campo sobre el nivel de stock.
/// </summary>
public enum StockLevelChangeEffect
{
    NoAffects,
    Cantidad,
    Minimo,
    Identidad
}
