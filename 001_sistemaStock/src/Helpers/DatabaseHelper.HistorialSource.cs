/*
 * Reads payment, stock and history data through Dapper. ExistePointCobroActivoAsync counts
 * PointCobros rows in the listed states that match an operation id, and treats a missing table as
 * no match. QueryStockByArticuloAsync returns the matching product rows with their summed
 * quantity. ReadHistorialSourceAsync runs one full query when it has no read context. With a
 * context, it streams keyset pages capped by the context snapshot's upper id, and for sales it
 * also fills the context's import summaries for each page.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        public async Task<bool> ExistePointCobroActivoAsync(string operationId, CancellationToken cancellationToken = default)
        {
            // A null or blank id returns false before any connection is opened.
            if (string.IsNullOrWhiteSpace(operationId))
                return false;

            await using var conn = GetConnection();
            await OpenConnectionAsync(conn, cancellationToken);
            try
            {
                // The trimmed id is matched against both OperationId and OriginId, and only the
                // states listed here are counted.
                const string sql = @"SELECT COUNT(1) FROM PointCobros
                       WHERE (OperationId = @OperationId OR OriginId = @OperationId)
                       AND Estado IN ('Prepared','OrderCreated','ActionRequired','Approved','ApprovedPendingPersistence','Unknown');";

                var count = await conn.ExecuteScalarAsync<long>(
                    new CommandDefinition(
                        sql,
                        new { OperationId = operationId.Trim() },
                        cancellationToken: cancellationToken));
                return count > 0;
            }
            catch (DbException ex) when (IsPointTableMissing(ex))
            {
                // This path is taken only when IsPointTableMissing accepts the exception. Any
                // other DbException propagates.
                return false;
            }
        }

        public async Task<(List<(int Id, decimal Cantidad)> Filas, decimal Total)> QueryStockByArticuloAsync(
            string articulo,
            CancellationToken cancellationToken = default)
        {
            // On SQLite, Cantidad is cast to REAL. Both queries match the article name
            // case-insensitively through LOWER.
            var sql = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "SELECT Id, CAST(Cantidad AS REAL) AS Cantidad FROM Productos WHERE LOWER(Articulo) = LOWER(@Articulo)"
                : "SELECT Id, Cantidad FROM Productos WHERE LOWER(Articulo) = LOWER(@Articulo)";

            var filas = await QueryReadAsync<(int Id, decimal Cantidad)>(
                sql, new { Articulo = articulo }, cancellationToken, nameof(QueryStockByArticuloAsync));

            // The total is the sum of every matching row. With no rows, the list is empty and the
            // total is 0.
            return (filas, filas.Sum(i => i.Cantidad));
        }

        private async IAsyncEnumerable<IReadOnlyList<T>> ReadHistorialSourceAsync<T>(
            HistorialSources source,
            string sql,
            string keysSql,
            string idColumn,
            DynamicParameters parameters,
            Func<T, long> getId,
            HistorialReadContext? context,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Sin contexto de lectura: una sola consulta completa
            if (context == null)
            {
                yield return await QueryReadAsync<T>(sql, parameters, cancellationToken, nameof(ReadHistorialSourceAsync));
                yield break;
            }

            // A source not set in the context's flags yields no pages at all.
            if (!context.Sources.HasFlag(source))
                yield break;

            var conn = context.Connection ?? throw new InvalidOperationException("La lectura del historial no está iniciada.");
            // Ventas uses VentaId, Notas uses NotaId, and any other source uses RemitoId. Rows
            // above this id are never read.
            long upperId = source == HistorialSources.Ventas
                ? context.Snapshot.VentaId
                : source == HistorialSources.Notas
                    ? context.Snapshot.NotaId
                    : context.Snapshot.RemitoId;

            long cursor = 0;
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            var batchSize = isMySql ? 1000 : 500;

            // ReadUpperId and ReadCursor are added to a new DynamicParameters built from the
            // caller's parameters.
            var readParameters = new DynamicParameters(parameters);
            readParameters.Add("ReadUpperId", upperId);

            while (cursor < upperId)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Adding under the same name replaces the previous cursor value on each loop.
                readParameters.Add("ReadCursor", cursor);

                // keysSql and sql must both accept an appended AND clause, and keysSql must select
                // an Id column. Example: with cursor 0, upper id 1200 and batch 500, the first
                // page takes up to 500 ids in the range 1 to 1200.
                var keysPageSql = keysSql + $" AND {idColumn} > @ReadCursor AND {idColumn} <= @ReadUpperId ORDER BY {idColumn} LIMIT {batchSize}";
                // The trailing semicolon is trimmed so the filter can be appended.
                var pageSql = sql.Trim().TrimEnd(';') + $" AND {idColumn} IN (SELECT Id FROM ({keysPageSql}) historyKeys) ORDER BY {idColumn}";
                // Sales also get a second result set of item amounts for the same page of keys.
                if (source == HistorialSources.Ventas)
                    pageSql += "; " + BuildHistorialItemsBatchSql(keysPageSql, isMySql);

                var page = new List<T>(batchSize);
                // Imports is cleared for each page, so it holds only the current page's sales when
                // that page is yielded.
                context.Imports.Clear();

                using (var reader = await conn.ExecuteReaderAsync(
                    new CommandDefinition(pageSql, readParameters, context.Transaction, cancellationToken: cancellationToken)))
                {
                    var parser = reader.GetRowParser<T>();
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        page.Add(parser(reader));
                    }

                    if (source == HistorialSources.Ventas)
                    {
                        if (!await reader.NextResultAsync(cancellationToken))
                            throw new InvalidOperationException("No se recibió el detalle de importes del historial.");

                        var importeParser = reader.GetRowParser<VentaImporteRegistro>();
                        while (await reader.ReadAsync(cancellationToken))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var registro = importeParser(reader);
                            // Amounts are grouped by VentaId, and a summary is created the first
                            // time each sale appears.
                            if (!context.Imports.TryGetValue(registro.VentaId, out var resumen))
                                context.Imports[registro.VentaId] = resumen = new HistorialImportesResumen();
                            resumen.Add(registro.Importe, registro.Articulo);
                        }
                    }
                }

                // An empty page ends the stream even when the cursor is still below the upper id.
                if (page.Count == 0)
                    yield break;

                // Example: if the page's largest id is 537, the next page reads ids above 537.
                cursor = page.Max(getId);
                yield return page;
            }
        }
    }
}
