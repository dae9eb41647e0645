/*
 * Sends HTML mail through an SMTP configuration that is looked up again on every call. The config
 * comes from the first source that yields one: the Secondary entry of OpaqueCredentialsStore, then
 * environment variables, then the MailTrapSmtp section of the running App's configuration. If none
 * does, an empty invalid config results, and EnviarAsync logs a warning and returns false without
 * sending. A valid config is passed to SmtpEmailSender together with a fixed send timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Configuration;

namespace sistemaStock.Helpers;

public static class MailTrapEmailHelper
{
    private static readonly TimeSpan SmtpSendTimeout = TimeSpan.FromSeconds(35);

    private readonly record struct MailTrapSmtpConfig(string Host, int Port, string User, string Pass)
    {
        /// <summary>
        /// All four values are required. TryCreate already guarantees this, so the check matters
        /// for the empty fallback and for whatever the credential store returns.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(Host) &&
            Port > 0 &&
            !string.IsNullOrWhiteSpace(User) &&
            !string.IsNullOrWhiteSpace(Pass);

        public static MailTrapSmtpConfig Load()
        {
            // A stored entry is used as is, without TryCreate's trimming or port checks. So an
            // incomplete stored entry still ends the search, and later fails IsValid.
            if (OpaqueCredentialsStore.TryLoad(OpaqueCredentialsStore.Kind.Secondary, out var stored))
            {
                return new MailTrapSmtpConfig(stored.Host, stored.Port, stored.User, stored.Pass);
            }

            if (TryLoadFromEnvironment(out var fromEnv)) return fromEnv;
            if (TryLoadFromAppConfiguration(out var fromConfig)) return fromConfig;
            return new MailTrapSmtpConfig(string.Empty, 0, string.Empty, string.Empty);
        }

        private static bool TryLoadFromEnvironment(out MailTrapSmtpConfig config)
        {
            config = new MailTrapSmtpConfig(string.Empty, 0, string.Empty, string.Empty);

            // For each value, the MAILTRAP_ variable is tried before the PRIRATO_ one; the pairs
            // are chosen separately, so one source can mix both prefixes.
            var host = GetEnv("MAILTRAP_SMTP_HOST") ?? GetEnv("PRIRATO_SMTP_HOST");
            var portStr = GetEnv("MAILTRAP_SMTP_PORT") ?? GetEnv("PRIRATO_SMTP_PORT");
            var user = GetEnv("MAILTRAP_SMTP_USER") ?? GetEnv("PRIRATO_SMTP_USER");
            var pass = GetEnv("MAILTRAP_SMTP_PASS") ?? GetEnv("PRIRATO_SMTP_PASS");

            return TryCreate(host, portStr, user, pass, out config);
        }

        private static bool TryLoadFromAppConfiguration(out MailTrapSmtpConfig config)
        {
            config = new MailTrapSmtpConfig(string.Empty, 0, string.Empty, string.Empty);

            // Without a running App instance or its Configuration, this source is skipped.
            if (Application.Current is not App app || app.Configuration is null)
            {
                return false;
            }

            var section = app.Configuration.GetSection("MailTrapSmtp");
            // Several key spellings are accepted for each value, and the first non-null one wins.
            // A key that is present but blank still wins, and TryCreate then rejects the whole
            // section.
            var host = section["Host"] ?? section["SmtpHost"] ?? section["Server"];
            var portStr = section["Port"] ?? section["SmtpPort"];
            var user = section["User"] ?? section["Username"] ?? section["Login"];
            var pass = section["Pass"] ?? section["Password"] ?? section["Token"] ?? section["ApiKey"];

            return TryCreate(host, portStr, user, pass, out config);
        }

        private static bool TryCreate(string? host, string? portText, string? user, string? pass, out MailTrapSmtpConfig config)
        {
            config = new MailTrapSmtpConfig(string.Empty, 0, string.Empty, string.Empty);

            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(portText) ||
                string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            {
                return false;
            }

            // The port must parse as a positive invariant-culture integer: "587" passes, while
            // "0", "-25" or "587a" fail. Trimming happens only after these checks pass.
            if (!int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) || port <= 0)
            {
                return false;
            }

            config = new MailTrapSmtpConfig(host.Trim(), port, user.Trim(), pass.Trim());
            return true;
        }

        private static string? GetEnv(string name)
        {
            // User-level variables take precedence over machine-level, then process-level. A blank
            // value counts as unset, so the lookup falls through to the next scope and finally
            // returns null.
            var value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
            if (!string.IsNullOrWhiteSpace(value)) return value;

            value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrWhiteSpace(value)) return value;

            value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }

    public static bool EstaConfigurado()
    {
        // Nothing is cached, so a change in any source shows up on the next call.
        var mailTrapConfig = MailTrapSmtpConfig.Load();
        return mailTrapConfig.IsValid;
    }

    /// <summary>
    /// Envía un correo HTML mediante la configuración SMTP secundaria, con imágenes inline y
    /// adjunto opcionales. Devuelve false si no hay configuración válida.
    /// </summary>
    public static async Task<bool> EnviarAsync(
        string remitente,
        string remitenteDisplay,
        string destinatario,
        string asunto,
        string htmlBody,
        IEnumerable<(string cid, string path)>? imagenesInline = null,
        string? adjuntoPath = null,
        IProgress<string>? progress = null)
    {
        MailTrapSmtpConfig config = MailTrapSmtpConfig.Load();
        if (!config.IsValid)
        {
            AppLog.Advertencia("Email", "MailTrapConfig", "No hay configuración SMTP de MailTrap disponible.");
            return false;
        }

        var endpoint = new SmtpEndpoint(config.Host, config.Port, config.User, config.Pass);

        return await SmtpEmailSender.SendAsync(
            endpoint,
            remitente,
            remitenteDisplay,
            destinatario,
            asunto,
            htmlBody,
            imagenesInline,
            adjuntoPath,
            SmtpSendTimeout,
            progress);
    }
}
