/*
 * Data-access helper for the stock and sales program that runs the same operations on MySQL or
 * SQLite, picking the SQL dialect from the _engine string or from the connection's type.
 * Administrator rules read roles from Usuarios, optionally filtered by branch, and refuse changes
 * that would leave no administrator in scope. Business settings are key/value rows in
 * AjustesNegocio, written with a per-dialect upsert. EnsureDatabaseSetupAsync builds the core
 * tables and patches once per setup key, guarded by static per-key semaphores shared by every
 * instance, and ExecuteWithRetryAsync opens a fresh connection per attempt under a concurrency
 * limiter and retries transient MySQL errors. Sale stock operations move from Pendiente to
 * Aplicada to Completada, or to Liberada, which returns stock already applied; stock deltas are
 * applied inside the caller's transaction in product-Id order.
 */
using Dapper;
using MySqlConnector;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// IsAdministradorRole compares against this value after trimming and ignoring case, and
        /// the count queries below use LOWER(TRIM(Role)) = 'administrador', which matches the same
        /// rows, so the C# and SQL checks agree on " administrador " or "ADMINISTRADOR".
        /// </summary>
        internal const string AdministradorRole = "Administrador";
        /// <summary>
        /// Also used as the log area when GetAjusteNegocioAsync cannot create the table, so
        /// warnings from arbitrary settings are grouped under the table name.
        /// </summary>
        internal const string AjustesNegocioTableName = "AjustesNegocio";

        // Regla fiscal del modulo Ganancias:
        //  - CostosIncluyenIva   : si los costos guardados en Productos.Precio_Costo incluyen IVA.
        //  - UySinIvaGestion     : modo UY sin IVA.
        internal const string AjusteCostosIncluyenIvaKey = "ganancias.costos_incluyen_iva";
        /// <summary>
        /// Flag settings are stored as "1" or "0" by FormatFlag and read back through ParseFlag; a
        /// missing row means the flag is unset (null), not false.
        /// </summary>
        internal const string AjusteUySinIvaGestionKey = "ganancias.uy_sin_iva_gestion";
        /// <summary>
        /// Stored as text in invariant culture, so "1500.5" is written and parsed the same way on
        /// any machine regardless of regional decimal separators.
        /// </summary>
        internal const string AjusteMetaMensualKey = "ganancias.meta_mensual";
        /// <summary>
        /// Per-instance flag set only after the CREATE TABLE succeeds; it is volatile so other
        /// threads see the set value, and two callers racing past it just run the IF NOT EXISTS
        /// statement twice, which changes nothing.
        /// </summary>
        private volatile bool _ajustesNegocioEnsured;
        private bool _cajaSchemaEnsured;
        private static readonly SemaphoreSlim _cajaSchemaLock;
        /// <summary>
        /// Sits just under 0.01, the smallest step of the two-decimal amounts that RoundCaja
        /// produces.
        /// </summary>
        private static readonly decimal CajaDifferenceTolerance = 0.009m;
        private const long CajaReportQueryDiagnosticThresholdMs = 500L;
        internal const string MarcaMovimientoSinConversion = "Prirato.MovimientoCajaSinConversion";
        private static readonly TimeSpan CajaFechaAperturaMargenFuturo;
        /// <summary>
        /// Quoted literals meant to be spliced inside an SQL IN (...) list; 'emitida' is also the
        /// default of NotasAfip.Estado in BuildCoreSchemaSql, so a note saved without an explicit
        /// state falls inside this list.
        /// </summary>
        private const string NotaEstadosAceptadosSql = "'emitida', 'a', 'aprobada', 'autorizada'";
        internal const string OpenCartReceiptsSql = "SELECT StateValue FROM CloudOfflineSyncState WHERE StateKey LIKE 'cart_stock_reserved:%' AND StateValue NOT LIKE @Closed";
        private string _connectionString;
        private readonly string _engine;
        private readonly ConnectionMonitor _monitor;
        private readonly SqliteDatabaseRole _databaseRole;
        private const int DefaultMySqlConcurrencyLimit = 12;
        private const int ProductWriteMySqlCommandTimeoutSeconds = 90;
        private const int CompatibilityMetadataMySqlCommandTimeoutSeconds = 5;
        private const long RoutineQueryDebugThresholdMs = 1000L;
        private const long SlowDbFileLogThresholdMs = 1500L;
        private const string DatabaseVersionFloorTableName = "DatabaseVersionFloor";
        /// <summary>
        /// Three decimals, the same scale as the DECIMAL(18,3) quantity columns that
        /// BuildCoreSchemaSql declares for MySQL.
        /// </summary>
        private const int MySqlCantidadStorageScale = 3;
        /// <summary>
        /// Fifteen integer digits plus three decimals, eighteen digits in all: the largest value a
        /// DECIMAL(18,3) column can hold.
        /// </summary>
        private static readonly decimal MySqlCantidadStorageMax = 999999999999999.999m;
        internal static readonly decimal StockSinControlMaximoParaTotales = 1000000m;
        private static readonly TimeSpan CompatibilityMetadataLogCooldown;
        private static readonly TimeSpan MySqlHostBlockedDialogCooldown;
        private static readonly TimeSpan MySqlHostBlockedLogCooldown;
        private static readonly TimeSpan CloudBranchDbSyncSkipLogCooldown;
        private bool _afipPendientesEnsured;
        private bool _notaItemsEnsured;
        private bool _gridLayoutsEnsured;
        private bool _rolPermisosExcepcionesEnsured;
        private static readonly SemaphoreSlim _afipPendientesLock;
        private static readonly SemaphoreSlim _notaSnapshotsLock;
        private static readonly SemaphoreSlim _notaItemsLock;
        private static readonly SemaphoreSlim _gridLayoutsLock;
        private static readonly SemaphoreSlim _rolPermisosExcepcionesLock;
        /// <summary>
        /// Static, so every DatabaseHelper pointing at the same database shares one semaphore per
        /// setup key; together with _setupCompletedByKey this makes setup run once per key per
        /// process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _setupLocks;
        /// <summary>
        /// Holds a key only after a setup run has finished without throwing; presence, not the bool
        /// value, is what EnsureDatabaseSetupAsync checks.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _setupCompletedByKey;
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _coreCompatibilitySnapshotLocks;
        private static readonly ConcurrentDictionary<string, CoreCompatibilityColumnSnapshot> _coreCompatibilitySnapshotsByKey;
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _connectionLimiters;
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _sequenceLocks;
        private static readonly ConcurrentDictionary<string, DateTime> _compatibilityMetadataLogByKey;
        private static readonly ConcurrentDictionary<string, DateTime> _mysqlHostBlockedDialogByKey;
        private static readonly ConcurrentDictionary<string, DateTime> _mysqlHostBlockedLogByKey;
        private static readonly ConcurrentDictionary<string, DateTime> _cloudBranchDbSyncSkipLogByKey;
        /// <summary>
        /// Instance limiter that ExecuteWithRetryAsync holds for the whole life of one operation,
        /// retries and delays included; when it is null no limit is applied.
        /// </summary>
        private readonly SemaphoreSlim _connectionLimiter;
        private readonly int _maxConcurrentOperations;
        /// <summary>
        /// Both counters are changed only through Interlocked.Increment in ExecuteWithRetryAsync,
        /// because several operations can finish on different threads at once.
        /// </summary>
        private long _successfulQueries;
        private long _failedQueries;
        private static volatile bool _firstSqliteOpenLogged;
        private static readonly ConcurrentDictionary<string, byte> _sqliteCorruptionReported;
        private const int MySqlLongWriteCommandTimeoutSeconds = 120;
        private static readonly AsyncLocal<int> RepeatableWriteDepth;
        internal const int MaxProductosBajoCostoInforme = 100;
        private const int MaxProductSaveDeadlockRetries = 2;
        private const string GananciaSinCategoria = "Sin categoría";
        private const string GananciaSinVendedor = "Sin vendedor";
        private const string ClaveSinVendedorGanancia = "sin-vendedor";
        /// <summary>
        /// Common table expression spliced after WITH into a query that already defines a Lineas
        /// CTE; per sale it sums Neto and Bruto for lines of Clase 2 or 3, sums costs only for
        /// Clase 3, counts Clase 1 lines and adds up TomadaNeta.
        /// </summary>
        private const string GananciaRatioVentaCte = "RatioVenta AS (\r\n    SELECT l.VentaId AS VentaId,\r\n           SUM(CASE WHEN l.Clase IN (2, 3) THEN l.Neto ELSE 0 END) AS NetoMoney,\r\n           SUM(CASE WHEN l.Clase IN (2, 3) THEN l.Bruto ELSE 0 END) AS BrutoMoney,\r\n           SUM(CASE WHEN l.Clase = 3 THEN l.CostoNeto ELSE 0 END) AS CostoNetoSum,\r\n           SUM(CASE WHEN l.Clase = 3 THEN l.CostoBruto ELSE 0 END) AS CostoBrutoSum,\r\n           SUM(CASE WHEN l.Clase = 1 THEN 1 ELSE 0 END) AS LineasSinIva,\r\n           SUM(l.TomadaNeta) AS LineasNetas\r\n    FROM Lineas l\r\n    GROUP BY l.VentaId\r\n)";
        /// <summary>
        /// Uses the same CTE name RatioVenta as GananciaRatioVentaCte, so a query can include only
        /// one of the two; this variant needs a VentasSel CTE and aggregates only sales whose
        /// Descuento is not zero.
        /// </summary>
        private const string GananciaRatioDescuentosCte = "RatioVenta AS (\r\n    SELECT l.VentaId AS VentaId,\r\n           SUM(CASE WHEN l.Clase IN (2, 3) THEN l.Neto ELSE 0 END) AS NetoMoney,\r\n           SUM(CASE WHEN l.Clase IN (2, 3) THEN l.Bruto ELSE 0 END) AS BrutoMoney\r\n    FROM Lineas l\r\n    WHERE l.VentaId IN (SELECT s0.Id FROM VentasSel s0 WHERE s0.Descuento <> 0)\r\n    GROUP BY l.VentaId\r\n)";
        /// <summary>
        /// Needs a NotasSel CTE to be defined first. Multiplying by 1.0 forces non-integer
        /// arithmetic in SQLite; CostoReingreso counts only items flagged to go back to stock with
        /// a positive unit cost, while CostoTodos counts every item with a positive cost, and
        /// ImporteSinCosto sums the amounts of items whose cost is zero, negative or null.
        /// </summary>
        private const string GananciaNotaItemsAggCte = "ItemsAgg AS (\r\n    SELECT ni.NotaId AS NotaId,\r\n           COUNT(*) AS Items,\r\n           SUM(COALESCE(ni.Importe, 0) * 1.0) AS Importe,\r\n           SUM(CASE WHEN COALESCE(ni.CostoUnitario, 0) <= 0 THEN COALESCE(ni.Importe, 0) * 1.0 ELSE 0 END) AS ImporteSinCosto,\r\n           SUM(COALESCE(ni.Cantidad, 0) * 1.0) AS Cantidad,\r\n           SUM(CASE WHEN COALESCE(ni.ReingresarAlStock, 0) <> 0 AND COALESCE(ni.CostoUnitario, 0) > 0\r\n                    THEN ni.Cantidad * ni.CostoUnitario ELSE 0 END) AS CostoReingreso,\r\n           SUM(CASE WHEN COALESCE(ni.CostoUnitario, 0) > 0 THEN ni.Cantidad * ni.CostoUnitario ELSE 0 END) AS CostoTodos\r\n    FROM NotaItems ni\r\n    WHERE ni.NotaId IN (SELECT Id FROM NotasSel)\r\n    GROUP BY ni.NotaId\r\n)";
        private const int MaxProductosMasDevueltos = 10;
        private const int MaxVentasBajoCostoPrincipales = 10;
        /// <summary>
        /// Kept as text because it is concatenated into SQL comparisons rather than bound as a
        /// parameter.
        /// </summary>
        private const string GananciaToleranciaPerdidaSql = "0.000001";
        /// <summary>
        /// Excludes any product that some row names as its PadreID, so only leaf rows count; the IS
        /// NOT NULL filter matters because NOT IN against a list holding NULL matches nothing in
        /// SQL.
        /// </summary>
        private const string GananciaSinPadresDeVariantesSql = "p.Id NOT IN (SELECT DISTINCT PadreID FROM Productos WHERE PadreID IS NOT NULL AND PadreID > 0)";
        /// <summary>
        /// Shared column list so every PointCobros read returns the same shape of row.
        /// </summary>
        private const string PointCheckoutSelectColumns = "OperationId, OriginId, Estado, AttemptSequence, Amount, Currency, TerminalId, DraftHash, DraftHashEconomico, OrderId, PaymentId, PaymentNumber, AuthorizationCode, StatusDetail, VentaId, SaleDraftJson, AckPending, CreatedAtUtc, UpdatedAtUtc";
        /// <summary>
        /// Every approved state in PointEstadosAprobadosSql is also in this list, so an approved
        /// operation still blocks a new one with the same OperationId in
        /// IsPointOperationBlockedAsync.
        /// </summary>
        private const string PointEstadosBloqueantesSql = "'Prepared','OrderCreated','ActionRequired','Approved','ApprovedPendingPersistence','Unknown'";
        private const string PointEstadosAprobadosSql = "'Approved','ApprovedPendingPersistence'";
        private const string PointDatasetLegacyTableName = "PointDataset_Legacy_20261006";
        private const string PendingChangeOtpPrefix = "chg:";
        internal const string BusinessRegionalProfileTableName = "BusinessRegionalProfile";
        internal const string UruguayMinimumDesktopVersion = "1.7.0.0";
        /// <summary>
        /// The regional profile is a single row with Id 1; LIMIT 1 keeps the read to at most one
        /// row.
        /// </summary>
        private const string RegionalProfileSelectSql = "SELECT Id, CountryCode, Confirmed FROM BusinessRegionalProfile WHERE Id = 1 LIMIT 1;";
        /// <summary>
        /// FOR UPDATE locks the profile row in MySQL until the surrounding transaction ends, so two
        /// writers cannot read and then overwrite each other's country.
        /// </summary>
        private const string RegionalProfileSelectForUpdateSql = "SELECT Id, CountryCode, Confirmed FROM BusinessRegionalProfile WHERE Id = 1 LIMIT 1 FOR UPDATE;";
        /// <summary>
        /// The IS NULL guard makes consumption one-shot: the first caller sets the sale and gets
        /// one affected row, any later caller gets zero rows and can tell the credit was already
        /// used.
        /// </summary>
        private const string NotaSaldoAFavorConsumeSql = "UPDATE NotasAfip\r\n          SET SaldoAFavorEnVentaId = @VentaId,\r\n              UpdatedUtc = @UpdatedUtc\r\n          WHERE Id = @NotaId AND SaldoAFavorEnVentaId IS NULL;";

        /// <summary>
        /// Order matters: the target's role is read first and a non-administrator target returns at
        /// once; only then must the acting user be an administrator (re-read from Usuarios), and a
        /// delete also needs more than one administrator in scope. Any action other than Delete
        /// gets the password-change message.
        /// </summary>
        private async System.Threading.Tasks.Task EnforceAdministratorAccountProtectionAsync(
            int userId,
            AdministratorAccountAction action,
            System.Threading.CancellationToken cancellationToken)
        {
            // Returns null when the user is missing or belongs to another branch under branch
            // scoping; null is not an administrator, so the method returns without checks.
            var currentRole = await GetScopedUserRoleAsync(userId, cancellationToken);
            if (!IsAdministradorRole(currentRole))
            {
                return;
            }

            // App.CurrentUser may be null; ActorIsAdministradorAsync turns that into false, so an
            // anonymous caller is refused here.
            if (!await ActorIsAdministradorAsync(App.CurrentUser, cancellationToken))
            {
                throw new AdministratorAccountProtectedException(action == AdministratorAccountAction.Delete
                    ? "Solo un administrador puede eliminar a un administrador."
                    : "Solo un administrador puede cambiar la contraseña de un administrador.");
            }

            if (action == AdministratorAccountAction.Delete)
            {
                // The count includes the target itself: with one administrator in scope the target
                // is that last one and the delete is refused; with two it is allowed.
                const string countSql = "SELECT COUNT(*) FROM Usuarios WHERE LOWER(TRIM(Role)) = 'administrador'";
                var parameters = new DynamicParameters();
                var scopedCountSql = countSql;
                // COALESCE(SucursalId, 1) puts rows without a branch into branch 1, so legacy
                // users still count for the main branch.
                if (ShouldScopeOperationalDataBySucursal())
                {
                    scopedCountSql += " AND COALESCE(SucursalId, 1) = @SucursalId";
                    AddOperationalSucursalScopeParameter(parameters, "SucursalId");
                }

                var administradorCount = await ExecuteScalarAsync<long>(
                    scopedCountSql,
                    parameters,
                    cancellationToken,
                    "EnforceAdministratorAccountProtectionAsync");

                // Example: administrators A and B in branch 2; deleting A sees a count of 2 and
                // goes on; deleting B afterwards sees 1 and throws.
                if (administradorCount <= 1)
                {
                    throw new AdministratorAccountProtectedException(
                        "No se puede eliminar al último administrador.");
                }
            }
        }

        private async System.Threading.Tasks.Task<string?> GetScopedUserRoleAsync(
            int userId,
            System.Threading.CancellationToken cancellationToken)
        {
            // Same branch filter as the count queries, so a user in another branch is reported as
            // missing (null) rather than by its role.
            const string sql = "SELECT Role FROM Usuarios WHERE Id = @UserId";
            var parameters = new DynamicParameters();
            parameters.Add("UserId", userId, DbType.Int32);
            var scopedSql = sql;
            if (ShouldScopeOperationalDataBySucursal())
            {
                scopedSql += " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }

            return await ExecuteScalarAsync<string?>(
                scopedSql,
                parameters,
                cancellationToken,
                "GetScopedUserRoleAsync");
        }

        internal static bool IsAdministradorRole(string? role)
        {
            // Null becomes null after the ?. and compares unequal, so null or blank roles are not
            // administrators; " administrador " returns true.
            return string.Equals(role?.Trim(), AdministradorRole, StringComparison.OrdinalIgnoreCase);
        }

        private async System.Threading.Tasks.Task EnforceAdministratorRoleRulesAsync(
            int userId,
            string newRole,
            System.Threading.CancellationToken cancellationToken)
        {
            // This lookup returns null both for a missing user and for one outside the current
            // branch, and either case leaves the checks to another flow.
            var scopedSql = "SELECT Role FROM Usuarios WHERE Id = @UserId";
            var scopeParameters = new DynamicParameters();
            scopeParameters.Add("UserId", userId, DbType.Int32);
            if (ShouldScopeOperationalDataBySucursal())
            {
                scopedSql += " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(scopeParameters, "SucursalId");
            }
            var currentRole = await ExecuteScalarAsync<string?>(scopedSql, scopeParameters, cancellationToken, "EnforceAdministratorRoleRulesAsync");
            if (currentRole is null) return; // usuario inexistente: lo maneja otro flujo

            // Trimmed and case-insensitive, so renaming "administrador" to "Administrador " is
            // treated as no change and skips every rule below.
            if (string.Equals(currentRole.Trim(), newRole.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return; // sin cambio de rol
            }

            // The self-change check runs before the administrator check, so it blocks a user from
            // changing their own role even between two non-administrator roles.
            var actor = App.CurrentUser;
            if (actor is not null && actor.Id == userId)
            {
                throw new RoleChangeNotAllowedException(
                    "No podés cambiar tu propio rol. Pedile a otro administrador que lo haga.");
            }

            // Moving a user between two roles that are not Administrador needs no administrator
            // actor; only granting or removing Administrador goes on.
            var involvesAdmin = IsAdministradorRole(currentRole) || IsAdministradorRole(newRole);
            if (!involvesAdmin)
            {
                return;
            }

            // A null actor reaches here only when App.CurrentUser is null;
            // ActorIsAdministradorAsync returns false and the change is refused.
            var actorIsAdmin = await ActorIsAdministradorAsync(actor, cancellationToken);
            if (!actorIsAdmin)
            {
                throw new RoleChangeNotAllowedException(
                    "Solo un administrador puede dar o quitar el rol de Administrador.");
            }

            // Un admin solo puede dejar de serlo si quedan otros administradores.
            if (IsAdministradorRole(currentRole) && !IsAdministradorRole(newRole))
            {
                // Counted before the role change is written, so the target is still an
                // administrator and is included: a count of 1 means the target is the last one.
                const string countSql = "SELECT COUNT(*) FROM Usuarios WHERE LOWER(TRIM(Role)) = 'administrador'";
                var countParameters = new DynamicParameters();
                var scopedCountSql = countSql;
                if (ShouldScopeOperationalDataBySucursal())
                {
                    scopedCountSql += " AND COALESCE(SucursalId, 1) = @SucursalId";
                    AddOperationalSucursalScopeParameter(countParameters, "SucursalId");
                }
                var administradorCount = await ExecuteScalarAsync<long>(scopedCountSql, countParameters, cancellationToken, "EnforceAdministratorRoleRulesAsync");
                if (administradorCount <= 1)
                {
                    throw new RoleChangeNotAllowedException(
                        "No se puede quitar el rol de administrador al último administrador.");
                }
            }
        }

        private async System.Threading.Tasks.Task<bool> ActorIsAdministradorAsync(User? actor, System.Threading.CancellationToken cancellationToken)
        {
            if (actor is null)
            {
                return false;
            }

            // Se consulta la tabla en vez de confiar en el Role cacheado del sesion.
            const string actorRoleSql = "SELECT Role FROM Usuarios WHERE Id = @ActorId";
            // This lookup has no branch filter, unlike the target lookups, so an actor whose row
            // lives in any branch with the Administrador role qualifies.
            var role = await ExecuteScalarAsync<string?>(
                actorRoleSql,
                new { ActorId = actor.Id },
                cancellationToken,
                "ActorIsAdministradorAsync");
            // When the actor's row is missing or its Role is NULL, the actor is not treated as an
            // administrator.
            return IsAdministradorRole(role);
        }

        internal static string BuildCreateAjustesNegocioSql(bool isMySql)
        {
            // Clave is the primary key on both engines, so there is one row per setting; both
            // upserts in BuildUpsertAjusteNegocioSql rely on that key to detect an existing row.
            return isMySql
                ? "CREATE TABLE IF NOT EXISTS AjustesNegocio (\n                        Clave VARCHAR(100) NOT NULL PRIMARY KEY,\n                        Valor VARCHAR(1000) NULL,\n                        ActualizadoUtc DATETIME NULL,\n                        ActualizadoPor VARCHAR(191) NULL\n                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
                : "CREATE TABLE IF NOT EXISTS AjustesNegocio (\n                        Clave TEXT NOT NULL PRIMARY KEY,\n                        Valor TEXT NULL,\n                        ActualizadoUtc TEXT NULL,\n                        ActualizadoPor TEXT NULL\n                    );";
        }

        private System.Threading.Tasks.Task EnsureAjustesNegocioTableAsync(DbConnection connection, bool isMySql, System.Threading.CancellationToken cancellationToken)
        {
            // Runs on the caller's open connection during EnsureDatabaseSetupAsync; unlike the
            // parameterless overload it does not set _ajustesNegocioEnsured, so the first settings
            // call after setup still runs the IF NOT EXISTS statement once.
            return connection.ExecuteAsync(new CommandDefinition(BuildCreateAjustesNegocioSql(isMySql), cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Crea la tabla de ajustes si hace falta.
        /// </summary>
        private async System.Threading.Tasks.Task EnsureAjustesNegocioTableAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Fast path after the first successful creation on this instance; no lock is taken,
            // since repeating the DDL is harmless.
            if (_ajustesNegocioEnsured)
            {
                return;
            }

            // Any engine string other than "MySql" (case-insensitive) gets the SQLite DDL.
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            await ExecuteNonQueryAsync(
                BuildCreateAjustesNegocioSql(isMySql),
                cancellationToken: cancellationToken);
            // Set only after ExecuteNonQueryAsync returns; if it throws, the flag stays false and
            // the next call tries again.
            _ajustesNegocioEnsured = true;
        }

        public async System.Threading.Tasks.Task<GananciaAjustes> GetGananciaAjustesAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // A failure to create the table is logged and swallowed so reads can still work on an
            // existing table; cancellation is excluded from the filter and propagates.
            try
            {
                await EnsureAjustesNegocioTableAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Si no se puede crear en este momento (ej: DDL bloqueado),
                // seguimos intentando leer — puede que ya exista.
                AppLog.Advertencia("Ganancias", "AjustesNegocioEnsure",
                    "No se pudo asegurar la tabla de ajustes del negocio; se intenta leerla igual.",
                    resultado: "WARN", extra: new Dictionary<string, string?> { ["Error"] = ex.Message });
            }

            // One round trip for all three keys; keys without a row leave the matching property at
            // the value new GananciaAjustes() gives it.
            var rows = await QueryReadAsync<AjusteNegocioRow>(
                "SELECT Clave, Valor FROM AjustesNegocio WHERE Clave IN (@A, @B, @C);",
                new { A = AjusteCostosIncluyenIvaKey, B = AjusteUySinIvaGestionKey, C = AjusteMetaMensualKey },
                cancellationToken);

            var ajustes = new GananciaAjustes();
            foreach (var row in rows)
            {
                // Any other Clave cannot appear because of the IN filter; the switch only maps
                // each known key to its property.
                switch (row.Clave)
                {
                    case AjusteCostosIncluyenIvaKey:
                        ajustes.CostosIncluyenIva = ParseFlag(row.Valor);
                        break;
                    case AjusteUySinIvaGestionKey:
                        ajustes.UySinIvaGestion = ParseFlag(row.Valor);
                        break;
                    case AjusteMetaMensualKey:
                        // Invariant parsing: "1500.5" becomes 1500.5, while text that does not
                        // parse leaves MetaMensual null instead of failing the whole read.
                        ajustes.MetaMensual = decimal.TryParse(row.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var meta)
                            ? meta
                            : null;
                        break;
                }
            }

            return ajustes;
        }

        /// <summary>
        /// Persiste la configuracion fiscal global del modulo Ganancias. Se usa UPSERT
        /// dialecto-agnostico: en MySQL es "ON DUPLICATE KEY UPDATE", en SQLite
        /// "ON CONFLICT(Clave) DO UPDATE" (SQLite >= 3.24).
        /// Guarda tambien quien y cuando modifico.
        /// </summary>
        public async System.Threading.Tasks.Task SaveGananciaAjustesAsync(GananciaAjustes ajustes, string? usuario, System.Threading.CancellationToken cancellationToken = default)
        {
            // Unlike the read path, a failure to ensure the table is not caught here, so saving
            // throws when the table cannot be created.
            ArgumentNullException.ThrowIfNull(ajustes);
            await EnsureAjustesNegocioTableAsync(cancellationToken);

            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            var upsertSql = BuildUpsertAjusteNegocioSql(isMySql);
            // UTC time written as invariant "yyyy-MM-dd HH:mm:ss" text for both engines; MySQL
            // accepts this string for its DATETIME column and SQLite stores it as TEXT.
            var updatedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Blank user names are stored as NULL, and non-blank ones are trimmed.
            var updatedBy = string.IsNullOrWhiteSpace(usuario) ? null : usuario.Trim();

            // All three settings are written on every save; a null value becomes a delete below,
            // so clearing a flag removes its row rather than storing an empty value.
            var changes = new[]
            {
                (Clave: AjusteCostosIncluyenIvaKey, Valor: FormatFlag(ajustes.CostosIncluyenIva)),
                (Clave: AjusteUySinIvaGestionKey, Valor: FormatFlag(ajustes.UySinIvaGestion)),
                (Clave: AjusteMetaMensualKey, Valor: ajustes.MetaMensual?.ToString(CultureInfo.InvariantCulture))
            };

            // All three deletes or upserts run in the same transaction; the lambda returns 0 only
            // because RunInTransactionAsync is generic over a result type.
            await RunInTransactionAsync(async (connection, transaction) =>
            {
                foreach (var change in changes)
                {
                    if (change.Valor is null)
                    {
                        // El ajuste vuelve a no estar seteado: se elimina la fila.
                        await connection.ExecuteAsync(new CommandDefinition(
                            "DELETE FROM AjustesNegocio WHERE Clave = @Clave;",
                            new { Clave = change.Clave },
                            transaction,
                            cancellationToken: cancellationToken));
                        continue;
                    }

                    await connection.ExecuteAsync(new CommandDefinition(
                        upsertSql,
                        new { Clave = change.Clave, Valor = change.Valor, ActualizadoUtc = updatedUtc, ActualizadoPor = updatedBy },
                        transaction,
                        cancellationToken: cancellationToken));
                }

                return 0;
            }, cancellationToken);
        }

        private static string BuildUpsertAjusteNegocioSql(bool isMySql)
        {
            // In MySQL, VALUES(col) inside ON DUPLICATE KEY UPDATE means the value the INSERT
            // tried to write; SQLite's excluded.col plays the same role, so both statements
            // overwrite Valor and the audit columns of the existing row.
            return isMySql
                ? "INSERT INTO AjustesNegocio (Clave, Valor, ActualizadoUtc, ActualizadoPor)\n                    VALUES (@Clave, @Valor, @ActualizadoUtc, @ActualizadoPor)\n                    ON DUPLICATE KEY UPDATE Valor = VALUES(Valor), ActualizadoUtc = VALUES(ActualizadoUtc), ActualizadoPor = VALUES(ActualizadoPor);"
                : "INSERT INTO AjustesNegocio (Clave, Valor, ActualizadoUtc, ActualizadoPor)\n                    VALUES (@Clave, @Valor, @ActualizadoUtc, @ActualizadoPor)\n                    ON CONFLICT(Clave) DO UPDATE SET Valor = excluded.Valor, ActualizadoUtc = excluded.ActualizadoUtc, ActualizadoPor = excluded.ActualizadoPor;";
        }

        /// <summary>
        /// Lee un ajuste arbitrario por clave.
        /// Devuelve <c>null</c> si no esta seteado (no existe la fila o el Valor es <see cref="DBNull"/>).
        /// No interpreta el valor: el caller decide el formato.
        /// </summary>
        public async System.Threading.Tasks.Task<string?> GetAjusteNegocioAsync(string clave, System.Threading.CancellationToken cancellationToken = default)
        {
            // A blank key is rejected before any database work, including the table creation
            // attempt.
            if (string.IsNullOrWhiteSpace(clave))
            {
                throw new ArgumentException("The key of a business setting is required.", nameof(clave));
            }

            try
            {
                await EnsureAjustesNegocioTableAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Si no se puede crear, se intenta leer igual: puede que ya exista.
                AppLog.Advertencia(
                    AjustesNegocioTableName,
                    "AjustesNegocioEnsure",
                    "No se pudo asegurar la tabla de ajustes del negocio; se intenta leerla igual.",
                    resultado: "WARN",
                    extra: new Dictionary<string, string?> { ["Error"] = ex.Message });
            }

            var rows = await QueryReadAsync<AjusteNegocioRow>(
                "SELECT Clave, Valor FROM AjustesNegocio WHERE Clave = @Clave;",
                new { Clave = clave },
                cancellationToken,
                nameof(GetAjusteNegocioAsync));

            // Clave is the primary key, so at most one row returns; both a missing row and a NULL
            // Valor yield null.
            return rows.Count == 0 ? null : rows[0].Valor;
        }

        /// <summary>
        /// Persiste un ajuste arbitrario. <c>null</c> limpia el valor (vuelve a "no seteado").
        /// El <paramref name="usuario"/> queda en ActualizadoPor, igual que la regla fiscal de Ganancias.
        /// </summary>
        public async System.Threading.Tasks.Task SaveAjusteNegocioAsync(string clave, string? valor, string? usuario, System.Threading.CancellationToken cancellationToken = default)
        {
            // The same validation as the read path: blank keys throw ArgumentException.
            if (string.IsNullOrWhiteSpace(clave))
            {
                throw new ArgumentException("The key of a business setting is required.", nameof(clave));
            }

            // Se asegura la tabla ANTES de abrir la transacción principal,
            // para que el DDL "IF NOT EXISTS" no se anide dentro de la misma TX que escribe el UPSERT.
            await EnsureAjustesNegocioTableAsync(cancellationToken);

            // A null value deletes the row; an empty string is not null and is stored as an empty
            // value.
            if (valor is null)
            {
                await RunInTransactionAsync(async (connection, transaction) =>
                {
                    await connection.ExecuteAsync(new CommandDefinition(
                        "DELETE FROM AjustesNegocio WHERE Clave = @Clave;",
                        new { Clave = clave },
                        transaction,
                        cancellationToken: cancellationToken));

                    return 0;
                }, cancellationToken);

                return;
            }

            // Engine and timestamp are resolved outside the transaction delegate, so a retried
            // delegate writes the same timestamp.
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            var updatedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var updatedBy = string.IsNullOrWhiteSpace(usuario) ? null : usuario.Trim();

            await RunInTransactionAsync(async (connection, transaction) =>
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    BuildUpsertAjusteNegocioSql(isMySql),
                    new { Clave = clave, Valor = valor, ActualizadoUtc = updatedUtc, ActualizadoPor = updatedBy },
                    transaction,
                    cancellationToken: cancellationToken));

                return 0;
            }, cancellationToken);
        }

        /// <summary>
        /// " TRUE " gives true, "0" gives false, and "yes" or "2" give null; null means unset, so
        /// an unknown stored value acts like a missing row.
        /// </summary>
        private static bool? ParseFlag(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var trimmed = value.Trim();
            // Reconoce "1", "true", "0", "false" (case-insensitive). Cualquier otro valor -> null.
            if (trimmed == "1" || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (trimmed == "0" || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return null;
        }

        /// <summary>
        /// Inverse of ParseFlag: true gives "1", false gives "0", and null gives null, which the
        /// save methods turn into a delete.
        /// </summary>
        private static string? FormatFlag(bool? value)
        {
            if (value is null)
            {
                return null;
            }

            return value.Value ? "1" : "0";
        }

        /// <summary>
        /// Blank ids default to "PES", and " dol " is normalized to "USD"; any other code is just
        /// trimmed and upper-cased, so "usd" and "USD" end up equal.
        /// </summary>
        private static string NormalizeCajaMoneda(string? monedaId)
        {
            if (string.IsNullOrWhiteSpace(monedaId))
            {
                return "PES";
            }

            var normalized = monedaId.Trim().ToUpperInvariant();
            return normalized == "DOL" ? "USD" : normalized;
        }

        /// <summary>
        /// A blank method counts as cash, so movements with no method recorded are treated as
        /// physical cash; matching is trimmed and case-insensitive.
        /// </summary>
        private static bool EsMetodoCajaFisica(string? metodo)
        {
            return string.IsNullOrWhiteSpace(metodo) ||
                   metodo.Trim().Equals("Efectivo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank method is not a real collection, and neither are the three method names excluded
        /// below; any other name, including unknown ones, counts as money actually received.
        /// </summary>
        private static bool EsCobroReal(string? metodo)
        {
            return !string.IsNullOrWhiteSpace(metodo) &&
                   !metodo.Trim().Equals("Cuenta Corriente", StringComparison.OrdinalIgnoreCase) &&
                   !metodo.Trim().Equals("Saldo a Favor", StringComparison.OrdinalIgnoreCase) &&
                   !metodo.Trim().Equals("Desconocido", StringComparison.OrdinalIgnoreCase);
        }

        private static decimal RoundCaja(decimal value)
        {
            // Away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where the default
            // banker's rounding would give 2.34 and -2.34.
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        private void AddUtcDateTimeParameter(DynamicParameters parameters, string name, DateTime value)
        {
            // MySQL gets a typed DateTime, while SQLite gets round-trip "o" text with fractional
            // seconds, which is not the second-precision text AddCajaSesionRangeParameter
            // produces.
            var normalized = DateTimeUtcHandler.NormalizeDateTime(value);
            if (_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                parameters.Add(name, normalized, DbType.DateTime);
                return;
            }

            parameters.Add(name, normalized.ToString("o", CultureInfo.InvariantCulture), DbType.String);
        }

        private void AddCajaSesionRangeParameter(DynamicParameters parameters, string name, DateTime value)
        {
            // The input is taken as Argentina local time and converted to UTC before binding,
            // unlike AddUtcDateTimeParameter, which only normalizes the value.
            var normalized = ArgentinaTimeHelper.FromArgentinaLocalToUtc(value);
            if (_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                parameters.Add(name, normalized, DbType.DateTime);
                return;
            }

            // Second-precision text for SQLite; as strings this format and the "o" format do not
            // compare equal, so the helper must match how the compared column is written.
            parameters.Add(name, normalized.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), DbType.String);
        }
    
        /// <summary>
        /// Crea el esquema base (tablas que ningún paso posterior crea) y aplica los parches
        /// posteriores. Corre una sola vez por base física y proceso: la clave de setup agrupa a
        /// todos los helpers que apuntan al mismo archivo o servidor. Cada sentencia usa
        /// IF NOT EXISTS y cada parche queda registrado, así que repetirla no cambia nada.
        /// </summary>
        public async Task EnsureDatabaseSetupAsync(CancellationToken cancellationToken = default)
        {
            // The key groups every helper pointing at the same file or server, so a second
            // instance for the same database skips setup entirely.
            string cacheKey = GetSetupCacheKey();
            // Lock-free fast path; the check is repeated under the lock below because another
            // caller may finish setup in between.
            if (_setupCompletedByKey.ContainsKey(cacheKey))
            {
                return;
            }

            // GetOrAdd returns the one stored semaphore to every caller of a key, so only one
            // setup runs per key at a time.
            SemaphoreSlim setupLock = _setupLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
            await setupLock.WaitAsync(cancellationToken);
            try
            {
                // Otro llamador pudo completar el setup mientras éste esperaba.
                if (_setupCompletedByKey.ContainsKey(cacheKey))
                {
                    return;
                }

                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // The connection is disposed when the try block ends, on success and on failure
                // alike.
                await using var connection = CreateConnection();
                await OpenConnectionAsync(connection, cancellationToken);
                // The dialect comes from the connection type here, not from _engine, so the DDL
                // matches the connection actually opened.
                bool isMySql = connection is MySqlConnection;

                // SchemaPatches is created first in the list because the patch steps record their
                // names in it.
                foreach (string sql in BuildCoreSchemaSql(isMySql))
                {
                    await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
                }

                // These two steps do not receive the connection, so they open their own; the
                // remaining Ensure steps reuse the setup connection.
                await EnsureUsuariosTableAsync(cancellationToken);
                await EnsureCodigosRecuperacionTableAsync(cancellationToken);
                await EnsureAjustesNegocioTableAsync(connection, isMySql, cancellationToken);
                await EnsureBusinessRegionalProfileSchemaAsync(connection, isMySql, cancellationToken);
                await EnsureAfipPendientesStructureAsync(connection, isMySql, cancellationToken);
                await EnsureGridLayoutsTableAsync(connection, isMySql, cancellationToken);
                await EnsureNotaPdfSnapshotsTableAsync(connection, isMySql, cancellationToken);
                await EnsureNotaItemsTableAsync(connection, isMySql, cancellationToken);
                // Bases SQLite antiguas: cantidades a REAL antes de que los parches completen columnas.
                await DatabaseMigrator.EnsureDecimalColumnsAsync(connection);
                await ApplyPostSetupPatchesAsync(connection, cancellationToken);
                // MySQL: importes y métodos de pago ensanchados una vez, con todas las columnas ya creadas.
                await DatabaseMigrator.EnsureMySqlMoneyColumnsWideAsync(connection);
                await DatabaseMigrator.EnsureMySqlMetodoPagoColumnsWideAsync(connection);

                // Marked only after every step succeeded; an exception skips this line and leaves
                // the key unmarked, so the next call reruns the whole idempotent sequence.
                _setupCompletedByKey[cacheKey] = true;
                AppLog.Info(
                    "DatabaseHelper",
                    "EnsureDatabaseSetup",
                    "Esquema de base de datos verificado.",
                    "OK",
                    duracionMs: stopwatch.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["Motor"] = _engine,
                        ["Destino"] = GetDatabaseTargetLabel()
                    });
            }
            finally
            {
                // Released in finally so a failed or cancelled setup does not leave later callers
                // waiting forever on the semaphore.
                setupLock.Release();
            }
        }

        /// <summary>
        /// Sentencias CREATE TABLE IF NOT EXISTS de las tablas base, en orden de dependencia. Las
        /// columnas agregadas después por los parches también se declaran aquí, para que una base
        /// nueva nazca completa; los parches sólo agregan lo que falta.
        /// </summary>
        internal static IReadOnlyList<string> BuildCoreSchemaSql(bool isMySql)
        {
            // Each variable maps one logical column type to both dialects; the tables below use
            // them so one template serves MySQL and SQLite.
            string id = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
            string bigId = isMySql ? "BIGINT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
            string text = isMySql ? "VARCHAR(255)" : "TEXT";
            // VARCHAR(191) for indexed or key text in MySQL: 191 characters at up to 4 bytes each
            // in utf8mb4 is 764 bytes, within the 767-byte index limit of older InnoDB row
            // formats.
            string key = isMySql ? "VARCHAR(191)" : "TEXT";
            string longText = "TEXT";
            string date = isMySql ? "DATETIME" : "TEXT";
            // MySQL money columns are DECIMAL(31,2) and SQLite's are DECIMAL(18,2); SQLite gives a
            // DECIMAL declaration numeric affinity and does not enforce the precision.
            string money = isMySql ? "DECIMAL(31,2)" : "DECIMAL(18,2)";
            // Quantities are DECIMAL(18,3) in MySQL and REAL in SQLite, which is why readers cast
            // Cantidad AS REAL on SQLite before mapping to decimal.
            string qty = isMySql ? "DECIMAL(18,3)" : "REAL";
            string boolean = isMySql ? "TINYINT" : "INTEGER";
            string bigInt = isMySql ? "BIGINT" : "INTEGER";
            // CURRENT_TIMESTAMP is a valid column default in both engines, so the date defaults
            // need no per-dialect text.
            string now = "CURRENT_TIMESTAMP";
            string options = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

            // Order of dependency: Ventas comes before VentaItems, whose foreign key references
            // it, and the sale items are deleted with their sale through ON DELETE CASCADE.
            return new[]
            {
                $@"CREATE TABLE IF NOT EXISTS SchemaPatches (
                    Nombre {key} NOT NULL PRIMARY KEY,
                    FechaAplicacion {date} NOT NULL DEFAULT {now}
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS Proveedores (
                    Id {id},
                    Nombre {text} NOT NULL,
                    Contacto {text} NULL,
                    Direccion {text} NULL,
                    Observaciones {longText} NULL,
                    SucursalId INT NOT NULL DEFAULT 1,
                    NumeroSucursal {bigInt} NULL
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS Productos (
                    Id {id},
                    Articulo {text} NOT NULL,
                    Marca {text} NULL,
                    CodigoBarra {text} NULL,
                    Categoria {text} NULL,
                    Dato {text} NULL,
                    UnidadMedida {text} NULL,
                    Talle {text} NULL,
                    Color {text} NULL,
                    VarianteAtributo1Nombre {text} NULL,
                    VarianteAtributo2Nombre {text} NULL,
                    ImagenPath {text} NULL,
                    ImagenUrl {text} NULL,
                    ImagenKey {text} NULL,
                    Cantidad {qty} NOT NULL DEFAULT 0,
                    StockMinimo DECIMAL(18,3) NULL,
                    IvaGestionPorcentaje DECIMAL(5,2) NULL,
                    VentaPorPeso {boolean} NOT NULL DEFAULT 0,
                    ToleranciaPeso {qty} NULL,
                    AlicuotaIva DECIMAL(5,2) NOT NULL DEFAULT 21.0,
                    Precio {money} NOT NULL DEFAULT 0,
                    PrecioUnitario {money} NOT NULL DEFAULT 0,
                    PrecioVenta {money} NOT NULL DEFAULT 0,
                    PrecioVenta2 {money} NOT NULL DEFAULT 0,
                    PrecioVenta3 {money} NOT NULL DEFAULT 0,
                    PrecioVenta4 {money} NOT NULL DEFAULT 0,
                    PrecioVenta5 {money} NOT NULL DEFAULT 0,
                    FechaRegistro {date} NULL DEFAULT {now},
                    ProveedorPredeterminadoID INT NULL,
                    PadreID INT NULL,
                    SucursalId INT NOT NULL DEFAULT 1,
                    NumeroSucursal {bigInt} NULL
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS Clientes (
                    Id {id},
                    TipoDoc {text} NULL,
                    NroDoc {text} NULL,
                    RazonSocial {text} NOT NULL DEFAULT '',
                    Nombre {text} NOT NULL DEFAULT '',
                    CondicionIVA {text} NULL,
                    Domicilio {text} NULL,
                    Observaciones {longText} NULL,
                    Email {text} NULL,
                    LimiteCredito {money} NULL,
                    SucursalId INT NOT NULL DEFAULT 1,
                    NumeroSucursal {bigInt} NULL,
                    OfflineSyncId VARCHAR(64) NULL,
                    UpdatedAtUtc {date} NULL
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS ListasPrecios (
                    Id INT NOT NULL PRIMARY KEY,
                    Nombre {text} NOT NULL,
                    Porcentaje {money} NOT NULL DEFAULT 0,
                    BaseListId INT NULL,
                    Activa {boolean} NOT NULL DEFAULT 1,
                    Orden INT NOT NULL DEFAULT 0,
                    FechaMod {date} NULL
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS Ventas (
                    Id {id},
                    Fecha {date} NULL,
                    FechaHora {date} NOT NULL DEFAULT {now},
                    MetodoPago {text} NULL,
                    AdministradoraTarjeta {text} NULL,
                    CantidadPagos INT NULL,
                    Descuento {money} NOT NULL DEFAULT 0,
                    DescuentoMonto {money} NULL,
                    DescuentoPorcentaje {money} NULL,
                    DescuentoNivel {text} NULL,
                    DescuentoNivelId INT NULL,
                    Subtotal {money} NULL,
                    Total {money} NOT NULL DEFAULT 0,
                    TotalBruto {money} NULL,
                    TotalFinal {money} NOT NULL DEFAULT 0,
                    TotalNetoGravado {money} NULL,
                    TotalIva {money} NULL,
                    TotalExento {money} NULL,
                    IvaMonto {money} NULL,
                    IvaTasa {money} NULL,
                    NumeroInterno {key} NULL,
                    NumeroTicket {text} NULL,
                    FormatoTicket {text} NULL,
                    TipoComprobante {text} NULL,
                    TipoComprobanteInterno {text} NULL,
                    TipoComprobanteAfip INT NULL,
                    PuntoVentaAfip INT NULL,
                    PuntoVentaId INT NULL,
                    NumeroComprobanteAfip {bigInt} NULL,
                    Cae {bigInt} NULL,
                    CaeVencimiento {text} NULL,
                    TipoDocReceptor INT NULL,
                    NroDocReceptor {bigInt} NULL,
                    RazonSocialReceptor {text} NULL,
                    CondicionIva {text} NULL,
                    CondicionIvaReceptor {text} NULL,
                    DomicilioReceptor {text} NULL,
                    ListaPrecioId INT NOT NULL DEFAULT 1,
                    MonedaId {key} NOT NULL DEFAULT 'PES',
                    MonedaCotizacion {money} NOT NULL DEFAULT 1,
                    MontoPagado {money} NOT NULL DEFAULT 0,
                    Vuelto {money} NOT NULL DEFAULT 0,
                    SaldoFavor {money} NOT NULL DEFAULT 0,
                    EnOferta {boolean} NOT NULL DEFAULT 0,
                    Anulada {boolean} NOT NULL DEFAULT 0,
                    EsPresupuesto {boolean} NOT NULL DEFAULT 0,
                    TieneNotasAsociadas INT NOT NULL DEFAULT 0,
                    UltimaNotaAfipId {bigInt} NULL,
                    Observaciones {longText} NULL,
                    ClienteId INT NULL,
                    VendedorId INT NULL,
                    UsuarioId INT NULL,
                    UsuarioNombre {text} NULL,
                    CajaSesionId {bigInt} NULL,
                    RemitoOrigenId {bigInt} NULL,
                    EmisorRazonSocial {text} NULL,
                    EmisorDomicilio {text} NULL,
                    EmisorCondicionIva {text} NULL,
                    EmisorBusinessName {text} NULL,
                    EmisorBusinessAddress {text} NULL,
                    EmisorIngresosBrutos {text} NULL,
                    EmisorProvincia {text} NULL,
                    EmisorCuit VARCHAR(32) NULL,
                    EmisorInicioActividades VARCHAR(32) NULL,
                    SucursalId INT NOT NULL DEFAULT 1,
                    NumeroSucursal {bigInt} NULL,
                    OfflineSyncId VARCHAR(64) NULL,
                    UpdatedAtUtc {date} NULL
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS VentaItems (
                    Id {id},
                    VentaId INT NOT NULL,
                    ProductoId INT NULL,
                    Articulo {text} NULL,
                    CodigoBarra {text} NULL,
                    Cantidad {qty} NOT NULL,
                    Importe {money} NOT NULL,
                    ListaPrecioId INT NOT NULL DEFAULT 1,
                    PrecioUnitarioVenta DECIMAL(18,6) NULL,
                    CostoUnitarioAlVender {money} NOT NULL DEFAULT 0,
                    AlicuotaIvaAplicada {money} NOT NULL DEFAULT 0,
                    MontoIvaItem {money} NOT NULL DEFAULT 0,
                    IvaGestionPorcentaje DECIMAL(5,2) NULL,
                    VentaPorPeso {boolean} NOT NULL DEFAULT 0,
                    UnidadMedida {text} NULL,
                    Talle {text} NULL,
                    Color {text} NULL,
                    VarianteAtributo1Nombre {text} NULL,
                    VarianteAtributo2Nombre {text} NULL,
                    SucursalId INT NOT NULL DEFAULT 1,
                    FOREIGN KEY (VentaId) REFERENCES Ventas(Id) ON DELETE CASCADE
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS MovimientosCuentaCorriente (
                    Id {bigId},
                    ClienteId INT NOT NULL,
                    Fecha {date} NOT NULL DEFAULT {now},
                    CreatedUtc {date} NULL,
                    TipoMovimiento INT NOT NULL,
                    Importe {money} NOT NULL DEFAULT 0,
                    ReferenciaId {bigInt} NULL,
                    Descripcion {text} NULL,
                    SaldoHistorico {money} NOT NULL DEFAULT 0,
                    IdempotencyKey {key} NULL,
                    MonedaId {key} NULL,
                    ImporteOriginal {money} NULL,
                    Cotizacion {money} NULL,
                    MetodoPago {text} NULL,
                    SucursalId INT NOT NULL DEFAULT 1
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS NotasAfip (
                    Id {id},
                    VentaId {bigInt} NULL,
                    CajaSesionId {bigInt} NULL,
                    FacturaOrigenId {bigInt} NULL,
                    FacturaOrigenNumero {text} NULL,
                    TipoNota {text} NOT NULL,
                    Letra {text} NULL,
                    TipoCbte INT NOT NULL DEFAULT 0,
                    PuntoVenta INT NOT NULL DEFAULT 0,
                    NumeroComprobante {bigInt} NULL,
                    NumeroInterno {key} NULL,
                    Cae {bigInt} NULL,
                    VencimientoCae {text} NULL,
                    FechaEmision {date} NULL,
                    Motivo {longText} NULL,
                    Observaciones {longText} NULL,
                    Total {money} NOT NULL DEFAULT 0,
                    PdfPath {text} NULL,
                    DocTipoReceptor INT NULL,
                    DocNroReceptor {bigInt} NULL,
                    NombreReceptor {text} NULL,
                    CondicionIvaReceptor INT NULL,
                    DomicilioReceptor {text} NULL,
                    EsFiscal {boolean} NOT NULL DEFAULT 0,
                    MonedaId {key} NOT NULL DEFAULT 'PES',
                    MonedaCotizacion {money} NOT NULL DEFAULT 1,
                    MetodoPago {text} NULL,
                    ModalidadCredito VARCHAR(64) NULL,
                    CreadaPorUsuario {text} NULL,
                    CreatedUtc {date} NULL,
                    UpdatedUtc {date} NULL,
                    Estado {key} NOT NULL DEFAULT 'emitida',
                    SaldoAFavorEnVentaId {bigInt} NULL,
                    SucursalId INT NOT NULL DEFAULT 1,
                    NumeroSucursal {bigInt} NULL
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS NotaComprobantesAsociados (
                    Id {bigId},
                    NotaId {bigInt} NOT NULL,
                    TipoCbte INT NOT NULL,
                    PuntoVenta INT NOT NULL,
                    NumeroComprobante {bigInt} NOT NULL,
                    CuitContraparte {bigInt} NULL,
                    FechaComprobante {text} NULL,
                    MonedaId {key} NULL,
                    Importe {money} NULL
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS FacturasAfip (
                    Id {bigId},
                    VentaId INT NULL,
                    TipoCbte INT NOT NULL,
                    PtoVta INT NOT NULL,
                    NroCbte {bigInt} NOT NULL,
                    Concepto INT NULL,
                    DocTipoReceptor INT NULL,
                    DocNroReceptor {bigInt} NULL,
                    NombreReceptor {text} NULL,
                    DomicilioReceptor {text} NULL,
                    CondicionIVAReceptor INT NULL,
                    FechaEmisionCbte {text} NULL,
                    TotalNeto {money} NULL,
                    TotalIVA {money} NULL,
                    TotalCbte {money} NULL,
                    MonedaId {key} NULL,
                    MonedaCotizacion {money} NULL,
                    Cae {bigInt} NULL,
                    VtoCae {text} NULL,
                    Resultado {text} NULL,
                    Observaciones {longText} NULL,
                    PdfPath {text} NULL
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS TicketSequence (
                    Id {bigId}
                ){options};",
                $@"CREATE TABLE IF NOT EXISTS DispositivosVersion (
                    DeviceName {key} NOT NULL PRIMARY KEY,
                    Version {text} NULL,
                    LastSeen {date} NULL,
                    SucursalId INT NULL
                ){options};"
            };
        }

        /// <summary>
        /// Registra un parche aplicado. En MySQL un registro repetido se ignora; en SQLite
        /// INSERT OR IGNORE cumple lo mismo, así que marcar dos veces no falla.
        /// </summary>
        private static Task MarkSchemaPatchAsync(DbConnection connection, string patchName, CancellationToken cancellationToken)
        {
            // INSERT IGNORE and INSERT OR IGNORE skip a row whose Nombre already exists as the
            // primary key, so recording the same patch twice leaves one row and throws no
            // duplicate-key error.
            string sql = connection is MySqlConnection
                ? "INSERT IGNORE INTO SchemaPatches (Nombre) VALUES (@Nombre);"
                : "INSERT OR IGNORE INTO SchemaPatches (Nombre) VALUES (@Nombre);";
            return connection.ExecuteAsync(new CommandDefinition(sql, new { Nombre = patchName }, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Crea las tablas de remitos y sus ítems si faltan.
        /// </summary>
        private async Task EnsureRemitosSchemaAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            // Same type mapping as BuildCoreSchemaSql, so remito columns line up with the
            // equivalent columns of Ventas on each engine.
            bool isMySql = connection is MySqlConnection;
            string bigId = isMySql ? "BIGINT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
            string text = isMySql ? "VARCHAR(255)" : "TEXT";
            string key = isMySql ? "VARCHAR(191)" : "TEXT";
            string date = isMySql ? "DATETIME" : "TEXT";
            string money = isMySql ? "DECIMAL(31,2)" : "DECIMAL(18,2)";
            string qty = isMySql ? "DECIMAL(18,3)" : "REAL";
            string boolean = isMySql ? "TINYINT" : "INTEGER";
            string bigInt = isMySql ? "BIGINT" : "INTEGER";
            string options = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

            // NumeroInterno is NOT NULL here, unlike in Ventas, so every remito must be written
            // with an internal number.
            await connection.ExecuteAsync(new CommandDefinition($@"CREATE TABLE IF NOT EXISTS Remitos (
                    Id {bigId},
                    SucursalId INT NOT NULL DEFAULT 1,
                    NumeroSucursal {bigInt} NULL,
                    NumeroInterno {key} NOT NULL,
                    NumeroInternoOriginal {key} NULL,
                    FechaHora {date} NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    Origen INT NOT NULL DEFAULT 1,
                    Estado INT NOT NULL DEFAULT 1,
                    ImpactaStock {boolean} NOT NULL DEFAULT 0,
                    VentaOrigenId {bigInt} NULL,
                    MostrarPrecios {boolean} NOT NULL DEFAULT 1,
                    MonedaId {key} NOT NULL DEFAULT 'PES',
                    MonedaCotizacion {money} NOT NULL DEFAULT 1,
                    Subtotal {money} NOT NULL DEFAULT 0,
                    Descuento {money} NOT NULL DEFAULT 0,
                    Recargo {money} NOT NULL DEFAULT 0,
                    TotalFinal {money} NOT NULL DEFAULT 0,
                    ListaPrecioId INT NOT NULL DEFAULT 1,
                    ClienteId INT NULL,
                    TipoDocReceptor INT NULL,
                    NroDocReceptor {text} NULL,
                    CondicionIvaReceptor {text} NULL,
                    RazonSocialReceptor {text} NULL,
                    DomicilioEntrega {text} NULL,
                    ReceptorNombre {text} NULL,
                    ReceptorDocumento {text} NULL,
                    Transportista {text} NULL,
                    Vehiculo {text} NULL,
                    Patente {text} NULL,
                    CantidadBultos INT NULL,
                    OrdenCompra {text} NULL,
                    FechaEntrega {date} NULL,
                    Observaciones TEXT NULL,
                    Leyenda TEXT NULL,
                    EmisorRazonSocial {text} NULL,
                    EmisorDomicilio {text} NULL,
                    EmisorCondicionIva {text} NULL,
                    EmisorBusinessName {text} NULL,
                    EmisorBusinessAddress {text} NULL,
                    EmisorIngresosBrutos {text} NULL,
                    EmisorProvincia {text} NULL,
                    EmisorCuit VARCHAR(32) NULL,
                    EmisorInicioActividades VARCHAR(32) NULL,
                    VendedorId INT NULL,
                    ConvertidoEn {date} NULL,
                    AnuladoEn {date} NULL,
                    AnuladoPorUsuarioId INT NULL,
                    MotivoAnulacion TEXT NULL,
                    OfflineSyncId VARCHAR(64) NULL,
                    UpdatedAtUtc {date} NULL
                ){options};", cancellationToken: cancellationToken));

            // Items are removed with their remito through ON DELETE CASCADE on RemitoId.
            await connection.ExecuteAsync(new CommandDefinition($@"CREATE TABLE IF NOT EXISTS RemitoItems (
                    Id {bigId},
                    RemitoId {bigInt} NOT NULL,
                    SucursalId INT NOT NULL DEFAULT 1,
                    ProductoId INT NULL,
                    VentaItemOrigenId {bigInt} NULL,
                    Articulo {text} NOT NULL,
                    Marca {text} NULL,
                    Categoria {text} NULL,
                    CodigoBarra {text} NULL,
                    ListaPrecioId INT NOT NULL DEFAULT 1,
                    Cantidad {qty} NOT NULL DEFAULT 0,
                    PrecioUnitario {money} NOT NULL DEFAULT 0,
                    Importe {money} NOT NULL DEFAULT 0,
                    VentaPorPeso {boolean} NOT NULL DEFAULT 0,
                    UnidadMedida {text} NULL,
                    Talle {text} NULL,
                    Color {text} NULL,
                    VarianteAtributo1Nombre {text} NULL,
                    VarianteAtributo2Nombre {text} NULL,
                    AlicuotaIvaAplicada {money} NOT NULL DEFAULT 0,
                    MontoIvaItem {money} NOT NULL DEFAULT 0,
                    CostoUnitario {money} NOT NULL DEFAULT 0,
                    FOREIGN KEY (RemitoId) REFERENCES Remitos(Id) ON DELETE CASCADE
                ){options};", cancellationToken: cancellationToken));

            // Index on the foreign-key column, for reads of all items of one remito, plus one on
            // VentaOrigenId, which links a remito to the sale it came from.
            await CreateIndexSafeAsync(connection, isMySql, "idx_RemitoItems_RemitoId", "RemitoItems", "RemitoId", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_Remitos_VentaOrigenId", "Remitos", "VentaOrigenId", false, cancellationToken);
        }

        /// <summary>
        /// Columnas de AfipPendientes leídas de PRAGMA table_info o INFORMATION_SCHEMA.
        /// </summary>
        private static bool HasColumn(string name, ref List<(string Name, string Type)> columns)
        {
            // Linear, case-insensitive scan; the list is passed by ref but only read.
            foreach (var column in columns)
            {
                if (string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string? GetColumnType(string name, ref List<(string Name, string Type)> columns)
        {
            // Returns the type of the first name match ignoring case, or null when the column is
            // absent, so callers can tell a missing column from one of another type.
            foreach (var column in columns)
            {
                if (string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase))
                    return column.Type;
            }
            return null;
        }

        /// <summary>
        /// Avisa que la base principal está dañada y reinicia la aplicación para que el arranque
        /// ejecute la recuperación.
        /// </summary>
        private static void MostrarMensajeCorrupcionYReiniciar()
        {
            // The error text comes from SqliteCorruptionHelper, and the message is shown before
            // the restart request.
            CustomMessageBox.Show(
                SqliteCorruptionHelper.BuildRuntimeError(),
                "Base de datos",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);

            // El reinicio de App espera a que este proceso termine (la instancia única) y arranca en modo recuperación.
            App.RestartForDatabaseRecovery("BaseSQLiteDañada.Uso");
        }
    
        /// <summary>
        /// Abre una conexión, ejecuta la acción y reintenta las fallas transitorias de MySQL. Una
        /// lectura (readOnly) se reintenta siempre; una escritura sólo si falló antes de empezar o
        /// si canRetryAfterStart lo permite, y nunca más veces que deadlockRetriesRemaining cuando
        /// el llamador comparte el presupuesto con sus propios reintentos. El límite de
        /// operaciones concurrentes de MySQL se respeta durante toda la acción.
        /// </summary>
        private async Task<T> ExecuteWithRetryAsync<T>(
            Func<DbConnection, Task<T>> action,
            CancellationToken cancellationToken,
            int? commandTimeoutSeconds,
            string operationName = "",
            bool readOnly = false,
            int? deadlockRetriesRemaining = null,
            Func<bool>? canRetryAfterStart = null)
        {
            // The offline check runs before waiting on the limiter, so a known-offline state fails
            // fast without taking a slot.
            ThrowIfMonitorReportsOffline(operationName);

            // The caller's remaining budget can only shrink the retry count: if _maxRetries were 3
            // and deadlockRetriesRemaining 1, maxRetries is 1 and the action runs at most twice; a
            // negative budget becomes 0, one attempt only.
            int maxRetries = deadlockRetriesRemaining.HasValue
                ? Math.Min(_maxRetries, Math.Max(0, deadlockRetriesRemaining.Value))
                : _maxRetries;
            // The limiter is held for every attempt and retry delay of this call and released in
            // the finally block, so retries do not give up their slot to other operations.
            var limiter = _connectionLimiter;
            if (limiter != null)
            {
                await limiter.WaitAsync(cancellationToken);
            }

            try
            {
                // No exit condition: each pass returns a result, retries after a delay, or
                // rethrows.
                for (int attempt = 0; ; attempt++)
                {
                    // started becomes true only after the connection opens; a write that failed
                    // while opening never reached the server, so it may be retried even without
                    // readOnly.
                    bool started = false;
                    try
                    {
                        // A fresh connection per attempt, disposed at the end of each try, so a
                        // retry never reuses a connection that just failed.
                        await using var connection = CreateConnection(commandTimeoutSeconds);
                        await OpenConnectionAsync(connection, cancellationToken);
                        started = true;
                        T result = await action(connection);
                        Interlocked.Increment(ref _successfulQueries);
                        return result;
                    }
                    catch (MySqlException ex) when (IsMySqlHostBlockedError(ex))
                    {
                        Interlocked.Increment(ref _failedQueries);
                        HandleMySqlHostBlockedError(ex, "DatabaseHelper.HostBloqueado." + operationName, showUserMessage: true);
                        throw;
                    }
                    catch (MySqlException ex) when (attempt < maxRetries
                        && IsTransientMySqlError(ex)
                        && (!started || readOnly || canRetryAfterStart?.Invoke() == true))
                    {
                        // Some transient errors clear every MySQL pool so the next attempt does
                        // not take a stale pooled connection.
                        if (ShouldResetMySqlPools(ex))
                        {
                            MySqlConnection.ClearAllPools();
                        }

                        AppLog.Advertencia("DatabaseHelper", "Reintento",
                            "Falla transitoria de MySQL; la operación se reintenta.",
                            "REINTENTO",
                            extra: new Dictionary<string, string>
                            {
                                ["Operacion"] = operationName,
                                ["Intento"] = (attempt + 1).ToString(CultureInfo.InvariantCulture),
                                ["ErrorNumber"] = ex.Number.ToString(CultureInfo.InvariantCulture)
                            });
                        // The delay grows linearly: if _retryDelay were 2000 ms, attempts 0, 1 and
                        // 2 would wait 500, 1000 and 1500 ms; the wait observes cancellation.
                        await Task.Delay(TimeSpan.FromMilliseconds(_retryDelay.TotalMilliseconds * (attempt + 1) / 4), cancellationToken);
                    }
                    catch (DbException ex) when (IsSqliteException(ex) && SqliteCorruptionHelper.RequiresDatabaseStop(ex))
                    {
                        Interlocked.Increment(ref _failedQueries);
                        HandleSqliteCorruption(ex, operationName);
                        throw;
                    }
                    catch (Exception)
                    {
                        Interlocked.Increment(ref _failedQueries);
                        throw;
                    }
                }
            }
            finally
            {
                // Releases the slot taken before the loop; the null check matches the conditional
                // wait.
                limiter?.Release();
            }
        }

        /// <summary>
        /// Covers both SQLite providers, since System.Data.SQLite and Microsoft.Data.Sqlite throw
        /// different exception types.
        /// </summary>
        private static bool IsSqliteException(DbException ex) =>
            ex is System.Data.SQLite.SQLiteException || ex is Microsoft.Data.Sqlite.SqliteException;
    
        /// <summary>
        /// MySQL error 1061 is "Duplicate key name", raised when an index with the same name
        /// already exists.
        /// </summary>
        private const int MySqlDuplicateIndexErrorNumber = 1061;
        private const int CommandTimeoutSeconds = 30;

        /// <summary>Número de error de MySQL de la excepción o de alguna interna; 0 si no hay.</summary>
        private static int GetMySqlErrorNumber(Exception ex)
        {
            // Walks the InnerException chain, so a MySqlException wrapped in another exception
            // still yields its number; the first MySqlException found wins.
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                if (current is MySqlException mySqlException)
                {
                    return mySqlException.Number;
                }
            }
            return 0;
        }

        /// <summary>
        /// Lee las filas con Dapper. Si SQLite devuelve una columna como texto que Dapper no puede
        /// convertir al tipo del modelo, vuelve a leer las filas sin tipo y copia cada valor
        /// convertido con la cultura invariante a la propiedad del mismo nombre.
        /// </summary>
        private static async Task<List<T>> QueryToListWithTextReaderFallbackAsync<T>(DbConnection connection, CommandDefinition command)
        {
            // The fallback runs only for SQLite connections, only on conversion-type exceptions,
            // and only for classes with a public parameterless constructor; any other failure
            // propagates. It executes the command a second time.
            try
            {
                return (await connection.QueryAsync<T>(command)).AsList();
            }
            catch (Exception ex) when (IsSqliteConnection(connection)
                && ex is DataException or InvalidCastException or FormatException
                && typeof(T).IsClass && typeof(T) != typeof(string) && typeof(T).GetConstructor(Type.EmptyTypes) != null)
            {
                // Dapper's untyped rows implement IDictionary<string, object>, which gives each
                // column name with its value.
                var filas = await connection.QueryAsync(command);
                // Writable properties are matched to column names ignoring case; columns without a
                // match are ignored.
                var propiedades = typeof(T).GetProperties()
                    .Where(p => p.CanWrite)
                    .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
                var resultado = new List<T>();
                foreach (IDictionary<string, object?> fila in filas)
                {
                    var item = Activator.CreateInstance<T>();
                    foreach (var (columna, valor) in fila)
                    {
                        // Null values are skipped, so the property keeps the value the
                        // parameterless constructor gave it.
                        if (valor is null || !propiedades.TryGetValue(columna, out var propiedad))
                            continue;
                        var destino = Nullable.GetUnderlyingType(propiedad.PropertyType) ?? propiedad.PropertyType;
                        // Enums take an integer through Convert.ToInt64, so "2" becomes value 2;
                        // DateTime text is parsed with the invariant culture; other types use
                        // Convert.ChangeType, so "12.50" becomes 12.50m for a decimal property.
                        object convertido = destino.IsEnum
                            ? Enum.ToObject(destino, Convert.ToInt64(valor, CultureInfo.InvariantCulture))
                            : destino == typeof(DateTime) && valor is string texto
                                ? DateTime.Parse(texto, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces)
                                : Convert.ChangeType(valor, destino, CultureInfo.InvariantCulture);
                        propiedad.SetValue(item, convertido);
                    }
                    resultado.Add(item);
                }
                return resultado;
            }
        }

        /// <summary>
        /// Lleva una columna monetaria a DECIMAL en MySQL cuando quedó con otro tipo. Una tabla o
        /// columna inexistente se ignora; SQLite guarda los decimales con afinidad numérica y no
        /// necesita cambio.
        /// </summary>
        private static async Task EnsureDecimalColumnAsync(DbConnection connection, bool isMySql, string table, string column, CancellationToken cancellationToken)
        {
            // Only a MySqlConnection on the MySQL path is changed; any other combination returns
            // without a query.
            if (!isMySql || connection is not MySqlConnection mySql)
            {
                return;
            }

            var dataType = await mySql.ExecuteScalarAsync<string?>(new CommandDefinition(
                @"SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS
                  WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @Table AND COLUMN_NAME = @Column;",
                new { Table = table, Column = column },
                cancellationToken: cancellationToken));
            // A null DATA_TYPE means the table or column does not exist, and "decimal" means
            // nothing to change.
            if (dataType is null || dataType.Equals("decimal", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Table and column names go in as text because identifiers cannot be bound as
            // parameters; the modified column becomes NOT NULL DEFAULT 0 whatever its previous
            // definition.
            await mySql.ExecuteAsync(new CommandDefinition(
                $"ALTER TABLE {table} MODIFY COLUMN {column} DECIMAL(31,2) NOT NULL DEFAULT 0;",
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Índices de los identificadores del comprobante de un cobro Point, que se buscan al
        /// conciliar un cobro con su venta.
        /// </summary>
        private async Task EnsurePointReceiptIdentifierIndexesAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            // PaymentNumber is indexed as is, while PaymentId uses a 191-character prefix on MySQL
            // so the index key stays within the utf8mb4 length limit.
            await CreateIndexSafeAsync(connection, isMySql, "idx_PointCobros_PaymentNumber", "PointCobros", "PaymentNumber", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_PointCobros_PaymentId", "PointCobros", isMySql ? "PaymentId(191)" : "PaymentId", false, cancellationToken);
        }

        /// <summary>Los datos maestros se numeran por sucursal cuando los datos operativos se separan por sucursal.</summary>
        private static bool ShouldMasterDataUseSucursalNumbers(DbConnection connection) =>
            ShouldScopeOperationalDataBySucursal();

        /// <summary>
        /// Próximo número por sucursal de una tabla de datos maestros, tomado del correlativo de la
        /// sucursal de escritura dentro de la transacción del alta.
        /// </summary>
        private async Task<int> GetNextSucursalNumberAsync(DbConnection connection, DbTransaction transaction, string table, string sucursalColumn)
        {
            // Runs on the caller's transaction with CancellationToken.None, so the sequence step
            // is not cut off halfway by a cancelled token.
            long numero = await GetNextNumeroSucursalAsync(
                connection,
                connection is MySqlConnection,
                table,
                GetMasterDataWriteSucursalId(),
                transaction,
                CancellationToken.None);
            // checked makes a number above int.MaxValue throw OverflowException instead of
            // wrapping to a negative id.
            return checked((int)numero);
        }

        /// <summary>
        /// Log only: the connection is used just for the engine label and the transaction parameter
        /// is not used.
        /// </summary>
        private static void AppendMasterDataSucursalNumberDiagnostics(
            DbConnection connection,
            DbTransaction transaction,
            string entidad,
            int requestedSucursalId,
            int sucursalId,
            int numeroSucursal,
            string detalle)
        {
            AppLog.Info(
                "DatabaseHelper",
                "NumeroSucursalMaestro",
                $"{entidad}: número por sucursal asignado.",
                "OK",
                entidad: entidad,
                extra: new Dictionary<string, string>
                {
                    ["Motor"] = connection is MySqlConnection ? "MySql" : "SQLite",
                    ["SucursalSolicitada"] = requestedSucursalId.ToString(CultureInfo.InvariantCulture),
                    ["Sucursal"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                    ["NumeroSucursal"] = numeroSucursal.ToString(CultureInfo.InvariantCulture),
                    ["Detalle"] = detalle
                });
        }

        /// <summary>Una nota fiscal con tipo de comprobante puede consultarse contra AFIP como factura.</summary>
        private static bool PuedeConsultarComoFacturaFiscal(NotaCajaRaw fila) =>
            fila.EsFiscalFlag != 0 && fila.TipoCbte > 0;

        /// <summary>
        /// Nota de crédito que devuelve mercadería o dinero: no queda como saldo a favor ni va a la
        /// cuenta corriente del cliente.
        /// </summary>
        private static bool EsNotaDevolucionStock(NotaCajaRaw fila) =>
            string.Equals(fila.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase)
            && !fila.SaldoAFavorEnVentaId.HasValue
            && !string.Equals(fila.ModalidadCredito, "SaldoAFavor", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(fila.ModalidadCredito, "CuentaCorriente", StringComparison.OrdinalIgnoreCase);

        /// <summary>Nota de crédito no fiscal que deja su importe como saldo a favor del cliente.</summary>
        private static bool EsNotaCreditoInformalPorSaldo(NotaCajaRaw fila) =>
            fila.EsFiscalFlag == 0
            && string.Equals(fila.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase)
            && (fila.SaldoAFavorEnVentaId.HasValue
                || string.Equals(fila.ModalidadCredito, "SaldoAFavor", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Any non-fiscal debit note qualifies; unlike the credit classifiers, no modality or
        /// linked sale is checked.
        /// </summary>
        private static bool EsNotaDebitoInformal(NotaCajaRaw fila) =>
            fila.EsFiscalFlag == 0
            && string.Equals(fila.TipoNota, "Debito", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// IVA contenido en los ítems de una nota fiscal, en moneda local. Los ítems guardados
        /// mandan; sin ellos se usan los del snapshot del PDF. Los precios incluyen IVA, así que
        /// el IVA de una línea es importe − importe / (1 + alícuota / 100).
        /// </summary>
        private static decimal ResolverCreditoIvaItemsFiscalesArs(NotaCajaRaw fila, NotaPdfSnapshot? snapshot, IReadOnlyList<NotaItemDetalle>? items)
        {
            // Non-fiscal notes carry no IVA credit.
            if (fila.EsFiscalFlag == 0)
            {
                return 0m;
            }

            // Stored items win whenever the list has at least one entry; an empty or null list
            // falls back to the snapshot, whose line amount is Cantidad × PrecioUnitario, and no
            // snapshot yields no lines.
            IEnumerable<(decimal Importe, decimal Alicuota)> lineas = items is { Count: > 0 }
                ? items.Select(i => (i.Importe, i.AlicuotaIva))
                : snapshot?.Items?.Select(i => (i.Cantidad * i.PrecioUnitario, i.AlicuotaIva))
                  ?? Enumerable.Empty<(decimal, decimal)>();

            decimal iva = 0m;
            foreach (var (importe, alicuota) in lineas)
            {
                // Lines with zero or negative amount or rate add nothing.
                if (importe <= 0m || alicuota <= 0m)
                    continue;
                // Example: a 121.00 line at 21% gives 121 − 121 / 1.21 = 21.00 of IVA.
                iva += importe - importe / (1m + alicuota / 100m);
            }

            // The total is rounded to two decimals before conversion with the note's currency and
            // rate; a zero total skips the conversion.
            return iva == 0m ? 0m : ToArsMovimiento(fila.MonedaId, fila.MonedaCotizacion, RoundCaja(iva));
        }

        /// <summary>
        /// Cambio en el costo de la mercadería vendida por una nota: la mercadería que una nota de
        /// crédito reingresa al stock resta su costo; una nota de débito no mueve mercadería.
        /// </summary>
        private static decimal ResolverCostoMercaderiaDeltaArs(NotaCajaRaw fila, IReadOnlyList<NotaItemDetalle>? items)
        {
            // Null items give no change, as do debit notes.
            if (items is null || !string.Equals(fila.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase))
            {
                return 0m;
            }

            // Example: 2 units reentered at a unit cost of 150 give 300, returned as −300; items
            // not flagged for stock or without a positive cost count for nothing.
            decimal costo = items
                .Where(i => i.ReingresarAlStock && i.CostoUnitario is > 0m)
                .Sum(i => i.Cantidad * i.CostoUnitario!.Value);
            return -RoundCaja(costo);
        }
    
        public async Task InsertVentaItemsBatchAsync(long ventaId, IEnumerable<VentaItemInsertRequest> items, CancellationToken cancellationToken = default)
        {
            // A null sequence is treated as empty, and an empty batch returns before any
            // transaction starts.
            var lista = items?.ToList() ?? new List<VentaItemInsertRequest>();
            if (lista.Count == 0)
            {
                return;
            }

            await RunInTransactionAsync<object?>(async (conn, tx) =>
            {
                // Los ítems toman la sucursal de su venta; una venta inexistente usa la sucursal 1.
                int sucursalId = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                    "SELECT COALESCE(SucursalId, 1) FROM Ventas WHERE Id = @Id",
                    new { Id = ventaId },
                    tx,
                    cancellationToken: cancellationToken)) ?? 1;
                // Unlike EnsureVentaItemsBatchIdempotentAsync, this path does not count existing
                // items, so calling it twice for the same sale inserts the items twice.
                await InsertVentaItemsInternalAsync(conn, tx, ventaId, sucursalId, lista, cancellationToken);
                return null;
            }, cancellationToken);
        }

        public async Task EnsureVentaItemsBatchIdempotentAsync(long ventaId, IReadOnlyList<VentaItemInsertRequest> items, CancellationToken cancellationToken = default)
        {
            // Null or empty input is a no-op.
            if (items == null || items.Count == 0)
            {
                return;
            }

            await RunInTransactionAsync<object?>(async (conn, tx) =>
            {
                // The sale row is read in the same transaction as the items, so a retry sees the
                // items a previous attempt committed and does not insert them twice.
                var sucursalId = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                    "SELECT COALESCE(SucursalId, 1) FROM Ventas WHERE Id = @Id",
                    new { Id = ventaId },
                    tx,
                    cancellationToken: cancellationToken))
                    ?? throw new InvalidOperationException($"No se encontró la venta con ID {ventaId}.");
                // The count of stored items decides the outcome: equal to the request means a
                // previous attempt already wrote them.
                var existentes = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                    "SELECT COUNT(*) FROM VentaItems WHERE VentaId = @Id",
                    new { Id = ventaId },
                    tx,
                    cancellationToken: cancellationToken));
                // Example with 3 requested items: 3 stored returns without writing, 0 stored
                // inserts all three, and 1, 2 or 5 stored throw because the sale cannot be
                // completed automatically.
                if (existentes == items.Count)
                {
                    return null;
                }
                if (existentes > 0)
                {
                    throw new InvalidOperationException("Venta con items parciales; requiere revision manual.");
                }

                await InsertVentaItemsInternalAsync(conn, tx, ventaId, sucursalId, items, cancellationToken);
                return null;
            }, cancellationToken);
        }

        public string GetNombreVendedor(int? vendedorId)
        {
            // Null, zero or negative ids return an empty string without opening a connection.
            if (!vendedorId.HasValue || vendedorId.Value <= 0)
            {
                return string.Empty;
            }

            // Synchronous path with its own connection; an unknown id or a NULL Username gives an
            // empty string.
            using var connection = GetConnection();
            connection.Open();
            return connection.ExecuteScalar<string?>(
                "SELECT Username FROM Usuarios WHERE Id = @Id",
                new { Id = vendedorId.Value }) ?? string.Empty;
        }

        /// <summary>
        /// Lifecycle of a sale stock operation: Pendiente when created, Aplicada once its stock was
        /// changed, then Completada with the sale linked, or Liberada when it was abandoned;
        /// Liberada rows are not moved on by the shown updates.
        /// </summary>
        private const string VentaStockOperacionPendiente = "Pendiente";
        private const string VentaStockOperacionAplicada = "Aplicada";
        private const string VentaStockOperacionCompletada = "Completada";
        private const string VentaStockOperacionLiberada = "Liberada";

        /// <summary>
        /// One VentaStockOperaciones row as read back; CambiosJson holds the serialized
        /// VentaStockCambio list.
        /// </summary>
        private sealed class VentaStockOperacionRow
        {
            public string OperationId { get; set; } = string.Empty;
            public string Estado { get; set; } = string.Empty;
            public string CambiosJson { get; set; } = "[]";
        }

        /// <summary>
        /// One stored stock change; the release path subtracts Cantidad from the product's stock.
        /// </summary>
        private sealed class VentaStockCambio
        {
            public int ProductoId { get; set; }
            public decimal Cantidad { get; set; }
        }

        /// <summary>
        /// Registra los cambios de stock de una venta antes de aplicarlos. Repetir el alta con el
        /// mismo id no crea otra operación.
        /// </summary>
        public async Task CreateVentaStockOperationAsync(string operationId, IEnumerable<(int productoId, decimal cantidad)> changes, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(operationId))
                throw new ArgumentException("La operación de stock requiere un identificador.", nameof(operationId));

            // Entries with a non-positive product id or a zero quantity are dropped; an empty
            // result still creates the operation with "[]", which releases as nothing.
            var cambios = (changes ?? Enumerable.Empty<(int productoId, decimal cantidad)>())
                .Where(c => c.productoId > 0 && c.cantidad != 0m)
                .Select(c => new VentaStockCambio { ProductoId = c.productoId, Cantidad = c.cantidad })
                .ToList();
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            // If a row with this id already exists, the ignore keeps the stored changes, so a
            // retry with a different change list does not replace the first one.
            var sql = (isMySql ? "INSERT IGNORE" : "INSERT OR IGNORE") +
                      " INTO VentaStockOperaciones (OperationId, Estado, CambiosJson) VALUES (@OperationId, @Estado, @CambiosJson);";
            await ExecuteNonQueryAsync(sql, new
            {
                OperationId = operationId.Trim(),
                Estado = VentaStockOperacionPendiente,
                CambiosJson = System.Text.Json.JsonSerializer.Serialize(cambios)
            }, cancellationToken, true, nameof(CreateVentaStockOperationAsync));
        }

        /// <summary>
        /// Only a Pendiente row moves to Aplicada; for a row in any other state, or a null id, the
        /// update touches nothing and raises no error.
        /// </summary>
        public Task MarkVentaStockOperationAppliedAsync(string operationId, CancellationToken cancellationToken = default) =>
            ExecuteNonQueryAsync(
                "UPDATE VentaStockOperaciones SET Estado = @Estado, UpdatedAtUtc = CURRENT_TIMESTAMP WHERE OperationId = @OperationId AND Estado = @Pendiente;",
                new { OperationId = operationId?.Trim(), Estado = VentaStockOperacionAplicada, Pendiente = VentaStockOperacionPendiente },
                cancellationToken,
                true,
                nameof(MarkVentaStockOperationAppliedAsync));

        /// <summary>
        /// Completes from any state except Liberada, Pendiente included, and overwrites VentaId if
        /// the row was already completed.
        /// </summary>
        public Task CompleteVentaStockOperationAsync(string operationId, long ventaId, CancellationToken cancellationToken = default) =>
            ExecuteNonQueryAsync(
                "UPDATE VentaStockOperaciones SET Estado = @Estado, VentaId = @VentaId, UpdatedAtUtc = CURRENT_TIMESTAMP WHERE OperationId = @OperationId AND Estado <> @Liberada;",
                new { OperationId = operationId?.Trim(), VentaId = ventaId, Estado = VentaStockOperacionCompletada, Liberada = VentaStockOperacionLiberada },
                cancellationToken,
                true,
                nameof(CompleteVentaStockOperationAsync));

        /// <summary>
        /// Libera una operación que no terminó en venta: si su stock ya se había aplicado, lo
        /// devuelve en la misma transacción que la marca como liberada.
        /// </summary>
        public async Task ReleaseVentaStockOperationAsync(string operationId, CancellationToken cancellationToken = default)
        {
            // A blank id is ignored, and an unknown id does nothing inside the transaction.
            if (string.IsNullOrWhiteSpace(operationId))
                return;

            await RunInTransactionAsync<object?>(async (conn, tx) =>
            {
                var row = await conn.QueryFirstOrDefaultAsync<VentaStockOperacionRow>(new CommandDefinition(
                    "SELECT OperationId, Estado, CambiosJson FROM VentaStockOperaciones WHERE OperationId = @OperationId;",
                    new { OperationId = operationId.Trim() },
                    tx,
                    cancellationToken: cancellationToken));
                if (row != null)
                {
                    await LiberarVentaStockOperacionAsync(conn, tx, row, cancellationToken);
                }
                return null;
            }, cancellationToken);
        }

        /// <summary>
        /// Libera todas las operaciones que quedaron sin terminar (pendientes o aplicadas sin venta),
        /// por ejemplo tras un corte durante el cobro.
        /// </summary>
        public async Task RecoverVentaStockOperationsAsync(CancellationToken cancellationToken = default)
        {
            // The open rows are read outside any transaction; each is then released in its own
            // transaction, so an exception stops the loop and leaves the remaining rows for a
            // later run.
            var abiertas = await QueryAsync<VentaStockOperacionRow>(
                "SELECT OperationId, Estado, CambiosJson FROM VentaStockOperaciones WHERE Estado IN (@Pendiente, @Aplicada);",
                new { Pendiente = VentaStockOperacionPendiente, Aplicada = VentaStockOperacionAplicada },
                cancellationToken,
                nameof(RecoverVentaStockOperationsAsync));
            foreach (var operacion in abiertas)
            {
                await RunInTransactionAsync<object?>(async (conn, tx) =>
                {
                    await LiberarVentaStockOperacionAsync(conn, tx, operacion, cancellationToken);
                    return null;
                }, cancellationToken);
            }

            // The logged count is the number of rows read, including any row another process
            // released in the meantime.
            if (abiertas.Count > 0)
            {
                AppLog.Info("Ventas", "RecuperarOperacionesStock",
                    "Se liberaron operaciones de stock de ventas que no terminaron.", "OK",
                    extra: new Dictionary<string, string> { ["Operaciones"] = abiertas.Count.ToString(CultureInfo.InvariantCulture) });
            }
        }

        private async Task LiberarVentaStockOperacionAsync(DbConnection conn, DbTransaction tx, VentaStockOperacionRow row, CancellationToken cancellationToken)
        {
            // Conditional on the state that was read: if another release or a completion changed
            // the row first, zero rows are marked.
            int marcadas = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE VentaStockOperaciones SET Estado = @Liberada, UpdatedAtUtc = CURRENT_TIMESTAMP WHERE OperationId = @OperationId AND Estado = @Estado;",
                new { OperationId = row.OperationId, Estado = row.Estado, Liberada = VentaStockOperacionLiberada },
                tx,
                cancellationToken: cancellationToken));
            // Sólo quien cambió el estado devuelve el stock, así dos liberaciones simultáneas no
            // lo devuelven dos veces.
            if (marcadas == 0 || !string.Equals(row.Estado, VentaStockOperacionAplicada, StringComparison.Ordinal))
                return;

            // A NULL CambiosJson is treated as an empty list.
            var cambios = System.Text.Json.JsonSerializer.Deserialize<List<VentaStockCambio>>(row.CambiosJson ?? "[]") ?? new List<VentaStockCambio>();
            // Subtracting the stored quantity reverses the change: a stored −2 raises stock by 2
            // and a stored 3 lowers it by 3; Pendiente rows never reach here, since their stock
            // was never applied.
            var sql = "UPDATE Productos SET Cantidad = Cantidad - @Delta" +
                      (IsTiendaNubeCloudSyncEnabled ? ", UpdatedAtUtc = UTC_TIMESTAMP()" : string.Empty) +
                      " WHERE Id = @Id;";
            foreach (var cambio in cambios)
            {
                var p = new DynamicParameters();
                p.Add("Id", cambio.ProductoId, DbType.Int32);
                // Bound with three decimals, the same scale as the quantity columns.
                AddDecimalParameter(p, "Delta", cambio.Cantidad, 3);
                await conn.ExecuteAsync(new CommandDefinition(sql, p, tx, cancellationToken: cancellationToken));
            }
        }

        public async Task<bool> IsPointOperationBlockedAsync(string operationId, CancellationToken cancellationToken = default)
        {
            // A blank id is never blocked.
            if (string.IsNullOrWhiteSpace(operationId))
                return false;

            // Any row for this operation in one of the blocking states, approved ones included,
            // blocks a new attempt.
            var count = await ExecuteScalarAsync<long>(
                $"SELECT COUNT(1) FROM PointCobros WHERE OperationId = @OperationId AND Estado IN ({PointEstadosBloqueantesSql});",
                new { OperationId = operationId.Trim() },
                cancellationToken,
                nameof(IsPointOperationBlockedAsync));
            return count > 0;
        }

        /// <summary>
        /// El país sólo puede corregirse antes de operar: cada tabla con datos comerciales es un
        /// motivo de bloqueo. Una lista vacía permite el cambio.
        /// </summary>
        public async Task<IReadOnlyList<string>> TryGetBusinessCountryChangeBlockersAsync(CancellationToken cancellationToken = default)
        {
            // Setup runs first so the checks see tables that exist; the check itself runs on a
            // read connection with no transaction.
            await EnsureDatabaseSetupAsync(cancellationToken);
            return await ExecuteReadAsync(conn => GetBusinessCountryChangeBlockersAsync(conn, null, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Array order is the order in which the reasons appear in the message.
        /// </summary>
        private static readonly (string Tabla, string Motivo)[] BusinessCountryChangeBlockerTables =
        {
            ("Productos", "Ya hay productos cargados."),
            ("Ventas", "Ya hay ventas registradas."),
            ("Clientes", "Ya hay clientes cargados."),
            ("NotasAfip", "Ya hay notas de crédito o débito emitidas."),
            ("Remitos", "Ya hay remitos emitidos."),
            ("CajaSesiones", "Ya hay sesiones de caja."),
            ("MovimientosCuentaCorriente", "Ya hay movimientos de cuenta corriente.")
        };

        /// <summary>
        /// A missing table is skipped rather than failing; table names come from the fixed array,
        /// not from input, and are concatenated because identifiers cannot be parameters.
        /// </summary>
        private async Task<IReadOnlyList<string>> GetBusinessCountryChangeBlockersAsync(DbConnection conn, DbTransaction? tx, CancellationToken cancellationToken)
        {
            bool isMySql = conn is MySqlConnection;
            var motivos = new List<string>();
            foreach (var (tabla, motivo) in BusinessCountryChangeBlockerTables)
            {
                if (!await TableExistsForEngineAsync(conn, isMySql, tabla, cancellationToken))
                    continue;
                // ExecuteScalar returns null when the SELECT yields no row, so HasValue means the
                // table has at least one row.
                var hayFilas = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                    "SELECT 1 FROM " + tabla + " LIMIT 1;", transaction: tx, cancellationToken: cancellationToken));
                if (hayFilas.HasValue)
                    motivos.Add(motivo);
            }
            return motivos;
        }

        /// <summary>
        /// Corrige el país de un negocio que todavía no operó. Con datos comerciales cargados el
        /// cambio se rechaza con los motivos.
        /// </summary>
        public async Task ChangeBusinessCountryAsync(string countryCode, CancellationToken cancellationToken = default)
        {
            // The country code is normalized before any database work.
            var normalized = BusinessRegion.NormalizeCountryCode(countryCode);
            await EnsureDatabaseSetupAsync(cancellationToken);
            await RunInTransactionAsync<object?>(async (connection, transaction) =>
            {
                // The blocker check runs inside the same transaction as the upsert, so the check
                // and the write see the same state of the data.
                var bloqueos = await GetBusinessCountryChangeBlockersAsync(connection, transaction, cancellationToken);
                if (bloqueos.Count > 0)
                {
                    throw new InvalidOperationException(
                        "No se puede cambiar el país del negocio: " + string.Join(" ", bloqueos));
                }

                // Writes the single profile row with Id 1 and marks it confirmed on both engines.
                var upsert = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                    ? "INSERT INTO BusinessRegionalProfile (Id, CountryCode, Confirmed) VALUES (1, @CountryCode, 1) ON DUPLICATE KEY UPDATE CountryCode = VALUES(CountryCode), Confirmed = 1;"
                    : "INSERT INTO BusinessRegionalProfile (Id, CountryCode, Confirmed) VALUES (1, @CountryCode, 1) ON CONFLICT(Id) DO UPDATE SET CountryCode = excluded.CountryCode, Confirmed = 1;";
                await connection.ExecuteAsync(new CommandDefinition(upsert, new { CountryCode = normalized }, transaction, cancellationToken: cancellationToken));
                // Only Uruguay raises the version floor, and throwOnFailure is true, so a failure
                // there aborts the whole country change.
                if (string.Equals(normalized, "UY", StringComparison.Ordinal))
                    await PromoteUruguayDatabaseVersionFloorAsync(connection, transaction, cancellationToken, true);
                // The profile object is built from the normalized code, so the SQLite triggers
                // follow the country just written.
                await SyncSqliteWriteProtectionAsync(connection, transaction, new BusinessRegionalProfile { CountryCode = normalized, Confirmed = true }, cancellationToken);
                AppLog.Info("PaisNegocio", "PaisNegocioCambiado", "Se corrigió el país del negocio.", "OK",
                    extra: new Dictionary<string, string> { ["CountryCode"] = normalized });
                return null;
            }, cancellationToken);
        }

        /// <summary>
        /// En una base MySQL compartida, un negocio de Uruguay exige al menos la versión de
        /// escritorio que conoce sus reglas: el piso de versión sube a UruguayMinimumDesktopVersion
        /// si estaba por debajo. SQLite no comparte la base y no tiene piso.
        /// </summary>
        private async Task PromoteUruguayDatabaseVersionFloorAsync(DbConnection connection, DbTransaction? transaction, CancellationToken cancellationToken, bool throwOnFailure)
        {
            // Only MySQL databases carry the floor; SQLite connections return at once.
            if (connection is not MySqlConnection)
                return;

            try
            {
                var filas = (await connection.QueryAsync<DatabaseVersionFloorRow>(new CommandDefinition(
                    "SELECT Id, RequiredVersion, DeviceName, UpdatedAt FROM DatabaseVersionFloor;",
                    transaction: transaction,
                    cancellationToken: cancellationToken))).ToList();
                var actual = ToHighestDatabaseVersionFloorInfo(filas)?.RequiredVersion ?? new Version(0, 0, 0, 0);
                var minimo = Version.Parse(UruguayMinimumDesktopVersion);
                if (actual >= minimo)
                    return;

                // Always writes row Id 1 with this machine's name as the device that set the
                // floor.
                await connection.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO DatabaseVersionFloor (Id, RequiredVersion, DeviceName, UpdatedAt)
                      VALUES (1, @RequiredVersion, @DeviceName, CURRENT_TIMESTAMP)
                      ON DUPLICATE KEY UPDATE RequiredVersion = VALUES(RequiredVersion), DeviceName = VALUES(DeviceName), UpdatedAt = CURRENT_TIMESTAMP;",
                    new { RequiredVersion = UruguayMinimumDesktopVersion, DeviceName = Environment.MachineName },
                    transaction,
                    cancellationToken: cancellationToken));
            }
            catch (Exception ex) when (!throwOnFailure && ex is not OperationCanceledException)
            {
                // With throwOnFailure false the failure is only logged; cancellation is excluded
                // from the filter and always propagates.
                AppLog.Advertencia("PaisNegocio", "PisoVersionUruguay",
                    "No se pudo elevar el piso de versión para Uruguay; se reintentará en el próximo arranque.", "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = ex.Message });
            }
        }

        /// <summary>
        /// En SQLite, un negocio de Uruguay confirmado lleva los triggers que frenan a escritores
        /// viejos; cualquier otro perfil quita los triggers propios.
        /// </summary>
        private static Task SyncSqliteWriteProtectionAsync(DbConnection connection, DbTransaction? transaction, BusinessRegionalProfile profile, CancellationToken cancellationToken)
        {
            // MySQL connections need no triggers and return a completed task.
            if (!IsSqliteConnection(connection))
                return Task.CompletedTask;

            // The code must be exactly "UY" (ordinal) and the profile confirmed; any other profile
            // removes the triggers this program installs.
            return profile.Confirmed && string.Equals(profile.CountryCode, "UY", StringComparison.Ordinal)
                ? RegionalSqliteGuard.EnsureUyWriteProtectionAsync(connection, transaction, cancellationToken)
                : RegionalSqliteGuard.RemoveOwnWriteProtectionAsync(connection, transaction, cancellationToken);
        }
    
        /// <summary>
        /// Suma stock a un producto existente y, si se indican, actualiza sus precios y los de los
        /// productos iguales, todo en una transacción.
        /// </summary>
        public async Task<SumarStockResultado> SumarStockAProductoExistenteAsync(
            int productoId,
            decimal cantidad,
            SumarStockPrecios? precios = null,
            CancellationToken cancellationToken = default)
        {
            // The quantity is adjusted before the retried delegate, so every attempt adds the same
            // amount.
            cantidad = PesoHelper.AjustarAPeso(cantidad);
            // Compatibility is checked before setup, and both run once outside the retried
            // delegate, not on every attempt.
            await EnsureCompatibilityForWriteAsync(cancellationToken);
            await EnsureDatabaseSetupAsync(cancellationToken);
            var state = new SumarStockState(this, productoId, cantidad, precios, cancellationToken);
            return await ExecuteWithRetryAsync(state.SumarStockAsync, cancellationToken, nameof(SumarStockAProductoExistenteAsync));
        }

        private sealed partial class SumarStockState
        {
            /// <summary>
            /// Holds the arguments of one call so the retry wrapper can invoke the same method on
            /// every attempt without a closure; each attempt gets its own fresh connection.
            /// </summary>
            private readonly DatabaseHelper helper;
            private readonly int productoId;
            private readonly decimal cantidad;
            private readonly SumarStockPrecios? precios;
            private readonly CancellationToken cancellationToken;

            internal SumarStockState(DatabaseHelper helper, int productoId, decimal cantidad, SumarStockPrecios? precios, CancellationToken cancellationToken)
            {
                this.helper = helper;
                this.productoId = productoId;
                this.cantidad = cantidad;
                this.precios = precios;
                this.cancellationToken = cancellationToken;
            }
        }

        private sealed partial class IndexMaintenanceScope
        {
            /// <summary>
            /// Keeps the open connection, the dialect and the known index names of one maintenance
            /// pass together.
            /// </summary>
            private readonly DatabaseHelper owner;
            private readonly DbConnection connection;
            private readonly bool isMySql;
            private readonly HashSet<string>? existingIndexes;
            private readonly CancellationToken cancellationToken;

            /// <summary>
            /// existingIndexes holds "Tabla.Indice" keys read from the MySQL catalog; SQLite does
            /// not need it.
            /// </summary>
            internal IndexMaintenanceScope(DatabaseHelper owner, DbConnection connection, bool isMySql, HashSet<string>? existingIndexes, CancellationToken cancellationToken)
            {
                this.owner = owner;
                this.connection = connection;
                this.isMySql = isMySql;
                this.existingIndexes = existingIndexes;
                this.cancellationToken = cancellationToken;
            }

            /// <summary>
            /// With a null set, as on SQLite, every index reports as missing; lookups use whatever
            /// comparer the set was built with.
            /// </summary>
            private bool IndexExists(string tableName, string indexName) =>
                existingIndexes != null && existingIndexes.Contains(tableName + "." + indexName);
        }

        /// <summary>
        /// Field bundle passed by ref to the item-insert builders so they share the values without
        /// copying the struct.
        /// </summary>
        private struct VentaItemInsertFieldsContext
        {
            public long ventaId;
            public string articulo;
            public string? codigoBarra;
            public decimal cantidad;
            public decimal costoUnitarioAlVender;
            public decimal alicuotaIvaAplicada;
            public decimal montoIvaItem;
            public bool ventaPorPeso;
            public string? unidadMedida;
            public string? talle;
            public string? color;
            public string? atributo1Nombre;
            public string? atributo2Nombre;
            public int listaPrecioId;
            public decimal? precioUnitarioVenta;
            public decimal precioVentaUnitario;
        }

        /// <summary>
        /// Amount and the sale's branch for one item insert.
        /// </summary>
        private struct VentaItemInsertAmountsContext
        {
            public decimal importe;
            public int ventaSucursalId;
        }

        /// <summary>
        /// The branch used when the item's sale has no branch of its own.
        /// </summary>
        private struct VentaItemInsertBuildContext
        {
            public long ventaId;
            public int fallbackSucursalId;
        }

        /// <summary>
        /// Sale id plus the stopwatch that times one GetVentaCompleta query for its telemetry.
        /// </summary>
        private struct VentaCompletaQueryContext
        {
            public long ventaId;
            public System.Diagnostics.Stopwatch stopwatch;
        }

        /// <summary>
        /// Same pairing for timing the AFIP invoice lookup of one sale.
        /// </summary>
        private struct GetFacturaAfipTraceContext
        {
            public long ventaId;
            public System.Diagnostics.Stopwatch stopwatch;
        }

        private struct MetodoPagoGroupContext
        {
            public Dictionary<string, MetodoPagoTotal> dict;
        }

        private struct DiaCierreState
        {
            public Dictionary<string, GrupoGananciaTemp> grupos;
        }

        private struct VentaCompletaRawRow
        {
            public IDictionary<string, object> row;
        }

        /// <summary>Motor de la consulta de códigos de barras.</summary>
        private struct BarcodeSqlContext
        {
            /// <summary>
            /// Chooses between the SQLite and MySQL text of the barcode comparison.
            /// </summary>
            public bool isSqlite;
        }

        /// <summary>
        /// Key type carrying a sale id.
        /// </summary>
        private sealed class HistorialVentaKey
        {
            public long VentaId { get; set; }
        }

        private DynamicParameters BuildVentaItemInsertParameters(VentaItemInsertRequest item, object? productoIdParam, long ventaId, int fallbackSucursalId)
        {
            // Wraps the arguments in a context for the ref-based builder; the null-forgiving
            // operators pass a possibly null product id through unchanged.
            var context = new VentaItemInsertBuildContext { ventaId = ventaId, fallbackSucursalId = fallbackSucursalId };
            return BuildVentaItemInsertParams(item, productoIdParam!, ref context)!;
        }

        private static string BarcodeComparisonSql(string alias, bool isSqlite)
        {
            // Builds the comparison for the given table alias, so the same text works in any query
            // that aliases Productos.
            var context = new BarcodeSqlContext { isSqlite = isSqlite };
            return NormalizedBarcodeSql(alias, ref context);
        }

        private static string BuildLimitOffsetClause(DynamicParameters parameters, int pageSize, int offset, StockPageQuery query)
        {
            // The clause is built into its own builder so callers can splice it into a larger
            // query.
            var clause = new StringBuilder();
            AppendLimitOffset(clause, parameters, pageSize, offset, query.IncludeAllRows);
            return clause.ToString();
        }

        /// <summary>
        /// Filas de producto de una página de grupos: la fila visible de cada grupo y todos los
        /// productos cuyo padre es ese grupo.
        /// </summary>
        private string BuildStockPageSourceSql(StringBuilder pageGroupsSql) =>
            $@"SELECT
                    {BuildProductoProjectionSql("p", "pr", true)},
                    1 AS EsVisibilidadAgrupada
                FROM Productos p
                INNER JOIN (
                    SELECT VisibleRowId FROM ({pageGroupsSql}) pageRows
                ) pageGroups ON p.Id = pageGroups.VisibleRowId OR COALESCE(p.PadreID, p.Id) = pageGroups.VisibleRowId
                LEFT JOIN Proveedores pr ON p.ProveedorPredeterminadoID = pr.Id
                ORDER BY COALESCE(p.PadreID, p.Id), p.Id";

        /// <summary>El límite superior de un rango de fechas llega hasta el último segundo de su día.</summary>
        private static DateTime AdjustAsEndOfDay(DateTime value) =>
            value.TimeOfDay == TimeSpan.Zero ? value.Date.AddDays(1).AddSeconds(-1) : value;

        /// <summary>Las fechas de caja se guardan en UTC normalizado.</summary>
        private static DateTime NormalizeCajaDateForDatabase(DateTime value) =>
            value == default ? value : DateTimeUtcHandler.NormalizeDateTime(value);

        /// <summary>
        /// Logged as TRACE under ConsultaFacturaAfip with the stopwatch's elapsed time.
        /// </summary>
        private static void LogQuery(string descripcion, Dictionary<string, string> extra, System.Diagnostics.Stopwatch stopwatch)
        {
            AppLog.Info("DatabaseHelper", "ConsultaFacturaAfip", descripcion, "TRACE",
                duracionMs: stopwatch.ElapsedMilliseconds, extra: extra);
        }

        private static async Task<bool> ExisteTablaRemitosAsync(DbConnection connection, DbTransaction? transaction, CancellationToken cancellationToken)
        {
            // MySQL looks in the current schema's catalog and SQLite in sqlite_master; both return
            // a count, and any value above zero means the table exists.
            string sql = connection is MySqlConnection
                ? "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'Remitos';"
                : "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Remitos';";
            return await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, transaction: transaction, cancellationToken: cancellationToken)) > 0;
        }

        /// <summary>Sucursal de la sesión actual para el historial de precios.</summary>
        private static int ObtenerSucursalIdSesionActual() => SucursalContextHelper.GetCurrentSucursalId();

        /// <summary>
        /// Aplica cambios de stock (deltas) dentro de la transacción del llamador. Un producto
        /// inexistente o sin stock suficiente detiene todo; en modo réplica o copia
        /// (missingMode) el producto faltante se saltea y el stock puede quedar en negativo.
        /// </summary>
        private async Task ApplyStockChangesInTransactionAsync(
            DbConnection connection,
            DbTransaction transaction,
            IEnumerable<(int ProductoId, decimal Cantidad)> changes,
            CancellationToken cancellationToken,
            bool missingMode = false,
            bool enforceAvailable = true)
        {
            // Cantidad is cast to REAL on SQLite because the column may hold REAL values that map
            // poorly to decimal otherwise.
            bool isSqlite = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
            string sql = isSqlite
                ? "SELECT Id, Articulo, Marca, Talle, Color, CAST(Cantidad AS REAL) AS Cantidad FROM Productos WHERE Id = @Id"
                : "SELECT Id, Articulo, Marca, Talle, Color, Cantidad FROM Productos WHERE Id = @Id";
            // Products are locked in Id order so two transactions never wait on each other in
            // opposite order.
            foreach (var grupo in changes.GroupBy(c => c.ProductoId).OrderBy(g => g.Key))
            {
                // Changes for the same product are summed first: with stock 5, changes −3 and −4
                // give −7, so 5 − 7 = −2 fails the check below even though each change alone would
                // pass.
                decimal delta = PesoHelper.AjustarAPeso(grupo.Sum(c => c.Cantidad));
                // A net change of zero after weight adjustment skips the product, without reading
                // or locking it.
                if (delta == 0m)
                    continue;

                var actual = await connection.QueryFirstOrDefaultAsync<StockProductoRow>(new CommandDefinition(
                    sql, new { Id = grupo.Key }, transaction, cancellationToken: cancellationToken));
                if (actual == null)
                {
                    // Missing mode skips deleted products; otherwise the first missing product
                    // aborts the whole batch.
                    if (missingMode)
                        continue;
                    throw new CartProductDeletedException(new[] { grupo.Key });
                }

                // Only a net decrease is checked, and only when not in missing mode and
                // enforceAvailable is set; increases and plain adjustments may leave stock
                // negative.
                if (!missingMode && enforceAvailable && delta < 0m && PesoHelper.AjustarAPeso(actual.Cantidad + delta) < 0m)
                {
                    throw new StockInsuficienteException(actual.Id, actual.Articulo ?? string.Empty, actual.Marca, actual.Talle, actual.Color, actual.Cantidad, delta);
                }

                await ApplyCatalogStockDeltaAsync(connection, transaction, actual.Id, actual.Articulo ?? string.Empty, delta, IsTiendaNubeCloudSyncEnabled, cancellationToken);
            }
        }

        private sealed class StockProductoRow
        {
            public int Id { get; set; }
            public string? Articulo { get; set; }
            public string? Marca { get; set; }
            public string? Talle { get; set; }
            public string? Color { get; set; }
            public decimal Cantidad { get; set; }
        }

        /// <summary>
        /// Cambia el stock de un producto y devuelve el stock resultante. El carrito exige stock
        /// suficiente; un ajuste común aplica el delta tal cual.
        /// </summary>
        private async Task<decimal> UpdateStockCoreAsync(int productoId, decimal delta, bool forCart, CancellationToken cancellationToken)
        {
            // The stock is re-read inside the same transaction after the change, so the returned
            // value includes this delta.
            return await RunInTransactionAsync(async (conn, tx) =>
            {
                await ApplyStockChangesInTransactionAsync(conn, tx, new[] { (productoId, delta) }, cancellationToken, missingMode: false, enforceAvailable: forCart);
                string sql = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
                    ? "SELECT CAST(Cantidad AS REAL) FROM Productos WHERE Id = @Id"
                    : "SELECT Cantidad FROM Productos WHERE Id = @Id";
                decimal stock = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(sql, new { Id = productoId }, tx, cancellationToken: cancellationToken));
                return PesoHelper.AjustarAPeso(stock);
            }, cancellationToken);
        }

        private async Task UpdateStocksCoreAsync(IEnumerable<(int productoId, decimal delta)> cambios, bool forCart, CancellationToken cancellationToken)
        {
            // A null sequence is treated as empty, and an empty list returns before any
            // transaction starts.
            var lista = (cambios ?? Enumerable.Empty<(int productoId, decimal delta)>())
                .Select(c => (ProductoId: c.productoId, Cantidad: c.delta))
                .ToList();
            if (lista.Count == 0)
                return;

            await RunInTransactionAsync<object?>(async (conn, tx) =>
            {
                await ApplyStockChangesInTransactionAsync(conn, tx, lista, cancellationToken, missingMode: false, enforceAvailable: forCart);
                return null;
            }, cancellationToken);
        }

        /// <summary>
        /// En un catálogo compartido entre sucursales, las filas del mismo producto en las otras
        /// sucursales (mismo número por sucursal y código) toman los precios recién guardados.
        /// </summary>
        private async Task UpsertSucursalPriceOverridesAsync(DbConnection connection, DbTransaction transaction, Producto producto, CancellationToken cancellationToken)
        {
            // Only in the shared catalog mode, for a saved product with a barcode.
            if (producto.Id <= 0
                || string.IsNullOrWhiteSpace(producto.CodigoBarra)
                || !string.Equals(SucursalContextHelper.GetCurrentCatalogMode(), "shared", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var p = new DynamicParameters();
            p.Add("Id", producto.Id, DbType.Int32);
            p.Add("CodigoBarra", producto.CodigoBarra.Trim(), DbType.String);
            p.Add("NumeroSucursal", producto.NumeroSucursal, DbType.Int64);
            AddDecimalParameter(p, "PrecioVenta", producto.PrecioVenta);
            AddDecimalParameter(p, "PrecioVenta2", producto.PrecioVenta2);
            AddDecimalParameter(p, "PrecioVenta3", producto.PrecioVenta3);
            AddDecimalParameter(p, "PrecioVenta4", producto.PrecioVenta4);
            AddDecimalParameter(p, "PrecioVenta5", producto.PrecioVenta5);
            // Matches rows with the same barcode and NumeroSucursal, excluding the saved row
            // itself; a null NumeroSucursal compares as unknown in SQL, so no row is updated in
            // that case.
            await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE Productos SET PrecioVenta = @PrecioVenta, PrecioVenta2 = @PrecioVenta2, PrecioVenta3 = @PrecioVenta3, PrecioVenta4 = @PrecioVenta4, PrecioVenta5 = @PrecioVenta5" +
                (IsTiendaNubeCloudSyncEnabled ? ", UpdatedAtUtc = UTC_TIMESTAMP()" : string.Empty) +
                " WHERE Id <> @Id AND CodigoBarra = @CodigoBarra AND NumeroSucursal = @NumeroSucursal;",
                p,
                transaction,
                cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Una sesión abierta sigue abierta ahora si no tiene cierre y su apertura no está en el
        /// futuro más allá del margen tolerado.
        /// </summary>
        private static bool IsCashSessionOpenNow(CajaSesion sesion, DateTime ahoraUtc)
        {
            // Estado must be "Abierta" (ignoring case) with no closing date; an opening stamped
            // slightly ahead of now still counts as open, up to the margin, so a small clock
            // difference does not make a fresh session look closed.
            if (!string.Equals(sesion.Estado, "Abierta", StringComparison.OrdinalIgnoreCase) || sesion.FechaCierre.HasValue)
                return false;
            var apertura = DateTimeUtcHandler.NormalizeDateTime(sesion.FechaApertura);
            return apertura <= ahoraUtc + CajaFechaAperturaMargenFuturo;
        }
    
        /// <summary>
        /// The main branch id, taken from the branch context helper's default.
        /// </summary>
        private const int SucursalPrincipalId = SucursalContextHelper.DefaultSucursalId;

        private static void LogVentasTelemetry(string descripcion, Dictionary<string, string> extra)
        {
            // Every entry goes under Ventas / GetVentaCompleta with TRACE as the result.
            AppLog.Info("Ventas", "GetVentaCompleta", descripcion, "TRACE", extra: extra);
        }
    
        /// <summary>Crea o completa el esquema de un archivo SQLite antes de migrar datos a él.</summary>
        internal static async Task EnsureSchemaReadyAsync(string sqlitePath, CancellationToken cancellationToken = default)
        {
            // Setup uses the shared per-key cache, so a file already set up in this process
            // returns at once.
            var helper = new DatabaseHelper($"Data Source={sqlitePath}", "SQLite");
            await helper.EnsureDatabaseSetupAsync(cancellationToken);
        }

        /// <summary>
        /// Un alcance por sucursal sin una sucursal válida se trata como la base completa.
        /// </summary>
        internal static Task<DatabaseMigrator.MigrationScopeOptions> NormalizeRemoteMySqlScopeAsync(
            DatabaseMigrator.MigrationScopeOptions scope,
            CancellationToken cancellationToken = default)
        {
            // Example: ScopeBySucursal true with SucursalId 0 becomes a whole-database scope with
            // the default branch; the with expression returns a changed copy of the record.
            cancellationToken.ThrowIfCancellationRequested();
            var normalizado = scope.ScopeBySucursal && scope.SucursalId > 0
                ? scope
                : scope with { ScopeBySucursal = false, SucursalId = SucursalContextHelper.DefaultSucursalId };
            return Task.FromResult(normalizado);
        }

        /// <summary>
        /// Child tables come before their parents, VentaItems before Ventas, so rows go before the
        /// rows they reference.
        /// </summary>
        private static readonly string[] RemoteMigrationTables =
        {
            "VentaItems", "Ventas", "MovimientosCuentaCorriente", "CajaMovimientos", "CajaSesiones",
            "StockPorSucursal", "Productos", "Clientes", "AjustesNegocio", "GridLayouts", "Usuarios", "Sucursales"
        };

        /// <summary>
        /// Vacía la base local antes de traer los datos de la nube: con alcance por sucursal sólo
        /// se borran las filas de esa sucursal en las tablas que la tienen.
        /// </summary>
        internal static async Task ClearForRemoteMigrationAsync(SQLiteConnection connection, DatabaseMigrator.MigrationScopeOptions scope, CancellationToken cancellationToken = default)
        {
            // Tables absent from the file are skipped, and each existing one is checked for a
            // SucursalId column before choosing the delete.
            var existentes = await GetSqliteTableNamesAsync(connection);
            foreach (var tabla in RemoteMigrationTables)
            {
                if (!existentes.Contains(tabla))
                    continue;
                var columnas = (await connection.QueryAsync<dynamic>(new CommandDefinition($"PRAGMA table_info({tabla});", cancellationToken: cancellationToken)))
                    .Select(row => (string)row.name);
                // Under a branch scope, tables without SucursalId are still emptied completely.
                bool porSucursal = scope.ScopeBySucursal && columnas.Contains("SucursalId", StringComparer.OrdinalIgnoreCase);
                // Table names come from the fixed list; COALESCE maps rows without a branch to
                // branch 1, so clearing branch 1 also clears them.
                await connection.ExecuteAsync(new CommandDefinition(
                    porSucursal ? $"DELETE FROM {tabla} WHERE COALESCE(SucursalId, 1) = @SucursalId;" : $"DELETE FROM {tabla};",
                    new { scope.SucursalId },
                    cancellationToken: cancellationToken));
            }
        }

        internal static async Task<HashSet<string>> GetSqliteTableNamesAsync(SQLiteConnection connection)
        {
            // SQLite's internal sqlite_ tables are excluded, and the set ignores case, matching
            // how the table lists are looked up.
            var nombres = await connection.QueryAsync<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';");
            return new HashSet<string>(nombres, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Static cache of the business type check, filled on first use and reset by
        /// InvalidateRubroGastronomiaCache.
        /// </summary>
        private static bool? _rubroGastronomia;

        /// <summary>El negocio trabaja en el rubro gastronomía según su configuración de rubros.</summary>
        internal static Task<bool> IsRubroGastronomiaAsync()
        {
            // A substring test, so "Kiosco, Gastronomía" or "gastronomia" both give true; a null
            // setting counts as empty.
            _rubroGastronomia ??= (Properties.Settings.Default.RubrosNegocio ?? string.Empty)
                .IndexOf("Gastronom", StringComparison.OrdinalIgnoreCase) >= 0;
            return Task.FromResult(_rubroGastronomia.Value);
        }

        /// <summary>
        /// Call after the RubrosNegocio setting changes, or the old answer stays cached for the
        /// whole process.
        /// </summary>
        internal static void InvalidateRubroGastronomiaCache() => _rubroGastronomia = null;

        /// <summary>
        /// Diferencia entre la hora local del equipo y UTC, con la que se pasan a hora local las
        /// columnas que el programa guarda en hora local.
        /// </summary>
        internal static Task<TimeSpan> GetTimeZoneOffsetAsync() =>
            Task.FromResult(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow));

        /// <summary>
        /// FechaRegistro de Productos es la única fecha que el programa guarda en hora local
        /// (datetime('now','localtime')); los datos que llegan en UTC se corrigen con el desfase.
        /// </summary>
        internal static async Task ConvertDatabaseToLocalTimeAsync(SQLiteConnection connection, TimeSpan offset)
        {
            // Minutes with an explicit sign: an offset of −3 hours gives "-180" and the update
            // runs datetime(FechaRegistro, '-180 minutes'); +5:30 gives "+330".
            var minutos = ((int)offset.TotalMinutes).ToString("+0;-0", CultureInfo.InvariantCulture);
            await connection.ExecuteAsync(
                $"UPDATE Productos SET FechaRegistro = datetime(FechaRegistro, '{minutos} minutes') WHERE FechaRegistro IS NOT NULL;");
        }

        /// <summary>Borra las tablas que dejaron las reconstrucciones de esquema anteriores.</summary>
        internal static async Task RemoveRemovedTablesFromSqliteAsync(SQLiteConnection connection)
        {
            // DROP TABLE IF EXISTS tolerates tables that are already gone, so the cleanup can run
            // again.
            foreach (var tabla in new[] { "Productos_old", "VentaItems_old", "AfipPendientes_old" })
                await connection.ExecuteAsync($"DROP TABLE IF EXISTS {tabla};");
        }

        /// <summary>Hay una cadena de conexión con la que abrir la base.</summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(_connectionString);

        public async Task<long?> GetVentaIdPorOperacionAsync(string operationId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(operationId))
                return null;

            // The sale linked to the stock operation wins; only when none is linked does the
            // lookup fall back to the sale carrying the same offline id, lowest Id first.
            var id = operationId.Trim();
            var porOperacion = await ExecuteReadScalarAsync<long?>(
                "SELECT VentaId FROM VentaStockOperaciones WHERE OperationId = @Id AND VentaId IS NOT NULL LIMIT 1;",
                new { Id = id },
                cancellationToken,
                nameof(GetVentaIdPorOperacionAsync));
            return porOperacion ?? await ExecuteReadScalarAsync<long?>(
                "SELECT Id FROM Ventas WHERE OfflineSyncId = @Id ORDER BY Id LIMIT 1;",
                new { Id = id },
                cancellationToken,
                nameof(GetVentaIdPorOperacionAsync));
        }

        /// <summary>Sólo Ventas y Remitos llevan identidad offline que se consulte por tabla.</summary>
        private static string ValidarTablaOfflineSync(string table) =>
            string.Equals(table, "Ventas", StringComparison.OrdinalIgnoreCase) ? "Ventas"
            : string.Equals(table, "Remitos", StringComparison.OrdinalIgnoreCase) ? "Remitos"
            : throw new ArgumentOutOfRangeException(nameof(table), table, "Tabla sin identidad offline.");

        public async Task<string?> GetOfflineSyncIdAsync(string table, long? id, CancellationToken cancellationToken = default)
        {
            // The table is validated before the id check, so an unsupported table throws even when
            // the id is null; the validated name is the only text spliced into the SQL.
            var tabla = ValidarTablaOfflineSync(table);
            // Null, zero and negative ids return null without a query.
            if (id is not > 0)
                return null;
            return await ExecuteReadScalarAsync<string?>(
                $"SELECT OfflineSyncId FROM {tabla} WHERE Id = @Id;",
                new { Id = id.Value },
                cancellationToken,
                nameof(GetOfflineSyncIdAsync));
        }

        public async Task<long?> GetEntityIdByOfflineSyncIdAsync(string table, string offlineSyncId, CancellationToken cancellationToken = default)
        {
            // An unsupported table throws before the blank-id check; the id is trimmed, and the
            // lowest matching Id is returned when several rows share it.
            var tabla = ValidarTablaOfflineSync(table);
            if (string.IsNullOrWhiteSpace(offlineSyncId))
                return null;
            return await ExecuteReadScalarAsync<long?>(
                $"SELECT Id FROM {tabla} WHERE OfflineSyncId = @SyncId ORDER BY Id LIMIT 1;",
                new { SyncId = offlineSyncId.Trim() },
                cancellationToken,
                nameof(GetEntityIdByOfflineSyncIdAsync));
        }
    }
}
