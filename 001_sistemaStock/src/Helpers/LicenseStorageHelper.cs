using System.Security.Cryptography;
using System.Text;

namespace sistemaStock.Helpers;

/// <summary>
/// La clave de licencia (completa o demo) guardada en este equipo, cifrada con DPAPI del usuario
/// actual en %LocalAppData%\prirato\license.dat.
/// </summary>
internal static class LicenseStorageHelper
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("prirato.license.key.v1");

    private static string LicensePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "prirato", "license.dat");

    public static void SaveLicense(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("La clave de licencia está vacía.", nameof(key));

        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), Entropy, DataProtectionScope.CurrentUser);
        ConfigSecurity.WriteAtomicWithBackup(LicensePath, bytes);
    }

    /// <summary>La clave guardada, o null si no hay ninguna o no se puede descifrar en este equipo.</summary>
    public static string? LoadLicense()
    {
        foreach (var path in new[] { LicensePath, LicensePath + ".bak" })
        {
            try
            {
                if (!File.Exists(path)) continue;
                var key = Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser)).Trim();
                if (key.Length > 0) return key;
            }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
            {
                AppLog.Advertencia("Licencia", "LeerLicenciaLocal", "No se pudo leer la licencia guardada.",
                    resultado: "FALLA", extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name });
            }
        }

        return null;
    }

    public static void DeleteLicense()
    {
        foreach (var path in new[] { LicensePath, LicensePath + ".bak" })
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Advertencia("Licencia", "BorrarLicenciaLocal", "No se pudo borrar la licencia guardada.",
                    resultado: "FALLA", extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name });
            }
        }
    }
}
