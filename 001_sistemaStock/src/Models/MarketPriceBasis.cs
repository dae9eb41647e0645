namespace sistemaStock.Models;

/// <summary>
/// Base del precio informado por un mercado.
/// </summary>
public enum MarketPriceBasis
{
    Unspecified,
    PublicGeneralUnit
}
