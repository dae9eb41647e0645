/*
 * Streams product rows from the Productos table as an async sequence. One variant reads the table
 * alone; the other left-joins the default supplier to add its name. Both build a column list, swap
 * stock, weight tolerance and minimum stock for REAL casts on SQLite, and append a branch-scope
 * filter and paging. They then open a connection and yield one parsed Producto per row. The
 * connection and reader stay open until enumeration ends or the enumerator is disposed, so callers
 * must finish or dispose it to release them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Caller-supplied column names go into the SQL text as given, except the three cast
        /// columns; a null array selects the default list.
        /// </summary>
        public async IAsyncEnumerable<Producto> ObtenerTodosLosProductosAsync(string[]? columns = null, int? limit = null, int? offset = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // On SQLite the value is cast to REAL and re-aliased to its own name, so the result
            // column still maps to the Producto property; other engines read the column unchanged.
            var cantColumn = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(Cantidad AS REAL) AS Cantidad" : "Cantidad";
            var tolColumn = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(ToleranciaPeso AS REAL) AS ToleranciaPeso" : "ToleranciaPeso";
            var minColumn = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(StockMinimo AS REAL) AS StockMinimo" : "StockMinimo";

            // The match is case-insensitive, so passing "cantidad" is also replaced by the cast
            // expression aliased as Cantidad.
            var cols = (columns ?? ["Id", "SucursalId", "Articulo", "Marca", "CodigoBarra", "Categoria", "Dato", "UnidadMedida", "Talle", "Color", "VarianteAtributo1Nombre", "VarianteAtributo2Nombre", "ImagenPath", "ImagenUrl", "ImagenKey", "Cantidad", "StockMinimo", "Precio", "PrecioUnitario", "PrecioVenta", "PrecioVenta2", "PrecioVenta3", "PrecioVenta4", "PrecioVenta5", "AlicuotaIva", "IvaGestionPorcentaje", "VentaPorPeso", "ToleranciaPeso", "FechaRegistro", "ProveedorPredeterminadoID", "PadreID"])
                .Select(c => c.Equals("Cantidad", StringComparison.OrdinalIgnoreCase) ? cantColumn :
                             c.Equals("ToleranciaPeso", StringComparison.OrdinalIgnoreCase) ? tolColumn :
                             c.Equals("StockMinimo", StringComparison.OrdinalIgnoreCase) ? minColumn : c);
            
            var p = new DynamicParameters();
            var sql = $"SELECT {string.Join(",", cols)} FROM Productos";

            // An empty or whitespace clause adds no WHERE and binds no SucursalId parameter.
            var sucursalScopeClause = BuildSucursalScopeClause("Productos", "SucursalId");
            if (!string.IsNullOrWhiteSpace(sucursalScopeClause))
            {
                AddSucursalScopeParameter(p, "SucursalId");
                sql += $" WHERE {sucursalScopeClause}";
            }
            // With no limit but an offset, LIMIT -1 is emitted (the largest row count on MySQL,
            // which rejects -1) because SQLite needs a LIMIT before
            // OFFSET and treats -1 as no limit; with limit 20 and offset 40 the query returns rows
            // 41 to 60.
            if (limit.HasValue) { sql += " LIMIT @Limit"; if (offset.HasValue) sql += " OFFSET @Offset"; }
            else if (offset.HasValue) sql += _engine.Equals("MySQL", StringComparison.OrdinalIgnoreCase) ? " LIMIT 18446744073709551615 OFFSET @Offset" : " LIMIT -1 OFFSET @Offset";

            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            // Both parameters are added even when null or absent from the SQL; @Limit and @Offset
            // only appear in the text when the matching value is set.
            p.Add("Limit", limit, DbType.Int32);
            p.Add("Offset", offset, DbType.Int32);
            var command = new CommandDefinition(sql, p, cancellationToken: cancellationToken, flags: CommandFlags.Buffered);
            await using var reader = await connection.ExecuteReaderAsync(command);
            // The parser is built once from the reader's schema and reused for every row, so
            // Producto properties whose columns were not selected keep their defaults.
            var parser = reader.GetRowParser<Producto>();
            while (await reader.ReadAsync(cancellationToken))
            {
                // Rows are produced one at a time as they are read, and each ReadAsync call
                // observes the cancellation token.
                yield return parser(reader);
            }
        }

        /// <summary>
        /// Same flow as the method above, but the LEFT JOIN keeps products that have no matching
        /// supplier, with NombreProveedor left null for them.
        /// </summary>
        public async IAsyncEnumerable<Producto> ObtenerTodosLosProductosConProveedorAsync(string[]? columns = null, int? limit = null, int? offset = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var cantColumn = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(p.Cantidad AS REAL) AS Cantidad" : "p.Cantidad";
            var tolColumn = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(p.ToleranciaPeso AS REAL) AS ToleranciaPeso" : "p.ToleranciaPeso";
            var minColumn = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(p.StockMinimo AS REAL) AS StockMinimo" : "p.StockMinimo";

            // The three cast targets are unqualified so the Select below can match them. The other
            // names carry the p alias to stay unambiguous against Proveedores, which has its own
            // Id.
            var allowedColumns = new[]
            {
                "p.Id", "p.SucursalId", "p.NumeroSucursal", "p.Articulo", "p.Marca", "p.CodigoBarra", "p.Categoria", "p.Dato",
                "p.UnidadMedida", "p.Talle", "p.Color", "p.VarianteAtributo1Nombre", "p.VarianteAtributo2Nombre", "p.ImagenPath",
                "p.ImagenUrl", "p.ImagenKey", "Cantidad", "StockMinimo", "p.Precio", "p.PrecioUnitario", "p.PrecioVenta",
                "p.PrecioVenta2", "p.PrecioVenta3", "p.PrecioVenta4", "p.PrecioVenta5", "p.AlicuotaIva", "p.IvaGestionPorcentaje",
                "p.VentaPorPeso", "ToleranciaPeso", "p.FechaRegistro", "p.ProveedorPredeterminadoID", "p.PadreID",
                "pr.Nombre AS NombreProveedor"
            };
            // Caller-supplied columns must use the p and pr aliases themselves; only the bare
            // names Cantidad, ToleranciaPeso and StockMinimo are rewritten to p-qualified
            // expressions.
            var cols = (columns ?? allowedColumns)
                .Select(c => c.Equals("Cantidad", StringComparison.OrdinalIgnoreCase) ? cantColumn :
                             c.Equals("ToleranciaPeso", StringComparison.OrdinalIgnoreCase) ? tolColumn :
                             c.Equals("StockMinimo", StringComparison.OrdinalIgnoreCase) ? minColumn : c);
            
            var p = new DynamicParameters();
            var sql = $"SELECT {string.Join(",", cols)} FROM Productos p LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id";

            // The scope clause is built against the alias p because the table is renamed in the
            // FROM clause.
            var sucursalScopeClause = BuildSucursalScopeClause("p", "SucursalId");
            if (!string.IsNullOrWhiteSpace(sucursalScopeClause))
            {
                AddSucursalScopeParameter(p, "SucursalId");
                sql += $" WHERE {sucursalScopeClause}";
            }
            // Paging follows the same rules as in the method above, including the engine-specific
            // LIMIT when only an offset is given.
            if (limit.HasValue) { sql += " LIMIT @Limit"; if (offset.HasValue) sql += " OFFSET @Offset"; }
            else if (offset.HasValue) sql += _engine.Equals("MySQL", StringComparison.OrdinalIgnoreCase) ? " LIMIT 18446744073709551615 OFFSET @Offset" : " LIMIT -1 OFFSET @Offset";

            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            p.Add("Limit", limit, DbType.Int32);
            p.Add("Offset", offset, DbType.Int32);
            var command = new CommandDefinition(sql, p, cancellationToken: cancellationToken, flags: CommandFlags.Buffered);
            await using var reader = await connection.ExecuteReaderAsync(command);
            var parser = reader.GetRowParser<Producto>();
            while (await reader.ReadAsync(cancellationToken))
            {
                yield return parser(reader);
            }
        }
    }
}
