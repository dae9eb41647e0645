/*
 * Sends a sale document by email. It builds the subject from the document type and number, and
 * embeds the business logo from settings as an inline image when the file exists. It then renders
 * an HTML body from FacturaEmailDatos and passes everything, including the optional PDF path, to
 * BrevoEmailHelper.EnviarAsync. It returns true only when that helper reports success. A blank
 * recipient returns false without logging, while a false result or an exception logs a warning and
 * returns false. Inside the HTML, every data value is escaped, ISO dates containing 'T' are
 * reformatted, credit notes lose a leading minus, and the "cuenta corriente" type switches the
 * wording to an account statement.
 */
using sistemaStock.Helpers;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Mail;
using System.Security;
using System.Threading.Tasks;

namespace sistemaStock.Services;

/// <summary>
/// Holds display strings that are already formatted. NombreComercio is declared non-null, but
/// BuildHtml still falls back to "Tu comercio" when it is null.
/// </summary>
public sealed class FacturaEmailDatos
{
    public string NombreComercio { get; set; } = null!;

    public string? NombreCliente { get; set; }

    public string? NumeroComprobante { get; set; }

    public string? Fecha { get; set; }

    /// <summary>Total ya formateado (ej. "$ 1.234,50" o "- $ 1.234,50")</summary>
    public string? TotalTexto { get; set; }
}

/// <summary>
/// Envía la factura / comprobante por email via Brevo API.
/// </summary>
public static class FacturaEmailService
{
    private const string Remitente = "notificaciones@comercio-soft.example";
    private const string RemitenteDisplay = "Comercio Soft";
    /// <summary>
    /// This content id links the embedded logo in the attachment list to the img src "cid:"
    /// reference in the HTML, so both sides must use the same value.
    /// </summary>
    private const string CidNegocio = "negocioLogo";

    // --- API pública ---

    public static async Task<bool> EnviarFacturaAsync(
        string destinatario,
        FacturaEmailDatos datos,
        string? pdfAdjuntoPath,
        IProgress<string>? progress = null,
        string tipoDocumento = "comprobante")
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // A blank recipient returns false before anything is built, logged or sent.
        if (string.IsNullOrWhiteSpace(destinatario))
            return false;

        // For example, type "nota de crédito" with number "0001-00000042" gives the subject "Tu
        // nota de crédito 0001-00000042".
        var asunto = string.IsNullOrWhiteSpace(datos.NumeroComprobante)
            ? $"Tu {tipoDocumento}"
            : $"Tu {tipoDocumento} {datos.NumeroComprobante}";

        var embeds = new List<(string path, string cid)>();
        var logoPath = Settings.Default.BusinessLogoPath ?? string.Empty;
        // The logo is embedded only when the configured path is set and the file exists. The same
        // flag decides whether the HTML references the cid, so the body never points at an image
        // that was not attached.
        var hayNegocio = !string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath);
        if (hayNegocio)
            embeds.Add((logoPath, CidNegocio));

        var html = BuildHtml(datos, hayNegocio, tipoDocumento);

        // --- Envío por Brevo API HTTP ---
        try
        {
            progress?.Report("Enviando factura...");
            var sw2 = System.Diagnostics.Stopwatch.StartNew();
            // The PDF path may be null and is passed as is. The progress reporter is also handed
            // to the helper.
            var okBrevo = await BrevoEmailHelper.EnviarAsync(
                Remitente, RemitenteDisplay, destinatario, asunto, html, embeds, pdfAdjuntoPath, progress);
            sw2.Stop();

            // A false result skips this block and falls through to the same failure warning used
            // after an exception.
            if (okBrevo)
            {
                AppLog.Info("Email", "FacturaEnvio", "Factura enviada por email.", "OK", extra: new System.Collections.Generic.Dictionary<string, string> { ["Comprobante"] = datos.NumeroComprobante! });
                return true;
            }
        }
        catch (Exception ex)
        {
            // After this warning, control continues to the generic failure warning below, so an
            // exception produces two log entries.
            AppLog.Advertencia("Email", "FacturaEnvio", $"Falló al enviar la factura: {ex.Message}", "FALLA");
        }

        sw.Stop();
        AppLog.Advertencia("Email", "FacturaEnvio",
            "No se pudo enviar la factura por email.", "FALLA");
        return false;
    }

    // --- Helpers ---

    /// <summary>
    /// Resuelve la ruta de un asset, probando primero la ruta recibida y luego variantes con otras extensiones.
    /// Tolerancia a configuraciones guardadas con una extensión distinta a la del archivo actual.
    /// </summary>
    private static string ResolveAssetPath(string fileName)
    {
        // Looks under Assets in the application's base directory. If the exact name is missing, it
        // tries the same base name with .png, .webp, .jpg and .jpeg in that order. If none exists
        // it returns the first path anyway, so callers must still check that the file exists.
        var primary = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", fileName);
        if (File.Exists(primary))
            return primary;

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
        var candidates = new[] { ".png", ".webp", ".jpg", ".jpeg" };
        foreach (var ext in candidates)
        {
            var candidate = Path.Combine(dir, $"{baseName}{ext}");
            if (File.Exists(candidate))
                return candidate;
        }

        return primary;
    }

    // --- Plantilla HTML ---

    private static string BuildHtml(FacturaEmailDatos d, bool hayNegocio, string tipoDocumento = "comprobante")
    {
        // Every data value is escaped here before interpolation; Fila and the template insert them
        // raw. In the $$ raw string that follows, only double braces interpolate, so the CSS
        // single braces stay literal.
        var comercio = EscaparHtmlBasico(d.NombreComercio ?? "Tu comercio");
        var cliente = EscaparHtmlBasico(d.NombreCliente ?? "");
        var comprobante = EscaparHtmlBasico(d.NumeroComprobante ?? "");
        var fecha = EscaparHtmlBasico(FormatearFechaDocumento(d.Fecha ?? ""));
        var total = EscaparHtmlBasico(FormatearTotalDocumento(d.TotalTexto ?? "", tipoDocumento));
        var tipo = EscaparHtmlBasico(tipoDocumento);
        // The article agrees with the type's gender, e.g. "Te enviamos la nota de crédito" versus
        // "Te enviamos el comprobante".
        var articulo = tipoDocumento.StartsWith("nota", StringComparison.OrdinalIgnoreCase) ? "la" : "el";
        // Only an exact, case-insensitive "cuenta corriente" switches the preheader, intro,
        // callout, card title, closing line and the "Saldo" label.
        var esCuenta = tipoDocumento.Equals("cuenta corriente", StringComparison.OrdinalIgnoreCase);

        var saludo = string.IsNullOrWhiteSpace(cliente) ? "Hola," : $"Hola {cliente},";
        // The preheader goes into a hidden div that mail clients show as preview text next to the
        // subject.
        var preheader = esCuenta
            ? $"El detalle de tu {tipo} en {comercio}."
            : string.IsNullOrWhiteSpace(comprobante)
                ? $"Tu {tipo} de tu compra en {comercio}."
                : $"Tu {tipo} {comprobante} de tu compra en {comercio}.";

        var filasDetalle = string.Empty;
        // Detail rows are added only for non-empty values. If all three are empty, the card shows
        // just its title row.
        if (!string.IsNullOrWhiteSpace(comprobante))
            filasDetalle += Fila("Comprobante", comprobante);
        if (!string.IsNullOrWhiteSpace(fecha))
            filasDetalle += Fila("Fecha", fecha);
        if (!string.IsNullOrWhiteSpace(total))
            filasDetalle += Fila(esCuenta ? "Saldo" : "Total", total);

        // El logo del negocio va dentro de un contenedor blanco explícito (background-color y
        // background-image inline) para que el modo oscuro del cliente de correo no oscurezca el logo.
        var headerNegocio = hayNegocio
            ? $"<div style=\"background-color:#ffffff;background-image:linear-gradient(#ffffff,#ffffff) !important;padding:10px 18px;display:inline-block;border-radius:8px;border:1px solid #e5e7eb;\">" +
              $"<img src=\"cid:{CidNegocio}\" alt=\"{comercio}\" class=\"logo\" style=\"display:block;width:auto;max-height:54px;max-width:240px;margin:0 auto;outline:none;border:0;text-decoration:none;\" /></div>"
            : $"<span style=\"font-size:18px;font-weight:bold;color:#1f2937;\">{comercio}</span>";

        // Tabla externa con width="600" como atributo; la tabla interna "detalle" usa width="100%".
        return $$"""
<!DOCTYPE html>
<html lang="es">
<head>
<meta charset="utf-8" />
<meta name="viewport" content="width=device-width,initial-scale=1" />
<style>
  @media (prefers-color-scheme: dark){
    .wrap{background:#0f172a!important}
    .card{background:#1e293b!important}
    .body{color:#e5e7eb!important}
    .lbl{color:#94a3b8!important}
    .val{color:#f8fafc!important}
    .muted{color:#94a3b8!important}
    .callout{background:#1e293b!important;color:#bfdbfe!important}
  }
  @media (max-width:520px){
    .wrap{width:100%!important;padding:14px!important}
    .logo{max-width:200px!important}
  }
</style>
</head>
<body style="margin:0;padding:24px 12px 32px;background:#f1f5f9;">
  <div style="display:none;max-height:0;overflow:hidden;opacity:0;">{{preheader}}</div>
  <table role="presentation" class="wrap" width="600" align="center" cellpadding="0" cellspacing="0" style="width:100%;max-width:600px;background:#ffffff;border-radius:12px;">
    <tr>
      <td style="text-align:center;padding:22px 20px 14px;border-bottom:1px solid #e5e7eb;">
        {{headerNegocio}}
      </td>
    </tr>
    <tr>
      <td class="body" style="padding:24px 24px 8px;color:#1f2937;font-family:Segoe UI,Arial,sans-serif;">
        <p style="margin:0 0 12px;font-size:15px;">{{saludo}}</p>
        <p style="margin:0 0 18px;font-size:15px;">
          {{(esCuenta
              ? $"Te enviamos el detalle de tu {tipo} en <b>{comercio}</b>."
              : $"Te enviamos {articulo} {tipo} de tu compra en <b>{comercio}</b>.")}}
        </p>
        <table role="presentation" class="callout" width="100%" cellpadding="0" cellspacing="0" style="background:#eff6ff;border-radius:8px;margin:0 0 18px;">
          <tr>
            <td style="padding:12px 14px;font-size:13px;color:#1e3a8a;">
              {{(esCuenta
                  ? "Abrí el PDF adjunto para ver el detalle de movimientos y tu saldo."
                  : "Abrí el PDF adjunto para ver tu comprobante completo.")}}
            </td>
          </tr>
        </table>
        <table role="presentation" class="card" width="100%" cellpadding="0" cellspacing="0" style="background:#f8fafc;border-radius:8px;overflow:hidden;font-size:14px;width:100%;">
          <tr>
            <td style="padding:10px 14px;font-weight:600;" colspan="2">{{(esCuenta ? "Resumen de la cuenta" : "Detalle del comprobante")}}</td>
          </tr>
          {{filasDetalle}}
        </table>
      </td>
    </tr>
    <tr>
      <td class="muted" style="padding:18px 24px 12px;font-size:13px;color:#64748b;font-family:Segoe UI,Arial,sans-serif;">
        {{(esCuenta ? "Ante cualquier duda sobre tu cuenta, respondé este correo o comunicate con el comercio." : "Gracias por tu compra.")}}
      </td>
    </tr>
    <tr>
      <td class="muted" style="text-align:center;padding:16px 20px;border-top:1px solid #e5e7eb;font-size:12px;color:#64748b;font-family:Segoe UI,Arial,sans-serif;">
        Enviado con PRIRATO · Software para comercios · comercio-soft.example
      </td>
    </tr>
  </table>
</body>
            </html>
""";
    }

    /// <summary>
    /// Las fechas de movimientos de cuenta corriente vienen de SQLite como ISO-8601 UTC
    /// (ej. "2026-07-24T13:40:00.0000000Z"). Para el cliente final las convertimos a hora local
    /// y al formato habitual "dd/MM/yyyy HH:mm". Si el valor no se puede interpretar como una
    /// fecha, se devuelve tal cual.
    /// </summary>
    private static string FormatearFechaDocumento(string valor)
    {
        // Only text containing 'T' is parsed, so values already like "dd/MM/yyyy" pass through
        // unchanged. A trailing Z is converted from UTC to local time, while AssumeLocal applies
        // when no offset is given.
        var texto = valor.Trim();
        if (texto.Length == 0)
            return string.Empty;

        if (texto.Contains('T', StringComparison.Ordinal)
            && DateTime.TryParse(
                texto,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal | DateTimeStyles.AllowWhiteSpaces,
                out var fecha))
        {
            // Produces day/month/year with a 24-hour time, using es-AR formatting.
            return fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("es-AR"));
        }

        return texto;
    }

    /// <summary>
    /// Las notas de crédito llegan con total "- $ ...", porque en el sistema representan un
    /// descuento del saldo. En el documento que recibe el cliente se muestra como crédito
    /// (sin el signo negativo).
    /// </summary>
    private static string FormatearTotalDocumento(string valor, string tipoDocumento)
    {
        var texto = valor.Trim();
        if (texto.Length == 0)
            return string.Empty;

        // Only types starting with "nota" lose the sign, so "- $ 1.234,50" becomes "$ 1.234,50";
        // other types keep whatever sign they arrive with.
        if (tipoDocumento.StartsWith("nota", StringComparison.OrdinalIgnoreCase))
        {
            texto = texto.TrimStart();
            if (texto.StartsWith("-", StringComparison.Ordinal))
                texto = texto[1..].TrimStart();
        }

        return texto;
    }

    private static string Fila(string etiqueta, string valor)
    {
        // The label and value are inserted without escaping, so callers must pass text that has
        // already been escaped.
        return $"""
<tr>
        <td class="lbl" style="padding:8px 14px;border-top:1px solid #eef2f7;color:#64748b;">{etiqueta}</td>
        <td class="val" style="padding:8px 14px;border-top:1px solid #eef2f7;text-align:right;font-weight:600;color:#1f2937;">{valor}</td>
      </tr>
""";
    }

    /// <summary>
    /// Escape replaces &lt;, &gt;, &amp;, " and ', and any null result is turned into an empty
    /// string.
    /// </summary>
    private static string EscaparHtmlBasico(string valor) => SecurityElement.Escape(valor) ?? string.Empty;
}
