using Dapper;
using System;
using System.Collections.Generic;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace sistemaStock.Services
{
    public sealed partial class CloudOfflineRuntimeService : BackgroundService
    {
        private const string DefaultWriterPolicy = "single_device_per_branch";

        private readonly string _onlineConnectionString;
        private readonly ConnectionMonitor? _monitor;
        private readonly int? _maxConcurrentOps;
        private readonly string _tenantAlias;
        private readonly bool _enabled;
        private readonly int _historyDays;
        private readonly string _writerPolicy;
        private readonly int _branchId;
        private readonly int _scopedSucursalId;
        private readonly string _branchName;
        private readonly string _catalogMode;
        private readonly bool _scopeBySucursal;
        private readonly string _deviceId;
        private readonly string _deviceLabel;
        private readonly DatabaseHelper _onlineDb;
        private readonly IDatabaseHelper _mirrorDbProxy;
        private readonly string _mirrorDirectory;
        private readonly string _mirrorDecryptedPath;
        private readonly string _mirrorEncryptedPath;
        private readonly string _mirrorSecurePath;
        private readonly string _mirrorKeyPath;

        private volatile DatabaseHelper? _mirrorDb;
        private volatile CloudOfflineSnapshot _snapshot;
        private volatile string _activeMirrorPath;
        private byte[]? _mirrorKey;
        private volatile bool _mirrorReady;
        private volatile bool _mirrorSwapInProgress;
        private volatile bool _writesPausedForSync;
        private bool _mirrorIdentityConflict;
        private bool _mirrorCloudOfflineSchemaEnsured;
        private bool _onlineCloudOfflineSchemaEnsured;
        private int _mirrorRefreshInProgress;
        private int _mirrorStockRefreshRunning;
        private int _mirrorStockRefreshCursor;
        private CancellationTokenSource? _activeMirrorSeedCts;
        private DateTime? _lastMirrorSeedUtc;
        private DateTime? _lastSyncUtc;
        private DateTime? _lastSyncedSaleDateRepairUtc;
        private string? _lastPublishedBlockedReport;
        private volatile bool _writerLeaseGranted;
        private bool _writerLeaseRecordStored;
        private DateTime? _writerLeaseExpiresAtUtc;
        private DateTime? _offlineWriterSessionStartedUtc;
        private DateTime? _lastLeaseRenewedUtc;

        /// <summary>
        /// Command types are stored trimmed and in upper case, so "sale_create " and
        /// "SALE_CREATE" name the same command.
        /// </summary>
        private static string NormalizeCommandType(string? commandType)
            => (commandType ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>
        /// A decision on a blocked row is valid only while the row keeps the state it had when it
        /// was read: any retry, error or status change gives another token.
        /// </summary>
        private static string DecisionToken(OfflineOutboxRow row)
            => string.Join("|",
                row.Id.ToString(CultureInfo.InvariantCulture),
                row.Status,
                row.Attempts.ToString(CultureInfo.InvariantCulture),
                row.UpdatedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                row.LastError ?? string.Empty);

        /// <summary>Null stays null; longer text is cut to <paramref name="maxLength"/> characters.</summary>
        private static string? Truncate(string? value, int maxLength)
            => value == null || value.Length <= maxLength ? value : value[..maxLength];

        /// <summary>
        /// Folder name for the tenant's mirror: lower case, with every character that is not a
        /// letter, digit, '-' or '_' replaced by '_'.
        /// </summary>
        private static string NormalizeAliasForPath(string? alias)
        {
            var trimmed = (alias ?? string.Empty).Trim().ToLowerInvariant();
            if (trimmed.Length == 0) return "sin-alias";
            var chars = trimmed.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray();
            return new string(chars);
        }

        private static bool TryConvertToInt64(object? value, out long result)
        {
            switch (value)
            {
                case null:
                    result = 0;
                    return false;
                case long l:
                    result = l;
                    return true;
                case int i:
                    result = i;
                    return true;
                case string text:
                    return long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
                case IConvertible convertible:
                    try
                    {
                        result = convertible.ToInt64(CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                    {
                        result = 0;
                        return false;
                    }
                default:
                    result = 0;
                    return false;
            }
        }

        private static bool TryConvertToDecimal(object? value, out decimal result)
        {
            switch (value)
            {
                case null:
                    result = 0m;
                    return false;
                case decimal d:
                    result = d;
                    return true;
                case string text:
                    return decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out result);
                case IConvertible convertible:
                    try
                    {
                        result = convertible.ToDecimal(CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                    {
                        result = 0m;
                        return false;
                    }
                default:
                    result = 0m;
                    return false;
            }
        }

        /// <summary>
        /// True when the outbox payload has <paramref name="propertyName"/> (any letter case) equal
        /// to <paramref name="id"/>, as a number or as numeric text.
        /// </summary>
        private static bool PayloadHasId(string? payloadJson, string propertyName, long id)
        {
            if (string.IsNullOrWhiteSpace(payloadJson)) return false;
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(payloadJson);
                if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase)) continue;
                    return property.Value.ValueKind switch
                    {
                        System.Text.Json.JsonValueKind.Number => property.Value.TryGetInt64(out var number) && number == id,
                        System.Text.Json.JsonValueKind.String => long.TryParse(property.Value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed == id,
                        _ => false
                    };
                }
                return false;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }

        private static Task<int> CommitReviewedDecisionAsync(
            sistemaStock.Helpers.DatabaseHelper mirror,
            CloudOfflineBlockedCommand selected,
            string status,
            System.Threading.CancellationToken token)
            => mirror.RunInTransactionAsync(async (connection, transaction) =>
            {
                var current = await connection.QuerySingleOrDefaultAsync<OfflineOutboxRow>(
                    new CommandDefinition(
                        "SELECT * FROM CloudOfflineOutbox WHERE Id=@Id",
                        new { selected.Id }, transaction, cancellationToken: token));
                // The decision only applies if the row is still blocked and its decision token is
                // unchanged since the caller read it; otherwise the caller must query again
                // instead of overwriting a newer state.
                if (current == null || current.Status != "blocked" || DecisionToken(current) != selected.DecisionToken)
                    throw new InvalidOperationException("La operación cambió. Volvé a consultar antes de repetir la decisión.");
                var changed = await connection.ExecuteAsync(new CommandDefinition(@"
            UPDATE CloudOfflineOutbox SET Status=@Status,
                Attempts=CASE WHEN @Status='pending' THEN 0 ELSE Attempts END,
                UpdatedAtUtc=@Now WHERE Id=@Id AND Status='blocked'",
                    new { selected.Id, Status = status, Now = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow) },
                    transaction,
                    cancellationToken: token));
                // The adoption record is dropped only when this call actually dismissed the row,
                // inside the same transaction.
                if (changed > 0 && status == "dismissed")
                    await DropAdoptionRecordIfUnusedAsync(connection, transaction, current, token)
                        .ConfigureAwait(false);
                return changed;
            }, token);

        private static async Task<string> DescribeSaleContentAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            OfflineOutboxRow row,
            System.Threading.CancellationToken token)
        {
            string command = NormalizeCommandType(row.CommandType);
            if (command != "SALE_CREATE" && command != "PRESUPUESTO_CREATE") return string.Empty;
            try
            {
                long saleId = System.Text.Json.JsonSerializer.Deserialize<OfflineSalePayload>(
                    row.PayloadJson, JsonOptions)?.LocalSaleId ?? 0;

                decimal? total = saleId <= 0
                    ? null
                    : await mirror.ExecuteScalarAsync<decimal?>(
                        "SELECT TotalFinal FROM Ventas WHERE Id=@Id AND OfflineSyncId=@SyncId",
                        new { Id = saleId, SyncId = row.EntitySyncId }, token).ConfigureAwait(false);
                // A null total means the sale is gone from this machine or belongs to another sync
                // id; a missing or non-positive LocalSaleId takes the same path.
                if (total == null)
                {
                    return "Los datos de la venta ya no están en esta PC.";
                }

                var lines = (await mirror.QueryAsync<BlockedSaleLine>(
                    "SELECT p.Articulo, i.Cantidad " +
                    "FROM VentaItems i LEFT JOIN Productos p ON p.Id=i.ProductoId " +
                    "WHERE i.VentaId=@Id ORDER BY i.Id", new { Id = saleId }, token).ConfigureAwait(false)).ToList();
                // Shows at most two items, e.g. 5 lines give "A ×2, B ×1 y 3 más"; a blank article
                // name shows as "Producto".
                string preview = string.Join(", ", lines.Take(2).Select(item =>
                    $"{(string.IsNullOrWhiteSpace(item.Articulo) ? "Producto" : item.Articulo.Trim())} ×{item.Cantidad:0.###}"));
                if (lines.Count > 2) preview += $" y {lines.Count - 2} más";
                return string.IsNullOrEmpty(preview)
                    ? "Total " + total.Value.ToCurrencyClean()
                    : "Total " + total.Value.ToCurrencyClean() + " · " + preview;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Any failure other than cancellation leaves the description empty instead of
                // failing the caller.
                return string.Empty;
            }
        }

        internal static bool IsControlledRetry(string command, string error)
        {
            string normalized = NormalizeCommandType(command);
            // Only these command types can be retried this way; any other type returns false
            // whatever the error says.
            if (normalized != "SALE_CREATE" && normalized != "PRESUPUESTO_CREATE" &&
                normalized != "REMITO_CREATE" && normalized != "CLIENT_UPSERT" &&
                normalized != "PRODUCT_UPSERT")
            {
                return false;
            }

            // A null error becomes empty, which matches no prefix and falls through to
            // IsConnectivityErrorText, which returns false for it.
            string text = (error ?? "").ToLowerInvariant();
            // Words that point to a real conflict or missing data win over any timeout wording, so
            // such errors are never retried as connectivity problems.
            if (text.Contains("conflicto", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("no existe", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("no se encontró", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("no coinciden", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("parcial", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("reconstruir", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("no pertenece", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (text.StartsWith("the command timeout expired", StringComparison.Ordinal))
            {
                // Removes the leading "the " so "the command timeout expired" matches the "command
                // timeout" prefix below.
                text = text[4..];
            }

            string[] controlledPrefixes = new[]
            {
                "command timeout",
                "timeout expired",
                "connection timeout",
                "lock wait timeout",
                "deadlock found",
                "unable to connect",
                "connection reset",
                "connection was closed"
            };
            return controlledPrefixes.Any(prefix =>
                       text.StartsWith(prefix, StringComparison.Ordinal)) ||
                   IsConnectivityErrorText(text);
        }

        internal static bool IsConnectivityErrorText(string? error)
        {
            if (string.IsNullOrWhiteSpace(error)) return false;
            var lower = error.ToLowerInvariant();
            return ErrorReportHelper.IsClientConnectivityMessage(lower) ||
                   lower.Contains("connection reset") ||
                   lower.Contains("connection was closed") ||
                   lower.Contains("connection timeout") ||
                   lower.Contains("timeout expired") ||
                   lower.Contains("no hay conexión con el servidor de datos");
        }

        internal static string DescribeOutboxFailure(string command, Exception error)
        {
            // Only DatabaseOutcomeUnknownException chains are rewritten; other errors keep their
            // own message.
            if (!DatabaseOutcomeUnknownException.Contains(error)) return error.Message;
            string chain = error.ToString().ToLowerInvariant();
            // The whole chain, inner exceptions included, is searched for conflict words so a
            // conflict deep inside is not reported as a retryable cause.
            if ((new[] { "conflicto", "no existe", "no se encontró", "no coinciden", "parcial",
                         "reconstruir", "no pertenece" })
                .Any(word => chain.Contains(word, StringComparison.Ordinal)))
                return error.Message;
            // The first inner cause that reads as a controlled retry is put in front, e.g.
            // "connection reset | <outer message>".
            for (Exception? cause = error.InnerException; cause != null; cause = cause.InnerException)
            {
                if (IsControlledRetry(command, cause.Message))
                {
                    return cause.Message + " | " + error.Message;
                }
            }
            return error.Message;
        }

        private static bool IsEditUpdate(OfflineOutboxRow row)
        {
            try
            {
                var command = NormalizeCommandType(row.CommandType);
                return command switch
                {
                    "CLIENT_UPSERT" =>
                        System.Text.Json.JsonSerializer.Deserialize<OfflineClientPayload>(
                            row.PayloadJson, JsonOptions)?.IsUpdate == true,
                    "PRODUCT_UPSERT" =>
                        System.Text.Json.JsonSerializer.Deserialize<OfflineProductPayload>(
                            row.PayloadJson, JsonOptions) is { IsUpdate: true, StockDelta: null or 0m },
                    _ => false
                };
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }

        private static bool IsDiscardableUpdate(OfflineOutboxRow row)
        {
            if (!IsEditUpdate(row)) return false;
            try
            {
                // Client edits are always discardable; product edits only when the product was not
                // created offline.
                return NormalizeCommandType(row.CommandType) != "PRODUCT_UPSERT" ||
                       System.Text.Json.JsonSerializer.Deserialize<OfflineProductPayload>(
                           row.PayloadJson, JsonOptions)?.CreatedOffline != true;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }

        private static sistemaStock.Helpers.CartStockReplayPayload? CartPayload(OfflineOutboxRow row)
        {
            try
            {
                var payload = System.Text.Json.JsonSerializer.Deserialize<sistemaStock.Helpers.CartStockReplayPayload>(
                    row.PayloadJson, JsonOptions);
                // A payload is rejected when the cart id is not a 32-digit "N" guid, differs from
                // the row's EntitySyncId, has Revision <= 0, or any target has a non-positive
                // product key or negative quantity.
                if (payload == null || !Guid.TryParseExact(payload.CartId, "N", out _) ||
                    payload.CartId != row.EntitySyncId || payload.Revision <= 0 ||
                    payload.Targets == null || !payload.Targets.All(p => p.Key > 0 && p.Value >= 0)) return null;
                return payload;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }

        private static async Task<sistemaStock.Helpers.DatabaseHelper.CartStockReceipt?> ReceiptAsync(
            sistemaStock.Helpers.IDatabaseHelper db, string cartId, System.Threading.CancellationToken token)
        {
            string? json = await db.ExecuteScalarAsync<string>(
                "SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey=@Key",
                new { Key = "cart_stock_reserved:" + cartId }, token).ConfigureAwait(false);
            if (json == null) return null;
            try { return System.Text.Json.JsonSerializer.Deserialize<sistemaStock.Helpers.DatabaseHelper.CartStockReceipt>(json); }
            catch (System.Text.Json.JsonException) { return null; }
        }

        private static async Task<bool> HasCartDocumentAsync(
            sistemaStock.Helpers.IDatabaseHelper db, string cartId, System.Threading.CancellationToken token)
        {
            // Any sale or remito with this sync id, or a stock-applied marker for either, means
            // the cart became a document and its stock must stay taken.
            return await db.ExecuteScalarAsync<int>(@"
            SELECT (SELECT COUNT(*) FROM Ventas WHERE OfflineSyncId=@Id)
                 + (SELECT COUNT(*) FROM Remitos WHERE OfflineSyncId=@Id)
                 + (SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey IN @Keys)",
                new { Id = cartId, Keys = new[] { "sale_stock_applied:" + cartId, "remito_stock_applied:" + cartId } },
                token).ConfigureAwait(false) != 0;
        }

        private async Task<bool> ReservationCanBeReleasedAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            OfflineOutboxRow row,
            System.Threading.CancellationToken token)
        {
            var cart = CartPayload(row);
            // Nothing is released while a sale-critical operation is running.
            if (cart == null || App.IsSaleCriticalOperationActive) return false;
            var local = await ReceiptAsync(mirror, cart.CartId, token).ConfigureAwait(false);
            var owner = local?.Owner;
            // The local receipt's owner must equal the payload owner and match this device, tenant
            // and branch, and that owner's process must have ended; any mismatch, or no local
            // receipt, keeps the reservation.
            if (owner == null || cart.Owner != owner || owner.DeviceId != _deviceId ||
                owner.TenantAlias != _tenantAlias || owner.BranchId != _scopedSucursalId ||
                !owner.ProcessHasEnded()) return false;
            if (await HasCartDocumentAsync(mirror, cart.CartId, token).ConfigureAwait(false)) return false;
            // Any outbox command for this cart other than CART_STOCK_TARGETS keeps the
            // reservation.
            if (await mirror.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CloudOfflineOutbox\r\n" +
                "WHERE EntitySyncId=@Id AND CommandType<>'CART_STOCK_TARGETS'",
                new { Id = cart.CartId }, token).ConfigureAwait(false) != 0) return false;
            var remote = await ReceiptAsync(_onlineDb, cart.CartId, token).ConfigureAwait(false);
            // Both the local and the cloud receipt need a positive revision.
            if (local.Revision <= 0 || remote == null || remote.Revision <= 0) return false;
            foreach (var (Db, Receipt) in new[] {
                    (Db: mirror, Receipt: local),
                    (Db: (sistemaStock.Helpers.IDatabaseHelper)_onlineDb, Receipt: remote)
                })
            {
                // A receipt whose Revision equals long.MaxValue blocks the release unless its
                // Targets count is exactly zero and a cart_stock_released marker for this cart
                // exists in that same database; a null Targets also blocks it, since null != 0.
                if (Receipt.Revision == long.MaxValue &&
                    (Receipt.Targets?.Count != 0 ||
                     await Db.ExecuteScalarAsync<int>(
                         "SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey=@Key",
                         new { Key = "cart_stock_released:" + cart.CartId }, token).ConfigureAwait(false) == 0))
                    return false;
            }
            bool receiptIsSafe(sistemaStock.Helpers.DatabaseHelper.CartStockReceipt? receipt)
                => receipt?.Owner == owner && receipt.Targets != null && local.Targets != null &&
                   receipt.Targets.All(p => p.Key > 0 && p.Value >= 0) &&
                   local.Targets.All(p => p.Key > 0 && p.Value >= 0);
            // The cloud receipt must have the same owner, and the cloud must also have no document
            // for the cart.
            return receiptIsSafe(remote) &&
                   !await HasCartDocumentAsync(_onlineDb, cart.CartId, token).ConfigureAwait(false);
        }

        private bool IsOwnOutboxRow(OfflineOutboxRow row)
        {
            return row.DeviceId == _deviceId &&
                   row.TenantAlias == _tenantAlias &&
                   row.SucursalId == _scopedSucursalId;
        }

        private static bool IsCartIdentityRetryCandidate(OfflineOutboxRow row)
        {
            if (row.Status != "blocked" ||
                NormalizeCommandType(row.CommandType) != "CART_STOCK_TARGETS")
            {
                return false;
            }

            string error = row.LastError ?? "";
            return error.Contains("El producto local", StringComparison.Ordinal) &&
                   error.Contains("no tiene mapeo remoto ni comando pendiente para sincronizarse",
                       StringComparison.Ordinal);
        }

        private static async Task<bool> TryClaimCartIdentityRetryAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            OfflineOutboxRow row,
            System.Threading.CancellationToken token)
        {
            var payload = CartPayload(row);
            if (payload == null)
            {
                return false;
            }

            // A cart that has other queued commands is not retried here.
            int operations = await mirror.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CloudOfflineOutbox\r\n" +
                "WHERE EntitySyncId=@Id AND CommandType<>'CART_STOCK_TARGETS'",
                new { Id = payload.CartId }, token).ConfigureAwait(false);
            if (operations != 0) return false;

            // The marker key includes the revision, so each cart revision is retried at most once;
            // a new revision can be retried again.
            string key = CartIdentityRetryMarkerPrefix + payload.CartId + ":" + payload.Revision;
            int retried = await mirror.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey=@Key",
                new { Key = key }, token).ConfigureAwait(false);
            if (retried != 0)
            {
                return false;
            }

            // INSERT OR IGNORE leaves an existing marker in place if another caller wrote the same
            // key first.
            await mirror.ExecuteAsync(
                "INSERT OR IGNORE INTO CloudOfflineSyncState (StateKey, StateValue, UpdatedAtUtc) " +
                "VALUES (@Key, @Value, CURRENT_TIMESTAMP)",
                new { Key = key, Value = row.Id.ToString(CultureInfo.InvariantCulture) },
                token).ConfigureAwait(false);
            return true;
        }

        private bool BlockedReleaseIsDue(long rowId)
        {
            // The dictionary itself is the lock object, shared with PostponeBlockedRelease.
            lock (_blockedReleaseNextCheckUtc)
            {
                // A row never checked before is due at once.
                return !_blockedReleaseNextCheckUtc.TryGetValue(rowId, out var next) ||
                    DateTime.UtcNow >= next;
            }
        }

        private void PostponeBlockedRelease(long rowId)
        {
            lock (_blockedReleaseNextCheckUtc)
            {
                _blockedReleaseNextCheckUtc[rowId] = DateTime.UtcNow.Add(BlockedReleaseRecheckInterval);
            }
        }

        private async Task<int> ReleaseAbandonedBlockedReservationsAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            IEnumerable<OfflineOutboxRow> blockedRows,
            System.Threading.CancellationToken token)
        {
            if (App.IsSaleCriticalOperationActive || !IsConnected ||
                mirror is not sistemaStock.Helpers.DatabaseHelper concrete)
            {
                return 0;
            }

            // Carts still open in this process are skipped even when the other checks would allow
            // release.
            var live = new HashSet<string>(
                LiveCartIdsProvider(), StringComparer.Ordinal);
            int released = 0;
            foreach (var listed in blockedRows.Where(r =>
                         NormalizeCommandType(r.CommandType) == "CART_STOCK_TARGETS" &&
                         IsOwnOutboxRow(r)))
            {
                // Stops the loop as soon as a sale-critical operation starts; rows not yet reached
                // are left for a later pass.
                if (App.IsSaleCriticalOperationActive) break;
                var cart = CartPayload(listed);
                if (cart == null || live.Contains(cart.CartId) ||
                    !BlockedReleaseIsDue(listed.Id))
                {
                    continue;
                }
                try
                {
                    // Re-read the exact committed row.
                    var current = await mirror.QueryAsync<OfflineOutboxRow>(
                        "SELECT * FROM CloudOfflineOutbox WHERE Id=@Id",
                        new { listed.Id }, token).ConfigureAwait(false);
                    var row = current.SingleOrDefault();
                    // The row is re-read because the listed copy may be stale; a row no longer
                    // blocked is left alone.
                    if (row == null || row.Status != "blocked") continue;
                    if (!await ReservationCanBeReleasedAsync(mirror, row, token).ConfigureAwait(false))
                    {
                        // A row that cannot be released yet is not checked again until
                        // BlockedReleaseRecheckInterval has passed.
                        PostponeBlockedRelease(listed.Id);
                        continue;
                    }
                    await ReleaseReservationAsync(mirror, row, token).ConfigureAwait(false);
                    // The dismissal reuses the token of the row just re-read, so it fails if the
                    // row changed while the stock was returned.
                    await CommitReviewedDecisionAsync(concrete, new CloudOfflineBlockedCommand
                    {
                        Id = row.Id,
                        DecisionToken = DecisionToken(row)
                    }, "dismissed", token).ConfigureAwait(false);
                    released++;
                    AppLog.Info("CloudOffline", "ReservaBloqueadaLiberada",
                        "Se devolvió automáticamente el stock de una reserva de carrito bloqueada que dejó un proceso cerrado de este equipo.",
                        "OK",
                        extra: new Dictionary<string, string>
                        {
                            ["Alias"] = _tenantAlias,
                            ["CartId"] = cart.CartId,
                            ["OutboxId"] = row.Id.ToString(CultureInfo.InvariantCulture),
                            ["Productos"] = cart.Targets.Count.ToString(CultureInfo.InvariantCulture),
                            ["Unidades"] = cart.Targets.Values.Sum().ToString(CultureInfo.InvariantCulture)
                        });
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only cancellation of this token propagates; other cancellations are treated
                    // as failures of this row.
                    throw;
                }
                catch (Exception ex)
                {
                    bool first;
                    // The warning is logged once per outbox id; later failures of the same row are
                    // silent.
                    lock (_blockedReleaseReported) first = _blockedReleaseReported.Add(listed.Id);
                    if (first)
                    {
                        AppLog.Advertencia("CloudOffline", "ReservaBloqueadaLiberacion",
                            "No se pudo devolver automáticamente el stock de una reserva de carrito bloqueada; se conserva bloqueada para revisión.",
                            "FALLA",
                            extra: new Dictionary<string, string>
                            {
                                ["Alias"] = _tenantAlias,
                                ["CartId"] = cart.CartId,
                                ["OutboxId"] = listed.Id.ToString(CultureInfo.InvariantCulture),
                                ["Detalle"] = ex.Message
                            });
                    }
                }
            }
            return released;
        }

        private async Task ReleaseReservationAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            OfflineOutboxRow row,
            System.Threading.CancellationToken token)
        {
            // The releasability check runs again here because this method can be called without a
            // preceding check.
            if (!await ReservationCanBeReleasedAsync(mirror, row, token).ConfigureAwait(false) ||
                mirror is not sistemaStock.Helpers.DatabaseHelper localDb || _onlineDb == null)
            {
                throw new InvalidOperationException(
                    "No se pudo comprobar que la reserva esté abandonada. Se conservó.");
            }

            var cart = CartPayload(row)!;
            var remote = await ReceiptAsync(_onlineDb, cart.CartId, token).ConfigureAwait(false);
            var local  = await ReceiptAsync(mirror, cart.CartId, token).ConfigureAwait(false);
            // Remote must be the atomic authority: if it reports a write after the local
            // snapshot/releasability check, stop before writing a stale local mirror.
            if (await _onlineDb.ReleaseAbandonedCartReservationAsync(
                cart.CartId, remote, _deviceId, _tenantAlias, _scopedSucursalId, token)
                .ConfigureAwait(false) ==
                sistemaStock.Helpers.DatabaseHelper.CartReleaseResult.RequiresReview)
            {
                throw new InvalidOperationException(
                    "La reserva cambió en la nube. Volvé a consultar.");
            }
            if (await localDb.ReleaseAbandonedCartReservationAsync(
                cart.CartId, local, _deviceId, _tenantAlias, _scopedSucursalId, token)
                .ConfigureAwait(false) ==
                sistemaStock.Helpers.DatabaseHelper.CartReleaseResult.RequiresReview)
            {
                throw new InvalidOperationException(
                    "La reserva local requiere revisión. Se conservó la operación.");
            }
        }

        private static async Task<int> CountPendingStockOutboxAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            System.Threading.CancellationToken cancellationToken)
        {
            // Counts queued stock-affecting commands that are neither synced nor dismissed.
            return await mirror.ExecuteScalarAsync<int>(
                                   "SELECT COUNT(*) FROM CloudOfflineOutbox " +
                                   "WHERE COALESCE(Status, '') NOT IN ('synced', 'dismissed') " +
                                   "AND CommandType IN ('SALE_CREATE','REMITO_CREATE','REMITO_VOID','PRODUCT_UPSERT','CART_STOCK_TARGETS')",
                                   null,
                                   cancellationToken)
                               .ConfigureAwait(false);
        }
    }
}
