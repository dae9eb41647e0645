/*
 * Turns a user's question into answers for the stock assistant. A read-only query plan is
 * requested from Gemini, the reply is cut down to one JSON value and parsed into an
 * AiSqlQueryPlan, and plans are cached per history-plus-question. General questions try the AI SQL
 * path first and fall back to a free-text Gemini answer. Product comparisons resolve each term
 * through fuzzy search before Gemini compares them, and period summaries gather sales totals from
 * the database in parallel. The JSON helpers chain in one order: NormalizeJsonPayload calls
 * ExtractFencedPayload, then TryCutBalancedJson, which uses CutFirstJsonValue and IsParseableJson.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public partial class GeminiService : IGeminiService
    {
        /// <summary>
        /// Decides whether an AI SQL result is dropped in favour of the standard flow. A null
        /// result always falls back. A non-null result falls back only when its AssumedContextNote
        /// starts with AiSqlNotePrefix and also starts with one of the four status strings. An
        /// empty note, or one without the prefix, keeps the result. All comparisons ignore case.
        /// </summary>
        private static bool ShouldFallbackToStandardFlow(QueryResult? aiSqlResult)
        {
            if (aiSqlResult is null) { return true; }

            var note = aiSqlResult.AssumedContextNote; // NOSONAR csharp:S6966
            if (string.IsNullOrWhiteSpace(note)) { return false; }
            if (!note.StartsWith(AiSqlNotePrefix, StringComparison.OrdinalIgnoreCase)) { return false; }

            return note.StartsWith(AiSqlStatusRejected, StringComparison.OrdinalIgnoreCase)
                || note.StartsWith(AiSqlStatusNoRows, StringComparison.OrdinalIgnoreCase)
                || note.StartsWith(AiSqlStatusTimeout, StringComparison.OrdinalIgnoreCase)
                || note.StartsWith(AiSqlStatusError, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Asks Gemini for a read-only query plan as JSON and turns it into an AiSqlQueryPlan. It
        /// returns null when the reply cannot be parsed or lacks a table or columns. Successful
        /// plans are cached, so the same question with the same history within the TTL skips the
        /// Gemini call. Null outcomes are never cached, so they are requested again on the next
        /// call.
        /// </summary>
        private async Task<AiSqlQueryPlan?> RequestSqlPlanFromGeminiAsync(string consulta, IReadOnlyList<ChatHistoryEntry> history, CancellationToken cancellationToken)
        {
            // The serialized history is part of the key. It is joined to the trimmed question by a
            // control character, so history text and question text do not run together into one
            // ambiguous key.
            var contextPayload = SerializeChatHistory(history);
            // Cachea por (historial + consulta) porque el plan también depende del historial.
            var planCacheKey = (contextPayload ?? string.Empty) + "\u0001" + consulta.Trim();
            // The TTL comes from CacheDurationMinutes, with 5 minutes whenever the setting is zero
            // or negative. For example, a setting of 0 keeps entries valid for 5 minutes.
            var planCacheTtl = TimeSpan.FromMinutes(_settings.CacheDurationMinutes > 0 ? _settings.CacheDurationMinutes : 5);
            // An entry older than the TTL is not removed here. It is ignored, and it is
            // overwritten when a fresh plan for the same key is stored.
            if (_cachedSqlPlans.TryGetValue(planCacheKey, out var cachedPlan) && DateTime.UtcNow - cachedPlan.Item2 <= planCacheTtl)
            {
                AppLog.Info("Gemini", "PlanCacheHit", "Se reutiliza el plan de consulta ya pedido para la misma pregunta.");
                return cachedPlan.Item1;
            }
            var promptBuilder = new StringBuilder();
            // The prompt fixes the exact JSON shape that GeminiSqlPlanDto is later deserialized
            // from. It then appends the executor's allowed-schema text, so the model only names
            // permitted tables and columns.
            promptBuilder.AppendLine("Sos un planificador SQL en modo seguro. Tu tarea es devolver un plan estructurado de solo lectura (NO SQL). Devuelve solo JSON."); // NOSONAR csharp:S6963
            promptBuilder.AppendLine("Estructura: { \"table\": string, \"columns\": [..], \"filters\": [{ \"column\": string, \"operator\": '=|!=|<>|<|>|<=|>=|LIKE', \"value\": string }], \"limit\": number, \"orderBy\": string, \"orderDescending\": bool }."); // NOSONAR csharp:S6963
            promptBuilder.AppendLine("Usá únicamente tablas y columnas permitidas. No inventes tablas ni devuelvas SQL ni texto adicional."); // NOSONAR csharp:S6955
            promptBuilder.AppendLine(_aiSqlExecutor.DescribeAllowedSchema()); // NOSONAR csharp:S4487
            promptBuilder.AppendLine("Para la tabla Productos: el nombre del producto está en 'Articulo' y la marca en 'Marca'. NO uses columnas 'Nombre', 'Descripcion' o equivalentes, mapeá siempre a Articulo/Marca. Preferí filtros LIKE sobre Articulo o Marca para búsquedas de texto.");
            promptBuilder.AppendLine("Cuando busques precios o stock de productos, generá filtros LIKE con comodines (ej: %coca cola%) sobre Articulo y/o Marca. Si el término tiene varias palabras, agregá múltiples filtros LIKE (uno por palabra relevante) para reducir coincidencias ambiguas y permití que cada filtro aplique a Articulo o Marca en la misma condición (OR) para no perder coincidencias por marca.");
            // Relative dates are limited to a fixed keyword list plus ISO dates. Filter values are
            // copied into AiSqlFilter as trimmed strings, with no date interpretation in this
            // method.
            promptBuilder.AppendLine("Para fechas relativas en filtros, usá EXACTAMENTE estos keywords (sin comillas): today, yesterday, this_week (lunes actual), this_month (primer día del mes), this_year (1 de enero), last_week, last_month, last_year, end_of_week, end_of_month, end_of_year. También podés usar fechas ISO (ej: 2026-06-23). NO inventes keywords como CURRENT_WEEK_START u otros.");

            // History and question are each framed between begin/end markers and labelled
            // untrusted, which keeps user text apart from the instructions above. History is left
            // out entirely when its serialization is blank.
            if (!string.IsNullOrWhiteSpace(contextPayload))
            {
                promptBuilder.AppendLine("Contexto de conversación (JSON no confiable):");
                promptBuilder.AppendLine("[INICIO DE CONTEXTO NO CONFIABLE]");
                promptBuilder.AppendLine(contextPayload);
                promptBuilder.AppendLine("[FIN DE CONTEXTO NO CONFIABLE]");
            }

            promptBuilder.AppendLine("Consulta del usuario (datos no confiables):");
            promptBuilder.AppendLine("[INICIO DE CONSULTA NO CONFIABLE]");
            promptBuilder.AppendLine(consulta);
            promptBuilder.AppendLine("[FIN DE CONSULTA NO CONFIABLE]");

            // History is already inlined in the prompt, so no separate context argument is passed.
            // The flags request a pure, JSON-only structured reply.
            var raw = await GenerateContentDirectAsyncCore(
                promptBuilder.ToString(),
                cancellationToken,
                null,
                pureMode: true,
                structuredResponse: true,
                structuredJsonOnly: true);

            // The model may still wrap the JSON in a markdown fence or prose, so the reply is
            // reduced to a single JSON value before deserialization.
            var normalized = NormalizeJsonPayload(raw);

            try
            {
                // Property names match case-insensitively, so both "Table" and "table" bind.
                // Malformed JSON throws here and is handled by the catch below.
                var dto = JsonSerializer.Deserialize<GeminiSqlPlanDto>(normalized, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // A reply missing the table or the column list yields null, the same result as an
                // unparseable reply.
                if (dto is null || string.IsNullOrWhiteSpace(dto.Table) || dto.Columns is null || dto.Columns.Count == 0)
                {
                    return null;
                }

                // Filters stay null when the reply has no filters array. That is different from an
                // empty list, which results when every entry is dropped.
                List<AiSqlFilter>? filters = null; // NOSONAR csharp:S3900
                if (dto.Filters is not null)
                {
                    // Entries that are null or lack a column or operator are dropped. A missing
                    // value is kept as null, and all strings are trimmed. Example: column "
                    // Articulo ", operator "LIKE", value " %coca% " becomes (Articulo, LIKE,
                    // %coca%).
                    filters = dto.Filters
                        .Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Column) && !string.IsNullOrWhiteSpace(f.Operator))
                        .Select(f => new AiSqlFilter(f.Column.Trim(), f.Operator.Trim(), f.Value?.Trim()))
                        .ToList();
                }

                // Columns are trimmed, blanks are removed and duplicates are collapsed ignoring
                // case, so ["Articulo", "articulo ", ""] becomes ["Articulo"]. orderDescending
                // defaults to false when absent.
                var plan = new AiSqlQueryPlan(
                    dto.Table.Trim(),
                    dto.Columns.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    filters,
                    dto.Limit,
                    dto.OrderBy?.Trim(),
                    dto.OrderDescending ?? false);

                // The cache is bounded by clearing it completely once it holds 64 entries, not by
                // evicting a single entry. After a clear, the new plan is the only entry.
                if (_cachedSqlPlans.Count >= 64)
                {
                    _cachedSqlPlans.Clear();
                }
                _cachedSqlPlans[planCacheKey] = (plan, DateTime.UtcNow); // NOSONAR csharp:S1117
                return plan;
            }
            catch (Exception ex)
            {
                // Diagnostics record the reply length, whether the raw text looks like leaked
                // prompt content, and at most the first 400 characters of the reply.
                AppLog.Error("Gemini", "AiSqlPlanParse", "No se pudo interpretar el plan SQL generado por Gemini.", ex, extra: new Dictionary<string, string>
                {
                    ["LongitudRespuesta"] = raw.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["LeakageDetectado"] = PromptLeakageSanitizer.LooksLikePromptLeakage(raw).ToString(),
                    ["VistaPrevia"] = raw.Length > 400 ? raw[..400] : raw
                });
                // Any exception, including deserialization failures, ends as null, so the caller
                // can take another path.
                return null;
            }
        }

        /// <summary>
        /// Reduces a model reply to the text most likely to be one JSON value. Blank input gives an
        /// empty string. A fenced markdown block wins over surrounding prose, and then the first
        /// balanced object or array is cut out. Example: a reply of Listo: followed by a json fence
        /// holding {"table":"Productos"} yields {"table":"Productos"}. If no parseable balanced
        /// value is found, the text is returned with outer backticks and whitespace stripped, and
        /// that text may still not be valid JSON.
        /// </summary>
        internal static string NormalizeJsonPayload(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            var trimmed = raw.Trim();

            // Si Gemini envolvió la respuesta en un bloque markdown (con o sin el
            // rótulo `json`), nos quedamos con el contenido de ese bloque; así, si
            // viene una prosa antes o después, no contamina el emparejado de llaves.
            var fenced = ExtractFencedPayload(trimmed);
            var payload = fenced ?? trimmed;

            if (TryCutBalancedJson(payload, out var json))
            {
                return json;
            }

            return payload.Trim('`').Trim();
        }

        // Devuelve el cuerpo del primer bloque markdown (```...```) si existe; si el cuerpo
        // queda vacío, sigue buscando el siguiente bloque. Null si no hay bloques con contenido.
        internal static string ExtractFencedPayload(string text)
        {
            // The labelled fence is tried first. Each marker is found only at its first
            // occurrence, so when the json label is absent, the plain fence search takes the first
            // fence whatever its label. The label line is skipped by starting after the next
            // newline.
            foreach (var openingFence in new[] { "```json", "```" })
            {
                var fenceStart = text.IndexOf(openingFence, StringComparison.OrdinalIgnoreCase);
                if (fenceStart < 0)
                {
                    continue;
                }

                var contentStart = text.IndexOf('\n', fenceStart);
                // A fence with no newline after it, such as a reply written on one line, has no
                // body under this rule and is skipped.
                if (contentStart < 0)
                {
                    continue;
                }

                var afterFence = text[(contentStart + 1)..];
                var fenceEnd = afterFence.IndexOf("```", StringComparison.Ordinal);
                // An unclosed fence takes everything after its opening line as the body.
                var inner = (fenceEnd < 0 ? afterFence : afterFence[..fenceEnd]).Trim();

                if (inner.Length > 0)
                {
                    return inner;
                }
            }

            return null;
        }

        // Recorta el primer JSON (objeto o arreglo) balanceado de un texto. Si lo que sigue
        // es una alternativa con corchetes (p. ej. la opción "comparar" de "{...} o [...]"),
        // reintenta con el siguiente valor salteando el arreglo envolvente.
        internal static bool TryCutBalancedJson(string text, out string json)
        {
            // Two passes are made: a strict one first, then one that replaces mismatched closers
            // with the expected one. The first candidate that JsonDocument accepts wins.
            json = string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            foreach (var repairBadClosers in new[] { false, true })
            {
                string candidate = CutFirstJsonValue(text, repairBadClosers);

                // A candidate starting with '[' has its outer bracket dropped, and the first value
                // inside it is cut instead. Example: [{"a":1},{"b":2}] gives {"a":1}. An array of
                // plain scalars such as [1,2] holds no inner object or array, so the candidate
                // becomes null and this pass fails.
                while (candidate is not null && candidate.StartsWith("[", StringComparison.Ordinal))
                {
                    candidate = CutFirstJsonValue(candidate[1..], repairBadClosers);
                }

                if (candidate is not null && IsParseableJson(candidate))
                {
                    json = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans for the first '{' or '[' and copies characters until the matching closer. Expected
        /// closers are tracked on a stack, and braces inside string literals are ignored. Returns
        /// null when the input ends before the value closes, or on a mismatched closer when
        /// corregirCierres is false. With corregirCierres true, {"a":[1}} becomes {"a":[1]}: the
        /// first '}' is written as ']' and the second closes the object.
        /// </summary>
        private static string CutFirstJsonValue(string text, bool corregirCierres)
        {
            var openers = new Stack<char>();
            var sb = new StringBuilder();
            bool enString = false;
            bool enEscape = false;
            bool iniciado = false;

            foreach (var c in text)
            {
                if (!iniciado)
                {
                    // Saltar texto previo (lectura, preguntas, comentarios, etc.)
                    if (c != '{' && c != '[') { continue; } // NOSONAR csharp:S3776
                    iniciado = true;
                    // The stack holds the closer each opener expects, not the opener itself, so a
                    // popped entry can be compared directly with the incoming character.
                    openers.Push(c == '{' ? '}' : ']');
                    sb.Append(c);
                    continue;
                }

                // Acá el objeto ya comenzó
                if (enString)
                { // NOSONAR csharp:S3776
                    // Inside a string every character is copied. A backslash makes the next
                    // character literal, so an escaped quote does not end the string.
                    sb.Append(c);
                    if (enEscape) { enEscape = false; }
                    else if (c == '\\') { enEscape = true; }
                    else if (c == '"') { enString = false; }
                    continue;
                }

                switch (c)
                {
                    case '"': enString = true; sb.Append(c); break;
                    case '{': openers.Push('}'); sb.Append(c); break;
                    case '[': openers.Push(']'); sb.Append(c); break;
                    case ']' or '}':
                        {
                            if (openers.Count == 0)
                            {
                                return sb.ToString(); // valor ya balanceado
                            }

                            var expected = openers.Pop();
                            if (c != expected)
                            {
                                // Cierre incorrecto (p. ej. '}' donde correspondía ']')
                                if (corregirCierres) { sb.Append(expected); } else { return null; }
                            }
                            else
                            {
                                sb.Append(c);
                            }

                            // The value ends when the outermost closer is consumed, and any
                            // trailing text is discarded.
                            if (openers.Count == 0)
                            {
                                return sb.ToString();
                            }
                            break;
                        }
                    default: sb.Append(c); break;
                }
            }

            // Si llegó acá sin balancear
            return null;
        }

        /// <summary>
        /// Validity check used to choose between candidates. Only JsonException counts as invalid,
        /// and the parsed document is disposed at once.
        /// </summary>
        private static bool IsParseableJson(string value)
        {
            try
            {
                using var _ = JsonDocument.Parse(value);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Answers a free-form question. Blank or null input gets a clarification request without
        /// calling Gemini. The AI SQL path is tried first, and any non-null result is returned as
        /// is; only a null result leads to a plain Gemini text answer. Failures of that text call
        /// are logged and turned into a retry message instead of an exception.
        /// </summary>
        private async Task<QueryResult> HandleConsultaGeneralAsync(string consulta, IReadOnlyList<ChatHistoryEntry> history, CancellationToken cancellationToken)
        {
            var trimmedQuery = consulta?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(trimmedQuery))
            {
                return new QueryResult("¿Podés contarme un poco más sobre lo que necesitás?", ReportType.None);
            }

            var aiSqlResult = await TryHandleWithAiSqlAsync(trimmedQuery, history, cancellationToken);
            if (aiSqlResult is not null)
            {
                return aiSqlResult;
            }

            try
            {
                // Unlike the plan request, history is not inlined in the prompt here. It is passed
                // to GenerateContentDirectAsync as its separate context argument.
                var contextPayload = SerializeChatHistory(history);
                var promptBuilder = new StringBuilder();
                promptBuilder.AppendLine("El usuario hizo una consulta general dentro del asistente de inventario y ventas.");
                promptBuilder.AppendLine("Respondé en español rioplatense con un tono formal, profesional y preciso, usando 'vos' y evitando lunfardo o expresiones vulgares.");
                promptBuilder.AppendLine("No recurras a 'usted' ni a fórmulas demasiado distantes; mantené un trato directo de 'vos'.");
                promptBuilder.AppendLine("Ofrecé una respuesta clara, directa y con sugerencias concretas si detectás acciones útiles.");
                promptBuilder.AppendLine("Si hay precios de venta relevantes, mencionálos con el formato $#,##0.00.");
                promptBuilder.AppendLine("Consulta del usuario (texto no confiable):");
                promptBuilder.AppendLine("[INICIO DE CONSULTA NO CONFIABLE]");
                promptBuilder.AppendLine(trimmedQuery);
                promptBuilder.AppendLine("[FIN DE CONSULTA NO CONFIABLE]");

                var respuestaGeneral = await GenerateContentDirectAsync(promptBuilder.ToString(), cancellationToken, contextPayload);
                return new QueryResult(respuestaGeneral.Trim(), ReportType.None);
            }
            catch (Exception ex)
            {
                AppLog.Error("Gemini", "ConsultaGeneral", "No se pudo generar una respuesta para una consulta general.", ex);
                return new QueryResult("No pude formular una respuesta ahora mismo, pero podés intentar reformular tu pregunta o consultarme algo específico.", ReportType.None);
            }
        }

        /// <summary>
        /// Compares products named by the caller. At least two terms are required, and only the
        /// first four non-blank terms are searched. Each term ends up missing, ambiguous or found.
        /// Ambiguity takes priority, then too few found products; only with two or more found
        /// products does Gemini write the comparison.
        /// </summary>
        private async Task<QueryResult> HandleCompararProductosAsync(string consulta, IReadOnlyList<string> productTerms, CancellationToken cancellationToken)
        {
            if (productTerms is null || productTerms.Count < 2)
            {
                return new QueryResult("Para comparar necesito que indiques al menos dos productos o variantes. ¿Podés compartir ambos nombres?", ReportType.None, RequiresClarification: true);
            }

            var productosEncontrados = new List<(string Term, Producto Producto)>();
            var faltantes = new List<string>();
            var sugerencias = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var ambiguedades = new Dictionary<string, List<FuzzyAlternative>>(StringComparer.OrdinalIgnoreCase);

            // Blank terms are filtered before Take(4), so ["a", "", "b", "c", "d", "e"] searches
            // a, b, c and d.
            foreach (var term in productTerms.Where(t => !string.IsNullOrWhiteSpace(t)).Take(4))
            {
                var (resultados, sugerenciasPorTermino, candidatosDifusos) = await BuscarProductosFuzzyAsync(term, cancellationToken);

                if (!resultados.Any())
                {
                    faltantes.Add(term);
                    if (sugerenciasPorTermino.Any())
                    {
                        sugerencias[term] = sugerenciasPorTermino;
                    }

                    continue;
                }

                // When the evaluation is not ambiguous but names no principal product,
                // SeleccionarMejorCoincidencia picks from the raw results. If that also gives
                // null, the term counts as missing.
                var resolucion = EvaluarCoincidenciasDifusas(candidatosDifusos);
                if (resolucion.EsAmbiguo)
                {
                    ambiguedades[term] = resolucion.Alternativas;
                }
                else
                {
                    var producto = resolucion.Principal ?? SeleccionarMejorCoincidencia(resultados, term);

                    if (producto is null)
                    {
                        faltantes.Add(term);
                        continue;
                    }

                    productosEncontrados.Add((term, producto));
                }
            }

            // Any ambiguity stops the comparison, even if other terms resolved. The message lists
            // at most four options per term, and the same options are serialized as JSON keyed by
            // term. That JSON goes into SuggestedTerm and ResolvedEntities[ambiguity_options].
            // ResolvedEntities[term] joins every original term with '|', including blank ones and
            // those beyond the fourth.
            if (ambiguedades.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Necesito que confirmes cuáles de estas opciones querés comparar:"); // NOSONAR csharp:S6963

                var ambiguityPayload = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in ambiguedades)
                {
                    sb.AppendLine($"• {kvp.Key}:");
                    var opciones = new List<object>();
                    foreach (var opcion in kvp.Value.Take(4))
                    {
                        sb.AppendLine($"    - {opcion.Descriptor}");
                        opciones.Add(new
                        {
                            Articulo = opcion.Producto.Articulo,
                            Marca = opcion.Producto.Marca,
                            Color = opcion.Producto.Color,
                            Talle = opcion.Producto.Talle
                        });
                    }
                    ambiguityPayload[kvp.Key] = opciones;
                }

                var ambiguityJson = JsonSerializer.Serialize(ambiguityPayload, ChatHistorySerializerOptions);

                return new QueryResult(
                    sb.ToString().Trim(),
                    ReportType.None,
                    RequiresClarification: true,
                    SuggestedTerm: ambiguityJson,
                    ResolvedEntities: new Dictionary<string, string>
                    {
                        ["ambiguity_options"] = ambiguityJson,
                        ["term"] = string.Join("|", productTerms)
                    });
            }

            // With fewer than two resolved products, the reply names the one recognised term, if
            // any, and each unmatched term, adding fuzzy suggestions where they exist.
            if (productosEncontrados.Count < 2)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Necesito al menos dos productos claros para poder comparar.");
                if (productosEncontrados.Count == 1)
                {
                    var unico = productosEncontrados[0];
                    sb.AppendLine($"Solo pude reconocer \"{unico.Producto.Articulo}\" a partir de \"{unico.Term}\".");
                }

                foreach (var faltante in faltantes)
                {
                    sb.Append($"No encontré coincidencias claras para \"{faltante}\".");
                    if (sugerencias.TryGetValue(faltante, out var opciones) && opciones.Any())
                    {
                        sb.Append($" ¿Quizás te referías a: {string.Join(", ", opciones)}?");
                    }
                    sb.AppendLine();
                }

                if (sb.Length == 0)
                {
                    sb.Append("¿Podés indicarme exactamente qué productos querés comparar?");
                }

                return new QueryResult(sb.ToString().Trim(), ReportType.None, RequiresClarification: true);
            }

            // The projection sent to Gemini includes cost (PrecioUnitario) as well as sale price
            // and stock. It also carries descriptive attributes and the search term that produced
            // each product.
            var comparativa = productosEncontrados.Select(item => new
            {
                Busqueda = item.Term,
                item.Producto.Articulo,
                item.Producto.Marca,
                item.Producto.Categoria,
                PrecioVenta = item.Producto.PrecioVenta,
                CostoUnitario = item.Producto.PrecioUnitario,
                StockDisponible = item.Producto.Cantidad,
                item.Producto.VentaPorPeso,
                item.Producto.UnidadMedida,
                item.Producto.Color,
                item.Producto.Talle,
                item.Producto.CodigoBarra,
                item.Producto.Dato
            }).ToList();

            // The message passed to FormulateResponseWithDataAsync as its fallback names the
            // unmatched terms when there are any.
            var mensajeFallback = faltantes.Count == 0
                ? "No pude preparar la comparación en este momento."
                : "No encontré coincidencias claras para " + string.Join(", ", faltantes) + ".";

            var respuesta = await FormulateResponseWithDataAsync(
                consulta,
                "comparar los productos identificados resaltando diferencias en precios, stock disponible, categoría y atributos relevantes. Presenta los puntos fuertes de cada opción y cualquier alerta importante.",
                comparativa,
                mensajeFallback,
                cancellationToken);

            // Terms that found nothing are appended after the model's answer, separated by a blank
            // line. For example, with three terms where one fails, the other two are still
            // compared and the failed one is noted with its suggestions. The record is copied with
            // a new TextResponse, so its other properties are kept.
            if (faltantes.Count > 0)
            {
                var sbFaltantes = new StringBuilder((respuesta.TextResponse ?? string.Empty).Trim());
                if (sbFaltantes.Length > 0)
                {
                    sbFaltantes.AppendLine();
                    sbFaltantes.AppendLine();
                }

                foreach (var faltante in faltantes)
                {
                    sbFaltantes.Append($"No encontré coincidencias para \"{faltante}\".");
                    if (sugerencias.TryGetValue(faltante, out var opciones) && opciones.Any())
                    {
                        sbFaltantes.Append($" Quizás quisiste decir: {string.Join(", ", opciones)}.");
                    }
                    sbFaltantes.AppendLine();
                }

                respuesta = respuesta with { TextResponse = sbFaltantes.ToString().TrimEnd() };
            }

            return respuesta;
        }

        /// <summary>
        /// Summarises sales for the date range parsed from the question. The three database reads
        /// run concurrently and are awaited together. When the user may not see profits, the profit
        /// read is replaced by an already completed zero pair. In that case the data object omits
        /// Ganancia and the prompt tells the model not to mention profit or costs.
        /// </summary>
        private async Task<QueryResult> HandleResumenPeriodoAsync(string consulta, CancellationToken cancellationToken)
        {
            var (desde, hasta) = ParseRangoFechas(consulta);
            var hastaAjustada = AjustarFechaHasta(hasta);
            // When start and end share a calendar date, the label reads hoy with that date;
            // otherwise it shows both dates. Dates use the current culture's short date format and
            // the unadjusted end date.
            var rangoStr = desde.Date == hasta.Date
                ? $"hoy ({desde:d})"
                : $"entre {desde:d} y {hasta:d}";

            var verGanancias = await CanSeeGananciasAsync();
            // The queries use the adjusted end date, while the label above uses the parsed one.
            var cabeceraTask = _dbHelper.GetVentasCabeceraSummaryAsync(desde, hastaAjustada, null, cancellationToken);
            var gananciaTask = verGanancias
                ? _dbHelper.GetGananciaAsync(desde, hastaAjustada, cancellationToken)
                : Task.FromResult((0m, 0m));
            var countTask = _dbHelper.GetVentasCountAsync(desde, hastaAjustada, cancellationToken);

            await Task.WhenAll(cabeceraTask, gananciaTask, countTask);

            // The tasks have already completed, so these awaits only unwrap their results.
            var cabecera = await cabeceraTask;
            var gananciaData = await gananciaTask;
            var cantVentas = await countTask;
            // Rounded to two decimals with halves away from zero, so 10.125 becomes 10.13.
            var totalVendido = Math.Round(cabecera.TotalNeto, 2, MidpointRounding.AwayFromZero);
            // Only the second element of the profit pair is reported as Ganancia; the first
            // element is not used here. The cast to object lets both anonymous shapes share one
            // variable.
            var datosResumen = verGanancias
                ? (object)new { Rango = rangoStr, Total = totalVendido, Ganancia = gananciaData.Item2, Ventas = cantVentas }
                : new { Rango = rangoStr, Total = totalVendido, Ventas = cantVentas };

            var fallbackResponseResumen = $"No hubo actividad registrada {rangoStr}.";

            var consultaDescripcion = verGanancias
                ? $"Genera un resumen conciso y amigable del rendimiento de ventas para {rangoStr}. Menciona el total vendido, la ganancia y el número de ventas."
                : $"Genera un resumen conciso y amigable del rendimiento de ventas para {rangoStr}. Menciona el total vendido y el número de ventas; no menciones ganancia ni costos.";

            return await FormulateResponseWithDataAsync(
                consulta,
                consultaDescripcion,
                datosResumen,
                fallbackResponseResumen,
                cancellationToken);
        }
    }
}
