/*
 * Turns Spanish chat queries into search intents, terms, exclusions and stock thresholds, answers
 * product and supplier questions, and builds follow-up question suggestions.
 * DeterminarIntencionYTermino picks an intent and a product term from free text.
 * EnsureAnswerableFollowUps reuses it to keep only suggestions whose intent is in
 * SupportedSuggestionIntents. BuildFollowUpHintsAsync builds a prompt from the previous answer and
 * a short data summary, sends it through GenerateContentDirectAsync, and splits the reply into
 * lines. It then filters those lines the same way. ResponderSobreProductosAsync runs fuzzy product
 * searches and picks a response builder by intent. InvalidateProductCache clears the shared
 * product and SQL-plan caches together.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text;
using System.Windows.Media;
using SkiaSharp;
using System.Text.RegularExpressions;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public partial class GeminiService : IGeminiService
    {
        /// <summary>
        /// Collects the words the user wants excluded, in first-seen order and without
        /// case-insensitive duplicates. For example, "stock sin remeras y buzos, solo camperas"
        /// yields "remeras" and "buzos". Blank input returns an empty list, never null.
        /// </summary>
        private static List<string> ExtractExclusionTerms(string consulta)
        {
            var exclusions = new List<string>();
            if (string.IsNullOrWhiteSpace(consulta)) return exclusions;

            // Captures the text after an exclusion word up to the next comma, period or semicolon.
            // The \b anchors keep "no" from matching inside longer words such as "nota".
            var exclusionPattern = @"\b(?:sin|excluyendo|excepto|sacando|excluir|quitando|no)\s+([^,.;]+)";
            var matches = Regex.Matches(consulta, exclusionPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            
            foreach (Match m in matches)
            {
                var chunk = m.Groups[1].Value;
                // Splits one captured chunk on the conjunctions y, e, and and ni as whole words,
                // and on commas, slashes and semicolons. Without this, "remeras y buzos" would
                // become a single term.
                var splitPoints = Regex.Split(chunk, @"\b(?:y|e|and|ni)\b|,|/|;", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                foreach (var s in splitPoints)
                {
                    // Strips quotes, spaces and trailing punctuation. This lets "'buzos'?" and
                    // "buzos" dedupe to the same term.
                    var term = s.Trim(new[] { ' ', '"', '\'', '?', '!', '.', ',' });
                    if (!string.IsNullOrWhiteSpace(term) && !exclusions.Contains(term, StringComparer.OrdinalIgnoreCase))
                    {
                        exclusions.Add(term);
                    }
                }
            }
            return exclusions;
        }

        /// <summary>
        /// Case-insensitive substring test. A blank value or a blank term counts as no match rather
        /// than as a match of everything.
        /// </summary>
        private static bool MatchesProductTerm(string? value, string term)
        {
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(term))
                return false;

            return value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reads a numeric stock limit from the query and falls back to defaultValue. For example,
        /// "stock menor que 5" gives 5, "bajo 10" gives 10, and a query with no digits gives
        /// defaultValue.
        /// </summary>
        private static int ExtractStockThreshold(string consulta, int defaultValue)
        {
            if (string.IsNullOrWhiteSpace(consulta))
                return defaultValue;

            var thresholdMatch = Regex.Match(consulta, @"(?:<=|<|menor(?:es)?\s*(?:o\s*igual\s*)?que|por\s*debajo\s*de|bajo\s*(?:que)?|inferior(?:es)?\s*(?:a)?)\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            if (!thresholdMatch.Success)
            {
                // Fallback when no comparison phrase is present: the first standalone number of
                // one to four digits is taken. So "top 20 artículos" gives 20, while a five-digit
                // number alone is ignored.
                thresholdMatch = Regex.Match(consulta, @"\b(\d{1,4})\b", RegexOptions.Compiled);
            }

            // A comparison phrase followed by a number too large for int fails TryParse, and the
            // method returns defaultValue. A parsed value is clamped to 0..100000.
            if (thresholdMatch.Success && int.TryParse(thresholdMatch.Groups[1].Value, out var parsed))
            {
                return Math.Clamp(parsed, 0, 100000);
            }

            return defaultValue;
        }

        /// <summary>
        /// Checks whether text shows the value in any of four renderings: invariant or es-AR, with
        /// two decimals or none. For 1234.56 the candidates are "1,234.56", "1.234,56", "1,235" and
        /// "1.235".
        /// </summary>
        private static bool ContainsFormattedValue(string text, decimal value)
        {
            var formats = new[]
            {
                value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture),
                value.ToString("N2", new System.Globalization.CultureInfo("es-AR")),
                value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                value.ToString("N0", new System.Globalization.CultureInfo("es-AR"))
            };

            return formats.Any(f => text.Contains(f, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Walks a JSON tree and records numbers whose dotted path contains "total", "ganancia",
        /// "fact" or "margen", compared in lowercase. For example, {"resumen":{"totalVentas":1500}}
        /// adds ("resumen.totalVentas", 1500). A number at the root has no prefix and is skipped.
        /// </summary>
        private static void CollectCriticalValues(JsonElement element, List<(string Name, decimal Value)> collector, string? prefix = null)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in element.EnumerateObject())
                {
                    var name = string.IsNullOrWhiteSpace(prefix) ? prop.Name : $"{prefix}.{prop.Name}";
                    CollectCriticalValues(prop.Value, collector, name);
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
            {
                // Arrays longer than three items are skipped entirely, including nested objects.
                // Items of shorter arrays keep the parent's path, with no index added.
                if (element.GetArrayLength() > 3) return;
                foreach (var item in element.EnumerateArray())
                {
                    CollectCriticalValues(item, collector, prefix);
                }
            }
            else if (element.ValueKind == JsonValueKind.Number && prefix != null)
            {
                var lower = prefix.ToLowerInvariant();
                // The keyword test runs on the whole path, so a parent named "totales" qualifies
                // every numeric child beneath it.
                if (lower.Contains("total") || lower.Contains("ganancia") || lower.Contains("fact") || lower.Contains("margen"))
                {
                    // Numbers that do not fit a decimal are dropped silently.
                    if (element.TryGetDecimal(out var val))
                    {
                        collector.Add((prefix, val));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the model-generated follow-up questions that pass the intent filter, trimmed and
        /// deduplicated case-insensitively. It returns null when none survive, including when
        /// generation throws. taskDescription is not read here.
        /// </summary>
        private async Task<IReadOnlyList<string>?> BuildFollowUpHintsAsync(
            ReportType reportType,
            string taskDescription,
            object? data,
            string responseText,
            CancellationToken cancellationToken)
        {
            var hints = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Shared by every addition so the final list keeps first-seen order with no
            // case-insensitive repeats.
            void AddHints(IEnumerable<string>? values)
            {
                if (values is null)
                    return;

                foreach (var value in values)
                {
                    if (string.IsNullOrWhiteSpace(value))
                        continue;

                    var trimmed = value.Trim();
                    if (seen.Add(trimmed))
                        hints.Add(trimmed);
                }
            }

            try
            {
                // The prompt asks for at most four read-only questions, one per line, with no
                // numbering or dashes. This matches what ParseFollowUpLines and CleanFollowUpLine
                // expect to split and strip.
                var prompt = new StringBuilder();
                prompt.AppendLine("Generá hasta 4 preguntas de seguimiento concretas para continuar la conversación.");
                prompt.AppendLine("Usá español rioplatense profesional y proponé consultas que pueda resolver con los datos disponibles: stock, proveedores, historial de ventas y precios vigentes.");
                prompt.AppendLine("No sugieras acciones que modifiquen datos ni tareas fuera de ese alcance.");
                prompt.AppendLine("Solo proponé consultas que ya pueda responder con esa información; si alguna duda no aplica, omitila.");
                prompt.AppendLine("Respuesta previa:");
                prompt.AppendLine(responseText?.Trim() ?? string.Empty);

                // Adds context only when the summary is non-empty. Data of another type with no
                // matching report type adds nothing.
                var dataSummary = BuildFollowUpContextSummary(reportType, data);
                if (!string.IsNullOrWhiteSpace(dataSummary))
                {
                    prompt.AppendLine("Contexto de datos: " + dataSummary);
                }

                prompt.AppendLine("Devolvé sólo la lista de preguntas, una por renglón, sin numeración ni guiones.");

                var generated = await GenerateContentDirectAsync(prompt.ToString(), cancellationToken, null, true);
                // A reply equal to SafeAiResponse contributes no hints. EnsureAnswerableFollowUps
                // also drops any line that starts with it.
                if (!string.Equals(generated, SafeAiResponse, StringComparison.OrdinalIgnoreCase))
                {
                    AddHints(EnsureAnswerableFollowUps(ParseFollowUpLines(generated)));
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation, is logged as a warning with only its type
                // name, and execution continues to the filtering below with the hints gathered so
                // far.
                AppLog.Advertencia("Gemini", "Sugerencias", "No se pudieron generar sugerencias dinámicas; se usan las disponibles.", "FALLBACK", null, null, null, null, new Dictionary<string, string>
                {
                    ["ExceptionType"] = ex.GetType().Name
                });
            }

            // Filters the collected hints once more. With an empty list this yields null, so the
            // final expression returns null.
            var answerable = EnsureAnswerableFollowUps(hints);
            return answerable ?? (hints.Count > 0 ? hints : null);
        }

        /// <summary>
        /// Keeps a candidate only when the intent derived from its text is supported. A "detalle"
        /// intent also needs a non-blank term. Returns null instead of an empty list.
        /// </summary>
        private IReadOnlyList<string>? EnsureAnswerableFollowUps(IEnumerable<string>? candidates)
        {
            if (candidates is null)
                return null;

            var answerable = new List<string>();
            foreach (var candidate in candidates)
            {
                // Skips blank lines and lines that start with SafeAiResponse, compared
                // case-insensitively, even when more text follows.
                if (string.IsNullOrWhiteSpace(candidate) || candidate.StartsWith(SafeAiResponse, StringComparison.OrdinalIgnoreCase))
                    continue;

                var (intent, term) = DeterminarIntencionYTermino(candidate);
                var normalized = NormalizeIntent(intent);
                var isSupportedIntent = SupportedSuggestionIntents.Contains(normalized);
                var hasTerm = !string.IsNullOrWhiteSpace(term);
                // A plain "detalle" question with no product term is too vague to answer, so it is
                // dropped. Every other supported intent passes with or without a term.
                var shouldInclude = isSupportedIntent && (!string.Equals(normalized, "detalle", StringComparison.OrdinalIgnoreCase) || hasTerm);

                if (!shouldInclude)
                    continue;

                // The stored copies are trimmed, so a repeat with surrounding spaces is still
                // compared untrimmed.
                if (!answerable.Any(existing => existing.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
                {
                    answerable.Add(candidate.Trim());
                }
            }

            return answerable.Count > 0 ? answerable : null;
        }

        /// <summary>
        /// Fixed suggestions chosen by data shape. Sales rows are checked first, then products, and
        /// only then the low-stock report type. Because of the generic pair at the end, the
        /// returned list always holds at least two entries.
        /// </summary>
        private static IEnumerable<string>? BuildBaselineFollowUpHints(ReportType reportType, string taskDescription, object? data)
        {
            var hints = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddHint(string? value)
            {
                if (string.IsNullOrWhiteSpace(value))
                    return;

                if (seen.Add(value))
                    hints.Add(value);
            }

            if (data is IEnumerable<VentaResumenDto> ventaRows && ventaRows.Any())
            {
                AddHint("Comparalo con el período anterior");
                AddHint("Dame un ranking de productos en este rango");
                AddHint("Mostrá la evolución diaria de estas ventas");
                AddHint("Contame qué medios de pago lideraron");
            }
            else if (data is IEnumerable<Producto> productos && productos.Any())
            {
                AddHint("Mostrá el stock por talle o color");
                AddHint("Detallá precios de venta versus costo");
                AddHint("Avisame si alguno quedó sin stock");
                AddHint("Armá una comparación contra otro artículo similar");
            }
            else if (reportType == ReportType.LowStockPdf)
            {
                AddHint("Prepará un pedido con estos artículos");
                AddHint("Mostrá la evolución de ventas de cada uno");
            }

            // Profit-related tasks add two more suggestions on top of any type-based ones. A null
            // taskDescription is not handled here.
            if (taskDescription.Contains("ganancia", StringComparison.OrdinalIgnoreCase))
            {
                AddHint("Comparala con el mes anterior");
                AddHint("Desglosá la rentabilidad por categoría");
            }

            // Generic fallback used only when no earlier rule added anything.
            if (hints.Count == 0)
            {
                AddHint("Profundizá con otro rango de fechas");
                AddHint("Pedime una vista por proveedor o categoría");
            }

            return hints.Count > 0 ? hints : null;
        }

        /// <summary>
        /// Lazily splits the model reply into cleaned lines, dropping empty ones. For example,
        /// "¿Stock?\r\n- Precios;Ranking." yields "¿Stock?", "Precios" and "Ranking".
        /// </summary>
        private static IEnumerable<string> ParseFollowUpLines(string? generated)
        {
            if (string.IsNullOrWhiteSpace(generated))
                yield break;

            var normalized = generated.Replace("\r", string.Empty);
            // Semicolons count as line breaks, so a question that contains one is split into two
            // candidates.
            var segments = normalized.Split(new[] { '\n', ';' });

            foreach (var segment in segments)
            {
                var cleaned = CleanFollowUpLine(segment);
                if (!string.IsNullOrWhiteSpace(cleaned))
                    yield return cleaned;
            }
        }

        /// <summary>
        /// Removes surrounding whitespace and leading bullet or dash characters. Leading digits
        /// such as "1." are not removed.
        /// </summary>
        private static string CleanFollowUpLine(string? line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return string.Empty;

            var cleaned = line.Trim();
            cleaned = cleaned.TrimStart('-', '*', '•', '·', '–', '—');
            cleaned = cleaned.Trim();
            // TrimEnd removes every trailing period, so "Ver más..." becomes "Ver más". Question
            // and exclamation marks are kept.
            return cleaned.EndsWith('.') ? cleaned.TrimEnd('.') : cleaned;
        }

        /// <summary>
        /// Builds a one-line description of the data for the prompt: a row count plus up to three
        /// distinct "Articulo (Marca)" examples. For example: "12 líneas de ventas. Ejemplos:
        /// Remera (X), Buzo". Unrecognized data falls back to a report-type label or an empty
        /// string.
        /// </summary>
        private static string BuildFollowUpContextSummary(ReportType reportType, object? data)
        {
            if (data is IEnumerable<VentaResumenDto> ventaRows && ventaRows.Any())
            {
                // Rows without an Articulo are skipped. Duplicates are dropped case-insensitively
                // before taking three, so the examples name different items.
                var ejemplos = ventaRows.Where(v => !string.IsNullOrWhiteSpace(v.Articulo))
                                        .Select(v => string.IsNullOrWhiteSpace(v.Marca) ? v.Articulo : $"{v.Articulo} ({v.Marca})")
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .Take(3)
                                        .ToList();
                var ejemplosTexto = ejemplos.Count > 0 ? "Ejemplos: " + string.Join(", ", ejemplos) : "";
                // Count() enumerates the sequence again. Trim removes the trailing space left when
                // there are no examples.
                return $"{ventaRows.Count()} líneas de ventas. {ejemplosTexto}".Trim();
            }

            if (data is IEnumerable<Producto> productos && productos.Any())
            {
                var ejemplos = productos.Where(p => !string.IsNullOrWhiteSpace(p.Articulo))
                                         .Select(p => string.IsNullOrWhiteSpace(p.Marca) ? p.Articulo : $"{p.Articulo} ({p.Marca})")
                                         .Distinct(StringComparer.OrdinalIgnoreCase)
                                         .Take(3)
                                         .ToList();
                var ejemplosTexto = ejemplos.Count > 0 ? "Ejemplos: " + string.Join(", ", ejemplos) : "";
                return $"{productos.Count()} artículos disponibles. {ejemplosTexto}".Trim();
            }

            // Reached with null data, empty collections or other data types.
            return reportType switch
            {
                ReportType.TopSoldChart => "Ranking de artículos más vendidos.",
                ReportType.LowStockPdf => "Listado de artículos con stock crítico.",
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Resets both caches together so product data and SQL plans are not kept out of step with
        /// each other.
        /// </summary>
        public void InvalidateProductCache()
        {
            _cachedProducts = null;
            _cachedSqlPlans.Clear();
        }

        /// <summary>
        /// Picks the intent from the keyword that appears earliest in the lowercased query, then
        /// extracts the product term around that keyword. A query with no keyword becomes
        /// ("detalle", whole query). Intents in intentsWithNoTerm are summary listings and get a
        /// null term. The intent is passed through NormalizeIntent before return.
        /// </summary>
        private (string Intent, string? Term) DeterminarIntencionYTermino(string consulta)
        {
            var consultaLower = consulta.ToLowerInvariant().Trim();

            string intent = "detalle";
            int topMatchIndex = -1;
            string? topMatchKeyword = null;
            int maxKeywordLength = 0;

            // Find ALL keywords in the query and choose the one that indicates the primary intent.
            // If multiple keywords match at the same position, we prefer the longest one (more specific).
            foreach (var entry in FallbackIntentKeywords)
            {
                var intentKey = entry.Key;

                foreach (var keyword in entry.Value)
                {
                    var idx = consultaLower.IndexOf(keyword);
                    if (idx < 0) continue;

                    // An earlier position always wins, whatever the keyword length. The first
                    // keyword found sets the baseline.
                    if (topMatchIndex == -1 || idx < topMatchIndex)
                    {
                        topMatchIndex = idx;
                        maxKeywordLength = keyword.Length;
                        intent = intentKey;
                        topMatchKeyword = keyword;
                        continue;
                    }

                    // At the same position the longer keyword wins. For example, keywords of
                    // length 6 and 15 both at index 4 resolve to the 15-character one. Equal
                    // lengths keep whichever dictionary entry came first.
                    if (idx == topMatchIndex && keyword.Length > maxKeywordLength)
                    {
                        maxKeywordLength = keyword.Length;
                        intent = intentKey;
                        topMatchKeyword = keyword;
                    }
                }
            }

            string? termino = null;
            // Intents that list or summarize across all products and never need a search term.
            var intentsWithNoTerm = new HashSet<string>
            {
                "sin_stock", "bajo_stock", "productos_lentos", "reponer_urgente", "notas_resumen", "notas_listado"
            };
            if (topMatchKeyword != null && topMatchIndex != -1 && !intentsWithNoTerm.Contains(intent))
            {
                // First, try to extract the term that comes after the keyword.
                var intentTerm = topMatchIndex + topMatchKeyword.Length;
                if (intentTerm < consultaLower.Length)
                {
                    // Text after the keyword is preferred. If the keyword ends the query, this
                    // block is skipped and the text before the keyword is tried.
                    var posAfterIntent = consultaLower.Substring(intentTerm).Trim();
                    
                    // Check for a "de/del/en/para" particle followed by the product term, searching from the end of the string.
                    var particleFinalMatch = Regex.Match(posAfterIntent, @"\b(?:de|del|en|para|sobre|el|la|los|las)\s+(.+)", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
                    if (particleFinalMatch.Success)
                    {
                        // For example, keyword "stock" in "stock de remeras" leaves "de remeras",
                        // and the particle match gives "remeras". Without a particle, the whole
                        // remaining text becomes the term.
                        termino = particleFinalMatch.Groups[1].Value.Trim();
                    }
                    else if (!string.IsNullOrWhiteSpace(posAfterIntent) && !intentsWithNoTerm.Contains(intent))
                    {
                        termino = posAfterIntent;
                    }
                }

                // If no term was found after the intent keyword, try to extract the term before it.
                if (string.IsNullOrWhiteSpace(termino) && topMatchIndex > 0)
                {
                    // For example, "remeras de stock" yields "remeras de", and the trailing
                    // particle is stripped to "remeras". A keyword at index 0 leaves the term
                    // null.
                    var beforeIntent = consultaLower.Substring(0, topMatchIndex).Trim();
                    termino = Regex.Replace(beforeIntent, @"\s+(?:el|la|los|las|de|del)$", "")?.Trim();
                }
                
                // Final cleanup for common suffixes/prefixes in terms
                if (!string.IsNullOrWhiteSpace(termino))
                {
                    // Remove action verbs and conversational fillers anywhere within the term
                    termino = Regex.Replace(termino, @"\b(tengo|hay|disponibles?)\b", string.Empty, RegexOptions.IgnoreCase).Trim();
                    termino = termino.TrimEnd('.', ',', '?', '!');
                }
            }
            else if (topMatchKeyword == null)
            {
                // No intent keyword was found, so the entire query is treated as a search term.
                termino = consultaLower;
                // Keeps "detalle" explicit for this branch so the whole query is searched as a
                // product.
                intent = "detalle";
            }
            else if (intentsWithNoTerm.Contains(intent))
            {
                // The intent is a summary, so no term is used.
                termino = null;
            }

            // Applies to every branch, including the whole-query case, so "remera azul?" is
            // searched as "remera azul".
            termino = termino?.TrimEnd('.', ',', '?', '!');

            // Normalization runs last. Callers such as EnsureAnswerableFollowUps compare the
            // returned intent against normalized values.
            intent = NormalizeIntent(intent);

            return (intent, termino);
        }

        /// <summary>
        /// Answers a product question through one of five response builders chosen by intent.
        /// Intents other than precio, preciounitario, stock and categoria go to the detail builder.
        /// Several search terms are resolved one by one into a single best product each. A single
        /// term goes through fuzzy matching with ambiguity detection. preferSingleResult narrows a
        /// multi-match answer to one product.
        /// </summary>
        private async Task<QueryResult> ResponderSobreProductosAsync(string tipoIntencion, string terminoBusqueda, CancellationToken cancellationToken, bool preferSingleResult = false)
        {
            var verCosto = await CanSeeGananciasAsync();
            var searchTerms = ExtractSearchTerms(terminoBusqueda);
            var quotedTerms = ExtractQuotedTerms(terminoBusqueda);

            // Multi-term path: each term contributes at most one product, and terms with no usable
            // match are reported back instead of failing the whole answer.
            if (searchTerms.Count > 1)
            {
                var acumulados = new List<Producto>();
                var faltantes = new List<string>();

                foreach (var term in searchTerms)
                {
                    // Quoted terms go to SelectBestMatchForTerm with the quoted flag. A null pick
                    // counts the term as missing, like an empty search.
                    var (matchesForTerm, _, fuzzyMatchesForTerm) = await BuscarProductosFuzzyAsync(term, cancellationToken);
                    if (matchesForTerm.Any())
                    {
                        var isQuoted = quotedTerms.Contains(term);
                        var productoPreferido = SelectBestMatchForTerm(term, matchesForTerm, fuzzyMatchesForTerm, isQuoted);
                        if (productoPreferido != null)
                        {
                            acumulados.Add(productoPreferido);
                        }
                        else
                        {
                            faltantes.Add(term);
                        }
                    }
                    else
                    {
                        faltantes.Add(term);
                    }
                }

                // When no term matched, the not-found message uses the full original text and an
                // empty list, since per-term vectors are not kept.
                if (!acumulados.Any())
                {
                    return GenerarMensajeProductoNoEncontradoMejorado(terminoBusqueda, new List<string>());
                }

                // Two terms can resolve to the same product. Grouping by Id keeps the first
                // occurrence and preserves term order.
                var productosSeleccionados = acumulados
                    .GroupBy(p => p.Id)
                    .Select(g => g.First())
                    .ToList();

                var respuestaBase = tipoIntencion switch
                {
                    "precio" => GenerarRespuestaPrecioDetallada(productosSeleccionados, verCosto),
                    "preciounitario" => GenerarRespuestaPrecioUnitarioMultiple(productosSeleccionados),
                    "stock" => GenerarRespuestaStockMultiple(productosSeleccionados),
                    "categoria" => GenerarRespuestaCategoriaMultiple(productosSeleccionados),
                    _ => GenerarRespuestaDetalleMultiple(productosSeleccionados, verCosto)
                };

                // Prefixes the note about missing terms and copies every other field of the
                // builder's result unchanged.
                if (faltantes.Count > 0)
                {
                    var detallesFaltantes = "No pude ubicar " + string.Join(", ", faltantes) + "; te muestro lo que encontré para el resto.";
                    var combinado = string.Join("\n\n", new[] { detallesFaltantes, respuestaBase.TextResponse }.Where(t => !string.IsNullOrWhiteSpace(t)));
                    return new QueryResult(
                        combinado,
                        respuestaBase.Report,
                        respuestaBase.Data,
                        respuestaBase.RequiresClarification,
                        respuestaBase.SuggestedTerm,
                        respuestaBase.ResolvedEntities,
                        respuestaBase.FollowUpHints,
                        respuestaBase.AssumedContextNote);
                }

                return respuestaBase;
            }

            // Single-term path. The fuzzy matches drive both ambiguity detection and best-match
            // ordering below.
            var (matches, vectoresObjetivo, fuzzyMatches) = await BuscarProductosFuzzyAsync(terminoBusqueda, cancellationToken);

            if (!matches.Any())
            {
                return GenerarMensajeProductoNoEncontradoMejorado(terminoBusqueda, vectoresObjetivo);
            }

            // A single quoted term asks for a strict match. When one is found it replaces all
            // matches, and a null result keeps the full list.
            if (quotedTerms.Count > 0 && searchTerms.Count == 1)
            {
                var singleTerm = searchTerms.First();
                var quotedPreferred = SelectBestMatchForTerm(singleTerm, matches, fuzzyMatches, enforceStrictMatch: true);
                if (quotedPreferred != null)
                {
                    matches = new List<Producto> { quotedPreferred };
                }
            }

            // Ambiguity ends the method with a clarification request that lists at most four
            // alternatives. The same options go out as JSON both in SuggestedTerm and under
            // "ambiguity_options".
            var evaluacion = EvaluarCoincidenciasDifusas(fuzzyMatches);
            if (evaluacion.EsAmbiguo)
            {
                var alternativas = evaluacion.Alternativas
                    .Take(4)
                    .ToList();

                // The JSON holds only Articulo, Marca, Color and Talle, so no price or cost fields
                // are exposed.
                var ambigOptionsJson = JsonSerializer.Serialize(
                    alternativas.Select(o => new { o.Producto.Articulo, o.Producto.Marca, o.Producto.Color, o.Producto.Talle }),
                    ChatHistorySerializerOptions);

                var mensajeAmbiguedad = new StringBuilder("Necesito que me aclares cuál de estas opciones te interesa:\n");
                foreach (var opcion in alternativas)
                {
                    mensajeAmbiguedad.AppendLine($"  • {opcion.Descriptor}");
                }

                var ambiguedadMetadata = new Dictionary<string, string>
                {
                    ["ambiguity_options"] = ambigOptionsJson,
                    ["term"] = terminoBusqueda
                };

                return new QueryResult(
                    mensajeAmbiguedad.ToString().Trim(),
                    ReportType.None,
                    null,
                    RequiresClarification: true,
                    SuggestedTerm: ambigOptionsJson,
                    ResolvedEntities: ambiguedadMetadata);
            }

            // Moves the principal match to the front, because false sorts before true under
            // descending order. The rest are sorted alphabetically by Articulo.
            var mejorCoincidencia = evaluacion.Principal;
            if (mejorCoincidencia != null && !string.IsNullOrWhiteSpace(mejorCoincidencia.Articulo))
            {
                matches = matches
                    .OrderByDescending(p => p.Id == mejorCoincidencia.Id)
                    .ThenBy(p => p.Articulo)
                    .ToList();
            }

            // When narrowing, the principal match is used first and a loose best-match pick
            // second. If both are null, all matches are kept.
            if (preferSingleResult && matches.Count > 1)
            {
                var preferred = evaluacion.Principal ?? SelectBestMatchForTerm(terminoBusqueda, matches, fuzzyMatches, enforceStrictMatch: false);
                if (preferred != null)
                {
                    matches = new List<Producto> { preferred };
                }
            }

            // verCosto controls whether cost appears, and only the precio and detail builders
            // receive it.
            return tipoIntencion switch
            {
                "precio" => GenerarRespuestaPrecioDetallada(matches, verCosto),
                "preciounitario" => GenerarRespuestaPrecioUnitarioMultiple(matches),
                "stock" => GenerarRespuestaStockMultiple(matches),
                "categoria" => GenerarRespuestaCategoriaMultiple(matches),
                _ => GenerarRespuestaDetalleMultiple(matches, verCosto),

            };
        }

        /// <summary>
        /// Looks up a supplier by name and formats its address, contact and notes. A blank name
        /// asks the user for it, and no match returns a not-found message. Both cases return no
        /// report.
        /// </summary>
        private async Task<QueryResult> GenerarRespuestaInfoProveedorAsync(string nombreProveedor, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(nombreProveedor))
            {
                return new QueryResult("Pasame el nombre del proveedor así avanzo.", ReportType.None, null);
            }

            var proveedor = await _dbHelper.GetProveedorPorNombreAsync(nombreProveedor, cancellationToken);

            if (proveedor == null)
            {
                return new QueryResult($"No encontré información para el proveedor '{nombreProveedor}'.", ReportType.None, null);
            }

            // Only null fields show "N/A". An empty string prints as an empty value after the
            // label.
            var sb = new StringBuilder($"**Información de {proveedor.Nombre}:**\n");
            sb.AppendLine($"  • Dirección: {proveedor.Direccion ?? "N/A"}");
            sb.AppendLine($"  • Contacto: {proveedor.Contacto ?? "N/A"}");
            sb.AppendLine($"  • Observaciones: {proveedor.Observaciones ?? "N/A"}");
            
            return new QueryResult(sb.ToString().Trim(), ReportType.None, null);
        }

    }
}
