/*
 * Builds the profit detail view for a date range and optional branch. It prepares the query once,
 * reuses the monthly profit report, and runs separate SQL reads for seller discounts, below-cost
 * sale lines, credit notes, stale prices and category performance. It then merges all of these
 * into one GananciaDetalle. The report's profit total is the denominator for the discount ratios,
 * and its per-product groups supply the period margins that the stale-price check compares with
 * today's margin. The cash bridge is optional and its failure becomes a reason code; the alerts
 * are built last from the current, previous and leak figures.
 */
using System.Data;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public partial class DatabaseHelper
{
    /// <summary>
    /// Centro de control de ganancias. Reutiliza el reporte movimiento a movimiento y agrega
    /// fugas, productos, rendimiento por categoria y puente de caja.
    /// </summary>
    public async Task<GananciaDetalle> GetGananciaDetalleAsync(GananciaConsulta consulta, CancellationToken cancellationToken = default)
    {
        // Every later step uses preparada.Desde/Hasta and preparada.Ajustes, not the raw consulta
        // values, so all queries and the report cover the same window.
        var preparada = await PrepararGananciaAsync(consulta, cancellationToken);
        var ctx = preparada.Ctx;
        var ventana = CrearVentanaGanancia(preparada.Desde, preparada.Hasta);

        // The report is forced to monthly grouping with rankings on, so PorProducto is filled for
        // the product map and the stale-price margins. Comparisons are off here because the
        // previous period is read separately just below.
        var consultaReporte = new GananciaConsulta
        {
            Desde = preparada.Desde,
            Hasta = preparada.Hasta,
            Agrupacion = GananciaAgrupacion.Mes,
            SucursalId = consulta.SucursalId,
            IncluirRankings = true,
            IncluirComparaciones = false,
            Ajustes = preparada.Ajustes,
            Hoy = consulta.Hoy
        };
        var reporte = await GetGananciaReporteAsync(consultaReporte, cancellationToken);

        // The previous period only feeds the alert comparisons. Its discounts are kept unrounded
        // so the alerts compare raw amounts.
        var (anteriorDesde, anteriorHasta) = GananciaCalendario.PeriodoAnterior(preparada.Desde, preparada.Hasta);
        var anterior = await ComparacionAsync(ctx, anteriorDesde, anteriorHasta, cancellationToken);
        var descuentosAnterior = await QueryDescuentosSinRedondearAsync(ctx, CrearVentanaGanancia(anteriorDesde, anteriorHasta), cancellationToken);

        var descuentosVendedor = await QueryDescuentosPorVendedorAsync(ctx, ventana, cancellationToken);
        // The total is summed from the raw per-seller rows before any rounding. This keeps it from
        // drifting when rounded seller amounts are added together.
        var descuentosTotal = descuentosVendedor.Sum(f => f.Descuentos);

        var bajoCosto = await QueryVentasBajoCostoAsync(ctx, ventana, cancellationToken);
        var notas = await CargarNotasGananciaAsync(ctx, ventana, conItems: true, cancellationToken);

        // The report is passed in so each product's period margin and VentasConCosto can be
        // compared with its margin at today's price and cost.
        var (precios, preciosMonto) = await LeerPreciosAtrasadosAsync(ctx, ventana, reporte, cancellationToken);
        var rendimiento = await LeerRendimientoCategoriasAsync(ctx, reporte, cancellationToken);

        PuenteCaja? puente = null;
        string? puenteMotivo = null;
        // Only an InvalidOperationException carrying MarcaMovimientoSinConversion in its Data is
        // absorbed, leaving puente null and a reason code set. Any other exception propagates and
        // fails the whole detail.
        try
        {
            puente = await LeerPuenteCajaAsync(ctx, preparada, reporte.Totales.Ganancia, cancellationToken);
        }
        catch (InvalidOperationException ex) when (ex.Data.Contains(MarcaMovimientoSinConversion))
        {
            puenteMotivo = "movimientos_sin_cotizacion";
        }

        // When profit is zero or negative, the ratios become null instead of dividing. For
        // example, discounts of 150 against a profit of 1000 give 0.15. Retiros falls back to 0
        // when the cash bridge is missing.
        var ganancia = reporte.Totales.Ganancia;
        return new GananciaDetalle
        {
            Fugas = new GananciaFugas
            {
                Descuentos = RedondearMonto(descuentosTotal),
                DescuentosSobreGanancia = ganancia > 0 ? RedondearRatio(descuentosTotal / ganancia) : null,
                DescuentosPorVendedor = ArmarDescuentosPorVendedor(ctx, descuentosVendedor, ganancia),
                Devoluciones = new GananciaDevoluciones
                {
                    Monto = reporte.NotasCredito,
                    ProductosMasDevueltos = ArmarProductosMasDevueltos(notas)
                },
                VentasBajoCosto = bajoCosto
            },
            PreciosAtrasados = precios,
            MapaProductos = GananciaInsights.ClasificarMapaProductos(reporte.PorProducto),
            RendimientoCategorias = rendimiento,
            PuenteCaja = puente,
            PuenteCajaMotivo = puenteMotivo,
            Alertas = GananciaInsights.ConstruirAlertas(new GananciaAlertaEntrada
            {
                Totales = reporte.Totales,
                Anterior = anterior.Totales,
                Descuentos = descuentosTotal,
                DescuentosAnterior = descuentosAnterior,
                PreciosAtrasadosCantidad = precios.Count,
                PreciosAtrasadosMonto = preciosMonto,
                BajoCostoCantidad = bajoCosto.Cantidad,
                BajoCostoPerdida = bajoCosto.Perdida,
                Retiros = puente?.Retiros ?? 0m
            })
        };
    }

    /// <summary>
    /// Amounts round to 2 decimals away from zero, so 2.345 becomes 2.35. Ratios keep 4 decimals,
    /// so 0.12345 becomes 0.1235.
    /// </summary>
    private static decimal RedondearMonto(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    private static decimal RedondearRatio(decimal value) => decimal.Round(value, 4, MidpointRounding.AwayFromZero);

    /// <summary>Convierte a decimal; NaN, infinitos o valores fuera de rango se tratan como
    /// faltantes en vez de reventar el centro.</summary>
    private static decimal? DecimalSeguro(double? value)
        => value is { } v && !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) <= 1e15 ? (decimal)v : null;

    /// <summary>
    /// Sums each sale's absolute discount times s.Fm, scaled by the sale's NetoMoney/BrutoMoney
    /// ratio when BrutoMoney is positive, and by 1 otherwise. For example, a discount of 100 on a
    /// sale with a gross of 1000 and a net of 900 (Fm 1) counts as 90. Rows with a zero discount
    /// are skipped, and VendedorId may come back null.
    /// </summary>
    private async Task<List<FilaDescuentoVendedor>> QueryDescuentosPorVendedorAsync(GananciaContexto ctx, GananciaVentana w, CancellationToken cancellationToken)
    {
        // The CTE is built with GananciaRatioDescuentosCte so that RatioVenta exists for the LEFT
        // JOIN below.
        var sql = BuildGananciaLineasCte(string.Empty, GananciaVentasWhere, GananciaRatioDescuentosCte) + @"
SELECT s.VendedorId AS VendedorId,
       COALESCE(SUM(ABS(s.Descuento) * s.Fm *
           CASE WHEN COALESCE(r.BrutoMoney, 0) > 0 THEN r.NetoMoney / r.BrutoMoney ELSE 1 END), 0) AS Descuentos
FROM VentasSel s
LEFT JOIN RatioVenta r ON r.VentaId = s.Id
WHERE s.Descuento <> 0
GROUP BY s.VendedorId;";
        return await QueryReadAsync<FilaDescuentoVendedor>(sql, BuildGananciaParameters(ctx, w), cancellationToken, nameof(QueryDescuentosPorVendedorAsync));
    }

    /// <summary>Descuentos por vendedor; los vendedores desconocidos se agrupan como sin vendedor.</summary>
    private static List<DescuentoVendedor> ArmarDescuentosPorVendedor(GananciaContexto ctx, List<FilaDescuentoVendedor> filas, decimal ganancia)
        => filas.GroupBy(f => f.VendedorId is { } id && ctx.Usuarios.ContainsKey(id) ? f.VendedorId : null)
            .Select(g => new DescuentoVendedor
            {
                VendedorId = g.Key,
                Nombre = g.Key is { } id && !string.IsNullOrEmpty(ctx.Usuarios[id]) ? ctx.Usuarios[id] : GananciaSinVendedor,
                Descuentos = RedondearMonto(g.Sum(f => f.Descuentos)),
                SobreGanancia = ganancia > 0 ? RedondearRatio(g.Sum(f => f.Descuentos) / ganancia) : null
            })
            .Where(d => d.Descuentos > 0)
            .OrderByDescending(d => d.Descuentos)
            .ThenBy(d => d.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Selects Clase 3 lines whose CostoNeto exceeds Neto by more than a tiny tolerance, then
    /// splits them by cause. A loss counts as a discount loss when the adjusted amount
    /// ImporteLinea*FmLinea/Divisor alone still covers the cost. Otherwise it counts as a price
    /// loss. Two queries share the same WHERE: one returns the aggregate summary and the other the
    /// ten largest individual losses.
    /// </summary>
    private async Task<VentasBajoCosto> QueryVentasBajoCostoAsync(GananciaContexto ctx, GananciaVentana w, CancellationToken cancellationToken)
    {
        // The 0.000001 tolerance keeps decimal noise from being counted as a below-cost sale.
        const string cteWhere = "WHERE l.Clase = 3 AND (l.CostoNeto - l.Neto) > 0.000001";
        const string netoAjustado = "(l.ImporteLinea * l.FmLinea / l.Divisor)";
        var cte = BuildGananciaLineasCte(string.Empty, GananciaVentasWhere, string.Empty);
        var resumenSql = cte + @"
SELECT COUNT(*) AS Cant,
       COALESCE(SUM(l.CostoNeto - l.Neto), 0) AS Perdida,
       COALESCE(SUM(CASE WHEN " + netoAjustado + @" >= l.CostoNeto THEN 1 ELSE 0 END), 0) AS CantDesc,
       COALESCE(SUM(CASE WHEN " + netoAjustado + @" >= l.CostoNeto THEN l.CostoNeto - l.Neto ELSE 0 END), 0) AS PerdDesc
FROM Lineas l
" + cteWhere + ";";
        var principalesSql = cte + @"
SELECT l.VentaId AS VentaId, l.ProductoId AS ProductoId, l.Articulo AS Articulo,
       (l.CostoNeto - l.Neto) AS Perdida,
       CASE WHEN " + netoAjustado + @" >= l.CostoNeto THEN 'descuento' ELSE 'precio' END AS Causa
FROM Lineas l
" + cteWhere + @"
ORDER BY Perdida DESC, l.VentaId
LIMIT 10;";

        var p = BuildGananciaParameters(ctx, w);
        // An aggregate without GROUP BY yields one row; the null-coalesce just guarantees a usable
        // object.
        var resumen = (await QueryReadAsync<FilaBajoCostoResumen>(resumenSql, p, cancellationToken, nameof(QueryVentasBajoCostoAsync))).FirstOrDefault()
            ?? new FilaBajoCostoResumen();
        var principales = await QueryReadAsync<FilaBajoCostoPrincipal>(principalesSql, BuildGananciaParameters(ctx, w), cancellationToken, nameof(QueryVentasBajoCostoAsync));

        // The counts arrive as non-integers and are rounded. The price side is derived by
        // subtraction, so 7 lines with 3 caused by discount give 4 caused by price, and the price
        // loss is the total loss minus the discount loss.
        var cantidad = (int)Math.Round(resumen.Cant);
        var porDescuento = (int)Math.Round(resumen.CantDesc);
        return new VentasBajoCosto
        {
            Cantidad = cantidad,
            Perdida = RedondearMonto(resumen.Perdida),
            PorDescuento = new CausaBajoCosto { Cantidad = porDescuento, Perdida = RedondearMonto(resumen.PerdDesc) },
            PorPrecio = new CausaBajoCosto { Cantidad = cantidad - porDescuento, Perdida = RedondearMonto(resumen.Perdida - resumen.PerdDesc) },
            Principales = principales.Select(f => new VentaBajoCosto
            {
                VentaId = f.VentaId,
                ProductoId = f.ProductoId,
                Nombre = f.Articulo ?? string.Empty,
                Perdida = RedondearMonto(f.Perdida),
                Causa = f.Causa
            }).ToList()
        };
    }

    /// <summary>
    /// Groups the items of credit notes only, keyed by ProductoClave or a key built from the
    /// product id and the trimmed, lower-cased article text. Each item receives a share of the
    /// note's MontoUsado in proportion to its importe. For example, a note with an importe of 200,
    /// an item of 50 and a MontoUsado of 100 adds 25. A note with an importe of zero or less adds
    /// units but no amount. The result is the top ten by amount, with ties broken by name.
    /// </summary>
    private static List<ProductoDevuelto> ArmarProductosMasDevueltos(List<NotaGanancia> notas)
    {
        var productos = new Dictionary<string, ProductoDevuelto>(StringComparer.Ordinal);
        foreach (var nota in notas.Where(n => n.EsCredito))
        {
            foreach (var fila in nota.Items)
            {
                // The fallback key normalises the article text, so items differing only in case or
                // surrounding spaces merge under the same ProductoId.
                var clave = !string.IsNullOrEmpty(fila.ProductoClave)
                    ? fila.ProductoClave!
                    : ClaveProductoGanancia(fila.ProductoId, fila.Articulo.Trim().ToLowerInvariant());
                if (!productos.TryGetValue(clave, out var destino))
                {
                    // The display name comes from the first item seen for a key. Later items only
                    // add to Monto and Unidades.
                    destino = new ProductoDevuelto
                    {
                        Clave = clave,
                        Nombre = fila.ProductoId != null && !string.IsNullOrWhiteSpace(fila.ProductoArticulo)
                            ? NombreProductoGanancia(fila.ProductoArticulo, fila.Marca)
                            : fila.Articulo,
                        ProductoId = fila.ProductoId
                    };
                    productos[clave] = destino;
                }

                var ratio = nota.Fila.Importe > 0 ? fila.Importe / nota.Fila.Importe : 0m;
                destino.Monto += nota.MontoUsado * ratio;
                destino.Unidades += fila.Cantidad;
            }
        }

        // Rounding happens after all items are accumulated, so the totals are not built from
        // rounded parts. The ordering below uses the rounded amounts.
        foreach (var producto in productos.Values)
        {
            producto.Monto = RedondearMonto(producto.Monto);
            producto.Unidades = decimal.Round(producto.Unidades, 3, MidpointRounding.AwayFromZero);
        }

        return productos.Values
            .OrderByDescending(d => d.Monto)
            .ThenBy(d => d.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .Take(10)
            .ToList();
    }

    /// <summary>
    /// On SQLite the column is cast to REAL so it maps to double; both branches turn NULL into 0.
    /// </summary>
    private static string GananciaNumeroSql(bool sqlite, string column)
        => sqlite
            ? "CAST(COALESCE(" + column + ", 0) AS REAL)"
            : "COALESCE(" + column + ", 0)";

    /// <summary>Filtro de sucursal sobre la tabla Productos (alias p). Sin filtro: cadena vacia.</summary>
    private static (string Filtro, int? SucursalId) GananciaAlcanceProductos(GananciaContexto ctx)
        => ShouldScopeProductosBySucursal() && ctx.SucursalId is int sucursalId
            ? ("COALESCE(p.SucursalId, 1) = @ProductoSucursalId", sucursalId)
            : (string.Empty, null);

    /// <summary>
    /// Precios subactualizados: productos cuyo precio de venta hoy queda por debajo del costo, o
    /// cuyo margen actual cayo respecto del margen obtenido en el periodo. Devuelve tambien la
    /// perdida estimada sobre las ventas con costo del periodo.
    /// </summary>
    private async Task<(List<PrecioAtrasado> Filas, decimal PerdidaEstimada)> LeerPreciosAtrasadosAsync(GananciaContexto ctx, GananciaVentana w, GananciaReporte reporte, CancellationToken cancellationToken)
    {
        // The SQL fragments below depend on the engine. SQLite needs explicit REAL casts for the
        // numeric columns and VAT rates.
        var esSqlite = GananciaEsSqlite;
        var cantidad = GananciaNumeroSql(esSqlite, "p.Cantidad");
        var precioVentaSql = GananciaNumeroSql(esSqlite, "p.PrecioVenta");
        var precioCostoSql = GananciaNumeroSql(esSqlite, "p.PrecioUnitario");
        var alicuota = esSqlite ? "CAST(p.AlicuotaIva AS REAL)" : "p.AlicuotaIva";
        var ivaProducto = esSqlite ? "CAST(p.IvaGestionPorcentaje AS REAL)" : "p.IvaGestionPorcentaje";
        var (alcanceProductos, scopeSucursalId) = GananciaAlcanceProductos(ctx);

        // Con sucursal seleccionada solo se listan los productos con stock de esa sucursal; los
        // que tuvieron venta en el periodo se muestran siempre.
        var condicionBase = cantidad + " > 0" + (alcanceProductos.Length == 0 ? string.Empty : " AND " + alcanceProductos);
        // Only products with a positive cost and sale price that are not variant parents are read.
        // A product qualifies when it meets the stock/branch condition or appears in a sale
        // matched by GananciaVentasWhere.
        var productosSql = $@"
SELECT p.Id AS Id, p.Articulo AS Articulo, p.Marca AS Marca, p.Categoria AS Categoria,
       {cantidad} AS Cantidad, {precioVentaSql} AS PrecioVenta, {precioCostoSql} AS PrecioUnitario,
       {alicuota} AS AlicuotaIva, {ivaProducto} AS IvaGestionPorcentaje
FROM Productos p
WHERE {precioCostoSql} > 0 AND {precioVentaSql} > 0
  AND {GananciaSinPadresDeVariantesSql}
  AND (({condicionBase})
       OR p.Id IN (SELECT vi.ProductoId FROM VentaItems vi
                   JOIN Ventas v ON v.Id = vi.VentaId
                   WHERE vi.ProductoId IS NOT NULL AND {GananciaVentasWhere}));";
        var p = BuildGananciaParameters(ctx, w);
        // The parameter is added only when the scope filter text that references it was produced.
        if (scopeSucursalId.HasValue)
        {
            p.Add("ProductoSucursalId", scopeSucursalId.Value, DbType.Int32);
        }
        var productos = await QueryReadAsync<FilaProductoPrecio>(productosSql, p, cancellationToken, nameof(LeerPreciosAtrasadosAsync));

        // Indexes the report's product groups by id. Groups without a ProductoId are ignored, and
        // a repeated id keeps the last group.
        var porProducto = new Dictionary<int, GananciaGrupo>();
        foreach (var grupo in reporte.PorProducto)
        {
            if (grupo.ProductoId is int id)
            {
                porProducto[id] = grupo;
            }
        }

        var filas = new List<PrecioAtrasado>();
        decimal perdidaEstimada = 0m;
        foreach (var prod in productos)
        {
            // Precio o costo no convertibles: se omite la fila.
            var precioVenta = DecimalSeguro(prod.PrecioVenta);
            var precioCosto = DecimalSeguro(prod.PrecioUnitario);
            if (precioVenta == null || precioCosto == null)
            {
                continue;
            }
            // IVA que rige para vender este producto hoy. null = no se puede decidir: no se opina.
            var iva = GananciaInsights.IvaPorcentajeProducto(ctx.EsUy, reporte.EsResponsableInscripto, ctx.UySinIva, DecimalSeguro(prod.AlicuotaIva), DecimalSeguro(prod.IvaGestionPorcentaje));
            if (iva == null)
            {
                continue;
            }
            // A null margin means the current margin cannot be computed, so the product is
            // skipped.
            var actual = GananciaInsights.MargenActualProducto(
                precioVenta.Value, precioCosto.Value, iva.Value, ctx.CostosIncluyenIva);
            if (actual == null)
            {
                continue;
            }

            porProducto.TryGetValue(prod.Id, out var deProducto);
            var margenPeriodo = deProducto?.Margen;
            bool bajoCostoHoy = actual.Value.BajoCosto;
            // The drop threshold is absolute: a period margin of 0.30 against 0.24 today differs
            // by 0.06 and is flagged, while 0.27 differs by 0.03 and is not.
            bool margenCayo = margenPeriodo != null && margenPeriodo.Value - actual.Value.Margen >= 0.05m;
            if (!bajoCostoHoy && !margenCayo)
            {
                continue;
            }

            var ventasConCosto = deProducto?.VentasConCosto ?? 0m;
            // The loss is the period's sales with cost times the margin lost, so 10000 × (0.30 −
            // 0.24) = 600. A product flagged only for being below cost today, with no period
            // margin, adds 0.
            var perdidaProducto = margenPeriodo == null ? 0m : ventasConCosto * (margenPeriodo.Value - actual.Value.Margen);
            // The returned estimate sums the unrounded per-product values. Each row stores its own
            // rounded figure.
            perdidaEstimada += perdidaProducto;

            filas.Add(new PrecioAtrasado
            {
                ProductoId = prod.Id,
                Nombre = NombreProductoGanancia(prod.Articulo ?? string.Empty, prod.Marca).Trim(),
                Categoria = string.IsNullOrWhiteSpace(prod.Categoria) ? GananciaSinCategoria : prod.Categoria!.Trim(),
                Stock = decimal.Round(DecimalSeguro(prod.Cantidad) ?? 0m, 3, MidpointRounding.AwayFromZero),
                PrecioVenta = RedondearMonto(precioVenta.Value),
                Costo = RedondearMonto(precioCosto.Value),
                MargenActual = RedondearRatio(actual.Value.Margen),
                MargenPeriodo = margenPeriodo,
                VentasConCosto = ventasConCosto,
                PerdidaEstimada = RedondearMonto(perdidaProducto),
                Motivo = bajoCostoHoy ? "precio_bajo_costo" : "margen_cayo"
            });
        }

        // Rows are sorted by rounded estimated loss, largest first, with ties broken by a
        // case-insensitive name comparison.
        filas = filas
            .OrderByDescending(f => f.PerdidaEstimada)
            .ThenBy(f => f.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return (filas, perdidaEstimada);
    }
}
