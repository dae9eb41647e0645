/*
 * Looks up a book by ISBN on the Uruguayan Buscalibre site and turns its product page into one
 * comparable market price. SearchAsync normalizes the requested code and starts the search under a
 * linked ten-second timeout. LoadSearchResultAsync accepts either a response that is already a
 * product page or exactly one redirect to a product path carrying the same ISBN. ParseProductPage
 * then needs exactly one JSON-LD Product or Book block, and BuildResult checks identity, title,
 * offer and declared URL before building the ResultadoMarket. Most rejections return null, but
 * statuses that are not successful, other than 404 and 410, throw through EnsureSuccessStatusCode,
 * and cancellation or timeout surfaces from the HTTP calls.
 */
using System;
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

namespace sistemaStock.Services;

public sealed class UruguayBuscalibreMarketProvider
{
    /// <summary>
    /// Matched ordinally by IsKnownMarket, so a differently cased key such as "uy_buscalibre" is
    /// treated as unknown.
    /// </summary>
    public const string BuscalibreMarket = "UY_Buscalibre";
    private const string BaseUrl = "https://www.buscalibre.uy";
    private const string CountryCodeUy = "UY";
    private const string UnitPresentation = "1 unidad comercial";
    private const string GeneralPriceCondition = "precio general";
    /// <summary>
    /// Covers the whole lookup, because one linked token flows through both requests and both body
    /// reads.
    /// </summary>
    private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Matches paths like /libro-some-slug/9789871234567/p/12345 with an optional trailing slash;
    /// the 13-digit group must equal the requested ISBN.
    /// </summary>
    private static readonly Regex ProductPathRegex = new(
        @"^/libro-[a-z0-9-]+/(?<isbn>[0-9]{13})/p/[0-9]+/?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Captures the body of each script tag whose type attribute is application/ld+json in double
    /// quotes; Singleline lets the body span lines and the lazy group stops at the first closing
    /// tag.
    /// </summary>
    private static readonly Regex JsonLdRegex = new(
        @"<script[^>]*type\s*=\s*[""]application/ld\+json[""][^>]*>(?<json>.*?)</script>",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private readonly HttpClient _http;

    public UruguayBuscalibreMarketProvider(HttpClient http)
    {
        // A null client fails here rather than at the first request.
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public static bool IsKnownMarket(string? market)
        => string.Equals(market, BuscalibreMarket, StringComparison.Ordinal);

    /// <summary>
    /// Returns null for an unknown market, an unusable code, a page that is not the matching
    /// product, or page data that fails validation.
    /// </summary>
    public async Task<ResultadoMarket?> SearchAsync(string? market, string? ean, CancellationToken token)
    {
        if (!IsKnownMarket(market))
            return null;

        var requestedIsbn = NormalizeRequestedIsbn(ean);
        if (requestedIsbn is null)
            return null;

        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var baseUri) || baseUri is null)
            return null;

        // Cancels when either the caller's token fires or ten seconds pass; the source is disposed
        // when the method returns.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TotalTimeout);
        var ct = timeout.Token;

        var page = await LoadSearchResultAsync(baseUri, requestedIsbn, ct).ConfigureAwait(false);
        if (page is null)
            return null;

        return ParseProductPage(page.Html, page.FinalUri, requestedIsbn, baseUri.Host);
    }

    private async Task<BuscalibrePage?> LoadSearchResultAsync(Uri baseUri, string isbn, CancellationToken ct)
    {
        // The ISBN holds only digits at this point, so it goes into the query without escaping.
        var searchUrl = BaseUrl + "/libros/search/?q=" + isbn;
        using var response = await SendHtmlAsync(searchUrl, baseUri.Host, ct).ConfigureAwait(false);
        if (response is null)
            return null;

        // The URI reported by the request message is the one checked, not the URL that was built.
        var requestUri = response.RequestMessage?.RequestUri;
        if (requestUri is null || !IsAuthorizedUri(requestUri, baseUri.Host))
            return null;

        // A non-redirect answer must itself be the product page; a 200 search-results page fails
        // the product path check in ReadProductAsync and yields null.
        if (!IsRedirectStatus(response.StatusCode))
            return await ReadProductAsync(response, requestUri, baseUri.Host, isbn, ct).ConfigureAwait(false);

        var location = response.Headers.Location?.ToString();
        if (string.IsNullOrWhiteSpace(location))
            return null;

        // A relative Location such as "/libro-x/9789871234567/p/123" is resolved against the
        // search URI, and the target must already be this ISBN's product path before it is
        // fetched.
        if (!Uri.TryCreate(requestUri, location.Trim(), out var redirectUri) || redirectUri is null
            || !IsProductUri(redirectUri, baseUri.Host, isbn))
        {
            return null;
        }

        using var firstRedirectResponse = await SendHtmlAsync(redirectUri.AbsoluteUri, baseUri.Host, ct).ConfigureAwait(false);
        if (firstRedirectResponse is null)
            return null;

        // A second redirect is not followed, so the lookup makes at most two requests.
        if (IsRedirectStatus(firstRedirectResponse.StatusCode))
            return null;

        if (firstRedirectResponse.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return null;

        // Statuses that are not successful, other than 404 and 410, throw here instead of
        // returning null.
        firstRedirectResponse.EnsureSuccessStatusCode();
        var finalUri = firstRedirectResponse.RequestMessage?.RequestUri;
        // Checked again because the reported request URI can differ from the redirect target that
        // was sent.
        if (finalUri is null || !IsProductUri(finalUri, baseUri.Host, isbn))
            return null;

        var html = await firstRedirectResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return new BuscalibrePage(html, finalUri);
    }

    /// <summary>
    /// Runs in a fixed order: 404 or 410 gives null, any other failure status throws, and only then
    /// is the URI checked as a product path.
    /// </summary>
    private static async Task<BuscalibrePage?> ReadProductAsync(
        HttpResponseMessage response,
        Uri finalUri,
        string allowedHost,
        string isbn,
        CancellationToken ct)
    {
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return null;

        response.EnsureSuccessStatusCode();
        if (!IsProductUri(finalUri, allowedHost, isbn))
            return null;

        var html = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return new BuscalibrePage(html, finalUri);
    }

    /// <summary>
    /// Refuses URLs that fail IsAuthorizedUri before any request is sent. ResponseHeadersRead
    /// returns once the headers arrive, so the caller reads the body later under the same token and
    /// owns disposal of the response.
    /// </summary>
    private async Task<HttpResponseMessage?> SendHtmlAsync(string url, string allowedHost, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri is null || !IsAuthorizedUri(uri, allowedHost))
            return null;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("text/html,application/xhtml+xml");
        return await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
    }

    private static ResultadoMarket? ParseProductPage(string html, Uri finalUri, string isbn, string allowedHost)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;

        JsonElement? productElement = null;
        foreach (Match match in JsonLdRegex.Matches(html))
        {
            var json = match.Groups["json"].Value;
            if (string.IsNullOrWhiteSpace(json))
                continue;

            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !DeclaresProduct(root))
                    continue;

                if (productElement is not null)
                    return null;

                // Clone is required because the JsonDocument is disposed at the end of each
                // iteration, and the stored element would otherwise point into released memory.
                productElement = root.Clone();
            }
            catch (JsonException)
            {
                // Ignore invalid embedded metadata and continue with other JSON-LD blocks.
            }
        }

        return productElement is null
            ? null
            : BuildResult(productElement.Value, finalUri, isbn, allowedHost);
    }

    /// <summary>
    /// Checks run in order: identity, title, offer, then declared URL. The first failure returns
    /// null. RetrievedAtUtc is the build time, not the page time.
    /// </summary>
    private static ResultadoMarket? BuildResult(
        JsonElement product,
        Uri finalUri,
        string isbn,
        string allowedHost)
    {
        if (!HasMatchingIdentity(product, isbn))
            return null;

        // Entities in the name are decoded, so "Tom &amp; Jerry" becomes "Tom & Jerry". A title
        // that is empty after decoding and trimming rejects the page.
        var title = DecodeText(ReadString(product, "name"));
        if (title.Length == 0)
            return null;

        if (!TryReadSingleOffer(product, out var price, out var currency))
            return null;

        if (!HasConsistentDeclaredUrl(product, finalUri, allowedHost))
            return null;

        return new ResultadoMarket(
            Price: price,
            Name: title,
            Image: ReadImageUrl(product),
            Url: finalUri.AbsoluteUri,
            OriginalPrice: null,
            Selection: null,
            CountryCode: CountryCodeUy,
            CurrencyCode: currency,
            MatchedCode: isbn,
            Presentation: UnitPresentation,
            PriceCondition: GeneralPriceCondition,
            RetrievedAtUtc: DateTimeOffset.UtcNow,
            IsComparable: true,
            PriceBasis: MarketPriceBasis.PublicGeneralUnit);
    }

    /// <summary>
    /// Each of isbn and gtin13 that is present must be a non-empty string that equals the ISBN
    /// ordinally after trimming, and at least one must be present. A numeric gtin13 or a hyphenated
    /// "978-987-..." fails.
    /// </summary>
    private static bool HasMatchingIdentity(JsonElement product, string isbn)
    {
        var hasIdentity = false;
        foreach (var property in new[] { "isbn", "gtin13" })
        {
            if (!product.TryGetProperty(property, out var value))
                continue;

            if (value.ValueKind != JsonValueKind.String)
                return false;

            var raw = value.GetString() ?? string.Empty;
            var normalized = raw.Trim();
            if (normalized.Length == 0)
                return false;

            hasIdentity = true;
            if (!string.Equals(normalized, isbn, StringComparison.Ordinal))
                return false;
        }

        return hasIdentity;
    }

    private static bool TryReadSingleOffer(JsonElement product, out decimal price, out string currency)
    {
        price = default;
        currency = string.Empty;

        if (!product.TryGetProperty("offers", out var rawOffers))
            return false;

        JsonElement offer;
        if (rawOffers.ValueKind == JsonValueKind.Array)
        {
            if (rawOffers.GetArrayLength() != 1)
                return false;

            offer = rawOffers[0];
        }
        else if (rawOffers.ValueKind == JsonValueKind.Object)
        {
            offer = rawOffers;
        }
        else
        {
            return false;
        }

        if (offer.ValueKind != JsonValueKind.Object)
            return false;

        if (!string.Equals(ReadString(offer, "@type"), "Offer", StringComparison.Ordinal))
            return false;

        var rawCurrency = ReadString(offer, "priceCurrency");
        if (string.IsNullOrWhiteSpace(rawCurrency))
            return false;

        var normalizedCurrency = rawCurrency.Trim().ToUpperInvariant();
        if (normalizedCurrency is not ("UYU" or "USD"))
            return false;

        if (!TryReadMoney(offer, "price", out price) || price <= decimal.Zero)
            return false;

        var availability = ReadString(offer, "availability");
        if (!EndsWithSchemaLeaf(availability, "InStock"))
            return false;

        var condition = ReadString(offer, "itemCondition");
        if (!EndsWithSchemaLeaf(condition, "NewCondition"))
            return false;

        currency = normalizedCurrency;
        return true;
    }

    /// <summary>
    /// A missing url is accepted. A present one must be absolute, pass IsAuthorizedUri and match
    /// the final URI ignoring a trailing slash, so ".../p/1/" matches ".../p/1" but a different
    /// query does not.
    /// </summary>
    private static bool HasConsistentDeclaredUrl(JsonElement product, Uri finalUri, string allowedHost)
    {
        var declaredUrl = ReadString(product, "url");
        if (string.IsNullOrWhiteSpace(declaredUrl))
            return true;

        if (!Uri.TryCreate(declaredUrl.Trim(), UriKind.Absolute, out var declaredUri) || declaredUri is null)
            return false;

        if (!IsAuthorizedUri(declaredUri, allowedHost))
            return false;

        return string.Equals(
            declaredUri.AbsoluteUri.TrimEnd('/'),
            finalUri.AbsoluteUri.TrimEnd('/'),
            StringComparison.Ordinal);
    }

    private static bool EndsWithSchemaLeaf(string? value, string leaf)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = value.Trim().TrimEnd('/');
        if (string.Equals(normalized, leaf, StringComparison.Ordinal))
            return true;

        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
            && uri.Host.Equals("schema.org", StringComparison.OrdinalIgnoreCase)
            && uri.Scheme is "http" or "https"
            && uri.IsDefaultPort
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment)
            && uri.AbsolutePath == "/" + leaf;
    }

    /// <summary>
    /// Strings are parsed with the invariant culture without thousands separators or exponents, so
    /// "1250.50" parses and "1.250,50" fails. JSON numbers must fit a decimal.
    /// </summary>
    private static bool TryReadMoney(JsonElement offer, string property, out decimal value)
    {
        value = default;
        if (!offer.TryGetProperty(property, out var element))
            return false;

        return element.ValueKind switch
        {
            JsonValueKind.String => decimal.TryParse(
                element.GetString(),
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                CultureInfo.InvariantCulture,
                out value),
            JsonValueKind.Number => element.TryGetDecimal(out value),
            _ => false
        };
    }

    /// <summary>
    /// A missing image is not a rejection: it gives an empty string. Array items that are not
    /// strings, such as ImageObject entries, are skipped and the first usable string wins.
    /// </summary>
    private static string ReadImageUrl(JsonElement product)
    {
        if (!product.TryGetProperty("image", out var image))
            return string.Empty;

        if (image.ValueKind == JsonValueKind.String)
            return NormalizePublicImage(image.GetString());

        if (image.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in image.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                    continue;

                var normalized = NormalizePublicImage(item.GetString());
                if (normalized.Length > 0)
                    return normalized;
            }
        }

        return string.Empty;
    }

    private static string NormalizePublicImage(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri is null)
            return string.Empty;

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        if (!string.IsNullOrEmpty(uri.UserInfo))
            return string.Empty;

        // For https the default port is 443, so only port 443 passes.
        if (!uri.IsDefaultPort && uri.Port != 443)
            return string.Empty;

        var host = uri.Host;
        var isAuthorized = host.Equals("images.cdn2.buscalibre.com", StringComparison.OrdinalIgnoreCase)
            || host.Equals("buscalibre.uy", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".buscalibre.uy", StringComparison.OrdinalIgnoreCase);

        // Returns the canonical absolute form of the URI rather than the raw input text.
        return isAuthorized ? uri.AbsoluteUri : string.Empty;
    }

    /// <summary>
    /// Type names compare case-sensitively, so "product" does not qualify.
    /// </summary>
    private static bool DeclaresProduct(JsonElement root)
    {
        if (!root.TryGetProperty("@type", out var type))
            return false;

        if (type.ValueKind == JsonValueKind.String)
            return IsProductOrBook(type.GetString());

        if (type.ValueKind != JsonValueKind.Array)
            return false;

        foreach (var item in type.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String && IsProductOrBook(item.GetString()))
                return true;
        }

        return false;
    }

    private static bool IsProductOrBook(string? value)
        => string.Equals(value, "Product", StringComparison.Ordinal)
            || string.Equals(value, "Book", StringComparison.Ordinal);

    /// <summary>
    /// Only ASCII digits are allowed, so spaces or hyphens inside reject the code. A 14-digit code
    /// with a leading zero must pass IsGlobalTradeCode whole before that zero is dropped. The
    /// remaining 13 digits must start with 978 or 979 and pass IsGlobalTradeCode again; 10-digit
    /// ISBNs return null.
    /// </summary>
    private static string? NormalizeRequestedIsbn(string? ean)
    {
        if (ean is null)
            return null;

        var value = ean.Trim();
        if (value.Length == 0 || value.Any(static c => c is < '0' or > '9'))
            return null;

        if (value.Length == 14 && value.StartsWith("0", StringComparison.Ordinal))
        {
            if (!MarketProductIdentity.IsGlobalTradeCode(value))
                return null;
            value = value.Substring(1);
        }

        if (value.Length != 13)
            return null;

        if (!value.StartsWith("978", StringComparison.Ordinal)
            && !value.StartsWith("979", StringComparison.Ordinal))
        {
            return null;
        }

        return MarketProductIdentity.IsGlobalTradeCode(value) ? value : null;
    }

    /// <summary>
    /// Found and Redirect are both 302. The other accepted statuses are 301, 303, 307 and 308,
    /// while 300 and 304 are not treated as redirects.
    /// </summary>
    private static bool IsRedirectStatus(HttpStatusCode status)
        => status is HttpStatusCode.MovedPermanently
            or HttpStatusCode.Found
            or HttpStatusCode.Redirect
            or HttpStatusCode.RedirectMethod
            or HttpStatusCode.TemporaryRedirect
            or HttpStatusCode.PermanentRedirect;

    private static bool IsProductUri(Uri uri, string allowedHost, string isbn)
    {
        if (!IsAuthorizedUri(uri, allowedHost))
            return false;

        // AbsolutePath excludes the query, so a query string does not affect this match, while a
        // fragment is already rejected by IsAuthorizedUri.
        var match = ProductPathRegex.Match(uri.AbsolutePath);
        return match.Success
            && string.Equals(match.Groups["isbn"].Value, isbn, StringComparison.Ordinal);
    }

    /// <summary>
    /// Requires https on port 443, which an https URI without an explicit port reports. It also
    /// requires no user info, no fragment, and a host equal to the allowed one apart from case, so
    /// "buscalibre.uy" without "www" fails.
    /// </summary>
    private static bool IsAuthorizedUri(Uri uri, string allowedHost)
        => string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && uri.Port == 443
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Fragment)
            && string.Equals(uri.Host, allowedHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Yields null for a non-object element, a missing property or a value that is not a string, so
    /// numeric fields read as absent.
    /// </summary>
    private static string? ReadString(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(property, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static string DecodeText(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : WebUtility.HtmlDecode(value).Trim();

    /// <summary>
    /// Keeps the HTML together with the URI it was actually read from, which later URL checks
    /// compare against.
    /// </summary>
    private sealed record BuscalibrePage(string Html, Uri FinalUri);
}
