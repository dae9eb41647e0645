/*
 * Handles the database settings actions for this control: testing a MySQL connection, migrating
 * the local SQLite data into a MySQL server on this PC, and checking a cloud tenant before its
 * settings are saved. The connection test opens MySQL with a 10-second limit. If the database is
 * unknown outside cloud mode, it tries to create the database and connects again. Success in
 * either test or migration marks `DbRestartPending` and saves settings, so the change applies only
 * after a restart. Migration runs in order: a preflight open, a snapshot of SQLite, the
 * `MySqlLanGuard` check, then the copy. Settings are written only when the guard returns
 * `Allowed`. The `_isMigratingMySql` flag blocks a second migration while one is running, and
 * progress lines reach the text box and any wizard that is listening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using Mysql = MySqlConnector;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using MessageBox = System.Windows.MessageBox;

namespace sistemaStock.Ventanas
{
    public partial class ConfigurarBaseDatosControl : System.Windows.Controls.UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
    {
        /// <summary>
        /// Shows or hides the detected and connected plan panels together, based only on whether
        /// the plan name is non-blank. Each control is checked for null, so any control that isn't
        /// set is skipped. Limit texts are written even when the panels end up collapsed.
        /// </summary>
        private void UpdatePlanUi()
        {
            bool hasPlan = !string.IsNullOrWhiteSpace(_detectedPlanName);
            if (panelCloudPlanDetected is not null)
                panelCloudPlanDetected.Visibility = hasPlan ? Visibility.Visible : Visibility.Collapsed;
            if (panelCloudPlanConnected is not null)
                panelCloudPlanConnected.Visibility = hasPlan ? Visibility.Visible : Visibility.Collapsed;

            if (txtPlanDetectedName is not null) txtPlanDetectedName.Text = _detectedPlanName ?? string.Empty;
            if (txtPlanDetectedLimits is not null) txtPlanDetectedLimits.Text = _detectedPlanLimitsText ?? string.Empty;
            if (txtPlanConnectedName is not null) txtPlanConnectedName.Text = _detectedPlanName ?? string.Empty;
            if (txtPlanConnectedLimits is not null) txtPlanConnectedLimits.Text = _detectedPlanLimitsText ?? string.Empty;
        }

        private async void ProbarConexion_Click(object sender, RoutedEventArgs e)
        {
            // Only cloud mode with a non-blank alias takes the cloud test path. Cloud mode without
            // an alias falls through to the MySQL path below, where `ValidateCloudMode` checks the
            // host.
            if (IsCloudMode && !string.IsNullOrWhiteSpace(txtCloudAlias?.Text))
            {
                await TestCloudConnectionAsync();
                return;
            }

            // The port is checked before the loading overlay is shown, so this early return has
            // nothing to hide.
            if (!int.TryParse(txtPort.Text, out int port))
            {
                CustomMessageBox.ShowInfo("El puerto debe ser numérico.", "Validación");
                AppLog.Advertencia("BaseDatos", "ProbarConexion", "Puerto invalido.", "FALLA");
                return;
            }

            ShowLoading("Probando conexión...");

            // When `rbHost` is checked this PC is the server, so loopback is used. Otherwise the
            // typed host may be resolved to a different string. The resolved value is used to
            // connect; the typed value is kept for messages and logs.
            var hostInput = rbHost.IsChecked == true ? "127.0.0.1" : cmbHost.Text.Trim();
            var hostForConnect = IsCloudMode
                ? hostInput
                : await ResolveLanMySqlHostForConnectAsync(hostInput, port);

            // This return is outside the try, so the finally does not run here and the overlay has
            // to be hidden by hand.
            if (IsCloudMode && !ValidateCloudMode(hostInput))
            {
                HideLoading();
                return;
            }

            // `HostResolved` is null when resolution left the host unchanged (compared ignoring
            // case), so it is logged only when the address changed. Every branch below builds the
            // same masked dictionary.
            AppLog.Info("BaseDatos", "ProbarConexion", "Iniciando prueba de conexion.", "OK", null, null, null, null,
                new Dictionary<string, string?>
                {
                    ["Host"] = LogSanitizer.MaskValue(hostInput, 3, 3),
                    ["HostResolved"] = string.Equals(hostForConnect, hostInput, StringComparison.OrdinalIgnoreCase)
                        ? null
                        : LogSanitizer.MaskValue(hostForConnect, 3, 3),
                    ["Puerto"] = port.ToString()
                });

            // Built once and reused for the reconnect after the database is created.
            var connStr = BuildMySqlConnectionString(hostForConnect, port);

            try
            {
                await using var conn = new Mysql.MySqlConnection(connStr);
                // The token covers only `OpenAsync`. When it expires, the result is the
                // `OperationCanceledException` handled further down.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await conn.OpenAsync(cts.Token);

                // In LAN mode, a resolved host that differs from the typed one is written back
                // into the combo box before `AplicarConfiguracion`, so the field shows the address
                // that actually connected.
                if (rbHost.IsChecked != true && !string.IsNullOrWhiteSpace(hostForConnect)
                    && !string.Equals(hostForConnect, hostInput, StringComparison.OrdinalIgnoreCase))
                {
                    cmbHost.Text = hostForConnect;
                }

                AplicarConfiguracion(true, port);
                // The new settings are saved but not used now; the flag and the message ask for a
                // restart.
                Settings.Default.DbRestartPending = true;
                EnsureDatabaseSettingsSaved();
                txtRestartMessage.Visibility = Visibility.Visible;
                CustomMessageBox.ShowInfo("Conexión exitosa. Recuerde reiniciar la aplicación para aplicar los cambios.", "Éxito");
                AppLog.Info("BaseDatos", "ProbarConexion", "Conexion exitosa.", "OK", null, null, null, null,
                    new Dictionary<string, string?>
                    {
                        ["Host"] = LogSanitizer.MaskValue(hostInput, 3, 3),
                        ["HostResolved"] = string.Equals(hostForConnect, hostInput, StringComparison.OrdinalIgnoreCase)
                            ? null
                            : LogSanitizer.MaskValue(hostForConnect, 3, 3),
                        ["Puerto"] = port.ToString()
                    });
            }
            catch (Mysql.MySqlException ex) when (IsUnknownDatabaseException(ex) && !IsCloudMode)
            {
                // Reached only outside cloud mode, when the server reports an unknown database.
                // The database is created with the entered credentials, then reopened with the
                // same `connStr` and a new 10-second limit. A failure during creation or the
                // reopen lands in the inner catch; the sibling catches below never see it, and the
                // finally still hides the overlay.
                try
                {
                    await TryEnsureMySqlDatabaseExistsAsync(hostForConnect, port, txtDb.Text.Trim(), txtUser.Text.Trim(), txtPassword.Password);
                    await using var conn = new Mysql.MySqlConnection(connStr);
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await conn.OpenAsync(cts.Token);

                    if (rbHost.IsChecked != true && !string.IsNullOrWhiteSpace(hostForConnect)
                        && !string.Equals(hostForConnect, hostInput, StringComparison.OrdinalIgnoreCase))
                    {
                        cmbHost.Text = hostForConnect;
                    }

                    AplicarConfiguracion(true, port);
                    Settings.Default.DbRestartPending = true;
                    EnsureDatabaseSettingsSaved();
                    txtRestartMessage.Visibility = Visibility.Visible;
                    CustomMessageBox.ShowInfo("La base de datos no existía y se creó automáticamente. Reinicie la aplicación para aplicar los cambios.", "Base creada");
                }
                catch (Exception createEx)
                {
                    ErrorReportHelper.ShowError(createEx, "La base de datos no existe y no se pudo crear automáticamente.", "Conexión en red");
                    AppLog.Error("BaseDatos", "ProbarConexion", "Base inexistente y creación fallida.", createEx, "FALLA", null, null, null, null,
                        new Dictionary<string, string?>
                        {
                            ["Host"] = LogSanitizer.MaskValue(hostInput, 3, 3),
                            ["HostResolved"] = string.Equals(hostForConnect, hostInput, StringComparison.OrdinalIgnoreCase)
                                ? null
                                : LogSanitizer.MaskValue(hostForConnect, 3, 3),
                            ["Puerto"] = port.ToString(),
                            ["Database"] = LogSanitizer.MaskDbName(txtDb.Text.Trim())
                        });
                }
            }
            catch (Mysql.MySqlException ex) when (ex.ErrorCode == Mysql.MySqlErrorCode.AccessDenied)
            {
                // Finds this PC's first non-loopback IPv4 address so the message can name the
                // client address that needs grants on the server. Falls back to "desconocida" when
                // there is none.
                var localIp = Dns.GetHostEntry(Dns.GetHostName())
                    .AddressList
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString() ?? "desconocida";
                var hostTarget = string.Equals(hostForConnect, hostInput, StringComparison.OrdinalIgnoreCase)
                    ? hostInput
                    : $"{hostInput} ({hostForConnect})";
                CustomMessageBox.ShowInfo($"Acceso denegado al conectar a {hostTarget}.\nVerifica credenciales y permisos para {localIp}.", "Conexión en red");
                AppLog.Advertencia("BaseDatos", "ProbarConexion", "Acceso denegado.", "FALLA", null, null, null, null,
                    new Dictionary<string, string?>
                    {
                        ["Host"] = LogSanitizer.MaskValue(hostInput, 3, 3),
                        ["HostResolved"] = string.Equals(hostForConnect, hostInput, StringComparison.OrdinalIgnoreCase)
                            ? null
                            : LogSanitizer.MaskValue(hostForConnect, 3, 3),
                        ["Puerto"] = port.ToString()
                    });
            }
            catch (OperationCanceledException)
            {
                // Comes from the 10-second token on either open; `TaskCanceledException` also
                // lands here because it derives from this type.
                CustomMessageBox.ShowInfo("La conexión fue cancelada por tiempo de espera.", "Conexión en red");
                AppLog.Advertencia("BaseDatos", "ProbarConexion", "Timeout en prueba de conexion.", "FALLA", null, null, null, null,
                    new Dictionary<string, string?>
                    {
                        ["Host"] = LogSanitizer.MaskValue(hostInput, 3, 3),
                        ["HostResolved"] = string.Equals(hostForConnect, hostInput, StringComparison.OrdinalIgnoreCase)
                            ? null
                            : LogSanitizer.MaskValue(hostForConnect, 3, 3),
                        ["Puerto"] = port.ToString()
                    });
            }
            catch (Exception ex)
            {
                // Catch-all for any other failure; the raw exception message is shown to the user.
                var hostTarget = string.Equals(hostForConnect, hostInput, StringComparison.OrdinalIgnoreCase)
                    ? hostInput
                    : $"{hostInput} ({hostForConnect})";
                CustomMessageBox.ShowInfo($"Error al conectar a {hostTarget}: {ex.Message}", "Error");
                AppLog.Error("BaseDatos", "ProbarConexion", "Error en prueba de conexion.", ex, "FALLA", null, null, null, null,
                    new Dictionary<string, string?>
                    {
                        ["Host"] = LogSanitizer.MaskValue(hostInput, 3, 3),
                        ["HostResolved"] = string.Equals(hostForConnect, hostInput, StringComparison.OrdinalIgnoreCase)
                            ? null
                            : LogSanitizer.MaskValue(hostForConnect, 3, 3),
                        ["Puerto"] = port.ToString()
                    });
            }
            finally
            {
                // Runs for every path that entered the try, including a failed database creation.
                HideLoading();
            }
        }

        private async void Migrar_Click(object sender, RoutedEventArgs e)
        {
            // The permission check comes before the in-progress check and the confirmation, so an
            // unauthorized click changes no state.
            if (!await PermissionGuard.RequireAsync("Ajustes.BaseDeDatos", "migrar la base de datos a MySQL"))
                return;
            // The flag is set only after the user confirms and is cleared in the finally. A
            // declined confirmation therefore never leaves it set.
            if (_isMigratingMySql)
            {
                AppLog.Advertencia("ConfigurarBD", "MigrarMySql", "Se ignoró una segunda ejecución de migración a MySQL porque ya había una en curso.", "IGNORADO");
                return;
            }

            var confirm = CustomMessageBox.Show("Se migrará la base de datos local a MySQL para utilizar esta PC como host. ¿Desea continuar?", "Migrar a MySQL", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
                return;

            _isMigratingMySql = true;
            try
            {
                AppLog.Info("BaseDatos", "MigrarMySql", "Inicio de migracion a MySQL.", "OK");

                // A non-numeric port falls back to 3306; the builder also maps any non-positive
                // port to 3306.
                if (!int.TryParse(txtPort.Text, out int port)) port = 3306;

                // Always targets loopback because migration makes this PC the host. SSL is off and
                // public key retrieval is allowed for this local connection.
                var builder = new Mysql.MySqlConnectionStringBuilder
                {
                    Server = "127.0.0.1",
                    Port = (uint)(port > 0 ? port : 3306),
                    Database = txtDb.Text.Trim(),
                    UserID = txtUser.Text.Trim(),
                    Password = txtPassword.Password,
                    AllowPublicKeyRetrieval = true,
                    SslMode = Mysql.MySqlSslMode.None
                };

                var mysql = builder.ConnectionString;
                // The preflight checks the database and credentials before any snapshot is made or
                // any progress UI appears. MySQL error 1049 means unknown database; 1044 and 1045
                // mean access denied.
                try
                {
                    await using var preflight = new Mysql.MySqlConnection(mysql);
                    await preflight.OpenAsync();
                }
                catch (Mysql.MySqlException ex) when (ex.Number == 1049)
                {
                    CustomMessageBox.ShowInfo(
                        "No se encontró la base de datos «" + txtDb.Text.Trim() + "» en el servidor MySQL local.\n\n" +
                        "Eso ocurre cuando todavía no se configuró el servidor. Hacé clic en el botón «Configurar servidor» " +
                        "para crear la base, el usuario y los permisos, y luego volvé a presionar «Migrar a MySQL».",
                        "Base no configurada");
                    AppLog.Advertencia("BaseDatos", "MigrarMySql", "Base MySQL inexistente; se requiere Configurar servidor.", "FALLA",
                        extra: new Dictionary<string, string?> { ["Database"] = txtDb.Text.Trim() });
                    return;
                }
                catch (Mysql.MySqlException ex) when (ex.Number == 1044 || ex.Number == 1045)
                {
                    // Whatever `CredentialsRejected` builds is thrown to the outer catches. Its
                    // type decides whether the setup handler or the generic handler reports it.
                    throw MySqlLocalSetupHelper.CredentialsRejected(root: false, ex);
                }

                // `beforeMigrate` runs only after the guard allows the copy, so the progress panel
                // appears only when data will actually be copied.
                CloudMigrationVerdict? verdict = await MigrateLocalSqliteToServerCoreAsync(
                    mysql,
                    beforeMigrate: () =>
                    {
                        panelProgress.Visibility = Visibility.Visible;
                        progressBar.IsIndeterminate = true;
                        txtProgress.Clear();
                        txtProgress.AppendText("Iniciando migración..." + Environment.NewLine);
                    });

                // A null verdict means no local SQLite file was found to migrate.
                if (verdict is null)
                {
                    CustomMessageBox.ShowInfo("No se encontró la base local para migrar.", "Migración");
                    AppLog.Advertencia("BaseDatos", "MigrarMySql", "Base SQLite no encontrada.", "FALLA");
                    return;
                }

                // Any verdict other than `Allowed` is turned into a title and message by
                // `MySqlLanGuard.Describe`. Nothing is written to settings in that case.
                if (verdict != CloudMigrationVerdict.Allowed)
                {
                    var (title, message) = MySqlLanGuard.Describe(verdict.Value, txtDb.Text.Trim());
                    CustomMessageBox.ShowInfo(message, title);
                    AppLog.Advertencia("BaseDatos", "MigrarMySql", "Se bloqueó la migración para no reemplazar datos del servidor.", "BLOQUEADO",
                        extra: new Dictionary<string, string?> { ["Motivo"] = verdict.ToString() });
                    return;
                }

                // Settings change only after a full migration. The password is stored through
                // `DbPasswordProtector.Protect`, and `DbHost` is fixed to loopback to match the
                // connection used.
                Settings.Default.DbEngine = "MySql";
                Settings.Default.DbRole = "Host";
                Settings.Default.DbHost = "127.0.0.1";
                Settings.Default.DbPort = port;
                Settings.Default.DbName = txtDb.Text.Trim();
                Settings.Default.DbUser = txtUser.Text.Trim();
                Settings.Default.DbPassword = DbPasswordProtector.Protect(txtPassword.Password);
                Settings.Default.DbRestartPending = true;
                UserSettingsSaveHelper.TrySaveFromCaller(true);
                txtRestartMessage.Visibility = Visibility.Visible;
                CustomMessageBox.ShowInfo("Migración completa. Reinicie la aplicación para aplicar los cambios.", "Migración");
                AppLog.Info("BaseDatos", "MigrarMySql", "Migracion completa.", "OK");
            }
            catch (MySqlSetupRequiredException setupEx)
            {
                // Shows the exception's own message and logs its `Reason` instead of producing an
                // error report.
                CustomMessageBox.ShowInfo(setupEx.Message, "Configuración MySQL requerida");
                AppLog.Advertencia("BaseDatos", "MigrarMySql", "La configuración MySQL requiere revisión antes de migrar.", "CONFIGURACION_PENDIENTE",
                    extra: new Dictionary<string, string?> { ["Motivo"] = setupEx.Reason });
            }
            catch (Exception ex)
            {
                // Plan-limit messages found anywhere in the exception chain replace the generic
                // error report. The finally still runs after this return.
                if (TryHandlePlanLimitMigration(ex, "BaseDatos", "MigrarMySql"))
                    return;

                // The migrator's context summary is added to both the user message and the log.
                var migrationContext = DatabaseMigrator.GetMigrationContextSummary();
                ErrorReportHelper.ShowError(ex, "Error durante la migración. " + migrationContext, "Migración");
                AppLog.Error("BaseDatos", "MigrarMySql", "Error durante migracion.", ex, "FALLA",
                    extra: DatabaseMigrator.GetMigrationContextForLog());
            }
            finally
            {
                // Runs on every exit from the try, including the early returns for an unknown
                // database, a missing SQLite file or a blocked verdict.
                _isMigratingMySql = false;
                panelProgress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>Respalda SQLite a un archivo aparte, verifica el guardián y migra. No cambia <see cref="Settings.Default"/>. <c>null</c> si no hay base local.</summary>
        private async Task<CloudMigrationVerdict?> MigrateLocalSqliteToServerCoreAsync(string mysql, Action? beforeMigrate = null)
        {
            // Takes the snapshot on the thread pool and works only on that copy. The finally
            // clears SQLite pools so pooled handles release the file, then deletes it whatever the
            // outcome, including when the copy does not exist.
            var sqlitePath = await Task.Run(CreatePlainSqliteSnapshotForLegacyMigrator);
            try
            {
                if (!File.Exists(sqlitePath))
                    return null;

                CloudMigrationVerdict verdict;
                // The guard step has its own 60-second limit covering both opens and
                // `CheckFullReplaceAsync`. Both connections close at the end of this block, before
                // the migrator runs. The snapshot is opened read-only.
                using (var guardCts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    await using var server = new Mysql.MySqlConnection(mysql);
                    await server.OpenAsync(guardCts.Token);

                    using var source = new SQLiteConnection($"Data Source={sqlitePath};Version=3;Read Only=True;");
                    await source.OpenAsync(guardCts.Token);

                    verdict = await MySqlLanGuard.CheckFullReplaceAsync(server, source, guardCts.Token);
                }

                if (verdict != CloudMigrationVerdict.Allowed)
                    return verdict;

                beforeMigrate?.Invoke();
                var progress = CreateMigrationProgressReporter();
                // The copy itself has no timeout token. Any failure propagates to the caller after
                // the snapshot is cleaned up.
                await DatabaseMigrator.MigrateSqliteToMySqlAsync(sqlitePath, mysql, progress);

                return CloudMigrationVerdict.Allowed;
            }
            finally
            {
                SQLiteConnection.ClearAllPools();
                DeleteSqliteFiles(sqlitePath);
            }
        }

        /// <summary>
        /// `sender as Button` is null when the caller isn't a Button, such as when
        /// `ConfirmarTenantNubeConUsuariosAsync` passes `this`.
        /// </summary>
        private async void MigrarNube_Click(object sender, RoutedEventArgs e)
        {
            await MigrarNubeCoreAsync(sender as Button);
        }

        /// <summary>
        /// Returns false, and does nothing, when no plan-limit text is found in the exception
        /// chain. Otherwise it adds the text to the progress box if that exists, shows it, and logs
        /// it as BLOQUEADO.
        /// </summary>
        private bool TryHandlePlanLimitMigration(Exception ex, string modulo, string accion)
        {
            string? limitMessage = ExtractPlanLimitMessage(ex);
            if (string.IsNullOrWhiteSpace(limitMessage))
                return false;

            if (txtProgress is not null)
            {
                txtProgress.AppendText(limitMessage + Environment.NewLine);
                txtProgress.ScrollToEnd();
            }

            CustomMessageBox.ShowInfo(limitMessage, "Límite del plan");
            AppLog.Advertencia(modulo, accion, limitMessage, "BLOQUEADO");
            return true;
        }

        /// <summary>
        /// The counter is captured by the callback, so each reporter starts at 0 and counts across
        /// all of its messages. `Progress&lt;T&gt;` posts callbacks to the synchronization context
        /// that was current when it was created.
        /// </summary>
        private IProgress<string> CreateMigrationProgressReporter()
        {
            int migrationTableStep = 0;
            return new Progress<string>(message =>
            {
                string formatted = FormatMigrationProgressMessage(message, ref migrationTableStep);
                // Messages the formatter maps to blank or null are dropped and never forwarded.
                if (string.IsNullOrWhiteSpace(formatted))
                    return;

                txtProgress.AppendText(formatted + Environment.NewLine);
                txtProgress.ScrollToEnd();

                // The same line also goes to the cloud and LAN wizard progress sinks when either
                // one is set.
                _wizardRun?.Progress?.Report(new CloudWizardProgress(formatted, false));
                _lanWizardProgress?.Report(new CloudWizardProgress(formatted, false));
            });
        }

        /// <summary>
        /// Convierte el log técnico de <see cref="DatabaseMigrator"/> en la línea de proceso indicada por UX
        /// (p. ej. "Migrando 1/31").
        /// </summary>
        private static string FormatMigrationProgressMessage(string? message, ref int migrationTableStep)
        {
            // Null or blank input returns null, which the reporter above skips.
            if (string.IsNullOrWhiteSpace(message))
                return null;

            // Each "Copiando " message moves the counter forward, so the third such message yields
            // "Migrando 3/" followed by `MigrationTableProgressTotal`.
            if (message.StartsWith("Copiando ", StringComparison.OrdinalIgnoreCase))
            {
                migrationTableStep++;
                return $"Migrando {migrationTableStep}/{MigrationTableProgressTotal}";
            }

            // A skipped-table message is replaced by a fixed line without the table name. Every
            // other message passes through unchanged.
            if (message.StartsWith("Tabla '", StringComparison.OrdinalIgnoreCase)
                && message.IndexOf("se omite su migración", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Tabla no encontrada; se omite su migración.";
            }

            return message;
        }

        /// <summary>
        /// Walks from the outer exception through each `InnerException`. It returns the full
        /// message of the first one that contains either plan-limit phrase (case-insensitive), or
        /// null when none does.
        /// </summary>
        private static string ExtractPlanLimitMessage(Exception ex)
        {
            for (Exception? current = ex; current is not null; current = current.InnerException)
            {
                string message = current.Message ?? string.Empty;
                if (message.IndexOf("Limite de productos del plan", StringComparison.OrdinalIgnoreCase) >= 0)
                    return message;

                if (message.IndexOf("Limite de imagenes del plan", StringComparison.OrdinalIgnoreCase) >= 0)
                    return message;
            }

            return null;
        }

        /// <summary>
        /// Runs the refresh through the application dispatcher. It returns quietly when there is no
        /// application or dispatcher, and refreshes only when the main window is a `MainWindow`.
        /// Failures are logged as a warning and not rethrown.
        /// </summary>
        private static async Task RecargarVistaPrincipalAsync()
        {
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is null)
                    return;

                await dispatcher.InvokeAsync(() =>
                {
                    if (Application.Current?.MainWindow is MainWindow mainWindow)
                        mainWindow.RefrescarContextoTrasCambioSucursal();
                });
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("ConfigurarBD", "RecargarVistaPrincipalDispatcher",
                    "No se pudo despachar la recarga de la vista principal.",
                    "WARN", extra: new Dictionary<string, string?>
                    {
                        ["Error"] = ex.Message
                    });
            }
        }

        /// <summary>
        /// Returns true only when the tenant has at least one user. A cached count is reused when
        /// the alias matches ignoring case and the key matches exactly, with null treated as empty.
        /// Otherwise the count is queried with an 8-second limit. If `TryGetCloudDbConfig` fails,
        /// the count stays null and saving is refused.
        /// </summary>
        private async Task<bool> ConfirmarTenantNubeConUsuariosAsync(string alias, string apiKey)
        {
            int? userCount = null;
            if (string.Equals(_cloudTenantUserCountAlias, alias, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(_cloudTenantUserCountKey ?? string.Empty, apiKey ?? string.Empty, StringComparison.Ordinal))
            {
                userCount = _cloudTenantUserCount;
            }
            else if (TryGetCloudDbConfig(out var host, out var port, out var db, out var user, out var pass))
            {

                ShowLoading("Verificando usuarios de la cuenta Nube...");
                try
                {
                    var endpoint = GetCloudSignEndpointFromUiOrSettings();
                    bool isLocal = CloudApiEndpointHelper.IsLocalEndpoint(endpoint);
                    // A local endpoint uses no SSL. Any other endpoint uses the saved `DbSslMode`,
                    // or Required when none is saved. Invalid certificates are accepted only for
                    // non-local testing endpoints.
                    string sslMode = isLocal ? Mysql.MySqlSslMode.None.ToString() : (Settings.Default.DbSslMode ?? Mysql.MySqlSslMode.Required.ToString());
                    bool allowInvalidCertificates = !isLocal && CloudApiEndpointHelper.IsTestingEndpoint(endpoint);
                    userCount = await TryCountUsuariosAsync(
                        TimeSpan.FromSeconds(8),
                        BuildMySqlConnectionStringFromCloudConfig(host, port, db, user, pass, sslMode, allowInvalidCertificates));
                }
                finally
                {
                    HideLoading();
                }
            }

            // A null count means the check could not be done and saving is refused. A count of
            // zero goes on to the migration offer.
            if (userCount is > 0)
                return true;

            if (userCount is null)
            {
                AppLog.Advertencia("BaseDatos", "GuardarConfiguracion", "No se pudo comprobar si el tenant Nube tiene usuarios: no se guarda.", "FALLA",
                    extra: new Dictionary<string, string?> { ["Alias"] = LogSanitizer.MaskAlias(alias) });
                CustomMessageBox.ShowInfo(
                    "No se pudo comprobar si la cuenta Nube tiene usuarios, así que no se guardó nada y esta PC sigue como estaba.\n\n" +
                    "Volvé a tocar «Probar conexión»; si sigue pasando, escribinos a soporte.",
                    "No se pudo comprobar la cuenta");
                return false;
            }

            AppLog.Advertencia("BaseDatos", "GuardarConfiguracion", "El tenant Nube no tiene datos: se ofrece migrar antes de guardar.", "VACIO",
                extra: new Dictionary<string, string?> { ["Alias"] = LogSanitizer.MaskAlias(alias) });
            var answer = CustomMessageBox.Show(
                $"Se detectó que la cuenta Nube '{alias}' todavía no tiene datos cargados.\n\n" +
                "Antes de guardar tenés que migrar tus datos con 'Migrar a Nube'; si no, al reiniciar no vas a poder ingresar.\n\n" +
                "¿Querés migrar ahora?",
                "Cuenta Nube sin datos",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // "Yes" starts the cloud migration but still returns false, so this save does not go
            // ahead. Because `MigrarNube_Click` is async void, this returns before the migration
            // finishes.
            if (answer == MessageBoxResult.Yes)
            {
                MigrarNube_Click(this, new RoutedEventArgs());
                return false;
            }

            AppLog.Info("BaseDatos", "GuardarConfiguracion", "El usuario no migró a un tenant Nube vacío: no se guarda.", "CANCELADO",
                extra: new Dictionary<string, string?> { ["Alias"] = LogSanitizer.MaskAlias(alias) });
            CustomMessageBox.ShowInfo(
                "No se guardó nada: esta PC sigue trabajando como hasta ahora.\n\n" +
                "Cuando quieras pasar a la nube, tocá «Migrar a Nube» para subir tus datos.",
                "Sin cambios");
            return false;
        }
    }
}
