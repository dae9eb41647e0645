/*
 * Runs a startup preflight over the local data directory. BeginPreflight creates the directory and
 * returns a scope whose constructor tries to open a lock file exclusively. Only if that works does
 * it delete preimport backups, trim legacy quarantine copies to the newest three per pattern, and
 * mark two encrypted files hidden. A JSON report listing which known data files exist is written
 * when the scope opens and again when it is disposed, so callers should wrap startup work in a
 * using block. The lock is held until Dispose, and every file operation swallows its own failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace sistemaStock.Helpers;

internal static class LocalDataMigrationCoordinator
{
    /// <summary>
    /// The file is held open with FileShare.None for the whole scope, so any other attempt to open
    /// it in that time gets no lock.
    /// </summary>
    private const string LockFileName = "local-data-migration.lock";
    /// <summary>
    /// Rewritten at the start and end of each scope, so the file holds only the most recent action.
    /// </summary>
    private const string ReportFileName = "local-data-migration-report.json";

    /// <summary>
    /// The directory must exist first because both the lock file and the report are created inside
    /// it.
    /// </summary>
    public static IDisposable BeginPreflight(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);

        return new PreflightScope(dataDirectory);
    }

    private sealed class PreflightScope : IDisposable
    {
        private readonly string _dataDirectory;
        private readonly FileStream? _lockStream;
        /// <summary>
        /// Set once at construction, so both reports of one scope share startedUtc while
        /// finishedUtc differs.
        /// </summary>
        private readonly DateTime _startedUtc = DateTime.UtcNow;
        /// <summary>
        /// Makes Dispose run once: a second call writes no extra finish report and does not dispose
        /// the stream again.
        /// </summary>
        private bool _disposed;

        public PreflightScope(string dataDirectory)
        {
            _dataDirectory = dataDirectory;
            _lockStream = TryAcquireLock(dataDirectory);

            // Without the lock no file is deleted or hidden; the scope still writes its reports.
            if (_lockStream != null)
            {
                CleanupPreimportBackups(dataDirectory);
                CleanupLegacyQuarantine(dataDirectory);
                HideLegacyEncryptedArtifacts(dataDirectory);
            }

            WriteReport("preflight_started");
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The finish report is written before the lock stream is released, so it is written
            // while this scope still holds the lock.
            WriteReport("preflight_finished");
            _lockStream?.Dispose();
        }

        private static FileStream? TryAcquireLock(string dataDirectory)
        {
            var lockPath = Path.Combine(dataDirectory, LockFileName);

            try
            {
                // OpenOrCreate keeps an existing lock file. While another handle has it open,
                // FileShare.None makes this fail with IOException, which, like a permission error,
                // returns null instead of throwing.
                return new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private void WriteReport(string action, Exception? exception = null)
        {
            try
            {
                var report = new
                {
                    startedUtc = _startedUtc,
                    finishedUtc = DateTime.UtcNow,
                    action,
                    appVersion = typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown",
                    dataDirectory = _dataDirectory,
                    artifacts = DetectArtifacts(_dataDirectory),
                    exceptionType = exception?.GetType().FullName,
                    exceptionMessageSanitized = exception?.Message
                };

                var reportPath = Path.Combine(_dataDirectory, ReportFileName);
                var temporaryPath = reportPath + ".tmp";
                // The JSON goes to a .tmp file first, and the report path is replaced only after
                // the whole text has been written.
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(report, new JsonSerializerOptions
                {
                    WriteIndented = true
                }));
                File.Move(temporaryPath, reportPath, overwrite: true);
            }
            catch (Exception)
            {
                // Diagnostics must never alter startup behavior in preflight.
            }
        }

        /// <summary>
        /// Fixed names are checked first, then the wildcard groups. If listing the directory
        /// throws, the entries already gathered are still returned.
        /// </summary>
        private static IReadOnlyList<object> DetectArtifacts(string dataDirectory)
        {
            var artifacts = new List<object>();
            AddArtifact(artifacts, dataDirectory, "database.db");
            AddArtifact(artifacts, dataDirectory, "database.db-wal");
            AddArtifact(artifacts, dataDirectory, "database.db-shm");
            AddArtifact(artifacts, dataDirectory, "database.db.enc");
            AddArtifact(artifacts, dataDirectory, "database.sicodb");
            AddArtifact(artifacts, dataDirectory, "dbkey.dat");
            AddArtifact(artifacts, dataDirectory, "mirror.db");
            AddArtifact(artifacts, dataDirectory, "mirror.db.enc");
            AddArtifact(artifacts, dataDirectory, "mirror.sicodb");
            AddArtifact(artifacts, dataDirectory, "PreciosClaros.db");
            AddArtifact(artifacts, dataDirectory, "PreciosClaros.sicodb");

            try
            {
                foreach (var path in Directory.GetFiles(dataDirectory, "mirror.*.staging.db"))
                {
                    AddArtifact(artifacts, path);
                }

                foreach (var path in Directory.GetFiles(dataDirectory, "mirror.*.staging.sicodb"))
                {
                    AddArtifact(artifacts, path);
                }

                foreach (var path in Directory.GetFiles(dataDirectory, "preimport_*.db"))
                {
                    AddArtifact(artifacts, path);
                }

                foreach (var path in Directory.GetFiles(dataDirectory, "preimport_*.sicodb"))
                {
                    AddArtifact(artifacts, path);
                }
            }
            catch
            {
                // Report artifact discovery is best-effort telemetry only.
            }

            return artifacts;
        }

        /// <summary>
        /// Each backup is removed together with its -wal and -shm files. An exception while listing
        /// stops the remaining deletions but never reaches the caller.
        /// </summary>
        private static void CleanupPreimportBackups(string dataDirectory)
        {
            try
            {
                foreach (var file in Directory.GetFiles(dataDirectory, "preimport_*.db"))
                {
                    DeletePreimportFileSet(file);
                }

                foreach (var file in Directory.GetFiles(dataDirectory, "preimport_*.sicodb"))
                {
                    DeletePreimportFileSet(file);
                }
            }
            catch (Exception)
            {
                // Best effort.
            }
        }

        private static void DeletePreimportFileSet(string file)
        {
            TryDelete(file);
            TryDelete(file + "-wal");
            TryDelete(file + "-shm");
        }

        private static void CleanupLegacyQuarantine(string dataDirectory)
        {
            CleanupLegacyQuarantine(dataDirectory, "database.legacy-*.db.enc", keepNewest: 3);
            CleanupLegacyQuarantine(dataDirectory, "mirror.legacy-*.db.enc", keepNewest: 3);
        }

        /// <summary>
        /// Matches are sorted newest first by last write time, and all after the first keepNewest
        /// are deleted. For example, 5 matches with keepNewest 3 remove the two oldest, while 3 or
        /// fewer remove nothing.
        /// </summary>
        private static void CleanupLegacyQuarantine(string dataDirectory, string searchPattern, int keepNewest)
        {
            try
            {
                var legacyFiles = Directory
                    .GetFiles(dataDirectory, searchPattern)
                    .Select(path => new FileInfo(path))
                    .OrderByDescending(file => file.LastWriteTimeUtc);

                foreach (var file in legacyFiles.Skip(keepNewest))
                {
                    TryDelete(file.FullName);
                }
            }
            catch (Exception)
            {
                // Legacy quarantine cleanup is opportunistic and never required for startup.
            }
        }

        private static void HideLegacyEncryptedArtifacts(string dataDirectory)
        {
            TryHide(Path.Combine(dataDirectory, "database.db.enc"));
            TryHide(Path.Combine(dataDirectory, "mirror.db.enc"));
        }

        /// <summary>
        /// Adds Hidden to the existing attributes and leaves the file in place; a missing file is
        /// skipped.
        /// </summary>
        private static void TryHide(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
            }
            catch
            {
                // Best effort.
            }
        }

        /// <summary>
        /// A missing file is skipped and a failed delete is ignored, so one locked file does not
        /// stop the loop that called this.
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
            catch (Exception)
            {
                // Best effort.
            }
        }

        private static void AddArtifact(List<object> artifacts, string directory, string fileName)
        {
            AddArtifact(artifacts, Path.Combine(directory, fileName));
        }

        /// <summary>
        /// Only existing files are added, each recorded as name, size in bytes and last write time.
        /// </summary>
        private static void AddArtifact(List<object> artifacts, string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            var file = new FileInfo(path);
            artifacts.Add(new
            {
                name = file.Name,
                bytes = file.Length,
                lastWriteUtc = file.LastWriteTimeUtc
            });
        }
    }
}
