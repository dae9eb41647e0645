/*
 * Handles several parts of the App class: demo-licence activation and expiry, startup recovery of
 * the executable's .config file with es-AR culture setup, persistence and release of pending
 * stock, and a deferred start of the fiscal queue and health-monitor services. Pending stock is
 * kept in the JSON file at _pendingStockPath, and the PendingStockRelease setting records whether
 * something still waits. Those two are always written together, so a later start can see what
 * remains. The _demoActivacionAbierta flag is set by the activation flow and read by
 * DemoCierrePendiente. The cancellation-token and started fields make the fiscal services start at
 * most once.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock;
using sistemaStock.Helpers;
using sistemaStock.Services;
using sistemaStock.Ventanas;

namespace sistemaStock
{
    /// <summary>
    /// Lógica de interacción para App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Returns the reason a close should be held back, or null when nothing blocks it. The
        /// checks run in priority order: an open full-key activation, then a critical sale
        /// operation, then pending sale work. The first that applies gives the result.
        /// </summary>
        private string? DemoCierrePendiente()
        {
            // Volatile.Read gives a fresh read of the flag that the activation flow sets with
            // Interlocked.Exchange, so a value changed on another thread is not missed.
            if (Volatile.Read(ref _demoActivacionAbierta) != 0)
            {
                return "FullKeyEntry";
            }

            if (IsSaleCriticalOperationActive)
            {
                return "SaleCriticalOperation";
            }

            return Ventas.HasPendingSessionWork ? "SaleInProgress" : null;
        }

        internal async Task<bool> ActivarLicenciaCompletaDuranteDemoAsync()
        {
            // The demo key is trimmed before use. A null key becomes empty and is refused by the
            // check below.
            string demoKeyAtual = _demoKey?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(demoKeyAtual))
            {
                AppLog.Error(
                    "Licencia",
                    "FullKeyBlockedWhileDemoSessionOpen",
                    "No se puede activar una licencia completa porque no hay contexto de demo activo.",
                    null,
                    "PARCIAL");
                CustomMessageBox.Show("No se pudo identificar la demo activa. El proceso fue cancelado.", "Licencia", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Interlocked.Exchange stores 1 and returns the previous value, so only one caller can
            // pass. A concurrent second call sees 1 and returns false, shows no message, and
            // leaves the flag to the first call's finally block.
            if (Interlocked.Exchange(ref _demoActivacionAbierta, 1) != 0)
            {
                AppLog.Advertencia(
                    "Licencia",
                    "FullKeyBlockedWhileDemoSessionOpen",
                    "Ya hay un proceso activo de activación de licencia desde la demo.",
                    "PARCIAL");
                return false;
            }

            try
            {
                // The demo timer is stopped so its expiry check cannot run while the licence
                // window is open. The finally block restarts it unless the demo was ended.
                StopDemoTimer();

                // ConfigureAwait(true) resumes on the calling context, which the window and
                // message-box calls that follow rely on. A false result means the activation did
                // not complete.
                bool activada = await UI.ActiveWindow<Licencia>(
                        "Licencia",
                        "FullKeyBlockedWhileDemoSessionOpen",
                        null,
                        () => new Licencia(demoKeyAtual, silenciarConfirmacion: true),
                        liberarCriticoSeFalla: true)
                    .ConfigureAwait(true);

                if (!activada)
                {
                    AppLog.Advertencia(
                        "Licencia",
                        "FullKeyBlockedWhileDemoSessionOpen",
                        "La activación de licencia completa desde la demo no se completó.",
                        "INFO");
                    return false;
                }

                // After a successful activation the demo state is cleared, so _demoKey is null and
                // the finally block does not restart the timer.
                TerminarDemoTrasActivacion();
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Licencia",
                    "FullKeyBlockedWhileDemoSessionOpen",
                    "La activación de licencia completa desde la demo terminó con excepción.",
                    ex,
                    "FALLA");
                CustomMessageBox.Show("No pudimos completar la activación de la licencia completa. Tu demo sigue funcionando.", "Licencia", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // The reset runs on every path that got past the Exchange, including exceptions,
                // so a failed attempt never leaves activation blocked.
                Interlocked.Exchange(ref _demoActivacionAbierta, 0);
                // Without an activation the demo goes on, and so does its expiry check.
                if (!string.IsNullOrWhiteSpace(_demoKey))
                {
                    StartDemoTimer();
                }
            }
        }

        /// <summary>
        /// Ends the demo after a full licence was activated. Unlike the expiry handler, it does not
        /// delete the stored licence or the offline cache, and it also clears the deferred-close
        /// timestamp. It then raises DemoEstadoCambio so subscribers can react to the change.
        /// </summary>
        private void TerminarDemoTrasActivacion()
        {
            StopDemoTimer();
            _demoKey = null;
            _demoExpiration = null;
            _demoValidatedAtUtc = null;
            _demoExpireAtUtc = null;
            _demoSessionStopwatch = null;
            _demoCierreDiferidoDesdeUtc = null;
            DemoEstadoCambio?.Invoke();
        }

        /// <summary>
        /// The handled flag is set before any other step, so a second expiry signal from another
        /// source returns at once. The message and shutdown therefore happen only once.
        /// </summary>
        private void HandleDemoSessionExpired(string source, DateTimeOffset estimatedNowUtc)
        {
            if (_demoSessionExpiredHandled)
            {
                return;
            }

            _demoSessionExpiredHandled = true;
            StopDemoTimer();
            // The log records the source of the signal, the stored expiry and the estimated
            // current time. The expiry is read before the fields are cleared below.
            AppLog.Advertencia(
                "Licencia",
                "DemoExpiredInSession",
                "La demo venció durante una sesión abierta.",
                "BLOQUEADO",
                extra: new Dictionary<string, string?>
                {
                    ["Source"] = source,
                    ["ExpireAtUtc"] = _demoExpireAtUtc?.ToString("O"),
                    ["EstimatedNowUtc"] = estimatedNowUtc.ToString("O")
                });

            // The stored licence and the offline cache are removed. The demo fields are then
            // nulled, so the next start does not resume the expired demo.
            LicenseStorageHelper.DeleteLicense();
            LicenseOfflineCacheHelper.Delete();
            _demoKey = null;
            _demoExpiration = null;
            _demoValidatedAtUtc = null;
            _demoExpireAtUtc = null;
            _demoSessionStopwatch = null;

            CustomMessageBox.Show(
                "Tu demo terminó. Tus datos quedan guardados. PRIRATO se va a cerrar y, cuando lo abras, vas a poder activar tu licencia.",
                "Licencia Demo",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Shuts the application down with exit code -1 once the user has closed the message.
            Current.Shutdown(-1);
        }

        /// <summary>
        /// Logs a demo-validation connectivity failure, reports it when
        /// ShouldReportConnectivityIssue allows, and warns the user. Any error while building or
        /// sending the report is swallowed, so the warning is still shown.
        /// </summary>
        private void HandleDemoConnectivityIssue(Exception ex)
        {
            AppLog.Advertencia(
                "Licencia",
                "ValidateDemoConnectivity",
                "No se pudo validar la licencia demo por conectividad.",
                "FALLA",
                extra: BuildLicenseConnectivityLogExtra(ex, "demo"));

            string detail;
            try
            {
                detail = $"{ex.GetType().Name}: {ex.Message}";
                if (ShouldReportConnectivityIssue(ex))
                {
                    ErrorReportHelper.ReportMessage($"Error de conectividad al validar demo: {detail}");
                }
            }
            catch
            {
            }

            // TaskCanceledException is tested first and gets the timeout text.
            // HttpRequestException gets a message built from the exception. Any other exception
            // gets the no-internet text.
            string message = ex is TaskCanceledException
                ? "No pudimos verificar la licencia demo porque el servidor tardó demasiado en responder.\nConectate nuevamente para continuar utilizando PRIRATO."
                : ex is System.Net.Http.HttpRequestException httpEx
                    ? BuildConnectivityIssueMessage(httpEx) + "\nConectate nuevamente para continuar utilizando PRIRATO."
                    : "No pudimos verificar la licencia demo porque no hay conexión a Internet.\nConectate nuevamente para continuar utilizando PRIRATO.";

            CustomMessageBox.Show(
                message,
                "Licencia Demo",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Encrypts appSettings in the exe configuration with the DPAPI provider, protects the user
        /// config, and fixes the culture to es-AR. The configuration may be replaced during
        /// recovery, which is why it is passed by ref.
        /// </summary>
        private void ConfigureCultureAndEncryption()
        {
            var exeConfiguration = LoadExeConfigurationSafe();
            var appSettingsSection = GetSectionWithRecovery(ref exeConfiguration, "appSettings");
            // A null section or one that is already protected is left alone, so an already
            // encrypted file is not written again on each start.
            if (appSettingsSection is not null && !appSettingsSection.SectionInformation.IsProtected)
            {
                try
                {
                    appSettingsSection.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                    // ForceSave makes Save write the section even when no setting changed. Without
                    // it the newly protected section might not be persisted. Failures are
                    // swallowed.
                    appSettingsSection.SectionInformation.ForceSave = true;
                    exeConfiguration.Save(ConfigurationSaveMode.Full);
                }
                catch (Exception)
                {
                    // Ignorar errores de protección al iniciar; se reintentará en siguientes arranques si es necesario.
                }
            }

            ConfigSecurity.ProtectUserConfig();

            var culture = new CultureInfo("es-AR");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            // The thread defaults make threads and tasks created later use es-AR too, not only the
            // current thread.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // Overriding the Language default makes WPF binding conversions format numbers and
            // dates with es-AR instead of the default XAML language.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
        }

        /// <summary>
        /// Opens the exe configuration and recovers from known failures. The catch filters are
        /// tried in order, and the first match handles the error. A missing file, a DPAPI error or
        /// a missing root element leads to regeneration. Corrupt XML is first restored from a
        /// backup. Any other ConfigurationErrorsException propagates.
        /// </summary>
        private Configuration LoadExeConfigurationSafe()
        {
            try
            {
                return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            }
            catch (ConfigurationErrorsException ex) when (!string.IsNullOrWhiteSpace(ex.Filename) && !File.Exists(ex.Filename))
            {
                // Config faltante: se crea uno nuevo vacío y se reabre el mapeado al .exe
                var currentConfigPath = ResolveConfigPath(ex.Filename);
                // This filter applies only when the exception names a file that does not exist on
                // disk.
                return RegenerateAndOpenExeConfiguration(currentConfigPath, ex);
            }
            catch (ConfigurationErrorsException ex) when (IsDataProtectionConfigurationError(ex))
            {
                var currentConfigPath = ResolveConfigPath(ex.Filename);
                return RegenerateAndOpenExeConfiguration(currentConfigPath, ex);
            }
            catch (ConfigurationErrorsException ex) when (ConfigSecurity.IsCorruptXmlConfigurationError(ex))
            {
                var currentConfigPath = ResolveConfigPath(ex.Filename);
                return RestoreOrRegenerateExeConfiguration(currentConfigPath, ex);
            }
            catch (ConfigurationErrorsException ex) when (IsMissingRootElementConfigurationError(ex))
            {
                // Archivo .config vacío o sin elemento raíz: se regenera con contenido mínimo válido.
                var currentConfigPath = ResolveConfigPath(ex.Filename);
                return RegenerateAndOpenExeConfiguration(currentConfigPath, ex);
            }
        }

        /// <summary>
        /// Restores the file from a backup and reopens it. If no backup is restored, or the
        /// restored file still fails to load, it falls back to regeneration with the original
        /// exception.
        /// </summary>
        private static Configuration RestoreOrRegenerateExeConfiguration(string currentConfigPath, ConfigurationErrorsException originalException)
        {
            if (ConfigSecurity.TryRestoreXmlConfigFromBackup(currentConfigPath))
            {
                try
                {
                    var restoredConfiguration = ConfigurationManager.OpenMappedExeConfiguration(
                        new ExeConfigurationFileMap { ExeConfigFilename = currentConfigPath },
                        ConfigurationUserLevel.None);
                    // Reading AppSettings forces the restored file to be parsed here, so a broken
                    // backup throws inside this try instead of later in the caller.
                    _ = restoredConfiguration.AppSettings;
                    return restoredConfiguration;
                }
                catch (ConfigurationErrorsException)
                {
                }
            }

            return RegenerateAndOpenExeConfiguration(currentConfigPath, originalException);
        }



        /// <summary>
        /// Reads a section and, on a DPAPI or corrupt-XML error, rebuilds the configuration.
        /// Through ref it hands the new object back, so the caller's later Save goes to the
        /// regenerated file. Other errors propagate.
        /// </summary>
        private ConfigurationSection? GetSectionWithRecovery(ref Configuration configuration, string sectionName)
        {
            try
            {
                return configuration.GetSection(sectionName);
            }
            catch (ConfigurationErrorsException ex) when (IsDataProtectionConfigurationError(ex))
            {
                // The path comes from the exception's file name, then the configuration's
                // FilePath, and finally an empty string. ResolveConfigPath turns an empty string
                // into the default path.
                var currentConfigPath = ResolveConfigPath(ex.Filename ?? configuration?.FilePath ?? string.Empty);
                configuration = RegenerateAndOpenExeConfiguration(currentConfigPath, ex);
                return configuration.GetSection(sectionName);
            }
            catch (ConfigurationErrorsException ex) when (ConfigSecurity.IsCorruptXmlConfigurationError(ex))
            {
                var currentConfigPath = ResolveConfigPath(ex.Filename ?? configuration?.FilePath ?? string.Empty);
                configuration = RestoreOrRegenerateExeConfiguration(currentConfigPath, ex);
                return configuration.GetSection(sectionName);
            }
        }

        /// <summary>
        /// Creates the directory, backs up the current file and overwrites it with an empty
        /// configuration element, then opens it mapped as the exe config. Any failure is rethrown
        /// as a ConfigurationErrorsException that wraps the original error.
        /// </summary>
        private static Configuration RegenerateAndOpenExeConfiguration(string currentConfigPath, ConfigurationErrorsException originalException)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(currentConfigPath)!);
                BackupExistingConfiguration(currentConfigPath);
                WriteEmptyConfigurationFile(currentConfigPath);

                return ConfigurationManager.OpenMappedExeConfiguration(
                    new ExeConfigurationFileMap { ExeConfigFilename = currentConfigPath },
                    ConfigurationUserLevel.None);
            }
            catch (Exception)
            {
                throw new ConfigurationErrorsException(
                    "No se pudo recuperar app.config tras un error de configuración.",
                    originalException);
            }
        }

        /// <summary>
        /// Recognises a DPAPI failure by text. Either the message names the provider, or the inner
        /// CryptographicException message contains the localized phrase "Clave no válida". Matching
        /// is case-insensitive.
        /// </summary>
        private static bool IsDataProtectionConfigurationError(ConfigurationErrorsException? ex)
        {
            if (ex is null)
            {
                return false;
            }

            var messageMentionsProvider = ex.Message?.IndexOf("DataProtectionConfigurationProvider", StringComparison.OrdinalIgnoreCase) >= 0;
            var innerLooksLikeKeyError = ex.InnerException is System.Security.Cryptography.CryptographicException crypto &&
                                         crypto.Message?.IndexOf("Clave no válida", StringComparison.OrdinalIgnoreCase) >= 0;

            return messageMentionsProvider || innerLooksLikeKeyError;
        }

        /// <summary>
        /// The message is checked first, then an inner XmlException, and only then the file itself.
        /// This way the disk is read only when the messages do not settle it.
        /// </summary>
        private static bool IsMissingRootElementConfigurationError(ConfigurationErrorsException? ex)
        {
            if (ex is null)
            {
                return false;
            }

            if (IsMissingRootElementMessage(ex.Message))
            {
                return true;
            }

            if (ex.InnerException is System.Xml.XmlException xmlEx && IsMissingRootElementMessage(xmlEx.Message))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(ex.Filename) && File.Exists(ex.Filename))
            {
                return IsConfigFileMissingRootElement(ex.Filename);
            }

            return false;
        }

        private static bool IsMissingRootElementMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            // Accepts the English phrase and the Spanish one with and without the accent,
            // case-insensitively.
            return message.IndexOf("Root element is missing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("elemento raiz", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("elemento raíz", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reports true for an empty or whitespace-only file, and for a file holding nothing but an
        /// XML declaration. For example, &lt;?xml version="1.0"?&gt; followed by spaces gives true.
        /// Content without a leading declaration gives false, and so does any read error.
        /// </summary>
        private static bool IsConfigFileMissingRootElement(string configPath)
        {
            try
            {
                var raw = File.ReadAllText(configPath);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return true;
                }

                var trimmed = raw.Trim();
                if (!trimmed.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var closingPrologIndex = trimmed.IndexOf("?>", StringComparison.Ordinal);
                if (closingPrologIndex < 0)
                {
                    return false;
                }

                // The 2 skips the closing "?>". Any text left after that means a root element may
                // exist, so the result is false.
                return trimmed[(closingPrologIndex + 2)..].Trim().Length == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies an existing file next to itself with a timestamp before the name's extension. For
        /// example, name.exe.config becomes name.exe_backup_&lt;yyyyMMdd_HHmmss&gt;.config. A
        /// missing file is skipped.
        /// </summary>
        private static void BackupExistingConfiguration(string configPath)
        {
            if (!File.Exists(configPath))
            {
                return;
            }

            try
            {
                var dir = Path.GetDirectoryName(configPath)!;
                var name = Path.GetFileNameWithoutExtension(configPath);
                var ext = Path.GetExtension(configPath);
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var backupPath = Path.Combine(dir, $"{name}_backup_{stamp}{ext}");
                // With overwrite set to false, a second backup in the same second throws and is
                // swallowed, so the first copy is kept.
                File.Copy(configPath, backupPath, overwrite: false);
            }
            catch (Exception)
            {
                // Ignorar errores de respaldo; lo importante es recuperar el arranque.
            }
        }

        private static void WriteEmptyConfigurationFile(string configPath)
        {
            File.WriteAllText(configPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration></configuration>");
        }

        /// <summary>
        /// Uses the given path when it is not blank. Otherwise it builds BaseDirectory plus the
        /// domain's FriendlyName plus ".config".
        /// </summary>
        private static string ResolveConfigPath(string? missingConfigPath)
        {
            if (!string.IsNullOrWhiteSpace(missingConfigPath))
            {
                return missingConfigPath!;
            }

            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory ?? AppContext.BaseDirectory;
            var friendlyName = AppDomain.CurrentDomain.FriendlyName;
            return Path.Combine(baseDirectory, $"{friendlyName}.config");
        }

        /// <summary>
        /// Releases pending stock synchronously, blocking the caller. When the release cannot
        /// finish, the pending items go to the file and the flag is set. When nothing is pending,
        /// the file and the flag are both cleared.
        /// </summary>
        private void LiberarStockPendienteSegura(string origen, CancellationToken cancellationToken)
        {
            List<(int ProductId, decimal Quantity)>? pendientes = null;
            var stockReleased = false;

            try
            {
                // The list is kept in the outer variable, so the catch blocks can save what was
                // read without querying again.
                pendientes = Ventas.ObtenerStockPendienteAsync(cancellationToken).GetAwaiter().GetResult();
                if (!pendientes.Any() && Ventas.PendingCloudCartIds.Count == 0)
                {
                    LimpiarArchivoStockPendiente();
                    MarcarLiberacionPendiente(false);
                    return;
                }

                // Without a database helper nothing can be released yet, so the items and any
                // cloud cart IDs are written to the file for a later start.
                var dbHelper = ServiceProvider?.GetService<IDatabaseHelper>();
                if (dbHelper is null)
                {
                    GuardarStockPendiente(pendientes);
                    MarcarLiberacionPendiente(true);
                    return;
                }

                // Task.Run moves the async release to the thread pool. Blocking on it there keeps
                // its continuations from needing the blocked calling thread.
                Task.Run(() => Ventas.LiberarStockPendienteAsync(dbHelper, pendientes, cancellationToken), cancellationToken)
                    .GetAwaiter()
                    .GetResult();

                // The flag is set right after the release, so a failure in the cleanup steps below
                // does not re-save stock that was already released.
                stockReleased = true;
                LimpiarArchivoStockPendiente();
                MarcarLiberacionPendiente(false);
                Ventas.CompletarLiberacionStockPendiente();
            }
            catch (OperationCanceledException ex)
            {
                // On cancellation, items already read are saved. If the read itself was cancelled,
                // the state is queried again without a token.
                if (pendientes is not null)
                {
                    GuardarStockPendiente(pendientes);
                    MarcarLiberacionPendiente(true);
                }
                else
                {
                    GuardarStockPendienteSeguro(origen, ex);
                }
            }
            catch (Exception ex)
            {
                if (stockReleased)
                {
                    LimpiarArchivoStockPendiente();
                    MarcarLiberacionPendiente(false);
                }
                else if (pendientes is not null)
                {
                    GuardarStockPendiente(pendientes);
                    MarcarLiberacionPendiente(true);
                }
                else
                {
                    GuardarStockPendienteSeguro(origen, ex);
                }
            }
        }

        /// <summary>
        /// Reads the pending stock again with no cancellation and writes it to the file. The flag
        /// is set when items or cloud cart IDs remain. Any failure returns false.
        /// </summary>
        private bool GuardarStockPendienteSeguro(string origen, Exception ex)
        {
            try
            {
                var pendientes = Ventas.ObtenerStockPendienteAsync(CancellationToken.None).GetAwaiter().GetResult();
                var escrito = GuardarStockPendiente(pendientes);
                MarcarLiberacionPendiente(pendientes.Any() || Ventas.PendingCloudCartIds.Count > 0);
                return escrito;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the pending items and cloud cart IDs as JSON, tagged with the engine, mode,
        /// alias, branch, catalog mode and database identity. A file from another context can
        /// therefore be told apart. It returns false when no path is set or on any error.
        /// </summary>
        private bool GuardarStockPendiente(IEnumerable<(int ProductId, decimal Quantity)> pendientes)
        {
            if (string.IsNullOrEmpty(_pendingStockPath))
            {
                return false;
            }

            try
            {
                var items = pendientes.Select(p => new PendingStockItem(p.ProductId, p.Quantity)).ToList();
                var pendingCloudCartIds = Ventas.PendingCloudCartIds;
                // When nothing is pending, the file is deleted instead of written, and this counts
                // as success.
                if (!items.Any() && pendingCloudCartIds.Count == 0)
                {
                    LimpiarArchivoStockPendiente();
                    return true;
                }

                var payload = new PendingStockPayload(
                    Settings.Default.DbEngine,
                    Settings.Default.AppMode,
                    Settings.Default.CloudAlias,
                    SucursalContextHelper.GetCurrentSucursalId(),
                    SucursalContextHelper.GetCurrentCatalogMode(),
                    BuildPendingStockDatabaseIdentity(),
                    items,
                    pendingCloudCartIds.Count > 0 ? pendingCloudCartIds : null);
                var json = JsonSerializer.Serialize(payload);
                File.WriteAllText(_pendingStockPath, json);

                // The file is read back and parsed. Success means the written text is a JSON
                // object.
                using var document = JsonDocument.Parse(File.ReadAllText(_pendingStockPath));
                return document.RootElement.ValueKind == JsonValueKind.Object;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// For SQLite the identity is a path: the encrypted one, else the decrypted one, else
        /// DbName. Other engines join host, port, name and alias with "|". For example, host db,
        /// port 5432, name stock and an empty alias give "db|5432|stock|".
        /// </summary>
        private string BuildPendingStockDatabaseIdentity()
        {
            var engine = Settings.Default.DbEngine ?? string.Empty;
            if (engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return _encryptedDbPath ?? _decryptedDbPath ?? Settings.Default.DbName ?? string.Empty;
            }

            return string.Join(
                "|",
                Settings.Default.DbHost ?? string.Empty,
                Settings.Default.DbPort.ToString(CultureInfo.InvariantCulture),
                Settings.Default.DbName ?? string.Empty,
                Settings.Default.CloudAlias ?? string.Empty);
        }

        /// <summary>
        /// Compares a stored payload with the current settings. All six fields must match
        /// case-insensitively. A null alias, catalog mode or identity is treated as empty, so a
        /// null in the file matches an empty current value.
        /// </summary>
        private bool PendingStockContextMatches(PendingStockPayload payload)
        {
            return string.Equals(payload.DbEngine, Settings.Default.DbEngine, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(payload.AppMode, Settings.Default.AppMode, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(payload.CloudAlias ?? string.Empty, Settings.Default.CloudAlias ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                   payload.SucursalId == SucursalContextHelper.GetCurrentSucursalId() &&
                   string.Equals(payload.CatalogMode ?? string.Empty, SucursalContextHelper.GetCurrentCatalogMode() ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(payload.DatabaseIdentity ?? string.Empty, BuildPendingStockDatabaseIdentity(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Delete errors are swallowed, so a file that could not be removed stays on disk.
        /// </summary>
        private void LimpiarArchivoStockPendiente()
        {
            if (string.IsNullOrEmpty(_pendingStockPath))
            {
                return;
            }

            try
            {
                if (File.Exists(_pendingStockPath))
                {
                    File.Delete(_pendingStockPath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Persists the PendingStockRelease flag. Save failures are ignored, so the flag on disk
        /// may lag behind.
        /// </summary>
        private void MarcarLiberacionPendiente(bool pendiente)
        {
            try
            {
                Settings.Default.PendingStockRelease = pendiente;
                UserSettingsSaveHelper.TrySaveFromCaller();
            }
            catch (Exception)
            {
                // Ignorar errores al actualizar configuración
            }
        }

        /// <summary>
        /// At startup, merges pending stock from memory and from the file, releases it, and saves
        /// what remains. If memory holds neither items nor cloud cart IDs, the file is deleted
        /// without being read.
        /// </summary>
        private async Task ProcesarStockPendienteEnInicioAsync(IDatabaseHelper dbHelper)
        {
            if (dbHelper is null)
            {
                return;
            }

            try
            {
                var pendientes = await Ventas.ObtenerStockPendienteAsync().ConfigureAwait(true);
                var pendingCloudCartIds = Ventas.PendingCloudCartIds;
                if (!pendientes.Any() && pendingCloudCartIds.Count == 0)
                {
                    LimpiarArchivoStockPendiente();
                    MarcarLiberacionPendiente(false);
                    return;
                }

                // The file is read on the thread pool. ConfigureAwait(true) brings execution back
                // to the calling context for the steps that follow.
                var fileItems = await Task.Run(() => TryLoadPendingStockQueueFromFile()).ConfigureAwait(true);
                if (fileItems.HasValue && (fileItems.Value.items.Any() || fileItems.Value.cloudCartIds is { Count: > 0 }))
                {
                    if (fileItems.Value.items.Any())
                    {
                        // File items are consolidated with the database, and the result replaces
                        // the in-memory list that gets released.
                        pendientes = await Ventas.ConsolidarStockPendienteAsync(dbHelper, fileItems.Value.items).ConfigureAwait(true);
                    }
                    if (fileItems.Value.cloudCartIds is { Count: > 0 })
                    {
                        Ventas.AddPendingCloudCartIds(fileItems.Value.cloudCartIds);
                        pendingCloudCartIds = Ventas.PendingCloudCartIds;
                    }
                    // The merged state is written before the release, so an interruption during
                    // the release leaves it on disk.
                    GuardarStockPendiente(pendientes);
                }

                await Task.Run(() => Ventas.LiberarStockPendienteAsync(dbHelper, pendientes)).ConfigureAwait(true);

                var pendientesRestantes = await Ventas.ObtenerStockPendienteAsync().ConfigureAwait(true);
                var hayNotasCredito = Ventas.PendingCloudCartIds.Count > 0;
                // The state is kept when items were released but some remain or cloud IDs are
                // still pending, or when cloud IDs were pending and still are. Otherwise
                // everything is cleared. For example, 2 items released with 0 remaining and no IDs
                // clears the file and the flag.
                if ((pendientes.Any() && (pendientesRestantes.Any() || hayNotasCredito)) ||
                    (pendingCloudCartIds.Count > 0 && hayNotasCredito))
                {
                    GuardarStockPendiente(pendientesRestantes);
                    MarcarLiberacionPendiente(true);
                    return;
                }

                LimpiarArchivoStockPendiente();
                MarcarLiberacionPendiente(false);
                Ventas.CompletarLiberacionStockPendiente();
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation and every other failure both save the current pending state again.
                GuardarStockPendienteSeguro(nameof(ProcesarStockPendienteEnInicioAsync), ex);
            }
            catch (Exception ex)
            {
                GuardarStockPendienteSeguro(nameof(ProcesarStockPendienteEnInicioAsync), ex);
            }
        }

        /// <summary>
        /// Starts the fiscal queue service once. It runs only when fiscal support is enabled and a
        /// service provider exists. Any failure is swallowed.
        /// </summary>
        private async Task StartAfipQueueServiceDeferredAsync()
        {
            if (!BusinessRegion.FiscalEnabled)
            {
                return;
            }

            if (_afipQueueStarted || ServiceProvider is null)
            {
                return;
            }

            try
            {
                // CloudOffline/offline deben seguir iniciando aunque AFIP no resuelva
                // el servicio en el contenedor; solo se omite el worker fiscal.
                _afipQueueService ??= ServiceProvider.GetService<AfipQueueService>();
                if (_afipQueueService is null)
                {
                    return;
                }

                _afipQueueCts ??= new CancellationTokenSource();
                await _afipQueueService.StartAsync(_afipQueueCts.Token);
                _afipQueueStarted = true;
                // The replay signal is attached only after a successful start, so replay requests
                // reach a running queue.
                AttachCloudOfflineAfipReplaySignal();
            }
            catch (Exception)
            {
            }

            // The health monitor is tried after the queue start completes or throws. The early
            // returns above skip it.
            await StartAfipHealthMonitorDeferredAsync();
        }

        /// <summary>
        /// Starts the health monitor once, and only in production mode with an existing certificate
        /// file. Errors are swallowed, and the started flag stays false after a failure.
        /// </summary>
        private async Task StartAfipHealthMonitorDeferredAsync()
        {
            if (!BusinessRegion.FiscalEnabled)
            {
                return;
            }

            if (_afipHealthMonitorStarted || ServiceProvider is null)
            {
                return;
            }

            try
            {
                if (!Settings.Default.AfipModoProduccion)
                {
                    return;
                }

                var certPath = Settings.Default.RutaCertificadoPfx;
                if (string.IsNullOrWhiteSpace(certPath) || !File.Exists(certPath))
                {
                    return;
                }

                _afipHealthMonitorService ??= ServiceProvider.GetService<AfipHealthMonitorService>();
                if (_afipHealthMonitorService is null)
                {
                    return;
                }

                _afipHealthMonitorCts ??= new CancellationTokenSource();
                await _afipHealthMonitorService.StartAsync(_afipHealthMonitorCts.Token);
                _afipHealthMonitorStarted = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Subscribes to AfipReplayQueued on the runtime service. When the same instance is already
        /// subscribed, nothing is done. Any previous subscription is detached first, so the handler
        /// is never attached twice.
        /// </summary>
        private void AttachCloudOfflineAfipReplaySignal()
        {
            var runtimeService = ServiceProvider?.GetService<CloudOfflineRuntimeService>();
            if (runtimeService is null)
            {
                return;
            }

            if (ReferenceEquals(_afipReplayRuntimeSubscription, runtimeService))
            {
                return;
            }

            DetachCloudOfflineAfipReplaySignal();
            runtimeService.AfipReplayQueued += OnCloudOfflineAfipReplayQueued;
            _afipReplayRuntimeSubscription = runtimeService;
        }

        private void DetachCloudOfflineAfipReplaySignal()
        {
            if (_afipReplayRuntimeSubscription is null)
            {
                return;
            }

            _afipReplayRuntimeSubscription.AfipReplayQueued -= OnCloudOfflineAfipReplayQueued;
            _afipReplayRuntimeSubscription = null;
        }

        /// <summary>
        /// The service and token are copied to locals, so a later change to the fields does not
        /// affect this run. No run starts when the service is missing or cancellation was
        /// requested.
        /// </summary>
        private void OnCloudOfflineAfipReplayQueued()
        {
            var queueService = _afipQueueService;
            var token = _afipQueueCts?.Token ?? CancellationToken.None;
            if (queueService is null || token.IsCancellationRequested)
            {
                return;
            }

            // The queue runs on the thread pool without being awaited, so the event raiser is not
            // blocked. Every exception is caught there, so the task never ends faulted.
            _ = Task.Run(async () =>
            {
                try
                {
                    await queueService.ProcessQueueAsync(token);
                }
                catch (OperationCanceledException)
                {
                }
                catch
                {
                }
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The shutdown cleanup runs before the base OnExit.
            EjecutarLimpiezaDeCierre();
            base.OnExit(e);
        }
    }
}
