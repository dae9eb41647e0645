/*
 * Manages the cloud and local-network side of the database settings panel. On load it works out
 * whether the active engine is really SQLite and repairs the persisted mode and engine settings to
 * match. It then fills the form either from the local MySQL settings or with a cloud placeholder,
 * and loads the cloud endpoint and alias fields. Two gatekeepers, one for the UI and one for
 * persisted settings, replace a local diagnostic endpoint with the default cloud endpoint unless
 * environment or database-host conditions allow it. RbMotor_Checked recomputes which panels and
 * buttons are visible from the radio buttons, the connected-cloud state held in settings and
 * several toggle flags.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System.Data.SQLite;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace sistemaStock.Ventanas
{
    public partial class ConfigurarBaseDatosControl
    {
        /// <summary>
        /// Resolves the endpoint shown in the form. Blank input becomes the default endpoint. A
        /// non-local endpoint is kept, unless the current cloud database host is local and the
        /// environment selector is enabled; then the testing endpoint is returned. A local endpoint
        /// is kept only under the conditions below. Otherwise it is logged, replaced with the
        /// default, and written back to the text box and combo box, so this method has UI side
        /// effects.
        /// </summary>
        private string EnforceCloudEndpointForUi(string? endpoint, string context)
        {
            var resolved = string.IsNullOrWhiteSpace(endpoint)
                ? DefaultCloudSignEndpoint
                : endpoint;

            if (!CloudApiEndpointHelper.IsLocalEndpoint(resolved))
            {
                // Example: with a production endpoint, a cloud database host of localhost and the
                // selector enabled, the testing endpoint is returned, so the API and the database
                // both point at a local environment.
                if (TryGetCurrentCloudDbHost(out var selectedCloudHost)
                    && CloudApiEndpointHelper.IsLocalHost(selectedCloudHost)
                    && CloudApiEndpointHelper.IsCloudEnvironmentSelectorEnabled())
                {
                    return CloudApiEndpointHelper.GetTestingCloudSignEndpoint();
                }

                return resolved;
            }

            // En modo diagnóstico local (8080/localhost), NUNCA lo preservamos en UI.
            // Si estamos en LoadSettings, forzamos producción visible y luego el loader
            // la convertirá a Testing (8081) si el host de BD es local.
            var allowLocalEndpoint = IsLocalEndpointAllowedByEnv() &&
                                    !string.Equals(context, "LoadSettings", StringComparison.OrdinalIgnoreCase) &&
                                    IsTestingEndpointSelectedInUi();
            // A local cloud database host overrides the other conditions, so even in the
            // "LoadSettings" context a local endpoint is kept when the database host itself is
            // local.
            if (!allowLocalEndpoint &&
                TryGetCurrentCloudDbHost(out var currentCloudHost) &&
                CloudApiEndpointHelper.IsLocalHost(currentCloudHost))
            {
                allowLocalEndpoint = true;
            }
            if (allowLocalEndpoint)
            {
                return resolved;
            }

            // The log stores a sanitized form of the rejected endpoint, the environment flag as
            // "true"/"false" and the combo box tag; SelectedEnv is null when no item is selected.
            AppLog.Advertencia(
                "ConfigurarBD",
                "CloudEndpoint",
                $"Endpoint local ignorado ({context}); se fuerza producción.",
                "WARN",
                extra: new Dictionary<string, string>
                {
                    ["Endpoint"] = LogSanitizer.SanitizeUrl(resolved),
                    ["EnvAllowLocal"] = IsLocalEndpointAllowedByEnv() ? "true" : "false",
                    ["SelectedEnv"] = (cmbCloudEnvironment?.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                });

            // The fallback is also pushed into the text box and the environment combo, so what the
            // user sees matches the value returned.
            resolved = DefaultCloudSignEndpoint;
            if (txtS3SignEndpoint != null)
                txtS3SignEndpoint.Text = resolved;
            UpdateCloudEnvironmentUi(resolved);

            return resolved;
        }

        /// <summary>
        /// Settings-side counterpart with no UI access. Blank becomes the default endpoint and a
        /// non-local endpoint is kept. A local endpoint is kept only if the environment allows it,
        /// or if the app is in "Nube" mode against a local MySQL host. An exception while reading
        /// that configuration falls through to the default endpoint.
        /// </summary>
        private static string EnforceCloudEndpointForSettings(string? endpoint)
        {
            var resolved = string.IsNullOrWhiteSpace(endpoint)
                ? DefaultCloudSignEndpoint
                : endpoint;

            if (!CloudApiEndpointHelper.IsLocalEndpoint(resolved))
            {
                return resolved;
            }

            if (IsLocalEndpointAllowedByEnv())
            {
                return resolved;
            }

            try
            {
                // En modo diagnóstico con BD local, no pisar endpoint guardado.
                if (string.Equals(Properties.Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase)
                    && IsLocalHost(DbConfigHelper.GetEffectiveMySqlConfig().Host))
                {
                    return resolved;
                }
            }
            catch
            {
                // Ante error de lectura de config, priorizamos fallback a producción.
            }

            return DefaultCloudSignEndpoint;
        }

        /// <summary>
        /// Services are resolved from the application container when the control is constructed;
        /// GetService returns null when a service is unregistered, so later uses go through
        /// null-conditional access.
        /// </summary>
        private readonly ConnectionMonitor? _connectionMonitor =
            App.ServiceProvider.GetService<ConnectionMonitor>();

        private readonly CloudImageService? _cloudImageService =
            App.ServiceProvider.GetService<CloudImageService>();

        private readonly CloudOfflineRuntimeService? _cloudOfflineRuntime =
            App.ServiceProvider.GetService<CloudOfflineRuntimeService>();

        /// <summary>
        /// Branches and catalog mode of the connected cloud tenant; the catalog mode starts as
        /// "separate", the same default CloudBranchInfo.CatalogMode uses.
        /// </summary>
        private List<CloudBranchInfo> _connectedCloudBranches = new();
        private string _connectedCloudCatalogMode = "separate";

        /// <summary>
        /// Keys are compared ignoring case, so "PC1" and "pc1" hit the same entry.
        /// </summary>
        private readonly Dictionary<string, string> _lanMySqlHostToIp = new(StringComparer.OrdinalIgnoreCase);

        public ConfigurarBaseDatosControl()
        {
            InitializeComponent();
            // On unload, the pending cloud-info refresh is cancelled, its token source disposed
            // and nulled so a later load starts without it, and the connection monitor paused in
            // UserControl_Loaded is resumed.
            Unloaded += (_, _) =>
            {
                _cloudInfoRefreshCts?.Cancel();
                _cloudInfoRefreshCts?.Dispose();
                _cloudInfoRefreshCts = null;
                _connectionMonitor?.Resume();
            };
        }

        /// <summary>
        /// Pairs with the Unloaded handler registered in the constructor: the monitor is paused
        /// here and resumed there.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _connectionMonitor?.Pause();
            AppLog.Info("ConfigurarBD", "Loaded", "Abriendo panel de configuracion de base de datos.");
            var forceLocalMode = string.Equals(Properties.Settings.Default.DbEngine, "SQLite", StringComparison.OrdinalIgnoreCase);
            bool isSqliteActually = false;

            try
            {
                var helper = App.ServiceProvider?.GetService<IDatabaseHelper>();
                if (helper is DatabaseHelper dh)
                {
                    // A connection is opened only to inspect its concrete type, and both SQLite
                    // providers are checked. If resolving the helper or connecting throws, the
                    // empty catch leaves isSqliteActually false, and detection relies on the
                    // DbEngine setting alone.
                    using var conn = dh.GetConnection();
                    isSqliteActually = conn is SQLiteConnection || conn is Microsoft.Data.Sqlite.SqliteConnection;
                }
            }
            catch { }

            forceLocalMode = forceLocalMode || isSqliteActually;
            // Cloud mode needs both a non-SQLite engine and AppMode "Nube"; for example, engine
            // "MySql" with AppMode "Local" gives cloudMode false.
            var cloudMode = !forceLocalMode && string.Equals(Properties.Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);
            AppLog.Info("ConfigurarBD", "Loaded", $"Motor detectado: Engine={Properties.Settings.Default.DbEngine}, ByHelper={isSqliteActually}, ActuallySqlite={forceLocalMode}, CloudMode={cloudMode}");

            var engineCorrected = false;
            // Settings are repaired to match detection. SQLite forces DbEngine to "SQLite" and
            // turns AppMode "Nube" into "Local", clearing the stored cloud tenant context. Either
            // change triggers a single save afterwards.
            if (forceLocalMode && Properties.Settings.Default.DbEngine != "SQLite")
            {
                Properties.Settings.Default.DbEngine = "SQLite";
                engineCorrected = true;
            }

            if (forceLocalMode && string.Equals(Properties.Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase))
            {
                Properties.Settings.Default.AppMode = "Local";
                ClearPersistedCloudTenantContext(true);
                engineCorrected = true;
                AppLog.Info("ConfigurarBD", "Loaded", "AppMode corregido automaticamente: SQLite siempre es Local.");
            }

            if (engineCorrected)
                UserSettingsSaveHelper.TrySaveFromCaller();

            // Runs before the fields are filled, so ApplyLocalMySqlFieldsToUi finds the Local*
            // settings already seeded.
            EnsureLocalAndCloudDefaults();

            rbModoNube.IsChecked = cloudMode;
            rbModoLocal.IsChecked = !cloudMode;

            if (cloudMode)
            {
                ApplyCloudFieldsToUi();
            }
            else
            {
                ApplyLocalMySqlFieldsToUi();
            }

            // In local mode, a LocalDbRole of "Host" (any case) checks Host, and anything else,
            // including blank, checks Client; cloud mode always shows Client.
            if (!cloudMode)
            {
                rbHost.IsChecked = string.Equals(Properties.Settings.Default.LocalDbRole, "Host", StringComparison.OrdinalIgnoreCase);
                rbCliente.IsChecked = !string.Equals(Properties.Settings.Default.LocalDbRole, "Host", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                rbHost.IsChecked = false;
                rbCliente.IsChecked = true;
            }

            rbMotorLocal.IsChecked = forceLocalMode;
            rbMotorMySql.IsChecked = !forceLocalMode;

            txtRestartMessage.Visibility = Properties.Settings.Default.DbRestartPending
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Limpiar siempre el bloque informativo al cargar.
            ClearPlanInfo();

            // Cloud settings load before UpdateFields, so endpoint, alias and combo state are in
            // place when visibility is recomputed.
            LoadCloudSettings();
            UpdateFields();

            // One-shot request: the flag is cleared first, and the wizard is queued at background
            // priority only when the connected-cloud panel is not showing.
            if (OpenCloudWizardOnLoad)
            {
                OpenCloudWizardOnLoad = false;
                if (panelCloudConnected.Visibility != Visibility.Visible)
                {
                    _ = Dispatcher.BeginInvoke(new Action(OpenCloudConnectionWizard), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Runs when the MySQL host is local or the mode is "Local". It copies each empty Local*
        /// setting from its general Db* counterpart and never overwrites a Local* value that is
        /// already set. The password is copied only when the source is not blank.
        /// </summary>
        private void EnsureLocalAndCloudDefaults()
        {
            var changed = false;
            var isLocalHostMySql = IsLocalHost(Properties.Settings.Default.DbHost);
            var isLocalModeMySql = string.Equals(Properties.Settings.Default.AppMode, "Local", StringComparison.OrdinalIgnoreCase);

            if (isLocalHostMySql || isLocalModeMySql)
            {
                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.LocalDbRole))
                {
                    Properties.Settings.Default.LocalDbRole = Properties.Settings.Default.DbRole;
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.LocalDbHost))
                {
                    Properties.Settings.Default.LocalDbHost = Properties.Settings.Default.DbHost;
                    changed = true;
                }

                if (Properties.Settings.Default.LocalDbPort <= 0)
                {
                    // Example: LocalDbPort 0 and DbPort 0 give 3306; LocalDbPort 0 and DbPort 3307
                    // give 3307.
                    Properties.Settings.Default.LocalDbPort = Properties.Settings.Default.DbPort > 0 ? Properties.Settings.Default.DbPort : 3306;
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.LocalDbUser))
                {
                    Properties.Settings.Default.LocalDbUser = Properties.Settings.Default.DbUser;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.LocalDbName))
                {
                    Properties.Settings.Default.LocalDbName = Properties.Settings.Default.DbName;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.LocalDbPassword) &&
                    !string.IsNullOrWhiteSpace(Properties.Settings.Default.DbPassword))
                {
                    Properties.Settings.Default.LocalDbPassword = Properties.Settings.Default.DbPassword;
                    changed = true;
                }
            }

            if (changed)
                UserSettingsSaveHelper.TrySaveFromCaller();
        }

        /// <summary>
        /// Each field prefers its Local* setting and falls back to the Db* one when blank (or, for
        /// the port, when zero or less). The stored password is protected, so it is unprotected
        /// before going into the password box.
        /// </summary>
        private void ApplyLocalMySqlFieldsToUi()
        {
            var host = !string.IsNullOrWhiteSpace(Properties.Settings.Default.LocalDbHost)
                ? Properties.Settings.Default.LocalDbHost
                : Properties.Settings.Default.DbHost;
            var port = Properties.Settings.Default.LocalDbPort > 0
                ? Properties.Settings.Default.LocalDbPort
                : Properties.Settings.Default.DbPort;
            var dbName = !string.IsNullOrWhiteSpace(Properties.Settings.Default.LocalDbName)
                ? Properties.Settings.Default.LocalDbName
                : Properties.Settings.Default.DbName;
            var user = !string.IsNullOrWhiteSpace(Properties.Settings.Default.LocalDbUser)
                ? Properties.Settings.Default.LocalDbUser
                : Properties.Settings.Default.DbUser;
            var pass = DbPasswordProtector.Unprotect(
                !string.IsNullOrWhiteSpace(Properties.Settings.Default.LocalDbPassword)
                    ? Properties.Settings.Default.LocalDbPassword
                    : Properties.Settings.Default.DbPassword);

            cmbHost.Text = host;
            txtPort.Text = port.ToString();
            txtDb.Text = dbName;
            txtUser.Text = user;
            txtPassword.Password = pass;
        }

        /// <summary>
        /// Cloud mode shows a fixed label in the host box and clears the other fields, so no local
        /// credentials are displayed.
        /// </summary>
        private void ApplyCloudFieldsToUi()
        {
            cmbHost.Text = "PRIRATO Cloud";
            txtPort.Text = string.Empty;
            txtDb.Text = string.Empty;
            txtUser.Text = string.Empty;
            txtPassword.Password = string.Empty;
        }

        /// <summary>
        /// Missing secrets become empty strings, and a missing port becomes 3306. Returns true only
        /// when host, user and database name are all non-blank; an empty password still passes.
        /// </summary>
        private static bool TryGetCloudDbConfig(out string host, out int port, out string dbName, out string user, out string password)
        {
            host = CloudSecretsConfig.GetDbHost() ?? string.Empty;
            port = CloudSecretsConfig.GetDbPort() ?? 3306;
            dbName = CloudSecretsConfig.GetDbName() ?? string.Empty;
            user = CloudSecretsConfig.GetDbUser() ?? string.Empty;
            password = CloudSecretsConfig.GetDbPassword() ?? string.Empty;

            return !string.IsNullOrWhiteSpace(host)
                && !string.IsNullOrWhiteSpace(user)
                && !string.IsNullOrWhiteSpace(dbName);
        }

        private void CacheLocalMySqlFieldsFromUi(bool persist)
        {
            if (!rbMotorMySql.IsChecked.GetValueOrDefault()) return;

            Properties.Settings.Default.LocalDbRole = rbHost.IsChecked.GetValueOrDefault() ? "Host" : "Client";
            Properties.Settings.Default.LocalDbHost = rbHost.IsChecked.GetValueOrDefault()
                ? "127.0.0.1"
                : cmbHost.Text.Trim();
            if (int.TryParse(txtPort.Text, out int port) && port > 0)
                Properties.Settings.Default.LocalDbPort = port;
            Properties.Settings.Default.LocalDbName = txtDb.Text.Trim();
            Properties.Settings.Default.LocalDbUser = txtUser.Text.Trim();
            Properties.Settings.Default.LocalDbPassword = DbPasswordProtector.Protect(txtPassword.Password);

            if (persist)
                UserSettingsSaveHelper.TrySaveFromCaller();
        }

        private bool IsCloudMode => rbModoNube.IsChecked.GetValueOrDefault();

        private void RbAppMode_Checked(object sender, RoutedEventArgs e)
        {
            UpdateFields();
        }

        private void RbMode_Checked(object sender, RoutedEventArgs e)
        {
            // El usuario eligió el rol de forma explícita → respetar esa elección
            // en vez de re-derivarlo desde el host guardado.
            if (sender == rbHost || sender == rbCliente)
                _skipRoleSyncOnce = true;
            UpdateFields();
        }
        /// <summary>
        /// Cloud mode counts as MySQL mode, so the MySQL fields stay enabled in cloud. Later blocks
        /// override earlier assignments, so order matters: btnProbarConexion made visible here can
        /// be collapsed again by the wizard or LAN blocks further down.
        /// </summary>
        private void RbMotor_Checked(object sender, RoutedEventArgs e)
        {
            var cloudMode = IsCloudMode;
            var mySqlMode = cloudMode || rbMotorMySql.IsChecked.GetValueOrDefault();
            var isHostOnLocal = rbHost.IsChecked.GetValueOrDefault() && !cloudMode;

            // The host box is editable only for a MySQL client, because the Host role always saves
            // 127.0.0.1.
            cmbHost.IsEnabled = mySqlMode && rbCliente.IsChecked.GetValueOrDefault();
            txtPort.IsEnabled = mySqlMode;
            txtDb.IsEnabled = mySqlMode;
            txtUser.IsEnabled = mySqlMode;
            txtPassword.IsEnabled = mySqlMode;

            btnMigrar.Visibility = mySqlMode && isHostOnLocal ? Visibility.Visible : Visibility.Collapsed;
            if (btnConfigurar != null)
            {
                btnConfigurar.Visibility = mySqlMode && isHostOnLocal
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            if (btnBuscarServidores != null)
            {
                btnBuscarServidores.Visibility = mySqlMode && !isHostOnLocal && !cloudMode
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            panelTipoUsuario.Visibility = mySqlMode && !cloudMode ? Visibility.Visible : Visibility.Collapsed;
            if (panelMotor != null)
                panelMotor.Visibility = cloudMode ? Visibility.Collapsed : Visibility.Visible;
            panelMySql.Visibility = mySqlMode ? Visibility.Visible : Visibility.Collapsed;
            btnProbarConexion.Visibility = mySqlMode ? Visibility.Visible : Visibility.Collapsed;
            if (panelManualConfig != null)
                panelManualConfig.Visibility = cloudMode ? Visibility.Collapsed : Visibility.Visible;
            if (panelS3Config != null)
                panelS3Config.Visibility = cloudMode ? Visibility.Collapsed : Visibility.Collapsed;
            if (panelS3Config != null)
                panelS3Config.Visibility = Visibility.Collapsed;

            // "Connected" is read from saved settings, not only from the radio buttons: a
            // non-SQLite engine, AppMode "Nube" and a non-blank cloud alias. While connected,
            // local mode is disabled and switched back to cloud if it was checked.
            var isConnectedMt = !string.Equals(Properties.Settings.Default.DbEngine, "SQLite", StringComparison.OrdinalIgnoreCase)
                && cloudMode
                && string.Equals(Properties.Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(Properties.Settings.Default.CloudAlias);

            rbModoLocal.IsEnabled = !isConnectedMt;

            if (isConnectedMt && rbModoLocal.IsChecked.GetValueOrDefault())
                rbModoNube.IsChecked = true;

            // El bloque de ingreso del asistente vive dentro del panel de Nube,
            // así que solo aparece cuando el modo Nube está seleccionado.
            var isSupabaseSetupMode = cloudMode && !isConnectedMt;

            // The wizard form appears only in setup mode (cloud selected, not connected) with
            // manual setup toggled on. In setup mode without it, the test and save buttons are
            // hidden.
            var showWizardForm = isSupabaseSetupMode && _showManualCloudSetup;

            if (panelCloudWizardEntry != null)
                panelCloudWizardEntry.Visibility = isSupabaseSetupMode ? Visibility.Visible : Visibility.Collapsed;
            if (btnConfiguracionManualNube != null)
                btnConfiguracionManualNube.Content = _showManualCloudSetup ? "Ocultar configuración manual" : "Configuración manual";
            if (btnVerPlanesNube != null)
                btnVerPlanesNube.Content = _showCloudPlans ? "Ocultar planes" : "Ver planes";
            if (isSupabaseSetupMode && !showWizardForm)
                btnProbarConexion.Visibility = Visibility.Collapsed;
            if (btnGuardar != null)
                btnGuardar.Visibility = isSupabaseSetupMode && !showWizardForm ? Visibility.Collapsed : Visibility.Visible;
            if (btnMigrarNube != null)
                btnMigrarNube.Visibility = showWizardForm ? Visibility.Visible : Visibility.Collapsed;

            // Red local (MySQL/LAN): paneles plegables + panel de estado.
            var isLocalMode = !cloudMode;
            // Drives the LAN status text: a host PC gets the main-PC message, and a client shows
            // the trimmed DbHost it connects to.
            var localMySqlConfigured = IsLocalMySqlConfigured;
            var showManualLan = isLocalMode && _showManualLanSetup;

            if (panelLanEstado != null)
            {
                panelLanEstado.Visibility = isLocalMode && localMySqlConfigured ? Visibility.Visible : Visibility.Collapsed;
                if (localMySqlConfigured)
                {
                    txtLanEstado.Text = IsLocalMySqlHost
                        ? "Conectada: esta PC es la principal del local"
                        : $"Conectada a la PC principal ({Properties.Settings.Default.DbHost?.Trim()})";
                    txtLanEstadoDetalle.Text = IsLocalMySqlHost
                        ? "No hace falta configurar nada más. Para sumar otra PC, tocá «Ver código para otra PC»."
                        : "No hace falta configurar nada más: esta PC usa los datos de la principal.";
                }
            }
            if (btnAbrirAsistenteRed != null)
            {
                // Crear/Unirme queda primario hasta que haya una conexión real; después
                // el asistente pasa a ser una acción secundaria.
                if (localMySqlConfigured)
                    btnAbrirAsistenteRed.SetResourceReference(FrameworkElement.StyleProperty, "PriratoOutlinedButtonStyle");
                else
                    btnAbrirAsistenteRed.ClearValue(FrameworkElement.StyleProperty);
            }
            if (panelLanWizardEntry != null)
                panelLanWizardEntry.Visibility = isLocalMode ? Visibility.Visible : Visibility.Collapsed;
            if (btnVerCodigoRed != null)
                btnVerCodigoRed.Visibility = isLocalMode && IsLocalMySqlHost ? Visibility.Visible : Visibility.Collapsed;
            if (btnConfiguracionManualRed != null)
            {
                btnConfiguracionManualRed.Visibility = isLocalMode ? Visibility.Visible : Visibility.Collapsed;
                var manualLabel = localMySqlConfigured ? "configuración avanzada" : "configuración manual";
                // The closed label is capitalised on its first character: "configuración manual"
                // becomes "Configuración manual". When expanded it reads "Ocultar configuración
                // manual" (or "avanzada" once configured).
                btnConfiguracionManualRed.Content = _showManualLanSetup ? "Ocultar " + manualLabel
                    : char.ToUpperInvariant(manualLabel[0]) + manualLabel[1..];
            }
            // Collapsed local mode hides every detail control, overriding the visibility chosen
            // earlier in this method.
            if (isLocalMode && !showManualLan)
            {
                // Detalle siempre oculto; sólo se ve al expandir.
                if (panelMotor != null)
                    panelMotor.Visibility = Visibility.Collapsed;
                panelTipoUsuario.Visibility = Visibility.Collapsed;
                panelMySql.Visibility = Visibility.Collapsed;
                btnProbarConexion.Visibility = Visibility.Collapsed;
                btnMigrar.Visibility = Visibility.Collapsed;
                if (btnConfigurar != null)
                    btnConfigurar.Visibility = Visibility.Collapsed;
                if (btnGuardar != null)
                    btnGuardar.Visibility = Visibility.Collapsed;
            }

            if (panelCloudActivation != null)
                panelCloudActivation.Visibility = showWizardForm ? Visibility.Visible : Visibility.Collapsed;

            if (panelCloudConnected != null)
                panelCloudConnected.Visibility = isConnectedMt ? Visibility.Visible : Visibility.Collapsed;

            if (panelCloudWelcome != null)
            {
                var showPanel = isSupabaseSetupMode && _showCloudPlans;
                panelCloudWelcome.Visibility = showPanel ? Visibility.Visible : Visibility.Collapsed;

                // Plans load at most once per control instance; the flag is set before
                // LoadCloudPlans, so toggling the panel again does not repeat the load.
                if (showPanel && !_plansLoaded)
                {
                    _plansLoaded = true;
                    LoadCloudPlans();
                }
            }

            // Connected-tenant info is refreshed every time visibility is recomputed while
            // connected.
            if (isConnectedMt)
                UpdateCloudConnectedInfo();
        }

        /// <summary>
        /// The endpoint goes through EnforceCloudEndpointForUi with the "LoadSettings" context,
        /// which refuses an environment-allowed local endpoint unless the database host is local. A
        /// locked alias makes the alias box read-only.
        /// </summary>
        private void LoadCloudSettings()
        {
            if (txtS3SignEndpoint != null)
            {
                var signEndpoint = CloudSecretsConfig.GetSignEndpoint() ?? string.Empty;
                // Siempre partimos de la URL leída (secrets). NO usar Properties.Settings
                // acá: su fallback empaquetado es localhost:8080 y pisaba el Testing seleccionado.
                if (string.IsNullOrWhiteSpace(signEndpoint))
                    signEndpoint = DefaultCloudSignEndpoint;
                signEndpoint = EnforceCloudEndpointForUi(signEndpoint, "LoadSettings");
                txtS3SignEndpoint.Text = signEndpoint;
                UpdateCloudEnvironmentUi(signEndpoint);
            }

            if (txtS3ApiKey != null)
            {
                // The signing API key is loaded only in cloud mode; in local mode the box stays
                // empty.
                txtS3ApiKey.Password = IsCloudMode ? CloudSecretsConfig.GetSignApiKey() ?? string.Empty : string.Empty;
            }

            AutoLoadSslCertificates();

            if (txtCloudAlias != null)
            {
                txtCloudAlias.Text = Properties.Settings.Default.CloudAlias ?? string.Empty;
                var locked = Properties.Settings.Default.CloudAliasLocked;
                txtCloudAlias.IsReadOnly = locked;

                if (txtAliasStatus != null && locked)
                {
                    txtAliasStatus.Text = "✅ Alias configurado y bloqueado.";
                }
            }


            if (txtCloudApiKey != null)
            {
                // This box always starts empty; TxtCloudApiKey_LostFocus copies a typed value into
                // txtS3ApiKey.
                txtCloudApiKey.Password = string.Empty;
            }

            ApplyCloudEnvironmentVisibility();
        }

        /// <summary>
        /// The process, user and machine values of the variable are read only for the log line;
        /// blank values are logged as "&lt;empty&gt;". Visibility itself comes from the helper.
        /// </summary>
        private void ApplyCloudEnvironmentVisibility()
        {
            var processFlag = Environment.GetEnvironmentVariable("PRIRATO_SHOW_CLOUD_ENV_SELECTOR");
            var userFlag = Environment.GetEnvironmentVariable("PRIRATO_SHOW_CLOUD_ENV_SELECTOR", EnvironmentVariableTarget.User);
            var machineFlag = Environment.GetEnvironmentVariable("PRIRATO_SHOW_CLOUD_ENV_SELECTOR", EnvironmentVariableTarget.Machine);
            var show = ShouldShowCloudEnvironmentSelector();
            var visibility = show ? Visibility.Visible : Visibility.Collapsed;

            if (txtCloudEnvironmentLabel != null)
                txtCloudEnvironmentLabel.Visibility = visibility;
            if (cmbCloudEnvironment != null)
                cmbCloudEnvironment.Visibility = visibility;
            if (txtCloudEndpointHint != null)
                txtCloudEndpointHint.Visibility = visibility;

            AppLog.Info(
                "ConfigurarBD",
                "CloudEnvSelector",
                $"Selector entorno cloud: {(show ? "VISIBLE" : "OCULTO")} | Process={(string.IsNullOrWhiteSpace(processFlag) ? "<empty>" : processFlag.Trim())} | User={(string.IsNullOrWhiteSpace(userFlag) ? "<empty>" : userFlag.Trim())} | Machine={(string.IsNullOrWhiteSpace(machineFlag) ? "<empty>" : machineFlag.Trim())}");
        }

        private bool ShouldShowCloudEnvironmentSelector()
        {
            return CloudApiEndpointHelper.IsCloudEnvironmentSelectorEnabled();
        }

        /// <summary>
        /// Trims the value and compares ignoring case: "1", "true" and "yes" give true; "0",
        /// "false" and "no" give false. Blank or any other text, such as "on", returns
        /// defaultValue. Example: "  YES " gives true.
        /// </summary>
        private static bool ParseBool(string? value, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            var normalized = value.Trim();
            if (normalized.Equals("1", StringComparison.OrdinalIgnoreCase))
                return true;
            if (normalized.Equals("0", StringComparison.OrdinalIgnoreCase))
                return false;
            if (normalized.Equals("true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (normalized.Equals("false", StringComparison.OrdinalIgnoreCase))
                return false;
            if (normalized.Equals("yes", StringComparison.OrdinalIgnoreCase))
                return true;
            if (normalized.Equals("no", StringComparison.OrdinalIgnoreCase))
                return false;

            return defaultValue;
        }

        /// <summary>
        /// A blank entry is ignored, so leaving the box empty never clears the existing key.
        /// Otherwise the value is copied only when it differs by ordinal comparison.
        /// </summary>
        private void TxtCloudApiKey_LostFocus(object sender, RoutedEventArgs e)
        {
            var value = GetTrimmedPassword(txtCloudApiKey);
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var current = GetTrimmedPassword(txtS3ApiKey);
            if (!string.Equals(value, current, StringComparison.Ordinal) && txtS3ApiKey != null)
            {
                txtS3ApiKey.Password = value;
            }
        }

        /// <summary>
        /// Ignored while UpdateCloudEnvironmentUi sets the index, so a programmatic selection does
        /// not rewrite the endpoint. The "prod" and "testing" tags replace the endpoint text; any
        /// other tag keeps the typed text and only refreshes the hint.
        /// </summary>
        private void CmbCloudEnvironment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingCloudEnvironment)
            {
                return;
            }

            var selected = (cmbCloudEnvironment?.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            switch (selected)
            {
                case "prod":
                    SetCloudEndpointText(DefaultCloudSignEndpoint);
                    break;
                case "testing":
                    SetCloudEndpointText(CloudApiEndpointHelper.GetTestingCloudSignEndpoint());
                    break;
            }

            UpdateCloudEndpointHint(GetTrimmedText(txtS3SignEndpoint));
        }

        /// <summary>
        /// Maps the endpoint to a combo index: testing gives 1, default or blank gives 0, and
        /// anything else gives 2. The guard flag is reset in finally, so an exception cannot leave
        /// the selection handler suppressed.
        /// </summary>
        private void UpdateCloudEnvironmentUi(string? endpoint)
        {
            if (cmbCloudEnvironment == null)
            {
                return;
            }

            _updatingCloudEnvironment = true;
            try
            {
                if (CloudApiEndpointHelper.IsTestingEndpoint(endpoint))
                {
                    cmbCloudEnvironment.SelectedIndex = 1;
                }
                else if (IsDefaultCloudEndpoint(endpoint) || string.IsNullOrWhiteSpace(endpoint))
                {
                    cmbCloudEnvironment.SelectedIndex = 0;
                }
                else
                {
                    cmbCloudEnvironment.SelectedIndex = 2;
                }
            }
            finally
            {
                _updatingCloudEnvironment = false;
            }

            UpdateCloudEndpointHint(endpoint);
        }

        /// <summary>
        /// A blank endpoint is shown as the default, the same fallback the enforcement methods use.
        /// </summary>
        private void UpdateCloudEndpointHint(string? endpoint)
        {
            if (txtCloudEndpointHint == null)
            {
                return;
            }

            var effective = string.IsNullOrWhiteSpace(endpoint)
                ? DefaultCloudSignEndpoint
                : endpoint;

            txtCloudEndpointHint.Text = $"Dirección API: {effective}";
        }

        /// <summary>
        /// Writes only the text; callers update the combo box and the hint themselves.
        /// </summary>
        private void SetCloudEndpointText(string endpoint)
        {
            if (txtS3SignEndpoint == null)
            {
                return;
            }

            txtS3SignEndpoint.Text = endpoint;
        }
    }
}
