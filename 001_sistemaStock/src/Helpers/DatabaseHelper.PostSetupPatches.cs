/*
 * Brings an existing MySQL or SQLite database up to the current schema after setup, then runs
 * one-shot data migrations. ApplyPostSetupPatchesAsync first runs structural ensure-steps, and on
 * MySQL it skips some of them when quick checks show they are already satisfied. It then applies
 * named patches in sequence. Each patch is checked with HasSchemaPatchAsync and recorded with
 * MarkSchemaPatchAsync, so once recorded it does not run again on later setups. Some patches catch
 * their own failures and stay unrecorded so the next setup retries them, while others let the
 * exception escape and stop every later step. The _cajaSchemaEnsured and _notaItemsEnsured flags
 * are set here for use elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// The order matters. Structural ensure-steps run before the named patches because several
        /// patches alter tables those steps maintain. The TiendaNube review patch reads a flag set
        /// by the cloud sync patch just before it. The method returns normally even when a patch
        /// that catches its own errors fails.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyPostSetupPatchesAsync(DbConnection connection, System.Threading.CancellationToken cancellationToken)
        {
            var totalStopwatch = Stopwatch.StartNew();
            // Restarted inside LogStep, so each timing entry covers only the work since the
            // previous LogStep call, not the whole method.
            var stepStopwatch = Stopwatch.StartNew();
            // Writes an info entry with the milliseconds elapsed for the step just finished, then
            // restarts the step timer for the next one.
            void LogStep(string step)
            {
                AppLog.Info(
                    "DatabaseHelper",
                    "SetupTiming",
                    $"Paso: {step}",
                    "OK",
                    null,
                    null,
                    null,
                    stepStopwatch.ElapsedMilliseconds,
                    null);
                stepStopwatch.Restart();
            }

            // These local wrappers bind the connection and token, so each patch block and
            // ApplyFastPathSafetyRepairsAsync can check or record a patch with only its name.
            Task<bool> HasPatchAsync(string patchName) => HasSchemaPatchAsync(connection, patchName, cancellationToken);
            Task MarkPatchAsync(string patchName) => MarkSchemaPatchAsync(connection, patchName, cancellationToken);

            LogStep("Inicio");

            // Computed once and passed to the caja and cloud offline ensure-steps. It also acts as
            // the catch filter that decides whether a cloud offline schema failure is tolerated.
            bool isMySqlConnection = connection is MySqlConnection;
            // Runs only on SQLite, before any other schema step.
            if (IsSqliteConnection(connection))
            {
                await EnsureSqliteProductosOldReferencesClearedAsync(connection, cancellationToken);
                LogStep("EnsureSqliteProductosOldReferencesClearedAsync completado");
            }
            // Runs on every connection kind and is never skipped.
            await EnsureRemitosSchemaAsync(connection, cancellationToken);
            LogStep("EnsureRemitosSchemaAsync completado");

            // -- Optimización: Fast path para omitir chequeos de estructura si ya fueron validados --
            bool skipCoreCompatibility = false;
            // All skip flags start false, so SQLite and any other non-MySQL connection always run
            // the full ensure-steps.
            bool skipBranchScoped = false;
            bool skipCajaSchema = false;
            bool skipCloudOfflineSchema = false;

            // The fast-path checks are only attempted for MySQL connections.
            if (connection is MySqlConnection mySqlFastPath)
            {
                // The core columns, caja and cloud offline checks each call a dedicated check
                // method. The branch-scoped check instead depends on whether that patch's marker
                // has been recorded.
                skipCoreCompatibility = await CanSkipCoreCompatibilityColumnsFastPathAsync(mySqlFastPath, cancellationToken);
                skipBranchScoped = await HasSchemaPatchAsync(connection, "branch_scope_operational_20260413", cancellationToken);
                skipCajaSchema = await CanSkipCajaSchemaFastPathAsync(mySqlFastPath, cancellationToken);
                skipCloudOfflineSchema = await CanSkipCloudOfflineSchemaFastPathAsync(mySqlFastPath, cancellationToken);
            }

            if (skipCoreCompatibility)
            {
                LogStep("EnsureCoreCompatibilityColumnsAsync omitido (fast-path validado)");
            }
            else
            {
                await EnsureCoreCompatibilityColumnsAsync(connection, cancellationToken);
                LogStep("EnsureCoreCompatibilityColumnsAsync completado");
            }

            if (skipBranchScoped)
            {
                LogStep("EnsureBranchScopedOperationalSchemaAsync omitido (parche aplicado)");
            }
            else
            {
                await EnsureBranchScopedOperationalSchemaAsync(connection, cancellationToken);
                LogStep("EnsureBranchScopedOperationalSchemaAsync completado");
            }

            if (skipCajaSchema)
            {
                // The flag is set even though the ensure-step is skipped, because the fast-path
                // check already confirmed the caja schema.
                _cajaSchemaEnsured = true;
                LogStep("EnsureCajaSchemaAsync omitido (fast-path validado)");
            }
            else
            {
                await EnsureCajaSchemaAsync(connection, isMySqlConnection, cancellationToken);
                LogStep("EnsureCajaSchemaAsync completado");
            }

            // Always runs, whether the caja schema step ran or was skipped. It comes after that
            // step so it works on the current caja tables.
            await EnsureCajaSesionesOpenStateCurrentAsync(connection, isMySqlConnection, cancellationToken);
            LogStep("EnsureCajaSesionesOpenStateCurrentAsync completado");

            if (skipCloudOfflineSchema)
            {
                LogStep("EnsureCloudOfflineSchemaAsync omitido (fast-path validado)");
            }
            else
            {
                // The catch filter only swallows failures on MySQL. On SQLite the exception
                // escapes and aborts every remaining step. This step has no patch marker, so on
                // MySQL it is attempted again on every setup until the fast-path check passes.
                try
                {
                    await EnsureCloudOfflineSchemaAsync(connection, isMySqlConnection, cancellationToken);
                    LogStep("EnsureCloudOfflineSchemaAsync completado");
                }
                catch (Exception ex) when (isMySqlConnection)
                {
                    // Only the exception type name is logged, not its message.
                    AppLog.Advertencia(
                        "DatabaseHelper",
                        "CloudOfflineSchema",
                        "No se pudo asegurar el schema offline cloud por compatibilidad o permisos; el setup continuará.",
                        "OMITIDO",
                        extra: new Dictionary<string, string?>
                        {
                            ["ExceptionType"] = ex.GetType().Name
                        });
                    LogStep("EnsureCloudOfflineSchemaAsync omitido por compatibilidad/permisos");
                }
            }

            // Reached only if no earlier step threw, so the flag means the caja-related steps
            // above finished on this connection.
            _cajaSchemaEnsured = true;

            // Runs after all structural schema steps, so it sees the final table layout.
            await SyncCloudBranchContextWithDatabaseAsync(connection, cancellationToken);
            LogStep("SyncCloudBranchContextWithDatabaseAsync completado");
            // Receives the bound patch wrappers so it can check and record its own markers the
            // same way the blocks below do.
            await ApplyFastPathSafetyRepairsAsync(
                connection,
                isMySqlConnection,
                HasPatchAsync,
                MarkPatchAsync,
                cancellationToken);
            LogStep("ApplyFastPathSafetyRepairsAsync completado");

            // Migración: Agregar columnas para cuenta corriente por cliente
            if (!await HasPatchAsync("ventas_saldo_favor_20260205"))
            {
                var patchStopwatch = Stopwatch.StartNew();
                if (connection is MySqlConnection mySql)
                {
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "ListaPrecioId", "INT NOT NULL DEFAULT 1", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "ClienteId", "INT NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "SaldoFavor", "DECIMAL(31,2) NOT NULL DEFAULT 0", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Ventas", "Observaciones", "TEXT NULL", cancellationToken);
                }
                else if (IsSqliteConnection(connection))
                {
                    // The set is read once, before any ALTER. It is not refreshed afterwards,
                    // which is fine because each column name is checked only once.
                    var cols = (await connection.QueryAsync<dynamic>(new CommandDefinition("PRAGMA table_info(Ventas);", cancellationToken: cancellationToken)))
                        .Select(r => (string)r.name)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // Local helper that skips a column already present, because SQLite's ADD
                    // COLUMN fails on a duplicate name.
                    async Task EnsureColIfMissingAsync(string columnName, string definition)
                    {
                        if (!cols.Contains(columnName))
                        {
                            // The column name and definition are put directly into the SQL. Here
                            // they only come from the fixed literals below.
                            await connection.ExecuteAsync(new CommandDefinition($"ALTER TABLE Ventas ADD COLUMN {columnName} {definition};", cancellationToken: cancellationToken));
                        }
                    }

                    await EnsureColIfMissingAsync("ListaPrecioId", "INTEGER NOT NULL DEFAULT 1");
                    await EnsureColIfMissingAsync("ClienteId", "INTEGER NULL");
                    // SQLite is given DECIMAL(18,2), while MySQL uses DECIMAL(31,2). SQLite does
                    // not enforce the declared precision.
                    await EnsureColIfMissingAsync("SaldoFavor", "DECIMAL(18,2) NOT NULL DEFAULT 0");
                    await EnsureColIfMissingAsync("Observaciones", "TEXT NULL");
                }

                // This block has no try/catch. If any ALTER fails, the exception escapes, the
                // marker is not written and the patches below do not run on this setup.
                await MarkPatchAsync("ventas_saldo_favor_20260205");
                patchStopwatch.Stop();
            }

            if (!await HasPatchAsync("notas_saldo_a_favor_en_venta_id_20260208"))
            {
                var patchStopwatch = Stopwatch.StartNew();
                try
                {
                    if (connection is MySqlConnection mySql)
                    {
                        await EnsureMySqlColumnAsync(mySql, "NotasAfip", "SaldoAFavorEnVentaId", "BIGINT NULL", cancellationToken);
                    }
                    else if (IsSqliteConnection(connection))
                    {
                        // The table is checked for existence first, because ALTER TABLE on a
                        // missing table fails. If NotasAfip does not exist, nothing is added but
                        // the patch is still marked, so it will not be revisited once the table
                        // appears.
                        var tieneNotasAfip = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                            "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='NotasAfip';",
                            cancellationToken: cancellationToken)) > 0;
                        if (tieneNotasAfip)
                        {
                            var cols = (await connection.QueryAsync<dynamic>(new CommandDefinition("PRAGMA table_info(NotasAfip);", cancellationToken: cancellationToken)))
                                .Select(r => (string)r.name)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
                            if (!cols.Contains("SaldoAFavorEnVentaId"))
                            {
                                await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE NotasAfip ADD COLUMN SaldoAFavorEnVentaId INTEGER NULL;", cancellationToken: cancellationToken));
                            }
                        }
                    }

                    // Written only after every step above has succeeded. If any step threw, the
                    // catch below leaves the patch unrecorded.
                    await MarkPatchAsync("notas_saldo_a_favor_en_venta_id_20260208");
                    patchStopwatch.Stop();
                }
                catch (Exception ex)
                {
                    // The failure is logged as a warning and not rethrown, so setup continues and
                    // the next setup tries this patch again.
                    patchStopwatch.Stop();
                    AppLog.Advertencia(
                        "DatabaseHelper",
                        "SchemaPatch",
                        "No se pudo aplicar el parche notas_saldo_a_favor_en_venta_id_20260208; se reintentará en el próximo setup.",
                        "PENDIENTE",
                        extra: new Dictionary<string, string?>
                        {
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }
            }

            if (!await HasPatchAsync("notas_modalidad_items_20260407"))
            {
                var patchStopwatch = Stopwatch.StartNew();
                try
                {
                    // Duplicates the method-level isMySqlConnection. It is passed to
                    // EnsureNotaItemsTableAsync below.
                    var isMySql = connection is MySqlConnection;
                    if (connection is MySqlConnection mySql)
                    {
                        await EnsureMySqlColumnAsync(mySql, "NotasAfip", "ModalidadCredito", "VARCHAR(64) NULL", cancellationToken);
                    }
                    else if (IsSqliteConnection(connection))
                    {
                        var tieneNotasAfip = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                            "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='NotasAfip';",
                            cancellationToken: cancellationToken)) > 0;
                        if (tieneNotasAfip)
                        {
                            var cols = (await connection.QueryAsync<dynamic>(new CommandDefinition("PRAGMA table_info(NotasAfip);", cancellationToken: cancellationToken)))
                                .Select(r => (string)r.name)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
                            if (!cols.Contains("ModalidadCredito"))
                            {
                                await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE NotasAfip ADD COLUMN ModalidadCredito TEXT NULL;", cancellationToken: cancellationToken));
                            }
                        }
                    }

                    // Runs for any connection kind, after the ModalidadCredito column step.
                    // _notaItemsEnsured becomes true only when this call succeeds inside the try.
                    await EnsureNotaItemsTableAsync(connection, isMySql, cancellationToken);
                    _notaItemsEnsured = true;
                    await MarkPatchAsync("notas_modalidad_items_20260407");
                    patchStopwatch.Stop();
                }
                catch (Exception ex)
                {
                    // On failure neither the marker nor _notaItemsEnsured is set, so both the
                    // column and the items table are attempted again next setup.
                    patchStopwatch.Stop();
                    AppLog.Advertencia(
                        "DatabaseHelper",
                        "SchemaPatch",
                        "No se pudo aplicar el parche notas_modalidad_items_20260407; se reintentará en el próximo setup.",
                        "PENDIENTE",
                        extra: new Dictionary<string, string?>
                        {
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }
            }

            // Migración: Agregar columna Observaciones a Clientes
            if (!await HasPatchAsync("clientes_observaciones_limite_20260309"))
            {
                // This block has no try/catch, so a failed ALTER stops the rest of the method.
                var patchStopwatch = Stopwatch.StartNew();
                if (connection is MySqlConnection mySql)
                {
                    await EnsureMySqlColumnAsync(mySql, "Clientes", "LimiteCredito", "DECIMAL(31,2) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Clientes", "Observaciones", "TEXT NULL", cancellationToken);
                }
                else if (IsSqliteConnection(connection))
                {
                    var tieneClientes = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='Clientes';",
                        cancellationToken: cancellationToken)) > 0;

                    // If Clientes does not exist on SQLite, both columns are skipped and the patch
                    // is still marked as applied.
                    if (tieneClientes)
                    {
                        var cols = (await connection.QueryAsync<dynamic>(new CommandDefinition("PRAGMA table_info(Clientes);", cancellationToken: cancellationToken)))
                            .Select(r => (string)r.name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

                        if (!cols.Contains("LimiteCredito"))
                        {
                            await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE Clientes ADD COLUMN LimiteCredito DECIMAL(18,2) NULL;", cancellationToken: cancellationToken));
                        }

                        if (!cols.Contains("Observaciones"))
                        {
                            await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE Clientes ADD COLUMN Observaciones TEXT NULL;", cancellationToken: cancellationToken));
                        }
                    }
                }

                await MarkPatchAsync("clientes_observaciones_limite_20260309");
                patchStopwatch.Stop();
            }

            // Migración: columnas de rótulos de atributos de variante por producto
            if (!await HasPatchAsync("productos_variant_attribute_labels_20260401"))
            {
                // This block has no try/catch. On SQLite both columns become TEXT, while MySQL
                // gets VARCHAR(255).
                var patchStopwatch = Stopwatch.StartNew();
                if (connection is MySqlConnection mySql)
                {
                    await EnsureMySqlColumnAsync(mySql, "Productos", "VarianteAtributo1Nombre", "VARCHAR(255) NULL", cancellationToken);
                    await EnsureMySqlColumnAsync(mySql, "Productos", "VarianteAtributo2Nombre", "VARCHAR(255) NULL", cancellationToken);
                }
                else if (IsSqliteConnection(connection))
                {
                    var tieneProductos = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='Productos';",
                        cancellationToken: cancellationToken)) > 0;

                    // If Productos does not exist on SQLite, the patch is still marked without
                    // adding anything.
                    if (tieneProductos)
                    {
                        var cols = (await connection.QueryAsync<dynamic>(new CommandDefinition("PRAGMA table_info(Productos);", cancellationToken: cancellationToken)))
                            .Select(r => (string)r.name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

                        if (!cols.Contains("VarianteAtributo1Nombre"))
                        {
                            await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE Productos ADD COLUMN VarianteAtributo1Nombre TEXT NULL;", cancellationToken: cancellationToken));
                        }

                        if (!cols.Contains("VarianteAtributo2Nombre"))
                        {
                            await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE Productos ADD COLUMN VarianteAtributo2Nombre TEXT NULL;", cancellationToken: cancellationToken));
                        }
                    }
                }

                await MarkPatchAsync("productos_variant_attribute_labels_20260401");
                patchStopwatch.Stop();
            }

            // Records whether the cloud schema was ensured earlier in this same run, so the
            // review-queue block below does not run it a second time.
            bool tiendanubeCloudSchemaEnsured = false;
            // The marker lookup is awaited first, even on SQLite or outside cloud mode. When the
            // connection is not MySQL or cloud mode is off, nothing runs and nothing is marked, so
            // the lookup repeats on every setup.
            if (!await HasPatchAsync("tiendanube_cloud_sync_20260319") &&
                connection is MySqlConnection cloudConnection &&
                DbConfigHelper.IsCloudMode)
            {
                var patchStopwatch = Stopwatch.StartNew();
                // No try/catch here, so a failure stops the rest of the method and leaves both
                // TiendaNube patches unrecorded.
                await EnsureTiendaNubeCloudSchemaAsync(cloudConnection, cancellationToken);
                await MarkPatchAsync("tiendanube_cloud_sync_20260319");
                tiendanubeCloudSchemaEnsured = true;
                patchStopwatch.Stop();
            }

            if (!await HasPatchAsync("tiendanube_review_queue_20260330") &&
                connection is MySqlConnection reviewConnection &&
                DbConfigHelper.IsCloudMode)
            {
                var patchStopwatch = Stopwatch.StartNew();
                // The review-queue patch relies on the same ensure call. For example, on a fresh
                // cloud database both markers are missing, so the block above ensures the schema
                // once and this block only records its marker. If only the first marker exists
                // from an earlier setup, the flag is false and the schema is ensured here.
                if (!tiendanubeCloudSchemaEnsured)
                {
                    await EnsureTiendaNubeCloudSchemaAsync(reviewConnection, cancellationToken);
                }
                await MarkPatchAsync("tiendanube_review_queue_20260330");
                patchStopwatch.Stop();
            }

            // Migración: Normalización silenciosa retroactiva de variantes (Talle y Color) al formato desglosado
            if (!await HasPatchAsync("productos_variant_value_normalization_20260417"))
            {
                // A data migration rather than a column change. A failure is logged as an error
                // with the full exception and left unrecorded, so the next setup runs it again.
                var patchStopwatch = Stopwatch.StartNew();
                try
                {
                    await NormalizeProductoVariantValuesAsync(connection, cancellationToken);
                    await MarkPatchAsync("productos_variant_value_normalization_20260417");
                    patchStopwatch.Stop();
                }
                catch (Exception exPatchVariant)
                {
                    patchStopwatch.Stop();
                    AppLog.Error("Stock", "PatchNormalizarVariantesProductos", "Error al normalizar retroactivamente Talle/Color en productos.", exPatchVariant);
                }
            }

            // Migración: Normalización silenciosa retroactiva de familias híbridas de variantes (fusión preventiva)
            if (!await HasPatchAsync("productos_variant_family_normalization_20260520"))
            {
                // Runs even if the value normalization above failed in this same setup, because
                // each block checks only its own marker.
                var patchStopwatch = Stopwatch.StartNew();
                try
                {
                    await NormalizeProductoVariantFamiliesPatchAsync(connection, cancellationToken);
                    await MarkPatchAsync("productos_variant_family_normalization_20260520");
                    patchStopwatch.Stop();
                }
                catch (Exception exPatchFamily)
                {
                    patchStopwatch.Stop();
                    AppLog.Error("Stock", "PatchNormalizarFamiliasVariantesProductos", "Error al normalizar silenciosamente familias híbridas de variantes en productos.", exPatchFamily);
                }
            }

            // The SQLite branch does not check whether Productos exists. If the table is missing,
            // ALTER throws, the catch logs a warning and the patch is retried next setup.
            if (!await HasPatchAsync("productos_stock_minimo_20260817"))
            {
                var patchStopwatch = Stopwatch.StartNew();
                try
                {
                    if (connection is MySqlConnection mySql)
                    {
                        await EnsureMySqlColumnAsync(mySql, "Productos", "StockMinimo", "DECIMAL(18,3) NULL", cancellationToken);
                    }
                    else if (IsSqliteConnection(connection))
                    {
                        var cols = (await connection.QueryAsync<dynamic>(new CommandDefinition("PRAGMA table_info(Productos);", cancellationToken: cancellationToken)))
                            .Select(r => (string)r.name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        if (!cols.Contains("StockMinimo"))
                        {
                            await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE Productos ADD COLUMN StockMinimo DECIMAL(18,3) NULL;", cancellationToken: cancellationToken));
                        }
                    }

                    await MarkPatchAsync("productos_stock_minimo_20260817");
                    patchStopwatch.Stop();
                }
                catch (Exception ex)
                {
                    patchStopwatch.Stop();
                    AppLog.Advertencia(
                        "DatabaseHelper",
                        "SchemaPatch",
                        "No se pudo aplicar el parche productos_stock_minimo_20260817; se reintentará en el próximo setup.",
                        "PENDIENTE",
                        extra: new Dictionary<string, string?>
                        {
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }
            }

            // Migración: Columnas de IVA de gestión (Uruguay) en Productos y VentaItems
            if (!await HasPatchAsync("iva_gestion_uy_20261006"))
            {
                // Adds the same nullable percentage column to both Productos and VentaItems. If
                // either table fails, the whole patch stays unrecorded. Columns that were already
                // added are skipped on retry because both branches only add what is missing.
                var patchStopwatch = Stopwatch.StartNew();
                try
                {
                    if (connection is MySqlConnection mySql)
                    {
                        await EnsureMySqlColumnAsync(mySql, "Productos", "IvaGestionPorcentaje", "DECIMAL(5,2) NULL", cancellationToken);
                        await EnsureMySqlColumnAsync(mySql, "VentaItems", "IvaGestionPorcentaje", "DECIMAL(5,2) NULL", cancellationToken);
                    }
                    else if (IsSqliteConnection(connection))
                    {
                        // EnsureSqliteColumnsIfMissingAsync takes (name, definition) pairs for one
                        // table.
                        await EnsureSqliteColumnsIfMissingAsync(connection, "Productos", cancellationToken,
                            ("IvaGestionPorcentaje", "DECIMAL(5,2) NULL"));
                        await EnsureSqliteColumnsIfMissingAsync(connection, "VentaItems", cancellationToken,
                            ("IvaGestionPorcentaje", "DECIMAL(5,2) NULL"));
                    }

                    await MarkPatchAsync("iva_gestion_uy_20261006");
                    patchStopwatch.Stop();
                }
                catch (Exception ex)
                {
                    patchStopwatch.Stop();
                    AppLog.Advertencia(
                        "DatabaseHelper",
                        "SchemaPatch",
                        "No se pudo aplicar el parche iva_gestion_uy_20261006; se reintentará en el próximo setup.",
                        "PENDIENTE",
                        extra: new Dictionary<string, string?>
                        {
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }
            }

            if (!await HasPatchAsync("productos_codigo_barra_cortos_20260925"))
            {
                var patchStopwatch = Stopwatch.StartNew();
                try
                {
                    // A data migration that is logged as a pending warning on failure, unlike the
                    // variant normalizations above, which are logged as errors.
                    await NormalizeProductoShortBarcodesPatchAsync(connection, cancellationToken);
                    await MarkPatchAsync("productos_codigo_barra_cortos_20260925");
                    patchStopwatch.Stop();
                }
                catch (Exception ex)
                {
                    patchStopwatch.Stop();
                    AppLog.Advertencia(
                        "Stock",
                        "PatchCodigosBarraCortos",
                        "No se pudieron completar los códigos de barras cortos; se reintentará en el próximo setup.",
                        "PENDIENTE",
                        extra: new Dictionary<string, string?>
                        {
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }
            }

            // Because the step timer was last restarted after ApplyFastPathSafetyRepairsAsync,
            // this entry reports the combined time of all the named patches.
            LogStep("Fin");
        }
    }
}
