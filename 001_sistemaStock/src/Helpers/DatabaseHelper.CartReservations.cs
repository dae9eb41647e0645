/*
 * Keeps each cart's stock reservation as a JSON receipt in CloudOfflineSyncState, keyed by
 * "cart_stock_reserved:" plus the cart id, and moves product stock by the difference between the
 * stored targets and the new ones, all inside the caller's transaction. Companion keys record a
 * finished sale ("sale_stock_applied:") or a release ("cart_stock_released:"). A released receipt
 * is rewritten with Revision long.MaxValue and empty targets, so later target updates count as
 * stale and the product-delete guard skips it. The two mirror-stock methods refresh the local
 * SQLite copy only while no outbox work is pending and each row still holds the value it was read
 * with.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using MySqlConnector;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Returns current stock for the products touched, or an empty dictionary when the call is
        /// a no-op (stale revision, finished sale or released cart). Revisions are ordered per
        /// cart: an older revision is ignored, and an equal one must carry identical targets.
        /// </summary>
        private async Task<Dictionary<int, decimal>> ApplyCartTargetsInTransactionAsync(
            DbConnection connection, DbTransaction transaction, string cartId, long revision,
            Dictionary<int, decimal> targets, Dictionary<int, decimal>? copyStocks, bool finalizeSale,
            bool replay, CartStockOutboxContext? outbox, CancellationToken cancellationToken,
            int[]? requestedIds = null)
        {
            // Both keys are per cart, so a cart's reservation and its sale marker are looked up
            // independently.
            var receiptKey = "cart_stock_reserved:" + cartId;
            var saleKey = "sale_stock_applied:" + cartId;
            bool mysql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            // The receipt row is created with an empty JSON object when missing, so the read below
            // always finds a row; an existing receipt is left untouched.
            var insert = mysql
                ? "INSERT IGNORE INTO CloudOfflineSyncState (StateKey, StateValue, UpdatedAtUtc) VALUES (@Key, '{}', CURRENT_TIMESTAMP)"
                : "INSERT OR IGNORE INTO CloudOfflineSyncState (StateKey, StateValue, UpdatedAtUtc) VALUES (@Key, '{}', CURRENT_TIMESTAMP)";
            // On MySQL the FOR UPDATE in the following read locks the receipt row until the
            // transaction ends, so concurrent updates to one cart run one after the other.
            await connection.ExecuteAsync(new CommandDefinition(insert, new { Key = receiptKey }, transaction, cancellationToken: cancellationToken));
            var raw = await connection.QuerySingleAsync<string>(new CommandDefinition("SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey=@Key" + (mysql ? " FOR UPDATE" : ""), new { Key = receiptKey }, transaction, cancellationToken: cancellationToken));
            // A receipt that deserializes to null stops the whole transaction instead of applying
            // a change against an unknown previous state.
            var receipt = JsonSerializer.Deserialize<CartStockReceipt>(raw) ?? throw new InvalidOperationException("No se pudo verificar la reserva anterior del carrito.");
            var previous = receipt.Targets;
            var owner = CartReservationOwnershipScope.Current;
            // Ownership only blocks when both sides are known; a receipt without an owner adopts
            // the current scope's owner, which is then saved with the new targets.
            if (owner != null && receipt.Owner != null && owner != receipt.Owner)
                throw new InvalidOperationException("La reserva pertenece a otro proceso. No se modificó el stock.");
            receipt.Owner ??= owner;
            // A sale marker for this cart means its stock was already consumed, so no further
            // target change is applied.
            var finalized = await connection.ExecuteScalarAsync<int>(
                new CommandDefinition("SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey=@Key", new { Key = saleKey }, transaction, cancellationToken: cancellationToken)) != 0;
            // After a release, target updates are silently dropped, but finishing a sale throws so
            // the sale is not recorded against stock that was given back.
            if (await connection.ExecuteScalarAsync<int>(
                new CommandDefinition("SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey=@Key", new { Key = "cart_stock_released:" + cartId }, transaction, cancellationToken: cancellationToken)) != 0)
                return finalizeSale ? throw new InvalidOperationException("La reserva fue liberada. No se confirmó la venta.") : new Dictionary<int, decimal>();
            // Example: stored revision 5, incoming 4 returns empty and changes nothing. A released
            // receipt has Revision long.MaxValue, so every later revision lands here.
            if (finalized || revision < receipt.Revision) return new Dictionary<int, decimal>();
            // Same revision with different targets means two different requests share a number;
            // throwing rolls back the transaction.
            if (revision == receipt.Revision && !SameTargets(previous, targets)) throw new InvalidOperationException("La misma revisión contiene otra reserva. No se modificó el stock.");
            // Previous targets are included so products dropped from the cart are released;
            // requestedIds adds products whose stock the caller wants back even when unchanged.
            var ids = previous.Keys.Concat(targets.Keys).Concat(requestedIds ?? Array.Empty<int>()).Distinct().OrderBy(id => id).ToArray();
            var existing = await ReadCartStocksAsync(connection, transaction, ids, mysql, cancellationToken, allowMissing: true);
            // Products missing from Productos are those deleted since they were reserved.
            var deleted = ids.Where(id => !existing.ContainsKey(id)).ToArray();
            // A deleted product is an error only if the new targets still reserve it; one only in
            // the previous targets is dropped and later reported as stock 0.
            if (deleted.Any(targets.ContainsKey)) throw new CartProductDeletedException(deleted.Where(targets.ContainsKey));
            ids = ids.Except(deleted).ToArray();
            var stocks = existing;
            if (!finalized || copyStocks != null)
            {
                // Each delta is previous minus target: reserved 3, now 5 gives -2, so stock falls
                // by 2 more. With a snapshot entry the delta is snapshot minus current stock, e.g.
                // snapshot 10 and stock 7 give +3, moving the product to the snapshot value. Zero
                // deltas are dropped.
                var changes = ids.Select(id => (id, copyStocks != null && copyStocks.TryGetValue(id, out var snapshotStock)
                    ? snapshotStock - stocks[id]
                    : previous.GetValueOrDefault(id) - targets.GetValueOrDefault(id))).Where(change => change.Item2 != 0).ToList();
                // The last argument to ApplyStockChangesInTransactionAsync is true when replaying
                // or when copying a snapshot.
                var missingMode = replay || copyStocks != null;
                await ApplyStockChangesInTransactionAsync(connection, transaction, changes, cancellationToken, missingMode);
                // The receipt is overwritten with the new revision and targets only after the
                // stock changes succeed, keeping both in the same transaction.
                await connection.ExecuteAsync(new CommandDefinition("UPDATE CloudOfflineSyncState SET StateValue=@Value, UpdatedAtUtc=CURRENT_TIMESTAMP WHERE StateKey=@Key", new { Key = receiptKey, Value = JsonSerializer.Serialize(new CartStockReceipt { Revision = revision, Targets = targets, Owner = receipt.Owner }) }, transaction, cancellationToken: cancellationToken));
                // The insert text is reused with '{}' swapped for a parameter, so the sale marker
                // stores a UTC round-trip timestamp and a second marker for the same cart is
                // ignored.
                if (finalizeSale)
                    await connection.ExecuteAsync(new CommandDefinition(insert.Replace("'{}'", "@Value"), new { Key = saleKey, Value = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) }, transaction, cancellationToken: cancellationToken));
                // The re-read is strict: a product that vanished between the two reads throws
                // instead of returning partial stock.
                stocks = await ReadCartStocksAsync(connection, transaction, ids, mysql, cancellationToken);
            }
            // The DedupeKey joins cart id and revision, so queuing the same revision twice leaves
            // a single outbox row for replay elsewhere.
            if (outbox != null) await connection.ExecuteAsync(new CommandDefinition("INSERT OR IGNORE INTO CloudOfflineOutbox\r\n                  (OperationId, EntitySyncId, TenantAlias, SucursalId, UsuarioId, DeviceId, CommandType, PayloadJson, DedupeKey)\r\n                  VALUES (@OperationId, @CartId, @TenantAlias, @SucursalId, @UsuarioId, @DeviceId, 'CART_STOCK_TARGETS', @PayloadJson, @DedupeKey)", new { OperationId = Guid.NewGuid().ToString("N"), CartId = cartId, outbox.TenantAlias, outbox.SucursalId, outbox.UsuarioId, outbox.DeviceId, PayloadJson = JsonSerializer.Serialize(new CartStockReplayPayload(cartId, revision, targets, receipt.Owner)), DedupeKey = $"CART_STOCK_TARGETS:{cartId}:{revision}" }, transaction, cancellationToken: cancellationToken));
            // Deleted products are reported with stock 0 so callers can drop them from the cart.
            foreach (var id in deleted) stocks[id] = 0;
            return stocks;
        }

        /// <summary>
        /// True when both maps hold exactly the same product ids with equal quantities; two empty
        /// maps are equal.
        /// </summary>
        private static bool SameTargets(Dictionary<int, decimal> first, Dictionary<int, decimal> second) =>
            first.Count == second.Count && first.All(p => second.TryGetValue(p.Key, out var value) && value == p.Value);

        /// <summary>Libera una reserva abandonada con recibo y ventas verificados.</summary>
        internal async Task<CartReleaseResult> ReleaseAbandonedCartReservationAsync(string cartId, CartStockReceipt expected, string deviceId, string tenantAlias, int branchId, CancellationToken cancellationToken = default)
        {
            // Any doubt about the owner returns RequiresReview: the id must be a 32-digit hex
            // GUID, and the owner must match device, tenant and branch and report that its process
            // has ended.
            if (!Guid.TryParseExact(cartId, "N", out _) || expected.Owner is not { } owner
                || owner.DeviceId != deviceId || owner.TenantAlias != tenantAlias || owner.BranchId != branchId
                || !owner.ProcessHasEnded()) return CartReleaseResult.RequiresReview;
            await EnsureDatabaseSetupAsync(cancellationToken).ConfigureAwait(false);
            // Every check below reruns inside the transaction against the stored receipt, since it
            // may have changed after the caller read it.
            return await RunInTransactionAsync(async (connection, transaction) =>
            {
                bool mysql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
                var receiptKey = "cart_stock_reserved:" + cartId;
                var raw = await connection.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                    "SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey=@Key" + (mysql ? " FOR UPDATE" : ""),
                    new { Key = receiptKey }, transaction, cancellationToken: cancellationToken));
                if (raw == null) return CartReleaseResult.RequiresReview;
                var receipt = JsonSerializer.Deserialize<CartStockReceipt>(raw);
                // The stored owner must still equal the one the caller saw; a null receipt also
                // fails this check.
                if (receipt?.Owner != owner) return CartReleaseResult.RequiresReview;
                // A sale or remito row, or a marker for either, under this cart id means the
                // reserved stock was consumed, so nothing is given back.
                if (await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                    "\r\n                SELECT (SELECT COUNT(*) FROM Ventas WHERE OfflineSyncId=@CartId)\r\n                     + (SELECT COUNT(*) FROM Remitos WHERE OfflineSyncId=@CartId)\r\n                     + (SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey IN (@SaleKey, @RemitoKey))",
                    new { CartId = cartId, SaleKey = "sale_stock_applied:" + cartId, RemitoKey = "remito_stock_applied:" + cartId },
                    transaction, cancellationToken: cancellationToken)) != 0) return CartReleaseResult.RequiresReview;
                var releasedKey = "cart_stock_released:" + cartId;
                // A release marker with a receipt already in released form (Revision
                // long.MaxValue, no targets) is a repeat; any other shape needs review.
                if (await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey=@Key", new { Key = releasedKey }, transaction, cancellationToken: cancellationToken)) != 0)
                    return receipt.Revision == long.MaxValue && receipt.Targets?.Count == 0 ? CartReleaseResult.AlreadyReleased : CartReleaseResult.RequiresReview;
                // Only the exact reservation the caller expected is released; non-positive ids or
                // negative quantities in the receipt send it to review instead.
                if (receipt.Revision != expected.Revision || receipt.Revision == long.MaxValue || receipt.Targets == null || expected.Targets == null
                    || !SameTargets(receipt.Targets, expected.Targets) || receipt.Targets.Any(p => p.Key <= 0 || p.Value < 0)) return CartReleaseResult.RequiresReview;
                var ids = receipt.Targets.Keys.OrderBy(id => id).ToArray();
                // Reserved quantities are passed as positive deltas, e.g. 2 units reserved of
                // product 7 gives (7, 2), returning them to stock.
                var existing = await ReadCartStocksAsync(connection, transaction, ids, mysql, cancellationToken, allowMissing: true);
                // La reserva abandonada se libera aunque el producto ya no exista.
                await ApplyStockChangesInTransactionAsync(connection, transaction, receipt.Targets.Where(p => existing.ContainsKey(p.Key)).Select(p => (p.Key, p.Value)).ToList(), cancellationToken, false);
                // Revision long.MaxValue and empty targets mark the receipt closed: later target
                // updates are stale and open-cart checks skip it.
                receipt.Revision = long.MaxValue; receipt.Targets = new();
                await connection.ExecuteAsync(new CommandDefinition("UPDATE CloudOfflineSyncState SET StateValue=@Value, UpdatedAtUtc=CURRENT_TIMESTAMP WHERE StateKey=@Key", new { Key = receiptKey, Value = JsonSerializer.Serialize(receipt) }, transaction, cancellationToken: cancellationToken));
                // A plain INSERT is used because the release marker was just checked as missing
                // under this transaction; it stores the owner as JSON.
                await connection.ExecuteAsync(new CommandDefinition("INSERT INTO CloudOfflineSyncState (StateKey,StateValue,UpdatedAtUtc) VALUES (@Key,@Value,CURRENT_TIMESTAMP)", new { Key = releasedKey, Value = JsonSerializer.Serialize(owner) }, transaction, cancellationToken: cancellationToken));
                return CartReleaseResult.Released;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the saved receipt outside any transaction and without locking; returns null for a
        /// blank id, a missing state table or a missing row.
        /// </summary>
        public CartStockReceipt? GetPersistedCartStockReceipt(string cartId)
        {
            if (string.IsNullOrWhiteSpace(cartId)) return null;
            using var connection = GetConnection();
            connection.Open();
            string? raw;
            try
            {
                raw = connection.QuerySingleOrDefault<string>(
                    "SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey=@Key",
                    new { Key = "cart_stock_reserved:" + cartId });
            }
            catch (Exception ex) when (CloudMigrationGuard.IsMissingTable(ex))
            {
                // Sin tabla de estado no hay reservas guardadas.
                return null;
            }
            // Deserialization errors on a malformed receipt are not caught here and reach the
            // caller.
            return raw == null ? null : JsonSerializer.Deserialize<CartStockReceipt>(raw);
        }

        /// <summary>Libera en esta base una reserva cuya liberación ya se confirmó en la nube.</summary>
        public async Task<CartReleaseResult> ReleaseConfirmedCartStockAsync(string cartId, CartStockReceipt expected, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(cartId) || expected?.Targets == null) return CartReleaseResult.RequiresReview;
            await EnsureDatabaseSetupAsync(cancellationToken).ConfigureAwait(false);
            return await RunInTransactionAsync(async (connection, transaction) =>
            {
                bool mysql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
                var receiptKey = "cart_stock_reserved:" + cartId;
                var releasedKey = "cart_stock_released:" + cartId;
                var raw = await connection.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                    "SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey=@Key" + (mysql ? " FOR UPDATE" : ""),
                    new { Key = receiptKey }, transaction, cancellationToken: cancellationToken));
                if (raw == null) return CartReleaseResult.RequiresReview;
                var receipt = JsonSerializer.Deserialize<CartStockReceipt>(raw);
                if (receipt == null) return CartReleaseResult.RequiresReview;
                // Unlike the abandoned release, the release marker is checked before consumed
                // sales, so a repeat reports AlreadyReleased even if a sale appeared later.
                if (await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey=@Key", new { Key = releasedKey }, transaction, cancellationToken: cancellationToken)) != 0)
                    return receipt.Revision == long.MaxValue && receipt.Targets?.Count == 0 ? CartReleaseResult.AlreadyReleased : CartReleaseResult.RequiresReview;
                // A sale or remito recorded here for this cart consumed the stock; it is not given
                // back even though the cloud released its copy.
                if (await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT (SELECT COUNT(*) FROM Ventas WHERE OfflineSyncId=@CartId) + (SELECT COUNT(*) FROM Remitos WHERE OfflineSyncId=@CartId) + (SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey IN (@SaleKey, @RemitoKey))",
                    new { CartId = cartId, SaleKey = "sale_stock_applied:" + cartId, RemitoKey = "remito_stock_applied:" + cartId },
                    transaction, cancellationToken: cancellationToken)) != 0) return CartReleaseResult.RequiresReview;
                // Only the exact reservation the cloud released is returned here.
                if (receipt.Owner != expected.Owner || receipt.Revision != expected.Revision || receipt.Revision == long.MaxValue || receipt.Targets == null
                    || !SameTargets(receipt.Targets, expected.Targets) || receipt.Targets.Any(p => p.Key <= 0 || p.Value < 0)) return CartReleaseResult.RequiresReview;
                var ids = receipt.Targets.Keys.OrderBy(id => id).ToArray();
                // Products deleted since the reservation are skipped; the rest get their reserved
                // quantity back as a positive delta.
                var existing = await ReadCartStocksAsync(connection, transaction, ids, mysql, cancellationToken, allowMissing: true);
                await ApplyStockChangesInTransactionAsync(connection, transaction, receipt.Targets.Where(p => existing.ContainsKey(p.Key)).Select(p => (p.Key, p.Value)).ToList(), cancellationToken, false);
                var owner = receipt.Owner;
                // The owner is taken before the receipt is reset so the release marker records who
                // held the reservation.
                receipt.Revision = long.MaxValue; receipt.Targets = new();
                await connection.ExecuteAsync(new CommandDefinition("UPDATE CloudOfflineSyncState SET StateValue=@Value, UpdatedAtUtc=CURRENT_TIMESTAMP WHERE StateKey=@Key", new { Key = receiptKey, Value = JsonSerializer.Serialize(receipt) }, transaction, cancellationToken: cancellationToken));
                await connection.ExecuteAsync(new CommandDefinition("INSERT INTO CloudOfflineSyncState (StateKey,StateValue,UpdatedAtUtc) VALUES (@Key,@Value,CURRENT_TIMESTAMP)", new { Key = releasedKey, Value = JsonSerializer.Serialize(owner) }, transaction, cancellationToken: cancellationToken));
                return CartReleaseResult.Released;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes cloud stock values into the local SQLite copy, but only when the outbox counts
        /// still match those the caller took when it read the values.
        /// </summary>
        public async Task<MirrorStockApplyResult> UpdateMirrorStockIfLocalValueUnchangedAsync(
            IReadOnlyList<(int Id, decimal Qty, decimal Before)> changes,
            int expectedUnknownProductOutboxRows,
            int expectedPendingOutboxRows,
            CancellationToken cancellationToken = default)
        {
            // MySQL databases are refused.
            if (!_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("El refresco de stock solo aplica a la copia local SQLite.");
            if (changes.Count == 0) return new MirrorStockApplyResult(0, false);
            await EnsureDatabaseSetupAsync(cancellationToken).ConfigureAwait(false);

            // Seven decimal places are used for writing and comparing, so tiny REAL differences do
            // not count as changes.
            const byte scale = 7;
            const string pendingWhereSql = "COALESCE(Status, '') NOT IN ('synced', 'dismissed')";
            // Same rule as the snapshot apply: a row is written only while it still holds the
            // value it was read with and no outbox work is waiting.
            var update =
                $"UPDATE Productos SET Cantidad = ROUND(@Cantidad, {scale})\r\n            WHERE Id = @Id AND ROUND(CAST(Cantidad AS REAL), {scale}) <> ROUND(@Cantidad, {scale})\r\n              AND ROUND(CAST(Cantidad AS REAL), {scale}) = ROUND(@Before, {scale})\r\n              AND NOT EXISTS (SELECT 1 FROM CloudOfflineOutbox WHERE {pendingWhereSql})";

            return await RunInTransactionAsync(async (connection, transaction) =>
            {
                // Two counts are taken: all pending outbox rows, and pending rows with no
                // ProductId.
                var pending = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT COUNT(1) FROM CloudOfflineOutbox WHERE " + pendingWhereSql, transaction: transaction, cancellationToken: cancellationToken));
                var unknownProduct = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT COUNT(1) FROM CloudOfflineOutbox WHERE " + pendingWhereSql + " AND ProductId IS NULL", transaction: transaction, cancellationToken: cancellationToken));
                // Outbox work that appeared since the counts were taken means the cloud values may
                // be stale for this copy; nothing is written.
                if (pending != expectedPendingOutboxRows || unknownProduct != expectedUnknownProductOutboxRows)
                    return new MirrorStockApplyResult(0, true);

                // Each row updates only if its rounded stock still equals Before and differs from
                // Qty: before 5, qty 3, stored 5 writes 3; stored 4 writes nothing. While any
                // outbox row is pending the NOT EXISTS clause blocks every write, so matching
                // non-zero counts give 0 updated without the retry flag.
                int updated = 0;
                foreach (var (id, qty, before) in changes)
                {
                    var parameters = new DynamicParameters();
                    AddDecimalParameter(parameters, "Cantidad", qty, scale);
                    AddDecimalParameter(parameters, "Before", before, scale);
                    parameters.Add("Id", id, DbType.Int32);
                    // The result counts rows actually written, which can be fewer than the changes
                    // supplied.
                    updated += await connection.ExecuteAsync(new CommandDefinition(update, parameters, transaction, cancellationToken: cancellationToken));
                }
                return new MirrorStockApplyResult(updated, false);
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Bloquea borrar un producto si un carrito abierto (en cualquier
        /// dispositivo) todavia lo reserva.</summary>
        private static async Task EnsureProductsNotInOpenCartsAsync(
            DbConnection connection, DbTransaction transaction, IReadOnlyCollection<int> productIds,
            CancellationToken cancellationToken)
        {
            // Throws InvalidOperationException when any of the given products is still reserved by
            // an open cart receipt; does nothing for an empty list or a missing state table.
            if (productIds.Count == 0) return;
            IEnumerable<string> receipts;
            try
            {
                receipts = await connection.QueryAsync<string>(new CommandDefinition(OpenCartReceiptsSql, new { Closed = OpenCartReceiptsClosedPattern }, transaction, cancellationToken: cancellationToken));
            }
            catch (Exception ex) when (CloudMigrationGuard.IsMissingTable(ex))
            {
                // CloudOfflineSyncState no existe: sin estado de carrito no hay nada que validar.
                return;
            }
            // Receipts are filtered in code because their targets are stored as JSON.
            var held = ProductsHeldByOpenCarts(receipts, productIds);
            if (held.Count == 0) return;
            // The message names the product with the lowest id, and the count covers the rest.
            var name = await connection.QueryFirstOrDefaultAsync<string>(new CommandDefinition(
                "SELECT Articulo FROM Productos WHERE Id = @Id", new { Id = held.Min() }, transaction, cancellationToken: cancellationToken));
            throw new InvalidOperationException(OpenCartDeleteMessage(name, held.Count));
        }

        /// <summary>
        /// A LIKE pattern matching any text that contains the digits of long.MaxValue, the revision
        /// written into released receipts.
        /// </summary>
        internal static string OpenCartReceiptsClosedPattern =>
            "%" + long.MaxValue.ToString(CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Collects the given product ids that any open receipt reserves with a quantity above
        /// zero.
        /// </summary>
        internal static HashSet<int> ProductsHeldByOpenCarts(IEnumerable<string> receipts, IReadOnlyCollection<int> productIds)
        {
            var held = new HashSet<int>();
            foreach (var raw in receipts)
            {
                CartStockReceipt? receipt;
                try { receipt = JsonSerializer.Deserialize<CartStockReceipt>(raw); }
                catch (JsonException) { continue; } // recibo corrupto: no es evidencia de reserva
                // Receipts with no targets, or closed with Revision long.MaxValue, hold nothing.
                if (receipt?.Targets == null || receipt.Revision == long.MaxValue) continue;
                // A zero reservation does not block deletion; only quantities above zero do.
                foreach (var id in productIds)
                    if (receipt.Targets.TryGetValue(id, out decimal reserved) && reserved > 0) held.Add(id);
            }
            return held;
        }

        internal static string OpenCartDeleteMessage(string? name, int heldCount)
        {
            // Example: heldCount 3 gives "«name» y 2 más están cargados". A null name prints as
            // empty quotes.
            string product = heldCount == 1 ? $"«{name}» está cargado" : $"«{name}» y {heldCount - 1} más están cargados";
            return "No se puede eliminar: " + product + " en una venta abierta (en esta PC o en otra). " +
                "Terminá o vaciá esa venta, o quitá el producto del carrito, y volvé a intentar.";
        }

        /// <summary>
        /// Same check as the transactional overload, run through IDatabaseHelper queries for
        /// callers without an open connection.
        /// </summary>
        internal static async Task EnsureProductsNotInOpenCartsAsync(IDatabaseHelper db, IReadOnlyCollection<int> productIds, CancellationToken cancellationToken)
        {
            if (productIds.Count == 0) return;
            List<string> receipts;
            try
            {
                receipts = await db.QueryAsync<string>(OpenCartReceiptsSql, new { Closed = OpenCartReceiptsClosedPattern }, cancellationToken, "EnsureProductsNotInOpenCartsAsync");
            }
            catch (Exception ex) when (CloudMigrationGuard.IsMissingTable(ex))
            {
                // CloudOfflineSyncState no existe: sin estado de carrito no hay nada que validar.
                return;
            }
            var held = ProductsHeldByOpenCarts(receipts, productIds);
            if (held.Count == 0) return;
            var name = (await db.QueryAsync<string>("SELECT Articulo FROM Productos WHERE Id = @Id", new { Id = held.Min() }, cancellationToken, "EnsureProductsNotInOpenCartsAsync")).FirstOrDefault();
            throw new InvalidOperationException(OpenCartDeleteMessage(name, held.Count));
        }
        private static async Task<Dictionary<int, decimal>> ReadCartStocksAsync(DbConnection connection, DbTransaction transaction, int[] ids, bool mysql, CancellationToken cancellationToken, bool allowMissing = false)
        {
            // An empty id list skips the query, since an empty IN list is not sent.
            if (ids.Length == 0) return [];
            // On SQLite the column is cast to REAL so it reads as a number for the decimal
            // mapping.
            var quantity = mysql ? "Cantidad" : "CAST(Cantidad AS REAL)";
            // Dapper expands @Ids into one parameter per id; on MySQL the rows are also locked, in
            // id order, until the transaction ends.
            var stocks = (await connection.QueryAsync<(int Id, decimal Cantidad)>(new CommandDefinition("SELECT Id, " + quantity + " AS Cantidad FROM Productos WHERE Id IN @Ids ORDER BY Id" + (mysql ? " FOR UPDATE" : ""), new { Ids = ids }, transaction, cancellationToken: cancellationToken))).ToDictionary(p => p.Id, p => p.Cantidad);
            // In strict mode, fewer rows than ids means a product was deleted, and the whole
            // movement is rolled back rather than applied in part.
            if (!allowMissing && stocks.Count != ids.Length) throw new InvalidOperationException("Un producto de la reserva ya no está disponible. No se aplicó un movimiento parcial.");
            return stocks;
        }

        /// <summary>
        /// Applies a full stock snapshot to the local SQLite copy, using the same guarded update as
        /// the mirror refresh; the caller supplies both SQL fragments, which are inserted into the
        /// text unchanged.
        /// </summary>
        internal async Task<MirrorStockApplyResult> ApplyMirrorStockSnapshotAsync(
            IReadOnlyList<(int Id, decimal Qty, decimal Before)> rows,
            int expectedStockOutboxRows,
            string pendingWhereSql,
            string stockCommandTypesSql,
            CancellationToken cancellationToken)
        {
            if (!_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("El refresco de stock solo aplica a la copia local SQLite.");
            if (rows.Count == 0) return new MirrorStockApplyResult(0, false);
            await EnsureDatabaseSetupAsync(cancellationToken).ConfigureAwait(false);

            const byte scale = 7;
            // Counts every outbox row of the stock command types, whatever their status, so any
            // stock command added since the snapshot was read is detected.
            var total = $"(SELECT COUNT(*) FROM CloudOfflineOutbox WHERE CommandType IN ({stockCommandTypesSql}))";
            var update =
                $"UPDATE Productos SET Cantidad = ROUND(@Cantidad, {scale})\r\n            WHERE Id = @Id AND ROUND(CAST(Cantidad AS REAL), {scale}) <> ROUND(@Cantidad, {scale})\r\n              AND ROUND(CAST(Cantidad AS REAL), {scale}) = ROUND(@Before, {scale})\r\n              AND NOT EXISTS (SELECT 1 FROM CloudOfflineOutbox WHERE {pendingWhereSql})";

            return await RunInTransactionAsync(async (connection, transaction) =>
            {
                var pending = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT COUNT(*) FROM CloudOfflineOutbox WHERE " + pendingWhereSql, transaction: transaction, cancellationToken: cancellationToken));
                var totalRows = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT " + total, transaction: transaction, cancellationToken: cancellationToken));
                // Stricter than the mirror refresh: any pending row, or a changed stock command
                // total, aborts with the retry flag and writes nothing.
                if (pending != 0 || totalRows != expectedStockOutboxRows)
                    return new MirrorStockApplyResult(0, true);

                // Rows are written one by one inside one transaction; the returned count includes
                // only rows whose stored value still matched Before.
                int updated = 0;
                foreach (var (id, qty, before) in rows)
                {
                    var parameters = new DynamicParameters();
                    AddDecimalParameter(parameters, "Cantidad", qty, scale);
                    AddDecimalParameter(parameters, "Before", before, scale);
                    parameters.Add("Id", id, DbType.Int32);
                    updated += await connection.ExecuteAsync(new CommandDefinition(update, parameters, transaction, cancellationToken: cancellationToken));
                }
                return new MirrorStockApplyResult(updated, false);
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
