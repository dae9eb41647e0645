/*
 * Answers one assistant query about inventory, sales, stock, cash and reports, using a staged
 * pipeline that stops at the first stage producing an answer. Cheap local checks run first: length
 * limits, permission, canned safe responses, deterministic clarifications and the usage limiter.
 * Then the support knowledge base classifies the query as out of scope, support, data or mixed.
 * Data queries go first to an AI-generated SQL attempt and otherwise to intent resolution, where
 * the remote interpretation, conversation memory and local rules are merged into one intent, a
 * search term and metadata. A switch then sends that intent to a handler, and the handler's result
 * is returned with that metadata, merged with support guidance when the route is mixed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

#pragma warning disable S1192 // String literals duplicados permitidos en los mensajes hardcodeados de usuario.

namespace sistemaStock.Services;

/// <summary>
/// Integra la API generativa de Gemini para resumir y recomendar acciones sobre el stock.
/// </summary>
public partial class GeminiService : IGeminiService
{
    /// <summary>
    /// Returns a QueryResult for every path rather than throwing for bad input; previousContext is
    /// the serialized chat history and may be empty.
    /// </summary>
    public async Task<QueryResult> ProcesarConsultaAsync(string consulta, CancellationToken cancellationToken = default, string previousContext = "")
    {
        // A null query becomes an empty string here, so every later check works on trimmed,
        // non-null text.
        var consultaSegura = consulta?.Trim() ?? string.Empty;
        // Anything under three characters after trimming, such as "ok" or "", gets a fixed
        // greeting without calling any service.
        if (string.IsNullOrWhiteSpace(consultaSegura) || consultaSegura.Length < 3)
        {
            return new QueryResult("Hola 👋 ¿En qué puedo ayudarte hoy con tu inventario o ventas?");
        }

        // The limit is inclusive: a 4000-character query passes and 4001 is rejected before any
        // permission or remote work.
        if (consultaSegura.Length > 4000)
        {
            return new QueryResult("La consulta es demasiado extensa. Resumila en hasta 4000 caracteres y probá nuevamente.");
        }

        // The general assistant permission is checked before any prompt inspection or token
        // spending, so users without it never reach the limiter.
        if (!await HasPermissionAsync("Gemini"))
        {
            return new QueryResult("No tenés permiso para usar el asistente de IA.");
        }

        // Queries matched here get the canned text back and never reach the limiter or the
        // knowledge base.
        if (GeminiPromptSecurity.TryGetSafeResponse(consultaSegura, previousContext, out var safeResponse))
        {
            return new QueryResult(safeResponse);
        }

        // A deterministic clarification is returned as a complete QueryResult, unlike the
        // string-based responses above.
        if (TryGetDeterministicClarification(consultaSegura, out var deterministicClarification))
        {
            return deterministicClarification;
        }

        // Tokens are estimated from the trimmed query and consumed only after every local
        // short-circuit has passed, so rejected or canned queries never use up the budget.
        if (!_limiter.TryConsume(EstimateTokens(consultaSegura)))
        {
            return new QueryResult("Se alcanzó el límite de uso de la IA. Intenta nuevamente en unos minutos.");
        }

        // The history list is passed to the later stages, while remoteContext is the text form
        // sent with the remote prompts.
        var history = DeserializeChatHistory(previousContext);
        // Re-serializing a non-empty history keeps the context sent remotely in one format no
        // matter how the caller wrote it.
        var remoteContext = history.Count > 0
            ? SerializeChatHistory(history)
            : null;

        // When nothing could be deserialized but the caller still sent text, that raw text is
        // forwarded as is; only a blank previousContext leaves remoteContext null.
        if (remoteContext is null && !string.IsNullOrWhiteSpace(previousContext))
        {
            remoteContext = previousContext;
        }

        // Greetings skip the knowledge-base search and SQL attempts.
        if (IsGreetingQuery(consultaSegura))
        {
            // Greetings are sent straight to the model with only the greeting prompt and the prior
            // context, bypassing the knowledge base, correction and SQL stages.
            var greetingPrompt = BuildGreetingPrompt();
            var greetingResponse = await GenerateContentDirectAsync(
                greetingPrompt,
                cancellationToken,
                remoteContext);

            return new QueryResult(greetingResponse);
        }

        // MaxSupportEvidence caps the number of raw matches; SelectSupportEvidence then narrows
        // them before the router sees them.
        var rawEvidence = _supportKnowledge.Search(consultaSegura, MaxSupportEvidence);
        var supportEvidence = SelectSupportEvidence(rawEvidence);
        // The route chosen here decides everything that follows: OutOfScope returns at once,
        // Support returns a support answer, and Data and Mixed continue into the data pipeline.
        var supportRoute = SupportKnowledgeQueryRouter.Classify(consultaSegura, supportEvidence);

        if (supportRoute == SupportKnowledgeQueryRoute.OutOfScope)
        {
            // The out_of_scope marker in SupportRoute lets callers tell this refusal apart from an
            // ordinary answer.
            return new QueryResult(
                "Puedo ayudarte con el uso de PRIRATO, sus productos, ventas, stock, caja e informes. " +
                "Reformulá la consulta sobre alguna de esas funciones.",
                Report: ReportType.None,
                Data: null,
                SupportRoute: "out_of_scope");
        }

        // OutOfScope has already returned, so this logs only support-related routes, recording the
        // article ids and the best score; TopScore is null when no evidence was selected.
        if (supportRoute != SupportKnowledgeQueryRoute.Data)
        {
            // The score uses the invariant culture so the logged value keeps a dot decimal
            // separator whatever the machine locale.
            AppLog.Info("Gemini", "SupportKnowledgeRoute", "Se detectó una consulta funcional de soporte.", extra: new Dictionary<string, string>
            {
                ["Route"] = supportRoute.ToString(),
                ["ArticleIds"] = string.Join(",", supportEvidence.Select(match => match.Article.Id)),
                ["TopScore"] = supportEvidence.FirstOrDefault()?.Score.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        if (supportRoute == SupportKnowledgeQueryRoute.Support)
        {
            // Pure support questions are answered only from the knowledge evidence and history,
            // with no spelling correction or database access.
            return await GenerateSupportResponseAsync(consultaSegura, supportEvidence, history, cancellationToken);
        }

        // The corrected text replaces the parameter, so every later handler sees it; the
        // explicit-intent and date-range checks further down still read the original trimmed text.
        var consultaCorregida = await CorregirConsultaConIA(consultaSegura, cancellationToken, remoteContext);
        consulta = consultaCorregida;

        // The AI SQL attempt runs before any intent logic, and its result is kept so the product
        // intents below can reuse it instead of calling again.
        var aiSqlResult = await TryHandleWithAiSqlAsync(consulta, history, cancellationToken);
        // When the SQL path produced a usable answer it wins outright; mixed routes still get the
        // support guidance merged in.
        if (!ShouldFallbackToStandardFlow(aiSqlResult))
        {
            if (supportRoute == SupportKnowledgeQueryRoute.Mixed)
            {
                return await CombineSupportWithResultAsync(consulta, aiSqlResult, supportEvidence, history, cancellationToken);
            }

            return aiSqlResult;
        }

        // The remote model supplies the intent, the entities and a database flag; the fourth tuple
        // value is ignored.
        var (geminiIntent, geminiEntities, isDatabaseQuery, _) = await InterpretQueryWithGeminiAsync(consulta, history, cancellationToken);
        // The conversation context rebuilt from history is used below to fill missing entities,
        // comparison subjects and date ranges.
        var conversation = ConversationContext.FromHistory(history);
        // A local rule-based reading of the corrected query gives a fallback intent and term in
        // case the remote interpretation is unusable.
        var (intencionPrincipal, terminoPrincipal) = DeterminarIntencionYTermino(consulta);
        var intencion = intencionPrincipal;
        var termino = terminoPrincipal;

        // An intent found explicitly in the original text outranks both the remote and the local
        // interpretation.
        var inferredIntent = TryGetExplicitIntent(consultaSegura);
        if (!string.IsNullOrWhiteSpace(inferredIntent))
        {
            intencion = inferredIntent;
        }

        var normalizedIntent = NormalizeIntent(geminiIntent);
        // Augmentation fills gaps in the remote entities from conversation memory; UsedMemory and
        // the assumption note later show the user when that happened.
        var augmentation = conversation.AugmentEntities(normalizedIntent, geminiEntities);
        var entities = augmentation.Entities;

        if (!string.IsNullOrWhiteSpace(inferredIntent))
        {
            entities["intent"] = inferredIntent;
            // These three intents list across the whole inventory, so product-like entities
            // carried over from the model or from memory are dropped to keep them from narrowing
            // the query.
            if (inferredIntent == "sin_stock" || inferredIntent == "bajo_stock" || inferredIntent == "top")
            {
                entities.Remove("term");
                entities.Remove("product");
                entities.Remove("article");
            }
        }

        // The local term is used only when no relevant entity exists and it is neither a
        // placeholder nor a generic product word, so it never overwrites an entity from the model
        // or memory.
        if (!string.IsNullOrWhiteSpace(termino)
            && !IsPlaceholderEntityValue(termino)
            && !IsNonSpecificProductEntity("term", termino)
            && string.IsNullOrWhiteSpace(ExtractRelevantEntity(entities)))
        {
            entities["term"] = termino;
        }

        // Intent priority: the explicit intent, then the intent stored in the entities, then the
        // normalized remote intent, then the local intent, and finally "detalle".
        var intentFromEntities = entities.TryGetValue("intent", out var intentFromEntitiesCandidate)
            ? intentFromEntitiesCandidate
            : normalizedIntent;
        var finalIntent = NormalizeIntent(intentFromEntities);
        if (!string.IsNullOrWhiteSpace(inferredIntent))
        {
            // Reapplied after normalization so that NormalizeIntent cannot turn the explicit
            // intent into another name.
            finalIntent = inferredIntent!;
        }
        var effectiveTerm = ExtractRelevantEntity(entities);

        // An undefined or blank result at this point counts as unparsed, and only then does the
        // local rule-based intent take over.
        var parsedIntent = !string.IsNullOrWhiteSpace(finalIntent)
            && !IsUndefinedIntent(finalIntent);

        if (!parsedIntent)
        {
            finalIntent = NormalizeIntent(intencion);
        }

        if (string.IsNullOrWhiteSpace(finalIntent))
        {
            // "detalle" is the last fallback; it routes to the product branch, which asks for an
            // entity if no term exists.
            finalIntent = "detalle";
        }

        // Permission is checked per resolved intent, so a user with assistant access can still be
        // refused specific data such as profits.
        var hasPermission = await HasPermissionForIntentAsync(finalIntent);
        if (!hasPermission)
        {
            // Only the intent is returned as resolved context, so no entities from a refused query
            // are carried forward.
            return new QueryResult("No tenés permiso para consultar esa información.", ResolvedEntities: new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase)
            {
                ["intent"] = finalIntent
            });
        }

        // Copying into a new dictionary means the metadata changes below do not touch entities,
        // which the comparison branch still reads.
        var baseMetadata = new Dictionary<string, string>(entities, StringComparer.OrdinalIgnoreCase)
        {
            ["intent"] = finalIntent
        };

        // A second chance to record the local term in the metadata sent back to the caller, under
        // the same placeholder and generic-word guards as before.
        if (string.IsNullOrWhiteSpace(effectiveTerm)
            && termino is not null
            && !IsPlaceholderEntityValue(termino)
            && !IsNonSpecificProductEntity("term", termino))
        {
            effectiveTerm = termino;
            baseMetadata["term"] = termino;
        }

        // Only intents listed in PaymentIntentOverrides are redirected, so a payment-looking term
        // cannot hijack unrelated intents.
        if (LooksLikePaymentMethodQuery(effectiveTerm, baseMetadata)
            && PaymentIntentOverrides.Contains(finalIntent))
        {
            finalIntent = "metodo_pago";
            baseMetadata["intent"] = finalIntent;
            // A term that contains none of the PaymentKeywords is replaced with the generic
            // "medios de pago", because an unrelated word would mislead the payment handler.
            var hasMeaningfulTerm = !string.IsNullOrWhiteSpace(effectiveTerm)
                && PaymentKeywords.Any(keyword => effectiveTerm.Contains(keyword, StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(effectiveTerm) || !hasMeaningfulTerm)
            {
                effectiveTerm = "medios de pago";
                baseMetadata["term"] = effectiveTerm;
            }
        }

        // Built once here so clarifications, handler results and the error path all carry the same
        // note about what memory supplied.
        var assumptionNote = augmentation.BuildAssumptionNote();

        // Product-specific intents with no entity normally stop and ask; when memory was involved
        // the question is skipped, only the database flag is cleared, and processing continues.
        if (parsedIntent
            && isDatabaseQuery
            && IntentsRequiringEntity.Contains(finalIntent)
            && string.IsNullOrWhiteSpace(effectiveTerm))
        {
            if (augmentation.UsedMemory)
            {
                isDatabaseQuery = false;
            }
            else
            {
                // SuggestedTerm carries the local term, which may have been rejected as generic,
                // so the caller can offer it back to the user.
                return new QueryResult("Necesito un poco más de contexto para ayudarte. ¿Podés indicarme el producto, marca o proveedor?", RequiresClarification: true, SuggestedTerm: termino, ResolvedEntities: (IReadOnlyDictionary<string, string>)baseMetadata, AssumedContextNote: assumptionNote);
            }
        }

        // Checked against the original trimmed text and the conversation, so a period stated
        // earlier in the chat can avoid this question.
        if (ShouldAskForDateRange(finalIntent, consultaSegura, conversation))
        {
            // Term, product and any old date range are dropped so the clarification does not carry
            // stale filters into the user's next answer.
            baseMetadata.Remove("term");
            baseMetadata.Remove("product");
            baseMetadata.Remove("date_range");
            return new QueryResult("¿De qué período querés consultar la información? Podés indicarme una fecha, un rango, hoy, ayer, esta semana o el mes pasado.", RequiresClarification: true, ResolvedEntities: (IReadOnlyDictionary<string, string>)baseMetadata, AssumedContextNote: assumptionNote);
        }

        try
        {
            QueryResult result;
            // Each case sets result exactly once and breaks; all of them end at the shared
            // metadata attachment after the switch.
            switch (finalIntent)
            {
                case "resumen_periodo":
                    result = await HandleResumenPeriodoAsync(consulta, cancellationToken);
                    break;

                case "comparar_productos":
                    // Comparison subjects come from the entities (not baseMetadata), the corrected
                    // query and the local term, and memory may add earlier subjects.
                    var comparisonSource = ExtractComparisonTerms(entities, consulta, termino);
                    var resolvedSubjects = conversation.AugmentComparisonTerms(comparisonSource);
                    result = await HandleCompararProductosAsync(consulta, resolvedSubjects.ToList(), cancellationToken);
                    // Subjects are recorded in the metadata only when memory added some, joined
                    // with " | ".
                    if (resolvedSubjects.Count > comparisonSource.Count)
                    {
                        baseMetadata["comparison_subject"] = string.Join(" | ", resolvedSubjects);
                    }
                    break;

                case "comparacion_periodos":
                    result = await HandleComparacionPeriodosAsync(consulta, history, conversation, cancellationToken);
                    break;

                case "productos_lentos":
                    result = await HandleProductosLentosAsync(consulta, cancellationToken);
                    break;

                case "reponer_urgente":
                    result = await HandleReponerUrgenteAsync(consulta, cancellationToken);
                    break;

                case "analisis_rentabilidad":
                    result = await HandleAnalisisRentabilidadAsync(consulta, cancellationToken);
                    break;

                case "sin_stock":
                    // Reporting nothing when the database is unreachable would look like nothing
                    // is out of stock, so this case answers with an explicit unavailability
                    // message instead.
                    if (IsDatabaseReadUnavailable())
                    {
                        result = new QueryResult("No puedo confirmar qué productos están agotados porque la base de datos no está disponible en este momento.");
                        break;
                    }

                    // Results are grouped pairs of article and brand; Item1 is the article name,
                    // used for alphabetical ordering below.
                    var agrupados = await _dbHelper.GetProductosAgotadosAgrupadosAsync(cancellationToken);
                    if (!agrupados.Any())
                    {
                        result = new QueryResult("La consulta de stock no devolvió productos completamente agotados.");
                        break;
                    }

                    var sbSinStock = new System.Text.StringBuilder("⚠\uFE0F **Productos Agotados (Stock Total ≤ 0):**\n");
                    foreach (var (articuloAgotado, marcaAgotado) in agrupados.OrderBy(p => p.Item1))
                    {
                        // A null brand is shown as "Sin marca" so every line has the same shape.
                        sbSinStock.AppendLine($"  • {articuloAgotado} ({marcaAgotado ?? "Sin marca"})");
                    }
                    result = new QueryResult(sbSinStock.ToString().Trim());
                    break;

                case "bajo_stock":
                    // A threshold written in the query overrides the configured LowStockThreshold;
                    // the comparison shown to the user is inclusive (≤).
                    var umbral = ExtractStockThreshold(consulta, _settings.LowStockThreshold);
                    var productosBajoStock = await ObtenerProductosBajoStockAsync(umbral, cancellationToken);

                    // Even an empty result keeps the LowStockPdf report type and the empty list,
                    // so the caller can still offer the report.
                    if (!productosBajoStock.Any())
                    {
                        result = new QueryResult($"✅ ¡Buenísimo! No hay productos con stock por debajo o igual a {umbral}.", ReportType.LowStockPdf, productosBajoStock);
                        break;
                    }

                    var sbBajoStock = new System.Text.StringBuilder($"⚠\uFE0F **Productos con Bajo Stock (≤ {umbral}):**\n");
                    // Sorted by ascending quantity so the scarcest products come first;
                    // FormatearCantidad uses VentaPorPeso to format quantities of products sold by
                    // weight.
                    foreach (var prod in productosBajoStock.OrderBy(p => p.Cantidad))
                    {
                        sbBajoStock.AppendLine($"  • {prod.Articulo} ({prod.Marca ?? "Sin marca"}): **{FormatearCantidad(prod.Cantidad, prod.VentaPorPeso)}**");
                    }
                    result = new QueryResult(sbBajoStock.ToString().Trim(), ReportType.LowStockPdf, productosBajoStock);
                    break;

                case "ventas":
                    // The adjusted end date is used only for the query; the message and the
                    // date_range metadata show the dates as parsed.
                    var (fechaInicioVenta, fechaFinVenta) = ParseRangoFechas(consulta);
                    var fechaBusquedaAjustada = AjustarFechaHasta(fechaFinVenta);
                    var ventas = await _dbHelper.GetResumenVentasAsync(fechaInicioVenta, fechaBusquedaAjustada, cancellationToken);
                    var resultado = ventas;

                    // Exclusions match the normalized article text with a case-insensitive
                    // substring test, so an excluded word removes every sale whose article
                    // contains it.
                    var exclusionTerms = ExtractExclusionTerms(consulta);
                    if (exclusionTerms.Count > 0)
                    {
                        resultado = resultado
                            .Where(venta => !exclusionTerms.Any(term => NormalizePlainText(venta.Articulo).Contains(term, StringComparison.OrdinalIgnoreCase)))
                            .ToList();
                    }

                    // The enriched rows feed only the prompt; the filtered plain rows stay as the
                    // result data for the Excel report.
                    var ventasEnriquecidas = await AugmentVentasWithListaPrecioAsync(resultado, cancellationToken);
                    // Stored as yyyy-MM-dd|yyyy-MM-dd so a follow-up question can reuse the same
                    // period through the conversation metadata.
                    baseMetadata["date_range"] = $"{fechaInicioVenta:yyyy-MM-dd}|{fechaFinVenta:yyyy-MM-dd}";
                    if (exclusionTerms.Count > 0)
                    {
                        baseMetadata["excluded_terms"] = string.Join("|", exclusionTerms);
                    }

                    // The empty-result message names the excluded terms so the user can tell "no
                    // sales" apart from "everything was excluded".
                    var mensajeSinVentas = exclusionTerms.Count > 0
                        ? $"No hubo ventas en el período {fechaInicioVenta:d} - {fechaFinVenta:d} luego de excluir {string.Join(", ", exclusionTerms)}."
                        : $"No hubo ventas en el período {fechaInicioVenta:d} - {fechaFinVenta:d}.";

                    result = await FormulateResponseWithDataAsync(consulta, $"resumir las ventas entre {fechaInicioVenta:d} y {fechaFinVenta:d}: total del período, cantidad de ventas, promedio por venta y los movimientos más relevantes (los de mayor importe o los más recientes)", resultado, mensajeSinVentas, cancellationToken, ReportType.SalesListExcel, promptDataOverride: ventasEnriquecidas);
                    break;

                case "ganancia":
                    var (desdeG, hastaG) = ParseRangoFechas(consulta);
                    var hastaGanancia = AjustarFechaHasta(hastaG);
                    // A single-day range reads "del" plus that date; otherwise it reads "entre"
                    // plus both dates, so the wording matches the period.
                    var rangoGanancia = desdeG.Date == hastaG.Date
                        ? $"del {desdeG:d}"
                        : $"entre {desdeG:d} y {hastaG:d}";
                    // A term that is a date or a profit word such as "margen" is not a product, so
                    // the query falls through to the totals report instead of a per-product
                    // lookup.
                    var terminoEsFecha = IsDateLikeTerm(effectiveTerm);
                    var terminoEsGanancia = false;
                    if (!string.IsNullOrWhiteSpace(effectiveTerm))
                    {
                        terminoEsGanancia = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            "ganancia", "ganancias", "utilidad", "utilidades", "margen", "rentabilidad"
                        }.Any(keyword => effectiveTerm.Contains(keyword, StringComparison.OrdinalIgnoreCase));
                    }

                    if (string.IsNullOrWhiteSpace(effectiveTerm) || terminoEsFecha || terminoEsGanancia)
                    {
                        // Rankings are turned off because only the totals are shown.
                        var gananciaConsulta = new GananciaConsulta
                        {
                            Desde = desdeG,
                            Hasta = hastaGanancia,
                            IncluirRankings = false
                        };
                        var gananciaReporte = await _dbHelper.GetGananciaReporteAsync(gananciaConsulta, cancellationToken);
                        var ganVentas = gananciaReporte.Totales.Ventas;
                        var ganGanancia = gananciaReporte.Totales.Ganancia;
                        // The "(sin IVA)" note is added only when the report computed sales
                        // without tax, so the sales figure is not mistaken for a taxed amount.
                        var gananciaSinIvaNote = gananciaReporte.CalculoSinIva ? " (sin IVA)" : string.Empty;
                        // Zero total sales gives a "no sales" message instead of a line of zero
                        // amounts; negative totals still use the full format.
                        var respuestaGanancia = ganVentas != 0
                            ? $"Ganancia TOTAL {rangoGanancia}: Ventas{gananciaSinIvaNote}=${CurrencyFormatter.FormatNumber(ganVentas, null)}, Costo=${CurrencyFormatter.FormatNumber(gananciaReporte.Totales.Costo, null)}, Ganancia=${CurrencyFormatter.FormatNumber(ganGanancia, null)}."
                            : $"No hubo ventas {rangoGanancia}.";

                        // Sales of products without a cost are disclosed separately because they
                        // add to sales but not to profit.
                        if (gananciaReporte.Totales.VentasSinCosto > 0)
                        {
                            respuestaGanancia += $" Hay ventas por ${CurrencyFormatter.FormatNumber(gananciaReporte.Totales.VentasSinCosto, null)} de productos sin costo cargado: esa parte no cuenta como ganancia.";
                        }

                        result = new QueryResult(respuestaGanancia, ReportType.None, new
                        {
                            Ventas = ganVentas,
                            Costo = gananciaReporte.Totales.Costo,
                            Ganancia = ganGanancia,
                            VentasSinCosto = gananciaReporte.Totales.VentasSinCosto
                        });
                        break;
                    }

                    var productoGanancia = effectiveTerm;
                    // The per-product path passes the term as the product filter with no second
                    // filter and the same adjusted end date as the totals path.
                    var (ventasProducto, gananciaProducto) = await _dbHelper.GetGananciaProductoAsync(productoGanancia, null, desdeG, hastaGanancia, cancellationToken);
                    var respuestaProducto = ventasProducto == 0
                        ? $"No se encontraron ventas para '{productoGanancia}' {rangoGanancia}."
                        : $"Para '{productoGanancia}' {rangoGanancia}: Ventas=${CurrencyFormatter.FormatNumber(ventasProducto, null)}, Ganancia=${CurrencyFormatter.FormatNumber(gananciaProducto, null)}.";
                    // The product is recorded so a follow-up question can keep referring to it.
                    baseMetadata["product"] = productoGanancia;

                    result = new QueryResult(respuestaProducto, ReportType.None, new
                    {
                        Producto = productoGanancia,
                        Ventas = ventasProducto,
                        Ganancia = gananciaProducto
                    });
                    break;

                case "top_talle":
                    result = await HandleTopTallesAsync(consulta, cancellationToken);
                    break;

                case "top_color":
                    result = await HandleTopColoresAsync(consulta, cancellationToken);
                    break;

                case "top":
                    var (fechaInicioTop, fechaFinTop) = ParseRangoFechas(consulta);
                    // DefaultTopN sets both the row count and the prompt wording; no extra filter
                    // is passed.
                    var topVendidos = await _dbHelper.GetTopVendidosAsync(fechaInicioTop, AjustarFechaHasta(fechaFinTop), _settings.DefaultTopN, null, cancellationToken);
                    var ventasTopEnriquecidas = await AugmentVentasWithListaPrecioAsync(topVendidos, cancellationToken);
                    baseMetadata["date_range"] = $"{fechaInicioTop:yyyy-MM-dd}|{fechaFinTop:yyyy-MM-dd}";
                    result = await FormulateResponseWithDataAsync(consulta, $"mostrar los {_settings.DefaultTopN} productos más vendidos entre {fechaInicioTop:d} y {fechaFinTop:d}", topVendidos, $"No se vendió nada entre {fechaInicioTop:d} y {fechaFinTop:d}.", cancellationToken, ReportType.TopSoldChart, promptDataOverride: ventasTopEnriquecidas);
                    break;

                case "precio":
                case "stock":
                case "categoria":
                case "preciounitario":
                case "detalle":
                    // Antes de confiar en la intención por defecto, dejamos que la IA intente resolver la
                    // consulta a SQL real y así obtenemos una respuesta basada en datos.
                    var aiSqlCandidate = aiSqlResult ?? await TryHandleWithAiSqlAsync(consulta, history, cancellationToken);
                    if (!ShouldFallbackToProductIntent(aiSqlCandidate))
                    {
                        result = aiSqlCandidate!;
                        break;
                    }

                    // Precedence makes this true when the SQL note starts with either the no-rows
                    // or the rejected status, so the product handler knows the AI found nothing
                    // matching.
                    var aiSqlStatusUnmatched = aiSqlCandidate is not null
                        && aiSqlCandidate.AssumedContextNote?.StartsWith(AiSqlStatusNoRows, StringComparison.OrdinalIgnoreCase) == true
                        || aiSqlCandidate is not null
                        && aiSqlCandidate.AssumedContextNote?.StartsWith(AiSqlStatusRejected, StringComparison.OrdinalIgnoreCase) == true;

                    // Si la IA no pudo, respondemos con intención genérica + término.
                    if (!string.IsNullOrWhiteSpace(effectiveTerm))
                    {
                        // Recorded before the lookup so the term survives in the metadata even if
                        // the handler returns no rows.
                        baseMetadata["term"] = effectiveTerm;
                        result = await ResponderSobreProductosAsync(finalIntent, effectiveTerm, cancellationToken, aiSqlStatusUnmatched);
                        break;
                    }

                    // Without a term no product lookup is possible, so the user is asked which
                    // entity they meant.
                    result = BuildMissingEntityClarification(finalIntent);
                    break;

                case "proveedor_info":
                    // Provider intents need a name; each asks its own clarification question
                    // rather than guessing from context.
                    if (string.IsNullOrWhiteSpace(effectiveTerm))
                    {
                        result = new QueryResult("Necesito el nombre del proveedor para darte una mano, ¿me lo pasás?", RequiresClarification: true);
                        break;
                    }
                    // The term is stored as "provider" here, not "term", so follow-ups treat it as
                    // a supplier name.
                    baseMetadata["provider"] = effectiveTerm;
                    result = await GenerarRespuestaInfoProveedorAsync(effectiveTerm, cancellationToken);
                    break;

                case "proveedor_productos":
                    if (string.IsNullOrWhiteSpace(effectiveTerm))
                    {
                        result = new QueryResult("¿De qué proveedor queres ver los productos?", RequiresClarification: true);
                        break;
                    }
                    baseMetadata["provider"] = effectiveTerm;
                    result = await GenerarRespuestaProductosDeProveedorConIaAsync(consulta, effectiveTerm, cancellationToken);
                    break;

                case "producto_proveedor":
                    if (string.IsNullOrWhiteSpace(effectiveTerm))
                    {
                        result = new QueryResult("¿De qué producto queres saber el proveedor?", RequiresClarification: true);
                        break;
                    }
                    // The term is stored as "product" because here it names the product whose
                    // supplier is wanted.
                    baseMetadata["product"] = effectiveTerm;
                    result = await GenerarRespuestaProveedorProductoAsync(effectiveTerm, cancellationToken);
                    break;

                case "facturacion":
                    result = await HandleFacturacionAsync(consulta, cancellationToken);
                    break;

                case "metodo_pago":
                    result = await HandleMetodoPagoPopularAsync(consulta, cancellationToken);
                    break;

                case "notas_resumen":
                    result = await HandleNotasResumenAsync(consulta, cancellationToken);
                    break;

                case "notas_listado":
                    result = await HandleNotasListadoAsync(consulta, cancellationToken);
                    break;

                case "ayuda":
                    // The help answer is built locally with no database or model call.
                    result = GenerarRespuestaAyuda();
                    break;

                case "general_query":
                    result = await HandleConsultaGeneralAsync(consulta, history, cancellationToken);
                    break;

                default:
                    // Unknown intents with a term fall back to the product answer with the
                    // no-match flag off; without a term they ask for one.
                    if (!string.IsNullOrWhiteSpace(effectiveTerm))
                    {
                        baseMetadata["term"] = effectiveTerm;
                        result = await ResponderSobreProductosAsync(finalIntent, effectiveTerm, cancellationToken, false);
                        break;
                    }

                    result = BuildMissingEntityClarification(finalIntent);
                    break;
            }

            // Every branch's result gets the same metadata and assumption note here, so the
            // conversation memory stays consistent.
            var resultWithContext = AttachConversationMetadata(result, baseMetadata, assumptionNote);
            // Clarifications are returned alone because merging support text would hide the
            // question the user has to answer.
            if (supportRoute == SupportKnowledgeQueryRoute.Mixed && !resultWithContext.RequiresClarification)
            {
                return await CombineSupportWithResultAsync(consulta, resultWithContext, supportEvidence, history, cancellationToken);
            }

            return resultWithContext;
        }
        catch (Exception ex)
        {
            // Only exceptions from the switch and the final merge land here; failures in earlier
            // stages, such as the correction or SQL calls, are not caught by this block.
            AppLog.Error("Gemini", "ProcesarConsulta", "No se pudo procesar una consulta del asistente.", ex, "FALLA", extra: new Dictionary<string, string>
            {
                ["Intencion"] = finalIntent
            });
            var errorResult = new QueryResult("No pude procesar esa consulta. Probá reformularla en un momento.");
            // Even the error result carries the metadata, so the conversation keeps the resolved
            // intent and entities for a retry.
            return AttachConversationMetadata(errorResult, baseMetadata, assumptionNote);
        }
    }
}
