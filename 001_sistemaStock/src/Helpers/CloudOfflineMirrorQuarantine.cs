/*
 * Moves the files of an offline mirror database that can no longer be read aside under timestamped
 * names, so the evidence stays on disk instead of being deleted. IsUnreadableMirrorFailure decides
 * from an exception chain whether a failure means the mirror is unreadable. Quarantine then
 * renames the database files, their -wal and -shm companions, the key file and the key's backup.
 * The directory check runs before any rename, so a bad path moves nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Aparta un espejo offline que no puede leerse, sin borrar la prueba.
    /// </summary>
    internal static class CloudOfflineMirrorQuarantine
    {
        private const string UnreadableMirrorMessage = "no pasó la verificación de integridad";

        /// <summary>
        /// Walks the InnerException chain. A cryptographic or invalid-data error at any level
        /// counts as unreadable, and so does an InvalidOperationException whose message contains
        /// the integrity text, ignoring case. Otherwise the answer comes from
        /// SqliteCorruptionHelper.RequiresDatabaseStop on the outermost exception.
        /// </summary>
        public static bool IsUnreadableMirrorFailure(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is CryptographicException || current is InvalidDataException)
                {
                    return true;
                }

                if (current is InvalidOperationException
                    && (current.Message ?? string.Empty).Contains(UnreadableMirrorMessage, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return SqliteCorruptionHelper.RequiresDatabaseStop(exception);
        }

        public static IReadOnlyList<string> Quarantine(
            string mirrorDirectory,
            string securePath,
            string legacyPlainPath,
            string legacyEncryptedPath,
            string keyPath,
            DateTime now)
        {
            var parent = Path.GetFullPath(mirrorDirectory);
            foreach (var path in new[] { securePath, legacyPlainPath, legacyEncryptedPath, keyPath })
            {
                // Each path's parent directory must equal the mirror directory, ignoring case, so
                // a file in a subfolder is rejected too. The trailing separator is trimmed so that
                // a mirrorDirectory ending in a separator still matches.
                if (!string.Equals(
                        Path.GetDirectoryName(Path.GetFullPath(path)),
                        parent.TrimEnd(Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(
                        "Only files inside the mirror directory can be quarantined.",
                        nameof(mirrorDirectory));
                }
            }

            var suffix = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var moved = new List<string>();
            var candidates = new List<string>();
            foreach (var databasePath in new[] { securePath, legacyPlainPath, legacyEncryptedPath })
            {
                candidates.Add(databasePath);
                candidates.Add(databasePath + "-wal");
                candidates.Add(databasePath + "-shm");
            }
            candidates.Add(keyPath);
            // The key backup path comes from ProtectedSecretsFile.BackupPath applied to the key
            // path.
            candidates.Add(ProtectedSecretsFile.BackupPath(keyPath));

            foreach (var sourcePath in candidates)
            {
                if (!File.Exists(sourcePath))
                {
                    continue;
                }

                // Missing files are skipped. When the stamped name is taken, -2, -3 and so on are
                // appended until a free name is found, so a second quarantine within the same
                // second overwrites nothing.
                var quarantinePath = sourcePath + ".corrupt-" + suffix;
                var nextAttempt = 2;
                while (File.Exists(quarantinePath))
                {
                    quarantinePath = $"{sourcePath}.corrupt-{suffix}-{nextAttempt}";
                    nextAttempt++;
                }

                // A failing move throws with earlier files already renamed. The returned list
                // holds only the new paths, in candidate order.
                File.Move(sourcePath, quarantinePath);
                moved.Add(quarantinePath);
            }

            return moved;
        }
    }
}
