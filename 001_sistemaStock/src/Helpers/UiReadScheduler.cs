using System.Diagnostics;
using System.Globalization;
using System.Windows.Threading;

namespace sistemaStock.Helpers;

/// <summary>
/// Controlled async boundary for slow UI reads.
///
/// Limits how many slow reads can execute at once (one on small machines,
/// two otherwise), records time spent waiting separately from read time, and
/// tracks the nesting depth of reads through an AsyncLocal.
///
/// Nested reads skip the slot semaphore. On the WPF UI thread they run on the
/// thread pool; elsewhere they run inline. Past depth 8 they fail with
/// <see cref="UiReadReentrancyException"/>.
/// </summary>
internal static class UiReadScheduler
{
    /// <summary>
    /// Maximum number of nested <see cref="RunAsync{T}"/> entries allowed per
    /// logical read chain. Beyond this depth the re-entrancy guard fires.
    /// </summary>
    internal const int MaxNestedDepth = 8;

    /// <summary>
    /// One slot on low-end hardware, two otherwise; only top-level reads wait for a slot.
    /// </summary>
    private static readonly SemaphoreSlim Slots =
        new(SystemResourceHelper.IsLowEndHardware ? 1 : 2);

    /// <summary>
    /// AsyncLocal so the depth flows with the async chain of a read and not with the thread.
    /// </summary>
    private static readonly AsyncLocal<int> Depth = new();

    public static Task<T> RunAsync<T>(
        Func<Task<T>> read,
        string operation,
        CancellationToken token = default,
        UiReadMeasurement? measurement = null)
    {
        ArgumentNullException.ThrowIfNull(read);
        token.ThrowIfCancellationRequested();

        var nested = Depth.Value;
        // Nested reads bypass the semaphore; waiting on a slot held by their own parent could
        // deadlock when only one slot exists.
        if (nested > 0)
        {
            var nextDepth = nested + 1;
            // With a limit of 8, the ninth nested entry fails with a faulted task and is not
            // thrown synchronously.
            if (nextDepth > MaxNestedDepth)
            {
                var loop = new UiReadReentrancyException(operation, nextDepth);
                AppLog.Error(
                    "Performance",
                    "ReadReentrancy",
                    "Se detuvo una lectura que se volvía a llamar en cadena sobre la misma operación.",
                    loop,
                    resultado: "DETENIDO",
                    extra: new Dictionary<string, string>
                    {
                        ["Operation"] = operation,
                        ["Profundidad"] = nextDepth.ToString(CultureInfo.InvariantCulture),
                        ["Limite"] = MaxNestedDepth.ToString(CultureInfo.InvariantCulture)
                    });
                return Task.FromException<T>(loop);
            }

            // On the WPF UI thread the nested read runs on the thread pool.
            if (SynchronizationContext.Current is DispatcherSynchronizationContext)
            {
                return RunNestedOutOfUi(read, token, nextDepth);
            }

            // Runs inline: a non-UI caller is already off the screen thread, so no extra hop is
            // needed.
            return RunNestedInline(read, token, nextDepth);
        }

        // Started before Task.Run so queue time also includes the wait for a pool thread.
        var watch = Stopwatch.StartNew();
        return Task.Run(async () =>
        {
            var entered = false;
            var queueMs = 0d;
            var outcome = "ERROR";
            try
            {
                await Slots.WaitAsync(token).ConfigureAwait(false);
                entered = true;
                queueMs = watch.Elapsed.TotalMilliseconds;
                // Incremented inside the pool task, so only reads started from this chain see
                // themselves as nested.
                Depth.Value++;
                token.ThrowIfCancellationRequested();
                var result = await read().ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                outcome = "OK";
                return result;
            }
            catch (OperationCanceledException)
            {
                outcome = "CANCELLED";
                throw;
            }
            finally
            {
                watch.Stop();
                if (entered)
                {
                    // Depth and slot are released only when the slot was actually acquired;
                    // cancelling while waiting must not release a slot never taken.
                    Depth.Value--;
                    Slots.Release();
                }
                else
                {
                    // Without a slot the whole elapsed time counts as queue time and read time
                    // stays zero.
                    queueMs = watch.Elapsed.TotalMilliseconds;
                }
                var readMs = entered ? watch.Elapsed.TotalMilliseconds - queueMs : 0d;
                measurement?.Complete(queueMs, readMs, outcome);
                // Logged when slow, or always when a measurement was supplied; e.g. 120 ms queue
                // plus 450 ms read is 570 ms and is logged.
                if (watch.ElapsedMilliseconds >= 500 || measurement is not null)
                {
                    AppLog.Info(
                        "Performance",
                        "ReadStage",
                        "Lectura fuera de la interfaz.",
                        outcome,
                        operacionId: measurement?.OperationId,
                        duracionMs: watch.ElapsedMilliseconds,
                        extra: new Dictionary<string, string>
                        {
                            ["Operation"] = operation,
                            ["QueueMs"] = queueMs.ToString(CultureInfo.InvariantCulture),
                            ["ReadMs"] = readMs.ToString(CultureInfo.InvariantCulture)
                        });
                }
            }
        });
    }

    /// <summary>
    /// Runs a nested read on the thread pool with the given depth, logging
    /// reads that take 500 ms or more.
    /// </summary>
    private static Task<T> RunNestedOutOfUi<T>(
        Func<Task<T>> read,
        CancellationToken token,
        int nestedDepth)
    {
        return Task.Run(async () =>
        {
            // The previous value is restored in finally so the depth does not leak into later work
            // on the same context.
            var previous = Depth.Value;
            Depth.Value = nestedDepth;
            var watch = Stopwatch.StartNew();
            var outcome = "ERROR";
            try
            {
                token.ThrowIfCancellationRequested();
                var result = await read().ConfigureAwait(false);
                outcome = "OK";
                return result;
            }
            catch (OperationCanceledException)
            {
                outcome = "CANCELLED";
                throw;
            }
            finally
            {
                Depth.Value = previous;
                watch.Stop();
                if (watch.ElapsedMilliseconds >= 500)
                {
                    AppLog.Info(
                        "Performance",
                        "ReadStage",
                        "Lectura anidada fuera de la interfaz.",
                        outcome,
                        duracionMs: watch.ElapsedMilliseconds,
                        extra: new Dictionary<string, string>
                        {
                            ["ReadMs"] = watch.Elapsed.TotalMilliseconds.ToString(CultureInfo.InvariantCulture),
                            ["Profundidad"] = nestedDepth.ToString(CultureInfo.InvariantCulture)
                        });
                }
            }
        }, token);
    }

    /// <summary>
    /// Starts a nested read inline on the current thread with the given depth.
    /// </summary>
    private static Task<T> RunNestedInline<T>(
        Func<Task<T>> read,
        CancellationToken token,
        int nestedDepth)
    {
        // Only the synchronous part of read() sees the new depth, because the value is restored as
        // soon as the task is returned.
        var previous = Depth.Value;
        Depth.Value = nestedDepth;
        try
        {
            token.ThrowIfCancellationRequested();
            return read();
        }
        finally
        {
            Depth.Value = previous;
        }
    }
}
