/*
 * Calls a cloud integration backend to connect a store, run and inspect syncs, manage reviews and
 * disconnect. Each public method first checks IsAvailable and, if it fails, returns null or false
 * without touching the network. Otherwise it builds a request with CreateRequest (base URI, API
 * key and optional branch header), sends it through SendAsync with a per-call timeout and
 * structured logging, and decodes the body with ReadJsonAsync, which throws on a non-success
 * status. The base URI, key and branch are read from configuration on every request, and one
 * HttpClient is shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public class TiendaNubeBackendClient
    {
        /// <summary>
        /// Fallback base address, used when the stored endpoint is blank or not absolute, or is
        /// local while the cloud must be forced.
        /// </summary>
        private const string DefaultCloudApiBaseUrl = "https://api.priratonube.example";
        private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Only StartInitialSyncAsync uses this longer limit; every other call uses
        /// DefaultRequestTimeout.
        /// </summary>
        private static readonly TimeSpan InitialSyncTimeout = TimeSpan.FromMinutes(5);
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Case-insensitive matching lets camelCase JSON fill PascalCase DTO properties, and the
        /// converter also accepts MySQL-style date text.
        /// </summary>
        internal static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new UtcDateTimeConverter() }
        };

        public TiendaNubeBackendClient()
        {
            // The client's own timeout is disabled so that it never cuts a call short; SendAsync
            // enforces each call's limit with a linked token instead, which lets the five-minute
            // initial sync run past HttpClient's default 100 seconds.
            _httpClient = new HttpClient
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };
        }

        /// <summary>
        /// All three checks run on each access, so a change of mode, plan or key applies to the
        /// next call without recreating the client.
        /// </summary>
        public bool IsAvailable =>
            DbConfigHelper.IsCloudMode &&
            PlanGatingHelper.PlanPermiteIntegracionTiendaNube() &&
            !string.IsNullOrWhiteSpace(CloudSecretsConfig.GetSignApiKey());

        public async Task<TiendaNubeStatusDto?> GetStatusAsync(
            CancellationToken ct = default,
            bool tolerarFallas = false)
        {
            // Returning null here means callers get the same result as for a JSON null body.
            if (!IsAvailable)
                return null;

            using var request = CreateRequest(HttpMethod.Get, "/api/v1/tiendanube/status");
            // tolerarFallas only lowers the log level of transport exceptions to a warning; a
            // non-success status still throws in ReadJsonAsync.
            using var response = await SendAsync(request, DefaultRequestTimeout, "GetStatus", logSuccess: false, ct, errorAsWarning: tolerarFallas);
            return await ReadJsonAsync<TiendaNubeStatusDto>(response, ct);
        }

        public async Task<Uri?> StartConnectAsync(CancellationToken ct = default)
        {
            if (!IsAvailable)
                return null;

            using var request = CreateRequest(HttpMethod.Post, "/api/v1/tiendanube/connect/start");
            using var response = await SendAsync(request, DefaultRequestTimeout, "StartConnect", logSuccess: true, ct);
            var body = await ReadJsonAsync<ConnectStartResponse>(response, ct);
            // A missing URL and a relative or malformed URL both yield null, the same result as
            // when the integration is unavailable.
            if (body is null || string.IsNullOrWhiteSpace(body.AuthorizeUrl))
                return null;

            return Uri.TryCreate(body.AuthorizeUrl, UriKind.Absolute, out var authorizeUri)
                ? authorizeUri
                : null;
        }

        public async Task<TiendaNubeSyncSummaryDto?> StartInitialSyncAsync(
            TiendaNubeInitialSyncRequest requestBody,
            CancellationToken ct = default)
        {
            if (!IsAvailable)
                return null;

            using var request = CreateRequest(HttpMethod.Post, "/api/v1/tiendanube/sync/initial");
            // JsonContent.Create serializes the body without JsonOptions, so the converter in
            // JsonOptions plays no part in outgoing requests.
            request.Content = JsonContent.Create(requestBody);
            using var response = await SendAsync(request, InitialSyncTimeout, "StartInitialSync", logSuccess: true, ct);
            return await ReadJsonAsync<TiendaNubeSyncSummaryDto>(response, ct);
        }

        public async Task<TiendaNubeStatusDto?> GetSyncSummaryAsync(CancellationToken ct = default)
        {
            if (!IsAvailable)
                return null;

            using var request = CreateRequest(HttpMethod.Get, "/api/v1/tiendanube/sync/summary");
            // The summary is read into TiendaNubeStatusDto, the same type GetStatusAsync returns.
            using var response = await SendAsync(request, DefaultRequestTimeout, "GetSyncSummary", logSuccess: false, ct);
            return await ReadJsonAsync<TiendaNubeStatusDto>(response, ct);
        }

        public async Task<bool> RetryPendingAsync(CancellationToken ct = default)
        {
            if (!IsAvailable)
                return false;

            using var request = CreateRequest(HttpMethod.Post, "/api/v1/tiendanube/sync/retry-pending");
            using var response = await SendAsync(request, DefaultRequestTimeout, "RetryPending", logSuccess: true, ct);
            // The body is ignored; a non-success status throws HttpRequestException instead of
            // returning false, so false only means the integration is unavailable.
            response.EnsureSuccessStatusCode();

            return true;
        }

        public async Task<List<TiendaNubeReviewItemDto>?> GetReviewsAsync(CancellationToken ct = default)
        {
            if (!IsAvailable)
                return null;

            using var request = CreateRequest(HttpMethod.Get, "/api/v1/tiendanube/reviews");
            using var response = await SendAsync(request, DefaultRequestTimeout, "GetReviews", logSuccess: true, ct);
            return await ReadJsonAsync<List<TiendaNubeReviewItemDto>>(response, ct);
        }

        public async Task<TiendaNubeReviewItemDto?> GetReviewAsync(long reviewId, CancellationToken ct = default)
        {
            if (!IsAvailable)
                return null;

            using var request = CreateRequest(HttpMethod.Get, $"/api/v1/tiendanube/reviews/{reviewId}");
            using var response = await SendAsync(request, DefaultRequestTimeout, "GetReview", logSuccess: true, ct);
            return await ReadJsonAsync<TiendaNubeReviewItemDto>(response, ct);
        }

        public async Task<TiendaNubeReviewItemDto?> ResolveReviewAsync(
            long reviewId,
            TiendaNubeResolveReviewRequest requestBody,
            CancellationToken ct = default)
        {
            if (!IsAvailable)
                return null;

            using var request = CreateRequest(HttpMethod.Post, $"/api/v1/tiendanube/reviews/{reviewId}/resolve");
            request.Content = JsonContent.Create(requestBody);
            using var response = await SendAsync(request, DefaultRequestTimeout, "ResolveReview", logSuccess: true, ct);
            return await ReadJsonAsync<TiendaNubeReviewItemDto>(response, ct);
        }

        public async Task<bool> DisconnectAsync(CancellationToken ct = default)
        {
            if (!IsAvailable)
                return false;

            using var request = CreateRequest(HttpMethod.Post, "/api/v1/tiendanube/disconnect");
            using var response = await SendAsync(request, DefaultRequestTimeout, "Disconnect", logSuccess: true, ct);
            // As in RetryPendingAsync, false only comes from the availability check, and HTTP
            // failures surface as exceptions.
            response.EnsureSuccessStatusCode();
            return true;
        }

        public async Task<bool> ForgetIntegrationAsync(CancellationToken ct = default)
        {
            if (!IsAvailable)
                return false;

            using var request = CreateRequest(HttpMethod.Post, "/api/v1/tiendanube/disconnect/forget");
            using var response = await SendAsync(request, DefaultRequestTimeout, "ForgetIntegration", logSuccess: true, ct);
            response.EnsureSuccessStatusCode();
            return true;
        }

        private async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            TimeSpan timeout,
            string action,
            bool logSuccess,
            CancellationToken ct,
            bool errorAsWarning = false)
        {
            var requestUri = request.RequestUri?.ToString() ?? "N/A";
            // Twelve uppercase hex characters from a fresh GUID, repeated in every log entry of
            // this call so they can be correlated.
            var operationId = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
            var stopwatch = Stopwatch.StartNew();

            AppLog.Info(
                "TiendaNube",
                action,
                "Enviando request al backend de integración.",
                resultado: "PENDIENTE",
                operacionId: operationId,
                extra: new Dictionary<string, string>
                {
                    ["Method"] = request.Method.Method,
                    ["RequestUri"] = requestUri,
                    ["TimeoutSec"] = ((int)timeout.TotalSeconds).ToString()
                });

            // The linked source cancels when either the caller's token or the timeout fires; the
            // timeout catch below tells the two apart by checking both flags.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);

            try
            {
                // With the default completion option the whole body is buffered before this
                // returns, so the timeout also covers reading the content.
                var response = await _httpClient.SendAsync(request, timeoutCts.Token);
                // A non-success status does not throw here; it is logged and the response is
                // returned, and the caller throws later through EnsureSuccessStatusCode.
                if (!response.IsSuccessStatusCode)
                {
                    AppLog.Advertencia(
                        "TiendaNube",
                        action,
                        "El backend de integración respondió con estado no exitoso.",
                        resultado: "HTTP_ERROR",
                        operacionId: operationId,
                        duracionMs: stopwatch.ElapsedMilliseconds,
                        extra: new Dictionary<string, string>
                        {
                            ["Method"] = request.Method.Method,
                            ["RequestUri"] = requestUri,
                            ["StatusCode"] = ((int)response.StatusCode).ToString()
                        });
                }

                // This entry is written whenever logSuccess is set, whatever the status, so its
                // StatusCode field shows the real outcome.
                if (logSuccess)
                {
                    AppLog.Info(
                        "TiendaNube",
                        action,
                        "Request al backend de integración completado.",
                        resultado: "OK",
                        operacionId: operationId,
                        duracionMs: stopwatch.ElapsedMilliseconds,
                        extra: new Dictionary<string, string>
                        {
                            ["Method"] = request.Method.Method,
                            ["RequestUri"] = requestUri,
                            ["StatusCode"] = ((int)response.StatusCode).ToString()
                        });
                }

                return response;
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested && timeoutCts.IsCancellationRequested)
            {
                // Only a timeout reaches here, because the filter requires the linked token to be
                // cancelled while the caller's token is not.
                AppLog.Advertencia(
                    "TiendaNube",
                    action,
                    "Timeout llamando al backend de integración.",
                    resultado: "TIMEOUT",
                    operacionId: operationId,
                    duracionMs: stopwatch.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["Method"] = request.Method.Method,
                        ["RequestUri"] = requestUri,
                        ["TimeoutSec"] = ((int)timeout.TotalSeconds).ToString()
                    });
                // The cancellation is turned into a TimeoutException that states the limit, for
                // example 300 seconds for the initial sync, and keeps the original as its inner
                // exception.
                throw new TimeoutException($"La solicitud tardó más de {(int)timeout.TotalSeconds} segundos.", ex);
            }
            catch (HttpRequestException ex)
            {
                // A bare throw keeps the original stack trace for the caller.
                LogException("Falló la request HTTP al backend de integración.", ex, "FALLA");
                throw;
            }
            catch (Exception ex)
            {
                // This also catches cancellation by the caller's own token, which is logged as a
                // failure and then rethrown unchanged.
                LogException("Error inesperado llamando al backend de integración.", ex, "FALLA");
                throw;
            }

            // Captures action, operationId, stopwatch and request from the enclosing call; the
            // warning form records only the exception type name, while the error form logs the
            // whole exception.
            void LogException(string descripcion, Exception ex, string resultado)
            {
                if (errorAsWarning)
                {
                    AppLog.Advertencia(
                        "TiendaNube",
                        action,
                        descripcion,
                        resultado: resultado,
                        operacionId: operationId,
                        duracionMs: stopwatch.ElapsedMilliseconds,
                        extra: new Dictionary<string, string>
                        {
                            ["Method"] = request.Method.Method,
                            ["RequestUri"] = requestUri,
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }
                else
                {
                    AppLog.Error(
                        "TiendaNube",
                        action,
                        descripcion,
                        ex,
                        resultado: resultado,
                        operacionId: operationId,
                        duracionMs: stopwatch.ElapsedMilliseconds,
                        extra: new Dictionary<string, string>
                        {
                            ["Method"] = request.Method.Method,
                            ["RequestUri"] = requestUri
                        });
                }
            }
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string relativePath)
        {
            // Because every relative path starts with a slash, it replaces any path on the base
            // URI, so only the base's scheme and authority matter.
            var request = new HttpRequestMessage(method, new Uri(GetBaseUri(), relativePath));

            var apiKey = CloudSecretsConfig.GetSignApiKey();
            if (!string.IsNullOrWhiteSpace(apiKey))
                request.Headers.Add("X-API-Key", apiKey);

            // The branch header is sent only when branch scoping applies, with the id formatted in
            // the invariant culture so its digits are never localized.
            if (SucursalContextHelper.ShouldScopeOperationalDataBySucursal())
            {
                request.Headers.TryAddWithoutValidation(
                    "X-Sucursal-Id",
                    SucursalContextHelper.GetScopedOperationalSucursalId()
                        .ToString(CultureInfo.InvariantCulture));
            }

            return request;
        }

        private static Uri GetBaseUri()
        {
            var endpoint = CloudSecretsConfig.GetSignEndpoint() ?? string.Empty;
            // A blank DB host also counts as local here, so a missing host selects this
            // development branch.
            if (IsLocalHost(CloudSecretsConfig.GetDbHost() ?? string.Empty))
            {
                // In a local setup the environment selector switches to the testing cloud URI;
                // without it a fixed local backend address is used.
                if (CloudApiEndpointHelper.IsCloudEnvironmentSelectorEnabled())
                    return CloudApiEndpointHelper.GetTestingCloudBaseUri();

                return new Uri("http://localhost:3001");
            }

            // The method group is passed so the forcing check runs lazily, only when the stored
            // host is local.
            return ResolveStoredEndpointBaseUri(endpoint, ShouldForceCloudEndpoint);
        }

        /// <summary>
        /// El backend de integración vive en la nube aunque el endpoint guardado en
        /// config local siga apuntando a localhost.
        /// Solo cuando no corresponde forzar la nube conservamos el endpoint tal cual.
        /// </summary>
        internal static Uri ResolveStoredEndpointBaseUri(string? settingEndpoint, Func<bool> shouldForceCloudEndpoint)
        {
            // Only the scheme and authority (host and any explicit port) are kept, so any path or
            // query in the stored setting is dropped.
            if (!string.IsNullOrWhiteSpace(settingEndpoint) && Uri.TryCreate(settingEndpoint, UriKind.Absolute, out var configured))
            {
                // Thanks to short-circuiting, shouldForceCloudEndpoint is called only when the
                // configured host is local.
                if (IsLocalHost(configured.Host) && shouldForceCloudEndpoint())
                    return new Uri(DefaultCloudApiBaseUrl);

                return new Uri(configured.Scheme + "://" + configured.Authority);
            }

            return new Uri(DefaultCloudApiBaseUrl);
        }

        /// <summary>
        /// Any failure while reading configuration yields false, which keeps the stored endpoint as
        /// it is.
        /// </summary>
        private static bool ShouldForceCloudEndpoint()
        {
            try
            {
                if (!DbConfigHelper.IsCloudMode)
                    return false;

                // In cloud mode without the selector, a local stored endpoint is always replaced
                // by the cloud default.
                if (!IsCloudEnvironmentSelectorEnabled())
                    return true;

                // With the selector on, the cloud is forced only when the effective MySQL host is
                // not local.
                return !IsLocalHost(DbConfigHelper.GetEffectiveMySqlConfig().Host);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsCloudEnvironmentSelectorEnabled()
        {
            // The user-level value is checked first, then machine, then process; the first
            // non-blank one decides, and an unrecognized value there yields false without checking
            // the rest.
            var user = Environment.GetEnvironmentVariable("PRIRATO_SHOW_CLOUD_ENV_SELECTOR", EnvironmentVariableTarget.User);
            if (!string.IsNullOrWhiteSpace(user))
                return ParseBool(user, false);

            var machine = Environment.GetEnvironmentVariable("PRIRATO_SHOW_CLOUD_ENV_SELECTOR", EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrWhiteSpace(machine))
                return ParseBool(machine, false);

            var process = Environment.GetEnvironmentVariable("PRIRATO_SHOW_CLOUD_ENV_SELECTOR");
            return !string.IsNullOrWhiteSpace(process) && ParseBool(process, false);
        }

        private static bool IsLocalHost(string host)
        {
            // Blank hosts count as local, which makes missing configuration take the local
            // branches.
            if (string.IsNullOrWhiteSpace(host))
                return true;

            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ParseBool(string? value, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            // Trimmed and lowercased before matching, so " YES " gives true and an unrecognized
            // word gives defaultValue.
            var v = value.Trim().ToLowerInvariant();
            if (v is "1" or "true" or "yes")
                return true;
            if (v is "0" or "false" or "no")
                return false;

            return defaultValue;
        }

        private static async Task<T?> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken ct)
        {
            // Throws HttpRequestException on a non-success status, so a null result here can only
            // come from a JSON null body.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct);
        }

        private sealed class ConnectStartResponse
        {
            public string? AuthorizeUrl { get; set; }
        }

        private sealed class UtcDateTimeConverter : JsonConverter<DateTime>
        {
            /// <summary>
            /// The F specifier makes the fraction optional, with up to six digits.
            /// </summary>
            private static readonly string[] MySqlFormats =
            {
                "yyyy-MM-dd HH:mm:ss",
                "yyyy-MM-dd HH:mm:ss.FFFFFF"
            };

            public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Standard ISO 8601 text is handled by the reader itself, before the MySQL formats
                // are tried.
                if (reader.TryGetDateTime(out var value))
                    return value;

                // A JSON null token gives a null string, which fails TryParseExact and ends in the
                // JsonException below.
                var raw = reader.GetString();
                // Text without a zone is taken as UTC, and the result has Kind Utc.
                if (DateTime.TryParseExact(raw, MySqlFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
                    return parsed;

                throw new JsonException("Fecha no reconocida: " + raw);
            }

            /// <summary>
            /// Written in the writer's ISO 8601 round-trip form, which Read accepts through
            /// TryGetDateTime.
            /// </summary>
            public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
                => writer.WriteStringValue(value);
        }
    }
}
