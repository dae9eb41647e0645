/*
 * Replays three kinds of offline outbox commands (client upsert, product upsert and sale creation)
 * against the cloud database, reading the current data from the local mirror. Each handler
 * deserializes the row's payload, loads the local entity, obtains its sync id and then works out
 * which cloud row it corresponds to: the stored id map first, then the cloud's OfflineSyncId
 * column, then handler-specific fallbacks. After writing to the cloud it stamps OfflineSyncId on
 * the cloud row and saves the local-to-remote mapping, so a retried row finds the earlier write
 * instead of inserting again. Problems are raised as InvalidOperationException and propagate to
 * the caller.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

public sealed partial class CloudOfflineRuntimeService : BackgroundService
{
    /// <summary>
    /// Resolves the cloud client in a fixed order: id map, cloud row stamped with the same sync id,
    /// the same numeric id (updates only), and finally the same normalized NroDoc. Each later step
    /// runs only while no positive id has been found.
    /// </summary>
    private async Task SyncClientUpsertAsync(OfflineOutboxRow row, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Deserialize<OfflineClientPayload>(row.PayloadJson, JsonOptions)
                      ?? throw new InvalidOperationException("Payload de cliente inválido.");
        // A non-positive local id makes the command return without error and without touching the
        // cloud.
        if (payload.LocalId <= 0) return;

        var local = await _mirrorDb.GetClienteByIdAsync(payload.LocalId, cancellationToken)
                       ?? throw new InvalidOperationException($"No existe el cliente local {payload.LocalId}.");
        // The sync id returned here is the value stamped into the cloud OfflineSyncId column and
        // stored in the id map below.
        var syncId = await EnsureLocalEntitySyncIdAsync("Clientes", payload.LocalId, row.EntitySyncId, cancellationToken);

        long? previousRemoteId = await GetMappedRemoteIdAsync("Cliente", payload.LocalId, cancellationToken);
        // A null, zero or negative mapping counts as unmapped and leaves remoteId at 0.
        var remoteId = previousRemoteId is > 0
            ? (int)previousRemoteId.Value
            : 0;
        if (remoteId <= 0)
        {
            // Catches a previous attempt that saved and stamped the cloud client but stopped
            // before SaveIdMapAsync ran.
            remoteId = await _onlineDb.ExecuteScalarAsync<int?>(
                "SELECT Id FROM Clientes WHERE OfflineSyncId = @SyncId LIMIT 1",
                new { SyncId = syncId },
                cancellationToken: cancellationToken).ConfigureAwait(false) ?? 0;
        }
        // Only for updates: if the cloud has a client whose id equals the local id, for example
        // both 57, that row is taken as the same client.
        if (remoteId <= 0 && payload.IsUpdate && payload.LocalId > 0)
        {
            if (await RemoteClienteExistsAsync(payload.LocalId, cancellationToken))
                remoteId = payload.LocalId;
        }
        if (remoteId <= 0)
        {
            // Sin vínculo previo: buscamos en la nube un cliente con el mismo NroDoc.
            var nroDoc = NormalizeDocumentoCliente(local.NroDoc);
            // A blank document skips this match, so the client ends up inserted as new.
            if (!string.IsNullOrWhiteSpace(nroDoc))
            {
                var cloudCliente = await _onlineDb.GetClientePorNroDocAsync(nroDoc, cancellationToken).ConfigureAwait(false);
                if (cloudCliente?.Id > 0)
                    remoteId = cloudCliente.Id;
            }
        }

        // The candidate id is confirmed against the cloud; a mapped id whose cloud row no longer
        // exists gives false and the client is inserted again.
        var existsRemote = remoteId > 0 && await _onlineDb.GetClienteByIdAsync(remoteId, cancellationToken).ConfigureAwait(false) != null;
        if (existsRemote && payload.IsUpdate)
        {
            var remoteState = await GetRemoteEntitySyncStateAsync("Clientes", remoteId, cancellationToken);
            // Only updates are checked for conflicts; a create that matched an existing cloud
            // client is saved over it without this check.
            if (HasRemoteUpdateConflict(remoteState, syncId, row.CreatedAtUtc))
            {
                throw new InvalidOperationException(
                    $"Conflicto de actualización: el cliente local {payload.LocalId} fue modificado en nube después de que esta PC quedó offline.");
            }
        }

        // Kept before it is cleared so the log below can show the local and remote correlatives
        // side by side.
        var localNumeroSucursal = local.NumeroSucursal;
        // The local object is reused as the cloud record: the remote id for an update, 0 for an
        // insert.
        local.Id = existsRemote ? remoteId : 0;
        // Al crear en nube, el correlativo de sucursal lo asigna el remoto.
        if (!existsRemote)
        {
            local.NumeroSucursal = null;
            local.SucursalCodigo = null;
        }

        await _onlineDb.SaveClienteAsync(local, existsRemote, cancellationToken).ConfigureAwait(false);
        // Read back from local.Id, which the code relies on SaveClienteAsync to fill in after an
        // insert.
        remoteId = local.Id;

        // Stamping the sync id lets the OfflineSyncId lookup above find this row if a later step
        // fails and the command is retried.
        await _onlineDb.ExecuteAsync(
            "UPDATE Clientes SET OfflineSyncId = @SyncId, UpdatedAtUtc = @UpdatedAtUtc WHERE Id = @Id",
            new
            {
                Id = remoteId,
                SyncId = syncId,
                UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow)
            },
            cancellationToken).ConfigureAwait(false);
        // Saved last, so a failure before this point is recovered through the OfflineSyncId stamp
        // rather than the map.
        await SaveIdMapAsync("Cliente", payload.LocalId, syncId, remoteId, cancellationToken);
        // Logged only for newly created clients that carried a positive local correlative.
        if (!existsRemote && localNumeroSucursal.GetValueOrDefault() > 0)
        {
            AppLog.Info(
                "CloudOffline",
                "SyncClientUpsert",
                "Cliente offline creado en nube con correlativo remoto reservado.",
                extra: new Dictionary<string, string?>
                {
                    ["Alias"] = _tenantAlias,
                    ["LocalClienteId"] = payload.LocalId.ToString(CultureInfo.InvariantCulture),
                    ["RemoteClienteId"] = remoteId.ToString(CultureInfo.InvariantCulture),
                    ["LocalNumeroSucursal"] = localNumeroSucursal?.ToString(CultureInfo.InvariantCulture),
                    ["RemoteNumeroSucursal"] = local.NumeroSucursal?.ToString(CultureInfo.InvariantCulture)
                });
        }
    }

    /// <summary>
    /// Publishes a local product to the cloud, updating an existing cloud row or inserting a new
    /// one. It can also adopt the identity of a cloud product, keeping an adoption record that lets
    /// a retry after a crash continue the same adoption instead of searching again.
    /// </summary>
    private async Task SyncProductUpsertAsync(OfflineOutboxRow row, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Deserialize<OfflineProductPayload>(row.PayloadJson, JsonOptions)
                      ?? throw new InvalidOperationException("Payload de producto inválido.");
        if (payload.LocalId <= 0) return;

        var local = await _mirrorDb.GetProductoPorIdAsync(payload.LocalId, cancellationToken)
                       ?? throw new InvalidOperationException($"No existe el producto local {payload.LocalId}.");
        var syncId = await EnsureLocalEntitySyncIdAsync("Productos", payload.LocalId, row.EntitySyncId, cancellationToken);

        // Only variants need their parent's cloud id; every other role leaves it null.
        var role = await GetLocalProductRoleAsync(local, cancellationToken);
        var cloudParentId = role == OfflineProductRole.Variant
            ? await ResolveCloudParentIdAsync(local, cancellationToken)
            : (int?)null;

        // The origin decides below whether an adoption record may be reused and whether a cloud
        // row may be adopted.
        var origin = await GetProductOriginAsync(syncId, cancellationToken);

        // ¿Ya está mapeado a una fila de la nube?
        var previousRemoteId = await GetMappedRemoteIdAsync("Producto", payload.LocalId, cancellationToken);
        var remoteId = previousRemoteId is > 0
            ? (int)previousRemoteId.Value
            : 0;

        // La identidad que el local mandó. Se conserva para reconocerse en el registro de adopción.
        var ownSyncId = syncId;

        // Un reintento continúa la adopción ya registrada para este producto en lugar de volver a buscar
        // contrapartida. Con un movimiento de stock pendiente el registro no se reutiliza.
        string? adoptedSyncId = null;
        // When set, the record supplies the adopted sync id, the remote id and the fingerprints
        // from an earlier attempt.
        ProductAdoptionRecord? adoption = null;
        // A null or zero delta means no stock movement; with a movement, adoption records are
        // neither reused nor written.
        var hasStockDelta = payload.StockDelta.HasValue && payload.StockDelta != 0m;
        if (remoteId <= 0)
        {
            // A record is reused only for an update of a product that came from the cloud and has
            // no pending stock movement.
            adoption = payload.IsUpdate && origin == OfflineProductOrigin.FromCloud && !hasStockDelta
                ? await ReadReusableAdoptionAsync(payload.LocalId, ownSyncId, cancellationToken).ConfigureAwait(false)
                : null;
            if (adoption != null)
            {
                adoptedSyncId = adoption.Adopted;
                remoteId = adoption.RemoteId;
                // Si un cierre abrupto dejó la identidad adoptada en otra fila del espejo, se libera.
                await EnsureAdoptedSyncIdIsFreeInMirrorAsync(payload.LocalId, adoptedSyncId, duringReplay: true, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Without a reusable record, the usual resolution runs; PreEdit from the payload
                // is passed along to it.
                remoteId = await ResolveCloudProductAsync(local, syncId, origin, role, cloudParentId, cancellationToken, payload.PreEdit);
            }

            // Actualización de un producto descargado de la nube que no pudo enlazarse: se busca una fila
            // de la nube para adoptar.
            if (adoption == null && remoteId <= 0 && payload.IsUpdate && origin == OfflineProductOrigin.FromCloud)
            {
                // Runs only when nothing matched; the name is not required to match, and the
                // product's own sync id is passed as one the cloud does not know.
                adoptedSyncId = await FindCloudSyncIdToAdoptAsync(
                    local, role, cloudParentId, cancellationToken,
                    ownSyncIdUnknownToCloud: ownSyncId, requireSameName: false, preEdit: payload.PreEdit).ConfigureAwait(false);
                if (adoptedSyncId is not null)
                {
                    await EnsureAdoptedSyncIdIsFreeInMirrorAsync(payload.LocalId, adoptedSyncId, duringReplay: true, cancellationToken).ConfigureAwait(false);
                    // local.Id becomes the remote id candidate; the existence check below confirms
                    // or rejects it against the cloud.
                    remoteId = local.Id;
                }
            }
        }

        // Every candidate is checked against the cloud; a missing row turns the save into an
        // insert.
        var existsRemote = remoteId > 0
                           && await _onlineDb.GetProductoPorIdAsync(remoteId, cancellationToken).ConfigureAwait(false) != null;

        // Sin fila remota no hay nada que adoptar.
        if (!existsRemote)
        {
            // Both are cleared so no adoption record is saved or committed for a product that will
            // be inserted fresh.
            adoptedSyncId = null;
            adoption = null;
        }

        // Huella del contenido del producto en la nube antes de sobrescribirlo.
        string? remoteFingerprintBefore = null;

        // Reintento tras caída: si la fila adoptada ya la escribió este mismo producto, no se trata como
        // conflicto.
        var skipAdoptedSave = false;
        if (existsRemote && payload.IsUpdate)
        {
            if (adoptedSyncId is not null && !hasStockDelta)
            {
                // The fingerprint is required here; if the cloud row cannot be read the command
                // fails before anything is written.
                remoteFingerprintBefore = await ReadCatalogueFingerprintAsync(remoteId, cancellationToken).ConfigureAwait(false)
                                          ?? throw new InvalidOperationException(
                                              $"No se pudo leer el producto {remoteId} de la nube.");
                // True when the stored record shows the cloud row's current content was written by
                // this same product in an earlier attempt, so the conflict check is skipped.
                skipAdoptedSave = adoption is not null && JudgeRetryAfterOwnSave(payload.LocalId, adoption, remoteFingerprintBefore);
            }

            if (!skipAdoptedSave)
            {
                var remoteState = await GetRemoteEntitySyncStateAsync("Productos", remoteId, cancellationToken);
                // The conflict check uses the product's own sync id, not the adopted one.
                if (HasRemoteUpdateConflict(remoteState, ownSyncId, row.CreatedAtUtc))
                {
                    throw new InvalidOperationException(
                        $"Conflicto de actualización: el producto local {payload.LocalId} fue modificado en nube después de que esta PC quedó offline.");
                }
            }
        }

        // Al adoptar, el producto se guarda con la identidad de la nube; las variantes apuntan al padre de la nube.
        if (adoptedSyncId is not null) syncId = adoptedSyncId;
        // Variants are saved pointing at the parent's cloud id rather than the local parent id.
        if (cloudParentId.HasValue)
            local.PadreID = cloudParentId.Value;

        // El registro de adopción queda persistido antes de sobrescribir nada del producto cloud.
        if (adoptedSyncId is not null && !hasStockDelta)
        {
            // A reused record keeps its original Pre fingerprint and Written list; only a new
            // record takes the fingerprint read above.
            adoption = new ProductAdoptionRecord(adoptedSyncId, ownSyncId, remoteId,
                Pre: adoption?.Pre ?? remoteFingerprintBefore,
                Written: adoption?.Written ?? new List<string>());
            // Persisted before the cloud row is overwritten, so an interrupted save leaves a
            // record for the retry to resume from.
            await SaveAdoptionRecordAsync(payload.LocalId, adoption, cancellationToken).ConfigureAwait(false);
        }

        string? savedFingerprint;
        if (existsRemote)
        {
            // Se conserva el stock de la nube; el movimiento pendiente se aplica abajo por delta.
            var remoteStock = await _onlineDb.GetStockAsync(remoteId, cancellationToken).ConfigureAwait(false);
            // The cloud quantity is written back unchanged; the local quantity never overwrites
            // cloud stock for an existing row.
            local.Cantidad = remoteStock;
            local.Id = remoteId;
            // The returned id replaces remoteId and is what the id map records.
            remoteId = await _onlineDb.SaveProductoWithSyncIdAsync(local, true, syncId, role == OfflineProductRole.FamilyParent, cancellationToken).ConfigureAwait(false);
            if (adoption != null)
            {
                // Huella de la fila tal como quedó publicada.
                savedFingerprint = await ReadCatalogueFingerprintAsync(remoteId, cancellationToken).ConfigureAwait(false);
                if (savedFingerprint is not null)
                {
                    // Adds the published fingerprint to Written so that a retry can recognise this
                    // write as its own.
                    adoption = adoption with { Written = WithFingerprint(adoption.Written, savedFingerprint) };
                    await SaveAdoptionRecordAsync(payload.LocalId, adoption, cancellationToken).ConfigureAwait(false);
                }
            }
            // The movement is sent as a delta: a delta of -3 passes -3 to UpdateStockAsync instead
            // of replacing the cloud quantity.
            if (payload.StockDelta.HasValue && payload.StockDelta.Value != 0)
            {
                await _onlineDb.UpdateStockAsync(remoteId, payload.StockDelta.Value, cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            // Producto nuevo en la nube: se suma el stock reservado por carritos, ventas y remitos offline
            // todavía pendientes.
            var syncStateRows = await _mirrorDb.QueryAsync<string>(
                "SELECT StateValue FROM CloudOfflineSyncState\r\n                      WHERE StateKey IN (\r\n                        SELECT 'cart_stock_reserved:' || EntitySyncId FROM CloudOfflineOutbox\r\n                        WHERE Status IN ('pending','failed','blocked')\r\n                          AND CommandType IN ('CART_STOCK_TARGETS','SALE_CREATE','REMITO_CREATE'))",
                null, cancellationToken).ConfigureAwait(false);
            // Each receipt of a pending, failed or blocked cart, sale or remito command
            // contributes its target for this product, or 0 if it has none. A receipt that
            // deserializes to null aborts the command. For example, local quantity 5 and receipts
            // targeting 2 and 1 give 8 before AjustarAPeso.
            var reservedStock = syncStateRows.Sum(stateJson =>
                (JsonSerializer.Deserialize<DatabaseHelper.CartStockReceipt>(stateJson)
                    ?? throw new InvalidOperationException("No se pudo verificar el stock reservado del producto nuevo."))
                .Targets.GetValueOrDefault(payload.LocalId));
            local.Cantidad = PesoHelper.AjustarAPeso(local.Cantidad + reservedStock);
            // Id and branch correlative are cleared so the cloud assigns them on insert.
            local.Id = 0;
            local.NumeroSucursal = null;
            local.SucursalCodigo = null;
            remoteId = await _onlineDb.SaveProductoWithSyncIdAsync(local, false, syncId, role == OfflineProductRole.FamilyParent, cancellationToken).ConfigureAwait(false);
        }
        // A non-positive id from either save path stops the command before the id map or the
        // mirror are changed.
        if (remoteId <= 0)
            throw new InvalidOperationException($"No se pudo sincronizar el producto local {payload.LocalId} con la nube.");

        // Only after the cloud write succeeded does the mirror take the adopted identity, so a
        // failed save leaves the mirror unchanged.
        if (adoptedSyncId is not null)
        {
            // Recién con la nube ya escrita, el espejo local toma la identidad adoptada.
            await CommitAdoptedSyncIdLocallyAsync(payload.LocalId, ownSyncId, adoptedSyncId, cancellationToken).ConfigureAwait(false);
        }

        // With an adoption, the map stores the adopted sync id, not the product's original one.
        await SaveIdMapAsync("Producto", payload.LocalId, syncId, remoteId, cancellationToken);
        if (adoptedSyncId is not null)
        {
            // Deleted last, so any failure earlier leaves the record in place for the next
            // attempt.
            await DeleteAdoptionRecordAsync(payload.LocalId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Creates a sale in the cloud from the mirror, or finishes one that a previous attempt left
    /// partly written. The marker key passed on every path ensures stock is discounted at most once
    /// across retries.
    /// </summary>
    private async Task SyncSaleCreateAsync(OfflineOutboxRow row, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Deserialize<OfflineSalePayload>(row.PayloadJson, JsonOptions)
                      ?? throw new InvalidOperationException("Payload de venta inválido.");
        var sale = await GetLocalVentaAsync(payload.LocalSaleId, cancellationToken);
        // With no local sale the command can only succeed if the cloud already holds it; otherwise
        // it fails with an orphan error.
        if (sale == null)
        {
            // Si la nube ya tiene la venta, se da por sincronizada sin tocar el stock.
            var reconciledRemoteOwnerId = await TryResolveRemoteVentaIdWithoutLocalAsync(payload.LocalSaleId, row.EntitySyncId, cancellationToken);
            if (reconciledRemoteOwnerId is > 0)
                return;

            throw new InvalidOperationException(
                $"No existe la venta local {payload.LocalSaleId}. La operación offline quedó huérfana y ya no puede reconstruirse automáticamente.");
        }

        var items = await GetLocalVentaItemsAsync(payload.LocalSaleId, cancellationToken);
        // The command fails instead of creating a cloud sale without items.
        if (items.Count == 0)
            throw new InvalidOperationException("La venta offline todavía no tiene items persistidos.");

        // Item product ids must point at cloud products before any item insert or stock update
        // below.
        await RemapVentaItemsToRemoteProductIdsAsync(items, cancellationToken).ConfigureAwait(false);

        var syncId = await EnsureLocalEntitySyncIdAsync("Ventas", payload.LocalSaleId, row.EntitySyncId, cancellationToken);
        // One marker per sale sync id, shared by the mapped, repair and new-sale paths.
        var stockMarkerKey = "sale_stock_applied:" + syncId;

        var remoteSaleIdFound = await GetMappedRemoteIdAsync("Venta", payload.LocalSaleId, cancellationToken);
        // An already mapped sale is not inserted again; it only gets its OfflineSyncId ensured
        // and, where applicable, its stock applied.
        if (remoteSaleIdFound is > 0)
        {
            // Venta ya mapeada: se asegura su identidad remota y que el stock quede aplicado una sola vez.
            await EnsureRemoteOfflineSyncIdAsync("Ventas", remoteSaleIdFound.Value, syncId, cancellationToken);
            // Budgets and sales flagged SkipStock never change cloud stock on any path.
            if (!payload.IsBudget && !payload.SkipStock)
            {
                await EnsureRemoteSaleStockAppliedAsync(items, stockMarkerKey, cancellationToken).ConfigureAwait(false);
            }
            return;
        }

        // A cloud sale stamped with this sync id but absent from the map means an earlier attempt
        // stopped partway; it is repaired and then mapped.
        var remoteBySyncId = await _onlineDb.ExecuteScalarAsync<long?>(
            "SELECT Id FROM Ventas WHERE OfflineSyncId = @SyncId LIMIT 1",
            new { SyncId = syncId },
            cancellationToken: cancellationToken).ConfigureAwait(false) ?? 0;
        if (remoteBySyncId > 0)
        {
            // La venta ya llegó a la nube en un intento anterior: se completa lo que haya quedado pendiente.
            await RepararVentaRemotaIncompletaAsync(remoteBySyncId, payload, sale, items, syncId, stockMarkerKey, cancellationToken).ConfigureAwait(false);
            await SaveIdMapAsync("Venta", payload.LocalSaleId, syncId, remoteBySyncId, cancellationToken);
            return;
        }

        // The client and cash session are settled before the insert because their ids are written
        // into the cloud sale.
        await NormalizeOfflineSaleClientAsync(sale, cancellationToken);

        // La caja de la venta se sincroniza antes, para imputar la venta a su sesión original.
        if (sale.CajaSesionId is > 0)
            sale.CajaSesionId = await EnsureCajaSesionSyncedAsync(sale.CajaSesionId.Value, cancellationToken);

        // El número interno se verifica contra la nube antes de insertar.
        var localNumeroInterno = sale.NumeroInterno;
        // The original number is kept in localNumeroInterno so the mirror can be updated below if
        // the cloud number differs.
        sale.NumeroInterno = await EnsureRemoteNumeroInternoAvailableAsync(
            sale.NumeroInterno, sale.SucursalId, "Venta", payload.LocalSaleId, syncId, cancellationToken).ConfigureAwait(false);

        // Counts duplicate-number retries; the filter allows three, so a fourth duplicate
        // propagates.
        var ticketAttempts = 0;
        long remoteSaleId;
        while (true)
        {
            try
            {
                // The insert can also change the number through onNumeroInternoChanged. MonedaId
                // defaults to "PES" when null and a non-positive ListaPrecioId is sent as 1.
                remoteSaleId = await _onlineDb.InsertVentaConDatosFiscalesAsync(
                    sale.MetodoPago,
                    sale.Descuento,
                    sale.TotalFinal,
                    sale.NumeroInterno,
                    sale.FormatoTicket,
                    sale.TipoComprobanteAfip,
                    sale.PuntoVentaAfip,
                    sale.NumeroComprobanteAfip,
                    sale.Cae,
                    sale.CaeVencimiento,
                    sale.TipoDocReceptor,
                    sale.NroDocReceptor,
                    sale.RazonSocialReceptor,
                    sale.CondicionIvaReceptor,
                    sale.DomicilioReceptor,
                    sale.TotalNetoGravado,
                    sale.TotalIva,
                    sale.MonedaId ?? "PES",
                    sale.MonedaCotizacion,
                    sale.MontoPagado,
                    sale.Vuelto,
                    sale.SaldoFavor,
                    sale.EmisorRazonSocial,
                    sale.EmisorDomicilio,
                    sale.EmisorCondicionIva,
                    sale.EmisorBusinessName,
                    sale.EmisorBusinessAddress,
                    sale.EmisorIngresosBrutos,
                    sale.EmisorProvincia,
                    sale.EmisorCuit,
                    sale.EmisorInicioActividades,
                    sale.VendedorId,
                    cancellationToken,
                    sale.ListaPrecioId <= 0 ? 1 : sale.ListaPrecioId,
                    payload.IsBudget,
                    sale.ClienteId,
                    sale.CajaSesionId,
                    offlineSyncId: syncId,
                    onNumeroInternoChanged: n => sale.NumeroInterno = n).ConfigureAwait(false);
                break;
            }
            catch (Exception ex) when (IsDuplicateNumeroInternoException(ex) && ticketAttempts < 3)
            {
                // Kept only so the warning can show both the duplicated and the newly reserved
                // number.
                var numeroDuplicado = sale.NumeroInterno;
                sale.NumeroInterno = await _onlineDb.GetNextNumeroInternoAsync(
                    cancellationToken,
                    sale.SucursalId).ConfigureAwait(false);
                ticketAttempts++;
                AppLog.Advertencia(
                    "CloudOffline",
                    "SyncSaleNumeroInternoDuplicado",
                    "El número interno de una venta offline ya existía en nube; se reservó otro antes de reintentar.",
                    resultado: "RECUPERADO",
                    extra: new Dictionary<string, string?>
                    {
                        ["Alias"] = _tenantAlias,
                        ["LocalVentaId"] = payload.LocalSaleId.ToString(CultureInfo.InvariantCulture),
                        ["SyncId"] = syncId,
                        ["NumeroInternoDuplicado"] = numeroDuplicado,
                        ["NumeroInternoNuevo"] = sale.NumeroInterno,
                        ["Intento"] = ticketAttempts.ToString(CultureInfo.InvariantCulture)
                    });
            }
        }

        // The items are sent after the sale row exists, through an idempotent batch call.
        await _onlineDb.EnsureVentaItemsBatchIdempotentAsync(
            remoteSaleId,
            items.Select(ToVentaItemInsertRequest).ToList(),
            cancellationToken).ConfigureAwait(false);

        // Stock is applied after the items are in place, guarded by the same marker key as the
        // other paths.
        if (!payload.IsBudget && !payload.SkipStock)
        {
            await EnsureRemoteSaleStockAppliedAsync(
                items,
                stockMarkerKey,
                cancellationToken).ConfigureAwait(false);
        }

        // Se conserva la fecha y hora original de la venta.
        await _onlineDb.ExecuteAsync(
            @"UPDATE Ventas
                  SET FechaHora = @FechaHora,
                      OfflineSyncId = @SyncId,
                      UpdatedAtUtc = @UpdatedAtUtc,
                      ClienteId = @ClienteId,
                      CajaSesionId = @CajaSesionId
                  WHERE Id = @Id",
            new
            {
                FechaHora = NormalizeMirrorUtcClock(sale.FechaHora),
                Id = remoteSaleId,
                SyncId = syncId,
                UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow),
                ClienteId = NormalizeClienteId(sale.ClienteId),
                sale.CajaSesionId
            },
            cancellationToken).ConfigureAwait(false);
        // The map is saved only after items, stock and the final UPDATE; a failure before it is
        // handled on retry by the OfflineSyncId repair path.
        await SaveIdMapAsync("Venta", payload.LocalSaleId, syncId, remoteSaleId, cancellationToken);
        // Compared trimmed and case-insensitively; the mirror is written only when the cloud
        // number really differs, for example 00012 replaced by 00013.
        if (!string.Equals(localNumeroInterno?.Trim(), sale.NumeroInterno?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            await _mirrorDb.ExecuteAsync(
                "UPDATE Ventas SET NumeroInterno = @NumeroInterno, UpdatedAtUtc = @UpdatedAtUtc WHERE Id = @Id",
                new
                {
                    Id = payload.LocalSaleId,
                    sale.NumeroInterno,
                    UpdatedAtUtc = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow)
                },
                cancellationToken).ConfigureAwait(false);
        }
        // The log records both the original local number and the final cloud number, with the sale
        // time in round-trip format.
        AppLog.Info(
            "CloudOffline",
            "SyncSaleCreate",
            "Venta offline sincronizada con la base cloud.",
            extra: new Dictionary<string, string?>
            {
                ["Alias"] = _tenantAlias,
                ["LocalVentaId"] = payload.LocalSaleId.ToString(CultureInfo.InvariantCulture),
                ["RemoteVentaId"] = remoteSaleId.ToString(CultureInfo.InvariantCulture),
                ["NumeroInterno"] = sale.NumeroInterno,
                ["NumeroInternoLocalOriginal"] = localNumeroInterno,
                ["SyncId"] = syncId,
                ["FechaHoraUtc"] = NormalizeMirrorUtcClock(sale.FechaHora).ToString("O", CultureInfo.InvariantCulture)
            });
    }
}
