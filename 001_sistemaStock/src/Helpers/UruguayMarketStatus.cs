namespace sistemaStock.Helpers;

/// <summary>
/// Estado de integración de un mercado de Uruguay.
/// </summary>
public enum UruguayMarketStatus
{
    Approved,
    Planned,
    RequiresService
}
