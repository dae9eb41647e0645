/*
 * Records intercepted product saves as PRODUCT_UPSERT rows in a local outbox and checks queued
 * outbox rows against the local mirror database. The enqueue path resolves the product's local id
 * and sync id, decides whether it may be created remotely, whether it carries an initial stock and
 * whether it is known to be offline-created, and then writes one outbox row.
 * ReadBlockedStockProductIdsAsync gathers the product ids, plus their parents, touched by blocked
 * stock-affecting rows. HasValidOperationSourceAsync confirms that a row's source record still
 * exists under the same sync id and, for sales and remitos, that its items are usable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Services
{
    public sealed partial class CloudOfflineRuntimeService : BackgroundService
    {
        /// <summary>
        /// Reads the intercepted call's arguments and result; returns without queueing when the
        /// first argument is not a Producto.
        /// </summary>
        private async Task EnqueueProductUpsertCoreAsync(string methodName, object?[]? args, object? result, CancellationToken cancellationToken)
        {
            if (args == null || args.Length == 0 || args[0] is not Producto producto) return;

            // A positive integer result wins over the model's Id, so a result of 42 gives 42,
            // while a result of 0 or a non-int result falls back to producto.Id.
            var localId = result is int resultId && resultId > 0 ? resultId : producto.Id;
            // Products without a positive local id are never queued.
            if (localId <= 0) return;

            bool createIfMissing;
            decimal? initialStock = null;
            // SaveProductoConStockAsync passes stock in args[1] and the create flag in args[2];
            // every other method passes the flag in args[1].
            if (string.Equals(methodName, "SaveProductoConStockAsync", StringComparison.Ordinal))
            {
                var stock = args.Length > 1 && TryConvertToDecimal(args[1], out var parsedStock) ? parsedStock : 0m;
                createIfMissing = args.Length > 2 && args[2] is bool flag && flag;
                // Initial stock is only carried when creation is allowed and the parsed stock is
                // nonzero; an unparsable stock becomes 0 and so carries nothing.
                if (createIfMissing && stock != 0m) initialStock = stock;
            }
            else
            {
                createIfMissing = args.Length > 1 && args[1] is bool flag && flag;
            }

            var productId = await EnsureLocalEntitySyncIdAsync("Productos", localId, null, cancellationToken);

            // Without creation rights the product counts as offline-created (true); otherwise its
            // origin maps CreatedOffline to true, Unknown to null and any other origin to false.
            bool? createdOffline = createIfMissing
                ? await GetProductOriginAsync(productId, cancellationToken) switch
                {
                    OfflineProductOrigin.CreatedOffline => true,
                    OfflineProductOrigin.Unknown => (bool?)null,
                    _ => false
                }
                : true;
            // A pre-edit snapshot is only resolved when the product is known not to be
            // offline-created.
            var preEdit = createdOffline == false ? await ResolvePreEditAsync(productId, localId, args, cancellationToken).ConfigureAwait(false) : null;

            // Saves without stock share one key per product, while each save with initial stock
            // gets a unique key that no other row shares.
            var dedupeKey = initialStock.HasValue
                ? $"PRODUCT_UPSERT:{productId}:{Guid.NewGuid():N}"
                : $"PRODUCT_UPSERT:{productId}";
            await InsertOutboxAsync(NormalizeCommandType("PRODUCT_UPSERT"), productId,
                new OfflineProductPayload(localId, createIfMissing, initialStock, createdOffline, preEdit),
                _scopedSucursalId, TryGetCurrentUserId(), dedupeKey, cancellationToken);
        }

        /// <summary>
        /// Returns null instead of a set when any blocked row cannot be mapped to product ids.
        /// </summary>
        private static async Task<HashSet<int>> ReadBlockedStockProductIdsAsync(IDatabaseHelper mirror, CancellationToken cancellationToken)
        {
            var rows = await mirror.QueryAsync<(string CommandType, string PayloadJson)>(
                "SELECT CommandType, PayloadJson FROM CloudOfflineOutbox WHERE COALESCE(Status, '') = 'blocked' AND CommandType IN ('SALE_CREATE','REMITO_CREATE','REMITO_VOID','PRODUCT_UPSERT','CART_STOCK_TARGETS')",
                cancellationToken: cancellationToken).ConfigureAwait(false);
            var ids = new HashSet<int>();
            // No blocked rows gives an empty set, not null.
            if (rows.Count == 0) return ids;

            foreach (var row in rows)
            {
                IReadOnlyCollection<int>? result;
                try
                {
                    result = NormalizeCommandType(row.CommandType) switch
                    {
                        "SALE_CREATE" => await ReadDocumentProductIdsAsync(mirror, "VentaItems", "VentaId", JsonSerializer.Deserialize<OfflineSalePayload>(row.PayloadJson, JsonOptions)?.LocalSaleId ?? 0, cancellationToken).ConfigureAwait(false),
                        "REMITO_CREATE" => await ReadDocumentProductIdsAsync(mirror, "RemitoItems", "RemitoId", JsonSerializer.Deserialize<OfflineRemitoPayload>(row.PayloadJson, JsonOptions)?.LocalRemitoId ?? 0, cancellationToken).ConfigureAwait(false),
                        "REMITO_VOID" => await ReadDocumentProductIdsAsync(mirror, "RemitoItems", "RemitoId", JsonSerializer.Deserialize<OfflineRemitoVoidPayload>(row.PayloadJson, JsonOptions)?.LocalRemitoId ?? 0, cancellationToken).ConfigureAwait(false),
                        "PRODUCT_UPSERT" => JsonSerializer.Deserialize<OfflineProductPayload>(row.PayloadJson, JsonOptions) is { LocalId: > 0 } product ? new[] { product.LocalId } : null,
                        "CART_STOCK_TARGETS" => await ReadCartProductIdsAsync(mirror, JsonSerializer.Deserialize<CartStockReplayPayload>(row.PayloadJson, JsonOptions), cancellationToken).ConfigureAwait(false),
                        _ => null
                    };
                }
                catch (JsonException)
                {
                    // Malformed payload JSON is handled the same as an unrecognised command type.
                    result = null;
                }
                // One unresolvable row discards the ids already gathered and ends the loop.
                if (result == null) return null!;
                ids.UnionWith(result);
            }

            if (ids.Count > 0)
            {
                // Parent products of every collected id are added, so a blocked variant also marks
                // its parent.
                var parentIds = await mirror.QueryAsync<int>(
                    "SELECT DISTINCT PadreID FROM Productos WHERE Id IN @Ids AND PadreID IS NOT NULL AND PadreID > 0",
                    new { Ids = ids.ToArray() }, cancellationToken: cancellationToken).ConfigureAwait(false);
                ids.UnionWith(parentIds);
            }

            return ids;
        }

        /// <summary>
        /// Any payload that fails to deserialize makes the row invalid.
        /// </summary>
        private static async Task<bool> HasValidOperationSourceAsync(IDatabaseHelper mirror, OfflineOutboxRow row, CancellationToken token)
        {
            try
            {
                var commandType = NormalizeCommandType(row.CommandType);
                var source = commandType switch
                {
                    "SALE_CREATE" or "PRESUPUESTO_CREATE" => ("Ventas", JsonSerializer.Deserialize<OfflineSalePayload>(row.PayloadJson, JsonOptions)?.LocalSaleId ?? 0),
                    "REMITO_CREATE" => ("Remitos", JsonSerializer.Deserialize<OfflineRemitoPayload>(row.PayloadJson, JsonOptions)?.LocalRemitoId ?? 0),
                    "CLIENT_UPSERT" => ("Clientes", JsonSerializer.Deserialize<OfflineClientPayload>(row.PayloadJson, JsonOptions)?.LocalId ?? 0),
                    "PRODUCT_UPSERT" => ("Productos", JsonSerializer.Deserialize<OfflineProductPayload>(row.PayloadJson, JsonOptions)?.LocalId ?? 0),
                    _ => ("", 0L)
                };
                // Requires a positive local id, a non-blank sync id and exactly one source row
                // with both; unrecognised command types get id 0 and fail here.
                if (source.Item2 <= 0 || string.IsNullOrWhiteSpace(row.EntitySyncId) ||
                    await mirror.ExecuteScalarAsync<int>(
                        $"SELECT COUNT(*) FROM {source.Item1} WHERE Id=@Id AND OfflineSyncId=@SyncId",
                        new { Id = source.Item2, SyncId = row.EntitySyncId },
                        cancellationToken: token).ConfigureAwait(false) != 1)
                    return false;
                // Client and product rows need only the existence check above.
                if (source.Item1 != "Ventas" && source.Item1 != "Remitos") return true;
                // Sale and remito sync ids must be a GUID in 32-digit "N" form.
                if (!Guid.TryParseExact(row.EntitySyncId, "N", out _)) return false;
                var table = source.Item1 == "Ventas" ? "VentaItems" : "RemitoItems";
                var idColumn = source.Item1 == "Ventas" ? "VentaId" : "RemitoId";
                var itemCount = await mirror.ExecuteScalarAsync<int>(
                    $"SELECT COUNT(*) FROM {table} WHERE {idColumn}=@Id",
                    new { Id = source.Item2 }, cancellationToken: token).ConfigureAwait(false);
                // An item is orphaned when its product row is missing or its quantity is zero,
                // negative or null.
                var orphanCount = await mirror.ExecuteScalarAsync<int>(
                    $@"SELECT COUNT(*) FROM {table} i
                    LEFT JOIN Productos p ON p.Id=i.ProductoId WHERE i.{idColumn}=@Id
                    AND (p.Id IS NULL OR COALESCE(i.Cantidad,0)<=0)",
                    new { Id = source.Item2 }, cancellationToken: token).ConfigureAwait(false);
                // For example, 3 items with 0 orphans is valid, while a document with no items is
                // not.
                return itemCount > 0 && orphanCount == 0;
            }
            catch (JsonException) { return false; }
        }
    }
}
