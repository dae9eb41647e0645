/*
 * Accumulates sale rows into running count, sale-total and cost sums: one overall sum plus
 * groupings by period, weekday, hour, seller and client, with date parts taken in Argentina local
 * time. Callers feed rows through Add, then call Complete to read a summary; Complete clears
 * nothing, so later rows add to the same sums.
 */
using sistemaStock.Models;

namespace sistemaStock.Helpers;

internal sealed class VentasAnalyticsAccumulator
{
    private readonly bool byMonth;
    private readonly Bucket total = new();
    private readonly Dictionary<DateTime, Bucket> periods = [];
    private readonly Dictionary<DayOfWeek, Bucket> days = [];
    private readonly Dictionary<int, Bucket> hours = [];
    private readonly Dictionary<string, Bucket> sellers = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by id and trimmed name together, so two clients with the same name but different ids
    /// stay separate entries in Clientes.
    /// </summary>
    private readonly Dictionary<(int? Id, string Name), Bucket> clients = [];
    public VentasAnalyticsAccumulator(bool byMonth) { this.byMonth = byMonth; }
    /// <summary>
    /// Creates the bucket on a key's first row, so every stored bucket has a count of at least one.
    /// </summary>
    private static void Add<TKey>(Dictionary<TKey, Bucket> buckets, TKey key, VentaAnalyticsRow row) where TKey : notnull
    { if (!buckets.TryGetValue(key, out var b)) buckets[key] = b = new(); b.Add(row); }
    public void Add(VentaAnalyticsRow row)
    {
        total.Add(row);
        var ar = ArgentinaTimeHelper.ToArgentinaTime(row.FechaHora);
        // A sale on the 15th at 14:30 goes to the 1st of that month when byMonth is set, otherwise
        // to that day at midnight.
        Add(periods, byMonth ? new DateTime(ar.Year, ar.Month, 1) : ar.Date, row);
        Add(days, ar.DayOfWeek, row);
        Add(hours, ar.Hour, row);
        Add(sellers, string.IsNullOrWhiteSpace(row.VendedorNombre) ? "Sin vendedor" : row.VendedorNombre.Trim(), row);
        Add(clients, (row.ClienteId, string.IsNullOrWhiteSpace(row.ClienteNombre) ? "Consumidor final" : row.ClienteNombre.Trim()), row);
    }
    public VentasAnalyticsResumen Complete() => new()
    {
        Cantidad = total.Cantidad, TotalArs = total.Total, CostoArs = total.Costo,
        Tendencia = periods.OrderBy(p => p.Key).Select(p => (p.Key, p.Value.Total, p.Value.Costo, p.Value.Cantidad)).ToArray(),
        Dias = days.Select(p => (p.Key, p.Value.Total, p.Value.Cantidad)).ToArray(),
        Horas = hours.OrderBy(p => p.Key).Select(p => (p.Key, p.Value.Total, p.Value.Cantidad)).ToArray(),
        Vendedores = sellers.OrderByDescending(p => p.Value.Total).Select(p => (p.Key, p.Value.Total, p.Value.Cantidad)).ToArray(),
        Clientes = clients.OrderByDescending(p => p.Value.Total).Select(p => (p.Key.Name, p.Value.Total, p.Value.Cantidad)).ToArray(),
    };
    private sealed class Bucket
    {
        public int Cantidad;
        public decimal Total;
        public decimal Costo;
        public void Add(VentaAnalyticsRow row) { Cantidad++; Total += row.TotalArs; Costo += row.CostoArs; }
    }
}
