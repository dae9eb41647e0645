/*
 * Two steps of the cloud/offline runtime run here, each reading the local mirror and writing to
 * the online database. The first takes a pending AFIP note that was recorded offline for a sale,
 * points it at the remote sale and numbering, and saves it with its items, stock marker and
 * snapshot to the cloud before the AFIP replay. The second returns stock held by a cart
 * reservation whose owning process on this device has ended. It does so only after checking the
 * receipt, the cloud state and the mirror's copy. Each step reports its outcome through AppLog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

public sealed partial class CloudOfflineRuntimeService : BackgroundService
{
    /// <summary>
    /// Returns null without writing anything when there is no mirror, when either sale id is not
    /// positive, when the request has no note type, or when no pending local note matches.
    /// Otherwise it returns the cloud note id and the internal number that was finally used.
    /// </summary>
    private async Task<SyncedNotaPendiente?> SyncLocalPendingNotaForAfipRequestAsync(long localVentaId, long remoteVentaId,
        AfipFacturaRequest request, CancellationToken cancellationToken)
    {
        if (_mirrorDb == null || localVentaId <= 0 || remoteVentaId <= 0 || request.TipoNota == default) return null;
        var localNotas = await _mirrorDb.GetNotasAfipPorVentaAsync(localVentaId, cancellationToken).ConfigureAwait(false);
        var localNota = FindPendingNotaForRequest(localNotas, request);
        if (localNota == null)
        {
            AppLog.Advertencia("CloudOffline", "SyncNotaPendiente",
                "No se pudo identificar de forma unívoca la nota local pendiente para sincronizar antes del replay AFIP.", "OMITIDA",
                null, null, null, null, new Dictionary<string, string>
                {
                    ["Alias"] = _tenantAlias,
                    ["LocalVentaId"] = localVentaId.ToString(CultureInfo.InvariantCulture),
                    ["RemoteVentaId"] = remoteVentaId.ToString(CultureInfo.InvariantCulture),
                    ["NotaNumeroInternoRequest"] = request.NotaNumeroInterno,
                    ["TipoNota"] = request.TipoNota.ToString(),
                    ["TipoCbte"] = request.TipoComprobanteAfip.ToString(CultureInfo.InvariantCulture),
                    ["PuntoVenta"] = request.PuntoVenta.ToString(CultureInfo.InvariantCulture)
                });
            return null;
        }
        // The local id is captured here because the line below it overwrites localNota.Id. The
        // item and snapshot reads, the stock key and the mirror update all still need the local
        // id.
        var localNotaId = localNota.Id;
        // When the local note has an internal number, the remote lookup matches on that trimmed
        // number rather than on the number the request carries.
        var remoteRequest = !string.IsNullOrWhiteSpace(localNota.NumeroInterno)
            ? request with { NotaNumeroInterno = localNota.NumeroInterno.Trim() }
            : request;
        var items = await GetLocalNotaItemsAsync(localNotaId, cancellationToken).ConfigureAwait(false);
        // Item product ids are translated to cloud ids before the items are saved remotely.
        await RemapNotaItemsToRemoteProductIdsAsync(items, cancellationToken).ConfigureAwait(false);
        var remoteNotas = await _onlineDb.GetNotasAfipPorVentaAsync(remoteVentaId, cancellationToken).ConfigureAwait(false);
        var remotePending = FindPendingNotaForRequest(remoteNotas, remoteRequest);
        // The original branch number and internal number are kept for the final comparison and for
        // the log.
        var localNumeroSucursal = localNota.NumeroSucursal;
        var localNumeroInterno = localNota.NumeroInterno;
        // The same object is reshaped for the cloud. Its Id is 0 when the cloud has no matching
        // pending note.
        localNota.Id = remotePending?.Id ?? 0L;
        localNota.VentaId = remoteVentaId;
        // FacturaOrigenId is repointed to the remote sale only when it is already set.
        if (localNota.FacturaOrigenId.HasValue)
            localNota.FacturaOrigenId = remoteVentaId;
        if (string.IsNullOrWhiteSpace(localNota.NumeroInterno) && !string.IsNullOrWhiteSpace(remotePending?.NumeroInterno))
            localNota.NumeroInterno = remotePending!.NumeroInterno;
        // With no cloud counterpart, branch numbering is cleared and the internal number is passed
        // through EnsureRemoteNumeroInternoAvailableAsync, whose result replaces it. With a cloud
        // counterpart, the branch fields are copied from the remote note instead.
        if (remotePending == null)
        {
            localNota.NumeroSucursal = null;
            localNota.SucursalCodigo = null;
            localNota.NumeroInterno = await EnsureRemoteNumeroInternoAvailableAsync(localNota.NumeroInterno,
                localNota.SucursalId, "NotaAfip", localNotaId, $"nota:{localNotaId}", cancellationToken).ConfigureAwait(false);
        }
        else
        {
            localNota.SucursalId = remotePending.SucursalId;
            localNota.NumeroSucursal = remotePending.NumeroSucursal;
            localNota.SucursalCodigo = remotePending.SucursalCodigo;
        }
        localNota.UpdatedUtc = DateTime.UtcNow;
        var remoteNotaId = await _onlineDb.SaveNotaAfipAsync(localNota, localNota.ComprobantesAsociados, items,
            cancellationToken).ConfigureAwait(false);
        // The stock key is built from the local note id, not the remote one.
        await EnsureRemoteNotaStockAppliedAsync(localNota, items, $"nota_stock_applied:{localNotaId}",
            cancellationToken).ConfigureAwait(false);
        var snapshot = await _mirrorDb.GetNotaSnapshotAsync(localNotaId, cancellationToken).ConfigureAwait(false);
        if (snapshot != null)
            await _onlineDb.SaveNotaSnapshotAsync(remoteNotaId, snapshot, cancellationToken).ConfigureAwait(false);
        // The mirror row is rewritten only when the number changed, compared trimmed and
        // case-insensitively. For example, "nc-1" and " NC-1" count as equal, so no update runs.
        if (!string.Equals(localNumeroInterno?.Trim(), localNota.NumeroInterno?.Trim(), StringComparison.OrdinalIgnoreCase))
            await _mirrorDb.ExecuteAsync(
                "UPDATE NotasAfip SET NumeroInterno = @NumeroInterno, UpdatedUtc = @UpdatedUtc WHERE Id = @Id",
                new { Id = localNotaId, NumeroInterno = localNota.NumeroInterno, UpdatedUtc = DateTime.UtcNow },
                cancellationToken, "SyncLocalPendingNotaForAfipRequestAsync").ConfigureAwait(false);
        AppLog.Info("CloudOffline", "SyncNotaPendiente",
            "Nota fiscal pendiente offline sincronizada con la base cloud antes del replay AFIP.", "OK",
            null, null, null, null, new Dictionary<string, string>
            {
                ["Alias"] = _tenantAlias,
                ["LocalVentaId"] = localVentaId.ToString(CultureInfo.InvariantCulture),
                ["RemoteVentaId"] = remoteVentaId.ToString(CultureInfo.InvariantCulture),
                ["LocalNotaId"] = localNotaId.ToString(CultureInfo.InvariantCulture),
                ["RemoteNotaId"] = remoteNotaId.ToString(CultureInfo.InvariantCulture),
                ["NumeroInterno"] = localNota.NumeroInterno,
                ["NumeroInternoLocalOriginal"] = localNumeroInterno,
                ["LocalNumeroSucursal"] = localNumeroSucursal?.ToString(CultureInfo.InvariantCulture),
                ["RemoteNumeroSucursal"] = localNota.NumeroSucursal?.ToString(CultureInfo.InvariantCulture),
                ["RemotePendienteExistia"] = remotePending != null ? "SI" : "NO"
            });
        return new SyncedNotaPendiente(remoteNotaId, localNota.NumeroInterno);
    }

    // Libera sólo reservas `cart_stock_reserved:<guid>` de este dispositivo cuyo proceso dueño finalizó.
    // `cart_stock_released:<guid>` marca una reserva ya liberada y evita reintentos.
    private async Task<bool?> TryReleaseAbandonedReservationAsync(AbandonedReceiptRow row, HashSet<string> live,
        DatabaseHelper remoteDb, CancellationToken cancellationToken)
    {
        // Null means this row is skipped for now and true means the release ran. In the mismatch
        // cases, ReportOnce's result is returned instead.
        var cartId = row.StateKey["cart_stock_reserved:".Length..];
        // The cart id must parse as a GUID in "N" format, which is 32 hex digits without hyphens.
        // Carts in the live set are never touched.
        if (!Guid.TryParseExact(cartId, "N", out _) || live.Contains(cartId)) return null;
        DatabaseHelper.CartStockReceipt? receipt;
        // Malformed JSON skips the row instead of failing the caller.
        try { receipt = JsonSerializer.Deserialize<DatabaseHelper.CartStockReceipt>(row.StateValue); }
        catch (JsonException) { return null; }
        var owner = receipt?.Owner;
        if (owner == null || owner.DeviceId != _deviceId || owner.TenantAlias != _tenantAlias ||
            owner.BranchId != _scopedSucursalId || !owner.ProcessHasEnded()) return null;
        // A usable receipt has a revision above 0 and below long.MaxValue and at least one target.
        // Every product key must be positive and every quantity non-negative.
        if (receipt == null || receipt.Revision <= 0 || receipt.Revision == long.MaxValue ||
            receipt.Targets == null || receipt.Targets.Count == 0 ||
            receipt.Targets.Any(p => p.Key <= 0 || p.Value < 0)) return null;
        // A cart that already has a document in the cloud keeps its reservation.
        if (await HasCartDocumentAsync(_onlineDb, cartId, cancellationToken)
            .ConfigureAwait(false))
            return null;
        // A cart_stock_released marker in the cloud state table means this cart was already
        // handled.
        if (await _onlineDb.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey=@Key",
            new { Key = "cart_stock_released:" + cartId }, cancellationToken,
            "TryReleaseAbandonedReservationAsync").ConfigureAwait(false) != 0)
            return null;
        // El mirror se lee antes de liberar la reserva en la nube.
        DatabaseHelper.CartStockReceipt? local = null;
        // If mirror access returns false, the cloud release is not attempted.
        if (!await UseMirrorAccessAsync(mirror =>
        {
            local = mirror.GetPersistedCartStockReceipt(cartId);
            return Task.FromResult(true);
        }, cancellationToken).ConfigureAwait(false)) return null;
        // A mirror receipt at long.MaxValue or with no targets counts as absent. In that case only
        // the cloud side is released.
        var hasLocalReservation = local is { Revision: not long.MaxValue, Targets: { Count: > 0 } };
        // Si el mirror ya tiene la reserva, debe coincidir exactamente.
        if (hasLocalReservation && (local!.Owner != owner || local.Revision <= 0 ||
            local.Revision != receipt.Revision || local.Targets.Count != receipt.Targets.Count ||
            receipt.Targets.Any(p => !local.Targets.TryGetValue(p.Key, out var q) || q != p.Value) ||
            local.Targets.Any(p => p.Key <= 0 || p.Value < 0)))
            return ReportOnce(cartId, "La reserva local no coincide con la de la nube.", receipt);
        // The device, tenant and branch are passed along with the receipt to the cloud release.
        var result = await remoteDb.ReleaseAbandonedCartReservationAsync(
            cartId, receipt, _deviceId, _tenantAlias, _scopedSucursalId,
            cancellationToken).ConfigureAwait(false);
        if (result == DatabaseHelper.CartReleaseResult.RequiresReview)
            return ReportOnce(cartId, "La reserva cambió en la nube y requiere revisión.", receipt);
        // Si el mirror tenía la reserva, se libera también allí.
        if (hasLocalReservation)
        {
            // The mirror release gets CancellationToken.None, so cancelling the caller does not
            // interrupt the local release once the cloud release has run. The outer token still
            // goes to UseMirrorAccessAsync.
            var localResult = await UseMirrorAccessAsync(
                mirror => mirror.ReleaseConfirmedCartStockAsync(
                    cartId, receipt, CancellationToken.None), cancellationToken)
                .ConfigureAwait(false);
            // A local RequiresReview is only reported here, and the method still returns true.
            if (localResult == DatabaseHelper.CartReleaseResult.RequiresReview)
                ReportOnce(cartId, "Se liberó la reserva en la nube; la reserva local " +
                    "requiere revisión.", receipt);
        }
        // Only a Released result is logged here. For example, targets {7: 2, 9: 3} log Productos 2
        // and Unidades 5.
        if (result == DatabaseHelper.CartReleaseResult.Released)
            AppLog.Advertencia("CloudOffline", "ReservaAbandonadaLiberada",
                "Se devolvió el stock de una reserva que dejó abierta un proceso cerrado de este equipo.", "LIBERADA",
                null, null, null, null, new Dictionary<string, string>
                {
                    ["Alias"] = _tenantAlias,
                    ["CartId"] = cartId,
                    ["Productos"] = receipt.Targets.Count.ToString(CultureInfo.InvariantCulture),
                    ["Unidades"] = receipt.Targets.Values.Sum().ToString(
                        CultureInfo.InvariantCulture)
                });
        // The method reaches true for any cloud result other than RequiresReview.
        return true;
    }
}
