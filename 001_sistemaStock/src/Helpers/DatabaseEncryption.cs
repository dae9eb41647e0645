/*
 * Keeps a 32-byte database key on disk under Windows DPAPI and encrypts or decrypts whole files
 * with it. GetOrCreateKey either reads the existing key through ReadExistingKey, or generates a
 * random key and stores it with WriteProtectedKey. ReadExistingKey lets ProtectedSecretsFile fall
 * back to a backup copy, and creates that backup when it is missing. Opening a stored key tries
 * DPAPI CurrentUser, then LocalMachine, then accepts a raw 32-byte file. Files are written as
 * AES-GCM; decryption tries that first and falls back to an AES-CBC layout, and the Safe variants
 * write through a .tmp file that replaces the target only after success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace sistemaStock.Helpers
{
    internal static class DatabaseEncryption
    {
        /// <summary>
        /// Recognises a truncated legacy CBC file by matching the exception message in English or
        /// Spanish. A null exception or any other message gives false, so DecryptFile lets that
        /// error propagate unchanged.
        /// </summary>
        private static bool IsIncompleteLegacyBlockError(CryptographicException ex)
        {
            if (ex == null)
            {
                return false;
            }

            var message = ex.Message ?? string.Empty;
            return message.IndexOf("not a complete block", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("no es un bloque completo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("Length of the data to decrypt", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// ReadWithBackup uses TryUnprotectStoredKey to check candidate key data, and usedBackup
        /// reports whether the backup copy supplied the result.
        /// </summary>
        public static byte[] ReadExistingKey(string keyPath)
        {
            var recovered = ProtectedSecretsFile.ReadWithBackup<byte[]>(keyPath, TryUnprotectStoredKey, DateTime.Now, out var usedBackup);
            if (recovered != null)
            {
                // A key recovered from the backup is only logged as a warning. A key read from the
                // main file also ensures a backup copy exists for later reads.
                if (usedBackup)
                {
                    AppLog.Advertencia(
                        "CifradoDB",
                        nameof(ReadExistingKey),
                        "dbkey.dat estaba dañado o ausente: se restauró desde su copia de respaldo.",
                        "RECUPERADO",
                        null,
                        null,
                        null,
                        null,
                        new Dictionary<string, string>
                        {
                            ["Archivo"] = Path.GetFileName(keyPath)
                        });
                }
                else
                {
                    AppLog.Info(
                        "CifradoDB",
                        nameof(ReadExistingKey),
                        "Intento de lectura de clave local.",
                        "OK",
                        null,
                        null,
                        null,
                        null,
                        new Dictionary<string, string>
                        {
                            ["Archivo"] = Path.GetFileName(keyPath)
                        });
                    EnsureKeyBackup(keyPath);
                }

                return recovered;
            }

            // Neither copy produced a key. A missing main file becomes FileNotFoundException.
            // Otherwise the file is read again and unprotected directly, so the caller gets the
            // real CryptographicException (empty file, all zeros, or DPAPI failure) instead of a
            // null.
            if (!File.Exists(keyPath))
            {
                throw new FileNotFoundException("No se encontró el archivo de clave.", keyPath);
            }

            var storedKey = File.ReadAllBytes(keyPath);
            AppLog.Info(
                "CifradoDB",
                nameof(ReadExistingKey),
                "Intento de lectura de clave local.",
                "OK",
                null,
                null,
                null,
                null,
                new Dictionary<string, string>
                {
                    ["Archivo"] = Path.GetFileName(keyPath),
                    ["Bytes"] = storedKey.Length.ToString()
                });

            return UnprotectStoredKey(storedKey);
        }

        /// <summary>
        /// Does nothing if a backup already exists, so this method never overwrites one. The copy
        /// goes to a .tmp file with write-through and Flush(true) before the rename, so the backup
        /// name never points at a half-written file. IO and access errors remove the temp file and
        /// are only logged; other exceptions propagate.
        /// </summary>
        private static void EnsureKeyBackup(string keyPath)
        {
            var backup = ProtectedSecretsFile.BackupPath(keyPath);
            if (File.Exists(backup))
            {
                return;
            }

            var tempPath = backup + ".tmp";
            try
            {
                var bytes = File.ReadAllBytes(keyPath);
                using (var stream = new FileStream(
                    tempPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // File.Move fails if the backup appeared in the meantime, and that IOException is
                // handled by the catch below.
                File.Move(tempPath, backup);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }

                AppLog.Advertencia(
                    "CifradoDB",
                    nameof(EnsureKeyBackup),
                    "No se pudo crear la copia de respaldo de dbkey.dat.",
                    "WARN",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        ["Archivo"] = Path.GetFileName(keyPath),
                        ["ExceptionType"] = ex.GetType().Name
                    });
            }
        }

        /// <summary>
        /// Turns a CryptographicException into null so ReadWithBackup can test key data without
        /// handling exceptions. Other exception types still escape.
        /// </summary>
        private static byte[] TryUnprotectStoredKey(byte[] storedKey)
        {
            try
            {
                return UnprotectStoredKey(storedKey);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the key directory, then reads the existing key if either the main file or its
        /// backup exists. A FileNotFoundException is swallowed only while the main file is still
        /// absent. That covers the file vanishing after the check, and the case where only a backup
        /// exists and it yields no key; both fall through to generating a new key. Other read
        /// failures propagate.
        /// </summary>
        public static byte[] GetOrCreateKey(string keyPath)
        {
            var keyDir = Path.GetDirectoryName(keyPath);
            if (!string.IsNullOrEmpty(keyDir))
            {
                Directory.CreateDirectory(keyDir);
            }

            if (File.Exists(keyPath) || File.Exists(ProtectedSecretsFile.BackupPath(keyPath)))
            {
                AppLog.Info(
                    "CifradoDB",
                    nameof(GetOrCreateKey),
                    "Se encontró archivo de clave existente.",
                    "OK",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        ["Archivo"] = Path.GetFileName(keyPath)
                    });

                try
                {
                    return ReadExistingKey(keyPath);
                }
                catch (FileNotFoundException) when (!File.Exists(keyPath))
                {
                    // The main file became unavailable between the existence check and read.
                }
            }

            // 32 bytes from the system random generator make an AES-256 key. The key is written
            // before it is returned, so if writing throws, no key is returned.
            using var rng = RandomNumberGenerator.Create();
            var key = new byte[32];
            rng.GetBytes(key);

            WriteProtectedKey(keyPath, key);
            AppLog.Info(
                "CifradoDB",
                nameof(GetOrCreateKey),
                "Se generó una nueva clave de base de datos.",
                "OK",
                null,
                null,
                null,
                null,
                new Dictionary<string, string>
                {
                    ["Archivo"] = Path.GetFileName(keyPath)
                });

            return key;
        }

        /// <summary>
        /// Encrypts the key with DPAPI for the current Windows user, with no extra entropy, and
        /// hands only the protected bytes to WriteBytesWithBackup.
        /// </summary>
        public static void WriteProtectedKey(string keyPath, byte[] key)
        {
            var keyDir = Path.GetDirectoryName(keyPath);
            if (!string.IsNullOrEmpty(keyDir))
            {
                Directory.CreateDirectory(keyDir);
            }

            var protectedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
            ProtectedSecretsFile.WriteBytesWithBackup(keyPath, protectedKey);

            AppLog.Info(
                "CifradoDB",
                nameof(WriteProtectedKey),
                "Clave protegida y guardada.",
                "OK",
                null,
                null,
                null,
                null,
                new Dictionary<string, string>
                {
                    ["Archivo"] = Path.GetFileName(keyPath),
                    ["Scope"] = DataProtectionScope.CurrentUser.ToString()
                });
        }

        /// <summary>
        /// Rejects an empty file, or one whose bytes are all zero, before trying DPAPI with
        /// CurrentUser and then LocalMachine. Each failure is logged with its message. ultimoError
        /// ends up holding the LocalMachine failure and becomes the inner exception if nothing
        /// works.
        /// </summary>
        private static byte[] UnprotectStoredKey(byte[] storedKey)
        {
            if (storedKey == null || storedKey.Length == 0)
            {
                throw new CryptographicException("El archivo de clave está vacío.");
            }

            if (Array.TrueForAll(storedKey, b => b == 0))
            {
                throw new CryptographicException("El archivo de clave está dañado: solo contiene ceros.");
            }

            CryptographicException? ultimoError = null;

            try
            {
                var unprotectedUser = ProtectedData.Unprotect(
                    storedKey,
                    null,
                    DataProtectionScope.CurrentUser);

                AppLog.Info(
                    "CifradoDB",
                    "UnprotectKey",
                    "Clave abierta correctamente con CurrentUser.",
                    "OK",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        ["Scope"] = DataProtectionScope.CurrentUser.ToString()
                    });

                return unprotectedUser;
            }
            catch (CryptographicException ex)
            {
                ultimoError = ex;

                AppLog.Advertencia(
                    "CifradoDB",
                    "UnprotectKey",
                    "Fallo al abrir clave con CurrentUser.",
                    "FALLA",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        ["Scope"] = DataProtectionScope.CurrentUser.ToString(),
                        ["Detalle"] = ex.Message
                    });
            }

            try
            {
                var unprotectedLocal = ProtectedData.Unprotect(
                    storedKey,
                    null,
                    DataProtectionScope.LocalMachine);

                AppLog.Info(
                    "CifradoDB",
                    "UnprotectKey",
                    "Clave abierta correctamente con LocalMachine.",
                    "OK",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        ["Scope"] = DataProtectionScope.LocalMachine.ToString()
                    });

                return unprotectedLocal;
            }
            catch (CryptographicException ex)
            {
                ultimoError = ex;

                AppLog.Advertencia(
                    "CifradoDB",
                    "UnprotectKey",
                    "Fallo al abrir clave con LocalMachine.",
                    "FALLA",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        ["Scope"] = DataProtectionScope.LocalMachine.ToString(),
                        ["Detalle"] = ex.Message
                    });
            }

            // Last resort: a 32-byte file that neither DPAPI scope could open is used as the key
            // as it is. A clone is returned so the caller does not share the storedKey array.
            if (storedKey.Length == 32)
            {
                AppLog.Advertencia(
                    "CifradoDB",
                    "UnprotectKey",
                    "Se usó fallback por clave plana de 32 bytes.",
                    "WARN",
                    null,
                    null,
                    null,
                    null,
                    null);

                return (byte[])storedKey.Clone();
            }

            throw new CryptographicException(
                "No se pudo abrir la clave local con DPAPI. " +
                "Es probable que el usuario de Windows, el perfil o el archivo de clave hayan cambiado.",
                ultimoError);
        }

        public static void EncryptFileSafe(string inputFile, string outputFile, byte[] key)
        {
            EncryptFileSafe(inputFile, outputFile, key, CancellationToken.None);
        }

        /// <summary>
        /// Cancellation is checked before and after encryption. Once the temp file is complete,
        /// File.Replace swaps it over an existing target without keeping a backup, or File.Move
        /// puts it in place. The finally block removes any leftover temp file and ignores errors
        /// doing so, which leaves an existing outputFile untouched when encryption throws or is
        /// cancelled.
        /// </summary>
        public static void EncryptFileSafe(
            string inputFile,
            string outputFile,
            byte[] key,
            CancellationToken cancellationToken)
        {
            var tempFile = outputFile + ".tmp";

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                EncryptFile(inputFile, tempFile, key, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                if (File.Exists(outputFile))
                {
                    File.Replace(tempFile, outputFile, null);
                }
                else
                {
                    File.Move(tempFile, outputFile);
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch { }
            }
        }

        public static void EncryptFile(string inputFile, string outputFile, byte[] key)
        {
            EncryptFile(inputFile, outputFile, key, CancellationToken.None);
        }

        /// <summary>
        /// Output layout: a fresh random 12-byte GCM nonce, then the ciphertext, then the 128-bit
        /// (16-byte) tag that DoFinal emits. DecryptFile reads these parts back in the same order.
        /// A new nonce on every call matters because reusing a nonce with the same key breaks GCM.
        /// </summary>
        public static void EncryptFile(
            string inputFile,
            string outputFile,
            byte[] key,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var iv = new byte[12];
            RandomNumberGenerator.Fill(iv);

            var outputDir = Path.GetDirectoryName(outputFile);
            Directory.CreateDirectory(outputDir);

            var parameters = new AeadParameters(new KeyParameter(key), 128, iv);
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(true, parameters);

            using (var input = File.OpenRead(inputFile))
            using (var output = File.Create(outputFile))
            {
                output.Write(iv, 0, iv.Length);

                // Reads 4 MiB (4,194,304 bytes) at a time. encBuf has 16 extra bytes so the output
                // of one chunk, plus the bytes the cipher held back from the previous chunk, still
                // fits.
                const int blockSize = 0x400000;
                var buffer  = new byte[blockSize];
                var encBuf  = new byte[blockSize + 16];

                int bytesRead;
                while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var bytesOut = cipher.ProcessBytes(buffer, 0, bytesRead, encBuf, 0);
                    if (bytesOut > 0)
                    {
                        output.Write(encBuf, 0, bytesOut);
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // DoFinal flushes the partial block held back by ProcessBytes and appends the
                // authentication tag. Without this call the file would lack its tag and fail the
                // GCM check on decryption.
                var finalBytes = cipher.DoFinal(encBuf, 0);
                if (finalBytes > 0)
                {
                    output.Write(encBuf, 0, finalBytes);
                }
            }
        }

        /// <summary>
        /// Returns false when the file decrypted as AES-GCM and true when the legacy AES-CBC reader
        /// was used. Only files of at least 28 bytes (12-byte nonce plus 16-byte tag) are tried as
        /// GCM. Shorter files, a short nonce read or a failed tag check go to the CBC reader, which
        /// reopens the file from the start.
        /// </summary>
        public static bool DecryptFile(string inputFile, string outputFile, byte[] key)
        {
            var outputDir = Path.GetDirectoryName(outputFile);
            Directory.CreateDirectory(outputDir);

            using (var input = File.OpenRead(inputFile))
            {
                if (input.Length >= 12 + 16)
                {
                    var iv = new byte[12];
                    if (input.Read(iv, 0, iv.Length) == iv.Length)
                    {
                        var parameters = new AeadParameters(new KeyParameter(key), 128, iv);
                        var cipher = new GcmBlockCipher(new AesEngine());
                        cipher.Init(false, parameters);

                        var buffer = new byte[0x400000];
                        var plainBuf = new byte[buffer.Length];

                        try
                        {
                            // Plaintext is written while streaming, but the tag is checked only in
                            // DoFinal. A file that fails the check therefore leaves partial
                            // output, which the catch deletes before falling back.
                            using (var output = File.Create(outputFile))
                            {
                                int bytesRead;
                                while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    var bytesOut = cipher.ProcessBytes(buffer, 0, bytesRead, plainBuf, 0);
                                    if (bytesOut > 0)
                                    {
                                        output.Write(plainBuf, 0, bytesOut);
                                    }
                                }

                                var finalBytes = cipher.DoFinal(plainBuf, 0);
                                if (finalBytes > 0)
                                {
                                    output.Write(plainBuf, 0, finalBytes);
                                }
                            }

                            return false;
                        }
                        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException)
                        {
                            // Intentionally falls back to the legacy AES-CBC reader below.
                            try
                            {
                                if (File.Exists(outputFile))
                                {
                                    File.Delete(outputFile);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }

            // Legacy layout: a 16-byte IV followed by ciphertext read with the Aes.Create
            // defaults, CBC mode with PKCS7 padding. Files under 16 bytes are rejected as invalid
            // data.
            using (var input = File.OpenRead(inputFile))
            {
                if (input.Length < 16)
                {
                    throw new InvalidDataException("Archivo encriptado invalido");
                }

                var iv = new byte[16];
                if (input.Read(iv, 0, iv.Length) != iv.Length)
                {
                    throw new InvalidDataException("Archivo encriptado invalido");
                }

                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;

                    try
                    {
                        using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        using (var output = File.Create(outputFile))
                        {
                            crypto.CopyTo(output);
                        }
                    }
                    catch (CryptographicException ex) when (IsIncompleteLegacyBlockError(ex))
                    {
                        // Reached only for a truncated legacy file: partial output is removed and
                        // the error is rethrown as InvalidDataException. Other CBC errors, such as
                        // bad padding, propagate unchanged.
                        try
                        {
                            if (File.Exists(outputFile))
                            {
                                File.Delete(outputFile);
                            }
                        }
                        catch { }

                        throw new InvalidDataException(
                            "El archivo de base cifrada está incompleto o truncado.",
                            ex);
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// Decrypts into outputFile.tmp, then swaps it over outputFile with File.Replace or moves
        /// it into place, so an existing output is replaced only after DecryptFile returns. The
        /// result is DecryptFile's flag for the legacy CBC path. The finally block deletes any
        /// leftover temp file and ignores errors doing so.
        /// </summary>
        public static bool DecryptFileSafe(string inputFile, string outputFile, byte[] key)
        {
            var tempFile = outputFile + ".tmp";

            try
            {
                var usedLegacyCbc = DecryptFile(inputFile, tempFile, key);

                if (File.Exists(outputFile))
                {
                    File.Replace(tempFile, outputFile, null);
                }
                else
                {
                    File.Move(tempFile, outputFile);
                }

                return usedLegacyCbc;
            }
            finally
            {
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch { }
            }
        }
    }
}
