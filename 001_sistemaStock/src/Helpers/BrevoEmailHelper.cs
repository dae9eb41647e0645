/*
 * Sends the recovery code and generic HTML emails, and reports success as a bool instead of
 * throwing. EnviarOtpAsync checks its input, looks for a logo under Assets and builds the HTML
 * with BuildBody. It then picks a sender by DbConfigHelper.IsCloudMode: either EnviarAsync with
 * the logo inline, or ApiEmailSender.SendRecoveryAsync with only the recipient and code.
 * EnviarAsync forwards every argument to ApiEmailSender.SendAsync. The nested BrevoSmtpConfig
 * resolves SMTP host, port, user and password from OpaqueCredentialsStore, then environment
 * variables, then the "BrevoSmtp" configuration section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace sistemaStock.Helpers;

/// <summary>
/// Envía correos transaccionales (código de recuperación y correos genéricos con
/// imágenes inline y adjunto). La configuración SMTP de Brevo se resuelve en orden:
/// credenciales opacas empaquetadas → variables de entorno → configuración de la app.
/// </summary>
public static class BrevoEmailHelper
{
    /// <summary>
    /// These sender values are used only by the cloud-mode recovery path.
    /// </summary>
    private const string FromAddress = "soporte@tienda-soft.example";
    private const string FromDisplay = "JalraFen Sistemas - Soporte";
    private static readonly TimeSpan SmtpSendTimeout = TimeSpan.FromSeconds(35);

    /// <summary>
    /// The constructor is private, so instances come only from Load or TryCreate. A failed load
    /// yields empty strings and port 0, not null.
    /// </summary>
    private sealed class BrevoSmtpConfig
    {
        public string Host { get; }
        public int Port { get; }
        public string User { get; }
        public string Pass { get; }

        private BrevoSmtpConfig(string host, int port, string user, string pass)
        {
            Host = host;
            Port = port;
            User = user;
            Pass = pass;
        }

        /// <summary>
        /// The sources are tried in order and the first complete one wins; values are never
        /// combined across sources. If none succeeds, the result has empty strings and port 0.
        /// </summary>
        public static BrevoSmtpConfig Load()
        {
            // An entry returned by the store is used whole, without the blank and port checks that
            // TryCreate applies.
            if (OpaqueCredentialsStore.TryLoad(
                    OpaqueCredentialsStore.Kind.Primary, out var c))
            {
                return new BrevoSmtpConfig(c.Host, c.Port, c.User, c.Pass);
            }

            if (TryLoadFromEnvironment(out var fromEnvironment))
            {
                return fromEnvironment;
            }

            if (TryLoadFromAppConfiguration(out var fromConfiguration))
            {
                return fromConfiguration;
            }

            return new BrevoSmtpConfig(string.Empty, 0, string.Empty, string.Empty);
        }

        private static bool TryLoadFromEnvironment(out BrevoSmtpConfig config)
        {
            // config is preset so the out value is defined when TryCreate rejects the values.
            config = new BrevoSmtpConfig(string.Empty, 0, string.Empty, string.Empty);

            // For each value, the BREVO_ name is tried first and PRIRATO_ is the fallback.
            // Values may be mixed across the two prefixes and come from different scopes.
            var host = GetEnv("BREVO_SMTP_HOST") ?? GetEnv("PRIRATO_SMTP_HOST");
            var port = GetEnv("BREVO_SMTP_PORT") ?? GetEnv("PRIRATO_SMTP_PORT");
            var user = GetEnv("BREVO_SMTP_USER") ?? GetEnv("PRIRATO_SMTP_USER");
            var pass = GetEnv("BREVO_SMTP_PASS") ?? GetEnv("PRIRATO_SMTP_PASS");

            return TryCreate(host, port, user, pass, ref config);
        }

        private static bool TryLoadFromAppConfiguration(out BrevoSmtpConfig config)
        {
            config = new BrevoSmtpConfig(string.Empty, 0, string.Empty, string.Empty);
            // Returns false when no App instance is running or the app has no Configuration.
            if (System.Windows.Application.Current is not App app
                || app.Configuration is null)
            {
                return false;
            }

            var section = app.Configuration.GetSection("BrevoSmtp");
            // The ?? chain stops at the first non-null value, even if it is blank. A present but
            // empty Host therefore hides SmtpHost and makes TryCreate fail.
            var host = section["Host"] ?? section["SmtpHost"] ?? section["Server"];
            var port = section["Port"] ?? section["SmtpPort"];
            var user = section["User"] ?? section["Username"] ?? section["Login"];
            var pass = section["Pass"] ?? section["Password"] ?? section["Token"] ?? section["ApiKey"];

            return TryCreate(host, port, user, pass, ref config);
        }

        private static bool TryCreate(string? host, string? portText, string? user, string? pass, ref BrevoSmtpConfig config)
        {
            // All four values are required; any blank one rejects the whole set and leaves config
            // unchanged.
            if (string.IsNullOrWhiteSpace(host) ||
                string.IsNullOrWhiteSpace(portText) ||
                string.IsNullOrWhiteSpace(user) ||
                string.IsNullOrWhiteSpace(pass))
            {
                return false;
            }

            // Invariant integer parsing accepts surrounding spaces: " 587 " gives 587, while "0",
            // "-25" or "abc" are rejected.
            if (!int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) || port <= 0)
            {
                return false;
            }

            config = new BrevoSmtpConfig(host.Trim(), port, user.Trim(), pass.Trim());
            return true;
        }

        private static string? GetEnv(string name)
        {
            // Scopes are read in the order user, machine, process. Whitespace-only values count as
            // missing, so the second variable name in TryLoadFromEnvironment still gets its turn.
            var value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }

    /// <summary>
    /// Envía el OTP de recuperación por email y devuelve <c>true</c> sólo si el envío
    /// se completó; ante cualquier error devuelve <c>false</c>.
    /// </summary>
    public static async Task<bool> EnviarOtpAsync(string destinatario, string otp,
        IProgress<string>? progress = null)
    {
        // A blank recipient or code returns false without logging or reporting progress.
        if (string.IsNullOrWhiteSpace(destinatario) || string.IsNullOrWhiteSpace(otp))
        {
            return false;
        }

        try
        {
            progress?.Report("Enviando código por email...");
            var inline = new List<(string Path, string Cid)>();
            bool hayLogo = ResolverLogoPath(out var logoPath);
            if (hayLogo)
            {
                // The Cid must match the "cid:priratoLogo" reference in BuildBody, or the logo
                // will not show.
                inline.Add((logoPath!, "priratoLogo"));
            }

            // hayLogo is passed on so that BuildBody references cid:priratoLogo only when the
            // inline image is attached.
            var htmlBody = BuildBody(otp, hayLogo);

            bool ok;
            // Only cloud mode sends the HTML body and logo built above. The other branch passes
            // just the recipient and code to ApiEmailSender.SendRecoveryAsync.
            if (DbConfigHelper.IsCloudMode)
            {
                ok = await EnviarAsync(
                    FromAddress,
                    FromDisplay,
                    destinatario,
                    "Código de recuperación PRIRATO",
                    htmlBody,
                    inline,
                    null,
                    progress);
            }
            else
            {
                ok = await ApiEmailSender.SendRecoveryAsync(destinatario, otp, progress);
            }
            // Success and failure are both logged under Recuperacion/RecuperacionEnvio, and the
            // code itself never appears in the log or the progress messages.
            if (ok)
            {
                AppLog.Info("Recuperacion", "RecuperacionEnvio",
                    "Código de recuperación enviado por email.",
                    "OK");
                progress?.Report("Código enviado.");
                return true;
            }

            AppLog.Advertencia("Recuperacion", "RecuperacionEnvio",
                "No se pudo enviar el código de recuperación por email.",
                "FALLA");
            // The same progress message is reported when the sender returns false and when it
            // throws.
            progress?.Report("No se pudo enviar el correo.");
            return false;
        }
        catch (Exception ex)
        {
            // Any exception from building or sending is logged and turned into false, so callers
            // never see it.
            AppLog.Error("Recuperacion", "RecuperacionEnvio",
                "Error al enviar el código de recuperación por email.",
                ex,
                "FALLA");
            progress?.Report("No se pudo enviar el correo.");
            return false;
        }
    }

    /// <summary>
    /// A plain pass-through: every argument reaches ApiEmailSender.SendAsync unchanged, and its
    /// result is returned as is.
    /// </summary>
    public static async Task<bool> EnviarAsync(
        string remitente,
        string remitenteDisplay,
        string destinatario,
        string asunto,
        string htmlBody,
        IEnumerable<(string Path, string Cid)>? imagenesInline = null,
        string? adjuntoPath = null,
        IProgress<string>? progress = null)
    {
        // El envío se delega en la API de correo de la aplicación.
        return await ApiEmailSender.SendAsync(
            remitente,
            remitenteDisplay,
            destinatario,
            asunto,
            htmlBody,
            imagenesInline,
            adjuntoPath,
            progress);
    }

    /// <summary>
    /// Returns a complete HTML document as an interpolated verbatim string. CSS braces are doubled
    /// to survive interpolation and quotes are doubled for the verbatim literal; only headerContent
    /// and otp are substituted.
    /// </summary>
    private static string BuildBody(string otp, bool hayLogo)
    {
        // With a logo, the image sits in a box with a forced white background that the dark-mode
        // rules do not target. Without a logo, a text wordmark is shown instead.
        string headerContent = hayLogo
            ? "<div style=\"background-color:#ffffff;background-image:linear-gradient(#ffffff,#ffffff) !important;padding:12px 20px;display:inline-block;border-radius:8px;border:1px solid #e5e7eb;\"><img src=\"cid:priratoLogo\" alt=\"PRIRATO\" style=\"display:block;width:auto;max-height:45px;outline:none;border:0;text-decoration:none;\" /></div>"
            : "<span style=\"font-size:20px;font-weight:bold;color:#1e3b6c;letter-spacing:1px;\">PRIRATO</span>";

        return $@"<!DOCTYPE html>
<html lang=""es"">
<head>
<meta charset=""utf-8"" />
<meta name=""viewport"" content=""width=device-width,initial-scale=1"" />
<style>
  @media (prefers-color-scheme: dark){{
    .wrap{{background:#0f172a!important}}
    .card{{background:#1e293b!important}}
    .body{{color:#e5e7eb!important}}
    .muted{{color:#94a3b8!important}}
    .callout{{background:#1e293b!important;border-color:#334155!important;color:#93c5fd!important}}
    .otp-box{{background:#1e3a8a!important;border-color:#2563eb!important;color:#f8fafc!important}}
  }}
  @media (max-width:520px){{
    .wrap{{width:100%!important;padding:14px!important}}
  }}
</style>
</head>
<body style=""margin:0;padding:24px 12px 32px;background:#f1f5f9;"">
  <table role=""presentation"" class=""wrap"" width=""600"" align=""center"" cellpadding=""0"" cellspacing=""0"" style=""width:100%;max-width:600px;background:#ffffff;border-radius:12px;"">
    <tr>
      <td style=""text-align:center;padding:26px 20px 18px;border-bottom:1px solid #e5e7eb;"">
        {headerContent}
      </td>
    </tr>
    <tr>
      <td class=""body"" style=""padding:28px 24px 8px;color:#1f2937;font-family:Segoe UI,Arial,sans-serif;"">
        <p style=""margin:0 0 12px;font-size:16px;font-weight:600;"">Hola,</p>
        <p style=""margin:0 0 20px;font-size:15px;line-height:22px;"">
          Solicitaste un código de acceso para restablecer tu contraseña o verificar tu identidad en <b>PRIRATO</b>.
        </p>
        
        <!-- Caja del Código -->
        <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""margin:24px 0;"">
          <tr>
            <td align=""center"">
              <div class=""otp-box"" style=""background-color:#f0f7ff;border:1px solid #bfdbfe;border-radius:8px;padding:16px 24px;display:inline-block;min-width:180px;text-align:center;"">
                <span style=""font-family:Consolas,Monaco,'Courier New',monospace;font-size:34px;font-weight:bold;letter-spacing:6px;color:#1e40af;"">{otp}</span>
              </div>
            </td>
          </tr>
        </table>

        <!-- Alerta de seguridad -->
        <table role=""presentation"" class=""callout"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#fef3c7;border:1px solid #fde68a;border-radius:8px;margin:20px 0;"">
          <tr>
            <td style=""padding:12px 14px;font-size:13px;color:#92400e;line-height:18px;font-family:Segoe UI,Arial,sans-serif;"">
              ⚠️ <b>Por tu seguridad:</b> No compartas este código con nadie. Este código expirará automáticamente en <b>15 minutos</b>.
            </td>
          </tr>
        </table>

        <p style=""margin:24px 0 0;font-size:14px;line-height:20px;color:#4b5563;"" class=""muted"">
          Si no solicitaste este cambio, podés ignorar este correo de forma segura. Tu contraseña actual no sufrirá modificaciones.
        </p>
      </td>
    </tr>
    <tr>
      <td class=""muted"" style=""padding:18px 24px 14px;font-size:13px;color:#64748b;font-family:Segoe UI,Arial,sans-serif;"">
        Atentamente,<br />
        <b>Soporte de JalraFen Sistemas</b>
      </td>
    </tr>
    <tr>
      <td class=""muted"" style=""text-align:center;padding:16px 20px;border-top:1px solid #e5e7eb;font-size:11px;color:#64748b;font-family:Segoe UI,Arial,sans-serif;"">
        Este es un mensaje automático de seguridad · No responder a este remitente<br />
        PRIRATO · Software para comercios · tienda-soft.example
      </td>
    </tr>
  </table>
</body>
</html>";
    }

    /// <summary>
    /// Devuelve la ruta del logo en Assets/ para adjuntarlo como inline
    /// (cid:priratoLogo). Si el archivo no existe, el correo se envía sin logo
    /// (se usa el wordmark textual).
    /// </summary>
    private static bool ResolverLogoPath(out string path)
    {
        // Files are looked up in the Assets folder under the application's base directory.
        // Candidate names are checked in order and the first one that exists wins.
        var assetsBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
        foreach (var name in new[] { "logo-prirato.png", "Logo Prirato.png", "logo-prirato.webp", "prirato-logo.png", "prirato-logo.webp", "logo-prirato.jpg" })
        {
            path = Path.Combine(assetsBase, name);
            if (File.Exists(path))
            {
                return true;
            }
        }

        // path is set to empty on a miss, so the out parameter is always assigned.
        path = string.Empty;
        return false;
    }
}
