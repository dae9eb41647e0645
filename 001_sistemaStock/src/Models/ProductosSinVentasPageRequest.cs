/*
 * Paging and sort request over a date range; defaults ask for page 1 of 100 rows, sorted by Stock
 * descending.
 */
namespace sistemaStock.Models;

public sealed record ProductosSinVentasPageRequest
{
    public DateTime Desde { get; init; }
    public DateTime Hasta { get; init; }
    public int PageNumber { get; init; } = 1;
    public int PageSize { get; init; } = 100;
    public long? SnapshotId { get; init; }
    public string SortKey { get; init; } = "Stock";
    public bool Descending { get; init; } = true;
}
