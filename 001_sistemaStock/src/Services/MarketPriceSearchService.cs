/*
 * Looks up one product code in many online stores at once and returns each store's outcome along
 * with the average of the prices that can be compared. SearchAsync keeps only the markets known
 * for the current country. It starts one ExecuteMarketSearchAsync per market, limited by a shared
 * semaphore, a global deadline and a per-market deadline, and reports each outcome as it finishes.
 * Argentine markets go through a table of per-store handlers, and most of them query a VTEX
 * catalog endpoint and read the reply with ParseVtexResult. Uruguayan markets go through a result
 * cache and a provider dispatcher, then are normalized with an exchange quote that is fetched at
 * most once per search. The remaining helpers parse JSON-LD, HTML and price text, and all handlers
 * share one cookie-aware HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Properties;

namespace sistemaStock.Services
{
    /// <summary>
    /// An instance holds the HTTP clients, the handler table and the Uruguay result cache. Results
    /// cached during one search are therefore served to later searches made through the same
    /// instance.
    /// </summary>
    public sealed class MarketPriceSearchService
    {
        /// <summary>
        /// Built with a cookie container, automatic decompression and a 10-second timeout.
        /// Argentine handlers, the built-in Uruguay providers and the default bridge provider all
        /// use it. A request that exceeds the timeout surfaces as a cancellation that the handlers
        /// rethrow, so ExecuteMarketSearchAsync records it as Timeout unless the global token was
        /// cancelled.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Maps a market key to its search function. The keys are compared ordinally, so "coto" is
        /// not "Coto". The same table decides which Argentine markets IsKnownMarket accepts.
        /// </summary>
        private readonly Dictionary<string, Func<string, CancellationToken, Task<ResultadoMarket>>> _marketSearchHandlers;
        /// <summary>
        /// Takes market, trimmed code, token and an optional public product name. The constructor
        /// picks which implementation fills this field.
        /// </summary>
        private readonly Func<string, string, CancellationToken, string, Task<ResultadoMarket>> _uruguayMarketSearch;
        private readonly UruguayResultCache _uruguayResultCache;
        private readonly Func<CancellationToken, Task<CotizacionCambio>> _uruguayQuoteProvider;
        /// <summary>
        /// Created on first use, so the bridge provider is not built for searches that never reach
        /// a bridge market.
        /// </summary>
        private readonly Lazy<UruguayBridgeMarketProvider> _uruguayBridge;
        /// <summary>
        /// A separate client, built only when a MundoMascota search first runs. It has no cookies
        /// and no automatic redirects.
        /// </summary>
        private readonly Lazy<HttpClient> _uruguayMundoMascotaHttp;
        private const string CoppelBaseUrl = "https://www.coppel.com.ar";
        private const string SoloDeportesBaseUrl = "https://www.solodeportes.com.ar";
        /// <summary>
        /// Together with the market count, this sets the size of the semaphore in SearchAsync, so
        /// at most four store searches hold a slot at any moment.
        /// </summary>
        private const int MaxConcurrentMarketSearches = 4;
        /// <summary>
        /// Default size limit of the Uruguay result cache; past it, Store evicts the entry that
        /// expires first.
        /// </summary>
        private const int MaxUruguayCachedResults = 128;
        internal const string VitalBaseUrl = "https://tiendaonline.vital.com.ar";

        /// <summary>
        /// Applies to a whole SearchAsync run. When it elapses the linked global token is
        /// cancelled, and every market still running ends with status Canceled rather than Timeout.
        /// </summary>
        public static readonly TimeSpan GlobalSearchTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Applies to each market separately and is linked to the global token. When only this one
        /// fires, the market ends as Timeout.
        /// </summary>
        private static readonly TimeSpan PerMarketTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Default lifetime of a confirmed Uruguay result in the cache.
        /// </summary>
        private static readonly TimeSpan UruguayResultCacheTtl = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Used as the second parse culture for price text, where '.' groups thousands and ','
        /// marks decimals.
        /// </summary>
        private static readonly CultureInfo EsArCulture = CultureInfo.GetCultureInfo("es-AR");
        /// <summary>
        /// Only results whose URL host is in this set, matched without regard to case, get their
        /// API price replaced by the price on the public product page.
        /// </summary>
        private static readonly HashSet<string> PublicPagePriceHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "www.jumbo.com.ar",
            "www.vea.com.ar",
            "www.disco.com.ar"
        };

        /// <summary>
        /// Shares one product name among the concurrent Uruguay searches of a single SearchAsync
        /// run. The name comes from the first confirmed offer and is handed to bridge searches that
        /// start later.
        /// </summary>
        private sealed class PublicProductNameHint
        {
            private string _value;

            /// <summary>
            /// Volatile read, so a market task running on another thread sees a name published by
            /// CompareExchange.
            /// </summary>
            public string Value => Volatile.Read(ref _value);

            /// <summary>
            /// Accepts a name only from a result that MarketComparisonPolicy confirms as an offer
            /// for this code, and only if the name is not blank and has at most 120 characters.
            /// </summary>
            public void Observe(ResultadoMarket result, string code)
            {
                if (MarketComparisonPolicy.HasConfirmedUruguayOffer(result, code)
                    && !string.IsNullOrWhiteSpace(result.Name)
                    && result.Name.Length <= 120)
                {
                    // CompareExchange against null makes the first accepted name permanent; later
                    // confirmed names never overwrite it.
                    Interlocked.CompareExchange(ref _value, result.Name.Trim(), null);
                }
            }
        }

        /// <summary>
        /// A TTL cache of confirmed Uruguay results keyed by country, market and code, guarded by a
        /// single lock. Expired entries are dropped lazily on reads and eagerly on writes.
        /// </summary>
        private sealed class UruguayResultCache
        {
            /// <summary>
            /// Injectable clock, so expiry can be driven by a fixed time source instead of the wall
            /// clock.
            /// </summary>
            private readonly Func<DateTimeOffset> _utcNow;
            private readonly TimeSpan _ttl;
            private readonly int _maxEntries;
            private readonly Dictionary<string, CachedUruguayResult> _entries =
                new Dictionary<string, CachedUruguayResult>(StringComparer.Ordinal);
            private readonly object _gate = new object();

            /// <summary>
            /// Rejects a null clock, a TTL of zero or less, and a capacity of zero or less, so
            /// Store can always evict at least one entry when full.
            /// </summary>
            public UruguayResultCache(Func<DateTimeOffset> utcNow, TimeSpan ttl, int maxEntries)
            {
                _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
                if (ttl <= TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException(nameof(ttl));
                if (maxEntries <= 0)
                    throw new ArgumentOutOfRangeException(nameof(maxEntries));
                _ttl = ttl;
                _maxEntries = maxEntries;
            }

            /// <summary>
            /// Returns false for a missing key and for an expired one. An expired entry is removed
            /// on the spot, so it is never returned again.
            /// </summary>
            public bool TryGet(string key, out ResultadoMarket result)
            {
                result = null;
                lock (_gate)
                {
                    if (!_entries.TryGetValue(key, out var cached))
                        return false;

                    // Expiry is inclusive: an entry whose ExpiresAtUtc equals the current time
                    // counts as expired.
                    if (cached.ExpiresAtUtc <= _utcNow())
                    {
                        _entries.Remove(key);
                        return false;
                    }

                    result = cached.Result;
                    return true;
                }
            }

            /// <summary>
            /// Purges every expired entry, evicts if still full, then writes. Writing an existing
            /// key replaces it and restarts its TTL without evicting anything.
            /// </summary>
            public void Store(string key, ResultadoMarket result)
            {
                lock (_gate)
                {
                    var now = _utcNow();
                    // ToArray copies the keys first, because removing from the dictionary while
                    // enumerating it would throw.
                    foreach (var expired in _entries
                        .Where(pair => pair.Value.ExpiresAtUtc <= now)
                        .Select(pair => pair.Key)
                        .ToArray())
                        _entries.Remove(expired);

                    // Every entry gets the same TTL, so the earliest expiry is also the oldest
                    // write. Example with capacity 2: A expires at 10:03 and B at 10:08; storing C
                    // at 10:00 evicts A.
                    if (!_entries.ContainsKey(key) && _entries.Count >= _maxEntries)
                    {
                        var oldestKey = _entries
                            .OrderBy(pair => pair.Value.ExpiresAtUtc)
                            .First().Key;
                        _entries.Remove(oldestKey);
                    }

                    // The expiry is measured from the clock value read at the start of this lock,
                    // so every entry gets exactly now plus the TTL.
                    _entries[key] = new CachedUruguayResult(result, now + _ttl);
                }
            }

            /// <summary>
            /// The stored result is kept together with its absolute expiry time.
            /// </summary>
            private readonly record struct CachedUruguayResult(
                ResultadoMarket Result,
                DateTimeOffset ExpiresAtUtc);
        }

        /// <summary>
        /// A null provider makes the main constructor fall back to SearchUruguayProviderAsync,
        /// which dispatches across every built-in Uruguay provider.
        /// </summary>
        public MarketPriceSearchService() : this((UruguayMarketProvider)null) { }

        /// <summary>
        /// Adapts a single UruguayMarketProvider into the search delegate. Clock, TTL and capacity
        /// are left null, so the defaults apply.
        /// </summary>
        internal MarketPriceSearchService(UruguayMarketProvider uruguayMarketProvider)
            : this(uruguayMarketProvider == null ? (Func<string, string, CancellationToken, Task<ResultadoMarket>>)null
                : uruguayMarketProvider.SearchAsync, null, null, null)
        { }

        /// <summary>
        /// Field initializers run before the constructor body, so this container already exists
        /// when the handler below is built.
        /// </summary>
        private readonly CookieContainer _cookieContainer = new CookieContainer();

        /// <summary>
        /// Every optional argument falls back to a production default when null: system clock,
        /// 10-minute TTL, 128 entries, the BROU quote, a bridge built on _http, and the built-in
        /// provider dispatch.
        /// </summary>
        internal MarketPriceSearchService(
            Func<string, string, CancellationToken, Task<ResultadoMarket>> uruguayMarketSearch,
            Func<DateTimeOffset> utcNow,
            TimeSpan? uruguayCacheTtl,
            int? uruguayCacheMaxEntries,
            Func<CancellationToken, Task<CotizacionCambio>> uruguayQuoteProvider = null,
            UruguayBridgeMarketProvider bridgeProvider = null,
            Func<string, string, CancellationToken, string, Task<ResultadoMarket>> namedUruguayMarketSearch = null)
        {
            // Cookies persist across requests through the shared container, so every store handled
            // by this instance shares one cookie jar.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                                         | DecompressionMethods.Brotli,
                UseCookies = true,
                CookieContainer = _cookieContainer
            };
            _http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            // Sent with every request made by _http, and copied into the MundoMascota client.
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Windows NT 6.1; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/109.0.0.0 Safari/537.36");

            // Adding a store means adding an entry here. IsKnownMarket accepts it in Argentina
            // from then on, and GetEnabledMarkets can return it if settings enable it.
            _marketSearchHandlers = new Dictionary<string, Func<string, CancellationToken, Task<ResultadoMarket>>>(StringComparer.Ordinal)
            {
                ["Coto"] = BuscarEnCotoAsync,
                ["Carrefour"] = BuscarEnCarrefourAsync,
                ["Masonline"] = BuscarEnMasonlineAsync,
                ["Jumbo"] = BuscarEnJumboAsync,
                ["Vea"] = BuscarEnVeaAsync,
                ["Disco"] = BuscarEnDiscoAsync,
                ["Easy"] = BuscarEnEasyAsync,
                ["Blaisten"] = BuscarEnBlaistenAsync,
                ["Farmacity"] = BuscarEnFarmacityAsync,
                ["Norauto"] = BuscarEnNorautoAsync,
                ["Fravega"] = BuscarEnFravegaAsync,
                ["Dia"] = BuscarEnDiaAsync,
                ["LaAnonima"] = BuscarEnLaAnonimaAsync,
                ["Todo"] = BuscarEnTodoAsync,
                ["Pigmento"] = BuscarEnPigmentoAsync,
                ["GetTheLook"] = BuscarEnGetTheLookAsync,
                ["Juleriaque"] = BuscarEnJuleriaqueAsync,
                ["Rouge"] = BuscarEnRougeAsync,
                ["Puppis"] = BuscarEnPuppisAsync,
                ["Cetrogar"] = BuscarEnCetrogarAsync,
                ["OnCity"] = BuscarEnOnCityAsync,
                ["Naldo"] = BuscarEnNaldoAsync,
                ["Cebra"] = BuscarEnCebraAsync,
                ["ElMundoDelJuguete"] = BuscarEnElMundoDelJugueteAsync,
                ["Colorshop"] = BuscarEnColorshopAsync,
                ["Prestigio"] = BuscarEnPrestigioAsync,
                ["Buscalibre"] = BuscarEnBuscalibreAsync,
                ["Cuspide"] = BuscarEnCuspideAsync,
                ["ElNuevoPalacio"] = BuscarEnElNuevoPalacioAsync,
                ["SBS"] = BuscarEnSBSAsync,
                ["Venex"] = BuscarEnVenexAsync,
                ["Bulonfer"] = BuscarEnBulonferAsync,
                ["Vital"] = BuscarEnVitalAsync,
                ["Maximus"] = BuscarEnMaximusAsync,
                ["Sportline"] = BuscarEnSportlineAsync,
                ["Coppel"] = BuscarEnCoppelAsync,
                ["SoloDeportes"] = BuscarEnSoloDeportesAsync,
                ["MercadoLibre"] = BuscarEnMercadoLibreAsync
            };

            // Precedence: the named delegate, which receives publicName, comes first. Next is the
            // plain delegate wrapped so that it ignores publicName. The last resort is the
            // built-in dispatcher.
            _uruguayMarketSearch = namedUruguayMarketSearch
                ?? (uruguayMarketSearch == null ? SearchUruguayProviderAsync
                : (market, code, token, _) => uruguayMarketSearch(market, code, token));
            _uruguayQuoteProvider = uruguayQuoteProvider ?? GetCurrentUruguayQuoteAsync;
            // The factory captures bridgeProvider, so an injected provider is used as is and a new
            // one is built on _http only when none was given.
            _uruguayBridge = new Lazy<UruguayBridgeMarketProvider>(
                () => bridgeProvider ?? new UruguayBridgeMarketProvider(_http));
            _uruguayMundoMascotaHttp = new Lazy<HttpClient>(CreateUruguayMundoMascotaHttpClient);
            // Expiry follows the given clock, so a different time source changes expiry without
            // any change to the cache.
            _uruguayResultCache = new UruguayResultCache(
                utcNow ?? (() => DateTimeOffset.UtcNow),
                uruguayCacheTtl ?? UruguayResultCacheTtl,
                uruguayCacheMaxEntries ?? MaxUruguayCachedResults);
        }

        /// <summary>
        /// Checks against the country configured in BusinessRegion when called.
        /// </summary>
        public bool IsKnownMarket(string market)
        {
            return IsKnownMarket(market, BusinessRegion.CountryCode);
        }

        private bool IsKnownMarket(string market, string countryCode)
        {
            if (string.IsNullOrWhiteSpace(market))
                return false;

            // Argentina: the market must be a handler key. Uruguay: the catalog must approve it
            // and at least one provider must claim it. Any other country, or a blank market,
            // returns false.
            return countryCode switch
            {
                BusinessRegion.CountryArgentina => _marketSearchHandlers.ContainsKey(market),
                BusinessRegion.CountryUruguay => UruguayMarketCatalog.IsApproved(market)
                    && (UruguayMarketProvider.IsKnownMarket(market)
                        || UruguayBookMarketProvider.IsKnownMarket(market)
                        || UruguaySpecialtyMarketProvider.IsKnownMarket(market)
                        || UruguayAdditionalMarketProvider.IsKnownMarket(market)
                        || UruguayGroceryMarketProvider.IsKnownMarket(market)
                        || UruguaySportsMarketProvider.IsKnownMarket(market)
                        || UruguayBuscalibreMarketProvider.IsKnownMarket(market)
                        || UruguayMundoMascotaMarketProvider.IsKnownMarket(market)
                        || UruguayBridgeMarketProvider.IsKnownMarket(market)),
                _ => false
            };
        }

        /// <summary>
        /// Builds the list of markets to search from stored settings for both the requested mode
        /// and the opposite one. The list is then filtered by country, by known markets and by the
        /// business lines in settings. Countries other than Argentina and Uruguay get an empty
        /// list.
        /// </summary>
        public IReadOnlyList<string> GetEnabledMarkets(bool modoIndumentaria)
        {
            var countryCode = BusinessRegion.CountryCode;
            if (countryCode != BusinessRegion.CountryArgentina
                && countryCode != BusinessRegion.CountryUruguay)
                return Array.Empty<string>();

            // Cargar mercados de la zona actual y los de la otra zona
            var rawPrimary = SupermarketSettingsHelper.Parse(
                SupermarketSettingsHelper.ReadStoredConfiguration(modoIndumentaria), modoIndumentaria);
            // The configuration of the opposite mode is parsed as well, so markets enabled only
            // there can still be included.
            var rawSecondary = SupermarketSettingsHelper.Parse(
                SupermarketSettingsHelper.ReadStoredConfiguration(!modoIndumentaria), !modoIndumentaria);

            // Solo tomar del secundario mercados que no estén habilitados en el primario
            var yaIncluidos = rawPrimary.Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
            // A secondary entry is added only if it is enabled and its key is absent from the
            // primary list. A key in the primary list blocks the secondary entry even when the
            // primary entry is disabled.
            rawPrimary = rawPrimary
                .Concat(rawSecondary.Where(c => c.Enabled && !yaIncluidos.Contains(c.Key)))
                .ToList();

            // Determinar cuál config está activa para la zona actual
            var zonaActual = modoIndumentaria ? rawSecondary : rawPrimary;
            // MercadoLibre is allowed only in Argentina and only when zonaActual has it enabled.
            // zonaActual is the secondary parse when modoIndumentaria is true, and the merged list
            // otherwise.
            bool mercadoLibreHabilitado = countryCode == BusinessRegion.CountryArgentina
                && zonaActual.Any(c => c.Key == "MercadoLibre" && c.Enabled);

            // A comma-separated setting; a null value becomes an empty list, and blank pieces are
            // dropped before mapping business lines to visible markets.
            var rubrosActivos = (Settings.Default.RubrosNegocio ?? string.Empty)
                .Split(',')
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .ToList();
            var visiblesPorRubro = RubrosHelper.GetMercadosParaRubros(rubrosActivos);
            // A market survives only if it is enabled, passes the MercadoLibre rule, is known for
            // the country and is visible for the active business lines. Primary entries keep their
            // order, and secondary additions come after them.
            return rawPrimary
                .Where(c => c.Enabled
                    && (c.Key != "MercadoLibre" || mercadoLibreHabilitado)
                    && IsKnownMarket(c.Key, countryCode)
                    && visiblesPorRubro.Contains(c.Key))
                .Select(c => c.Key)
                .ToList();
        }

        /// <summary>
        /// Asks the bridge which markets it can serve and records them in UruguayMarketCatalog.
        /// Outside Uruguay the recorded availability is cleared and an empty list is returned.
        /// </summary>
        public async Task<IReadOnlyList<string>> LoadBridgeCapabilitiesAsync(
            CancellationToken token = default)
        {
            if (!BusinessRegion.IsUruguay)
            {
                UruguayMarketCatalog.ClearServiceAvailability();
                return Array.Empty<string>();
            }

            try
            {
                // The bridge is created here on first use, even when the call later fails.
                var markets = await _uruguayBridge.Value.GetAvailableMarketsAsync(token)
                    .ConfigureAwait(false);
                // The region is checked again after the await. If it changed while waiting, the
                // availability of another country is not recorded.
                if (!BusinessRegion.IsUruguay)
                {
                    UruguayMarketCatalog.ClearServiceAvailability();
                    return Array.Empty<string>();
                }

                UruguayMarketCatalog.SetServiceAvailability(markets);
                return markets;
            }
            catch
            {
                // Availability is cleared before the exception is rethrown, so a failed load never
                // leaves an earlier list in place.
                UruguayMarketCatalog.ClearServiceAvailability();
                throw;
            }
        }

        /// <summary>
        /// Paralelo: ejecuta todos los mercados habilitados en simultáneo con timeout global.
        /// </summary>
        public async Task<MarketPriceSearchResult> SearchAsync(
            string ean,
            IReadOnlyCollection<string> enabledMarkets,
            IProgress<MarketSearchOutcome> progress = null,
            CancellationToken cancellationToken = default)
        {
            // The country is read once, so every market in this search uses the same country even
            // if the region setting changes meanwhile.
            var countryCode = BusinessRegion.CountryCode;
            // Unknown or blank keys are dropped silently. A key listed twice is searched twice and
            // yields two outcomes. A null collection makes Where throw.
            var markets = enabledMarkets.Where(m => IsKnownMarket(m, countryCode)).ToList();
            var outcomes = new List<MarketSearchOutcome>(markets.Count);
            string primaryName = null;
            string primaryImage = null;
            var sw = Stopwatch.StartNew();

            // With no known markets, no task runs and the result has no outcomes and a null
            // average.
            if (markets.Count > 0)
            {
                // Linked to the caller's token, so either the caller or the 20-second deadline
                // cancels every market.
                using var searchCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                searchCts.CancelAfter(GlobalSearchTimeout);

                // Lazy ensures the exchange quote is requested at most once per search, and only
                // when a confirmed USD offer needs it. Every market awaits that same task.
                var quote = new Lazy<Task<CotizacionCambio>>(() => GetQuoteSafelyAsync(searchCts.Token));
                var publicNameHint = new PublicProductNameHint();

                // The semaphore never has more slots than markets, so two markets get two slots
                // and ten markets get four.
                using var throttler = new SemaphoreSlim(Math.Min(MaxConcurrentMarketSearches, markets.Count));
                // ToList starts all market tasks immediately; each one then waits for a semaphore
                // slot inside ExecuteMarketSearchAsync.
                var tasks = markets
                    .Select(m => ExecuteMarketSearchAsync(
                        m, ean, searchCts.Token, throttler, countryCode, quote, publicNameHint))
                    .ToList();

                // Recolectar resultados conforme los mercados van completándose
                while (tasks.Count > 0)
                {
                    // WhenAny returns tasks in completion order, so outcomes, the progress reports
                    // and the primary name and image all follow the order in which markets finish.
                    var finished = await Task.WhenAny(tasks).ConfigureAwait(false);
                    tasks.Remove(finished);
                    // ExecuteMarketSearchAsync turns every exception into an outcome, so awaiting
                    // a finished task here yields its outcome and does not throw.
                    var outcome = await finished.ConfigureAwait(false);
                    outcomes.Add(outcome);

                    // Name and image come from the first comparable outcome that has them. They
                    // may come from two different markets if the first one lacks an image.
                    if (MarketComparisonPolicy.CanCompare(outcome.Result, countryCode, ean))
                    {
                        if (primaryName == null && !string.IsNullOrWhiteSpace(outcome.Result.Name))
                            primaryName = outcome.Result.Name;
                        if (primaryImage == null && !string.IsNullOrWhiteSpace(outcome.Result.Image))
                            primaryImage = outcome.Result.Image;
                    }

                    // Called once per market, on the thread that resumed after WhenAny, not on a
                    // captured UI context, because ConfigureAwait(false) is used.
                    progress?.Report(outcome);
                }
            }

            // Only outcomes that MarketComparisonPolicy accepts for this country and code
            // contribute to the average. Example: comparable prices 100, 110 and 120 give 110;
            // none gives null.
            var prices = outcomes
                .Where(o => MarketComparisonPolicy.CanCompare(o.Result, countryCode, ean))
                .Select(o => o.Result.Price)
                .ToList();

            // Runs after every market has finished, so the counts cover all outcomes.
            LogSearchSummary(ean, outcomes, sw.Elapsed, markets.Count);

            return new MarketPriceSearchResult
            {
                Outcomes = outcomes,
                AveragePrice = prices.Any() ? prices.Average() : (decimal?)null,
                PrimaryName = primaryName,
                PrimaryImage = primaryImage
            };
        }

        /// <summary>
        /// Runs one market and always returns an outcome. Success or NotFound depends on whether a
        /// result came back. Canceled means the global token fired, Timeout means any other
        /// cancellation, and Error is any other exception, with its message kept.
        /// </summary>
        private async Task<MarketSearchOutcome> ExecuteMarketSearchAsync(
            string market, string ean, CancellationToken globalToken,
            SemaphoreSlim throttler, string countryCode,
            Lazy<Task<CotizacionCambio>> quote, PublicProductNameHint publicNameHint)
        {
            var sw = Stopwatch.StartNew();
            // Records whether this call holds a semaphore slot, so the finally block releases
            // exactly the slots that were taken.
            var lockTaken = false;
            try
            {
                // If the global token fires while waiting, no slot was taken and the outcome is
                // Canceled.
                await throttler.WaitAsync(globalToken).ConfigureAwait(false);
                lockTaken = true;

                // Timeout per-market vinculado al global
                using var marketCts = CancellationTokenSource.CreateLinkedTokenSource(globalToken);
                // This per-market deadline starts only after a slot is obtained, so time spent
                // queued counts toward the global limit and not toward this one.
                marketCts.CancelAfter(PerMarketTimeout);

                // Uruguay goes through the cache and the dispatcher, passing the name hint as it
                // stands at this moment. Argentina indexes the handler table directly, which is
                // safe because SearchAsync kept only known keys.
                var result = countryCode == BusinessRegion.CountryUruguay
                    ? await SearchUruguayMarketCachedAsync(
                        market, ean, marketCts.Token, publicNameHint.Value).ConfigureAwait(false)
                    : await _marketSearchHandlers[market](ean, marketCts.Token).ConfigureAwait(false);
                if (countryCode == BusinessRegion.CountryUruguay && result != null)
                {
                    // Each Uruguay result offers its name to the shared hint before normalization,
                    // so markets that start later can use it.
                    publicNameHint.Observe(result, ean);
                    CotizacionCambio currentQuote = null;
                    // A quote is needed only for a confirmed offer priced in USD. Other results
                    // are normalized with a null quote.
                    if (result.CurrencyCode == "USD"
                        && MarketComparisonPolicy.HasConfirmedUruguayOffer(result, ean))
                    {
                        // Liberar el gate mientras se consulta la tasa:
                        // esa espera no es trabajo del scraper y no debe reducir la concurrencia total.
                        throttler.Release();
                        lockTaken = false;
                        try
                        {
                            // The first access to Value starts the shared quote request. WaitAsync
                            // lets this market stop waiting when its own deadline passes, without
                            // cancelling the request for other markets.
                            currentQuote = await quote.Value.WaitAsync(marketCts.Token)
                                .ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!globalToken.IsCancellationRequested)
                        {
                            // Only this market's deadline fired: the offer is kept and normalized
                            // without a quote. If the global token fired, the exception goes on to
                            // the outer Canceled handler.
                            currentQuote = null;
                        }
                        catch (Exception)
                        {
                            // Any other failure while waiting for the quote also falls back to
                            // normalizing without a quote.
                            currentQuote = null;
                        }
                    }
                    // Every non-null Uruguay result is normalized here, including cached ones, so
                    // the cache holds pre-normalization results and conversion uses the quote of
                    // the current search.
                    result = MarketPriceNormalization.NormalizeUruguay(result, ean, currentQuote);
                }
                // A result that arrives after the global deadline is discarded and reported as
                // Canceled, so late data never reaches the summary.
                globalToken.ThrowIfCancellationRequested();
                return new MarketSearchOutcome(
                    market,
                    result != null ? MarketSearchStatus.Success : MarketSearchStatus.NotFound,
                    result, sw.Elapsed);
            }
            catch (OperationCanceledException) when (globalToken.IsCancellationRequested)
            {
                // Covers global expiry and caller cancellation, whether they struck while waiting
                // for a slot or during the search itself.
                return new MarketSearchOutcome(market, MarketSearchStatus.Canceled, null, sw.Elapsed);
            }
            catch (OperationCanceledException)
            {
                // Reached when the per-market deadline, the HttpClient timeout or any other
                // cancellation fired while the global token was still live.
                return new MarketSearchOutcome(market, MarketSearchStatus.Timeout, null, sw.Elapsed);
            }
            catch (Exception ex)
            {
                return new MarketSearchOutcome(market, MarketSearchStatus.Error, null, sw.Elapsed, ex.Message);
            }
            finally
            {
                // Released only if still held; the USD quote path gives the slot back earlier.
                if (lockTaken)
                    throttler.Release();
            }
        }

        /// <summary>
        /// Reads a confirmed result from the cache or calls the configured Uruguay search. The code
        /// is trimmed, and a null ean becomes an empty code.
        /// </summary>
        private async Task<ResultadoMarket> SearchUruguayMarketCachedAsync(
            string market,
            string ean,
            CancellationToken token,
            string publicName)
        {
            var code = (ean ?? string.Empty).Trim();
            // The key joins country, market and trimmed code with '|'. Different markets never
            // share entries, and codes that differ only in surrounding spaces do.
            var cacheKey = $"{BusinessRegion.CountryUruguay}|{market}|{code}";
            // A cache hit skips the network entirely and returns the stored object as it was
            // stored.
            if (_uruguayResultCache.TryGet(cacheKey, out var cached))
                return cached;

            // The public name goes only to delegates that accept it; the wrapped plain delegate
            // ignores it.
            var result = await _uruguayMarketSearch(market, code, token, publicName)
                .ConfigureAwait(false);
            // Solo cacheamos resultados ya confirmados por la web.
            if (result == null)
                return null;

            // Results the policy does not confirm for this code are returned to the caller but
            // never stored, so a later search tries the web again.
            if (MarketComparisonPolicy.HasConfirmedUruguayOffer(result, code))
                _uruguayResultCache.Store(cacheKey, result);
            return result;
        }

        /// <summary>
        /// Requests the BROU selling rate for the current date from ArgentinaTimeHelper. The
        /// existing comment explains why the selling rate is used.
        /// </summary>
        private static async Task<CotizacionCambio> GetCurrentUruguayQuoteAsync(CancellationToken token)
        {
            // BROU venta es la convención operativa usada para comparar USD/UYU.
            return await ExchangeService.ObtenerVentaBrouAsync(
                    ArgentinaTimeHelper.Now.Date, token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the MundoMascota client without cookies and without following redirects, so each
        /// request stands alone and a redirect comes back to the provider as a response.
        /// </summary>
        private HttpClient CreateUruguayMundoMascotaHttpClient()
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip
                    | DecompressionMethods.Deflate
                    | DecompressionMethods.Brotli
            };

            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(10)
            };

            // Copies only headers present in _http's defaults. In this file only User-Agent is set
            // there, and a header that is absent is skipped.
            foreach (var headerName in new[] { "User-Agent", "Accept-Language" })
            {
                if (_http.DefaultRequestHeaders.TryGetValues(headerName, out var values))
                    client.DefaultRequestHeaders.TryAddWithoutValidation(headerName, values);
            }
            return client;
        }

        /// <summary>
        /// Sends the market to the first provider whose IsKnownMarket accepts it, so the order of
        /// these checks decides ownership when two providers claim the same key. A market the
        /// catalog does not approve, or that no provider claims, yields null.
        /// </summary>
        private Task<ResultadoMarket> SearchUruguayProviderAsync(
            string market, string code, CancellationToken token, string publicName)
        {
            // Approval is checked here too, so markets the catalog does not approve return null
            // even when the delegate is called directly.
            if (!UruguayMarketCatalog.IsApproved(market))
                return Task.FromResult<ResultadoMarket>(null);

            // A new provider instance is created for each call, sharing _http.
            if (UruguayMarketProvider.IsKnownMarket(market))
                return new UruguayMarketProvider(_http)
                    .SearchAsync(market, code, token);

            if (UruguayBookMarketProvider.IsKnownMarket(market))
                return new UruguayBookMarketProvider(_http)
                    .SearchAsync(market, code, token);

            if (UruguaySpecialtyMarketProvider.IsKnownMarket(market))
                return new UruguaySpecialtyMarketProvider(_http)
                    .SearchAsync(market, code, token);

            if (UruguayAdditionalMarketProvider.IsKnownMarket(market))
                return new UruguayAdditionalMarketProvider(_http)
                    .SearchAsync(market, code, token);

            if (UruguayGroceryMarketProvider.IsKnownMarket(market))
                return new UruguayGroceryMarketProvider(_http)
                    .SearchAsync(market, code, token);

            if (UruguaySportsMarketProvider.IsKnownMarket(market))
                return new UruguaySportsMarketProvider(_http)
                    .SearchAsync(market, code, token);

            if (UruguayBuscalibreMarketProvider.IsKnownMarket(market))
                return new UruguayBuscalibreMarketProvider(_http)
                    .SearchAsync(market, code, token);

            if (UruguayMundoMascotaMarketProvider.IsKnownMarket(market))
                return new UruguayMundoMascotaMarketProvider(_uruguayMundoMascotaHttp.Value)
                    .SearchAsync(market, code, token);

            // The bridge is the only provider that receives the public product name, and it reuses
            // the instance held by the Lazy.
            if (UruguayBridgeMarketProvider.IsKnownMarket(market))
                return _uruguayBridge.Value.SearchAsync(market, code, token, publicName);

            return Task.FromResult<ResultadoMarket>(null);
        }

        /// <summary>
        /// Fetches the exchange quote with a 5-second cap linked to the search token. Every
        /// failure, including cancellation, becomes null, so callers never see an exception from
        /// it.
        /// </summary>
        private async Task<CotizacionCambio> GetQuoteSafelyAsync(
            CancellationToken token)
        {
            using var timeout = CancellationTokenSource
                .CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                // WaitAsync stops the wait at the deadline even if the provider ignores the token.
                return await _uruguayQuoteProvider(timeout.Token)
                    .WaitAsync(timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Logs only searches that are slow or incomplete. Under 8 seconds with no timeout, error
        /// or cancellation, nothing is written. NotFound outcomes never count as problems.
        /// </summary>
        private static void LogSearchSummary(
            string ean,
            IReadOnlyCollection<MarketSearchOutcome> outcomes,
            TimeSpan duration,
            int totalMarkets)
        {
            var success = outcomes.Count(o => o.Status == MarketSearchStatus.Success);
            var timeout = outcomes.Count(o => o.Status == MarketSearchStatus.Timeout);
            var error = outcomes.Count(o => o.Status == MarketSearchStatus.Error);
            var canceled = outcomes.Count(o => o.Status == MarketSearchStatus.Canceled);

            // Example: 6 seconds with one Timeout logs a warning; 9 seconds with only successes
            // and NotFound logs an info entry; 5 seconds with only successes logs nothing.
            if (duration < TimeSpan.FromSeconds(8D) && timeout == 0 && error == 0 && canceled == 0)
                return;

            // The code is masked, and the numbers use invariant culture, so log values do not
            // depend on the machine's locale.
            var ctx = new Dictionary<string, string>
            {
                ["Ean"] = MaskEan(ean),
                ["Mercados"] = totalMarkets.ToString(CultureInfo.InvariantCulture),
                ["ConResultado"] = success.ToString(CultureInfo.InvariantCulture),
                ["Timeouts"] = timeout.ToString(CultureInfo.InvariantCulture),
                ["Errores"] = error.ToString(CultureInfo.InvariantCulture),
                ["Cancelados"] = canceled.ToString(CultureInfo.InvariantCulture),
                ["DuracionMs"] = ((int)duration.TotalMilliseconds).ToString(CultureInfo.InvariantCulture)
            };

            // A partial result takes priority over a slow one: any failed market produces a
            // warning even when the search was also slow.
            if (timeout > 0 || error > 0 || canceled > 0)
                AppLog.Advertencia("BuscadorPrecios", "BusquedaParcial",
                    "La búsqueda terminó con resultados parciales.", "PARCIAL", extra: ctx);
            else
                AppLog.Info("BuscadorPrecios", "BusquedaLenta",
                    "La búsqueda tardó más de lo esperado.", "LENTO", extra: ctx);
        }

        /// <summary>
        /// Keeps the last four characters and replaces the rest with '*'. Example: a 13-character
        /// code becomes nine asterisks followed by its last four characters. Codes of four or fewer
        /// characters, and blank codes, are returned unchanged.
        /// </summary>
        private static string MaskEan(string ean)
        {
            if (string.IsNullOrWhiteSpace(ean) || ean.Length <= 4)
                return ean;
            return new string('*', ean.Length - 4) + ean.Substring(ean.Length - 4);
        }

        /// <summary>
        /// Downloads a VTEX search URL and parses it. Cancellation propagates, so the outcome can
        /// be Timeout or Canceled. Any other failure, including a non-success status from
        /// GetStringAsync or invalid JSON, yields null.
        /// </summary>
        private async Task<ResultadoMarket> ObtenerResultadoAsync(string url, string ean, CancellationToken token = default)
        {
            try
            {
                var json = await _http.GetStringAsync(url, token).ConfigureAwait(false);
                return ParseVtexResult(json, ean, url);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Accepts either a bare array or an object with a "products" array. Any other shape gives
        /// an empty array. Invalid JSON throws from JToken.Parse.
        /// </summary>
        internal static JArray ParseVtexProducts(string json)
        {
            var token = JToken.Parse(json);
            if (token is JArray arr)
                return arr;

            if (token is JObject obj && obj["products"] is JArray productsArr)
                return productsArr;

            return new JArray();
        }

        /// <summary>
        /// Chooses the product and item that exactly match the code, then the best seller offer,
        /// then a positive price. It returns null at any missing step, so a response with loose
        /// matches or no price produces no result.
        /// </summary>
        internal static ResultadoMarket ParseVtexResult(string json, string ean, string requestUrl)
        {
            var arr = ParseVtexProducts(json);
            if (!arr.Any())
                return null;

            var resolved = ResolveProductAndItem(arr, ean);
            var prod = resolved.product;
            var item = resolved.item;

            if (prod == null || item == null)
                return null;

            // A missing or empty "sellers" array means no offer, and the result is null.
            var comm = SelectBestOffer(item["sellers"] as JArray);
            if (comm == null)
                return null;

            // TryReadPrice returns 0 when every price field is empty or zero, and that case is
            // rejected here.
            var price = TryReadPrice(comm);
            if (price <= 0m)
                return null;

            var name = ResolveProductName(prod, item);
            string img = NormalizeImageUrl(prod, item);
            // Relative product links are resolved against the request URL, so the link points at
            // the store that was queried.
            var link = EnsureAbsoluteUrl((string)prod["link"], requestUrl);

            // A missing image becomes an empty string, so callers never receive a null image from
            // this path.
            return new ResultadoMarket(price, name, img ?? "", link);
        }

        /// <summary>
        /// Uses VTEX intelligent search with the trimmed, escaped code and at most five hits.
        /// Exact-match checking still happens in ParseVtexResult.
        /// </summary>
        internal static string BuildVitalSearchUrl(string ean)
        {
            return $"{VitalBaseUrl}/api/io/_v/api/intelligent-search/product_search/" +
                "?query=" + Uri.EscapeDataString(ean?.Trim() ?? string.Empty) + "&count=5";
        }

        private Task<ResultadoMarket> BuscarEnVitalAsync(string ean, CancellationToken token)
            => ObtenerResultadoAsync(BuildVitalSearchUrl(ean), ean, token);

        /// <summary>
        /// Tries sales channels sc=1 through 5 one after another and returns the first match. A
        /// miss costs up to five requests, and cancellation aborts the loop at once.
        /// </summary>
        private async Task<ResultadoMarket> BuscarEnCarrefourAsync(string ean, CancellationToken token)
        {
            foreach (var sc in Enumerable.Range(1, 5))
            {
                try
                {
                    var url = $"https://www.carrefour.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:{ean}&sc={sc}";
                    var result = await ObtenerResultadoAsync(url, ean, token).ConfigureAwait(false);
                    if (result != null)
                        return result;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { }
            }
            return null;
        }

        private async Task<ResultadoMarket> BuscarEnMasonlineAsync(string ean, CancellationToken token)
        {
            var url = "https://www.masonline.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return await ObtenerResultadoAsync(url, ean, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Queries the internal VTEX host first, rewrites its links to the public host, and then
        /// prefers the public page price. If that yields nothing, it tries the public host with
        /// sales channels 13, 7 and 14 in that order.
        /// </summary>
        private async Task<ResultadoMarket> BuscarEnJumboAsync(string ean, CancellationToken token)
        {
            var urlApi = $"https://jumboargentinaio.vtexcommercestable.com.br/api/catalog_system/pub/products/search?fq=alternateIds_Ean:{ean}";
            var result = await ObtenerResultadoAsync(urlApi, ean, token).ConfigureAwait(false);
            // Without the host rewrite, PreferPublicProductPagePriceAsync would skip the result,
            // because the internal host is not in PublicPagePriceHosts.
            var normalized = NormalizeJumboResult(result);
            normalized = await PreferPublicProductPagePriceAsync(normalized, token).ConfigureAwait(false);
            if (normalized != null)
                return normalized;

            // El host www.jumbo.com.ar es el canal comercial y puede exponer precio de compra
            // distinto al catálogo interno. Debe usarse para el resultado final cuando exista.
            foreach (var sc in new[] { 13, 7, 14 })
            {
                // Each fallback request goes through the same page-price step, so a result from
                // any sales channel can still take the public page price.
                var url = $"https://www.jumbo.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:{ean}&sc={sc}";
                result = await ObtenerResultadoAsync(url, ean, token).ConfigureAwait(false);
                normalized = await PreferPublicProductPagePriceAsync(
                    NormalizeJumboResult(result), token).ConfigureAwait(false);
                if (normalized != null)
                    return normalized;
            }

            return null;
        }

        /// <summary>
        /// Changes only the host of a result whose URL is on the internal VTEX host; path and query
        /// stay the same. Null results, relative URLs and other hosts pass through unchanged.
        /// </summary>
        private static ResultadoMarket NormalizeJumboResult(ResultadoMarket result)
        {
            if (result?.Url is null
                || !Uri.TryCreate(result.Url, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Host, "jumboargentinaio.vtexcommercestable.com.br",
                    StringComparison.OrdinalIgnoreCase))
            {
                return result;
            }

            var normalized = new UriBuilder(uri)
            {
                Host = "www.jumbo.com.ar"
            }.Uri.ToString();

            // The record is copied with a new Url; the original result object is not changed.
            return result with { Url = normalized };
        }

        /// <summary>
        /// For results on the listed public hosts, fetches the product page and replaces the price
        /// with the lowest JSON-LD offer whose product name matches the result's name. If there is
        /// no name match, no positive price, or the request fails, the API result is returned
        /// unchanged.
        /// </summary>
        private async Task<ResultadoMarket> PreferPublicProductPagePriceAsync(
            ResultadoMarket result,
            CancellationToken token)
        {
            if (result?.Url == null
                || !Uri.TryCreate(result.Url, UriKind.Absolute, out var uri)
                || !PublicPagePriceHosts.Contains(uri.Host))
            {
                return result;
            }

            try
            {
                // The product URL serves as its own referer. ensureSuccess is false, so an error
                // page is parsed, finds no price and leaves the API price in place.
                var html = await SendRequestWithHeadersAsync(
                    result.Url, result.Url, token, ensureSuccess: false).ConfigureAwait(false);
                var doc = new HtmlDocument();
                doc.LoadHtml(html);
                // Matching on the name keeps prices of related products embedded in the same page
                // from replacing the result's price.
                var pagePrice = ExtractProductPagePrice(doc, result.Name);
                return pagePrice.HasValue && pagePrice.Value > 0m
                    ? result with { Price = pagePrice.Value }
                    : result;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return result; }
        }

        /// <summary>
        /// Searches by EAN first and, if nothing matches, treats the same code as a SKU id. Easy
        /// and Prestigio follow the same two-step pattern.
        /// </summary>
        private async Task<ResultadoMarket> BuscarEnBlaistenAsync(string ean, CancellationToken token)
        {
            var url = "https://www.blaisten.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            var result = await ObtenerResultadoAsync(url, ean, token).ConfigureAwait(false);
            if (result == null)
            {
                var skuUrl = "https://www.blaisten.com.ar/api/catalog_system/pub/products/search?fq=skuId:" + ean;
                result = await ObtenerResultadoAsync(skuUrl, ean, token).ConfigureAwait(false);
            }
            return result;
        }

        /// <summary>
        /// Disco and Vea both take the VTEX result and then try the public product page price,
        /// because their hosts are in PublicPagePriceHosts.
        /// </summary>
        private async Task<ResultadoMarket> BuscarEnDiscoAsync(string ean, CancellationToken token)
        {
            var url = "https://www.disco.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            var result = await ObtenerResultadoAsync(url, ean, token).ConfigureAwait(false);
            return await PreferPublicProductPagePriceAsync(result, token).ConfigureAwait(false);
        }

        private async Task<ResultadoMarket> BuscarEnEasyAsync(string ean, CancellationToken token)
        {
            var url = "https://www.easy.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            var result = await ObtenerResultadoAsync(url, ean, token).ConfigureAwait(false);
            if (result == null)
            {
                var skuUrl = "https://www.easy.com.ar/api/catalog_system/pub/products/search?fq=skuId:" + ean;
                result = await ObtenerResultadoAsync(skuUrl, ean, token).ConfigureAwait(false);
            }
            return result;
        }

        private async Task<ResultadoMarket> BuscarEnVeaAsync(string ean, CancellationToken token)
        {
            var url = "https://www.vea.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            var result = await ObtenerResultadoAsync(url, ean, token).ConfigureAwait(false);
            return await PreferPublicProductPagePriceAsync(result, token).ConfigureAwait(false);
        }

        private async Task<ResultadoMarket> BuscarEnFarmacityAsync(string ean, CancellationToken token)
        {
            var url = "https://www.farmacity.com/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return await ObtenerResultadoAsync(url, ean, token).ConfigureAwait(false);
        }

        private async Task<ResultadoMarket> BuscarEnNorautoAsync(string ean, CancellationToken token)
        {
            var url = "https://www.norauto.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return await ObtenerResultadoAsync(url, ean, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the Fravega catalog service with the current ModoIndumentaria setting. A price that
        /// is missing or not positive is treated as not found, and the display name is built as
        /// "Brand - Name".
        /// </summary>
        private async Task<ResultadoMarket> BuscarEnFravegaAsync(string ean, CancellationToken token)
        {
            try
            {
                var result = await FravegaCatalogService.BuscarAsync(
                    ean, Settings.Default.ModoIndumentaria, token).ConfigureAwait(false);
                // The 'is not > 0m' pattern rejects a null result, a null price, zero and
                // negatives in one test.
                if (result?.PrecioFinal is not > 0m)
                    return null;

                var name = BuildDisplayName(result.Nombre, result.Marca);
                return new ResultadoMarket(
                    result.PrecioFinal.Value,
                    name,
                    result.ImagenUrl ?? string.Empty,
                    result.ProductUrl);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return null; }
        }

        private async Task<ResultadoMarket> BuscarEnDiaAsync(string ean, CancellationToken token)
        {
            var url = "https://diaonline.supermercadosdia.com.ar/api/catalog_system/pub/products/search/?fq=alternateIds_Ean:" + ean;
            return await ObtenerResultadoAsync(url, ean, token).ConfigureAwait(false);
        }

        private async Task<ResultadoMarket> BuscarEnLaAnonimaAsync(string ean, CancellationToken token)
        {
            var result = await LaAnonimaSearchService.BuscarAsync(_http, ean, token)
                .ConfigureAwait(false);
            return result == null ? null : new ResultadoMarket(
                result.Price, result.Name, result.Image ?? string.Empty, result.Url);
        }

        private async Task<ResultadoMarket> BuscarEnTodoAsync(string ean, CancellationToken token)
        {
            var result = await TodoSearchService.BuscarAsync(_http, ean, token)
                .ConfigureAwait(false);
            return result == null ? null : new ResultadoMarket(
                result.Price, result.Name, result.Image ?? string.Empty, result.Url);
        }

        private Task<ResultadoMarket> BuscarEnPigmentoAsync(string ean, CancellationToken token)
        {
            var url = "https://www.perfumeriaspigmento.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnGetTheLookAsync(string ean, CancellationToken token)
        {
            var url = "https://www.getthelook.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnJuleriaqueAsync(string ean, CancellationToken token)
        {
            var url = "https://www.juleriaque.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnRougeAsync(string ean, CancellationToken token)
        {
            var url = "https://www.perfumeriasrouge.com/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnPuppisAsync(string ean, CancellationToken token)
        {
            var url = "https://www.puppis.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnCetrogarAsync(string ean, CancellationToken token)
        {
            var url = "https://www.cetrogar.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnOnCityAsync(string ean, CancellationToken token)
        {
            var url = "https://www.oncity.com/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnNaldoAsync(string ean, CancellationToken token)
        {
            var url = "https://www.naldo.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnCebraAsync(string ean, CancellationToken token)
        {
            var url = "https://www.cebra.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnElMundoDelJugueteAsync(string ean, CancellationToken token)
        {
            var url = "https://www.elmundodeljuguete.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnColorshopAsync(string ean, CancellationToken token)
        {
            var url = "https://www.colorshop.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnSportlineAsync(string ean, CancellationToken token)
        {
            var url = "https://www.sportline.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnSBSAsync(string ean, CancellationToken token)
        {
            var url = "https://www.sbs.com.ar/api/catalog_system/pub/products/search/?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private Task<ResultadoMarket> BuscarEnBulonferAsync(string ean, CancellationToken token)
        {
            var url = "https://www.bulonfer.com/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            return ObtenerResultadoAsync(url, ean, token);
        }

        private async Task<ResultadoMarket> BuscarEnVenexAsync(string ean, CancellationToken token)
        {
            var result = await VenexSearchService.BuscarAsync(_http, ean, token)
                .ConfigureAwait(false);
            return result == null ? null : new ResultadoMarket(
                result.Price, result.Name, result.Image ?? string.Empty, result.Url);
        }

        private async Task<ResultadoMarket> BuscarEnPrestigioAsync(string ean, CancellationToken token)
        {
            var url = "https://www.prestigio.com.ar/api/catalog_system/pub/products/search?fq=alternateIds_Ean:" + ean;
            var result = await ObtenerResultadoAsync(url, ean, token).ConfigureAwait(false);
            if (result == null)
            {
                var skuUrl = "https://www.prestigio.com.ar/api/catalog_system/pub/products/search?fq=skuId:" + ean;
                result = await ObtenerResultadoAsync(skuUrl, ean, token).ConfigureAwait(false);
            }
            return result;
        }

        private async Task<ResultadoMarket> BuscarEnBuscalibreAsync(string ean, CancellationToken token)
        {
            var result = await BuscalibreSearchService.BuscarAsync(_http, ean, token).ConfigureAwait(false);
            return result == null ? null : new ResultadoMarket(
                result.Price, result.Name, result.Image ?? string.Empty, result.Url);
        }

        private async Task<ResultadoMarket> BuscarEnCuspideAsync(string ean, CancellationToken token)
        {
            var result = await CuspideSearchService.BuscarAsync(_http, ean, token).ConfigureAwait(false);
            return result == null ? null : new ResultadoMarket(
                result.Price, result.Name, result.Image ?? string.Empty, result.Url);
        }

        private async Task<ResultadoMarket> BuscarEnElNuevoPalacioAsync(string ean, CancellationToken token)
        {
            var result = await ElNuevoPalacioSearchService.BuscarAsync(_http, ean, token).ConfigureAwait(false);
            return result == null ? null : new ResultadoMarket(
                result.Price, result.Name, result.Image ?? string.Empty, result.Url);
        }

        private async Task<ResultadoMarket> BuscarEnMaximusAsync(string ean, CancellationToken token)
        {
            var result = await MaximusSearchService.BuscarAsync(_http, ean, token).ConfigureAwait(false);
            return result == null ? null : new ResultadoMarket(
                result.Price, result.Name, result.Image ?? string.Empty, result.Url);
        }

        /// <summary>
        /// Asks the program's cloud API for a MercadoLibre price instead of querying the site
        /// directly. A failed status or an unusable body yields null, and cancellation propagates.
        /// </summary>
        private async Task<ResultadoMarket> BuscarEnMercadoLibreAsync(string ean, CancellationToken token)
        {
            _ = DbConfigHelper.IsCloudMode;
            UpdateChecker.GetBuildUpdateChannel();

            // The environment variable takes precedence; the configured key is read only when the
            // variable is blank.
            var apiKey = Environment.GetEnvironmentVariable("PRIRATO_PRICE_COMPARE_API_KEY");
            if (string.IsNullOrWhiteSpace(apiKey))
                apiKey = CloudSecretsConfig.GetSignApiKey();

            // A key reported as the default counts as no key, and the request is then sent without
            // the X-API-Key header.
            if (CloudSecretsConfig.IsDefaultSignApiKey(apiKey))
                apiKey = null;

            try
            {
                var requestUri = new Uri(GetCloudApiBaseUri(),
                    $"/api/v1/price-compare/mercadolibre?ean={Uri.EscapeDataString(ean)}");
                using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);

                if (apiKey != null)
                    request.Headers.TryAddWithoutValidation("X-API-Key", apiKey);

                using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                // The body is read before the status check but ignored when the status is not
                // successful.
                if (!response.IsSuccessStatusCode)
                    return null;

                var result = ParseMercadoLibreApiResult(body);

                return result;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Public entry point for a single MercadoLibre lookup outside SearchAsync. It returns null
        /// outside Argentina and applies the 10-second per-market deadline linked to the caller's
        /// token. A timeout surfaces as OperationCanceledException to the caller.
        /// </summary>
        public async Task<ResultadoMarket> SearchMercadoLibreAsync(
            string ean,
            CancellationToken token = default)
        {
            if (!BusinessRegion.IsArgentina)
                return null;

            using var marketCts = CancellationTokenSource
                .CreateLinkedTokenSource(token);
            marketCts.CancelAfter(PerMarketTimeout);
            return await BuscarEnMercadoLibreAsync(ean, marketCts.Token)
                .ConfigureAwait(false);
        }

        private static string TruncateDebugText(string value)
        {
            var text = value ?? string.Empty;
            return text.Length <= 300 ? text : text.Substring(0, 300);
        }

        /// <summary>
        /// Requires "hasResult" to be true, a positive "price" and a URL that passes
        /// TryNormalizeMercadoLibreUrl. Otherwise, including for malformed JSON, it returns null.
        /// </summary>
        public static ResultadoMarket ParseMercadoLibreApiResult(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                var obj = JObject.Parse(json);
                // A missing "hasResult", or one that is not true, counts as no result.
                if (obj.Value<bool?>("hasResult") != true)
                    return null;

                var price = obj.Value<decimal?>("price") ?? 0m;
                var link = obj.Value<string>("url");
                if (price <= 0m || !TryNormalizeMercadoLibreUrl(link, out var normalizedUrl))
                    return null;

                // The original price is kept only when it is above the current price. Example:
                // price 1000 with originalPrice 1200 keeps 1200; originalPrice 900 or absent gives
                // null.
                var originalPrice = obj.Value<decimal?>("originalPrice") ?? 0m;
                return new ResultadoMarket(
                    price,
                    obj.Value<string>("title") ?? obj.Value<string>("name") ?? string.Empty,
                    obj.Value<string>("image") ?? string.Empty,
                    normalizedUrl,
                    originalPrice > price ? originalPrice : null,
                    obj.Value<string>("selection"));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Uri GetCloudApiBaseUri()
        {
            return CloudApiEndpointHelper.GetCloudApiBaseUriForBuildChannel();
        }

        private static bool TryNormalizeMercadoLibreUrl(string rawUrl, out string normalized)
        {
            normalized = null;
            if (string.IsNullOrWhiteSpace(rawUrl)
                || !Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri))
                return false;

            // The subdomain check requires a dot before the domain, so a host that merely ends
            // with the same letters without a dot boundary is rejected.
            var allowedDomain =
                string.Equals(uri.Host, "mercadolibre.com.ar", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".mercadolibre.com.ar", StringComparison.OrdinalIgnoreCase);
            var publicWebScheme =
                string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            if (!allowedDomain || !publicWebScheme)
                return false;

            // Port -1 makes UriBuilder use the default port of the new scheme, so no explicit port
            // appears in the result.
            var builder = new UriBuilder(uri)
            {
                Scheme = Uri.UriSchemeHttps,
                Port = -1
            };
            normalized = builder.Uri.AbsoluteUri;
            return true;
        }

        /// <summary>
        /// Tries the code as an alternate RefId, then as an alternate EAN, then as a full-text
        /// search. Each step still requires an exact code match in ResolveProductAndItem, and a
        /// blank code returns null without any request.
        /// </summary>
        private async Task<ResultadoMarket> BuscarEnCoppelAsync(string codigo, CancellationToken token)
        {
            try
            {
                var normalized = codigo?.Trim() ?? string.Empty;

                // Coppel importa catálogo MASTAR y guarda el código de barras como ALTERNATE RefId.
                // Conservamos EAN como fallback por altas históricas o imports futuros.
                if (!string.IsNullOrEmpty(normalized))
                {
                    // The code is escaped, so characters such as spaces or '&' cannot change the
                    // query.
                    var urlRefId =
                        "https://www.coppel.com.ar/api/catalog_system/pub/products/search/" +
                        "?fq=alternateIds_RefId:" + Uri.EscapeDataString(normalized);
                    var byRefId = await ObtenerResultadoAsync(urlRefId, normalized, token).ConfigureAwait(false);
                    if (byRefId != null)
                        return byRefId;

                    var urlEan =
                        "https://www.coppel.com.ar/api/catalog_system/pub/products/search/" +
                        "?fq=alternateIds_Ean:" + Uri.EscapeDataString(normalized);
                    var byEan = await ObtenerResultadoAsync(urlEan, normalized, token).ConfigureAwait(false);
                    if (byEan != null)
                        return byEan;
                }

                // Fallback: búsqueda textual. Si Coppel incorporó el EAN al ProductRefId (los que sí
                // agregaban el row-suffix -> EAN en algún import), la búsqueda textual lo encuentra
                // por full-text y verificamos match exacto entre productReference y normalized.
                if (string.IsNullOrEmpty(normalized))
                    return null;

                var encoded = Uri.EscapeDataString(normalized);
                // Full-text results can include unrelated products; ResolveProductAndItem accepts
                // one only when its productReference or productReferenceCode, or an item field,
                // equals the code.
                var urlTexto =
                    "https://www.coppel.com.ar/api/catalog_system/pub/products/search/" +
                    "?ft=" + encoded;

                return await ObtenerResultadoAsync(urlTexto, normalized, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Looks the code up through the site's suggestion endpoint. Each product suggestion is
        /// followed to its page, and the first page whose SKU equals the candidate code is
        /// returned.
        /// </summary>
        private async Task<ResultadoMarket> BuscarEnSoloDeportesAsync(string codigo, CancellationToken token)
        {
            try
            {
                var trimmed = codigo?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(trimmed))
                    return null;

                // A 13-digit numeric code is tried as is first and then with the "C0" suffix. Any
                // other code is tried only as given.
                var candidates = new List<string> { trimmed };
                if (trimmed.Length == 13 && trimmed.All(char.IsDigit))
                    candidates.Add(trimmed + "C0");

                foreach (var candidato in candidates)
                {
                    token.ThrowIfCancellationRequested();
                    var suggestUrl = "https://www.solodeportes.com.ar/search/ajax/suggest/" +
                        "?q=" + Uri.EscapeDataString(candidato);
                    var suggestJson = await SendRequestWithHeadersAsync(
                            suggestUrl,
                            "https://www.solodeportes.com.ar/",
                            token,
                            ensureSuccess: false)
                        .ConfigureAwait(false);

                    // An empty reply, or one that is not a JSON array, skips to the next candidate
                    // rather than failing the search.
                    if (string.IsNullOrWhiteSpace(suggestJson))
                        continue;

                    // Se usa la URL que devuelve la API de sugerencias tal cual, sin reconstruirla,
                    // para no adoptar el precio de otra página bajo esa URL.
                    var trimmedJson = suggestJson.Trim();
                    if (!trimmedJson.StartsWith("[", StringComparison.Ordinal))
                        continue;

                    var suggestions = JArray.Parse(trimmedJson);
                    // Only entries whose "type" is "product", in any case, are followed; other
                    // suggestion kinds are ignored.
                    var productMatches = suggestions
                        .OfType<JObject>()
                        .Where(o => string.Equals(
                            (string)o["type"], "product",
                            StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    foreach (var item in productMatches)
                    {
                        var rawProductUrl = EnsureAbsoluteUrl(item.Value<string>("url"), SoloDeportesBaseUrl);
                        // URLs that MarketUrlTrustHelper does not trust for this market are
                        // skipped without a request.
                        if (!MarketUrlTrustHelper.TryGetTrustedUri(
                            "SoloDeportes", rawProductUrl, out var productUri))
                            continue;
                        // The suggestion URL is sent as referer and non-success pages are still
                        // read; the parser then returns null for them because no SKU matches.
                        var html = await SendRequestWithHeadersAsync(
                                productUri.AbsoluteUri,
                                suggestUrl,
                                token,
                                ensureSuccess: false)
                            .ConfigureAwait(false);

                        var result = ParseSoloDeportesProductPage(html, candidato, productUri.AbsoluteUri);
                        if (result != null)
                            return result;
                    }
                }

                return null;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Builds a result only when the page's itemprop="sku" text equals the code, ignoring case
        /// and surrounding spaces, and the finalPrice element has a positive data-price-amount.
        /// </summary>
        internal static ResultadoMarket ParseSoloDeportesProductPage(string html, string codigo, string productUrl)
        {
            if (string.IsNullOrWhiteSpace(html)
                || !MarketUrlTrustHelper.TryGetTrustedUri(
                    "SoloDeportes", productUrl, out var trustedProductUri))
                return null;

            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // Without an exact SKU match the page is rejected, so a product reached through a
            // loose suggestion cannot supply its price.
            var skuNode = doc.DocumentNode.SelectSingleNode("//*[@itemprop='sku']");
            var sku = CleanInnerText(skuNode);
            if (!string.Equals(sku?.Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;

            // The price comes from an attribute, not from the displayed text, and is parsed by
            // TryParseDecimalValue.
            var priceAttr = doc.DocumentNode
                .SelectSingleNode("//*[@data-price-type='finalPrice']")
                ?.GetAttributeValue("data-price-amount", null);
            var price = TryParseDecimalValue(priceAttr);
            if (price is not > 0m)
                return null;

            // og:title is preferred and the first h1 is the fallback; BuildDisplayName turns a
            // missing name into "(sin nombre)".
            var titleMeta = doc.DocumentNode.SelectSingleNode("//meta[@property='og:title']")?.GetAttributeValue("content", null);
            var rawName = !string.IsNullOrWhiteSpace(titleMeta)
                ? titleMeta
                : CleanInnerText(doc.DocumentNode.SelectSingleNode("//h1"));

            var imgMeta = doc.DocumentNode.SelectSingleNode("//meta[@property='og:image']")?.GetAttributeValue("content", null);

            // The image is resolved against the product page, and the link is the trusted product
            // URI.
            return new ResultadoMarket(
                price.Value,
                BuildDisplayName(WebUtility.HtmlDecode(rawName), null),
                EnsureAbsoluteUrl(imgMeta, trustedProductUri.AbsoluteUri) ?? string.Empty,
                trustedProductUri.AbsoluteUri);
        }

        /// <summary>
        /// Builds a GET request with browser-style navigation headers. Sec-Fetch-Site is "none"
        /// without a referer and "same-origin" with one, and the Referer header is set only when
        /// the referer parses as an absolute URI.
        /// </summary>
        private HttpRequestMessage CreateHttpRequest(string url, string referer)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);

            request.Headers.TryAddWithoutValidation(
                "Accept",
                "text/html,application/xhtml+xml,application/xml;q=0.9,image/avif,image/webp,image/apng,*/*;q=0.8");
            request.Headers.TryAddWithoutValidation("Accept-Language", "es-ES,es;q=0.9,en;q=0.8");
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
            request.Headers.TryAddWithoutValidation("Pragma", "no-cache");
            request.Headers.TryAddWithoutValidation("Sec-Fetch-Dest", "document");
            request.Headers.TryAddWithoutValidation("Sec-Fetch-Mode", "navigate");
            request.Headers.TryAddWithoutValidation("Sec-Fetch-Site", string.IsNullOrWhiteSpace(referer) ? "none" : "same-origin");
            request.Headers.TryAddWithoutValidation("Sec-Fetch-User", "?1");
            request.Headers.TryAddWithoutValidation("Upgrade-Insecure-Requests", "1");

            if (!string.IsNullOrWhiteSpace(referer) && Uri.TryCreate(referer, UriKind.Absolute, out var refUri))
                request.Headers.Referrer = refUri;

            return request;
        }

        private async Task<HttpResponseMessage> SendRawRequestAsync(string url, string referer, CancellationToken token = default)
        {
            using var request = CreateHttpRequest(url, referer);
            // ResponseHeadersRead returns as soon as headers arrive; the body is read afterwards
            // by SendRequestWithHeadersAsync.
            return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the response body. With ensureSuccess true a non-success status throws
        /// HttpRequestException; with false the body is returned whatever the status.
        /// </summary>
        private async Task<string> SendRequestWithHeadersAsync(
            string url,
            string referer,
            CancellationToken token = default,
            bool ensureSuccess = true)
        {
            using var response = await SendRawRequestAsync(url, referer, token).ConfigureAwait(false);

            if (ensureSuccess)
            {
                if (!response.IsSuccessStatusCode)
                    response.EnsureSuccessStatusCode();
            }

            return await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        }

        /// <summary>
        /// Delegates to CotoSearchService. The link it returns is a Coto search page for the code,
        /// not a product page. Cancellation propagates and other failures become null.
        /// </summary>
        private async Task<ResultadoMarket> BuscarEnCotoAsync(string ean, CancellationToken token)
        {
            try
            {
                var cotoResult = await CotoSearchService.BuscarAsync(
                    _http,
                    ean,
                    token).ConfigureAwait(false);

                return cotoResult == null
                    ? null
                    : new ResultadoMarket(
                        cotoResult.Price,
                        cotoResult.Name,
                        cotoResult.Image,
                        BuildCotoSearchUrl(ean));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Trims and escapes the code into an Ntt query restricted to the main EAN field. Example:
        /// " 779 " gives ...categoria?Ntt=779&amp;Ntk=product.eanPrincipal.
        /// </summary>
        private static string BuildCotoSearchUrl(string code)
        {
            return "https://www.coto.com.ar/categoria?Ntt=" +
                   Uri.EscapeDataString(code?.Trim() ?? string.Empty) +
                   "&Ntk=product.eanPrincipal";
        }

        // Devuelve (product, item) solo si el item corresponde EXACTAMENTE al EAN consultado.
        // Valida las fuentes posibles del match: item.ean, item.itemId, referenceId[*].Value
        // y las referencias del producto (varían según cómo cargó el catálogo cada marca).
        internal static (JToken product, JToken item) ResolveProductAndItem(JArray arr, string ean)
        {
            // A null or blank code never matches, so every caller of ParseVtexResult returns null
            // for it.
            var normalized = ean?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalized))
                return (null, null);

            // The first match wins, in array order of products and then items. Products without an
            // "items" array are skipped.
            foreach (var prod in arr)
            {
                if (!(prod["items"] is JArray items))
                    continue;

                foreach (var it in items)
                {
                    if (MatchesRequestedCode(prod, it, normalized))
                        return (prod, it);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Compares item.ean, then item.itemId, then each referenceId Value, then the product's
        /// productReference and productReferenceCode. All comparisons are trimmed and ignore case,
        /// and any one exact match is enough.
        /// </summary>
        private static bool MatchesRequestedCode(JToken product, JToken item, string normalizedCode)
        {
            // A blank field never counts as a match, because the requested code is known to be
            // non-blank.
            var itemEan = ((string)item["ean"])?.Trim();
            if (!string.IsNullOrEmpty(itemEan) && string.Equals(itemEan, normalizedCode, StringComparison.OrdinalIgnoreCase))
                return true;

            var itemId = ((string)item["itemId"])?.Trim();
            if (!string.IsNullOrEmpty(itemId) && string.Equals(itemId, normalizedCode, StringComparison.OrdinalIgnoreCase))
                return true;

            if (item["referenceId"] is JArray refs)
            {
                foreach (var r in refs)
                {
                    var val = ((string)r["Value"])?.Trim();
                    if (!string.IsNullOrEmpty(val) && string.Equals(val, normalizedCode, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            // Algunas integraciones (ej. Coppel) devuelven el código original en el productReferenceCode
            // sin duplicarlo como referenceId en el item, con más razón si el código excede 13 dígitos.
            var productRef = ((string)product["productReference"])?.Trim();
            var productRefCode = ((string)product["productReferenceCode"])?.Trim();
            if (string.Equals(productRef, normalizedCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(productRefCode, normalizedCode, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        // Selecciona el sellerDefault con precio válido.
        // Si no lo hay, prefiere la oferta de menor precio.
        private static JToken SelectBestOffer(JArray sellers)
        {
            if (sellers == null || sellers.Count == 0)
                return null;

            // A default seller is chosen only if its offer has a positive Price. Such a seller
            // always has an offer, so the early return below applies to it.
            var bySellerDefault = sellers
                .FirstOrDefault(s =>
                    (bool?)s?["sellerDefault"] == true
                    && ((decimal?)(s?["commertialOffer"]?["Price"])).GetValueOrDefault() > 0m);
            if (bySellerDefault?["commertialOffer"] != null)
                return bySellerDefault["commertialOffer"];

            // Otherwise the cheapest positive Price wins. Example: sellers with Price 0 (default),
            // 150 and 120 give the 120 offer. When no seller has a positive Price, the first
            // seller's offer is returned, so TryReadPrice can try its other price fields.
            var bestByPrice = sellers
                .Where(s => ((decimal?)(s?["commertialOffer"]?["Price"])).GetValueOrDefault() > 0m)
                .OrderBy(s => ((decimal?)(s?["commertialOffer"]?["Price"])).GetValueOrDefault(-1m))
                .FirstOrDefault();

            // Si no hay ofertas con precio válido, tomar al menos la definida por defecto o la primera.
            var fallback = bySellerDefault ?? bestByPrice ?? sellers.First();
            return fallback?["commertialOffer"];
        }

        /// <summary>
        /// Reads Price, ListPrice, PriceWithoutDiscount and FullSellingPrice in that order and
        /// returns the first positive value. Example: Price 0 and ListPrice 250 give 250. It
        /// returns 0 when none is positive, and callers reject that.
        /// </summary>
        private static decimal TryReadPrice(JToken offer)
        {
            if (offer == null) return 0m;

            // VTEX a veces trae precio vigente en 0 y precio real en otro campo.
            // No usar price==0 como no-stock para evitar falsos "no tiene stock".
            var p = ((decimal?)offer?["Price"]).GetValueOrDefault();
            if (p > 0m) return p;

            p = ((decimal?)offer?["ListPrice"]).GetValueOrDefault();
            if (p > 0m) return p;

            p = ((decimal?)offer?["PriceWithoutDiscount"]).GetValueOrDefault();
            if (p > 0m) return p;

            p = ((decimal?)offer?["FullSellingPrice"]).GetValueOrDefault();
            return p;
        }

        /// <summary>
        /// Product-level names come before item-level names. The first non-blank candidate is
        /// trimmed and returned, and an empty string means no name was found.
        /// </summary>
        private static string ResolveProductName(JToken product, JToken item)
        {
            var candidates = new[]
            {
                (string)product?["productName"],
                (string)product?["productTitle"],
                (string)item?["nameComplete"],
                (string)item?["name"]
            };

            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                    return candidate.Trim();
            }

            return string.Empty;
        }

       internal static string NormalizeImageUrl(JToken prod, JToken item)
        {
            var images = item?["images"]
                ?.Select(i => (string)i?["imageUrl"])
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .Select(u => u)   // lo convertimos en string no nula
                .ToList()
                ?? new List<string>();

            if (!images.Any())
                return null;

            // Priorizar URLs absolutas (http/https)
            var url = images.FirstOrDefault(u => u.StartsWith("http"))
                      ?? images.First();

            // Si es relativa, reconstruir con el host del producto
            if (url.StartsWith("//"))
            {
                // Protocol-relative URLs are forced to https.
                url = "https:" + url;
            }
            else if (url.StartsWith("/"))
            {
                // Root-relative URLs take the scheme and host of the product link. If the link is
                // missing or not absolute, the URL stays relative.
                var link = (string)prod["link"];
                if (link != null && Uri.TryCreate(link, UriKind.Absolute, out var baseUri))
                    url = $"{baseUri.Scheme}://{baseUri.Host}{url}";
            }

            // Tamaño fijo en la miniatura
            return url.Replace("#width#", "300").Replace("#height#", "300");
        }

        /// <summary>
        /// Yields every JSON object found in ld+json script tags. Top-level arrays are flattened
        /// into their objects, and blank or unparsable scripts are skipped.
        /// </summary>
        private static IEnumerable<JObject> ExtractJsonLdObjects(HtmlDocument doc)
        {
            if (doc?.DocumentNode == null)
                yield break;

            var scriptNodes = doc.DocumentNode.SelectNodes("//script[@type='application/ld+json']");
            if (scriptNodes == null)
                yield break;

            foreach (var node in scriptNodes)
            {
                var raw = node.InnerText?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                JToken token = null;
                try
                {
                    // A malformed script leaves token null, and the switch below ignores it, so
                    // one bad block does not stop the others.
                    token = JToken.Parse(raw);
                }
                catch (Exception)
                {
                }

                switch (token)
                {
                    case JObject obj:
                        yield return obj;
                        break;
                    case JArray arr:
                        foreach (var item in arr.OfType<JObject>())
                            yield return item;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the lowest positive offer price among JSON-LD Product objects whose normalized
        /// name contains, or is contained in, the expected name. It returns null when the expected
        /// name is blank or nothing matches.
        /// </summary>
        private static decimal? ExtractProductPagePrice(HtmlDocument doc, string expectedName)
        {
            var expected = NormalizeProductName(expectedName);
            if (string.IsNullOrWhiteSpace(expected))
                return null;

            var prices = new List<decimal>();
            foreach (var json in ExtractJsonLdObjects(doc))
            {
                if (!IsProductJsonLd(json["@type"]))
                    continue;

                var name = NormalizeProductName((string)json["name"]);
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                // Matching runs both ways. Example: "lecheentera1l" matches a page name
                // "lecheentera1lmarca", and the reverse containment matches a shorter page name
                // too.
                if (!name.Contains(expected, StringComparison.Ordinal)
                    && !expected.Contains(name, StringComparison.Ordinal))
                {
                    continue;
                }

                prices.AddRange(ExtractOfferPrices(json["offers"]));
            }

            // With several matching offers or an aggregate range the lowest value is used.
            // Example: lowPrice 90 and highPrice 130 give 90.
            return prices.Count > 0 ? prices.Min() : null;
        }

        private static bool IsProductJsonLd(JToken type)
        {
            return type is JArray types
                ? types.Values<string>().Any(value =>
                    string.Equals(value, "Product", StringComparison.OrdinalIgnoreCase))
                : string.Equals((string)type, "Product", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recursively collects positive price, lowPrice and highPrice values from an offer, an
        /// array of offers, or an "offers" property nested inside an offer.
        /// </summary>
        private static IEnumerable<decimal> ExtractOfferPrices(JToken token)
        {
            switch (token)
            {
                case JArray arr:
                    foreach (var offerNode in arr)
                    {
                        foreach (var price in ExtractOfferPrices(offerNode))
                            yield return price;
                    }
                    break;
                case JObject obj:
                    foreach (var key in new[] { "price", "lowPrice", "highPrice" })
                    {
                        var price = TryParseDecimalToken(obj[key]);
                        if (price.HasValue && price.Value > 0m)
                            yield return price.Value;
                    }
                    foreach (var price in ExtractOfferPrices(obj["offers"]))
                        yield return price;
                    break;
            }
        }

        /// <summary>
        /// Decomposes accents, drops combining marks and every character that is not a letter or
        /// digit, then lowercases. Example: "Café Molido 500 g" becomes "cafemolido500g". Blank
        /// input gives an empty string.
        /// </summary>
        private static string NormalizeProductName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = value.Normalize(NormalizationForm.FormD);
            var chars = normalized
                .Where(character => CharUnicodeInfo.GetUnicodeCategory(character)
                                    != UnicodeCategory.NonSpacingMark
                                    && char.IsLetterOrDigit(character))
                .ToArray();
            return new string(chars).ToLowerInvariant();
        }

        private static string ExtractBrandName(JToken brandToken)
        {
            if (brandToken == null)
                return string.Empty;

            switch (brandToken.Type)
            {
                case JTokenType.Object:
                    return (brandToken.Value<string>("name")
                        ?? brandToken.Value<string>("@id")
                        ?? string.Empty).Trim();
                case JTokenType.Array:
                    return brandToken.Children()
                        .Select(ExtractBrandName)
                        .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
                        ?? string.Empty;
                case JTokenType.String:
                    return brandToken.Value<string>()?.Trim() ?? string.Empty;
                default:
                    return brandToken.ToString().Trim();
            }
        }

        private static string ExtractFirstString(JToken token)
        {
            if (token == null)
                return null;

            switch (token.Type)
            {
                case JTokenType.Array:
                    return token.Children()
                        .Select(ExtractFirstString)
                        .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
                case JTokenType.String:
                    return token.Value<string>();
                default:
                    return null;
            }
        }

        /// <summary>Parsea el campo "price" del offers schema.org que puede venir en
        /// distintas formas: número directo, string, objeto o lista.
        /// Para listas toma el primer precio positivo.</summary>
        private static decimal? ExtractPriceFromOffers(JToken offersToken)
        {
            if (offersToken == null)
                return null;

            // Lista de offers (schema.org: offers[] es un array)
            if (offersToken.Type == JTokenType.Array)
            {
                foreach (var offer in offersToken.Children())
                {
                    var p = ExtractPriceFromOffers(offer);
                    if (p.HasValue && p.Value > 0m)
                        return p;
                }
                return null;
            }

            // Objeto offer
            if (offersToken.Type == JTokenType.Object)
            {
                var priceToken = offersToken["price"];
                // lowPrice/highPrice como fallback cuando no hay price
                var price = TryParseDecimalToken(priceToken)
                            ?? TryParseDecimalToken(offersToken["lowPrice"])
                            ?? TryParseDecimalToken(offersToken["highPrice"]);
                if (price.HasValue && price.Value > 0m)
                    return price;

                // offers del objeto (nested)
                if (offersToken["offers"] != null)
                    return ExtractPriceFromOffers(offersToken["offers"]);
            }

            // Último intento: leer como string/number
            return TryParseDecimalToken(offersToken);
        }

        /// <summary>
        /// JSON numbers convert directly, strings go through TryParseDecimalValue, and any other
        /// token type yields null.
        /// </summary>
        private static decimal? TryParseDecimalToken(JToken token)
        {
            if (token == null)
                return null;

            switch (token.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return token.Value<decimal>();
                case JTokenType.String:
                    return TryParseDecimalValue(token.Value<string>());
                default:
                    return null;
            }
        }

        /// <summary>
        /// Parses price text with invariant culture first, then es-AR, then again after stripping
        /// every character except digits, ',', '.' and '-'. Example: "1.234,50" fails the invariant
        /// parse and gives 1234.50 under es-AR.
        /// </summary>
        private static decimal? TryParseDecimalValue(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var text = WebUtility.HtmlDecode(raw).Trim();
            if (decimal.TryParse(
                    text,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                    | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                    | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
                    | NumberStyles.AllowCurrencySymbol,
                    CultureInfo.InvariantCulture,
                    out var price))
            {
                return price;
            }

            // Reached when the invariant parse fails, for example when a comma appears after the
            // decimal point.
            if (decimal.TryParse(
                    text,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                    | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                    | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
                    | NumberStyles.AllowCurrencySymbol,
                    EsArCulture,
                    out price))
            {
                return price;
            }

            // Removes currency words and other text. Example: "ARS 1.234,50" becomes "1.234,50",
            // which es-AR then reads as 1234.50.
            var cleaned = new string(text.Where(c => char.IsDigit(c) || c == ',' || c == '.' || c == '-').ToArray());
            if (string.IsNullOrWhiteSpace(cleaned))
                return null;

            // The cleaned text is read with es-AR first, so '.' groups thousands and ',' is the
            // decimal mark.
            if (decimal.TryParse(cleaned, NumberStyles.Number, EsArCulture, out price))
                return price;

            // The two last attempts drop '.' and, in the second, also turn ',' into '.', and are
            // read with invariant culture.
            if (decimal.TryParse(cleaned.Replace(".", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out price))
                return price;

            if (decimal.TryParse(cleaned.Replace(".", string.Empty).Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out price))
                return price;

            return null;
        }

        /// <summary>
        /// Returns "Brand - Name" when both are present, otherwise whichever one is non-blank, and
        /// "(sin nombre)" when both are blank.
        /// </summary>
        private static string BuildDisplayName(string name, string brand)
        {
            var cleanName = name?.Trim() ?? string.Empty;
            var cleanBrand = brand?.Trim() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(cleanBrand) && !string.IsNullOrWhiteSpace(cleanName))
                return $"{cleanBrand} - {cleanName}";

            if (!string.IsNullOrWhiteSpace(cleanBrand))
                return cleanBrand;

            if (!string.IsNullOrWhiteSpace(cleanName))
                return cleanName;

            return "(sin nombre)";
        }

        /// <summary>
        /// Returns null for blank input. A protocol-relative URL gets https, an absolute URL is
        /// returned as the Uri formats it, and a relative URL is combined with an absolute base. If
        /// none of these works, the trimmed input is returned unchanged.
        /// </summary>
        private static string EnsureAbsoluteUrl(string url, string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;

            var trimmed = url.Trim();
            if (trimmed.StartsWith("//", StringComparison.Ordinal))
                return "https:" + trimmed;

            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var abs))
                return abs.ToString();

            // Both steps must succeed. A relative URL with a base that is not absolute falls
            // through to the raw return.
            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri) &&
                Uri.TryCreate(baseUri, trimmed, out var combined))
                return combined.ToString();

            return trimmed;
        }

        /// <summary>
        /// Decodes HTML entities and trims, returning null for a missing node or text that is
        /// blank.
        /// </summary>
        private static string CleanInnerText(HtmlNode node)
        {
            if (node == null)
                return null;

            var text = WebUtility.HtmlDecode(node.InnerText ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
    }
}
