/*
 * Looks up a product by barcode on an external store's REST API and returns the first record whose
 * barcode matches exactly, as a name, the price the customer pays, and an image. BuscarAsync sends
 * the GET request and passes the JSON text to ParseProduct. For blank input, HTTP failure,
 * malformed JSON, no match, a blank name or a non-positive price, the lookup returns null instead
 * of throwing; only cancellation propagates.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;

namespace sistemaStock.Services
{
    /// <summary>
    /// Consulta precios en Todo a tu Casa / Tiendas Angel por código de barras.
    /// Usa la API REST que internamente consume el portal: patrón de URL, cabeceras de portal y respuesta JSON.
    /// </summary>
    internal static class TodoSearchService
    {
        private const string BaseUrl = "https://todoatucasa.xrp.net";
        private const string ApiBaseUrl = "https://api.xrp.net";

        // Parametros del portal base que exige el API para responder precios.
        private const string AccessToken = "YOUR_ACCESS_TOKEN";
        private const string PartyIdFrom = "YOUR_PARTY_ID";
        private const string XrpApplicationId = "YOUR_APPLICATION_ID";

        public static async Task<TodoProductResult> BuscarAsync(HttpClient httpClient, string ean, CancellationToken token = default)
        {
            // A null or whitespace barcode becomes empty and returns null before any request is
            // made.
            var normalizedEan = ean?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedEan))
                return null;

            try
            {
                // The barcode is URL-escaped, and the page size is fixed at ten records.
                var url = ApiBaseUrl + "/v2/Products/?bar_code=" + Uri.EscapeDataString(normalizedEan)
                    + "&limit=10&offset=1&idcliente=0";

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.TryAddWithoutValidation("ACCESS-TOKEN", AccessToken);
                    request.Headers.TryAddWithoutValidation("API-KEY", AccessToken);
                    request.Headers.TryAddWithoutValidation("party-id-from", PartyIdFrom);
                    // El API valida el portal de origen de la request.
                    request.Headers.TryAddWithoutValidation("xrp-application-id", XrpApplicationId);
                    request.Headers.TryAddWithoutValidation("Accept-Charset", "iso-8859-1");
                    request.Headers.TryAddWithoutValidation("Origin", BaseUrl);
                    request.Headers.Referrer = new Uri("https://todoatucasa.xrp.net/");

                    using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                    {
                        // A failed status throws here and is turned into null by the general catch
                        // below.
                        response.EnsureSuccessStatusCode();

                        var json = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                        return ParseProduct(json, normalizedEan);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers can stop; every other exception yields null,
                // so a network error looks the same as "not found".
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static TodoProductResult ParseProduct(string? json, string normalizedEan)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                // The response must be a top-level JSON array; any other shape throws and ends up
                // as null.
                var records = JArray.Parse(json);
                // Records whose barcode does not equal the normalized one, after trimming and
                // ignoring case, are skipped.
                var match = records
                    .OfType<JObject>()
                    .FirstOrDefault(p => string.Equals(((string?)p["bar_code"])?.Trim(), normalizedEan, StringComparison.OrdinalIgnoreCase));

                if (match == null)
                    return null;

                var description = (string?)match["description"];
                // The description is preferred; the name is used only when the description is
                // blank.
                var name = !string.IsNullOrWhiteSpace(description) ? description : (string?)match["name"] ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                    return null;

                // price is the listed price; promotion flag marks the special one. Show what the customer pays.
                var price = ((decimal?)match["price"]) ?? 0m;
                // The promotion price replaces the list price only when the flag is exactly 1 and
                // that price is positive: list price 1200, flag 1 and promotion price 999 give
                // 999, while flag 0 gives 1200.
                var inPromotion = ((int?)match["promotion"]) == 1;
                var promotionPrice = ((decimal?)match["promotion_price"]) ?? 0m;
                if (inPromotion && promotionPrice > 0)
                    price = promotionPrice;
                // A missing price has become 0 by this point, so such records are rejected here.
                if (price <= 0)
                    return null;

                // Thumbnails: array of { href, type } — prefer medium, then any.
                string image = null;
                if (match["images"] is JArray images)
                {
                    // Takes the href of the first image of type "medium", otherwise the first
                    // image's href; the image stays null when the images array is absent.
                    image = images.OfType<JObject>().FirstOrDefault(i => string.Equals((string?)i["type"], "medium", StringComparison.OrdinalIgnoreCase))?.Value<string>("href")
                        ?? images.OfType<JObject>().FirstOrDefault()?.Value<string>("href");
                }

                // HTML entities in the name are decoded, so "&amp;" becomes "&"; Url is left at
                // its default.
                return new TodoProductResult(
                    WebUtility.HtmlDecode(name).Trim(),
                    price,
                    image);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// ParseProduct never sets Url, so it is always null in results from this service.
    /// </summary>
    internal sealed record TodoProductResult(
        string Name,
        decimal Price,
        string Image,
        string Url = null);
}
