/*
 * Handles per-user settings upkeep, database reload after a backup restore, the signed-in user and
 * the business country for the WPF application. When the assembly version rises, the settings
 * upgrade tries to bring back an earlier user.config, fills connection defaults, protects stored
 * passwords and saves through UserSettingsSaveHelper. The restore reload reads the context from
 * BackupHelper.ConsumeLastRestoreContext, loads the key, decrypts the restored file, rebuilds the
 * connection string, reruns database setup and then re-encrypts. Country resolution uses the cloud
 * country first and the confirmed database country second, then applies currency defaults and
 * starts the fiscal legend refresh only once.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock
{
    /// <summary>
    /// Lógica de interacción para App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The main block runs only when LastExecutedVersion is blank, or when both version strings
        /// parse with Version.TryParse and the assembly version is higher. An equal version, a
        /// lower version or a saved value that does not parse skips everything, so nothing is
        /// changed or saved. Inside the block, an earlier user.config is restored first, then
        /// defaults are filled and passwords are protected, and the result is saved once at the
        /// end.
        /// </summary>
        private void UpgradeSettingsIfNeeded()
        {
            // Any exception from reading or saving settings only reaches debug output, so startup
            // continues with the settings already loaded.
            try
            {
                var asmVersion = Helpers.UpdateChecker.GetAssemblyVersion();
                var savedVersion = Settings.Default.LastExecutedVersion;
                // Setting this flag is the only way to reach the save at the end of the method.
                bool shouldUpgrade = false;

                // Detectar si la versión del assembly cambió
                if (string.IsNullOrWhiteSpace(savedVersion) || (Version.TryParse(asmVersion, out var currentAsmVersion) && Version.TryParse(savedVersion, out var recordedAsmVersion) && currentAsmVersion > recordedAsmVersion))
                {
                    // NUEVO: Forzar la migración de las personalizaciones de la carpeta anterior solo
                    // cuando el sync estable todavía no pudo traer la configuración del usuario.
                    try
                    {
                        // Obtiene la ruta donde se guarda el nuevo user.config (LocalAppData)
                        string configPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                        // This flag is used twice: it gates the direct copy from the previous
                        // version's folder, and it feeds the decision between the native Upgrade
                        // call and a plain Reload.
                        bool isJustMissing = Helpers.UserSettingsSaveHelper.IsMissingOrPlaceholderUserConfig(configPath);
                        bool hasMigrationMarker = Helpers.UserConfigMigrationHelper.HasMigrationMarker(configPath);
                        // The helper's answer comes from the marker flag and the missing flag
                        // together. When it is false, the current file is kept untouched and the
                        // skip is only logged.
                        bool shouldMigrateSafely = Helpers.UserConfigMigrationHelper.ShouldMigrateFromPreviousConfigs(
                            hasMigrationMarker,
                            isJustMissing);
                        
                        if (shouldMigrateSafely)
                        {
                            // This stays true once any earlier config has been copied into place.
                            // It stops the fallback copy from running, and it is passed on to the
                            // Upgrade decision.
                            bool restoredFromPreviousVersion = false;

                            // Identificar la carpeta de la versión anterior
                            string localAppDataDir = Directory.GetParent(configPath)?.Parent?.FullName; // Sube a la carpeta de la aplicación
                            // configPath sits in a per-version folder, and two levels up is the
                            // folder that holds one subfolder per version. The old file is
                            // therefore looked for under that folder, in the subfolder named after
                            // savedVersion. A blank savedVersion skips this step and goes straight
                            // to the fallback copy.
                            if (!string.IsNullOrEmpty(localAppDataDir) && !string.IsNullOrWhiteSpace(savedVersion))
                            {
                                string oldConfigPath = Path.Combine(localAppDataDir, savedVersion, "user.config");
                                // The copy is made only when the current file was reported
                                // missing. Overwrite is enabled so that a file already at the
                                // target path is replaced.
                                if (File.Exists(oldConfigPath) && isJustMissing)
                                {
                                    // The current version's folder may not exist yet, and
                                    // File.Copy does not create directories.
                                    Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                                    File.Copy(oldConfigPath, configPath, overwrite: true);
                                    AppLog.Info("Configuracion", "MigrarUserConfig", "Se migró user.config desde la última versión ejecutada.", "OK", extra: new Dictionary<string, string>
                                    {
                                        { "SourceConfig", oldConfigPath },
                                        { "TargetConfig", configPath }
                                    });
                                    restoredFromPreviousVersion = true;
                                }
                            }

                            if (!restoredFromPreviousVersion)
                            {
                                // This fallback runs only when the direct copy did not happen. It
                                // is given the current assembly version, and its boolean result
                                // counts as a restore for the decision below.
                                restoredFromPreviousVersion = CopyLatestUserConfigIfMissing(configPath, asmVersion);
                            }

                            // When the helper answers true, Settings.Default.Upgrade pulls values
                            // from the previous version's store and the flag is set so that they
                            // are saved. Otherwise, if a file now exists at configPath, Reload
                            // re-reads it from disk. This matters because the copy above happened
                            // after Settings.Default had already loaded its values in memory.
                            if (Helpers.UserConfigMigrationHelper.ShouldUpgradeFromPreviousConfig(
                                savedVersion,
                                restoredFromPreviousVersion,
                                isJustMissing))
                            {
                                // Si no dejamos un valor personalizado más reciente y el archivo actual es nuevo,
                                // se conserva el upgrade nativo usando la versión previa como origen.
                                Settings.Default.Upgrade();
                                shouldUpgrade = true;
                            }
                            else if (File.Exists(configPath))
                            {
                                Settings.Default.Reload();
                            }

                            // The marker is written whether or not anything was restored, so it is
                            // recorded for this path and assembly version in both branches.
                            Helpers.UserConfigMigrationHelper.TryWriteMigrationMarker(configPath, asmVersion);
                        }
                        else
                        {
                            // This branch only logs. It neither reloads nor copies, so the current
                            // user.config stays as it was loaded.
                            AppLog.Info("Configuracion", "MigrarUserConfig", "La configuración de esta versión ya se migró; se conserva la actual.", "OMITIDO", extra: new Dictionary<string, string>
                            {
                                { "TargetConfig", configPath }
                            });
                        }
                    }
                    catch (Exception ex) 
                    { 
                        // Migration errors are swallowed here so that the sanitising phase below
                        // still runs on whatever settings are loaded.
                        Debug.WriteLine($"[UpgradeSettingsIfNeeded] Manual migration error: {ex.Message}"); 
                    }

                    // Fase de saneado: garantizar que el modo y las credenciales estén consistentes 
                    // tras cualquier migración o recuperación de archivo.
                    Helpers.LegacyLocalSettingsMigration.Migrate();

                    // AppMode is compared ignoring case. Any value other than these two leaves
                    // both flags false, and because the host and port defaults test only
                    // !isCloudMode, such a value is handled like Local there.
                    bool isLocalMode = string.Equals(Settings.Default.AppMode, "Local", StringComparison.OrdinalIgnoreCase);
                    bool isCloudMode = string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);

                    // The role, user and database name are filled in every mode, but only when
                    // they are blank, so existing values are never replaced.
                    if (string.IsNullOrWhiteSpace(Settings.Default.DbRole))
                    {
                        Settings.Default.DbRole = "Host";
                    }

                    // In cloud mode the host and port are not defaulted. A loopback host in cloud
                    // mode may instead be cleared further down.
                    if (!isCloudMode && string.IsNullOrWhiteSpace(Settings.Default.DbHost))
                    {
                        Settings.Default.DbHost = "127.0.0.1";
                    }

                    // The check uses <= 0, so both zero and negative ports fall back to 3306.
                    if (!isCloudMode && Settings.Default.DbPort <= 0)
                    {
                        Settings.Default.DbPort = 3306;
                    }

                    if (string.IsNullOrWhiteSpace(Settings.Default.DbUser))
                    {
                        Settings.Default.DbUser = "prirato";
                    }

                    if (string.IsNullOrWhiteSpace(Settings.Default.DbName))
                    {
                        Settings.Default.DbName = "prirato";
                    }

                    // LOG DE DIAGNÓSTICO P3-DIAG
                    bool isMigLocal = IsLocalHost(Settings.Default.DbHost);
                    // This logs the connection values after the defaults are applied. The password
                    // fields are left out of the extra data.
                    AppLog.Info("Configuracion", "MigrarDefaultsHostCheck", "Diagnóstico de DbHost post-migración.", extra: new Dictionary<string, string>
                    {
                        { "AppMode", Settings.Default.AppMode },
                        { "DbHost", Settings.Default.DbHost },
                        { "DbPort", Settings.Default.DbPort.ToString() },
                        { "DbName", Settings.Default.DbName },
                        { "DbUser", Settings.Default.DbUser },
                        { "IsLocalHost", isMigLocal ? "true" : "false" },
                        { "IsCloudMode", isCloudMode ? "true" : "false" }
                    });

                    // P3-FIX: se persisten los campos Local* legacy SOLO cuando la instalación es de
                    // servidor (DbHost local) o el modo configurado es Local explícito. En una
                    // instalación Cliente/Nube-ready (DbHost remoto) NO se escriben ni parchean los
                    // campos Local* con los valores del servidor remoto.
                    if (isMigLocal || isLocalMode)
                    {
                        // The Local* fields are filled only when empty, and only for a loopback
                        // host or an explicit Local mode. For example, a remote DbHost with
                        // AppMode Nube leaves every Local* field unchanged.
                        if (string.IsNullOrWhiteSpace(Settings.Default.LocalDbRole)) Settings.Default.LocalDbRole = Settings.Default.DbRole;
                        if (string.IsNullOrWhiteSpace(Settings.Default.LocalDbHost)) Settings.Default.LocalDbHost = Settings.Default.DbHost;
                        // The port falls back to 3306 when DbPort is still not positive. This can
                        // happen in cloud mode with a loopback host, because the DbPort default
                        // above is skipped there.
                        if (Settings.Default.LocalDbPort <= 0) Settings.Default.LocalDbPort = Settings.Default.DbPort > 0 ? Settings.Default.DbPort : 3306;
                        if (string.IsNullOrWhiteSpace(Settings.Default.LocalDbUser)) Settings.Default.LocalDbUser = Settings.Default.DbUser;
                        if (string.IsNullOrWhiteSpace(Settings.Default.LocalDbName)) Settings.Default.LocalDbName = Settings.Default.DbName;
                        // The password is copied before the protection step below. If both values
                        // start out plain, each one is then protected on its own.
                        if (string.IsNullOrWhiteSpace(Settings.Default.LocalDbPassword) && !string.IsNullOrWhiteSpace(Settings.Default.DbPassword))
                        {
                            Settings.Default.LocalDbPassword = Settings.Default.DbPassword;
                        }
                    }

                    // Only non-empty values that are not already protected go through Protect, so
                    // running this again leaves protected values alone. Each conversion sets the
                    // save flag.
                    if (!string.IsNullOrEmpty(Settings.Default.DbPassword) && !DbPasswordProtector.IsProtected(Settings.Default.DbPassword))
                    {
                        Settings.Default.DbPassword = DbPasswordProtector.Protect(Settings.Default.DbPassword);
                        shouldUpgrade = true;
                    }
                    if (!string.IsNullOrEmpty(Settings.Default.LocalDbPassword) && !DbPasswordProtector.IsProtected(Settings.Default.LocalDbPassword))
                    {
                        Settings.Default.LocalDbPassword = DbPasswordProtector.Protect(Settings.Default.LocalDbPassword);
                        shouldUpgrade = true;
                    }

                    // The path is read again because configPath only exists inside the inner try
                    // block above.
                    var activeConfigPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                    // A true result means something was recovered from an earlier config, so the
                    // settings must be saved.
                    if (TryRecoverCloudBranchFromPreviousUserConfigs(activeConfigPath, asmVersion))
                    {
                        shouldUpgrade = true;
                    }

                    // The connection fields are cleared only when three things hold: the mode is
                    // Nube, the host is loopback, and the sign endpoint is recognised as
                    // production or testing. With any other endpoint, the loopback host is kept.
                    if (isCloudMode && IsLocalHost(Settings.Default.DbHost))
                    {
                        string signEndpoint = CloudSecretsConfig.GetSignEndpoint();
                        if (CloudApiEndpointHelper.IsProductionEndpoint(signEndpoint) ||
                            CloudApiEndpointHelper.IsTestingEndpoint(signEndpoint))
                        {
                            // The old host is logged before it is cleared so that the value still
                            // appears in the log.
                            AppLog.Advertencia("Configuracion", "MigrarCloudHostLocal", "Se limpió DbHost local en modo Nube con endpoint cloud configurado.", "RECUPERADO", extra: new Dictionary<string, string>
                            {
                                { "DbHostAnterior", Settings.Default.DbHost },
                                { "CloudSignEndpoint", signEndpoint }
                            });
                            Settings.Default.DbHost = string.Empty;
                            Settings.Default.DbPort = 0;
                            Settings.Default.DbName = string.Empty;
                            Settings.Default.DbUser = string.Empty;
                            Settings.Default.DbPassword = string.Empty;
                            shouldUpgrade = true;
                        }
                    }

                    // Siempre marcar que ya corrió el proceso de actualización para esta versión
                    shouldUpgrade = true;
                }

                // Every pass through the version-change block ends with the flag set. A save
                // therefore happens exactly when that block ran.
                if (shouldUpgrade)
                {
                    Helpers.UserSettingsSaveHelper.TrySaveFromCaller(true);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[UpgradeSettingsIfNeeded] Task failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Callers pass string.Empty as encryptedPath when no encrypted database is involved, which
        /// makes hasEncryptedDatabase false. With an encrypted file present, a missing or
        /// unreadable key is fatal. Without one, an unreadable key file is moved aside and
        /// GetOrCreateKey is called again.
        /// </summary>
        private static byte[] LoadDatabaseKeyAfterRestore(string keyPath, string encryptedPath)
        {
            bool hasEncryptedDatabase = File.Exists(encryptedPath);

            // A restored encrypted database without its key file cannot be opened, so the method
            // stops before any key is created at keyPath.
            if (hasEncryptedDatabase && !File.Exists(keyPath))
            {
                var keyMissingException = new FileNotFoundException(
                    "No se encontró dbkey.dat para la base cifrada restaurada.",
                    keyPath);
                AppLog.Error("CifradoDB", "RestoreBackupKey", "El respaldo restaurado tiene base cifrada pero no tiene archivo de clave.", keyMissingException, "FALLA", extra: new Dictionary<string, string>
                {
                    { "KeyFile", Path.GetFileName(keyPath) },
                    { "EncryptedFile", Path.GetFileName(encryptedPath) }
                });
                // The message contains "respaldo", so ReloadDatabaseAfterRestoreAsync passes it
                // through to the user unchanged. The FileNotFoundException is kept as the inner
                // exception.
                throw new InvalidOperationException(
                    "No se pudo abrir la clave del respaldo importado. El respaldo tiene una base cifrada, pero no incluye una clave utilizable. Para restaurarlo en otra PC necesitás un respaldo generado con una versión que incluya la clave portable.",
                    keyMissingException);
            }

            try
            {
                AppLog.Info("CifradoDB", "RestoreBackupKey", "Intentando abrir clave de respaldo restaurado.", "OK", extra: new Dictionary<string, string>
                {
                    { "KeyFile", Path.GetFileName(keyPath) },
                    { "EncryptedFile", Path.GetFileName(encryptedPath) }
                });
                return DatabaseEncryption.GetOrCreateKey(keyPath);
            }
            catch (CryptographicException ex)
            {
                AppLog.Error("CifradoDB", "RestoreBackupKey", "No se pudo abrir la clave del respaldo restaurado.", ex, "FALLA", extra: new Dictionary<string, string>
                {
                    { "KeyFile", Path.GetFileName(keyPath) },
                    { "EncryptedFile", Path.GetFileName(encryptedPath) },
                    { "EncryptedDatabaseExists", hasEncryptedDatabase ? "SI" : "NO" }
                });

                // With an encrypted database on disk, a bad key cannot be replaced, because a new
                // key could not decrypt the existing data.
                if (hasEncryptedDatabase)
                {
                    throw new InvalidOperationException(
                        "No se pudo abrir la clave del respaldo importado. Si el respaldo fue creado en una versión antigua sin clave portable, no puede restaurarse en otra PC. Volvé a generar el respaldo desde una versión actualizada o usá un respaldo que incluya la clave portable.",
                        ex);
                }

                try
                {
                    if (File.Exists(keyPath))
                    {
                        // The bad key is renamed with a ".restore-invalid" suffix rather than
                        // deleted. Overwrite replaces any file left there by an earlier restore.
                        string invalidKeyBackupPath = keyPath + ".restore-invalid";
                        File.Move(keyPath, invalidKeyBackupPath, overwrite: true);
                        AppLog.Advertencia("CifradoDB", "RestoreBackupKey", "Se apartó una clave inválida al restaurar una base SQLite sin cifrar.", "OK", extra: new Dictionary<string, string>
                        {
                            { "InvalidKeyFile", Path.GetFileName(invalidKeyBackupPath) }
                        });
                    }
                }
                catch (Exception moveEx)
                {
                    // A failed move is only logged, and the key load below still runs.
                    AppLog.Advertencia("CifradoDB", "RestoreBackupKey", "No se pudo apartar la clave inválida al restaurar.", "FALLA", extra: new Dictionary<string, string>
                    {
                        { "Error", moveEx.Message }
                    });
                }

                // This second call is outside any catch, so a failure here goes straight to the
                // caller.
                return DatabaseEncryption.GetOrCreateKey(keyPath);
            }
        }

        /// <summary>
        /// The last check compares only the unqualified type name, using Ordinal, so the exception
        /// type can be matched without referencing its library. Any exception type with that exact
        /// name matches.
        /// </summary>
        private static bool IsRestoreDecryptFailure(Exception ex)
        {
            return ex is CryptographicException
                || ex is InvalidDataException
                || string.Equals(ex.GetType().Name, "InvalidCipherTextException", StringComparison.Ordinal);
        }

        /// <summary>
        /// The restore reload runs in order: load the key, decrypt the restored file, rebuild the
        /// connection string, reset and rerun database setup, then re-encrypt the plain copy. Any
        /// failure is rethrown as an InvalidOperationException. Messages that already mention
        /// "respaldo" are kept, and every other failure gets a generic message about updating the
        /// database structure.
        /// </summary>
        internal async Task ReloadDatabaseAfterRestoreAsync()
        {
            try
            {
                string secureConnectionString = null;
                // The context may be null, and then preferRestoredLegacyPlainDatabase is false.
                var restoreContext = BackupHelper.ConsumeLastRestoreContext();
                // The flag is true only when the backup held just the legacy plain database, with
                // no encrypted or secure database. In that case the encrypted file on disk is
                // ignored during the reload and is not re-encrypted at the end.
                bool preferRestoredLegacyPlainDatabase =
                    restoreContext?.BackupHasLegacyPlainDatabase == true
                    && restoreContext.BackupHasEncryptedDatabase == false
                    && restoreContext.BackupHasSecureDatabase == false;
                // All three paths must be set for the key and decrypt steps to run. Otherwise
                // secureConnectionString stays null and the data layer keeps its current
                // connection string.
                if (_keyPath != null && _encryptedDbPath != null && _decryptedDbPath != null)
                {
                    if (preferRestoredLegacyPlainDatabase)
                    {
                        AppLog.Info("Respaldo", "RestoreLegacyPlain", "Se prioriza database.db restaurada y se ignora database.db.enc heredada durante la recarga.", "OK", extra: new Dictionary<string, string>
                        {
                            { "EncryptedFile", Path.GetFileName(_encryptedDbPath) },
                            { "DecryptedFile", Path.GetFileName(_decryptedDbPath) }
                        });
                    }

                    // 1. Recargar la clave
                    bool hasEncryptedDatabase = !preferRestoredLegacyPlainDatabase && File.Exists(_encryptedDbPath);
                    // When the restored plain database is preferred, string.Empty is passed, so a
                    // bad key is moved aside instead of failing the restore.
                    _dbKey = LoadDatabaseKeyAfterRestore(_keyPath, hasEncryptedDatabase ? _encryptedDbPath : string.Empty);

                    // 2. Descifrar la nueva DB restaurada sobre el archivo temporal
                    if (hasEncryptedDatabase)
                    {
                        // If a stale decrypted copy sits next to a freshly restored encrypted DB (restore
                        // replaces database.db.enc on disk but never the running plain copy), the decrypt
                        // safety guard would refuse because the plain copy is "newer". Drop the stale copy
                        // first — it is redundant: NormalizeDatabaseArtifacts/EnsureMainDatabase rebuild the
                        // plain copy from the freshly restored encrypted DB immediately after.
                        if (File.Exists(_decryptedDbPath))
                        {
                            try
                            {
                                // The plain copy is deleted only when it is not newer than the
                                // encrypted file, and equal timestamps count as not newer. A plain
                                // copy written after the restore is kept, and errors here are
                                // ignored.
                                if (File.GetLastWriteTimeUtc(_decryptedDbPath) <= File.GetLastWriteTimeUtc(_encryptedDbPath))
                                {
                                    File.Delete(_decryptedDbPath);
                                }
                            }
                            catch
                            {
                            }
                        }

                        // The restored encrypted file is waited on before it is decrypted, using a
                        // 30000 limit passed to WaitForFileReady.
                        WaitForFileReady(_encryptedDbPath, 30000);
                        byte[] key = _dbKey;
                        bool usedLegacySeed;
                        try
                        {
                            // The returned flag reports whether decryption used the legacy seed.
                            // Only the failures recognised by IsRestoreDecryptFailure are turned
                            // into the user-facing message below, and other exceptions go to the
                            // outer catch.
                            usedLegacySeed = DatabaseEncryption.DecryptFileSafe(_encryptedDbPath, _decryptedDbPath, key);
                        }
                        catch (Exception ex) when (IsRestoreDecryptFailure(ex))
                        {
                            AppLog.Error("CifradoDB", "RestoreBackupDecrypt", "No se pudo descifrar la base del respaldo restaurado.", ex, "FALLA", extra: new Dictionary<string, string>
                            {
                                { "EncryptedFile", Path.GetFileName(_encryptedDbPath) },
                                { "DecryptedFile", Path.GetFileName(_decryptedDbPath) }
                            });
                            throw new InvalidOperationException(
                                "No se pudo descifrar la base del respaldo importado. Si el respaldo fue creado en otra PC con una versión antigua sin clave portable, no puede restaurarse en esta instalación.",
                                ex);
                        }
                        // A file that was decrypted with the legacy seed is encrypted again right
                        // away with the current key.
                        if (usedLegacySeed)
                        {
                            // Asegurar que el cifrado V2/migración SQLite1643 se regenere al reempaquetar el respaldo.
                            TryEncryptSqliteDatabase(_decryptedDbPath, _encryptedDbPath, key);
                        }
                    }

                    // The returned connection string is applied to the concrete DatabaseHelper in
                    // the next step.
                    secureConnectionString = SecureSqliteDatabase.EnsureMainDatabase(Path.GetDirectoryName(_decryptedDbPath), _decryptedDbPath, _encryptedDbPath, _keyPath, _dbKey);
                }

                // 3. Reiniciar el estado de inicialización en la capa de datos y re-verificar migraciones
                var dbHelper = ServiceProvider.GetService<IDatabaseHelper>();
                // Without a registered IDatabaseHelper, the setup step is skipped without any
                // notice.
                if (dbHelper != null)
                {
                    // Only the concrete DatabaseHelper receives the new connection string. Other
                    // implementations keep theirs, and a blank string changes nothing.
                    if (dbHelper is DatabaseHelper concreteDbHelper && !string.IsNullOrWhiteSpace(secureConnectionString))
                    {
                        concreteDbHelper.UpdateSqliteConnectionString(secureConnectionString);
                    }

                    // ResetSetupState must come before EnsureDatabaseSetupAsync so that setup and
                    // migrations run again against the restored file.
                    dbHelper.ResetSetupState();
                    await dbHelper.EnsureDatabaseSetupAsync();
                }

                // 4. Re-cifrar el archivo DB actual en disco para que el background watchdog no lo detecte como modificado
                // Y pueda servir de base para el próximo respaldo automático.
                if (!preferRestoredLegacyPlainDatabase
                    && _keyPath != null && _encryptedDbPath != null && _decryptedDbPath != null && File.Exists(_decryptedDbPath))
                {
                    // The key is loaded again only if none is held yet. This time the encrypted
                    // path is passed, so a bad key is fatal instead of being moved aside.
                    if (_dbKey == null)
                    {
                        _dbKey = LoadDatabaseKeyAfterRestore(_keyPath, _encryptedDbPath);
                    }
                    // The plain copy changes during setup, so it is encrypted again afterwards,
                    // and the encrypted file then matches the database now in use.
                    TryEncryptSqliteDatabase(_decryptedDbPath, _encryptedDbPath, _dbKey);
                }
            }
            catch (Exception ex)
            {
                // The substring test ignores case. Every message raised by this file's restore
                // steps contains "respaldo", so those messages reach the user unchanged.
                throw new InvalidOperationException(
                    ex.Message.Contains("respaldo", StringComparison.OrdinalIgnoreCase)
                        ? ex.Message
                        : "El respaldo se importó, pero no se pudo actualizar la estructura de la base de datos. Reiniciá PRIRATO e intentá abrirlo nuevamente; si el problema persiste, revisá el respaldo importado.",
                    ex);
            }
        }

        /// <summary>
        /// The status is REINTENTO when the stage was retried and OK otherwise. Attempts is
        /// formatted with the invariant culture for the extra data.
        /// </summary>
        private static void RegistrarEtapaSqliteEnInicio(Helpers.SqliteStartupStageReport report)
        {
            AppLog.Info(
                "Startup",
                "SqliteInicioEtapa",
                $"SQLite inicio: etapa {report.Stage}; intentos {report.Attempts}; {report.ElapsedMs} ms.",
                report.Retried ? "REINTENTO" : "OK",
                extra: new Dictionary<string, string>
                {
                    { "EtapaId", report.Stage },
                    { "Intentos", report.Attempts.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                    { "Engine", "SQLite" }
                });
        }

        /// <summary>
        /// The failure is logged first, and then the user is shown a blocking message box. A null
        /// codigo appears as "N/A" in the log message but is stored as null in the extra data.
        /// </summary>
        private static void AvisarSqliteOcupadaEnInicio(string etapa, string codigo, int? intentos, Exception ex)
        {
            string intentosTexto = Helpers.SqliteStartupRetry.IntentosParaReporte(intentos);

            AppLog.Error(
                "Startup",
                "SqliteOcupadaEnInicio",
                $"SQLite ocupada durante el inicio: etapa {etapa}; código {codigo ?? "N/A"}; intentos {intentosTexto}.",
                ex,
                "OCUPADA",
                extra: new Dictionary<string, string>
                {
                    { "EtapaId", etapa },
                    { "CodigoSqliteId", codigo },
                    { "Intentos", intentosTexto },
                    { "Engine", "SQLite" }
                });

            Helpers.CustomMessageBox.ShowInfo(
                "La base de datos está ocupada, así que PRIRATO no pudo prepararla para iniciar." + Environment.NewLine + Environment.NewLine +
                "Cerrá las otras ventanas de PRIRATO si hay alguna abierta, esperá unos segundos y volvé a abrir el sistema." + Environment.NewLine + Environment.NewLine +
                "Si el mensaje continúa, contactá a soporte.",
                "Base de datos en uso");
        }

        /// <summary>
        /// CurrentUser is static, and its setter is private, so it changes only through
        /// SetCurrentUser.
        /// </summary>
        public static User CurrentUser { get; private set; }

        /// <summary>
        /// A null user is accepted, and it passes a null Id and a null Username on. The steps run
        /// in order: store the user, notify ImportUndoStore, bind the logger's user, then
        /// invalidate the permission cache.
        /// </summary>
        public static void SetCurrentUser(User user)
        {
            CurrentUser = user;

            ImportUndoStore.OnUserChanged(CurrentUser?.Id);

            // Binding del logger + invalidación del cache de permisos.
            Helpers.AppLog.SetUsuario(CurrentUser?.Username);
            // The null checks let this run before the service provider is built, or when
            // PermissionService is not registered.
            ServiceProvider?.GetService<Services.PermissionService>()?.InvalidateCache("CurrentUserChanged");
        }


        /// <summary>
        /// Perfil regional compartido:
        ///
        ///  - Esta instalacion LOCAL o propietaria del servidor: usa la base compartida.
        ///    Si esta vacia, ofrece elegir AR/UY; si ya tiene pais, respeta la seleccion.
        ///  - Esta instalacion CLIENTE: el pais viene de la base compartida.
        ///  - Nube: el pais viene de la API; si la base tiene otro pais, no se opera.
        /// </summary>
        private async Task ResolveBusinessRegionalProfileAsync(IDatabaseHelper dbHelper)
        {
            // The flag is cleared first so that every return, and the catch path, leaves country
            // selection disabled unless the last step sets it.
            _canSelectBusinessCountry = false;

            try
            {
                var profile = await dbHelper.GetBusinessRegionalProfileAsync();
                // A configured cloud country that is not AR or UY throws. The catch below then
                // resets the business region.
                var cloudCountry = TryNormalizeCountryCode(_startupCloudCountryCode);
                if (!string.IsNullOrWhiteSpace(_startupCloudCountryCode) && cloudCountry == null)
                {
                    throw new InvalidOperationException("La configuración de PRIRATO Nube contiene un país no compatible.");
                }

                // In cloud mode, with the cloud config loaded but no country given, a database
                // marked UY throws. A database marked AR, or one with no country, continues.
                if (SucursalContextHelper.IsCloudMode && _startupCloudConfigLoaded && cloudCountry == null)
                {
                    if (profile?.CountryCode == "UY")
                    {
                        throw new InvalidOperationException("La API de PRIRATO Nube necesita soporte regional para abrir este negocio uruguayo.");
                    }
                }

                // A confirmed but unconfigured profile stops here. BusinessRegion is left as it
                // was, and the stored code is not rewritten.
                if (profile != null && profile.Confirmed && !profile.IsConfigured)
                {
                    // Valor M2A_CountryCode inválido (modificado a mano o corrupto): opera FAIL-CLOSED hasta voluntad
                    // de alguien que sepa qué hace; NO se reescribe, NO se aplica al runtime regional ni a localizar.
                    AppLog.Error("PaisNegocio", "PerfilRegionalInvalido", "La base tiene un país confirmado inválido; no se opera hasta corregirlo.", new InvalidOperationException("CountryCode='" + (profile.CountryCode ?? "(null)") + "'"), "BLOQUEADO");
                    return;
                }

                if (cloudCountry != null)
                {
                    // For an unconfirmed or missing profile, the cloud country is saved to the
                    // database. Both a false result and an exception lead to re-reading the
                    // profile.
                    if (profile == null || !profile.Confirmed)
                    {
                        bool confirmed;
                        try
                        {
                            confirmed = await dbHelper.SaveBusinessRegionalProfileAsync(cloudCountry);
                        }
                        catch (Exception saveEx)
                        {
                            AppLog.Advertencia("PaisNegocio", "ConfirmacionCloud", "No se pudo confirmar en la base el país informado por la API cloud: " + saveEx.Message, "FALLA");
                            confirmed = false;
                        }

                        // After a failed save, the method continues only if the database now holds
                        // a confirmed, configured country equal to the cloud one. A different
                        // country, or none, blocks operation.
                        if (!confirmed)
                        {
                            profile = await dbHelper.GetBusinessRegionalProfileAsync();
                            if (profile == null
                                || !profile.Confirmed
                                || !profile.IsConfigured
                                || !string.Equals(profile.CountryCode, cloudCountry, StringComparison.Ordinal))
                            {
                                AppLog.Error(
                                    "PaisNegocio",
                                    "PaisIncompatibleCloud",
                                    "El país de la base no coincide con la API cloud y no se sobrescribe automáticamente; se deniega operar.",
                                    new InvalidOperationException($"Base='{profile?.CountryCode ?? "(pendiente)"}' API='{cloudCountry}'"),
                                    "BLOQUEADO");
                                return;
                            }
                        }

                        BusinessRegion.ApplyCountryCode(cloudCountry);
                        AppLog.Info("PaisNegocio", "PaisResuelto", "El país del negocio se resolvió desde la API cloud.", "OK", extra: new Dictionary<string, string>
                        {
                            { "CountryCode", cloudCountry },
                            { "Origen", "API" }
                        });
                        await FinalizeResolvedBusinessRegionAsync();
                        return;
                    }

                    // For example, a database confirmed as AR with a cloud country of UY returns
                    // without applying any region, so the data is not reinterpreted.
                    if (!string.Equals(profile.CountryCode, cloudCountry, StringComparison.Ordinal))
                    {
                        AppLog.Error(
                            "PaisNegocio",
                            "PaisIncompatibleCloud",
                            "El país confirmado de la base no coincide con la API cloud; no se reinterpretan los datos y se deniega operar hasta que soporte alinee la copia local.",
                            new InvalidOperationException($"Base='{profile.CountryCode}' API='{cloudCountry}'"),
                            "BLOQUEADO");
                        return;
                    }

                    BusinessRegion.ApplyCountryCode(cloudCountry);
                    await FinalizeResolvedBusinessRegionAsync();
                    return;
                }

                // Without a cloud country, only a confirmed and configured database country is
                // applied.
                if (profile != null && profile.Confirmed && profile.IsConfigured)
                {
                    var sharedCountry = profile.CountryCode;
                    BusinessRegion.ApplyCountryCode(sharedCountry);
                    AppLog.Info("PaisNegocio", "PaisResuelto", "El país del negocio se resolvió desde la base compartida.", "OK", extra: new Dictionary<string, string>
                    {
                        { "CountryCode", sharedCountry },
                        { "Origen", "Base" }
                    });
                    await FinalizeResolvedBusinessRegionAsync();
                    return;
                }

                AppLog.Info("PaisNegocio", "PaisPendiente", "La base no tiene país confirmado: lo elegirá un administrador antes de operar.", "PENDIENTE");
                // Manual selection is allowed only outside cloud mode, and only when a profile
                // exists that is unconfirmed and has a null code. A null profile leaves the flag
                // false.
                _canSelectBusinessCountry = !SucursalContextHelper.IsCloudMode
                    && profile != null
                    && !profile.Confirmed
                    && profile.CountryCode == null;
            }
            catch (Exception ex)
            {
                // Any failure during resolution clears the applied business region.
                AppLog.Error("PaisNegocio", "ResolucionPerfilRegional", "No se pudo resolver el país compartido de la base.", ex, "FALLA");
                BusinessRegion.Reset();
            }
        }

        /// <summary>
        /// This does nothing while the region is not configured. Otherwise it applies the currency
        /// defaults before starting the fiscal legend refresh.
        /// </summary>
        private async Task FinalizeResolvedBusinessRegionAsync()
        {
            if (!BusinessRegion.IsConfigured)
            {
                // Pendiente de selección: se espera a que se confirme el país.
                return;
            }

            ApplyCountryCurrencyDefaultsIfNeeded(BusinessRegion.RequireCountryCode());
            await StartLeyendaFiscalRefreshDeferredAsync();
        }

        /// <summary>
        /// The value is trimmed and upper-cased, and only AR and UY are accepted. For example, " uy
        /// " becomes "UY", while "BR", a blank value and null all become null.
        /// </summary>
        private static string TryNormalizeCountryCode(string raw)
        {
            var value = (raw ?? string.Empty).Trim().ToUpperInvariant();
            return value == "AR" || value == "UY"
                ? value
                : null;
        }

        /// <summary>
        /// The defaults are applied only when the normalised country differs from
        /// CountryForCurrencyDefaults. A blank marker with AR only stamps "AR" and keeps the
        /// currency settings. A blank marker with UY, or a change from AR to UY, resets the
        /// currency to "UYU" with a rate of 1 and stores the new marker.
        /// </summary>
        private static void ApplyCountryCurrencyDefaultsIfNeeded(string countryCode)
        {
            try
            {
                // An unsupported or blank country returns before any setting is touched.
                var normalizedCountry = TryNormalizeCountryCode(countryCode) ?? string.Empty;
                if (normalizedCountry.Length == 0)
                {
                    return;
                }

                var previousCountry = TryNormalizeCountryCode(Settings.Default.CountryForCurrencyDefaults) ?? string.Empty;
                if (string.Equals(previousCountry, normalizedCountry, StringComparison.Ordinal))
                {
                    return;
                }

                // Compatibilidad con 1.7.4.x: instalaciones sin marca de país anterior ya operaban en
                // pesos y moneda local. Conservamos esa preferencia y sólo registramos la marca al salvar.
                if (previousCountry.Length == 0 && string.Equals(normalizedCountry, "AR", StringComparison.Ordinal))
                {
                    Settings.Default.CountryForCurrencyDefaults = "AR";
                    UserSettingsSaveHelper.TrySaveFromCaller(true);
                    AppLog.Info("Moneda", "DefaultsPorPais", "Se conservan las preferencias de moneda/cotización existentes para la instalación argentina.", "OK", extra: new Dictionary<string, string>
                    {
                        { "CountryCode", "AR" },
                        { "Origen", "Legacy" }
                    });
                    return;
                }

                // Only AR and UY reach this point, so AR gets "PES" and UY gets "UYU".
                Settings.Default.MonedaId = string.Equals(normalizedCountry, "UY", StringComparison.Ordinal)
                    ? "UYU"
                    : "PES";
                Settings.Default.MonedaCotizacion = 1m;
                Settings.Default.CountryForCurrencyDefaults = normalizedCountry;
                UserSettingsSaveHelper.TrySaveFromCaller(true);

                AppLog.Info("Moneda", "DefaultsPorPais", "Se restableció la moneda local y la cotización al cambiar el país del negocio.", "OK", extra: new Dictionary<string, string>
                {
                    { "CountryCode", normalizedCountry },
                    { "Moneda", Settings.Default.MonedaId }
                });
            }
            catch (Exception ex)
            {
                // Failures are only logged. If the exception happens before the marker is written,
                // the marker keeps its old value and the change is tried again on the next call.
                AppLog.Advertencia("Moneda", "DefaultsPorPais", "No se pudieron restablecer los defaults de moneda del país: " + ex.Message, "FALLA");
            }
        }

        // Iniciación del refresco de la ley fiscal en segundo plano, diferida hasta que el país del
        // negocio ya fue resuelto. Idempotente vía _leyendaFiscalRefreshStarted.
        private async Task StartLeyendaFiscalRefreshDeferredAsync()
        {
            // The guard also returns while the region is unconfigured or the service provider is
            // null, and such calls can succeed later.
            if (_leyendaFiscalRefreshStarted || ServiceProvider == null || !BusinessRegion.IsConfigured)
            {
                return;
            }

            try
            {
                // The service is resolved once and cached in the field, and it stays null if it is
                // not registered.
                _leyendaFiscalRefreshService ??= ServiceProvider.GetService<LeyendaFiscalRefreshService>();
                if (_leyendaFiscalRefreshService == null)
                {
                    return;
                }

                await _leyendaFiscalRefreshService.StartAsync(System.Threading.CancellationToken.None);
                // The started flag is set only after StartAsync completes. An exception, which the
                // empty catch ignores, leaves it false, so a later call can try again.
                _leyendaFiscalRefreshStarted = true;
            }
            catch (Exception)
            {
            }
        }

    }
}
