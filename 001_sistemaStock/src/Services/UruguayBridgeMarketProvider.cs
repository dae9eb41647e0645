/*
 * Looks up product offers by trade code on a remote bridge API and reads the bridge's capabilities
 * document, checking the required fields of each JSON reply before it builds typed results. A
 * public call goes through SendAsync, which applies a per-call timeout and turns transport
 * failures and unexpected status codes into UruguayBridgeMarketException. The reply then goes to
 * TryBuildOffer or TryParseCapabilities, which return null on any missing or mismatched field.
 * Capabilities results, null ones included, are cached per base URI for a fixed TTL in a small
 * dictionary that a lock guards and that all calls share. Product URLs must use HTTPS on port 443
 * and the host paired with the requested market in ApprovedMarketHosts; image URLs are checked the
 * same way against the market's domain or its CDN entry.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

/// <summary>Consulta y normaliza ofertas del puente UY, aceptando sólo los hosts aprobados de cada market.</summary>
public sealed class UruguayBridgeMarketProvider
{
    /// <summary>
    /// Market keys double as the keys of both host tables and are compared ordinally, so a caller's
    /// key must match the case exactly.
    /// </summary>
    public const string DiscoMarket = "UY_Disco";
    public const string DevotoMarket = "UY_Devoto";
    public const string GeantMarket = "UY_Geant";
    public const string TiendaInglesaMarket = "UY_TiendaInglesa";
    public const string SodimacMarket = "UY_Sodimac";

    /// <summary>
    /// Capabilities replies carrying any other protocolVersion are discarded by
    /// TryParseCapabilities and rejected again by SelectAvailableMarkets.
    /// </summary>
    public const int RequiredProtocolVersion = 1;
    public const string MarketCountryCode = "UY";
    public const string BridgeSource = "uyMarketBridge";
    /// <summary>
    /// Defaults used when the test constructor receives null; the constructor rejects any zero or
    /// negative value, whether defaulted or supplied.
    /// </summary>
    internal static readonly TimeSpan DefaultLookupTimeout = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan DefaultCapabilitiesTimeout = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan DefaultCapabilitiesTtl = TimeSpan.FromSeconds(60);
    private static readonly IReadOnlyDictionary<string, string> ApprovedMarketHosts = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [DiscoMarket] = "www.disco.com.uy",
        [DevotoMarket] = "www.devoto.com.uy",
        [GeantMarket] = "www.geant.com.uy",
        [TiendaInglesaMarket] = "www.tiendainglesa.com.uy",
        [SodimacMarket] = "www.sodimac.com.uy"
    };
    /// <summary>
    /// Extra image host allowed per market; TiendaInglesaMarket has no entry, so its images must
    /// come from its own domain or a subdomain of it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ApprovedImageCdnHosts = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [DiscoMarket] = "gdu-multimedia.azurewebsites.net",
        [DevotoMarket] = "gdu-multimedia.azurewebsites.net",
        [GeantMarket] = "gdu-multimedia.azurewebsites.net",
        [SodimacMarket] = "media.falabella.com"
    };

    /// <summary>
    /// A retrievedAtUtc up to five minutes ahead of the provider's clock is tolerated; anything
    /// later rejects the whole offer.
    /// </summary>
    private static readonly TimeSpan RetrievedAtFutureSkew = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Once four keys are held, adding a new key clears the whole cache instead of evicting a
    /// single entry.
    /// </summary>
    private const int MaxCachedCapabilities = 4;
    private const int MaxPublicNameLength = 120;
    /// <summary>
    /// The only priceBasis value TryBuildOffer accepts, which is why ToResultadoMarket can
    /// hard-code MarketPriceBasis.PublicGeneralUnit.
    /// </summary>
    private const string PublicGeneralUnitBasis = "PublicGeneralUnit";

    /// <summary>
    /// Resolved against _apiBaseUri, whose path always ends in "/", so a base path "/app" yields
    /// "/app/api/v1/uy-markets/lookup" instead of replacing the last segment.
    /// </summary>
    private const string CapabilitiesRelativePath = "api/v1/uy-markets/capabilities";
    private const string LookupRelativePath = "api/v1/uy-markets/lookup";
    private const string ApplicationJson = "application/json";

    private readonly HttpClient _http;
    private readonly Uri _apiBaseUri;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Lock object for _capabilitiesCache; every read, removal and write of the dictionary happens
    /// inside it.
    /// </summary>
    private readonly object _capabilitiesGate = new();
    private readonly Dictionary<string, CapabilitiesCacheEntry> _capabilitiesCache = new(StringComparer.Ordinal);
    private readonly TimeSpan _lookupTimeout;
    private readonly TimeSpan _capabilitiesTimeout;
    private readonly TimeSpan _capabilitiesTtl;

    /// <summary>Constructor de producción: utiliza el endpoint canónico de nube y la hora UTC actual.</summary>
    public UruguayBridgeMarketProvider(HttpClient http)
        : this(
            http,
            CloudApiEndpointHelper.GetCloudApiBaseUriForBuildChannel(),
            null,
            null,
            null,
            null)
    {
    }

    /// <summary>
    /// Constructor inyectable para pruebas: permite fijar la URL base, la hora y los timeouts;
    /// los valores omitidos usan los valores por defecto.
    /// </summary>
    internal UruguayBridgeMarketProvider(
        HttpClient http,
        Uri apiBaseUri,
        Func<DateTimeOffset>? utcNow = null,
        TimeSpan? lookupTimeout = null,
        TimeSpan? capabilitiesTimeout = null,
        TimeSpan? capabilitiesTtl = null)
    {
        // The base URI is checked before the timeouts, so an invalid URI throws before any timeout
        // argument is examined.
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _apiBaseUri = NormalizeApiBaseUri(apiBaseUri);
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _lookupTimeout = lookupTimeout ?? DefaultLookupTimeout;
        _capabilitiesTimeout = capabilitiesTimeout ?? DefaultCapabilitiesTimeout;
        _capabilitiesTtl = capabilitiesTtl ?? DefaultCapabilitiesTtl;
        // A zero timeout would make CancelAfter cancel every request immediately, so only positive
        // spans are allowed.
        if (_lookupTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(lookupTimeout));
        if (_capabilitiesTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(capabilitiesTimeout));
        if (_capabilitiesTtl <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(capabilitiesTtl));
    }

    /// <summary>
    /// Checks only the static key table, not whether the bridge currently reports the market as
    /// available.
    /// </summary>
    public static bool IsKnownMarket(string? market)
        => market is not null && ApprovedMarketHosts.ContainsKey(market);

    /// <summary>
    /// Returns an empty list whenever the capabilities are null or fail a filter; on a cache miss
    /// it can also throw whatever SendAsync throws.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetAvailableMarketsAsync(CancellationToken token)
    {
        var capabilities = await GetCapabilitiesAsync(token).ConfigureAwait(false);
        return SelectAvailableMarkets(capabilities);
    }

    public async Task<UruguayBridgeCapabilities?> GetCapabilitiesAsync(CancellationToken token)
    {
        // Both parts are fixed for an instance, so each instance only ever uses this one key.
        var cacheKey = _apiBaseUri.AbsoluteUri + "|" + MarketCountryCode;
        // A hit returns even a cached null, so a bridge that answered 404 or sent unparsable JSON
        // is not asked again until the TTL runs out.
        if (TryReadCapabilitiesCache(cacheKey, out var cached))
            return cached;

        var uri = new Uri(_apiBaseUri, CapabilitiesRelativePath);
        var response = await SendAsync(uri, _capabilitiesTimeout, token).ConfigureAwait(false);
        // Only a 200 with a body is parsed; 400, 404 and 503 arrive with a null body, another 2xx
        // status yields null, and other errors throw from SendAsync before reaching this point, so
        // exceptions are never cached.
        var parsed = response.StatusCode == HttpStatusCode.OK && response.Body is not null
            ? TryParseCapabilities(response.Body)
            : null;
        // The null result is stored as well, which makes a failed fetch count toward the TTL just
        // like a successful one.
        StoreCapabilitiesCache(cacheKey, parsed);
        return parsed;
    }

    /// <summary>
    /// Compatibilidad con overloads antiguos. <paramref name="market"/> debe ser una
    /// de las cinco claves UY conocidas; no se acepta un valor libre ni un host externo.
    /// </summary>
    public async Task<ResultadoMarket?> SearchAsync(
        string market,
        string ean,
        CancellationToken token,
        string? publicName = null)
    {
        // An unknown market or an invalid code returns null without any network request, because
        // LookupOfferAsync filters them first.
        var offer = await LookupOfferAsync(market, ean, publicName, token).ConfigureAwait(false);
        return offer is null ? null : ToResultadoMarket(offer);
    }

    /// <summary>
    /// Consulta una oferta por EAN en un market conocido y, opcionalmente, por su nombre público.
    /// </summary>
    public async Task<UruguayBridgeOffer?> LookupOfferAsync(
        string market,
        string ean,
        string? publicName,
        CancellationToken token)
    {
        // Returns null before any request when the key is unknown; the host found here is the one
        // the reply's product URL must carry.
        if (market is null || !ApprovedMarketHosts.TryGetValue(market, out var expectedHost))
            return null;

        // The code must consist only of ASCII digits and pass IsGlobalTradeCode; otherwise the
        // lookup ends with null.
        var requestedCode = NormalizeRequestedCode(ean);
        if (requestedCode is null)
            return null;

        // A blank name or one over 120 characters becomes null and is left out of the query, so
        // the lookup still runs by code alone.
        var normalizedPublicName = NormalizePublicName(publicName);
        var uri = BuildLookupUri(market, requestedCode, normalizedPublicName);
        var response = await SendAsync(uri, _lookupTimeout, token).ConfigureAwait(false);
        // 400, 404 and 503, or any non-200 success status, all read as "no offer" and return null.
        if (response.StatusCode != HttpStatusCode.OK || response.Body is null)
            return null;

        // The reply must echo this market and match this code, so an answer meant for another
        // request is dropped.
        return TryBuildOffer(response.Body, market, expectedHost, requestedCode, normalizedPublicName);
    }

    private static ResultadoMarket ToResultadoMarket(UruguayBridgeOffer offer)
    {
        // Country and price basis are fixed because TryBuildOffer only accepts UY replies with the
        // PublicGeneralUnit basis; a missing image becomes an empty string.
        return new ResultadoMarket(
            offer.Price,
            offer.Name,
            offer.Image ?? string.Empty,
            offer.Url,
            offer.OriginalPrice,
            null,
            MarketCountryCode,
            offer.CurrencyCode,
            offer.MatchedCode,
            ComposePresentation(offer.Presentation, offer.Brand, offer.Name),
            offer.PriceCondition,
            offer.RetrievedAtUtc,
            offer.IsComparable,
            MarketPriceBasis.PublicGeneralUnit,
            null);
    }

    /// <summary>
    /// Prefixes the brand unless it already appears, case-insensitively, in the presentation or the
    /// name. Example: brand "Acme", presentation "1 L", name "Leche" gives "Acme · 1 L"; with the
    /// name "Leche Acme" it stays "1 L".
    /// </summary>
    private static string ComposePresentation(string? presentation, string? brand, string name)
    {
        if (string.IsNullOrWhiteSpace(brand))
            return presentation;
        var brandValue = brand.Trim();
        return presentation.Contains(brandValue, StringComparison.OrdinalIgnoreCase)
               || name.Contains(brandValue, StringComparison.OrdinalIgnoreCase)
            ? presentation
            : $"{brandValue} · {presentation}";
    }

    private UruguayBridgeOffer? TryBuildOffer(
        string json,
        string requestedMarket,
        string expectedHost,
        string requestedCode,
        string? requestedPublicName)
    {
        // Malformed JSON returns null instead of throwing to the caller.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }

        // The document rents pooled buffers and is disposed when the method returns; values leave
        // it as strings, including the raw JSON text.
        using var _ = document;
        var root = document.RootElement;
        // "found" must be a real JSON true; a missing field, false or the string "true" all reject
        // the reply.
        if (root.ValueKind != JsonValueKind.Object ||
            !TryReadBool(root, "found", out var found) ||
            !found)
            return null;

        // Country and market must echo the request exactly after trimming, with ordinal,
        // case-sensitive comparison.
        var country = ReadTrimmedString(root, "country");
        if (!string.Equals(country, MarketCountryCode, StringComparison.Ordinal))
            return null;

        var market = ReadTrimmedString(root, "market");
        if (!string.Equals(market, requestedMarket, StringComparison.Ordinal))
            return null;

        // "ean" is optional but must match if present, while "matchedCode" is mandatory and must
        // match.
        var ean = ReadTrimmedString(root, "ean");
        if (ean is not null && !MarketProductIdentity.Matches(requestedCode, ean))
            return null;

        var matchedCode = ReadTrimmedString(root, "matchedCode");
        if (matchedCode is null || !MarketProductIdentity.Matches(requestedCode, matchedCode))
            return null;

        // The price must be a JSON number that fits in a decimal and is strictly positive; 0 is
        // rejected.
        if (!TryReadDecimal(root, "price", out var price) || price <= 0m)
            return null;
        // The currency is upper-cased first, so "uyu" passes, but any code other than UYU or USD
        // rejects the offer.
        var currencyCode = ReadTrimmedString(root, "currency")?.ToUpperInvariant();
        if (currencyCode is not ("UYU" or "USD"))
            return null;

        // The normalized AbsoluteUri replaces the raw string, so the stored URL is always the
        // canonical form that passed the host and port checks.
        var canonicalUrl = NormalizeTrustedProductUrl(ReadTrimmedString(root, "url"), expectedHost);
        if (canonicalUrl is null)
            return null;

        // Uses the injected clock, so tests can pin "now" when checking the future-skew limit.
        if (!TryParseRetrievedAtUtc(ReadTrimmedString(root, "retrievedAtUtc"), _utcNow(), out var retrievedAtUtc))
            return null;
        // Name, presentation and priceCondition are all required; ReadTrimmedString turns blank
        // values into null, so whitespace alone also rejects the offer.
        var name = ReadTrimmedString(root, "name");
        if (name is null)
            return null;

        var presentation = ReadTrimmedString(root, "presentation");
        if (presentation is null)
            return null;

        var priceCondition = ReadTrimmedString(root, "priceCondition");
        if (priceCondition is null)
            return null;

        if (!string.Equals(ReadTrimmedString(root, "priceBasis"), PublicGeneralUnitBasis, StringComparison.Ordinal))
            return null;

        // All three flags must be real JSON booleans and "comparability" must be an object; any
        // gap rejects the whole offer.
        if (!TryReadBool(root, "available", out var available) ||
            !TryReadBool(root, "pricedByWeight", out var pricedByWeight) ||
            !TryGetObject(root, "comparability", out var comparability) ||
            !TryReadBool(comparability, "isComparable", out var publishedComparable))
            return null;

        // Missing or malformed reasons give an empty list, which still lets the offer count as
        // comparable.
        var reasons = ReadTrimmedStringArray(comparability, "reasons");
        // The bridge's own flag is only a precondition: for example isComparable true with
        // "weight_priced" among the reasons, or with available false, still yields false.
        var comparable = publishedComparable &&
                         available &&
                         !pricedByWeight &&
                         !ContainsReason(reasons, "out_of_stock") &&
                         !ContainsReason(reasons, "weight_priced");
        // The original price is kept only when strictly above the price: price 100 with
        // originalPrice 100 gives null, and with 120 gives 120.
        var originalPrice = TryReadDecimal(root, "originalPrice", out var parsedOriginalPrice) && parsedOriginalPrice > price
            ? (decimal?)parsedOriginalPrice
            : null;

        // Optional fields stay null when absent, the image passes through its own host check, and
        // both the "original" subtree and the full reply text are kept as raw JSON.
        return new UruguayBridgeOffer(
            requestedMarket,
            ReadTrimmedString(root, "marketName") ?? string.Empty,
            country,
            ReadTrimmedString(root, "source"),
            matchedCode,
            ReadTrimmedString(root, "matchedField"),
            name,
            ReadTrimmedString(root, "brand"),
            ReadTrimmedString(root, "sku"),
            NormalizeImageUrl(ReadTrimmedString(root, "image"), requestedMarket, expectedHost),
            canonicalUrl,
            price,
            originalPrice,
            currencyCode,
            presentation,
            priceCondition,
            available,
            pricedByWeight,
            comparable,
            reasons,
            ReadEvidence(root),
            requestedPublicName,
            retrievedAtUtc,
            TryReadRawJson(root, "original"),
            json);
    }

    /// <summary>
    /// Strict on the top-level fields but lenient on market entries: missing entry fields become
    /// empty strings, and SelectAvailableMarkets filters those entries out later.
    /// </summary>
    private static UruguayBridgeCapabilities? TryParseCapabilities(string json)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }

        using var _ = document;
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return null;
        // The version must be an Int32 number equal to RequiredProtocolVersion; a missing or
        // string value rejects the whole document.
        if (!TryReadInt32(root, "protocolVersion", out var protocolVersion) ||
            protocolVersion != RequiredProtocolVersion)
            return null;
        var country = ReadTrimmedString(root, "country");
        if (!string.Equals(country, MarketCountryCode, StringComparison.Ordinal))
            return null;

        // "enabled" is required, while a missing or malformed "worker" object just means the
        // worker is treated as not configured.
        if (!TryReadBool(root, "enabled", out var enabled))
            return null;
        var workerConfigured = TryGetObject(root, "worker", out var worker) &&
                               TryReadBool(worker, "configured", out var configured) &&
                               configured;

        var markets = new List<UruguayBridgeMarketInfo>();
        if (TryGetArray(root, "markets", out var known))
        {
            foreach (var value in known.EnumerateArray())
            {
                // Non-object array items are skipped instead of failing the document.
                if (value.ValueKind != JsonValueKind.Object)
                    continue;
                markets.Add(new UruguayBridgeMarketInfo(
                    ReadTrimmedString(value, "key") ?? string.Empty,
                    ReadTrimmedString(value, "name") ?? string.Empty,
                    ReadTrimmedString(value, "host") ?? string.Empty,
                    ReadTrimmedString(value, "country") ?? string.Empty,
                    ReadTrimmedStringArray(value, "currencies")));
            }
        }

        return new UruguayBridgeCapabilities(
            enabled,
            country,
            protocolVersion,
            workerConfigured,
            ReadTrimmedStringArray(root, "currencies"),
            markets);
    }

    /// <summary>
    /// Returns an empty list if any top-level check fails, then keeps each market whose key is
    /// approved, whose country is UY, whose host equals the approved host (case-insensitively) and
    /// whose currencies pass; duplicate keys are dropped, and the bridge's order is kept.
    /// </summary>
    private static IReadOnlyList<string> SelectAvailableMarkets(UruguayBridgeCapabilities? capabilities)
    {
        if (capabilities is null ||
            !capabilities.Enabled ||
            capabilities.ProtocolVersion != RequiredProtocolVersion ||
            !string.Equals(capabilities.Country, MarketCountryCode, StringComparison.Ordinal) ||
            !HasRequiredCurrencies(capabilities.Currencies))
            return Array.Empty<string>();

        var selected = new List<string>(capabilities.Markets.Count);
        foreach (var market in capabilities.Markets)
        {
            if (!ApprovedMarketHosts.TryGetValue(market.Key, out var expectedHost) ||
                !string.Equals(market.Country, MarketCountryCode, StringComparison.Ordinal) ||
                !string.Equals(market.Host, expectedHost, StringComparison.OrdinalIgnoreCase) ||
                !HasRequiredCurrencies(market.Currencies))
                continue;
            // When the bridge reports no configured worker, only the SodimacMarket key can still
            // be listed.
            if (!capabilities.WorkerConfigured && !IsWorkerIndependentMarket(market.Key))
                continue;
            if (!selected.Contains(market.Key))
                selected.Add(market.Key);
        }

        return selected;
    }

    private static bool IsWorkerIndependentMarket(string marketKey)
        => string.Equals(marketKey, SodimacMarket, StringComparison.Ordinal);

    /// <summary>
    /// The list must contain UYU and nothing but UYU or USD, case-insensitively: ["UYU","USD"]
    /// passes, ["USD"] fails for lacking UYU, and ["UYU","EUR"] fails on EUR.
    /// </summary>
    private static bool HasRequiredCurrencies(IReadOnlyList<string> currencies)
    {
        if (currencies is null || currencies.Count == 0)
            return false;
        var hasUyu = false;
        foreach (var currency in currencies)
        {
            if (string.Equals(currency, "UYU", StringComparison.OrdinalIgnoreCase))
            {
                hasUyu = true;
                continue;
            }

            if (!string.Equals(currency, "USD", StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return hasUyu;
    }

    /// <summary>
    /// The linked source fires on either the caller's token or the timeout, and the catch blocks
    /// below use the caller's token to tell the two apart.
    /// </summary>
    private async Task<BridgeResponse> SendAsync(Uri uri, TimeSpan timeout, CancellationToken token)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeoutCts.CancelAfter(timeout);
        var requestToken = timeoutCts.Token;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.ParseAdd(ApplicationJson);
            // Reading headers first lets the status be checked before the body; since the body
            // reads use the same linked token, the timeout also covers reading the body.
            using var response = await _http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    requestToken)
                .ConfigureAwait(false);

            // These three statuses return normally with no body, and callers read them as "no
            // data" instead of an error.
            if (response.StatusCode is HttpStatusCode.ServiceUnavailable or HttpStatusCode.NotFound or HttpStatusCode.BadRequest)
                return new BridgeResponse(response.StatusCode, null);
            // Any other non-success status throws; the body is read only to extract a remote
            // "error" code, and a timeout during that read just leaves the code null.
            if (!response.IsSuccessStatusCode)
            {
                string? errorBody = null;
                try
                {
                    errorBody = await response.Content.ReadAsStringAsync(requestToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }

                throw new UruguayBridgeMarketException(
                    $"El puente UY respondió con error {(int)response.StatusCode}; reintentá en unos segundos.",
                    true,
                    (int)response.StatusCode,
                    TryReadRemoteErrorCode(errorBody),
                    null);
            }

            // Any other 2xx status returns its body here; both callers then require exactly 200.
            var body = await response.Content.ReadAsStringAsync(requestToken).ConfigureAwait(false);
            return new BridgeResponse(response.StatusCode, body);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A cancellation the caller requested propagates unchanged instead of being reported
            // as a bridge timeout.
            throw;
        }
        catch (OperationCanceledException ex)
        {
            // Reached only when the linked timeout fired without any cancellation from the caller.
            throw new UruguayBridgeMarketException(
                "El puente UY no respondió a tiempo; reintentá en unos segundos.",
                true,
                null,
                null,
                ex);
        }
        catch (HttpRequestException ex)
        {
            // Connection and protocol failures are wrapped with the original exception as the
            // inner cause.
            throw new UruguayBridgeMarketException(
                "No se pudo contactar el puente UY; reintentá en unos segundos.",
                true,
                null,
                null,
                ex);
        }
    }

    /// <summary>
    /// Expiry is strict, so an entry whose expiry equals "now" is a miss; expired entries are
    /// removed lazily on read.
    /// </summary>
    private bool TryReadCapabilitiesCache(string key, out UruguayBridgeCapabilities? value)
    {
        lock (_capabilitiesGate)
        {
            if (_capabilitiesCache.TryGetValue(key, out var entry))
            {
                if (entry.ExpiresAtUtc > _utcNow())
                {
                    value = entry.Value;
                    return true;
                }
                _capabilitiesCache.Remove(key);
            }
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Overwrites the entry for an existing key; the cache is cleared only when a new key arrives
    /// and the cache is already full.
    /// </summary>
    private void StoreCapabilitiesCache(string key, UruguayBridgeCapabilities? value)
    {
        lock (_capabilitiesGate)
        {
            if (_capabilitiesCache.Count >= MaxCachedCapabilities && !_capabilitiesCache.ContainsKey(key))
                _capabilitiesCache.Clear();
            _capabilitiesCache[key] = new CapabilitiesCacheEntry(value, _utcNow() + _capabilitiesTtl);
        }
    }

    /// <summary>
    /// Each value is escaped with EscapeDataString, so a name "Agua 2 L" becomes
    /// "name=Agua%202%20L"; "name" is added only when a normalized name exists.
    /// </summary>
    private Uri BuildLookupUri(string market, string ean, string? publicName)
    {
        var builder = new UriBuilder(new Uri(_apiBaseUri, LookupRelativePath));

        var query = new StringBuilder();
        query.Append("market=").Append(Uri.EscapeDataString(market));
        query.Append("&ean=").Append(Uri.EscapeDataString(ean));
        if (publicName is not null)
            query.Append("&name=").Append(Uri.EscapeDataString(publicName));
        builder.Query = query.ToString();
        return builder.Uri;
    }

    /// <summary>
    /// Requires an absolute URI without embedded credentials, then strips query and fragment and
    /// makes the path end in "/" so relative paths append to it.
    /// </summary>
    private static Uri NormalizeApiBaseUri(Uri? apiBaseUri)
    {
        if (apiBaseUri is null)
            throw new ArgumentNullException(nameof(apiBaseUri));
        if (!apiBaseUri.IsAbsoluteUri)
            throw new ArgumentException("La URL base del puente debe ser absoluta.", nameof(apiBaseUri));
        // HTTPS is required; plain HTTP is accepted only for a local host.
        if (!string.Equals(apiBaseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !CloudApiEndpointHelper.IsLocalHost(apiBaseUri.Host))
        {
            throw new ArgumentException("La URL base del puente debe ser https; sólo la sonda local admite loopback.", nameof(apiBaseUri));
        }
        if (!string.IsNullOrEmpty(apiBaseUri.UserInfo))
            throw new ArgumentException("La URL base del puente no admite credenciales embebidas.", nameof(apiBaseUri));

        // A path "/api" becomes "/api/", while "/" stays as it is.
        var normalized = apiBaseUri.AbsolutePath;
        if (!normalized.EndsWith("/", StringComparison.Ordinal))
            normalized += "/";
        return new UriBuilder(apiBaseUri)
        {
            Path = normalized,
            Query = string.Empty,
            Fragment = string.Empty
        }.Uri;
    }

    /// <summary>
    /// The digit check runs before IsGlobalTradeCode, so inner spaces, signs or letters, as in "779
    /// 123", give null; only surrounding whitespace is trimmed.
    /// </summary>
    private static string? NormalizeRequestedCode(string? ean)
    {
        if (ean is null)
            return null;
        var trimmed = ean.Trim();
        if (trimmed.Length == 0 || trimmed.Any(character => character is < '0' or > '9'))
            return null;
        if (!MarketProductIdentity.IsGlobalTradeCode(trimmed))
            return null;
        return trimmed;
    }

    /// <summary>
    /// Every whitespace or control character becomes a space and runs of spaces collapse, so "
    /// Leche\tentera\n 1L " becomes "Leche entera 1L".
    /// </summary>
    private static string? NormalizePublicName(string? publicName)
    {
        if (string.IsNullOrWhiteSpace(publicName))
            return null;
        var builder = new StringBuilder(publicName.Length);
        foreach (var character in publicName)
            builder.Append(char.IsWhiteSpace(character) || char.IsControl(character) ? ' ' : character);
        var normalized = string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length == 0)
            return null;
        // Un nombre demasiado largo se descarta en lugar de truncarse.
        return normalized.Length <= MaxPublicNameLength ? normalized : null;
    }

    /// <summary>
    /// Requires an exact host match with no subdomains, HTTPS, no credentials and no fragment, but
    /// allows a query; an explicit ":443" passes because Port reports 443 in both cases.
    /// </summary>
    private static string? NormalizeTrustedProductUrl(string? rawUrl, string expectedHost)
    {
        if (string.IsNullOrWhiteSpace(rawUrl) ||
            !Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
            return null;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return null;
        if (!string.Equals(uri.Host, expectedHost, StringComparison.OrdinalIgnoreCase))
            return null;
        // Sólo se acepta el puerto HTTPS estándar.
        if (uri.Port != 443)
            return null;
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return null;
        if (!string.IsNullOrEmpty(uri.Fragment))
            return null;
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Applies the same scheme, port, credential and fragment checks as product URLs, but is looser
    /// on the host; a failed check only drops the image, not the offer.
    /// </summary>
    private static string? NormalizeImageUrl(string? rawUrl, string market, string expectedHost)
    {
        if (string.IsNullOrWhiteSpace(rawUrl) ||
            !Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
            return null;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            uri.Port != 443 || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
            return null;

        // Se admite el dominio del market, sus subdominios o el CDN aprobado para ese market.
        var providerHost = expectedHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? expectedHost[4..]
            : expectedHost;
        // The suffix test includes the leading dot, so a subdomain of the market's domain passes
        // while another domain that merely ends in the same letters fails.
        if (!string.Equals(uri.Host, providerHost, StringComparison.OrdinalIgnoreCase) &&
            !uri.Host.EndsWith("." + providerHost, StringComparison.OrdinalIgnoreCase) &&
            !(ApprovedImageCdnHosts.TryGetValue(market, out var trustedCdn) &&
              string.Equals(uri.Host, trustedCdn, StringComparison.OrdinalIgnoreCase)))
            return null;

        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Parsed with invariant culture; a text without an offset takes the local offset and then
    /// converts to UTC. The default value and anything past now plus the skew are rejected, and no
    /// lower bound applies.
    /// </summary>
    private static bool TryParseRetrievedAtUtc(string? raw, DateTimeOffset now, out DateTimeOffset value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(raw) ||
            !DateTimeOffset.TryParse(
                raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var parsed) ||
            parsed == default ||
            parsed > now + RetrievedAtFutureSkew)
            return false;
        value = parsed.ToUniversalTime();
        return true;
    }

    /// <summary>
    /// A missing "evidence" object gives an all-null evidence record instead of rejecting the
    /// offer.
    /// </summary>
    private static UruguayBridgeEvidence ReadEvidence(JsonElement root)
    {
        if (!TryGetObject(root, "evidence", out var evidence))
            return new UruguayBridgeEvidence(null, null, null, null, null);

        return new UruguayBridgeEvidence(
            ReadTrimmedString(evidence, "route"),
            ReadTrimmedString(evidence, "searchedBy"),
            TryReadInt32(evidence, "candidates", out var candidates) ? candidates : null,
            ReadTrimmedString(evidence, "priceScope"),
            ReadTrimmedString(evidence, "priceSource"));
    }

    /// <summary>
    /// Ordinal, case-sensitive comparison: "Out_Of_Stock" would not count as "out_of_stock".
    /// </summary>
    private static bool ContainsReason(IReadOnlyList<string> reasons, string expected)
    {
        for (var index = 0; index < reasons.Count; index++)
        {
            if (string.Equals(reasons[index], expected, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Tries to read the "error" string of a JSON object body; an empty, non-object or malformed
    /// body gives null instead of throwing.
    /// </summary>
    private static string? TryReadRemoteErrorCode(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? ReadTrimmedString(document.RootElement, "error")
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false with a default element when the source is not an object or the property is
    /// missing or not an object.
    /// </summary>
    private static bool TryGetObject(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out value) &&
            value.ValueKind == JsonValueKind.Object)
            return true;
        value = default;
        return false;
    }

    private static bool TryGetArray(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out value) &&
            value.ValueKind == JsonValueKind.Array)
            return true;
        value = default;
        return false;
    }

    /// <summary>
    /// Blank or whitespace-only strings come back as null, so every "required" check in the parsers
    /// also rejects blank values.
    /// </summary>
    private static string? ReadTrimmedString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
            return null;
        var text = value.GetString();
        if (text is null)
            return null;
        text = text.Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// Only JSON true and false count; the string "true" or the number 1 returns false.
    /// </summary>
    private static bool TryReadBool(JsonElement element, string name, out bool value)
    {
        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out var candidate) &&
            candidate.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = candidate.GetBoolean();
            return true;
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Numbers too large for decimal fail TryGetDecimal, so the field counts as missing.
    /// </summary>
    private static bool TryReadDecimal(JsonElement element, string name, out decimal value)
    {
        value = default;
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(name, out var candidate) &&
               candidate.ValueKind == JsonValueKind.Number &&
               candidate.TryGetDecimal(out value);
    }

    /// <summary>
    /// Numbers outside the Int32 range fail TryGetInt32 and count as missing.
    /// </summary>
    private static bool TryReadInt32(JsonElement element, string name, out int value)
    {
        value = 0;
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(name, out var candidate) &&
               candidate.ValueKind == JsonValueKind.Number &&
               candidate.TryGetInt32(out value);
    }

    /// <summary>
    /// A missing or non-array property gives an empty list; non-string items and blank strings are
    /// skipped.
    /// </summary>
    private static IReadOnlyList<string> ReadTrimmedStringArray(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var values) ||
            values.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();

        var result = new List<string>();
        foreach (var value in values.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.String)
                continue;
            var text = value.GetString()?.Trim();
            if (!string.IsNullOrEmpty(text))
                result.Add(text);
        }

        return result;
    }

    /// <summary>
    /// Returns the raw JSON text only for an object or array value; scalars and missing properties
    /// give null.
    /// </summary>
    private static string? TryReadRawJson(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty(name, out var value) ||
            value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
            return null;
        return value.GetRawText();
    }

    /// <summary>
    /// Body is null for 400, 404 and 503 and holds the response text for other success statuses.
    /// </summary>
    private sealed record BridgeResponse(HttpStatusCode StatusCode, string? Body);
    /// <summary>
    /// Value may be null, which caches a failed or rejected capabilities fetch until ExpiresAtUtc.
    /// </summary>
    private sealed record CapabilitiesCacheEntry(UruguayBridgeCapabilities? Value, DateTimeOffset ExpiresAtUtc);
}
