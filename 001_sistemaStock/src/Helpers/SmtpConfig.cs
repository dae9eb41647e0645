using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Immutable SMTP settings; the private constructor means instances come only from Load, which
    /// falls back to an empty config (blank host, port 0) when no source yields all four values.
    /// </summary>
    public class SmtpConfig
    {
        public string Host { get; }
        public int Port { get; }
        public string User { get; }
        public string Pass { get; }

        private SmtpConfig(string host, int port, string user, string pass)
        {
            Host = host;
            Port = port;
            User = user;
            Pass = pass;
        }

        /// <summary>
        /// Order of precedence: stored credentials, then environment variables, then app
        /// configuration; the first complete source wins and later ones are never read.
        /// </summary>
        public static SmtpConfig Load()
        {
            // The credential kinds are tried in this fixed order, not in enum order, so a stored
            // Tertiary entry overrides a Primary one.
            foreach (var kind in new[] { OpaqueCredentialsStore.Kind.Tertiary, OpaqueCredentialsStore.Kind.Primary, OpaqueCredentialsStore.Kind.Secondary, OpaqueCredentialsStore.Kind.Legacy })
            {
                if (OpaqueCredentialsStore.TryLoad(kind, out var stored))
                    return new SmtpConfig(stored.Host, stored.Port, stored.User, stored.Pass);
            }

            if (TryLoadFromEnvironment(out var envConfig))
                return envConfig;

            if (TryLoadFromAppConfiguration(out var appConfig))
                return appConfig;

            // Callers get an unusable config instead of null or an exception; they must check Host
            // or Port before sending.
            return new SmtpConfig("", 0, "", "");
        }

        private static bool TryLoadFromEnvironment(out SmtpConfig config)
        {
            // Each value is resolved independently, so host and port may come from different name
            // families if only some variables are set.
            var host = GetEnv("PRIRATO_SMTP_HOST") ?? GetEnv("SENDER_SMTP_HOST") ?? GetEnv("SENDER_HOST");
            var portText = GetEnv("PRIRATO_SMTP_PORT") ?? GetEnv("SENDER_SMTP_PORT") ?? GetEnv("SENDER_PORT");
            var user = GetEnv("PRIRATO_SMTP_USER") ?? GetEnv("SENDER_SMTP_USER") ?? GetEnv("SENDER_USER");
            var pass = GetEnv("PRIRATO_SMTP_PASS") ?? GetEnv("SENDER_SMTP_PASS") ?? GetEnv("SENDER_PASS");

            return TryCreate(host, portText, user, pass, out config);
        }

        private static bool TryLoadFromAppConfiguration(out SmtpConfig config)
        {
            // Assigned up front because every out parameter must be set before the early return.
            config = new SmtpConfig("", 0, "", "");

            // Outside the WPF App (tests, a background host) there is no configuration, so this
            // source is skipped.
            if (System.Windows.Application.Current is not App app || app.Configuration == null)
                return false;

            var root = app.Configuration;
            // Sections are tried in this order and each must be complete on its own; values are
            // never merged across sections.
            if (TryLoadFromSection(root.GetSection("SenderSmtp"), out config))
                return true;
            if (TryLoadFromSection(root.GetSection("SenderEmail"), out config))
                return true;
            if (TryLoadFromSection(root.GetSection("Sender"), out config))
                return true;
            if (TryLoadFromSection(root.GetSection("Smtp"), out config))
                return true;
            if (TryLoadFromSection(root.GetSection("Email"), out config))
                return true;

            return false;
        }

        private static bool TryLoadFromSection(Microsoft.Extensions.Configuration.IConfigurationSection section, out SmtpConfig config)
        {
            // Within one section, alternative key names are tried left to right; a key that is
            // present but blank still counts as found, so TryCreate then rejects the whole
            // section.
            var host = section["Host"] ?? section["SmtpHost"] ?? section["Server"];
            var portText = section["Port"] ?? section["SmtpPort"];
            var user = section["User"] ?? section["Username"] ?? section["Login"];
            var pass = section["Pass"] ?? section["Password"] ?? section["Token"] ?? section["ApiKey"];

            return TryCreate(host, portText, user, pass, out config);
        }

        private static bool TryCreate(string? host, string? portText, string? user, string? pass, out SmtpConfig config)
        {
            config = new SmtpConfig("", 0, "", "");

            // El SMTP autenticado de envío sólo necesita Host+Port+User+Pass.
            if (string.IsNullOrWhiteSpace(host) ||
                string.IsNullOrWhiteSpace(portText) ||
                string.IsNullOrWhiteSpace(user) ||
                string.IsNullOrWhiteSpace(pass))
                return false;

            // Invariant culture keeps parsing independent of the user's locale; the port must be 1
            // to 65535, so "0" or "70000" makes this source fail and the next one is tried.
            if (!int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ||
                port <= 0 ||
                port > 65535)
                return false;

            // Trimming here means values copied with stray spaces, for example " smtp.host ",
            // still work.
            config = new SmtpConfig(host.Trim(), port, user.Trim(), pass.Trim());
            return true;
        }

        private static string? GetEnv(string name)
        {
            // User scope is read first, then Machine, then Process, so a per-user variable
            // overrides a variable set only for this process; blank values count as absent.
            var value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process);
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            return null;
        }

        /// <summary>
        /// Dirección <c>From</c> que debe exponer el mensaje: la configurada en el
        /// entorno o, si no hay ninguna, la cuenta SMTP autenticada.
        /// </summary>
        public string? GetFromAddress()
        {
            var configured = GetEnv("PRIRATO_SMTP_FROM");
            var source = string.IsNullOrWhiteSpace(configured) ? User : configured;
            // Returns only the bare address, dropping any display name; null when neither source
            // parses as an address.
            return MailAddress.TryCreate(source, out var address) ? address.Address : null;
        }
    }

    /// <summary>
    /// Transporta la cancelación hasta SmtpClient y, además, le permite
    /// a la UI escapar aun cuando el cliente no respete otra sobrecarga de
    /// cancelación en el send en curso. La espera no descarta la task: la deja
    /// completarse en segundo plano sólo para observar y liberar su excepción.
    /// </summary>
    internal static class SmtpDelivery
    {
        internal static async Task SendAsync(
            SmtpClient client,
            MailMessage message,
            CancellationToken token)
        {
            // Fails fast without starting a send if cancellation was already requested.
            token.ThrowIfCancellationRequested();

            var send = client.SendMailAsync(message);
            // The registration is disposed on leaving this method, so a late cancellation cannot
            // touch a disposed client.
            using var registration = token.Register(() =>
            {
                // No interrumpe una transmisión binaria en forma agresiva; sólo
                // la marca cancelada si SmtpClient todavía está operando.
                try { client.SendAsyncCancel(); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            });

            try
            {
                // WaitAsync lets the caller leave on cancellation even if the send itself keeps
                // running.
                await send.WaitAsync(token).ConfigureAwait(false);
            }
            finally
            {
                // If we leave early, the unfinished task may still fault; reading its Exception
                // marks it observed so it does not surface as an unobserved task exception.
                if (!send.IsCompleted)
                {
                    _ = send.ContinueWith(
                        static t => _ = t.Exception,
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
                        TaskScheduler.Default);
                }
            }
        }
    }

    /// <summary>
    /// Configuración del remitente SMTP usado para el envío de correos de la app.
    /// </summary>
    public readonly record struct SmtpEndpoint(
        string Host,
        int Port,
        string User,
        string Pass)
    {
        /// <summary>
        /// Unlike SmtpConfig, the upper port bound is not checked here.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(Host) &&
            Port > 0 &&
            !string.IsNullOrWhiteSpace(User) &&
            !string.IsNullOrWhiteSpace(Pass);
    }

    /// <summary>
    /// Única puerta de envío SMTP de la app. TLS + timeout + manejo de errores.
    /// </summary>
    internal static class SmtpEmailSender
    {
        /// <summary>
        /// Envía un correo HTML. Devuelve <c>true</c> sólo si el servidor aceptó el
        /// mensaje. Cualquier fallo (TLS rechazado, timeout, credenciales, sin red)
        /// queda logueado y se devuelve <c>false</c> — jamás tira la excepción hacia
        /// quien llama.
        /// </summary>
        public static async Task<bool> SendAsync(
            SmtpEndpoint ep,
            string remitente,
            string remitenteDisplay,
            string destinatario,
            string asunto,
            string htmlBody,
            IEnumerable<(string Path, string CId)>? imagenesInline,
            string? adjuntoPath,
            TimeSpan timeout,
            IProgress<string>? progress = null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // An invalid endpoint or missing recipient returns false without logging anything.
            if (!ep.IsValid || string.IsNullOrWhiteSpace(destinatario))
                return false;

            // Sin red no tiene sentido ni intentarlo: el socket simplemente no
            // conecta. No mezclamos "no hay internet" con credenciales malas —
            // son problemas distintos que el usuario necesita ver distintos.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                progress?.Report("Sin conexión a internet.");
                AppLog.Advertencia(
                    "Email", "SmtpSend",
                    "No se pudo enviar el correo porque no hay conexión a internet.",
                    resultado: "SIN_RED");
                return false;
            }

            try
            {
                // TLS y timeout de envío, ambos vía SmtpClient.
                using var deadline = new CancellationTokenSource(timeout);
                using var client = new SmtpClient(ep.Host, ep.Port)
                {
                    Credentials = new System.Net.NetworkCredential(ep.User, ep.Pass),
                    EnableSsl = true,
                    Timeout = (int)timeout.TotalMilliseconds,
                };

                using var msg = new MailMessage
                {
                    From = new MailAddress(remitente, remitenteDisplay),
                    Subject = asunto,
                    IsBodyHtml = true,
                    Body = htmlBody,
                };
                msg.To.Add(destinatario.Trim());

                // Imágenes EMBEBIDAS como LinkedResource (CID), NO data-URLs base64
                // pegadas en el HTML, que muchos clientes de correo bloquean. El HTML
                // referencia la imagen con <img src="cid:..."> y acá la enganchamos al
                // MISMO ContentId dentro de la vista HTML alternativa.
                var imgs = imagenesInline == null ? null : new List<(string Path, string CId)>(imagenesInline);
                // The list is copied so the sequence is enumerated only once.
                if (imgs is { Count: > 0 })
                {
                    // Without this view the images would not be sent; the plain Body stays as the
                    // fallback.
                    var altView = AlternateView.CreateAlternateViewFromString(htmlBody, null, "text/html");
                    foreach (var (imgPath, imgCid) in imgs)
                    {
                        // A missing image file is skipped silently; the HTML then shows a broken
                        // cid reference instead of failing the send.
                        if (string.IsNullOrWhiteSpace(imgPath) || !File.Exists(imgPath)) continue;
                        var res = new LinkedResource(imgPath, new System.Net.Mime.ContentType(ResolveImageContentType(imgPath)))
                        {
                            ContentId = imgCid,
                            TransferEncoding = System.Net.Mime.TransferEncoding.Base64
                        };
                        altView.LinkedResources.Add(res);
                    }
                    msg.AlternateViews.Add(altView);
                }

                // A missing attachment file is skipped and the mail still goes out.
                if (!string.IsNullOrWhiteSpace(adjuntoPath) && File.Exists(adjuntoPath))
                    msg.Attachments.Add(new Attachment(adjuntoPath));

                progress?.Report("Enviando email...");
                var sendSw = System.Diagnostics.Stopwatch.StartNew();
                // Timeout and cancellation surface as non-SMTP exceptions, handled by the generic
                // catch below.
                try { await SmtpDelivery.SendAsync(client, msg, deadline.Token); sendSw.Stop(); }
                catch (SmtpException ex)
                {
                    sendSw.Stop();
                    sw.Stop();
                    AppLog.Error(
                        "Email", "SmtpSend",
                        "El servidor SMTP rechazó o no pudo completar el envío.",
                        ex, "FALLA", null, null, null, sw.ElapsedMilliseconds);
                    return false;
                }
                catch (Exception ex)
                {
                    sendSw.Stop();
                    sw.Stop();
                    AppLog.Error(
                        "Email", "SmtpSend",
                        "Falló el envío SMTP.",
                        ex, "FALLA", null, null, null, sw.ElapsedMilliseconds);
                    return false;
                }
                sw.Stop();
                return true;
            }
            catch (Exception ex)
            {
                sw.Stop();
                AppLog.Error(
                    "Email", "SmtpSend",
                    "Ocurrió un error inesperado durante el envío SMTP.",
                    ex, "FALLA", null, null, null, sw.ElapsedMilliseconds);
                return false;
            }
        }

        private static string ResolveImageContentType(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => "application/octet-stream",
            };
        }
    }
}
