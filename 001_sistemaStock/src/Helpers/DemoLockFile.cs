using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace sistemaStock.Helpers;

/// <summary>
/// Lectura y escritura del archivo de bloqueo del modo prueba.
/// </summary>
/// <remarks>
/// El contenido va cifrado con DPAPI del usuario actual y empieza con el
/// deviceId del equipo; si no coincide, se marca como alterado.
/// </remarks>
internal static class DemoLockFile {
    /// <summary>
    /// Lectura: principal y, si no se puede, el respaldo <c>.bak</c>. Devuelve
    /// <c>true</c> si había señal del modo en alguno de los dos y
    /// <paramref name="tampered"/> si el payload no coincide con este equipo.
    /// </summary>
    internal static bool Read(string path, byte[] entropy, string deviceId, out bool tampered) {
        tampered = false;
        string bak = path + ".bak";
        // With neither file present the mode never ran here, so there is no signal and nothing is
        // marked as tampered.
        if (!File.Exists(path) && !File.Exists(bak)) {
            return false;
        }
        // The backup is tried only when the main file is missing or cannot be decrypted.
        if (TryReadPayload(path, entropy, out string? payload) || TryReadPayload(bak, entropy, out payload)) {
            // The payload must begin with this device's id, compared ordinally, so a copied file
            // from another machine counts as tampered.
            tampered = !payload.StartsWith(deviceId, StringComparison.Ordinal);
            return true;
        }

        // El archivo está pero no se puede leer: dañado o cifrado por otro
        // usuario o equipo. Ante la duda, se considera alterado.
        tampered = true;
        return true;
    }

    /// <summary>Escritura: principal con <c>.bak</c> por reemplazo atómico y oculto.</summary>
    internal static bool TryWrite(string path, string payload, byte[] entropy, out string? errorMessage) {
        errorMessage = null;
        try {
            // GetFullPath makes sure a bare file name still has a directory, so the null-forgiving
            // operator holds.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // The read-only attribute from an earlier write is cleared first, or replacing the
            // file would fail.
            ClearAttributes(path);
            ClearAttributes(path + ".bak");

            // The entropy has to match on read as well; a different value makes Unprotect fail and
            // the file counts as tampered.
            byte[] bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(payload), entropy, DataProtectionScope.CurrentUser);
            ConfigSecurity.WriteAtomicWithBackup(path, bytes);

            // The backup attribute is set on its own after the main file's, because the backup may
            // not exist and a failure there should not fail the write.
            File.SetAttributes(path, FileAttributes.ReadOnly | FileAttributes.Hidden);
            try {
                if (File.Exists(path + ".bak")) {
                    File.SetAttributes(path + ".bak", FileAttributes.ReadOnly | FileAttributes.Hidden);
                }
            } catch {
                // No-op
            }
            return true;
        } catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException) {
            errorMessage = ex.Message;
            return false;
        }
    }

    private static bool TryReadPayload(string path, byte[] entropy, out string payload) {
        // Callers read payload only when true is returned.
        payload = null!;
        try {
            if (!File.Exists(path)) {
                return false;
            }
            // Unprotect with CurrentUser fails for a file written by another user, and that
            // failure lands in the catch as unreadable.
            byte[] unprotected = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
            payload = Encoding.UTF8.GetString(unprotected);
            return true;
        } catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    private static void ClearAttributes(string path) {
        try {
            if (File.Exists(path)) {
                File.SetAttributes(path, FileAttributes.Normal);
            }
        } catch {
            // No-op
        }
    }
}
