/*
 * Keeps the app's cloud connection data, API keys, backup password and offline preferences in one
 * JSON object, encrypted for the current Windows user and stored in one file, with an in-memory
 * cache for each value. Every public getter and setter takes _lock and works through LoadSecrets.
 * LoadSecrets reads the canonical file; if that is missing it copies an older file into place, and
 * failing that it rebuilds values from user Settings. A setter changes one field and passes the
 * whole object to SaveSecrets, which writes only when the JSON differs from the last JSON read or
 * written. The static constructor removes entries that have already been moved out of the user
 * config file.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Configuration;
using System.Net.NetworkInformation;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// All mutable static state below is touched only inside methods that hold _lock. The private
    /// load, save and migration helpers take no lock of their own, so they must only be called from
    /// code that already holds it.
    /// </summary>
    public static class CloudSecretsConfig
    {
        // Fallback por defecto (mismo valor actualmente usado por la app).
        private const string DefaultSignApiKey = "YOUR_DEFAULT_SIGN_API_KEY";
        /// <summary>
        /// Single monitor shared by every cache field, the test path override, the persistence
        /// flags and the file itself. Monitor locks are reentrant, so a method holding it may call
        /// another public member that locks again (UseSecretsFileForTests calling
        /// ResetCachesForTests, for example).
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// A null cache means "not read yet". A value that is null in the file is therefore re-read
        /// from disk on every get, while an empty string is cached and returned as is. The nullable
        /// value-type caches below follow the same rule through HasValue.
        /// </summary>
        private static string? _cachedSignApiKey;
        private static string? _cachedSignEndpoint;
        private static string? _cachedUpdateAuthApiKey;
        private static string? _cachedUpdateAuthEndpoint;
        private static string? _cachedDbSslCa;
        private static string? _cachedDbSslCert;
        private static string? _cachedDbSslKey;
        private static string? _cachedDbHost;
        private static int? _cachedDbPort;
        private static string? _cachedDbUser;
        private static string? _cachedDbPassword;
        private static string? _cachedDbName;
        private static string? _cachedGeminiApiKey;
        private static string? _cachedBackupPassword;
        private static bool? _cachedOfflineCriticalEnabled;
        private static int? _cachedOfflineHistoryDays;
        private static string? _cachedOfflineWriterPolicy;
        private static int? _cachedCloudBranchId;
        private static string? _cachedCloudBranchName;
        private static string? _cachedCloudCatalogMode;
        /// <summary>
        /// Incremented by every SetGeminiApiKey call, including clears and sets to an unchanged
        /// value. ResetCachesForTests does not reset it, so it only ever grows during a process
        /// lifetime.
        /// </summary>
        private static int _geminiApiKeyVersion;

        public static int GeminiApiKeyVersion
        {
            get
            {
                // Read under the lock so a caller sees an increment made by a concurrent
                // SetGeminiApiKey once that call has released the lock.
                lock (_lock)
                {
                    return _geminiApiKeyVersion;
                }
            }
        }

        // Ubicación legacy (carpeta de datos local). cloud_secrets.dat vive ahora en la carpeta canónica;
        // esta copia sólo se migra si falta el archivo canónico.
        private static readonly string LegacySecretsFilePath =
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "sistemaStock", "cloud_secrets.dat");
        // Solo para pruebas unitarias: evita tocar el archivo real del secreto cloud.
        private static string? _secretsFilePathForTests;
        // Cache del último JSON persistido (aun cifrado, el bloque cifrado cambia en cada Protect). Evita reescribir
        // el archivo cifrado sin cambios cuando se invoca repetidamente Get*/LoadSecrets().
        private static string? _lastPersistedJson;

        // Estado pegajoso: una vez que el archivo de secretos NO se pudo abrir (p. ej. bloqueado por antivirus
        // o indexador), no se escribe encima.
        private static bool _secretsFileUnavailable;

        /// <summary>
        /// Runs once before the first use of any member. CleanupLegacyUserConfigEntries swallows
        /// its own failures, so a bad or missing user config cannot make type initialization fail.
        /// </summary>
        static CloudSecretsConfig()
        {
            CleanupLegacyUserConfigEntries();
        }

        /// <summary>
        /// Carpeta canónica del secreto: LocalApplicationData\JalraFen\PRIRATO\cloud_secrets.dat.
        /// </summary>
        private static string SecretsFilePath => _secretsFilePathForTests
            ?? System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraFen", "PRIRATO", "cloud_secrets.dat");

        /// <summary>
        /// Redirects every read and write to the given path and drops all caches, so the next get
        /// reads that file. Disposing the returned object restores the default path and drops the
        /// caches again. While the override is set, MigrateLegacySecretsFile returns immediately,
        /// so no real legacy or packaged-app file is copied into the test path.
        /// </summary>
        internal static IDisposable UseSecretsFileForTests(string path)
        {
            lock (_lock)
            {
                _secretsFilePathForTests = path;
                ResetCachesForTests();
            }

            return new SecretsFileOverride();
        }

        /// <summary>
        /// Besides the value caches, this also forgets the last persisted JSON and the unavailable
        /// flag. The next SaveSecrets therefore writes even if its JSON matches the file, and a
        /// file that was unavailable is treated as writable again. _geminiApiKeyVersion is left
        /// untouched.
        /// </summary>
        internal static void ResetCachesForTests()
        {
            lock (_lock)
            {
                _cachedSignApiKey = null;
                _cachedSignEndpoint = null;
                _cachedUpdateAuthApiKey = null;
                _cachedUpdateAuthEndpoint = null;
                _cachedDbSslCa = null;
                _cachedDbSslCert = null;
                _cachedDbSslKey = null;
                _cachedDbHost = null;
                _cachedDbPort = null;
                _cachedDbUser = null;
                _cachedDbPassword = null;
                _cachedDbName = null;
                _cachedGeminiApiKey = null;
                _cachedBackupPassword = null;
                _cachedOfflineCriticalEnabled = null;
                _cachedOfflineHistoryDays = null;
                _cachedOfflineWriterPolicy = null;
                _cachedCloudBranchId = null;
                _cachedCloudBranchName = null;
                _cachedCloudCatalogMode = null;
                _lastPersistedJson = null;
                _secretsFileUnavailable = false;
            }
        }

        /// <summary>
        /// Returned by UseSecretsFileForTests. Dispose takes the lock and can run more than once;
        /// each call just clears the override and the caches again.
        /// </summary>
        private sealed class SecretsFileOverride : IDisposable
        {
            public void Dispose()
            {
                lock (_lock)
                {
                    _secretsFilePathForTests = null;
                    ResetCachesForTests();
                }
            }
        }

        /// <summary>
        /// Serialized with default System.Text.Json options, so the property names are the JSON
        /// keys in the stored file. Renaming a property leaves the old key unread. DbPort and
        /// CloudBranchId use 0 to mean "not set", and readers treat values at or below 0 that way.
        /// </summary>
        private class CloudSecrets
        {
            public string? SignApiKey { get; set; }
            public string? SignEndpoint { get; set; }
            public string? UpdateAuthApiKey { get; set; }
            public string? UpdateAuthEndpoint { get; set; }
            public string? DbSslCa { get; set; }
            public string? DbSslCert { get; set; }
            public string? DbSslKey { get; set; }
            /// <summary>
            /// The only stored value without a cache field. GetDbSslVerify reads the file on every
            /// call.
            /// </summary>
            public string? DbSslVerify { get; set; }
            public string? DbHost { get; set; }
            public int DbPort { get; set; }
            public string? DbUser { get; set; }
            public string? DbPassword { get; set; }
            public string? DbName { get; set; }
            public string? GeminiApiKey { get; set; }
            public string? BackupPassword { get; set; }
            public bool? OfflineCriticalEnabled { get; set; }
            /// <summary>
            /// These initializers apply to new objects and to JSON that lacks the key. An explicit
            /// 0 or null in the JSON overrides them, which is why every reader re-checks for a
            /// value above 0 or a non-blank string before using it.
            /// </summary>
            public int OfflineHistoryDays { get; set; } = 90;
            public string? OfflineWriterPolicy { get; set; } = "single_device_per_branch";
            public int CloudBranchId { get; set; }
            public string? CloudBranchName { get; set; }
            public string? CloudCatalogMode { get; set; }
        }

        /// <summary>
        /// Limpia la conexión de datos cloud guardada en cloud_secrets (incluida la SignApiKey),
        /// conservando el endpoint de firma si se pide, la contraseña de respaldo y las
        /// preferencias offline.
        /// </summary>
        public static void ClearTenantConnectionState(bool preserveSignEndpoint = true)
        {
            // Resets every cloud connection field in the file, including the sign key, SSL
            // material, DbSslVerify and branch preference. UpdateAuthApiKey, UpdateAuthEndpoint,
            // GeminiApiKey and BackupPassword stay in the file. The sign endpoint is kept only
            // when preserveSignEndpoint is true.
            lock (_lock)
            {
                var secrets = LoadSecrets();
                // The kept values are captured before any field is cleared and normalized on the
                // way. For example, a stored history of 0 becomes 90 and a blank writer policy
                // becomes "single_device_per_branch", so the file ends up with usable values even
                // if it held bad ones.
                string? signEndpoint = preserveSignEndpoint ? secrets.SignEndpoint : null;
                bool? offlineCriticalEnabled = secrets.OfflineCriticalEnabled;
                int offlineHistoryDays = secrets.OfflineHistoryDays > 0 ? secrets.OfflineHistoryDays : 90;
                string offlineWriterPolicy = string.IsNullOrWhiteSpace(secrets.OfflineWriterPolicy)
                    ? "single_device_per_branch"
                    : secrets.OfflineWriterPolicy.Trim();

                // Campos de conexión CLOUD: se limpian.
                secrets.SignApiKey = null;
                secrets.SignEndpoint = signEndpoint;
                secrets.DbSslCa = null;
                secrets.DbSslCert = null;
                secrets.DbSslKey = null;
                secrets.DbSslVerify = null;
                secrets.DbHost = null;
                secrets.DbPort = 0;
                secrets.DbUser = null;
                secrets.DbPassword = null;
                secrets.DbName = null;
                secrets.CloudBranchId = 0;
                secrets.CloudBranchName = null;
                secrets.CloudCatalogMode = null;
                // Preferencias NO cloud: se conservan.
                secrets.OfflineCriticalEnabled = offlineCriticalEnabled;
                secrets.OfflineHistoryDays = offlineHistoryDays;
                secrets.OfflineWriterPolicy = offlineWriterPolicy;
                // If the file could not be opened when LoadSecrets ran, SaveSecrets skips the
                // write, but the caches below are still replaced. Reads in this process then
                // reflect the cleared state while the disk keeps the old one.
                SaveSecrets(secrets);

                // Caches whose new value is known are set directly rather than nulled, which saves
                // a file read on the next get. The Gemini cache is nulled so the next read reloads
                // it from the file. The UpdateAuth caches are not touched.
                _cachedSignApiKey = null;
                _cachedSignEndpoint = signEndpoint;
                _cachedDbSslCa = null;
                _cachedDbSslCert = null;
                _cachedDbSslKey = null;
                _cachedDbHost = null;
                _cachedDbPort = null;
                _cachedDbUser = null;
                _cachedDbPassword = null;
                _cachedDbName = null;
                _cachedGeminiApiKey = null;
                _cachedBackupPassword = secrets.BackupPassword;
                _cachedOfflineCriticalEnabled = offlineCriticalEnabled;
                _cachedOfflineHistoryDays = offlineHistoryDays;
                _cachedOfflineWriterPolicy = offlineWriterPolicy;
                _cachedCloudBranchId = 0;
                _cachedCloudBranchName = null;
                _cachedCloudCatalogMode = null;
            }
        }

        /// <summary>
        /// Returns the stored key as is, which may be DefaultSignApiKey. Callers that must tell a
        /// real key from the fallback use HasSignApiKey or IsDefaultSignApiKey.
        /// </summary>
        public static string? GetSignApiKey()
        {
            lock (_lock)
            {
                if (_cachedSignApiKey is not null)
                {
                    return _cachedSignApiKey;
                }

                var secrets = LoadSecrets();
                _cachedSignApiKey = secrets.SignApiKey;
                return _cachedSignApiKey;
            }
        }

        public static bool IsDefaultSignApiKey(string? apiKey)
        {
            // A null, empty or whitespace key is never reported as the default. Any other key is
            // trimmed before an exact, case-sensitive comparison, so surrounding spaces around the
            // default value still match.
            if (string.IsNullOrWhiteSpace(apiKey)) return false;
            return string.Equals(apiKey.Trim(), DefaultSignApiKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Resolves the key from the file, then the PRIRATO_UPDATE_AUTH_API_KEY environment
        /// variable, then assembly metadata. A resolved value that differs from what is stored is
        /// written back to the file. After that the file wins, so a later change to the environment
        /// variable has no effect until the stored key is cleared.
        /// </summary>
        public static string? GetUpdateAuthApiKey()
        {
            lock (_lock)
            {
                if (_cachedUpdateAuthApiKey is not null)
                {
                    return _cachedUpdateAuthApiKey;
                }

                var secrets = LoadSecrets();
                _cachedUpdateAuthApiKey = ResolveUpdateAuthApiKey(secrets.UpdateAuthApiKey);

                // Example: stored null and environment " abc " resolve to "abc", which differs
                // from null and is saved. A stored " k " trims to "k" and is saved trimmed. When
                // nothing resolves, nothing is written and the cache stays null, so the next call
                // repeats the lookup.
                if (!string.IsNullOrWhiteSpace(_cachedUpdateAuthApiKey) &&
                    !string.Equals(secrets.UpdateAuthApiKey, _cachedUpdateAuthApiKey, StringComparison.Ordinal))
                {
                    secrets.UpdateAuthApiKey = _cachedUpdateAuthApiKey;
                    SaveSecrets(secrets);
                }

                return _cachedUpdateAuthApiKey;
            }
        }

        // Llave que autoriza descargar e instalar la actualización. Si no hay una guardada, se toma
        // de la variable de entorno o del metadato de compilación.
        public static void SetUpdateAuthApiKey(string? apiKey)
        {
            // Blank input stores null. The next GetUpdateAuthApiKey then falls back to the
            // environment or metadata again and may persist that value in its place.
            lock (_lock)
            {
                var secrets = LoadSecrets();
                secrets.UpdateAuthApiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
                SaveSecrets(secrets);
                _cachedUpdateAuthApiKey = secrets.UpdateAuthApiKey;
            }
        }

        /// <summary>
        /// Same flow as GetUpdateAuthApiKey with PRIRATO_UPDATE_AUTH_ENDPOINT and the
        /// PriratoUpdateAuthEndpoint metadata key. Unlike the key path, a metadata value is
        /// returned untrimmed.
        /// </summary>
        public static string? GetUpdateAuthEndpoint()
        {
            lock (_lock)
            {
                if (_cachedUpdateAuthEndpoint is not null)
                {
                    return _cachedUpdateAuthEndpoint;
                }

                var secrets = LoadSecrets();
                _cachedUpdateAuthEndpoint = ResolveUpdateAuthEndpoint(secrets.UpdateAuthEndpoint);

                if (!string.IsNullOrWhiteSpace(_cachedUpdateAuthEndpoint) &&
                    !string.Equals(secrets.UpdateAuthEndpoint, _cachedUpdateAuthEndpoint, StringComparison.Ordinal))
                {
                    secrets.UpdateAuthEndpoint = _cachedUpdateAuthEndpoint;
                    SaveSecrets(secrets);
                }

                return _cachedUpdateAuthEndpoint;
            }
        }

        // Endpoint remoto de actualizaciones.
        public static void SetUpdateAuthEndpoint(string? endpoint)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                // Blank input stores null, so the next get resolves and may persist a fallback
                // from the environment or metadata.
                secrets.UpdateAuthEndpoint = string.IsNullOrWhiteSpace(endpoint) ? null : endpoint.Trim();
                SaveSecrets(secrets);
                _cachedUpdateAuthEndpoint = secrets.UpdateAuthEndpoint;
            }
        }

        /// <summary>
        /// The cached value is passed through NormalizeProductionSignEndpoint again on every cached
        /// read, and the file value is normalized before it is cached. A null in the file leaves
        /// the cache null, so each call reloads the file.
        /// </summary>
        public static string? GetSignEndpoint()
        {
            lock (_lock)
            {
                if (_cachedSignEndpoint is not null)
                {
                    return CloudApiEndpointHelper.NormalizeProductionSignEndpoint(_cachedSignEndpoint);
                }

                var secrets = LoadSecrets();
                _cachedSignEndpoint = CloudApiEndpointHelper.NormalizeProductionSignEndpoint(secrets.SignEndpoint);
                return _cachedSignEndpoint;
            }
        }

        public static void SetSignEndpoint(string? endpoint)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                // Blank input is stored exactly as given, without trimming or mapping to null.
                // Only non-blank endpoints go through normalization before they are saved and
                // cached.
                var normalized = string.IsNullOrWhiteSpace(endpoint)
                    ? endpoint
                    : CloudApiEndpointHelper.NormalizeProductionSignEndpoint(endpoint);
                secrets.SignEndpoint = normalized;
                SaveSecrets(secrets);
                _cachedSignEndpoint = normalized;
            }
        }

        /// <summary>
        /// Cache-then-file pattern shared by the DB getters below: a non-null cache is returned,
        /// otherwise the file is loaded and its value cached. A null stored value is re-read on
        /// each call.
        /// </summary>
        public static string? GetDbSslCa()
        {
            lock (_lock)
            {
                if (_cachedDbSslCa is not null)
                {
                    return _cachedDbSslCa;
                }

                var secrets = LoadSecrets();
                _cachedDbSslCa = secrets.DbSslCa;
                return _cachedDbSslCa;
            }
        }

        /// <summary>
        /// Stores the value exactly as passed, with no trimming or blank-to-null conversion. The
        /// same applies to the other DB setters below, unlike the key setters that trim.
        /// </summary>
        public static void SetDbSslCa(string? value)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                secrets.DbSslCa = value;
                SaveSecrets(secrets);
                _cachedDbSslCa = value;
            }
        }

        /// <summary>
        /// No cache is kept for this value. Each call decrypts and parses the file, or runs the
        /// fallback chain in LoadSecrets if the file is missing.
        /// </summary>
        public static string? GetDbSslVerify()
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                return secrets.DbSslVerify;
            }
        }

        public static void SetDbSslVerify(string? value)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                // Blank becomes null, and anything else is trimmed and lower-cased, so " TRUE " is
                // stored as "true". The comparison that follows skips the save when the stored
                // value already matches.
                var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
                if (string.Equals(secrets.DbSslVerify, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                secrets.DbSslVerify = normalized;
                SaveSecrets(secrets);
            }
        }

        public static string? GetDbSslCert()
        {
            lock (_lock)
            {
                if (_cachedDbSslCert is not null)
                {
                    return _cachedDbSslCert;
                }

                var secrets = LoadSecrets();
                _cachedDbSslCert = secrets.DbSslCert;
                return _cachedDbSslCert;
            }
        }

        public static void SetDbSslCert(string? value)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                secrets.DbSslCert = value;
                SaveSecrets(secrets);
                _cachedDbSslCert = value;
            }
        }

        public static string? GetDbSslKey()
        {
            lock (_lock)
            {
                if (_cachedDbSslKey is not null)
                {
                    return _cachedDbSslKey;
                }

                var secrets = LoadSecrets();
                _cachedDbSslKey = secrets.DbSslKey;
                return _cachedDbSslKey;
            }
        }

        public static void SetDbSslKey(string? value)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                secrets.DbSslKey = value;
                SaveSecrets(secrets);
                _cachedDbSslKey = value;
            }
        }

        public static string? GetDbHost()
        {
            lock (_lock)
            {
                if (_cachedDbHost is not null)
                {
                    return _cachedDbHost;
                }

                var secrets = LoadSecrets();
                _cachedDbHost = secrets.DbHost;
                return _cachedDbHost;
            }
        }

        public static void SetDbHost(string? value)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                secrets.DbHost = value;
                SaveSecrets(secrets);
                _cachedDbHost = value;
            }
        }

        /// <summary>
        /// A stored port of 0 or less is reported as null. Because the cache then stays empty, such
        /// a port is re-read from the file on every call.
        /// </summary>
        public static int? GetDbPort()
        {
            lock (_lock)
            {
                if (_cachedDbPort.HasValue)
                {
                    return _cachedDbPort;
                }

                var secrets = LoadSecrets();
                _cachedDbPort = secrets.DbPort > 0 ? secrets.DbPort : null;
                return _cachedDbPort;
            }
        }

        public static void SetDbPort(int? value)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                // Null is stored as 0, the value that GetDbPort maps back to null.
                secrets.DbPort = value.GetValueOrDefault();
                SaveSecrets(secrets);
                // The cache keeps the passed value unchanged. A non-positive port is returned as
                // given until the cache is reset, after which a fresh read maps it to null.
                _cachedDbPort = value;
            }
        }

        public static string? GetDbUser()
        {
            lock (_lock)
            {
                if (_cachedDbUser is not null)
                {
                    return _cachedDbUser;
                }

                var secrets = LoadSecrets();
                _cachedDbUser = secrets.DbUser;
                return _cachedDbUser;
            }
        }

        public static void SetDbUser(string? value)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                secrets.DbUser = value;
                SaveSecrets(secrets);
                _cachedDbUser = value;
            }
        }

        public static string? GetDbPassword()
        {
            lock (_lock)
            {
                if (_cachedDbPassword is not null)
                {
                    return _cachedDbPassword;
                }

                var secrets = LoadSecrets();
                _cachedDbPassword = secrets.DbPassword;
                return _cachedDbPassword;
            }
        }

        public static void SetDbPassword(string? value)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                secrets.DbPassword = value;
                SaveSecrets(secrets);
                _cachedDbPassword = value;
            }
        }

        public static string? GetDbName()
        {
            lock (_lock)
            {
                if (_cachedDbName is not null)
                {
                    return _cachedDbName;
                }

                var secrets = LoadSecrets();
                _cachedDbName = secrets.DbName;
                return _cachedDbName;
            }
        }

        public static void SetDbName(string? value)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                secrets.DbName = value;
                SaveSecrets(secrets);
                _cachedDbName = value;
            }
        }

        public static string? GetGeminiApiKey()
        {
            lock (_lock)
            {
                if (_cachedGeminiApiKey is not null)
                {
                    return _cachedGeminiApiKey;
                }

                var secrets = LoadSecrets();
                _cachedGeminiApiKey = secrets.GeminiApiKey;
                return _cachedGeminiApiKey;
            }
        }

        public static bool HasGeminiApiKey()
        {
            // Whitespace-only keys count as absent. GetGeminiApiKey takes the lock itself, so this
            // method needs none.
            return !string.IsNullOrWhiteSpace(GetGeminiApiKey());
        }

        public static void SetGeminiApiKey(string? apiKey)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                // The key is trimmed and blank becomes null, so ClearGeminiApiKey and
                // SetGeminiApiKey("  ") have the same effect.
                secrets.GeminiApiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
                SaveSecrets(secrets);
                _cachedGeminiApiKey = secrets.GeminiApiKey;
                // Bumped even when the new key equals the old one, so GeminiApiKeyVersion changes
                // on every call to this method.
                _geminiApiKeyVersion++;

                // Limpiar legacy en Settings.Default si aún existe
                if (!string.IsNullOrWhiteSpace(Settings.Default.GeminiApiKey))
                {
                    // Runs while _lock is still held. Any copy of the key left in the old Settings
                    // entry is blanked, and the settings are saved so the plain value does not
                    // linger in the user config.
                    Settings.Default.GeminiApiKey = string.Empty;
                    UserSettingsSaveHelper.TrySaveFromCaller(true);
                }
            }
        }

        public static void ClearGeminiApiKey()
        {
            SetGeminiApiKey(null);
        }

        public static string? GetBackupPassword()
        {
            lock (_lock)
            {
                if (_cachedBackupPassword is not null)
                {
                    return _cachedBackupPassword;
                }

                var secrets = LoadSecrets();
                _cachedBackupPassword = secrets.BackupPassword;
                return _cachedBackupPassword;
            }
        }

        public static bool HasBackupPassword()
        {
            return !string.IsNullOrWhiteSpace(GetBackupPassword());
        }

        public static void SetBackupPassword(string? password)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                // Unlike the API keys, the password is not trimmed, so spaces around it are kept.
                // Only a null, empty or whitespace-only password is stored as null.
                secrets.BackupPassword = string.IsNullOrWhiteSpace(password) ? null : password;
                SaveSecrets(secrets);
                _cachedBackupPassword = secrets.BackupPassword;
            }
        }

        public static void ClearBackupPassword()
        {
            SetBackupPassword(null);
        }

        // Offline + Nube critica: preferencias de arranque, guardadas en cache.
        public static bool GetOfflineCriticalEnabled(bool defaultValue = false)
        {
            // defaultValue is used only on the first uncached read, and the result is cached even
            // when it came from the default. Example: the first call with false and a null file
            // value caches false, so a later call with true still returns false. EnsureInitialized
            // caches true for a null value instead.
            lock (_lock)
            {
                if (_cachedOfflineCriticalEnabled.HasValue)
                {
                    return _cachedOfflineCriticalEnabled.Value;
                }

                var secrets = LoadSecrets();
                _cachedOfflineCriticalEnabled = secrets.OfflineCriticalEnabled ?? defaultValue;
                return _cachedOfflineCriticalEnabled.Value;
            }
        }

        public static void SetOfflineCriticalEnabled(bool value)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                secrets.OfflineCriticalEnabled = value;
                SaveSecrets(secrets);
                _cachedOfflineCriticalEnabled = value;
            }
        }

        public static int GetOfflineHistoryDays(int defaultValue = 90)
        {
            lock (_lock)
            {
                if (_cachedOfflineHistoryDays.HasValue)
                {
                    return _cachedOfflineHistoryDays.Value;
                }

                var secrets = LoadSecrets();
                // As with the flag above, the default applies only when the cache is empty. A
                // stored value of 0 or less is replaced by defaultValue, and that default is then
                // cached.
                _cachedOfflineHistoryDays = secrets.OfflineHistoryDays > 0 ? secrets.OfflineHistoryDays : defaultValue;
                return _cachedOfflineHistoryDays.Value;
            }
        }

        public static void SetOfflineHistoryDays(int value)
        {
            lock (_lock)
            {
                // Non-positive input is replaced by 90 before saving, so 0 and -3 both store 90.
                int safeValue = value > 0 ? value : 90;
                var secrets = LoadSecrets();
                secrets.OfflineHistoryDays = safeValue;
                SaveSecrets(secrets);
                _cachedOfflineHistoryDays = safeValue;
            }
        }

        public static string GetOfflineWriterPolicy(string defaultValue = "single_device_per_branch")
        {
            lock (_lock)
            {
                // A blank cache counts as empty here, not only null. Whatever this method returns
                // is always non-blank, because it is the trimmed stored policy or defaultValue.
                if (!string.IsNullOrWhiteSpace(_cachedOfflineWriterPolicy))
                {
                    return _cachedOfflineWriterPolicy!;
                }

                var secrets = LoadSecrets();
                _cachedOfflineWriterPolicy = string.IsNullOrWhiteSpace(secrets.OfflineWriterPolicy)
                    ? defaultValue
                    : secrets.OfflineWriterPolicy!.Trim();
                return _cachedOfflineWriterPolicy!;
            }
        }

        public static void SetOfflineWriterPolicy(string? value)
        {
            lock (_lock)
            {
                // Blank input falls back to "single_device_per_branch", and anything else is
                // trimmed before it is stored and cached.
                string safeValue = string.IsNullOrWhiteSpace(value)
                    ? "single_device_per_branch"
                    : value.Trim();
                var secrets = LoadSecrets();
                secrets.OfflineWriterPolicy = safeValue;
                SaveSecrets(secrets);
                _cachedOfflineWriterPolicy = safeValue;
            }
        }

        // Preferencia operativa del tenant: qué sucursal es la propia y si comparte catálogo o no.
        public static (int branchId, string? branchName, string? catalogMode) GetCloudBranchPreference()
        {
            lock (_lock)
            {
                // The branch id cache is an int?, so a stored id of 0 is cached too. The file is
                // read once, and the name and mode are taken from the cache even when they are
                // null.
                if (_cachedCloudBranchId.HasValue)
                {
                    return (_cachedCloudBranchId.Value, _cachedCloudBranchName, _cachedCloudCatalogMode);
                }

                var secrets = LoadSecrets();
                _cachedCloudBranchId = secrets.CloudBranchId;
                _cachedCloudBranchName = secrets.CloudBranchName;
                _cachedCloudCatalogMode = secrets.CloudCatalogMode;
                return (secrets.CloudBranchId, secrets.CloudBranchName, secrets.CloudCatalogMode);
            }
        }

        public static void SetCloudBranchPreference(int branchId, string? branchName, string? catalogMode)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                // Ids at or below 0 are stored as 0. Any catalog mode other than "shared"
                // (compared without case, null included) is stored as "separate", so "Shared"
                // becomes "shared" and "x" becomes "separate".
                secrets.CloudBranchId = branchId > 0 ? branchId : 0;
                secrets.CloudBranchName = string.IsNullOrWhiteSpace(branchName) ? null : branchName.Trim();
                secrets.CloudCatalogMode = string.Equals(catalogMode, "shared", StringComparison.OrdinalIgnoreCase) ? "shared" : "separate";
                SaveSecrets(secrets);
                _cachedCloudBranchId = secrets.CloudBranchId;
                _cachedCloudBranchName = secrets.CloudBranchName;
                _cachedCloudCatalogMode = secrets.CloudCatalogMode;
            }
        }

        public static void ClearDbConfig()
        {
            // Clears host, port, user, password, database name and SSL files in both the file and
            // the caches. DbSslVerify, the sign key and endpoint, and the branch preference are
            // left as they were.
            lock (_lock)
            {
                var secrets = LoadSecrets();
                secrets.DbHost = null;
                secrets.DbPort = 0;
                secrets.DbUser = null;
                secrets.DbPassword = null;
                secrets.DbName = null;
                secrets.DbSslCa = null;
                secrets.DbSslCert = null;
                secrets.DbSslKey = null;
                SaveSecrets(secrets);
                _cachedDbHost = null;
                _cachedDbPort = null;
                _cachedDbUser = null;
                _cachedDbPassword = null;
                _cachedDbName = null;
                _cachedDbSslCa = null;
                _cachedDbSslCert = null;
                _cachedDbSslKey = null;
            }
        }

        public static bool HasDbConfig()
        {
            // Makes three separate locked reads, so the result is not taken from one snapshot if
            // another thread writes between them. Port and password are not required for a true
            // result.
            var host = GetDbHost();
            var user = GetDbUser();
            var name = GetDbName();
            return !string.IsNullOrWhiteSpace(host) &&
                   !string.IsNullOrWhiteSpace(user) &&
                   !string.IsNullOrWhiteSpace(name);
        }

        public static void SetSignApiKey(string? apiKey)
        {
            lock (_lock)
            {
                var secrets = LoadSecrets();
                // Stored without trimming. Passing DefaultSignApiKey makes HasSignApiKey return
                // false even though a key is stored.
                secrets.SignApiKey = apiKey;
                SaveSecrets(secrets);
                _cachedSignApiKey = apiKey;
            }
        }

        public static void ClearSignApiKey()
        {
            SetSignApiKey(null);
        }

        public static bool HasSignApiKey()
        {
            var key = GetSignApiKey();
            // A key equal to DefaultSignApiKey (after trimming) is reported as missing, so only a
            // real key configured by someone counts.
            return !string.IsNullOrWhiteSpace(key) && !IsDefaultSignApiKey(key);
        }

        /// <summary>
        /// Devuelve la fuente actual de la SignApiKey ("SecretsFile" o "Missing").
        /// Útil para loggear en Error Reports sin exponer el valor.
        /// </summary>
        public static string GetSignApiKeySourceLabel()
        {
            lock (_lock)
            {
                // Only a label is returned, never the key. An empty or whitespace cached key is
                // reported as "Missing", and a key loaded here is cached for later gets.
                if (_cachedSignApiKey is not null)
                {
                    return string.IsNullOrWhiteSpace(_cachedSignApiKey) ? "Missing" : "SecretsFile";
                }

                _cachedSignApiKey = LoadSecrets().SignApiKey;
                if (!string.IsNullOrWhiteSpace(_cachedSignApiKey))
                {
                    return "SecretsFile";
                }

                return "Missing";
            }
        }

        public static void EnsureInitialized()
        {
            // Loads the file, then runs MigrateFromSettings, whose result holds the file values
            // with gaps filled from Settings. Non-blank migrated values then override the loaded
            // ones in memory. Every cache is then filled at once, so later getters do not touch
            // the disk while their value is non-null.
            lock (_lock)
            {
                var secrets = LoadSecrets();
                var migrated = MigrateFromSettings();

                if (!string.IsNullOrWhiteSpace(migrated.SignEndpoint))
                {
                    secrets.SignEndpoint = migrated.SignEndpoint;
                }
                if (!string.IsNullOrWhiteSpace(migrated.DbSslCa))
                {
                    secrets.DbSslCa = migrated.DbSslCa;
                }
                if (!string.IsNullOrWhiteSpace(migrated.DbSslCert))
                {
                    secrets.DbSslCert = migrated.DbSslCert;
                }
                if (!string.IsNullOrWhiteSpace(migrated.DbSslKey))
                {
                    secrets.DbSslKey = migrated.DbSslKey;
                }
                if (!string.IsNullOrWhiteSpace(migrated.GeminiApiKey))
                {
                    secrets.GeminiApiKey = migrated.GeminiApiKey;
                }
                // Only a missing sign key causes a save here. The key comes from Settings if
                // there, otherwise DefaultSignApiKey, and the other overrides above are written
                // along with it. When a sign key already exists, the overrides only reach the
                // caches in the else path below.
                if (string.IsNullOrWhiteSpace(secrets.SignApiKey))
                {
                    if (!string.IsNullOrWhiteSpace(migrated.SignApiKey))
                    {
                        secrets.SignApiKey = migrated.SignApiKey;
                    }

                    // Deja persistido un fallback operativo para evitar errores
                    // por secreto ausente cuando no hay settings ni entorno.
                    if (string.IsNullOrWhiteSpace(secrets.SignApiKey))
                    {
                        secrets.SignApiKey = DefaultSignApiKey;
                    }

                    SaveSecrets(secrets);
                    _cachedSignApiKey = secrets.SignApiKey;
                    _cachedSignEndpoint = secrets.SignEndpoint;
                    _cachedDbSslCa = secrets.DbSslCa;
                    _cachedDbSslCert = secrets.DbSslCert;
                    _cachedDbSslKey = secrets.DbSslKey;
                    _cachedDbHost = secrets.DbHost;
                    _cachedDbPort = secrets.DbPort > 0 ? secrets.DbPort : null;
                    _cachedDbUser = secrets.DbUser;
                    _cachedDbPassword = secrets.DbPassword;
                    _cachedDbName = secrets.DbName;
                    _cachedGeminiApiKey = secrets.GeminiApiKey;
                    _cachedBackupPassword = secrets.BackupPassword;
                    // A null stored flag is cached as true here, whereas GetOfflineCriticalEnabled
                    // falls back to its own parameter (false by default) when it runs first. The
                    // next two lines apply the same 90 and "single_device_per_branch" defaults as
                    // the getters.
                    _cachedOfflineCriticalEnabled = secrets.OfflineCriticalEnabled ?? true;
                    _cachedOfflineHistoryDays = secrets.OfflineHistoryDays > 0 ? secrets.OfflineHistoryDays : 90;
                    _cachedOfflineWriterPolicy = string.IsNullOrWhiteSpace(secrets.OfflineWriterPolicy) ? "single_device_per_branch" : secrets.OfflineWriterPolicy.Trim();
                    _cachedCloudBranchId = secrets.CloudBranchId;
                    _cachedCloudBranchName = secrets.CloudBranchName;
                    _cachedCloudCatalogMode = secrets.CloudCatalogMode;
                    return;
                }

                // A sign key was already present, so nothing is saved in this path. Values
                // MigrateFromSettings pulled from Settings were already saved inside that method
                // if they filled a gap.
                _cachedSignApiKey = secrets.SignApiKey;
                _cachedSignEndpoint = secrets.SignEndpoint;
                _cachedDbSslCa = secrets.DbSslCa;
                _cachedDbSslCert = secrets.DbSslCert;
                _cachedDbSslKey = secrets.DbSslKey;
                _cachedDbHost = secrets.DbHost;
                _cachedDbPort = secrets.DbPort > 0 ? secrets.DbPort : null;
                _cachedDbUser = secrets.DbUser;
                _cachedDbPassword = secrets.DbPassword;
                _cachedDbName = secrets.DbName;
                _cachedGeminiApiKey = secrets.GeminiApiKey;
                _cachedBackupPassword = secrets.BackupPassword;
                _cachedOfflineCriticalEnabled = secrets.OfflineCriticalEnabled ?? true;
                _cachedOfflineHistoryDays = secrets.OfflineHistoryDays > 0 ? secrets.OfflineHistoryDays : 90;
                _cachedOfflineWriterPolicy = string.IsNullOrWhiteSpace(secrets.OfflineWriterPolicy) ? "single_device_per_branch" : secrets.OfflineWriterPolicy.Trim();
                _cachedCloudBranchId = secrets.CloudBranchId;
                _cachedCloudBranchName = secrets.CloudBranchName;
                _cachedCloudCatalogMode = secrets.CloudCatalogMode;
            }
        }

        /// <summary>
        /// Windows data protection in CurrentUser scope with no extra entropy. Only the same
        /// Windows user account can decrypt the output, so a file copied to another profile or PC
        /// cannot be read (the NotPortable case logged below).
        /// </summary>
        private static byte[] ProtectForCurrentUser(byte[] data) =>
            ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

        private static byte[] UnprotectForCurrentUser(byte[] data) =>
            ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

        /// <summary>
        /// The fallback order is fixed: canonical file, then a copy from the legacy or packaged-app
        /// location, then a rebuild from Settings. A file that exists but cannot be opened or
        /// parsed still counts as read (TryReadSecretsFile returns true), so the later steps never
        /// replace it.
        /// </summary>
        private static CloudSecrets LoadSecrets()
        {
            // Ruta canónica. Si aún no está y existe el archivo legacy o uno del
            // paquete MSIX, migramos a la carpeta canónica.
            if (TryReadSecretsFile(out var secrets))
            {
                return secrets;
            }

            // Copies an older file into the canonical path only when the canonical file is
            // missing; the re-read that follows picks up the copy.
            MigrateLegacySecretsFile();
            if (TryReadSecretsFile(out secrets))
            {
                return secrets;
            }

            // Reached only when no file exists anywhere. MigrateFromSettings saves only if
            // Settings filled some value, so with empty Settings every call repeats this whole
            // chain and returns a fresh default object.
            return MigrateFromSettings();
        }

        /// <summary>
        /// Carga la copia persistida en disco sin proyectar ni forzar settings viejos.
        /// Debe usarse solo antes de reconstruir secretos desde otra fuente.
        /// </summary>
        private static CloudSecrets LoadSecretsFileOnly()
        {
            // Same first two steps as LoadSecrets, but it ends with an empty object instead of
            // MigrateFromSettings. This breaks the cycle in which MigrateFromSettings would call
            // back into itself through LoadSecrets.
            if (TryReadSecretsFile(out var persisted))
            {
                return persisted;
            }

            MigrateLegacySecretsFile();
            return TryReadSecretsFile(out persisted) ? persisted : new CloudSecrets();
        }

        /// <summary>
        /// Lee el archivo canónico. Devuelve false solo si no existe; si está bloqueado o dañado
        /// registra el problema y devuelve true sin sobrescribirlo.
        /// </summary>
        private static bool TryReadSecretsFile(out CloudSecrets secrets)
        {
            // Callers always receive an object, even when the method returns true without reading
            // anything. In those cases it holds the class defaults, such as 90 history days.
            secrets = new CloudSecrets();

            SecretsFileReadResult result;
            try
            {
                result = ProtectedSecretsFile.Read(SecretsFilePath, UnprotectForCurrentUser, DateTime.Now);
            }
            catch (Exception ex)
            {
                // A thrown read marks the file unavailable and returns true. Callers then work
                // with defaults instead of falling back to migration, and SaveSecrets refuses to
                // write over the file.
                _secretsFileUnavailable = true;
                AppLog.Error("CloudSecrets", "LoadSecrets", "No se pudieron cargar los secretos cifrados.", ex);
                return true;
            }

            // The flag is recomputed on every read rather than kept: every status other than
            // Unavailable clears it. The deserialize failure below sets it again.
            _secretsFileUnavailable = result.Status == SecretsFileReadStatus.Unavailable;
            switch (result.Status)
            {
                case SecretsFileReadStatus.Missing:
                    // Only a missing file returns false, which is the single case that lets
                    // LoadSecrets move on to migration.
                    return false;
                case SecretsFileReadStatus.Unavailable:
                    AppLog.Advertencia("CloudSecrets", "LoadSecrets",
                        "No se pudo abrir el archivo de secretos; se deja como está y no se escribe encima.",
                        "NO_DISPONIBLE", extra: new Dictionary<string, string> { ["Tipo"] = result.Kind.ToString() });
                    // The caller gets default values, and the flag set above stops SaveSecrets
                    // from writing.
                    return true;
                case SecretsFileReadStatus.Unreadable:
                    LogUnreadableSecrets(result, false);
                    // The flag was cleared for this status and the last JSON forgotten, so the
                    // next SaveSecrets will write a new file in place of the unreadable one. The
                    // log text says the old file is set aside.
                    _lastPersistedJson = null;
                    return true;
                case SecretsFileReadStatus.RecoveredFromBackup:
                    LogUnreadableSecrets(result, true);
                    // Recovered content is logged and then parsed like a normal read.
                    break;
            }

            try
            {
                // A JSON literal of null yields a new default object. Only a successful parse
                // updates _lastPersistedJson, so later saves compare against what was actually
                // read.
                secrets = JsonSerializer.Deserialize<CloudSecrets>(result.Json) ?? new CloudSecrets();
                _lastPersistedJson = result.Json;
            }
            catch (Exception ex)
            {
                // Unparseable JSON is treated like a file that could not be opened: defaults are
                // returned and SaveSecrets will not write over it.
                _secretsFileUnavailable = true;
                AppLog.Error("CloudSecrets", "LoadSecrets", "No se pudieron interpretar los secretos cifrados.", ex);
            }

            return true;
        }

        private static void LogUnreadableSecrets(SecretsFileReadResult result, bool recovered)
        {
            // Only the file name of the set-aside copy is logged, not its full path. The entry
            // holds null when the result has no such path.
            var extras = new Dictionary<string, string>
            {
                ["Tipo"] = result.Kind.ToString(),
                ["Apartado"] = result.QuarantinePath == null ? null! : Path.GetFileName(result.QuarantinePath)
            };
            if (recovered)
            {
                AppLog.Advertencia("CloudSecrets", "RecuperarDesdeCopia",
                    "Se recuperaron los secretos de la nube desde su copia de seguridad.", "RECUPERADO", extra: extras);
            }
            else if (result.Kind == UnreadableSecretsKind.NotPortable)
            {
                AppLog.Advertencia("CloudSecrets", "LoadSecrets",
                    "Los secretos fueron protegidos en otra PC o perfil de Windows. Se apartó el archivo sin borrarlo.",
                    "DATOS_NO_PORTABLES", extra: extras);
            }
            else
            {
                // Empty or truncated files and zero-filled files share one message; every other
                // damage kind gets the generic damaged-file message.
                var mostlyZeros = result.Kind == UnreadableSecretsKind.EmptyOrTruncated ||
                    result.Kind == UnreadableSecretsKind.ZeroFilled;
                AppLog.Advertencia("CloudSecrets", "LoadSecrets",
                    mostlyZeros
                        ? "El archivo de secretos estaba vacío o en ceros (por ejemplo, por un corte de luz). Se apartó sin borrarlo."
                        : "El archivo de secretos estaba dañado. Se apartó sin borrarlo.",
                    "ARCHIVO_DANADO", extra: extras);
            }
        }

        /// <summary>
        /// Migra el archivo de secretos desde su ubicación antigua a la canónica (en orden):
        /// 1) carpeta de datos local legacy (LocalApplicationData\sistemaStock\cloud_secrets.dat) y
        /// 2) contenedores MSIX (Packages\PRIRATO_*\LocalCache).
        /// La canónica siempre gana: la legacy/MSIX sólo se usa como rescate cuando la canónica no existe.
        /// </summary>
        private static void MigrateLegacySecretsFile()
        {
            // Skipped whenever a test path is set, so a test never copies a real user's file into
            // its test location.
            if (_secretsFilePathForTests is not null)
            {
                return;
            }

            try
            {
                // When both paths resolve to the same file (compared without case), there is
                // nothing to move, and copying a file onto itself would fail.
                if (string.Equals(Path.GetFullPath(LegacySecretsFilePath), Path.GetFullPath(SecretsFilePath), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!File.Exists(LegacySecretsFilePath))
                {
                    // The packaged-app containers are searched only when the legacy file is
                    // absent; the legacy file always takes priority.
                    TryMigrateFromMsixContainers();
                    return;
                }

                var folder = Path.GetDirectoryName(SecretsFilePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // overwrite is false, so if the canonical file appeared in the meantime the copy
                // throws. The catch below logs that as a warning and the existing canonical file
                // is kept.
                File.Copy(LegacySecretsFilePath, SecretsFilePath, false);
                try
                {
                    // Deletion happens only after a successful copy. A delete failure is ignored
                    // because the canonical file now exists and takes priority on later loads.
                    File.Delete(LegacySecretsFilePath);
                }
                catch
                {
                    // Si la copia legacy queda bloqueada, no detiene la migración.
                }

                AppLog.Info("CloudSecrets", "MigrarArchivoLegacy", "Se migró cloud_secrets.dat a la carpeta canónica de datos.",
                    extra: new Dictionary<string, string>
                    {
                        ["Origen"] = LegacySecretsFilePath,
                        ["Destino"] = SecretsFilePath
                    });
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("CloudSecrets", "MigrarArchivoLegacy", "No se pudo migrar cloud_secrets.dat desde la ubicación legacy.",
                    "FALLA", extra: new Dictionary<string, string>
                    {
                        ["Origen"] = LegacySecretsFilePath,
                        ["Error"] = ex.Message
                    });
            }
        }

        /// <summary>
        /// Rescate final de secretos en instalaciones con AppInstaller: la app podía grabar
        /// cloud_secrets.dat en el contenedor MSIX en C:\Users\[usuario]\AppData\Local\Packages\
        /// PRIRATO_*\LocalCache. Se copia a la ruta canónica.
        /// </summary>
        private static void TryMigrateFromMsixContainers()
        {
            try
            {
                var packagesRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Packages");

                // Without a Packages folder under the local app data folder there are no
                // containers to search.
                if (!Directory.Exists(packagesRoot))
                {
                    return;
                }

                // Contenedores candidatos del paquete.
                var candidatePackages = Directory.GetDirectories(packagesRoot, "PRIRATO_*");

                // The first existing file wins, and the method returns right after copying it. The
                // order of directories from GetDirectories is not specified, so with several
                // matching packages the one used is not fixed.
                foreach (var packagePath in candidatePackages)
                {
                    // For each package, the path that mirrors the canonical folder layout is
                    // checked before the one that mirrors the legacy layout.
                    var sources = new[]
                    {
                        Path.Combine(packagePath, "LocalCache", "Local", "JalraFen", "PRIRATO"),
                        Path.Combine(packagePath, "LocalCache", "Local", "sistemaStock"),
                    };

                    foreach (var sourceDir in sources)
                    {
                        var legacyFile = Path.Combine(sourceDir, "cloud_secrets.dat");
                        if (!File.Exists(legacyFile))
                        {
                            continue;
                        }

                        var folder = Path.GetDirectoryName(SecretsFilePath);
                        if (!string.IsNullOrEmpty(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }

                        // The source file is copied, not moved, and the copy does not overwrite an
                        // existing canonical file. A failure goes to the catch below and is logged
                        // as an error.
                        File.Copy(legacyFile, SecretsFilePath, false);
                        AppLog.Info("CloudSecrets", "MigrarDesdeMsix",
                            "Se migró cloud_secrets.dat desde contenedor MSIX (AppInstaller) a la carpeta canónica de datos.",
                            extra: new Dictionary<string, string>
                            {
                                ["Origen"] = legacyFile,
                                ["Destino"] = SecretsFilePath,
                                ["PackageDir"] = packagePath
                            });
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("CloudSecrets", "MigrarDesdeMsix",
                    "No se pudo migrar cloud_secrets.dat desde contenedores MSIX.", ex);
            }
        }

        /// <summary>
        /// Persiste los secretos en disco. Solo escribe (y re-protege el archivo) cuando el contenido cambió
        /// respecto al último JSON cargado/guardado: re-proteger cada vez recalcula el IV y reescribe el archivo
        /// aunque no haya nada nuevo.
        /// </summary>
        private static void SaveSecrets(CloudSecrets secrets)
        {
            try
            {
                // Serialization runs before the early returns, so an object that cannot be
                // serialized is logged as an error even when no write would follow.
                var json = JsonSerializer.Serialize(secrets);

                // Si el archivo actual no se pudo abrir, no intentamos escribir encima.
                if (_secretsFileUnavailable)
                {
                    // Set by TryReadSecretsFile when the last read could not open or parse the
                    // file. Skipping the write keeps a file that may still be valid from being
                    // replaced by defaults.
                    AppLog.Advertencia("CloudSecrets", "SaveSecrets",
                        "No se guardaron los secretos: el archivo actual no se pudo abrir y no se escribe encima.",
                        "OMITIDO");
                    return;
                }

                // Sin cambios y el archivo cifrado ya existe en disco: nada que escribir.
                if (string.Equals(json, _lastPersistedJson, StringComparison.Ordinal) && File.Exists(SecretsFilePath))
                {
                    // The JSON comparison alone is not enough: if the file was removed after the
                    // last read, identical JSON is still written again.
                    return;
                }

                ProtectedSecretsFile.Write(SecretsFilePath, json, ProtectForCurrentUser);
                // Updated only after a successful write, so a failed write is retried by the next
                // save even with identical JSON.
                _lastPersistedJson = json;
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown. The setters that call this method go on to
                // update their caches either way.
                AppLog.Error("CloudSecrets", "SaveSecrets", "No se pudieron guardar los secretos cifrados.", ex);
            }
        }

        private static CloudSecrets MigrateFromSettings()
        {
            // Lectura sin forzar migración para evitar recursión entre LoadSecrets <-> MigrateFromSettings.
            var secrets = LoadSecretsFileOnly();

            try
            {
                var changed = false;
                var clearedSettings = false;
                // Properties are found by name through reflection, so a setting that does not
                // exist on Settings gives a null PropertyInfo and its step is skipped. The sign
                // key is looked up under CloudApiKey first, then CloudSignApiKey.
                var signKeyProperty = typeof(Settings).GetProperty("CloudApiKey") ?? typeof(Settings).GetProperty("CloudSignApiKey");
                var signEndpointProperty = typeof(Settings).GetProperty("CloudSignEndpoint");
                var dbSslCaProperty = typeof(Settings).GetProperty("DbSslCa");
                var dbSslCertProperty = typeof(Settings).GetProperty("DbSslCert");
                var dbSslKeyProperty = typeof(Settings).GetProperty("DbSslKey");
                var cloudDbHostProperty = typeof(Settings).GetProperty("CloudDbHost");
                var cloudDbPortProperty = typeof(Settings).GetProperty("CloudDbPort");
                var cloudDbUserProperty = typeof(Settings).GetProperty("CloudDbUser");
                var cloudDbPasswordProperty = typeof(Settings).GetProperty("CloudDbPassword");
                var cloudDbNameProperty = typeof(Settings).GetProperty("CloudDbName");
                // Legacy local DB settings (solo para migración)
                var legacyDbHostProperty = typeof(Settings).GetProperty("DbHost");
                var legacyDbPortProperty = typeof(Settings).GetProperty("DbPort");
                var legacyDbUserProperty = typeof(Settings).GetProperty("DbUser");
                var legacyDbPasswordProperty = typeof(Settings).GetProperty("DbPassword");
                var legacyDbNameProperty = typeof(Settings).GetProperty("DbName");
                // Settings.Default.AppMode NO se borra: sigue siendo la preferencia de arranque del modo (Local/Nube).
                var geminiApiKeyProperty = typeof(Settings).GetProperty("GeminiApiKey");
                var cloudBranchIdProperty = typeof(Settings).GetProperty("CloudBranchId");
                var cloudBranchNameProperty = typeof(Settings).GetProperty("CloudBranchName");
                var cloudCatalogModeProperty = typeof(Settings).GetProperty("CloudCatalogMode");

                var apiKey = (signKeyProperty?.GetValue(Settings.Default) as string);
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    // Covers the case where CloudApiKey exists but is blank while the older
                    // CloudSignApiKey still holds a value.
                    apiKey = (typeof(Settings).GetProperty("CloudSignApiKey")?.GetValue(Settings.Default) as string);
                }
                // The pattern for each entry below: a non-blank setting fills the secret only when
                // the secret is blank, and the setting is blanked whether or not it was used. A
                // value already in the file always wins over one in Settings.
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    if (string.IsNullOrWhiteSpace(secrets.SignApiKey))
                    {
                        secrets.SignApiKey = apiKey;
                        changed = true;
                    }

                    if (signKeyProperty is not null)
                    {
                        signKeyProperty.SetValue(Settings.Default, string.Empty);
                        clearedSettings = true;
                    }
                    // Both key properties are blanked, so neither name still holds a key after
                    // migration.
                    if (typeof(Settings).GetProperty("CloudSignApiKey") is PropertyInfo legacyKeyProperty)
                    {
                        legacyKeyProperty.SetValue(Settings.Default, string.Empty);
                        clearedSettings = true;
                    }
                }

                var signEndpoint = signEndpointProperty?.GetValue(Settings.Default) as string;
                if (!string.IsNullOrWhiteSpace(signEndpoint))
                {
                    if (string.IsNullOrWhiteSpace(secrets.SignEndpoint))
                    {
                        secrets.SignEndpoint = signEndpoint;
                        changed = true;
                    }

                    if (signEndpointProperty is not null)
                    {
                        signEndpointProperty.SetValue(Settings.Default, string.Empty);
                        clearedSettings = true;
                    }
                }

                var dbSslCa = dbSslCaProperty?.GetValue(Settings.Default) as string;
                if (!string.IsNullOrWhiteSpace(dbSslCa))
                {
                    if (string.IsNullOrWhiteSpace(secrets.DbSslCa))
                    {
                        secrets.DbSslCa = dbSslCa;
                        changed = true;
                    }

                    if (dbSslCaProperty is not null)
                    {
                        dbSslCaProperty.SetValue(Settings.Default, string.Empty);
                        clearedSettings = true;
                    }
                }

                var dbSslCert = dbSslCertProperty?.GetValue(Settings.Default) as string;
                if (!string.IsNullOrWhiteSpace(dbSslCert))
                {
                    if (string.IsNullOrWhiteSpace(secrets.DbSslCert))
                    {
                        secrets.DbSslCert = dbSslCert;
                        changed = true;
                    }

                    if (dbSslCertProperty is not null)
                    {
                        dbSslCertProperty.SetValue(Settings.Default, string.Empty);
                        clearedSettings = true;
                    }
                }

                var dbSslKey = dbSslKeyProperty?.GetValue(Settings.Default) as string;
                if (!string.IsNullOrWhiteSpace(dbSslKey))
                {
                    if (string.IsNullOrWhiteSpace(secrets.DbSslKey))
                    {
                        secrets.DbSslKey = dbSslKey;
                        changed = true;
                    }

                    if (dbSslKeyProperty is not null)
                    {
                        dbSslKeyProperty.SetValue(Settings.Default, string.Empty);
                        clearedSettings = true;
                    }
                }

                // Records whether any cloud DB setting held data. When one did, the legacy local
                // DB settings further down are not consulted at all.
                var cloudDbHasData = false;
                var cloudDbHost = cloudDbHostProperty?.GetValue(Settings.Default) as string;
                if (!string.IsNullOrWhiteSpace(cloudDbHost))
                {
                    if (string.IsNullOrWhiteSpace(secrets.DbHost))
                    {
                        secrets.DbHost = cloudDbHost;
                        changed = true;
                    }
                    cloudDbHasData = true;

                    if (cloudDbHostProperty is not null)
                    {
                        cloudDbHostProperty.SetValue(Settings.Default, string.Empty);
                        clearedSettings = true;
                    }
                }

                var cloudDbPort = 0;
                // The port is read only when the setting is an int. Zero or negative ports are
                // ignored and are not cleared in Settings.
                if (cloudDbPortProperty?.GetValue(Settings.Default) is int cloudDbPortValue)
                {
                    cloudDbPort = cloudDbPortValue;
                }
                if (cloudDbPort > 0)
                {
                    if (secrets.DbPort <= 0)
                    {
                        secrets.DbPort = cloudDbPort;
                        changed = true;
                    }
                    cloudDbHasData = true;

                    if (cloudDbPortProperty is not null)
                    {
                        cloudDbPortProperty.SetValue(Settings.Default, 0);
                        clearedSettings = true;
                    }
                }

                var cloudDbUser = cloudDbUserProperty?.GetValue(Settings.Default) as string;
                if (!string.IsNullOrWhiteSpace(cloudDbUser))
                {
                    if (string.IsNullOrWhiteSpace(secrets.DbUser))
                    {
                        secrets.DbUser = cloudDbUser;
                        changed = true;
                    }
                    cloudDbHasData = true;

                    if (cloudDbUserProperty is not null)
                    {
                        cloudDbUserProperty.SetValue(Settings.Default, string.Empty);
                        clearedSettings = true;
                    }
                }

                var cloudDbPassword = cloudDbPasswordProperty?.GetValue(Settings.Default) as string;
                if (!string.IsNullOrWhiteSpace(cloudDbPassword))
                {
                    if (string.IsNullOrWhiteSpace(secrets.DbPassword))
                    {
                        secrets.DbPassword = cloudDbPassword;
                        changed = true;
                    }
                    cloudDbHasData = true;

                    if (cloudDbPasswordProperty is not null)
                    {
                        cloudDbPasswordProperty.SetValue(Settings.Default, string.Empty);
                        clearedSettings = true;
                    }
                }

                var cloudDbName = cloudDbNameProperty?.GetValue(Settings.Default) as string;
                if (!string.IsNullOrWhiteSpace(cloudDbName))
                {
                    if (string.IsNullOrWhiteSpace(secrets.DbName))
                    {
                        secrets.DbName = cloudDbName;
                        changed = true;
                    }
                    cloudDbHasData = true;

                    if (cloudDbNameProperty is not null)
                    {
                        cloudDbNameProperty.SetValue(Settings.Default, string.Empty);
                        clearedSettings = true;
                    }
                }

                // Los valores legacy/local solo se usan en modo Nube, cuando no hay datos Cloud en Settings,
                // y únicamente para completar valores faltantes de un host remoto.
                var cloudMode = string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);
                // Legacy DB settings are used only in "Nube" mode, only with no cloud DB data
                // present, and only when the host is not local. All five legacy settings are then
                // cleared together, even the ones that did not fill a gap.
                var clearLegacyDb = false;

                if (!cloudDbHasData && cloudMode)
                {
                    var host = legacyDbHostProperty?.GetValue(Settings.Default) as string;
                    var user = legacyDbUserProperty?.GetValue(Settings.Default) as string;
                    var password = legacyDbPasswordProperty?.GetValue(Settings.Default) as string;
                    var name = legacyDbNameProperty?.GetValue(Settings.Default) as string;
                    int port = 0;
                    if (legacyDbPortProperty?.GetValue(Settings.Default) is int legacyPort)
                    {
                        port = legacyPort;
                    }

                    if (!string.IsNullOrWhiteSpace(host) && !IsLocalHost(host))
                    {
                        if (string.IsNullOrWhiteSpace(secrets.DbHost))
                        {
                            secrets.DbHost = host;
                            changed = true;
                        }
                        if (string.IsNullOrWhiteSpace(secrets.DbUser) && !string.IsNullOrWhiteSpace(user))
                        {
                            secrets.DbUser = user;
                            changed = true;
                        }
                        if (string.IsNullOrWhiteSpace(secrets.DbPassword) && !string.IsNullOrWhiteSpace(password))
                        {
                            secrets.DbPassword = password;
                            changed = true;
                        }
                        if (string.IsNullOrWhiteSpace(secrets.DbName) && !string.IsNullOrWhiteSpace(name))
                        {
                            secrets.DbName = name;
                            changed = true;
                        }
                        if (port > 0 && secrets.DbPort <= 0)
                        {
                            secrets.DbPort = port;
                            changed = true;
                        }

                        clearLegacyDb = true;
                    }
                }

                if (clearLegacyDb)
                {
                    legacyDbHostProperty?.SetValue(Settings.Default, string.Empty);
                    legacyDbPortProperty?.SetValue(Settings.Default, 0);
                    legacyDbUserProperty?.SetValue(Settings.Default, string.Empty);
                    legacyDbPasswordProperty?.SetValue(Settings.Default, string.Empty);
                    legacyDbNameProperty?.SetValue(Settings.Default, string.Empty);
                    clearedSettings = true;
                }

                var geminiApiKey = geminiApiKeyProperty?.GetValue(Settings.Default) as string;
                if (!string.IsNullOrWhiteSpace(geminiApiKey))
                {
                    if (string.IsNullOrWhiteSpace(secrets.GeminiApiKey))
                    {
                        secrets.GeminiApiKey = geminiApiKey.Trim();
                        changed = true;
                    }

                    // The Gemini key is trimmed when it fills a gap, and the setting is blanked in
                    // any case.
                    geminiApiKeyProperty?.SetValue(Settings.Default, string.Empty);
                    clearedSettings = true;
                }

                var cloudBranchId = 0;
                if (cloudBranchIdProperty?.GetValue(Settings.Default) is int storedCloudBranchId)
                {
                    cloudBranchId = storedCloudBranchId;
                }
                var cloudBranchName = cloudBranchNameProperty?.GetValue(Settings.Default) as string;
                var cloudCatalogMode = cloudCatalogModeProperty?.GetValue(Settings.Default) as string;
                // Example: a Settings id of 5 always counts. An id of 1 counts only when the file
                // has no branch id, so Settings 1 with file 3 changes nothing, while Settings 1
                // with file 0 stores 1. Ids of 0 or below never count.
                var hasPersistedCloudBranch = cloudBranchId > 1 || (cloudBranchId == 1 && secrets.CloudBranchId <= 0);

                if (cloudMode && hasPersistedCloudBranch)
                {
                    // Any counted id that differs from the file replaces the id, name and mode
                    // together. The mode is normalized to "shared" or "separate" as in
                    // SetCloudBranchPreference. The branch settings themselves are not cleared.
                    if (secrets.CloudBranchId <= 0 || secrets.CloudBranchId != cloudBranchId)
                    {
                        secrets.CloudBranchId = cloudBranchId;
                        secrets.CloudBranchName = string.IsNullOrWhiteSpace(cloudBranchName) ? null : cloudBranchName.Trim();
                        secrets.CloudCatalogMode = string.Equals(cloudCatalogMode, "shared", StringComparison.OrdinalIgnoreCase) ? "shared" : "separate";
                        changed = true;
                    }
                }

                // The file is saved only when a secret actually changed. The settings are saved
                // separately, only when some entry was blanked.
                if (changed)
                {
                    SaveSecrets(secrets);
                    AppLog.Info("CloudSecrets", "MigrarDesdeSettings",
                        "Se migraron secretos cloud faltantes desde Settings a archivo cifrado.");
                }
                if (clearedSettings)
                {
                    UserSettingsSaveHelper.TrySaveFromCaller(true);
                }
            }
            catch (Exception ex)
            {
                // A failure partway through returns the object with whatever was filled so far,
                // without saving it and without saving the settings.
                AppLog.Error("CloudSecrets", "MigrarDesdeSettings",
                    "No se pudieron migrar secretos cloud desde Settings.", ex);
            }

            return secrets;
        }

        /// <summary>
        /// Quita del user.config las entradas ya migradas al archivo de secretos
        /// (conexión de datos cloud y GeminiApiKey).
        /// </summary>
        private static void CleanupLegacyUserConfigEntries()
        {
            try
            {
                // Opens the per-user local config of this executable, the file where user-scoped
                // Settings values are stored.
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                var path = config.FilePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return;
                }

                var legacyNames = new[]
                {
                    "CloudDbHost", "CloudDbPort", "CloudDbUser",
                    "CloudDbPassword", "CloudDbName", "GeminiApiKey"
                };
                var doc = XDocument.Load(path);
                // Matches setting elements anywhere in the document by their name attribute.
                // Elements without a name attribute give null, which is not in the list and so is
                // ignored.
                var obsolete = doc.Descendants("setting")
                    .Where(e => Array.IndexOf(legacyNames, (string?)e.Attribute("name")) >= 0)
                    .ToList();
                if (obsolete.Count == 0)
                {
                    return;
                }

                foreach (var setting in obsolete)
                {
                    setting.Remove();
                }

                // Saves only when at least one entry was removed. Any failure is swallowed, and
                // the next start tries again.
                doc.Save(path);
            }
            catch
            {
                // Limpieza best-effort; cualquier falla se reintenta en el siguiente arranque.
            }
        }

        private static bool IsLocalHost(string host)
        {
            // A blank host counts as local, so it is never treated as a remote host to migrate.
            if (string.IsNullOrWhiteSpace(host))
            {
                return true;
            }

            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        private static string? ResolveUpdateAuthApiKey(string? current)
        {
            // Order: trimmed stored value, then trimmed environment variable, then trimmed
            // metadata. A whitespace-only result at any step moves on to the next, and null means
            // none of the three had a value.
            if (!string.IsNullOrWhiteSpace(current))
            {
                return current.Trim();
            }

            var envKey = Environment.GetEnvironmentVariable("PRIRATO_UPDATE_AUTH_API_KEY");
            if (!string.IsNullOrWhiteSpace(envKey))
            {
                return envKey.Trim();
            }

            var fallback = GetBuildMetadata("PriratoUpdateAuthApiKey");
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback.Trim();
            }

            return null;
        }

        private static string? ResolveUpdateAuthEndpoint(string? current)
        {
            if (!string.IsNullOrWhiteSpace(current))
            {
                return current.Trim();
            }

            var envEndpoint = Environment.GetEnvironmentVariable("PRIRATO_UPDATE_AUTH_ENDPOINT");
            if (!string.IsNullOrWhiteSpace(envEndpoint))
            {
                return envEndpoint.Trim();
            }

            // The metadata value is returned as stored, without trimming, and may be null when the
            // attribute is absent.
            return GetBuildMetadata("PriratoUpdateAuthEndpoint");
        }

        private static string? GetBuildMetadata(string key)
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // Returns the value of the first assembly metadata attribute whose key matches
                // exactly (case-sensitive). Any reflection failure yields null.
                var attr = asm.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.Ordinal));
                return attr?.Value;
            }
            catch
            {
                return null;
            }
        }
    }
}
