/*
 * Looks up a barcode on a store site that publishes schema.org JSON-LD and returns the first
 * matching Product that has a name and a positive price. BuscarAsync fetches the store's search
 * page and passes it to FindProduct. If nothing matches there, it follows the first product link
 * and runs FindProduct again on that page. FindProduct parses each ld+json script, walks the JSON
 * tree with Products, filters by MatchesCode and reads the price with Price.
 */
using System.Globalization;
using System.Net;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;

namespace sistemaStock.Services;

/// <summary>Producto leído de una tienda: nombre, marca, precio final, imagen, página y moneda del precio.</summary>
internal sealed record MarketJsonLdProduct(string Name, string? Brand, decimal Price, string? Image, string? Url, string? Currency = null);

/// <summary>
/// Búsqueda por código de barras en tiendas que publican sus productos con datos estructurados
/// schema.org (JSON-LD): se abre la búsqueda del sitio y, si hace falta, la página del primer
/// producto, y se toma el Product cuyo GTIN o SKU coincide con el código pedido.
/// </summary>
internal static class MarketJsonLdSearch
{
    /// <summary>
    /// Null si el código está vacío, la tienda no responde o ningún producto coincide con el
    /// código. Solo la cancelación se propaga.
    /// </summary>
    public static async Task<MarketJsonLdProduct?> BuscarAsync(
        HttpClient http,
        string searchUrlFormat,
        string? ean,
        string productLinkXPath,
        CancellationToken token)
    {
        var code = ean?.Trim() ?? string.Empty;
        // An empty code, or one with any non-digit character, returns null before any request is
        // made.
        if (code.Length == 0 || !code.All(char.IsDigit))
            return null;

        try
        {
            // The escaped code fills the format's placeholder. A format error here is caught below
            // and gives null like any other failure.
            var searchUrl = string.Format(CultureInfo.InvariantCulture, searchUrlFormat, Uri.EscapeDataString(code));
            var html = await http.GetStringAsync(searchUrl, token).ConfigureAwait(false);
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            // Some stores embed the product data in the search results page, which saves a second
            // request.
            var found = FindProduct(doc, code, searchUrl);
            if (found != null)
                return found;

            // La búsqueda lista los resultados: se abre la página del primero.
            var href = doc.DocumentNode.SelectSingleNode(productLinkXPath)?.GetAttributeValue("href", null);
            // The href is HTML-decoded (e.g. &amp; becomes &) and resolved against the search URL,
            // so a relative link like "/p/123" points to the same host.
            if (string.IsNullOrWhiteSpace(href) || !Uri.TryCreate(new Uri(searchUrl), WebUtility.HtmlDecode(href), out var productUri))
                return null;

            var productHtml = await http.GetStringAsync(productUri, token).ConfigureAwait(false);
            var productDoc = new HtmlDocument();
            productDoc.LoadHtml(productHtml);
            // The product page's absolute URI is the fallback link when the Product has no url of
            // its own.
            return FindProduct(productDoc, code, productUri.AbsoluteUri);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates. Any other exception, such as a network, HTTP or format
            // error, ends as null.
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static MarketJsonLdProduct? FindProduct(HtmlDocument doc, string code, string pageUrl)
    {
        var scripts = doc.DocumentNode.SelectNodes("//script[@type='application/ld+json']");
        if (scripts == null)
            return null;

        foreach (var script in scripts)
        {
            JToken token;
            try
            {
                // A script with invalid JSON is skipped, so one broken block does not hide the
                // others.
                token = JToken.Parse(WebUtility.HtmlDecode(script.InnerText ?? string.Empty));
            }
            catch (Exception)
            {
                continue;
            }

            foreach (var product in Products(token))
            {
                if (!MatchesCode(product, code))
                    continue;
                var price = Price(product["offers"]);
                var name = WebUtility.HtmlDecode((string?)product["name"] ?? string.Empty).Trim();
                // A product whose code matches but has no positive price or an empty name is
                // skipped, and the search continues.
                if (price is not > 0m || name.Length == 0)
                    continue;
                // Brand may be an object with a name or a plain string. Image may be an array, of
                // which only the first entry is taken.
                var brand = product["brand"] is JObject brandObj ? (string?)brandObj["name"] : (string?)product["brand"];
                var image = product["image"] is JArray images ? (string?)images.FirstOrDefault() : (string?)product["image"];
                var url = (string?)product["url"];
                var offers = product["offers"];
                // Currency comes from the first offer only, even when Price picked a cheaper later
                // offer.
                var currency = (string?)(offers is JArray offerList ? offerList.FirstOrDefault()?["priceCurrency"] : offers?["priceCurrency"]);
                return new MarketJsonLdProduct(name, brand, price.Value, image, string.IsNullOrWhiteSpace(url) ? pageUrl : url, currency);
            }
        }

        return null;
    }

    private static IEnumerable<JObject> Products(JToken token)
    {
        switch (token)
        {
            case JArray array:
                foreach (var item in array)
                    foreach (var product in Products(item))
                        yield return product;
                break;
            // A Product object is yielded first, then its @graph and itemListElement children are
            // also walked.
            case JObject obj:
                if (string.Equals((string?)obj["@type"], "Product", StringComparison.OrdinalIgnoreCase))
                    yield return obj;
                if (obj["@graph"] is JArray graph)
                    foreach (var product in Products(graph))
                        yield return product;
                if (obj["itemListElement"] is JArray list)
                    foreach (var element in list.OfType<JObject>())
                        foreach (var product in Products(element["item"] ?? element))
                            yield return product;
                break;
        }
    }

    /// <summary>
    /// Leading zeros are ignored on both sides, so code 7791234567890 matches gtin14
    /// "07791234567890".
    /// </summary>
    private static bool MatchesCode(JObject product, string code)
        => new[] { "gtin13", "gtin", "gtin12", "gtin14", "gtin8", "sku", "mpn", "isbn" }
            .Select(key => ((string?)product[key])?.Trim())
            .Any(value => !string.IsNullOrEmpty(value) && value.TrimStart('0') == code.TrimStart('0'));

    /// <summary>El menor precio positivo entre las ofertas (precio o precio mínimo del rango).</summary>
    private static decimal? Price(JToken? offers)
    {
        var candidates = offers switch
        {
            JArray array => array.OfType<JObject>(),
            JObject obj => new[] { obj },
            _ => Enumerable.Empty<JObject>()
        };

        decimal? best = null;
        foreach (var offer in candidates)
        {
            foreach (var key in new[] { "price", "lowPrice" })
            {
                var raw = offer[key]?.ToString();
                // Invariant parsing with NumberStyles.Number reads "1,500.50" as 1500.50. Example:
                // offers [{price:"1500"},{price:"0",lowPrice:"1200"}] give 1200.
                if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value > 0m
                    && (best == null || value < best))
                    best = value;
            }
        }
        // Null when no offer has a positive parseable price.
        return best;
    }
}
