/*
 * Handles client current-account data and product stock. It reverses an account movement inside a
 * transaction the caller supplies, together with its linked cash movements, and reads balances and
 * movement lists. It also updates credit limits, checks idempotency keys, and builds the
 * receivables portfolio with FIFO debt aging. The stock calls delegate to core methods. When
 * branch scoping is active, queries add COALESCE(SucursalId, 1) = @SucursalId, so rows without a
 * branch count as branch 1. The SQL changes with the engine: MySQL gets FOR UPDATE,
 * UTC_TIMESTAMP() and LAST_INSERT_ID(), and SQLite compares dates through julianday.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Dapper;
using MySqlConnector;
using System.Data.Common;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        /// <summary>
        /// Lógica interna: busca el movimiento por Id, registra su reverso y compensa también la caja asociada.
        /// Se usa dentro de una transacción.
        /// </summary>
        private async Task<long> AnularMovimientoCuentaCorrienteEnTransaccionAsync(
            System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, long originalMovId, CancellationToken cancellationToken)
        {
            // The steps run in this order: load and lock the original, refuse to reverse a
            // reversal, lock the client, refuse if already reversed, compensate each linked cash
            // movement, then insert the negated movement. Every check throws
            // InvalidOperationException, and rolling back is left to whoever owns tx.
            var sql = "SELECT * FROM MovimientosCuentaCorriente WHERE Id = @Id";
            if (ShouldScopeOperationalDataBySucursal())
            {
                sql += " AND COALESCE(SucursalId, 1) = @SucursalId"; // MISMA SUCURSAL
            }

            // Only MySQL gets FOR UPDATE, because SQLite has no such clause. On MySQL the row
            // stays locked until tx ends.
            if (conn is MySqlConnection)
            {
                sql += " FOR UPDATE"; // Bloqueamos la fila para prevenir el hilo cruzado
            }

            // The SucursalId value is sent even when the clause was not appended. In that case it
            // goes unused. A missing row, or one from another branch, ends in the "not found"
            // exception.
            var original = await conn.QuerySingleOrDefaultAsync<MovimientoCuentaCorriente>(new CommandDefinition(sql,
                new { Id = originalMovId, SucursalId = GetScopedOperationalSucursalId() },
                tx, flags: CommandFlags.Buffered, cancellationToken: cancellationToken))
                ?? throw new InvalidOperationException("No se encontró el movimiento.");

            // Reversals are recognised only by text. The descriptions built below contain
            // "Anulación", so any movement whose description contains that word is refused,
            // whatever its type.
            if (original.Descripcion?.Contains("Anulación") ?? false)
            {
                throw new InvalidOperationException("No se puede anular una anulación.");
            }

            // Locking the client row serialises this reversal with other locking work on the same
            // client until commit. The returned value is discarded.
            if (conn is MySqlConnection)
            {
                await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT Id FROM Clientes WHERE Id = @Id FOR UPDATE;",
                    new { Id = original.ClienteId },
                    tx,
                    flags: CommandFlags.Buffered,
                    cancellationToken: cancellationToken));
            }

            // This check runs after the locks. On MySQL, a second concurrent reversal of the same
            // movement waits on the FOR UPDATE lock and then finds the first reversal.
            if (await MovimientoCuentaCorrienteYaAnuladoAsync(conn, tx, originalMovId, cancellationToken))
            {
                throw new InvalidOperationException("El movimiento ya fue anulado.");
            }

            // Cash movements are linked to the account movement through ReferenciaExterna =
            // IdempotencyKey. With a blank key no cash rows are found, and only the account side
            // is reversed.
            var cajas = string.IsNullOrWhiteSpace(original.IdempotencyKey)
                ? new List<CajaMovimiento>()
                : (await conn.QueryAsync<CajaMovimiento>(new CommandDefinition(
                    "SELECT * FROM CajaMovimientos WHERE ReferenciaExterna = @Key;",
                    new { Key = original.IdempotencyKey }, tx, flags: CommandFlags.Buffered,
                    cancellationToken: cancellationToken))).ToList();

            // Compensar el efecto en caja: devolvemos el efectivo o anulamos el débito de tarjeta.
            foreach (var caja in cajas)
            {
                // The compensation reference is derived from each cash movement's Id. Any existing
                // row carrying it aborts the whole reversal instead of writing a second
                // compensation.
                var refAnulacion = CajaMovimientoTipos.BuildReferenciaAnulacion(caja.Id);
                var yaExisteCompensacion = await conn.ExecuteScalarAsync<int>(
                    new CommandDefinition(
                        "SELECT COUNT(*) FROM CajaMovimientos WHERE ReferenciaExterna = @Ref;",
                        new { Ref = refAnulacion },
                        tx,
                        flags: CommandFlags.Buffered,
                        cancellationToken: cancellationToken));
                if (yaExisteCompensacion > 0)
                {
                    throw new InvalidOperationException("El pago ya tiene una compensación de caja; revisá ambos registros.");
                }

                // The new cash row copies the session, type, amount, currency, method and category
                // of the original. It is stamped with the current UTC time, the compensation
                // reference and an observation naming the account movement.
                await SaveCajaMovimientoInternalAsync(conn, tx, new CajaMovimiento
                {
                    CajaSesionId = caja.CajaSesionId,
                    Tipo = caja.Tipo,
                    Monto = caja.Monto,
                    MonedaId = caja.MonedaId,
                    MonedaCotizacion = caja.MonedaCotizacion,
                    Metodo = caja.Metodo,
                    Fecha = DateTime.UtcNow,
                    CategoriaId = caja.CategoriaId,
                    CategoriaNombre = caja.CategoriaNombre,
                    ReferenciaExterna = refAnulacion,
                    Observacion = $"Anulación de pago a cuenta #{originalMovId}"
                }, null, cancellationToken);
            }

            // The reversal negates the amounts. For example, an original Importe of 1500 produces
            // -1500, so the client's summed balance drops by 1500. A null ImporteOriginal stays
            // null. The type is always AjusteManual, and ReferenciaId points back to the original.
            // The key "ANULACION-CC:{id}" is the same for every reversal of that movement.
            var reverso = new MovimientoCuentaCorriente
            {
                ClienteId = original.ClienteId,
                SucursalId = original.SucursalId,
                Fecha = DateTime.UtcNow,
                TipoMovimiento = TipoMovimientoCuenta.AjusteManual,
                Importe = -original.Importe, // Invertimos el signo para revertir a 0
                ImporteOriginal = original.ImporteOriginal.HasValue ? -original.ImporteOriginal.Value : null,
                MonedaId = original.MonedaId,
                Cotizacion = original.Cotizacion,
                MetodoPago = original.MetodoPago,
                ReferenciaId = originalMovId,
                Descripcion = $"Anulación de Movimiento ID: {originalMovId} ({original.Descripcion})",
                IdempotencyKey = $"ANULACION-CC:{originalMovId}"
            };

            // Engine-specific SQL fragments for the current timestamp and the last inserted id are
            // handed to the insert helper, and its long result is returned as is.
            var isMySql = conn is MySqlConnection;
            return await InsertMovimientoCuentaCorrienteAsync(conn, tx, reverso,
                isMySql ? "UTC_TIMESTAMP()" : "datetime('now')",
                isMySql ? "LAST_INSERT_ID()" : "last_insert_rowid()",
                cancellationToken);
        }

        /// <summary>
        /// The balance is the plain sum of Importe over the client's movements. For example,
        /// movements of 1000 and -400 give 600. COALESCE returns 0 when there are no rows, and the
        /// ?? 0 covers a null scalar.
        /// </summary>
        public async Task<decimal> GetSaldoClienteAsync(int clienteId, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            parameters.Add("Id", clienteId, System.Data.DbType.Int32);

            // COALESCE trata como sucursal 1 las filas heredadas sin SucursalId.
            var sql = "SELECT COALESCE(SUM(Importe), 0) FROM MovimientosCuentaCorriente WHERE ClienteId = @Id";
            if (ShouldScopeOperationalDataBySucursal())
            {
                sql += " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters);
            }

            var saldo = await ExecuteScalarAsync<decimal?>(sql, parameters, cancellationToken, nameof(GetSaldoClienteAsync));
            return saldo ?? 0;
        }

        /// <summary>
        /// Both date bounds are optional and inclusive. Results come newest first, and Id breaks
        /// ties between movements with the same Fecha.
        /// </summary>
        public async Task<List<MovimientoCuentaCorriente>> GetMovimientosCuentaCorrienteAsync(int clienteId, DateTime? desde = null, DateTime? hasta = null, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            parameters.Add("Id", clienteId);

            var where = "WHERE ClienteId = @Id";
            var isSqlite = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
            // On SQLite, Fecha is compared and ordered through julianday, so the comparison is
            // numeric and does not depend on the text format of the stored date.
            var fechaColumn = isSqlite ? "julianday(Fecha)" : "Fecha";

            if (ShouldScopeOperationalDataBySucursal())
            {
                where += " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters);
            }

            if (desde.HasValue)
            {
                where += isSqlite ? " AND julianday(Fecha) >= julianday(@Desde)" : " AND Fecha >= @Desde";
                // ToUniversalTime leaves Utc values unchanged and converts Local or Unspecified
                // values as local machine time.
                var desdeUtc = desde.Value.ToUniversalTime();
                parameters.Add("Desde", desdeUtc);
            }
            if (hasta.HasValue)
            {
                where += isSqlite ? " AND julianday(Fecha) <= julianday(@Hasta)" : " AND Fecha <= @Hasta";
                var hastaUtc = hasta.Value.ToUniversalTime();
                parameters.Add("Hasta", hastaUtc);
            }

            var sql = $"SELECT * FROM MovimientosCuentaCorriente {where} ORDER BY {fechaColumn} DESC, Id DESC";
            return await QueryReadAsync<MovimientoCuentaCorriente>(sql, parameters, cancellationToken, nameof(GetMovimientosCuentaCorrienteAsync));
        }

        /// <summary>
        /// A null limit writes NULL to LimiteCredito. No error is raised when no row matches,
        /// whether the id is unknown or the client belongs to another branch.
        /// </summary>
        public async Task UpdateClienteLimiteCreditoAsync(int clienteId, decimal? limiteCredito, CancellationToken cancellationToken = default)
        {
            var sql = "UPDATE Clientes SET LimiteCredito = @Limite WHERE Id = @Id";
            var p = new DynamicParameters();
            p.Add("Id", clienteId);
            if (limiteCredito.HasValue)
            {
                // The non-null limit goes through AddDecimalParameter with the arguments 2 and 18.
                AddDecimalParameter(p, "Limite", limiteCredito.Value, 2, 18);
            }
            else
            {
                p.Add("Limite", null);
            }
            // Sólo actualiza si el cliente es de la sucursal activa.
            if (ShouldScopeOperationalDataBySucursal())
            {
                sql += " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(p);
            }
            await ExecuteAsync(sql, p, cancellationToken, nameof(UpdateClienteLimiteCreditoAsync));
        }

        /// <summary>
        /// Verifica si ya existe algún registro con la IdempotencyKey proporcionada en MovimientosCuentaCorriente.
        /// </summary>
        public async Task<bool> ExisteMovimientoConIdempotencyKeyAsync(string idempotencyKey, CancellationToken cancellationToken = default)
        {
            // Null or empty keys return false without touching the database. Whitespace-only keys
            // are still queried.
            if (string.IsNullOrEmpty(idempotencyKey)) return false;
            var sql = "SELECT COUNT(1) FROM MovimientosCuentaCorriente WHERE IdempotencyKey = @Key";
            var count = await ExecuteScalarAsync<long>(sql, new { Key = idempotencyKey }, cancellationToken, nameof(ExisteMovimientoConIdempotencyKeyAsync));
            return count > 0;
        }

        /// <summary>
        /// Cartera de clientes con saldo deudor, con la antigüedad de la deuda calculada a partir de los
        /// movimientos hasta el corte indicado por <paramref name="hasta"/> (por defecto, hoy).
        /// </summary>
        public async Task<List<CarteraClienteItem>> GetCarteraClientesAsync(DateTime? hasta = null, CancellationToken cancellationToken = default)
        {
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);

            // The cutoff is the last tick of the day of hasta, or of today's date from
            // ArgentinaTimeHelper.Now. For example, any time on a day becomes 23:59:59.9999999 of
            // that day, and it is then converted to UTC for the query.
            var corte = (hasta ?? ArgentinaTimeHelper.Now).Date.AddDays(1).AddTicks(-1);
            var corteUtc = corte.ToUniversalTime();

            var parameters = new DynamicParameters();
            parameters.Add("Corte", corteUtc);
            var filtroSucursalMov = string.Empty;
            var filtroSucursalCli = string.Empty;
            var isSqlite = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
            var fechaMovimientoExpression = isSqlite ? "julianday(m.Fecha)" : "m.Fecha";
            var corteExpression = isSqlite ? "julianday(@Corte)" : "@Corte";
            if (ShouldScopeOperationalDataBySucursal())
            {
                filtroSucursalMov = " AND COALESCE(m.SucursalId, 1) = @SucursalId";
                filtroSucursalCli = " AND " + BuildOperationalSucursalScopeClause("c");
                AddOperationalSucursalScopeParameter(parameters);
            }

            // Saldo, and the positive-balance filter, come from the SaldoHistorico of the client's
            // highest-Id movement. They do not depend on the cutoff, and that subquery has no
            // branch filter. The branch filter applies only to the client table, through
            // BuildOperationalSucursalScopeClause.
            var queryClientes =
                "SELECT c.Id AS ClienteId, c.RazonSocial, c.TipoDoc, c.NroDoc, c.Email,\r\n" +
                "                                   c.LimiteCredito,\r\n" +
                "                                   COALESCE((SELECT m.SaldoHistorico FROM MovimientosCuentaCorriente m\r\n" +
                "                                             WHERE m.ClienteId = c.Id\r\n" +
                "                                             ORDER BY m.Id DESC LIMIT 1), 0) AS Saldo\r\n" +
                "                            FROM Clientes c\r\n" +
                "                            WHERE COALESCE((SELECT m2.SaldoHistorico FROM MovimientosCuentaCorriente m2\r\n" +
                "                                            WHERE m2.ClienteId = c.Id\r\n" +
                "                                            ORDER BY m2.Id DESC LIMIT 1), 0) > 0\r\n" +
                "                            " + filtroSucursalCli;

            // Clientes con deuda pendiente, con sus datos y el saldo actual
            var cabeceras = await QueryReadAsync<ClienteCarteraCabecera>(
                queryClientes,
                parameters,
                cancellationToken,
                nameof(GetCarteraClientesAsync));

            // Returning early also avoids running the IN query with an empty id list.
            if (cabeceras.Count == 0) return new List<CarteraClienteItem>();

            // Movimientos de esos clientes para calcular la antigüedad de los saldos
            var ids = cabeceras.Select(c => c.ClienteId).ToList();
            // Dapper expands IN @Ids into the list of ids. The ordering by client, then date, then
            // Id is what the FIFO aging relies on to treat charges chronologically.
            var movimientos = await QueryReadAsync<MovimientoCartera>(
                $@"SELECT m.ClienteId, m.Fecha, m.TipoMovimiento, m.Importe
                            FROM MovimientosCuentaCorriente m
                            WHERE m.ClienteId IN @Ids AND {fechaMovimientoExpression} <= {corteExpression} {filtroSucursalMov}
                            ORDER BY m.ClienteId, {fechaMovimientoExpression}, m.Id",
                BuildCarteraParams(parameters, ids),
                cancellationToken,
                nameof(GetCarteraClientesAsync));

            // A client with no movements up to the cutoff is not in this dictionary. That client
            // keeps zero aging buckets and a DiasAtraso of 0.
            var movimientosPorCliente = movimientos
                .GroupBy(m => m.ClienteId)
                .ToDictionary(g => g.Key, g => g.ToList());

            var items = new List<CarteraClienteItem>(cabeceras.Count);
            // The reference day has no time part, so the aging is counted in whole calendar days.
            var hoy = (hasta ?? ArgentinaTimeHelper.Now).Date;
            foreach (var c in cabeceras)
            {
                var item = new CarteraClienteItem
                {
                    ClienteId = c.ClienteId,
                    RazonSocial = c.RazonSocial,
                    DocumentoDisplay = c.DocumentoDisplay,
                    Email = c.Email,
                    LimiteCredito = c.LimiteCredito,
                    Saldo = c.Saldo
                };
                if (movimientosPorCliente.TryGetValue(c.ClienteId, out var movs))
                {
                    AplicarAntiguedadDeuda(item, movs, hoy);
                }
                items.Add(item);
            }

            // Clients are listed most overdue first, and higher balances come first among clients
            // with the same delay.
            return items
                .OrderByDescending(c => c.DiasAtraso)
                .ThenByDescending(c => c.Saldo)
                .ToList();
        }

        /// <summary>
        /// A new parameter bag is built holding the id list, the cutoff, and SucursalId only when
        /// the original bag has it with a non-null value. Get&lt;DateTime&gt;("Corte") expects
        /// Corte to have been added by the caller.
        /// </summary>
        private static DynamicParameters BuildCarteraParams(DynamicParameters origen, List<int> ids)
        {
            var p = new DynamicParameters();
            p.Add("Ids", ids);
            p.Add("Corte", origen.Get<DateTime>("Corte"));
            if (origen.ParameterNames.Contains("SucursalId", StringComparer.OrdinalIgnoreCase))
            {
                var sucursalId = origen.Get<int?>("SucursalId");
                if (sucursalId.HasValue)
                {
                    p.Add("SucursalId", sucursalId.Value);
                }
            }
            return p;
        }

        /// <summary>
        /// Calcula la antigüedad de la deuda de un cliente según el método FIFO clásico:
        /// a cada cobro (crédito negativo) se le imputa la deuda más antigua pendiente; lo que
        /// queda impago corresponde a los cargos más recientes.
        /// </summary>
        private static void AplicarAntiguedadDeuda(
            CarteraClienteItem item,
            List<MovimientoCartera> movimientos,
            DateTime hoy)
        {
            // Charges are kept in chronological order, with their remaining unpaid amounts.
            var pendientes = new List<(DateTime Fecha, decimal Monto)>();
            decimal creditoSobrante = 0;
            DateTime? deudaMasAntigua = null;

            foreach (var mov in movimientos)
            {
                var fecha = ArgentinaTimeHelper.ToArgentinaTime(mov.Fecha).Date;
                // Zero amounts are added as charges of 0. Every later loop skips them.
                if (mov.Importe >= 0)
                {
                    pendientes.Add((fecha, mov.Importe));
                    continue;
                }

                // Each payment pays the oldest charges first. For example, charges of 100
                // (earlier) and 50 (later) followed by a payment of 120 leave 0 and 30.
                var cobro = -mov.Importe;
                for (var i = 0; i < pendientes.Count && cobro > 0; i++)
                {
                    var (fechaCargo, monto) = pendientes[i];
                    if (monto <= 0) continue;
                    var aplicado = Math.Min(monto, cobro);
                    pendientes[i] = (fechaCargo, monto - aplicado);
                    cobro -= aplicado;
                }

                // Un cobro que supera los cargos pendientes queda como crédito a favor.
                if (cobro > 0)
                {
                    // Leftover credit is held until every movement has been read, so it can also
                    // cover charges dated after the payment.
                    creditoSobrante += cobro;
                }
            }

            // El crédito a favor se imputa a los cargos pendientes más antiguos.
            for (var i = 0; i < pendientes.Count && creditoSobrante > 0; i++)
            {
                var (fechaCargo, monto) = pendientes[i];
                if (monto <= 0) continue;
                var aplicado = Math.Min(monto, creditoSobrante);
                pendientes[i] = (fechaCargo, monto - aplicado);
                creditoSobrante -= aplicado;
            }

            foreach (var cargo in pendientes)
            {
                if (cargo.Monto <= 0) continue;

                // Future-dated charges count as 0 days. The buckets are 0–30, 31–60, 61–90 and
                // over 90 days, so a charge unpaid for 45 days goes to Deuda31A60.
                var dias = Math.Max(0, (hoy - cargo.Fecha).Days);
                if (dias <= 30)
                {
                    item.DeudaHasta30 += cargo.Monto;
                }
                else if (dias <= 60)
                {
                    item.Deuda31A60 += cargo.Monto;
                }
                else if (dias <= 90)
                {
                    item.Deuda61A90 += cargo.Monto;
                }
                else
                {
                    item.DeudaMas90 += cargo.Monto;
                }

                // Because the list is chronological, this ends up holding the date of the earliest
                // charge that still has an unpaid amount.
                if (deudaMasAntigua is null || cargo.Fecha < deudaMasAntigua.Value)
                {
                    deudaMasAntigua = cargo.Fecha;
                }
            }

            item.DeudaMasAntigua = deudaMasAntigua;
            // DiasAtraso is counted from that oldest unpaid charge. For example, a charge still
            // partly unpaid after 95 days gives 95. With nothing unpaid the date is null and the
            // delay is 0.
            item.DiasAtraso = deudaMasAntigua.HasValue ? Math.Max(0, (hoy - deudaMasAntigua.Value).Days) : 0;
        }

        public async Task<decimal> GetStockAsync(int productoId, CancellationToken cancellationToken = default)
        {
            // On SQLite, Cantidad is cast to REAL before the value is read as decimal. An unknown
            // product yields null, which becomes 0 before PesoHelper.AjustarAPeso is applied.
            var stockCast = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                ? "CAST(Cantidad AS REAL)"
                : "Cantidad";
            var sql = "SELECT " + stockCast + " FROM Productos WHERE Id = @Id";
            var result = await ExecuteScalarAsync<decimal?>(sql, new { Id = productoId }, cancellationToken, nameof(GetStockAsync));
            return PesoHelper.AjustarAPeso(result ?? 0);
        }

        /// <summary>
        /// The four public stock updaters differ only in the boolean passed to their core methods:
        /// false for these, true for the ForCart variants.
        /// </summary>
        public Task<decimal> UpdateStockAsync(int productoId, decimal delta, CancellationToken cancellationToken = default)
        {
            return UpdateStockCoreAsync(productoId, delta, false, cancellationToken);
        }

        public Task<decimal> UpdateStockForCartAsync(int productoId, decimal delta, CancellationToken cancellationToken = default)
        {
            return UpdateStockCoreAsync(productoId, delta, true, cancellationToken);
        }

        public Task UpdateStocksAsync(IEnumerable<(int productoId, decimal delta)> cambios, CancellationToken cancellationToken = default)
        {
            return UpdateStocksCoreAsync(cambios, false, cancellationToken);
        }

        public Task UpdateStocksForCartAsync(IEnumerable<(int productoId, decimal delta)> cambios, CancellationToken cancellationToken = default)
        {
            return UpdateStocksCoreAsync(cambios, true, cancellationToken);
        }

        /// <summary>
        /// A rollback is attempted only while the connection is open. Otherwise nothing happens and
        /// nothing is logged.
        /// </summary>
        private static async Task TryRollbackTransactionAsync(
            DbTransaction transaction,
            CancellationToken cancellationToken,
            string context)
        {
            try
            {
                // InvalidOperationException and DbException raised by the rollback are logged and
                // swallowed, so the caller's original failure is the one that surfaces. Any other
                // exception, including cancellation, propagates.
                if (transaction.Connection?.State == System.Data.ConnectionState.Open)
                {
                    await transaction.RollbackAsync(cancellationToken);
                }
            }
            catch (Exception ex) when (
                ex is InvalidOperationException ||
                ex is DbException)
            {
                AppLog.Advertencia(
                    nameof(DatabaseHelper),
                    "RollbackOmitido",
                    "No se pudo revertir una transacción porque la conexión ya no estaba disponible; se conserva el error original de la operación.",
                    "OMITIDO",
                    extra: new Dictionary<string, string>
                    {
                        ["Contexto"] = context,
                        ["EstadoConexion"] = transaction.Connection?.State.ToString() ?? "N/A",
                        ["ErrorRollback"] = ex.Message
                    });
            }
        }

        /// <summary>
        /// Only a found, positive Id counts as existing. A missing row yields null and returns
        /// false.
        /// </summary>
        public async Task<bool> ExisteProductoAsync(int productoId, CancellationToken cancellationToken = default)
        {
            var sql = "SELECT Id FROM Productos WHERE Id = @Id LIMIT 1;";
            var id = await ExecuteScalarAsync<int?>(sql, new { Id = productoId }, cancellationToken, nameof(ExisteProductoAsync));
            return id.HasValue && id.Value > 0;
        }
    }
}
