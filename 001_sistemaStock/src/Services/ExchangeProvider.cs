using System;
using System.Globalization;
using HtmlAgilityPack;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

/// Parser de la página de cotizaciones del BROU (cotizaciones sin login, en
/// vivo). En cada fila de la tabla, un p con clase "moneda" lleva el nombre
/// y los p con clase "valor" los importes: se toma la fila "Dólar" y el
/// segundo valor (venta tradicional).
internal static class ExchangeProviderBrou
{
    internal const string UrlCotizaciones = "https://www.brou.com.uy/cotizaciones";
    internal const string NombreDolarTradicional = "Dólar";

    /// Extrae la cotización de venta diaria del dólar tradicional BROU de la
    /// página de cotizaciones. Lanza si la página no tiene la forma esperada
    /// o el valor no es numérico.
    internal static decimal ParseVentaDolarTradicionalHtml(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            throw new InvalidOperationException("La página de cotizaciones del BROU llegó vacía.");

        var doc = new HtmlDocument();
        doc.LoadHtml(html);

        HtmlNodeCollection? filasTabla = doc.DocumentNode.SelectNodes("//table//tr");
        if (filasTabla == null)
            throw new InvalidOperationException("No encontré la tabla de cotizaciones del BROU.");

        foreach (HtmlNode fila in filasTabla)
        {
            // Matches "moneda" as a whole class token, so an element with several classes still
            // matches while a class such as "monedas" does not.
            HtmlNode? nodoMoneda = fila.SelectSingleNode(
                ".//p[contains(concat(' ', normalize-space(@class), ' '), ' moneda ')]");
            if (nodoMoneda == null) continue;

            string moneda = NormalizarTexto(nodoMoneda.InnerText);
            // Compared after collapsing whitespace and ignoring case, so "DÓLAR" also matches;
            // other dollar rows with extra words are skipped.
            if (!string.Equals(moneda, NombreDolarTradicional, StringComparison.OrdinalIgnoreCase))
                continue;

            HtmlNodeCollection? columnas = fila.SelectNodes(
                ".//p[contains(concat(' ', normalize-space(@class), ' '), ' valor ')]");
            // Once the dollar row is found, a missing column throws instead of moving on to later
            // rows.
            if (columnas == null || columnas.Count < 2)
                throw new InvalidOperationException(
                    "La fila del dólar del BROU no tiene columnas de compra y venta.");

            // Segunda columna de valor: venta.
            string valorVenta = NormalizarTexto(columnas[1].InnerText);
            if (!TryParseTasa(valorVenta, out decimal venta) || venta <= 0m)
                throw new InvalidOperationException(
                    $"La cotización de venta del dólar BROU no es válida: '{valorVenta}'.");

            return venta;
        }

        throw new InvalidOperationException(
            "No encontré la fila del dólar tradicional en la página del BROU (¿cambió el formato?).");
    }

    /// Parsea un valor de tasa en formato español ("40,916", "40.916" o
    /// "40916"): acepta coma como separador decimal y también punto
    /// americano. Falso para texto vacío/ basura.
    internal static bool TryParseTasa(string? texto, out decimal tasa)
    {
        tasa = default;
        if (string.IsNullOrWhiteSpace(texto)) return false;

        // Colapsa cualquier espacio (NBSP, fino, ideográfico) a un espacio
        // plano, que la validación posterior rechaza.
        string trim = NormalizarTexto(texto);
        // Rejects very long input before the regex runs.
        if (trim.Length > 128) return false;

        // Con coma: coma decimal y puntos de miles opcionales en grupos de
        // tres (ej. "1.045,20"). Sin coma: entero o punto decimal.
        string patron = trim.Contains(',')
            ? @"^(?:[0-9]+|[0-9]{1,3}(?:\.[0-9]{3})+),[0-9]+$"
            : @"^[0-9]+(?:\.[0-9]+)?$";

        bool formatOk = System.Text.RegularExpressions.Regex.IsMatch(
            trim,
            patron,
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!formatOk) return false;

        // Normaliza a formato InvariantCulture, descarta cero absoluto.
        string toParse = trim.Contains(',') ? trim.Replace(".", string.Empty).Replace(',', '.') : trim;
        // Only AllowDecimalPoint is allowed, so signs, exponents and whitespace fail; zero is
        // rejected even when the text is well formed.
        if (decimal.TryParse(toParse, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out tasa)
            && tasa > 0m)
            return true;

        tasa = default;
        return false;
    }

    private static string NormalizarTexto(string? texto)
    {
        // Splitting on null uses every whitespace char as separator, so runs of spaces, tabs or
        // NBSP collapse into a single space and the ends are trimmed.
        string[] partes = (texto ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", partes);
    }
}

/// Fuente, monedas y vigencia efectiva de una cotización de cambio local.
public sealed class CotizacionCambio
{
    public decimal TasaVenta { get; init; }
    public DateTime FechaSolicitada { get; init; }
    public DateTime? FechaEfectiva { get; init; }
    public DateTime ConsultadoUtc { get; init; }
    public string Fuente { get; init; } = string.Empty;
    public string MonedaOrigen { get; init; } = string.Empty;
    public string MonedaDestino { get; init; } = string.Empty;
    public string Detalle { get; init; } = string.Empty;
}

public static class ExchangeService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly HttpClient _brouHttp = CreateBrouHttpClient();
    // Rango de tasas plausibles (límites excluidos).
    internal const decimal TasaMinimaPlausible = 1m;
    internal const decimal TasaMaximaPlausible = 1000000m;

    private static HttpClient CreateBrouHttpClient()
    {
        // A dedicated handler is used so the TLS setting applies only to BROU requests, not to the
        // shared client.
        var handler = new HttpClientHandler
        {
            // El endpoint del BROU se consulta forzando TLS 1.2.
            SslProtocols = SslProtocols.Tls12
        };

        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    /// Día de negocio según la hora de Argentina, no la fecha UTC.
    private static DateTime FechaNegocioActual => ArgentinaTimeHelper.Now.Date;
    internal const string FuenteBna = "BNA";
    internal const string FuenteBrou = "BROU";
    internal const string MonedaUsd = "USD";
    internal const string MonedaArs = "ARS";
    internal const string MonedaUyu = "UYU";

    private const string BnaDollarCurrencyId = "55";

    internal const int MaxIntentosBna = 10;

    /// Vigencia de una cotización vigente en caché: el dólar se reconsulta al
    /// expirar en vez de quedarse con el primer valor leído.
    internal static readonly TimeSpan VigenciaCotizacionVigente = TimeSpan.FromMinutes(10);

    private sealed class EntradaCache
    {
        public decimal Tasa { get; init; }
        public DateTime ConsultadaUtc { get; init; }
        public bool Inmutable { get; init; }
    }

    /// Caché por (país, fuente, monedas, fecha). La fuente depende del país
    /// del cliente: BNA (histórico) en Argentina, BROU (cotización vigente en
    /// vivo) en Uruguay. Sin fallback a otro país: si la fuente no responde,
    /// se propaga el error.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, EntradaCache> _cache = new();

    public static async Task<decimal> ObtenerVentaLocalAsync(DateTime fecha, CancellationToken cancellationToken = default)
        => (await ObtenerCotizacionVentaLocalAsync(fecha, cancellationToken)).TasaVenta;

    public static async Task<CotizacionCambio> ObtenerCotizacionVentaLocalAsync(
        DateTime fecha, CancellationToken cancellationToken = default)
    {
        // Only "UY" selects BROU; every other country code goes to BNA.
        var cotizacion = BusinessRegion.RequireCountryCode() == "UY"
            ? await ObtenerVentaBrouAsync(fecha, cancellationToken)
            : await ObtenerVentaBnaDetalleAsync(fecha, cancellationToken);
        // Validated after both the cached and the freshly fetched paths, so a bad cache entry is
        // also caught.
        ValidarCotizacion(cotizacion);
        return cotizacion;
    }

    /// Proveedor BNA del país Argentina: venta billete en último día hábil
    /// publicado (con fallback retroactivo de días hábiles).
    public static async Task<decimal> ObtenerVentaBnaAsync(DateTime fecha, CancellationToken cancellationToken = default)
        => (await ObtenerVentaBnaDetalleAsync(fecha, cancellationToken)).TasaVenta;

    /// Busca retroactivamente hacia días anteriores si no hay publicación para la
    /// fecha exacta (BNA publica un último día hábil a la vez), hasta
    /// MaxIntentosBna días. El detalle expone la fecha efectiva publicada usada.
    internal static async Task<CotizacionCambio> ObtenerVentaBnaDetalleAsync(DateTime fecha, CancellationToken cancellationToken)
    {
        // The search starts on the weekday strictly before the requested date, never on the date
        // itself. Example: a Monday request starts on the previous Friday.
        var fechaDolar = GetUltimoDiaHabilAnterior(fecha);
        // Each failed attempt moves back one more weekday, so at most MaxIntentosBna weekdays are
        // tried; holidays are not skipped, so they use up attempts.
        for (int intento = 0; intento < MaxIntentosBna; intento++)
        {
            if (TryGetCached(FuenteBna, MonedaUsd, MonedaArs, fechaDolar, out decimal cachedTasa, out DateTime cachedConsultada))
                return CrearCotizacion(FuenteBna, MonedaUsd, MonedaArs, cachedTasa, fecha, fechaDolar,
                    "Dólar BNA venta", cachedConsultada);

            try
            {
                var consultadaUtc = DateTime.UtcNow;
                var tasa = SaleAmountsHelper.NormalizeSaleRate(
                    await ObtenerParaFecha(fechaDolar, cancellationToken));
                // Publicaciones de días pasados son inmutables; una del día de
                // negocio puede corregirse, así que se reconsulta pasada la
                // vigencia.
                GuardarEnCache(FuenteBna, MonedaUsd, MonedaArs, fechaDolar, tasa,
                    consultadaUtc, inmutable: fechaDolar.Date < FechaNegocioActual);
                return CrearCotizacion(FuenteBna, MonedaUsd, MonedaArs, tasa, fecha, fechaDolar,
                    "Dólar BNA venta", consultadaUtc);
            }
            catch (System.InvalidOperationException)
            {
                // Fecha no encontrada, intentar día anterior
                fechaDolar = GetUltimoDiaHabilAnterior(fechaDolar);
            }
        }

        throw new InvalidOperationException(
            $"No se encontró cotización en los últimos {MaxIntentosBna} días hábiles antes de {fecha:dd/MM/yyyy}.");
    }

    /// Proveedor BROU del país Uruguay: venta billete (venta tradicional) de
    /// la cotización vigente. El BROU publica SOLO la cotización vigente en
    /// vivo, así que la fecha solicitada es únicamente la venta del mismo día
    /// de negocio: nada de fallback retroactivo de días hábiles (una
    /// cotización de otro día se reutilizaría como si fuera de la fecha del
    /// recibo).
    internal static async Task<CotizacionCambio> ObtenerVentaBrouAsync(DateTime fecha, CancellationToken cancellationToken)
    {
        var hoy = FechaNegocioActual;
        if (fecha.Date > hoy)
            throw new InvalidOperationException(
                "No se puede usar la cotización vigente del BROU para una fecha futura.");
        // Only the business day itself, or on a weekend the preceding Friday, is accepted:
        // anything older would reuse the live rate for a past receipt. Example: on a Sunday, a
        // Friday date passes and a Thursday date throws.
        if (fecha.Date < GetUltimoDiaHabilEnOAntes(hoy))
            throw new InvalidOperationException(
                $"El BROU publica únicamente la cotización vigente: no hay cotización histórica para {fecha:dd/MM/yyyy} y no se reutiliza la de otro día.");

        if (TryGetCached(FuenteBrou, MonedaUsd, MonedaUyu, fecha, out decimal cachedTasa, out DateTime cachedConsultada))
            return CrearCotizacion(FuenteBrou, MonedaUsd, MonedaUyu, cachedTasa, fecha, null,
                "Dólar BROU venta tradicional", cachedConsultada);

        var consultadaUtc = DateTime.UtcNow;
        var html = await _brouHttp.GetStringAsync(ExchangeProviderBrou.UrlCotizaciones, cancellationToken);
        var tasa = SaleAmountsHelper.NormalizeSaleRate(ExchangeProviderBrou.ParseVentaDolarTradicionalHtml(html));
        // BROU entries are never immutable, because the live rate can change during the day; they
        // expire after VigenciaCotizacionVigente.
        GuardarEnCache(FuenteBrou, MonedaUsd, MonedaUyu, fecha, tasa, consultadaUtc, inmutable: false);
        return CrearCotizacion(FuenteBrou, MonedaUsd, MonedaUyu, tasa, fecha, null,
            "Dólar BROU venta tradicional", consultadaUtc);
    }

    private static CotizacionCambio CrearCotizacion(
        string fuente, string origen, string destino, decimal tasa,
        DateTime solicitada, DateTime? efectiva, string detalle, DateTime consultadaUtc)
        => new()
        {
            Fuente = fuente,
            MonedaOrigen = origen,
            MonedaDestino = destino,
            TasaVenta = SaleAmountsHelper.NormalizeSaleRate(tasa),
            FechaSolicitada = solicitada,
            FechaEfectiva = efectiva,
            ConsultadoUtc = consultadaUtc,
            Detalle = detalle,
        };

    internal static void ValidarCotizacion(CotizacionCambio cotizacion)
    {
        ArgumentNullException.ThrowIfNull(cotizacion);
        if (cotizacion.Fuente is not (FuenteBna or FuenteBrou))
            throw new InvalidOperationException(
                $"La cotización proviene de una fuente no admitida: '{cotizacion.Fuente}'.");
        if (!string.Equals(cotizacion.MonedaOrigen, MonedaUsd, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"La cotización de {cotizacion.Fuente} no es del dólar: '{cotizacion.MonedaOrigen}'.");

        // The expected target currency follows from the source: BNA quotes in ARS and BROU in UYU.
        string monedaDestino = cotizacion.Fuente == FuenteBna ? MonedaArs : MonedaUyu;
        if (!string.Equals(cotizacion.MonedaDestino, monedaDestino, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"La cotización de {cotizacion.Fuente} no corresponde a {monedaDestino}.");
        // Both limits are exclusive: exactly 1 or exactly 1000000 is rejected.
        if (cotizacion.TasaVenta <= TasaMinimaPlausible || cotizacion.TasaVenta >= TasaMaximaPlausible)
            throw new InvalidOperationException(
                $"La cotización de {cotizacion.Fuente} no es una tasa válida: {cotizacion.TasaVenta}.");
        // The rate must already be normalized; a value that changes when normalized again fails
        // here instead of being silently stored.
        if (SaleAmountsHelper.NormalizeSaleRate(cotizacion.TasaVenta) != cotizacion.TasaVenta)
            throw new InvalidOperationException(
                $"La cotización de {cotizacion.Fuente} no tiene la precisión persistible de 2 decimales.");
    }

    private static string BuildCacheKey(
        string fuente, string origen, string destino, DateTime fecha)
    {
        // El prefijo de país evita servir la tasa de un país cacheada para el
        // otro (BNA es Argentina).
        string pais = fuente == FuenteBna ? "AR" : "UY";
        // The date is formatted without time, so any time of day on one date maps to the same
        // entry.
        return $"{pais}|{fuente}|{origen}>{destino}|{fecha:yyyy-MM-dd}";
    }

    private static bool TryGetCached(
        string fuente, string origen, string destino, DateTime fecha,
        out decimal tasa, out DateTime consultadaUtc)
    {
        string key = BuildCacheKey(fuente, origen, destino, fecha);
        if (_cache.TryGetValue(key, out var entrada))
        {
            // Immutable entries never expire; the rest are served only while younger than the
            // validity window and are removed once stale, so the caller refetches.
            if (entrada.Inmutable || DateTime.UtcNow - entrada.ConsultadaUtc < VigenciaCotizacionVigente)
            {
                tasa = entrada.Tasa;
                consultadaUtc = entrada.ConsultadaUtc;
                return true;
            }
            _cache.TryRemove(key, out _);
        }
        tasa = default;
        consultadaUtc = default;
        return false;
    }

    private static void GuardarEnCache(
        string fuente, string origen, string destino, DateTime fecha,
        decimal tasa, DateTime consultadaUtc, bool inmutable)
        => _cache[BuildCacheKey(fuente, origen, destino, fecha)] = new EntradaCache
        {
            Tasa = tasa,
            ConsultadaUtc = consultadaUtc,
            Inmutable = inmutable
        };

    /// Última cotización de venta del dólar "Billete" BNA para la fecha dada.
    /// Lanza si no encuentra — el caller NO debe inventar valor.
    private static async Task<decimal> ObtenerParaFecha(DateTime fechaNegocio, CancellationToken cancellationToken)
    {
        var html = await _http.GetStringAsync(BuildHistoricoUrl(fechaNegocio), cancellationToken);
        return ParseVentaBnaHtml(html, fechaNegocio);
    }

    internal static string BuildHistoricoUrl(DateTime fechaNegocio)
    {
        // The date is escaped because the slashes in dd/MM/yyyy must not break the query string.
        string fechaBnaUrl = Uri.EscapeDataString(fechaNegocio.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        return "https://www.bna.com.ar/Cotizador/HistoricoPrincipales" +
               $"?id=monedas&fecha={fechaBnaUrl}&idMoneda={BnaDollarCurrencyId}";
    }

    internal static decimal ParseVentaBnaHtml(string html, DateTime fechaNegocio)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);

        var filas = doc.DocumentNode
            .SelectNodes("//table[contains(concat(' ', normalize-space(@class), ' '), ' cotizador ')]//tbody//tr | //div[@id='tablaDolar']//tbody//tr")
            ?? throw new InvalidOperationException("No encontré filas en la tabla de cotizaciones.");

        foreach (var fila in filas)
        {
            // The date is read from the last cell of each row; rows without a parseable date are
            // skipped rather than treated as an error.
            var fechaNodo = fila.SelectSingleNode("td[last()]");
            if (fechaNodo == null) continue;

            if (!DateTime.TryParseExact(
                    fechaNodo.InnerText.Trim(),
                    new[] { "d/M/yyyy", "dd/MM/yyyy" },
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out DateTime fechaFila))
                continue;

            if (fechaFila.Date != fechaNegocio.Date) continue;

            var valorNodo = fila.SelectNodes("td[contains(concat(' ', normalize-space(@class), ' '), ' dest ')]")
                ?? throw new InvalidOperationException("Formato inesperado de la tabla de cotizaciones.");
            if (valorNodo.Count < 2)
                throw new InvalidOperationException("Formato inesperado de la tabla de cotizaciones.");

            // Feat qa3-6: BNA también puede publicar comas decimales.
            string venta = valorNodo[1].InnerText.Trim();
            // The decimal-comma parse is tried first, then the invariant parse; the flexible parse
            // is only the fallback when both fail.
            if (!ExchangeProviderBrou.TryParseTasa(venta, out decimal parsedSale)
                && !decimal.TryParse(venta, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedSale)
                && !NumberParsingHelper.TryParseDecimalFlexible(venta, out parsedSale))
                throw new InvalidOperationException($"No pude parsear la cotización de venta: {venta}");

            // Rounded to 4 decimals here; the caller normalizes again before the value is cached.
            return decimal.Round(parsedSale, 4, MidpointRounding.AwayFromZero);
        }

        throw new InvalidOperationException($"No se encontró cotización para {fechaNegocio:dd/MM/yyyy}");
    }

    /// Cálculo puro del último día hábil estrictamente anterior a la fecha
    /// de negocio provista (no la fecha operativa local): fin de semana
    /// saltado, sin feriados nacionales.
    private static DateTime GetUltimoDiaHabilAnterior(DateTime fecha)
    {
        DateTime dia = fecha.AddDays(-1);
        // Only weekends are skipped; weekday holidays count as business days.
        while (dia.DayOfWeek == DayOfWeek.Saturday || dia.DayOfWeek == DayOfWeek.Sunday)
            dia = dia.AddDays(-1);
        return dia;
    }

    /// Último día hábil en o antes de la fecha de negocio (la fecha misma
    /// cuenta si es hábil). qa3-6: días no hábiles piden la cotización del
    /// último hábil (sáb→vie, dom→vie) porque el BROU publica solo hábiles.
    private static DateTime GetUltimoDiaHabilEnOAntes(DateTime fecha)
    {
        // Unlike GetUltimoDiaHabilAnterior, a weekday returns itself.
        DateTime dia = fecha.Date;
        while (dia.DayOfWeek == DayOfWeek.Saturday || dia.DayOfWeek == DayOfWeek.Sunday)
            dia = dia.AddDays(-1);
        return dia;
    }
}
