/*
 * Builds the Spanish text answers for several assistant queries, each returned as a QueryResult
 * carrying the message and, for some, a data payload. The async handlers read a date range from
 * the query text, load rows through _dbHelper, then build the text with a StringBuilder. The
 * static generators take product collections that are already loaded and group them by brand or
 * article name. Several of them insert a summary line at the top once more than five lines have
 * been written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

public partial class GeminiService : IGeminiService
{
    /// <summary>
    /// Lists the notes for the date range and note type found in the query. The limit comes from
    /// keywords: any word like "última" or "último" gives 1, otherwise "todas", "completo",
    /// "detalle" or "detallado" give 10, and anything else gives 5. For example, "ultima nota de
    /// credito" shows only the newest note.
    /// </summary>
    private async Task<QueryResult> HandleNotasListadoAsync(string consulta, CancellationToken cancellationToken)
    {
        bool queryIncludesAnother;

        try
        {
            // The range, filter and range text are all worked out from the raw query before the
            // database is read, and rangoTexto is reused in both the empty message and the header.
            var (desde, hasta) = ParseRangoFechas(consulta);
            var filtro = ObtenerFiltroNotas(consulta);
            var rangoTexto = ConstruirRangoTexto(desde, hasta);
            // The list includes bare "ultima" and "ultimo", so any query containing those words
            // takes the single-note path, even without the word "nota".
            var solicitaUltima = ContieneKeyword(consulta, new[] { "ultima nota", "última nota", "ultima", "última", "ultimo", "último" });
            queryIncludesAnother = ContieneKeyword(consulta, new[] { "todas", "completo", "detalle", "detallado" });
            var limite = solicitaUltima ? 1 : (queryIncludesAnother ? 10 : 5);

            // All matching notes are loaded and the limit is applied in memory after sorting,
            // which is how Total in the payload can report the full count.
            var notas = await _dbHelper.GetNotasAfipAsync(desde, hasta, filtro.Tipo, cancellationToken: cancellationToken);
            if (!notas.Any())
            {
                return new QueryResult($"No se encontraron {filtro.DescripcionPlural} {rangoTexto}.");
            }

            // Newest first; notes without FechaEmision sort as DateTime.MinValue, so they go last,
            // and ties on date put the higher Id first.
            var ordenadas = notas
                .OrderByDescending(n => n.FechaEmision ?? DateTime.MinValue)
                .ThenByDescending(n => n.Id)
                .ToList();

            var seleccion = ordenadas.Take(limite).ToList();

            var builder = new StringBuilder();
            // The header says "Detalle" when every note fits in the limit, else "Primeras N". For
            // example, 12 notes with limit 5 gives "Primeras 5".
            var encabezado = solicitaUltima
                ? $"📌 Última {filtro.DescripcionSingular} {rangoTexto}:"
                : $"📋 {(ordenadas.Count <= limite ? "Detalle" : $"Primeras {seleccion.Count}")} {filtro.DescripcionPlural} {rangoTexto}:";
            builder.AppendLine(encabezado);

            foreach (var nota in seleccion)
            {
                var fecha = nota.FechaEmision?.ToString("dd/MM/yy") ?? "sin fecha";
                var tipo = string.IsNullOrWhiteSpace(nota.Letra) ? nota.TipoNota : $"{nota.TipoNota} {nota.Letra}";
                var fiscalidad = nota.EsFiscal ? "Fiscal" : "No fiscal";
                var importe = FormatearImporteNota(nota);
                var estado = string.IsNullOrWhiteSpace(nota.Estado) ? "Estado pendiente" : nota.Estado;
                var cliente = string.IsNullOrWhiteSpace(nota.NombreReceptor) ? "Cliente no informado" : nota.NombreReceptor;
                // Pads the point of sale to 4 digits and the number to 8, so 3 and 125 become " N°
                // 0003-00000125". The part is dropped when there is no number.
                var numeroComprobante = nota.NumeroComprobante.HasValue
                    ? $" N° {nota.PuntoVenta:0000}-{nota.NumeroComprobante:00000000}"
                    : string.Empty;
                var interno = string.IsNullOrWhiteSpace(nota.NumeroInterno) ? string.Empty : $" • Interno {nota.NumeroInterno}";

                builder.AppendLine($"• {fecha} – {tipo}{numeroComprobante}{interno}. {fiscalidad}. Total: {importe}. {estado}. Cliente: {cliente}.");
            }

            // The truncation footer appears only when notes were cut off and a single latest note
            // was not asked for. For example, 12 notes with limit 10 gives "Mostrando 10 de 12".
            if (!solicitaUltima && ordenadas.Count > seleccion.Count)
            {
                builder.AppendLine();
                builder.AppendLine($"Mostrando {seleccion.Count} de {ordenadas.Count} {filtro.DescripcionPlural}. Afiná el rango de fechas para ver más resultados.");
            }

            var data = new
            {
                Desde = desde,
                Hasta = hasta,
                Tipo = filtro.DescripcionPlural,
                Origen = filtro.Tipo?.ToString() ?? "Todos",
                Total = ordenadas.Count,
                Notas = seleccion.Select(n => new
                {
                    n.Id,
                    n.TipoNota,
                    n.Letra,
                    n.FechaEmision,
                    n.Estado,
                    n.Total,
                    n.MonedaId,
                    n.MonedaCotizacion,
                    n.EsFiscal,
                    n.NombreReceptor,
                    n.NumeroComprobante,
                    n.NumeroInterno
                }).ToList()
            };

            return new QueryResult(builder.ToString().Trim(), ReportType.None, data);
        }
        catch (Exception ex)
        {
            // Any exception inside the try, including cancellation, is logged and turned into a
            // user message that contains ex.Message instead of being rethrown.
            AppLog.Error("Gemini", "NotasListado", "No se pudo recuperar el detalle de notas.", ex, resultado: "FALLA");
            return new QueryResult("No pude recuperar el detalle de notas: " + ex.Message);
        }
    }
    /// <summary>
    /// Ranks sizes by units sold. The end date goes through AjustarFechaHasta before the query, and
    /// the result count is capped by DefaultTopN. The first returned entry is reported as the best
    /// seller, so the wording depends on the order the helper returns.
    /// </summary>
    private async Task<QueryResult> HandleTopTallesAsync(string consulta, CancellationToken cancellationToken)
    {
        var (desde, hasta) = ParseRangoFechas(consulta);
        var resultados = await _dbHelper.GetTopTallesVendidosAsync(desde, AjustarFechaHasta(hasta), _settings.DefaultTopN, cancellationToken);
        if (!resultados.Any())
        {
            // The empty message names one day when both ends share a date, else the span, using
            // the current culture's short date format.
            var periodo = desde.Date == hasta.Date ? $"del {desde:d}" : $"entre {desde:d} y {hasta:d}";
            return new QueryResult("No se registraron ventas " + periodo + ".");
        }

        var top = resultados.First();

        var builder = new StringBuilder();
        // "Hoy" is chosen only because both ends fall on the same date, whatever that date is.
        var periodoTexto = desde.Date == hasta.Date ? "Hoy" : "En el periodo";
        builder.Append($"{periodoTexto} el talle que más se vendió fue el talle {top.Talle}, con {top.Cantidad} unidades vendidas.");
        // With two or more results a ranked list follows, numbered from 1 in the returned order,
        // so the first entry appears both in the sentence and as "Top 1".
        if (resultados.Count > 1)
        {
            builder.AppendLine();
            var idx = 1;
            foreach (var item in resultados)
            {
                builder.AppendLine($"Top {idx++}: {item.Talle} con {item.Cantidad} unidades vendidas");
            }
        }

        // Trim drops the trailing newline left by the last AppendLine; the raw results go out as
        // the data payload.
        return new QueryResult(builder.ToString().Trim(), ReportType.None, resultados);
    }

    /// <summary>
    /// Follows the same range, query, empty-check and ranking flow as the size handler, but for
    /// colors.
    /// </summary>
    private async Task<QueryResult> HandleTopColoresAsync(string consulta, CancellationToken cancellationToken)
    {
        var (desde, hasta) = ParseRangoFechas(consulta);
        var resultados = await _dbHelper.GetTopColoresVendidosAsync(desde, AjustarFechaHasta(hasta), _settings.DefaultTopN, cancellationToken);
        if (!resultados.Any())
        {
            var periodo = desde.Date == hasta.Date ? $"del {desde:d}" : $"entre {desde:d} y {hasta:d}";
            return new QueryResult("No se registraron ventas " + periodo + ".");
        }

        var top = resultados.First();
        var builder = new StringBuilder();
        var periodoTexto = desde.Date == hasta.Date ? "Hoy" : "En el periodo";
        builder.Append($"{periodoTexto} el color más vendido fue {top.Color}, con {top.Cantidad} unidades vendidas.");
        if (resultados.Count > 1)
        {
            builder.AppendLine();
            var idx = 1;
            foreach (var item in resultados)
            {
                builder.AppendLine($"Top {idx++}: {item.Color} con {item.Cantidad} unidades vendidas");
            }
        }

        return new QueryResult(builder.ToString().Trim(), ReportType.None, resultados);
    }

    /// <summary>
    /// Fixed help text with no data payload.
    /// </summary>
    private static QueryResult GenerarRespuestaAyuda()
    {
        var mensaje = "Puedo ayudarte a consultar stock, precios, ventas, ganancias, proveedores y más. " +
                      "Preguntame por productos con bajo stock, ventas de un periodo o la ganancia de un artículo.";
        return new QueryResult(mensaje);
    }

    /// <summary>
    /// Groups by Marca, using "Sin Marca Asignada" for null, and orders each group by Articulo;
    /// groups keep the order of their first appearance in the input. Cost lines appear only when
    /// verCosto is true.
    /// </summary>
    private static QueryResult GenerarRespuestaPrecioDetallada(IEnumerable<Producto> productos, bool verCosto)
    {
        var respuesta = new StringBuilder();
        int count = 0;
        var groupedByMarca = productos.GroupBy(p => p.Marca ?? "Sin Marca Asignada");

        foreach (var marcaGroup in groupedByMarca)
        {
            respuesta.AppendLine($"🏷️ **Precios para Marca: {marcaGroup.Key}**");
            foreach (var producto in marcaGroup.OrderBy(p => p.Articulo))
            {
                respuesta.AppendLine($"  • {producto.Articulo}:");
                if (VariantModeHelper.HasVariantIdentity(producto))
                    AppendVariantDetailLines(respuesta, "    ", producto.VarianteAtributo1Nombre, producto.Talle, producto.VarianteAtributo2Nombre, producto.Color);
                if (verCosto)
                {
                    respuesta.AppendLine($"    - Costo: ${CurrencyFormatter.FormatNumber(producto.Precio)}");
                }
                // Per-kg lines are used only for products sold by weight while clothing mode is
                // off; in clothing mode every product shows unit prices.
                if (producto.VentaPorPeso && !Properties.Settings.Default.ModoIndumentaria)
                {
                    if (verCosto)
                    {
                        respuesta.AppendLine($"    - Precio por kg (Costo): ${CurrencyFormatter.FormatNumber(producto.PrecioUnitario)}/kg");
                    }
                    respuesta.AppendLine($"    - Precio por kg (Venta): ${CurrencyFormatter.FormatNumber(producto.PrecioVenta)}/kg");
                }
                else
                {
                    if (verCosto)
                    {
                        respuesta.AppendLine($"    - Precio Unitario (Costo): ${CurrencyFormatter.FormatNumber(producto.PrecioUnitario)}");
                    }
                    respuesta.AppendLine($"    - Precio Unitario (Venta): ${CurrencyFormatter.FormatNumber(producto.PrecioVenta)}");
                }
                count++;
            }
            respuesta.AppendLine();
        }

        // count goes up once per product. The summary is inserted at position 0 after the body is
        // built, because the total is known only then.
        if (count > 5)
        {
            respuesta.Insert(0, $"Encontré {count} precios para {productos.Count()} producto(s) distintos.\n\n");
        }

        return new QueryResult(respuesta.ToString().Trim());
    }

    /// <summary>
    /// Groups by Articulo and orders rows by Marca. A row without a brand is labelled "ID {Id}",
    /// and the variant suffix is appended to the label.
    /// </summary>
    private static QueryResult GenerarRespuestaPrecioUnitarioMultiple(IEnumerable<Producto> productos)
    {
        var respuesta = new StringBuilder();
        int count = 0;
        var groupedByName = productos.GroupBy(p => p.Articulo);

        foreach (var nombreGroup in groupedByName)
        {
            respuesta.AppendLine($"💲 **Precio Unitario de Venta para: {nombreGroup.Key}**");
            foreach (var producto in nombreGroup.OrderBy(p => p.Marca))
            {
                var marca = string.IsNullOrWhiteSpace(producto.Marca) ? $"ID {producto.Id}" : producto.Marca;
                marca = AppendVariantSuffix(marca, producto.VarianteAtributo1Nombre, producto.Talle, producto.VarianteAtributo2Nombre, producto.Color);
                // Weight-sold items get a "/kg" suffix unless clothing mode is on; the other
                // branch turns a null formatted price into an empty string.
                var precio = (producto.VentaPorPeso && !Properties.Settings.Default.ModoIndumentaria)
                    ? CurrencyFormatter.FormatNumber(producto.PrecioVenta) + "/kg"
                    : (CurrencyFormatter.FormatNumber(producto.PrecioVenta) ?? "");
                respuesta.AppendLine($"  • {marca}: **${precio}**");
                count++;
            }
            respuesta.AppendLine();
        }

        if (count > 5) respuesta.Insert(0, $"Mostrando {count} precios unitarios de venta.\n\n");
        return new QueryResult(respuesta.ToString().Trim());
    }

    private static QueryResult GenerarRespuestaStockMultiple(IEnumerable<Producto> productos)
    {
        // With variants enabled, rows are grouped by name and brand. A group holding any row with
        // variant identity keeps only those rows; for example, a base row plus two variant rows
        // leaves the two variants. Groups with no variant rows are kept whole.
        var productosDisponibles = VariantModeHelper.AreVariantsEnabled()
            ? productos
                .GroupBy(p => new { Nombre = p.Articulo, Marca = p.Marca })
                .SelectMany(g => g.Any(VariantModeHelper.HasVariantIdentity) ? g.Where(VariantModeHelper.HasVariantIdentity) : g)
                .ToList()
            : productos.ToList();
        var respuesta = new StringBuilder();

        // Unit stock and weight stock are summed apart, depending on VentaPorPeso, so they are
        // never added together.
        var totalUnidades = productosDisponibles.Where(p => !p.VentaPorPeso).Sum(p => p.Cantidad);
        var totalPeso = productosDisponibles.Where(p => p.VentaPorPeso).Sum(p => p.Cantidad);

        // The total line appears only when more than one row remains. It picks combined,
        // weight-only or units-only wording, and the last branch also covers both totals being
        // zero.
        if (productosDisponibles.Count > 1)
        {
            if (totalPeso > 0 && totalUnidades > 0)
            {
                respuesta.AppendLine($"Stock total encontrado: {totalUnidades} unidades y {PesoHelper.Format(totalPeso, ventaPorPeso: true)}.");
            }
            else if (totalPeso > 0)
            {
                respuesta.AppendLine($"Stock total encontrado: {PesoHelper.Format(totalPeso, ventaPorPeso: true)}.");
            }
            else
            {
                respuesta.AppendLine($"Stock total encontrado: {totalUnidades} unidades.");
            }
        }

        var groupedByName = productosDisponibles.GroupBy(p => p.Articulo);

        foreach (var nombreGroup in groupedByName)
        {
            if (nombreGroup.Any(VariantModeHelper.HasVariantIdentity))
                respuesta.AppendLine($"Variantes encontradas para {nombreGroup.Key}:");
            else
                respuesta.AppendLine($"{nombreGroup.Key}:");

            foreach (var producto in nombreGroup.OrderBy(p => p.Marca))
            {
                // Rows without a brand fall back to "ID{Id}", written here with no space.
                var marcaRow = string.IsNullOrWhiteSpace(producto.Marca) ? $"ID{producto.Id}" : producto.Marca!;
                var variantDetails = new List<string>();
                // variantDetails never holds more than one entry; the join only adds the " - "
                // separator.
                if (VariantModeHelper.HasVariantIdentity(producto)) variantDetails.Add(VariantModeHelper.GetVariantSummary(producto.VarianteAtributo1Nombre, producto.Talle, producto.VarianteAtributo2Nombre, producto.Color));
                var variantDetail = variantDetails.Any() ? " - " + string.Join(" - ", variantDetails) : string.Empty;
                respuesta.AppendLine($"  • {marcaRow}{variantDetail} - {FormatearCantidad(producto.Cantidad, producto.VentaPorPeso)}");
            }
            respuesta.AppendLine();
        }

        return new QueryResult(respuesta.ToString().Trim());
    }

    /// <summary>
    /// For each article name it lists distinct categories, with null shown as "Sin categoría".
    /// count adds up the distinct categories of each name, so a category shared by two names counts
    /// twice toward the more-than-five header.
    /// </summary>
    private static QueryResult GenerarRespuestaCategoriaMultiple(IEnumerable<Producto> productos)
    {
        var respuesta = new StringBuilder();
        int count = 0;
        var groupedByName = productos.GroupBy(p => p.Articulo);

        foreach (var nombreGroup in groupedByName)
        {
            respuesta.AppendLine($"📁 **Categoría(s) para: {nombreGroup.Key}**");
            var categorias = nombreGroup.Select(p => p.Categoria ?? "Sin categoría").Distinct();
            foreach (var categoria in categorias)
            {
                respuesta.AppendLine($"  • {categoria}");
                count++;
            }
            respuesta.AppendLine();
        }

        if (count > 5) respuesta.Insert(0, $"Mostrando {count} categorías distintas.\n\n");
        return new QueryResult(respuesta.ToString().Trim());
    }
}
