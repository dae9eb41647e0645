/*
 * Works out where the app can write per-user data, whether or not it runs as a package, and
 * prepares downloaded installers for launch from there. GetWritableLocalAppDataRoot prefers the
 * package's LocalCache folder when the app is packaged and otherwise uses LocalApplicationData.
 * The support folder, the launch folder and the diagnostic log search all build on that root.
 * PrepareForExternalLaunch copies the installer into a fresh GUID-named folder under
 * Updates\Launch, checks its size and optionally its SHA-256, prunes old launch folders and strips
 * the download zone marker before returning the copy's path. Most file-system helpers swallow
 * their own errors, so cleanup never interrupts the main flow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace sistemaStock.Helpers
{
    internal static class InstallerLaunchPathHelper
    {
        /// <summary>
        /// Falls back to LocalApplicationData when the app is not packaged or when no package cache
        /// folder can be found.
        /// </summary>
        public static string GetWritableLocalAppDataRoot()
        {
            bool isRunningPackaged = IsRunningPackaged();

            if (isRunningPackaged)
            {
                string? packageLocalCacheRoot = TryGetPackageLocalCacheRoot();

                if (!string.IsNullOrWhiteSpace(packageLocalCacheRoot))
                {
                    return packageLocalCacheRoot;
                }
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        internal static string GetApplicationSupportDirectory()
        {
            return Path.Combine(GetWritableLocalAppDataRoot(), "JalraFen", "PRIRATO");
        }

        /// <summary>
        /// Returns the two fixed installer logs if present, plus up to ten installer-run-*.log
        /// files from the launch folder and its direct subfolders. Those files must have been
        /// written in the last 30 days, and they come newest first, one per file name. Any failure
        /// returns whatever was already collected. localAppDataRoot lets callers point the search
        /// at another root.
        /// </summary>
        internal static IReadOnlyList<FileInfo> GetInstallerDiagnosticLogFiles(string? localAppDataRoot = null)
        {
            var logs = new List<FileInfo>();

            try
            {
                string localAppDataPath = localAppDataRoot ?? GetWritableLocalAppDataRoot();
                var applicationSupportRoot = Path.Combine(localAppDataPath, "JalraFen", "PRIRATO");
                AddIfPresent(Path.Combine(applicationSupportRoot, "installer-launch-exit.log"));
                AddIfPresent(Path.Combine(applicationSupportRoot, "installer-script-trace.log"));

                var launchRoot = Path.Combine(applicationSupportRoot, "Updates", "Launch");

                if (!Directory.Exists(launchRoot))
                {
                    return logs;
                }

                var cutoffUtc = DateTime.UtcNow.AddDays(-30);
                // Prepend adds the launch root itself, so logs sitting directly in it are searched
                // too; Distinct stops the same folder from being listed twice.
                var directories = Directory.EnumerateDirectories(launchRoot)
                    .Prepend(launchRoot)
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                // Sorting before grouping matters: GroupBy keeps source order inside each group,
                // so First is the newest file of that name. Example: installer-run-a.log in two
                // GUID folders, written 2 and 5 days ago, keeps only the 2-day-old copy. Take(10)
                // then caps the result.
                logs.AddRange(directories
                    .SelectMany(directory =>
                    {
                        // A folder that can't be read contributes nothing instead of aborting the
                        // whole search.
                        try
                        {
                            return Directory.GetFiles(directory, "installer-run-*.log", SearchOption.TopDirectoryOnly);
                        }
                        catch
                        {
                            return Enumerable.Empty<string>();
                        }
                    })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(path => new FileInfo(path))
                    .Where(file => file.Exists && file.LastWriteTimeUtc >= cutoffUtc)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .GroupBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .Take(10));
            }
            catch
            {
            }

            // Final pass drops duplicates by full path across the fixed logs and the scanned ones.
            return logs
                .GroupBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();

            // Adds the file to logs only if it exists; errors while reading it are ignored.
            void AddIfPresent(string path)
            {
                try
                {
                    var file = new FileInfo(path);
                    if (file.Exists)
                    {
                        logs.Add(file);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Derives the launch folder from the writable root and delegates; callers get back the
        /// path to run, not the original path.
        /// </summary>
        public static string PrepareForExternalLaunch(string installerPath, Action<string>? log = null, string? expectedSha256 = null)
        {
            var localAppDataRoot = GetWritableLocalAppDataRoot();
            var launchDirectory = Path.Combine(localAppDataRoot, "JalraFen", "PRIRATO", "Updates", "Launch");

            return PrepareForExternalLaunch(installerPath, launchDirectory, log, expectedSha256);
        }

        /// <summary>
        /// Throws ArgumentException on a blank path and FileNotFoundException if the source or the
        /// copy is missing. Throws InvalidOperationException on an empty source or a size mismatch,
        /// and InstallerLaunchIntegrityException on a hash mismatch. Each call uses a new
        /// GUID-named folder, so earlier copies never collide with this one.
        /// </summary>
        internal static string PrepareForExternalLaunch(string installerPath, string launchDirectory, Action<string>? log, string? expectedSha256 = null)
        {
            if (string.IsNullOrWhiteSpace(installerPath))
            {
                throw new ArgumentException("La ruta del instalador esta vacia.", nameof(installerPath));
            }

            var sourcePath = Path.GetFullPath(installerPath);
            log?.Invoke($"Preparando instalador para lanzamiento externo. Source={sourcePath}");

            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("No se encontro el instalador preparado.", sourcePath);
            }

            var sourceInfo = new FileInfo(sourcePath);
            if (sourceInfo.Length <= 0)
            {
                throw new InvalidOperationException($"El instalador preparado esta vacio: {sourcePath}");
            }

            Directory.CreateDirectory(launchDirectory);
            // ToString("N") gives 32 hex digits with no dashes, the exact shape
            // TryCleanupStaleLaunchCopies later recognises.
            var directory = Path.Combine(launchDirectory, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var targetPath = Path.Combine(directory, Path.GetFileName(sourcePath));
            // Copying to a .tmp name and then renaming means the final installer name appears only
            // once the copy is complete. On failure the partial .tmp file is deleted and the
            // exception is rethrown.
            var temporaryTargetPath = targetPath + ".tmp";

            try
            {
                File.Copy(sourcePath, temporaryTargetPath);
                File.Move(temporaryTargetPath, targetPath);
                log?.Invoke($"Instalador copiado a ruta visible externa. Target={targetPath}; Bytes={sourceInfo.Length}");
            }
            catch
            {
                TryDelete(temporaryTargetPath);
                throw;
            }

            var targetInfo = new FileInfo(targetPath);
            if (!targetInfo.Exists)
            {
                throw new FileNotFoundException("No se pudo materializar el instalador para lanzamiento externo.", targetPath);
            }

            // Compares against the source length captured before copying.
            if (targetInfo.Length != sourceInfo.Length)
            {
                throw new InvalidOperationException($"El instalador materializado no coincide en tamano. SourceBytes={sourceInfo.Length}; TargetBytes={targetInfo.Length}");
            }

            // Hashing is skipped entirely when no expected value is given.
            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                VerifyLaunchCopyHash(targetPath, directory, expectedSha256!, log);
            }

            // Runs only after the new copy passes its checks; the current folder and the source's
            // own folder are excluded from deletion.
            TryCleanupStaleLaunchCopies(launchDirectory, directory, sourcePath);
            // Only the checked copy is unblocked, as the last step before its path is returned.
            TryUnblock(targetPath);
            log?.Invoke($"Instalador listo para lanzamiento externo. Path={targetPath}; Bytes={targetInfo.Length}");

            return targetPath;
        }

        /// <summary>
        /// Hashes the copy itself, not the source, so the file that gets launched is the file that
        /// was checked. Convert.ToHexString yields uppercase hex, so the comparison ignores case
        /// and trims the expected value. On a read error or a mismatch, the copy and its folder are
        /// removed before the exception propagates.
        /// </summary>
        private static void VerifyLaunchCopyHash(string targetPath, string targetDirectory, string expectedSha256, Action<string>? log)
        {
            string actualSha256;

            try
            {
                using var stream = new FileStream(targetPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var sha256 = SHA256.Create();
                actualSha256 = Convert.ToHexString(sha256.ComputeHash(stream));
            }
            catch
            {
                TryDelete(targetPath);
                TryDeleteDirectory(targetDirectory);
                throw;
            }

            if (string.Equals(actualSha256, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            TryDelete(targetPath);
            TryDeleteDirectory(targetDirectory);
            log?.Invoke("El instalador copiado para lanzamiento no coincide con el SHA-256 validado. Se borr\u00f3 la copia y no se lanza. " +
                        $"Target={targetPath}; Decision=LAUNCH_REFUSED");
            throw new InstallerLaunchIntegrityException(
                "El hash SHA-256 del instalador a lanzar no coincide con el validado en la descarga.");
        }

        /// <summary>
        /// Non-recursive delete: only an empty folder is removed, and any failure is ignored.
        /// </summary>
        private static void TryDeleteDirectory(string? path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path!);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes launch folders whose creation time is more than seven days old. Only folders
        /// with 32-hex-digit GUID names are touched, and the current folder and any folder
        /// containing the source installer are skipped. Inside a candidate, only .exe, .exe.tmp and
        /// installer-run-*.log files are removed, then a non-recursive delete drops the folder.
        /// Example: a 10-day-old folder holding setup.exe and notes.txt loses setup.exe but keeps
        /// notes.txt, and the folder stays.
        /// </summary>
        private static void TryCleanupStaleLaunchCopies(string launchDirectory, string currentDirectory, string sourcePath)
        {
            try
            {
                var cutoffUtc = DateTime.UtcNow.AddDays(-7);

                foreach (var directory in Directory.EnumerateDirectories(launchDirectory))
                {
                    if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _))
                    {
                        continue;
                    }

                    if (string.Equals(directory, currentDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Appending the separator stops a folder whose name is a prefix of another
                    // folder's name from matching by accident.
                    if (sourcePath.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (Directory.GetCreationTimeUtc(directory) >= cutoffUtc)
                    {
                        continue;
                    }

                    try
                    {
                        foreach (var file in Directory.EnumerateFiles(directory))
                        {
                            var fileName = Path.GetFileName(file);
                            var isAppOwnedArtifact = fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                || fileName.EndsWith(".exe.tmp", StringComparison.OrdinalIgnoreCase)
                                || (fileName.StartsWith("installer-run-", StringComparison.OrdinalIgnoreCase)
                                    && fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase));

                            if (isAppOwnedArtifact)
                            {
                                TryDelete(file);
                            }
                        }

                        Directory.Delete(directory);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// First reads WinRT Package.Current through reflection. If that type is missing, the value
        /// is null, or the lookup throws, it checks instead whether the process runs from a path
        /// containing \WindowsApps\, where packaged apps are installed.
        /// </summary>
        private static bool IsRunningPackaged()
        {
            try
            {
                var applicationType = Type.GetType("Windows.ApplicationModel.Package, Windows, ContentType=WindowsRuntime");
                var currentProperty = applicationType?.GetProperty("Current");
                if (currentProperty?.GetValue(null) is not null)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // If every lookup fails, the path is an empty string, which contains no
                // \WindowsApps\ and so counts as unpackaged.
                var processPath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
                return processPath.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Order of lookup: the exact family folder, then the most recently written PRIRATO_*
        /// package folder, then the runtime's LocalCacheFolder. Returns null if all three fail.
        /// </summary>
        private static string? TryGetPackageLocalCacheRoot()
        {
            var localAppDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var packageFamilyName = TryGetPackageFamilyName();

            if (!string.IsNullOrWhiteSpace(packageFamilyName))
            {
                // Example: family name F gives LocalAppData\Packages\F\LocalCache\Local; this path
                // is used only if the folder already exists.
                var familyRoot = Path.Combine(localAppDataRoot, "Packages", packageFamilyName, "LocalCache", "Local");
                if (Directory.Exists(familyRoot))
                {
                    return familyRoot;
                }
            }

            var packagesRoot = Path.Combine(localAppDataRoot, "Packages");
            if (Directory.Exists(packagesRoot))
            {
                // Among PRIRATO_* package folders whose LocalCache\Local subfolder exists, picks
                // the one most recently written.
                var candidate = Directory.EnumerateDirectories(packagesRoot, "PRIRATO_*")
                    .Select(path => Path.Combine(path, "LocalCache", "Local"))
                    .Where(Directory.Exists)
                    .OrderByDescending(Directory.GetLastWriteTimeUtc)
                    .FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate;
                }
            }

            // Last resort: ask the packaged runtime for its LocalCache folder.
            try
            {
                // Each step is null-conditional, so a missing type or property falls through to
                // null instead of throwing.
                var applicationDataType = Type.GetType("Windows.Storage.ApplicationData, Windows, ContentType=WindowsRuntime");
                var currentProperty = applicationDataType?.GetProperty("Current");
                var applicationData = currentProperty?.GetValue(null);
                var localCacheFolderProperty = applicationData?.GetType().GetProperty("LocalCacheFolder");
                var localCacheFolder = localCacheFolderProperty?.GetValue(applicationData);
                var pathProperty = localCacheFolder?.GetType().GetProperty("Path");
                if (pathProperty?.GetValue(localCacheFolder) is string localCachePath && !string.IsNullOrWhiteSpace(localCachePath))
                {
                    return localCachePath;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Reads Package.Current.Id.FamilyName through reflection; any missing link or exception
        /// gives null.
        /// </summary>
        private static string? TryGetPackageFamilyName()
        {
            try
            {
                var packageType = Type.GetType("Windows.ApplicationModel.Package, Windows, ContentType=WindowsRuntime");
                var currentProperty = packageType?.GetProperty("Current");
                var package = currentProperty?.GetValue(null);
                var idProperty = package?.GetType().GetProperty("Id");
                var id = idProperty?.GetValue(package);
                var familyNameProperty = id?.GetType().GetProperty("FamilyName");
                return familyNameProperty?.GetValue(id) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Best-effort delete used by the copy, hash and cleanup paths; errors are ignored.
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

        /// <summary>
        /// Deletes the file's Zone.Identifier alternate data stream; failures are ignored.
        /// </summary>
        private static void TryUnblock(string path)
        {
            try
            {
                File.Delete(path + ":Zone.Identifier");
            }
            catch
            {
            }
        }
    }
}
