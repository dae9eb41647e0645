/*
 * Reads paged stock listings, saves products and reads a few supporting data sets over Dapper. For
 * the stock page, a count query runs first, then the page query, then a source query built from
 * that same paged SQL; the resulting Producto rows go to StockViewBuilder.BuildGroupedView. On
 * MySQL, page 1 combines the count and source queries into one round trip. On the save path, the
 * product's values go into named parameters and the statement runs inside the caller's
 * transaction; on insert, the generated key is written back to producto.Id. The linked-parent
 * recalculation then looks up that saved row by Id.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        private async Task<StockPageResult> ReadStockPageAsync(
            DbConnection connection,
            StockPageQuery query,
            DynamicParameters parameters,
            string baseSql,
            string groupOrderSql,
            string countSql,
            bool keepSourceOrder,
            CancellationToken cancellationToken)
        {
            // MySQL fast path for a bounded first page. The count and the first page's source rows
            // come back in one multi-result command instead of two or three separate queries.
            if (_engine.Equals("MySQL", StringComparison.OrdinalIgnoreCase) &&
                query.PageNumber == 1 &&
                query.PageSize > 0 &&
                !query.IncludeAllRows)
            {
                // A new DynamicParameters is built from the caller's, so AppendLimitOffset adds
                // the limit values to it rather than to parameters.
                var cachedParameters = new DynamicParameters(parameters);
                var sqlBuilder = new StringBuilder(baseSql).Append(groupOrderSql);
                // Offset is 0 because this path only serves page 1, and the include-all flag is
                // false because the guard excludes IncludeAllRows.
                AppendLimitOffset(sqlBuilder, cachedParameters, query.PageSize, 0, false);

                // The two statements share one parameter set, and their result grids come back in
                // statement order: count first, then products.
                var combinedSql = $"{countSql}; {BuildStockPageSourceSql(sqlBuilder)}";
                int count;
                List<Producto> cachedItems;
                using (var grids = await connection.QueryMultipleAsync(
                    new CommandDefinition(
                        combinedSql,
                        cachedParameters,
                        cancellationToken: cancellationToken)))
                {
                    // Grids must be read in order, so the scalar count is consumed before the
                    // product rows.
                    count = await grids.ReadSingleAsync<int>();
                    cachedItems = (await grids.ReadAsync<Producto>(true)).ToList();
                }

                // CurrentPage is fixed at 1 and not clamped by CalculatePageState. With zero
                // matching rows, the result is an empty Items list, TotalItems 0 and page 1.
                return new StockPageResult
                {
                    Items = cachedItems.Count == 0
                        ? new List<Producto>()
                        : StockViewBuilder.BuildGroupedView(cachedItems, cancellationToken, keepSourceOrder),
                    SourceItems = cachedItems,
                    TotalItems = count,
                    CurrentPage = 1,
                    PageSize = query.PageSize
                };
            }

            // The total is needed first because CalculatePageState uses it to derive the page,
            // size and offset actually queried.
            var totalItems = await connection.ExecuteScalarAsync<int>(
                new CommandDefinition(
                    countSql,
                    parameters,
                    cancellationToken: cancellationToken));

            var (currentPage, pageSize, offset) = CalculatePageState(query, totalItems);
            var pageRows = new List<StockGroupPageRow>();
            var sourceItems = new List<Producto>();

            // When the count is zero, both the page query and the source query are skipped, so
            // empty lists are returned.
            if (totalItems > 0)
            {
                var pageParameters = new DynamicParameters(parameters);
                var pageSql = new StringBuilder(baseSql).Append(groupOrderSql);
                AppendLimitOffset(pageSql, pageParameters, pageSize, offset, query.IncludeAllRows);

                // Page rows are read first as a check that the page has content. The source query
                // then reuses the same paged SQL and parameters, so its products belong to exactly
                // this page.
                pageRows = (await connection.QueryAsync<StockGroupPageRow>(
                    new CommandDefinition(pageSql.ToString(), pageParameters, cancellationToken: cancellationToken))).ToList();

                // An out-of-range page returns no rows, and the source query is not sent.
                if (pageRows.Count > 0)
                {
                    sourceItems = (await connection.QueryAsync<Producto>(
                        new CommandDefinition(BuildStockPageSourceSql(pageSql), pageParameters, cancellationToken: cancellationToken))).ToList();
                }
            }

            // The builder is only called with a non-empty list; otherwise a fresh empty list is
            // returned.
            var ordenados = sourceItems.Count == 0
                ? new List<Producto>()
                : StockViewBuilder.BuildGroupedView(sourceItems, cancellationToken, keepSourceOrder);

            return new StockPageResult
            {
                Items = ordenados,
                SourceItems = sourceItems,
                TotalItems = totalItems,
                CurrentPage = currentPage,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// Maps a product into the named parameters used by the save SQL. The image path, URL and
        /// key come from the arguments rather than from producto. Quantities, minimum stock and
        /// weight tolerance pass 7 to AddDecimalParameter, while prices and VAT figures pass 2; all
        /// of them pass 18.
        /// </summary>
        private DynamicParameters BuildProductoParameters(
            Producto producto,
            int sucursalId,
            long numeroSucursal,
            string? img,
            string? imgUrl,
            string? imgKey,
            decimal? toleranciaPersistente)
        {
            var p = new DynamicParameters();
            p.Add("Id", producto.Id, DbType.Int32);
            p.Add("SucursalId", sucursalId, DbType.Int32);
            p.Add("NumeroSucursal", numeroSucursal, DbType.Int64);
            p.Add("Articulo", producto.Articulo, DbType.String);
            p.Add("Marca", producto.Marca, DbType.String);
            p.Add("CodigoBarra", producto.CodigoBarra, DbType.String);
            p.Add("Categoria", producto.Categoria, DbType.String);
            p.Add("Dato", producto.Dato, DbType.String);
            p.Add("UnidadMedida", producto.UnidadMedida, DbType.String);
            p.Add("Talle", producto.Talle, DbType.String);
            p.Add("Color", producto.Color, DbType.String);
            p.Add("VarianteAtributo1Nombre", producto.VarianteAtributo1Nombre, DbType.String);
            p.Add("VarianteAtributo2Nombre", producto.VarianteAtributo2Nombre, DbType.String);
            p.Add("ImagenPath", img, DbType.String);
            p.Add("ImagenUrl", imgUrl, DbType.String);
            p.Add("ImagenKey", imgKey, DbType.String);
            AddDecimalParameter(p, "Cantidad", producto.Cantidad, 7, 18);
            AddDecimalParameter(p, "StockMinimo", producto.StockMinimo, 7, 18);
            AddDecimalParameter(p, "IvaGestionPorcentaje", producto.IvaGestionPorcentaje, 2, 18);
            AddDecimalParameter(p, "AlicuotaIva", producto.AlicuotaIva, 2, 18);
            AddDecimalParameter(p, "Precio", producto.Precio, 2, 18);
            AddDecimalParameter(p, "PrecioUnitario", producto.PrecioUnitario, 2, 18);
            AddDecimalParameter(p, "PrecioVenta", producto.PrecioVenta, 2, 18);
            AddDecimalParameter(p, "PrecioVenta2", producto.PrecioVenta2, 2, 18);
            AddDecimalParameter(p, "PrecioVenta3", producto.PrecioVenta3, 2, 18);
            AddDecimalParameter(p, "PrecioVenta4", producto.PrecioVenta4, 2, 18);
            AddDecimalParameter(p, "PrecioVenta5", producto.PrecioVenta5, 2, 18);
            p.Add("ProveedorPredeterminadoID", producto.ProveedorPredeterminadoID, DbType.Int32);
            p.Add("PadreID", producto.PadreID, DbType.Int32);
            // The boolean is stored as the integer 1 or 0.
            p.Add("VentaPorPeso", producto.VentaPorPeso ? 1 : 0, DbType.Int32);
            AddDecimalParameter(p, "ToleranciaPeso", toleranciaPersistente, 7, 18);
            return p;
        }

        /// <summary>
        /// Updates only execute the statement. Inserts also read the generated key on the same
        /// connection and transaction, so the value belongs to this insert's session.
        /// </summary>
        private async Task ExecuteProductoSaveAsync(
            Producto producto,
            string sql,
            DynamicParameters p,
            DbConnection connection,
            DbTransaction transaction,
            bool isUpdate,
            CancellationToken cancellationToken)
        {
            if (isUpdate)
            {
                await connection.ExecuteAsync(new CommandDefinition(sql, p, transaction, cancellationToken: cancellationToken));
            }
            else
            {
                await connection.ExecuteAsync(new CommandDefinition(sql, p, transaction, cancellationToken: cancellationToken));
                long nuevoId;
                // The comparison ignores case, so an engine configured as "MySQL" also takes this
                // branch. Any other engine uses the SQLite function.
                if (_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
                    nuevoId = await connection.ExecuteScalarAsync<long>(new CommandDefinition("SELECT LAST_INSERT_ID();", transaction: transaction, cancellationToken: cancellationToken));
                else
                    nuevoId = await connection.ExecuteScalarAsync<long>(new CommandDefinition("SELECT last_insert_rowid();", transaction: transaction, cancellationToken: cancellationToken));
                // The long key is narrowed to int to fit Producto.Id;
                // RecalcularPadreVinculadoAsync later looks the row up by this Id.
                producto.Id = (int)nuevoId;
            }
        }

        private async Task RecalcularPadreVinculadoAsync(
            Producto producto,
            DbConnection connection,
            DbTransaction transaction,
            bool isTiendaNubeCloud,
            CancellationToken cancellationToken)
        {
            // Re-reads the row just saved, inside the same transaction, so the PadreID seen is the
            // persisted one. If no row matches, FirstOrDefault yields a default tuple with every
            // field null.
            var linkedParentAfterSave = (await connection.QueryAsync<(string? Articulo, string? Marca, string? CodigoBarra, string? Categoria, string? Talle, string? Color, int? PadreId)>(
                    new CommandDefinition(
                        @"SELECT Articulo, Marca, CodigoBarra, Categoria, Talle, Color, PadreID
                                                  FROM Productos
                                                  WHERE Id = @Id
                                                  LIMIT 1",
                        new { Id = producto.Id },
                        transaction: transaction,
                        cancellationToken: cancellationToken)))
                .FirstOrDefault();

            // True both for a missing row (the default tuple) and for a stored row whose fields
            // and PadreID are all null.
            var sinDatos = linkedParentAfterSave.Articulo == null &&
                           linkedParentAfterSave.Marca == null &&
                           linkedParentAfterSave.CodigoBarra == null &&
                           linkedParentAfterSave.Categoria == null &&
                           linkedParentAfterSave.Talle == null &&
                           linkedParentAfterSave.Color == null &&
                           !linkedParentAfterSave.PadreId.HasValue;

            if (sinDatos || !VariantModeHelper.HasParentLink(linkedParentAfterSave.PadreId))
                return;

            var padreId = linkedParentAfterSave.PadreId;
            // Even when a parent link is reported, ids of zero or below are ignored before
            // recalculating.
            if (!padreId.HasValue || padreId.Value <= 0)
                return;

            await RecalculateParentQuantityAsync(connection, transaction, padreId.Value, isTiendaNubeCloud, cancellationToken);
        }

        private static async Task<HashSet<string>> GetSqliteColumnNamesAsync(DbConnection conn, string tableName, CancellationToken ct)
        {
            var columns = await conn.QueryAsync<string>(
                new CommandDefinition(
                    "SELECT name FROM pragma_table_info(@TableName);",
                    new { TableName = tableName },
                    cancellationToken: ct));

            return columns.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a per-permission enabled map for a role. Names are trimmed and grouped without
        /// regard to case, and the last row of each group wins. Only a value of exactly 1 counts as
        /// enabled. Example: rows ("ventas ", 0) then ("Ventas", 1) give the single entry "ventas"
        /// → true.
        /// </summary>
        private async Task<Dictionary<string, bool>> ReadPermisosExcepcionesAsync(string sql, string roleKey, CancellationToken cancellationToken)
        {
            var filas = await QueryReadAsync<(string Permiso, long Habilitado)>(
                sql,
                new { roleKey },
                cancellationToken,
                "GetPermisosExcepcionesParaRolAsync");

            return filas
                .GroupBy(r => r.Permiso.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Habilitado == 1, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A session is valid when its normalized opening time is not judged impossible relative to
        /// the supplied current UTC time.
        /// </summary>
        private static bool EsSesionCajaConAperturaValida(CajaSesion sesion, DateTime ahoraUtc)
        {
            return !EsFechaAperturaCajaImposible(DateTimeUtcHandler.NormalizeDateTime(sesion.FechaApertura), ahoraUtc);
        }

        private Task<IEnumerable<HistorialVentaDto>> LeerHistorialAsync(
            DateTime desde,
            DateTime hasta,
            int? previewLimit,
            string usuario,
            CancellationToken cancellationToken,
            HistorialReadContext? readContext)
        {
            return ReadHistorialAsync(desde, hasta, previewLimit, usuario, cancellationToken, readContext);
        }

        /// <summary>
        /// Cancellation is checked for every row. Without a read context, rows accumulate in
        /// ventas; with one, they are only published to it and ventas is left untouched.
        /// </summary>
        private static void PublishHistorialRow(
            HistorialVentaDto row,
            List<HistorialVentaDto> ventas,
            HistorialReadContext? readContext,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (readContext == null)
            {
                ventas.Add(row);
                return;
            }

            readContext.Publish(row);
        }

        /// <summary>
        /// Keeps the previewLimit most recent sale keys while streaming rows, so memory stays
        /// bounded by the limit. previewLimit must have a value, because .Value is read
        /// unconditionally.
        /// </summary>
        private static async Task<long[]> ReadHistorialPreviewKeysAsync(
            DbConnection connection,
            string keysSql,
            DynamicParameters parametros,
            int? previewLimit,
            CancellationToken cancellationToken)
        {
            // PriorityQueue is a min-heap, so Dequeue drops the entry with the oldest date. Among
            // equal dates, the lowest VentaId goes first.
            var queue = new PriorityQueue<long, (DateTime Fecha, long VentaId)>();
            using var reader = await connection.ExecuteReaderAsync(
                new CommandDefinition(keysSql, parametros, cancellationToken: cancellationToken));

            var parse = reader.GetRowParser<HistorialFechaRaw>();
            while (await reader.ReadAsync(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var raw = parse(reader);
                // Rows with no resolvable date get DateTime.MinValue, so they are the first ones
                // evicted.
                var prioridad = (ResolveVentaBaseDate(raw) ?? DateTime.MinValue, raw.VentaId);
                queue.Enqueue(raw.VentaId, prioridad);
                // Example with limit 2 and sales dated on days 1, 3 and 2: the third enqueue makes
                // the count 3, and Dequeue removes day 1, leaving days 3 and 2. A limit of 0
                // evicts every row, returning an empty array.
                if (queue.Count > previewLimit!.Value)
                {
                    queue.Dequeue();
                }
            }

            // The order is not meaningful. Distinct runs after trimming, so a sale appearing on
            // several rows can take up multiple slots, and fewer than previewLimit ids may come
            // back.
            return queue.UnorderedItems
                .Select(x => x.Element)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// True when the two ids differ.
        /// </summary>
        private static bool EsOtroProducto(int id, int productoId)
        {
            return id != productoId;
        }
    }
}
