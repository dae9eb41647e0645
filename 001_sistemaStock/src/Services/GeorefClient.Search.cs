/*
 * Queries the public Georef geocoding API for Argentine localities and street addresses and turns
 * a province, locality and street into coordinates. ResolveAsync tries the street address first,
 * then a locality match, then the province centroid from ArgentinaProvinceCentroids. Every HTTP
 * call goes through GetJsonAsync. GetJsonAsync turns a timeout, a non-success status, a network
 * error or bad JSON into null, and the public methods then return an empty list or null. Only
 * cancellation requested by the caller propagates. The JSON helpers read fields by name and yield
 * null when a field is missing or has the wrong kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

/// <summary>
/// Cliente para la API pública de georreferenciación de Argentina
/// (<see href="https://apis.datos.gob.ar/georef/api/"/>). Resuelve provincia, localidad y calle
/// a coordenadas. Si no encuentra la dirección usa la localidad, y si tampoco la encuentra usa
/// el centroide de la provincia.
/// <para>
/// La API es pública y no requiere autenticación. Las consultas son best-effort: si el servicio
/// no está disponible, vence el tiempo de espera o la respuesta es inválida, devuelven un
/// resultado vacío.
/// </para>
/// </summary>
public sealed class GeorefClient {
    private const string BaseAddress = "https://apis.datos.gob.ar/georef/api/";
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// Lazy creation happens on first access to Shared and uses the default handler and the
    /// five-second timeout.
    /// </summary>
    private static readonly Lazy<GeorefClient> SharedInstance = new(() => new GeorefClient());

    public static GeorefClient Shared => SharedInstance.Value;

    /// <summary>
    /// A supplied handler is not disposed with the client, so the caller keeps ownership of it.
    /// </summary>
    public GeorefClient(HttpMessageHandler? handler = null, TimeSpan? timeout = null) {
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // El timeout se aplica por request (linked CTS).
        _http.Timeout = Timeout.InfiniteTimeSpan;
        // A null timeout falls back to DefaultTimeout. GetJsonAsync applies this value to each
        // request, including reading the body.
        _timeout = timeout ?? DefaultTimeout;
    }

    public async Task<IReadOnlyList<GeorefLocality>> SearchLocalitiesAsync(
        string text, string? province, CancellationToken ct = default
    ) {
        // Blank or whitespace text returns an empty list without calling the API.
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<GeorefLocality>();

        StringBuilder query = new(
            $"localidades?nombre={Uri.EscapeDataString(text.Trim())}"
        );
        AppendProvince(query, province);
        // The API returns at most 10 localities, and campos restricts the response to the fields
        // read below.
        query.Append("&max=10&campos=nombre,provincia.nombre,centroide");

        using JsonDocument? doc = await GetJsonAsync(query.ToString(), ct).ConfigureAwait(false);
        if (doc is null || !TryGetArray(doc.RootElement, "localidades", out JsonElement array)) {
            return Array.Empty<GeorefLocality>();
        }

        List<GeorefLocality> result = [];
        // Duplicates are keyed on name plus province without regard to case, so two results with
        // the same name in the same province collapse into the first one.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement item in array.EnumerateArray()) {
            string? nombre = ReadString(item, "nombre");
            if (string.IsNullOrWhiteSpace(nombre)) continue;
            string? provincia = item.TryGetProperty("provincia", out JsonElement provEl)
                ? ReadString(provEl, "nombre") ?? string.Empty
                : string.Empty;
            if (!seen.Add($"{nombre}|{provincia}")) continue;

            double? lat = null;
            double? lon = null;
            // A locality without a centroid is still returned, with null coordinates. ResolveAsync
            // skips such entries.
            if (item.TryGetProperty("centroide", out JsonElement centroideEl)) {
                lat = ReadNumber(centroideEl, "lat");
                lon = ReadNumber(centroideEl, "lon");
            }
            result.Add(new GeorefLocality(nombre!, provincia, lat, lon));
        }
        return result;
    }

    public async Task<GeorefAddress?> FindAddressAsync(
        string street, string? province, string? locality, CancellationToken ct = default
    ) {
        // A blank street returns null without a request.
        if (string.IsNullOrWhiteSpace(street)) return null;

        IReadOnlyList<GeorefAddressSuggestion> suggestions =
            await SearchAddressesAsync(street, province, locality, max: 1, ct)
                .ConfigureAwait(false);
        // Only one suggestion is requested. If it is not flagged as usable, the result is null
        // even if the API has other matches. The Value accesses below rely on that flag.
        GeorefAddressSuggestion? first = suggestions.FirstOrDefault(s => s.HasUsablePosition);
        return first is null
            ? null
            : new GeorefAddress(first.Normalized, first.Latitude!.Value,
                first.Longitude!.Value, first.Street, first.Number);
    }

    public async Task<IReadOnlyList<GeorefAddressSuggestion>> SuggestAddressesAsync(
        string text, string? province, string? locality, CancellationToken ct = default
    ) {
        // Text shorter than three characters after trimming yields nothing. For example, "ab "
        // trims to length 2 and returns an empty list.
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 3) {
            return Array.Empty<GeorefAddressSuggestion>();
        }

        IReadOnlyList<GeorefAddressSuggestion> raw =
            await SearchAddressesAsync(text, province, locality, max: 8, ct).ConfigureAwait(false);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // The Where predicate adds each normalized text to the set and keeps the item only when it
        // was new, so the first of any case-insensitive duplicates survives and the API order is
        // kept.
        return raw.Where(m => seen.Add(m.Normalized)).ToList();
    }

    private async Task<IReadOnlyList<GeorefAddressSuggestion>> SearchAddressesAsync(
        string street, string? province, string? locality, int max, CancellationToken ct
    ) {
        StringBuilder query = new(
            $"direcciones?direccion={Uri.EscapeDataString(street.Trim())}"
        );
        // The locality filter is sent only when a locality is given and the province does not
        // resolve to CABA.
        AppendProvince(query, province);
        // En CABA "localidad_censal" no funciona como filtro y vacía la búsqueda.
        if (!(ArgentinaProvinceCentroids.TryFind(province, out ProvinceInfo? provinceInfo)
              && provinceInfo.Name == CabaName)
            && !string.IsNullOrWhiteSpace(locality)) {
            query.Append(
                $"&localidad_censal={Uri.EscapeDataString(locality.Trim())}"
            );
        }
        // The invariant culture keeps the number free of locale-specific formatting.
        query.Append($"&max={max.ToString(CultureInfo.InvariantCulture)}");

        using JsonDocument? doc = await GetJsonAsync(query.ToString(), ct).ConfigureAwait(false);
        if (doc is null || !TryGetArray(doc.RootElement, "direcciones", out JsonElement array)) {
            return Array.Empty<GeorefAddressSuggestion>();
        }

        List<GeorefAddressSuggestion> result = [];
        foreach (JsonElement item in array.EnumerateArray()) {
            string? nomenclatura = ReadString(item, "nomenclatura");
            // Entries without a normalized address text are dropped because that text is the
            // suggestion's identity.
            if (string.IsNullOrWhiteSpace(nomenclatura)) continue;

            string? calle = item.TryGetProperty("calle", out JsonElement calleEl)
                ? ReadString(calleEl, "nombre") ?? string.Empty
                : string.Empty;

            double? altura =
                item.TryGetProperty("altura", out JsonElement alturaEl)
                ? ReadNumber(alturaEl, "valor")
                : null;

            double? lat = null, lon = null;
            if (item.TryGetProperty("ubicacion", out JsonElement ubicacionEl)) {
                lat = ReadNumber(ubicacionEl, "lat");
                lon = ReadNumber(ubicacionEl, "lon");
            }

            // The number is read as a double and cast to int, which truncates. For example, 1234.0
            // becomes 1234.
            result.Add(new GeorefAddressSuggestion(nomenclatura, calle, altura is null ? null : (int)altura, lat, lon));
        }
        return result;
    }

    /// <summary>
    /// Builds a display line. A street with a number gives "street number". A street without a
    /// number gives the trimmed street alone. With no street, normalized "A 100, B" gives "A 100".
    /// A comma at index 0, or no comma, returns the whole trimmed text.
    /// </summary>
    internal static string FormatStreetLine(string street, int? number, string normalized) {
        if (string.IsNullOrWhiteSpace(street)) {
            // Sin nomenclatura desagregada: tomar la parte anterior a la primera coma.
            int comma = normalized.IndexOf(',');
            return comma > 0 ? normalized[..comma].Trim() : normalized.Trim();
        }
        return number is null
            ? street.Trim()
            : $"{street.Trim()} {number.Value.ToString(CultureInfo.InvariantCulture)}";
    }

    public async Task<GeoResolution?> ResolveAsync(
        string? province, string? locality, string? street, CancellationToken ct = default
    ) {
        string? normalizedLocality = locality;
        // Null is returned only when the province is not recognised. Past this check, a result is
        // always produced, with the province centroid as the last resort.
        if (!ArgentinaProvinceCentroids.TryFind(province, out ProvinceInfo? info)) return null;

        bool isCaba = info.Name == CabaName;

        // The street lookup runs only when a street is given and either a locality is present or
        // the province is CABA, which is searched without a locality.
        if (!string.IsNullOrWhiteSpace(street)
            && (isCaba || !string.IsNullOrWhiteSpace(normalizedLocality))) {
            GeorefAddress? address = await FindAddressAsync(street, province, normalizedLocality, ct)
                .ConfigureAwait(false);
            if (address is not null) {
                return new GeoResolution(
                    address.Latitude, address.Longitude, GeoSource.Address,
                    address.Normalized);
            }
        }

        if (!string.IsNullOrWhiteSpace(normalizedLocality)) {
            IReadOnlyList<GeorefLocality> matches =
                await SearchLocalitiesAsync(normalizedLocality, province, ct).ConfigureAwait(false);
            // Matching exacto primero, después el primer resultado fuzzy con coordenadas.
            GeorefLocality? exact = matches.FirstOrDefault(
                m => m.Latitude is not null && m.Longitude is not null
                     && SameName(m.Name, normalizedLocality));
            GeorefLocality? fallback = matches.FirstOrDefault(
                m => m.Latitude is not null && m.Longitude is not null);
            // An exact name match with coordinates wins. Otherwise the first result that has
            // coordinates is used.
            if ((exact ?? fallback) is { } chosen) {
                return new GeoResolution(
                    chosen.Latitude!.Value, chosen.Longitude!.Value, GeoSource.Locality, chosen.Name);
            }
        }

        return new GeoResolution(info.Latitude, info.Longitude, GeoSource.Province, info.Name);
    }

    /// <summary>
    /// A recognised province is sent under its GeorefName. Unrecognised text is sent trimmed as
    /// typed, and a blank province adds no filter.
    /// </summary>
    private static void AppendProvince(StringBuilder query, string? province) {
        if (string.IsNullOrWhiteSpace(province)) return;
        string georefName = ArgentinaProvinceCentroids.TryFind(province, out ProvinceInfo? info)
            ? info.GeorefName
            : province.Trim();
        query.Append($"&provincia={Uri.EscapeDataString(georefName)}");
    }

    /// <summary>
    /// The returned JsonDocument must be disposed by the caller, and both callers use using. The
    /// linked source combines the caller's token with the per-request timeout.
    /// </summary>
    private async Task<JsonDocument?> GetJsonAsync(string relativeUrl, CancellationToken ct) {
        using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(_timeout);
        try {
            using HttpRequestMessage request = new(HttpMethod.Get, BaseAddress + relativeUrl);
            using HttpResponseMessage response = await _http
                .SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            // A non-success status yields null without reading the body.
            if (!response.IsSuccessStatusCode) return null;
            string body = await response.Content.ReadAsStringAsync(timeoutCts.Token)
                .ConfigureAwait(false);
            return JsonDocument.Parse(body);
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            // El linked token se cancela por timeout interno: lo tratamos como fallo de red.
            return null;
        } catch (Exception exception) when (
            exception is HttpRequestException or JsonException or InvalidOperationException) {
            return null;
        }
    }

    /// <summary>
    /// Returns false instead of throwing when the root is not an object or the property is missing
    /// or not an array.
    /// </summary>
    private static bool TryGetArray(JsonElement root, string name, out JsonElement array) {
        array = default;
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(name, out array)
            && array.ValueKind == JsonValueKind.Array;
    }

    private static string? ReadString(JsonElement element, string name) {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out JsonElement prop)
               && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }

    /// <summary>
    /// GetDouble is reached only for Number elements, so strings that contain digits yield null.
    /// </summary>
    private static double? ReadNumber(JsonElement element, string name) {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(name, out JsonElement prop)
               && prop.ValueKind == JsonValueKind.Number
            ? prop.GetDouble()
            : null;
    }

    /// <summary>
    /// Compared against ProvinceInfo.Name to detect the province where the locality filter is
    /// skipped.
    /// </summary>
    private const string CabaName = "CABA";

    /// <summary>
    /// Ignores case and non-spacing marks after trimming, so "Córdoba" and " cordoba" compare
    /// equal.
    /// </summary>
    private static bool SameName(string a, string b) =>
        string.Compare(a.Trim(), b.Trim(), CultureInfo.InvariantCulture,
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0;
}
