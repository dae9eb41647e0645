/*
 * Keeps the PointCobros table of Point checkouts moving through its states, links approved
 * checkouts to sales, and also adjusts catalog stock and saves variant families. Most public
 * methods run EnsureDatabaseSetupAsync first, open their own connection and issue parameterized
 * Dapper commands. Linking and persisting use a conditional UPDATE. When that changes no rows,
 * EnsurePointCheckoutVentaCoherenteAsync reads the row back and either accepts it or throws a
 * specific error. Stock changes update a child product and then recompute its parent's total from
 * the sum of its children. The family save runs all of its writes inside one
 * RunProductWritesAtomicallyAsync callback, saving the parent first so its Id can be stamped on
 * the children.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Returns null for a blank id without touching the database. The id is trimmed before
        /// matching, and the row is mapped to the caller's type through ToRow; a missing row also
        /// yields null.
        /// </summary>
        public async Task<PointCheckoutDbRow?> GetPointCheckoutAsync(string operationId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(operationId)) return null;
            await EnsureDatabaseSetupAsync(cancellationToken);
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            var record = await connection.QuerySingleOrDefaultAsync<PointCheckoutDbRecord>(new CommandDefinition(
                "SELECT OperationId, OriginId, Estado, AttemptSequence, Amount, Currency, TerminalId, DraftHash, DraftHashEconomico, OrderId, PaymentId, PaymentNumber, AuthorizationCode, StatusDetail, VentaId, SaleDraftJson, AckPending, CreatedAtUtc, UpdatedAtUtc FROM PointCobros WHERE OperationId = @OperationId LIMIT 1;",
                new { OperationId = operationId.Trim() }, cancellationToken: cancellationToken));
            return record?.ToRow();
        }

        /// <summary>
        /// Removes a checkout only while nothing has happened to it: still 'Prepared', with no
        /// order, payment or sale and no pending acknowledgement. Returns true only when a row was
        /// deleted. A blank id, an unknown id or a row in any other condition all return false.
        /// </summary>
        public async Task<bool> DeletePointCheckoutSinOrdenAsync(string operationId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(operationId)) return false;
            await EnsureDatabaseSetupAsync(cancellationToken);
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            var filas = await connection.ExecuteAsync(new CommandDefinition(
                @"DELETE FROM PointCobros
                   WHERE OperationId = @OperationId
                     AND Estado = 'Prepared'
                     AND OrderId IS NULL
                     AND PaymentId IS NULL
                     AND VentaId IS NULL
                     AND AckPending = 0;",
                new { OperationId = operationId.Trim() }, cancellationToken: cancellationToken));
            return filas > 0;
        }

        public async Task<List<PointCheckoutDbRow>> GetPointCheckoutsPendientesAsync(CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            // A row counts as pending in three cases: it is in any of the six listed in-flight
            // states; it is 'Persisted' without a sale, unless its OperationId starts with
            // 'ccpago-'; or it has AckPending set. Rows come back oldest UpdatedAtUtc first.
            var records = await connection.QueryAsync<PointCheckoutDbRecord>(new CommandDefinition(
                @"SELECT OperationId, OriginId, Estado, AttemptSequence, Amount, Currency, TerminalId, DraftHash, DraftHashEconomico, OrderId, PaymentId, PaymentNumber, AuthorizationCode, StatusDetail, VentaId, SaleDraftJson, AckPending, CreatedAtUtc, UpdatedAtUtc FROM PointCobros
                   WHERE Estado IN ('Prepared','OrderCreated','ActionRequired','Approved','ApprovedPendingPersistence','Unknown')
                      OR (Estado = 'Persisted' AND VentaId IS NULL AND OperationId NOT LIKE 'ccpago-%')
                      OR AckPending = 1
                   ORDER BY UpdatedAtUtc ASC;",
                cancellationToken: cancellationToken));
            return records.Select(record => record.ToRow()).ToList();
        }

        public async Task<List<PointCheckoutDbRow>> GetPointCheckoutsPorVentaAsync(long ventaId, CancellationToken cancellationToken = default)
        {
            // A zero or negative sale id returns an empty list without opening a connection.
            if (ventaId <= 0) return new List<PointCheckoutDbRow>();
            await EnsureDatabaseSetupAsync(cancellationToken);
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            var records = await connection.QueryAsync<PointCheckoutDbRecord>(new CommandDefinition(
                "SELECT OperationId, OriginId, Estado, AttemptSequence, Amount, Currency, TerminalId, DraftHash, DraftHashEconomico, OrderId, PaymentId, PaymentNumber, AuthorizationCode, StatusDetail, VentaId, SaleDraftJson, AckPending, CreatedAtUtc, UpdatedAtUtc FROM PointCobros WHERE VentaId = @VentaId ORDER BY UpdatedAtUtc ASC;",
                new { VentaId = ventaId }, cancellationToken: cancellationToken));
            return records.Select(record => record.ToRow()).ToList();
        }

        public async Task<bool> HasPointCobrosAsync(CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            // Goes through the QueryReadAsync helper instead of opening its own connection. LIMIT
            // 1 keeps the check cheap, so the answer is true as soon as one row exists.
            var rows = await QueryReadAsync<int>("SELECT 1 FROM PointCobros LIMIT 1", null, cancellationToken, nameof(HasPointCobrosAsync));
            return rows.Any();
        }

        /// <summary>
        /// Ventas con cobros Point cuyo número de pago contiene <paramref name="paymentNumber"/>.
        /// Coincidencia por contención sobre <c>PointCobros.PaymentNumber</c>; sólo cobros ya asociados a venta.
        /// <paramref name="paymentNumber"/> debe ser numérico de 6 a 32 dígitos (validado acá).
        /// </summary>
        public async Task<List<long>> GetPointVentaIdsByPaymentNumberAsync(string? paymentNumber, CancellationToken cancellationToken = default)
        {
            // Null becomes empty and is trimmed before validation. For example, "  0012345 "
            // becomes "0012345", which is seven digits and passes. "12345" (five digits) and
            // "12a456" both return an empty list. The character-range test accepts only ASCII 0-9.
            var term = (paymentNumber ?? string.Empty).Trim();
            if (term.Length < 6 || term.Length > 32 || term.Any(character => character < '0' || character > '9'))
            {
                return new List<long>();
            }

            await EnsureDatabaseSetupAsync(cancellationToken);
            // The term is wrapped as "%0012345%", so it matches anywhere inside PaymentNumber.
            // DISTINCT collapses several checkouts that point to the same sale into one id.
            var rows = await QueryReadAsync<long>(
                "SELECT DISTINCT VentaId FROM PointCobros WHERE PaymentNumber LIKE @Pattern AND VentaId IS NOT NULL",
                new { Pattern = "%" + term + "%" },
                cancellationToken,
                nameof(GetPointVentaIdsByPaymentNumberAsync));
            return rows.ToList();
        }

        public async Task UpdatePointCheckoutStateAsync(
            string operationId,
            string estado,
            string? orderId = null,
            string? paymentId = null,
            string? statusDetail = null,
            int? attemptSequence = null,
            bool? ackPending = null,
            string? draftHashEconomico = null,
            CancellationToken cancellationToken = default,
            string? paymentNumber = null,
            string? authorizationCode = null)
        {
            // Both the id and the state are required. The id is trimmed for the WHERE clause, but
            // the state is written exactly as passed.
            if (string.IsNullOrWhiteSpace(operationId)) throw new ArgumentException("El cobro Point requiere OperationId.", nameof(operationId));
            if (string.IsNullOrWhiteSpace(estado)) throw new ArgumentException("El estado del cobro Point no puede ser vacío.", nameof(estado));

            await EnsureDatabaseSetupAsync(cancellationToken);
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);

            // DynamicParameters is used because the set of parameters depends on which optional
            // arguments were supplied.
            var parameters = new DynamicParameters();
            parameters.Add("OperationId", operationId.Trim(), DbType.String);
            parameters.Add("Estado", estado, DbType.String);
            // Estado and UpdatedAtUtc are always written. Every other column is written only when
            // its argument is non-null, so null means "leave unchanged" and can never clear a
            // column. For example, estado "Approved", paymentId "123" and ackPending false build
            // "SET Estado = @Estado, UpdatedAtUtc = CURRENT_TIMESTAMP, PaymentId = @PaymentId,
            // AckPending = @AckPending" and store AckPending as 0.
            var assignments = new List<string> { "Estado = @Estado", "UpdatedAtUtc = CURRENT_TIMESTAMP" };
            if (orderId != null) { assignments.Add("OrderId = @OrderId"); parameters.Add("OrderId", orderId, DbType.String); }
            if (paymentId != null) { assignments.Add("PaymentId = @PaymentId"); parameters.Add("PaymentId", paymentId, DbType.String); }
            if (statusDetail != null) { assignments.Add("StatusDetail = @StatusDetail"); parameters.Add("StatusDetail", statusDetail, DbType.String); }
            if (attemptSequence.HasValue) { assignments.Add("AttemptSequence = @AttemptSequence"); parameters.Add("AttemptSequence", attemptSequence.Value, DbType.Int32); }
            if (ackPending.HasValue) { assignments.Add("AckPending = @AckPending"); parameters.Add("AckPending", ackPending.Value ? 1 : 0, DbType.Int32); }
            if (draftHashEconomico != null) { assignments.Add("DraftHashEconomico = @DraftHashEconomico"); parameters.Add("DraftHashEconomico", draftHashEconomico, DbType.String); }
            if (paymentNumber != null) { assignments.Add("PaymentNumber = @PaymentNumber"); parameters.Add("PaymentNumber", paymentNumber, DbType.String); }
            if (authorizationCode != null) { assignments.Add("AuthorizationCode = @AuthorizationCode"); parameters.Add("AuthorizationCode", authorizationCode, DbType.String); }

            // The affected-row count is not checked, so an unknown OperationId updates zero rows
            // without raising an error.
            await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE PointCobros SET " + string.Join(", ", assignments) + " WHERE OperationId = @OperationId;",
                parameters, cancellationToken: cancellationToken));
        }

        public async Task MarkPointCheckoutPersistedAsync(string operationId, long ventaId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(operationId)) throw new ArgumentException("El cobro Point requiere OperationId.", nameof(operationId));
            // Rejects a blank id or a non-positive sale id before any database work. It then
            // delegates to the core routine with no transaction.
            if (ventaId <= 0) throw new ArgumentOutOfRangeException(nameof(ventaId));
            await EnsureDatabaseSetupAsync(cancellationToken);
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            await MarkPointCheckoutPersistedCoreAsync(connection, null, operationId.Trim(), ventaId, cancellationToken);
        }

        /// <summary>
        /// Links a checkout to a sale, optionally inside the caller's transaction. A blank id
        /// returns without doing anything. The UPDATE only touches a row that has no sale yet and
        /// is 'Approved' or 'ApprovedPendingPersistence'. The hash guard passes when either hash is
        /// null or when both are equal. On success the row becomes 'Persisted' with this VentaId
        /// and AckPending = 1.
        /// </summary>
        private async Task AssociatePointCheckoutToVentaInTransactionAsync(DbConnection connection, DbTransaction? transaction, long ventaId, string pointOperationId, string? pointDraftHashEconomico, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(pointOperationId)) return;
            string normalizedOperationId = pointOperationId.Trim();

            string updateAssociated =
                @"UPDATE PointCobros
                   SET Estado = 'Persisted', VentaId = @VentaId, AckPending = 1, UpdatedAtUtc = CURRENT_TIMESTAMP
                   WHERE OperationId = @OperationId AND VentaId IS NULL
                      AND Estado IN ('Approved','ApprovedPendingPersistence')
                      AND (@Hash IS NULL OR DraftHashEconomico IS NULL OR DraftHashEconomico = @Hash);";

            int affected = await connection.ExecuteAsync(new CommandDefinition(updateAssociated,
                new { OperationId = normalizedOperationId, VentaId = ventaId, Hash = pointDraftHashEconomico }, transaction, cancellationToken: cancellationToken));

            // Zero affected rows means one of the WHERE conditions failed. The coherence check
            // either accepts a row already linked to this same sale, so a retry succeeds, or
            // throws explaining the conflict.
            if (affected == 0)
            {
                await EnsurePointCheckoutVentaCoherenteAsync(connection, transaction, normalizedOperationId, ventaId, cancellationToken);
            }
        }

        /// <summary>
        /// Variant without a transaction: it opens its own connection and passes null as the
        /// transaction. It does not call EnsureDatabaseSetupAsync itself.
        /// </summary>
        private async Task AssociatePointCheckoutToVentaAsync(long ventaId, string pointOperationId, string? pointDraftHashEconomico, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(pointOperationId)) return;

            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            await AssociatePointCheckoutToVentaInTransactionAsync(connection, null, ventaId, pointOperationId, pointDraftHashEconomico, cancellationToken);
        }


        /// <summary>
        /// Runs only after a conditional UPDATE changed no rows, and works out why by rereading the
        /// row in the same transaction. The checks run in a fixed order: a missing row throws, a
        /// row linked to this sale returns normally, and a row linked to a different sale throws.
        /// After that, a state rejected by PointEstadoAprobadoParaAsociar throws. Any remaining
        /// case ends in the economic-draft mismatch error.
        /// </summary>
        private async Task EnsurePointCheckoutVentaCoherenteAsync(
            DbConnection connection,
            DbTransaction? transaction,
            string normalizedOperationId,
            long ventaId,
            CancellationToken cancellationToken)
        {
            var checkout = await connection.QuerySingleOrDefaultAsync<PointCobroVentaRef>(new CommandDefinition(
                "SELECT VentaId, Estado, DraftHashEconomico FROM PointCobros WHERE OperationId = @OperationId LIMIT 1;",
                new { OperationId = normalizedOperationId },
                transaction: transaction,
                cancellationToken: cancellationToken));

            if (checkout == null)
            {
                throw new InvalidOperationException($"No existe el cobro Point asociado a la operación '{normalizedOperationId}'.");
            }

            if (checkout.VentaId.HasValue)
            {
                // Returning normally here is what makes a repeated link or persist call for the
                // same sale idempotent.
                if (checkout.VentaId.Value == ventaId) return;
                throw new InvalidOperationException($"El cobro Point '{normalizedOperationId}' ya está asociado a la venta {checkout.VentaId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
            }

            if (!PointEstadoAprobadoParaAsociar(checkout.Estado))
            {
                // A null Estado is shown as "(desconocido)" in the message.
                throw new InvalidOperationException($"El cobro Point '{normalizedOperationId}' está en estado '{checkout.Estado ?? "(desconocido)"}' y no puede asociarse a una venta.");
            }

            throw new InvalidOperationException($"El borrador económico del cobro Point '{normalizedOperationId}' no coincide con la venta.");
        }

        /// <summary>
        /// Unlike the association UPDATE, this one also accepts a row already linked to the same
        /// VentaId and has no hash condition. Re-running it for the same sale rewrites 'Persisted'
        /// and sets AckPending back to 1. A row that is not in an approved state falls through to
        /// the coherence check.
        /// </summary>
        private async Task MarkPointCheckoutPersistedCoreAsync(
            DbConnection connection,
            DbTransaction? transaction,
            string normalizedOperationId,
            long ventaId,
            CancellationToken cancellationToken)
        {
            string updatePersisted =
                @"UPDATE PointCobros
                   SET Estado = 'Persisted', VentaId = @VentaId, AckPending = 1, UpdatedAtUtc = CURRENT_TIMESTAMP
                   WHERE OperationId = @OperationId AND (VentaId IS NULL OR VentaId = @VentaId)
                     AND Estado IN ('Approved','ApprovedPendingPersistence');";

            int affected = await connection.ExecuteAsync(new CommandDefinition(updatePersisted,
                new { OperationId = normalizedOperationId, VentaId = ventaId }, transaction, cancellationToken: cancellationToken));

            if (affected == 0)
            {
                await EnsurePointCheckoutVentaCoherenteAsync(connection, transaction, normalizedOperationId, ventaId, cancellationToken);
            }
        }

        private async Task RecalculateParentQuantityAsync(DbConnection connection, DbTransaction transaction, int parentId, bool isTiendaNubeCloud, CancellationToken cancellationToken)
        {
            // The parent's quantity is the sum of its children's Cantidad, cast to REAL. For
            // example, children holding 2.5 and 3 give 5.5. The total is checked against the
            // storage limits before anything is written.
            decimal totalStock = await connection.ExecuteScalarAsync<decimal>(new CommandDefinition(
                "SELECT CAST(SUM(Cantidad) AS REAL) FROM Productos WHERE PadreID = @Pid", new { Pid = parentId }, transaction, cancellationToken: cancellationToken));
            EnsureCantidadFitsStorageLimits(totalStock, $"recalcular el stock total del producto padre #{parentId}");
            // On SQLite the value is rounded to 7 decimals in SQL. On other engines it is written
            // as is, and UpdatedAtUtc is also stamped with UTC_TIMESTAMP() when isTiendaNubeCloud
            // is set.
            string updateQuery = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "UPDATE Productos SET Cantidad = ROUND(@Tot,7) WHERE Id = @Id"
                : "UPDATE Productos SET Cantidad = @Tot" + (isTiendaNubeCloud ? ", UpdatedAtUtc = UTC_TIMESTAMP()" : string.Empty) + " WHERE Id = @Id";
            await connection.ExecuteAsync(new CommandDefinition(updateQuery, new { Tot = totalStock, Id = parentId }, transaction, cancellationToken: cancellationToken));
        }

        private async Task ApplyCatalogStockDeltaAsync(DbConnection connection, DbTransaction transaction, int productoId, string articulo, decimal delta, bool isTiendaNubeCloud, CancellationToken cancellationToken)
        {
            // A zero delta returns at once, skipping the reads, the update and the parent
            // recalculation.
            if (delta == decimal.Zero) return;

            bool isSqlite = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
            string currentQuery = isSqlite
                ? "SELECT CAST(Cantidad AS REAL) FROM Productos WHERE Id = @Id"
                : "SELECT Cantidad FROM Productos WHERE Id = @Id";
            // The current quantity is read only to validate the result before writing. For
            // example, current 10 and delta -2.5 are checked as 7.5. The UPDATE itself stays
            // relative (Cantidad + @Delta), so the stored value is computed by the database within
            // the same transaction.
            decimal currentQuantity = await connection.ExecuteScalarAsync<decimal>(new CommandDefinition(currentQuery, new { Id = productoId }, transaction, cancellationToken: cancellationToken));
            EnsureCantidadInputFitsStorageLimits(currentQuantity + delta, $"actualizar el stock del producto '{articulo}'", currentQuantity);

            string updateQuery = isSqlite
                ? "UPDATE Productos SET Cantidad = ROUND(CAST(Cantidad AS REAL) + @Delta, 7) WHERE Id = @Id"
                : "UPDATE Productos SET Cantidad = Cantidad + @Delta" + (isTiendaNubeCloud ? ", UpdatedAtUtc = UTC_TIMESTAMP()" : string.Empty) + " WHERE Id = @Id";

            // Only this UPDATE's parameters pass through PrepareParameters; the other queries in
            // this method pass anonymous objects directly.
            var updateParams = PrepareParameters(new { Delta = delta, Id = productoId });
            await connection.ExecuteAsync(new CommandDefinition(updateQuery, updateParams, transaction, cancellationToken: cancellationToken));

            const string parentQuery = "SELECT PadreID FROM Productos WHERE Id = @Id";
            int? pid = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(parentQuery, new { Id = productoId }, transaction, cancellationToken: cancellationToken));
            // Recomputes the parent's total only when HasParentLink accepts the PadreID and that
            // id is positive, so the parent stays equal to the sum of its children after the
            // change.
            if (VariantModeHelper.HasParentLink(pid) && pid.GetValueOrDefault() > 0)
            {
                await RecalculateParentQuantityAsync(connection, transaction, pid!.Value, isTiendaNubeCloud, cancellationToken);
            }
        }

        /// <summary>
        /// Guarda el padre de variantes y sus hijos en una sola transacción atómica.
        /// </summary>
        public async Task<ProductoFamiliaSaveResult> SaveProductoFamiliaAsync(ProductoFamiliaSaveRequest request, CancellationToken cancellationToken = default)
        {
            // A null request or a request without a parent is rejected before any transaction
            // starts.
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.Padre == null) throw new ArgumentException("La familia no tiene producto padre.", nameof(request));

            // The parent comes first in this list of products and edit flags, followed by each
            // child in request order. The list is handed to RunProductWritesAtomicallyAsync
            // together with the write callback.
            var entries = new List<(Producto Producto, bool IsEdit)> { (request.Padre, request.PadreEsEdicion) };
            entries.AddRange(request.Hijos.Select(hijo => (hijo.Producto, hijo.EsEdicion)));

            return await RunProductWritesAtomicallyAsync(entries, async (connection, transaction, ctx) =>
            {
                var padre = request.Padre;
                // The parent is saved before any child so that padre.Id is available to them. The
                // final argument is true for the parent and false for the children. A product is
                // added to the price events only when SaveProductoCoreAsync returns true.
                if (await SaveProductoCoreAsync(connection, transaction, padre, request.PadreEsEdicion, false, ctx.SucursalId, ctx.ScopeBySucursal, ctx.IsMySql, null, cancellationToken, true))
                {
                    ctx.PriceEvents.Add(padre);
                }

                var hijosIds = new List<int>(request.Hijos.Count);
                foreach (var hijo in request.Hijos)
                {
                    var child = hijo.Producto;
                    // Overwrites any PadreID the child carried, so every saved child belongs to
                    // this parent.
                    child.PadreID = padre.Id;
                    if (await SaveProductoCoreAsync(connection, transaction, child, hijo.EsEdicion, false, ctx.SucursalId, ctx.ScopeBySucursal, ctx.IsMySql, null, cancellationToken, false))
                    {
                        ctx.PriceEvents.Add(child);
                    }

                    // A stock delta is applied only to edited children and only when it is
                    // non-zero. The delta is first passed through PesoHelper.AjustarAPeso.
                    if (hijo.EsEdicion && hijo.StockDelta != decimal.Zero)
                    {
                        await ApplyCatalogStockDeltaAsync(connection, transaction, child.Id, child.Articulo, PesoHelper.AjustarAPeso(hijo.StockDelta), ctx.IsTiendaNubeCloud, cancellationToken);
                    }

                    hijosIds.Add(child.Id);
                }

                // Deletion first selects which of the requested ids actually belong to this parent
                // and passes only those to EnsureProductsNotInOpenCartsAsync. The DELETE repeats
                // the PadreID filter, so ids from other families are never removed.
                if (request.IdsEliminar.Count > 0)
                {
                    const string existingQuery = "SELECT Id FROM Productos WHERE Id IN @Ids AND PadreID = @PadreId";
                    var existing = (await connection.QueryAsync<int>(new CommandDefinition(existingQuery, new { Ids = request.IdsEliminar.ToList(), PadreId = padre.Id }, transaction, cancellationToken: cancellationToken))).ToList();
                    await EnsureProductsNotInOpenCartsAsync(connection, transaction, existing, cancellationToken);

                    const string deleteQuery = "DELETE FROM Productos WHERE Id IN @Ids AND PadreID = @PadreId";
                    await connection.ExecuteAsync(new CommandDefinition(deleteQuery, new { Ids = request.IdsEliminar.ToList(), PadreId = padre.Id }, transaction, cancellationToken: cancellationToken));
                }

                // The parent's total is recomputed after all saves, deltas and deletions, so it
                // reflects the final set of children. The parent is then queued for a TiendaNube
                // "upsert". The result carries the parent id and the child ids in request order.
                await RecalculateParentQuantityAsync(connection, transaction, padre.Id, ctx.IsTiendaNubeCloud, cancellationToken);
                await QueueTiendaNubeSyncAsync(connection, transaction, padre.Id, "upsert", null, null, cancellationToken);
                return new ProductoFamiliaSaveResult(padre.Id, hijosIds);
            }, cancellationToken);
        }

    }
}
