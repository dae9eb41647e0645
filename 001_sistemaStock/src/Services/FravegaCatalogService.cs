namespace sistemaStock.Services;

/// <summary>
/// Busca un producto por código de barras en el catálogo de Frávega (datos estructurados JSON-LD
/// del sitio). Frávega no vende indumentaria: en ese modo no se consulta.
/// </summary>
public static class FravegaCatalogService
{
    private const string SearchUrl = "https://www.fravega.com/l/?keyword={0}";
    private const string ProductLinkXPath = "//a[contains(@href,'/p/')]";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Null si no hay un producto con ese código o el sitio no responde; la cancelación se propaga.</summary>
    public static async Task<FravegaLookupResult?> BuscarAsync(string ean, bool modoIndumentaria, CancellationToken token = default)
    {
        if (modoIndumentaria)
            return null;

        var product = await MarketJsonLdSearch.BuscarAsync(Http, SearchUrl, ean, ProductLinkXPath, token).ConfigureAwait(false);
        return product == null
            ? null
            : new FravegaLookupResult(product.Name, product.Brand, product.Price, product.Image, product.Url);
    }
}
