/*
 * Switches this PC from the cloud MySQL database to a local one, either an encrypted SQLite file
 * or a MySQL server on the LAN, and can copy the cloud data across first. The disconnect handler
 * runs in a fixed order: confirm, choose the engine, check LAN MySQL and fall back to SQLite if
 * needed, optionally import, and only then rewrite the settings and mark a restart as pending.
 * Cloud imports into SQLite go through a plain temporary file. That file is filled, its cloud
 * images are downloaded, it is encrypted into database.sicodb, and then it is deleted. The static
 * helpers locate and clean up the SQLite files, build and probe MySQL connections, find SSL
 * certificates and move cloud fields from the UI into Settings.Default and CloudSecretsConfig,
 * which hold the state the whole flow shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MySqlConnector;
using sistemaStock.Helpers;
using System.Text.Json;
using System.Net.Http;

namespace sistemaStock.Ventanas
{
    public partial class ConfigurarBaseDatosControl : UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
    {
        // — Modo 1: Desconectar de la Nube —
        private async void BtnDisconnectCloud_Click(object sender, RoutedEventArgs e)
        {
            // The guard is held by using for the whole async method, so it stays in effect across
            // every await below. When it reports Skipped, the handler returns without doing
            // anything.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Desconectar de la Nube");
            if (accionUnica.Skipped) return;

            // The permission check comes before any dialog, so a denied user never sees the
            // confirmation and no setting is touched.
            if (!await PermissionGuard.RequireAsync("Ajustes.BaseDeDatos", "desconectar esta PC de la nube", null))
                return;

            var resultado = CustomMessageBox.Show(
                "¿Estás seguro de que deseas desconectarte de PRIRATO Nube?\n\n" +
                "Tu información seguirá en la nube, pero este equipo usará una base de datos local.\n" +
                "Podrás volver a conectarte cuando quieras.",
                "Desconectar de la Nube",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (resultado != MessageBoxResult.Yes) return;

            // cloudConnStr stays null unless a cloud config is found with a non-blank password. A
            // null value later suppresses the import question, so importing is impossible without
            // cloud credentials.
            var cloudConnStr = default(string?);
            if (TryGetCloudDbConfig(out var host, out var port, out var db, out var user, out var pass) &&
                !string.IsNullOrWhiteSpace(pass))
            {
                cloudConnStr = BuildMySqlConnectionStringFromCloudSecrets(host, port, db, user, pass);
            }

            var useLocalMySql = false;
            var localMySqlConnStr = default(string?);
            var engineChoice = CustomMessageBox.ShowOptions(
                "Al desconectarte de la Nube, ¿qué base de datos querés usar en este equipo?",
                "Elegir base de datos local",
                175,
                "SQLite (Local)",
                "MySQL (Red local/LAN)",
                "Cancelar");
            // ShowOptions returns the chosen index: 0 is SQLite, 1 is LAN MySQL and 2 is Cancelar.
            // Both -1 and 2 abort before any state has changed.
            if (engineChoice == -1 || engineChoice == 2) return;
            useLocalMySql = engineChoice == 1;

            // LAN MySQL is checked in three steps: settings are present, a connection opens, and
            // the schema is set up. Any failed step switches to SQLite with a message instead of
            // aborting the disconnect.
            if (useLocalMySql)
            {
                if (!TryBuildLocalMySqlConnectionString(out localMySqlConnStr, out var reason))
                {
                    useLocalMySql = false;
                    CustomMessageBox.ShowInfo("No se encontró una configuración válida de MySQL en red local.\n\nMotivo: " + reason + "\n\nSe usará SQLite (Local). Luego podés configurar MySQL LAN desde este mismo panel.", "Base de datos local");
                }
                else
                {
                    // This is a four-second probe. The connection string itself also sets a
                    // five-second ConnectionTimeout, so the token usually ends the wait first.
                    var ok = await TryOpenMySqlAsync(localMySqlConnStr!, TimeSpan.FromSeconds(4));
                    if (!ok)
                    {
                        useLocalMySql = false;
                        localMySqlConnStr = null;
                        CustomMessageBox.ShowInfo("No se pudo conectar al MySQL de red local con la configuración guardada.\n\nSe usará SQLite (Local). Luego podés ajustar host/usuario/clave y reintentar.", "Base de datos local");
                    }
                    else
                    {
                        try
                        {
                            // The MySQL schema must be ensured here because the initialization
                            // block further down only runs for SQLite.
                            var dbLocalMysql = new DatabaseHelper(localMySqlConnStr!, "MySql");
                            await dbLocalMysql.EnsureDatabaseSetupAsync();
                        }
                        catch (Exception ex)
                        {
                            useLocalMySql = false;
                            localMySqlConnStr = null;
                            AppLog.Error("ConfigurarBD", "Disconnect", "No se pudo asegurar schema en MySQL LAN; fallback a SQLite.", ex);
                            CustomMessageBox.ShowInfo("Se pudo conectar al MySQL de red local, pero no se pudo asegurar el schema.\n\nSe usará SQLite (Local).", "Base de datos local");
                        }
                    }
                }
            }

            bool importFromCloud = false;
            if (!string.IsNullOrWhiteSpace(cloudConnStr))
            {
                var importChoice = CustomMessageBox.ShowOptions(
                    "¿Querés mantener la base de datos local elegida o copiar los datos desde la Nube?\n\n" +
                    "IMPORTANTE: \"Importar desde Nube\" reemplaza los datos existentes en la base destino.",
                    "Datos iniciales",
                    175,
                    "Importar desde Nube",
                    "Mantener actual",
                    "Cancelar");
                // Cancelling here still aborts before any setting is written. Only index 0 turns
                // on the import.
                if (importChoice == -1 || importChoice == 2) return;
                importFromCloud = importChoice == 0;
            }

            // The scope exists only when importing. importedBranchId falls back to 1 whenever
            // there is no scope or it is not scoped by sucursal. For example, choosing "Mantener
            // actual" leaves migrationScope null, so the id is 1.
            var migrationScope = importFromCloud ? BuildCloudImportScopeOptions() : null;
            var importedBranchId = migrationScope?.ScopeBySucursal == true
                ? migrationScope.SucursalId
                : 1;
            var importedBranchName = SucursalContextHelper.GetCurrentSucursalNombre();
            // Any CloudCatalogMode other than "shared" in any letter case, including null or
            // empty, becomes "separate".
            var importedCatalogMode = string.Equals(Settings.Default.CloudCatalogMode, "shared", StringComparison.OrdinalIgnoreCase)
                ? "shared"
                : "separate";

            // — Migrar si OK —
            if (importFromCloud)
            {
                panelProgress.Visibility = Visibility.Visible;
                progressBar.IsIndeterminate = true;
                txtProgress.Clear();
                var progress = CreateMigrationProgressReporter();

                try
                {
                    // LAN MySQL receives the data directly. Every other case, including a LAN
                    // attempt that already fell back, goes through the temporary SQLite path.
                    if (useLocalMySql && !string.IsNullOrWhiteSpace(localMySqlConnStr))
                    {
                        // Cloud MySQL → Local MySQL (migrar datos)
                        await DatabaseMigrator.MigrateMySqlToMySqlAsync(cloudConnStr!, localMySqlConnStr!, progress, migrationScope);
                    }
                    else
                    {
                        // The name is unique per run, so a leftover from an earlier run cannot
                        // collide with it.
                        var sqlitePath = CreateMigrationTempSqlitePath("cloud-import");
                        try
                        {
                            // Because the temporary file lives in the local SQLite directory, this
                            // cleanup also deletes that directory's database.db.enc, both here and
                            // in the finally below.
                            DeleteSqliteFiles(sqlitePath);

                            // Cloud MySQL → SQLite temporal plano: el migrador legacy escribe con
                            // ExecuteNonQuery/ReadAsync y no abriría el archivo cifrado final.
                            await DatabaseMigrator.MigrateMySqlToSqliteAsync(cloudConnStr!, sqlitePath, progress, migrationScope);

                            // Cloud MySQL guarda imágenes como URLs. Antes de cifrar la copia local
                            // bajamos esos archivos para que el nuevo equipo herede el logo/fotos.
                            await MaterializeCloudImagesIntoSqliteAsync(sqlitePath, progress, Settings.Default.CloudAlias);

                            // This overwrites database.sicodb with the imported data using the
                            // existing key and removes the plain file. The finally repeats the
                            // cleanup in case migration or encryption throws.
                            ReplaceSecureSqliteFromPlainTemp(sqlitePath);
                        }
                        finally
                        {
                            DeleteSqliteFiles(sqlitePath);
                        }
                    }
                }
                catch (Exception migEx)
                {
                    // A plan-limit error is handled by TryHandlePlanLimitMigration. The handler
                    // then just hides the panel and returns, leaving the app still in cloud mode.
                    if (TryHandlePlanLimitMigration(migEx, "ConfigurarBD", "DisconnectImport"))
                    {
                        panelProgress.Visibility = Visibility.Collapsed;
                        return;
                    }

                    // Any other migration error is shown to the user. The return keeps AppMode and
                    // all database settings unchanged.
                    panelProgress.Visibility = Visibility.Collapsed;
                    ErrorReportHelper.ShowError(migEx, "Error durante la importación desde la Nube.", "Migración", mostrarUsuario: true);
                    return;
                }
                finally
                {
                    // This runs on success as well, so the progress panel is always hidden before
                    // the settings are switched.
                    panelProgress.Visibility = Visibility.Collapsed;
                }
            }

            // Si no se importó desde Cloud y el destino es SQLite, inicializar la base local.
            // Si el destino es MySQL LAN, su schema ya se valida con EnsureDatabaseSetupAsync arriba.
            if (!useLocalMySql && !importFromCloud)
            {
                try
                {
                    // EnsureLocalSecureSqlite creates the key and the encrypted database if they
                    // are missing. The string it returns is what DatabaseHelper receives for the
                    // SQLite engine.
                    var dbLocal = new DatabaseHelper(EnsureLocalSecureSqlite(), "SQLite");
                    dbLocal.ResetSetupState();
                    await dbLocal.EnsureDatabaseSetupAsync();
                    AppLog.Info("ConfigurarBD", "Disconnect", "Schema verificado sobre SQLite cifrado local.", "OK");
                }
                catch (Exception ex)
                {
                    AppLog.Error("ConfigurarBD", "Disconnect", "No se pudo inicializar SQLite local al desconectar.", ex);
                    ErrorReportHelper.ShowError(ex, "No se pudo inicializar la base SQLite local.", "Base de datos", mostrarUsuario: true);
                    // If SQLite cannot be initialized, the handler returns before any setting
                    // changes, so the PC stays connected to the cloud.
                    return;
                }
            }

            // — Cambiar a Modo Local —
            ApplyCloudSettingsFromUI();
            // Settings are written only after every check above has passed.
            // ApplyCloudSettingsFromUI runs first, then ClearPersistedCloudTenantContext blanks
            // the CloudAlias and CloudSignEndpoint it just wrote. The sign endpoint is kept in the
            // secrets store because preserveEndpoint is true.
            Settings.Default.AppMode = "Local";
            ClearPersistedCloudTenantContext(preserveEndpoint: true);
            // The branch focus survives only when the import was scoped by sucursal. Every other
            // case resets it.
            if (migrationScope?.ScopeBySucursal == true)
            {
                SucursalContextHelper.SaveLocalBranchFocus(importedBranchId, importedBranchName, importedCatalogMode);
                AppLog.Info("ConfigurarBD", "DisconnectLocalBranchFocus", "Se preservó el foco local de sucursal al desconectar desde la nube.", "OK", null, null, null, null, new Dictionary<string, string>
                {
                    ["BranchId"] = importedBranchId.ToString(),
                    ["BranchName"] = importedBranchName,
                    ["CatalogMode"] = importedCatalogMode,
                    ["ImportFromCloud"] = importFromCloud ? "SI" : "NO",
                    ["DbEngine"] = useLocalMySql ? "MySql" : "SQLite"
                });
            }
            else
            {
                SucursalContextHelper.ResetLocalBranchFocus();
            }

            // The active Db* settings are copied from the Local* ones, with role "Client" and port
            // 3306 as fallbacks. LocalDbPassword is copied as stored, without the Unprotect call
            // that TryBuildLocalMySqlConnectionString applies.
            if (useLocalMySql && !string.IsNullOrWhiteSpace(localMySqlConnStr))
            {
                Settings.Default.DbEngine = "MySql";
                Settings.Default.DbRole = string.IsNullOrWhiteSpace(Settings.Default.LocalDbRole) ? "Client" : Settings.Default.LocalDbRole;
                Settings.Default.DbHost = Settings.Default.LocalDbHost ?? string.Empty;
                Settings.Default.DbPort = Settings.Default.LocalDbPort > 0 ? Settings.Default.LocalDbPort : 3306;
                Settings.Default.DbName = Settings.Default.LocalDbName ?? string.Empty;
                Settings.Default.DbUser = Settings.Default.LocalDbUser ?? string.Empty;
                Settings.Default.DbPassword = Settings.Default.LocalDbPassword ?? string.Empty;
            }
            else
            {
                // For SQLite only the host, name, user and password are blanked. DbPort and DbRole
                // keep their previous values.
                Settings.Default.DbEngine = "SQLite";
                Settings.Default.DbHost = "";
                Settings.Default.DbName = "";
                Settings.Default.DbUser = "";
                Settings.Default.DbPassword = "";
            }
            // The new engine is not opened in this session. The saved DbRestartPending flag and
            // the message below tell the user to restart.
            Settings.Default.DbRestartPending = true;
            UserSettingsSaveHelper.TrySaveFromCaller();
            ClearPlanInfo();
            AppLog.Info("ConfigurarBD", "Disconnect", "Usuario desconecto la base de datos de la Nube.", "OK", null, null, null, null,
                new Dictionary<string, string>
                {
                    ["Destino"] = useLocalMySql ? "MySqlLan" : "SQLite",
                    ["Importo"] = importFromCloud ? "1" : "0"
                });

            CustomMessageBox.ShowInfo(
                "Desconectado de la Nube. Reinicia la aplicación para aplicar los cambios.",
                "Desconectado");

            // The radio buttons are synced to the chosen engine so that UpdateFields shows the
            // local configuration.
            txtRestartMessage.Visibility = Visibility.Visible;
            rbModoLocal!.IsChecked = true;
            rbMotorLocal!.IsChecked = !useLocalMySql;
            rbMotorMySql!.IsChecked = useLocalMySql;
            UpdateFields();
        }
        
        /// <summary>
        /// Creates the directory if needed, then deletes the file with its -wal and -shm
        /// companions, plus database.db.enc in the same directory. Every exception is swallowed, so
        /// a locked file is silently left behind.
        /// </summary>
        private static void DeleteSqliteFiles(string sqlitePath)
        {
            try
            {
                var dir = Path.GetDirectoryName(sqlitePath) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                var encPath = Path.Combine(dir, "database.db.enc");
                var walPath = sqlitePath + "-wal";
                var shmPath = sqlitePath + "-shm";
                if (File.Exists(sqlitePath)) File.Delete(sqlitePath);
                if (File.Exists(walPath)) File.Delete(walPath);
                if (File.Exists(shmPath)) File.Delete(shmPath);
                if (File.Exists(encPath)) File.Delete(encPath);
            }
            catch
            {
                // Ignorar errores de limpieza
            }
        }

        /// <summary>
        /// Every SQLite file this code handles lives in this per-user folder under
        /// LocalApplicationData.
        /// </summary>
        private static string GetLocalSqliteDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraFen",
                "PRIRATO");
        }

        private static string GetLegacySqlitePath(string sqliteDir) => Path.Combine(sqliteDir, "database.db");
        private static string GetLegacySqliteEncryptedPath(string sqliteDir) => Path.Combine(sqliteDir, "database.db.enc");
        /// <summary>
        /// database.sicodb is the encrypted main database. database.db and database.db.enc are the
        /// paths passed to EnsureMainDatabase as legacy paths.
        /// </summary>
        private static string GetSecureSqlitePath(string sqliteDir) => Path.Combine(sqliteDir, "database.sicodb");

        /// <summary>
        /// The key file is shared by every encrypt and export call here, so deleting it makes the
        /// existing database.sicodb unreadable to this code.
        /// </summary>
        private static string GetSqliteKeyPath(string sqliteDir) => Path.Combine(sqliteDir, "dbkey.dat");

        /// <summary>
        /// The format "N" gives 32 hex digits without dashes, producing names such as
        /// "cloud-import-" followed by those digits and ".db".
        /// </summary>
        private static string CreateMigrationTempSqlitePath(string prefix)
        {
            var dir = GetLocalSqliteDirectory();
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, $"{prefix}-{Guid.NewGuid():N}.db");
        }

        /// <summary>
        /// GetOrCreateKey reads dbkey.dat or creates it. EnsureMainDatabase receives the directory,
        /// both legacy paths, the key path and the key, and returns the string used as the SQLite
        /// connection.
        /// </summary>
        private static string EnsureLocalSecureSqlite()
        {
            var sqliteDir = GetLocalSqliteDirectory();
            Directory.CreateDirectory(sqliteDir);
            var keyPath = GetSqliteKeyPath(sqliteDir);
            var key = DatabaseEncryption.GetOrCreateKey(keyPath);
            return SecureSqliteDatabase.EnsureMainDatabase(
                sqliteDir,
                GetLegacySqlitePath(sqliteDir),
                GetLegacySqliteEncryptedPath(sqliteDir),
                keyPath,
                key);
        }

        /// <summary>
        /// Exports the encrypted database to a new plain file in the local folder and returns its
        /// path, which the caller must delete. It throws FileNotFoundException when the data source
        /// cannot be resolved or the file does not exist.
        /// </summary>
        private static string CreatePlainSqliteSnapshotForLegacyMigrator()
        {
            var sqliteDir = GetLocalSqliteDirectory();
            var encryptedPath = EnsureLocalSecureSqlite();
            if (!SecureSqliteDatabase.TryGetDataSource(encryptedPath, out var securePath) ||
                string.IsNullOrWhiteSpace(securePath) ||
                !File.Exists(securePath))
            {
                throw new FileNotFoundException("No se encontro la base SQLite cifrada local.", "database.sicodb");
            }

            var tempPlainPath = CreateMigrationTempSqlitePath("sqlite-export");
            var key = DatabaseEncryption.GetOrCreateKey(GetSqliteKeyPath(sqliteDir));
            SecureSqliteDatabase.ExportEncryptedToPlainDatabase(securePath, tempPlainPath, key, overwrite: true);
            return tempPlainPath;
        }

        /// <summary>
        /// Encrypts the plain file into database.sicodb with the stored key. deletePlain is false,
        /// so the plain file and its companions are removed afterwards by DeleteSqliteFiles.
        /// </summary>
        private static void ReplaceSecureSqliteFromPlainTemp(string plainTempPath)
        {
            var sqliteDir = GetLocalSqliteDirectory();
            var key = DatabaseEncryption.GetOrCreateKey(GetSqliteKeyPath(sqliteDir));
            SecureSqliteDatabase.ExportPlainToEncryptedDatabase(plainTempPath, GetSecureSqlitePath(sqliteDir), key,
                deletePlain: false, quarantinePrefix: string.Empty);
            DeleteSqliteFiles(plainTempPath);
        }

        /// <summary>
        /// Removes the plain, legacy-encrypted and secure databases with their -wal and -shm files,
        /// plus the three .tmp leftovers. dbkey.dat is not deleted.
        /// </summary>
        private static void ResetLocalSqliteStorage()
        {
            var sqliteDir = GetLocalSqliteDirectory();
            Directory.CreateDirectory(sqliteDir);
            DeleteSqliteFiles(GetLegacySqlitePath(sqliteDir));
            DeleteSqliteFiles(GetSecureSqlitePath(sqliteDir));
            TryDeleteFile(GetLegacySqliteEncryptedPath(sqliteDir));
            TryDeleteFile(Path.Combine(sqliteDir, "database.db.tmp"));
            TryDeleteFile(Path.Combine(sqliteDir, "database.db.enc.tmp"));
            TryDeleteFile(Path.Combine(sqliteDir, "database.sicodb.tmp"));
        }

        /// <summary>
        /// A missing file is not an error, and any exception from Delete is ignored.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Ignorar errores de limpieza
            }
        }

        private static bool TryBuildLocalMySqlConnectionString(out string connStr, out string reason)
        {
            connStr = string.Empty;
            reason = string.Empty;

            var host = (Settings.Default.LocalDbHost ?? string.Empty).Trim();
            var port = Settings.Default.LocalDbPort > 0 ? Settings.Default.LocalDbPort : 3306;
            var db = (Settings.Default.LocalDbName ?? string.Empty).Trim();
            var user = (Settings.Default.LocalDbUser ?? string.Empty).Trim();
            var pass = DbPasswordProtector.Unprotect(Settings.Default.LocalDbPassword);

            if (string.IsNullOrWhiteSpace(host))
            {
                reason = "LocalDbHost vacío";
                return false;
            }
            if (string.IsNullOrWhiteSpace(db))
            {
                reason = "LocalDbName vacío";
                return false;
            }
            if (string.IsNullOrWhiteSpace(user))
            {
                reason = "LocalDbUser vacío";
                return false;
            }

            var sb = new MySqlConnectionStringBuilder
            {
                Server = host,
                Port = (uint)(port > 0 ? port : 3306),
                Database = db,
                UserID = user,
                Password = pass,
                AllowPublicKeyRetrieval = true,
                TreatTinyAsBoolean = false,
                ConnectionTimeout = 5,
                SslMode = MySqlSslMode.None
            };

            connStr = sb.ConnectionString;
            return true;
        }

        /// <summary>
        /// Any exception counts as failure, including cancellation when the timeout elapses first.
        /// The connection is disposed as soon as the probe ends.
        /// </summary>
        private static async Task<bool> TryOpenMySqlAsync(string connStr, TimeSpan timeout)
        {
            try
            {
                using var cts = new CancellationTokenSource(timeout);
                await using var conn = new MySqlConnection(connStr);
                await conn.OpenAsync(cts.Token);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null on success and a MySqlOpenFailure describing the cause otherwise, so
        /// callers check for null rather than catching exceptions.
        /// </summary>
        private static async Task<MySqlOpenFailure?> TryOpenMySqlWithErrorAsync(string connStr, TimeSpan timeout, string operation)
        {
            try
            {
                using var cts = new CancellationTokenSource(timeout);
                await using var conn = new MySqlConnection(connStr);
                await conn.OpenAsync(cts.Token);
                return null;
            }
            catch (MySqlException ex) when (ErrorReportHelper.IsMySqlHostBlockedConnectivityError(ex))
            {
                // ClearAllPools empties MySqlConnector's pools for every connection string in the
                // process. Only a generic message is returned, with no advice and no kind.
                MySqlConnection.ClearAllPools();
                const string visibleMessage = "No se pudo conectar a la base de datos. El sistema intentará recuperarse automáticamente.";
                return new MySqlOpenFailure(visibleMessage, null, null);
            }
            catch (Exception ex)
            {
                // When the error is diagnosed as a TLS failure, it is logged with the operation,
                // cause and Windows description. The returned detail joins tls.Detail and that
                // description with " · ", and the advice matches the failure kind.
                var tls = TlsFailureDiagnosis.Diagnose(ex);
                if (tls != null)
                {
                    var windows = TlsFailureDiagnosis.WindowsDescription();
                    AppLog.Error("ConfigurarBD", "ConexionCifradaFallo",
                        "La PC no pudo establecer la conexión cifrada con la base de la nube.", ex, "FALLA", null, null, null, null,
                        new Dictionary<string, string>
                        {
                            ["Operacion"] = operation,
                            ["Causa"] = tls.Kind.ToString(),
                            ["Windows"] = windows,
                            ["Detalle"] = tls.Detail
                        });
                    string detailWithContext = tls.Detail + " · " + windows;
                    return new MySqlOpenFailure(detailWithContext, TlsFailureDiagnosis.Advice(tls.Kind), tls.Kind);
                }
                return new MySqlOpenFailure(ex.Message, null, null);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the OS open the URL with its default handler. If Start
                // throws, the error is only logged and e.Handled stays false.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("ConfigurarBD", "Hyperlink", "Error al navegar: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when the configured CA file exists. Otherwise the candidate folders are
        /// checked in list order, and the first one containing ca-cert.pem wins.
        /// </summary>
        private static void AutoLoadSslCertificates()
        {
            var configuredCa = CloudSecretsConfig.GetDbSslCa();
            if (!string.IsNullOrWhiteSpace(configuredCa) &&
                File.Exists(configuredCa))
            {
                return;
            }

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var probeCandidates = new List<string>
            {
                Path.Combine(baseDir, "Certs"),
                Path.Combine(baseDir, "..", "..", "..", "Certs"),
                @"D:\~Ixdezo~\Programacion\sistemaStock\sistemaStock\Certs"
            };

            // Tomar el primero que exista y contenga al menos ca-cert.pem
            foreach (var candidate in probeCandidates)
            {
                try
                {
                    if (!Directory.Exists(candidate)) continue;
                    var caFile = Path.Combine(candidate, "ca-cert.pem");
                    var certFile = Path.Combine(candidate, "client-cert.pem");
                    var keyFile = Path.Combine(candidate, "client-key.pem");
                    if (File.Exists(caFile))
                    {
                        // The client certificate and key are optional and set only when present.
                        // DbSslMode becomes VerifyCA only if it was blank, so an explicit mode is
                        // never overridden.
                        CloudSecretsConfig.SetDbSslCa(caFile);
                        if (File.Exists(certFile)) CloudSecretsConfig.SetDbSslCert(certFile);
                        if (File.Exists(keyFile)) CloudSecretsConfig.SetDbSslKey(keyFile);

                        if (string.IsNullOrWhiteSpace(Settings.Default.DbSslMode))
                            Settings.Default.DbSslMode = "VerifyCA";

                        UserSettingsSaveHelper.TrySaveFromCaller();
                        AppLog.Info("ConfigurarBD", "AutoLoadSsl",
                            "Certificados SSL encontrados y configurados automaticamente.", null, null, null, null, null,
                            new Dictionary<string, string>
                            {
                                ["Path"] = LogSanitizer.SafePath(candidate)
                            });
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // An error in one candidate folder is logged and the loop moves on to the next
                    // folder.
                    AppLog.Advertencia("ConfigurarBD", "AutoLoadSsl", "Error buscando certs en " + LogSanitizer.SafePath(candidate) + ": " + ex.Message);
                }
            }
        }

        private void ApplyCloudSettingsFromUI()
        {
            // A blank endpoint falls back to DefaultCloudSignEndpoint before being enforced. It is
            // stored only in CloudSecretsConfig, and the Settings copy is cleared.
            var endpoint = GetTrimmedText(txtS3SignEndpoint) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(endpoint)) endpoint = DefaultCloudSignEndpoint;
            endpoint = EnforceCloudEndpointForUi(endpoint, "Guardar");
            CloudSecretsConfig.SetSignEndpoint(endpoint);
            Settings.Default.CloudSignEndpoint = string.Empty;

            var apiKeyDesdeUi = GetTrimmedPassword(txtCloudApiKey);
            var apiKeyGuardada = CloudSecretsConfig.GetSignApiKey();
            if (CloudSecretsConfig.IsDefaultSignApiKey(apiKeyGuardada)) apiKeyGuardada = null;

            var apiKeyDesdeCampoAnterior = GetTrimmedPassword(txtS3ApiKey);
            // API key precedence is the txtCloudApiKey field, then a stored key that is not the
            // default, then txtS3ApiKey. If all three are blank, the stored key is left untouched.
            var apiKeyFinal = !string.IsNullOrWhiteSpace(apiKeyDesdeUi)
                ? apiKeyDesdeUi
                : (!string.IsNullOrWhiteSpace(apiKeyGuardada) ? apiKeyGuardada : apiKeyDesdeCampoAnterior);

            if (!string.IsNullOrWhiteSpace(apiKeyFinal))
            {
                CloudSecretsConfig.SetSignApiKey(apiKeyFinal);
                // The final key is mirrored into txtS3ApiKey so both fields show the same value.
                // The Ordinal comparison avoids a needless assignment.
                if (txtS3ApiKey != null && !string.Equals(txtS3ApiKey.Password, apiKeyFinal, StringComparison.Ordinal))
                {
                    txtS3ApiKey.Password = apiKeyFinal;
                }
            }

            Settings.Default.CloudAlias = GetTrimmedText(txtCloudAlias) ?? string.Empty;
        }

        /// <summary>
        /// Returns null for a missing box or a text that is empty after trimming, so callers can
        /// use ?? for fallbacks.
        /// </summary>
        private static string? GetTrimmedText(TextBox? textBox)
        {
            if (textBox == null) return null;
            var value = textBox.Text.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Like GetTrimmedText, but reads PasswordBox.Password.
        /// </summary>
        private static string? GetTrimmedPassword(PasswordBox? passwordBox)
        {
            if (passwordBox == null) return null;
            var value = passwordBox.Password.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Also resets the cloud branch. Only the sign endpoint can survive in the secrets store,
        /// and only when preserveEndpoint is true.
        /// </summary>
        private static void ClearPersistedCloudTenantContext(bool preserveEndpoint = true)
        {
            // Desconectar de la nube no debe arrastrar endpoint/alias/clave de Sign al modo local.
            Settings.Default.CloudAlias = string.Empty;
            Settings.Default.CloudAliasLocked = false;
            Settings.Default.CloudSignEndpoint = string.Empty;
            CloudSecretsConfig.ClearTenantConnectionState(preserveSignEndpoint: preserveEndpoint);

            SucursalContextHelper.ResetCloudBranch();
        }

        /// <summary>
        /// Uses the first two steps of the precedence in ApplyCloudSettingsFromUI but never falls
        /// back to txtS3ApiKey.
        /// </summary>
        private string? GetCloudApiKeyFromUiOrStored()
        {
            var ui = GetTrimmedPassword(txtCloudApiKey);
            if (!string.IsNullOrWhiteSpace(ui)) return ui;

            var stored = CloudSecretsConfig.GetSignApiKey();
            return CloudSecretsConfig.IsDefaultSignApiKey(stored) ? null : stored;
        }

        /// <summary>
        /// Returns "UI", "DefaultIgnored", the secrets store's own source label or "Missing". The
        /// default-key test runs before the blank test.
        /// </summary>
        private string GetCloudApiKeySourceLabel()
        {
            var ui = GetTrimmedPassword(txtCloudApiKey);
            if (!string.IsNullOrWhiteSpace(ui)) return "UI";

            var stored = CloudSecretsConfig.GetSignApiKey();
            if (CloudSecretsConfig.IsDefaultSignApiKey(stored)) return "DefaultIgnored";
            if (!string.IsNullOrWhiteSpace(stored)) return CloudSecretsConfig.GetSignApiKeySourceLabel();
            return "Missing";
        }

        private static string GetSslModeRaw()
        {
            return Settings.Default.DbSslMode;
        }

        private static string? GetSslCa()
        {
            return CloudSecretsConfig.GetDbSslCa();
        }

        private static string? GetSslCert()
        {
            return CloudSecretsConfig.GetDbSslCert();
        }

        /// <summary>
        /// Unlike the other SSL getters, the key path comes first from the running App's
        /// "MySql:SslKey" configuration. The secrets store is used only when that is null or the
        /// current application is not an App.
        /// </summary>
        private string? GetSslKey()
        {
            return (System.Windows.Application.Current as App)?.Configuration["MySql:SslKey"]
                ?? CloudSecretsConfig.GetDbSslKey();
        }
    }
}
