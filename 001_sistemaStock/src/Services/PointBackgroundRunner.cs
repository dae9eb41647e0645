/*
 * Keeps process-wide sets of busy operation keys and owned terminal keys so the same background
 * work or terminal is not taken twice. It also polls a Point checkout until it ends or a deadline
 * passes, then returns a Spanish message for the user.
 */
using System.Collections.Concurrent;
using sistemaStock.Models;

namespace sistemaStock.Services;

public sealed record QrSwitchResult(Helpers.QrSwitchOutcome Outcome, PointCheckoutState State);
internal static class PointBackgroundRunner
{
    /// <summary>
    /// Each set stores only keys, and the byte value is ignored. Keys are compared ordinally, so
    /// case differences make distinct keys.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Operations = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte> Terminals = new(StringComparer.Ordinal);

    private sealed class Ownership : IDisposable
    {
        private string? terminal;
        internal Ownership(string terminal) => this.terminal = terminal;
        public void Dispose()
        {
            // The exchange makes Dispose run only once: a second call sees null and cannot remove
            // a key that a new owner has since added.
            var value = Interlocked.Exchange(ref terminal, null);
            if (value != null) Terminals.TryRemove(value, out _);
        }
    }

    internal static bool TryOwnTerminal(string terminal, out IDisposable? ownership)
    {
        // TryAdd is atomic, so one caller holds the terminal until its ownership is disposed.
        ownership = Terminals.TryAdd(terminal, 0) ? new Ownership(terminal) : null;
        return ownership != null;
    }

    internal static bool IsTerminalOwned(string terminal) => Terminals.ContainsKey(terminal);

    internal static bool TryStart(string operation, Func<Task> work)
    {
        if (!Operations.TryAdd(operation, 0)) return false;
        // Suppressing flow keeps the caller's ExecutionContext, such as AsyncLocal values, out of
        // the task. The finally block frees the key even when the work throws, so the operation
        // can be started again.
        using (System.Threading.ExecutionContext.SuppressFlow())
            _ = Task.Run(async () =>
            {
                try { await work().ConfigureAwait(false); }
                finally { Operations.TryRemove(operation, out _); }
            });
        return true;
    }

    internal static async Task<string> ObserveAsync(
        Func<Task<PointCheckoutState>> poll, Func<Task<string>> finalize, Func<Task> releaseOriginal,
        TimeSpan maximum, TimeSpan delay, Action<PointCheckoutState>? progress = null)
    {
        // The deadline is checked only after a poll and the delay, so at least one poll always
        // happens. For example, a maximum of zero gives one poll and then the pending message.
        var deadline = DateTimeOffset.UtcNow + maximum;
        while (true)
        {
            var state = await poll().ConfigureAwait(false);
            progress?.Invoke(state);
            // ContextChanged is checked before the phase, so it wins even over an approved state.
            if (state.ContextChanged) return "Cambió el contexto del cobro Point. Sigue pendiente para resolver en su instalación original; no vuelvas a cobrar.";
            if (state.Phase is PointCheckoutPhase.Approved or PointCheckoutPhase.ApprovedPendingPersistence or PointCheckoutPhase.Persisted) return await finalize().ConfigureAwait(false);
            if (state.Phase is PointCheckoutPhase.Rejected or PointCheckoutPhase.Canceled or PointCheckoutPhase.Expired)
            { await releaseOriginal().ConfigureAwait(false); return "El cobro Point terminó sin pago. Se liberó sólo su reserva original y se conservó el borrador de la venta. Si había efectivo entregado, conservá ese importe para resolver la venta."; }
            if (delay > TimeSpan.Zero) await Task.Delay(delay).ConfigureAwait(false);
            if (DateTimeOffset.UtcNow >= deadline) break;
        }
        return "Point sigue pendiente de confirmación. El stock continúa reservado; consultá Operaciones de Mercado Pago Point. No vuelvas a cobrar.";
    }
}
