/*
 * Answers several kinds of chat questions about a shop's sales and stock: comparing two periods,
 * slow-moving products, urgent restocking, profitability by category or brand, the most used
 * payment method, total billing, and a summary of credit and debit notes. Most handlers take a
 * date range from the query with ParseRangoFechas and pass the end date through AjustarFechaHasta
 * before querying _dbHelper. Some handlers then send the data and an instruction to
 * FormulateResponseWithDataAsync so the model can phrase the answer. Others build the reply text
 * themselves. The period comparison also uses conversation context and history, and returns the
 * resolved ranges as entities.
 */
using sistemaStock.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Documents;
using sistemaStock.Models;
using static sistemaStock.Services.GeminiService;

namespace sistemaStock.Services
{
    public partial class GeminiService : IGeminiService
    {
        /// <summary>
        /// Builds an ordered list of candidate ranges from four sources, in this order: the model's
        /// numbered entities, its single range, the conversation context, and a derived previous
        /// period. Only the first two entries are compared, so ranges[0] is always reported as
        /// Periodo1.
        /// </summary>
        private async Task<QueryResult> HandleComparacionPeriodosAsync(
            string consulta,
            IReadOnlyList<ChatHistoryEntry> history,
            ConversationContext conversationContext,
            CancellationToken cancellationToken)
        {
            var interpretation = await InterpretQueryWithGeminiAsync(consulta, history, cancellationToken);
            var ranges = new List<PeriodRange>();

            if (interpretation.Entities != null)
            {
                // For each slot, the date_range_N key wins over the periodo_N alias. The alias is
                // read only when the English key is missing.
                var range1 = interpretation.Entities.GetValueOrDefault("date_range_1")
                             ?? interpretation.Entities.GetValueOrDefault("periodo_1");
                var range2 = interpretation.Entities.GetValueOrDefault("date_range_2")
                             ?? interpretation.Entities.GetValueOrDefault("periodo_2");
                var single = interpretation.Entities.GetValueOrDefault("date_range");
                AddIfValid(range1, ranges);
                AddIfValid(range2, ranges);
                // The single range is added after the numbered pair. If both numbered ranges are
                // valid, it lands in a third slot and is never compared.
                AddIfValid(single, ranges);
            }

            // Context is used only when the query itself yielded no range. Even then it gives just
            // one range, so a previous-period cue is still needed to reach two.
            if (ranges.Count == 0 && conversationContext != null
                && conversationContext.TryGetEntity("date_range", out var contextualRange))
            {
                var previousRange = TryBuildPeriodRange(contextualRange);
                if (previousRange != null)
                {
                    ranges.Add(previousRange);
                }
            }

            bool mentionsPrevious = MentionsPreviousPeriod(consulta);
            // With one range and a cue such as "anterior", the second period is the same-length
            // block just before the first. With two ranges already present, the cue is ignored.
            if (ranges.Count == 1 && mentionsPrevious)
            {
                var derivedPrevious = BuildPreviousPeriodRange(ranges[0]);
                if (derivedPrevious != null)
                {
                    ranges.Add(derivedPrevious);
                }
            }

            // Fewer than two ranges returns a clarification request instead of querying the
            // database.
            if (ranges.Count < 2)
            {
                return new QueryResult(
                    "Necesito que indiques con claridad los dos períodos que querés comparar (por ejemplo: 'compará esta semana con la anterior').",
                    ReportType.None,
                    null,
                    true);
            }

            var periodo1 = ranges[0];
            var periodo2 = ranges[1];

            // When the user may not see profit, completed (0,0) tasks stand in for the profit
            // queries. This keeps the WhenAll below the same shape without touching the database.
            bool verGanancias = await CanSeeGananciasAsync();

            // All four queries are started before any is awaited, so they run at the same time.
            var cabecera1Task = _dbHelper.GetVentasCabeceraSummaryAsync(periodo1.Desde, AjustarFechaHasta(periodo1.Hasta), cancellationToken: cancellationToken);
            var cabecera2Task = _dbHelper.GetVentasCabeceraSummaryAsync(periodo2.Desde, AjustarFechaHasta(periodo2.Hasta), cancellationToken: cancellationToken);
            var ganancia1Task = verGanancias
                ? _dbHelper.GetGananciaAsync(periodo1.Desde, AjustarFechaHasta(periodo1.Hasta), cancellationToken)
                : Task.FromResult((0m, 0m));
            var ganancia2Task = verGanancias
                ? _dbHelper.GetGananciaAsync(periodo2.Desde, AjustarFechaHasta(periodo2.Hasta), cancellationToken)
                : Task.FromResult((0m, 0m));

            await Task.WhenAll(cabecera1Task, cabecera2Task, ganancia1Task, ganancia2Task);

            // These awaits only unwrap results, because WhenAll has already completed every task
            // or thrown.
            var cabecera1 = await cabecera1Task;
            var cabecera2 = await cabecera2Task;
            var ganancia1 = await ganancia1Task;
            var ganancia2 = await ganancia2Task;

            // Totals are rounded to cents with midpoint away from zero, e.g. 10.005 becomes 10.01
            // rather than banker's 10.00.
            var ventas1 = Math.Round(cabecera1.TotalNeto, 2, MidpointRounding.AwayFromZero);
            var ventas2 = Math.Round(cabecera2.TotalNeto, 2, MidpointRounding.AwayFromZero);
            object dataForPrompt;
            // Without profit permission, the data object has no Ganancia member at all. The
            // instruction below also forbids mentioning profit or costs.
            if (!verGanancias)
            {
                dataForPrompt = new
                {
                    Periodo1 = new { Descripcion = periodo1.FriendlyLabel, Ventas = ventas1 },
                    Periodo2 = new { Descripcion = periodo2.FriendlyLabel, Ventas = ventas2 }
                };
            }
            else
            {
                // The second element of each profit tuple is sent as Ganancia; the first element
                // is not used here.
                dataForPrompt = new
                {
                    Periodo1 = new { Descripcion = periodo1.FriendlyLabel, Ventas = ventas1, Ganancia = ganancia1.Item2 },
                    Periodo2 = new { Descripcion = periodo2.FriendlyLabel, Ventas = ventas2, Ganancia = ganancia2.Item2 }
                };
            }

            string promptInstruction = verGanancias
                ? $"Compará brevemente el rendimiento ({periodo1.FriendlyLabel} vs {periodo2.FriendlyLabel}). Indica cuál fue mejor en ventas y ganancia y mencioná la diferencia principal. Sé conciso."
                : $"Compará brevemente las ventas ({periodo1.FriendlyLabel} vs {periodo2.FriendlyLabel}). Indica cuál fue mejor y mencioná la diferencia principal; no menciones ganancia ni costos. Sé conciso.";
            string fallbackMessage = $"No encontré datos suficientes para comparar {periodo1.FriendlyLabel} y {periodo2.FriendlyLabel}.";

            var response = await FormulateResponseWithDataAsync<object>(
                consulta,
                promptInstruction,
                dataForPrompt,
                fallbackMessage,
                cancellationToken);

            // Records the ranges actually compared as "yyyy-MM-dd|yyyy-MM-dd" strings under
            // case-insensitive keys. This is the format TryParseIsoRange accepts.
            var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["date_range_1"] = periodo1.IsoString,
                ["date_range_2"] = periodo2.IsoString
            };
            // If merging yields null, the resolved dictionary alone becomes the result's entities.
            return response with { ResolvedEntities = MergeResolvedEntities(response.ResolvedEntities, resolved) ?? resolved };
        }

        /// <summary>
        /// Returns null only for blank input. Any other text yields a range, first trying the exact
        /// ISO pair form and otherwise whatever ParseRangoFechas produces for it.
        /// </summary>
        private static PeriodRange TryBuildPeriodRange(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                return null;
            }

            var trimmed = expression.Trim();
            if (TryParseIsoRange(trimmed, out var iso1, out var iso2))
            {
                return CreatePeriodRange(iso1, iso2);
            }

            var (desde, hasta) = ParseRangoFechas(trimmed);
            return CreatePeriodRange(desde, hasta);
        }

        private static PeriodRange BuildPreviousPeriodRange(PeriodRange reference)
        {
            // Counts days inclusively. For a range from day 8 to day 14, inclusiveDays is 7 and
            // the new end is day 7, so the new start is day 1. Math.Max keeps at least one day if
            // Hasta precedes Desde.
            int inclusiveDays = Math.Max(1, (int)(reference.Hasta.Date - reference.Desde.Date).TotalDays + 1);
            var referenceEnd = reference.Desde.AddDays(-1);
            var desde = referenceEnd.AddDays(-(inclusiveDays - 1));
            return CreatePeriodRange(desde, referenceEnd);
        }

        /// <summary>
        /// Normalizes order and drops the time of day. For example, desde day 9 and hasta day 2
        /// give start day 2 and end day 9. The ISO string and label are always built from the
        /// normalized pair.
        /// </summary>
        private static PeriodRange CreatePeriodRange(DateTime desde, DateTime hasta, string friendlyOverride = null)
        {
            var start = desde <= hasta ? desde.Date : hasta.Date;
            var end = hasta >= desde ? hasta.Date : desde.Date;
            string isoString = $"{start:yyyy-MM-dd}|{end:yyyy-MM-dd}";
            string friendly = friendlyOverride ?? FormatFriendlyDateRange(start, end);
            return new PeriodRange(start, end, isoString, friendly);
        }

        private static bool TryParseIsoRange(string raw, out DateTime desde, out DateTime hasta)
        {
            desde = default;
            hasta = default;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            // Exactly one pipe is required. "a|b|c" or a bare date fails, and the caller falls
            // back to ParseRangoFechas.
            var parts = raw.Split('|');
            if (parts.Length != 2)
            {
                return false;
            }

            // Each side is parsed with the invariant culture, so ISO dates read the same whatever
            // the machine locale is.
            bool okFirst = DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var first);
            bool okSecond = DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var second);
            if (!okFirst || !okSecond)
            {
                return false;
            }

            // Reversed pairs are accepted and swapped, and times are stripped from both ends.
            if (first <= second)
            {
                desde = first.Date;
                hasta = second.Date;
            }
            else
            {
                desde = second.Date;
                hasta = first.Date;
            }
            return true;
        }

        /// <summary>
        /// Produces Spanish labels in three shapes, depending on whether the dates share a month, a
        /// year, or neither.
        /// </summary>
        private static string FormatFriendlyDateRange(DateTime desde, DateTime hasta)
        {
            var start = desde.Date;
            var end = hasta.Date;
            // The single-day form uses the month name exactly as ArgCulture returns it, without
            // the lowercasing applied to the range forms below.
            if (start == end)
            {
                var singleMonth = ArgCulture.DateTimeFormat.GetMonthName(start.Month);
                return $"{start.Day} de {singleMonth} de {start.Year}";
            }

            bool sameYear = start.Year == end.Year;
            bool sameMonth = sameYear && start.Month == end.Month;
            string startMonth = ArgCulture.DateTimeFormat.GetMonthName(start.Month);
            string endMonth = ArgCulture.DateTimeFormat.GetMonthName(end.Month);

            // Lowercasing uses ArgCulture, so accented or locale-specific letters are handled by
            // that culture's rules.
            if (!string.IsNullOrWhiteSpace(startMonth))
            {
                startMonth = startMonth.ToLower(ArgCulture);
            }
            if (!string.IsNullOrWhiteSpace(endMonth))
            {
                endMonth = endMonth.ToLower(ArgCulture);
            }

            if (sameMonth)
            {
                // "del 2 al 9 de mayo de 2025"
                return $"del {start.Day} al {end.Day} de {startMonth} de {start.Year}";
            }

            if (sameYear)
            {
                // "del 2 de mayo al 9 de junio de 2025"
                return $"del {start.Day} de {startMonth} al {end.Day} de {endMonth} de {start.Year}";
            }

            // "del 30 de diciembre de 2024 al 5 de febrero de 2025"
            return $"del {start.Day} de {startMonth} de {start.Year} al {end.Day} de {endMonth} de {end.Year}";
        }

        /// <summary>
        /// Requires both a comparison word and a "previous" cue. "la semana anterior" alone returns
        /// false, while "compará con la anterior" returns true.
        /// </summary>
        private static bool MentionsPreviousPeriod(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = text.ToLowerInvariant();
            // The "compar" stem covers compará, comparar, comparación and similar forms.
            if (!normalized.Contains("compar"))
            {
                return false;
            }

            // Cues are matched as substrings, so they also hit when embedded in longer words.
            var cues = new[] { "anterior", "previo", "previa", "pasado", "pasada", "antes" };
            return cues.Any(cue => normalized.Contains(cue));
        }

        private async Task<QueryResult> HandleProductosLentosAsync(string consulta, CancellationToken cancellationToken)
        {
            // If the parsed range is exactly today to today, it is widened to the last month. For
            // example, on the 15th it starts on the 16th of the previous month and runs through
            // today.
            var (desdeProductosLentosRaw, hastaProductosLentosRaw) = ParseRangoFechas(consulta);
            var desdeProductosLentos = desdeProductosLentosRaw;
            var hastaProductosLentos = hastaProductosLentosRaw;
            if (desdeProductosLentos == DateTime.Today && hastaProductosLentos == DateTime.Today) // Если ParseRangoFechas вернул "сегодня"
            {
                desdeProductosLentos = DateTime.Today.AddMonths(-1).AddDays(1);
                hastaProductosLentos = DateTime.Today;
            }

            // Only the database query gets the adjusted end. The prompt and fallback texts show
            // the unadjusted date.
            var hastaProductosLentosFinal = AjustarFechaHasta(hastaProductosLentos);
            // Products with fewer than 3 sales in the range count as slow. The same number appears
            // in both messages.
            int umbralVentasBajas = 3;

            var productosLentosData = await _dbHelper.GetProductosConVentasBajasAsync(
                desdeProductosLentos, hastaProductosLentosFinal, umbralVentasBajas, cancellationToken
            );
            // The raw query result is passed as the data and the enriched list as
            // promptDataOverride to FormulateResponseWithDataAsync.
            var enrichedSlowMoving = await EnrichSlowMovingProductsAsync(productosLentosData, cancellationToken);
            var promptInstruction = $"Analiza esta lista de productos con muy pocas ventas (menos de {umbralVentasBajas}) entre {desdeProductosLentos:d} y {hastaProductosLentos:d}. Resume amigablemente si hay productos 'lentos' y menciona 2-3 ejemplos clave si la lista es larga. Indica la cantidad actual de stock para los ejemplos.";
            var fallbackMsg = $"¡Buenas noticias! Parece que todos los productos con stock tuvieron al menos {umbralVentasBajas} ventas entre {desdeProductosLentos:d} y {hastaProductosLentos:d}.";

            // Передаем как List<(string, string, decimal)>
            return await FormulateResponseWithDataAsync(consulta, promptInstruction, productosLentosData, fallbackMsg, cancellationToken, promptDataOverride: enrichedSlowMoving);
        }

        /// <summary>
        /// Flags products at or below the configured low-stock threshold that also sold in the last
        /// 7 days.
        /// </summary>
        private async Task<QueryResult> HandleReponerUrgenteAsync(string consulta, CancellationToken cancellationToken)
        {
            int umbralBajoStock = _settings.LowStockThreshold;
            int diasVentasRecientes = 7; // Фиксировано для "последние 7 дней"
            // AddDays(-6) makes the window 7 calendar days including today.
            var fechaDesdeVentas = DateTime.Today.AddDays(-diasVentasRecientes + 1);
            var fechaHastaVentas = AjustarFechaHasta(DateTime.Today);

            var bajoStockList = await ObtenerProductosBajoStockAsync(umbralBajoStock, cancellationToken);
            // Returns early when nothing is low on stock, skipping the sales query entirely.
            if (!bajoStockList.Any())
                return new QueryResult($"No hay productos actualmente con stock bajo (≤{umbralBajoStock}).", ReportType.None);

            var ventasRecientes = await _dbHelper.GetResumenVentasAsync(fechaDesdeVentas, fechaHastaVentas, cancellationToken);
            // Products are matched on a lowercased "articulo|marca" key. A null part becomes an
            // empty string in the concatenation, e.g. a null brand gives "leche|".
            var vendidosSet = ventasRecientes.Select(v => v.Articulo?.ToLowerInvariant() + "|" + v.Marca?.ToLowerInvariant()).ToHashSet();

            // Builds the same key for each low-stock product, so matching ignores letter case but
            // needs both article and brand to agree.
            var reponerUrgenteData = bajoStockList
                .Where(p => vendidosSet.Contains(p.Articulo?.ToLowerInvariant() + "|" + p.Marca?.ToLowerInvariant()))
                .Select(p => new
                {
                    p.Articulo,
                    p.Marca,
                    p.Cantidad,
                    StockDisplay = FormatearCantidad(p.Cantidad, p.VentaPorPeso), // p.Cantidad - это StockActual
                    IsPeso = p.VentaPorPeso,
                    Unit = p.UnidadMedida,
                    PVP = p.PrecioVenta > 0 ? Math.Round(p.PrecioVenta, 2, MidpointRounding.AwayFromZero) : (decimal?)null,
                    Compra = p.PrecioUnitario > 0 ? Math.Round(p.PrecioUnitario, 2, MidpointRounding.AwayFromZero) : (decimal?)null,
                    p.CodigoBarra
                })
                .ToList();

            var promptInstruction = $"Analiza esta lista de productos que tienen bajo stock (≤{umbralBajoStock}) pero se vendieron en los últimos {diasVentasRecientes} días. Destaca la necesidad de reponerlos pronto. Sé conciso y menciona 2-3 ejemplos.";
            var fallbackMsg = $"De los productos con bajo stock (≤{umbralBajoStock}), ninguno parece haberse vendido en los últimos {diasVentasRecientes} días.";

            return await FormulateResponseWithDataAsync(consulta, promptInstruction, reponerUrgenteData, fallbackMsg, cancellationToken);
        }

        private async Task<QueryResult> HandleAnalisisRentabilidadAsync(string consulta, CancellationToken cancellationToken)
        {
            // Grouping defaults to category. Any occurrence of "marca" in the query switches it to
            // brand.
            string groupBy = "Categoria";
            if (consulta.ToLowerInvariant().Contains("marca")) groupBy = "Marca";

            var (desdeRent, hastaRent) = ParseRangoFechas(consulta);
            // Uses the same widening to the last month as the slow-products handler when the
            // parsed range is only today.
            if (desdeRent == DateTime.Today && hastaRent == DateTime.Today) // По умолчанию последний месяц для анализа
            {
                desdeRent = DateTime.Today.AddMonths(-1).AddDays(1);
                hastaRent = DateTime.Today;
            }
            var hastaRentFinal = AjustarFechaHasta(hastaRent);

            var profitabilityData = await _dbHelper.GetGananciaAgrupadaAsync(desdeRent, hastaRentFinal, groupBy, cancellationToken);

            // The group name is pluralized by appending "s", giving "Categorias" or "Marcas" in
            // the prompt.
            var promptInstruction = $"Analiza la rentabilidad estimada por '{groupBy}' entre {desdeRent:d} y {hastaRent:d}. Resume cuáles fueron las 2-3 {groupBy}s más rentables. Sé breve.";
            var fallbackMsg = $"No encontré datos de rentabilidad para agrupar por '{groupBy}' entre {desdeRent:d} y {hastaRent:d}.";

            // profitabilityData уже в формате List<(groupName, totalVenta, gananciaEstimada)>
            return await FormulateResponseWithDataAsync(consulta, promptInstruction, profitabilityData, fallbackMsg, cancellationToken);
        }

        /// <summary>
        /// Picks the method with the most sales and phrases the answer locally, without a model
        /// call.
        /// </summary>
        private async Task<QueryResult> HandleMetodoPagoPopularAsync(string consulta, CancellationToken cancellationToken)
        {
            var (desde, hasta) = ParseRangoFechas(consulta);
            var data = await _dbHelper.GetMetodoPagoSummaryAsync(desde, AjustarFechaHasta(hasta), cancellationToken: cancellationToken);
            // An empty summary returns a no-sales message that reads "del" for one day and "entre"
            // for a span.
            if (!data.Any())
            {
                string rango = desde.Date == hasta.Date ? $"del {desde:d}" : $"entre {desde:d} y {hasta:d}";
                return new QueryResult($"No se registraron ventas {rango}.", ReportType.None);
            }

            // Ranks by number of sales, not by amount. On a tie, the first method in the returned
            // order wins because OrderByDescending is stable.
            var popular = data.OrderByDescending(d => d.Cantidad).First();
            string resumen = desde.Date == hasta.Date
                ? $"hoy ({desde:d})"
                : $"entre {desde:d} y {hasta:d}";
            string msg = $"El método de pago más utilizado {resumen} fue **{popular.MetodoPago}** con {popular.Cantidad} ventas y un total de ${CurrencyFormatter.FormatNumber(popular.Total)}.";
            // The chosen summary row is attached as the result data.
            return new QueryResult(msg, ReportType.None, popular);
        }
        /// <summary>
        /// Reports net billing from the sales header summary for the parsed range.
        /// </summary>
        private async Task<QueryResult> HandleFacturacionAsync(string consulta, CancellationToken cancellationToken)
        {
            var (desde, hasta) = ParseRangoFechas(consulta);
            // Rounding happens before the zero check, so a net total under half a cent is reported
            // as no sales.
            decimal fact = Math.Round((await _dbHelper.GetVentasCabeceraSummaryAsync(desde, AjustarFechaHasta(hasta), cancellationToken: cancellationToken)).TotalNeto, 2, MidpointRounding.AwayFromZero);
            string rango = desde.Date == hasta.Date ? $"del {desde:d}" : $"entre {desde:d} y {hasta:d}";
            if (fact == 0m)
            {
                return new QueryResult($"No hubo ventas {rango}.", ReportType.None);
            }

            return new QueryResult($"Facturación total {rango}: ${CurrencyFormatter.FormatNumber(fact)}.", ReportType.None);
        }
        /// <summary>
        /// Builds a text summary of credit and debit notes, limited to whichever types the query's
        /// filter asks for. Any exception is logged and turned into an error reply.
        /// </summary>
        private async Task<QueryResult> HandleNotasResumenAsync(string consulta, CancellationToken cancellationToken)
        {
            try
            {
                var (desde, hasta) = ParseRangoFechas(consulta);
                var filtro = ObtenerFiltroNotas(consulta);
                string rangoTexto = ConstruirRangoTexto(desde, hasta);

                // The end date goes to the notes query as parsed, without AjustarFechaHasta.
                var notas = await _dbHelper.GetNotasAfipAsync(desde, hasta, filtro.Tipo, cancellationToken: cancellationToken);
                if (!notas.Any())
                {
                    return new QueryResult($"No se registraron {filtro.DescripcionPlural} {rangoTexto}.", ReportType.None);
                }

                // A type excluded by the filter is left as NotaAggregate.Empty and never
                // aggregated.
                var creditos = filtro.IncluyeCreditos ? CalcularTotalesPorTipo(notas, AfipNotaTipo.Credito) : NotaAggregate.Empty;
                var debitos = filtro.IncluyeDebitos ? CalcularTotalesPorTipo(notas, AfipNotaTipo.Debito) : NotaAggregate.Empty;

                // A type counts only when it is both requested and has notes.
                bool hayCreditos = filtro.IncluyeCreditos && creditos.Count > 0;
                bool hayDebitos = filtro.IncluyeDebitos && debitos.Count > 0;

                // Notes may exist but none of the requested type. That case reuses the same reply
                // as having no notes at all.
                if (!hayCreditos && !hayDebitos)
                {
                    return new QueryResult($"No se registraron {filtro.DescripcionPlural} {rangoTexto}.", ReportType.None);
                }

                var builder = new StringBuilder();
                builder.AppendLine($"🧾 Resumen de {filtro.DescripcionPlural} {rangoTexto}:");

                // The "no notes issued" line is only reached when the other type has notes,
                // because the all-empty case returned above.
                if (filtro.IncluyeCreditos)
                {
                    if (creditos.Count > 0)
                    {
                        builder.AppendLine($"• Créditos: {creditos.Count} por ${CurrencyFormatter.FormatNumber(creditos.TotalArs)}.");
                        var detalle = new List<string>();
                        // The fiscal and non-fiscal breakdown lists only the parts with a count
                        // above zero. If neither has any, the detail line is left out.
                        if (creditos.FiscalCount > 0)
                        {
                            detalle.Add($"{creditos.FiscalCount} fiscal(es) ${CurrencyFormatter.FormatNumber(creditos.FiscalArs)}");
                        }
                        if (creditos.NonFiscalCount > 0)
                        {
                            detalle.Add($"{creditos.NonFiscalCount} no fiscal(es) ${CurrencyFormatter.FormatNumber(creditos.NonFiscalArs)}");
                        }
                        if (detalle.Count > 0)
                        {
                            builder.AppendLine($"  · {string.Join(" | ", detalle)}.");
                        }
                    }
                    else
                    {
                        builder.AppendLine("• No se emitieron notas de crédito en el período.");
                    }
                }

                if (filtro.IncluyeDebitos)
                {
                    if (debitos.Count > 0)
                    {
                        builder.AppendLine($"• Débitos: {debitos.Count} por ${CurrencyFormatter.FormatNumber(debitos.TotalArs)}.");
                        var detalle = new List<string>();
                        if (debitos.FiscalCount > 0)
                        {
                            detalle.Add($"{debitos.FiscalCount} fiscal(es) ${CurrencyFormatter.FormatNumber(debitos.FiscalArs)}");
                        }
                        if (debitos.NonFiscalCount > 0)
                        {
                            detalle.Add($"{debitos.NonFiscalCount} no fiscal(es) ${CurrencyFormatter.FormatNumber(debitos.NonFiscalArs)}");
                        }
                        if (detalle.Count > 0)
                        {
                            builder.AppendLine($"  · {string.Join(" | ", detalle)}.");
                        }
                    }
                    else
                    {
                        builder.AppendLine("• No se emitieron notas de débito en el período.");
                    }
                }

                // Net impact is debits minus credits, and only when both are requested. For
                // example, debits 500 and credits 800 give -300, labelled "reducen". An impact of
                // zero counts as "incrementan".
                if (filtro.IncluyeCreditos && filtro.IncluyeDebitos)
                {
                    var impacto = debitos.TotalArs - creditos.TotalArs;
                    var direccion = impacto >= 0 ? "incrementan" : "reducen";
                    builder.AppendLine($"• Impacto neto sobre la facturación: ${CurrencyFormatter.FormatNumber(impacto)} ({direccion} el total).");
                }

                // Excluded types are null in the payload. ImpactoNeto repeats the same subtraction
                // used in the text.
                var payload = new
                {
                    Desde = desde,
                    Hasta = hasta,
                    Tipo = filtro.DescripcionPlural,
                    Totales = new
                    {
                        Creditos = filtro.IncluyeCreditos ? creditos : null,
                        Debitos = filtro.IncluyeDebitos ? debitos : null,
                        ImpactoNeto = filtro.IncluyeCreditos && filtro.IncluyeDebitos ? debitos.TotalArs - creditos.TotalArs : (decimal?)null
                    }
                };

                // Trim removes the newline left by the last AppendLine.
                return new QueryResult(builder.ToString().Trim(), ReportType.None, payload);
            }
            catch (Exception ex)
            {
                // The exception message is both logged and shown to the user in the reply.
                AppLog.Error("Gemini", "NotasResumen", "No se pudo calcular el resumen de notas.", ex);
                return new QueryResult($"No pude calcular el resumen de notas: {ex.Message}", ReportType.None);
            }
        }
    }
}
