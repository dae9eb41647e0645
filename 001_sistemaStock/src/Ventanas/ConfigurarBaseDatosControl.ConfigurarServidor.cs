/*
 * Sets up the local MySQL server as the LAN host for the app, and tests a cloud tenant connection
 * before it is saved. The click handler checks the single-action guard, permission, administrator
 * rights and whether another server already exists on the network. It then runs the core routine,
 * which prompts for the root password, creates the database and application accounts over a root
 * connection, rewrites my.ini, restarts the service and applies a firewall rule. The cloud test
 * fills _pendingCloudConnection only when every check passes, and PersistPendingCloudConnection
 * later writes that value to settings and secrets and clears it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using MySqlConnector;
using sistemaStock.Services;
using sistemaStock.Models;


namespace sistemaStock.Ventanas
{
    public partial class ConfigurarBaseDatosControl : UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
    {
        /// <summary>
        /// Runs the server steps in a fixed order and returns the firewall outcome; every other
        /// failure leaves as an exception for the click handler. Names are validated before the
        /// root prompt, so invalid input fails without asking for credentials, and the service is
        /// made ready before any connection attempt.
        /// </summary>
        private async Task<FirewallRuleResult> ConfigurarServidorCoreAsync()
        {
            // Non-numeric text such as "abc" falls back to 3306; a parsed zero or negative value
            // is kept here, and only the connection builder below replaces it.
            if (!int.TryParse(txtPort.Text, out int port))
                port = 3306;

            string dbName  = txtDb.Text.Trim();
            string appUser = txtUser.Text.Trim();
            string appPwd  = txtPassword.Password;
            // ValidateNames returns the problem instead of throwing it; throwing it here sends it
            // to the handler's MySqlSetupRequiredException branch rather than the generic error
            // branch.
            MySqlSetupRequiredException? nameValidationIssue = MySqlLanGuard.ValidateNames(dbName, appUser);
            if (nameValidationIssue != null)
                throw nameValidationIssue;

            // Doubling backticks lets the name sit inside a backtick-quoted identifier, e.g. ab`c
            // becomes `ab``c`.
            string dbNameSql  = dbName.Replace("`", "``");
            // The user name is embedded in a single-quoted literal, so backslashes and quotes are
            // doubled, e.g. O'Neil becomes O''Neil.
            string appUserSql = appUser.Replace("\\", "\\\\").Replace("'", "''");

            string serviceName = GetMySqlServiceName();
            string? rootPwd = InputDialog.Prompt(
                "Contraseña de root",
                "Ingrese la contraseña de root definida al instalar MySQL:");
            // A null result means the dialog was cancelled; it becomes OperationCanceledException,
            // which the handler logs without an error dialog. An empty password is not null and
            // continues.
            if (rootPwd == null)
                throw new OperationCanceledException("Cancelado por el usuario.");

            await EnsureMySqlServiceReadyAsync(serviceName, port);

            // Root signs in over localhost. AllowPublicKeyRetrieval lets the connector ask the
            // server for its RSA key when password authentication runs without TLS.
            var builder = new MySqlConnectionStringBuilder
            {
                Server    = "localhost",
                Port      = (uint)(port > 0 ? port : 3306),
                UserID    = "root",
                Password  = rootPwd,
                AllowPublicKeyRetrieval = true
            };

            await using (var conn = new MySqlConnection(builder.ConnectionString))
            {
                try
                {
                    // Only error 1045 (access denied) is translated into a root credentials
                    // message; other connection errors propagate unchanged.
                    await conn.OpenAsync();
                }
                catch (MySqlException ex) when (ex.Number == 1045)
                {
                    throw MySqlLocalSetupHelper.CredentialsRejected(
                        root: true,
                        innerException: ex);
                }

                using (var cmdRootCreate = new MySqlCommand(@"CREATE USER IF NOT EXISTS 'root'@'127.0.0.1' IDENTIFIED BY @rpw;", conn))
                {
                    cmdRootCreate.Parameters.AddWithValue("@rpw", rootPwd);
                    await cmdRootCreate.ExecuteNonQueryAsync();
                }
                using (var cmdRootSetPwd = new MySqlCommand(@"ALTER USER 'root'@'127.0.0.1' IDENTIFIED BY @rpw;", conn))
                {
                    cmdRootSetPwd.Parameters.AddWithValue("@rpw", rootPwd);
                    await cmdRootSetPwd.ExecuteNonQueryAsync();
                }
                await new MySqlCommand(@"GRANT ALL PRIVILEGES ON *.* TO 'root'@'127.0.0.1' WITH GRANT OPTION;", conn).ExecuteNonQueryAsync();

                // The database is created with utf8mb4 and utf8mb4_unicode_ci, the same values
                // written as server defaults in my.ini below.
                await new MySqlCommand($"CREATE DATABASE IF NOT EXISTS `{dbNameSql}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;", conn).ExecuteNonQueryAsync();

                // Usuario para acceso LAN (desde otras PCs)
                using (var cmdUserCreate = new MySqlCommand($"CREATE USER IF NOT EXISTS '{appUserSql}'@'%' IDENTIFIED BY @p;", conn))
                {
                    // Same create-then-alter pair as for root, so rerunning the setup with a new
                    // application password updates an account that already exists.
                    cmdUserCreate.Parameters.AddWithValue("@p", appPwd);
                    await cmdUserCreate.ExecuteNonQueryAsync();
                }
                using (var cmdUserSetPwd = new MySqlCommand($"ALTER USER '{appUserSql}'@'%' IDENTIFIED BY @p;", conn))
                {
                    cmdUserSetPwd.Parameters.AddWithValue("@p", appPwd);
                    await cmdUserSetPwd.ExecuteNonQueryAsync();
                }
                // The application account gets privileges only on this one database, unlike root's
                // global grant.
                await new MySqlCommand($"GRANT ALL PRIVILEGES ON `{dbNameSql}`.* TO '{appUserSql}'@'%';", conn).ExecuteNonQueryAsync();

                // Usuario para acceso desde la misma LAN (192.168.%)
                using (var cmdUserCreateLocal = new MySqlCommand($"CREATE USER IF NOT EXISTS '{appUserSql}'@'192.168.%' IDENTIFIED BY @p;", conn))
                {
                    // MySQL matches a client to the most specific host pattern first, so a PC at
                    // 192.168.x.y uses this account rather than '%'; both receive the same
                    // password and grants, so either match works.
                    cmdUserCreateLocal.Parameters.AddWithValue("@p", appPwd);
                    await cmdUserCreateLocal.ExecuteNonQueryAsync();
                }
                using (var cmdUserSetPwdLocal = new MySqlCommand($"ALTER USER '{appUserSql}'@'192.168.%' IDENTIFIED BY @p;", conn))
                {
                    cmdUserSetPwdLocal.Parameters.AddWithValue("@p", appPwd);
                    await cmdUserSetPwdLocal.ExecuteNonQueryAsync();
                }
                await new MySqlCommand($"GRANT ALL PRIVILEGES ON `{dbNameSql}`.* TO '{appUserSql}'@'192.168.%';", conn).ExecuteNonQueryAsync();

                // Reloads the grant tables once all account and grant changes are done, while the
                // root connection is still open.
                await new MySqlCommand("FLUSH PRIVILEGES;", conn).ExecuteNonQueryAsync();
            }

            // my.ini is looked up only after the root connection has closed; if it cannot be
            // found, the InvalidOperationException reaches the handler's generic error branch.
            string? ini = MySqlLocalSetupHelper.FindConfigPath(serviceName);
            if (ini == null)
                throw new InvalidOperationException("No se pudo localizar my.ini de MySQL.");

            // innodb_buffer_pool_size se calcula en base a la RAM de ESTA maquina, recomputado en cada
            // corrida de "Configurar MySQL". innodb_redo_log_capacity no se fija.
            string bp = MySqlIniFile.RecommendedBufferPoolSize();
            var iniReqValues = new Dictionary<string, string>
            {
                ["port"] = port.ToString(),
                ["bind-address"] = "0.0.0.0",
                ["skip-name-resolve"] = "1",
                ["max_connect_errors"] = "10000",
                ["innodb_buffer_pool_size"] = bp,
                ["character-set-server"] = "utf8mb4",
                ["collation-server"] = "utf8mb4_unicode_ci"
            };
            MySqlIniFile.Upsert(ini, iniReqValues);
            AppLog.Info("ConfigurarBD", "ConfigServidorMySqlTuning", "Se aplicó la configuración de rendimiento recomendada para el servidor MySQL local.",
                resultado: "OK",
                extra: new Dictionary<string, string>
                {
                    ["BufferPoolSize"] = bp,
                    ["SkipNameResolve"] = "1"
                });
            // The restart comes after the my.ini edit because MySQL reads its option file only at
            // startup.
            await RestartMySqlServiceAsync(serviceName, port);
            // A firewall failure does not throw; it is logged as a warning and returned, so the
            // settings are still saved and the user is told what is missing.
            var firewallResult = LanFirewallRule.Apply(port, serviceName);
            if (firewallResult.Opened)
                AppLog.Info("ConfigurarBD", "ConfigServidorFirewall", "Regla de firewall del servidor aplicada.",
                    resultado: "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Puerto"] = port.ToString(),
                        ["RedPublica"] = firewallResult.PublicNetwork ? "1" : "0"
                    });
            else
                AppLog.Advertencia("ConfigurarBD", "ConfigServidorFirewall", firewallResult.Message, resultado: "FALLA");
            return firewallResult;
        }

        /// <summary>
        /// Being an async void event handler, it must catch every failure itself, which the catch
        /// blocks below do.
        /// </summary>
        private async void ConfigurarServidor_Click(object sender, RoutedEventArgs e)
        {
            // Disposed when the method ends; a Skipped guard means this action is not run for this
            // click and the handler returns at once.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Configurar servidor MySQL");
            if (accionUnica.Skipped)
                return;

            if (!await PermissionGuard.RequireAsync(
                    "Ajustes.BaseDeDatos",
                    "configurar el servidor MySQL",
                    null))
            {
                return;
            }

            // Administrator rights are checked before any prompt or network check, so a
            // non-elevated run stops without side effects.
            if (!IsAdministrator())
            {
                CustomMessageBox.ShowInfo("Ejecutá la app como Administrador para configurar el servidor.", "Permisos");
                AppLog.Advertencia("ConfigurarBD", "ConfigServidor", "Intento de configurar sin admin.");
                return;
            }

            // The port is parsed again with the same 3306 fallback so the other-server check uses
            // the port the core routine will use.
            if (!int.TryParse(txtPort.Text, out int cfgPort))
                cfgPort = 3306;
            if (!await ConfirmNoOtherServerAsync(cfgPort))
            {
                AppLog.Info("ConfigurarBD", "ConfigServidor",
                    "Configuración cancelada: ya hay otro servidor en la red.",
                    resultado: "CANCELADO",
                    extra: null);
                return;
            }

            AppLog.Info("ConfigurarBD", "ConfigServidor", "Iniciando configuracion automatica del servidor local.");
            // The panel shown here is collapsed in the finally block on every exit from the try,
            // including the early returns in the catch blocks.
            panelProgress.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;
            txtProgress.Clear();

            try
            {
                txtProgress.AppendText("Localizando servicio y my.ini...\n");
                var fwResult = await ConfigurarServidorCoreAsync();
                txtProgress.AppendText("Listo. DB y usuario creados, my.ini ajustado y servicio reiniciado.\n");
                txtProgress.AppendText(fwResult.Message + "\n");

                Settings.Default.DbEngine = "MySql";
                Settings.Default.DbRole = "Host";
                Settings.Default.DbHost = "127.0.0.1";
                Settings.Default.DbPort = int.TryParse(txtPort.Text, out int p) ? p : 3306;
                Settings.Default.DbName = txtDb.Text.Trim();
                Settings.Default.DbUser = txtUser.Text.Trim();
                // The password is stored through DbPasswordProtector.Protect rather than as the
                // plain text typed in the box.
                Settings.Default.DbPassword = DbPasswordProtector.Protect(txtPassword.Password);
                UserSettingsSaveHelper.TrySaveFromCaller(true);

                AppLog.Info("ConfigurarBD", "ConfigServidor", "Servidor configurado exitosamente.", "OK");
                // Success is reported only when the rule was opened and the network is not public;
                // for example, Opened true with PublicNetwork true still shows "Falta abrir el
                // firewall".
                CustomMessageBox.ShowInfo(
                    fwResult.Opened && !fwResult.PublicNetwork
                        ? $"Servidor configurado correctamente.\nAhora los clientes pueden conectarse usando la IP de esta PC.\n\n{fwResult.Message}"
                        : $"Servidor configurado, pero las otras PC todavía no se pueden conectar.\n\n{fwResult.Message}",
                    fwResult.Opened && !fwResult.PublicNetwork ? "Éxito" : "Falta abrir el firewall");
            }
            catch (MySqlSetupRequiredException ex)
            {
                // A setup precondition is shown as information and logged with its Reason, not
                // reported as an error.
                txtProgress.AppendText($"[CONFIGURACIÓN PENDIENTE] {ex.Message}\n");
                CustomMessageBox.ShowInfo(ex.Message, "Configuración MySQL requerida");
                AppLog.Advertencia(
                    "ConfigurarBD",
                    "ConfigServidor",
                    "La configuración MySQL requiere completar un paso previo.",
                    resultado: "CONFIGURACION_PENDIENTE",
                    extra: new Dictionary<string, string>
                    {
                        ["Motivo"] = ex.Reason
                    });
                return;
            }
            catch (OperationCanceledException)
            {
                // Covers the cancelled root prompt; it is only logged, with no dialog.
                AppLog.Info("ConfigurarBD", "ConfigServidor",
                    "Configuración de MySQL cancelada por el usuario.",
                    resultado: "CANCELADO",
                    extra: null);
                return;
            }
            catch (Exception ex)
            {
                // Every other failure is written to the progress box, shown through the error
                // report helper and logged with the exception.
                txtProgress.AppendText($"[ERROR] {ex.Message}\n");
                ErrorReportHelper.ShowError(ex, "No se pudo configurar el servidor.", "Configuración de servidor");
                AppLog.Error("ConfigurarBD", "ConfigServidor", "Fallo la configuracion del servidor.", ex);
            }
            finally
            {
                panelProgress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Writes a connection that TestCloudConnectionAsync has already verified: credentials and
        /// endpoint go to CloudSecretsConfig, alias and branch to Settings.Default. It then saves
        /// and clears the pending value, so the same test result cannot be saved twice.
        /// </summary>
        private void PersistPendingCloudConnection(PendingCloudConnection pending)
        {
            var config = pending.Config;

            // The CA certificate is stored under the alias before any other value.
            PersistCloudCaPem(pending.Alias, config.SslCaPem, "GuardarNube");

            CloudSecretsConfig.SetDbHost(config.Host);
            CloudSecretsConfig.SetDbPort(config.Port);
            CloudSecretsConfig.SetDbName(config.Database);
            CloudSecretsConfig.SetDbUser(config.User);
            CloudSecretsConfig.SetDbPassword(config.Password);
            Settings.Default.CloudAlias = pending.Alias;
            CloudSecretsConfig.SetSignApiKey(pending.ApiKey);
            // A null flag from the API keeps the value already stored, which defaults to true; a
            // null history length becomes 90 days.
            CloudSecretsConfig.SetOfflineCriticalEnabled(
                config.OfflineCriticalEnabled ?? CloudSecretsConfig.GetOfflineCriticalEnabled(true));
            CloudSecretsConfig.SetOfflineHistoryDays(config.OfflineHistoryDays ?? 90);
            CloudSecretsConfig.SetOfflineWriterPolicy(config.OfflineWriterPolicy);
            // A local endpoint always forces SSL off; otherwise an empty mode from the API leaves
            // the existing DbSslMode unchanged.
            if (pending.IsLocalEndpoint)
            {
                // El endpoint local de desarrollo no tiene por que tener TLS.
                Settings.Default.DbSslMode = "None";
            }
            else if (!string.IsNullOrEmpty(config.SslMode))
            {
                Settings.Default.DbSslMode = config.SslMode;
            }

            string? returnedSignEndpoint = config.SignEndpoint;
            // The comparison trims both values and ignores case, so endpoints that differ only in
            // case or surrounding spaces count as the same and nothing is logged.
            if (!string.IsNullOrWhiteSpace(returnedSignEndpoint) &&
                !string.Equals(
                    returnedSignEndpoint.Trim(),
                    pending.SignEndpoint.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Info(
                    "ConfigurarBD",
                    "GuardarNube",
                    "La API devolvió un signEndpoint distinto al elegido por el usuario; se preserva el endpoint local/UI.",
                    extra: new Dictionary<string, string>
                    {
                        ["SelectedEndpoint"] = LogSanitizer.SanitizeUrl(pending.SignEndpoint),
                        ["ApiEndpoint"] = LogSanitizer.SanitizeUrl(returnedSignEndpoint)
                    });
            }

            // The user's chosen endpoint is always the one stored; the one returned by the API is
            // only logged.
            CloudSecretsConfig.SetSignEndpoint(pending.SignEndpoint);
            // The settings copy is cleared so the endpoint is kept only in the secrets store.
            Settings.Default.CloudSignEndpoint = string.Empty;

            // The branch is written to both Settings.Default and the secrets preference so the two
            // stay in step.
            Settings.Default.CloudBranchId = pending.Branch.BranchId;
            Settings.Default.CloudBranchName = pending.Branch.BranchName;
            Settings.Default.CloudCatalogMode = pending.Branch.CatalogMode;
            CloudSecretsConfig.SetCloudBranchPreference(
                pending.Branch.BranchId,
                pending.Branch.BranchName,
                pending.Branch.CatalogMode);

            UserSettingsSaveHelper.TrySaveFromCaller(true);
            _pendingCloudConnection = null;
        }

        /// <summary>
        /// Verifies the alias and key against the cloud API, then opens the tenant's real MySQL
        /// database before offering to save. The early returns before the try call HideLoading
        /// themselves; from the try onward, the finally block does it.
        /// </summary>
        private async Task TestCloudConnectionAsync()
        {
            ShowLoading("Verificando credenciales...");
            string alias = txtCloudAlias.Text.Trim();
            string apiKey = GetCloudApiKeyFromUiOrStored();
            // The log records only the masked alias, the key length and its source, never the key
            // itself.
            AppLog.Info("ConfigurarBD", "TestCloudConn", "Iniciando prueba de conexion Cloud.",
                extra: new Dictionary<string, string>
                {
                    ["Alias"] = LogSanitizer.MaskAlias(alias),
                    ["KeyLen"] = string.IsNullOrWhiteSpace(apiKey) ? "0" : apiKey.Length.ToString(),
                    ["KeySource"] = GetCloudApiKeySourceLabel()
                });

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(apiKey))
            {
                AppLog.Advertencia("ConfigurarBD", "TestCloudConn", "Faltan Alias o ApiKey.", resultado: "FALLA");
                HideLoading();
                CustomMessageBox.ShowInfo("Por favor, ingrese el Alias y la Clave de Activación.", "Faltan datos");
                return;
            }

            if (!CloudConnectionMessages.IsValidAlias(alias))
            {
                AppLog.Advertencia("ConfigurarBD", "TestCloudConn", "Alias con formato inválido.", resultado: "FALLA");
                HideLoading();
                CustomMessageBox.ShowInfo(
                    "El alias solo puede tener letras, números y guiones, sin espacios. Revisalo en el mensaje que te enviamos al contratar PRIRATO Nube.",
                    "Alias inválido");
                return;
            }

            // Clearing the pending value before any network call means a failed test leaves
            // nothing for Guardar to save.
            _pendingCloudConnection = null;

            try
            {
                string signEndpoint = GetCloudSignEndpointFromUiOrSettings();
                bool isLocalEndpoint = CloudApiEndpointHelper.IsLocalEndpoint(signEndpoint);
                Uri cloudBase = GetCloudBaseUriFromEndpoint(signEndpoint, out bool usedFallback);
                if (usedFallback)
                    AppLog.Info("ConfigurarBD", "TestCloudConn", $"Usando endpoint fallback (settings vacio o invalido): {cloudBase}");
                // The tenant configuration URL is built relative to the resolved base, which may
                // be a fallback when the setting is empty or invalid.
                Uri endpoint = new Uri(cloudBase, CloudConnectionMessages.TenantConfigPath(alias));
                AppLog.Info("ConfigurarBD", "TestCloudConn", $"Enviando GET a {LogSanitizer.RedactTenantInUrl(endpoint.ToString(), alias)}");

                // Uses a 15-second default timeout passed through GetCloudHttpTimeout; a result
                // that is not OK shows its own title and message and stops.
                CloudAccountResult fetch = await CloudSetupService.FetchTenantConfigAsync(
                    endpoint,
                    apiKey,
                    CloudApiEndpointHelper.GetCloudHttpTimeout(TimeSpan.FromSeconds(15)),
                    null,
                    CancellationToken.None);
                if (!fetch.IsOk)
                {
                    AppLog.Advertencia(
                        "ConfigurarBD",
                        "TestCloudConn",
                        $"La consulta de la cuenta Nube falló: {fetch.Status}.",
                        resultado: "FALLA");
                    CustomMessageBox.ShowInfo(fetch.Message, fetch.Title);
                    return;
                }

                var config = fetch.Config;
                string resolvedDbHost = config.Host;

                // En LAN local se permite forzar MySQL sin TLS para desarrollo.
                string effectiveSslMode;
                // Example: with a remote endpoint, a blank SslMode from the API and a null stored
                // setting, the mode becomes "Required".
                if (isLocalEndpoint)
                    effectiveSslMode = "None";
                else if (string.IsNullOrWhiteSpace(config.SslMode))
                    effectiveSslMode = Settings.Default.DbSslMode ?? "Required";
                else
                    effectiveSslMode = config.SslMode;

                // The server certificate is trusted without validation only for testing endpoints,
                // never for local ones, which use no TLS at all.
                bool trustServerCert = !isLocalEndpoint && CloudApiEndpointHelper.IsTestingEndpoint(signEndpoint);

                string cloudConnStr = BuildMySqlConnectionStringFromCloudConfig(
                    resolvedDbHost, config.Port, config.Database, config.User, config.Password,
                    effectiveSslMode, trustServerCert);

                // A non-null result means the database could not be opened within 8 seconds, even
                // though the API answered.
                var failure = await TryOpenMySqlWithErrorAsync(cloudConnStr, TimeSpan.FromSeconds(8), "ProbarConexionNube");
                if (failure != null)
                {
                    AppLog.Advertencia(
                        "ConfigurarBD",
                        "TestCloudConn",
                        "La API respondió, pero no se pudo abrir la conexión MySQL real del tenant.",
                        "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Host"] = LogSanitizer.MaskValue(config.Host),
                            ["Port"] = config.Port.ToString(),
                            ["Database"] = LogSanitizer.MaskDbName(config.Database),
                            ["SslMode"] = effectiveSslMode,
                            ["Error"] = failure.Detail
                        });
                    // When TLS 1.2 is off in Windows, the user can enable it (option 0). Either
                    // way the method returns without a pending connection, so the test must be run
                    // again.
                    if (failure.TlsKind == TlsFailureKind.Tls12Disabled)
                    {
                        int tlsChoice = CustomMessageBox.ShowOptions(
                            $"{failure.Advice}\n\nWindows trae apagada una forma segura de conectarse que PRIRATO Nube necesita para proteger tus datos. Este botón solo la enciende: no instala nada ni toca tus archivos. Windows te va a pedir permiso, y después hay que reiniciar la PC.\n\nDetalle: {failure.Detail}",
                            "Error de conexión",
                            "Activar TLS 1.2",
                            "Ahora no");
                        if (tlsChoice == 0)
                        {
                            var tlsResult = await Tls12Client.EnableAsync();
                            CustomMessageBox.ShowInfo(Tls12Client.ResultMessage(tlsResult), "Activar TLS 1.2");
                        }
                        return;
                    }

                    CustomMessageBox.ShowInfo(
                        failure.Advice != null
                            ? failure.Advice + "\n\nDetalle: " + failure.Detail
                            : "La API respondió correctamente, pero no se pudo abrir la base MySQL del tenant.\n\n" + failure.Detail,
                        "Error de conexión");
                    return;
                }

                // The user count is stored together with the alias and key it was read for, tying
                // the number to those exact inputs.
                _cloudTenantUserCount = await TryCountUsuariosAsync(TimeSpan.FromSeconds(8), cloudConnStr);
                _cloudTenantUserCountAlias = alias;
                _cloudTenantUserCountKey = apiKey;

                AppLog.Info("ConfigurarBD", "TestCloudConn", "Conexion Nube verificada, config obtenida.", "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Host"] = LogSanitizer.MaskValue(config.Host),
                        ["DB"] = LogSanitizer.MaskDbName(config.Database)
                    });

                await UpdateDetectedPlanAsync(config);
                App.ApplyCloudVersionPolicy(config.MinDesktopVersion, config.RecommendedDesktopVersion, "Cloud");

                CloudBranchSelectionResult branchSelection;
                try
                {
                    // Invalid branch data is shown as an information message; a cancelled
                    // selection also returns without a pending connection.
                    branchSelection = ResolveCloudBranchSelection(config, alias);
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia(
                        "ConfigurarBD",
                        "TestCloudConn",
                        "Selección de sucursal inválida: " + ex.Message,
                        "FALLA");
                    CustomMessageBox.ShowInfo(ex.Message, "Sucursal inválida");
                    return;
                }
                if (branchSelection.WasCancelled)
                {
                    AppLog.Advertencia(
                        "ConfigurarBD",
                        "TestCloudConn",
                        "Selección de sucursal cancelada.",
                        resultado: "CANCELADO");
                    return;
                }

                // The pending connection is created only after the API, the database and the
                // branch checks have all passed; it is what PersistPendingCloudConnection
                // consumes.
                _pendingCloudConnection = new PendingCloudConnection(
                    alias,
                    apiKey,
                    config,
                    signEndpoint,
                    isLocalEndpoint,
                    branchSelection);

                // The verified key is copied into the S3 key field only when that control exists
                // and holds a different value.
                if (txtS3ApiKey != null &&
                    !string.Equals(txtS3ApiKey.Password, apiKey, StringComparison.Ordinal))
                {
                    txtS3ApiKey.Password = apiKey;
                }

                SyncCloudBranchSelectionToPanel(config, branchSelection, "TestCloudConn");
                CustomMessageBox.ShowInfo(
                    $"¡Conexión Exitosa!\n\nSe ha verificado correctamente el acceso a:\nAlias: {alias}\n\n" +
                    "Presione 'Guardar' para aplicar la configuración.",
                    "Éxito");
            }
            catch (Exception ex)
            {
                AppLog.Error("ConfigurarBD", "TestCloudConn", "Excepcion durante prueba de conexion nube.", ex);
                // Any unexpected exception is turned into a title and detail for the user, after
                // the full exception is logged.
                var (title, detail) = CloudConnectionMessages.DescribeFailure(ex);
                CustomMessageBox.ShowInfo(detail, title);
            }
            finally
            {
                HideLoading();
            }
        }
    }
}
