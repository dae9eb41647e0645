/*
 * Resolves SMTP credentials for outgoing mail and sends messages with them. SenderSmtpConfig.Load
 * tries the opaque credential store, then environment variables, then the WPF app's configuration,
 * and takes the first source that gives a complete host, port, user and password. EnviarAsync
 * loads the settings again on every send and hands the endpoint to SmtpEmailSender with a fixed
 * timeout. TryPersistLegacyEnvironmentSecrets copies environment credentials into the store and
 * then erases those variables, so later loads find them in the store first.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using System.Windows;

namespace sistemaStock.Helpers
{
    public static class SenderEmailHelper
    {
        /// <summary>
        /// Runs the whole lookup chain on each call; nothing is cached.
        /// </summary>
        public static bool EstaConfigurado() => SenderSmtpConfig.Load().IsValid;

        /// <summary>
        /// Reads only the environment. The variables are cleared only after the store accepts the
        /// save, so a failed save leaves them in place for a later attempt.
        /// </summary>
        public static bool TryPersistLegacyEnvironmentSecrets()
        {
            if (!SenderSmtpConfig.TryLoadFromEnvironment(out var config) || !config.IsValid)
            {
                return false;
            }

            if (!OpaqueCredentialsStore.TrySave(
                    OpaqueCredentialsStore.Kind.Tertiary,
                    new OpaqueCredentialsStore.SmtpCredentials(
                        config.Host,
                        config.Port,
                        config.User,
                        config.Pass)))
            {
                return false;
            }

            ClearEnvironmentVariables();
            return true;
        }

        /// <summary>
        /// Clears both the SENDER_SMTP_ names and their SENDER_ aliases at user and process scope;
        /// machine-scope values are not touched.
        /// </summary>
        public static void ClearEnvironmentVariables()
        {
            string[] names =
            {
                "SENDER_SMTP_HOST", "SENDER_SMTP_PORT", "SENDER_SMTP_USER", "SENDER_SMTP_PASS",
                "SENDER_HOST", "SENDER_PORT", "SENDER_USER", "SENDER_PASS"
            };
            foreach (var name in names)
            {
                Environment.SetEnvironmentVariable(name, null, EnvironmentVariableTarget.User);
                Environment.SetEnvironmentVariable(name, null, EnvironmentVariableTarget.Process);
            }
        }

        internal readonly record struct SenderSmtpConfig(string Host, int Port, string User, string Pass)
        {
            /// <summary>
            /// A default instance, with null strings and port 0, is invalid.
            /// </summary>
            public bool IsValid => !string.IsNullOrWhiteSpace(Host) && Port > 0 && !string.IsNullOrWhiteSpace(User) && !string.IsNullOrWhiteSpace(Pass);

            /// <summary>
            /// Sources are never merged: a host from one source and a password from another do not
            /// combine. When every source fails, the result has port 0, so callers test IsValid
            /// rather than null.
            /// </summary>
            public static SenderSmtpConfig Load()
            {
                if (TryLoadFromSecureStore(out var secureConfig))
                    return secureConfig;

                if (TryLoadFromEnvironment(out var envConfig))
                    return envConfig;

                if (TryLoadFromAppConfiguration(out var fileConfig))
                    return fileConfig;

                return new SenderSmtpConfig(string.Empty, 0, string.Empty, string.Empty);
            }

            private static bool TryLoadFromSecureStore(out SenderSmtpConfig config)
            {
                if (OpaqueCredentialsStore.TryLoad(
                        OpaqueCredentialsStore.Kind.Tertiary,
                        out var creds))
                {
                    config = new SenderSmtpConfig(creds.Host, creds.Port, creds.User, creds.Pass);
                    // An incomplete stored entry returns false, so Load falls through to the
                    // environment.
                    return config.IsValid;
                }

                config = new SenderSmtpConfig(string.Empty, 0, string.Empty, string.Empty);
                return false;
            }

            internal static bool TryLoadFromEnvironment(out SenderSmtpConfig config)
            {
                // Each field prefers the SENDER_SMTP_ name and falls back to the SENDER_ name on
                // its own, so one setup can mix both spellings.
                var host = GetEnvironmentValue("SENDER_SMTP_HOST") ?? GetEnvironmentValue("SENDER_HOST");
                var portText = GetEnvironmentValue("SENDER_SMTP_PORT") ?? GetEnvironmentValue("SENDER_PORT");
                var user = GetEnvironmentValue("SENDER_SMTP_USER") ?? GetEnvironmentValue("SENDER_USER");
                var pass = GetEnvironmentValue("SENDER_SMTP_PASS") ?? GetEnvironmentValue("SENDER_PASS");

                if (TryCreate(host, portText, user, pass, out config))
                {
                    return true;
                }

                config = new SenderSmtpConfig(string.Empty, 0, string.Empty, string.Empty);
                return false;
            }

            private static bool TryLoadFromAppConfiguration(out SenderSmtpConfig config)
            {
                // Configuration is reached only through the running App, so this source gives
                // nothing when no such application object exists.
                if (Application.Current is not App app || app.Configuration == null)
                {
                    config = new SenderSmtpConfig(string.Empty, 0, string.Empty, string.Empty);
                    return false;
                }

                var configRoot = app.Configuration;
                // Sections are tried in this order and each must be complete by itself. The first
                // complete one wins, so a partial SenderSmtp section never borrows values from
                // Email:Sender.
                if (TryLoadFromSection(configRoot.GetSection("SenderSmtp"), out config))
                {
                    return true;
                }

                if (TryLoadFromSection(configRoot.GetSection("SenderEmail"), out config))
                {
                    return true;
                }

                if (TryLoadFromSection(configRoot.GetSection("Sender"), out config))
                {
                    return true;
                }

                if (TryLoadFromSection(configRoot.GetSection("Email").GetSection("Sender"), out config))
                {
                    return true;
                }

                config = new SenderSmtpConfig(string.Empty, 0, string.Empty, string.Empty);
                return false;
            }

            private static bool TryLoadFromSection(IConfigurationSection section, out SenderSmtpConfig config)
            {
                // Each ?? chain falls through only on a missing key. A key that is present but
                // empty stops the chain, and TryCreate then rejects the section.
                string host = section["Host"] ?? section["SmtpHost"] ?? section["Server"];
                string portText = section["Port"] ?? section["SmtpPort"];
                string user = section["User"] ?? section["Username"] ?? section["Login"];
                string pass = section["Pass"] ?? section["Password"] ?? section["Token"] ?? section["ApiKey"];

                if (TryCreate(host, portText, user, pass, out config))
                {
                    return true;
                }

                config = new SenderSmtpConfig(string.Empty, 0, string.Empty, string.Empty);
                return false;
            }

            private static bool TryCreate(string? host, string? portText, string? user, string? pass, out SenderSmtpConfig config)
            {
                config = new SenderSmtpConfig(string.Empty, 0, string.Empty, string.Empty);

                // Rejects any blank field, a port that does not parse as an int, or a port of zero
                // or less, e.g. "587" passes while "0" or "abc" fails.
                if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(portText) ||
                    string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
                {
                    return false;
                }

                if (!int.TryParse(portText, out var port) || port <= 0)
                {
                    return false;
                }

                // Values are trimmed, so spaces around stored settings never reach the SMTP
                // client.
                config = new SenderSmtpConfig(host.Trim(), port, user.Trim(), pass.Trim());
                return config.IsValid;
            }

            private static string? GetEnvironmentValue(string name)
            {
                // Looks at user scope, then machine, then process, and treats blank values as
                // absent, so a process value is read only when neither persisted scope has the
                // name.
                var userValue = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
                if (!string.IsNullOrWhiteSpace(userValue))
                {
                    return userValue;
                }

                var machineValue = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
                if (!string.IsNullOrWhiteSpace(machineValue))
                {
                    return machineValue;
                }

                var processValue = Environment.GetEnvironmentVariable(name);
                return string.IsNullOrWhiteSpace(processValue) ? null : processValue;
            }
        }

    public static async System.Threading.Tasks.Task<bool> EnviarAsync(string remitente, string remitenteDisplay, string destinatario,
        string asunto, string htmlBody, System.Collections.Generic.IEnumerable<(string, string)>? imagenesInline = null,
        string? adjuntoPath = null, IProgress<string>? progress = null)
    {
        // Settings are loaded again on every send, so credentials stored by
        // TryPersistLegacyEnvironmentSecrets apply without a restart.
        var config = SenderSmtpConfig.Load();
        if (!config.IsValid)
        {
            // Missing settings are logged as a warning and reported as false rather than thrown.
            AppLog.Advertencia("Email", "SenderConfig", "No hay configuración SMTP de Sender disponible.", "FALLA");
            return false;
        }

        // The result is whatever SmtpEmailSender.SendAsync reports; inline images, attachment path
        // and progress pass through unchanged.
        return await SmtpEmailSender.SendAsync(
            new SmtpEndpoint(config.Host, config.Port, config.User, config.Pass),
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

    /// <summary>
    /// Passed as the timeout for every send.
    /// </summary>
    private static readonly TimeSpan SmtpSendTimeout = TimeSpan.FromSeconds(35);
    }
}
