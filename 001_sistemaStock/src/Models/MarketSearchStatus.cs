namespace sistemaStock.Models;

/// <summary>
/// Resultado de la búsqueda en un mercado.
/// </summary>
public enum MarketSearchStatus
{
    Success,
    NotFound,
    Timeout,
    Canceled,
    Error
}
