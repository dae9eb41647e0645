using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;

namespace sistemaStock.Services
{
    /// <param name="Status">Qué pasó.</param>
    /// <param name="Title">Un título corto, pensado para leerse en un cartel.</param>
    /// <param name="Message">El dueño del comercio no es técnico: nada de nombres de códigos ni de HTTP.</param>
    /// <param name="Config">Los parámetros de conexión, solo cuando <see cref="Status"/> es <see cref="CloudAccountStatus.Ok"/>.</param>
    public sealed record CloudAccountResult(
        CloudAccountStatus Status,
        string Title,
        string Message,
        Ventanas.CloudParamsDto? Config)
    {
        /// <summary>
        /// Both halves are required: an Ok status with no Config is not treated as usable, so
        /// callers can rely on Config being non-null whenever this is true.
        /// </summary>
        public bool IsOk => Status == CloudAccountStatus.Ok && Config != null;
    }

    /// <summary>
    /// La lógica pura de la asistente de alta de la Nube: qué se le pregunta al servidor, qué cara se le
    /// pone a la respuesta y qué camino se le recomienda a la persona. No toca archivos ni ventanas.
    /// </summary>
    public static class CloudSetupService
    {
        /// <summary>
        /// Encabezado que se manda junto con el pedido de configuración para pedir el perfil regional.
        /// </summary>
        public const string RegionalProfileHeader = "X-PRIRATO-REGIONAL-PROFILE";

        /// <summary>
        /// Le pregunta al servidor qué parámetros de conexión le corresponden a la clave y traduce la
        /// respuesta a un resultado que se puede mostrar en un cartel.
        /// </summary>
        public static async Task<CloudAccountResult> FetchTenantConfigAsync(
            Uri requestUri,
            string apiKey,
            TimeSpan timeout,
            HttpMessageHandler? handler = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // With a caller-supplied handler, disposeHandler is false, so disposing this
                // client leaves the handler usable for the next call.
                using var client = handler == null ? new HttpClient() : new HttpClient(handler, false);
                client.Timeout = timeout;
                client.DefaultRequestHeaders.Add("x-api-key", apiKey);
                client.DefaultRequestHeaders.Add(RegionalProfileHeader, "1");

                // The body is read for every status code because the 403 branches below inspect
                // it; success is only checked afterwards.
                using var response = await client.GetAsync(requestUri, cancellationToken);
                var body = await response.Content.ReadAsStringAsync(cancellationToken);

                // La cuenta existe, pero está suspendida. Va ANTES de los demás carteles del 403 para que
                // la persona no sospeche de la clave.
                if (response.StatusCode == HttpStatusCode.Forbidden &&
                    TryReadSuspension(body, out var suspensionMessage))
                {
                    return new CloudAccountResult(CloudAccountStatus.Suspended,
                        "Cuenta Nube suspendida",
                        suspensionMessage ?? "Esta cuenta Nube está suspendida. Podés usar PRIRATO en modo local " +
                            "hasta que se reactive.",
                        null);
                }

                // Si el 403 trae un motivo escrito en JSON, se le muestra a la persona.
                if (response.StatusCode == HttpStatusCode.Forbidden &&
                    TryReadServerReason(body, out var serverReason))
                {
                    // Any server reason that mentions "alias" in any casing gets the fixed alias
                    // text instead of the server's wording.
                    if (serverReason!.Contains("alias", StringComparison.OrdinalIgnoreCase))
                    {
                        return new CloudAccountResult(CloudAccountStatus.WrongKey,
                            "El alias no coincide",
                            "El alias no coincide con la clave de activación. Revisá que los dos estén escritos " +
                            "igual que en el mensaje que te enviamos.",
                            null);
                    }
                    return new CloudAccountResult(CloudAccountStatus.WrongKey,
                        "No se pudo validar la cuenta", serverReason, null);
                }

                // Reached only by non-403 failures and by 403s whose body gave neither a
                // suspension nor a readable reason.
                if (!response.IsSuccessStatusCode)
                {
                    var (title, message) = CloudConnectionMessages.DescribeStatus(response.StatusCode);
                    // Statuses other than 404, 401 and 403 (for example 500 or 429) all map to
                    // Unavailable.
                    var status = response.StatusCode switch
                    {
                        HttpStatusCode.NotFound => CloudAccountStatus.NotFound,
                        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => CloudAccountStatus.WrongKey,
                        _ => CloudAccountStatus.Unavailable,
                    };
                    return new CloudAccountResult(status, title, message, null);
                }

                // Property names match without regard to case, so "Host" and "host" in the reply
                // fill the same field.
                var config = JsonSerializer.Deserialize<Ventanas.CloudParamsDto>(body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A body of the JSON literal null deserializes to null and is reported the same
                // way as malformed JSON.
                return config == null
                    ? InvalidResponse()
                    : new CloudAccountResult(CloudAccountStatus.Ok, string.Empty, string.Empty, config);
            }
            catch (JsonException)
            {
                return InvalidResponse();
            }
            catch (Exception ex) when (CloudConnectionMessages.IsNetworkFailure(ex))
            {
                // Only failures the helper classes as network problems become NoConnection; any
                // other exception propagates to the caller.
                var (title, message) = CloudConnectionMessages.DescribeFailure(ex);
                return new CloudAccountResult(CloudAccountStatus.NoConnection, title, message, null);
            }
        }

        /// <summary>
        /// Qué camino recomienda la asistente, dados los datos de los dos lados. Si falta cualquiera de
        /// los conteos (<c>null</c>), no se puede verificar: no se lo trata como cero.
        /// </summary>
        public static CloudSetupPath Recommend(Helpers.CloudMigrationSide cloud, Helpers.CloudMigrationSide local)
        {
            // Any unknown count stops the decision before the rules below, so a null never behaves
            // like an empty side.
            if (cloud.Users == null || cloud.BusinessRows == null || local.Users == null || local.BusinessRows == null)
                return CloudSetupPath.CannotVerify;

            var cloudVacia = cloud.Users == 0 && cloud.BusinessRows == 0;
            // Local data is judged only by business rows; local users alone do not count as data
            // to upload.
            var localConDatos = local.BusinessRows > 0;

            // La Nube tiene datos cargados pero ningún usuario.
            if (cloud.Users == 0 && !cloudVacia)
                return CloudSetupPath.CloudWithoutUsers;

            // An empty cloud with no local users is reported before checking local rows, so even a
            // local install with rows but no users gets LocalWithoutUsers.
            if (cloudVacia)
            {
                if (local.Users == 0) return CloudSetupPath.LocalWithoutUsers;
                return localConDatos ? CloudSetupPath.FirstPcUpload : CloudSetupPath.StartEmpty;
            }
            // Example: cloud with 3 users and 40 rows, local with 1 user and 0 rows gives JoinPc;
            // with 10 local rows it gives JoinPcWithLocalData.
            return localConDatos ? CloudSetupPath.JoinPcWithLocalData : CloudSetupPath.JoinPc;
        }

        /// <summary>
        /// ¿El camino termina subiendo los datos de la instalación local a la Nube?
        /// </summary>
        public static bool UploadsData(CloudSetupPath path) =>
            path is CloudSetupPath.FirstPcUpload;

        /// <summary>
        /// ¿El camino entra a una Nube que ya tiene datos cargados?
        /// </summary>
        public static bool JoinsExistingData(CloudSetupPath path) =>
            path is CloudSetupPath.JoinPc or CloudSetupPath.JoinPcWithLocalData or CloudSetupPath.CloudWithoutUsers;

        /// <summary>
        /// Advertencias de tope del plan. Un tope null o 0 significa plan sin tope: el aviso solo aparece
        /// cuando el conteo real supera un tope positivo.
        /// </summary>
        public static IReadOnlyList<string> PlanLimitIssues(int products, int images,
            int? maxProducts, int? maxImages)
        {
            var issues = new List<string>();
            // "is > 0" rejects both null and zero, so only a positive limit can raise a warning;
            // reaching the limit exactly is not an issue. Example: 1200 products against 1000
            // gives "Productos: 1,200 de 1,000 permitidos" with N0 separators per current culture.
            if (maxProducts is > 0 && products > maxProducts.Value)
                issues.Add($"Productos: {products:N0} de {maxProducts.Value:N0} permitidos");
            if (maxImages is > 0 && images > maxImages.Value)
                issues.Add($"Imágenes: {images:N0} de {maxImages.Value:N0} permitidas");
            return issues;
        }

        private static CloudAccountResult InvalidResponse() =>
            new(CloudAccountStatus.InvalidResponse, "Respuesta inválida",
                "PRIRATO Nube respondió algo que no se pudo leer. Intentá de nuevo en unos minutos.", null);

        /// <summary>
        /// Lee el aviso de suspensión ({"error":"TENANT_SUSPENDED","message":"..."}) del cuerpo de una
        /// respuesta negativa. El mensaje puede faltar.
        /// </summary>
        private static bool TryReadSuspension(string body, out string? message)
        {
            message = null;
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                // A non-object body, a missing "error", or an "error" that is not a string all
                // mean this is not a suspension.
                if (root.ValueKind != JsonValueKind.Object ||
                    !TryGetString(root, "error", out var code) ||
                    !string.Equals(code, "TENANT_SUSPENDED", StringComparison.OrdinalIgnoreCase))
                    return false;
                // The return value is ignored: a suspension without a string "message" still
                // counts, with message left null.
                TryGetString(root, "message", out message);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Saca el motivo del 403 del cuerpo de la respuesta si venía con uno escrito ({"message":"..."},
        /// o un "error" que sea una frase). Sin eso no hay nada que mostrar y cae al cartel genérico.
        /// </summary>
        private static bool TryReadServerReason(string body, out string? reason)
        {
            reason = null;
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return false;
                // "message" wins over "error"; an "error" is used only when it contains a space,
                // so single-token codes are not shown as text.
                if (TryGetString(root, "message", out var message) && !string.IsNullOrWhiteSpace(message))
                    reason = message.Trim();
                else if (TryGetString(root, "error", out var error) && !string.IsNullOrWhiteSpace(error) &&
                    error.Trim().Contains(' '))
                    reason = error.Trim();
                return reason != null;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static bool TryGetString(JsonElement root, string name, out string? value)
        {
            foreach (var property in root.EnumerateObject())
            {
                // Names compare without case, and the first property whose value is a string wins;
                // same-named non-string properties are skipped.
                if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                if (property.Value.ValueKind != JsonValueKind.String) continue;
                value = property.Value.GetString();
                return true;
            }
            value = null;
            return false;
        }
    }
}
