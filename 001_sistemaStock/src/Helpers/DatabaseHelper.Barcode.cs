using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        // ── BARCODE SCAN ─────────────────────────────────────────────────────

        /// <summary>Fila liviana para detección de códigos compartidos (solo campos de identificación).</summary>
        public async Task<List<SharedBarcodeRow>> GetSharedBarcodeRowsAsync(CancellationToken cancellationToken = default)
        {
            // The p and q scopes share one SucursalId parameter, so it is added once, based on
            // pScope alone.
            var parameters = new DynamicParameters();
            var pScope = BuildSucursalScopeClause("p", "SucursalId");
            var qScope = BuildSucursalScopeClause("q", "SucursalId");

            if (!string.IsNullOrWhiteSpace(pScope))
                AddSucursalScopeParameter(parameters, "SucursalId");

            // The barcode comparison key is built differently for SQLite, so both sides of the IN
            // use the same expression and compare equal.
            var isSqlite = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
            var codeKeyExpr = BarcodeComparisonSql("p", isSqlite);
            var codeKeyQExpr = BarcodeComparisonSql("q", isSqlite);

            // Lists every product whose barcode key appears more than once among non-blank codes
            // in the same scope. HasChildren flags family parents so they can be told apart from
            // standalone items.
            var sql = $@"SELECT p.Id, p.NumeroSucursal, p.Articulo, p.CodigoBarra, p.PadreID AS PadreId,
                                   par.Articulo AS PadreArticulo,
                                   CASE WHEN EXISTS (SELECT 1 FROM Productos c WHERE c.PadreID = p.Id) THEN 1 ELSE 0 END AS HasChildren
                            FROM Productos p
                            LEFT JOIN Productos par ON par.Id = p.PadreID
                            WHERE TRIM(COALESCE(p.CodigoBarra, '')) <> ''
                              {(string.IsNullOrWhiteSpace(pScope) ? string.Empty : "AND " + pScope)}
                              AND {codeKeyExpr} IN (
                                  SELECT k.CodeKey
                                  FROM (
                                      SELECT {codeKeyQExpr} AS CodeKey
                                      FROM Productos q
                                      WHERE TRIM(COALESCE(q.CodigoBarra, '')) <> ''
                                        {(string.IsNullOrWhiteSpace(qScope) ? string.Empty : "AND " + qScope)}
                                  ) k
                                  GROUP BY k.CodeKey
                                  HAVING COUNT(*) > 1)
                            ORDER BY p.Id";

            return await QueryReadAsync<SharedBarcodeRow>(sql, parameters, cancellationToken, nameof(GetSharedBarcodeRowsAsync));
        }

        /// <summary>
        /// Returns the ids of other products with the same exact barcode that count as conflicts.
        /// Inside a known family, only the family's members are returned. Otherwise, only
        /// standalone products are kept.
        /// </summary>
        private async Task<List<int>> GetSameFamilySharedCodeIdsAsync(
            System.Data.Common.DbConnection connection,
            System.Data.Common.DbTransaction? transaction,
            Producto producto,
            string codigo,
            bool scopeBySucursal,
            int sucursalId,
            CancellationToken cancellationToken,
            bool isFamilyParent = false)
        {
            // A NULL SucursalId matches whatever branch is passed, so unassigned products take
            // part in every branch's check.
            var cmdSql = "SELECT Id, PadreID FROM Productos WHERE CodigoBarra = @CodigoBarra AND Id <> @Id"
                + (scopeBySucursal ? " AND COALESCE(SucursalId, @SucursalId) = @SucursalId" : string.Empty);
            var rows = (await connection.QueryAsync<(int Id, int? PadreID)>(
                new CommandDefinition(cmdSql,
                    new { CodigoBarra = codigo, Id = producto.Id, SucursalId = sucursalId },
                    transaction, cancellationToken: cancellationToken))).ToList();

            // With no other product using the code, the family lookups are skipped.
            if (rows.Count == 0)
                return new List<int>();

            // Determinar el id de la familia (parent) a la que pertenece el producto en edición.
            // Edición de padre: el Producto que se está guardando ES el parent y todavía no tiene
            // hijos en DB (recién se reemplazan al final de la tx). Por eso el check
            // "tiene hijos?" nunca lo identificaría como parent y `familiaId` quedaría null,
            // disparando el warning "variante familiar" en cualquier sibling con código compartido.
            int? familiaId = null;
            if (VariantModeHelper.HasParentLink(producto))
            {
                familiaId = producto.PadreID.Value;
            }
            else if (isFamilyParent)
            {
                familiaId = producto.Id;
            }
            else
            {
                // Edición de "hijo con referencia huérfana" o pre-escaneo de un hijo nuevo
                // aún no guardado: usamos los hermanos (otros hijos con el mismo PadreID) como
                // pista de familia explícita. Si no hay hermanos, el producto es standalone.
                var familiaCount = await connection.ExecuteScalarAsync<long>(
                    new CommandDefinition("SELECT COUNT(1) FROM Productos WHERE PadreID = @Id",
                        new { Id = producto.Id },
                        transaction, cancellationToken: cancellationToken));
                // Having at least one row that names this product as PadreID makes it the parent
                // of that family.
                if (familiaCount > 0)
                    familiaId = producto.Id;
            }

            if (familiaId.HasValue)
            {
                var familia = familiaId.Value;
                // The parent itself and its children both belong to the family.
                return rows.Where(r => r.Id == familia || r.PadreID == familia)
                           .Select(r => r.Id)
                           .ToList();
            }

            // Finds which of the matching products are parents, so the helper can tell standalone
            // items from family heads.
            var idsConHijos = (await connection.QueryAsync<int>(
                new CommandDefinition("SELECT DISTINCT PadreID FROM Productos WHERE PadreID IN @Ids",
                    new { Ids = rows.Select(r => r.Id).ToList() },
                    transaction, cancellationToken: cancellationToken))).ToHashSet();

            return VarianteFamiliaHelper.KeepStandaloneIds(rows, idsConHijos);
        }
    }
}
