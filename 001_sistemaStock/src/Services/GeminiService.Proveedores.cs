/*
 * Answers supplier questions about products and supplies the fuzzy product lookup used by the rest
 * of the service. Supplier queries find a supplier by name through _dbHelper, load its default
 * products, and then either format a bullet list themselves or hand the data to
 * FormulateResponseWithDataAsync. The reverse query fuzzy-matches a product and reports that
 * product's default supplier. Fuzzy search scores every cached product's lowercase descriptor with
 * FuzzySharp and keeps the top candidates; other helpers then pick one best match or decide
 * whether the user must clarify. Products live in _cachedProducts, stamped by _cacheTimestamp, and
 * cost fields are stripped from serialized data by walking the JSON tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FuzzySharp;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public partial class GeminiService : IGeminiService
    {
        /// <summary>
        /// Builds a text list of the supplier's default products, sorted by Articulo, and returns
        /// the product list as Data. A blank name, an unknown supplier or an empty product list
        /// each produce a plain message with no data.
        /// </summary>
        private async Task<QueryResult> GenerarRespuestaProductosProveedorAsync(string nombreProveedor, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(nombreProveedor)) return new QueryResult("Necesito el nombre del proveedor, ¿lo tenés a mano?");

            var proveedor = await _dbHelper.GetProveedorPorNombreAsync(nombreProveedor, cancellationToken);
            if (proveedor == null) return new QueryResult($"No encontré al proveedor '{nombreProveedor}'.");

            // OBTENER PRODUCTOS PREDETERMINADOS
            var productos = await _dbHelper.GetProductosPorProveedorIdAsync(proveedor.Id, cancellationToken);

            if (!productos.Any()) return new QueryResult($"No encontré productos asociados (como predeterminado) al proveedor '{proveedor.Nombre}'.");

            var sb = new StringBuilder($"**Productos suministrados por {proveedor.Nombre} (como predeterminado):**\n");
            // The sort only shapes the text; Data keeps the order the database returned.
            foreach (var p in productos.OrderBy(p => p.Articulo))
            {
                sb.AppendLine($"  • {p.Articulo} ({p.Marca ?? "Sin marca"})");
            }

            // Trim drops the newline that the last AppendLine leaves behind.
            return new QueryResult(sb.ToString().Trim(), Data: productos);
        }

        /// <summary>
        /// Serializes the object using its runtime type, so properties declared on derived types
        /// are included, then prunes cost fields. The caller receives the JsonNode tree rather than
        /// the original object. Null input returns null.
        /// </summary>
        private static object? WithoutCostFields(object? data)
        {
            if (data == null) return null;
            var node = JsonSerializer.SerializeToNode(data, data.GetType());
            RemoveCostFields(node);
            return node;
        }

        /// <summary>
        /// Walks the tree depth first. For an object it removes each property whose name is in
        /// CostFieldNames, then recurses into the remaining values. For an array it recurses into
        /// each element. Primitive values and null nodes end the recursion.
        /// </summary>
        private static void RemoveCostFields(JsonNode? node)
        {
            if (node is JsonObject obj)
            {
                // The names are copied to a list first, because removing entries from a JsonObject
                // while enumerating it would break the enumeration.
                var propertyNames = obj.Select(property => property.Key).ToList();
                foreach (var propertyName in propertyNames)
                {
                    if (!CostFieldNames.Contains(propertyName)) continue;
                    obj.Remove(propertyName);
                }

                foreach (var kv in obj)
                {
                    RemoveCostFields(kv.Value);
                }
            }
            else if (node is JsonArray array)
            {
                foreach (var item in array)
                {
                    RemoveCostFields(item);
                }
            }
        }

        /// <summary>
        /// Same lookup as GenerarRespuestaProductosProveedorAsync, but the wording is delegated to
        /// FormulateResponseWithDataAsync. It passes the user's query, a task description, the
        /// product list and a message saying the supplier has no products. This path does not check
        /// for a blank name first.
        /// </summary>
        private async Task<QueryResult> GenerarRespuestaProductosDeProveedorConIaAsync(string consulta, string nombreProveedor, CancellationToken cancellationToken)
        {
            var proveedor = await _dbHelper.GetProveedorPorNombreAsync(nombreProveedor, cancellationToken);
            if (proveedor == null) return new QueryResult($"No encontré al proveedor '{nombreProveedor}'.");

            var prods = await _dbHelper.GetProductosPorProveedorIdAsync(proveedor.Id, cancellationToken);
            return await FormulateResponseWithDataAsync(consulta, $"listar los productos asociados a {nombreProveedor}", prods, $"Parece que '{nombreProveedor}' no tiene productos asociados.", cancellationToken);
        }
        
        /// <summary>
        /// Reverse lookup: fuzzy-matches the product name and reports the default supplier of the
        /// top match. Separate messages cover no match, a product with no default supplier, and a
        /// supplier id that no longer resolves to a record.
        /// </summary>
        private async Task<QueryResult> GenerarRespuestaProveedorProductoAsync(string nombreProducto, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(nombreProducto))
                return new QueryResult("Decime el nombre del producto así te cuento quién lo provee.");

            // The first list is built from candidates sorted by score, and Distinct keeps first
            // occurrences, so its first element is the highest-scoring product.
            var (productosEncontrados, _, _) = await BuscarProductosFuzzyAsync(nombreProducto, cancellationToken);

            // Brand suggestions are discarded here, so the not-found message always gets an empty
            // list.
            if (!productosEncontrados.Any())
                return GenerarMensajeProductoNoEncontradoMejorado(nombreProducto, new List<string>());

            // Takes the default supplier of the top match, the same product named in articuloNombre.
            var proveedorIdEncontrado = productosEncontrados.First().ProveedorPredeterminadoID;
            var articuloNombre = productosEncontrados.First().Articulo ?? nombreProducto;

            if (!proveedorIdEncontrado.HasValue)
            {
                return new QueryResult($"No encontré un proveedor predeterminado asociado directamente a '{articuloNombre}'."); 
            }

            var proveedor = await _dbHelper.GetProveedorByIdAsync(proveedorIdEncontrado.Value, cancellationToken);
            if (proveedor == null)
            {
                 return new QueryResult($"Se encontró '{articuloNombre}' asociado a un proveedor (ID: {proveedorIdEncontrado.Value}), pero no se pudo encontrar la información de ese proveedor.");
            }

            return new QueryResult($"El proveedor predeterminado de '{articuloNombre}' parece ser **{proveedor.Nombre}**.");
        }

        /// <summary>
        /// Splits a raw term into distinct search terms. If any quoted segments exist, only they
        /// are used. Otherwise whitespace is collapsed and the text is split on the words y, and, e
        /// or on , ; / \ |. For example, camisa y pantalón, "gorra" yields only gorra, while camisa
        /// y pantalón, gorra yields camisa, pantalón and gorra.
        /// </summary>
        private static List<string> ExtractSearchTerms(string rawTerm)
        {
            var terminos = new List<string>();

            if (string.IsNullOrWhiteSpace(rawTerm))
            {
                return terminos;
            }

            // Either quote character may open or close a segment, so mixed pairs such as "talle M'
            // also match.
            foreach (Match match in Regex.Matches(rawTerm, @"[""']([^""']+)[""']"))
            {
                var valor = match.Groups[1].Value.Trim();
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    terminos.Add(valor);
                }
            }

            if (terminos.Count == 0)
            {
                var normalizado = Regex.Replace(rawTerm, @"\s+", " ", RegexOptions.Compiled).Trim();
                // The split is case-sensitive, so an uppercase Y is not treated as a separator.
                var partes = Regex.Split(normalizado, @"\b(?:y|and|e)\b|,|;|/|\\|\|");

                foreach (var parte in partes)
                {
                    var candidato = parte.Trim().Trim('"', '\'', '’');
                    if (!string.IsNullOrWhiteSpace(candidato))
                    {
                        terminos.Add(candidato);
                    }
                }
            }

            // Deduplication ignores case and keeps the first spelling seen, so Remera and remera
            // collapse into Remera.
            return terminos
                .Select(r => r.Trim().Trim('"', '\'', '’'))
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Uses the same quote pattern as ExtractSearchTerms but returns a case-insensitive set,
        /// which is empty when nothing is quoted.
        /// </summary>
        private static HashSet<string> ExtractQuotedTerms(string rawTerm)
        {
            var quoted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(rawTerm))
            {
                return quoted;
            }

            foreach (Match match in Regex.Matches(rawTerm, @"[""']([^""']+)[""']"))
            {
                var valor = match.Groups[1].Value.Trim();
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    quoted.Add(valor);
                }
            }

            return quoted;
        }

        /// <summary>
        /// Picks one product for a term. In strict mode it first takes the top candidate whose
        /// descriptor contains the whole term, accepting it only if it scores at least
        /// max(threshold, 70). Failing that, it takes the first candidate scoring at least
        /// max(threshold + 10, 85). For example, a threshold of 60 gives floors of 70 and 85; a
        /// threshold of 80 gives 80 and 90.
        /// </summary>
        private Producto SelectBestMatchForTerm(
            string rawTerm,
            List<Producto> coincidencias,
            List<FuzzyMatchCandidate> rawMatches,
            bool enforceStrictMatch)
        {
            if (coincidencias == null || coincidencias.Count == 0)
            {
                return null;
            }

            // A null term becomes an empty string, which Contains matches in every non-blank
            // descriptor.
            var normalizedTerm = rawTerm?.Trim().ToLowerInvariant() ?? string.Empty;
            var ordered = rawMatches?
                .Where(m => m?.Producto != null)
                .OrderByDescending(m => m.Score)
                .ThenBy(m => m.Producto.Articulo)
                .ToList() ?? new List<FuzzyMatchCandidate>();

            if (enforceStrictMatch && ordered.Count > 0)
            {
                var byDescriptor = ordered.FirstOrDefault(m =>
                    !string.IsNullOrWhiteSpace(m.Descriptor) &&
                    m.Descriptor.Contains(normalizedTerm, StringComparison.OrdinalIgnoreCase));

                // Only the highest-ranked descriptor hit is tested against the floor; lower-ranked
                // hits are not tried.
                if (byDescriptor != null && byDescriptor.Score >= Math.Max(_settings.FuzzyMatchThreshold, 70))
                {
                    return byDescriptor.Producto;
                }

                var fallbackByScore = ordered.FirstOrDefault(m => m.Score >= Math.Max(_settings.FuzzyMatchThreshold + 10, 85));
                if (fallbackByScore != null)
                {
                    return fallbackByScore.Producto;
                }
            }

            // Reached when strict mode is off or neither floor was met: the top-scored candidate
            // wins regardless of its score.
            if (ordered.Count > 0)
            {
                return ordered.First().Producto;
            }

            return coincidencias.FirstOrDefault();
        }
        
        /// <summary>
        /// Scores every cached product against the lowercased term with TokenSetRatio, drops zero
        /// scores, and keeps the best MaxContextMessages candidates, ordered by score and then
        /// Articulo. The result is the candidates at or above the threshold, or, if none reach it,
        /// all kept candidates. The list is therefore empty only when no product scored above zero.
        /// It returns the products, the brand suggestions and the raw candidates.
        /// </summary>
        private async Task<(List<Producto>, List<string>, List<FuzzyMatchCandidate> rawMatches)> BuscarProductosFuzzyAsync(string termino, CancellationToken cancellationToken)
        {
            var productos = await GetProductosAsync(cancellationToken);
            var terminoLower = termino.ToLowerInvariant();
            var marcasSugeridas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A negative configured threshold is clamped to zero.
            var cutoff = Math.Max(0, _settings.FuzzyMatchThreshold);

            var rawMatches = productos
                .Select(producto =>
                {
                    var descriptor = BuildProductDescriptor(producto);
                    var score = Fuzz.TokenSetRatio(terminoLower, descriptor);
                    return new FuzzyMatchCandidate(producto, score, descriptor);
                })
                .Where(match => match.Score > 0)
                .OrderByDescending(match => match.Score)
                .ThenBy(match => match.Producto.Articulo)
                .Take(MaxContextMessages)
                .ToList();

            var coincidencias = rawMatches
                .Where(match => match.Score >= cutoff)
                .Select(match => match.Producto)
                .Distinct()
                .ToList();

            if (!coincidencias.Any())
            {
                coincidencias = rawMatches
                    .Select(match => match.Producto)
                    .Distinct()
                    .ToList();
            }

            if (!coincidencias.Any())
            {
                // Brands are suggested only when nothing matched at all. Take(3) runs before the
                // case-insensitive set removes duplicates, so repeated brands can leave fewer than
                // three suggestions.
                marcasSugeridas.UnionWith(
                    productos.Where(p => !string.IsNullOrWhiteSpace(p.Marca))
                             .Select(p => new { Marca = p.Marca, Score = Fuzz.PartialRatio(terminoLower, p.Marca.ToLowerInvariant()) })
                             .Where(x => x.Score > 65)
                             .OrderByDescending(x => x.Score)
                             .Select(x => x.Marca)
                             .Take(3));
            }

            return (coincidencias, marcasSugeridas.ToList(), rawMatches);
        }

        /// <summary>
        /// Decides the chosen product and whether to ask the user to clarify. Any score of 100 or
        /// more wins outright. Otherwise clarification is needed when the top two scores differ by
        /// less than FuzzyAmbiguityMargin, or when two or more candidates reach the threshold. With
        /// a margin of 5, scores of 88 and 85 (a difference of 3) require clarification. With a
        /// threshold of 75, scores of 95 and 70 do not, and the 95 product is chosen.
        /// </summary>
        private MatchResolutionResult EvaluarCoincidenciasDifusas(List<FuzzyMatchCandidate> rawMatches)
        {
            if (rawMatches == null || rawMatches.Count == 0)
            {
                return new MatchResolutionResult(null, false, new List<FuzzyAlternative>());
            }

            var candidatosOrdenados = rawMatches
                .Where(r => r?.Producto != null)
                .OrderByDescending(r => r.Score)
                .ToList();

            if (candidatosOrdenados.Count == 0)
            {
                return new MatchResolutionResult(null, false, new List<FuzzyAlternative>());
            }

            var alternativas = candidatosOrdenados
                .Select(r => new FuzzyAlternative(r.Producto, r.Score, ConstruirEtiquetaProducto(r.Producto, r.Score)))
                .ToList();

            // Because the list is sorted descending, any perfect score is at the top. All
            // alternatives are still returned alongside it.
            var primerCoincidenciaPerfecta = alternativas.FirstOrDefault(a => a.Score >= 100);
            if (primerCoincidenciaPerfecta != null)
            {
                return new MatchResolutionResult(primerCoincidenciaPerfecta.Producto, false, alternativas);
            }

            var requiresClarification = false;
            if (alternativas.Count >= 2)
            {
                var diferencia = Math.Abs(alternativas[0].Score - alternativas[1].Score);
                if (diferencia < FuzzyAmbiguityMargin)
                {
                    requiresClarification = true;
                }
            }

            if (!requiresClarification)
            {
                var coincidenciasRelevantes = alternativas.Count(a => a.Score >= _settings.FuzzyMatchThreshold);
                if (coincidenciasRelevantes >= 2)
                {
                    requiresClarification = true;
                }
            }

            // The top product is returned even when clarification is required, so callers must
            // check the flag before using it.
            return new MatchResolutionResult(alternativas.FirstOrDefault()?.Producto, requiresClarification, alternativas);
        }

        /// <summary>
        /// Builds a display label from Articulo and Marca plus whatever AppendVariantSuffix adds,
        /// followed by the score. For example, Remera and Lisa scored 92 becomes Remera Lisa
        /// (coincidencia 92%) before any variant suffix. An empty label falls back to Articulo,
        /// then to Producto.
        /// </summary>
        private static string ConstruirEtiquetaProducto(Producto producto, int score)
        {
            var detalle = string.Join(" ", new[] { producto.Articulo, producto.Marca }.Where(p => !string.IsNullOrWhiteSpace(p))).Trim();
            detalle = AppendVariantSuffix(detalle, producto.VarianteAtributo1Nombre, producto.Talle, producto.VarianteAtributo2Nombre, producto.Color);

            if (string.IsNullOrWhiteSpace(detalle))
            {
                detalle = producto.Articulo ?? "Producto";
            }

            return $"{detalle} (coincidencia {score}%)";
        }

        /// <summary>
        /// Re-scores each candidate with CalcularScoreCoincidencia and keeps the highest score; on
        /// a tie, the earlier product wins. Null products score int.MinValue and never win, so a
        /// list of only nulls falls through to FirstOrDefault.
        /// </summary>
        private static Producto? SeleccionarMejorCoincidencia(List<Producto> coincidencias, string termino)
        {
            if (coincidencias == null || coincidencias.Count == 0)
            {
                return null;
            }

            var terminoLower = termino.ToLowerInvariant();
            Producto? mejorCoincidencia = null;
            var mejorScore = int.MinValue;

            foreach (var producto in coincidencias)
            {
                var score = CalcularScoreCoincidencia(producto, terminoLower);
                if (score > mejorScore)
                {
                    mejorScore = score;
                    mejorCoincidencia = producto;
                }
            }

            return mejorCoincidencia ?? coincidencias.FirstOrDefault();
        }

        /// <summary>
        /// The lowercase descriptor is made of the non-blank values among Articulo, Marca,
        /// Categoria, Color, Talle and CodigoBarra, joined by spaces. Remera, Lisa, no category,
        /// Azul, M and no barcode gives remera lisa azul m. Both search and rescoring use this
        /// text, so changing the field list shifts every score.
        /// </summary>
        private static string BuildProductDescriptor(Producto producto)
        {
            if (producto == null)
            {
                return string.Empty;
            }

            var pieces = new List<string?>
            {
                producto.Articulo,
                producto.Marca,
                producto.Categoria,
                producto.Color,
                producto.Talle,
                producto.CodigoBarra
            };

            return string.Join(" ", pieces.Where(p => !string.IsNullOrWhiteSpace(p))).ToLowerInvariant();
        }

        /// <summary>
        /// Returns TokenSetRatio plus a bonus of 5 when the term contains the whole article name,
        /// so scores can reach 105. The term remera azul m against Articulo Remera earns the bonus.
        /// A blank descriptor scores 0.
        /// </summary>
        private static int CalcularScoreCoincidencia(Producto producto, string terminoLower)
        {
            if (producto == null)
            {
                return int.MinValue;
            }

            var descriptor = BuildProductDescriptor(producto);
            if (string.IsNullOrWhiteSpace(descriptor))
            {
                return 0;
            }

            var score = Fuzz.TokenSetRatio(terminoLower, descriptor);
            if (!string.IsNullOrWhiteSpace(producto.Articulo) && terminoLower.Contains(producto.Articulo.ToLowerInvariant()))
            {
                score += 5;
            }

            return score;
        }

        /// <summary>
        /// Reloads every product when the cache is empty or older than CacheDurationMinutes; a
        /// duration of zero effectively reloads on each call. Callers receive the shared cached
        /// list itself, not a copy.
        /// </summary>
        private async Task<List<Producto>> GetProductosAsync(CancellationToken cancellationToken)
        {
            var cacheTtl = TimeSpan.FromMinutes(_settings.CacheDurationMinutes);
            if (_cachedProducts == null || DateTime.UtcNow - _cacheTimestamp > cacheTtl)
            {
                _cachedProducts = await _dbHelper.GetAllProductosAsync(cancellationToken: cancellationToken);
                _cacheTimestamp = DateTime.UtcNow;
            }

            return _cachedProducts ?? new List<Producto>();
        }
    }
}
