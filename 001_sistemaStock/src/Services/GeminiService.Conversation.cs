/*
 * Holds the static lookup tables and helper types behind a Gemini-backed chat for a stock system:
 * Spanish keyword lists, allowed intents, entity keys and media types, and JSON options.
 * ConversationContext is built from chat history by taking the newest value of each entity key. It
 * then fills the gaps in a new request's entities and records which values came from memory, so
 * ContextAugmentation can add a Spanish note saying what was assumed. FallbackChainState carries
 * the attempted models, priority order, stopwatch and time budget shared by the fallback methods.
 * TryActivateNextFallback walks that priority list and activates untried models through
 * TryActivatePlannedFallback. FollowUpHintsBuilder collects deduplicated hints and period ranges,
 * and the SQL plan DTOs map a JSON query plan.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using sistemaStock.Helpers;

namespace sistemaStock.Services
{
    public partial class GeminiService : IGeminiService
    {
        private static readonly TimeSpan ChatFallbackCooldown = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Spanish (Argentina) culture, for formatting and parsing numbers and dates with that
        /// locale's separators.
        /// </summary>
        private static readonly CultureInfo ArgCulture = new("es-AR");
        /// <summary>
        /// UTF-8 encoding that writes no byte-order mark, so output starts directly with the
        /// content bytes.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        private static readonly JsonSerializerOptions ChatHistorySerializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Only image and audio formats are listed, and the comparison ignores case, so "IMAGE/PNG"
        /// matches "image/png".
        /// </summary>
        private static readonly HashSet<string> AllowedMediaMimeTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "image/png",
            "image/jpeg",
            "image/webp",
            "image/gif",
            "image/bmp",
            "audio/mpeg",
            "audio/wav",
            "audio/ogg",
            "audio/flac",
            "audio/mp4",
            "audio/aac",
            "audio/webm"
        };

        /// <summary>
        /// Most greetings appear both with and without accents ("buen dia" and "buen día"), so both
        /// spellings are covered without normalizing the text first.
        /// </summary>
        private static readonly string[] GreetingKeywords = new[]
        {
            "hola",
            "holis",
            "buenas",
            "buenas tardes",
            "buenas noches",
            "buen dia",
            "buen día",
            "qué tal",
            "que tal",
            "buenos dias",
            "buenos días"
        };

        /// <summary>
        /// Case-insensitive set of intent names. Some intents that do have keywords in
        /// FallbackIntentKeywords are absent here, such as sin_stock, top_talle, top_color,
        /// proveedor_info and analisis_rentabilidad.
        /// </summary>
        private static readonly HashSet<string> SupportedSuggestionIntents = new(StringComparer.OrdinalIgnoreCase)
        {
            "ventas",
            "resumen_periodo",
            "comparacion_periodos",
            "ganancia",
            "detalle",
            "precio",
            "preciounitario",
            "stock",
            "top",
            "categoria",
            "productos_lentos",
            "bajo_stock",
            "reponer_urgente",
            "comparar_productos",
            "proveedor_productos",
            "producto_proveedor",
            "metodo_pago",
            "facturacion",
            "notas_resumen",
            "notas_listado",
            "general_query",
            "ayuda"
        };

        /// <summary>
        /// Besides the keys ConversationContext tracks, this set also accepts "intent" and
        /// "excluded_terms". Lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> AllowedInterpretationEntityKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "intent",
            "term",
            "product",
            "item",
            "article",
            "provider",
            "brand",
            "category",
            "size",
            "color",
            "concept",
            "date_range",
            "date_range_1",
            "date_range_2",
            "period_start",
            "period_end",
            "comparison_subject",
            "product_a",
            "product_b",
            "product_c",
            "products",
            "excluded_terms"
        };

        /// <summary>
        /// Mixes full phrases ("forma de pago"), accent variants and very short tokens such as
        /// "qr", "mp" and "link".
        /// </summary>
        private static readonly string[] PaymentKeywords = new[]
        {
            "medio de pago",
            "metodo de pago",
            "método de pago",
            "forma de pago",
            "tarjeta",
            "debito",
            "débito",
            "credito",
            "crédito",
            "efectivo",
            "qr",
            "mercado pago",
            "mp",
            "posnet",
            "link",
            "transferencia"
        };

        /// <summary>
        /// Case-insensitive set of intents; metodo_pago itself is not among them.
        /// </summary>
        private static readonly HashSet<string> PaymentIntentOverrides = new(StringComparer.OrdinalIgnoreCase)
        {
            "top",
            "detalle",
            "ventas",
            "general_query",
            "resumen_periodo",
            "comparacion_periodos",
            "facturacion"
        };

        /// <summary>
        /// Entries are word stems rather than whole words: "investig" and "averigu" each cover
        /// several conjugated forms when used as a substring test.
        /// </summary>
        private static readonly string[] DeferredInvestigateKeywords = new[]
        {
            "investig",
            "averigu",
            "revis",
            "analiz",
            "consult",
            "cheque",
            "verificar",
            "mirar",
            "buscar"
        };

        /// <summary>
        /// Mixes Spanish phrases, the stem "despu" (covering both spellings of después) and one
        /// English phrase, "get back".
        /// </summary>
        private static readonly string[] DeferredLaterKeywords = new[]
        {
            "responder",
            "respondo",
            "responderé",
            "luego",
            "despu",
            "mas tarde",
            "más tarde",
            "te aviso",
            "te respondo",
            "te responderé",
            "get back",
            "te cuento",
            "te digo"
        };

        /// <summary>
        /// One chat turn. Entities and Tags are optional and stay null when absent, which the
        /// serializer options then omit. ConversationContext.FromHistory reads only Entities.
        /// </summary>
        private sealed record ChatHistoryEntry(
            string Role,
            string Content,
            Dictionary<string, string>? Entities = null,
            IReadOnlyList<string>? Tags = null);

        private sealed partial record ContextAugmentation(
            Dictionary<string, string> Entities,
            Dictionary<string, string> AssumedValues)
        {
            /// <summary>
            /// True once at least one key was filled from remembered context. An empty
            /// AssumedValues means every entity came from the current request.
            /// </summary>
            public bool UsedMemory => AssumedValues.Count > 0;

            /// <summary>
            /// Returns null when nothing was assumed or when every description comes back blank.
            /// Otherwise it builds one Spanish sentence listing the assumed values.
            /// </summary>
            public string? BuildAssumptionNote()
            {
                if (!UsedMemory)
                {
                    return null;
                }

                var descriptions = new List<string>();
                // Each assumed pair is turned into text by DescribeAssumedEntity, and blank
                // results are dropped rather than left as empty slots in the list.
                foreach (var pair in AssumedValues)
                {
                    var description = DescribeAssumedEntity(pair.Key, pair.Value);
                    if (!string.IsNullOrWhiteSpace(description))
                    {
                        descriptions.Add(description);
                    }
                }

                // UsedMemory can be true while every description is blank, so this second null
                // check is still needed.
                if (descriptions.Count == 0)
                {
                    return null;
                }

                // Joins the list Spanish-style. With descriptions a, b and c, the first two are
                // joined with ", " and the last is added with " y ", giving "a, b y c". A single
                // description is used as is.
                var joined = descriptions.Count == 1
                    ? descriptions[0]
                    : string.Join(", ", descriptions.Take(descriptions.Count - 1)) + " y " + descriptions[descriptions.Count - 1];

                return "Nota: tomé " + joined + " del contexto de la conversación.";
            }
        }

        /// <summary>
        /// Snapshot of the newest value per entity key across the history, plus the last intent.
        /// The private constructor means it is only created through FromHistory, and its maps are
        /// not changed afterwards.
        /// </summary>
        private sealed class ConversationContext
        {
            /// <summary>
            /// Keys that may be carried over from earlier turns. "intent" is handled separately.
            /// "concept" is listed, but ShouldReuseKeyForIntent always rejects it.
            /// </summary>
            private static readonly string[] KeysToTrack = new[]
            {
                "product",
                "term",
                "item",
                "article",
                "brand",
                "provider",
                "category",
                "size",
                "color",
                "date_range",
                "date_range_1",
                "date_range_2",
                "period_start",
                "period_end",
                "comparison_subject",
                "product_a",
                "product_b",
                "product_c",
                "products",
                "concept"
            };

            /// <summary>
            /// Only requests resolved to one of these intents inherit remembered date_range,
            /// period_start or period_end values.
            /// </summary>
            private static readonly HashSet<string> DateRangeIntents = new(StringComparer.OrdinalIgnoreCase)
            {
                "ventas",
                "ganancia",
                "resumen_periodo",
                "comparacion_periodos",
                "metodo_pago",
                "facturacion",
                "analisis_rentabilidad",
                "top",
                "top_talle",
                "top_color",
                "notas_resumen",
                "notas_listado",
                "productos_lentos",
                "reponer_urgente"
            };

            /// <summary>
            /// Newest non-blank value per trimmed key, with keys compared ignoring case. It can
            /// also hold "intent", which TryGetEntity can return.
            /// </summary>
            private readonly Dictionary<string, string> _latestEntities;
            private readonly string? _lastIntent;

            private ConversationContext(Dictionary<string, string> latestEntities, string? lastIntent)
            {
                _latestEntities = latestEntities;
                _lastIntent = lastIntent;
            }

            /// <summary>
            /// Null or empty history yields an empty context with no last intent. The loop runs
            /// from the last entry back to the first, so the first value met for a key is the
            /// newest. For example, with entries {product: "remera"} and then {product: "buzo"},
            /// the result is product = "buzo".
            /// </summary>
            public static ConversationContext FromHistory(IReadOnlyList<ChatHistoryEntry>? history)
            {
                if (history == null || history.Count == 0)
                {
                    return new ConversationContext(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), null);
                }

                var entities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string? lastIntent = null;

                for (var index = history.Count - 1; index >= 0; index--)
                {
                    var entry = history[index];
                    // The null-conditional skips null entries inside the list as well as entries
                    // with no entities.
                    if (entry?.Entities == null || entry.Entities.Count == 0)
                    {
                        continue;
                    }

                    foreach (var pair in entry.Entities)
                    {
                        if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
                        {
                            continue;
                        }

                        // Keys are trimmed and compared ignoring case, so " Product" and "product"
                        // count as the same key. Only the first, newest occurrence is stored.
                        var key = pair.Key.Trim();
                        if (!entities.ContainsKey(key))
                        {
                            entities[key] = pair.Value.Trim();
                        }

                        // Takes the newest non-blank intent, which is the same value stored under
                        // "intent" in the entities map.
                        if (string.Equals(key, "intent", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(lastIntent))
                        {
                            lastIntent = pair.Value.Trim();
                        }
                    }
                }

                return new ConversationContext(entities, lastIntent);
            }

            /// <summary>
            /// Builds a fresh map. Cleaned incoming entities go in first; then each tracked key
            /// that is still missing is filled from memory if the target intent allows it. Every
            /// value filled this way is also copied into the assumed map so the note can mention
            /// it. The incoming dictionary itself is not modified.
            /// </summary>
            public ContextAugmentation AugmentEntities(string? currentIntent, Dictionary<string, string>? incomingEntities)
            {
                var entities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var assumed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // A blank current intent falls back to the remembered one for the date-reuse
                // decision. For example, with currentIntent null and _lastIntent "ventas", a
                // remembered date_range is reused.
                var targetIntent = string.IsNullOrWhiteSpace(currentIntent) ? _lastIntent : currentIntent;

                if (incomingEntities != null)
                {
                    foreach (var pair in incomingEntities)
                    {
                        if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
                        {
                            continue;
                        }

                        // Keys and values are trimmed. If two incoming keys differ only in case or
                        // spacing, the later one overwrites the earlier one. Incoming values
                        // always win over memory.
                        entities[pair.Key.Trim()] = pair.Value.Trim();
                    }
                }

                foreach (var key in KeysToTrack)
                {
                    if (!ShouldReuseKeyForIntent(key, targetIntent))
                    {
                        continue;
                    }

                    if (entities.TryGetValue(key, out var existing) && !string.IsNullOrWhiteSpace(existing))
                    {
                        continue;
                    }

                    // Example: incoming {product: "remera"}, memory {brand: "B", date_range: "R"},
                    // intent "stock". Brand B is added and marked assumed. date_range is skipped
                    // because "stock" is not a date intent.
                    if (_latestEntities.TryGetValue(key, out var remembered) && !string.IsNullOrWhiteSpace(remembered))
                    {
                        entities[key] = remembered;
                        assumed[key] = remembered;
                    }
                }

                // Intent priority is: an intent already in the incoming entities, then
                // currentIntent, then the remembered intent. An intent taken from memory is not
                // added to the assumed map, so it never appears in the note.
                if (!entities.ContainsKey("intent") && !string.IsNullOrWhiteSpace(currentIntent))
                {
                    entities["intent"] = currentIntent;
                }
                else if (!entities.ContainsKey("intent") && !string.IsNullOrWhiteSpace(_lastIntent))
                {
                    entities["intent"] = _lastIntent;
                }

                return new ContextAugmentation(entities, assumed);
            }

            /// <summary>
            /// Null gives an empty array, and two or more terms come back as an unchanged copy.
            /// With fewer than two, remembered product, product_a, product_b, term and article
            /// values are appended in that order. Blanks and case-insensitive duplicates are
            /// skipped, and the loop stops at two. For example, ["buzo"] with remembered product
            /// "remera" becomes ["buzo", "remera"].
            /// </summary>
            public IReadOnlyList<string> AugmentComparisonTerms(IReadOnlyList<string>? currentTerms)
            {
                if (currentTerms == null)
                {
                    return Array.Empty<string>();
                }

                // Copies the terms so the caller's list is never altered.
                var merged = new List<string>(currentTerms);
                if (merged.Count < 2)
                {
                    var fallbackKeys = new[] { "product", "product_a", "product_b", "term", "article" };
                    foreach (var key in fallbackKeys)
                    {
                        if (!_latestEntities.TryGetValue(key, out var stored) || string.IsNullOrWhiteSpace(stored))
                        {
                            continue;
                        }

                        if (!merged.Contains(stored, StringComparer.OrdinalIgnoreCase))
                        {
                            merged.Add(stored);
                        }

                        if (merged.Count >= 2)
                        {
                            break;
                        }
                    }
                }

                return merged;
            }

            /// <summary>
            /// The out value is set to an empty string even when the method returns false. The
            /// method returns true only for a stored non-blank value. The key is not trimmed here,
            /// but the lookup ignores case.
            /// </summary>
            public bool TryGetEntity(string key, out string? value)
            {
                value = string.Empty;
                if (string.IsNullOrWhiteSpace(key))
                {
                    return false;
                }

                if (_latestEntities.TryGetValue(key, out var stored) && !string.IsNullOrWhiteSpace(stored))
                {
                    value = stored;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// A blank key returns false, and "concept" is never reused. Date keys are reused only
            /// when the intent is non-blank and in DateRangeIntents; every other key is always
            /// reused. For example, date_range_2 with "comparacion_periodos" returns true, but with
            /// "precio" it returns false.
            /// </summary>
            private static bool ShouldReuseKeyForIntent(string key, string? intent)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    return false;
                }

                var normalizedKey = key.Trim().ToLowerInvariant();
                if (normalizedKey == "concept")
                {
                    return false;
                }

                if (normalizedKey.StartsWith("date_range", StringComparison.Ordinal) ||
                    normalizedKey == "period_start" ||
                    normalizedKey == "period_end")
                {
                    return !string.IsNullOrWhiteSpace(intent) && DateRangeIntents.Contains(intent!);
                }

                return true;
            }
        }

        /// <summary>
        /// Maps intent names to trigger phrases. The dictionary uses the default case-sensitive key
        /// comparer. Some phrases appear under more than one entry: "rentabilidad" is under both
        /// ganancia and analisis_rentabilidad, and "que tal" is under resumen_periodo and also in
        /// GreetingKeywords.
        /// </summary>
        private static readonly Dictionary<string, string[]> FallbackIntentKeywords = new()
        {
            ["precio"] = new[] { "precio", "precios", "costo", "valor", "cuánto cuesta", "cuanto cuesta" },
            ["preciounitario"] = new[] { "unitario", "pu", "precio unitario", "costo unitario" },
            ["stock"] = new[] { "stock", "existencias", "inventario", "cantidad", "cuántos hay", "cuantos hay", "cuanto tengo de", "cuanto tengo", "cuanto stock tengo de", "talle", "talles", "color", "colores" },
            ["sin_stock"] = new[] { "sin stock", "agotado", "agotados", "no hay", "no tengo" },
            ["bajo_stock"] = new[] { "bajo stock", "poco stock", "stock bajo", "quedan pocos" },
            ["categoria"] = new[] { "categoria", "categoría", "tipo", "clase", "rubro" },
            ["ventas"] = new[] { "ventas", "vendí", "vendi", "vendiste", "vendidos", "que vendi", "productos vendi", "informe de ventas", "informe de productos vendidos", "listado de ventas" },
            ["ganancia"] = new[] { "ganancia", "beneficio", "margen", "rentabilidad", "cuánto gané", "cuanto gane", "ganancias" },
            ["top"] = new[] { "más vendidos", "mas vendidos", "top", "mejores vendidos", "productos estrella" },
            ["top_talle"] = new[] { "talle mas vendido", "talle se vendio mas", "talles mas vendidos", "talles se venden mas" },
            ["top_color"] = new[] { "color mas vendido", "color se vende mas", "colores mas vendidos", "que colores se venden mas" },
            ["detalle"] = new[] { "articulo", "producto", "marca", "detalle", "datos", "información", "ver ficha", "ver detalle" },
            ["proveedor_info"] = new[] { "contacto de", "direccion de", "datos de", "telefono de", "quien es" },
            ["proveedor_productos"] = new[] { "productos de", "que vende", "que suministra", "articulos de" },
            ["producto_proveedor"] = new[] { "quien provee", "quien vende", "proveedor de", "suministra" },
            ["resumen_periodo"] = new[] { "resumen", "reporte rapido", "que tal", "cómo fue", "como fue", "pantallazo" },
            ["comparacion_periodos"] = new[] { "comparar", "vs", "versus", "diferencia entre", "comparado con" },
            ["productos_lentos"] = new[] { "productos lentos", "lentos", "no se vende", "estancado", "baja rotacion", "poco movimiento" },
            ["reponer_urgente"] = new[] { "reponer", "reponer urgente", "urgente", "critico", "pedir ya", "stock critico", "se acaba rapido" },
            ["analisis_rentabilidad"] = new[] { "rentabilidad", "mas rentable", "mayor ganancia", "analisis por", "rendimiento por" },
            ["metodo_pago"] = new[] { "metodo de pago", "método de pago", "forma de pago", "pago mas usado", "pago más usado", "pago mas utilizado" },
            ["facturacion"] = new[] { "facturacion", "facturación", "facture", "facturado", "total facturado" },
            ["ayuda"] = new[] { "que podes hacer", "que puedes hacer", "ayuda", "funciones", "como funciona" },
            ["notas_resumen"] = new[] { "resumen de notas", "impacto de notas", "total notas", "notas de credito", "notas de crédito", "notas de debito", "notas de débito", "nota de credito", "nota de crédito", "nota de debito", "nota de débito", "notas credito", "notas débito", "saldo de notas", "notas" },
            ["notas_listado"] = new[] { "listar notas", "listado de notas", "lista de notas", "mostrame notas", "mostrar notas", "ver notas", "notas emitidas", "notas generadas", "últimas notas", "ultimas notas" }
        };

        /// <summary>
        /// Case-insensitive set of the price, stock, category, detail and provider intents. None of
        /// the period or report intents is in it.
        /// </summary>
        private static readonly HashSet<string> IntentsRequiringEntity = new(StringComparer.OrdinalIgnoreCase)
        {
            "precio",
            "preciounitario",
            "stock",
            "categoria",
            "detalle",
            "proveedor_info",
            "proveedor_productos",
            "producto_proveedor"
        };

        // Preguntas por cantidad de colaboradores (ej. "cuántos empleados hay").
        private static readonly Regex EmployeeCountQuestion = new(
            @"\b(cuant[oa]s|cantidad de|numero de)\s+(empleados?|usuarios?|vendedor(es)?|cajer[oa]s?)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Headings are written in lowercase without accents ("navegacion", "diagnostico"), and
        /// their order runs from procedure headings down to diagnosis.
        /// </summary>
        private static readonly string[] SupportSectionPriorityHeadings =
        {
            "procedimiento",
            "procedimiento seguro",
            "procedimiento de cambio",
            "pasos",
            "navegacion",
            "manual",
            "diagnostico",
            "sistema lento colgado o sin responder"
        };

        /// <summary>
        /// Uses an ordinal, case-sensitive comparer, and every entry is lowercase without accents.
        /// A word therefore matches only if it is already in that form. Every entry has at least
        /// three letters.
        /// </summary>
        private static readonly HashSet<string> SupportSectionQuestionNoise = new(StringComparer.Ordinal)
        {
            "ademas",
            "como",
            "con",
            "cuanta",
            "cuantas",
            "cuanto",
            "cuantos",
            "cual",
            "cuales",
            "cuando",
            "del",
            "desde",
            "donde",
            "entonces",
            "esa",
            "esas",
            "ese",
            "esos",
            "esta",
            "este",
            "esto",
            "forma",
            "funciona",
            "hace",
            "hacer",
            "hago",
            "hay",
            "las",
            "los",
            "manera",
            "mejor",
            "necesito",
            "para",
            "podria",
            "porque",
            "puedo",
            "quiero",
            "sirve",
            "sistema",
            "sobre",
            "tambien",
            "tengo",
            "una",
            "unas",
            "uno",
            "unos"
        };

        // Campos del schema que contienen un monto en pesos.
        private static readonly HashSet<string> CostFieldNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Precio",
            "PrecioUnitario",
            "PrecioCostoUnitario",
            "CostoUnitarioAlVender"
        };

        /// <summary>
        /// Returns true when the column name contains "esperad" (covering esperado, esperada,
        /// esperados) or "diferencia", ignoring case. Null or blank names return false. For
        /// example, "TotalEsperado" returns true and "StockActual" returns false.
        /// </summary>
        internal static bool IsExpectedOrDifferenceColumn(string columna)
        {
            return !string.IsNullOrWhiteSpace(columna)
                   && (columna.Contains("esperad", StringComparison.OrdinalIgnoreCase)
                       || columna.Contains("diferencia", StringComparison.OrdinalIgnoreCase));
        }

        // Estado compartido de una cadena de fallback y su tope de espera.
        private sealed class FallbackChainState
        {
            /// <summary>
            /// Models already switched to in this chain. TryActivatePlannedFallback skips any model
            /// in this set and adds a model only after a successful switch, so each model is
            /// activated at most once per chain.
            /// </summary>
            public System.Collections.Generic.HashSet<string> attemptedModels;
            /// <summary>
            /// Order in which fallback models are tried by TryActivateNextFallback.
            /// </summary>
            public System.Collections.Generic.List<string> fallbackPriority;
            public System.Collections.Generic.List<TimeSpan> transientDelays;
            /// <summary>
            /// Measures time since the chain started. It is compared against chainBudget before
            /// another model or wait is allowed.
            /// </summary>
            public System.Diagnostics.Stopwatch totalSw;
            public System.TimeSpan chainBudget;
            /// <summary>
            /// Seconds reserved for one more call whenever the remaining budget is checked.
            /// </summary>
            public int perCallTimeoutSeconds;
            /// <summary>
            /// Reset to zero each time a new model is activated, so retry counting starts fresh for
            /// that model.
            /// </summary>
            public int transientAttempt;
            /// <summary>
            /// Included as "Detalle" in the fallback log entry.
            /// </summary>
            public string? lastFailureDetail;

            public FallbackChainState(System.Collections.Generic.HashSet<string> attemptedModels, System.Collections.Generic.List<string> fallbackPriority, System.Collections.Generic.List<TimeSpan> transientDelays, System.Diagnostics.Stopwatch totalSw, System.TimeSpan chainBudget, int perCallTimeoutSeconds, int transientAttempt, string? lastFailureDetail)
            {
                this.attemptedModels = attemptedModels;
                this.fallbackPriority = fallbackPriority;
                this.transientDelays = transientDelays;
                this.totalSw = totalSw;
                this.chainBudget = chainBudget;
                this.perCallTimeoutSeconds = perCallTimeoutSeconds;
                this.transientAttempt = transientAttempt;
                this.lastFailureDetail = lastFailureDetail;
            }
        }

        // True si todavia queda tiempo para esperar el delay pedido y hacer un intento mas
        // dentro del tope de la cadena.
        private static bool CanWaitWithinBudget(System.TimeSpan wait, ref FallbackChainState a)
        {
            // Requires elapsed time, plus the wait, plus one full call timeout, to fit in the
            // budget. For example, 20 s elapsed, a 5 s wait, a 30 s timeout and a 60 s budget give
            // 55 ≤ 60, so the result is true. At 30 s elapsed the total is 65, so the result is
            // false. Exactly reaching the budget still counts as fitting.
            return a.totalSw.Elapsed + wait + TimeSpan.FromSeconds(a.perCallTimeoutSeconds) <= a.chainBudget;
        }

        /// <summary>
        /// Returns false with no error for a blank or already-attempted target, so the caller moves
        /// on to the next candidate. On success it logs, switches, stamps the activation time,
        /// records the attempt and resets the retry count. On an exception it logs and returns
        /// false with an error.
        /// </summary>
        private bool TryActivatePlannedFallback(
            string? targetModel,
            string logMessagePrefix,
            bool isRateLimited,
            out GeminiServiceException? activationError,
            ref FallbackChainState a)
        {
            activationError = null;
            // The blank check runs first, so a null target never reaches the set lookup.
            if (string.IsNullOrWhiteSpace(targetModel) || a.attemptedModels.Contains(targetModel))
            {
                return false;
            }

            try
            {
                AppLog.Advertencia(
                    "Gemini",
                    "FallbackModelo",
                    "Se activa un modelo alternativo de Gemini.",
                    "FALLBACK",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        ["ModeloAnterior"] = _currentModelName,
                        ["ModeloAlternativo"] = targetModel!,
                        ["Motivo"] = logMessagePrefix,
                        ["Detalle"] = a.lastFailureDetail
                    });

                // The switch happens before the model is marked as attempted. If SwitchModel
                // throws, the model stays unmarked and no activation time is stamped.
                SwitchModel(targetModel);
                _fallbackActivatedAtUtc = UtcNow();
                a.attemptedModels.Add(targetModel!);
                a.transientAttempt = 0;
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Gemini",
                    "FallbackModelo",
                    "No se pudo inicializar el modelo alternativo de Gemini.",
                    ex,
                    "FALLA",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        ["ModeloAnterior"] = _currentModelName,
                        ["ModeloAlternativo"] = targetModel!
                    });

                // A quota failure is reported as rate-limited and not transient. A saturation
                // failure is reported as transient. The message text differs to match each case.
                activationError = new GeminiServiceException(
                    isRateLimited
                        ? "El modelo activo superó la cuota y no se pudo activar el modelo alternativo. Revisá la configuración."
                        : "El modelo activo está saturado y no se pudo activar el modelo alternativo. Revisá la configuración.",
                    ex,
                    isTransient: !isRateLimited,
                    isConfiguration: false,
                    isRateLimited: isRateLimited);
                return false;
            }
        }

        // Recorre la cadena de modelos disponibles (en orden) y activa el primero que este
        // listo para probar. Devuelve true cuando se logro activar uno para reintentar; false
        // cuando ya no quedan candidatos o el tiempo total de espera supera el tope.
        private bool TryActivateNextFallback(string logMessagePrefix, bool isRateLimited, out GeminiServiceException? activationError, ref FallbackChainState a)
        {
            // First checks whether one more call still fits in the budget. Then it tries
            // candidates in priority order: the first activation returns true, and the first
            // activation error stops the loop and is passed back. Returning false with a null
            // error means there are no candidates left. Returning false with an error means a
            // model failed to start.
            activationError = null;

            // Example: 50 s elapsed plus a 15 s per-call timeout is 65 s, which exceeds a 60 s
            // budget, so no more models are tried. This check does not include any extra wait.
            if (a.totalSw.Elapsed + TimeSpan.FromSeconds(a.perCallTimeoutSeconds) > a.chainBudget)
            {
                AppLog.Advertencia(
                    "Gemini",
                    "TopeCadena",
                    "Se alcanzó el tope de espera de la cadena de modelos; no se prueban más modelos.",
                    "TOPE",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        ["ModeloAnterior"] = _currentModelName,
                        ["TranscurridoSegundos"] = a.totalSw.Elapsed.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture),
                        ["TopeSegundos"] = a.chainBudget.TotalSeconds.ToString("F0", CultureInfo.InvariantCulture)
                    });
                return false;
            }

            // Siguiente modelo de la prioridad no excluido (cada uno se prueba una sola vez,
            // via el conjunto attemptedModels alimentado en TryActivatePlannedFallback).
            foreach (var candidate in a.fallbackPriority)
            {
                if (TryActivatePlannedFallback(candidate, logMessagePrefix, isRateLimited, out var candidateError, ref a))
                {
                    return true;
                }

                if (candidateError != null)
                {
                    // No se pudo activar el modelo: propagamos el error para que el llamador
                    // lo devuelva sin repetir la pregunta.
                    activationError = candidateError;
                    return false;
                }
            }

            activationError = null;
            return false;
        }

        // Variante de la cadena de fallback para el flujo streaming de chat; activa el modelo
        // sin registrar el cambio en el log.
        private bool TryActivatePlannedFallbackStream(string? targetModel, string logMessagePrefix, bool isRateLimited, out GeminiServiceException? activationError, ref StreamFallbackChainState a)
        {
            activationError = null;
            if (string.IsNullOrWhiteSpace(targetModel) || a.attemptedModels.Contains(targetModel))
            {
                return false;
            }

            try
            {
                // Same order as the logging variant: the model is switched first and marked only
                // on success, so a failed switch leaves it untried.
                SwitchModel(targetModel);
                _fallbackActivatedAtUtc = UtcNow();
                a.attemptedModels.Add(targetModel!);
                a.transientAttempt = 0;
                return true;
            }
            catch (Exception ex)
            {
                // Same error flags as the non-stream variant: rate-limited failures are not
                // transient, and saturation failures are transient.
                activationError = new GeminiServiceException(
                    isRateLimited
                        ? "El modelo activo superó la cuota y no se pudo activar el modelo alternativo. Revisá la configuración."
                        : "El modelo activo está saturado y no se pudo activar el modelo alternativo. Revisá la configuración.",
                    ex,
                    isTransient: !isRateLimited,
                    isConfiguration: false,
                    isRateLimited: isRateLimited);
                return false;
            }
        }

        /// <summary>
        /// Walks the stream chain's priority list the same way as TryActivateNextFallback, stopping
        /// at the first activated model or the first activation error. It reads no stopwatch or
        /// budget before trying.
        /// </summary>
        private bool TryActivateNextStreamFallback(string logMessagePrefix, bool isRateLimited, out GeminiServiceException? activationError, ref StreamFallbackChainState a)
        {
            foreach (var candidate in a.fallbackPriority)
            {
                if (TryActivatePlannedFallbackStream(candidate, logMessagePrefix, isRateLimited, out var candidateError, ref a))
                {
                    // candidateError is always null on success, so activationError ends up null
                    // here.
                    activationError = candidateError;
                    return true;
                }

                if (candidateError != null)
                {
                    activationError = candidateError;
                    return false;
                }
            }

            activationError = null;
            return false;
        }

        /// <summary>
        /// A null source adds nothing. Each line is cleaned, and blank results are dropped. Lines
        /// whose cleaned text matches an earlier one, ignoring case, are dropped, so hints keeps
        /// the first occurrence in source order.
        /// </summary>
        private static void AddFollowUpHints(IEnumerable<string>? source, FollowUpHintsBuilder container)
        {
            if (source == null)
            {
                return;
            }

            foreach (var raw in source)
            {
                var cleaned = CleanFollowUpLine(raw);
                if (string.IsNullOrWhiteSpace(cleaned))
                {
                    continue;
                }

                // HashSet.Add returns false for a repeat, so seen and hints are updated together.
                // Adding to hints directly would bypass this deduplication.
                if (container.seen.Add(cleaned))
                {
                    container.hints.Add(cleaned);
                }
            }
        }

        // Contenedor para colectar pistas y rangos.
        private sealed class FollowUpHintsBuilder
        {
            /// <summary>
            /// Hints in the order they were first seen.
            /// </summary>
            public readonly List<string> hints = new();
            /// <summary>
            /// Period ranges with no repeated IsoString, filled by AddPeriodCandidate.
            /// </summary>
            public readonly List<PeriodRange> ranges = new();
            /// <summary>
            /// Cleaned hint texts already added, compared ignoring case.
            /// </summary>
            public readonly HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses the expression with TryBuildPeriodRange and ignores expressions that yield no
        /// range. A range whose IsoString matches an existing one, ignoring case, is skipped, so
        /// the first one added is kept.
        /// </summary>
        private static void AddPeriodCandidate(string? expression, FollowUpHintsBuilder container)
        {
            var range = TryBuildPeriodRange(expression);
            if (range == null)
            {
                return;
            }

            if (container.ranges.Any(r => string.Equals(r.IsoString, range.IsoString, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            container.ranges.Add(range);
        }

        /// <summary>
        /// Query plan read from JSON. JsonPropertyName fixes the field names regardless of any
        /// naming policy. Every member is nullable, so missing fields are left null rather than
        /// given defaults.
        /// </summary>
        private sealed class GeminiSqlPlanDto
        {
            [JsonPropertyName("table")]
            public string? Table { get; set; }

            [JsonPropertyName("columns")]
            public List<string>? Columns { get; set; }

            [JsonPropertyName("filters")]
            public List<GeminiSqlPlanFilterDto>? Filters { get; set; }

            [JsonPropertyName("limit")]
            public int? Limit { get; set; }

            [JsonPropertyName("orderBy")]
            public string? OrderBy { get; set; }

            [JsonPropertyName("orderDescending")]
            public bool? OrderDescending { get; set; }
        }

        /// <summary>
        /// One filter condition. All three fields are strings, so "value" must be a JSON string:
        /// under default System.Text.Json options, a bare number there fails deserialization.
        /// </summary>
        private sealed class GeminiSqlPlanFilterDto
        {
            [JsonPropertyName("column")]
            public string? Column { get; set; }

            [JsonPropertyName("operator")]
            public string? Operator { get; set; }

            [JsonPropertyName("value")]
            public string? Value { get; set; }
        }
    }
}
