/*
 * Holds a result: a list of type/name records for dropped schema objects, a rebuild flag, an
 * optional temporary table name and an orphan reference count.
 */
using System.Collections.Generic;

namespace sistemaStock.Services;

internal sealed class SqliteProductosOldReferenceRepairResult
{
    public List<SqliteSchemaObjectReference> DroppedObjects { get; } = new();
    public bool RebuiltVentaItems { get; set; }
    public string? TempTable { get; set; }
    public long OrphanProductoRefs { get; set; }
}

internal sealed record SqliteSchemaObjectReference(string Type, string Name);
