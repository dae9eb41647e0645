using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace sistemaStock.Helpers;

/// <summary>
/// Resultado de leer un archivo de secretos. <see cref="Json"/> sólo viene con
/// <see cref="SecretsFileReadStatus.Ok"/> o <see cref="SecretsFileReadStatus.RecoveredFromBackup"/>;
/// <see cref="QuarantinePath"/> indica dónde quedó el archivo dañado.
/// </summary>
internal sealed record SecretsFileReadResult(
    SecretsFileReadStatus Status,
    string? Json,
    UnreadableSecretsKind Kind = UnreadableSecretsKind.None,
    string? QuarantinePath = null);

/// <summary>
/// Lectura y escritura del archivo de secretos (#585/F-2). Un archivo cifrado
/// que DPAPI ya no puede descifrar no es un dato recuperable en silencio:
/// antes se parseaba como «sin claves» y al guardar encima se perdían las que
/// aún había. La lectura lo distingue de un archivo inexistente, cuarentena el
/// original y recupera el <c>.bak</c> si descifra. El reloj inyectado vuelve
/// el nombre de la cuarentena determinístico de probar.
/// </summary>
internal static class ProtectedSecretsFile
{
    internal static string BackupPath(string path) => path + ".bak";

    /// <summary>
    /// Lee el archivo: lo descifra <paramref name="unprotect"/> y el contenido
    /// debe parsear como JSON. Si no, lo pone en cuarentena e intenta el
    /// <c>.bak</c>.
    /// </summary>
    public static SecretsFileReadResult Read(string path, Func<byte[], byte[]> unprotect, DateTime now)
    {
        if (!File.Exists(path))
        {
            // Sin archivo principal se intenta igual el `.bak`: dejar el dato
            // sólo ahí aislaría al perfil para siempre.
            var fromMissing = TryRestoreBackup(path, unprotect);
            // A readable backup is written back as the main file, so the next read finds it there.
            // Otherwise the result is Missing.
            return fromMissing != null
                ? new SecretsFileReadResult(SecretsFileReadStatus.RecoveredFromBackup, fromMissing)
                : new SecretsFileReadResult(SecretsFileReadStatus.Missing, null);
        }
        byte[] encrypted;
        try
        {
            encrypted = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No se cuarentena: un archivo al que no se accede no es un archivo dañado.
            return new SecretsFileReadResult(SecretsFileReadStatus.Unavailable, null);
        }

        if (TryDecode(encrypted, unprotect, out var json, out var kind))
        {
            return new SecretsFileReadResult(SecretsFileReadStatus.Ok, json);
        }

        // The damaged file must be moved away first, because restoring the backup writes to this
        // same path.
        var destination = Quarantine(path, now);
        if (destination == null)
        {
            // No pudo apartarse: se informa como no disponible.
            return new SecretsFileReadResult(SecretsFileReadStatus.Unavailable, null, kind);
        }

        var recovered = TryRestoreBackup(path, unprotect);
        // Kind and destination describe the primary file's failure even when the backup is
        // recovered.
        return recovered != null
            ? new SecretsFileReadResult(SecretsFileReadStatus.RecoveredFromBackup, recovered, kind, destination)
            : new SecretsFileReadResult(SecretsFileReadStatus.Unreadable, null, kind, destination);
    }

    /// <summary>
    /// Cifra y escribe. Si el archivo ya existe lo reemplaza con
    /// <see cref="File.Replace"/> y conserva su copia previa en el <c>.bak</c>.
    /// </summary>
    public static void Write(string path, string json, Func<byte[], byte[]> protect)
        => WriteBytes(path, protect(Encoding.UTF8.GetBytes(json)), keepBackup: true);

    private static void WriteBytes(string path, byte[] encrypted, bool keepBackup)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // El contenido se escribe y se baja a disco en un temporal antes de
        // tocar el archivo real.
        var tempPath = path + ".tmp";
        // The ".tmp" name is fixed. FileMode.Create overwrites one left over by an interrupted
        // write.
        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None,
                   bufferSize: 4096, options: FileOptions.WriteThrough))
        {
            stream.Write(encrypted, 0, encrypted.Length);
            stream.Flush(flushToDisk: true);
        }

        // A first write creates no .bak.
        if (!File.Exists(path))
        {
            File.Move(tempPath, path);
            return;
        }

        if (!keepBackup)
        {
            // Una copia sólo corre el riesgo de convertirse en un `.bak` falso.
            File.Move(tempPath, path, overwrite: true);
            return;
        }

        try
        {
            // Replace moves the current file to the .bak and the temp file into its place.
            // ignoreMetadataErrors keeps a failed attribute or ACL copy from aborting it.
            File.Replace(tempPath, path, BackupPath(path), ignoreMetadataErrors: true);
        }
        catch (Exception ex) when (ex is IOException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            // Si el destino es de un sistema que no soporta el reemplazo atómico
            // (share de red, driver virtual), no se abandona el guardado: se
            // copia el archivo actual al `.bak` —lo mismo que haría el Replace—
            // y se mueve el temporal encima.
            WriteFlushed(BackupPath(path), File.ReadAllBytes(path));
            // The .bak is written before the move, so a crash in between still leaves the old
            // content in the .bak.
            File.Move(tempPath, path, overwrite: true);
        }
    }

    /// <summary>
    /// Because a first write creates no .bak, the new bytes are also written as the backup. Later
    /// writes leave the previous version there.
    /// </summary>
    internal static void WriteBytesWithBackup(string path, byte[] encrypted)
    {
        WriteBytes(path, encrypted, keepBackup: true);
        var backupPath = BackupPath(path);
        if (!File.Exists(backupPath))
        {
            WriteFlushed(backupPath, encrypted);
        }
    }

    internal static T? ReadWithBackup<T>(string path, Func<byte[], T?> tryDecode, DateTime now, out bool recoveredFromBackup)
        where T : class
    {
        recoveredFromBackup = false;
        var primaryBytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
        if (primaryBytes != null)
        {
            var primary = TryDecodeBytes(primaryBytes, tryDecode);
            if (primary != null)
            {
                return primary;
            }
        }

        var backupPath = BackupPath(path);
        byte[]? backupBytes;
        try
        {
            backupBytes = File.Exists(backupPath) ? File.ReadAllBytes(backupPath) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        if (backupBytes == null)
        {
            return null;
        }

        var recovered = TryDecodeBytes(backupBytes, tryDecode);
        if (recovered == null)
        {
            return null;
        }

        // Si el primario existe y no pudo apartarse a cuarentena, no se pisa:
        // se devuelve lo recuperado sin restaurarlo.
        if (primaryBytes != null && Quarantine(path, now) == null)
        {
            return recovered;
        }

        // The backup bytes become the primary without keepBackup, so the .bak itself stays
        // untouched.
        WriteBytes(path, backupBytes, keepBackup: false);
        // Set only when the restore was written. After a failed quarantine, data is returned with
        // this still false.
        recoveredFromBackup = true;
        return recovered;
    }

    private static T? TryDecodeBytes<T>(byte[] bytes, Func<byte[], T?> tryDecode)
        where T : class
    {
        // Empty or all-zero buffers count as undecodable, and tryDecode is not called for them.
        return bytes.Length != 0 && bytes.Any(static b => b != 0) ? tryDecode(bytes) : null;
    }

    /// <summary>Escribe y baja a disco todos los bytes del archivo.</summary>
    private static void WriteFlushed(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 4096, options: FileOptions.WriteThrough);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(flushToDisk: true);
    }

    private static bool TryDecode(byte[] bytes, Func<byte[], byte[]> unprotect, out string? json, out UnreadableSecretsKind kind)
    {
        json = null;
        if (bytes.Length == 0)
        {
            kind = UnreadableSecretsKind.Empty;
            return false;
        }
        // Archivo de ceros: un volcado de error de disco, no un archivo
        // gestionado por esta app.
        if (bytes.All(static b => b == 0))
        {
            kind = UnreadableSecretsKind.ZeroFilled;
            return false;
        }

        try
        {
            var text = Encoding.UTF8.GetString(unprotect(bytes));
            // "basura" descifra y no es nada: sin validar, quedaría como perfil
            // válido en vez de marcarse corrupto.
            JsonDocument.Parse(text).Dispose();
            json = text;
            kind = UnreadableSecretsKind.None;
            return true;
        }
        catch (Exception ex) when (LocalDataPortability.IsDpapiInvalidData(ex))
        {
            kind = UnreadableSecretsKind.NotPortable;
            return false;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or ArgumentException)
        {
            kind = UnreadableSecretsKind.Other;
            return false;
        }
    }

    /// <summary>
    /// El backup se lee y se descifra <b>antes</b> de tocar el original: un
    /// backup ilegible deja el archivo tal como está y nada se restaura.
    /// </summary>
    private static string? TryRestoreBackup(string path, Func<byte[], byte[]> unprotect)
    {
        var backupPath = BackupPath(path);
        try
        {
            if (!File.Exists(backupPath))
            {
                return null;
            }
            var backup = File.ReadAllBytes(backupPath);
            if (!TryDecode(backup, unprotect, out var json, out _))
            {
                return null;
            }
            // keepBackup is false, so the .bak stays as it is and afterwards holds the same bytes
            // as the restored file.
            WriteBytes(path, backup, keepBackup: false);
            return json;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Nombre de cuarentena con sufijo único: si el mismo archivo vuelve a
    /// romperse, no se pisa una cuarentena anterior.
    /// </summary>
    private static string? Quarantine(string path, DateTime now)
    {
        // The stamp has one-second resolution. Repeated quarantines within one second get "-2",
        // "-3" and so on, as in path.corrupt-yyyyMMdd-HHmmss-2.
        var stamp = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var destination = path + ".corrupt-" + stamp;
        var sync = 2;
        while (File.Exists(destination))
        {
            destination = path + ".corrupt-" + stamp + "-" + (sync++);
        }

        try
        {
            // A failed move returns null, and callers then leave the original where it is.
            File.Move(path, destination);
            return destination;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
