/*
 * Looks up one product by its numeric trade code on a Uruguayan sports storefront and returns its
 * general public price only when each step points to exactly one product and one variant.
 * SearchAsync checks the market and code, fetches the search page, requires a single product link,
 * fetches that product page, and then reads a single ProductGroup JSON-LD block and the one
 * variant whose GTIN matches. Both HTTP calls share one linked token, capped at ten seconds in
 * total. Most doubts yield null: a host change, several candidates, conflicting prices, an unknown
 * currency or a product out of stock. A non-success status other than 404 or 410 throws instead.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

/// <summary>
/// Consulta vendedores deportivos uruguayos propios respetando exhaustivamente sus condiciones y moneda.
/// </summary>
public sealed class UruguaySportsMarketProvider
{
    /// <summary>
    /// Public market key, also used as the key into MarketHosts.
    /// </summary>
    public const string DecathlonMarket = "UY_Decathlon";

    /// <summary>
    /// One budget for the whole lookup, because SearchAsync creates the timeout once and both
    /// requests share it.
    /// </summary>
    private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(10);
    private const string CountryCodeUy = "UY";
    private const string CurrencyCodeUyu = "UYU";
    private const string CurrencyCodeUsd = "USD";
    private const string PriceConditionGeneral = "precio general";
    private const string ShopifyCdnHost = "cdn.shopify.com";
    /// <summary>
    /// IsStorefrontProductPath rejects product handles longer than this.
    /// </summary>
    private const int MaxHandleLength = 128;

    /// <summary>
    /// The comparer is ordinal, so a market key must match exactly, including case. IsKnownMarket
    /// and SearchAsync both consult this map.
    /// </summary>
    private static readonly Dictionary<string, string> MarketHosts = new(StringComparer.Ordinal)
    {
        [DecathlonMarket] = "https://decathlon.com.uy"
    };

    /// <summary>
    /// ReadVariantGtins reads these properties in this order, and when two carry the same padded
    /// code it keeps the spelling of the first one.
    /// </summary>
    private static readonly string[] GtinProperties =
    [
        "gtin",
        "gtin13",
        "gtin12",
        "gtin14",
        "gtin8"
    ];

    /// <summary>
    /// Captures the body of each ld+json script tag. Singleline lets the lazy match span newlines,
    /// and the match stops at the first closing script tag.
    /// </summary>
    private static readonly Regex JsonLdBlockRegex = new(
        "<script[^>]*type\\s*=\\s*[\"']application/ld\\+json[\"'][^>]*>(?<json>.*?)</script>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches search text such as "1 resultado encontrado". TryReadSingleProductPath aborts on any
    /// count other than the exact string "1".
    /// </summary>
    private static readonly Regex ResultCountRegex = new(
        @"(?<count>\d+)\s+resultados?\s+encontrad",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures only relative /products/ paths and stops at a quote, '?' or '#', so any query or
    /// fragment on the href is dropped. Absolute hrefs are not matched.
    /// </summary>
    private static readonly Regex ProductHrefRegex = new(
        "href\\s*=\\s*[\"'](?<url>/products/[^\"'?#]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Requires property before content and double-quoted values. Other attribute orders are not
    /// matched.
    /// </summary>
    private static readonly Regex OgImageRegex = new(
        "<meta[^>]*property=\"og:image\"[^>]*content=\"(?<url>[^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The only query string a variant link may carry, for example "?variant=4012".
    /// </summary>
    private static readonly Regex VariantQueryRegex = new(
        @"^\?variant=\d+$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Dot-decimal with at most two decimals and no thousands separators, for example "1299.5".
    /// </summary>
    private static readonly Regex InvariantPriceRegex = new(
        @"^\d+(?:\.\d{1,2})?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Comma-decimal with optional dot thousands groups, for example "1.299,50" or "1299,5".
    /// </summary>
    private static readonly Regex CommaDecimalPriceRegex = new(
        @"^(?:\d{1,3}(?:\.\d{3})+|\d+),\d{1,2}$",
        RegexOptions.CultureInvariant);

    private readonly HttpClient _http;

    public UruguaySportsMarketProvider(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public static bool IsKnownMarket(string market)
    {
        // Checks null first because Dictionary.ContainsKey throws on a null key.
        return market != null && MarketHosts.ContainsKey(market);
    }

    public async Task<ResultadoMarket?> SearchAsync(string market, string ean, CancellationToken token)
    {
        if (market == null || !MarketHosts.TryGetValue(market, out var baseUrl))
            return null;

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri) || baseUri == null)
            return null;

        // Only all-digit codes pass, so the code can go into the query string below without
        // escaping.
        var requestedCode = NormalizeRequestedCode(ean);
        if (requestedCode == null)
            return null;

        // Cancels when the caller's token fires or ten seconds elapse, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TotalTimeout);
        var ct = timeout.Token;

        var searchUrl = baseUrl + "/search?q=" + requestedCode + "&type=product";
        var searchHtml = await GetHtmlAsync(searchUrl, baseUri, ct).ConfigureAwait(false);
        if (searchHtml == null)
            return null;

        // Requires exactly one distinct product path. Zero or several candidates give null rather
        // than a guess.
        if (!TryReadSingleProductPath(searchHtml, out var productPath) || productPath == null)
            return null;

        var productUrl = baseUrl + productPath;
        var productHtml = await GetHtmlAsync(productUrl, baseUri, ct).ConfigureAwait(false);
        if (productHtml == null)
            return null;

        if (!TryBuildOffer(productHtml, productPath, baseUri, requestedCode, out var offer)
            || offer == null)
        {
            return null;
        }

        // Country is fixed to UY. Currency comes from the offer JSON (UYU or USD), the condition
        // is "precio general", and the timestamp is the current UTC time.
        return new ResultadoMarket(
            offer.Price,
            offer.Name,
            offer.Image,
            offer.Link,
            null,
            null,
            CountryCodeUy,
            offer.Currency,
            requestedCode,
            offer.Presentation,
            PriceConditionGeneral,
            DateTimeOffset.UtcNow,
            true,
            MarketPriceBasis.PublicGeneralUnit,
            null);
    }

    /// <summary>
    /// Trims surrounding whitespace, then rejects empty input or any non-ASCII-digit character,
    /// such as an inner space or a sign, before deferring to IsGlobalTradeCode.
    /// </summary>
    private static string? NormalizeRequestedCode(string? ean)
    {
        if (ean == null)
            return null;

        var value = ean.Trim();
        if (value.Length == 0 || value.Any(c => c is < '0' or > '9'))
            return null;

        return MarketProductIdentity.IsGlobalTradeCode(value) ? value : null;
    }

    /// <summary>
    /// Every result-count phrase on the page must read exactly "1". With no such phrase there is no
    /// count constraint, and only the product links decide. Repeated links to the same path count
    /// once, for example an image link and a title link to the same product.
    /// </summary>
    private static bool TryReadSingleProductPath(string searchHtml, out string? productPath)
    {
        productPath = null;

        foreach (Match countMatch in ResultCountRegex.Matches(searchHtml))
        {
            var count = countMatch.Groups["count"].Value;
            if (!string.Equals(count, "1", StringComparison.Ordinal))
                return false;
        }

        var products = new List<string>();
        foreach (Match match in ProductHrefRegex.Matches(searchHtml))
        {
            // Decodes HTML entities such as &amp; before the path checks and the duplicate checks.
            var href = WebUtility.HtmlDecode(match.Groups["url"].Value).Trim();
            if (IsStorefrontProductPath(href)
                && !products.Contains(href, StringComparer.Ordinal))
            {
                products.Add(href);
            }
        }

        if (products.Count != 1)
            return false;

        productPath = products[0];
        return true;
    }

    /// <summary>
    /// The handle must be 1 to 128 characters of lowercase ASCII letters, digits or hyphens.
    /// Uppercase letters or a nested path such as /products/a/b are rejected.
    /// </summary>
    private static bool IsStorefrontProductPath(string path)
    {
        const string prefix = "/products/";
        if (!path.StartsWith(prefix, StringComparison.Ordinal))
            return false;

        var handle = path[prefix.Length..];
        return handle.Length is > 0 and <= MaxHandleLength
            && handle.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    }

    /// <summary>
    /// Builds the offer from the page's single trusted ProductGroup. Exactly one variant must
    /// declare the requested code, and that variant's single offer supplies price and currency. The
    /// page supplies the image and link.
    /// </summary>
    private static bool TryBuildOffer(
        string html,
        string productPath,
        Uri baseUri,
        string requestedCode,
        out DecathlonOffer? offer)
    {
        offer = null;

        if (!TryReadProductGroup(html, productPath, baseUri, out var productGroup))
            return false;

        var productName = ReadTrimmedString(productGroup, "name");
        if (productName == null)
            return false;

        // A ProductGroup without a non-empty hasVariant array cannot identify a variant, so the
        // offer is rejected.
        if (!productGroup.TryGetProperty("hasVariant", out var variants)
            || variants.ValueKind != JsonValueKind.Array
            || variants.GetArrayLength() == 0)
        {
            return false;
        }

        JsonElement matchingVariant = default;
        var found = false;

        foreach (var variant in variants.EnumerateArray())
        {
            // A non-object entry anywhere in the array rejects the whole offer rather than being
            // skipped.
            if (variant.ValueKind != JsonValueKind.Object)
                return false;

            ReadVariantGtins(variant, out var declaredCodes, out var malformed);
            var matches = declaredCodes.Any(code =>
                MarketProductIdentity.Matches(requestedCode, code));

            // A non-matching variant is ignored even if its GTINs are malformed.
            if (!matches)
                continue;
            // A matching variant is rejected if it also has a malformed GTIN or declares more than
            // one distinct code. A second matching variant is rejected as ambiguous.
            if (malformed || declaredCodes.Count != 1 || found)
                return false;

            matchingVariant = variant;
            found = true;
        }

        if (!found)
            return false;

        if (!TryReadVariantOffer(matchingVariant, out var price, out var currency, out var offerNode))
            return false;

        var presentation = ReadTrimmedString(matchingVariant, "name") ?? string.Empty;
        if (presentation.Length == 0)
            return false;

        // The image may be an empty string when no acceptable URL is found.
        var image = ReadTrustedImage(matchingVariant, html, baseUri);
        var link = ReadTrustedVariantLink(offerNode, productPath, baseUri)
                   ?? baseUri.GetLeftPart(UriPartial.Authority) + productPath;

        // currency is non-null here because TryReadVariantOffer assigns it before returning true,
        // and ReadTrustedImage never returns null.
        offer = new DecathlonOffer(price, currency!, productName, image!, link, presentation);
        return true;
    }

    /// <summary>
    /// Scans every JSON-LD block and skips unparsable ones. A block qualifies only if its root is
    /// an object typed ProductGroup whose url is https on port 443, on the exact site host, with
    /// path equal to productPath and no query. A root that is an array is not examined.
    /// </summary>
    private static bool TryReadProductGroup(
        string html,
        string productPath,
        Uri baseUri,
        out JsonElement productGroup)
    {
        productGroup = default;
        var hasFound = false;

        foreach (Match match in JsonLdBlockRegex.Matches(html))
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(match.Groups["json"].Value);
            }
            catch (JsonException)
            {
                continue;
            }

            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !HasType(root, "ProductGroup"))
                {
                    continue;
                }
                if (!TryReadTrustedSiteUri(
                        ReadTrimmedString(root, "url"),
                        baseUri,
                        productPath,
                        out var groupUri)
                    || groupUri == null
                    || groupUri.Query.Length > 0)
                {
                    continue;
                }

                // Otro ProductGroup sí trustworthy hace ambigua la fuente de
                // precio y descripción: nunca se elige el primero implícitamente.
                if (hasFound) return false;

                hasFound = true;
                // Clone is required because the JsonDocument is disposed when the using block
                // ends, and an uncloned element would point into released memory.
                productGroup = root.Clone();
            }
        }

        return hasFound;
    }

    /// <summary>
    /// An absent, null or blank property is skipped. A non-string value or an invalid trade code
    /// sets malformed, but reading continues.
    /// </summary>
    private static void ReadVariantGtins(
        JsonElement variant,
        out List<string> declaredCodes,
        out bool malformed)
    {
        declaredCodes = new List<string>();
        malformed = false;
        foreach (var property in GtinProperties)
        {
            if (!variant.TryGetProperty(property, out var value)
                || value.ValueKind == JsonValueKind.Null)
            {
                continue;
            }

            if (value.ValueKind != JsonValueKind.String)
            {
                malformed = true;
                continue;
            }

            var raw = value.GetString()?.Trim() ?? string.Empty;
            if (raw.Length == 0)
                continue;

            if (!MarketProductIdentity.IsGlobalTradeCode(raw))
            {
                malformed = true;
                continue;
            }

            // Codes are compared after left-padding to 14 digits, so "7891234567895" and
            // "07891234567895" count as one code. The raw spelling is stored.
            var padded = raw.PadLeft(14, '0');
            if (!declaredCodes.Any(existing => string.Equals(
                    existing.PadLeft(14, '0'), padded, StringComparison.Ordinal)))
            {
                declaredCodes.Add(raw);
            }
        }
    }

    /// <summary>
    /// Accepts one offer, either as an object or as a one-element array. It requires UYU or USD
    /// currency, schema.org InStock availability and a positive price. Any lowPrice or highPrice
    /// that is present must equal the price exactly, so a price of 1000 with a highPrice of 1200 is
    /// rejected.
    /// </summary>
    private static bool TryReadVariantOffer(
        JsonElement variant,
        out decimal price,
        out string? currency,
        out JsonElement offerNode)
    {
        price = 0;
        currency = null;
        offerNode = default;

        if (!variant.TryGetProperty("offers", out var offerSource))
            return false;

        if (offerSource.ValueKind == JsonValueKind.Array)
        {
            if (offerSource.GetArrayLength() != 1)
                return false;
            offerSource = offerSource[0];
        }

        if (offerSource.ValueKind != JsonValueKind.Object)
            return false;

        // Las ofertas de ese mismo JSON son moneda comprobada; ninguna lógica
        // de localización, país o moneda configurada rescribe estos valores.
        var declaredCurrency = ReadTrimmedString(offerSource, "priceCurrency")?.ToUpperInvariant();
        // A missing currency is null and fails both comparisons.
        if (declaredCurrency != CurrencyCodeUyu && declaredCurrency != CurrencyCodeUsd)
            return false;

        if (!IsSchemaInStock(offerSource))
            return false;

        if (!TryReadDecimalValue(offerSource, "price", out price) || price <= 0)
            return false;

        foreach (var range in new[] { "lowPrice", "highPrice" })
        {
            if (offerSource.TryGetProperty(range, out var value)
                && value.ValueKind != JsonValueKind.Null)
            {
                // An unparsable range value also rejects the offer.
                if (!TryReadDecimalValue(offerSource, range, out var rangeValue) || rangeValue != price)
                    return false;
            }
        }

        currency = declaredCurrency;
        offerNode = offerSource;
        return true;
    }

    private static bool IsSchemaInStock(JsonElement offer)
    {
        var availabilityRaw = ReadTrimmedString(offer, "availability");
        if (availabilityRaw == null
            || !Uri.TryCreate(availabilityRaw, UriKind.Absolute, out var availability)
            || availability == null)
        {
            return false;
        }

        if (!string.Equals(availability.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(availability.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(availability.Host, "schema.org", StringComparison.OrdinalIgnoreCase))
            return false;

        return string.Equals(availability.AbsolutePath.Trim('/'), "InStock", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the variant's own image, then the first og:image meta tag, and otherwise returns an
    /// empty string.
    /// </summary>
    private static string ReadTrustedImage(JsonElement variant, string html, Uri baseUri)
    {
        var variantImage = NormalizeImageUrl(ReadTrimmedString(variant, "image"), baseUri);
        if (variantImage != null)
            return variantImage;

        var ogMatch = OgImageRegex.Match(html);
        if (ogMatch.Success)
        {
            var ogImage = NormalizeImageUrl(
                WebUtility.HtmlDecode(ogMatch.Groups["url"].Value),
                baseUri);
            if (ogImage != null)
                return ogImage;
        }

        return string.Empty;
    }

    private static string? NormalizeImageUrl(string? rawUrl, Uri baseUri)
    {
        if (string.IsNullOrWhiteSpace(rawUrl)
            || !Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var imageUri)
            || imageUri == null)
        {
            return null;
        }

        if (!string.Equals(imageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || imageUri.Port != 443
            || !string.IsNullOrEmpty(imageUri.UserInfo))
        {
            return null;
        }

        var siteHost = baseUri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? baseUri.Host[4..]
            : baseUri.Host;

        var sameRegisteredHost = string.Equals(imageUri.Host, siteHost, StringComparison.OrdinalIgnoreCase)
                              || imageUri.Host.EndsWith("." + siteHost, StringComparison.OrdinalIgnoreCase);
        var isShopifyCdn = string.Equals(imageUri.Host, ShopifyCdnHost, StringComparison.OrdinalIgnoreCase);

        if (!sameRegisteredHost && !isShopifyCdn)
            return null;

        return imageUri.AbsoluteUri;
    }

    /// <summary>
    /// Returns null when the offer URL fails the site checks or carries any query other than
    /// "?variant=" plus digits, which lets the caller fall back to the bare product URL.
    /// </summary>
    private static string? ReadTrustedVariantLink(JsonElement offer, string productPath, Uri baseUri)
    {
        var urlRaw = ReadTrimmedString(offer, "url");
        if (!TryReadTrustedSiteUri(urlRaw, baseUri, productPath, out var linkUri) || linkUri == null)
            return null;

        if (linkUri.Query.Length > 0 && !VariantQueryRegex.IsMatch(linkUri.Query))
            return null;

        return linkUri.AbsoluteUri;
    }

    /// <summary>
    /// The path comparison is ordinal and exact, so a trailing slash or a case difference rejects
    /// the URL, and so does any fragment. The query is not checked here; each caller checks it.
    /// </summary>
    private static bool TryReadTrustedSiteUri(
        string? rawUrl,
        Uri baseUri,
        string expectedPath,
        out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(rawUrl)
            || !Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var resolved)
            || resolved == null)
        {
            return false;
        }

        if (!string.Equals(resolved.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(resolved.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
            || resolved.Port != 443
            || !string.IsNullOrEmpty(resolved.UserInfo)
            || !string.IsNullOrEmpty(resolved.Fragment)
            || !string.Equals(resolved.AbsolutePath, expectedPath, StringComparison.Ordinal))
        {
            return false;
        }

        uri = resolved;
        return true;
    }

    private static bool HasType(JsonElement root, string expectedType)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("@type", out var type))
        {
            return false;
        }

        return type.ValueKind switch
        {
            JsonValueKind.Array => type.EnumerateArray().Any(item =>
                item.ValueKind == JsonValueKind.String
                && string.Equals(item.GetString(), expectedType, StringComparison.OrdinalIgnoreCase)),
            JsonValueKind.String => string.Equals(
                type.GetString(), expectedType, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// A string value goes through TryParseDecimal and a number through TryGetDecimal. Any other
    /// JSON kind fails.
    /// </summary>
    private static bool TryReadDecimalValue(JsonElement node, string property, out decimal value)
    {
        value = 0;
        if (node.ValueKind != JsonValueKind.Object
            || !node.TryGetProperty(property, out var raw))
        {
            return false;
        }

        return raw.ValueKind switch
        {
            JsonValueKind.String => TryParseDecimal(raw.GetString(), out value),
            JsonValueKind.Number => raw.TryGetDecimal(out value),
            _ => false
        };
    }

    /// <summary>
    /// The comma format is tried first: "1.299,50" becomes "1299,50" and then "1299.50", giving
    /// 1299.50. Otherwise only dot-decimal is accepted. "1.299" (three decimals) and "1,299.50"
    /// match neither pattern and are rejected.
    /// </summary>
    private static bool TryParseDecimal(string? raw, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var text = raw.Trim();
        if (CommaDecimalPriceRegex.IsMatch(text))
        {
            return decimal.TryParse(
                text.Replace(".", string.Empty).Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out value);
        }

        return InvariantPriceRegex.IsMatch(text)
               && decimal.TryParse(
                   text,
                   NumberStyles.Number,
                   CultureInfo.InvariantCulture,
                   out value);
    }

    private async Task<string?> GetHtmlAsync(string url, Uri baseUri, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("text/html");

        // ResponseHeadersRead lets the host check run before the body is read.
        using var response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        // HTTP redirects, proxies o resolución indirecta pueden cambiar el host
        // original. La respuesta sólo se acepta con RequestUri propia del sitio.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri == null
            || !string.Equals(finalUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(finalUri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
            || finalUri.Port != 443
            || !string.IsNullOrEmpty(finalUri.UserInfo))
        {
            return null;
        }

        // A missing product gives null. Any other non-success status makes EnsureSuccessStatusCode
        // throw HttpRequestException to the caller.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the element is not an object, or when the property is missing, is not a
    /// string, or is blank after trimming.
    /// </summary>
    private static string? ReadTrimmedString(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(property, out var value)
               && value.ValueKind == JsonValueKind.String
               && value.GetString()?.Trim() is { Length: > 0 } text
            ? text
            : null;
    }

    private sealed record DecathlonOffer(
        decimal Price,
        string Currency,
        string Name,
        string Image,
        string Link,
        string Presentation);
}
