/*
 * Cleans up product variant data: it rewrites Talle and Color values into their normalized form
 * and reports products that become indistinguishable afterwards. It also repairs variant families,
 * either across the whole Productos table or around a single product. Every path reads rows into
 * ProductoVariantNormalizationRow objects through Dapper. It then writes changes inside one
 * transaction on the caller's connection and reports outcomes through AppLog under the "Stock"
 * module. Family repair itself is done by NormalizeProductoVariantFamiliesAsync. The code here
 * gathers the rows that repair needs and logs the summary it returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Newtonsoft.Json;
using sistemaStock.Helpers;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// MySQL's information_schema.statistics has one row per indexed column, so a composite
        /// index returns several rows; the check is count &gt; 0 rather than an exact count.
        /// DATABASE() limits the lookup to the schema the connection currently uses.
        /// </summary>
        private static async Task<bool> MySqlIndexExistsAsync(MySqlConnection connection, string tableName, string indexName, CancellationToken cancellationToken)
        {
            const string sql = @"SELECT COUNT(*)
                                FROM information_schema.statistics
                                WHERE table_schema = DATABASE()
                                  AND table_name = @Table
                                  AND index_name = @Index;";

            var count = await connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, new { Table = tableName, Index = indexName }, cancellationToken: cancellationToken));
            return count > 0;
        }

        /// <summary>
        /// Applies the normalizer to every row in Productos, not just new ones. It writes back only
        /// the rows whose value changed under an exact ordinal comparison, so a difference in case
        /// or spacing alone counts as a change. An empty table returns before any transaction or
        /// log entry.
        /// </summary>
        private async Task NormalizeProductoVariantValuesAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            // Cantidad is cast to DECIMAL(18,3) so it maps to one numeric type whichever engine is
            // behind the DbConnection.
            const string seleccionarProductos = @"SELECT Id, SucursalId, NumeroSucursal, PadreID, Articulo, Marca, CodigoBarra, Categoria, Talle, Color,
                                        CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad
                                  FROM Productos;";

            var productos = (await connection.QueryAsync<ProductoVariantNormalizationRow>(
                new CommandDefinition(seleccionarProductos, cancellationToken: cancellationToken))).ToList();

            if (productos.Count == 0)
            {
                return;
            }

            // Each entry carries both normalized values, so a row whose Talle changed also has its
            // Color rewritten to its normalized form in the same UPDATE.
            var updates = new List<(int Id, string? Talle, string? Color)>();
            // These counters are per attribute. A row where both values changed adds one to
            // updates and one to each counter, so the counters can sum to more than updates.Count.
            int talleActualizados = 0;
            int colorActualizados = 0;

            foreach (var producto in productos)
            {
                var talleNormalizado = VariantValueNormalizer.NormalizeAttribute1(producto.Talle);
                var colorNormalizado = VariantValueNormalizer.NormalizeAttribute2(producto.Color);

                bool talleCambio = !string.Equals(producto.Talle, talleNormalizado, StringComparison.Ordinal);
                bool colorCambio = !string.Equals(producto.Color, colorNormalizado, StringComparison.Ordinal);

                if (!talleCambio && !colorCambio)
                {
                    continue;
                }

                updates.Add((producto.Id, talleNormalizado, colorNormalizado));

                if (talleCambio)
                {
                    talleActualizados++;
                }

                if (colorCambio)
                {
                    colorActualizados++;
                }

                // The in-memory rows are brought in line with what was written, so the collision
                // scan below reflects the post-update state of the table.
                producto.Talle = talleNormalizado;
                producto.Color = colorNormalizado;
            }

            if (updates.Count > 0)
            {
                // All updates share one transaction. If any statement throws or the token is
                // cancelled, CommitAsync is never reached and the transaction is disposed
                // uncommitted.
                await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

                foreach (var update in updates)
                {
                    const string actualizarProducto = @"UPDATE Productos
                                           SET Talle = @Talle,
                                               Color = @Color
                                           WHERE Id = @Id;";

                    await connection.ExecuteAsync(new CommandDefinition(actualizarProducto, new
                    {
                        update.Id,
                        update.Talle,
                        update.Color
                    }, transaction, cancellationToken: cancellationToken));
                }

                await transaction.CommitAsync(cancellationToken);
            }

            // Collisions are computed even when nothing was updated, so previously normalized
            // duplicates are still reported on every run.
            var colisiones = BuildProductoVariantCollisionGroups(productos);

            if (updates.Count > 0)
            {
                AppLog.Info(
                    modulo: "Stock",
                    accion: "NormalizarVariantesProductos",
                    descripcion: "Se normalizaron retroactivamente valores de Talle/Color en Productos.",
                    resultado: "OK",
                    extra: new Dictionary<string, string?>
                    {
                        ["ProductosActualizados"] = updates.Count.ToString(CultureInfo.InvariantCulture),
                        ["TallesActualizados"] = talleActualizados.ToString(CultureInfo.InvariantCulture),
                        ["ColoresActualizados"] = colorActualizados.ToString(CultureInfo.InvariantCulture),
                        ["ColisionesDetectadas"] = colisiones.Count.ToString(CultureInfo.InvariantCulture)
                    });
            }

            // At most 20 collision groups are logged as warnings. They come largest first,
            // following the ordering in BuildProductoVariantCollisionGroups, and the info entry
            // above still reports the full count.
            foreach (var colision in colisiones.Take(20))
            {
                AppLog.Advertencia(
                    modulo: "Stock",
                    accion: "ColisionVariantesProductos",
                    descripcion: "Se detectaron productos que colisionan tras la normalización de variantes.",
                    resultado: "PENDIENTE",
                    extra: new Dictionary<string, string?>
                    {
                        ["SucursalId"] = colision.SucursalId?.ToString(CultureInfo.InvariantCulture),
                        ["NumeroSucursal"] = colision.NumeroSucursal?.ToString(CultureInfo.InvariantCulture),
                        ["PadreId"] = colision.PadreId?.ToString(CultureInfo.InvariantCulture),
                        ["Articulo"] = colision.Articulo,
                        ["Marca"] = colision.Marca,
                        ["CodigoBarra"] = colision.CodigoBarra,
                        ["Categoria"] = colision.Categoria,
                        ["Talle"] = colision.Talle,
                        ["Color"] = colision.Color,
                        ["ProductoIds"] = string.Join(",", colision.ProductoIds)
                    });
            }
        }

        /// <summary>
        /// Groups rows that would be the same variant once Talle and Color are normalized. A group
        /// is returned only when it holds two or more product Ids.
        /// </summary>
        private static List<ProductoVariantCollisionGroup> BuildProductoVariantCollisionGroups(IEnumerable<ProductoVariantNormalizationRow> productos)
        {
            var grupos = new Dictionary<string, ProductoVariantCollisionGroup>(StringComparer.Ordinal);

            foreach (var producto in productos)
            {
                // A null normalizer result becomes an empty string, so it can be tested for
                // blankness and used in the key.
                var talleNormalizado = VariantValueNormalizer.NormalizeAttribute1(producto.Talle) ?? string.Empty;
                var colorNormalizado = VariantValueNormalizer.NormalizeAttribute2(producto.Color) ?? string.Empty;

                // Rows with neither a size nor a color are skipped, so plain non-variant products
                // never collide with each other here.
                if (string.IsNullOrWhiteSpace(talleNormalizado) && string.IsNullOrWhiteSpace(colorNormalizado))
                {
                    continue;
                }

                // The key combines branch, parent, the four identity fields and both attributes,
                // each run through BuildComparisonKey. A null SucursalId or PadreID is written as
                // 0, so null and 0 share a group. For example, two rows with SucursalId 3 and
                // PadreID 10 whose other six components match both produce "3|10|…" and form one
                // group of two Ids. NumeroSucursal is not part of the key.
                var clave = string.Join("|", new object[]
                {
                    producto.SucursalId ?? 0,
                    producto.PadreID ?? 0,
                    VariantValueNormalizer.BuildComparisonKey(producto.Articulo),
                    VariantValueNormalizer.BuildComparisonKey(producto.Marca),
                    VariantValueNormalizer.BuildComparisonKey(producto.CodigoBarra),
                    VariantValueNormalizer.BuildComparisonKey(producto.Categoria),
                    VariantValueNormalizer.BuildComparisonKey(talleNormalizado),
                    VariantValueNormalizer.BuildComparisonKey(colorNormalizado)
                });

                if (!grupos.TryGetValue(clave, out var grupo))
                {
                    // The group's descriptive fields, including NumeroSucursal, come from the
                    // first row seen with this key. Text fields are trimmed and null becomes
                    // empty.
                    grupo = new ProductoVariantCollisionGroup
                    {
                        SucursalId = producto.SucursalId,
                        NumeroSucursal = producto.NumeroSucursal,
                        PadreId = producto.PadreID,
                        Articulo = producto.Articulo?.Trim() ?? string.Empty,
                        Marca = producto.Marca?.Trim() ?? string.Empty,
                        CodigoBarra = producto.CodigoBarra?.Trim() ?? string.Empty,
                        Categoria = producto.Categoria?.Trim() ?? string.Empty,
                        Talle = talleNormalizado,
                        Color = colorNormalizado
                    };
                    grupos[clave] = grupo;
                }

                grupo.ProductoIds.Add(producto.Id);
            }

            // The ordering puts the largest groups first, and ties are ordered by Articulo
            // ignoring case under the current culture. The caller relies on this when it logs only
            // the first 20.
            return grupos.Values
                .Where(group => group.ProductoIds.Count > 1)
                .OrderByDescending(group => group.ProductoIds.Count)
                .ThenBy(group => group.Articulo, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns false without touching the database when the id is not positive or variants are
        /// turned off. It also returns false when the product does not exist. Otherwise it returns
        /// whether the family repair changed anything.
        /// </summary>
        public async Task<bool> NormalizeVariantFamilyForProductAsync(int productId, CancellationToken cancellationToken = default)
        {
            if (productId <= 0 || !VariantModeHelper.AreVariantsEnabled())
            {
                return false;
            }

            // Compatibility is ensured once, before the retry loop, so a retried attempt does not
            // repeat it.
            await EnsureCompatibilityForWriteAsync(cancellationToken);

            // The whole load, repair, commit and log sequence is the unit that
            // ExecuteWithRetryAsync repeats. Each attempt reloads the family, so a retry starts
            // from the current database state.
            return await ExecuteWithRetryAsync(async connection =>
            {
                var productos = await LoadProductoVariantFamilyRowsAsync(connection, null, productId, cancellationToken);
                if (productos.Count == 0)
                {
                    return false;
                }

                // Repair runs in a transaction that wraps every change to the family. Logging
                // happens only after the commit succeeds.
                await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
                var summary = await NormalizeProductoVariantFamiliesAsync(connection, transaction, productos, cancellationToken);
                await transaction.CommitAsync(cancellationToken);

                LogProductoVariantFamilyNormalizationSummary(
                    summary,
                    action: "NormalizarFamiliaVariantesProducto",
                    description: "Se normalizó silenciosamente la familia de variantes del producto.",
                    productoId: productId);

                return summary.HasChanges;
            }, cancellationToken, nameof(NormalizeVariantFamilyForProductAsync));
        }

        /// <summary>
        /// Same family repair as the single-product path, but fed the entire Productos table in one
        /// transaction. Its log entries carry no ProductoId.
        /// </summary>
        private async Task NormalizeProductoVariantFamiliesPatchAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            const string seleccionarProductos = @"SELECT Id, SucursalId, NumeroSucursal, PadreID, Articulo, Marca, CodigoBarra, Categoria, Talle, Color,
                                        CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad
                                   FROM Productos;";

            var productos = (await connection.QueryAsync<ProductoVariantNormalizationRow>(
                new CommandDefinition(seleccionarProductos, cancellationToken: cancellationToken))).ToList();

            if (productos.Count == 0)
            {
                return;
            }

            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            var summary = await NormalizeProductoVariantFamiliesAsync(connection, transaction, productos, cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            LogProductoVariantFamilyNormalizationSummary(
                summary,
                action: "NormalizarFamiliasVariantesProductos",
                description: "Se normalizaron silenciosamente familias híbridas de variantes.");
        }

        /// <summary>
        /// The info entry is written only when the summary reports changes. Pending issues are
        /// logged as warnings regardless, capped at the first 10, with their product Ids sorted
        /// ascending.
        /// </summary>
        private void LogProductoVariantFamilyNormalizationSummary(
            ProductoVariantFamilyNormalizationSummary summary,
            string action,
            string description,
            int? productoId = null)
        {
            // A null summary produces no log output at all.
            if (summary is null)
            {
                return;
            }

            if (summary.HasChanges)
            {
                AppLog.Info(
                    modulo: "Stock",
                    accion: action,
                    descripcion: description,
                    resultado: "OK",
                    extra: new Dictionary<string, string?>
                    {
                        ["ProductoId"] = productoId?.ToString(CultureInfo.InvariantCulture),
                        ["FamiliasEscaneadas"] = summary.FamiliesScanned.ToString(CultureInfo.InvariantCulture),
                        ["FamiliasCorregidas"] = summary.FamiliesUpdated.ToString(CultureInfo.InvariantCulture),
                        ["PadresReasignados"] = summary.ParentAssignments.ToString(CultureInfo.InvariantCulture),
                        ["HijosReasignados"] = summary.ChildReassignments.ToString(CultureInfo.InvariantCulture),
                        ["CantidadesPadreRecalculadas"] = summary.ParentQuantityUpdates.ToString(CultureInfo.InvariantCulture),
                        ["Pendientes"] = summary.PendingIssues.Count.ToString(CultureInfo.InvariantCulture)
                    });
            }

            foreach (var issue in summary.PendingIssues.Take(10))
            {
                AppLog.Advertencia(
                    modulo: "Stock",
                    accion: "FamiliaVariantesHibridaPendiente",
                    descripcion: "Se detectó una familia híbrida de variantes que no pudo normalizarse automáticamente sin riesgo.",
                    resultado: "PENDIENTE",
                    extra: new Dictionary<string, string?>
                    {
                        ["ProductoId"] = productoId?.ToString(CultureInfo.InvariantCulture),
                        ["SucursalId"] = issue.SucursalId?.ToString(CultureInfo.InvariantCulture),
                        ["NumeroSucursal"] = issue.NumeroSucursal?.ToString(CultureInfo.InvariantCulture),
                        ["Articulo"] = issue.Articulo,
                        ["Marca"] = issue.Marca,
                        ["CodigoBarra"] = issue.CodigoBarra,
                        ["Categoria"] = issue.Categoria,
                        ["Motivo"] = issue.Reason,
                        ["ProductoIds"] = string.Join(",", issue.ProductoIds.OrderBy(id => id))
                    });
            }
        }

        /// <summary>
        /// Builds the set of rows around one product in three steps. First it fetches the product
        /// itself. Then it fetches the rows sharing its identity fields. Finally it widens the set
        /// to parents and children linked by PadreID. The optional transaction lets these reads run
        /// inside a caller's transaction; the shown caller passes null.
        /// </summary>
        private async Task<List<ProductoVariantNormalizationRow>> LoadProductoVariantFamilyRowsAsync(
            DbConnection connection,
            DbTransaction? transaction,
            int productId,
            CancellationToken cancellationToken)
        {
            // LIMIT 1 is accepted by both SQLite and MySQL, so one query text serves either
            // connection.
            const string focoSql = @"SELECT Id, SucursalId, NumeroSucursal, PadreID, Articulo, Marca, CodigoBarra, Categoria, Talle, Color,
                                             CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad
                                      FROM Productos
                                      WHERE Id = @Id
                                      LIMIT 1;";

            var foco = (await connection.QueryAsync<ProductoVariantNormalizationRow>(
                new CommandDefinition(focoSql, new { Id = productId }, transaction, cancellationToken: cancellationToken))).FirstOrDefault();

            // A missing product yields an empty list, which callers treat as nothing to normalize.
            if (foco is null)
            {
                return new List<ProductoVariantNormalizationRow>();
            }

            // The family is every row with the same Articulo in the same branch, with Marca,
            // CodigoBarra and Categoria compared after COALESCE. A null and an empty string
            // therefore match, and a null SucursalId matches 0. Articulo is compared directly, so
            // a null Articulo matches no row here.
            const string familiaSql = @"SELECT Id, SucursalId, NumeroSucursal, PadreID, Articulo, Marca, CodigoBarra, Categoria, Talle, Color,
                                              CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad
                                       FROM Productos
                                       WHERE Articulo = @Art
                                         AND COALESCE(Marca,'') = COALESCE(@Marca,'')
                                         AND COALESCE(CodigoBarra,'') = COALESCE(@Cod,'')
                                         AND COALESCE(Categoria,'') = COALESCE(@Cat,'')
                                         AND COALESCE(SucursalId, 0) = COALESCE(@SucursalId, 0);";

            var familia = (await connection.QueryAsync<ProductoVariantNormalizationRow>(
                new CommandDefinition(familiaSql, new
                {
                    Art = foco.Articulo,
                    Marca = foco.Marca ?? string.Empty,
                    Cod = foco.CodigoBarra ?? string.Empty,
                    Cat = foco.Categoria ?? string.Empty,
                    foco.SucursalId
                }, transaction, cancellationToken: cancellationToken))).ToList();

            var idsFamilia = new HashSet<int>(familia.Select(p => p.Id));
            // PadreID values that HasParentLink accepts are added as family members too, which
            // pulls in parent rows whose identity fields differ from the focus row.
            foreach (var relatedId in familia.Where(p => VariantModeHelper.HasParentLink(p.PadreID)).Select(p => p.PadreID!.Value))
            {
                idsFamilia.Add(relatedId);
            }

            // The focus row is added explicitly because the identity query may not return it, for
            // example when its Articulo is null.
            if (!idsFamilia.Contains(foco.Id))
            {
                idsFamilia.Add(foco.Id);
            }

            if (idsFamilia.Count > 0)
            {
                // Dapper expands the array bound to @Ids into a parameter list for IN. The query
                // returns each collected row plus every row whose PadreID points at one of them. A
                // null PadreID is read as 0 and so never matches a positive Id.
                const string familiaExtendidaSql = @"SELECT Id, SucursalId, NumeroSucursal, PadreID, Articulo, Marca, CodigoBarra, Categoria, Talle, Color,
                                                   CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad
                                            FROM Productos
                                            WHERE Id IN @Ids
                                               OR COALESCE(PadreID, 0) IN @Ids;";

                // For example, if the focus row is 7 with PadreID 5 and the identity query returns
                // 7 and 8, the Ids are {7, 8, 5}. This query then also returns row 5 and any row
                // whose PadreID is 5, 7 or 8.
                var adyacentes = (await connection.QueryAsync<ProductoVariantNormalizationRow>(
                    new CommandDefinition(familiaExtendidaSql, new { Ids = idsFamilia.ToArray() }, transaction, cancellationToken: cancellationToken))).ToList();

                // Rows from both queries are merged by Id, so a row returned twice appears once.
                // The later copy from the second query replaces the earlier one.
                var mapa = new Dictionary<int, ProductoVariantNormalizationRow>();
                foreach (var item in familia.Concat(adyacentes))
                {
                    mapa[item.Id] = item;
                }

                // The result is ordered by Id so the family is always processed in the same order.
                return mapa.Values.OrderBy(p => p.Id).ToList();
            }

            return familia.OrderBy(p => p.Id).ToList();
        }
    }
}
