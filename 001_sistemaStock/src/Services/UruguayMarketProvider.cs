/*
 * Looks up a product by its global trade code on either of two fixed storefront hosts and turns
 * the catalog search result into a market price only if every check passes. SearchAsync validates
 * the market and the code and then calls the JSON catalog search API. TryBuildOffer reduces that
 * response to one item, one default seller and one general unit price. It then fetches the product
 * page and uses its structured-data Product block to confirm the identity, the price and the
 * currency. Each rejection returns null, while transport errors and cancellation propagate as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public sealed class UruguayMarketProvider
    {
        /// <summary>
        /// Market keys accepted by SearchAsync and IsKnownMarket; each must have an entry in
        /// MarketHosts.
        /// </summary>
        public const string ElDoradoMarket = "UY_ElDorado";
        public const string FarmacityMarket = "UY_Farmacity";
        private const string CountryCodeUy = "UY";
        private const string CurrencyCodeUyu = "UYU";
        private const string SingleUnit = "un";
        /// <summary>
        /// Caps how many distinct promotion teaser names are appended to the price condition text.
        /// </summary>
        private const int MaxConditionalPromotions = 3;
        /// <summary>
        /// One budget shared by the API request and the product page request together, not a
        /// per-request limit.
        /// </summary>
        private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Maps market key to base URL; the host of each URL is the only host allowed for
        /// responses, redirects and product links.
        /// </summary>
        private static readonly Dictionary<string, string> MarketHosts = new(StringComparer.Ordinal)
        {
            [ElDoradoMarket] = "https://www.eldorado.com.uy",
            [FarmacityMarket] = "https://www.farmacity.com.uy"
        };
        /// <summary>
        /// Captures the body of each script element whose type attribute is the JSON-LD media type;
        /// Singleline and the lazy group let a block span lines without running into the next
        /// script.
        /// </summary>
        private static readonly Regex JsonLdBlockRegex = new(
            "<script[^>]*type\\s*=\\s*[\"']application/ld\\+json[\"'][^>]*>(?<json>.*?)</script>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        private readonly HttpClient _http;

        /// <summary>
        /// The client is injected and never disposed here, so its lifetime belongs to the caller.
        /// </summary>
        public UruguayMarketProvider(HttpClient http)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
        }

        public static bool IsKnownMarket(string market)
        {
            return market != null && MarketHosts.ContainsKey(market);
        }

        /// <summary>
        /// Returns null for an unknown market, an invalid code, a missing or ambiguous product, an
        /// untrusted link or a currency other than UYU. Non-success responses other than 404 and
        /// 410 throw through EnsureSuccessStatusCode.
        /// </summary>
        public async Task<ResultadoMarket?> SearchAsync(string market, string ean, CancellationToken token)
        {
            if (market == null ||
                !MarketHosts.TryGetValue(market, out var baseUrl) ||
                !Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri) || baseUri == null)
            {
                return null;
            }

            var requestedCode = NormalizeRequestedCode(ean);
            if (requestedCode == null)
                return null;

            // The linked source cancels when either the caller's token fires or TotalTimeout
            // elapses, and both downloads below observe it.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TotalTimeout);
            var ct = timeout.Token;

            // The requested code is interpolated unescaped, which is acceptable only because
            // NormalizeRequestedCode has reduced it to digits.
            var apiUrl = $"{baseUrl}/api/catalog_system/pub/products/search/?fq=alternateIds_Ean:{requestedCode}&_from=0&_to=2";
            var productJson = await GetTextAsync(apiUrl, "application/json", baseUri.Host, ct).ConfigureAwait(false);
            if (productJson == null)
                return null;

            // TryBuildOffer must run first because the link, item id, matched code and price it
            // produces are what the page check compares against.
            if (!TryBuildOffer(productJson, requestedCode, out var offer) || offer == null)
                return null;
            // Linkage proof trusts only the declared vendor host/scheme/port;
            // the downloaded HTML is not additional host proof.
            if (!IsTrustedProductLink(offer.Link, baseUri))
                return null;

            var officialCurrency = await ReadOfficialCurrencyAsync(offer, baseUri.Host, ct).ConfigureAwait(false);
            // Ordinal comparison means a witness written as "uyu" is rejected, even though
            // currencies are deduplicated case-insensitively while collected.
            if (!string.Equals(officialCurrency, CurrencyCodeUyu, StringComparison.Ordinal))
                return null;

            // The seller-side currency code from the API is never read; UYU here is the value the
            // product page confirmed. The timestamp is taken at build time, not from the response.
            return new ResultadoMarket(
                offer.Price,
                offer.Name,
                offer.Image,
                offer.Link,
                offer.OriginalPrice,
                null,
                CountryCodeUy,
                CurrencyCodeUyu,
                offer.MatchedCode,
                offer.Presentation,
                offer.PriceCondition,
                DateTimeOffset.UtcNow,
                true,
                MarketPriceBasis.PublicGeneralUnit,
                null);
        }

        /// <summary>
        /// Trims, then rejects anything with a non-digit, so " 7790001000012 " is kept as
        /// "7790001000012" while "779-0001" becomes null; the final length/format rule is delegated
        /// to MarketProductIdentity.IsGlobalTradeCode.
        /// </summary>
        private static string? NormalizeRequestedCode(string ean)
        {
            if (ean == null)
                return null;
            var code = ean.Trim();
            if (code.Length == 0 || code.Any(c => c is < '0' or > '9'))
                return null;
            return MarketProductIdentity.IsGlobalTradeCode(code) ? code : null;
        }

        /// <summary>
        /// Every step is a gate: any missing, mistyped or ambiguous field sets no offer and returns
        /// false, so the caller never sees a partially filled offer.
        /// </summary>
        private static bool TryBuildOffer(string productJson, string requestedCode, out UruguayOffer? offer)
        {
            offer = null;
            JsonDocument document;
            try
            {
                // Malformed JSON is treated as no match rather than an error.
                document = JsonDocument.Parse(productJson, default(JsonDocumentOptions));
            }
            catch (JsonException)
            {
                return false;
            }

            using (document)
            {
                var root = document.RootElement;
                // Exactly one product must come back; an empty array means not found, and two or
                // more means the code is ambiguous.
                if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() != 1)
                    return false;

                var product = root[0];
                if (product.ValueKind != JsonValueKind.Object)
                    return false;

                var productLink = ReadString(product, "link");
                if (string.IsNullOrWhiteSpace(productLink))
                    return false;

                var productName = ReadString(product, "productName") ?? string.Empty;
                if (!product.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                    return false;

                JsonElement selectedItem = default;
                var selectedCode = string.Empty;
                var selectedItemId = string.Empty;
                var matchingItems = 0;
                // Scans all items instead of stopping at the first match so that a code shared by
                // two items is detected and rejected below.
                foreach (var item in items.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;
                    if (!TryMatchItemCode(item, requestedCode, out var itemCode) || itemCode == null)
                        continue;

                    matchingItems++;
                    selectedItem = item;
                    selectedCode = itemCode;
                    selectedItemId = ReadString(item, "itemId") ?? string.Empty;
                }

                // An item matching without an itemId is also rejected, because that id is later
                // compared with the page's SKU or MPN.
                if (matchingItems != 1 || selectedItemId.Length == 0)
                    return false;

                if (!IsSingleUnitItem(selectedItem))
                    return false;

                if (!selectedItem.TryGetProperty("sellers", out var sellers) || sellers.ValueKind != JsonValueKind.Array)
                    return false;

                JsonElement? selectedSeller = null;
                var sellerDefaultCount = 0;
                // Counts sellers flagged sellerDefault true; zero or several flagged sellers both
                // reject the offer.
                foreach (var seller in sellers.EnumerateArray())
                {
                    if (seller.ValueKind != JsonValueKind.Object)
                        continue;
                    if (seller.TryGetProperty("sellerDefault", out var sellerDefault) &&
                        sellerDefault.ValueKind == JsonValueKind.True)
                    {
                        sellerDefaultCount++;
                        selectedSeller = seller;
                    }
                }

                if (sellerDefaultCount != 1 || selectedSeller == null)
                    return false;

                if (!selectedSeller.Value.TryGetProperty("commertialOffer", out var commercial) ||
                    commercial.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                if (!commercial.TryGetProperty("IsAvailable", out var isAvailable) ||
                    isAvailable.ValueKind != JsonValueKind.True)
                {
                    return false;
                }

                // Conservative V1: only the default seller's general VTEX unit.
                // Invalid price semantics reject. A missing/zero list price is
                // tolerated.
                if (!TryReadDecimal(commercial, "Price", out var price) || price <= 0m)
                    return false;
                if (!TryReadDecimal(commercial, "PriceWithoutDiscount", out var priceWithoutDiscount) ||
                    priceWithoutDiscount != price)
                {
                    return false;
                }

                // Keeps the largest candidate strictly above Price: with Price 100 and ListPrice
                // 120 the original price becomes 120, and with ListPrice absent, 0 or 100 it stays
                // null.
                decimal? validListPrice = null;
                foreach (var property in new[] { "ListPrice", "PriceWithoutDiscount" })
                {
                    if (!TryReadDecimal(commercial, property, out var candidate) || candidate <= price)
                        continue;
                    if (validListPrice == null || candidate > validListPrice.Value)
                        validListPrice = candidate;
                }

                // A whitespace-only nameComplete is still non-null, stops the fallback chain and
                // then trims to empty, which rejects the item rather than falling back to name.
                var itemName = ReadString(selectedItem, "nameComplete") ??
                               ReadString(selectedItem, "name") ??
                               productName;
                itemName = itemName.Trim();
                if (itemName.Length == 0)
                    return false;
                var conditionalPromotions = ReadConditionalPromotions(commercial);

                var image = ReadFirstImageUrl(selectedItem);
                offer = new UruguayOffer(
                    Price: price,
                    OriginalPrice: validListPrice,
                    Name: itemName,
                    Image: image ?? string.Empty,
                    Link: productLink.Trim(),
                    MatchedCode: selectedCode,
                    Presentation: "1 unidad comercial · " + itemName,
                    PriceCondition: BuildPriceCondition(price, validListPrice, conditionalPromotions),
                    ItemId: selectedItemId);
                return true;
            }
        }

        /// <summary>
        /// Accepts only when the item's ean field yields exactly one distinct valid trade code and
        /// that code matches the requested one; the matched value is returned as written in the
        /// feed.
        /// </summary>
        private static bool TryMatchItemCode(JsonElement item, string requestedCode, out string? matchedCode)
        {
            matchedCode = null;
            var rawEan = ReadString(item, "ean") ?? string.Empty;
            if (rawEan.Length == 0)
                return false;

            var equivalents = new List<(string PaddedTradeCode, string OriginalTradeCode)>();
            // Splits first on comma, semicolon and pipe, then on whitespace, so "123 456|789"
            // yields three candidates.
            foreach (var segment in rawEan.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (var valueText in segment.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries))
                {
                    var value = valueText.Trim();
                    if (!MarketProductIdentity.IsGlobalTradeCode(value))
                        continue;
                    // Padding to 14 digits merges representations of the same code:
                    // "7790001000012" and "07790001000012" count as one equivalent, while two
                    // genuinely different codes reject the item.
                    var paddedTradeCode = value.PadLeft(14, '0');
                    if (equivalents.Any(existing =>
                            string.Equals(existing.PaddedTradeCode, paddedTradeCode, StringComparison.Ordinal)))
                    {
                        continue;
                    }
                    equivalents.Add((paddedTradeCode, value));
                }
            }

            if (equivalents.Count != 1)
                return false;
            if (!MarketProductIdentity.Matches(requestedCode, equivalents[0].OriginalTradeCode))
                return false;

            matchedCode = equivalents[0].OriginalTradeCode;
            return true;
        }

        /// <summary>
        /// The unit must be "un" in any letter case and unitMultiplier must equal exactly 1; a
        /// string "1.0" parses to 1 and passes, while a missing multiplier fails.
        /// </summary>
        private static bool IsSingleUnitItem(JsonElement item)
        {
            var measurementUnit = ReadString(item, "measurementUnit") ?? string.Empty;
            if (!string.Equals(measurementUnit, SingleUnit, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!TryReadDecimal(item, "unitMultiplier", out var multiplier))
                return false;
            return multiplier == 1m;
        }

        /// <summary>
        /// Collects trimmed teaser names from Teasers and then PromotionTeasers, dropping exact
        /// duplicates, and keeps only the first three in that order.
        /// </summary>
        private static List<string> ReadConditionalPromotions(JsonElement commercial)
        {
            var promotions = new List<string>();
            foreach (var property in new[] { "Teasers", "PromotionTeasers" })
            {
                if (!commercial.TryGetProperty(property, out var teasers) ||
                    teasers.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var teaser in teasers.EnumerateArray())
                {
                    if (teaser.ValueKind != JsonValueKind.Object)
                        continue;
                    // Falls back to a second key when Name is absent or not a string.
                    var name = ReadString(teaser, "Name") ?? ReadString(teaser, "<Name>k__BackingField");
                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    name = name.Trim();
                    if (!promotions.Contains(name, StringComparer.Ordinal))
                        promotions.Add(name);
                }
            }

            if (promotions.Count > MaxConditionalPromotions)
                promotions.RemoveRange(MaxConditionalPromotions, promotions.Count - MaxConditionalPromotions);
            return promotions;
        }

        /// <summary>
        /// Builds the Spanish condition text shown with the price; promotions are listed as
        /// conditions that the price does not include.
        /// </summary>
        private static string BuildPriceCondition(
            decimal price,
            decimal? originalPrice,
            IReadOnlyList<string> conditionalPromotions)
        {
            string condition;
            if (originalPrice is decimal list && list > price)
            {
                // Worked example: list 120 and price 100 give 20 / 120 * 100 = 16.67, which rounds
                // to 17; list 1000 and price 996 give 0.4, which rounds to 0 and selects the
                // under-1% wording.
                var percent = (int)Math.Round((list - price) / list * 100m, MidpointRounding.AwayFromZero);
                condition = percent >= 1
                    ? $"precio general con descuento {percent}% sobre lista"
                    : "precio general con descuento menor al 1% sobre lista";
            }
            else
            {
                condition = "precio general";
            }

            if (conditionalPromotions.Count > 0)
                condition += "; promoción condicionada no incluida: " + string.Join(", ", conditionalPromotions);
            return condition;
        }

        /// <summary>
        /// Returns the page's single offer currency only after the page proves it describes the
        /// same item and price; any mismatch returns null, which SearchAsync treats as rejection.
        /// </summary>
        private async Task<string?> ReadOfficialCurrencyAsync(
            UruguayOffer offer,
            string allowedHost,
            CancellationToken ct)
        {
            var html = await GetTextAsync(offer.Link, "text/html", allowedHost, ct).ConfigureAwait(false);
            if (html == null)
                return null;

            if (!TryReadProductJsonLd(html, out var productLd))
                return null;

            // One unambiguous SKU/MPN JSON-LD product must match the VTEX item.
            if (!DigitsEquivalent(productLd.Sku, offer.ItemId) &&
                !DigitsEquivalent(productLd.Mpn, offer.ItemId))
            {
                return null;
            }

            // Every GTIN on the page that is a valid trade code must match the matched code;
            // values that are not valid codes are skipped, and a page with no GTIN passes this
            // step.
            foreach (var jsonLdGtin in productLd.Gtins)
            {
                if (MarketProductIdentity.IsGlobalTradeCode(jsonLdGtin) &&
                    !MarketProductIdentity.Matches(offer.MatchedCode, jsonLdGtin))
                {
                    return null;
                }
            }

            // Requires one currency and one distinct positive price across all nested offers, so a
            // low/high price range of 100 and 120 is rejected.
            if (productLd.OfferCurrencies.Count != 1 || productLd.OfferPrices.Count != 1)
                return null;
            if (productLd.OfferPrices[0] != offer.Price)
                return null;

            // JSON-LD Offer.priceCurrency is the official witness. Do not trust
            // the API commercialOffer.CurrencyCode or any trade currency estimate.
            return productLd.OfferCurrencies[0];
        }

        /// <summary>
        /// Succeeds only when exactly one parseable JSON-LD block is a Product; blocks that fail to
        /// parse are skipped, and a second Product block fails at once.
        /// </summary>
        private static bool TryReadProductJsonLd(string html, out ProductJsonLd data)
        {
            data = default;
            ProductJsonLd result = default;
            var productCount = 0;

            foreach (Match match in JsonLdBlockRegex.Matches(html))
            {
                ProductJsonLd candidate;
                bool isProduct;
                try
                {
                    using var jsonDocument = JsonDocument.Parse(match.Groups["json"].Value, default(JsonDocumentOptions));
                    // Only a top-level object is inspected, so a Product nested inside an array
                    // root or another wrapper object is not counted.
                    candidate = ReadProductJsonLd(jsonDocument.RootElement, out isProduct);
                }
                catch (JsonException)
                {
                    continue;
                }

                if (!isProduct)
                    continue;
                productCount++;
                if (productCount > 1)
                    return false;
                result = candidate;
            }

            if (productCount != 1)
                return false;

            data = result;
            return true;
        }

        /// <summary>
        /// Sets isProduct so the caller can tell a non-Product block from a Product block that has
        /// no offers, because both return empty lists.
        /// </summary>
        private static ProductJsonLd ReadProductJsonLd(JsonElement root, out bool isProduct)
        {
            isProduct = false;
            if (root.ValueKind != JsonValueKind.Object || !HasProductType(root))
                return default;

            isProduct = true;
            var currencies = new List<string>();
            var prices = new List<decimal>();
            if (root.TryGetProperty("offers", out var offers))
                CollectOfferFacts(offers, currencies, prices);

            var gtins = new List<string>();
            foreach (var key in new[] { "gtin", "gtin8", "gtin12", "gtin13", "gtin14" })
            {
                var value = ReadString(root, key);
                if (!string.IsNullOrWhiteSpace(value))
                    gtins.Add(value.Trim());
            }

            return new ProductJsonLd(
                currencies,
                prices,
                ReadString(root, "sku")?.Trim(),
                ReadString(root, "mpn")?.Trim(),
                gtins);
        }

        /// <summary>
        /// Walks offers recursively through objects and arrays, following each nested offers
        /// property, so a single offer, a list of offers and an aggregate with inner offers all
        /// feed the same two lists.
        /// </summary>
        private static void CollectOfferFacts(
            JsonElement node,
            List<string> currencies,
            List<decimal> prices)
        {
            switch (node.ValueKind)
            {
                case JsonValueKind.Object:
                    var currency = ReadString(node, "priceCurrency");
                    if (!string.IsNullOrWhiteSpace(currency))
                    {
                        var normalized = currency.Trim();
                        // Currencies are deduplicated case-insensitively and keep the spelling
                        // first seen.
                        if (!currencies.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                            currencies.Add(normalized);
                    }

                    AddOfferPrice(node, "price", prices);
                    AddOfferPrice(node, "lowPrice", prices);
                    AddOfferPrice(node, "highPrice", prices);
                    if (node.TryGetProperty("offers", out var nestedOffers))
                        CollectOfferFacts(nestedOffers, currencies, prices);
                    break;
                case JsonValueKind.Array:
                    foreach (var item in node.EnumerateArray())
                        CollectOfferFacts(item, currencies, prices);
                    break;
            }
        }

        /// <summary>
        /// Ignores missing, unparseable, zero and negative values and adds a price only once, so
        /// equal price and lowPrice count as one.
        /// </summary>
        private static void AddOfferPrice(JsonElement node, string property, List<decimal> prices)
        {
            if (!TryReadDecimal(node, property, out var value) || value <= 0m)
                return;
            if (!prices.Contains(value))
                prices.Add(value);
        }

        private static bool HasProductType(JsonElement root)
        {
            if (!root.TryGetProperty("@type", out var typeValue))
                return false;

            return typeValue.ValueKind switch
            {
                JsonValueKind.String => string.Equals(typeValue.GetString(), "Product", StringComparison.OrdinalIgnoreCase),
                JsonValueKind.Array => typeValue.EnumerateArray().Any(item =>
                    item.ValueKind == JsonValueKind.String &&
                    string.Equals(item.GetString(), "Product", StringComparison.OrdinalIgnoreCase)),
                _ => false
            };
        }

        /// <summary>
        /// Both sides must be non-empty and digits only; after stripping leading zeros they must be
        /// non-empty and equal, so "0" against "000" is false.
        /// </summary>
        private static bool DigitsEquivalent(string? left, string? right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
                return false;

            if (left.Any(c => c is < '0' or > '9') || right.Any(c => c is < '0' or > '9'))
                return false;

            var canonicalLeft = left.TrimStart('0');
            var canonicalRight = right.TrimStart('0');
            if (canonicalLeft.Length == 0 || canonicalRight.Length == 0)
                return false;
            return string.Equals(canonicalLeft, canonicalRight, StringComparison.Ordinal);
        }

        /// <summary>
        /// Requires https with the same host and port as the market base URL; a relative link,
        /// http, or a subdomain is rejected.
        /// </summary>
        private static bool IsTrustedProductLink(string link, Uri baseUri)
        {
            if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) || uri == null)
                return false;
            return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(uri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase) &&
                   uri.Port == baseUri.Port;
        }

        /// <summary>
        /// Headers are read first so the host can be checked before the body is downloaded.
        /// </summary>
        private async Task<string?> GetTextAsync(string url, string accept, string allowedHost, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.ParseAdd(accept);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // RequestMessage carries the URI of the request that produced this response, so after
            // followed redirects it is the final location, and a redirect to another host yields
            // null.
            var finalUri = response.RequestMessage?.RequestUri;
            if (finalUri == null ||
                !string.Equals(finalUri.Host, allowedHost, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Not found and gone are treated as no product; any other failure status throws
            // HttpRequestException to the caller.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                return null;

            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Accepts JSON numbers and numeric strings parsed with the invariant culture; with
        /// NumberStyles.Float, "12.50" parses, but a thousands separator such as "1,250" does not.
        /// </summary>
        private static bool TryReadDecimal(JsonElement element, string property, out decimal value)
        {
            value = 0m;
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(property, out var raw))
            {
                return false;
            }

            return raw.ValueKind switch
            {
                JsonValueKind.String => decimal.TryParse(raw.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value),
                JsonValueKind.Number => raw.TryGetDecimal(out value),
                _ => false
            };
        }

        /// <summary>
        /// Returns null for a non-object element, a missing property or a non-string value, so
        /// numeric fields never read as text.
        /// </summary>
        private static string? ReadString(JsonElement element, string property)
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(property, out var raw) ||
                raw.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return raw.GetString();
        }

        /// <summary>
        /// Returns the first non-blank imageUrl, trimmed, skipping blank entries; null becomes an
        /// empty image in the offer.
        /// </summary>
        private static string? ReadFirstImageUrl(JsonElement item)
        {
            if (!item.TryGetProperty("images", out var images) || images.ValueKind != JsonValueKind.Array)
                return null;

            foreach (var image in images.EnumerateArray())
            {
                var value = ReadString(image, "imageUrl");
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return null;
        }

        /// <summary>
        /// Intermediate result of TryBuildOffer; ItemId and MatchedCode are carried so the page
        /// check can compare against them.
        /// </summary>
        private sealed record UruguayOffer(
            decimal Price,
            decimal? OriginalPrice,
            string Name,
            string Image,
            string Link,
            string MatchedCode,
            string Presentation,
            string PriceCondition,
            string ItemId);

        /// <summary>
        /// Facts gathered from one Product block; the price and currency lists hold deduplicated
        /// values so their counts detect ambiguity.
        /// </summary>
        private readonly record struct ProductJsonLd(
            IReadOnlyList<string> OfferCurrencies,
            IReadOnlyList<decimal> OfferPrices,
            string? Sku,
            string? Mpn,
            IReadOnlyList<string> Gtins);
    }
}
