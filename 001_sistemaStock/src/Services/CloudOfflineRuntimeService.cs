/*
 * Runs the cloud continuity runtime as a hosted background service. It keeps a local SQLite mirror
 * of the tenant's cloud data, opened with a key from a key file, and decides for every database
 * call whether it runs online or on that mirror. Local writes leave commands in a mirror outbox,
 * and those commands are replayed against the cloud once a connection exists. ExecuteAsync loops
 * over RunCycleAsync under a sync gate; each pass renews the branch writer lease, seeds the mirror
 * or drains the outbox, refreshes stock and support resolutions, and publishes a status snapshot.
 * The writer lease is stored in the cloud and copied into the mirror, so an offline restart can
 * keep writing. Blocked outbox rows are described for the user and can be retried, dismissed or
 * released, but only while the row still matches the decision token the user saw.
 */
using Dapper;
using System;
using System.Collections.Generic;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace sistemaStock.Services
{
    public sealed partial class CloudOfflineRuntimeService : BackgroundService
    {
        /// <summary>
        /// Policy under which only one device per branch may hold the offline writer lease;
        /// RenewWriterLeaseAsync grants the lease unconditionally under any other policy value.
        /// </summary>
        private const string DefaultWriterPolicy = "single_device_per_branch";

        /// <summary>
        /// Connection string of the cloud database; _onlineDb below is the helper that every cloud
        /// read and replay in this class goes through.
        /// </summary>
        private readonly string _onlineConnectionString;
        private readonly ConnectionMonitor? _monitor;
        private readonly int? _maxConcurrentOps;
        private readonly string _tenantAlias;
        private readonly bool _enabled;
        private readonly int _historyDays;
        private readonly string _writerPolicy;
        /// <summary>
        /// _branchId and _scopedSucursalId are separate fields; the lease, presence keys, outbox
        /// ownership checks and new outbox rows all use _scopedSucursalId.
        /// </summary>
        private readonly int _branchId;
        private readonly int _scopedSucursalId;
        private readonly string _branchName;
        private readonly string _catalogMode;
        private readonly bool _scopeBySucursal;
        /// <summary>
        /// Identity of this device; it is compared with outbox rows, cart owners and lease rows to
        /// decide what this PC may retry, release or write.
        /// </summary>
        private readonly string _deviceId;
        private readonly string _deviceLabel;
        private readonly DatabaseHelper _onlineDb;
        private readonly IDatabaseHelper _mirrorDbProxy;
        /// <summary>
        /// The mirror directory holds the live mirror, its key file and the "mirror.staging.*"
        /// files that a seed writes before it swaps them in.
        /// </summary>
        private readonly string _mirrorDirectory;
        private readonly string _mirrorDecryptedPath;
        private readonly string _mirrorEncryptedPath;
        private readonly string _mirrorSecurePath;
        private readonly string _mirrorKeyPath;

        /// <summary>
        /// Null until OpenExistingMirrorAsync or a seed publishes a set-up mirror; it is volatile
        /// because routing and snapshot code on other threads read it without taking a lock.
        /// </summary>
        private volatile DatabaseHelper? _mirrorDb;
        /// <summary>
        /// Replaced as a whole by RefreshSnapshotAsync, which builds the next record with a
        /// with-expression and raises SnapshotChanged only when the new record differs.
        /// </summary>
        private volatile CloudOfflineSnapshot _snapshot;
        /// <summary>
        /// Path of the mirror file currently in use; CleanupOldMirrorStagingFiles compares it with
        /// the previous path before deleting old mirror files.
        /// </summary>
        private volatile string _activeMirrorPath;
        /// <summary>
        /// Loaded once per process by OpenExistingMirrorAsync with ??=, creating the key file when
        /// it does not exist.
        /// </summary>
        private byte[]? _mirrorKey;
        /// <summary>
        /// Set to true only after the mirror has finished schema setup and _mirrorDb points at it.
        /// </summary>
        private volatile bool _mirrorReady;
        /// <summary>
        /// While a seed swaps mirror files, RefreshSnapshotAsync keeps the previous counts instead
        /// of querying the mirror, unless it is called with force.
        /// </summary>
        private volatile bool _mirrorSwapInProgress;
        /// <summary>
        /// While this is true and the runtime is connected, ResolveInvocation refuses writes with a
        /// retryable pause, except critical writes that get a local plan.
        /// </summary>
        private volatile bool _writesPausedForSync;
        /// <summary>
        /// Set when a cart finds a product whose mirror id differs from its cloud id;
        /// ValidateCartMirrorIdentityAsync sets it just before throwing.
        /// </summary>
        private bool _mirrorIdentityConflict;
        private bool _mirrorCloudOfflineSchemaEnsured;
        private bool _onlineCloudOfflineSchemaEnsured;
        private int _mirrorRefreshInProgress;
        private int _mirrorStockRefreshRunning;
        private int _mirrorStockRefreshCursor;
        /// <summary>
        /// The cancellation source of the seed now running; RegisterActiveMirrorSeed and
        /// ClearActiveMirrorSeed change it only under _mirrorSeedCancellationLock.
        /// </summary>
        private CancellationTokenSource? _activeMirrorSeedCts;
        /// <summary>
        /// Restored from the mirror's "last_seed_utc" state row; null makes the published snapshot
        /// report the mirror as stale.
        /// </summary>
        private DateTime? _lastMirrorSeedUtc;
        private DateTime? _lastSyncUtc;
        private DateTime? _lastSyncedSaleDateRepairUtc;
        private string? _lastPublishedBlockedReport;
        /// <summary>
        /// True when this device may write offline; it is set by lease renewal while connected, or
        /// by RestoreWriterLeaseAsync from the copy kept in the mirror.
        /// </summary>
        private volatile bool _writerLeaseGranted;
        /// <summary>
        /// False means the mirror's copy of the lease is out of date; PersistWriterLeaseStateAsync
        /// writes the copy and sets this flag back to true.
        /// </summary>
        private bool _writerLeaseRecordStored;
        private DateTime? _writerLeaseExpiresAtUtc;
        /// <summary>
        /// Start of the current offline writing window; it is set at the first connection loss
        /// while holding the lease and cleared by each renewal, and CanWriteOffline checks it
        /// against OfflineWriterSessionMaxAge.
        /// </summary>
        private DateTime? _offlineWriterSessionStartedUtc;
        /// <summary>
        /// Time of the last successful cloud renewal; it is stored with the lease so a restored
        /// lease can be aged from it.
        /// </summary>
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
            // Trims and lower-cases before replacing characters, so " Sucursal Centro " becomes
            // "sucursal_centro"; letters outside ASCII such as 'ñ' count as letters and stay.
            var trimmed = (alias ?? string.Empty).Trim().ToLowerInvariant();
            // A blank alias gets a fixed folder name instead of an empty path segment, which would
            // point at the mirror directory's parent.
            if (trimmed.Length == 0) return "sin-alias";
            var chars = trimmed.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray();
            return new string(chars);
        }

        /// <summary>
        /// Converts boxed values as they arrive in invocation arguments: long and int are taken
        /// directly, text is parsed, and any other IConvertible goes through its own conversion;
        /// every failure returns false with result 0.
        /// </summary>
        private static bool TryConvertToInt64(object? value, out long result)
        {
            switch (value)
            {
                // A null argument is never an id, so callers skip it instead of treating it as
                // product 0.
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
                    // The text is trimmed and parsed with NumberStyles.Integer under the invariant
                    // culture, so "  42 " gives 42, while "4.5" and "1,000" both fail.
                    return long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
                // Other convertible values convert here: a bool true gives 1 and a double is
                // rounded by the conversion instead of failing, while a DateTime throws
                // InvalidCastException and ends as false.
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
                // Values that are not IConvertible, such as a Guid, cannot be read as an id.
                default:
                    result = 0;
                    return false;
            }
        }

        /// <summary>
        /// Same conversion rules as TryConvertToInt64, but for decimals; int and long need no case
        /// of their own because their IConvertible conversion to decimal is exact.
        /// </summary>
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
                    // NumberStyles.Number under the invariant culture accepts a '.' decimal point
                    // and ',' group separators, so "1,234.5" gives 1234.5.
                    return decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out result);
                // A double NaN or infinity throws OverflowException in the conversion and comes
                // back as false with 0.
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
            // A blank payload is treated the same way as unreadable JSON: no id is present.
            if (string.IsNullOrWhiteSpace(payloadJson)) return false;
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(payloadJson);
                // Only an object root can carry the property; a JSON array or scalar root never
                // matches.
                if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
                // The first property whose name matches, ignoring case, decides the result; any
                // later property with the same name is never looked at.
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase)) continue;
                    // {"localRemitoId": 17} and {"localRemitoId": "17"} both match id 17, while
                    // 17.5 fails TryGetInt64 and returns false.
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
                // Malformed JSON returns false, so a search for a pending command simply skips
                // that row instead of failing.
                return false;
            }
        }

        /// <summary>
        /// Applies a user's retry or dismissal to one blocked row inside one mirror transaction and
        /// returns the rows changed, 0 or 1; it throws when the row is no longer the one the user
        /// reviewed.
        /// </summary>
        private static Task<int> CommitReviewedDecisionAsync(
            sistemaStock.Helpers.DatabaseHelper mirror,
            CloudOfflineBlockedCommand selected,
            string status,
            System.Threading.CancellationToken token)
            => mirror.RunInTransactionAsync(async (connection, transaction) =>
            {
                // The row is read again inside the transaction, so the token check and the update
                // below see the same committed state.
                var current = await connection.QuerySingleOrDefaultAsync<OfflineOutboxRow>(
                    new CommandDefinition(
                        "SELECT * FROM CloudOfflineOutbox WHERE Id=@Id",
                        new { selected.Id }, transaction, cancellationToken: token));
                // A missing row, a row that is no longer blocked, or any change in status,
                // attempts, update time or error since it was listed makes the token differ, and
                // the user has to reload first.
                if (current == null || current.Status != "blocked" || DecisionToken(current) != selected.DecisionToken)
                    throw new InvalidOperationException("La operación cambió. Volvé a consultar antes de repetir la decisión.");
                // The extra Status='blocked' guard makes the update a no-op if the row changed
                // anyway; going back to 'pending' resets Attempts to 0, so the retry starts with
                // its full count.
                var changed = await connection.ExecuteAsync(new CommandDefinition(@"
            UPDATE CloudOfflineOutbox SET Status=@Status,
                Attempts=CASE WHEN @Status='pending' THEN 0 ELSE Attempts END,
                UpdatedAtUtc=@Now WHERE Id=@Id AND Status='blocked'",
                    new { selected.Id, Status = status, Now = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow) },
                    transaction,
                    cancellationToken: token));
                // The adoption record is dropped only for a dismissal that actually changed a row,
                // so a no-op update leaves it in place.
                if (changed > 0 && status == "dismissed")
                    await DropAdoptionRecordIfUnusedAsync(connection, transaction, current, token)
                        .ConfigureAwait(false);
                return changed;
            }, token);

        /// <summary>
        /// Builds a one-line summary of a blocked sale or budget for the user, such as a total
        /// followed by "Coca ×2, Pan ×1.5 y 3 más"; other command types get an empty string.
        /// </summary>
        private static async Task<string> DescribeSaleContentAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            OfflineOutboxRow row,
            System.Threading.CancellationToken token)
        {
            string command = NormalizeCommandType(row.CommandType);
            // Only sale and budget creations have a local sale to describe.
            if (command != "SALE_CREATE" && command != "PRESUPUESTO_CREATE") return string.Empty;
            try
            {
                // A payload without a sale id gives 0, and then no query runs and the total stays
                // null.
                long saleId = System.Text.Json.JsonSerializer.Deserialize<OfflineSalePayload>(
                    row.PayloadJson, JsonOptions)?.LocalSaleId ?? 0;

                // The sale must match both the local id and the row's EntitySyncId, so a sale row
                // that is not this command's own is not described.
                decimal? total = saleId <= 0
                    ? null
                    : await mirror.ExecuteScalarAsync<decimal?>(
                        "SELECT TotalFinal FROM Ventas WHERE Id=@Id AND OfflineSyncId=@SyncId",
                        new { Id = saleId, SyncId = row.EntitySyncId }, token).ConfigureAwait(false);
                if (total == null)
                {
                    // A missing or non-matching sale gives a fixed message instead of an empty
                    // description.
                    return "Los datos de la venta ya no están en esta PC.";
                }

                // The LEFT JOIN keeps lines whose product row no longer exists; they are shown
                // under the generic name "Producto".
                var lines = (await mirror.QueryAsync<BlockedSaleLine>(
                    "SELECT p.Articulo, i.Cantidad " +
                    "FROM VentaItems i LEFT JOIN Productos p ON p.Id=i.ProductoId " +
                    "WHERE i.VentaId=@Id ORDER BY i.Id", new { Id = saleId }, token).ConfigureAwait(false)).ToList();
                // At most two lines are listed with their quantity formatted "0.###", so 1.5000
                // shows as "1.5" and 2 as "2"; a sale with 5 lines adds " y 3 más".
                string preview = string.Join(", ", lines.Take(2).Select(item =>
                    $"{(string.IsNullOrWhiteSpace(item.Articulo) ? "Producto" : item.Articulo.Trim())} ×{item.Cantidad:0.###}"));
                if (lines.Count > 2) preview += $" y {lines.Count - 2} más";
                return string.IsNullOrEmpty(preview)
                    ? "Total " + total.Value.ToCurrencyClean()
                    : "Total " + total.Value.ToCurrencyClean() + " · " + preview;
            }
            catch (OperationCanceledException)
            {
                // Cancellation still propagates; any other failure yields an empty description, so
                // one unreadable row does not fail the whole blocked list.
                throw;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Decides whether a failure of a replayed command is a transient database or network fault
        /// that may be retried; only five command types qualify at all.
        /// </summary>
        internal static bool IsControlledRetry(string command, string error)
        {
            string normalized = NormalizeCommandType(command);
            // Fiscal requests, cash session commands, remito voids and cart reservations never
            // count as controlled retries, whatever the error says.
            if (normalized != "SALE_CREATE" && normalized != "PRESUPUESTO_CREATE" &&
                normalized != "REMITO_CREATE" && normalized != "CLIENT_UPSERT" &&
                normalized != "PRODUCT_UPSERT")
            {
                return false;
            }

            // The text is lower-cased once, so the ordinal prefix checks below act as
            // case-insensitive checks.
            string text = (error ?? "").ToLowerInvariant();
            // Business errors come first: a message that mentions a conflict, missing data, a
            // partial copy or a rebuild is never retried, even if it also mentions a timeout.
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

            // "The command timeout expired ..." loses its leading "the ", so it starts with
            // "command timeout" and matches the first prefix.
            if (text.StartsWith("the command timeout expired", StringComparison.Ordinal))
            {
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
            // A prefix match such as "lock wait timeout exceeded" qualifies, and so does
            // connectivity wording found anywhere in the text.
            return controlledPrefixes.Any(prefix =>
                       text.StartsWith(prefix, StringComparison.Ordinal)) ||
                   IsConnectivityErrorText(text);
        }

        /// <summary>
        /// Unlike the prefix list in IsControlledRetry, these checks look for the wording anywhere
        /// in the message; null or blank text is never a connectivity error.
        /// </summary>
        internal static bool IsConnectivityErrorText(string? error)
        {
            if (string.IsNullOrWhiteSpace(error)) return false;
            var lower = error.ToLowerInvariant();
            // The shared client connectivity check gets the lower-cased text first; the extra
            // phrases include the runtime's own Spanish "no connection" message.
            return ErrorReportHelper.IsClientConnectivityMessage(lower) ||
                   lower.Contains("connection reset") ||
                   lower.Contains("connection was closed") ||
                   lower.Contains("connection timeout") ||
                   lower.Contains("timeout expired") ||
                   lower.Contains("no hay conexión con el servidor de datos");
        }

        /// <summary>
        /// Builds the LastError text stored for a failed replay; it only rewrites failures whose
        /// database outcome is unknown, and every other exception keeps its own message.
        /// </summary>
        internal static string DescribeOutboxFailure(string command, Exception error)
        {
            if (!DatabaseOutcomeUnknownException.Contains(error)) return error.Message;
            // ToString includes the whole inner-exception chain, so a business word in any cause
            // keeps the outer message unchanged.
            string chain = error.ToString().ToLowerInvariant();
            if ((new[] { "conflicto", "no existe", "no se encontró", "no coinciden", "parcial",
                         "reconstruir", "no pertenece" })
                .Any(word => chain.Contains(word, StringComparison.Ordinal)))
                return error.Message;
            // The first inner cause that qualifies as a controlled retry goes in front, as in
            // "Lock wait timeout exceeded | <outer message>", so a prefix check on the stored text
            // sees the transient cause first.
            for (Exception? cause = error.InnerException; cause != null; cause = cause.InnerException)
            {
                if (IsControlledRetry(command, cause.Message))
                {
                    return cause.Message + " | " + error.Message;
                }
            }
            return error.Message;
        }

        /// <summary>
        /// True for outbox rows that only edit an existing entity: a client upsert flagged as an
        /// update, or a product upsert flagged as an update that carries no stock change (a null or
        /// zero StockDelta).
        /// </summary>
        private static bool IsEditUpdate(OfflineOutboxRow row)
        {
            try
            {
                var command = NormalizeCommandType(row.CommandType);
                // Command types other than the two upserts are never edits; unreadable JSON counts
                // as not an edit.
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

        /// <summary>
        /// An edit may be discarded unless it edits a product that was itself created offline; in
        /// that case the product row still has to reach the cloud.
        /// </summary>
        private static bool IsDiscardableUpdate(OfflineOutboxRow row)
        {
            if (!IsEditUpdate(row)) return false;
            try
            {
                // The payload is read a second time only for product upserts; a client edit is
                // always discardable once IsEditUpdate accepts it.
                return NormalizeCommandType(row.CommandType) != "PRODUCT_UPSERT" ||
                       System.Text.Json.JsonSerializer.Deserialize<OfflineProductPayload>(
                           row.PayloadJson, JsonOptions)?.CreatedOffline != true;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a cart reservation payload and accepts it only when the cart id is a 32-digit "N"
        /// Guid equal to the row's EntitySyncId, the revision is positive and every target has a
        /// positive product id and a non-negative quantity.
        /// </summary>
        private static sistemaStock.Helpers.CartStockReplayPayload? CartPayload(OfflineOutboxRow row)
        {
            try
            {
                var payload = System.Text.Json.JsonSerializer.Deserialize<sistemaStock.Helpers.CartStockReplayPayload>(
                    row.PayloadJson, JsonOptions);
                // An empty Targets map passes these checks, because All is true on an empty set; a
                // missing map does not pass.
                if (payload == null || !Guid.TryParseExact(payload.CartId, "N", out _) ||
                    payload.CartId != row.EntitySyncId || payload.Revision <= 0 ||
                    payload.Targets == null || !payload.Targets.All(p => p.Key > 0 && p.Value >= 0)) return null;
                return payload;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }

        /// <summary>
        /// Reads the reservation receipt stored under "cart_stock_reserved:&lt;cartId&gt;" from the
        /// database it is given, so the same call reads the mirror's receipt and the cloud's
        /// receipt.
        /// </summary>
        private static async Task<sistemaStock.Helpers.DatabaseHelper.CartStockReceipt?> ReceiptAsync(
            sistemaStock.Helpers.IDatabaseHelper db, string cartId, System.Threading.CancellationToken token)
        {
            string? json = await db.ExecuteScalarAsync<string>(
                "SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey=@Key",
                new { Key = "cart_stock_reserved:" + cartId }, token).ConfigureAwait(false);
            // A missing row and unreadable JSON both give null, which every caller treats as
            // "nothing to release".
            if (json == null) return null;
            try { return System.Text.Json.JsonSerializer.Deserialize<sistemaStock.Helpers.DatabaseHelper.CartStockReceipt>(json); }
            catch (System.Text.Json.JsonException) { return null; }
        }

        /// <summary>
        /// A cart counts as turned into a document when a sale or remito carries its id as
        /// OfflineSyncId, or when a sale or remito stock-applied marker exists for it; the three
        /// counts are added and any non-zero sum means true.
        /// </summary>
        private static async Task<bool> HasCartDocumentAsync(
            sistemaStock.Helpers.IDatabaseHelper db, string cartId, System.Threading.CancellationToken token)
        {
            return await db.ExecuteScalarAsync<int>(@"
            SELECT (SELECT COUNT(*) FROM Ventas WHERE OfflineSyncId=@Id)
                 + (SELECT COUNT(*) FROM Remitos WHERE OfflineSyncId=@Id)
                 + (SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey IN @Keys)",
                new { Id = cartId, Keys = new[] { "sale_stock_applied:" + cartId, "remito_stock_applied:" + cartId } },
                token).ConfigureAwait(false) != 0;
        }

        /// <summary>
        /// Decides whether a blocked cart reservation is abandoned and may give its stock back; it
        /// returns false at the first check that fails, so every condition below must hold on both
        /// the mirror and the cloud.
        /// </summary>
        private async Task<bool> ReservationCanBeReleasedAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            OfflineOutboxRow row,
            System.Threading.CancellationToken token)
        {
            var cart = CartPayload(row);
            // A reservation is never judged while a sale-critical operation runs, because that
            // sale may be about to use it.
            if (cart == null || App.IsSaleCriticalOperationActive) return false;
            var local = await ReceiptAsync(mirror, cart.CartId, token).ConfigureAwait(false);
            var owner = local?.Owner;
            // The local receipt's owner must equal the payload's owner and be this device, tenant
            // and branch, and the process that owns it must have ended.
            if (owner == null || cart.Owner != owner || owner.DeviceId != _deviceId ||
                owner.TenantAlias != _tenantAlias || owner.BranchId != _scopedSucursalId ||
                !owner.ProcessHasEnded()) return false;
            // A cart that already became a local sale or remito keeps its reservation.
            if (await HasCartDocumentAsync(mirror, cart.CartId, token).ConfigureAwait(false)) return false;
            // Any other outbox row for this cart, in any status, means the cart led to more work
            // and its stock is still in use.
            if (await mirror.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CloudOfflineOutbox\r\n" +
                "WHERE EntitySyncId=@Id AND CommandType<>'CART_STOCK_TARGETS'",
                new { Id = cart.CartId }, token).ConfigureAwait(false) != 0) return false;
            var remote = await ReceiptAsync(_onlineDb, cart.CartId, token).ConfigureAwait(false);
            // Both receipts must exist with a positive revision; a cloud receipt that is missing,
            // unreadable or at revision 0 stops the release.
            if (local.Revision <= 0 || remote == null || remote.Revision <= 0) return false;
            // The same check runs on the mirror with the local receipt and on the cloud with the
            // remote receipt.
            foreach (var (Db, Receipt) in new[] {
                    (Db: mirror, Receipt: local),
                    (Db: (sistemaStock.Helpers.IDatabaseHelper)_onlineDb, Receipt: remote)
                })
            {
                // A receipt at revision long.MaxValue passes only when its targets are empty and
                // that database holds a "cart_stock_released" marker for the cart; null targets
                // make Count compare as not 0 and fail.
                if (Receipt.Revision == long.MaxValue &&
                    (Receipt.Targets?.Count != 0 ||
                     await Db.ExecuteScalarAsync<int>(
                         "SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey=@Key",
                         new { Key = "cart_stock_released:" + cart.CartId }, token).ConfigureAwait(false) == 0))
                    return false;
            }
            // The cloud receipt must have the same owner, compared with ==, and both receipts need
            // well-formed targets: positive product ids and non-negative quantities.
            bool receiptIsSafe(sistemaStock.Helpers.DatabaseHelper.CartStockReceipt? receipt)
                => receipt?.Owner == owner && receipt.Targets != null && local.Targets != null &&
                   receipt.Targets.All(p => p.Key > 0 && p.Value >= 0) &&
                   local.Targets.All(p => p.Key > 0 && p.Value >= 0);
            // The last check asks the cloud whether the cart already became a document there.
            return receiptIsSafe(remote) &&
                   !await HasCartDocumentAsync(_onlineDb, cart.CartId, token).ConfigureAwait(false);
        }

        /// <summary>
        /// A row belongs to this runtime only when device, tenant alias and branch all match
        /// exactly; only such rows are retried or released automatically.
        /// </summary>
        private bool IsOwnOutboxRow(OfflineOutboxRow row)
        {
            return row.DeviceId == _deviceId &&
                   row.TenantAlias == _tenantAlias &&
                   row.SucursalId == _scopedSucursalId;
        }

        /// <summary>
        /// Picks blocked cart reservations that failed only because a product had no cloud id; the
        /// two fragments match the message SyncCartStockTargetsAsync throws, compared
        /// case-sensitively.
        /// </summary>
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

        /// <summary>
        /// Allows one automatic retry per cart revision: the claim is a state row keyed
        /// "cart_identity_retry:&lt;cartId&gt;:&lt;revision&gt;", so cart "abc" at revision 3 uses
        /// "cart_identity_retry:abc:3" and a new revision can claim again.
        /// </summary>
        private static async Task<bool> TryClaimCartIdentityRetryAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            OfflineOutboxRow row,
            System.Threading.CancellationToken token)
        {
            // An invalid payload is never retried.
            var payload = CartPayload(row);
            if (payload == null)
            {
                return false;
            }

            // A cart that has other outbox commands is not retried on its own.
            int operations = await mirror.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CloudOfflineOutbox\r\n" +
                "WHERE EntitySyncId=@Id AND CommandType<>'CART_STOCK_TARGETS'",
                new { Id = payload.CartId }, token).ConfigureAwait(false);
            if (operations != 0) return false;

            string key = CartIdentityRetryMarkerPrefix + payload.CartId + ":" + payload.Revision;
            int retried = await mirror.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey=@Key",
                new { Key = key }, token).ConfigureAwait(false);
            // An existing marker means this revision already had its retry.
            if (retried != 0)
            {
                return false;
            }

            // INSERT OR IGNORE leaves an existing marker untouched instead of failing; the value
            // stored is the outbox row id that claimed it.
            await mirror.ExecuteAsync(
                "INSERT OR IGNORE INTO CloudOfflineSyncState (StateKey, StateValue, UpdatedAtUtc) " +
                "VALUES (@Key, @Value, CURRENT_TIMESTAMP)",
                new { Key = key, Value = row.Id.ToString(CultureInfo.InvariantCulture) },
                token).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// A row is due when it was never postponed or its recheck time has passed; the dictionary
        /// is also the lock object, because several passes may touch it.
        /// </summary>
        private bool BlockedReleaseIsDue(long rowId)
        {
            lock (_blockedReleaseNextCheckUtc)
            {
                return !_blockedReleaseNextCheckUtc.TryGetValue(rowId, out var next) ||
                    DateTime.UtcNow >= next;
            }
        }

        /// <summary>
        /// The next check of this row moves to now plus BlockedReleaseRecheckInterval, so an
        /// unreleasable reservation is not examined again on every pass.
        /// </summary>
        private void PostponeBlockedRelease(long rowId)
        {
            lock (_blockedReleaseNextCheckUtc)
            {
                _blockedReleaseNextCheckUtc[rowId] = DateTime.UtcNow.Add(BlockedReleaseRecheckInterval);
            }
        }

        /// <summary>
        /// Gives back the stock of blocked cart reservations that a closed process of this device
        /// left behind and returns how many were released; each one is released and then dismissed.
        /// </summary>
        private async Task<int> ReleaseAbandonedBlockedReservationsAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            IEnumerable<OfflineOutboxRow> blockedRows,
            System.Threading.CancellationToken token)
        {
            // Nothing happens while a sale-critical operation runs, while offline, or when the
            // mirror is not a concrete DatabaseHelper, which CommitReviewedDecisionAsync needs for
            // its transaction.
            if (App.IsSaleCriticalOperationActive || !IsConnected ||
                mirror is not sistemaStock.Helpers.DatabaseHelper concrete)
            {
                return 0;
            }

            // Carts still open in this process are never released, whatever their receipts say.
            var live = new HashSet<string>(
                LiveCartIdsProvider(), StringComparer.Ordinal);
            int released = 0;
            // Only cart reservations owned by this device, tenant and branch are considered.
            foreach (var listed in blockedRows.Where(r =>
                         NormalizeCommandType(r.CommandType) == "CART_STOCK_TARGETS" &&
                         IsOwnOutboxRow(r)))
            {
                // The sale check runs again for each row, so a sale that starts during the loop
                // stops it and the remaining rows wait for a later pass.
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
                    // A row that is gone or no longer blocked is skipped without a postponement.
                    if (row == null || row.Status != "blocked") continue;
                    // A reservation that is not releasable yet is postponed, so its cloud reads
                    // are not repeated on every pass.
                    if (!await ReservationCanBeReleasedAsync(mirror, row, token).ConfigureAwait(false))
                    {
                        PostponeBlockedRelease(listed.Id);
                        continue;
                    }
                    // The stock goes back first, and only then is the row dismissed, with a token
                    // built from the row just re-read.
                    await ReleaseReservationAsync(mirror, row, token).ConfigureAwait(false);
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
                    // Only cancellation of this method's own token propagates; any other failure,
                    // including a cancellation from elsewhere, is logged below.
                    throw;
                }
                catch (Exception ex)
                {
                    // The warning is logged once per row id for the process; the row is not
                    // postponed, so the next pass tries it again without logging again.
                    bool first;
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

        /// <summary>
        /// Releases one abandoned cart reservation, first in the cloud and then in the mirror, and
        /// throws when the reservation cannot be proven abandoned or either side asks for review.
        /// </summary>
        private async Task ReleaseReservationAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            OfflineOutboxRow row,
            System.Threading.CancellationToken token)
        {
            // The full releasability check runs again here, so a user-triggered release gets the
            // same checks as the automatic one.
            if (!await ReservationCanBeReleasedAsync(mirror, row, token).ConfigureAwait(false) ||
                mirror is not sistemaStock.Helpers.DatabaseHelper localDb || _onlineDb == null)
            {
                throw new InvalidOperationException(
                    "No se pudo comprobar que la reserva esté abandonada. Se conservó.");
            }

            // The payload is known to be valid because the check above returns true only for a
            // valid payload.
            var cart = CartPayload(row)!;
            // Both receipts are read again just before the release and handed to each database's
            // release call.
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
            // The mirror is released only after the cloud accepted the release; a cloud refusal
            // leaves the mirror untouched.
            if (await localDb.ReleaseAbandonedCartReservationAsync(
                cart.CartId, local, _deviceId, _tenantAlias, _scopedSucursalId, token)
                .ConfigureAwait(false) ==
                sistemaStock.Helpers.DatabaseHelper.CartReleaseResult.RequiresReview)
            {
                throw new InvalidOperationException(
                    "La reserva local requiere revisión. Se conservó la operación.");
            }
        }

        /// <summary>
        /// Counts unfinished stock-moving commands: sales, remitos, remito voids, product upserts
        /// and cart reservations in any status except synced or dismissed, including blocked rows
        /// and a null status.
        /// </summary>
        private static async Task<int> CountPendingStockOutboxAsync(
            sistemaStock.Helpers.IDatabaseHelper mirror,
            System.Threading.CancellationToken cancellationToken)
        {
            // Callers take a non-zero count as a reason not to overwrite mirror stock with cloud
            // values or to confirm a cart online.
            return await mirror.ExecuteScalarAsync<int>(
                                   "SELECT COUNT(*) FROM CloudOfflineOutbox " +
                                   "WHERE COALESCE(Status, '') NOT IN ('synced', 'dismissed') " +
                                   "AND CommandType IN ('SALE_CREATE','REMITO_CREATE','REMITO_VOID','PRODUCT_UPSERT','CART_STOCK_TARGETS')",
                                   null,
                                   cancellationToken)
                               .ConfigureAwait(false);
        }
        /// <summary>
        /// Keys and codes below name rows of CloudOfflineSyncState and LastError values that both
        /// the mirror and the cloud use.
        /// </summary>
        private const string SupportResolutionStateKeyPrefix = "support_resolution:";
        /// <summary>
        /// A blocked row whose LastError is this code is left out of the blocked count and out of
        /// the unresolved-history check.
        /// </summary>
        private const string SupportResolvedErrorCode = "SOPORTE_RESUELTO";
        /// <summary>
        /// This LastError code is reported to the user as a row that support must review.
        /// </summary>
        private const string SupportClearableBlockErrorCode = "SOPORTE_REVISION";
        private const string BlockedReportStateKeyPrefix = "blocked_report:";
        /// <summary>
        /// Prefix of the one-retry-per-revision markers written by TryClaimCartIdentityRetryAsync.
        /// </summary>
        private const string CartIdentityRetryMarkerPrefix = "cart_identity_retry:";
        /// <summary>
        /// The cloud key is "preferred_writer:&lt;branch&gt;", holding the label of the PC
        /// designated to write offline.
        /// </summary>
        private const string PreferredWriterStateKeyPrefix = "preferred_writer:";
        /// <summary>
        /// Presence keys are "writer_presence:&lt;branch&gt;:&lt;device&gt;", so branch 3 and
        /// device "d1" give "writer_presence:3:d1".
        /// </summary>
        private const string WriterPresenceStateKeyPrefix = "writer_presence:";
        /// <summary>
        /// The mirror keeps its copy of the writer lease under this single key.
        /// </summary>
        private const string WriterLeaseStateKey = "writer_lease";
        /// <summary>
        /// The cloud stock read after an online stock change is cancelled after 1500 ms, so a slow
        /// cloud does not hold up the caller for longer.
        /// </summary>
        private const int CartCloudStockReadTimeoutMs = 1500;
        private const int MirrorStockRefreshBatchTimeoutMs = 10000;
        private const int MirrorStockRefreshDefaultBatchSize = 500;
        private const long MirrorStockRefreshSlowWarningMs = 5000;
        /// <summary>
        /// Time between background passes; a restored connection starts an extra pass at once.
        /// </summary>
        private static readonly TimeSpan RuntimeTickInterval = TimeSpan.FromSeconds(30);

        /// <summary>Nombres de comandos tal como se guardan en CloudOfflineOutbox.</summary>
        private static class OfflineCommandTypes
        {
            /// <summary>
            /// The values are stored in upper case and rows are compared after
            /// NormalizeCommandType; the SQL literals in this class, such as the stock-command
            /// list, use the same text.
            /// </summary>
            public const string ClientUpsert = "CLIENT_UPSERT";
            public const string ProductUpsert = "PRODUCT_UPSERT";
            public const string SaleCreate = "SALE_CREATE";
            public const string PresupuestoCreate = "PRESUPUESTO_CREATE";
            public const string CajaSessionOpen = "CAJA_SESSION_OPEN";
            public const string CajaSessionClose = "CAJA_SESSION_CLOSE";
            public const string CajaMovementCreate = "CAJA_MOVEMENT_CREATE";
            public const string AfipRequestEnqueue = "AFIP_REQUEST_ENQUEUE";
            public const string RemitoCreate = "REMITO_CREATE";
            public const string RemitoVoid = "REMITO_VOID";
            public const string CartStockTargets = "CART_STOCK_TARGETS";
        }

        /// <summary>
        /// DateTime.MinValue means no cooldown; MarkConnectionLostFromInvocationFailure pushes the
        /// end forward and a restored connection resets it.
        /// </summary>
        private DateTime _offlineCooldownUntilUtc = DateTime.MinValue;

        /// <summary>Tests may replace these to observe or delay a cloud read of the stock refresh.</summary>
        internal Func<int, CancellationToken, Task>? BeforeMirrorStockCloudReadHook { get; set; }
        internal Func<CancellationToken, Task>? AfterMirrorStockCloudReadHook { get; set; }
        internal DateTime? LastMirrorStockRefreshOkUtc { get; private set; }

        // ── Ciclo de fondo ─────────────────────────────────────────────────────

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // A disabled runtime starts no loop; ResolveInvocation then routes every call online.
            if (!_enabled)
                return;
            // The host waits for ExecuteAsync up to its first await; opening the mirror is left
            // out of the program's start.
            await Task.Yield();

            // A mirror that fails to open is logged and the loop still starts; the pass then sees
            // no ready mirror and seeds one while connected.
            try
            {
                await OpenExistingMirrorAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                AppLog.Error("CloudOffline", "AbrirCopiaLocal",
                    "No se pudo abrir la copia local cloud existente; se reconstruirá al haber conexión.",
                    ex, "FALLA", extra: new Dictionary<string, string> { ["Alias"] = _tenantAlias });
            }

            // The restore handler is attached only while the loop runs and is removed in the
            // finally block.
            if (_monitor != null)
                _monitor.ConnectionRestored += OnMonitorConnectionRestored;
            try
            {
                // Only the first pass reports "startup_async"; every later pass is a "heartbeat".
                var reason = "startup_async";
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        // A failed pass is logged and a snapshot with its message is published
                        // using CancellationToken.None, so the error shows even during shutdown;
                        // the loop continues with the next tick.
                        await RunCycleAsync(reason, stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("CloudOffline", "CicloContinuidad",
                            "Falló un ciclo de la continuidad offline; se reintenta en el próximo.",
                            ex, "FALLA", extra: new Dictionary<string, string> { ["Alias"] = _tenantAlias, ["Motivo"] = reason });
                        await RefreshSnapshotAsync(null, CancellationToken.None, ex.Message).ConfigureAwait(false);
                    }

                    reason = "heartbeat";
                    try
                    {
                        // Cancellation during the wait ends the loop like cancellation during a
                        // pass.
                        await Task.Delay(RuntimeTickInterval, stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
            finally
            {
                if (_monitor != null)
                    _monitor.ConnectionRestored -= OnMonitorConnectionRestored;
            }
        }

        /// <summary>
        /// A restored connection clears the offline cooldown and starts a pass on the thread pool
        /// without waiting for it; if a pass is already running, the sync gate makes this one
        /// return at once.
        /// </summary>
        private void OnMonitorConnectionRestored()
        {
            _offlineCooldownUntilUtc = DateTime.MinValue;
            _ = Task.Run(async () =>
            {
                try
                {
                    // This pass is not tied to the host's stopping token; its failures are only
                    // logged as a warning.
                    await RunCycleAsync("connection_restored", CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia("CloudOffline", "ReconexionSync",
                        "No se pudieron sincronizar los pendientes al volver la conexión.", "FALLA",
                        extra: new Dictionary<string, string> { ["Alias"] = _tenantAlias, ["Detalle"] = ex.Message });
                }
            });
        }

        /// <summary>
        /// One pass of the runtime: lease, mirror seed or outbox replay, periodic refreshes and the
        /// status snapshot. Passes never overlap: a pass that finds the sync gate taken returns.
        /// </summary>
        private async Task RunCycleAsync(string reason, CancellationToken cancellationToken)
        {
            // WaitAsync(0) takes the gate only if it is free, so overlapping triggers drop their
            // pass instead of queuing it.
            if (!await _syncGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
                return;
            try
            {
                // An offline pass only refreshes the snapshot.
                if (IsConnected)
                {
                    // The cloud schema is ensured and the lease renewed before any replay, so
                    // every replay of this pass sees the current lease.
                    await EnsureOnlineCloudOfflineSchemaAsync(cancellationToken).ConfigureAwait(false);
                    await RenewWriterLeaseAsync(cancellationToken).ConfigureAwait(false);
                    if (!IsMirrorReady)
                    {
                        // Without a ready mirror there is no outbox to drain, so the pass seeds
                        // the mirror.
                        await SeedMirrorAsync(false, reason, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Pending commands go to the cloud before the mirror is refreshed, so a
                        // refresh does not overwrite local work that has not been sent.
                        await SyncPendingOutboxAsync(reason, cancellationToken).ConfigureAwait(false);
                        await RefreshMirrorIfStaleAsync(reason, cancellationToken).ConfigureAwait(false);
                        // The stock refresh runs once at least the interval minus the tolerance
                        // has passed since the last one, so a tick that lands slightly before the
                        // interval still triggers it.
                        if (DateTime.UtcNow - _lastMirrorStockRefreshUtc >= MirrorStockRefreshInterval - MirrorStockRefreshTolerance)
                            await RefreshMirrorStockAsync(cancellationToken).ConfigureAwait(false);
                        await SyncSupportResolutionsAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                // The snapshot is rebuilt at the end of every pass, online or offline.
                await RefreshSnapshotAsync(null, cancellationToken, syncGateHeld: true).ConfigureAwait(false);
            }
            finally
            {
                // The gate is released even when a step throws, so the next tick can run.
                _syncGate.Release();
            }
        }

        /// <summary>
        /// Opens the mirror left by an earlier run, so offline work can continue before any
        /// connection, and restores the writer lease it recorded.
        /// </summary>
        private async Task OpenExistingMirrorAsync(CancellationToken cancellationToken)
        {
            // The directory and key are prepared even when no mirror file exists, so a later seed
            // finds both ready.
            Directory.CreateDirectory(_mirrorDirectory);
            _mirrorKey ??= DatabaseEncryption.GetOrCreateKey(_mirrorKeyPath);
            // With neither the secure nor the decrypted file present there is nothing to open; the
            // mirror stays not ready until a seed builds one.
            if (!File.Exists(_mirrorSecurePath) && !File.Exists(_mirrorDecryptedPath))
                return;

            var connectionString = SecureSqliteDatabase.EnsureMirrorDatabase(
                _mirrorSecurePath, _mirrorDecryptedPath, _mirrorEncryptedPath, _mirrorKey);
            // Errors of the mirror connection are reported to OnMirrorDatabaseError.
            var mirror = new DatabaseHelper(connectionString, "SQLite", null, null, SqliteDatabaseRole.CloudMirror);
            mirror.OnConnectionError += OnMirrorDatabaseError;
            // Setup and schema checks finish before the helper is published; _mirrorDb is set
            // before _mirrorReady, so no reader sees ready without a mirror.
            await mirror.EnsureDatabaseSetupAsync(cancellationToken).ConfigureAwait(false);
            await mirror.EnsureCloudOfflineSchemaReadyAsync(cancellationToken).ConfigureAwait(false);
            _mirrorDb = mirror;
            _activeMirrorPath = _mirrorSecurePath;
            _mirrorCloudOfflineSchemaEnsured = true;
            _mirrorReady = true;

            // Missing or unparsable dates stay null, which makes the snapshot report the mirror as
            // stale.
            _lastMirrorSeedUtc = await ReadMirrorSyncStateDateAsync(mirror, "last_seed_utc", cancellationToken).ConfigureAwait(false);
            _lastSyncUtc = await ReadMirrorSyncStateDateAsync(mirror, "last_sync_utc", cancellationToken).ConfigureAwait(false);
            // The lease is restored after the mirror is published, so an offline start can write
            // at once if the stored lease still qualifies.
            await RestoreWriterLeaseAsync(mirror, cancellationToken).ConfigureAwait(false);
            await RefreshSnapshotAsync("Copia local de continuidad lista.", cancellationToken).ConfigureAwait(false);
        }

        private static async Task<DateTime?> ReadMirrorSyncStateDateAsync(DatabaseHelper mirror, string key, CancellationToken cancellationToken)
        {
            var raw = await mirror.ExecuteScalarAsync<string?>(
                "SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey = @Key",
                new { Key = key }, cancellationToken).ConfigureAwait(false);
            // RoundtripKind keeps a trailing "Z" or an offset as written, and the value is then
            // normalized to UTC; text that does not parse gives null.
            return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
                ? NormalizeMirrorStateDateUtc(value)
                : null;
        }

        // ── Estado publicado ──────────────────────────────────────────────────

        /// <summary>
        /// Rebuilds the published snapshot from the runtime flags and the mirror's counts. A
        /// mirror read that fails keeps the previous counts and only records the error.
        /// </summary>
        private async Task RefreshSnapshotAsync(
            string? statusMessage = null,
            CancellationToken cancellationToken = default,
            string? lastError = null,
            bool force = false,
            bool syncGateHeld = false)
        {
            // The previous snapshot's counts are the fallback when the mirror cannot be read.
            var previous = _snapshot;
            var pending = previous.PendingCommands;
            var blocked = previous.BlockedCommands;
            var afip = new AfipPendientesEstado
            {
                Pendientes = previous.PendingAfip,
                ConError = previous.FailedAfip,
                Interrumpidos = previous.ProcessingAfip,
                MasAntiguo = previous.PendingAfipOldestUtc
            };
            var error = lastError;
            var mirror = _mirrorDb;
            // Counts are read only from a ready mirror and not during a file swap, unless the
            // caller forces it.
            if (_enabled && IsMirrorReady && mirror != null && (force || !_mirrorSwapInProgress))
            {
                try
                {
                    // Pending covers pending and failed rows; Blocked leaves out rows that support
                    // marked as resolved.
                    var counts = await mirror.QueryAsync<OutboxCounts>(
                        "SELECT " +
                        "SUM(CASE WHEN Status IN ('pending','failed') THEN 1 ELSE 0 END) AS Pending, " +
                        "SUM(CASE WHEN Status = 'blocked' AND COALESCE(LastError, '') <> @Resolved THEN 1 ELSE 0 END) AS Blocked " +
                        "FROM CloudOfflineOutbox",
                        new { Resolved = SupportResolvedErrorCode }, cancellationToken).ConfigureAwait(false);
                    pending = counts.FirstOrDefault()?.Pending ?? 0;
                    blocked = counts.FirstOrDefault()?.Blocked ?? 0;
                    // Fiscal request counts come from the mirror's AfipPendientes table: pending,
                    // failed and interrupted rows, plus the oldest creation time among them.
                    afip = (await mirror.QueryAsync<AfipPendientesEstado>(
                        "SELECT " +
                        "SUM(CASE WHEN Estado = @Pendiente THEN 1 ELSE 0 END) AS Pendientes, " +
                        "SUM(CASE WHEN Estado = @Error THEN 1 ELSE 0 END) AS ConError, " +
                        "SUM(CASE WHEN Estado = @Procesando THEN 1 ELSE 0 END) AS Interrumpidos, " +
                        "MIN(CASE WHEN Estado IN (@Pendiente, @Error, @Procesando) THEN FechaCreacion END) AS MasAntiguo " +
                        "FROM AfipPendientes",
                        new
                        {
                            Pendiente = (int)AfipPendienteEstado.Pendiente,
                            Error = (int)AfipPendienteEstado.Error,
                            Procesando = (int)AfipPendienteEstado.Procesando
                        }, cancellationToken).ConfigureAwait(false)).FirstOrDefault() ?? new AfipPendientesEstado();
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    error ??= ex.Message;
                }
            }

            var connected = IsConnected;
            // Connected means online; offline, the lease decides between writable and read-only.
            var mode = connected
                ? CloudOfflineMode.Online
                : CanWriteOffline() ? CloudOfflineMode.OfflineWritable : CloudOfflineMode.OfflineReadOnly;
            var next = previous with
            {
                Enabled = _enabled,
                Mode = _enabled ? mode : CloudOfflineMode.Online,
                MirrorReady = IsMirrorReady,
                MirrorStale = _lastMirrorSeedUtc == null || DateTime.UtcNow - _lastMirrorSeedUtc.Value > FrozenMirrorAlertAge,
                IsSynchronizing = _writesPausedForSync,
                HistoryDays = _historyDays,
                WriterPolicy = _writerPolicy,
                PendingCommands = pending,
                BlockedCommands = blocked,
                PendingAfip = afip.Pendientes,
                FailedAfip = afip.ConError,
                ProcessingAfip = afip.Interrumpidos,
                PendingAfipOldestUtc = afip.MasAntiguo,
                StatusMessage = statusMessage ?? DescribeMode(mode, connected),
                LastError = error ?? string.Empty,
                LastSyncUtc = _lastSyncUtc,
                LastMirrorSeedUtc = _lastMirrorSeedUtc
            };
            _snapshot = next;
            // Records compare by value, so listeners are notified only when some published field
            // changed.
            if (next != previous)
                SnapshotChanged?.Invoke(next);
        }

        /// <summary>
        /// Picks the status text: disabled, connected (noting a sync pause), offline without a
        /// mirror, offline writable, or the reason writing is denied.
        /// </summary>
        private string DescribeMode(CloudOfflineMode mode, bool connected)
        {
            if (!_enabled)
                return "Continuidad offline crítica deshabilitada.";
            if (connected)
                return _writesPausedForSync
                    ? "Reconectando y sincronizando operaciones pendientes..."
                    : "Conectado a PRIRATO Nube.";
            if (!IsMirrorReady)
                return "Sin conexión con PRIRATO Nube y sin copia local lista.";
            return mode == CloudOfflineMode.OfflineWritable
                ? "Sin conexión: se trabaja con la copia local y se sincronizará al volver la conexión."
                : GetOfflineWriteDeniedMessage();
        }

        // ── Conexión y permiso de escritura offline ───────────────────────────

        /// <summary>
        /// Called when a cloud call failed for lack of connection: the runtime works offline for
        /// the cooldown, and the monitor is told so that it checks again.
        /// </summary>
        public void MarkConnectionLostFromInvocationFailure()
        {
            // A disabled runtime ignores connection failures.
            if (!_enabled)
                return;
            // The state is read before the cooldown starts, so the session start and snapshot
            // refresh happen only when the runtime counted as connected before this call.
            var wasConnected = IsConnected;
            _offlineCooldownUntilUtc = DateTime.UtcNow.Add(ConnectivityFallbackCooldown);
            // The monitor is told, so its own checks notice the loss without waiting for their
            // next interval.
            _monitor?.ReportConnectivityFailure("CloudOfflineRuntime");
            if (wasConnected)
            {
                // The offline writing window starts at the first loss while holding the lease;
                // later losses in the same window do not restart it.
                if (_offlineWriterSessionStartedUtc == null && _writerLeaseGranted)
                    _offlineWriterSessionStartedUtc = DateTime.UtcNow;
                // The snapshot refresh runs without being awaited, so the failing caller returns
                // at once.
                _ = RefreshSnapshotAsync(null, CancellationToken.None);
            }
        }

        private bool IsOfflineCooldownActive() => DateTime.UtcNow < _offlineCooldownUntilUtc;

        /// <summary>
        /// The decision is made by CloudOfflinePolicyHelper from the lease, the mirror state, the
        /// connection, the window start, the last renewal and the expiry, all checked against the
        /// current time.
        /// </summary>
        public bool CanWriteOffline()
            => _enabled && CloudOfflinePolicyHelper.CanUseOfflineWriterLease(
                _writerLeaseGranted,
                IsMirrorReady,
                IsConnected,
                _offlineWriterSessionStartedUtc,
                _lastLeaseRenewedUtc,
                _writerLeaseExpiresAtUtc,
                DateTime.UtcNow,
                OfflineWriterSessionMaxAge);

        public string GetOfflineWriteDeniedMessage()
            => CloudOfflinePolicyHelper.DescribeOfflineWriteDenied(_writerLeaseGranted, IsMirrorReady, IsConnected);

        /// <summary>
        /// Takes or renews this branch's offline writer lease in the cloud. The lease is given to
        /// this device when the row is free, expired or already ours, unless the designated PC was
        /// seen within the presence window.
        /// </summary>
        private async Task RenewWriterLeaseAsync(CancellationToken cancellationToken)
        {
            // A single timestamp is used for presence, expiry and comparisons, so they all agree
            // within one renewal.
            var now = DateTime.UtcNow;
            // The gate serializes lease changes between passes and other callers.
            await _writerLeaseStateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Presence is written first, so this device appears among the known devices with
                // the current time as LastSeenUtc.
                await SetRemoteSyncStateMarkerAsync(
                    WriterPresenceStateKeyPrefix + _scopedSucursalId.ToString(CultureInfo.InvariantCulture) + ":" + _deviceId,
                    JsonSerializer.Serialize(new CloudOfflineKnownDevice(_deviceId, _deviceLabel, now), JsonOptions),
                    cancellationToken).ConfigureAwait(false);

                var preferred = await GetPreferredWriterLabelAsync(cancellationToken).ConfigureAwait(false);
                DateTime? preferredSeenUtc = null;
                // When a PC is designated, its last-seen time is the newest presence of any device
                // whose name matches after trimming, ignoring case; no match leaves it null.
                if (!string.IsNullOrWhiteSpace(preferred))
                {
                    preferredSeenUtc = (await GetKnownDevicesAsync(cancellationToken).ConfigureAwait(false))
                        .Where(d => string.Equals(d.DeviceName?.Trim(), preferred.Trim(), StringComparison.OrdinalIgnoreCase))
                        .Select(d => (DateTime?)d.LastSeenUtc)
                        .Max();
                }

                var current = (await _onlineDb.QueryAsync<OfflineLeaseRow>(
                    "SELECT SucursalId, DeviceId, DeviceLabel, GrantedMode, AcquiredAtUtc, ExpiresAtUtc, UpdatedAtUtc FROM CloudOfflineLeases WHERE SucursalId = @SucursalId",
                    new { SucursalId = _scopedSucursalId }, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
                // "ours" means the cloud row already names this device; "free" means there is no
                // row or it has expired.
                var ours = current != null && string.Equals(current.DeviceId, _deviceId, StringComparison.Ordinal);
                var free = current == null || DateTimeUtcHandler.NormalizeDateTime(current.ExpiresAtUtc) <= now;
                var yields = CloudOfflinePolicyHelper.ShouldYieldWriterLeaseToPreferredDevice(
                    preferred ?? string.Empty, _deviceLabel, preferredSeenUtc, now, WriterPresenceWindow);

                // Under the single-device policy the lease is granted only when the row is ours or
                // free and this device does not yield; a row held by another device that has not
                // expired denies it. Any other policy grants every device.
                var granted = string.Equals(_writerPolicy, DefaultWriterPolicy, StringComparison.OrdinalIgnoreCase)
                    ? (ours || free) && !yields
                    : true;
                if (granted)
                {
                    // Each renewal pushes expiry to now plus WriterPresenceWindow, so a device
                    // that stops renewing loses the lease after one window.
                    var expires = now.Add(WriterPresenceWindow);
                    // AcquiredAtUtc is assigned first: MySQL applies the assignments in order, so
                    // it still compares against the previous holder's DeviceId.
                    await _onlineDb.ExecuteAsync(
                        @"INSERT INTO CloudOfflineLeases (SucursalId, DeviceId, DeviceLabel, GrantedMode, AcquiredAtUtc, ExpiresAtUtc, UpdatedAtUtc)
                          VALUES (@SucursalId, @DeviceId, @DeviceLabel, 'writer', @Now, @Expires, @Now)
                          ON DUPLICATE KEY UPDATE
                              AcquiredAtUtc = CASE WHEN DeviceId = VALUES(DeviceId) THEN AcquiredAtUtc ELSE VALUES(AcquiredAtUtc) END,
                              DeviceId = VALUES(DeviceId), DeviceLabel = VALUES(DeviceLabel),
                              GrantedMode = VALUES(GrantedMode),
                              ExpiresAtUtc = VALUES(ExpiresAtUtc), UpdatedAtUtc = VALUES(UpdatedAtUtc)",
                        new { SucursalId = _scopedSucursalId, DeviceId = _deviceId, DeviceLabel = _deviceLabel, Now = now, Expires = expires },
                        cancellationToken).ConfigureAwait(false);
                    _writerLeaseExpiresAtUtc = expires;
                    _lastLeaseRenewedUtc = now;
                }
                else if (ours)
                {
                    // Yielding to the designated PC: the row is released at once.
                    await _onlineDb.ExecuteAsync(
                        "DELETE FROM CloudOfflineLeases WHERE SucursalId = @SucursalId AND DeviceId = @DeviceId",
                        new { SucursalId = _scopedSucursalId, DeviceId = _deviceId }, cancellationToken).ConfigureAwait(false);
                }

                // The mirror copy is marked out of date only when the grant flips, so
                // PersistWriterLeaseStateAsync rewrites it on a change.
                if (granted != _writerLeaseGranted)
                    _writerLeaseRecordStored = false;
                _writerLeaseGranted = granted;
                // Connected again: the next offline window starts when the connection drops.
                _offlineWriterSessionStartedUtc = null;
            }
            finally
            {
                _writerLeaseStateGate.Release();
            }

            // Persistence runs after the gate is released, so the mirror write does not hold up
            // other lease changes.
            await PersistWriterLeaseStateAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Stores the lease in the mirror, so an offline start can use it.</summary>
        private async Task PersistWriterLeaseStateAsync(CancellationToken cancellationToken)
        {
            // An already stored record or a missing mirror skips the write; the flag stays false
            // without a mirror, so a later renewal writes it.
            if (_writerLeaseRecordStored || _mirrorDb == null)
                return;
            // Tenant, branch and device are stored with the grant, so a restore can refuse a
            // record that belongs to another identity.
            var record = new PersistedWriterLease
            {
                Granted = _writerLeaseGranted,
                Alias = _tenantAlias,
                BranchId = _scopedSucursalId,
                DeviceId = _deviceId,
                LastRenewedUtc = _lastLeaseRenewedUtc,
                OfflineSessionStartedUtc = _offlineWriterSessionStartedUtc
            };
            await SetMirrorSyncStateAsync(WriterLeaseStateKey, JsonSerializer.Serialize(record, JsonOptions), cancellationToken).ConfigureAwait(false);
            _writerLeaseRecordStored = true;
        }

        /// <summary>
        /// Restores the lease that an earlier run stored in the mirror, so writing can continue
        /// offline right after a restart.
        /// </summary>
        private async Task RestoreWriterLeaseAsync(DatabaseHelper mirror, CancellationToken cancellationToken)
        {
            var raw = await mirror.ExecuteScalarAsync<string?>(
                "SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey = @Key",
                new { Key = WriterLeaseStateKey }, cancellationToken).ConfigureAwait(false);
            // No stored record leaves the lease not granted.
            if (string.IsNullOrWhiteSpace(raw))
                return;
            PersistedWriterLease? record;
            // An unreadable record is ignored rather than failing the mirror's opening.
            try { record = JsonSerializer.Deserialize<PersistedWriterLease>(raw, JsonOptions); }
            catch (JsonException) { return; }
            if (record == null)
                return;
            // Without a recorded offline start, the window counts from the last renewal.
            var sessionStart = record.OfflineSessionStartedUtc ?? record.LastRenewedUtc;
            // CloudOfflinePolicyHelper checks that the record was granted, matches this tenant,
            // branch and device, and that its window is still within the maximum age.
            if (!CloudOfflinePolicyHelper.CanRestorePersistedWriterLease(
                    record.Granted, record.Alias ?? string.Empty, record.BranchId, record.DeviceId ?? string.Empty,
                    _tenantAlias, _scopedSucursalId, _deviceId,
                    sessionStart, record.LastRenewedUtc, DateTime.UtcNow, OfflineWriterSessionMaxAge))
                return;
            _writerLeaseGranted = true;
            _lastLeaseRenewedUtc = record.LastRenewedUtc;
            _offlineWriterSessionStartedUtc = sessionStart;
            // The stored flag is set, so the unchanged record is not written back.
            _writerLeaseRecordStored = true;
        }

        /// <summary>
        /// Lists the devices that announced themselves for this branch, newest first; entries that
        /// cannot be read are skipped.
        /// </summary>
        public async Task<IReadOnlyList<CloudOfflineKnownDevice>> GetKnownDevicesAsync(CancellationToken cancellationToken = default)
        {
            // The LIKE prefix for branch 3 is "writer_presence:3:%", which matches every device of
            // that branch.
            var values = await _onlineDb.QueryAsync<string>(
                "SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey LIKE @Prefix",
                new { Prefix = WriterPresenceStateKeyPrefix + _scopedSucursalId.ToString(CultureInfo.InvariantCulture) + ":%" },
                cancellationToken).ConfigureAwait(false);
            var devices = new List<CloudOfflineKnownDevice>();
            foreach (var value in values)
            {
                try
                {
                    if (JsonSerializer.Deserialize<CloudOfflineKnownDevice>(value, JsonOptions) is { } device)
                        devices.Add(device);
                }
                catch (JsonException)
                {
                }
            }
            return devices.OrderByDescending(d => d.LastSeenUtc).ToList();
        }

        /// <summary>
        /// Returns null when no PC is designated for this branch.
        /// </summary>
        public Task<string?> GetPreferredWriterLabelAsync(CancellationToken cancellationToken = default)
            => _onlineDb.ExecuteScalarAsync<string?>(
                "SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey = @Key",
                new { Key = PreferredWriterStateKeyPrefix + _scopedSucursalId.ToString(CultureInfo.InvariantCulture) },
                cancellationToken);

        /// <summary>A blank label removes the designation, so any PC with the lease can write.</summary>
        public async Task SetPreferredWriterLabelAsync(string? label, CancellationToken cancellationToken = default)
        {
            // The designation is kept per branch under one cloud key; a new label overwrites the
            // old one.
            var key = PreferredWriterStateKeyPrefix + _scopedSucursalId.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(label))
            {
                await _onlineDb.ExecuteAsync("DELETE FROM CloudOfflineSyncState WHERE StateKey = @Key",
                    new { Key = key }, cancellationToken).ConfigureAwait(false);
                return;
            }
            await SetRemoteSyncStateMarkerAsync(key, label.Trim(), cancellationToken).ConfigureAwait(false);
        }

        // ── Ruteo de invocaciones ─────────────────────────────────────────────

        /// <summary>
        /// Decides where one IDatabaseHelper call runs: online while connected, on the mirror while
        /// offline (reads always, writes only with the offline writer lease), and writes during a
        /// resync either on the mirror or after the pause.
        /// </summary>
        public CloudOfflineInvocationPlan ResolveInvocation(string methodName, object?[]? args)
        {
            // A disabled runtime never touches the mirror.
            if (!_enabled)
                return CloudOfflineInvocationPlan.Online;

            if (IsConnected)
            {
                // While connected and not paused, every call runs online; during a pause, reads
                // that do not write through raw SQL still run online.
                if (!_writesPausedForSync
                    || IsOfflineReadMethod(methodName) && !IsSqlWrite(methodName, args))
                    return CloudOfflineInvocationPlan.Online;
                // During a pause, a critical write may run on the mirror when
                // TryResolveSyncPauseLocalPlan finds a local plan for it.
                if (IsCriticalWriteInvocation(methodName, args) && TryResolveSyncPauseLocalPlan(methodName, args, out var pausePlan))
                    return pausePlan;
                // Any other write during the pause is refused with a retryable message, so the
                // caller can try again once the resync ends.
                return new CloudOfflineInvocationPlan(false, false, CloudOfflineCommandKind.None,
                    "PRIRATO Nube está resincronizando pendientes. Reintentá en unos segundos.", true,
                    retryableResyncPause: true);
            }

            // Offline, the plan is returned whether or not it allows the call; a refused plan
            // carries its message.
            TryResolveOfflinePlan(methodName, args, out var plan);
            return plan;
        }

        /// <summary>
        /// After an online call failed for lack of connection: the plan that replays it on the
        /// mirror, or false when the call cannot run offline.
        /// </summary>
        public bool TryResolveConnectivityFallbackPlan(string methodName, object?[]? args, out CloudOfflineInvocationPlan plan)
        {
            // Without an enabled runtime and a ready mirror there is nothing to fall back to.
            if (!_enabled || !IsMirrorReady)
            {
                plan = CloudOfflineInvocationPlan.Online;
                return false;
            }
            // Only a plan that allows the call counts as a fallback; a refused plan returns false
            // together with that plan.
            return TryResolveOfflinePlan(methodName, args, out plan) && plan.Allowed;
        }

        private bool TryResolveOfflinePlan(string methodName, object?[]? args, out CloudOfflineInvocationPlan plan)
        {
            // Methods on the disallowed list need the cloud even when the mirror is ready.
            if (_offlineDisallowedMethods.Contains(methodName))
            {
                plan = new CloudOfflineInvocationPlan(false, false, CloudOfflineCommandKind.None,
                    "Esta operación necesita conexión con PRIRATO Nube.", false, offlineUnavailable: true);
                return false;
            }
            if (!IsMirrorReady)
            {
                plan = new CloudOfflineInvocationPlan(false, false, CloudOfflineCommandKind.None,
                    "Sin conexión con PRIRATO Nube y la copia local todavía no está lista.", false, offlineUnavailable: true);
                return false;
            }

            // A call is a write when it is an offline-writable method, a transient local write, or
            // raw SQL that writes only tables allowed offline.
            var isWrite = _offlineWritableMethods.Contains(methodName)
                || _offlineTransientLocalWriteMethods.Contains(methodName)
                || IsAllowedOfflineSqlWrite(methodName, args);
            // Auxiliary local methods that do not write run on the mirror without any outbox
            // command.
            if (!isWrite && _offlineAuxiliaryLocalMethods.Contains(methodName))
            {
                plan = new CloudOfflineInvocationPlan(true, true, CloudOfflineCommandKind.None, null, true);
                return true;
            }
            if (!isWrite)
            {
                // Read methods run on the mirror, but raw SQL that writes is never treated as a
                // read.
                if (IsOfflineReadMethod(methodName) && !IsSqlWrite(methodName, args))
                {
                    plan = new CloudOfflineInvocationPlan(true, true, CloudOfflineCommandKind.None, null, false);
                    return true;
                }
                // Anything else that is not a write needs the connection.
                plan = new CloudOfflineInvocationPlan(false, false, CloudOfflineCommandKind.None,
                    "Esta operación necesita conexión con PRIRATO Nube.", IsSqlWrite(methodName, args), offlineUnavailable: true);
                return false;
            }
            // Every offline write needs the writer lease; without it the plan carries the denial
            // message.
            if (!CanWriteOffline())
            {
                plan = new CloudOfflineInvocationPlan(false, false, CloudOfflineCommandKind.None,
                    GetOfflineWriteDeniedMessage(), true, writeDenied: true);
                return false;
            }
            // Only offline-writable methods leave an outbox command, and a fiscal note saved as
            // pending leaves none; transient local writes and allowed SQL writes run locally
            // without one.
            var command = _offlineWritableMethods.Contains(methodName) && !IsPendingFiscalNotaSaveInvocation(methodName, args)
                ? ResolvePostCommand(methodName, args)
                : CloudOfflineCommandKind.None;
            plan = new CloudOfflineInvocationPlan(true, true, command, null, true);
            return true;
        }

        /// <summary>
        /// Read methods are recognized by name prefix, compared ordinally; ExecuteScalarAsync is
        /// also a read unless its SQL writes.
        /// </summary>
        private bool IsOfflineReadMethod(string methodName)
            => _offlineReadMethodPrefixes.Any(prefix => methodName.StartsWith(prefix, StringComparison.Ordinal))
               || string.Equals(methodName, nameof(IDatabaseHelper.ExecuteScalarAsync), StringComparison.Ordinal);

        /// <summary>
        /// Captures the first word after INSERT INTO, INSERT OR &lt;word&gt; INTO, REPLACE INTO,
        /// UPDATE or DELETE FROM, past an optional opening backtick, quote or bracket, so "UPDATE
        /// `Productos` SET" gives "Productos"; a column such as "UpdatedAtUtc" does not match,
        /// because whitespace must follow UPDATE.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SqlWriteTargetRegex = new(
            @"\b(?:INSERT\s+(?:OR\s+\w+\s+)?INTO|REPLACE\s+INTO|UPDATE|DELETE\s+FROM)\s+[`""\[]?(\w+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// SQL text is taken only from Execute* and Query* methods whose first argument is a
        /// string.
        /// </summary>
        private static string? SqlArgument(string methodName, object?[]? args)
            => (methodName.StartsWith("Execute", StringComparison.Ordinal) || methodName.StartsWith("Query", StringComparison.Ordinal))
               && args is { Length: > 0 } && args[0] is string sql
                ? sql
                : null;

        private static bool IsSqlWrite(string methodName, object?[]? args)
        {
            var sql = SqlArgument(methodName, args);
            return sql != null && SqlWriteTargetRegex.IsMatch(sql);
        }

        /// <summary>
        /// A raw SQL write is allowed offline only when every table it writes is one of the
        /// mirror's own bookkeeping tables.
        /// </summary>
        private bool IsAllowedOfflineSqlWrite(string methodName, object?[]? args)
        {
            // Every table the SQL writes must be on the allowed list, so one statement that also
            // writes an unlisted table makes the whole call disallowed; SQL with no write target
            // is not an allowed write.
            var sql = SqlArgument(methodName, args);
            if (sql == null)
                return false;
            var targets = SqlWriteTargetRegex.Matches(sql).Select(m => m.Groups[1].Value).ToList();
            return targets.Count > 0 && targets.All(table => _allowedOfflineSqlWriteTables.Contains(table));
        }

        /// <summary>
        /// A fiscal note counts as a pending save when it is fiscal and its state is "Pendiente",
        /// ignoring case.
        /// </summary>
        private static bool IsPendingFiscalNotaSaveInvocation(string methodName, object?[]? args)
            => string.Equals(methodName, nameof(IDatabaseHelper.SaveNotaAfipAsync), StringComparison.Ordinal)
               && args is { Length: > 0 }
               && args[0] is NotaAfip nota
               && nota.EsFiscal
               && string.Equals(nota.Estado, "Pendiente", StringComparison.OrdinalIgnoreCase);

        /// <summary>The outbox command a local write leaves behind, from its method and arguments.</summary>
        private static CloudOfflineCommandKind ResolvePostCommand(string methodName, object?[]? args)
        {
            // Maps a local write method to the command it leaves; both sale insert methods become
            // a budget creation when their esPresupuesto argument is true.
            switch (methodName)
            {
                case nameof(IDatabaseHelper.SaveClienteAsync):
                case nameof(IDatabaseHelper.UpdateClienteLimiteCreditoAsync):
                    return CloudOfflineCommandKind.ClientUpsert;
                case nameof(IDatabaseHelper.SaveProductoAsync):
                case nameof(IDatabaseHelper.SaveProductoConStockAsync):
                    return CloudOfflineCommandKind.ProductUpsert;
                case nameof(IDatabaseHelper.InsertVentaConDatosFiscalesAsync):
                case nameof(IDatabaseHelper.InsertVentaConItemsAsync):
                    return ReadBoolArgument(methodName, args, "esPresupuesto")
                        ? CloudOfflineCommandKind.PresupuestoCreate
                        : CloudOfflineCommandKind.SaleCreate;
                case nameof(IDatabaseHelper.AbrirCajaSesionAsync):
                    return CloudOfflineCommandKind.CajaSessionOpen;
                case nameof(IDatabaseHelper.CerrarCajaSesionAsync):
                    return CloudOfflineCommandKind.CajaSessionClose;
                case nameof(IDatabaseHelper.SaveCajaMovimientoAsync):
                    return CloudOfflineCommandKind.CajaMovementCreate;
                case nameof(IDatabaseHelper.EnqueueAfipRequestAsync):
                    return CloudOfflineCommandKind.AfipRequestEnqueue;
                case nameof(IDatabaseHelper.InsertRemitoAsync):
                    return CloudOfflineCommandKind.RemitoCreate;
                case nameof(IDatabaseHelper.AnularRemitoAsync):
                    return CloudOfflineCommandKind.RemitoVoid;
                default:
                    return CloudOfflineCommandKind.None;
            }
        }

        /// <summary>
        /// Reads a bool argument by its parameter name on the IDatabaseHelper overload whose
        /// parameter count matches the call.
        /// </summary>
        private static bool ReadBoolArgument(string methodName, object?[]? args, string parameterName)
        {
            // Without arguments the flag reads as false.
            if (args == null)
                return false;
            // The first IDatabaseHelper overload with as many parameters as the call supplies is
            // used; an overload with the same count but other parameter names may not find the
            // parameter.
            var method = typeof(IDatabaseHelper).GetMethods()
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length);
            var index = method == null
                ? -1
                : Array.FindIndex(method.GetParameters(), p => p.Name == parameterName);
            // False when no overload matches, the name is not a parameter, or the argument is not
            // a bool; InsertVentaConItemsAsync with esPresupuesto at index 3 reads args[3].
            return index >= 0 && args[index] is bool value && value;
        }

        /// <summary>Queues the outbox command of a local write once it has succeeded.</summary>
        public Task AfterOfflineInvocationAsync(
            string methodName,
            object?[]? args,
            object? result,
            CloudOfflineCommandKind commandKind,
            CancellationToken cancellationToken = default)
            => EnqueueCommandAsync(commandKind, cancellationToken, methodName, args ?? Array.Empty<object?>(), result);

        /// <summary>
        /// For a local sale or budget, the outbox row that the sale insert writes in its own
        /// transaction; null for any other command.
        /// </summary>
        internal CloudOfflineSaleOutboxEntry? CreateSaleOutboxEntry(CloudOfflineCommandKind commandKind, object?[]? args)
        {
            // A disabled runtime and any command other than a sale or budget get no entry, so the
            // insert queues no outbox row of its own.
            if (!_enabled || (commandKind != CloudOfflineCommandKind.SaleCreate && commandKind != CloudOfflineCommandKind.PresupuestoCreate))
                return null;
            var isBudget = commandKind == CloudOfflineCommandKind.PresupuestoCreate;
            var command = isBudget ? OfflineCommandTypes.PresupuestoCreate : OfflineCommandTypes.SaleCreate;
            // The calling method is not known here, so the flag is looked up on both sale insert
            // methods; the one whose parameter count matches the arguments supplies it.
            var skipStock = ReadBoolArgument(nameof(IDatabaseHelper.InsertVentaConDatosFiscalesAsync), args, "skipStockAlReplay")
                || ReadBoolArgument(nameof(IDatabaseHelper.InsertVentaConItemsAsync), args, "skipStockAlReplay");
            // The payload is built by a delegate once the insert knows the new local sale id.
            return new CloudOfflineSaleOutboxEntry(
                command,
                command,
                _tenantAlias,
                _scopedSucursalId,
                TryGetCurrentUserId(),
                _deviceId,
                ventaId => JsonSerializer.Serialize(new OfflineSalePayload(ventaId, isBudget, skipStock), JsonOptions));
        }

        /// <summary>The signed-in user; tests may replace it where no App runs.</summary>
        internal static Func<int?> CurrentUserIdProvider { get; set; } = static () => App.CurrentUser?.Id;

        /// <summary>
        /// Failures of these two kinds in the provider, such as no App instance, record the
        /// operation without a user.
        /// </summary>
        private static int? TryGetCurrentUserId()
        {
            try
            {
                return CurrentUserIdProvider();
            }
            catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException)
            {
                return null;
            }
        }

        // ── Outbox ────────────────────────────────────────────────────────────

        /// <summary>
        /// Queues one command in the mirror outbox. A row with the same dedupe key that is not
        /// blocked takes the new payload and goes back to pending, so repeated saves of one entity
        /// stay one operation.
        /// </summary>
        private async Task InsertOutboxAsync(
            string commandType,
            string syncId,
            object payload,
            int sucursalId,
            int? usuarioId,
            string dedupeKey,
            CancellationToken cancellationToken)
        {
            // Outbox rows exist only in the mirror, so queuing without one throws.
            if (_mirrorDb == null)
                throw new InvalidOperationException("La copia local cloud no está lista.");
            var now = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);
            // Upserts on DedupeKey: a new key inserts a pending row, and an existing row that is
            // not blocked takes the new payload and user, returns to pending and restarts its
            // attempts. CreatedAtUtc restarts only when the old row was synced or dismissed, so
            // unfinished work keeps its place in CreatedAtUtc order; a blocked row is left exactly
            // as it was.
            await _mirrorDb.ExecuteAsync(
                @"INSERT INTO CloudOfflineOutbox
                      (OperationId, EntitySyncId, TenantAlias, SucursalId, UsuarioId, DeviceId, CommandType, PayloadJson,
                       CreatedAtUtc, Status, Attempts, LastError, DedupeKey, UpdatedAtUtc)
                  VALUES (@OperationId, @SyncId, @TenantAlias, @SucursalId, @UsuarioId, @DeviceId, @CommandType, @PayloadJson,
                          @Now, 'pending', 0, NULL, @DedupeKey, @Now)
                  ON CONFLICT(DedupeKey) DO UPDATE SET
                      PayloadJson = excluded.PayloadJson,
                      UsuarioId = excluded.UsuarioId,
                      CreatedAtUtc = CASE WHEN CloudOfflineOutbox.Status IN ('synced', 'dismissed') THEN excluded.CreatedAtUtc ELSE CloudOfflineOutbox.CreatedAtUtc END,
                      Status = 'pending',
                      Attempts = 0,
                      LastError = NULL,
                      UpdatedAtUtc = excluded.UpdatedAtUtc
                  WHERE CloudOfflineOutbox.Status <> 'blocked'",
                new
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    SyncId = syncId,
                    TenantAlias = _tenantAlias,
                    SucursalId = sucursalId,
                    UsuarioId = usuarioId,
                    DeviceId = _deviceId,
                    CommandType = NormalizeCommandType(commandType),
                    PayloadJson = JsonSerializer.Serialize(payload, payload.GetType(), JsonOptions),
                    Now = now,
                    DedupeKey = dedupeKey
                },
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Queues a sale or budget creation unless a row with the same dedupe key,
        /// "SALE_CREATE:&lt;syncId&gt;" or "PRESUPUESTO_CREATE:&lt;syncId&gt;", already exists in
        /// any status.
        /// </summary>
        private async Task EnqueueSaleCreateAsync(long localSaleId, bool isBudget, CancellationToken cancellationToken, bool reserveInventory = false)
        {
            var command = isBudget ? OfflineCommandTypes.PresupuestoCreate : OfflineCommandTypes.SaleCreate;
            var syncId = await EnsureLocalEntitySyncIdAsync("Ventas", localSaleId, null, cancellationToken).ConfigureAwait(false);
            // The sale insert usually queued its row in its own transaction already; that row is
            // kept as written.
            if (await _mirrorDb!.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM CloudOfflineOutbox WHERE DedupeKey = @Key",
                    new { Key = $"{command}:{syncId}" }, cancellationToken).ConfigureAwait(false) > 0)
                return;
            await InsertOutboxAsync(command, syncId, new OfflineSalePayload(localSaleId, isBudget, reserveInventory),
                _scopedSucursalId, TryGetCurrentUserId(), $"{command}:{syncId}", cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Opening and closing a cash session use separate dedupe keys on the same sync id, so both
        /// rows coexist and a repeated close replaces only the close payload.
        /// </summary>
        private async Task EnqueueCajaSessionOpenAsync(long localSessionId, CancellationToken cancellationToken)
        {
            var syncId = await EnsureLocalEntitySyncIdAsync("CajaSesiones", localSessionId, null, cancellationToken).ConfigureAwait(false);
            await InsertOutboxAsync(OfflineCommandTypes.CajaSessionOpen, syncId, new OfflineCajaSessionPayload(localSessionId),
                _scopedSucursalId, TryGetCurrentUserId(), $"{OfflineCommandTypes.CajaSessionOpen}:{syncId}", cancellationToken).ConfigureAwait(false);
        }

        private async Task EnqueueCajaSessionCloseAsync(long localSessionId, CancellationToken cancellationToken)
        {
            var syncId = await EnsureLocalEntitySyncIdAsync("CajaSesiones", localSessionId, null, cancellationToken).ConfigureAwait(false);
            await InsertOutboxAsync(OfflineCommandTypes.CajaSessionClose, syncId, new OfflineCajaSessionPayload(localSessionId),
                _scopedSucursalId, TryGetCurrentUserId(), $"{OfflineCommandTypes.CajaSessionClose}:{syncId}", cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A cash movement is queued under its own table's sync id, so repeated saves of one
        /// movement stay one row.
        /// </summary>
        private async Task EnqueueCajaMovementCreateAsync(long localMovementId, CancellationToken cancellationToken)
        {
            var syncId = await EnsureLocalEntitySyncIdAsync("CajaMovimientos", localMovementId, null, cancellationToken).ConfigureAwait(false);
            await InsertOutboxAsync(OfflineCommandTypes.CajaMovementCreate, syncId, new OfflineCajaMovementPayload(localMovementId),
                _scopedSucursalId, TryGetCurrentUserId(), $"{OfflineCommandTypes.CajaMovementCreate}:{syncId}", cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Replays one outbox row against the cloud, by its command type.</summary>
        private async Task ProcessOutboxRowAsync(OfflineOutboxRow row, CancellationToken cancellationToken)
        {
            // An unknown type throws a message that IsNonRetryableOutboxError recognizes, so the
            // row is blocked instead of retried.
            switch (NormalizeCommandType(row.CommandType))
            {
                case OfflineCommandTypes.ClientUpsert:
                    await SyncClientUpsertAsync(row, cancellationToken).ConfigureAwait(false);
                    break;
                case OfflineCommandTypes.ProductUpsert:
                    await SyncProductUpsertAsync(row, cancellationToken).ConfigureAwait(false);
                    break;
                case OfflineCommandTypes.SaleCreate:
                case OfflineCommandTypes.PresupuestoCreate:
                    await SyncSaleCreateAsync(row, cancellationToken).ConfigureAwait(false);
                    break;
                case OfflineCommandTypes.CajaSessionOpen:
                    await SyncCajaSessionOpenAsync(row, cancellationToken).ConfigureAwait(false);
                    break;
                case OfflineCommandTypes.CajaSessionClose:
                    await SyncCajaSessionCloseAsync(row, cancellationToken).ConfigureAwait(false);
                    break;
                case OfflineCommandTypes.CajaMovementCreate:
                    await SyncCajaMovementCreateAsync(row, cancellationToken).ConfigureAwait(false);
                    break;
                case OfflineCommandTypes.AfipRequestEnqueue:
                    await DrainAfipRequestEnqueueOutboxAsync(row, cancellationToken).ConfigureAwait(false);
                    break;
                case OfflineCommandTypes.RemitoCreate:
                    await SyncRemitoCreateAsync(row, cancellationToken).ConfigureAwait(false);
                    break;
                case OfflineCommandTypes.RemitoVoid:
                    await SyncRemitoVoidAsync(row, cancellationToken).ConfigureAwait(false);
                    break;
                case OfflineCommandTypes.CartStockTargets:
                    await SyncCartStockTargetsAsync(row, cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    throw new InvalidOperationException($"Tipo de comando offline desconocido: {row.CommandType}.");
            }
        }

        /// <summary>
        /// Replays one offline remito so that running it again is harmless: an existing mapping
        /// ends the work, a cloud remito that already carries the sync id is only mapped, and
        /// otherwise the remito is rebuilt from the mirror and inserted.
        /// </summary>
        private async Task SyncRemitoCreateAsync(OfflineOutboxRow row, CancellationToken cancellationToken)
        {
            // An unreadable payload throws a "Payload ... inválido" message, which counts as not
            // retryable.
            var payload = JsonSerializer.Deserialize<OfflineRemitoPayload>(row.PayloadJson, JsonOptions)
                ?? throw new InvalidOperationException("Payload de remito inválido.");
            var mapped = await GetMappedRemoteIdAsync("Remito", payload.LocalRemitoId, cancellationToken).ConfigureAwait(false);
            if (mapped is > 0)
                return;
            var syncId = await EnsureLocalEntitySyncIdAsync("Remitos", payload.LocalRemitoId, row.EntitySyncId, cancellationToken).ConfigureAwait(false);
            // This finds a remito that an earlier replay inserted in the cloud but did not map
            // locally before it stopped.
            var remoteBySyncId = await _onlineDb.ExecuteScalarAsync<long?>(
                "SELECT Id FROM Remitos WHERE OfflineSyncId = @SyncId LIMIT 1",
                new { SyncId = syncId }, cancellationToken).ConfigureAwait(false) ?? 0;
            if (remoteBySyncId > 0)
            {
                await SaveIdMapAsync("Remito", payload.LocalRemitoId, syncId, remoteBySyncId, cancellationToken).ConfigureAwait(false);
                return;
            }

            // A remito missing from the mirror throws a message with "huérfana", which blocks the
            // row.
            var remito = await _mirrorDb!.GetRemitoAsync(payload.LocalRemitoId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"No existe el remito local {payload.LocalRemitoId}. La operación offline quedó huérfana y ya no puede reconstruirse automáticamente.");
            // Item product ids are changed to their cloud ids before the insert.
            await RemapRemitoItemsToRemoteProductIdsAsync(remito.Items, cancellationToken).ConfigureAwait(false);
            // The client is synced first, and its cloud id replaces the local one; without a
            // mapping the local id is kept.
            if (remito.ClienteId > 0)
            {
                await EnsureClientSyncedAsync(remito.ClienteId, cancellationToken).ConfigureAwait(false);
                remito.ClienteId = (int)(await GetMappedRemoteIdAsync("Cliente", remito.ClienteId, cancellationToken).ConfigureAwait(false) ?? remito.ClienteId);
            }
            // The origin sale is resolved to its cloud id when the remito has one.
            if (remito.VentaOrigenId is > 0)
                remito.VentaOrigenId = await TryResolveRemoteVentaIdWithoutLocalAsync(remito.VentaOrigenId.Value, null, cancellationToken).ConfigureAwait(false);
            // Id 0 lets the cloud assign its own id.
            remito.Id = 0;
            remito.OfflineSyncId = syncId;
            var remoteId = await _onlineDb.InsertRemitoAsync(remito, cancellationToken).ConfigureAwait(false);
            // The sync id is stamped before the map is saved, so a stop between the two steps is
            // finished by the sync-id lookup on the next replay.
            await EnsureRemoteOfflineSyncIdAsync("Remitos", remoteId, syncId, cancellationToken).ConfigureAwait(false);
            await SaveIdMapAsync("Remito", payload.LocalRemitoId, syncId, remoteId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Voids a remito in the cloud; when the remito has no cloud id yet, a pending creation of
        /// the same local remito is replayed and marked synced first.
        /// </summary>
        private async Task SyncRemitoVoidAsync(OfflineOutboxRow row, CancellationToken cancellationToken)
        {
            var payload = JsonSerializer.Deserialize<OfflineRemitoVoidPayload>(row.PayloadJson, JsonOptions)
                ?? throw new InvalidOperationException("Payload de anulación de remito inválido.");
            var remoteId = await GetMappedRemoteIdAsync("Remito", payload.LocalRemitoId, cancellationToken).ConfigureAwait(false);
            if (remoteId is not > 0)
            {
                // The pending creation is found by its payload's localRemitoId, read by
                // PayloadHasId ignoring case.
                var pendingCreate = (await GetPendingOutboxAsync(cancellationToken).ConfigureAwait(false))
                    .FirstOrDefault(x => NormalizeCommandType(x.CommandType) == OfflineCommandTypes.RemitoCreate
                                         && PayloadHasId(x.PayloadJson, "localRemitoId", payload.LocalRemitoId));
                if (pendingCreate != null)
                {
                    await SyncRemitoCreateAsync(pendingCreate, cancellationToken).ConfigureAwait(false);
                    await MarkOutboxSyncedAsync(pendingCreate.Id, cancellationToken).ConfigureAwait(false);
                }
                remoteId = await GetMappedRemoteIdAsync("Remito", payload.LocalRemitoId, cancellationToken).ConfigureAwait(false);
            }
            // Still no cloud id means the void cannot be sent; the message contains "no tiene
            // mapeo remoto", which the user sees as a dependency that has not been synced.
            if (remoteId is not > 0)
                throw new InvalidOperationException($"El remito local {payload.LocalRemitoId} no tiene mapeo remoto ni comando pendiente para sincronizarse.");
            await _onlineDb.AnularRemitoAsync(remoteId.Value, payload.UsuarioId, payload.Motivo ?? string.Empty, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Replays a cart reservation with its products mapped to cloud ids. A product with no
        /// cloud id yet is synced first; one that cannot be mapped blocks the row.
        /// </summary>
        private async Task SyncCartStockTargetsAsync(OfflineOutboxRow row, CancellationToken cancellationToken)
        {
            // Products are mapped one by one, and each product without a cloud id is synced before
            // the reservation is sent.
            var payload = CartPayload(row)
                ?? throw new InvalidOperationException("Payload de reserva de carrito inválido.");
            var remoteTargets = new Dictionary<int, decimal>();
            foreach (var (localId, quantity) in payload.Targets)
            {
                // A product that cannot be mapped throws the exact message that
                // IsCartIdentityRetryCandidate looks for, so the row gets one retry per revision.
                var remoteId = await EnsureProductSyncedAsync(localId, null, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"El producto local {localId} no tiene mapeo remoto ni comando pendiente para sincronizarse.");
                // Quantities of local products that map to the same cloud product are added: local
                // 5 and 9 both mapped to cloud 2, with targets 1 and 3, give cloud 2 a target of
                // 4.
                remoteTargets[remoteId] = remoteTargets.GetValueOrDefault(remoteId) + quantity;
            }
            await _onlineDb.ReplayCartStockTargetsAsync(payload.CartId, payload.Revision, remoteTargets, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Errors that retrying cannot fix: conflicts, orphaned or unreadable operations and
        /// identity collisions. They block the row for review.
        /// </summary>
        private static bool IsNonRetryableOutboxError(string commandType, Exception ex)
        {
            // The whole inner-exception chain is searched, so a wrapped collision or JSON error
            // still blocks the row.
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is MirrorProductIdentityCollisionException or JsonException or CartMirrorIdentityConflictException)
                    return true;
                var message = current.Message ?? string.Empty;
                // Fragments are matched ignoring case, except "Payload" and the unknown-type text,
                // which match exactly; "Payload de remito inválido." matches.
                if (message.Contains("Conflicto de actualización", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("huérfana", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("requiere revision manual", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("Payload", StringComparison.Ordinal) && message.Contains("inválido", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("Tipo de comando offline desconocido", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Blocked rows that a later pass may clear: cart reservations blocked only because a
        /// product had no cloud id get one retry per revision, and abandoned reservations of this
        /// device are released.
        /// </summary>
        private async Task TryRecoverBlockedOutboxRowsAsync(CancellationToken cancellationToken)
        {
            // Runs only with a ready mirror; it retries identity-blocked cart rows once per
            // revision and then releases abandoned reservations.
            if (_mirrorDb == null || !IsMirrorReady)
                return;
            // The blocked list is read once and serves both steps, oldest first.
            var blocked = await _mirrorDb.QueryAsync<OfflineOutboxRow>(
                "SELECT * FROM CloudOfflineOutbox WHERE Status = 'blocked' ORDER BY CreatedAtUtc, Id",
                null, cancellationToken).ConfigureAwait(false);
            foreach (var row in blocked.Where(r => IsOwnOutboxRow(r) && IsCartIdentityRetryCandidate(r)))
            {
                if (!await TryClaimCartIdentityRetryAsync(_mirrorDb, row, cancellationToken).ConfigureAwait(false))
                    continue;
                // The Status='blocked' guard leaves the row alone if it changed since the list was
                // read.
                await _mirrorDb.ExecuteAsync(
                    "UPDATE CloudOfflineOutbox SET Status = 'pending', Attempts = 0, UpdatedAtUtc = @Now WHERE Id = @Id AND Status = 'blocked'",
                    new { row.Id, Now = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow) }, cancellationToken).ConfigureAwait(false);
            }
            // Rows reset just above are still in the list, but the release step re-reads each row
            // and skips those no longer blocked.
            await ReleaseAbandonedBlockedReservationsAsync(_mirrorDb, blocked, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps a stored error to a reason code; the order matters, so a support code wins over any
        /// wording and wording wins over the attempt count.
        /// </summary>
        private static string BlockReasonCode(string? lastError, int attempts)
        {
            var error = lastError ?? string.Empty;
            if (string.Equals(error, SupportResolvedErrorCode, StringComparison.Ordinal))
                return "resuelta_por_soporte";
            if (string.Equals(error, SupportClearableBlockErrorCode, StringComparison.Ordinal))
                return "revision_soporte";
            // "Conflicto" is matched ignoring case anywhere in the text.
            if (error.Contains("Conflicto", StringComparison.OrdinalIgnoreCase))
                return "conflicto";
            // The orphan message of the remito replay contains both "No existe" and "huérfana" and
            // lands here.
            if (error.Contains("huérfana", StringComparison.OrdinalIgnoreCase) || error.Contains("No existe", StringComparison.OrdinalIgnoreCase))
                return "datos_locales_faltantes";
            if (error.Contains("no tiene mapeo remoto", StringComparison.OrdinalIgnoreCase))
                return "dependencia_sin_sincronizar";
            if (error.Contains("parcial", StringComparison.OrdinalIgnoreCase))
                return "sincronizacion_parcial";
            // "Connection reset by peer" with 8 attempts reports a connection problem, not
            // exhausted retries, because this check comes first.
            if (IsConnectivityErrorText(error))
                return "conexion";
            // Six or more attempts with no recognized wording report exhausted retries.
            if (attempts >= 6)
                return "reintentos_agotados";
            return "otro";
        }

        /// <summary>Text shown to the user for one blocked operation: what it is and why it stopped.</summary>
        private static (string Descripcion, string Motivo) DescribirBloqueo(string commandType, string? lastError, DateTime createdAtUtc, int attempts)
        {
            // Names the kind of operation from its normalized command type; unknown types are
            // shown as "Operación".
            var what = NormalizeCommandType(commandType) switch
            {
                OfflineCommandTypes.SaleCreate => "Venta",
                OfflineCommandTypes.PresupuestoCreate => "Presupuesto",
                OfflineCommandTypes.ClientUpsert => "Cliente",
                OfflineCommandTypes.ProductUpsert => "Producto",
                OfflineCommandTypes.CajaSessionOpen => "Apertura de caja",
                OfflineCommandTypes.CajaSessionClose => "Cierre de caja",
                OfflineCommandTypes.CajaMovementCreate => "Movimiento de caja",
                OfflineCommandTypes.AfipRequestEnqueue => "Comprobante AFIP",
                OfflineCommandTypes.RemitoCreate => "Remito",
                OfflineCommandTypes.RemitoVoid => "Anulación de remito",
                OfflineCommandTypes.CartStockTargets => "Reserva de stock de un carrito",
                _ => "Operación"
            };
            // The creation time is normalized to UTC, shown in the local clock as day/month/year
            // and hours:minutes using AlertCulture.
            var when = DateTimeUtcHandler.NormalizeDateTime(createdAtUtc).ToLocalTime().ToString("dd/MM/yyyy HH:mm", AlertCulture);
            // Each reason code becomes a user message; an unrecognized reason shows the stored
            // error cut to 200 characters, or "Requiere revisión." when there is none.
            var motivo = BlockReasonCode(lastError, attempts) switch
            {
                "resuelta_por_soporte" => "Soporte la marcó como resuelta.",
                "revision_soporte" => "Soporte debe revisarla.",
                "conflicto" => "Otra PC modificó el mismo dato en la nube mientras esta PC estaba sin conexión.",
                "datos_locales_faltantes" => "Los datos de la operación ya no están completos en esta PC.",
                "dependencia_sin_sincronizar" => "Depende de un producto o cliente que todavía no llegó a la nube.",
                "sincronizacion_parcial" => "La nube quedó con una copia parcial que requiere revisión.",
                "conexion" => "Se cortó la conexión al enviarla.",
                "reintentos_agotados" => $"Falló {attempts} veces al enviarla.",
                _ => string.IsNullOrWhiteSpace(lastError) ? "Requiere revisión." : Truncate(lastError, 200)!
            };
            return ($"{what} del {when}", motivo);
        }

        // ── Bloqueos visibles al usuario ──────────────────────────────────────

        /// <summary>
        /// Blocked operations of the mirror plus the rows the window already shows, so a row the
        /// user acted on still appears with its new state.
        /// </summary>
        public Task<IReadOnlyList<CloudOfflineBlockedCommand>> GetBlockedCommandDetailsAsync(
            IReadOnlyCollection<long> trackedIds,
            CancellationToken cancellationToken = default)
            => UseMirrorAccessAsync<IReadOnlyList<CloudOfflineBlockedCommand>>(async mirror =>
            {
                // Tracked ids are deduplicated; with none, only blocked rows are listed.
                var ids = (trackedIds ?? Array.Empty<long>()).Distinct().ToArray();
                var rows = await mirror.QueryAsync<OfflineOutboxRow>(
                    ids.Length == 0
                        ? "SELECT * FROM CloudOfflineOutbox WHERE Status = 'blocked' ORDER BY CreatedAtUtc, Id"
                        : "SELECT * FROM CloudOfflineOutbox WHERE Status = 'blocked' OR Id IN @Ids ORDER BY CreatedAtUtc, Id",
                    new { Ids = ids }, cancellationToken).ConfigureAwait(false);
                var result = new List<CloudOfflineBlockedCommand>(rows.Count);
                // Rows are described one after another on the same mirror, keeping the
                // CreatedAtUtc and Id order.
                foreach (var row in rows)
                    result.Add(await DescribeOperationAsync(mirror, row, cancellationToken).ConfigureAwait(false));
                return result;
            }, cancellationToken);

        public Task<int> RetryBlockedCommandsAsync(IReadOnlyList<CloudOfflineBlockedCommand> selected, CancellationToken cancellationToken = default)
            => ActOnBlockedSelectionAsync("retry", selected, cancellationToken);

        public Task<int> DismissBlockedCommandsAsync(IReadOnlyList<CloudOfflineBlockedCommand> selected, CancellationToken cancellationToken = default)
            => ActOnBlockedSelectionAsync("dismiss", selected, cancellationToken);

        public Task<int> ReleaseBlockedReservationsAsync(IReadOnlyList<CloudOfflineBlockedCommand> selected, CancellationToken cancellationToken = default)
            => ActOnBlockedSelectionAsync("release", selected, cancellationToken);

        private async Task<int> ActOnBlockedSelectionAsync(string action, IReadOnlyList<CloudOfflineBlockedCommand> selected, CancellationToken cancellationToken)
        {
            // An empty or null selection changes nothing and does not touch the mirror.
            if (selected == null || selected.Count == 0)
                return 0;
            var changed = await UseMirrorAccessAsync(mirror => ActOnBlockedCommandsAsync(mirror, action, selected, cancellationToken), cancellationToken).ConfigureAwait(false);
            // The snapshot is refreshed after the action, so the blocked count reflects the
            // decision.
            await RefreshSnapshotAsync(null, cancellationToken).ConfigureAwait(false);
            return changed;
        }

        // ── Historial ─────────────────────────────────────────────────────────

        /// <summary>
        /// Reads history online while connected; without a connection, or when the online read
        /// fails for lack of one, reads the mirror and says how many operations are still queued.
        /// </summary>
        internal async Task<T> ReadHistoryAsync<T>(
            Func<IDatabaseHelper, HistoryContinuityState, Task<T>> read,
            CancellationToken cancellationToken,
            bool allowLocalFallback)
        {
            // The cloud is read when connected, when the caller allows no local fallback, or when
            // no mirror is ready.
            if (IsConnected || !allowLocalFallback || !IsMirrorReady)
            {
                try
                {
                    return await read(_onlineDb, HistoryContinuityState.Online).ConfigureAwait(false);
                }
                catch (Exception ex) when (allowLocalFallback && IsMirrorReady && ErrorReportHelper.IsClientConnectivityError(ex))
                {
                    MarkConnectionLostFromInvocationFailure();
                }
            }

            // Unfinished outbox rows that name an entity give the history its "not yet in the
            // cloud" state.
            var rows = await UseMirrorAccessAsync(mirror => mirror.QueryAsync<HistoryOutboxRow>(
                "SELECT EntitySyncId, Status, CommandType FROM CloudOfflineOutbox WHERE EntitySyncId IS NOT NULL AND Status NOT IN ('synced', 'dismissed')",
                null, cancellationToken), cancellationToken).ConfigureAwait(false);
            // Commands unrelated to document history are left out of the per-document status but
            // still count in the pending and blocked totals.
            var documentRows = rows.Where(r => !OutboxCommandsUnrelatedToDocumentHistory.Contains(r.CommandType)).ToList();
            var operations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in documentRows)
            {
                // A blocked command of a document wins over any other of its commands.
                if (!operations.TryGetValue(row.EntitySyncId, out var status) || status != "blocked")
                    operations[row.EntitySyncId] = row.Status;
            }
            var state = new HistoryContinuityState(
                true,
                rows.Count(r => r.Status is "pending" or "failed"),
                rows.Count(r => r.Status == "blocked"),
                _historyDays,
                operations);
            // The read then runs on the mirror with this state; a mirror that disappeared in the
            // meantime throws.
            return await read(MirrorDb ?? throw new InvalidOperationException("La copia local cloud no está lista."), state).ConfigureAwait(false);
        }

        // ── Copia local: archivos y estado ────────────────────────────────────

        private async Task SetMirrorSyncStateAsync(string key, string value, CancellationToken cancellationToken)
        {
            // Without a mirror the value is not stored and no error is raised.
            var mirror = _mirrorDb;
            if (mirror == null)
                return;
            // SQLite upsert: an existing key takes the new value and time.
            await mirror.ExecuteAsync(
                @"INSERT INTO CloudOfflineSyncState (StateKey, StateValue, UpdatedAtUtc) VALUES (@Key, @Value, @Now)
                  ON CONFLICT(StateKey) DO UPDATE SET StateValue = excluded.StateValue, UpdatedAtUtc = excluded.UpdatedAtUtc",
                new { Key = key, Value = value, Now = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow) },
                cancellationToken).ConfigureAwait(false);
        }

        private async Task SetRemoteSyncStateMarkerAsync(string key, string value, CancellationToken cancellationToken)
        {
            // MySQL upsert on the cloud, with the same effect as the mirror form.
            await _onlineDb.ExecuteAsync(
                @"INSERT INTO CloudOfflineSyncState (StateKey, StateValue, UpdatedAtUtc) VALUES (@Key, @Value, @Now)
                  ON DUPLICATE KEY UPDATE StateValue = VALUES(StateValue), UpdatedAtUtc = VALUES(UpdatedAtUtc)",
                new { Key = key, Value = value, Now = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow) },
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// True while the mirror holds operations not yet confirmed in the cloud: pending, failed,
        /// or blocked and not resolved by support.
        /// </summary>
        private static async Task<bool> HasUnresolvedHistoryOperationsAsync(DatabaseHelper mirror, CancellationToken cancellationToken)
        {
            // Blocked rows count as unresolved unless support marked them resolved; a mirror
            // without the outbox table has none.
            try
            {
                return await mirror.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM CloudOfflineOutbox WHERE Status IN ('pending', 'failed') OR (Status = 'blocked' AND COALESCE(LastError, '') <> @Resolved)",
                    new { Resolved = SupportResolvedErrorCode }, cancellationToken).ConfigureAwait(false) > 0;
            }
            catch (Exception ex) when (IsMissingTableError(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// Flushes the mirror's WAL into its file, so the offline operations just written survive
        /// a crash of this process.
        /// </summary>
        private async Task PersistMirrorShadowAsync(CancellationToken cancellationToken)
        {
            // A PASSIVE checkpoint copies what it can without waiting for readers or writers; a
            // failure is logged and not thrown, so the offline operation itself still succeeds.
            var mirror = _mirrorDb;
            if (mirror == null || !IsMirrorReady)
                return;
            try
            {
                await mirror.ExecuteAsync("PRAGMA wal_checkpoint(PASSIVE);", null, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Advertencia("CloudOffline", "PersistMirrorShadow",
                    "No se pudo asentar la copia local en disco; se reintenta con la próxima operación.", "FALLA",
                    extra: new Dictionary<string, string> { ["Alias"] = _tenantAlias, ["Detalle"] = ex.Message });
            }
        }

        /// <summary>
        /// Staging names carry a fresh Guid, so concurrent seeds never share a file, and they match
        /// the "mirror.staging.*" cleanup pattern.
        /// </summary>
        private string BuildMirrorStagingPath()
            => Path.Combine(_mirrorDirectory, $"mirror.staging.{Guid.NewGuid():N}.db");

        private string BuildMirrorStagingSecurePath()
            => Path.Combine(_mirrorDirectory, $"mirror.staging.{Guid.NewGuid():N}.sicodb");

        /// <summary>
        /// SQLite keeps side files next to the database; a mirror counts as removed only when all
        /// four are gone.
        /// </summary>
        private static IEnumerable<string> MirrorFileSet(string path)
            => new[] { path, path + "-wal", path + "-shm", path + "-journal" };

        /// <summary>
        /// Deletion is best effort: locked or forbidden files are left behind silently.
        /// </summary>
        private static void TryDeleteMirrorFileSet(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            foreach (var file in MirrorFileSet(path))
            {
                try
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Moves the staged file over the live mirror. Readers may still hold the old files for a
        /// moment, so a locked file is retried a few times before giving up.
        /// </summary>
        private static async Task ReplaceMirrorFileSetWithRetryAsync(string sourcePath, string targetPath, CancellationToken cancellationToken)
        {
            // Up to five attempts with pauses of 200, 400, 600 and 800 ms between them; the fifth
            // failure propagates to the caller.
            const int maxAttempts = 5;
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // The target's WAL, shared-memory and journal files are removed first, so the
                    // moved file is not opened together with the old file's side files.
                    foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
                    {
                        if (File.Exists(targetPath + suffix))
                            File.Delete(targetPath + suffix);
                    }
                    File.Move(sourcePath, targetPath, overwrite: true);
                    return;
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < maxAttempts)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>Removes staging files left by earlier seeds, and the previous mirror when it moved.</summary>
        private void CleanupOldMirrorStagingFiles(string? previousMirrorPath)
        {
            // Staging files are removed one by one, and any failure, including a missing
            // directory, is ignored.
            try
            {
                foreach (var file in Directory.EnumerateFiles(_mirrorDirectory, "mirror.staging.*"))
                {
                    try { File.Delete(file); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DirectoryNotFoundException)
            {
            }
            // The previous mirror is deleted only when its full path differs from the active one,
            // compared ignoring case.
            if (!string.IsNullOrWhiteSpace(previousMirrorPath)
                && !string.Equals(Path.GetFullPath(previousMirrorPath), Path.GetFullPath(_activeMirrorPath), StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteMirrorFileSet(previousMirrorPath);
            }
        }

        /// <summary>
        /// Records the seed that is now running, under the lock shared with ClearActiveMirrorSeed.
        /// </summary>
        private void RegisterActiveMirrorSeed(CancellationTokenSource seedCts)
        {
            lock (_mirrorSeedCancellationLock)
                _activeMirrorSeedCts = seedCts;
        }

        /// <summary>
        /// The source is cleared only if it is still the registered one, so an older seed that
        /// finishes late does not clear a newer seed's registration.
        /// </summary>
        private void ClearActiveMirrorSeed(CancellationTokenSource seedCts)
        {
            lock (_mirrorSeedCancellationLock)
            {
                if (ReferenceEquals(_activeMirrorSeedCts, seedCts))
                    _activeMirrorSeedCts = null;
            }
        }

        private void LogSeedMirrorDeferredBySensitiveOperation(string reason, string stage, Exception? ex)
        {
            AppLog.Info("CloudOffline", "SeedMirrorDiferido",
                "Se difirió la reconstrucción de la copia local porque hay una operación sensible en curso.", "DIFERIDO",
                extra: new Dictionary<string, string>
                {
                    ["Alias"] = _tenantAlias,
                    ["Motivo"] = reason,
                    ["Etapa"] = stage,
                    ["Detalle"] = ex?.Message ?? string.Empty
                });
        }

        /// <summary>
        /// True when a seed has finished after the given time, or when any seed has finished and
        /// there was none before.
        /// </summary>
        private bool WasMirrorSeedRefreshedAfter(DateTime? previousSeedUtc)
            => _lastMirrorSeedUtc.HasValue && (!previousSeedUtc.HasValue || _lastMirrorSeedUtc.Value > previousSeedUtc.Value);

        /// <summary>
        /// Waits until no sensitive operation is running (checking a few times) and then runs the
        /// reseed that a sync had to defer.
        /// </summary>
        private async Task RunDeferredForcedMirrorSeedAsync(string reason)
        {
            try
            {
                // Up to ten tries, each after PostSyncDeferredMirrorSeedDelay; a try is skipped
                // while a sensitive operation runs or the runtime is offline.
                for (var attempt = 0; attempt < 10; attempt++)
                {
                    await Task.Delay(PostSyncDeferredMirrorSeedDelay).ConfigureAwait(false);
                    if (App.IsMirrorSensitiveOperationActive || !IsConnected)
                        continue;
                    // Pending outbox work stops the deferred reseed altogether instead of waiting
                    // for it.
                    if ((await GetPendingOutboxAsync(CancellationToken.None).ConfigureAwait(false)).Count > 0)
                        return;
                    // The reseed is forced and not cancellable; it ends the loop once a mirror
                    // exists and no sensitive operation is running.
                    await SeedMirrorAsync(true, reason, CancellationToken.None).ConfigureAwait(false);
                    if (_mirrorDb != null && !App.IsMirrorSensitiveOperationActive)
                        return;
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("CloudOffline", "SeedMirrorDiferidoFallo",
                    "No se pudo completar la reconstrucción diferida de la copia local.", "FALLA",
                    extra: new Dictionary<string, string> { ["Alias"] = _tenantAlias, ["Motivo"] = reason, ["Detalle"] = ex.Message });
            }
        }

        /// <summary>
        /// Dates read from mirror state rows are normalized with the same UTC handling as every
        /// other stored time.
        /// </summary>
        private static DateTime NormalizeMirrorStateDateUtc(DateTime value) => DateTimeUtcHandler.NormalizeDateTime(value);

        /// <summary>Sale times are kept in UTC in the mirror; they go to the cloud the same way.</summary>
        private static DateTime NormalizeMirrorUtcClock(DateTime value) => DateTimeUtcHandler.NormalizeDateTime(value);

        // ── Lecturas locales y remotas del replay ─────────────────────────────

        private async Task<OfflineVentaRecord?> GetLocalVentaAsync(long localSaleId, CancellationToken cancellationToken)
            => (await _mirrorDb!.QueryAsync<OfflineVentaRecord>(
                "SELECT * FROM Ventas WHERE Id = @Id", new { Id = localSaleId }, cancellationToken).ConfigureAwait(false)).FirstOrDefault();

        private Task<List<OfflineVentaItemRecord>> GetLocalVentaItemsAsync(long localSaleId, CancellationToken cancellationToken)
            => _mirrorDb!.QueryAsync<OfflineVentaItemRecord>(
                "SELECT * FROM VentaItems WHERE VentaId = @Id ORDER BY Id", new { Id = localSaleId }, cancellationToken);

        private async Task<OfflineCajaSesionRecord?> GetLocalCajaSesionAsync(long localSessionId, CancellationToken cancellationToken)
            => (await _mirrorDb!.QueryAsync<OfflineCajaSesionRecord>(
                "SELECT * FROM CajaSesiones WHERE Id = @Id", new { Id = localSessionId }, cancellationToken).ConfigureAwait(false)).FirstOrDefault();

        private async Task<OfflineCajaMovimientoRecord?> GetLocalCajaMovimientoAsync(long localMovementId, CancellationToken cancellationToken)
            => (await _mirrorDb!.QueryAsync<OfflineCajaMovimientoRecord>(
                "SELECT * FROM CajaMovimientos WHERE Id = @Id", new { Id = localMovementId }, cancellationToken).ConfigureAwait(false)).FirstOrDefault();

        private Task<List<CajaMovimientoItem>> GetLocalCajaMovimientoItemsAsync(long localMovementId, CancellationToken cancellationToken)
            => _mirrorDb!.QueryAsync<CajaMovimientoItem>(
                "SELECT * FROM CajaMovimientoItems WHERE CajaMovimientoId = @Id ORDER BY Id", new { Id = localMovementId }, cancellationToken);

        private Task<List<NotaItemDetalle>> GetLocalNotaItemsAsync(long localNotaId, CancellationToken cancellationToken)
            => _mirrorDb!.GetNotaItemsByNotaIdAsync(localNotaId, cancellationToken);

        /// <summary>
        /// Existence checks by cloud id, used before linking local records to cloud rows.
        /// </summary>
        private async Task<bool> RemoteClienteExistsAsync(int clienteId, CancellationToken cancellationToken)
            => await _onlineDb.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM Clientes WHERE Id = @Id", new { Id = clienteId }, cancellationToken).ConfigureAwait(false) > 0;

        private async Task<bool> RemoteCajaSesionExistsAsync(long sessionId, CancellationToken cancellationToken)
            => await _onlineDb.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CajaSesiones WHERE Id = @Id", new { Id = sessionId }, cancellationToken).ConfigureAwait(false) > 0;

        /// <summary>The table name goes into the SQL text, so it must come from code.</summary>
        private async Task<RemoteEntitySyncStateRow?> GetRemoteEntitySyncStateAsync(string tableName, long remoteId, CancellationToken cancellationToken)
            => (await _onlineDb.QueryAsync<RemoteEntitySyncStateRow>(
                $"SELECT Id, OfflineSyncId, UpdatedAtUtc FROM {tableName} WHERE Id = @Id LIMIT 1",
                new { Id = remoteId }, cancellationToken).ConfigureAwait(false)).FirstOrDefault();

        /// <summary>
        /// A missing cloud row is never a conflict; otherwise CloudOfflinePolicyHelper compares the
        /// row's sync id and update time with the command's sync id and creation time.
        /// </summary>
        private static bool HasRemoteUpdateConflict(RemoteEntitySyncStateRow? remoteState, string syncId, DateTime commandCreatedAtUtc)
            => remoteState != null && CloudOfflinePolicyHelper.HasRemoteUpdateConflict(
                remoteState.OfflineSyncId ?? string.Empty,
                remoteState.UpdatedAtUtc.HasValue ? DateTimeUtcHandler.NormalizeDateTime(remoteState.UpdatedAtUtc.Value) : null,
                syncId,
                DateTimeUtcHandler.NormalizeDateTime(commandCreatedAtUtc));

        /// <summary>
        /// Stamps the cloud row with the sync id unless it already carries another one. The table
        /// name goes into the SQL text, so it must come from code.
        /// </summary>
        private async Task EnsureRemoteOfflineSyncIdAsync(string tableName, long remoteId, string syncId, CancellationToken cancellationToken)
        {
            // A row that already carries a different sync id is left unchanged; a row with none or
            // the same one gets the id and a new update time.
            await _onlineDb.ExecuteAsync(
                $"UPDATE {tableName} SET OfflineSyncId = @SyncId, UpdatedAtUtc = @Now WHERE Id = @Id AND (OfflineSyncId IS NULL OR OfflineSyncId = '' OR OfflineSyncId = @SyncId)",
                new { Id = remoteId, SyncId = syncId, Now = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow) },
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A cloud session of the same user, branch and terminal opened at the same second, when
        /// exactly one exists and its state allows linking.
        /// </summary>
        private async Task<RemoteCajaSesionCandidate?> TryFindRemoteCajaSesionByNaturalKeyAsync(OfflineCajaSesionRecord local, CancellationToken cancellationToken)
        {
            // Opening times within one second either way match, because BETWEEN includes both
            // ends; LIMIT 2 is enough to tell one match from several.
            var apertura = DateTimeUtcHandler.NormalizeDateTime(local.FechaApertura);
            var candidates = await _onlineDb.QueryAsync<RemoteCajaSesionCandidate>(
                @"SELECT Id, UsuarioId, SucursalId, TerminalId, Estado, FechaApertura, FechaCierre, OfflineSyncId
                  FROM CajaSesiones
                  WHERE UsuarioId = @UsuarioId AND SucursalId = @SucursalId AND TerminalId = @TerminalId
                    AND FechaApertura BETWEEN @Desde AND @Hasta
                  ORDER BY Id LIMIT 2",
                new
                {
                    local.UsuarioId,
                    local.SucursalId,
                    TerminalId = local.TerminalId ?? string.Empty,
                    Desde = apertura.AddSeconds(-1),
                    Hasta = apertura.AddSeconds(1)
                },
                cancellationToken).ConfigureAwait(false);
            // No match, or more than one, links nothing, so the session is treated as new.
            if (candidates.Count != 1)
                return null;
            var candidate = candidates[0];
            // Even a single match is linked only when the local and cloud states allow it.
            return CloudOfflinePolicyHelper.PuedeVincularSesionDeCajaPorClaveNatural(local.Estado ?? string.Empty, candidate.Estado ?? string.Empty)
                ? candidate
                : null;
        }

        /// <summary>
        /// Zero and negative client ids mean no client.
        /// </summary>
        private static int? NormalizeClienteId(int? clienteId) => clienteId is > 0 ? clienteId : null;

        /// <summary>
        /// Keeps letters and digits only and upper-cases them, so "ab-12.3" becomes "AB123".
        /// </summary>
        private static string NormalizeDocumentoCliente(string? nroDoc)
            => new string((nroDoc ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        /// <summary>The sale's client must point at its cloud id before the sale is inserted.</summary>
        private async Task NormalizeOfflineSaleClientAsync(OfflineVentaRecord sale, CancellationToken cancellationToken)
        {
            // A sale without a client is stored with no client at all.
            if (sale.ClienteId is not > 0)
            {
                sale.ClienteId = null;
                return;
            }
            await EnsureClientSyncedAsync(sale.ClienteId.Value, cancellationToken).ConfigureAwait(false);
            var remoteId = await GetMappedRemoteIdAsync("Cliente", sale.ClienteId.Value, cancellationToken).ConfigureAwait(false);
            // A client that still has no cloud id after syncing is dropped from the sale rather
            // than sent with its local id.
            sale.ClienteId = remoteId is > 0 ? (int)remoteId.Value : null;
        }

        private static bool IsDuplicateNumeroInternoException(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message ?? string.Empty;
                // The failure must be a duplicate key, by MySQL error code or by "Duplicate entry"
                // text, and its message must name NumeroInterno.
                if ((current is MySqlConnector.MySqlException { ErrorCode: MySqlConnector.MySqlErrorCode.DuplicateKeyEntry }
                     || message.Contains("Duplicate entry", StringComparison.OrdinalIgnoreCase))
                    && message.Contains("NumeroInterno", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the local internal number when the cloud has no other document with it; otherwise
        /// reserves a fresh one. A document already carrying this sync id is not a conflict.
        /// </summary>
        private async Task<string> EnsureRemoteNumeroInternoAvailableAsync(
            string? numeroInterno,
            int sucursalId,
            string origen,
            long localId,
            string syncId,
            CancellationToken cancellationToken)
        {
            var numero = numeroInterno?.Trim();
            // A blank number always gets the next number of the branch.
            if (string.IsNullOrWhiteSpace(numero))
                return await _onlineDb.GetNextNumeroInternoAsync(cancellationToken, sucursalId).ConfigureAwait(false);

            // Sales and fiscal notes of the same branch share the number space that is checked
            // here.
            var conflicts = await _onlineDb.QueryAsync<NumeroInternoConflictRow>(
                @"SELECT Id, 'Venta' AS Origen, OfflineSyncId FROM Ventas WHERE NumeroInterno = @Numero AND SucursalId = @SucursalId
                  UNION ALL
                  SELECT Id, 'NotaAfip' AS Origen, NULL AS OfflineSyncId FROM NotasAfip WHERE NumeroInterno = @Numero AND SucursalId = @SucursalId",
                new { Numero = numero, SucursalId = sucursalId }, cancellationToken).ConfigureAwait(false);
            // No match, or matches that all carry this sync id, keep the local number; a fiscal
            // note has no sync id, so any note with the number forces a new one.
            if (conflicts.All(c => string.Equals(c.OfflineSyncId, syncId, StringComparison.OrdinalIgnoreCase)))
                return numero;

            // A new number is reserved and logged with the conflicting documents as "Origin#Id".
            var nuevo = await _onlineDb.GetNextNumeroInternoAsync(cancellationToken, sucursalId).ConfigureAwait(false);
            AppLog.Advertencia("CloudOffline", "NumeroInternoReasignado",
                "El número interno de un documento offline ya existía en la nube; se reservó otro.", "RECUPERADO",
                entidad: origen, entidadId: localId.ToString(CultureInfo.InvariantCulture),
                extra: new Dictionary<string, string>
                {
                    ["Alias"] = _tenantAlias,
                    ["NumeroInternoLocal"] = numero,
                    ["NumeroInternoNuevo"] = nuevo,
                    ["Conflictos"] = string.Join(",", conflicts.Select(c => c.Origen + "#" + c.Id.ToString(CultureInfo.InvariantCulture)))
                });
            return nuevo;
        }

        /// <summary>
        /// Applies a document's stock movement to the cloud exactly once: the marker and the stock
        /// changes commit in one transaction, and a marker already present skips the changes.
        /// </summary>
        private async Task ApplyRemoteStockOnceAsync(string markerKey, IEnumerable<(int ProductoId, decimal Delta)> changes, CancellationToken cancellationToken)
        {
            // Drops product id 0 and zero deltas, sums the deltas of each product and drops
            // products whose sum is 0; -2 and +2 on product 7 cancel out, while -1.5 and -0.5 give
            // -2.
            var grouped = changes
                .Where(c => c.ProductoId > 0 && c.Delta != 0m)
                .GroupBy(c => c.ProductoId)
                .Select(g => new { Id = g.Key, Delta = PesoHelper.AjustarAPeso(g.Sum(c => c.Delta)) })
                .Where(c => c.Delta != 0m)
                .ToList();
            await _onlineDb.RunInTransactionAsync(async (connection, transaction) =>
            {
                // INSERT IGNORE writes the marker only once; the marker and the stock changes
                // commit together, so a replay after a crash either finds both or neither.
                var inserted = await connection.ExecuteAsync(new CommandDefinition(
                    "INSERT IGNORE INTO CloudOfflineSyncState (StateKey, StateValue, UpdatedAtUtc) VALUES (@Key, @Value, @Now)",
                    new { Key = markerKey, Value = _deviceId, Now = DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow) },
                    transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
                // A marker that is already there means an earlier replay applied this stock, so
                // nothing changes.
                if (inserted == 0)
                    return 0;
                foreach (var change in grouped)
                {
                    await connection.ExecuteAsync(new CommandDefinition(
                        "UPDATE Productos SET Cantidad = Cantidad + @Delta WHERE Id = @Id",
                        change, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
                }
                return grouped.Count;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sold quantities are negated, so a sale line of 3 lowers the product's stock by 3.
        /// </summary>
        private Task EnsureRemoteSaleStockAppliedAsync(List<OfflineVentaItemRecord> items, string markerKey, CancellationToken cancellationToken)
            => ApplyRemoteStockOnceAsync(markerKey, items.Select(item => (item.ProductoId, -item.Cantidad)), cancellationToken);

        /// <summary>Only credit-note lines marked to return to stock move stock, and they add it back.</summary>
        private Task EnsureRemoteNotaStockAppliedAsync(NotaAfip nota, List<NotaItemDetalle> items, string markerKey, CancellationToken cancellationToken)
        {
            // Debit notes and other types move no stock.
            if (!string.Equals(nota.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase))
                return Task.CompletedTask;
            return ApplyRemoteStockOnceAsync(markerKey,
                items.Where(item => item.ReingresarAlStock && item.ProductoId is > 0)
                    .Select(item => (item.ProductoId!.Value, item.Cantidad)),
                cancellationToken);
        }

        /// <summary>
        /// Without a stored unit price, the price is the line amount divided by the quantity:
        /// amount 300 for quantity 2 gives 150; a zero quantity uses the amount itself.
        /// </summary>
        private static VentaItemInsertRequest ToVentaItemInsertRequest(OfflineVentaItemRecord item)
            => new()
            {
                ProductoId = item.ProductoId,
                Articulo = item.Articulo ?? string.Empty,
                Cantidad = item.Cantidad,
                PrecioVentaUnitario = item.PrecioUnitarioVenta ?? (item.Cantidad != 0m ? item.Importe / item.Cantidad : item.Importe),
                CostoUnitarioAlVender = item.CostoUnitarioAlVender,
                AlicuotaIvaAplicada = item.AlicuotaIvaAplicada,
                MontoIvaItem = item.MontoIvaItem,
                VentaPorPeso = item.VentaPorPeso,
                UnidadMedida = item.UnidadMedida,
                Talle = item.Talle,
                Color = item.Color,
                Atributo1Nombre = item.VarianteAtributo1Nombre,
                Atributo2Nombre = item.VarianteAtributo2Nombre,
                CodigoBarra = item.CodigoBarra,
                PrecioUnitarioVenta = item.PrecioUnitarioVenta,
                ListaPrecioId = item.ListaPrecioId <= 0 ? 1 : item.ListaPrecioId,
                SucursalId = item.SucursalId > 0 ? item.SucursalId : null
            };

        // ── Carrito y stock de la copia local ─────────────────────────────────

        /// <summary>Synchronous mirror access under the same gate as the async forms.</summary>
        internal T UseMirrorAccess<T>(Func<DatabaseHelper, T> operation)
        {
            // The blocking wait uses the same semaphore as the async forms, so synchronous and
            // async mirror users never overlap.
            _mirrorAccessGate.Wait();
            try
            {
                return operation(GetMirrorDbCoreOrThrow());
            }
            finally
            {
                _mirrorAccessGate.Release();
            }
        }

        /// <summary>
        /// A cart that already used cloud ids may read the mirror only while the mirror's product
        /// ids are the cloud's: no product created offline is mapped to another cloud id.
        /// </summary>
        internal async Task ValidateCartMirrorIdentityAsync(IDatabaseHelper mirror, CancellationToken cancellationToken)
        {
            // The check runs only when the cart session asks for it; any product mapped to a
            // different cloud id sets the conflict flag and throws an exception that blocks outbox
            // rows as not retryable.
            if (!CartDatabaseSession.NeedsMirrorIdentityCheck(this))
                return;
            var remapped = await mirror.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CloudOfflineIdMap WHERE EntityType = 'Producto' AND RemoteId IS NOT NULL AND RemoteId <> LocalId",
                null, cancellationToken).ConfigureAwait(false);
            if (remapped > 0)
            {
                _mirrorIdentityConflict = true;
                throw new CartMirrorIdentityConflictException();
            }
        }

        /// <summary>
        /// Confirms a cart reservation made on the mirror directly in the cloud while connected.
        /// Returns the new stock per local product id, or null when the cloud could not take it
        /// (a product without cloud id, or no connection), so the caller reserves offline.
        /// </summary>
        internal async Task<Dictionary<int, decimal>?> TryConfirmLocalCartOnlineAsync(
            DatabaseHelper mirror,
            string cartId,
            long revision,
            Dictionary<int, decimal> targets,
            CartStockOutboxContext context,
            CancellationToken cancellationToken)
        {
            // While stock commands wait in the outbox, no online confirmation is attempted and the
            // caller reserves offline.
            if (await CountPendingStockOutboxAsync(mirror, cancellationToken).ConfigureAwait(false) > 0)
                return null;
            var remoteByLocal = await ResolveRemoteProductIdsAsync(mirror, targets.Keys.ToArray(), cancellationToken).ConfigureAwait(false);
            // Every product needs a cloud id, and the ids must be distinct, because the dictionary
            // keyed by cloud id below would otherwise collide.
            if (remoteByLocal.Count != targets.Count || remoteByLocal.Values.Distinct().Count() != remoteByLocal.Count)
                return null;
            var remoteTargets = targets.ToDictionary(p => remoteByLocal[p.Key], p => p.Value);
            Dictionary<int, decimal> remoteStock;
            try
            {
                // The ownership scope names this device, tenant and branch for the cloud
                // reservation call.
                using var ownership = new CartReservationOwnershipScope(
                    CartReservationOwnership.Create(context.DeviceId, context.TenantAlias, context.SucursalId));
                remoteStock = await _onlineDb.SetCartStockTargetsAsync(cartId, revision, remoteTargets, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ErrorReportHelper.IsClientConnectivityError(ex) && !DatabaseOutcomeUnknownException.Contains(ex))
            {
                MarkConnectionLostFromInvocationFailure();
                return null;
            }

            var localStock = new Dictionary<int, decimal>();
            // Cloud stock is copied to the mirror under the local ids; a product missing from the
            // cloud's reply is skipped and left out of the result.
            foreach (var (localId, remoteId) in remoteByLocal)
            {
                if (!remoteStock.TryGetValue(remoteId, out var stock))
                    continue;
                localStock[localId] = stock;
                await mirror.ExecuteAsync("UPDATE Productos SET Cantidad = @Cantidad WHERE Id = @Id",
                    new { Id = localId, Cantidad = stock }, cancellationToken).ConfigureAwait(false);
            }
            return localStock;
        }

        /// <summary>
        /// After a stock change confirmed in the cloud, copies the new stock of the touched
        /// products to the mirror. Skipped while local stock operations wait in the outbox; a
        /// failure leaves the periodic refresh to correct it.
        /// </summary>
        public async Task SynchronizeMirrorStockAfterOnlineMutationAsync(
            string methodName,
            object?[]? args,
            object? result,
            CancellationToken cancellationToken = default)
        {
            // Without an enabled runtime and a ready mirror there is nothing to copy into.
            if (!_enabled || !IsMirrorReady)
                return;
            var productIds = new HashSet<int>();
            switch (methodName)
            {
                case nameof(IDatabaseHelper.UpdateStockAsync):
                case nameof(IDatabaseHelper.UpdateStockForCartAsync):
                    // Single-product updates name the product in their first argument;
                    // TryConvertToInt64 accepts an int, a long or numeric text.
                    if (args is { Length: > 0 } && TryConvertToInt64(args[0], out var id) && id > 0)
                        productIds.Add((int)id);
                    break;
                case nameof(IDatabaseHelper.SetCartStockTargetsAsync):
                    // For cart targets the returned stock map is preferred; the targets argument
                    // is used when the result is not a map.
                    if (result is Dictionary<int, decimal> stocks)
                        productIds.UnionWith(stocks.Keys);
                    else if (args is { Length: >= 3 } && args[2] is Dictionary<int, decimal> targets)
                        productIds.UnionWith(targets.Keys);
                    break;
                case nameof(IDatabaseHelper.UpdateStocksAsync):
                case nameof(IDatabaseHelper.UpdateStocksForCartAsync):
                    if (args is { Length: > 0 } && args[0] is IEnumerable<(int ProductoId, decimal DeltaCantidad)> deltas)
                        productIds.UnionWith(deltas.Select(d => d.ProductoId));
                    break;
            }
            // Zero and negative ids are dropped, and a call that touched no product returns
            // without reading the cloud.
            productIds.RemoveWhere(productId => productId <= 0);
            if (productIds.Count == 0)
                return;

            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The timeout limits only the cloud read; the mirror writes below use the caller's
                // token.
                timeout.CancelAfter(CartCloudStockReadTimeoutMs);
                var cloud = await ReadCloudStockAsync(productIds.ToArray(), timeout.Token).ConfigureAwait(false);
                await UseMirrorAccessAsync(async mirror =>
                {
                    // The outbox is checked again inside mirror access, because local stock work
                    // may have been queued during the cloud read.
                    if (await CountPendingStockOutboxAsync(mirror, cancellationToken).ConfigureAwait(false) > 0)
                        return;
                    var mapped = await mirror.QueryAsync<IdMapping>(
                        "SELECT LocalId, RemoteId FROM CloudOfflineIdMap WHERE EntityType = 'Producto' AND RemoteId IN @Ids",
                        new { Ids = cloud.Keys.ToArray() }, cancellationToken).ConfigureAwait(false);
                    // A product without a mapping keeps its cloud id as its mirror id; mapped
                    // products are written under their local id.
                    var localByRemote = cloud.Keys.ToDictionary(remoteId => remoteId, remoteId => remoteId);
                    foreach (var map in mapped)
                        localByRemote[map.RemoteId] = map.LocalId;
                    foreach (var (remoteId, stock) in cloud)
                    {
                        await mirror.ExecuteAsync("UPDATE Productos SET Cantidad = @Cantidad WHERE Id = @Id",
                            new { Id = localByRemote[remoteId], Cantidad = stock }, cancellationToken).ConfigureAwait(false);
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                AppLog.Advertencia("CloudOffline", "MirrorStockTrasCambioOnline",
                    "No se pudo copiar a la copia local el stock confirmado en la nube; se corrige en el próximo refresco.", "DIFERIDO",
                    extra: new Dictionary<string, string>
                    {
                        ["Alias"] = _tenantAlias,
                        ["Metodo"] = methodName,
                        ["Detalle"] = ex.Message
                    });
            }
        }

        /// <summary>
        /// Logs a release problem once per cart and detail pair for the life of the process; it
        /// returns false whether or not it logged.
        /// </summary>
        private static bool? ReportOnce(string cartId, string detail, DatabaseHelper.CartStockReceipt receipt)
        {
            lock (ReportedReleaseProblems)
            {
                if (!ReportedReleaseProblems.Add(cartId + "|" + detail))
                    return false;
            }
            AppLog.Advertencia("CloudOffline", "ReservaAbandonadaRevision", detail, "REVISION",
                entidad: "ReservaCarrito", entidadId: cartId,
                extra: new Dictionary<string, string>
                {
                    ["Productos"] = (receipt.Targets?.Count ?? 0).ToString(CultureInfo.InvariantCulture),
                    ["Revision"] = receipt.Revision.ToString(CultureInfo.InvariantCulture)
                });
            return false;
        }

        /// <summary>
        /// Static, so the once-only rule holds across instances; it is guarded by a lock on the set
        /// itself.
        /// </summary>
        private static readonly HashSet<string> ReportedReleaseProblems = new(StringComparer.Ordinal);
    }
}
