/*
 * Brings a stock database, on either MySQL or SQLite, up to a per-branch layout, and lines the
 * app's saved cloud branch up with the branches stored in that database. The schema step first
 * creates the per-branch counter table. It then adds the branch id and per-branch number columns
 * to the operational tables and builds unique indexes over them. Existing rows are backfilled
 * once, and the patch is recorded in SchemaPatches. The sync step reads the Sucursales rows and
 * decides whether to keep, skip or overwrite the branch saved in settings, logging each decision
 * through AppLog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using sistemaStock.Models;
using sistemaStock.Properties;
using sistemaStock.Services;
using Reg = Microsoft.Win32.Registry;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Idempotent migration: each column and index helper is called even on re-runs, so it can
        /// be run at every startup. The row backfill is guarded twice by the patch marker so it
        /// runs at most once per database.
        /// </summary>
        private async Task EnsureBranchScopedOperationalSchemaAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            // Once the patch is already recorded, nothing below runs, including column and index
            // creation.
            if (await HasSchemaPatchAsync(connection, "branch_scope_operational_20260413", cancellationToken))
                return;

            // isMySql picks the DDL dialect here and the index syntax further down, while the
            // pattern match below picks the column helpers.
            bool isMySql = connection is MySqlConnection;
            bool hasNotasAfip = false;
            bool hasMovimientosCuentaCorriente = false;
            // One counter row per table name and branch, because the composite primary key is
            // (Tabla, SucursalId). UltimoNumero starts at 0, and each branch can then number its
            // own rows independently.
            await connection.ExecuteAsync(new CommandDefinition(
                isMySql ? @"CREATE TABLE IF NOT EXISTS CorrelativosSucursal (
                            Tabla VARCHAR(64) NOT NULL,
                            SucursalId INT NOT NULL,
                            UltimoNumero BIGINT NOT NULL DEFAULT 0,
                            PRIMARY KEY (Tabla, SucursalId)
                        ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
                        : @"CREATE TABLE IF NOT EXISTS CorrelativosSucursal (
                            Tabla TEXT NOT NULL,
                            SucursalId INTEGER NOT NULL,
                            UltimoNumero INTEGER NOT NULL DEFAULT 0,
                            PRIMARY KEY (Tabla, SucursalId)
                        );",
                cancellationToken: cancellationToken));

            if (connection is MySqlConnection mySql)
            {
                // Optional tables are probed first so that their columns and indexes are only
                // touched when they exist on this server.
                hasNotasAfip = await MySqlTableExistsAsync(mySql, "NotasAfip", cancellationToken);
                hasMovimientosCuentaCorriente = await MySqlTableExistsAsync(mySql, "MovimientosCuentaCorriente", cancellationToken);
                // Columns are added as nullable so that existing rows stay valid until the
                // backfill fills them.
                await EnsureMySqlColumnAsync(mySql, "Productos", "SucursalId", "INT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Productos", "NumeroSucursal", "BIGINT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Clientes", "SucursalId", "INT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Clientes", "NumeroSucursal", "BIGINT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Proveedores", "SucursalId", "INT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Proveedores", "NumeroSucursal", "BIGINT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Ventas", "SucursalId", "INT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "Ventas", "NumeroSucursal", "BIGINT NULL", cancellationToken);
                await EnsureMySqlColumnAsync(mySql, "VentaItems", "SucursalId", "INT NULL", cancellationToken);
                // The NOT NULL DEFAULT 1 lets existing sale items receive list 1 when the column
                // is added.
                await EnsureMySqlColumnAsync(mySql, "VentaItems", "ListaPrecioId", "INT NOT NULL DEFAULT 1", cancellationToken);
                // MySQL uses DECIMAL(31,6), while the SQLite branch below declares DECIMAL(18,6).
                await EnsureMySqlColumnAsync(mySql, "VentaItems", "PrecioUnitarioVenta", "DECIMAL(31,6) NULL", cancellationToken);
                if (hasNotasAfip)
                {
                    await EnsureMySqlColumnAsync(mySql, "NotasAfip", "SucursalId", "INT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "NotasAfip", "NumeroSucursal", "BIGINT NULL", cancellationToken);
                }
                if (hasMovimientosCuentaCorriente)
                {
                    await EnsureMySqlColumnAsync(mySql, "MovimientosCuentaCorriente", "SucursalId", "INT NULL", cancellationToken);
                }

                // Lists every unique index on Proveedores that covers the Nombre column, whether
                // single-column or composite. ToList materialises the names before any DROP
                // statement runs against the same table.
                var nombreUniqueProveedoresGlobal = (await mySql.QueryAsync<string>(new CommandDefinition(@"
                    SELECT INDEX_NAME
                    FROM INFORMATION_SCHEMA.STATISTICS
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND TABLE_NAME = 'Proveedores'
                      AND COLUMN_NAME = 'Nombre'
                      AND NON_UNIQUE = 0",
                    cancellationToken: cancellationToken))).ToList();
                foreach (var indexName in nombreUniqueProveedoresGlobal)
                {
                    // The per-branch name index is kept, so names only need to be unique within
                    // one branch rather than across the whole tenant.
                    if (string.Equals(indexName, "uq_Proveedores_Sucursal_Nombre", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Backticks inside the name are doubled so the identifier stays quoted
                    // correctly in the interpolated DDL.
                    await mySql.ExecuteAsync(new CommandDefinition(
                        $"ALTER TABLE Proveedores DROP INDEX `{indexName.Replace("`", "``")}`;",
                        cancellationToken: cancellationToken));
                }
            }
            else if (IsSqliteConnection(connection))
            {
                // Unlike the MySQL path, the SQLite calls below are made for NotasAfip and
                // MovimientosCuentaCorriente whatever these probes return. The probe results are
                // only used later to gate the indexes.
                hasNotasAfip = await SqliteTableExistsAsync(connection, "NotasAfip", cancellationToken);
                hasMovimientosCuentaCorriente = await SqliteTableExistsAsync(connection, "MovimientosCuentaCorriente", cancellationToken);
                // Each call gets the table name plus (column, definition) pairs, and only the
                // columns missing from that table are added.
                await EnsureSqliteColumnsIfMissingAsync(
                    connection,
                    "Productos",
                    cancellationToken,
                    ("SucursalId", "INTEGER NULL"),
                    ("NumeroSucursal", "INTEGER NULL"));
                await EnsureSqliteColumnsIfMissingAsync(
                    connection,
                    "Clientes",
                    cancellationToken,
                    ("SucursalId", "INTEGER NULL"),
                    ("NumeroSucursal", "INTEGER NULL"));
                await EnsureSqliteColumnsIfMissingAsync(
                    connection,
                    "Proveedores",
                    cancellationToken,
                    ("SucursalId", "INTEGER NULL"),
                    ("NumeroSucursal", "INTEGER NULL"));
                await EnsureSqliteColumnsIfMissingAsync(
                    connection,
                    "Ventas",
                    cancellationToken,
                    ("SucursalId", "INTEGER NULL"),
                    ("NumeroSucursal", "INTEGER NULL"));
                await EnsureSqliteColumnsIfMissingAsync(
                    connection,
                    "VentaItems",
                    cancellationToken,
                    ("SucursalId", "INTEGER NULL"),
                    ("ListaPrecioId", "INTEGER NOT NULL DEFAULT 1"),
                    ("PrecioUnitarioVenta", "DECIMAL(18,6) NULL"));
                await EnsureSqliteColumnsIfMissingAsync(
                    connection,
                    "NotasAfip",
                    cancellationToken,
                    ("SucursalId", "INTEGER NULL"),
                    ("NumeroSucursal", "INTEGER NULL"));
                await EnsureSqliteColumnsIfMissingAsync(
                    connection,
                    "MovimientosCuentaCorriente",
                    cancellationToken,
                    ("SucursalId", "INTEGER NULL"));
            }

            // The uniqueness is over (SucursalId, NumeroSucursal), so the same number can repeat
            // in different branches. For example, branches 1 and 2 can each have product number 5.
            await CreateIndexSafeAsync(connection, isMySql, "uq_Productos_Sucursal_NumeroSucursal", "Productos", "SucursalId, NumeroSucursal", true, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "uq_Clientes_Sucursal_NumeroSucursal", "Clientes", "SucursalId, NumeroSucursal", true, cancellationToken);
            await CreateIndexSafeAsync(connection, isMySql, "uq_Proveedores_Sucursal_NumeroSucursal", "Proveedores", "SucursalId, NumeroSucursal", true, cancellationToken);
            try
            {
                // On MySQL only the first 191 characters of Nombre are indexed. At 4 bytes per
                // utf8mb4 character that is 764 bytes, which stays within InnoDB's 767-byte limit
                // for older index key formats.
                await CreateIndexSafeAsync(connection, isMySql, "uq_Proveedores_Sucursal_Nombre", "Proveedores", isMySql ? "SucursalId, Nombre(191)" : "SucursalId, Nombre", true, cancellationToken);
            }
            catch (Exception ex)
            {
                // A failure here, such as names already duplicated within one branch, is logged as
                // skipped and setup goes on to the remaining indexes.
                AppLog.Advertencia("DatabaseHelper", "BranchSchema",
                    "No se pudo crear un índice de alcance por sucursal; el setup continuará.", "OMITIDO",
                    extra: new Dictionary<string, string>
                    {
                        ["Index"] = "uq_Proveedores_Sucursal_Nombre",
                        ["ExceptionType"] = ex.GetType().Name
                    });
            }
            await CreateIndexSafeAsync(connection, isMySql, "uq_Ventas_Sucursal_NumeroSucursal", "Ventas", "SucursalId, NumeroSucursal", true, cancellationToken);
            // These indexes use the existence flags from the probes above, so a missing optional
            // table gets no index.
            if (hasNotasAfip)
            {
                await CreateIndexSafeAsync(connection, isMySql, "uq_NotasAfip_Sucursal_NumeroSucursal", "NotasAfip", "SucursalId, NumeroSucursal", true, cancellationToken);
            }
            if (hasMovimientosCuentaCorriente)
            {
                // A plain, non-unique index that speeds up lookups of current-account movements by
                // branch.
                await CreateIndexSafeAsync(connection, isMySql, "idx_MovimientosCC_SucursalId", "MovimientosCuentaCorriente", "SucursalId", false, cancellationToken);
            }

            // Re-reads the marker straight from SchemaPatches. If that query fails, for example
            // because the table is absent, patchApplied stays null and the backfill still runs.
            int? patchApplied = null;
            try
            {
                patchApplied = await connection.ExecuteScalarAsync<int?>(
                    new CommandDefinition(
                        "SELECT 1 FROM SchemaPatches WHERE Nombre = @Nombre LIMIT 1;",
                        new { Nombre = "branch_scope_operational_20260413" },
                        cancellationToken: cancellationToken));
            }
            catch { }
            // A marker found here means another run already backfilled, so the rows are not
            // rewritten.
            if (patchApplied.HasValue)
                return;

            // The backfill runs before the marker insert, so an exception in it leaves the patch
            // unrecorded and it is retried on the next start.
            await BackfillOperationalBranchDataAsync(connection, cancellationToken);
            try
            {
                // A failed insert is swallowed, and then the patch is not marked and this block
                // runs again next time.
                await connection.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO SchemaPatches (Nombre) VALUES (@Nombre);",
                    new { Nombre = "branch_scope_operational_20260413" },
                    cancellationToken: cancellationToken));
            }
            catch { }
        }

        /// <summary>
        /// Only acts in cloud mode. It either leaves the saved branch alone, logs why it declined
        /// to change it, or saves a branch chosen from the database. Any exception is turned into a
        /// warning, so startup never fails here.
        /// </summary>
        private async Task SyncCloudBranchContextWithDatabaseAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            if (!SucursalContextHelper.IsCloudMode)
                return;

            try
            {
                // Fetches active branches plus row Id 1 even if that row is inactive. Rows are
                // ordered active first, then principal first, then by Id, so branches[0] is the
                // best fallback.
                var branches = (await connection.QueryAsync<CloudBranchContextRow>(
                    new CommandDefinition(
                        @"SELECT Id, Nombre, Activa, EsPrincipal
                      FROM Sucursales
                      WHERE Activa = 1 OR Id = @PrincipalId
                      ORDER BY
                          CASE WHEN Activa = 1 THEN 0 ELSE 1 END,
                          CASE WHEN EsPrincipal = 1 THEN 0 ELSE 1 END,
                          Id;",
                        new { PrincipalId = 1 },
                        cancellationToken: cancellationToken)))
                    .ToList();

                // With no rows at all, the current saved branch is left untouched.
                if (branches.Count == 0)
                    return;

                // Settings and secrets preferences are read only for logging and for the skip rule
                // further down.
                var cloudSecretPreference = CloudSecretsConfig.GetCloudBranchPreference();
                int settingsBranchId = Properties.Settings.Default.CloudBranchId;
                string settingsBranchName = Properties.Settings.Default.CloudBranchName ?? string.Empty;
                string settingsCatalogMode = Properties.Settings.Default.CloudCatalogMode ?? string.Empty;
                int currentBranchId = SucursalContextHelper.GetCurrentSucursalId();
                // The runtime branch counts as validated only when its Id is among the returned
                // rows.
                var selectedBranch = branches.FirstOrDefault(branch => branch.Id == currentBranchId);
                // If a saved branch above 1 is missing or inactive, it is kept rather than
                // replaced. For example, a saved Id 4 that is absent from rows 1, 2 and 3 is
                // logged and left as is.
                if (selectedBranch == null && currentBranchId > 1)
                {
                    AppLog.Advertencia("Startup", "BranchValidationFailed",
                        "La sucursal cloud guardada no apareció en la validación contra la base. Se conserva la preferencia local para evitar volver a la sucursal principal.",
                        "SKIP",
                        extra: new Dictionary<string, string>
                        {
                            ["CloudBranchId"] = currentBranchId.ToString(CultureInfo.InvariantCulture),
                            ["CloudBranchName"] = Properties.Settings.Default.CloudBranchName,
                            ["CatalogMode"] = SucursalContextHelper.GetCurrentCatalogMode(),
                            ["SettingsBranchId"] = settingsBranchId.ToString(CultureInfo.InvariantCulture),
                            ["SettingsBranchName"] = settingsBranchName,
                            ["SettingsCatalogMode"] = settingsCatalogMode,
                            ["SecretsBranchId"] = cloudSecretPreference.branchId.ToString(CultureInfo.InvariantCulture),
                            ["SecretsBranchName"] = cloudSecretPreference.branchName,
                            ["SecretsCatalogMode"] = cloudSecretPreference.catalogMode,
                            ["AvailableBranches"] = string.Join(",", branches.Select(branch => $"{branch.Id}:{branch.Nombre}:{(branch.Activa ? "A" : "I")}:{(branch.EsPrincipal ? "P" : "-")}"))
                        });
                    return;
                }

                var validatedBranch = selectedBranch;
                // Fallback order: the active principal, then any active branch, then the first
                // row. This is reached only when the current Id is 1 or lower, or when it is 1 and
                // inactive.
                selectedBranch ??=
                    branches.FirstOrDefault(branch => branch.Activa && branch.EsPrincipal)
                    ?? branches.FirstOrDefault(branch => branch.Activa)
                    ?? branches[0];

                if (selectedBranch == null)
                    return;

                int activeBranchCount = branches.Count(branch => branch.Activa);
                // This guards against silently settling on branch 1 in a tenant with several
                // active branches when neither settings nor secrets name a real branch. For
                // example, three active branches with both preference ids at 0 leads to a skip.
                if (selectedBranch.Id == 1
                    && activeBranchCount > 1
                    && settingsBranchId <= 1
                    && cloudSecretPreference.branchId <= 1)
                {
                    // The log key combines the connection and the decision inputs, so the same
                    // skip is logged at most once per cooldown window. A change in any input logs
                    // again at once.
                    var logKey = $"{_connectionString}|{selectedBranch.Id}|{activeBranchCount}|{settingsBranchId}|{cloudSecretPreference.branchId}";
                    var now = DateTime.UtcNow;
                    if (!_cloudBranchDbSyncSkipLogByKey.TryGetValue(logKey, out var lastLoggedAtUtc)
                        || now - lastLoggedAtUtc >= CloudBranchDbSyncSkipLogCooldown)
                    {
                        // The timestamp is written before logging, and the dictionary keeps one
                        // entry per distinct key.
                        _cloudBranchDbSyncSkipLogByKey[logKey] = now;
                        AppLog.Advertencia("Startup", "CloudBranchDbSync",
                            "Se omitio sincronizar automaticamente a la sucursal principal porque el tenant tiene mas de una sucursal activa.",
                            "SKIP",
                            extra: new Dictionary<string, string>
                            {
                                ["SelectedBranchId"] = selectedBranch.Id.ToString(CultureInfo.InvariantCulture),
                                ["SelectedBranchName"] = selectedBranch.Nombre,
                                ["ActiveBranchCount"] = activeBranchCount.ToString(CultureInfo.InvariantCulture),
                                ["SettingsBranchId"] = settingsBranchId.ToString(CultureInfo.InvariantCulture),
                                ["SecretsBranchId"] = cloudSecretPreference.branchId.ToString(CultureInfo.InvariantCulture),
                                ["AvailableBranches"] = string.Join(",", branches.Select(branch => $"{branch.Id}:{branch.Nombre}:{(branch.Activa ? "A" : "I")}:{(branch.EsPrincipal ? "P" : "-")}"))
                            });
                    }
                    // Skipping leaves the saved branch unchanged.
                    return;
                }

                string localName = Properties.Settings.Default.CloudBranchName ?? string.Empty;
                // When the validated branch already matches the saved Id and its exact,
                // case-sensitive name, nothing is saved or logged. A fallback choice is always
                // saved, even if the Id matches.
                if (validatedBranch != null
                    && Properties.Settings.Default.CloudBranchId == selectedBranch.Id
                    && string.Equals(localName, selectedBranch.Nombre ?? string.Empty, StringComparison.Ordinal))
                    return;

                // The current catalog mode is carried over, so only the branch Id and name change.
                string catalogMode = SucursalContextHelper.GetCurrentCatalogMode();
                int previousBranchId = Properties.Settings.Default.CloudBranchId;
                string previousBranchName = localName;
                // The previous values were captured just before this call so that the log can show
                // the change.
                SucursalContextHelper.SaveCloudBranch(selectedBranch.Id, selectedBranch.Nombre, catalogMode);
                AppLog.Info("Startup", "CloudBranchDbSync",
                    "Se sincronizo la sucursal cloud local contra la base del tenant.",
                    "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["PreviousBranchId"] = previousBranchId.ToString(),
                        ["PreviousBranchName"] = previousBranchName,
                        ["CloudBranchId"] = selectedBranch.Id.ToString(),
                        ["BranchName"] = selectedBranch.Nombre,
                        ["CatalogMode"] = catalogMode,
                        ["RuntimeBranchId"] = SucursalContextHelper.GetCurrentSucursalId().ToString(CultureInfo.InvariantCulture),
                        ["SettingsBranchId"] = settingsBranchId.ToString(CultureInfo.InvariantCulture),
                        ["SecretsBranchId"] = cloudSecretPreference.branchId.ToString(CultureInfo.InvariantCulture)
                    });
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the saved branch stays as it was
                // before the failure.
                AppLog.Advertencia("Startup", "CloudBranchDbSync",
                    "No se pudo sincronizar la sucursal cloud local contra la base del tenant.",
                    "WARN",
                    extra: new Dictionary<string, string> { ["Error"] = ex.Message });
            }
        }
    }
}
