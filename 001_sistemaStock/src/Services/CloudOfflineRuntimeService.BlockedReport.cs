using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public sealed partial class CloudOfflineRuntimeService : BackgroundService
    {
        /// <summary>
        /// Builds the JSON report of blocked outbox operations, with each operation's reason taken
        /// from <see cref="BlockReasonCode"/> applied to its <c>LastError</c> and attempt count.
        /// </summary>
        internal static string BuildBlockedReport(IEnumerable<OfflineOutboxRowView> rows)
        {
            var operations = rows.Select(row => new BlockedReportOperation
            {
                OperationId = row.OperationId,
                CommandType = NormalizeCommandType(row.CommandType),
                EntitySyncId = row.EntitySyncId,
                CreatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(row.CreatedAtUtc),
                Attempts = Math.Max(0, row.Attempts),
                Reason = BlockReasonCode(row.LastError, row.Attempts)
            }).ToList();
            // The report string is compared ordinally against the last one published. Identical
            // input in the same order therefore yields an identical string and no republish.
            return JsonSerializer.Serialize(operations, JsonOptions);
        }

        /// <summary>
        /// The sync-state key this device publishes its blocked-operations report under. One report
        /// per device, so two devices can never overwrite each other's blocked list.
        /// </summary>
        internal string BlockedReportStateKey => BlockedReportStateKeyPrefix + _deviceId;

        private async Task<ProductAdoptionRecord> ReadReusableAdoptionAsync(int localId, string ownSyncId, System.Threading.CancellationToken cancellationToken)
        {
            var raw = await _mirrorDb.ExecuteScalarAsync<string>("SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey = @Key LIMIT 1", new { Key = ProductAdoptionKey(localId) }, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            ProductAdoptionRecord record = null;
            // Malformed JSON is treated like a record that can no longer be reused, and it is
            // deleted below.
            try { record = JsonSerializer.Deserialize<ProductAdoptionRecord>(raw, JsonOptions); }
            catch (JsonException) { }
            // A record is reused only when it is complete: an adopted id, a positive remote id and
            // a written-fingerprint list. It must also have been made for this same own sync id,
            // compared case-insensitively. Otherwise it is discarded below.
            if (record != null && !string.IsNullOrWhiteSpace(record.Adopted) && record.RemoteId > 0 && record.Written != null &&
                string.Equals(record.Own, ownSyncId, StringComparison.OrdinalIgnoreCase))
            {
                var (current, _) = await ReadCloudProductsAsync("Id = @Id", new { Id = record.RemoteId, SucursalId = _scopedSucursalId }, cancellationToken).ConfigureAwait(false);
                // The remote row must still carry the adopted sync id. If another device re-tagged
                // or removed it, the record no longer describes the cloud and is dropped.
                if (current.Count == 1 && string.Equals(current[0].OfflineSyncId?.Trim(), record.Adopted.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return record;
                }
            }

            // A record that can no longer be reused is removed so it is not served again.
            await DeleteAdoptionRecordAsync(localId, cancellationToken).ConfigureAwait(false);
            return null;
        }

        private static bool JudgeRetryAfterOwnSave(int localId, ProductAdoptionRecord record, string remoteFingerprint)
        {
            // The remote fingerprint still equals the one seen before this PC's first write, so
            // the remote row is untouched and this is not a retry of an own save.
            if (string.Equals(record.Pre, remoteFingerprint, StringComparison.Ordinal))
            {
                return false;
            }
            // A fingerprint recorded as written by this PC means the remote row is this PC's own earlier save.
            if (record.Written.Contains(remoteFingerprint, StringComparer.Ordinal))
            {
                return true;
            }
            // The remote row differs from both the pre-edit state and every state this PC wrote,
            // so another device changed it. Throwing keeps this sync from overwriting that change.
            throw new InvalidOperationException(
                $"Conflicto de actualización: el producto local {localId} cambió en nube desde que esta PC empezó a sincronizarlo (otra PC lo modificó); no se escribió nada.");
        }

        /// <summary>
        /// Removes the adoption record of a dismissed product item, but only when no other pending
        /// queued item still belongs to the same local product.
        /// </summary>
        private static async Task DropAdoptionRecordIfUnusedAsync(DbConnection connection, DbTransaction transaction, OfflineOutboxRow dismissed, System.Threading.CancellationToken cancellationToken)
        {
            if (NormalizeCommandType(dismissed.CommandType) != "PRODUCT_UPSERT")
            {
                return;
            }
            int localId;
            try
            {
                // A payload that parses to null gives local id 0 and is handled by the check
                // below.
                localId = JsonSerializer.Deserialize<OfflineProductPayload>(dismissed.PayloadJson, JsonOptions)?.LocalId ?? 0;
            }
            catch (JsonException)
            {
                return;
            }
            if (localId <= 0)
            {
                return;
            }
            // The dismissed row itself and finished rows are excluded. Only items still waiting
            // can need the adoption record.
            var others = await connection.QueryAsync<string>(new CommandDefinition(
                @"SELECT PayloadJson FROM CloudOfflineOutbox
              WHERE CommandType = @Command AND Id <> @Id AND COALESCE(Status, '') NOT IN ('synced', 'dismissed')",
                new { Command = NormalizeCommandType("PRODUCT_UPSERT"), dismissed.Id }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
            foreach (var otherJson in others)
            {
                try
                {
                    // Payloads that fail to parse cannot prove they belong to this product, so
                    // they do not keep the record alive.
                    if (JsonSerializer.Deserialize<OfflineProductPayload>(otherJson, JsonOptions)?.LocalId == localId)
                    {
                        return;
                    }
                }
                catch (JsonException) { }
            }
            // This runs in the caller's transaction, so the delete commits or rolls back together
            // with the dismissal.
            await connection.ExecuteAsync(new CommandDefinition("DELETE FROM CloudOfflineSyncState WHERE StateKey = @Key", new { Key = ProductAdoptionKey(localId) }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        private async System.Threading.Tasks.Task CommitAdoptedSyncIdLocallyAsync(int localId, string ownSyncId, string adoptedSyncId, System.Threading.CancellationToken cancellationToken)
        {
            // One at a time: this transaction also rewrites the OTHER queued items of the same
            // product, and two overlapping rewrites — each reading the same rows before either commits —
            // could write two different keys for what must be one item. The local outbox is a single
            // SQLite file, so serialising here loses no real parallelism.
            var command = NormalizeCommandType("PRODUCT_UPSERT");
            var oldPrefix = "PRODUCT_UPSERT:" + ownSyncId;
            var newPrefix = "PRODUCT_UPSERT:" + adoptedSyncId;
            // The gate is awaited before the try block, so Release only runs after a successful
            // acquire, including when the wait is cancelled.
            await _productIdentityGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await CommitAdoptedSyncIdLocallyCoreAsync(localId, ownSyncId, adoptedSyncId, command, oldPrefix, newPrefix, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _productIdentityGate.Release();
            }
        }

        private async System.Threading.Tasks.Task CommitAdoptedSyncIdLocallyCoreAsync(int localId, string ownSyncId, string adoptedSyncId, string command, string oldPrefix, string newPrefix, System.Threading.CancellationToken cancellationToken)
        {
            await _mirrorDb.RunInTransactionAsync(async (connection, transaction) =>
            {
                var updated = await connection.ExecuteAsync(new CommandDefinition(
                    "UPDATE Productos SET OfflineSyncId = @SyncId WHERE Id = @Id AND OfflineSyncId = @OwnSyncId",
                    new { SyncId = adoptedSyncId, Id = localId, OwnSyncId = ownSyncId }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
                // The product is only re-tagged while it still has its own id. Zero rows means
                // another pass already adopted it, so the queue was already moved then.
                if (updated == 0)
                {
                    return 0; // already taken over locally; nothing else to correct.
                }
                // Every pending queued item of this product (e.g. several edits while offline) must follow
                // the adopted id. Its dedupe key moves to the new prefix; when that key is already taken
                // by another row, the row's own id is appended.
                var queued = await connection.QueryAsync<(long Id, string DedupeKey)>(new CommandDefinition(
                    @"SELECT Id, DedupeKey FROM CloudOfflineOutbox
                  WHERE CommandType = @Command AND EntitySyncId = @OwnSyncId AND COALESCE(Status, '') NOT IN ('synced', 'dismissed')",
                    new { Command = command, OwnSyncId = ownSyncId }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
                // The rows are materialised before the updates below change EntitySyncId, which is
                // the column this query filters on.
                var queuedItems = queued.ToList();
                foreach (var (id, oldKey) in queuedItems)
                {
                    // Only keys that start with the old prefix are rewritten, and the suffix is
                    // kept. For example, with own id "a1" and adopted id "b2",
                    // "PRODUCT_UPSERT:a1:5" becomes "PRODUCT_UPSERT:b2:5". Any other key stays as
                    // it is.
                    var newKey = oldKey.StartsWith(oldPrefix, StringComparison.Ordinal) ? newPrefix + oldKey.Substring(oldPrefix.Length) : oldKey;
                    if (!string.Equals(newKey, oldKey, StringComparison.Ordinal) &&
                        await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(1) FROM CloudOfflineOutbox WHERE DedupeKey = @Key AND Id <> @Id", new { Key = newKey, Id = id }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false) > 0)
                    {
                        // The row's own id makes the key unique again. For example,
                        // "PRODUCT_UPSERT:b2:5" already used elsewhere becomes
                        // "PRODUCT_UPSERT:b2:5:42" for row 42.
                        newKey = newKey + ":" + id;
                    }
                    await connection.ExecuteAsync(new CommandDefinition(
                        "UPDATE CloudOfflineOutbox SET EntitySyncId = @SyncId, DedupeKey = @Key WHERE Id = @Id",
                        new { SyncId = adoptedSyncId, Key = newKey, Id = id }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
                }
                // The count reports how many queued items followed the adopted id. It is zero when
                // the product was already adopted.
                return queuedItems.Count;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Finds the cloud product for a queued local edit: first by its offline sync id, then by the
        /// local id and finally by barcode. An edit of unknown origin that cannot be identified blocks
        /// instead of creating a new product.
        /// </summary>
        private async Task<int> ResolveCloudProductAsync(Producto local, string syncId, OfflineProductOrigin origin, OfflineProductRole role, int? cloudParentId, System.Threading.CancellationToken cancellationToken, OfflineProductPreEdit preEdit = null)
        {
            // A product already registered in the cloud with this same offline identity is reused.
            var existingId = await _onlineDb.ExecuteScalarAsync<int?>(
                "SELECT Id FROM Productos WHERE OfflineSyncId = @SyncId ORDER BY Id LIMIT 1", new { SyncId = syncId }, cancellationToken).ConfigureAwait(false);
            // Null and non-positive ids both mean no cloud row has this identity yet.
            if ((existingId ?? 0) > 0)
            {
                return existingId.Value;
            }
            if (origin == OfflineProductOrigin.None)
            {
                return 0; // brand-new item to create
            }

            var probe = new OfflineProductProbe(syncId, local.Articulo, role, cloudParentId, local.Talle, local.Color);
            // An edit of unknown origin must be identified exactly. In non-strict mode an
            // unidentified edit returns 0 and is created as new.
            var strict = origin == OfflineProductOrigin.Unknown;

            // 1) By the id this item was captured from in the cloud, when the row still exists there.
            var (byId, totalById) = await ReadCloudProductsAsync("Id = @Id", new { Id = local.Id, SucursalId = _scopedSucursalId }, cancellationToken).ConfigureAwait(false);
            if (byId.Count == 1 && IsSameProductForIdFallbackOrPreEdit(local, preEdit, byId[0]) && OfflineProductIdentity.IsSameProductById(probe, ToCandidate(byId[0]), totalById, strict))
            {
                return byId[0].Id;
            }

            // 2) By barcode, when the barcode still resolves to the SAME product.
            if (string.IsNullOrWhiteSpace(local.CodigoBarra))
            {
                // Without a barcode there is no second way to look the product up.
                return strict ? ThrowUnidentified(local) : 0;
            }
            var (byBarcode, totalByBarcode) = await ReadCloudProductsAsync("CodigoBarra = @CodigoBarra", new { CodigoBarra = local.CodigoBarra.Trim(), SucursalId = _scopedSucursalId }, cancellationToken).ConfigureAwait(false);
            var barcodeMatch = OfflineProductIdentity.PickByBarcode(probe, byBarcode.Select(ToCandidate).ToList(), totalByBarcode, strict);
            switch (barcodeMatch.Kind)
            {
                case OfflineMatchKind.Match:
                    return barcodeMatch.Id;
                // Several possible candidates block the item even in non-strict mode, so it is
                // never written to the wrong product.
                case OfflineMatchKind.Ambiguous:
                    AppLog.Advertencia("CloudOffline", "ProductoAmbiguo", "No se pudo identificar con seguridad el producto de la nube que corresponde a uno editado sin conexión; no se escribió nada.", "ESPERA", null, null, null, null,
                        new Dictionary<string, string> { ["Alias"] = _tenantAlias, ["ProductoLocalId"] = local.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), ["CodigoBarra"] = local.CodigoBarra, ["Candidatos"] = byBarcode.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                    throw new InvalidOperationException($"Conflicto de actualización: el producto local {local.Id} podría ser más de un producto de la nube con el mismo código de barras; no se escribió nada.");
                default:
                    return strict ? ThrowUnidentified(local) : 0;
            }
        }

        private int ThrowUnidentified(Producto local)
        {
            AppLog.Advertencia("CloudOffline", "ProductoOrigenDesconocido", "Un cambio de producto guardado por una versión anterior de la aplicación no se pudo identificar con seguridad en la nube; no se escribió nada.", "BLOQUEADO", null, null, null, null,
                new Dictionary<string, string> { ["Alias"] = _tenantAlias, ["ProductoLocalId"] = local.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), ["CodigoBarra"] = local.CodigoBarra });
            throw new InvalidOperationException($"Conflicto de actualización: el producto local {local.Id} fue guardado en la cola por una versión anterior de la aplicación y no se pudo identificar con seguridad en la nube; no se escribió nada.");
        }

        /// <summary>
        /// Applies the support team's resolutions to this device's blocked operations, then publishes
        /// the blocked-operations report when it changed. When anything was resolved, the snapshot is
        /// refreshed afterwards.
        /// </summary>
        internal async Task<SupportResolutionCycleResult> SyncSupportResolutionsAsync(System.Threading.CancellationToken cancellationToken)
        {
            // The cycle is skipped while offline, before the mirror is ready, or during a
            // sale-critical operation. It then reports nothing blocked, resolved or published.
            if (!_enabled || !IsConnected || !IsMirrorReady || App.IsSaleCriticalOperationActive)
            {
                return new SupportResolutionCycleResult(0, 0, false);
            }

            var blocked = await ReadOwnBlockedRowsAsync(cancellationToken).ConfigureAwait(false);
            var resolved = 0;
            if (blocked.Count > 0)
            {
                resolved = await ApplySupportResolutionsAsync(blocked, cancellationToken).ConfigureAwait(false);
                if (resolved > 0)
                {
                    // Resolutions changed the queue, so it is read again.
                    blocked = await ReadOwnBlockedRowsAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            var published = await PublishBlockedReportAsync(blocked, cancellationToken).ConfigureAwait(false);
            if (resolved > 0)
            {
                // The snapshot is refreshed only after the report is published, and only when the
                // queue actually changed.
                await RefreshSnapshotAsync(null, cancellationToken).ConfigureAwait(false);
            }
            return new SupportResolutionCycleResult(blocked.Count, resolved, published);
        }

        private Task<List<OfflineOutboxRow>> ReadOwnBlockedRowsAsync(System.Threading.CancellationToken cancellationToken)
            => UseMirrorAccessAsync(async mirror => (await mirror.QueryAsync<OfflineOutboxRow>(
                @"SELECT * FROM CloudOfflineOutbox
              WHERE Status='blocked' AND DeviceId=@DeviceId AND TenantAlias=@TenantAlias AND SucursalId=@SucursalId
              ORDER BY CreatedAtUtc, Id", new { DeviceId = _deviceId, TenantAlias = _tenantAlias, SucursalId = _scopedSucursalId }, cancellationToken).ConfigureAwait(false)).ToList(), cancellationToken);

        /// <summary>
        /// Writes the report through the repeatable-write path and only then records it as published,
        /// so a failed write never suppresses the next attempt.
        /// </summary>
        private async Task<bool> PublishBlockedReportAsync(IReadOnlyList<OfflineOutboxRow> blocked, System.Threading.CancellationToken cancellationToken)
        {
            var report = BuildBlockedReport(blocked.Select(row => new OfflineOutboxRowView(row.OperationId, row.CommandType, row.EntitySyncId, row.CreatedAtUtc, row.Attempts, row.LastError)));
            // An unchanged report is not written again, and the result says nothing was published.
            if (string.Equals(report, _lastPublishedBlockedReport, StringComparison.Ordinal))
            {
                return false;
            }

            using var repeatableWrite = DatabaseHelper.BeginRepeatableWriteScope();
            // An empty blocked list removes this device's key instead of publishing an empty
            // report.
            if (blocked.Count == 0)
            {
                await _onlineDb.ExecuteAsync("DELETE FROM CloudOfflineSyncState WHERE StateKey=@Key", new { Key = BlockedReportStateKey }, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                var value = JsonSerializer.Serialize(new
                {
                    Device = _deviceLabel,
                    EmpleadoId = _scopedSucursalId,
                    UltimoMirror = _lastMirrorSeedUtc,
                    Bloqueadas = JsonSerializer.Deserialize<JsonElement>(report)
                }, JsonOptions);
                await SetRemoteSyncStateMarkerAsync(BlockedReportStateKey, value, cancellationToken).ConfigureAwait(false);
            }
            // This is only reached once the write has succeeded. A thrown write leaves the old
            // value, so the next cycle tries again.
            _lastPublishedBlockedReport = report;
            return true;
        }
    }
}
