/*
 * Keeps the per-user settings file usable: it saves and reloads Settings.Default, and when a save
 * or startup load fails with a configuration or file-access error, it replaces user.config with a
 * minimal empty configuration and keeps the old file as a timestamped backup. Saves run under one
 * lock. Sharing conflicts are retried with the shared backoff delays before any repair is tried.
 * Repair writes a temp file and swaps it in, after which the save is retried and the file
 * protected again. Outcomes are logged through AppLog and, when asked, reported through
 * ErrorReportHelper.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Windows;
using Application = System.Windows.Application;

namespace sistemaStock.Helpers;

internal static class UserSettingsSaveHelper
{
    /// <summary>
    /// Minimal replacement content: a configuration root with an empty configSections. It passes
    /// TryValidateConfigXml's root check but holds no userSettings, so
    /// IsMissingOrPlaceholderUserConfig treats it as a placeholder.
    /// </summary>
    private const string EmptyUserConfigXml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <configSections />\n</configuration>";
    /// <summary>
    /// Returned as StartupRecoveryResult.UserMessage whenever a startup repair succeeds.
    /// </summary>
    private const string StartupNoticeMessage = "Se regeneró la configuración local del sistema. Algunas preferencias podrían haberse restablecido.";
    /// <summary>
    /// Makes concurrent TrySave calls, including any retry and repair they trigger, run one at a
    /// time.
    /// </summary>
    private static readonly object SaveSync = new();
    /// <summary>
    /// Backoff shared by every retry loop here. The attempt number indexes this array, so four
    /// delays allow five attempts. Example: attempts 0 to 3 fail with a conflict and sleep 100,
    /// 250, 500 and 1000 ms; if attempt 4 also fails, attempt &gt;= 4 ends the loop after 1.85 s of
    /// waiting.
    /// </summary>
    private static readonly TimeSpan[] ConfigAccessRetryDelays =
    [
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromMilliseconds(1000)
    ];

    /// <summary>
    /// Outcome of EnsureHealthyAtStartup. The default value (WasRecovered false, null strings)
    /// means no repair happened, whether the file was fine, absent, deferred or could not be
    /// repaired.
    /// </summary>
    internal readonly record struct StartupRecoveryResult(
        bool WasRecovered,
        string Reason,
        string ConfigPath,
        string BackupPath,
        string UserMessage);

    public static bool TrySaveFromCaller(
        bool reportFailure = true,
        [System.Runtime.CompilerServices.CallerMemberName] string memberName = "",
        [System.Runtime.CompilerServices.CallerFilePath] string filePath = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
    {
        // CallerFilePath is a full path, so only the file name is kept; "unknown" covers a blank
        // value.
        var fileName = string.IsNullOrWhiteSpace(filePath)
            ? "unknown"
            : Path.GetFileName(filePath);
        return TrySave($"{fileName}:{lineNumber}:{memberName}", reportFailure);
    }

    /// <summary>
    /// Saves settings and returns true on success; save errors never escape. Recoverable errors are
    /// handled in two steps: a sharing conflict first gets a plain retry with backoff, and if that
    /// fails, or the error was not a conflict, a repair-and-save follows. Recoverable means a
    /// configuration error, a sectionGroupName argument error, or a file conflict anywhere in the
    /// chain. Any other error is logged and reported as a final failure.
    /// </summary>
    public static bool TrySave(string motivo, bool reportFailure = true)
    {
        lock (SaveSync)
        {
            try
            {
                Settings.Default.Save();
                return true;
            }
            catch (Exception ex) when (IsRecoverableSaveException(ex))
            {
                // For a sharing conflict the save is retried with backoff first, so a file that is
                // only locked is not replaced.
                if (IsFileAccessConflict(ex) && TrySaveAfterTransientFileAccessFailure(out _))
                {
                    return true;
                }

                // After the file is replaced, the next save writes the in-memory settings values
                // into the fresh file.
                return TryRecoverAndSave(motivo, ex, reportFailure);
            }
            catch (Exception ex)
            {
                // Non-recoverable errors skip repair, so no config path or repair error is known
                // here.
                RegisterFinalFailure(motivo, ex, reportFailure, null, null);
                return false;
            }
        }
    }

    /// <summary>
    /// Reloads Settings.Default from disk, switching to the dispatcher thread when called from
    /// another thread. Any failure returns false instead of throwing. Unlike TrySave it takes no
    /// lock and never repairs.
    /// </summary>
    public static bool TryReload(string motivo, bool reportFailure = true)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no current Application the dispatcher is null, and the reload runs on the calling
        // thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            try
            {
                // Re-enters this method on the UI thread, where CheckAccess succeeds, so the
                // recursion goes only one level deep.
                return dispatcher.Invoke(() => TryReload(motivo, reportFailure));
            }
            catch (Exception ex)
            {
                if (reportFailure)
                {
                    AppLog.Error("Configuracion", "ReloadSettings", "No se pudo recargar la configuración en el hilo de UI.", ex);
                }

                return false;
            }
        }

        try
        {
            Settings.Default.Reload();
            return true;
        }
        catch (Exception reloadException)
        {
            if (reportFailure)
            {
                AppLog.Error("Configuracion", "ReloadSettings", "No se pudo recargar la configuración de usuario.", reloadException);
            }

            return false;
        }
    }

    /// <summary>
    /// Checks user.config before settings are used. An unresolvable path or absent file is left
    /// alone, a locked file is logged as deferred, and unreadable or non-configuration XML is
    /// replaced through TryRepairUserConfig. A file that passes the XML check is then opened
    /// through ConfigurationManager, so load errors surface here and take the same repair path.
    /// WasRecovered is true only when a repair succeeded.
    /// </summary>
    public static StartupRecoveryResult EnsureHealthyAtStartup()
    {
        string? configPath = null;

        try
        {
            // Passing null resolves the path from ConfigurationManager. If opening the
            // configuration throws, the Filename from its ConfigurationErrorsException is used,
            // and otherwise the result is null.
            configPath = ResolveUserConfigPath(null);
            if (string.IsNullOrWhiteSpace(configPath))
            {
                return default;
            }

            // A missing file needs no repair, and nothing is written here.
            if (!File.Exists(configPath))
            {
                return default;
            }

            if (!TryValidateConfigXml(configPath, out var validationException, out var temporarilyUnavailable))
            {
                // A lock that outlasts TryReadConfigText's retries is not treated as corruption,
                // so the file is not overwritten.
                if (temporarilyUnavailable)
                {
                    RegisterStartupConfigAccessDeferred(configPath, validationException);
                    return default;
                }

                // A ConfigurationErrorsException created here carries no Filename, so
                // TryRepairUserConfig resolves the path again through ConfigurationManager. The
                // fallback keeps the logs from receiving a null exception.
                if (TryRepairUserConfig(
                        validationException ?? new ConfigurationErrorsException("user.config inválido."),
                        out _,
                        out var backupPath,
                        out var repairException))
                {
                    RegisterStartupRecovery("XML_INVALIDO", configPath, backupPath, validationException);
                    return new StartupRecoveryResult(
                        true,
                        "XML_INVALIDO",
                        configPath,
                        backupPath!,
                        StartupNoticeMessage);
                }

                RegisterFinalFailure(
                    "Startup.ValidarUserConfig",
                    validationException ?? new ConfigurationErrorsException("user.config inválido."),
                    true,
                    configPath,
                    repairException);
                return default;
            }

            // Makes the configuration system parse the file, so errors that well-formed XML can
            // still cause throw here and reach the catch below.
            _ = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal)
                .GetSection("userSettings");
            return default;
        }
        catch (Exception ex) when (IsRecoverableLoadException(ex))
        {
            // A conflict raised while opening is deferred rather than repaired, the same as in the
            // validation branch.
            if (IsFileAccessConflict(ex))
            {
                RegisterStartupConfigAccessDeferred(configPath ?? ResolveUserConfigPath(null), ex);
                return default;
            }

            // If the exception chain holds a ConfigurationErrorsException with a Filename, repair
            // targets that file; otherwise the path is resolved again.
            if (TryRepairUserConfig(ex, out var repairedConfigPath, out var backupPath, out var repairException))
            {
                RegisterStartupRecovery("CARGA_RECUPERADA", repairedConfigPath, backupPath, ex);
                return new StartupRecoveryResult(
                    true,
                    "CARGA_RECUPERADA",
                    repairedConfigPath,
                    backupPath!,
                    StartupNoticeMessage);
            }

            // repairedConfigPath is null when no path could be resolved, so the earlier configPath
            // is logged instead.
            RegisterFinalFailure(
                "Startup.AbrirUserConfig",
                ex,
                true,
                repairedConfigPath ?? configPath,
                repairException);
            return default;
        }
    }

    /// <summary>
    /// Returns true when the file is absent or blank, or when it is a configuration with no
    /// sistemaStock.Settings section under userSettings, or a section with no setting element. Read
    /// failures, other roots and parse errors return false, so an unknown state is never reported
    /// as a placeholder. Names are matched by local name, ignoring case.
    /// </summary>
    public static bool IsMissingOrPlaceholderUserConfig(string configPath)
    {
        if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
        {
            return true;
        }

        try
        {
            // A file that stays locked after the read retries counts as not a placeholder.
            if (!TryReadConfigText(configPath, out var content, out _))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                return true;
            }

            var document = XDocument.Parse(content, LoadOptions.PreserveWhitespace);
            if (!string.Equals(document.Root?.Name.LocalName, "configuration", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var userSettingsElement = document.Root?
                .Elements()
                .FirstOrDefault(element => string.Equals(element.Name.LocalName, "userSettings", StringComparison.OrdinalIgnoreCase));
            var sectionElement = userSettingsElement?
                .Elements()
                .FirstOrDefault(element => string.Equals(element.Name.LocalName, "sistemaStock.Settings", StringComparison.OrdinalIgnoreCase));

            if (sectionElement == null)
            {
                return true;
            }

            return !sectionElement.Elements()
                .Any(element => string.Equals(element.Name.LocalName, "setting", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs only after a recoverable save failure. It replaces user.config, saves again with
    /// backoff, then protects the file again. If either the repair or the second save fails, it
    /// reports and returns false.
    /// </summary>
    private static bool TryRecoverAndSave(string motivo, Exception originalException, bool reportFailure)
    {
        if (!TryRepairUserConfig(originalException, out var configPath, out var backupPath, out var repairException))
        {
            RegisterFinalFailure(motivo, originalException, reportFailure, configPath, repairException);
            return false;
        }

        try
        {
            if (!TrySaveSettingsWithRetry(out var retrySaveException))
            {
                // Thrown only to reach the catch below, which logs the error together with the
                // config path.
                throw retrySaveException ?? new ConfigurationErrorsException("No se pudo guardar user.config después de recuperarlo.");
            }

            // Runs only after a successful save. Its failure is logged but does not change the
            // result to false.
            TryProtectRecoveredUserConfig();
            AppLog.Info(
                "Configuracion",
                "GuardarSettings",
                "La configuracion de usuario se recupero y guardo correctamente.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["Motivo"] = motivo,
                    ["UserConfigPath"] = configPath,
                    ["BackupPath"] = backupPath!
                });
            return true;
        }
        catch (Exception retryEx)
        {
            RegisterFinalFailure(motivo, retryEx, reportFailure, configPath, null);
            return false;
        }
    }

    /// <summary>
    /// Resolves the config path, preferring the Filename in the failing exception, creates its
    /// directory, and atomically swaps in EmptyUserConfigXml. The old file is kept as a backup when
    /// one existed. configPath is set even on failure so callers can log it, and repairException is
    /// set on any failure after a path was found.
    /// </summary>
    private static bool TryRepairUserConfig(
        Exception originalException,
        out string configPath,
        out string? backupPath,
        out Exception? repairException)
    {
        configPath = ResolveUserConfigPath(originalException)!;
        backupPath = null;
        repairException = null;

        // No path came from the exception or from ConfigurationManager, so there is nothing to
        // repair and repairException stays null.
        if (string.IsNullOrWhiteSpace(configPath))
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);

            if (!TryWriteEmptyUserConfigAtomically(configPath, out backupPath, out repairException))
            {
                throw repairException ?? new IOException("No se pudo reemplazar user.config de forma atómica.");
            }

            AppLog.Advertencia(
                "Configuracion",
                "RecuperarUserConfig",
                "Se regenero user.config tras un error al guardar settings.",
                "RECUPERADO",
                extra: new Dictionary<string, string>
                {
                    ["UserConfigPath"] = configPath,
                    ["BackupPath"] = backupPath!,
                    ["ErrorOriginal"] = originalException.GetType().Name
                });

            return true;
        }
        catch (Exception ex)
        {
            repairException = ex;
            AppLog.Error("Configuracion", "RecuperarUserConfig", "No se pudo regenerar user.config.", ex);
            return false;
        }
    }

    /// <summary>
    /// Checks only that the file can be read and parses as XML with a configuration root; section
    /// contents are left to ConfigurationManager. temporarilyUnavailable is true only when the read
    /// failed with a sharing conflict, which lets callers defer instead of repairing.
    /// </summary>
    private static bool TryValidateConfigXml(string configPath, out Exception? validationException, out bool temporarilyUnavailable)
    {
        validationException = null;
        temporarilyUnavailable = false;

        try
        {
            if (!TryReadConfigText(configPath, out var raw, out var readException))
            {
                validationException = readException;
                temporarilyUnavailable = IsFileAccessConflict(readException);
                return false;
            }

            if (string.IsNullOrWhiteSpace(raw))
            {
                validationException = new ConfigurationErrorsException("user.config vacío.");
                return false;
            }

            // Malformed XML throws here, and the catch below stores that exception in
            // validationException.
            var doc = XDocument.Parse(raw, LoadOptions.PreserveWhitespace);
            if (!string.Equals(doc.Root?.Name.LocalName, "configuration", StringComparison.OrdinalIgnoreCase))
            {
                validationException = new ConfigurationErrorsException("user.config sin nodo raíz <configuration>.");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            validationException = ex;
            return false;
        }
    }

    /// <summary>
    /// Reads the whole file as text. Sharing conflicts are retried using ConfigAccessRetryDelays,
    /// and other errors fail at once. On failure content is empty and readException holds the last
    /// error.
    /// </summary>
    internal static bool TryReadConfigText(string configPath, out string content, out Exception? readException)
    {
        content = string.Empty;
        readException = null;

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the read succeed even while another handle has
                // the file open for writing or deletion.
                using var stream = new FileStream(
                    configPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    bufferSize: 4096,
                    FileOptions.SequentialScan);
                // A byte order mark overrides the UTF-8 default, so a UTF-16 file is decoded
                // correctly.
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                content = reader.ReadToEnd();
                return true;
            }
            catch (Exception ex)
            {
                readException = ex;
                // Once attempt reaches the array length, the last delay has been used and the loop
                // gives up.
                if (!IsFileAccessConflict(ex) || attempt >= ConfigAccessRetryDelays.Length)
                {
                    return false;
                }

                System.Threading.Thread.Sleep(ConfigAccessRetryDelays[attempt]);
            }
        }
    }

    /// <summary>
    /// Writes EmptyUserConfigXml to a dot-prefixed, GUID-named temp file in the same directory and
    /// flushes it to disk. It is then swapped in with File.Replace when a file exists, moving the
    /// old file to a new backup path, or with File.Move otherwise. Keeping the temp file beside the
    /// target keeps the swap on one volume.
    /// </summary>
    internal static bool TryWriteEmptyUserConfigAtomically(string configPath, out string? backupPath, out Exception? writeException)
    {
        backupPath = null;
        writeException = null;
        string? temporaryPath = null;

        try
        {
            var directory = Path.GetDirectoryName(configPath)!;
            Directory.CreateDirectory(directory);

            temporaryPath = Path.Combine(
                directory,
                $".{Path.GetFileName(configPath)}.{Guid.NewGuid():N}.tmp");
            var hasExistingFile = File.Exists(configPath);
            // The backup name is fixed before the retries, so every attempt targets the same
            // backup file.
            backupPath = hasExistingFile ? BuildBackupPath(configPath) : null;

            // No BOM is emitted, so the file begins directly with the XML declaration.
            var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
                .GetBytes(EmptyUserConfigXml);
            // CreateNew with a GUID-based name fails rather than overwrite an existing file.
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 4096,
                       FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes through OS buffers, so the swapped-in file is
                // complete on disk.
                stream.Flush(true);
            }

            // Copied into a local because a lambda cannot capture an out parameter.
            var replacementBackupPath = backupPath;
            ExecuteWithFileAccessRetry(() =>
            {
                if (hasExistingFile)
                {
                    File.Replace(temporaryPath, configPath, replacementBackupPath, ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(temporaryPath, configPath);
                }
            });

            return true;
        }
        catch (Exception ex)
        {
            writeException = ex;
            return false;
        }
        finally
        {
            // After a successful Replace or Move the temp path no longer exists, and File.Delete
            // on a missing file does not throw. This step therefore only cleans up after a
            // failure.
            if (!string.IsNullOrWhiteSpace(temporaryPath))
            {
                try
                {
                    File.Delete(temporaryPath!);
                }
                catch
                {
                    // El archivo temporal no debe bloquear la recuperación.
                }
            }
        }
    }

    /// <summary>
    /// Runs the same retry loop as TrySaveSettingsWithRetry, for a save that already failed with a
    /// sharing conflict.
    /// </summary>
    private static bool TrySaveAfterTransientFileAccessFailure(out Exception? saveException)
    {
        return TrySaveSettingsWithRetry(out saveException);
    }

    /// <summary>
    /// Calls Settings.Default.Save up to five times, sleeping between attempts only for sharing
    /// conflicts; any other error returns false at once. The sleeps block the calling thread, which
    /// under TrySave also holds SaveSync.
    /// </summary>
    private static bool TrySaveSettingsWithRetry(out Exception? saveException)
    {
        saveException = null;

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Settings.Default.Save();
                return true;
            }
            catch (Exception ex)
            {
                saveException = ex;
                if (!IsFileAccessConflict(ex) || attempt >= ConfigAccessRetryDelays.Length)
                {
                    return false;
                }

                System.Threading.Thread.Sleep(ConfigAccessRetryDelays[attempt]);
            }
        }
    }

    /// <summary>
    /// Uses the same backoff for any file operation, but the last or non-conflict exception is
    /// rethrown unchanged rather than returned.
    /// </summary>
    private static void ExecuteWithFileAccessRetry(Action action)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception ex)
            {
                if (!IsFileAccessConflict(ex) || attempt >= ConfigAccessRetryDelays.Length)
                {
                    throw;
                }

                System.Threading.Thread.Sleep(ConfigAccessRetryDelays[attempt]);
            }
        }
    }

    /// <summary>
    /// Walks the inner-exception chain and reports a conflict if any IOException has a low-16-bit
    /// HResult of 32 or 33, or any message contains "used by another process". The message text
    /// tested is English, so localized messages depend on the HResult check.
    /// </summary>
    internal static bool IsFileAccessConflict(Exception? exception)
    {
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is IOException ioException)
            {
                // For an HResult built from a Win32 error, the low 16 bits hold that error code.
                var win32Error = ioException.HResult & 0xFFFF;
                if (win32Error is 32 or 33)
                {
                    return true;
                }
            }

            var message = current.Message ?? string.Empty;
            if (message.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("used by another process", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Protects the file again through ConfigSecurity after a recovered save. A failure is only
    /// logged, because the settings are already saved.
    /// </summary>
    private static void TryProtectRecoveredUserConfig()
    {
        try
        {
            ConfigSecurity.ProtectUserConfig();
        }
        catch (Exception ex)
        {
            AppLog.Error("Configuracion", "ProtegerUserConfig", "No se pudo volver a proteger user.config.", ex);
        }
    }

    /// <summary>
    /// Prefers a Filename carried by a ConfigurationErrorsException in the chain, then the per-user
    /// path from ConfigurationManager. If opening the configuration throws with a Filename, that
    /// name is used; any other failure yields null.
    /// </summary>
    private static string? ResolveUserConfigPath(Exception? originalException)
    {
        if (TryGetConfigFilenameFromException(originalException, out var configPath))
        {
            return configPath;
        }

        try
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
        }
        catch (ConfigurationErrorsException ex) when (TryGetConfigFilenameFromException(ex, out configPath))
        {
            return configPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Logs a successful startup repair with its reason code, both paths and the type name of the
    /// triggering exception.
    /// </summary>
    private static void RegisterStartupRecovery(string reason, string configPath, string? backupPath, Exception? exception)
    {
        AppLog.Advertencia(
                        "Configuracion",
                        "ValidarUserConfigStartup",
                        "Se recuperó user.config durante el arranque.",
                        "RECUPERADO",
                        extra: new Dictionary<string, string>
                        {
                            ["Reason"] = reason,
                            ["UserConfigPath"] = configPath,
                            ["BackupPath"] = backupPath!,
                            ["ErrorOriginal"] = exception?.GetType().Name!
                        });
    }

    private static void RegisterStartupConfigAccessDeferred(string? configPath, Exception? exception)
    {
        AppLog.Advertencia(
            "Configuracion",
            "ValidarUserConfigStartup",
            "Se pospuso la validación de user.config porque el archivo estaba temporalmente bloqueado.",
            "DEFERIDO",
            extra: new Dictionary<string, string>
            {
                ["UserConfigPath"] = configPath!,
                ["ErrorOriginal"] = exception?.GetType().Name!
            });
    }

    /// <summary>
    /// Returns the first non-blank Filename found while walking down through InnerException. When
    /// it returns false, filename stays null.
    /// </summary>
    private static bool TryGetConfigFilenameFromException(Exception? ex, out string? filename)
    {
        filename = null;

        while (ex != null)
        {
            if (ex is ConfigurationErrorsException configurationErrorsException &&
                !string.IsNullOrWhiteSpace(configurationErrorsException.Filename))
            {
                filename = configurationErrorsException.Filename;
                return true;
            }

            ex = ex.InnerException;
        }

        return false;
    }

    /// <summary>
    /// Load errors worth handling are sharing conflicts, which the caller defers, a
    /// ConfigurationErrorsException, or an InvalidOperationException whose message mentions
    /// "configuration", at any depth of the chain. Anything else escapes from
    /// EnsureHealthyAtStartup.
    /// </summary>
    private static bool IsRecoverableLoadException(Exception ex)
    {
        while (ex != null)
        {
            if (IsFileAccessConflict(ex))
            {
                return true;
            }

            if (ex is ConfigurationErrorsException ||
                (ex is InvalidOperationException invalidOperation &&
                 invalidOperation.Message?.IndexOf("configuration", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            ex = ex.InnerException!;
        }

        return false;
    }

    /// <summary>
    /// Save errors worth repairing are sharing conflicts, a ConfigurationErrorsException, or an
    /// ArgumentException about sectionGroupName (by ParamName or by message), at any depth of the
    /// chain.
    /// </summary>
    private static bool IsRecoverableSaveException(Exception ex)
    {
        while (ex != null)
        {
            if (IsFileAccessConflict(ex))
            {
                return true;
            }

            if (ex is ConfigurationErrorsException ||
                (ex is ArgumentException argumentException &&
                 (string.Equals(argumentException.ParamName, "sectionGroupName", StringComparison.OrdinalIgnoreCase) ||
                  argumentException.Message?.IndexOf("sectionGroupName", StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                return true;
            }

            ex = ex.InnerException!;
        }

        return false;
    }

    /// <summary>
    /// The name is configPath + ".corrupt-" + local time as yyyyMMdd-HHmmssfff + "-" + a
    /// 32-hex-digit GUID + ".bak". The GUID keeps backups made in the same millisecond distinct.
    /// </summary>
    private static string BuildBackupPath(string configPath)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmssfff");
        return $"{configPath}.corrupt-{timestamp}-{Guid.NewGuid():N}.bak";
    }

    /// <summary>
    /// Always logs the failure with motivo, path and repair error. Only when reportFailure is true
    /// does it also send one combined text to ErrorReportHelper, using "N/D" when the path is
    /// unknown.
    /// </summary>
    private static void RegisterFinalFailure(
        string motivo,
        Exception ex,
        bool reportFailure,
        string? configPath,
        Exception? repairException)
    {
        AppLog.Error(
            "Configuracion",
            "GuardarSettings",
            "No se pudo guardar la configuracion de usuario.",
            ex,
            extra: new Dictionary<string, string>
            {
                ["Motivo"] = motivo,
                ["UserConfigPath"] = configPath!,
                ["RepairError"] = repairException?.ToString()!
            });

        if (reportFailure)
        {
            var message = $"No se pudo guardar Settings (Motivo={motivo}, UserConfigPath={configPath ?? "N/D"}).\n{ex}";
            if (repairException != null)
            {
                message += $"\n\nError al reparar user.config:\n{repairException}";
            }

            ErrorReportHelper.ReportMessage(message);
        }
    }
}
