/*
 * Answers chat queries about stock, sales and profit, and picks the product that best matches a
 * loose description. The fixed reports read aggregated rows through _dbHelper and build bullet
 * text with emoji and bold markers. They return it in a QueryResult with a ReportType and the raw
 * data. The AI SQL path asks Gemini for a query plan, checks table, caja and cost permissions, and
 * pins VentaItems plans to a sale id looked up from an internal number. It then runs the plan
 * through _aiSqlExecutor and has the rows phrased by FormulateResponseWithDataAsync, turning each
 * failure into a user message plus a status note. All date-ranged reports widen a midnight end
 * date to the end of that day.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public partial class GeminiService : IGeminiService
    {
        /// <summary>
        /// Narrows the candidates in stages: exact article name, then brand, then color and size. A
        /// stage is kept only when it leaves at least one product. A single survivor is returned
        /// directly, several go to SeleccionarMejorCoincidencia, and none triggers fuzzy scoring
        /// over the whole catalogue.
        /// </summary>
        private Producto? FindBestProductMatch(List<Producto> productos, string articulo, string? marca = null, string? color = null, string? talle = null)
        {
            // An empty catalogue or a blank article yields null. Everything below can therefore
            // assume a non-empty list and a non-blank article.
            if (productos == null || productos.Count == 0 || string.IsNullOrWhiteSpace(articulo)) return null;

            string articuloClave = articulo.Trim();

            var coincidenciasExactas = productos
                .Where(p => string.Equals(p.Articulo?.Trim(), articuloClave, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Second pass: lowercases both sides with the invariant culture and compares
            // ordinally, used only when the case-insensitive pass found nothing.
            if (!coincidenciasExactas.Any())
            {
                string articuloLower = articuloClave.ToLowerInvariant();
                coincidenciasExactas = productos
                    .Where(p => string.Equals(p.Articulo?.Trim().ToLowerInvariant(), articuloLower, StringComparison.Ordinal))
                    .ToList();
            }

            // Brand is only a tie-breaker. It is applied when more than one product shares the
            // name, and an empty result keeps the wider set instead of losing every match.
            if (coincidenciasExactas.Count > 1 && !string.IsNullOrWhiteSpace(marca))
            {
                string marcaClave = marca.Trim();
                var coincidenciasPorMarca = coincidenciasExactas
                    .Where(p => string.Equals(p.Marca?.Trim(), marcaClave, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (coincidenciasPorMarca.Any())
                {
                    coincidenciasExactas = coincidenciasPorMarca;
                }
            }

            if (coincidenciasExactas.Count > 1)
            {
                // A blank color or size acts as a wildcard. For example, color "Rojo" with no size
                // keeps every red variant in any size.
                if (!string.IsNullOrWhiteSpace(color) || !string.IsNullOrWhiteSpace(talle))
                {
                    string? colorClave = color?.Trim();
                    string? talleClave = talle?.Trim();

                    var refinadas = coincidenciasExactas
                        .Where(p => (string.IsNullOrWhiteSpace(colorClave) || string.Equals(p.Color?.Trim(), colorClave, StringComparison.OrdinalIgnoreCase)) &&
                                    (string.IsNullOrWhiteSpace(talleClave) || string.Equals(p.Talle?.Trim(), talleClave, StringComparison.OrdinalIgnoreCase)))
                        .ToList();

                    if (refinadas.Any())
                    {
                        coincidenciasExactas = refinadas;
                    }
                }
            }

            if (coincidenciasExactas.Count == 1)
            {
                return coincidenciasExactas[0];
            }

            // No product had the exact article name, so every product is scored against the full
            // description instead.
            if (!coincidenciasExactas.Any())
            {
                // Joins only the non-blank parts. For example, "remera", null, "azul", "M" gives
                // "remera azul M".
                var descriptorPieces = new[] { articulo, marca, color, talle }
                    .Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();
                string descriptor = string.Join(' ', descriptorPieces).Trim();

                if (string.IsNullOrWhiteSpace(descriptor))
                {
                    descriptor = articuloClave;
                }

                string descriptorNormalizado = descriptor.ToLowerInvariant();
                // A negative configured threshold is clamped to 0, which lets every score qualify.
                int umbral = Math.Max(0, _settings.FuzzyMatchThreshold);

                var ordenadas = productos
                    .Select(producto =>
                    {
                        var campos = $"{producto.Articulo ?? string.Empty} {producto.Marca ?? string.Empty} {producto.Color ?? string.Empty} {producto.Talle ?? string.Empty}"
                            .Trim()
                            .ToLowerInvariant();

                        // FuzzySharp's token-set ratio yields 0–100 and compares word sets, so
                        // word order and extra words in the product fields weigh less than in a
                        // plain ratio.
                        int puntaje = FuzzySharp.Fuzz.TokenSetRatio(descriptorNormalizado, campos);
                        return (Producto: producto, Puntaje: puntaje);
                    })
                    .OrderByDescending(x => x.Puntaje)
                    .ThenBy(x => x.Producto.Articulo)
                    .ToList();

                // The list is already sorted, so the first qualifying candidate is simply the top
                // scorer at or above the threshold.
                var candidatos = ordenadas
                    .Where(x => x.Puntaje >= umbral)
                    .Take(5)
                    .ToList();

                if (candidatos.Any())
                {
                    return candidatos.First().Producto;
                }

                return ordenadas.FirstOrDefault().Producto;
            }

            // Several exact matches survived every refinement, so the final choice is delegated.
            return SeleccionarMejorCoincidencia(coincidenciasExactas, articulo);
        }

        /// <summary>
        /// Checks database availability first, so an unreachable database gets an explicit message
        /// instead of an exception. Any error during the query is logged and turned into a retry
        /// message.
        /// </summary>
        private async Task<QueryResult> GenerarRespuestaSinStockAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (IsDatabaseReadUnavailable())
                {
                    return new QueryResult("No puedo confirmar qué productos están agotados porque la base de datos no está disponible en este momento.");
                }

                var productos = await _dbHelper.GetProductosAgotadosAgrupadosAsync(cancellationToken);

                if (!productos.Any())
                {
                    return new QueryResult("La consulta de stock no devolvió productos completamente agotados (stock total cero).");
                }

                var sb = new StringBuilder("⚠️ **Productos Agotados (Stock Total <= 0):**\n");
                // Each item is an (article, brand) tuple, listed alphabetically by article. A null
                // brand prints as "Sin marca".
                foreach (var (articulo, marca) in productos.OrderBy(p => p.Item1))
                {
                    sb.AppendLine($"  • {articulo} ({marca ?? "Sin marca"})");
                }

                return new QueryResult(sb.ToString().Trim());
            }
            catch (Exception ex)
            {
                AppLog.Error("Gemini", "ConsultaSinStock", "No se pudo consultar los productos agotados.", ex, "FALLA");
                return new QueryResult("No pude consultar los productos agotados en este momento. Probá nuevamente más tarde.");
            }
        }

        /// <summary>
        /// Opens a connection only as a probe. A null connection or any exception counts as
        /// unavailable, and the probe is disposed in finally on every path.
        /// </summary>
        private bool IsDatabaseReadUnavailable()
        {
            DbConnection? probe = null;
            try
            {
                probe = _dbHelper.GetConnection();
                return probe is null;
            }
            catch
            {
                return true;
            }
            finally
            {
                probe?.Dispose();
            }
        }

        /// <summary>
        /// Fetches rows below the threshold from the database, then merges them with
        /// LowStockSnapshotService using the same threshold.
        /// </summary>
        private async Task<List<Producto>> ObtenerProductosBajoStockAsync(int umbral, CancellationToken cancellationToken)
        {
            var productosBajoStockProm = await _dbHelper.GetProductosBajoStockAsync(umbral, true, cancellationToken);
            return LowStockSnapshotService.MergeLowStockProducts(productosBajoStockProm, umbral);
        }

        /// <summary>
        /// The threshold comes from settings. Items are listed by ascending quantity so the
        /// scarcest appear first, and the list is returned with LowStockPdf as its data.
        /// </summary>
        private async Task<QueryResult> GenerarRespuestaBajoStockAsync(CancellationToken cancellationToken)
        {
            int umbral = _settings.LowStockThreshold;
            var productosBajoStock = await ObtenerProductosBajoStockAsync(umbral, cancellationToken);

            if (!productosBajoStock.Any())
            {
                return new QueryResult($"✅ No hay productos con stock ≤ {umbral}.");
            }

            var sb = new StringBuilder($"⚠️ **Productos con Bajo Stock (≤ {umbral}):**\n");
            foreach (var p in productosBajoStock.OrderBy(p => p.Cantidad))
            {
                var itemBaseConMarca = p.Articulo + " (" + (p.Marca ?? "Sin marca") + ")";
                var itemConVariante = AppendVariantSuffix(itemBaseConMarca, null, p.Talle, null, p.Color);
                // FormatearCantidad receives VentaPorPeso so weight-sold items can render their
                // quantity differently from unit items.
                sb.AppendLine($"  • {itemConVariante}: **{FormatearCantidad(p.Cantidad, p.VentaPorPeso)}**");
            }

            return new QueryResult(sb.ToString().Trim(), ReportType.LowStockPdf, productosBajoStock);
        }

        private async Task<QueryResult> GenerarRespuestaVentasAsync(string consulta, CancellationToken cancellationToken)
        {
            var (fechaDesde, fechaHasta) = ParseRangoFechas(consulta);
            
            var fechaHastaFinal = fechaHasta;
            // A parsed end date at exactly midnight is stretched to the last tick of that day so
            // the whole day is included. For example, 05/03 00:00 becomes 05/03 23:59:59.9999999.
            // The label below still uses the unstretched date.
            if (fechaHastaFinal.TimeOfDay == TimeSpan.Zero)
            {
                fechaHastaFinal = fechaHastaFinal.Date.AddDays(1).AddTicks(-1);
            }
            
            var resumen = await _dbHelper.GetResumenVentasAsync(fechaDesde, fechaHastaFinal, cancellationToken);

            // A single day reads "del dd/MM/yy"; a range is shown in parentheses as start - end.
            string textoFecha = fechaDesde.Date == fechaHasta.Date
                ? $"del {fechaDesde:dd/MM/yy}"
                : $"({fechaDesde:dd/MM/yy} - {fechaHasta:dd/MM/yy})";

            if (!resumen.Any())
            {
                return new QueryResult($"ℹ️ No se encontraron ventas {textoFecha}.");
            }

            var sb = new StringBuilder($"🛒 **Productos Vendidos {textoFecha}:**\n");
            foreach (var venta in resumen.OrderBy(v => v.Articulo))
            {
                var articuloConMarca = venta.Articulo + " (" + (venta.Marca ?? "N/A") + ")";
                var articuloConVariante = AppendVariantSuffix(articuloConMarca, null, venta.Talle, null, venta.Color);
                sb.AppendLine($"  • {articuloConVariante} - Cantidad: {venta.CantidadVendida}");
            }

            return new QueryResult(sb.ToString().Trim(), ReportType.SalesListExcel, resumen);
        }

        private async Task<QueryResult> GenerarRespuestaGananciaAsync(string consulta, CancellationToken cancellationToken)
        {
            var (fechaDesde, fechaHasta) = ParseRangoFechas(consulta);
            
            var fechaHastaFinal = fechaHasta;
            if (fechaHastaFinal.TimeOfDay == TimeSpan.Zero)
            {
                fechaHastaFinal = fechaHastaFinal.Date.AddDays(1).AddTicks(-1);
            }
            
            var (totalVentas, gananciaEstimada) = await _dbHelper.GetGananciaAsync(fechaDesde, fechaHastaFinal, cancellationToken);
            string textoFecha = fechaDesde.Date == fechaHasta.Date ? $"del {fechaDesde:dd/MM/yy}" : $"({fechaDesde:dd/MM/yy} - {fechaHasta:dd/MM/yy})";

            // A zero sales total is treated as no sales, even if other figures exist. Otherwise
            // both totals are also returned as an anonymous object for the caller.
            if (totalVentas == 0)
            {
                return new QueryResult($"ℹ️ No hubo ventas {textoFecha}.");
            }

            return new QueryResult(
                $"📊 **Resumen {textoFecha}:**\n" +
                $"  • Ventas Totales: ${CurrencyFormatter.FormatNumber(totalVentas)}\n" +
                $"  • Ganancia Estimada (prom): ${CurrencyFormatter.FormatNumber(gananciaEstimada)}",
                ReportType.None,
                new { TotalVentas = totalVentas, GananciaEstimada = gananciaEstimada }
            );
        }

        private async Task<QueryResult> GenerarRespuestaTopVendidosAsync(string consulta, CancellationToken cancellationToken)
        {
            var (fechaDesde, fechaHasta) = ParseRangoFechas(consulta);
            // Top N comes from settings. The header uses the count actually returned, which can be
            // smaller.
            int topN = _settings.DefaultTopN;
            
            var fechaHastaFinal = fechaHasta;
            if (fechaHastaFinal.TimeOfDay == TimeSpan.Zero)
            {
                fechaHastaFinal = fechaHastaFinal.Date.AddDays(1).AddTicks(-1);
            }
            
            var topVendidos = await _dbHelper.GetTopVendidosAsync(fechaDesde, fechaHastaFinal, topN, cancellationToken: cancellationToken);

            string textoFecha = fechaDesde.Date == fechaHasta.Date 
                ? $"{fechaDesde:dd/MM/yy}" 
                : $"{fechaDesde:dd/MM/yy} - {fechaHasta:dd/MM/yy}";

            if (!topVendidos.Any())
            {
                // Turns the range separator into words, so "d1 - d2" reads "d1 al d2" in the
                // no-results message.
                return new QueryResult($"ℹ️ No se encontraron productos vendidos {textoFecha.Replace("-", "al")}.");
            }

            var sb = new StringBuilder($"🏆 **Top {topVendidos.Count} Vendidos ({textoFecha}):**\n");
            int rank = 1;
            foreach (var venta in topVendidos)
            {
                var articuloConMarca = venta.Articulo + " (" + (venta.Marca ?? "N/A") + ")";
                var articuloConVariante = AppendVariantSuffix(articuloConMarca, null, venta.Talle, null, venta.Color);
                sb.AppendLine($"{rank++}. {articuloConVariante} - {venta.CantidadVendida} unidades");
            }

            return new QueryResult(sb.ToString().Trim(), ReportType.TopSoldChart, topVendidos);
        }

        /// <summary>
        /// Runs checks in a fixed order: plan request, table permission, caja and cost column
        /// access, domain normalization, the blind-caja check, execution, then phrasing. A null
        /// return means this path produced no answer, either because the query was blank or because
        /// no plan came back.
        /// </summary>
        private async Task<QueryResult?> TryHandleWithAiSqlAsync(
            string consulta,
            IReadOnlyList<ChatHistoryEntry>? history,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(consulta))
            {
                return null;
            }

            AiSqlQueryPlan? plan;
            try
            {
                // Any failure while requesting the plan becomes a generic retry message tagged
                // with the error status.
                plan = await RequestSqlPlanFromGeminiAsync(consulta, history, cancellationToken);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Gemini", "AiSqlErrorPlan", $"Error solicitando plan SQL: {ex.GetType().Name}: {ex.Message}");
                return new QueryResult(
                    "No pude procesar la consulta en este momento. Probá de nuevo en unos momentos.",
                    AssumedContextNote: ComposeAiSqlNote(AiSqlStatusError, "Fallo al generar el plan"));
            }

            if (plan == null)
            {
                return null;
            }

            // Table-level permission is checked before any column rules are evaluated.
            if (!await HasPermissionForAiSqlTableAsync(plan.Table))
            {
                return new QueryResult(
                    "No tenés permiso para consultar esa información.",
                    AssumedContextNote: ComposeAiSqlNote(AiSqlStatusRejected, "Permiso insuficiente"));
            }

            var canSeeCost = await CanSeeGananciasAsync();
            // A non-null return is the denial text shown to the user. The plan is then blocked and
            // logged with its table.
            var accessDenial = await GetAiSqlAccessDenialAsync(plan, canSeeCost);
            if (accessDenial != null)
            {
                AppLog.Advertencia("Gemini", "AiSqlPermisoColumna", "Plan SQL bloqueado por permisos de caja o de costo.", "RECHAZADA", extra: new Dictionary<string, string> { ["Tabla"] = plan.Table });
                return new QueryResult(
                    accessDenial,
                    AssumedContextNote: ComposeAiSqlNote(AiSqlStatusForbidden, "Permiso insuficiente"));
            }

            // Normalization runs before AllowCostColumns is set, so the flag on the executed plan
            // always reflects the current user's cost permission.
            plan = await NormalizePlanWithDomainKnowledgeAsync(plan, consulta, cancellationToken);
            plan = plan with { AllowCostColumns = canSeeCost };

            // Re-checked on the normalized plan, since normalization may have added filters.
            if (await PlanRevealsBlindCajaAsync(plan, cancellationToken))
            {
                return new QueryResult(
                    "No tenés permiso para consultar esa información.",
                    AssumedContextNote: ComposeAiSqlNote(AiSqlStatusRejected, "Permiso insuficiente"));
            }

            AppLog.Info("Gemini", "AiSqlPlan", "Plan SQL recibido para ejecución segura.");

            AiSqlExecutionResult execution;
            try
            {
                execution = await _aiSqlExecutor.ExecutePlanAsync(plan, cancellationToken);
            }
            catch (TimeoutException)
            {
                AppLog.Advertencia("Gemini", "AiSqlTimeout", $"Plan SQL excedió {_settings.AiSqlTimeoutSeconds}s en tabla {plan.Table}");
                return new QueryResult(
                    $"La consulta demoró más de {_settings.AiSqlTimeoutSeconds} segundos y se canceló para mantener la app estable.",
                    AssumedContextNote: ComposeAiSqlNote(AiSqlStatusTimeout, "Se alcanzó el límite de tiempo"));
            }
            catch (Exception ex)
            {
                AppLog.Error("Gemini", "AiSqlExecError", "Error ejecutando plan SQL en tabla " + plan.Table, ex);
                return new QueryResult(
                    "No pude procesar la información de la consulta. Probá nuevamente con más contexto o menos filtros.",
                    AssumedContextNote: ComposeAiSqlNote(AiSqlStatusError, "Error interno del ejecutor"));
            }

            // An unsuccessful execution is reported as rejected by the safe AI mode.
            if (!execution.Success)
            {
                return new QueryResult(
                    "No pude completar esa consulta. Probá reformularla con otros términos.",
                    AssumedContextNote: ComposeAiSqlNote(AiSqlStatusRejected, "Consulta rechazada por el modo seguro de IA"));
            }

            // An empty result still returns the empty row list as data, along with a no-rows
            // status note.
            if (execution.Rows.Count == 0)
            {
                return new QueryResult(
                    "No encontré datos que coincidan con lo que pediste.",
                    Data: execution.Rows,
                    AssumedContextNote: ComposeAiSqlNote(AiSqlStatusNoRows, "Sin resultados en modo lectura"));
            }

            // These instructions tell the phrasing step which table and columns it is summarizing.
            // When the executor applied a row limit, it is told to focus on what is relevant and
            // not to mention limits.
            var formulacionDetails = $"resumir los resultados obtenidos de {plan.Table} con las columnas solicitadas ({string.Join(", ", plan.Columns)})";
            if (execution.AppliedLimit > 0)
            {
                formulacionDetails += ", enfocándote en lo relevante sin mencionar límites internos";
            }
            else
            {
                formulacionDetails += ", sin agregar información sobre límites";
            }

            var response = await FormulateResponseWithDataAsync(
                consulta,
                formulacionDetails,
                execution.Rows,
                fallbackText: "No encontré datos que coincidan con lo que pediste.",
                cancellationToken: cancellationToken);

            // Copies every field from the phrased response, but the data is always the raw
            // executed rows.
            return new QueryResult(response.TextResponse, response.Report, execution.Rows, response.RequiresClarification, response.SuggestedTerm, response.ResolvedEntities, response.FollowUpHints, response.AssumedContextNote);
        }

        /// <summary>
        /// Joins status and detail with a middle dot. For example, status "X" with detail "Y" gives
        /// "X · Y"; a blank detail leaves only the status.
        /// </summary>
        private static string ComposeAiSqlNote(string status, string? detail = null)
        {
            if (string.IsNullOrWhiteSpace(detail))
            {
                return status;
            }

            return status + " · " + detail;
        }

        /// <summary>
        /// Applies only to VentaItems plans. It looks for an internal sale number, first in the
        /// plan's VentaId filters and then in the user's text, and resolves it to a database id.
        /// Every VentaId filter is then rewritten to that id, or one is added. If no number or no
        /// id is found, the plan is returned unchanged.
        /// </summary>
        private async Task<AiSqlQueryPlan> NormalizePlanWithDomainKnowledgeAsync(AiSqlQueryPlan plan, string originalQuery, CancellationToken cancellationToken)
        {
            if (!string.Equals(plan.Table, "VentaItems", StringComparison.OrdinalIgnoreCase))
            {
                return plan;
            }

            var numeroInterno = ExtractNumeroInterno(plan) ?? ExtractNumeroInterno(originalQuery);
            if (string.IsNullOrWhiteSpace(numeroInterno))
            {
                return plan;
            }

            var ventaId = await _dbHelper.GetVentaIdPorNumeroInternoAsync(numeroInterno, cancellationToken);
            if (!ventaId.HasValue)
            {
                return plan;
            }

            // Works on a new list, so the incoming plan's filters are not modified. The new list
            // is attached through a with-expression.
            var filters = plan.Filters?.ToList() ?? new List<AiSqlFilter>();
            var hasVentaId = false;
            for (int i = 0; i < filters.Count; i++)
            {
                var filter = filters[i];
                if (filter.Column.Equals("VentaId", StringComparison.OrdinalIgnoreCase))
                {
                    filters[i] = new AiSqlFilter("VentaId", "=", ventaId.Value.ToString(CultureInfo.InvariantCulture));
                    hasVentaId = true;
                }
            }

            if (!hasVentaId)
            {
                filters.Add(new AiSqlFilter("VentaId", "=", ventaId.Value.ToString(CultureInfo.InvariantCulture)));
            }

            return plan with { Filters = filters };
        }

        private static string? ExtractNumeroInterno(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Matches four digits, a hyphen and four or five digits as a whole word. For example,
            // "venta 0003-01234" gives "0003-01234", while a six-digit tail does not match.
            var match = Regex.Match(text, @"\b\d{4}-\d{4,5}\b");
            return match.Success ? match.Value : null;
        }

        /// <summary>
        /// The plan may carry the internal number as a VentaId filter value. Returns the first such
        /// value that fits the pattern.
        /// </summary>
        private static string? ExtractNumeroInterno(AiSqlQueryPlan plan)
        {
            if (plan.Filters == null) return null;

            foreach (var filter in plan.Filters)
            {
                if (string.Equals(filter.Column, "VentaId", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(filter.Value))
                {
                    var candidate = ExtractNumeroInterno(filter.Value);
                    if (!string.IsNullOrWhiteSpace(candidate)) return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same rule as the standard-flow fallback.
        /// </summary>
        private static bool ShouldFallbackToProductIntent(QueryResult aiSqlResult)
        {
            return ShouldFallbackToStandardFlow(aiSqlResult);
        }
    }
}
