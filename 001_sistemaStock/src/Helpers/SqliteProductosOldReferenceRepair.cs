using System;
using sistemaStock.Services;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using Dapper;

namespace sistemaStock.Helpers;

/// <summary>
/// Limpia referencias residuales a Productos_old que puede haber dejado un deploy
/// anterior. La base de datos debe quedar libre de objetos que apunten a él.
/// </summary>
internal static class SqliteProductosOldReferenceRepair
{
    /// <summary>
    /// These are the fixed columns of the rebuilt VentaItems besides Id, VentaId and ProductoId.
    /// Type is the definition used in CREATE TABLE. Default is the literal copied in when the old
    /// table lacks the column, so a missing Talle becomes NULL and a missing Cantidad becomes 0.
    /// </summary>
    private static readonly (string Name, string Type, string Default)[] VentaItemColumns =
    {
        ("SucursalId", "INTEGER NULL", "NULL"),
        ("Articulo", "TEXT NOT NULL", "''"),
        ("CodigoBarra", "TEXT NULL", "NULL"),
        ("Cantidad", "DECIMAL(18,3) NOT NULL", "0"),
        ("Importe", "DECIMAL(18,2) NOT NULL", "0"),
        ("ListaPrecioId", "INTEGER NOT NULL DEFAULT 1", "1"),
        ("PrecioUnitarioVenta", "DECIMAL(18,6) NULL", "NULL"),
        ("CostoUnitarioAlVender", "DECIMAL(18,2) NOT NULL DEFAULT 0", "0"),
        ("AlicuotaIvaAplicada", "DECIMAL(18,2) NOT NULL DEFAULT 0", "0"),
        ("IvaGestionPorcentaje", "DECIMAL(5,2) NULL", "NULL"),
        ("MontoIvaItem", "DECIMAL(18,2) NOT NULL DEFAULT 0", "0"),
        ("VentaPorPeso", "INTEGER NOT NULL DEFAULT 0", "0"),
        ("UnidadMedida", "TEXT NULL", "NULL"),
        ("Talle", "TEXT NULL", "NULL"),
        ("Color", "TEXT NULL", "NULL"),
        ("VarianteAtributo1Nombre", "TEXT NULL", "NULL"),
        ("VarianteAtributo2Nombre", "TEXT NULL", "NULL"),
    };

    /// <summary>
    /// Returns the objects dropped in both passes plus the rebuild details. It throws
    /// InvalidOperationException when a table the rebuild needs is missing or references remain at
    /// the end.
    /// </summary>
    public static async Task<SqliteProductosOldReferenceRepairResult> EnsureClearedAsync(
        DbConnection connection,
        CancellationToken cancellationToken = default)
    {
        var result = new SqliteProductosOldReferenceRepairResult();

        result.DroppedObjects.AddRange(await DropObjectsReferencingProductosOldAsync(connection, cancellationToken));

        if (await VentaItemsReferencesProductosOldAsync(connection, cancellationToken))
        {
            await RebuildVentaItemsWithCurrentProductosForeignKeyAsync(connection, result, cancellationToken);
        }

        // This second pass catches triggers that the rebuild recreated from VentaItems' saved
        // definitions when their text still mentions Productos_old.
        result.DroppedObjects.AddRange(await DropObjectsReferencingProductosOldAsync(connection, cancellationToken));
        await AssertNoSchemaReferencesProductosOldAsync(connection, cancellationToken);

        return result;
    }

    /// <summary>
    /// Returns false when VentaItems doesn't exist. Otherwise it checks the declared foreign keys
    /// first and, if none targets Productos_old, searches the table's stored CREATE text without
    /// regard to case.
    /// </summary>
    private static async Task<bool> VentaItemsReferencesProductosOldAsync(
        DbConnection connection,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, "VentaItems", cancellationToken))
        {
            return false;
        }

        var fkTarget = await connection.QueryFirstOrDefaultAsync<string>(new CommandDefinition(
            "SELECT [table] FROM pragma_foreign_key_list('VentaItems') WHERE [table] = 'Productos_old' LIMIT 1;",
            cancellationToken: cancellationToken));

        if (string.Equals(fkTarget, "Productos_old", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var createSql = await connection.QueryFirstOrDefaultAsync<string>(new CommandDefinition(
            "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = 'VentaItems' LIMIT 1;",
            cancellationToken: cancellationToken));

        return createSql?.Contains("Productos_old", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static async Task RebuildVentaItemsWithCurrentProductosForeignKeyAsync(
        DbConnection connection,
        SqliteProductosOldReferenceRepairResult result,
        CancellationToken cancellationToken)
    {
        // Both tables must exist because the new CREATE TABLE declares foreign keys to Ventas and
        // Productos.
        if (!await TableExistsAsync(connection, "Productos", cancellationToken))
        {
            throw new InvalidOperationException("No se puede reparar VentaItems: la tabla Productos no existe.");
        }

        if (!await TableExistsAsync(connection, "Ventas", cancellationToken))
        {
            throw new InvalidOperationException("No se puede reparar VentaItems: la tabla Ventas no existe.");
        }

        // The current columns, with their declared types and default text, decide which values can
        // be copied and which extra columns are kept.
        var columns = (await connection.QueryAsync<(string Name, string Type, string Default)>(new CommandDefinition(
            "SELECT name AS Name, type AS Type, dflt_value AS [Default] FROM pragma_table_info('VentaItems');",
            cancellationToken: cancellationToken))).ToList();

        var columnNames = columns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var knownNames = new HashSet<string>(new[] { "Id", "VentaId", "ProductoId" }
            .Concat(VentaItemColumns.Select(c => c.Name)), StringComparer.OrdinalIgnoreCase);

        // Uses the old value when the old table has the column, otherwise the fallback literal;
        // for example, SourceColumn("Color", "NULL") gives vi.Color or NULL.
        string SourceColumn(string name, string fallback)
        {
            return columnNames.Contains(name) ? $"vi.{name}" : fallback;
        }

        // Columns outside the known layout are carried over, quoted, with only their declared type
        // and default, so a column Notas TEXT DEFAULT 'x' reappears as "Notas" TEXT DEFAULT 'x'.
        var extraColumns = columns
            .Where(c => !knownNames.Contains(c.Name))
            .ToList();

        // Each fragment ends with a comma and a newline so the foreign key clauses can follow
        // directly in the CREATE TABLE text.
        var createColumns = string.Concat(VentaItemColumns.Select(c =>
            $"                        {c.Name} {c.Type},\n"))
            + string.Concat(extraColumns.Select(c =>
                $"                        {QuoteIdentifier(c.Name)} {(string.IsNullOrWhiteSpace(c.Type) ? string.Empty : c.Type)}"
                + $"{(string.IsNullOrWhiteSpace(c.Default) ? string.Empty : " DEFAULT " + c.Default)},\n"));

        // The insert list, the CREATE layout and the select list come from the same sequences in
        // the same order. Each position therefore lines up: Id, VentaId, ProductoId, the fixed
        // columns, then the extras.
        var insertColumns = string.Join(", ", new[] { "Id", "VentaId", "ProductoId" }
            .Concat(VentaItemColumns.Select(c => c.Name))
            .Concat(extraColumns.Select(c => QuoteIdentifier(c.Name))));

        // Articulo is NOT NULL in the new table, so a null or missing value becomes an empty
        // string through COALESCE.
        var selectColumns = string.Join(",\n                        ", VentaItemColumns
            .Select(c => c.Name == "Articulo"
                ? $"COALESCE({SourceColumn(c.Name, "NULL")}, '')"
                : SourceColumn(c.Name, c.Default))
            .Concat(extraColumns.Select(c => "vi." + QuoteIdentifier(c.Name))));

        var tempTable = "VentaItems_fkfix_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        var quotedTempTable = QuoteIdentifier(tempTable);

        var foreignKeysBefore = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "PRAGMA foreign_keys;", cancellationToken: cancellationToken));
        var legacyAlterBefore = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "PRAGMA legacy_alter_table;", cancellationToken: cancellationToken));

        await connection.ExecuteAsync(new CommandDefinition(
            "PRAGMA foreign_keys=OFF;", cancellationToken: cancellationToken));
        await connection.ExecuteAsync(new CommandDefinition(
            "PRAGMA legacy_alter_table=ON;", cancellationToken: cancellationToken));

        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // Counts items whose ProductoId has no matching Productos row; the insert below copies
            // those as NULL. For example, ProductoId 7 with no Productos row 7 is counted and
            // written as NULL.
            result.OrphanProductoRefs = await connection.ExecuteScalarAsync<long>(new CommandDefinition(@"
                    SELECT COUNT(1)
                    FROM VentaItems vi
                    WHERE vi.ProductoId IS NOT NULL
                      AND NOT EXISTS (SELECT 1 FROM Productos p WHERE p.Id = vi.ProductoId);",
                transaction: transaction,
                cancellationToken: cancellationToken));

            // Indexes and triggers follow the table on rename, so their definitions are kept to be
            // created again on the new VentaItems.
            var dependentObjectsSql = (await connection.QueryAsync<string>(new CommandDefinition(
                "SELECT sql FROM sqlite_master WHERE type IN ('index', 'trigger') AND tbl_name = 'VentaItems' AND sql IS NOT NULL ORDER BY CASE type WHEN 'index' THEN 0 ELSE 1 END;",
                transaction: transaction,
                cancellationToken: cancellationToken))).ToList();

            await connection.ExecuteAsync(new CommandDefinition(
                "ALTER TABLE VentaItems RENAME TO " + quotedTempTable + ";",
                transaction: transaction,
                cancellationToken: cancellationToken));

            await connection.ExecuteAsync(new CommandDefinition(@"
                    CREATE TABLE VentaItems (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        VentaId INT NOT NULL,
                        ProductoId INT,
" + createColumns + @"                        FOREIGN KEY (VentaId) REFERENCES Ventas(Id) ON DELETE CASCADE,
                        FOREIGN KEY (ProductoId) REFERENCES Productos(Id) ON DELETE SET NULL
                    );",
                transaction: transaction,
                cancellationToken: cancellationToken));

            await connection.ExecuteAsync(new CommandDefinition($@"
                    INSERT INTO VentaItems
                        ({insertColumns})
                    SELECT
                        vi.Id,
                        vi.VentaId,
                        CASE
                            WHEN vi.ProductoId IS NULL THEN NULL
                            WHEN EXISTS (SELECT 1 FROM Productos p WHERE p.Id = vi.ProductoId) THEN vi.ProductoId
                            ELSE NULL
                        END,
                        {selectColumns}
                    FROM {quotedTempTable} vi;",
                transaction: transaction,
                cancellationToken: cancellationToken));

            // Dropping the copy also drops the indexes and triggers that moved with it, which
            // frees their names before they are recreated below.
            await connection.ExecuteAsync(new CommandDefinition(
                "DROP TABLE " + quotedTempTable + ";",
                transaction: transaction,
                cancellationToken: cancellationToken));

            // Indexes run before triggers because of the earlier query's ordering. Their saved SQL
            // names VentaItems, so they attach to the new table.
            foreach (var dependentSql in dependentObjectsSql)
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    dependentSql + ";",
                    transaction: transaction,
                    cancellationToken: cancellationToken));
            }

            await transaction.CommitAsync(cancellationToken);

            result.RebuiltVentaItems = true;
            result.TempTable = tempTable;
        }
        catch
        {
            // Rolling back undoes the rename, create, copy and drop together, leaving the original
            // VentaItems in place before the exception propagates.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
        finally
        {
            // Runs on success and on failure, after commit or rollback, so foreign_keys can take
            // effect again outside a transaction.
            await connection.ExecuteAsync(new CommandDefinition(
                "PRAGMA legacy_alter_table=" + (legacyAlterBefore != 0 ? "ON" : "OFF") + ";",
                cancellationToken: cancellationToken));
            await connection.ExecuteAsync(new CommandDefinition(
                "PRAGMA foreign_keys=" + (foreignKeysBefore != 0 ? "ON" : "OFF") + ";",
                cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// Drops only triggers and views. Tables that mention Productos_old are handled by the rebuild
    /// or reported by the final check. Returns the dropped objects, which is empty when none
    /// matched.
    /// </summary>
    private static async Task<List<SqliteSchemaObjectReference>> DropObjectsReferencingProductosOldAsync(
        DbConnection connection,
        CancellationToken cancellationToken)
    {
        var staleObjects = await GetSchemaObjectsReferencingProductosOldAsync(connection, cancellationToken, "trigger", "view");

        foreach (var obj in staleObjects)
        {
            var sql = obj.Type.Equals("trigger", StringComparison.OrdinalIgnoreCase)
                ? "DROP TRIGGER IF EXISTS " + QuoteIdentifier(obj.Name) + ";"
                : "DROP VIEW IF EXISTS " + QuoteIdentifier(obj.Name) + ";";

            await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
        }

        return staleObjects;
    }

    private static async Task AssertNoSchemaReferencesProductosOldAsync(
        DbConnection connection,
        CancellationToken cancellationToken)
    {
        // Unlike the drop pass, this includes tables, so a table that still names Productos_old
        // makes the method throw.
        var remaining = await GetSchemaObjectsReferencingProductosOldAsync(connection, cancellationToken, "table", "trigger", "view");

        // The backup table itself may mention its old name.
        remaining = remaining
            .Where(obj => !obj.Name.Equals("Productos_old", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (remaining.Count == 0)
        {
            return;
        }

        var detail = string.Join(", ", remaining.Select(obj => $"{obj.Type}:{obj.Name}"));
        throw new InvalidOperationException($"La base SQLite conserva referencias de schema a Productos_old: {detail}");
    }

    private static async Task<List<SqliteSchemaObjectReference>> GetSchemaObjectsReferencingProductosOldAsync(
        DbConnection connection,
        CancellationToken cancellationToken,
        params string[] objectTypes)
    {
        // Each type is wrapped in single quotes with embedded quotes doubled, so ("trigger",
        // "view") becomes 'trigger','view'.
        var typeList = string.Join(",", objectTypes.Select(type => "'" + type.Replace("'", "''", StringComparison.Ordinal) + "'"));

        // Matches on the stored CREATE text, so any object whose definition mentions the name is
        // returned.
        return (await connection.QueryAsync<dynamic>(new CommandDefinition(@"
                SELECT type, name
                FROM sqlite_master
                WHERE sql IS NOT NULL
                  AND sql LIKE '%Productos_old%'
                  AND type IN (" + typeList + ");",
            cancellationToken: cancellationToken)))
            .Select(row => new SqliteSchemaObjectReference((string)row.type, (string)row.name))
            .ToList();
    }

    private static async Task<bool> TableExistsAsync(DbConnection connection, string tableName, CancellationToken cancellationToken)
    {
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(1) FROM sqlite_master WHERE type = 'table' AND name = @tableName;",
            new { tableName },
            cancellationToken: cancellationToken)) > 0;
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded double quote, so a"b becomes
    /// "a""b".
    /// </summary>
    private static string QuoteIdentifier(string identifier)
    {
        return "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
