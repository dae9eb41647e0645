/*
 * Sends a user's acceptance of the terms and privacy documents to a backend endpoint and turns the
 * reply into a result object or a typed exception. SendAcceptanceAsync builds the target URI from
 * settings and the named HttpClient's base address. It logs masked identifiers, posts a snake_case
 * JSON body, then logs the status, the AWS request id and a redacted, truncated copy of the
 * response body. A success body is read leniently by ParseSuccessResponse, with defaults for
 * missing fields. An error body goes through ParseError and BuildErrorMessage into a
 * LegalAcceptanceException, while cancellations and transport errors are logged and rethrown
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

/// <summary>
/// Gestiona los contratos de aceptación legal con el backend.
/// </summary>
public class LegalAcceptanceService
{
    /// <summary>
    /// Resolved on each send under the name "LegalAcceptance", so the base address and other client
    /// settings come from that named registration.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Captured once in the constructor; BuildEndpoint reads AcceptEndpoint from it on every send.
    /// </summary>
    private readonly LegalDocumentsSettings _settings;

    public LegalAcceptanceService(IHttpClientFactory httpClientFactory, IOptions<LegalDocumentsSettings> settings)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings.Value;
    }

    /// <summary>
    /// Envía la aceptación explícita de Términos y Privacidad con el identificador del dispositivo.
    /// </summary>
    public async Task<LegalAcceptanceResult> SendAcceptanceAsync(LegalDocumentsBundle documents, LegalAcceptanceRequest request, CancellationToken cancellationToken)
    {
        HttpClient client = _httpClientFactory.CreateClient("LegalAcceptance");
        // The endpoint may be an absolute URL, in which case BuildRequestUri ignores the client's
        // base address; a relative one is resolved against it, and a missing base address throws
        // here, before anything is logged or sent.
        string endpoint = BuildEndpoint();
        Uri requestUri = BuildRequestUri(client.BaseAddress, endpoint);

        // License key, device id, label and request id are masked before tracing, while document
        // versions are written in clear.
        LogInfo($"[LegalAcceptance] Enviando aceptación a '{requestUri}'. " +
                $"LicenseKey={SafeLogRedactor.MaskLicenseKey(request.LicenseKey)} " +
                $"DeviceId={SafeLogRedactor.MaskIdentifier(request.DeviceId, 4)} " +
                $"DeviceLabel={SafeLogRedactor.MaskIdentifier(request.DeviceLabel, 4)} " +
                $"RequestId={SafeLogRedactor.MaskIdentifier(request.RequestId, 4)} " +
                $"TosVersion={documents.Tos.Version} " +
                $"PrivacyVersion={documents.Privacy.Version}");
        // Channel falls back to "Stable" when blank, the same rule the body applies below, so the
        // log entry and the payload agree.
        AppLog.Info("LegalAcceptance", "EnviarAceptacion",
            $"POST {requestUri}", "OK", operacionId: request.RequestId,
            extra: new Dictionary<string, string>
            {
                ["Endpoint"] = requestUri.ToString(),
                ["LicenseKey"] = SafeLogRedactor.MaskLicenseKey(request.LicenseKey),
                ["DeviceId"] = SafeLogRedactor.MaskIdentifier(request.DeviceId, 4),
                ["DeviceLabel"] = SafeLogRedactor.MaskIdentifier(request.DeviceLabel, 4),
                ["Channel"] = string.IsNullOrWhiteSpace(request.Channel) ? "Stable" : request.Channel,
                ["TosVersion"] = documents.Tos.Version,
                ["PrivacyVersion"] = documents.Privacy.Version
            });

        // With default serializer options these property names become the JSON keys verbatim, so
        // the snake_case spelling is the wire contract; the hashes travel with the versions so the
        // server can answer tos_hash_mismatch or privacy_hash_mismatch.
        var body = new
        {
            license_key = request.LicenseKey,
            device_id = request.DeviceId,
            device_label = request.DeviceLabel,
            channel = string.IsNullOrWhiteSpace(request.Channel) ? "Stable" : request.Channel,
            tos_version = documents.Tos.Version,
            privacy_version = documents.Privacy.Version,
            tos_hash = documents.Tos.Hash,
            privacy_hash = documents.Privacy.Hash,
            app_version = request.AppVersion,
            os_version = request.OsVersion,
            request_id = request.RequestId
        };

        using HttpRequestMessage message = new(HttpMethod.Post, requestUri)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };

        // Only cancellation and HttpRequestException are caught here; the LegalAcceptanceException
        // thrown inside this block matches neither and reaches the caller as is.
        try
        {
            using HttpResponseMessage response = await client.SendAsync(message, cancellationToken);
            // The body is read before the status is checked, so both the success and the failure
            // paths can log and parse it.
            string content = await response.Content.ReadAsStringAsync(cancellationToken);

            // Several x-amzn-RequestId values are joined with commas, and "-" is logged when the
            // header is absent.
            LogInfo($"[LegalAcceptance] Respuesta {(int)response.StatusCode} ({response.ReasonPhrase ?? "Sin motivo"}). " +
                    $"RequestId={SafeLogRedactor.MaskIdentifier(request.RequestId, 4)}, " +
                    $"AwsRequestId={(response.Headers.TryGetValues("x-amzn-RequestId", out var idHeaders) ? SafeLogRedactor.MaskIdentifier(string.Join(",", idHeaders), 4) : "-")}. " +
                    $"ServerDeviceId={SafeLogRedactor.MaskIdentifier(ExtractServerDeviceId(content), 4)}. " +
                    $"Body: {Truncate(RedactBody(content))}");

            // Logging estructurado de la respuesta
            string awsRequestId = response.Headers.TryGetValues("x-amzn-RequestId", out var awsIds)
                ? string.Join(",", awsIds)
                : "-";
            (string? errorCode, string? errorMessage, _) = ParseError(content);
            // This also runs on error bodies, where a mismatch reply may carry expected_device_id
            // instead of device_id.
            string? serverDeviceId = ExtractServerDeviceId(content);

            // One metadata dictionary feeds both the success and the warning entries, so the two
            // share the same keys.
            var meta = new Dictionary<string, string>
            {
                ["StatusCode"] = ((int)response.StatusCode).ToString(),
                ["ReasonPhrase"] = response.ReasonPhrase ?? "Sin motivo",
                ["AwsRequestId"] = SafeLogRedactor.MaskIdentifier(awsRequestId, 4),
                ["ErrorCode"] = errorCode ?? "-",
                ["ErrorMessage"] = errorMessage ?? "-",
                ["ClientDeviceId"] = request.DeviceId ?? "-",
                ["ServerDeviceId"] = response.IsSuccessStatusCode ? SafeLogRedactor.MaskIdentifier(serverDeviceId, 4) : (serverDeviceId ?? "-"),
                ["BodyRedactado"] = Truncate(RedactBody(content))
            };
            if (response.IsSuccessStatusCode)
                AppLog.Info("LegalAcceptance", "RespuestaAceptacion",
                    "Backend respondió correctamente la aceptación.", "OK",
                    operacionId: request.RequestId, extra: meta);
            else
                AppLog.Advertencia("LegalAcceptance", "RespuestaAceptacion",
                    "Backend rechazó la aceptación de Términos/Privacidad.", "FALLA",
                    operacionId: request.RequestId, extra: meta);

            // ParseError runs again here to get the body's aws_request_id, which the exception
            // carries instead of the header value logged above.
            if (!response.IsSuccessStatusCode)
            {
                (string? code, string? errMessage, string? awsId) = ParseError(content);

                // Example: a 503 whose body is {"error":{"code":"throttled"}} gives code
                // "throttled"; no named case matches, so the status check yields the retry
                // message.
                string userMessage = BuildErrorMessage((int)response.StatusCode, code, errMessage);
                throw new LegalAcceptanceException((int)response.StatusCode, userMessage)
                {
                    ErrorCode = code,
                    AwsRequestId = awsId
                };
            }

            // The caller's computed document version is passed as the fallback when the server
            // does not echo doc_version.
            return ParseSuccessResponse(content, documents.DocVersion, request.RequestId);
        }
        catch (TaskCanceledException ex)
        {
            // A TaskCanceledException covers both caller cancellation and an HttpClient timeout;
            // the bare throw keeps the original stack trace.
            LogError("[LegalAcceptance] La solicitud fue cancelada o excedió el timeout", ex);
            throw;
        }
        catch (HttpRequestException ex)
        {
            LogError("[LegalAcceptance] Error al enviar la aceptación", ex);
            throw;
        }
    }

    /// <summary>
    /// Only reached for 2xx replies, so Accepted is always true. Every field has a default: "{}"
    /// yields result "saved", the computed doc version, a null timestamp and a null AWS id. A body
    /// that is not JSON, such as an empty string, takes the catch and gets the same defaults.
    /// </summary>
    private static LegalAcceptanceResult ParseSuccessResponse(string content, string calculatedDocVersion, string clientRequestId)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(content);
            JsonElement root = doc.RootElement;

            string result = root.TryGetProperty("result", out JsonElement resProp) ? resProp.GetString() ?? "saved" : "saved";
            string docVersion = root.TryGetProperty("doc_version", out JsonElement verProp) ? verProp.GetString() ?? calculatedDocVersion : calculatedDocVersion;
            // Only a numeric accepted_at is kept; a timestamp sent as a string becomes null.
            long? acceptedAt = root.TryGetProperty("accepted_at", out JsonElement timeProp) && timeProp.ValueKind == JsonValueKind.Number ? timeProp.GetInt64() : null;
            string? awsRequestId = root.TryGetProperty("aws_request_id", out JsonElement awsProp) ? awsProp.GetString() : null;

            return new LegalAcceptanceResult(true, result, docVersion, acceptedAt, awsRequestId, clientRequestId);
        }
        catch (JsonException)
        {
            return new LegalAcceptanceResult(true, "saved", calculatedDocVersion, null, null, clientRequestId);
        }
    }

    /// <summary>
    /// Accepts three body shapes. {"error":"..."} has its string parsed again by ParseErrorString,
    /// {"error":{"code":..,"message":..}} is read directly, and {"message":"Missing Authentication
    /// Token"} maps to missing_auth_token. Any other shape or invalid JSON yields three nulls,
    /// which drops the AWS id as well.
    /// </summary>
    private static (string? Code, string? Message, string? AwsRequestId) ParseError(string content)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(content);
            var aws = doc.RootElement.TryGetProperty("aws_request_id", out JsonElement a) ? a.GetString() : null;

            if (doc.RootElement.TryGetProperty("error", out JsonElement errProp))
            {
                if (errProp.ValueKind == JsonValueKind.String)
                {
                    (string? strCode, string? message) = ParseErrorString(errProp.GetString());
                    // A string error without a code is labelled "unknown", so BuildErrorMessage
                    // takes its switch path rather than the null-code path.
                    return (strCode ?? "unknown", message, aws);
                }

                string? code = null;
                string? msg = null;
                if (errProp.TryGetProperty("message", out JsonElement m)) msg = m.GetString();
                if (errProp.TryGetProperty("code", out JsonElement c)) code = c.GetString();
                return (code, msg, aws);
            }

            // Fallback estilo API Gateway: {"message": "Missing Authentication Token"}
            if (doc.RootElement.TryGetProperty("message", out JsonElement topMsg))
            {
                string? msgText = topMsg.GetString();
                if (string.Equals(msgText, "Missing Authentication Token", StringComparison.OrdinalIgnoreCase))
                    return ("missing_auth_token", msgText, aws);
                return (null, msgText, aws);
            }
        }
        catch (JsonException)
        {
            // Ignoramos errores de parseo
        }

        return (null, null, null);
    }

    /// <summary>
    /// The error string may itself be serialized JSON. Example:
    /// "{\"code\":\"device_mismatch\",\"message\":\"Otra PC\"}" gives ("device_mismatch", "Otra
    /// PC"), while plain text like "Timeout" fails to parse and comes back as (null, "Timeout").
    /// </summary>
    private static (string? Code, string? Message) ParseErrorString(string? errorString)
    {
        if (string.IsNullOrWhiteSpace(errorString))
            return (null, null);

        try
        {
            using JsonDocument doc = JsonDocument.Parse(errorString);
            JsonElement root = doc.RootElement;

            string? code = root.TryGetProperty("code", out JsonElement codeProp) && codeProp.ValueKind == JsonValueKind.String
                ? codeProp.GetString()
                : null;
            string? message = root.TryGetProperty("message", out JsonElement msgProp) && msgProp.ValueKind == JsonValueKind.String
                ? msgProp.GetString()
                : null;

            return (code, message);
        }
        catch (JsonException)
        {
            // Si no es JSON válido, lo tomamos como mensaje plano.
            return (null, errorString);
        }
    }

    /// <summary>
    /// Named codes are checked before the status, so a 500 carrying unknown_license still reports a
    /// missing license. A null code returns the server message or a generic text whatever the
    /// status. Example: 400 with code "x" and no message returns "x"; 502 with "unknown" returns
    /// the retry text.
    /// </summary>
    private static string BuildErrorMessage(int statusCode, string? code, string? fallback)
    {
        if (code is null)
        {
            return fallback ?? "No se pudo registrar la aceptación.";
        }

        string message = code switch
        {
            "device_mismatch" => !string.IsNullOrWhiteSpace(fallback) ? fallback : "Esta licencia corresponde a otra PC (DeviceId no coincide).",
            "unknown_license" => "La licencia no existe.",
            "tos_hash_mismatch" or "privacy_hash_mismatch" => "Documentos no coinciden con los oficiales.",
            // API Gateway devolvió 403 sin pasar por la Lambda (suele ser ruta/stage
            // incorrectos); mostramos la acción concreta.
            "missing_auth_token" => "No pudimos registrar la aceptación. Revisá que el endpoint configurado coincida con el de AWS (ruta /prod/accept).",
            _ when statusCode >= 500 => "No pudimos registrar la aceptación en este momento. Intentá nuevamente.",
            _ => fallback ?? code
        };

        return message;
    }

    private string BuildEndpoint()
    {
        string endpoint = _settings.AcceptEndpoint?.Trim() ?? "accept";
        return Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? absolute)
            ? absolute.ToString()
            : endpoint.TrimStart('/');
    }

    /// <summary>
    /// The absolute check repeats here because BuildEndpoint returns absolute URLs as strings.
    /// </summary>
    private static Uri BuildRequestUri(Uri? baseAddress, string endpoint)
    {
        if (Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? absolute))
        {
            return absolute;
        }

        if (baseAddress is null)
        {
            throw new InvalidOperationException("No se configuró la URL base para LegalAcceptance.");
        }

        return new Uri(baseAddress, endpoint);
    }

    private static void LogInfo(string message)
    {
        Trace.TraceInformation(message);
    }

    /// <summary>
    /// Errors go to both AppLog and Trace; only the Trace text includes the full exception string.
    /// </summary>
    private static void LogError(string message, Exception ex)
    {
        string detailed = $"{message}. Detalle: {ex}";
        AppLog.Error("LegalAcceptance", "EnviarAceptacion", message, ex);
        Trace.TraceError(detailed);
    }

    /// <summary>
    /// Null or empty values and values within the limit come back unchanged. Example: a
    /// 2000-character body keeps its first 1500 characters plus the 14-character marker, 1514 in
    /// all.
    /// </summary>
    private static string Truncate(string? value, int maxLength = 1500)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value;
        }

        return value[..maxLength] + "...<truncated>";
    }

    /// <summary>
    /// Returns null for a blank body or invalid JSON. Otherwise it returns the first candidate key
    /// present, in array order; a non-string value comes back as raw JSON text, so 123 gives "123"
    /// and a JSON null gives "null".
    /// </summary>
    private static string? ExtractServerDeviceId(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            string[] candidateKeys = { "device_id", "DeviceId", "expected_device_id", "ExpectedDeviceId" };

            foreach (string key in candidateKeys)
            {
                if (root.TryGetProperty(key, out JsonElement value))
                {
                    if (value.ValueKind == JsonValueKind.String)
                    {
                        return value.GetString();
                    }

                    return value.GetRawText();
                }
            }
        }
        catch (JsonException)
        {
            // Ignoramos cuerpos que no son JSON válidos.
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the top-level object with every value written as a string after
    /// SafeLogRedactor.MaskJsonField has seen its key, so numbers and booleans turn into quoted
    /// strings in the log. A null body becomes an empty string, and a body that is not JSON is
    /// returned unchanged.
    /// </summary>
    private static string RedactBody(string? body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return body ?? string.Empty;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            using MemoryStream stream = new();
            // The writer is disposed in its own block so its buffered output is flushed into the
            // stream before ToArray reads it.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    string key = property.Name;
                    string? rawValue = ExtractStringValue(property.Value);
                    string masked = SafeLogRedactor.MaskJsonField(key, rawValue);
                    writer.WriteString(key, masked);
                }
                writer.WriteEndObject();
            }

            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (JsonException)
        {
            return body;
        }
    }

    /// <summary>
    /// Nested objects and arrays reach the masker as raw JSON text, and a JSON null reaches it as
    /// null rather than the word "null".
    /// </summary>
    private static string? ExtractStringValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => null,
            _ => value.GetRawText()
        };
    }
}

/// <summary>
/// Parámetros estándar para registrar la aceptación.
/// </summary>
public sealed class LegalAcceptanceRequest
{
    /// <summary>Versión de la aplicación.</summary>
    public string? AppVersion { get; init; }

    /// <summary>Versión del sistema operativo.</summary>
    public string? OsVersion { get; init; }

    /// <summary>Clave de licencia activa.</summary>
    public string LicenseKey { get; init; } = string.Empty;

    /// <summary>Identificador de dispositivo.</summary>
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>Alias legible del equipo.</summary>
    public string DeviceLabel { get; init; } = string.Empty;

    /// <summary>Canal de distribución.</summary>
    public string Channel { get; init; } = "Stable";

    /// <summary>Identificador único de la operación (para trazabilidad).</summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString();
}

/// <summary>
/// Resultado tolerante de la llamada de aceptación.
/// </summary>
public sealed class LegalAcceptanceResult
{
    /// <summary>
    /// Stores the values without checking them; ParseSuccessResponse supplies the defaults.
    /// </summary>
    public LegalAcceptanceResult(bool accepted, string result, string docVersion, long? acceptedAt, string? awsRequestId, string clientRequestId)
    {
        Accepted = accepted;
        Result = result;
        DocVersion = docVersion;
        AcceptedAt = acceptedAt;
        AwsRequestId = awsRequestId;
        ClientRequestId = clientRequestId;
    }

    /// <summary>Indica que el backend confirmó el registro.</summary>
    public bool Accepted { get; }

    /// <summary>Resultado reportado por el backend.</summary>
    public string Result { get; }

    /// <summary>Versión documental registrada.</summary>
    public string DocVersion { get; }

    /// <summary>Marca temporal de la aceptación.</summary>
    public long? AcceptedAt { get; }

    /// <summary>Identificador AWS de la respuesta.</summary>
    public string? AwsRequestId { get; }

    /// <summary>Identificador generado por la aplicación.</summary>
    public string ClientRequestId { get; }
}

/// <summary>
/// Excepción específica para manejar errores del endpoint de aceptación.
/// </summary>
public sealed class LegalAcceptanceException : Exception
{
    /// <summary>
    /// Código HTTP devuelto por el backend.
    /// </summary>
    public int StatusCode { get; }

    /// <summary>
    /// Código de error devuelto por el backend cuando está disponible.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Identificador AWS de la respuesta para soporte.
    /// </summary>
    public string? AwsRequestId { get; init; }

    /// <summary>
    /// StatusCode can only be set through this constructor, while ErrorCode and AwsRequestId are
    /// filled by object initializers where the exception is thrown.
    /// </summary>
    public LegalAcceptanceException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
