/*
 * Builds three product reports. The first is a paged list of SKUs that have stock but no sales in
 * a date range. The second is a rotation list that merges lots per SKU, and the third is
 * restocking data. GetProductosSinVentasPageAsync nests three SQL layers: per-lot sold flags,
 * per-SKU groups, and a join to a representative lot. It counts and pages them inside one read
 * transaction that is pinned to a snapshot Id, then resolves relative image paths against local
 * folders once the query is done. The rotation methods read lots through ReadRotacionLotesAsync,
 * optionally merge them with UnirLotesRotacion and UnirFilasRotacion, and always finish with
 * FinalizarRotacion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        public async Task<ListPage<ProductoSinVentaRow>> GetProductosSinVentasPageAsync(
            ProductosSinVentasPageRequest request,
            CancellationToken cancellationToken = default)
        {
            // A null request throws before any database work, and the compatibility columns are
            // made ready before any SQL that reads them runs.
            ArgumentNullException.ThrowIfNull(request);
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);

            // A PageSize of zero or less turns paging off by using int.MaxValue; any other value
            // is clamped to 1..200, so a request for 500 becomes 200.
            int pageSize = request.PageSize <= 0 ? int.MaxValue : Math.Clamp(request.PageSize, 1, 200);
            // A sale counts only inside the date range and only when it is not a quote; a null
            // EsPresupuesto is treated as 0, so it counts as a sale.
            string ventaOperativaWhere = "v.FechaHora BETWEEN @Desde AND @Hasta " +
                                         "AND COALESCE(v.EsPresupuesto, 0) = 0";
            if (ShouldScopeOperationalDataBySucursal())
            {
                // The scoped branch id is written into the SQL text rather than passed as a
                // parameter, and a sale with a null SucursalId counts as branch 1.
                ventaOperativaWhere +=
                    $" AND COALESCE(v.SucursalId, 1) = {GetScopedOperationalSucursalId()}";
            }
            DynamicParameters parameters = new();
            // Products are limited to Ids up to the snapshot, so products inserted while the user
            // pages do not shift the rows between pages.
            string productScope = "p.Id <= @SnapshotId";
            string sucursalScope = BuildSucursalScopeClause("p", "SucursalId");
            if (!string.IsNullOrWhiteSpace(sucursalScope))
            {
                // The branch parameter is added only when the scope clause is non-blank, which
                // keeps the parameters in step with the SQL.
                AddSucursalScopeParameter(parameters, "SucursalId");
                productScope += " AND " + sucursalScope;
            }
            bool sqlite = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
            bool variants = VariantModeHelper.AreVariantsEnabled();
            // Under SQLite the quantity is cast to REAL so that SUM and the > 0 comparisons work
            // on numbers.
            string stockExpression = sqlite ? "CAST(p.Cantidad AS REAL)" : "p.Cantidad";
            // A lot counts as single when it has no code or is a parent of variants. A single lot
            // forms its own group keyed by its Id; every other lot gets GrupoId 0 and is grouped
            // by code, size and color.
            string isSingle = "(" + ProductoIdentidad.SqlSinCodigo("p") + " OR p.Id IN " +
                              "(SELECT PadreID FROM Productos WHERE PadreID IS NOT NULL AND PadreID > 0))";
            // Yields one row per product, with Vendido set to 1 when the product appears in any
            // qualifying sale. The DISTINCT in the subquery stops the LEFT JOIN from duplicating a
            // product that has several sale lines.
            string lots =
                $"SELECT p.Id AS LoteId,\r\n" +
                $"                       CASE WHEN {isSingle} THEN p.Id ELSE 0 END AS GrupoId,\r\n" +
                $"                       CASE WHEN {isSingle} THEN '' ELSE {ProductoIdentidad.SqlCodigo("p")} END AS GrupoCodigo,\r\n" +
                $"                       CASE WHEN {isSingle} THEN '' ELSE {ProductoIdentidad.SqlTalle("p", variants)} END AS GrupoTalle,\r\n" +
                $"                       CASE WHEN {isSingle} THEN '' ELSE {ProductoIdentidad.SqlColor("p", variants)} END AS GrupoColor,\r\n" +
                $"                       {stockExpression} AS Cantidad,\r\n" +
                $"                       CASE WHEN sold.ProductoId IS NULL THEN 0 ELSE 1 END AS Vendido\r\n" +
                $"                FROM Productos p\r\n" +
                $"                LEFT JOIN (\r\n" +
                $"                    SELECT DISTINCT vi.ProductoId\r\n" +
                $"                    FROM VentaItems vi\r\n" +
                $"                    JOIN Ventas v ON v.Id = vi.VentaId\r\n" +
                $"                    WHERE {ventaOperativaWhere} AND vi.ProductoId IS NOT NULL) sold ON sold.ProductoId = p.Id\r\n" +
                $"                WHERE {productScope}";
            // Sums stock per SKU and picks the highest Id among lots with positive stock as
            // representative. The HAVING clause drops any SKU with total stock of 0 or less, or
            // with any sold lot. Example: unsold lots Id 5 (stock 3) and Id 9 (stock 0) give Stock
            // 3 and RepresentanteId 5. If lot 9 had sold, the whole SKU would be dropped.
            string groups =
                "SELECT lotes.GrupoId, lotes.GrupoCodigo, lotes.GrupoTalle, lotes.GrupoColor,\r\n" +
                "                       SUM(lotes.Cantidad) AS Stock,\r\n" +
                "                       MAX(CASE WHEN lotes.Cantidad > 0 THEN lotes.LoteId ELSE 0 END) AS RepresentanteId\r\n" +
                "                FROM (" + lots + ") lotes\r\n" +
                "                GROUP BY lotes.GrupoId, lotes.GrupoCodigo, lotes.GrupoTalle, lotes.GrupoColor\r\n" +
                "                HAVING SUM(lotes.Cantidad) > 0 AND MAX(lotes.Vendido) = 0";
            // A positive total means at least one lot has positive stock, so RepresentanteId
            // always names a real product whose columns supply the display fields.
            string from = "FROM (" + groups + ") g JOIN Productos p ON p.Id = g.RepresentanteId";
            (string rangeStart, string rangeEndExclusive) = NormalizeFechaHoraRangeUtc(request.Desde, request.Hasta);
            parameters.Add("Desde", rangeStart);
            parameters.Add("Hasta", rangeEndExclusive);

            // Only fixed column names can reach the ORDER BY; an unknown or null key sorts by the
            // grouped stock.
            string order = request.SortKey switch {
                "CodigoBarra" => "p.CodigoBarra",
                "Articulo" => "p.Articulo",
                "Marca" => "p.Marca",
                "Categoria" => "p.Categoria",
                "Atributo1Valor" => "p.Talle",
                "Atributo2Valor" => "p.Color",
                "PrecioVenta" => "p.PrecioVenta",
                _ => "g.Stock"
            };
            // The same direction is applied to the p.Id tiebreaker, which makes the order total so
            // pages neither overlap nor skip rows.
            string direction = request.Descending ? " DESC" : " ASC";

            ListPage<ProductoSinVentaRow> page = await ExecuteReadAsync(async conn => {
                // The count and the page query share one transaction, so the total and the rows
                // come from the same data.
                await using DbTransaction t = await BeginListReadAsync(conn, cancellationToken);
                // The caller passes back the snapshot from an earlier page. The first request
                // takes the current maximum Id, or 0 on an empty table, so every product is
                // included. The snapshot is returned in the page.
                long snapshot = request.SnapshotId ?? await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COALESCE(MAX(Id),0) FROM Productos", transaction: t, cancellationToken: cancellationToken));
                parameters.Add("SnapshotId", snapshot);
                int count = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT COUNT(*) " + from,
                    parameters,
                    t,
                    cancellationToken: cancellationToken));
                // The page number is clamped to the last page. Example: count 45 and pageSize 20
                // give 3 pages, so a request for page 7 returns page 3. A count of 0 still yields
                // page 1.
                int pageNumber = Math.Clamp(request.PageNumber, 1, Math.Max(1, (int)Math.Ceiling(count / (double)pageSize)));
                parameters.Add("PageSize", pageSize);
                // The offset is computed in long so that (pageNumber - 1) * pageSize cannot
                // overflow int. With paging off there is only one page, so Skip is 0.
                parameters.Add("Skip", (pageNumber - 1L) * pageSize);
                string sql =
                    $"SELECT p.Id, p.CodigoBarra, p.Articulo, p.Marca,\r\n" +
                    $"                       p.Talle AS Atributo1Valor, p.Color AS Atributo2Valor, p.Categoria,\r\n" +
                    $"                       g.Stock, p.PrecioVenta, p.VentaPorPeso, p.ImagenUrl, p.ImagenPath\r\n" +
                    $"                    {from} ORDER BY {order}{direction}, p.Id{direction} LIMIT @PageSize OFFSET @Skip";
                IEnumerable<ProductoSinVentaRow> query = await conn.QueryAsync<ProductoSinVentaRow>(
                    new CommandDefinition(
                        sql,
                        parameters,
                        t,
                        cancellationToken: cancellationToken));
                // The rows are materialized before the commit and before the connection is
                // released.
                List<ProductoSinVentaRow> rows = query.ToList();
                await t.CommitAsync(cancellationToken);
                return new ListPage<ProductoSinVentaRow>(rows, count, pageNumber, pageSize, snapshot);
            }, cancellationToken, nameof(GetProductosSinVentasPageAsync));

            // Image paths are resolved after the database work, on the returned rows, and
            // cancellation is checked for each row.
            foreach (ProductoSinVentaRow row in page.Items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A relative path is tried first under the per-user local application data image
                // folder and then under Imagenes in the application directory. If neither file
                // exists, the stored path is kept unchanged.
                if (!string.IsNullOrWhiteSpace(row.ImagenPath) && !Path.IsPathRooted(row.ImagenPath))
                {
                    string localPath = Path.Combine(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraFen", "PRIRATO", "ImgProductos"),
                        row.ImagenPath);
                    if (File.Exists(localPath))
                    {
                        row.ImagenPath = localPath;
                    }
                    else
                    {
                        string basePath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Imagenes"), row.ImagenPath);
                        if (File.Exists(basePath))
                        {
                            row.ImagenPath = basePath;
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(row.ImagenPath))
                {
                    // A rooted path is handed to Producto.ResolveStoredFullPath together with
                    // Producto.ImgDir.
                    row.ImagenPath = Producto.ResolveStoredFullPath(row.ImagenPath, Producto.ImgDir);
                }
            }
            return page;
        }

        public async Task<List<ProductoRotacionRow>> GetProductosBajaRotacionAsync(
            DateTime fechaDesde,
            DateTime fechaHasta,
            CancellationToken cancellationToken = default)
        {
            // Lots are merged per SKU using the current variant mode before FinalizarRotacion runs
            // on the merged list.
            var lotes = await ReadRotacionLotesAsync(fechaDesde, fechaHasta, true, cancellationToken);
            var rows = UnirLotesRotacion(lotes, VariantModeHelper.AreVariantsEnabled());
            FinalizarRotacion(rows);
            return rows;
        }

        public async Task<List<ProductoRotacionRow>> GetProductosVentasNetasAsync(
            DateTime fechaDesde,
            DateTime fechaHasta,
            CancellationToken cancellationToken = default)
        {
            var lotes = await ReadRotacionLotesAsync(fechaDesde, fechaHasta, true, cancellationToken);
            // No merging happens here: every lot row is returned as read, including rows with zero
            // stock, and then finalized.
            var rows = lotes.Select(l => l.Row).ToList();
            FinalizarRotacion(rows);
            return rows;
        }

        // Unificación C# por SKU: en variantes se funden todos los Id de ese código/color/talle.
        // Sin variantes, los lotes del mismo código se funden también. Si la suma del SKU es 0,
        // el SKU unificado no se informa. Fila principal = el lote de stock > 0 más reciente.
        private static List<ProductoRotacionRow> UnirLotesRotacion(
            IReadOnlyList<RotacionLote> lotes,
            bool variantes)
        {
            var grupos = new Dictionary<string, List<RotacionLote>>(StringComparer.Ordinal);
            var todosOrden = new List<List<RotacionLote>>();
            foreach (RotacionLote lote in lotes)
            {
                string? clave = ProductoIdentidad.Clave(lote.Row.CodigoBarra, lote.Row.Atributo1Valor, lote.Row.Atributo2Valor, variantes);
                if (clave == null || !grupos.TryGetValue(clave, out List<RotacionLote>? grupo))
                {
                    grupo = new List<RotacionLote>();
                    todosOrden.Add(grupo);
                    if (clave != null) grupos[clave] = grupo;
                }
                grupo.Add(lote);
            }

            var resultado = new List<ProductoRotacionRow>();
            bool unificoAlguno = false;
            foreach (List<RotacionLote> grupo in todosOrden)
            {
                // A lone lot is kept only when its StockCrudo is positive, and it keeps the row
                // exactly as read.
                if (grupo.Count == 1)
                {
                    // Caso sin unificación: fila intacta.
                    if (grupo[0].StockCrudo > 0) resultado.Add(grupo[0].Row);
                    continue;
                }

                // Lots that share a key are merged, and the merged row is judged by its summed
                // Stock.
                ProductoRotacionRow unida = UnirFilasRotacion(grupo.Select(l => l.Row).ToList());
                if (unida.Stock <= 0) continue; // SKU sin stock total: no se informa
                resultado.Add(unida);
                unificoAlguno = true;
            }

            if (!unificoAlguno) return resultado; // sin unificación: misma lista e idéntico orden
            // Re-sorts by immobilized sale value, highest first, then by article name ignoring
            // case. Example: a merged row worth 900 goes ahead of an unmerged row worth 500 even
            // if it was read later.
            return resultado
                .OrderByDescending(r => r.ValorInmovilizadoVenta)
                .ThenBy(r => r.Articulo, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static ProductoRotacionRow UnirFilasRotacion(List<ProductoRotacionRow> filas)
        {
            // Lots are sorted newest first by Id, so every later pick prefers the most recent lot.
            List<ProductoRotacionRow> porId = filas.OrderByDescending(f => f.Id).ToList();
            // The principal is the newest lot with positive stock; if no lot has positive stock,
            // the newest lot overall is used.
            ProductoRotacionRow principal = porId.FirstOrDefault(f => f.Stock > 0) ?? porId[0];
            // Imagen: la del principal; si no tiene, la del primer lote (por Id descendente) con foto.
            ProductoRotacionRow conFoto =
                string.IsNullOrWhiteSpace(principal.ImagenUrl) && string.IsNullOrWhiteSpace(principal.ImagenPath)
                    ? porId.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.ImagenUrl) ||
                                                !string.IsNullOrWhiteSpace(f.ImagenPath)) ?? principal
                    : principal;
            // If a decimal sum overflows, that field is reported as 0 instead of throwing.
            decimal Suma(IEnumerable<decimal> valores)
            {
                try { return valores.Aggregate(0m, (total, valor) => total + valor); }
                catch (OverflowException) { return 0m; } // suma desbordada: se informa 0
            }
            // Identity, prices, margin per unit and unit data come from the principal. Stock,
            // units sold and the immobilized values are summed across all lots. UltimaVenta is the
            // latest non-null date, or null when none exists, and the image comes from conFoto.
            return new ProductoRotacionRow
            {
                Id = principal.Id,
                CodigoBarra = principal.CodigoBarra,
                Articulo = principal.Articulo,
                Marca = principal.Marca,
                Atributo1Valor = principal.Atributo1Valor,
                Atributo2Valor = principal.Atributo2Valor,
                Categoria = principal.Categoria,
                Stock = Suma(filas.Select(f => f.Stock)),
                UnidadesVendidas = Suma(filas.Select(f => f.UnidadesVendidas)),
                UltimaVenta = filas.Where(f => f.UltimaVenta.HasValue).Select(f => f.UltimaVenta).DefaultIfEmpty().Max(),
                PrecioUnitario = principal.PrecioUnitario,
                PrecioVenta = principal.PrecioVenta,
                ValorInmovilizadoCosto = Suma(filas.Select(f => f.ValorInmovilizadoCosto)),
                ValorInmovilizadoVenta = Suma(filas.Select(f => f.ValorInmovilizadoVenta)),
                MargenUnitario = principal.MargenUnitario,
                MargenInmovilizado = Suma(filas.Select(f => f.MargenInmovilizado)),
                VentaPorPeso = principal.VentaPorPeso,
                UnidadMedida = principal.UnidadMedida,
                ImagenUrl = conFoto.ImagenUrl,
                ImagenPath = conFoto.ImagenPath
            };
        }

        public async Task<List<ProductoReposicionDatos>> GetProductosReposicionDatosAsync(
            CancellationToken cancellationToken = default)
        {
            DynamicParameters lowStockParameters = new();
            bool sqlite = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
            // When stock is tracked per branch, quantities are read from StockPorSucursal for the
            // scoped branch; a product with no row there reads as 0.
            bool usesStockPorSucursal = ShouldUseStockPorSucursalForLowStock();
            if (usesStockPorSucursal)
            {
                lowStockParameters.Add(
                    "StockSucursalId",
                    GetScopedProductoSucursalId(),
                    DbType.Int32);
            }

            string stockExpression = usesStockPorSucursal ? "COALESCE(stockSucursal.Cantidad, 0)" : "p.Cantidad";
            // SQLite reads numbers as REAL and the registration date as TEXT, while other engines
            // read the date as CHAR; the date string is parsed in C# below.
            string stockRead = sqlite ? $"CAST({stockExpression} AS REAL)" : stockExpression;
            string minimumStockRead = sqlite ? "CAST(p.StockMinimo AS REAL)" : "p.StockMinimo";
            string registrationRead = sqlite ? "CAST(p.FechaRegistro AS TEXT)" : "CAST(p.FechaRegistro AS CHAR)";
            string stockJoin = usesStockPorSucursal
                ? "LEFT JOIN StockPorSucursal stockSucursal ON stockSucursal.ProductoId = p.Id AND stockSucursal.SucursalId = @StockSucursalId"
                : string.Empty;
            // Products that are parents of variants are excluded, so only standalone products and
            // variant children are reported.
            string variantScope = "p.Id NOT IN (SELECT PadreID FROM Productos WHERE PadreID IS NOT NULL AND PadreID > 0)";
            string sucursalScope = BuildSucursalScopeClause("p", "SucursalId");
            if (!string.IsNullOrWhiteSpace(sucursalScope))
            {
                AddSucursalScopeParameter(lowStockParameters, "SucursalId");
                variantScope += " AND " + sucursalScope;
            }

            string sql =
                $"SELECT p.Id,\r\n" +
                $"                                   COALESCE(p.SucursalId, 1) AS SucursalId,\r\n" +
                $"                                   p.NumeroSucursal,\r\n" +
                $"                                   {stockRead} AS Stock,\r\n" +
                $"                                   {minimumStockRead} AS StockMinimo,\r\n" +
                $"                                   p.ProveedorPredeterminadoID AS ProveedorId,\r\n" +
                $"                                   pr.Nombre AS Proveedor,\r\n" +
                $"                                   {registrationRead} AS FechaRegistro\r\n" +
                $"                            FROM Productos p\r\n" +
                $"                            {stockJoin}\r\n" +
                $"                            LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id\r\n" +
                $"                            WHERE {variantScope}";
            IEnumerable<ProductoReposicionDatosDbRow> rows = await QueryReadAsync<ProductoReposicionDatosDbRow>(
                sql,
                lowStockParameters,
                cancellationToken,
                nameof(GetProductosReposicionDatosAsync));
            // A SucursalId of 0 or less becomes 1, and a missing or non-finite minimum stays null.
            // A blank supplier becomes null and any other supplier name is trimmed. The date is
            // parsed with invariant culture first and then the current culture; if both fail it is
            // null.
            return rows.Select(row => new ProductoReposicionDatos
            {
                Id = row.Id,
                SucursalId = row.SucursalId > 0 ? row.SucursalId : 1,
                NumeroSucursal = row.NumeroSucursal,
                Stock = ToDecimalOrZero(row.Stock),
                StockMinimo = row.StockMinimo.HasValue && double.IsFinite(row.StockMinimo.Value)
                    ? ToDecimalOrZero(row.StockMinimo.Value)
                    : null,
                ProveedorId = row.ProveedorId,
                Proveedor = string.IsNullOrWhiteSpace(row.Proveedor) ? null : row.Proveedor.Trim(),
                FechaRegistro = DateTime.TryParse(row.FechaRegistro, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime parsed)
                                || DateTime.TryParse(row.FechaRegistro, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsed)
                    ? parsed
                    : null
            }).ToList();
        }
    }
}
