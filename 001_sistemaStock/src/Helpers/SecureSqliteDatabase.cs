/*
 * Manages the application's SQLCipher-encrypted SQLite files. It initializes the native provider
 * once, builds keyed connection strings, and brings the main and mirror databases into a valid
 * encrypted state when asked, converting legacy plain files and rekeying files that still use a
 * Base64 passphrase to a raw hex key. Every Microsoft.Data.Sqlite connection here is made through
 * CreateConnection, which first makes sure the provider is initialized. Encrypted and plain copies
 * share one routine that recreates the schema from sqlite_master, copies rows, then adds indexes,
 * views and triggers. For a corrupt main file it tries REINDEX on a copy, then a row-by-row
 * salvage into a new file, swapping either in only after validation and storing a report that
 * callers read once; other entry points preserve, restore or replace a damaged file set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Data.SQLite;
using Dapper;
using SQLitePCL;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Static, with shared state in only two places: the provider-initialization flags and the last
    /// repair report, each with its own lock object.
    /// </summary>
    internal static class SecureSqliteDatabase
    {
        /// <summary>
        /// SecureDatabaseFileName is also the file name IsCanonicalMainDatabasePath expects at the
        /// end of the canonical path.
        /// </summary>
        public const string SecureDatabaseFileName = "database.sicodb";
        public const string SecureMirrorFileName = "mirror.sicodb";
        /// <summary>
        /// Leftover unencrypted exports are recognized by this prefix followed by a dash, which is
        /// the pattern DeleteLeftoverPlainExports deletes.
        /// </summary>
        public const string PlainExportPrefix = "sqlite-export";
        /// <summary>
        /// Provider initialization state: a success flag, or the first exception, which is kept so
        /// later calls rethrow it instead of retrying Batteries_V2.Init.
        /// </summary>
        private static readonly object SqliteProviderInitLock = new();
        private static Exception? _sqliteProviderInitException;
        private static bool _sqliteProviderInitialized;

        /// <summary>
        /// Double-checked initialization: the unlocked checks keep the already-initialized path
        /// cheap, and the same checks repeat inside the lock so two threads that both miss the flag
        /// run Init only once. A failure is remembered permanently, so each later call throws a new
        /// wrapper around the same inner exception without retrying.
        /// </summary>
        public static void EnsureProviderInitialized()
        {
            if (_sqliteProviderInitialized)
            {
                return;
            }

            if (_sqliteProviderInitException != null)
            {
                throw BuildProviderInitializationException(_sqliteProviderInitException);
            }

            lock (SqliteProviderInitLock)
            {
                if (_sqliteProviderInitialized)
                {
                    return;
                }

                if (_sqliteProviderInitException != null)
                {
                    throw BuildProviderInitializationException(_sqliteProviderInitException);
                }

                try
                {
                    // Batteries_V2.Init from SQLitePCL wires up the native SQLite library; it has
                    // to run before any SqliteConnection is opened.
                    Batteries_V2.Init();
                    _sqliteProviderInitialized = true;
                }
                catch (Exception ex)
                {
                    // Stored before the logging below, so the failure stays cached even when
                    // building or writing the log entry throws.
                    _sqliteProviderInitException = ex;
                    // The log call sits in its own try with an empty catch, so a logging failure
                    // cannot replace the provider exception thrown next.
                    try
                    {
                        // Diagnostic context: process and OS architecture, runtime identity, the
                        // error and its inner error, and a failure kind chosen by
                        // IsApplicationControlBlocked.
                        var providerDetails = new Dictionary<string, string>
                        {
                            ["ProcessArchitecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
                            ["OSArchitecture"] = RuntimeInformation.OSArchitecture.ToString(),
                            ["RuntimeIdentifier"] = RuntimeInformation.RuntimeIdentifier,
                            ["FrameworkDescription"] = RuntimeInformation.FrameworkDescription,
                            ["OSDescription"] = RuntimeInformation.OSDescription,
                            ["ErrorType"] = ex.GetType().FullName,
                            ["ProviderFailureKind"] = IsApplicationControlBlocked(ex)
                                ? "ApplicationControlBlocked"
                                : "ProviderLoadFailed",
                            ["ErrorHResult"] = $"0x{ex.HResult:X8}",
                            ["ErrorMessage"] = ex.Message,
                            ["InnerErrorType"] = ex.InnerException?.GetType().FullName,
                            ["InnerErrorMessage"] = ex.InnerException?.Message
                        };
                        AppLog.Error(
                            "SQLCipher",
                            "ProviderInitFallo",
                            BuildProviderInitializationException(ex).Message,
                            ex,
                            "FALLA",
                            extra: providerDetails);
                    }
                    catch
                    {
                    }

                    // The thrown wrapper keeps ex as its inner exception; its message depends on
                    // whether the failure was classified as an application-control block.
                    throw BuildProviderInitializationException(ex);
                }
            }
        }

        /// <summary>
        /// Every connection in this class is built here: the provider is initialized first, and the
        /// new, still closed connection is handed to RegionalSqliteGuard.EnsureFunctionOnConnection
        /// before the caller opens it.
        /// </summary>
        public static SqliteConnection CreateConnection(string connectionString)
        {
            EnsureProviderInitialized();
            var connection = new SqliteConnection(connectionString);
            RegionalSqliteGuard.EnsureFunctionOnConnection(connection);
            return connection;
        }

        /// <summary>
        /// Order matters: the legacy key format is migrated first, then the existing encrypted file
        /// is checked (cipher integrity, integrity_check, then per-table metadata), then legacy
        /// plain files are handled. Corruption leads to REINDEX, then salvage, then an
        /// exception; wrong key, IO and disk-full errors throw without touching the file.
        /// </summary>
        public static string EnsureMainDatabase(string dataDirectory, string legacyPlainPath, string legacyEncryptedPath, string keyPath, byte[] key)
        {
            // Creates the data directory if needed, so the file checks and the empty-database
            // creation below have a folder to work in.
            EnsureProviderInitialized();
            Directory.CreateDirectory(dataDirectory);

            var securePath = Path.Combine(dataDirectory, SecureDatabaseFileName);
            // Raw hex form of the key; for example key bytes 0A FF give "x'0AFF'". The same string
            // is used for validation and for the returned connection string.
            var password = BuildPassword(key);
            var secureExists = File.Exists(securePath);
            if (secureExists)
            {
                // A file still keyed with the legacy Base64 passphrase is rekeyed before it is
                // validated with the raw key.
                MigrateLegacyKdfKeyIfNeeded(securePath, key);
            }

            // A missing file yields the Missing record; its failure kind is never read, because
            // every branch below that looks at the failure kind first requires secureExists.
            var validation = secureExists
                ? ValidateEncryptedDatabaseDetailed(securePath, password)
                : EncryptedDatabaseValidation.Missing;
            var secureValid = validation.IsValid;
            if (secureExists && secureValid)
            {
                var readValidation = ValidateReadableSchemaDetailed(securePath, password);
                if (!readValidation.IsValid)
                {
                    validation = readValidation;
                    secureValid = false;
                }
            }

            if (secureExists && secureValid)
            {
                MigrateLegacyKdfKeyIfNeeded(securePath, key);
            }

            // Only an existing file that failed validation is logged, together with the sizes and
            // presence of the legacy files, before the failure branches decide what to do.
            if (secureExists && !secureValid)
            {
                LogInvalidSecureDatabase(securePath, legacyPlainPath, legacyEncryptedPath, validation.FailureKind, validation.Detail);
            }

            if (secureValid)
            {
                // A valid encrypted file plus a legacy plain database.db: the plain file is kept
                // untouched when it or its WAL/SHM may hold newer changes; otherwise it is
                // encrypted into quarantine and removed.
                if (File.Exists(legacyPlainPath))
                {
                    if (LegacyPlainIsNewer(legacyPlainPath, securePath))
                    {
                        AppLog.Advertencia(
                            "SecureSqlite",
                            "LegacyMasNuevaConSecureValida",
                            "Se conserva database.db legacy porque parece tener cambios más recientes que database.sicodb válida. No se sobrescribe la base SQLCipher activa.",
                            "CONSERVADO",
                            extra: new Dictionary<string, string>
                                {
                                    ["SecureFile"] = Path.GetFileName(securePath),
                                    ["SecureLastWriteUtc"] = TryGetLastWriteUtc(securePath),
                                    ["LegacyPlainFile"] = Path.GetFileName(legacyPlainPath),
                                    ["LegacyPlainLastWriteUtc"] = TryGetLastWriteUtc(legacyPlainPath),
                                    ["LegacyWalExists"] = File.Exists(legacyPlainPath + "-wal") ? "SI" : "NO",
                                    ["LegacyShmExists"] = File.Exists(legacyPlainPath + "-shm") ? "SI" : "NO"
                                });
                    }
                    else
                    {
                        QuarantineLegacyPlain(legacyPlainPath, legacyEncryptedPath, key, "database");
                    }
                }
                else
                {
                    // No plain file: only stray -wal/-shm files of the plain path are removed and
                    // the older encrypted file is marked hidden.
                    TryRemovePlainRuntimeFiles(legacyPlainPath);
                    TryHideLegacyEncrypted(legacyEncryptedPath);
                }

                return BuildConnectionString(securePath, password);
            }

            if (secureExists)
            {
                // Wrong key or not a database: no repair is attempted and the file is left as is;
                // the caller gets a recovery-required exception carrying the path and the
                // main-local role.
                if (validation.FailureKind == SqliteFailureKind.NotADatabaseOrWrongKey)
                {
                    throw new SqliteRecoveryRequiredException(
                        SqliteCorruptionHelper.BuildKeyMismatchError(),
                        securePath,
                        databaseRole: SqliteDatabaseRole.MainLocal);
                }

                // Access, IO and disk-full errors are not treated as corruption, so they throw at
                // once without any repair attempt.
                if (validation.FailureKind is SqliteFailureKind.AccessOrIo or SqliteFailureKind.DiskFull)
                {
                    throw new InvalidOperationException(SqliteCorruptionHelper.BuildAccessError(), validation.Exception);
                }

                // Only the Corrupt kind reaches the repair steps; any other kind, such as Unknown,
                // throws here with the validation exception as inner.
                if (validation.FailureKind != SqliteFailureKind.Corrupt)
                {
                    throw new InvalidOperationException("No se pudo verificar la base local. Volvé a abrir PRIRATO y contactá a soporte si el problema persiste.", validation.Exception);
                }

                // REINDEX on a copy is tried first, then a row-level salvage; each swaps a
                // validated file into securePath only when it returns true, so the returned string
                // points at the repaired file.
                if (TryRepairWithReindex(securePath, password))
                {
                    return BuildConnectionString(securePath, password);
                }

                if (TrySalvageCorruptDatabase(securePath, password))
                {
                    return BuildConnectionString(securePath, password);
                }

                throw new SqliteRecoveryRequiredException(
                    SqliteCorruptionHelper.BuildUnrecoverableMessage(),
                    securePath,
                    databaseRole: SqliteDatabaseRole.MainLocal);
            }

            // No encrypted file exists. If only the older encrypted copy and its key file are
            // present, it is decrypted back to the plain path so the export below can convert it.
            if (!File.Exists(legacyPlainPath) && File.Exists(legacyEncryptedPath) && File.Exists(keyPath))
            {
                DatabaseEncryption.DecryptFileSafe(legacyEncryptedPath, legacyPlainPath, key);
            }

            if (File.Exists(legacyPlainPath))
            {
                // The plain file's WAL is checkpointed, its data copied into a new SQLCipher file,
                // and that file validated before the plain source is quarantined; a failed
                // validation throws with the plain file still in place.
                TryCheckpointLegacyPlain(legacyPlainPath);
                ExportPlainToEncrypted(legacyPlainPath, securePath, password);
                if (!IsValidEncryptedDatabase(securePath, password))
                {
                    throw new InvalidOperationException("La base SQLCipher creada no pasó la verificación de integridad.");
                }

                QuarantineLegacyPlain(legacyPlainPath, legacyEncryptedPath, key, "database");
                return BuildConnectionString(securePath, password);
            }

            if (!secureExists)
            {
                // Nothing to convert: a new empty encrypted database is created in WAL mode with
                // user_version 1.
                CreateEmptyEncryptedDatabase(securePath, password);
            }

            return BuildConnectionString(securePath, password);
        }

        /// <summary>
        /// Builds the normal keyed connection string, then overrides it as read-only with pooling
        /// off, so disposing the connection closes the file handle instead of returning it to the
        /// pool.
        /// </summary>
        public static SqliteConnection CreateReaderConnection(string securePath, byte[] key)
        {
            var connectionString = new SqliteConnectionStringBuilder(BuildConnectionString(securePath, key))
            {
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            return CreateConnection(connectionString.ToString());
        }

        /// <summary>
        /// Text-only test: any of the three markers, matched case-insensitively, counts as
        /// SQLCipher. The string from BuildConnectionString contains "cipher=sqlcipher" and returns
        /// true; "Data Source=x.db" returns false, as do null and whitespace.
        /// </summary>
        public static bool IsSqlCipherConnectionString(string connectionString)
        {
            return !string.IsNullOrWhiteSpace(connectionString)
                   && (connectionString.IndexOf("Password=", StringComparison.OrdinalIgnoreCase) >= 0
                       || connectionString.IndexOf("cipher=sqlcipher", StringComparison.OrdinalIgnoreCase) >= 0
                       || connectionString.IndexOf("key=x'", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Public overload that turns raw key bytes into the x'HEX' password form before building
        /// the URI-style data source.
        /// </summary>
        public static string BuildConnectionString(string path, byte[] key)
        {
            return BuildConnectionString(path, BuildPassword(key));
        }

        /// <summary>
        /// IsApplicationControlBlocked only forwards to ApplicationControlFailureHelper;
        /// BuildProviderInitializationException picks one of two user messages from its answer and
        /// always keeps the original exception as inner.
        /// </summary>
        internal static bool IsApplicationControlBlocked(Exception exception) =>
            ApplicationControlFailureHelper.IsBlocked(exception);

        internal static InvalidOperationException BuildProviderInitializationException(Exception innerException) =>
            new(
                IsApplicationControlBlocked(innerException)
                    ? "Windows bloqueó un componente necesario para abrir la base local de PRIRATO mediante una política de control de aplicaciones (0x800711C7). Este bloqueo no indica que la base esté dañada. Contactá a soporte para verificar el componente y su autorización en Windows antes de volver a abrir el sistema."
                    : "No se pudo inicializar Microsoft.Data.Sqlite/SQLCipher. Esto suele indicar una incompatibilidad de arquitectura (x86/x64) o un runtime nativo faltante.",
                innerException);

        /// <summary>
        /// Returns false instead of throwing: a blank path, null key or missing file short-circuit,
        /// and any exception from the key migration is logged and also yields false. A file still
        /// under the Base64 passphrase is rekeyed before the check.
        /// </summary>
        public static bool IsValidEncryptedDatabase(string path, byte[] key)
        {
            if (string.IsNullOrWhiteSpace(path) || key == null || !File.Exists(path))
            {
                return false;
            }

            try
            {
                MigrateLegacyKdfKeyIfNeeded(path, key);
                return IsValidEncryptedDatabase(path, BuildPassword(key));
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("SecureSqlite", "ValidarBase", $"No se pudo validar {Path.GetFileName(path)}.", "FALLA", extra: new Dictionary<string, string>
                {
                    ["Error"] = ex.Message
                });
                return false;
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively with database.sicodb inside a fixed folder under
        /// the current user's local application data; a relative path is resolved against the
        /// current directory first. Any exception from path handling gives false.
        /// </summary>
        public static bool IsCanonicalMainDatabasePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                var canonicalDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JalraFen",
                    "PRIRATO");
                var expectedPath = Path.GetFullPath(Path.Combine(canonicalDirectory, SecureDatabaseFileName));
                return string.Equals(Path.GetFullPath(path), expectedPath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lighter form of EnsureMainDatabase for the mirror file: it rekeys the legacy passphrase
        /// format, keeps a valid file and cleans up legacy files, or else converts a legacy plain
        /// file if one exists. There is no repair step; with an invalid file and no plain file the
        /// connection string is returned as it is.
        /// </summary>
        public static string EnsureMirrorDatabase(string securePath, string legacyPlainPath, string legacyEncryptedPath, byte[] key)
        {
            EnsureProviderInitialized();
            var password = BuildPassword(key);
            MigrateLegacyKdfKeyIfNeeded(securePath, key);

            if (File.Exists(securePath) && IsValidEncryptedDatabase(securePath, password))
            {
                if (File.Exists(legacyPlainPath))
                {
                    QuarantineLegacyPlain(legacyPlainPath, legacyEncryptedPath, key, "mirror");
                }
                else
                {
                    TryRemovePlainRuntimeFiles(legacyPlainPath);
                    TryHideLegacyEncrypted(legacyEncryptedPath);
                }

                return BuildConnectionString(securePath, password);
            }

            if (File.Exists(legacyPlainPath))
            {
                // deletePlain is true, so after a successful export the plain file is encrypted
                // into quarantine under the "mirror" prefix.
                return ExportPlainToEncryptedDatabase(legacyPlainPath, securePath, key, true, "mirror");
            }

            return BuildConnectionString(securePath, password);
        }

        /// <summary>
        /// Converts a plain SQLite file into an encrypted one at securePath, replacing any file
        /// already there. The plain file is touched only after validation passes: quarantined when
        /// both flags are true, deleted with its WAL/SHM when deletePlain is true and
        /// quarantinePlainFile false, and kept when deletePlain is false.
        /// </summary>
        public static string ExportPlainToEncryptedDatabase(string plainPath, string securePath, byte[] key, bool deletePlain, string quarantinePrefix, bool quarantinePlainFile = true)
        {
            var password = BuildPassword(key);
            TryCheckpointLegacyPlain(plainPath);
            ExportPlainToEncrypted(plainPath, securePath, password);
            if (!IsValidEncryptedDatabase(securePath, password))
            {
                throw new InvalidOperationException($"La base SQLCipher creada para {Path.GetFileName(securePath)} no pasó la verificación de integridad.");
            }

            if (deletePlain)
            {
                if (quarantinePlainFile)
                {
                    QuarantineLegacyPlain(plainPath, legacyEncryptedPath: null, key, quarantinePrefix);
                }
                else
                {
                    TryDeletePlainFile(plainPath);
                }
            }

            return BuildConnectionString(securePath, password);
        }

        /// <summary>
        /// Best effort: a failure to delete the plain copy is logged and not rethrown, so the
        /// completed export still returns its connection string.
        /// </summary>
        private static void TryDeletePlainFile(string plainPath)
        {
            try
            {
                if (File.Exists(plainPath))
                {
                    File.Delete(plainPath);
                }
                TryRemovePlainRuntimeFiles(plainPath);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("SecureSqlite", "EliminarPlanoTemporal", $"No se pudo eliminar {Path.GetFileName(plainPath)} después de cifrarlo.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.Message
                    });
            }
        }

        /// <summary>
        /// Decrypts by copying through two connections, the plain side having no key in its
        /// connection string. The source is rekeyed if needed and must validate first. With
        /// overwrite false an existing plainPath is kept and the copy runs against it.
        /// </summary>
        public static void ExportEncryptedToPlainDatabase(string securePath, string plainPath, byte[] key, bool overwrite)
        {
            var password = BuildPassword(key);
            MigrateLegacyKdfKeyIfNeeded(securePath, key);
            if (!IsValidEncryptedDatabase(securePath, password))
            {
                throw new InvalidOperationException($"La base SQLCipher {Path.GetFileName(securePath)} no pasó la verificación de integridad.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(plainPath)!);
            if (overwrite && File.Exists(plainPath))
            {
                File.Delete(plainPath);
            }

            using var encrypted = CreateConnection(BuildConnectionString(securePath, password));
            encrypted.Open();
            var plainBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = plainPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private
            };
            using (var plain = CreateConnection(plainBuilder.ToString()))
            {
                plain.Open();
                CopyPlainToEncrypted(encrypted, plain);
            }
            // Clears the pools so neither file stays held by a pooled handle after the method
            // returns.
            SqliteConnection.ClearAllPools();
        }

        /// <summary>
        /// Deletes every file in the folder whose name starts with "sqlite-export-", counting each
        /// failed delete; a failure to enumerate the folder counts as one failure. Example: three
        /// matches with one locked gives deleted 2 and failed 1, logged as PARCIAL, and returns 2.
        /// A missing folder returns 0 and logs nothing.
        /// </summary>
        public static int DeleteLeftoverPlainExports(string directory)
        {
            var deleted = 0;
            var failed = 0;
            try
            {
                if (!Directory.Exists(directory))
                {
                    return 0;
                }

                foreach (var path in Directory.EnumerateFiles(directory, PlainExportPrefix + "-*"))
                {
                    try
                    {
                        File.Delete(path);
                        deleted++;
                    }
                    catch (IOException)
                    {
                        failed++;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        failed++;
                    }
                }
            }
            catch (IOException)
            {
                failed++;
            }
            catch (UnauthorizedAccessException)
            {
                failed++;
            }

            if (deleted > 0 || failed > 0)
            {
                AppLog.Info(
                    "SecureSqlite",
                    "LimpiarExportacionesPlanas",
                    "Se eliminaron copias sin cifrar que quedaron de un asistente interrumpido.",
                    failed == 0 ? "OK" : "PARCIAL",
                    extra: new Dictionary<string, string>
                    {
                        ["Cantidad"] = deleted.ToString(CultureInfo.InvariantCulture),
                        ["Fallidos"] = failed.ToString(CultureInfo.InvariantCulture)
                    });
            }

            return deleted;
        }

        /// <summary>
        /// Copies a validated encrypted database into a new encrypted file at snapshotPath under
        /// the same key, deleting any existing snapshot first. Schema and rows are recreated rather
        /// than bytes copied, and the final WAL checkpoint leaves the data in the snapshot's main
        /// file.
        /// </summary>
        public static void CreateEncryptedSnapshot(string securePath, string snapshotPath, byte[] key)
        {
            var password = BuildPassword(key);
            MigrateLegacyKdfKeyIfNeeded(securePath, key);
            if (!IsValidEncryptedDatabase(securePath, password))
            {
                throw new InvalidOperationException($"La base SQLCipher {Path.GetFileName(securePath)} no pasó la verificación de integridad.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(snapshotPath)!);
            if (File.Exists(snapshotPath))
            {
                File.Delete(snapshotPath);
            }

            using var source = CreateConnection(BuildConnectionString(securePath, password));
            source.Open();

            var target = CreateConnection(BuildConnectionString(snapshotPath, password));
            try
            {
                using (target)
                {
                    target.Open();
                    CopyPlainToEncrypted(source, target);
                    target.Execute("PRAGMA wal_checkpoint(TRUNCATE);");
                }
            }
            finally
            {
                // Runs even when the copy throws, releasing the pooled handle for the snapshot so
                // the file is not kept open; errors from clearing the pool are ignored.
                try
                {
                    SqliteConnection.ClearPool(target);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// SQLCipher strings are parsed with the Microsoft.Data.Sqlite builder and their file: URI
        /// is reduced to a local path; other strings are parsed with the System.Data.SQLite
        /// builder. Returns false only when parsing throws, with dataSource left empty.
        /// </summary>
        public static bool TryGetDataSource(string connectionString, out string dataSource)
        {
            dataSource = string.Empty;
            try
            {
                if (IsSqlCipherConnectionString(connectionString))
                {
                    var sqlCipherBuilder = new SqliteConnectionStringBuilder(connectionString);
                    dataSource = NormalizeDataSource(sqlCipherBuilder.DataSource);
                    return true;
                }

                var builder = new SQLiteConnectionStringBuilder(connectionString);
                dataSource = builder.DataSource ?? string.Empty;
                return true;
            }
            catch
            {
                dataSource = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// ReadWriteCreate means opening this string creates the file if it is missing; Private
        /// cache keeps each connection's page cache separate.
        /// </summary>
        private static string BuildConnectionString(string path, string password)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = BuildSqlCipherDataSource(path, password),
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private
            };

            return builder.ToString();
        }

        private static string BuildSqlCipherDataSource(string path, string password)
        {
            var fileUri = new Uri(Path.GetFullPath(path)).AbsoluteUri;
            var keyPart = IsRawSqlCipherPassword(password)
                ? password
                : Uri.EscapeDataString(password);
            return fileUri + "?cipher=sqlcipher&legacy=4&key=" + keyPart;
        }

        /// <summary>
        /// True only for x'...' with a non-empty, even-length run of hex digits between the quotes:
        /// "x'0AFF'" is raw, while "x''" and "x'ABC'" are not and get escaped like a passphrase.
        /// </summary>
        private static bool IsRawSqlCipherPassword(string password)
        {
            if (string.IsNullOrWhiteSpace(password) ||
                !password.StartsWith("x'", StringComparison.OrdinalIgnoreCase) ||
                !password.EndsWith("'", StringComparison.Ordinal))
            {
                return false;
            }

            var hex = password[2..^1];
            return hex.Length > 0 && hex.Length % 2 == 0 && hex.All(Uri.IsHexDigit);
        }

        private static string NormalizeDataSource(string? dataSource)
        {
            if (string.IsNullOrWhiteSpace(dataSource))
            {
                return string.Empty;
            }

            var raw = dataSource.Trim();
            if (!raw.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                return raw;
            }

            try
            {
                if (Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.IsFile)
                {
                    return uri.LocalPath;
                }
            }
            catch
            {
            }

            var questionMark = raw.IndexOf('?', StringComparison.Ordinal);
            if (questionMark < 0)
            {
                return raw["file:".Length..];
            }

            return raw[..questionMark]["file:".Length..];
        }

        /// <summary>
        /// SQLCipher uses a key in x'HEX' form as raw key bytes, skipping its passphrase key
        /// derivation; Convert.ToHexString emits upper-case hex, two digits per byte.
        /// </summary>
        private static string BuildPassword(byte[] key)
        {
            return "x'" + Convert.ToHexString(key) + "'";
        }

        /// <summary>
        /// The older form is the Base64 text of the same bytes used as a passphrase, which
        /// SQLCipher runs through its key derivation; in this class only
        /// MigrateLegacyKdfKeyIfNeeded uses it.
        /// </summary>
        private static string BuildLegacyKdfPassword(byte[] key)
        {
            return Convert.ToBase64String(key);
        }

        /// <summary>
        /// Rekeys a file from the Base64 passphrase to the raw key. It does nothing when the file
        /// is missing, already opens with the raw key, does not open with the passphrase either, or
        /// opens with it but holds no tables. A failed rekey is logged and rethrown, and after a
        /// rekey the file must open with the raw key or an exception is thrown.
        /// </summary>
        private static void MigrateLegacyKdfKeyIfNeeded(string path, byte[] key)
        {
            if (!File.Exists(path))
            {
                return;
            }

            var rawPassword = BuildPassword(key);
            if (CanReadSchemaWithPassword(path, rawPassword))
            {
                return;
            }

            var legacyPassword = BuildLegacyKdfPassword(key);
            if (!CanReadSchemaWithPassword(path, legacyPassword))
            {
                return;
            }

            var filas = ContarFilasLegibles(path, legacyPassword);
            if (filas <= 0)
            {
                return;
            }

            AppLog.Info("SecureSqlite", "MigrarKdf",
                $"Migrando {Path.GetFileName(path)} de clave KDF legacy a clave raw.",
                "OK");

            try
            {
                using var conn = CreateConnection(BuildConnectionString(path, legacyPassword));
                conn.Open();
                conn.Execute("PRAGMA rekey = \"" + rawPassword + "\";");
            }
            catch (Exception ex)
            {
                AppLog.Error("SecureSqlite", "MigrarKdf",
                    "No se pudo re-cifrar la base con la clave raw; el archivo no se modificó de forma confirmada.",
                    ex, "FALLA", extra: new Dictionary<string, string>
                    {
                        ["SecureFile"] = Path.GetFileName(path)
                    });
                throw;
            }

            // Pooled connections opened with the old key are dropped so the check below opens a
            // new handle with the raw key.
            SqliteConnection.ClearAllPools();

            if (!CanReadSchemaWithPassword(path, rawPassword))
            {
                throw new InvalidOperationException(
                    "La migración de clave SQLCipher de " + Path.GetFileName(path) + " falló: la base no abre con la clave nueva.");
            }

            AppLog.Info(
                "SecureSqlite",
                "MigrarKdf",
                "Migración de clave completada para " + Path.GetFileName(path) + ".",
                "OK",
                extra: new Dictionary<string, string> { ["FilasPrevias"] = filas.ToString(CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// With SQLCipher a wrong key can surface only on the first read, which this sqlite_master
        /// query forces; any exception, from opening or reading, gives false.
        /// </summary>
        private static bool CanReadSchemaWithPassword(string path, string password)
        {
            try
            {
                using var conn = CreateConnection(BuildConnectionString(path, password));
                conn.Open();
                conn.ExecuteScalar<long>("SELECT count(*) FROM sqlite_master;");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts the table entries in sqlite_master, not rows, and returns 0 on any failure;
        /// MigrateLegacyKdfKeyIfNeeded uses 0 to leave table-less files alone.
        /// </summary>
        private static long ContarFilasLegibles(string path, string password)
        {
            try
            {
                using var conn = CreateConnection(BuildConnectionString(path, password));
                conn.Open();
                return conn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table';");
            }
            catch
            {
                return 0;
            }
        }

        private static bool CanOpenWithPassword(string path, string password)
        {
            try
            {
                using var conn = CreateConnection(BuildConnectionString(path, password));
                conn.Open();
                conn.ExecuteScalar<long>("SELECT count(*) FROM sqlite_master;");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The plain file counts as newer when its own write time is later than the encrypted
        /// file's, or when its -wal or -shm may hold changes. Example: encrypted written at 10:00,
        /// plain at 09:00 with a 4 KB -wal gives true, because any non-empty runtime file counts
        /// whatever its time.
        /// </summary>
        private static bool LegacyPlainIsNewer(string legacyPlainPath, string securePath)
        {
            if (!File.Exists(legacyPlainPath) || !File.Exists(securePath))
            {
                return false;
            }

            var secureWrite = File.GetLastWriteTimeUtc(securePath);
            if (File.GetLastWriteTimeUtc(legacyPlainPath) > secureWrite)
            {
                return true;
            }

            return LegacyRuntimeFileMayContainChanges(legacyPlainPath + "-wal", secureWrite)
                   || LegacyRuntimeFileMayContainChanges(legacyPlainPath + "-shm", secureWrite);
        }

        /// <summary>
        /// Missing file gives false; a non-empty file or one written after the encrypted file gives
        /// true. If the file cannot be inspected the answer is true, so a doubt keeps the legacy
        /// file.
        /// </summary>
        private static bool LegacyRuntimeFileMayContainChanges(string path, DateTime secureWriteUtc)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }

                var info = new FileInfo(path);
                return info.Length > 0 || info.LastWriteTimeUtc > secureWriteUtc;
            }
            catch
            {
                return true;
            }
        }
        private static void CreateEmptyEncryptedDatabase(string securePath, string password)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(securePath)!);
            using var secure = CreateConnection(BuildConnectionString(securePath, password));
            secure.Open();
            secure.Execute("PRAGMA journal_mode=WAL;");
            secure.Execute("PRAGMA user_version=1;");
        }

        /// <summary>
        /// Writes into securePath + ".tmp" first, so securePath is replaced only by a finished,
        /// integrity-checked file. Any earlier temp file and its WAL/SHM are removed so the copy
        /// starts from an empty database.
        /// </summary>
        private static void ExportPlainToEncrypted(string plainPath, string securePath, string password)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(securePath)!);
            var tempSecurePath = securePath + ".tmp";
            if (File.Exists(tempSecurePath))
            {
                File.Delete(tempSecurePath);
            }
            TryRemoveDatabaseRuntimeFiles(tempSecurePath);

            var plainBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = plainPath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private
            };

            // The plain side opens ReadWrite without create, so a missing plain file fails here
            // instead of producing an empty copy.
            using var plain = CreateConnection(plainBuilder.ToString());
            plain.Open();

            using (var encrypted = CreateConnection(BuildConnectionString(tempSecurePath, password)))
            {
                encrypted.Open();
                CopyPlainToEncrypted(plain, encrypted);
            }
            // The encrypted connection is disposed before this; finalization reopens the temp
            // file, folds its WAL in and switches to DELETE journaling, so the move below carries
            // one self-contained file.
            FinalizeEncryptedExport(tempSecurePath, password);
            // Pools are cleared so no handle keeps the temp or target file open during the move,
            // and old -wal/-shm beside securePath are removed so they are not left next to the new
            // file.
            SqliteConnection.ClearAllPools();
            TryRemoveDatabaseRuntimeFiles(securePath);
            File.Move(tempSecurePath, securePath, true);
            TryRemoveDatabaseRuntimeFiles(tempSecurePath);
        }

        /// <summary>
        /// Throws with the integrity_check text when the result is not "ok", which stops
        /// ExportPlainToEncrypted before the temp file is moved over securePath.
        /// </summary>
        private static void FinalizeEncryptedExport(string encryptedPath, string password)
        {
            using var encrypted = CreateConnection(BuildConnectionString(encryptedPath, password));
            encrypted.Open();
            encrypted.Execute("PRAGMA wal_checkpoint(TRUNCATE);");
            encrypted.Execute("PRAGMA journal_mode=DELETE;");
            var result = encrypted.ExecuteScalar<string>("PRAGMA integrity_check;");
            if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"La base SQLCipher temporal {Path.GetFileName(encryptedPath)} no pasó la verificación de integridad: {result}");
            }
        }

        /// <summary>
        /// Outcome of one validation pass: Detail is "ok" or the truncated error text, Exception
        /// the caught error when there was one, and FailureKind is Unknown on success.
        /// </summary>
        private sealed record EncryptedDatabaseValidation(
            bool IsValid,
            SqliteFailureKind FailureKind,
            string Detail,
            Exception? Exception)
        {
            public static EncryptedDatabaseValidation Missing { get; } =
                new(false, SqliteFailureKind.AccessOrIo, "Archivo inexistente", null);
        }

        /// <summary>
        /// Three checks on one connection: reading sqlite_master proves the key works,
        /// cipher_integrity_check must return no non-blank rows, and integrity_check must return
        /// "ok". Any exception is classified by SqliteCorruptionHelper and logged, so callers can
        /// tell a wrong key, IO, disk full and corruption apart.
        /// </summary>
        private static EncryptedDatabaseValidation ValidateEncryptedDatabaseDetailed(string path, string password)
        {
            try
            {
                using var connection = CreateConnection(BuildConnectionString(path, password));
                connection.Open();
                connection.ExecuteScalar<long>("SELECT count(*) FROM sqlite_master;");

                try
                {
                    // Each non-blank row returned is one cipher-level error; all of them are
                    // truncated and joined with " | " into Detail.
                    var cipherErrors = connection
                        .Query<string>("PRAGMA cipher_integrity_check;")
                        .Where(error => !string.IsNullOrWhiteSpace(error))
                        .ToList();
                    if (cipherErrors.Count > 0)
                    {
                        return new EncryptedDatabaseValidation(
                            false,
                            SqliteFailureKind.Corrupt,
                            string.Join(" | ", cipherErrors.Select(SqliteCorruptionHelper.Truncate)),
                            null);
                    }
                }
                catch (Exception ex) when (SqliteCorruptionHelper.ClassifyFailure(ex) is SqliteFailureKind.Unknown)
                {
                    // Este pragma está disponible cuando el provider SQLCipher expone la función nativa.
                    // No debe cambiar la detección de corrupción para copias o builds antiguas.
                }

                // integrity_check returns "ok" as its single row when the file is sound; otherwise
                // the first row is kept, truncated, as Detail.
                var result = connection.ExecuteScalar<string>("PRAGMA integrity_check;");
                return string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase)
                    ? new EncryptedDatabaseValidation(true, SqliteFailureKind.Unknown, "ok", null)
                    : new EncryptedDatabaseValidation(false, SqliteFailureKind.Corrupt, SqliteCorruptionHelper.Truncate(result), null);
            }
            catch (Exception ex)
            {
                var kind = SqliteCorruptionHelper.ClassifyFailure(ex);
                AppLog.Advertencia("SecureSqlite", "Integridad", $"Integridad fallida para {Path.GetFileName(path)}.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.Message,
                        ["FailureKind"] = kind.ToString()
                    });
                return new EncryptedDatabaseValidation(false, kind, SqliteCorruptionHelper.Truncate(ex.Message), ex);
            }
        }

        /// <summary>
        /// Metadata-only pass run after the integrity checks; any failure reading table_info
        /// becomes a classified, non-valid result, without logging.
        /// </summary>
        private static EncryptedDatabaseValidation ValidateReadableSchemaDetailed(string path, string password)
        {
            try
            {
                using var connection = CreateConnection(BuildConnectionString(path, password));
                connection.Open();
                ValidateReadableSchema(connection);
                return new EncryptedDatabaseValidation(true, SqliteFailureKind.Unknown, "ok", null);
            }
            catch (Exception ex)
            {
                var kind = SqliteCorruptionHelper.ClassifyFailure(ex);
                return new EncryptedDatabaseValidation(false, kind, SqliteCorruptionHelper.Truncate(ex.Message), ex);
            }
        }

        /// <summary>
        /// Pass/fail form of the detailed validation; on exceptions the detailed method has already
        /// logged the error.
        /// </summary>
        private static bool IsValidEncryptedDatabase(string path, string password)
        {
            return ValidateEncryptedDatabaseDetailed(path, password).IsValid;
        }

        /// <summary>
        /// Copies schema and data between two open connections in either direction, whatever each
        /// side's encryption. Foreign keys are off on the target so tables can be filled in name
        /// order, and one source transaction gives a single consistent read. Tables are created and
        /// filled before indexes, views and triggers, so indexes are built once over the copied
        /// rows and triggers do not fire for them.
        /// </summary>
        private static void CopyPlainToEncrypted(SqliteConnection source, SqliteConnection target)
        {
            target.Execute("PRAGMA foreign_keys=OFF;");
            using var sourceTransaction = source.BeginTransaction();

            // Internal sqlite_ objects and entries without SQL, such as automatic indexes, are
            // skipped; tables sort first, then views, indexes and triggers, each by name.
            var objects = source.Query<(string type, string name, string sql)>(
                """
                  SELECT type, name, sql
                  FROM sqlite_master
                  WHERE sql IS NOT NULL
                    AND name NOT LIKE 'sqlite_%'
                  ORDER BY CASE type WHEN 'table' THEN 0 WHEN 'view' THEN 2 WHEN 'index' THEN 3 WHEN 'trigger' THEN 4 ELSE 5 END, name;
                """,
                transaction: sourceTransaction).ToList();

            foreach (var obj in objects.Where(row => row.type == "table"))
            {
                try
                {
                    target.Execute(obj.sql);
                    // The created table is compared with the source's column list and any missing
                    // columns are added before a single row is inserted.
                    EnsureAddedColumnsArePresent(source, target, obj.name, sourceTransaction);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("No se pudo preparar la estructura de la tabla '" + obj.name + "' al crear el snapshot.", ex);
                }
            }

            foreach (var table in objects.Where(row => row.type == "table").Select(row => row.name))
            {
                try
                {
                    CopyTable(source, target, table, sourceTransaction);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("No se pudo copiar la tabla '" + table + "' al crear el snapshot.", ex);
                }
            }

            foreach (var obj in objects.Where(row => row.type != "table"))
            {
                target.Execute(obj.sql);
            }

            // The schema version in user_version is carried over, and foreign keys are turned back
            // on once every object exists.
            var userVersion = source.ExecuteScalar<int>("PRAGMA user_version;", transaction: sourceTransaction);
            target.Execute($"PRAGMA user_version={userVersion};");
            target.Execute("PRAGMA foreign_keys=ON;");

            // The source transaction only read data; committing it ends the consistent snapshot
            // used for the copy.
            sourceTransaction.Commit();
        }

        /// <summary>
        /// Adds to the target table each source column it lacks, with the source's declared type or
        /// TEXT when blank. A default is added only when CanUseAlterTableDefault accepts it, and
        /// NOT NULL only together with a default, since ADD COLUMN rejects NOT NULL without one.
        /// Example: source Qty INTEGER NOT NULL DEFAULT 0 missing on target gives ADD COLUMN "Qty"
        /// INTEGER NOT NULL DEFAULT 0.
        /// </summary>
        private static void EnsureAddedColumnsArePresent(SqliteConnection source, SqliteConnection target, string tableName, SqliteTransaction sourceTransaction)
        {
            var sourceColumns = ReadTableColumns(source, tableName, sourceTransaction);
            var targetColumns = ReadTableColumns(target, tableName).Select(column => column.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var column in sourceColumns)
            {
                if (targetColumns.Contains(column.Name))
                {
                    continue;
                }

                var type = string.IsNullOrWhiteSpace(column.Type) ? "TEXT" : column.Type;
                var defaultClause = CanUseAlterTableDefault(column.DefaultValue)
                    ? " DEFAULT " + column.DefaultValue
                    : string.Empty;
                var notNullClause = column.IsNotNull && defaultClause.Length > 0
                    ? " NOT NULL"
                    : string.Empty;
                target.Execute($"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN {QuoteIdentifier(column.Name)} {type}{notNullClause}{defaultClause};");
                targetColumns.Add(column.Name);
            }
        }

        private static List<SqliteColumnInfo> ReadTableColumns(SqliteConnection connection, string tableName, SqliteTransaction? transaction = null)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "PRAGMA table_info(" + QuoteIdentifier(tableName) + ");";
            using var reader = command.ExecuteReader();
            var columns = new List<SqliteColumnInfo>();
            while (reader.Read())
            {
                columns.Add(new SqliteColumnInfo
                {
                    Name = reader.GetString(1),
                    Type = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    IsNotNull = reader.GetInt32(3) != 0,
                    DefaultValue = reader.IsDBNull(4) ? null : reader.GetValue(4)?.ToString()
                });
            }

            return columns;
        }

        /// <summary>
        /// Accepts only constant defaults: NULL, quoted strings, X'..' blobs and numbers parsed
        /// with invariant culture. CURRENT_TIME, CURRENT_DATE, CURRENT_TIMESTAMP and expressions
        /// such as (datetime('now')) give false, so the column is added without a default. Example:
        /// "0", "-1.5e3" and "'abc'" pass; blank fails.
        /// </summary>
        private static bool CanUseAlterTableDefault(string? defaultValue)
        {
            if (string.IsNullOrWhiteSpace(defaultValue))
            {
                return false;
            }

            var value = defaultValue.Trim();
            if (value.Equals("CURRENT_TIME", StringComparison.OrdinalIgnoreCase)
                || value.Equals("CURRENT_DATE", StringComparison.OrdinalIgnoreCase)
                || value.Equals("CURRENT_TIMESTAMP", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return value.Equals("NULL", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("'", StringComparison.Ordinal)
                || value.StartsWith("\"", StringComparison.Ordinal)
                || value.StartsWith("X'", StringComparison.OrdinalIgnoreCase)
                || decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// One row of table_info; DefaultValue is the default's SQL text as stored, so a string
        /// default keeps its quotes.
        /// </summary>
        private sealed class SqliteColumnInfo
        {
            public string Name { get; init; } = string.Empty;
            public string Type { get; init; } = string.Empty;
            public bool IsNotNull { get; init; }
            public string? DefaultValue { get; init; }
        }

        /// <summary>
        /// Copies every row with one INSERT whose parameters are reused per row, inside one target
        /// transaction committed at the end; column names come from the reader, so the INSERT
        /// follows the source column order. A failing row throws, and the uncommitted inserts roll
        /// back when the transaction is disposed.
        /// </summary>
        private static void CopyTable(SqliteConnection source, SqliteConnection target, string tableName, SqliteTransaction? sourceTransaction)
        {
            using var readCommand = source.CreateCommand();
            readCommand.Transaction = sourceTransaction;
            readCommand.CommandText = "SELECT * FROM " + QuoteIdentifier(tableName) + ";";
            using var reader = readCommand.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                return;
            }

            var columnNames = string.Join(", ", Enumerable.Range(0, reader.FieldCount).Select(i => QuoteIdentifier(reader.GetName(i))));
            var parameterNames = string.Join(", ", Enumerable.Range(0, reader.FieldCount).Select(i => $"@p{i}"));
            using var writeTransaction = target.BeginTransaction();
            using var insertCommand = target.CreateCommand();
            insertCommand.Transaction = writeTransaction;
            insertCommand.CommandText = $"INSERT INTO {QuoteIdentifier(tableName)} ({columnNames}) VALUES ({parameterNames});";

            for (var i = 0; i < reader.FieldCount; i++)
            {
                insertCommand.Parameters.Add(new SqliteParameter($"@p{i}", DBNull.Value));
            }

            while (reader.Read())
            {
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // DBNull is assigned explicitly for NULL values so the previous row's value is
                    // never carried into this one.
                    insertCommand.Parameters[i].Value = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                }

                insertCommand.ExecuteNonQuery();
            }

            writeTransaction.Commit();
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any inner quote: my"table becomes "my""table",
        /// and null becomes "".
        /// </summary>
        private static string QuoteIdentifier(string identifier)
        {
            return "\"" + (identifier ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        /// <summary>
        /// Opens the plain file through System.Data.SQLite and truncates its WAL into the main
        /// file, so later steps that encrypt or copy the main file alone still hold every committed
        /// change. A failure is only logged.
        /// </summary>
        private static void TryCheckpointLegacyPlain(string legacyPlainPath)
        {
            try
            {
                using var connection = new SQLiteConnection("Data Source=" + legacyPlainPath + ";Version=3;");
                connection.Open();
                connection.Execute("PRAGMA wal_checkpoint(TRUNCATE);");
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("SecureSqlite", "ConsolidarWal", "No se pudo consolidar WAL legacy.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.Message
                    });
            }
        }

        /// <summary>
        /// Encrypts the plain file with DatabaseEncryption into
        /// "&lt;prefix&gt;.legacy-&lt;yyyyMMddHHmmss UTC&gt;.db.enc" in the same folder and deletes
        /// the plain file only after that succeeded. Any failure is logged and leaves the plain
        /// file in place; the legacy encrypted file is hidden in every case.
        /// </summary>
        private static void QuarantineLegacyPlain(string legacyPlainPath, string? legacyEncryptedPath, byte[] key, string quarantinePrefix)
        {
            try
            {
                var quarantine = Path.Combine(
                    Path.GetDirectoryName(legacyPlainPath)!,
                    $"{quarantinePrefix}.legacy-{DateTime.UtcNow:yyyyMMddHHmmss}.db.enc");
                DatabaseEncryption.EncryptFileSafe(legacyPlainPath, quarantine, key);
                File.Delete(legacyPlainPath);
                TryRemovePlainRuntimeFiles(legacyPlainPath);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("SecureSqlite", "Cuarentenar", $"No se pudo cuarentenar {Path.GetFileName(legacyPlainPath)} legacy.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.Message
                    });
            }

            TryHideLegacyEncrypted(legacyEncryptedPath);
        }

        /// <summary>
        /// Sizes are logged as null when a file is missing or unreadable, existence as SI/NO, plus
        /// whether a -wal file sits beside the encrypted file.
        /// </summary>
        private static void LogInvalidSecureDatabase(string securePath, string legacyPlainPath, string legacyEncryptedPath, SqliteFailureKind failureKind, string detail)
        {
            AppLog.Advertencia("SecureSqlite", "BaseInvalida", "La base SQLCipher local no pasó la verificación de integridad.", "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["SecureFile"] = Path.GetFileName(securePath),
                    ["SecureSizeBytes"] = TryGetLength(securePath)?.ToString(CultureInfo.InvariantCulture),
                    ["LegacyPlainExists"] = File.Exists(legacyPlainPath) ? "SI" : "NO",
                    ["LegacyPlainSizeBytes"] = TryGetLength(legacyPlainPath)?.ToString(CultureInfo.InvariantCulture),
                    ["LegacyEncryptedExists"] = File.Exists(legacyEncryptedPath) ? "SI" : "NO",
                    ["LegacyEncryptedSizeBytes"] = TryGetLength(legacyEncryptedPath)?.ToString(CultureInfo.InvariantCulture),
                    ["FailureKind"] = failureKind.ToString(),
                    ["ValidationDetail"] = SqliteCorruptionHelper.Truncate(detail),
                    ["WalExists"] = File.Exists(securePath + "-wal") ? "SI" : "NO"
                });
        }

        /// <summary>
        /// Last repair report, written by the REINDEX or salvage path and cleared when read; the
        /// lock makes store and consume atomic across threads.
        /// </summary>
        private static readonly object SalvageReportLock = new();
        private static SalvageReport? _lastSalvageReport;
        /// <summary>
        /// Returns the stored report once; a second call returns null until another repair stores a
        /// new one.
        /// </summary>
        public static SalvageReport? ConsumeLastSalvageReport()
        {
            lock (SalvageReportLock)
            {
                var report = _lastSalvageReport;
                _lastSalvageReport = null;
                return report;
            }
        }

        /// <summary>
        /// Copies the database, its -wal if present, and dbkey.dat from the same folder next to it,
        /// leaving the originals in place. Pools of both libraries are cleared first so no pooled
        /// handle keeps the files open. If any copy fails, the copies already made are deleted and
        /// the error rethrown; the report holds file names only.
        /// </summary>
        public static CorruptDatabaseCopyReport PreserveCorruptDatabaseCopy(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
            {
                throw new FileNotFoundException("No se encontró la base dañada para preservarla.", databasePath);
            }

            SqliteConnection.ClearAllPools();
            SQLiteConnection.ClearAllPools();

            var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            // With stamp S in yyyyMMddHHmmssfff UTC, the copies are "<db>.corrupt-S",
            // "<db>.corrupt-S-wal" and "<db>.corrupt-S.dbkey.dat".
            var preservedPath = databasePath + ".corrupt-" + stamp;
            var preservedWalPath = File.Exists(databasePath + "-wal")
                ? preservedPath + "-wal"
                : null;
            var keyPath = Path.Combine(Path.GetDirectoryName(databasePath)!, "dbkey.dat");
            var preservedKeyPath = File.Exists(keyPath)
                ? preservedPath + ".dbkey.dat"
                : null;

            try
            {
                // overwrite false: an existing copy with the same name makes this throw instead of
                // being replaced.
                File.Copy(databasePath, preservedPath, overwrite: false);
                if (preservedWalPath != null)
                {
                    File.Copy(databasePath + "-wal", preservedWalPath, overwrite: false);
                }
                if (preservedKeyPath != null)
                {
                    File.Copy(keyPath, preservedKeyPath, overwrite: false);
                }

                AppLog.Advertencia(
                    "SecureSqlite",
                    "PreservarAntesDeRestaurar",
                    "Se conservó la base dañada antes de aplicar un respaldo.",
                    "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["DatabaseFile"] = Path.GetFileName(preservedPath),
                        ["WalFile"] = preservedWalPath == null ? "N/A" : Path.GetFileName(preservedWalPath),
                        ["KeyFile"] = preservedKeyPath == null ? "N/A" : Path.GetFileName(preservedKeyPath)
                    });

                return new CorruptDatabaseCopyReport(
                    Path.GetFileName(preservedPath),
                    preservedWalPath == null ? null : Path.GetFileName(preservedWalPath),
                    preservedKeyPath == null ? null : Path.GetFileName(preservedKeyPath));
            }
            catch
            {
                TryDelete(preservedKeyPath ?? string.Empty);
                TryDelete(preservedWalPath ?? string.Empty);
                TryDelete(preservedPath);
                throw;
            }
        }

        /// <summary>
        /// Replaces the active database with a new empty one after preserving the old file set. The
        /// key in dbkey.dat is reused when it reads as 32 bytes; a CryptographicException or
        /// another length leads to a new random 32-byte key, written only after the new file passed
        /// its checks. The new file is built at a ".fresh-" temp path and moved into place last.
        /// </summary>
        public static FreshDatabaseReport StartFreshDatabase(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
            {
                throw new FileNotFoundException("No se encontró la base dañada para iniciar una base nueva.", databasePath);
            }

            var directory = Path.GetDirectoryName(databasePath)
                ?? throw new InvalidOperationException("No se pudo resolver la carpeta de la base local.");
            var keyPath = Path.Combine(directory, "dbkey.dat");
            var temporaryPath = databasePath + ".fresh-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            var preserveKeyFile = File.Exists(keyPath);
            var keyRegenerated = false;
            var promoted = false;

            SqliteConnection.ClearAllPools();
            SQLiteConnection.ClearAllPools();
            // Preserved before anything else; if this throws, nothing on disk has changed.
            var preserved = PreserveCorruptDatabaseCopy(databasePath);
            byte[] key;
            try
            {
                // Exception types other than CryptographicException from reading the key are not
                // caught and leave the method with the preserved copy on disk and the active file
                // untouched.
                key = DatabaseEncryption.ReadExistingKey(keyPath);
                if (key.Length != 32)
                {
                    throw new CryptographicException("La clave local no tiene el tamaño esperado.");
                }
            }
            catch (CryptographicException)
            {
                key = RandomNumberGenerator.GetBytes(32);
                keyRegenerated = true;
            }

            try
            {
                // The new file is checkpointed, switched to DELETE journaling and
                // integrity-checked, so the single temp file can be moved without companion files.
                CreateEmptyEncryptedDatabase(temporaryPath, BuildPassword(key));
                using (var conn = CreateConnection(BuildConnectionString(temporaryPath, BuildPassword(key))))
                {
                    conn.Open();
                    conn.Execute("PRAGMA wal_checkpoint(TRUNCATE);");
                    conn.Execute("PRAGMA journal_mode=DELETE;");
                    var result = conn.ExecuteScalar<string>("PRAGMA integrity_check;");
                    if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("La base nueva no pasó la verificación de integridad: " + result);
                    }
                }

                SqliteConnection.ClearAllPools();
                TryRemoveDatabaseRuntimeFiles(temporaryPath);
                // A regenerated key replaces dbkey.dat only here, after the new database proved
                // sound and before the old file is deleted.
                if (keyRegenerated)
                {
                    DatabaseEncryption.WriteProtectedKey(keyPath, key);
                }
                TryDelete(databasePath + "-wal");
                TryDelete(databasePath + "-shm");
                File.Delete(databasePath);
                // Set before the move: once the old file is gone, a failed move still leads the
                // catch to restore the preserved copy.
                promoted = true;
                File.Move(temporaryPath, databasePath);

                AppLog.Advertencia(
                    "SecureSqlite",
                    "IniciarBaseNueva",
                    "Se creó una base local nueva por decisión explícita del usuario; la base anterior quedó preservada.",
                    "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["DatabaseFile"] = Path.GetFileName(databasePath),
                        ["PreservedFile"] = preserved.DatabaseFileName,
                        ["KeyRegenerated"] = keyRegenerated ? "SI" : "NO"
                    });
                return new FreshDatabaseReport(preserved.DatabaseFileName, keyRegenerated);
            }
            catch
            {
                // Rollback: the temp files are removed, and the preserved database, WAL and key
                // file are copied back when the old file may already be deleted or the key file
                // may have been rewritten. A key file that did not exist before is removed if one
                // was generated, and the original exception is rethrown.
                SqliteConnection.ClearAllPools();
                TryDelete(temporaryPath);
                TryRemoveDatabaseRuntimeFiles(temporaryPath);
                try
                {
                    if (promoted || keyRegenerated)
                    {
                        RestorePreservedDatabaseCopy(databasePath, preserved);
                    }
                }
                finally
                {
                    if (!preserveKeyFile && keyRegenerated)
                    {
                        TryDelete(keyPath);
                    }
                }
                throw;
            }
            finally
            {
                // Also runs after success, when the temp file has already been moved and these
                // deletes find nothing.
                TryDelete(temporaryPath);
                TryRemoveDatabaseRuntimeFiles(temporaryPath);
            }
        }

        /// <summary>
        /// Puts a preserved copy back on the active path: the active file and its -wal/-shm are
        /// deleted, the preserved database copied (the preserved files remain), and the recorded
        /// WAL and key file copied back when present. Only the file-name part of each report entry
        /// is used, resolved inside the active database's folder.
        /// </summary>
        public static void RestorePreservedDatabaseCopy(string databasePath, CorruptDatabaseCopyReport preserved)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new ArgumentException("La ruta de la base activa es obligatoria.", nameof(databasePath));
            }

            var directory = Path.GetDirectoryName(databasePath)
                ?? throw new InvalidOperationException("No se pudo resolver la carpeta de la base activa.");
            var preservedPath = Path.Combine(directory, Path.GetFileName(preserved.DatabaseFileName));
            // A missing preserved database throws before any active file is deleted.
            if (!File.Exists(preservedPath))
            {
                throw new FileNotFoundException("No se encontró la copia preservada de la base dañada.", preservedPath);
            }

            SqliteConnection.ClearAllPools();
            SQLiteConnection.ClearAllPools();

            TryDelete(databasePath + "-wal");
            TryDelete(databasePath + "-shm");
            TryDelete(databasePath);
            File.Copy(preservedPath, databasePath, overwrite: false);

            if (!string.IsNullOrWhiteSpace(preserved.WalFileName))
            {
                var preservedWalPath = Path.Combine(directory, Path.GetFileName(preserved.WalFileName));
                if (File.Exists(preservedWalPath))
                {
                    File.Copy(preservedWalPath, databasePath + "-wal", overwrite: false);
                }
            }

            if (!string.IsNullOrWhiteSpace(preserved.KeyFileName))
            {
                var preservedKeyPath = Path.Combine(directory, Path.GetFileName(preserved.KeyFileName));
                if (File.Exists(preservedKeyPath))
                {
                    var keyPath = Path.Combine(directory, "dbkey.dat");
                    TryDelete(keyPath);
                    File.Copy(preservedKeyPath, keyPath, overwrite: false);
                }
            }

            AppLog.Advertencia(
                "SecureSqlite",
                "RollbackRestauracion",
                "Se repuso la base dañada porque no pudo aplicarse el respaldo.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["DatabaseFile"] = Path.GetFileName(databasePath),
                    ["PreservedFile"] = preserved.DatabaseFileName,
                    ["PreservedKeyFile"] = preserved.KeyFileName ?? "N/A"
                });
        }

        private static void StoreLastSalvageReport(SalvageReport report)
        {
            lock (SalvageReportLock)
            {
                _lastSalvageReport = report;
            }
        }

        /// <summary>
        /// REINDEX rebuilds every index from table data, which repairs damage limited to indexes.
        /// It runs on a ".reindex" copy of the file set; the copy must pass integrity_check and
        /// then the full validation before the corrupt original is preserved and replaced. Any
        /// exception is logged and gives false so the caller moves on to salvage; candidate files
        /// are removed in every case.
        /// </summary>
        private static bool TryRepairWithReindex(string securePath, string password)
        {
            var candidatePath = securePath + ".reindex";
            try
            {
                CopyDatabaseFileSet(securePath, candidatePath);
                using (var candidate = CreateConnection(BuildConnectionString(candidatePath, password)))
                {
                    candidate.Open();
                    candidate.Execute("REINDEX;");
                    var result = candidate.ExecuteScalar<string>("PRAGMA integrity_check;");
                    if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        AppLog.Advertencia(
                            "SecureSqlite",
                            "RepararIndices",
                            "REINDEX no logró reparar la base candidata.",
                            "NO_REPARADA",
                            extra: new Dictionary<string, string>
                            {
                                ["SecureFile"] = Path.GetFileName(securePath),
                                ["IntegrityCheck"] = SqliteCorruptionHelper.Truncate(result)
                            });
                        return false;
                    }

                    // WAL content is folded in and DELETE journaling set, so the candidate is one
                    // file that can be moved over securePath.
                    candidate.Execute("PRAGMA wal_checkpoint(TRUNCATE);");
                    candidate.Execute("PRAGMA journal_mode=DELETE;");
                }

                SqliteConnection.ClearAllPools();
                var candidateValidation = ValidateEncryptedDatabaseDetailed(candidatePath, password);
                if (!candidateValidation.IsValid)
                {
                    return false;
                }

                // The corrupt original is copied aside before deletion; if the swap fails it is
                // restored and the error rethrown, to be caught below as a false result.
                var preservedCopy = PreserveCorruptDatabaseCopy(securePath);
                try
                {
                    TryDelete(securePath + "-wal");
                    TryDelete(securePath + "-shm");
                    File.Delete(securePath);
                    File.Move(candidatePath, securePath, overwrite: true);
                    TryRemoveDatabaseRuntimeFiles(candidatePath);
                }
                catch
                {
                    RestorePreservedDatabaseCopy(securePath, preservedCopy);
                    throw;
                }

                // REINDEX drops no data, so the report shows zero recovered and omitted tables and
                // rows; the business counts are read from the repaired file.
                var report = new SalvageReport(
                    preservedCopy.DatabaseFileName,
                    TablasRecuperadas: 0,
                    TablasOmitidas: Array.Empty<string>(),
                    FilasOmitidas: 0,
                    MetodoRecuperacion: "REINDEX",
                    ConteosNegocio: ReadBusinessRowCounts(securePath, password));
                StoreLastSalvageReport(report);
                AppLog.Advertencia(
                    "SecureSqlite",
                    "RepararIndices",
                    "Se repararon los índices de la base SQLCipher sobre una copia validada.",
                    "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["SecureFile"] = Path.GetFileName(securePath),
                        ["ArchivoDañado"] = preservedCopy.DatabaseFileName,
                        ["ConteosNegocio"] = FormatBusinessCounts(report.ConteosNegocio)
                    });
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "SecureSqlite",
                    "RepararIndices",
                    "No se pudo completar la reparación de índices; se intentará rescatar filas legibles.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["SecureFile"] = Path.GetFileName(securePath),
                        ["Error"] = ex.Message
                    });
                return false;
            }
            finally
            {
                SqliteConnection.ClearAllPools();
                TryDelete(candidatePath);
                TryRemoveDatabaseRuntimeFiles(candidatePath);
            }
        }

        /// <summary>
        /// Copies the database with its -wal and -shm so the copy sees the same committed state as
        /// the original, after clearing any leftovers at the destination.
        /// </summary>
        private static void CopyDatabaseFileSet(string sourcePath, string destinationPath)
        {
            TryDelete(destinationPath);
            TryRemoveDatabaseRuntimeFiles(destinationPath);
            File.Copy(sourcePath, destinationPath, overwrite: false);

            var sourceWalPath = sourcePath + "-wal";
            if (File.Exists(sourceWalPath))
            {
                File.Copy(sourceWalPath, destinationPath + "-wal", overwrite: false);
            }

            var sourceShmPath = sourcePath + "-shm";
            if (File.Exists(sourceShmPath))
            {
                File.Copy(sourceShmPath, destinationPath + "-shm", overwrite: false);
            }
        }

        /// <summary>
        /// Copies what can still be read into a new ".salvage" file and accepts it only if
        /// integrity_check is "ok", every table's metadata and row count can be read, and at least
        /// one table was recovered. The original is then moved aside under a ".corrupt-" seconds
        /// stamp and the salvage file moved in; if that move fails the original is moved back
        /// before rethrowing. Every failure is logged and returns false.
        /// </summary>
        private static bool TrySalvageCorruptDatabase(string securePath, string password)
        {
            var salvagePath = securePath + ".salvage";
            try
            {
                TryDelete(salvagePath);
                TryRemoveDatabaseRuntimeFiles(salvagePath);
                var salvageResult = SalvageReadableData(securePath, salvagePath, password);
                bool candidateIntegrity;
                using (var candidate = CreateConnection(BuildConnectionString(salvagePath, password)))
                {
                    candidate.Open();
                    var salvagedIntegrity = candidate.ExecuteScalar<string>("PRAGMA integrity_check;");
                    candidateIntegrity = string.Equals(salvagedIntegrity, "ok", StringComparison.OrdinalIgnoreCase);
                    if (candidateIntegrity)
                    {
                        // Throws if any table cannot be read; the catch below then returns false
                        // before the original file has been moved.
                        ValidateReadableSchemaAndData(candidate);
                        candidate.Execute("PRAGMA wal_checkpoint(TRUNCATE);");
                        candidate.Execute("PRAGMA journal_mode=DELETE;");
                    }
                }

                SqliteConnection.ClearAllPools();
                // Example: three tables where every row of each failed to read gives
                // TablasRecuperadas 0, so the candidate is rejected even when it passes
                // integrity_check.
                if (!candidateIntegrity || salvageResult.TablasRecuperadas == 0)
                {
                    AppLog.Error(
                        "SecureSqlite",
                        "RescateBase",
                        "El rescate automático de la base SQLCipher dañada no produjo una base utilizable.",
                        new InvalidOperationException($"TablasRecuperadas={salvageResult.TablasRecuperadas} IntegrityCheck={(candidateIntegrity ? "ok" : "falló")}"),
                        "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["SecureFile"] = Path.GetFileName(securePath),
                            ["TablasRecuperadas"] = salvageResult.TablasRecuperadas.ToString(CultureInfo.InvariantCulture),
                            ["TablasOmitidas"] = string.Join(", ", salvageResult.TablasOmitidas),
                            ["FilasOmitidas"] = salvageResult.FilasOmitidas.ToString(CultureInfo.InvariantCulture)
                        });
                    return false;
                }

                // The original is moved, not copied, so the preserved file keeps its exact bytes;
                // its -wal/-shm are then removed from the active path.
                var corruptPath = Path.Combine(Path.GetDirectoryName(securePath)!, $"{Path.GetFileName(securePath)}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}");
                File.Move(securePath, corruptPath);
                TryRemoveDatabaseRuntimeFiles(securePath);

                try
                {
                    File.Move(salvagePath, securePath, true);
                }
                catch
                {
                    // Puts the original file back on the active path before the failure is reported.
                    File.Move(corruptPath, securePath);
                    throw;
                }
                TryRemoveDatabaseRuntimeFiles(salvagePath);

                var report = new SalvageReport(
                    Path.GetFileName(corruptPath),
                    salvageResult.TablasRecuperadas,
                    salvageResult.TablasOmitidas,
                    salvageResult.FilasOmitidas,
                    MetodoRecuperacion: "Salvage",
                    ConteosNegocio: salvageResult.ConteosNegocio);
                StoreLastSalvageReport(report);
                AppLog.Advertencia(
                    "SecureSqlite",
                    "RescateBase",
                    "Se rescató la base SQLCipher dañada copiando la información legible a una base nueva.",
                    "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["SecureFile"] = Path.GetFileName(securePath),
                        ["ArchivoDañado"] = report.PreservedFileName,
                        ["TablasRecuperadas"] = report.TablasRecuperadas.ToString(CultureInfo.InvariantCulture),
                        ["TablasOmitidas"] = report.TablasOmitidas.Count == 0 ? "Ninguna" : string.Join(", ", report.TablasOmitidas),
                        ["FilasOmitidas"] = report.FilasOmitidas.ToString(CultureInfo.InvariantCulture),
                        ["ConteosNegocio"] = FormatBusinessCounts(report.ConteosNegocio)
                    });
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "SecureSqlite",
                    "RescateBase",
                    "No se pudo rescatar la base SQLCipher dañada; el archivo original se conserva sin cambios.",
                    ex,
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["SecureFile"] = Path.GetFileName(securePath)
                    });
                return false;
            }
            finally
            {
                SqliteConnection.ClearAllPools();
                TryDelete(salvagePath);
                TryRemoveDatabaseRuntimeFiles(salvagePath);
            }
        }

        /// <summary>
        /// Mutable tally filled by SalvageReadableData: recovered tables, skipped rows, names of
        /// lost tables, and row counts of known business tables in the salvaged file.
        /// </summary>
        private sealed class SalvageResult
        {
            public int TablasRecuperadas { get; set; }
            public long FilasOmitidas { get; set; }
            public List<string> TablasOmitidas { get; } = new();
            public IReadOnlyDictionary<string, long> ConteosNegocio { get; set; } =
                new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Summary stored by both repair paths; PreservedFileName names the kept corrupt copy, and
        /// ConteosNegocio is null when not supplied.
        /// </summary>
        public sealed record SalvageReport(
            string PreservedFileName,
            int TablasRecuperadas,
            IReadOnlyList<string> TablasOmitidas,
            long FilasOmitidas,
            string MetodoRecuperacion = "Salvage",
            IReadOnlyDictionary<string, long>? ConteosNegocio = null);

        /// <summary>
        /// File names, not paths, of the preserved copies; WalFileName and KeyFileName are null
        /// when those originals did not exist.
        /// </summary>
        public sealed record CorruptDatabaseCopyReport(
            string DatabaseFileName,
            string? WalFileName,
            string? KeyFileName);

        /// <summary>
        /// Result of StartFreshDatabase: the preserved corrupt copy's file name and whether a new
        /// key was generated.
        /// </summary>
        public sealed record FreshDatabaseReport(
            string PreservedFileName,
            bool KeyRegenerated);

        /// <summary>
        /// Same object order as CopyPlainToEncrypted, but every step tolerates failure: a table
        /// whose CREATE fails is listed as omitted and not filled, rows go through
        /// CopyTableSkippingDamagedRows, and failing indexes, views, triggers or user_version are
        /// only logged. There is no source transaction, so each table is read on its own.
        /// </summary>
        private static SalvageResult SalvageReadableData(string sourcePath, string targetPath, string password)
        {
            var result = new SalvageResult();
            using (var source = CreateConnection(BuildConnectionString(sourcePath, password)))
            using (var target = CreateConnection(BuildConnectionString(targetPath, password)))
            {
                source.Open();
                target.Open();
                target.Execute("PRAGMA foreign_keys=OFF;");

                var objects = source.Query<(string type, string name, string sql)>(
                    """
                      SELECT type, name, sql
                      FROM sqlite_master
                      WHERE sql IS NOT NULL
                        AND name NOT LIKE 'sqlite_%'
                      ORDER BY CASE type WHEN 'table' THEN 0 WHEN 'view' THEN 2 WHEN 'index' THEN 3 WHEN 'trigger' THEN 4 ELSE 5 END, name;
                    """).ToList();

                foreach (var obj in objects.Where(row => row.type == "table"))
                {
                    try
                    {
                        target.Execute(obj.sql);
                    }
                    catch (Exception ex)
                    {
                        result.TablasOmitidas.Add(obj.name);
                        AppLog.Advertencia(
                            "SecureSqlite",
                            "RescateBase",
                            "No se pudo recrear una tabla durante el rescate.",
                            "FALLA",
                            extra: new Dictionary<string, string>
                            {
                                ["Tabla"] = obj.name,
                                ["Error"] = ex.Message
                            });
                    }
                }

                foreach (var table in objects.Where(row => row.type == "table").Select(row => row.name))
                {
                    if (result.TablasOmitidas.Contains(table, StringComparer.Ordinal))
                    {
                        continue;
                    }

                    var tableRows = CopyTableSkippingDamagedRows(source, target, table);
                    result.FilasOmitidas += tableRows.Skipped;
                    // A table counts as omitted only when rows were skipped and none copied; an
                    // empty table, with 0 copied and 0 skipped, counts as recovered.
                    if (tableRows.Skipped > 0 && tableRows.Copied == 0)
                    {
                        result.TablasOmitidas.Add(table);
                    }
                    else
                    {
                        result.TablasRecuperadas++;
                    }
                }

                foreach (var obj in objects.Where(row => row.type != "table"))
                {
                    try
                    {
                        target.Execute(obj.sql);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Advertencia(
                            "SecureSqlite",
                            "RescateBase",
                            "No se pudo recrear un objeto del schema durante el rescate.",
                            "FALLA",
                            extra: new Dictionary<string, string>
                            {
                                ["Objeto"] = obj.name,
                                ["Tipo"] = obj.type,
                                ["Error"] = ex.Message
                            });
                    }
                }

                try
                {
                    var userVersion = source.ExecuteScalar<int>("PRAGMA user_version;");
                    target.Execute($"PRAGMA user_version={userVersion};");
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia(
                        "SecureSqlite",
                        "RescateBase",
                        "No se pudo copiar la versión de schema durante el rescate.",
                        "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Error"] = ex.Message
                        });
                }

                // Counts come from the target, so the report reflects what the new file holds.
                result.ConteosNegocio = ReadBusinessRowCounts(target);
                target.Execute("PRAGMA foreign_keys=ON;");
            }

            return result;
        }

        /// <summary>
        /// Business tables whose row counts go into repair reports; names absent from a database
        /// are skipped.
        /// </summary>
        private static readonly string[] TablasNegocioParaValidar =
        {
            "Productos",
            "Ventas",
            "VentaItems",
            "Clientes",
            "Proveedores",
            "Cajas",
            "CajaMovimientos",
            "CuentaCorrienteMovimientos",
            "Notas"
        };

        /// <summary>
        /// Opens its own connection to the file and delegates to the connection overload.
        /// </summary>
        private static IReadOnlyDictionary<string, long> ReadBusinessRowCounts(string path, string password)
        {
            using var connection = CreateConnection(BuildConnectionString(path, password));
            connection.Open();
            return ReadBusinessRowCounts(connection);
        }

        /// <summary>
        /// Checks existence with a parameterized sqlite_master query before counting, so a missing
        /// table is left out instead of failing. Example: a file with only Productos (120 rows) and
        /// Ventas (45 rows) gives {Productos=120, Ventas=45}.
        /// </summary>
        private static IReadOnlyDictionary<string, long> ReadBusinessRowCounts(SqliteConnection connection)
        {
            var counts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var tableName in TablasNegocioParaValidar)
            {
                try
                {
                    var exists = connection.ExecuteScalar<long>(
                        "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @TableName;",
                        new { TableName = tableName });
                    if (exists == 0)
                    {
                        continue;
                    }

                    counts[tableName] = connection.ExecuteScalar<long>(
                        "SELECT COUNT(*) FROM " + QuoteIdentifier(tableName) + ";");
                }
                catch
                {
                    // Un conteo de negocio nunca debe impedir la validación ni el
                    // rescate: informa lo que se pudo leer y deja fuera el resto.
                }
            }

            return counts;
        }

        /// <summary>
        /// Stricter than ValidateReadableSchema: besides the column metadata it counts each table's
        /// rows, and any error propagates to the caller.
        /// </summary>
        private static void ValidateReadableSchemaAndData(SqliteConnection connection)
        {
            foreach (var table in connection.Query<string>(
                         "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name;"))
            {
                ReadTableColumns(connection, table);
                connection.ExecuteScalar<long>("SELECT COUNT(*) FROM " + QuoteIdentifier(table) + ";");
            }
        }

        /// <summary>
        /// Reads only metadata, under one transaction so the table list and each table_info see the
        /// same schema; a failure is rethrown with the table name in its message.
        /// </summary>
        private static void ValidateReadableSchema(SqliteConnection connection)
        {
            using var transaction = connection.BeginTransaction();
            foreach (var table in connection.Query<string>(
                         "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name;",
                         transaction: transaction))
            {
                try
                {
                    ReadTableColumns(connection, table, transaction);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("No se pudo leer la metadata de la tabla '" + table + "'.", ex);
                }
            }

            transaction.Commit();
        }

        /// <summary>
        /// Sorts by table name case-insensitively; {Ventas=3, Clientes=5} becomes "Clientes=5;
        /// Ventas=3", and null or empty gives "N/A".
        /// </summary>
        private static string FormatBusinessCounts(IReadOnlyDictionary<string, long>? counts)
        {
            if (counts == null || counts.Count == 0)
            {
                return "N/A";
            }

            return string.Join("; ", counts
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => pair.Key + "=" + pair.Value.ToString(CultureInfo.InvariantCulture)));
        }

        // Al superar este límite de filas dañadas consecutivas se conserva lo ya
        // copiado de la tabla y se omite el resto.
        private const int MaxFilasDanadasConsecutivas = 50;

        /// <summary>
        /// Copies row by row inside one target transaction; a SqliteException from reading or
        /// inserting a row counts it as skipped. The loop ends at the end of the reader or after
        /// MaxFilasDanadasConsecutivas failures in a row, and whatever was copied is committed.
        /// Example: 10 good rows then 50 failing reads give (10, 50). Other exception types
        /// propagate.
        /// </summary>
        private static (int Copied, int Skipped) CopyTableSkippingDamagedRows(
            SqliteConnection source, SqliteConnection target, string tableName)
        {
            using var writeTransaction = target.BeginTransaction();
            using var readCommand = source.CreateCommand();
            readCommand.CommandText = "SELECT * FROM " + QuoteIdentifier(tableName) + ";";
            using var reader = readCommand.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                writeTransaction.Commit();
                return (0, 0);
            }

            var columnNames = string.Join(", ",
                Enumerable.Range(0, reader.FieldCount).Select(i => QuoteIdentifier(reader.GetName(i))));
            var parameterNames = string.Join(", ",
                Enumerable.Range(0, reader.FieldCount).Select(i => $"@p{i}"));
            using var insertCommand = target.CreateCommand();
            insertCommand.Transaction = writeTransaction;
            insertCommand.CommandText =
                $"INSERT INTO {QuoteIdentifier(tableName)} ({columnNames}) VALUES ({parameterNames});";
            for (var i = 0; i < reader.FieldCount; i++)
            {
                insertCommand.Parameters.Add(new SqliteParameter($"@p{i}", DBNull.Value));
            }

            var copied = 0;
            var skipped = 0;
            var consecutiveFailures = 0;
            while (consecutiveFailures < MaxFilasDanadasConsecutivas)
            {
                try
                {
                    if (!reader.Read())
                    {
                        break;
                    }

                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        insertCommand.Parameters[i].Value = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                    }

                    insertCommand.ExecuteNonQuery();
                    copied++;
                    consecutiveFailures = 0;
                }
                catch (SqliteException)
                {
                    // Fila dañada: es más valioso salvar el resto que abortar todo.
                    skipped++;
                    consecutiveFailures++;
                }
            }

            writeTransaction.Commit();
            return (copied, skipped);
        }

        /// <summary>
        /// Null for a missing file or any error reading its size, so building a log entry never
        /// throws here.
        /// </summary>
        private static long? TryGetLength(string path)
        {
            try
            {
                return File.Exists(path) ? new FileInfo(path).Length : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Round-trip "O" format in UTC, or null when the file is missing or unreadable.
        /// </summary>
        private static string? TryGetLastWriteUtc(string path)
        {
            try
            {
                return File.Exists(path)
                    ? File.GetLastWriteTimeUtc(path).ToString("O", CultureInfo.InvariantCulture)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the older encrypted file but adds the Hidden attribute; any error is ignored.
        /// </summary>
        private static void TryHideLegacyEncrypted(string legacyEncryptedPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(legacyEncryptedPath) && File.Exists(legacyEncryptedPath))
                {
                    File.SetAttributes(legacyEncryptedPath, File.GetAttributes(legacyEncryptedPath) | FileAttributes.Hidden);
                }
            }
            catch
            {
            }
        }

        private static void TryRemovePlainRuntimeFiles(string legacyPlainPath)
        {
            TryRemoveDatabaseRuntimeFiles(legacyPlainPath);
        }

        /// <summary>
        /// The runtime files are the -wal and -shm that SQLite keeps beside a database in WAL mode;
        /// both deletes are best effort.
        /// </summary>
        private static void TryRemoveDatabaseRuntimeFiles(string databasePath)
        {
            TryDelete(databasePath + "-wal");
            TryDelete(databasePath + "-shm");
        }

        /// <summary>
        /// Swallows every error, so cleanup never masks the result or exception of the surrounding
        /// operation; an empty path simply finds no file.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
