/*
 * Handles offline outbox commands that are stuck or waiting. It clears blocked rows that support
 * has authorized, builds the status and actions shown to the user for a queued operation, and
 * queues client upsert commands. ApplySupportResolutionsAsync reads authorization markers from the
 * online database and rewrites matching blocked rows in the local mirror. DescribeOperationAsync
 * combines row status, device and tenant scope, connectivity and stock-release markers into a
 * CloudOfflineBlockedCommand. EnqueueClientUpsertAsync works out the local client id and inserts a
 * deduplicated outbox row, keeping a pending create from turning into an update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

public sealed partial class CloudOfflineRuntimeService : BackgroundService
{
    /// <summary>
    /// Returns how many outbox rows were actually changed. Support authorizes a row by writing the
    /// key SupportResolutionStateKeyPrefix + OperationId into the online CloudOfflineSyncState
    /// table.
    /// </summary>
    private async Task<int> ApplySupportResolutionsAsync(IReadOnlyList<OfflineOutboxRow> blocked, CancellationToken cancellationToken)
    {
        // Rows with a blank OperationId are skipped, and Distinct keeps repeated ids from being
        // sent twice in the IN list.
        var keys = blocked
            .Where(row => !string.IsNullOrWhiteSpace(row.OperationId))
            .Select(row => SupportResolutionStateKeyPrefix + row.OperationId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // With no usable ids or no markers found, the method returns 0 without querying or
        // touching the mirror.
        if (keys.Length == 0) return 0;
        var authorized = (await _onlineDb.QueryAsync<string>(
                "SELECT StateKey FROM CloudOfflineSyncState WHERE StateKey IN @Keys",
                new { Keys = keys }, cancellationToken, "ApplySupportResolutionsAsync")
            .ConfigureAwait(false))
            .ToHashSet(StringComparer.Ordinal);
        if (authorized.Count == 0) return 0;

        var resolved = 0;
        // Every blocked row whose key came back is processed, so rows that share an OperationId
        // are all updated.
        foreach (var row in blocked.Where(candidate => authorized.Contains(SupportResolutionStateKeyPrefix + candidate.OperationId)))
        {
            int cleared;
            try
            {
                // The WHERE clause changes only rows that are still blocked with the clearable
                // error code. Writing the resolved code into LastError means a later pass will not
                // match the row again. Setting NextAttemptUnixMs to now makes the row due straight
                // away.
                cleared = await UseMirrorAccessAsync(async mirror =>
                    await mirror.ExecuteNonQueryAsync(
                            "UPDATE CloudOfflineOutbox SET LastError=@ResolvedError, NextAttemptUnixMs=@Now, UpdatedAtUtc=@Updated WHERE Id=@Id AND Status='blocked' AND LastError=@BlockedError",
                            new
                            {
                                Id = row.Id,
                                ResolvedError = SupportResolvedErrorCode,
                                BlockedError = SupportClearableBlockErrorCode,
                                Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                                Updated = DateTime.UtcNow
                            }, cancellationToken)
                        .ConfigureAwait(false), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // If mirror access throws InvalidOperationException, this row stays blocked and
                // can be picked up on a later call.
                continue;
            }
            // Zero affected rows means the row's status or error changed after it was read, so
            // nothing is counted or logged.
            if (cleared == 0) continue;
            resolved += cleared;
            AppLog.Info("CloudOffline", "OperacionResueltaPorSoporte", "Soporte marcó como resuelta una operación bloqueada; deja de frenar la copia local.", "OK", row.OperationId, null, null, null, new Dictionary<string, string>
            {
                ["Alias"] = _tenantAlias,
                ["CommandType"] = NormalizeCommandType(row.CommandType),
                ["OutboxId"] = row.Id.ToString(CultureInfo.InvariantCulture)
            });
        }
        return resolved;
    }
    /// <summary>
    /// Every action flag starts false and is only enabled for blocked rows owned by this device,
    /// tenant alias and scoped branch.
    /// </summary>
    private async Task<CloudOfflineBlockedCommand> DescribeOperationAsync(IDatabaseHelper? mirror, OfflineOutboxRow row, CancellationToken token)
    {
        var info = DescribirBloqueo(row.CommandType, row.LastError, row.CreatedAtUtc, row.Attempts);
        var retryControlled = false;
        var discardable = false;
        var canReleaseReservation = false;
        // Any status not listed here, including blocked, falls back to the review text.
        var stateDescription = row.Status switch
        {
            "pending" or "failed" => "En cola; aún no está sincronizada",
            "synced" => "Confirmada en la nube",
            "dismissed" => "Este cambio ya no se enviará",
            _ => "Requiere revisión"
        };
        if (row.Status == "blocked" &&
            row.DeviceId == _deviceId &&
            row.TenantAlias == _tenantAlias &&
            row.SucursalId == _scopedSucursalId)
        {
            var hasValidSource = await HasValidOperationSourceAsync(mirror, row, token).ConfigureAwait(false);
            // A retry needs a valid source and a controlled-retry error. For PRODUCT_UPSERT the
            // row must also be an edit update.
            retryControlled = hasValidSource &&
                              IsControlledRetry(row.CommandType, row.LastError) &&
                              (NormalizeCommandType(row.CommandType) != "PRODUCT_UPSERT" || IsEditUpdate(row));
            discardable = hasValidSource && IsDiscardableUpdate(row);
            // Whether a stock reservation can be released is only checked for CART_STOCK_TARGETS
            // commands while connected.
            if (NormalizeCommandType(row.CommandType) == "CART_STOCK_TARGETS" && IsConnected)
            {
                // Si la verificación falla, se sigue el camino seguro.
                try
                {
                    canReleaseReservation = await ReservationCanBeReleasedAsync(mirror, row, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the caller stops. Any other failure just leaves
                    // the release option off.
                    throw;
                }
                catch
                {
                    canReleaseReservation = false;
                }
            }
            // When several actions apply, release wins over retry, and retry wins over discard. If
            // none applies, the user is sent to the diagnostic path.
            stateDescription = canReleaseReservation
                ? "Reserva de un proceso terminado: se puede devolver el stock"
                : retryControlled
                ? "Se puede reintentar con los datos conservados"
                : discardable
                    ? "Podés descartar este cambio; no se enviará a la nube"
                    : "Los datos quedan guardados en esta PC. Enviá un diagnóstico (Ayuda → Enviar diagnóstico) y soporte lo resuelve.";

            // While offline, every action is withdrawn even if it was computed above, because none
            // of them can be verified.
            if (!IsConnected)
            {
                retryControlled = false;
                canReleaseReservation = false;
                discardable = false;
                stateDescription = "Conectate a PRIRATO Nube para verificar las acciones";
            }
        }

        var effectiveStatus = row.Status;
        // A cart_stock_released marker for the entity's sync id in the mirror overrides the shown
        // status. A dismissed or synced row becomes released, and any other row becomes
        // release_pending. For example, a blocked row with the marker shows release_pending.
        if (NormalizeCommandType(row.CommandType) == "CART_STOCK_TARGETS" &&
            await mirror!.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey=@Key",
                    new { Key = "cart_stock_released:" + row.EntitySyncId }, token, "DescribeOperationAsync").ConfigureAwait(false) > 0)
        {
            effectiveStatus = row.Status is "dismissed" or "synced" ? "released" : "release_pending";
            stateDescription = effectiveStatus == "released"
                ? "El stock local fue devuelto y la reserva está cerrada"
                : canReleaseReservation
                    ? "El stock local fue devuelto; podés completar el cierre"
                    : "El stock local fue devuelto; se conserva el cierre para revisión";
        }
        return new CloudOfflineBlockedCommand
        {
            Id = row.Id,
            DecisionToken = DecisionToken(row),
            Descripcion = info.Descripcion,
            Motivo = row.Status == "blocked" ? info.Motivo : string.Empty,
            Estado = effectiveStatus,
            FechaUtc = row.CreatedAtUtc,
            Intentos = row.Attempts,
            PuedeReintentar = retryControlled,
            PuedeDescartar = discardable,
            PuedeLiberarReserva = canReleaseReservation,
            AccionDisponible = stateDescription,
            Detalle = await DescribeSaleContentAsync(mirror, row, token).ConfigureAwait(false),
            CodigoSoporte = row.OperationId.Length >= 8 ? row.OperationId[..8] : row.OperationId
        };
    }

    /// <summary>
    /// For SaveClienteAsync, args[0] is the Cliente and a true bool in args[1] marks an update. For
    /// any other method name, args[0] is converted to the client id and the command is always
    /// treated as an update.
    /// </summary>
    private async Task EnqueueClientUpsertAsync(string methodName, object[] args, CancellationToken cancellationToken)
    {
        if (args == null || args.Length == 0) return;
        var cliente = string.Equals(methodName, "SaveClienteAsync", StringComparison.Ordinal)
            ? args[0] as Cliente
            : null;
        int localId;
        var isUpdate = false;
        if (cliente != null)
        {
            localId = cliente.Id;
            isUpdate = args.Length > 1 && args[1] is bool b && b;
            // A client without an id is matched to an existing local record by normalized document
            // number, so the command points at that record.
            if (localId <= 0)
            {
                var documento = NormalizeDocumentoCliente(cliente.NroDoc);
                if (!string.IsNullOrWhiteSpace(documento))
                {
                    var existing = await _mirrorDb.GetClientePorNroDocAsync(documento, cancellationToken);
                    if (existing?.Id > 0)
                        localId = existing.Id;
                }
            }
        }
        else
        {
            localId = Convert.ToInt32(args[0]);
            isUpdate = true;
        }

        // Without a positive local id nothing is queued.
        if (localId <= 0) return;
        var syncId = await EnsureLocalEntitySyncIdAsync("Clientes", localId, null, cancellationToken);

        // If an unsynced command with the same dedupe key still carries IsUpdate false, the new
        // command stays a create. This way the cloud still receives the original insert.
        if (isUpdate)
        {
            var pendingCommandJson = await _mirrorDb.ExecuteScalarAsync<string?>(
                "SELECT PayloadJson FROM CloudOfflineOutbox WHERE DedupeKey=@Key AND Status <> 'synced' LIMIT 1",
                new { Key = $"CLIENT_UPSERT:{syncId}" }, cancellationToken, "EnqueueClientUpsertAsync").ConfigureAwait(false);
            if (pendingCommandJson != null)
            {
                var pendingPayload = JsonSerializer.Deserialize<OfflineClientPayload>(pendingCommandJson, JsonOptions);
                if (pendingPayload is { IsUpdate: false })
                    isUpdate = false;
            }
        }

        // The dedupe key matches the one looked up above, so there is one command per client sync
        // id.
        await InsertOutboxAsync(
            NormalizeCommandType("CLIENT_UPSERT"),
            syncId,
            new OfflineClientPayload(localId, isUpdate),
            _scopedSucursalId, TryGetCurrentUserId(),
            $"CLIENT_UPSERT:{syncId}",
            cancellationToken);
    }
}
