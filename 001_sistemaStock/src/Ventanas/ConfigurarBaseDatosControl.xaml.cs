/*
 * Connects this PC to one of three database setups: the local database, a MySQL server shared over
 * the shop's network, or a PRIRATO Nube account. The cloud wizard calls back into the control
 * through ICloudConnectionWizardHost. CheckAsync validates the alias and key, fetches the tenant
 * config, opens the tenant MySQL database and recommends a setup path. UploadAsync or JoinAsync
 * then carries that path out. Both end by saving the pending connection and switching AppMode,
 * DbEngine and DbRole, and that switch only takes effect after a restart. The network wizard uses
 * IMySqlLanWizardHost to inspect an existing local MySQL server. Settings.Default is the shared
 * state that every branch reads and writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using WinIO = System.IO;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Control de configuración de base de datos (local, MySQL en red o PRIRATO Nube).
    /// </summary>
    public partial class ConfigurarBaseDatosControl : UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
    {
        // ── Instalación guiada (Nube) ──
        private CloudWizardRun? _wizardRun;
        /// <summary>
        /// Toggled by the manual-setup button. UpdateFields re-reads it to show or hide the manual
        /// cloud fields.
        /// </summary>
        private bool _showManualCloudSetup;
        /// <summary>
        /// Toggled by the plans button. UpdateFields re-reads it to show or hide the plan catalog.
        /// </summary>
        private bool _showCloudPlans;

        private const string LanDefaultName = "prirato";
        private bool _showManualLanSetup;
        /// <summary>
        /// Result of inspecting the local MySQL service. CheckExistingServerAsync reads its
        /// PriratoPort and assumes 3306 while this is null.
        /// </summary>
        private MySqlInstallInspection _lanInspection;
        /// <summary>
        /// Set by CheckExistingServerAsync. It is true only when a saved app password exists and
        /// still opens the PRIRATO schema.
        /// </summary>
        private bool _lanSavedPasswordWorks;
        private IProgress<CloudWizardProgress>? _lanWizardProgress;
        private const int MigrationTableProgressTotal = 31;
        /// <summary>
        /// Static, so the retry cooldown is shared by every instance of this control and lasts
        /// after the panel is closed and reopened. DateTime.MinValue (its default) means a refresh
        /// is due right away.
        /// </summary>
        private static DateTime _nextAutomaticCloudRefreshUtc;
        private List<CloudPlanDto>? _cloudPlanCatalog;
        private string? _detectedPlanName;
        private string? _detectedPlanLimitsText;
        private bool _plansLoaded;
        private bool _updatingCloudEnvironment;
        private bool? _lastIsCloudMode;
        private bool _skipRoleSyncOnce;
        /// <summary>
        /// Reentrancy flag for the network migration, kept beside the cloud one.
        /// </summary>
        private bool _isMigratingMySql;
        /// <summary>
        /// Set by MigrarNubeCoreAsync once the user has confirmed, and cleared in its finally
        /// block. A second call while it is set is logged and returns false.
        /// </summary>
        private bool _isMigratingNube;
        private int? _cloudTenantUserCount;
        private string? _cloudTenantUserCountAlias;
        private string? _cloudTenantUserCountKey;
        /// <summary>
        /// Used as a 0/1 flag through Interlocked.Exchange, so only one UpdateCloudConnectedInfo
        /// runs at a time.
        /// </summary>
        private int _updatingCloudConnectedInfo;
        /// <summary>
        /// Token source of the refresh in progress. The next refresh cancels and disposes it before
        /// installing its own.
        /// </summary>
        private CancellationTokenSource? _cloudInfoRefreshCts;
        private const string DefaultCloudSignEndpoint = "https://api.cloudpanel.example/api/v1/sign";
        private const string DefaultCloudApiBaseUrl = "https://api.cloudpanel.example";
        private bool _loadingOfflineWriterSelection;
        private PendingCloudConnection _pendingCloudConnection;

        /// <summary>
        /// Branch choice for a wizard run: it takes the branch the user already picked in the
        /// wizard and is always marked as auto-selected, so ResolveCloudBranchSelection and its
        /// panel and settings lookups are bypassed.
        /// </summary>
        private static CloudBranchSelectionResult WizardBranchSelection(CloudParamsDto config, CloudWizardRun run)
            => new CloudBranchSelectionResult
            {
                BranchId = run.BranchId,
                BranchName = run.BranchName,
                CatalogMode = CatalogModeOf(config),
                WasAutoSelected = true
            };

        /// <summary>
        /// Any value other than "shared", compared without case, gives "separate". That includes
        /// null and unknown values.
        /// </summary>
        private static string CatalogModeOf(CloudParamsDto config)
            => string.Equals(config.CatalogMode, "shared", StringComparison.OrdinalIgnoreCase) ? "shared" : "separate";

        /// <summary>
        /// Indica si se debe abrir el asistente de conexión a la nube al cargar.
        /// </summary>
        public bool OpenCloudWizardOnLoad { get; set; }

        /// <summary>
        /// async void because it is called from UI handlers. The permission prompt is awaited
        /// before anything is logged or opened.
        /// </summary>
        internal async void OpenCloudConnectionWizard()
        {
            if (!await PermissionGuard.RequireAsync("Ajustes.BaseDeDatos", "conectar esta PC a PRIRATO Nube"))
                return;
            AppLog.Info("AsistenteNube", "Abrir", "Se abrió el asistente de conexión a PRIRATO Nube.");
            // The wizard gets this control as its host and calls back into CheckAsync,
            // UploadAsync, JoinAsync and the other host members while the dialog is open.
            var wizard = new CloudConnectionWizardWindow(this);
            // The owner is set only when the control sits inside a window. Otherwise the dialog
            // opens without an owner.
            if (Window.GetWindow(this) is { } owner) wizard.Owner = owner;
            wizard.ShowDialog();
        }

        private void BtnAbrirAsistenteNube_Click(object sender, RoutedEventArgs e)
            => OpenCloudConnectionWizard();

        private void BtnVerPlanesNube_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the flag, so a second click hides the plans again.
            _showCloudPlans = !_showCloudPlans;
            UpdateFields();
        }

        private void BtnConfiguracionManualNube_Click(object sender, RoutedEventArgs e)
        {
            _showManualCloudSetup = !_showManualCloudSetup;
            UpdateFields();
        }

        /// <summary>Conexión a verificar: API de tenant + prueba directa a la base MySQL.</summary>
        public async Task<CloudWizardCheck> CheckAsync(string alias, string apiKey)
        {
            // Null input becomes empty, so the length check below covers null, blank and
            // whitespace-only values alike.
            alias = (alias ?? string.Empty).Trim();
            apiKey = (apiKey ?? string.Empty).Trim();
            // A PC that is already in Nube mode is rejected before the input is validated or the
            // network is touched.
            if (string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase))
                return CloudWizardCheck.Failed("Esta PC ya usa la nube",
                    "Esta PC ya está conectada a PRIRATO Nube.");
            if (alias.Length == 0 || apiKey.Length == 0)
                return CloudWizardCheck.Failed("Faltan datos", "Ingresá el alias y la clave de activación.");
            if (!CloudConnectionMessages.IsValidAlias(alias))
                return CloudWizardCheck.Failed("Alias inválido",
                    "El alias solo puede tener letras, números y guiones, sin espacios. " +
                    "Revisalo en el mensaje que te enviamos al contratar PRIRATO Nube.");

            try
            {
                // A sign endpoint typed in the panel wins over the saved one. The API base URI for
                // the tenant-config request is derived from that endpoint.
                var signEndpoint = GetCloudSignEndpointFromUiOrSettings();
                var isLocalEndpoint = CloudApiEndpointHelper.IsLocalEndpoint(signEndpoint);
                var baseUri = GetCloudBaseUriFromEndpoint(signEndpoint, out _);
                var url = new Uri(baseUri, CloudConnectionMessages.TenantConfigPath(alias));
                var message = await CloudSetupService.FetchTenantConfigAsync(
                    url, apiKey, CloudApiEndpointHelper.GetCloudHttpTimeout(TimeSpan.FromSeconds(15)));
                if (!message.IsOk)
                {
                    AppLog.Advertencia("AsistenteNube", "Comprobar",
                        $"La consulta de la cuenta Nube falló: {message.Status}.", resultado: "FALLA");
                    return CloudWizardCheck.Failed(message.Title, message.Message);
                }

                var config = message.Config!;

                // SSL mode: a local endpoint always uses "None". Otherwise the tenant's SslMode is
                // used when it is not blank, then the saved DbSslMode, then "Required". For
                // example, a remote endpoint with a blank tenant SslMode and no saved setting gets
                // "Required".
                var sslMode = isLocalEndpoint
                    ? "None"
                    : (string.IsNullOrWhiteSpace(config.SslMode) ? (Settings.Default.DbSslMode ?? "Required") : config.SslMode);
                // Insecure options are allowed only for a remote endpoint that the helper reports
                // as a testing endpoint. A local endpoint always gives false.
                var allowPublicKeyRetrieval = !isLocalEndpoint && CloudApiEndpointHelper.IsTestingEndpoint(signEndpoint);
                var cloudConnStr = BuildMySqlConnectionStringFromCloudConfig(
                    config.Host, config.Port, config.Database, config.User, config.Password,
                    sslModeRawOverride: sslMode,
                    allowInsecureCloudTesting: allowPublicKeyRetrieval);
                // A null result means the database opened. A non-null result holds the detail
                // text, optional advice and the kind of TLS failure.
                var cloudOpen = await TryOpenMySqlWithErrorAsync(cloudConnStr, TimeSpan.FromSeconds(8), "AsistenteNube");
                if (cloudOpen != null)
                {
                    AppLog.Advertencia("AsistenteNube", "Comprobar", "La API respondió, pero no se pudo abrir la base del tenant.", resultado: "FALLA",
                        extra: new Dictionary<string, string?> { ["Error"] = cloudOpen.Detail });
                    // The failure record is copied with CanEnableTls12 set, so the wizard can
                    // offer to enable TLS 1.2 only when the failure kind was Tls12Disabled.
                    return CloudWizardCheck.Failed("No se pudo abrir la base de la nube",
                        (cloudOpen.Advice != null ? cloudOpen.Advice + "\n\nDetalle: " + cloudOpen.Detail
                         : "PRIRATO Nube respondió, pero no se pudo abrir la base de datos de tu cuenta. " +
                           "Intentá de nuevo en unos minutos.\n\nDetalle: " + cloudOpen.Detail)) with
                    { CanEnableTls12 = cloudOpen.TlsKind == TlsFailureKind.Tls12Disabled };
                }

                // One 30-second budget covers opening the cloud database, reading its side and
                // reading the local counts.
                using var cloudCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                CloudMigrationSide cloud;
                await using (var cloudConn = new MySqlConnection(cloudConnStr))
                {
                    await cloudConn.OpenAsync(cloudCts.Token);
                    // The cloud connection is disposed right after its user and row counts are
                    // read. The local side is read after it is closed.
                    cloud = await CloudMigrationGuard.ReadSideAsync(cloudConn, null, cloudCts.Token);
                }
                var local = await ReadLocalForWizardAsync(cloudCts.Token);
                // The path comes from comparing both sides. UploadAsync and JoinAsync check it
                // again before acting.
                var path = CloudSetupService.Recommend(cloud, local.side);
                AppLog.Info("AsistenteNube", "Comprobar", "Cuenta Nube verificada.", resultado: "OK",
                    extra: new Dictionary<string, string?>
                    {
                        ["Alias"] = LogSanitizer.MaskAlias(alias),
                        ["Camino"] = path.ToString(),
                        ["CloudUsers"] = cloud.Users?.ToString() ?? "?",
                        ["CloudRows"] = cloud.BusinessRows?.ToString() ?? "?",
                        ["LocalUsers"] = local.side.Users?.ToString() ?? "?",
                        ["LocalRows"] = local.side.BusinessRows?.ToString() ?? "?"
                    });

                // HostState keeps the fetched config and endpoint. JoinAsync needs them later to
                // save the connection without fetching the config again.
                return new CloudWizardCheck
                {
                    Ok = true,
                    Alias = alias,
                    ApiKey = apiKey,
                    BusinessName = string.IsNullOrWhiteSpace(config.Nombre) ? alias : config.Nombre.Trim(),
                    PlanName = config.PlanName?.Trim() ?? string.Empty,
                    Path = path,
                    Branches = GetActiveCloudBranches(config),
                    LocalProducts = local.products,
                    LocalSales = local.sales,
                    LocalClients = local.clients,
                    LocalImages = local.images,
                    LocalIsMySql = string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase),
                    PlanMaxProducts = config.PlanMaxProducts,
                    PlanMaxImages = config.PlanMaxImages,
                    HostState = new CloudWizardHostState(config, signEndpoint, isLocalEndpoint)
                };
            }
            catch (Exception ex)
            {
                AppLog.Error("AsistenteNube", "Comprobar", "Error al comprobar la cuenta Nube desde el asistente.", ex);
                // Any exception in the check is turned into a user-facing title and detail instead
                // of escaping to the wizard.
                var described = CloudConnectionMessages.DescribeFailure(ex);
                return CloudWizardCheck.Failed(described.Titulo, described.Detalle);
            }
        }

        /// <summary>Lee los conteos del lado local, según el motor actual (MySQL o SQLite).</summary>
        private async Task<(CloudMigrationSide side, int products, int sales, int clients, int images)> ReadLocalForWizardAsync(CancellationToken ct)
        {
            // A MySQL engine is read directly with the saved connection settings. Otherwise the
            // local SQLite data is read in one of two ways below.
            if (string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase))
            {
                var localStr = BuildMySqlConnectionStringFromSettings();
                await using var mysql = new MySqlConnection(localStr);
                await mysql.OpenAsync(ct);
                return await ReadLocalCountsAsync(mysql, ct);
            }

            var sqliteDir = GetLocalSqliteDirectory();
            var securePath = GetSecureSqlitePath(sqliteDir);
            // When the encrypted database file exists, it is read on a worker thread with the key
            // stored next to it.
            if (File.Exists(securePath))
            {
                return await Task.Run(() => ReadLocalSqliteCountsAsync(
                    securePath, GetSqliteKeyPath(sqliteDir), ct), ct);
            }

            // Without the encrypted file, a plain snapshot is created and opened read-only.
            var snapshot = await Task.Run(CreatePlainSqliteSnapshotForLegacyMigrator);
            try
            {
                using var sqlite = new System.Data.SQLite.SQLiteConnection(
                    $"Data Source={snapshot};Version=3;Read Only=True;");
                await sqlite.OpenAsync(ct);
                return await ReadLocalCountsAsync(sqlite, ct);
            }
            finally
            {
                // Pools are cleared before the snapshot files are deleted, so pooled connections
                // release the file first. This also runs when the count read fails.
                System.Data.SQLite.SQLiteConnection.ClearAllPools();
                DeleteSqliteFiles(snapshot);
            }
        }

        /// <summary>Lee los conteos de la base SQLite local cifrada.</summary>
        internal static async Task<(CloudMigrationSide side, int products, int sales, int clients, int images)>
            ReadLocalSqliteCountsAsync(string securePath, string keyPath, CancellationToken ct)
        {
            // The key is read from keyPath, or created there when it is missing.
            var key = DatabaseEncryption.GetOrCreateKey(keyPath);
            await using var sqlite = SecureSqliteDatabase.CreateReaderConnection(securePath, key);
            await sqlite.OpenAsync(ct);
            return await ReadLocalCountsAsync(sqlite, ct);
        }

        private static async Task<(CloudMigrationSide side, int products, int sales, int clients, int images)>
            ReadLocalCountsAsync(System.Data.Common.DbConnection conn, CancellationToken ct)
        {
            var side = await CloudMigrationGuard.ReadSideAsync(conn, null, ct);
            // A table count that comes back null is reported as 0.
            var products = await CloudMigrationGuard.CountTableAsync(conn, "Productos", ct) ?? 0;
            var sales = await CloudMigrationGuard.CountTableAsync(conn, "Ventas", ct) ?? 0;
            var clients = await CloudMigrationGuard.CountTableAsync(conn, "Clientes", ct) ?? 0;
            var images = 0;
            try
            {
                // Image counting is best effort. A failure is logged with the exception type only,
                // and the image count stays 0 instead of failing the wizard check.
                images = (await GetProductImageCountsFromOpenConnectionAsync(conn, ct)).ImageCount;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AsistenteNube", "ContarImagenes", "No se pudieron contar las imágenes locales.", resultado: "FALLA",
                    extra: new Dictionary<string, string?> { ["ExceptionType"] = ex.GetType().Name });
            }
            return (side, products, sales, clients, images);
        }

        /// <summary>Paso 3 (PC principal): sube los datos al ambiente de la nube.</summary>
        public async Task<CloudWizardOutcome> UploadAsync(CloudWizardCheck check, CloudBranchInfo branch,
            IProgress<CloudWizardProgress> progress)
        {
            // Only paths that upload data continue. Join paths are refused with a result instead
            // of an exception.
            if (!CloudSetupService.UploadsData(check.Path))
                return new CloudWizardOutcome(false, "Esta PC no sube datos: la nube ya tiene los datos del negocio.", null);

            // MigrarNubeCoreAsync reads the alias and key from these two fields, so they must be
            // filled before it is called.
            txtCloudAlias.Text = check.Alias;
            txtCloudApiKey.Password = check.ApiKey;

            // While _wizardRun is set, MigrarNubeCoreAsync skips its confirmation dialog and final
            // message and uses this branch instead of resolving one.
            _wizardRun = new CloudWizardRun(branch.Id, branch.Name, progress);
            try
            {
                progress.Report(new CloudWizardProgress("Subir los datos de esta PC a la nube", IsStep: true));
                var ok = await MigrarNubeCoreAsync();
                return ok
                    ? new CloudWizardOutcome(true, "Se subieron los datos de esta PC y la conexión quedó guardada.", null)
                    : new CloudWizardOutcome(false, "No se subieron los datos. Revisá el mensaje que apareció y volvé a intentar.", null);
            }
            finally
            {
                // Cleared in finally, so a later manual migration behaves as a standalone run
                // again.
                _wizardRun = null;
            }
        }

        /// <summary>Pasos 3-6 (PC que se suma): respaldo local si hay datos, conexión guardada y reinicio.</summary>
        public async Task<CloudWizardOutcome> JoinAsync(CloudWizardCheck check, CloudBranchInfo branch,
            IProgress<CloudWizardProgress> progress)
        {
            if (!await PermissionGuard.RequireAsync("Ajustes.BaseDeDatos", "conectar esta PC a PRIRATO Nube"))
                return new CloudWizardOutcome(false, "No se conectó nada: falta el permiso para cambiar la base de datos.", null);
            // A check without HostState, or whose path does not join existing cloud data, stops
            // here before anything is written.
            if (check.HostState is not CloudWizardHostState hostState ||
                !CloudSetupService.JoinsExistingData(check.Path))
                return new CloudWizardOutcome(false, "Esta PC no se puede sumar: la nube no tiene un negocio listo con usuarios.", null);

            string? backup = null;
            // A backup is made only when this PC has local data and its engine is not MySQL. A
            // MySQL PC or a PC with no local data joins without one.
            if (check.Path == CloudSetupPath.JoinPcWithLocalData
                && !string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase))
            {
                progress.Report(new CloudWizardProgress("Guardar un respaldo de esta PC", IsStep: true));
                try
                {
                    backup = await Task.Run(CreateBeforeCloudBackup);
                    AppLog.Info("AsistenteNube", "Respaldo", "Respaldo local antes de sumar la PC a la nube.", resultado: "OK");
                }
                catch (Exception ex)
                {
                    AppLog.Error("AsistenteNube", "Respaldo", "No se pudo guardar el respaldo antes de sumar la PC a la nube.", ex);
                    // A failed backup returns before any connection or setting is saved, so the PC
                    // stays on its current database.
                    return new CloudWizardOutcome(false, "No se pudo guardar el respaldo de esta PC, así que no se conectó nada.\n\nDetalle: " + ex.Message, null);
                }
            }

            progress.Report(new CloudWizardProgress("Guardar la conexión a la nube en esta PC", IsStep: true));
            // ApplyCloudSettingsFromUI below reads these fields, so they are filled first.
            txtCloudAlias.Text = check.Alias;
            txtCloudApiKey.Password = check.ApiKey;
            var selection = new CloudBranchSelectionResult
            {
                BranchId = branch.Id,
                BranchName = branch.Name,
                CatalogMode = CatalogModeOf(hostState.Config),
                WasAutoSelected = true
            };
            // The connection is saved with the config already fetched in CheckAsync, so no new
            // tenant request is made here.
            PersistPendingCloudConnection(new PendingCloudConnection(
                check.Alias,
                check.ApiKey,
                hostState.Config,
                hostState.SignEndpoint,
                hostState.IsLocalEndpoint,
                selection));
            ApplyCloudSettingsFromUI();
            // La PC que se une a la nube hereda la versión mínima y la recomendada de la instancia.
            App.ApplyCloudVersionPolicy(hostState.Config.MinDesktopVersion, hostState.Config.RecommendedDesktopVersion, "Cloud");
            // Switching to Nube mode, MySQL and the Client role only marks a restart as pending.
            // The running session keeps its current database.
            Settings.Default.AppMode = "Nube";
            Settings.Default.DbEngine = "MySql";
            Settings.Default.DbRole = "Client";
            Settings.Default.DbRestartPending = true;
            UserSettingsSaveHelper.TrySaveFromCaller(true);
            txtRestartMessage.Visibility = Visibility.Visible;
            AppLog.Info("AsistenteNube", "SumarPc", "PC sumada a PRIRATO Nube desde el asistente.", resultado: "OK",
                extra: new Dictionary<string, string?>
                {
                    ["Alias"] = LogSanitizer.MaskAlias(check.Alias),
                    ["BranchId"] = branch.Id.ToString(),
                    ["Respaldo"] = backup == null ? "NO" : "SI"
                });
            // The backup path, or null when none was made, goes back to the wizard.
            return new CloudWizardOutcome(true, "La conexión quedó guardada en esta PC.", backup);
        }

        /// <summary>Backup local antes de unirse a la nube: adentro de la carpeta de respaldos.</summary>
        private static string CreateBeforeCloudBackup()
            => CreateLocalSafetyBackup("antes-de-sumar-a-nube");

        /// <summary>Respaldo de seguridad local que no toca la nube.</summary>
        private static string CreateLocalSafetyBackup(string prefix)
        {
            // A blank, unset or missing backup folder falls back to Documents\PRIRATO\Respaldos,
            // which is created when absent.
            var folder = Settings.Default.AutoBackupFolder?.Trim() ?? string.Empty;
            if (folder.Length == 0 || !Directory.Exists(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PRIRATO", "Respaldos");
            Directory.CreateDirectory(folder);
            // The file name is the prefix followed by the local time as yyyyMMdd-HHmm, with the
            // .sicobak extension.
            var path = Path.Combine(folder, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmm}.sicobak");
            BackupHelper.CreateLocalOnlyBackup(path);
            return path;
        }

        public void OpenWebPanel()
        {
            // A failure to launch the browser is only logged, so the wizard is not interrupted.
            try
            {
                Process.Start(new ProcessStartInfo("https://cloudpanel.example") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("AsistenteNube", "PanelWeb", "No se pudo abrir el panel web.", resultado: "FALLA",
                    extra: new Dictionary<string, string?> { ["ExceptionType"] = ex.GetType().Name });
            }
        }

        public void Restart() => App.Restart("AsistenteNube");

        /// <summary>Abre el asistente para conectar varias PC del negocio por la red (MySQL en la PC principal).</summary>
        internal void OpenLanWizard()
        {
            AppLog.Info("AsistenteRed", "Abrir", "Se abrió el asistente para conectar varias PC del local.");
            // The owner comes from Window.GetWindow. This method does not check permission itself;
            // the network button checks it before calling.
            var wizard = new MySqlLanWizardWindow(this) { Owner = Window.GetWindow(this) };
            wizard.ShowDialog();
        }

        private async void BtnAbrirAsistenteRed_Click(object sender, RoutedEventArgs e)
        {
            // The guard skips a repeated click while an earlier one on the same button is still
            // running.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Abrir asistente de red");
            if (accionUnica.Skipped) return;
            if (!await PermissionGuard.RequireAsync("Ajustes.BaseDeDatos", "configurar el servidor MySQL"))
                return;
            OpenLanWizard();
        }

        private void BtnConfiguracionManualRed_Click(object sender, RoutedEventArgs e)
        {
            _showManualLanSetup = !_showManualLanSetup;
            UpdateFields();
        }

        /// <summary>Muestra y copia el código de conexión de ESTA PC (MySQL principal) para pegarlo en las demás.</summary>
        private async void BtnVerCodigoRed_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Ver código de red");
            if (accionUnica.Skipped) return;
            if (!await PermissionGuard.RequireAsync(
                    "Ajustes.BaseDeDatos", "ver el código de conexión de la red"))
                return;
            // The code is null when this PC has no address on the local network or no saved
            // password. The user is then sent back to the network wizard.
            var code = CurrentHostConnectionCode();
            if (code == null)
            {
                CustomMessageBox.ShowInfo(
                    "No se pudo armar el código: esta PC no tiene una dirección en la red del local o le falta la contraseña guardada. Volvé a correr «Conectar varias PC del local» en esta PC.",
                    "Código para otra PC");
                return;
            }
            ((IMySqlLanWizardHost)this).CopyToClipboard(code);
            CustomMessageBox.ShowInfo(
                code + "\n\nEl código ya quedó copiado. En la otra PC: Ajustes › Base de datos › «Conectar varias PC del local» › «Se conecta a la PC principal», y pegalo.",
                "Código para otra PC");
        }

        // ── Instalación guiada · rama 1 (MySQL en red) ──

        /// <summary>MySQL ya configurado como servidor LAN (este equipo es "Host").</summary>
        private static bool IsLocalMySqlHost =>
            string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Settings.Default.DbRole, "Host", StringComparison.OrdinalIgnoreCase);

        /// <summary>Hay datos MySQL guardados en este equipo (aunque se use en modo "Cliente" para entrar al host).</summary>
        private static bool IsLocalMySqlConfigured =>
            string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reutilizar el MySQL de esta PC: prueba la contraseña de root, mira si la base de PRIRATO
        /// ya tiene datos y si la clave guardada del usuario de la app todavía entra.
        /// </summary>
        async Task<LanReuseCheck> IMySqlLanWizardHost.CheckExistingServerAsync(string rootPassword)
        {
            // Schema, app user and saved password of the network target. The saved password may be
            // null.
            var (schema, appUser, savedPassword) = LanTarget();
            // The inspection from InspectServer gives the service's port; without it 3306 is assumed.
            int port = _lanInspection?.PriratoPort ?? 3306;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await using var root = new MySqlConnection(
                    LanConnectionString("127.0.0.1", port, string.Empty, "root", rootPassword ?? string.Empty));
                await root.OpenAsync(cts.Token);

                bool schemaExists;
                await using (var cmd = new MySqlCommand(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @db", root))
                {
                    cmd.Parameters.AddWithValue("@db", schema);
                    // The schema name is passed as a parameter. A count above zero means the
                    // schema already exists.
                    schemaExists = Convert.ToInt32(await cmd.ExecuteScalarAsync(cts.Token)) > 0;
                }

                bool serverHasData = false;
                // A missing schema counts as an empty server, and nothing inside it is read.
                if (schemaExists)
                {
                    await root.ChangeDatabaseAsync(schema, cts.Token);
                    var side = await CloudMigrationGuard.ReadSideAsync(root, null, cts.Token);
                    // Unknown counts are not read as an empty server: that could overwrite data.
                    if (side.Users is null || side.BusinessRows is null)
                    {
                        return new LanReuseCheck(false, "No se pudo revisar el servidor",
                            $"No se pudo contar lo que tiene la base «{schema}» del MySQL de esta PC. Intentá de nuevo.",
                            false, false);
                    }
                    // Either a user or a business row is enough to treat the server as holding
                    // data. For example, 0 users and 12 rows gives true.
                    serverHasData = side.Users > 0 || side.BusinessRows > 0;
                }

                bool userExists;
                // mysql.user is read with root's rights. A matching user name on any host counts
                // as existing.
                await using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM mysql.user WHERE User = @user", root))
                {
                    cmd.Parameters.AddWithValue("@user", appUser);
                    userExists = Convert.ToInt32(await cmd.ExecuteScalarAsync(cts.Token)) > 0;
                }

                // SetUpServerAsync keeps the app password only when the saved one still works.
                _lanSavedPasswordWorks = savedPassword != null &&
                    await CanLogInAsync(LanConnectionString("127.0.0.1", port, schema, appUser, savedPassword));
                // The app password changes only when the app user exists and the saved password no
                // longer opens the schema. An existing user with no saved password therefore gives
                // true.
                bool changesAppPassword = userExists && !_lanSavedPasswordWorks;

                AppLog.Info("AsistenteRed", "Reutilizar", "Servidor MySQL de esta PC revisado.", "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Puerto"] = port.ToString(),
                        ["ConDatos"] = serverHasData ? "1" : "0",
                        ["CambiaClave"] = changesAppPassword ? "1" : "0"
                    });
                // Success carries empty title and detail texts, plus the two flags the wizard uses
                // to warn about existing data and a password change.
                return new LanReuseCheck(true, string.Empty, string.Empty, serverHasData, changesAppPassword);
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.AccessDenied)
            {
                AppLog.Advertencia("AsistenteRed", "Reutilizar", "MySQL rechazó la contraseña de root.", "FALLA");
                return new LanReuseCheck(false, "Contraseña de root incorrecta",
                    "MySQL rechazó la contraseña de root de esta PC. Revisala e intentá de nuevo: no se cambió nada en el servidor.",
                    false, false);
            }
            catch (Exception ex) when (ex is MySqlException or OperationCanceledException or SocketException)
            {
                AppLog.Advertencia("AsistenteRed", "Reutilizar", "No se pudo revisar el MySQL de esta PC.", "FALLA",
                    extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
                return new LanReuseCheck(false, "No se pudo revisar el servidor MySQL",
                    $"No se pudo entrar al MySQL de esta PC en el puerto {port}. Revisá que el servicio MySQLPRIRATO esté iniciado.\n\nDetalle: {ex.Message}",
                    false, false);
            }
        }

        /// <summary>
        /// Sube los datos de esta PC a la base de la cuenta Nube y deja la conexión guardada para
        /// el próximo inicio. true solo si la copia terminó y la conexión quedó guardada.
        /// </summary>
        private async Task<bool> MigrarNubeCoreAsync(Button? button = null)
        {
            // The permission check runs before the reentrancy check, so a refused permission never
            // touches _isMigratingNube.
            if (!await PermissionGuard.RequireAsync("Ajustes.BaseDeDatos", "migrar los datos a PRIRATO Nube"))
                return false;
            if (_isMigratingNube)
            {
                AppLog.Advertencia("ConfigurarBD", "MigrarNube", "Se ignoró una segunda migración a Nube porque ya había una en curso.", "IGNORADO");
                return false;
            }

            var alias = GetTrimmedText(txtCloudAlias) ?? string.Empty;
            // The API key typed in the panel is used, or the stored key when the field is empty.
            var apiKey = GetCloudApiKeyFromUiOrStored() ?? string.Empty;
            if (alias.Length == 0 || apiKey.Length == 0)
            {
                CustomMessageBox.ShowInfo("Ingresá el alias y la clave de activación de tu cuenta Nube.", "Faltan datos");
                return false;
            }

            // The wizard already asked; the manual button asks here.
            if (_wizardRun == null &&
                CustomMessageBox.Show(
                    $"Se subirán los datos de esta PC a la cuenta Nube '{alias}' y esta PC quedará conectada a la nube. ¿Desea continuar?",
                    "Migrar a Nube", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return false;

            // The flag and the disabled button are set only after confirmation. The finally block
            // below restores both on every exit path.
            _isMigratingNube = true;
            if (button != null) button.IsEnabled = false;
            string? snapshot = null;
            ShowLoading("Conectando con PRIRATO Nube...");
            try
            {
                var signEndpoint = GetCloudSignEndpointFromUiOrSettings();
                var isLocalEndpoint = CloudApiEndpointHelper.IsLocalEndpoint(signEndpoint);
                var baseUri = GetCloudBaseUriFromEndpoint(signEndpoint, out _);
                var fetch = await CloudSetupService.FetchTenantConfigAsync(
                    new Uri(baseUri, CloudConnectionMessages.TenantConfigPath(alias)),
                    apiKey,
                    CloudApiEndpointHelper.GetCloudHttpTimeout(TimeSpan.FromSeconds(15)));
                if (!fetch.IsOk)
                {
                    AppLog.Advertencia("ConfigurarBD", "MigrarNube", $"La consulta de la cuenta Nube falló: {fetch.Status}.", "FALLA");
                    HideLoading();
                    CustomMessageBox.ShowInfo(fetch.Message, fetch.Title);
                    return false;
                }

                var config = fetch.Config!;
                // SSL mode and the testing flag follow the same rule as CheckAsync, so the wizard
                // check and the migration open the database the same way.
                var sslMode = isLocalEndpoint
                    ? "None"
                    : (string.IsNullOrWhiteSpace(config.SslMode) ? (Settings.Default.DbSslMode ?? "Required") : config.SslMode);
                var cloudConnStr = BuildMySqlConnectionStringFromCloudConfig(
                    config.Host, config.Port, config.Database, config.User, config.Password,
                    sslMode, !isLocalEndpoint && CloudApiEndpointHelper.IsTestingEndpoint(signEndpoint));
                var cloudOpen = await TryOpenMySqlWithErrorAsync(cloudConnStr, TimeSpan.FromSeconds(8), "MigrarNube");
                if (cloudOpen != null)
                {
                    HideLoading();
                    CustomMessageBox.ShowInfo(
                        (cloudOpen.Advice ?? "No se pudo abrir la base de datos de tu cuenta Nube.") + "\n\nDetalle: " + cloudOpen.Detail,
                        "No se pudo abrir la base de la nube");
                    return false;
                }

                // A wizard run takes the wizard's branch. A manual run resolves it from the panel
                // or settings, and that can throw when the account lists only invalid branches.
                var branch = _wizardRun != null
                    ? WizardBranchSelection(config, _wizardRun)
                    : ResolveCloudBranchSelection(config, alias);
                // Returning here still runs the finally block, which hides the loading overlay and
                // resets the flag.
                if (branch.WasCancelled)
                    return false;

                // The migration reads a plain SQLite snapshot, not the live database. The finally
                // block deletes it whatever the outcome.
                snapshot = CreatePlainSqliteSnapshotForLegacyMigrator();
                var (productCount, imageCount) = await GetLocalProductImageCountsAsync(snapshot);
                // Plan limits are checked against the snapshot's product and image counts before
                // anything is written to the cloud.
                if (!ValidatePlanLimits(config, productCount, imageCount))
                    return false;

                // With one shared catalog for several branches only this PC's branch is replaced;
                // otherwise the whole account database receives the copy.
                bool useBranchMerge = CatalogModeOf(config) == "shared" && GetActiveCloudBranches(config).Count > 1;
                // The guard compares this PC's data with the cloud's data and can stop the
                // migration before any write.
                if (!await PassCloudMigrationGuardAsync(alias, cloudConnStr, branch, useBranchMerge, snapshot, null))
                    return false;

                HideLoading();
                panelProgress.Visibility = Visibility.Visible;
                progressBar.IsIndeterminate = true;
                txtProgress.Clear();
                txtProgress.AppendText("Iniciando migración a PRIRATO Nube..." + Environment.NewLine);
                var progress = CreateMigrationProgressReporter();

                // Images are prepared in the snapshot under the tenant alias before the rows are
                // copied. Image files are uploaded after the rows.
                await PrepareSqliteImagesForCloudTenantAsync(snapshot, alias, progress);
                await DatabaseMigrator.MigrateSqliteToMySqlAsync(
                    snapshot, cloudConnStr, progress, useBranchMerge ? branch.BranchId : null);
                await MigrarImagenesANubeAsync(cloudConnStr, progress, new CloudImageCredentials(signEndpoint, apiKey));

                // The connection is saved only after all three copy steps finish, so a failed copy
                // leaves the saved connection untouched.
                PersistPendingCloudConnection(new PendingCloudConnection(
                    alias, apiKey, config, signEndpoint, isLocalEndpoint, branch));
                App.ApplyCloudVersionPolicy(config.MinDesktopVersion, config.RecommendedDesktopVersion, "Cloud");
                // Same switch as JoinAsync: the new engine only takes effect after the restart.
                Settings.Default.AppMode = "Nube";
                Settings.Default.DbEngine = "MySql";
                Settings.Default.DbRole = "Client";
                Settings.Default.DbRestartPending = true;
                UserSettingsSaveHelper.TrySaveFromCaller(true);
                txtRestartMessage.Visibility = Visibility.Visible;

                AppLog.Info("ConfigurarBD", "MigrarNube", "Migración a Nube completa.", "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Alias"] = LogSanitizer.MaskAlias(alias),
                        ["BranchId"] = branch.BranchId.ToString(),
                        ["BranchMerge"] = useBranchMerge ? "1" : "0"
                    });
                if (_wizardRun == null)
                    CustomMessageBox.ShowInfo("Migración completa. Reinicie la aplicación para trabajar con PRIRATO Nube.", "Migración");
                return true;
            }
            catch (Exception ex)
            {
                HideLoading();
                // Plan-limit errors from the migration are handled by their own message. Only the
                // other errors reach the generic error report and the log.
                if (TryHandlePlanLimitMigration(ex, "ConfigurarBD", "MigrarNube"))
                    return false;

                ErrorReportHelper.ShowError(ex, "Error durante la migración a Nube. " + DatabaseMigrator.GetMigrationContextSummary(), "Migración");
                AppLog.Error("ConfigurarBD", "MigrarNube", "Error durante la migración a Nube.", ex, "FALLA",
                    extra: DatabaseMigrator.GetMigrationContextForLog());
                return false;
            }
            finally
            {
                HideLoading();
                if (snapshot != null)
                {
                    // Pools are cleared first so the snapshot file is no longer held by a pooled
                    // connection when it is deleted.
                    System.Data.SQLite.SQLiteConnection.ClearAllPools();
                    DeleteSqliteFiles(snapshot);
                }
                _isMigratingNube = false;
                if (button != null) button.IsEnabled = true;
                panelProgress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Refresca el panel de la nube conectada: plan, sucursales y PC que escribe sin conexión.
        /// Tras un fallo la consulta automática espera <see cref="AutomaticCloudRefreshFailureCooldown"/>.
        /// </summary>
        private async void UpdateCloudConnectedInfo()
        {
            // A refresh that starts while another is running returns at once, and the running one
            // keeps going.
            if (Interlocked.Exchange(ref _updatingCloudConnectedInfo, 1) == 1)
                return;

            // The source left by the previous refresh is cancelled and disposed before the new
            // 30-second one is installed.
            _cloudInfoRefreshCts?.Cancel();
            _cloudInfoRefreshCts?.Dispose();
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            _cloudInfoRefreshCts = cts;
            // Unloaded disposes the source, so the token is taken while it is alive.
            var token = cts.Token;
            try
            {
                var alias = Settings.Default.CloudAlias?.Trim() ?? string.Empty;
                var apiKey = CloudSecretsConfig.GetSignApiKey() ?? string.Empty;
                bool due;
                lock (CloudRefreshCooldownLock)
                    due = DateTime.UtcNow >= _nextAutomaticCloudRefreshUtc;

                CloudParamsDto? config = null;
                // With no alias, no key, or the cooldown still running, no request is made. config
                // stays null and the saved data is shown instead.
                if (due && alias.Length > 0 && apiKey.Length > 0)
                {
                    var signEndpoint = EnforceCloudEndpointForSettings(CloudSecretsConfig.GetSignEndpoint());
                    var baseUri = GetCloudBaseUriFromEndpoint(signEndpoint, out _);
                    var fetch = await CloudSetupService.FetchTenantConfigAsync(
                        new Uri(baseUri, CloudConnectionMessages.TenantConfigPath(alias)),
                        apiKey,
                        CloudApiEndpointHelper.GetCloudHttpTimeout(TimeSpan.FromSeconds(15)),
                        null,
                        token);
                    if (fetch.IsOk)
                        config = fetch.Config;
                    else
                        AppLog.Advertencia("ConfigurarBD", "RefrescarNube", $"La consulta de la cuenta Nube falló: {fetch.Status}.", "FALLA");

                    // Success sets the next refresh time to DateTime.MinValue, so the next refresh
                    // is due at once. Failure pushes it to now plus the failure cooldown.
                    lock (CloudRefreshCooldownLock)
                        _nextAutomaticCloudRefreshUtc = config == null
                            ? DateTime.UtcNow + AutomaticCloudRefreshFailureCooldown
                            : DateTime.MinValue;
                }

                // A cancelled refresh stops before it touches the panel.
                if (token.IsCancellationRequested)
                    return;

                if (config != null)
                {
                    await UpdateDetectedPlanAsync(config);
                    // The branch is resolved again against the fresh config and pushed into the
                    // panel.
                    SyncCloudBranchSelectionToPanel(config, ResolveCloudBranchSelection(config, alias), "RefrescarNube");
                }
                else
                {
                    // Without fresh data the saved plan name is shown without limits, and the
                    // branch list is cleared and then loaded from the current database.
                    if (!string.IsNullOrWhiteSpace(Settings.Default.CloudPlanName))
                        SetPlanInfo(Settings.Default.CloudPlanName, null);
                    UpdateCloudBranchPanel(null);
                    await TryLoadCloudBranchesFromCurrentDbAsync();
                }

                // The offline-writer panel is refreshed with the same token in both cases.
                await RefreshOfflineWriterPanelAsync(token);
            }
            catch (OperationCanceledException)
            {
                // El panel se cerró o llegó otra actualización.
            }
            catch (Exception ex)
            {
                AppLog.Error("ConfigurarBD", "RefrescarNube", "No se pudo actualizar la información de la nube conectada.", ex);
            }
            finally
            {
                // The flag is released in finally, so a failed or cancelled refresh does not block
                // later ones.
                Interlocked.Exchange(ref _updatingCloudConnectedInfo, 0);
            }
        }

        /// <summary>
        /// Endpoint de firma a usar: el escrito en el panel si hay uno; si no, el guardado.
        /// </summary>
        private string GetCloudSignEndpointFromUiOrSettings()
        {
            var fromUi = GetTrimmedText(txtS3SignEndpoint);
            // An endpoint typed in the panel goes through the UI rule. An empty field falls back
            // to the saved endpoint under the settings rule.
            return !string.IsNullOrWhiteSpace(fromUi)
                ? EnforceCloudEndpointForUi(fromUi, "Uso")
                : EnforceCloudEndpointForSettings(CloudSecretsConfig.GetSignEndpoint());
        }

        /// <summary>
        /// Base de la API (esquema y host) del endpoint de firma. Si el endpoint está vacío o no es
        /// una URL absoluta se usa la base de producción y <paramref name="usedFallback"/> es true.
        /// </summary>
        private static Uri GetCloudBaseUriFromEndpoint(string? signEndpoint, out bool usedFallback)
        {
            // The flag is true for a null, blank or non-absolute endpoint. The helper receives the
            // production base as its default in either case.
            usedFallback = string.IsNullOrWhiteSpace(signEndpoint) ||
                           !Uri.TryCreate(signEndpoint, UriKind.Absolute, out _);
            return CloudApiEndpointHelper.GetBaseUriFromSignEndpoint(signEndpoint ?? string.Empty, new Uri(DefaultCloudApiBaseUrl));
        }

        private static bool IsDefaultCloudEndpoint(string? endpoint)
            => !string.IsNullOrWhiteSpace(endpoint)
               && (string.Equals(endpoint.Trim().TrimEnd('/'), DefaultCloudSignEndpoint, StringComparison.OrdinalIgnoreCase)
                   || CloudApiEndpointHelper.IsProductionEndpoint(endpoint));

        /// <summary>
        /// Un endpoint local (localhost) solo se acepta en modo diagnóstico, el mismo que muestra el
        /// selector de entorno.
        /// </summary>
        private static bool IsLocalEndpointAllowedByEnv()
            => CloudApiEndpointHelper.IsCloudEnvironmentSelectorEnabled();

        private bool IsTestingEndpointSelectedInUi()
            => string.Equals((cmbCloudEnvironment?.SelectedItem as ComboBoxItem)?.Tag?.ToString(), "testing", StringComparison.OrdinalIgnoreCase);

        private static bool TryGetCurrentCloudDbHost(out string host)
        {
            // Null from settings becomes empty, so the out value is never null even when the
            // method returns false.
            host = CloudSecretsConfig.GetDbHost() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(host);
        }

        /// <summary>Sucursales válidas de la cuenta (Id positivo, sin repetir), la principal primero.</summary>
        private static List<CloudBranchInfo> GetActiveCloudBranches(CloudParamsDto? config)
            => (config?.Branches ?? new List<CloudBranchInfo>())
                .Where(b => b != null && b.Id > 0)
                .GroupBy(b => b.Id)
                .Select(g => g.First())
                .OrderByDescending(b => b.IsPrimary)
                .ThenBy(b => b.Id)
                .ToList();

        /// <summary>
        /// Sucursal a la que queda fija esta PC: para la cuenta ya conectada, la elegida en el panel o
        /// la guardada; si no, la principal. Sin sucursales la cuenta usa la 1.
        /// Lanza InvalidOperationException si la cuenta informa sucursales pero ninguna es válida.
        /// </summary>
        private CloudBranchSelectionResult ResolveCloudBranchSelection(CloudParamsDto config, string alias)
        {
            var catalogMode = CatalogModeOf(config);
            var branches = GetActiveCloudBranches(config);
            // A config with no branch list gets branch 1, named after the business or the alias. A
            // list that has entries but no valid one throws instead.
            if (branches.Count == 0)
            {
                if (config.Branches is { Count: > 0 })
                    throw new InvalidOperationException("La cuenta Nube no informó ninguna sucursal válida. Escribinos a soporte.");
                return new CloudBranchSelectionResult
                {
                    BranchId = 1,
                    BranchName = string.IsNullOrWhiteSpace(config.Nombre) ? alias : config.Nombre.Trim(),
                    CatalogMode = catalogMode,
                    WasAutoSelected = true
                };
            }

            // The panel and the stored id belong to the connected account, so they only count for
            // that same alias.
            CloudBranchInfo? chosen = null;
            // Compared without case and after trimming the stored alias. For a different account
            // the panel and the stored id are ignored and the primary branch is used.
            if (string.Equals(Settings.Default.CloudAlias?.Trim(), alias, StringComparison.OrdinalIgnoreCase))
            {
                if (cmbCloudBranchConnected?.SelectedItem is CloudBranchInfo picked)
                    chosen = branches.FirstOrDefault(b => b.Id == picked.Id);
                chosen ??= branches.FirstOrDefault(b => b.Id == Settings.Default.CloudBranchId);
            }

            // With no matching choice the first valid branch is used, which is the primary when
            // there is one, and WasAutoSelected is true.
            var selected = chosen ?? branches[0];
            return new CloudBranchSelectionResult
            {
                BranchId = selected.Id,
                BranchName = selected.Name,
                CatalogMode = catalogMode,
                WasAutoSelected = chosen == null
            };
        }

        /// <summary>Guarda el CA del certificado de la cuenta y lo deja como CA de la conexión.</summary>
        private static void PersistCloudCaPem(string alias, string? caPem, string context)
        {
            try
            {
                // When Save returns null, the connection's current CA setting is left unchanged.
                var savedCa = CloudCaStore.Save(alias, caPem, null);
                if (savedCa != null)
                    CloudSecretsConfig.SetDbSslCa(savedCa);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                AppLog.Advertencia("ConfigurarBD", context, "No se pudo guardar el CA de la Nube: " + ex.Message, "FALLA");
            }
        }

        /// <summary>
        /// Código de plan por sus límites: el del catálogo con los mismos tres límites, «custom» si
        /// ninguno coincide, null si la cuenta no informa límites.
        /// </summary>
        private static string? InferPlanCodeFromLimits(CloudParamsDto cloudConfig)
        {
            // A config with no plan limits gives null, so "custom" is only reported when limits
            // exist but match no catalog entry.
            if (!HasAnyPlanLimit(cloudConfig))
                return null;
            var name = MatchPlanName(BuildFallbackPlans(), cloudConfig);
            // A matching name has "Plan " removed and is lowercased. For example, "Plan X" gives
            // "x".
            return name == null ? "custom" : name.Replace("Plan ", string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>Direcciones de la subred de esta PC (x.y.z.1 a x.y.z.254), sin las propias.</summary>
        private static IEnumerable<string> EnumerateLanScanTargets()
        {
            // This is an iterator, so the subnet and the local addresses are read on the first
            // enumeration, not when the method is called.
            var subnetBaseIp = DetermineLocalSubnetBaseIp();
            var own = GetLocalIpv4Strings();
            for (int i = 1; i <= 254; i++)
            {
                // The base is joined to the number by string concatenation, so it must end with
                // the separator dot. This yields up to 254 addresses, fewer when this PC owns any
                // of them.
                var ip = subnetBaseIp + i;
                if (!own.Contains(ip))
                    yield return ip;
            }
        }
    }
}
