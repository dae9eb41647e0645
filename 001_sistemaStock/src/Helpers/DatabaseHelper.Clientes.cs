/*
 * Saves and deletes clients and records current-account (cuenta corriente) movements, adapting SQL
 * to MySQL or SQLite according to _engine. Every write runs inside RunInTransactionAsync, and
 * helper methods receive that connection and transaction so their reads and inserts share it. When
 * ShouldScopeOperationalDataBySucursal() is true, queries are limited to one branch, and rows with
 * a null SucursalId are treated as branch 1 through COALESCE. A movement's running balance is
 * stored on each row as SaldoHistorico, computed from the sum of the client's earlier Importe
 * values. Payments can also write a linked cash movement (CajaMovimiento) in the same transaction.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Inserts a new client or updates an existing one, choosing the branch and the per-branch
        /// number (NumeroSucursal). On insert the generated Id is written back to cliente.Id.
        /// SucursalId, NumeroSucursal and possibly SucursalCodigo on the passed object are also
        /// overwritten with the values actually stored.
        /// </summary>
        public async Task SaveClienteAsync(Cliente cliente, bool isUpdate, CancellationToken cancellationToken = default)
        {
            // RazonSocial is the only field checked here. A null, empty or whitespace value stops
            // the save before any database work.
            if (string.IsNullOrWhiteSpace(cliente.RazonSocial))
            {
                throw new ArgumentException("La razón social es obligatoria.", nameof(cliente.RazonSocial));
            }

            // Compatibility columns are ensured before the transaction starts, so the column list
            // in the INSERT and UPDATE below can rely on them.
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            var lastIdSql = isMySql ? "SELECT LAST_INSERT_ID();" : "SELECT last_insert_rowid();";
            // The branch is read once, outside the transaction, and is used as the default target
            // for both new and updated clients.
            var requestedSucursalId = GetMasterDataWriteSucursalId();

            await RunInTransactionAsync(async (conn, tx) =>
            {
                var targetSucursalId = requestedSucursalId;
                var numeroSucursal = cliente.NumeroSucursal;

                if (isUpdate)
                {
                    // The current row comes from GetScopedEntityRowAsync. A null result, meaning
                    // no row visible for this Id, aborts the save with an
                    // InvalidOperationException.
                    var current = await GetScopedEntityRowAsync(conn, "Clientes", cliente.Id, tx, cancellationToken)
                        ?? throw new InvalidOperationException($"No se encontró el cliente con ID {cliente.Id}.");
                    // In separated-catalog mode a client may only be edited from its own branch.
                    // For example, a row in branch 2 edited from branch 3 throws here.
                    if (ShouldScopeOperationalDataBySucursal() && current.SucursalId != requestedSucursalId)
                    {
                        throw new InvalidOperationException("No se puede modificar un cliente de otra sucursal en modo catálogo separado.");
                    }
                    // Without scoping, an update keeps the client's existing branch and does not
                    // move it to the requested one.
                    targetSucursalId = ShouldScopeOperationalDataBySucursal() ? requestedSucursalId : current.SucursalId;
                    // A stored number greater than zero always wins over the number sent by the
                    // caller, so updates never renumber a client.
                    numeroSucursal = current.NumeroSucursal > 0 ? current.NumeroSucursal : numeroSucursal;
                }

                // Covers a stored SucursalId of zero or less, falling back to the requested
                // branch.
                if (targetSucursalId <= 0)
                {
                    targetSucursalId = requestedSucursalId;
                }

                // A missing or non-positive number gets the next free number for the branch. A
                // positive number on an insert is checked for duplicates below, while a positive
                // number on an update is used as given.
                if (numeroSucursal is null || numeroSucursal.Value <= 0)
                {
                    numeroSucursal = await GetNextNumeroSucursalAsync(conn, isMySql, "Clientes", targetSucursalId, tx, cancellationToken);
                }
                else if (!isUpdate)
                {
                    var numeroSucursalRecibido = numeroSucursal.Value;
                    // The count treats a null SucursalId as branch 1, the same rule the scoped
                    // WHERE clauses use, so legacy rows still clash with numbers in branch 1.
                    var numeroSucursalDuplicatedCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition("""
                            SELECT COUNT(*)
                            FROM Clientes
                            WHERE COALESCE(SucursalId, 1) = @SucursalId
                              AND NumeroSucursal = @NumeroSucursal;
                            """, new
                    {
                        SucursalId = targetSucursalId,
                        NumeroSucursal = numeroSucursalRecibido,
                    }, transaction: tx, cancellationToken: cancellationToken));

                    // A clash is not an error. It is logged as a recovered warning with the
                    // received and duplicated values, and a fresh number is reserved instead.
                    if (numeroSucursalDuplicatedCount > 0)
                    {
                        AppLog.Advertencia(
                            "Clientes",
                            "NumeroSucursalClienteDuplicado",
                            "Se recibió un cliente nuevo con NumeroSucursal ya usado; se reservará un nuevo número para evitar duplicados.",
                            resultado: "RECUPERADO",
                            extra: new Dictionary<string, string>
                            {
                                ["ClienteId"] = cliente.Id <= 0 ? "NUEVO" : cliente.Id.ToString(CultureInfo.InvariantCulture),
                                ["RazonSocial"] = cliente.RazonSocial,
                                ["NroDoc"] = cliente.NroDoc,
                                ["SucursalId"] = targetSucursalId.ToString(CultureInfo.InvariantCulture),
                                ["NumeroSucursalRecibido"] = numeroSucursalRecibido.ToString(CultureInfo.InvariantCulture),
                                ["Duplicados"] = numeroSucursalDuplicatedCount.ToString(CultureInfo.InvariantCulture),
                            });
                        // This runs in the same transaction as the duplicate count above, so the
                        // replacement number is read against the same data.
                        numeroSucursal = await GetNextNumeroSucursalAsync(conn, isMySql, "Clientes", targetSucursalId, tx, cancellationToken);
                    }
                }

                cliente.SucursalId = targetSucursalId;
                cliente.NumeroSucursal = numeroSucursal;
                // The branch code is only looked up when the caller did not already supply one.
                cliente.SucursalCodigo ??= await GetSucursalCodigoAsync(conn, targetSucursalId, tx, cancellationToken);

                // Añadimos los parámetros con tipos explícitos para forzar a MySQL a interpretar las fechas como UTC.
                var p = new DynamicParameters();
                p.Add("Id", cliente.Id, DbType.Int32);
                p.Add("SucursalId", targetSucursalId, DbType.Int32);
                p.Add("NumeroSucursal", numeroSucursal, DbType.Int64);
                p.Add("RazonSocial", cliente.RazonSocial, DbType.String);
                p.Add("Nombre", cliente.Nombre, DbType.String);
                p.Add("TipoDoc", cliente.TipoDoc, DbType.String);
                p.Add("NroDoc", cliente.NroDoc, DbType.String);
                p.Add("CondicionIVA", cliente.CondicionIVA, DbType.String);
                p.Add("Domicilio", cliente.Domicilio, DbType.String);
                p.Add("Observaciones", cliente.Observaciones, DbType.String);
                p.Add("Email", cliente.Email, DbType.String);
                // The update timestamp is taken from the application clock in UTC, not from the
                // database server.
                p.Add("UpdatedAtUtc", DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow), DbType.DateTime);
                // LimiteCredito goes through AddDecimalParameter rather than a plain Add, like the
                // other money values in this class.
                AddDecimalParameter(p, "LimiteCredito", cliente.LimiteCredito);

                // On update, COALESCE(NumeroSucursal, @NumeroSucursal) fills the number only when
                // the stored one is null. When scoping is on, the WHERE clause also matches the
                // branch, so a row from another branch is left untouched.
                var sql = isUpdate
                    ? $"""
                       UPDATE Clientes
                         SET RazonSocial = @RazonSocial,
                             Nombre = @Nombre,
                             TipoDoc = @TipoDoc,
                             NroDoc = @NroDoc,
                             CondicionIVA = @CondicionIVA,
                             Domicilio = @Domicilio,
                             Observaciones = @Observaciones,
                             Email = @Email,
                             LimiteCredito = @LimiteCredito,
                             UpdatedAtUtc = @UpdatedAtUtc,
                             SucursalId = @SucursalId,
                             NumeroSucursal = COALESCE(NumeroSucursal, @NumeroSucursal)
                             {(ShouldScopeOperationalDataBySucursal() ? "WHERE Id = @Id AND COALESCE(SucursalId, 1) = @SucursalId" : "WHERE Id = @Id")}
                       """
                    : """
                       INSERT INTO Clientes (SucursalId, NumeroSucursal, RazonSocial, Nombre, TipoDoc, NroDoc, CondicionIVA, Domicilio, Observaciones, Email, LimiteCredito, UpdatedAtUtc)
                         VALUES (@SucursalId, @NumeroSucursal, @RazonSocial, @Nombre, @TipoDoc, @NroDoc, @CondicionIVA, @Domicilio, @Observaciones, @Email, @LimiteCredito, @UpdatedAtUtc)
                       """;

                await conn.ExecuteAsync(new CommandDefinition(sql, p, tx, cancellationToken: cancellationToken));

                if (!isUpdate)
                {
                    // LAST_INSERT_ID() and last_insert_rowid() are read on the same connection and
                    // transaction that ran the INSERT, which is what makes them return this
                    // client's Id.
                    cliente.Id = await conn.ExecuteScalarAsync<int>(new CommandDefinition(lastIdSql, transaction: tx, cancellationToken: cancellationToken));
                }
                // The lambda returns a dummy value because RunInTransactionAsync is used here in
                // its value-returning form.
                return 0;
            }, cancellationToken);
        }

        /// <summary>
        /// Deletes a client, but refuses when its current-account balance is not zero.
        /// </summary>
        public async Task DeleteClienteAsync(int clienteId, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            parameters.Add("Id", clienteId, DbType.Int32);
            // Both scope strings stay empty unless branch scoping is on. Two versions are needed
            // because the balance query uses the alias c and the DELETE does not.
            var scope = string.Empty;
            var scopeAlias = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                scope = " AND COALESCE(SucursalId, 1) = @SucursalId";
                scopeAlias = " AND COALESCE(c.SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);

            await RunInTransactionAsync(async (conn, tx) =>
            {
                // Verificamos si tiene saldo CC antes de eliminar (evita dejar CC huérfanos con saldo).
                var saldoCheck = await conn.QueryFirstOrDefaultAsync<ClienteSaldoRow>(new CommandDefinition($"""
                    SELECT c.RazonSocial, {BuildClienteSaldoExpression("c")} AS Saldo
                       FROM Clientes c WHERE c.Id = @Id{scopeAlias}{(isMySql ? " FOR UPDATE" : string.Empty)};
                    """, parameters, tx, cancellationToken: cancellationToken));

                // A null result means no visible client matched. The check is skipped and the
                // DELETE below simply affects no rows.
                if (saldoCheck is not null && saldoCheck.Saldo != 0)
                {
                    var nombre = string.IsNullOrWhiteSpace(saldoCheck.RazonSocial) ? $"el cliente {clienteId}" : $"«{saldoCheck.RazonSocial.Trim()}»";
                    // A positive balance means the client owes money, and a negative one means
                    // money in the client's favor. For example, -250 is reported as "tiene 250 a
                    // favor" in local currency format.
                    var estado = saldoCheck.Saldo > 0 ? $"debe {saldoCheck.Saldo.ToCurrencyClean(CurrencyFormatter.LocalCulture)}" : $"tiene {Math.Abs(saldoCheck.Saldo).ToCurrencyClean(CurrencyFormatter.LocalCulture)} a favor";
                    throw new InvalidOperationException($"No se puede eliminar {nombre}: {estado} en la cuenta corriente. Al eliminarlo se borraría su saldo y todos sus movimientos.");
                }

                // The same parameters, including the optional SucursalId, are reused so the delete
                // is scoped exactly like the balance check.
                await conn.ExecuteAsync(new CommandDefinition("DELETE FROM Clientes WHERE Id = @Id" + scope, parameters, tx, cancellationToken: cancellationToken));
                return 0;
            }, cancellationToken);
        }

        // --- MÉTODOS DE CUENTA CORRIENTE ---

        /// <summary>
        /// Registra un movimiento de cuenta corriente dentro de una transacción,
        /// calculando el saldo histórico e insertando el registro.
        /// </summary>
        public async Task<long> RegistrarMovimientoCuentaCorrienteAsync(MovimientoCuentaCorriente movimiento, CancellationToken cancellationToken = default)
        {
            // Schema setup has to finish before the transaction, because the insert relies on
            // those tables and columns.
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureNotaItemsTableAsync(cancellationToken);

            // This early check runs outside the transaction, so the key is checked again inside
            // InsertMovimientoCuentaCorrienteAsync after the client row is locked.
            if (!string.IsNullOrEmpty(movimiento.IdempotencyKey) &&
                await ExisteMovimientoConIdempotencyKeyAsync(movimiento.IdempotencyKey, cancellationToken))
            {
                throw new InvalidOperationException($"Ya existe un movimiento con IdempotencyKey '{movimiento.IdempotencyKey}'.");
            }

            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);

            // Usamos UTC_TIMESTAMP() para guardar siempre en UTC.
            // Para SQLite, guardamos en UTC por defecto con datetime('now').
            var nowFunc = isMySql ? "UTC_TIMESTAMP()" : "datetime('now')";
            // Only the function name is passed on. It is spliced into the INSERT text so the new
            // Id comes back from the same command.
            var lastId = isMySql ? "LAST_INSERT_ID()" : "last_insert_rowid()";

            return await RunInTransactionAsync(async (conn, tx) =>
            {
                return await InsertMovimientoCuentaCorrienteAsync(conn, tx, movimiento, nowFunc, lastId, cancellationToken);
            }, cancellationToken);
        }

        /// <summary>
        /// Records a current-account payment together with its cash movement. Both inserts use the
        /// one connection and transaction, and the shared IdempotencyKey is what ties them
        /// together.
        /// </summary>
        public async Task<long> RegistrarPagoCuentaCorrienteConImpactoCajaAsync(
            MovimientoCuentaCorriente movimiento,
            CajaMovimiento movimientoCaja,
            CancellationToken cancellationToken = default)
        {
            if (movimiento is null) throw new ArgumentNullException(nameof(movimiento));
            if (movimientoCaja is null) throw new ArgumentNullException(nameof(movimientoCaja));

            // A blank key is replaced with a new GUID in "N" format, 32 hex digits with no dashes.
            // That guarantees a key exists for linking the cash movement.
            if (string.IsNullOrWhiteSpace(movimiento.IdempotencyKey))
            {
                movimiento.IdempotencyKey = Guid.NewGuid().ToString("N");
            }

            // A cash movement that already carries a reference must carry this payment's key. Any
            // other reference is rejected.
            if (!string.IsNullOrWhiteSpace(movimientoCaja.ReferenciaExterna) &&
                movimientoCaja.ReferenciaExterna != movimiento.IdempotencyKey)
            {
                throw new InvalidOperationException("La referencia de caja no corresponde al pago de cuenta corriente.");
            }

            // Amounts are compared in pesos, ignoring sign, with a tolerance of 0.01. For example,
            // Importe -1500 against a cash Monto of 1500 at a rate giving 1500 pesos passes, while
            // 1500.02 pesos fails.
            if (Math.Abs(Math.Abs(movimiento.Importe) - Math.Abs(ToArsMovimiento(movimientoCaja.MonedaId, movimientoCaja.MonedaCotizacion, movimientoCaja.Monto))) > 0.01m)
            {
                throw new InvalidOperationException("El importe del pago y su movimiento de caja no coinciden en pesos.");
            }

            // After the step above the key is never empty, so this duplicate check always runs
            // before any schema or transaction work.
            if (!string.IsNullOrEmpty(movimiento.IdempotencyKey) &&
                await ExisteMovimientoConIdempotencyKeyAsync(movimiento.IdempotencyKey, cancellationToken))
            {
                throw new InvalidOperationException($"Ya existe un movimiento con IdempotencyKey '{movimiento.IdempotencyKey}'.");
            }

            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);

            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            var nowFunc = isMySql ? "UTC_TIMESTAMP()" : "datetime('now')";
            var lastId = isMySql ? "LAST_INSERT_ID()" : "last_insert_rowid()";

            await EnsureNotaItemsTableAsync(cancellationToken);

            return await RunInTransactionAsync(async (conn, tx) =>
            {
                var movimientoId = await InsertMovimientoCuentaCorrienteAsync(conn, tx, movimiento, nowFunc, lastId, cancellationToken);

                // The caja reference is filled with the payment key only when empty. Otherwise it
                // already equals the key, as checked above.
                if (string.IsNullOrWhiteSpace(movimientoCaja.ReferenciaExterna))
                {
                    movimientoCaja.ReferenciaExterna = movimiento.IdempotencyKey;
                }

                // The cash movement is saved inside the same transaction as the current-account
                // row, after that row has been inserted.
                await SaveCajaMovimientoInternalAsync(conn, tx, movimientoCaja, null, cancellationToken);

                return movimientoId;
            }, cancellationToken);
        }

        /// <summary>
        /// Shared insert used by both registration methods. It resolves the branch, locks the
        /// client, rejects duplicate keys, computes the running balance and inserts the row,
        /// returning the new movement Id.
        /// </summary>
        private async Task<long> InsertMovimientoCuentaCorrienteAsync(DbConnection conn, DbTransaction tx, MovimientoCuentaCorriente movimiento, string nowFunc, string lastId, CancellationToken cancellationToken)
        {
            // A SucursalId of zero or less is resolved from the client's own branch. The result is
            // written back onto the movement object.
            var effectiveSucursalId = movimiento.SucursalId > 0
                ? movimiento.SucursalId
                : await ResolveClienteSucursalIdAsync(conn, movimiento.ClienteId, tx, cancellationToken);
            movimiento.SucursalId = effectiveSucursalId;

            // Bloquear registros relacionados para evitar condiciones de carrera
            // Usando SELECT FOR UPDATE o equivalente para MySQL
            var resource = conn is MySqlConnector.MySqlConnection ? "SELECT Id FROM Clientes WHERE Id = @Id FOR UPDATE;" : "SELECT Id FROM Clientes WHERE Id = @Id;";
            // The selected value is discarded. On MySQL the statement exists only to lock the
            // client row for the rest of the transaction, which serializes concurrent movements
            // for the same client.
            await conn.ExecuteScalarAsync<int?>(new CommandDefinition(resource, new { Id = movimiento.ClienteId }, tx, cancellationToken: cancellationToken));

            // Validar duplicidad por IdempotencyKey
            if (!string.IsNullOrWhiteSpace(movimiento.IdempotencyKey))
            {
                // This second key check runs after the lock, inside the transaction, so it also
                // catches a duplicate inserted between the caller's early check and now.
                var dupCount = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT COUNT(*) FROM MovimientosCuentaCorriente WHERE IdempotencyKey = @Key;",
                    new { Key = movimiento.IdempotencyKey }, tx, cancellationToken: cancellationToken));
                if (dupCount > 0)
                    throw new InvalidOperationException("Este movimiento ya fue registrado.");
            }

            // Calcular el saldo actual sumando todos los movimientos anteriores
            var saldoActualSql = "SELECT COALESCE(SUM(Importe), 0) FROM MovimientosCuentaCorriente WHERE ClienteId = @Id";
            var saldoActualParams = new DynamicParameters();
            saldoActualParams.Add("Id", movimiento.ClienteId, DbType.Int32);
            // With scoping on, the balance only sums movements from the movement's branch, so each
            // branch keeps a separate running balance for the same client.
            if (ShouldScopeOperationalDataBySucursal())
            {
                saldoActualSql += " AND COALESCE(SucursalId, 1) = @SucursalId";
                saldoActualParams.Add("SucursalId", effectiveSucursalId, DbType.Int32);
            }
            // COALESCE in SQL and the ?? 0m fallback both make a client with no movements start
            // from a balance of zero.
            var saldoActual = (await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(saldoActualSql, saldoActualParams, tx, cancellationToken: cancellationToken)) ?? 0m);

            // Upon adding the record we store the new saldo
            var nuevoSaldo = saldoActual + movimiento.Importe;
            // For example, earlier movements summing to 1000 plus an Importe of -300 give a stored
            // SaldoHistorico of 700. The value is also written back onto the movement object.
            movimiento.SaldoHistorico = nuevoSaldo;

            var insertMovSql = $@"INSERT INTO MovimientosCuentaCorriente (
                                ClienteId, SucursalId, Fecha, TipoMovimiento, Importe, ReferenciaId, Descripcion, SaldoHistorico, IdempotencyKey,
                                MonedaId, ImporteOriginal, Cotizacion, MetodoPago, CreatedUtc
                            ) VALUES (
                                @ClienteId, @SucursalId, @Fecha, @TipoMovimiento, @Importe, @ReferenciaId, @Descripcion, @SaldoHistorico, @IdempotencyKey,
                                @MonedaId, @ImporteOriginal, @Cotizacion, @MetodoPago, {nowFunc}
                            );
                            SELECT {lastId};";

            // Añadimos parámetros con tipos explícitos para mapear correctamente a UTC al grabar
            var insertParams = new DynamicParameters();
            insertParams.Add("ClienteId", movimiento.ClienteId);
            insertParams.Add("SucursalId", effectiveSucursalId, DbType.Int32);
            // A default Fecha (DateTime.MinValue) is replaced with the current UTC time, while
            // CreatedUtc always comes from the database clock through nowFunc.
            AddUtcDateTimeParameter(insertParams, "Fecha", movimiento.Fecha == default ? DateTime.UtcNow : movimiento.Fecha);
            insertParams.Add("TipoMovimiento", movimiento.TipoMovimiento);
            AddDecimalParameter(insertParams, "Importe", movimiento.Importe);
            insertParams.Add("ReferenciaId", movimiento.ReferenciaId);
            insertParams.Add("Descripcion", movimiento.Descripcion);
            AddDecimalParameter(insertParams, "SaldoHistorico", movimiento.SaldoHistorico);
            insertParams.Add("IdempotencyKey", movimiento.IdempotencyKey);
            insertParams.Add("MonedaId", movimiento.MonedaId);
            // ImporteOriginal and Cotizacion are sent as null when absent, instead of going
            // through AddDecimalParameter with a value.
            if (movimiento.ImporteOriginal.HasValue) AddDecimalParameter(insertParams, "ImporteOriginal", movimiento.ImporteOriginal.Value);
            else insertParams.Add("ImporteOriginal", null);
            if (movimiento.Cotizacion.HasValue) AddDecimalParameter(insertParams, "Cotizacion", movimiento.Cotizacion.Value);
            else insertParams.Add("Cotizacion", null);
            insertParams.Add("MetodoPago", movimiento.MetodoPago, DbType.String);

            // Insertamos y recuperamos el ID generado nativo de la tabla de MovimientosCuentaCorriente
            var newMovId = await conn.ExecuteScalarAsync<long>(new CommandDefinition(insertMovSql, insertParams, tx, cancellationToken: cancellationToken));
            
            // The Id comes from the SELECT appended to the INSERT, run as one command on this
            // connection.
            return newMovId;
        }

        /// <summary>
        /// Anula un movimiento de cuenta corriente original dentro de una transacción.
        /// </summary>
        public async Task<long> AnularMovimientoCuentaCorrienteAsync(long originalMovId, CancellationToken cancellationToken = default)
        {
            // The cash schema is ensured as well as the base schema, in addition to the nota items
            // table, before the transaction starts.
            await EnsureDatabaseSetupAsync(cancellationToken);
            await EnsureCajaSchemaAsync(cancellationToken);
            await EnsureNotaItemsTableAsync(cancellationToken);

            return await RunInTransactionAsync(async (conn, tx) =>
            {
                // All work is delegated to the in-transaction variant, so other code that already
                // holds a transaction can perform the reversal the same way.
                return await AnularMovimientoCuentaCorrienteEnTransaccionAsync(conn, tx, originalMovId, cancellationToken);
            }, cancellationToken);
        }

        /// <summary>
        /// Detects an existing reversal by looking for a row whose ReferenciaId is the original Id
        /// and whose Descripcion starts with the reversal text. For example, movement 42 gives the
        /// pattern "Anulación de Movimiento ID: 42%".
        /// </summary>
        private static async Task<bool> MovimientoCuentaCorrienteYaAnuladoAsync(DbConnection conn, DbTransaction tx, long movimientoId, CancellationToken cancellationToken)
        {
            var counterExists = await conn.ExecuteScalarAsync<int>(new CommandDefinition(@"SELECT COUNT(*) FROM MovimientosCuentaCorriente
                  WHERE ReferenciaId = @Id AND Descripcion LIKE @Descripcion;", new
            {
                Id = movimientoId,
                Descripcion = $"Anulación de Movimiento ID: {movimientoId}%"
            }, tx, cancellationToken: cancellationToken));

            // Any count above zero, including several matching rows, counts as already reversed.
            return counterExists > 0;
        }
    }
}
