using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Ventanas;

namespace sistemaStock.Services
{
    /// <summary>
    /// Orchestrates the legal acceptance check that runs after the login succeeds, before opening
    /// Dashboard. Keeps a local cache so once the acceptance has succeeded the dialog stops firing
    /// on every subsequent login.
    ///
    /// The cache key has three parts: device ID, license key and document version. If any of the
    /// three changes the cache is invalidated and the user must accept the documents again on the
    /// next login.
    /// </summary>
    public class LegalAcceptanceCoordinator
    {
        private readonly LegalDocumentsProvider _documentsProvider;
        private readonly LegalAcceptanceService _acceptanceService;
        private readonly LegalOfflineGrace _offlineGrace = new(
            InstallerLaunchPathHelper.GetApplicationSupportDirectory());

        public LegalAcceptanceCoordinator(LegalDocumentsProvider documentsProvider, LegalAcceptanceService acceptanceService)
        {
            _documentsProvider = documentsProvider;
            _acceptanceService = acceptanceService;
        }

        public async Task<bool> EnsureAcceptedAsync(string? licenseKey, bool isDemo, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // licenseKey null/vacía = configuración local sin licencia de servidor.
            // La demo también queda fuera de la aceptación.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return true;

            if (isDemo)
                return true;

            // Fast-path before loading the documents: if the cache matches deviceId+licenseKey+
            // docVersion, skip the load and the dialog entirely.
            if (IsCachedAcceptanceValid(_documentsProvider.GetNormalizedVersions(), licenseKey))
            {
                // The cached version is recorded as the offline grace baseline, so a later load
                // failure can still permit grace on this device.
                SafeEnsureAcceptanceRecorded(licenseKey!, Settings.Default.LegalDocVersion!);
                return true;
            }

            // Compute deviceId before the load so a load failure can still check the offline grace.
            var deviceId = DeviceFingerprint.GetDeviceId();

            LegalDocumentsBundle documents;
            try
            {
                documents = await _documentsProvider.GetDocumentsAsync();
            }
            catch (Exception loadEx)
            {
                // Without this catch the load failure would propagate to the caller and the user
                // would never see the reason login is not finishing.
                if (TryAllowOfflineGrace(licenseKey!, deviceId, loadEx))
                    return true;

                CustomMessageBox.Show(
                    $"No se pudieron cargar los documentos legales. {loadEx.Message}",
                    "Documentos legales",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            // Los documentos se cargaron: se limpia la gracia offline residual.
            SafeClearOfflineGrace();

            // This compares the full version string from the loaded documents against the stored
            // setting, which catches a match the configured-version fast path missed.
            if (IsAlreadyAccepted(documents.DocVersion, licenseKey))
            {
                SafeEnsureAcceptanceRecorded(licenseKey!, documents.DocVersion);
                return true;
            }

            var deviceLabel = DeviceFingerprint.GetDeviceLabel();
            var appVersion = GetAppVersion();

            var request = new LegalAcceptanceRequest
            {
                LicenseKey = licenseKey!,
                DeviceId = deviceId,
                DeviceLabel = deviceLabel,
                // An empty channel is reported as `Stable`; other channels pass through verbatim
                // so the audit trail keeps the distinction.
                Channel = string.IsNullOrWhiteSpace(UpdateChecker.GetBuildUpdateChannel())
                    ? "Stable"
                    : UpdateChecker.GetBuildUpdateChannel(),
                AppVersion = appVersion,
                OsVersion = Environment.OSVersion.VersionString,
                RequestId = Guid.NewGuid().ToString()
            };

            // Log only document versions and masked device metadata, not the documents' content.
            AppLog.Info("LegalAcceptance", "SolicitarAceptacion",
                "Enviando aceptación de Términos/Privacidad al backend.",
                resultado: "OK", operacionId: request.RequestId,
                extra: BuildLegalLogExtra(request, deviceId, deviceLabel, documents));

            var dialog = new LegalAcceptanceWindow(documents, _acceptanceService, request)
            {
                Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            };

            var accepted = dialog.ShowDialog();
            // Closing the dialog, or a true result with no response, counts as refusal and blocks
            // login.
            if (accepted == true && dialog.Response != null)
            {
                // Settings are persisted before the grace record, so a failed grace write still
                // leaves the acceptance cached for later logins.
                PersistAcceptance(dialog.Response, licenseKey!, deviceId);
                // Se registra la aceptación localmente para la gracia offline.
                try
                {
                    _offlineGrace.RecordAcceptance(licenseKey!, deviceId, dialog.Response.DocVersion, DateTime.UtcNow);
                }
                catch (Exception)
                {
                    // Best-effort: the acceptance is already persisted; a failed local record
                    // must not block login.
                }
                return true;
            }

            return false;
        }

        // When the document load fails, a device that already accepted the documents may
        // continue offline for a limited grace period.
        private bool TryAllowOfflineGrace(string licenseKey, string deviceId, Exception loadFailure)
        {
            try
            {
                // Either a matching settings cache or the grace store's own record qualifies, so
                // one of the two can be lost without losing grace.
                var grace = (!string.IsNullOrWhiteSpace(Settings.Default.LegalDocVersion) && IsDeviceAndLicenseMatch(licenseKey))
                            || _offlineGrace.HasPriorAcceptance(licenseKey, deviceId);
                if (!grace)
                    return false;

                // TryUseGrace decides whether the window is still open and returns its end in
                // until; an expired window blocks login.
                if (!_offlineGrace.TryUseGrace(licenseKey, deviceId, DateTime.UtcNow, out var until))
                {
                    AppLog.Advertencia("LegalAcceptance", "GraciaOfflineVencida",
                        "No se pudieron cargar los documentos legales y venció el período de gracia sin conexión.",
                        resultado: "BLOQUEADO",
                        extra: new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["ExceptionType"] = loadFailure.GetType().Name,
                        });
                    return false;
                }

                AppLog.Advertencia("LegalAcceptance", "GraciaOffline",
                    "No se pudieron cargar los documentos legales; se permite continuar porque ya se aceptaron antes. Se pedirá aceptar al volver la conexión.",
                    resultado: "GRACIA",
                    extra: new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["ExceptionType"] = loadFailure.GetType().Name,
                        ["GraciaHastaUtc"] = until.ToString("O"),
                    });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void SafeEnsureAcceptanceRecorded(string licenseKey, string docVersion)
        {
            try
            {
                // The device id is read again here rather than passed in, because the fast path
                // calls this before deviceId is computed.
                _offlineGrace.EnsureRecorded(licenseKey, DeviceFingerprint.GetDeviceId(), docVersion, DateTime.UtcNow);
            }
            catch (Exception)
            {
                // Best-effort.
            }
        }

        private void SafeClearOfflineGrace()
        {
            try
            {
                _offlineGrace.ClearGrace();
            }
            catch (Exception)
            {
                // Best-effort: no interrumpe el login.
            }
        }

        private static bool IsAlreadyAccepted(string docVersion, string licenseKey)
        {
            // The comparison is ordinal, so a version that differs only in letter case still asks
            // for acceptance again.
            return string.Equals(Settings.Default.LegalDocVersion, docVersion, StringComparison.Ordinal)
                   && IsDeviceAndLicenseMatch(licenseKey);
        }

        /// <summary>
        /// Compares the cached docVersion against the versions configured by the documents provider.
        /// The cache is only valid when BOTH versions match AND the device/license still verify, so a
        /// new document version cached against the same deviceId/licenseKey triggers a fresh prompt.
        /// </summary>
        private static bool IsCachedAcceptanceValid(
            (string tosVersion, string privacyVersion) configuredVersions,
            string licenseKey)
        {
            // This also logs the masked comparison, so every fast-path attempt leaves a diagnostic
            // entry.
            if (!IsDeviceAndLicenseMatch(licenseKey))
                return false;

            if (!TryParseDocVersion(Settings.Default.LegalDocVersion, out var parsed))
                return false;

            // Only the document keys are compared; the stored channel parts are parsed but
            // ignored.
            return string.Equals(parsed.tosKey, configuredVersions.tosVersion, StringComparison.Ordinal)
                   && string.Equals(parsed.privacyKey, configuredVersions.privacyVersion, StringComparison.Ordinal);
        }

        private static bool IsDeviceAndLicenseMatch(string licenseKey)
        {
            var deviceId = DeviceFingerprint.GetDeviceId();
            var cachedDeviceId = Settings.Default.LegalDocDeviceId ?? string.Empty;
            var cachedLicenseKey = Settings.Default.LegalDocLicenseKey ?? string.Empty;

            var licenseMatches = string.Equals(cachedLicenseKey, licenseKey, StringComparison.Ordinal);
            var deviceMatches = string.Equals(cachedDeviceId, deviceId, StringComparison.Ordinal);

            // Se registran los valores enmascarados para diagnosticar por qué se vuelven a
            // pedir los documentos.
            AppLog.Info("LegalAcceptance", "CacheLookup",
                "Comparación de DeviceId/LicenseKey contra cache local.",
                resultado: (licenseMatches && deviceMatches) ? "OK" : "DESAJUSTE",
                extra: new System.Collections.Generic.Dictionary<string, string>
                {
                    ["CurrentDeviceId"]   = SafeLogRedactor.MaskIdentifier(deviceId, 4),
                    ["CachedDeviceId"]    = SafeLogRedactor.MaskIdentifier(cachedDeviceId, 4),
                    ["DeviceMatches"]     = deviceMatches ? "SI" : "NO",
                    ["CurrentLicenseKey"] = SafeLogRedactor.MaskLicenseKey(licenseKey),
                    ["CachedLicenseKey"]  = SafeLogRedactor.MaskLicenseKey(cachedLicenseKey),
                    ["LicenseMatches"]    = licenseMatches ? "SI" : "NO"
                });

            return licenseMatches && deviceMatches;
        }

        private static System.Collections.Generic.IDictionary<string, string> BuildLegalLogExtra(
            LegalAcceptanceRequest request,
            string deviceId,
            string deviceLabel,
            sistemaStock.Models.LegalDocumentsBundle documents)
        {
            return new System.Collections.Generic.Dictionary<string, string>
            {
                ["LicenseKey"]     = SafeLogRedactor.MaskLicenseKey(request.LicenseKey),
                ["DeviceId"]       = SafeLogRedactor.MaskIdentifier(deviceId, 4),
                ["DeviceLabel"]    = SafeLogRedactor.MaskIdentifier(deviceLabel, 4),
                ["Channel"]        = string.IsNullOrWhiteSpace(request.Channel) ? "Stable" : request.Channel!,
                ["TosVersion"]     = documents.Tos.Version,
                ["PrivacyVersion"] = documents.Privacy.Version
            };
        }

        // The document version is stored as "tos:<key>:<channel>|privacy:<key>:<channel>".
        private static bool TryParseDocVersion(
            string? docVersion,
            out (string tosKey, string tosChannel, string privacyKey, string privacyChannel) parsed)
        {
            parsed = default;
            if (string.IsNullOrWhiteSpace(docVersion))
                return false;

            // Exactly one '|' is required; extra segments make the whole value invalid and force a
            // new acceptance.
            var split = docVersion!.Split('|');
            if (split.Length != 2)
                return false;
            if (!KeyIt(split[0], "tos", out var tos) || !KeyIt(split[1], "privacy", out var priv))
                return false;
            parsed = (tos.key, tos.channel, priv.key, priv.channel);
            return true;
        }

        internal static bool KeyIt(string part, string expectedPrefix, out (string key, string channel) values)
        {
            values = default;
            var split = part.Split(':');
            // Each part needs exactly three ':' fields with a case-insensitive prefix, so
            // "TOS:v2:stable" parses but a key that itself contains ':' does not.
            if (split.Length != 3 || !string.Equals(split[0], expectedPrefix, StringComparison.OrdinalIgnoreCase))
                return false;
            values = (split[1], split[2]);
            return true;
        }

        private static void PersistAcceptance(LegalAcceptanceResult response, string licenseKey, string deviceId)
        {
            Settings.Default.LegalDocVersion = response.DocVersion;
            Settings.Default.LegalDocLicenseKey = licenseKey;
            Settings.Default.LegalDocDeviceId = deviceId;
            Settings.Default.LegalDocAwsRequestId = response.AwsRequestId ?? string.Empty;
            Settings.Default.LegalDocClientRequestId = response.ClientRequestId;
            // Clearing the last request ids after success leaves only the ids of the request that
            // was accepted.
            Settings.Default.LegalDocLastRequestId = string.Empty;
            Settings.Default.LegalDocLastAwsRequestId = string.Empty;

            // AcceptedAt is a Unix timestamp in seconds; it is stored as local time.
            if (response.AcceptedAt.HasValue)
            {
                try
                {
                    Settings.Default.LegalDocAcceptedAt = DateTimeOffset
                        .FromUnixTimeSeconds(response.AcceptedAt.Value)
                        .LocalDateTime;
                }
                catch
                {
                    Settings.Default.LegalDocAcceptedAt = DateTime.Now;
                }
            }
            else
            {
                Settings.Default.LegalDocAcceptedAt = DateTime.Now;
            }

            UserSettingsSaveHelper.TrySaveFromCaller();
        }

        private static string? GetAppVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString();
            }
            catch
            {
                return null;
            }
        }
    }
}
