using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System;
using Environment = System.Environment;

namespace sistemaStock.Helpers
{
    internal readonly record struct SupportInstallInfo(string InstallId, string AppVersion)
    {
        // Cache en proceso: la huella de la máquina no cambia durante la sesión y
        // DeviceFingerprint deriva de props de red/disco. Sin esto, cada envío de soporte
        // rehacía ese armado.
        private static string? cachedInstallId;
        private static string? cachedAppVersion;

        internal static async Task<SupportInstallInfo> ResolveAsync()
        {
            // A non-null id means both fields were already published; concurrent first calls may
            // both compute, and the last write wins with equivalent values.
            string? id = Volatile.Read(ref cachedInstallId);
            if (id is not null)
                return new SupportInstallInfo(id, Volatile.Read(ref cachedAppVersion));

            // The fingerprint and version lookups may block on disk or network, so they run off
            // the caller's thread; ConfigureAwait(false) keeps the continuation off the UI
            // context.
            var info = await Task.Run(() => From(DeviceFingerprint.GetDeviceId, AssemblyVersion))
                .ConfigureAwait(false);

            // A failed fingerprint is not cached, so the next report retries it; a null version is
            // cached alongside a valid id.
            if (info.InstallId is not null)
            {
                // The version is written before the id because readers test only the id, so a
                // reader that sees the id also sees the version.
                Volatile.Write(ref cachedAppVersion, info.AppVersion);
                Volatile.Write(ref cachedInstallId, info.InstallId);
            }
            return info;
        }

        internal static SupportInstallInfo From(Func<string?> deviceId, Func<string?> appVersion)
        {
            string? installId = null;
            string? version = null;
            // Each lookup is isolated: a throwing fingerprint still lets the version through, and
            // the report goes out with whatever was obtained.
            try { installId = deviceId(); } catch { }
            try { version = appVersion(); } catch { }
            return new SupportInstallInfo(installId, version);
        }

        private static string? AssemblyVersion()
            => typeof(ApiEmailSender).Assembly.GetName().Version?.ToString();
    }

    internal static class ApiEmailSender
    {
        /// <summary>
        /// Máximo de caracteres de "Asunto" que acepta la ruta de soporte (caso 05).
        /// </summary>
        internal const int SupportMaxSubjectLength = 200;

        /// <summary>
        /// Máximo de caracteres del cuerpo de un reporte de soporte (incluye la
        /// bandeja de log completa). La nota de recorte cabe dentro de este
        /// mismo tope: jamás se manda más de lo declarado.
        /// </summary>
        internal const int SupportMaxTextLength = 20000;

        /// <summary>
        /// Máximo del identificador de instalación que se acepta en el reporte de
        /// soporte (caso 06). Una instalación que mande más se recorta, pero nunca
        /// se rechaza el reporte.
        /// </summary>
        internal const int SupportMaxInstallIdLength = 64;

        /// <summary>
        /// Máximo de la versión de la app (p. ej. "1.6.4") aceptado en el reporte.
        /// </summary>
        internal const int SupportMaxAppVersionLength = 20;

        /// <summary>
        /// Máximo del nombre del adjunto que viaja dentro del ZIP de soporte.
        /// </summary>
        internal const int SupportMaxFileNameLength = 100;

        /// <summary>
        /// Tamaño máximo en bytes (700 KB) del adjunto que viaja como base64 dentro del
        /// POST JSON de soporte. Un adjunto mayor no se envía por esta ruta y se deja
        /// que el llamador use otro canal.
        /// </summary>
        internal const int SupportMaxAttachmentBytes = 716800;

        /// <summary>
        /// Sufijo con el que se marca un cuerpo cortado. Se publica antes de recortar
        /// (<see cref="SanitizeSupportText"/>), de modo que su longitud se descuenta del
        /// tope: lo que sale del servidor nunca supera <see cref="SupportMaxTextLength"/>.
        /// </summary>
        private const string SupportTruncationNote = "\n" + "[... recortado: el texto original superaba el límite de 20000 caracteres ...]";

        /// <summary>
        /// One shared client for every send avoids exhausting sockets; the 45-second timeout also
        /// covers large base64 bodies.
        /// </summary>
        private static readonly HttpClient HttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(45)
        };

        public static async Task<bool> SendAsync(
            string remitente,
            string remitenteDisplay,
            string destinatario,
            string asunto,
            string htmlBody,
            System.Collections.Generic.IEnumerable<(string FilePath, string Cid)>? imagenesInline,
            string? adjuntoPath,
            IProgress<string>? progress = null,
            string attachmentContentType = "application/pdf",
            CancellationToken cancellationToken = default)
        {
            Uri? requestUri = null;
            try
            {
                progress?.Report("Preparando correo...");

                var payload = new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["remitente"] = remitente,
                    ["remitenteDisplay"] = remitenteDisplay,
                    ["destinatario"] = destinatario,
                    ["asunto"] = asunto,
                    ["htmlBody"] = htmlBody
                };

                var attachments = new System.Collections.Generic.List<object?>();
                // A missing or unreadable path silently drops the attachment instead of failing
                // the send; "attachments" is always sent, possibly empty.
                if (!string.IsNullOrWhiteSpace(adjuntoPath) && File.Exists(adjuntoPath))
                {
                    progress?.Report("Procesando adjunto...");
                    var adjuntoBytes = await File.ReadAllBytesAsync(adjuntoPath, cancellationToken);
                    attachments.Add(new
                    {
                        filename = Path.GetFileName(adjuntoPath),
                        contentBase64 = Convert.ToBase64String(adjuntoBytes),
                        contentType = attachmentContentType
                    });
                }
                payload.Add("attachments", attachments);

                var inlineImages = new System.Collections.Generic.List<object?>();
                if (imagenesInline != null)
                {
                    progress?.Report("Procesando imágenes...");
                    foreach (var (filePath, cid) in imagenesInline)
                    {
                        // Images whose files are missing are skipped one by one, so the HTML may
                        // reference a cid with no image.
                        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                            continue;
                        var imgBytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
                        inlineImages.Add(new { cid, contentBase64 = Convert.ToBase64String(imgBytes), contentType = ResolveImageContentType(filePath) });
                    }
                }
                payload.Add("inlineImages", inlineImages);

                var baseUri = ResolveApiBaseUri();
                requestUri = new Uri(baseUri, "/api/v1/email/send");
                var json = JsonSerializer.Serialize(payload);
                using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                var configuredApiKey = Environment.GetEnvironmentVariable("PRIRATO_EMAIL_API_KEY");
                string? apiKey = ResolveApiKey(configuredApiKey);

                // The check runs after the request is built so the log can record the endpoint;
                // the key value itself is never logged, only its length and source.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    AppLog.Advertencia("EmailApi", "MissingApiKey",
                        "No se envió el correo porque no hay una clave de activación Cloud válida configurada.",
                        null, null, null, null, null,
                        new Dictionary<string,string>
                        {
                            ["Endpoint"] = requestUri.ToString(),
                            ["KeyPresent"] = (!string.IsNullOrWhiteSpace(apiKey)).ToString(),
                            ["KeyLength"] = apiKey?.Length.ToString() ?? "0",
                            ["KeySource"] = !string.IsNullOrWhiteSpace(configuredApiKey)
                                ? "Environment"
                                : CloudSecretsConfig.GetSignApiKeySourceLabel()
                        });
                    progress?.Report("Falta configurar la clave Cloud.");
                    return false;
                }
                request.Headers.Add("x-api-key", apiKey);

                progress?.Report("Enviando al servidor...");
                using var response = await HttpClient.SendAsync(request, cancellationToken);
                var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
                // A 2xx alone is not enough: the body must also confirm acceptance, otherwise the
                // send counts as failed.
                if (response.IsSuccessStatusCode && EmailDeliveryResponse.IsAccepted(responseBody))
                {
                    // 202 no prueba que el buzón recibió el mensaje. Quien llama
                    // decide si además ofrece reenviarlo por Outlook (caso 44).
                    AppLog.Info("EmailApi", "SendAccepted",
                        "El servidor aceptó el correo; no confirma llegada al buzón.",
                        "ACEPTADO");
                    progress?.Report("Aceptado por el servidor.");
                    return true;
                }
                else
                {
                    AppLog.Advertencia("EmailApi", "SendFailed",
                        $"El servidor de email no confirmó el envío. HTTP {(int)response.StatusCode}. " +
                        $"Detalle: {DescribirRespuesta(responseBody)}",
                        "NO_CONFIRMADO");
                    progress?.Report("Error al enviar.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("EmailApi", "SendException",
                    $"Error inesperado al enviar correo vía API ({requestUri?.ToString() ?? "n/a"}).", ex);
                progress?.Report("Falla de red o servidor.");
                return false;
            }
        }

        /// <summary>
        /// Flattens line breaks so the detail stays on one log line, and caps it at 300 characters
        /// plus "...".
        /// </summary>
        private static string DescribirRespuesta(string cuerpo)
        {
            if (string.IsNullOrWhiteSpace(cuerpo))
                return "sin detalle";
            
            string limpio = cuerpo.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // For example, a 500-character body is logged as its first 300 characters followed by
            // "...".
            return limpio.Length > 300 ? limpio[..300] + "..." : limpio;
        }

        public static async Task<bool> SendRecoveryAsync(string destinatario, string otp, IProgress<string>? progress = null)
        {
            Uri? requestUri = null;
            try
            {
                progress?.Report("Enviando código al servidor...");
                var payload = new { to = destinatario, otp };
                var json = JsonSerializer.Serialize(payload);
                var baseUri = ResolveApiBaseUri();
                requestUri = new Uri(baseUri, "/api/v1/email/recovery");
                
                using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                
                // This route sends no API key and takes no cancellation token, so it runs until
                // the shared 45-second timeout.
                using var response = await HttpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    progress?.Report("Correo enviado.");
                    return true;
                }
                else
                {
                    var body = await response.Content.ReadAsStringAsync();
                    AppLog.Advertencia("EmailApi", "RecoverySendFailed",
                        $"El servidor API de recuperación ({requestUri}) respondió con código {response.StatusCode}: {body}");
                    progress?.Report("Error al enviar.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("EmailApi", "RecoverySendException",
                    $"Error inesperado al enviar recuperación vía API ({requestUri?.ToString() ?? "n/a"}).", ex);
                progress?.Report("Falla de red o servidor.");
                return false;
            }
        }

        /// <summary>
        /// Canal de soporte de la caja cerrada (caso 05): envía el reporte a la ruta
        /// de soporte del servidor de email. No usa Outlook ni requiere cuenta.
        /// Devuelve <c>true</c> si el servidor aceptó el envío.
        /// </summary>
        internal static async Task<bool> TrySendSupportAsync(
            SupportMessage message,
            CancellationToken cancellationToken,
            HttpClient? client = null,
            Uri? baseUri = null)
            => await SendSupportAsync(message, cancellationToken, client, baseUri).ConfigureAwait(false)
               == SupportSendOutcome.Sent;

        /// <summary>
        /// Versión con el <see cref="SupportSendOutcome"/> completo (caso 44):
        /// <list type="bullet">
        ///   <item><see cref="SupportSendOutcome.Sent"/>: el servidor aceptó el reporte.</item>
        ///   <item><see cref="SupportSendOutcome.Unavailable"/>: la ruta respondió con un
        ///         código 4xx o el adjunto supera el tope; se usa otro canal.</item>
        ///   <item><see cref="SupportSendOutcome.Failed"/>: el endpoint no confirmó el
        ///         envío, falló o no respondió.</item>
        /// </list>
        /// </summary>
        internal static async Task<SupportSendOutcome> SendSupportAsync(
            SupportMessage message,
            CancellationToken cancellationToken,
            HttpClient? client = null,
            Uri? baseUri = null)
        {
            try
            {
                // Demasiado grande para este POST (ver SupportMaxAttachmentBytes). Se informa
                // y se deja que el llamador use otro canal (Outlook + adjunto manual).
                if (message.Attachment is not null && message.Attachment.Length > SupportMaxAttachmentBytes)
                {
                    AppLog.Info("EmailApi", "SupportAttachmentTooLarge",
                        "El adjunto supera el límite de la ruta de soporte; se usa otro canal.",
                        "OMITIDO");
                    return SupportSendOutcome.Unavailable;
                }

                var resolvedBase = baseUri ?? ResolveApiBaseUri();
                var requestUri = new Uri(resolvedBase, "/api/v1/email/support");

                var json = BuildSupportJson(message);
                using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                // La clave de activación Cloud NO se manda en esta ruta.

                var http = client ?? HttpClient;
                using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    // A 2xx without an acceptance body counts as Failed, not Unavailable, because
                    // the route exists but did not confirm the send.
                    if (EmailDeliveryResponse.IsAccepted(responseBody))
                    {
                        AppLog.Info("EmailApi", "SupportAccepted",
                            "La ruta de soporte aceptó el reporte; no confirma llegada al buzón.",
                            "ACEPTADO");
                        return SupportSendOutcome.Sent;
                    }
                    AppLog.Advertencia("EmailApi", "SupportNotConfirmed",
                        $"La ruta de soporte respondió HTTP {(int)response.StatusCode} sin confirmar el envío. Detalle: {DescribirRespuesta(responseBody)}",
                        "NO_CONFIRMADO");
                    return SupportSendOutcome.Failed;
                }

                // A 4xx means the route is unusable for this client, so the caller moves to
                // another channel; a 5xx counts as a failure.
                if ((int)response.StatusCode is >= 400 and < 500)
                {
                    AppLog.Info("EmailApi", "SupportUnavailable",
                        $"La ruta de soporte no está disponible (HTTP {(int)response.StatusCode}); se usa otro canal.",
                        "FALLBACK");
                    return SupportSendOutcome.Unavailable;
                }

                AppLog.Advertencia("EmailApi", "SupportFailed",
                    $"La ruta de soporte falló. HTTP {(int)response.StatusCode}. Detalle: {DescribirRespuesta(responseBody)}",
                    "FALLBACK");
                return SupportSendOutcome.Failed;
            }
            catch (Exception ex)
            {
                // Cancellation lands here too and is reported as Failed, not rethrown.
                AppLog.Advertencia("EmailApi", "SupportException",
                    $"La ruta de soporte no respondió ({ex.GetType().Name}); se usa otro canal.",
                    "FALLBACK");
                return SupportSendOutcome.Failed;
            }
        }

        /// <summary>
        /// Serializa el reporte de soporte en el contrato del endpoint
        /// <c>/api/v1/email/support</c>: <c>kind</c>, <c>subject</c>,
        /// <c>text</c> y los opcionales <c>replyTo</c>, <c>installId</c>, <c>appVersion</c>
        /// y <c>attachment</c> ({ <c>filename</c>, <c>contentBase64</c> }). Nunca se
        /// serializa la clave de activación Cloud.
        /// </summary>
        private static string BuildSupportJson(SupportMessage message)
        {
            var payload = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["kind"] = message.Kind,
                ["subject"] = SanitizeSupportSubject(message.Subject, message.Kind),
                ["text"] = SanitizeSupportText(message.Text)
            };

            // An invalid reply address is left out rather than rejecting the whole report.
            var replyTo = SanitizeReplyTo(message.ReplyTo);
            if (replyTo is not null)
                payload["replyTo"] = replyTo;

            // Identificador de instalación (caso 06): la huella estable de la máquina. Sin
            // este dato el reporte viaja igual, así que un fallo de armado nunca debe
            // bloquear el envío.
            var installId = FilterChars(message.InstallId, SupportMaxInstallIdLength,
                c => IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
            if (installId is not null)
                payload["installId"] = installId;

            var appVersion = FilterChars(message.AppVersion, SupportMaxAppVersionLength,
                c => IsAsciiLetterOrDigit(c) || c is '-' or '.');
            if (appVersion is not null)
                payload["appVersion"] = appVersion;

            if (message.Attachment is not null)
            {
                payload["attachment"] = new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["filename"] = SanitizeAttachmentFileName(message.AttachmentFileName),
                    ["contentBase64"] = Convert.ToBase64String(message.Attachment)
                };
            }

            return JsonSerializer.Serialize(payload);
        }

        /// <summary>
        /// Letra o dígito ASCII (A-Z, a-z, 0-9).
        /// </summary>
        private static bool IsAsciiLetterOrDigit(char c)
            => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';

        /// <summary>
        /// Reduce el asunto a texto imprimible de una sola línea (sin CR/LF, que el encabezado
        /// del correo de salida no admite) y le impone el límite antes del POST. Un asunto
        /// vacío se reemplaza por uno por defecto del kind de que se trate.
        /// </summary>
        private static string SanitizeSupportSubject(string? subject, string kind)
        {
            var limpio = new StringBuilder();
            // Control characters, CR/LF included, become spaces; trimming happens before the cut
            // and again after it, since cutting can leave a trailing space.
            foreach (var c in subject ?? string.Empty)
                limpio.Append(char.IsControl(c) ? ' ' : c);

            var asunto = CutAtLength(limpio.ToString().Trim(), SupportMaxSubjectLength).Trim();
            return asunto.Length > 0 ? asunto : $"PRIRATO · Soporte ({kind})";
        }

        /// <summary>
        /// Impone el tope de <see cref="SupportMaxTextLength"/> al cuerpo del reporte. Crece
        /// con la bandeja de log (caso 05), así que no puede rechazarse en vuelo: se recorta
        /// y se marca con una nota explícita para que soporte sepa que falta el final.
        /// Publica SIEMPRE el texto original cortado (nunca omite el envío), y la nota se
        /// descuenta del tope para no excederlo.
        /// </summary>
        private static string SanitizeSupportText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "(sin texto)";

            if (text.Length <= SupportMaxTextLength)
                return text;

            // The result is exactly the limit at most: 20000 minus the note's length for the text,
            // then the note itself; one code unit less if a surrogate pair would be split.
            return CutAtLength(text, SupportMaxTextLength - SupportTruncationNote.Length) + SupportTruncationNote;
        }

        /// <summary>
        /// Valida "Responder a": si es una dirección válida se manda tal cual; si no lo es,
        /// el campo se omite y el reporte sigue.
        /// </summary>
        private static string? SanitizeReplyTo(string? replyTo)
        {
            var address = (replyTo ?? string.Empty).Trim();
            if (address.Length == 0 || address.Length > 254 ||
                address.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
                return null;

            // The address is accepted only if parsing returns it unchanged, which rules out
            // display-name forms such as "Name <a@b>".
            if (System.Net.Mail.MailAddress.TryCreate(address, out var parsed) &&
                string.Equals(parsed.Address, address, StringComparison.Ordinal))
                return address;

            return null;
        }

        /// <summary>
        /// El nombre del adjunto viaja dentro del JSON: se queda con el nombre base del
        /// fichero, reemplaza por '_' los caracteres no seguros, quita una extensión ".zip"
        /// existente y los puntos de los extremos, limita la longitud y SIEMPRE termina
        /// en ".zip".
        /// </summary>
        private static string SanitizeAttachmentFileName(string? fileName)
        {
            // Both separators are normalized so that only the last path segment is kept, whatever
            // the source system.
            var baseName = (fileName ?? string.Empty).Replace('\\', '/');
            baseName = baseName[(baseName.LastIndexOf('/') + 1)..];
            var sanitizado = new StringBuilder();
            foreach (var c in baseName)
                sanitizado.Append((IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? c : '_');

            var limpio = sanitizado.ToString();
            // The ".zip" suffix is removed before trimming dots and added back at the end, so
            // "a.zip.zip" becomes "a.zip.zip" and "x.ZIP" becomes "x.zip".
            if (limpio.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                limpio = limpio[..^4];
            limpio = limpio.Trim('.');
            if (limpio.Length == 0)
                limpio = "diagnostico";
            // 96 characters plus ".zip" gives exactly SupportMaxFileNameLength (100).
            if (limpio.Length > 96)
                limpio = limpio[..96];

            return limpio + ".zip";
        }

        /// <summary>
        /// Conserva solo los caracteres permitidos, con el mismo tope que la función. Los
        /// metadatos del reporte son etiquetas: un valor enorme o extraño no debe impedir el
        /// envío, así que se recorta o se descarta en silencio.
        /// </summary>
        private static string? FilterChars(string? value, int maxLength, Func<char, bool> allowed)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            var filtrado = new StringBuilder();
            foreach (var c in value)
            {
                // Disallowed characters are skipped, not replaced; the loop keeps going past the
                // limit but appends nothing more.
                if (allowed(c) && filtrado.Length < maxLength)
                    filtrado.Append(c);
            }
            return filtrado.Length > 0 ? filtrado.ToString() : null;
        }

        /// <summary>
        /// Recorta a lo sumo <paramref name="maxLength"/> caracteres SIN cortar por la mitad
        /// un par sustituto (surrogate pair) legítimo: si el último carácter publicado es un
        /// high surrogate, no entra. Se mide en code units de UTF-16 (el Length de string
        /// de .NET).
        /// </summary>
        private static string CutAtLength(string value, int maxLength)
        {
            if (value.Length <= maxLength)
                return value;

            var corte = maxLength;
            // If a high surrogate would be the last unit kept, it is dropped along with its pair;
            // maxLength must be at least 1.
            if (char.IsHighSurrogate(value[corte - 1]))
                corte--;

            return value[..corte];
        }

        /// <summary>
        /// URL del servidor: <c>PRIRATO_EMAIL_API_URL</c> si está definida (override de
        /// desarrollo), si no el dominio por defecto.
        /// </summary>
        private static Uri ResolveApiBaseUri()
        {
            var configured = Environment.GetEnvironmentVariable("PRIRATO_EMAIL_API_URL");
            if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var uri))
                return uri;

            return new Uri("https://api.mailservice.example");
        }

        /// <summary>
        /// ¿Quedó una clave de activación Cloud utilizable para las llamadas a la API?
        /// Primero la variable de entorno y, si no, el valor configurado; un valor
        /// en blanco o el placeholder de desarrollo cuenta como ausente.
        /// </summary>
        internal static bool HasUsableApiKey()
            => !string.IsNullOrWhiteSpace(ResolveApiKey(Environment.GetEnvironmentVariable("PRIRATO_EMAIL_API_KEY")));

        /// <summary>
        /// Prioridad de la clave: la variable de entorno por sobre todo; si no, el
        /// valor configurado desde <see cref="CloudSecretsConfig"/>. El valor por
        /// defecto de desarrollo (y uno vacío) cuenta como ausente.
        /// </summary>
        private static string? ResolveApiKey(string? emailApiKeyEnv)
        {
            var resolved = !string.IsNullOrWhiteSpace(emailApiKeyEnv)
                ? emailApiKeyEnv.Trim()
                : CloudSecretsConfig.GetSignApiKey();

            // The development placeholder counts as no key, so a build without a real key never
            // sends it.
            return string.IsNullOrWhiteSpace(resolved) || CloudSecretsConfig.IsDefaultSignApiKey(resolved)
                ? null
                : resolved;
        }

        private static string ResolveImageContentType(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => "application/octet-stream"
            };
        }
    }
}
