/*
 * Runs writes and reads against either SQLite or MySQL, picked by _engine. It covers
 * compare-and-set updates and locks on AFIP pending rows, generic command, scalar and list
 * execution, index creation at setup, and a transaction runner that retries MySQL deadlocks. Most
 * public paths first await EnsureDatabaseSetupAsync, and writes also await
 * EnsureCompatibilityForWriteAsync. The SQL then runs inside a delegate given to
 * ExecuteWithRetryAsync for writes or ExecuteReadAsync for reads. The generic executors switch to
 * invariant culture for the call and time only the execution step for QueryDiagnosticsLog. A depth
 * counter raised by BeginRepeatableWriteScope decides how LogOutcomeUnknown reports a lost commit
 * response.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Dapper;
using MySqlConnector;
using sistemaStock;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Compare-and-set on one pending row. The UPDATE applies only if the stored row still
        /// equals the expected snapshot in state, request text, attempt count, number and CAE, plus
        /// the lock stamp while in Procesando. If another writer changed any of these since the
        /// snapshot was read, zero rows match and the method returns false, so the caller must
        /// reread before trying again.
        /// </summary>
        public async Task<bool> UpdateAfipPendienteAsync(AfipPendiente expected, AfipPendiente updated, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(expected);
            ArgumentNullException.ThrowIfNull(updated);
            // The WHERE clause takes Id from updated and every other predicate from expected, so
            // the two must describe the same row or the compare would be checked against the wrong
            // pending.
            if (expected.Id != updated.Id) throw new ArgumentException("The expected row and the new row must be the same pending.", nameof(updated));
            await EnsureDatabaseSetupAsync(ct);
            await EnsureCompatibilityForWriteAsync(ct);

            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            // COLLATE utf8mb4_bin makes MySQL compare the JSON byte for byte, so a request that
            // differs only in letter case or accents counts as changed. SQLite's default binary
            // comparison already behaves this way.
            var expectedRequest = isMySql ? "RequestJson = @ExpectedRequest COLLATE utf8mb4_bin" : "RequestJson = @ExpectedRequest";
            // The stamp is only compared while the expected state is Procesando, where
            // UltimoIntento is the lock time written by TryLock. Two claims made at different
            // moments therefore cannot overwrite each other. The explicit IS NULL branch is needed
            // because NULL = NULL is not true in SQL. On SQLite both sides go through strftime
            // with %f, so differently formatted texts of the same instant compare equal.
            var timestampPredicate = expected.Estado == AfipPendienteEstado.Procesando
                ? isMySql
                    ? " AND (UltimoIntento = @ExpectedStamp OR (UltimoIntento IS NULL AND @ExpectedStamp IS NULL))"
                    : " AND (strftime('%Y-%m-%d %H:%M:%f', UltimoIntento) = strftime('%Y-%m-%d %H:%M:%f', @ExpectedStamp) OR (UltimoIntento IS NULL AND @ExpectedStamp IS NULL))"
                : string.Empty;
            // Converted once and bound as ExpectedStamp, so the comparison uses the same
            // conversion that is applied to the stamp being written.
            var expectedStampUtc = AfipStampAsUtc(expected.UltimoIntento);
            // El estado anterior participa en el filtro. Sin ese predicado, un Completando
            // obsoleto podía ganar contra una fila que ya había retrocedido a Pendiente y aplicar su CbteHasta antiguo.
            var sql = @"UPDATE AfipPendientes SET RequestJson=@RequestJson, Estado=@Estado, Intentos=@Intentos, UltimoError=@UltimoError,
                                NumeroCbte=@NumeroCbte, Cae=@Cae, VtoCae=@VtoCae, UltimoIntento=@UltimoIntento
                            WHERE Id=@Id AND Estado=@ExpectedEstado AND " + expectedRequest + @" AND Intentos=@ExpectedIntentos
                              AND COALESCE(NumeroCbte,0)=@ExpectedNumero AND COALESCE(Cae,0)=@ExpectedCae" + timestampPredicate;
            // The affected-row count becomes the result: 1 when this caller won the compare, 0
            // when the row no longer matched or was deleted.
            return await ExecuteWithRetryAsync(async conn =>
                await conn.ExecuteAsync(new CommandDefinition(sql, new
                {
                    updated.Id, updated.RequestJson, Estado = (int)updated.Estado, updated.Intentos, updated.UltimoError,
                    updated.NumeroCbte, updated.Cae, updated.VtoCae, UltimoIntento = AfipStampAsUtc(updated.UltimoIntento),
                    ExpectedEstado = (int)expected.Estado, ExpectedRequest = expected.RequestJson,
                    ExpectedIntentos = expected.Intentos, ExpectedNumero = expected.NumeroCbte ?? 0, ExpectedCae = expected.Cae ?? 0,
                    ExpectedStamp = expectedStampUtc
                }, cancellationToken: ct)), ct,
                "UpdateAfipPendienteAsync") > 0;
        }
        /// <summary>
        /// The write guard still runs because ExecuteAsync forwards to ExecuteNonQueryAsync with
        /// the guard on. A missing Id simply affects zero rows and raises no error.
        /// </summary>
        public async Task DeleteAfipPendienteAsync(long id, CancellationToken ct = default)
        {
            await EnsureDatabaseSetupAsync(ct);
            await ExecuteAsync("DELETE FROM AfipPendientes WHERE Id=@Id", new { Id = id }, ct);
        }
        /// <summary>
        /// Claims a row by moving it to Procesando and stamping UltimoIntento with this client's
        /// UTC clock. With force off, only Pendiente rows qualify; with force on, Error rows
        /// qualify too. A row already in Procesando is never taken by this overload. If two callers
        /// race, only the first UPDATE still sees the old state, so only one gets true.
        /// </summary>
        public async Task<bool> TryLockAfipPendienteAsync(long id, bool force = false, CancellationToken ct = default)
        {
            await EnsureDatabaseSetupAsync(ct);
            await EnsureCompatibilityForWriteAsync(ct);
            var sql = force
                ? "UPDATE AfipPendientes SET Estado=@Proc, UltimoIntento=@Ahora WHERE Id=@Id AND Estado IN (@Pendiente, @Error)"
                : "UPDATE AfipPendientes SET Estado=@Proc, UltimoIntento=@Ahora WHERE Id=@Id AND Estado=@Pendiente";
            return await ExecuteWithRetryAsync(async conn =>
                await conn.ExecuteAsync(new CommandDefinition(sql, new
                {
                    Id = id,
                    Proc = (int)AfipPendienteEstado.Procesando,
                    Pendiente = (int)AfipPendienteEstado.Pendiente,
                    Error = (int)AfipPendienteEstado.Error,
                    Ahora = DateTime.UtcNow
                }, cancellationToken: ct)), ct,
                "TryLockAfipPendienteAsync") > 0;
        }

        /// <summary>
        /// Snapshot-based claim. Returns false immediately without touching the database unless the
        /// snapshot is Pendiente or Error. When newRequestJson is given, the same statement
        /// replaces the request, clears number, CAE, expiry and error, and resets Intentos to 0.
        /// The reset and the claim therefore succeed or fail together.
        /// </summary>
        public async Task<bool> TryLockAfipPendienteAsync(AfipPendiente expected, string? newRequestJson, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(expected);
            if (expected.Estado != AfipPendienteEstado.Pendiente && expected.Estado != AfipPendienteEstado.Error) return false;
            await EnsureDatabaseSetupAsync(ct);
            await EnsureCompatibilityForWriteAsync(ct);
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            // The lock stamp comes from the database server clock, not the client's. Both
            // expressions yield UTC, matching what GetDatabaseUtcNowAsync reads.
            var now = isMySql ? "UTC_TIMESTAMP()" : "datetime('now')";
            var requestMatch = isMySql ? "RequestJson = @Request COLLATE utf8mb4_bin" : "RequestJson = @Request";
            // An empty reset leaves the stored request and results untouched, and the claim
            // changes only state and stamp.
            var reset = newRequestJson == null ? string.Empty : ", RequestJson=@NewRequest, NumeroCbte=NULL, Cae=NULL, VtoCae=NULL, UltimoError=NULL, Intentos=0";
            // Only fixed fragments chosen above are interpolated into the text. Every row value
            // travels as a Dapper parameter.
            var sql = $@"UPDATE AfipPendientes SET Estado=@Proc, UltimoIntento={now}{reset}
                            WHERE Id=@Id AND Estado=@Estado AND {requestMatch} AND Intentos=@Intentos
                              AND COALESCE(NumeroCbte,0)=@Numero AND COALESCE(Cae,0)=@Cae";
            return await ExecuteWithRetryAsync(async conn => await conn.ExecuteAsync(new CommandDefinition(sql, new
            {
                expected.Id,
                Proc = (int)AfipPendienteEstado.Procesando,
                Estado = (int)expected.Estado,
                Request = expected.RequestJson,
                NewRequest = newRequestJson,
                expected.Intentos,
                Numero = expected.NumeroCbte ?? 0,
                Cae = expected.Cae ?? 0
            }, cancellationToken: ct)), ct, "TryLockAfipPendienteAsync") > 0;
        }
        /// <summary>
        /// Both queries format the server's UTC time to whole seconds in the same "yyyy-MM-dd
        /// HH:mm:ss" shape, which is what the exact parse requires. AssumeUniversal together with
        /// AdjustToUniversal yields a DateTime of kind Utc. A null or differently shaped result
        /// fails the parse and throws.
        /// </summary>
        public async Task<DateTime> GetDatabaseUtcNowAsync(CancellationToken ct = default)
        {
            var sql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                ? "SELECT DATE_FORMAT(UTC_TIMESTAMP(), '%Y-%m-%d %H:%i:%s')"
                : "SELECT strftime('%Y-%m-%d %H:%M:%S', 'now')";
            var text = await ExecuteReadScalarAsync<string>(sql, null, ct);
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value))
                throw new InvalidOperationException("La base de datos no devolvió su hora.");
            return value;
        }

        /// <summary>
        /// Creates every secondary and unique index that the application's queries rely on, and can
        /// run again without creating duplicates. On MySQL, a single catalog read first collects
        /// existing index names. On SQLite, IF NOT EXISTS makes each statement repeatable.
        /// </summary>
        private async Task EnsureIndexesAsync(DbConnection connection, CancellationToken cancellationToken = default)
        {
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            // Con un espejo MySQL, el arranque podía enviar decenas de sentencias
            // idempotentes solo para descubrir qué índices ya existen. Una consulta única
            // al catálogo conserva la garantía online del esquema y elimina viajes
            // redundantes; los índices faltantes se reconocen solo ante un error de
            // creación ya existente.
            HashSet<string>? existingIndexes = null;
            if (isMySql)
            {
                // The keys are stored as "Table.Index" and matched ignoring case, so Idx and
                // DropUniqueIndexIfPresent can test presence without a round trip per index.
                var indexRows = await connection.QueryAsync<(string TableName, string IndexName)>(new CommandDefinition(
                    @"SELECT TABLE_NAME AS TableName, INDEX_NAME AS IndexName
                    FROM information_schema.statistics
                    WHERE table_schema = DATABASE();",
                    cancellationToken: cancellationToken));
                existingIndexes = new HashSet<string>(
                    indexRows.Select(row => row.TableName + "." + row.IndexName),
                    StringComparer.OrdinalIgnoreCase);
            }
            // Local helper that creates one index. It is skipped when the MySQL catalog set
            // already holds it, because MySQL's CREATE INDEX has no IF NOT EXISTS.
            async Task Idx(string name, string table, string cols, bool unique)
            {
                if (existingIndexes != null && existingIndexes.Contains(table + "." + name))
                    return;

                var u = unique ? "UNIQUE " : "";
                var stmt = isMySql
                    ? $"CREATE {u}INDEX {name} ON {table}({cols});"
                    : $"CREATE {u}INDEX IF NOT EXISTS {name} ON {table}({cols});";
                try
                {
                    await connection.ExecuteAsync(new CommandDefinition(
                        stmt,
                        cancellationToken: cancellationToken));
                    // After a successful create, the name is recorded so a second request for the
                    // same name in this run is skipped. The set is null on SQLite, so nothing is
                    // tracked there.
                    existingIndexes?.Add(table + "." + name);
                }
                catch (Exception ex) when (isMySql && MySqlDuplicateIndexErrorNumber == GetMySqlErrorNumber(ex))
                {
                    // Compatibilidad con una MySQL sin el catálogo disponible o con una
                    // carrera administrativa concurrente. Cualquier otro error conserva
                    // su propagación original.
                }
            }

            // Drops a unique index that an older version created. MySQL needs the table in the
            // statement and has no IF EXISTS, so the catalog read above decides; SQLite drops by
            // name.
            async Task DropUniqueIndexIfPresent(string name, string table)
            {
                if (isMySql)
                {
                    if (existingIndexes == null || !existingIndexes.Contains(table + "." + name))
                        return;
                    await connection.ExecuteAsync(new CommandDefinition(
                        $"ALTER TABLE {table} DROP INDEX {name};",
                        cancellationToken: cancellationToken));
                    // Removed from the set so that a later Idx call with this name would create it
                    // again instead of skipping it.
                    existingIndexes.Remove(table + "." + name);
                    return;
                }

                await connection.ExecuteAsync(new CommandDefinition(
                    $"DROP INDEX IF EXISTS {name};",
                    cancellationToken: cancellationToken));
            }

            // Búsqueda frecuente por barra en la tab de venta y al comparar Standard vs Factura A.
            await Idx("idx_Productos_CodigoBarra", "Productos", isMySql ? "CodigoBarra(191)" : "CodigoBarra", false);
            // On MySQL, the (191) suffix indexes only the first 191 characters of a text column.
            // With utf8mb4 that is at most 764 bytes, within the 767-byte key limit of older
            // InnoDB row formats.
            await Idx("idx_Productos_Articulo", "Productos", isMySql ? "Articulo(191)" : "Articulo", false);
            await Idx("idx_Productos_Marca", "Productos", isMySql ? "Marca(191)" : "Marca", false);
            await Idx("idx_Productos_Categoria", "Productos", isMySql ? "Categoria(191)" : "Categoria", false);

            // Búsqueda masiva de inventario por proveedor actualmente asignado.
            await Idx("idx_Productos_ProveedorPredeterminado", "Productos", "ProveedorPredeterminadoID", false);

            // El validador de pares Standard/Factura A y la navegación A→B dependen de este vínculo.
            await Idx("idx_Productos_PadreID", "Productos", "PadreID", false);

            // Columnas ordenadas por selectividad efectiva para el filtro exclusivo de sucursal.
            await Idx("idx_Productos_Sucursal_Id", "Productos", "SucursalId, Id", false);
            // Each branch-scoped index leads with SucursalId and ends with Id, so rows of one
            // branch, and within it one key value, can be read from the index in Id order.
            await Idx("idx_Productos_Sucursal_Padre_Id", "Productos", "SucursalId, PadreID, Id", false);
            await Idx("idx_Productos_Sucursal_Codigo_Id", "Productos", isMySql ? "SucursalId, CodigoBarra(191), Id" : "SucursalId, CodigoBarra, Id", false);
            await Idx("idx_Productos_Sucursal_Articulo_Id", "Productos", isMySql ? "SucursalId, Articulo(191), Id" : "SucursalId, Articulo, Id", false);

            // Reportes de hoy/semana/mes y caché-red del panel de ventas.
            await Idx("idx_Ventas_FechaHora", "Ventas", "FechaHora", false);
            await Idx("idx_VentaItems_ProductoId", "VentaItems", "ProductoId", false);

            // Mejora 2026-05-17: indices de integridad para Ventas y FacturasAfip. Antes
            // dos ventas podian apuntar al mismo cbte AFIP (no habia UNIQUE), y la factura
            // global Standard queria usar NroCbte por si sola (mezclaba B y C). El UNIQUE
            // compuesto (TipoCbte, PtoVta, NroCbte) blinda contra ese caso.
            await Idx("idx_VentaItems_VentaId", "VentaItems", "VentaId", false);
            await Idx("idx_FacturasAfip_NroCbte", "FacturasAfip", "NroCbte", false);
            await Idx("idx_FacturasAfip_VentaId", "FacturasAfip", "VentaId", false);

            // The old global unique index on NumeroInterno must be dropped before the per-branch
            // one is created. Otherwise it would keep rejecting the same NumeroInterno used in two
            // different branches.
            await DropUniqueIndexIfPresent("uq_Ventas_NumeroInterno", "Ventas");
            await Idx("uq_Ventas_Sucursal_NumeroInterno", "Ventas", isMySql ? "SucursalId, NumeroInterno(191)" : "SucursalId, NumeroInterno", true);
            // In both engines a unique index treats NULLs as distinct, so any row with a NULL in
            // one of these three columns does not conflict with another.
            await Idx("uq_Ventas_AfipNumero", "Ventas",
                "TipoComprobanteAfip, PuntoVentaAfip, NumeroComprobanteAfip", true);
            await Idx("uq_FacturasAfip_Numero", "FacturasAfip",
                "TipoCbte, PtoVta, NroCbte", true);

            // Índices para NotasAfip — el flujo de Notas de Crédito/Débito es un
            // flujo nuevo (no V1 corregido), así que no le aplica el freeze V1 específico
            // de FacturasAfip.
            await Idx("idx_NotasAfip_VentaId", "NotasAfip", "VentaId", false);
            await Idx("idx_NotasAfip_FacturaOrigenId", "NotasAfip", "FacturaOrigenId", false);
            // El UNIQUE compuesto evita doble numeración AFIP de una misma
            // (tipo de nota, punto de venta, número).
            await Idx("uq_NotasAfip_Numero", "NotasAfip",
                "TipoCbte, PuntoVenta, NumeroComprobante", true);
            await Idx("idx_NotaComprobantesAsociados_NotaId", "NotaComprobantesAsociados", "NotaId", false);
            await Idx("idx_NotaItems_NotaId", "NotaItems", "NotaId", false);

            // Búsqueda de cliente por nro doc (incluido el caso "varios" / "sin documento").
            await Idx("idx_Clientes_NroDoc", "Clientes", isMySql ? "NroDoc(191)" : "NroDoc", false);

            // Filtro de la página AFIP Pendientes.
            await Idx("idx_AfipPendientes_Estado_FechaCreacion", "AfipPendientes", "Estado, FechaCreacion", false);

            // Filtro de la página Historial de Notas.
            await Idx("idx_NotasAfip_FechaEmision", "NotasAfip", isMySql ? "FechaEmision(191)" : "FechaEmision", false);
        }

    /// <summary>
    /// CallerMemberName fills operationName with the calling method's name, for example
    /// DeleteAfipPendienteAsync, which then labels logs and offline errors. The compatibility guard
    /// is always on here.
    /// </summary>
    public async Task ExecuteAsync(string sql, object? parameters = null, CancellationToken cancellationToken = default, [CallerMemberName] string operationName = "") => await ExecuteNonQueryAsync(sql, parameters, cancellationToken, true, operationName);

        // Si el monitor informa que no hay conexión, pide una verificación inmediata y corta la operación.
        private void ThrowIfMonitorReportsOffline(string operationName)
        {
            // Does nothing when no monitor exists or the monitor reports a live connection.
            // Otherwise it asks for an immediate recheck tagged with the operation and fails fast
            // instead of waiting for a timeout.
            if (_monitor is null || _monitor.IsConnected) return;
            _monitor.RequestImmediateCheck("DatabaseHelper.SinConexion." + operationName);
            throw new DatabaseOfflineException(operationName, null);
        }

        /// <summary>
        /// Steps run in order: the offline check, the optional guard, setup, parameter preparation,
        /// and then the timed execution. A failure before sw.Start leaves ElapsedTicks at 0 and is
        /// not recorded. A failure during execution is recorded with success false and a null row
        /// count. The previous culture is always restored in finally.
        /// </summary>
        public async Task<int> ExecuteNonQueryAsync(string sql, object? parameters = null, CancellationToken cancellationToken = default, bool enforceCompatibilityGuard = true, [CallerMemberName] string operationName = "")
        {
            var originalCulture = Thread.CurrentThread.CurrentCulture;
            // Invariant culture keeps number and date text produced during the call independent of
            // the user's regional settings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            var sw = new Stopwatch();
            int? affectedRows = null;
            var success = false;
            try
            {
                ThrowIfMonitorReportsOffline(operationName);
                if (enforceCompatibilityGuard) await EnsureCompatibilityForWriteAsync(cancellationToken);
                await EnsureDatabaseSetupAsync(cancellationToken);
                var prepared = PrepareParameters(parameters);
                sw.Start();
                var result = await ExecuteWithRetryAsync(async conn =>
                    await conn.ExecuteAsync(new CommandDefinition(sql, prepared, cancellationToken: cancellationToken)), cancellationToken, operationName);
                success = true;
                affectedRows = result;
                return result;
            }
            finally
            {
                sw.Stop();
                if (success || sw.ElapsedTicks > 0) QueryDiagnosticsLog.Record(_engine, sql, sw.ElapsedMilliseconds, affectedRows, success);
                Thread.CurrentThread.CurrentCulture = originalCulture;
            }
        }

        /// <summary>
        /// Same timing and culture handling as ExecuteNonQueryAsync, but without the offline check
        /// or compatibility guard, and still routed through the write executor. No row count is
        /// known, so the log gets null.
        /// </summary>
        public async Task<T> ExecuteScalarAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default, [CallerMemberName] string operationName = "")
        {
            var originalCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            var sw = new Stopwatch();
            var success = false;
            try
            {
                await EnsureDatabaseSetupAsync(cancellationToken);
                var prepared = PrepareParameters(parameters);
                sw.Start();
                var result = await ExecuteWithRetryAsync(async conn =>
                    await conn.ExecuteScalarAsync<T>(new CommandDefinition(sql, prepared, cancellationToken: cancellationToken)), cancellationToken, operationName);
                success = true;
                return result;
            }
            finally
            {
                sw.Stop();
                if (success || sw.ElapsedTicks > 0) QueryDiagnosticsLog.Record(_engine, sql, sw.ElapsedMilliseconds, null, success);
                Thread.CurrentThread.CurrentCulture = originalCulture;
            }
        }

        /// <summary>
        /// Differs from ExecuteScalarAsync only in going through ExecuteReadAsync.
        /// GetDatabaseUtcNowAsync reads the server clock through this path.
        /// </summary>
        public async Task<T> ExecuteReadScalarAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default, [CallerMemberName] string operationName = "")
        {
            var originalCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            var sw = new Stopwatch();
            var success = false;
            try
            {
                await EnsureDatabaseSetupAsync(cancellationToken);
                var prepared = PrepareParameters(parameters);
                sw.Start();
                var result = await ExecuteReadAsync(async conn =>
                    await conn.ExecuteScalarAsync<T>(new CommandDefinition(sql, prepared, cancellationToken: cancellationToken)), cancellationToken, operationName);
                success = true;
                return result;
            }
            finally
            {
                sw.Stop();
                if (success || sw.ElapsedTicks > 0) QueryDiagnosticsLog.Record(_engine, sql, sw.ElapsedMilliseconds, null, success);
                Thread.CurrentThread.CurrentCulture = originalCulture;
            }
        }

        /// <summary>
        /// QueryAsync and QueryReadAsync share QueryCoreAsync and differ only in the readOnly flag,
        /// which selects ExecuteWithRetryAsync or ExecuteReadAsync.
        /// </summary>
        public Task<List<T>> QueryAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default, [CallerMemberName] string operationName = "")
            => QueryCoreAsync<T>(sql, parameters, cancellationToken, operationName, false);

        public Task<List<T>> QueryReadAsync<T>(string sql, object? parameters = null, CancellationToken cancellationToken = default, [CallerMemberName] string operationName = "")
            => QueryCoreAsync<T>(sql, parameters, cancellationToken, operationName, true);

        private async Task<List<T>> QueryCoreAsync<T>(string sql, object? parameters, CancellationToken cancellationToken, string operationName, bool readOnly)
        {
            var originalCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            var sw = new Stopwatch();
            var success = false;
            int? rowCount = null;
            try
            {
                await EnsureDatabaseSetupAsync(cancellationToken);
                var prepared = PrepareParameters(parameters);
                sw.Start();
                List<T> result = readOnly
                    ? await ExecuteReadAsync(async conn => await QueryToListWithTextReaderFallbackAsync<T>(conn, new CommandDefinition(sql, prepared, cancellationToken: cancellationToken)), cancellationToken, operationName)
                    : await ExecuteWithRetryAsync(async conn => await QueryToListWithTextReaderFallbackAsync<T>(conn, new CommandDefinition(sql, prepared, cancellationToken: cancellationToken)), cancellationToken, operationName);
                success = true;
                // The list length is logged as the row count. It stays null when the query fails.
                rowCount = result.Count;
                return result;
            }
            finally
            {
                sw.Stop();
                if (success || sw.ElapsedTicks > 0) QueryDiagnosticsLog.Record(_engine, sql, sw.ElapsedMilliseconds, rowCount, success);
                Thread.CurrentThread.CurrentCulture = originalCulture;
            }
        }

        /// <summary>
        /// The guard and setup run once, outside the retry loop. MySQL error 1213 (deadlock) is
        /// retried at most twice. Trace: attempt 0 passes a budget of 2; a deadlock waits 80–249
        /// ms; attempt 1 passes 1; another waits twice that range; attempt 2 passes 0. A third
        /// deadlock no longer matches the filter and propagates.
        /// </summary>
        private async Task<T> RunInTransactionInternalAsync<T>(
            Func<DbConnection, DbTransaction, Task<T>> action,
            CancellationToken cancellationToken,
            bool enforceCompatibilityGuard,
            int? mySqlCommandTimeoutOverrideSeconds = null)
        {
            if (enforceCompatibilityGuard) await EnsureCompatibilityForWriteAsync(cancellationToken);

            await EnsureDatabaseSetupAsync(cancellationToken);

            var deadlockAttempt = 0;
            while (true)
            {
                try
                {
                    // The remaining deadlock budget is handed down so ExecuteWithRetryAsync knows
                    // how many retries this outer loop still has.
                    var deadlockRetriesRemaining = Math.Max(0, 2 - deadlockAttempt);
                    return await RunInTransactionOnceAsync(action, cancellationToken, mySqlCommandTimeoutOverrideSeconds, deadlockRetriesRemaining);
                }
                catch (MySqlException ex) when (ex.Number == 1213 && deadlockAttempt < 2)
                {
                    AppLog.Advertencia("DatabaseHelper", "DeadlockReintento",
                        "Se detectó un deadlock de MySQL; la transacción se reintenta.",
                        "REINTENTO", extra: new Dictionary<string, string>
                        {
                            ["Intento"] = (deadlockAttempt + 1).ToString(CultureInfo.InvariantCulture),
                            ["ReintentosRestantes"] = (2 - deadlockAttempt - 1).ToString(CultureInfo.InvariantCulture)
                        });
                    // Random jitter, scaled by the attempt number, keeps the competing
                    // transactions from colliding again in lockstep. Cancellation also interrupts
                    // the wait.
                    await Task.Delay(Random.Shared.Next(80, 250) * (deadlockAttempt + 1), cancellationToken);
                }
                // Reached only after a caught deadlock, because a successful attempt returns from
                // inside the try.
                deadlockAttempt++;
            }
        }

        /// <summary>
        /// Begin, action and commit all live inside one ExecuteWithRetryAsync delegate, so any
        /// retry there replays the whole transaction, never a part of it. The action receives both
        /// connection and transaction and must attach its commands to that transaction.
        /// </summary>
        private async Task<T> RunInTransactionOnceAsync<T>(
            Func<DbConnection, DbTransaction, Task<T>> action,
            CancellationToken cancellationToken,
            int? mySqlCommandTimeoutOverrideSeconds,
            int deadlockRetriesRemaining = 0)
        {
            return await ExecuteWithRetryAsync(async conn =>
            {
                var swBegin = Stopwatch.StartNew();
                await using var tx = await conn.BeginTransactionAsync(cancellationToken);
                swBegin.Stop();

                // Records whether a failure happened in the caller's action or at commit. It is
                // copied into the exception data for diagnostics.
                var transactionStage = "Action";
                try
                {
                    var swAction = Stopwatch.StartNew();
                    // The action receives the same connection that owns the transaction, so its
                    // commands run inside that transaction.
                    var result = await action(conn, tx);
                    swAction.Stop();
                    var swCommit = Stopwatch.StartNew();
                    transactionStage = "Commit";
                    await DatabaseOutcomeUnknownException.CommitAsync(tx, cancellationToken, "RunInTransactionOnce");
                    swCommit.Stop();

                    if (swBegin.ElapsedMilliseconds + swAction.ElapsedMilliseconds + swCommit.ElapsedMilliseconds > 100)
                    {
                        // Cuando una transacción tarda más de 100 ms, en SQLite se consultan
                        // los PRAGMA journal_mode, synchronous, page_size y wal_autocheckpoint.
                        if (IsSqliteConnection(conn))
                        {
                            try
                            {
                                var journal = await conn.ExecuteScalarAsync<string>("PRAGMA journal_mode;");
                                var sync = await conn.ExecuteScalarAsync<int>("PRAGMA synchronous;");
                                var pageSize = await conn.ExecuteScalarAsync<int>("PRAGMA page_size;");
                                var walAutocheckpoint = await conn.ExecuteScalarAsync<int>("PRAGMA wal_autocheckpoint;");
                                _ = $" journal_mode={journal ?? "?"} synchronous={sync} page_size={pageSize} wal_autocheckpoint={walAutocheckpoint}";
                            }
                            catch { /* PRAGMA fallida, no es critica */ }
                        }
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    // Any failure, including one during commit, triggers a rollback that does not
                    // throw. Whether the rollback was confirmed is stored as SI or NO next to the
                    // stage and the action's method name.
                    var rollbackConfirmed = await RollbackQuietlyAsync(tx, cancellationToken, "RunInTransactionOnce");
                    ex.Data["TransactionStage"] = transactionStage;
                    ex.Data["RollbackConfirmed"] = rollbackConfirmed ? "SI" : "NO";
                    ex.Data["TransactionAction"] = action.Method.DeclaringType?.Name + "." + action.Method.Name;
                    // An unknown outcome means the commit may or may not have applied. The monitor
                    // is asked to recheck the connection, and the stored diagnostics are logged
                    // before the exception is rethrown unchanged.
                    if (DatabaseOutcomeUnknownException.Contains(ex))
                    {
                        _monitor?.RequestImmediateCheck("DatabaseHelper.CommitOutcomeUnknown");
                        AppLog.Advertencia("DatabaseHelper", "TransactionOutcomeContext",
                            "No se pudo confirmar el resultado de la transacción.", "INCIERTO",
                            extra: TransactionFailureDiagnostics(ex));
                    }
                    throw;
                }
            }, cancellationToken, mySqlCommandTimeoutOverrideSeconds, "RunInTransactionOnceAsync", deadlockRetriesRemaining: deadlockRetriesRemaining);
        }

        // Marca asíncrona: todos los llamados de la escritura participan en la frontera de tabla y respetan el rollback parcial.
        // Quedan fuera el inicio del flujo y los consumidores en segundo plano que extraen llamadas salientes de la transacción.
        internal static IDisposable BeginRepeatableWriteScope()
        {
            // A depth counter rather than a flag, so nested scopes stack. Any depth above zero
            // makes LogOutcomeUnknown treat the current write as repeatable.
            RepeatableWriteDepth.Value++;
            return new RepeatableWriteScope();
        }

        /// <summary>
        /// Inside a repeatable-write scope, a lost response is only a warning, because the next
        /// cycle writes the same data again. Outside such a scope, it is logged as an error and
        /// nothing is retried automatically. The caller's dictionary gains an ExceptionType entry
        /// in the repeatable case.
        /// </summary>
        internal static void LogOutcomeUnknown(string operationLabel, DatabaseOutcomeUnknownException uncertain,
            Dictionary<string, string> extra)
        {
            if (RepeatableWriteDepth.Value > 0)
            {
                extra["ExceptionType"] = uncertain.InnerException?.GetType().Name;
                AppLog.Advertencia("DatabaseHelper", operationLabel,
                    "Respuesta perdida en una escritura repetible; se vuelve a escribir en el próximo ciclo.",
                    "INCIERTO_REPETIBLE", extra: extra);
                return;
            }
            AppLog.Error("DatabaseHelper", operationLabel,
                "Respuesta perdida después de iniciar la operación; no se reejecuta automáticamente.",
                uncertain, "INCIERTO", extra: extra);
        }

        /// <summary>
        /// Reads back the entries stored by RunInTransactionOnceAsync. Stage and rollback fall back
        /// to "NoDisponible" when absent, while TransactionAction may be null.
        /// </summary>
        private static Dictionary<string, string> TransactionFailureDiagnostics(Exception ex)
            => new()
            {
                ["TransactionStage"] = ex.Data["TransactionStage"] as string ?? "NoDisponible",
                ["RollbackConfirmed"] = ex.Data["RollbackConfirmed"] as string ?? "NoDisponible",
                ["TransactionAction"] = ex.Data["TransactionAction"] as string
            };
    }
}
