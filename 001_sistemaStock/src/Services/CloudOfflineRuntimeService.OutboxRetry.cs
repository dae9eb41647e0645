/*
 * Runs the maintenance and retry logic for the cloud-offline outbox kept in the local mirror
 * database. It repairs the timestamps of offline sales that were already synced but landed in the
 * online database two to four hours late. It also decides which invocations may write locally
 * while sync is paused, chooses which outbox rows are due for a retry, and prunes mirror history
 * older than the configured window while keeping rows that still have pending work. Schema setup
 * runs once per instance, with a semaphore guarding the mirror side. AFIP requests are queued for
 * replay under dedupe keys, and failing rows can be marked blocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public sealed partial class CloudOfflineRuntimeService : BackgroundService
    {
        /// <summary>
        /// Wraps the core repair so that cancellation still propagates, while any other failure is
        /// logged as a warning and reported as zero repaired rows. The calling sync flow therefore
        /// never fails because of this repair.
        /// </summary>
        private async Task<int> RepairSyncedOfflineSaleDatesAsync(string reason, CancellationToken cancellationToken)
        {
            try
            {
                return await RepairSyncedOfflineSaleDatesCoreAsync(reason, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("CloudOffline", "RepairSyncedSaleDate", "No se pudo revisar la fecha de ventas offline ya sincronizadas.", "FALLA", extra: new Dictionary<string, string>
                {
                    ["Alias"] = _tenantAlias,
                    ["Motivo"] = reason,
                    ["Detalle"] = ex.Message
                });
                return 0;
            }
        }

        private async Task<int> RepairSyncedOfflineSaleDatesCoreAsync(string reason, CancellationToken cancellationToken)
        {
            // The repair needs both sides: it reads the mirror outbox and writes the online Ventas
            // table, so it returns 0 unless the mirror exists, is ready and the connection is up.
            if (_mirrorDb == null || !IsMirrorReady || !IsConnected)
            {
                return 0;
            }

            // The schema is ensured before reading CloudOfflineOutbox, so the query below does not
            // hit missing columns or tables.
            await EnsureMirrorCloudOfflineSchemaAsync(cancellationToken).ConfigureAwait(false);

            // This is a case-insensitive substring test, so reasons like "startup_async" or
            // "startup_recovery" also count as startup and skip the throttle.
            var isStartupOrRefresh = reason.Contains("startup", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("connection_restored", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("refresh", StringComparison.OrdinalIgnoreCase);
            var nowUtc = DateTime.UtcNow;
            // Any other reason runs at most once per SyncedSaleDateRepairInterval, measured from
            // the previous run.
            if (!isStartupOrRefresh
                && _lastSyncedSaleDateRepairUtc.HasValue
                && nowUtc - _lastSyncedSaleDateRepairUtc.Value < SyncedSaleDateRepairInterval)
            {
                return 0;
            }

            // The timestamp is stored before the scan, so a scan that later throws still counts
            // toward the throttle window.
            _lastSyncedSaleDateRepairUtc = nowUtc;

            // Only the 50 most recently updated synced sale and budget rows are checked on each
            // run; older synced rows are not revisited once they fall outside this window.
            var rows = await _mirrorDb.QueryAsync<OfflineOutboxRow>(
                """
                SELECT Id, OperationId, EntitySyncId, TenantAlias, SucursalId, UsuarioId, DeviceId, CommandType, PayloadJson,
                         CreatedAtUtc, Status, Attempts, LastError, DedupeKey, UpdatedAtUtc
                  FROM CloudOfflineOutbox
                  WHERE Status = 'synced'
                    AND CommandType IN ('SALE_CREATE', 'PRESUPUESTO_CREATE')
                    AND EntitySyncId IS NOT NULL
                  ORDER BY UpdatedAtUtc DESC, Id DESC
                  LIMIT 50
                """,
                null,
                cancellationToken,
                nameof(RepairSyncedOfflineSaleDatesCoreAsync)).ConfigureAwait(false);

            var repaired = 0;
            foreach (var row in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();

                OfflineSalePayload? payload;
                try
                {
                    // A payload that cannot be deserialized is skipped silently instead of
                    // stopping the whole scan.
                    payload = JsonSerializer.Deserialize<OfflineSalePayload>(row.PayloadJson, JsonOptions);
                }
                catch
                {
                    continue;
                }

                if (payload == null)
                {
                    continue;
                }

                RemoteVentaDateRow? remote = null;
                // The first lookup finds the online sale through the OfflineSyncId stamped on it
                // during sync.
                if (!string.IsNullOrWhiteSpace(row.EntitySyncId))
                {
                    var remoteRows = await _onlineDb.QueryAsync<RemoteVentaDateRow>(
                        """
                        SELECT Id, FechaHora FROM Ventas WHERE OfflineSyncId = @SyncId LIMIT 1
                        """,
                        new { SyncId = row.EntitySyncId },
                        cancellationToken,
                        nameof(RepairSyncedOfflineSaleDatesCoreAsync)).ConfigureAwait(false);
                    remote = remoteRows.FirstOrDefault();
                }

                // As a fallback, the local sale id from the payload is resolved through the
                // "Venta" id mapping, and the online row is then read by its Id.
                if (remote == null)
                {
                    var remoteId = await GetMappedRemoteIdAsync("Venta", payload.LocalSaleId, cancellationToken);
                    if (remoteId.HasValue && remoteId.Value > 0)
                    {
                        var remoteRows = await _onlineDb.QueryAsync<RemoteVentaDateRow>(
                            """
                            SELECT Id, FechaHora FROM Ventas WHERE Id = @Id LIMIT 1
                            """,
                            new { Id = remoteId.Value },
                            cancellationToken,
                            nameof(RepairSyncedOfflineSaleDatesCoreAsync)).ConfigureAwait(false);
                        remote = remoteRows.FirstOrDefault();
                    }
                }

                // Rows with no matching online sale, or with a non-positive Id, cannot be
                // corrected and are skipped.
                if (remote == null
                    || remote.Id <= 0)
                {
                    continue;
                }

                // The outbox CreatedAtUtc is taken as the true sale time. A row is only rewritten
                // when the online FechaHora is between 2 and 4 hours later, both ends included.
                // Example: created at 12:00, online at 15:00 gives a 3h drift, so it is reset to
                // 12:00; online at 11:00 (-1h) or 17:00 (+5h) is left alone.
                var expectedUtc = DateTimeUtcHandler.NormalizeDateTime(row.CreatedAtUtc);
                var remoteUtc = DateTimeUtcHandler.NormalizeDateTime(remote.FechaHora);
                var drift = remoteUtc - expectedUtc;
                if (drift < TimeSpan.FromHours(2) || drift > TimeSpan.FromHours(4))
                {
                    continue;
                }

                // Only the online Ventas row is updated here; the mirror copy is not changed by
                // this method.
                await _onlineDb.ExecuteAsync(
                    """
                      UPDATE Ventas
                      SET FechaHora = @FechaHora,
                          UpdatedAtUtc = @UpdatedAtUtc
                      WHERE Id = @Id
                    """,
                    new
                    {
                        remote.Id,
                        FechaHora = expectedUtc,
                        UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow)
                    },
                    cancellationToken,
                    nameof(RepairSyncedOfflineSaleDatesCoreAsync)).ConfigureAwait(false);

                repaired++;
                AppLog.Info("CloudOffline", "RepairSyncedSaleDate", "Se corrigió la fecha UTC de una venta offline ya sincronizada.", "OK", extra: new Dictionary<string, string>
                {
                    ["Alias"] = _tenantAlias,
                    ["OutboxId"] = row.Id.ToString(CultureInfo.InvariantCulture),
                    ["LocalVentaId"] = payload.LocalSaleId.ToString(CultureInfo.InvariantCulture),
                    ["RemoteVentaId"] = remote.Id.ToString(CultureInfo.InvariantCulture),
                    ["FechaAnteriorUtc"] = remoteUtc.ToString("O", CultureInfo.InvariantCulture),
                    ["FechaCorregidaUtc"] = expectedUtc.ToString("O", CultureInfo.InvariantCulture),
                    ["Motivo"] = reason
                });
            }

            // Returns the number of online sales rewritten in this pass.
            return repaired;
        }

        /// <summary>
        /// An invocation counts as a critical write when its method is in either offline write set,
        /// or when it is an allowed offline SQL write as judged by IsAllowedOfflineSqlWrite.
        /// </summary>
        private bool IsCriticalWriteInvocation(string methodName, object?[]? args)
        {
            if (_offlineWritableMethods.Contains(methodName))
            {
                return true;
            }

            if (_offlineTransientLocalWriteMethods.Contains(methodName))
            {
                return true;
            }

            return IsAllowedOfflineSqlWrite(methodName, args);
        }

        private bool TryResolveSyncPauseLocalPlan(
            string methodName,
            object?[]? args,
            out CloudOfflineInvocationPlan plan)
        {
            // The default plan (not local, not allowed, not a write) is what callers get whenever
            // this method returns false.
            plan = new CloudOfflineInvocationPlan(
                    useLocal: false,
                    allowed: false,
                    postCommandKind: CloudOfflineCommandKind.None,
                    errorMessage: null,
                    isWrite: false);

            // No local plan is produced unless the mirror is ready and offline writes are
            // currently permitted.
            if (!IsMirrorReady || !CanWriteOffline())
            {
                return false;
            }

            // A pending fiscal nota save is tested first, so its plan never carries a post
            // command.
            if (IsPendingFiscalNotaSaveInvocation(methodName, args))
            {
                plan = new CloudOfflineInvocationPlan(
                    useLocal: true,
                    allowed: true,
                    postCommandKind: CloudOfflineCommandKind.None,
                    errorMessage: null,
                    isWrite: true);
                return true;
            }

            // Only methods in the offline writable set get a post command, which
            // ResolvePostCommand derives from the method name and arguments.
            if (_offlineWritableMethods.Contains(methodName))
            {
                plan = new CloudOfflineInvocationPlan(
                    useLocal: true,
                    allowed: true,
                    postCommandKind: ResolvePostCommand(methodName, args),
                    errorMessage: null,
                    isWrite: true);
                return true;
            }

            if (_offlineTransientLocalWriteMethods.Contains(methodName))
            {
                plan = new CloudOfflineInvocationPlan(
                    useLocal: true,
                    allowed: true,
                    postCommandKind: CloudOfflineCommandKind.None,
                    errorMessage: null,
                    isWrite: true);
                return true;
            }

            if (IsAllowedOfflineSqlWrite(methodName, args))
            {
                plan = new CloudOfflineInvocationPlan(
                    useLocal: true,
                    allowed: true,
                    postCommandKind: CloudOfflineCommandKind.None,
                    errorMessage: null,
                    isWrite: true);
                return true;
            }

            return false;
        }

        private bool CanRetryOutboxRow(OfflineOutboxRow row)
        {
            // Rows that are not in "failed" status can be retried at any time.
            if (!string.Equals(row.Status, "failed", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A failed row with no recorded attempts has no backoff to wait for.
            if (row.Attempts <= 0)
            {
                return true;
            }

            var nowUtc = DateTime.UtcNow;
            // ToUniversalTime treats Local and Unspecified kinds as local time and leaves Utc
            // values unchanged, so the Kind stored on UpdatedAtUtc affects when the row becomes
            // due. Example: 3 attempts, last updated 10:00 UTC, so the row is eligible from 10:05.
            var lastAttemptUtc = row.UpdatedAtUtc.ToUniversalTime();
            return nowUtc >= lastAttemptUtc.Add(ComputeOutboxRetryDelay(row.Attempts));
        }

        /// <summary>
        /// Uses exact matches, unlike the substring test in the date repair, so a plain "startup"
        /// or any "refresh" reason does not bypass backoff.
        /// </summary>
        private static bool ShouldForceImmediateRetry(string reason)
        {
            return string.Equals(reason, "connection_restored", StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "heartbeat", StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "startup_async", StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "startup_recovery", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rows with 6 or more attempts are always left out, even when forced; forcing only skips
        /// the backoff wait. Ordering by CreatedAtUtc, then Id, replays commands in the order they
        /// were recorded.
        /// </summary>
        private List<OfflineOutboxRow> BuildOutboxSyncBatch(IEnumerable<OfflineOutboxRow> rows, bool forceImmediateRetry)
        {
            return rows
                .Where(row => row.Attempts < 6 && (forceImmediateRetry || CanRetryOutboxRow(row)))
                .OrderBy(row => row.CreatedAtUtc)
                .ThenBy(row => row.Id)
                .ToList();
        }

        /// <summary>
        /// Backoff by attempt count: 0 or 1 gives 1 min, 2 gives 2, 3 gives 5, 4 gives 10, 5 gives
        /// 20, and anything higher gives 30. Rows at 6 or more never reach this because
        /// BuildOutboxSyncBatch drops them.
        /// </summary>
        private static TimeSpan ComputeOutboxRetryDelay(int attempts)
        {
            return attempts switch
            {
                <= 1 => TimeSpan.FromMinutes(1),
                2 => TimeSpan.FromMinutes(2),
                3 => TimeSpan.FromMinutes(5),
                4 => TimeSpan.FromMinutes(10),
                5 => TimeSpan.FromMinutes(20),
                _ => TimeSpan.FromMinutes(30)
            };
        }

        private async Task ApplyMirrorHistoryWindowAsync(CancellationToken cancellationToken)
        {
            // Pruning is disabled when there is no mirror or when the history window is zero or
            // negative.
            if (_mirrorDb == null || _historyDays <= 0)
            {
                return;
            }

            // The snapshot table is created before its prune step; a failure here is ignored, and
            // a table that is still missing is tolerated later by TryPruneMirrorAsync.
            try
            {
                await _mirrorDb.EnsureNotaPdfSnapshotsTableAsync(cancellationToken);
            }
            catch
            {
            }

            // Example: with _historyDays = 30, every record dated more than 30 days before now is
            // a candidate for removal.
            var cutoffUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow.AddDays(-_historyDays));
            var parameters = new { CutoffUtc = cutoffUtc };

            // Sale items are deleted before their sales so that the subquery can still see the
            // parent rows. A sale is kept when it has an AFIP pending entry in Estado 0, 1 or 3,
            // or an outbox row that is pending, failed or blocked for one of the listed command
            // types.
            await TryPruneMirrorAsync(
                """
                DELETE FROM VentaItems WHERE VentaId IN (
                SELECT v.Id
                FROM Ventas v
                LEFT JOIN AfipPendientes ap
                    ON ap.VentaId = v.Id
                   AND ap.Estado IN (0, 1, 3)
                LEFT JOIN CloudOfflineOutbox co
                    ON co.EntitySyncId = v.OfflineSyncId
                   AND co.Status IN ('pending', 'failed', 'blocked')
                   AND co.CommandType IN ('SALE_CREATE', 'PRESUPUESTO_CREATE', 'AFIP_REQUEST_ENQUEUE', 'REMITO_CREATE', 'REMITO_VOID')
                WHERE v.FechaHora < @CutoffUtc
                  AND ap.Id IS NULL
                  AND co.Id IS NULL);
                """,
                parameters,
                cancellationToken);

            // Uses the same protection predicate as the item delete, so the two steps remove the
            // same set of sales.
            await TryPruneMirrorAsync(
                """
                DELETE FROM Ventas WHERE Id IN (
                SELECT v.Id
                FROM Ventas v
                LEFT JOIN AfipPendientes ap
                    ON ap.VentaId = v.Id
                   AND ap.Estado IN (0, 1, 3)
                LEFT JOIN CloudOfflineOutbox co
                    ON co.EntitySyncId = v.OfflineSyncId
                   AND co.Status IN ('pending', 'failed', 'blocked')
                   AND co.CommandType IN ('SALE_CREATE', 'PRESUPUESTO_CREATE', 'AFIP_REQUEST_ENQUEUE', 'REMITO_CREATE', 'REMITO_VOID')
                WHERE v.FechaHora < @CutoffUtc
                  AND ap.Id IS NULL
                  AND co.Id IS NULL);
                """,
                parameters,
                cancellationToken);

            // Removes AFIP invoices whose sale no longer exists in the mirror, which includes
            // those orphaned by the sale delete just above.
            await TryPruneMirrorAsync(
                """
                DELETE FROM FacturasAfip WHERE VentaId NOT IN (SELECT Id FROM Ventas);
                """,
                parameters,
                cancellationToken);

            // Child rows of each nota are deleted before NotasAfip itself. A nota's age is taken
            // from UpdatedUtc, falling back to CreatedUtc.
            await TryPruneMirrorAsync(
                """
                DELETE FROM NotaComprobantesAsociados WHERE NotaId IN (
                SELECT Id
                FROM NotasAfip
                WHERE COALESCE(UpdatedUtc, CreatedUtc) < @CutoffUtc);
                """,
                parameters,
                cancellationToken);

            await TryPruneMirrorAsync(
                """
                DELETE FROM NotaItems WHERE NotaId IN (
                SELECT Id
                FROM NotasAfip
                WHERE COALESCE(UpdatedUtc, CreatedUtc) < @CutoffUtc);
                """,
                parameters,
                cancellationToken);

            await TryPruneMirrorAsync(
                """
                DELETE FROM NotaPdfSnapshots WHERE NotaId IN (
                SELECT Id
                FROM NotasAfip
                WHERE COALESCE(UpdatedUtc, CreatedUtc) < @CutoffUtc);
                """,
                parameters,
                cancellationToken);

            // The notas are removed last among the nota tables, after all their children are gone.
            await TryPruneMirrorAsync(
                """
                DELETE FROM NotasAfip WHERE Id IN (
                SELECT Id
                FROM NotasAfip
                WHERE COALESCE(UpdatedUtc, CreatedUtc) < @CutoffUtc);
                """,
                parameters,
                cancellationToken);

            // Movement items go before their parent movements, using the movement Fecha as the
            // age.
            await TryPruneMirrorAsync(
                """
                DELETE FROM CajaMovimientoItems WHERE CajaMovimientoId IN (
                SELECT Id
                FROM CajaMovimientos
                WHERE Fecha < @CutoffUtc);
                """,
                parameters,
                cancellationToken);

            await TryPruneMirrorAsync(
                """
                DELETE FROM CajaMovimientos WHERE Id IN (
                SELECT Id
                FROM CajaMovimientos
                WHERE Fecha < @CutoffUtc);
                """,
                parameters,
                cancellationToken);

            // Runs after the sale and movement deletes, so a cash session still referenced by any
            // remaining sale or movement is kept even if it opened before the cutoff.
            await TryPruneMirrorAsync(
                """
                DELETE FROM CajaSesiones
                  WHERE FechaApertura < @CutoffUtc
                    AND Id NOT IN (SELECT DISTINCT CajaSesionId FROM Ventas WHERE CajaSesionId IS NOT NULL)
                    AND Id NOT IN (SELECT DISTINCT CajaSesionId FROM CajaMovimientos WHERE CajaSesionId IS NOT NULL);
                """,
                parameters,
                cancellationToken);
        }

        /// <summary>
        /// Only missing-table errors are swallowed. Any other error propagates out and skips the
        /// prune steps that follow it.
        /// </summary>
        private async Task TryPruneMirrorAsync(string sql, object parameters, CancellationToken cancellationToken)
        {
            try
            {
                await _mirrorDb.ExecuteAsync(sql, parameters, cancellationToken, nameof(TryPruneMirrorAsync));
            }
            catch (Exception ex) when (IsMissingTableError(ex))
            {
            }
        }

        private static bool IsMissingTableError(Exception ex)
        {
            // Walks the whole inner-exception chain, because database providers often wrap the
            // message that names the missing table.
            for (var current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message ?? string.Empty;
                if (message.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("doesn't exist", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("Unknown table", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private async Task EnsureOnlineCloudOfflineSchemaAsync(CancellationToken cancellationToken)
        {
            // The flag is set only after the ensure call succeeds, so a failed attempt is retried
            // on the next call. Unlike the mirror path, no lock guards this method.
            if (_onlineCloudOfflineSchemaEnsured)
            {
                return;
            }

            await _onlineDb.EnsureCloudOfflineSchemaReadyAsync(cancellationToken).ConfigureAwait(false);
            _onlineCloudOfflineSchemaEnsured = true;
            AppLog.Info("CloudOffline", "OnlineSchemaReady", "El esquema cloud requerido por la sincronización offline quedó verificado.", "OK", extra: new Dictionary<string, string>
            {
                ["Alias"] = _tenantAlias
            });
        }

        private async Task EnsureMirrorCloudOfflineSchemaAsync(CancellationToken cancellationToken)
        {
            // This is the fast path, checked without the lock; the same conditions are checked
            // again after the gate is acquired.
            if (!IsMirrorReady || _mirrorDb == null || _mirrorCloudOfflineSchemaEnsured)
            {
                return;
            }

            await _mirrorSchemaGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Another caller may have finished the setup, or the mirror may have changed
                // state, while this one waited on the gate.
                if (!IsMirrorReady || _mirrorDb == null || _mirrorCloudOfflineSchemaEnsured)
                {
                    return;
                }

                var stopwatch = Stopwatch.StartNew();
                await _mirrorDb.EnsureCloudOfflineSchemaReadyAsync(cancellationToken).ConfigureAwait(false);
                _mirrorCloudOfflineSchemaEnsured = true;
                stopwatch.Stop();

                AppLog.Info(
                    "CloudOffline",
                    "MirrorSchemaReady",
                    "El esquema offline del mirror quedó verificado antes de operar con la outbox.",
                    "OK",
                    duracionMs: stopwatch.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["Alias"] = _tenantAlias,
                        ["MirrorSwapInProgress"] = _mirrorSwapInProgress ? "SI" : "NO",
                        ["MirrorSeedInProgress"] = _activeMirrorSeedCts != null ? "SI" : "NO"
                    });
            }
            catch (Exception ex)
            {
                // The failure is logged with the swap and seed state and then rethrown. The
                // ensured flag stays false, so a later call tries again.
                AppLog.Advertencia(
                    "CloudOffline",
                    "EnsureMirrorCloudOfflineSchema",
                    "No se pudo asegurar el esquema offline del mirror local.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Alias"] = _tenantAlias,
                        ["MirrorSwapInProgress"] = _mirrorSwapInProgress ? "SI" : "NO",
                        ["MirrorSeedInProgress"] = _activeMirrorSeedCts != null ? "SI" : "NO",
                        ["Detalle"] = ex.Message
                    });
                throw;
            }
            finally
            {
                // The gate is released in finally so that a failure or cancellation never leaves
                // the semaphore held.
                _mirrorSchemaGate.Release();
            }
        }

        private async Task EnqueueAfipRequestReplayAsync(object?[]? args, CancellationToken cancellationToken)
        {
            // Expects args[0] to be a positive local sale id and args[1] to be an
            // AfipFacturaRequest. Any other shape returns without queuing anything and without
            // reporting it.
            if (args == null
                || args.Length < 2
                || !TryConvertToInt64(args[0], out var localVentaId)
                || localVentaId <= 0
                || args[1] is not AfipFacturaRequest req)
            {
                return;
            }

            // The AFIP command is keyed to the sale's sync id, so it refers to the same entity as
            // that sale's own outbox command.
            var syncId = await EnsureLocalEntitySyncIdAsync("Ventas", localVentaId, null, cancellationToken);
            await InsertOutboxAsync(
                NormalizeCommandType("AFIP_REQUEST_ENQUEUE"),
                syncId,
                new OfflineAfipRequestPayload(localVentaId, req),
                _scopedSucursalId,
                TryGetCurrentUserId(),
                BuildAfipOutboxDedupeKey(syncId, req),
                cancellationToken);
        }

        /// <summary>
        /// A plain invoice is deduplicated per sale. Notas are keyed by their trimmed, lowercased
        /// internal number, or failing that by a hash of the request. Example: sync id "abc" and
        /// nota number " NC-1 " give "AFIP_REQUEST_ENQUEUE:abc:nota:nc-1".
        /// </summary>
        private static string BuildAfipOutboxDedupeKey(string saleSyncId, AfipFacturaRequest req)
        {
            var baseKey = "AFIP_REQUEST_ENQUEUE:" + saleSyncId;
            if (req.TipoNota == AfipNotaTipo.Ninguna)
            {
                return baseKey;
            }

            if (!string.IsNullOrWhiteSpace(req.NotaNumeroInterno))
            {
                return baseKey + ":nota:" + req.NotaNumeroInterno.Trim().ToLowerInvariant();
            }

            // The hash depends on how JsonOptions serializes the request. The 64-character
            // lowercase SHA-256 hex string is cut to its first 24 characters (96 bits).
            var payloadJson = JsonSerializer.Serialize(req, JsonOptions);
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payloadJson))).ToLowerInvariant();
            return baseKey + ":nota-hash:" + hash[..24];
        }

        private async Task MarkOutboxBlockedAsync(long outboxId, string error, CancellationToken cancellationToken)
        {
            // A blocked row keeps the error text, cut to 4000 characters, and a fresh
            // UpdatedAtUtc. Rows in blocked status also protect their sales from history pruning.
            await _mirrorDb.ExecuteAsync(
                """
                  UPDATE CloudOfflineOutbox
                  SET Status = 'blocked',
                      LastError = @LastError,
                      UpdatedAtUtc = @UpdatedAtUtc
                  WHERE Id = @Id
                """,
                new
                {
                    Id = outboxId,
                    LastError = Truncate(error, 4000),
                    UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow)
                },
                cancellationToken,
                nameof(MarkOutboxBlockedAsync));
        }
    }
}
