/*
 * Runs application startup and the process-wide state around it. The static constructor runs
 * first. It registers legacy code-page encodings, strips download marks from bundled binaries and
 * claims a named mutex so only one instance runs. It also installs class handlers that change
 * caret, combo-box and Escape behaviour in every window. OnStartup then works through a fixed
 * chain of gates: settings, cloud reconnection, engine choice, database preparation, host and
 * services, license, legal acceptance, schema setup, admin, login, business country, main window
 * and background work; any gate that fails ends with Shutdown. Static counters and events let
 * other code mark sale-critical and mirror-sensitive operations and broadcast price, stock and
 * compatibility changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Net;          // HttpStatusCode
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Services;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = sistemaStock.Helpers.CustomMessageBox;
using Timer = System.Threading.Timer;

namespace sistemaStock
{
    public partial class App : Application
    {
        private const string DefaultCloudSignEndpoint = "https://api.cloud-sign.example/api/v1/sign";

        private static bool _cloudVersionNoticeShown;
        private static bool _duplicateInstallationsPromptShown;
        private static readonly TimeSpan CompatibilityRefreshInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan CompatibilityRefreshInitialDelay = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan CompatibilityRefreshFailureBackoff = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan CompatibilityRefreshMaxFailureBackoff = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan CompatibilityRefreshFailureLogCooldown = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan CompatibilityDeviceWriteInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Initial and maximum count of one, so at most one caller holds this lock at a time.
        /// </summary>
        private static readonly SemaphoreSlim CompatibilityRefreshLock = new(1, 1);
        private static Version _mySqlVersionFloor;
        private static string _mySqlVersionFloorDeviceName;
        private static DateTime? _mySqlVersionFloorUpdatedAt;
        /// <summary>
        /// Assigned in OnStartup only after the host has started, so anything reading it earlier in
        /// startup sees null despite the null-forgiving initializer.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; } = null!;
        public static ClientCompatibilityStatus CompatibilityStatus { get; private set; } =
            ClientCompatibilityStatus.UpToDate(new Version(0, 0, 0, 0));
        /// <summary>
        /// Mirrors RequiresUpdate of the current status, so it changes whenever
        /// SetCompatibilityStatus stores a new status.
        /// </summary>
        public static bool HasCompatibilityRestrictions => CompatibilityStatus.RequiresUpdate;
        /// <summary>
        /// Arguments are barcode, new price and price-list id, in the order
        /// RaiseProductPriceChanged passes them.
        /// </summary>
        public static event Action<string, decimal, int>? ProductPriceChanged;
        public static event Action? StockLevelsChanged;
        public static event Action? VariantSuggestionsChanged;
        public static event Action<ClientCompatibilityStatus>? CompatibilityStatusChanged;
        /// <summary>
        /// Raised only when the sale-critical counter goes from zero to one, not for nested or
        /// overlapping operations.
        /// </summary>
        public static event Action<string>? SaleCriticalOperationStarted;
        /// <summary>
        /// Raised on every BeginSaleCriticalOperation call, but only on the first of overlapping
        /// BeginMirrorSensitiveOperation calls.
        /// </summary>
        public static event Action<string>? MirrorSensitiveOperationStarted;
        private static string _startupCloudCountryCode;
        private static bool _startupCloudConfigLoaded;

        /// <summary>
        /// Together with the administrator role, decides whether
        /// EnsureBusinessCountryAfterLoginAsync may open the country picker instead of refusing the
        /// session.
        /// </summary>
        private bool _canSelectBusinessCountry;

        private static Version _cloudMinDesktopVersion;
        private static string _cloudMinVersionSource;
        private static DateTime _lastCompatibilityRefreshUtc = DateTime.MinValue;
        private static DateTime _nextCompatibilityRefreshAttemptUtc = DateTime.MinValue;
        private static DateTime _lastCompatibilityRefreshFailureLogUtc = DateTime.MinValue;
        private static DateTime _lastCompatibilityDeviceWriteUtc = DateTime.MinValue;
        private static int _compatibilityRefreshConsecutiveFailures;
        private static int _compatibilityRefreshTimerRunning;
        private static string? _lastCompatibilityDeviceWriteName;
        private static string? _lastCompatibilityDeviceWriteVersion;
        private static string? _lastCompatibilityRequiredVersion;
        private IHost? _host;
        private AfipQueueService? _afipQueueService;
        private CancellationTokenSource? _afipQueueCts;
        private LeyendaFiscalRefreshService? _leyendaFiscalRefreshService;
        private bool _leyendaFiscalRefreshStarted;
        private bool _afipQueueStarted;
        private CloudOfflineRuntimeService? _afipReplayRuntimeSubscription;
        private Timer? _compatibilityRefreshTimer;
        private UiResponsivenessMonitor? _uiResponsivenessMonitor;
        private Timer? _uiWatchdogTimer;
        private System.Windows.Threading.DispatcherTimer? _uiHeartbeatTimer;
        private volatile bool _uiStallAttentionProbed;
        private int _uiWatchdogBusy;
        private volatile string? _uiStallSendProbe;
        private string? _startupUserConfigRecoveryNotice;
        private string? _startupPendingRestoreNotice;
        private string? _startupUpdateInstallNotice;
        /// <summary>
        /// These three paths are filled by PrepareLocalSqliteDatabase and stay null when the engine
        /// is MySQL.
        /// </summary>
        private string? _decryptedDbPath;
        private string? _encryptedDbPath;
        private string? _keyPath;   
        private byte[]? _dbKey;  
        /// <summary>
        /// Both files live in the local data directory and are assigned in OnStartup before the
        /// connection string is built.
        /// </summary>
        private string? _dbLockPath;
        private string? _pendingStockPath;
        /// <summary>
        /// Set together by ScheduleInstallerLaunchOnExit and cleared together by
        /// ClearInstallerLaunchOnExit.
        /// </summary>
        private string? _pendingInstallerLaunchPath;
        private string? _pendingInstallerTargetVersion;
        private string? _pendingInstallerSha256;
        private int _cierreEjecutado;
        /// <summary>
        /// Kept in a static field so the mutex stays referenced, and therefore owned, for the whole
        /// life of the process.
        /// </summary>
        private static Mutex _instanceMutex;
        /// <summary>
        /// The Global\ prefix places the mutex in the machine-wide kernel namespace, so instances
        /// started in other Windows sessions also see it.
        /// </summary>
        private const string InstanceMutexName = "Global\\PRIRATO_INSTANCE";

        /// <summary>
        /// Theme names in display order: one plain light theme, five tinted light themes, then
        /// seven dark ones.
        /// </summary>
        public static readonly string[] TemasDisponibles =
        {
            "Claro",
            "Claro-Rojizo",
            "Claro-Naranja",
            "Claro-Verde",
            "Claro-Violeta",
            "Claro-Rosa",
            "Oscuro-Azul",
            "Oscuro-Gris",
            "Oscuro-Rojizo",
            "Oscuro-Naranja",
            "Oscuro-Verde",
            "Oscuro-Violeta",
            "Oscuro-Rosa"
        };

        private System.Windows.Threading.DispatcherTimer? _demoTimer;
        private string? _demoKey;
        private DateTime? _demoExpiration;
        private DateTimeOffset? _demoValidatedAtUtc;
        private DateTimeOffset? _demoExpireAtUtc;
        private Stopwatch? _demoSessionStopwatch;
        private bool _demoSessionExpiredHandled;
        private bool _demoPowerModeSubscribed;
        private DateTimeOffset? _demoCierreDiferidoDesdeUtc;
        private int _demoActivacionAbierta;
        private DateTime? _fullLicenseExpiration;
        private int? _fullLicenseDaysLeft;
        private string? _fullLicenseStatus;
        private DateTimeOffset? _fullUpdatesUntilUtc;
        private static readonly DateTime DefaultFullLicenseExpiration =
            DateTime.SpecifyKind(new DateTime(2099, 12, 31, 0, 0, 0), DateTimeKind.Local);
        /// <summary>
        /// OnStartup appends a trailing slash before building the base Uri, so relative request
        /// paths resolve under this address instead of replacing its last segment.
        /// </summary>
        private const string DemoWebUrl = "https://vendor-portal.example/demo";
        private const string DemoRegistrySubkey = "Software\\\\prirato";
        private bool _afipHealthMonitorStarted;
        private AfipHealthMonitorService? _afipHealthMonitorService;
        private CancellationTokenSource? _afipHealthMonitorCts;

        // Limpieza defensiva de variables de entorno SMTP.
        private void CleanUpEnvironmentVariables()
        {
            // Every failure is swallowed, so an environment the user cannot write to never stops
            // startup.
            try
            {
                // Persistir credenciales heredadas antes de quitarlas del entorno.
                SenderEmailHelper.TryPersistLegacyEnvironmentSecrets();

                // Setting a variable to null deletes it, so after the loop these four names are
                // gone both for the user and for this process.
                foreach (var name in new[] { "SMTP_HOST", "SMTP_PORT", "SMTP_USER", "SMTP_PASS" })
                {
                    // The User target changes the stored per-user environment, so later processes
                    // also stop seeing the variable; the Process target clears this process's own
                    // copy.
                    Environment.SetEnvironmentVariable(name, null, EnvironmentVariableTarget.User);
                    Environment.SetEnvironmentVariable(name, null, EnvironmentVariableTarget.Process);
                }
            }
            catch (Exception)
            {
                // Best-effort: si no se puede, no es bloqueante.
            }
        }

        /// <summary>
        /// Read by TryUnblockBundledAssemblies for both the application folder and the runtimes
        /// tree.
        /// </summary>
        private static readonly string[] BundledExecutablePatterns = ["*.dll", "*.exe"];

        /// <summary>
        /// Runs once before any App member is used, so everything registered here is active before
        /// OnStartup. The elevation child check comes first so that a request for a child process
        /// is served before any other setup.
        /// </summary>
        static App()
        {
            MySqlSetupElevation.RunChildIfRequested();

            // Registrar provider de codificación para tener disponibles los
            // encodings legacy (cp1252, Windows-1252, latin1, etc.).
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            LogEncodingAvailability();

            // Runs in the static constructor so it happens ahead of the rest of startup.
            TryUnblockBundledAssemblies();

            // Test processes skip the install notice. Otherwise, when the notice reports an
            // installation in progress, the process exits with code 0 before the instance mutex is
            // claimed.
            if (!AppLog.IsTestProcess && UpdateInstallStartupNotice.ShowIfInstalling())
            {
                Environment.Exit(0);
            }

            TextBoxClearButtonHelper.EnsureRegistered();
            DataGridLayoutBehavior.EnsureInitialized();
            DataGridEditDismissBehavior.EnsureInitialized();
            RegisterGlobalEscapeCloseHandler();
            WindowShadowHelper.RegisterGlobalWindowShadow();
            WindowFrameBehavior.Register();
            UiTransitions.Register();
            UiZoom.Register();           
            // initiallyOwned is true, so the first process takes ownership at once; createdNew is
            // false when any other process already created the mutex.
            _instanceMutex = new Mutex(true, InstanceMutexName, out bool createdNew);
            // Test processes continue even when another instance holds the mutex.
            if (!createdNew && !AppLog.IsTestProcess)
            {
                MessageBox.Show(
                    "La aplicación ya se está ejecutando o se está cerrando.\nAguarde unos segundos y vuelva a intentarlo",
                    "PRIRATO en ejecución",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                    );
                // Environment.Exit ends the process immediately, before the application object
                // runs OnStartup.
                Environment.Exit(0);
            }

            // --- MANEJO GLOBAL DE FOCO ---

            // 1. Al recibir el foco, llevar el cursor al final del texto
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotKeyboardFocusEvent, new RoutedEventHandler((s, e) =>
            {
                // Empty text is skipped because the caret is already at position zero.
                if (s is TextBox tb && !string.IsNullOrEmpty(tb.Text))
                {
                    tb.CaretIndex = tb.Text.Length;
                }
            }));

            // 2. Al hacer clic por primera vez si no enfocado, robar el foco y llevar el cursor al final
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewMouseLeftButtonDownEvent, new System.Windows.Input.MouseButtonEventHandler((s, e) =>
            {
                // Acts only on the first click into an unfocused box; later clicks on a focused
                // box keep normal caret placement.
                if (s is TextBox tb && !tb.IsKeyboardFocusWithin)
                {
                    // Marking the click handled stops the box from moving the caret to the clicked
                    // character.
                    e.Handled = true; // Evitar que elija un caracter al azar
                    tb.Focus();       // Lanza el GotKeyboardFocus
                    
                    // Set again after Focus because the focus handler ran inside Focus, before
                    // this line.
                    tb.CaretIndex = tb.Text.Length;
                }
            }));
            // 3. Click único en cualquier parte del combo (borde incluido) siempre despliega la lista.
            EventManager.RegisterClassHandler(
                typeof(UIElement),
                UIElement.PreviewMouseLeftButtonDownEvent,
                new System.Windows.Input.MouseButtonEventHandler((s, e) =>
                {
                    // Registered for UIElement so it sees clicks on every element; anything that
                    // is not a ComboBox is ignored.
                    if (s is not ComboBox cb)
                        return;

                    // OriginalSource must be a DependencyObject for the ancestor search below, and
                    // only the left button opens the list.
                    if (e.OriginalSource is not DependencyObject originado ||
                        e.ChangedButton != System.Windows.Input.MouseButton.Left)
                        return;

                    // A combo that is already open is left alone, so a second click closes it
                    // through its own handling.
                    if (!cb.IsEnabled || !cb.IsHitTestVisible || cb.IsDropDownOpen)
                        return;

                    // Solo actúa si el clic cayó sobre este combo (no anidado en otro).
                    if (VisualTreeHelpers.FindAncestor<ComboBox>(originado) != cb)
                        return;

                    // In an editable combo only a click on the toggle button opens the list here;
                    // clicks on the text area go to the inner text box.
                    if (cb.IsEditable &&
                        VisualTreeHelpers.FindAncestor<System.Windows.Controls.Primitives.ToggleButton>(originado) is null)
                    {
                        // En editable, deja que el TextBox interno maneje el clic sobre el área de texto.
                        return;
                    }

                    // Focus comes before opening the list, and marking the click handled keeps the
                    // default mouse handling from acting on the same click again.
                    cb.Focus();
                    cb.IsDropDownOpen = true;
                    e.Handled = true;
                }));
        }

        /// <summary>Argumento de línea de comandos que convierte los PNG de ../Assets a WebP y sale.</summary>
        internal const string AssetConverterSwitch = "--convert-assets";

        /// <summary>
        /// Two nested folders under the user's local application data hold the local database, key,
        /// lock and pending-stock files.
        /// </summary>
        private static readonly string LocalDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraFen", "PRIRATO");

        /// <summary>
        /// Arranque: configuración y cultura, conexión a la base elegida, servicios, licencia y
        /// demo, aceptación legal, base de datos y país, administrador inicial, login y ventana
        /// principal; después, los chequeos diferidos.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Checked case-insensitively before any other startup step, so the asset conversion
            // runs with no configuration, database or window.
            if (e.Args.Any(a => string.Equals(a, AssetConverterSwitch, StringComparison.OrdinalIgnoreCase)))
            {
                Program.RunAssetConverter(e.Args);
                Shutdown(0);
                return;
            }

            BaseOnStartup(e);
            // Hasta que exista la ventana principal, cerrar un diálogo del arranque no termina el proceso.
            TrySetShutdownModeSafe(ShutdownMode.OnExplicitShutdown);
            // Subscribed after base startup, so exceptions thrown on the UI thread from this point
            // on reach the application's handler.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            TraceStartup("OnStartup");

            try
            {
                RunEnvironmentCleanup();
                ConfigureCultureAndEncryption();
                UpgradeSettingsIfNeeded();
                SanitizeMachineBoundSettingsForCurrentMachine();
                ResolvePreviousUpdateAttempt();
                CargarYAplicarTemaGuardado();
                WarnIfLowDiskSpace();

                // In cloud mode the configuration is loaded before the reconnect attempt, and a
                // failed reconnect ends the application before any local data directory work.
                bool cloudMode = DbConfigHelper.IsCloudMode;
                if (cloudMode)
                {
                    await TryBootstrapCloudConfigForStartupAsync();
                    if (!await TryReconnectCloudAtStartupAsync())
                    {
                        Shutdown(0);
                        return;
                    }
                }

                // Cloud mode always means MySQL. Otherwise only the setting value MySql, in any
                // letter case, selects MySQL, and any other value, including empty, falls back to
                // SQLite.
                string engine = cloudMode || string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase)
                    ? "MySql"
                    : "SQLite";
                // Created before migration and before the pending-stock and lock paths are derived
                // from it.
                Directory.CreateDirectory(LocalDataDirectory);
                // Datos de instalaciones anteriores a la carpeta de datos, con el directorio bloqueado.
                using (LocalDataMigrationCoordinator.BeginPreflight(LocalDataDirectory))
                    PriratoInstallMigrationDetector.Run(LocalDataDirectory);
                _pendingStockPath = Path.Combine(LocalDataDirectory, "pending-stock.json");
                _dbLockPath = Path.Combine(LocalDataDirectory, "db.lock");
                // Built before the host because the service registrations receive this string and
                // the engine name as fixed values.
                string connectionString = engine == "MySql"
                    ? BuildStartupMySqlConnectionString()
                    : PrepareLocalSqliteDatabase();

                // appsettings.json is optional and not reloaded, so a missing file leaves only the
                // default host configuration and later edits are not seen until restart.
                _host = Host.CreateDefaultBuilder(e.Args)
                    .ConfigureAppConfiguration(config => config
                        .SetBasePath(AppContext.BaseDirectory)
                        .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false))
                    .ConfigureServices((context, services) => StartupComposition.ConfigureServices(
                        services, context.Configuration, connectionString, engine, cloudMode,
                        CreateTlsCompatibleHttpHandler, new Uri(DemoWebUrl + "/")))
                    .Build();
                // The host must be started before ServiceProvider is published and the services
                // below are resolved.
                await _host.StartAsync();
                ServiceProvider = _host.Services;

                var dbHelper = ServiceProvider.GetRequiredService<IDatabaseHelper>();
                PointIntegrationFactory.Configure(new DbPointDatasetIdProvider(dbHelper));
                // The suspension handler is attached only when a cloud connection service is
                // registered.
                if (ServiceProvider.GetService<ICloudConnectionService>() is { } cloudConnection)
                    cloudConnection.TenantSuspended += CloudConnectionService_TenantSuspended;

                // La licencia (completa o demo) y la aceptación legal son obligatorias para seguir.
                if (!await EnsureLicenseAsync() || !await EnsureLegalAcceptanceAsync())
                {
                    Shutdown(0);
                    return;
                }

                try
                {
                    // The scope covers only schema setup; a busy SQLite file raises the dedicated
                    // exception caught below and ends startup after the notice.
                    using (SqliteStartupScope.Begin(RegistrarEtapaSqliteEnInicio))
                        await dbHelper.EnsureDatabaseSetupAsync();
                }
                catch (SqliteStartupBusyException ex)
                {
                    AvisarSqliteOcupadaEnInicio(ex.Stage, ex.Code, ex.Attempts, ex);
                    Shutdown(0);
                    return;
                }
                catch (MySqlException ex)
                {
                    // A MySQL error during setup lets startup continue only when the handler
                    // returns true.
                    if (!await HandleDatabaseErrorAsync(dbHelper, ex))
                    {
                        Shutdown(0);
                        return;
                    }
                }

                // Runs after the schema exists, because the regional profile, pending stock and
                // pending payments all read from the database.
                NotificarRescateDeBaseSiCorresponde();
                await ResolveBusinessRegionalProfileAsync(dbHelper);
                await ProcesarStockPendienteEnInicioAsync(dbHelper);
                await RecuperarCobrosPointEnInicioAsync(dbHelper);

                // Runs before the login window, so login always has an administrator account to
                // check against.
                if (!await EnsureInitialAdminSetupAsync(dbHelper, useGlobalUserCount: false))
                {
                    Shutdown(0);
                    return;
                }

                var login = new Ventanas.LoginWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                // Cancelling the dialog, or closing it without an authenticated user, ends the
                // application.
                if (login.ShowDialog() != true || login.AuthenticatedUser == null)
                {
                    Shutdown(0);
                    return;
                }

                SetCurrentUser(login.AuthenticatedUser);
                if (!await EnsureBusinessCountryAfterLoginAsync() || !await ResolvePausedPromotionAfterLoginAsync())
                {
                    Shutdown(0);
                    return;
                }

                var main = new Ventanas.MainWindow();
                // Assigned and the shutdown mode switched before Show, so from here on closing the
                // main window ends the process.
                MainWindow = main;
                TrySetShutdownModeSafe(ShutdownMode.OnMainWindowClose);
                main.Show();
                if (IsDemo)
                    StartDemoTimer();

                StartCompatibilityRefreshTimer();
                StartUiWatchdog();
                // These four tasks are discarded on purpose; their exceptions are not seen by this
                // try block, which has already moved on.
                _ = RunPostLoginWarmups();
                _ = StartAfipQueueDeferred();
                _ = PrecargarPreferenciaVistaStockAsync();
                _ = MaybeWarnAboutDuplicateInstallationsAsync(main);
                // The two admin offers are awaited one after the other while the main window is
                // already visible.
                await MaybeOfferRecoveryEmailForAdminAsync(main);
                await MaybeOfferAutomaticBackupPasswordForAdminAsync(main);
                AppLog.Info("Startup", "InicioCompleto", "PRIRATO terminó de iniciar.", "OK");
            }
            catch (Exception ex) when (SqliteCorruptionHelper.FindRecoveryRequiredError(ex) is { } recovery)
            {
                // Base local dañada o con otra clave: la pantalla de recuperación deja importar una
                // copia o empezar sin datos, y PRIRATO vuelve a abrir sobre la base resultante.
                AppLog.Critico("Startup", "SqliteRecuperacion", "La base local necesita recuperación antes de iniciar.", ex, "FALLA");
                var recoveryWindow = new Ventanas.SqliteRecoveryWindow(recovery.DatabasePath, false, recovery.LocalDataLikelyCopied)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                // Restarts when the recovery window succeeds or a restart has been flagged in
                // settings; otherwise the application exits with code -1.
                if (recoveryWindow.ShowDialog() == true || Settings.Default.DbRestartPending)
                    RestartForDatabaseRecovery("BaseSQLiteDañada.Inicio");
                else
                    Shutdown(-1);
            }
            catch (Exception ex)
            {
                AppLog.Critico("Startup", "OnStartup", "No se pudo iniciar PRIRATO.", ex, "FALLA");
                ShowUnhandledExceptionMessage(ex, "Error al iniciar PRIRATO");
                Shutdown(-1);
            }
        }

        /// <summary>
        /// Licencia completa guardada: se valida en línea (o con el caché sin conexión). Demo
        /// guardada: se valida y, vencida, se ofrece la licencia completa; una demo ya usada en
        /// este equipo no se vuelve a dar. Sin nada guardado se pide la clave.
        /// </summary>
        private async Task<bool> EnsureLicenseAsync()
        {
            string savedFullKey = Settings.Default.LicenseKey?.Trim();
            // Keys that look like demo keys are skipped here even when marked validated, so they
            // always go through the demo path below.
            if (Settings.Default.LicenseValidated && !string.IsNullOrWhiteSpace(savedFullKey)
                && !DemoAvisosPolicy.EsClaveDemo(savedFullKey))
            {
                return await ValidateFullKeyAsync(savedFullKey, activate: false);
            }

            string storedKey = LicenseStorageHelper.LoadLicense();
            if (DemoAvisosPolicy.EsClaveDemo(storedKey))
            {
                _demoKey = storedKey;
                if (await ValidateStoredDemoAsync(storedKey))
                    return true;

                // A demo that fails validation is removed from storage before the full-license
                // offer, so the next start does not try it again.
                ClearStoredDemoLicense();
                return await ShowDemoExpiredOfferAsync();
            }

            if (DemoWasConsumed)
                return await ShowDemoExpiredOfferAsync();

            while (true)
            {
                string key = InputDialog.Prompt("Activar PRIRATO", "Ingresá tu clave de licencia o de demo:", "", false, null, null, null);
                if (key == null)
                    return false;

                key = key.Trim();
                if (key.Length == 0)
                    continue;

                if (DemoAvisosPolicy.EsClaveDemo(key))
                {
                    if (await ValidateDemoKeyAsync(key, showWelcome: true))
                    {
                        _demoKey = key;
                        LicenseStorageHelper.SaveLicense(key);
                        return true;
                    }
                }
                else if (await ValidateFullKeyAsync(key, activate: true))
                {
                    return true;
                }

                // Without this check, a shutdown begun during validation would keep the prompt
                // loop asking for keys.
                var dispatcher = Dispatcher;
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return false;
            }
        }

        /// <summary>
        /// La demo guardada se revalida con el servidor; sin conexión sirve el caché vigente de la
        /// última validación, y si tampoco hay caché se avisa y no se abre.
        /// </summary>
        private async Task<bool> ValidateStoredDemoAsync(string key)
        {
            try
            {
                return await CheckDemoValidityAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException || IsLicenseRequestTimeout(ex) || ex is TimeoutException)
            {
                if (TryUseStoredDemoOfflineCache(key, ex).CanUse)
                    return true;

                HandleDemoConnectivityIssue(ex);
                _demoKey = null;
                Shutdown(0);
                return false;
            }
        }

        /// <summary>
        /// Una base sin país confirmado no opera: un administrador lo elige antes de seguir; otro
        /// usuario recibe el aviso y la sesión se cierra.
        /// </summary>
        private async Task<bool> EnsureBusinessCountryAfterLoginAsync()
        {
            if (BusinessRegion.IsConfigured)
                return true;

            if (_canSelectBusinessCountry && DatabaseHelper.IsAdministradorRole(CurrentUser?.Role))
            {
                var seleccion = new Ventanas.SeleccionarPaisNegocioWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                if (seleccion.ShowDialog() == true && !string.IsNullOrWhiteSpace(seleccion.SelectedCountryCode))
                {
                    await FinalizeResolvedBusinessRegionAsync();
                    return BusinessRegion.IsConfigured;
                }

                return false;
            }

            MessageBox.Show(
                "El país del negocio todavía no está configurado. Un administrador tiene que iniciar sesión y elegirlo antes de operar.",
                "País del negocio",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Base SQLite local cifrada en %LocalAppData%\JalraFen\PRIRATO; trae los archivos de
        /// instalaciones anteriores y, si el cifrado está dañado pero la copia descifrada es sana,
        /// lo rehace.
        /// </summary>
        private string PrepareLocalSqliteDatabase()
        {
            _decryptedDbPath = Path.Combine(LocalDataDirectory, "database.db");
            _encryptedDbPath = Path.Combine(LocalDataDirectory, "database.db.enc");
            _keyPath = Path.Combine(LocalDataDirectory, "dbkey.dat");
            // Un respaldo importado queda preparado hasta este reinicio: se aplica antes de abrir la base.
            if (BackupHelper.ApplyPendingRestoreIfPresent())
            {
                Settings.Default.DbRestartPending = false;
                UserSettingsSaveHelper.TrySaveFromCaller(true);
            }
            ImportLegacyDatabaseArtifacts(LocalDataDirectory, _decryptedDbPath, _encryptedDbPath, _keyPath);
            SecureSqliteDatabase.EnsureProviderInitialized();
            var key = EnsureDatabaseKey();
            try
            {
                return SecureSqliteDatabase.EnsureMainDatabase(LocalDataDirectory, _decryptedDbPath, _encryptedDbPath, _keyPath, key);
            }
            catch (Exception ex) when (TryRecoverCorruptedEncryptedDatabase(ex))
            {
                return SecureSqliteDatabase.EnsureMainDatabase(LocalDataDirectory, _decryptedDbPath, _encryptedDbPath, _keyPath, key);
            }
        }

        /// <summary>
        /// MySQL de la red o de la Nube según la configuración efectiva; un servidor en esta PC o
        /// en la red local va sin SSL.
        /// </summary>
        private static string BuildStartupMySqlConnectionString()
        {
            var config = DbConfigHelper.GetEffectiveMySqlConfig();
            var builder = new MySqlConnectionStringBuilder
            {
                Server = config.Host,
                Port = (uint)config.Port,
                Database = config.Database,
                UserID = config.User,
                Password = config.Password,
                AllowPublicKeyRetrieval = true,
                TreatTinyAsBoolean = false
            };

            if (!config.IsCloudMode && IsLocalHost(config.Host))
                builder.SslMode = MySqlSslMode.None;
            else if (Enum.TryParse<MySqlSslMode>(Settings.Default.DbSslMode, true, out var sslMode))
                builder.SslMode = sslMode;

            return builder.ConnectionString;
        }

        /// <summary>
        /// Una falla de SQLite que exige detener la base (corrupción) durante el uso: se avisa y
        /// PRIRATO se reinicia en modo recuperación, conservando el archivo dañado.
        /// </summary>
        private static void ApplyDatabaseRecoveryPolicyAfterSqliteFailure()
        {
            if (IsRestarting)
                return;

            AppLog.Critico("BaseDatos", "SqliteDetenida", "La base local está dañada; se reinicia para recuperarla.",
                new InvalidOperationException(SqliteCorruptionHelper.BuildRuntimeError()), "FALLA");
            MessageBox.Show(SqliteCorruptionHelper.BuildRuntimeError(), "Base de datos dañada", MessageBoxButton.OK, MessageBoxImage.Error);
            RestartForDatabaseRecovery("BaseSQLiteDañada.Uso");
        }

        /// <summary>
        /// Stock reservado que quedó guardado en disco por un cierre anterior; solo vale si se
        /// guardó contra esta misma base, motor y sucursal.
        /// </summary>
        private (List<(int ProductId, decimal Quantity)> items, List<string> cloudCartIds)? TryLoadPendingStockQueueFromFile()
        {
            if (string.IsNullOrEmpty(_pendingStockPath) || !File.Exists(_pendingStockPath))
                return null;

            try
            {
                var payload = JsonSerializer.Deserialize<PendingStockPayload>(File.ReadAllText(_pendingStockPath));
                if (payload == null)
                    return null;

                if (!PendingStockContextMatches(payload))
                {
                    AppLog.Advertencia("Stock", "StockPendienteOtroContexto",
                        "El stock pendiente guardado pertenece a otra base o sucursal; no se aplica.", "OMITIDO");
                    return null;
                }

                var items = (payload.Items ?? new List<PendingStockItem>())
                    .Where(i => i.Cantidad != 0)
                    .Select(i => (i.ProductoId, i.Cantidad))
                    .ToList();
                return (items, payload.CloudCartIds ?? new List<string>());
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                AppLog.Advertencia("Stock", "LeerStockPendiente", "No se pudo leer el stock pendiente guardado.", "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name });
                return null;
            }
        }

        /// <summary>
        /// Called from the static constructor, so it applies to every window the application
        /// creates.
        /// </summary>
        private static void RegisterGlobalEscapeCloseHandler()
        {
            EventManager.RegisterClassHandler(
                typeof(Window),
                System.Windows.Input.Keyboard.KeyDownEvent,
                new System.Windows.Input.KeyEventHandler(HandleWindowEscapeKeyDown));
        }

        /// <summary>
        /// Escape with no modifiers closes any visible window except the main window. It is left
        /// alone when already handled or when a focused combo or date picker has its drop-down
        /// open, so Escape closes the drop-down first. Handled is set before Close so no other
        /// handler also reacts to the key.
        /// </summary>
        private static void HandleWindowEscapeKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Handled || e.Key != System.Windows.Input.Key.Escape || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None)
                return;

            if (sender is not Window window || window is Ventanas.MainWindow || !window.IsVisible)
                return;

            if (System.Windows.Input.Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true }
                || System.Windows.Input.Keyboard.FocusedElement is DatePicker { IsDropDownOpen: true })
                return;

            e.Handled = true;
            window.Close();
        }

        /// <summary>
        /// Only on Windows. Covers top-level DLL and EXE files in the application folder, then
        /// every level under runtimes. Any exception during enumeration silently ends the whole
        /// pass, and a missing runtimes folder ends it after the first part.
        /// </summary>
        private static void TryUnblockBundledAssemblies()
        {
            if (!OperatingSystem.IsWindows())
                return;

            try
            {
                var baseDirectory = AppContext.BaseDirectory;

                foreach (var pattern in BundledExecutablePatterns)
                {
                    foreach (var filePath in Directory.EnumerateFiles(
                        baseDirectory,
                        pattern,
                        SearchOption.TopDirectoryOnly))
                    {
                        TryUnblockFile(filePath);
                    }
                }

                var runtimesDirectory = Path.Combine(baseDirectory, "runtimes");
                if (!Directory.Exists(runtimesDirectory))
                    return;

                foreach (var pattern in BundledExecutablePatterns)
                {
                    foreach (var filePath in Directory.EnumerateFiles(
                        runtimesDirectory,
                        pattern,
                        SearchOption.AllDirectories))
                    {
                        TryUnblockFile(filePath);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void TryUnblockFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return;

            // The colon suffix addresses the NTFS alternate data stream that holds the download
            // zone mark; deleting it removes only the mark, not the file.
            var zoneIdentifierPath = filePath + ":Zone.Identifier";
            try
            {
                File.Delete(zoneIdentifierPath);
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The event is raised on the calling thread, so subscribers that touch UI must be invoked
        /// from the UI thread or marshal there themselves.
        /// </summary>
        public static void SetCompatibilityStatus(ClientCompatibilityStatus status)
        {
            CompatibilityStatus = status;
            _ = status.RequiresUpdate;
            CompatibilityStatusChanged?.Invoke(status);
        }

        /// <summary>
        /// Active while at least one sale-critical operation has begun and its count has not
        /// returned to zero.
        /// </summary>
        public static bool IsSaleCriticalOperationActive =>
            Volatile.Read(ref _criticalSaleOperationCount) > 0;

        /// <summary>
        /// Returns null when no operation is active or no start time was recorded. The time is
        /// taken only when the counter goes from zero to one, so it reflects the first of
        /// overlapping operations.
        /// </summary>
        public static DateTime? SaleCriticalOperationActiveSinceUtc
        {
            get
            {
                if (!IsSaleCriticalOperationActive)
                    return null;

                var ticks = Volatile.Read(ref _criticalSaleOperationStartedUtcTicks);
                return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : null;
            }
        }

        /// <summary>
        /// Any active sale-critical operation also counts as mirror-sensitive, even though it never
        /// increments the mirror counter.
        /// </summary>
        public static bool IsMirrorSensitiveOperationActive =>
            IsSaleCriticalOperationActive || Volatile.Read(ref _mirrorSensitiveOperationCount) > 0;

        private static PausedPromotionHold? _pausedPromotionHold = null;
        private static DateTime _pausedPromotionEvaluatedUtc = DateTime.MinValue;
        private static volatile bool _pausedPromotionConfirmed = false;
        private static volatile bool _pausedPromotionStartupGateCompleted = false;
        private static int _pausedPromotionDialogOpen;
        private static int _postLoginWarmupsStarted;
        private static int _criticalSaleOperationCount;
        private static int _mirrorSensitiveOperationCount;
        /// <summary>
        /// Stored as ticks in a long so Volatile reads and writes replace the whole value in one
        /// step.
        /// </summary>
        private static long _lastInteractiveStockLoadUtcTicks;
        private static readonly TimeSpan StockDeferredWarmupSkipWindow = TimeSpan.FromMinutes(2);

        private static long _criticalSaleOperationStartedUtcTicks;

        public static void MarkInteractiveStockLoadCompleted()
        {
            Volatile.Write(ref _lastInteractiveStockLoadUtcTicks, DateTime.UtcNow.Ticks);
        }

        public static bool HasRecentInteractiveStockLoad()
        {
            return WasInteractiveStockLoadRecent(StockDeferredWarmupSkipWindow);
        }

        /// <summary>
        /// Zero ticks means no load has been recorded. Example with a two-minute window: a load at
        /// 10:00:00 UTC checked at 10:01:30 gives 90 seconds, so true; checked at 10:02:01 it gives
        /// false.
        /// </summary>
        private static bool WasInteractiveStockLoadRecent(TimeSpan window)
        {
            var ticks = Volatile.Read(ref _lastInteractiveStockLoadUtcTicks);
            if (ticks <= 0)
                return false;

            var loadedAtUtc = new DateTime(ticks, DateTimeKind.Utc);
            return DateTime.UtcNow - loadedAtUtc <= window;
        }

        /// <summary>
        /// Interlocked.Increment lets concurrent callers count correctly. Only the call that takes
        /// the count from zero to one records the start time and raises
        /// SaleCriticalOperationStarted, and subscriber exceptions are swallowed. The
        /// mirror-sensitive notification is sent on every call.
        /// </summary>
        public static IDisposable BeginSaleCriticalOperation(string reason)
        {
            if (Interlocked.Increment(ref _criticalSaleOperationCount) == 1)
            {
                Volatile.Write(ref _criticalSaleOperationStartedUtcTicks, DateTime.UtcNow.Ticks);
                try
                {
                    SaleCriticalOperationStarted?.Invoke(reason);
                }
                catch (Exception)
                {
                }
            }

            NotifyMirrorSensitiveOperationStarted(reason);
            return new SaleCriticalOperationScope(reason);
        }

        /// <summary>
        /// Only the first of overlapping mirror-sensitive operations sends the notification.
        /// </summary>
        public static IDisposable BeginMirrorSensitiveOperation(string reason)
        {
            if (Interlocked.Increment(ref _mirrorSensitiveOperationCount) == 1)
            {
                NotifyMirrorSensitiveOperationStarted(reason);
            }

            return new MirrorSensitiveOperationScope(reason);
        }

        /// <summary>
        /// Subscriber exceptions are swallowed so a faulty listener cannot stop an operation from
        /// starting; a throwing subscriber does still stop the later ones in the same invocation
        /// list.
        /// </summary>
        private static void NotifyMirrorSensitiveOperationStarted(string reason)
        {
            try
            {
                MirrorSensitiveOperationStarted?.Invoke(reason);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Listeners run synchronously on the caller's thread; the price list defaults to 1 when
        /// the caller gives none.
        /// </summary>
        public static void RaiseProductPriceChanged(string codigoBarra, decimal nuevoPrecio, int listaPrecioId = 1)
        {
            ProductPriceChanged?.Invoke(codigoBarra, nuevoPrecio, listaPrecioId);
        }

        public static void RaiseStockLevelsChanged()
        {
            StockLevelsChanged?.Invoke();
        }

        public static void RaiseVariantSuggestionsChanged()
        {
            VariantSuggestionsChanged?.Invoke();
        }

        public static bool IsRestarting { get; private set; }
        public static bool IsDatabaseRecoveryRestarting { get; private set; }

        /// <summary>
        /// Logs the request, sets the flags, starts a launcher with this process id and executable
        /// path, then shuts the application down whether or not the launcher started. A reason
        /// containing the damaged-database marker, in any letter case, also counts as a recovery
        /// restart.
        /// </summary>
        public static void Restart(string reason = "NoEspecificado", bool databaseRecovery = false)
        {
            AppLog.Info(
                "Sistema",
                "ReinicioSolicitado",
                "PRIRATO solicitó reiniciar la aplicación.",
                "PENDIENTE",
                extra: new Dictionary<string, string?>
                {
                    ["Motivo"] = reason
                });

            IsRestarting = true;
            IsDatabaseRecoveryRestarting = databaseRecovery
                || reason.Contains("BaseSQLiteDañada", StringComparison.OrdinalIgnoreCase);

            // MainModule can be null; that case goes to the failure path below through the thrown
            // exception.
            var processPath = Process.GetCurrentProcess().MainModule?.FileName;
            try
            {
                if (string.IsNullOrWhiteSpace(processPath))
                    throw new InvalidOperationException("No se pudo resolver el ejecutable actual.");

                var launcherStartInfo = AppRestartLauncher.CreateStartInfo(
                    Environment.ProcessId,
                    processPath);

                // Process.Start returns null when no new process was started.
                if (Process.Start(launcherStartInfo) is null)
                    throw new InvalidOperationException("Windows no devolvió un proceso lanzador.");
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Sistema",
                    "ReinicioFallo",
                    "No se pudo preparar el reinicio automático; el usuario deberá abrir PRIRATO manualmente.",
                    ex,
                    "FALLA",
                    extra: new Dictionary<string, string?>
                    {
                        ["Motivo"] = reason
                    });

                // The manual-restart message is shown only when already on the UI thread; on other
                // threads the failure is only logged.
                if (System.Windows.Application.Current.Dispatcher.CheckAccess())
                {
                    sistemaStock.Helpers.CustomMessageBox.ShowInfo(
                        "No se pudo reiniciar PRIRATO automáticamente. Abrilo nuevamente de forma manual.",
                        "Reinicio de PRIRATO");
                }
            }

            Application.Current.Shutdown();
        }

        public static void RestartForDatabaseRecovery(string reason)
        {
            Restart(reason, databaseRecovery: true);
        }

        /// <summary>
        /// Does nothing unless the exception requires stopping the database. The error report is
        /// sent only when the caller has not logged it already, and the recovery prompt is skipped
        /// while the application is shutting down. Otherwise the recovery policy runs on the UI
        /// thread, directly or through BeginInvoke.
        /// </summary>
        public static void HandleSqliteFailureDuringBackup(
            Exception exception,
            string operation,
            bool reportAlreadyLogged = false)
        {
            if (!SqliteCorruptionHelper.RequiresDatabaseStop(exception))
                return;

            if (!reportAlreadyLogged)
                ErrorReportHelper.SendErrorReportAsync(exception);

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;

            if (dispatcher.CheckAccess())
                ApplyDatabaseRecoveryPolicyAfterSqliteFailure();
            else
                dispatcher.BeginInvoke(ApplyDatabaseRecoveryPolicyAfterSqliteFailure);
        }

        /// <summary>
        /// Returns false when shutdown has begun or the setter throws InvalidOperationException, so
        /// startup code can call it at any point without extra guards.
        /// </summary>
        private bool TrySetShutdownModeSafe(ShutdownMode mode)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return false;

            try
            {
                ShutdownMode = mode;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The attempt is recorded together with the current version so that the next startup can
        /// tell whether the installed version reached the target.
        /// </summary>
        public void ScheduleInstallerLaunchOnExit(string installerPath, string targetVersion, string expectedSha256)
        {
            _pendingInstallerLaunchPath = installerPath;
            _pendingInstallerTargetVersion = targetVersion;
            _pendingInstallerSha256 = expectedSha256;
            UpdateAttemptTracker.TryRecordAttempt(
                targetVersion,
                Helpers.UpdateChecker.GetCurrentVersion());
        }

        public void ClearInstallerLaunchOnExit()
        {
            _pendingInstallerLaunchPath = null;
            _pendingInstallerTargetVersion = null;
            _pendingInstallerSha256 = null;
        }

        /// <summary>
        /// Looks up the package API by reflection, so unpackaged runs get null or an exception and
        /// fall through to plain local application data. A packaged run first takes the first
        /// matching package folder with LocalCache\Local, then the package's LocalCacheFolder path;
        /// any exception also falls back.
        /// </summary>
        private static string GetWritableLocalAppDataRoot()
        {
            try
            {
                var package = Type.GetType("Windows.ApplicationModel.Package, Windows, ContentType=WindowsRuntime")
                    ?.GetProperty("Current")
                    ?.GetValue(null);
                if (package != null)
                {
                    var packagesRoot = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Packages");

                    if (Directory.Exists(packagesRoot))
                    {
                        // The first package folder matching PRIRATO_* that has LocalCache\Local
                        // wins.
                        foreach (var packageDirectory in Directory.EnumerateDirectories(packagesRoot, "PRIRATO_*"))
                        {
                            var localCacheDirectory = Path.Combine(packageDirectory, "LocalCache", "Local");
                            if (Directory.Exists(localCacheDirectory))
                                return localCacheDirectory;
                        }
                    }

                    var applicationData = Type.GetType("Windows.Storage.ApplicationData, Windows, ContentType=WindowsRuntime")
                        ?.GetProperty("Current")
                        ?.GetValue(null);
                    var localCacheFolder = applicationData?.GetType().GetProperty("LocalCacheFolder")?.GetValue(applicationData);
                    var localCachePath = localCacheFolder?.GetType().GetProperty("Path")?.GetValue(localCacheFolder) as string;
                    if (!string.IsNullOrWhiteSpace(localCachePath))
                        return localCachePath;
                }
            }
            catch
            {
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        /// <summary>
        /// Appends one line with a local timestamp down to milliseconds; every failure, including
        /// creating the folder, is ignored.
        /// </summary>
        private static void AppendInstallerLaunchExitLog(string message)
        {
            try
            {
                var directory = InstallerLaunchPathHelper.GetApplicationSupportDirectory();
                Directory.CreateDirectory(directory);
                File.AppendAllText(
                    Path.Combine(directory, "installer-launch-exit.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Outcomes: none does nothing; Completed and InvalidState only log. Installing sets both a
        /// title and a notice saying not to retry. Any other outcome is treated as not completed
        /// and sets a notice without a title. Any exception is logged with its type name only.
        /// </summary>
        private void ResolvePreviousUpdateAttempt()
        {
            try
            {
                var resolution = UpdateAttemptTracker.ResolveAtStartup(
                    Helpers.UpdateChecker.GetCurrentVersion());
                if (resolution is null)
                    return;

                var values = new Dictionary<string, string?>
                {
                    ["TargetVersion"] = resolution.TargetVersion,
                    ["SourceVersion"] = resolution.SourceVersion,
                    ["CurrentVersion"] = resolution.CurrentVersion,
                    ["AttemptedAtUtc"] = resolution.AttemptedAtUtc
                };

                if (resolution.Outcome == UpdateAttemptOutcome.Completed)
                {
                    AppLog.Info(
                        "Actualizaciones",
                        "InstallerAttemptCompleted",
                        "La versión instalada alcanzó la versión objetivo del último intento de actualización.",
                        "COMPLETADA",
                        extra: values);
                    return;
                }

                if (resolution.Outcome == UpdateAttemptOutcome.Installing)
                {
                    AppLog.Info(
                        "Actualizaciones",
                        "InstallerAttemptInProgress",
                        "El instalador de la actualización todavía está en curso; no se invita a reintentar.",
                        "INSTALANDO",
                        extra: values);
                    _startupUpdateInstallNoticeTitle = "Instalando actualización";
                    _startupUpdateInstallNotice =
                        $"Instalando… PRIRATO {resolution.TargetVersion} se está instalando en esta PC. " +
                        "Esperá a que termine: no hace falta volver a intentarlo. Si pasan unos minutos y sigue igual, cerrá PRIRATO y volvé a abrirlo.";
                    return;
                }

                if (resolution.Outcome == UpdateAttemptOutcome.InvalidState)
                {
                    AppLog.Advertencia(
                        "Actualizaciones",
                        "InstallerAttemptStateInvalid",
                        "No se pudo interpretar la marca del intento anterior de actualización.",
                        "ESTADO_INVALIDO");
                    return;
                }

                AppLog.Advertencia(
                    "Actualizaciones",
                    "InstallerAttemptNotCompleted",
                    "PRIRATO volvió a iniciar con una versión anterior a la que se intentó instalar.",
                    "NO_COMPLETADA",
                    extra: values);
                    _startupUpdateInstallNotice =
                        $"Se intentó instalar PRIRATO {resolution.TargetVersion}, pero al volver a iniciarse todavía está usando la {resolution.CurrentVersion}. " +
                        "La actualización no se completó. Podés volver a intentarlo desde Ayuda → Buscar actualizaciones. Si vuelve a ocurrir, enviá un diagnóstico desde Ayuda → Enviar diagnóstico.";
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "Actualizaciones",
                    "InstallerAttemptCheck",
                    "No se pudo verificar el resultado del intento anterior de actualización.",
                    "SIN_DATO",
                    extra: new Dictionary<string, string?>
                    {
                        ["ExceptionType"] = ex.GetType().Name
                    });
            }
        }

        public Microsoft.Extensions.Configuration.IConfiguration Configuration { get; private set; } = null!;

        /// <summary>
        /// Polls every 200 ms for an exclusive open, about 150 tries with the default 30000 ms. An
        /// access error returns false at once. A missing file throws FileNotFoundException, an
        /// IOException, so it is retried until the timeout. After the timeout, true means the file
        /// no longer exists and false means it is still there.
        /// </summary>
        private static bool WaitForFileReady(string path, int msTimeout = 30000)
        {
            var sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < msTimeout)
            {
                try
                {
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    return true; // Se pudo abrir full de lock → la app anterior ya soltó la DB
                }
                catch (IOException)
                {
                    Thread.Sleep(200);   // Todavía está bloqueado → reintentar
                }
                catch (UnauthorizedAccessException)
                {
                    return false;        // Sin permiso real sobre el archivo
                }
            }

            // Timeout vencido → ¿se libera o no? Revisar estado
            if (File.Exists(path))
            {
                return false; // Archivo sigue bloqueado → continuar flujo sin cambio
            }

            return true;  // Nunca existió → seguir normal
        }

        private static bool IsLocalHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return true;
            var h = host.Trim();
            return h.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || h.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || h.Equals("::1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An assembly version that cannot be parsed becomes 0.0.0.0.
        /// </summary>
        private static Version GetCurrentAppVersion()
        {
            return TryParseVersionSafe(Helpers.UpdateChecker.GetAssemblyVersion()) ?? new Version(0, 0, 0, 0);
        }

        private static Version NormalizeToCompatibilityVersion(Version v)
        {
            return new Version(
                Math.Max(0, v.Major),
                Math.Max(0, v.Minor),
                Math.Max(0, v.Build),
                0
            );
        }

        private static Version GetCurrentMySqlCompatibilityVersion()
        {
            return NormalizeToCompatibilityVersion(GetCurrentAppVersion());
        }

        private static string GetCurrentMySqlCompatibilityVersionString()
        {
            return GetCurrentMySqlCompatibilityVersion().ToString();
        }

        private static string BuildUpdateGuidanceText()
        {
            // The message depends on whether updates download in the background or must be fetched
            // from the update window.
            if (UpdateChecker.UsesAutomaticBackgroundUpdates())
                return "La actualización se descargará en segundo plano y se instalará al cerrar PRIRATO. También podés tocar 'Actualizar' para hacerlo ahora.";

            return "Descargá la nueva versión desde la ventana de actualización y luego reiniciá la aplicación.";
        }

        /// <summary>
        /// Both known sources combine the shared update guidance with a note that only the home
        /// section stays usable; any other source yields an empty string.
        /// </summary>
        private static string BuildCompatibilityUserMessage(CompatibilityRestrictionSource source)
        {
            var guidance = BuildUpdateGuidanceText();
            var body = source switch
            {
                CompatibilityRestrictionSource.MySqlFloor =>
                    $"Se detectó que esta base de datos ya fue abierta con una versión más reciente de PRIRATO." +
                    $"\n\n{guidance}" +
                    $"\n\nEl sistema quedará habilitado solo en 'Inicio' hasta actualizar.",
                CompatibilityRestrictionSource.CloudMinVersion =>
                    $"Se requiere actualizar PRIRATO para seguir usando la nube." +
                    $"\n\n{guidance}" +
                    $"\n\nEl sistema quedará habilitado solo en 'Inicio' hasta actualizar.",
                _ => string.Empty
            };
            return body;
        }



    }
}
