/*
 * Turns the catalog manifest JSON text into a list of products, or rejects the whole document on
 * the first bad field. Parse checks schema and rubro, bounds the product count, then tests each
 * item against patterns, length limits and two duplicate sets: one on the raw id and one on the
 * name folded by NormalizarNombre. Every failure, whether a broken rule or a badly shaped JSON,
 * surfaces as CatalogoRubroException with the same operator message, and the specific reason is
 * kept in the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace sistemaStock.Services.Catalogo;

/// <summary>Parser puro del manifest.json del catálogo: validación
/// dura, todo-o-nada, sin red ni disco.</summary>
public static class CatalogoManifest
{
    public const int Schema = 1;
    public const int MaxManifestBytes = 1024 * 1024;
    /// <summary>
    /// Per-product limit on the declared image size: 512 × 1024 = 524288 bytes.
    /// </summary>
    public const int MaxImageBytes = 512 * 1024;
    public const int MaxProductos = 1000;
    public const int MaxNombre = 100;
    public const int MaxCategoria = 50;

    /// <summary>Único texto que ve el operador cuando el catálogo descargado
    /// no pasa la validación: no se aplica nada.</summary>
    public const string MensajeInvalido = "El catálogo descargado no es válido. Intentá de nuevo más tarde.";

    /// <summary>
    /// Lowercase letters and digits in hyphen-joined groups, e.g. "papa-blanca"; leading, trailing
    /// or doubled hyphens fail.
    /// </summary>
    private static readonly Regex IdValido = new("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Same shape as an id plus a ".webp" suffix; uppercase extensions fail.
    /// </summary>
    private static readonly Regex ImagenValida = new(@"^[a-z0-9]+(?:-[a-z0-9]+)*\.webp$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly 64 lowercase hex digits, the text form of a SHA-256 digest; uppercase hex is
    /// rejected.
    /// </summary>
    private static readonly Regex Sha256Valido = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>Lanza <see cref="CatalogoRubroException"/> ante la primera
    /// violación, en este orden: <c>schema</c> → <c>rubro</c> (debe coincidir
    /// con el pedido) → cantidad de <c>productos</c> → por cada producto
    /// <c>id</c> / <c>nombre</c> (sin caracteres de control, sin repetidos
    /// tras normalizar) / <c>categoria</c> / <c>imagen</c> / <c>sha256</c> /
    /// <c>bytes</c>.</summary>
    public static IReadOnlyList<CatalogoProducto> Parse(string json, string rubroClave)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing property throws KeyNotFoundException, and a wrong JSON kind throws
            // InvalidOperationException; both are mapped by the filtered catch below.
            if (root.GetProperty("schema").GetInt32() != Schema) throw Invalido("versión de catálogo no soportada");
            if (!string.Equals(root.GetProperty("rubro").GetString(), rubroClave, StringComparison.Ordinal)) throw Invalido("el catálogo es de otro rubro");

            var items = root.GetProperty("productos");
            int count = items.GetArrayLength();
            // An empty list is rejected as well as one over 1000 items.
            if (count == 0 || count > MaxProductos) throw Invalido($"cantidad de productos fuera de rango: {count}");

            var result = new List<CatalogoProducto>(count);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var nombres = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in items.EnumerateArray())
            {
                string id = item.GetProperty("id").GetString() ?? string.Empty;
                // Name and category are trimmed before their length checks, so an all-blank value
                // becomes empty and fails; id is not trimmed, so surrounding spaces fail its
                // pattern.
                string nombre = (item.GetProperty("nombre").GetString() ?? string.Empty).Trim();
                string categoria = (item.GetProperty("categoria").GetString() ?? string.Empty).Trim();
                bool porPeso = item.GetProperty("porPeso").GetBoolean();
                string imagen = item.GetProperty("imagen").GetString() ?? string.Empty;
                string sha256 = item.GetProperty("sha256").GetString() ?? string.Empty;
                int bytes = item.GetProperty("bytes").GetInt32();

                if (!IdValido.IsMatch(id) || !ids.Add(id)) throw Invalido($"id inválido o repetido: {id}");
                if (nombre.Length is 0 || nombre.Length > MaxNombre || nombre.Any(char.IsControl)) throw Invalido($"nombre inválido en {id}");
                // Duplicates are detected on the folded form: "Limón" and "limon  " both fold to
                // "limon", so the second one is rejected.
                if (!nombres.Add(NormalizarNombre(nombre))) throw Invalido($"nombre repetido: {nombre}");
                if (categoria.Length is 0 || categoria.Length > MaxCategoria || categoria.Any(char.IsControl)) throw Invalido($"categoría inválida en {id}");
                if (!ImagenValida.IsMatch(imagen)) throw Invalido($"imagen inválida en {id}");
                if (!Sha256Valido.IsMatch(sha256)) throw Invalido($"huella inválida en {id}");
                if (bytes <= 0 || bytes > MaxImageBytes) throw Invalido($"tamaño de imagen fuera de rango en {id}");

                result.Add(new CatalogoProducto(id, nombre, categoria, porPeso, imagen, sha256, bytes));
            }
            return result;
        }
        catch (CatalogoRubroException) { throw; }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new CatalogoRubroException(MensajeInvalido, ex);
        }
    }

    /// <summary>NFD → quita no-espaciantes → colapsa blancos internos
    /// (<c>char.IsWhiteSpace</c>) → lower-case invariante → NFC.</summary>
    public static string NormalizarNombre(string nombre)
    {
        string formD = (nombre ?? string.Empty).Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(formD.Length);
        bool lastWasSpace = false;
        foreach (char c in formD)
        {
            // After decomposition, accents are separate combining marks, so skipping them turns
            // "é" into "e".
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsWhiteSpace(c))
            {
                // A run of blanks such as two spaces or a tab becomes one space; edge blanks were
                // already removed by Trim.
                if (!lastWasSpace) sb.Append(' ');
                lastWasSpace = true;
                continue;
            }
            lastWasSpace = false;
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// The specific reason goes into an inner FormatException so the outer message stays the single
    /// operator text.
    /// </summary>
    private static CatalogoRubroException Invalido(string detalle) => new(MensajeInvalido, new FormatException(detalle));
}
