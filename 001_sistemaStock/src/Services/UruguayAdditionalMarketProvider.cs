/*
 * Looks up one product by a numeric trade code on a single configured Uruguayan storefront and
 * turns its page into a USD market result, or returns null whenever the evidence is missing or
 * ambiguous. SearchAsync validates the code and fetches the search page under one shared time
 * budget. It then requires exactly one result card whose title carries the code, and fetches that
 * product page. TryBuildOffer cross-checks the visible H1, the visible price, one matching JSON-LD
 * Product block, stock state, condition, previous price and image before anything is returned. All
 * parsing is done with regular expressions and System.Text.Json over raw HTML, and the only
 * instance state is the injected HttpClient.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

public sealed class UruguayAdditionalMarketProvider
{
    /// <summary>
    /// Public key of the only entry in MarketHosts; callers pass this exact string, compared
    /// ordinally, to IsKnownMarket and SearchAsync.
    /// </summary>
    public const string BanifoxMarket = "UY_Banifox";

    private const string CountryCodeUy = "UY";
    private const string CurrencyCodeUsd = "USD";
    /// <summary>
    /// Upper bound on distinct payment-discount names collected by ReadConditionalPaymentDiscounts;
    /// later matches are not read.
    /// </summary>
    private const int MaxConditionalDiscounts = 3;
    private const string PaymentDiscountMarker = "2% DE DESCUENTO";

    /// <summary>
    /// One budget for the whole lookup: the search-page and product-page requests share the linked
    /// token created in SearchAsync, so together they must finish within ten seconds.
    /// </summary>
    private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Maps a market key to its base URL without a trailing slash; SearchAsync appends paths
    /// directly after it.
    /// </summary>
    private static readonly Dictionary<string, string> MarketHosts = new(StringComparer.Ordinal)
    {
        [BanifoxMarket] = "https://www.banifox.com"
    };

    /// <summary>
    /// Matches whole digit runs only: the lookarounds stop a match from starting or ending inside a
    /// longer run, so in 'ref123456x' the single match is 123456, never a fragment of it.
    /// </summary>
    private static readonly Regex DigitRunRegex = new(@"(?<!\d)\d+(?!\d)", RegexOptions.CultureInvariant);
    /// <summary>
    /// The lazy body capture stops at the first closing script tag, so consecutive ld+json blocks
    /// are matched one by one instead of merged.
    /// </summary>
    private static readonly Regex JsonLdBlockRegex = new(
        @"<script[^>]*type\s*=\s*[""']application/ld\+json[""'][^>]*>(?<json>.*?)</script>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex H1Regex = new(
        @"<h1[^>]*>(?<title>.*?)</h1>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the first section whose class list contains the word listados; the lazy body ends
    /// at the first closing section tag.
    /// </summary>
    private static readonly Regex ResultsSectionRegex = new(
        @"<section[^>]*class\s*=\s*[""'][^""']*\blistados\b[^""']*[""'][^>]*>(?<body>.*?)</section>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ResultItemRegex = new(
        "listados__productos--item",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Counter such as '1 resultado' or '12 resultados'; only the digits are captured and compared.
    /// </summary>
    private static readonly Regex ResultCountRegex = new(
        @"<span>\s*(?<count>\d+)\s+resultados?\s*</span>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex AnchorTagRegex = new(
        @"<a\b(?<tag>[^>]*)>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only absolute https links whose path ends in /art-&lt;digits&gt;/ count as product links;
    /// relative hrefs are not matched at all.
    /// </summary>
    private static readonly Regex HrefRegex = new(
        @"href\s*=\s*[""'](?<url>https://[^""']+/art-\d+/)[""']",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex TitleAttrRegex = new(
        @"title\s*=\s*[""'](?<title>[^""']*)[""']",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Tied to exact markup: a div with class precio holding a currency span followed by a strong
    /// with id precio; any other attribute layout means no match and the page fails TryBuildOffer.
    /// </summary>
    private static readonly Regex VisiblePriceRegex = new(
        "<div class=\"precio\">\\s*<span>(?<currency>[^<]+)</span>\\s*<strong id=\"precio\">(?<price>[^<]+)</strong>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures each previous-price container together with its inline style, so hidden containers
    /// can be told apart from rendered ones.
    /// </summary>
    private static readonly Regex PreviousPriceBlockRegex = new(
        @"id=""cont-precio-anterior""\s*style=""(?<style>[^""]*)""[^>]*>(?<body>.*?)</div>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex PreviousPriceValueRegex = new(
        "<span id=\"precio-anterior\">(?<price>[^<]*)</span>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex OgImageRegex = new(
        @"<meta[^>]*property=""og:image""[^>]*content=""(?<url>[^""]+)""",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Reads a payment-method name of up to 60 characters, without quotes or angle brackets, from
    /// title attributes that end in ' - 2% DE DESCUENTO'.
    /// </summary>
    private static readonly Regex PaymentDiscountRegex = new(
        @"title\s*=\s*[""'](?<name>[^""'<>]{1,60}?)\s*-\s*2% DE DESCUENTO[""']",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Injected client; only GetHtmlAsync uses it, and this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;

    public UruguayAdditionalMarketProvider(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public static bool IsKnownMarket(string market)
    {
        // Checked before the lookup because Dictionary.ContainsKey throws on a null key.
        return market is not null && MarketHosts.ContainsKey(market);
    }

    public async Task<ResultadoMarket?> SearchAsync(string market, string ean, CancellationToken token)
    {
        // Unknown or null markets return null instead of throwing; the null test comes first
        // because TryGetValue throws on a null key.
        if (market is null || !MarketHosts.TryGetValue(market, out var configuredHost))
            return null;

        // hostUri supplies the host and port that fetched pages, product links and images are
        // later compared against.
        if (!Uri.TryCreate(configuredHost, UriKind.Absolute, out var hostUri) || hostUri is null)
            return null;

        // Codes that are not all digits or not accepted as trade codes stop here, before any
        // network request.
        var requestedCode = NormalizeRequestedCode(ean);
        if (requestedCode is null)
            return null;

        // The linked source cancels when the caller's token fires or after TotalTimeout, whichever
        // comes first; cancellation surfaces as OperationCanceledException from the HTTP calls,
        // not as a null result.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TotalTimeout);
        var ct = timeout.Token;

        // requestedCode holds digits only, so it can go into the query string without escaping.
        var searchUrl = $"{configuredHost}/buscar?clave={requestedCode}&pag=1";
        // Null here means the final address broke the https/host/port 443 rules or the page
        // answered 404 or 410; other failing statuses throw.
        var searchHtml = await GetHtmlAsync(searchUrl, hostUri.Host, ct).ConfigureAwait(false);
        if (searchHtml is null)
            return null;

        // /buscar puede devolver más de un artículo. Exigimos una única
        // tarjeta, un contador igual a uno (si existe) y un único enlace de
        // producto cuyo título contiene el código pedido.
        if (!TryReadSingleResultLink(searchHtml, hostUri, out var productUrl, out var cardTitle) ||
            productUrl is null ||
            cardTitle is null ||
            !IsSingleGlobalCodeToken(cardTitle, requestedCode))
            return null;

        // productUrl has already passed IsTrustedProductLink for the same host, and GetHtmlAsync
        // checks the final address again after any redirect.
        var productHtml = await GetHtmlAsync(productUrl, hostUri.Host, ct).ConfigureAwait(false);
        if (productHtml is null)
            return null;

        // Every price, title, image and condition check lives in TryBuildOffer, and any failure
        // there is a plain null result; used or refurbished items still come back, but with
        // IsComparable set to false.
        if (!TryBuildOffer(productHtml, productUrl, hostUri, requestedCode, out var offer) ||
            offer is null)
            return null;

        // Catálogo UY: precios públicos Banifox en dólares; no sustituir por FX.
        return new ResultadoMarket(
            Price: offer.Price,
            Name: offer.Name,
            Image: offer.Image,
            Url: offer.Link,
            OriginalPrice: offer.OriginalPrice,
            Selection: null,
            CountryCode: CountryCodeUy,
            CurrencyCode: CurrencyCodeUsd,
            MatchedCode: requestedCode,
            Presentation: offer.Presentation,
            PriceCondition: offer.PriceCondition,
            RetrievedAtUtc: DateTimeOffset.UtcNow,
            IsComparable: !offer.IsReference,
            PriceBasis: MarketPriceBasis.PublicGeneralUnit,
            CurrencyConversion: null);
    }

    private static string? NormalizeRequestedCode(string? ean)
    {
        if (ean is null)
            return null;

        var code = ean.Trim();
        // A range test on '0'–'9' instead of char.IsDigit, which would also accept non-ASCII
        // digits; ' 123 ' is trimmed to '123' and then kept only if IsGlobalTradeCode accepts it,
        // while '12-3' or an empty string give null.
        if (code.Length == 0 || code.Any(static c => c is < '0' or > '9'))
            return null;

        if (!MarketProductIdentity.IsGlobalTradeCode(code))
            return null;

        return code;
    }

    /// <summary>True when the text contains exactly one padded GTIN identity.</summary>
    private static bool IsSingleGlobalCodeToken(string text, string requestedCode)
    {
        // Distinct accepted runs are kept in the form first seen; duplicates are detected after
        // left-padding to 14 digits.
        var digitRuns = new List<string>();
        foreach (Match match in DigitRunRegex.Matches(text))
        {
            var run = match.Value;
            if (!MarketProductIdentity.IsGlobalTradeCode(run))
                continue;

            // Padding makes an accepted 12-digit run and the same code written with two leading
            // zeros count as one identity, because both pad to the same 14-character string.
            var normalized = run.PadLeft(14, '0');
            if (!digitRuns.Any(existing =>
                    string.Equals(existing.PadLeft(14, '0'), normalized, StringComparison.Ordinal)))
            {
                digitRuns.Add(run);
            }
        }

        // Fails when the text carries no accepted code or two different ones, even if one of them
        // matches the request.
        return digitRuns.Count == 1
            && MarketProductIdentity.Matches(requestedCode, digitRuns[0]);
    }

    /// <summary>
    /// True only when the result block has one offer card (one art URL +
    /// one title attribute, possibly decorated by multiple anchors) and
    /// declares a count of one when a counter is present.
    /// </summary>
    private static bool TryReadSingleResultLink(
        string searchHtml,
        Uri baseUri,
        out string? productUrl,
        out string? cardTitle)
    {
        productUrl = null;
        cardTitle = null;

        // Only the first listados section is inspected; cards outside it are not counted.
        var sectionMatch = ResultsSectionRegex.Match(searchHtml);
        if (!sectionMatch.Success)
            return false;

        var sectionBody = sectionMatch.Groups["body"].Value;
        // Exactly one item marker must appear in the section; zero results and several cards both
        // fail.
        if (ResultItemRegex.Matches(sectionBody).Count != 1)
            return false;

        // Include every count/grammar variant ("0 resultados",
        // "1 resultados", "2 resultados"), not only resultado/resultados.
        // A rendered counter that is absent or not one is never enough by
        // itself to make the identity decision.
        var countMatch = ResultCountRegex.Match(searchHtml);
        // The counter is searched across the whole page and only its first match is used; a
        // missing counter is tolerated, and any value other than exactly '1', including '01',
        // fails.
        if (countMatch.Success && !string.Equals(countMatch.Groups["count"].Value, "1", StringComparison.Ordinal))
            return false;

        var links = new List<(string Url, string Title)>();
        foreach (Match anchor in AnchorTagRegex.Matches(sectionBody))
        {
            var hrefMatch = HrefRegex.Match(anchor.Groups["tag"].Value);
            if (!hrefMatch.Success)
                continue;

            // Decoding turns entities such as &amp; into characters before the scheme and host
            // checks, and before the URL is reused for the product request.
            var candidate = System.Net.WebUtility.HtmlDecode(hrefMatch.Groups["url"].Value).Trim();
            if (!IsTrustedProductLink(candidate, baseUri))
                continue;

            // An anchor without a title still registers its URL, with an empty title that is
            // filtered out below.
            var titleMatch = TitleAttrRegex.Match(anchor.Groups["tag"].Value);
            links.Add((
                candidate,
                titleMatch.Success ? System.Net.WebUtility.HtmlDecode(titleMatch.Groups["title"].Value).Trim() : string.Empty));
        }

        // Several anchors on one card collapse to a single URL; two different product URLs mean
        // two products and the search is rejected.
        var distinctUrls = links.Select(static link => link.Url).Distinct(StringComparer.Ordinal).ToArray();
        if (distinctUrls.Length != 1)
            return false;

        // Titles are gathered only for that URL, and blank ones are dropped; the same title
        // repeated is fine, but two different wordings fail.
        var currentUrlTitles = links
            .Where(link => string.Equals(link.Url, distinctUrls[0], StringComparison.Ordinal))
            .Select(static link => link.Title)
            .Where(static title => !string.IsNullOrWhiteSpace(title))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (currentUrlTitles.Length != 1)
            return false;

        productUrl = distinctUrls[0];
        cardTitle = currentUrlTitles[0];
        return true;
    }

    /// <summary>
    /// Builds only a valid PublicGeneralUnit. Missing/contradictory core
    /// evidence returns false; no synthetic or font-size-based discount.
    /// </summary>
    private static bool TryBuildOffer(
        string html,
        string productUrl,
        Uri baseUri,
        string requestedCode,
        out BanifoxOffer? offer)
    {
        offer = null;

        // The page must have exactly one h1; its text is the name JSON-LD must agree with, and it
        // becomes both the offer's Name and its Presentation.
        var visibleTitleMatches = H1Regex.Matches(html);
        if (visibleTitleMatches.Count != 1)
            return false;

        // Inner tags become spaces before entity decoding, so an h1 of 'Kit<span>123</span>' reads
        // as 'Kit 123' and the digits stay a separate run.
        var visibleTitle = System.Net.WebUtility.HtmlDecode(
                Regex.Replace(visibleTitleMatches[0].Groups["title"].Value, "<[^>]+>", " "))
            .Trim();
        if (visibleTitle.Length == 0 || !IsSingleGlobalCodeToken(visibleTitle, requestedCode))
            return false;

        // A second block in the visible price layout makes the page ambiguous.
        var visibleMatches = VisiblePriceRegex.Matches(html);
        if (visibleMatches.Count != 1)
            return false;

        var visible = visibleMatches[0];
        var visibleCurrency = System.Net.WebUtility.HtmlDecode(visible.Groups["currency"].Value).Trim();
        // The currency label is compared case-insensitively, so 'usd' passes; any other symbol or
        // code fails instead of being converted.
        if (!string.Equals(visibleCurrency, CurrencyCodeUsd, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!TryParseDecimal(visible.Groups["price"].Value, out var price) || price <= 0)
            return false;

        if (!TryReadProductJsonLd(html, productUrl, visibleTitle, requestedCode, out var productData))
            return false;

        // The visible price and the JSON-LD price must be equal decimals; decimal equality ignores
        // trailing zeros, so 10.50 and 10.5 agree.
        if (!string.Equals(productData.Currency, CurrencyCodeUsd, StringComparison.OrdinalIgnoreCase) ||
            productData.Price != price ||
            productData.Availability is null ||
            !IsInStockLeaf(productData.Availability))
        {
            return false;
        }

        // The JSON-LD condition is a free-form string and is not trusted
        // until it is classified. Used/refurbished remain reference evidence only.
        var productCondition = ClassifyCondition(productData.Condition);
        // Unspecified, meaning no itemCondition, passes and is treated like new; only values
        // outside the recognised set reject the page.
        if (productCondition == ConditionKind.Unknown)
            return false;

        var isReferenceOnly = productCondition == ConditionKind.UsedOrRefurbished;
        // For used or refurbished items, the short condition name such as 'UsedCondition' is
        // placed at the front of PriceCondition.
        var conditionDescription = isReferenceOnly ? ShortCondition(productData.Condition) : null;

        decimal? originalPrice = null;
        var previousRows = new List<decimal>();
        // Each rendered previous-price block must hold a parsable positive value; hidden blocks
        // are skipped entirely.
        foreach (Match previousBlock in PreviousPriceBlockRegex.Matches(html))
        {
            // A style containing display:none marks a hidden block, and its value is not read even
            // if malformed.
            if (previousBlock.Groups["style"].Value.Contains("display:none", StringComparison.OrdinalIgnoreCase))
                continue;

            var valueMatch = PreviousPriceValueRegex.Match(previousBlock.Groups["body"].Value);
            if (!valueMatch.Success ||
                !TryParseDecimal(valueMatch.Groups["price"].Value, out var previous) ||
                previous <= 0)
            {
                // A malformed/empty visible previous-price block is ambiguous.
                return false;
            }

            previousRows.Add(previous);
        }

        if (previousRows.Count > 0)
        {
            // All visible previous prices must be equal and strictly above the current price: rows
            // 120 and 120 over a price of 100 give originalPrice 120, while 120 and 110, or a
            // single 100, fail.
            if (previousRows.Distinct().Count() != 1 || previousRows[0] <= price)
                return false;
            originalPrice = previousRows[0];
        }

        // Without an og:image the empty string fails IsTrustedImageLink, so a missing image
        // rejects the page.
        var imageMatch = OgImageRegex.Match(html);
        var image = imageMatch.Success
            ? System.Net.WebUtility.HtmlDecode(imageMatch.Groups["url"].Value).Trim()
            : string.Empty;
        if (!IsTrustedImageLink(image, baseUri))
            return false;

        // Payment-method discounts are only described in PriceCondition; they are never subtracted
        // from the price.
        var conditionalDiscountNames = ReadConditionalPaymentDiscounts(html);
        var priceCondition = BuildPriceCondition(price, originalPrice, conditionalDiscountNames, conditionDescription);

        offer = new BanifoxOffer(
            Price: price,
            OriginalPrice: originalPrice,
            Name: visibleTitle,
            Image: image,
            Link: productUrl,
            Presentation: visibleTitle,
            PriceCondition: priceCondition,
            IsReference: isReferenceOnly);

        return true;
    }

    /// <summary>
    /// Returns the single Product block only when that JSON-LD block has
    /// GTIN-family identity for the requested digits, its name and URL agree
    /// with the page and its offer facts are complete.
    /// </summary>
    private static bool TryReadProductJsonLd(
        string html,
        string productUrl,
        string h1Name,
        string requestedCode,
        out ProductJsonLd data)
    {
        // Stays default unless exactly one block is accepted and passes every check.
        data = default;

        var jsonBlocks = JsonLdBlockRegex.Matches(html);
        var acceptedBlocks = 0;
        // Blocks that are not valid JSON, not a Product, or that do not declare the code are
        // skipped. The first block that does declare it is checked in full, and any failure
        // rejects the page, as does a second such block.
        foreach (Match block in jsonBlocks)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(block.Groups["json"].Value);
            }
            catch (JsonException)
            {
                continue;
            }

            // Each document is disposed after its block; the values kept in ProductJsonLd are
            // strings and a decimal, which remain usable after disposal.
            using (document)
            {
                var root = document.RootElement;
                if (!HasProductType(root))
                    continue;

                // The whitespace-normalised name is used both for the code check and for the
                // comparison with the H1.
                var jsonName = NormalizeWhitespace(ReadString(root, "name"));
                if (!BlockDeclaresRequestedCode(jsonName, root, requestedCode))
                    continue;

                acceptedBlocks++;
                if (acceptedBlocks > 1)
                    return false;

                if (!NameAccreditsArticle(jsonName, h1Name))
                    return false;

                // The JSON-LD url must equal the product URL character for character, so a
                // trailing-slash or host-case difference fails.
                if (!string.Equals(ReadString(root, "url")?.Trim(), productUrl, StringComparison.Ordinal))
                    return false;

                if (!TryReadProductFacts(root, out var facts))
                    return false;

                data = facts;
            }
        }

        return acceptedBlocks == 1;
    }

    /// <summary>
    /// Splitting with a null separator breaks on every whitespace character, so 'a\t\n b' becomes
    /// 'a b', and null becomes an empty string.
    /// </summary>
    private static string NormalizeWhitespace(string? value)
    {
        return string.Join(" ", (value ?? string.Empty)
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Trim();
    }

    /// <summary>
    /// True when the normalized JSON-LD string is the exact normalized H1 or an H1
    /// followed only by a suffix without digits.
    /// </summary>
    private static bool NameAccreditsArticle(string blockName, string h1Name)
    {
        // Both sides are normalised here, so callers may pass raw text.
        var jsonName = NormalizeWhitespace(blockName);
        var visibleName = NormalizeWhitespace(h1Name);
        if (jsonName.Length == 0 || visibleName.Length == 0)
            return false;
        if (string.Equals(jsonName, visibleName, StringComparison.Ordinal))
            return true;
        if (!jsonName.StartsWith(visibleName, StringComparison.Ordinal))
            return false;

        // With an H1 of 'Taladro 123', a JSON name of 'Taladro 123 Rojo' passes (suffix ' Rojo'),
        // but 'Taladro 123 220V' fails because the suffix has digits; 'Taladro 1234' fails too,
        // since its suffix '4' is a digit.
        var variant = jsonName.Substring(visibleName.Length);
        return !variant.Any(char.IsDigit);
    }

    private static bool BlockDeclaresRequestedCode(string blockName, JsonElement root, string requestedCode)
    {
        // The code found in the JSON-LD name is enough; otherwise the gtin properties are tried.
        if (IsSingleGlobalCodeToken(blockName, requestedCode))
            return true;

        // Only string values are read, so a gtin written as a JSON number is not considered; any
        // token in any of these properties that matches the request is enough.
        foreach (var property in new[] { "gtin", "gtin8", "gtin12", "gtin13", "gtin14" })
        {
            var raw = ReadString(root, property);
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            foreach (var token in SplitCodeTokens(raw))
            {
                if (MarketProductIdentity.IsGlobalTradeCode(token) &&
                    MarketProductIdentity.Matches(requestedCode, token))
                    return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> SplitCodeTokens(string raw)
    {
        // Splits on list separators first and then on whitespace, so '123, 456|789 012' yields
        // 123, 456, 789 and 012.
        foreach (var part in raw.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var token in part.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                yield return token.Trim();
        }
    }

    /// <summary>
    /// True when the Product block carries one complete offer with currency,
    /// availability and a positive price.
    /// </summary>
    private static bool TryReadProductFacts(JsonElement root, out ProductJsonLd data)
    {
        data = default;
        // A Product block without offers cannot give a price, currency or stock state, so it
        // fails.
        if (!root.TryGetProperty("offers", out var offers))
            return false;

        // A one-element array is normalized to that same unique atomic fact;
        // two or more offers remain ambiguous.
        if (offers.ValueKind == JsonValueKind.Array)
        {
            if (offers.GetArrayLength() != 1)
                return false;
            offers = offers[0];
        }

        if (offers.ValueKind != JsonValueKind.Object)
            return false;

        var currency = ReadString(offers, "priceCurrency")?.Trim();
        var availability = ReadString(offers, "availability")?.Trim();
        // itemCondition may be absent; ClassifyCondition later maps that to Unspecified.
        var condition = ReadString(offers, "itemCondition")?.Trim();

        if (string.IsNullOrEmpty(currency) || string.IsNullOrEmpty(availability))
            return false;

        // The JSON-LD offer price is the public general price used for
        // PublicGeneralUnit coverage.
        if (!TryReadDecimalValue(offers, "price", out var price) || price <= 0)
            return false;

        // Treat a low/high price declaration as a contradiction unless it
        // equals the unique concrete Offer.price; never promote a range to a cheaper unit.
        foreach (var property in new[] { "lowPrice", "highPrice" })
        {
            // A lowPrice or highPrice that is present and not null must parse and equal price
            // exactly: a price of 100 with lowPrice 100 passes, while lowPrice 90 or an unparsable
            // string fails.
            if (offers.TryGetProperty(property, out var value) && value.ValueKind != JsonValueKind.Null)
            {
                if (!TryReadDecimalValue(offers, property, out var declaredPrice) || declaredPrice != price)
                    return false;
            }
        }

        data = new ProductJsonLd(currency, price, availability, condition);
        return true;
    }

    private static ConditionKind ClassifyCondition(string? raw)
    {
        // 'NewCondition' and its schema.org URL form both map to New, and 'DamagedCondition' maps
        // to Unknown; matching is case-sensitive, so 'newcondition' is Unknown too.
        var condition = ShortCondition(raw);
        if (condition is null)
            return ConditionKind.Unspecified;
        if (string.Equals(condition, "NewCondition", StringComparison.Ordinal))
            return ConditionKind.New;
        if (string.Equals(condition, "UsedCondition", StringComparison.Ordinal) ||
            string.Equals(condition, "RefurbishedCondition", StringComparison.Ordinal))
            return ConditionKind.UsedOrRefurbished;

        // A schema.org condition URL/enum outside this exact publishable set
        // has no custom mapping and must not be guessed or treated as public.
        return ConditionKind.Unknown;
    }

    /// <summary>
    /// Accepts only "InStock" or an http/https schema.org InStock URL.
    /// </summary>
    private static bool IsInStockLeaf(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var normalized = value.Trim();
        if (string.Equals(normalized, "InStock", StringComparison.Ordinal))
            return true;

        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri) || uri is null)
            return false;

        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? uri.Host.Substring(4)
            : uri.Host;
        if ((string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) &&
            string.Equals(host, "schema.org", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.AbsolutePath.Trim('/'), "InStock", StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    private static string? ShortCondition(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var value = raw.Trim();
        // Keeps what follows the last '/' or '#', so a schema.org URL ending in /UsedCondition
        // gives 'UsedCondition'; when the separator is the final character, as in 'abc/', the
        // whole value is kept.
        var index = Math.Max(value.LastIndexOf('/'), value.LastIndexOf('#'));
        if (index >= 0 && index < value.Length - 1)
            value = value.Substring(index + 1);
        return value.Length == 0 ? null : value;
    }

    private static bool TryReadDecimalValue(JsonElement node, string property, out decimal value)
    {
        value = 0m;
        if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(property, out var valueNode))
            return false;

        // JSON numbers are read with TryGetDecimal, and strings go through TryParseDecimal, so
        // '1.234,50' is also accepted; booleans, null, arrays and objects fail.
        return valueNode.ValueKind switch
        {
            JsonValueKind.String => TryParseDecimal(valueNode.GetString(), out value),
            JsonValueKind.Number => valueNode.TryGetDecimal(out value),
            _ => false
        };
    }

    private static bool HasProductType(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("@type", out var type))
            return false;

        // @type may be one string or an array of them; 'product' in any letter case counts.
        return type.ValueKind switch
        {
            JsonValueKind.Array => type.EnumerateArray().Any(item =>
                item.ValueKind == JsonValueKind.String &&
                string.Equals(item.GetString(), "Product", StringComparison.OrdinalIgnoreCase)),
            JsonValueKind.String => string.Equals(type.GetString(), "Product", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    private static List<string> ReadConditionalPaymentDiscounts(string html)
    {
        var names = new List<string>();
        foreach (Match match in PaymentDiscountRegex.Matches(html))
        {
            var name = System.Net.WebUtility.HtmlDecode(match.Groups["name"].Value).Trim();
            // Names are de-duplicated case-insensitively, and the first spelling wins.
            if (name.Length == 0 || names.Contains(name, StringComparer.OrdinalIgnoreCase))
                continue;

            names.Add(name);
            if (names.Count >= MaxConditionalDiscounts)
                break;
        }

        // A title of 'Tarjeta A - 2% DE DESCUENTO' becomes '2% en Tarjeta A'.
        return names.Select(name => "2% en " + name).ToList();
    }

    private static string BuildPriceCondition(
        decimal price,
        decimal? originalPrice,
        IReadOnlyList<string> conditionalDiscounts,
        string? declaredCondition)
    {
        string baseText;
        // The discount share is rounded half away from zero. An original of 125 with a price of
        // 100 gives 25/125×100 = 20%. An original of 100.4 with a price of 100 gives about 0.4%,
        // which rounds to 0 and selects the 'menor al 1%' wording.
        if (originalPrice is not null && originalPrice.Value > price)
        {
            var discountPercent = (int)Math.Round(
                (originalPrice.Value - price) / originalPrice.Value * 100m,
                MidpointRounding.AwayFromZero);
            baseText = discountPercent >= 1
                ? $"precio general con descuento {discountPercent}% sobre lista"
                : "precio general con descuento menor al 1% sobre lista";
        }
        else
        {
            baseText = "precio general";
        }

        // Payment promotions are appended after the base price text.
        if (conditionalDiscounts.Count > 0)
            baseText += "; promoción condicionada no incluida: " + string.Join(", ", conditionalDiscounts);

        // The reference-only note goes in front, so the text starts with the exclusion.
        if (declaredCondition is not null)
            baseText = "referencia sin comparación: estado declarado '" + declaredCondition +
                       "'; no entra en promedios ni prellenado. " + baseText;

        return baseText;
    }

    private static bool TryParseDecimal(string? raw, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim();
        string normalized;
        // A comma is read as the decimal separator, with optional dot-separated thousands groups.
        // '1.234,56' becomes '1234.56' and '12,5' becomes '12.5', while '1,2,3' and '12.34,5' fail
        // the pattern.
        if (trimmed.Contains(','))
        {
            // Reject malformed numbers such as 1,2,3 rather than erasing commas
            // and publishing a different currency amount.
            if (!Regex.IsMatch(trimmed, @"^(?:[0-9]+|[0-9]{1,3}(?:\.[0-9]{3})+),[0-9]+$"))
                return false;
            normalized = trimmed.Replace(".", string.Empty).Replace(',', '.');
        }
        else
        {
            // Without a comma, a dot is the decimal point: '1234.56' parses as 1234.56 and '1.234'
            // as 1.234; signs, inner spaces and exponents fail.
            if (!Regex.IsMatch(trimmed, @"^[0-9]+(?:\.[0-9]+)?$"))
                return false;
            normalized = trimmed;
        }

        return decimal.TryParse(
            normalized,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }

    private static bool IsTrustedProductLink(string link, Uri baseUri)
    {
        // Requires https, the configured host and port, and no user info or fragment; path and
        // query are limited only by what HrefRegex already enforced.
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) || uri is null)
            return false;

        return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(uri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase) &&
               uri.Port == baseUri.Port &&
               string.IsNullOrEmpty(uri.UserInfo) &&
               string.IsNullOrEmpty(uri.Fragment);
    }

    private static bool IsTrustedImageLink(string link, Uri baseUri)
    {
        // Unlike product links, images must be on port 443.
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) ||
            uri is null ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            uri.Port != 443 ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Fragment))
            return false;

        var configuredHost = baseUri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? baseUri.Host.Substring(4)
            : baseUri.Host;
        return string.Equals(uri.Host, configuredHost, StringComparison.OrdinalIgnoreCase) ||
               uri.Host.EndsWith("." + configuredHost, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<string?> GetHtmlAsync(string url, string allowedHost, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("text/html");

        // ResponseHeadersRead returns once headers arrive; the body is read later with the same
        // token, so the time budget also covers the download.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        // When the handler follows redirects it updates RequestMessage.RequestUri, so this check
        // applies to the final address and not only to the one requested.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri is null ||
            !string.Equals(finalUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(finalUri.Host, allowedHost, StringComparison.OrdinalIgnoreCase) ||
            finalUri.Port != 443 ||
            !string.IsNullOrEmpty(finalUri.UserInfo) ||
            !string.IsNullOrEmpty(finalUri.Fragment))
        {
            return null;
        }

        // 404 and 410 return null; other non-success codes make EnsureSuccessStatusCode throw
        // HttpRequestException, which SearchAsync does not catch.
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone)
            return null;
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    private static string? ReadString(JsonElement element, string property)
    {
        // Returns null for missing properties and for any non-string value, such as a number or an
        // array.
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var value) ||
            value.ValueKind != JsonValueKind.String)
            return null;

        return value.GetString();
    }

    /// <summary>
    /// Intermediate offer built by TryBuildOffer; Name and Presentation both hold the decoded H1
    /// text.
    /// </summary>
    private sealed record BanifoxOffer(
        decimal Price,
        decimal? OriginalPrice,
        string Name,
        string Image,
        string Link,
        string Presentation,
        string PriceCondition,
        bool IsReference);

    /// <summary>
    /// Offer facts taken from JSON-LD; TryReadProductFacts fills Currency and Availability only
    /// with non-empty text and Price only with a positive value.
    /// </summary>
    private readonly record struct ProductJsonLd(
        string Currency,
        decimal Price,
        string? Availability,
        string? Condition);

    /// <summary>
    /// Unspecified means no itemCondition was given; Unknown means a value outside the accepted
    /// set, which rejects the page.
    /// </summary>
    private enum ConditionKind
    {
        Unspecified,
        New,
        UsedOrRefurbished,
        Unknown
    }
}
