/*
 * Looks up a book by ISBN in one of three Uruguayan online bookstores and turns a single in-stock
 * match priced in UYU into a ResultadoMarket. SearchAsync picks the store by market key,
 * normalizes the code to a 13-digit 978/979 ISBN, and caps the whole lookup at ten seconds on top
 * of the caller's token. Puro Verso is queried by SKU through the WooCommerce Store API. The two
 * Magento stores are queried through GraphQL: one by exact SKU, and one by full-text search whose
 * hit is checked against its short description. Both readers fetch through GetAsync, which drops
 * responses that end on a host other than the store's own; mismatches and unparsable JSON yield
 * null, while HTTP errors and cancellation surface as exceptions.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace sistemaStock.Services;

/// <summary>
/// Consulta librerías uruguayas con plataformas públicas verificadas.
/// Puro Verso usa WooCommerce Store API; Bookshop y Mosca usan GraphQL Magento.
/// </summary>
public sealed class UruguayBookMarketProvider
{
    /// <summary>
    /// Market keys are looked up ordinally, so callers must pass them with this exact casing.
    /// </summary>
    public const string PuroVersoMarket = "UY_PuroVerso";
    public const string BookshopMarket = "UY_Bookshop";
    public const string MoscaMarket = "UY_Mosca";

    /// <summary>
    /// The base URL has no trailing slash because every request URL and product link is built by
    /// appending "/path" to it. Its host is also the only host accepted for responses and links.
    /// </summary>
    private sealed record BookMarket(string BaseUrl, BookMarketSource Source);

    /// <summary>
    /// Picks the lookup strategy: a Store API SKU query, a GraphQL exact SKU filter, or a GraphQL
    /// full-text search whose single hit must carry the ISBN in its short description.
    /// </summary>
    private enum BookMarketSource
    {
        PuroVersoStoreApi,
        MagentoGraphqlSku,
        MagentoGraphqlSearchIsbn
    }

    /// <summary>
    /// Intermediate result shared by both store readers. PriceCondition is the Spanish label
    /// derived from Price and OriginalPrice by BuildPriceCondition.
    /// </summary>
    private sealed record BookOffer(
        decimal Price,
        decimal? OriginalPrice,
        string Name,
        string Image,
        string Link,
        string MatchedCode,
        string? PriceCondition);

    private const string CountryCodeUy = "UY";
    private const string CurrencyCodeUyu = "UYU";
    private const string UnitPresentation = "1 unidad comercial";
    private const string InStockStatus = "IN_STOCK";
    private const string SimpleProductType = "SimpleProduct";

    /// <summary>
    /// Bounds one whole SearchAsync call, including sending requests and reading bodies. It is
    /// linked to the caller's token, so whichever fires first cancels the lookup.
    /// </summary>
    private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(10);

    private static readonly Dictionary<string, BookMarket> Markets =
        new(StringComparer.Ordinal)
        {
            [PuroVersoMarket] = new("https://puroverso.uy", BookMarketSource.PuroVersoStoreApi),
            [BookshopMarket] = new("https://www.bookshop.com.uy", BookMarketSource.MagentoGraphqlSku),
            [MoscaMarket] = new("https://www.mosca.com.uy", BookMarketSource.MagentoGraphqlSearchIsbn)
        };

    /// <summary>
    /// Matches a text that is only an ISBN label and 13 digits, such as "ISBN: " or "ISBN-13 "
    /// followed by the digits, also with a full-width colon. The 10/13 suffix is just part of the
    /// label, and the digits must still be 13. The anchors make any extra surrounding text fail the
    /// match.
    /// </summary>
    private static readonly Regex IsbnLabelRegex = new(
        @"^ISBN(?:\s*-?\s*1[03])?\s*[:：]?\s*([0-9]{13})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Each tag is replaced with a space so text from adjacent elements does not fuse. For example,
    /// "&lt;p&gt;ISBN:&lt;/p&gt;&lt;p&gt;978…&lt;/p&gt;" becomes " ISBN:  978… ", which still fits
    /// the label pattern after trimming.
    /// </summary>
    private static readonly Regex HtmlTagRegex = new(
        @"<[^>]+>",
        RegexOptions.CultureInvariant | RegexOptions.Singleline);

    private readonly HttpClient _http;

    public UruguayBookMarketProvider(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    /// <summary>
    /// Null-safe and ordinal, matching the lookup that SearchAsync performs.
    /// </summary>
    public static bool IsKnownMarket(string? market) =>
        market != null && Markets.ContainsKey(market);

    /// <summary>
    /// Returns null for an unknown market, an unusable code, or any store response that does not
    /// identify exactly one acceptable offer. HTTP failures other than 404/410, cancellation and
    /// the ten-second timeout are not caught here and propagate to the caller.
    /// </summary>
    public async Task<ResultadoMarket?> SearchAsync(
        string? market,
        string ean,
        CancellationToken token)
    {
        if (market == null || !Markets.TryGetValue(market, out var book))
            return null;

        // The parsed host is what GetAsync and IsTrustedLink compare responses and links against.
        if (!Uri.TryCreate(book.BaseUrl, UriKind.Absolute, out var baseUri) ||
            baseUri == null)
        {
            return null;
        }

        // May differ from ean: a 14-digit code with a leading zero comes back without that zero.
        var isbn = NormalizeRequestedIsbn(ean);
        if (isbn == null)
            return null;

        // The linked source is disposed when the method returns, which also stops its timer.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TotalTimeout);
        var ct = timeout.Token;

        // Every source other than Puro Verso takes the Magento path. requireSkuMatch separates the
        // exact SKU filter from the full-text search.
        BookOffer? offer = book.Source switch
        {
            BookMarketSource.PuroVersoStoreApi =>
                await SearchPuroVersoAsync(book.BaseUrl, baseUri.Host, isbn, ct)
                    .ConfigureAwait(false),
            _ => await SearchMagentoGraphqlAsync(
                    book.BaseUrl,
                    baseUri.Host,
                    isbn,
                    requireSkuMatch: book.Source == BookMarketSource.MagentoGraphqlSku,
                    ct).ConfigureAwait(false)
        };

        if (offer == null)
            return null;

        // A null link passes. A present link must be an absolute https URL on port 443 whose host
        // equals the store's host exactly; otherwise the whole offer is discarded, not just the
        // link.
        if (offer.Link != null && !IsTrustedLink(offer.Link, baseUri.Host))
            return null;

        // Prices are reported in UYU for one unit. Selection and CurrencyConversion stay null
        // because no variant is chosen and no conversion is made.
        return new ResultadoMarket(
            Price: offer.Price,
            Name: offer.Name,
            Image: offer.Image,
            Url: offer.Link,
            OriginalPrice: offer.OriginalPrice,
            Selection: null,
            CountryCode: CountryCodeUy,
            CurrencyCode: CurrencyCodeUyu,
            MatchedCode: offer.MatchedCode,
            Presentation: UnitPresentation,
            PriceCondition: offer.PriceCondition,
            RetrievedAtUtc: DateTimeOffset.UtcNow,
            IsComparable: true,
            PriceBasis: MarketPriceBasis.PublicGeneralUnit,
            CurrencyConversion: null);
    }

    /// <summary>
    /// Only pure digits are accepted after trimming, so internal spaces or hyphens make the code
    /// fail. Null input returns null.
    /// </summary>
    private static string? NormalizeRequestedIsbn(string? ean)
    {
        if (ean == null)
            return null;

        var code = ean.Trim();
        if (code.Any(c => c is < '0' or > '9'))
            return null;

        // For example, "0" followed by 13 digits is first checked as a 14-digit trade code, then
        // shortened to those 13 digits.
        if (code.Length == 14 && code.StartsWith("0", StringComparison.Ordinal))
        {
            if (!MarketProductIdentity.IsGlobalTradeCode(code))
                return null;
            code = code[1..];
        }

        if (code.Length != 13)
            return null;

        // Only the ISBN-13 prefixes 978 and 979 are accepted; any other 13-digit code returns
        // null.
        if (!code.StartsWith("978", StringComparison.Ordinal) &&
            !code.StartsWith("979", StringComparison.Ordinal))
        {
            return null;
        }

        // The final validity check on the 13-digit form is delegated to
        // MarketProductIdentity.IsGlobalTradeCode.
        return MarketProductIdentity.IsGlobalTradeCode(code) ? code : null;
    }

    private async Task<BookOffer?> SearchPuroVersoAsync(
        string baseUrl,
        string allowedHost,
        string isbn,
        CancellationToken ct)
    {
        // wc/store/v1/products?sku= — 1 unidad comercial, precio público
        var url = $"{baseUrl}/wp-json/wc/store/v1/products?sku={isbn}&per_page=2";
        // A null result means 404/410, or a response that finished on another host.
        var json = await GetAsync(HttpMethod.Get, url, jsonBody: null, allowedHost, ct)
            .ConfigureAwait(false);
        if (json == null)
            return null;

        JsonDocument document;
        // Malformed JSON yields null rather than an exception.
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }

        // JsonElement values are valid only while the document is alive, so every field is
        // extracted into strings and decimals inside this block.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return null;

            // Exactly one product is required, whether zero or two come back.
            if (root.GetArrayLength() != 1)
                return null;

            var product = root[0];
            if (product.ValueKind != JsonValueKind.Object)
                return null;

            // Only "simple" products are accepted; any other type, or a missing type, rejects the
            // result.
            var type = ReadString(product, "type");
            if (!string.Equals(type, "simple", StringComparison.Ordinal))
                return null;

            // is_in_stock must be the JSON literal true; a missing value, false, or a string
            // rejects the product.
            if (!IsTrue(product, "is_in_stock"))
                return null;

            // The SKU returned by the API is checked again against the ISBN after trimming, so a
            // loose server-side match is not trusted.
            var sku = (ReadString(product, "sku") ?? string.Empty).Trim();
            if (!string.Equals(sku, isbn, StringComparison.Ordinal))
                return null;

            if (!product.TryGetProperty("prices", out var prices) ||
                prices.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!string.Equals(
                    ReadString(prices, "currency_code"),
                    CurrencyCodeUyu,
                    StringComparison.Ordinal))
            {
                return null;
            }

            // Store API amounts are integer strings in minor units, and currency_minor_unit gives
            // their scale.
            if (!TryReadMinorUnit(prices, out var minorUnit))
                return null;

            if (!TryReadMoney(prices, "regular_price", minorUnit, out var regularPrice) ||
                regularPrice <= 0)
            {
                return null;
            }

            if (!TryReadMoney(prices, "price", minorUnit, out var displayedPrice) ||
                displayedPrice <= 0)
            {
                return null;
            }

            // A displayed price above the regular price is inconsistent, so the product is
            // rejected.
            if (displayedPrice > regularPrice)
                return null;

            decimal publicPrice;
            decimal? list;

            // With no discount, OriginalPrice stays null and the label becomes "precio general".
            if (displayedPrice == regularPrice)
            {
                publicPrice = displayedPrice;
                list = null;
            }
            else
            {
                // A discount is accepted only when every field agrees. For example, with minor
                // unit 2, regular "150000", price "120000", sale_price "120000" and on_sale true,
                // the offer is price 1200.00 with list 1500.00.
                var onSale = IsTrue(product, "on_sale");
                var hasSale = TryReadMoney(prices, "sale_price", minorUnit, out var saleNorm);
                if (!(onSale && hasSale && saleNorm > 0 && saleNorm < regularPrice &&
                      saleNorm == displayedPrice))
                {
                    return null;
                }

                publicPrice = displayedPrice;
                list = regularPrice;
            }

            // The name is HTML-decoded and trimmed; a blank name rejects the product.
            var name = DecodeText(ReadString(product, "name"));
            if (name.Length == 0)
                return null;

            // The permalink may be missing, and SearchAsync then returns the offer with a null
            // Url.
            return new BookOffer(
                Price: publicPrice,
                OriginalPrice: list,
                Name: name,
                Image: ReadFirstImageUrl(product),
                Link: ReadString(product, "permalink"),
                MatchedCode: isbn,
                PriceCondition: BuildPriceCondition(publicPrice, list));
        }
    }

    private async Task<BookOffer?> SearchMagentoGraphqlAsync(
        string baseUrl,
        string allowedHost,
        string isbn,
        bool requireSkuMatch,
        CancellationToken ct)
    {
        string query;
        // Serializing the ISBN produces a quoted string literal, which is valid inside the GraphQL
        // text.
        if (requireSkuMatch)
        {
            query =
                "{ products(filter: { sku: { eq: " +
                JsonSerializer.Serialize(isbn) +
                " } }) { total_count items { __typename sku name stock_status url_key " +
                "image { url } price_range { minimum_price { final_price { value currency } regular_price { value currency } } " +
                "maximum_price { final_price { value currency } regular_price { value currency } } } } } }";
        }
        else
        {
            // The search variant also requests the description HTML fields; only short_description
            // is inspected, by ExtractIsbnFromItem.
            query =
                "{ products(search: " + JsonSerializer.Serialize(isbn) +
                ") { total_count items { __typename sku name stock_status url_key " +
                "short_description { html } description { html } image { url } price_range { " +
                "minimum_price { final_price { value currency } regular_price { value currency } } " +
                "maximum_price { final_price { value currency } regular_price { value currency } } } } } }";
        }

        // The GraphQL text is wrapped as {"query": "..."} and POSTed to /graphql.
        var payload = JsonSerializer.Serialize(new { query });
        var graphqlUrl = $"{baseUrl}/graphql";
        var json = await GetAsync(HttpMethod.Post, graphqlUrl, payload, allowedHost, ct)
            .ConfigureAwait(false);
        if (json == null)
            return null;

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // Any non-null errors value other than an empty array rejects the response, even if
            // data also came back.
            if (root.TryGetProperty("errors", out var errors) &&
                errors.ValueKind != JsonValueKind.Null &&
                (errors.ValueKind != JsonValueKind.Array || errors.GetArrayLength() > 0))
            {
                return null;
            }

            if (!root.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!data.TryGetProperty("products", out var products) ||
                products.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Both total_count and the items array must be exactly 1, so a search with several
            // hits is never resolved by picking one.
            if (!TryReadInt(products, "total_count", out var totalCount) || totalCount != 1)
                return null;

            if (!products.TryGetProperty("items", out var items) ||
                items.ValueKind != JsonValueKind.Array ||
                items.GetArrayLength() != 1)
            {
                return null;
            }

            var item = items[0];
            if (item.ValueKind != JsonValueKind.Object)
                return null;

            // Only SimpleProduct items are accepted.
            var typename = ReadString(item, "__typename");
            if (!string.Equals(typename, SimpleProductType, StringComparison.Ordinal))
                return null;

            // Only items whose stock_status is exactly IN_STOCK are accepted.
            var stockStatus = ReadString(item, "stock_status");
            if (!string.Equals(stockStatus, InStockStatus, StringComparison.Ordinal))
                return null;

            string matched;
            if (requireSkuMatch)
            {
                // The SKU filter result is re-verified against the requested ISBN.
                var sku = ReadString(item, "sku");
                if (!string.Equals(sku?.Trim(), isbn, StringComparison.Ordinal))
                    return null;
                matched = isbn;
            }
            else
            {
                // Search hits are confirmed only through the short description, because full-text
                // search can return a book that merely mentions the code.
                matched = ExtractIsbnFromItem(item, isbn);
                if (matched == null)
                    return null;
            }

            // Also requires a single positive price whose final and regular values agree (see
            // TryReadPriceRange).
            if (!TryReadPriceRange(item, out var displayedPrice, out var originalPrice, out var currency))
                return null;

            if (!string.Equals(currency, CurrencyCodeUyu, StringComparison.Ordinal))
                return null;

            var name = DecodeText(ReadString(item, "name"));
            if (name.Length == 0)
                return null;

            // Links from the SKU-filtered store get ".html" appended; the search-based store's
            // links do not.
            var link = BuildMagentoLink(baseUrl, item, appendHtmlSuffix: requireSkuMatch);

            return new BookOffer(
                Price: displayedPrice,
                OriginalPrice: originalPrice,
                Name: name,
                Image: ReadImageUrl(item),
                Link: link,
                MatchedCode: matched,
                PriceCondition: BuildPriceCondition(displayedPrice, originalPrice));
        }
    }

    /// <summary>
    /// Returns the requested code only when the short description, after tag stripping and
    /// decoding, is exactly that code or a bare ISBN label with the same 13 digits. A description
    /// with any other text returns null.
    /// </summary>
    private static string? ExtractIsbnFromItem(JsonElement item, string requestedCode)
    {
        var shortHtml = ReadNestedHtml(item, "short_description");
        // Tags are removed before entity decoding, so encoded angle brackets in the text are not
        // treated as tags.
        var shortText = DecodeText(HtmlTagRegex.Replace(shortHtml, " "));
        if (shortText.Length == 0)
            return null;

        if (string.Equals(shortText, requestedCode, StringComparison.Ordinal))
            return requestedCode;

        var match = IsbnLabelRegex.Match(shortText);
        if (!match.Success)
            return null;

        var digits = match.Groups[1].Value;
        if (!string.Equals(digits, requestedCode, StringComparison.Ordinal))
            return null;

        return requestedCode;
    }

    private static string ReadNestedHtml(JsonElement item, string property)
    {
        if (!item.TryGetProperty(property, out var node) ||
            node.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        return ReadString(node, "html") ?? string.Empty;
    }

    /// <summary>
    /// The minimum and maximum nodes must agree on final price, regular price and currency, so a
    /// product with a price spread is rejected. Amounts must be positive, and final must equal
    /// regular. For example, min {900, 900, UYU} with an identical max yields price 900.
    /// </summary>
    private static bool TryReadPriceRange(
        JsonElement item,
        out decimal price,
        out decimal? originalPrice,
        out string? currency)
    {
        price = 0m;
        originalPrice = null;
        currency = null;

        if (!item.TryGetProperty("price_range", out var range) ||
            range.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!TryReadPriceNode(range, "minimum_price", out var minFinal, out var minRegular, out var curMin))
            return false;
        if (!TryReadPriceNode(range, "maximum_price", out var maxFinal, out var maxRegular, out var curMax))
            return false;

        if (minFinal != maxFinal || minRegular != maxRegular)
            return false;

        if (!string.Equals(curMin, curMax, StringComparison.Ordinal))
            return false;

        if (minFinal <= 0 || minRegular <= 0 || minRegular < minFinal)
            return false;

        if (minFinal != minRegular)
            return false;

        price = minFinal;
        originalPrice = minRegular > minFinal ? minRegular : null;
        currency = curMin;
        return true;
    }

    /// <summary>
    /// The final and regular amounts under one node must carry the same currency string.
    /// </summary>
    private static bool TryReadPriceNode(
        JsonElement range,
        string nodeName,
        out decimal finalPrice,
        out decimal regularPrice,
        out string? currency)
    {
        finalPrice = 0m;
        regularPrice = 0m;
        currency = null;

        if (!range.TryGetProperty(nodeName, out var node) ||
            node.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!TryReadMoneyNode(node, "final_price", out finalPrice, out var cur1))
            return false;
        if (!TryReadMoneyNode(node, "regular_price", out regularPrice, out var cur2))
            return false;

        if (!string.Equals(cur1, cur2, StringComparison.Ordinal))
            return false;

        currency = cur1;
        return true;
    }

    /// <summary>
    /// The currency must be non-blank; the value may be a JSON number or a numeric string.
    /// </summary>
    private static bool TryReadMoneyNode(
        JsonElement node,
        string property,
        out decimal value,
        out string? currency)
    {
        value = 0m;
        currency = null;

        if (!node.TryGetProperty(property, out var amount) ||
            amount.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        currency = ReadString(amount, "currency");
        if (string.IsNullOrWhiteSpace(currency))
            return false;

        return TryReadDecimal(amount, "value", out value);
    }

    /// <summary>
    /// url_key is preferred, with leading slashes removed. For example, "/mi-libro" becomes
    /// "{base}/mi-libro.html" when the suffix is on. Otherwise canonical_url is used as-is when it
    /// is absolute, or appended to the base when it is relative; with neither value present, the
    /// result is null.
    /// </summary>
    private static string? BuildMagentoLink(string baseUrl, JsonElement item, bool appendHtmlSuffix)
    {
        var urlKey = ReadString(item, "url_key");
        if (!string.IsNullOrWhiteSpace(urlKey))
        {
            var slug = urlKey.Trim().TrimStart('/');
            return appendHtmlSuffix
                ? $"{baseUrl}/{slug}.html"
                : $"{baseUrl}/{slug}";
        }

        var canonical = ReadString(item, "canonical_url");
        if (!string.IsNullOrWhiteSpace(canonical))
        {
            var candidate = canonical.Trim();
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var absolute) && absolute != null)
                return candidate;

            return $"{baseUrl}/{candidate.TrimStart('/')}";
        }

        return null;
    }

    /// <summary>
    /// The percentage is rounded half away from zero. For example, 850 against 1000 gives 15%, and
    /// 12.5% becomes 13%. 999.99 against 1000 gives 0.001, which rounds to 0 and takes the "menor
    /// al 1%" branch.
    /// </summary>
    private static string? BuildPriceCondition(decimal price, decimal? originalPrice)
    {
        if (originalPrice == null || originalPrice.Value <= price)
            return "precio general";

        var pct = (int)Math.Round(
            (originalPrice.Value - price) / originalPrice.Value * 100m,
            MidpointRounding.AwayFromZero);
        if (pct < 1)
            return "precio general con descuento menor al 1% sobre lista";

        return $"precio general con descuento {pct.ToString(System.Globalization.CultureInfo.InvariantCulture)}% sobre lista";
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string. The 0–4 range keeps the divisor in TryReadMoney
    /// between 1 and 10000.
    /// </summary>
    private static bool TryReadMinorUnit(JsonElement prices, out int minorUnit)
    {
        minorUnit = 0;
        if (!prices.TryGetProperty("currency_minor_unit", out var node))
            return false;

        var ok = node.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(
                node.GetString(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out minorUnit),
            JsonValueKind.Number => node.TryGetInt32(out minorUnit),
            _ => false
        };

        return ok && minorUnit >= 0 && minorUnit <= 4;
    }

    /// <summary>
    /// Divides the parsed integer by 10 to the power of minorUnit. For example, "125000" with minor
    /// unit 2 gives 1250.00. NumberStyles.Number also admits a sign, a decimal point and group
    /// separators.
    /// </summary>
    private static bool TryReadMoney(
        JsonElement prices,
        string property,
        int minorUnit,
        out decimal value)
    {
        value = 0m;
        var raw = ReadString(prices, property);
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        if (!decimal.TryParse(
                raw.Trim(),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var integer))
        {
            return false;
        }

        decimal divisor = 1m;
        for (var i = 0; i < minorUnit; i++)
            divisor *= 10m;

        value = integer / divisor;
        return true;
    }

    /// <summary>
    /// Float style allows an exponent and a decimal point but not group separators; the method also
    /// accepts JSON numbers directly.
    /// </summary>
    private static bool TryReadDecimal(JsonElement element, string property, out decimal value)
    {
        value = 0m;
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var node))
        {
            return false;
        }

        return node.ValueKind switch
        {
            JsonValueKind.String => decimal.TryParse(
                node.GetString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value),
            JsonValueKind.Number => node.TryGetDecimal(out value),
            _ => false
        };
    }

    /// <summary>
    /// Accepts a JSON number or an integer string.
    /// </summary>
    private static bool TryReadInt(JsonElement element, string property, out int value)
    {
        value = 0;
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var node))
        {
            return false;
        }

        return node.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(
                node.GetString(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out value),
            JsonValueKind.Number => node.TryGetInt32(out value),
            _ => false
        };
    }

    /// <summary>
    /// Returns null when the element is not an object, the property is missing, or its value is not
    /// a JSON string, so a numeric SKU reads as null.
    /// </summary>
    private static string? ReadString(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var node))
        {
            return null;
        }

        return node.ValueKind == JsonValueKind.String ? node.GetString() : null;
    }

    /// <summary>
    /// Only the JSON literal true counts; the string "true" does not.
    /// </summary>
    private static bool IsTrue(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(property, out var node) &&
        node.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Null or whitespace input becomes an empty string, which callers treat as missing.
    /// </summary>
    private static string DecodeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return WebUtility.HtmlDecode(value).Trim();
    }

    /// <summary>
    /// Returns the first image with a non-blank src, or an empty string when there is none.
    /// </summary>
    private static string ReadFirstImageUrl(JsonElement product)
    {
        if (!product.TryGetProperty("images", out var images) ||
            images.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        foreach (var image in images.EnumerateArray())
        {
            var src = ReadString(image, "src");
            if (!string.IsNullOrWhiteSpace(src))
                return src.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns an empty string when image or its url is absent or blank.
    /// </summary>
    private static string ReadImageUrl(JsonElement item)
    {
        if (!item.TryGetProperty("image", out var image) ||
            image.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        var url = ReadString(image, "url");
        if (!string.IsNullOrWhiteSpace(url))
            return url.Trim();

        return string.Empty;
    }

    /// <summary>
    /// Relative or unparsable links fail.
    /// </summary>
    private static bool IsTrustedLink(string link, string allowedHost)
    {
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) || uri == null)
            return false;

        return IsAuthorizedUri(uri, allowedHost);
    }

    private static bool IsAuthorizedUri(Uri uri, string allowedHost)
    {
        return string.Equals(uri.Scheme, Uri.UriSchemeHttps,
                   StringComparison.OrdinalIgnoreCase) &&
               uri.Port == 443 &&
               string.Equals(uri.Host, allowedHost, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<string?> GetAsync(
        HttpMethod method,
        string url,
        string? jsonBody,
        string allowedHost,
        CancellationToken ct)
    {
        // Disposing the request also disposes any JSON content attached to it.
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Accept.ParseAdd("application/json");

        if (jsonBody != null)
        {
            request.Content = new StringContent(
                jsonBody,
                Encoding.UTF8,
                "application/json");
        }

        // ResponseHeadersRead lets the host and status be checked before the body is read. The
        // linked token also bounds ReadAsStringAsync.
        using var response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        // RequestMessage.RequestUri reflects the last request after any redirects the handler
        // followed. If that request was not on the store's host, the body is discarded unread.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri == null || !IsAuthorizedUri(finalUri, allowedHost))
            return null;

        // 404 and 410 mean "not found" and return null. Any other non-success status throws
        // HttpRequestException from EnsureSuccessStatusCode.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }
}
