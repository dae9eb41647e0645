using System.Diagnostics;

namespace sistemaStock.Helpers;

/// <summary>
/// Mide una operación delicada (venta, espejo de la nube): si tarda más que el umbral queda una
/// advertencia con su duración al cerrarse el alcance.
/// </summary>
internal static class OperationWatchdog
{
    internal static readonly TimeSpan Umbral = TimeSpan.FromSeconds(10);

    internal static IDisposable Begin(string modulo, string accion, string reason) => new Scope(modulo, accion, reason);

    private sealed class Scope : IDisposable
    {
        private readonly string _modulo;
        private readonly string _accion;
        private readonly string _reason;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private int _disposed;

        public Scope(string modulo, string accion, string reason)
        {
            _modulo = modulo;
            _accion = accion;
            _reason = reason ?? string.Empty;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _watch.Stop();
            if (_watch.Elapsed < Umbral) return;
            AppLog.Advertencia(_modulo, _accion, "La operación tardó más de lo esperado.",
                resultado: "LENTA", duracionMs: _watch.ElapsedMilliseconds,
                extra: new Dictionary<string, string> { ["Motivo"] = _reason });
        }
    }
}
