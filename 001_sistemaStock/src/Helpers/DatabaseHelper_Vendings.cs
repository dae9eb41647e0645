/*
 * Data access for sales, living in one part of the partial DatabaseHelper class. It loads one sale
 * with its items, building the item query from a snapshot of which optional columns exist so it
 * runs on schemas with or without those columns. It also reads item amounts for many sales in
 * batches, deletes a sale or an AFIP note together with their dependent rows inside a transaction,
 * and lists in-stock products whose sales in a date range stay under a threshold. When
 * ShouldScopeOperationalDataBySucursal is true, sale and note queries gain a branch filter plus
 * its parameter. Several of these filters treat a null SucursalId as SucursalPrincipalId.
 */
using System;
using System.Data;
using Dapper;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Returns (null, empty list) when no sale matches the id or the sale lies outside the
        /// active branch scope. The item query runs only after the sale row is found. Each stage
        /// writes a telemetry entry with its row or column counts.
        /// </summary>
        public async Task<(Venta? venta, List<VentaItem> items)> GetVentaCompletaAsync(long ventaId, CancellationToken cancellationToken = default)
        {
            var stopwatch = Stopwatch.StartNew();
            // The column snapshot decides, further down, whether each optional column is named in
            // the SQL or replaced by a literal, so the query never references a column the table
            // lacks.
            var compatibility = await GetCoreCompatibilityColumnSnapshotAsync(cancellationToken);
            var ventaItemColumns = compatibility.VentaItemColumns;
            var productoColumns = compatibility.ProductoColumns;
            var ventaColumns = compatibility.VentaColumns;
            LogVentasTelemetry("Metadata de compatibilidad resuelta.", new Dictionary<string, string>
            {
                ["Stage"] = "ResolveCompatibilitySnapshot",
                ["VentaItemsColumns"] = ventaItemColumns.Count.ToString(),
                ["ProductosColumns"] = productoColumns.Count.ToString(),
                ["VentasColumns"] = ventaColumns.Count.ToString()
            });
            var ventaParameters = new DynamicParameters();
            ventaParameters.Add("VentaId", ventaId, DbType.Int64);
            // The clause and its parameter are added together: the clause refers to a parameter
            // that only AddOperationalSucursalScopeParameter puts into ventaParameters.
            var ventaBranchClause = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                ventaBranchClause = $" AND {BuildOperationalSucursalScopeClause("v", "SucursalId")}";
                AddOperationalSucursalScopeParameter(ventaParameters);
            }

            // {0} takes the branch clause and {1} takes SucursalPrincipalId, so a sale stored
            // without SucursalId still joins to the main branch and gets its SucursalCodigo.
            const string ventaSql = @"SELECT v.*, u.Username AS VendedorNombre, u.Role AS VendedorRol, s.Codigo AS SucursalCodigo
                                 FROM Ventas v
                                 LEFT JOIN Usuarios u ON u.Id = v.VendedorId
                                 LEFT JOIN Sucursales s ON s.Id = COALESCE(v.SucursalId, {1})
                                 WHERE v.Id = @VentaId{0}";
            var ventas = await QueryReadAsync<Venta>(
                string.Format(ventaSql, ventaBranchClause, SucursalPrincipalId),
                ventaParameters,
                cancellationToken,
                "GetVentaCompletaAsync");
            LogVentasTelemetry("Consulta principal de venta ejecutada.", new Dictionary<string, string>
            {
                ["Stage"] = "QueryVenta",
                ["Rows"] = ventas.Count.ToString()
            });
            var venta = ventas.FirstOrDefault();

            if (venta is null)
            {
                LogVentasTelemetry("La venta no fue encontrada.", new Dictionary<string, string>
                {
                    ["Stage"] = "VentaNotFound"
                });
                return (null, new List<VentaItem>());
            }

            // Each fragment is either the qualified column or a fallback. OptionalColumnOrDefault
            // receives the literal to use when the column is absent, for example "0" for
            // p.PrecioVenta and "NULL" for p.ImagenPath.
            var productoSucursalSelect = OptionalColumnOrDefault("p", "SucursalId", productoColumns, "1");
            var productoNumeroSucursalSelect = OptionalColumnOrDefault("p", "NumeroSucursal", productoColumns, "NULL");
            var codigoBarraSelect = OptionalTextOrNullIfEmpty("vi", "CodigoBarra", ventaItemColumns);
            var productoCodigoBarraSelect = OptionalColumnOrDefault("p", "CodigoBarra", productoColumns, "NULL");
            var atributo1NombreSelect = OptionalTextOrNullIfEmpty("vi", "VarianteAtributo1Nombre", ventaItemColumns);
            var productoAtributo1NombreSelect = OptionalTextOrNullIfEmpty("p", "VarianteAtributo1Nombre", productoColumns);
            var padreAtributo1NombreSelect = OptionalTextOrNullIfEmpty("pp", "VarianteAtributo1Nombre", productoColumns);
            var atributo2NombreSelect = OptionalTextOrNullIfEmpty("vi", "VarianteAtributo2Nombre", ventaItemColumns);
            var productoAtributo2NombreSelect = OptionalTextOrNullIfEmpty("p", "VarianteAtributo2Nombre", productoColumns);
            var padreAtributo2NombreSelect = OptionalTextOrNullIfEmpty("pp", "VarianteAtributo2Nombre", productoColumns);
            var productoPrecioVentaSelect = OptionalColumnOrDefault("p", "PrecioVenta", productoColumns, "0");
            var listaPrecioIdSelect = OptionalColumnOrDefault("vi", "ListaPrecioId", ventaItemColumns, "NULL");
            var ventaListaPrecioIdSelect = OptionalColumnOrDefault("v", "ListaPrecioId", ventaColumns, "NULL");
            var precioUnitarioVentaSelect = OptionalColumnOrDefault("vi", "PrecioUnitarioVenta", ventaItemColumns, "NULL");
            var costoUnitarioAlVenderSelect = OptionalColumnOrDefault("vi", "CostoUnitarioAlVender", ventaItemColumns, "0");
            var alicuotaIvaAplicadaSelect = OptionalColumnOrDefault("vi", "AlicuotaIvaAplicada", ventaItemColumns, "0");
            var ivaGestionPorcentajeSelect = OptionalColumnOrDefault("vi", "IvaGestionPorcentaje", ventaItemColumns, "NULL");
            var montoIvaItemSelect = OptionalColumnOrDefault("vi", "MontoIvaItem", ventaItemColumns, "0");
            var ventaPorPesoSelect = OptionalColumnOrDefault("vi", "VentaPorPeso", ventaItemColumns, "0");
            var unidadMedidaSelect = OptionalColumnOrDefault("vi", "UnidadMedida", ventaItemColumns, "NULL");
            var talleSelect = OptionalColumnOrDefault("vi", "Talle", ventaItemColumns, "NULL");
            var colorSelect = OptionalColumnOrDefault("vi", "Color", ventaItemColumns, "NULL");
            var imagenPathSelect = OptionalColumnOrDefault("p", "ImagenPath", productoColumns, "NULL");
            var imagenUrlSelect = OptionalColumnOrDefault("p", "ImagenUrl", productoColumns, "NULL");
            // Without PadreID the join still declares alias pp but matches no row (1 = 0), so
            // every pp column reads NULL and the COALESCE chains fall through to the next value.
            var productoPadreJoin = productoColumns.Contains("PadreID")
                ? "LEFT JOIN Productos pp ON pp.Id = p.PadreID"
                : "LEFT JOIN Productos pp ON 1 = 0";

            // Fallbacks run item value, then product, then parent product: for example CodigoBarra
            // is the item's value, else the product's. ListaPrecioId goes item, then sale, then 1.
            // Placeholder {16} is the product price: when stored Cantidad is 0 it rebuilds
            // quantity as Importe / price rounded to 3 decimals (Importe 150, price 60 gives
            // 2.500). PrecioVenta uses the stored unit price, else Importe / Cantidad to 6
            // decimals, else the product price.
            const string itemsSql = @"
                SELECT
                    vi.Id,
                    vi.VentaId,
                    vi.ProductoId,
                    COALESCE({6}, 1) AS ProductoSucursalId,
                    {24} AS ProductoNumeroSucursal,
                    vi.Articulo,
                    COALESCE({7}, {8}) AS CodigoBarra,
                    COALESCE({9}, {10}, {11}) AS Atributo1Nombre,
                    COALESCE({12}, {13}, {14}) AS Atributo2Nombre,
                    CAST(
                        CASE
                            WHEN vi.Cantidad = 0 AND {16} > 0 THEN ROUND(vi.Importe / {16}, 3)
                            ELSE vi.Cantidad
                        END AS DECIMAL(18,3)
                    ) AS Cantidad,
                    vi.Importe,
                    COALESCE({1}, {2}, 1) AS ListaPrecioId,
                    {3} AS PrecioUnitarioVenta,
                    {4} AS CostoUnitarioAlVender,
                    {5} AS AlicuotaIva,
                    {15} AS IvaGestionPorcentaje,
                    {17} AS MontoIva,
                    {18} AS VentaPorPeso,
                    {19} AS UnidadMedida,
                    {20} AS Talle,
                    {21} AS Color,
                    {22} AS ImagenPath,
                    {23} AS ImagenUrl,
                    CASE
                        WHEN {3} IS NOT NULL THEN {3}
                        WHEN vi.Cantidad <> 0 THEN ROUND(vi.Importe / vi.Cantidad, 6)
                        ELSE {16}
                    END AS PrecioVenta
                FROM VentaItems vi
                LEFT JOIN Ventas v ON v.Id = vi.VentaId
                LEFT JOIN Productos p ON p.Id = vi.ProductoId
                {0}
                WHERE vi.VentaId = @VentaId";
            // Arguments are positional: the Nth argument after the template fills {N}. A new
            // column needs a new index and an argument in the same position. InvariantCulture
            // keeps numeric literals such as "0" free of culture formatting. The items query has
            // no branch filter because the sale was already checked against the scope.
            var items = await QueryReadAsync<VentaItem>(
                string.Format(
                    CultureInfo.InvariantCulture,
                    itemsSql,
                    productoPadreJoin,
                    listaPrecioIdSelect,
                    ventaListaPrecioIdSelect,
                    precioUnitarioVentaSelect,
                    costoUnitarioAlVenderSelect,
                    alicuotaIvaAplicadaSelect,
                    productoSucursalSelect,
                    codigoBarraSelect,
                    productoCodigoBarraSelect,
                    atributo1NombreSelect,
                    productoAtributo1NombreSelect,
                    padreAtributo1NombreSelect,
                    atributo2NombreSelect,
                    productoAtributo2NombreSelect,
                    padreAtributo2NombreSelect,
                    ivaGestionPorcentajeSelect,
                    productoPrecioVentaSelect,
                    montoIvaItemSelect,
                    ventaPorPesoSelect,
                    unidadMedidaSelect,
                    talleSelect,
                    colorSelect,
                    imagenPathSelect,
                    imagenUrlSelect,
                    productoNumeroSucursalSelect),
                new { VentaId = ventaId },
                cancellationToken,
                "GetVentaCompletaAsync");
            LogVentasTelemetry("Consulta de items de la venta ejecutada.", new Dictionary<string, string>
            {
                ["Stage"] = "QueryVentaItems",
                ["Rows"] = items.Count.ToString()
            });
            // Works on the rows in memory after the query, so the SQL never needs to return a
            // usable price and quantity.
            foreach (var item in items)
            {
                // When the query left no positive price and there is no stored unit price, the
                // price is derived from the item total: Importe 100 over Cantidad 3 gives
                // 33.333333, with midpoints rounded away from zero.
                if (item.PrecioVenta <= 0 && !item.PrecioUnitarioVenta.HasValue && item.Cantidad > 0)
                {
                    item.PrecioVenta = Math.Round(item.Importe / item.Cantidad, 6, MidpointRounding.AwayFromZero);
                }
                // Runs after the price step so it can use a price fixed there. A nonpositive
                // quantity with a known price is rebuilt from Importe / PrecioVenta (90 / 60 gives
                // 1.5) and then passed through PesoHelper.AjustarAPeso.
                if (item.Cantidad <= 0 && item.PrecioVenta > 0)
                {
                    item.Cantidad = PesoHelper.AjustarAPeso(item.Importe / item.PrecioVenta);
                }
            }
            LogVentasTelemetry("Normalización en memoria de items completada.", new Dictionary<string, string>
            {
                ["Stage"] = "NormalizeItems",
                ["Rows"] = items.Count.ToString()
            });

            return (venta, items);
        }

        /// <summary>
        /// Consulta ligera para AuditoriaVentas: trae únicamente ventaId, Importe y Articulo
        /// de los items indicados, sin pasar por los JOINs de GetVentaCompletaAsync.
        /// </summary>
        public async Task<IReadOnlyList<(long ventaId, decimal importe, string articulo)>> GetVentaImportesAsync(
            IEnumerable<long> ventaIds,
            CancellationToken cancellationToken = default)
        {
            // Ids that are zero or negative are dropped and duplicates removed. If nothing remains
            // the method returns an empty list before touching the database.
            if (ventaIds is null) throw new ArgumentNullException(nameof(ventaIds));
            var ids = ventaIds.Where(id => id > 0).Distinct().ToArray();
            if (ids.Length == 0) return Array.Empty<(long, decimal, string)>();

            await EnsureDatabaseSetupAsync(cancellationToken);

            var result = new List<(long, decimal, string)>();
            // Procesar en chunks de 500 para evitar parámetros demasiado largos
            foreach (var chunk in ids.Chunk(500))
            {
                // Checked once per batch, so cancellation can stop the loop between queries and
                // not only inside one. Dapper expands IN @Ids into one parameter per element: 1200
                // ids become batches of 500, 500 and 200, so three queries.
                cancellationToken.ThrowIfCancellationRequested();
                var rows = await QueryReadAsync<VentaImporteRegistro>(
                    "SELECT VentaId, Importe, COALESCE(Articulo, '') AS Articulo FROM VentaItems WHERE VentaId IN @Ids;",
                    new { Ids = chunk },
                    cancellationToken,
                    "GetVentaImportesAsync");
                // Articulo is replaced with an empty string again in case the mapped value comes
                // back null despite the COALESCE.
                result.AddRange(rows.Select(r => (r.VentaId, r.Importe, r.Articulo ?? string.Empty)));
            }
            return result;
        }

        /// <summary>
        /// All steps run through RunInTransactionAsync on one connection and transaction.
        /// Current-account movements are voided only when the sale exists within the branch scope.
        /// Items and the sale row are deleted whether or not it does.
        /// </summary>
        public async Task DeleteVentaCompletaAsync(long ventaId, CancellationToken cancellationToken = default)
        {
            await EnsureCompatibilityForWriteAsync(cancellationToken);

            await RunInTransactionAsync<object?>(async (connection, transaction) =>
            {
                var parameters = new DynamicParameters();
                parameters.Add("VentaId", ventaId, DbType.Int64);

                var branchClause = string.Empty;
                if (ShouldScopeOperationalDataBySucursal())
                {
                    // The clause uses unqualified SucursalId and @SucursalId, so it fits both the
                    // Ventas count and the Ventas subqueries below. The next call must add
                    // @SucursalId to parameters.
                    branchClause = $" AND COALESCE(SucursalId, {SucursalPrincipalId}) = @SucursalId";
                    AddOperationalSucursalScopeParameter(parameters);
                }

                var ventaExiste = await connection.ExecuteScalarAsync<long>(
                    new CommandDefinition("SELECT COUNT(1) FROM Ventas WHERE Id = @VentaId" + branchClause + ";", parameters, transaction, cancellationToken: cancellationToken));

                if (ventaExiste > 0)
                {
                    // Movements are matched by type Venta and ReferenciaId = sale id with no
                    // branch filter, and handled in ascending Id order.
                    var movimientoIds = (await connection.QueryAsync<long>(
                        new CommandDefinition(
                            "SELECT Id FROM MovimientosCuentaCorriente WHERE TipoMovimiento = @TipoVenta AND ReferenciaId = @VentaId ORDER BY Id;",
                            new { TipoVenta = (int)TipoMovimientoCuenta.Venta, VentaId = ventaId },
                            transaction,
                            cancellationToken: cancellationToken))).ToList();

                    foreach (var movimientoId in movimientoIds)
                    {
                        // Movements already voided are skipped, so each linked movement is voided
                        // at most once even if earlier attempts voided some of them.
                        if (await MovimientoCuentaCorrienteYaAnuladoAsync(connection, transaction, movimientoId, cancellationToken))
                        {
                            continue;
                        }

                        await AnularMovimientoCuentaCorrienteEnTransaccionAsync(connection, transaction, movimientoId, cancellationToken);
                    }
                }

                // Items are deleted through a subquery on Ventas that carries the branch clause,
                // so only items of a sale visible in scope go. This must come before the Ventas
                // delete: once the sale row is gone, the subquery matches nothing and the items
                // would remain.
                const string deleteItemsSql = @"DELETE FROM VentaItems
                    WHERE VentaId IN (SELECT Id FROM Ventas WHERE Id = @VentaId" + "{0}" + ");";
                await connection.ExecuteAsync(
                    new CommandDefinition(string.Format(deleteItemsSql, branchClause), parameters, transaction, cancellationToken: cancellationToken));

                const string sql = "DELETE FROM Ventas WHERE Id = @VentaId" + "{0}" + ";";
                await connection.ExecuteAsync(
                    new CommandDefinition(string.Format(sql, branchClause), parameters, transaction, cancellationToken: cancellationToken));

                // The delegate must return a value for the generic parameter, so null stands for
                // no result.
                return null;
            }, cancellationToken);
        }

        /// <summary>
        /// The Ensure calls come first so the NotaItems and NotaPdfSnapshots tables exist before
        /// the deletes below refer to them. The connection and transaction are handled here
        /// directly: every statement is committed together, or rolled back if any one throws.
        /// </summary>
        public async Task DeleteNotaAfipAsync(long notaId, CancellationToken cancellationToken = default)
        {
            await EnsureCompatibilityForWriteAsync(cancellationToken);
            await EnsureNotaItemsTableAsync(cancellationToken);
            await EnsureNotaPdfSnapshotsTableAsync(cancellationToken);
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

            try
            {
                var noteParams = new DynamicParameters();
                noteParams.Add("Id", notaId, DbType.Int64);
                var noteBranchClause = string.Empty;
                if (ShouldScopeOperationalDataBySucursal())
                {
                    noteBranchClause = $" AND COALESCE(SucursalId, {SucursalPrincipalId}) = @SucursalId";
                    AddOperationalSucursalScopeParameter(noteParams);
                }

                // The owning sale id is read before the note is deleted, because it is needed
                // afterwards to recompute the sale's note flags. It is null when the note does not
                // exist or is outside the branch scope.
                var ventaId = await connection.ExecuteScalarAsync<long?>(
                    new CommandDefinition("SELECT VentaId FROM NotasAfip WHERE Id = @Id" + noteBranchClause + " LIMIT 1;", noteParams, transaction, cancellationToken: cancellationToken));

                const string deleteSql = "DELETE FROM NotasAfip WHERE Id = @Id" + "{0}" + ";";
                // Child rows are removed through subqueries on NotasAfip that carry the branch
                // clause, so they must run while the note row still exists. The note itself is
                // deleted last.
                await connection.ExecuteAsync(
                    new CommandDefinition("DELETE FROM NotaItems WHERE NotaId IN (SELECT Id FROM NotasAfip WHERE Id = @Id" + noteBranchClause + ");", noteParams, transaction, cancellationToken: cancellationToken));
                await connection.ExecuteAsync(
                    new CommandDefinition("DELETE FROM NotaComprobantesAsociados WHERE NotaId IN (SELECT Id FROM NotasAfip WHERE Id = @Id" + noteBranchClause + ");", noteParams, transaction, cancellationToken: cancellationToken));
                await connection.ExecuteAsync(
                    new CommandDefinition("DELETE FROM NotaPdfSnapshots WHERE NotaId IN (SELECT Id FROM NotasAfip WHERE Id = @Id" + noteBranchClause + ");", noteParams, transaction, cancellationToken: cancellationToken));
                await connection.ExecuteAsync(
                    new CommandDefinition(string.Format(deleteSql, noteBranchClause), noteParams, transaction, cancellationToken: cancellationToken));

                // The sale's flags are rebuilt from the notes that remain. If a sale had notes 10
                // and 12 and 12 is deleted, restantes is 1 and UltimaNotaAfipId becomes 10. If
                // none remain, TieneNotasAsociadas is 0 and MAX(Id) yields NULL.
                if (ventaId.HasValue && ventaId.Value > 0)
                {
                    var restantes = await connection.ExecuteScalarAsync<long>(
                        new CommandDefinition("SELECT COUNT(1) FROM NotasAfip WHERE VentaId = @VentaId;", new { VentaId = ventaId.Value }, transaction, cancellationToken: cancellationToken));
                    var ultimaNotaId = await connection.ExecuteScalarAsync<long?>(
                        new CommandDefinition("SELECT MAX(Id) FROM NotasAfip WHERE VentaId = @VentaId;", new { VentaId = ventaId.Value }, transaction, cancellationToken: cancellationToken));

                    await connection.ExecuteAsync(
                        new CommandDefinition(
                            "UPDATE Ventas SET TieneNotasAsociadas = @TieneNotas, UltimaNotaAfipId = @UltimaNota WHERE Id = @VentaId;",
                            new
                            {
                                VentaId = ventaId.Value,
                                TieneNotas = restantes > 0 ? 1 : 0,
                                UltimaNota = ultimaNotaId
                            },
                            transaction,
                            cancellationToken: cancellationToken));
                }

                transaction.Commit();
            }
            catch
            {
                // Rolls back whatever part of the deletions had run, then rethrows the original
                // exception to the caller.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Returns products with positive stock whose lowercased article/brand pair did not reach
        /// the threshold in total quantity sold within the date range. Pairs with no sales at all
        /// are included.
        /// </summary>
        public async Task<List<(string Articulo, string Marca, decimal StockActual)>> GetProductosConVentasBajasAsync(
            DateTime fechaDesde, DateTime fechaHasta, int umbralCantidadVendida, CancellationToken cancellationToken = default)
        {
            // The given dates are replaced by the normalized inclusive bounds before they are
            // formatted into parameters.
            var (inclusiveDesde, inclusiveHasta) = NormalizeInclusiveDateTimeRange(fechaDesde, fechaHasta);
            fechaDesde = inclusiveDesde;
            fechaHasta = inclusiveHasta;

            // 1. Preparar parámetros Seguros (Evita Inyección SQL y problemas de formato de fecha)
            var parametros = new DynamicParameters();
            // En SQLite las fechas se guardan como texto ISO8601 "yyyy-MM-dd HH:mm:ss"
            parametros.Add("Desde", fechaDesde.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            parametros.Add("Hasta", fechaHasta.ToString("yyyy-MM-dd HH:mm:ss"), DbType.String);
            parametros.Add("Umbral", umbralCantidadVendida, DbType.Int32);

            // 2. Obtenemos los pares artículo/marca cuya cantidad vendida alcanza el umbral.

            var ventasBranchClause = string.Empty;
            // Products get a separate scope clause and parameter from the sales query. Both sets
            // of parameters share one DynamicParameters object, which is passed to both queries.
            var productosBranchClause = BuildSucursalScopeClause("Productos", "SucursalId");
            if (ShouldScopeOperationalDataBySucursal())
            {
                ventasBranchClause = $" AND {BuildOperationalSucursalScopeClause("v", "SucursalId")}";
                AddOperationalSucursalScopeParameter(parametros);
            }

            // The product scope parameter is added only when a product clause was produced, so an
            // empty clause adds nothing.
            if (!string.IsNullOrWhiteSpace(productosBranchClause))
            {
                AddSucursalScopeParameter(parametros);
            }

            // A pair counts as well sold when SUM(Cantidad) >= @Umbral. A threshold of 3 with 2 +
            // 2 units sold for "Remera"/"Acme" marks ("remera", "acme") as well sold. The LEFT
            // JOIN keeps items whose product row is missing, with their brand grouped as ''.
            var sqlVentas = @"
        SELECT LOWER(vi.Articulo), LOWER(COALESCE(p.Marca, '')) -- Agrupar por artículo/marca normalizado
        FROM VentaItems vi
        JOIN Ventas v ON v.Id = vi.VentaId
        LEFT JOIN Productos p ON p.Id = vi.ProductoId -- Left Join por si el producto se borró
        WHERE v.FechaHora BETWEEN @Desde AND @Hasta
        " + ventasBranchClause + @"
        GROUP BY LOWER(vi.Articulo), LOWER(COALESCE(p.Marca, ''))
        HAVING SUM(vi.Cantidad) >= @Umbral";

            // The two unnamed columns map to the tuple by position: article first, then brand.
            var items = await QueryReadAsync<(string, string)>(sqlVentas, parametros, cancellationToken, "GetProductosConVentasBajasAsync");

            // Ahora creamos un HashSet en la memoria de la app (rapidísimo)
            var productosBienVendidos = items.Select(t => (t.Item1, t.Item2)).ToHashSet();

            // 3. Obtener TODO el stock (filtrado a > 0 para ignorar ceros)
            var sqlProductos = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "SELECT Articulo, Marca, CAST(Cantidad AS REAL) AS Cantidad FROM Productos WHERE Cantidad > 0" + (string.IsNullOrWhiteSpace(productosBranchClause) ? string.Empty : " AND " + productosBranchClause)
                : "SELECT Articulo, Marca, Cantidad FROM Productos WHERE Cantidad > 0" + (string.IsNullOrWhiteSpace(productosBranchClause) ? string.Empty : " AND " + productosBranchClause);

            var todosLosProductos = await QueryReadAsync<(string, string, decimal)>(sqlProductos, parametros, cancellationToken, "GetProductosConVentasBajasAsync");

            // 4. Filtrar: Dejar solo lo que NO está en la lista de "bien vendidos"
            var productosBajosEnVentas = todosLosProductos
                .Where(p => !productosBienVendidos.Contains((p.Item1.ToLowerInvariant(), (p.Item2 ?? "").ToLowerInvariant())))
                .Select(p => (p.Item1, p.Item2, p.Item3))
                .OrderBy(p => p.Item1)
                .ToList();

            return productosBajosEnVentas;
        }
    }
}
