/*
 * Looks up a barcode in a supported Uruguayan grocery market and returns a price result only when
 * two independent public sources agree. SearchAsync checks the market and the code, then queries
 * the VTEX ProductSearch catalog API, and TryBuildOffer picks the single matching one-unit item,
 * its single default seller and that seller's available current price. The product link from that
 * response is moved onto the store host, the store's product page is fetched, and
 * TryReadProductJsonLd extracts the page's one schema.org Product block. A result is built only if
 * that block's SKU or MPN, GTINs, currency and price all agree with the catalog offer; any
 * mismatch, missing field or ambiguity gives null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    /// <summary>
    /// Proveedor para cadenas supermercadistas uruguayas soportadas. Busca el EAN en la API pública
    /// VTEX ProductSearch y valida la oferta contra la PDP pública del mismo producto.
    /// La PDP debe contener un único JSON-LD Product cuyo SKU o MPN coincida con el item elegido.
    /// Todos sus GTIN comparables deben coincidir con el código encontrado. Moneda y precio deben
    /// ser únicos y coincidir con el precio vigente de ProductSearch.
    /// </summary>
    public sealed class UruguayGroceryMarketProvider
    {
        /// <summary>
        /// Key accepted by IsKnownMarket and SearchAsync; it is the only entry in Markets.
        /// </summary>
        public const string TaTaMarket = "UY_TaTa";

        /// <summary>
        /// One budget shared by both HTTP requests of a search through the linked token source in
        /// SearchAsync, not a limit per request.
        /// </summary>
        private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(12);
        /// <summary>
        /// Ordinal lookup, so a market key must match the constant exactly, including case.
        /// SalesChannel becomes the sc parameter of the catalog query.
        /// </summary>
        private static readonly Dictionary<string, MarketEndpoints> Markets = new(StringComparer.Ordinal)
        {
            [TaTaMarket] = new MarketEndpoints(
                "https://tatauy.vtexcommercestable.com.br",
                "https://www.tata.com.uy",
                SalesChannel: 4)
        };
        /// <summary>
        /// Captures the body of each script tag whose type is application/ld+json. Singleline lets
        /// the group span lines, and the lazy match stops at the first closing script tag, so
        /// adjacent blocks stay separate.
        /// </summary>
        private static readonly Regex JsonLdBlockRegex = new(
            @"<script[^>]*type\s*=\s*[""']application/ld\+json[""'][^>]*>(?<json>.*?)</script>",
            RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private const string CountryCodeUy = "UY";
        private const string CurrencyCodeUyu = "UYU";
        private const string SingleUnit = "un";
        /// <summary>
        /// Cap on how many promotion labels ReadConditionalPromotions keeps for the price condition
        /// text.
        /// </summary>
        private const int MaxConditionalPromotions = 3;

        /// <summary>
        /// Client used for every request; the constructor rejects null, so GetTextAsync uses it
        /// without a check.
        /// </summary>
        private readonly HttpClient _http;

        public UruguayGroceryMarketProvider(HttpClient http)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
        }

        /// <summary>
        /// Ordinal, case-sensitive lookup; a null market is simply false.
        /// </summary>
        public static bool IsKnownMarket(string? market)
        {
            return market != null && Markets.ContainsKey(market);
        }

        /// <summary>
        /// Returns null for an unknown market, an invalid code, a missing page (404 or 410), an
        /// ambiguous or inconsistent catalog answer, or any disagreement between catalog and page.
        /// Other non-success statuses, cancellation and the timeout come out of GetTextAsync as
        /// exceptions rather than null.
        /// </summary>
        public async Task<ResultadoMarket?> SearchAsync(string market, string ean, CancellationToken token)
        {
            if (market == null || !Markets.TryGetValue(market, out var endpoints) || endpoints == null)
            {
                return null;
            }

            // Endpoints come from the static table but are still parsed and held to HTTPS on port
            // 443 before any request is made.
            if (!TryResolveEndpoints(endpoints, out var catalogUri, out var storeUri) || catalogUri is null || storeUri is null)
            {
                return null;
            }

            // Only a trimmed, all-digit code accepted as a trade code is kept; it goes into the
            // query string unescaped, so this check must stay before catalogUrl is built.
            var requestedCode = NormalizeRequestedCode(ean);
            if (requestedCode is null)
            {
                return null;
            }

            // Linked to the caller's token, so either caller cancellation or the 12-second total
            // limit stops both requests.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TotalTimeout);
            var ct = timeout.Token;
            // Both requests, including any redirects they follow, must end on one of these two
            // hosts or GetTextAsync discards the response.
            var allowedHosts = new[] { catalogUri.Host, storeUri.Host };

            // Filters by alternate EAN within the configured sales channel. _from=0&_to=2 asks for
            // up to three products, so TryBuildOffer sees a second hit and rejects it instead of
            // silently taking the first.
            var catalogUrl =
                $"{catalogUri.GetLeftPart(UriPartial.Authority)}/api/catalog_system/pub/products/search/" +
                $"?fq=alternateIds_Ean:{requestedCode}&sc={endpoints.SalesChannel}&_from=0&_to=2";
            var productJson = await GetTextAsync(catalogUrl, "application/json", allowedHosts, ct).ConfigureAwait(false);
            if (productJson == null)
            {
                return null;
            }

            if (!TryBuildOffer(productJson, requestedCode, out var offer) || offer is null)
            {
                return null;
            }

            // The catalog link must point at the catalog host; only its path and query are kept
            // and joined to the store authority.
            var storeLink = BuildStoreProductLink(offer.Link, catalogUri, storeUri);
            if (storeLink == null)
            {
                return null;
            }

            // The product page is fetched only after the catalog offer has passed every check, so
            // a rejected offer costs a single request.
            var html = await GetTextAsync(storeLink, "text/html", allowedHosts, ct).ConfigureAwait(false);
            if (html == null)
            {
                return null;
            }

            if (!TryReadProductJsonLd(html, out var jsonLd))
            {
                return null; // ningún Product o más de uno en la PDP
            }

            // La PDP debe describir el mismo SKU seleccionado por ProductSearch.
            if (!DigitsEquivalent(jsonLd.Sku, offer.ItemId) && !DigitsEquivalent(jsonLd.Mpn, offer.ItemId))
            {
                return null;
            }

            // Todo GTIN comparable de la PDP debe coincidir con el código encontrado.
            foreach (var jsonLdGtin in jsonLd.Gtins)
            {
                // Values that are not valid trade codes are skipped, so a page with no comparable
                // GTIN still passes on the SKU or MPN check alone.
                if (MarketProductIdentity.IsGlobalTradeCode(jsonLdGtin) &&
                    !MarketProductIdentity.Matches(offer.MatchedCode, jsonLdGtin))
                {
                    return null;
                }
            }

            // CollectOfferFacts stores distinct values only. Example: price 120 and lowPrice 120
            // give one price and pass, while lowPrice 100 and highPrice 120 give two and reject.
            if (jsonLd.OfferCurrencies.Count != 1 || jsonLd.OfferPrices.Count != 1)
            {
                return null; // moneda o precio indeterminado dentro de la PDP
            }
            if (!string.Equals(jsonLd.OfferCurrencies[0], CurrencyCodeUyu, StringComparison.Ordinal))
            {
                return null;
            }
            // Decimal comparison, so 120 and 120.00 are equal, while 119.99 against 120 rejects.
            if (jsonLd.OfferPrices[0] != offer.Price)
            {
                return null; // divergencia entre ProductSearch y la PDP
            }

            // Selection stays null and IsComparable is true; Url is the validated store page, not
            // the catalog link.
            return new ResultadoMarket(
                Price: offer.Price,
                Name: offer.Name,
                Image: offer.Image,
                Url: storeLink,
                OriginalPrice: offer.OriginalPrice,
                Selection: null,
                CountryCode: CountryCodeUy,
                CurrencyCode: CurrencyCodeUyu,
                MatchedCode: offer.MatchedCode,
                Presentation: offer.Presentation,
                PriceCondition: offer.PriceCondition,
                RetrievedAtUtc: DateTimeOffset.UtcNow,
                IsComparable: true,
                PriceBasis: MarketPriceBasis.PublicGeneralUnit);
        }

        /// <summary>
        /// Both bases must parse as absolute URIs and pass IsHttpsOnDefaultPort; on failure both
        /// outputs stay null.
        /// </summary>
        private static bool TryResolveEndpoints(
            MarketEndpoints endpoints,
            out Uri? catalogUri,
            out Uri? storeUri)
        {
            catalogUri = null;
            storeUri = null;

            if (!Uri.TryCreate(endpoints.CatalogBase, UriKind.Absolute, out var parsedCatalogUri) ||
                parsedCatalogUri is null ||
                !Uri.TryCreate(endpoints.StoreBase, UriKind.Absolute, out var parsedStoreUri) ||
                parsedStoreUri is null)
            {
                return false;
            }

            if (!IsHttpsOnDefaultPort(parsedCatalogUri) || !IsHttpsOnDefaultPort(parsedStoreUri))
            {
                return false;
            }

            catalogUri = parsedCatalogUri;
            storeUri = parsedStoreUri;
            return true;
        }

        /// <summary>
        /// Port reports 443 both when the URI omits it and when it states it, so only non-default
        /// ports and other schemes are rejected.
        /// </summary>
        private static bool IsHttpsOnDefaultPort(Uri uri)
        {
            return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                   uri.Port == 443;
        }

        /// <summary>
        /// Example: " 0012345678905 " is trimmed and kept if the trade-code check accepts it, while
        /// "779-0001" fails the digit test and gives null.
        /// </summary>
        private static string? NormalizeRequestedCode(string? ean)
        {
            if (ean is null)
            {
                return null;
            }

            var normalized = ean.Trim();
            if (normalized.Length == 0 || normalized.Any(static c => c is < '0' or > '9'))
            {
                return null; // la consulta VTEX se construye sólo con dígitos validados, sin escaping
            }

            if (!MarketProductIdentity.IsGlobalTradeCode(normalized))
            {
                return null;
            }

            return normalized;
        }

        /// <summary>
        /// Requires the catalog array to hold exactly one product, exactly one item whose ean field
        /// resolves to the requested code, a one-unit measurement, exactly one default seller with
        /// an available positive price, and a non-empty name. offer is set only when true is
        /// returned.
        /// </summary>
        private static bool TryBuildOffer(string productJson, string requestedCode, out GroceryOffer? offer)
        {
            offer = null;

            JsonDocument document;
            // Malformed JSON becomes a plain false; other exceptions propagate.
            try
            {
                document = JsonDocument.Parse(productJson);
            }
            catch (JsonException)
            {
                return false;
            }

            using (document)
            {
                var root = document.RootElement;
                // An empty array (code unknown) and an array with several products (ambiguous) are
                // both rejected.
                if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() != 1)
                {
                    return false; // el resultado no es una respuesta unívoca de código exacto
                }

                var product = root[0];
                if (product.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                var link = ReadString(product, "link");
                if (string.IsNullOrWhiteSpace(link))
                {
                    return false;
                }

                var productName = ReadString(product, "productName") ?? string.Empty;
                if (!product.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }

                // The loop keeps the last matching item but also counts matches, so the check
                // below rejects when two items claim the code.
                JsonElement selectedItem = default;
                var selectedEan = string.Empty;
                var selectedItemId = string.Empty;
                var matches = 0;
                foreach (var item in items.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object ||
                        !TryMatchItemCode(item, requestedCode, out var matchedEan))
                    {
                        continue;
                    }

                    if (matchedEan != null)
                    {
                        matches++;
                        selectedItem = item;
                        selectedEan = matchedEan;
                        selectedItemId = ReadString(item, "itemId") ?? string.Empty;
                    }
                }

                // An item with no itemId is rejected because SearchAsync compares the page's SKU
                // or MPN against it.
                if (matches != 1 || selectedItemId.Length == 0)
                {
                    return false;
                }
                if (!IsSingleUnitItem(selectedItem))
                {
                    return false; // evidencia VTEX explícita: una unidad comercial exacta
                }
                if (!selectedItem.TryGetProperty("sellers", out var sellers) || sellers.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }

                // Sólo se acepta un único seller marcado como sellerDefault para el item elegido.
                JsonElement? selectedSeller = null;
                // Counting all sellers instead of stopping at the first lets two default sellers
                // be rejected as ambiguous.
                var sellerDefaults = 0;
                foreach (var seller in sellers.EnumerateArray())
                {
                    if (seller.ValueKind == JsonValueKind.Object &&
                        seller.TryGetProperty("sellerDefault", out var sellerDefault) &&
                        sellerDefault.ValueKind == JsonValueKind.True)
                    {
                        sellerDefaults++;
                        selectedSeller = seller;
                    }
                }

                if (sellerDefaults != 1 || !selectedSeller.HasValue)
                {
                    return false;
                }

                if (!selectedSeller.Value.TryGetProperty("commertialOffer", out var commercial) ||
                    commercial.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                if (!commercial.TryGetProperty("IsAvailable", out var available) ||
                    available.ValueKind != JsonValueKind.True)
                {
                    return false;
                }

                // Price may be a JSON number or a numeric string; zero or a negative price rejects
                // the offer.
                if (!TryReadDecimal(commercial, "Price", out var price) || price <= 0)
                {
                    return false;
                }

                // PriceWithoutDiscount debe existir y ser igual al precio vigente.
                if (!TryReadDecimal(commercial, "PriceWithoutDiscount", out var priceWithoutDiscount) ||
                    priceWithoutDiscount != price)
                {
                    return false; // falta o divergencia del precio vigente
                }

                // Keeps the largest of these values that exceeds the current price as the list
                // price for the discount text; if none exceeds it, OriginalPrice stays null and
                // the condition reads as plain general price.
                decimal? listPrice = null;
                foreach (var candidateName in new[] { "ListPrice", "PriceWithoutDiscount" })
                {
                    if (TryReadDecimal(commercial, candidateName, out var candidate) &&
                        candidate > price &&
                        (listPrice == null || candidate > listPrice.Value))
                    {
                        listPrice = candidate;
                    }
                }

                // Preference order is the item's nameComplete, then its name, then the product
                // name; a whitespace-only result rejects the offer.
                var name = (ReadString(selectedItem, "nameComplete") ?? ReadString(selectedItem, "name") ?? productName).Trim();
                if (name.Length == 0)
                {
                    return false;
                }

                // Missing images give an empty string instead of rejecting the offer.
                var image = ReadFirstImageUrl(selectedItem) ?? string.Empty;
                // Las promociones condicionadas se informan aparte y no alteran el precio.
                var conditionalPromotions = ReadConditionalPromotions(commercial);
                // Presentation is fixed to one commercial unit because IsSingleUnitItem already
                // required unit un with multiplier 1.
                offer = new GroceryOffer(
                    Price: price,
                    OriginalPrice: listPrice,
                    Name: name,
                    Image: image,
                    Link: link.Trim(),
                    MatchedCode: selectedEan,
                    Presentation: "1 unidad comercial · " + name,
                    PriceCondition: BuildPriceCondition(price, listPrice, conditionalPromotions),
                    ItemId: selectedItemId);
                return true;
            }
        }

        /// <summary>
        /// Returns true only when the item's ean field yields exactly one distinct trade code and
        /// that code matches the request; matchedCode is then the code as written in the field,
        /// without padding.
        /// </summary>
        private static bool TryMatchItemCode(
            JsonElement item,
            string requestedCode,
            out string? matchedCode)
        {
            matchedCode = null;
            var eanField = ReadString(item, "ean") ?? string.Empty;
            if (eanField.Length == 0)
            {
                return false;
            }

            // Se separan los tokens del campo ean y se agrupan por su forma canónica de 14 dígitos;
            // los tokens que no son GTIN válidos se ignoran.
            var candidates = new List<(string Canonical, string Observed)>();
            // Splits first on comma, semicolon or pipe and then on whitespace, so "A, B" and "A B"
            // both give two tokens.
            foreach (var token in eanField.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (var clave in token.Split(
                    (char[]?)null,
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    var observed = clave.Trim();
                    if (MarketProductIdentity.IsGlobalTradeCode(observed))
                    {
                        // Padding to 14 digits makes the same code written with and without
                        // leading zeros count once: "4006381333931" and "04006381333931" both
                        // become "04006381333931", and the first one seen is kept as Observed.
                        var canonical = observed.PadLeft(14, '0');
                        if (!candidates.Any(v => string.Equals(v.Canonical, canonical, StringComparison.Ordinal)))
                        {
                            candidates.Add((canonical, observed));
                        }
                    }
                }
            }

            // Two different codes in one ean field make the item unmatchable, even when one of
            // them is the requested code.
            if (candidates.Count != 1)
            {
                return false; // GTIN ausente o ambiguo
            }

            var matched = candidates[0];
            // The check uses the code as written, not the padded form; the padded form only serves
            // to find duplicates.
            if (!MarketProductIdentity.Matches(requestedCode, matched.Observed))
            {
                return false;
            }

            matchedCode = matched.Observed;
            return true;
        }

        /// <summary>
        /// Requires measurementUnit equal to un ignoring case and unitMultiplier exactly 1; a
        /// missing multiplier fails.
        /// </summary>
        private static bool IsSingleUnitItem(JsonElement item)
        {
            if (!string.Equals(ReadString(item, "measurementUnit") ?? string.Empty, SingleUnit, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return TryReadDecimal(item, "unitMultiplier", out var multiplier) && multiplier == 1m;
        }

        /// <summary>
        /// Collects trimmed, distinct teaser names from Teasers, then from PromotionTeasers, and
        /// keeps at most three in the order found.
        /// </summary>
        private static List<string> ReadConditionalPromotions(JsonElement commercial)
        {
            var promotions = new List<string>();
            foreach (var propertyName in new[] { "Teasers", "PromotionTeasers" })
            {
                if (!commercial.TryGetProperty(propertyName, out var teasers) ||
                    teasers.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var teaser in teasers.EnumerateArray())
                {
                    if (teaser.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }
                    // The second property name is read when Name is missing or not a string.
                    var name = ReadString(teaser, "Name") ??
                               ReadString(teaser, "<Name>k__BackingField");
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue; // identificadores técnicos sin etiqueta pública no se inventan
                    }

                    name = name.Trim();
                    if (!promotions.Contains(name, StringComparer.Ordinal))
                    {
                        promotions.Add(name);
                    }
                }
            }

            // Example: five distinct names are cut to the first three found.
            if (promotions.Count > MaxConditionalPromotions)
            {
                promotions.RemoveRange(MaxConditionalPromotions, promotions.Count - MaxConditionalPromotions);
            }
            return promotions;
        }

        /// <summary>
        /// Builds the Spanish text shown next to the price; promotion names are appended but never
        /// change the price.
        /// </summary>
        private static string BuildPriceCondition(
            decimal price,
            decimal? originalPrice,
            IReadOnlyList<string> conditionalPromotions)
        {
            string baseCondition;
            if (originalPrice.HasValue && originalPrice.Value > price)
            {
                // Example: price 85 with list 100 gives 15; price 99.6 with list 100 gives 0.4,
                // which rounds to 0 and picks the under-1% wording; exactly 0.5 rounds away from
                // zero to 1.
                var percent = (int)Math.Round(
                    (originalPrice.Value - price) / originalPrice.Value * 100m,
                    MidpointRounding.AwayFromZero);
                baseCondition = percent >= 1
                    ? $"precio general con descuento {percent}% sobre lista"
                    : "precio general con descuento menor al 1% sobre lista";
            }
            else
            {
                baseCondition = "precio general";
            }

            // Example: with no discount and teasers A and B the result is "precio general;
            // promoción condicionada no incluida: A, B".
            return conditionalPromotions.Count == 0
                ? baseCondition
                : baseCondition + "; promoción condicionada no incluida: " +
                  string.Join(", ", conditionalPromotions);
        }

        /// <summary>
        /// Returns null unless the link is an absolute HTTPS URI on port 443, on the catalog host,
        /// with a path ending in /p. Example: a catalog link with path /item/p and query ?x=1
        /// becomes the store authority followed by /item/p?x=1.
        /// </summary>
        private static string? BuildStoreProductLink(string link, Uri catalogUri, Uri storeUri)
        {
            if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var productUri) || productUri is null)
            {
                return null;
            }

            if (!IsHttpsOnDefaultPort(productUri) ||
                !string.Equals(productUri.Host, catalogUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return null; // la API pública no puede apuntar a otro origen
            }

            // Sólo se aceptan rutas de producto concretas (`/.../p`).
            if (!productUri.AbsolutePath.EndsWith("/p", StringComparison.Ordinal))
            {
                return null;
            }

            // Se reemplaza la autoridad por la de la tienda ya validada, conservando ruta y query.
            return storeUri.GetLeftPart(UriPartial.Authority) + productUri.PathAndQuery;
        }

        /// <summary>
        /// Returns null for 404, 410 or a final URI off the allow-list; other error statuses throw
        /// from EnsureSuccessStatusCode. The token covers both sending and reading the body.
        /// </summary>
        private async Task<string?> GetTextAsync(
            string url,
            string accept,
            IReadOnlyList<string> allowedHosts,
            CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.ParseAdd(accept);

            // ResponseHeadersRead returns once headers arrive, so the host and status checks run
            // before the body is downloaded.
            using var response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                ct).ConfigureAwait(false);

            // After followed redirects this is the URI that actually answered, so a redirect to
            // another host or to plain HTTP is rejected here even though the first URL was
            // allowed.
            var finalUri = response.RequestMessage?.RequestUri;
            if (finalUri is null || !IsWhitelistedUri(finalUri, allowedHosts))
            {
                return null;
            }

            if (response.StatusCode == HttpStatusCode.NotFound ||
                response.StatusCode == HttpStatusCode.Gone)
            {
                return null;
            }

            // Runs after the host check, so an off-list response is discarded instead of raising.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Host comparison ignores case and needs an exact match; subdomains of an allowed host are
        /// refused.
        /// </summary>
        private static bool IsWhitelistedUri(Uri uri, IReadOnlyList<string> allowedHosts)
        {
            if (!IsHttpsOnDefaultPort(uri))
            {
                return false;
            }

            foreach (var allowedHost in allowedHosts)
            {
                if (string.Equals(uri.Host, allowedHost, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans every JSON-LD block, skipping unparseable ones and non-Product roots, and succeeds
        /// only if exactly one Product block is found; data is default when false is returned.
        /// </summary>
        private static bool TryReadProductJsonLd(string html, out ProductJsonLd data)
        {
            data = default;
            var product = default(ProductJsonLd);
            var productsFound = 0;
            // Only a block whose root object is itself a Product counts; ReadProductJsonLd checks
            // the root alone, so a root array or a wrapper object is not searched inside.
            foreach (Match match in JsonLdBlockRegex.Matches(html))
            {
                // Un bloque con JSON inválido se omite.
                JsonDocument document;
                try
                {
                    document = JsonDocument.Parse(match.Groups["json"].Value);
                }
                catch (JsonException)
                {
                    continue; // una estructura JSON-LD rota no puede generar un producto positivo
                }

                ProductJsonLd candidate;
                bool isProduct;
                using (document)
                {
                    candidate = ReadProductJsonLd(document.RootElement, out isProduct);
                }
                if (!isProduct)
                {
                    continue;
                }

                productsFound++;
                // Returns at once on a second Product, without parsing the remaining blocks.
                if (productsFound > 1)
                {
                    return false; // más de un Product en la PDP es ambiguo
                }
                product = candidate;
            }

            // Here only the case of no Product block at all is left.
            if (productsFound != 1)
            {
                return false;
            }

            data = product;
            return true;
        }

        /// <summary>
        /// isProduct tells the caller whether the returned value is meaningful, since the default
        /// struct holds null lists.
        /// </summary>
        private static ProductJsonLd ReadProductJsonLd(JsonElement root, out bool isProduct)
        {
            isProduct = false;
            if (root.ValueKind != JsonValueKind.Object || !HasProductType(root))
            {
                return default;
            }

            isProduct = true;
            var currencies = new List<string>();
            var prices = new List<decimal>();
            if (root.TryGetProperty("offers", out var offers))
            {
                CollectOfferFacts(offers, currencies, prices);
            }

            var gtins = new List<string>();
            // Each of the five schema.org GTIN properties adds its trimmed value when present as a
            // JSON string; a value stored as a JSON number is not read.
            foreach (var nativeGtin in new[] { "gtin", "gtin8", "gtin12", "gtin13", "gtin14" })
            {
                var value = ReadString(root, nativeGtin);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    gtins.Add(value.Trim());
                }
            }

            // SKU/MPN se usan sólo para identificar el item de la PDP; la identidad del lookup es el GTIN.
            return new ProductJsonLd(
                currencies,
                prices,
                ReadString(root, "sku")?.Trim(),
                ReadString(root, "mpn")?.Trim(),
                gtins);
        }

        /// <summary>
        /// Walks offers recursively, accepting one offer object, an array of them, or offers nested
        /// inside an offer, and adds each distinct currency (ignoring case) and each distinct
        /// positive price.
        /// </summary>
        private static void CollectOfferFacts(
            JsonElement node,
            List<string> currencies,
            List<decimal> prices)
        {
            // Other kinds, such as strings or null, add nothing.
            switch (node.ValueKind)
            {
                case JsonValueKind.Object:
                    var currency = ReadString(node, "priceCurrency");
                    if (!string.IsNullOrWhiteSpace(currency))
                    {
                        var normalized = currency.Trim();
                        if (!currencies.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                        {
                            currencies.Add(normalized);
                        }
                    }
                    // price, lowPrice and highPrice feed the same list, so any spread between them
                    // gives more than one price and SearchAsync rejects the page.
                    AddOfferPrice(node, "price", prices);
                    AddOfferPrice(node, "lowPrice", prices);
                    AddOfferPrice(node, "highPrice", prices);
                    if (node.TryGetProperty("offers", out var nestedOffers))
                    {
                        CollectOfferFacts(nestedOffers, currencies, prices);
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (var item in node.EnumerateArray())
                    {
                        CollectOfferFacts(item, currencies, prices);
                    }
                    break;
            }
        }

        /// <summary>
        /// Zero, negative and unreadable values are skipped; equal values are stored once.
        /// </summary>
        private static void AddOfferPrice(
            JsonElement node,
            string property,
            List<decimal> prices)
        {
            if (TryReadDecimal(node, property, out var price) &&
                price > 0)
            {
                if (!prices.Contains(price))
                {
                    prices.Add(price);
                }
            }
        }

        private static bool HasProductType(JsonElement root)
        {
            // @type puede ser un texto o una lista; basta con que incluya "Product".
            if (!root.TryGetProperty("@type", out var type))
            {
                return false;
            }

            return type.ValueKind switch
            {
                JsonValueKind.Array => type.EnumerateArray().Any(item =>
                    item.ValueKind == JsonValueKind.String &&
                    string.Equals(item.GetString(), "Product", StringComparison.OrdinalIgnoreCase)),
                JsonValueKind.String => string.Equals(
                    type.GetString(),
                    "Product",
                    StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }

        /// <summary>
        /// Compares two identifiers as digit strings after removing leading zeros: "000123" equals
        /// "123", a value made only of zeros strips to empty and gives false, and any non-digit
        /// gives false.
        /// </summary>
        private static bool DigitsEquivalent(string? left, string? right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
            {
                return false;
            }

            if (left.Any(static c => c is < '0' or > '9') ||
                right.Any(static c => c is < '0' or > '9'))
            {
                return false;
            }

            var canonicalLeft = left.TrimStart('0');
            var canonicalRight = right.TrimStart('0');
            return canonicalLeft.Length > 0 &&
                   canonicalRight.Length > 0 &&
                   string.Equals(canonicalLeft, canonicalRight, StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts a JSON number or a string parsed in invariant culture with Float styles, so
        /// "12.50" parses but "12,50" does not; a number outside the decimal range gives false.
        /// </summary>
        private static bool TryReadDecimal(JsonElement element, string property, out decimal value)
        {
            value = default;
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var raw))
            {
                return false;
            }

            return raw.ValueKind switch
            {
                JsonValueKind.String => decimal.TryParse(
                    raw.GetString(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value),
                JsonValueKind.Number => raw.TryGetDecimal(out value),
                _ => false
            };
        }

        /// <summary>
        /// Returns null for non-object elements, missing properties and non-string values, so
        /// callers can chain with ?? without checking types.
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
        /// Returns the first non-blank imageUrl in the item's images array, trimmed, or null when
        /// there is none.
        /// </summary>
        private static string? ReadFirstImageUrl(JsonElement item)
        {
            if (!item.TryGetProperty("images", out var images) ||
                images.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var image in images.EnumerateArray())
            {
                var imageUrl = ReadString(image, "imageUrl");
                if (!string.IsNullOrWhiteSpace(imageUrl))
                {
                    return imageUrl.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// CatalogBase serves the search API and StoreBase the public product pages.
        /// </summary>
        private sealed record MarketEndpoints(
            string CatalogBase, string StoreBase, int SalesChannel);

        /// <summary>
        /// Catalog offer passed from TryBuildOffer to SearchAsync; ItemId and Link serve the page
        /// check and the store URL and are not copied into the result.
        /// </summary>
        private sealed record GroceryOffer(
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
        /// Facts read from the page's Product block; the currency and price lists hold distinct
        /// values, so their counts reveal ambiguity.
        /// </summary>
        private readonly record struct ProductJsonLd(
            IReadOnlyList<string> OfferCurrencies,
            IReadOnlyList<decimal> OfferPrices,
            string? Sku,
            string? Mpn,
            IReadOnlyList<string> Gtins);
    }
}
