/*
 * Finds other copies of the application on this machine, but only when the running copy reports
 * the InnoSetup installation channel, and returns them as a report. Two kinds of candidates are
 * gathered: package folders matching PRIRATO_* under LocalAppData\Packages, and legacy executables
 * at fixed folder and file-name combinations. Both kinds go through one local helper that
 * normalizes each path and keeps it once, case-insensitively, in a shared list. Legacy executables
 * are first filtered by a chain of checks, and each decision is logged. When nothing is found, a
 * summary log lists every scanned legacy path with its reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace sistemaStock.Helpers;

internal static class DuplicateInstallationDetector
{
    /// <summary>
    /// Any other channel returns an empty report at once, so no folders are scanned and nothing is
    /// logged.
    /// </summary>
    public static DuplicateInstallationReport DetectForCurrentSession()
    {
        // Falls back to the main module and then to an empty string, so the path is never null; an
        // empty path matches no candidate in the same-executable check.
        var currentExecutablePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
        if (UpdateChecker.GetInstallationChannel() != UpdateChecker.InstallationChannel.InnoSetup)
        {
            return new DuplicateInstallationReport(currentExecutablePath, Array.Empty<DuplicateInstallation>());
        }

        var duplicates = new List<DuplicateInstallation>();
        // Shared by both loops below, so a path found by both is kept once, under the channel that
        // added it first, which is AppInstaller.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var packageDir in EnumerateAppInstallerPackageDirectories())
        {
            AddDuplicate(
                channel: "AppInstaller",
                displayName: "Instalación anterior detectada",
                path: packageDir,
                guidance: "Desinstalá la versión anterior desde Aplicaciones instaladas para evitar duplicados.",
                canOpenPath: true);
        }

        // These candidates arrive already filtered and sorted, so every one that reaches
        // AddDuplicate is an existing file.
        foreach (var legacyExe in EnumerateLegacyExecutableCandidates(currentExecutablePath))
        {
            AddDuplicate(
                channel: "LegacyExe",
                displayName: "Copia anterior de PRIRATO",
                path: legacyExe,
                guidance: "No vuelvas a abrir este ejecutable. Borrá esta copia anterior para evitar iniciar una versión obsoleta o confundirla con la instalación actual.",
                canOpenPath: true);
        }

        // Building the summary walks the candidate list again and checks the disk a second time,
        // so this only runs when there is nothing to report.
        if (duplicates.Count == 0)
        {
            AppLog.Info(
                "Instalacion",
                "DetectarInstalacionesDuplicadas",
                "No se detectaron instalaciones duplicadas en una instalación InnoSetup.",
                resultado: "SIN_DUPLICADOS",
                extra: new Dictionary<string, string>
                {
                    ["CurrentExecutablePath"] = currentExecutablePath,
                    ["InstallationChannel"] = UpdateChecker.GetInstallationChannel().ToString(),
                    ["LegacyCandidatesScanned"] = string.Join(" | ", GetAllLegacyCandidatePaths(currentExecutablePath))
                });
        }

        return new DuplicateInstallationReport(currentExecutablePath, duplicates);

        // Blank paths and paths that GetFullPath rejects are dropped without logging.
        void AddDuplicate(string channel, string displayName, string path, string guidance, bool canOpenPath)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(path);
            }
            catch
            {
                return;
            }

            // HashSet.Add returns false for a path already seen under any casing, so repeats are
            // skipped.
            if (!seen.Add(fullPath))
            {
                return;
            }

            duplicates.Add(new DuplicateInstallation(channel, displayName, fullPath, guidance, canOpenPath));
        }
    }

    /// <summary>
    /// A lazy iterator: the directory check and its logging run only when the caller enumerates the
    /// result. The PRIRATO_* pattern matches folder names, for example "PRIRATO_abc123".
    /// </summary>
    private static IEnumerable<string> EnumerateAppInstallerPackageDirectories()
    {
        var packagesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
        if (!Directory.Exists(packagesDir))
        {
            AppLog.Info(
                "Instalacion",
                "EscaneoCandidatoAppInstaller",
                "No existe el directorio de paquetes AppInstaller.",
                extra: new Dictionary<string, string>
                {
                    ["PackagesDir"] = packagesDir
                });
            yield break;
        }

        foreach (var packageDir in Directory.EnumerateDirectories(packagesDir, "PRIRATO_*"))
        {
            AppLog.Info(
                "Instalacion",
                "EscaneoCandidatoAppInstaller",
                "Directorio de paquete PRIRATO encontrado.",
                extra: new Dictionary<string, string>
                {
                    ["PackageDir"] = packageDir
                });
            yield return packageDir;
        }
    }

    /// <summary>
    /// Candidates are first collected into a case-insensitive set and then yielded in sorted order.
    /// Repeated paths therefore collapse, and the output order does not depend on the order of the
    /// folder list.
    /// </summary>
    private static IEnumerable<string> EnumerateLegacyExecutableCandidates(string currentExecutablePath)
    {
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in GetLegacyExecutableCandidatePaths())
        {
            TryAddCandidatePath(path);
        }

        foreach (var candidatePath in candidates.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            yield return candidatePath;
        }

        void TryAddCandidatePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                AppLog.Info(
                    "Instalacion",
                    "EscaneoCandidatoLegacy",
                    "Candidato legacy omitido por path nulo/vacío.",
                    extra: new Dictionary<string, string> { ["Path"] = path ?? "null" });
                return;
            }

            try
            {
                // GetFullPath may throw on a malformed path; the catch below logs a warning and
                // skips only that candidate.
                var normalizedPath = Path.GetFullPath(path);
                if (!File.Exists(normalizedPath))
                {
                    AppLog.Info(
                        "Instalacion",
                        "EscaneoCandidatoLegacy",
                        "Candidato legacy no existe en disco.",
                        extra: new Dictionary<string, string> { ["Path"] = normalizedPath });
                    return;
                }

                // The checks run in a fixed order (missing file, running executable, WindowsApps,
                // InnoSetup marker, Programs\PRIRATO), and the first match decides the logged
                // reason.
                if (string.Equals(normalizedPath, currentExecutablePath, StringComparison.OrdinalIgnoreCase))
                {
                    AppLog.Info(
                        "Instalacion",
                        "EscaneoCandidatoLegacy",
                        "Candidato legacy es el mismo ejecutable actual, se omite.",
                        extra: new Dictionary<string, string> { ["Path"] = normalizedPath });
                    return;
                }

                // A plain substring test on a backslash-delimited segment. For example "C:\Program
                // Files\WindowsApps\x\PRIRATO.exe" is excluded.
                if (normalizedPath.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AppLog.Info(
                        "Instalacion",
                        "EscaneoCandidatoLegacy",
                        "Candidato legacy excluido por estar en WindowsApps.",
                        extra: new Dictionary<string, string> { ["Path"] = normalizedPath });
                    return;
                }

                // Another copy whose folder holds an InnoSetup marker counts as an
                // installer-managed copy, not a leftover.
                if (IsInnoSetupInstallation(normalizedPath))
                {
                    AppLog.Info(
                        "Instalacion",
                        "EscaneoCandidatoLegacy",
                        "Candidato legacy excluido por tener marker de InnoSetup.",
                        extra: new Dictionary<string, string> { ["Path"] = normalizedPath });
                    return;
                }

                // Any path under Programs\PRIRATO is treated as the current install even when it
                // is not the running exe.
                if (normalizedPath.IndexOf(@"\Programs\PRIRATO\", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AppLog.Info(
                        "Instalacion",
                        "EscaneoCandidatoLegacy",
                        "Candidato legacy excluido por estar en Programs\\PRIRATO (instalación actual).",
                        extra: new Dictionary<string, string> { ["Path"] = normalizedPath });
                    return;
                }

                AppLog.Info(
                    "Instalacion",
                    "EscaneoCandidatoLegacy",
                    "Candidato legacy aceptado como duplicado.",
                    extra: new Dictionary<string, string> { ["Path"] = normalizedPath });

                // Only paths that pass every check above get here.
                candidates.Add(normalizedPath);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "Instalacion",
                    "EscaneoCandidatoLegacy",
                    "Error al normalizar o verificar candidato legacy.",
                    extra: new Dictionary<string, string>
                    {
                        ["Path"] = path ?? "null",
                        ["Error"] = ex.Message
                    });
            }
        }
    }

    /// <summary>
    /// Produces annotated paths for logging only. Each path gets at most one suffix, for example
    /// "C:\PRIRATO.exe (no existe)". The InnoSetup marker is not checked here, so such a path
    /// shows with no suffix.
    /// </summary>
    private static IEnumerable<string> GetAllLegacyCandidatePaths(string currentExecutablePath)
    {
        // Mirrors the filter chain in EnumerateLegacyExecutableCandidates but skips the marker
        // check, so the two lists can differ for marked folders.
        foreach (var path in GetLegacyExecutableCandidatePaths())
        {
            string normalizedPath;
            try
            {
                normalizedPath = Path.GetFullPath(path);
            }
            catch
            {
                normalizedPath = path + " (error)";
            }

            if (!File.Exists(normalizedPath))
            {
                normalizedPath += " (no existe)";
            }
            else if (string.Equals(normalizedPath, currentExecutablePath, StringComparison.OrdinalIgnoreCase))
            {
                normalizedPath += " (mismo ejecutable)";
            }
            else if (normalizedPath.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                normalizedPath += " (excluido: WindowsApps)";
            }
            else if (normalizedPath.IndexOf(@"\Programs\PRIRATO\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                normalizedPath += " (excluido: Programs\\PRIRATO)";
            }

            yield return normalizedPath;
        }
    }

    /// <summary>
    /// Yields every combination of the folders below with each legacy file name, which gives 24
    /// paths when no folder is blank. For example a desktop folder D gives "D\PRIRATO.exe" and
    /// "D\sistemaStock.exe".
    /// </summary>
    private static IEnumerable<string> GetLegacyExecutableCandidatePaths()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The root of the system directory, typically "C:\"; "C:\" is also the fallback if no root
        // can be read.
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";

        // This order only shows in the logging summary, because
        // EnumerateLegacyExecutableCandidates sorts its results.
        var directories = new[]
        {
            localAppData,
            Path.Combine(localAppData, "PRIRATO"),
            Path.Combine(localAppData, "JalraFen"),
            Path.Combine(localAppData, "JalraFen", "PRIRATO"),
            Path.Combine(localAppData, "prirato"),
            systemDrive,
            Path.Combine(systemDrive, "JalraFen"),
            Path.Combine(systemDrive, "JalraFen", "PRIRATO"),
            Path.Combine(desktop, "PRIRATO"),
            desktop,
            Path.Combine(documents, "PRIRATO"),
            documents
        };

        foreach (var directory in directories)
        {
            // Skips any folder path that came back blank, so no relative "PRIRATO.exe" is
            // produced.
            if (string.IsNullOrWhiteSpace(directory))
            {
                continue;
            }

            foreach (var fileName in LegacyExecutableFileNames)
            {
                yield return Path.Combine(directory, fileName);
            }
        }
    }

    /// <summary>
    /// The file names tried in every candidate folder.
    /// </summary>
    private static readonly string[] LegacyExecutableFileNames = { "PRIRATO.exe", "sistemaStock.exe" };

    /// <summary>
    /// Returns true only when installer-channel.json sits in the executable's own folder and its
    /// text contains "InnoSetup" in any casing. The file is searched as plain text, not parsed as
    /// JSON. Any I/O error gives false, so an unreadable marker does not exclude the candidate.
    /// </summary>
    private static bool IsInnoSetupInstallation(string executablePath)
    {
        try
        {
            var installDir = Path.GetDirectoryName(executablePath);
            if (string.IsNullOrWhiteSpace(installDir))
            {
                return false;
            }

            var markerPath = Path.Combine(installDir, "installer-channel.json");
            if (!File.Exists(markerPath))
            {
                return false;
            }

            var rawMarker = File.ReadAllText(markerPath);
            return rawMarker.IndexOf("InnoSetup", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// CanOpenPath is true for every entry this class creates.
    /// </summary>
    internal sealed record DuplicateInstallation(string Channel, string DisplayName, string Path, string Guidance, bool CanOpenPath);

    /// <summary>
    /// HasDuplicates is false both for a clean scan and for the early return on non-InnoSetup
    /// channels.
    /// </summary>
    internal sealed record DuplicateInstallationReport(string CurrentExecutablePath, IReadOnlyList<DuplicateInstallation> Installations)
    {
        public bool HasDuplicates => Installations.Count > 0;
    }
}
