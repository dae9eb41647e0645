/*
 * Keeps an encrypted local SQLite copy of the cloud tenant's MySQL data, called the mirror, and
 * replays operations that were queued offline back to the online database. SeedMirrorAsync builds
 * a new copy in staging files and encrypts it. It then swaps the copy in while holding
 * _mirrorAccessGate and records scope and timestamps in the mirror's sync state.
 * RefreshMirrorIfStaleAsync starts a forced seed when the last seed is older than
 * MirrorRefreshInterval and the outbox has no pending, failed or blocked rows.
 * SyncPendingOutboxAsync replays outbox rows in one or three passes while local writes are paused,
 * then reseeds when nothing is left. _mirrorGate serializes seeds, and the
 * _mirrorRefreshInProgress, _mirrorSwapInProgress and _writesPausedForSync flags mark the phases
 * in progress.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using sistemaStock.Helpers;

namespace sistemaStock.Services
{
    public sealed partial class CloudOfflineRuntimeService : BackgroundService
    {
        /// <summary>
        /// Rebuilds the mirror from the online database. In the code shown, force and reason only
        /// feed log entries. The method returns quietly, without throwing, when a sensitive
        /// operation is active, when unresolved local operations exist or when no encryption key is
        /// set. Callers learn whether the mirror was replaced only by comparing _lastMirrorSeedUtc
        /// before and after the call.
        /// </summary>
        private async Task SeedMirrorAsync(Boolean force, String reason, CancellationToken cancellationToken)
        {
            // No gate has been taken yet, so this early exit has nothing to release.
            if (!_enabled || !IsConnected) return;

            var totalStopwatch = Stopwatch.StartNew();
            var stepStopwatch = Stopwatch.StartNew();
            // Maps each stage name to its duration in milliseconds. The comparer ignores case, so
            // names that differ only by case share one entry. The map is only written to the log
            // when the whole seed exceeds MirrorStockRefreshSlowWarningMs.
            var stageDurations = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Reads the app-wide sensitive-operation flag. When it is set, logs a deferral that
            // names the stage and returns true so the caller aborts. It is checked at several
            // stages, so a long seed gives way soon after such an operation starts.
            bool StopBefore(string stage)
            {
                if (!App.IsMirrorSensitiveOperationActive) return false;
                LogSeedMirrorDeferredBySensitiveOperation(reason, stage, null);
                return true;
            }
            // Stores the time elapsed since the previous step and restarts the step clock, so each
            // entry is that step's own duration. For example, a migration taking 4200 ms after a
            // 30 ms start records 4200, not 4230.
            void LogSeedStep(string step)
            {
                stageDurations[step] = stepStopwatch.ElapsedMilliseconds;
                stepStopwatch.Restart();
            }

            // This check comes before the wait on _mirrorGate, so a deferred seed never queues
            // behind a seed that is already running.
            if (StopBefore("BeforeGate"))
            {
                totalStopwatch.Stop();
                return;
            }
            // Only one seed runs at a time. The inner finally releases this gate on every exit
            // path after this point, early returns included.
            await _mirrorGate.WaitAsync(cancellationToken);
            // The linked source cancels when the caller's token cancels, and also when the
            // registered source is cancelled directly. The catch filter below uses that difference
            // to tell a deferral from a real cancellation.
            var seedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                // Publishes the linked source while the seed runs. The inner finally clears it
                // with the same instance.
                RegisterActiveMirrorSeed(seedCts);
                CancellationToken seedToken = seedCts.Token;
                try
                {
                    if (StopBefore("BeforeSeed")) return;

                    // Replacing the mirror now would drop local history operations that are not
                    // yet resolved, so the current copy is kept and the seed is logged as
                    // deferred.
                    Boolean hasUnresolved = _mirrorDb != null
                        && await HasUnresolvedHistoryOperationsAsync(_mirrorDb, seedToken);
                    if (hasUnresolved)
                    {
                        AppLog.Info("CloudOffline", "SeedMirror",
                            "Se conserva la copia local porque contiene operaciones sin resolver.", "DIFERIDO");
                        return;
                    }

                    // Without a key the staging copy cannot be encrypted, so the download is
                    // skipped rather than leaving an unencrypted mirror.
                    if (_mirrorKey == null)
                    {
                        AppLog.Advertencia("CloudOffline", "SeedMirror", "Se omite la descarga de la copia local: no hay clave para cifrarla.", "OMITIDO", extra: new Dictionary<string, string>
                        {
                            ["Alias"] = _tenantAlias, ["Motivo"] = reason
                        });
                        return;
                    }

                    seedToken.ThrowIfCancellationRequested();
                    // CreateDirectory does nothing when the directory already exists.
                    Directory.CreateDirectory(_mirrorDirectory);

                    // Passes the branch scoping flag, the branch id and the history window in days
                    // to the migrator, so the copy holds only that scope.
                    var scopeOptions = new DatabaseMigrator.MigrationScopeOptions(_scopeBySucursal, _scopedSucursalId, _historyDays);
                    LogSeedStep($"Inicio force={force}; scope={(scopeOptions.ScopeBySucursal ? "branch" : "tenant")}; sucursal={scopeOptions.SucursalId}");

                    // The plain path receives the migration output, and the secure path receives
                    // its encrypted export. Both are deleted on any exit that happens before
                    // activation.
                    var stagingPlainPath = BuildMirrorStagingPath();
                    var stagingPath = BuildMirrorStagingSecurePath();
                    // Captured before the swap changes _activeMirrorPath, so the final cleanup
                    // knows which path was in use before this seed.
                    var previousMirrorPath = _activeMirrorPath;
                    // Becomes true only once the new mirror is live. The catch blocks check it so
                    // they never delete files after the swap has happened.
                    var stagingActivated = false;

                    try
                    {
                        if (StopBefore("BeforeMigration")) return;
                        seedToken.ThrowIfCancellationRequested();

                        AppLog.Info("CloudOffline", "SeedMirrorInicio",
                            "Se inicia la reconstrucción de la copia local del tenant cloud.", "INICIO",
                            extra: new Dictionary<string, string>
                            {
                                ["Alias"] = _tenantAlias,
                                ["Motivo"] = reason,
                                ["Forzado"] = force ? "SI" : "NO",
                                ["ScopeBySucursal"] = scopeOptions.ScopeBySucursal ? "SI" : "NO",
                                ["SucursalId"] = scopeOptions.SucursalId.ToString(CultureInfo.InvariantCulture),
                                ["CatalogMode"] = _catalogMode
                            });

                        // Task.Run moves the migration off the calling thread. The seed token goes
                        // both to Task.Run and to the migrator, so cancellation applies before the
                        // work starts and while it runs.
                        await Task.Run(async () =>
                        {
                            await DatabaseMigrator
                                .MigrateMySqlToSqliteAsync(_onlineConnectionString, stagingPlainPath,
                                    scopeOptions: scopeOptions,
                                    cancellationToken: seedToken)
                                .ConfigureAwait(false);
                        }, seedToken).ConfigureAwait(false);
                        LogSeedStep("DatabaseMigrator.MigrateMySqlToSqliteAsync completado");

                        // Writes the plain staging database into the encrypted staging file and
                        // removes the plain one. The returned path is the one opened below, while
                        // stagingPath is what gets swapped and cleaned up.
                        var stagedPath = SecureSqliteDatabase.ExportPlainToEncryptedDatabase(stagingPlainPath, stagingPath, _mirrorKey,
                            deletePlain: true, "mirror.staging", false);
                        LogSeedStep("Mirror staging cifrado");

                        // If a sensitive operation started during the migration, both staging sets
                        // are removed. The plain set is removed too in case the export left it
                        // behind.
                        if (StopBefore("AfterMigration"))
                        {
                            TryDeleteMirrorFileSet(stagingPath);
                            TryDeleteMirrorFileSet(stagingPlainPath);
                            return;
                        }

                        seedToken.ThrowIfCancellationRequested();
                        // Opens the staging file under the CloudMirrorStaging role.
                        // ResetSetupState makes the following EnsureDatabaseSetupAsync run against
                        // this new file.
                        var stagingMirrorDb = new DatabaseHelper(stagedPath, "SQLite", null, null, SqliteDatabaseRole.CloudMirrorStaging);
                        stagingMirrorDb.ResetSetupState();
                        await stagingMirrorDb.EnsureDatabaseSetupAsync(seedToken);
                        LogSeedStep("Mirror EnsureDatabaseSetupAsync completado");

                        // Last point at which a sensitive operation can stop the seed before the
                        // live mirror is touched.
                        if (StopBefore("BeforeSwap"))
                        {
                            TryDeleteMirrorFileSet(stagingPath);
                            TryDeleteMirrorFileSet(stagingPlainPath);
                            return;
                        }

                        seedToken.ThrowIfCancellationRequested();
                        // A TRUNCATE checkpoint moves the write-ahead log into the main database
                        // file and empties the log. The file moved by the swap is then complete
                        // without its -wal companion.
                        await stagingMirrorDb.ExecuteAsync("PRAGMA wal_checkpoint(TRUNCATE);",
                            cancellationToken: seedToken,
                            operationName: nameof(SeedMirrorAsync));

                        // The swap has to wait for _mirrorAccessGate. A wait over 500 ms is logged
                        // as contention together with the measured wait.
                        var swapGateSw = Stopwatch.StartNew();
                        await _mirrorAccessGate.WaitAsync(seedToken).ConfigureAwait(false);
                        var swapGateWaitMs = swapGateSw.ElapsedMilliseconds;
                        if (swapGateWaitMs > 500)
                        {
                            AppLog.Advertencia("CloudOffline", "MirrorSwapGateContention",
                                $"El swap del mirror esperó {swapGateWaitMs} ms por consumidores activos.",
                                "CONTENTION",
                                duracionMs: swapGateWaitMs,
                                extra: new Dictionary<string, string>
                                {
                                    ["Alias"] = _tenantAlias,
                                    ["Motivo"] = reason,
                                    ["GateWaitMs"] = swapGateWaitMs.ToString(CultureInfo.InvariantCulture)
                                });
                        }

                        // Unresolved operations are checked again while the access gate is held,
                        // because some may have been recorded during the migration. If any exist,
                        // the staged copy is discarded.
                        try
                        {
                            hasUnresolved = _mirrorDb != null
                                && await HasUnresolvedHistoryOperationsAsync(_mirrorDb, seedToken);
                            if (hasUnresolved)
                            {
                                TryDeleteMirrorFileSet(stagingPath);
                                TryDeleteMirrorFileSet(stagingPlainPath);
                                AppLog.Info("CloudOffline", "SeedMirror",
                                    "Se cancela el reemplazo: aparecieron operaciones locales sin resolver.", "DIFERIDO");
                                return;
                            }

                            // Set while the old mirror is flushed, closed and replaced. The
                            // finally block clears it even when the swap fails.
                            _mirrorSwapInProgress = true;

                            if (_mirrorDb != null)
                            {
                                try
                                {
                                    // Flushes the old mirror's write-ahead log before it is
                                    // overwritten. Errors are ignored because the file is replaced
                                    // next anyway.
                                    await _mirrorDb.ExecuteAsync("PRAGMA wal_checkpoint(TRUNCATE);",
                                        cancellationToken: seedToken,
                                        operationName: nameof(SeedMirrorAsync));
                                }
                                catch { }
                            }
                            // Clears the pools of both SQLite providers. Pooled connections can
                            // keep the mirror files open, which would get in the way of the
                            // replace.
                            SQLiteConnection.ClearAllPools();
                            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

                            // Moves the encrypted staging file set onto _mirrorSecurePath.
                            await ReplaceMirrorFileSetWithRetryAsync(stagingPath, _mirrorSecurePath, seedToken).ConfigureAwait(false);
                            // Opens the replaced file with a connection string built from the
                            // secure path and key. The error handler is attached before setup
                            // runs, so setup failures reach it.
                            var newMirrorDb = new DatabaseHelper(
                                SecureSqliteDatabase.BuildConnectionString(_mirrorSecurePath, _mirrorKey), "SQLite", null, null, SqliteDatabaseRole.CloudMirror);
                            newMirrorDb.OnConnectionError += OnMirrorDatabaseError;
                            newMirrorDb.ResetSetupState();
                            await newMirrorDb.EnsureDatabaseSetupAsync(seedToken);
                            // Publishes the new helper and state only after setup succeeds.
                            // Resetting _mirrorCloudOfflineSchemaEnsured makes the cloud-offline
                            // schema get ensured again on the new file. _mirrorIdentityConflict is
                            // cleared because the data now comes fresh from the online source.
                            _mirrorDb = newMirrorDb;
                            _mirrorCloudOfflineSchemaEnsured = false;
                            _activeMirrorPath = _mirrorSecurePath;
                            _mirrorReady = true;
                            _mirrorIdentityConflict = false;
                            stagingActivated = true;
                        }
                        finally
                        {
                            // Runs on success, on an early return and on an exception, so readers
                            // are never left blocked on the access gate.
                            _mirrorSwapInProgress = false;
                            _mirrorAccessGate.Release();
                        }

                        // Applied after the access gate is released, against the new mirror now
                        // held in _mirrorDb.
                        await ApplyMirrorHistoryWindowAsync(seedToken);
                        LogSeedStep("ApplyMirrorHistoryWindowAsync completado");
                        // The new copy matches the online state at this moment, so the last sync
                        // time is set to the seed time.
                        _lastMirrorSeedUtc = DateTime.UtcNow;
                        _lastSyncUtc = _lastMirrorSeedUtc;
                        AppLog.Info("CloudOffline", "SeedMirrorAvanzado",
                            "El mirror se actualizó y se avanzó la fecha de último seed.", "OK",
                            extra: new Dictionary<string, string>
                            {
                                ["Alias"] = _tenantAlias,
                                ["Motivo"] = reason,
                                ["UltimoSeedUtc"] = _lastMirrorSeedUtc.Value.ToString("O"),
                                ["CantidadSucursales"] = _scopeBySucursal ? "UNA" : "TODAS"
                            });
                        // Stores the scope and timestamps in the new mirror. Dates use the
                        // round-trip "O" format and the branch id uses the invariant culture, so
                        // both can be parsed back exactly.
                        await SetMirrorSyncStateAsync("scope_mode", _scopeBySucursal ? "branch" : "tenant", seedToken);
                        await SetMirrorSyncStateAsync("scope_sucursal_id", _scopedSucursalId.ToString(CultureInfo.InvariantCulture), seedToken);
                        await SetMirrorSyncStateAsync("catalog_mode", _catalogMode, seedToken);
                        await SetMirrorSyncStateAsync("last_seed_utc", _lastMirrorSeedUtc.Value.ToString("O"), seedToken);
                        await SetMirrorSyncStateAsync("last_sync_utc", _lastSyncUtc.Value.ToString("O"), seedToken);
                        // Clearing the flag makes PersistWriterLeaseStateAsync treat the lease
                        // record as not yet stored in the replaced file.
                        _writerLeaseRecordStored = false;
                        await PersistWriterLeaseStateAsync(seedToken);
                        LogSeedStep("SetMirrorSyncStateAsync completado");
                        await PersistMirrorShadowAsync(seedToken).ConfigureAwait(false);
                        LogSeedStep("PersistMirrorShadowAsync completado");
                        // Removes leftover staging files, given the mirror path that was active
                        // before this seed.
                        CleanupOldMirrorStagingFiles(previousMirrorPath);
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested && seedToken.IsCancellationRequested)
                    {
                        if (!stagingActivated) { TryDeleteMirrorFileSet(stagingPath); TryDeleteMirrorFileSet(stagingPlainPath); }
                        LogSeedMirrorDeferredBySensitiveOperation(reason, "CanceledDuringSeed", ex);
                        LogSeedStep("Seed cancelado por operacion sensible activa");
                        return;
                    }
                    catch
                    {
                        if (!stagingActivated) { TryDeleteMirrorFileSet(stagingPath); TryDeleteMirrorFileSet(stagingPlainPath); }
                        throw;
                    }

                    // Reached only when the inner try completes. Its early returns leave the
                    // method before this success log.
                    AppLog.Info("CloudOffline", "SeedMirror", "Se actualizo la copia local del tenant cloud.", "OK",
                        extra: new Dictionary<string, string>
                        {
                            ["Alias"] = _tenantAlias,
                            ["Motivo"] = reason,
                            ["ScopeBySucursal"] = scopeOptions.ScopeBySucursal ? "SI" : "NO",
                            ["SucursalId"] = scopeOptions.SucursalId.ToString(),
                            ["CatalogMode"] = _catalogMode
                        });
                }
                finally
                {
                    // Clears the registration and releases the seed gate on every exit after the
                    // gate was taken. The slow warning includes the per-stage durations recorded
                    // so far.
                    ClearActiveMirrorSeed(seedCts);
                    _mirrorGate.Release();
                    totalStopwatch.Stop();
                    if (totalStopwatch.ElapsedMilliseconds > MirrorStockRefreshSlowWarningMs)
                    {
                        AppLog.Advertencia("CloudOffline", "SeedMirrorLento",
                            "La reconstrucción de la copia local cloud demoró más de lo esperado.", "LENTO",
                            duracionMs: totalStopwatch.ElapsedMilliseconds, extra: new Dictionary<string, string>
                            {
                                ["Alias"] = _tenantAlias, ["Motivo"] = reason,
                                ["StageDurationsMs"] = String.Join(";", stageDurations.Select(x => $"{x.Key}={x.Value}"))
                            });
                    }
                }
            }
            finally { seedCts?.Dispose(); }
        }

        /// <summary>
        /// Starts a forced seed only when the mirror is ready, connected and stale, and when no
        /// sensitive operation or unfinished outbox rows are present. Overlapping calls are merged
        /// into the one already running.
        /// </summary>
        private async Task RefreshMirrorIfStaleAsync(String reason, CancellationToken cancellationToken)
        {
            if (!_enabled || !IsMirrorReady || !IsConnected)
                return;
            // Atomically changes the flag from 0 to 1. A call that finds 1 already set logs a
            // coalesced refresh and returns. The outer finally puts the flag back to 0.
            if (Interlocked.CompareExchange(ref _mirrorRefreshInProgress, 1, 0) != 0)
            {
                AppLog.Info("CloudOffline", "RefreshMirrorCoalesced",
                    "Se omitió un refresco de mirror porque ya hay uno en curso.", "COALESCED",
                    extra: new Dictionary<String, String> { ["Alias"] = _tenantAlias, ["Motivo"] = reason });
                return;
            }
            try
            {
                var refreshStopwatch = Stopwatch.StartNew();
                var stageStopwatch = Stopwatch.StartNew();
                var stageDurations = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                void LogRefreshMirrorStageDuration(string stage)
                {
                    stageDurations[stage] = stageStopwatch.ElapsedMilliseconds;
                    stageStopwatch.Restart();
                }
            // The stored seed time is normalized and written back, so later comparisons and logs
            // use the normalized value.
            var now = DateTime.UtcNow;
            DateTime? lastMirrorSeedUtc = _lastMirrorSeedUtc.HasValue
                ? NormalizeMirrorStateDateUtc(_lastMirrorSeedUtc.Value)
                : null;
            if (lastMirrorSeedUtc.HasValue)
                _lastMirrorSeedUtc = lastMirrorSeedUtc;
            // A missing seed time counts as stale. For example, with an interval of 30 minutes, a
            // seed 10 minutes old returns here without logging, and one 45 minutes old continues.
            if (lastMirrorSeedUtc.HasValue && now - lastMirrorSeedUtc.Value < MirrorRefreshInterval)
            {
                return;
            }

            // DIFERIR EL REFRESH MASIVO SI HAY UNA OPERACIÓN SENSIBLE EN CURSO
            if (App.IsMirrorSensitiveOperationActive)
            {
                AppLog.Info("CloudOffline", "RefreshMirrorIfStale",
                    "Se difiere el refresco de copia local porque hay una operacion sensible en curso.",
                    "SKIP", duracionMs: refreshStopwatch.ElapsedMilliseconds, extra: new Dictionary<String, String>
                    {
                        ["Alias"] = _tenantAlias,
                        ["Motivo"] = reason,
                        ["SkipReason"] = "critical_operation",
                        ["UltimoSeedUtc"] = lastMirrorSeedUtc?.ToString("O") ?? "null",
                        ["IntervaloMinutos"] = MirrorRefreshInterval.TotalMinutes.ToString(CultureInfo.InvariantCulture)
                    });
                return;
            }

            // Rows whose status is pending, failed or blocked stop the refresh. Rows in any other
            // status do not.
            var pendingOutbox = await GetPendingOutboxAsync(cancellationToken);
            LogRefreshMirrorStageDuration("PendingOutboxCheck");
            if (pendingOutbox.Any(row => row.Status is "pending" or "failed" or "blocked"))
            {
                AppLog.Info("CloudOffline", "RefreshMirrorIfStale",
                    "Se omitió el refresco de copia local porque hay pendientes offline.", "SKIP",
                    duracionMs: refreshStopwatch.ElapsedMilliseconds, extra: new Dictionary<String, String>
                    {
                        ["Alias"] = _tenantAlias,
                        ["Motivo"] = reason,
                        ["SkipReason"] = "pending_outbox"
                    });
                return;
            }

            AppLog.Info("CloudOffline", "RefreshMirrorIfStale",
                "Se inicia refresco periódico de copia local cloud.",
                "INICIO", extra: new Dictionary<String, String>
                {
                    ["Alias"] = _tenantAlias,
                    ["Motivo"] = reason,
                    ["UltimoSeedUtc"] = lastMirrorSeedUtc?.ToString("O") ?? "null",
                    ["IntervaloMinutos"] = MirrorRefreshInterval.TotalMinutes.ToString(CultureInfo.InvariantCulture)
                });

            // The snapshot is refreshed before the forced seed. SeedMirrorAsync can still defer
            // quietly, and its stage timing is recorded either way.
            await RefreshSnapshotAsync("Refrescando copia local para continuidad offline...", cancellationToken, force: true);
            LogRefreshMirrorStageDuration("RefreshSnapshot");
            await SeedMirrorAsync(true, reason + "_stale_refresh", cancellationToken);
            LogRefreshMirrorStageDuration("SeedMirror");
            refreshStopwatch.Stop();
            Int64 refreshDurationMs = refreshStopwatch.ElapsedMilliseconds;
            // The slow warning records whether the hardware counts as low-end, along with the
            // per-stage durations.
            if (refreshDurationMs > MirrorStockRefreshSlowWarningMs)
            {
                AppLog.Advertencia("CloudOffline", "RefreshMirrorLento",
                    "El refresco periódico de copia local cloud demoró más de lo esperado.", "LENTO",
                    duracionMs: refreshDurationMs, extra: new Dictionary<String, String>
                    {
                        ["Alias"] = _tenantAlias,
                        ["Motivo"] = reason,
                        ["DuracionMs"] = refreshDurationMs.ToString(CultureInfo.InvariantCulture),
                        ["IsLowEndHardware"] = SystemResourceHelper.IsLowEndHardware ? "SI" : "NO",
                        ["StageDurationsMs"] = String.Join(";", stageDurations.Select(x => $"{x.Key}={x.Value}"))
                    });
            }
            } finally { Interlocked.Exchange(ref _mirrorRefreshInProgress, 0); }
        }

        /// <summary>
        /// Replays queued outbox rows against the online database, then refreshes the mirror once
        /// the queue is empty. Local writes are paused while rows are replayed.
        /// </summary>
        private async Task SyncPendingOutboxAsync(String reason, CancellationToken cancellationToken)
        {
            if (!IsMirrorReady || !IsConnected)
                return;

            // Both the mirror and the online database need the cloud-offline schema before any
            // outbox row is read or written.
            await EnsureMirrorCloudOfflineSchemaAsync(cancellationToken).ConfigureAwait(false);
            await EnsureOnlineCloudOfflineSchemaAsync(cancellationToken).ConfigureAwait(false);

            var totalStopwatch = Stopwatch.StartNew();

            // Blocked rows get a recovery attempt first. Then every row with six or more attempts
            // is marked blocked. For example, a row at 6 attempts is blocked, while one at 5 stays
            // in the queue.
            await TryRecoverBlockedOutboxRowsAsync(cancellationToken);

            var pendingBefore = await GetPendingOutboxAsync(cancellationToken);
            foreach (var poisonRow in pendingBefore.Where(row => row.Attempts >= 6).ToList())
            {
                await MarkOutboxBlockedAsync(poisonRow.Id, poisonRow.LastError, cancellationToken);
            }

            // The reason decides whether this is a forced retry. A forced retry changes how the
            // batch is built and allows three passes instead of one.
            var forceImmediateRetry = ShouldForceImmediateRetry(reason);
            var pending = await GetPendingOutboxAsync(cancellationToken);
            var batch = BuildOutboxSyncBatch(pending, forceImmediateRetry);
            // When there is nothing to send, offline sale dates are still repaired. The mirror is
            // reseeded only if at least one sale was repaired, and the sync time is recorded.
            if (batch.Count == 0)
            {
                var repairedSales = await RepairSyncedOfflineSaleDatesAsync(reason, cancellationToken);
                if (repairedSales > 0)
                    await SeedMirrorAsync(true, reason + "_date_repair_refresh", cancellationToken);

                _lastSyncUtc = DateTime.UtcNow;
                await SetMirrorSyncStateAsync("last_sync_utc", _lastSyncUtc.Value.ToString("O"), cancellationToken);
                totalStopwatch.Stop();
                return;
            }

            // Pauses local writes while queued operations replay. The outer finally resets the
            // flag even if the snapshot refresh or the replay throws.
            _writesPausedForSync = true;
            // The AFIP notification waits until after local writes resume, outside the finally
            // below.
            var shouldNotifyAfipQueue = false;

            try
            {
                await RefreshSnapshotAsync("Reconectando y sincronizando operaciones pendientes...", cancellationToken, force: true);
                // Each pass reads the outbox again and rebuilds the batch. The loop stops on an
                // empty batch, on a lost connection, or on a pass with no successes. For example,
                // in a forced retry where pass 1 syncs 2 of 3 rows and pass 2 syncs none, the loop
                // ends after pass 2.
                var passLimit = forceImmediateRetry ? 3 : 1;

                for (var pass = 1; pass <= passLimit; pass++)
                {
                pending = await GetPendingOutboxAsync(cancellationToken);
                batch = BuildOutboxSyncBatch(pending, forceImmediateRetry);
                if (batch.Count == 0)
                    break;

                int syncedThisPass = 0;
                bool connectionLostDuringPass = false;

                foreach (var row in batch)
                {
                    // The connection is checked before each row. A drop ends this pass and the
                    // pass loop as well.
                    if (!IsConnected)
                    {
                        connectionLostDuringPass = true;
                        break;
                    }

                    var rowStopwatch = Stopwatch.StartNew();
                    try
                    {
                        // A row is marked synced only after processing succeeds. Only
                        // AFIP_REQUEST_ENQUEUE rows, compared without regard to case, set the
                        // notification flag.
                        await ProcessOutboxRowAsync(row, cancellationToken);
                        await MarkOutboxSyncedAsync(row.Id, cancellationToken);
                        if (String.Equals(row.CommandType, "AFIP_REQUEST_ENQUEUE", StringComparison.OrdinalIgnoreCase))
                        {
                            shouldNotifyAfipQueue = true;
                        }
                        syncedThisPass++;
                        rowStopwatch.Stop();
                    }
                    catch (Exception ex)
                    {
                        rowStopwatch.Stop();

                        // Records the failure with its pass number and reports whether it means
                        // the connection was lost. Other failures move on to the next row.
                        Boolean connectionLost = await RecordOutboxFailureAsync(row.Id, row.CommandType, ex, reason, pass, cancellationToken);
                        if (connectionLost)
                        {
                            connectionLostDuringPass = true;
                            break;
                        }
                    }
                }

                if (connectionLostDuringPass || syncedThisPass == 0)
                    break;
            }

            // The sync time is recorded even when rows remain for a later attempt.
            _lastSyncUtc = DateTime.UtcNow;
            await SetMirrorSyncStateAsync("last_sync_utc", _lastSyncUtc.Value.ToString("O"), cancellationToken);

            // The mirror is reseeded only when the outbox is fully drained. Otherwise the rows
            // that remain are logged.
            var remainingPending = await GetPendingOutboxAsync(cancellationToken);
            if (remainingPending.Count == 0)
            {
                await RepairSyncedOfflineSaleDatesAsync(reason, cancellationToken);
                // SeedMirrorAsync returns normally even when it defers, so comparing the seed time
                // before and after shows whether the mirror was actually replaced.
                var lastMirrorSeedBeforeRefresh = _lastMirrorSeedUtc;
                await SeedMirrorAsync(true, reason + "_refresh", cancellationToken);
                if (WasMirrorSeedRefreshedAfter(lastMirrorSeedBeforeRefresh))
                {
                    AppLog.Info("CloudOffline", "SyncOutboxSeedOk",
                        "El reseed posterior a la sincronización de pendientes se completó exitosamente.",
                        "OK", extra: new Dictionary<string, string>
                        {
                            ["Alias"] = _tenantAlias,
                            ["Motivo"] = reason,
                            ["UltimoSeedUtc"] = _lastMirrorSeedUtc?.ToString("O") ?? "N/A"
                        });
                }
                else
                {
                    // SI DIFERIMOS EL SEED FINAL POR OPERACION SENSIBLE, PROGRAMAR RE-INTENTO
                    AppLog.Advertencia("CloudOffline", "SyncOutboxSeedDiferido",
                        "El reseed posterior a la sincronización de pendientes se difirió (operaciones sensibles). Se reintentará en breve.",
                        "DIFERIDO", extra: new Dictionary<string, string>
                        {
                            ["Alias"] = _tenantAlias,
                            ["Motivo"] = reason,
                            ["UltimoSeedUtc"] = _lastMirrorSeedUtc?.ToString("O") ?? "N/A"
                        });
                    // The deferred seed runs as a separate task that is not awaited. It is given
                    // no cancellation token, and its result is not observed here.
                    _ = Task.Run(async () =>
                    {
                        await RunDeferredForcedMirrorSeedAsync(reason + "_refresh_deferred").ConfigureAwait(false);
                    });
                }
            }
                else
                {
                    // Summarizes at most the first three rows as Type#Id:error. Each error is
                    // truncated to 120 characters, with "pendiente" used when Truncate returns
                    // null.
                    String stillPending = String.Join(" | ", remainingPending.Take(3).Select(row => $"{row.CommandType}#{row.Id}:{Truncate(row.LastError, 120) ?? "pendiente"}"));
                    AppLog.Advertencia("CloudOffline", "SyncOutboxRemaining",
                        "La reconexión terminó con operaciones offline aún pendientes para reintentar.",
                        "PENDIENTE", extra: new Dictionary<string, string>
                        {
                            ["Alias"] = _tenantAlias,
                            ["Motivo"] = reason,
                            ["Pendientes"] = remainingPending.Count.ToString(CultureInfo.InvariantCulture),
                            ["Detalle"] = stillPending
                        });
                }

                // The shadow is persisted whether or not rows remain pending.
                await PersistMirrorShadowAsync(cancellationToken).ConfigureAwait(false);
                totalStopwatch.Stop();
            }
            finally
            {
                // Local writes resume here even when the replay or the reseed throws.
                _writesPausedForSync = false;
            }

            // Reached only when the try block completes without throwing.
            if (shouldNotifyAfipQueue)
            {
                NotifyAfipReplayQueued(reason);
            }
        }

        /// <summary>
        /// Raises AfipReplayQueued and logs it. Exceptions thrown by subscribers are caught and
        /// logged, so they do not reach the sync caller. When there are no subscribers, only the
        /// log entry is written.
        /// </summary>
        private void NotifyAfipReplayQueued(String reason)
        {
            try
            {
                AfipReplayQueued?.Invoke();
                AppLog.Info("CloudOffline", nameof(AfipReplayQueued),
                    "Se notificó al procesador AFIP que hay comprobantes offline sincronizados pendientes de emisión.",
                    "OK", extra: new Dictionary<string, string>
                    {
                        ["Alias"] = _tenantAlias,
                        ["Motivo"] = reason
                    });
            }
            catch (Exception ex)
            {
                AppLog.Error("CloudOffline", nameof(AfipReplayQueued),
                    "No se pudo notificar al procesador AFIP después de sincronizar la cola offline.",
                    ex, resultado: "FALLA");
            }
        }
    }
}
