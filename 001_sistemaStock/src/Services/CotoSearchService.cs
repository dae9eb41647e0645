namespace sistemaStock.Services;

/// <summary>
/// Consulta el precio de un producto en Coto por código de barras, con los datos estructurados
/// (JSON-LD) que publica el sitio.
/// </summary>
internal static class CotoSearchService
{
    private const string SearchUrl = "https://www.cotodigital.com.ar/sitios/cdigi/browse?Ntt={0}";
    private const string ProductLinkXPath = "//li[contains(@class,'clearfix')]//a[@href]";

    /// <summary>Null si no hay un producto con ese código o el sitio no responde; la cancelación se propaga.</summary>
    public static async Task<MarketJsonLdProduct?> BuscarAsync(HttpClient httpClient, string ean, CancellationToken token = default)
    {
        var product = await MarketJsonLdSearch.BuscarAsync(httpClient, SearchUrl, ean, ProductLinkXPath, token).ConfigureAwait(false);
        return product == null ? null : product;
    }
}
