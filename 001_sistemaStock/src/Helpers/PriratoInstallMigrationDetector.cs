/*
 * Copies application data from older install locations into one canonical data folder, and writes
 * a JSON report of what it did. Run takes an exclusive lock file, finds candidate folders that
 * hold known data, ranks them by their newest log and database times, and, unless the winner is
 * the canonical folder, copies from it. The database files are copied as one set; every other file
 * is copied only when the source is newer than the destination. Every outcome, including a held
 * lock or an exception, ends with a report written into the canonical folder.
 */
using System.IO;
using System.Text.Json;

namespace sistemaStock.Helpers;

internal static class PriratoInstallMigrationDetector
{
    /// <summary>
    /// The report is overwritten on every run, so it only describes the latest attempt.
    /// </summary>
    private const string ReportFileName = "install-migration-report.json";
    /// <summary>
    /// The lock file stays on disk; exclusion comes from the open handle, not from the file
    /// existing.
    /// </summary>
    private const string LockFileName = "install-migration.lock";

    /// <summary>
    /// These names serve three purposes: their write times rank candidates, their presence counts
    /// as evidence, and they are copied together as one set by CopyDatabaseSet.
    /// </summary>
    private static readonly string[] DatabaseFileNames =
    {
        "database.sicodb", "database.sicodb-wal", "database.sicodb-shm", "database.db.enc", "database.db", "database.db-wal", "database.db-shm",
        "dbkey.dat", "mirror.sicodb", "mirror.sicodb-wal", "mirror.sicodb-shm", "mirror.db", "mirror.db-wal", "mirror.db-shm"
    };

    /// <summary>
    /// Each of these files counts as evidence and is copied on its own, by comparing its write time
    /// with the destination file.
    /// </summary>
    private static readonly string[] RootFileNames =
    {
        "license.dat", "license_offline_cache.dat", "cloud_secrets.dat", "local-data-migration-report.json",
        "automatic-backup.json", "backup-settings.json", "backup_settings.json"
    };

    /// <summary>
    /// Each of these subfolders counts as evidence and is copied file by file, recursively.
    /// </summary>
    private static readonly string[] DirectoryNames = { "Logs", "ImgProductos", "certs", "cloud-mirror", "Backups", "Configuracion" };

    public static InstallMigrationReport Run(string canonicalDataDirectory)
    {
        // The folder must exist before the lock file can be created inside it.
        Directory.CreateDirectory(canonicalDataDirectory);
        // The handle is disposed when Run returns, which releases the lock for the next caller.
        using var migrationLock = TryAcquireLock(Path.Combine(canonicalDataDirectory, LockFileName));
        // A null handle means another process or call holds the lock, so nothing is read or
        // copied.
        if (migrationLock == null)
        {
            var skipped = InstallMigrationReport.Skipped("lock_active", canonicalDataDirectory);
            WriteReport(canonicalDataDirectory, skipped);
            return skipped;
        }

        try
        {
            var canonicalFullPath = NormalizePath(canonicalDataDirectory);
            // Discovery also adds the canonical folder, which the call above has just created, so
            // the list is normally not empty.
            var candidates = DiscoverCandidates(canonicalFullPath);
            var selected = SelectCandidate(candidates, canonicalFullPath, out var conflict);
            var report = new InstallMigrationReport
            {
                StartedAtUtc = DateTime.UtcNow,
                CanonicalDataDirectory = canonicalFullPath,
                Candidates = candidates.Select(InstallMigrationCandidateReport.From).ToList(),
                SelectedSource = selected?.Path,
                ConflictDetected = conflict,
                Result = selected is null ? "no_candidates" : "ok"
            };

            // When the canonical folder wins, nothing is copied, because it already holds the
            // newest data.
            if (selected is null || PathsEqual(selected.Path, canonicalFullPath))
            {
                report.Actions.Add(selected is null ? "No se encontraron fuentes legacy para migrar." : "La fuente seleccionada ya es la carpeta canónica.");
                WriteReport(canonicalFullPath, report);
                return report;
            }

            // Copy errors for single files are collected in report.Errors and do not stop the run,
            // so Result stays "ok" even when some files failed.
            CopyCandidateData(selected.Path, canonicalFullPath, report);
            report.CompletedAtUtc = DateTime.UtcNow;
            WriteReport(canonicalFullPath, report);
            return report;
        }
        catch (Exception ex)
        {
            // This uses the path as given rather than the normalized path, because normalization
            // may be the step that threw.
            var failed = InstallMigrationReport.Failed(canonicalDataDirectory, ex);
            WriteReport(canonicalDataDirectory, failed);
            return failed;
        }
    }

    private static FileStream? TryAcquireLock(string lockPath)
    {
        try
        {
            // FileShare.None makes a second open fail while this handle is alive; any failure, not
            // only sharing, is treated as "lock held".
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch
        {
            return null;
        }
    }

    private static List<InstallMigrationCandidate> DiscoverCandidates(string canonicalFullPath)
    {
        var candidates = new List<InstallMigrationCandidate>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // The canonical folder is added first so that the seen set drops any other entry that
        // normalizes to the same path.
        AddCandidate(canonicalFullPath, candidates, seen, canonicalFullPath);
        AddCandidate(Path.Combine(localAppData, "PRIRATO"), candidates, seen, canonicalFullPath);
        AddCandidate(Path.Combine("C:\\", "JalraFen", "PRIRATO"), candidates, seen, canonicalFullPath);

        var packagesRoot = Path.Combine(localAppData, "Packages");
        if (Directory.Exists(packagesRoot))
        {
            // Each packaged install keeps its data under its own LocalCache folder, so every
            // matching package directory is probed.
            foreach (var packageDir in Directory.EnumerateDirectories(packagesRoot, "PRIRATO_*"))
            {
                AddCandidate(Path.Combine(packageDir, "LocalCache", "Local", "JalraFen", "PRIRATO"), candidates, seen, canonicalFullPath);
            }
        }

        return candidates;
    }

    private static void AddCandidate(string? path, List<InstallMigrationCandidate> candidates, HashSet<string> seen, string canonicalFullPath)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            var fullPath = NormalizePath(path);
            // The path is marked as seen before the existence check, so a duplicate is skipped
            // even if the first probe found nothing.
            if (!seen.Add(fullPath) || !Directory.Exists(fullPath))
            {
                return;
            }

            var candidate = BuildCandidate(fullPath, PathsEqual(fullPath, canonicalFullPath));
            // Folders without any known file, log or database are dropped, but the canonical
            // folder is always kept so that it can win ties.
            if (candidate.HasEvidence || candidate.IsCanonical)
            {
                candidates.Add(candidate);
            }
        }
        catch
        {
        }
    }

    private static InstallMigrationCandidate BuildCandidate(string path, bool isCanonical)
    {
        var latestLog = FindLatestLogTime(path);
        var latestDatabase = FindLatestDatabaseTime(path);
        // Evidence is true if there is a log or database time, or if any file or folder from the
        // three name lists exists.
        return new InstallMigrationCandidate(path, isCanonical, latestLog, latestDatabase, latestLog.HasValue || latestDatabase.HasValue || HasKnownFiles(path));
    }

    private static DateTime? FindLatestLogTime(string path)
    {
        var logsDir = Path.Combine(path, "Logs");
        if (!Directory.Exists(logsDir))
        {
            return null;
        }

        DateTime? latest = null;
        foreach (var file in Directory.EnumerateFiles(logsDir, "log-*.txt"))
        {
            var info = new FileInfo(file);
            var fileDate = AppLog.ParseLogDate(info.Name);
            // When a date can be parsed from the name, it becomes the last tick of that day in
            // UTC. For example, a log named for a given day and last written at 10:00 counts as
            // 23:59:59.9999999 of that day.
            var fileDateUtc = fileDate.HasValue ? fileDate.Value.Date.AddDays(1).AddTicks(-1).ToUniversalTime() : null as DateTime?;
            // The later of the end of the named day and the real write time is used, so a file
            // touched after its day still counts by its true time.
            var effective = fileDateUtc.HasValue && fileDateUtc.Value > info.LastWriteTimeUtc ? fileDateUtc.Value : info.LastWriteTimeUtc;
            if (!latest.HasValue || effective > latest.Value)
            {
                latest = effective;
            }
        }

        return latest;
    }

    private static DateTime? FindLatestDatabaseTime(string path)
    {
        DateTime? latest = null;
        foreach (var name in DatabaseFileNames)
        {
            var fullPath = Path.Combine(path, name);
            if (!File.Exists(fullPath))
            {
                continue;
            }

            // Only the newest write time among all database, journal and key files counts,
            // whichever file it belongs to.
            var time = File.GetLastWriteTimeUtc(fullPath);
            if (!latest.HasValue || time > latest.Value)
            {
                latest = time;
            }
        }

        return latest;
    }

    private static bool HasKnownFiles(string path)
    {
        return DatabaseFileNames.Concat(RootFileNames).Any(name => File.Exists(Path.Combine(path, name))) ||
               DirectoryNames.Any(name => Directory.Exists(Path.Combine(path, name)));
    }

    /// <summary>
    /// Candidates are ranked first by whether they have logs, then by newest log, then by whether
    /// they have a database, then by newest database, and on a full tie the canonical folder comes
    /// first.
    /// </summary>
    private static InstallMigrationCandidate? SelectCandidate(IReadOnlyList<InstallMigrationCandidate> candidates, string canonicalFullPath, out bool conflict)
    {
        conflict = false;
        if (candidates.Count == 0)
        {
            return null;
        }

        var ordered = candidates
            .OrderByDescending(c => c.LatestLogUtc.HasValue)
            .ThenByDescending(c => c.LatestLogUtc ?? DateTime.MinValue)
            .ThenByDescending(c => c.LatestDatabaseUtc.HasValue)
            .ThenByDescending(c => c.LatestDatabaseUtc ?? DateTime.MinValue)
            .ThenByDescending(c => c.IsCanonical)
            .ToList();

        var first = ordered[0];
        // Ties compare only log and database times, not IsCanonical. For example, two folders with
        // no logs and the same database time tie, as do two folders with neither.
        var sameScore = ordered.Where(c => HasSameSelectionScore(first, c)).ToList();
        if (sameScore.Count <= 1)
        {
            return first;
        }

        // A tie sets the conflict flag in the report; the canonical folder is preferred if it is
        // among the tied ones.
        conflict = true;
        return sameScore.FirstOrDefault(c => PathsEqual(c.Path, canonicalFullPath)) ?? first;
    }

    private static bool HasSameSelectionScore(InstallMigrationCandidate a, InstallMigrationCandidate b)
    {
        return a.LatestLogUtc.HasValue == b.LatestLogUtc.HasValue
               && a.LatestLogUtc == b.LatestLogUtc
               && a.LatestDatabaseUtc.HasValue == b.LatestDatabaseUtc.HasValue
               && a.LatestDatabaseUtc == b.LatestDatabaseUtc;
    }

    private static void CopyCandidateData(string source, string destination, InstallMigrationReport report)
    {
        // Database files go first. Root files, folders and user.config files follow, each compared
        // with the destination on its own.
        Directory.CreateDirectory(destination);
        CopyDatabaseSet(source, destination, report);
        // Distinct guards against a name appearing twice in the list, which would copy it twice and
        // add two report entries.
        foreach (var name in RootFileNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            CopyFileIfNewer(Path.Combine(source, name), Path.Combine(destination, name), report);
        }

        foreach (var name in DirectoryNames)
        {
            CopyDirectoryIfNewer(Path.Combine(source, name), Path.Combine(destination, name), report);
        }

        CopyUserConfigArtifacts(source, destination, report);
    }

    private static void CopyDatabaseSet(string source, string destination, InstallMigrationReport report)
    {
        // Database files, their journals and the key are taken together from whichever side holds
        // the newest database file, so a main file never ends up next to another copy's journals.
        var sourceTime = FindLatestDatabaseTime(source);
        var destinationTime = FindLatestDatabaseTime(destination);
        // Nothing is copied when the source has no database file at all, or when the destination's
        // newest database file is as new as or newer than the source's.
        if (!sourceTime.HasValue || (destinationTime.HasValue && sourceTime.Value <= destinationTime.Value))
        {
            if (sourceTime.HasValue)
            {
                report.Actions.Add($"Conservada base de datos más nueva o igual: {destination}");
            }

            return;
        }

        foreach (var name in DatabaseFileNames)
        {
            var sourceFile = Path.Combine(source, name);
            var destinationFile = Path.Combine(destination, name);
            try
            {
                if (File.Exists(sourceFile))
                {
                    File.Copy(sourceFile, destinationFile, overwrite: true);
                    // Keeping the source write time means the next run sees equal times and keeps
                    // the destination instead of copying again.
                    File.SetLastWriteTimeUtc(destinationFile, File.GetLastWriteTimeUtc(sourceFile));
                    report.Actions.Add($"Copiado: {sourceFile} -> {destinationFile}");
                }
                else if ((name.EndsWith("-wal", StringComparison.OrdinalIgnoreCase) || name.EndsWith("-shm", StringComparison.OrdinalIgnoreCase))
                         && File.Exists(destinationFile)
                         && File.Exists(Path.Combine(source, name.Substring(0, name.Length - 4))))
                {
                    File.Delete(destinationFile);
                    report.Actions.Add($"Eliminado: {destinationFile}");
                }
            }
            catch (Exception ex)
            {
                report.Errors.Add($"No se pudo copiar {sourceFile}: {ex.Message}");
            }
        }
    }

    private static void CopyUserConfigArtifacts(string source, string destination, InstallMigrationReport report)
    {
        try
        {
            // Only the first five user.config files found by the recursive search are copied; they
            // keep their relative paths under legacy-user-config.
            foreach (var file in Directory.EnumerateFiles(source, "user.config", SearchOption.AllDirectories).Take(5))
            {
                var relative = Path.GetRelativePath(source, file);
                CopyFileIfNewer(file, Path.Combine(destination, "legacy-user-config", relative), report);
            }
        }
        catch (Exception ex)
        {
            // An enumeration failure stops the search but is only recorded, so the rest of the
            // migration still counts.
            report.Errors.Add($"No se pudo buscar user.config legacy en {source}: {ex.Message}");
        }
    }

    /// <summary>
    /// Files are merged one by one and destination files missing from the source are left alone; an
    /// enumeration error here is not caught and ends up in Run's failed report.
    /// </summary>
    private static void CopyDirectoryIfNewer(string source, string destination, InstallMigrationReport report)
    {
        if (!Directory.Exists(source))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            CopyFileIfNewer(file, Path.Combine(destination, relative), report);
        }
    }

    private static void CopyFileIfNewer(string source, string destination, InstallMigrationReport report)
    {
        try
        {
            // A missing source is not an error, because most listed names are optional.
            if (!File.Exists(source))
            {
                return;
            }

            // This creates the intermediate folders that nested relative paths need before
            // File.Copy can write.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            // On equal times the destination is kept, so running again after a copy does not copy
            // the file again.
            if (File.Exists(destination) && File.GetLastWriteTimeUtc(source) <= File.GetLastWriteTimeUtc(destination))
            {
                report.Actions.Add($"Conservado más nuevo o igual: {destination}");
                return;
            }

            File.Copy(source, destination, overwrite: true);
            File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
            report.Actions.Add($"Copiado: {source} -> {destination}");
        }
        catch (Exception ex)
        {
            report.Errors.Add($"No se pudo copiar {source}: {ex.Message}");
        }
    }

    private static void WriteReport(string canonicalDataDirectory, InstallMigrationReport report)
    {
        try
        {
            Directory.CreateDirectory(canonicalDataDirectory);
            // The completion time is filled in only if the caller has not set it, which covers the
            // early-return paths in Run.
            report.CompletedAtUtc ??= DateTime.UtcNow;
            var reportPath = Path.Combine(canonicalDataDirectory, ReportFileName);
            var options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(reportPath, JsonSerializer.Serialize(report, options));
        }
        catch
        {
        }
    }

    private static string NormalizePath(string path)
    {
        // Trailing separators are trimmed so that "dir" and "dir\" give the same key for the seen
        // set and for PathsEqual.
        return Path.GetFullPath(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    private static bool PathsEqual(string left, string right)
    {
        // Comparison ignores case, which matches how Windows treats file paths.
        return string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// HasEvidence is kept apart from the two times because a folder can hold known files without
    /// any database or log time.
    /// </summary>
    internal sealed record InstallMigrationCandidate(string Path, bool IsCanonical, DateTime? LatestLogUtc, DateTime? LatestDatabaseUtc, bool HasEvidence);

    /// <summary>
    /// This is a plain copy of a candidate with settable properties, used as the JSON shape of each
    /// candidate in the report.
    /// </summary>
    internal sealed class InstallMigrationCandidateReport
    {
        public string Path { get; set; } = string.Empty;
        public bool IsCanonical { get; set; }
        public DateTime? LatestLogUtc { get; set; }
        public DateTime? LatestDatabaseUtc { get; set; }
        public bool HasEvidence { get; set; }

        internal static InstallMigrationCandidateReport From(InstallMigrationCandidate candidate)
        {
            return new InstallMigrationCandidateReport
            {
                Path = candidate.Path,
                IsCanonical = candidate.IsCanonical,
                LatestLogUtc = candidate.LatestLogUtc,
                LatestDatabaseUtc = candidate.LatestDatabaseUtc,
                HasEvidence = candidate.HasEvidence
            };
        }
    }

    /// <summary>
    /// Result is one of "lock_active", "no_candidates", "ok" or "failed"; Actions and Errors hold
    /// the per-file messages added during copying.
    /// </summary>
    internal sealed class InstallMigrationReport
    {
        public DateTime StartedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
        public string CanonicalDataDirectory { get; set; } = string.Empty;
        public List<InstallMigrationCandidateReport> Candidates { get; set; } = new();
        public string? SelectedSource { get; set; }
        public bool ConflictDetected { get; set; }
        public string Result { get; set; } = string.Empty;
        public List<string> Actions { get; set; } = new();
        public List<string> Errors { get; set; } = new();

        /// <summary>
        /// Skipped and failed reports have no candidates or selected source; Result alone tells
        /// why.
        /// </summary>
        public static InstallMigrationReport Skipped(string reason, string canonicalDataDirectory)
        {
            return new InstallMigrationReport
            {
                StartedAtUtc = DateTime.UtcNow,
                CompletedAtUtc = DateTime.UtcNow,
                CanonicalDataDirectory = canonicalDataDirectory,
                Result = reason
            };
        }

        /// <summary>
        /// Only the exception message is kept, not its type or stack trace.
        /// </summary>
        public static InstallMigrationReport Failed(string canonicalDataDirectory, Exception exception)
        {
            return new InstallMigrationReport
            {
                StartedAtUtc = DateTime.UtcNow,
                CompletedAtUtc = DateTime.UtcNow,
                CanonicalDataDirectory = canonicalDataDirectory,
                Result = "failed",
                Errors = new List<string> { exception.Message }
            };
        }
    }
}
