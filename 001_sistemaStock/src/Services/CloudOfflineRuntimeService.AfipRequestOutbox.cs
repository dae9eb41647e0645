/*
 * Supports the offline-sync background service in two ways: it looks up product names for a
 * reservation tally, and it replays an offline AFIP request outbox row against the cloud database.
 * The drain path deserializes the payload, resolves the remote sale, syncs any pending local note,
 * and rewrites the request's local ids to remote ids. It then enqueues the request in the cloud
 * and clears the mirror's pending rows. Any failure before the cloud enqueue throws, so the local
 * pending rows stay in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

public sealed partial class CloudOfflineRuntimeService : BackgroundService
{
    /// <summary>
    /// Names come only from the first sample's targets, capped at three ids, so the result can be a
    /// partial lookup.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, string>> ReadOldReservationProductNamesAsync(OldReservationTally tally, CancellationToken cancellationToken)
    {
        var sample = tally.Samples.FirstOrDefault();

        // Sorting before Take keeps the chosen ids stable; targets {9, 2, 5, 7} yield [2, 5, 7].
        var ids = sample?.Targets.Keys
            .OrderBy(id => id)
            .Take(3)
            .ToArray();

        // A null sample or an empty target set skips the query and returns an empty map.
        if (ids == null || ids.Length == 0)
            return new Dictionary<int, string>();

        try
        {
            var rows = await _onlineDb.QueryAsync<ProductNameRow>(
                "SELECT Id, Articulo FROM Productos WHERE Id IN @Ids",
                new { Ids = ids },
                cancellationToken,
                "ReadOldReservationProductNamesAsync").ConfigureAwait(false);

            // Products with a blank name are dropped, and duplicate Id rows keep the first name.
            // Ids with no usable row are simply absent from the map.
            return rows
                .Where(r => !string.IsNullOrWhiteSpace(r.Articulo))
                .GroupBy(r => r.Id)
                .ToDictionary(g => g.Key, g => g.First().Articulo);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
            // Lookup failures yield an empty map, but cancellation of the caller's token is
            // rethrown by the filter above.
            return new Dictionary<int, string>();
        }
    }
    private async Task DrainAfipRequestEnqueueOutboxAsync(OfflineOutboxRow row, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Deserialize<OfflineAfipRequestPayload>(row.PayloadJson, JsonOptions)
                      ?? throw new InvalidOperationException("Payload AFIP offline inválido.");

        var remoteVentaId = await ResolveRemoteVentaIdAsync(payload.LocalVentaId, row.EntitySyncId, cancellationToken);

        var syncedNota = await SyncLocalPendingNotaForAfipRequestAsync(payload.LocalVentaId, remoteVentaId, payload.Request, cancellationToken);

        // The `with` copy swaps the local sale id for the remote one and leaves the deserialized
        // payload unchanged.
        var request = payload.Request with { VentaId = remoteVentaId };

        // A null, zero or negative client id skips remapping entirely.
        if (request.ClienteIdCuentaCorriente is > 0)
        {
            await EnsureClientSyncedAsync(request.ClienteIdCuentaCorriente.Value, cancellationToken).ConfigureAwait(false);
            var mappedClientId = await GetMappedRemoteIdAsync("Cliente", request.ClienteIdCuentaCorriente.Value, cancellationToken).ConfigureAwait(false);
            // A missing or non-positive mapped id aborts the drain before anything is enqueued.
            if (!mappedClientId.HasValue || mappedClientId.Value <= 0)
                throw new InvalidOperationException($"No se pudo resolver el cliente remoto {request.ClienteIdCuentaCorriente.Value} para aplicar el crédito de la nota.");
            request = request with { ClienteIdCuentaCorriente = (int)mappedClientId.Value };
        }

        // The synced note's internal number is trimmed and overrides the one in the request; with
        // no synced note, the request's value is kept.
        if (!string.IsNullOrWhiteSpace(syncedNota?.NumeroInterno))
        {
            request = request with
            {
                NotaNumeroInterno = syncedNota.NumeroInterno.Trim()
            };
        }

        await _onlineDb.EnqueueAfipRequestAsync(remoteVentaId, request, cancellationToken).ConfigureAwait(false);

        if (_mirrorDb != null)
        {
            // This runs only after the cloud enqueue succeeded, removing this local sale's pending
            // rows in states 0, 1 and 3.
            await _mirrorDb.ExecuteAsync(@"DELETE FROM AfipPendientes
                      WHERE VentaId = @LocalVentaId
                        AND Estado IN (0, 1, 3)", new { LocalVentaId = payload.LocalVentaId }, cancellationToken, "SyncAfipRequestEnqueueAsync")
                .ConfigureAwait(false);
        }
        // RemoteNotaId is logged as null when no note was synced.
        AppLog.Info("CloudOffline", "SyncAfipRequestEnqueue", "Solicitud AFIP offline encolada en la base cloud.", "OK", null, null, null, null,
            new Dictionary<string, string>
            {
                ["Alias"] = _tenantAlias,
                ["LocalVentaId"] = payload.LocalVentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["RemoteVentaId"] = remoteVentaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["RemoteNotaId"] = syncedNota?.RemoteNotaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["NotaNumeroInterno"] = request.NotaNumeroInterno
            });
    }

}
