/*
 * Pushes cash-register sessions, cash movements and an unfinished remote sale from the local store
 * to the cloud database, and resolves the cloud ids of clients and products that these records
 * depend on. Each outbox handler parses the JSON payload of an outbox row, loads the local record
 * and obtains its local sync id. The create handlers return early when an id map already links the
 * local record to a remote one, so replaying a row creates nothing new. Dependencies are resolved
 * before the dependent insert: a movement first resolves its session, and remito items resolve
 * their products. After each remote write, an UPDATE stamps the sync id and copies the local
 * timestamps, and the id map is saved last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Services
{
    public sealed partial class CloudOfflineRuntimeService : BackgroundService
    {
        /// <summary>
        /// Completes a remote sale whose items were not all written in an earlier attempt, by
        /// comparing the remote item count with the local list. Equal or more remote items means
        /// only stock is re-ensured. Some but fewer items is logged and thrown. Zero items means
        /// every local item is sent in one batch. Example: 3 local items with 0 remote inserts all
        /// 3, while 3 local items with 2 remote throws.
        /// </summary>
        private async Task RepararVentaRemotaIncompletaAsync(
            long remoteSaleId,
            OfflineSalePayload payload,
            OfflineVentaRecord sale,
            List<OfflineVentaItemRecord> items,
            string syncId,
            string stockMarkerKey,
            CancellationToken cancellationToken)
        {
            // With no local items the method does nothing, not even the stock step.
            if (items.Count == 0) return;

            // A null scalar is read as 0 remote items, which leads to the full batch insert below.
            var remoteItemCount = (await _onlineDb.ExecuteScalarAsync<long?>(
                "SELECT COUNT(*) FROM VentaItems WHERE VentaId = @Id",
                new
                {
                    Id = remoteSaleId
                },
                cancellationToken,
                nameof(RepararVentaRemotaIncompletaAsync)).ConfigureAwait(false)) ?? 0L;

            // The items are already complete, but stock is still ensured here with stockMarkerKey,
            // because a previous attempt can stop after the items and before stock.
            if (remoteItemCount >= items.Count)
            {
                // Budgets and payloads flagged SkipStock never change remote stock, on this path
                // or after the batch insert.
                if (!payload.IsBudget && !payload.SkipStock)
                {
                    await EnsureRemoteSaleStockAppliedAsync(items, stockMarkerKey, cancellationToken).ConfigureAwait(false);
                }
                return;
            }

            // A partial set is not patched, because adding the missing lines cannot be told apart
            // from duplicating existing ones. The error is logged with both counts and then
            // thrown, which stops the repair.
            if (remoteItemCount > 0)
            {
                AppLog.Error(
                    "CloudOffline",
                    "SyncSaleItemsParciales",
                    "La venta remota tiene menos items que la local y no puede repararse automáticamente sin riesgo de duplicar. Requiere revisión manual.",
                    new InvalidOperationException("Venta remota con items parciales; requiere revision manual."),
                    resultado: "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Alias"] = _tenantAlias,
                        ["LocalVentaId"] = payload.LocalSaleId.ToString(CultureInfo.InvariantCulture),
                        ["RemoteVentaId"] = remoteSaleId.ToString(CultureInfo.InvariantCulture),
                        ["SyncId"] = syncId,
                        ["ItemsLocales"] = items.Count.ToString(CultureInfo.InvariantCulture),
                        ["ItemsRemotos"] = remoteItemCount.ToString(CultureInfo.InvariantCulture)
                    });

                throw new InvalidOperationException("Venta remota con items parciales; requiere revision manual.");
            }

            // Reached only when the remote sale has no items, so every local item is converted and
            // sent in a single batch call.
            await _onlineDb.EnsureVentaItemsBatchIdempotentAsync(
                remoteSaleId,
                items.Select(ToVentaItemInsertRequest).ToList(),
                cancellationToken).ConfigureAwait(false);

            if (!payload.IsBudget && !payload.SkipStock)
            {
                await EnsureRemoteSaleStockAppliedAsync(items, stockMarkerKey, cancellationToken).ConfigureAwait(false);
            }

            // Logged as a warning with result RECUPERADO, since an existing remote sale was
            // completed rather than created.
            AppLog.Advertencia(
                "CloudOffline",
                "SyncSaleReparada",
                "Se completaron los items de una venta remota que había quedado a medias en un intento anterior.",
                resultado: "RECUPERADO",
                extra: new Dictionary<string, string>
                {
                    ["Alias"] = _tenantAlias,
                    ["LocalVentaId"] = payload.LocalSaleId.ToString(CultureInfo.InvariantCulture),
                    ["RemoteVentaId"] = remoteSaleId.ToString(CultureInfo.InvariantCulture),
                    ["SyncId"] = syncId,
                    ["Items"] = items.Count.ToString(CultureInfo.InvariantCulture)
                });
        }

        /// <summary>
        /// Opens the local session in the cloud, checking in this order: an existing id map, then a
        /// remote session found by natural key, and only then a newly opened session.
        /// </summary>
        private async Task SyncCajaSessionOpenAsync(OfflineOutboxRow row, CancellationToken cancellationToken)
        {
            var payload = JsonSerializer.Deserialize<OfflineCajaSessionPayload>(row.PayloadJson, JsonOptions)
                ?? throw new InvalidOperationException("Payload de sesión de caja inválido.");
            var local = await GetLocalCajaSesionAsync(payload.LocalSessionId, cancellationToken)
                ?? throw new InvalidOperationException($"No existe la sesión local {payload.LocalSessionId}.");
            // The sync id is resolved before the mapping check, so it is settled even when the
            // method returns early.
            var syncId = await EnsureLocalEntitySyncIdAsync("CajaSesiones", payload.LocalSessionId, row.EntitySyncId, cancellationToken);
            var mappedRemoteId = await GetMappedRemoteIdAsync("CajaSesion", payload.LocalSessionId, cancellationToken);
            if (mappedRemoteId.HasValue && mappedRemoteId.Value > 0)
                return;

            // A cloud session that matches on natural key is adopted and mapped instead of a
            // second session being opened.
            var existingRemote = await TryFindRemoteCajaSesionByNaturalKeyAsync(local, cancellationToken);
            if (existingRemote != null)
            {
                // The remote sync id is written only when it is blank or already equal, compared
                // case-insensitively. A session tagged with another sync id keeps that tag, but
                // the local session is still mapped to it.
                if (string.IsNullOrWhiteSpace(existingRemote.OfflineSyncId)
                    || string.Equals(existingRemote.OfflineSyncId, syncId, StringComparison.OrdinalIgnoreCase))
                {
                    await EnsureRemoteOfflineSyncIdAsync("CajaSesiones", existingRemote.Id, syncId, cancellationToken);
                }

                await SaveIdMapAsync("CajaSesion", payload.LocalSessionId, syncId, existingRemote.Id, cancellationToken);
                return;
            }

            // Local values are sent with defaults: the branch name falls back to this service's
            // branch, the terminal fields fall back to empty strings and the state falls back to
            // "Abierta".
            var remoteId = await _onlineDb.AbrirCajaSesionAsync(new CajaSesion
            {
                UsuarioId = local.UsuarioId,
                SucursalId = local.SucursalId,
                SucursalNombre = local.SucursalNombre ?? _branchName,
                TerminalId = local.TerminalId ?? string.Empty,
                TerminalNombre = local.TerminalNombre ?? string.Empty,
                Estado = local.Estado ?? "Abierta",
                FechaApertura = local.FechaApertura,
                MontoApertura = local.MontoApertura,
                MontoEsperadoCierre = local.MontoEsperadoCierre,
                ObservacionApertura = local.ObservacionApertura
            }, cancellationToken).ConfigureAwait(false);

            // Replaces the opening date with the normalized local value and stamps the sync id.
            // UpdatedAtUtc falls back to the current UTC time when the local row has none.
            await _onlineDb.ExecuteAsync(
                @"UPDATE CajaSesiones
                  SET FechaApertura = @FechaApertura,
                      OfflineSyncId = @SyncId,
                      UpdatedAtUtc = @UpdatedAtUtc
                  WHERE Id = @Id",
                new
                {
                    Id = remoteId,
                    FechaApertura = DateTimeUtcHandler.NormalizeDateTime(local.FechaApertura),
                    SyncId = syncId,
                    UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(local.UpdatedAtUtc ?? DateTime.UtcNow)
                },
                cancellationToken,
                nameof(SyncCajaSessionOpenAsync)).ConfigureAwait(false);

            // The map is saved only after every remote write, so a failure above leaves no map,
            // and the next replay goes through the natural-key lookup again.
            await SaveIdMapAsync("CajaSesion", payload.LocalSessionId, syncId, remoteId, cancellationToken);
        }

        /// <summary>
        /// Closes the remote counterpart of a local session, then overwrites the remote closing
        /// figures with the local ones. This handler has no early return, so a replayed row runs
        /// the close again.
        /// </summary>
        private async Task SyncCajaSessionCloseAsync(OfflineOutboxRow row, CancellationToken cancellationToken)
        {
            var payload = JsonSerializer.Deserialize<OfflineCajaSessionPayload>(row.PayloadJson, JsonOptions)
                ?? throw new InvalidOperationException("Payload de cierre de caja inválido.");
            var local = await GetLocalCajaSesionAsync(payload.LocalSessionId, cancellationToken)
                ?? throw new InvalidOperationException($"No existe la sesión local {payload.LocalSessionId}.");
            // The remote session id is resolved through the helper before closing, so the close
            // always targets a cloud id rather than the local one.
            var remoteId = await EnsureCajaSesionSyncedAsync(payload.LocalSessionId, cancellationToken);

            // A null counted amount is sent to the close call as 0.
            await _onlineDb.CerrarCajaSesionAsync(
                remoteId,
                local.MontoContadoCierre ?? 0m,
                local.ObservacionCierre,
                cancellationToken).ConfigureAwait(false);

            // The sync id is resolved here, after the close, only because the UPDATE below stamps
            // it.
            var syncId = await EnsureLocalEntitySyncIdAsync("CajaSesiones", payload.LocalSessionId, row.EntitySyncId, cancellationToken);
            // Writes the local closing date, expected, counted and difference values over whatever
            // the remote close stored, so both sides hold the same figures. A null local
            // FechaCierre is written as NULL.
            await _onlineDb.ExecuteAsync(
                @"UPDATE CajaSesiones
                  SET FechaCierre = @FechaCierre,
                      MontoEsperadoCierre = @MontoEsperadoCierre,
                      MontoContadoCierre = @MontoContadoCierre,
                      DiferenciaCierre = @DiferenciaCierre,
                      OfflineSyncId = @SyncId,
                      UpdatedAtUtc = @UpdatedAtUtc
                  WHERE Id = @Id",
                new
                {
                    Id = remoteId,
                    FechaCierre = local.FechaCierre == null ? (DateTime?)null : DateTimeUtcHandler.NormalizeDateTime(local.FechaCierre.Value),
                    local.MontoEsperadoCierre,
                    local.MontoContadoCierre,
                    local.DiferenciaCierre,
                    SyncId = syncId,
                    UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(local.UpdatedAtUtc ?? DateTime.UtcNow)
                },
                cancellationToken,
                nameof(SyncCajaSessionCloseAsync)).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a local cash movement in the cloud. Its items are switched to cloud product ids
        /// and its session is resolved before the movement is saved, stamped and mapped.
        /// </summary>
        private async Task SyncCajaMovementCreateAsync(OfflineOutboxRow row, CancellationToken cancellationToken)
        {
            var payload = JsonSerializer.Deserialize<OfflineCajaMovementPayload>(row.PayloadJson, JsonOptions)
                ?? throw new InvalidOperationException("Payload de movimiento de caja inválido.");
            var local = await GetLocalCajaMovimientoAsync(payload.LocalMovementId, cancellationToken)
                ?? throw new InvalidOperationException($"No existe el movimiento local {payload.LocalMovementId}.");
            var items = await GetLocalCajaMovimientoItemsAsync(payload.LocalMovementId, cancellationToken);
            // Item product ids are replaced in place. This runs before the mapping check, so an
            // already-mapped movement still triggers product resolution.
            await RemapCajaMovimientoItemsToRemoteProductIdsAsync(items, cancellationToken).ConfigureAwait(false);
            var syncId = await EnsureLocalEntitySyncIdAsync("CajaMovimientos", payload.LocalMovementId, row.EntitySyncId, cancellationToken);
            var mappedRemoteId = await GetMappedRemoteIdAsync("CajaMovimiento", payload.LocalMovementId, cancellationToken);
            if (mappedRemoteId.HasValue && mappedRemoteId.Value > 0)
                return;

            // The movement must reference the cloud session id, so the session is resolved first,
            // using the local CajaSesionId.
            var remoteCajaSesionId = await EnsureCajaSesionSyncedAsync(local.CajaSesionId, cancellationToken);
            // Defaults: MonedaId becomes "PES" when blank, Tipo becomes an empty string when null,
            // and the branch name comes from the service when the local value is null.
            var movimiento = new CajaMovimiento
            {
                CajaSesionId = remoteCajaSesionId,
                SucursalId = local.SucursalId,
                SucursalNombre = local.SucursalNombre ?? _branchName,
                Tipo = local.Tipo ?? string.Empty,
                CategoriaId = local.CategoriaId,
                CategoriaNombre = local.CategoriaNombre,
                Monto = local.Monto,
                MonedaId = string.IsNullOrWhiteSpace(local.MonedaId) ? "PES" : local.MonedaId,
                MonedaCotizacion = local.MonedaCotizacion,
                Metodo = local.Metodo,
                Fecha = local.Fecha,
                Observacion = local.Observacion,
                ReferenciaExterna = local.ReferenciaExterna,
                ProveedorId = local.ProveedorId,
                EmpleadoNombre = local.EmpleadoNombre,
                EntidadNombreLibre = local.EntidadNombreLibre,
                ComprobanteAdjunto = local.ComprobanteAdjunto,
                CreadoPorUsuarioId = local.CreadoPorUsuarioId,
                CreadoPorUsuarioNombre = local.CreadoPorUsuarioNombre,
                FechaCreacionUtc = local.FechaCreacionUtc
            };

            var remoteId = await _onlineDb.SaveCajaMovimientoAsync(movimiento, items, cancellationToken).ConfigureAwait(false);
            // As for sessions, this stamps the sync id and restores the normalized local Fecha and
            // FechaCreacionUtc. A null FechaCreacionUtc is written as NULL.
            await _onlineDb.ExecuteAsync(
                @"UPDATE CajaMovimientos
                  SET OfflineSyncId = @SyncId,
                      UpdatedAtUtc = @UpdatedAtUtc,
                      Fecha = @Fecha,
                      FechaCreacionUtc = @FechaCreacionUtc
                  WHERE Id = @Id",
                new
                {
                    Id = remoteId,
                    SyncId = syncId,
                    UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(local.UpdatedAtUtc ?? DateTime.UtcNow),
                    Fecha = DateTimeUtcHandler.NormalizeDateTime(local.Fecha),
                    FechaCreacionUtc = local.FechaCreacionUtc == null ? (DateTime?)null : DateTimeUtcHandler.NormalizeDateTime(local.FechaCreacionUtc.Value)
                },
                cancellationToken,
                nameof(SyncCajaMovementCreateAsync)).ConfigureAwait(false);

            await SaveIdMapAsync("CajaMovimiento", payload.LocalMovementId, syncId, remoteId, cancellationToken);
        }

        /// <summary>
        /// Picks the pending fiscal note that an AFIP request refers to. Candidates must be fiscal,
        /// of the same note type, in state "Pendiente", with the same voucher type and point of
        /// sale, and with no number assigned, meaning null or not positive.
        /// </summary>
        private static NotaAfip? FindPendingNotaForRequest(
            IEnumerable<NotaAfip>? notas,
            AfipFacturaRequest request)
        {
            // A request with TipoNota Ninguna, or a null list of notes, has no note to match.
            if (notas == null || request.TipoNota == AfipNotaTipo.Ninguna) return null;

            // Any type other than Credito is compared as "Debito".
            var tipoNota = request.TipoNota == AfipNotaTipo.Credito ? "Credito" : "Debito";
            var candidates = notas
                .Where(n => n.EsFiscal
                    && string.Equals(n.TipoNota, tipoNota, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(n.Estado, "Pendiente", StringComparison.OrdinalIgnoreCase)
                    && n.TipoCbte == request.TipoComprobanteAfip
                    && n.PuntoVenta == request.PuntoVenta
                    && (!n.NumeroComprobante.HasValue || n.NumeroComprobante.Value <= 0))
                .ToList();

            if (candidates.Count == 0) return null;

            // When the request carries an internal number, only an exact trimmed, case-insensitive
            // match is returned. If no candidate matches, the result is null even though
            // candidates exist.
            if (!string.IsNullOrWhiteSpace(request.NotaNumeroInterno))
            {
                var numeroInterno = request.NotaNumeroInterno.Trim();
                return candidates.FirstOrDefault(n =>
                    string.Equals(n.NumeroInterno?.Trim(), numeroInterno, StringComparison.OrdinalIgnoreCase));
            }

            // Without an internal number, a match has to be unambiguous. For example, two pending
            // credit notes at the same point of sale and voucher type return null.
            return candidates.Count == 1 ? candidates[0] : null;
        }

        /// <summary>
        /// Gives a local client a remote mapping. It tries, in order: an existing map, a pending
        /// CLIENT_UPSERT row processed right away, a remote client with the same sync id, and a
        /// remote client with the same numeric id.
        /// </summary>
        private async Task EnsureClientSyncedAsync(int localClientId, CancellationToken cancellationToken)
        {
            // Non-positive ids are skipped without any lookup.
            if (localClientId <= 0) return;

            var mappedRemoteId = await GetMappedRemoteIdAsync("Cliente", localClientId, cancellationToken);
            if (mappedRemoteId.HasValue && mappedRemoteId.Value > 0) return;

            // A pending upsert for this client is run now, ahead of its turn in the queue, and
            // marked synced so the queue does not replay it.
            var pending = await GetPendingOutboxAsync(cancellationToken);
            var row = pending.FirstOrDefault(x =>
                string.Equals(x.CommandType, OfflineCommandTypes.ClientUpsert, StringComparison.OrdinalIgnoreCase)
                && x.LocalClientId == localClientId);
            if (row != null)
            {
                await SyncClientUpsertAsync(row, cancellationToken);
                await MarkOutboxSyncedAsync(row.Id, cancellationToken);
                return;
            }

            var local = await _mirrorDb.GetClienteByIdAsync(localClientId, cancellationToken)
                ?? throw new InvalidOperationException($"No se encontró el cliente local {localClientId}.");

            // Null is passed as the preferred sync id because no outbox row supplies one on this
            // path.
            var syncId = await EnsureLocalEntitySyncIdAsync("Clientes", localClientId, null, cancellationToken);
            var remoteBySyncId = await _onlineDb.ExecuteScalarAsync<long?>(
                "SELECT Id FROM Clientes WHERE OfflineSyncId = @SyncId LIMIT 1",
                new { SyncId = syncId },
                cancellationToken,
                nameof(EnsureClientSyncedAsync)).ConfigureAwait(false) ?? 0L;

            // This counts CLIENT_UPSERT rows of any status that match by sync id, unlike the
            // pending-row search above, which matches by LocalClientId.
            var hasPendingClientUpsert = (await _mirrorDb.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CloudOfflineOutbox WHERE CommandType='CLIENT_UPSERT' AND EntitySyncId=@SyncId",
                new { SyncId = syncId },
                cancellationToken,
                nameof(EnsureClientSyncedAsync)).ConfigureAwait(false)) > 0;

            // The same-id fallback applies only when there is neither a sync-id match nor any
            // upsert command. Example: local client 42 has no link, and the cloud has a Clientes
            // row with Id 42, so 42 is adopted.
            if (remoteBySyncId <= 0 && !hasPendingClientUpsert)
            {
                // Sin vínculo por sync_id ni comando en el outbox: verificar si la nube tiene el cliente con el mismo Id.
                if (await RemoteClienteExistsAsync(localClientId, cancellationToken))
                    remoteBySyncId = localClientId;
            }

            // Throws when nothing links the client, so no map is written.
            if (remoteBySyncId <= 0)
            {
                throw new InvalidOperationException(
                    $"El cliente local {localClientId} no tiene mapeo remoto ni comando pendiente para sincronizarse.");
            }

            // The remote row is stamped before the map is saved, so later sync-id lookups find it.
            await EnsureRemoteOfflineSyncIdAsync("Clientes", remoteBySyncId, syncId, cancellationToken);
            await SaveIdMapAsync("Cliente", localClientId, syncId, remoteBySyncId, cancellationToken);
        }

        /// <summary>
        /// Returns the cloud product id for a local product, syncing or linking the product first.
        /// It returns null for non-positive ids, and also when degradeWhenRemoteMissing is set and
        /// no cloud product or active upsert exists. Every other failure throws.
        /// preferredCodigoBarra is not read here.
        /// </summary>
        private async Task<int?> EnsureProductSyncedAsync(
            int localProductId,
            string? preferredCodigoBarra,
            CancellationToken cancellationToken,
            bool degradeWhenRemoteMissing = false)
        {
            if (localProductId <= 0) return null;

            var mappedRemoteId = await GetMappedRemoteIdAsync("Producto", localProductId, cancellationToken);
            if (mappedRemoteId.HasValue && mappedRemoteId.Value > 0) return (int)mappedRemoteId.Value;

            var pending = await GetPendingOutboxAsync(cancellationToken);
            var row = pending.FirstOrDefault(x =>
                string.Equals(x.CommandType, OfflineCommandTypes.ProductUpsert, StringComparison.OrdinalIgnoreCase)
                && x.LocalProductId == localProductId);
            // If running the pending upsert still leaves no map, resolution continues below
            // instead of failing.
            if (row != null)
            {
                await SyncProductUpsertAsync(row, cancellationToken);
                await MarkOutboxSyncedAsync(row.Id, cancellationToken);
                mappedRemoteId = await GetMappedRemoteIdAsync("Producto", localProductId, cancellationToken);
                if (mappedRemoteId.HasValue && mappedRemoteId.Value > 0)
                    return (int)mappedRemoteId.Value;
            }

            var local = await _mirrorDb.GetProductoPorIdAsync(localProductId, cancellationToken)
                ?? throw new InvalidOperationException($"No se encontró el producto local {localProductId}.");

            // Only variants need the cloud parent id, which both the adoption search and the
            // resolution use.
            var role = await GetLocalProductRoleAsync(local, cancellationToken);
            var cloudParentId = role == OfflineProductRole.Variant
                ? await ResolveCloudParentIdAsync(local, cancellationToken)
                : (int?)null;

            // Antes de generar un sync_id nuevo, adoptar el de un producto equivalente que ya exista en la nube.
            var adoptableSyncId = await FindCloudSyncIdToAdoptAsync(local, role, cloudParentId, cancellationToken, null, true, null).ConfigureAwait(false);
            // The adoption check runs only when a cloud sync id was found, before that id is
            // handed to EnsureLocalEntitySyncIdAsync.
            if (adoptableSyncId != null)
                await EnsureAdoptedSyncIdIsFreeInMirrorAsync(localProductId, adoptableSyncId, false, cancellationToken).ConfigureAwait(false);

            var syncId = await EnsureLocalEntitySyncIdAsync("Productos", localProductId, adoptableSyncId, cancellationToken);
            var productOrigin = await GetProductOriginAsync(syncId, cancellationToken);
            var remoteBySyncId = await ResolveCloudProductAsync(local, syncId, productOrigin, role, cloudParentId, cancellationToken, null);

            if (remoteBySyncId <= 0)
            {
                // Sin producto remoto ni PRODUCT_UPSERT activo en el outbox: se devuelve null para que
                // el item se degrade en lugar de recrear el producto en la nube.
                if (degradeWhenRemoteMissing)
                {
                    // Counts PRODUCT_UPSERT rows for this sync id whose status is neither synced
                    // nor dismissed. A null status counts as active. A count of zero means no
                    // command will create the product later.
                    var sinUpsertPendiente = await _mirrorDb.ExecuteScalarAsync<int>(
                        @"SELECT COUNT(*) FROM CloudOfflineOutbox
                          WHERE CommandType = 'PRODUCT_UPSERT' AND EntitySyncId = @SyncId
                            AND COALESCE(Status, '') NOT IN ('synced', 'dismissed')",
                        new { SyncId = syncId },
                        cancellationToken,
                        nameof(EnsureProductSyncedAsync)).ConfigureAwait(false) == 0;
                    if (sinUpsertPendiente)
                        return null;
                }

                // Reached when degrading is off or an active upsert still exists, so the caller
                // fails and the row can be retried.
                throw new InvalidOperationException(
                    $"El producto local {localProductId} no tiene mapeo remoto ni comando pendiente para sincronizarse.");
            }

            // Vincular el OfflineSyncId sólo si la fila del alcance actual no está vinculada a otro sync_id.
            using (DatabaseHelper.BeginRepeatableWriteScope())
            {
                // The WHERE clause never replaces a different sync id, and ProductScopeSql narrows
                // the update with the scoped SucursalId. It runs inside the repeatable write
                // scope.
                await _onlineDb.ExecuteAsync(
                    "UPDATE Productos SET OfflineSyncId = @SyncId WHERE Id = @Id AND (OfflineSyncId IS NULL OR OfflineSyncId = @SyncId)" + ProductScopeSql,
                    new { Id = remoteBySyncId, SyncId = syncId, SucursalId = _scopedSucursalId },
                    cancellationToken,
                    nameof(EnsureProductSyncedAsync)).ConfigureAwait(false);
            }

            // Confirmar que el producto remoto quedó identificado con este sync_id antes de mapear;
            // si no, se reintenta más tarde.
            var linkedRows = await _onlineDb.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM Productos WHERE Id = @Id AND OfflineSyncId = @SyncId",
                new { Id = remoteBySyncId, SyncId = syncId },
                cancellationToken,
                nameof(EnsureProductSyncedAsync)).ConfigureAwait(false);
            // If the remote row carried another sync id, or was outside the scope, the update
            // changed nothing and the count is 0. The method then throws instead of mapping the
            // wrong product.
            if (linkedRows != 1)
            {
                throw new InvalidOperationException(
                    $"El producto local {localProductId} no pudo vincularse con el producto {remoteBySyncId} de la nube; se reintenta más tarde.");
            }

            // The remote id is stored as long and cast to int for the return value.
            await SaveIdMapAsync("Producto", localProductId, syncId, remoteBySyncId, cancellationToken);
            return (int)remoteBySyncId;
        }

        /// <summary>
        /// Determina si <paramref name="local"/> y <paramref name="remote"/> representan el mismo producto
        /// de negocio. Reglas:
        /// - Dos códigos de barra no vacíos deben ser iguales.
        /// - Si sólo uno de los dos tiene código, no coinciden.
        /// - Si ambos códigos están vacíos, coinciden sólo si los nombres comerciales son iguales.
        /// </summary>
        internal static bool IsSameProductForIdFallback(Producto local, Producto remote)
        {
            // Trimming makes whitespace-only codes count as empty. For example, "  " against "123"
            // is treated as one code missing, which returns false.
            var localCodigo = local.CodigoBarra?.Trim();
            var remoteCodigo = remote.CodigoBarra?.Trim();

            if (!string.IsNullOrEmpty(localCodigo) && !string.IsNullOrEmpty(remoteCodigo))
                return string.Equals(localCodigo, remoteCodigo, StringComparison.OrdinalIgnoreCase);

            if (!string.IsNullOrEmpty(localCodigo) || !string.IsNullOrEmpty(remoteCodigo))
                return false;

            // Ambos sin código: sólo coincide si el nombre comercial es igual.
            var localNombre = local.Articulo?.Trim() ?? string.Empty;
            // An empty local name never matches, even when the remote name is also empty.
            return localNombre.Length > 0
                   && string.Equals(localNombre, remote.Articulo?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces positive item product ids with cloud ids in place, allowing degradation. Null
        /// or non-positive ids are left as they are.
        /// </summary>
        private async Task RemapRemitoItemsToRemoteProductIdsAsync(List<RemitoItem> items, CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                if (item.ProductoId.HasValue && item.ProductoId.Value > 0)
                {
                    var remoteProductId = await EnsureProductSyncedAsync(
                        item.ProductoId.Value,
                        null,
                        cancellationToken,
                        degradeWhenRemoteMissing: true).ConfigureAwait(false);
                    // A null or non-positive result clears the product link, so the item is kept
                    // without a product rather than failing the whole remito.
                    item.ProductoId = remoteProductId is > 0 ? remoteProductId : (int?)null;
                }
            }
        }
    }
}
