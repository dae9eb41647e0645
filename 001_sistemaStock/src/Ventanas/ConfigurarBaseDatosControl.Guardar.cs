/*
 * Saves the database connection choice made in this control. The choice can be a cloud tenant, a
 * LAN or local MySQL server, or local SQLite. Guardar_Click checks permission and validates the
 * UI, then takes one of three paths. The cloud path stores the tenant and branch and returns on
 * its own. The MySQL path tests the connection, can create a missing database and can import cloud
 * data. The SQLite path lets the user copy from MySQL, keep the current file or start empty. The
 * last two paths end in AplicarConfiguracion, which copies UI values into Settings.Default, and
 * then EnsureDatabaseSettingsSaved, which turns a failed save into an exception for the outer
 * catch.
 */
using System;
using System.Data.SQLite;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Properties;
namespace sistemaStock.Ventanas;

public partial class ConfigurarBaseDatosControl : System.Windows.Controls.UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
{
    /// <summary>
    /// The handler is async void, so any failure it does not catch itself goes to the outer catch
    /// around the whole body. Validation failures show a message and return early, so nothing
    /// reaches the common save and close steps at the end.
    /// </summary>
    private async void Guardar_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The guard is disposed on every exit path, including the many early returns below. When
        // it reports Skipped, the handler returns before checking permission or reading the UI.
        using (ButtonActionGuard accionUnica = ButtonActionGuard.Enter(sender, "Guardar configuracion de base de datos"))
        {
            if (accionUnica.Skipped)
            {
                return;
            }
            // Permission is checked before any UI value is read or any setting is touched. A
            // denial returns with nothing changed.
            if (!await PermissionGuard.RequireAsync("Ajustes.BaseDeDatos", "cambiar la configuración de la base de datos"))
            {
                return;
            }
            // This path is worked out outside the try but used only in the SQLite branch, where
            // its directory is created before the user picks an option.
            string backupPath = GetLegacySqlitePath(GetLocalSqliteDirectory());
            // IsChecked is a nullable bool, and null counts as not checked. An indeterminate radio
            // button therefore selects the SQLite path.
            bool useMySql = rbMotorMySql.IsChecked ?? false;
            // This is true only when SQLite is selected and the stored engine is something other
            // than SQLite, compared without case. For example, stored "MySql" with the SQLite
            // radio checked gives true, while stored "sqlite" gives false. It also picks the
            // wording of the final message.
            bool switchingToSqlite = !useMySql && (!string.Equals(Settings.Default.DbEngine, "SQLite", System.StringComparison.OrdinalIgnoreCase));
            try
            {
                // 3306 stays the value on the SQLite path, where AplicarConfiguracion stores it as
                // DbPort. On the MySQL path it is replaced by the parsed port.
                int port = 3306;
                string connStr;
                if (useMySql)
                {
                    string alias = txtCloudAlias?.Text?.Trim() ?? "";
                    string apiKey = GetCloudApiKeyFromUiOrStored() ?? string.Empty;
                    // The cloud save path needs cloud mode plus a non-blank alias and activation
                    // key. Cloud mode with either one blank falls to the message below instead.
                    if (IsCloudMode && !string.IsNullOrWhiteSpace(alias) && !string.IsNullOrWhiteSpace(apiKey))
                    {
                        ConfigurarBaseDatosControl.PendingCloudConnection pending;
                        // A pending connection from an earlier test is reused only when its alias
                        // and key match the current fields exactly, with case counting. Any
                        // difference discards it, and stored cloud secrets must then exist.
                        if (_pendingCloudConnection is { } pc && (string.Equals(pc.Alias, alias, System.StringComparison.Ordinal) && string.Equals(pc.ApiKey, apiKey, System.StringComparison.Ordinal)))
                        {
                            pending = pc;
                        }
                        else
                        {
                            pending = null;
                        }
                        if (pending == null)
                        {
                            string dbHost;
                            int dbPort;
                            string dbName;
                            string dbUser;
                            string dbPassword;
                            // The out values are thrown away here. The call only proves that cloud
                            // connection data was already stored by an earlier test.
                            if (!TryGetCloudDbConfig(out dbHost, out dbPort, out dbName, out dbUser, out dbPassword))
                            {
                                CustomMessageBox.ShowInfo("Primero use 'Probar conexión' para validar sus credenciales de nube.", "Validación");
                                AppLog.Advertencia("BaseDatos", "GuardarConfiguracion", "Faltan datos de conexión nube en secretos cifrados.", "FALLA");
                                return;
                            }
                        }
                        // Confirmation is asked only when the app is not already in Nube mode.
                        // Declining returns before the pending connection is persisted or any
                        // cloud setting changes.
                        if (!string.Equals(Settings.Default.AppMode, "Nube", System.StringComparison.OrdinalIgnoreCase) && !await ConfirmarTenantNubeConUsuariosAsync(alias, apiKey))
                        {
                            return;
                        }
                        if (pending != null)
                        {
                            // The pending connection is persisted only after the tenant
                            // confirmation has passed.
                            PersistPendingCloudConnection(pending);
                        }
                        ApplyCloudSettingsFromUI();
                        // The previous branch and catalog mode are captured before SaveCloudBranch
                        // overwrites them, because the comparison below needs the old values.
                        int previousSelectedBranchId = Settings.Default.CloudBranchId;
                        string previousSelectedBranchName = Settings.Default.CloudBranchName;
                        string previousCatalogMode = Settings.Default.CloudCatalogMode;
                        int? targetBranchId = null;
                        string targetBranchName = null;
                        // The target branch is the combo selection first, then the stored branch
                        // when its id is above 0. Otherwise there is no target, no branch is
                        // saved, and the change is handled as one that needs a restart.
                        if (cmbCloudBranchConnected?.SelectedItem is CloudBranchInfo selectedBranch)
                        {
                            targetBranchId = selectedBranch.Id;
                            targetBranchName = selectedBranch.Name;
                        }
                        else if (Settings.Default.CloudBranchId > 0)
                        {
                            targetBranchId = Settings.Default.CloudBranchId;
                            targetBranchName = Settings.Default.CloudBranchName;
                        }
                        if (targetBranchId.HasValue)
                        {
                            SucursalContextHelper.SaveCloudBranch(targetBranchId.Value, targetBranchName, _connectedCloudCatalogMode);
                        }
                        // This is true when a target exists and the branch id, branch name (case
                        // counts) or catalog mode (case ignored) differs from before. For example,
                        // id 3 "Centro" to id 5 gives true. The same branch with only "Full"
                        // versus "full" as catalog mode gives false.
                        bool branchChangedAlreadyLive = targetBranchId.HasValue && ((previousSelectedBranchId != targetBranchId.Value || !string.Equals(previousSelectedBranchName ?? string.Empty, targetBranchName ?? string.Empty, System.StringComparison.Ordinal)) || !string.Equals(previousCatalogMode ?? string.Empty, _connectedCloudCatalogMode ?? string.Empty, System.StringComparison.OrdinalIgnoreCase));
                        Settings.Default.AppMode = "Nube";
                        Settings.Default.DbEngine = "MySql";
                        Settings.Default.DbRole = "Client";
                        // A restart is flagged only when the change was not applied live.
                        Settings.Default.DbRestartPending = !branchChangedAlreadyLive;
                        // The result is ignored here, unlike in EnsureDatabaseSettingsSaved, so a
                        // failed save on this path is not reported.
                        UserSettingsSaveHelper.TrySaveFromCaller(true);
                        if (!branchChangedAlreadyLive)
                        {
                            txtRestartMessage.Visibility = System.Windows.Visibility.Visible;
                            CustomMessageBox.ShowInfo("Configuración de Nube guardada. Reinicie la aplicación para aplicar los cambios.", "Conexión Nube");
                            AppLog.Info("BaseDatos", "GuardarConfiguracion", "Configuracion Nube guardada.", "OK", null, null, null, null, new System.Collections.Generic.Dictionary<string, string>
                            {
                                ["Alias"] = LogSanitizer.MaskAlias(alias)
                            });
                        }
                        else
                        {
                            // The live branch switch runs after the settings above are saved, and
                            // then the user is forced to log in again in the new branch.
                            await AplicarCambioSucursalEnVivoAsync(previousSelectedBranchId, targetBranchId.GetValueOrDefault(), targetBranchName, _connectedCloudCatalogMode);
                            txtRestartMessage.Visibility = System.Windows.Visibility.Collapsed;
                            MainWindow mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow;
                            if (mainWindow == null)
                            {
                                AppLog.Advertencia("BaseDatos", "ReautenticarCambioSucursal", "No se pudo resolver la ventana principal para forzar el relogin tras cambiar de sucursal.", "FALLA");
                                // Settings are already saved at this point. Only the re-login is
                                // skipped.
                                return;
                            }
                            if (!await mainWindow.ReautenticarTrasCambioSucursalAsync())
                            {
                                return;
                            }
                            AppLog.Info("BaseDatos", "GuardarConfiguracion", "Cambio de sucursal cloud aplicado en vivo y sesión iniciada nuevamente en la nueva sucursal.", "OK", null, null, null, null, new System.Collections.Generic.Dictionary<string, string>
                            {
                                ["Alias"] = LogSanitizer.MaskAlias(alias),
                                ["PreviousBranchId"] = previousSelectedBranchId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                ["NewBranchId"] = (targetBranchId ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                ["NewBranchName"] = targetBranchName ?? string.Empty,
                                ["CatalogMode"] = _connectedCloudCatalogMode ?? string.Empty
                            });
                        }
                        // The cloud path ends here. It skips the common restart flag, the save and
                        // the dialog close below, so the window stays open.
                        return;
                    }
                    if (IsCloudMode)
                    {
                        CustomMessageBox.ShowInfo("Ingrese el Alias y la Clave de Activación, luego use 'Probar conexión'.", "Validación");
                        // Only the masked alias and the key's length are logged, never the key
                        // itself.
                        AppLog.Advertencia("BaseDatos", "GuardarConfiguracion", "Faltan credenciales de nube para guardar.", "FALLA", null, null, null, null, new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["Alias"] = LogSanitizer.MaskAlias(alias),
                            ["KeyLen"] = ((!string.IsNullOrWhiteSpace(apiKey)) ? apiKey.Length.ToString() : "0")
                        });
                        return;
                    }
                    // The port must parse as an integer before any connection attempt.
                    if (!int.TryParse(txtPort.Text, out port))
                    {
                        CustomMessageBox.ShowInfo("El puerto debe ser numérico.", "Validación");
                        AppLog.Advertencia("BaseDatos", "GuardarConfiguracion", "Puerto invalido.", "FALLA");
                        return;
                    }
                    // A host is required only in client role. Host role always connects to
                    // 127.0.0.1.
                    if ((rbCliente.IsChecked ?? false) && string.IsNullOrWhiteSpace(cmbHost.Text))
                    {
                        CustomMessageBox.ShowInfo("El host no puede estar vacío.", "Validación");
                        AppLog.Advertencia("BaseDatos", "GuardarConfiguracion", "Host vacio en modo cliente.", "FALLA");
                        return;
                    }
                    if (!IsCloudMode && string.IsNullOrWhiteSpace(txtDb.Text))
                    {
                        CustomMessageBox.ShowInfo("La base de datos no puede estar vacía.", "Validación");
                        AppLog.Advertencia("BaseDatos", "GuardarConfiguracion", "Nombre de base vacio.", "FALLA");
                        return;
                    }
                    if (IsCloudMode && !ValidateCloudMode(((!(rbHost.IsChecked ?? false)) ? cmbHost.Text.Trim() : "127.0.0.1")))
                    {
                        return;
                    }
                    string hostInput = (rbHost.IsChecked ?? false) ? "127.0.0.1" : cmbHost.Text.Trim();
                    // Outside cloud mode the typed host is resolved for LAN use, so hostForConnect
                    // can differ from what the user typed. The messages and logs below show both
                    // values when they differ.
                    string hostForConnect = (IsCloudMode ? hostInput : (await ResolveLanMySqlHostForConnectAsync(hostInput, port)));
                    connStr = BuildMySqlConnectionString(hostForConnect, port);
                    // This is set to 1 only by the unknown-database catch. That moves database
                    // creation to after the connection try, where its own failures get a specific
                    // message.
                    int createDbAttempt = 0;
                    try
                    {
                        MySqlConnection conn = new MySqlConnection(connStr);
                        try
                        {
                            using CancellationTokenSource connectCts = new CancellationTokenSource(System.TimeSpan.FromSeconds(10.0));
                            await conn.OpenAsync(connectCts.Token);
                            if (!(rbHost.IsChecked ?? false) && !string.IsNullOrWhiteSpace(hostForConnect) && !string.Equals(hostForConnect, hostInput, System.StringComparison.OrdinalIgnoreCase))
                            {
                                cmbHost.Text = hostForConnect;
                            }
                        }
                        finally
                        {
                            // The test connection is disposed whether the open succeeds or throws.
                            if (conn != null)
                            {
                                await conn.DisposeAsync();
                            }
                        }
                    }
                    catch (MySqlException ex) when (IsUnknownDatabaseException(ex) && !IsCloudMode)
                    {
                        createDbAttempt = 1;
                    }
                    catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.AccessDenied)
                    {
                        // This takes the machine's first non-loopback IPv4 address, or
                        // "desconocida", so the user knows which client address needs permission
                        // on the server. An exception from the DNS lookup here goes to the outer
                        // catch.
                        string clientIp = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList.FirstOrDefault((System.Net.IPAddress a) => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a))?.ToString() ?? "desconocida";
                        string hostDescription = (string.Equals(hostForConnect, hostInput, System.StringComparison.OrdinalIgnoreCase) ? hostInput : (hostInput + " (" + hostForConnect + ")"));
                        CustomMessageBox.ShowInfo($"Acceso denegado al conectar a {hostDescription}.\nVerifica credenciales y permisos para {clientIp}.", "Conexión en red");
                        AppLog.Advertencia("BaseDatos", "GuardarConfiguracion", "Acceso denegado al conectar.", "FALLA", null, null, null, null, new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["Host"] = LogSanitizer.MaskValue(hostInput, 3, 3),
                            ["HostResolved"] = (string.Equals(hostForConnect, hostInput, System.StringComparison.OrdinalIgnoreCase) ? null : LogSanitizer.MaskValue(hostForConnect, 3, 3)),
                            ["Puerto"] = port.ToString()
                        });
                        return;
                    }
                    catch (MySqlException ex) when (ErrorReportHelper.IsMySqlHostBlockedConnectivityError(ex))
                    {
                        // All pooled connections are dropped before the error is reported, so
                        // later attempts do not reuse connections to a server that has blocked
                        // this machine.
                        MySqlConnection.ClearAllPools();
                        ErrorReportHelper.ShowError(ex, "No se pudo conectar a la base de datos. El sistema intentará recuperarse automáticamente.", "Conexión en red", false);
                        AppLog.Advertencia("BaseDatos", "GuardarConfiguracionHostBlocked", "MySQL bloqueó temporalmente este equipo por demasiados errores de conexión.", "RECUPERANDO", null, null, null, null, new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["Host"] = LogSanitizer.MaskValue(hostInput, 3, 3),
                            ["HostResolved"] = (string.Equals(hostForConnect, hostInput, System.StringComparison.OrdinalIgnoreCase) ? null : LogSanitizer.MaskValue(hostForConnect, 3, 3)),
                            ["Puerto"] = port.ToString(),
                            ["ErrorCode"] = ex.Number.ToString()
                        });
                        return;
                    }
                    catch (System.OperationCanceledException)
                    {
                        CustomMessageBox.ShowInfo("La conexión fue cancelada por tiempo de espera.", "Conexión en red");
                        AppLog.Advertencia("BaseDatos", "GuardarConfiguracion", "Timeout al conectar.", "FALLA", null, null, null, null, new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["Host"] = LogSanitizer.MaskValue(hostInput, 3, 3),
                            ["HostResolved"] = (string.Equals(hostForConnect, hostInput, System.StringComparison.OrdinalIgnoreCase) ? null : LogSanitizer.MaskValue(hostForConnect, 3, 3)),
                            ["Puerto"] = port.ToString()
                        });
                        return;
                    }
                    catch (System.Exception ex)
                    {
                        string hostDescription = (string.Equals(hostForConnect, hostInput, System.StringComparison.OrdinalIgnoreCase) ? hostInput : (hostInput + " (" + hostForConnect + ")"));
                        ErrorReportHelper.ShowError(ex, "Error al conectar a " + hostDescription + ".", "Conexión en red");
                        AppLog.Error("BaseDatos", "GuardarConfiguracion", "Error al conectar.", ex, "FALLA", null, null, null, null, new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["Host"] = LogSanitizer.MaskValue(hostInput, 3, 3),
                            ["HostResolved"] = (string.Equals(hostForConnect, hostInput, System.StringComparison.OrdinalIgnoreCase) ? null : LogSanitizer.MaskValue(hostForConnect, 3, 3)),
                            ["Puerto"] = port.ToString()
                        });
                        return;
                    }
                    switch (createDbAttempt)
                    {
                        case 1:
                            try
                            {
                                // The database is created with the typed name and credentials,
                                // then opened again with the same connection string to confirm it.
                                // A failure in either step is reported as a failed creation, and
                                // nothing is saved.
                                await TryEnsureMySqlDatabaseExistsAsync(hostForConnect, port, txtDb.Text.Trim(), txtUser.Text.Trim(), txtPassword.Password);
                                await using (MySqlConnection conn = new MySqlConnection(connStr))
                                {
                                    using CancellationTokenSource connectCts = new CancellationTokenSource(System.TimeSpan.FromSeconds(10.0));
                                    await conn.OpenAsync(connectCts.Token);
                                }
                                break;
                            }
                            catch (System.Exception ex)
                            {
                                ErrorReportHelper.ShowError(ex, "La base de datos no existe y no se pudo crear automáticamente.", "Conexión en red");
                                AppLog.Error("BaseDatos", "GuardarConfiguracion", "Base inexistente y creación fallida.", ex, "FALLA", null, null, null, null, new System.Collections.Generic.Dictionary<string, string>
                                {
                                    ["Host"] = LogSanitizer.MaskValue(hostInput, 3, 3),
                                    ["HostResolved"] = (string.Equals(hostForConnect, hostInput, System.StringComparison.OrdinalIgnoreCase) ? null : LogSanitizer.MaskValue(hostForConnect, 3, 3)),
                                    ["Puerto"] = port.ToString(),
                                    ["Database"] = LogSanitizer.MaskDbName(txtDb.Text.Trim())
                                });
                                return;
                            }
                    }
                    // The stored engine is read before AplicarConfiguracion overwrites DbEngine.
                    // This detects a move from SQLite to local MySQL.
                    bool motorSQLite = string.Equals(Settings.Default.DbEngine, "SQLite", System.StringComparison.OrdinalIgnoreCase);
                    // Cloud data is offered for import only in local mode, coming from SQLite, and
                    // when stored cloud secrets include a non-blank password.
                    if (!IsCloudMode && motorSQLite && TryGetCloudDbConfig(out string cloudHost, out int cloudPort, out string cloudDb, out string cloudUser, out string cloudPwd) && !string.IsNullOrWhiteSpace(cloudPwd))
                    {
                        int migrateChoice = CustomMessageBox.ShowOptions("Se detectó una base de datos de PRIRATO Nube configurada previamente.\n\n¿Querés copiar los datos de la Nube a este MySQL local?\n\nIMPORTANTE: esto reemplaza los datos existentes en el MySQL destino.", "Migración desde Nube", 190.0, "Copiar desde Nube", "No migrar", "Cancelar");
                        // Options -1 and 2 return without saving. Option 1 ("No migrar") matches
                        // no case and goes on to save. Option 0 copies cloud data into the target
                        // MySQL, replacing what is there.
                        switch (migrateChoice)
                        {
                            case -1:
                            case 2:
                                return;
                            case 0:
                                try
                                {
                                    string cloudConnStr = BuildMySqlConnectionStringFromCloudSecrets(cloudHost, cloudPort, cloudDb, cloudUser, cloudPwd);
                                    panelProgress.Visibility = System.Windows.Visibility.Visible;
                                    progressBar.IsIndeterminate = true;
                                    txtProgress.Clear();
                                    IProgress<string> progressCloudToLocal = CreateMigrationProgressReporter();
                                    await DatabaseMigrator.MigrateMySqlToMySqlAsync(cloudConnStr, connStr, progressCloudToLocal, BuildCloudImportScopeOptions());
                                }
                                catch (System.Exception migrateEx)
                                {
                                    // When the plan-limit handler accepts the exception, it has
                                    // already dealt with the user, so the method only hides
                                    // progress and returns without saving.
                                    if (TryHandlePlanLimitMigration(migrateEx, "BaseDatos", "MigracionNubeALocal"))
                                    {
                                        panelProgress.Visibility = System.Windows.Visibility.Collapsed;
                                        return;
                                    }
                                    ErrorReportHelper.ShowError(migrateEx, "Error durante la migración desde la nube.", "Migración");
                                    panelProgress.Visibility = System.Windows.Visibility.Collapsed;
                                    return;
                                }
                                finally
                                {
                                    panelProgress.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                        }
                    }
                    // This is reached after a successful migration or when migration was declined
                    // or not offered.
                    AplicarConfiguracion(useMySql, port);
                }
                else
                {
                    if (switchingToSqlite)
                    {
                        // The loading overlay is hidden first so the choice dialog is not covered.
                        HideLoading();
                        // GetDirectoryName can return null, for example for a root path. That
                        // becomes empty, and directory creation is then skipped.
                        string backupDir = System.IO.Path.GetDirectoryName(backupPath) ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(backupDir))
                        {
                            Directory.CreateDirectory(backupDir);
                        }
                        int sqliteChoice = CustomMessageBox.ShowOptions("El cambio a SQLite no se sincroniza automáticamente con MySQL.\nSeleccione una de las opciones y reinicie la aplicación para aplicar los cambios.", "Cambio de motor", 180.0, "Copiar desde MySQL", "Mantener SQLite actual", "Crear SQLite desde cero");
                        // Option -1 returns without saving. Options 0, 1 and 2 copy from MySQL,
                        // keep the current SQLite file, or create an empty one. Any other value
                        // goes straight to saving.
                        switch (sqliteChoice)
                        {
                            case -1:
                                return;
                            case 0:
                                AppLog.Info("BaseDatos", "CambiarMotor", "Seleccion copiar desde MySQL.", "OK");
                                try
                                {
                                    // The MySQL source comes from the stored settings, not the UI
                                    // fields, so it is the server currently in use.
                                    string mySqlConn = BuildMySqlConnectionStringFromSettings();
                                    // connStr is reused here to hold a temporary SQLite file path.
                                    // The import writes to that plain file first.
                                    connStr = CreateMigrationTempSqlitePath("mysql-import");
                                    panelProgress.Visibility = System.Windows.Visibility.Visible;
                                    progressBar.IsIndeterminate = true;
                                    txtProgress.Clear();
                                    IProgress<string> progress = CreateMigrationProgressReporter();
                                    try
                                    {
                                        // Scope options are built only in Nube mode. Otherwise
                                        // null is passed to the migrator.
                                        DatabaseMigrator.MigrationScopeOptions scopeOptions = (string.Equals(Settings.Default.AppMode, "Nube", System.StringComparison.OrdinalIgnoreCase) ? BuildCloudImportScopeOptions() : null);
                                        await DatabaseMigrator.MigrateMySqlToSqliteAsync(mySqlConn, connStr, progress, scopeOptions);
                                        if (string.Equals(Settings.Default.AppMode, "Nube", System.StringComparison.OrdinalIgnoreCase))
                                        {
                                            // In Nube mode, cloud images are copied into the
                                            // temporary SQLite file under the stored alias. In
                                            // local mode, the cloud image tenant context is
                                            // cleared instead.
                                            await MaterializeCloudImagesIntoSqliteAsync(connStr, progress, Settings.Default.CloudAlias);
                                        }
                                        else
                                        {
                                            CloudImageTenantContextHelper.Clear();
                                        }
                                        // The imported plain file replaces the secure local SQLite
                                        // database. The finally block deletes the temporary files
                                        // whether the import succeeded or failed.
                                        ReplaceSecureSqliteFromPlainTemp(connStr);
                                    }
                                    finally
                                    {
                                        DeleteSqliteFiles(connStr);
                                    }
                                }
                                catch (System.Exception exMigracion)
                                {
                                    ErrorReportHelper.ShowError(exMigracion, "Error durante la migración.", "Migración");
                                    panelProgress.Visibility = System.Windows.Visibility.Collapsed;
                                    return;
                                }
                                finally
                                {
                                    panelProgress.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 1:
                                {
                                    AppLog.Info("BaseDatos", "CambiarMotor", "Seleccion mantener SQLite actual.", "OK");
                                    try
                                    {
                                        // Keeping the current SQLite still runs schema setup on
                                        // the secure local file, so a missing or old schema is
                                        // ready before restart.
                                        DatabaseHelper dbInit = new DatabaseHelper(EnsureLocalSecureSqlite(), "SQLite", null, null, SqliteDatabaseRole.MainLocal);
                                        await dbInit.EnsureDatabaseSetupAsync(default(System.Threading.CancellationToken));
                                    }
                                    catch (System.Exception exInit)
                                    {
                                        ErrorReportHelper.ShowError(exInit, "No se pudo inicializar la base SQLite.", "Migración");
                                        return;
                                    }
                                    break;
                                }
                            case 2:
                                {
                                    AppLog.Info("BaseDatos", "CambiarMotor", "Seleccion crear SQLite desde cero.", "OK");
                                    try
                                    {
                                        // Local SQLite storage is wiped before a fresh secure
                                        // database is created and set up.
                                        ResetLocalSqliteStorage();
                                        DatabaseHelper dbInit = new DatabaseHelper(EnsureLocalSecureSqlite(), "SQLite", null, null, SqliteDatabaseRole.MainLocal);
                                        await dbInit.EnsureDatabaseSetupAsync(default(System.Threading.CancellationToken));
                                    }
                                    catch (System.Exception exInit)
                                    {
                                        ErrorReportHelper.ShowError(exInit, "No se pudo inicializar la base SQLite.", "Migración");
                                        return;
                                    }
                                    break;
                                }
                        }
                    }
                    // The SQLite path also goes through AplicarConfiguracion, with the default
                    // port 3306.
                    AplicarConfiguracion(useMySql, port);
                }
                // This common completion serves LAN/local MySQL and SQLite. The restart flag is
                // set before the save so that it is persisted in the same write.
                Settings.Default.DbRestartPending = true;
                // A failed save throws here, so the restart message, the success log and the
                // dialog close are skipped, and the outer catch reports the error.
                EnsureDatabaseSettingsSaved();
                txtRestartMessage.Visibility = System.Windows.Visibility.Visible;
                CustomMessageBox.ShowInfo(switchingToSqlite ? "Cambio de motor guardado. Reinicie la aplicación para aplicar los cambios." : "Configuración guardada. Reinicie la aplicación para aplicar los cambios.", "Conexión en red");
                AppLog.Info("BaseDatos", "GuardarConfiguracion", "Configuracion guardada.", "OK", null, null, null, null, new System.Collections.Generic.Dictionary<string, string>
                {
                    ["Motor"] = (useMySql ? "MySql" : "SQLite")
                });
                // The dialog is closed with a true result only when this control is hosted in a
                // ConfigurarBaseDatos window.
                if (System.Windows.Window.GetWindow(this) is sistemaStock.Ventanas.ConfigurarBaseDatos win)
                {
                    DialogWindowHelper.CerrarConResultado(win, true);
                }
            }
            catch (System.Exception ex)
            {
                ErrorReportHelper.ShowError(ex, "Error inesperado al guardar.", "Error");
                AppLog.Error("BaseDatos", "GuardarConfiguracion", "Excepcion no controlada.", ex);
            }
            finally
            {
                // The loading overlay is hidden on every exit, including early returns and errors.
                HideLoading();
            }
        }
    }

    /// <summary>
    /// Copies UI state into Settings.Default without saving it. The caller must follow with
    /// EnsureDatabaseSettingsSaved to persist the values.
    /// </summary>
    private void AplicarConfiguracion(bool useMySql, int port)
    {
        bool isHost = rbHost.IsChecked ?? false;
        ApplyCloudSettingsFromUI();
        // SQLite always means local mode, with both the cloud branch and the local branch focus
        // reset.
        if (!useMySql)
        {
            Settings.Default.AppMode = "Local";
            SucursalContextHelper.ResetCloudBranch();
            SucursalContextHelper.ResetLocalBranchFocus();
        }
        else
        {
            // For MySQL, the app mode follows IsCloudMode. Local MySQL also clears the persisted
            // cloud tenant context and the local branch focus.
            Settings.Default.AppMode = (IsCloudMode ? "Nube" : "Local");
            if (!IsCloudMode)
            {
                ClearPersistedCloudTenantContext(true);
                SucursalContextHelper.ResetLocalBranchFocus();
            }
        }
        Settings.Default.DbRole = (isHost ? "Host" : "Client");
        // Host role stores the loopback address. Client role stores the trimmed host text, which
        // may already have been replaced by its resolved address.
        Settings.Default.DbHost = (isHost ? "127.0.0.1" : cmbHost.Text.Trim());
        Settings.Default.DbPort = port;
        Settings.Default.DbName = txtDb.Text.Trim();
        Settings.Default.DbUser = txtUser.Text.Trim();
        // The password is passed through DbPasswordProtector before being stored, so the typed
        // text is never assigned to settings as is.
        Settings.Default.DbPassword = DbPasswordProtector.Protect(txtPassword.Password);
        Settings.Default.DbEngine = (useMySql ? "MySql" : "SQLite");
        // UI fields are cached only for local or LAN MySQL, not for cloud or SQLite.
        if (useMySql && !IsCloudMode)
        {
            CacheLocalMySqlFieldsFromUi(false);
        }
    }

    /// <summary>
    /// Turns a false result from the settings save into an InvalidOperationException. The caller's
    /// catch then tells the user the changes are not confirmed, instead of the save failing
    /// silently.
    /// </summary>
    private static void EnsureDatabaseSettingsSaved()
    {
        if (!UserSettingsSaveHelper.TrySaveFromCaller(true))
        {
            throw new System.InvalidOperationException("La conexión fue validada, pero no se pudo guardar la configuración. Los cambios no están confirmados. Vuelva a intentar guardar antes de reiniciar.");
        }
    }
}
