/*
 * Batches cart stock changes in memory and writes them to the database after a short quiet window,
 * keeping a per-product effective stock so repeated lookups see the reduced amount. Enqueue checks
 * each delta, adds it to the pending map and restarts a delay timer. When the timer fires, or
 * FlushAsync is called, FlushCoreAsync moves pending deltas to an in-flight map and calls
 * UpdateStocksForCartAsync; a failed write folds the batch back into pending. Shutdown is
 * PrepareForShutdownAsync, which blocks new changes and returns outstanding totals, then
 * CompleteShutdown, which discards all in-memory state. Sync guards the shared static state, and
 * FlushGate lets one write run at a time.
 */
namespace sistemaStock.Helpers;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Services;

/// <summary>
/// Agrupa descuentos de stock durante una ventana corta de venta rápida.
///
/// El inventario confirmado permanece en SQLite hasta que la cola se confirma. El
/// estado efectivo vive en memoria sólo para que una segunda búsqueda no reutilice
/// la misma existencia. Los cambios cercanos se escriben juntos.
/// </summary>
internal static class CartStockReservationBuffer
{
    /// <summary>
    /// Quiet window in milliseconds; each Enqueue restarts it, so scans less than 180 ms apart are
    /// written as one batch.
    /// </summary>
    private const int FlushDelayMs = 180;
    /// <summary>
    /// Longer delay used only to retry after a write failed with a cloud resync exception.
    /// </summary>
    private const int ResyncRetryDelayMs = 2000;
    /// <summary>
    /// Guards the three dictionaries and the fields below; it is a plain lock and is never held
    /// across an await.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Serialises writes so a delayed flush and an explicit flush never send overlapping batches;
    /// PrepareForShutdownAsync also takes it so it reads totals only between writes.
    /// </summary>
    private static readonly SemaphoreSlim FlushGate = new(1, 1);
    private static readonly Dictionary<int, decimal> PendingDeltas = new();
    /// <summary>
    /// Deltas of the batch currently being written, kept apart so shutdown can still count them and
    /// a failed write can merge them back.
    /// </summary>
    private static readonly Dictionary<int, decimal> InFlightDeltas = new();
    /// <summary>
    /// Effective stock after all pending and in-flight deltas; an entry stays while a product has
    /// an outstanding delta and is removed once its writes succeed.
    /// </summary>
    private static readonly Dictionary<int, decimal> EffectiveStocks = new();
    /// <summary>
    /// Token source of the current delayed flush; replacing it is how a newer schedule supersedes
    /// older timers.
    /// </summary>
    private static CancellationTokenSource? _delayCts;
    /// <summary>
    /// Database from the latest Enqueue, used by the delayed flush.
    /// </summary>
    private static IDatabaseHelper? _database;
    private static Exception? _lastFlushError;
    /// <summary>
    /// Set by both shutdown methods; no path in this class clears it, and while set Enqueue throws
    /// and delayed flushes exit.
    /// </summary>
    private static bool _pausedForShutdown;

    /// <summary>
    /// Only SQLCipher connection strings qualify; a null database or any exception while reading
    /// the connection string counts as unsupported.
    /// </summary>
    public static bool IsSupported(IDatabaseHelper database)
    {
        if (database == null)
            return false;

        try
        {
            return SecureSqliteDatabase.IsSqlCipherConnectionString(database.GetConnectionString());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prefers the in-memory effective value; the caller's database stock, rounded with
    /// AjustarAPeso, is used only when no write is outstanding for the product.
    /// </summary>
    public static decimal GetEffectiveStock(int productoId, decimal fallback)
    {
        lock (Sync)
        {
            return EffectiveStocks.TryGetValue(productoId, out var effective)
                ? effective
                : PesoHelper.AjustarAPeso(fallback);
        }
    }

    /// <summary>
    /// Adds delta to the effective stock and returns the result. Example: database stock 5, a first
    /// call with -2 leaves pending -2 and effective 3; a second call with -4 computes -1 and throws
    /// StockInsuficienteException without changing any map.
    /// </summary>
    public static decimal Enqueue(IDatabaseHelper database, int productoId,
        decimal currentStock, decimal delta, string articulo, string marca,
        string talle, string color)
    {
        if (!IsSupported(database))
            throw new InvalidOperationException("El buffer de stock solo está disponible para SQLite local.");

        // Rounding first means a delta that rounds to zero changes nothing and schedules no write.
        delta = PesoHelper.AjustarAPeso(delta);
        if (delta == 0M)
            return GetEffectiveStock(productoId, currentStock);

        decimal roundedEffective;
        lock (Sync)
        {
            if (_pausedForShutdown)
                throw new InvalidOperationException("El stock del carrito se está cerrando.");

            // currentStock is used only when the product has no in-memory entry; later calls build
            // on the effective value, so a stale caller value cannot undo an earlier reservation.
            var currentEffective = EffectiveStocks.TryGetValue(productoId, out var effective)
                ? effective
                : PesoHelper.AjustarAPeso(currentStock);
            roundedEffective = PesoHelper.AjustarAPeso(currentEffective + delta);
            if (roundedEffective < 0)
                throw new StockInsuficienteException(productoId, articulo, marca, talle, color,
                    currentEffective, delta);

            // Opposite deltas cancel: -2 then +2 sums to 0, which is removed so no empty change is
            // written.
            PendingDeltas[productoId] = PesoHelper.AjustarAPeso(
                PendingDeltas.GetValueOrDefault(productoId) + delta);
            if (PendingDeltas[productoId] == 0M)
                PendingDeltas.Remove(productoId);

            // If neither map holds a delta the database already matches, so the entry is dropped
            // and later reads fall back to the caller's value.
            if (PendingDeltas.ContainsKey(productoId) || InFlightDeltas.ContainsKey(productoId))
                EffectiveStocks[productoId] = roundedEffective;
            else
                EffectiveStocks.Remove(productoId);
            _database = database;
            _lastFlushError = null;
            // Restarting the timer on every accepted change makes the flush run FlushDelayMs after
            // the last change, not the first.
            ScheduleFlushLocked();
        }

        return roundedEffective;
    }

    /// <summary>
    /// Cancels the pending timer and writes at once, throwing on failure; an unsupported database
    /// returns without doing anything.
    /// </summary>
    public static async Task FlushAsync(IDatabaseHelper database,
                                        CancellationToken cancellationToken = default)
    {
        if (!IsSupported(database))
            return;

        CancelDelayedFlush();
        await FlushCoreAsync(database, throwOnError: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancela confirmaciones diferidas y devuelve lo pendiente sin permitir que una
    /// nueva reserva lo modifique. Debe usarse antes de una escritura incompatible.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int, decimal>> PrepareForShutdownAsync(
        CancellationToken cancellationToken = default)
    {
        // Setting the flag under Sync before waiting stops any later Enqueue from adding deltas,
        // so the returned totals stay final.
        lock (Sync)
        {
            _pausedForShutdown = true;
            CancelDelayedFlushLocked();
        }

        // Waiting on the gate lets a running write finish, or fail and fold back into pending,
        // before the totals are read.
        await FlushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (Sync)
            {
                // Sums pending and in-flight deltas per product: pending -1 and in-flight -2 for
                // the same product give -3.
                return PendingDeltas.Concat(InFlightDeltas)
                    .GroupBy(pair => pair.Key)
                    .ToDictionary(group => group.Key,
                                  group => PesoHelper.AjustarAPeso(group.Sum(pair => pair.Value)));
            }
        }
        finally
        {
            FlushGate.Release();
        }
    }

    /// <summary>
    /// Limpia el estado en memoria y mantiene la cola pausada.
    /// </summary>
    public static void CompleteShutdown()
    {
        // Clears every map and leaves the pause flag set, so Enqueue keeps throwing afterwards.
        lock (Sync)
        {
            CancelDelayedFlushLocked();
            PendingDeltas.Clear();
            InFlightDeltas.Clear();
            EffectiveStocks.Clear();
            _database = null;
            _lastFlushError = null;
            _pausedForShutdown = true;
        }
    }

    /// <summary>
    /// Must be called holding Sync; cancels any earlier timer and starts a fire-and-forget delay
    /// tied to a new token source.
    /// </summary>
    private static void ScheduleFlushLocked(int delayMs = FlushDelayMs)
    {
        CancelDelayedFlushLocked();
        var owner = _delayCts = new CancellationTokenSource();
        _ = FlushAfterDelayAsync(owner, delayMs);
    }

    /// <summary>
    /// After the delay, the flush runs only if this timer is still current and shutdown has not
    /// begun; a newer schedule or a cancel makes the delay throw OperationCanceledException, which
    /// is swallowed.
    /// </summary>
    private static async Task FlushAfterDelayAsync(CancellationTokenSource owner, int delayMs)
    {
        try
        {
            await Task.Delay(delayMs, owner.Token).ConfigureAwait(false);

            IDatabaseHelper? database;
            lock (Sync)
            {
                if (_pausedForShutdown || !ReferenceEquals(_delayCts, owner))
                    return;

                database = _database;
            }

            if (database != null)
                await FlushCoreAsync(database, throwOnError: false, CancellationToken.None)
                    .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears _delayCts only if no newer timer replaced it, then disposes this timer's own
            // token source.
            lock (Sync)
            {
                if (ReferenceEquals(_delayCts, owner))
                    _delayCts = null;
            }
            owner.Dispose();
        }
    }

    private static async Task FlushCoreAsync(IDatabaseHelper database, bool throwOnError,
                                            CancellationToken cancellationToken)
    {
        // The gate is held for the whole loop so batches are written one after another; the
        // caller's token only bounds the wait for it.
        await FlushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Loops because Enqueue may add deltas while a batch is written; it ends when nothing
            // is pending or after a failure.
            while (true)
            {
                // Este candado es síncrono: nunca debe cruzar un await durante la
                // escritura. Toma el lote y lo deja "en vuelo" dentro del mismo bloque síncrono.
                Dictionary<int, decimal> batch;
                lock (Sync)
                {
                    batch = PendingDeltas
                        .Where(pair => pair.Value != 0M)
                        .ToDictionary(pair => pair.Key, pair => pair.Value);
                    if (batch.Count == 0)
                    {
                        _lastFlushError = null;
                        return;
                    }

                    // Pending is emptied before the write so new Enqueue calls start a fresh sum
                    // instead of changing the batch in flight.
                    PendingDeltas.Clear();
                    InFlightDeltas.Clear();
                    foreach (var item in batch)
                        InFlightDeltas[item.Key] = item.Value;
                }

                var stopwatch = Stopwatch.StartNew();
                try
                {
                    await database.UpdateStocksForCartAsync(
                        batch.Select(pair => (pair.Key, pair.Value)),
                        cancellationToken).ConfigureAwait(false);
                    stopwatch.Stop();

                    // Effective entries are dropped only for products with no newer pending delta,
                    // because otherwise the in-memory value still includes that delta.
                    lock (Sync)
                    {
                        foreach (var productoId in batch.Keys)
                        {
                            InFlightDeltas.Remove(productoId);
                            if (!PendingDeltas.ContainsKey(productoId))
                                EffectiveStocks.Remove(productoId);
                        }
                        _lastFlushError = null;
                    }

                    RaiseStockChanged();
                }
                catch (Exception ex)
                {
                    stopwatch.Stop();
                    lock (Sync)
                    {
                        // Merges the failed batch with deltas added during the write: batch -2
                        // plus new pending -1 gives -3, so no change is lost and the effective
                        // stock stays as it was.
                        foreach (var item in batch)
                        {
                            PendingDeltas[item.Key] = PesoHelper.AjustarAPeso(
                                PendingDeltas.GetValueOrDefault(item.Key) + item.Value);
                            InFlightDeltas.Remove(item.Key);
                        }
                        _lastFlushError = ex;
                    }

                    // Only a resync reschedules, with the longer delay and only outside shutdown;
                    // other failures leave the deltas pending until the next Enqueue or explicit
                    // flush.
                    if (IsResyncInProgress(ex))
                    {
                        // Error transitorio conocido de la Nube: mantiene la reserva en
                        // memoria y reintenta más tarde, sin marcar una falla fatal.
                        lock (Sync)
                        {
                            if (!_pausedForShutdown && PendingDeltas.Count > 0)
                                ScheduleFlushLocked(ResyncRetryDelayMs);
                        }
                        AppLog.Advertencia("Ventas", "CartStockFlushResync",
                            "La reserva de stock del carrito se pospuso porque PRIRATO Nube está actualizando pendientes.",
                            resultado: "REINTENTO", duracionMs: stopwatch.ElapsedMilliseconds,
                            extra: new Dictionary<string, string>
                            {
                                ["Productos"] = batch.Count.ToString()
                            });
                    }
                    else
                    {
                        AppLog.Error("Ventas", "CartStockFlush",
                            "No se pudo confirmar la reserva de stock del carrito.", ex,
                            resultado: "FALLA", duracionMs: stopwatch.ElapsedMilliseconds,
                            extra: new Dictionary<string, string>
                            {
                                ["Productos"] = batch.Count.ToString()
                            });
                    }

                    // FlushAsync callers get a resync exception unchanged and any other failure
                    // wrapped in InvalidOperationException.
                    if (throwOnError)
                    {
                        // La excepción de resincronización se propaga intacta para que
                        // el llamador pueda reconocerla.
                        if (IsResyncInProgress(ex))
                            throw;
                        throw new InvalidOperationException(
                            "No se pudo confirmar la reserva de stock del carrito.", ex);
                    }
                    return;
                }
            }
        }
        finally
        {
            FlushGate.Release();
        }
    }

    /// <summary>
    /// Walks the InnerException chain, so a resync exception wrapped at any depth is recognised.
    /// </summary>
    private static bool IsResyncInProgress(Exception exception)
    {
        for (Exception? cursor = exception; cursor != null; cursor = cursor.InnerException)
            if (cursor is CloudResyncInProgressException)
                return true;
        return false;
    }

    /// <summary>
    /// Queues the notification on the UI dispatcher without waiting; a failure to queue is logged,
    /// not thrown.
    /// </summary>
    private static void RaiseStockChanged()
    {
        try
        {
            // Sin aplicación o despachador disponibles (p. ej. durante el cierre)
            // no se notifica.
            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                new Action(App.RaiseStockLevelsChanged));
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Ventas", "CartStockNotify",
                "No se pudo notificar la actualización de stock del carrito.",
                resultado: "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["ExceptionType"] = ex.GetType().Name
                });
        }
    }

    private static void CancelDelayedFlush()
    {
        lock (Sync)
            CancelDelayedFlushLocked();
    }

    /// <summary>
    /// Must be called holding Sync; a token source already disposed by its finished timer is
    /// ignored.
    /// </summary>
    private static void CancelDelayedFlushLocked()
    {
        try { _delayCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }
}
