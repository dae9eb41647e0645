/*
 * Keeps two background supervisors and a set of startup helpers for the application. When the
 * engine is MySQL, a thread-pool timer refreshes the multi-PC version compatibility status. It is
 * guarded by a reentrancy flag and by a shared next-attempt time that postpones work during
 * mirror-sensitive operations, while offline, and after failures with exponential backoff. A
 * one-second dispatcher heartbeat paired with a thread-pool watchdog detects UI thread stalls,
 * captures diagnostics and raises or clears operational alerts. After login, deferred warmups run
 * in a fixed order; other members apply a cloud version policy, choose the reconnection screen for
 * MySQL errors, and react to tenant suspension and the saved theme.
 */
using MySqlConnector;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Properties;
using sistemaStock.Services;
using sistemaStock.Ventanas;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace sistemaStock
{
    public partial class App : Application
    {
    /// <summary>
    /// Creates the periodic compatibility refresher: the first tick fires after
    /// CompatibilityRefreshInitialDelay, then every CompatibilityRefreshInterval, and each tick
    /// decides for itself whether to do any work.
    /// </summary>
    private void StartCompatibilityRefreshTimer()
        {
            // Disposing any previous timer first keeps a second start from leaving two timers
            // refreshing side by side.
            StopCompatibilityRefreshTimer();

            // Non-MySQL engines have no shared server to compare versions against, so the floor is
            // cleared, the skip is logged and no timer is created.
            if (!Settings.Default.DbEngine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                SetMySqlVersionFloor(null);
                AppLog.Info("Compatibilidad", "RefreshTimer", "Chequeo multi-PC omitido porque el motor activo no es MySQL.", "SKIP", extra: new Dictionary<string, string>
                {
                    ["DbEngine"] = Settings.Default.DbEngine,
                    ["AppMode"] = Settings.Default.AppMode
                });
                return;
            }

            // The callback is an async lambda, so the timer does not wait for its awaits; ticks
            // keep arriving while a slow refresh is still in progress.
            _compatibilityRefreshTimer = new System.Threading.Timer(
                async _ =>
                {
                    // Exchange stores 1 and returns the old value; a 1 means an earlier tick is
                    // still awaiting its refresh, so this tick is dropped instead of overlapping
                    // it.
                    if (Interlocked.Exchange(ref _compatibilityRefreshTimerRunning, 1) == 1)
                    {
                        return;
                    }

                    try
                    {
                        // The engine setting can change while the timer is alive, so each tick
                        // rechecks it and shuts down both this timer and the UI watchdog when
                        // MySQL is no longer active.
                        if (!Settings.Default.DbEngine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
                        {
                            SetMySqlVersionFloor(null);
                            StopCompatibilityRefreshTimer();
                            StopUiWatchdog();
                            return;
                        }

                        var now = DateTime.UtcNow;
                        // _nextCompatibilityRefreshAttemptUtc is the shared gate for this timer
                        // and for CheckForOutdatedDeviceAsync; DateTime.MinValue means the next
                        // tick may refresh immediately.
                        if (now < _nextCompatibilityRefreshAttemptUtc)
                        {
                            return;
                        }

                        if (IsMirrorSensitiveOperationActive)
                        {
                            // A mirror-sensitive operation only postpones the attempt by 30
                            // seconds; it does not count as a failure or grow the backoff.
                            _nextCompatibilityRefreshAttemptUtc = now.Add(TimeSpan.FromSeconds(30));
                            return;
                        }

                        var cloudOfflineService = ServiceProvider?.GetService<CloudOfflineRuntimeService>();
                        // The property pattern matches only a resolved service that is enabled and
                        // disconnected; a missing service falls through to the next check.
                        if (cloudOfflineService is { Enabled: true, IsConnected: false })
                        {
                            _nextCompatibilityRefreshAttemptUtc = now.Add(CompatibilityRefreshFailureBackoff);
                            return;
                        }

                        var connMonitor = ServiceProvider?.GetService<ConnectionMonitor>();
                        // Same rule for the connection monitor: a known disconnection waits the
                        // base backoff, while a missing monitor does not block the refresh.
                        if (connMonitor is { IsConnected: false })
                        {
                            _nextCompatibilityRefreshAttemptUtc = now.Add(CompatibilityRefreshFailureBackoff);
                            return;
                        }

                        var dbHelper = ServiceProvider?.GetService<IDatabaseHelper>();
                        if (dbHelper == null)
                        {
                            // Without a database helper, the gate is left unchanged, so the next
                            // tick simply tries again.
                            return;
                        }

                        // Each refresh gets an 8-second budget; the exception filter below handles
                        // only cancellations caused by this token, so any other cancellation
                        // reaches the outer catch and counts as a failure.
                        using var refreshCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                        try
                        {
                            await RefreshCompatibilityStatusAsync(dbHelper, cancellationToken: refreshCts.Token);
                            // A successful refresh opens the gate and resets the failure streak
                            // before any held paused promotion is shown.
                            _nextCompatibilityRefreshAttemptUtc = DateTime.MinValue;
                            _compatibilityRefreshConsecutiveFailures = 0;
                            ShowHeldPausedPromotionIfNeeded(dbHelper);
                        }
                        catch (OperationCanceledException) when (refreshCts.IsCancellationRequested)
                        {
                            // A timeout waits a fixed two minutes and does not increment the
                            // consecutive-failure counter, so it never grows the exponential
                            // backoff.
                            _nextCompatibilityRefreshAttemptUtc = DateTime.UtcNow.AddMinutes(2);
                            AppLog.Advertencia("Compatibilidad", "RefreshTimerCancelado", "El refresco de compatibilidad multi-PC fue cancelado por timeout del socket MySQL.", resultado: "TIMEOUT", duracionMs: 8000, extra: new Dictionary<string, string>
                            {
                                ["NextAttemptUtc"] = _nextCompatibilityRefreshAttemptUtc.ToString("O", CultureInfo.InvariantCulture),
                                ["TimeoutSegundos"] = "8"
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // The counter keeps growing, but the exponent uses at most 8. With a base
                        // backoff of B minutes, failures 1, 2 and 3 wait B, 2B and 4B, and the
                        // wait never exceeds CompatibilityRefreshMaxFailureBackoff.
                        var failures = Math.Min(Interlocked.Increment(ref _compatibilityRefreshConsecutiveFailures), 8);
                        var backoffMinutes = Math.Min(
                            CompatibilityRefreshMaxFailureBackoff.TotalMinutes,
                            CompatibilityRefreshFailureBackoff.TotalMinutes * Math.Pow(2, failures - 1));
                        _nextCompatibilityRefreshAttemptUtc = DateTime.UtcNow.Add(TimeSpan.FromMinutes(backoffMinutes));

                        var now = DateTime.UtcNow;
                        // The first failure of a streak is always logged; later ones are logged
                        // only after CompatibilityRefreshFailureLogCooldown, so repeated failures
                        // do not flood the log.
                        if (failures == 1 || now - _lastCompatibilityRefreshFailureLogUtc >= CompatibilityRefreshFailureLogCooldown)
                        {
                            _lastCompatibilityRefreshFailureLogUtc = now;
                            AppLog.Advertencia("Compatibilidad", "RefreshTimer",
                                "No se pudo refrescar la compatibilidad de versión: " + ex.Message,
                                resultado: "FALLA", extra: new Dictionary<string, string>
                                {
                                    ["ConsecutiveFailures"] = failures.ToString(CultureInfo.InvariantCulture),
                                    ["NextAttemptUtc"] = _nextCompatibilityRefreshAttemptUtc.ToString("O", CultureInfo.InvariantCulture)
                                });
                        }
                    }
                    finally
                    {
                        // Releasing the flag in finally lets the next tick proceed after early
                        // returns and exceptions as well as after success.
                        Interlocked.Exchange(ref _compatibilityRefreshTimerRunning, 0);
                    }
                },
                null,
                CompatibilityRefreshInitialDelay,
                CompatibilityRefreshInterval);
        }

        /// <summary>
        /// Dispose stops future ticks but does not wait for a callback that is already running;
        /// clearing the field lets the next start see no timer.
        /// </summary>
        private void StopCompatibilityRefreshTimer()
        {
            _compatibilityRefreshTimer?.Dispose();
            _compatibilityRefreshTimer = null;
        }

    /// <summary>
    /// Starts a stall detector with two parts: a dispatcher timer records a heartbeat every second
    /// on the UI thread, and a thread-pool timer probes the monitor every
    /// UiStallIncident.CheckEvery. When the UI thread blocks, heartbeats stop and the probe sees
    /// the delay grow.
    /// </summary>
    private void StartUiWatchdog()
    {
            // Stopping first discards any previous heartbeat and watchdog pair before a new
            // monitor is created.
            StopUiWatchdog();
            var responsiveness = new UiResponsivenessMonitor(
                TimeSpan.FromSeconds(25),
                TimeSpan.FromSeconds(120),
                TimeSpan.FromSeconds(45),
                incidentAfter: UiStallIncident.IncidentAfter);
            _uiResponsivenessMonitor = responsiveness;
            var incidentGate = new UiStallIncidentGate(UiStallIncident.MinInterval);
            // The UI thread id is captured now so that the background watchdog can later request
            // that thread's stack without touching the dispatcher.
            var uiThreadId = Dispatcher.Thread.ManagedThreadId;

            // A DispatcherTimer runs on the dispatcher of the thread that creates it, so this
            // method must be called on the UI thread for the heartbeat to measure the right
            // thread.
            _uiHeartbeatTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _uiHeartbeatTimer.Tick += (_, _) =>
            {
                // Each closure holds its own monitor, so ticks from a timer left over after a stop
                // or restart see a different field value and do nothing.
                if (!ReferenceEquals(_uiResponsivenessMonitor, responsiveness))
                {
                    return;
                }

                // The monitor reports whether this heartbeat ends a stall and how long that stall
                // lasted; on recovery, the stall probe and attention flag are reset so the next
                // stall is probed again.
                var recovery = responsiveness.RecordHeartbeat();
                IncidentDiagnostics.RecordUiHeartbeat();
                if (recovery.Recovered)
                {
                    IncidentDiagnostics.ClearDispatcherStallProbe();
                    _uiStallAttentionProbed = false;
                    AppLog.Info("UI", "DispatcherRecuperado",
                        "La interfaz volvió a responder.",
                        resultado: "RECUPERADO",
                        duracionMs: recovery.StallDurationMs);
                    OperationalAlerts.Observe("UI.DispatcherStall", false, "UI", "La interfaz volvió a responder.");
                    OperationalAlerts.Observe("UI.FrozenScreen", false, "UI", "La interfaz volvió a responder.");
                }
            };
            _uiHeartbeatTimer.Start();

            // Watchdog tick: it runs on the thread pool, so it keeps running while the UI thread
            // is blocked.
            _uiWatchdogTimer = new System.Threading.Timer(_ =>
            {
                // CompareExchange claims the busy flag only if it is 0; a tick can take seconds
                // when it captures stacks, so overlapping ticks are skipped rather than queued.
                if (Interlocked.CompareExchange(ref _uiWatchdogBusy, 1, 0) != 0)
                {
                    return;
                }

                try
                {
                    // The same stale-monitor check as the heartbeat: ticks belonging to a stopped
                    // watchdog exit here.
                    if (!ReferenceEquals(_uiResponsivenessMonitor, responsiveness))
                    {
                        return;
                    }

                    var probe = responsiveness.Probe();
                    // A rebaseline means the monitor judged the whole process or machine to have
                    // paused. The state is reset and the alerts are cleared, and this tick is not
                    // treated as a UI stall.
                    if (probe.Rebaselined)
                    {
                        IncidentDiagnostics.ClearDispatcherStallProbe();
                        _uiStallAttentionProbed = false;
                        OperationalAlerts.Observe("UI.DispatcherStall", false, "UI",
                            "La supervisión de la interfaz se reanudó después de una pausa del proceso.");
                        OperationalAlerts.Observe("UI.FrozenScreen", false, "UI",
                            "La supervisión de la interfaz se reanudó después de una pausa del proceso.");
                        AppLog.Advertencia("UI", "WatchdogReanudado",
                            "Se reinició la referencia del watchdog después de una pausa de todo el proceso o del equipo; no se interpreta como bloqueo aislado de la interfaz.",
                            resultado: "REBASELINE",
                            duracionMs: probe.SchedulerDelayMs);
                        return;
                    }

                    // Only delays above UiStallIncident.IncidentAfter count as stalls, and never
                    // while a debugger is attached, because a breakpoint also halts heartbeats.
                    var stalled = probe.HeartbeatDelayMs > UiStallIncident.IncidentAfter.TotalMilliseconds
                        && !Debugger.IsAttached;
                    if (stalled)
                    {
                        // Work done once at the start of each stall: begin observation, run the
                        // send probe, capture the UI stack immediately, and offer an incident to a
                        // gate built with UiStallIncident.MinInterval, passing a second stack
                        // capture with an 8-second argument.
                        if (probe.StallStarted)
                        {
                            IncidentDiagnostics.BeginStallObservation();
                            // The send probe result is kept in _uiStallSendProbe so that later
                            // warnings in the same stall can append it.
                            _uiStallSendProbe = IncidentDiagnostics.MeasureDispatcherSendProbe(
                                null,
                                2000,
                                () => _uiHeartbeatTimer?.IsEnabled ?? false);
                            IncidentDiagnostics.CaptureUiThreadStack(
                                uiThreadId,
                                TimeSpan.Zero,
                                "sistemaStock");
                            UiStallIncident.TryRaise(
                                incidentGate,
                                probe,
                                () => IncidentDiagnostics.CaptureUiThreadStack(
                                    uiThreadId,
                                    TimeSpan.FromSeconds(8),
                                    "sistemaStock"));
                        }

                        var details = new Dictionary<string, string>
                        {
                            ["HeartbeatDelayMs"] = probe.HeartbeatDelayMs.ToString(CultureInfo.InvariantCulture),
                            ["SchedulerDelayMs"] = probe.SchedulerDelayMs.ToString(CultureInfo.InvariantCulture)
                        };
                        // Cloud offline diagnostics are copied in with a "CloudOffline." prefix so
                        // their keys cannot overwrite the two delay entries.
                        if (ServiceProvider?.GetService<CloudOfflineRuntimeService>() is { } cloudStallOffline)
                        {
                            foreach (var item in cloudStallOffline.GetRuntimeDiagnostics())
                            {
                                details["CloudOffline." + item.Key] = item.Value;
                            }
                        }
                        // The extra probe and stack capture for the attention level happen once
                        // per stall; _uiStallAttentionProbed is cleared only on recovery or
                        // rebaseline.
                        if (probe.RequiresAttention && !_uiStallAttentionProbed)
                        {
                            _uiStallAttentionProbed = true;
                            IncidentDiagnostics.MeasureDispatcherSendProbe(
                                null,
                                2000,
                                () => _uiHeartbeatTimer?.IsEnabled ?? false);
                            IncidentDiagnostics.CaptureUiThreadStack(
                                uiThreadId,
                                TimeSpan.FromSeconds(8),
                                "sistemaStock");
                        }
                        // The dispatcher-stall alert is active only while the probe says attention
                        // is required; shorter stalls report it as inactive.
                        OperationalAlerts.Observe("UI.DispatcherStall", probe.RequiresAttention, "UI",
                            "La interfaz dejó de responder durante más de dos minutos.",
                            probe.HeartbeatDelayMs, details);
                        // How often the warning is logged is decided by the monitor through
                        // WarningDue, not by this tick.
                        if (probe.WarningDue)
                        {
                            var sendProbe = _uiStallSendProbe;
                            AppLog.Advertencia("UI", "DispatcherStall",
                                "El hilo de interfaz de usuario parece no estar respondiendo: no se detectó actividad del dispatcher."
                                + (sendProbe == null ? string.Empty : " Prueba Send=" + sendProbe + "."),
                                resultado: "STALL",
                                duracionMs: probe.HeartbeatDelayMs,
                                extra: details);
                        }
                    }
                    else
                    {
                        // On a healthy check, both UI alerts are reported inactive.
                        OperationalAlerts.Observe("UI.DispatcherStall", false, "UI", "La interfaz funciona con normalidad.");
                        OperationalAlerts.Observe("UI.FrozenScreen", false, "UI", "La interfaz funciona con normalidad.");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are only written to the emergency log; the timer keeps ticking
                    // and the finally block still releases the busy flag.
                    AppLog.WriteEmergency("UiWatchdog=" + ex);
                }
                finally
                {
                    // Volatile.Write publishes the release of the busy flag to whichever
                    // thread-pool thread runs the next tick.
                    Volatile.Write(ref _uiWatchdogBusy, 0);
                }
            }, null, UiStallIncident.CheckEvery, UiStallIncident.CheckEvery);
        }

        /// <summary>
        /// Clearing _uiResponsivenessMonitor makes any heartbeat or watchdog closure that is still
        /// running return at its ReferenceEquals check.
        /// </summary>
        private void StopUiWatchdog()
        {
            _uiHeartbeatTimer?.Stop();
            _uiHeartbeatTimer = null;
            _uiWatchdogTimer?.Dispose();
            _uiWatchdogTimer = null;
            _uiResponsivenessMonitor = null;
        }

        /// <summary>
        /// A one-off compatibility check used by the post-login warmup. It uses the same 8-second
        /// budget as the timer; non-MySQL engines only clear the version floor.
        /// </summary>
        private async Task CheckForOutdatedDeviceAsync(IDatabaseHelper dbHelper)
        {
            if (!Settings.Default.DbEngine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                SetMySqlVersionFloor(null);
                return;
            }

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await RefreshCompatibilityStatusAsync(dbHelper, cancellationToken: cts.Token);
                ShowHeldPausedPromotionIfNeeded(dbHelper);
            }
            catch (OperationCanceledException)
            {
                // Any cancellation here pushes the shared gate forward by the base backoff, so the
                // periodic timer does not retry right after a timed-out warmup.
                _nextCompatibilityRefreshAttemptUtc = DateTime.UtcNow.Add(CompatibilityRefreshFailureBackoff);
                AppLog.Advertencia("Compatibilidad", "DeferredCompatibilityTimeout", "El chequeo diferido de compatibilidad fue cancelado por timeout.", resultado: "TIMEOUT", duracionMs: 8000, extra: new Dictionary<string, string>
                {
                    ["NextAttemptUtc"] = _nextCompatibilityRefreshAttemptUtc.ToString("O", CultureInfo.InvariantCulture),
                    ["TimeoutSegundos"] = "8"
                });
            }
            catch (Exception ex)
            {
                // Other errors are logged with their type and message but leave the gate
                // untouched.
                AppLog.Advertencia("Compatibilidad", "DeferredCompatibilityWarmup", "No se pudo registrar/verificar la version del dispositivo en el chequeo diferido.", resultado: "FALLA", extra: new Dictionary<string, string>
                {
                    ["Error"] = ex.Message,
                    ["Tipo"] = ex.GetType().Name
                });
            }
        }

        /// <summary>
        /// Post-login warmups. The Exchange lets only the first call proceed, and this method never
        /// resets the flag.
        /// </summary>
        private async Task RunPostLoginWarmupsAsync()
        {
            if (Interlocked.Exchange(ref _postLoginWarmupsStarted, 1) == 1)
            {
                return;
            }

            try
            {
                // After a 5-second delay, three independent steps run in order, each in its own
                // try, so a failure in one does not stop the others.
                await Task.Delay(TimeSpan.FromSeconds(5));

                var dbHelper = ServiceProvider?.GetService(typeof(IDatabaseHelper)) as IDatabaseHelper;
                if (dbHelper != null)
                {
                    await CheckForOutdatedDeviceAsync(dbHelper);
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Startup", "DeferredCompatibilityWarmup", "No se pudo completar el chequeo diferido de compatibilidad: " + ex.Message, resultado: "FALLA");
            }

            try
            {
                // The copy runs on the thread pool so its synchronous work does not block the
                // awaiting caller.
                await Task.Run(() => PreciosClarosDataSource.EnsureDbCopied());
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Startup", "DeferredPreciosClarosWarmup", "No se pudo completar la copia diferida de PreciosClaros: " + ex.Message, resultado: "FALLA");
            }

            try
            {
                await WarmStockDataDeferredAsync();
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Startup", "DeferredStockWarmup", "No se pudo completar la precarga diferida de Stock: " + ex.Message, resultado: "FALLA");
            }
        }

    /// <summary>
    /// Preloads the saved view preference for the "VerStock.Productos" grid for the current user.
    /// It returns quietly when there is no database helper or the user id is 0 or less, and it
    /// allows 15 seconds.
    /// </summary>
    private static async Task PrecargarPreferenciaVistaStockAsync()
    {
            try
            {
                var dbHelper = ServiceProvider?.GetService(typeof(IDatabaseHelper)) as IDatabaseHelper;
                if (dbHelper == null)
                {
                    return;
                }

                var idUsuario = CurrentUser?.Id ?? 0;
                if (idUsuario <= 0)
                {
                    return;
                }

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // ConfigureAwait(false) lets the rest of the method continue on the thread pool
                // instead of returning to the UI thread.
                await CardGridHost.PrecargarPreferenciaVistaAsync(
                    dbHelper,
                    idUsuario,
                    "VerStock.Productos",
                    cts.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Silencioso: si falla la precarga, la navegación continúa con el flujo normal.
            }
        }

    /// <summary>
    /// Deferred stock preload. It is skipped on low-end or resource-constrained machines; otherwise
    /// it waits 2.5 seconds and gives up if a mirror-sensitive operation is active or if an
    /// interactive stock load happened within StockDeferredWarmupSkipWindow.
    /// </summary>
    private static async Task WarmStockDataDeferredAsync()
        {
            if (SystemResourceHelper.IsLowEndHardware || UiRenderSafetyHelper.IsResourceConstrainedModeEnabled)
            {
                return;
            }

            var dbHelper = ServiceProvider?.GetService(typeof(IDatabaseHelper)) as IDatabaseHelper;
            if (dbHelper == null)
            {
                return;
            }

            await Task.Delay(2500).ConfigureAwait(false);
            if (IsMirrorSensitiveOperationActive)
            {
                return;
            }
            if (WasInteractiveStockLoadRecent(StockDeferredWarmupSkipWindow))
            {
                return;
            }

            var sw = Stopwatch.StartNew();
            // One 45-second token covers the preference preload and both stock queries together.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));

            try
            {
                var idUsuario = CurrentUser?.Id ?? 0;
                if (idUsuario > 0)
                {
                    // Errors in the preference preload are swallowed so that the stock queries
                    // below still run.
                    await CardGridHost.PrecargarPreferenciaVistaAsync(
                        dbHelper,
                        idUsuario,
                        "VerStock.Productos",
                        cts.Token).ConfigureAwait(false);
                }
            }
            catch
            {
                // Precarga no crítica.
            }

            // The service is resolved only so that it is created now; the instance is discarded
            // and any failure is ignored.
            try { _ = ServiceProvider?.GetService<IGeminiService>(); } catch (Exception) { }

            // Loads the filter options with the current variant setting, then page 1 with 50 rows
            // and no breakdown. The results are not used here, and errors or cancellation
            // propagate to RunPostLoginWarmupsAsync, which logs them.
            await Task.Run(async () =>
            {
                var showVariants = VariantModeHelper.AreVariantsEnabled();
                await dbHelper.GetStockFilterOptionsAsync(showVariants, cts.Token);
                await dbHelper.GetStockPageAsync(new StockPageQuery
                {
                    PageNumber = 1,
                    PageSize = 50,
                    MostrarDesglose = false,
                    IncludeAllRows = false
                }, cts.Token);
            }, cts.Token).ConfigureAwait(false);

            sw.Stop();
        }

        /// <summary>
        /// Applies the minimum and recommended versions sent from the cloud. If the running
        /// assembly version cannot be parsed, nothing is stored at all.
        /// </summary>
        public static void ApplyCloudVersionPolicy(string minVersion, string recommendedVersion, string source)
        {
            var currentVersion = TryParseVersionSafe(UpdateChecker.GetAssemblyVersion());
            if (currentVersion == null)
            {
                return;
            }

            var minDesktop = TryParseVersionSafe(minVersion);
            var targetVersion = TryParseVersionSafe(recommendedVersion);

            // An unparsable or blank minimum becomes null and replaces any earlier floor before
            // the compatibility status is reevaluated.
            _cloudMinDesktopVersion = minDesktop;
            _cloudMinVersionSource = source;
            ReevaluateCompatibilityStatus();

            // Aviso proactivo de nueva versión disponible
            if (targetVersion != null && currentVersion < targetVersion)
            {
                if (_cloudVersionNoticeShown)
                {
                    return;
                }

                // The flag is set before the message box appears, so the notice is shown at most
                // once per process, even if a newer recommendation arrives later.
                _cloudVersionNoticeShown = true;
                CustomMessageBox.ShowInfo(
                    "Hay una actualización recomendada para PRIRATO.\n\n" +
                    $"Versión actual: {currentVersion}\n" +
                    $"Versión recomendada: {targetVersion}",
                    "Actualización recomendada");
            }
        }

        /// <summary>
        /// Trims the text and returns null for null, blank or unparsable input; Version.TryParse
        /// needs two to four numeric parts, so "5" gives null while "5.0" parses.
        /// </summary>
        private static Version? TryParseVersionSafe(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return Version.TryParse(value.Trim(), out var parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Decides whether an insert failed because the value already exists. It checks the
        /// dedicated exception, then MySQL error 1062 (duplicate entry), then SQLite constraint
        /// codes, and finally the message text.
        /// </summary>
        private static bool IsDuplicateUsernameException(Exception ex)
        {
            if (ex is DuplicateUsernameException)
            {
                return true;
            }

            if (ex is MySqlException mySqlEx && mySqlEx.Number == 1062)
            {
                return true;
            }

            // The generic Constraint code also covers other constraint failures, such as NOT NULL
            // or foreign keys, so those are treated as duplicates too.
            if (ex is SQLiteException sqliteEx &&
                (sqliteEx.ResultCode == SQLiteErrorCode.Constraint ||
                 sqliteEx.ResultCode == SQLiteErrorCode.Constraint_Unique))
            {
                return true;
            }

            // The case-insensitive text match catches wrapped errors; for example, "UNIQUE
            // constraint failed" matches.
            var message = ex.Message ?? string.Empty;
            return message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("Duplicate", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true when the caller can continue, either after a successful setup or with the
        /// offline mirror, and false when startup should stop. The simple reconnection screen comes
        /// first; if it does not succeed, the code falls through to logging, the cloud offline
        /// fallback and the advanced configuration window.
        /// </summary>
        private async Task<bool> HandleDatabaseErrorAsync(IDatabaseHelper dbHelper, MySqlException ex)
        {
            // While the application is restarting, no dialogs are opened and the caller is told
            // not to continue.
            if (IsRestarting) return false;

            var config = DbConfigHelper.GetEffectiveMySqlConfig();

            var modoReconexion = ClasificarReconexion(config);
            if (modoReconexion != ModoReconexion.Ninguno)
            {
                AppLog.Info("Startup", "ReconexionSimple",
                    "Se abre la pantalla simple de reconexión antes del panel avanzado.",
                    extra: new Dictionary<string, string>
                    {
                        ["Host"] = config.Host,
                        ["Port"] = config.Port.ToString(),
                        ["Database"] = config.Database,
                        ["Modo"] = modoReconexion.ToString()
                    });
                var reconectarWindow = new ReconectarServidorWindow(modoReconexion)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };

                // ShowDialog returns bool?, so only an explicit true counts as reconnected;
                // closing the window gives null.
                var reconectado = reconectarWindow.ShowDialog() == true;
                if (reconectado)
                {
                    try
                    {
                        // Only a MySqlException from setup is handled here; any other exception
                        // propagates to the caller.
                        await dbHelper.EnsureDatabaseSetupAsync();
                        return true;
                    }
                    catch (MySqlException algunError)
                    {
                        AppLog.Error("Startup", "ReconexionSimpleSetup", "La reconexión simple conectó, pero el setup de base de datos falló.",
                            algunError, "FALLA");
                        ErrorReportHelper.ShowError(algunError,
                            "No se pudo conectar al servidor MySQL. Verifique host, puerto y credenciales.",
                            "Error de Base de Datos");
                        return false;
                    }
                }

                // Reaching this point means the simple screen closed without success, so the full
                // error path follows.
                AppLog.Info("Startup", "ReconexionSimple", "El usuario salió de la reconexión simple o abrió la configuración avanzada.", "AVANZADO");
            }

            AppLog.Error("Startup", "MySqlConnect", "Error conectando MySQL al iniciar.", ex, "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["Host"] = config.Host,
                    ["Port"] = config.Port.ToString(),
                    ["Database"] = config.Database,
                    ["User"] = config.User,
                    ["IsCloudMode"] = config.IsCloudMode ? "true" : "false",
                    ["SslMode"] = Settings.Default.DbSslMode
                });

            // In cloud mode, a client-side connectivity error with a ready local mirror switches
            // to offline continuity and returns true without showing any dialog.
            if (config.IsCloudMode && ErrorReportHelper.IsClientConnectivityError(ex))
            {
                var cloudOffline = ServiceProvider?.GetService<CloudOfflineRuntimeService>();
                if (cloudOffline is { Enabled: true, IsMirrorReady: true })
                {
                    cloudOffline.MarkConnectionLostFromInvocationFailure();
                    AppLog.Advertencia("Startup", "MySqlConnectCloudOfflineFallback",
                        "No se abrió configuración de base en modo nube porque la continuidad offline tiene espejo local listo.",
                        "FALLBACK",
                        extra: new Dictionary<string, string>
                        {
                            ["Detalle"] = ex.Message
                        });
                    return true;
                }
            }

            ErrorReportHelper.ShowError(ex,
                "No se pudo conectar al servidor MySQL. Verifique los datos ingresados.",
                "Error de Base de Datos");
            var configuradorWindow = new ConfigurarBaseDatos
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            // Cancelling the advanced configuration window ends recovery with false; accepting it
            // retries the database setup once.
            var configurado = configuradorWindow.ShowDialog() == true;
            if (!configurado)
            {
                return false;
            }

            try
            {
                await dbHelper.EnsureDatabaseSetupAsync();
                return true;
            }
            catch (MySqlException algunError)
            {
                ErrorReportHelper.ShowError(algunError,
                    "No se pudo conectar al servidor MySQL. Verifique host, puerto y credenciales.",
                    "Error de Base de Datos");
                return false;
            }
        }

        /// <summary>
        /// Chooses the reconnection screen. It returns Ninguno for a non-MySQL engine, a blank host
        /// or any exception, and Nube whenever cloud mode is set; otherwise the result depends on
        /// the role and on whether the host is local.
        /// </summary>
        internal static ModoReconexion ClasificarReconexion(MySqlConfig config)
        {
            try
            {
                if (!string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase))
                {
                    return ModoReconexion.Ninguno;
                }

                if (string.IsNullOrWhiteSpace(config.Host))
                {
                    return ModoReconexion.Ninguno;
                }

                // Un IP remoto configurado en modo nube es la promesa de acceso global:
                // nunca debe degradarse al soporte LAN porque un técnico tenga valores viejos.
                if (config.IsCloudMode)
                {
                    return ModoReconexion.Nube;
                }

                var isHost = string.Equals(Settings.Default.DbRole, "Host", StringComparison.OrdinalIgnoreCase);
                var apuntaLocal = IsLocalHost(config.Host);
                // With role Host, a local host gives Nube and a remote host gives Ninguno; with
                // any other role, a non-local host gives Cliente and a local host gives Ninguno.
                return (isHost ? apuntaLocal : !apuntaLocal)
                    ? (isHost ? ModoReconexion.Nube : ModoReconexion.Cliente)
                    : ModoReconexion.Ninguno;
            }
            catch
            {
                return ModoReconexion.Ninguno;
            }
        }

        /// <summary>
        /// A shorthand for the true-or-false question of whether any simple reconnection mode
        /// applies.
        /// </summary>
        private static bool DebemosMostrarReconexionSimple(MySqlConfig config)
            => ClasificarReconexion(config) != ModoReconexion.Ninguno;

        /// <summary>
        /// The event can be raised off the UI thread, so the prompt is queued on the dispatcher;
        /// the application shuts down only when the user's choice returns Close.
        /// </summary>
        private void CloudConnectionService_TenantSuspended(object? sender, sistemaStock.Services.CloudSuspensionDetectedEventArgs e)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (CloudSuspensionFallbackHelper.PromptAndApply(e.Message, true)
                        == CloudSuspensionFallbackResult.Close)
                    {
                        Shutdown();
                    }
                }));
            }
            catch (Exception algunError)
            {
                AppLog.Error("Cloud", "TenantSuspended",
                    "No se pudo mostrar el fallback local por suspension cloud.", algunError);
            }
        }

        /// <summary>
        /// Loads the saved theme, applies it, then refreshes the caption button icons when the main
        /// window is the application's own MainWindow type.
        /// </summary>
        private void CargarYAplicarTemaGuardado()
        {
            try
            {
                string temaGuardado = ObtenerTemaGuardado();
                CambiarTema(temaGuardado);

                if (MainWindow is Ventanas.MainWindow mainWindow)
                {
                    mainWindow.ActualizarIconosBotonesCaption();
                }
            }
            catch { }
        }
    }
}
