/*
 * Loads the distinct value lists behind the stock filters (categories, brands, suppliers and two
 * variant lists) and builds the SQL for a grouped stock page. On MySQL the separate queries are
 * concatenated and sent as one multi-result command, then read back in the order they were
 * appended. On other engines each query runs as its own round trip. Every query in a call shares
 * one parameter set. The page builder joins products to a supplied page of group ids, so a parent
 * and its children come back together.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Newtonsoft.Json;
using sistemaStock.Models;
using System.Data.Common;
using System.Data.SQLite;
using System.Text;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// The variant lists arrive already loaded, so only three queries run and both lists are
        /// placed in the result exactly as given.
        /// </summary>
        private async Task<StockFilterOptions> GetStockFilterOptionsReusingVariantesAsync(
            DbConnection connection,
            string sqlCategorias,
            string sqlMarcas,
            string sqlProveedores,
            DynamicParameters parameters,
            List<string> variantes1,
            List<string> variantes2,
            CancellationToken cancellationToken)
        {
            // The engine name is compared case-insensitively, so "mysql" also takes the
            // single-command path.
            if (_engine.Equals("MySQL", StringComparison.OrdinalIgnoreCase))
            {
                // The strings are joined with no separator, so each fragment must carry its own
                // statement terminator or the server sees one merged statement.
                var combinedSql = sqlCategorias + sqlMarcas + sqlProveedores;
                using var multi = await connection.QueryMultipleAsync(new CommandDefinition(combinedSql, parameters, null, null, null, CommandFlags.Buffered, cancellationToken));
                // The ReadAsync calls must follow the concatenation order of categories, brands,
                // then suppliers; reordering them would assign each result set to the wrong
                // property.
                return new StockFilterOptions
                {
                    Categorias = (await multi.ReadAsync<string>()).ToList(),
                    Marcas = (await multi.ReadAsync<string>()).ToList(),
                    Proveedores = (await multi.ReadAsync<string>()).ToList(),
                    Variantes1 = variantes1,
                    Variantes2 = variantes2
                };
            }

            // The queries run one after another, each fully buffered, so a command's results are
            // read before the next command starts, and the same parameters object is reused for
            // all of them.
            var categorias = (await connection.QueryAsync<string>(new CommandDefinition(sqlCategorias, parameters, null, null, null, CommandFlags.Buffered, cancellationToken))).ToList();
            var marcas = (await connection.QueryAsync<string>(new CommandDefinition(sqlMarcas, parameters, null, null, null, CommandFlags.Buffered, cancellationToken))).ToList();
            var proveedores = (await connection.QueryAsync<string>(new CommandDefinition(sqlProveedores, parameters, null, null, null, CommandFlags.Buffered, cancellationToken)))
                .ToList();

            return new StockFilterOptions
            {
                Categorias = categorias,
                Marcas = marcas,
                Proveedores = proveedores,
                Variantes1 = variantes1,
                Variantes2 = variantes2
            };
        }

        /// <summary>
        /// This works like the reusing variant, but it also queries both variant lists, giving five
        /// result sets instead of three.
        /// </summary>
        private async Task<StockFilterOptions> GetStockFilterOptionsInternalAsync(
            DbConnection connection,
            string sqlCategorias,
            string sqlMarcas,
            string sqlProveedores,
            string sqlVariantes1,
            string sqlVariantes2,
            DynamicParameters parameters,
            CancellationToken cancellationToken)
        {
            if (_engine.Equals("MySQL", StringComparison.OrdinalIgnoreCase))
            {
                // This sends five fragments in one command, and the reads below must follow the
                // same five-step order.
                var combinedSql = sqlCategorias + sqlMarcas + sqlProveedores + sqlVariantes1 + sqlVariantes2;
                using var multi = await connection.QueryMultipleAsync(new CommandDefinition(combinedSql, parameters, null, null, null, CommandFlags.Buffered, cancellationToken));
                return new StockFilterOptions
                {
                    Categorias = (await multi.ReadAsync<string>()).ToList(),
                    Marcas = (await multi.ReadAsync<string>()).ToList(),
                    Proveedores = (await multi.ReadAsync<string>()).ToList(),
                    Variantes1 = (await multi.ReadAsync<string>()).ToList(),
                    Variantes2 = (await multi.ReadAsync<string>()).ToList()
                };
            }

            var categorias = (await connection.QueryAsync<string>(new CommandDefinition(sqlCategorias, parameters, null, null, null, CommandFlags.Buffered, cancellationToken))).ToList();
            var marcas = (await connection.QueryAsync<string>(new CommandDefinition(sqlMarcas, parameters, null, null, null, CommandFlags.Buffered, cancellationToken))).ToList();
            var proveedores = (await connection.QueryAsync<string>(new CommandDefinition(sqlProveedores, parameters, null, null, null, CommandFlags.Buffered, cancellationToken)))
                .ToList();
            var variantes1 = (await connection.QueryAsync<string>(new CommandDefinition(sqlVariantes1, parameters, null, null, null, CommandFlags.Buffered, cancellationToken))).ToList();
            var variantes2 = (await connection.QueryAsync<string>(new CommandDefinition(sqlVariantes2, parameters, null, null, null, CommandFlags.Buffered, cancellationToken))).ToList();

            return new StockFilterOptions
            {
                Categorias = categorias,
                Marcas = marcas,
                Proveedores = proveedores,
                Variantes1 = variantes1,
                Variantes2 = variantes2
            };
        }

        /// <summary>
        /// pageSql must yield a GroupId column. COALESCE(p.PadreID, p.Id) maps a child to its
        /// parent and a parent to itself, so product 7 with PadreID 3 and product 3 with no PadreID
        /// both match GroupId 3.
        /// </summary>
        private string BuildStockPageGroupedSql(
            StockPageQuery query,
            string sourceOrderSql,
            StringBuilder pageSql)
        {
            // A null Cantidad counts as 0, so hidden rows have a null, zero or negative quantity.
            // The filter applies after the join, so it drops single rows rather than whole groups.
            string stockFilterSql = query.OcultarSinStock ? " WHERE COALESCE(p.Cantidad, 0) > 0" : string.Empty;
            // sourceOrderSql is appended after the optional WHERE, so it can only hold trailing
            // clauses such as ordering.
            return $@"SELECT {BuildProductoProjectionSql("p", "pr", false)}
                            FROM Productos p
                            LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id
                            INNER JOIN ({pageSql}) pageGroups ON COALESCE(p.PadreID, p.Id) = pageGroups.GroupId
                            {stockFilterSql}
                            {sourceOrderSql}";
        }
    }
}
