/*
 * Normalizes parent/size/color variant hierarchies of product rows inside a connection and
 * transaction supplied by the caller, and returns counters plus a list of pending issues. Rows are
 * first split into families, by following PadreID links with a union-find and then by a commercial
 * grouping key. Each family then goes through three ordered passes: fix self-links and lift
 * children off intermediate nodes, link hybrid parents under the canonical parent, and set each
 * canonical parent's quantity to the sum of its children. After every UPDATE the in-memory rows
 * are edited to match, and the child-id set and canonical parent are recomputed, so later checks
 * see the current state. Cases with no valid target are recorded as pending issues instead of
 * being written.
 */
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using sistemaStock.Helpers;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Normaliza las familias de variantes (PadreID / talle / color) dentro de
        /// la transaccion indicada y devuelve un resumen de los cambios y pendientes.
        /// </summary>
        private async Task<ProductoVariantFamilyNormalizationSummary> NormalizeProductoVariantFamiliesAsync(
            DbConnection connection,
            DbTransaction transaction,
            List<ProductoVariantNormalizationRow> productos,
            System.Threading.CancellationToken cancellationToken)
        {
            // An empty input returns a new summary without touching the database.
            var summary = new ProductoVariantFamilyNormalizationSummary();
            if (productos.Count == 0)
                return summary;

            foreach (var family in BuildProductoVariantNormalizationFamilies(productos))
            {
                // Cancellation is checked once per family; updates already issued stay in the
                // caller's transaction, and whether they persist depends on how the caller ends
                // it.
                cancellationToken.ThrowIfCancellationRequested();
                if (family.Count == 0)
                    continue;

                summary.FamiliesScanned++;
                bool familyChanged = false;
                // Holds the same row objects as the family list, so PadreID edits made below are
                // visible to the chain walk in ResolveNormalizationTargetParentId.
                var familyById = family.ToDictionary(r => r.Id);

                var idsConHijos = BuildProductoVariantChildParentIds(family);
                var canonicalParent = SelectCanonicalParentCandidate(family, idsConHijos);

                // Paso 0: corregir relaciones degeneradas reales (PadreID = Id).
                // Cada producto debe permanecer en su variante adecuada; solo se
                // normaliza el vinculo circular propio.
                // Paso 1: rescatar hijos colgados de productos desnudos intermedios.
                // Esto preserva la intencion visual "1,2,3,4" sin maquillar un error
                // de esquema. Si la cadena es circular o no hay destino canonico,
                // se deja pendiente hasta que el usuario lo resuelva manualmente.
                foreach (var row in family.OrderBy(r => r.Id))
                {
                    // A row pointing at itself, e.g. Id 7 with PadreID 7, has its link cleared to
                    // NULL rather than moved, so the product keeps its own variant.
                    if (row.PadreID.HasValue && row.PadreID.Value == row.Id)
                    {
                        if (!await UpdateProductoParentAsync(connection, transaction, row.Id, null, cancellationToken))
                        {
                            // When the UPDATE reports no changed row, the in-memory row is left as
                            // it was and no counter moves.
                            continue;
                        }

                        row.PadreID = null;
                        summary.ParentAssignments++;
                        familyChanged = true;
                        // Clearing a link can remove a row from the child-id set and change which
                        // row qualifies as canonical, so both are rebuilt before the next row.
                        idsConHijos = BuildProductoVariantChildParentIds(family);
                        canonicalParent = SelectCanonicalParentCandidate(family, idsConHijos);
                        continue;
                    }

                    // Only rows that Classify reports as Inconsistent, that still have a parent
                    // link and that have children of their own, go further: intermediate links in
                    // a chain.
                    bool tieneHijos = idsConHijos.Contains(row.Id);
                    if (VariantModeHelper.Classify(row.PadreID, row.Talle, row.Color, tieneHijos) != ProductoVariantFamilyState.Inconsistent)
                        continue;
                    if (!VariantModeHelper.HasParentLink(row.PadreID))
                        continue;
                    if (!tieneHijos)
                        continue;

                    // Walks up the chain to the first ancestor without a parent, e.g. 4→2→1 with 1
                    // having no PadreID gives 1; a loop such as 4→2→4 gives null.
                    var targetParentId = ResolveNormalizationTargetParentId(familyById, row);
                    if (!targetParentId.HasValue || targetParentId.Value <= 0 || targetParentId.Value == row.Id)
                    {
                        // No usable target, for example a circular chain, so nothing is written
                        // and the whole family is reported for manual resolution.
                        summary.PendingIssues.Add(BuildPendingVariantIssue(family, row, "jerarquia_intermedia_sin_destino_canonico"));
                        continue;
                    }

                    var movedChildren = await ReassignVariantChildrenAsync(
                        connection,
                        transaction,
                        row.Id,
                        targetParentId.Value,
                        cancellationToken);
                    // Zero moved rows means there is nothing to mirror locally and no change to
                    // count.
                    if (movedChildren <= 0)
                        continue;

                    // Mirrors the SQL move on the in-memory rows so the child-id set rebuilt next
                    // no longer lists row.Id.
                    foreach (var child in family.Where(p => p.PadreID == row.Id))
                        child.PadreID = targetParentId.Value;

                    summary.ChildReassignments += movedChildren;
                    familyChanged = true;
                    idsConHijos = BuildProductoVariantChildParentIds(family);
                    canonicalParent = SelectCanonicalParentCandidate(family, idsConHijos);
                }

                // Paso 2: variantes hibridas. Si el producto tiene identidad propia
                // (talle/color) pero PadreID = 0, NO se convierte en padre: conserva
                // su identidad y se enlaza a la variante canónica de su familia.
                idsConHijos = BuildProductoVariantChildParentIds(family);
                // Rebuilt once more so the hybrid pass starts from the state left by the self-link
                // and chain fixes.
                canonicalParent = SelectCanonicalParentCandidate(family, idsConHijos);
                foreach (var row in family.OrderBy(r => r.Id))
                {
                    // The hybrid pass only acts on Inconsistent rows that have no parent link, do
                    // have children, and carry their own size or color.
                    bool tieneHijos = idsConHijos.Contains(row.Id);
                    if (VariantModeHelper.Classify(row.PadreID, row.Talle, row.Color, tieneHijos) != ProductoVariantFamilyState.Inconsistent)
                        continue;

                    bool tienePadre = VariantModeHelper.HasParentLink(row.PadreID);
                    bool tieneIdentidad = VariantModeHelper.HasVariantIdentity(row.Talle, row.Color);

                    if (tienePadre)
                        continue;
                    if (!tieneHijos)
                        continue;
                    if (!tieneIdentidad)
                        continue;
                    // With no canonical candidate, or when the candidate is this same row, the row
                    // cannot be linked under anything and is reported as pending.
                    if (canonicalParent == null || canonicalParent.Id == row.Id)
                    {
                        summary.PendingIssues.Add(BuildPendingVariantIssue(family, row, "padre_hibrido_sin_padre_canonico"));
                        continue;
                    }

                    // The hybrid keeps its size/color and becomes a child of the canonical parent;
                    // the counter only moves if the UPDATE changed a row.
                    if (await UpdateProductoParentAsync(connection, transaction, row.Id, canonicalParent.Id, cancellationToken))
                    {
                        row.PadreID = canonicalParent.Id;
                        summary.ParentAssignments++;
                        familyChanged = true;
                    }

                    // Its former children are moved under the canonical parent as well, so no
                    // child ends up two levels deep; this runs even when the link update changed
                    // nothing.
                    var movedChildren = await ReassignVariantChildrenAsync(
                        connection,
                        transaction,
                        row.Id,
                        canonicalParent.Id,
                        cancellationToken);
                    if (movedChildren > 0)
                    {
                        foreach (var child in family.Where(p => p.PadreID == row.Id))
                            child.PadreID = canonicalParent.Id;

                        summary.ChildReassignments += movedChildren;
                        familyChanged = true;
                    }

                    // Recomputed after every hybrid, because a moved row can change which row is
                    // canonical for the rows that follow.
                    idsConHijos = BuildProductoVariantChildParentIds(family);
                    canonicalParent = SelectCanonicalParentCandidate(family, idsConHijos);
                }

                // Paso 3: el padre canonico muestra la cantidad total de su familia.
                idsConHijos = BuildProductoVariantChildParentIds(family);
                foreach (var row in family.OrderBy(r => r.Id))
                {
                    // Only rows that IsCanonicalParent accepts with the final child-id set get
                    // their quantity recalculated.
                    if (!VariantModeHelper.IsCanonicalParent(
                            row.PadreID,
                            row.Talle,
                            row.Color,
                            idsConHijos.Contains(row.Id)))
                        continue;

                    // Returns true only when the stored quantity differed from the children's
                    // total, so an already-correct parent is neither written nor counted.
                    if (await RecalculateCanonicalParentQuantityAsync(
                            connection, transaction, row, family, cancellationToken))
                    {
                        summary.ParentQuantityUpdates++;
                        familyChanged = true;
                    }
                }

                // A family counts as updated once, however many of its rows changed.
                if (familyChanged)
                    summary.FamiliesUpdated++;
            }

            return summary;
        }

        /// <summary>
        /// Construye familias para normalizar grupos con PadreID propagado.
        /// </summary>
        private static List<List<ProductoVariantNormalizationRow>> BuildProductoVariantNormalizationFamilies(
            List<ProductoVariantNormalizationRow> productos)
        {
            // Duplicate Ids keep their first row, so every id has exactly one union-find entry.
            var byId = productos
                .GroupBy(p => p.Id)
                .ToDictionary(g => g.Key, g => g.First());
            // Every id starts as its own root.
            var parentById = byId.Keys.ToDictionary(id => id, id => id);
            var relatedIds = new HashSet<int>();

            int Find(int id)
            {
                while (parentById[id] != id)
                {
                    // Path halving: each visited node is pointed at its grandparent, shortening
                    // chains for later lookups.
                    parentById[id] = parentById[parentById[id]];
                    id = parentById[id];
                }
                return id;
            }

            void Union(int left, int right)
            {
                // The right root is attached under the left root; calling Union twice on the same
                // pair is a no-op.
                var leftRoot = Find(left);
                var rightRoot = Find(right);
                if (leftRoot != rightRoot)
                    parentById[rightRoot] = leftRoot;
            }

            foreach (var producto in productos)
            {
                if (!VariantModeHelper.HasParentLink(producto.PadreID))
                    continue;

                var parentId = producto.PadreID!.Value;
                // Self-links and links to ids not in the list are skipped, so those rows only join
                // a family through the commercial key below.
                if (parentId == producto.Id || !byId.ContainsKey(parentId))
                    continue;

                Union(producto.Id, parentId);
                // Both ends of a valid link are marked, so the parent joins its child's family
                // even when it has no PadreID itself.
                relatedIds.Add(producto.Id);
                relatedIds.Add(parentId);
            }

            var assignedIds = new HashSet<int>();
            var families = new List<List<ProductoVariantNormalizationRow>>();

            // Primero usamos la jerarquía real por PadreID cuando existe.
            // Esto permite normalizar cadenas legacy con relaciones invertidas
            // sin depender todavía del nombre comercial.
            foreach (var group in productos
                .Where(p => relatedIds.Contains(p.Id))
                .GroupBy(p => Find(p.Id)))
            {
                // Rows are grouped by their union-find root and sorted by Id, so passes later
                // visit them from lowest to highest Id.
                var ordered = group.OrderBy(p => p.Id).ToList();
                if (ordered.Count == 0)
                    continue;

                families.Add(ordered);
                foreach (var item in ordered)
                    assignedIds.Add(item.Id);
            }

            // Luego caemos al agrupamiento comercial estable: sucursal + producto +
            // marca + codigo de barra + categoria. La marca ayuda a separar convenciones
            // del mismo renglon cuando ya existen variantes parciales.
            foreach (var group in productos
                .Where(p => !assignedIds.Contains(p.Id))
                .GroupBy(BuildProductoVariantFamilyGroupKey))
            {
                // Rows with no usable link are grouped by the commercial key; these groups never
                // merge with the hierarchy families built above.
                var ordered = group.OrderBy(p => p.Id).ToList();
                if (ordered.Count == 0)
                    continue;

                families.Add(ordered);
            }

            // Largest families come first and ties go to the lowest first Id, which fixes the
            // order in which families are normalized.
            return families
                .OrderByDescending(f => f.Count)
                .ThenBy(f => f[0].Id)
                .ToList();
        }

        /// <summary>
        /// Familia de normalizacion por producto comercial + marca.
        /// </summary>
        private static string BuildProductoVariantFamilyGroupKey(ProductoVariantNormalizationRow producto)
        {
            // A null SucursalId becomes 0, so it shares a key with SucursalId 0; the text fields
            // are compared through their comparison keys, joined with "|".
            return string.Join("|", new[]
            {
                (producto.SucursalId ?? 0).ToString(),
                VariantValueNormalizer.BuildComparisonKey(producto.Articulo),
                VariantValueNormalizer.BuildComparisonKey(producto.Marca),
                VariantValueNormalizer.BuildComparisonKey(producto.CodigoBarra),
                VariantValueNormalizer.BuildComparisonKey(producto.Categoria),
            });
        }

        /// <summary>
        /// IDs referenciados como PadreID por otros productos dentro de una misma familia.
        /// </summary>
        private static HashSet<int> BuildProductoVariantChildParentIds(
            IEnumerable<ProductoVariantNormalizationRow> productos)
        {
            // The PadreID value is collected even when that id is not among the given rows.
            var ids = new HashSet<int>();
            foreach (var producto in productos)
            {
                if (VariantModeHelper.HasParentLink(producto.PadreID))
                    ids.Add(producto.PadreID!.Value);
            }
            return ids;
        }

        /// <summary>
        /// Elige el padre canonico de una familia:
        /// 1. si ya tiene hijos, se reutiliza;
        /// 2. si no tiene hijos, gana el producto "desnudo" mas antiguo.
        /// </summary>
        private static ProductoVariantNormalizationRow? SelectCanonicalParentCandidate(
            IEnumerable<ProductoVariantNormalizationRow> rows,
            HashSet<int> idsConHijos)
        {
            // Prefers the lowest-Id row that already acts as canonical parent; otherwise takes a
            // bare row, with no parent link and no size or color, preferring one with children
            // (true sorts first) and then the lowest Id.
            return rows
                .Where(row => VariantModeHelper.IsCanonicalParent(
                    row.PadreID,
                    row.Talle,
                    row.Color,
                    idsConHijos.Contains(row.Id)))
                .OrderBy(row => row.Id)
                .FirstOrDefault()
                ?? rows
                    .Where(row => !VariantModeHelper.HasParentLink(row.PadreID)
                               && !VariantModeHelper.HasVariantIdentity(row.Talle, row.Color))
                    .OrderByDescending(row => idsConHijos.Contains(row.Id))
                    .ThenBy(row => row.Id)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Follows PadreID upward from the row and returns the first ancestor without a parent
        /// link, or an id that is not in the family, or null when the row has no link or the walk
        /// revisits an id.
        /// </summary>
        private static int? ResolveNormalizationTargetParentId(
            IReadOnlyDictionary<int, ProductoVariantNormalizationRow> rowsById,
            ProductoVariantNormalizationRow row)
        {
            if (!VariantModeHelper.HasParentLink(row.PadreID))
                return null;

            var seenIds = new HashSet<int> { row.Id };
            var currentParentId = row.PadreID!.Value;
            while (true)
            {
                // The row's own Id is seeded in seenIds, so a chain that leads back to the
                // starting row also returns null.
                if (!seenIds.Add(currentParentId))
                    return null;
                if (!rowsById.TryGetValue(currentParentId, out var currentParent))
                    return currentParentId;
                if (!VariantModeHelper.HasParentLink(currentParent.PadreID))
                    return currentParent.Id;

                currentParentId = currentParent.PadreID!.Value;
            }
        }

        /// Ejecuta UPDATE de PadreID y devuelve true solo si cambió realmente.
        private async Task<bool> UpdateProductoParentAsync(
            DbConnection connection, DbTransaction transaction, int productId, int? parentId,
            System.Threading.CancellationToken cancellationToken)
        {
            var extra = IsTiendaNubeCloudSyncEnabled
                ? ", UpdatedAtUtc = UTC_TIMESTAMP()"
                : string.Empty;
            // COALESCE treats NULL and 0 as the same value, so setting NULL on a row whose PadreID
            // is already 0 matches nothing and returns false.
            const string compareSql = "COALESCE(PadreID, 0) <> COALESCE(@PidCompare, 0)";
            // The extra clause only stamps UpdatedAtUtc when the cloud sync flag is on.
            var sql = "UPDATE Productos SET PadreID = @Pid" + extra + " WHERE Id = @Id AND " + compareSql + ";";
            var affected = await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new { Id = productId, Pid = parentId, PidCompare = parentId ?? 0 },
                transaction: transaction,
                cancellationToken: cancellationToken));
            return affected > 0;
        }

        /// <summary>
        /// Moves every row whose PadreID is oldParentId under newParentId and returns the affected
        /// row count, which the caller adds to ChildReassignments.
        /// </summary>
        private async Task<int> ReassignVariantChildrenAsync(
            DbConnection connection,
            DbTransaction transaction,
            int oldParentId,
            int newParentId,
            System.Threading.CancellationToken cancellationToken)
        {
            // Non-positive ids or identical ids write nothing and return 0.
            if (oldParentId <= 0 || newParentId <= 0 || oldParentId == newParentId)
                return 0;

            var extra = IsTiendaNubeCloudSyncEnabled
                ? ", UpdatedAtUtc = UTC_TIMESTAMP()"
                : string.Empty;
            // The WHERE matches on PadreID across the whole Productos table, not just the family
            // list; Id <> @NewParentId stops the new parent from being linked to itself.
            var sql = "UPDATE Productos SET PadreID = @NewParentId" + extra +
                      " WHERE PadreID = @OldParentId AND Id <> @NewParentId;";
            return await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new { OldParentId = oldParentId, NewParentId = newParentId },
                transaction: transaction,
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Asegura que el padre canonico se muestre con el total de la familia.
        /// Devuelve true solo si el Cantidad del padre cambio.
        /// </summary>
        private async Task<bool> RecalculateCanonicalParentQuantityAsync(
            DbConnection connection,
            DbTransaction transaction,
            ProductoVariantNormalizationRow parent,
            IReadOnlyCollection<ProductoVariantNormalizationRow> rows,
            System.Threading.CancellationToken cancellationToken)
        {
            // Only direct children are summed, e.g. children holding 2, 3 and 5 give 10;
            // grandchildren are not included.
            var total = rows
                .Where(row => row.PadreID == parent.Id)
                .Sum(row => row.Cantidad);

            // An exact match skips the write and the caller counts no change.
            if (parent.Cantidad == total)
                return false;

            // The SQLite statement rounds the total to 7 decimals and has no UpdatedAtUtc clause;
            // the other engine may stamp it when the cloud sync flag is on.
            var sql = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "UPDATE Productos SET Cantidad = ROUND(@Tot,7) WHERE Id = @Id"
                : "UPDATE Productos SET Cantidad = @Tot" +
                  (IsTiendaNubeCloudSyncEnabled ? ", UpdatedAtUtc = UTC_TIMESTAMP()" : string.Empty) +
                  " WHERE Id = @Id";
            await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new { Tot = total, Id = parent.Id },
                transaction: transaction,
                cancellationToken: cancellationToken));
            // Keeps the in-memory parent equal to what was written.
            parent.Cantidad = total;
            return true;
        }

        /// <summary>
        /// Builds a pending record that copies the focus row's branch data, with text fields
        /// trimmed and null turned into an empty string, and lists every distinct family Id in
        /// ascending order.
        /// </summary>
        private static ProductoVariantFamilyPendingIssue BuildPendingVariantIssue(
            IReadOnlyCollection<ProductoVariantNormalizationRow> family,
            ProductoVariantNormalizationRow focus,
            string reason)
        {
            var issue = new ProductoVariantFamilyPendingIssue
            {
                SucursalId = focus.SucursalId,
                NumeroSucursal = focus.NumeroSucursal,
                Articulo = focus.Articulo?.Trim() ?? string.Empty,
                Marca = focus.Marca?.Trim() ?? string.Empty,
                CodigoBarra = focus.CodigoBarra?.Trim() ?? string.Empty,
                Categoria = focus.Categoria?.Trim() ?? string.Empty,
                Reason = reason,
            };

            foreach (var id in family.Select(p => p.Id).Distinct().OrderBy(id => id))
                issue.ProductoIds.Add(id);

            return issue;
        }

        /// <summary>
        /// Sincronizacion hacia Tienda Nube solo para la instalacion cloud con MySQL.
        /// </summary>
        private bool IsTiendaNubeCloudSyncEnabled => _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
            && DbConfigHelper.IsCloudMode
            && PlanGatingHelper.PlanPermiteIntegracionTiendaNube();

        /// <summary>
        /// Reports whether a table with this name exists in the connection's current schema,
        /// counting INFORMATION_SCHEMA rows; the optional transaction lets it run inside one
        /// already open.
        /// </summary>
        private static async Task<bool> MySqlTableExistsAsync(
            MySqlConnection connection,
            string tableName,
            System.Threading.CancellationToken cancellationToken,
            DbTransaction? transaction = null)
        {
            const string sql = @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES
                                 WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table";
            var count = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                sql,
                new { table = tableName },
                transaction,
                cancellationToken: cancellationToken));
            // Any count above zero means the table exists.
            return count > 0;
        }
    }
}
