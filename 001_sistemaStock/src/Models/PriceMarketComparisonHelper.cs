/*
 * Immutable records that describe market price lookups. A ResultadoMarket holds one found price
 * with optional details and an optional currency conversion. A MarketSearchOutcome wraps one
 * market's search with its status, any result, the time it took and any error text.
 */
using System;

namespace sistemaStock.Models;

/// <summary>
/// Only Price, Name and Image are required; IsComparable defaults to true and PriceBasis to
/// Unspecified.
/// </summary>
public sealed record ResultadoMarket(decimal Price, string Name, string Image, string? Url = null, decimal? OriginalPrice = null, string? Selection = null, string? CountryCode = null, string? CurrencyCode = null, string? MatchedCode = null, string? Presentation = null, string? PriceCondition = null, DateTimeOffset? RetrievedAtUtc = null, bool IsComparable = true, MarketPriceBasis PriceBasis = MarketPriceBasis.Unspecified, MarketPriceConversion? CurrencyConversion = null);

public sealed record MarketPriceConversion(
    string CurrencyCode,
    decimal Price,
    decimal? ListPrice,
    decimal Rate,
    string RateSource,
    DateTime RateRetrievedUtc,
    DateTime? EffectiveRateDate);

public sealed record MarketSearchOutcome(
    string Market,
    MarketSearchStatus Status,
    ResultadoMarket? Result,
    TimeSpan Duration,
    string? ErrorMessage = null);
