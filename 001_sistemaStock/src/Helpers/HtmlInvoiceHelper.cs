/*
 * Turns a sale's payment data into an HTML-encoded label and value for an invoice. It tries the
 * structured `PagosDetalle` list first, then payment text read as JSON, then the raw text, and
 * removes duplicate entries along the way. The JSON path goes through several steps in order: it
 * unwraps a quoted string, tries typed deserialization, retries after swapping single quotes, and
 * finally reads the JSON DOM element by element. The file also flags surety-insurance item lines,
 * checks whether a candidate browser binary path points to an existing file, and holds a
 * stylesheet of layout overrides for an A4 page.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Globalization;
using System.Linq;
using System.Web;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public static partial class HtmlInvoiceHelper
    {
        /// <summary>
        /// Línea de seguro de caución: no es un producto, se factura aparte del detalle de items.
        /// </summary>
        private static bool IsItemSeguroCaucion(VentaItem it)
        {
            // `??` picks `Descripcion` whenever it is non-null, even if empty, so `Articulo` is
            // read only when `Descripcion` is null; a null item yields null and the method returns
            // false.
            var texto = it?.Descripcion ?? it?.Articulo;
            // Both the accented and unaccented spellings match case-insensitively, so "Seguro de
            // CAUCION" counts as a surety line.
            return texto != null
                && (texto.Contains("caución", StringComparison.OrdinalIgnoreCase)
                    || texto.Contains("caucion", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Un candidato sirve si, sin espacios ni comillas alrededor, apunta a un archivo existente;
        /// devuelve su ruta completa.
        /// </summary>
        private static bool TryResolveChromeBinaryCandidate(string? candidate, out string? chromeBinary)
        {
            // The out value is cleared first so every false return leaves it null.
            chromeBinary = null;
            // Whitespace is trimmed before the quotes, so input like `  "chrome.exe" ` reduces to
            // chrome.exe.
            var ruta = candidate?.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(ruta))
                return false;
            try
            {
                if (!System.IO.File.Exists(ruta))
                    return false;
                // A relative candidate is resolved against the current directory, so callers get
                // an absolute path.
                chromeBinary = System.IO.Path.GetFullPath(ruta);
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
            {
                return false;
            }
        }

        private const string LegacyChromeDriverVersion = "109.0.5414.74";
        /// <summary>
        /// Every rule is `!important` so it wins over the page's own styles. It pins the page to
        /// 750x1122 px and lays out the header, body and footer with `-webkit-box`, floats and
        /// table display. It also resets `grid-column`, `grid-row` and `justify-self` so the
        /// customer block no longer depends on grid placement.
        /// </summary>
        private const string EstilosCompatibilidadNRecoA4 = @".nf-page {
    display: -webkit-box !important;
    -webkit-box-orient: vertical !important;
    width: 750px !important;
    height: 1122px !important;
    min-height: 1122px !important;
}
.nf-header-wrapper { position: relative !important; }
.nf-stamp {
    position: relative !important;
    left: auto !important;
    top: auto !important;
    transform: none !important;
    display: block !important;
    width: 190px !important;
    margin: 0 auto 10px !important;
    text-align: center !important;
}
.nf-stamp-x {
    display: block !important;
    width: 48px !important;
    height: 48px !important;
    line-height: 48px !important;
    margin: 0 auto !important;
}
.nf-stamp-text {
    display: block !important;
    max-width: none !important;
    font-size: 9px !important;
    letter-spacing: 0 !important;
}
.nf-header-left, .nf-header-right, .nf-logo { display: block !important; }
.nf-header-row td:first-child, .nf-header-row td:last-child {
    padding-left: 14px !important;
    padding-right: 14px !important;
}
.nf-header-right { text-align: right !important; }
.nf-header-right .nf-document-title {
    width: auto !important;
    max-width: 100% !important;
    margin-bottom: 6px !important;
}
.nf-header-right p { margin: 3px 0 !important; }
.nf-logo { max-width: 100% !important; overflow: hidden !important; }
.nf-business-name { font-size: 18px !important; letter-spacing: 0.4px !important; }
.nf-body {
    display: -webkit-box !important;
    -webkit-box-orient: vertical !important;
    -webkit-box-flex: 1 !important;
}
.nf-body > .nf-customer, .nf-body > .nf-items-wrapper { margin-bottom: 16px !important; }
.nf-customer { display: block !important; overflow: hidden !important; }
.nf-customer .nf-grid-left {
    display: block !important;
    float: left !important;
    clear: left !important;
    width: 48% !important;
    grid-column: auto !important;
    grid-row: auto !important;
    justify-self: auto !important;
}
.nf-customer .nf-grid-right {
    display: block !important;
    float: right !important;
    clear: right !important;
    width: 48% !important;
    grid-column: auto !important;
    grid-row: auto !important;
    justify-self: auto !important;
}
.nf-customer .nf-customer-address { display: block !important; clear: both !important; width: 100% !important; }
.nf-footer {
    display: -webkit-box !important;
    -webkit-box-orient: vertical !important;
    -webkit-box-flex: 1 !important;
    -webkit-box-pack: end !important;
}
.nf-summary { display: block !important; }
.nf-summary-row, .nf-summary-total { display: table !important; width: 100% !important; }
.nf-summary-row > span, .nf-summary-total > span { display: table-cell !important; }
.nf-summary-row > span:last-child, .nf-summary-total > span:last-child { text-align: right !important; white-space: nowrap !important; }
.nf-signature { display: block !important; overflow: hidden !important; }
.nf-signature div { display: block !important; float: left !important; width: 46% !important; }
.nf-signature div:last-child { float: right !important; }
.nf-generated { clear: both !important; }
.nf-barcode { display: block !important; text-align: center !important; }
.nf-barcode img { display: block !important; margin: 0 auto 6px !important; }";
        /// <summary>
        /// Returns a label and a value that is already HTML-encoded. When more than one method
        /// survives de-duplication, the label switches to the plural form.
        /// </summary>
        private static (string Label, string Valor) ConstruirMetodoPagoHtml(IConfirmarVentaData datos, string monedaDisplay)
        {
            var metodos = new List<string>();
            // Keys are compared ignoring case, so one method with the same amount and flag is
            // listed only once across both sources below.
            var control = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Null entries and entries without a method are dropped. A negative amount becomes 0
            // with `TieneMonto` false, so it prints as the bare method name.
            var detalles = (datos.PagosDetalle ?? Enumerable.Empty<PagoDetalle>())
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Metodo))
                .Select(p => new MetodoPagoResumenHtml(
                    p.Metodo.Trim(),
                    Math.Max(0, p.Monto),
                    p.Monto > 0))
                .ToList();

            if (detalles != null && detalles.Count > 0)
            {
                foreach (var detalle in detalles)
                {
                    if (string.IsNullOrWhiteSpace(detalle.Metodo))
                        continue;

                    // Example: method "Efectivo" with amount 1500 gives "Efectivo: " plus the
                    // formatted amount, while amount 0 gives just "Efectivo".
                    var descripcion = detalle.TieneMonto && detalle.Monto > 0
                        ? $"{detalle.Metodo}: {CurrencyFormatter.Format(detalle.Monto, monedaDisplay)}"
                        : detalle.Metodo;

                    // The amount is part of the key, so "Efectivo" paid twice with different
                    // amounts yields two entries; "Efectivo" and "EFECTIVO" with equal amounts
                    // yield one.
                    var clave = $"{detalle.Metodo}|{detalle.Monto}|{detalle.TieneMonto}";
                    if (control.Add(clave) && !string.IsNullOrWhiteSpace(descripcion))
                        metodos.Add(descripcion);
                }
            }

            // The text field is parsed as JSON only when the structured list produced nothing.
            if (metodos.Count == 0 && TryParseMetodosPago(datos.MetodoPago, out var parseados) && parseados.Count > 0)
            {
                foreach (var detalle in parseados)
                {
                    if (string.IsNullOrWhiteSpace(detalle.Metodo))
                        continue;

                    var descripcion = detalle.TieneMonto && detalle.Monto > 0
                        ? $"{detalle.Metodo}: {CurrencyFormatter.Format(detalle.Monto, monedaDisplay)}"
                        : detalle.Metodo;

                    var clave = $"{detalle.Metodo}|{detalle.Monto}|{detalle.TieneMonto}";
                    if (control.Add(clave) && !string.IsNullOrWhiteSpace(descripcion))
                        metodos.Add(descripcion);
                }
            }

            if (metodos.Count == 0)
            {
                // Last resort: the raw text is shown as is, or a fixed placeholder when it is
                // blank.
                var textoPlano = datos.MetodoPago?.Trim() ?? string.Empty;
                if (textoPlano.Length == 0)
                    textoPlano = "Sin información registrada.";

                return ("Método de pago: ", HttpUtility.HtmlEncode(textoPlano));
            }

            var etiqueta = metodos.Count > 1 ? "Métodos de pago: " : "Método de pago: ";
            // Each description is encoded on its own before joining, so the " • " separator
            // reaches the HTML as literal markup.
            var valor = string.Join(" • ", metodos.Select(HttpUtility.HtmlEncode));
            return (etiqueta, valor);
        }

        /// <summary>
        /// Returns true only with at least one payment that has a method. Text that does not start
        /// with `[` or `{` after unwrapping is rejected before any JSON parsing.
        /// </summary>
        private static bool TryParseMetodosPago(string metodoPagoTexto, out List<MetodoPagoResumenHtml> pagos)
        {
            pagos = new List<MetodoPagoResumenHtml>();

            if (string.IsNullOrWhiteSpace(metodoPagoTexto))
                return false;

            var textoNormalizado = metodoPagoTexto.Trim();
            if (textoNormalizado.Length == 0)
                return false;

            var jsonPotencial = UnwrapJsonContainer(textoNormalizado);
            if (jsonPotencial.Length == 0 || (jsonPotencial[0] != '[' && jsonPotencial[0] != '{'))
                return false;

            // Typed deserialization is tried first; a failure here is not final.
            if (TryDeserializePagos(jsonPotencial, out pagos) && pagos.Count > 0)
                return true;

            // The sanitizer returns the same instance when it changes nothing, so the second typed
            // attempt runs only after the quotes were actually rewritten.
            var sanitizado = SanitizeMetodoPagoJson(jsonPotencial);
            if (!ReferenceEquals(jsonPotencial, sanitizado) &&
                TryDeserializePagos(sanitizado, out pagos) && pagos.Count > 0)
            {
                return true;
            }

            try
            {
                // The DOM fallback parses the unsanitized text and tolerates trailing commas, such
                // as `[{"Metodo":"Tarjeta"},]`.
                using var documento = JsonDocument.Parse(jsonPotencial, new JsonDocumentOptions
                {
                    AllowTrailingCommas = true
                });

                switch (documento.RootElement.ValueKind)
                {
                    case JsonValueKind.Array:
                        // Array elements that yield no method are skipped, not treated as errors;
                        // the array succeeds if at least one element parses.
                        foreach (var elemento in documento.RootElement.EnumerateArray())
                        {
                            if (TryParsePago(elemento, out var pago))
                                pagos.Add(pago);
                        }

                        if (pagos.Count > 0)
                            return true;
                        break;

                    case JsonValueKind.Object:
                        // A single object root yields a one-entry list. Any other root kind, such
                        // as a string or number, falls through to false.
                        if (TryParsePago(documento.RootElement, out var pagoUnico))
                        {
                            pagos.Add(pagoUnico);
                            return true;
                        }
                        break;
                }
            }
            catch
            {
                // Ignorar y continuar con fallback
            }

            // Reached when JSON parsing threw or no element held a usable method.
            return false;
        }

        /// <summary>
        /// Handles JSON that was stored as a string literal. For example, the text
        /// `"[{\"Metodo\":\"Efectivo\"}]"` becomes `[{"Metodo":"Efectivo"}]`; text without
        /// enclosing quotes is returned unchanged.
        /// </summary>
        private static string UnwrapJsonContainer(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return string.Empty;

            var resultado = json;

            // The length check keeps a lone `"` from being treated as both opening and closing
            // quote.
            if (resultado.Length >= 2 && resultado[0] == '"' && resultado[^1] == '"')
            {
                try
                {
                    // Deserializing as a JSON string decodes escapes such as `\"` into plain
                    // quotes.
                    var deserializado = JsonSerializer.Deserialize<string>(resultado);
                    if (!string.IsNullOrWhiteSpace(deserializado))
                    {
                        resultado = deserializado!.Trim();
                    }
                    else
                    {
                        // When the decoded string is blank, the outer quotes are stripped by hand
                        // instead, so `"   "` becomes empty and the caller rejects it.
                        resultado = resultado.Substring(1, resultado.Length - 2).Trim();
                    }
                }
                catch
                {
                    // Escapes that are not valid JSON make deserialization throw; in that case
                    // only the outer quotes are removed and the inner text is kept raw.
                    resultado = resultado.Substring(1, resultado.Length - 2).Trim();
                }
            }

            return resultado;
        }

        /// <summary>
        /// Rewrites quotes only when the text has single quotes and no double quotes at all, for
        /// example `{'Metodo':'Efectivo'}` becomes `{"Metodo":"Efectivo"}`. Text with mixed quoting
        /// is returned untouched. An apostrophe inside a value is rewritten too.
        /// </summary>
        private static string SanitizeMetodoPagoJson(string json)
        {
            if (string.IsNullOrEmpty(json))
                return json;

            var contieneComillasDobles = json.Contains('"');
            var contieneComillasSimples = json.Contains('\'');

            if (!contieneComillasDobles && contieneComillasSimples)
                return json.Replace('\'', '"');

            return json;
        }

        /// <summary>
        /// Tries a list of payments first, then a single payment; any exception ends with false and
        /// an empty list.
        /// </summary>
        private static bool TryDeserializePagos(string json, out List<MetodoPagoResumenHtml> pagos)
        {
            pagos = new List<MetodoPagoResumenHtml>();

            try
            {
                var lista = JsonSerializer.Deserialize<List<PagoDetalle>>(json, MetodoPagoJsonOptions);
                if (lista != null && lista.Any())
                {
                    // Entries with no method are dropped, and amounts are clamped and flagged the
                    // same way as in the structured path.
                    pagos = lista
                        .Where(p => !string.IsNullOrWhiteSpace(p.Metodo))
                        .Select(p => new MetodoPagoResumenHtml(
                            p.Metodo.Trim(),
                            Math.Max(0, p.Monto),
                            p.Monto > 0))
                        .ToList();

                    if (pagos.Count > 0)
                        return true;
                }

                var pago = JsonSerializer.Deserialize<PagoDetalle>(json, MetodoPagoJsonOptions);
                if (pago != null && !string.IsNullOrWhiteSpace(pago.Metodo))
                {
                    pagos = new List<MetodoPagoResumenHtml>
                    {
                        new(pago.Metodo.Trim(), Math.Max(0, pago.Monto), pago.Monto > 0)
                    };
                    return true;
                }
            }
            catch
            {
                // Si falla, lo manejamos con DOM manual
            }

            return false;
        }

        private static bool TryParsePago(JsonElement element, out MetodoPagoResumenHtml pago)
        {
            // `JsonElement` property lookup is case-sensitive, so these exact spellings are tried
            // in order. `Descripcion` is used only when neither spelling of the method property
            // holds a string.
            var metodo = GetStringProperty(element, "Metodo") ??
                         GetStringProperty(element, "metodo") ??
                         GetStringProperty(element, "Descripcion") ??
                         string.Empty;

            metodo = metodo.Trim();

            // An element with no usable method text is rejected as a whole, even if it carries an
            // amount.
            if (string.IsNullOrWhiteSpace(metodo))
            {
                pago = default;
                return false;
            }

            decimal monto = 0;
            var tieneMonto = false;

            // An amount that is missing, null or boolean leaves the amount at 0 with no flag, but
            // the payment is still accepted.
            if (TryGetJsonProperty(element, "Monto", out var montoElement) ||
                TryGetJsonProperty(element, "monto", out montoElement))
            {
                switch (montoElement.ValueKind)
                {
                    case JsonValueKind.Number:
                        // A number outside the decimal range fails `TryGetDecimal` and is treated
                        // as having no amount.
                        if (montoElement.TryGetDecimal(out var montoDirecto))
                        {
                            monto = montoDirecto;
                            tieneMonto = true;
                        }
                        break;

                    case JsonValueKind.String:
                        var montoTexto = montoElement.GetString();
                        if (!string.IsNullOrWhiteSpace(montoTexto))
                        {
                            // Invariant culture is tried first, so "1,234.50" reads as 1234.50.
                            // Only when that fails is CulturaArgentina tried, which lets a value
                            // such as "1.234,50" still be read. Text with a comma but no dot, such
                            // as "1234,50", goes straight to CulturaArgentina.
                            var soloComaDecimal = montoTexto.Contains(',') && !montoTexto.Contains('.');
                            if (!soloComaDecimal && decimal.TryParse(montoTexto, NumberStyles.Any, CultureInfo.InvariantCulture, out var montoInv))
                            {
                                monto = montoInv;
                                tieneMonto = true;
                            }
                            else
                            {
                                if (decimal.TryParse(montoTexto, NumberStyles.Any, CulturaArgentina, out var montoAr))
                                {
                                    monto = montoAr;
                                    tieneMonto = true;
                                }
                            }
                        }
                        break;
                }
            }

            // A negative amount, for example "-50", is stored as 0 with the flag false, so it
            // prints as the bare method name.
            pago = new MetodoPagoResumenHtml(metodo, Math.Max(0, monto), tieneMonto && monto > 0);
            return true;
        }

        private static bool TryGetJsonProperty(JsonElement element, string propertyName, out JsonElement value)
        {
            // The kind check comes first because `TryGetProperty` throws on elements that are not
            // objects, such as array items that are plain strings.
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out value))
                return true;

            value = default;
            return false;
        }

        private static string? GetStringProperty(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object)
                return null;

            // Only string values count; a numeric or boolean property is treated as absent, so the
            // caller moves on to the next name.
            if (element.TryGetProperty(propertyName, out var propiedad) && propiedad.ValueKind == JsonValueKind.String)
                return propiedad.GetString();

            return null;
        }
    }
}
