/*
 * Maps the ids of records created offline (sales, cash sessions, and products referenced by sale,
 * cash movement and note lines) to their rows in the online MySQL database, and keeps the local
 * outbox of offline commands up to date. For sales and cash sessions the lookup follows a fixed
 * chain: the CloudOfflineIdMap table in the local mirror, then the remote row with the same
 * OfflineSyncId, then replaying the matching pending outbox command, and for cash sessions also a
 * natural-key match. Matches found by sync id or natural key are written back with SaveIdMapAsync,
 * so later calls stop at the map. Outbox failures are classified so that a dropped connection
 * leaves the row retryable without using up an attempt. Product upserts run one at a time behind a
 * shared semaphore, and remito creation or voiding becomes an outbox command keyed by the remito's
 * sync id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    /// <summary>
    /// Motor de sincronización de dos vías entre el mirror local y MySQL.
    /// </summary>
    public sealed partial class CloudOfflineRuntimeService : BackgroundService
    {
        /// <summary>
        /// Rewrites each sale line's ProductoId from the local id to the remote id in place; any
        /// line whose product cannot be resolved or no longer exists remotely is set to 0, so it is
        /// synced without a product and without a stock discount.
        /// </summary>
        private async Task RemapVentaItemsToRemoteProductIdsAsync(List<OfflineVentaItemRecord> items, CancellationToken cancellationToken)
        {
            // Keeps the original local id beside each resolved line, because ProductoId is
            // overwritten and the local id is still needed for the log.
            var resolved = new List<(OfflineVentaItemRecord Item, int LocalProductId)>();
            var deletedLocalIds = new HashSet<int>();

            foreach (var item in items)
            {
                // Lines that already have no product (0 or negative) are left as they are and are
                // not looked up.
                if (item.ProductoId <= 0)
                {
                    continue;
                }

                var localProductId = item.ProductoId;
                // A null or non-positive result is treated the same as a product deleted in the
                // cloud.
                var remoteId = await EnsureProductSyncedAsync(localProductId, item.CodigoBarra, cancellationToken, true);
                if (remoteId.HasValue && remoteId.Value > 0)
                {
                    item.ProductoId = remoteId.Value;
                    resolved.Add((item, localProductId));
                    continue;
                }

                // El producto fue eliminado en la nube (o la resolución falló): la línea se
                // persiste sin producto.
                item.ProductoId = 0;
                // Collects local ids only for the warning log; the set removes duplicates when
                // several lines share a product.
                deletedLocalIds.Add(localProductId);
            }

            // Second pass: a remote id from the resolver is checked against the online Productos
            // table in one query, so a product deleted remotely after its id was mapped is also
            // caught.
            if (resolved.Count > 0)
            {
                var existingIds = (await _onlineDb.QueryAsync<int>(
                        "SELECT Id FROM Productos WHERE Id IN @Ids",
                        new { Ids = resolved.Select(x => x.Item.ProductoId).Distinct().ToArray() },
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false))
                    .ToHashSet();

                // Example: local products 5 and 7 resolve to remote 40 and 41, but only 40 comes
                // back from the query; the line for 7 gets ProductoId 0 and 7 is added to
                // deletedLocalIds.
                foreach (var (item, localProductId) in resolved)
                {
                    if (!existingIds.Contains(item.ProductoId))
                    {
                        item.ProductoId = 0;
                        deletedLocalIds.Add(localProductId);
                    }
                }
            }

            // Items counts every line that ends with ProductoId <= 0, including lines that had no
            // product before this method ran.
            if (deletedLocalIds.Count > 0)
            {
                AppLog.Advertencia(
                    "CloudOffline",
                    "ReplayVentaProductoEliminado",
                    "Una venta offline referencia productos eliminados en la nube; sus líneas se sincronizan sin producto y sin descontar stock.",
                    "DEGRADADO",
                    extra: new Dictionary<string, string>
                    {
                        { "Alias", _tenantAlias },
                        { "ProductosLocales", string.Join(",", deletedLocalIds.OrderBy(id => id)) },
                        { "Items", items.Count(i => i.ProductoId <= 0).ToString(CultureInfo.InvariantCulture) }
                    });
            }
        }

        /// <summary>
        /// Unlike sale lines, a cash movement line whose product cannot be resolved keeps its local
        /// id instead of being zeroed, and no existence check is made against the online table.
        /// </summary>
        private async Task RemapCajaMovimientoItemsToRemoteProductIdsAsync(List<CajaMovimientoItem> items, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (item.ProductoId.HasValue && item.ProductoId.Value > 0)
                {
                    var remoteId = await EnsureProductSyncedAsync(item.ProductoId.Value, null, cancellationToken, false);
                    if (remoteId.HasValue && remoteId.Value > 0)
                    {
                        item.ProductoId = remoteId.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as for cash movement lines: only positive ids are remapped, and an unresolved
        /// id is left unchanged.
        /// </summary>
        private async Task RemapNotaItemsToRemoteProductIdsAsync(List<NotaItemDetalle> items, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (item.ProductoId.HasValue && item.ProductoId.Value > 0)
                {
                    var remoteId = await EnsureProductSyncedAsync(item.ProductoId.Value, null, cancellationToken, false);
                    if (remoteId.HasValue && remoteId.Value > 0)
                    {
                        item.ProductoId = remoteId.Value;
                    }
                }
            }
        }
        /// <summary>
        /// Looks for the remote sale without touching the local Ventas table or the outbox: the id
        /// map first, then the online Ventas row with the given OfflineSyncId. Returns null when
        /// neither gives a positive id.
        /// </summary>
        private async Task<long?> TryResolveRemoteVentaIdWithoutLocalAsync(long localVentaId, string? preferredSyncId, CancellationToken cancellationToken)
        {
            var mapped = await GetMappedRemoteIdAsync("Venta", localVentaId, cancellationToken);
            if (mapped.HasValue && mapped.Value > 0)
            {
                return mapped.Value;
            }

            // A blank or whitespace sync id is treated as missing, and surrounding spaces are
            // trimmed so the lookup and the stored map use the same value.
            var syncId = string.IsNullOrWhiteSpace(preferredSyncId) ? null : preferredSyncId.Trim();
            if (!string.IsNullOrWhiteSpace(syncId))
            {
                var remoteBySyncId = await _onlineDb.ExecuteScalarAsync<long?>(
                    "SELECT Id FROM Ventas WHERE OfflineSyncId = @SyncId LIMIT 1",
                    new { SyncId = syncId },
                    cancellationToken).ConfigureAwait(false);

                // GetValueOrDefault turns a missing row (null) into 0, so only a real positive id
                // is accepted.
                if (remoteBySyncId.GetValueOrDefault() > 0)
                {
                    // Caches the match so the next call for this sale returns from the map.
                    await SaveIdMapAsync("Venta", localVentaId, syncId, remoteBySyncId!.Value, cancellationToken);
                    return remoteBySyncId.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Always returns a positive remote sale id or throws. It tries the cheap lookups first,
        /// then replays the pending SALE_CREATE or PRESUPUESTO_CREATE command for this sale, and as
        /// a last step reads or creates the local sync id and searches by it.
        /// </summary>
        private async Task<long> ResolveRemoteVentaIdAsync(long localVentaId, string? preferredSyncId, CancellationToken cancellationToken)
        {
            var mapped = await GetMappedRemoteIdAsync("Venta", localVentaId, cancellationToken);
            if (mapped.HasValue && mapped.Value > 0)
            {
                return mapped.Value;
            }

            var resolved = await TryResolveRemoteVentaIdWithoutLocalAsync(localVentaId, preferredSyncId, cancellationToken);
            if (resolved.HasValue && resolved.Value > 0)
            {
                return resolved.Value;
            }

            // Pending rows come back oldest first, so if several commands carry the same
            // localSaleId, the earliest one is chosen.
            var pending = await GetPendingOutboxAsync(cancellationToken);
            var saleRow = pending.FirstOrDefault(x => (NormalizeCommandType(x.CommandType) == "SALE_CREATE" || NormalizeCommandType(x.CommandType) == "PRESUPUESTO_CREATE") && PayloadHasId(x.PayloadJson, "localSaleId", localVentaId));
            if (saleRow != null)
            {
                // The outbox row's own sync id is preferred over the caller's, because that is the
                // value the original command would have written remotely.
                var resolvedFromSaleRow = await TryResolveRemoteVentaIdWithoutLocalAsync(localVentaId, saleRow.EntitySyncId ?? preferredSyncId, cancellationToken);
                if (resolvedFromSaleRow.HasValue && resolvedFromSaleRow.Value > 0)
                {
                    // The sale already reached the server, for example when an earlier send
                    // succeeded but the outbox row was not updated, so the row is closed without
                    // sending it again.
                    await MarkOutboxSyncedAsync(saleRow.Id, cancellationToken);
                    return resolvedFromSaleRow.Value;
                }

                // If the replay throws, the exception reaches the caller and the row is not marked
                // synced, so it stays in the outbox.
                await ProcessOutboxRowAsync(saleRow, cancellationToken);
                await MarkOutboxSyncedAsync(saleRow.Id, cancellationToken);

                // The replay is expected to save the map entry; if it did not, the method falls
                // through to the sync id search below.
                mapped = await GetMappedRemoteIdAsync("Venta", localVentaId, cancellationToken);
                if (mapped.HasValue && mapped.Value > 0)
                {
                    return mapped.Value;
                }
            }

            // Without a local sale row there is nothing to read a sync id from, so the operation
            // cannot be rebuilt and the method stops with an error.
            var localExists = await _mirrorDb.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Ventas WHERE Id = @Id", new { Id = localVentaId }, cancellationToken);
            if (localExists <= 0)
            {
                throw new InvalidOperationException($"No existe la venta local {localVentaId}. La operación offline quedó huérfana y ya no puede reconstruirse automáticamente.");
            }

            // May create and store a new sync id on the local sale; a new id will not match any
            // remote row, which leads to the final exception.
            var syncId = await EnsureLocalEntitySyncIdAsync("Ventas", localVentaId, preferredSyncId, cancellationToken);
            var remoteBySyncId = await _onlineDb.ExecuteScalarAsync<long?>(
                "SELECT Id FROM Ventas WHERE OfflineSyncId = @SyncId LIMIT 1",
                new { SyncId = syncId },
                cancellationToken).ConfigureAwait(false);

            if (remoteBySyncId.GetValueOrDefault() > 0)
            {
                await SaveIdMapAsync("Venta", localVentaId, syncId, remoteBySyncId!.Value, cancellationToken);
                return remoteBySyncId.Value;
            }

            throw new InvalidOperationException($"No se pudo resolver la venta remota para la entidad local {localVentaId}.");
        }

        /// <summary>
        /// Returns the remote id of a local cash session, replaying its pending CAJA_SESSION_OPEN
        /// command when there is one. If that does not produce a map entry, it searches by sync id,
        /// by natural key, and finally for a remote row with the same numeric id. Throws when every
        /// step fails.
        /// </summary>
        private async Task<long> EnsureCajaSesionSyncedAsync(long localSessionId, CancellationToken cancellationToken)
        {
            var mapped = await GetMappedRemoteIdAsync("CajaSesion", localSessionId, cancellationToken);
            if (mapped.HasValue && mapped.Value > 0)
            {
                return mapped.Value;
            }

            // The local session is loaded up front because its OfflineSyncId and its natural-key
            // fields are needed by the later steps.
            var local = await GetLocalCajaSesionAsync(localSessionId, cancellationToken)
                        ?? throw new InvalidOperationException($"No existe la sesión local {localSessionId}.");

            var pending = await GetPendingOutboxAsync(cancellationToken);
            var openRow = pending.FirstOrDefault(x => NormalizeCommandType(x.CommandType) == "CAJA_SESSION_OPEN" && PayloadHasId(x.PayloadJson, "localSessionId", localSessionId));
            // Only the open command is replayed here; once it has run, the map is checked again.
            if (openRow != null)
            {
                await SyncCajaSessionOpenAsync(openRow, cancellationToken);
                await MarkOutboxSyncedAsync(openRow.Id, cancellationToken);
            }

            mapped = await GetMappedRemoteIdAsync("CajaSesion", localSessionId, cancellationToken);
            if (mapped.HasValue && mapped.Value > 0)
            {
                return mapped.Value;
            }

            // The session's stored OfflineSyncId is passed as the preferred value, so an existing
            // id is kept and a new one is generated only when it is blank.
            var syncId = await EnsureLocalEntitySyncIdAsync("CajaSesiones", localSessionId, local.OfflineSyncId, cancellationToken);
            var remoteBySyncId = await _onlineDb.ExecuteScalarAsync<long?>(
                "SELECT Id FROM CajaSesiones WHERE OfflineSyncId = @SyncId LIMIT 1",
                new { SyncId = syncId },
                cancellationToken).ConfigureAwait(false);

            if (remoteBySyncId.GetValueOrDefault() > 0)
            {
                await SaveIdMapAsync("CajaSesion", localSessionId, syncId, remoteBySyncId!.Value, cancellationToken);
                return remoteBySyncId.Value;
            }

            // Recovers a link to a remote session created before the local copy had a sync id.
            var remoteByNaturalKey = await TryFindRemoteCajaSesionByNaturalKeyAsync(local, cancellationToken);
            if (remoteByNaturalKey != null)
            {
                // The local sync id is stamped on the remote row only when it has none or already
                // matches; a remote row with a different sync id keeps it, but the map is still
                // saved to point at it.
                if (string.IsNullOrWhiteSpace(remoteByNaturalKey.OfflineSyncId)
                    || string.Equals(remoteByNaturalKey.OfflineSyncId, syncId, StringComparison.OrdinalIgnoreCase))
                {
                    await EnsureRemoteOfflineSyncIdAsync("CajaSesiones", remoteByNaturalKey.Id, syncId, cancellationToken);
                }

                await SaveIdMapAsync("CajaSesion", localSessionId, syncId, remoteByNaturalKey.Id, cancellationToken);
                AppLog.Info("CloudOffline", "ResolveCajaSesionRemota", "Se recuperó el vínculo remoto de una sesión de caja preexistente en la copia local.", "RECUPERADO", extra: new Dictionary<string, string>
                {
                    { "Alias", _tenantAlias },
                    { "LocalCajaSesionId", localSessionId.ToString(CultureInfo.InvariantCulture) },
                    { "RemoteCajaSesionId", remoteByNaturalKey.Id.ToString(CultureInfo.InvariantCulture) },
                    { "SucursalId", local.SucursalId.ToString(CultureInfo.InvariantCulture) },
                    { "TerminalId", local.TerminalId },
                    { "Estado", local.Estado },
                    { "FechaAperturaUtc", DateTimeUtcHandler.NormalizeDateTime(local.FechaApertura).ToString("O", CultureInfo.InvariantCulture) }
                });

                return remoteByNaturalKey.Id;
            }

            // Last resort: a remote session with the same numeric id as the local one is taken to
            // be the same session, and the map stores the local id as the remote id.
            if (await RemoteCajaSesionExistsAsync(localSessionId, cancellationToken))
            {
                await EnsureRemoteOfflineSyncIdAsync("CajaSesiones", localSessionId, syncId, cancellationToken);
                await SaveIdMapAsync("CajaSesion", localSessionId, syncId, localSessionId, cancellationToken);
                return localSessionId;
            }

            throw new InvalidOperationException($"La sesión de caja local {localSessionId} no tiene mapeo remoto ni comando pendiente para sincronizarse.");
        }

        /// <summary>
        /// Returns the local row's OfflineSyncId, and creates and stores one if it is blank. The
        /// table name is put straight into the SQL text, so callers pass fixed table names.
        /// </summary>
        private async Task<string> EnsureLocalEntitySyncIdAsync(string tableName, long localId, string? preferredSyncId, CancellationToken cancellationToken)
        {
            var existing = await _mirrorDb.ExecuteScalarAsync<string?>(
                $"SELECT OfflineSyncId FROM {tableName} WHERE Id = @Id LIMIT 1",
                new { Id = localId },
                cancellationToken);

            if (!string.IsNullOrWhiteSpace(existing))
            {
                return existing!;
            }

            // With no preferred value a new Guid is formatted with "N", giving 32 hex digits
            // without hyphens.
            var syncId = string.IsNullOrWhiteSpace(preferredSyncId)
                ? Guid.NewGuid().ToString("N")
                : preferredSyncId.Trim();

            await _mirrorDb.ExecuteAsync(
                $"UPDATE {tableName} SET OfflineSyncId = @SyncId, UpdatedAtUtc = @UpdatedAtUtc WHERE Id = @Id",
                new { Id = localId, SyncId = syncId, UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow) },
                cancellationToken);

            return syncId;
        }

        /// <summary>
        /// Returns null when no map row exists for this entity type and local id.
        /// </summary>
        private async Task<long?> GetMappedRemoteIdAsync(string entityType, long localId, CancellationToken cancellationToken)
        {
            return await _mirrorDb.ExecuteScalarAsync<long?>(
                """
                SELECT RemoteId
                  FROM CloudOfflineIdMap
                  WHERE EntityType = @EntityType AND LocalId = @LocalId
                  LIMIT 1
                """,
                new { EntityType = entityType, LocalId = localId },
                cancellationToken);
        }

        /// <summary>
        /// Upsert keyed on (EntityType, LocalId): saving again for the same local entity replaces
        /// the sync id and remote id instead of adding a second row.
        /// </summary>
        private async Task SaveIdMapAsync(string entityType, long localId, string syncId, long remoteId, CancellationToken cancellationToken)
        {
            await _mirrorDb.ExecuteAsync(
                """
                INSERT INTO CloudOfflineIdMap (EntityType, LocalId, EntitySyncId, RemoteId, UpdatedAtUtc)
                  VALUES (@EntityType, @LocalId, @EntitySyncId, @RemoteId, @UpdatedAtUtc)
                  ON CONFLICT(EntityType, LocalId) DO UPDATE SET
                      EntitySyncId = excluded.EntitySyncId,
                      RemoteId = excluded.RemoteId,
                      UpdatedAtUtc = excluded.UpdatedAtUtc
                """,
                new
                {
                    EntityType = entityType,
                    LocalId = localId,
                    EntitySyncId = syncId,
                    RemoteId = remoteId,
                    UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow)
                },
                cancellationToken);
        }

        /// <summary>
        /// Returns an empty list when the mirror is not ready, so resolvers fall through to their
        /// other steps. Rows in 'pending' and 'failed' state are returned oldest first, with Id
        /// breaking ties.
        /// </summary>
        private async Task<List<OfflineOutboxRow>> GetPendingOutboxAsync(CancellationToken cancellationToken)
        {
            if (!IsMirrorReady)
            {
                return new List<OfflineOutboxRow>();
            }

            // Makes sure the outbox table exists before it is queried.
            await EnsureMirrorCloudOfflineSchemaAsync(cancellationToken).ConfigureAwait(false);

            return await _mirrorDb.QueryAsync<OfflineOutboxRow>(
                """
                SELECT Id, OperationId, EntitySyncId, TenantAlias, SucursalId, UsuarioId, DeviceId, CommandType, PayloadJson,
                         CreatedAtUtc, Status, Attempts, LastError, DedupeKey, UpdatedAtUtc
                  FROM CloudOfflineOutbox
                  WHERE Status IN ('pending', 'failed')
                  ORDER BY CreatedAtUtc, Id
                """,
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Attempts is increased on success as well, so it counts every processing of the row, and
        /// LastError is cleared.
        /// </summary>
        private async Task MarkOutboxSyncedAsync(long outboxId, CancellationToken cancellationToken)
        {
            await _mirrorDb.ExecuteAsync(
                """
                UPDATE CloudOfflineOutbox
                  SET Status = 'synced',
                      Attempts = Attempts + 1,
                      LastError = NULL,
                      UpdatedAtUtc = @UpdatedAtUtc
                  WHERE Id = @Id
                """,
                new { Id = outboxId, UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow) },
                cancellationToken);
        }

        /// <summary>
        /// The non-retryable check comes first, so an error it flags is blocked even when it is
        /// also a cancellation or a connectivity error. Anything that is neither blocked nor a
        /// connectivity error counts as an attempt.
        /// </summary>
        internal static OutboxFailureKind ClassifyOutboxFailure(string commandType, Exception ex)
        {
            if (IsNonRetryableOutboxError(commandType, ex))
            {
                return OutboxFailureKind.Blocked;
            }

            if (ex is OperationCanceledException || ErrorReportHelper.IsClientConnectivityError(ex))
            {
                return OutboxFailureKind.Connectivity;
            }

            return OutboxFailureKind.Counted;
        }

        /// <summary>
        /// Updates the outbox row according to the failure kind, logs a warning with the reason and
        /// the pass number, and returns true only when the failure was a connectivity drop.
        /// </summary>
        private async Task<bool> RecordOutboxFailureAsync(long outboxId, string commandType, Exception ex, string reason, int pass, CancellationToken cancellationToken)
        {
            var kind = ClassifyOutboxFailure(commandType, ex);
            var error = DescribeOutboxFailure(commandType, ex);

            switch (kind)
            {
                case OutboxFailureKind.Blocked:
                    await MarkOutboxBlockedAsync(outboxId, error, cancellationToken);
                    break;
                case OutboxFailureKind.Connectivity:
                    await MarkOutboxConnectionFailedAsync(outboxId, error, cancellationToken);
                    break;
                default:
                    await MarkOutboxFailedAsync(outboxId, error, cancellationToken);
                    break;
            }

            var message = kind switch
            {
                OutboxFailureKind.Blocked => "La sincronización de un comando offline quedó bloqueada por una inconsistencia no recuperable automáticamente.",
                OutboxFailureKind.Connectivity => "Se cortó la conexión mientras se sincronizaba un comando offline; no cuenta como intento y se reintenta al volver.",
                _ => "Falló la sincronización de un comando offline."
            };

            var severity = kind switch
            {
                OutboxFailureKind.Blocked => "BLOQUEADO",
                OutboxFailureKind.Connectivity => "SIN_CONEXION",
                _ => "FALLA"
            };

            AppLog.Advertencia(
                "CloudOffline",
                "SyncOutbox",
                message,
                severity,
                extra: new Dictionary<string, string>
                {
                    { "Alias", _tenantAlias },
                    { "CommandType", commandType },
                    { "OutboxId", outboxId.ToString(CultureInfo.InvariantCulture) },
                    { "Detalle", ex.Message },
                    { "Motivo", reason },
                    { "Pass", pass.ToString(CultureInfo.InvariantCulture) }
                });

            if (kind != OutboxFailureKind.Connectivity)
            {
                return false;
            }

            // A cancellation is treated as connectivity for the outbox row, but only other
            // connectivity errors mark the connection as lost.
            if (ex is not OperationCanceledException)
            {
                MarkConnectionLostFromInvocationFailure();
            }

            return true;
        }

        /// <summary>
        /// LastError is cut to 4000 characters, and Attempts is left unchanged.
        /// </summary>
        private async Task MarkOutboxConnectionFailedAsync(long outboxId, string error, CancellationToken cancellationToken)
        {
            // Reintentable, pero sin consumir intentos: una caída de red no es una falla de negocio.
            await _mirrorDb.ExecuteAsync(
                """
                UPDATE CloudOfflineOutbox
                  SET Status = 'failed',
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
                cancellationToken);
        }

        /// <summary>
        /// Failure that counts: the row stays retryable as 'failed', Attempts goes up by one, and
        /// LastError is cut to 4000 characters.
        /// </summary>
        private async Task MarkOutboxFailedAsync(long outboxId, string error, CancellationToken cancellationToken)
        {
            await _mirrorDb.ExecuteAsync(
                """
                UPDATE CloudOfflineOutbox
                  SET Status = 'failed',
                      Attempts = Attempts + 1,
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
                cancellationToken);
        }

        /// <summary>
        /// Stores the capture under the args array instance itself, so a later lookup has to use
        /// the same array object.
        /// </summary>
        internal void AttachProductEditCapture(object?[] args, CloudOfflineProductEditCapture capture)
        {
            _productEditCaptures.AddOrUpdate(args, capture);
        }

        // Serializa por tenant la decisión de identidad: sin el gate, dos upserts a la vez
        // podían ambos emitir un CREATE para el mismo producto creando un remoto duplicado.
        private async Task EnqueueProductUpsertAsync(string methodName, object?[]? args, object? result, CancellationToken cancellationToken)
        {
            // The gate is acquired before the try block, so Release runs only after a successful
            // wait; a cancelled wait throws without releasing.
            await _productIdentityGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await EnqueueProductUpsertCoreAsync(methodName, args, result, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _productIdentityGate.Release();
            }
        }

        /// <summary>
        /// Encola el alta o la anulación del remito.
        /// </summary>
        private async Task EnqueueRemitoCommandAsync(long localRemitoId, bool esAnulacion, string methodName, object?[]? args, CancellationToken cancellationToken)
        {
            // The command name is normalized before it is stored, but the raw name is used in the
            // dedupe key.
            var command = esAnulacion ? "REMITO_VOID" : "REMITO_CREATE";
            // Sync id generation is left to EnsureLocalEntitySyncIdAsync (no preferred value), so
            // the first command for a remito creates its sync id and later commands reuse it.
            var syncId = await EnsureLocalEntitySyncIdAsync("Remitos", localRemitoId, null, cancellationToken);

            // Voids carry the reason and the current user, while creates carry only the local
            // remito id.
            var payload = esAnulacion
                ? (object)new OfflineRemitoVoidPayload(localRemitoId, ExtractAnulacionMotivo(args), TryGetCurrentUserId())
                : new OfflineRemitoPayload(localRemitoId);

            // The dedupe key joins the command with the sync id, for example "REMITO_VOID:"
            // followed by the sync id, so a create and a void of the same remito have different
            // keys.
            await InsertOutboxAsync(
                NormalizeCommandType(command),
                syncId,
                payload,
                _scopedSucursalId,
                TryGetCurrentUserId(),
                $"{command}:{syncId}",
                cancellationToken);
        }

        /// <summary>
        /// Returns null when args is null or holds no non-blank string. Example: a 620-character
        /// reason keeps its first 500 characters, and whitespace is not trimmed.
        /// </summary>
        private static string? ExtractAnulacionMotivo(object?[]? args)
        {
            // Toma el primer argumento string no vacío, recortado a 500 caracteres.
            if (args == null) return null;
            foreach (var arg in args)
            {
                if (arg is string texto && !string.IsNullOrWhiteSpace(texto))
                {
                    return texto.Length > 500 ? texto[..500] : texto;
                }
            }
            return null;
        }
    }
}
