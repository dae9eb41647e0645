/*
 * Resolves the machine identity used by Point, and keeps one shared backend client and checkout
 * coordinator built from a registered dataset provider. PointIdentityProvider reads the license,
 * the device id and a hash of the active database location. PointIntegrationFactory guards its
 * three fields with one lock and builds the client and coordinator on first access. It discards
 * them on Configure or ResetForTests, so the next access rebuilds them.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public static class PointIdentityProvider
    {
        /// <summary>
        /// The stored license takes precedence over the settings value; a blank value from either
        /// source counts as missing, giving null.
        /// </summary>
        public static string? TryResolveLicenseKey()
        {
            var stored = LicenseStorageHelper.LoadLicense();
            if (!string.IsNullOrWhiteSpace(stored))
            {
                return stored;
            }

            var settings = Settings.Default.LicenseKey;
            return string.IsNullOrWhiteSpace(settings) ? null : settings;
        }

        public static string ResolveDeviceId() => DeviceFingerprint.GetDeviceId();

        /// <summary>
        /// For MySQL the host is trimmed and lowercased, but the database name keeps its case, so a
        /// differently cased name gives another fingerprint. Any other engine is treated as SQLite,
        /// keyed on the app mode ("Local" when unset) and a fixed folder under local application
        /// data.
        /// </summary>
        public static string ResolveSourceFingerprint()
        {
            if ((Settings.Default.DbEngine ?? string.Empty).Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                var mysql = DbConfigHelper.GetEffectiveMySqlConfig();
                var raw = $"mysql|{mysql.Host.Trim().ToLowerInvariant()}|{mysql.Port}|{mysql.Database.Trim()}";
                return HashFingerprint(raw);
            }

            var sqliteRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraFen", "PRIRATO");
            var appMode = Settings.Default.AppMode ?? "Local";
            var sqliteRaw = $"sqlite|{appMode.Trim().ToLowerInvariant()}|{sqliteRoot.Trim().ToLowerInvariant()}";
            return HashFingerprint(sqliteRaw);
        }

        private static string HashFingerprint(string value)
        {
            // The result is "fp-" followed by the 64 lowercase hex characters of the SHA-256 of
            // the UTF-8 text.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
            return "fp-" + Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Registro opt-in de Point. Sin <see cref="Configure"/> Point se reporta como no configurado.
    /// </summary>
    public static class PointIntegrationFactory
    {
        private static readonly object Sync = new();
        private static IPointDatasetIdProvider? _datasetIdProvider;
        private static PointBackendClient? _backendClient;
        private static PointCheckoutCoordinator? _coordinator;

        /// <summary>
        /// Must run before BackendClient or Coordinator is read; otherwise both throw.
        /// </summary>
        public static void Configure(IPointDatasetIdProvider datasetIdProvider)
        {
            lock (Sync)
            {
                _datasetIdProvider = datasetIdProvider
                    ?? throw new ArgumentNullException(nameof(datasetIdProvider));
                _backendClient?.Dispose();
                _backendClient = null;
                _coordinator = null;
            }
        }

        /// <summary>Cliente backend de Point.</summary>
        public static IPointBackendClient BackendClient
        {
            get
            {
                lock (Sync)
                {
                    EnsureConfigured();
                    return _backendClient ??= CreateBackendClient(_datasetIdProvider!);
                }
            }
        }

        public static PointCheckoutCoordinator Coordinator
        {
            get
            {
                lock (Sync)
                {
                    EnsureConfigured();
                    if (_coordinator == null)
                    {
                        var identityProvider = new PointSessionIdentityProvider(_datasetIdProvider!);
                        // A client created earlier through BackendClient is reused, so both
                        // properties share a single client.
                        _backendClient ??= new PointBackendClient(identityProvider: identityProvider);
                        _coordinator = new PointCheckoutCoordinator(
                            _backendClient,
                            new PointJournalStore(),
                            _datasetIdProvider!,
                            identityProvider);
                    }

                    return _coordinator;
                }
            }
        }

        /// <summary>
        /// Unlike Configure, this also clears the provider, so every later access throws until
        /// Configure runs again.
        /// </summary>
        public static void ResetForTests()
        {
            lock (Sync)
            {
                _backendClient?.Dispose();
                _backendClient = null;
                _coordinator = null;
                _datasetIdProvider = null;
            }
        }

        /// <summary>
        /// Only called while Sync is held.
        /// </summary>
        private static void EnsureConfigured()
        {
            if (_datasetIdProvider == null)
            {
                throw new InvalidOperationException("La integración Point no está configurada: falta el proveedor de dataset del negocio.");
            }
        }

        private static PointBackendClient CreateBackendClient(IPointDatasetIdProvider provider) =>
            new PointBackendClient(identityProvider: new PointSessionIdentityProvider(provider));
    }
}
