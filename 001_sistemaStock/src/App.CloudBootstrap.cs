/*
 * Decides at startup whether this desktop client may run against its database and cloud, fetches
 * cloud connection settings for a tenant, and guards the local encrypted SQLite file. Two version
 * floors, one recorded in MySQL and one sent by the cloud, feed a single compatibility status;
 * SetMySqlVersionFloor re-runs that check on every change. In cloud mode,
 * TryReconnectCloudAtStartupAsync asks the user for an API key and calls
 * TryBootstrapCloudConfigForStartupAsync until connection data exists or the user cancels. The
 * bootstrap writes the fetched values into CloudSecretsConfig and Settings. The SQLite helpers
 * check integrity, fold WAL files into the main file, keep copies of damaged files and choose the
 * message shown for unhandled exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Ventanas;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading;
using MaterialDesignThemes.Wpf;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;

namespace sistemaStock
{
    public partial class App : Application
    {
        /// <summary>
        /// Picks the one version that blocks this client, or none. The MySQL floor is normalized
        /// and compared with the client's MySQL compatibility version, while the cloud minimum is
        /// compared with the full app version. Example: app 2.3.0, floor 2.4.0 and cloud minimum
        /// 2.5.0 give the cloud minimum with no device name. With a cloud minimum of 2.3.5, the
        /// floor of 2.4.0 stays because 2.3.5 is below it.
        /// </summary>
        private static void ReevaluateCompatibilityStatus()
        {
            var currentVersion = GetCurrentAppVersion();
            var currentMySqlCompatibilityVersion = GetCurrentMySqlCompatibilityVersion();
            Version? blockingVersion = null;
            var restrictionSource = CompatibilityRestrictionSource.None;
            string? deviceName = null;

            if (_mySqlVersionFloor != null &&
                NormalizeToCompatibilityVersion(_mySqlVersionFloor) > currentMySqlCompatibilityVersion)
            {
                blockingVersion = _mySqlVersionFloor;
                restrictionSource = CompatibilityRestrictionSource.MySqlFloor;
                deviceName = _mySqlVersionFloorDeviceName;
            }

            // El mínimo cloud pesa SOLO si iguala o sube el piso que impone la base de datos.
            if (_cloudMinDesktopVersion != null &&
                _cloudMinDesktopVersion > currentVersion &&
                (blockingVersion == null || _cloudMinDesktopVersion >= blockingVersion))
            {
                blockingVersion = _cloudMinDesktopVersion;
                restrictionSource = CompatibilityRestrictionSource.CloudMinVersion;
                // A cloud restriction has no originating device, so any device name taken from the
                // floor is dropped.
                deviceName = null;
            }

            if (blockingVersion == null)
            {
                SetCompatibilityStatus(ClientCompatibilityStatus.UpToDate(currentVersion));
                return;
            }

            SetCompatibilityStatus(ClientCompatibilityStatus.Outdated(
                currentVersion,
                blockingVersion,
                deviceName,
                BuildCompatibilityUserMessage(restrictionSource),
                restrictionSource));
        }

        /// <summary>
        /// A null argument clears the floor, its device name and its timestamp together, so no
        /// stale device name outlives a removed floor.
        /// </summary>
        private static void SetMySqlVersionFloor(DatabaseVersionFloorInfo? floorInfo)
        {
            if (floorInfo == null)
            {
                _mySqlVersionFloor = null;
                _mySqlVersionFloorDeviceName = null;
                _mySqlVersionFloorUpdatedAt = null;
            }
            else
            {
                _mySqlVersionFloor = floorInfo.Value.RequiredVersion;
                _mySqlVersionFloorDeviceName = floorInfo.Value.DeviceName;
                _mySqlVersionFloorUpdatedAt = floorInfo.Value.UpdatedAt;
            }

            // The re-evaluation runs in both branches, so the published status always matches the
            // floor just stored.
            ReevaluateCompatibilityStatus();
        }

        /// <summary>
        /// Returns true when the configured sign endpoint parses as an absolute URI with a local
        /// host. Only when the selector variable is on does it also look at the effective MySQL
        /// host. A failure while reading that configuration counts as not local.
        /// </summary>
        private static bool IsLocalCloudEndpoint()
        {
            if (Uri.TryCreate(CloudSecretsConfig.GetSignEndpoint() ?? string.Empty, UriKind.Absolute, out var endpoint) &&
                IsLocalHost(endpoint.Host))
            {
                return true;
            }

            if (!IsCloudEnvironmentSelectorEnabled())
                return false;

            try
            {
                var dbHost = DbConfigHelper.GetEffectiveMySqlConfig().Host;
                return CloudApiEndpointHelper.IsLocalHost(dbHost);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mirrors IsLocalCloudEndpoint for the testing environment. The sign endpoint is checked
        /// first. Then, only with the selector on, the MySQL host is compared case-insensitively
        /// with the host of the testing sign endpoint.
        /// </summary>
        internal static bool IsTestingCloudEndpoint()
        {
            if (CloudApiEndpointHelper.IsTestingEndpoint(CloudSecretsConfig.GetSignEndpoint() ?? string.Empty))
                return true;

            if (!IsCloudEnvironmentSelectorEnabled())
                return false;

            try
            {
                var dbHost = DbConfigHelper.GetEffectiveMySqlConfig().Host;
                return Uri.TryCreate(CloudApiEndpointHelper.GetTestingCloudSignEndpoint(), UriKind.Absolute, out var testingAdvenHost) &&
                       string.Equals(dbHost, testingAdvenHost.Host, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The first non-blank value wins, in this order: user scope, then machine scope, then
        /// process. A value that ParseBool does not recognise, such as "on", counts as off and does
        /// not fall through to the next scope.
        /// </summary>
        private static bool IsCloudEnvironmentSelectorEnabled()
        {
            var userValue = Environment.GetEnvironmentVariable("PRIRATO_SHOW_CLOUD_ENV_SELECTOR", EnvironmentVariableTarget.User);
            if (!string.IsNullOrWhiteSpace(userValue))
                return ParseBool(userValue, false);

            var machineValue = Environment.GetEnvironmentVariable("PRIRATO_SHOW_CLOUD_ENV_SELECTOR", EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrWhiteSpace(machineValue))
                return ParseBool(machineValue, false);

            var processValue = Environment.GetEnvironmentVariable("PRIRATO_SHOW_CLOUD_ENV_SELECTOR");
            return !string.IsNullOrWhiteSpace(processValue) && ParseBool(processValue, false);
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, so " YES " gives true and "No" gives
        /// false. Any other text returns defaultValue.
        /// </summary>
        private static bool ParseBool(string value, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            var normalized = value.Trim().ToLowerInvariant();
            if (normalized is "1" or "true" or "yes")
                return true;
            if (normalized is "0" or "false" or "no")
                return false;
            return defaultValue;
        }

        /// <summary>
        /// Only host, database name and user must be non-blank. Password and port are not checked
        /// here.
        /// </summary>
        private static bool HasCloudDbSecrets()
        {
            return !string.IsNullOrWhiteSpace(CloudSecretsConfig.GetDbHost())
                && !string.IsNullOrWhiteSpace(CloudSecretsConfig.GetDbName())
                && !string.IsNullOrWhiteSpace(CloudSecretsConfig.GetDbUser());
        }

        /// <summary>
        /// Order of preference: the stored sign endpoint, then DefaultCloudSignEndpoint when the
        /// selector is off, then the testing endpoint when it is on.
        /// </summary>
        private static string GetStartupCloudSignEndpoint()
        {
            var signEndpoint = CloudSecretsConfig.GetSignEndpoint() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(signEndpoint))
                return signEndpoint;

            if (!IsCloudEnvironmentSelectorEnabled())
                return DefaultCloudSignEndpoint;

            return CloudApiEndpointHelper.GetTestingCloudSignEndpoint();
        }

        private static Uri GetCloudBaseUriFromSignEndpoint(string signEndpoint)
        {
            if (!string.IsNullOrWhiteSpace(signEndpoint) &&
                Uri.TryCreate(signEndpoint, UriKind.Absolute, out var parsed))
            {
                return new Uri($"{parsed.Scheme}://{parsed.Authority}");
            }

            // An empty or unparsable endpoint falls back to the testing base when the selector is
            // on, and to the fixed production base otherwise.
            return CloudApiEndpointHelper.GetBaseUriFromSignEndpoint(null,
                IsCloudEnvironmentSelectorEnabled()
                    ? CloudApiEndpointHelper.GetTestingCloudBaseUri()
                    : new Uri("https://api.cloud-stock.example"));
        }

        /// <summary>
        /// Fetches the tenant's connection settings and stores them. It returns without doing
        /// anything unless the mode is "Nube" (case-insensitive), an alias is set and an API key is
        /// present. Callers must therefore check CloudSecretsConfig afterwards, not assume success.
        /// Failures arrive as exceptions: suspension, an HTTP error status, a JSON error or an
        /// incomplete payload.
        /// </summary>
        private static async Task TryBootstrapCloudConfigForStartupAsync()
        {
            var alias = Settings.Default.CloudAlias ?? string.Empty;
            var signApiKey = CloudSecretsConfig.GetSignApiKey();
            var hasSignApiKey = CloudSecretsConfig.HasSignApiKey();
            var hasDbSecrets = HasCloudDbSecrets();
            var hasSignEndpoint = !string.IsNullOrWhiteSpace(CloudSecretsConfig.GetSignEndpoint());

            if (!string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(alias) ||
                !hasSignApiKey ||
                string.IsNullOrWhiteSpace(signApiKey))
            {
                return;
            }

            var signEndpoint = GetStartupCloudSignEndpoint();
            var cloudBaseUri = GetCloudBaseUriFromSignEndpoint(signEndpoint);
            AppLog.Info(
                "Startup",
                "BootstrapCloudConfig",
                "Intentando hidratar configuración cloud para el arranque.",
                "PENDIENTE",
                extra: new Dictionary<string, string>
                {
                    ["Alias"] = alias,
                    ["BaseUri"] = cloudBaseUri.ToString(),
                    ["HasDbSecrets"] = hasDbSecrets ? "true" : "false",
                    ["HasSignEndpoint"] = hasSignEndpoint ? "true" : "false"
                });

            // The ten-second timeout bounds how long startup can block on the cloud.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.Add("x-api-key", signApiKey);
            client.DefaultRequestHeaders.Add("X-PRIRATO-REGIONAL-PROFILE", "1");

            var endpointPath = "/api/v1/tenants/" + alias + "/config";
            var configUri = new Uri(cloudBaseUri, endpointPath);

            var response = await client.GetAsync(configUri);
            // Only a 403 whose JSON error is TENANT_SUSPENDED gets its own exception. Any other
            // 403 falls through to EnsureSuccessStatusCode below and fails as an ordinary HTTP
            // error.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                var forbiddenBody = await response.Content.ReadAsStringAsync();
                var forbidden = JsonSerializer.Deserialize<StartupCloudErrorDto>(forbiddenBody,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                if (string.Equals(forbidden?.Error, "TENANT_SUSPENDED", StringComparison.OrdinalIgnoreCase))
                {
                    throw new CloudTenantSuspendedException(forbidden?.Message);
                }
            }

            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync();
            var config = JsonSerializer.Deserialize<StartupCloudConfigDto>(body,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            // Validation happens before any setting is written, so an incomplete answer leaves the
            // stored DB secrets as they were.
            if (config == null || string.IsNullOrWhiteSpace(config.Host) || string.IsNullOrWhiteSpace(config.Database) || string.IsNullOrWhiteSpace(config.User))
                throw new InvalidOperationException("La API cloud devolvió una configuración incompleta para el arranque.");

            _startupCloudCountryCode = config.CountryCode;
            // Marks that a cloud config arrived during this startup, together with its country
            // code.
            _startupCloudConfigLoaded = true;

            CloudSecretsConfig.SetDbHost(config.Host);
            // A port of zero or below falls back to 3306. The log entry below repeats the same
            // rule so it shows the port actually stored.
            CloudSecretsConfig.SetDbPort(config.Port > 0 ? config.Port : 3306);
            CloudSecretsConfig.SetDbName(config.Database);
            CloudSecretsConfig.SetDbUser(config.User);
            CloudSecretsConfig.SetDbPassword(config.Password);
            // Without a sign endpoint in the answer, the endpoint used for this request is kept,
            // so later calls go to the same server.
            CloudSecretsConfig.SetSignEndpoint(string.IsNullOrWhiteSpace(config.SignEndpoint) ? signEndpoint : config.SignEndpoint);
            // OFFLINE_CRITICAL: si la nube no lo informa, se conserva el valor actual.
            CloudSecretsConfig.SetOfflineCriticalEnabled(
                config.OfflineCriticalEnabled ?? CloudSecretsConfig.GetOfflineCriticalEnabled(defaultValue: true));
            // A missing history window defaults to 90 days. The offline critical flag above
            // instead keeps whatever was stored before, defaulting to true.
            CloudSecretsConfig.SetOfflineHistoryDays(config.OfflineHistoryDays ?? 90);
            CloudSecretsConfig.SetOfflineWriterPolicy(config.OfflineWriterPolicy);
            // A local database host always gets SSL mode "None". Otherwise the cloud's mode is
            // used, or the current setting when the cloud sends none.
            Settings.Default.DbSslMode = IsLocalHost(config.Host) ? "None" : (config.SslMode ?? Settings.Default.DbSslMode);
            // Guardar el CA del certificado antes que el flag de verificación.
            try
            {
                // Only I/O and access errors while saving the CA are logged and skipped. Any other
                // exception aborts the bootstrap before the verify flag is set. When Save returns
                // null, the stored CA path is left unchanged.
                var savedCa = CloudCaStore.Save(alias, config.SslCaPem, null);
                if (savedCa != null)
                    CloudSecretsConfig.SetDbSslCa(savedCa);
            }
            catch (Exception caEx) when (caEx is IOException || caEx is UnauthorizedAccessException)
            {
                AppLog.Advertencia("Startup", "BootstrapCloudCa",
                    "No se pudo guardar el CA de la Nube: " + caEx.Message, "FALLA");
            }
            CloudSecretsConfig.SetDbSslVerify(config.SslVerify);
            // The per-user endpoint setting is emptied, so the value kept in CloudSecretsConfig is
            // the one in effect.
            Settings.Default.CloudSignEndpoint = string.Empty;
            // Plan code and name change only when the cloud sends a non-blank value, so an empty
            // field never erases a known plan.
            if (!string.IsNullOrWhiteSpace(config.PlanCode))
                Settings.Default.CloudPlanCode = config.PlanCode.Trim();
            if (!string.IsNullOrWhiteSpace(config.PlanName))
                Settings.Default.CloudPlanName = config.PlanName.Trim();
            // A single save persists every Settings change made above.
            UserSettingsSaveHelper.TrySaveFromCaller();
            AppLog.Info(
                "Startup",
                "BootstrapCloudConfig",
                "Configuración cloud hidratada correctamente para el arranque.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["Alias"] = alias,
                    ["Host"] = config.Host,
                    ["Port"] = (config.Port > 0 ? config.Port : 3306).ToString(),
                    ["Database"] = config.Database,
                    ["SignEndpoint"] = config.SignEndpoint ?? signEndpoint,
                    ["DbSslMode"] = Settings.Default.DbSslMode
                });
        }

        /// <summary>
        /// Returns true when startup may continue. That happens when no reconnect is needed, when
        /// the endpoint is local, or once DB connection data exists after a bootstrap. It returns
        /// false only when the user closes the dialog.
        /// </summary>
        private async Task<bool> TryReconnectCloudAtStartupAsync()
        {
            var hasApiKey = CloudSecretsConfig.HasSignApiKey();
            if (!NubeStartupRecovery.NeedsReconnect(
                    Settings.Default.AppMode,
                    hasApiKey,
                    CloudSecretsConfig.HasDbConfig(),
                    Environment.GetEnvironmentVariable("PRIRATO_DB_HOST")) ||
                IsLocalCloudEndpoint())
                return true;

            AppLog.Advertencia(
                "Startup",
                "ReconectarNube",
                "Modo Nube sin clave de activación o sin datos de conexión: se pide la clave para seguir.",
                "PENDIENTE",
                extra: new Dictionary<string, string>
                {
                    ["HasSignApiKey"] = hasApiKey ? "true" : "false",
                    ["HasDbHost"] = string.IsNullOrWhiteSpace(CloudSecretsConfig.GetDbHost()) ? "false" : "true",
                    ["CloudAlias"] = (Settings.Default.CloudAlias ?? string.Empty).Trim()
                });
            // The saved theme is applied first so the dialog opens with the user's look.
            CargarYAplicarTemaGuardado();
            var cloudBaseUri = GetCloudBaseUriFromSignEndpoint(GetStartupCloudSignEndpoint());
            while (true)
            {
                // The dialog is prefilled with the stored key only when one existed before. After
                // the first pass, hasApiKey is true, so the key just entered is shown again.
                var window = new ReconectarNubeWindow(
                    Settings.Default.CloudAlias,
                    hasApiKey ? CloudSecretsConfig.GetSignApiKey() : null,
                    cloudBaseUri);
                if (!window.ShowDialog().GetValueOrDefault())
                {
                    AppLog.Info(
                        "Startup",
                        "ReconectarNube",
                        "Se cerró la ventana sin reconectar la nube.",
                        "CANCELADO");
                    return false;
                }

                // The key is stored before the bootstrap, which reads it back from
                // CloudSecretsConfig.
                CloudSecretsConfig.SetSignApiKey(window.ApiKey);
                // The alias is saved only when it differs from the stored one after trimming,
                // ignoring case, which avoids a settings write on each retry.
                if (!string.Equals(
                        (Settings.Default.CloudAlias ?? string.Empty).Trim(),
                        window.Alias,
                        StringComparison.OrdinalIgnoreCase))
                {
                    Settings.Default.CloudAlias = window.Alias;
                    UserSettingsSaveHelper.TrySaveFromCaller();
                }

                // Every bootstrap error is logged and swallowed, including tenant suspension. The
                // loop then decides only from whether DB config is present.
                try
                {
                    await TryBootstrapCloudConfigForStartupAsync();
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia(
                        "Startup",
                        "ReconectarNube",
                        "La clave es válida pero no se pudo traer la configuración de la nube: " + ex.Message,
                        "FALLA");
                }

                if (CloudSecretsConfig.HasDbConfig())
                {
                    AppLog.Info(
                        "Startup",
                        "ReconectarNube",
                        "Se volvió a conectar la nube desde el inicio.",
                        "OK");
                    return true;
                }
                // La clave anduvo pero sigue sin datos de conexión: se pide de nuevo
                // hasta tenerlos o hasta que se cancele.
                hasApiKey = true;
            }
        }

        /// <summary>
        /// Polls every 200 ms until the file is gone or msTimeout passes (30 s by default, about
        /// 150 checks). Then it makes one delete attempt and ignores any failure, so the method
        /// returns whether or not the file still exists.
        /// </summary>
        private static void WaitForFileGone(string path, int msTimeout = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < msTimeout && File.Exists(path))
            {
                Thread.Sleep(200);
            }

            if (File.Exists(path))
            {
                try { File.Delete(path); } catch { /* ignore si sigue bloqueado */ }
            }
        }

        /// <summary>
        /// Tries code pages 1252 and 850 and reports to debug output only. GetEncoding throws when
        /// a code page is not available, and that exception is caught and written out instead of
        /// stopping startup.
        /// </summary>
        private static void LogEncodingAvailability()
        {
            try
            {
                var testEncoding = Encoding.GetEncoding(1252);
                var logEncoding = Encoding.GetEncoding(850);
                System.Diagnostics.Debug.WriteLine($"[Startup] Encoding 1252 disponible: {testEncoding.EncodingName}");
                System.Diagnostics.Debug.WriteLine($"[Startup] Encoding 850 disponible: {logEncoding.EncodingName}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Startup] No se pudieron inicializar encodings OEM: {ex.Message}");
            }
        }

        /// <summary>
        /// On Windows versions before 10, the handler is pinned to TLS 1.2 and skips the revocation
        /// check. On other systems it keeps the defaults. The caller owns the returned handler.
        /// </summary>
        private static HttpClientHandler CreateTlsCompatibleHttpHandler()
        {
            var handler = new HttpClientHandler();

            if (OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10))
            {
                // Win7/Win8.1: forzamos TLS 1.2 y omitimos el chequeo de revocación
                // de la cadena del certificado.
                handler.SslProtocols = SslProtocols.Tls12;
                handler.CheckCertificateRevocationList = false;
            }

            return handler;
        }

        /// <summary>
        /// Searches the whole exception tree. Each inner exception of an AggregateException is
        /// checked, and the InnerException chain is followed recursively, so a wrapped
        /// OutOfMemoryException at any depth counts.
        /// </summary>
        private static bool IsOutOfMemoryException(Exception ex)
        {
            if (ex is OutOfMemoryException)
                return true;

            if (ex is AggregateException aggregate)
                return aggregate.InnerExceptions.Any(IsOutOfMemoryException);

            return ex.InnerException != null && IsOutOfMemoryException(ex.InnerException);
        }

        /// <summary>
        /// ToString includes the message, the stack trace and the inner exceptions, so a match on
        /// any of these three type names in any frame marks the error as a barcode rendering
        /// problem.
        /// </summary>
        private static bool IsBarcodeImageOutOfMemory(Exception ex)
        {
            var text = ex.ToString();
            return text.Contains("CachedBitmap", StringComparison.OrdinalIgnoreCase)
                || text.Contains("BarcodeLabelRenderer", StringComparison.OrdinalIgnoreCase)
                || text.Contains("CustomBarcodeControl", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSqliteDatabaseValid(string? sqlitePath)
        {
            if (string.IsNullOrWhiteSpace(sqlitePath) || !File.Exists(sqlitePath))
                return false;

            try
            {
                using (var connection = new SQLiteConnection($"Data Source={sqlitePath};Version=3;Read Only=True;"))
                {
                    connection.Open();
                    using (var command = new SQLiteCommand("PRAGMA integrity_check;", connection))
                    {
                        var integrity = command.ExecuteScalar() as string;
                        return string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Recovery is possible only when both paths and the key are known and the decrypted copy
        /// exists and passes the integrity check. Otherwise it returns false and the caller handles
        /// the original error.
        /// </summary>
        private bool TryRecoverCorruptedEncryptedDatabase(Exception ex)
        {
            if (string.IsNullOrWhiteSpace(_decryptedDbPath) ||
                string.IsNullOrWhiteSpace(_encryptedDbPath) ||
                _dbKey == null)
            {
                return false;
            }

            if (!File.Exists(_decryptedDbPath))
                return false;

            if (!IsSqliteDatabaseValid(_decryptedDbPath))
                return false;

            try
            {
                if (File.Exists(_encryptedDbPath))
                {
                    var corruptedBackupPath = _encryptedDbPath + ".corrupt";
                    // The damaged encrypted file is moved to a fixed ".corrupt" name, so a later
                    // recovery replaces the previous backup.
                    File.Move(_encryptedDbPath, corruptedBackupPath, overwrite: true);
                }
            }
            catch
            {
                // Si no se puede mover, igual se re-encripta con overwrite.
            }

            // After this encryption attempt, the method shows the recovery message and returns
            // true.
            TryEncryptSqliteDatabase(_decryptedDbPath, _encryptedDbPath, _dbKey);
            ErrorReportHelper.ShowError(
                ex,
                "Se detecto un archivo cifrado dañado. Se recupero la base local y se re-cifro automaticamente.",
                "Recuperacion de Base de Datos");
            return true;
        }

        /// <summary>
        /// Copies each existing file next to itself with a ".corrupt-" suffix and the UTC time to
        /// the second. The copy does not overwrite, so a second call in the same second fails
        /// silently and that file is not listed. The exception is returned rather than thrown, so
        /// the caller decides where to throw it.
        /// </summary>
        private static Exception PreserveLegacyEvidenceAndFail(Exception ex, string motivo, string encryptedDbPath, string decryptedDbPath)
        {
            var preserved = new List<string>();
            if (!string.IsNullOrEmpty(encryptedDbPath) && File.Exists(encryptedDbPath))
            {
                try
                {
                    var backup = encryptedDbPath + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    File.Copy(encryptedDbPath, backup, overwrite: false);
                    preserved.Add(Path.GetFileName(backup));
                }
                catch { }
            }
            if (!string.IsNullOrEmpty(decryptedDbPath) && File.Exists(decryptedDbPath))
            {
                try
                {
                    var backup = decryptedDbPath + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    File.Copy(decryptedDbPath, backup, overwrite: false);
                    preserved.Add(Path.GetFileName(backup));
                }
                catch { }
            }

            AppLog.Error(
                modulo: "BaseDatos",
                accion: "EvidenciaLegacyConservada",
                descripcion: "No se pudo usar la copia legacy; se conservó una copia de la evidencia y no se creó una base vacía.",
                ex: ex,
                resultado: "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["Motivo"] = motivo,
                    ["ArchivosPreservados"] = preserved.Count == 0 ? "Ninguno" : string.Join(", ", preserved)
                });

            // The reason text goes into the user message and the original exception is kept as the
            // inner exception.
            return new InvalidOperationException(
                "No se pudo abrir la base local ni su copia legacy. No se creó una " +
                "base nueva para no descartar tus datos. Contactá a soporte indicando el motivo: " + motivo + ".",
                ex);
        }

        /// <summary>
        /// Si al abrir la base SQLite hubo que rescatarla de un daño, se le avisa al usuario QUÉ se
        /// perdió y se deja asentado en el registro y en el reporte de errores.
        /// </summary>
        private static void NotificarRescateDeBaseSiCorresponde()
        {
            // A null report means nothing was salvaged at this open, and the user sees nothing.
            SecureSqliteDatabase.SalvageReport? rescate = SecureSqliteDatabase.ConsumeLastSalvageReport();
            if (rescate == null)
                return;

            var mensaje = "Se detectó un daño en la base de datos local y PRIRATO recuperó la información que pudo leer.\n\n"
                + "El archivo dañado se conservó como " + rescate.PreservedFileName + " en la carpeta de datos.\n\n"
                + "Revisá que los datos estén completos. Si falta información, restaurá el último respaldo "
                + "desde Ajustes > Respaldo > Importar copia.";
            // Tables that could not be recovered are listed only when there are any, so a full
            // rescue gets the shorter message.
            if (rescate.TablasOmitidas.Count > 0)
                mensaje += "\n\nNo se pudo recuperar información de: " + string.Join(", ", rescate.TablasOmitidas) + ".";

            AppLog.Advertencia(
                modulo: "BaseDatos",
                accion: "RescateInformado",
                descripcion: "Se informó al usuario que la base local fue recuperada parcialmente.",
                resultado: "OK",
                extra: new Dictionary<string, string>
                {
                    ["ArchivoDañado"] = rescate.PreservedFileName,
                    ["TablasRecuperadas"] = rescate.TablasRecuperadas.ToString(CultureInfo.InvariantCulture),
                    ["FilasOmitidas"] = rescate.FilasOmitidas.ToString(CultureInfo.InvariantCulture)
                });

            // Reporte de errores (no bloquea).
            _ = ErrorReportHelper.SendErrorReportAsync(new InvalidOperationException(
                "Rescate automático de una base SQLite dañada. Archivo conservado: " + rescate.PreservedFileName
                + ". Tablas recuperadas: " + rescate.TablasRecuperadas.ToString(CultureInfo.InvariantCulture)
                + ". Tablas omitidas: " + (rescate.TablasOmitidas.Count == 0 ? "ninguna" : string.Join(", ", rescate.TablasOmitidas))
                + ". Filas omitidas: " + rescate.FilasOmitidas.ToString(CultureInfo.InvariantCulture) + "."));

            // El aviso va al final de la cola del Dispatcher.
            Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                CustomMessageBox.ShowInfo(mensaje, "Recuperación de la base de datos");
            }));
        }

        /// <summary>
        /// Order matters here. A graphics quota error switches to constrained mode and warns at
        /// most once. Out-of-memory errors get a barcode-specific or a general memory text. Only
        /// other errors show their own message under the given title.
        /// </summary>
        private static void ShowUnhandledExceptionMessage(Exception ex, string title)
        {
            if (UiRenderSafetyHelper.IsGraphicsQuotaException(ex))
            {
                UiRenderSafetyHelper.ActivateResourceConstrainedMode(nameof(ShowUnhandledExceptionMessage), ex);
                UiRenderSafetyHelper.ShowQuotaWarningOnce();
                return;
            }

            if (IsOutOfMemoryException(ex))
            {
                if (IsBarcodeImageOutOfMemory(ex))
                {
                    CustomMessageBox.ShowInfo(
                        "No se pudo generar la vista previa del codigo de barras por falta de memoria RAM o virtual disponible.\n" +
                        "Esto suele ocurrir con etiquetas o tamaños muy grandes.\n\n" +
                        "Reduzca el tamaño del codigo/etiqueta o cierre otras aplicaciones y vuelva a intentar.",
                        "Error de memoria");
                    return;
                }

                CustomMessageBox.ShowInfo(
                    "PRIRATO se quedo sin memoria RAM o memoria virtual disponible (no es falta de espacio en disco).\n\n" +
                    "Cierre otras aplicaciones, reinicie el sistema y vuelva a intentar.\n" +
                    "Si el problema persiste, contacte a soporte.",
                    "Error de memoria");
                return;
            }

            CustomMessageBox.ShowInfo(
                "Se produjo un error inesperado.\n\n" + ex.Message,
                title);
        }

        /// <summary>
        /// Matches only a NullReferenceException whose stack trace contains this exact
        /// MaterialDesign behaviour method, compared case-sensitively. Exceptions without a stack
        /// trace never match.
        /// </summary>
        private static bool IsIgnorableMaterialDesignTextBoxLayoutException(Exception ex)
        {
            if (ex is not NullReferenceException)
                return false;

            var stackTrace = ex.StackTrace;
            return !string.IsNullOrWhiteSpace(stackTrace) &&
                   stackTrace.Contains(
                       "MaterialDesignThemes.Wpf.Behaviors.TextBoxLineCountBehavior.UpdateAttachedProperties",
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// All three frames must be present, which limits the match to a null reference raised
        /// while a DataGrid commits an edit through its BindingGroup.
        /// </summary>
        private static bool IsIgnorableDataGridBindingGroupCommitException(Exception ex)
        {
            if (ex is not NullReferenceException)
                return false;

            var stackTrace = ex.StackTrace;
            if (string.IsNullOrWhiteSpace(stackTrace))
                return false;

            return stackTrace.Contains("System.Windows.Data.BindingGroup.UpdateValues()", StringComparison.Ordinal) &&
                   stackTrace.Contains("System.Windows.Controls.DataGrid.OnExecutedCommitEdit", StringComparison.Ordinal) &&
                   stackTrace.Contains("System.Windows.Controls.DataGrid.EndEdit", StringComparison.Ordinal);
        }

        /// <summary>
        /// Delegates to the behaviour class with "Sorting" as the collection view operation to look
        /// for.
        /// </summary>
        internal static bool IsIgnorableDataGridSortDuringEditException(Exception ex)
        {
            return DataGridEditDismissBehavior.IsCollectionViewOperationDuringEditException(ex, "Sorting");
        }

        /// <summary>
        /// A missing path or file counts as success, since there is nothing to checkpoint. Busy or
        /// locked errors are retried up to maxAttempts, with a 300 ms wait each time; with the
        /// default of 3 that is at most three opens and 900 ms of waiting. Any other error stops at
        /// once and returns false.
        /// </summary>
        private static bool TryCheckpointWal(string? sqlitePath, int maxAttempts = 3)
        {
            if (string.IsNullOrWhiteSpace(sqlitePath) || !File.Exists(sqlitePath))
                return true;

            var connectionString = $"Data Source={sqlitePath};Version=3;BusyTimeout=5000;";

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Pooled connections are cleared first so idle handles from this process do
                    // not hold the file during the checkpoint.
                    SQLiteConnection.ClearAllPools();

                    using var cnn = new SQLiteConnection(connectionString);
                    cnn.Open();

                    using var checkpointCmd = new SQLiteCommand("PRAGMA wal_checkpoint(TRUNCATE);", cnn);
                    // TRUNCATE copies the WAL content into the main file and empties the WAL.
                    // Switching the journal to DELETE afterwards leaves the database as a single
                    // file.
                    checkpointCmd.ExecuteNonQuery();

                    using var journalCmd = new SQLiteCommand("PRAGMA journal_mode=DELETE;", cnn);
                    journalCmd.ExecuteScalar();

                    return true;
                }
                catch (SQLiteException sqlEx) when
                    (sqlEx.ResultCode == SQLiteErrorCode.Busy || sqlEx.ResultCode == SQLiteErrorCode.Locked)
                {
                    Thread.Sleep(300);
                    continue;
                }
                catch
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// The -wal and -shm files are removed in separate try blocks, so failing to delete one
        /// does not stop the other. All errors are ignored.
        /// </summary>
        private static void DeleteWalArtifacts(string? sqlitePath)
        {
            if (string.IsNullOrWhiteSpace(sqlitePath))
                return;

            try
            {
                var walPath = sqlitePath + "-wal";
                if (File.Exists(walPath))
                    File.Delete(walPath);
            }
            catch
            {
            }

            try
            {
                var shmPath = sqlitePath + "-shm";
                if (File.Exists(shmPath))
                    File.Delete(shmPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reports true when the WAL is larger than 32 bytes, or when the WAL or the -shm file was
        /// written after the main database file. No path or no WAL file gives false.
        /// </summary>
        private static bool HasPendingWalChanges(string? sqlitePath)
        {
            if (string.IsNullOrWhiteSpace(sqlitePath))
                return false;

            try
            {
                var walPath = sqlitePath + "-wal";
                if (!File.Exists(walPath))
                    return false;

                var walInfo = new FileInfo(walPath);
                if (walInfo.Length > 32)
                    return true;

                if (!File.Exists(sqlitePath))
                    return walInfo.Length > 32;

                // The timestamp comparison catches a small WAL that was still written after the
                // main file.
                var databaseLastWriteUtc = File.GetLastWriteTimeUtc(sqlitePath);
                if (walInfo.LastWriteTimeUtc > databaseLastWriteUtc)
                    return true;

                var shmPath = sqlitePath + "-shm";
                if (File.Exists(shmPath))
                {
                    var shmInfo = new FileInfo(shmPath);
                    if (shmInfo.LastWriteTimeUtc > databaseLastWriteUtc)
                        return true;
                }

                return false;
            }
            catch
            {
                // Si no se puede verificar el WAL, preferimos cifrar igual.
                return true;
            }
        }
    }
}
