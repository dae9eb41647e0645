/*
 * Looks up a product by EAN on the La Anónima search page and reads its name, brand, price, image
 * and link from the data-* attributes of the matching result anchor. BuscarAsync sends the request
 * and hands the HTML to ParseProduct. ParseProduct picks one anchor and cleans each attribute with
 * ParsePrice, NormalizeImageUrl and Decode. Any failure other than cancellation yields null.
 */
namespace sistemaStock.Services;

using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Url holds the result anchor's href made absolute; Image is the first non-SVG image found under
/// the anchor's parent.
/// </summary>
internal sealed record LaAnonimaProductResult(
    string Name,
    string? Brand,
    decimal Price,
    string? Image,
    string? Url = null);

internal static class LaAnonimaSearchService
{
    private static readonly CultureInfo EsArCulture = CultureInfo.GetCultureInfo("es-AR");
    private const string BaseUrl = "https://www.laanonima.com.ar";

    /// <summary>
    /// Consulta por EAN el buscador público, que devuelve un HTML
    /// con los atributos data-* del producto.
    /// </summary>
    public static async Task<LaAnonimaProductResult?> BuscarAsync(
        HttpClient httpClient, string ean, CancellationToken token = default)
    {
        // A null or blank EAN returns null without sending any request.
        var normalizedEan = ean?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedEan)) return null;
        try
        {
            var url = $"{BaseUrl}/buscar/{Uri.EscapeDataString(normalizedEan)}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml");
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
            request.Headers.TryAddWithoutValidation("Pragma", "no-cache");
            request.Headers.Referrer = new Uri("https://www.laanonima.com.ar/");
            // The whole body is buffered before the call returns; a non-success status throws here
            // and is turned into null below.
            using var response = await httpClient.SendAsync(
                request, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return ParseProduct(
                await response.Content.ReadAsStringAsync(token).ConfigureAwait(false),
                normalizedEan);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can tell it apart from a failed lookup, which
            // returns null.
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static LaAnonimaProductResult? ParseProduct(string html, string? expectedCode = null)
    {
        if (string.IsNullOrWhiteSpace(html)) return null;
        var document = new HtmlAgilityPack.HtmlDocument();
        document.LoadHtml(html);
        var container = document.DocumentNode.SelectSingleNode(
            "//*[@id='productos-container']");
        // HtmlAgilityPack's SelectNodes returns null when nothing matches. The whole document is
        // therefore searched when the container is absent or holds no data-codigo links.
        var links = container?.SelectNodes(".//a[@data-codigo]") ??
            document.DocumentNode.SelectNodes("//a[@data-codigo]");
        var sinFiltro = string.IsNullOrWhiteSpace(expectedCode);
        // If the search was for a numeric code of at least four digits and the container reports
        // exactly one product, that result is accepted even when its data-codigo differs from the
        // EAN.
        var resultadoUnico = !sinFiltro &&
            expectedCode!.Length >= 4 &&
            expectedCode!.All(char.IsDigit) &&
            string.Equals(container?.GetAttributeValue("data-total-productos", null)?.Trim(),
                "1", StringComparison.Ordinal);
        // Only anchors with data-tracking="buscador" count; with no expected code, the first such
        // anchor is taken.
        var link = links?.FirstOrDefault(link =>
            string.Equals(link.GetAttributeValue("data-tracking", string.Empty),
                "buscador", StringComparison.OrdinalIgnoreCase) &&
            (sinFiltro || resultadoUnico ||
             string.Equals(link.GetAttributeValue("data-codigo", string.Empty).Trim(),
                 expectedCode!.Trim(), StringComparison.OrdinalIgnoreCase)));
        if (link is null) return null;

        var card = link.ParentNode ?? link;
        var name = Decode(link.GetAttributeValue("data-nombre", string.Empty));
        var brand = Decode(link.GetAttributeValue("data-marca", string.Empty));
        // The offer price is tried before the regular price; a missing name or a non-positive
        // price discards the result.
        var price = ParsePrice(
            link.GetAttributeValue("data-precio_oferta", string.Empty),
            link.GetAttributeValue("data-precio", string.Empty));
        var linkedImage = NormalizeImageUrl(link.GetAttributeValue("href", string.Empty));
        if (string.IsNullOrWhiteSpace(name) || price is null || price <= 0) return null;
        // data-src values are listed ahead of src values, so a data-src image is preferred when
        // both exist.
        var image = card.SelectNodes(".//img")?.Select(node =>
                node.GetAttributeValue("data-src", string.Empty)) ??
            Enumerable.Empty<string>();
        image = image.Concat(
            card.SelectNodes(".//img")?.Select(node =>
                node.GetAttributeValue("src", string.Empty)) ?? Enumerable.Empty<string>());
        // Excluimos las imágenes SVG.
        var bestImage = image
            .Select(NormalizeImageUrl)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value) &&
                !value.EndsWith(".svg", StringComparison.OrdinalIgnoreCase));
        return new LaAnonimaProductResult(name,
            string.IsNullOrWhiteSpace(brand) ? null : brand,
            price.Value, bestImage, linkedImage);
    }

    /// <summary>
    /// Returns the first value that parses to a positive amount. A comma marks decimals, so
    /// "1.234,56" becomes 1234.56. Without a comma, a single dot followed by exactly three digits
    /// is a thousands separator, so "1.234" becomes 1234 while "12.50" stays 12.50. If that parse
    /// fails, an es-AR culture parse is tried.
    /// </summary>
    private static decimal? ParsePrice(params string[] values)
    {
        foreach (var value in values)
        {
            var cleaned = new string(Decode(value)
                .Where(character => char.IsDigit(character) ||
                    character == ',' || character == '.')
                .ToArray());
            if (string.IsNullOrWhiteSpace(cleaned)) continue;
            if (decimal.TryParse(
                    cleaned.IndexOf(',') >= 0
                        ? cleaned.Replace(".", string.Empty, StringComparison.Ordinal)
                              .Replace(',', '.')
                        : IsThousandsSeparated(cleaned)
                            ? cleaned.Replace(".", string.Empty, StringComparison.Ordinal)
                            : cleaned,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var result) && result > 0)
                return result;
            if (decimal.TryParse(cleaned, NumberStyles.Number, EsArCulture, out result) && result > 0)
                return result;
        }
        return null;
    }

    private static bool IsThousandsSeparated(string value)
    {
        var firstDot = value.IndexOf('.');
        return firstDot > 0 && value.LastIndexOf('.') == firstDot &&
            value.Length - firstDot - 1 == 3;
    }

    /// <summary>
    /// Data URIs are dropped and protocol-relative URLs get https. Absolute URLs are kept, and
    /// anything else is resolved against the site root; a value that cannot be resolved gives null.
    /// </summary>
    private static string? NormalizeImageUrl(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = Decode(raw);
        if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return null;
        if (value.StartsWith("//", StringComparison.Ordinal))
            return $"https:{value}";
        if (Uri.TryCreate(value, UriKind.Absolute, out var absolute))
            return absolute.ToString();
        return Uri.TryCreate(BaseUrl, UriKind.Absolute, out var baseUri) &&
               Uri.TryCreate(baseUri, value, out var resolved)
            ? resolved.ToString()
            : null;
    }

    /// <summary>
    /// Decodes HTML entities and trims the result, mapping null to an empty string.
    /// </summary>
    private static string Decode(string? value) =>
        WebUtility.HtmlDecode(value ?? string.Empty).Trim();
}
