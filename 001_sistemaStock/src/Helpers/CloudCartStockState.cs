/*
 * Holds one cart's stock reservation on the cloud backend as a map from product id to reserved
 * quantity. Every change is serialised by a per-instance semaphore and sent by SetAsync as a
 * complete target set with an increasing revision. Keys that were held before but are now absent
 * are sent as zero. While anything is reserved, or a request is unconfirmed, the instance keeps a
 * mirror-sensitive operation scope open and is listed in the static live cart ids. The static
 * counter reports whether any cart holds such a scope. Dispose and ReleaseMirrorScope close the
 * scope exactly once.
 */
using System.Globalization;

namespace sistemaStock.Helpers;

internal sealed class CloudCartStockState : IDisposable
{
    /// <summary>
    /// Shared by all instances; incremented when a cart opens its mirror scope and decremented once
    /// when it closes.
    /// </summary>
    private static int activeMirrorScopes;
    private readonly SemaphoreSlim gate = new(1, 1);
    private Dictionary<int, decimal> targets = new();
    private IDisposable? mirrorScope;
    private long revision;
    private bool requestUnconfirmed;

    internal string Id { get; } = Guid.NewGuid().ToString("N");
    internal static bool HasActiveReservations => Volatile.Read(ref activeMirrorScopes) > 0;
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> liveCartIds = new(StringComparer.Ordinal);
    internal static IReadOnlyCollection<string> LiveCartIds => liveCartIds.Keys.ToArray();
    internal static Func<int, string?>? ProductNameResolver { get; set; }
    /// <summary>
    /// Also true after a failed or unanswered request, because the server may have applied it.
    /// </summary>
    internal bool HasPendingRelease => requestUnconfirmed || targets.Count > 0;

    internal static bool Supports(IDatabaseHelper database)
    {
        return CloudOfflineHybridDatabaseHelper.GetRuntime(database)?.Enabled == true;
    }

    internal async Task ConfirmAsync(
        IDatabaseHelper database, Dictionary<int, decimal> expected,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Expected quantities are filtered to positive ids and non-zero amounts and passed
            // through PesoHelper.AjustarAPeso before comparison, so they use the same form as
            // stored targets.
            Dictionary<int, decimal> remote = expected
                .Where(p => p.Key > 0 && p.Value != 0m)
                .ToDictionary(p => p.Key, p => PesoHelper.AjustarAPeso(p.Value));
            if (!SameTargets(targets, remote))
            {
                AppLog.Advertencia("Ventas", "ReservaCarritoReconciliada",
                    "La reserva del carrito no coincidía con el carrito; se ajustó a lo que el carrito necesita antes de cobrar.",
                    "AJUSTADA", entidad: "ReservaCarrito", entidadId: Id,
                    extra: new Dictionary<string, string>
                    {
                        ["Diferencias"] = DescribeDifference(targets, remote),
                        ["Revision"] = revision.ToString(CultureInfo.InvariantCulture)
                    });
                await SetAsync(database, remote, cancellationToken);
                return;
            }

            // Resends the current targets as a copy, because SetAsync adds zero entries to the
            // dictionary it receives and then builds the new targets from it.
            await SetAsync(database, new Dictionary<int, decimal>(targets), cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// True once this cart sent a reservation, so its stock no longer matches the snapshot the
    /// state started from.
    /// </summary>
    internal bool HasSnapshotBeenMutated => Interlocked.Read(ref revision) > 0;

    /// <summary>
    /// Applies stock deltas of the cart (negative takes stock, positive returns it) as new
    /// reservation targets, and returns the stock per product that the server confirmed.
    /// </summary>
    internal async Task<Dictionary<int, decimal>> ApplyAsync(
        IDatabaseHelper database, IEnumerable<(int ProductoId, decimal Delta)> changes,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Starts from the current reservation: with 2 reserved, a delta of -3 requests 5, and
            // a later delta of +7 requests max(0, -5) = 0.
            var requested = new Dictionary<int, decimal>(targets);
            foreach (var (productoId, delta) in changes)
            {
                if (productoId <= 0 || delta == 0m)
                {
                    continue;
                }

                // A reservation never goes below zero: returning more than was taken only frees
                // what this cart holds.
                requested[productoId] = Math.Max(0m,
                    PesoHelper.AjustarAPeso(requested.GetValueOrDefault(productoId) - delta));
            }

            return await SetAsync(database, requested, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    internal async Task ReleaseAsync(IDatabaseHelper database, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // An empty request becomes all-zero targets for every held product, which frees the
            // whole reservation.
            await SetAsync(database, new Dictionary<int, decimal>(), cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<Dictionary<int, decimal>> SetAsync(
        IDatabaseHelper database, Dictionary<int, decimal> requested, CancellationToken cancellationToken)
    {
        // The cart-reservation ownership comes from the hybrid runtime when there is one,
        // otherwise from the current scope, and lasts for this one call.
        using var ownership = new CartReservationOwnershipScope(
            CloudOfflineHybridDatabaseHelper.GetRuntime(database)?.CreateCartReservationOwnership()
            ?? CartReservationOwnershipScope.Current);

        // Toda clave ya reservada participa aunque el carrito la abandone: liberarla se envía como reserva cero.
        foreach (int id in targets.Keys)
        {
            requested.TryAdd(id, 0m);
        }

        if (mirrorScope == null)
        {
            // The mirror scope opens once per holding period and stays open across calls until
            // released or disposed.
            mirrorScope = App.BeginMirrorSensitiveOperation("ReservaCarrito");
            Interlocked.Increment(ref activeMirrorScopes);
        }

        liveCartIds.TryAdd(Id, 0);
        bool previousUnconfirmed = requestUnconfirmed;
        // Set before the call and cleared only on success, so a failure leaves HasPendingRelease
        // true.
        requestUnconfirmed = true;
        Dictionary<int, decimal> result;
        try
        {
            // The revision rises on every attempt, including failed ones, so each request is newer
            // than any earlier one.
            result = await database.SetCartStockTargetsAsync(Id, ++revision, requested, cancellationToken);
            // A reply missing any requested product is treated as a rejected stale or closed
            // request.
            if (requested.Keys.Any(id => !result.ContainsKey(id)))
            {
                throw new InvalidOperationException(
                    "La reserva pertenece a una operación cerrada o a una revisión anterior. No se modificó el carrito.");
            }
        }
        catch (StockInsuficienteException)
        {
            // Restaura la marca previa y libera el estado si ya no quedan reservas.
            requestUnconfirmed = previousUnconfirmed;
            if (targets.Count == 0 && !requestUnconfirmed)
            {
                Dispose();
            }
            throw;
        }
        catch (CartProductDeletedException deleted)
        {
            // Products reported as deleted are dropped from the held targets before the error is
            // rethrown with up to three resolvable names.
            requestUnconfirmed = previousUnconfirmed;
            foreach (int id in deleted.ProductIds)
            {
                targets.Remove(id);
            }

            string names = string.Join(", ",
                deleted.ProductIds.Select(id => ProductNameResolver?.Invoke(id))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct()
                    .Take(3)
                    .Select(name => $"«{name}»"));
            throw new CartProductDeletedException(
                deleted.ProductIds,
                $"{(names.Length > 0 ? names : "Un producto de este carrito")} ya no existe en Stock (fue eliminado). " +
                "Quitalo del carrito para continuar. El resto de la venta no se modificó.");
        }
        catch when (requested.Values.All(v => v == 0m))
        {
            ReleaseMirrorScope();
            throw;
        }

        // Only non-zero quantities stay held; if none remain, Dispose closes the scope and removes
        // the cart from the live list.
        targets = requested
            .Where(p => p.Value != 0m)
            .ToDictionary(p => p.Key, p => p.Value);
        requestUnconfirmed = false;
        if (targets.Count == 0)
        {
            Dispose();
        }

        return result;
    }

    private void ReleaseMirrorScope()
    {
        // Exchange makes sure that only one caller sees the scope, so the counter drops once even
        // when Dispose runs as well.
        IDisposable? scope = Interlocked.Exchange(ref mirrorScope, null);
        if (scope == null)
        {
            return;
        }

        Interlocked.Decrement(ref activeMirrorScopes);
        scope.Dispose();
    }

    public void Dispose()
    {
        IDisposable? scope = Interlocked.Exchange(ref mirrorScope, null);
        liveCartIds.TryRemove(Id, out _);
        if (scope == null)
        {
            return;
        }

        Interlocked.Decrement(ref activeMirrorScopes);
        scope.Dispose();
    }

    private static bool SameTargets(Dictionary<int, decimal> first, Dictionary<int, decimal> second)
    {
        // Equal count plus a matching value for every key of the first map means both maps hold
        // the same entries.
        return first.Count == second.Count && first.All(p => second.TryGetValue(p.Key, out decimal value) && value == p.Value);
    }

    private static string DescribeDifference(Dictionary<int, decimal> reservado, Dictionary<int, decimal> deseado)
    {
        var diffs = new List<string>();
        // Goes through the union of ids in ascending order and stops after 8 differing entries,
        // e.g. "Producto=3 Reservado=2 Carrito=5".
        foreach (int id in reservado.Keys.Concat(deseado.Keys).Distinct().OrderBy(id => id))
        {
            decimal r = reservado.GetValueOrDefault(id);
            decimal d = deseado.GetValueOrDefault(id);
            if (r != d)
            {
                diffs.Add(string.Format(CultureInfo.InvariantCulture, "Producto={0} Reservado={1} Carrito={2}", id, r, d));
                if (diffs.Count >= 8)
                {
                    break;
                }
            }
        }

        return diffs.Count > 0 ? string.Join("; ", diffs) : "Sin diferencias";
    }
}
