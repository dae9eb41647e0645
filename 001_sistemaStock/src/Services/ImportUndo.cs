using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Services;

/// <summary>Un producto que la importación tocó.</summary>
public sealed class ImportUndoEntry
{
    public ImportUndoEntry(int productoId, IReadOnlyDictionary<string, object?>? before)
    {
        ProductoId = productoId;
        Before = before;
    }

    public int ProductoId { get; }

    /// <summary>Estado del producto antes de la importación; <c>null</c> si la importación lo creó.</summary>
    public IReadOnlyDictionary<string, object?>? Before { get; }

    /// <summary>Estado dejado por la importación; se fija al llamar <see cref="ImportUndoLedger.SetAfter"/>.</summary>
    public IReadOnlyDictionary<string, object?>? After { get; internal set; }

    /// <summary>El producto no existía antes: deshacer es borrarlo.</summary>
    public bool Created => Before is null;

    public bool Undone { get; internal set; }

    /// <summary>Unidades que la importación sumó a un producto preexistente.</summary>
    public decimal SummedStock { get; internal set; }

    public bool HasSummedStock { get; internal set; }

    /// <summary>Texto para contar al usuario: el artículo es lo que él reconoce.</summary>
    public string Articulo
        => (After ?? Before)?.GetValueOrDefault("Articulo") as string ?? $"#{ProductoId}";
}

/// <summary>
/// Lo que una importación le dejó a sus productos, hasta que alguien lo deshace o lo confirma.
/// Vive en memoria: al cerrar la app se pierde.
/// </summary>
public sealed class ImportUndoLedger
{
    private readonly Dictionary<int, ImportUndoEntry> _entries = new();
    private readonly List<int> _order = new();

    public ImportUndoLedger(string connectionString, int? userId, DateTime createdAtUtc, string? fileName = null)
    {
        ConnectionString = connectionString ?? string.Empty;
        UserId = userId;
        CreatedAtUtc = createdAtUtc;
        FileName = fileName;
    }

    public string ConnectionString { get; }
    public int? UserId { get; }
    public DateTime CreatedAtUtc { get; }
    public string? FileName { get; }

    /// <summary>
    /// Returns a fresh list in the order products were first added, so callers can iterate while
    /// the ledger is being changed.
    /// </summary>
    public IReadOnlyList<ImportUndoEntry> Entries => _order.Select(id => _entries[id]).ToList();
    public bool IsEmpty => _entries.Count == 0;
    public bool Contains(int productoId) => _entries.ContainsKey(productoId);

    internal void AddExisting(int productoId, IReadOnlyDictionary<string, object?>? before)
    {
        // The first record of a product wins: a later call for the same id neither replaces its
        // before-state nor moves it in the order, so undo restores the state from before the first
        // touch.
        if (productoId <= 0 || _entries.ContainsKey(productoId)) return;
        _entries[productoId] = new ImportUndoEntry(productoId, before);
        _order.Add(productoId);
    }

    internal void AddCreated(int productoId)
    {
        if (productoId <= 0 || _entries.ContainsKey(productoId)) return;
        _entries[productoId] = new ImportUndoEntry(productoId, null);
        _order.Add(productoId);
    }

    internal void AddSummedStock(int productoId, decimal quantity)
    {
        // Stock can only be added for a product already recorded; for any other id the quantity is
        // silently dropped. Repeated calls add up, e.g. 5 then 3 gives 8.
        if (!_entries.TryGetValue(productoId, out var entry)) return;
        entry.SummedStock += quantity;
        entry.HasSummedStock = true;
    }

    public bool FinalizePending { get; internal set; }

    /// <summary>Queda algo por hacer: filas sin deshacer o limpieza pendiente.</summary>
    public bool HasPendingWork => FinalizePending || _entries.Values.Any(e => !e.Undone);

    internal void SetAfter(int productoId, IReadOnlyDictionary<string, object?>? after)
    {
        if (_entries.TryGetValue(productoId, out var entry))
            entry.After = after;
    }
}

public static class ImportUndoStore
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    internal static Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    internal static Func<int?> CurrentUserId { get; set; } = () => App.CurrentUser?.Id;

    private static readonly object Gate = new();
    private static readonly List<ImportUndoLedger> Ledgers = new();

    /// <summary>Se levanta al agregar o al retirar un ledger.</summary>
    public static event Action? Changed;

    public static void Push(ImportUndoLedger ledger)
    {
        // Empty ledgers are never stored, so Latest never offers an undo that has nothing in it.
        if (ledger == null || ledger.IsEmpty) return;
        lock (Gate)
            Ledgers.Add(ledger);
        Changed?.Invoke();
    }

    /// <summary>El ledger de la última importación hecha sobre esa base. Vencidos, de otro usuario
    /// y ya vaciados de trabajo pendiente se descartan aquí, no al agregar.</summary>
    public static ImportUndoLedger? Latest(string connectionString)
    {
        bool pruned;
        ImportUndoLedger? latest;
        // Pruning and the lookup happen under one lock so the ledger returned was current for this
        // user at that moment; Changed is raised only after the lock is released, so handlers that
        // call back into the store cannot deadlock.
        lock (Gate)
        {
            pruned = PruneLocked();
            // The last match is the most recent import, because Push only appends; the connection
            // string is compared exactly and case-sensitively, with null treated as empty.
            latest = Ledgers.LastOrDefault(l =>
                string.Equals(l.ConnectionString, connectionString ?? string.Empty, StringComparison.Ordinal));
        }
        if (pruned)
            Changed?.Invoke();
        return latest;
    }

    public static void Remove(ImportUndoLedger ledger)
    {
        bool removed;
        lock (Gate)
            removed = Ledgers.Remove(ledger);
        if (removed)
            Changed?.Invoke();
    }

    /// <summary>Descarta los ledgers de cualquier otro usuario.</summary>
    public static void OnUserChanged(int? userId)
    {
        bool removed;
        lock (Gate)
            removed = Ledgers.RemoveAll(l => l.UserId != userId) > 0;
        if (removed)
            Changed?.Invoke();
    }

    public static void Clear()
    {
        bool had;
        lock (Gate)
        {
            had = Ledgers.Count > 0;
            Ledgers.Clear();
        }
        if (had)
            Changed?.Invoke();
    }

    /// <returns>Si vació algo.</returns>
    private static bool PruneLocked()
    {
        var now = UtcNow();
        var user = CurrentUserId();
        // A ledger is dropped once it is 24 hours old or more (exactly 24h counts as expired),
        // when it belongs to another user (a null owner only matches a null current user), or when
        // it has no pending work left.
        return Ledgers.RemoveAll(l =>
            now - l.CreatedAtUtc >= MaxAge ||
            l.UserId != user ||
            !l.HasPendingWork) > 0;
    }
}

/// <summary>Lo que un Deshacer de importación efectivamente hizo.</summary>
public sealed class ImportUndoReport
{
    public bool Applied { get; init; }
    public int Deleted { get; set; }
    public int Restored { get; set; }

    /// <summary>Productos que no se tocaron, con porqué.</summary>
    public List<string> Kept { get; } = new();

    public bool NothingToDo => Deleted == 0 && Restored == 0;

    public string Describe()
    {
        var s = new System.Text.StringBuilder();
        var deleteVerb = Applied ? "Se borraron" : "Se van a borrar";
        var restoreVerb = Applied ? "Se restauraron" : "Se van a restaurar";
        if (Deleted > 0) s.AppendLine($"{deleteVerb} {Deleted} producto(s) que creó la importación.");
        if (Restored > 0) s.AppendLine($"{restoreVerb} {Restored} producto(s) que la importación modificó.");
        if (NothingToDo) s.AppendLine(Applied
            ? "No se deshizo ningún cambio."
            : "No queda ningún cambio para deshacer.");
        if (Kept.Count > 0)
        {
            s.AppendLine();
            s.AppendLine(Applied ? "No se pudieron deshacer:" : "No se pueden deshacer:");
            // At most 12 names are listed; with 15 kept, 12 lines are followed by "- y 3 más.".
            foreach (var k in Kept.Take(12)) s.AppendLine("- " + k);
            if (Kept.Count > 12) s.AppendLine($"- y {Kept.Count - 12} más.");
        }
        // Drops the final line break left by AppendLine.
        return s.ToString().TrimEnd();
    }
}
