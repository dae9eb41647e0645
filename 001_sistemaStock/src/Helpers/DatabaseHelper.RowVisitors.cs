/*
 * Builds report and list data from the stock database: return on stock cost per category, a bridge
 * from period gain to what is left after cash outflows, the total customers owe, paged customer
 * lists, and article and brand names looked up by product id. Several public methods hand each
 * result row to a caller callback through VisitRowsAsync, which streams the reader inside
 * ExecuteReadAsync and allows a restart only until the first row reaches the callback. Most entry
 * points first await a schema-readiness method (EnsureCoreCompatibilityColumnsReadyAsync, or
 * EnsureDatabaseSetupAsync with EnsureCajaSchemaAsync) before they query. The customer page runs
 * both of its queries inside one read transaction, so the page it builds reflects one view of the
 * data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Builds one entry per stock category with positive inventory and pairs it with that
        /// category's period gain from the report. Rendimiento is gain divided by stock cost; for
        /// example, a gain of 500 on a stock cost of 2000 gives RedondearRatio(0.25). A category
        /// that sold in the period but has no stock now has no entry, because the rows come only
        /// from the stock query.
        /// </summary>
        private async Task<List<RendimientoCategoria>> LeerRendimientoCategoriasAsync(
            GananciaContexto ctx,
            GananciaReporte reporte,
            CancellationToken cancellationToken)
        {
            // Inventario actual, independiente de la fecha de los movimientos. Sin padres de variantes.
            string stockSql = GananciaNumeroSql(GananciaEsSqlite, "p.Cantidad");
            string costoSql = GananciaNumeroSql(GananciaEsSqlite, "p.PrecioUnitario");
            // The same expression is used in SELECT and GROUP BY so that blank or whitespace-only
            // categories all fall into the GananciaSinCategoria bucket.
            const string categoriaSql =
                $"COALESCE(NULLIF(TRIM(p.Categoria), ''), '{GananciaSinCategoria}')";

            (string scopeSql, int? sucursalId) = GananciaAlcanceProductos(ctx);
            // The scope clause is joined with AND only when it is not empty, so an unscoped read
            // keeps a valid WHERE.
            string andScope = scopeSql.Length == 0 ? string.Empty : " AND " + scopeSql;

            string sql = $@"
SELECT {categoriaSql} AS Categoria, SUM({stockSql} * {costoSql}) AS StockCosto
FROM Productos p
WHERE {stockSql} > 0{andScope} AND {GananciaSinPadresDeVariantesSql}
GROUP BY {categoriaSql};";
            DynamicParameters parameters = new();
            // The parameter is bound only when the scope returns a branch id.
            if (sucursalId.HasValue)
                parameters.Add("ProductoSucursalId", sucursalId.Value, DbType.Int32);

            var filasStock = await QueryReadAsync<FilaStockCategoria>(
                sql,
                parameters,
                cancellationToken,
                nameof(LeerRendimientoCategoriasAsync));

            // Ganancia por categoría: únicamente las categorías de productos vendidos en el período.
            var gananciaPorCategoria = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Keys compare case-insensitively, so two report groups whose names differ only in
            // case collapse into one entry and the later one wins.
            foreach (GananciaGrupo g in reporte.PorCategoria)
                gananciaPorCategoria[g.Nombre] = g.Ganancia;

            // Grouping again in memory, by lowercase name, merges rows that SQL kept apart because
            // their spellings differ only in case. The shown name is the ordinal-first spelling,
            // so "Bebidas" beats "bebidas". A null or unreadable StockCosto counts as 0.
            return filasStock
                .GroupBy(f => (f.Categoria ?? GananciaSinCategoria).ToLowerInvariant(), StringComparer.Ordinal)
                .Select(g => (
                    Categoria: g.Select(f => f.Categoria ?? GananciaSinCategoria).OrderBy(n => n, StringComparer.Ordinal).First(),
                    StockCosto: g.Aggregate(0m, (suma, f) => suma + (DecimalSeguro(f.StockCosto) ?? 0m))))
                .Select(f =>
                {
                    decimal stockCosto = f.StockCosto;
                    string categoria = f.Categoria;
                    // A category with stock but no sales in the period gets a gain of 0.
                    decimal ganancia = gananciaPorCategoria.TryGetValue(categoria, out decimal g) ? g : 0m;
                    // Rendimiento stays null when the summed stock cost is not positive, which
                    // avoids dividing by zero.
                    return new RendimientoCategoria
                    {
                        Categoria = categoria,
                        Ganancia = ganancia,
                        StockCosto = RedondearMonto(stockCosto),
                        Rendimiento = stockCosto > 0 ? RedondearRatio(ganancia / stockCosto) : null
                    };
                })
                .OrderByDescending(r => r.Ganancia)
                .ThenBy(r => r.Categoria, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Reports the period gain together with cash movements, the amount customers owe, and what
        /// remains after gastos, pagos and desperdicios.
        /// </summary>
        private async Task<PuenteCaja> LeerPuenteCajaAsync(
            GananciaContexto ctx,
            GananciaPreparada preparada,
            decimal ganancia,
            CancellationToken cancellationToken)
        {
            DateTime desde = preparada.Desde;
            // Extends the end to 23:59:59 of the last day, so movements from that entire day are
            // included whatever time Hasta carried.
            DateTime hasta = preparada.Hasta.Date.AddDays(1).AddSeconds(-1);

            var movimientos = await GetCajaMovimientoResumenesAsync(
                desde,
                hasta,
                usuarioId: null,
                cajaSesionId: null,
                cancellationToken: cancellationToken,
                sucursalId: ctx.SucursalId);

            decimal retiros = 0m;
            decimal gastos = 0m;
            decimal pagos = 0m;
            decimal desperdicios = 0m;

            // Types are matched case-insensitively, and any other type is ignored. Sums stay
            // unrounded until the result is built, so rounding happens once per total.
            foreach (CajaMovimientoResumen m in movimientos)
            {
                if (string.Equals(m.Tipo, "Retiro", StringComparison.OrdinalIgnoreCase))
                    retiros += m.MontoArs;
                else if (string.Equals(m.Tipo, "Gasto", StringComparison.OrdinalIgnoreCase))
                    gastos += m.MontoArs;
                else if (string.Equals(m.Tipo, "Pago", StringComparison.OrdinalIgnoreCase))
                    pagos += m.MontoArs;
                else if (string.Equals(m.Tipo, "Desperdicio", StringComparison.OrdinalIgnoreCase))
                    desperdicios += m.MontoArs;
            }

            // Retiros are reported but not subtracted. For example, a gain of 1000 with gastos
            // 200, pagos 100, desperdicios 50 and a retiro of 300 gives DespuesDeGastos 650.
            return new PuenteCaja
            {
                Ganancia = ganancia,
                TeDeben = await LeerTeDebenAsync(ctx, cancellationToken),
                Retiros = RedondearMonto(retiros),
                Gastos = RedondearMonto(gastos),
                Pagos = RedondearMonto(pagos),
                Desperdicios = RedondearMonto(desperdicios),
                DespuesDeGastos = RedondearMonto(ganancia - (gastos + pagos + desperdicios))
            };
        }

        /// <summary>
        /// Adds up only positive customer balances, so customers in credit do not offset debtors.
        /// Balances of 500, -200 and 300 give 800.
        /// </summary>
        private async Task<decimal> LeerTeDebenAsync(
            GananciaContexto ctx,
            CancellationToken cancellationToken)
        {
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);

            DynamicParameters parameters = new();
            string sucursalFiltro = string.Empty;
            if (ctx.SucursalId.HasValue)
            {
                // Customers with no SucursalId count as branch 1.
                sucursalFiltro = "WHERE COALESCE(c.SucursalId, 1) = @SucursalId";
                parameters.Add("SucursalId", ctx.SucursalId.Value, DbType.Int32);
            }

            string sql = $@"
SELECT COALESCE(SUM(t.Saldo), 0) FROM (
    SELECT {BuildClienteSaldoExpression("c")} AS Saldo
    FROM Clientes c
    {sucursalFiltro}
) t
WHERE t.Saldo > 0;";
            var valores = await QueryReadAsync<decimal>(sql, parameters, cancellationToken, nameof(LeerTeDebenAsync));
            // COALESCE yields 0 when no balance is positive, and FirstOrDefault yields 0 if no row
            // comes back.
            return RedondearMonto(valores.FirstOrDefault());
        }

        /// <summary>
        /// Streams each row of the query through Dapper's row parser to the visitor, one row at a
        /// time, without building a list.
        /// </summary>
        private async Task VisitRowsAsync<T>(
            string sql,
            object? parameters,
            Action<T> visitor,
            CancellationToken token)
        {
            ArgumentNullException.ThrowIfNull(visitor);

            // Set before the visitor runs, so an exception thrown inside the visitor also counts
            // as started. From then on canRetryAfterStart reports false, telling ExecuteReadAsync
            // that a restart would replay rows already delivered.
            bool visitorStarted = false;
            await ExecuteReadAsync(
                async connection =>
                {
                    using DbDataReader reader = await connection.ExecuteReaderAsync(
                        new CommandDefinition(sql, parameters, cancellationToken: token));
                    Func<DbDataReader, T> parse = reader.GetRowParser<T>();
                    while (await reader.ReadAsync(token))
                    {
                        token.ThrowIfCancellationRequested();
                        T row = parse(reader);
                        visitorStarted = true;
                        visitor(row);
                    }
                    // The 0 is discarded; only the visits matter.
                    return 0;
                },
                token,
                nameof(VisitRowsAsync),
                canRetryAfterStart: () => !visitorStarted);
        }

        public async Task VisitVentasAnalyticsAsync(
            DateTime desde,
            DateTime hasta,
            Action<VentaAnalyticsRow> visitor,
            int? vendedorId = null,
            CancellationToken cancellationToken = default)
        {
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);

            await VisitRowsAsync(
                BuildVentasAnalyticsSql(),
                GetVentasAnalyticsParameters(desde, hasta, vendedorId),
                visitor,
                cancellationToken);
        }

        /// <summary>
        /// Visits each customer's identity and contact columns, limited to the operational branch
        /// when ShouldScopeOperationalDataBySucursal says so.
        /// </summary>
        public async Task VisitInicioClientesAsync(
            Action<Cliente> visitor,
            CancellationToken cancellationToken = default)
        {
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);

            const string baseSql = "SELECT c.Id, c.RazonSocial, c.Nombre, c.TipoDoc, c.NroDoc, c.Email FROM Clientes c";
            DynamicParameters parameters = new();
            string sucursalFiltro = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                sucursalFiltro = $" WHERE {BuildOperationalSucursalScopeClause("c", "SucursalId")}";
                AddOperationalSucursalScopeParameter(parameters);
            }

            await VisitRowsAsync(
                baseSql + sucursalFiltro,
                parameters,
                visitor,
                cancellationToken);
        }

        public async Task VisitInicioCajaAsync(
            long sesionId,
            Action<CajaMovimiento> visitor,
            CancellationToken cancellationToken = default)
        {
            // A non-positive session id visits nothing and does not touch the schema.
            if (sesionId <= 0) return;

            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);

            const string sql = "SELECT Id, Tipo, Monto, MonedaId, Fecha FROM CajaMovimientos WHERE CajaSesionId=@Id";

            await VisitRowsAsync(
                sql,
                new { Id = sesionId },
                (CajaMovimiento row) =>
                {
                    // Dates are normalized for display before the caller sees each movement.
                    row.Fecha = NormalizeCajaDateForDisplay(row.Fecha);
                    visitor(row);
                },
                cancellationToken);
        }

        /// <summary>
        /// Visits low-stock products with full fields, because onlyAlertFields is false.
        /// </summary>
        public async Task VisitProductosBajoStockAsync(
            int threshold,
            bool includeCodigoGroupMembers,
            Action<Producto> visitor,
            CancellationToken cancellationToken = default)
        {
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);

            (string sql, DynamicParameters parameters) = BuildLowStockQuery(
                threshold,
                includeCodigoGroupMembers,
                onlyAlertFields: false);

            await VisitRowsAsync(
                sql,
                parameters,
                visitor,
                cancellationToken);
        }

        public async Task<HistorialReadSnapshot> VisitHistorialAsync(
            DateTime desde,
            DateTime hasta,
            Action<HistorialVentaDto, HistorialImportesResumen> visitor,
            HistorialReadSnapshot? snapshot = null,
            HistorialSources sources = HistorialSources.Todas,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(visitor);
            // When called from the WPF dispatcher context, the same call is handed to
            // UiReadScheduler under "Historial.Lotes" and its snapshot is returned; the direct
            // path below runs only outside that context.
            if (System.Threading.SynchronizationContext.Current is System.Windows.Threading.DispatcherSynchronizationContext)
            {
                return await UiReadScheduler.RunAsync(
                    () => VisitHistorialAsync(desde, hasta, visitor, snapshot, sources, cancellationToken),
                    "Historial.Lotes",
                    cancellationToken);
            }
            // The context collects visits and the snapshot. Snapshot is read in the return
            // expression before await using disposes the context.
            await using HistorialReadContext context = new(visitor, sources, snapshot);
            await ReadHistorialAsync(desde, hasta, null, null, cancellationToken, context);
            return context.Snapshot;
        }

        /// <summary>
        /// selectedIds is SQL text for a subquery with an Id column and is spliced in as is. On
        /// MySQL, STRAIGHT_JOIN with the index hint drives the join from the selected keys;
        /// elsewhere an IN subquery is used. Both forms return an empty string for a null Articulo.
        /// </summary>
        internal static string BuildHistorialItemsBatchSql(string selectedIds, bool isMySql)
            => isMySql
                ? "SELECT /*+ JOIN_INDEX(vi idx_VentaItems_VentaId) */ vi.VentaId, vi.Importe, COALESCE(vi.Articulo, '') AS Articulo FROM " +
                  "(" + selectedIds + ") historyItemKeys " +
                  "STRAIGHT_JOIN VentaItems vi ON vi.VentaId = historyItemKeys.Id"
                : "SELECT VentaId, Importe, COALESCE(Articulo, '') AS Articulo FROM VentaItems WHERE VentaId IN (SELECT Id FROM (" + selectedIds + ") historyItemKeys)";

        /// <summary>
        /// Opens the transaction that keeps the customer-list read consistent, choosing the
        /// isolation level by provider: deferred serializable for Microsoft.Data.Sqlite, read
        /// committed for System.Data.SQLite, read-only repeatable read for MySQL. Any other
        /// connection type throws NotSupportedException.
        /// </summary>
        private static async Task<DbTransaction> BeginListReadAsync(
            DbConnection connection,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return connection switch
            {
                Microsoft.Data.Sqlite.SqliteConnection sqlite =>
                    sqlite.BeginTransaction(System.Data.IsolationLevel.Serializable, deferred: true),
                System.Data.SQLite.SQLiteConnection legacySqlite =>
                    legacySqlite.BeginTransaction(System.Data.IsolationLevel.ReadCommitted),
                MySqlConnection mySql =>
                    await mySql.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, isReadOnly: true, cancellationToken),
                _ => throw new NotSupportedException("Proveedor de lectura no compatible.")
            };
        }

        /// <summary>
        /// Scans every customer in sort order once to count matches, total their balances, collect
        /// the requested page's ids and keep the last page's ids. It then loads full rows for just
        /// those ids, all inside one read transaction.
        /// </summary>
        public async Task<ClientesPageResult> GetClientesPageAsync(
            ClientesPageRequest request,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);

            // Page size is held between 1 and 200, so 0 becomes 1 and 500 becomes 200.
            int pageSize = Math.Clamp(request.PageSize, 1, 200);
            int requestedPage = Math.Max(1, request.PageNumber);
            // Computed as long so a huge page number times the page size cannot overflow int.
            long skip = ((long)requestedPage - 1) * pageSize;
            string search = request.Search.Trim();
            ClientSearchMatcher matcher = new(search);
            HashSet<int> selected = request.SelectedIds.ToHashSet();
            DynamicParameters parameters = new();
            string where = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                where = $" WHERE {BuildOperationalSucursalScopeClause("c", "SucursalId")}";
                AddOperationalSucursalScopeParameter(parameters);
            }
            // Only known sort keys map to columns, and anything else sorts by id, so caller text
            // is never spliced into the SQL.
            string sortColumn = request.SortKey switch
            {
                "RazonSocial" => "c.RazonSocial",
                "Nombre" => "c.Nombre",
                "TipoDoc" => "c.TipoDoc",
                "NroDoc" => "c.NroDoc",
                "CondicionIva" => "c.CondicionIVA",
                "Domicilio" => "c.Domicilio",
                "Email" => "c.Email",
                "Observaciones" => "c.Observaciones",
                "Saldo" => "Saldo",
                _ => "c.Id"
            };
            // The id tie-breaker uses the same direction, which keeps the order stable among equal
            // sort values.
            string direction = request.Descending ? " DESC" : " ASC";
            // The search columns are selected only when there is search text for the matcher to
            // test.
            string extraColumns = search.Length == 0 ? string.Empty : ", c.RazonSocial, c.NroDoc, c.Email";
            string sql =
                $"SELECT c.Id, {BuildClienteSaldoExpression("c")} AS Saldo{extraColumns} FROM Clientes c{where} " +
                $"ORDER BY {sortColumn}{direction}, c.Id{direction}";

            return await ExecuteReadAsync(
                async connection =>
                {
                    await using DbTransaction transaction = await BeginListReadAsync(connection, cancellationToken);
                    long snapshotId = request.SnapshotId ?? 0;
                    List<int> pageIds = new(pageSize);
                    List<int> lastPageIds = new(pageSize);
                    Dictionary<int, decimal> balances = new();
                    int count = 0;
                    decimal total = 0m;

                    using (DbDataReader reader = await connection.ExecuteReaderAsync(
                        new CommandDefinition(
                            sql,
                            parameters,
                            transaction: transaction,
                            flags: CommandFlags.Buffered,
                            cancellationToken: cancellationToken)))
                    {
                        var parse = reader.GetRowParser<ClientePaginaRaw>();
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            ClientePaginaRaw row = parse(reader);
                            // On the first request the snapshot becomes the highest id seen. Later
                            // pages that pass it back then exclude customers added since.
                            if (!request.SnapshotId.HasValue)
                                snapshotId = Math.Max(snapshotId, row.Id);
                            // Balances of selected customers are captured even when search or
                            // snapshot filters them out of the page.
                            if (selected.Contains(row.Id))
                                balances[row.Id] = row.Saldo;
                            if (row.Id <= snapshotId && matcher.Matches(row.RazonSocial, row.NroDoc, row.Email))
                            {
                                // Clearing at each page boundary leaves the final page's ids at
                                // the end. With 45 matches and a page size of 20, the list is
                                // cleared at 0, 20 and 40 and ends with matches 41 to 45.
                                if (count % pageSize == 0)
                                    lastPageIds.Clear();
                                lastPageIds.Add(row.Id);
                                // Page 3 with size 20 skips 40 matches and collects matches 41 to
                                // 60.
                                if (count >= skip && pageIds.Count < pageSize)
                                    pageIds.Add(row.Id);
                                count++;
                                total += row.Saldo;
                            }
                        }
                    }

                    // Requests past the end fall back to the last page: 45 matches at size 20 give
                    // ceil(2.25) = 3, so page 5 becomes 3 and lastPageIds is used. With no matches
                    // the page is 1 and the id list is empty.
                    int actualPage = Math.Min(requestedPage, Math.Max(1, (int)Math.Ceiling(count / (double)pageSize)));
                    List<int> ids = actualPage == requestedPage ? pageIds : lastPageIds;
                    List<Cliente> rows = [];
                    if (ids.Count > 0)
                    {
                        // Copies the branch parameter so the same where clause can be reused, and
                        // Dapper expands Ids into the IN list.
                        DynamicParameters rowParameters = new(parameters);
                        rowParameters.Add("Ids", ids);
                        string rowSql = BuildClienteSelectSql() + where +
                            (where.Length == 0 ? " WHERE " : " AND ") + "c.Id IN @Ids";
                        var fetched = await connection.QueryAsync<Cliente>(
                            new CommandDefinition(
                                rowSql,
                                rowParameters,
                                transaction: transaction,
                                flags: CommandFlags.Buffered,
                                cancellationToken: cancellationToken));
                        rows = [.. fetched];
                        // IN returns rows in no set order, so the scan order of the ids is
                        // restored by index.
                        Dictionary<int, int> order = ids.Select((id, index) => (id, index)).ToDictionary(p => p.id, p => p.index);
                        rows.Sort((a, b) => order[a.Id].CompareTo(order[b.Id]));
                    }

                    // Committing ends the read-only transaction before the page is returned.
                    await transaction.CommitAsync(cancellationToken);
                    ListPage<Cliente> listPage = new(rows, count, actualPage, pageSize, snapshotId);
                    return new ClientesPageResult(listPage, total, balances);
                },
                cancellationToken,
                nameof(GetClientesPageAsync),
                canRetryAfterStart: null);
        }

        public async Task<int> GetCajaMovimientosCountAsync(long cajaSesionId, CancellationToken cancellationToken = default)
        {
            // A non-positive session id returns 0 without touching the database.
            if (cajaSesionId <= 0) return 0;
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);
            return await ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CajaMovimientos WHERE CajaSesionId = @CajaSesionId",
                new { CajaSesionId = cajaSesionId },
                cancellationToken,
                nameof(GetCajaMovimientosCountAsync));
        }

        /// <summary>
        /// Builds a monthly-grouped gain query covering whole local days, with no comparisons.
        /// </summary>
        private static GananciaConsulta CrearConsultaGananciaPeriodo(DateTime desde, DateTime hasta, bool incluirRankings)
            => new()
            {
                Desde = DiaLocalGanancia(desde),
                Hasta = DiaLocalGanancia(hasta),
                Agrupacion = GananciaAgrupacion.Mes,
                IncluirRankings = incluirRankings,
                IncluirComparaciones = false
            };

        /// <summary>
        /// UTC values are converted to Argentina time before truncating, so an instant early in the
        /// UTC day can land on the previous local date. Local and unspecified values are truncated
        /// as they are.
        /// </summary>
        private static DateTime DiaLocalGanancia(DateTime valor)
            => valor.Kind == DateTimeKind.Utc
                ? ArgentinaTimeHelper.ToArgentinaTime(valor).Date
                : valor.Date;

        /// <summary>
        /// Maps each product id in the report groups to its article and brand. Null ids are skipped
        /// and duplicates removed, and ids missing from Productos do not appear in the result.
        /// </summary>
        private async Task<Dictionary<int, (string Articulo, string Marca)>> GetGananciaProductosArticuloMarcaAsync(
            IEnumerable<GananciaGrupo> filas,
            CancellationToken cancellationToken)
        {
            Dictionary<int, (string Articulo, string Marca)> resultado = new();
            int[] ids = filas
                .Where(f => f.ProductoId.HasValue)
                .Select(f => f.ProductoId!.Value)
                .Distinct()
                .ToArray();

            // Queries 500 ids at a time to keep the IN list bounded, so 1200 ids take batches of
            // 500, 500 and 200.
            foreach (int[] lote in ids.Chunk(500))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var productos = await QueryReadAsync<(int Id, string Articulo, string Marca)>(
                    "SELECT Id, Articulo, Marca FROM Productos WHERE Id IN @Ids",
                    new { Ids = lote },
                    cancellationToken,
                    nameof(GetGananciaProductosArticuloMarcaAsync));
                foreach ((int id, string articulo, string marca) in productos)
                {
                    resultado[id] = (articulo, marca);
                }
            }

            return resultado;
        }
    }
}
