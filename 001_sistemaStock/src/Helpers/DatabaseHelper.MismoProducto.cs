/*
 * Reads and writes products that count as the same product, meaning leaf rows that share a barcode
 * and, when variant mode is on, also size and color, and runs the keyword product searches and the
 * setup for profit reports. BuildMismoProductoIdsSql is the one place that defines that grouping;
 * single-product lookup, transactional price expansion and existing-lot search all reuse its
 * SELECT. Most queries add the branch scope clause together with its parameter from the shared
 * scope helpers. The `_engine` string switches dialect details such as casts and how dates are
 * bound. Price writes commit first and only then queue a cloud sync, whose failure is just logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Returns sale lines for the given products between two dates, newest first, leaving out
        /// rows flagged EsPresupuesto. A null collection throws, and an empty one returns an empty
        /// list without touching the database.
        /// </summary>
        public async Task<IEnumerable<VentaItem>> GetVentasPorProductosAsync(IReadOnlyCollection<int> productoIds, DateTime desde, DateTime hasta)
        {
            ArgumentNullException.ThrowIfNull(productoIds);

            if (productoIds.Count == 0)
            {
                return new List<VentaItem>();
            }

            // One id uses plain equality; several use Dapper's list expansion, which turns IN
            // @ProductoIds into one parameter per element.
            string productoFilter = productoIds.Count == 1
                ? "vi.ProductoId = @ProductoId"
                : "vi.ProductoId IN @ProductoIds";
            // The branch id is written into the SQL text rather than bound, and a sale with a null
            // SucursalId counts as the default branch.
            string scopeFilter = ShouldScopeOperationalDataBySucursal()
                ? $" AND COALESCE(v.SucursalId, {SucursalContextHelper.DefaultSucursalId}) = {GetScopedOperationalSucursalId()}"
                : string.Empty;

            // VentaTotalOriginal sums every line of the whole sale, not only the matched product.
            // PrecioVenta is the unit price, e.g. Importe 300 over Cantidad 4 gives 75; the 1.0
            // factor avoids integer division and zero quantity yields 0 instead of a division
            // error.
            string sql = @"
            SELECT 
                vi.*, 
                v.NumeroInterno, 
                (CASE 
                    WHEN v.RazonSocialReceptor IS NOT NULL AND v.RazonSocialReceptor != '' THEN v.RazonSocialReceptor
                    ELSE 'Consumidor Final' 
                END) AS ClienteNombre,
                v.FechaHora AS FechaVenta,
                v.TotalFinal AS VentaTotalFinal,
                v.Descuento AS VentaDescuento,
                (SELECT SUM(vi2.Importe) FROM VentaItems vi2 WHERE vi2.VentaId = v.Id) as VentaTotalOriginal,
                v.MonedaId,
                v.MonedaCotizacion,
                (CASE 
                    WHEN vi.Cantidad <> 0 THEN 1.0 * vi.Importe / vi.Cantidad
                    ELSE 0 
                END) AS PrecioVenta
            FROM VentaItems vi
            INNER JOIN Ventas v ON vi.VentaId = v.Id
            WHERE " + productoFilter + @"
              AND COALESCE(v.EsPresupuesto, 0) = 0
              AND v.FechaHora >= @Desde
              AND v.FechaHora <= @Hasta" + scopeFilter + @"
            ORDER BY v.FechaHora DESC";

            // Both bounds pass through the same normalization, and the WHERE compares with >= and
            // <=, so both ends are inclusive.
            var desdeInclusivo = NormalizeDateForSaldosLocal(desde);
            var hastaInclusivo = NormalizeDateForSaldosLocal(hasta);

            // MySQL gets DateTime values; other engines get fixed-width year-first text, whose
            // ordinal order matches chronological order.
            var useMySqlParameters = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            var parameters = new DynamicParameters();

            if (productoIds.Count == 1)
            {
                parameters.Add("ProductoId", productoIds.First());
            }
            else
            {
                parameters.Add("ProductoIds", productoIds.ToArray());
            }

            if (useMySqlParameters)
            {
                parameters.Add("Desde", desdeInclusivo);
                parameters.Add("Hasta", hastaInclusivo);
            }
            else
            {
                parameters.Add("Desde", desdeInclusivo.ToString("yyyy-MM-dd HH:mm:ss"));
                parameters.Add("Hasta", hastaInclusivo.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            var items = await QueryReadAsync<VentaItem>(sql, parameters, operationName: nameof(GetVentasPorProductosAsync));

            // Normalizar salida a español usando la fuente canónica.
            foreach (var it in items)
            {
                // Every row's client name, including the 'Consumidor Final' fallback built in SQL,
                // goes through the shared display-name helper.
                it.ClienteNombre = ClienteNombreHelper.ObtenerNombreVisible(it.ClienteNombre);
            }

            return items;
        }

        /// <summary>
        /// Returns the ids of every leaf product sharing the given product's identity, sorted by
        /// Id. Otherwise it falls back to a list holding only the given id.
        /// </summary>
        public async Task<List<int>> GetProductoIdsMismoProductoAsync(int productoId, CancellationToken cancellationToken = default)
        {
            // EsPadre is 1 when any row points at this product through PadreID.
            var fila = (await QueryReadAsync<ProductoIdentidadDbRow>(
                @"SELECT p.CodigoBarra, p.Talle, p.Color,
                         CASE WHEN EXISTS (SELECT 1 FROM Productos child WHERE child.PadreID = p.Id) THEN 1 ELSE 0 END AS EsPadre
                  FROM Productos p WHERE p.Id = @Id",
                new { Id = productoId },
                cancellationToken)).FirstOrDefault();

            // Sin código de barra (o producto inexistente) no hay identidad estable para agrupar.
            if (fila == null || fila.EsPadre != 0 || string.IsNullOrWhiteSpace(fila.CodigoBarra))
            {
                // Parent products are also treated as unique, so they never pull in siblings.
                return new List<int> { productoId };
            }

            var parameters = new DynamicParameters();
            var sql = BuildMismoProductoIdsSql(fila.CodigoBarra, fila.Talle, fila.Color, VariantModeHelper.AreVariantsEnabled(), parameters);
            var ids = await QueryReadAsync<int>(sql + " ORDER BY p.Id", parameters, cancellationToken);
            // The branch scope inside the builder can drop the requested row. In that case it is
            // appended at the end, so the list always holds the requested id, though not always in
            // Id order.
            if (!ids.Contains(productoId)) ids.Add(productoId);
            return ids;
        }

        /// <summary>
        /// Adds Codigo, and in variant mode Talle and Color, to the given parameters and returns a
        /// SELECT of p.Id using alias p. Callers either append ORDER BY or wrap it as a subquery.
        /// The parameter names are fixed, so each DynamicParameters instance can take only one
        /// call.
        /// </summary>
        private static string BuildMismoProductoIdsSql(string codigoBarra, string? talle, string? color, bool variantes, DynamicParameters parameters)
        {
            parameters.Add("Codigo", (codigoBarra ?? string.Empty).Trim());
            // Matching case-insensitive y tolerante a espacios en el valor guardado.
            var where = $"{ProductoIdentidad.SqlCodigo("p")} = UPPER(TRIM(@Codigo))";
            // Without variants only the barcode matters, e.g. one barcode stocked in sizes M and L
            // gives two ids; with variants they stay separate.
            if (variantes)
            {
                parameters.Add("Talle", (talle ?? string.Empty).Trim());
                parameters.Add("Color", (color ?? string.Empty).Trim());
                where += $" AND {ProductoIdentidad.SqlTalle("p", variantes: true)} = UPPER(TRIM(@Talle))" +
                         $" AND {ProductoIdentidad.SqlColor("p", variantes: true)} = UPPER(TRIM(@Color))";
            }

            // When a scope clause comes back, its parameter must be added too, or the query would
            // reference an unbound parameter.
            var sucursalWhere = BuildSucursalScopeClause("p");
            if (!string.IsNullOrWhiteSpace(sucursalWhere))
            {
                AddSucursalScopeParameter(parameters);
                where += " AND " + sucursalWhere;
            }

            where += " AND NOT EXISTS (SELECT 1 FROM Productos child WHERE child.PadreID = p.Id)";
            // Rows that have children are excluded, so the result only ever holds leaf products.
            return "SELECT p.Id FROM Productos p WHERE " + where;
        }

        /// <summary>
        /// Runs on the caller's connection and transaction. It drops ids that are zero or negative,
        /// and the SortedSet both removes duplicates and returns ids in ascending order. Requested
        /// ids not found in the table stay in the result.
        /// </summary>
        private async Task<List<int>> ResolveMismoProductoIdsAsync(
            DbConnection connection,
            DbTransaction transaction,
            IReadOnlyCollection<int> productoIds,
            CancellationToken cancellationToken)
        {
            var resueltos = new SortedSet<int>(productoIds.Where(id => id > 0));
            if (resueltos.Count == 0) return new List<int>();

            // Expande a todos los productos que comparten código de barra + talle + color
            // con los solicitados (NO se filtra por stock: el precio se cambia igual en los
            // hermanos sin stock). Los productores (padres) y productos sin código de barra
            // se tratan como únicos y solo conservan la fila solicitada.
            var filas = await connection.QueryAsync<ProductoIdentidadDbRow>(
                new CommandDefinition(
                    @"SELECT p.Id, p.CodigoBarra, p.Talle, p.Color,
                         CASE WHEN EXISTS (SELECT 1 FROM Productos child WHERE child.PadreID = p.Id) THEN 1 ELSE 0 END AS EsPadre
                  FROM Productos p WHERE p.Id IN @Ids",
                    new { Ids = resueltos.ToList() },
                    transaction,
                    cancellationToken: cancellationToken));

            var variantes = VariantModeHelper.AreVariantsEnabled();
            // Remembers identity keys already expanded, so two requested siblings, e.g. ids 5 and
            // 9 with the same key, cause only one expansion query.
            var vistos = new HashSet<string>(StringComparer.Ordinal);
            foreach (var fila in filas)
            {
                // Parents get a null key, as does any row for which Clave returns null; such rows
                // are not expanded but stay in the result because they were requested.
                var clave = fila.EsPadre == 0
                    ? ProductoIdentidad.Clave(fila.CodigoBarra, fila.Talle, fila.Color, variantes)
                    : null;
                if (clave == null || !vistos.Add(clave)) continue;

                var parameters = new DynamicParameters();
                var sql = BuildMismoProductoIdsSql(fila.CodigoBarra!, fila.Talle, fila.Color, variantes, parameters);
                foreach (var id in await connection.QueryAsync<int>(new CommandDefinition(sql, parameters, transaction, cancellationToken: cancellationToken)))
                {
                    resueltos.Add(id);
                }
            }

            return resueltos.ToList();
        }

        /// <summary>
        /// Sets the price column chosen by listaId on the requested products and all their
        /// same-product siblings, then returns the expanded id list. Null or empty input returns an
        /// empty list and writes nothing.
        /// </summary>
        public async Task<List<int>> ActualizarPrecioVentaMismoProductoAsync(IReadOnlyCollection<int> productoIds, int listaId, decimal precio, CancellationToken cancellationToken = default)
        {
            if (productoIds == null || productoIds.Count == 0) return new List<int>();

            // The column name is inserted into the UPDATE text, so it comes from the helper and
            // never from a parameter.
            var columna = PrecioListaHelper.GetColumnName(listaId);

            await EnsureCompatibilityForWriteAsync(cancellationToken);
            // The delegate opens its own transaction, so each attempt by the retry wrapper starts
            // a fresh transaction on the connection it receives.
            var ids = await ExecuteWithRetryAsync(async connection =>
            {
                await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
                try
                {
                    // Expansion reads inside the same transaction as the UPDATE, so the id set and
                    // the write see the same state.
                    var objetivo = await ResolveMismoProductoIdsAsync(connection, transaction, productoIds, cancellationToken);

                    var parameters = new DynamicParameters();
                    AddDecimalParameter(parameters, "P", precio);
                    parameters.Add("Ids", objetivo);
                    var productoScopeClause = BuildSucursalScopeClause("Productos");
                    if (!string.IsNullOrWhiteSpace(productoScopeClause))
                    {
                        AddSucursalScopeParameter(parameters);
                        productoScopeClause = " AND " + productoScopeClause;
                    }

                    // UpdatedAtUtc is touched only when cloud sync is on; UTC_TIMESTAMP() is a
                    // MySQL function.
                    var touchUpdated = IsTiendaNubeCloudSyncEnabled
                        ? ", UpdatedAtUtc = UTC_TIMESTAMP()"
                        : string.Empty;
                    // The branch scope is applied again here, so expanded ids outside the current
                    // branch are not updated.
                    var sql = $"UPDATE Productos SET {columna} = @P{touchUpdated} WHERE Id IN @Ids{productoScopeClause}";

                    await connection.ExecuteAsync(
                        new CommandDefinition(sql, parameters, transaction, cancellationToken: cancellationToken));

                    await DatabaseOutcomeUnknownException.CommitAsync(
                        transaction,
                        cancellationToken,
                        "ActualizarPrecioVentaMismoProducto");

                    return objetivo;
                }
                catch
                {
                    // Any failure, including a commit failure, rolls back and rethrows, so the
                    // retry wrapper and the caller see the original exception.
                    await RollbackQuietlyAsync(transaction, cancellationToken, "ActualizarPrecioVentaMismoProducto");
                    throw;
                }
            }, cancellationToken, nameof(ActualizarPrecioVentaMismoProductoAsync));

            // Queuing runs only after a successful commit, and a failure here is only written to
            // debug output, so the price change stands.
            try
            {
                await QueueTiendaNubeSyncBatchAsync(ids, "upsert", cancellationToken);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Helpers] Falló al encolar sync a la nube (PrecioVenta mismo producto): {ex.Message}");
            }

            return ids;
        }

        /// <summary>
        /// Finds the existing stock rows matching a barcode, and in variant mode also size and
        /// color. It reports the most recent one with the number of rows and their total quantity.
        /// A blank barcode or no match returns null.
        /// </summary>
        public async Task<ProductoExistenteLote?> BuscarProductoExistentePorCodigoAsync(
            string codigoBarra,
            string? talle,
            string? color,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(codigoBarra))
            {
                return null;
            }

            var parameters = new DynamicParameters();
            // Agrupa por código de barra + talle + color (no solo código): mismo código pero
            // distinto talle o color son productos distintos. Fuera de modo variantes se
            // ignoran talle/color.
            var sql = BuildMismoProductoIdsSql(codigoBarra, talle, color, VariantModeHelper.AreVariantsEnabled(), parameters);

            // SQLite needs explicit casts to return quantity as REAL and the registration date as
            // TEXT; other engines cast the date to CHAR.
            var isSqlite = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
            var cantidadExpr = isSqlite ? "CAST(p.Cantidad AS REAL)" : "p.Cantidad";
            var fechaExpr = isSqlite ? "CAST(p.FechaRegistro AS TEXT)" : "CAST(p.FechaRegistro AS CHAR)";

            // The builder's SELECT becomes the IN subquery, reusing the parameters it has already
            // filled.
            var candidatos = await QueryReadAsync<ProductoLoteRow>(
                $@"SELECT p.Id, p.Articulo, {cantidadExpr} AS Cantidad, {fechaExpr} AS Fecha
                   FROM Productos p WHERE p.Id IN ({sql})",
                parameters,
                cancellationToken);

            if (candidatos.Count == 0)
            {
                return null;
            }

            // Picks by the date text in ordinal descending order, then by the higher Id, so two
            // rows with the same date and Ids 12 and 15 give 15. A null date sorts last as an
            // empty string.
            var mas = candidatos
                .OrderByDescending(l => l.Fecha ?? string.Empty, StringComparer.Ordinal)
                .ThenByDescending(l => l.Id)
                .First();

            // For two rows with quantities 3 and 5 where the second is newer, this gives its own
            // quantity 5, count 2 and total 8.
            return new ProductoExistenteLote(
                mas.Id,
                mas.Articulo ?? string.Empty,
                mas.Cantidad,
                candidatos.Count,
                candidatos.Sum(l => l.Cantidad));
        }

        /// <summary>
        /// Keyword search over name, brand, barcode, category, size and color that returns at most
        /// 20 rows, newest Id first. Blank input, or input that yields no tokens, returns an empty
        /// list.
        /// </summary>
        public async Task<IEnumerable<Producto>> SearchProductosAsync(string query, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(query)) return new List<Producto>();

            var tokens = ProductKeywordSearchHelper.Tokenize(query);
            if (tokens.Count == 0) return new List<Producto>();

            var parameters = new DynamicParameters();
            // Only the scope parameter is added here; the clause text is spliced into the WHERE
            // further down, ahead of the text clause.
            var productoScopeClause = BuildSucursalScopeClause("p");
            if (!string.IsNullOrWhiteSpace(productoScopeClause))
            {
                AddSucursalScopeParameter(parameters);
            }

            var textClause = BuildProductKeywordSearchClause(
                parameters,
                "SearchProductosToken",
                tokens,
                "p.Articulo", "p.Marca", "p.CodigoBarra", "p.Categoria", "p.Talle", "p.Color");

            var sql = @"SELECT p.Id, p.SucursalId, p.NumeroSucursal, p.Articulo, p.Marca, p.Categoria, p.Talle, p.Color, p.CodigoBarra,
                                  VarianteAtributo1Nombre, VarianteAtributo2Nombre,
                                  CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad, PrecioVenta, PrecioUnitario,
                                  VentaPorPeso, CAST(ToleranciaPeso AS DECIMAL(18,3)) AS ToleranciaPeso, ImagenPath, ImagenUrl
                           FROM Productos p
                           WHERE " + (string.IsNullOrWhiteSpace(productoScopeClause)
                               ? string.Empty
                               : productoScopeClause + " AND ") + textClause + @"
                           ORDER BY p.Id DESC
                           LIMIT 20";

            return await QueryReadAsync<Producto>(sql, parameters, ct);
        }

        /// <summary>
        /// Search for items to record as waste. It returns only products with quantity above zero,
        /// ranked by how closely a field matches the whole query, then newest first, up to `limit`
        /// rows.
        /// </summary>
        public async Task<List<Producto>> SearchProductosParaDesperdicioAsync(string query, bool mostrarVariantes = true, int limit = 80, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(query)) return new List<Producto>();

            var cantidadExpr = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "CAST(p.Cantidad AS REAL)"
                : "p.Cantidad";

            // Ranking uses the whole trimmed, lower-cased query while filtering uses tokens, e.g.
            // " Rojo " gives Exact "rojo" and Prefix "rojo%".
            var normalizedQuery = query.Trim().ToLowerInvariant();
            var prefixQuery = normalizedQuery + "%";

            var tokens = ProductKeywordSearchHelper.Tokenize(query);
            if (tokens.Count == 0)
            {
                return new List<Producto>();
            }

            var parameters = new DynamicParameters();
            var productoScopeClause = BuildSucursalScopeClause("p");
            // The child scope uses alias hijos so it can sit inside the NOT EXISTS subquery.
            var childScopeClause = BuildSucursalScopeClause("hijos");
            if (!string.IsNullOrWhiteSpace(productoScopeClause))
            {
                AddSucursalScopeParameter(parameters);
            }

            // In variant mode this hides parents that have children in scope, keeping variants and
            // products without children. With mostrarVariantes false no filter is added.
            var variantScopeFilter = mostrarVariantes && VariantModeHelper.AreVariantsEnabled()
                ? @" AND (
                            p.PadreID IS NOT NULL OR
                            NOT EXISTS (
                                SELECT 1
                                FROM Productos hijos
                                WHERE hijos.PadreID = p.Id" +
                                    (string.IsNullOrWhiteSpace(childScopeClause) ? string.Empty : " AND " + childScopeClause) + @"
                            )
                         )"
                : string.Empty;

            var textClause = BuildProductKeywordSearchClause(
                parameters,
                "SearchDesperdicioToken",
                tokens,
                "p.Articulo", "p.Marca", "p.CodigoBarra", "p.Categoria", "p.Talle", "p.Color");

            // Ranks an exact barcode match 0, then exact name, size and color, then prefix matches
            // on name, brand, barcode, size and color, and everything else 9.
            var sql = $@"SELECT p.Id, p.NumeroSucursal, p.Articulo, p.Marca, p.CodigoBarra, p.Categoria,
                                   {cantidadExpr} AS Cantidad, p.PrecioUnitario, p.Talle, p.Color,
                                    p.VentaPorPeso, p.UnidadMedida, p.FechaRegistro
                            FROM Productos p
                            WHERE {(string.IsNullOrWhiteSpace(productoScopeClause) ? string.Empty : productoScopeClause + " AND ")}{cantidadExpr} > 0
                              AND {textClause}
                              {variantScopeFilter}
                            ORDER BY CASE
                                        WHEN LOWER(COALESCE(p.CodigoBarra, '')) = @Exact THEN 0
                                        WHEN LOWER(COALESCE(p.Articulo, '')) = @Exact THEN 1
                                        WHEN LOWER(COALESCE(p.Talle, '')) = @Exact THEN 2
                                        WHEN LOWER(COALESCE(p.Color, '')) = @Exact THEN 3
                                        WHEN LOWER(COALESCE(p.Articulo, '')) LIKE @Prefix THEN 4
                                        WHEN LOWER(COALESCE(p.Marca, '')) LIKE @Prefix THEN 5
                                        WHEN LOWER(COALESCE(p.CodigoBarra, '')) LIKE @Prefix THEN 6
                                        WHEN LOWER(COALESCE(p.Talle, '')) LIKE @Prefix THEN 7
                                        WHEN LOWER(COALESCE(p.Color, '')) LIKE @Prefix THEN 8
                                        ELSE 9
                                     END,
                                     p.Id DESC
                            LIMIT @Limit";

            // Dapper binds by name, so these can be added after the SQL text is built.
            parameters.Add("Exact", normalizedQuery, DbType.String);
            parameters.Add("Prefix", prefixQuery, DbType.String);
            parameters.Add("Limit", limit, DbType.Int32);

            return await QueryReadAsync<Producto>(sql, parameters, cancellationToken);
        }

        /// <summary>
        /// Ensures the report tables exist, normalizes the date range, loads the adjustments and
        /// builds the context and country flags used by the profit queries.
        /// </summary>
        private async Task<GananciaPreparada> PrepararGananciaAsync(GananciaConsulta consulta, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(consulta);

            // Asegurar existencia de tablas/columnas de reportes (idempotente)
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureNotaItemsTableAsync(cancellationToken);

            // Times are cut to the day, and a reversed range is swapped, e.g. Desde the 10th and
            // Hasta the 3rd becomes the 3rd to the 10th.
            DateTime desde = consulta.Desde.Date;
            DateTime hasta = consulta.Hasta.Date;
            if (hasta < desde)
            {
                (desde, hasta) = (hasta, desde);
            }

            // Adjustments passed in the query take precedence; only when they are null are stored
            // adjustments loaded.
            var ajustes = consulta.Ajustes ?? await GetGananciaAjustesAsync(cancellationToken);
            // When operational data is branch-scoped, the scoped branch overrides whatever branch
            // the query asked for.
            var ctx = new GananciaContexto
            {
                SucursalId = ShouldScopeOperationalDataBySucursal()
                    ? GetScopedOperationalSucursalId()
                    : consulta.SucursalId
            };
            var pais = await CargarEntornoGananciaAsync(ctx, cancellationToken);

            // A blank country counts as "AR", and any country other than "UY" is handled as
            // Argentina.
            var paisNormalizado = string.IsNullOrWhiteSpace(pais) ? "AR" : pais.Trim().ToUpperInvariant();
            var esUy = paisNormalizado == "UY";

            ctx.EsAr = !esUy;
            ctx.EsUy = esUy;
            // The nullable flags count only when explicitly true, so null means false.
            ctx.UySinIva = esUy && ajustes.UySinIvaGestion == true;
            ctx.CostosIncluyenIva = ajustes.CostosIncluyenIva == true;
            // The last issuer value is cleared for Uruguay after the environment has loaded.
            if (esUy) ctx.EmisorUltima = null;

            return new GananciaPreparada
            {
                Desde = desde,
                Hasta = hasta,
                Ajustes = ajustes,
                Pais = paisNormalizado,
                EsUy = esUy,
                Ctx = ctx
            };
        }
    }
}
