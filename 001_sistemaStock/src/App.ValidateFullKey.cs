/*
 * Validates and activates a full license against a remote endpoint, and offers full-license
 * activation once the demo has ended. ShowDemoExpiredOfferAsync loops between an offer window and
 * a key prompt, then hands each usable key to ValidateFullKeyAsync with activate set to true.
 * ValidateFullKeyAsync collects device data, posts a JSON payload through a retry helper and
 * branches on the outcome. On a timeout, an HTTP error or a transient status in check mode, it may
 * fall back to a stored offline cache. An empty key or an unparsable response clears the three
 * _fullLicense fields and shuts the application down with exit code -1.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Properties;
using sistemaStock.Ventanas;

namespace sistemaStock;

public partial class App : Application
{
    /// <summary>
    /// Classifies a failed license request so that HandleFullLicenseConnectivityIssue and
    /// BuildLicenseConnectivityUserMessage can pick a message for each kind; Unknown falls back to
    /// a generic message built from the exception.
    /// </summary>
    internal enum LicenseConnectivityKind
    {
        Unknown,
        Timeout,
        Dns,
        NetworkDownOrUnreachable,
        SslTls
    }

    public enum ModoReconexion
    {
        Ninguno,
        Cliente,
        Host,
        Nube
    }

    private async Task<bool> ShowDemoExpiredOfferAsync()
    {
        // Reports true only when a dispatcher exists and its shutdown has started or finished; if
        // Application.Current is null, it reports false and the loops keep running.
        static bool IsShuttingDown()
        {
            var dispatcher = Application.Current?.Dispatcher;
            return dispatcher != null && (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished);
        }

        AppLog.Info("Licencia", "DemoExpiredOffer", "Se muestra la ventana comercial tras el fin de la demo.", "OK", null, null, null, null, null);

        // Each pass opens a fresh offer window, so cancelling the key prompt brings the offer back
        // instead of ending the flow; only closing the offer window without a true result returns
        // false.
        while (!IsShuttingDown())
        {
            var offerWindow = new DemoExpiredOfferWindow();
            if (offerWindow.ShowDialog() != true)
            {
                AppLog.Info("Licencia", "DemoExpiredOffer", "El usuario cerró la ventana comercial sin activar licencia completa.", "CANCELADO", null, null, null, null, null);
                return false;
            }

            while (true)
            {
                string fullKey = InputDialog.Prompt("Activar licencia completa", "Ingresá tu licencia full:", "", false, null, null, null);
                // A null prompt result leaves the inner loop and shows the offer window again.
                if (fullKey == null)
                {
                    break;
                }

                fullKey = fullKey.Trim();
                if (string.IsNullOrWhiteSpace(fullKey))
                {
                    CustomMessageBox.Show("Ingresá una licencia completa para continuar.", "Licencia", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    continue;
                }

                // A key made of four hyphen-separated groups of five digits, such as
                // 12345-67890-12345-67890, gets the demo-ended message and a new prompt, and is
                // never sent to the server.
                if (Regex.IsMatch(fullKey, "^\\d{5}(-\\d{5}){3}$"))
                {
                    CustomMessageBox.Show("La demo ya terminó en este equipo. Para continuar necesitás una licencia completa.", "Licencia", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    continue;
                }

                // Activation mode never takes the offline-cache fallback, so it succeeds only when
                // the server accepts the key; on failure, ValidateFullKeyAsync has already shown
                // its own message.
                if (await ValidateFullKeyAsync(fullKey, true))
                {
                    AppLog.Info("Licencia", "DemoExpiredOffer", "El usuario activó una licencia completa tras el fin de la demo.", "OK", null, null, null, null, null);
                    return true;
                }

                // Some failure paths in ValidateFullKeyAsync call Shutdown, so prompting stops
                // once the dispatcher is shutting down.
                if (IsShuttingDown())
                {
                    return false;
                }
            }
        }

        return false;
    }

    internal async Task<bool> ValidateFullKeyAsync(string key, bool activate)
    {
        HttpClient httpClient = ServiceProvider.GetRequiredService<IHttpClientFactory>().CreateClient("LicenseUpdateAuth");
        // Stays null until the endpoint has been checked, so a configuration failure reaches the
        // outer catch with no endpoint to log.
        string endpointForLog = null;

        try
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                ErrorReportHelper.ReportMessage("No se pudo validar la licencia porque la clave está vacía o es nula.");
                CustomMessageBox.Show("La clave de activación es inválida. La aplicación se cerrará.", "Licencia", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                _fullLicenseExpiration = null;
                _fullLicenseDaysLeft = null;
                _fullLicenseStatus = null;
                Application.Current.Shutdown(-1);
                return false;
            }

            var deviceDiagnostics = DeviceFingerprint.EnsureDeviceIdAndGetDiagnostics();
            // Falls back to a fixed placeholder id, so the payload never carries an empty device
            // id.
            string deviceId = deviceDiagnostics.ResolvedDeviceId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                deviceId = "unknown_device";
            }

            string deviceLabel = DeviceFingerprint.GetDeviceLabel();
            if (string.IsNullOrWhiteSpace(deviceLabel))
            {
                deviceLabel = Environment.MachineName;
            }

            AppLog.Info("Licencia", "ValidateFullKey", "Consultando validación de licencia completa.", "OK", null, null, null, null,
                BuildLicenseDeviceDiagnosticsExtra(deviceDiagnostics, null, activate ? "activate" : "check"));

            string endpoint = CloudSecretsConfig.GetUpdateAuthEndpoint();
            string apiKey = CloudSecretsConfig.GetUpdateAuthApiKey();
            // An empty or relative endpoint throws here, and so does a missing API key below; the
            // outer catch turns either into a connectivity message of kind Unknown rather than a
            // crash.
            if (string.IsNullOrWhiteSpace(endpoint) || !Uri.TryCreate(endpoint, UriKind.Absolute, out Uri endpointUri))
            {
                throw new InvalidOperationException("No hay endpoint válido de validación de licencia configurado.");
            }
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException("No hay API key de validación de licencia configurada.");
            }

            endpointForLog = endpointUri.ToString();
            string updateChannel = UpdateChecker.GetBuildUpdateChannel();

            // The request is disposed when the method returns, after the retry helper has finished
            // with it.
            using var request = new HttpRequestMessage(HttpMethod.Post, endpointUri);
            request.Headers.Add("x-api-key", apiKey);
            var payload = LicenseValidationRequest.Build(key, activate, deviceId, deviceLabel, UpdateChecker.GetAssemblyVersion(), updateChannel,
                Settings.Default.BusinessName, Settings.Default.RazonSocialEmisor, Settings.Default.CloudAlias);
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            string mode = activate ? "activate" : "check";
            SendUpdateAuthResult sendResult = null;

            try
            {
                sendResult = await SendUpdateAuthWithRetryAsync(httpClient, request, mode, endpointForLog);
            }
            catch (Exception ex) when (IsLicenseRequestTimeout(ex) || ex is TimeoutException)
            {
                var timeoutExtra = BuildLicenseConnectivityLogExtra(ex, mode, endpointForLog, null);
                AppLog.Advertencia("Licencia", "ValidateFullKeyTimeout", "La validación de licencia completa agotó los reintentos por timeout del endpoint.", "FALLA", null, null, null, null, timeoutExtra);

                // Only check mode may answer from the stored offline cache; the out decision is
                // discarded on this path.
                if (!activate && TryUseStoredFullOfflineCache(key, "timeout", timeoutExtra, out _))
                {
                    return true;
                }

                long elapsedMs = sendResult?.ElapsedMs ?? 0;
                var elapsedExtra = BuildLicenseConnectivityLogExtra(ex, mode, endpointForLog, elapsedMs);
                HandleFullLicenseConnectivityIssue(
                    BuildLicenseConnectivityUserMessage(LicenseConnectivityKind.Timeout, endpointForLog, elapsedMs),
                    elapsedExtra,
                    LicenseConnectivityKind.Timeout);
                return false;
            }
            catch (HttpRequestException ex)
            {
                var httpExtra = BuildLicenseConnectivityLogExtra(ex, mode, endpointForLog, sendResult?.ElapsedMs);
                AppLog.Advertencia("Licencia", "ValidateFullKeyHttpError", "Error HTTP al validar licencia completa.", "FALLA", null, null, null, null, httpExtra);

                LicenseOfflineCacheHelper.OfflineLicenseCacheDecision cacheDecision = null;
                // The cache decision is kept so that a refusal for a blocking reason can be
                // explained to the user below.
                if (!activate && TryUseStoredFullOfflineCache(key, "http_exception", httpExtra, out cacheDecision))
                {
                    return true;
                }

                if (ShouldReportConnectivityIssue(ex))
                {
                    ErrorReportHelper.ReportMessage(ex.Message);
                }

                // The status code from the exception feeds the classification, and a known kind
                // gets a message that names the endpoint and the elapsed time.
                LicenseConnectivityKind kind = ClassifyLicenseConnectivity(ex, ex.StatusCode);
                string userMessage = kind == LicenseConnectivityKind.Unknown
                    ? BuildConnectivityIssueMessage(ex)
                    : BuildLicenseConnectivityUserMessage(kind, endpointForLog, sendResult?.ElapsedMs);

                // When the cache refused for a blocking reason, the user message is wrapped so
                // that it also explains why offline use was not possible.
                HandleFullLicenseConnectivityIssue(
                    !activate && cacheDecision != null && IsOfflineCacheBlockingReason(cacheDecision.Reason)
                        ? BuildOfflineCacheUnavailableMessage(userMessage, cacheDecision)
                        : userMessage,
                    httpExtra,
                    kind);
                return false;
            }

            // Covers a send that completed without throwing but left no response.
            if (sendResult?.Response == null)
            {
                AppLog.Advertencia("Licencia", "ValidateFullKey", "La validación de licencia completa no devolvió respuesta.", "FALLA", null, null, null, null,
                    new Dictionary<string, string>
                    {
                        ["Mode"] = mode,
                        ["Endpoint"] = LogSanitizer.SanitizeUrl(endpointForLog)
                    });
                HandleFullLicenseConnectivityIssue("No se pudo validar la licencia. Intentalo de nuevo más tarde.",
                    new Dictionary<string, string>
                    {
                        ["Mode"] = mode,
                        ["Endpoint"] = LogSanitizer.SanitizeUrl(endpointForLog),
                        ["ConnectivityKind"] = "Unknown"
                    },
                    LicenseConnectivityKind.Unknown);
                return false;
            }

            using HttpResponseMessage response = sendResult.Response;
            // The body is read before the status check because HandleFullLicenseServerError also
            // receives it on the failure path.
            string body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                var failureExtra = BuildLicenseDeviceDiagnosticsExtra(deviceDiagnostics, null, activate ? "activate" : "check");
                failureExtra["StatusCode"] = ((int)response.StatusCode).ToString();
                AppLog.Advertencia("Licencia", "ValidateFullKey", "Servidor de licencias devolvió estado no exitoso.", "FALLA", null, null, null, null, failureExtra);

                LicenseOfflineCacheHelper.OfflineLicenseCacheDecision cacheDecision = null;
                // The cache is tried only for check mode and only for statuses that
                // IsTransientLicenseServerStatus accepts; the reason string embeds the numeric
                // status, for example http_503.
                if (!activate && IsTransientLicenseServerStatus(response.StatusCode)
                    && TryUseStoredFullOfflineCache(key, $"http_{(int)response.StatusCode}", failureExtra, out cacheDecision))
                {
                    return true;
                }

                // A transient failure with a blocked cache gets the cache explanation; every other
                // non-success status goes to HandleFullLicenseServerError.
                if (!activate && IsTransientLicenseServerStatus(response.StatusCode) && cacheDecision != null && IsOfflineCacheBlockingReason(cacheDecision.Reason))
                {
                    HandleFullLicenseConnectivityIssue(
                        BuildOfflineCacheUnavailableMessage("No se pudo validar la licencia porque el servidor de licencias no respondió correctamente.", cacheDecision),
                        failureExtra,
                        LicenseConnectivityKind.Unknown);
                    return false;
                }

                HandleFullLicenseServerError(response.StatusCode, body);
                return false;
            }

            // The server's Date header is preferred as the time stored with the license, and the
            // local UTC clock is used only when that header cannot be read.
            DateTimeOffset serverNowUtc = TryGetServerDateUtc(response, out DateTimeOffset serverDateUtc) ? serverDateUtc : DateTimeOffset.UtcNow;

            FullLicenseValidationResult result;
            try
            {
                result = ParseFullLicenseResponse(body);
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidOperationException)
            {
                ErrorReportHelper.ReportMessage("Respuesta no válida del servidor de licencias: " + ex.Message);
                CustomMessageBox.Show("La respuesta del servidor de licencias es inválida. La aplicación se cerrará.", "Licencia", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                _fullLicenseExpiration = null;
                _fullLicenseDaysLeft = null;
                _fullLicenseStatus = null;
                Application.Current.Shutdown(-1);
                return false;
            }

            // Only a response that allows use is persisted along with the device id and the server
            // time; any other result goes to HandleFullLicenseDenial, which decides what the user
            // sees.
            if (result.CanUse)
            {
                PersistFullLicense(key, result, deviceId, serverNowUtc);
                AppLog.Info("Licencia", "ValidateFullKey", "Servidor validó la licencia completa.", "OK", null, null, null, null,
                    new Dictionary<string, string>
                    {
                        ["Status"] = result.Status,
                        ["DaysLeft"] = result.DaysLeft?.ToString(),
                        ["Reason"] = result.Reason
                    });
                return true;
            }

            HandleFullLicenseDenial(result);
            return false;
        }
        catch (InvalidOperationException ex)
        {
            var configExtra = BuildLicenseConnectivityLogExtra(ex, activate ? "activate" : "check", endpointForLog, null);
            HandleFullLicenseConnectivityIssue(ex.Message, configExtra, LicenseConnectivityKind.Unknown);
            return false;
        }
    }
}
