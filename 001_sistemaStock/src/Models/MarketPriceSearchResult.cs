using sistemaStock.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Models;

/// <summary>
/// Resultado de una búsqueda de precios en el mercado usando IA.
/// Incluye precios de múltiples marketplaces y metadata del top result.
/// </summary>
public sealed class MarketPriceSearchResult
{
    /// <summary>
    /// Promedio de precios encontrados en múltiples marketplaces. Null si no hay precios válidos.
    /// </summary>
    public decimal? AveragePrice { get; init; }

    /// <summary>
    /// Nombre del primer producto encontrado (para auto-rellenar descripción).
    /// </summary>
    public string PrimaryName { get; init; }

    /// <summary>
    /// URL de imagen del primer producto encontrado.
    /// </summary>
    public string PrimaryImage { get; init; }

    /// <summary>
    /// Lista de todos los outcomes individuales (URLs, precios, etc.) de cada marketplace.
    /// </summary>
    public IReadOnlyList<MarketSearchOutcome> Outcomes { get; init; } = Array.Empty<MarketSearchOutcome>();

    /// <summary>
    /// True si hay un precio promedio mayor a cero.
    /// </summary>
    public bool HasAnyPrice => AveragePrice.HasValue && AveragePrice.Value > 0m;

    /// <summary>
    /// Precios individuales comparables según la región configurada del negocio.
    /// </summary>
    public IEnumerable<decimal> ValidPrices => Outcomes
        .Where(o => BusinessRegion.IsConfigured &&
                    MarketComparisonPolicy.CanCompare(o.Result, BusinessRegion.RequireCountryCode(), null))
        .Select(o => o.Result.Price);
}
