/*
 * Reads the payment-method text saved with a sale into a list of PagoDetalle entries. Parse
 * unwraps a value stored as a JSON string literal, then tries typed deserialization. If that
 * fails, it retries after turning single quotes into double quotes, and finally walks the original
 * text with JsonDocument. Every path trims the method name, drops entries whose name is blank and
 * raises negative amounts to zero. Parse contains every parsing exception and returns an empty
 * list when nothing can be read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Parseo único del JSON de <c>Ventas.MetodoPago</c>.
/// </summary>
internal static class MetodoPagoParser
{
    /// <summary>
    /// A new list is returned on every call. It is empty for null, blank or plain non-JSON text
    /// such as "Efectivo".
    /// </summary>
    public static IReadOnlyList<PagoDetalle> Parse(string? metodoPagoTexto)
    {
        var pagos = new List<PagoDetalle>();
        if (string.IsNullOrWhiteSpace(metodoPagoTexto))
            return pagos;

        // Handles values stored twice encoded, such as "\"[{...}]\"".
        var texto = UnwrapJsonContainer(metodoPagoTexto.Trim());
        if (texto.Length == 0 || (texto[0] != '[' && texto[0] != '{'))
            return pagos;

        if (TryDeserialize(texto, pagos))
            return pagos;

        var textoSanitizado = SanitizeMetodoPagoJson(texto);
        // SanitizeMetodoPagoJson returns the same instance when it changes nothing, so the
        // reference check limits the retry to text that was actually rewritten.
        if (!ReferenceEquals(texto, textoSanitizado) && TryDeserialize(textoSanitizado, pagos))
            return pagos;

        // The fallback parses the unsanitized text.
        TryParseDocument(texto, pagos);
        return pagos;
    }

    private static bool TryDeserialize(string json, List<PagoDetalle> destino)
    {
        try
        {
            // The text is tried first as a list, then as a single object. An exception at either
            // step goes to the catch block and returns false.
            var lista = JsonSerializer.Deserialize<List<PagoDetalle>>(json, JsonOptions);
            if (lista != null && lista.Count > 0)
            {
                foreach (var raw in lista)
                {
                    if (TryNormalize(raw, out var pago))
                        destino.Add(pago!);
                }

                if (destino.Count > 0)
                    return true;
            }

            var unico = JsonSerializer.Deserialize<PagoDetalle>(json, JsonOptions);
            if (unico != null && TryNormalize(unico, out var simple))
            {
                destino.Add(simple!);
                return true;
            }
        }
        catch
        {
            // Se reintenta con el JSON saneado o mediante JsonDocument.
        }

        return false;
    }

    private static void TryParseDocument(string json, List<PagoDetalle> destino)
    {
        try
        {
            using var documento = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true
            });

            var root = documento.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in root.EnumerateArray())
                {
                    if (TryParsePago(element, out var pago))
                        destino.Add(pago!);
                }
                return;
            }

            if (root.ValueKind == JsonValueKind.Object && TryParsePago(root, out var unico))
                destino.Add(unico!);
        }
        catch
        {
            // Datos legacy sin JSON válido: sin métodos estructurados.
        }
    }

    private static bool TryParsePago(JsonElement element, out PagoDetalle? pago)
    {
        // JsonElement property lookup is case-sensitive, so both spellings are tried, with
        // "Descripcion" as the last option. Numbers and booleans become text, with true read as
        // "Sí".
        var metodo = TryGetString(element, "Metodo") ?? TryGetString(element, "metodo")
            ?? TryGetString(element, "Descripcion") ?? string.Empty;
        metodo = metodo.Trim();
        if (string.IsNullOrWhiteSpace(metodo))
        {
            pago = null;
            return false;
        }

        // An entry whose amount is missing or unreadable is still kept, with 0. For example,
        // {"Metodo":"Tarjeta","Monto":"abc"} gives Tarjeta with 0.
        decimal monto = 0;
        bool montoDisponible = false;
        if (TryGetProperty(element, "Monto", out var montoElement)
            || TryGetProperty(element, "monto", out montoElement))
        {
            switch (montoElement.ValueKind)
            {
                case JsonValueKind.Number when montoElement.TryGetDecimal(out var numero):
                    monto = numero;
                    montoDisponible = true;
                    break;
                // Amounts written as text are delegated to
                // NumberParsingHelper.TryParseDecimalFlexible.
                case JsonValueKind.String when NumberParsingHelper.TryParseDecimalFlexible(montoElement.GetString(), out var texto):
                    monto = texto;
                    montoDisponible = true;
                    break;
            }
        }

        // A negative amount such as -50 is stored as 0.
        pago = new PagoDetalle
        {
            Metodo = metodo,
            Monto = montoDisponible ? Math.Max(0m, monto) : 0m
        };
        return true;
    }

    private static bool TryNormalize(PagoDetalle? raw, out PagoDetalle? pago)
    {
        pago = null;
        if (raw == null)
            return false;

        var metodo = raw.Metodo?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(metodo))
            return false;

        // This applies the same clamp as TryParsePago, so the typed path and the document path
        // give entries of the same shape.
        var monto = Math.Max(0m, raw.Monto);
        pago = new PagoDetalle { Metodo = metodo, Monto = monto };
        return true;
    }

    private static string UnwrapJsonContainer(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return string.Empty;

        var texto = json.Trim();
        // If the decoded string is blank or decoding throws, only the outer quotes are cut off and
        // the inside is trimmed.
        if (texto.Length >= 2 && texto[0] == '"' && texto[^1] == '"')
        {
            try
            {
                var deserialized = JsonSerializer.Deserialize<string>(texto);
                texto = string.IsNullOrWhiteSpace(deserialized)
                    ? texto.Substring(1, texto.Length - 2).Trim()
                    : deserialized.Trim();
            }
            catch
            {
                texto = texto.Substring(1, texto.Length - 2).Trim();
            }
        }

        return texto;
    }

    /// <summary>Reparaciones puntuales de datos legacy sin cambiar el formato acordado.</summary>
    private static string SanitizeMetodoPagoJson(string json)
    {
        if (string.IsNullOrEmpty(json))
            return json;

        var tieneComillasDobles = json.Contains('"');
        var tieneComillasSimples = json.Contains('\'');
        // Quotes are swapped only when the text has no double quotes at all. For example,
        // {'Metodo':'Efectivo'} becomes valid JSON, while text mixing both kinds of quote is left
        // as is.
        if (!tieneComillasDobles && tieneComillasSimples)
            return json.Replace('\'', '"');

        return json;
    }

    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement value)
    {
        // The kind check is needed because JsonElement.TryGetProperty throws on elements that are
        // not objects.
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out value))
            return true;

        value = default;
        return false;
    }

    private static string? TryGetString(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => "Sí",
            JsonValueKind.False => "No",
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Case-insensitive names let "metodo" and "Metodo" both bind on the typed path, and trailing
    /// commas are tolerated.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };
}
