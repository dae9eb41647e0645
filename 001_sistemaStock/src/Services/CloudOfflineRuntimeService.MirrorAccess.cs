/*
 * Coordinates the cloud offline-continuity runtime: an online MySQL helper, an encrypted local
 * SQLite mirror of the tenant's data, and an outbox of commands recorded while offline. The
 * constructor resolves tenant, branch and device identity, builds the per-tenant mirror file paths
 * and publishes an initial Online snapshot. Callers reach the mirror through a proxy or through
 * UseMirrorAccessAsync, which serializes each operation on _mirrorAccessGate and throws while the
 * mirror is not ready. The mirror is reseeded from the cloud after AFIP queue changes only while
 * the outbox holds no pending, failed or blocked rows. OverlayCloudStockAsync replaces cached
 * product quantities with live cloud stock when no stock-affecting outbox command is outstanding.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public sealed partial class CloudOfflineRuntimeService : BackgroundService
    {
        /// <summary>
        /// Single-slot gate for synchronization work;
        /// RefreshMirrorFromOnlineAfterAfipQueueChangeAsync holds it across its checks and the
        /// reseed, and diagnostics report it as busy when CurrentCount is zero.
        /// </summary>
        private readonly SemaphoreSlim _syncGate = new(1, 1);
        private readonly SemaphoreSlim _mirrorGate = new(1, 1);
        /// <summary>
        /// Single-slot gate taken by both UseMirrorAccessAsync overloads for the whole operation,
        /// so only one mirror operation runs through them at a time.
        /// </summary>
        private readonly SemaphoreSlim _mirrorAccessGate = new(1, 1);
        private readonly SemaphoreSlim _mirrorSchemaGate = new(1, 1);
        private readonly SemaphoreSlim _productIdentityGate = new(1, 1);
        /// <summary>
        /// Guards _activeMirrorSeedCts; the diagnostics snapshot is built under this lock so the
        /// seed-in-progress flag is read consistently.
        /// </summary>
        private readonly object _mirrorSeedCancellationLock = new();
        private readonly object _reconnectProbeLock = new();
        /// <summary>
        /// Method names matched with ordinal comparison, so case must match exactly; nameof entries
        /// follow IDatabaseHelper renames while string literals do not.
        /// </summary>
        private readonly HashSet<string> _offlineWritableMethods = new(StringComparer.Ordinal)
        {
            nameof(IDatabaseHelper.SaveClienteAsync),
            nameof(IDatabaseHelper.UpdateClienteLimiteCreditoAsync),
            nameof(IDatabaseHelper.SaveProductoAsync),
            nameof(IDatabaseHelper.SaveProductoConStockAsync),
            "GetNextNumeroInternoAsync",
            nameof(IDatabaseHelper.InsertVentaConDatosFiscalesAsync),
            nameof(IDatabaseHelper.InsertVentaConItemsAsync),
            nameof(IDatabaseHelper.CreateVentaStockOperationAsync),
            nameof(IDatabaseHelper.MarkVentaStockOperationAppliedAsync),
            nameof(IDatabaseHelper.CompleteVentaStockOperationAsync),
            nameof(IDatabaseHelper.ReleaseVentaStockOperationAsync),
            nameof(IDatabaseHelper.AbrirCajaSesionAsync),
            nameof(IDatabaseHelper.CerrarCajaSesionAsync),
            nameof(IDatabaseHelper.SaveCajaMovimientoAsync),
            nameof(IDatabaseHelper.AnularCajaMovimientoAsync),
            nameof(IDatabaseHelper.EnqueueAfipRequestAsync),
            nameof(IDatabaseHelper.InsertRemitoAsync),
            nameof(IDatabaseHelper.AnularRemitoAsync)
        };
        /// <summary>
        /// Same ordinal name matching as above, for the stock and cart-target update methods kept
        /// in this separate set.
        /// </summary>
        private readonly HashSet<string> _offlineTransientLocalWriteMethods = new(StringComparer.Ordinal)
        {
            nameof(IDatabaseHelper.SetCartStockTargetsAsync),
            "UpdateStockAsync",
            "UpdateStockForCartAsync",
            "UpdateStocksAsync",
            "UpdateStocksForCartAsync"
        };
        /// <summary>
        /// Ordinal set of AFIP-pending, note-snapshot and stock-operation recovery method names,
        /// kept apart from the writable and transient sets.
        /// </summary>
        private readonly HashSet<string> _offlineAuxiliaryLocalMethods = new(StringComparer.Ordinal)
        {
            "UpdateAfipPendienteAsync",
            nameof(IDatabaseHelper.DeleteAfipPendienteAsync),
            nameof(IDatabaseHelper.TryLockAfipPendienteAsync),
            nameof(IDatabaseHelper.SaveNotaSnapshotAsync),
            "RecoverVentaStockOperationsAsync"
        };
        /// <summary>
        /// Name prefixes rather than full names; being ordinal, "get" would not match "Get".
        /// </summary>
        private readonly HashSet<string> _offlineReadMethodPrefixes = new(StringComparer.Ordinal)
        {
            "Get",
            "Query",
            "Search",
            "Locate",
            "Stream",
            "Existe",
            "VentaTiene",
            "Has"
        };
        /// <summary>
        /// Includes the raw connection getters, so code holding only this list cannot be handed a
        /// direct connection.
        /// </summary>
        private readonly HashSet<string> _offlineDisallowedMethods = new(StringComparer.Ordinal)
        {
            nameof(IDatabaseHelper.GetConnection),
            nameof(IDatabaseHelper.GetSqliteConnection),
            nameof(IDatabaseHelper.SaveBusinessRegionalProfileAsync),
            nameof(IDatabaseHelper.ChangeBusinessCountryAsync)
        };
        /// <summary>
        /// Table names use OrdinalIgnoreCase, unlike the method-name sets, so "afippendientes" and
        /// "AfipPendientes" are treated alike.
        /// </summary>
        private readonly HashSet<string> _allowedOfflineSqlWriteTables = new(StringComparer.OrdinalIgnoreCase)
        {
            "AfipPendientes",
            "afip_tickets",
            "CloudOfflineOutbox",
            "CloudOfflineIdMap",
            "CloudOfflineSyncState"
        };
        /// <summary>
        /// Keyed by the argument array's reference identity; an entry does not keep its key array
        /// alive and disappears once that array is collected.
        /// </summary>
        private readonly ConditionalWeakTable<object[], CloudOfflineProductEditCapture> _productEditCaptures = new();
        public event Action? AfipReplayQueued;
        private readonly SemaphoreSlim _writerLeaseStateGate = new(1, 1);
        /// <summary>
        /// Default batching for mirror stock refresh: at least 50 rows, normally 500 per batch,
        /// within a 30-second budget.
        /// </summary>
        private int _mirrorStockRefreshMinBatchSize = 50;
        private int _mirrorStockRefreshBatchSize = 500;
        private TimeSpan _mirrorStockRefreshBudget = TimeSpan.FromSeconds(30);
        private DateTime _lastMirrorStockRefreshUtc = DateTime.MinValue;
        private DateTime _lastMirrorStockRefreshSkipLogUtc = DateTime.MinValue;
        private string _lastMirrorStockRefreshSkipReason = string.Empty;
        /// <summary>
        /// Replaceable predicate for the abandoned-reservation scan; by default it reports the
        /// budget spent once elapsed time reaches AbandonedReservationScanBudget.
        /// </summary>
        internal Func<TimeSpan, bool> ScanBudgetExceeded { get; set; } =
            static elapsed => elapsed >= AbandonedReservationScanBudget;
        /// <summary>
        /// Replaceable source of cart ids considered live; defaults to
        /// CloudCartStockState.LiveCartIds.
        /// </summary>
        internal Func<IReadOnlyCollection<string>> LiveCartIdsProvider { get; set; } =
            static () => CloudCartStockState.LiveCartIds;
        private DateTime _lastAbandonedReservationScanUtc = DateTime.MinValue;
        /// <summary>
        /// Resume point and running tally for the abandoned-reservation scan, plus keys already
        /// reported, so a later pass can continue and avoid repeating reports.
        /// </summary>
        private string _abandonedReservationScanCursor = string.Empty;
        private OldReservationTally _abandonedReservationScanTally = new();
        private readonly HashSet<string> _abandonedReservationReported = new(StringComparer.Ordinal);
        private readonly HashSet<long> _blockedReleaseReported = new();
        /// <summary>
        /// Per-id next-check times for blocked releases, alongside the set of ids already reported.
        /// </summary>
        private readonly Dictionary<long, DateTime> _blockedReleaseNextCheckUtc = new();
        /// <summary>
        /// Starts at construction time, not DateTime.MinValue like the other timestamps.
        /// </summary>
        private DateTime _stockCopyBaselineUtc = DateTime.UtcNow;
        /// <summary>
        /// Replaceable alert sink; the default forwards key, active flag, description and extra
        /// data to OperationalAlerts.Observe under the "CloudOffline" source.
        /// </summary>
        internal Action<string, bool, string, IDictionary<string, string>?> ContinuityAlertObserver { get; set; } =
            static (key, active, description, extra) =>
                OperationalAlerts.Observe(key, active, "CloudOffline", description, extra: extra);

        /// <summary>
        /// Only onlineConnectionString is required; each null or blank optional argument falls back
        /// to Settings.Default or CloudSecretsConfig.
        /// </summary>
        public CloudOfflineRuntimeService(
            string onlineConnectionString,
            ConnectionMonitor? monitor,
            int? maxConcurrentOps = null,
            string? tenantAlias = null,
            bool? enabled = null,
            int? historyDays = null,
            string? writerPolicy = null)
        {
            // A null connection string fails immediately with ArgumentNullException before any
            // other state is set.
            _onlineConnectionString = onlineConnectionString ?? throw new ArgumentNullException(nameof(onlineConnectionString));
            _monitor = monitor;
            _maxConcurrentOps = maxConcurrentOps;
            // A blank alias falls back to the saved CloudAlias, trimmed; if that is also null the
            // alias becomes an empty string.
            _tenantAlias = string.IsNullOrWhiteSpace(tenantAlias)
                ? (Settings.Default.CloudAlias ?? string.Empty).Trim()
                : tenantAlias.Trim();
            // Stable recovery of 20 seconds is required on the monitor only when continuity is
            // enabled; with a null monitor nothing is configured.
            _enabled = enabled ?? CloudSecretsConfig.GetOfflineCriticalEnabled(true);
            if (_enabled)
                _monitor?.RequireStableRecovery(TimeSpan.FromSeconds(20));
            _historyDays = historyDays ?? CloudSecretsConfig.GetOfflineHistoryDays(90);
            // A blank writer policy argument falls back to the configured policy, which itself
            // defaults to DefaultWriterPolicy.
            _writerPolicy = string.IsNullOrWhiteSpace(writerPolicy)
                ? CloudSecretsConfig.GetOfflineWriterPolicy(DefaultWriterPolicy)
                : writerPolicy.Trim();
            _branchId = SucursalContextHelper.GetCurrentSucursalId();
            // A branch id of zero or below is scoped as branch 1; for example id 0 yields
            // _scopedSucursalId 1 and, when scoping is on, the folder "sucursal-1".
            _scopedSucursalId = _branchId > 0 ? _branchId : 1;
            _branchName = SucursalContextHelper.GetCurrentSucursalNombre();
            _catalogMode = SucursalContextHelper.GetCurrentCatalogMode();
            _scopeBySucursal = SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
            _deviceId = DeviceFingerprint.GetDeviceId();
            _deviceLabel = DeviceFingerprint.GetDeviceLabel();
            // The online helper uses the "MySql" provider with the same monitor and concurrency
            // limit passed to this service.
            _onlineDb = new DatabaseHelper(_onlineConnectionString, "MySql", _monitor, _maxConcurrentOps, SqliteDatabaseRole.MainLocal);
            _mirrorDbProxy = MirrorDatabaseAccessProxy.Create(this);
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // When operational data is not scoped by branch, every branch of the tenant shares the
            // "tenant-completo" folder.
            var scopeFolder = _scopeBySucursal
                ? $"sucursal-{_scopedSucursalId}"
                : "tenant-completo";
            // One mirror directory per normalized tenant alias and scope under the user's
            // LocalApplicationData folder.
            _mirrorDirectory = Path.Combine(
                appData,
                "JalraFen",
                "PRIRATO",
                "cloud-mirror",
                NormalizeAliasForPath(_tenantAlias),
                scopeFolder);
            // Four files share that directory; the active mirror path starts as the .sicodb file.
            _mirrorDecryptedPath = Path.Combine(_mirrorDirectory, "mirror.db");
            _mirrorEncryptedPath = Path.Combine(_mirrorDirectory, "mirror.db.enc");
            _mirrorSecurePath = Path.Combine(_mirrorDirectory, "mirror.sicodb");
            _mirrorKeyPath = Path.Combine(_mirrorDirectory, "dbkey.dat");
            _activeMirrorPath = _mirrorSecurePath;
            // The first snapshot is always Online with MirrorReady false, whatever the enabled
            // flag.
            _snapshot = new CloudOfflineSnapshot
            {
                Enabled = _enabled,
                Mode = CloudOfflineMode.Online,
                MirrorReady = false,
                HistoryDays = _historyDays,
                WriterPolicy = _writerPolicy,
                StatusMessage = _enabled
                    ? "Continuidad offline crítica habilitada."
                    : "Continuidad offline crítica deshabilitada."
            };
        }

        public event Action<CloudOfflineSnapshot>? SnapshotChanged;

        public CloudOfflineSnapshot Snapshot => _snapshot;

        /// <summary>
        /// Ties cart reservations to this device, tenant alias and scoped branch, so two devices on
        /// the same branch get different ownerships.
        /// </summary>
        internal CartReservationOwnership CreateCartReservationOwnership()
        {
            return CartReservationOwnership.Create(_deviceId, _tenantAlias, _scopedSucursalId);
        }

        public bool Enabled => _enabled;

        /// <summary>
        /// True only when no swap is running, the ready flag is set and a mirror helper exists;
        /// clearing any one of them hides the mirror.
        /// </summary>
        public bool IsMirrorReady => !_mirrorSwapInProgress && _mirrorReady && _mirrorDb != null;

        public Task RefreshSnapshotFromExternalStateChangeAsync(
            string? statusMessage = null,
            CancellationToken cancellationToken = default)
        {
            return RefreshSnapshotAsync(statusMessage, cancellationToken);
        }

        /// <summary>
        /// Reseeds the mirror from the cloud after the AFIP queue changes; it returns without
        /// touching the snapshot when continuity is disabled.
        /// </summary>
        public async Task RefreshMirrorFromOnlineAfterAfipQueueChangeAsync(CancellationToken cancellationToken = default)
        {
            if (!_enabled)
                return;

            await _syncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // With no connection or no usable mirror, only the snapshot is refreshed and no
                // reseed is attempted.
                if (!IsConnected || !IsMirrorReady || _mirrorDb == null)
                {
                    await RefreshSnapshotAsync(
                        cancellationToken: cancellationToken).ConfigureAwait(false);
                    return;
                }

                // syncGateHeld: true is passed because this method already holds _syncGate.
                if (_writesPausedForSync)
                {
                    await RefreshSnapshotAsync(
                            "Reconectando y sincronizando operaciones pendientes...",
                            cancellationToken,
                            syncGateHeld: true)
                        .ConfigureAwait(false);
                    return;
                }

                // A reseed is skipped while any outbox row is pending, failed or blocked; rows in
                // other states, such as synced, do not stop it.
                var pending = await GetPendingOutboxAsync(cancellationToken).ConfigureAwait(false);
                if (pending.Any(static row =>
                        row.Status is "pending" or "failed" or "blocked"))
                {
                    await RefreshSnapshotAsync(
                            cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                    return;
                }

                // "afip_queue_refresh" tags this reseed; the true flag is passed as the seed's
                // first argument.
                await SeedMirrorAsync(true, "afip_queue_refresh",
                    cancellationToken).ConfigureAwait(false);
                await RefreshSnapshotAsync(
                        "Copia local actualizada tras procesar comprobantes AFIP.",
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Released in finally so a cancelled wait inside, a failed seed or an early return
                // never leaves the gate held.
                _syncGate.Release();
            }
        }

        /// <summary>
        /// Reports false when the monitor says disconnected or an offline cooldown is active; with
        /// no monitor, only the cooldown decides.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (_monitor != null && !_monitor.IsConnected)
                    return false;

                return !IsOfflineCooldownActive();
            }
        }

        public bool IsWriterLeaseGranted => _writerLeaseGranted;

        public IDatabaseHelper OnlineDb => _onlineDb;

        /// <summary>
        /// Callers get the proxy rather than the raw helper, or null whenever IsMirrorReady is
        /// false.
        /// </summary>
        public IDatabaseHelper? MirrorDb => IsMirrorReady ? _mirrorDbProxy : null;

        /// <summary>
        /// Flags render as "SI"/"NO", timestamps in round-trip "O" format or "N/A", and counts in
        /// invariant culture.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetRuntimeDiagnostics()
        {
            lock (_mirrorSeedCancellationLock)
                return new Dictionary<string, string>
                {
                    ["Enabled"] = _enabled ? "SI" : "NO",
                    ["Connected"] = IsConnected ? "SI" : "NO",
                    ["MirrorReady"] = IsMirrorReady ? "SI" : "NO",
                    ["MirrorSwapInProgress"] = _mirrorSwapInProgress ? "SI" : "NO",
                    ["MirrorSeedInProgress"] = _activeMirrorSeedCts is null ? "NO" : "SI",
                    ["MirrorRefreshInProgress"] = Volatile.Read(ref _mirrorRefreshInProgress) != 0 ? "SI" : "NO",
                    ["MirrorSchemaEnsured"] = _mirrorCloudOfflineSchemaEnsured ? "SI" : "NO",
                    ["SyncGateAvailable"] = _syncGate.CurrentCount > 0 ? "SI" : "NO",
                    ["MirrorAccessGateAvailable"] = _mirrorAccessGate.CurrentCount > 0 ? "SI" : "NO",
                    ["LastMirrorSeedUtc"] = _lastMirrorSeedUtc?.ToString("O") ?? "N/A",
                    ["LastSyncUtc"] = _lastSyncUtc?.ToString("O") ?? "N/A",
                    ["LastLeaseRenewedUtc"] = _lastLeaseRenewedUtc?.ToString("O") ?? "N/A",
                    ["PermisoEscrituraOffline"] = _writerLeaseGranted ? "SI" : "NO",
                    ["VentanaEscrituraIniciadaUtc"] = _offlineWriterSessionStartedUtc?.ToString("O") ?? "N/A",
                    ["VencimientoPermisoUtc"] = _writerLeaseExpiresAtUtc?.ToString("O") ?? "N/A",
                    ["Modo"] = _snapshot.Mode.ToString(),
                    ["PendientesOutbox"] = _snapshot.PendingCommands.ToString(CultureInfo.InvariantCulture),
                    ["BloqueadasOutbox"] = _snapshot.BlockedCommands.ToString(CultureInfo.InvariantCulture),
                    ["PendientesAfip"] = _snapshot.PendingAfip.ToString(CultureInfo.InvariantCulture),
                    ["Sincronizando"] = _snapshot.IsSynchronizing ? "SI" : "NO",
                    ["UltimoErrorContinuidad"] = string.IsNullOrWhiteSpace(_snapshot.LastError)
                        ? "NINGUNO"
                        : _snapshot.LastError!
                };
        }

        /// <summary>
        /// Returns the raw helper only under the same checks as IsMirrorReady; otherwise it throws
        /// InvalidOperationException.
        /// </summary>
        internal DatabaseHelper GetMirrorDbCoreOrThrow()
        {
            if (IsMirrorReady && _mirrorDb != null)
                return _mirrorDb;

            throw new InvalidOperationException("La copia local cloud no está lista.");
        }

        /// <summary>
        /// Errors that SqliteCorruptionHelper does not classify as requiring a stop are ignored
        /// here; the others disable the mirror.
        /// </summary>
        private void OnMirrorDatabaseError(Exception exception)
        {
            if (!SqliteCorruptionHelper.RequiresDatabaseStop(exception))
                return;
            _mirrorReady = false;
            // Clearing the schema flag means the offline schema is treated as not ensured for the
            // next mirror that becomes ready.
            _mirrorCloudOfflineSchemaEnsured = false;
            AppLog.Error("CloudOffline", "MirrorNoDisponible",
                "La copia local cloud no está disponible; no se inicia la recuperación de la base principal.",
                exception, "FALLA", extra: new Dictionary<string, string?>
                {
                    ["Alias"] = _tenantAlias,
                    ["DatabaseRole"] = SqliteDatabaseRole.CloudMirror.ToString(),
                    ["MirrorPath"] = LogSanitizer.SafePath(_mirrorSecurePath),
                    ["FailureKind"] = SqliteCorruptionHelper.ClassifyFailure(exception).ToString()
                });
            // The snapshot refresh is started and not awaited, so this handler returns without
            // waiting and without observing that task's outcome.
            _ = RefreshSnapshotAsync(
                "La copia local de continuidad cloud no está disponible. Se continuará online y se intentará reconstruirla.",
                CancellationToken.None,
                exception.Message);
        }

        /// <summary>
        /// The gate is taken before the readiness check, so a mirror that is not ready throws
        /// inside the gate and the finally block still releases it; an operation that calls this
        /// method again would wait on itself, since SemaphoreSlim is not reentrant.
        /// </summary>
        internal async Task<T> UseMirrorAccessAsync<T>(
            Func<DatabaseHelper, Task<T>> operation,
            CancellationToken cancellationToken = default)
        {
            await _mirrorAccessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await operation(GetMirrorDbCoreOrThrow()).ConfigureAwait(false);
            }
            finally
            {
                _mirrorAccessGate.Release();
            }
        }

        /// <summary>
        /// Same gating and readiness rules as the generic overload, for operations with no result.
        /// </summary>
        internal async Task UseMirrorAccessAsync(
            Func<DatabaseHelper, Task> operation,
            CancellationToken cancellationToken = default)
        {
            await _mirrorAccessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await operation(GetMirrorDbCoreOrThrow()).ConfigureAwait(false);
            }
            finally
            {
                _mirrorAccessGate.Release();
            }
        }

        /// <summary>
        /// Active counts stock-affecting rows not synced, dismissed or blocked, and COALESCE makes
        /// a NULL status count as active; backlog counts every row of those types. Example: 3
        /// synced, 1 pending and 1 blocked sale rows give (1, 5).
        /// </summary>
        private static async Task<(int Active, int Backlog)> ReadStockOutboxGateAsync(
            IDatabaseHelper mirror,
            CancellationToken cancellationToken)
        {
            var active = await mirror.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CloudOfflineOutbox WHERE " +
                "COALESCE(Status, '') NOT IN ('synced', 'dismissed', 'blocked') AND " +
                "CommandType IN ('SALE_CREATE','REMITO_CREATE','REMITO_VOID','PRODUCT_UPSERT','CART_STOCK_TARGETS')",
                null,
                cancellationToken,
                nameof(ReadStockOutboxGateAsync)).ConfigureAwait(false);
            var backlog = await mirror.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CloudOfflineOutbox WHERE " +
                "CommandType IN ('SALE_CREATE','REMITO_CREATE','REMITO_VOID','PRODUCT_UPSERT','CART_STOCK_TARGETS')",
                null,
                cancellationToken,
                nameof(ReadStockOutboxGateAsync)).ConfigureAwait(false);
            return (active, backlog);
        }

        /// <summary>
        /// Gathers every product touched by a blocked cart-targets command up to its revision; it
        /// returns null for a missing cart id, a revision of zero or below, or a gap in earlier
        /// revisions.
        /// </summary>
        private static async Task<IReadOnlyCollection<int>?> ReadCartProductIdsAsync(
            IDatabaseHelper mirror,
            CartStockReplayPayload? blocked,
            CancellationToken cancellationToken)
        {
            if (blocked == null || string.IsNullOrWhiteSpace(blocked.CartId) ||
                blocked.Revision <= 0)
            {
                return null;
            }

            var rows = await mirror.QueryAsync<string>(
                "SELECT PayloadJson FROM CloudOfflineOutbox WHERE " +
                "CommandType = 'CART_STOCK_TARGETS' AND EntitySyncId = @CartId",
                new { blocked.CartId },
                cancellationToken,
                nameof(ReadCartProductIdsAsync)).ConfigureAwait(false);
            // Starts from the blocked payload's own target product ids, or an empty set when it
            // has no targets.
            var products = new HashSet<int>(blocked.Targets?.Keys ?? Enumerable.Empty<int>());
            var revisions = new HashSet<long>();
            foreach (var raw in rows)
            {
                var row = JsonSerializer.Deserialize<CartStockReplayPayload>(
                    raw, JsonOptions);
                // Rows whose deserialized CartId differs from the blocked one are skipped even
                // though the query filtered on EntitySyncId.
                if (row == null || row.CartId != blocked.CartId)
                    continue;
                // Every revision is recorded for the gap check, but only revisions up to the
                // blocked one add products.
                revisions.Add(row.Revision);
                if (row.Revision <= blocked.Revision && row.Targets != null)
                    products.UnionWith(row.Targets.Keys);
            }

            // Revisions 1 through Revision-1 must all exist; for example a blocked revision 4 with
            // stored revisions 1, 2 and 4 lacks 3 and yields null.
            for (var revision = 1L; revision < blocked.Revision; revision++)
            {
                if (!revisions.Contains(revision))
                    return null;
            }
            return products;
        }

        /// <summary>
        /// The table and column names are inlined into the SQL text, so only fixed names may be
        /// passed; the document id is bound as a parameter.
        /// </summary>
        private static async Task<IReadOnlyCollection<int>?> ReadDocumentProductIdsAsync(
            IDatabaseHelper mirror,
            string itemsTable,
            string documentColumn,
            long documentId,
            CancellationToken cancellationToken)
        {
            if (documentId <= 0)
                return null;

            var ids = await mirror.QueryAsync<int?>(
                $"SELECT ProductoId FROM {itemsTable} WHERE {documentColumn} = @Id",
                new { Id = documentId },
                cancellationToken,
                nameof(ReadDocumentProductIdsAsync)).ConfigureAwait(false);
            // No rows gives null, but rows whose ids are all null or non-positive give an empty
            // array; duplicates are kept.
            return ids.Count == 0
                ? null
                : ids.Where(static id => id.HasValue && id.Value > 0)
                    .Select(static id => id!.Value)
                    .ToArray();
        }

        /// <summary>
        /// Local ids without a mapping map to themselves, mapped ids use their positive remote id,
        /// and ids mapped to zero or below are dropped. Example: locals [5, 7, 9] with mappings
        /// 5→120 and 7→0 give {5: 120, 9: 9}.
        /// </summary>
        private static async Task<Dictionary<int, int>> ResolveRemoteProductIdsAsync(
            IDatabaseHelper mirror,
            int[] localIds,
            CancellationToken cancellationToken)
        {
            var remoteByLocal = new Dictionary<int, int>();
            if (localIds.Length == 0)
                return remoteByLocal;

            var maps = await mirror.QueryAsync<IdMapping>(
                    "SELECT LocalId, RemoteId FROM CloudOfflineIdMap WHERE EntityType='Producto' AND LocalId IN @Ids",
                    new { Ids = localIds },
                    cancellationToken,
                    nameof(ResolveRemoteProductIdsAsync))
                .ConfigureAwait(false);
            // If a local id has several mappings, the first row the query returns wins.
            var mapped = maps.GroupBy(static m => m.LocalId)
                .ToDictionary(static g => g.Key, static g => g.First().RemoteId);
            foreach (var localId in localIds)
            {
                if (!mapped.TryGetValue(localId, out var remoteId))
                    remoteByLocal[localId] = localId;
                else if (remoteId > 0)
                    remoteByLocal[localId] = remoteId;
            }
            return remoteByLocal;
        }

        /// <summary>
        /// Writes live cloud quantities into the given Producto objects in place; results that are
        /// neither a Producto nor a sequence of them are left alone.
        /// </summary>
        private async Task OverlayCloudStockAsync(
            IDatabaseHelper mirror,
            object? result,
            CancellationToken cancellationToken)
        {
            var rows = result switch
            {
                Producto producto => new List<Producto> { producto },
                IEnumerable<Producto> items => items.ToList(),
                _ => new List<Producto>()
            };
            // Null entries and non-positive ids are excluded, and duplicates are collapsed before
            // any query runs.
            var localIds = rows.Where(static p => p != null && p.Id > 0)
                .Select(static p => p.Id)
                .Distinct()
                .ToArray();
            if (localIds.Length == 0)
                return;

            // The catch filter swallows every failure, including the linked timeout firing, and
            // lets cancellation through only when the caller's own token was cancelled.
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Linked to the caller's token and cut off after CartCloudStockReadTimeoutMs, so a
                // slow cloud read cannot hold up the cached result indefinitely.
                timeout.CancelAfter(CartCloudStockReadTimeoutMs);
                // Any unapplied write may target these products.
                if (await CountPendingStockOutboxAsync(mirror, timeout.Token)
                        .ConfigureAwait(false) > 0)
                {
                    return;
                }
                var remoteByLocal = await ResolveRemoteProductIdsAsync(
                    mirror,
                    localIds,
                    timeout.Token).ConfigureAwait(false);
                // Empty when every product maps to a non-positive remote id, so no cloud query is
                // needed.
                if (remoteByLocal.Count == 0)
                    return;

                var current = await _onlineDb.QueryReadAsync<CloudStockRow>(
                        "SELECT Id, Cantidad FROM Productos WHERE Id IN @Ids",
                        new { Ids = remoteByLocal.Values.Distinct().ToArray() },
                        timeout.Token,
                        nameof(OverlayCloudStockAsync))
                    .ConfigureAwait(false);
                // Online rows are keyed by remote id, so each local product's quantity is found
                // through remoteByLocal.
                var values = current.ToDictionary(static r => r.Id, static r => r.Cantidad);
                foreach (var item in rows)
                {
                    if (item == null)
                        continue;
                    // Products with no remote mapping or no matching online row keep their mirror
                    // quantity.
                    if (remoteByLocal.TryGetValue(item.Id, out var remoteId) &&
                        values.TryGetValue(remoteId, out var cantidad))
                    {
                        item.Cantidad = cantidad;
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException ||
                !cancellationToken.IsCancellationRequested)
            {
                // Temporary cloud stock unavailability must not prevent cached cart loading.
            }
        }
    }
}
