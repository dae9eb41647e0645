/*
 * Tracks whether the database is reachable by running a `SELECT 1` probe on a timer, and flips a
 * connected flag only after a configurable run of failures or successes. Every state change goes
 * through counters guarded by `_stateLock`, and the `ConnectionLost` and `ConnectionRestored`
 * events fire outside that lock. Real application operations can feed the same counters through
 * the report methods. `CheckAsync` lets only one probe run at a time. The extension class links
 * those events to WPF windows or controls, disabling them on loss unless cloud offline mode takes
 * over.
 */
using MySqlConnector;
using Microsoft.Data.Sqlite;
using sistemaStock.Services;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Monitorea periódicamente la conexión a la base de datos y notifica
    /// cuando se pierde o recupera, permitiendo desactivar controles.
    /// </summary>
    public class ConnectionMonitor : IDisposable
    {
        private readonly string _connectionString;
        private readonly string _engine;
        /// <summary>
        /// The timer fires on the thread pool, so the events can be raised off the UI thread.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Returns true only when the database answered correctly; exceptions, including timeout
        /// cancellation, are caught in `CheckAsync` and treated as failures.
        /// </summary>
        private readonly Func<CancellationToken, Task<bool>> _probe;
        /// <summary>
        /// Returning true means the failure was handled as a suspension; the monitor then pauses
        /// instead of counting a failure.
        /// </summary>
        private readonly Func<Exception, Task<bool>> _handleSuspension;
        private readonly TimeSpan _checkTimeout;
        private readonly int _failureThreshold;
        private readonly int _recoveryThreshold;
        /// <summary>
        /// Stays null unless `RequireStableRecovery` is called; a null window counts every success
        /// as stable.
        /// </summary>
        private RecoveryStabilityWindow _recoveryWindow;
        private readonly object _stateLock = new();
        /// <summary>
        /// Replaced after each restoration, so every waiter captured before the restore is
        /// completed together. `RunContinuationsAsynchronously` keeps awaiting code from running
        /// inline while `_stateLock` is held.
        /// </summary>
        private TaskCompletionSource<bool> _waitTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Never replaced: it completes once, on the first success, the first failure, or
        /// `MarkDisconnected`.
        /// </summary>
        private TaskCompletionSource<bool> _initialCheckTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// 1 while a check is running. It is swapped atomically so overlapping timer ticks and
        /// manual requests skip rather than queue.
        /// </summary>
        private int _isChecking;
        private bool _paused;
        private int _consecutiveFailures;
        private int _consecutiveSuccesses;
        private bool _hasCompletedInitialCheck;

        /// <summary>
        /// Starts as true, so nothing sees a loss until `_failureThreshold` failures have been
        /// recorded.
        /// </summary>
        public bool IsConnected { get; private set; } = true;
        public bool HasCompletedInitialCheck => _hasCompletedInitialCheck;

        public event Action ConnectionLost;
        public event Action ConnectionRestored;

        /// <summary>
        /// Adds a time-based condition on top of the success count. The window is reset on every
        /// failure and after each restoration.
        /// </summary>
        internal void RequireStableRecovery(TimeSpan duration, Func<long> clock = null)
        {
            lock (_stateLock)
            {
                _recoveryWindow = new RecoveryStabilityWindow(duration, clock);
            }
        }

        /// <summary>
        /// Caller must hold `_stateLock`. Returns true only on the transition from disconnected to
        /// connected, so the caller knows it should log and notify. For example, with
        /// `recoveryThreshold` 2, the first success leaves the count at 1 and returns false, and
        /// the second returns true if the window is also stable.
        /// </summary>
        private bool RecordSuccess_NoLock()
        {
            _consecutiveFailures = 0;
            CompleteInitialCheckIfNeeded_NoLock();

            // While connected, successes are not accumulated, so each recovery must be earned from
            // zero after a loss.
            if (IsConnected)
            {
                _consecutiveSuccesses = 0;
                return false;
            }

            // The cap keeps the counter from growing without bound while the stability window
            // holds the recovery back.
            _consecutiveSuccesses = Math.Min(_consecutiveSuccesses + 1, _recoveryThreshold);
            // `ObserveSuccess` is called on every success while disconnected, even when the count
            // is still below the threshold.
            var stable = _recoveryWindow?.ObserveSuccess() ?? true;
            if (_consecutiveSuccesses < _recoveryThreshold || !stable)
            {
                return false;
            }

            _consecutiveSuccesses = 0;
            IsConnected = true;
            _recoveryWindow?.Reset();
            _waitTcs.TrySetResult(true);
            _waitTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return true;
        }

        /// <summary>
        /// The public path always uses the real database probe, the cloud suspension handler and a
        /// 5-second probe budget, and it starts checking at once.
        /// </summary>
        public ConnectionMonitor(string connectionString, string engine, TimeSpan interval, int socketTimeoutMs = 500,
            int failureThreshold = 3, int recoveryThreshold = 1)
            : this(connectionString, engine, interval, failureThreshold, recoveryThreshold, null, null,
                  TimeSpan.FromSeconds(5), true)
        {
        }

        internal ConnectionMonitor(string connectionString, string engine, TimeSpan interval,
            int failureThreshold, int recoveryThreshold, Func<CancellationToken, Task<bool>> probe,
            Func<Exception, Task<bool>> handleSuspension, TimeSpan checkTimeout, bool startAutomatically)
        {
            _connectionString = connectionString;
            _engine = engine;
            _probe = probe ?? ProbeDatabaseAsync;
            _handleSuspension = handleSuspension ??
                (failure => CloudSuspensionRuntimeGuard.TryHandleFromDatabaseFailureAsync(failure, true));
            _checkTimeout = checkTimeout;
            // Thresholds below 1 are raised to 1, so a single failure or success is the minimum
            // needed to change state.
            _failureThreshold = Math.Max(1, failureThreshold);
            _recoveryThreshold = Math.Max(1, recoveryThreshold);
            // When `startAutomatically` is false, the due time is infinite and the timer never
            // fires, so checks run only when called explicitly.
            _timer = new Timer(async _ => await CheckAsync(), null,
                startAutomatically ? interval : Timeout.InfiniteTimeSpan, interval);
            if (startAutomatically) _ = CheckAsync();
        }

        /// <summary>
        /// Ejecuta una comprobación puntual de la conexión e invoca los eventos
        /// correspondientes. Es expuesto internamente para facilitar las pruebas.
        /// </summary>
        internal async Task CheckAsync()
        {
            // If a check is already running, this call returns without probing and without
            // touching the counters.
            if (Interlocked.Exchange(ref _isChecking, 1) == 1)
            {
                return;
            }

            CancellationTokenSource cts = null;
            bool success = false;
            Exception failure = null;

            // The flag is tested after the gate is taken, so it must be released here or later
            // checks would never run.
            if (_paused)
            {
                Interlocked.Exchange(ref _isChecking, 0);
                return;
            }

            try
            {
                // The token cancels the probe after `_checkTimeout`. A cancellation surfaces as an
                // exception and is counted as a failure.
                cts = new CancellationTokenSource(_checkTimeout);
                success = await _probe(cts.Token);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                cts?.Dispose();
            }

            try
            {
                var suspensionHandled = false;
                // Only an exception on the MySQL engine is offered to the suspension handler. A
                // probe that returns false without throwing goes straight to the counters.
                if (!success && failure != null &&
                    _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) &&
                    await _handleSuspension(failure))
                {
                    Pause();
                    suspensionHandled = true;
                }

                if (!suspensionHandled)
                {
                    UpdateConnectionState(success);
                }
            }
            finally
            {
                Interlocked.Exchange(ref _isChecking, 0);
            }
        }

        /// <summary>
        /// Espera hasta que la conexión se restablezca. Si ya está conectada, retorna de inmediato.
        /// </summary>
        public Task WaitUntilConnectedAsync()
        {
            // Returns the task of the current `_waitTcs`. A later restoration completes that task
            // before replacing it.
            return IsConnected ? Task.CompletedTask : _waitTcs.Task;
        }

        public Task WaitForInitialCheckAsync(CancellationToken cancellationToken = default)
        {
            var wait = _hasCompletedInitialCheck
                ? Task.CompletedTask
                : _initialCheckTcs.Task;
            // The token only abandons this wait; the check itself keeps running and will still
            // complete the shared task.
            return cancellationToken.CanBeCanceled
                ? wait.WaitAsync(cancellationToken)
                : wait;
        }

        private async Task<bool> ProbeDatabaseAsync(CancellationToken cancellationToken)
        {
            var elapsed = System.Diagnostics.Stopwatch.StartNew();
            // MySQL gets a probe-specific connection string. Other engines open the configured
            // SQLite file, going through `SecureSqliteDatabase` when the string is an SQLCipher
            // one.
            await using DbConnection conn = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                ? new MySqlConnection(BuildProbeConnectionString(_connectionString, _checkTimeout))
                : SecureSqliteDatabase.IsSqlCipherConnectionString(_connectionString)
                    ? SecureSqliteDatabase.CreateConnection(_connectionString)
                    : new System.Data.SQLite.SQLiteConnection(_connectionString);

            await conn.OpenAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            await using var cmd = conn.CreateCommand();
            // Gives the command whatever is left of the budget after opening, rounded up, with a
            // minimum of one second. For example, with a 5 s budget and 1.2 s spent opening,
            // ceil(3.8) gives 4; if opening took 6 s, the negative result becomes 1.
            cmd.CommandTimeout = Math.Max(1,
                (int)Math.Ceiling((_checkTimeout - elapsed.Elapsed).TotalSeconds));
            cmd.CommandText = "SELECT 1";
            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            // Any scalar that does not convert to 1 counts as a failure without throwing.
            return Convert.ToInt32(result) == 1;
        }

        internal static string BuildProbeConnectionString(string connectionString, TimeSpan timeout)
        {
            var builder = new MySqlConnectionStringBuilder(connectionString);
            // Rounds the timeout up to whole seconds, with a minimum of 1; for example, 0.2 s
            // becomes 1 and 5 s stays 5.
            var probeTimeout = (uint)Math.Max(1, Math.Ceiling(timeout.TotalSeconds));
            // Only shortens the configured connect timeout. A value of 15 with a 5 s probe becomes
            // 5, a value of 3 is kept, and zero is replaced.
            if (builder.ConnectionTimeout == 0 || builder.ConnectionTimeout > probeTimeout)
            {
                builder.ConnectionTimeout = probeTimeout;
            }
            builder.ApplicationName = "PRIRATO-ConnectionMonitor";
            // Limits the probe's pool to at most one idle connection, so repeated checks do not
            // hold open extra server connections.
            builder.MinimumPoolSize = 0;
            builder.MaximumPoolSize = 1;
            // El timeout del comando es el límite efectivo del chequeo;
            // evitar otro cancelador libera la conexión al cerrar el probe.
            builder.CancellationTimeout = 1;
            // Keeps the probe out of any ambient transaction.
            builder.AutoEnlist = false;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Forces the disconnected state immediately. Setting the failure count to the threshold
        /// means recovery still needs `_recoveryThreshold` successes.
        /// </summary>
        public void MarkDisconnected()
        {
            var shouldNotify = false;
            lock (_stateLock)
            {
                if (IsConnected)
                {
                    IsConnected = false;
                    shouldNotify = true;
                }

                _consecutiveFailures = _failureThreshold;
                _consecutiveSuccesses = 0;
                _recoveryWindow?.Reset();
                CompleteInitialCheckIfNeeded_NoLock();
            }

            // Logged on every call, even when already disconnected; the event fires only on a real
            // transition.
            AppLog.Advertencia("Conexion", "DesconexionForzada",
                "Se forzó el estado desconectado de la base de datos.", "PERDIDA",
                extra: new System.Collections.Generic.Dictionary<string, string>
                {
                    ["Engine"] = _engine,
                    ["Fallos"] = _consecutiveFailures.ToString(),
                    ["Umbral"] = _failureThreshold.ToString()
                });
            if (shouldNotify)
            {
                ConnectionLost?.Invoke();
            }
        }

        /// <summary>
        /// Registra una falla observada por operaciones reales de la aplicación,
        /// para que la conexión no siga pareciendo estable sólo porque el
        /// chequeo periódico esté retrasado o pueda volver a tener éxito.
        /// </summary>
        public void ReportConnectivityFailure(string source, bool scheduleImmediateCheck = true)
        {
            var shouldNotify = false;
            lock (_stateLock)
            {
                // Una falla posterior invalida cualquier mejoría parcial.
                _consecutiveSuccesses = 0;
                _recoveryWindow?.Reset();
                // Capped at the threshold, so a long outage does not require extra successes to
                // clear. Unlike probe failures, this path does not complete the initial check.
                _consecutiveFailures = Math.Min(_consecutiveFailures + 1, _failureThreshold);
                if (IsConnected && _consecutiveFailures >= _failureThreshold)
                {
                    IsConnected = false;
                    shouldNotify = true;
                }
            }

            if (shouldNotify) ConnectionLost?.Invoke();
            // Asks for a confirming probe right away instead of waiting for the next tick. It is
            // skipped while paused.
            if (scheduleImmediateCheck && !_paused) _ = CheckAsync();
        }

        public void RequestImmediateCheck(string source)
        {
            if (!_paused) _ = CheckAsync();
        }

        /// <summary>
        /// Feeds a success from real application work into the same recovery path as the probe.
        /// This can restore the connection before the next timer tick.
        /// </summary>
        public void ReportConnectivitySuccess(string source)
        {
            var shouldNotify = false;
            lock (_stateLock)
            {
                shouldNotify = RecordSuccess_NoLock();
            }

            if (shouldNotify)
            {
                AppLog.Info("Conexion", "Restaurada", "Se restableció la conexión con la base de datos.", "OK",
                    extra: new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["Engine"] = _engine,
                        ["Origen"] = "Externo"
                    });
                ConnectionRestored?.Invoke();
            }
        }

        /// <summary>
        /// Only the timer is disposed, which stops further ticks; a check already running still
        /// completes.
        /// </summary>
        public void Dispose() => _timer.Dispose();

        /// <summary>Detiene los chequeos (p. ej. mientras no hay sesión activa).</summary>
        public void Pause() => _paused = true;

        /// <summary>Reanuda los chequeos.</summary>
        public void Resume()
        {
            _paused = false;
            _ = CheckAsync();
        }

        private void UpdateConnectionState(bool success)
        {
            var shouldNotifyLost = false;
            var shouldNotifyRestored = false;

            lock (_stateLock)
            {
                if (success)
                {
                    shouldNotifyRestored = RecordSuccess_NoLock();
                }
                else
                {
                    // Any failure clears the success streak and the stability window, so partial
                    // recovery progress is lost.
                    _consecutiveSuccesses = 0;
                    _recoveryWindow?.Reset();
                    _consecutiveFailures = Math.Min(_consecutiveFailures + 1, _failureThreshold);
                    CompleteInitialCheckIfNeeded_NoLock();

                    // With the default threshold of 3, the third consecutive failure flips the
                    // flag. Further failures keep the count at 3 and do not notify again.
                    if (IsConnected && _consecutiveFailures >= _failureThreshold)
                    {
                        IsConnected = false;
                        shouldNotifyLost = true;
                    }
                }
            }

            // Events are raised after the lock is released, so handlers that call back into the
            // monitor cannot deadlock on `_stateLock`.
            if (shouldNotifyRestored)
            {
                AppLog.Info("Conexion", "Restaurada", "Se restableció la conexión con la base de datos.", "OK",
                    extra: new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["Engine"] = _engine,
                        ["Origen"] = "Chequeo"
                    });
                ConnectionRestored?.Invoke();
            }

            if (shouldNotifyLost)
            {
                AppLog.Advertencia("Conexion", "Perdida", "Se perdió la conexión con la base de datos después de varios fallos.", "PERDIDA",
                    extra: new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["Engine"] = _engine,
                        ["Fallos"] = _consecutiveFailures.ToString(),
                        ["Umbral"] = _failureThreshold.ToString()
                    });
                ConnectionLost?.Invoke();
            }
        }

        /// <summary>
        /// Caller must hold `_stateLock`. Only the first call completes `_initialCheckTcs`; later
        /// calls return immediately.
        /// </summary>
        private void CompleteInitialCheckIfNeeded_NoLock()
        {
            if (_hasCompletedInitialCheck) return;
            _hasCompletedInitialCheck = true;
            _initialCheckTcs.TrySetResult(true);
        }
    }

    /// <summary>
    /// Extensiones para enlazar un <see cref="ConnectionMonitor"/> a una ventana o control de usuario,
    /// de modo que cualquier consulta a la base de datos quede bloqueada cuando no haya conexión.
    /// </summary>
    public static class ConnectionMonitorExtensions
    {
        /// <summary>
        /// Guards `_lastCloudOfflineConnectedState`, which records the last connected or
        /// disconnected transition seen while cloud offline mode was active.
        /// </summary>
        private static readonly object CloudOfflineTransitionLock = new();
        private static bool? _lastCloudOfflineConnectedState;

        /// <summary>
        /// True only in cloud mode with an enabled `CloudOfflineRuntimeService`. Any exception
        /// while checking returns false, which falls back to locking the UI.
        /// </summary>
        private static bool ShouldSuppressHardLockdown()
        {
            try
            {
                if (!SucursalContextHelper.IsCloudMode)
                    return false;

                return App.ServiceProvider?.GetService(typeof(CloudOfflineRuntimeService)) is CloudOfflineRuntimeService runtimeService &&
                       runtimeService.Enabled;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When this returns true, the caller skips disabling the UI and only the transition is
        /// recorded.
        /// </summary>
        public static bool TryHandleCloudOfflineConnectionLost()
        {
            if (!ShouldSuppressHardLockdown())
                return false;

            NotifyCloudOfflineTransition(false);
            return true;
        }

        public static bool TryHandleCloudOfflineConnectionRestored()
        {
            if (!ShouldSuppressHardLockdown())
                return false;

            NotifyCloudOfflineTransition(true);
            return true;
        }

        private static void NotifyCloudOfflineTransition(bool isConnected)
        {
            lock (CloudOfflineTransitionLock)
            {
                _lastCloudOfflineConnectedState = isConnected;
            }
        }

        /// <summary>
        /// Enlaza el monitor a una ventana. Si se pierde la conexión se desactiva,
        /// y se reactiva automáticamente cuando se restablece.
        /// </summary>
        public static void BindToWindow(this ConnectionMonitor monitor, Window window)
        {
            // `Dispatcher.Invoke` moves the handler onto the window's UI thread and blocks the
            // thread that raised the event until the handler finishes.
            Action onLost = () => window.Dispatcher.Invoke(() =>
            {
                // During a suspension flow the loss is ignored here. The restore handler has no
                // such check, so a later restoration still re-enables the window.
                if (CloudSuspensionRuntimeGuard.IsSuspensionFlowActive) return;
                if (TryHandleCloudOfflineConnectionLost()) return;
                window.IsEnabled = false;
                CustomMessageBox.ShowInfo(
                    "Se perdió la conexión con la base de datos. Se reconectará automáticamente y algunas funciones estarán limitadas.",
                    "Conexión en red");
            });
            Action onRestored = () => window.Dispatcher.Invoke(() =>
            {
                if (TryHandleCloudOfflineConnectionRestored()) return;
                window.IsEnabled = true;
                CustomMessageBox.ShowInfo("Conexión a la base de datos restaurada.", "Conexión en red");
            });
            monitor.ConnectionLost += onLost;
            monitor.ConnectionRestored += onRestored;
            // Unsubscribing on close keeps the monitor's events from holding a reference to a
            // closed window.
            window.Closed += (_, __) =>
            {
                monitor.ConnectionLost -= onLost;
                monitor.ConnectionRestored -= onRestored;
            };
        }

        /// <summary>
        /// Enlaza el monitor a un control de usuario (UserControl). Solo desactiva el
        /// control, sin cambiar su transparencia, para no afectar las vistas principales.
        /// </summary>
        public static void BindToControl(this ConnectionMonitor monitor, UserControl control)
        {
            Action onLost = () => control.Dispatcher.Invoke(() =>
            {
                if (CloudSuspensionRuntimeGuard.IsSuspensionFlowActive) return;
                if (TryHandleCloudOfflineConnectionLost()) return;
                control.IsEnabled = false;
                CustomMessageBox.ShowInfo(
                    "Se perdió la conexión con la base de datos. Se reconectará automáticamente y algunas funciones estarán limitadas.",
                    "Conexión en red");
            });
            Action onRestored = () => control.Dispatcher.Invoke(() =>
            {
                if (TryHandleCloudOfflineConnectionRestored()) return;
                control.IsEnabled = true;
                CustomMessageBox.ShowInfo("Conexión a la base de datos restaurada.", "Conexión en red");
            });
            monitor.ConnectionLost += onLost;
            monitor.ConnectionRestored += onRestored;
            // Handlers are removed on `Unloaded` and are not added back here, so the control stops
            // reacting after its first unload.
            control.Unloaded += (_, __) =>
            {
                monitor.ConnectionLost -= onLost;
                monitor.ConnectionRestored -= onRestored;
            };
        }
    }
}
