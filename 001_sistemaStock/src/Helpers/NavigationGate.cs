namespace sistemaStock.Helpers
{
    /// <summary>
    /// Resultado de intentar tomar la compuerta de navegación (<see cref="NavigationGate.TryEnter"/>).
    /// <para>
    /// Si <c>Entered</c> es <c>false</c>, <c>HeldDestination</c> es la navegación que retiene la compuerta en ese
    /// momento y <c>HeldAge</c> cuánto lleva tomada. Si <c>Entered</c> es <c>true</c> y <c>ForcedRelease</c> es
    /// <c>true</c>, <c>HeldDestination</c> y <c>HeldAge</c> describen la entrada previa que fue expulsada por
    /// haber quedado retenida más allá del plazo.
    /// </para>
    /// </summary>
    internal readonly record struct NavigationGateResult(
        bool Entered,
        long Token,
        string? HeldDestination,
        TimeSpan HeldAge,
        bool ForcedRelease);

    /// <summary>
    /// Compuerta anti-reentrada de la navegación. Cada toma recibe un token propio, de modo que sólo quien
    /// retiene la compuerta puede liberarla. El estado se protege con un lock.
    /// </summary>
    internal sealed class NavigationGate
    {
        /// <summary>
        /// Tiempo a partir del cual una compuerta retenida se considera abandonada y se libera en la próxima toma.
        /// </summary>
        internal static readonly TimeSpan StaleThreshold = TimeSpan.FromSeconds(10);

        private readonly Func<DateTime> _utcNow;
        private long _nextToken;
        private long _heldToken;
        private string? _heldDestination;
        private DateTime _heldSinceUtc;
        private readonly object _sync = new();

        /// <param name="utcNow">
        /// Reloj de la compuerta. Por defecto <see cref="DateTime.UtcNow"/>; se inyecta en los tests para
        /// avanzar el tiempo.
        /// </param>
        public NavigationGate(Func<DateTime>? utcNow = null)
        {
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Toma la compuerta si está libre. Si está ocupada se rechaza la entrada, salvo que la navegación que la
        /// retiene lleve más de <see cref="StaleThreshold"/> desde su entrada: entonces se libera y se toma
        /// (se informa vía <see cref="NavigationGateResult"/>).
        /// </summary>
        /// <returns>
        /// Si <c>Entered</c> es <c>true</c>, el token de la toma, que debe pasarse a <see cref="Exit"/>.
        /// Si <c>Entered</c> es <c>false</c>, <c>HeldDestination</c> identifica la entrada ocupante.
        /// </returns>
        public NavigationGateResult TryEnter(string destination)
        {
            lock (_sync)
            {
                var utcNow = _utcNow();
                string? forcedDestination = null;
                var forcedAge = TimeSpan.Zero;
                var forcedRelease = false;
                // A held token of zero means the gate is free, because tokens start at 1.
                if (_heldToken != 0)
                {
                    var heldAge = utcNow - _heldSinceUtc;
                    // A clock that moves back must not give a negative age, which would keep a
                    // stuck entry from ever expiring.
                    if (heldAge < TimeSpan.Zero) // reloj retrocedido
                    {
                        heldAge = TimeSpan.Zero;
                    }

                    // An age exactly equal to the threshold is still treated as held, so a forced
                    // release needs more than 10 s.
                    if (heldAge <= StaleThreshold)
                    {
                        return new NavigationGateResult(false, 0, _heldDestination, heldAge, false);
                    }

                    forcedDestination = _heldDestination;
                    forcedAge = heldAge;
                    forcedRelease = true;
                }

                // The previous holder's token is replaced, so a later Exit from the expelled entry
                // is ignored.
                _heldToken = ++_nextToken;
                _heldDestination = destination;
                _heldSinceUtc = utcNow;
                return new NavigationGateResult(true, _heldToken, forcedDestination, forcedAge, forcedRelease);
            }
        }

        /// <summary>
        /// Libera la compuerta sólo si aún es de esta entrada, así una liberación atrasada no vacía la de una
        /// navegación más reciente. Un token <c>0</c> nunca es el de una toma y se ignora.
        /// </summary>
        public void Exit(long token)
        {
            lock (_sync)
            {
                // Exit runs under the same lock as TryEnter, so a release cannot interleave with
                // an entry taking the gate.
                if (token == 0 || token != _heldToken)
                {
                    return;
                }

                // _heldSinceUtc is left as it is; it is read only while a token is held.
                _heldToken = 0;
                _heldDestination = null;
            }
        }

        /// <summary>
        /// Espera la tarea o vence el plazo, lo que sea antes, sin cancelar la operación subyacente.
        /// </summary>
        /// <typeparam name="T">Tipo del resultado de la tarea.</typeparam>
        /// <param name="task">Tarea a observar; no se cancela al vencer el plazo.</param>
        /// <param name="timeout">Plazo máximo de espera.</param>
        /// <returns>
        /// Si <c>Completed</c> es <c>true</c> el resultado de la tarea; si el plazo venció primero
        /// <c>Completed</c> es <c>false</c> y <c>Value</c> es el valor por defecto. Si la tarea termina primero
        /// con error, su excepción se propaga.
        /// </returns>
        public static async Task<TimeoutResult<T>> RunWithTimeoutAsync<T>(Task<T> task, TimeSpan timeout)
        {
            using var timeoutCts = new CancellationTokenSource();
            // The delay gets its own source so that it can be cancelled and its timer freed when
            // the task finishes first.
            var delayTask = Task.Delay(timeout, timeoutCts.Token);
            var winner = await Task.WhenAny(task, delayTask).ConfigureAwait(true);
            if (ReferenceEquals(winner, task))
            {
                timeoutCts.Cancel();
                // Awaiting the task that has already finished returns its value or rethrows its
                // error without unwrapping an AggregateException.
                var value = await task.ConfigureAwait(true);
                return new TimeoutResult<T>(true, value);
            }

            // Si el plazo vence primero, se observa el fallo posterior de la tarea para que su excepción
            // no quede sin observar.
            _ = task.ContinueWith(
                static t => t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // The task keeps running after the timeout; the caller receives only a default value
            // with Completed false.
            return new TimeoutResult<T>(false, default!);
        }
    }

    /// <summary>
    /// Veredicto de <see cref="NavigationGate.RunWithTimeoutAsync{T}"/>: <c>Completed</c> distingue la tarea que
    /// terminó antes de vencer el plazo. Si <c>Completed</c> es <c>false</c>, <c>Value</c> es el
    /// <c>default</c> del tipo y no es un resultado verdadero.
    /// </summary>
    internal readonly record struct TimeoutResult<T>(bool Completed, T Value);
}
