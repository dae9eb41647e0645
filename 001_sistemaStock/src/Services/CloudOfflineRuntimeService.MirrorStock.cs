/*
 * Refreshes stock quantities in the local mirror database from the cloud database in bounded
 * passes that can resume where they stopped, and holds the helpers that decide offline product
 * identity and adoption. RefreshMirrorStockAsync pages through mirror products by Id, maps each
 * local id to a remote id, reads cloud stock for the page and writes back only products not tied
 * to unsynced outbox rows. A cursor, a batch size and a run flag are kept in instance fields and
 * shared with later passes. LogMirrorStockRefresh decides how loudly each pass is reported. The
 * other methods read outbox payloads and cloud product rows to settle a product's origin, role,
 * parent and adoptable sync id, and fingerprint catalogue columns with SHA-256 for adoption
 * records kept in the sync state table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
        /// Runs one pass and returns rows reviewed, rows updated and a skip reason; an empty reason
        /// means the pages ran out. The guard checks return before the try block, so their reasons
        /// are neither logged nor stored as the last skip reason, and the run flag is left alone.
        /// </summary>
        internal async Task<MirrorStockRefreshResult> RefreshMirrorStockAsync(CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            // Local helper that builds a zero-count result carrying the time spent so far.
            MirrorStockRefreshResult Skipped(string reason) => new MirrorStockRefreshResult(0, 0, reason, stopwatch.ElapsedMilliseconds);
            if (!_enabled || !IsConnected)
            {
                return Skipped("disconnected");
            }
            if (!IsMirrorReady)
            {
                return Skipped("mirror_unavailable");
            }
            // A gate with no free slot is read as a seed in progress; the pass returns at once
            // instead of waiting for the slot.
            if (_mirrorGate.CurrentCount == 0)
            {
                return Skipped("seed_in_progress");
            }
            if (App.IsSaleCriticalOperationActive)
            {
                return Skipped("sale_critical");
            }
            // Atomically sets the flag from 0 to 1, so only one caller gets past this point; every
            // exit after it goes through the finally block, which sets the flag back to 0.
            if (Interlocked.CompareExchange(ref _mirrorStockRefreshRunning, 1, 0) != 0)
            {
                return Skipped("already_running");
            }

            var reviewed = 0;
            var updated = 0;
            var keptForBlocked = 0;
            var cloudFailures = 0;
            var failedSinceLastCloudRead = false;
            string? lastCloudError = null;
            var skippedReason = string.Empty;
            try
            {
                // Stamped at the start, so it also records passes that are later skipped.
                _lastMirrorStockRefreshUtc = DateTime.UtcNow;
                // Starts from the Id where the last budget-limited pass stopped; 0 means the first
                // page.
                var lastId = _mirrorStockRefreshCursor;
                // Item1 counts outbox rows that are neither synced nor dismissed, and Item2 counts
                // those among them with no ProductId.
                var gate = await UseMirrorAccessAsync(async mirror => (
                    await mirror.ExecuteScalarAsync<int>(
                        "SELECT COUNT(1) FROM CloudOfflineOutbox WHERE COALESCE(Status, '') NOT IN ('synced', 'dismissed')",
                        null,
                        cancellationToken,
                        "RefreshMirrorStockAsync.CountOutbox").ConfigureAwait(false),
                    await mirror.ExecuteScalarAsync<int>(
                        "SELECT COUNT(1) FROM CloudOfflineOutbox WHERE COALESCE(Status, '') NOT IN ('synced', 'dismissed') AND ProductId IS NULL",
                        null,
                        cancellationToken,
                        "RefreshMirrorStockAsync.CountUnknownProductOutbox").ConfigureAwait(false)),
                    cancellationToken).ConfigureAwait(false);
                // Any pending outbox row defers the whole pass; the cursor field is not touched,
                // so the next pass starts from the same Id.
                if (gate.Item1 != 0)
                {
                    skippedReason = "pending_outbox";
                    return new MirrorStockRefreshResult(0, 0, skippedReason, stopwatch.ElapsedMilliseconds);
                }

                // Positive product ids of pending outbox rows; those products keep their mirror
                // stock for the rest of the pass.
                var blockedProducts = await UseMirrorAccessAsync(async mirror =>
                    new HashSet<int>((await mirror.QueryAsync<int>(
                        "SELECT DISTINCT ProductId FROM CloudOfflineOutbox WHERE COALESCE(Status, '') NOT IN ('synced', 'dismissed') AND ProductId IS NOT NULL",
                        null,
                        cancellationToken,
                        "RefreshMirrorStockAsync.BlockedProducts").ConfigureAwait(false)).Where(id => id > 0)),
                    cancellationToken).ConfigureAwait(false);
                // A null set is treated as not knowing which products are blocked, so nothing is
                // written.
                if (blockedProducts == null)
                {
                    skippedReason = "blocked_outbox_unknown";
                    return new MirrorStockRefreshResult(0, 0, skippedReason, stopwatch.ElapsedMilliseconds);
                }
                // Reports how many products are held back, not how many rows were actually skipped
                // in the pages read.
                keptForBlocked = blockedProducts.Count;

                // Exits on caller cancellation, on budget, on an empty page, on a cloud failure at
                // the minimum batch size, or when a write reports a block.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Checked only before a page is read, so a page already in progress always
                    // finishes. If the last cloud read failed and a smaller retry was pending, the
                    // reason is cloud_unavailable rather than budget.
                    if (stopwatch.Elapsed >= _mirrorStockRefreshBudget)
                    {
                        skippedReason = failedSinceLastCloudRead ? "cloud_unavailable" : "budget";
                        break;
                    }

                    var pageStart = lastId;
                    // At most the current batch size of rows with Id above pageStart, ascending by
                    // Id.
                    var page = await UseMirrorAccessAsync(mirror => ReadMirrorStockPageAsync(mirror, pageStart, cancellationToken), cancellationToken).ConfigureAwait(false);
                    // No rows past the cursor means the whole product table was covered.
                    if (page.Count == 0)
                    {
                        break;
                    }

                    // Local products with no remote mapping are absent from this dictionary and
                    // are skipped below.
                    var remoteByLocal = await UseMirrorAccessAsync(mirror => ResolveRemoteProductIdsAsync(mirror, page.Select(p => p.LocalId).ToArray(), cancellationToken), cancellationToken).ConfigureAwait(false);
                    Dictionary<int, decimal> cloud;
                    try
                    {
                        // The linked source cancels the cloud read when either the caller's token
                        // fires or MirrorStockRefreshBatchTimeoutMs elapses for this batch.
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        timeout.CancelAfter(MirrorStockRefreshBatchTimeoutMs);
                        // Distinct because several local rows can map to the same remote id.
                        var remoteIds = remoteByLocal.Values.Distinct().ToArray();
                        // The hook is copied into a local first, so clearing the property between
                        // the null check and the call cannot fail.
                        var beforeCloudRead = BeforeMirrorStockCloudReadHook;
                        if (beforeCloudRead != null) await beforeCloudRead(remoteIds.Length, timeout.Token).ConfigureAwait(false);
                        cloud = await ReadCloudStockAsync(remoteIds, timeout.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        // The filter catches every failure, including a batch timeout, but lets
                        // cancellation of the caller's own token propagate.
                        cloudFailures++;
                        failedSinceLastCloudRead = true;
                        lastCloudError = DescribeCloudReadFailure(ex);
                        // Halving the batch lets the work finish in more,
                        // smaller steps instead of failing the same way on
                        // every pass.
                        if (_mirrorStockRefreshBatchSize > _mirrorStockRefreshMinBatchSize)
                        {
                            // For example, a size of 200 with a minimum of 25 goes to 100, then
                            // 50, then 25. The continue re-reads the same page, because lastId has
                            // not moved.
                            _mirrorStockRefreshBatchSize = Math.Max(_mirrorStockRefreshMinBatchSize, _mirrorStockRefreshBatchSize / 2);
                            continue;
                        }
                        // Already at the minimum size, a further failure ends the pass.
                        skippedReason = "cloud_unavailable";
                        break;
                    }
                    // Cleared after a successful read, so running out of budget after a recovery
                    // reports budget.
                    failedSinceLastCloudRead = false;

                    // The cursor moves only after a successful cloud read, so a failed page is
                    // read again.
                    lastId = page[^1].LocalId;
                    // Counts every row of the page, including rows skipped below.
                    reviewed += page.Count;
                    var afterCloudRead = AfterMirrorStockCloudReadHook;
                    if (afterCloudRead != null) await afterCloudRead(cancellationToken).ConfigureAwait(false);
                    var changes = new List<(int LocalId, decimal Stock, decimal ExpectedStock)>();
                    foreach (var row in page)
                    {
                        // Skips blocked products, products with no remote id, and remote ids the
                        // cloud did not return, such as rows outside the branch scope.
                        if (blockedProducts.Contains(row.LocalId)
                            || !remoteByLocal.TryGetValue(row.LocalId, out var remoteId)
                            || !cloud.TryGetValue(remoteId, out var cloudStock))
                        {
                            continue;
                        }

                        // Sends the cloud stock together with the mirror stock read with this page
                        // as the expected value; rows whose two values already match are also
                        // sent.
                        changes.Add((row.LocalId, cloudStock, row.Stock));
                    }

                    if (changes.Count > 0)
                    {
                        // The result carries an Updated count and a Blocked flag; a block ends the
                        // pass as pending_outbox.
                        var applied = await UseMirrorAccessAsync(mirror => mirror.UpdateMirrorStockIfLocalValueUnchangedAsync(
                            changes,
                            gate.Item2,
                            gate.Item1,
                            cancellationToken), cancellationToken).ConfigureAwait(false);
                        updated += applied.Updated;
                        if (applied.Blocked)
                        {
                            skippedReason = "pending_outbox";
                            break;
                        }
                    }
                }

                // Only a budget stop keeps the cursor for the next pass. Completion, a cloud
                // failure or a block restart from Id 0.
                _mirrorStockRefreshCursor = skippedReason == "budget" ? lastId : 0;
                // A completed pass and a budget stop both count as a successful refresh.
                if (skippedReason.Length == 0 || skippedReason == "budget")
                {
                    LastMirrorStockRefreshOkUtc = DateTime.UtcNow;
                }
                // The batch size grows back only after a clean pass without
                // any failed cloud read.
                if (skippedReason.Length == 0 && cloudFailures == 0
                    && _mirrorStockRefreshBatchSize < MirrorStockRefreshDefaultBatchSize)
                {
                    // Doubled and capped at the default size, for example 50 becomes 100.
                    _mirrorStockRefreshBatchSize = Math.Min(
                        MirrorStockRefreshDefaultBatchSize,
                        _mirrorStockRefreshBatchSize * 2);
                }
                return new MirrorStockRefreshResult(reviewed, updated, skippedReason, stopwatch.ElapsedMilliseconds);
            }
            finally
            {
                // Budget is normal progress, so it is not stored as a skip reason.
                _lastMirrorStockRefreshSkipReason = skippedReason == "budget" ? string.Empty : skippedReason;
                // Released before logging, so a slow log call does not hold up the next pass.
                Interlocked.Exchange(ref _mirrorStockRefreshRunning, 0);
                stopwatch.Stop();
                LogMirrorStockRefresh(reviewed, updated, skippedReason, stopwatch.ElapsedMilliseconds, keptForBlocked, cloudFailures, lastCloudError);
            }
        }

        /// <summary>
        /// Describes a failed cloud read by the exception type and a trimmed,
        /// single-line message, unwrapping an AggregateException.
        /// </summary>
        internal static string DescribeCloudReadFailure(Exception ex)
        {
            // Only the first inner exception of an aggregate is described; with none, the
            // aggregate itself is used.
            var actual = ex is AggregateException agg ? agg.InnerException ?? ex : ex;
            var message = actual.Message.ReplaceLineEndings(" ").Trim();
            // A 300-character message keeps its first 160 characters.
            if (message.Length > 160) message = message[..160];
            return $"{actual.GetType().Name}: {message}";
        }

        /// <summary>
        /// Picks exactly one outcome: a cloud failure warning, a throttled deferral note, a
        /// slow-pass warning, or an OK entry for passes that wrote stock.
        /// </summary>
        private void LogMirrorStockRefresh(int reviewed, int updated, string skippedReason, long elapsedMs, int keptForBlocked, int cloudFailures = 0, string? lastCloudError = null)
        {
            var values = new Dictionary<string, string?>
            {
                ["Alias"] = _tenantAlias,
                ["Revisados"] = reviewed.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Actualizados"] = updated.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Omitido"] = string.IsNullOrEmpty(skippedReason) ? "NO" : skippedReason,
                ["ProductosRetenidosPorBloqueadas"] = keptForBlocked.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            // Cloud failures are logged whatever the duration. FALLA means the pass gave up;
            // RECUPERADO covers passes that failed but later ended on budget or completed.
            if (cloudFailures > 0)
            {
                values["FallasNube"] = cloudFailures.ToString(System.Globalization.CultureInfo.InvariantCulture);
                values["ErrorNube"] = lastCloudError;
                // The batch size logged is the value after any halving in this pass.
                values["TamanoLote"] = _mirrorStockRefreshBatchSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
                AppLog.Advertencia("CloudOffline", "MirrorStockRefreshNubeFallo",
                    skippedReason == "cloud_unavailable"
                        ? "No se pudo leer el stock de PRIRATO Nube para refrescar la copia local."
                        : "La lectura del stock de PRIRATO Nube falló y se reintentó con lotes más chicos.",
                    resultado: skippedReason == "cloud_unavailable" ? "FALLA" : "RECUPERADO",
                    duracionMs: elapsedMs,
                    extra: values);
                return;
            }
            // A quiet pass that changed nothing is not worth a log line.
            if (updated == 0 && elapsedMs <= MirrorStockRefreshSlowWarningMs)
            {
                // Deferrals for pending local operations or blocked products are
                // routine; they are logged at most once per
                // MirrorStockRefreshSkipLogInterval.
                var isUserActivityDeferral = skippedReason == "pending_outbox"
                    || skippedReason == "blocked_outbox_unknown";
                // Quiet passes with neither a deferral reason nor blocked products write no log at
                // all.
                if ((isUserActivityDeferral || keptForBlocked > 0)
                    && DateTime.UtcNow - _lastMirrorStockRefreshSkipLogUtc >= MirrorStockRefreshSkipLogInterval)
                {
                    // The throttle timestamp moves only when a line is actually written.
                    _lastMirrorStockRefreshSkipLogUtc = DateTime.UtcNow;
                    AppLog.Info("CloudOffline", "MirrorStockRefreshOmitido",
                        isUserActivityDeferral
                            ? "El refresco liviano de stock de la copia local espera operaciones locales sin sincronizar."
                            : "El refresco liviano de stock conserva el stock local de los productos de operaciones bloqueadas.",
                        resultado: "DIFERIDO",
                        duracionMs: elapsedMs,
                        extra: values);
                }
                return;
            }
            // A slow pass is warned about whether or not it updated anything.
            if (elapsedMs > MirrorStockRefreshSlowWarningMs)
            {
                AppLog.Advertencia("CloudOffline", "MirrorStockRefreshLento",
                    "El refresco liviano de stock de la copia local demoró más de lo esperado.",
                    resultado: "LENTO",
                    duracionMs: elapsedMs,
                    extra: values);
                return;
            }
            // Only reached when some stock was updated within the time limit.
            AppLog.Info("CloudOffline", "MirrorStockRefresh",
                "Se actualizó el stock de la copia local desde PRIRATO Nube.",
                resultado: "OK",
                duracionMs: elapsedMs,
                extra: values);
        }

        /// <summary>
        /// Returns (Id, Cantidad) tuples with the quantity cast to REAL, limited to the current
        /// batch size.
        /// </summary>
        private async Task<List<(int LocalId, decimal Stock)>> ReadMirrorStockPageAsync(IDatabaseHelper mirror, int afterId, CancellationToken cancellationToken)
        {
            // With branch scoping, a product with a null SucursalId counts as branch 1.
            var scopeSql = _scopeBySucursal
                ? " AND COALESCE(SucursalId, 1) = @SucursalId"
                : string.Empty;
            // Pages by Id ranges instead of OFFSET, so each batch is an
            // independent read.
            return await mirror.QueryAsync<(int LocalId, decimal Stock)>(
                "SELECT Id, CAST(Cantidad AS REAL) AS Cantidad FROM Productos WHERE Id > @AfterId" + scopeSql + " ORDER BY Id LIMIT @Limit",
                new { AfterId = afterId, SucursalId = _scopedSucursalId, Limit = _mirrorStockRefreshBatchSize },
                cancellationToken,
                "ReadMirrorStockPageAsync").ConfigureAwait(false);
        }

        /// <summary>
        /// Returns cloud stock keyed by remote Id; ids the cloud does not have, or that fall
        /// outside the branch scope, are simply missing.
        /// </summary>
        private async Task<Dictionary<int, decimal>> ReadCloudStockAsync(int[] remoteIds, CancellationToken cancellationToken)
        {
            // An empty id list returns at once, without a query.
            if (remoteIds.Length == 0) return new Dictionary<int, decimal>();
            var scopeSql = _scopeBySucursal ? " AND COALESCE(SucursalId, 1) = @SucursalId" : string.Empty;
            var rows = await _onlineDb.QueryReadAsync<CloudStockRow>(
                "SELECT Id, Cantidad FROM Productos WHERE Id IN @Ids" + scopeSql,
                new { Ids = remoteIds, SucursalId = _scopedSucursalId },
                cancellationToken,
                "ReadCloudStockAsync").ConfigureAwait(false);
            return rows.ToDictionary(r => r.Id, r => r.Cantidad);
        }

        private string ProductScopeSql => _scopeBySucursal
            ? " AND COALESCE(SucursalId, 1) = @Sucursal"
            : string.Empty;

        /// <summary>
        /// Reads every PRODUCT_UPSERT payload for the sync id, whatever its status, and returns
        /// FromCloud when none says otherwise.
        /// </summary>
        private async Task<OfflineProductOrigin> GetProductOriginAsync(string syncId, CancellationToken cancellationToken)
        {
            var payloads = await _mirrorDb.QueryAsync<string>(
                "SELECT PayloadJson FROM CloudOfflineOutbox WHERE EntitySyncId = @SyncId AND CommandType = @Command",
                new { SyncId = syncId, Command = NormalizeCommandType("PRODUCT_UPSERT") },
                cancellationToken,
                "GetProductOriginAsync").ConfigureAwait(false);

            var found = OfflineProductOrigin.FromCloud;
            foreach (var rawPayload in payloads)
            {
                OfflineProductPayload? payload;
                // A payload that cannot be parsed is skipped and does not affect the origin.
                try { payload = JsonSerializer.Deserialize<OfflineProductPayload>(rawPayload, JsonOptions); }
                catch (JsonException) { continue; }
                if (payload is null)
                {
                    continue;
                }
                // An explicit CreatedOffline=true marks the product as created offline.
                // Payloads without the flag keep the historical heuristic (a non-update
                // meant new) and otherwise leave the origin unknown.
                if (payload.CreatedOffline == true || (payload.CreatedOffline == null && !payload.IsUpdate))
                {
                    // The first qualifying payload decides; later ones are not read.
                    return OfflineProductOrigin.CreatedOffline;
                }
                if (payload.CreatedOffline == null)
                {
                    // Unknown is never reset, so payloads of CreatedOffline=false and then
                    // CreatedOffline=null with IsUpdate=true give Unknown.
                    found = OfflineProductOrigin.Unknown;
                }
            }
            return found;
        }

        private async Task<OfflineProductRole> GetLocalProductRoleAsync(Producto local, CancellationToken cancellationToken)
        {
            // Checked first, so a product that has a parent link and also children is still a
            // Variant.
            if (VariantModeHelper.HasParentLink(local.PadreID))
            {
                return OfflineProductRole.Variant;
            }
            // Counts mirror products whose PadreID points at this product; one or more makes it a
            // family parent.
            var children = await _mirrorDb.ExecuteScalarAsync<long>(
                "SELECT COUNT(1) FROM Productos WHERE PadreID = @Id",
                new { local.Id },
                cancellationToken,
                "GetLocalProductRoleAsync").ConfigureAwait(false);
            return children > 0 ? OfflineProductRole.FamilyParent : OfflineProductRole.Standalone;
        }

        /// <summary>
        /// Tries the stored mapping first, then EnsureProductSyncedAsync; a missing PadreID becomes
        /// 0. The exception makes the variant wait until its parent exists in the cloud.
        /// </summary>
        private async Task<int> ResolveCloudParentIdAsync(Producto variant, CancellationToken cancellationToken)
        {
            var localParent = variant.PadreID.GetValueOrDefault();
            var mapped = await GetMappedRemoteIdAsync("Producto", localParent, cancellationToken).ConfigureAwait(false);
            if (mapped.GetValueOrDefault() > 0)
            {
                return (int)mapped!.Value;
            }

            var resolved = await EnsureProductSyncedAsync(localParent, null, cancellationToken).ConfigureAwait(false);
            if (resolved.HasValue && resolved.Value > 0)
            {
                return resolved.Value;
            }
            throw new InvalidOperationException($"El producto padre local {localParent} todavía no existe en la nube; la variante {variant.Id} espera a que se sincronice.");
        }

        private async Task<(List<CloudProductRow> Rows, HashSet<int> Parents)> ReadCloudProductsAsync(
            string where, object parameters, CancellationToken cancellationToken)
        {
            // The where fragment is pasted into the SQL, and the parameters must include Sucursal
            // whenever branch scoping is on.
            var rows = (await _onlineDb.QueryAsync<(int Id, string? Sync, string? Articulo, string? Barcode, int? Parent, string? Talle, string? Color)>(
                "SELECT Id, OfflineSyncId, Articulo, CodigoBarra, PadreID, Talle, Color FROM Productos WHERE " + where + ProductScopeSql + " ORDER BY Id",
                parameters,
                cancellationToken,
                "ReadCloudProductsAsync").ConfigureAwait(false))
                .Select(r => new CloudProductRow(r.Id, r.Sync, r.Articulo, r.Barcode, r.Parent, r.Talle, r.Color))
                .ToList();
            HashSet<int> parents;
            // With no rows, the children query is skipped.
            if (rows.Count == 0)
            {
                parents = new HashSet<int>();
            }
            else
            {
                // Holds the returned ids that have at least one child in the cloud; this query is
                // not branch scoped.
                parents = new HashSet<int>(await _onlineDb.QueryAsync<int>(
                    "SELECT DISTINCT PadreID FROM Productos WHERE PadreID IN @Ids",
                    new { Ids = rows.Select(r => r.Id).ToList() },
                    cancellationToken,
                    "ReadCloudProductsAsync").ConfigureAwait(false));
            }
            return (rows, parents);
        }

        private static CloudProductCandidate ToCandidate(CloudProductRow r)
        {
            return new CloudProductCandidate(r.Id, r.OfflineSyncId, r.Articulo, r.PadreID, r.Talle, r.Color);
        }

        /// <summary>
        /// Ensures no other product in the mirror already carries the adopted sync id; when one
        /// does, the collision is logged and a MirrorProductIdentityCollisionException is thrown
        /// so nothing is written.
        /// </summary>
        private async Task EnsureAdoptedSyncIdIsFreeInMirrorAsync(
            int localProductId, string adoptedSyncId, bool duringReplay, CancellationToken cancellationToken)
        {
            var others = await _mirrorDb.QueryAsync<int>(
                "SELECT Id FROM Productos WHERE OfflineSyncId = @SyncId AND Id <> @Id ORDER BY Id",
                new { SyncId = adoptedSyncId, Id = localProductId },
                cancellationToken,
                "EnsureAdoptedSyncIdIsFreeInMirrorAsync").ConfigureAwait(false);
            // No other mirror product carries this sync id, so it is free.
            if (others.Count == 0)
            {
                return;
            }
            const string identityCollisionOperation = "CloudOffline";
            const string identityCollisionEvent = "IdentidadProductoDuplicada";
            const string identityCollisionMessage = "La copia local tiene dos productos con la misma identidad de nube; no se escribió nada.";
            // BLOQUEADO during a replay and RECHAZADO otherwise, matching the duringReplay flag
            // given to the exception.
            var identityCollisionResult = duringReplay ? "BLOQUEADO" : "RECHAZADO";
            IDictionary<string, string?> identityCollisionValues = new Dictionary<string, string?>
            {
                ["Alias"] = _tenantAlias,
                ["ProductoLocalId"] = localProductId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["OtroProductoLocalId"] = string.Join(",", others.Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture))),
            };
            AppLog.Advertencia(
                identityCollisionOperation,
                identityCollisionEvent,
                identityCollisionMessage,
                resultado: identityCollisionResult,
                extra: identityCollisionValues);
            throw new MirrorProductIdentityCollisionException(localProductId, duringReplay);
        }

        /// <summary>
        /// Returns the cloud sync id that the local product may take over, or null when there is
        /// none to adopt.
        /// </summary>
        private async Task<string?> FindCloudSyncIdToAdoptAsync(Producto local, OfflineProductRole role, int? cloudParentId, CancellationToken cancellationToken, string? ownSyncIdUnknownToCloud = null, bool requireSameName = true, OfflineProductPreEdit? preEdit = null)
        {
            // Without an own sync id unknown to the cloud, a product that already holds a sync id
            // is never adopted.
            if (ownSyncIdUnknownToCloud == null)
            {
                var existingSyncId = await _mirrorDb.ExecuteScalarAsync<string?>(
                    "SELECT OfflineSyncId FROM Productos WHERE Id = @Id LIMIT 1",
                    new { local.Id },
                    cancellationToken,
                    "FindCloudSyncIdToAdoptAsync").ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(existingSyncId))
                {
                    return null;
                }
            }
            // Looks up the cloud product with the same Id as the local one, so adoption relies on
            // both sides sharing the Id.
            var (rows, parents) = await ReadCloudProductsAsync(
                "Id = @Id", new { Id = local.Id, Sucursal = _scopedSucursalId }, cancellationToken).ConfigureAwait(false);
            // Exactly one row with a non-blank sync id is required.
            if (rows.Count != 1 || string.IsNullOrWhiteSpace(rows[0].OfflineSyncId))
            {
                return null;
            }
            var adoptedSyncId = rows[0].OfflineSyncId!.Trim();
            // Compared case-insensitively; the product's own sync id gives nothing to adopt.
            if (string.Equals(adoptedSyncId, ownSyncIdUnknownToCloud?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var probe = new OfflineProductProbe(adoptedSyncId, local.Articulo, role, cloudParentId, local.Talle, local.Color);
            // Both checks must pass: the name and barcode match (current or pre-edit values) and
            // the identity check by Id against the cloud row and its known parents.
            return IsSameProductForIdFallbackOrPreEdit(local, preEdit, rows[0])
                && OfflineProductIdentity.IsSameProductById(probe, ToCandidate(rows[0]), parents, requireSameName)
                    ? adoptedSyncId : null;
        }

        private async Task<OfflineProductPreEdit?> ResolvePreEditAsync(string syncId, int localId, object?[]? args, CancellationToken cancellationToken)
        {
            // Ordered by creation time, so the oldest pending upsert supplies the pre-edit values.
            var queued = await _mirrorDb.QueryAsync<string>(
                @"SELECT PayloadJson FROM CloudOfflineOutbox
              WHERE EntitySyncId = @SyncId AND CommandType = @Command AND COALESCE(Status, '') NOT IN ('synced', 'dismissed')
              ORDER BY CreatedAtUtc, Id",
                new { SyncId = syncId, Command = NormalizeCommandType("PRODUCT_UPSERT") },
                cancellationToken,
                "ResolvePreEditAsync").ConfigureAwait(false);
            if (queued.Count > 0)
            {
                // If the oldest payload cannot be parsed, null is returned without trying later
                // payloads.
                try { return JsonSerializer.Deserialize<OfflineProductPayload>(queued[0], JsonOptions)?.PreEdit; }
                catch (JsonException) { return null; }
            }
            // Without a queued payload, fall back to the values captured for this edit.
            return args != null
                && _productEditCaptures.TryGetValue(args, out var capture)
                && capture.TryGet(localId, out var proven)
                    ? new OfflineProductPreEdit(proven.Articulo, proven.CodigoBarra)
                    : null;
        }

        private static bool IsSameProductForIdFallbackOrPreEdit(Producto local, OfflineProductPreEdit? preEdit, CloudProductRow row)
        {
            // The cloud row is reduced to its barcode and name, with a null name read as empty.
            var currentCloud = new Producto { CodigoBarra = row.CodigoBarra, Articulo = row.Articulo ?? string.Empty };
            // When the current values do not match the cloud row, the values from
            // before the edit are checked instead.
            if (!IsSameProductForIdFallback(local, currentCloud) && preEdit != null)
            {
                return IsSameProductForIdFallback(
                    new Producto { CodigoBarra = preEdit.CodigoBarra, Articulo = preEdit.Articulo ?? string.Empty },
                    currentCloud);
            }
            return IsSameProductForIdFallback(local, currentCloud);
        }

        /// <summary>
        /// For example, local product 42 gives "product_adoption:42".
        /// </summary>
        private static string ProductAdoptionKey(int localId) =>
            "product_adoption:" + localId.ToString(System.Globalization.CultureInfo.InvariantCulture);

        private static List<string> WithFingerprint(List<string>? known, string fingerprint)
        {
            // Copies the list so the caller's list is not changed.
            var next = new List<string>(known ?? new List<string>());
            if (!next.Contains(fingerprint, StringComparer.Ordinal))
            {
                next.Add(fingerprint);
            }
            // Keeps only the 8 newest entries: adding a new fingerprint to 8 known ones drops the
            // oldest.
            if (next.Count > 8)
            {
                return next.GetRange(next.Count - 8, 8);
            }
            return next;
        }

        private static string Text(string? value) => (value ?? string.Empty).Trim();
        /// <summary>
        /// Rounds halves away from zero and prints up to four decimals; 2.345 at 2 decimals gives
        /// "2.35", and null gives an empty string.
        /// </summary>
        private static string Amount(decimal? value, int decimals) =>
            value == null ? string.Empty : Math.Round(value.Value, decimals, MidpointRounding.AwayFromZero)
                .ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Order-fixed SHA-256 fingerprint of the synchronised catalogue columns listed in
        /// ProductSaveColumns.
        /// </summary>
        internal static string FingerprintCatalogue(Producto p)
        {
            // Values are joined with the U+001F separator, so adjacent values such as "ab"+"c" and
            // "a"+"bc" hash differently; the hash is written as uppercase hex.
            var parts = ProductSaveColumns.Select(c => c.Of(p)).ToArray();
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\u001F", parts))));
        }

        /// <summary>
        /// Reads the current remote row ONLY to fingerprint it: the column list is exactly what
        /// ProductSaveColumns selects.
        /// </summary>
        private async Task<string?> ReadCatalogueFingerprintAsync(int remoteId, CancellationToken cancellationToken)
        {
            var columns = string.Join(", ", ProductSaveColumns.Select(c => c.Column));
            var rows = await _onlineDb.QueryAsync<Producto>(
                "SELECT " + columns + " FROM Productos WHERE Id = @Id",
                new { Id = remoteId },
                cancellationToken,
                "ReadCatalogueFingerprintAsync").ConfigureAwait(false);
            // Null when the remote row is missing, so nothing is fingerprinted.
            return rows.Count == 1 ? FingerprintCatalogue(rows[0]) : null;
        }

        private async Task SaveAdoptionRecordAsync(int localId, ProductAdoptionRecord record, CancellationToken cancellationToken)
        {
            // Stores the record as JSON under the key built from the local id.
            await SetMirrorSyncStateAsync(ProductAdoptionKey(localId), JsonSerializer.Serialize(record, JsonOptions), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes the adoption record stored for a local product.
        /// </summary>
        private async Task DeleteAdoptionRecordAsync(int localId, CancellationToken cancellationToken)
        {
            // Uses the same key that SaveAdoptionRecordAsync writes under; deleting a key that
            // does not exist has no effect.
            await _mirrorDb.ExecuteAsync(
                "DELETE FROM CloudOfflineSyncState WHERE StateKey = @Key",
                new { Key = ProductAdoptionKey(localId) },
                cancellationToken,
                "DeleteAdoptionRecordAsync").ConfigureAwait(false);
        }
    }
}
