/*
 * Runs as a hosted background service that creates automatic database backups, but only on a
 * machine whose configured database role is Host. It waits until the active database is ready,
 * then loops: each pass runs TryRunBackup on a thread-pool task and then sleeps for a delay from
 * CalculateDelay. TryRunBackup checks, in order, the settings, the schedule, database readiness,
 * the portable password, the folder root and free space, then writes a timestamped auto_backup
 * file with the MySQL or the generic helper. After a successful write it prunes old files with
 * ApplyRetention, clears alerts and stores the new last-backup time in settings. Static fields
 * keep state between passes: the last attempt time, the scheduler start time, and flags that stop
 * the same dialog or warning from repeating. Failures are logged and raised as operational alerts
 * under one alert key, each carrying a diagnostics dictionary built from the current settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using System.Text.RegularExpressions;
using System.Diagnostics;
using sistemaStock;

namespace sistemaStock.Services
{
    /// <summary>
    /// Servicio en segundo plano que ejecuta el respaldo automatico de la base de datos.
    /// Lee la configuracion de respaldo desde Settings y ejecuta el backup
    /// al dia/hora configurados.
    /// </summary>
    public class BackupSchedulerService : BackgroundService
    {
        /// <summary>
        /// Used when the next execution is already in the past. The database-not-ready and
        /// missing-password paths do not record an attempt, so without this delay the loop would
        /// retry those blocked backups immediately.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Caps every sleep at one hour and is also the wait when no schedule applies. Long
        /// intervals are therefore split into hourly passes that re-read settings, so changes to
        /// frequency or folder take effect within an hour.
        /// </summary>
        private static readonly TimeSpan MaxDelay = TimeSpan.FromHours(1);
        /// <summary>
        /// Floor for short waits: a backup due in 20 seconds waits one full minute instead.
        /// </summary>
        private static readonly TimeSpan MinDelay = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Overdue alerts are suppressed for this long after the scheduler starts, so a machine
        /// that was off does not alert before its catch-up backup has had a chance to run.
        /// </summary>
        private static readonly TimeSpan StartupCatchUpGrace = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Number of finished backups with the same extension that ApplyRetention keeps.
        /// </summary>
        internal const int AutomaticBackupsToKeep = 30;
        /// <summary>
        /// 1 GiB (1024 × 1024 × 1024 bytes), compared against the drive's available free space
        /// before writing.
        /// </summary>
        internal const long MinimumFreeBytesForAutomaticBackup = 1_073_741_824;
        private const string AlertaFalloDeRespaldo = "Respaldo.FalloAutomatico";
        /// <summary>
        /// This key is only ever observed as false here, which keeps clearing any alert still open
        /// under it.
        /// </summary>
        private const string AlertaRespaldoVencidoLegacy = "Respaldo.SinCopiaReciente";
        /// <summary>
        /// Guards _storageAlertPending so that at most one low-space dialog is queued on the UI
        /// dispatcher at a time.
        /// </summary>
        private static readonly object _storageAlertLock = new();
        private static bool _storageAlertPending;
        /// <summary>
        /// Set when a write is about to start and when a pass is skipped for low space. It lives
        /// only in memory, so after a restart the schedule falls back to LastAutoBackup alone.
        /// </summary>
        private static DateTime _lastAutomaticBackupAttempt = DateTime.MinValue;
        /// <summary>
        /// MinValue means the scheduler has not passed the Host check; ShouldAlertOverdueBackup
        /// treats that as "never alert".
        /// </summary>
        private static DateTime _schedulerStartedAt = DateTime.MinValue;
        /// <summary>
        /// Together with _lastUnavailableBackupFolder, this limits the folder dialog to one per
        /// folder path until a backup succeeds.
        /// </summary>
        private static bool _backupFolderAlertShown;
        /// <summary>
        /// Makes the missing-password warning log once, until a pass finds a password and resets
        /// it.
        /// </summary>
        private static bool _backupPasswordAlertShown;
        private static string _lastUnavailableBackupFolder;
        /// <summary>
        /// Leftover .tmp backups whose last write is older than this are deleted during retention.
        /// </summary>
        private static readonly TimeSpan StaleTemporaryBackupAge = TimeSpan.FromDays(1);
        /// <summary>
        /// The stamp is yyyyMMdd_HHmmss with a fixed width, so ordinal string order equals
        /// chronological order.
        /// </summary>
        private static readonly Regex AutomaticBackupNamePattern = new(
            @"^auto_backup_(?<stamp>\d{8}_\d{6})\.(?<ext>sicobak|sql)$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// No stamp is captured because temporary files are judged only by their age.
        /// </summary>
        private static readonly Regex AutomaticBackupTempNamePattern = new(
            @"^auto_backup_\d{8}_\d{6}\.(?<ext>sicobak|sql)\.tmp$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// A partir del último respaldo ya vencido, calcula la próxima pasada calendario.
        /// Así, reiniciar en medio de una hora o de un día no empuja la siguiente copia.
        /// </summary>
        private static bool TryGetNextExecution(DateTime lastBackup, string frequency, out DateTime nextExecution)
        {
            // On failure the out value is MaxValue; CalculateDelay maps this to MaxDelay.
            nextExecution = DateTime.MaxValue;
            if (string.IsNullOrWhiteSpace(frequency)) return false;

            // The text is trimmed and lower-cased before matching, so " Diariamente " works.
            // AddMonths clamps to the month's last day, so a monthly backup made on the 31st is
            // next due on the 30th of a 30-day month. "nunca" and unknown text both return false;
            // callers tell them apart earlier.
            return frequency.Trim().ToLowerInvariant() switch
            {
                "cada 1 hora" or "cada hora" => SetNext(lastBackup.AddHours(1), out nextExecution),
                "cada 6 horas" => SetNext(lastBackup.AddHours(6), out nextExecution),
                "diariamente" => SetNext(lastBackup.AddDays(1), out nextExecution),
                "semanalmente" => SetNext(lastBackup.AddDays(7), out nextExecution),
                "mensualmente" => SetNext(lastBackup.AddMonths(1), out nextExecution),
                "trimestralmente" => SetNext(lastBackup.AddMonths(3), out nextExecution),
                "nunca" => false,
                _ => false
            };
        }

        /// <summary>
        /// Lets each switch arm set the out value and return true in a single expression.
        /// </summary>
        private static bool SetNext(DateTime value, out DateTime result)
        {
            result = value;
            return true;
        }

        /// <summary>
        /// A stored time in the future, for example after the clock was moved back, is treated as
        /// "never backed up", so the next pass is due at once.
        /// </summary>
        internal static DateTime NormalizeLastBackup(DateTime lastBackup, DateTime now)
            => lastBackup > now ? DateTime.MinValue : lastBackup;

        /// <summary>
        /// Uses whichever is later, the last success or the last attempt. With an hourly frequency,
        /// a last success at 12:00 and a failed attempt at 14:00, the next run is 15:00, not an
        /// immediate retry.
        /// </summary>
        internal static bool TryGetNextAutomaticExecution(
            DateTime lastBackup, DateTime lastAttempt, string frequency, out DateTime nextExecution)
        {
            var referenceUtc = lastAttempt > lastBackup ? lastAttempt : lastBackup;
            return TryGetNextExecution(referenceUtc, frequency, out nextExecution);
        }

        /// <summary>
        /// Null means free space is unknown (a network share, a drive that is not ready, or a
        /// failed lookup) and counts as enough; only a known value below 1 GiB blocks the backup.
        /// </summary>
        internal static bool HasMinimumFreeSpace(long? availableFreeBytes)
            => availableFreeBytes is not { } bytes || bytes >= MinimumFreeBytesForAutomaticBackup;

        private static long? TryGetAvailableFreeBytes(string folder)
        {
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(folder));
                // Roots of the \\server\share form return null, so their free space is never
                // checked.
                if (string.IsNullOrWhiteSpace(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                    return null;

                var drive = new DriveInfo(root);
                return drive.IsReady ? drive.AvailableFreeSpace : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans only the folder's top level and returns how many files it deleted. Files with the
        /// other extension and unrelated names are never touched. Example: 32 .sicobak backups with
        /// keep 30 lose the two with the oldest stamps; a stale .sicobak.tmp also counts toward the
        /// result.
        /// </summary>
        internal static int ApplyRetention(
            string folder, string extension, int keep, string? protectedFile, DateTime nowUtc)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return 0;

            // A keep value of zero or below becomes 1, so the newest backup always survives.
            keep = Math.Max(1, keep);
            var removed = 0;
            // Compared as full paths, so a relative and an absolute form of the same file still
            // match.
            var protectedFullPath = string.IsNullOrWhiteSpace(protectedFile)
                ? null
                : Path.GetFullPath(protectedFile);
            var backups = new List<(string Path, string Stamp)>();

            foreach (var path in Directory.GetFiles(folder))
            {
                var fileName = Path.GetFileName(path);
                var match = AutomaticBackupNamePattern.Match(fileName);
                if (match.Success &&
                    string.Equals(match.Groups["ext"].Value, extension, StringComparison.OrdinalIgnoreCase))
                {
                    backups.Add((path, match.Groups["stamp"].Value));
                    continue;
                }

                // Reached only for names that are not finished backups.
                var tempMatch = AutomaticBackupTempNamePattern.Match(fileName);
                // nowUtc must be UTC because it is subtracted from a UTC write time. A temp file
                // written 25 hours ago is deleted; one written 23 hours ago is kept.
                if (tempMatch.Success &&
                    string.Equals(tempMatch.Groups["ext"].Value, extension, StringComparison.OrdinalIgnoreCase) &&
                    nowUtc - File.GetLastWriteTimeUtc(path) > StaleTemporaryBackupAge &&
                    TryDeleteBackupFile(path))
                {
                    removed++;
                }
            }

            // Sorting newest first and skipping keep leaves only the surplus older files to
            // delete.
            foreach (var stale in backups
                         .OrderByDescending(static item => item.Stamp, StringComparer.Ordinal)
                         .Skip(keep))
            {
                // The file just written is never deleted, even if an odd stamp order places it
                // beyond keep; in that case one extra file stays.
                if (protectedFullPath != null &&
                    string.Equals(Path.GetFullPath(stale.Path), protectedFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (TryDeleteBackupFile(stale.Path)) removed++;
            }

            return removed;
        }

        private static bool TryDeleteBackupFile(string path)
        {
            try
            {
                // Clears attributes such as read-only first, because File.Delete fails on
                // read-only files.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the status text for settings screens. "Atrasado" is judged from the last success
        /// only, with one hour of slack. Example: daily, last backup at 08:00, now 09:30 the next
        /// day: due at 08:00, and 09:30 is past 09:00, so the warning is appended.
        /// </summary>
        internal static string DescribeLastAutomaticBackup(
            DateTime lastBackup, DateTime now, string frequency, string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) ||
                string.IsNullOrWhiteSpace(frequency) ||
                string.Equals(frequency.Trim(), "Nunca", StringComparison.OrdinalIgnoreCase))
            {
                return "Los respaldos automáticos no están activados.";
            }

            if (lastBackup > now)
            {
                return "La fecha guardada del último respaldo automático está en el futuro, así que se ignora: se hará un respaldo en el próximo ciclo.";
            }

            if (lastBackup == DateTime.MinValue)
                return "Todavía no se hizo ningún respaldo automático en este equipo.";

            var description = $"Último respaldo automático: {lastBackup:dd/MM/yyyy HH:mm} ({DescribeAge(now - lastBackup)}).";
            if (TryGetNextExecution(lastBackup, frequency, out var nextExecution) && now > nextExecution.AddHours(1))
            {
                description += " Está atrasado: revisá la carpeta, el espacio libre (hacen falta 1 GB) y la contraseña de respaldos.";
            }

            return description;
        }

        /// <summary>
        /// Shows only the largest unit, truncated from the TimeSpan components: 1 h 59 min gives
        /// "hace 1 hora", and 47 h gives "hace 1 día".
        /// </summary>
        private static string DescribeAge(TimeSpan age)
        {
            if (age < TimeSpan.FromMinutes(1))
                return "hace menos de un minuto";

            if (age < TimeSpan.FromHours(1))
                return age.Minutes == 1 ? "hace 1 minuto" : $"hace {age.Minutes} minutos";

            if (age < TimeSpan.FromDays(1))
                return age.Hours == 1 ? "hace 1 hora" : $"hace {age.Hours} horas";

            return age.Days == 1 ? "hace 1 día" : $"hace {age.Days} días";
        }

        /// <summary>
        /// Calcula cuánto falta hasta la próxima ejecución exacta de respaldo automático.
        /// </summary>
        private static TimeSpan CalculateDelay(DateTime now, DateTime lastBackup, string frequency)
        {
            // Example: hourly, last backup 10:00, no later attempt, now 10:20: next is 11:00, so
            // the wait is 40 minutes. At 10:59:30 the raw 30 seconds is raised to MinDelay. For a
            // weekly schedule the wait is capped at one hour.
            lastBackup = NormalizeLastBackup(lastBackup, now);
            if (!TryGetNextAutomaticExecution(lastBackup, _lastAutomaticBackupAttempt, frequency, out var next) ||
                next == DateTime.MaxValue)
            {
                return MaxDelay;
            }

            var delay = next - now;
            // Past due means the last pass ran but did not record an attempt, so the next try
            // comes in 15 minutes rather than in a tight loop.
            if (delay <= TimeSpan.Zero) return RetryDelay;
            if (delay < MinDelay) return MinDelay;
            return delay > MaxDelay ? MaxDelay : delay;
        }

        /// <summary>
        /// Registra las fallas operativas que antes se veían solo en Trace o en un diálogo efímero.
        /// </summary>
        private static void LogWarning(string message)
        {
            Trace.TraceWarning(message);
            AppLog.Advertencia("Respaldo", "RespaldoAutomatico", message);
        }

        /// <summary>
        /// Registra en el log local y auditoría sin exponer respaldos, claves ni consultas del cliente.
        /// `sendReport` permite distinguir un error propio de la app de una condición externa
        /// del cliente, como red o nube no disponible.
        /// </summary>
        private static void LogError(string message, Exception ex, bool sendReport = true)
        {
            // With sendReport true, the exception is passed to AppLog.Error. Otherwise it becomes
            // a warning tagged "FALLA", with the exception text run through SafeLogRedactor.
            if (sendReport)
                AppLog.Error("Respaldo", "RespaldoAutomatico", message, ex);
            else
                AppLog.Advertencia(
                    "Respaldo",
                    "RespaldoAutomatico",
                    $"{message}: {SafeLogRedactor.RedactText(ex.ToString())}",
                    "FALLA");
        }

        internal static bool ShouldAlertOverdueBackup(
            DateTime now, DateTime lastBackup, string frequency, DateTime schedulerStartedAt)
        {
            // Example: if the scheduler started 10 minutes ago, nothing alerts regardless of how
            // old the backup is.
            if (schedulerStartedAt == DateTime.MinValue || now - schedulerStartedAt < StartupCatchUpGrace)
                return false;
            lastBackup = NormalizeLastBackup(lastBackup, now);
            // Judged from the last success only, with a full day of slack. With an hourly
            // frequency and a last backup at 10:00, the alert starts after 11:00 the following
            // day.
            return TryGetNextExecution(lastBackup, frequency, out var nextExecution) &&
                   now > nextExecution.AddDays(1);
        }

        /// <summary>
        /// Reads Settings at call time. Callers pass nowOverride so these numbers match the ones
        /// they used. OverdueHours is measured from the last success, never negative, with one
        /// decimal in the invariant culture. The folder is reported only as SI/NO, never as a path.
        /// </summary>
        private static Dictionary<string, string> BuildBackupAlertDiagnostics(
            string reasonCode, DateTime? nowOverride = null)
        {
            var now = nowOverride ?? DateTime.Now;
            var lastBackup = NormalizeLastBackup(Settings.Default.LastAutoBackup, now);
            var hasSchedule = TryGetNextExecution(
                lastBackup, Settings.Default.AutoBackupFrequency, out var nextExecution);
            var overdueHours = hasSchedule && now > nextExecution
                ? (now - nextExecution).TotalHours
                : 0;
            return new Dictionary<string, string>
            {
                ["ReasonCode"] = reasonCode,
                ["Frequency"] = Settings.Default.AutoBackupFrequency,
                ["LastBackupLocal"] = lastBackup == DateTime.MinValue
                    ? "NUNCA"
                    : lastBackup.ToString("O"),
                ["ExpectedBackupLocal"] = hasSchedule
                    ? nextExecution.ToString("O")
                    : "DESCONOCIDA",
                ["OverdueHours"] = Math.Max(0, overdueHours)
                    .ToString("F1", CultureInfo.InvariantCulture),
                ["FolderConfigured"] = string.IsNullOrWhiteSpace(Settings.Default.AutoBackupFolder)
                    ? "NO"
                    : "SI",
                ["PortablePasswordConfigured"] = CloudSecretsConfig.HasBackupPassword()
                    ? "SI"
                    : "NO",
                ["DbEngine"] = Settings.Default.DbEngine,
                ["DbRole"] = Settings.Default.DbRole
            };
        }

        /// <summary>
        /// Used only for blocks that do not record an attempt: the database not being ready and the
        /// missing portable password. An alert is raised only once the backup is seriously overdue.
        /// </summary>
        private static void AlertOverdueBackupIfBlocked(
            DateTime now, DateTime lastBackup, string frequency, string reasonCode)
        {
            if (!ShouldAlertOverdueBackup(now, lastBackup, frequency, _schedulerStartedAt)) return;
            OperationalAlerts.Observe(
                AlertaFalloDeRespaldo,
                true,
                "Respaldo",
                "El respaldo automático sigue vencido después de intentar recuperarlo. " +
                "Revisá Ajustes > Respaldo.",
                extra: BuildBackupAlertDiagnostics(reasonCode, now));
        }

        /// <summary>
        /// Always raises the failure alert and logs a redacted warning; it shows no dialog.
        /// </summary>
        private static void ReportBackupUnavailable(string message, Exception ex)
        {
            // El cliente ve un aviso claro; el detalle viaja al programa.
            AppLog.Advertencia("Respaldo", "RespaldoAutomatico",
                message + ": " + SafeLogRedactor.RedactText(ex.ToString()), "FALLA");
            OperationalAlerts.Observe(AlertaFalloDeRespaldo,
                true,
                "Respaldo",
                "El respaldo automático no pudo crearse. " +
                "Revisá la carpeta configurada, el espacio libre y los permisos " +
                "en Ajustes > Respaldo.",
                extra: BuildBackupAlertDiagnostics("BACKUP_ATTEMPT_FAILED"));
        }

        private static void ClearBackupUnavailableAlert()
        {
            OperationalAlerts.Observe(
                AlertaFalloDeRespaldo,
                false,
                "Respaldo",
                "El respaldo automático volvió a crearse correctamente.");
        }

        /// <summary>
        /// Clears both alert keys when backups are unconfigured or disabled, so stale alerts do not
        /// persist.
        /// </summary>
        private static void ClearAllBackupAlerts(string description)
        {
            OperationalAlerts.Observe(
                AlertaFalloDeRespaldo, false, "Respaldo", description);
            OperationalAlerts.Observe(
                AlertaRespaldoVencidoLegacy, false, "Respaldo", description);
        }

        /// <summary>
        /// Propaga la cancelación de apagado del host hasta los Delay y a las comparaciones de cancelación (mejores prácticas .NET para hosted services).
        /// Los tiempos de espera largos se dividen en varias esperas de como máximo una hora para que el respaldo se mantenga exacto.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // El lector documenta el último respaldo: solo el host decide y ejecuta.
            if (!string.Equals(
                    Settings.Default.DbRole, "Host", StringComparison.OrdinalIgnoreCase))
                return;

            // Recorded before waiting for the database, so the overdue-alert grace period counts
            // from here.
            _schedulerStartedAt = DateTime.Now;

            // Polls readiness every 10 seconds. Cancellation during this wait ends the service
            // without a single backup pass.
            while (!stoppingToken.IsCancellationRequested && !IsActiveDatabaseReady())
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Runs the synchronous backup work off the caller's thread. TryRunBackup
                    // throws OperationCanceledException when stopping, which breaks the loop.
                    await Task.Run(() => TryRunBackup(IsActiveDatabaseReady, stoppingToken), stoppingToken)
                              .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex) when (
                    string.Equals(Settings.Default.DbEngine, "SQLite", StringComparison.OrdinalIgnoreCase) &&
                    SqliteCorruptionHelper.RequiresDatabaseStop(ex))
                {
                    LogError("La base SQLite no pudo leerse durante el respaldo automático", ex);
                    App.HandleSqliteFailureDuringBackup(ex, "RespaldoAutomatico");
                }
                catch (Exception ex)
                {
                    LogError("Error inesperado en el servicio de respaldo automático", ex);
                }

                // Settings are re-read after every pass. A successful pass has just set
                // LastAutoBackup to now, so the next run is one frequency later, waited out in
                // chunks of at most an hour.
                var delay = CalculateDelay(
                    DateTime.Now,
                    Settings.Default.LastAutoBackup,
                    Settings.Default.AutoBackupFrequency);
                try
                {
                    await Task.Delay(delay, stoppingToken);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        /// <inheritdoc />
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            // The base implementation cancels stoppingToken and waits for ExecuteAsync to finish,
            // or for cancellationToken.
            await base.StopAsync(cancellationToken).ConfigureAwait(false);
            sw.Stop();
        }

        /// <summary>
        /// Only the engine value "MySql" selects MySqlBackupHelper; every other engine uses
        /// BackupHelper.
        /// </summary>
        internal static bool IsActiveDatabaseReady()
            => string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase)
                ? MySqlBackupHelper.IsDatabaseReady()
                : BackupHelper.IsDatabaseReady();

        /// <summary>
        /// Each early return leaves LastAutoBackup unchanged, so the backup remains due on later
        /// passes. The checks run cheapest and most configuration-related first, so no folder or
        /// disk work happens while backups are disabled or not yet due.
        /// </summary>
        private static void TryRunBackup(Func<bool> dbReady, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var folder = Settings.Default.AutoBackupFolder;
            var frequency = Settings.Default.AutoBackupFrequency;

            // With no folder but a valid frequency, CalculateDelay still computes a past-due time,
            // so this check repeats every 15 minutes.
            if (string.IsNullOrWhiteSpace(folder))
            {
                ClearAllBackupAlerts(
                    "Los respaldos automáticos no tienen una carpeta configurada.");
                return;
            }

            if (string.IsNullOrWhiteSpace(frequency))
            {
                ClearAllBackupAlerts(
                    "Los respaldos automáticos no tienen una frecuencia configurada.");
                return;
            }

            // With "Nunca", TryGetNextExecution returns false and CalculateDelay waits MaxDelay
            // between passes.
            if (string.Equals(frequency, "Nunca", StringComparison.OrdinalIgnoreCase))
            {
                ClearAllBackupAlerts("Los respaldos automáticos fueron desactivados.");
                return;
            }

            var now = DateTime.Now;
            var lastBackup = NormalizeLastBackup(Settings.Default.LastAutoBackup, now);
            // The legacy alert is cleared on every pass that gets this far.
            OperationalAlerts.Observe(
                AlertaRespaldoVencidoLegacy, false, "Respaldo",
                "El control de respaldo vencido usa la política posterior al intento.");

            // An unknown frequency logs this warning on every pass, which is hourly because
            // CalculateDelay also returns MaxDelay for it.
            if (!TryGetNextAutomaticExecution(lastBackup, _lastAutomaticBackupAttempt, frequency, out var nextExecution))
            {
                LogWarning($"Frecuencia de respaldo desconocida: '{frequency}'.");
                return;
            }

            if (now < nextExecution)
                return;

            // No attempt is recorded here, so the pass retries after RetryDelay.
            if (!dbReady())
            {
                AlertOverdueBackupIfBlocked(now, lastBackup, frequency, "DATABASE_NOT_READY");
                return;
            }

            // Engines other than MySQL need a portable backup password. The warning is logged once
            // per stretch without one, but the overdue alert is checked on every pass.
            if (!string.Equals(Settings.Default.DbEngine,
                    "MySql",
                    StringComparison.OrdinalIgnoreCase) &&
                !CloudSecretsConfig.HasBackupPassword())
            {
                if (!_backupPasswordAlertShown)
                {
                    _backupPasswordAlertShown = true;
                    LogWarning(
                        "Los respaldos automáticos están configurados, pero no se ejecutarán " +
                        "hasta definir una contraseña portable.");
                }

                AlertOverdueBackupIfBlocked(
                    now, lastBackup, frequency, "PORTABLE_PASSWORD_MISSING");
                return;
            }

            _backupPasswordAlertShown = false;

            string normalizedFolder;
            try
            {
                // Relative paths are resolved against the process's current directory; invalid
                // paths throw and are reported as an unavailable backup.
                normalizedFolder = Path.GetFullPath(folder.Trim());
            }
            catch (Exception ex)
            {
                ReportBackupUnavailable("La carpeta configurada para respaldos automáticos es inválida", ex);
                return;
            }

            // Checking the root before CreateDirectory lets a disconnected drive or share produce
            // the folder-unavailable notice.
            if (!TryValidateBackupFolderRoot(normalizedFolder, out var validationMessage))
            {
                LogWarning(validationMessage);
                NotifyBackupFolderUnavailable(normalizedFolder, validationMessage);
                return;
            }

            try
            {
                Directory.CreateDirectory(normalizedFolder);
            }
            catch (DirectoryNotFoundException ex)
            {
                LogWarning($"No se pudo preparar la carpeta de respaldos '{normalizedFolder}': {ex.Message}");
                NotifyBackupFolderUnavailable(normalizedFolder, "La unidad, carpeta raíz o recurso de red configurado no está disponible.");
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                LogError($"No se pudo crear la carpeta de respaldos '{normalizedFolder}'. Verificá permisos de escritura.", ex, sendReport: false);
                NotifyBackupFolderUnavailable(normalizedFolder, "Verificá permisos de escritura o elegí otra ubicación.");
                return;
            }
            catch (Exception ex)
            {
                ReportBackupUnavailable($"No se pudo crear la carpeta de respaldos '{normalizedFolder}'", ex);
                return;
            }

            // freeSpace is non-null whenever this check fails, because HasMinimumFreeSpace accepts
            // null; that is what makes the ! below valid. Example: 536,870,912 free bytes are
            // shown as 0.5 GB.
            var freeSpace = TryGetAvailableFreeBytes(normalizedFolder);
            if (!HasMinimumFreeSpace(freeSpace))
            {
                // Recording the attempt delays the next try by one full frequency instead of 15
                // minutes, so the low-space dialog does not reappear too often.
                _lastAutomaticBackupAttempt = now;
                var reason =
                    $"Quedan {freeSpace!.Value / 1024d / 1024d / 1024d:0.##} GB libres en la unidad " +
                    "de la carpeta de respaldos y hace falta al menos 1 GB para guardar un respaldo automático.";
                LogWarning($"Se omitió el respaldo automático por falta de espacio libre. {reason}");
                NotifyBackupStorageUnavailable(normalizedFolder, frequency, reason);
                return;
            }


            // The same extension chooses the file name and filters which files retention manages.
            var extension = string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase) ? "sql" : "sicobak";
            string fullPath;
            try
            {
                // The name uses local time to the second and matches AutomaticBackupNamePattern,
                // so ApplyRetention will count this file.
                fullPath = Path.Combine(normalizedFolder, $"auto_backup_{now:yyyyMMdd_HHmmss}.{extension}");
            }
            catch (Exception ex)
            {
                ReportBackupUnavailable("No se pudo componer la ruta del respaldo automático", ex);
                return;
            }

            try
            {
                // Set before the write, so a failed write waits one frequency before the next try.
                _lastAutomaticBackupAttempt = now;
                if (string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase))
                    MySqlBackupHelper.CreateBackup(fullPath);
                else
                {
                    BackupHelper.CreateAutomaticBackup(fullPath);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            when (string.Equals(
                      Settings.Default.DbEngine, "SQLite", StringComparison.OrdinalIgnoreCase) &&
                  SqliteCorruptionHelper.RequiresDatabaseStop(ex))
            {
                LogError("La base SQLite no pudo leerse durante el respaldo automático", ex);
                App.HandleSqliteFailureDuringBackup(ex, "RespaldoAutomatico");
                return;
            }
            catch (BackupHelper.BackupStorageException ex)
            {
                LogError("No hay espacio suficiente para crear el respaldo automático", ex, sendReport: false);
                NotifyBackupStorageUnavailable(normalizedFolder, frequency, ex.Message);
                return;
            }
            catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                ReportBackupUnavailable("Error al crear el respaldo automático", ex);
                return;
            }
            catch (Exception ex)
            {
                LogError("Fallo inesperado al crear el respaldo automático", ex);
                return;
            }

            AppLog.Info("Respaldo", "RespaldoAutomatico", "Respaldo automatico creado correctamente.", "OK",
                extra: new Dictionary<string, string> { ["Archivo"] = fullPath });
            // A retention failure is only a warning; the backup still counts as successful below.
            try
            {
                var removed = ApplyRetention(
                    normalizedFolder,
                    extension,
                    AutomaticBackupsToKeep,
                    fullPath,
                    DateTime.UtcNow);
                if (removed > 0)
                    AppLog.Info("Respaldo", "RetencionRespaldos",
                        "Se eliminaron respaldos automáticos antiguos.", "OK",
                        extra: new Dictionary<string, string> {
                            ["Cantidad"] = removed.ToString(CultureInfo.InvariantCulture) });
            }
            catch (Exception ex)
            {
                LogWarning($"No se pudo aplicar la retención de respaldos automáticos: {ex.Message}");
            }

            // Resets the dialog dedupe, so a later outage of the same folder shows the dialog
            // again.
            _backupFolderAlertShown = false;
            _lastUnavailableBackupFolder = null;
            ClearBackupUnavailableAlert();
            OperationalAlerts.Observe(
                AlertaRespaldoVencidoLegacy, false, "Respaldo",
                "El respaldo automático volvió a estar al día.");
            // Set in memory before saving. If the save fails, this process still schedules from
            // the new value, but a restart reads the older stored time.
            Settings.Default.LastAutoBackup = now;

            try
            {
                UserSettingsSaveHelper.TrySaveFromCaller();
            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                LogError("No se pudo guardar la configuración después de crear el respaldo automático", ex);
            }
            catch (Exception ex)
            {
                LogError("Error inesperado al guardar la configuración de respaldos automáticos", ex);
            }
        }

        /// <summary>
        /// Returns false with a message when the root cannot be parsed, is empty, or does not
        /// exist, such as an unmapped drive letter or an unreachable share. The message is empty on
        /// success.
        /// </summary>
        private static bool TryValidateBackupFolderRoot(string folderPath, out string message)
        {
            message = string.Empty;
            string? rootPath;
            try
            {
                rootPath = Path.GetPathRoot(folderPath);
            }
            catch (Exception ex)
            {
                message = $"La carpeta de respaldos '{folderPath}' no es válida: {ex.Message}";
                return false;
            }

            if (string.IsNullOrWhiteSpace(rootPath))
            {
                message = $"La carpeta de respaldos '{folderPath}' no tiene una raíz válida.";
                return false;
            }

            if (Directory.Exists(rootPath)) return true;

            message = $"La carpeta de respaldos '{folderPath}' no está disponible porque la raíz '{rootPath}' no existe o no está accesible.";
            return false;
        }

        /// <summary>
        /// The alert is raised on every call, but the dialog appears only once per folder, compared
        /// case-insensitively, until a successful backup resets the flags.
        /// </summary>
        private static void NotifyBackupFolderUnavailable(string folderPath, string? reason = null)
        {
            OperationalAlerts.Observe(
                AlertaFalloDeRespaldo,
                true,
                "Respaldo",
                "El respaldo automático no pudo crearse porque la carpeta configurada " +
                "no está disponible. Revisá la unidad o el recurso de red en " +
                "Ajustes > Respaldo.",
                extra: BuildBackupAlertDiagnostics("BACKUP_FOLDER_UNAVAILABLE"));
            if (_backupFolderAlertShown && string.Equals(_lastUnavailableBackupFolder, folderPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _backupFolderAlertShown = true;
            _lastUnavailableBackupFolder = folderPath;
            CustomMessageBox.ShowInfo(
                "No se pudo preparar la carpeta para respaldos automáticos. Verificá la unidad o recurso configurado, o elegí otra ubicación en Ajustes." +
                (string.IsNullOrWhiteSpace(reason) ? string.Empty : "\n\nDetalle: " + reason) +
                "\n\nCarpeta configurada: " + folderPath,
                "Respaldo automático deshabilitado");
        }

        /// <summary>
        /// The alert is raised on every call. The dialog goes through the WPF dispatcher and is
        /// skipped when there is no application or shutdown has begun. _storageAlertPending keeps
        /// at most one dialog queued; it is cleared after the dialog returns, or at once if
        /// BeginInvoke throws, so later shortages can show it again.
        /// </summary>
        private static void NotifyBackupStorageUnavailable(string folderPath, string frequency, string reason)
        {
            OperationalAlerts.Observe(
                AlertaFalloDeRespaldo,
                true,
                "Respaldo",
                "El respaldo automático no pudo crearse por falta de espacio. " +
                "Liberá espacio o elegí otra carpeta en Ajustes > Respaldo.",
                extra: BuildBackupAlertDiagnostics("INSUFFICIENT_STORAGE"));
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;

            lock (_storageAlertLock)
            {
                if (_storageAlertPending)
                    return;
                _storageAlertPending = true;
            }

            var friendlyMessage = "El respaldo automático no pudo crearse porque no hay espacio suficiente para guardar el archivo.\n\n" +
                reason +
                "\n\nCarpeta configurada: " + folderPath +
                "\nFrecuencia configurada: " + frequency +
                "\n\nLiberá espacio en la unidad o elegí otra carpeta en Ajustes " +
                "para que el próximo respaldo pueda realizarse.\n\n" +
                "El respaldo automático sigue habilitado y se volverá a intentar según la frecuencia elegida. " +
                "Para deshabilitarlo, seleccioná \"Nunca\".";

            try
            {
                dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        CustomMessageBox.ShowInfo(friendlyMessage, "Espacio insuficiente para el respaldo");
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        lock (_storageAlertLock)
                        {
                            _storageAlertPending = false;
                        }
                    }
                });
            }
            catch (Exception)
            {
                lock (_storageAlertLock)
                {
                    _storageAlertPending = false;
                }
            }
        }
    }
}
