/*
 * Undoes one Excel import batch recorded in an ImportUndoLedger, either as a preview that writes
 * nothing or for real. RunAsync first tries to delete the products the import created, children
 * before parents, and then reverts the products it modified, column by column and stock by
 * difference, each product in its own transaction. Values read from Productos pass through ToRow
 * and Normalize, so ledger snapshots and current rows compare as decimal, long or string. Entries
 * are marked undone only when applying, and the ledger's FinalizePending flag makes the closing
 * step (parent stock recalculation, Tienda Nube sync queue, log) run at the end of this pass or a
 * later one.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Dapper;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

/// <summary>
/// Deshace UN lote de importación de Excel sobre el catálogo. Borra los productos que la
/// importación creó si siguen como quedaron, y en los que modificó vuelve cada columna a su
/// valor anterior solo si nadie la cambió después; el stock se corrige por diferencia.
/// </summary>
public sealed class ImportUndoService
{
    /// <summary>
    /// Maximum ids per SELECT in ReadRowsAsync, which bounds the IN list Dapper expands; 1000 ids
    /// are read as 400, 400 and 200, each batch in its own transaction.
    /// </summary>
    private const int ReadChunk = 400;

    // Movimientos que impiden borrar un producto creado por la importación.
    private static readonly string[] ReferencingTables =
    [
        "VentaItems",
        "RemitoItems",
        "NotaItems",
        "CajaMovimientoItems",
        "TransferenciaSucursalItems",
    ];

    /// <summary>
    /// Columnas que la importación escribe, separadas por tipo para normalizar su lectura.
    /// </summary>
    internal static readonly string[] TextColumns =
    [
        "Articulo", "Marca", "CodigoBarra", "Categoria", "Dato", "UnidadMedida",
        "Talle", "Color", "VarianteAtributo1Nombre", "VarianteAtributo2Nombre",
        "ImagenPath", "ImagenUrl", "ImagenKey",
    ];

    /// <summary>
    /// Read as decimal and compared after rounding to four places; Cantidad is in this list but is
    /// never restored as a column, only adjusted by difference.
    /// </summary>
    internal static readonly string[] DecimalColumns =
    [
        "Cantidad", "StockMinimo", "ToleranciaPeso", "AlicuotaIva", "IvaGestionPorcentaje", "Precio",
        "PrecioUnitario", "PrecioVenta", "PrecioVenta2", "PrecioVenta3", "PrecioVenta4", "PrecioVenta5",
    ];

    /// <summary>
    /// Normalized to long; a bool value, as VentaPorPeso may be, becomes 1 or 0.
    /// </summary>
    internal static readonly string[] IntColumns =
    [
        "VentaPorPeso", "ProveedorPredeterminadoID", "PadreID",
    ];

    /// <summary>
    /// Fixed list of every column that SelectSql reads, ToRow keeps, SameAs compares and
    /// RevertChangedAsync may restore; these names are spliced into SQL text as they stand.
    /// </summary>
    internal static readonly string[] AllColumns =
        [.. TextColumns, .. DecimalColumns, .. IntColumns];

    /// <summary>A texto visible, para los avisos de conflicto.</summary>
    private static readonly Dictionary<string, string> FieldNames = new(StringComparer.Ordinal)
    {
        ["Articulo"] = "nombre",
        ["Marca"] = "marca",
        ["CodigoBarra"] = "código",
        ["Categoria"] = "categoría",
        ["Dato"] = "detalle",
        ["UnidadMedida"] = "unidad",
        ["Talle"] = "talle",
        ["Color"] = "color",
        ["VarianteAtributo1Nombre"] = "variante",
        ["VarianteAtributo2Nombre"] = "variante",
        ["ImagenPath"] = "foto",
        ["ImagenUrl"] = "foto",
        ["ImagenKey"] = "foto",
        ["StockMinimo"] = "stock mínimo",
        ["ToleranciaPeso"] = "tolerancia",
        ["AlicuotaIva"] = "IVA",
        ["IvaGestionPorcentaje"] = "IVA",
        ["Precio"] = "costo",
        ["PrecioUnitario"] = "costo unitario",
        ["PrecioVenta"] = "precio",
        ["PrecioVenta2"] = "precio de lista 2",
        ["PrecioVenta3"] = "precio de lista 3",
        ["PrecioVenta4"] = "precio de lista 4",
        ["PrecioVenta5"] = "precio de lista 5",
        ["VentaPorPeso"] = "venta por peso",
        ["ProveedorPredeterminadoID"] = "proveedor",
        ["PadreID"] = "familia",
    };

    private readonly IDatabaseHelper _db;

    public ImportUndoService(IDatabaseHelper db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    private static string SelectSql(bool mysql, bool single, bool forUpdate)
    {
        var columns = string.Join(", ", AllColumns.Select(c =>
            c == "Cantidad" && !mysql ? "CAST(Cantidad AS REAL) AS Cantidad" : c));
        return $"SELECT Id, {columns} FROM Productos WHERE Id {(single ? "= @Id" : "IN @Ids")}{(forUpdate && mysql ? " FOR UPDATE" : string.Empty)}";
    }

    /// <summary>
    /// Lleva cada valor a un tipo estable entre motores (decimal, long o texto), para que
    /// una comparación no falle por la forma en que cada proveedor devuelve el dato.
    /// </summary>
    internal static object? Normalize(string column, object? value)
    {
        // Null and DBNull both become null, so a value missing from a snapshot and a NULL column
        // compare equal.
        if (value is null or DBNull) return null;

        if (Array.IndexOf(DecimalColumns, column) >= 0)
        {
            // Rounding to four decimals makes 12.50001 and 12.5 both 12.5000, and Equals on boxed
            // decimals compares by value, not by scale.
            return decimal.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), 4);
        }

        if (Array.IndexOf(IntColumns, column) >= 0)
        {
            // Stored as long so that a value returned as int, long or bool compares equal under
            // object Equals; true becomes 1L.
            return value is bool flag
                ? (flag ? 1L : 0L)
                : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        // Anything else, including a number held in a text column, becomes its invariant-culture
        // string.
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static Dictionary<string, object?> ToRow(object raw)
    {
        // Dapper's untyped rows can be read as IDictionary<string, object>.
        var values = (IDictionary<string, object>)raw;
        var row = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var column in AllColumns)
        {
            // Key lookup ignores case; a column absent from the row yields the default pair, whose
            // null value Normalize keeps as null.
            var value = values.FirstOrDefault(kv => string.Equals(kv.Key, column, StringComparison.OrdinalIgnoreCase)).Value;
            row[column] = Normalize(column, value);
        }

        return row;
    }

    /// <summary>
    /// Finds the Id key case-insensitively; a row without it makes First throw.
    /// </summary>
    private static int RowId(object raw) =>
        Convert.ToInt32(
            ((IDictionary<string, object>)raw).First(kv => string.Equals(kv.Key, "Id", StringComparison.OrdinalIgnoreCase)).Value,
            CultureInfo.InvariantCulture);

    /// <summary>
    /// The engine is told apart by the connection's type name; any connection whose type name lacks
    /// "MySql" gets SQLite syntax throughout.
    /// </summary>
    private static bool IsMySql(DbConnection connection) =>
        connection.GetType().Name.Contains("MySql", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lee las columnas de la importación de los productos indicados, en tandas y
    /// normalizadas con <see cref="Normalize"/>.
    /// </summary>
    public async Task<Dictionary<int, IReadOnlyDictionary<string, object?>>> ReadRowsAsync(
        IEnumerable<int> productIds,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<int, IReadOnlyDictionary<string, object?>>();
        // Non-positive and repeated ids are dropped, so an empty or all-nonpositive input returns
        // an empty dictionary without querying.
        var ids = productIds.Where(id => id > 0).Distinct().ToArray();

        for (var i = 0; i < ids.Length; i += ReadChunk)
        {
            var chunk = ids.Skip(i).Take(ReadChunk).ToArray();

            // Each chunk is read in its own transaction, and the rows are materialized with ToList
            // inside the callback.
            foreach (var raw in await _db.RunInTransactionAsync(async (connection, transaction) =>
            {
                var mysql = IsMySql(connection);
                return (await connection.QueryAsync(new CommandDefinition(
                    SelectSql(mysql, single: false, forUpdate: false),
                    new { Ids = chunk },
                    transaction: transaction,
                    cancellationToken: cancellationToken))).ToList();
            }, cancellationToken))
            {
                // Keyed by Id; ids that no longer exist are simply absent from the result.
                result[RowId(raw)] = ToRow(raw);
            }
        }

        return result;
    }

    /// <summary>
    /// El producto, su familia (el padre o él mismo) con todas sus variantes y los
    /// productos con el mismo código de barras, leídos en una sola transacción.
    /// </summary>
    public async Task<List<int>> RelatedIdsAsync(int productId, CancellationToken cancellationToken = default)
    {
        return await _db.RunInTransactionAsync(async (connection, transaction) =>
        {
            // A missing product yields the default tuple (null, null), so its family falls back to
            // the product itself.
            var self = await connection.QueryFirstOrDefaultAsync<(string? CodigoBarra, int? PadreID)>(new CommandDefinition(
                "SELECT CodigoBarra, PadreID FROM Productos WHERE Id = @Id",
                new { Id = productId }, transaction: transaction, cancellationToken: cancellationToken));
            // Example: product 8 with PadreID 3 gives family 3, which pulls in 3 and every product
            // whose PadreID is 3; with no positive PadreID the product is its own family root.
            var family = self.PadreID is > 0 ? self.PadreID.Value : productId;

            // The barcode clause is added only for a non-blank code, so a blank code matches
            // nothing extra.
            var sql = "SELECT Id FROM Productos WHERE Id = @Id OR Id = @Family OR PadreID = @Family"
                + (string.IsNullOrWhiteSpace(self.CodigoBarra) ? string.Empty : " OR CodigoBarra = @Code");
            var ids = (await connection.QueryAsync<int>(new CommandDefinition(
                sql,
                new { Id = productId, Family = family, Code = self.CodigoBarra?.Trim() },
                transaction: transaction, cancellationToken: cancellationToken))).ToList();
            // Keeps the product itself in the list even when it no longer exists.
            if (!ids.Contains(productId)) ids.Add(productId);
            return ids;
        }, cancellationToken);
    }

    /// <summary>
    /// Same run with apply false: no row is written and no entry is marked, but the report counts
    /// what would be deleted or restored.
    /// </summary>
    public Task<ImportUndoReport> PreviewAsync(ImportUndoLedger ledger, CancellationToken cancellationToken = default)
        => RunAsync(ledger, apply: false, cancellationToken);

    public Task<ImportUndoReport> UndoAsync(ImportUndoLedger ledger, CancellationToken cancellationToken = default)
        => RunAsync(ledger, apply: true, cancellationToken);

    private async Task<ImportUndoReport> RunAsync(
        ImportUndoLedger ledger,
        bool apply,
        CancellationToken cancellationToken)
    {
        var report = new ImportUndoReport { Applied = apply };
        var entries = ledger.Entries;
        // Only entries not yet undone are processed; entries undone in earlier passes still count
        // below for parents and GoingAway.
        var pending = entries.Where(e => !e.Undone).ToList();

        // Los padres de cualquier producto del lote, antes o después de importar: su stock
        // se recalcula al terminar.
        var parents = new HashSet<int>();
        // Both snapshots are scanned, so a product that changed family gets its old and new
        // parents recalculated; the long pattern matches how Normalize stores int columns.
        foreach (var entry in entries)
        {
            foreach (var state in new[] { entry.Before, entry.After })
            {
                if (state?.GetValueOrDefault("PadreID") is long parentId && parentId > 0)
                {
                    parents.Add((int)parentId);
                }
            }
        }
        // GoingAway starts with created products deleted in earlier passes and grows as deletions
        // succeed (or would, in preview), so a parent can treat its removed children as gone.
        var context = new RunContext
        {
            Apply = apply,
            GoingAway = new HashSet<int>(entries
                .Where(e => e.Created && e.Undone)
                .Select(e => e.ProductoId)),
            FamilyParents = parents,
        };

        // Hijo antes que padre: la columna "familia" tiene restricción de clave foránea.
        var toDelete = pending
            .Where(e => e.Created)
            .OrderByDescending(e => e.After?.GetValueOrDefault("PadreID") is long parentId && parentId > 0)
            .ToList();

        // OrderByDescending on a bool puts entries that have a parent first, and the sort is
        // stable, so the others keep ledger order.
        foreach (var entry in toDelete)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string? problem;
            try
            {
                // A non-null string is the reason the product is kept; null means deleted, or
                // deletable in preview.
                problem = await DeleteCreatedAsync(entry, context, cancellationToken);
            }
            catch (DatabaseOutcomeUnknownException)
            {
                // El borrado pudo haberse hecho o no: se da por cerrado y se avisa para
                // revisarlo a mano.
                MarkUndone(ledger, entry, apply);
                // When applying, the unknown outcome still marks the entry undone so later passes
                // skip it; it is neither counted as deleted nor added to GoingAway.
                report.Kept.Add($"«{entry.Articulo}»: no se pudo confirmar si se borró; revisalo en Stock.");
                continue;
            }

            if (problem is not null)
            {
                // A kept entry stays pending in the ledger, so a later undo pass tries it again.
                report.Kept.Add($"«{entry.Articulo}»: {problem}.");
                continue;
            }

            MarkUndone(ledger, entry, apply);
            // Recorded even in preview, so a parent processed later sees this child as gone.
            context.GoingAway.Add(entry.ProductoId);
            report.Deleted++;
        }

        var restored = new List<int>();
        // Modified entries run after all deletions, so GoingAway is complete when deciding whether
        // a parent's stock is touched.
        foreach (var entry in pending.Where(e => !e.Created))
        {
            cancellationToken.ThrowIfCancellationRequested();

            (bool Changed, List<string> Conflicts, string? Kept) outcome;
            try
            {
                // Changed tells whether anything was (or would be) written, Conflicts holds the
                // readable names of columns left alone, and Kept is a reason nothing was done.
                outcome = await RevertChangedAsync(entry, context, cancellationToken);
            }
            catch (DatabaseOutcomeUnknownException)
            {
                // Igual que al borrar: no se sabe si la restauración quedó escrita.
                MarkUndone(ledger, entry, apply);
                report.Kept.Add($"«{entry.Articulo}»: no se pudo confirmar si se restauró; revisalo en Stock.");
                continue;
            }

            if (outcome.Kept is not null)
            {
                report.Kept.Add($"«{entry.Articulo}»: {outcome.Kept}.");
                continue;
            }

            if (outcome.Conflicts.Count > 0)
            {
                // Conflicts don't stop the entry: the columns that still match the import are
                // restored and the entry is marked undone; Distinct collapses names shared by
                // several columns, such as foto.
                report.Kept.Add(
                    $"«{entry.Articulo}»: no se restauró {string.Join(", ", outcome.Conflicts.Distinct())} porque cambió después de importar.");
            }

            // Only products with a written change are counted and queued for sync at the end.
            if (outcome.Changed)
            {
                report.Restored++;
                restored.Add(entry.ProductoId);
            }

            // An entry with no change at all is also closed here.
            MarkUndone(ledger, entry, apply);
        }

        // Al aplicar, también el cierre de una pasada anterior que quedó sin terminar
        // (FinalizePending): stock de los padres, sincronización y registro.
        if (apply && ledger.FinalizePending)
        {
            // Restored products plus every parent whose stock was recalculated form the sync
            // batch.
            var refreshed = new List<int>(restored);
            // Parents deleted in this or an earlier pass are skipped; a parent left without
            // variants returns false and is neither updated nor synced.
            foreach (var parentId in parents.Where(p => !context.GoingAway.Contains(p)))
                if (await RecalculateParentAsync(parentId, cancellationToken)) refreshed.Add(parentId);

            if (refreshed.Count > 0)
            {
                await _db.QueueTiendaNubeSyncBatchAsync(refreshed.Distinct().ToList(), "upsert", cancellationToken);
            }

            // Cleared only after recalculation and queueing finish, so an exception above leaves
            // the flag set and the closing step runs again next time.
            ledger.FinalizePending = false;

            // Logged as PARCIAL when any product was kept, OK otherwise.
            Helpers.AppLog.Info("Stock", "DeshacerImportacion",
                "Se deshizo una importación de Excel por producto.",
                report.Kept.Count == 0 ? "OK" : "PARCIAL", extra: new Dictionary<string, string>
                {
                    ["Borrados"] = report.Deleted.ToString(CultureInfo.InvariantCulture),
                    ["Restaurados"] = report.Restored.ToString(CultureInfo.InvariantCulture),
                    ["NoDeshechos"] = report.Kept.Count.ToString(CultureInfo.InvariantCulture),
                    ["Archivo"] = ledger.FileName,
                });
        }

        return report;
    }

    private static void MarkUndone(ImportUndoLedger ledger, ImportUndoEntry entry, bool apply)
    {
        // Preview leaves the ledger untouched.
        if (!apply) return;

        entry.Undone = true;
        // Set with every undone entry so the closing step runs at the end of this pass or, if it
        // is interrupted, on a later one.
        ledger.FinalizePending = true;
    }

    private async Task<bool> IsInOpenCartAsync(int productId, CancellationToken cancellationToken)
    {
        try
        {
            // An InvalidOperationException from this helper is taken to mean the product is in an
            // open cart; other exceptions propagate.
            await DatabaseHelper.EnsureProductsNotInOpenCartsAsync(_db, new[] { productId }, cancellationToken);
            return false;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Baja del producto solo si sigue siendo igual a como la importación lo dejó, no tiene
    /// movimientos, no está vinculado con Tienda Nube y no le quedan variantes; si no, se lo
    /// deja en paz.
    ///
    /// null si se borró (o se borraría, en la vista previa).
    /// </summary>
    private async Task<string?> DeleteCreatedAsync(
        ImportUndoEntry entry,
        RunContext context,
        CancellationToken cancellationToken)
    {
        // Without the post-import snapshot there is nothing to compare against, so the product is
        // kept.
        if (entry.After is null) return "no se pudo leer cómo quedó al importar";

        // Checked in its own call, before the delete transaction opens.
        if (await IsInOpenCartAsync(entry.ProductoId, cancellationToken)) return "está cargado en una venta abierta";

        return await _db.RunInTransactionAsync(async (connection, transaction) =>
        {
            var mysql = IsMySql(connection);
            // When applying, FOR UPDATE on MySQL locks the row until the delete commits; in
            // preview nothing is locked.
            object? raw = await connection.QueryFirstOrDefaultAsync(new CommandDefinition(
                SelectSql(mysql, single: true, forUpdate: context.Apply),
                new { Id = entry.ProductoId },
                transaction: transaction,
                cancellationToken: cancellationToken));
            if (raw is null) return "ya no existe";

            // Solo se consultan las tablas de movimientos que existen en esta base.
            context.Tables ??= await ExistingTablesAsync(connection, transaction, cancellationToken);
            // A single row in any movement table blocks the delete; the counts run in the same
            // transaction as the delete.
            if (await IsReferencedAsync(
                connection, transaction, context.Tables, entry.ProductoId, cancellationToken))
            {
                return "tiene ventas, remitos u otros movimientos";
            }

            // The Tienda Nube link is looked up only when its map table exists in this database.
            var linkedToTiendaNube = context.Tables.Contains("TiendaNubeProductMap");
            if (linkedToTiendaNube)
            {
                linkedToTiendaNube = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM TiendaNubeProductMap WHERE LocalProductId = @Id",
                    new { Id = entry.ProductoId },
                    transaction: transaction,
                    cancellationToken: cancellationToken)) > 0;
            }

            if (linkedToTiendaNube)
            {
                return "está vinculado con Tienda Nube";
            }

            var childIds = (await connection.QueryAsync<int>(new CommandDefinition(
                "SELECT Id FROM Productos WHERE PadreID = @Id",
                new { Id = entry.ProductoId },
                transaction: transaction,
                cancellationToken: cancellationToken))).ToList();
            // A child that is not going away still points at this row through PadreID, so the
            // parent is kept.
            if (childIds.Any(id => !context.GoingAway.Contains(id)))
                return "tiene variantes que no se pueden borrar";

            // El stock de un padre sale de sus variantes, así que no cuenta como modificación.
            var ignoreStock = childIds.Count > 0 || context.FamilyParents.Contains(entry.ProductoId);
            // Every import column must equal the post-import snapshot, Cantidad excepted for
            // parents. Example: a price edited from 100 to 120 after the import fails the check
            // and the product stays.
            if (!SameAs(ToRow(raw), entry.After, ignoreStock))
                return "se modificó después de importar";

            // Preview stops here with the answer only.
            if (!context.Apply) return null;
            await connection.ExecuteAsync(new CommandDefinition(
                "DELETE FROM Productos WHERE Id = @Id",
                new { Id = entry.ProductoId },
                transaction: transaction,
                cancellationToken: cancellationToken));
            return null;
        }, cancellationToken);
    }

    private static async Task<HashSet<string>> ExistingTablesAsync(
        DbConnection connection,
        DbTransaction transaction,
        CancellationToken cancellationToken)
    {
        // On MySQL, the tables of the current schema; otherwise, the tables listed in
        // sqlite_master.
        var sql = IsMySql(connection)
            ? "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()"
            : "SELECT name FROM sqlite_master WHERE type = 'table'";

        var names = await connection.QueryAsync<string>(new CommandDefinition(
            sql,
            transaction: transaction,
            cancellationToken: cancellationToken));
        // Case-insensitive, so table names match regardless of how the engine reports their case.
        return new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
    }

    private static async Task<bool> IsReferencedAsync(
        DbConnection connection,
        DbTransaction transaction,
        HashSet<string> tables,
        int productId,
        CancellationToken cancellationToken)
    {
        // Names come from the fixed ReferencingTables list; missing tables are skipped and the
        // first positive count ends the search.
        foreach (var table in ReferencingTables)
        {
            if (!tables.Contains(table)) continue;

            var references = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                $"SELECT COUNT(*) FROM {table} WHERE ProductoId = @Id",
                new { Id = productId },
                transaction: transaction,
                cancellationToken: cancellationToken));
            if (references > 0) return true;
        }

        return false;
    }

    /// <summary>
    /// Compares normalized values column by column; a column absent from either dictionary reads as
    /// null.
    /// </summary>
    private static bool SameAs(
        IReadOnlyDictionary<string, object?> current,
        IReadOnlyDictionary<string, object?> expected,
        bool ignoreStock)
    {
        foreach (var column in AllColumns.Where(c => !ignoreStock || c != "Cantidad"))
        {
            // Object Equals works because both sides went through Normalize: decimals compare by
            // value, int columns as long, and text ordinally with case.
            if (!Equals(current.GetValueOrDefault(column), expected.GetValueOrDefault(column)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Vuelve las columnas de la importación a lo guardado y descuenta exactamente el
    /// delta de stock con un UPDATE relativo — no con un SET absoluto.
    ///
    /// Una columna solo se restaura si todavía tiene el valor que dejó la importación; si
    /// cambió después, se informa como conflicto. El stock se descuenta por diferencia, así
    /// que las ventas o ingresos hechos después de importar se conservan. Un padre con
    /// variantes que siguen no se toca en el stock.
    /// </summary>
    private async Task<(bool Changed, List<string> Conflicts, string? Kept)> RevertChangedAsync(
        ImportUndoEntry entry,
        RunContext context,
        CancellationToken cancellationToken)
    {
        var conflicts = new List<string>();
        // Both snapshots are needed: one shows what the import changed, the other what to put
        // back.
        if (entry.After is null || entry.Before is null) return (false, conflicts, "no se pudo leer cómo quedó al importar");

        var before = entry.Before;
        var after = entry.After;
        // Only the columns the import actually changed are candidates for restoring.
        var changedColumns = AllColumns
            .Where(c => !Equals(before.GetValueOrDefault(c), after.GetValueOrDefault(c)))
            .ToArray();
        // Nothing to undo when no column changed and there is no summed stock, or it is zero;
        // RunAsync then closes the entry without opening a transaction.
        if (changedColumns.Length == 0 && !(entry.HasSummedStock && entry.SummedStock != 0)) return (false, conflicts, null);

        if (await IsInOpenCartAsync(entry.ProductoId, cancellationToken)) return (false, conflicts, "está cargado en una venta abierta");

        return await _db.RunInTransactionAsync(async (connection, transaction) =>
        {
            // The list is shared with the early returns outside the callback, so it is emptied
            // before conflicts are gathered; if the callback runs again, names are not listed
            // twice.
            conflicts.Clear();
            var mysql = IsMySql(connection);
            object? raw = await connection.QueryFirstOrDefaultAsync(new CommandDefinition(
                SelectSql(mysql, single: true, forUpdate: context.Apply),
                new { Id = entry.ProductoId },
                transaction: transaction,
                cancellationToken: cancellationToken));
            // A product deleted since the import is reported as kept, with nothing written.
            if (raw is null) return (Changed: false, Conflicts: conflicts, Kept: (string?)"ya no existe");

            var current = ToRow(raw);

            // El stock de un padre sale de sus variantes: si le quedan variantes que no se
            // borran, su cantidad no se toca.
            var childIds = (await connection.QueryAsync<int>(new CommandDefinition(
                "SELECT Id FROM Productos WHERE PadreID = @Id",
                new { Id = entry.ProductoId },
                transaction: transaction,
                cancellationToken: cancellationToken))).ToList();
            // Stock is left alone only if some child survives this undo; a parent whose children
            // are all going away has its own stock reverted.
            var ignoreStock = childIds.Any(id => !context.GoingAway.Contains(id));

            var applied = new List<(string Column, object? Value)>();
            foreach (var column in changedColumns)
            {
                // Cantidad is never restored as an absolute value; the delta below handles it.
                if (column == "Cantidad") continue;

                // Restores a column only if its current value still equals what the import left;
                // otherwise the later edit wins and the column becomes a conflict. Example: the
                // import set Precio from 100 to 120; a current 120 goes back to 100, a current 130
                // reports costo.
                if (Equals(current.GetValueOrDefault(column), after.GetValueOrDefault(column)))
                {
                    applied.Add((column, before.GetValueOrDefault(column)));
                }
                else
                {
                    // Columns without a readable name fall back to their own name.
                    conflicts.Add(FieldNames.GetValueOrDefault(column, column));
                }
            }

            var stockDelta = 0m;
            if (!ignoreStock)
            {
                // The delta is what the import added: the ledger's summed stock when recorded,
                // else after minus before, with null as 0. Example: before 10, after 15, 3 sold
                // since, current 12; the delta 5 leaves 7.
                stockDelta = entry.HasSummedStock
                    ? entry.SummedStock
                    : ((decimal?)after["Cantidad"]).GetValueOrDefault() - ((decimal?)before["Cantidad"]).GetValueOrDefault();
            }

            // In preview, changed is reported without writing anything.
            var changed = applied.Count > 0 || stockDelta != 0;
            if (context.Apply && changed)
            {
                var parameters = new DynamicParameters();
                parameters.Add("Id", entry.ProductoId, DbType.Int32);

                var assignments = new List<string>();
                // Parameters are numbered v0, v1 and so on, and each assigned column comes from
                // AllColumns.
                for (var i = 0; i < applied.Count; i++)
                {
                    var parameter = "v" + i.ToString(CultureInfo.InvariantCulture);
                    assignments.Add($"{applied[i].Column} = @{parameter}");
                    AddValue(parameters, parameter, applied[i].Column, applied[i].Value);
                }

                if (stockDelta != 0)
                {
                    // The relative update keeps sales and receipts made after the import; on
                    // SQLite the result is cast to REAL and rounded to 7 places.
                    assignments.Add(mysql
                        ? "Cantidad = Cantidad - @StockDelta"
                        : "Cantidad = ROUND(CAST(Cantidad AS REAL) - @StockDelta, 7)");
                    parameters.Add("StockDelta", stockDelta, DbType.Decimal);
                }

                // Example on SQLite with Precio and Marca restored and a delta of 5: UPDATE
                // Productos SET Precio = @v0, Marca = @v1, Cantidad = ROUND(CAST(Cantidad AS REAL)
                // - @StockDelta, 7) WHERE Id = @Id.
                await connection.ExecuteAsync(new CommandDefinition(
                    "UPDATE Productos SET " + string.Join(", ", assignments) + " WHERE Id = @Id",
                    parameters,
                    transaction: transaction,
                    cancellationToken: cancellationToken));
            }

            return (Changed: changed, Conflicts: conflicts, Kept: (string?)null);
        }, cancellationToken);
    }

    /// <summary>
    /// Types each restored value by the list its column belongs to; int columns arrive as long from
    /// Normalize and are narrowed to Int32, while null stays null.
    /// </summary>
    private static void AddValue(DynamicParameters parameters, string name, string column, object? value)
    {
        if (Array.IndexOf(DecimalColumns, column) >= 0)
        {
            parameters.Add(name, value, DbType.Decimal);
        }
        else if (Array.IndexOf(IntColumns, column) >= 0)
        {
            parameters.Add(name, value is null ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture), DbType.Int32);
        }
        else
        {
            parameters.Add(name, value, DbType.String);
        }
    }

    /// <summary>
    /// Le devuelve al padre la suma de sus variantes. false si ya no tiene variantes.
    /// </summary>
    private async Task<bool> RecalculateParentAsync(int parentId, CancellationToken cancellationToken)
    {
        // Runs in the closing step; the parent's stock becomes the sum of its current children, so
        // children holding 2.5 and 3 give the parent 5.5.
        return await _db.RunInTransactionAsync(async (connection, transaction) =>
        {
            var mysql = IsMySql(connection);
            var childCount = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM Productos WHERE PadreID = @Id",
                new { Id = parentId },
                transaction: transaction,
                cancellationToken: cancellationToken));
            // With no children left nothing is written, and false keeps the parent out of the sync
            // batch.
            if (childCount == 0) return false;

            // COALESCE gives 0 if the sum is NULL.
            var stock = await connection.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT COALESCE(CAST(SUM(Cantidad) AS REAL), 0) FROM Productos WHERE PadreID = @Id",
                new { Id = parentId },
                transaction: transaction,
                cancellationToken: cancellationToken));

            // On SQLite the total is rounded to 7 places, matching the relative stock update.
            var sql = mysql
                ? "UPDATE Productos SET Cantidad = @Total WHERE Id = @Id"
                : "UPDATE Productos SET Cantidad = ROUND(@Total, 7) WHERE Id = @Id";
            var parameters = new DynamicParameters();
            parameters.Add("Total", stock, DbType.Decimal);
            parameters.Add("Id", parentId, DbType.Int32);
            await connection.ExecuteAsync(new CommandDefinition(
                sql,
                parameters,
                transaction: transaction,
                cancellationToken: cancellationToken));

            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// State shared across every entry's delete or revert within one RunAsync pass.
    /// </summary>
    private sealed class RunContext
    {
        public bool Apply { get; init; }

        /// <summary>
        /// Names of existing tables, read on the first delete that gets that far and reused for the
        /// rest of the pass.
        /// </summary>
        public HashSet<string>? Tables { get; set; }

        /// <summary>
        /// Ids of created products that were deleted in earlier passes, are deleted in this one, or
        /// would be in preview.
        /// </summary>
        public HashSet<int> GoingAway { get; init; } = new();

        /// <summary>
        /// Every parent found in any entry's before or after snapshot; these products' stock is not
        /// compared when deciding to delete them.
        /// </summary>
        public HashSet<int> FamilyParents { get; init; } = new();
    }
}
