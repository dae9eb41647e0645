/*
 * Switches the installed program to a freshly extracted version by making the program folder an
 * NTFS junction to an app- folder inside versionsRoot, then deletes what the new link no longer
 * uses. Activate runs a fixed sequence: it validates the new folder, waits for the running app to
 * close and calls SwitchTo to retarget, create or replace the junction. A non-empty real program
 * folder is first moved into a legacy- folder. It then confirms the switch by reading the link
 * back and probing the executable through the program folder. Stale app- folders are deleted and
 * legacy folders are stripped of program files only after that confirmation. When activation stops
 * early, RemoveUnusedVersions keeps whatever the current link targets. Failures in switching and
 * cleanup are caught and reported through the log callback and the returned outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace RalviNia;

/// <summary>Inputs for activating a new, already extracted version.</summary>
/// <param name="AppPath">
/// Path the shortcuts point to. Must be the stable program folder, so desktop/Start
/// shortcuts do not change after updates.
/// </param>
/// <param name="VersionDirectory">Freshly extracted folder of the new version.</param>
/// <param name="VersionsRoot">Folder that holds every version folder (app-*, legacy-*).</param>
/// <param name="ImageDirectory">Medical image cache. It is only copied on legacy cleanup.</param>
/// <param name="ExecutableName">Executable that proves a folder holds a runnable app.</param>
/// <param name="AppExitWait">How long to wait for the running app before giving up.</param>
/// <param name="MoveAttempts">Retries when Windows still has a file of the old app open.</param>
/// <param name="MoveRetryDelay">Pause between those retries.</param>
/// <param name="ExecutableWait">How long to keep looking for the executable after switching.</param>
/// <param name="ExecutableRetryDelay">Pause between those executable checks.</param>
internal sealed record ActivationRequest(
    string AppPath,
    string VersionDirectory,
    string VersionsRoot,
    string ImageDirectory,
    string ExecutableName,
    TimeSpan AppExitWait,
    int MoveAttempts,
    TimeSpan MoveRetryDelay,
    TimeSpan ExecutableWait = default,
    TimeSpan ExecutableRetryDelay = default);

/// <summary>Result of looking for the executable by its visible path.</summary>
/// <param name="Exists">False when the path could not be read.</param>
/// <param name="Win32Error">Error code when <paramref name="Exists"/> is false (diagnostics).</param>
internal readonly record struct ExecutableProbe(bool Exists, int Win32Error)
{
    /// <summary>
    /// Any answer other than the all-bits-set failure value means the path resolved; a directory
    /// with that name also counts as existing.
    /// </summary>
    public static ExecutableProbe Of(string path)
    {
        // GetFileAttributes answers INVALID_FILE_ATTRIBUTES (0xFFFFFFFF) when the path is gone.
        if (NativeMethods.GetFileAttributesW(path) != uint.MaxValue)
        {
            return new ExecutableProbe(true, 0);
        }

        // The error code of the failed attribute query is read right away, before another call can
        // replace it; it is only carried into the log.
        return new ExecutableProbe(false, Marshal.GetLastWin32Error());
    }
}

/// <summary>
/// Installation layout: the program folder holds one NTFS junction (a folder shortcut)
/// that points at an immutable "app-{version}" folder, so replacing the application is a
/// single, atomic relink.
/// </summary>
internal static class InstallLayout
{
    /// <summary>
    /// Folders with this prefix are the only ones accepted by IsCompleteVersion and offered for
    /// stale-version deletion; the "app-*" pattern also matches a folder that was renamed with
    /// DeletingSuffix but not fully deleted.
    /// </summary>
    public const string VersionFolderPrefix = "app-";
    /// <summary>
    /// Prefix of the folders that receive a migrated flat installation; each one is cleaned by
    /// CleanLegacyFolder after every confirmed activation.
    /// </summary>
    public const string LegacyFolderPrefix = "legacy-";
    /// <summary>
    /// Top-level file treated as program data during legacy cleanup; InstalledVersionCheck reads a
    /// marker with the same name.
    /// </summary>
    private const string InstallerChannelMarker = "installer-channel.json";
    private const string LegacyImagesFolder = "Imagenes";
    /// <summary>
    /// Appended to a version folder before it is deleted; a folder that already ends with it is
    /// deleted in place.
    /// </summary>
    private const string DeletingSuffix = ".borrando";

    /// <summary>Relinks the install to the requested version folder and cleans up.</summary>
    public static ActivationOutcome Activate(
        ActivationRequest request,
        Func<bool> isAppRunning,
        Action<string> log,
        Func<string, ExecutableProbe>? executableProbe = null)
    {
        // The later comparisons use these normalized forms; the parent folder in IsCompleteVersion
        // and every enumerated version folder go through the same call.
        string appPath = Junction.Normalize(request.AppPath);
        string versionDir = Junction.Normalize(request.VersionDirectory);
        string versionsRoot = Junction.Normalize(request.VersionsRoot);

        // Rejects a folder that is not directly inside versionsRoot, lacks the app- prefix or
        // lacks the executable; the cleanup still runs and keeps whatever the current link
        // targets.
        if (!IsCompleteVersion(versionDir, versionsRoot, request.ExecutableName))
        {
            log($"Version incompleta o fuera de la carpeta de versiones. VersionDir={versionDir}; Decision=KEEP_CURRENT");
            RemoveUnusedVersions(appPath, versionsRoot, log);
            return ActivationOutcome.InvalidVersionDirectory;
        }

        // The link is not changed while the app may still run from the old folder; after the wait
        // the outcome is AppRunning and the current version stays in place.
        if (!WaitForAppExit(isAppRunning, request.AppExitWait))
        {
            log($"PRIRATO sigue abierto: la version nueva no se activa. VersionDir={versionDir}; Decision=KEEP_CURRENT");
            RemoveUnusedVersions(appPath, versionsRoot, log);
            return ActivationOutcome.AppRunning;
        }

        // On any outcome other than Activated, only folders the link does not target now are
        // removed, and legacy folders are left untouched.
        var switchOutcome = SwitchTo(appPath, versionDir, versionsRoot, request, log);
        if (switchOutcome != ActivationOutcome.Activated)
        {
            RemoveUnusedVersions(appPath, versionsRoot, log);
            return switchOutcome;
        }

        // A null target means the link could not be read after five attempts.
        string? target = ReadTargetWithRetry(appPath);
        // Check the executable through the visible program folder, as the shortcuts use it.
        bool printableThroughShortcut = WaitForExecutable(
            Path.Combine(appPath, request.ExecutableName), request, executableProbe ?? ExecutableProbe.Of, log);
        // The switch counts as done because the executable is reachable, but no folder is deleted,
        // since the active one cannot be identified.
        if (target is null && printableThroughShortcut)
        {
            log($"Version activada, pero no se pudo leer el enlace para confirmarlo; se omite la limpieza. AppPath={appPath}; VersionDir={versionDir}; Decision=ACTIVATED");
            return ActivationOutcome.Activated;
        }

        // A null target with an unreachable executable also lands here. Example: target app-1.0
        // while versionDir is app-2.0 gives SwitchFailed and skips all cleanup.
        if (!string.Equals(target, versionDir, StringComparison.OrdinalIgnoreCase) || !printableThroughShortcut)
        {
            log($"La carpeta activa no quedo apuntando a la version nueva. Active={target}; VersionDir={versionDir}; Decision=SWITCH_FAILED");
            return ActivationOutcome.SwitchFailed;
        }

        log($"Version activada. AppPath={appPath}; VersionDir={versionDir}; Decision=ACTIVATED");
        // Only the new version is kept; every other app- folder that can be renamed is deleted.
        RemoveStaleVersions(versionsRoot, new[] { versionDir }, log);

        // Legacy folders are cleaned on every confirmed activation; images already in the cache
        // are skipped, so repeat runs only remove leftovers.
        foreach (string legacy in SafeGetDirectories(versionsRoot, "legacy-*"))
        {
            CleanLegacyFolder(legacy, versionDir, request.ImageDirectory, log);
        }

        return ActivationOutcome.Activated;
    }

    /// <summary>
    /// The branch follows what sits at appPath. A junction is retargeted and a missing path gets a
    /// new junction. An empty real folder is replaced, and a non-empty one is migrated as a flat
    /// installation. Any other link, or a file, stops the switch. Exceptions from every branch
    /// become SwitchFailed.
    /// </summary>
    private static ActivationOutcome SwitchTo(string appPath, string versionDirectory, string versionsRoot, ActivationRequest request, Action<string> log)
    {
        try
        {
            // True only for an existing directory carrying the reparse-point attribute; errors
            // read as false.
            if (IsReparsePoint(appPath))
            {
                // Either our directory junction or another kind of link.
                if (!Junction.IsJunction(appPath))
                {
                    log($"La carpeta del programa es un enlace que no se pudo leer como junction. AppPath={appPath}; Decision=SWITCH_FAILED");
                    return ActivationOutcome.SwitchFailed;
                }

                Junction.Retarget(appPath, versionDirectory);
                return ActivationOutcome.Activated;
            }

            if (File.Exists(appPath))
            {
                log($"Hay un archivo en lugar de la carpeta del programa. AppPath={appPath}; Decision=SWITCH_FAILED");
                return ActivationOutcome.SwitchFailed;
            }

            if (!Directory.Exists(appPath))
            {
                Junction.Create(appPath, versionDirectory);
                return ActivationOutcome.Activated;
            }

            // Empty leftover folder: take its place directly.
            if (!Directory.EnumerateFileSystemEntries(appPath).Any())
            {
                // Non-recursive delete throws if an entry appeared after the check; the catch
                // below turns that into SwitchFailed.
                Directory.Delete(appPath);
                Junction.Create(appPath, versionDirectory);
                return ActivationOutcome.Activated;
            }

            return MigrateFlatInstallation(appPath, versionDirectory, versionsRoot, request, log);
        }
        catch (Exception ex)
        {
            log($"No se pudo activar la version. AppPath={appPath}; VersionDir={versionDirectory}; Error={ex.GetType().Name}: {ex.Message}; Decision=SWITCH_FAILED");
            return ActivationOutcome.SwitchFailed;
        }
    }

    /// <summary>
    /// The whole program folder moves into versionsRoot before the junction takes its name.
    /// Directory.Move cannot cross volumes, so versionsRoot must share the volume with appPath, or
    /// every attempt fails and the result is MigrationBlocked.
    /// </summary>
    private static ActivationOutcome MigrateFlatInstallation(string appPath, string versionDirectory, string versionsRoot, ActivationRequest request, Action<string> log)
    {
        string legacyDir = UniqueLegacyFolder(versionsRoot);

        if (!TryMove(appPath, legacyDir, request, log))
        {
            log($"No se pudo mover la instalacion anterior (archivo en uso). AppPath={appPath}; Decision=KEEP_FLAT_INSTALLATION");
            return ActivationOutcome.MigrationBlocked;
        }

        try
        {
            Junction.Create(appPath, versionDirectory);
        }
        catch (Exception ex)
        {
            log($"No se pudo crear el enlace; se restaura la instalacion anterior. Error={ex.GetType().Name}: {ex.Message}");
            // If moving back also fails, appPath may be left without the program and the old files
            // stay in legacyDir.
            if (!TryMove(legacyDir, appPath, request, log))
            {
                log($"No se pudo restaurar la instalacion anterior. Legacy={legacyDir}; AppPath={appPath}; Decision=MANUAL_REPAIR");
            }
            return ActivationOutcome.SwitchFailed;
        }

        // The new legacy folder is cleaned later by Activate, only after the switch is confirmed.
        log($"Instalacion anterior migrada. Legacy={legacyDir}");
        return ActivationOutcome.Activated;
    }

    /// <summary>Removes program files of <paramref name="versionDirectory"/> from a legacy folder.</summary>
    internal static void CleanLegacyFolder(string legacy, string versionDirectory, string imageDirectory, Action<string> log)
    {
        // Counters only feed the summary log line.
        int removed = 0;
        int kept = 0;
        int imagesCopied = 0;

        foreach (string file in SafeGetFiles(legacy))
        {
            // The relative path drives both the program-file test and the cache path for images.
            string relative = Path.GetRelativePath(legacy, file);
            try
            {
                if (IsProgramFile(relative, versionDirectory))
                {
                    // The read-only flag is cleared first because File.Delete throws on a
                    // read-only file.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                    removed++;
                    continue;
                }

                kept++;
                // Medical images are copied to the image cache when that cache has no copy yet.
                if (relative.StartsWith($"{LegacyImagesFolder}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                {
                    // Strips the "Imagenes" prefix plus one separator (9 characters). Example:
                    // "Imagenes\p1\scan.png" becomes imageDirectory\p1\scan.png.
                    string cachePath = Path.Combine(imageDirectory, relative[(LegacyImagesFolder.Length + 1)..]);
                    if (!File.Exists(cachePath))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                        // The copy goes to a temporary name and is then renamed, so an interrupted
                        // copy never sits under the final name, where the File.Exists check would
                        // skip it forever. overwrite replaces a temp file left by an earlier run.
                        string cacheTempPath = cachePath + ".copiando";
                        File.Copy(file, cacheTempPath, overwrite: true);
                        File.Move(cacheTempPath, cachePath);
                        imagesCopied++;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing file is logged and skipped; the rest of the folder is still processed,
                // and the file is retried on the next activation.
                log($"No se pudo procesar un archivo de la instalacion anterior. File={relative}; Error={ex.GetType().Name}");
            }
        }

        // Folders emptied by the deletions are removed, and so is the legacy folder itself once
        // nothing is left.
        RemoveEmptyFolders(legacy);
        log($"Instalacion anterior depurada. Legacy={legacy}; Removed={removed}; Kept={kept}; ImagesCopied={imagesCopied}");
    }

    // Files that legacy versions shipped in the program folder.
    private static readonly string[] ProgramFileExtensions = { ".dll", ".exe", ".pdb" };
    /// <summary>
    /// Catches names such as X.deps.json, which the extension test would see only as .json.
    /// </summary>
    private static readonly string[] ProgramFileSuffixes = { ".deps.json", ".runtimeconfig.json" };

    /// <summary>
    /// Recursive enumeration never follows links out of the tree and silently skips entries it
    /// cannot read.
    /// </summary>
    private static readonly EnumerationOptions NoLinksRecursive = new EnumerationOptions
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = true
    };

    /// <summary>
    /// A file is program when it exists at the same relative path in the new version, or has a
    /// program extension or suffix at any depth. At top level only, the installer marker or an
    /// unins*.dat/.msg file also counts. A file under Imagenes that matches any of these is deleted
    /// rather than copied.
    /// </summary>
    private static bool IsProgramFile(string relative, string versionDirectory)
    {
        // A file with the same relative path in the new version is program by definition.
        if (File.Exists(Path.Combine(versionDirectory, relative)))
        {
            return true;
        }

        string name = Path.GetFileName(relative);
        if (ProgramFileExtensions.Any(ext => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            || ProgramFileSuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Top-level only: the uninstaller and its data files.
        if (relative.Contains(Path.DirectorySeparatorChar))
        {
            return false;
        }

        return name.Equals(InstallerChannelMarker, StringComparison.OrdinalIgnoreCase)
               || (name.StartsWith("unins", StringComparison.OrdinalIgnoreCase)
                   && (name.EndsWith(".dat", StringComparison.OrdinalIgnoreCase)
                       || name.EndsWith(".msg", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Example: with versionsRoot C:\P\versions, C:\P\versions\app-2.0 passes when the executable
    /// exists inside it; C:\P\other\app-2.0 fails the parent check.
    /// </summary>
    private static bool IsCompleteVersion(string versionDirectory, string versionsRoot, string executableName)
    {
        string? parent = Path.GetDirectoryName(versionDirectory);
        if (parent is null || !string.Equals(Junction.Normalize(parent), versionsRoot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string folderName = Path.GetFileName(versionDirectory);
        return folderName.StartsWith(VersionFolderPrefix, StringComparison.OrdinalIgnoreCase)
               && File.Exists(Path.Combine(versionDirectory, executableName));
    }

    /// <summary>
    /// Polls every 500 ms. An app that is not running returns true at once, while a zero wait with
    /// the app running returns false on the first check.
    /// </summary>
    private static bool WaitForAppExit(Func<bool> isAppRunning, TimeSpan wait)
    {
        DateTime deadline = DateTime.UtcNow + wait;
        while (isAppRunning())
        {
            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }
            Thread.Sleep(500);
        }
        return true;
    }

    /// <summary>
    /// Confirms the executable is visible through the program folder right after the
    /// junction was relinked, probing again until it appears or the wait runs out.
    /// </summary>
    private static bool WaitForExecutable(string executablePath, ActivationRequest request, Func<string, ExecutableProbe> probe, Action<string> log)
    {
        // The first probe always runs; with the default zero ExecutableWait, the deadline has
        // already passed by the loop test, so in effect one probe is made.
        DateTime deadline = DateTime.UtcNow + request.ExecutableWait;
        ExecutableProbe outcome = probe(executablePath);
        int attempts = 1;
        while (!outcome.Exists && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(request.ExecutableRetryDelay);
            outcome = probe(executablePath);
            attempts++;
        }

        // Logs only when the result needed retries or was never found.
        if (outcome.Exists && attempts > 1)
        {
            log($"El ejecutable quedo visible tras {attempts} intentos. Path={executablePath}");
        }
        else if (!outcome.Exists)
        {
            log($"El ejecutable no se ve por la carpeta del programa tras {attempts} intentos. Path={executablePath}; Win32Error={outcome.Win32Error}");
        }

        return outcome.Exists;
    }

    /// <summary>
    /// Up to five reads, with a 200 ms pause after every failed one, including the last, so a
    /// failure takes about one second. Exceptions count as a failed read.
    /// </summary>
    private static string? ReadTargetWithRetry(string appPath)
    {
        for (int attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                string? target = Junction.GetTarget(appPath);
                if (target is not null)
                {
                    return target;
                }
            }
            catch
            {
            }

            Thread.Sleep(200);
        }

        return null;
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes version folders, keeping the one the program folder links to. When the program
    /// folder is not a link, nothing is kept, so every app- folder, including a rejected new one,
    /// is offered for deletion.
    /// </summary>
    private static void RemoveUnusedVersions(string appPath, string versionsRoot, Action<string> log)
    {
        string? active = null;
        if (IsReparsePoint(appPath))
        {
            try
            {
                active = Junction.GetTarget(appPath);
            }
            catch
            {
                active = null;
            }

            if (active is null)
            {
                // An unreadable link keeps every version, since the active one cannot be told
                // apart.
                log($"No se pudo leer a que version apunta la carpeta del programa; no se borra ninguna version. AppPath={appPath}");
                return;
            }
        }

        RemoveStaleVersions(versionsRoot, new[] { active }, log);
    }

    private static void RemoveStaleVersions(string versionsRoot, IEnumerable<string?> keep, Action<string> log)
    {
        // Null entries are dropped, so a null keep list deletes every unused app- folder.
        var keepSet = new HashSet<string>(keep.Where(path => path is not null)!, StringComparer.OrdinalIgnoreCase);

        foreach (string folder in SafeGetDirectories(versionsRoot, VersionFolderPrefix + "*"))
        {
            // Enumerated paths are normalized so they can match the normalized keep entries
            // case-insensitively.
            string normalized = Junction.Normalize(folder);
            if (keepSet.Contains(normalized))
            {
                continue;
            }

            try
            {
                if (DeleteFolderIfUnused(normalized))
                {
                    log($"Version anterior eliminada. Folder={normalized}");
                }
                else
                {
                    log($"Version anterior en uso; se borra en la proxima actualizacion. Folder={normalized}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the delete itself leave the folder, possibly already renamed,
                // for the next update.
                log($"No se pudo eliminar una version anterior (se reintenta en la proxima actualizacion). Folder={normalized}; Error={ex.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// Deletes a version folder even if it holds read-only files, but only when it can first
    /// be renamed: if the rename fails the folder is left alone and the cleanup is retried on
    /// a later update.
    /// </summary>
    private static bool DeleteFolderIfUnused(string folder)
    {
        // Example: app-1.0 is staged as app-1.0.borrando; a folder already named app-1.0.borrando
        // from an earlier partial delete is deleted in place, without a rename.
        string stagingPath = folder.EndsWith(DeletingSuffix, StringComparison.OrdinalIgnoreCase)
            ? folder
            : folder + DeletingSuffix;

        if (!string.Equals(stagingPath, folder, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The rename doubles as an in-use test, because Windows refuses to rename a folder
                // whose files are still open; failure leaves it untouched and returns false.
                Directory.Move(folder, stagingPath);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        // Clear read-only flags on plain files; links are skipped.
        foreach (string file in Directory.EnumerateFiles(stagingPath, "*", NoLinksRecursive))
        {
            // Recursive Directory.Delete fails on read-only files, so their flags are cleared
            // first; exceptions here or in the delete reach RemoveStaleVersions.
            File.SetAttributes(file, FileAttributes.Normal);
        }

        Directory.Delete(stagingPath, recursive: true);
        return true;
    }

    /// <summary>Moves with retries; Windows may keep the old app files open briefly.</summary>
    private static bool TryMove(string source, string destination, ActivationRequest request, Action<string> log)
    {
        // At least one attempt is made even when MoveAttempts is zero or negative. Example: three
        // attempts with a 1 s delay sleep at most 2 s, with no sleep after the last failure.
        int attempts = Math.Max(1, request.MoveAttempts);
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                // Only IOException and UnauthorizedAccessException are retried; any other
                // exception propagates to the caller.
                Directory.Move(source, destination);
                return true;
            }
            catch (IOException ex)
            {
                log($"Intento {attempt}/{attempts} de mover '{source}' fallo: {ex.GetType().Name}");
            }
            catch (UnauthorizedAccessException ex)
            {
                log($"Intento {attempt}/{attempts} de mover '{source}' fallo: {ex.GetType().Name}");
            }

            if (attempt < attempts)
            {
                Thread.Sleep(request.MoveRetryDelay);
            }
        }

        return false;
    }

    private static string UniqueLegacyFolder(string versionsRoot)
    {
        // Creates versionsRoot if needed, since it may not exist yet for a first migration.
        Directory.CreateDirectory(versionsRoot);
        // Local time to the second, so names sort chronologically; collisions within one second
        // get -2, -3 and so on.
        string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        string candidate = Path.Combine(versionsRoot, LegacyFolderPrefix + stamp);
        int suffix = 2;
        while (Directory.Exists(candidate) || File.Exists(candidate))
        {
            candidate = Path.Combine(versionsRoot, $"{LegacyFolderPrefix}{stamp}-{suffix}");
            suffix++;
        }

        return candidate;
    }

    private static void RemoveEmptyFolders(string root)
    {
        // Longest paths first, so every child is handled before its parent, which can then be
        // empty; failures on any folder are ignored.
        foreach (string folder in SafeGetDirectories(root, "*", recursive: true)
                     .OrderByDescending(path => path.Length))
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
            catch
            {
            }
        }

        try
        {
            if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any())
            {
                Directory.Delete(root);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lists every file below root without following links; a missing root or any error gives an
    /// empty list.
    /// </summary>
    private static string[] SafeGetFiles(string root)
    {
        try
        {
            return Directory.Exists(root)
                ? Directory.GetFiles(root, "*", NoLinksRecursive)
                : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Non-recursive by default, and links are skipped; a missing root or any error gives an empty
    /// array, so callers simply process nothing.
    /// </summary>
    private static string[] SafeGetDirectories(string root, string pattern, bool recursive = false)
    {
        try
        {
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = recursive,
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = true
            };

            return Directory.Exists(root)
                ? Directory.GetDirectories(root, pattern, options)
                : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
