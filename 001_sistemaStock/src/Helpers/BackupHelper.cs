/*
 * Builds and restores backups of the local data folder. A backup zips the data files in memory,
 * together with a fresh encrypted snapshot of the current database, a sanitized copy of the user
 * config and the raw database key. It then wraps the zip in a header and encrypts it either with a
 * password (PBKDF2 plus AES-GCM) or with Windows DPAPI for the current user. A restore decrypts
 * the file, or opens it as a plain zip, and checks the backup's database in a scratch folder. It
 * then copies the current database files and user config into a safety folder, extracts the
 * entries, and puts the safety copy back if extraction fails. Staging writes the validated payload
 * into a pending folder that ApplyPendingRestoreIfPresent applies later, and license and device
 * settings are captured before each restore and written back after it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Creación y restauración de respaldos de los datos locales de SICO VESTO.
    /// </summary>
    public static class BackupHelper
    {
        /// <summary>
        /// Verifica que la base de datos local exista y responda a una consulta
        /// básica. Si el usuario ve el diálogo de respaldo y aún no se creó la
        /// base (primera ejecución o carpeta Datos eliminada), devolver false
        /// evita escribir un zip vacío que luego fallaría al restaurarse.
        /// </summary>
        public static bool IsDatabaseReady()
        {
            // The current format needs both the encrypted database and its key file. The legacy
            // database.db is only consulted when either of them is missing.
            string encPath = Path.Combine(DataDirectory, "database.sicodb");
            string keyPath = Path.Combine(DataDirectory, "dbkey.dat");
            if (File.Exists(encPath) && File.Exists(keyPath))
            {
                try
                {
                    byte[] key = DatabaseEncryption.ReadExistingKey(keyPath);
                    using var conn = new SqliteConnection(SecureSqliteDatabase.BuildConnectionString(encPath, key));
                    conn.Open();
                    using var integrityCmd = conn.CreateCommand();
                    integrityCmd.CommandText = "PRAGMA integrity_check;";
                    return string.Equals(integrityCmd.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }

            // Compatibilidad con versiones antiguas: si todavía existe database.db
            // plano, se valida su integridad.
            string dbPath = Path.Combine(DataDirectory, "database.db");
            // Checking existence first matters because opening a SQLite path that does not exist
            // would create an empty file. The read-only connection string also keeps the check
            // from writing to the legacy file.
            if (!File.Exists(dbPath))
                return false;

            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(
                    $"Data Source={dbPath};Version=3;Read Only=True;");
                conn.Open();
                using var integrityCmd = new System.Data.SQLite.SQLiteCommand("PRAGMA integrity_check;", conn);
                return string.Equals(integrityCmd.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Name of the zip-root entry that holds the raw database key bytes. Both
        /// ValidateRestoreArchive and RestoreFromZipCore look for it by exact full name rather than
        /// under Datos, which is why it is not treated as a data file.
        /// </summary>
        private const string PlainKeyEntry = "dbkey_plain.dat";
        private const string RestoreSafetyDirectoryName = "restore-safety";
        private const string RestoreValidateDirectoryPrefix = "restore-validate-";
        private const string RestoreSafetyCompleteMarker = "complete.marker";
        private const string RestoreSafetyUserConfigName = "user.config.bak";
        /// <summary>
        /// Number of restore-safety folders PruneRestoreSafetyCopies keeps after a successful
        /// restore. Older folders are deleted by name order.
        /// </summary>
        private const int RestoreSafetyCopiesToKeep = 2;
        private const string SecureBackupExtension = ".sicobak";
        /// <summary>
        /// Encrypted backup layout: magic, one version byte, one mode byte, then, for password
        /// mode, a 16-byte salt, a 32-byte verifier (version 2 only), a 12-byte nonce and a 16-byte
        /// tag, followed by the ciphertext. Version 1 files are still read, but they have no
        /// verifier.
        /// </summary>
        private const byte SecureBackupVersion = 2;
        private const byte SecureBackupLegacyVersion = 1;
        /// <summary>
        /// Mode byte values. Mode 1 files need the password to decrypt. Mode 2 files hold a DPAPI
        /// blob and no salt or nonce.
        /// </summary>
        private const byte SecureBackupModePortablePassword = 1;
        private const byte SecureBackupModeLocalDpapi = 2;
        private const int SecureBackupSaltSize = 16;
        private const int SecureBackupNonceSize = 12;
        private const int SecureBackupTagSize = 16;
        private const int SecureBackupVerifierSize = 32;
        /// <summary>
        /// The iteration count is not stored in the header, so changing it would make every
        /// existing password backup decrypt with a different key and fail.
        /// </summary>
        private const int SecureBackupKdfIterations = 250000;

        /// <summary>
        /// Written at the end of each RestoreFromZipCore and read-and-cleared by
        /// ConsumeLastRestoreContext, both under LastRestoreContextLock.
        /// </summary>
        private static RestoreContextSnapshot? _lastRestoreContext;

        /// <summary>
        /// The magic bytes at the start of every encrypted backup. TryDecryptSecureBackup returns
        /// null for files that do not start with them, so those files are then handled as plain zip
        /// archives.
        /// </summary>
        private static readonly byte[] SecureBackupMagic = Encoding.ASCII.GetBytes("PRIRATO-SICOBAK");
        /// <summary>
        /// DPAPI optional entropy. Unprotect only succeeds when it is given exactly the same bytes,
        /// so changing this value would make existing local-only backups unreadable.
        /// </summary>
        private static readonly byte[] LocalBackupEntropy = Encoding.UTF8.GetBytes("PRIRATO-SICOBAK-v1-local");
        /// <summary>
        /// Fixed input to the HMAC that produces the password verifier. The same bytes must be used
        /// when writing and when checking a backup.
        /// </summary>
        private static readonly byte[] PortablePasswordVerifierPurpose = Encoding.ASCII.GetBytes("PRIRATO-SICOBAK-v2-password-verifier");

        /// <summary>
        /// Root for every path this class touches: database files, keys, pending restore, scratch
        /// validation and safety folders.
        /// </summary>
        private static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalraFen",
            "PRIRATO");

        /// <summary>
        /// Resolved once, when the class is first used. ResolveUserConfigPath may create a minimal
        /// config file as a side effect.
        /// </summary>
        private static readonly string UserConfigPath = ResolveUserConfigPath();
        private static readonly object LastRestoreContextLock = new();
        /// <summary>
        /// The pending restore folder holds payload.zip, the restore.ready marker and, for a
        /// recovery restore, recovery-original.txt. HasPendingRestore needs both the zip and the
        /// marker to be present.
        /// </summary>
        private static readonly string PendingRestoreDirectory = Path.Combine(
            DataDirectory,
            "restore-pending");
        private static readonly string PendingRestoreZipPath = Path.Combine(
            PendingRestoreDirectory,
            "payload.zip");
        private static readonly string PendingRestoreReadyPath = Path.Combine(
            PendingRestoreDirectory,
            "restore.ready");
        private static readonly string PendingRecoveryMetadataPath = Path.Combine(
            PendingRestoreDirectory,
            "recovery-original.txt");
        /// <summary>
        /// Maps each sensitive setting name to the value written in its place, and the lookup
        /// ignores case. It is applied both when a user config goes into a backup and when one
        /// comes out of it, so a setting added here is blanked in both directions, in the XML path
        /// and in the regex fallback alike.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> LicenseSettingSanitizedValues =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["LicenseKey"] = string.Empty,
                ["GeminiApiKey"] = string.Empty,
                ["DbPassword"] = string.Empty,
                ["CloudApiKey"] = string.Empty,
                ["CloudSignApiKey"] = string.Empty,
                ["CloudDbPassword"] = string.Empty,
                ["DbSslKey"] = string.Empty,
                ["LicenseValidated"] = "False",
                ["PersistedDeviceId"] = string.Empty,
                ["LegalDocVersion"] = string.Empty,
                ["LegalDocAcceptedAt"] = "2000-01-01",
                ["LegalDocAwsRequestId"] = string.Empty,
                ["LegalDocClientRequestId"] = string.Empty,
                ["LegalDocLastRequestId"] = string.Empty,
                ["LegalDocLastAwsRequestId"] = string.Empty,
                ["LegalDocDeviceId"] = string.Empty,
                ["LegalDocLicenseKey"] = string.Empty,
                ["DemoEverActivated"] = "False"
            };

        /// <summary>
        /// Thrown by TryDecryptSecureBackup when the file is in password mode and no password was
        /// given, so the caller can ask for one and try again.
        /// </summary>
        public sealed class SecureBackupPasswordRequiredException : Exception
        {
            public SecureBackupPasswordRequiredException()
                : base("Este respaldo esta protegido con contraseña.")
            {
            }
        }

        /// <summary>
        /// Raised either when a version 2 verifier does not match or when a version 1 file fails
        /// AES-GCM authentication, because version 1 cannot tell a wrong password from a damaged
        /// file.
        /// </summary>
        public sealed class SecureBackupInvalidPasswordException : Exception
        {
            public SecureBackupInvalidPasswordException()
                : base("La contraseña del respaldo es incorrecta.")
            {
            }

            public SecureBackupInvalidPasswordException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Raised when DPAPI cannot unprotect a mode-2 backup, which happens when the blob was
        /// created under another Windows user or profile.
        /// </summary>
        public sealed class SecureBackupNotPortableException : Exception
        {
            public SecureBackupNotPortableException()
                : base("Este respaldo automatico solo puede restaurarse en la misma sesion de Windows donde fue creado. Para moverlo a otra PC, crea un respaldo con contraseña.")
            {
            }
        }

        /// <summary>
        /// Used for a version byte newer than the supported ones and for an unknown mode byte.
        /// </summary>
        public sealed class SecureBackupUnsupportedException : Exception
        {
            public SecureBackupUnsupportedException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Thrown by ValidateBackupDatabase before any current data is touched. Its messages say so
        /// to the user.
        /// </summary>
        public sealed class BackupDatabaseInvalidException : Exception
        {
            public BackupDatabaseInvalidException(string message) : base(message)
            {
            }
            public BackupDatabaseInvalidException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Only EnsureDriveHasSpace throws this. Its message includes the available and the
        /// required sizes.
        /// </summary>
        public sealed class BackupStorageException : Exception
        {
            public BackupStorageException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Used as the fallback key when the backup has no key of its own that can be read.
        /// </summary>
        private static string LocalDatabaseKeyPath => Path.Combine(DataDirectory, "dbkey.dat");

        /// <summary>
        /// Asks System.Configuration for the per-user config path. If that fails because the
        /// executable's own config file named in the exception is missing, a minimal empty
        /// configuration file is created there. The path is then computed through a mapped
        /// configuration instead. Any other configuration error propagates out of the static field
        /// initializer.
        /// </summary>
        private static string ResolveUserConfigPath()
        {
            try
            {
                return ConfigurationManager
                    .OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal)
                    .FilePath;
            }
            catch (ConfigurationErrorsException ex)
            when (!string.IsNullOrWhiteSpace(ex.Filename) && !File.Exists(ex.Filename))
            {
                string configPath = ResolveConfigPath(ex.Filename);
                Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
                // An existing file at that path is never overwritten, only created when absent.
                if (!File.Exists(configPath))
                {
                    File.WriteAllText(
                        configPath,
                        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration></configuration>");
                }

                return ConfigurationManager
                    .OpenMappedExeConfiguration(
                        new ExeConfigurationFileMap { ExeConfigFilename = configPath },
                        ConfigurationUserLevel.PerUserRoamingAndLocal)
                    .FilePath;
            }
        }

        /// <summary>
        /// Returns the given path when it is not blank. Otherwise it builds the path from the
        /// application base directory and the friendly name plus ".config".
        /// </summary>
        private static string ResolveConfigPath(string? missingConfigPath)
        {
            if (!string.IsNullOrWhiteSpace(missingConfigPath))
                return missingConfigPath;

            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory ?? AppContext.BaseDirectory;
            string appName = AppDomain.CurrentDomain.FriendlyName;
            return Path.Combine(baseDirectory, appName + ".config");
        }

        /// <summary>
        /// Itera los archivos del directorio y los guarda en el zip con
        /// CreateEntryFromFile (streaming a disco). Para bases grandes evita
        /// duplicar el archivo en RAM como hacía File.ReadAllBytes.
        /// </summary>
        private static void AddDirectory(ZipArchive zip, string sourceDir, string entryDir)
        {
            // It is always called with DataDirectory as sourceDir, so the DataDirectory-relative
            // folder checks in ShouldSkipDataFile line up with the files listed here.
            string[] files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                // Se omiten WAL/lock y rutinas:
                // database.db/.enc: respaldos viejos; database.sicodb: base actual SQLCipher;
                // configuración, licencia y dispositivo se copian solo bajo su
                // entrada dedicada para evitar duplicados ambiguos.
                if (ShouldSkipDataFile(file))
                    continue;

                // El zip guarda rutas relativas con barras "/", sin el separador
                // propio del SO.
                string relative = Path.GetRelativePath(sourceDir, file);
                // For example, a file at DataDirectory\Fotos\a.jpg gives the relative path
                // Fotos\a.jpg and the entry Datos/Fotos/a.jpg.
                string entryFullName = Path.Combine(entryDir, relative).Replace('\\', '/');
                // CreateEntryFromFile opens each file as it goes, so a file that cannot be opened
                // throws here and aborts the whole backup. That is why the skip list excludes
                // transient and lock files.
                zip.CreateEntryFromFile(file, entryFullName, GetCompressionLevelForBackup(file));
            }
        }

        /// <summary>
        /// database.sicodb is skipped through IsLocalRuntimeOnlyFile because
        /// AddCurrentSecureDatabaseSnapshot adds a consistent snapshot under the same entry name.
        /// dbkey.dat is not skipped, so the protected key file also travels under Datos.
        /// </summary>
        private static bool ShouldSkipDataFile(string filePath)
        {
            string fileName = Path.GetFileName(filePath);

            // Son artefactos locales incompatibles con la base cifrada. Guardarlos
            // ocuparía espacio y no aporta valor al usuario.
            if (string.Equals(fileName, "database.db", StringComparison.OrdinalIgnoreCase))
                return true;
                
            // The legacy encrypted copy is kept only while no database.sicodb exists. In that case
            // it is the file CheckpointCurrentDatabaseForBackup has just refreshed.
            if (string.Equals(fileName, "database.db.enc", StringComparison.OrdinalIgnoreCase) &&
                File.Exists(Path.Combine(DataDirectory, "database.sicodb")))
                return true;

            // Archivos transitorios o propios de esta instalación: no deben poner
            // el respaldo en riesgo de abortar por un archivo intermedio.
            if (IsLocalRuntimeOnlyFile(fileName))
                return true;

            // Whole top-level folders are excluded: logs, downloaded updates, restore safety
            // copies, and scratch folders created by ValidateBackupDatabase.
            if (IsUnderDataSubdirectory(filePath, "Logs"))
                return true;
            if (IsUnderDataSubdirectory(filePath, "Updates"))
                return true;
            if (IsUnderDataSubdirectory(filePath, RestoreSafetyDirectoryName)
                || IsUnderDataSubdirectoryStartingWith(filePath, RestoreValidateDirectoryPrefix))
                return true;

            if (IsLicenseRelatedFile(fileName))
                return true;

            if (IsDeviceIdentityFile(fileName))
                return true;

            return false;
        }

        /// <summary>
        /// Decides which Datos entries a restore writes. The order is significant: database.sicodb
        /// and the database.db sidecars also appear in IsLocalRuntimeOnlyFile. The explicit checks
        /// above that call must therefore run first, or a restored database would be dropped.
        /// </summary>
        private static bool ShouldSkipRestoreDataFile(
            string fileName,
            bool allowLegacyPlainDatabase,
            bool backupHasEncryptedDatabase,
            bool backupHasSecureDatabase,
            bool backupHasPortableKey)
        {
            // The plain legacy database is written only when it is the backup's only database,
            // matching backupHasLegacyPlainDatabase.
            if (string.Equals(fileName, "database.db", StringComparison.OrdinalIgnoreCase))
                return !allowLegacyPlainDatabase;

            if (string.Equals(fileName, "database.sicodb", StringComparison.OrdinalIgnoreCase))
                return !backupHasSecureDatabase;

            // Legacy WAL and SHM files belong only with a plain legacy database. Next to an
            // encrypted database they would be stale.
            if (string.Equals(fileName, "database.db-wal", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "database.db-shm", StringComparison.OrdinalIgnoreCase))
                return backupHasEncryptedDatabase || backupHasSecureDatabase;

            // Snapshot databases are self-contained, so their sidecars are never restored.
            if (string.Equals(fileName, "database.sicodb-wal", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "database.sicodb-shm", StringComparison.OrdinalIgnoreCase))
                return true;

            // The protected key file is restored only for an encrypted backup without a portable
            // key. For example, an old backup carrying only Datos/dbkey.dat keeps it, while a
            // backup with a root key entry skips it because that key is written later through
            // WriteProtectedKey.
            if (string.Equals(fileName, "dbkey.dat", StringComparison.OrdinalIgnoreCase))
                return backupHasPortableKey || (!backupHasEncryptedDatabase && !backupHasSecureDatabase);

            if (IsLocalRuntimeOnlyFile(fileName))
                return true;

            if (IsLicenseRelatedFile(fileName))
                return true;

            if (IsDeviceIdentityFile(fileName))
                return true;

            return false;
        }

        /// <summary>
        /// Takes the first segment of the path relative to DataDirectory. For example,
        /// DataDirectory\Logs\app.txt yields Logs, which matches case-insensitively.
        /// </summary>
        private static bool IsUnderDataSubdirectory(string filePath, string directoryName)
        {
            try
            {
                string? firstPart = Path.GetRelativePath(DataDirectory, filePath)
                    .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .FirstOrDefault();

                return string.Equals(firstPart ?? string.Empty, directoryName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requires at least two segments, so only files inside a folder whose name starts with the
        /// prefix match, not a top-level file with that name.
        /// </summary>
        private static bool IsUnderDataSubdirectoryStartingWith(string filePath, string directoryPrefix)
        {
            try
            {
                var parts = Path.GetRelativePath(DataDirectory, filePath)
                    .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return parts.Length > 1
                       && parts[0].StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Already compressed or encrypted formats are stored without compression because deflating
        /// them costs time and saves almost nothing. Everything else uses the fastest level.
        /// </summary>
        private static CompressionLevel GetCompressionLevelForBackup(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            if (IsAlreadyCompressedOrEncryptedExtension(extension))
                return CompressionLevel.NoCompression;

            return CompressionLevel.Fastest;
        }

        private static bool IsAlreadyCompressedOrEncryptedExtension(string extension)
        {
            return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".webp", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".gif", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(SecureBackupExtension, StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".sicodb", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".enc", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".dat", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Directory entries have an empty Name and are rejected. For example, Datos/Fotos/a.jpg
        /// gives the relative path Fotos\a.jpg and the file name a.jpg on Windows, while
        /// Config/user.config returns false.
        /// </summary>
        private static bool IsDataEntry(ZipArchiveEntry entry, out string relativePath, out string fileName)
        {
            relativePath = string.Empty;
            fileName = string.Empty;
            if (string.IsNullOrEmpty(entry.Name))
                return false;

            string normalized = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            string prefix = $"Datos{Path.DirectorySeparatorChar}";
            if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            relativePath = normalized.Substring(prefix.Length);
            fileName = Path.GetFileName(relativePath);
            return !string.IsNullOrWhiteSpace(relativePath) && !string.IsNullOrWhiteSpace(fileName);
        }

        /// <summary>
        /// Matches on file name anywhere under Datos, so Datos/sub/database.sicodb also counts as
        /// having the file. FindDataEntry then picks which of several matches to use.
        /// </summary>
        private static bool HasDataFile(ZipArchive zip, string fileName)
        {
            return zip.Entries.Any(e =>
                IsDataEntry(e, out _, out string entryFileName)
                && string.Equals(entryFileName, fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Two checks are made. First it rejects blank paths, rooted paths and any ".." segment.
        /// Then it resolves the full path and requires it to sit under DataDirectory.
        /// </summary>
        private static string GetSafeDataDestinationPath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)
                || Path.IsPathFullyQualified(relativePath)
                || relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                               .Any(part => string.Equals(part, "..", StringComparison.Ordinal)))
            {
                throw new InvalidDataException("El respaldo contiene una ruta de datos no valida.");
            }

            string root = Path.GetFullPath(DataDirectory);
            string destination = Path.GetFullPath(Path.Combine(DataDirectory, relativePath));
            // The trailing separator stops a sibling folder from passing. For example, with root
            // C:\d, the destination C:\d2\x does not start with C:\d\ and is rejected.
            string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? root
                : root + Path.DirectorySeparatorChar;

            if (!destination.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(destination, root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("El respaldo intenta escribir fuera de la carpeta local de datos.");
            }

            return destination;
        }

        /// <summary>
        /// When the backup carries no database, the current database files stay untouched.
        /// Otherwise every database variant is removed, so an old WAL cannot be replayed into the
        /// restored file and leftover legacy copies cannot be picked up later.
        /// </summary>
        private static void PrepareDatabaseArtifactsForRestore(
            bool backupHasEncryptedDatabase,
            bool backupHasSecureDatabase,
            bool backupHasLegacyPlainDatabase)
        {
            if (!backupHasEncryptedDatabase && !backupHasSecureDatabase && !backupHasLegacyPlainDatabase)
                return;

            // Cerrar los pools de ambos proveedores SQLite para liberar los
            // handles de database.db-wal antes de borrar los archivos.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            // Each deletion throws if the file survives its retries. The restore then aborts, and
            // RunRestoreWithSafetyCopy puts the saved database set back.
            EnsureDeletedDataFile("database.db");
            EnsureDeletedDataFile("database.db-wal");
            EnsureDeletedDataFile("database.db-shm");
            EnsureDeletedDataFile("database.sicodb");
            EnsureDeletedDataFile("database.sicodb-wal");
            EnsureDeletedDataFile("database.sicodb-shm");
            EnsureDeletedDataFile("database.db.tmp");
            EnsureDeletedDataFile("database.db.enc.tmp");
            EnsureDeletedDataFile("database.sicodb.tmp");

            // Elimina cualquier remanente de la base cifrada anterior.
            EnsureDeletedDataFile("database.db.enc");
        }

        private static void EnsureDeletedDataFile(string fileName)
        {
            TryDeleteDataFile(fileName);

            if (File.Exists(Path.Combine(DataDirectory, fileName)))
            {
                throw new IOException(
                    $"No se pudo preparar el archivo local '{fileName}' para restaurar el respaldo.");
            }
        }

        /// <summary>
        /// Tries up to 8 times and waits 150 ms after each attempt that leaves the file in place,
        /// up to about 1.2 s in total. Exceptions are swallowed here, so EnsureDeletedDataFile's
        /// existence check is what reports failure.
        /// </summary>
        private static void TryDeleteDataFile(string fileName)
        {
            string path = Path.Combine(DataDirectory, fileName);

            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                        break;

                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    if (!File.Exists(path))
                        break;
                }
                catch (Exception)
                {
                }

                System.Threading.Thread.Sleep(150);
            }
        }

        /// <summary>
        /// Any name that starts with "license", in any case, such as license.dat or
        /// LicenseCache.json, is kept out of backups and out of restores.
        /// </summary>
        private static bool IsLicenseRelatedFile(string fileName)
        {
            return fileName.StartsWith("license", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDeviceIdentityFile(string fileName)
        {
            return string.Equals(fileName, "device.id", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shared by the backup and restore skip lists. Files matched here are treated as belonging
        /// to this installation or to an operation in progress, and are never copied in either
        /// direction.
        /// </summary>
        private static bool IsLocalRuntimeOnlyFile(string fileName)
        {
            if (string.Equals(fileName, "cloud_secrets.dat", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(fileName, "database.db-wal", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "database.db-shm", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "database.sicodb", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "database.sicodb-wal", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "database.sicodb-shm", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "db.lock", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "local-data-migration.lock", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "local-data-migration-report.json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "PreciosClaros.db", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "PreciosClaros.sicodb", StringComparison.OrdinalIgnoreCase))
                return true;

            // Covers the mirror database with its sidecars and its staging files, such as
            // mirror.x.staging.sicodb.
            if (fileName.StartsWith("mirror.", StringComparison.OrdinalIgnoreCase)
                && (fileName.EndsWith(".staging.db", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".staging.sicodb", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".staging.sicodb-wal", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".staging.sicodb-shm", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "mirror.db", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "mirror.db-wal", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "mirror.db-shm", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "mirror.sicodb", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "mirror.sicodb-wal", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "mirror.sicodb-shm", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "mirror.db.enc", StringComparison.OrdinalIgnoreCase)))
                return true;

            if (fileName.StartsWith("database.legacy-", StringComparison.OrdinalIgnoreCase)
                && fileName.EndsWith(".db.enc", StringComparison.OrdinalIgnoreCase))
                return true;

            if (fileName.StartsWith("mirror.legacy-", StringComparison.OrdinalIgnoreCase)
                && fileName.EndsWith(".db.enc", StringComparison.OrdinalIgnoreCase))
                return true;

            // Files named preimport_ with any database extension or sidecar are excluded.
            if (fileName.StartsWith("preimport_", StringComparison.OrdinalIgnoreCase)
                && (fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".db-wal", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".db-shm", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".sicodb", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".sicodb-wal", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".sicodb-shm", StringComparison.OrdinalIgnoreCase)))
                return true;

            return false;
        }

        private static void AddUserConfigEntry(ZipArchive zip)
        {
            if (!File.Exists(UserConfigPath))
                return;

            // La sanitizacion de secretos necesita transformar el XML, asi que
            // este archivo pequeno se lee completo y se escribe sanitizado.
            string entryFullName = Path.Combine("Config", Path.GetFileName(UserConfigPath))
                .Replace('\\', '/');
            // The whole file is read as text because sanitizing needs the full XML. The entry is
            // written as Config/ plus the config file name, in UTF-8 without a byte order mark.
            string sanitized = SanitizeUserConfigContent(File.ReadAllText(UserConfigPath));
            using var entryStream = zip.CreateEntry(entryFullName, CompressionLevel.Optimal).Open();
            using var writer = new StreamWriter(entryStream, new UTF8Encoding(false));
            writer.Write(sanitized);
        }

        /// <summary>
        /// The XML path is tried first. The regex path runs only when TrySanitizeUserConfigViaXml
        /// returns null because parsing failed.
        /// </summary>
        private static string SanitizeUserConfigContent(string content)
        {
            if (string.IsNullOrEmpty(content))
                return content;

            string? sanitized = TrySanitizeUserConfigViaXml(content);
            if (!string.IsNullOrEmpty(sanitized))
                return sanitized;

            return SanitizeUserConfigViaRegex(content);
        }

        /// <summary>
        /// Parsea el user.config como XML y vacía los &lt;value&gt; de los
        /// settings de licencia / secretos. Devuelve null si el formato no
        /// es válido para que el llamante caiga al fallback Regex.
        /// </summary>
        private static string? TrySanitizeUserConfigViaXml(string content)
        {
            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(content, System.Xml.Linq.LoadOptions.PreserveWhitespace);
                bool touched = false;

                // Elements are matched by local name, ignoring namespace and case, so setting
                // elements under any section are checked.
                foreach (var settingNode in doc.Descendants()
                    .Where(e => string.Equals(e.Name.LocalName, "setting", StringComparison.OrdinalIgnoreCase)))
                {
                    var nameAttr = settingNode.Attribute("name");
                    if (nameAttr == null)
                        continue;

                    if (!LicenseSettingSanitizedValues.TryGetValue(nameAttr.Value, out string? replacement))
                        continue;

                    var valueNode = settingNode.Elements()
                        .FirstOrDefault(e => string.Equals(e.Name.LocalName, "value", StringComparison.OrdinalIgnoreCase));

                    // Only values that differ are rewritten. If nothing changes, the original
                    // string is returned unchanged and keeps its exact formatting.
                    if (valueNode != null && !string.Equals(valueNode.Value, replacement, StringComparison.Ordinal))
                    {
                        valueNode.Value = replacement;
                        touched = true;
                    }
                }

                if (!touched)
                    return content;

                // A plain StringWriter reports UTF-16, and XDocument.Save writes the writer's
                // encoding into the XML declaration. The UTF-8 writer keeps the declaration
                // consistent with the UTF-8 file it ends up in.
                using var writer = new Utf8StringWriter();
                doc.Save(writer, System.Xml.Linq.SaveOptions.DisableFormatting);
                return writer.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sanitiza el XML por medio de regex, sin tocar más que los &lt;value&gt;
        /// de los settings sensibles conocidos.
        /// </summary>
        private static string SanitizeUserConfigViaRegex(string content)
        {
            string sanitized = content;
            foreach (var kvp in LicenseSettingSanitizedValues)
            {
                // For example, a setting element named LicenseKey followed by a value element
                // holding ABC becomes an empty value element. Singleline lets the lazy group span
                // line breaks, and the evaluator inserts the replacement literally instead of
                // parsing it for $ substitutions.
                sanitized = Regex.Replace(
                    sanitized,
                    "(<setting[^>]*name\\s*=\\s*\"" + Regex.Escape(kvp.Key) + "\"[^>]*>\\s*<value[^>]*>)(.*?)(</value>)",
                    match => match.Groups[1].Value + kvp.Value + match.Groups[3].Value,
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            return sanitized;
        }

        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }

        /// <summary>
        /// Records which kind of database the last restore carried, for whoever calls
        /// ConsumeLastRestoreContext afterwards.
        /// </summary>
        internal sealed class RestoreContextSnapshot
        {
            public bool BackupHasSecureDatabase { get; init; }
            public bool BackupHasEncryptedDatabase { get; init; }
            public bool BackupHasLegacyPlainDatabase { get; init; }
        }

        /// <summary>
        /// The snapshot can be read once. A second call returns null until another restore stores a
        /// new one.
        /// </summary>
        internal static RestoreContextSnapshot? ConsumeLastRestoreContext()
        {
            lock (LastRestoreContextLock)
            {
                RestoreContextSnapshot? snapshot = _lastRestoreContext;
                _lastRestoreContext = null;
                return snapshot;
            }
        }

        private static void StoreLastRestoreContext(
            bool backupHasSecureDatabase,
            bool backupHasEncryptedDatabase,
            bool backupHasLegacyPlainDatabase)
        {
            lock (LastRestoreContextLock)
            {
                _lastRestoreContext = new RestoreContextSnapshot
                {
                    BackupHasSecureDatabase = backupHasSecureDatabase,
                    BackupHasEncryptedDatabase = backupHasEncryptedDatabase,
                    BackupHasLegacyPlainDatabase = backupHasLegacyPlainDatabase
                };
            }
        }

        private sealed class LicenseStateSnapshot
        {
            public string LicenseKey { get; init; } = string.Empty;
            public bool LicenseValidated { get; init; }
            public string PersistedDeviceId { get; init; } = string.Empty;
            public string LegalDocVersion { get; init; } = string.Empty;
            public DateTime LegalDocAcceptedAt { get; init; }
            public string LegalDocAwsRequestId { get; init; } = string.Empty;
            public string LegalDocClientRequestId { get; init; } = string.Empty;
            public string LegalDocLastRequestId { get; init; } = string.Empty;
            public string LegalDocLastAwsRequestId { get; init; } = string.Empty;
            public string LegalDocDeviceId { get; init; } = string.Empty;
            public string LegalDocLicenseKey { get; init; } = string.Empty;
            public bool DemoEverActivated { get; init; }
        }

        /// <summary>
        /// Null settings are stored as empty strings, so RestoreLicenseSettings compares and writes
        /// back non-null values.
        /// </summary>
        private static LicenseStateSnapshot CaptureLicenseState()
        {
            return new LicenseStateSnapshot
            {
                LicenseKey = Settings.Default.LicenseKey ?? string.Empty,
                LicenseValidated = Settings.Default.LicenseValidated,
                PersistedDeviceId = Settings.Default.PersistedDeviceId ?? string.Empty,
                LegalDocVersion = Settings.Default.LegalDocVersion ?? string.Empty,
                LegalDocAcceptedAt = Settings.Default.LegalDocAcceptedAt,
                LegalDocAwsRequestId = Settings.Default.LegalDocAwsRequestId ?? string.Empty,
                LegalDocClientRequestId = Settings.Default.LegalDocClientRequestId ?? string.Empty,
                LegalDocLastRequestId = Settings.Default.LegalDocLastRequestId ?? string.Empty,
                LegalDocLastAwsRequestId = Settings.Default.LegalDocLastAwsRequestId ?? string.Empty,
                LegalDocDeviceId = Settings.Default.LegalDocDeviceId ?? string.Empty,
                LegalDocLicenseKey = Settings.Default.LegalDocLicenseKey ?? string.Empty,
                DemoEverActivated = Settings.Default.DemoEverActivated
            };
        }

        /// <summary>
        /// Devuelve true si el archivo es un respaldo propio de SICO VESTO.
        /// </summary>
        public static bool IsSecureBackupFile(string? path)
        {
            // A file shorter than the magic, or with different first bytes, returns false. Only
            // when reading throws, for example because the file is locked, does the extension
            // decide.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            try
            {
                byte[] magic = new byte[SecureBackupMagic.Length];
                using var stream = File.OpenRead(path);
                return stream.Read(magic, 0, magic.Length) == magic.Length
                       && magic.SequenceEqual(SecureBackupMagic);
            }
            catch
            {
                // This fallback means a locked file named *.sicobak is reported as an encrypted
                // backup without its content being checked.
                return string.Equals(Path.GetExtension(path), SecureBackupExtension, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Devuelve true si el respaldo protegido requiere contraseña. Los respaldos
        /// automáticos quedan marcados para esta máquina y se restauran sin pedirla.
        /// </summary>
        public static bool IsPasswordProtectedSecureBackup(string? path)
        {
            // Returns true only for a supported version in password mode. DPAPI backups, unknown
            // versions and unreadable files all return false.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;

            try
            {
                // Magic + versión + modo: se lee solo la cabecera.
                byte[] header = new byte[SecureBackupMagic.Length + 2];
                using var stream = File.OpenRead(path);
                if (stream.Read(header, 0, header.Length) != header.Length)
                    return false;
                if (!header.Take(SecureBackupMagic.Length).SequenceEqual(SecureBackupMagic))
                    return false;

                // The version and mode bytes sit right after the magic, in the same positions
                // TryDecryptSecureBackup reads.
                byte version = header[SecureBackupMagic.Length];
                byte mode = header[SecureBackupMagic.Length + 1];
                return IsSupportedSecureBackupVersion(version)
                       && mode == SecureBackupModePortablePassword;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Run only when staging. Every Datos entry is path-checked here, so a bad path aborts
        /// staging before anything is written. The key entry, Datos entries and Config entries
        /// count as restorable, while other entries are ignored.
        /// </summary>
        private static void ValidateRestoreArchive(ZipArchive zip)
        {
            bool hasDataEntries = false;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name))
                    continue;

                if (string.Equals(entry.FullName, PlainKeyEntry, StringComparison.OrdinalIgnoreCase))
                {
                    hasDataEntries = true;
                    continue;
                }

                string normalized = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                string dataPrefix = $"Datos{Path.DirectorySeparatorChar}";
                if (normalized.StartsWith(dataPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // The result is discarded. The call exists only for its exception on an
                    // invalid or escaping path.
                    GetSafeDataDestinationPath(normalized.Substring(dataPrefix.Length));
                    hasDataEntries = true;
                    continue;
                }

                string configPrefix = $"Config{Path.DirectorySeparatorChar}";
                if (normalized.StartsWith(configPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    hasDataEntries = true;
                }
            }

            if (!hasDataEntries)
                throw new InvalidDataException("El respaldo no contiene datos restaurables.");
        }

        /// <summary>
        /// All errors are swallowed, so the folder may still exist afterwards.
        /// ValidateBackupDatabase checks for that and tries again.
        /// </summary>
        private static void DeleteDirectoryIfExists(string path, bool scrub = true)
        {
            try
            {
                if (!Directory.Exists(path))
                    return;

                // Se usa para descartar el zip desencriptado: no debe quedar copiado en
                // disco aunque la app se cierre antes de terminar la restauración.
                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    // Without scrub, only the file attributes are reset so that Directory.Delete
                    // can remove read-only files.
                    if (scrub)
                        SecureDeleteFile(file);
                    else
                    {
                        try { File.SetAttributes(file, FileAttributes.Normal); }
                        catch { /* best effort */ }
                    }
                }

                Directory.Delete(path, recursive: true);
            }
            catch
            {
                // Best effort: los fallos de limpieza se ignoran intencionalmente.
            }
        }

        /// <summary>
        /// Sobrescribe el contenido con ceros antes de borrar (best effort: en SSDs con
        /// wear leveling no se garantiza borrar todas las celdas, pero el contenido
        /// original queda sobrescrito en la capa visible). Si no puede escribir
        /// (bloqueado por otro proceso / permisos), cae al File.Delete simple.
        /// </summary>
        internal static void SecureDeleteFile(string path)
        {
            // Zeros are written in 64 KiB chunks. For example, a 150,000-byte file gets writes of
            // 65,536, 65,536 and 18,928 bytes before File.Delete.
            try
            {
                if (!File.Exists(path))
                    return;
                File.SetAttributes(path, FileAttributes.Normal);

                // Best effort: scrub con FileStream.Write+Flush(true) que avisa al SO que
                // los datos van a disco (no en buffer de cache).
                try
                {
                    // The share flags let the overwrite open the file even while another handle
                    // holds it for reading, writing or deleting.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
                    byte[] zeros = new byte[65536];
                    long remaining = fs.Length;
                    while (remaining > 0)
                    {
                        int toWrite = (int)Math.Min(zeros.Length, remaining);
                        fs.Write(zeros, 0, toWrite);
                        remaining -= toWrite;
                    }
                    fs.Flush(flushToDisk: true);
                }
                catch
                {
                    // Bloqueado o sin permisos: seguimos igual con el File.Delete.
                }

                File.Delete(path);
            }
            catch
            {
                // Best effort.
            }
        }

        public static bool HasPendingRestore()
        {
            return File.Exists(PendingRestoreReadyPath) && File.Exists(PendingRestoreZipPath);
        }

        /// <summary>
        /// The backup is fully validated before staging, so an invalid file never becomes pending.
        /// For encrypted backups the decrypted zip payload is what gets staged, so applying it
        /// later needs no password.
        /// </summary>
        public static void StageRestoreBackup(string sourceZip, string? password)
        {
            if (string.IsNullOrWhiteSpace(sourceZip))
                throw new ArgumentException("Ruta invalida", nameof(sourceZip));
            if (!File.Exists(sourceZip))
                throw new FileNotFoundException("Respaldo no encontrado", sourceZip);

            byte[] backupBytes;
            byte[]? decryptedPayload = TryDecryptSecureBackup(sourceZip, password);
            if (decryptedPayload != null)
            {
                using var ms = new MemoryStream(decryptedPayload);
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    ValidateRestoreArchive(zip);
                    ValidateBackupDatabase(zip, DataDirectory, LocalDatabaseKeyPath);
                    backupBytes = decryptedPayload;
                }
            }
            else
            {
                using (var zip = ZipFile.OpenRead(sourceZip))
                {
                    ValidateRestoreArchive(zip);
                    ValidateBackupDatabase(zip, DataDirectory, LocalDatabaseKeyPath);
                }

                // El archivo completo se copia ahora; en el siguiente inicio no se
                // vuelve a leer desde su ubicación original.
                backupBytes = File.ReadAllBytes(sourceZip);
            }

            // The pending folder is built under a .tmp name and moved into place in one step, so a
            // crash leaves either a complete pending folder or none. Any earlier pending folder is
            // scrubbed first, so staging replaces it.
            string tempDirectory = PendingRestoreDirectory + ".tmp";
            DeleteDirectoryIfExists(tempDirectory);
            DeleteDirectoryIfExists(PendingRestoreDirectory);
            Directory.CreateDirectory(tempDirectory);

            string tempZipPath = Path.Combine(tempDirectory, Path.GetFileName(PendingRestoreZipPath));
            // Validation ran with DataDirectory as scratch root, so its temporary folder sat under
            // restore-validate-*, which backups exclude.
            WriteAllBytesAtomic(tempZipPath, backupBytes);

            string tempReadyPath = Path.Combine(tempDirectory, Path.GetFileName(PendingRestoreReadyPath));
            // The content is a UTC timestamp. Only the file's presence is checked by
            // HasPendingRestore.
            File.WriteAllText(tempReadyPath, DateTime.UtcNow.ToString("O"), new UTF8Encoding(false));

            Directory.Move(tempDirectory, PendingRestoreDirectory);
        }

        /// <summary>
        /// Staging comes first and the corrupt database is preserved second. If preservation or the
        /// metadata write fails, the staged restore is moved aside as failed, so it cannot be
        /// applied without a copy to roll back to.
        /// </summary>
        internal static SecureSqliteDatabase.CorruptDatabaseCopyReport? StageRecoveryRestoreBackup(
            string sourceZip,
            string? password,
            string databasePath)
        {
            // La recuperación solo se admite sobre la base local principal.
            if (!SecureSqliteDatabase.IsCanonicalMainDatabasePath(databasePath))
                throw new InvalidOperationException(
                    "La recuperación solo puede utilizarse sobre la base SQLite local principal.");

            StageRestoreBackup(sourceZip, password);

            try
            {
                // Se preserva una copia de la base dañada para poder reponerla si la
                // restauración pendiente falla.
                SecureSqliteDatabase.CorruptDatabaseCopyReport preserved =
                    SecureSqliteDatabase.PreserveCorruptDatabaseCopy(databasePath);

                // Written as four lines: the database path, the preserved database file name, then
                // the WAL and key file names or empty lines. ReadPendingRecoveryMetadata reads
                // them back in this order.
                string metadata = string.Join("\n",
                    databasePath,
                    preserved.DatabaseFileName,
                    preserved.WalFileName ?? string.Empty,
                    preserved.KeyFileName ?? string.Empty);

                WriteAllBytesAtomic(
                    PendingRecoveryMetadataPath,
                    new UTF8Encoding(false).GetBytes(metadata));

                return preserved;
            }
            catch
            {
                // Sin copia preservada, la restauración pendiente no debe aplicarse.
                MarkPendingRestoreAsFailed();
                throw;
            }
        }

        /// <summary>
        /// Aplica la restauración pendiente, si existe. Si falla, intenta reponer la
        /// base preservada antes de relanzar el error. Devuelve true si se aplicó.
        /// </summary>
        public static bool ApplyPendingRestoreIfPresent()
        {
            // RestoreFromZip validates the database again and keeps its own safety copy, so a
            // staged backup is checked twice. The preserved corrupt copy is an extra rollback used
            // only for recovery restores.
            if (!HasPendingRestore())
                return false;

            // Read before the restore runs, because a successful restore deletes the pending
            // folder that holds this file.
            PendingRecoveryMetadata? preservedOriginal = ReadPendingRecoveryMetadata();

            try
            {
                using (var zip = ZipFile.OpenRead(PendingRestoreZipPath))
                    RestoreFromZip(zip);
            }
            catch
            {
                // Si hay una copia preservada de la base original, se repone antes de
                // relanzar el error.
                if (preservedOriginal != null)
                {
                    try
                    {
                        SecureSqliteDatabase.RestorePreservedDatabaseCopy(
                            preservedOriginal.DatabasePath,
                            preservedOriginal.Preserved);
                    }
                    catch (Exception rollbackEx)
                    {
                        AppLog.Error("Respaldo", "RollbackRestauracion",
                            "No se pudo reponer la base dañada después de fallar la restauración.",
                            rollbackEx, "FALLA", extra: new Dictionary<string, string>
                            {
                                ["DatabaseFile"] = Path.GetFileName(preservedOriginal.DatabasePath),
                                ["PreservedFile"] = preservedOriginal.Preserved.DatabaseFileName
                            });
                    }
                }
                // No se eliminan zip/marcador.
                throw;
            }

            // On failure the pending folder is left in place, so the next call tries again unless
            // MarkPendingRestoreAsFailed is called. On success the payload is scrubbed with the
            // folder.
            DeleteDirectoryIfExists(PendingRestoreDirectory);
            return true;
        }

        /// <summary>
        /// Returns null, meaning no extra rollback, when the file is missing, has fewer than two
        /// usable lines, or names a database other than the main one. Empty third or fourth lines
        /// become null WAL and key names.
        /// </summary>
        private static PendingRecoveryMetadata? ReadPendingRecoveryMetadata()
        {
            if (!File.Exists(PendingRecoveryMetadataPath)) return null;

            try
            {
                string[] lines = File.ReadAllLines(PendingRecoveryMetadataPath, Encoding.UTF8);
                // Primera línea: ruta de la base a reponer; segunda: copia preservada;
                // tercera y cuarta (opcionales): WAL y clave preservados.
                if (lines.Length < 2 || string.IsNullOrWhiteSpace(lines[0]) || string.IsNullOrWhiteSpace(lines[1]))
                    return null;

                string resolvedDatabasePath = Path.GetFullPath(lines[0]);
                if (!SecureSqliteDatabase.IsCanonicalMainDatabasePath(resolvedDatabasePath))
                    return null;

                // Path.GetFileName strips any directory part from the stored names, so only bare
                // file names reach RestorePreservedDatabaseCopy.
                return new PendingRecoveryMetadata
                {
                    DatabasePath = resolvedDatabasePath,
                    Preserved = new SecureSqliteDatabase.CorruptDatabaseCopyReport(
                        Path.GetFileName(lines[1]),
                        lines.Length >= 3 && !string.IsNullOrWhiteSpace(lines[2]) ? Path.GetFileName(lines[2]) : null,
                        lines.Length >= 4 && !string.IsNullOrWhiteSpace(lines[3]) ? Path.GetFileName(lines[3]) : null)
                };
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Respaldo", "LeerMetadataRecuperacion",
                    "No se pudo leer el contexto de rollback de la restauración.",
                    "FALLA", extra: new Dictionary<string, string> { ["Error"] = ex.Message });
                return null;
            }
        }

        private sealed class PendingRecoveryMetadata
        {
            public string DatabasePath { get; init; } = string.Empty;
            public SecureSqliteDatabase.CorruptDatabaseCopyReport Preserved { get; init; } =
                new SecureSqliteDatabase.CorruptDatabaseCopyReport(string.Empty, null, null);
        }

        /// <summary>
        /// Renames the folder to restore-pending.failed-yyyyMMddHHmmss in UTC and scrubs only the
        /// payload, keeping the marker and metadata. Because the folder is renamed,
        /// HasPendingRestore returns false afterwards.
        /// </summary>
        public static void MarkPendingRestoreAsFailed()
        {
            if (!Directory.Exists(PendingRestoreDirectory))
                return;

            string failedDirectory = PendingRestoreDirectory + ".failed-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            try
            {
                if (Directory.Exists(failedDirectory))
                    DeleteDirectoryIfExists(failedDirectory);

                // A failed folder from the same second is deleted first because Directory.Move
                // cannot overwrite an existing target.
                Directory.Move(PendingRestoreDirectory, failedDirectory);
                // El zip ya falló al aplicarse; se borra y queda solo la carpeta .failed-*.
                SecureDeleteFile(Path.Combine(failedDirectory, Path.GetFileName(PendingRestoreZipPath)));
            }
            catch
            {
                // If the rename fails, the pending folder is removed entirely, so a broken restore
                // is not retried on every start.
                DeleteDirectoryIfExists(PendingRestoreDirectory);
            }
        }

        /// <summary>
        /// Only .sicobak destinations are accepted. The format is then chosen by
        /// CreateAutomaticBackup.
        /// </summary>
        public static void CreateBackup(string destinationFile)
        {
            if (!IsSecureBackupPath(destinationFile))
                throw new NotSupportedException("Las copias nuevas se guardan como .sicobak. Un respaldo .zip anterior se puede seguir importando.");

            CreateAutomaticBackup(destinationFile);
        }

        public static void CreatePortableBackup(string destinationFile, string password)
        {
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("La contraseña del respaldo no puede estar vacia.", nameof(password));

            EnsureSufficientSpaceForBackup(destinationFile);
            // The whole zip and its ciphertext both live in memory, so memory use is about twice
            // the backup size.
            byte[] originalZipBytes = CreateZipPayload();
            byte[] encryptedBytes = EncryptPortablePayload(originalZipBytes, password);
            WriteAllBytesAtomic(destinationFile, encryptedBytes);
        }

        public static void CreateAutomaticBackup(string destinationFile)
        {
            // Si hay una contraseña de respaldo configurada, el respaldo no queda
            // ligado a la máquina: se usa el formato portable con contraseña. El
            // fallback local sólo se usa cuando no hay secreto disponible.
            string backupPassword = CloudSecretsConfig.GetBackupPassword();
            if (!string.IsNullOrWhiteSpace(backupPassword))
            {
                CreatePortableBackup(destinationFile, backupPassword);
                return;
            }

            CreateLocalOnlyBackup(destinationFile);
        }

        /// <summary>
        /// The result can only be decrypted by the same Windows user profile, as
        /// SecureBackupNotPortableException explains.
        /// </summary>
        public static void CreateLocalOnlyBackup(string destinationFile)
        {
            EnsureSufficientSpaceForBackup(destinationFile);
            byte[] originalZipBytes = CreateZipPayload();
            byte[] encryptedBytes = EncryptLocalOnlyPayload(originalZipBytes);
            WriteAllBytesAtomic(destinationFile, encryptedBytes);
        }

        private static bool IsSecureBackupPath(string destinationFile)
        {
            return string.Equals(Path.GetExtension(destinationFile), SecureBackupExtension, StringComparison.OrdinalIgnoreCase);
        }

        private static void EnsureSufficientSpaceForBackup(string destinationFile)
        {
            long estimatedPayload = EstimateBackupPayloadBytes();
            // The margin is 25 MiB or a quarter of the estimate, whichever is larger. For example,
            // a 200 MB estimate needs 250 MB free, while a 40 MB estimate needs 65 MB.
            long estimatedOutputExtra = Math.Max(25L * 1024 * 1024, estimatedPayload / 4);
            long requiredDestinationBytes = estimatedPayload + estimatedOutputExtra;

            string? destinationDirectory = Path.GetDirectoryName(destinationFile);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
                Directory.CreateDirectory(destinationDirectory);

            EnsureDriveHasSpace(
                string.IsNullOrWhiteSpace(destinationDirectory) ? Environment.CurrentDirectory : destinationDirectory,
                requiredDestinationBytes,
                "No hay espacio suficiente para guardar el respaldo en la carpeta elegida.");

            // The temporary drive must hold the database snapshot taken by
            // AddCurrentSecureDatabaseSnapshot plus the same margin.
            string encPath = Path.Combine(DataDirectory, "database.sicodb");
            long requiredTempBytes = (File.Exists(encPath) ? new FileInfo(encPath).Length : 0) + estimatedOutputExtra;
            EnsureDriveHasSpace(
                Path.GetTempPath(),
                requiredTempBytes,
                "No hay espacio suficiente en el disco temporal de Windows para preparar el respaldo.");
        }

        /// <summary>
        /// Sums the files the backup would include. database.sicodb is added separately because the
        /// skip list drops it even though its snapshot goes in, and the user config and 1 MiB are
        /// added too.
        /// </summary>
        private static long EstimateBackupPayloadBytes()
        {
            long total = 0;

            if (Directory.Exists(DataDirectory))
            {
                foreach (string file in Directory.GetFiles(DataDirectory, "*", SearchOption.AllDirectories))
                {
                    if (ShouldSkipDataFile(file))
                        continue;
                    total += SafeGetLength(file);
                }
            }

            string encPath = Path.Combine(DataDirectory, "database.sicodb");
            total += SafeGetLength(encPath);

            total += SafeGetLength(UserConfigPath);

            return Math.Max(total + 1024 * 1024, 1024 * 1024);
        }

        private static long SafeGetLength(string path)
        {
            try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
            catch { return 0; }
        }

        private static void EnsureDriveHasSpace(string path, long requiredBytes, string messagePrefix)
        {
            try
            {
                string fullPath = Path.GetFullPath(path);
                string? root = Path.GetPathRoot(fullPath);
                // A path with no root, a drive that is not ready, or any query error skips the
                // check. Only the insufficient-space case throws.
                if (string.IsNullOrWhiteSpace(root))
                    return;

                DriveInfo drive = new DriveInfo(root);
                if (!drive.IsReady)
                    return;

                if (drive.AvailableFreeSpace < requiredBytes)
                {
                    throw new BackupStorageException(
                        $"{messagePrefix}\n\nDisponible: {FormatBytes(drive.AvailableFreeSpace)}\nNecesario aproximado: {FormatBytes(requiredBytes)}");
                }
            }
            catch (BackupStorageException)
            {
                throw;
            }
            catch
            {
                // Si Windows no puede consultar el disco, la validación queda para el momento de escribir.
            }
        }

        /// <summary>
        /// For example, 52,428,800 bytes shows as 50 MB and 1,610,612,736 bytes shows as 1.5 GB.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            double mb = bytes / 1024d / 1024d;
            if (mb < 1024)
                return $"{mb:0.##} MB";

            double gb = mb / 1024d;
            return $"{gb:0.##} GB";
        }

        private static byte[] CreateZipPayload()
        {
            // El payload plano sólo existe en memoria durante esta operación. En los
            // respaldos protegidos no se escribe nunca en el directorio temporal.
            using var payloadMs = new MemoryStream();
            using (var zip = new ZipArchive(payloadMs, ZipArchiveMode.Create, leaveOpen: true))
            {
                WriteBackupZip(zip);
            }

            // ZipArchive writes its central directory on dispose. ToArray must therefore come
            // after the using block, and leaveOpen keeps the stream usable for it.
            return payloadMs.ToArray();
        }

        private static void WriteBackupZip(ZipArchive zip)
        {
            // Si la base no existe o está dañada, no se copia: restaurar un zip
            // sin base dejaba al programa sin tablas al volver a abrirse.
            if (!IsDatabaseReady())
                throw new InvalidOperationException("La base de datos no se ha inicializado todavia.");

            // Must run before AddDirectory, because for a legacy database it refreshes the
            // database.db.enc file that AddDirectory then picks up.
            CheckpointCurrentDatabaseForBackup();

            byte[]? sqlcipherKey = null;
            if (Directory.Exists(DataDirectory))
            {
                string keyPath = Path.Combine(DataDirectory, "dbkey.dat");
                if (File.Exists(keyPath))
                {
                    // A damaged key is reported and the backup continues without a portable key.
                    // AddCurrentSecureDatabaseSnapshot then adds no database snapshot.
                    try { sqlcipherKey = DatabaseEncryption.ReadExistingKey(keyPath); }
                    catch (CryptographicException) { ErrorReportHelper.ReportMessage("La clave local esta dañada y no se incluira en el respaldo."); }
                }

                AddCurrentSecureDatabaseSnapshot(zip, sqlcipherKey);
                // The snapshot entry is written before the directory walk, and ShouldSkipDataFile
                // drops the live database.sicodb, so the archive holds a single
                // Datos/database.sicodb.
                AddDirectory(zip, DataDirectory, "Datos");
            }

            AddUserConfigEntry(zip);

            if (sqlcipherKey != null)
            {
                // Se embebe la clave en el zip para que el respaldo sea portable y pueda
                // restaurarse en cualquier dispositivo.
                using var keyStream = zip.CreateEntry(PlainKeyEntry, CompressionLevel.Optimal).Open();
                keyStream.Write(sqlcipherKey, 0, sqlcipherKey.Length);
            }
        }

        private static void AddCurrentSecureDatabaseSnapshot(ZipArchive zip, byte[]? currentKey)
        {
            // No se exporta simplemente el .sicodb actual porque su WAL puede contener
            // escrituras recientes todavía no incorporadas: se toma un snapshot en un
            // archivo temporal con nombre único.
            if (currentKey == null)
                return;

            string sourcePath = Path.Combine(DataDirectory, "database.sicodb");
            if (!File.Exists(sourcePath))
                return;

            // The unique name keeps concurrent or leftover snapshots from colliding. The extension
            // comes out as .sicodb.
            string snapshotPath = Path.Combine(
                Path.GetTempPath(),
                "prirato-backup-" + Guid.NewGuid().ToString("N")
                + Path.GetExtension("database.sicodb"));

            try
            {
                SecureSqliteDatabase.CreateEncryptedSnapshot(sourcePath, snapshotPath, currentKey);
                zip.CreateEntryFromFile(
                    snapshotPath,
                    Path.Combine("Datos", "database.sicodb").Replace('\\', '/'),
                    CompressionLevel.NoCompression);
            }
            finally
            {
                // The sidecars are removed too, because SQLite may leave WAL and SHM files next to
                // the snapshot.
                TryDeleteFile(snapshotPath);
                TryDeleteFile(snapshotPath + "-wal");
                TryDeleteFile(snapshotPath + "-shm");
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Limpieza best-effort: el siguiente respaldo elige otro nombre.
            }
        }

        /// <summary>
        /// Does nothing when the current encrypted database and key exist. For a legacy database.db
        /// with a key, it checkpoints the WAL and then encrypts the file into database.db.enc for
        /// the backup.
        /// </summary>
        private static void CheckpointCurrentDatabaseForBackup()
        {
            try
            {
                string legacyPath = Path.Combine(DataDirectory, "database.db");
                string encPath = Path.Combine(DataDirectory, "database.db.enc");
                string sqlcipherPath = Path.Combine(DataDirectory, "database.sicodb");
                string keyPath = Path.Combine(DataDirectory, "dbkey.dat");

                if (File.Exists(sqlcipherPath) && File.Exists(keyPath))
                    return;

                if (File.Exists(legacyPath) && File.Exists(keyPath))
                {
                    byte[] key = DatabaseEncryption.ReadExistingKey(keyPath);
                    try
                    {
                        // Con la base legacy, el checkpoint incorpora el WAL antes de
                        // cifrar la copia.
                        using var conn = new System.Data.SQLite.SQLiteConnection(
                            $"Data Source={legacyPath};Version=3;");
                        conn.Open();
                        using var checkpoint = new System.Data.SQLite.SQLiteCommand("PRAGMA wal_checkpoint(FULL);", conn);
                        checkpoint.ExecuteNonQuery();
                    }
                    catch
                    {
                        // No esencial: se cifra igualmente el archivo actual.
                    }

                    // Any failure here, including one in the encryption, is swallowed by the outer
                    // catch, and the backup uses whatever database.db.enc already exists.
                    DatabaseEncryption.EncryptFileSafe(legacyPath, encPath, key);
                }
            }
            catch
            {
                // Es mejor crear un respaldo usando la última copia cifrada disponible
                // que fallar por un checkpoint ya completado o por archivos compartidos.
            }
        }

        private static bool IsSupportedSecureBackupVersion(byte version)
        {
            return version == SecureBackupVersion
                   || version == SecureBackupLegacyVersion;
        }

        /// <summary>
        /// PBKDF2-SHA256 over a random salt yields 64 bytes. The first 32 are the AES-256-GCM key
        /// and the last 32 key an HMAC whose output over the fixed purpose bytes is stored as the
        /// verifier.
        /// </summary>
        private static byte[] EncryptPortablePayload(byte[] payload, string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SecureBackupSaltSize);
            byte[] nonce = RandomNumberGenerator.GetBytes(SecureBackupNonceSize);
            byte[] ciphertext = new byte[payload.Length];
            byte[] tag = new byte[SecureBackupTagSize];

            byte[] derived = Array.Empty<byte>();
            byte[] encryptionKey = new byte[SecureBackupVerifierSize];
            byte[] authenticationKey = new byte[SecureBackupVerifierSize];
            try
            {
                using var derive = new Rfc2898DeriveBytes(
                    password,
                    salt,
                    SecureBackupKdfIterations,
                    HashAlgorithmName.SHA256);
                // PBKDF2 output is built from 32-byte blocks, so the first 32 bytes equal what a
                // 32-byte request returns. That is why version 1 files, which only ask for 32
                // bytes, decrypt with the same key.
                derived = derive.GetBytes(SecureBackupVerifierSize * 2);
                Buffer.BlockCopy(derived, 0, encryptionKey, 0, encryptionKey.Length);
                Buffer.BlockCopy(derived, encryptionKey.Length, authenticationKey, 0, authenticationKey.Length);

                using var aesGcm = new AesGcm(encryptionKey);
                // GCM ciphertext has the same length as the payload. For example, a
                // 10,000,000-byte zip gives a file of the magic length plus 78 header bytes plus
                // 10,000,000.
                aesGcm.Encrypt(nonce, payload, ciphertext, tag);

                // The verifier lets TryDecryptSecureBackup report a wrong password separately from
                // a damaged file, before any decryption is attempted.
                byte[] verifier;
                using (var hmac = new HMACSHA256(authenticationKey))
                    verifier = hmac.ComputeHash(PortablePasswordVerifierPurpose);

                using var ms = new MemoryStream();
                ms.Write(SecureBackupMagic, 0, SecureBackupMagic.Length);
                ms.WriteByte(SecureBackupVersion);
                ms.WriteByte(SecureBackupModePortablePassword);
                ms.Write(salt, 0, salt.Length);
                ms.Write(verifier, 0, verifier.Length);
                ms.Write(nonce, 0, nonce.Length);
                ms.Write(tag, 0, tag.Length);
                ms.Write(ciphertext, 0, ciphertext.Length);
                CryptographicOperations.ZeroMemory(verifier);
                return ms.ToArray();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(derived);
                CryptographicOperations.ZeroMemory(encryptionKey);
                CryptographicOperations.ZeroMemory(authenticationKey);
            }
        }

        /// <summary>
        /// DPAPI with the current-user scope and fixed entropy needs no salt or nonce. The blob
        /// follows right after the version and mode bytes.
        /// </summary>
        private static byte[] EncryptLocalOnlyPayload(byte[] payload)
        {
            byte[] ciphertext = ProtectedData.Protect(payload, LocalBackupEntropy, DataProtectionScope.CurrentUser);
            using var ms = new MemoryStream();
            ms.Write(SecureBackupMagic, 0, SecureBackupMagic.Length);
            ms.WriteByte(SecureBackupVersion);
            ms.WriteByte(SecureBackupModeLocalDpapi);
            ms.Write(ciphertext, 0, ciphertext.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// Returns null for any file that does not start with the magic, and callers then open it
        /// as a plain zip. The whole file is read into memory.
        /// </summary>
        private static byte[]? TryDecryptSecureBackup(string sourceFile, string? password)
        {
            byte[] bytes = File.ReadAllBytes(sourceFile);
            int minHeader = SecureBackupMagic.Length + 2;
            // A file shorter than the magic plus the version and mode bytes also returns null, so
            // it is treated as a zip.
            if (bytes.Length < minHeader)
                return null;

            for (int i = 0; i < SecureBackupMagic.Length; i++)
            {
                if (bytes[i] != SecureBackupMagic[i])
                    return null;
            }

            int offset = SecureBackupMagic.Length;
            byte version = bytes[offset++];
            byte mode = bytes[offset++];
            if (!IsSupportedSecureBackupVersion(version))
                throw new SecureBackupUnsupportedException("Este respaldo fue creado con una version de PRIRATO mas nueva y no puede importarse con esta aplicacion.");
            // DPAPI backups ignore any supplied password. They decrypt only for the Windows user
            // that created them.
            if (mode == SecureBackupModeLocalDpapi)
            {
                byte[] localCiphertext = bytes.Skip(offset).ToArray();
                try
                {
                    return ProtectedData.Unprotect(localCiphertext, LocalBackupEntropy, DataProtectionScope.CurrentUser);
                }
                catch (CryptographicException)
                {
                    throw new SecureBackupNotPortableException();
                }
            }

            if (mode != SecureBackupModePortablePassword)
                throw new SecureBackupUnsupportedException("Este tipo de respaldo PRIRATO no es compatible con esta aplicacion.");
            // The password is required only after the mode check, so a missing password never
            // blocks a DPAPI backup.
            if (string.IsNullOrWhiteSpace(password))
                throw new SecureBackupPasswordRequiredException();

            // Los respaldos v1 no guardan verificador de contraseña.
            bool hasVerifier = version >= SecureBackupVersion;
            // For example, a version 2 file must be at least the magic length plus 78 bytes, and a
            // version 1 file at least the magic length plus 46. A zero-length ciphertext is still
            // allowed.
            int expectedHeader = SecureBackupMagic.Length + 2
                                + SecureBackupSaltSize
                                + (hasVerifier ? SecureBackupVerifierSize : 0)
                                + SecureBackupNonceSize + SecureBackupTagSize;
            if (bytes.Length < expectedHeader)
                throw new InvalidDataException("El respaldo PRIRATO esta incompleto o dañado.");

            byte[] salt = bytes.Skip(offset).Take(SecureBackupSaltSize).ToArray(); offset += SecureBackupSaltSize;
            byte[]? storedVerifier = null;
            if (hasVerifier)
            {
                storedVerifier = bytes.Skip(offset).Take(SecureBackupVerifierSize).ToArray();
                offset += SecureBackupVerifierSize;
            }
            byte[] nonce = bytes.Skip(offset).Take(SecureBackupNonceSize).ToArray(); offset += SecureBackupNonceSize;
            byte[] tag = bytes.Skip(offset).Take(SecureBackupTagSize).ToArray(); offset += SecureBackupTagSize;
            byte[] ciphertext = bytes.Skip(offset).ToArray();
            byte[] plaintext = new byte[ciphertext.Length];

            using var derive = new Rfc2898DeriveBytes(
                password,
                salt,
                SecureBackupKdfIterations,
                HashAlgorithmName.SHA256);
            // Version 1 files need only the encryption key. Version 2 files also need the second
            // half, for the verifier.
            byte[] derived = hasVerifier ? derive.GetBytes(SecureBackupVerifierSize * 2) : derive.GetBytes(SecureBackupVerifierSize);
            byte[] encryptionKey = new byte[SecureBackupVerifierSize];
            Buffer.BlockCopy(derived, 0, encryptionKey, 0, encryptionKey.Length);

            try
            {
                // The verifier is compared in constant time. A mismatch ends the call before
                // AES-GCM runs.
                if (hasVerifier && storedVerifier != null)
                {
                    byte[] authenticationKey = new byte[SecureBackupVerifierSize];
                    byte[] calculatedVerifier;
                    try
                    {
                        Buffer.BlockCopy(
                            derived,
                            encryptionKey.Length,
                            authenticationKey,
                            0,
                            authenticationKey.Length);
                        using var hmac = new HMACSHA256(authenticationKey);
                        calculatedVerifier = hmac.ComputeHash(PortablePasswordVerifierPurpose);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(authenticationKey);
                    }

                    try
                    {
                        if (!CryptographicOperations.FixedTimeEquals(calculatedVerifier, storedVerifier))
                            throw new SecureBackupInvalidPasswordException();
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(calculatedVerifier);
                    }
                }

                // If the tag fails to verify, Decrypt throws CryptographicException and the
                // plaintext buffer is not returned.
                using var aesGcm = new AesGcm(encryptionKey);
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
                return plaintext;
            }
            catch (SecureBackupInvalidPasswordException)
            {
                throw;
            }
            catch (CryptographicException ex)
            {
                // After a matching verifier, a failed tag can only mean the data changed, so
                // version 2 reports damage. Version 1 cannot tell the two cases apart and reports
                // a wrong password.
                if (hasVerifier)
                    throw new InvalidDataException("El respaldo PRIRATO esta dañado o fue modificado.", ex);
                throw new SecureBackupInvalidPasswordException("La contraseña del respaldo es incorrecta.", ex);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(derived);
                CryptographicOperations.ZeroMemory(encryptionKey);
                if (storedVerifier != null)
                    CryptographicOperations.ZeroMemory(storedVerifier);
            }
        }

        /// <summary>
        /// Writes a sibling .tmp file and then swaps it in, so the destination holds either the old
        /// content or the complete new content. For example, C:\b\x.sicobak is written as
        /// C:\b\x.sicobak.tmp first.
        /// </summary>
        private static void WriteAllBytesAtomic(string destinationFile, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(destinationFile))
                throw new ArgumentException("Ruta invalida", nameof(destinationFile));

            string? destinationDirectory = Path.GetDirectoryName(destinationFile);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
                Directory.CreateDirectory(destinationDirectory);

            string tempFile = destinationFile + ".tmp";
            try
            {
                File.WriteAllBytes(tempFile, bytes);
                // File.Replace is used when the destination exists and File.Move when it does not,
                // because Move cannot overwrite. The finally block removes the .tmp file if the
                // swap did not consume it.
                if (File.Exists(destinationFile))
                    File.Replace(tempFile, destinationFile, null, true);
                else
                    File.Move(tempFile, destinationFile);
            }
            finally
            {
                TryDeleteFile(tempFile);
            }
        }

        public static void RestoreBackup(string sourceZip)
        {
            RestoreBackup(sourceZip, null);
        }

        /// <summary>
        /// An immediate restore with no staging step. Encrypted payloads are decrypted into memory,
        /// and plain zips are read straight from disk.
        /// </summary>
        public static void RestoreBackup(string sourceZip, string? password)
        {
            if (string.IsNullOrWhiteSpace(sourceZip))
                throw new ArgumentException("Ruta invalida", nameof(sourceZip));
            if (!File.Exists(sourceZip))
                throw new FileNotFoundException("Respaldo no encontrado", sourceZip);

            byte[]? decryptedPayload = TryDecryptSecureBackup(sourceZip, password);
            if (decryptedPayload != null)
            {
                using var ms = new MemoryStream(decryptedPayload);
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
                RestoreFromZip(zip);
                return;
            }

            // Reached only for files without the magic, which are opened as ordinary zip archives.
            using var backupZip = ZipFile.OpenRead(sourceZip);
            RestoreFromZip(backupZip);
        }

        private static void RestoreFromZip(ZipArchive zip)
        {
            // Se valida la base del respaldo y se guarda una copia de seguridad de los
            // datos actuales antes de reemplazarlos; si algo falla, se reponen.
            RestoreWithValidationAndSafetyCopy(
                zip, DataDirectory, UserConfigPath, LocalDatabaseKeyPath,
                () => RestoreFromZipCore(zip));
        }

        /// <summary>
        /// These are the only files the safety copy saves and rollback rewrites. Photos and other
        /// files under Datos are not covered by rollback.
        /// </summary>
        private static string[] GetDatabaseFileSetNames()
        {
            return new[]
            {
                "database.db", "database.db-wal", "database.db-shm", "database.db.enc",
                "database.sicodb", "database.sicodb-wal",
                "database.sicodb-shm", "dbkey.dat"
            };
        }

        /// <summary>
        /// Extrae la base del respaldo a una carpeta temporal, la abre y pasa la
        /// comprobación de integridad ANTES de tocar los datos actuales.
        /// </summary>
        internal static void ValidateBackupDatabase(
            ZipArchive zip, string scratchRoot, string? fallbackKeyPath)
        {
            // The same matching as FindDataEntry decides which database kind is present, so the
            // null-forgiving lookup below always finds an entry.
            bool hasSecureDatabase = HasDataFile(zip, "database.sicodb");
            bool hasEncryptedDatabase = HasDataFile(zip, "database.db.enc");
            bool hasLegacyPlainDatabase = HasDataFile(zip, "database.db");
            // Sin base de datos adentro (respaldo de sólo configuración) no hay nada
            // que comprobar.
            if (!hasSecureDatabase && !hasEncryptedDatabase && !hasLegacyPlainDatabase)
                return;

            // The scratch folder name starts with restore-validate-, so backups created while it
            // exists skip it.
            Directory.CreateDirectory(scratchRoot);
            string scratch = Path.Combine(scratchRoot, RestoreValidateDirectoryPrefix + Guid.NewGuid().ToString("N"));
            byte[]? backupKey = null;
            string? validatedSecureDatabasePath = null;

            try
            {
                // Preference is database.sicodb, then database.db.enc, then database.db, when a
                // backup contains more than one.
                string candidateName = hasSecureDatabase
                    ? "database.sicodb"
                    : hasEncryptedDatabase ? "database.db.enc" : "database.db";
                ZipArchiveEntry databaseEntry = FindDataEntry(zip, candidateName)!;
                // Tamaño declarado del dato + margen.
                long requiredBytes = databaseEntry.Length + Math.Max(32L * 1024 * 1024, databaseEntry.Length / 10);
                // The margin is 32 MiB or a tenth of the declared size, whichever is larger. For
                // example, a 500 MB entry needs 550 MB and a 100 MB entry needs 132 MB.
                EnsureDriveHasSpace(
                    scratchRoot,
                    requiredBytes,
                    "No hay espacio suficiente para comprobar la copia antes de importarla. No se tocó ningún dato actual.");
                Directory.CreateDirectory(scratch);

                string scratchEncrypted = Path.Combine(scratch, candidateName);
                databaseEntry.ExtractToFile(scratchEncrypted, overwrite: true);

                // A plain legacy database needs no key. Its WAL and SHM files are extracted next
                // to it so SQLite replays them during the check.
                if (!hasSecureDatabase && !hasEncryptedDatabase)
                {
                    // Los archivos WAL pertenecen al mismo respaldo antiguo. Se extraen
                    // temporalmente sólo para comprobar que quedan consistentes.
                    foreach (string walName in new[] { "database.db-wal", "database.db-shm" })
                    {
                        ZipArchiveEntry? walEntry = FindDataEntry(zip, walName);
                        if (walEntry != null)
                            walEntry.ExtractToFile(Path.Combine(scratch, walName), overwrite: true);
                    }

                    if (!IsPlainDatabaseHealthy(scratchEncrypted))
                        throw new BackupDatabaseInvalidException(
                            "La base de datos de la copia no se pudo abrir o está dañada. No se tocó ningún dato actual.");
                    return;
                }

                // The key comes from the backup's own root entry, then from its protected Datos
                // key file, then from this machine's key.
                backupKey = ResolveBackupDatabaseKey(zip, scratch, fallbackKeyPath);
                if (backupKey == null)
                    throw new BackupDatabaseInvalidException(
                        "La copia no incluye una clave que abra su base de datos en este equipo. No se tocó ningún dato actual.");

                if (hasSecureDatabase)
                {
                    validatedSecureDatabasePath = scratchEncrypted;
                    if (!SecureSqliteDatabase.IsValidEncryptedDatabase(scratchEncrypted, backupKey))
                        throw new BackupDatabaseInvalidException(
                            "La base de datos de la copia no se pudo abrir o está dañada. No se tocó ningún dato actual.");
                    return;
                }

                // The legacy encrypted format is decrypted to a plain file in scratch and then
                // checked like a plain database.
                string scratchPlain = Path.Combine(scratch, "database.db");
                try
                {
                    DatabaseEncryption.DecryptFile(scratchEncrypted, scratchPlain, backupKey);
                }
                catch (Exception ex) when (ex is CryptographicException or InvalidDataException or IOException)
                {
                    throw new BackupDatabaseInvalidException(
                        "La base de datos de la copia no se pudo abrir o está dañada. No se tocó ningún dato actual.", ex);
                }

                if (!IsPlainDatabaseHealthy(scratchPlain))
                    throw new BackupDatabaseInvalidException(
                        "La base de datos de la copia no se pudo abrir o está dañada. No se tocó ningún dato actual.");
            }
            finally
            {
                // Clearing the pool for this connection string releases any pooled handle on the
                // scratch file, so the folder below can be deleted.
                if (validatedSecureDatabasePath != null && backupKey != null)
                {
                    try
                    {
                        using var pooledConnection = SecureSqliteDatabase.CreateConnection(
                            SecureSqliteDatabase.BuildConnectionString(validatedSecureDatabasePath, backupKey));
                        SqliteConnection.ClearPool(pooledConnection);
                    }
                    catch
                    {
                        // La validación quedó cerrada; si SQLite no tenía pool para la ruta temporal, no afecta la restauración de datos.
                    }
                }
                // The key is zeroed on every exit path, whether validation passed or threw.
                if (backupKey != null)
                    CryptographicOperations.ZeroMemory(backupKey);

                DeleteDirectoryIfExists(scratch);
                if (Directory.Exists(scratch))
                {
                    // Un pool de SQLite puede seguir reteniendo el archivo temporal:
                    // se cierran todos los pools y se vuelve a intentar.
                    SqliteConnection.ClearAllPools();
                    DeleteDirectoryIfExists(scratch);
                }
            }
        }

        /// <summary>
        /// Prefers the entry at the Datos root. For example, with Datos/old/database.sicodb listed
        /// before Datos/database.sicodb, the second is returned. With only the subfolder entry,
        /// that entry is returned.
        /// </summary>
        private static ZipArchiveEntry? FindDataEntry(ZipArchive zip, string fileName)
        {
            // Se prefiere la entrada en la raíz de Datos; si no existe, se usa la
            // primera con ese nombre en una subcarpeta.
            ZipArchiveEntry? preparedCandidate = null;
            foreach (var e in zip.Entries)
            {
                if (!IsDataEntry(e, out string relativePath, out string entryFileName)
                    || !string.Equals(entryFileName, fileName, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (string.Equals(relativePath, fileName, StringComparison.OrdinalIgnoreCase))
                    return e;

                preparedCandidate ??= e;
            }

            return preparedCandidate;
        }

        private static byte[]? ResolveBackupDatabaseKey(ZipArchive zip, string scratch, string? fallbackKeyPath)
        {
            ZipArchiveEntry? plainKeyEntry = zip.Entries.FirstOrDefault(e =>
                string.Equals(e.FullName, PlainKeyEntry, StringComparison.OrdinalIgnoreCase));
            if (plainKeyEntry != null)
            {
                using var keyStream = plainKeyEntry.Open();
                using var keyMs = new MemoryStream();
                keyStream.CopyTo(keyMs);
                // An empty root key entry returns null immediately. The protected key file and the
                // local fallback are then not tried.
                return keyMs.Length == 0 ? null : keyMs.ToArray();
            }

            // ReadExistingKey failing with CryptographicException yields null, which
            // ValidateBackupDatabase reports as a missing usable key.
            ZipArchiveEntry? protectedKeyEntry = FindDataEntry(zip, "dbkey.dat");
            if (protectedKeyEntry != null)
            {
                string scratchKeyPath = Path.Combine(scratch, "dbkey.dat");
                protectedKeyEntry.ExtractToFile(scratchKeyPath, overwrite: true);
                try { return DatabaseEncryption.ReadExistingKey(scratchKeyPath); }
                catch (CryptographicException) { return null; }
            }

            // Falling back to this machine's key lets a backup without a key of its own validate
            // when it was created with the same key.
            if (string.IsNullOrWhiteSpace(fallbackKeyPath) || !File.Exists(fallbackKeyPath))
                return null;

            try { return DatabaseEncryption.ReadExistingKey(fallbackKeyPath); }
            catch (CryptographicException) { return null; }
        }

        private static bool IsPlainDatabaseHealthy(string path)
        {
            try
            {
                // Pooling is off so the connection really closes on dispose and the scratch file
                // can be deleted afterwards.
                var builder = new System.Data.SQLite.SQLiteConnectionStringBuilder
                {
                    DataSource = path,
                    Version = 3,
                    Pooling = false
                };
                using var conn = new System.Data.SQLite.SQLiteConnection(builder.ConnectionString);
                conn.Open();
                using var quickCheck = new System.Data.SQLite.SQLiteCommand("PRAGMA quick_check;", conn);
                return string.Equals(quickCheck.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs inside RunRestoreWithSafetyCopy. It captures the license state and the previous
        /// config, deletes the database set, and writes the Datos and Config entries. It then
        /// reloads settings, writes the key and puts the license back. Files under Datos that the
        /// backup lacks are left in place.
        /// </summary>
        private static void RestoreFromZipCore(ZipArchive zip)
        {
            LicenseStateSnapshot preservedLicenseState = CaptureLicenseState();
            string? preservedLicense = null;
            try
            {
                preservedLicense = LicenseStorageHelper.LoadLicense();
            }
            catch
            {
                preservedLicense = null;
            }

            // Kept as raw bytes so TryReloadUserSettings can write the old config back unchanged
            // if the imported one fails to load.
            byte[]? previousUserConfig = null;
            if (File.Exists(UserConfigPath))
            {
                try { previousUserConfig = File.ReadAllBytes(UserConfigPath); }
                catch { previousUserConfig = null; }
            }

            // Computed before anything is deleted or extracted, because ShouldSkipRestoreDataFile
            // and PrepareDatabaseArtifactsForRestore both depend on them.
            bool backupHasSecureDatabase = HasDataFile(zip, "database.sicodb");
            bool backupHasEncryptedDatabase = HasDataFile(zip, "database.db.enc");
            bool backupHasPortableKey = zip.Entries.Any(e =>
                string.Equals(e.FullName, PlainKeyEntry, StringComparison.OrdinalIgnoreCase));
            bool backupHasLegacyPlainDatabase =
                !backupHasEncryptedDatabase && !backupHasSecureDatabase && HasDataFile(zip, "database.db");

            // Liberar las conexiones en pool antes de borrar los archivos de la base.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            PrepareDatabaseArtifactsForRestore(backupHasEncryptedDatabase, backupHasSecureDatabase, backupHasLegacyPlainDatabase);

            byte[]? databaseKey = null;
            bool userConfigRestored = false;

            // A portable key entry is never written to disk in this loop. It is held in memory
            // until all files are in place.
            foreach (var entry in zip.Entries)
            {
                string name = entry.Name;
                if (string.IsNullOrEmpty(name))
                    continue;

                string normalized = entry.FullName.Replace('/', Path.DirectorySeparatorChar);

                if (string.Equals(entry.FullName, PlainKeyEntry, StringComparison.OrdinalIgnoreCase))
                {
                    // La clave del respaldo se guarda en memoria sin tocar el
                    // directorio activo; se escribe despues de restaurar el
                    // resto para que la base pueda abrirse desde el inicio.
                    using var keyStream = entry.Open();
                    using var keyMs = new MemoryStream();
                    keyStream.CopyTo(keyMs);
                    databaseKey = keyMs.ToArray();
                    continue;
                }

                // This prefix test is case-insensitive, like ValidateRestoreArchive and HasDataFile.
                if (normalized.StartsWith($"Datos{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                {
                    string relative = normalized.Substring($"Datos{Path.DirectorySeparatorChar}".Length);
                    // ShouldSkipRestoreDataFile looks only at the file name, so the same rules
                    // apply to files in subfolders.
                    if (ShouldSkipRestoreDataFile(
                        Path.GetFileName(relative),
                        backupHasLegacyPlainDatabase,
                        backupHasEncryptedDatabase,
                        backupHasSecureDatabase,
                        backupHasPortableKey))
                    {
                        continue;
                    }

                    // Each path is checked right before its file is written. A rejected path
                    // throws, and the safety copy restores the database set and user config.
                    string destinationFile = GetSafeDataDestinationPath(relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
                    entry.ExtractToFile(destinationFile, overwrite: true);
                    continue;
                }

                // Every Config entry is written to the single UserConfigPath. The flag keeps the
                // result of the last one.
                if (normalized.StartsWith($"Config{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                {
                    userConfigRestored = WriteSanitizedUserConfig(entry);
                }
            }

            // Reloading happens only when a config was actually written. The previous bytes let
            // the reload revert a config that will not load.
            if (userConfigRestored)
                TryReloadUserSettings(previousUserConfig);

            // Escribir la clave del respaldo recién después de restaurar los archivos,
            // para que la base restaurada pueda abrirse al iniciar el programa.
            if (databaseKey != null)
            {
                // Done after extraction, so this key replaces any key file already present. When
                // it exists, ShouldSkipRestoreDataFile has already skipped Datos/dbkey.dat.
                DatabaseEncryption.WriteProtectedKey(
                    Path.Combine(DataDirectory, "dbkey.dat"),
                    databaseKey);
                CryptographicOperations.ZeroMemory(databaseKey);
            }

            // Stored only when the core restore completes. A failure before this line leaves the
            // previous snapshot in place.
            StoreLastRestoreContext(
                backupHasSecureDatabase,
                backupHasEncryptedDatabase,
                backupHasLegacyPlainDatabase);

            // Tras restaurar, priorizar licencia instalada si existe; si no hay archivo local,
            // conservar automaticamente el estado manual actual (de Settings).
            RestoreLocalLicense(preservedLicense, preservedLicenseState.LicenseKey);
            // Must come after the config reload, which may have loaded the sanitized values, such
            // as LicenseValidated set to False, into Settings.
            RestoreLicenseSettings(preservedLicenseState);
        }

        // El llamador de producción usa la carpeta de datos y la configuración
        // activas; la raíz y las rutas se reciben como parámetros.
        internal static void RestoreWithValidationAndSafetyCopy(ZipArchive zip, string dataDirectory, string userConfigPath, string? fallbackKeyPath, Action restoreCore)
        {
            // Validation runs first, so an invalid backup throws before any safety copy is made
            // and before any data changes.
            ValidateBackupDatabase(zip, dataDirectory, fallbackKeyPath);
            RunRestoreWithSafetyCopy(dataDirectory, userConfigPath, restoreCore);
        }

        internal static void RunRestoreWithSafetyCopy(string dataDirectory, string userConfigPath, Action restore)
        {
            // A failure while making the copy, for example too little space, throws before restore
            // runs, so nothing has been touched.
            string safetyDirectory = CreateRestoreSafetyCopy(dataDirectory, userConfigPath);
            try
            {
                restore();
            }
            catch (Exception originalFailure)
            {
                try
                {
                    // On success a warning is logged and the original exception is rethrown below.
                    // The caller sees the import error, with the old data back in place.
                    RestoreSafetyCopy(safetyDirectory, dataDirectory, userConfigPath);
                    AppLog.Advertencia("Respaldo", "RollbackImportacion",
                        "La importación falló y se repusieron los datos anteriores desde la copia de seguridad.",
                        "OK", extra: new Dictionary<string, string>
                        {
                            ["Error"] = SafeLogRedactor.RedactText(originalFailure.Message)
                        });
                }
                catch (Exception rollbackFailure)
                {
                    AppLog.Error("Respaldo", "RollbackImportacion",
                        "No se pudo reponer la copia de seguridad previa después de fallar la importación.",
                        rollbackFailure, "FALLA", extra: new Dictionary<string, string>
                        {
                            ["CopiaSeguridad"] = Path.GetFileName(safetyDirectory)
                        });
                    // Raised only when both the import and the rollback failed. It names the
                    // safety folder and wraps the original failure.
                    throw new IOException(
                        "La importación falló y no se pudieron reponer automáticamente los datos anteriores. " +
                        "Sus archivos están en la carpeta restore-safety\\" + Path.GetFileName(safetyDirectory) +
                        " dentro de la carpeta de datos de PRIRATO. Contactá a soporte antes de volver a abrir el programa.",
                        originalFailure);
                }

                throw;
            }

            // Pruning runs only after a successful restore, so a failed import never deletes the
            // safety copy it may still need.
            PruneRestoreSafetyCopies(
                Path.Combine(dataDirectory, RestoreSafetyDirectoryName),
                RestoreSafetyCopiesToKeep);
        }

        /// <summary>
        /// Copies the database set and user config into a new timestamped folder under
        /// restore-safety. The completion marker is written last, so a folder without it is known
        /// to be partial.
        /// </summary>
        private static string CreateRestoreSafetyCopy(string dataDirectory, string userConfigPath)
        {
            string safetyRoot = Path.Combine(dataDirectory, RestoreSafetyDirectoryName);

            // Los sidecars pueden aparecer/desaparecer: sólo se incluyen los que
            // existen ahora.
            var files = GetDatabaseFileSetNames()
                .Select(name => (name, source: Path.Combine(dataDirectory, name)))
                .Where(file => File.Exists(file.source))
                .ToList();

            // Needs the current file sizes plus 16 MiB on the data drive.
            long requiredBytes =
                files.Sum(file => SafeGetLength(file.source)) + 16L * 1024 * 1024;
            Directory.CreateDirectory(dataDirectory);
            EnsureDriveHasSpace(
                dataDirectory,
                requiredBytes,
                "No hay espacio suficiente para guardar una copia de seguridad de los datos actuales antes de importar. No se tocó ningún dato.");

            // The name is a fixed-width UTC timestamp down to milliseconds plus 6 hex characters.
            // Ordinal order therefore matches creation order, which PruneRestoreSafetyCopies
            // relies on.
            string folderName = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..6];
            string safetyDirectory = Path.Combine(safetyRoot, folderName);
            Directory.CreateDirectory(safetyDirectory);

            try
            {
                foreach (var file in files)
                    File.Copy(file.source, Path.Combine(safetyDirectory, file.name));

                if (!string.IsNullOrWhiteSpace(userConfigPath) && File.Exists(userConfigPath))
                    File.Copy(userConfigPath, Path.Combine(safetyDirectory, RestoreSafetyUserConfigName));

                File.WriteAllText(
                    Path.Combine(safetyDirectory, RestoreSafetyCompleteMarker),
                    DateTime.UtcNow.ToString("O"),
                    new UTF8Encoding(false));
            }
            catch
            {
                // A partial copy is removed without scrubbing and the error propagates, so the
                // restore never starts.
                DeleteDirectoryIfExists(safetyDirectory, false);
                throw;
            }

            return safetyDirectory;
        }

        /// <summary>
        /// Every file in the set is deleted and then copied back only if it was saved. A file that
        /// did not exist before the import ends up absent again.
        /// </summary>
        private static void RestoreSafetyCopy(string safetyDirectory, string dataDirectory, string userConfigPath)
        {
            if (!File.Exists(Path.Combine(safetyDirectory, RestoreSafetyCompleteMarker)))
                throw new InvalidOperationException("La copia de seguridad previa está incompleta y no puede usarse para reponer los datos.");

            // Cerrar los pools de ambos proveedores SQLite antes de tocar los
            // archivos: el handle de database.db-wal podría seguir tomado.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            System.Data.SQLite.SQLiteConnection.ClearAllPools();

            foreach (string fileName in GetDatabaseFileSetNames())
            {
                string target = Path.Combine(dataDirectory, fileName);
                DeleteFileWithRetry(target);

                string saved = Path.Combine(safetyDirectory, fileName);
                if (File.Exists(saved))
                    File.Copy(saved, target, overwrite: true);
            }

            // The config is put back only if one was saved. If none existed before the import, the
            // imported config stays.
            string savedUserConfig = Path.Combine(safetyDirectory, RestoreSafetyUserConfigName);
            if (!string.IsNullOrWhiteSpace(userConfigPath) && File.Exists(savedUserConfig))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(userConfigPath)!);
                File.Copy(savedUserConfig, userConfigPath, overwrite: true);
            }
        }

        /// <summary>
        /// Tries up to 8 times, 150 ms apart, catching only IO and access errors. Unlike
        /// TryDeleteDataFile it throws when the file survives, and that fails the rollback.
        /// </summary>
        private static void DeleteFileWithRetry(string path)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                        return;

                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    if (!File.Exists(path))
                        return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Archivo todavía ocupado; se reintenta.
                }

                System.Threading.Thread.Sleep(150);
            }

            throw new IOException($"No se pudo reemplazar el archivo '{Path.GetFileName(path)}' al reponer la copia previa.");
        }

        /// <summary>
        /// Conserva solo las copias de seguridad previas más recientes.
        /// </summary>
        private static void PruneRestoreSafetyCopies(string root, int keep)
        {
            try
            {
                if (!Directory.Exists(root))
                    return;

                // Sorted by folder name, newest first. With keep set to 2, every folder after the
                // first two is deleted without scrubbing.
                var entries = Directory.GetDirectories(root)
                    .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal);
                foreach (string directory in entries.Skip(keep))
                    DeleteDirectoryIfExists(directory, scrub: false);
            }
            catch
            {
                // Best effort: las copias sobrantes representan espacio en disco, no
                // un problema de integridad de los datos del usuario.
            }
        }

        /// <summary>
        /// Incoming configs are sanitized too, so secrets and license values from the backup's
        /// machine are blanked before they land here.
        /// </summary>
        private static bool WriteSanitizedUserConfig(ZipArchiveEntry entry)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UserConfigPath)!);

                using var stream = entry.Open();
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                // The reader honours a byte order mark when present and otherwise reads UTF-8. The
                // file is written back in UTF-8 without a byte order mark.
                string content = SanitizeUserConfigContent(reader.ReadToEnd());
                File.WriteAllText(UserConfigPath, content, new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ReportMessage("No se pudo restaurar la configuración de usuario desde el respaldo: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Intenta recargar la configuración del usuario después de restaurarla.
        /// Si la configuración importada no carga, se vuelve a la anterior.
        /// </summary>
        private static void TryReloadUserSettings(byte[]? previousUserConfig)
        {
            // Only ConfigurationErrorsException is handled here. Any other exception propagates
            // out of the restore, and the safety copy is then put back.
            try
            {
                UserSettingsSaveHelper.TryReload("BackupHelper.TryReloadUserSettings", false);
            }
            catch (ConfigurationErrorsException ex)
            {
                ErrorReportHelper.ReportMessage("No se pudo cargar la configuración importada: " + ex.Message);
                // With no earlier config, the imported file is deleted so settings fall back to
                // their defaults.
                if (previousUserConfig == null)
                {
                    try { File.Delete(UserConfigPath); } catch { /* best effort */ }
                    return;
                }

                // Revertir al estado previo si la configuración importada quedó corrupta.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(UserConfigPath)!);
                    File.WriteAllBytes(UserConfigPath, previousUserConfig);
                    UserSettingsSaveHelper.TryReload("BackupHelper.TryReloadUserSettings.Fallback", false);
                }
                catch (Exception ex2)
                {
                    ErrorReportHelper.ReportMessage("No se pudo restaurar la configuración local tras importar el respaldo: " + ex2.Message);
                }
            }
        }

        /// <summary>
        /// Prefers the license file content read before the restore, and otherwise the license key
        /// from Settings. Nothing is written when both are blank, and a save failure is reported
        /// without throwing.
        /// </summary>
        private static void RestoreLocalLicense(string? existingLicense, string? fallbackLicenseKey)
        {
            string? licenseToPersist = !string.IsNullOrWhiteSpace(existingLicense)
                ? existingLicense
                : fallbackLicenseKey;

            if (string.IsNullOrWhiteSpace(licenseToPersist))
                return;

            try
            {
                LicenseStorageHelper.SaveLicense(licenseToPersist);
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ReportMessage("No se pudo restaurar la licencia local después de importar el respaldo: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes each captured license and device value back into Settings only where it differs.
        /// Settings is saved only when at least one value changed.
        /// </summary>
        private static void RestoreLicenseSettings(LicenseStateSnapshot preservedState)
        {
            bool changed = false;

            // Ordinal comparison means even a change in case counts as a difference and is written
            // back.
            if (!string.Equals(Settings.Default.LicenseKey, preservedState.LicenseKey, StringComparison.Ordinal))
            {
                Settings.Default.LicenseKey = preservedState.LicenseKey;
                changed = true;
            }

            // Licencia, estado de validación, huella del dispositivo, etc.
            // son propiedades del dispositivo, no de los datos del negocio.
            // Se preservan por completo para que la operación siga igual sobre
            // la base restaurada, aunque el respaldo sea de otro equipo.
            if (Settings.Default.LicenseValidated != preservedState.LicenseValidated)
            {
                Settings.Default.LicenseValidated = preservedState.LicenseValidated;
                changed = true;
            }

            if (!string.Equals(Settings.Default.PersistedDeviceId, preservedState.PersistedDeviceId, StringComparison.Ordinal))
            {
                Settings.Default.PersistedDeviceId = preservedState.PersistedDeviceId;
                changed = true;
            }

            if (!string.Equals(Settings.Default.LegalDocVersion, preservedState.LegalDocVersion, StringComparison.Ordinal))
            {
                Settings.Default.LegalDocVersion = preservedState.LegalDocVersion;
                changed = true;
            }

            if (Settings.Default.LegalDocAcceptedAt != preservedState.LegalDocAcceptedAt)
            {
                Settings.Default.LegalDocAcceptedAt = preservedState.LegalDocAcceptedAt;
                changed = true;
            }

            if (!string.Equals(Settings.Default.LegalDocAwsRequestId, preservedState.LegalDocAwsRequestId, StringComparison.Ordinal))
            {
                Settings.Default.LegalDocAwsRequestId = preservedState.LegalDocAwsRequestId;
                changed = true;
            }

            if (!string.Equals(Settings.Default.LegalDocClientRequestId, preservedState.LegalDocClientRequestId, StringComparison.Ordinal))
            {
                Settings.Default.LegalDocClientRequestId = preservedState.LegalDocClientRequestId;
                changed = true;
            }

            if (!string.Equals(Settings.Default.LegalDocLastRequestId, preservedState.LegalDocLastRequestId, StringComparison.Ordinal))
            {
                Settings.Default.LegalDocLastRequestId = preservedState.LegalDocLastRequestId;
                changed = true;
            }

            if (!string.Equals(Settings.Default.LegalDocLastAwsRequestId, preservedState.LegalDocLastAwsRequestId, StringComparison.Ordinal))
            {
                Settings.Default.LegalDocLastAwsRequestId = preservedState.LegalDocLastAwsRequestId;
                changed = true;
            }

            if (!string.Equals(Settings.Default.LegalDocDeviceId, preservedState.LegalDocDeviceId, StringComparison.Ordinal))
            {
                Settings.Default.LegalDocDeviceId = preservedState.LegalDocDeviceId;
                changed = true;
            }

            if (!string.Equals(Settings.Default.LegalDocLicenseKey, preservedState.LegalDocLicenseKey, StringComparison.Ordinal))
            {
                Settings.Default.LegalDocLicenseKey = preservedState.LegalDocLicenseKey;
                changed = true;
            }

            if (Settings.Default.DemoEverActivated != preservedState.DemoEverActivated)
            {
                Settings.Default.DemoEverActivated = preservedState.DemoEverActivated;
                changed = true;
            }

            // Skipping the save avoids rewriting the user config when the import left these values
            // unchanged.
            if (!changed)
                return;

            try
            {
                // The helper reports a failed save itself; errors it lets through reach these
                // handlers.
                UserSettingsSaveHelper.TrySaveFromCaller(reportFailure: true);
            }
            catch (ConfigurationErrorsException ex)
            {
                ErrorReportHelper.ReportMessage("No se pudo guardar la configuración de licencia tras importar el respaldo: " + ex.Message);
                return;
            }
            catch (Exception ex)
            {
                ErrorReportHelper.ReportMessage("Error inesperado al guardar la configuración de licencia tras importar el respaldo: " + ex.Message);
                return;
            }
        }
    }
}
