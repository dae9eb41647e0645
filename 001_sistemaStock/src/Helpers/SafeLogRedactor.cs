using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace sistemaStock.Helpers;

/// <summary>
/// Quita secretos de lo que va a los logs e incidentes: claves, contraseñas, tokens, cadenas de
/// conexión y claves de licencia; los identificadores quedan enmascarados.
/// </summary>
public static class SafeLogRedactor
{
    private const string Redacted = "[REDACTED]";
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(200);

    // Fragmentos de nombres de campo que siempre llevan secretos (se comparan sin mayúsculas,
    // quitando "_", "-" y espacios).
    private static readonly string[] SensitiveFragments =
    {
        "password", "passwd", "pwd", "contrasena", "contraseña", "clave", "secret", "token",
        "apikey", "authorization", "cookie", "privatekey", "credential", "pfx", "licensekey"
    };

    private static readonly Regex KeyValuePattern = new(
        @"(?i)(""?(?:[\w.-]*(?:password|passwd|pwd|contrase(?:n|ñ)a|clave|secret|token|api[_-]?key|authorization|licen[cs]e[_-]?key)[\w.-]*)""?\s*[:=]\s*)(""[^""]*""|'[^']*'|[^\s;,&""']+)",
        RegexOptions.CultureInvariant, Timeout);

    private static readonly Regex BearerPattern = new(
        @"(?i)\b(Bearer|Basic)\s+[A-Za-z0-9._~+/=-]{8,}", RegexOptions.CultureInvariant, Timeout);

    private static readonly Regex GoogleKeyPattern = new(
        @"\bAIza[0-9A-Za-z_-]{20,}", RegexOptions.CultureInvariant, Timeout);

    private static readonly Regex UrlCredentialsPattern = new(
        @"(?i)\b([a-z][a-z0-9+.-]*://)[^/\s:@]+:[^/\s@]+@", RegexOptions.CultureInvariant, Timeout);

    /// <summary>
    /// True cuando el nombre del campo indica un secreto, p. ej. "DbPassword", "api_key",
    /// "Authorization".
    /// </summary>
    public static bool IsSensitiveField(string? fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName)) return false;
        var normalized = new string(fieldName.Where(c => c != '_' && c != '-' && c != ' ').ToArray())
            .ToLowerInvariant();
        return SensitiveFragments.Any(normalized.Contains);
    }

    /// <summary>
    /// Reemplaza por [REDACTED] los valores de pares clave=valor / "clave": "valor" sensibles,
    /// tokens Bearer/Basic, claves de API de Google y usuario:clave dentro de URLs. Si el texto
    /// no puede revisarse a tiempo se devuelve un aviso en lugar del texto.
    /// </summary>
    public static string RedactText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        try
        {
            var result = KeyValuePattern.Replace(text, m => m.Groups[1].Value + Redacted);
            result = BearerPattern.Replace(result, m => m.Groups[1].Value + " " + Redacted);
            result = GoogleKeyPattern.Replace(result, Redacted);
            result = UrlCredentialsPattern.Replace(result, m => m.Groups[1].Value + Redacted + "@");
            return result;
        }
        catch (RegexMatchTimeoutException)
        {
            return "[Contenido omitido: no pudo sanearse de forma segura]";
        }
    }

    /// <summary>
    /// Deja ver solo los últimos <paramref name="visibleChars"/> caracteres: "ABCDEF123456" con 4
    /// da "***3456". Un valor vacío da "-" y uno demasiado corto, "***".
    /// </summary>
    public static string MaskIdentifier(string? value, int visibleChars = 4)
    {
        if (string.IsNullOrWhiteSpace(value)) return "-";
        var trimmed = value.Trim();
        visibleChars = Math.Max(0, visibleChars);
        if (trimmed.Length <= visibleChars * 2) return "***";
        return "***" + trimmed.Substring(trimmed.Length - visibleChars);
    }

    /// <summary>
    /// Primer bloque y últimos cuatro caracteres de la clave: "ABCD-EFGH-IJKL-MNOP" da
    /// "ABCD-***-MNOP".
    /// </summary>
    public static string MaskLicenseKey(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return "-";
        var trimmed = licenseKey.Trim();
        if (trimmed.Length <= 8) return "***";
        int dash = trimmed.IndexOf('-');
        var prefix = dash > 0 && dash <= 6 ? trimmed.Substring(0, dash + 1) : trimmed.Substring(0, 4);
        return prefix + "***" + (prefix.EndsWith('-') ? "-" : string.Empty) + trimmed.Substring(trimmed.Length - 4);
    }

    /// <summary>
    /// Valor de un campo JSON para el log: los secretos se ocultan, licencias e identificadores
    /// se enmascaran y el resto pasa por <see cref="RedactText"/>.
    /// </summary>
    public static string MaskJsonField(string key, string? rawValue)
    {
        if (rawValue is null) return string.Empty;
        var normalized = (key ?? string.Empty).Replace("_", string.Empty).ToLowerInvariant();
        if (normalized.Contains("license") || normalized.Contains("licencia")) return MaskLicenseKey(rawValue);
        if (IsSensitiveField(key)) return Redacted;
        if (normalized.EndsWith("id") || normalized.Contains("device") || normalized.Contains("email"))
            return MaskIdentifier(rawValue, 4);
        return RedactText(rawValue);
    }
}
