/*
 * Lets an operator act on blocked commands in the local mirror's CloudOfflineOutbox, and queues
 * offline commands after a write operation finishes. ActOnBlockedCommandsAsync re-reads the
 * selected rows, checks that none changed since they were listed, and checks that every one
 * permits the requested action before it writes any decision. EnqueueCommandAsync does nothing
 * unless the service is enabled and the mirror is ready. Otherwise it ensures the schema exists,
 * picks an enqueue routine from the command kind, and then persists the mirror shadow and
 * refreshes the snapshot.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using sistemaStock.Helpers;
using sistemaStock.Models;
using static sistemaStock.Helpers.DatabaseHelper;

namespace sistemaStock.Services;

public sealed partial class CloudOfflineRuntimeService : BackgroundService
{
    /// <summary>
    /// Returns the sum of what CommitReviewedDecisionAsync reports for each row. Any check that
    /// fails throws before a single row is touched.
    /// </summary>
    private async Task<int> ActOnBlockedCommandsAsync(IDatabaseHelper mirror, string action, IReadOnlyList<CloudOfflineBlockedCommand> selected, CancellationToken token)
    {
        var rows = await mirror.QueryAsync<OfflineOutboxRow>("SELECT * FROM CloudOfflineOutbox WHERE Id IN @Ids ORDER BY Id", new { Ids = selected.Select(x => x.Id).ToArray() }, token).ConfigureAwait(false);
        // This is an optimistic-concurrency check. A row that is missing or no longer blocked, or
        // whose current DecisionToken differs from the listed one, rejects the whole selection. A
        // duplicate Id in the selection also fails, because the count no longer matches.
        if (rows.Count != selected.Count || rows.Any(row => row.Status != "blocked" || DecisionToken(row) != selected.Single(s => s.Id == row.Id).DecisionToken))
            throw new InvalidOperationException("Las operaciones cambiaron. Actualizá el listado antes de continuar.");
        // Every row is validated before any is acted on, so one disallowed row blocks the entire
        // batch. Any unknown action string maps to false.
        foreach (var row in rows)
        {
            var descriptor = await DescribeOperationAsync(mirror, row, token).ConfigureAwait(false);
            var allowed = action switch
            {
                "retry" => descriptor.PuedeReintentar,
                "dismiss" => descriptor.PuedeDescartar,
                "release" => descriptor.PuedeLiberarReserva,
                _ => false
            };
            if (!allowed)
                throw new InvalidOperationException("La selección contiene una operación que requiere revisión.");
        }
        var count = 0;
        foreach (var row in rows)
        {
            // For "release", the reservation is released before the decision is committed.
            if (action == "release")
                await ReleaseReservationAsync(mirror, row, token).ConfigureAwait(false);
            if (mirror is not DatabaseHelper conn) throw new InvalidOperationException("No se pudo confirmar el origen de la copia local.");
            // "retry" sends the row back to "pending". Both "dismiss" and "release" mark it
            // "dismissed".
            count += await CommitReviewedDecisionAsync(conn, new CloudOfflineBlockedCommand { Id = row.Id, DecisionToken = DecisionToken(row) }, action == "retry" ? "pending" : "dismissed", token).ConfigureAwait(false);
        }
        return count;
    }

    private async Task EnqueueCommandAsync(CloudOfflineCommandKind commandKind, CancellationToken cancellationToken, string methodName, object?[] args, object? result)
    {
        if (!_enabled || commandKind == CloudOfflineCommandKind.None || !IsMirrorReady)
        {
            return;
        }

        // The schema must exist before any Enqueue* routine writes to the mirror.
        await EnsureMirrorCloudOfflineSchemaAsync(cancellationToken).ConfigureAwait(false);

        switch (commandKind)
        {
            case CloudOfflineCommandKind.ClientUpsert:
                await EnqueueClientUpsertAsync(methodName, args, cancellationToken).ConfigureAwait(false);
                break;
            case CloudOfflineCommandKind.ProductUpsert:
                await EnqueueProductUpsertAsync(methodName, args, result, cancellationToken).ConfigureAwait(false);
                break;
            case CloudOfflineCommandKind.SaleCreate:
            case CloudOfflineCommandKind.PresupuestoCreate:
                // Sales and presupuestos are queued only when the call returned a positive long
                // id.
                if (result is long saleId && saleId > 0)
                {
                    // Inventory is reserved only when the last argument is the boolean true. For
                    // example, args {42, true} reserves and args {42} does not.
                    var reserveInventory = args is { Length: > 0 } && args[^1] is bool flag && flag;
                    await EnqueueSaleCreateAsync(saleId, commandKind == CloudOfflineCommandKind.PresupuestoCreate, cancellationToken, reserveInventory).ConfigureAwait(false);
                }
                break;
            case CloudOfflineCommandKind.RemitoCreate:
                if (result is long remitoId && remitoId > 0)
                {
                    await EnqueueRemitoCommandAsync(remitoId, false, methodName, args, cancellationToken).ConfigureAwait(false);
                }
                break;
            case CloudOfflineCommandKind.RemitoVoid:
                // The void is skipped only when the result is an explicit false. A non-bool or
                // null result still enqueues, provided args[0] converts to a positive id.
                if ((result is not bool voided || voided) && args is { Length: > 0 } && TryConvertToInt64(args[0], out var voidedRemitoId) && voidedRemitoId > 0)
                {
                    await EnqueueRemitoCommandAsync(voidedRemitoId, true, methodName, args, cancellationToken).ConfigureAwait(false);
                }
                break;
            case CloudOfflineCommandKind.CajaSessionOpen:
                if (result is long cajaSessionOpenId && cajaSessionOpenId > 0)
                {
                    await EnqueueCajaSessionOpenAsync(cajaSessionOpenId, cancellationToken).ConfigureAwait(false);
                }
                break;
            case CloudOfflineCommandKind.CajaSessionClose:
                if (args is { Length: > 0 } && TryConvertToInt64(args[0], out var cajaSessionCloseId) && cajaSessionCloseId > 0)
                {
                    await EnqueueCajaSessionCloseAsync(cajaSessionCloseId, cancellationToken).ConfigureAwait(false);
                }
                break;
            case CloudOfflineCommandKind.CajaMovementCreate:
                if (result is long movimientoId && movimientoId > 0)
                {
                    await EnqueueCajaMovementCreateAsync(movimientoId, cancellationToken).ConfigureAwait(false);
                }
                break;
            case CloudOfflineCommandKind.AfipRequestEnqueue:
                await EnqueueAfipRequestReplayAsync(args, cancellationToken).ConfigureAwait(false);
                break;
        }

        // Runs after every handled kind, including cases that queued nothing, so the shadow and
        // the status message stay current.
        await PersistMirrorShadowAsync(cancellationToken).ConfigureAwait(false);
        await RefreshSnapshotAsync("Operación guardada en copia local. Se sincronizará cuando vuelva la conexión.", cancellationToken).ConfigureAwait(false);
    }
}
