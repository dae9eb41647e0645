using System.Net;
using System.Text.Json;
using sistemaStock.Helpers;
using sistemaStock.Properties;

namespace sistemaStock.Services
{
    /// <summary>
    /// Cliente de la API de la Nube para la sesión de esta PC. La dirección sale del endpoint de
    /// firma guardado en los ajustes.
    /// </summary>
    public sealed class CloudConnectionService : ICloudConnectionService
    {
        private const string SuspendedErrorCode = "TENANT_SUSPENDED";
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly CancellationTokenSource _heartbeatCts = new();

        public CloudConnectionService(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public event EventHandler<CloudSuspensionDetectedEventArgs>? TenantSuspended;

        /// <summary>La PC tiene una sesión de la Nube abierta y el latido no se detuvo.</summary>
        public bool IsRegistered =>
            !_heartbeatCts.IsCancellationRequested && !string.IsNullOrWhiteSpace(Settings.Default.CloudSessionId);

        /// <summary>
        /// Corta las consultas en curso y no deja salir otras: al cerrar nada debe volver a
        /// registrar la sesión.
        /// </summary>
        public void StopHeartbeat()
        {
            if (!_heartbeatCts.IsCancellationRequested)
                _heartbeatCts.Cancel();
        }

        /// <summary>
        /// Consulta la cuenta en la Nube. Null cuando no hay cuenta configurada, el latido está
        /// detenido o no hubo respuesta; una respuesta negativa trae su código y mensaje.
        /// </summary>
        public async Task<ConnectionStatusResult?> GetStatusAsync()
        {
            var alias = Settings.Default.CloudAlias;
            if (_heartbeatCts.IsCancellationRequested || string.IsNullOrWhiteSpace(alias))
                return null;

            try
            {
                using var client = CreateClient(CloudSecretsConfig.GetSignEndpoint());
                using var response = await client.GetAsync(
                    "/api/v1/tenants/" + Uri.EscapeDataString(alias.Trim()) + "/config",
                    _heartbeatCts.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return new ConnectionStatusResult { Success = true, StatusCode = (int)response.StatusCode };

                var body = await response.Content.ReadAsStringAsync(_heartbeatCts.Token).ConfigureAwait(false);
                var (error, message) = ReadError(body);
                var result = new ConnectionStatusResult
                {
                    Success = false,
                    StatusCode = (int)response.StatusCode,
                    Error = error,
                    Message = message
                };
                if (response.StatusCode == HttpStatusCode.Forbidden
                    && string.Equals(error, SuspendedErrorCode, StringComparison.OrdinalIgnoreCase))
                {
                    TenantSuspended?.Invoke(this, new CloudSuspensionDetectedEventArgs(message));
                }
                return result;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (HttpRequestException ex)
            {
                AppLog.Advertencia("CloudConnection", "ConsultarEstado",
                    $"No se pudo consultar el estado de la cuenta en la Nube ({ex.GetType().Name}).", "SIN_RESPUESTA");
                return null;
            }
        }

        /// <summary>
        /// Da de baja la sesión de esta PC en la Nube. True solo si la Nube la aceptó o ya no la
        /// tenía.
        /// </summary>
        public async Task<bool> UnregisterAsync(string sessionId, string signEndpoint)
        {
            var alias = Settings.Default.CloudAlias;
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(alias))
                return false;

            using var client = CreateClient(signEndpoint);
            using var response = await client.DeleteAsync(
                "/api/v1/tenants/" + Uri.EscapeDataString(alias.Trim()) + "/sessions/" + Uri.EscapeDataString(sessionId))
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
        }

        private HttpClient CreateClient(string? signEndpoint)
        {
            var client = _httpClientFactory.CreateClient(nameof(CloudConnectionService));
            client.BaseAddress = CloudApiEndpointHelper.GetBaseUriFromSignEndpoint(
                signEndpoint ?? string.Empty, CloudApiEndpointHelper.GetCloudApiBaseUriForBuildChannel());
            client.Timeout = CloudApiEndpointHelper.GetCloudHttpTimeout(DefaultTimeout);
            var apiKey = CloudSecretsConfig.GetSignApiKey();
            if (!string.IsNullOrWhiteSpace(apiKey))
                client.DefaultRequestHeaders.Add("x-api-key", apiKey);
            return client;
        }

        private static (string? Error, string? Message) ReadError(string body)
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return (null, null);
                string? Read(string name) =>
                    root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString()
                        : null;
                return (Read("error"), Read("message"));
            }
            catch (JsonException)
            {
                return (null, null);
            }
        }
    }
}
