/*
 * Reads product stock from the Productos table, joined to Proveedores for the default supplier's
 * name, to serve plain lists, batched streams, paged stock views, filter drop-down values, exports
 * and page lookups. Every query adds the branch scope condition whenever BuildSucursalScopeClause
 * returns a non-blank clause. Paged views come in two shapes: a detailed view with one row per
 * product, and a grouped view that pages over visible group rows and then fetches every product
 * that belongs to the groups on that page. Each incoming StockPageQuery is normalized before any
 * SQL is built from it. The locate methods find a product's page by counting how many rows sort
 * ahead of it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Builds a single SELECT over products with their supplier name, optionally limited and
        /// offset, and returns the mapped list. When columns is null a default projection is used.
        /// The bare names Cantidad, ToleranciaPeso and StockMinimo, in either list, are
        /// placeholders that get swapped for engine-specific SQL below.
        /// </summary>
        public async Task<List<Producto>> GetAllProductosConProveedorAsync(
            string[] columns = null,
            int? limit = null,
            int? offset = null,
            CancellationToken cancellationToken = default)
        {
            // On SQLite a value comes back with the storage class it was stored with, so a whole
            // number held in these columns would read as an integer; CAST AS REAL makes the reader
            // always get a floating value, and the AS alias keeps the column name that the mapping
            // expects.
            string sqlCantidad = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "CAST(p.Cantidad AS REAL) AS Cantidad"
                : "p.Cantidad";

            string sqlTolerancia = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "CAST(p.ToleranciaPeso AS REAL) AS ToleranciaPeso"
                : "p.ToleranciaPeso";

            string sqlStockMinimo = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "CAST(p.StockMinimo AS REAL) AS StockMinimo"
                : "p.StockMinimo";

            // The unqualified entries Cantidad, StockMinimo and ToleranciaPeso are left without
            // the p. prefix on purpose, because the Select below matches them by their bare name,
            // ignoring case, and replaces them with the expressions built above.
            var columnasSeleccionadas = columns?.ToList() ?? new List<string>
            {
                "p.Id",
                "p.SucursalId",
                "p.NumeroSucursal",
                "p.Articulo",
                "p.Marca",
                "p.CodigoBarra",
                "p.Categoria",
                "p.Dato",
                "p.UnidadMedida",
                "p.Talle",
                "p.Color",
                "p.VarianteAtributo1Nombre",
                "p.VarianteAtributo2Nombre",
                "p.ImagenPath",
                "p.ImagenUrl",
                "p.ImagenKey",
                "Cantidad",
                "StockMinimo",
                "p.Precio",
                "p.PrecioUnitario",
                "p.PrecioVenta",
                "p.PrecioVenta2",
                "p.PrecioVenta3",
                "p.PrecioVenta4",
                "p.PrecioVenta5",
                "p.AlicuotaIva",
                "p.IvaGestionPorcentaje",
                "p.VentaPorPeso",
                "ToleranciaPeso",
                "p.FechaRegistro",
                "p.ProveedorPredeterminadoID",
                "p.PadreID",
                "pr.Nombre AS NombreProveedor"
            };

            // Any other column, including one a caller passes with a table prefix such as
            // p.Cantidad, is kept exactly as given, because only an exact bare-name match is
            // replaced.
            columnasSeleccionadas = columnasSeleccionadas
                .Select(c =>
                {
                    if (c.Equals("Cantidad", StringComparison.OrdinalIgnoreCase))
                        return sqlCantidad;

                    if (c.Equals("ToleranciaPeso", StringComparison.OrdinalIgnoreCase))
                        return sqlTolerancia;

                    if (c.Equals("StockMinimo", StringComparison.OrdinalIgnoreCase))
                        return sqlStockMinimo;

                    return c;
                })
                .ToList();

            var parameters = new DynamicParameters();

            string sql = $"SELECT {string.Join(",", columnasSeleccionadas)}"
                + " FROM Productos p LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id";

            // The scope clause goes in as the only WHERE condition, so its parameter has to be
            // added only when the clause is actually used.
            var sucursalClause = BuildSucursalScopeClause("p", "SucursalId");
            if (!string.IsNullOrWhiteSpace(sucursalClause))
            {
                AddSucursalScopeParameter(parameters, "SucursalId");
                sql += " WHERE " + sucursalClause;
            }

            // With a limit, OFFSET is simply appended after it. For example, limit 50 with offset
            // 100 gives LIMIT @Limit OFFSET @Offset.
            if (limit.HasValue)
            {
                sql += " LIMIT @Limit";
                if (offset.HasValue)
                    sql += " OFFSET @Offset";
            }
            else if (offset.HasValue)
            {
                // OFFSET is only accepted after a LIMIT clause, so an offset without a limit needs
                // a LIMIT that means "no upper bound"; in SQLite a negative LIMIT is read as
                // unbounded, and MySQL rejects it and gets its largest row count instead.
                sql += _engine.Equals("MySQL", StringComparison.OrdinalIgnoreCase) ? " LIMIT 18446744073709551615 OFFSET @Offset" : " LIMIT -1 OFFSET @Offset";
            }

            // Both parameters are always added, with null values when they were not supplied, so
            // the SQL above can refer to either one without further checks.
            parameters.Add("Limit", limit, DbType.Int32);
            parameters.Add("Offset", offset, DbType.Int32);

            return await QueryReadAsync<Producto>(
                sql,
                parameters,
                cancellationToken,
                nameof(GetAllProductosConProveedorAsync));
        }

        /// <summary>
        /// Yields products in batches of at most 200 by calling GetAllProductosConProveedorAsync
        /// again and again with a moving offset, so the caller never holds the whole table in
        /// memory at once. A limit of zero or less yields nothing at all.
        /// </summary>
        public async IAsyncEnumerable<Producto> StreamAllProductosAsync(
            string[] columns = null,
            int? limit = null,
            int? offset = null,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            const int batchSize = 200;
            int? currentLimit = limit;
            int? currentOffset = offset;
            // int.MaxValue serves as the marker for no limit. Trace with limit 450 and offset 10:
            // the batches take 200 rows at offset 10, then 200 at offset 210, then 50 at offset
            // 410, and remaining reaches 0.
            int remaining = currentLimit ?? int.MaxValue;

            while (remaining > 0)
            {
                int take = remaining == int.MaxValue
                    ? batchSize
                    : Math.Min(batchSize, remaining);

                var batch = await GetAllProductosConProveedorAsync(
                    columns,
                    take,
                    currentOffset,
                    cancellationToken);

                if (batch.Count == 0)
                    yield break;

                foreach (var producto in batch)
                    yield return producto;

                // Without a limit, a batch shorter than the request means the table is exhausted.
                // A limit of exactly int.MaxValue is treated as unbounded here, but it fails the
                // null test, so that stream ends only when it gets an empty batch.
                if (currentLimit == null && remaining == int.MaxValue && batch.Count < take)
                    yield break;

                if (remaining != int.MaxValue)
                    remaining -= batch.Count;

                // The offset advances by the rows actually received rather than by take, so the
                // next batch starts right after the last row yielded.
                currentOffset = (currentOffset ?? 0) + batch.Count;
            }
        }

        /// <summary>
        /// Pages through the same query, with the same batching, the same stop rules and the same
        /// offset arithmetic as StreamAllProductosAsync.
        /// </summary>
        public async IAsyncEnumerable<Producto> StreamAllProductosConProveedorAsync(
            string[] columns = null,
            int? limit = null,
            int? offset = null,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            const int batchSize = 200;
            int? currentLimit = limit;
            int? currentOffset = offset;
            int remaining = currentLimit ?? int.MaxValue;

            while (remaining > 0)
            {
                int take = remaining == int.MaxValue
                    ? batchSize
                    : Math.Min(batchSize, remaining);

                var batch = await GetAllProductosConProveedorAsync(
                    columns,
                    take,
                    currentOffset,
                    cancellationToken);

                if (batch.Count == 0)
                    yield break;

                foreach (var producto in batch)
                    yield return producto;

                if (currentLimit == null && remaining == int.MaxValue && batch.Count < take)
                    yield break;

                if (remaining != int.MaxValue)
                    remaining -= batch.Count;

                currentOffset = (currentOffset ?? 0) + batch.Count;
            }
        }

        /// <summary>
        /// Picks the detailed view, one row per product, when the query asks for the breakdown or
        /// when variants are turned off; otherwise products are grouped under their visible rows.
        /// </summary>
        public async Task<StockPageResult> GetStockPageAsync(StockPageQuery query, CancellationToken cancellationToken = default)
        {
            var normalizedQuery = NormalizeStockPageQuery(query);
            if (normalizedQuery.MostrarDesglose || !VariantModeHelper.AreVariantsEnabled())
                return await GetDetailedStockPageInternalAsync(normalizedQuery, cancellationToken);

            return await GetGroupedStockPageInternalAsync(normalizedQuery, cancellationToken);
        }

        /// <summary>
        /// Returns the distinct non-blank values of category, brand and supplier name, and of Talle
        /// and Color when variants are on, each sorted, for use as filter choices. One parameter
        /// set carries the branch id and is shared by all of the queries.
        /// </summary>
        public async Task<StockFilterOptions> GetStockFilterOptionsAsync(bool variantesHabilitadas, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            var productosClause = BuildSucursalScopeClause("p", "SucursalId");
            var proveedoresClause = BuildSucursalScopeClause("pr", "SucursalId");
            // The scope parameter is added once if either the product clause or the supplier
            // clause is in use, because every query below may reference it.
            if (!string.IsNullOrWhiteSpace(productosClause) || !string.IsNullOrWhiteSpace(proveedoresClause))
                AddSucursalScopeParameter(parameters, "SucursalId");

            string sqlCategorias = $@"SELECT DISTINCT p.Categoria
                                           FROM Productos p
                                           {CombineClauses(
                                               string.IsNullOrWhiteSpace(productosClause) ? string.Empty : productosClause,
                                               "TRIM(COALESCE(p.Categoria, '')) <> ''")}
                                           ORDER BY p.Categoria;";

            string sqlMarcas = $@"SELECT DISTINCT p.Marca
                                       FROM Productos p
                                       {CombineClauses(
                                           string.IsNullOrWhiteSpace(productosClause) ? string.Empty : productosClause,
                                           "TRIM(COALESCE(p.Marca, '')) <> ''")}
                                       ORDER BY p.Marca;";

            // The inner join leaves out products with no default supplier, so only supplier names
            // actually linked to a product appear in the list.
            string sqlProveedores = $@"SELECT DISTINCT pr.Nombre
                                            FROM Productos p
                                            INNER JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id
                                            {CombineClauses(
                                                string.IsNullOrWhiteSpace(productosClause) ? string.Empty : productosClause,
                                                string.IsNullOrWhiteSpace(proveedoresClause) ? string.Empty : proveedoresClause,
                                                "TRIM(COALESCE(pr.Nombre, '')) <> ''")}
                                            ORDER BY pr.Nombre;";

            var variantes1 = new List<string>();
            var variantes2 = new List<string>();

            // The variant lists start empty and are filled only on this path, so a caller with
            // variants off always receives two empty lists.
            if (variantesHabilitadas)
            {
                string sqlVariantes1 = $@"SELECT DISTINCT p.Talle
                                               FROM Productos p
                                               {CombineClauses(
                                                   string.IsNullOrWhiteSpace(productosClause) ? string.Empty : productosClause,
                                                   "TRIM(COALESCE(p.Talle, '')) <> ''")}
                                               ORDER BY p.Talle;";

                string sqlVariantes2 = $@"SELECT DISTINCT p.Color
                                               FROM Productos p
                                               {CombineClauses(
                                                   string.IsNullOrWhiteSpace(productosClause) ? string.Empty : productosClause,
                                                   "TRIM(COALESCE(p.Color, '')) <> ''")}
                                               ORDER BY p.Color;";

                return await ExecuteWithRetryAsync(async connection =>
                {
                    // The queries run one after another on the same connection inside one
                    // delegate, each with a 300-second command timeout, since Dapper reads
                    // commandTimeout in seconds.
                    var categorias = await connection.QueryAsync<string>(sqlCategorias, parameters, commandTimeout: 300);
                    var marcas = await connection.QueryAsync<string>(sqlMarcas, parameters, commandTimeout: 300);
                    var proveedores = await connection.QueryAsync<string>(sqlProveedores, parameters, commandTimeout: 300);
                    variantes1 = (await connection.QueryAsync<string>(sqlVariantes1, parameters, commandTimeout: 300)).ToList();
                    variantes2 = (await connection.QueryAsync<string>(sqlVariantes2, parameters, commandTimeout: 300)).ToList();

                    return new StockFilterOptions
                    {
                        Categorias = categorias.ToList(),
                        Marcas = marcas.ToList(),
                        Proveedores = proveedores.ToList(),
                        Variantes1 = variantes1,
                        Variantes2 = variantes2
                    };
                }, cancellationToken, null, nameof(GetStockFilterOptionsAsync));
            }

            return await ExecuteWithRetryAsync(async connection =>
            {
                var categorias = await connection.QueryAsync<string>(sqlCategorias, parameters, commandTimeout: 300);
                var marcas = await connection.QueryAsync<string>(sqlMarcas, parameters, commandTimeout: 300);
                var proveedores = await connection.QueryAsync<string>(sqlProveedores, parameters, commandTimeout: 300);

                return new StockFilterOptions
                {
                    Categorias = categorias.ToList(),
                    Marcas = marcas.ToList(),
                    Proveedores = proveedores.ToList(),
                    Variantes1 = variantes1,
                    Variantes2 = variantes2
                };
            }, cancellationToken, null, nameof(GetStockFilterOptionsAsync));
        }

        /// <summary>
        /// Returns every row matching the caller's filters and sort for an export. The filters and
        /// sort are copied, and the breakdown is forced on with paging turned off, so the call goes
        /// down the detailed path and returns the full list.
        /// </summary>
        public async Task<List<Producto>> GetStockExportItemsAsync(StockPageQuery query, CancellationToken cancellationToken = default)
        {
            var normalizedQuery = NormalizeStockPageQuery(query);
            var exportQuery = new StockPageQuery
            {
                SearchTerm = normalizedQuery.SearchTerm,
                Categoria = normalizedQuery.Categoria,
                Marca = normalizedQuery.Marca,
                Proveedor = normalizedQuery.Proveedor,
                Variante1 = normalizedQuery.Variante1,
                Variante2 = normalizedQuery.Variante2,
                OcultarSinStock = normalizedQuery.OcultarSinStock,
                SoloVentaPorPeso = normalizedQuery.SoloVentaPorPeso,
                ListaPrecioFiltroId = normalizedQuery.ListaPrecioFiltroId,
                MostrarDesglose = true,
                ExcluirPadresConVariantes = normalizedQuery.ExcluirPadresConVariantes,
                ProductoIds = normalizedQuery.ProductoIds,
                PageSize = 0,
                PageNumber = 1,
                IncludeAllRows = true,
                SortField = normalizedQuery.SortField,
                SortDescending = normalizedQuery.SortDescending
            };

            // GetStockPageAsync normalizes this query again; the values it receives are already
            // normalized, with PageSize 0 and IncludeAllRows set.
            var result = await GetStockPageAsync(exportQuery, cancellationToken);
            return result.Items.ToList();
        }

        /// <summary>
        /// Works out which page of the current view holds productoId and which visible row id to
        /// highlight. A productoId of zero or less returns an empty result without touching the
        /// database.
        /// </summary>
        public async Task<StockPageLocatorResult> LocateStockPageAsync(
            StockPageQuery query,
            int productoId,
            CancellationToken cancellationToken = default)
        {
            if (productoId <= 0)
                return new StockPageLocatorResult();

            var normalizedQuery = NormalizeStockPageQuery(query);
            bool vistaDetallada = normalizedQuery.MostrarDesglose || !VariantModeHelper.AreVariantsEnabled();
            // With paging off, every row sits on page 1, so only the visible row id is needed. In
            // the detailed view that id is productoId itself, with no query run, while the grouped
            // view resolves it through the product's group.
            if (normalizedQuery.PageSize <= 0 || normalizedQuery.IncludeAllRows)
            {
                int? rowId = vistaDetallada
                    ? productoId
                    : await GetGroupedVisibleRowIdAsync(normalizedQuery, productoId, cancellationToken);
                return new StockPageLocatorResult
                {
                    Found = rowId.HasValue,
                    PageNumber = 1,
                    VisibleRowId = rowId
                };
            }

            return vistaDetallada
                ? await LocateDetailedStockPageInternalAsync(normalizedQuery, productoId, cancellationToken)
                : await LocateGroupedStockPageInternalAsync(normalizedQuery, productoId, cancellationToken);
        }

        /// <summary>
        /// Runs a count query and a page query built from one shared WHERE clause and ORDER BY,
        /// maps the rows to Producto, and normalizes them through StockViewBuilder.
        /// </summary>
        private async Task<StockPageResult> GetDetailedStockPageInternalAsync(StockPageQuery query, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            var whereSql = BuildDetailedStockWhereClause(query, "p", "pr", parameters);
            var countSql = "SELECT COUNT(1) FROM Productos p LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id" + whereSql;
            var orderSql = BuildDetailedStockOrderSql(query);

            return await ExecuteWithRetryAsync(async connection =>
            {
                // For the first page on MySQL, the count and the page query are sent as two
                // statements in one command, and the two result sets are read in order, which
                // saves a round trip. The page goes in as offset 0.
                if (_engine.Equals("MySQL", StringComparison.OrdinalIgnoreCase)
                    && query.PageNumber == 1
                    && query.PageSize > 0
                    && !query.IncludeAllRows)
                {
                    var combinedParameters = new DynamicParameters(parameters);
                    var combinedSql = new System.Text.StringBuilder(countSql)
                        .Append("; SELECT ")
                        .Append(BuildProductoProjectionSql("p", "pr", true))
                        .Append(" FROM Productos p LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id")
                        .Append(whereSql)
                        .Append(orderSql);
                    AppendLimitOffset(combinedSql, combinedParameters, query.PageSize, 0, false);

                    using var grids = await connection.QueryMultipleAsync(
                        new CommandDefinition(
                            combinedSql.ToString(),
                            combinedParameters,
                            flags: CommandFlags.Buffered,
                            cancellationToken: cancellationToken));

                    // The grids must be read in the order the statements were written: the count
                    // first, then the rows.
                    var count = await grids.ReadSingleAsync<int>();
                    var combinedItems = (await grids.ReadAsync<Producto>()).ToList();
                    StockViewBuilder.NormalizeProducts(combinedItems);

                    return new StockPageResult
                    {
                        Items = combinedItems,
                        SourceItems = combinedItems,
                        TotalItems = count,
                        CurrentPage = 1,
                        PageSize = query.PageSize
                    };
                }

                // On every other path the count is read first, because CalculatePageState needs
                // the total to work out the page, the page size and the offset to use.
                var totalItems = await connection.ExecuteScalarAsync<int>(
                    new CommandDefinition(
                        countSql,
                        parameters,
                        flags: CommandFlags.Buffered,
                        cancellationToken: cancellationToken));

                var (currentPage, pageSize, offset) = CalculatePageState(query, totalItems);
                // The page parameters are copied from the filter parameters so that the limit and
                // offset parameters added by AppendLimitOffset stay out of the set the count query
                // used.
                var pagedParameters = new DynamicParameters(parameters);
                var pagedBuilder = new System.Text.StringBuilder()
                    .Append("SELECT ")
                    .Append(BuildProductoProjectionSql("p", "pr", true))
                    .Append(" FROM Productos p LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id")
                    .Append(whereSql)
                    .Append(orderSql);
                AppendLimitOffset(pagedBuilder, pagedParameters, pageSize, offset, query.IncludeAllRows);

                var items = (await connection.QueryAsync<Producto>(
                    new CommandDefinition(
                        pagedBuilder.ToString(),
                        pagedParameters,
                        flags: CommandFlags.Buffered,
                        cancellationToken: cancellationToken))).ToList();
                StockViewBuilder.NormalizeProducts(items);

                return new StockPageResult
                {
                    Items = items,
                    SourceItems = items,
                    TotalItems = totalItems,
                    CurrentPage = currentPage,
                    PageSize = pageSize
                };
            }, cancellationToken, null, nameof(GetDetailedStockPageInternalAsync));
        }

        /// <summary>
        /// Pages over the groups instead of the products. The inner query picks the visible row ids
        /// for the requested page, and the outer query then returns every product whose own Id, or
        /// whose PadreID (its own Id when it has none), matches one of them. TotalItems therefore
        /// counts groups, not products.
        /// </summary>
        private async Task<StockPageResult> GetGroupedStockPageInternalAsync(StockPageQuery query, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            var baseSql = BuildGroupedVisibleRowsSql(query, parameters);
            var countSql = $"SELECT COUNT(1) FROM ({baseSql}) stockGroups";
            var sort = ResolveStockSort(query.SortField, "v", "pr");
            // Ties in the sort key, and the case with no sort at all, fall back to VisibleRowId in
            // descending order, which keeps page boundaries stable between calls.
            var groupOrderSql = sort is not null
                ? $" ORDER BY {sort.Value.Collated("SortKey")} {SortDirectionSql(query)}, VisibleRowId DESC"
                : " ORDER BY VisibleRowId DESC";
            // The outer query repeats the group order, then orders by p.Id ascending so that a
            // group's products come out together in a fixed order.
            var sourceOrderSql = sort is not null
                ? $"ORDER BY {sort.Value.Collated("pageGroups.SortKey")} {SortDirectionSql(query)}, pageGroups.VisibleRowId DESC, p.Id ASC"
                : "ORDER BY pageGroups.VisibleRowId DESC, p.Id ASC";
            var keepSourceOrder = sort is not null;

            return await ExecuteWithRetryAsync(async connection =>
            {
                var totalItems = await connection.ExecuteScalarAsync<int>(
                    new CommandDefinition(
                        countSql,
                        parameters,
                        commandTimeout: 300,
                        flags: CommandFlags.Buffered,
                        cancellationToken: cancellationToken));

                var (currentPage, pageSize, offset) = CalculatePageState(query, totalItems);
                var pagedParameters = new DynamicParameters(parameters);
                // EsVisibilidadAgrupada is returned as the constant 1 on every row, marking the
                // products as coming from the grouped view.
                var pagedSql = $@"SELECT
                    {BuildProductoProjectionSql("p", "pr", true)},
                    1 AS EsVisibilidadAgrupada
                FROM Productos p
                INNER JOIN (
                    SELECT VisibleRowId
                    FROM ({baseSql}) stockGroups
                    {groupOrderSql}
                    {BuildLimitOffsetClause(pagedParameters, pageSize, offset, query)}
                ) pageGroups ON p.Id = pageGroups.VisibleRowId OR COALESCE(p.PadreID, p.Id) = pageGroups.VisibleRowId
                LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id
                {sourceOrderSql}";

                var items = (await connection.QueryAsync<Producto>(
                    new CommandDefinition(
                        pagedSql,
                        pagedParameters,
                        commandTimeout: 300,
                        flags: CommandFlags.Buffered,
                        cancellationToken: cancellationToken))).ToList();
                StockViewBuilder.NormalizeProducts(items);

                return new StockPageResult
                {
                    Items = items,
                    SourceItems = items,
                    TotalItems = totalItems,
                    CurrentPage = currentPage,
                    PageSize = pageSize,
                    KeepSourceOrder = keepSourceOrder
                };
            }, cancellationToken, null, nameof(GetGroupedStockPageInternalAsync));
        }

        /// <summary>
        /// Computes a product's page in the detailed view. It first checks that the product passes
        /// the current filters, then counts the filtered rows that sort ahead of it, and divides
        /// that count by the page size.
        /// </summary>
        private async Task<StockPageLocatorResult> LocateDetailedStockPageInternalAsync(
            StockPageQuery query,
            int productoId,
            CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            var whereSql = BuildDetailedStockWhereClause(query, "p", "pr", parameters);
            // existsParameters carries the filter parameters plus @ProductoId, and the sort-key
            // lookup below reuses it for the same reason.
            var existsParameters = new DynamicParameters(parameters);
            existsParameters.Add("ProductoId", productoId, DbType.Int32);
            var existsSql = "SELECT COUNT(1) FROM Productos p LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id"
                + AppendConditionToWhere(whereSql, "p.Id = @ProductoId");

            var exists = await ExecuteScalarAsync<int>(
                existsSql,
                existsParameters,
                cancellationToken,
                nameof(LocateDetailedStockPageInternalAsync));
            if (exists <= 0)
                return new StockPageLocatorResult();

            var countParameters = new DynamicParameters(parameters);
            countParameters.Add("ProductoId", productoId, DbType.Int32);
            // With no sort chosen, rows with a higher Id are counted as coming before the product.
            var beforeCondition = "p.Id > @ProductoId";
            var sort = ResolveStockSort(query.SortField, "p", "pr");
            if (sort is not null)
            {
                // The product's own sort-key value is read first and bound as @SortKeyValue, so
                // BuildSortedBeforeCondition can compare the other rows against it, with p.Id used
                // to break ties.
                var currentSortSql = "SELECT " + sort.Value.Key
                    + " FROM Productos p LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id"
                    + AppendConditionToWhere(whereSql, "p.Id = @ProductoId");
                var sortKeyValue = await ExecuteScalarAsync<object>(
                    currentSortSql,
                    existsParameters,
                    cancellationToken,
                    nameof(LocateDetailedStockPageInternalAsync));
                countParameters.Add("SortKeyValue", sortKeyValue);
                beforeCondition = BuildSortedBeforeCondition(sort.Value, sort.Value.Key, "p.Id", "@ProductoId", query.SortDescending);
            }

            var countSql = "SELECT COUNT(1) FROM Productos p LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id"
                + AppendConditionToWhere(whereSql, beforeCondition);
            var beforeCount = await ExecuteScalarAsync<int>(
                countSql,
                countParameters,
                cancellationToken,
                nameof(LocateDetailedStockPageInternalAsync));

            // PageSize is above zero here, because LocateStockPageAsync returns earlier when it is
            // zero or less. Example: with 45 rows ahead and a PageSize of 20, 45 / 20 = 2 in
            // integer division, so the product is on page 3.
            return new StockPageLocatorResult
            {
                Found = true,
                PageNumber = (beforeCount / query.PageSize) + 1,
                VisibleRowId = productoId
            };
        }

        /// <summary>
        /// Does the same work as the detailed locator, but on the grouped rows: the product is
        /// first mapped to its group's visible row, and the count is taken over the rows of the
        /// grouped query.
        /// </summary>
        private async Task<StockPageLocatorResult> LocateGroupedStockPageInternalAsync(
            StockPageQuery query,
            int productoId,
            CancellationToken cancellationToken)
        {
            var visibleRowId = await GetGroupedVisibleRowIdAsync(query, productoId, cancellationToken);
            if (!visibleRowId.HasValue)
                return new StockPageLocatorResult();

            var parameters = new DynamicParameters();
            var baseSql = BuildGroupedVisibleRowsSql(query, parameters);
            var countParameters = new DynamicParameters(parameters);
            countParameters.Add("VisibleRowId", visibleRowId.Value, DbType.Int32);
            // VisibleRowId > @VisibleRowId matches the VisibleRowId DESC order that the grouped
            // page uses when no sort field is set.
            var beforeCondition = "VisibleRowId > @VisibleRowId";
            var sort = ResolveStockSort(query.SortField, "v", "pr");
            if (sort is not null)
            {
                var sortParameters = new DynamicParameters(parameters);
                sortParameters.Add("VisibleRowId", visibleRowId.Value, DbType.Int32);
                // SortKey is read from the same grouped subquery that the page uses, so the value
                // compared is the one the ORDER BY sorts on.
                var currentSortSql = "SELECT SortKey FROM (" + baseSql + ") stockGroups WHERE VisibleRowId = @VisibleRowId";
                var sortKeyValue = await ExecuteScalarAsync<object>(
                    currentSortSql,
                    sortParameters,
                    cancellationToken,
                    nameof(LocateGroupedStockPageInternalAsync));
                countParameters.Add("SortKeyValue", sortKeyValue);
                beforeCondition = BuildSortedBeforeCondition(sort.Value, "SortKey", "VisibleRowId", "@VisibleRowId", query.SortDescending);
            }

            var countSql = "SELECT COUNT(1) FROM (" + baseSql + ") stockGroups WHERE " + beforeCondition;
            var beforeCount = await ExecuteScalarAsync<int>(
                countSql,
                countParameters,
                cancellationToken,
                nameof(LocateGroupedStockPageInternalAsync));

            return new StockPageLocatorResult
            {
                Found = true,
                PageNumber = (beforeCount / query.PageSize) + 1,
                VisibleRowId = visibleRowId
            };
        }

        /// <summary>
        /// Returns the visible row that stands for the product's group under the current filters,
        /// or null when the product does not exist or its group is filtered out.
        /// </summary>
        private async Task<int?> GetGroupedVisibleRowIdAsync(
            StockPageQuery query,
            int productoId,
            CancellationToken cancellationToken)
        {
            // The group id is PadreID for a variant and the product's own Id for a product with no
            // parent.
            var groupId = await ExecuteScalarAsync<int?>(
                "SELECT COALESCE(PadreID, Id) FROM Productos WHERE Id = @Id LIMIT 1",
                new { Id = productoId },
                cancellationToken,
                nameof(GetGroupedVisibleRowIdAsync));
            if (!groupId.HasValue)
                return null;

            var parameters = new DynamicParameters();
            var baseSql = BuildGroupedVisibleRowsSql(query, parameters);
            parameters.Add("TargetGroupId", groupId.Value, DbType.Int32);
            // The grouped query is filtered by GroupId, not by VisibleRowId, because the row shown
            // for a group can carry an id that differs from the group id.
            var rowSql = "SELECT VisibleRowId FROM (" + baseSql + ") stockGroups WHERE GroupId = @TargetGroupId";

            return await ExecuteScalarAsync<int?>(
                rowSql,
                parameters,
                cancellationToken,
                nameof(GetGroupedVisibleRowIdAsync));
        }

        /// <summary>
        /// Returns a new query with text trimmed and blank filters set to null, variant values
        /// passed through VariantValueNormalizer, and a price list id outside 1 to 5 dropped, so
        /// that for example 7 becomes null. A negative PageSize becomes 0, which also turns
        /// IncludeAllRows on, and PageNumber is at least 1.
        /// </summary>
        private static StockPageQuery NormalizeStockPageQuery(StockPageQuery query)
        {
            var pageSize = Math.Max(0, query.PageSize);
            return new StockPageQuery
            {
                SearchTerm = (query.SearchTerm ?? string.Empty).Trim(),
                Categoria = NormalizeOptionalText(query.Categoria),
                Marca = NormalizeOptionalText(query.Marca),
                Proveedor = NormalizeOptionalText(query.Proveedor),
                Variante1 = VariantValueNormalizer.NormalizeAttribute1(query.Variante1),
                Variante2 = VariantValueNormalizer.NormalizeAttribute2(query.Variante2),
                OcultarSinStock = query.OcultarSinStock,
                SoloVentaPorPeso = query.SoloVentaPorPeso,
                ListaPrecioFiltroId = query.ListaPrecioFiltroId is >= 1 and <= 5
                    ? query.ListaPrecioFiltroId
                    : null,
                MostrarDesglose = query.MostrarDesglose,
                ExcluirPadresConVariantes = query.ExcluirPadresConVariantes,
                ProductoIds = query.ProductoIds?
                    .Where(id => id > 0)
                    .Distinct()
                    .ToArray(),
                PageSize = pageSize,
                PageNumber = Math.Max(1, query.PageNumber),
                IncludeAllRows = query.IncludeAllRows || pageSize <= 0,
                SortField = Enum.IsDefined(query.SortField) ? query.SortField : default(StockSortField),
                SortDescending = query.SortDescending
            };
        }

        /// <summary>
        /// Turns null, empty or whitespace-only text into null and trims any other text, so filter
        /// checks only need a null test.
        /// </summary>
        private static string? NormalizeOptionalText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return value.Trim();
        }

        private string? BuildProductKeywordSearchClause(
            DynamicParameters parameters,
            string parameterPrefix,
            IReadOnlyList<string>? tokens,
            params string[] sqlFields)
        {
            if (tokens is null || tokens.Count == 0 || sqlFields is null || sqlFields.Length == 0)
                return null;

            var clauses = new List<string>(tokens.Count);
            // On SQLite, when any token has a character above code 127, the column goes through
            // prirato_normalize instead of LOWER; SQLite rejects a function that the connection
            // has not registered.
            bool useUnicodeNormalizer = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                && tokens.Any(token => token.Any(c => c > 127));

            for (int i = 0; i < tokens.Count; i++)
            {
                var parameterName = $"{parameterPrefix}{i}";
                // Each token is bound as its own parameter named prefix plus index, wrapped in %
                // wildcards. Only the column side passes through LOWER or the normalizer; the
                // token is bound as given.
                parameters.Add(parameterName, "%" + tokens[i] + "%", DbType.String);
                var orClauses = string.Join(" OR ", sqlFields.Select(field =>
                    (useUnicodeNormalizer
                        ? $"prirato_normalize(COALESCE({field}, ''))"
                        : $"LOWER(COALESCE({field}, ''))")
                    + " LIKE @" + parameterName));
                clauses.Add($"({orClauses})");
            }

            return clauses.Count == 0 ? null : "(" + string.Join(" AND ", clauses) + ")";
        }
    }
}
