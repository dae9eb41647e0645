/*
 * An immutable record for one priced product offer, holding its market, product identity, price,
 * availability, comparability verdict with reasons and evidence, retrieval time, and two JSON
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Web;

namespace sistemaStock.Services;

/// <summary>
/// Record equality calls each member's own Equals, so two offers with separate but equal
/// ComparabilityReasons lists compare equal only if that list type overrides Equals. A null
/// OriginalPrice stays distinct from a price of zero.
/// </summary>
public sealed record UruguayBridgeOffer(
    string Market,
    string MarketName,
    string Country,
    string Source,
    string MatchedCode,
    string MatchedField,
    string Name,
    string Brand,
    string Sku,
    string Image,
    string Url,
    decimal Price,
    decimal? OriginalPrice,
    string CurrencyCode,
    string Presentation,
    string PriceCondition,
    bool Available,
    bool PricedByWeight,
    bool IsComparable,
    IReadOnlyList<string> ComparabilityReasons,
    UruguayBridgeEvidence Evidence,
    string RequestedPublicName,
    DateTimeOffset RetrievedAtUtc,
    string OriginalJson,
    string RawJson);
