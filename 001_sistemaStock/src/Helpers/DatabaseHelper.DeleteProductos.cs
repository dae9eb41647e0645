/*
 * Deletes products inside one transaction per call: a product with its variant children, every
 * product matching an article, brand, barcode and category group, or every product in the branch
 * scope. It also runs sales-summary queries and inserts sale lines. Each delete follows the same
 * steps: open its own connection and transaction, select the ids it will remove, pass them to
 * EnsureProductsNotInOpenCartsAsync, queue remote unlink jobs and mark sync maps per group root,
 * then delete with the same filter and commit. Any exception inside a delete is caught, rolled
 * back and rethrown. InsertVentaItemAsync writes one VentaItems row and retries without ProductoId
 * when the product foreign key rejects it.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using sistemaStock.Models;
using System.Linq;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Removes the row with id productoId and every row whose PadreID equals it, each limited
        /// by the branch scope when one applies. For example, with productoId 10 and children 11
        /// and 12, the select returns 10, 11 and 12, those three are checked against open carts,
        /// one unlink job is queued for 10, and the delete removes all three. If nothing matches,
        /// nothing is queued, the delete affects no rows and the transaction still commits.
        /// </summary>
        public async Task DeleteProductoConVariantesAsync(int productoId, CancellationToken cancellationToken = default)
        {
            // The compatibility check runs before any connection is opened, so if it throws, no
            // transaction is ever started.
            await EnsureCompatibilityForWriteAsync(cancellationToken);
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            // The select, the cart check, the sync queueing and the delete all run on this
            // transaction, so they persist together at commit or are undone together.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                var parameters = new DynamicParameters();
                // One parameter bag feeds both the select and the delete, so @Id and the scope
                // value are bound identically in both statements.
                parameters.Add("Id", productoId, DbType.Int32);

                var sucursalClause = BuildSucursalScopeClause("Productos", "SucursalId");
                var hijosSucursalClause = BuildSucursalScopeClause("Productos", "SucursalId");
                // A blank clause means no branch filtering. The scope parameter is added only when
                // at least one clause will appear in the SQL, and only once, because both
                // conditions read from the same bag.
                if (!string.IsNullOrWhiteSpace(sucursalClause) || !string.IsNullOrWhiteSpace(hijosSucursalClause))
                    AddSucursalScopeParameter(parameters, "SucursalId");
                // The leading " AND " lets the clause sit inside the parenthesised condition. With
                // a blank clause the condition reduces to plain Id = @Id.
                var productoScope = string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : " AND " + sucursalClause;
                var hijosScope = string.IsNullOrWhiteSpace(hijosSucursalClause) ? string.Empty : " AND " + hijosSucursalClause;

                // The select takes the same branch scope as the delete below, so the rows checked
                // and unlinked are the rows deleted.
                var productosAEliminar = (await connection.QueryAsync<int>(
                    new CommandDefinition(
                        $"SELECT Id FROM Productos WHERE (Id = @Id{productoScope}) OR (PadreID = @Id{hijosScope})",
                        parameters,
                        transaction: transaction,
                        commandType: CommandType.Text,
                        flags: CommandFlags.Buffered,
                        cancellationToken: cancellationToken)))
                    .ToArray();
                // The cart check receives exactly the ids the delete will remove. If it throws,
                // the catch rolls back and rethrows before any sync job or row change can persist.
                await EnsureProductsNotInOpenCartsAsync(connection, transaction, productosAEliminar, cancellationToken);
                // The unlink job and the map update share the delete's transaction, so they
                // persist only if the rows are actually deleted, and they are queued only when the
                // scoped select found rows to delete. The job is keyed by the parent id, so the
                // whole group is unlinked at once.
                if (productosAEliminar.Length > 0)
                {
                    await QueueTiendaNubeSyncAsync(connection, transaction, productoId, "unlink_remote", payload: new { group = "group", productoId = productoId }, cancellationToken: cancellationToken);
                    await MarkTiendaNubeMapsUnlinkedAsync(connection, transaction, productoId, true, cancellationToken);
                }

                // Eliminar el registro en Productos (o todo su grupo de variantes cuando corresponda)
                // considerando la sucursal activa para no borrar registros de otra sucursal o compartidos.
                // The parent row and its children each get their own branch-scope condition. When
                // there is no scope, this deletes the parent and every row whose PadreID points to
                // it.
                var sql = $"DELETE FROM Productos WHERE (Id = @Id{productoScope}) OR (PadreID = @Id{hijosScope})";
                await connection.ExecuteAsync(new CommandDefinition(sql, parameters, transaction: transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
                
                // Commit is reached only after the delete succeeds. A cancellation or failure
                // anywhere earlier goes to the catch instead.
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // Rolling back discards the queued sync job and map update together with any
                // partial delete. The bare throw keeps the original exception and its stack trace.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }

        /// <summary>
        /// Deletes every row whose Articulo equals articulo and whose Marca, CodigoBarra and
        /// Categoria match the given values, with null and empty treated as equal. For example,
        /// marca null and codigoBarra "" match a row whose Marca and CodigoBarra are NULL, but not
        /// one whose Marca is "X". Articulo uses plain equality, so a row with a NULL Articulo
        /// never matches.
        /// </summary>
        public async Task DeleteProductosByGrupoAsync(string articulo, string? marca, string? codigoBarra, string? categoria, CancellationToken cancellationToken = default)
        {
            await EnsureCompatibilityForWriteAsync(cancellationToken);
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                var parameters = new DynamicParameters();
                parameters.Add("Art",    articulo,                DbType.String);
                // Nulls become empty strings here, so together with IFNULL in the SQL a missing
                // value and an empty value compare equal on both sides.
                parameters.Add("Marca",  marca     ?? string.Empty, DbType.String);
                parameters.Add("Cod",    codigoBarra ?? string.Empty, DbType.String);
                parameters.Add("Cat",    categoria ?? string.Empty, DbType.String);

                var sucursalScopeClause = BuildSucursalScopeClause("Productos", "SucursalId");
                if (!string.IsNullOrWhiteSpace(sucursalScopeClause))
                    AddSucursalScopeParameter(parameters, "SucursalId");

                // The same clause text drives both the select and the delete, so the ids checked
                // and unlinked are exactly the rows that get removed.
                var whereClause =
                    @"Articulo=@Art AND IFNULL(Marca,'')=IFNULL(@Marca,'')
                      AND IFNULL(CodigoBarra,'')=IFNULL(@Cod,'')
                      AND IFNULL(Categoria,'')=IFNULL(@Cat,'')";
                if (!string.IsNullOrWhiteSpace(sucursalScopeClause))
                    whereClause += $" AND {sucursalScopeClause}";

                var sqlSelect = $@"SELECT Id, PadreID FROM Productos
                    WHERE {whereClause}";
                // PadreID is read as nullable, so rows without a parent map without error.
                var productos = (await connection.QueryAsync<(int Id, int? PadreID)>(
                    new CommandDefinition(sqlSelect, parameters, transaction: transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken)))
                    .ToList();

                await EnsureProductsNotInOpenCartsAsync(connection, transaction, productos.Select(p => p.Id).ToArray(), cancellationToken);
                // Each row maps to its group root: its PadreID when positive, otherwise its own
                // id. Distinct leaves one job per root. Rows (5, null), (6, 5) and (9, 0) give
                // roots 5, 5 and 9, so jobs are queued for 5 and 9. A root can be a parent that is
                // not itself among the rows being deleted.
                foreach (var rootId in productos.Select(p => p.PadreID is > 0 ? p.PadreID.Value : p.Id).Distinct())
                {
                    await QueueTiendaNubeSyncAsync(connection, transaction, rootId, "unlink_remote", payload: new { group = "group", productoId = rootId }, cancellationToken: cancellationToken);
                    await MarkTiendaNubeMapsUnlinkedAsync(connection, transaction, rootId, true, cancellationToken);
                }
                
                // Children of a matched parent are removed only if they match the clause
                // themselves. There is no PadreID condition here, unlike in
                // DeleteProductoConVariantesAsync.
                var sqlDelete = $@"DELETE FROM Productos
                    WHERE {whereClause}";
                await connection.ExecuteAsync(new CommandDefinition(sqlDelete, parameters, transaction: transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
                
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // Rolling back undoes the unlink jobs and map updates queued above, then the
                // original exception is rethrown.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }

        /// <summary>
        /// Removes every product in the active branch scope, or the whole table when the scope
        /// clause is blank. The cart check always runs, but unlink jobs are queued only when
        /// IsTiendaNubeCloudSyncEnabled is true.
        /// </summary>
        public async Task DeleteAllProductosAsync(CancellationToken cancellationToken = default)
        {
            await EnsureCompatibilityForWriteAsync(cancellationToken);
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                var parameters = new DynamicParameters();
                // Two clauses are built: one qualified by the alias p for the selects, and one by
                // the table name, because the DELETE below names Productos without an alias.
                var sucursalClause = BuildSucursalScopeClause("p", "SucursalId");
                var deleteScopeClause = BuildSucursalScopeClause("Productos", "SucursalId");
                if (!string.IsNullOrWhiteSpace(sucursalClause) || !string.IsNullOrWhiteSpace(deleteScopeClause))
                    AddSucursalScopeParameter(parameters, "SucursalId");

                // With no scope, this selects every id in the table, and that full list goes to
                // the cart check.
                var productosAEliminar = (await connection.QueryAsync<int>(
                    new CommandDefinition(
                        "SELECT p.Id FROM Productos p" + (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : " WHERE " + sucursalClause),
                        parameters,
                        transaction: transaction,
                        commandType: CommandType.Text,
                        flags: CommandFlags.Buffered,
                        cancellationToken: cancellationToken)))
                    .ToArray();
                await EnsureProductsNotInOpenCartsAsync(connection, transaction, productosAEliminar, cancellationToken);

                if (IsTiendaNubeCloudSyncEnabled)
                {
                    // NULLIF turns a PadreID of 0 into NULL, and COALESCE then falls back to the
                    // row's own id. Parents and standalone rows map to themselves, and children
                    // map to their parent. Rows (1, NULL), (2, 1) and (3, 0) give roots 1 and 3.
                    var gruposSql = @"SELECT DISTINCT COALESCE(NULLIF(p.PadreID, 0), p.Id)
                        FROM Productos p
                        " + (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : "WHERE " + sucursalClause);
                    var gruposEliminar = (await connection.QueryAsync<int>(
                        new CommandDefinition(
                            gruposSql,
                            parameters,
                            transaction: transaction,
                            commandType: CommandType.Text,
                            flags: CommandFlags.Buffered,
                            cancellationToken: cancellationToken))).ToList();

                    foreach (var rootId in gruposEliminar)
                    {
                        await QueueTiendaNubeSyncAsync(connection, transaction, rootId, "unlink_remote", payload: new { group = "group", productoId = rootId }, cancellationToken: cancellationToken);
                        await MarkTiendaNubeMapsUnlinkedAsync(connection, transaction, rootId, true, cancellationToken);
                    }
                }

                // Uses the unaliased clause, so it removes the same rows the aliased select
                // returned.
                var deleteSql = "DELETE FROM Productos" + (string.IsNullOrWhiteSpace(deleteScopeClause) ? string.Empty : " WHERE " + deleteScopeClause);
                await connection.ExecuteAsync(new CommandDefinition(deleteSql, parameters, transaction: transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // Rolling back restores all deleted rows and discards every job queued in the
                // loop, then the exception propagates.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }

        /// <summary>
        /// Sums quantity sold per article, brand, size and colour over the range, skipping sales
        /// flagged EsPresupuesto, then applies credit-note adjustments. The LEFT JOIN keeps items
        /// whose product row no longer exists; for those, Marca is NULL and VentaPorPeso reads as
        /// 0.
        /// </summary>
        public async Task<List<VentaResumenDto>> GetResumenVentasAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default)
        {
            (fechaDesde, fechaHasta) = NormalizeInclusiveDateTimeRange(fechaDesde, fechaHasta);
            var dp = new DynamicParameters();
            // The bounds are bound as fixed-width, zero-padded text, so BETWEEN compares them as
            // strings against FechaHora.
            dp.Add("Desde", fechaDesde.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            dp.Add("Hasta", fechaHasta.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            var sucursalClause = string.Empty;
            // The branch filter is built on the Ventas alias v, so items are scoped by their
            // sale's branch.
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalClause = " AND " + BuildOperationalSucursalScopeClause("v", "SucursalId");
                AddOperationalSucursalScopeParameter(dp, "SucursalId");
            }

            var sql = @"
            SELECT
                vi.Articulo,
                p.Marca,
                vi.Talle,
                vi.Color,
                CAST(COALESCE(SUM(vi.Cantidad), 0) AS REAL) as CantidadVendida,
                MAX(COALESCE(p.VentaPorPeso,0)) as VentaPorPeso
            FROM VentaItems vi
            JOIN Ventas v ON v.Id = vi.VentaId
            LEFT JOIN Productos p ON p.Id = vi.ProductoId
            WHERE v.FechaHora BETWEEN @Desde AND @Hasta
              AND COALESCE(v.EsPresupuesto, 0) = 0
              " + sucursalClause + @"
            GROUP BY vi.Articulo, p.Marca, vi.Talle, vi.Color
            ORDER BY vi.Articulo";

            var vendidos = await this.QueryReadAsync<VentaResumenDto>(sql, dp, cancellationToken, nameof(GetResumenVentasAsync));
            // Adjustments use the normalized range and the branch from
            // GetOperationalSucursalIdForNotas. The third argument, which GetTopVendidosAsync
            // fills with vendedorId, is null here, so all sellers are included.
            var ajustes = await GetNotaCreditoItemAjustesAsync(fechaDesde, fechaHasta, null, null, GetOperationalSucursalIdForNotas(), cancellationToken);
            return AplicarDevolucionesAVendidos(vendidos, ajustes);
        }

        /// <summary>
        /// Builds a period query with CrearConsultaGananciaPeriodo, passing the false flag
        /// unchanged, runs the full profit report and keeps only its sales and profit totals.
        /// </summary>
        public async Task<(decimal TotalVenta, decimal TotalGanancia)> GetGananciaAsync(DateTime fechaDesde, DateTime fechaHasta, CancellationToken cancellationToken = default)
        {
            var resultado = await GetGananciaReporteAsync(CrearConsultaGananciaPeriodo(fechaDesde, fechaHasta, false), cancellationToken);
            return (resultado.Totales.Ventas, resultado.Totales.Ganancia);
        }

        /// <summary>
        /// Works like GetResumenVentasAsync but can filter by seller, orders by quantity, keeps the
        /// top topN groups and also returns MAX(vi.ProductoId) per group. Dates here pass through
        /// NormalizeFechaHoraRangeUtc and are bound as typed values, not formatted strings.
        /// </summary>
        public async Task<List<VentaResumenDto>> GetTopVendidosAsync(DateTime fechaDesde, DateTime fechaHasta, int topN, int? vendedorId = null, CancellationToken cancellationToken = default)
        {
            var dp = new DynamicParameters();
            var (desde, hasta) = NormalizeFechaHoraRangeUtc(fechaDesde, fechaHasta);
            dp.Add("Desde", desde);
            dp.Add("Hasta", hasta);
            dp.Add("Limit", topN, DbType.Int32);
            // A null vendedorId makes @VendedorId IS NULL true, so every seller's sales are
            // counted.
            dp.Add("VendedorId", vendedorId, DbType.Int32);
            var sucursalClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalClause = " AND " + BuildOperationalSucursalScopeClause("v", "SucursalId");
                AddOperationalSucursalScopeParameter(dp, "SucursalId");
            }

            var sql = @"
            SELECT
                vi.Articulo,
                p.Marca,
                vi.Talle,
                vi.Color,
                CAST(COALESCE(SUM(vi.Cantidad), 0) AS REAL) as CantidadVendida,
                 MAX(COALESCE(p.VentaPorPeso,0)) as VentaPorPeso,
                 MAX(vi.ProductoId) as ProductoId
            FROM VentaItems vi
            JOIN Ventas v ON v.Id = vi.VentaId
            LEFT JOIN Productos p ON p.Id = vi.ProductoId
            WHERE v.FechaHora BETWEEN @Desde AND @Hasta
              AND (@VendedorId IS NULL OR v.VendedorId = @VendedorId)
              AND COALESCE(v.EsPresupuesto, 0) = 0
              " + sucursalClause + @"
            GROUP BY vi.Articulo, p.Marca, vi.Talle, vi.Color
            ORDER BY CantidadVendida DESC
            LIMIT @Limit";

            // LIMIT is applied in SQL before the adjustments, so a group ranked just below the top
            // N is never considered, even if returns push a listed group beneath it.
            var vendidos = await this.QueryReadAsync<VentaResumenDto>(sql, dp, cancellationToken, nameof(GetTopVendidosAsync));
            // The adjustments receive the caller's original dates, not the normalized UTC pair
            // used by the query.
            var ajustes = await GetNotaCreditoItemAjustesAsync(fechaDesde, fechaHasta, vendedorId, null, GetOperationalSucursalIdForNotas(), cancellationToken);
            // Re-sorting is needed because adjustments can change the order. If A drops from 10 to
            // 5 while B stays at 8, B moves ahead of A.
            return AplicarDevolucionesAVendidos(vendidos, ajustes)
                .OrderByDescending(v => v.CantidadVendida)
                .ToList();
        }

        // ==============================================================
        // Talles más vendidos en un rango de fechas
        // ==============================================================
        public async Task<List<TalleTotal>> GetTopTallesVendidosAsync(
            DateTime fechaDesde, DateTime fechaHasta,
            int topN, CancellationToken cancellationToken = default)
        {
            (fechaDesde, fechaHasta) = NormalizeInclusiveDateTimeRange(fechaDesde, fechaHasta);

            // Sizes are totalled straight from VentaItems, with no product join and no credit-note
            // adjustment. A NULL Talle is grouped as 'Sin Talle', and ties in Cantidad have no
            // defined order.
            var dp = new DynamicParameters();
            dp.Add("Desde", fechaDesde.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            dp.Add("Hasta", fechaHasta.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            dp.Add("Limit", topN, DbType.Int32);
            var sucursalClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalClause = " AND " + BuildOperationalSucursalScopeClause("v", "SucursalId");
                AddOperationalSucursalScopeParameter(dp, "SucursalId");
            }

            var sql = @"
                SELECT
                    COALESCE(vi.Talle, 'Sin Talle') AS Talle,
                    CAST(SUM(vi.Cantidad) AS REAL) AS Cantidad
                FROM VentaItems vi
                JOIN Ventas v ON v.Id = vi.VentaId
                WHERE v.FechaHora BETWEEN @Desde AND @Hasta
                  AND COALESCE(v.EsPresupuesto, 0) = 0
                  " + sucursalClause + @"
                GROUP BY COALESCE(vi.Talle, 'Sin Talle')
                ORDER BY Cantidad DESC
                LIMIT @Limit";

            // At most topN rows come back, and an empty list if no sale falls in the range.
            return await QueryReadAsync<TalleTotal>(sql, dp, cancellationToken, nameof(GetTopTallesVendidosAsync));
        }

        // ==============================================================
        // Colores más vendidos en un rango de fechas
        // ==============================================================
        public async Task<List<ColorTotal>> GetTopColoresVendidosAsync(
            DateTime fechaDesde, DateTime fechaHasta,
            int topN, CancellationToken cancellationToken = default)
        {
            (fechaDesde, fechaHasta) = NormalizeInclusiveDateTimeRange(fechaDesde, fechaHasta);

            // Mirrors the size query with Color in place of Talle, grouping a NULL colour as 'Sin
            // Color'.
            var dp = new DynamicParameters();
            dp.Add("Desde", fechaDesde.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            dp.Add("Hasta", fechaHasta.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            dp.Add("Limit", topN, DbType.Int32);
            var sucursalClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalClause = " AND " + BuildOperationalSucursalScopeClause("v", "SucursalId");
                AddOperationalSucursalScopeParameter(dp, "SucursalId");
            }

            var sql = @"
                SELECT
                    COALESCE(vi.Color, 'Sin Color') AS Color,
                    CAST(SUM(vi.Cantidad) AS REAL) AS Cantidad
                FROM VentaItems vi
                JOIN Ventas v ON v.Id = vi.VentaId
                WHERE v.FechaHora BETWEEN @Desde AND @Hasta
                  AND COALESCE(v.EsPresupuesto, 0) = 0
                  " + sucursalClause + @"
                GROUP BY COALESCE(vi.Color, 'Sin Color')
                ORDER BY Cantidad DESC
                LIMIT @Limit";

            return await QueryReadAsync<ColorTotal>(sql, dp, cancellationToken, nameof(GetTopColoresVendidosAsync));
        }
        
        // ==============================================================
        // INSERTAR ITEM DE VENTA
        // ==============================================================
        public async Task InsertVentaItemAsync(long ventaId, int productoId, string articulo, decimal cantidad,
                                              decimal precioVentaUnitario, decimal costoUnitarioAlVender,
                                              decimal alicuotaIvaAplicada, decimal montoIvaItem,
                                              bool ventaPorPeso, string unidadMedida,
                                              string? talle = null, string? color = null,
                                              string? atributo1Nombre = null,
                                              string? atributo2Nombre = null,
                                              string? codigoBarra = null,
                                              int listaPrecioId = 1,
                                              decimal? precioUnitarioVenta = null,
                                              int? sucursalId = null,
                                              CancellationToken cancellationToken = default)
        {
            // Quantity is adjusted by PesoHelper before the amount is computed, so the stored
            // Cantidad and Importe are based on the same value.
            cantidad = PesoHelper.AjustarAPeso(cantidad);
            var importe = IvaCalculationHelper.ImporteLinea(precioVentaUnitario, cantidad);
            // A productoId of zero or less is stored as NULL rather than as an id that refers to
            // nothing.
            var prodIdParam = productoId > 0 ? (object)productoId : null;
            // An explicit positive sucursalId wins. Otherwise the sale's SucursalId is used, or 1
            // when that column is NULL. If the sale row is missing, the scalar is null and
            // GetScopedOperationalSucursalId supplies the value. For example, sucursalId 0 with
            // sale 42 whose SucursalId is NULL stores 1.
            var ventaSucursalId = (int?)(sucursalId is > 0
                ? sucursalId.Value
                : await ExecuteScalarAsync<int?>("SELECT COALESCE(SucursalId, 1) FROM Ventas WHERE Id = @Id LIMIT 1", new { Id = ventaId }, cancellationToken, nameof(InsertVentaItemAsync))
                ?? GetScopedOperationalSucursalId());
            const string sql = @"
                  INSERT INTO VentaItems
                     (VentaId, ProductoId, SucursalId, Articulo, CodigoBarra, Cantidad, Importe, CostoUnitarioAlVender,
                     AlicuotaIvaAplicada, MontoIvaItem, VentaPorPeso, UnidadMedida, Talle, Color,
                     VarianteAtributo1Nombre, VarianteAtributo2Nombre, ListaPrecioId, PrecioUnitarioVenta)
                  VALUES
                     (@VentaId, @ProductoId, @SucursalId, @Articulo, @CodigoBarra, @Cantidad, @Importe, @CostoUnitarioAlVender,
                      @AlicuotaIvaAplicada, @MontoIvaItem, @VentaPorPeso, @UnidadMedida, @Talle, @Color,
                      @VarianteAtributo1Nombre, @VarianteAtributo2Nombre, @ListaPrecioId, @PrecioUnitarioVenta);
                  ";

            // The catch below fires only when a product id was sent and
            // IsVentaItemProductoForeignKeyViolation recognises the error. Any other failure,
            // including one with a NULL ProductoId, propagates unchanged.
            try
            {
                // When precioUnitarioVenta is null, PrecioUnitarioVenta falls back to
                // precioVentaUnitario, the same price used for Importe.
                await ExecuteAsync(
                    sql,
                    new
                    {
                        VentaId = ventaId,
                        ProductoId      = prodIdParam,
                        SucursalId = ventaSucursalId,
                        Articulo        = articulo,
                        CodigoBarra     = codigoBarra,
                        Cantidad        = cantidad,
                        Importe         = importe,
                        CostoUnitarioAlVender = costoUnitarioAlVender,
                        AlicuotaIvaAplicada = alicuotaIvaAplicada,
                        MontoIvaItem = montoIvaItem,
                        VentaPorPeso    = ventaPorPeso,
                        UnidadMedida    = unidadMedida,
                        Talle           = talle,
                        Color           = color,
                        VarianteAtributo1Nombre = atributo1Nombre,
                        VarianteAtributo2Nombre = atributo2Nombre,
                        ListaPrecioId   = listaPrecioId,
                        PrecioUnitarioVenta     = precioUnitarioVenta ?? precioVentaUnitario
                    },
    cancellationToken,
                    nameof(InsertVentaItemAsync));
            }
            catch (Exception ex) when (prodIdParam != null && IsVentaItemProductoForeignKeyViolation(ex))
            {
                // Logs the ids with the invariant culture before retrying, so the warning records
                // which product was dropped from the line. If the second insert also fails, that
                // exception is not caught here.
                AppLog.Advertencia(
                    "Ventas",
                    "InsertVentaItem",
                    "El producto referenciado por el item de venta no existe; se guarda el item sin ProductoId para evitar fallo de FK.",
                    resultado: "FALLBACK",
                    extra: new Dictionary<string, string?>
                    {
                        ["VentaId"]   = ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["ProductoId"] = productoId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Articulo"]  = articulo
                    });

                // Reinsertar con ProductoId = null para no perder la línea de venta.
                await ExecuteAsync(
                    sql,
                    new
                    {
                        VentaId = ventaId,
                        ProductoId      = (object?)null,
                        SucursalId = ventaSucursalId,
                        Articulo        = articulo,
                        CodigoBarra     = codigoBarra,
                        Cantidad        = cantidad,
                        Importe         = importe,
                        CostoUnitarioAlVender = costoUnitarioAlVender,
                        AlicuotaIvaAplicada = alicuotaIvaAplicada,
                        MontoIvaItem = montoIvaItem,
                        VentaPorPeso    = ventaPorPeso,
                        UnidadMedida    = unidadMedida,
                        Talle           = talle,
                        Color           = color,
                        VarianteAtributo1Nombre = atributo1Nombre,
                        VarianteAtributo2Nombre = atributo2Nombre,
                        ListaPrecioId   = listaPrecioId,
                        PrecioUnitarioVenta     = precioUnitarioVenta ?? precioVentaUnitario
                    },
                    cancellationToken,
                    nameof(InsertVentaItemAsync));
            }
        }
    }
}
