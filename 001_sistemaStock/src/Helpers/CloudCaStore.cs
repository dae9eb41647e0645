using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace sistemaStock.Helpers;

/// <summary>
/// Persistencia de la CA pública de PRIRATO Nube recibida en el handshake.
///
/// - Carpeta: LocalApplicationData\JalraFen\PRIRATO\certs.
/// - Archivo: certs/prirato_ca_{alias_sanitizado}.pem ("cloud" si falta el alias).
/// - Idempotente: si existe y es idéntico → sin cambios; distinto (rotación) → se escribe el nuevo.
/// - Devuelve la ruta guardada, o null si el PEM no contiene un certificado válido.
/// </summary>
public static class CloudCaStore
{
    /// <summary>
    /// Per-user local data folder, so each Windows account keeps its own certificates and nothing
    /// needs admin rights.
    /// </summary>
    public static string GetCertsDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalraFen", "PRIRATO", "certs");

    public static string NormalizeAliasForFileName(string? alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) return "cloud";
        // Every character outside letters, digits, underscore and hyphen becomes "_", so "
        // my.alias " gives "my_alias" and path separators can never reach the file name.
        var sanitized = Regex.Replace(alias.Trim(), @"[^a-zA-Z0-9_\-]", "_");
        return string.IsNullOrWhiteSpace(sanitized) ? "cloud" : sanitized;
    }

    public static string? Save(string? alias, string? caPem, string? directory = null)
    {
        if (string.IsNullOrWhiteSpace(caPem) || !IsCertificate(caPem)) return null; // sin CA válida → no crear archivo placebo

        var dir = directory ?? GetCertsDirectory();
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "prirato_ca_" + NormalizeAliasForFileName(alias) + ".pem");
        // Writes only when the file is missing or its text differs ordinally, so a repeated
        // handshake leaves the file untouched and a rotated CA replaces it.
        if (!File.Exists(path) || !string.Equals(File.ReadAllText(path), caPem, StringComparison.Ordinal))
            File.WriteAllText(path, caPem);
        return path;
    }

    private static bool IsCertificate(string pem)
    {
        const string begin = "-----BEGIN CERTIFICATE-----";
        const string end = "-----END CERTIFICATE-----";
        var start = pem.IndexOf(begin, StringComparison.Ordinal);
        // The END marker is searched only after BEGIN, so an END that comes earlier does not count
        // as a match.
        var finish = start < 0 ? -1 : pem.IndexOf(end, start, StringComparison.Ordinal);
        if (start < 0 || finish < 0) return false;
        try
        {
            // Only the text between the first BEGIN/END pair is decoded, with whitespace and line
            // breaks stripped; any bundled extra certificates are ignored here but the whole PEM
            // is still saved.
            var base64 = Regex.Replace(pem.Substring(start + begin.Length, finish - start - begin.Length), @"\s", string.Empty);
            using var certificate = new X509Certificate2(Convert.FromBase64String(base64));
            return true;
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }
}
