/*
 * Handles remitos in the partial DatabaseHelper: it cancels them, links them to the sale they
 * became, settles them on a customer's current account, applies or reverts their stock exactly
 * once for synced records, and reads them back with their items. Each write method first awaits
 * EnsureDatabaseSetupAsync and then runs its SQL inside the callback given to
 * RunInTransactionAsync, while reads go through ExecuteWithRetryAsync. Stock effects are built by
 * grouping item quantities per product and rounding them with PesoHelper.AjustarAPeso. Repeated
 * calls are absorbed by keys: IdempotencyKey on account movements and marker rows in
 * CloudOfflineSyncState.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;
using Dapper;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Returns true only when this call moved the remito from Estado 1 to the cancelled values.
        /// It returns false when the remito was already Anulado or no longer matched the guarded
        /// update. It throws when the motive is blank, the remito is missing or it was converted
        /// into a sale.
        /// </summary>
        public async Task<bool> AnularRemitoAsync(
            long remitoId,
            int? usuarioId,
            string motivo,
            CancellationToken cancellationToken = default)
        {
            // The motive is checked before any database work, so a blank one never opens a
            // transaction. The stored value is the trimmed text.
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException("El motivo de anulacion es obligatorio.");

            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);

            // Read once so that AnuladoEn and UpdatedAtUtc receive the same value.
            var ahora = DateTime.Now;
            return await RunInTransactionAsync(async (conn, tx) =>
            {
                // The separate existence check gives a clear error for an unknown id and lets the
                // QuerySingleAsync below rely on the row being there.
                var exists = await conn.ExecuteScalarAsync<int>(
                    new CommandDefinition("SELECT COUNT(*) FROM Remitos WHERE Id = @Id", new { Id = remitoId }, tx, cancellationToken: cancellationToken));
                if (exists == 0)
                    throw new InvalidOperationException("El remito indicado no existe.");

                var estado = await conn.ExecuteScalarAsync<int>(
                    new CommandDefinition("SELECT Estado FROM Remitos WHERE Id = @Id", new { Id = remitoId }, tx, cancellationToken: cancellationToken));
                if (estado == (int)RemitoEstado.Convertido)
                    throw new InvalidOperationException("El remito ya fue convertido en una venta y no puede anularse.");
                // An already cancelled remito returns false without touching stock, so repeating
                // the call is a no-op.
                if (estado == (int)RemitoEstado.Anulado)
                    return false;

                var cabecera = await conn.QuerySingleAsync<(int Origen, int ImpactaStock)>(
                    new CommandDefinition("SELECT Origen, ImpactaStock FROM Remitos WHERE Id = @Id", new { Id = remitoId }, tx, cancellationToken: cancellationToken));

                // The Estado = 1 guard means a remito in any other state is left unchanged and
                // yields zero rows.
                var rows = await conn.ExecuteAsync(new CommandDefinition(@"
                    UPDATE Remitos
                    SET Estado = 3,
                        AnuladoEn = @Ahora,
                        AnuladoPorUsuarioId = @UsuarioId,
                        MotivoAnulacion = @Motivo,
                        UpdatedAtUtc = @Ahora
                    WHERE Id = @Id AND Estado = 1", new
                {
                    Id = remitoId,
                    Ahora = ahora,
                    UsuarioId = usuarioId,
                    Motivo = motivo.Trim()
                }, tx, cancellationToken: cancellationToken));
                // Returning here, before the stock step, means stock is restored only by the call
                // that actually changed the state.
                if (rows == 0)
                    return false;

                // Solo revierte el stock de los remitos directos que lo descontaron originalmente.
                if (cabecera.Origen == (int)RemitoOrigen.Directo && cabecera.ImpactaStock == 1)
                {
                    // Items without a product are filtered out in SQL because they have no stock
                    // to restore.
                    var items = (await conn.QueryAsync<(int? ProductoId, decimal Cantidad)>(
                        new CommandDefinition("SELECT ProductoId, Cantidad FROM RemitoItems WHERE RemitoId = @Id AND ProductoId IS NOT NULL",
                        new { Id = remitoId }, tx, cancellationToken: cancellationToken))).ToList();
                    // Items with a zero or negative quantity are dropped. The rest are summed per
                    // product as positive amounts that add stock back. For example, two lines of
                    // product 7 with 1.5 and 2 become the single change (7, AjustarAPeso(3.5)).
                    var changes = items
                        .Where(i => i.ProductoId.HasValue && i.Cantidad > 0m)
                        .GroupBy(i => i.ProductoId!.Value)
                        .Select(g => (g.Key, PesoHelper.AjustarAPeso(g.Sum(x => x.Cantidad))))
                        .ToList();
                    // The stock helper is called only when at least one product has something to
                    // restore.
                    if (changes.Count > 0)
                        await ApplyStockChangesInTransactionAsync(conn, tx, changes, cancellationToken);
                }
                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// Links the sale to the remito first and then moves the remito to Estado 2. Both updates
        /// share one transaction, and a failed check in either one throws out of the callback.
        /// </summary>
        public async Task MarcarRemitoConvertidoAsync(
            long remitoId,
            long ventaDestinoId,
            CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);
            var ahora = DateTime.Now;

            await RunInTransactionAsync(async (conn, tx) =>
            {
                int rows;
                try
                {
                    // RemitoOrigenId IS NULL stops a sale that already points at a remito from
                    // being relinked. Database errors whose message reads like a uniqueness
                    // violation are reported with the same text as the zero-row case.
                    rows = await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE Ventas SET RemitoOrigenId = @RemitoId WHERE Id = @VentaId AND RemitoOrigenId IS NULL",
                        new { RemitoId = remitoId, VentaId = ventaDestinoId }, tx, cancellationToken: cancellationToken));
                }
                catch (Exception ex) when (IsUniqueViolation(ex))
                {
                    throw new InvalidOperationException("La venta destino ya se encuentra vinculada a otro remito.");
                }
                // Zero rows covers both a sale that does not exist and one that is already linked.
                if (rows != 1)
                    throw new InvalidOperationException("La venta destino ya se encuentra vinculada a otro remito.");

                // Only a remito still in Estado 1 with Origen 1 is marked as converted. Any other
                // state or origin leaves updated at 0 and throws.
                var updated = await conn.ExecuteAsync(new CommandDefinition(@"
                    UPDATE Remitos
                    SET Estado = 2,
                        ConvertidoEn = @Ahora,
                        UpdatedAtUtc = @Ahora
                    WHERE Id = @Id AND Estado = 1 AND Origen = 1", new
                {
                    Id = remitoId,
                    Ahora = ahora
                }, tx, cancellationToken: cancellationToken));
                if (updated != 1)
                    throw new InvalidOperationException("Solo un remito directo emitido puede convertirse en venta.");
                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// Records a charge and an equal, opposite payment for the remito on the customer's current
        /// account. operationId keys the payment and operationId + ":cargo" keys the charge, so a
        /// repeated call adds nothing.
        /// </summary>
        public async Task FinalizarRemitoCuentaCorrienteAsync(
            int clienteId,
            long remitoId,
            decimal total,
            string tipoComprobante,
            string numeroComprobante,
            string metodoPago,
            string operationId,
            CancellationToken cancellationToken = default)
        {
            if (clienteId <= 0) throw new ArgumentOutOfRangeException(nameof(clienteId));
            if (string.IsNullOrWhiteSpace(operationId)) throw new ArgumentException("La operación es obligatoria.", nameof(operationId));

            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureNotaItemsTableAsync(cancellationToken);

            // These SQL fragments are passed to InsertMovimientoCuentaCorrienteAsync. Any engine
            // name other than MySql gets the SQLite forms.
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            var nowFunc = isMySql ? "UTC_TIMESTAMP()" : "datetime('now')";
            var lastId = isMySql ? "LAST_INSERT_ID()" : "last_insert_rowid()";
            // The sign of total is ignored. A total of -250 and a total of 250 both produce a
            // charge of 250 and a payment of -250, so the net effect on the balance is zero.
            var importe = Math.Abs(total);
            var cargoKey = operationId + ":cargo";

            await RunInTransactionAsync(async (conn, tx) =>
            {
                // The payment carries the operation id; once it is stored the remito was already
                // settled on the account and a retry changes nothing.
                var existentes = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT COUNT(*) FROM MovimientosCuentaCorriente WHERE IdempotencyKey = @Key;",
                    new { Key = operationId }, tx, cancellationToken: cancellationToken));
                // A stored payment means the whole operation already ran, so nothing is written.
                if (existentes > 0)
                    return true;

                // The sale the remito turned into is the reference of both movements.
                var ventaId = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    "SELECT Id FROM Ventas WHERE RemitoOrigenId = @RemitoId ORDER BY Id DESC LIMIT 1;",
                    new { RemitoId = remitoId }, tx, cancellationToken: cancellationToken));
                // For example, tipo "FC" and numero "12" give "FC Nro: 12".
                var comprobante = $"{tipoComprobante} Nro: {numeroComprobante}";
                // Both movements share this UTC timestamp.
                var fecha = DateTime.UtcNow;

                // The remito's amount is charged to the account as the voucher of the sale...
                var cargoRegistrado = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT COUNT(*) FROM MovimientosCuentaCorriente WHERE IdempotencyKey = @Key;",
                    new { Key = cargoKey }, tx, cancellationToken: cancellationToken));
                // The charge is written only if no movement already carries its key. This lets the
                // payment be added without duplicating a charge that was stored earlier.
                if (cargoRegistrado == 0)
                {
                    await InsertMovimientoCuentaCorrienteAsync(conn, tx, new MovimientoCuentaCorriente
                    {
                        ClienteId = clienteId,
                        SucursalId = 0,
                        Fecha = fecha,
                        TipoMovimiento = TipoMovimientoCuenta.Venta,
                        Importe = importe,
                        ReferenciaId = ventaId,
                        Descripcion = comprobante + $" (Remito {remitoId})",
                        IdempotencyKey = cargoKey,
                        MonedaId = "PES",
                        MetodoPago = metodoPago
                    }, nowFunc, lastId, cancellationToken);
                }

                // ...and the collection that paid it in full takes the same amount off again, so
                // the pending balance of the remito leaves the account.
                await InsertMovimientoCuentaCorrienteAsync(conn, tx, new MovimientoCuentaCorriente
                {
                    ClienteId = clienteId,
                    SucursalId = 0,
                    Fecha = fecha,
                    TipoMovimiento = TipoMovimientoCuenta.Pago,
                    Importe = -importe,
                    ReferenciaId = ventaId,
                    Descripcion = "Cobro " + comprobante,
                    IdempotencyKey = operationId,
                    MonedaId = "PES",
                    MetodoPago = metodoPago
                }, nowFunc, lastId, cancellationToken);
                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// Applies the remito's stock (revertir false) or reverts it (revertir true) at most once
        /// per direction for a given syncId. A marker row in CloudOfflineSyncState is the guard.
        /// When the marker already exists, the call returns without any effect.
        /// </summary>
        public async Task ApplyRemitoStockOnceAsync(
            long remitoId,
            string syncId,
            bool revertir,
            CancellationToken cancellationToken = default,
            int? usuarioId = null,
            string? motivo = null)
        {
            if (string.IsNullOrWhiteSpace(syncId))
                throw new ArgumentException("El identificador de sincronizacion es obligatorio.", nameof(syncId));
            await EnsureDatabaseSetupAsync(cancellationToken);
            // Apply and revert use distinct keys, so each can run once. For example, syncId "abc"
            // with revertir true gives "remito_stock_reverted:abc".
            var markerKey = "remito_stock_" + (revertir ? "reverted" : "applied") + ":" + syncId;
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);

            await RunInTransactionAsync(async (conn, tx) =>
            {
                // A reversion is accepted only after the apply marker for the same syncId exists.
                // Otherwise stock would be added back that was never taken.
                if (revertir)
                {
                    var applied = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                        "SELECT COUNT(*) FROM CloudOfflineSyncState WHERE StateKey = @StateKey",
                        new { StateKey = "remito_stock_applied:" + syncId }, tx, cancellationToken: cancellationToken));
                    if (applied == 0)
                        throw new InvalidOperationException("El alta del remito no aplico stock; no se puede registrar una reversion.");
                }

                // On MySQL, FOR UPDATE locks the remito row for the rest of the transaction.
                // SQLite runs the plain select.
                var policy = await conn.QuerySingleOrDefaultAsync<RemitoStockPolicyRow>(new CommandDefinition(
                    "SELECT Origen, Estado, ImpactaStock FROM Remitos WHERE Id = @Id" + (isMySql ? " FOR UPDATE" : string.Empty),
                    new { Id = remitoId }, tx, cancellationToken: cancellationToken));
                if (policy == null)
                    throw new InvalidOperationException("El remito remoto no existe para aplicar su movimiento de stock.");
                // A remito whose Estado is 2 refuses reversion before any marker is written.
                if (revertir && policy.Estado == 2)
                    throw new InvalidOperationException("Un remito convertido no puede anularse.");

                // Exactamente una vez: el marcador se inserta antes que cualquier movimiento de stock o cambio posterior de estado.
                var markerSql = isMySql
                    ? @"INSERT IGNORE INTO CloudOfflineSyncState (StateKey, StateValue, UpdatedAtUtc)
                        VALUES (@StateKey, @StateValue, UTC_TIMESTAMP())"
                    : @"INSERT INTO CloudOfflineSyncState (StateKey, StateValue, UpdatedAtUtc)
                        VALUES (@StateKey, @StateValue, datetime('now'))
                        ON CONFLICT(StateKey) DO NOTHING";
                // On a duplicate key the insert affects zero rows, and the call returns without
                // touching stock or state.
                var inserted = await conn.ExecuteAsync(new CommandDefinition(
                    markerSql,
                    new { StateKey = markerKey, StateValue = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture) }, tx, cancellationToken: cancellationToken));
                if (inserted == 0)
                    return true;

                // Only direct remitos with a nonzero ImpactaStock move stock. Other remitos still
                // get the marker and, on revert, the state update.
                if (policy.Origen == (int)RemitoOrigen.Directo && policy.ImpactaStock != 0)
                {
                    var rows = (await conn.QueryAsync<RemitoStockItemRow>(new CommandDefinition(
                        "SELECT ProductoId, Cantidad FROM RemitoItems WHERE RemitoId = @Id AND ProductoId IS NOT NULL",
                        new { Id = remitoId }, tx, cancellationToken: cancellationToken))).ToList();
                    // Applying subtracts and reverting adds. For example, product 4 with lines of
                    // 2 and 1 becomes (4, AjustarAPeso(-3)) when applying. The rounding is done on
                    // the signed sum.
                    var sign = revertir ? 1m : -1m;
                    var changes = rows
                        .Where(i => i.ProductoId.HasValue && i.ProductoId.Value > 0 && i.Cantidad > 0m)
                        .GroupBy(i => i.ProductoId!.Value)
                        .Select(g => (g.Key, PesoHelper.AjustarAPeso(sign * g.Sum(i => i.Cantidad))))
                        .ToList();
                    // The apply path negates the signed amounts back to positive quantities keyed
                    // by product, one entry per product thanks to the GroupBy. It is called even
                    // when the list is empty.
                    if (!revertir)
                    {
                        await ApplyCartTargetsInTransactionAsync(
                            conn,
                            tx,
                            syncId,
                            long.MaxValue,
                            changes.ToDictionary(c => c.Key, c => -c.Item2),
                            copyStocks: null,
                            finalizeSale: false,
                            replay: false,
                            outbox: null,
                            cancellationToken: cancellationToken);
                    }
                    else if (changes.Count > 0 && policy.Estado != (int)RemitoEstado.Anulado)
                        await ApplyStockChangesInTransactionAsync(conn, tx, changes, cancellationToken);
                }

                // The update matches Estado 1 or 3, so an already cancelled row has its date, user
                // and motive overwritten. The motive is stored as given, untrimmed and possibly
                // null. The affected row count is not checked.
                if (revertir)
                {
                    var ahora = DateTime.Now;
                    await conn.ExecuteAsync(new CommandDefinition(@"
                        UPDATE Remitos
                        SET Estado = 3,
                            AnuladoEn = @Ahora,
                            AnuladoPorUsuarioId = @UsuarioId,
                            MotivoAnulacion = @Motivo,
                            UpdatedAtUtc = @Ahora
                        WHERE Id = @Id AND Estado IN (1, 3)", new
                    {
                        Id = remitoId,
                        Ahora = ahora,
                        UsuarioId = usuarioId,
                        Motivo = motivo
                    }, tx, cancellationToken: cancellationToken));
                }
                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// The scoped sucursal, when scoping is on, overrides the request. Otherwise a positive
        /// request is kept and anything else becomes 1. For example, 5 gives 5 and 0 gives 1.
        /// </summary>
        private int ResolveRemitoSucursalId(int solicitada)
        {
            if (ShouldScopeOperationalDataBySucursal())
                return GetScopedOperationalSucursalId();
            return solicitada > 0 ? solicitada : 1;
        }

        /// <summary>
        /// Walks the exception and all its inner exceptions, matching case-insensitively on message
        /// text. Detection therefore depends on how the provider words its errors.
        /// </summary>
        private static bool IsUniqueViolation(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message ?? string.Empty;
                if (message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("Duplicate entry", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("duplicate key", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Like IsUniqueViolation, but a message counts only if it also mentions "Remitos". A
        /// unique error naming another table returns false, while "UNIQUE constraint failed:
        /// Remitos..." returns true.
        /// </summary>
        internal static bool IsRemitoNumeroInternoDuplicateException(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message ?? string.Empty;
                if (message.IndexOf("Remitos", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                if (message.IndexOf("UNIQUE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("Duplicate entry", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("duplicate key", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when no row has the id. Otherwise it returns the mapped remito with its
        /// items in Id order and the historical amount fallback applied. It runs without a
        /// transaction.
        /// </summary>
        public async Task<Remito?> GetRemitoAsync(long remitoId, CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            return await ExecuteWithRetryAsync(async conn =>
            {
                // The non-generic Dapper query yields dynamic rows that implement
                // IDictionary<string, object>, which is what MapearRemito receives.
                var r = await conn.QuerySingleOrDefaultAsync(
                    new CommandDefinition("SELECT * FROM Remitos WHERE Id = @Id", new { Id = remitoId }, cancellationToken: cancellationToken));
                if (r == null) return null;

                Remito remito = MapearRemito((IDictionary<string, object>)r);
                // The LEFT JOIN keeps items whose product is missing, leaving their image fields
                // null. The aliases map the variant attribute columns onto Atributo1Nombre and
                // Atributo2Nombre.
                var items = await conn.QueryAsync<RemitoItem>(
                    new CommandDefinition(@"SELECT ri.Id, ri.RemitoId, ri.SucursalId, ri.ProductoId, ri.VentaItemOrigenId,
                              ri.Articulo, ri.Marca, ri.Categoria, ri.CodigoBarra,
                              p.ImagenPath, p.ImagenUrl,
                              ri.Cantidad, ri.PrecioUnitario, ri.Importe, ri.ListaPrecioId, ri.VentaPorPeso, ri.UnidadMedida,
                              ri.Talle, ri.Color,
                              ri.VarianteAtributo1Nombre AS Atributo1Nombre,
                              ri.VarianteAtributo2Nombre AS Atributo2Nombre,
                              ri.AlicuotaIvaAplicada, ri.MontoIvaItem, ri.CostoUnitario
                       FROM RemitoItems ri
                       LEFT JOIN Productos p ON p.Id = ri.ProductoId
                       WHERE ri.RemitoId = @Id ORDER BY ri.Id", new { Id = remitoId }, cancellationToken: cancellationToken));
                remito.Items = items.ToList();
                // This only adjusts the in-memory object. Nothing is written back.
                await AplicarFallbackImporteHistoricoAsync(conn, remito, cancellationToken);
                return remito;
            }, cancellationToken, nameof(GetRemitoAsync));
        }

        /// <summary>
        /// Runs only when TotalFinal is zero and there are items. If the items already sum to a
        /// nonzero amount, that sum becomes the total. If they sum to zero on a sale-origin remito,
        /// prices are rebuilt from the linked sale items first.
        /// </summary>
        private async Task AplicarFallbackImporteHistoricoAsync(DbConnection connection, Remito remito, CancellationToken cancellationToken)
        {
            if (remito.TotalFinal != 0 || remito.Items.Count == 0)
                return;

            var totalItems = remito.Items.Sum(item => item.Importe);
            if (totalItems == 0 && remito.Origen == RemitoOrigen.Venta)
            {
                // The unit price is the sale line's Importe / Cantidad rounded to 6 places, and
                // the amount is that price times the remito quantity rounded to 2. For example,
                // 300 / 4 = 75, and 2 units give 150. A zero quantity or a missing sale line
                // yields 0.
                var reparaciones = await connection.QueryAsync<RemitoItemHistoricalAmountRow>(new CommandDefinition(@"
                    SELECT ri.Id AS RemitoItemId,
                           CASE
                               WHEN vi.Cantidad <> 0 THEN ROUND(vi.Importe / vi.Cantidad, 6)
                               ELSE 0
                           END AS PrecioUnitario,
                           CASE
                               WHEN vi.Cantidad <> 0 THEN ROUND((vi.Importe / vi.Cantidad) * ri.Cantidad, 2)
                               ELSE 0
                           END AS Importe
                    FROM RemitoItems ri
                    LEFT JOIN VentaItems vi ON vi.Id = ri.VentaItemOrigenId
                    WHERE ri.RemitoId = @RemitoId",
                    new { RemitoId = remito.Id }, cancellationToken: cancellationToken));

                foreach (var reparacion in reparaciones.ToList())
                {
                    var item = remito.Items.FirstOrDefault(candidate => candidate.Id == reparacion.RemitoItemId);
                    // Zero amounts are skipped, so items without a usable sale line keep their
                    // stored values.
                    if (item == null || reparacion.Importe == 0)
                        continue;

                    item.PrecioUnitario = reparacion.PrecioUnitario;
                    item.Importe = reparacion.Importe;
                }

                totalItems = remito.Items.Sum(item => item.Importe);
            }

            // If the sum is still zero, the totals stay at zero.
            if (totalItems == 0)
                return;

            // Only Subtotal and TotalFinal are set from the item sum. Other totals are left as
            // mapped.
            remito.Subtotal = totalItems;
            remito.TotalFinal = totalItems;
        }

        /// <summary>
        /// BETWEEN includes both bounds. Rows come newest Id first, and no items are loaded and no
        /// amount fallback is applied.
        /// </summary>
        public async Task<List<Remito>> GetRemitosAsync(
            DateTime desde,
            DateTime hasta,
            CancellationToken cancellationToken = default)
        {
            await EnsureDatabaseSetupAsync(cancellationToken);
            return await ExecuteWithRetryAsync(async conn =>
            {
                var rows = await conn.QueryAsync(
                    new CommandDefinition("SELECT * FROM Remitos WHERE FechaHora BETWEEN @Desde AND @Hasta ORDER BY Id DESC",
                    new { Desde = desde, Hasta = hasta }, cancellationToken: cancellationToken));
                var remitos = new List<Remito>();
                foreach (var r in rows)
                    remitos.Add(MapearRemito((IDictionary<string, object>)r));
                return remitos;
            }, cancellationToken, nameof(GetRemitosAsync));
        }
    }
}
