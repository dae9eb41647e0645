/*
 * Turns paths, secrets, URLs and tenant aliases into less revealing forms before they reach logs.
 * A path keeps only its file name, with a Temp or AppData prefix when it lies under the temp
 * folder or local application data. A value keeps a few characters at each end around ***, and a
 * URL loses its query and fragment.
 */
using System;
using System.IO;

namespace sistemaStock.Helpers;

public static class LogSanitizer
{
    public static string SafePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        var fileName = Path.GetFileName(path);
        try
        {
            var tempPath = Path.GetTempPath();
            // Temp is checked before local AppData, so a path under both is labelled Temp.
            if (!string.IsNullOrWhiteSpace(tempPath) &&
                path.StartsWith(tempPath, StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine("Temp", fileName);
            }

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(appData) &&
                path.StartsWith(appData, StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine("AppData", fileName);
            }
        }
        catch
        {
            // No-op: usar nombre de archivo si no se puede resolver un prefijo.
        }

        return fileName;
    }

    /// <summary>
    /// Trims first, then masks. With the defaults, "abcdefgh" becomes "ab***gh", while a trimmed
    /// value of four characters or fewer becomes just "***".
    /// </summary>
    public static string MaskValue(string value, int keepStart = 2, int keepEnd = 2)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        var length = trimmed.Length;
        if (length <= keepStart + keepEnd)
        {
            return "***";
        }

        var start = trimmed.Substring(0, keepStart);
        var end = trimmed.Substring(length - keepEnd, keepEnd);
        return start + "***" + end;
    }

    public static string MaskAlias(string alias) => MaskValue(alias);

    public static string MaskDbName(string name) => MaskValue(name, 1, 1);

    public static string MaskToken(string token) => MaskValue(token, 3, 3);

    public static string SanitizeUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        // Text that is not an absolute URI is cut at its first '?'. A '?' at index 0 leaves the
        // text unchanged, because idx must be greater than zero.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var idx = url.IndexOf('?');
            return idx > 0 ? url[..idx] : url;
        }

        var builder = new UriBuilder(uri)
        {
            Query = string.Empty,
            Fragment = string.Empty
        };

        // Keeps scheme, host, port and path; the query and fragment were already cleared above.
        return builder.Uri.GetLeftPart(UriPartial.Path);
    }

    /// <summary>
    /// Oculta el alias del tenant dentro de una URL
    /// (.../tenants/&lt;alias&gt;/...) para no trasladarlo
    /// a los logs. Conserva solo '***' como marcador.
    /// </summary>
    public static string RedactTenantInUrl(string url, string alias)
    {
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(alias))
        {
            // A null url yields an empty string; a blank alias returns the url unchanged.
            return url ?? string.Empty;
        }

        // Matching ignores case. The form with a trailing slash is tried first, so a middle path
        // segment is replaced whole. Only if that fails is the form without the slash replaced,
        // which covers an alias at the end of the URL.
        var marker = "/tenants/" + alias + "/";
        if (url.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return url.Replace(marker, "/tenants/***/", StringComparison.OrdinalIgnoreCase);
        }

        var suffix = "/tenants/" + alias;
        return url.IndexOf(suffix, StringComparison.OrdinalIgnoreCase) >= 0
            ? url.Replace(suffix, "/tenants/***", StringComparison.OrdinalIgnoreCase)
            : url;
    }
}
