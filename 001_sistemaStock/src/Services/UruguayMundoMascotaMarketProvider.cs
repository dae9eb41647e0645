/*
 * Looks up one barcode in the Mundo Mascota store through MarketJsonLdSearch and turns the product
 * found into a ResultadoMarket priced in Uruguay. Any market id other than MundoMascotaMarket
 * yields null.
 */
using sistemaStock.Models;

namespace sistemaStock.Services;

/// <summary>
/// Precio de un producto para mascotas en Mundo Mascota (Uruguay) por código de barras global,
/// leído de los datos estructurados (JSON-LD) del sitio.
/// </summary>
public sealed class UruguayMundoMascotaMarketProvider
{
    /// <summary>
    /// Compared ordinally, so the id must match exactly, including case.
    /// </summary>
    public const string MundoMascotaMarket = "UY_MundoMascota";
    private const string SearchUrl = "https://mundomascota.uy/search?q={0}&type=product";
    private const string ProductLinkXPath = "//a[contains(@href,'/products/')]";
    /// <summary>
    /// A single limit covers the whole search, including every request MarketJsonLdSearch makes.
    /// </summary>
    private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;

    public UruguayMundoMascotaMarketProvider(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public static bool IsKnownMarket(string? market)
        => string.Equals(market, MundoMascotaMarket, StringComparison.Ordinal);

    public async Task<ResultadoMarket?> SearchAsync(string? market, string? code, CancellationToken token)
    {
        if (!IsKnownMarket(market))
            return null;

        // Cancelled either by the caller or by TotalTimeout, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TotalTimeout);
        MarketJsonLdProduct? product;
        try
        {
            product = await MarketJsonLdSearch.BuscarAsync(_http, SearchUrl, code, ProductLinkXPath, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return null;
        }

        if (product == null)
            return null;

        // A blank currency defaults to UYU. Otherwise it is trimmed and uppercased, so " uyu "
        // becomes "UYU". A missing image becomes an empty string.
        return new ResultadoMarket(
            Price: product.Price,
            Name: product.Name,
            Image: product.Image ?? string.Empty,
            Url: product.Url,
            CountryCode: "UY",
            CurrencyCode: string.IsNullOrWhiteSpace(product.Currency) ? "UYU" : product.Currency.Trim().ToUpperInvariant(),
            MatchedCode: code?.Trim(),
            Presentation: "1 unidad comercial",
            PriceCondition: "precio general",
            RetrievedAtUtc: DateTimeOffset.UtcNow,
            IsComparable: true,
            PriceBasis: MarketPriceBasis.PublicGeneralUnit);
    }
}
