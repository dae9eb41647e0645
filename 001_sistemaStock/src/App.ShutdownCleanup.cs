/*
 * This is the shutdown and recovery side of the WPF application class. The central routine tears
 * the process down in a fixed order: it stops the watchdogs and logging, ends the cloud session,
 * and releases or snapshots pending stock. It then stops the background services and the host,
 * re-encrypts the SQLite file, removes the lock file and mutex, and finally launches any pending
 * installer. At startup, a separate routine reconciles pending Point checkouts. The dispatcher
 * exception handler ignores a few known UI exceptions and degrades on graphics-quota errors.
 * During shutdown it runs the cleanup itself; otherwise it enters fatal mode and closes the app.
 * Small disposable scopes decrement shared operation counters exactly once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

// Using statement needed when used somewhere in the code:
using sistemaStock.Helpers;

namespace sistemaStock
{
    /// <summary>
    /// Lógica de interacción para App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        private string _startupUpdateInstallNoticeTitle = "Actualización no completada";

        /// <summary>
        /// Runs once per process, however many callers reach it. Each stage is logged through
        /// Stage, and each failing step is caught and logged so the steps after it still run.
        /// </summary>
        private void EjecutarLimpiezaDeCierre()
        {
            // Exchange writes 1 and returns the previous value, so only the first caller sees 0.
            // Any later call, such as the one from the dispatcher handler during shutdown, returns
            // at once.
            if (Interlocked.Exchange(ref _cierreEjecutado, 1) != 0)
            {
                return;
            }

            // The UI watchdog and incident reporting are stopped before the fatal check, so they
            // stop even on the fatal path.
            StopUiWatchdog();

            IncidentReporting.Stop();

            // After a fatal failure, only the two stops above run. Stock release, service stops,
            // encryption, lock-file and mutex cleanup, and the installer launch are all skipped.
            if (BootstrapErrors.IsFatal)
            {
                AppLog.WriteEmergency("Cierre tras fallo fatal; no se ejecuta limpieza de negocio sobre estado incierto.");
                return;
            }

            System.Diagnostics.Stopwatch exitSw = System.Diagnostics.Stopwatch.StartNew();
            // Pauses the overall stopwatch while a line is written, so the "+N ms" prefix is
            // cumulative cleanup time without logging time. For example, 120 ms of work plus 30 ms
            // of writing shows +120.
            void Stage(string message)
            {
                exitSw.Stop();
                AppLog.WriteEmergency($"EjecutarLimpiezaDeCierre(+{exitSw.ElapsedMilliseconds} ms): {message}");
                exitSw.Start();
            }

            Stage("INICIADO");

            StopCompatibilityRefreshTimer();

            System.Diagnostics.Stopwatch exitStage = System.Diagnostics.Stopwatch.StartNew();
            AppLog.Shutdown();
            QueryDiagnosticsLog.Flush();
            exitStage.Stop();
            Stage($"AppLog.Shutdown/QueryDiagnosticsLog.Flush completado en {exitStage.ElapsedMilliseconds} ms.");

            exitStage.Restart();
            try
            {
                // ServiceProvider may be null, and GetService returns null when the service is not
                // registered; either way the cloud step is skipped.
                var cloud = ServiceProvider?.GetService<Services.ICloudConnectionService>();
                if (cloud != null && cloud.IsRegistered)
                {
                    Stage("Unregistering cloud session...");

                    // Detener el heartbeat ANTES del unregister: nada debe re-registrar durante el proceso.
                    cloud.StopHeartbeat();

                    // Capturar los valores antes de limpiar Settings.
                    var capturedSessionId = Settings.Default.CloudSessionId;
                    // The session id is read before the setting is cleared just below, so the
                    // remote unregister still gets the old id. A null endpoint is passed as an
                    // empty string.
                    var capturedEndpoint = CloudSecretsConfig.GetSignEndpoint() ?? string.Empty;

                    // Limpiar la sesión logueada localmente.
                    Settings.Default.CloudSessionId = string.Empty;
                    // The cleared session is saved before the remote call, so the local logout
                    // stands even if the unregister hangs.
                    UserSettingsSaveHelper.TrySaveFromCaller(true);

                    // With no stored session id there is nothing to unregister remotely, and only
                    // the local clearing happens.
                    if (!string.IsNullOrEmpty(capturedSessionId))
                    {
                        // Fire-and-forget con timeout de 8s.
                        var unregisterTask = Task.Run(() => {
                            try
                            {
                                // Any exception from the remote call becomes false, so the task
                                // never faults when WaitAny observes it.
                                return cloud.UnregisterAsync(capturedSessionId, capturedEndpoint).GetAwaiter().GetResult();
                            }
                            catch
                            {
                                return false;
                            }
                        });
                        // WaitAny returns 0 if the task finished within 8 seconds and -1 on
                        // timeout. After a timeout, the task is left running and not awaited
                        // again.
                        var completed = Task.WaitAny(new Task[] { unregisterTask }, TimeSpan.FromSeconds(8));
                        if (completed == 0)
                            Stage("Cloud session unregistered successfully.");
                        else
                            Stage("Cloud session unregister timed out (8s).");
                    }
                }
            }
            catch (Exception exCloudUnregister)
            {
                // Failures in the service lookup, StopHeartbeat or the settings save land here and
                // do not stop the remaining cleanup.
                Stage("Error unregistering cloud session: " + exCloudUnregister.Message);
            }

            exitStage.Stop();
            Stage($"Cloud session unregister flow completado en {exitStage.ElapsedMilliseconds} ms.");

            StopDemoTimer();

            // The lock file keeps existing while the steps below run; it is deleted only after
            // database encryption. Write errors are ignored.
            if (!string.IsNullOrEmpty(_dbLockPath))
            {
                try
                {
                    // Mantener existencia pero reseteamos contenido por si acaso
                    File.WriteAllText(_dbLockPath, "lock");
                }
                catch { }
            }

            // During a database-recovery restart, pending stock is kept as a local snapshot
            // instead of being written to the damaged database. The result only selects which
            // message is logged.
            if (IsDatabaseRecoveryRestarting)
            {
                bool snapshotConservado = GuardarStockPendienteSeguro(
                    "OnExit.SqliteCorrupta",
                    new InvalidOperationException("Se omite la escritura en la base dañada durante el reinicio de recuperación."));

                Stage(snapshotConservado
                    ? "Stock pendiente conservado localmente; se omitió escribir en la base SQLite dañada."
                    : "No se pudo verificar el snapshot de stock pendiente; se omitió escribir en la base SQLite dañada y se dejó constancia del riesgo.");
            }
            else
            {
                // The release gets a 6-second token. IsCancellationRequested becomes true once
                // those 6 seconds pass, whether or not the release observed the token.
                using var shutdownCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                var sw = System.Diagnostics.Stopwatch.StartNew();
                LiberarStockPendienteSegura("OnExit", shutdownCts.Token);
                if (shutdownCts.IsCancellationRequested)
                {
                    Stage("Cancelada la liberacion de stock pendiente por timeout en OnExit.");
                }
                sw.Stop();
                Stage($"LiberarStockPendienteSegura completado en {sw.ElapsedMilliseconds} ms.");
            }

            // Each background service is stopped only if it exists and its started flag is set.
            // For the AFIP queue, the offline replay signal is detached and the queue token
            // cancelled before StopAsync.
            if (_afipQueueService != null && _afipQueueStarted)
            {
                try
                {
                    DetachCloudOfflineAfipReplaySignal();
                    _afipQueueCts?.Cancel();
                    // StopAsync receives CancellationToken.None and is awaited synchronously, so
                    // this thread waits for as long as the stop takes.
                    _afipQueueService.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
                    Stage("AfipQueueService detenido.");
                }
                catch (Exception exStop)
                {
                    Stage("Error deteniendo AfipQueueService: " + exStop.Message);
                }
            }

            if (_leyendaFiscalRefreshService != null && _leyendaFiscalRefreshStarted)
            {
                try
                {
                    _leyendaFiscalRefreshService.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
                    Stage("LeyendaFiscalRefreshService detenido.");
                }
                catch (Exception exStop)
                {
                    Stage("Error deteniendo LeyendaFiscalRefreshService: " + exStop.Message);
                }
            }

            // Same pattern as the AFIP queue: cancel the monitor's own token, then block on
            // StopAsync.
            if (_afipHealthMonitorService != null && _afipHealthMonitorStarted)
            {
                try
                {
                    Stage("Deteniendo monitor de servicios de ARCA...");
                    _afipHealthMonitorCts?.Cancel();
                    _afipHealthMonitorService.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
                    Stage("AfipHealthMonitorService detenido.");
                }
                catch (Exception exStop)
                {
                    Stage("Error deteniendo el monitor de servicios de ARCA: " + exStop.Message);
                }
            }

            if (this._host != null)
            {
                try
                {
                    // Detener el Host con timeout de 4s para que no quede colgado en hilos de IHostedService
                    var timeout = TimeSpan.FromSeconds(4);
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Task.Run keeps the StopAsync continuations off this thread's synchronization
                    // context while it blocks on the result. The host is given 4 seconds to stop
                    // its hosted services.
                    Task.Run(async () => await this._host.StopAsync(timeout)).GetAwaiter().GetResult();
                    this._host.Dispose();
                    sw.Stop();
                    // Timeout is inferred from total elapsed time, including Dispose. For example,
                    // 3.9 s stopping plus 0.2 s disposing reads 4100 ms and is logged as a
                    // timeout.
                    bool timedOut = sw.Elapsed >= timeout;
                    Stage($"Host dispuesto tras {sw.ElapsedMilliseconds} ms{(timedOut ? " (timeout alcanzado)" : string.Empty)}.");
                }
                catch (Exception exHost)
                {
                    Stage("Excepcion al disponer del Host en OnExit: " + exHost.Message);
                }
            }

            // Encriptar y borrar temporal solo si existe el archivo temporal y se pudo conseguir la clave
            if (_decryptedDbPath != null && _encryptedDbPath != null && _dbKey != null && File.Exists(_decryptedDbPath))
            {
                try
                {
                    var encryptionStart = System.Diagnostics.Stopwatch.StartNew();
                    bool encryptedOk = TryEncryptSqliteDatabase(_decryptedDbPath, _encryptedDbPath, _dbKey, true);

                    // The plaintext copy is deleted only when encryption reports success; errors
                    // from the delete are swallowed.
                    if (encryptedOk)
                    {
                        try
                        {
                            File.Delete(_decryptedDbPath);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    encryptionStart.Stop();
                    Stage($"TryEncryptSqliteDatabase completado en {encryptionStart.ElapsedMilliseconds} ms.");
                }
                catch (Exception exEncrypt)
                {
                    Stage("Error al encriptar la base de datos al salir: " + exEncrypt.Message);
                }
            }

            // The lock file is removed only after encryption has finished writing the database
            // files.
            if (!string.IsNullOrEmpty(_dbLockPath))
            {
                try
                {
                    File.Delete(_dbLockPath);
                }
                catch { }
            }

            if (_instanceMutex != null)
            {
                try
                {
                    // ReleaseMutex throws when the calling thread does not own the mutex. That
                    // exception is ignored, and Dispose still runs.
                    _instanceMutex.ReleaseMutex();
                }
                catch { }
                _instanceMutex.Dispose();
            }

            // If another install is already running, the pending path is cleared, so the launch
            // block below is skipped.
            if (!string.IsNullOrWhiteSpace(_pendingInstallerLaunchPath) && UpdateAttemptTracker.IsInstallInProgress())
            {
                Stage("Se omite el instalador pendiente: ya hay una instalación en curso (SetupMutex o marca reciente).");
                _pendingInstallerLaunchPath = null;
            }

            if (!string.IsNullOrWhiteSpace(_pendingInstallerLaunchPath))
            {
                try
                {
                    var pendingInstallerPath = _pendingInstallerLaunchPath!;
                    var expectedInstallerSha256 = _pendingInstallerSha256;
                    // With no expected hash, this exception goes to the generic catch at the end:
                    // it is logged, the launch marker is cleared, and nothing is launched.
                    if (string.IsNullOrWhiteSpace(expectedInstallerSha256))
                    {
                        throw new InvalidOperationException("No hay SHA-256 esperado para el instalador pendiente; no se lanza sin poder verificarlo.");
                    }

                    // The helper receives the source path, Stage as its log callback and the
                    // expected SHA-256, and returns the path to launch. An integrity failure is
                    // caught separately below.
                    var launchablePath = InstallerLaunchPathHelper.PrepareForExternalLaunch(pendingInstallerPath, msg => Stage(msg), expectedInstallerSha256);
                    var launchableDirectory = Path.GetDirectoryName(launchablePath);
                    bool sourcePathExists = File.Exists(pendingInstallerPath);
                    bool directoryExists = !string.IsNullOrWhiteSpace(launchableDirectory) && Directory.Exists(launchableDirectory);
                    // The run log goes next to the launch path when that directory exists,
                    // otherwise to the temp folder. It is named installer-run- plus a
                    // yyyyMMdd-HHmmss local timestamp.
                    var installerLogPath = Path.Combine(
                        directoryExists ? launchableDirectory! : Path.GetTempPath(),
                        $"installer-run-{DateTime.Now:yyyyMMdd-HHmmss}.log");

                    Stage($"Intentando relanzar instalador pendiente. SourcePath={pendingInstallerPath}; LaunchPath={launchablePath}; SourceFileExists={sourcePathExists}; Directory={launchableDirectory}; DirectoryExists={directoryExists}; InstallerLogPath={installerLogPath}");

                    // Existence is checked on the prepared source path, not on the returned launch
                    // path.
                    if (!sourcePathExists)
                    {
                        throw new FileNotFoundException("No se encontró el instalador preparado al salir.", pendingInstallerPath);
                    }

                    if (!string.IsNullOrWhiteSpace(_pendingInstallerTargetVersion))
                    {
                        // The launching marker records the target and current versions before any
                        // start attempt. If both start attempts fail, the catch below clears it.
                        UpdateAttemptTracker.TryMarkInstallerLaunching(_pendingInstallerTargetVersion, UpdateChecker.GetCurrentVersion());
                    }

                    try
                    {
                        // The first attempt uses shell execute with a silent, no-restart install
                        // and an explicit log path.
                        var installerStartInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = launchablePath,
                            UseShellExecute = true,
                            Arguments = $"/SILENT /NORESTART /LOG=\"{installerLogPath}\""
                        };

                        if (directoryExists)
                        {
                            installerStartInfo.WorkingDirectory = launchableDirectory;
                        }

                        System.Diagnostics.Process.Start(installerStartInfo);
                    }
                    catch (Exception exDirectStart)
                    {
                        Stage($"Fallo relanzando instalador con ShellExecute directo: {exDirectStart.Message}. Se intentará fallback cmd/start.");
                        // The fallback runs cmd's start with embedded double quotes doubled. The
                        // leading empty quoted argument is start's window title, so the quoted
                        // installer path is not taken as the title.
                        var escapedFile = launchablePath.Replace("\"", "\"\"");
                        var escapedDirectory = (launchableDirectory ?? string.Empty).Replace("\"", "\"\"");
                        var escapedLog = installerLogPath.Replace("\"", "\"\"");
                        var directStartArgs = directoryExists
                            ? $"/C start \"\" /D \"{escapedDirectory}\" \"{escapedFile}\" /SILENT /NORESTART /LOG=\"{escapedLog}\""
                            : $"/C start \"\" \"{escapedFile}\" /SILENT /NORESTART /LOG=\"{escapedLog}\"";

                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = directStartArgs,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                        });
                    }

                    Stage("Instalador relanzado al salir: " + launchablePath);
                    // Prepared update state is cleared only after one of the start calls returned
                    // without throwing.
                    UpdateChecker.ClearPreparedUpdateState();
                }
                catch (InstallerLaunchIntegrityException exIntegrity)
                {
                    Stage("No se lanzó el instalador pendiente: " + exIntegrity.Message);
                    UpdateChecker.DiscardPreparedInstaller(_pendingInstallerLaunchPath);
                    UpdateAttemptTracker.TryClearInstallerLaunched();
                }
                catch (Exception exRelauncher)
                {
                    Stage("No se pudo relanzar el instalador pendiente: " + exRelauncher.Message);
                    UpdateAttemptTracker.TryClearInstallerLaunched();
                }
            }

            Stage("FINALIZADO");
            AppLog.Info("Sistema", "CierreCompletado", "Finalizó la limpieza de cierre.", "OK");
        }

        /// <summary>
        /// The Point integration is configured with a dataset-id provider from the database helper;
        /// if that fails, no recovery is attempted. With zero pending checkouts it returns without
        /// logging. Otherwise it reconciles under a 15-second token and logs the count read before
        /// recovery. Errors are logged with the base exception message and never rethrown.
        /// </summary>
        private static async Task RecuperarCobrosPointEnInicioAsync(IDatabaseHelper dbHelper)
        {
            try
            {
                PointIntegrationFactory.Configure(new DbPointDatasetIdProvider(dbHelper));
            }
            catch (Exception exIdentity)
            {
                AppLog.Advertencia("Startup", "PointConfigurar", "No se pudo preparar la identidad de la integración de Mercado Pago Point.", "FALLA", extra: new Dictionary<string, string> { ["Error"] = exIdentity.Message });
                return;
            }

            try
            {
                var pendientes = await dbHelper.GetPointCheckoutsPendientesAsync();
                if (pendientes.Count == 0)
                    return;

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await PointIntegrationFactory.Coordinator.RecoverPendingAsync(cts.Token);
                AppLog.Info(
                    "Startup",
                    "RecoverPointCheckouts",
                    $"Se reconciliaron {pendientes.Count} cobro(s) Point pendientes. No se inició ningún cobro nuevo.",
                    "OK");
            }
            catch (Exception exRecoverPoint)
            {
                AppLog.Advertencia(
                    "Startup",
                    "RecoverPointCheckouts",
                    "No se pudieron reconciliar los cobros Point pendientes; se conservan los datos locales y se podrán resolver al entrar a Ventas.",
                    "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = exRecoverPoint.GetBaseException().Message });
            }
        }

        /// <summary>
        /// Adds path to candidates only if it is non-blank, resolves to an existing directory,
        /// differs case-insensitively from targetFull and is new in visited. For example,
        /// "C:\data\..\data" and "C:\data" both resolve to "C:\data", so the second is skipped.
        /// Errors from GetFullPath are swallowed.
        /// </summary>
        private static void AddCandidateDirectory(string path, string targetFull, ISet<string> visited, ICollection<string> candidates)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                var full = Path.GetFullPath(path);
                if (!Directory.Exists(full))
                {
                    return;
                }

                if (string.Equals(full, targetFull, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (visited.Add(full))
                {
                    candidates.Add(full);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks are tried in order, and the first match decides the outcome. Three known UI
        /// exceptions are only logged; graphics-quota errors switch to reduced rendering. During
        /// shutdown the handler runs cleanup; any other exception ends the application.
        /// </summary>
        private void OnDispatcherUnhandledException(object? s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs ev)
        {
            if (IsIgnorableMaterialDesignTextBoxLayoutException(ev.Exception))
            {
                AppLog.Advertencia(
                    "Sistema",
                    "ExcepcionDispatcherMaterialDesign",
                    "Se ignora una NullReferenceException conocida de MaterialDesign en TextBoxLineCountBehavior durante layout.",
                    "IGNORADA");
                ev.Handled = true;
                return;
            }

            if (IsIgnorableDataGridBindingGroupCommitException(ev.Exception))
            {
                AppLog.Advertencia(
                    "Sistema",
                    "ExcepcionDispatcherDataGridBindingGroup",
                    "Se ignora una NullReferenceException conocida de WPF DataGrid/BindingGroup durante CommitEdit.",
                    "IGNORADA");
                ev.Handled = true;
                return;
            }

            if (IsIgnorableDataGridSortDuringEditException(ev.Exception))
            {
                AppLog.Advertencia(
                    "Sistema",
                    "ExcepcionDispatcherOrdenEnEdicion",
                    "Se descarta un ordenamiento pedido mientras la grilla tenía una edición pendiente.",
                    "IGNORADA");
                ev.Handled = true;
                return;
            }

            if (UiRenderSafetyHelper.IsGraphicsQuotaException(ev.Exception))
            {
                // The report is started without being awaited, so the handler continues at once to
                // reduced-rendering mode and the one-time warning.
                ErrorReportHelper.SendErrorReportAsync(ev.Exception);

                AppLog.Error(
                    "Sistema",
                    "ExcepcionDispatcherRecursosGraficos",
                    "Se detectó una excepción de cuota insuficiente de recursos gráficos. Se activa modo visual reducido.",
                    ev.Exception,
                    "DEGRADADO");

                UiRenderSafetyHelper.ActivateResourceConstrainedMode(
                    "DispatcherUnhandledException",
                    ev.Exception);

                UiRenderSafetyHelper.ShowQuotaWarningOnce();

                ev.Handled = true;
                return;
            }

            // Con el cierre en curso la excepción se ignora y se completa la limpieza de cierre.
            if (Current?.Dispatcher?.HasShutdownStarted == true || Current?.Dispatcher?.HasShutdownFinished == true)
            {
                AppLog.Advertencia(
                    "Sistema",
                    "ExcepcionDispatcherDuranteCierre",
                    "Se ignoró una excepción de WPF durante el cierre y se completó la limpieza antes de terminar el proceso.",
                    "CIERRE_EN_CURSO",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ev.Exception.GetType().Name });
                ev.Handled = true;
                try { EjecutarLimpiezaDeCierre(); }
                catch (Exception ex) { AppLog.WriteEmergency("CierreDesdeDispatcher=" + ex); }
                return;
            }

            // Marking the exception handled keeps WPF from ending the process on its own; the app
            // closes itself below with Shutdown.
            ev.Handled = true;

            // When EnterFatal returns false, the handler stops here, with no report, dialog or
            // Shutdown call.
            if (!BootstrapErrors.EnterFatal())
            {
                return;
            }

            ErrorReportHelper.SendErrorReportAsync(ev.Exception);
            AppLog.Critico("Sistema", "ExcepcionDispatcher", "Excepcion no controlada en Dispatcher.", ev.Exception);

            try
            {
                // Open windows are disabled so no further input reaches them while the dialog is
                // shown.
                foreach (var openWindow in Windows.Cast<System.Windows.Window>())
                {
                    openWindow.IsEnabled = false;
                }
                CustomMessageBox.Show(
                    $"Se detectó un error inesperado y PRIRATO debe cerrarse para proteger tus datos.\nAntes de repetir una operación, verificá su estado en Historial.\nReferencia: {AppLog.GetIncidentId(ev.Exception)}",
                    "PRIRATO · Cierre seguro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // In finally, so the app still shuts down with exit code -1 if disabling windows
                // or showing the dialog throws.
                Shutdown(-1);
            }
        }

        internal static void TraceStartup(string message)
        {
        }

        private void RunEnvironmentCleanup()
        {
            CleanUpEnvironmentVariables();
        }

        private async Task StartAfipQueueDeferred()
        {
            await StartAfipQueueServiceDeferredAsync();
        }

        private async Task RunPostLoginWarmups()
        {
            await RunPostLoginWarmupsAsync();
        }

        /// <summary>
        /// DebuggerHidden keeps the debugger from stepping into or stopping inside this call to the
        /// base OnStartup.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        private void BaseOnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
        }

        /// <summary>
        /// Clears a setting only when its current value is non-blank. It then records fieldName and
        /// sets changed to true. It never resets changed to false, so one flag can collect results
        /// across several calls: blank, "x", blank leaves one cleared field and changed true.
        /// </summary>
        private static void ClearSettingIfSet(Func<string> getter, Action<string> setter, string fieldName, ICollection<string> clearedFields, ref bool changed)
        {
            if (string.IsNullOrWhiteSpace(getter()))
            {
                return;
            }

            setter(string.Empty);
            clearedFields.Add(fieldName);
            changed = true;
        }

        private sealed record PausedPromotionHold(DateTime PausaHastaUtc, Version EstaPc, Version Suelo, ActualizacionesNegocioPolitica Politica);

        /// <summary>
        /// Pairs whether a promotion is held with the database version floor info, which may be
        /// null.
        /// </summary>
        private readonly record struct PausedPromotionEvaluation(bool Held, DatabaseVersionFloorInfo? Floor);

        /// <summary>
        /// Starts a Ventas watchdog scope on construction and decrements the shared critical-sale
        /// counter on Dispose. The constructor does not increment that counter, so the counter must
        /// already have been incremented when a scope is created for the count to balance.
        /// </summary>
        private sealed class SaleCriticalOperationScope : IDisposable
        {
            private readonly string _reason;
            private readonly IDisposable _watchdogScope;
            private int _disposed;

            public SaleCriticalOperationScope(string reason)
            {
                _reason = reason;
                _watchdogScope = OperationWatchdog.Begin("Ventas", "OperacionCritica", reason);
            }

            public void Dispose()
            {
                // The exchange lets only the first Dispose through, so the counter drops at most
                // once per scope even if Dispose is called again.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                Interlocked.Decrement(ref _criticalSaleOperationCount);
                _watchdogScope.Dispose();
            }
        }

        /// <summary>
        /// Same shape as the sale scope, but for the mirror-sensitive counter and a Sistema
        /// watchdog scope.
        /// </summary>
        private sealed class MirrorSensitiveOperationScope : IDisposable
        {
            private readonly string _reason;
            private readonly IDisposable _watchdogScope;
            private int _disposed;

            public MirrorSensitiveOperationScope(string reason)
            {
                _reason = reason;
                _watchdogScope = OperationWatchdog.Begin("Sistema", "OperacionSensibleMirror", reason);
            }

            public void Dispose()
            {
                // As in the sale scope, a repeated Dispose returns here without decrementing
                // again.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                Interlocked.Decrement(ref _mirrorSensitiveOperationCount);
                _watchdogScope.Dispose();
            }
        }
    }
}
