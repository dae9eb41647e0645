/*
 * Looks up a barcode at two fixed Uruguay storefronts and returns a UYU-priced ResultadoMarket
 * only when a product page proves that barcode, or null otherwise. SearchAsync checks the market
 * key and the code, adds a 12-second overall limit and dispatches to one of two paths.
 * SearchFarmashopAsync reads the storefront search page and needs exactly one product link.
 * SearchLOiAsync derives a merchant SKU from the barcode, reads a JSON feed and then the linked
 * page. Both paths need TryReadSingleProductJsonLd to find exactly one Product node with one
 * currency, one positive price and one in-stock availability; the FarmashopMarket path also checks
 * that price against the page's SKU price box. The only instance state is the caller's HttpClient,
 * and every parsing helper is static.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;




namespace sistemaStock.Services;



// Public-source resolver for Uruguay retailers whose product pages publish
// product identity and price together. A product is accepted only when the
// page's own Product JSON-LD declares the requested barcode.
public sealed class UruguaySpecialtyMarketProvider {



    /// <summary>
    /// These market keys are also the MarketHosts keys, and SearchAsync switches on the same exact
    /// ordinal strings.
    /// </summary>
    internal const string LOiMarket = "UY_LOi";

    public const string FarmashopMarket = "UY_Farmashop";
    /// <summary>
    /// Every ResultadoMarket built here carries this country and currency, and CurrencyCodeUyu is
    /// the only priceCurrency a page may declare.
    /// </summary>
    const string CountryCodeUy = "UY";
    const string CurrencyCodeUyu = "UYU";

    /// <summary>
    /// The LOi path fetches only from LOiHostName, through IsSafeLOiUri, and keeps images only from
    /// LOiHostName or LOiImageHostName, compared case-insensitively.
    /// </summary>
    const string LOiBaseUrl = "https://loi.com.uy";
    const string LOiHostName = "loi.com.uy";
    const string LOiImageHostName = "de2kqc9pq55cj.cloudfront.net";

    // Only thirteen-digit codes with this prefix are looked up at LOi.
    const string LOiObservedGtinPrefix = "6902330";

    /// <summary>
    /// Caps each LOi response at 524,288 bytes. GetBoundedTextAsync enforces this on both the
    /// declared Content-Length and the bytes actually read.
    /// </summary>
    const int LOiMaxBodyBytes = 512 * 1024;
    // Bounds the complete chain of requests for one lookup so a slow retailer
    // cannot hold the caller indefinitely.
    static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(12);


    // The HTTP client is supplied by the caller.
    readonly HttpClient _http;


    /// <summary>
    /// A missing client fails here at construction rather than on the first lookup.
    /// </summary>
    public UruguaySpecialtyMarketProvider(HttpClient http) {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    // Uruguay specialty retailers are fixed HTTPS hosts with a server-side search
    // contract. Only the hosts declared here can receive the supplied EAN.
    static readonly Dictionary<string, string> MarketHosts = new(StringComparer.Ordinal) {
        [FarmashopMarket] = "https://tienda.farmashop.com.uy",
        [LOiMarket] = LOiBaseUrl
    };

    /// <summary>
    /// Singleline lets the lazy .*? groups span line breaks inside script and div bodies, and
    /// IgnoreCase accepts any case in tag and attribute names.
    /// </summary>
    const RegexOptions HtmlRegexOptions =
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

    /// <summary>
    /// The lazy body capture stops at the first closing script tag, so consecutive JSON-LD scripts
    /// become separate matches rather than one merged span.
    /// </summary>
    static readonly Regex JsonLdBlockRegex = new(
        @"<script[^>]*type\s*=\s*[""']application/ld\+json[""'][^>]*>(?<json>.*?)</script>", HtmlRegexOptions);

    /// <summary>
    /// Matches only opening anchor tags; HrefAttributeRegex then reads the href inside each tag, so
    /// attribute order within the tag does not matter.
    /// </summary>
    static readonly Regex AnchorTagRegex = new(@"<a\s[^>]*>", HtmlRegexOptions);

    static readonly Regex HrefAttributeRegex = new(@"href\s*=\s*[""'](?<href>[^""']+)[""']", HtmlRegexOptions);

    /// <summary>
    /// Reads the search page's result counter as digits only; only the first occurrence in the page
    /// is used.
    /// </summary>
    static readonly Regex SearchTotalResultsRegex = new(
        @"id=[""']search-total-results[""'][^>]*>(?<count>\d+)<", HtmlRegexOptions);

    /// <summary>
    /// Needs the id attribute before the class in the same tag. Captures the SKU from
    /// product-price-&lt;sku&gt; and the raw price text up to the next tag.
    /// </summary>
    static readonly Regex FarmashopRegularPriceRegex = new(
        @"id=[""']product-price-(?<sku>\d+)[""'][^>]*class=[""'][^""']*regular_price[^""']*[""'][^>]*>(?<price>[^<]+)<",
        HtmlRegexOptions);

    /// <summary>
    /// Captures everything up to the first closing div, so the old price must sit in that div's
    /// text or in inline tags before it closes.
    /// </summary>
    static readonly Regex FarmashopOldPriceRegex = new(
        @"<div[^>]*class=[""'][^""']*old_price[^""']*[""'][^>]*>(?<inner>.*?)</div>", HtmlRegexOptions);

    static readonly Regex FarmashopSantanderBlockRegex = new(
        @"<div[^>]*santander_price_label[^>]*>(?<inner>.*?)</div>", HtmlRegexOptions);

    /// <summary>
    /// Reads a whole-number percent such as '15%' from the attribute. It is applied to the full
    /// block match, so an attribute on the opening div is found.
    /// </summary>
    static readonly Regex FarmashopSantanderPercentRegex = new(
        @"data-santander-percent=[""'](?<percent>\d+)%[""']", HtmlRegexOptions);

    /// <summary>
    /// Captures the SKU from product-santander-price-&lt;sku&gt; and the inner text up to the first
    /// closing div, which TryParseUruguayMoney then scans for a number.
    /// </summary>
    static readonly Regex FarmashopSantanderPriceRegex = new(
        @"id=[""']product-santander-price-(?<sku>\d+)[""'][^>]*>(?<inner>.*?)</div>", HtmlRegexOptions);

    /// <summary>
    /// The \b around price-box accepts it as one class token among others but not as part of a
    /// longer token such as price-boxes.
    /// </summary>
    static readonly Regex FarmashopPriceBoxOpenRegex = new(
        @"<div\b[^>]*class\s*=\s*[""'][^""']*\bprice-box\b[^""']*[""'][^>]*>", HtmlRegexOptions);

    /// <summary>
    /// Matches both opening and closing div tags so TryReadPriceBoxSlice can count nesting depth.
    /// </summary>
    static readonly Regex DivTagRegex = new(@"</?div\b[^>]*>", HtmlRegexOptions);

    /// <summary>
    /// Takes the first run that starts with a digit, so a currency sign or spacing before the
    /// amount is skipped: '$ 1.234,50' yields '1.234,50'.
    /// </summary>
    static readonly Regex MoneyTokenRegex = new(@"\d[\d.,]*", RegexOptions.CultureInvariant);

    /// <summary>
    /// Example: slug 'crema-200-ml' yields value '200' and unit 'ml'. The unit must end at a word
    /// boundary, so 'mlx' is not read as ml.
    /// </summary>
    static readonly Regex SizeTokenRegex = new(
        @"(?<value>\d{1,4}(?:[.,]\d{1,2})?)[\s\-_]*(?<unit>unidades|un|ml|l|kg|mg|g|cc|cm|mm|oz)\b", HtmlRegexOptions);

    /// <summary>
    /// Returns false for null and for any key that is not in MarketHosts, using ordinal comparison.
    /// </summary>
    public static bool IsKnownMarket(string? market) =>
        market is not null && MarketHosts.ContainsKey(market);

    /// <summary>
    /// Returns null for an unknown market, for a code that is not a numeric global trade code, or
    /// for any page that fails a check. HTTP errors other than 404 and 410 throw from
    /// EnsureSuccessStatusCode. When the 12-second limit runs out, the pending call throws a
    /// cancellation exception rather than returning null.
    /// </summary>
    public async Task<ResultadoMarket?> SearchAsync(string market, string? ean, CancellationToken token) {
        if (market is null || !MarketHosts.TryGetValue(market, out var baseUrl)
            || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
            || baseUri is null) return null;
        var requestedCode = NormalizeRequestedCode(ean);
        if (requestedCode is null) return null;

        // The linked source cancels on the caller's token or after TotalTimeout, whichever comes
        // first. Disposing it when the method ends releases its timer.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TotalTimeout);
        var ct = timeout.Token;
        // A key added to MarketHosts but not to this switch falls to the null arm.
        return market switch {
            FarmashopMarket => await SearchFarmashopAsync(baseUrl, baseUri, requestedCode, ct).ConfigureAwait(false),
            LOiMarket => await SearchLOiAsync(requestedCode, ct).ConfigureAwait(false),
            _ => null
        };
    }

    /// <summary>
    /// Example: ' 1234567890123 ' trims to 13 digits and then goes to
    /// MarketProductIdentity.IsGlobalTradeCode, while '123-456' fails the digit check and returns
    /// null.
    /// </summary>
    static string? NormalizeRequestedCode(string? ean) {
        if (ean is null) return null;
        var value = ean.Trim();
        // Only ASCII 0 to 9 pass. Letters, signs, inner spaces and non-ASCII digits reject the
        // code before any request URL is built.
        if (value.Length == 0 || value.Any(static c => c is < '0' or > '9')) return null;

        // Only numeric global trade codes may enter a retailer search or page read.
        return MarketProductIdentity.IsGlobalTradeCode(value) ? value : null;
    }


    /// <summary>
    /// requestedCode is already digits only, which is why it can be appended to the query string
    /// without escaping.
    /// </summary>
    async Task<ResultadoMarket?> SearchFarmashopAsync(string baseUrl, Uri baseUri, string requestedCode, CancellationToken ct) {
        // Use the storefront's own search and submit only the requested barcode.
        var url = baseUrl + "/catalogsearch/result/?q=" + requestedCode;

        // GetTextAsync returns null when the response's request host is not the storefront host,
        // or when the page is 404 or 410.
        var searchHtml = await GetTextAsync(url, "text/html", baseUri.Host, ct).ConfigureAwait(false);
        if (searchHtml is null) return null;

        // The retailer's own match count must be one and exactly one product link
        // must be present; several candidates cannot become a product.
        if (!TryReadSingleSearchResult(searchHtml, baseUri.Host, out var productUrl)
            || productUrl is null) return null;

        var productHtml = await GetTextAsync(productUrl, "text/html", baseUri.Host, ct).ConfigureAwait(false);
        if (productHtml is null) return null;
        return BuildFarmashopResult(productHtml, productUrl, requestedCode);
    }

    /// <summary>
    /// First, the counter must read exactly '1', so '01' or '10' fail. Then the href of each anchor
    /// with product-item-link is HTML-decoded, trimmed, normalized and de-duplicated, so one
    /// product linked from both its image and its title counts once.
    /// </summary>
    static bool TryReadSingleSearchResult(string html, string allowedHost, out string? productUrl) {
        productUrl = null;
        var total = SearchTotalResultsRegex.Match(html);
        if (!total.Success || !string.Equals(total.Groups["count"].Value, "1", StringComparison.Ordinal)) return false;

        var products = new List<string>();
        foreach (Match anchor in AnchorTagRegex.Matches(html)) {
            var tag = anchor.Value;
            if (tag.IndexOf("product-item-link", StringComparison.OrdinalIgnoreCase) < 0) continue;
            var href = HrefAttributeRegex.Match(tag);
            if (!href.Success) continue;
            // TryReadFarmashopProductPage drops the query and fragment, so links that differ only
            // in tracking parameters collapse into one entry.
            if (TryReadFarmashopProductPage(WebUtility.HtmlDecode(href.Groups["href"].Value).Trim(),
                    allowedHost, out var absolute)
                && absolute is not null
                && !products.Contains(absolute, StringComparer.Ordinal)) products.Add(absolute);
        }

        // Zero qualifying links, or two distinct pages, fail even though the counter said one.
        if (products.Count != 1) return false;
        productUrl = products[0];
        return true;
    }

    /// <summary>
    /// Relative links fail here because only absolute URIs are parsed.
    /// </summary>
    static bool TryReadFarmashopProductPage(string link, string allowedHost, out string? absolute) {
        absolute = null;
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri is null) return false;
        // Only HTTPS on port 443 at the storefront host is accepted; another host or an explicit
        // other port is refused.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, allowedHost, StringComparison.OrdinalIgnoreCase)
            || uri.Port != 443) return false;
        // A product page is an HTML document, not an asset, category shelf or feed.
        if (!uri.AbsolutePath.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) return false;
        // GetLeftPart(UriPartial.Path) keeps scheme, host and path and drops query and fragment.
        // The result is the URL later fetched, compared by IsSamePage and scanned for a size slug.
        absolute = uri.GetLeftPart(UriPartial.Path);
        return true;
    }

    /// <summary>
    /// The JSON-LD checks run first and the HTML price box is read only after them. Any failed
    /// check returns null, never a partial result.
    /// </summary>
    static ResultadoMarket? BuildFarmashopResult(string html, string productUrl, string requestedCode) {
        if (!TryReadSingleProductJsonLd(html, out var product)) return null;
        if (!string.Equals(product.OfferCurrency, CurrencyCodeUyu, StringComparison.OrdinalIgnoreCase)) return null;

        // The page must declare the requested barcode exactly.
        var identity = product.Codes.FirstOrDefault(code => string.Equals(code, requestedCode, StringComparison.Ordinal));
        // Unlike BuildLOiResult, other codes may also be declared, as long as one of them equals
        // requestedCode exactly under ordinal comparison.
        if (identity is null) return null;
        // The JSON-LD SKU is the key that selects this product's price elements below.
        if (product.Sku.Length == 0) return null;
        // Do not accept a page that declares another page (or none) as its
        // canonical product page.
        if (string.IsNullOrWhiteSpace(product.DeclaredUrl) || !IsSamePage(product.DeclaredUrl!, productUrl)) return null;

        // Only the product-price-<sku> element for this SKU is used; price boxes for other SKUs on
        // the page are not consulted.
        if (!TryReadFarmashopPriceBox(html, product.Sku, out var generalPrice, out var listPrice, out var cardBenefit)) return null;
        // The JSON-LD offer price must then equal the general price or the list price. Example:
        // with general 990 and list 1200, JSON-LD 990 or 1200 passes and 1100 fails.
        if (listPrice.HasValue && listPrice.Value < generalPrice) return null;
        // The Schema.org price must agree with the page's exact-SKU price box.
        if (product.OfferPrice != generalPrice && (!listPrice.HasValue || product.OfferPrice != listPrice.Value)) return null;

        var name = product.Name.Trim();
        if (name.Length == 0) return null;

        // Do not attach a total GTIN to a different package presentation.
        var requestedSize = TryExtractSizeToken(new Uri(productUrl).AbsolutePath);
        // Example: slug 'crema-200-ml.html' gives '200 ml' and name 'Crema 400ml' gives '400 ml',
        // so the page is rejected. If either side has no size token, the check is skipped.
        var pageSize = TryExtractSizeToken(name);
        if (requestedSize is not null && pageSize is not null
            && !string.Equals(requestedSize, pageSize, StringComparison.OrdinalIgnoreCase)) return null;

        // The trimmed name is passed in two argument positions, and the timestamp is taken in UTC
        // when the result is built.
        return new ResultadoMarket(
            generalPrice,
            name,
            product.Image,
            productUrl,
            // A list price is kept only when it is above the general price.
            listPrice.HasValue && listPrice.Value > generalPrice ? listPrice : null,
            null,
            CountryCodeUy,
            CurrencyCodeUyu,
            identity,
            name,
            BuildGeneralPriceCondition(generalPrice, listPrice, cardBenefit),
            DateTimeOffset.UtcNow,
            true,
            MarketPriceBasis.PublicGeneralUnit,
            null);
    }



    // The accepted LOi product is exact: a 13-digit barcode with the observed
    // prefix, an allowed product page, and Product/Offer JSON-LD that states
    // the public UYU general price.
    internal async Task<ResultadoMarket?> SearchLOiAsync(string ean, CancellationToken token) {
        // The code is normalized again because this internal entry point can be called directly,
        // without SearchAsync.
        var requestedCode = NormalizeRequestedCode(ean);
        // Example for the switch below: a 14-digit code that starts with '0' loses that zero and
        // becomes 13 digits. A 14-digit code starting with any other digit, or an 8- or 12-digit
        // code, gives null.
        if (requestedCode is null) return null;

        // Accept a GTIN-13 or its zero-padded GTIN-14 spelling.
        var catalogCode = requestedCode.Length switch {
            13 => requestedCode,
            14 when requestedCode[0] == '0' => requestedCode[1..],
            _ => null
        };
        // Codes without the seven-digit LOiObservedGtinPrefix stop here, before any request. For a
        // code that passes, the slice below takes characters 7 to 11, so the prefix followed by
        // '123456' gives SKU '012345'. The slice always fits because catalogCode has 13
        // characters.
        if (catalogCode is null || !catalogCode.StartsWith(LOiObservedGtinPrefix, StringComparison.Ordinal)) return null;

        // The merchant SKU is a zero followed by the five digits after the prefix.
        var discoveredSku = "0" + catalogCode[LOiObservedGtinPrefix.Length..(LOiObservedGtinPrefix.Length + 5)];

        // This method has its own timeout so that direct callers get the same 12-second bound.
        // When it is reached through SearchAsync, whichever deadline passes first cancels.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TotalTimeout);
        var ct = timeout.Token;

        // First read LOi's public feed for the merchant SKU, then the selected
        // HTTPS product page.
        var feedUrl = LOiBaseUrl + "/api/v1/products.json?q=" + Uri.EscapeDataString(discoveredSku) + "&per_page=5";
        // The feed may list up to five rows, but TryReadLOiFeedProduct rejects any answer that
        // does not have exactly one.
        var feedJson = await GetBoundedTextAsync(feedUrl, "application/json", LOiHostName, LOiMaxBodyBytes, ct).ConfigureAwait(false);
        if (feedJson is null) return null;
        if (!TryReadLOiFeedProduct(feedJson, LOiHostName, discoveredSku, out var productUrl)
            || productUrl is null) return null;

        // productUrl has already passed TryReadLOiProductPage, and GetBoundedTextAsync checks it
        // again before sending and after the response.
        var productHtml = await GetBoundedTextAsync(productUrl, "text/html", LOiHostName, LOiMaxBodyBytes, ct).ConfigureAwait(false);
        if (productHtml is null) return null;
        return BuildLOiResult(productHtml, productUrl, requestedCode);
    }

    /// <summary>
    /// Needs HTTPS, the given host, port 443, no user info and no fragment. A null URI fails, which
    /// also covers a response that has no RequestMessage.
    /// </summary>
    static bool IsSafeLOiUri(Uri? uri, string allowedHost) =>
        uri is not null
        && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
        && string.Equals(uri.Host, allowedHost, StringComparison.OrdinalIgnoreCase)
        && uri.Port == 443
        && string.IsNullOrEmpty(uri.UserInfo)
        && string.IsNullOrEmpty(uri.Fragment);

    /// <summary>
    /// Checks the URL before sending, checks the response's request URI again, then copies the body
    /// in 16 KiB chunks while counting bytes. Every failed check returns null.
    /// </summary>
    async Task<string?> GetBoundedTextAsync(string url, string accept, string allowedHost, int maxBytes, CancellationToken ct) {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var requestUri)
            || !IsSafeLOiUri(requestUri, allowedHost)) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Accept.ParseAdd(accept);
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // A request whose final URI, after any redirect the handler followed, left the allowed
        // host or port yields null before the body is read.
        if (!IsSafeLOiUri(response.RequestMessage?.RequestUri, allowedHost)) return null;
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) return null;
        // Other non-success statuses throw HttpRequestException to the caller instead of returning
        // null.
        response.EnsureSuccessStatusCode();
        // A declared length above the limit stops the call before any body is read; a missing
        // length leaves the check to the loop below.
        if (response.Content.Headers.ContentLength > maxBytes) return null;

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), ct).ConfigureAwait(false)) > 0) {
            // Example: with maxBytes 524,288, a body of exactly 524,288 bytes passes, and one more
            // byte returns null and discards what was read.
            if (buffer.Length + read > maxBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        // The body is decoded as UTF-8 whatever charset the response headers name.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// A null, blank or relative image fails TryCreate and counts as not allowed.
    /// </summary>
    static bool IsAllowedLOiImage(string? image) {
        if (!Uri.TryCreate(image, UriKind.Absolute, out var uri) || uri is null) return false;
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)) return false;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || uri.Port != 443) return false;
        return string.Equals(uri.Host, LOiHostName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, LOiImageHostName, StringComparison.OrdinalIgnoreCase);
    }

    static bool IsSchemaOrgLeaf(string? value, string expectedLeaf) {
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) || uri is null) return false;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) return false;

        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        if (!string.Equals(host, "schema.org", StringComparison.OrdinalIgnoreCase)) return false;
        return string.Equals(uri.AbsolutePath.Trim('/'), expectedLeaf, StringComparison.Ordinal);
    }

    /// <summary>
    /// On identity this is stricter than BuildFarmashopResult: every declared code must match. It
    /// does not compare the declared page URL or read an HTML price box, and the JSON-LD offer
    /// price becomes the result price.
    /// </summary>
    internal static ResultadoMarket? BuildLOiResult(string html, string productUrl, string requestedCode) {
        if (!TryReadSingleProductJsonLd(html, out var product)) return null;
        if (!string.Equals(product.OfferCurrency, CurrencyCodeUyu, StringComparison.OrdinalIgnoreCase)) return null;
        // A single code that fails MarketProductIdentity.Matches rejects the page, so a page that
        // lists barcodes of two different products is refused.
        if (product.Codes.Any(code => !MarketProductIdentity.Matches(code, requestedCode))) return null;

        var identity = product.Codes.FirstOrDefault(code => MarketProductIdentity.Matches(code, requestedCode));
        if (identity is null) return null;

        var name = product.Name.Trim();
        if (name.Length == 0) return null;
        if (product.Sku.Length == 0) return null;

        // An image outside the allowed hosts is dropped rather than discarding
        // an otherwise exact barcode and price.
        var image = IsAllowedLOiImage(product.Image) ? product.Image! : string.Empty;
        // This path reads no list price or card note, so the condition is always the plain 'precio
        // general'.
        return new ResultadoMarket(
            product.OfferPrice,
            name,
            image,
            productUrl,
            null,
            null,
            CountryCodeUy,
            CurrencyCodeUyu,
            identity,
            name,
            "precio general",
            DateTimeOffset.UtcNow,
            true,
            MarketPriceBasis.PublicGeneralUnit,
            null);
    }

    /// <summary>
    /// All three outputs are set to defaults first and are meaningful only when the method returns
    /// true.
    /// </summary>
    static bool TryReadFarmashopPriceBox(
        string html, string sku, out decimal generalPrice, out decimal? listPrice, out string? cardBenefit) {
        generalPrice = 0m;
        listPrice = null;
        cardBenefit = null;

        // A product page has exactly one regular price for its exact SKU.
        var generalHits = new List<(int Index, decimal Price)>();
        // Regular prices for other SKUs, such as related products, are skipped. A price for this
        // SKU that cannot be parsed fails the whole read.
        foreach (Match match in FarmashopRegularPriceRegex.Matches(html)) {
            if (!string.Equals(match.Groups["sku"].Value, sku, StringComparison.Ordinal)) continue;
            if (!TryParseUruguayMoney(match.Groups["price"].Value, out var value)) return false;
            generalHits.Add((match.Index, value));
        }
        // Two regular-price elements for the same SKU fail, even if their values are equal.
        if (generalHits.Count != 1) return false;
        generalPrice = generalHits[0].Price;

        // Keep all offer facts in the enclosing price-box slice. This prevents
        // related-product badges from becoming this SKU's facts.
        if (!TryReadPriceBoxSlice(html, generalHits[0].Index, out var priceBox)) return false;

        // The price box may hold at most one old_price div, and its text must parse as money.
        var oldPrices = FarmashopOldPriceRegex.Matches(priceBox);
        if (oldPrices.Count > 1) return false;
        if (oldPrices.Count == 1) {
            if (!TryParseUruguayMoney(oldPrices[0].Groups["inner"].Value, out var originalPrice)) return false;
            listPrice = originalPrice;
        }

        // A card figure is reported as a note only and must not rewrite the
        // general price.
        var santanderBlocks = FarmashopSantanderBlockRegex.Matches(priceBox);
        var santanderPrices = FarmashopSantanderPriceRegex.Matches(priceBox);
        // A label without its SKU price, or a price without its label, fails the read, as does
        // more than one of either.
        if (santanderBlocks.Count > 1 || santanderPrices.Count > 1 || santanderBlocks.Count != santanderPrices.Count) return false;
        if (santanderBlocks.Count == 1) {
            if (!string.Equals(santanderPrices[0].Groups["sku"].Value, sku, StringComparison.Ordinal)) return false;
            if (!TryParseUruguayMoney(santanderPrices[0].Groups["inner"].Value, out var cardPrice)
                || cardPrice >= generalPrice) return false;

            // The label is the text before the first inner tag, or 'tarjeta' when that text is
            // blank. Example: inner text 'Con tarjeta <span>' with a percent attribute of '20%'
            // gives 'Con tarjeta 20%'.
            var innerText = santanderBlocks[0].Groups["inner"].Value;
            var htmlTagStart = innerText.IndexOf('<');
            var label = (htmlTagStart >= 0 ? innerText[..htmlTagStart] : innerText).Trim();
            if (label.Length == 0) label = "tarjeta";
            var percent = FarmashopSantanderPercentRegex.Match(santanderBlocks[0].Value);
            cardBenefit = percent.Success ? label + " " + percent.Groups["percent"].Value + "%" : label;
        }

        // Any parsed secondary amount must preserve a physical discount basis.
        if (listPrice.HasValue && listPrice.Value < generalPrice) return false;
        return true;
    }

    /// <summary>
    /// Example: a price-box opens at index 100 and the price sits at 180. The divs from 100 on go
    /// open (depth 1), open (2), close (1), close (0), and the last close ends at 260. Because 180
    /// &lt; 260, box becomes html[100..260].
    /// </summary>
    static bool TryReadPriceBoxSlice(string html, int anchorIndex, out string box) {
        box = string.Empty;
        // Select the last price-box node that opens before the exact regular price.
        Match? containing = null;
        foreach (Match match in FarmashopPriceBoxOpenRegex.Matches(html)) {
            // Matches come in text order, so stopping at the anchor leaves the nearest opener
            // before it.
            if (match.Index >= anchorIndex) break;
            containing = match;
        }
        if (containing is null) return false;

        // The div balance must close after the anchor, proving the node encloses it.
        var depth = 0;
        // Scanning starts at the opener itself, so the first tag counted is that price-box div and
        // depth becomes 1.
        foreach (Match div in DivTagRegex.Matches(html, containing.Index)) {
            depth += div.Value.StartsWith("</", StringComparison.Ordinal) ? -1 : 1;
            if (depth == 0) {
                var end = div.Index + div.Length;
                // The box closed before the price, so it is a preceding sibling, not a container.
                if (anchorIndex >= end) return false;
                box = html[containing.Index..end];
                return true;
            }
            // A close tag with no matching open tag means the markup cannot balance from this
            // opener.
            if (depth < 0) return false;
        }
        // Running out of div tags leaves the box unclosed, which is rejected.
        return false;
    }

    /// <summary>
    /// Example: list 200 and general 150 give (50 / 200) * 100 = 25, so the text is 'precio general
    /// con descuento 25% sobre lista'. List 1000 and general 996 give 0.4, which rounds to 0, so
    /// the under-1% text is used.
    /// </summary>
    static string BuildGeneralPriceCondition(decimal generalPrice, decimal? listPrice, string? cardBenefit) {
        string condition;
        if (listPrice.HasValue && listPrice.Value > generalPrice) {
            var discount = (int)Math.Round((listPrice.Value - generalPrice) / listPrice.Value * 100m, MidpointRounding.AwayFromZero);
            condition = discount >= 1
                ? $"precio general con descuento {discount}% sobre lista"
                : "precio general con descuento menor al 1% sobre lista";
        } else {
            condition = "precio general";
        }
        // The card benefit is appended to either form and never changes the price itself.
        if (!string.IsNullOrWhiteSpace(cardBenefit)) condition += "; beneficio bancario no incluido: " + cardBenefit;
        return condition;
    }

    // Accepts only a feed answer with exactly one product whose SKU is the
    // expected one, and derives its product page URL from that row.
    internal static bool TryReadLOiFeedProduct(string json, string allowedHost, string expectedSku, out string? productUrl) {
        // Any JSON syntax error returns false. total_products must be a JSON number that fits an
        // int and equals 1; a string '1' fails.
        productUrl = null;
        try {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("total_products", out var total)
                || total.ValueKind != JsonValueKind.Number
                || !total.TryGetInt32(out var count)
                || count != 1) return false;
            if (!root.TryGetProperty("products", out var products)
                || products.ValueKind != JsonValueKind.Array
                || products.GetArrayLength() != 1) return false;

            var product = products[0];
            if (product.ValueKind != JsonValueKind.Object) return false;
            var sku = ReadString(product, "sku");
            // An empty expected SKU is refused outright, so a feed row whose sku is blank can
            // never match it.
            if (string.IsNullOrWhiteSpace(expectedSku)
                || !string.Equals(sku?.Trim(), expectedSku, StringComparison.Ordinal)) return false;
            var link = ReadString(product, "url");
            if (string.IsNullOrWhiteSpace(link)) return false;
            return TryReadLOiProductPage(link.Trim(), allowedHost, out productUrl);
        } catch (JsonException) {
            return false;
        }
    }

    /// <summary>
    /// Relative links fail, and the link must also pass IsSafeLOiUri before its path is checked.
    /// </summary>
    static bool TryReadLOiProductPage(string link, string allowedHost, out string? absolute) {
        absolute = null;
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri is null) return false;
        if (!IsSafeLOiUri(uri, allowedHost)) return false;
        // Only product pages are accepted. The fetched page must still provide
        // its own exact JSON-LD barcode.
        if (!uri.AbsolutePath.StartsWith("/ficha/", StringComparison.Ordinal)
            && !uri.AbsolutePath.StartsWith("/oferta/", StringComparison.Ordinal)) return false;
        absolute = uri.GetLeftPart(UriPartial.Path);
        return true;
    }

    // Find exactly one Product JsonLD object. A false return intentionally
    // covers both malformed product data and a page containing multiple product
    // objects, because either case makes the product unprovable for this EAN.
    static bool TryReadSingleProductJsonLd(string html, out SpecialtyProductJsonLd product) {
        product = default;
        var found = false;
        var selected = default(SpecialtyProductJsonLd);
        // Script bodies that are not valid JSON are skipped and do not fail the page. A second
        // Product node in any block, or a first one that TryReadProductJsonLd rejects, returns
        // false at once.
        foreach (Match script in JsonLdBlockRegex.Matches(html)) {
            JsonDocument document;
            try {
                document = JsonDocument.Parse(script.Groups["json"].Value);
            } catch (JsonException) {
                continue;
            }
            // The record holds only strings, a list of strings and a decimal copied out of the
            // tree, so disposing the document here leaves the selected product usable.
            using (document) {
                foreach (var candidate in EnumerateProductNodes(document.RootElement)) {
                    if (found || !TryReadProductJsonLd(candidate, out var current)) return false;
                    selected = current;
                    found = true;
                }
            }
        }
        if (!found) return false;
        product = selected;
        return true;
    }

    // Search the parsed JSON tree rather than matching key order, spacing, or
    // nesting shape. Offers, reviews and aggregate ratings are not searched for
    // the product schema.
    static IEnumerable<JsonElement> EnumerateProductNodes(JsonElement node) {
        // A Product node is yielded, and its other properties are still searched. A Product nested
        // inside another one therefore also counts and makes the page ambiguous.
        switch (node.ValueKind) {
            case JsonValueKind.Object:
                if (HasProductType(node)) yield return node;

                foreach (var property in node.EnumerateObject()) {
                    if (property.NameEquals("offers")
                        || property.NameEquals("review")
                        || property.NameEquals("aggregateRating")) continue;

                    foreach (var nested in EnumerateProductNodes(property.Value)) yield return nested;
                }
                break;

            case JsonValueKind.Array:
                foreach (var element in node.EnumerateArray()) {
                    foreach (var nested in EnumerateProductNodes(element)) yield return nested;
                }
                break;
        }
    }

    /// <summary>
    /// Checks run in this order: SKU, declared GTINs, offer facts, offer GTINs, multi-offer
    /// consistency, availability, condition, brand. The first failure returns false and leaves
    /// product at its default.
    /// </summary>
    static bool TryReadProductJsonLd(JsonElement node, out SpecialtyProductJsonLd product) {
        product = default;
        var sku = ReadString(node, "sku")?.Trim() ?? string.Empty;
        if (sku.Length == 0) return false;

        // Retain every structured page-level GTIN alias.
        var codes = ReadGtinCodes(node);
        if (codes.Count == 0) return false;

        var currencies = new List<string>();
        var prices = new List<decimal>();
        var availability = new List<string>();
        var conditions = new List<string>();
        var offers = new List<SpecialtyOfferIdentity>();
        var offerCodes = new List<string>();
        if (node.TryGetProperty("offers", out var offersNode)) CollectOfferFacts(
            offersNode, currencies, prices, availability, conditions, offers, offerCodes);

        // Zero or multiple currency/price facts mean the product identity cannot
        // be bridged to one public monetary claim.
        if (currencies.Count != 1 || prices.Count != 1 || availability.Count != 1) return false;
        // Every GTIN that a priced offer declares must match one of the product's own codes, so an
        // offer naming a different barcode rejects the product.
        if (offerCodes.Any(code => !codes.Any(declared =>
            MarketProductIdentity.Matches(declared, code)))) return false;
        // With a single priced offer, neither its SKU nor its seller is required.
        if (offers.Count > 1) {
            // Several priced offers are accepted only when every offer carries
            // the page SKU and the same seller.
            var expectedSku = offers[0].Sku;
            var expectedSeller = offers[0].Seller;
            if (expectedSku.Length == 0 || expectedSeller.Length == 0
                || !string.Equals(expectedSku, sku, StringComparison.Ordinal)) return false;
            for (var index = 1; index < offers.Count; index++) {
                if (!string.Equals(offers[index].Sku, expectedSku, StringComparison.Ordinal)
                    || !string.Equals(offers[index].Seller, expectedSeller, StringComparison.OrdinalIgnoreCase)) return false;
            }
        }
        // The offered unit must be declared in stock and, if stated, new.
        if (!IsSchemaOrgLeaf(availability[0], "InStock")) return false;
        // An offer set that mixes condition values fails. No condition at all is allowed.
        if (conditions.Count > 1
            || conditions.Count == 1 && !IsSchemaOrgLeaf(conditions[0], "NewCondition")) return false;
        // Brand may be a string, an object with a name, or an array of those. A missing or blank
        // brand rejects the product.
        if (ReadOrganizationName(node, "brand").Length == 0) return false;

        // The name may still be empty here; both result builders reject an empty trimmed name
        // later. DeclaredUrl stays null when the node has no string url.
        product = new SpecialtyProductJsonLd(
            ReadString(node, "name")?.Trim() ?? string.Empty,
            ReadImage(node) ?? string.Empty,
            sku,
            ReadString(node, "url")?.Trim(),
            codes,
            currencies[0],
            prices[0]);
        return true;
    }

    // gtin, gtin8, gtin12, gtin13 and gtin14 are distinct structured aliases.
    // Collect them all without collapsing different barcode spellings.
    static List<string> ReadGtinCodes(JsonElement node) {
        // Example: gtin13 '1234567890123' and gtin '1234567890123' give one entry, while gtin14
        // '01234567890123' is kept as a separate spelling.
        var codes = new List<string>();
        var names = new[] { "gtin", "gtin8", "gtin12", "gtin13", "gtin14" };
        foreach (var name in names) {
            if (!node.TryGetProperty(name, out var raw)) continue;
            foreach (var code in SplitCodes(raw)) {
                // A token that fails MarketProductIdentity.IsGlobalTradeCode is dropped silently
                // rather than rejecting the node.
                if (MarketProductIdentity.IsGlobalTradeCode(code)
                    && !codes.Contains(code, StringComparer.Ordinal)) codes.Add(code);
            }
        }
        return codes;
    }

    /// <summary>
    /// Example: '123, 456|789 012' yields 123, 456, 789 and 012. A GTIN written as a JSON number,
    /// object or boolean yields nothing.
    /// </summary>
    static IEnumerable<string> SplitCodes(JsonElement raw) {
        switch (raw.ValueKind) {
            case JsonValueKind.String:
                foreach (var segment in (raw.GetString() ?? string.Empty).Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
                    foreach (var token in segment.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                        yield return token.Trim();
                break;
            case JsonValueKind.Array:
                foreach (var element in raw.EnumerateArray()) {
                    foreach (var code in SplitCodes(element)) yield return code;
                }
                break;
        }
    }

    // Offers can be a single Offer or an array. Retain textual facts and let
    // the caller reject any ambiguous multiplicity.
    static void CollectOfferFacts(
        JsonElement node,
        List<string> currencies,
        List<decimal> prices,
        List<string> availability,
        List<string> conditions,
        List<SpecialtyOfferIdentity> offers,
        List<string> offerCodes) {
        // Each list is de-duplicated, so two offers with the same price and currency count as one
        // fact. Differing values pile up, and TryReadProductJsonLd rejects them.
        switch (node.ValueKind) {
            case JsonValueKind.Object: {
                var currency = ReadString(node, "priceCurrency");
                if (!string.IsNullOrWhiteSpace(currency)) {
                    var value = currency.Trim();
                    if (!currencies.Contains(value, StringComparer.OrdinalIgnoreCase)) currencies.Add(value);
                }
                // price, lowPrice and highPrice share one list, so an offer whose lowPrice and
                // highPrice differ produces two prices and the product fails.
                AddOfferPrice(node, "price", prices);
                AddOfferPrice(node, "lowPrice", prices);
                AddOfferPrice(node, "highPrice", prices);
                var currentAvailability = ReadString(node, "availability");
                if (!string.IsNullOrWhiteSpace(currentAvailability)) {
                    var value = currentAvailability.Trim();
                    if (!availability.Contains(value, StringComparer.OrdinalIgnoreCase)) availability.Add(value);
                }
                var currentCondition = ReadString(node, "itemCondition");
                if (!string.IsNullOrWhiteSpace(currentCondition)) {
                    var value = currentCondition.Trim();
                    if (!conditions.Contains(value, StringComparer.OrdinalIgnoreCase)) conditions.Add(value);
                }

                // Record seller identity only for the offer container that owns
                // a priced fact.
                if (HasOfferPrice(node)) {
                    offers.Add(new SpecialtyOfferIdentity(
                        ReadString(node, "sku")?.Trim() ?? string.Empty,
                        ReadOrganizationName(node, "seller")));
                    foreach (var code in ReadGtinCodes(node)) {
                        if (!offerCodes.Contains(code, StringComparer.Ordinal)) offerCodes.Add(code);
                    }
                }

                // Offers nested inside an offer, such as an aggregate that lists its members, are
                // walked with the same lists.
                if (node.TryGetProperty("offers", out var nested)) CollectOfferFacts(
                    nested, currencies, prices, availability, conditions, offers, offerCodes);
                break;
            }
            case JsonValueKind.Array:
                foreach (var element in node.EnumerateArray()) CollectOfferFacts(
                    element, currencies, prices, availability, conditions, offers, offerCodes);
                break;
        }
    }

    /// <summary>
    /// Presence alone counts, even when the value is zero or cannot be parsed, so such an offer
    /// still adds an identity entry.
    /// </summary>
    static bool HasOfferPrice(JsonElement node) => node.TryGetProperty("price", out _)
        || node.TryGetProperty("lowPrice", out _)
        || node.TryGetProperty("highPrice", out _);

    static void AddOfferPrice(JsonElement node, string property, List<decimal> prices) {
        // Zero, negative or unreadable values are ignored and do not count toward the one-price
        // rule.
        if (!TryReadDecimal(node, property, out var value) || value <= 0m) return;

        // Decimal equality ignores scale, so 100 and 100.00 are stored once.
        if (!prices.Contains(value)) prices.Add(value);
    }

    /// <summary>
    /// The match is on the whole value, ignoring case: 'product' qualifies, but 'ProductGroup' or a
    /// prefixed type such as 'schema:Product' does not.
    /// </summary>
    static bool HasProductType(JsonElement root) {
        if (!root.TryGetProperty("@type", out var type)) return false;

        return type.ValueKind switch {
            JsonValueKind.Array => type.EnumerateArray().Any(item =>
                item.ValueKind == JsonValueKind.String
                && string.Equals(item.GetString(), "Product", StringComparison.OrdinalIgnoreCase)),
            JsonValueKind.String => string.Equals(type.GetString(), "Product", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// Example: the array [{"name":" "}, "Brand A"] returns 'Brand A', the first non-blank entry.
    /// Numbers, booleans and missing properties give an empty string.
    /// </summary>
    static string ReadOrganizationName(JsonElement node, string property) {
        if (!node.TryGetProperty(property, out var organization)) return string.Empty;

        // Only an object, a direct string or an array of those is usable.
        return organization.ValueKind switch {
            JsonValueKind.String => organization.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Object => ReadString(organization, "name")?.Trim() ?? string.Empty,
            JsonValueKind.Array => organization.EnumerateArray()
                .Select(item => item.ValueKind == JsonValueKind.Object
                    ? ReadString(item, "name")?.Trim() ?? string.Empty
                    : item.ValueKind == JsonValueKind.String
                        ? item.GetString()?.Trim() ?? string.Empty
                        : string.Empty)
                .FirstOrDefault(name => name.Length > 0) ?? string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Returns null when no usable URL is found, and TryReadProductJsonLd turns that into an empty
    /// string. An array yields its first non-blank url or string.
    /// </summary>
    static string? ReadImage(JsonElement node) {
        if (!node.TryGetProperty("image", out var image)) return null;

        static string? FromObject(JsonElement value) =>
            value.ValueKind == JsonValueKind.Object ? ReadString(value, "url")?.Trim() : null;

        return image.ValueKind switch {
            JsonValueKind.String => image.GetString()?.Trim(),
            JsonValueKind.Object => FromObject(image),
            JsonValueKind.Array => image.EnumerateArray()
                .Select(item => item.ValueKind switch {
                    JsonValueKind.Object => ReadString(item, "url")?.Trim(),
                    JsonValueKind.String => item.GetString()?.Trim(),
                    _ => null
                })
                .FirstOrDefault(url => !string.IsNullOrWhiteSpace(url)),
            _ => null
        };
    }

    /// <summary>
    /// Scheme, query and fragment are ignored, and paths compare case-insensitively without a
    /// trailing slash, so '/a.html/' and '/A.html' on the same host match.
    /// </summary>
    static bool IsSamePage(string declaredUrl, string pageUrl) {
        if (!Uri.TryCreate(declaredUrl?.Trim(), UriKind.Absolute, out var declared) || declared is null) return false;
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var actual) || actual is null) return false;
        return string.Equals(declared.Host, actual.Host, StringComparison.OrdinalIgnoreCase)
            && string.Equals(declared.AbsolutePath.TrimEnd('/'), actual.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }

    // Only pull distinctive package tokens from the slug/name.
    static string? TryExtractSizeToken(string text) {
        // Only the first size token is used. A comma decimal becomes a dot and the unit is
        // lowercased, so '1,5 L' and '1.5l' both give '1.5 l'.
        var match = SizeTokenRegex.Match(text);
        if (!match.Success) return null;
        var number = match.Groups["value"].Value.Replace(',', '.');
        var unit = match.Groups["unit"].Value.ToLowerInvariant();
        return number + " " + unit;
    }

    /// <summary>
    /// Only the first numeric token in the text is parsed, and the result must be positive. Blank
    /// text, text without digits, or a parse failure returns false with value 0.
    /// </summary>
    static bool TryParseUruguayMoney(string? raw, out decimal value) {
        value = 0m;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var match = MoneyTokenRegex.Match(raw);
        if (!match.Success) return false;

        var token = match.Value;
        var comma = token.LastIndexOf(',');
        var dot = token.LastIndexOf('.');
        if (comma >= 0 && dot >= 0) {
            // The later separator is the decimal mark; the other is grouping.
            token = comma > dot
                ? token.Replace(".", string.Empty).Replace(',', '.')
                : token.Replace(",", string.Empty);
        } else if (dot >= 0) {
            // A lone separator followed by three digits is a Uruguay price group.
            var decimals = token.Length - dot - 1;
            // Example: '1.234' becomes 1234, while '12.50' keeps its dot as the decimal mark.
            if (decimals == 3) token = token.Replace(".", string.Empty);
        } else if (comma >= 0) {
            // Example: '1,234' has three digits after the comma and becomes 1234, while '234,5'
            // becomes 234.5.
            var decimals = token.Length - comma - 1;
            token = decimals == 3 && token.Length > 4
                ? token.Replace(",", string.Empty)
                : token.Replace(',', '.');
        }

        // A zero amount such as '0,00' is refused along with unparseable text.
        return decimal.TryParse(token, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0m;
    }

    /// <summary>
    /// Sends first, then compares only the host of the response's request URI with allowedHost. The
    /// body is read whole, as a string.
    /// </summary>
    async Task<string?> GetTextAsync(string url, string accept, string allowedHost, CancellationToken ct) {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd(accept);
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        var requestUri = response.RequestMessage?.RequestUri;
        if (requestUri is null || !string.Equals(requestUri.Host, allowedHost, StringComparison.OrdinalIgnoreCase)) return null;
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Strings are parsed with NumberStyles.Float in the invariant culture, so '1234.50' works but
    /// '1,234.50' does not. A failed parse leaves value at 0.
    /// </summary>
    static bool TryReadDecimal(JsonElement element, string property, out decimal value) {
        value = 0;
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var raw)) return false;
        return raw.ValueKind switch {
            JsonValueKind.String => decimal.TryParse(raw.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value),
            JsonValueKind.Number => raw.TryGetDecimal(out value),
            _ => false
        };
    }

    /// <summary>
    /// Returns null for a missing property, a non-string value or a non-object element, which lets
    /// callers chain ?.Trim().
    /// </summary>
    static string? ReadString(JsonElement element, string property) {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var raw)) return null;
        return raw.ValueKind == JsonValueKind.String ? raw.GetString() : null;
    }

    /// <summary>
    /// Codes holds every accepted GTIN spelling, and OfferCurrency and OfferPrice are the single
    /// values that survived the multiplicity checks in TryReadProductJsonLd.
    /// </summary>
    readonly record struct SpecialtyProductJsonLd(
        string Name,
        string Image,
        string Sku,
        string? DeclaredUrl,
        IReadOnlyList<string> Codes,
        string OfferCurrency,
        decimal OfferPrice);

    // The SKU and seller of one priced offer.
    readonly record struct SpecialtyOfferIdentity(string Sku, string Seller);
}
