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
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        internal const string AdministradorRole = "Administrador";
        internal const string AjustesNegocioTableName = "AjustesNegocio";

        // Regla fiscal del modulo Ganancias:
        //  - CostosIncluyenIva   : si los costos guardados en Productos.Precio_Costo incluyen IVA.
        //  - UySinIvaGestion     : modo UY sin IVA.
        internal const string AjusteCostosIncluyenIvaKey = "ganancias.costos_incluyen_iva";
        internal const string AjusteUySinIvaGestionKey = "ganancias.uy_sin_iva_gestion";
        internal const string AjusteMetaMensualKey = "ganancias.meta_mensual";
        private volatile bool _ajustesNegocioEnsured;
        private bool _cajaSchemaEnsured;
        private static readonly SemaphoreSlim _cajaSchemaLock;
        private static readonly decimal CajaDifferenceTolerance = 0.009m;
        private const long CajaReportQueryDiagnosticThresholdMs = 500L;
        internal const string MarcaMovimientoSinConversion = "Prirato.MovimientoCajaSinConversion";
        private static readonly TimeSpan CajaFechaAperturaMargenFuturo;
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
        private const int MySqlCantidadStorageScale = 3;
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
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _setupLocks;
        private static readonly ConcurrentDictionary<string, bool> _setupCompletedByKey;
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _coreCompatibilitySnapshotLocks;
        private static readonly ConcurrentDictionary<string, CoreCompatibilityColumnSnapshot> _coreCompatibilitySnapshotsByKey;
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _connectionLimiters;
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _sequenceLocks;
        private static readonly ConcurrentDictionary<string, DateTime> _compatibilityMetadataLogByKey;
        private static readonly ConcurrentDictionary<string, DateTime> _mysqlHostBlockedDialogByKey;
        private static readonly ConcurrentDictionary<string, DateTime> _mysqlHostBlockedLogByKey;
        private static readonly ConcurrentDictionary<string, DateTime> _cloudBranchDbSyncSkipLogByKey;
        private readonly SemaphoreSlim _connectionLimiter;
        private readonly int _maxConcurrentOperations;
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
        private const string GananciaRatioVentaCte = "RatioVenta AS (\r\n    SELECT l.VentaId AS VentaId,\r\n           SUM(CASE WHEN l.Clase IN (2, 3) THEN l.Neto ELSE 0 END) AS NetoMoney,\r\n           SUM(CASE WHEN l.Clase IN (2, 3) THEN l.Bruto ELSE 0 END) AS BrutoMoney,\r\n           SUM(CASE WHEN l.Clase = 3 THEN l.CostoNeto ELSE 0 END) AS CostoNetoSum,\r\n           SUM(CASE WHEN l.Clase = 3 THEN l.CostoBruto ELSE 0 END) AS CostoBrutoSum,\r\n           SUM(CASE WHEN l.Clase = 1 THEN 1 ELSE 0 END) AS LineasSinIva,\r\n           SUM(l.TomadaNeta) AS LineasNetas\r\n    FROM Lineas l\r\n    GROUP BY l.VentaId\r\n)";
        private const string GananciaRatioDescuentosCte = "RatioVenta AS (\r\n    SELECT l.VentaId AS VentaId,\r\n           SUM(CASE WHEN l.Clase IN (2, 3) THEN l.Neto ELSE 0 END) AS NetoMoney,\r\n           SUM(CASE WHEN l.Clase IN (2, 3) THEN l.Bruto ELSE 0 END) AS BrutoMoney\r\n    FROM Lineas l\r\n    WHERE l.VentaId IN (SELECT s0.Id FROM VentasSel s0 WHERE s0.Descuento <> 0)\r\n    GROUP BY l.VentaId\r\n)";
        private const string GananciaNotaItemsAggCte = "ItemsAgg AS (\r\n    SELECT ni.NotaId AS NotaId,\r\n           COUNT(*) AS Items,\r\n           SUM(COALESCE(ni.Importe, 0) * 1.0) AS Importe,\r\n           SUM(CASE WHEN COALESCE(ni.CostoUnitario, 0) <= 0 THEN COALESCE(ni.Importe, 0) * 1.0 ELSE 0 END) AS ImporteSinCosto,\r\n           SUM(COALESCE(ni.Cantidad, 0) * 1.0) AS Cantidad,\r\n           SUM(CASE WHEN COALESCE(ni.ReingresarAlStock, 0) <> 0 AND COALESCE(ni.CostoUnitario, 0) > 0\r\n                    THEN ni.Cantidad * ni.CostoUnitario ELSE 0 END) AS CostoReingreso,\r\n           SUM(CASE WHEN COALESCE(ni.CostoUnitario, 0) > 0 THEN ni.Cantidad * ni.CostoUnitario ELSE 0 END) AS CostoTodos\r\n    FROM NotaItems ni\r\n    WHERE ni.NotaId IN (SELECT Id FROM NotasSel)\r\n    GROUP BY ni.NotaId\r\n)";
        private const int MaxProductosMasDevueltos = 10;
        private const int MaxVentasBajoCostoPrincipales = 10;
        private const string GananciaToleranciaPerdidaSql = "0.000001";
        private const string GananciaSinPadresDeVariantesSql = "p.Id NOT IN (SELECT DISTINCT PadreID FROM Productos WHERE PadreID IS NOT NULL AND PadreID > 0)";
        private const string PointCheckoutSelectColumns = "OperationId, OriginId, Estado, AttemptSequence, Amount, Currency, TerminalId, DraftHash, DraftHashEconomico, OrderId, PaymentId, PaymentNumber, AuthorizationCode, StatusDetail, VentaId, SaleDraftJson, AckPending, CreatedAtUtc, UpdatedAtUtc";
        private const string PointEstadosBloqueantesSql = "'Prepared','OrderCreated','ActionRequired','Approved','ApprovedPendingPersistence','Unknown'";
        private const string PointEstadosAprobadosSql = "'Approved','ApprovedPendingPersistence'";
        private const string PointDatasetLegacyTableName = "PointDataset_Legacy_20261006";
        private const string PendingChangeOtpPrefix = "chg:";
        internal const string BusinessRegionalProfileTableName = "BusinessRegionalProfile";
        internal const string UruguayMinimumDesktopVersion = "1.7.0.0";
        private const string RegionalProfileSelectSql = "SELECT Id, CountryCode, Confirmed FROM BusinessRegionalProfile WHERE Id = 1 LIMIT 1;";
        private const string RegionalProfileSelectForUpdateSql = "SELECT Id, CountryCode, Confirmed FROM BusinessRegionalProfile WHERE Id = 1 LIMIT 1 FOR UPDATE;";
        private const string NotaSaldoAFavorConsumeSql = "UPDATE NotasAfip\r\n          SET SaldoAFavorEnVentaId = @VentaId,\r\n              UpdatedUtc = @UpdatedUtc\r\n          WHERE Id = @NotaId AND SaldoAFavorEnVentaId IS NULL;";

        /// <summary>
        /// Guards delete and password-change actions on administrator accounts: only an
        /// administrator may act on one, and deleting the last administrator in scope is refused.
        /// </summary>
        private async System.Threading.Tasks.Task EnforceAdministratorAccountProtectionAsync(
            int userId,
            AdministratorAccountAction action,
            System.Threading.CancellationToken cancellationToken)
        {
            var currentRole = await GetScopedUserRoleAsync(userId, cancellationToken);
            // Non-administrator targets need no protection here; a missing user (null role) also
            // returns without error.
            if (!IsAdministradorRole(currentRole))
            {
                return;
            }

            // The actor's role is read fresh from Usuarios rather than trusted from the session.
            if (!await ActorIsAdministradorAsync(App.CurrentUser, cancellationToken))
            {
                throw new AdministratorAccountProtectedException(action == AdministratorAccountAction.Delete
                    ? "Solo un administrador puede eliminar a un administrador."
                    : "Solo un administrador puede cambiar la contraseña de un administrador.");
            }

            if (action == AdministratorAccountAction.Delete)
            {
                // The count uses LOWER(TRIM(Role)) to match IsAdministradorRole, which trims and
                // ignores case; a role stored as " ADMINISTRADOR " counts on both sides.
                const string countSql = "SELECT COUNT(*) FROM Usuarios WHERE LOWER(TRIM(Role)) = 'administrador'";
                var parameters = new DynamicParameters();
                var scopedCountSql = countSql;
                // When operational data is scoped by branch, only administrators of the current
                // branch are counted, and a NULL SucursalId is treated as branch 1.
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

                // The count includes the account being deleted, so a value of 1 means it is the
                // only administrator left in scope.
                if (administradorCount <= 1)
                {
                    throw new AdministratorAccountProtectedException(
                        "No se puede eliminar al último administrador.");
                }
            }
        }

        /// <summary>
        /// Returns null when the user does not exist or, with branch scoping on, lives in another
        /// branch.
        /// </summary>
        private async System.Threading.Tasks.Task<string?> GetScopedUserRoleAsync(
            int userId,
            System.Threading.CancellationToken cancellationToken)
        {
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

        /// <summary>
        /// Trims and ignores case, so " administrador " matches; null never matches.
        /// </summary>
        internal static bool IsAdministradorRole(string? role)
        {
            return string.Equals(role?.Trim(), AdministradorRole, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rules for a role change: no change of one's own role, only administrators grant or
        /// remove Administrador, and the last administrator in scope cannot lose the role.
        /// Comparisons ignore case and surrounding spaces.
        /// </summary>
        private async System.Threading.Tasks.Task EnforceAdministratorRoleRulesAsync(
            int userId,
            string newRole,
            System.Threading.CancellationToken cancellationToken)
        {
            var scopedSql = "SELECT Role FROM Usuarios WHERE Id = @UserId";
            var scopeParameters = new DynamicParameters();
            scopeParameters.Add("UserId", userId, DbType.Int32);
            if (ShouldScopeOperationalDataBySucursal())
            {
                scopedSql += " AND COALESCE(SucursalId, 1) = @SucursalId";
                AddOperationalSucursalScopeParameter(scopeParameters, "SucursalId");
            }
            var currentRole = await ExecuteScalarAsync<string?>(scopedSql, scopeParameters, cancellationToken, "EnforceAdministratorRoleRulesAsync");
            // A null role means no row matched the id, or, when scoped, the user belongs to
            // another branch; both skip every rule below.
            if (currentRole is null) return; // usuario inexistente: lo maneja otro flujo

            if (string.Equals(currentRole.Trim(), newRole.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return; // sin cambio de rol
            }

            var actor = App.CurrentUser;
            // Self-change is refused before the admin check, so even an administrator cannot
            // demote or promote their own account.
            if (actor is not null && actor.Id == userId)
            {
                throw new RoleChangeNotAllowedException(
                    "No podés cambiar tu propio rol. Pedile a otro administrador que lo haga.");
            }

            // Changes between two non-administrator roles need no actor check; only granting or
            // removing Administrador is gated.
            var involvesAdmin = IsAdministradorRole(currentRole) || IsAdministradorRole(newRole);
            if (!involvesAdmin)
            {
                return;
            }

            var actorIsAdmin = await ActorIsAdministradorAsync(actor, cancellationToken);
            if (!actorIsAdmin)
            {
                throw new RoleChangeNotAllowedException(
                    "Solo un administrador puede dar o quitar el rol de Administrador.");
            }

            // Un admin solo puede dejar de serlo si quedan otros administradores.
            if (IsAdministradorRole(currentRole) && !IsAdministradorRole(newRole))
            {
                const string countSql = "SELECT COUNT(*) FROM Usuarios WHERE LOWER(TRIM(Role)) = 'administrador'";
                var countParameters = new DynamicParameters();
                var scopedCountSql = countSql;
                if (ShouldScopeOperationalDataBySucursal())
                {
                    scopedCountSql += " AND COALESCE(SucursalId, 1) = @SucursalId";
                    AddOperationalSucursalScopeParameter(countParameters, "SucursalId");
                }
                var administradorCount = await ExecuteScalarAsync<long>(scopedCountSql, countParameters, cancellationToken, "EnforceAdministratorRoleRulesAsync");
                // The current user still holds the role at this point, so a count of 1 means no
                // other administrator would remain.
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
            var role = await ExecuteScalarAsync<string?>(
                actorRoleSql,
                new { ActorId = actor.Id },
                cancellationToken,
                "ActorIsAdministradorAsync");
            // When the actor's row is missing or its Role is NULL, the cached session role decides
            // instead.
            return IsAdministradorRole(role ?? actor.Role);
        }

        internal static string BuildCreateAjustesNegocioSql(bool isMySql)
        {
            return isMySql
                ? "CREATE TABLE IF NOT EXISTS AjustesNegocio (\n                        Clave VARCHAR(100) NOT NULL PRIMARY KEY,\n                        Valor VARCHAR(1000) NULL,\n                        ActualizadoUtc DATETIME NULL,\n                        ActualizadoPor VARCHAR(191) NULL\n                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
                : "CREATE TABLE IF NOT EXISTS AjustesNegocio (\n                        Clave TEXT NOT NULL PRIMARY KEY,\n                        Valor TEXT NULL,\n                        ActualizadoUtc TEXT NULL,\n                        ActualizadoPor TEXT NULL\n                    );";
        }

        private System.Threading.Tasks.Task EnsureAjustesNegocioTableAsync(DbConnection connection, bool isMySql, System.Threading.CancellationToken cancellationToken)
        {
            return connection.ExecuteAsync(new CommandDefinition(BuildCreateAjustesNegocioSql(isMySql), cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Crea la tabla de ajustes si hace falta.
        /// </summary>
        private async System.Threading.Tasks.Task EnsureAjustesNegocioTableAsync(System.Threading.CancellationToken cancellationToken)
        {
            // The flag is set only after the DDL succeeds, so a failed attempt is retried on the
            // next call. Two concurrent first calls may both run the CREATE, which IF NOT EXISTS
            // makes harmless.
            if (_ajustesNegocioEnsured)
            {
                return;
            }

            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            await ExecuteNonQueryAsync(
                BuildCreateAjustesNegocioSql(isMySql),
                cancellationToken: cancellationToken);
            _ajustesNegocioEnsured = true;
        }

        public async System.Threading.Tasks.Task<GananciaAjustes> GetGananciaAjustesAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                // A failure to create is logged and the read still runs; if the table really is
                // missing, the SELECT below throws instead.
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

            // Only the three known keys are read; unknown values leave the matching property at
            // its default.
            var rows = await QueryReadAsync<AjusteNegocioRow>(
                "SELECT Clave, Valor FROM AjustesNegocio WHERE Clave IN (@A, @B, @C);",
                new { A = AjusteCostosIncluyenIvaKey, B = AjusteUySinIvaGestionKey, C = AjusteMetaMensualKey },
                cancellationToken);

            var ajustes = new GananciaAjustes();
            foreach (var row in rows)
            {
                switch (row.Clave)
                {
                    case AjusteCostosIncluyenIvaKey:
                        ajustes.CostosIncluyenIva = ParseFlag(row.Valor);
                        break;
                    case AjusteUySinIvaGestionKey:
                        ajustes.UySinIvaGestion = ParseFlag(row.Valor);
                        break;
                    case AjusteMetaMensualKey:
                        // Invariant culture means "1500.50" parses as 1500.5 regardless of machine
                        // locale; unparseable text leaves MetaMensual null rather than failing.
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
            ArgumentNullException.ThrowIfNull(ajustes);
            // Unlike the readers, a failure to create the table here propagates, since the write
            // cannot succeed without it.
            await EnsureAjustesNegocioTableAsync(cancellationToken);

            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            var upsertSql = BuildUpsertAjusteNegocioSql(isMySql);
            // Stored as invariant text with second precision, e.g. "2024-03-05 14:07:09", so both
            // engines hold the same format.
            var updatedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var updatedBy = string.IsNullOrWhiteSpace(usuario) ? null : usuario.Trim();

            // All three settings are written in one transaction, so a failure leaves none of them
            // changed.
            var changes = new[]
            {
                (Clave: AjusteCostosIncluyenIvaKey, Valor: FormatFlag(ajustes.CostosIncluyenIva)),
                (Clave: AjusteUySinIvaGestionKey, Valor: FormatFlag(ajustes.UySinIvaGestion)),
                (Clave: AjusteMetaMensualKey, Valor: ajustes.MetaMensual?.ToString(CultureInfo.InvariantCulture))
            };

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

                // The return value is unused; it only satisfies the generic transaction helper.
                return 0;
            }, cancellationToken);
        }

        private static string BuildUpsertAjusteNegocioSql(bool isMySql)
        {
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
            // Empty or whitespace keys are rejected before any database work.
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

            // Clave is the primary key, so at most one row matches.
            return rows.Count == 0 ? null : rows[0].Valor;
        }

        /// <summary>
        /// Persiste un ajuste arbitrario. <c>null</c> limpia el valor (vuelve a "no seteado").
        /// El <paramref name="usuario"/> queda en ActualizadoPor, igual que la regla fiscal de Ganancias.
        /// </summary>
        public async System.Threading.Tasks.Task SaveAjusteNegocioAsync(string clave, string? valor, string? usuario, System.Threading.CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(clave))
            {
                throw new ArgumentException("The key of a business setting is required.", nameof(clave));
            }

            // Se asegura la tabla ANTES de abrir la transacción principal,
            // para que el DDL "IF NOT EXISTS" no se anide dentro de la misma TX que escribe el UPSERT.
            await EnsureAjustesNegocioTableAsync(cancellationToken);

            // A null value deletes the row, so readers see "not set" again instead of a stored
            // NULL.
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
        /// Tri-state: null means unset or unrecognised, so a bad stored value is treated like a
        /// missing one rather than as false.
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
        /// Stored as "1"/"0", which ParseFlag reads back; null makes the save delete the row.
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
        /// Empty input defaults to "PES", and "DOL" is folded into "USD" so both codes group as one
        /// currency. Other codes pass through uppercased, e.g. " eur " becomes "EUR".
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
        /// A blank method counts as cash, so rows without a payment method still affect the
        /// physical cash drawer.
        /// </summary>
        private static bool EsMetodoCajaFisica(string? metodo)
        {
            return string.IsNullOrWhiteSpace(metodo) ||
                   metodo.Trim().Equals("Efectivo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank, "Cuenta Corriente", "Saldo a Favor" and "Desconocido" are not real collections;
        /// every other method is, case-insensitively and ignoring spaces.
        /// </summary>
        private static bool EsCobroReal(string? metodo)
        {
            return !string.IsNullOrWhiteSpace(metodo) &&
                   !metodo.Trim().Equals("Cuenta Corriente", StringComparison.OrdinalIgnoreCase) &&
                   !metodo.Trim().Equals("Saldo a Favor", StringComparison.OrdinalIgnoreCase) &&
                   !metodo.Trim().Equals("Desconocido", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Away-from-zero rounding makes 2.345 become 2.35 and -2.345 become -2.35, unlike the
        /// default banker's rounding that gives 2.34.
        /// </summary>
        private static decimal RoundCaja(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// MySQL gets a native DATETIME; SQLite stores dates as text, so the round-trip "o" format
        /// keeps the value sortable and exact.
        /// </summary>
        private void AddUtcDateTimeParameter(DynamicParameters parameters, string name, DateTime value)
        {
            var normalized = DateTimeUtcHandler.NormalizeDateTime(value);
            if (_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                parameters.Add(name, normalized, DbType.DateTime);
                return;
            }

            parameters.Add(name, normalized.ToString("o", CultureInfo.InvariantCulture), DbType.String);
        }

        /// <summary>
        /// The input is an Argentina local time converted to UTC. SQLite gets "yyyy-MM-dd HH:mm:ss"
        /// text, which compares correctly only against values stored in that same format.
        /// </summary>
        private void AddCajaSesionRangeParameter(DynamicParameters parameters, string name, DateTime value)
        {
            var normalized = ArgentinaTimeHelper.FromArgentinaLocalToUtc(value);
            if (_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                parameters.Add(name, normalized, DbType.DateTime);
                return;
            }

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
            string cacheKey = GetSetupCacheKey();
            if (_setupCompletedByKey.ContainsKey(cacheKey))
            {
                return;
            }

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
                await using var connection = CreateConnection();
                await OpenConnectionAsync(connection, cancellationToken);
                bool isMySql = connection is MySqlConnection;

                foreach (string sql in BuildCoreSchemaSql(isMySql))
                {
                    await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken));
                }

                await EnsureUsuariosTableAsync(cancellationToken);
                await EnsureCodigosRecuperacionTableAsync(cancellationToken);
                await EnsureAjustesNegocioTableAsync(connection, isMySql, cancellationToken);
                await EnsureBusinessRegionalProfileSchemaAsync(connection, isMySql, cancellationToken);
                await EnsureAfipPendientesStructureAsync(connection, isMySql, cancellationToken);
                await EnsureGridLayoutsTableAsync(connection, isMySql, cancellationToken);
                await EnsureNotaPdfSnapshotsTableAsync(connection, isMySql, cancellationToken);
                await EnsureNotaItemsTableAsync(connection, isMySql, cancellationToken);
                await ApplyPostSetupPatchesAsync(connection, cancellationToken);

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
            string id = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
            string bigId = isMySql ? "BIGINT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
            string text = isMySql ? "VARCHAR(255)" : "TEXT";
            string key = isMySql ? "VARCHAR(191)" : "TEXT";
            string longText = "TEXT";
            string date = isMySql ? "DATETIME" : "TEXT";
            string money = isMySql ? "DECIMAL(31,2)" : "DECIMAL(18,2)";
            string qty = isMySql ? "DECIMAL(18,3)" : "REAL";
            string boolean = isMySql ? "TINYINT" : "INTEGER";
            string bigInt = isMySql ? "BIGINT" : "INTEGER";
            string now = "CURRENT_TIMESTAMP";
            string options = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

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
                    Id {bigId},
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
                    ClienteId INT NOT NULL DEFAULT 0,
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

            await CreateIndexSafeAsync(connection, isMySql, "idx_RemitoItems_RemitoId", "RemitoItems", "RemitoId", false, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "idx_Remitos_VentaOrigenId", "Remitos", "VentaOrigenId", false, cancellationToken);
        }

        /// <summary>
        /// Columnas de AfipPendientes leídas de PRAGMA table_info o INFORMATION_SCHEMA.
        /// </summary>
        private static bool HasColumn(string name, ref List<(string Name, string Type)> columns)
        {
            foreach (var column in columns)
            {
                if (string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string? GetColumnType(string name, ref List<(string Name, string Type)> columns)
        {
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
            CustomMessageBox.Show(
                SqliteCorruptionHelper.BuildRuntimeError(),
                "Base de datos",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);

            try
            {
                string? exePath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exePath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("DatabaseHelper", "ReinicioTrasCorrupcion", "No se pudo reiniciar la aplicación.", ex, "FALLA");
            }

            System.Windows.Application.Current?.Shutdown();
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
            ThrowIfMonitorReportsOffline(operationName);

            int maxRetries = deadlockRetriesRemaining.HasValue
                ? Math.Min(_maxRetries, Math.Max(0, deadlockRetriesRemaining.Value))
                : _maxRetries;
            var limiter = _connectionLimiter;
            if (limiter != null)
            {
                await limiter.WaitAsync(cancellationToken);
            }

            try
            {
                for (int attempt = 0; ; attempt++)
                {
                    bool started = false;
                    try
                    {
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
                limiter?.Release();
            }
        }

        private static bool IsSqliteException(DbException ex) =>
            ex is System.Data.SQLite.SQLiteException || ex is Microsoft.Data.Sqlite.SqliteException;
    }
}
