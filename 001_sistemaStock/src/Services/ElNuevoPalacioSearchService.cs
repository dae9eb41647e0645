namespace sistemaStock.Services;

/// <summary>
/// Consulta el precio de un producto en El Nuevo Palacio por código de barras, con los datos estructurados
/// (JSON-LD) que publica el sitio.
/// </summary>
internal static class ElNuevoPalacioSearchService
{
    private const string SearchUrl = "https://www.elnuevopalacio.com.ar/?s={0}&post_type=product";
    private const string ProductLinkXPath = "//li[contains(@class,'product')]//a[@href]";

    /// <summary>Null si no hay un producto con ese código o el sitio no responde; la cancelación se propaga.</summary>
    public static async Task<ElNuevoPalacioProductResult?> BuscarAsync(HttpClient httpClient, string ean, CancellationToken token = default)
    {
        var product = await MarketJsonLdSearch.BuscarAsync(httpClient, SearchUrl, ean, ProductLinkXPath, token).ConfigureAwait(false);
        return product == null ? null : new ElNuevoPalacioProductResult(product.Name, product.Price, product.Image, product.Url);
    }
}
