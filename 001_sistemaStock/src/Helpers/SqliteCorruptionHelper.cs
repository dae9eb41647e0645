using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;

namespace sistemaStock.Helpers;

internal static class SqliteCorruptionHelper
{
    /// <summary>
    /// Native result codes that ClassifySingleFailure compares with TryGetSqliteErrorCode's value,
    /// before any message text is checked.
    /// </summary>
    private const int SqliteCorrupt = 11;
    private const int SqliteNotADb  = 26;
    /// <summary>
    /// Cap used by Truncate: a 700-character value is cut to 600 characters plus "...", giving 603.
    /// </summary>
    private const int MaxDetalleLength = 600;

    /// <summary>
    /// Matched without regard to case against whole path segments by DetectarCarpetaSincronizada.
    /// Segments are scanned from the root, so the first matching segment decides which entry is
    /// reported.
    /// </summary>
    private static readonly string[] CarpetasSincronizadas =
    {
        "OneDrive", "Dropbox", "Google Drive", "GoogleDrive",
        "iCloudDrive", "Mega", "pCloud", "Tresorit", "Nextcloud", "ownCloud",
        "SynologyDrive"
    };

    /// <summary>
    /// True only when the highest-priority kind found anywhere in the exception chain is Corrupt.
    /// </summary>
    public static bool IsCorruptionError(Exception exception)
    {
        return ClassifyFailure(exception) == SqliteFailureKind.Corrupt;
    }

    /// <summary>
    /// Unlike IsCorruptionError, this also returns true for NotADatabaseOrWrongKey. Locked,
    /// AccessOrIo and Unknown return false.
    /// </summary>
    public static bool RequiresDatabaseStop(Exception exception)
    {
        var kind = ClassifyFailure(exception);
        return kind is SqliteFailureKind.Corrupt or SqliteFailureKind.NotADatabaseOrWrongKey;
    }

    public static SqliteFailureKind ClassifyFailure(Exception exception)
    {
        var result = SqliteFailureKind.Unknown;
        // Walks the outer exception and then each InnerException, so a wrapper cannot hide a more
        // severe inner error. Example: an IOException wrapping code 11 gives AccessOrIo and then
        // Corrupt, and Corrupt (priority 5) replaces AccessOrIo (priority 3).
        for (var current = exception; current != null; current = current.InnerException)
        {
            var kind = ClassifySingleFailure(current);
            if (FailurePriority(kind) > FailurePriority(result))
                result = kind;
        }
        return result;
    }

    /// <summary>
    /// Reads codes from both Microsoft.Data.Sqlite and System.Data.SQLite exceptions. Any other
    /// type, including wrappers, gives null, so callers must call it once per exception in the
    /// chain.
    /// </summary>
    public static int? TryGetSqliteErrorCode(Exception exception)
    {
        if (exception is Microsoft.Data.Sqlite.SqliteException mdsEx)
            return mdsEx.SqliteErrorCode;
        if (exception is SQLiteException sqliteEx)
            return (int)sqliteEx.ResultCode;
        return null;
    }

    /// <summary>
    /// Only Microsoft.Data.Sqlite exceptions yield an extended code here; System.Data.SQLite
    /// exceptions give null.
    /// </summary>
    public static int? TryGetSqliteExtendedErrorCode(Exception exception)
    {
        return exception is Microsoft.Data.Sqlite.SqliteException mdsEx
            ? mdsEx.SqliteExtendedErrorCode
            : null;
    }

    public static SqliteRecoveryRequiredException? FindRecoveryRequiredError(Exception exception)
    {
        // Returns the outermost SqliteRecoveryRequiredException in the chain.
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is SqliteRecoveryRequiredException recoveryRequired)
                return recoveryRequired;
        }

        return null;
    }

    /// <summary>
    /// Corrupt-case message: tells the user the app will restart, try automatic recovery and keep a
    /// copy of the damaged file.
    /// </summary>
    public static string BuildRuntimeError()
    {
        return "La base de datos local está dañada y no es seguro continuar trabajando.\n\n" +
               "PRIRATO se reiniciará para intentar recuperar la información automáticamente y " +
               "conservará una copia del archivo dañado.\n\n" +
               "Si al reiniciar faltan datos, restaurá el último respaldo desde Ajustes > Respaldo > Importar copia " +
               "o elegí Iniciar sin datos si no tenés una copia.";
    }

    public static string BuildUnrecoverableMessage()
    {
        return "La base de datos local está dañada y no se pudo recuperar automáticamente. " +
               "Usá Importar copia o Iniciar sin datos en la pantalla de recuperación, o cerrá PRIRATO" +
               " y contactá a soporte.";
    }

    /// <summary>
    /// Worded for the NotADatabaseOrWrongKey case: the file may be intact but the available key
    /// does not open it.
    /// </summary>
    public static string BuildKeyMismatchError()
    {
        return "No se pudo abrir la base local con la clave disponible. La base puede estar sana, pero su clave no coincide. " +
               "Usá Importar copia o Iniciar sin datos en la pantalla de recuperación, o contactá a soporte.";
    }

    public static string BuildAccessError()
    {
        return "No se pudo acceder a la base local. Verificá permisos, espacio libre y que " +
               "ningún otro programa la esté usando; luego volvé a abrir PRIRATO.";
    }

    public static void LogIntegrityFailure(string modulo, string accion, string descripcion,
        string connectionString, string integrityResult)
    {
        // The integrity result joins the same dictionary as the file diagnostics. It is also
        // truncated into the exception message.
        var diagnostics = BuildDiagnostics(connectionString);
        diagnostics["IntegrityCheck"] = Truncate(integrityResult);

        AppLog.Error(
            modulo: modulo,
            accion: accion,
            descripcion: descripcion,
            ex: new InvalidOperationException("integrity_check: " + Truncate(integrityResult)),
            resultado: "FALLA",
            extra: diagnostics);
    }

    /// <summary>
    /// Each probe catches its own failure and records error text instead of aborting. When the data
    /// source can't be resolved or the file doesn't exist, only DataSource and ArchivoExiste=NO are
    /// returned and no connection is opened.
    /// </summary>
    public static IDictionary<string, string> BuildDiagnostics(string connectionString)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        string? dataSource = null;

        // An empty connection string is not parsed, so dataSource stays null and DataSource
        // becomes N/A.
        if (!string.IsNullOrWhiteSpace(connectionString))
            SecureSqliteDatabase.TryGetDataSource(connectionString, out dataSource);

        result["DataSource"] = string.IsNullOrWhiteSpace(dataSource)
            ? "N/A"
            : LogSanitizer.SafePath(dataSource)!;

        if (string.IsNullOrWhiteSpace(dataSource) || !File.Exists(dataSource))
        {
            result["ArchivoExiste"] = "NO";
            return result;
        }

        result["ArchivoExiste"] = "SI";

        try
        {
            var fileInfo = new FileInfo(dataSource);
            result["TamañoBytes"] = fileInfo.Length.ToString(CultureInfo.InvariantCulture);
            result["UltimaEscrituraUtc"] = fileInfo.LastWriteTimeUtc.ToString("O", CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            // A failure here leaves UltimaEscrituraUtc unset; only the size key carries the error.
            result["TamañoBytes"] = "Error: " + ex.GetType().Name;
        }

        // SQLite keeps its write-ahead log and shared-memory files beside the database with these
        // suffixes.
        var walPath = dataSource + "-wal";
        var shmPath = dataSource + "-shm";

        result["WalExiste"] = File.Exists(walPath) ? "SI" : "NO";
        // A missing or unreadable sidecar gives a null length, which is stored as a null value.
        result["WalBytes"]  = TryGetLength(walPath)?.ToString(CultureInfo.InvariantCulture);
        result["ShmExiste"] = File.Exists(shmPath) ? "SI" : "NO";
        result["ShmBytes"]  = TryGetLength(shmPath)?.ToString(CultureInfo.InvariantCulture);
        result["CarpetaSincronizada"] = DetectarCarpetaSincronizada(dataSource);

        try
        {
            // Resolving to a full path first lets a relative data source still yield a drive root.
            var root = Path.GetPathRoot(Path.GetFullPath(dataSource)) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(root))
            {
                var drive = new System.IO.DriveInfo(root);
                result["Unidad"] = DescribeUnidad(root);
                // Drive type and free space are read only when the drive reports ready; otherwise
                // they are NoLista and N/A.
                result["TipoUnidad"] = drive.IsReady ? drive.DriveType.ToString() : "NoLista";
                result["EspacioLibreBytes"] = drive.IsReady
                    ? drive.AvailableFreeSpace.ToString(CultureInfo.InvariantCulture)
                    : "N/A";
            }
        }
        catch (Exception ex)
        {
            result["EspacioLibreBytes"] = "Error: " + ex.GetType().Name;
        }

        // Runs after the file probes because it opens a real connection, and quick_check gets a
        // 20-second command timeout.
        AddRuntimeDiagnostics(result, connectionString);
        return result;
    }

    private static void AddRuntimeDiagnostics(IDictionary<string, string> diagnostics, string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            diagnostics["QuickCheck"] = "N/A";
            return;
        }

        try
        {
            // SQLCipher-style connection strings go through SecureSqliteDatabase.CreateConnection;
            // all others open a plain System.Data.SQLite connection.
            var encrypted = SecureSqliteDatabase.IsSqlCipherConnectionString(connectionString);
            DbConnection connection = encrypted
                ? SecureSqliteDatabase.CreateConnection(connectionString)
                : new SQLiteConnection(connectionString);

            using (connection)
            {
                connection.Open();
                diagnostics["SQLiteVersion"] = ExecuteDiagnosticScalar(connection, "SELECT sqlite_version();");
                diagnostics["SQLite3MCVersion"] = ExecuteDiagnosticScalar(connection, "SELECT sqlite3mc_version();");
                diagnostics["CipherVersion"] = ExecuteDiagnosticScalar(connection, "PRAGMA cipher_version;");
                diagnostics["JournalMode"] = ExecuteDiagnosticScalar(connection, "PRAGMA journal_mode;");
                diagnostics["Synchronous"] = ExecuteDiagnosticScalar(connection, "PRAGMA synchronous;");
                diagnostics["PageSize"] = ExecuteDiagnosticScalar(connection, "PRAGMA page_size;");
                diagnostics["WalAutocheckpoint"] = ExecuteDiagnosticScalar(connection, "PRAGMA wal_autocheckpoint;");
                diagnostics["QuickCheck"] = ExecuteDiagnosticScalar(connection, "PRAGMA quick_check;", timeoutSeconds: 20);
            }
        }
        catch (Exception ex)
        {
            // Mainly reached when creating or opening the connection fails. At that point no query
            // has run, so the error is stored under QuickCheck.
            diagnostics["QuickCheck"] = Truncate(ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Default command timeout is 5 seconds. An empty or null result passes through Truncate and
    /// becomes N/A, and a failing query returns "Type: message".
    /// </summary>
    private static string ExecuteDiagnosticScalar(DbConnection connection, string sql, int timeoutSeconds = 5)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = timeoutSeconds;
            var value = command.ExecuteScalar();
            return Truncate(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "(sin resultado)");
        }
        catch (Exception ex)
        {
            return Truncate(ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static string DescribeUnidad(string root)
    {
        // Mostrar solo la letra (C:) o el UNC (\\servidor) en lugar de la ruta completa del sistema.
        if (root.Length >= 2 && root[1] == ':')
            return root.Substring(0, 2);
        // Any UNC root becomes a fixed placeholder so server names stay out of the log; other
        // roots are returned as given.
        if (root.StartsWith(@"\\", StringComparison.Ordinal))
            return @"\\recurso-de-red";
        return root;
    }

    private static string? DetectarCarpetaSincronizada(string path)
    {
        string full;
        try
        {
            // A path that GetFullPath rejects gives null for CarpetaSincronizada.
            full = Path.GetFullPath(path);
        }
        catch
        {
            return null;
        }

        // Compara por segmento exacto del path, no por substring dentro del nombre de carpeta:
        // "MiOneDriveNoRelacionado" no debe matchear.
        var segments = full.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Example: C:\Users\x\Dropbox\stock.db splits into C:, Users, x, Dropbox and stock.db, and
        // the Dropbox segment matches.
        foreach (var segment in segments)
        {
            foreach (var known in CarpetasSincronizadas)
            {
                if (segment.Equals(known, StringComparison.OrdinalIgnoreCase))
                    return known;
            }
        }
        return null;
    }

    private static long? TryGetLength(string path)
    {
        try
        {
            // Any exception, including a file removed between the check and the read, gives null.
            return File.Exists(path) ? new FileInfo(path).Length : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null or empty input returns N/A. CR and LF become spaces so each value stays on one log
    /// line, and anything over 600 characters is cut and suffixed with "...".
    /// </summary>
    public static string Truncate(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "N/A";

        value = value.Replace("\r", " ", StringComparison.Ordinal)
                     .Replace("\n", " ", StringComparison.Ordinal);

        return value.Length <= MaxDetalleLength
            ? value
            : value.Substring(0, MaxDetalleLength) + "...";
    }

    private static SqliteFailureKind ClassifySingleFailure(Exception exception)
    {
        // Native codes are checked first; type and message tests run only when no code matched. So
        // code 11 gives Corrupt even if the message mentions locking.
        var nativeCode = TryGetSqliteErrorCode(exception);

        if (nativeCode == SqliteCorrupt)
            return SqliteFailureKind.Corrupt;

        if (nativeCode == SqliteNotADb)
            return SqliteFailureKind.NotADatabaseOrWrongKey;

        if (nativeCode == 5 || nativeCode == 6)
            return SqliteFailureKind.Locked;

        if (exception is UnauthorizedAccessException or IOException
            or DriveNotFoundException or DirectoryNotFoundException)
        {
            return SqliteFailureKind.AccessOrIo;
        }

        // Message matching handles exceptions that carry SQLite's text but no native code. The
        // checks run from the most severe kind to the least.
        var message = exception.Message ?? string.Empty;
        if (message.Contains("database disk image is malformed", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("database corruption", StringComparison.OrdinalIgnoreCase))
        {
            return SqliteFailureKind.Corrupt;
        }

        if (message.Contains("file is not a database", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("file is encrypted", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("not a database", StringComparison.OrdinalIgnoreCase))
        {
            return SqliteFailureKind.NotADatabaseOrWrongKey;
        }

        if (message.Contains("database is locked", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("database table is locked", StringComparison.OrdinalIgnoreCase))
        {
            return SqliteFailureKind.Locked;
        }

        if (message.Contains("unable to open database file", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("disk I/O error", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("access is denied", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase))
        {
            return SqliteFailureKind.AccessOrIo;
        }

        return SqliteFailureKind.Unknown;
    }

    /// <summary>
    /// Higher numbers win in ClassifyFailure. Unknown and any unlisted kind rank 1, so they never
    /// replace a recognized kind.
    /// </summary>
    private static int FailurePriority(SqliteFailureKind kind) => kind switch
    {
        SqliteFailureKind.Corrupt => 5,
        SqliteFailureKind.NotADatabaseOrWrongKey => 4,
        SqliteFailureKind.AccessOrIo => 3,
        SqliteFailureKind.Locked => 2,
        _ => 1
    };
}
