/*
 * Keeps a UI control from running its action twice at once by holding a per-control busy flag for
 * as long as the returned guard lives. Enter claims the flag with an atomic compare-and-swap,
 * disables the control and, for buttons, shows the wait cursor. Dispose clears the flag and
 * restores the saved state. State is kept per control in a weak table, and UI changes are sent to
 * the control's dispatcher thread. A guard whose Skipped is true owns nothing, and its Dispose
 * changes nothing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Evita que un control ejecute su acción dos veces a la vez: mientras dura la acción lo
    /// deshabilita y, si es un botón, muestra el cursor de espera; al liberarse restaura su estado.
    /// </summary>
    internal sealed class ButtonActionGuard : IDisposable
    {
        private readonly object? _control;
        private readonly Estado? _estado;
        private readonly bool _adquirido;
        private readonly IDisposable? _operacion;
        /// <summary>
        /// Set to 1 by the first Dispose, so repeated Dispose calls neither clear the busy flag
        /// again nor restore the control twice.
        /// </summary>
        private int _liberado;

        private ButtonActionGuard(
            object? control,
            Estado? estado,
            bool adquirido,
            IDisposable? operacion = null)
        {
            _control = control;
            _estado = estado;
            _adquirido = adquirido;
            _operacion = operacion;
        }

        public bool Skipped => !_adquirido;

        public static ButtonActionGuard Enter(object? sender, string? accion = null)
        {
            // Senders that are not UI objects get an acquired guard with nothing to disable or
            // release.
            if (sender is not DispatcherObject)
                return new ButtonActionGuard(null, null, adquirido: true);

            // State is created on first use for each control and lives only as long as the
            // control, since the table holds it weakly.
            var estado = Estados.GetValue(sender, _ => new Estado());
            // Atomically flips Ocupado from 0 to 1; a nonzero result means another guard on this
            // control is still active.
            if (Interlocked.CompareExchange(ref estado.Ocupado, 1, 0) != 0)
            {
                // Carries no state, so its Dispose leaves the other holder's flag untouched.
                return new ButtonActionGuard(sender, null, adquirido: false);
            }

            Deshabilitar(sender, estado);

            return new ButtonActionGuard(
                sender,
                estado,
                adquirido: true,
                IncidentOperationContext.Begin(null));
        }

        public void Dispose()
        {
            if (_estado is null)
            {
                _operacion?.Dispose();
                return;
            }

            if (Interlocked.Exchange(ref _liberado, 1) != 0)
                return;

            // The flag is cleared before the UI is restored, and the restore may run later if it
            // is posted to another thread.
            Volatile.Write(ref _estado.Ocupado, 0);
            Restaurar(_control, _estado);
            _operacion?.Dispose();
        }

        private static void Deshabilitar(object? control, Estado estado)
        {
            EjecutarEnSuHilo(control, () =>
            {
                if (control is not UIElement elemento) return;
                estado.HabilitadoPrevio = elemento.IsEnabled;
                if (elemento.IsEnabled)
                {
                    elemento.IsEnabled = false;
                    estado.DeshabilitadoPorElGuard = true;
                }

                // The wait cursor is applied only to buttons, and only if no earlier cursor is
                // already saved.
                if (control is ButtonBase && control is FrameworkElement medido
                    && estado.CursorPrevio is null)
                {
                    estado.CursorPrevio = medido.Cursor;
                    medido.Cursor = Cursors.Wait;
                }
            });
        }

        private static void Restaurar(object? control, Estado estado)
        {
            if (control is null) return;

            EjecutarEnSuHilo(control, () =>
            {
                if (control is not UIElement elemento) return;
                // Re-enables the control only if this guard disabled it and nothing has re-enabled
                // it since.
                if (estado.DeshabilitadoPorElGuard && !elemento.IsEnabled)
                    elemento.IsEnabled = estado.HabilitadoPrevio;

                if (estado.CursorPrevio is not null)
                {
                    if (control is FrameworkElement medido) medido.Cursor = estado.CursorPrevio;
                    estado.CursorPrevio = null;
                }
            });
        }

        private static void EjecutarEnSuHilo(object? control, Action aplicar)
        {
            var dispatcher = (control as DispatcherObject)?.Dispatcher;
            if (dispatcher is null)
            {
                aplicar();
                return;
            }

            // On the owning thread changes apply at once; from any other thread they are queued
            // asynchronously with BeginInvoke.
            if (dispatcher.CheckAccess())
            {
                aplicar();
                return;
            }

            try
            {
                dispatcher.BeginInvoke(aplicar);
            }
            catch (TaskCanceledException)
            {
                // El control ya no pertenece a un dispatcher vigente; no hay UI que restaurar.
            }
        }

        private static readonly ConditionalWeakTable<object, Estado> Estados = new();

        private sealed class Estado
        {
            public int Ocupado;
            public bool DeshabilitadoPorElGuard;
            public bool HabilitadoPrevio = true;

            /// <summary>
            /// Cursor que tenía el control antes de mostrar la espera; null si no se aplicó espera.
            /// </summary>
            public Cursor? CursorPrevio;
        }
    }
}
