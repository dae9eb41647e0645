using System;
using System.Collections.Generic;

namespace sistemaStock.Models;

/// <summary>Pagina leida con LIMIT/OFFSET; Items nunca representa la lista completa.</summary>
public sealed record ListPage<T>(
    IReadOnlyList<T> Items,
    int TotalCount,
    int PageNumber,
    int PageSize,
    long SnapshotId)
{
    /// <summary>
    /// At least one page is always reported, even with no rows; PageSize below 1 is treated as 1,
    /// e.g. 45 rows at 20 per page give 3.
    /// </summary>
    public int PageCount => Math.Max(1,
        (int)Math.Ceiling(TotalCount / (double)Math.Max(1, PageSize)));
}
