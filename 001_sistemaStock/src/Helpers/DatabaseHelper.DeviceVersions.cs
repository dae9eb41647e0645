/*
 * Keeps track of which app version each device last reported and, on MySQL only, a minimum
 * required database version (the floor) that only ever moves up; it also reads and writes
 * suppliers (Proveedores) and clients (Clientes) limited to the current branch (sucursal). The
 * `_engine` string chooses the SQL dialect, or returns an empty result when the engine is neither
 * MySql nor SQLite. Floor operations call EnsureDatabaseSetupAsync before running through
 * ExecuteWithRetryAsync, and client reads call EnsureCoreCompatibilityColumnsReadyAsync first.
 * When branch scoping is on, the scope helpers add both a WHERE fragment and its matching
 * parameter. Rows with a NULL SucursalId are treated everywhere as belonging to the default
 * branch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using ClosedXML.Excel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QRCoder;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Rolls back using its own five-second deadline instead of the token it is given, so a
        /// rollback after a cancelled operation still gets a chance to run. It never throws: any
        /// failure is logged as a warning with the context name and reported as false, so the
        /// exception that led to the rollback is the one that propagates.
        /// </summary>
        private static async Task<bool> RollbackQuietlyAsync(DbTransaction transaction, CancellationToken cancellationToken, string context)
        {
            try
            {
                // The source is disposed when the try block ends, so the five-second timer only
                // covers this one rollback call.
                using var cleanupDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await transaction.RollbackAsync(cleanupDeadline.Token);
                return true;
            }
            catch (Exception rollbackEx)
            {
                AppLog.Advertencia(
                    nameof(DatabaseHelper),
                    "RollbackFallido",
                    "No se pudo revertir una transacción; probablemente la conexión ya estaba cerrada.",
                    "ROLLBACK_NO_CONFIRMADO",
                    extra: new Dictionary<string, string>
                    {
                        ["Contexto"] = context,
                        ["Error"] = rollbackEx.Message
                    });
                // The caller in this file ignores the result and throws its own wrapped exception
                // either way.
                return false;
            }
        }

        public async Task<T> RunInTransactionAsync<T>(Func<DbConnection, DbTransaction, Task<T>> action, CancellationToken cancellationToken = default)
        {
            // The default overload always enforces the compatibility guard and leaves the MySQL command timeout at
            // its configured value.
            return await RunInTransactionInternalAsync(action, cancellationToken, enforceCompatibilityGuard: true, mySqlCommandTimeoutOverrideSeconds: null);
        }

        /// <summary>
        /// Same as the default overload, except a caller can pass a MySQL command timeout in
        /// seconds. Null keeps the configured value. SaveProveedorAsync uses this overload with
        /// ProductWriteMySqlCommandTimeoutSeconds.
        /// </summary>
        public async Task<T> RunInTransactionAsync<T>(Func<DbConnection, DbTransaction, Task<T>> action, int? mySqlCommandTimeoutOverrideSeconds, CancellationToken cancellationToken = default)
        {
            return await RunInTransactionInternalAsync(action, cancellationToken, enforceCompatibilityGuard: true, mySqlCommandTimeoutOverrideSeconds: mySqlCommandTimeoutOverrideSeconds);
        }

        /// <summary>
        /// Upserts one row per device name. Engines other than MySql or SQLite (compared
        /// case-insensitively) make this a silent no-op, and that check runs before argument
        /// validation, so a blank name throws only on those two engines.
        /// </summary>
        public async Task RecordDeviceVersionAsync(string deviceName, string version, CancellationToken cancellationToken = default)
        {
            if (!_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) && !_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(deviceName))
            {
                throw new ArgumentException("El nombre del dispositivo no puede ser vacío.", nameof(deviceName));
            }

            var normalizedDevice = deviceName.Trim();
            var normalizedVersion = string.IsNullOrWhiteSpace(version) ? "0.0.0.0" : version.Trim();
            // Both dialects are upserts that depend on DeviceName being unique: MySQL through a
            // duplicate key, SQLite through ON CONFLICT(DeviceName). A device that reports again
            // updates Version and LastSeen on its existing row instead of adding a second one.
            var sql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                ? @"INSERT INTO DispositivosVersion (DeviceName, Version, LastSeen)
                    VALUES (@DeviceName, @Version, CURRENT_TIMESTAMP)
                    ON DUPLICATE KEY UPDATE Version = VALUES(Version), LastSeen = CURRENT_TIMESTAMP;"
                : @"INSERT INTO DispositivosVersion (DeviceName, Version, LastSeen)
                    VALUES (@DeviceName, @Version, CURRENT_TIMESTAMP)
                    ON CONFLICT(DeviceName) DO UPDATE SET Version = excluded.Version, LastSeen = CURRENT_TIMESTAMP;";

            await ExecuteNonQueryAsync(sql, new { DeviceName = normalizedDevice, Version = normalizedVersion }, cancellationToken, false, nameof(RecordDeviceVersionAsync));
        }

        /// <summary>
        /// Returns an empty list on engines other than MySql or SQLite. On MySQL with the branch
        /// schema present, each row also carries branch data. Everywhere else it returns only name,
        /// version and last-seen time.
        /// </summary>
        public async Task<List<DeviceVersionInfo>> GetDeviceVersionsAsync(CancellationToken cancellationToken = default)
        {
            if (!_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) && !_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return new List<DeviceVersionInfo>();
            }

            try
            {
                // The probe adds two counts, the SucursalId column and the Sucursales table, and
                // only a total of exactly 2 enables the branch query. For example, if the column
                // exists but the table does not, the total is 1 and the plain query is used.
                // SQLite never takes the branch path, even when its table already has the column.
                var haveBranchSchema = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) &&
                    (await QueryReadAsync<long>(
                        @"SELECT
                    (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS
                     WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'DispositivosVersion' AND COLUMN_NAME = 'SucursalId')
                  + (SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES
                     WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'Sucursales')",
                        null,
                        cancellationToken,
                        "GetDeviceVersionsAsync"))
                    .FirstOrDefault() == 2L;
                if (haveBranchSchema)
                {
                    // LEFT JOIN keeps devices with no branch or an unknown branch, leaving
                    // SucursalNombre null. SucursalesActivas is the same scalar count of active
                    // branches repeated on every row.
                    return await QueryReadAsync<DeviceVersionInfo>(
                        @"SELECT d.DeviceName, d.Version, d.LastSeen, d.SucursalId, s.Nombre AS SucursalNombre,
                       (SELECT COUNT(*) FROM Sucursales WHERE Activa = 1) AS SucursalesActivas
                FROM DispositivosVersion d
                LEFT JOIN Sucursales s ON s.Id = d.SucursalId",
                        null,
                        cancellationToken,
                        "GetDeviceVersionsAsync");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Si la consulta falla, caer en el esquema previo sin sucursal.
            }

            // This fallback also runs when the probe or branch query throws something other than
            // cancellation, so branch fields keep their model defaults.
            return await QueryReadAsync<DeviceVersionInfo>(
                "SELECT DeviceName, Version, LastSeen FROM DispositivosVersion",
                null,
                cancellationToken,
                "GetDeviceVersionsAsync");
        }

        private static async Task EnsureDeviceVersionBranchColumnAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            try
            {
                if (connection is MySqlConnection mysqlConnection)
                {
                    await EnsureMySqlColumnAsync(mysqlConnection, "DispositivosVersion", "SucursalId", "INT NULL", cancellationToken);
                    return;
                }

                if (IsSqliteConnection(connection)
                    && !(await connection.QueryAsync<dynamic>(new CommandDefinition("PRAGMA table_info(DispositivosVersion);",
                            cancellationToken: cancellationToken)))
                        .Select(row => (string)row.name)
                        .ToList()
                        .Contains("SucursalId", StringComparer.OrdinalIgnoreCase))
                {
                    await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE DispositivosVersion ADD COLUMN SucursalId INTEGER NULL;",
                        cancellationToken: cancellationToken));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Best-effort: sin esta columna el registro simplemente no asocia dispositivo ↔ sucursal.
            }
        }

        /// <summary>
        /// Stamps the current branch from SucursalContextHelper onto an existing device row. An
        /// UPDATE that matches no row changes nothing, so this only has an effect once the device's
        /// row exists. Errors other than cancellation are ignored because the link is
        /// informational.
        /// </summary>
        private static async Task TryRecordDeviceBranchAsync(DbConnection connection, string deviceName, CancellationToken cancellationToken)
        {
            try
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    "UPDATE DispositivosVersion SET SucursalId = @SucursalId WHERE DeviceName = @DeviceName;",
                    new { SucursalId = SucursalContextHelper.GetCurrentSucursalId(), DeviceName = deviceName },
                    cancellationToken: cancellationToken));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Best-effort: solo es el vínculo informativo del dispositivo con la sucursal.
            }
        }

        /// <summary>
        /// Returns null for non-MySQL engines. Otherwise it reads every floor row and collapses
        /// them into one result with ToHighestDatabaseVersionFloorInfo, the same reducer the
        /// promotion path uses, so reads and promotions compare against the same value.
        /// </summary>
        public async Task<DatabaseVersionFloorInfo?> GetDatabaseVersionFloorAsync(CancellationToken cancellationToken = default)
        {
            if (!_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            await EnsureDatabaseSetupAsync(cancellationToken);

            return await ExecuteWithRetryAsync(async conn =>
            {
                try
                {
                    var rows = await conn.QueryAsync<DatabaseVersionFloorRow>(new CommandDefinition(
                        "SELECT Id, RequiredVersion, DeviceName, UpdatedAt FROM DatabaseVersionFloor;",
                        cancellationToken: cancellationToken));

                    return ToHighestDatabaseVersionFloorInfo(rows.ToList());
                }
                catch (MySqlException ex) when (IsBestEffortCompatibilityMetadataMySqlError(ex))
                {
                    _monitor?.RequestImmediateCheck("DatabaseVersionFloor.Read.BestEffort");
                    if (ShouldResetMySqlPools(ex))
                    {
                        // ClearAllPools discards every pooled MySqlConnector connection, so later
                        // work opens fresh connections instead of reusing ones that
                        // ShouldResetMySqlPools marked as suspect.
                        MySqlConnection.ClearAllPools();
                    }

                    LogCompatibilityMetadataIncident(
                        "DatabaseVersionFloorReadBestEffort",
                        "Se omitió la lectura del floor de versión MySQL por una falla transitoria de metadata.",
                        ex,
                        new Dictionary<string, string>
                        {
                            ["Operacion"] = nameof(GetDatabaseVersionFloorAsync),
                            ["Tabla"] = DatabaseVersionFloorTableName
                        });
                    return null;
                }
            }, cancellationToken, 5, nameof(GetDatabaseVersionFloorAsync));
        }

        /// <summary>
        /// On MySQL, one transaction records the device's version and raises the floor when the
        /// required version is strictly higher than the current floor. The floor is never lowered.
        /// The return value is the floor after the call, or null on other engines.
        /// </summary>
        public async Task<DatabaseVersionFloorInfo?> UpdateDeviceVersionAndPromoteFloorAsync(
            string deviceName,
            string version,
            CancellationToken cancellationToken = default,
            string? requiredVersionOverride = null)
        {
            if (!_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(deviceName))
            {
                throw new ArgumentException("El nombre del dispositivo no puede ser vacío.", nameof(deviceName));
            }

            var normalizedDevice = deviceName.Trim();
            var normalizedDeviceVersion = string.IsNullOrWhiteSpace(version) ? "0.0.0.0" : version.Trim();
            // The override lets the floor be set to a version other than the one the device
            // reports. The device row always stores the device's own version.
            var normalizedRequiredVersion = string.IsNullOrWhiteSpace(requiredVersionOverride)
                ? normalizedDeviceVersion
                : requiredVersionOverride.Trim();

            var parsedCurrent = TryParseVersionValue(normalizedRequiredVersion) ?? new Version(0, 0, 0, 0);

            await EnsureDatabaseSetupAsync(cancellationToken);

            return await ExecuteWithRetryAsync(async conn =>
            {
                DbTransaction? transaction = null;
                try
                {
                    // The transaction is started inside the retry lambda, so every attempt gets
                    // its own transaction on the connection that ExecuteWithRetryAsync supplies.
                    transaction = await conn.BeginTransactionAsync(cancellationToken);

                    // 1. Guardar o actualizar el dispositivo en la tabla de dispositivos conectados.
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"INSERT INTO DispositivosVersion (DeviceName, Version, LastSeen)
                          VALUES (@DeviceName, @Version, CURRENT_TIMESTAMP)
                          ON DUPLICATE KEY UPDATE Version = VALUES(Version), LastSeen = CURRENT_TIMESTAMP;",
                        new { DeviceName = normalizedDevice, Version = normalizedDeviceVersion },
                        transaction,
                        CommandTimeoutSeconds,
                        cancellationToken: cancellationToken));

                    // 2. Comparar contra el floor actual.
                    var floorsInTx = (await conn.QueryAsync<DatabaseVersionFloorRow>(new CommandDefinition(
                        "SELECT Id, RequiredVersion, DeviceName, UpdatedAt FROM DatabaseVersionFloor;",
                        null,
                        transaction,
                        CommandTimeoutSeconds,
                        cancellationToken: cancellationToken))).ToList();
                    // The floor is read inside the same transaction as the device upsert, so the
                    // comparison and any write that follows happen in one unit.
                    var floorSnapshot = ToHighestDatabaseVersionFloorInfo(floorsInTx);

                    var currentFloor = floorSnapshot?.RequiredVersion;
                    currentFloor ??= new Version(0, 0, 0, 0);

                    DatabaseVersionFloorInfo? updatedFloor;

                    // The comparison is strict: a device at exactly the floor version leaves the
                    // floor row, including its DeviceName and UpdatedAt, unchanged.
                    if (parsedCurrent > currentFloor)
                    {
                        // Picks the lowest Id as the row to keep. FirstOrDefault yields 0 when
                        // there are no rows.
                        var primaryFloorId = floorsInTx
                            .OrderBy(row => row.Id)
                            .Select(row => row.Id)
                            .FirstOrDefault();

                        // A positive Id means an existing row is reused. For example, with Ids 3
                        // and 7, row 3 is updated and row 7 is deleted, leaving exactly one floor
                        // row.
                        if (primaryFloorId > 0)
                        {
                            await conn.ExecuteAsync(new CommandDefinition(
                                "UPDATE DatabaseVersionFloor SET RequiredVersion = @RequiredVersion, DeviceName = @DeviceName, UpdatedAt = CURRENT_TIMESTAMP WHERE Id = @Id;",
                                new { Id = primaryFloorId, RequiredVersion = normalizedRequiredVersion, DeviceName = normalizedDevice },
                                transaction,
                                CommandTimeoutSeconds,
                                cancellationToken: cancellationToken));

                            var extraIds = floorsInTx.Where(r => r.Id != primaryFloorId).Select(r => r.Id).ToList();
                            if (extraIds.Count > 0)
                            {
                                foreach (var extra in extraIds)
                                {
                                    await conn.ExecuteAsync(new CommandDefinition(
                                        "DELETE FROM DatabaseVersionFloor WHERE Id = @Id;",
                                        new { Id = extra },
                                        transaction,
                                        CommandTimeoutSeconds,
                                        cancellationToken: cancellationToken));
                                }
                            }
                        }
                        else
                        {
                            // Runs when there are no rows, or only rows with Ids of 0 or less.
                            // Clearing the table first guarantees that the single inserted row is
                            // the only floor left.
                            await conn.ExecuteAsync(new CommandDefinition(
                                "DELETE FROM DatabaseVersionFloor;",
                                null,
                                transaction,
                                CommandTimeoutSeconds,
                                cancellationToken: cancellationToken));

                            await conn.ExecuteAsync(new CommandDefinition(
                                "INSERT INTO DatabaseVersionFloor (RequiredVersion, DeviceName) VALUES (@RequiredVersion, @DeviceName);",
                                new { RequiredVersion = normalizedRequiredVersion, DeviceName = normalizedDevice },
                                transaction,
                                CommandTimeoutSeconds,
                                cancellationToken: cancellationToken));
                        }

                        // Re-read inside the transaction so the returned floor reflects what was
                        // actually stored, including the UpdatedAt the database assigned.
                        var floorsAfter = (await conn.QueryAsync<DatabaseVersionFloorRow>(new CommandDefinition(
                            "SELECT Id, RequiredVersion, DeviceName, UpdatedAt FROM DatabaseVersionFloor;",
                            null,
                            transaction,
                            CommandTimeoutSeconds,
                            cancellationToken: cancellationToken))).ToList();
                        updatedFloor = ToHighestDatabaseVersionFloorInfo(floorsAfter);
                    }
                    else
                    {
                        // With no promotion the earlier snapshot is returned. It is null when the
                        // table is empty and the required version was 0.0.0.0.
                        updatedFloor = floorSnapshot;
                    }

                    // Commit happens only after every statement has succeeded, so the device
                    // upsert and the floor change become visible together or not at all.
                    await transaction.CommitAsync(cancellationToken);
                    return updatedFloor;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The transaction is null when BeginTransactionAsync itself threw, and then
                    // there is nothing to roll back.
                    if (transaction is not null)
                    {
                        await RollbackQuietlyAsync(transaction, cancellationToken, nameof(UpdateDeviceVersionAndPromoteFloorAsync));
                    }

                    var message = "No se pudo actualizar el floor de versión de la base de datos.";
                    AppLog.Advertencia(nameof(DatabaseHelper), nameof(UpdateDeviceVersionAndPromoteFloorAsync), message, "FALLA",
                        extra: new Dictionary<string, string> { ["Error"] = ex.Message });
                    // Any non-cancellation failure is logged and rethrown as DataAccessException,
                    // with the original as the inner exception. OperationCanceledException skips
                    // this block and propagates unwrapped.
                    throw new DataAccessException(message, ex);
                }
            }, cancellationToken, 5, nameof(UpdateDeviceVersionAndPromoteFloorAsync));
        }

        /// <summary>
        /// No-op for non-MySQL engines. On MySQL the check is handed to
        /// App.EnsureCompatibilityForDatabaseWriteAsync, passing this helper.
        /// </summary>
        public async Task EnsureCompatibilityForWriteAsync(CancellationToken cancellationToken = default)
        {
            if (!_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await App.EnsureCompatibilityForDatabaseWriteAsync(this, cancellationToken);
        }

        /// <summary>
        /// With scoping on, only suppliers in the current branch are returned. Rows with a NULL
        /// SucursalId are reported as the default branch and joined to that branch's code, so
        /// SucursalCodigo is filled for them too.
        /// </summary>
        public async Task<List<Proveedor>> GetAllProveedoresAsync(CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            var branchWhere = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                branchWhere = "WHERE " + BuildOperationalSucursalScopeClause("p", "SucursalId");
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }

            // Formatted with the invariant culture because the number is spliced into the SQL text
            // instead of being bound as a parameter.
            string defaultBranchId = SucursalContextHelper.DefaultSucursalId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);

            var sql = $@"
                SELECT p.Id,
                       COALESCE(p.SucursalId, {defaultBranchId}) AS SucursalId,
                       p.NumeroSucursal,
                       s.Codigo AS SucursalCodigo,
                       p.Nombre,
                       p.Direccion,
                       p.Contacto,
                       p.Observaciones
                FROM Proveedores p
                LEFT JOIN Sucursales s ON s.Id = COALESCE(p.SucursalId, {defaultBranchId})
                {branchWhere}
                ORDER BY p.Nombre";

            return await QueryReadAsync<Proveedor>(sql, parameters, cancellationToken, "GetAllProveedoresAsync");
        }

        /// <summary>
        /// FirstOrDefault gives null when the Id does not exist or belongs to another branch while
        /// scoping is on, even though the declared return type is not nullable.
        /// </summary>
        public async Task<Proveedor> GetProveedorByIdAsync(int proveedorId, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            parameters.Add("Id", proveedorId, DbType.Int32);

            var branchWhere = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                branchWhere = " AND " + BuildOperationalSucursalScopeClause("p", "SucursalId");
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }

            string defaultBranchId = SucursalContextHelper.DefaultSucursalId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);

            var sql = $@"
                SELECT p.Id,
                       COALESCE(p.SucursalId, {defaultBranchId}) AS SucursalId,
                       p.NumeroSucursal,
                       s.Codigo AS SucursalCodigo,
                       p.Nombre,
                       p.Direccion,
                       p.Contacto,
                       p.Observaciones
                FROM Proveedores p
                LEFT JOIN Sucursales s ON s.Id = COALESCE(p.SucursalId, {defaultBranchId})
                WHERE p.Id = @Id{branchWhere}";

            return (await QueryReadAsync<Proveedor>(sql, parameters, cancellationToken, "GetProveedorByIdAsync")).FirstOrDefault();
        }

        /// <summary>
        /// The update path changes only Nombre, Direccion, Contacto and Observaciones by Id. It
        /// leaves SucursalId and NumeroSucursal as they were and applies no branch filter. The
        /// insert path assigns the branch, an optional per-branch number, and writes the new Id
        /// back onto the passed object.
        /// </summary>
        public async Task SaveProveedorAsync(Proveedor proveedor, bool isUpdate, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(proveedor.Nombre))
            {
                throw new ArgumentException("El nombre del proveedor no puede estar vacío.", nameof(proveedor.Nombre));
            }

            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            // Both functions return the last id generated on the current connection, which is why
            // the query runs on the same connection and transaction right after the INSERT.
            var lastIdSql = isMySql ? "SELECT LAST_INSERT_ID();" : "SELECT last_insert_rowid();";

            // The target branch is read once, before the transaction starts, so every attempt
            // inside it uses the same value.
            var requestedSucursalId = GetMasterDataWriteSucursalId();

            await RunInTransactionAsync<object?>(async (conn, transaction) =>
            {
                var sucursalId = requestedSucursalId;

                if (isUpdate)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        @"UPDATE Proveedores
                          SET Nombre = @Nombre,
                              Direccion = @Direccion,
                              Contacto = @Contacto,
                              Observaciones = @Observaciones
                          WHERE Id = @Id;",
                        new
                        {
                            proveedor.Nombre,
                            proveedor.Direccion,
                            proveedor.Contacto,
                            proveedor.Observaciones,
                            proveedor.Id
                        },
                        transaction,
                        CommandTimeoutSeconds,
                        cancellationToken: cancellationToken));
                    return null;
                }

                // 0 means "no per-branch number" and is stored as NULL in the INSERT below.
                var supplierNumber = 0;
                if (ShouldMasterDataUseSucursalNumbers(conn))
                {
                    // The number is taken inside the same transaction as the INSERT, so the number
                    // and the new row commit or roll back together.
                    supplierNumber = await GetNextSucursalNumberAsync(conn, transaction, "Proveedores", "SucursalId");
                    AppendMasterDataSucursalNumberDiagnostics(
                        conn,
                        transaction,
                        "Proveedor",
                        requestedSucursalId,
                        sucursalId,
                        supplierNumber,
                        $"sucursalIdInsert:{sucursalId.ToString(System.Globalization.CultureInfo.InvariantCulture)} numeroSucursalInsert:{supplierNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                }

                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO Proveedores (SucursalId, NumeroSucursal, Nombre, Direccion, Contacto, Observaciones)
                      VALUES (@SucursalId, @NumeroSucursal, @Nombre, @Direccion, @Contacto, @Observaciones);",
                    new
                    {
                        SucursalId = sucursalId,
                        NumeroSucursal = supplierNumber == 0 ? null : (int?)supplierNumber,
                        proveedor.Nombre,
                        proveedor.Direccion,
                        proveedor.Contacto,
                        proveedor.Observaciones
                    },
                    transaction,
                    CommandTimeoutSeconds,
                    cancellationToken: cancellationToken));

                var newId = await conn.ExecuteScalarAsync<long>(new CommandDefinition(lastIdSql, null, transaction, CommandTimeoutSeconds, cancellationToken: cancellationToken));
                // unchecked stops the narrowing from long to int from throwing an overflow
                // exception.
                proveedor.Id = unchecked((int)newId);
                return null;
            }, ProductWriteMySqlCommandTimeoutSeconds, cancellationToken);
        }

        /// <summary>
        /// With scoping on, a supplier outside the current branch simply matches no row, so nothing
        /// is deleted and no error is raised.
        /// </summary>
        public async Task DeleteProveedorAsync(int proveedorId, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            parameters.Add("Id", proveedorId, DbType.Int32);
            var sql = "DELETE FROM Proveedores WHERE Id = @Id";
            if (ShouldScopeOperationalDataBySucursal())
            {
                sql += $" AND COALESCE(SucursalId, {SucursalContextHelper.DefaultSucursalId}) = @SucursalId";
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }
            await ExecuteAsync(sql, parameters, cancellationToken, "DeleteProveedorAsync");
        }

        /// <summary>
        /// No search filter and no limit: every client in scope is returned.
        /// </summary>
        public Task<List<sistemaStock.Models.Cliente>> GetAllClientesAsync(CancellationToken cancellationToken = default)
            => ReadClientesAsync(null, null, cancellationToken);

        /// <summary>
        /// The limit is clamped before querying. For example, 0 becomes 1 and 500 becomes 200.
        /// </summary>
        public Task<List<sistemaStock.Models.Cliente>> SearchClientesAsync(string? search, int limit = 50, CancellationToken cancellationToken = default)
            => ReadClientesAsync(search, Math.Clamp(limit, 1, 200), cancellationToken);

        /// <summary>
        /// Applies the same branch scope as the listing, so the count matches what
        /// GetAllClientesAsync returns. COUNT(*) always yields one row, which Single relies on.
        /// </summary>
        public async Task<int> GetClientesCountAsync(CancellationToken cancellationToken = default)
        {
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);
            var parameters = new DynamicParameters();
            var where = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                where = " WHERE " + BuildOperationalSucursalScopeClause("c", "SucursalId");
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }
            return (await QueryReadAsync<int>("SELECT COUNT(*) FROM Clientes c" + where, parameters, cancellationToken, "GetClientesCountAsync")).Single();
        }

        /// <summary>
        /// A client's balance is the SaldoHistorico of their newest movement (highest Id) in the
        /// same branch, with NULL branches treated as the default on both sides, or 0 when there
        /// are none. For example, movements 10 (500) and 12 (300) give a balance of 300.
        /// </summary>
        private static string BuildClienteSaldoExpression(string alias)
        {
            string defaultBranchId = SucursalContextHelper.DefaultSucursalId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            return $"COALESCE((SELECT m.SaldoHistorico FROM MovimientosCuentaCorriente m\r\n                WHERE m.ClienteId = {alias}.Id\r\n                  AND COALESCE(m.SucursalId, {defaultBranchId}) = COALESCE({alias}.SucursalId, {defaultBranchId})\r\n                ORDER BY m.Id DESC LIMIT 1), 0)";
        }

        /// <summary>
        /// The SQL ends with a space after the JOIN, so a WHERE clause or ORDER BY can be appended
        /// directly.
        /// </summary>
        private static string BuildClienteSelectSql()
        {
            string defaultBranchId = SucursalContextHelper.DefaultSucursalId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            return $"SELECT c.Id,\r\n                COALESCE(c.SucursalId, {defaultBranchId}) AS SucursalId,\r\n                c.NumeroSucursal, s.Codigo AS SucursalCodigo, c.RazonSocial, c.Nombre,\r\n                c.TipoDoc, c.NroDoc, c.CondicionIVA, c.Domicilio, c.Observaciones,\r\n                c.Email, c.LimiteCredito, {BuildClienteSaldoExpression("c")} AS Saldo\r\n                FROM Clientes c\r\n                LEFT JOIN Sucursales s ON s.Id = COALESCE(c.SucursalId, {defaultBranchId}) ";
        }

        /// <summary>
        /// Builds the filter in order: branch scope, then the optional search, then a stable ORDER
        /// BY and an optional LIMIT bound as a parameter.
        /// </summary>
        private async Task<List<sistemaStock.Models.Cliente>> ReadClientesAsync(string? search, int? limit, CancellationToken cancellationToken)
        {
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);
            var parameters = new DynamicParameters();
            var where = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                where = "WHERE " + BuildOperationalSucursalScopeClause("c", "SucursalId");
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The term is lowercased and wrapped in %, and LIKE wildcards are escaped with
                // '!'. '!' is escaped first so the escapes added afterwards are not doubled. For
                // example, "50%_A" becomes "%50!%!_a%".
                var term = "%" + search.Trim().ToLowerInvariant().Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + "%";
                parameters.Add("Search", term);
                where += (where.Length == 0 ? "WHERE " : " AND ") + @"(
                    LOWER(COALESCE(c.RazonSocial, '')) LIKE @Search ESCAPE '!'
                    OR LOWER(COALESCE(c.Nombre, '')) LIKE @Search ESCAPE '!'
                    OR LOWER(COALESCE(c.Email, '')) LIKE @Search ESCAPE '!'
                    OR REPLACE(REPLACE(REPLACE(COALESCE(c.NroDoc, ''), '-', ''), '.', ''), ' ', '') LIKE @Search ESCAPE '!')";
            }
            // The stored NroDoc is compared with hyphens, dots and spaces removed, so a search for
            // 20123456789 matches a stored 20-12345678-9.
            if (limit is not null)
            {
                parameters.Add("Limit", limit.Value);
            }
            // Ordering by RazonSocial and then Id gives ties a fixed order, so LIMIT always cuts
            // the list at the same place.
            var sql = BuildClienteSelectSql() + where + " ORDER BY c.RazonSocial, c.Id" + (limit is null ? string.Empty : " LIMIT @Limit");
            return await QueryReadAsync<sistemaStock.Models.Cliente>(sql, parameters, cancellationToken, nameof(ReadClientesAsync));
        }

        /// <summary>
        /// Same columns and balance rule as BuildClienteSelectSql, written inline. Returns null
        /// when the Id is missing or outside the current branch.
        /// </summary>
        public async Task<sistemaStock.Models.Cliente?> GetClienteByIdAsync(int clienteId, CancellationToken cancellationToken = default)
        {
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);
            var parameters = new DynamicParameters();
            parameters.Add("Id", clienteId, DbType.Int32);
            var branchWhere = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                branchWhere = " AND " + BuildOperationalSucursalScopeClause("c", "SucursalId");
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }

            string defaultBranchId = SucursalContextHelper.DefaultSucursalId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);

            var sql = $@"
                SELECT c.Id,
                       COALESCE(c.SucursalId, {defaultBranchId}) AS SucursalId,
                       c.NumeroSucursal,
                       s.Codigo AS SucursalCodigo,
                       c.RazonSocial,
                       c.Nombre,
                       c.TipoDoc,
                       c.NroDoc,
                       c.CondicionIVA,
                       c.Domicilio,
                       c.Observaciones,
                       c.Email,
                       c.LimiteCredito,
                       COALESCE((
                           SELECT m.SaldoHistorico
                           FROM MovimientosCuentaCorriente m
                           WHERE m.ClienteId = c.Id
                             AND COALESCE(m.SucursalId, {defaultBranchId}) = COALESCE(c.SucursalId, {defaultBranchId})
                           ORDER BY m.Id DESC
                           LIMIT 1
                       ), 0) AS Saldo
                FROM Clientes c
                LEFT JOIN Sucursales s ON s.Id = COALESCE(c.SucursalId, {defaultBranchId})
                WHERE c.Id = @Id{branchWhere}";

            return (await QueryReadAsync<sistemaStock.Models.Cliente>(sql, parameters, cancellationToken, nameof(GetClienteByIdAsync))).FirstOrDefault();
        }

        /// <summary>
        /// Matches RazonSocial case-insensitively and exactly, not as a substring. When several
        /// clients match, LIMIT 1 returns one of them, and no ORDER BY decides which.
        /// </summary>
        public async Task<sistemaStock.Models.Cliente?> GetClientePorRazonSocialAsync(string razonSocial, CancellationToken cancellationToken = default)
        {
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);
            var parameters = new DynamicParameters();
            parameters.Add("Razon", razonSocial, DbType.String);
            var branchWhere = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                branchWhere = " AND " + BuildOperationalSucursalScopeClause("c", "SucursalId");
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }

            string defaultBranchId = SucursalContextHelper.DefaultSucursalId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);

            var sql = $@"
                SELECT c.Id,
                       COALESCE(c.SucursalId, {defaultBranchId}) AS SucursalId,
                       c.NumeroSucursal,
                       s.Codigo AS SucursalCodigo,
                       c.RazonSocial,
                       c.Nombre,
                       c.TipoDoc,
                       c.NroDoc,
                       c.CondicionIVA,
                       c.Domicilio,
                       c.Observaciones,
                       c.Email,
                       c.LimiteCredito,
                       COALESCE((
                           SELECT m.SaldoHistorico
                           FROM MovimientosCuentaCorriente m
                           WHERE m.ClienteId = c.Id
                             AND COALESCE(m.SucursalId, {defaultBranchId}) = COALESCE(c.SucursalId, {defaultBranchId})
                           ORDER BY m.Id DESC
                           LIMIT 1
                       ), 0) AS Saldo
                FROM Clientes c
                LEFT JOIN Sucursales s ON s.Id = COALESCE(c.SucursalId, {defaultBranchId})
                WHERE LOWER(c.RazonSocial) = LOWER(@Razon){branchWhere}
                LIMIT 1";

            return (await QueryReadAsync<sistemaStock.Models.Cliente>(sql, parameters, cancellationToken, nameof(GetClientePorRazonSocialAsync))).FirstOrDefault();
        }

        /// <summary>
        /// Exact match on the stored NroDoc. Unlike the search above it keeps punctuation and case,
        /// so "20-12345678-9" does not find a stored "20123456789".
        /// </summary>
        public async Task<sistemaStock.Models.Cliente?> GetClientePorNroDocAsync(string nroDoc, CancellationToken cancellationToken = default)
        {
            await EnsureCoreCompatibilityColumnsReadyAsync(cancellationToken);
            var parameters = new DynamicParameters();
            parameters.Add("NroDoc", nroDoc, DbType.String);
            var branchWhere = string.Empty;
            if (ShouldScopeOperationalDataBySucursal())
            {
                branchWhere = " AND " + BuildOperationalSucursalScopeClause("c", "SucursalId");
                AddOperationalSucursalScopeParameter(parameters, "SucursalId");
            }

            string defaultBranchId = SucursalContextHelper.DefaultSucursalId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);

            var sql = $@"
                SELECT c.Id,
                       COALESCE(c.SucursalId, {defaultBranchId}) AS SucursalId,
                       c.NumeroSucursal,
                       s.Codigo AS SucursalCodigo,
                       c.RazonSocial,
                       c.Nombre,
                       c.TipoDoc,
                       c.NroDoc,
                       c.CondicionIVA,
                       c.Domicilio,
                       c.Observaciones,
                       c.Email,
                       c.LimiteCredito,
                       COALESCE((
                           SELECT m.SaldoHistorico
                           FROM MovimientosCuentaCorriente m
                           WHERE m.ClienteId = c.Id
                             AND COALESCE(m.SucursalId, {defaultBranchId}) = COALESCE(c.SucursalId, {defaultBranchId})
                           ORDER BY m.Id DESC
                           LIMIT 1
                       ), 0) AS Saldo
                FROM Clientes c
                LEFT JOIN Sucursales s ON s.Id = COALESCE(c.SucursalId, {defaultBranchId})
                WHERE c.NroDoc = @NroDoc{branchWhere}
                LIMIT 1";

            return (await QueryReadAsync<sistemaStock.Models.Cliente>(sql, parameters, cancellationToken, nameof(GetClientePorNroDocAsync))).FirstOrDefault();
        }
    }
}
