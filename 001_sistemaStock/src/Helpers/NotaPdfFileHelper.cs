/*
 * Splits a note's PDF path into directory, base name and extension, and rebuilds from those parts
 * the path for each ticket format, either beside the original or in a temp folder. The base name
 * has any "-58mm" or "-80mm" suffix removed, so all format variants of one note share it. The same
 * parts also decide where the note's JSON snapshot lives: beside the PDF, or, when a folder in the
 * path has one of the restricted names, in a per-user app-data folder. There the file name joins
 * the sanitized base name with a hash of directory and base name. Parse produces the parts that
 * every other public method takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace sistemaStock.Helpers
{
    public static class NotaPdfFileHelper
    {
        /// <summary>
        /// When any segment of the full directory path equals one of these names
        /// (case-insensitive), the snapshot goes to the isolated folder instead of beside the PDF.
        /// </summary>
        private static readonly string[] RestrictedSnapshotFolders =
        {
            "Tickets Fiscales",
            "Comprobantes no fiscales"
        };

        /// <summary>
        /// Both separators are listed so that paths mixing '\' and '/' still split into real
        /// segments.
        /// </summary>
        private static readonly char[] DirectorySeparators =
        {
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar
        };

        /// <summary>
        /// Example: "C:\notas\N-12-80mm.pdf" gives directory "C:\notas", base "N-12" and extension
        /// ".pdf". A name with neither suffix keeps its full name as the base.
        /// </summary>
        public static NotaPdfFileParts Parse(string rutaBase)
        {
            if (string.IsNullOrWhiteSpace(rutaBase))
            {
                throw new ArgumentException("La nota no posee una ruta de PDF asociada.", nameof(rutaBase));
            }

            // GetDirectoryName returns null for a root path, and the empty string keeps Directory
            // non-null.
            var directory = Path.GetDirectoryName(rutaBase) ?? string.Empty;
            var fileName = Path.GetFileNameWithoutExtension(rutaBase);
            var extension = Path.GetExtension(rutaBase);

            bool endsWith58 = fileName.EndsWith("-58mm", StringComparison.OrdinalIgnoreCase);
            bool endsWith80 = fileName.EndsWith("-80mm", StringComparison.OrdinalIgnoreCase);

            string baseName;
            if (endsWith58)
            {
                // Both suffixes are five characters long, so the same cut works in both branches.
                baseName = fileName.Substring(0, fileName.Length - 5); // quita -58mm
            }
            else if (endsWith80)
            {
                baseName = fileName.Substring(0, fileName.Length - 5); // quita -80mm
            }
            else
            {
                baseName = fileName;
            }

            return new NotaPdfFileParts(directory, baseName, extension);
        }


        /// <summary>
        /// A blank path or a name with no known suffix falls back to A4, the format that
        /// BuildFileName writes without a suffix.
        /// </summary>
        public static PdfHelper.TicketFormato InferFormatFromPath(string rutaPdf)
        {
            if (string.IsNullOrWhiteSpace(rutaPdf))
            {
                return PdfHelper.TicketFormato.A4;
            }

            string fileName = Path.GetFileNameWithoutExtension(rutaPdf);
            if (fileName.EndsWith("-58mm", StringComparison.OrdinalIgnoreCase))
            {
                return PdfHelper.TicketFormato.T58;
            }

            if (fileName.EndsWith("-80mm", StringComparison.OrdinalIgnoreCase))
            {
                return PdfHelper.TicketFormato.T80;
            }

            return PdfHelper.TicketFormato.A4;
        }

        /// <summary>
        /// The snapshot name leaves out the extension and the format suffix, so every format of one
        /// note shares a single snapshot.
        /// </summary>
        public static string GetSnapshotPath(NotaPdfFileParts parts)
        {
            if (RequiresIsolatedSnapshot(parts.Directory))
            {
                return BuildIsolatedSnapshotPath(parts);
            }

            return GetLegacySnapshotPath(parts);
        }

        public static string GetLegacySnapshotPath(NotaPdfFileParts parts)
        {
            return Path.Combine(parts.Directory, parts.BaseName + ".nota.json");
        }

        /// <summary>
        /// Lazy iterator: the disk is read only on enumeration, and it yields nothing if the root
        /// folder is missing. Besides the exact hashed name, it accepts any file starting with the
        /// sanitized base plus a dash, so a snapshot with the same base name from another directory
        /// also matches. With a blank base name, the prefix "snapshot-" matches every snapshot made
        /// for blank names.
        /// </summary>
        public static IEnumerable<string> EnumerateCompatibleIsolatedSnapshots(NotaPdfFileParts parts)
        {
            string root = ResolveIsolatedSnapshotRoot();
            if (!Directory.Exists(root))
            {
                yield break;
            }

            string sanitizedBase = SanitizeFileNameComponent(parts.BaseName);
            string prefix = string.IsNullOrWhiteSpace(sanitizedBase)
                ? "snapshot-"
                : sanitizedBase + "-";
            string expected = BuildIsolatedSnapshotFileName(parts);

            foreach (string candidate in Directory.EnumerateFiles(root, "*.nota.json", SearchOption.TopDirectoryOnly))
            {
                string fileName = Path.GetFileName(candidate);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }

                if (fileName.Equals(expected, StringComparison.OrdinalIgnoreCase) ||
                    fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    yield return candidate;
                }
            }
        }

        /// <summary>
        /// Example: parts ("C:\notas", "N-12", ".pdf") with T58 give "C:\notas\N-12-58mm.pdf".
        /// </summary>
        public static string GetPathForFormat(NotaPdfFileParts parts, PdfHelper.TicketFormato formato)
        {
            var fileName = BuildFileName(parts, formato);
            return Path.Combine(parts.Directory, fileName);
        }

        public static string GetTemporaryPath(NotaPdfFileParts parts, PdfHelper.TicketFormato formato)
        {
            // The folder is created here if missing, so the returned path can be written to right
            // away.
            var tempDirectory = Path.Combine(Path.GetTempPath(), "prirato-notas");
            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }

            var fileName = BuildFileName(parts, formato);
            return Path.Combine(tempDirectory, fileName);
        }

        private static string BuildFileName(NotaPdfFileParts parts, PdfHelper.TicketFormato formato)
        {
            // These suffixes are the ones Parse strips and InferFormatFromPath reads back. Any
            // format other than T58 or T80 gets no suffix.
            string sufijo = formato switch
            {
                PdfHelper.TicketFormato.T58 => "-58mm",
                PdfHelper.TicketFormato.T80 => "-80mm",
                _ => string.Empty
            };

            // A blank base name becomes "nota" and a blank extension ".pdf", so the name is never
            // just a suffix.
            var baseName = string.IsNullOrWhiteSpace(parts.BaseName) ? "nota" : parts.BaseName;
            var extension = string.IsNullOrWhiteSpace(parts.Extension) ? ".pdf" : parts.Extension;
            return baseName + sufijo + extension;
        }

        /// <summary>
        /// The path is made absolute first, so relative paths are judged by their real folders. Any
        /// exception from GetFullPath yields false, which selects the snapshot path beside the PDF.
        /// </summary>
        private static bool RequiresIsolatedSnapshot(string? directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return false;
            }

            try
            {
                string fullPath = Path.GetFullPath(directory);
                return fullPath
                    .Split(DirectorySeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Any(segment => RestrictedSnapshotFolders.Any(restricted => string.Equals(segment, restricted, StringComparison.OrdinalIgnoreCase)));
            }
            catch
            {
                return false;
            }
        }

        private static string BuildIsolatedSnapshotPath(NotaPdfFileParts parts)
        {
            string root = ResolveIsolatedSnapshotRoot();
            string fileName = BuildIsolatedSnapshotFileName(parts);
            return Path.Combine(root, fileName);
        }

        /// <summary>
        /// Falls back from LocalApplicationData to ApplicationData to the temp path. The folder
        /// itself is not created here.
        /// </summary>
        private static string ResolveIsolatedSnapshotRoot()
        {
            string baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(baseFolder))
            {
                baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }

            if (string.IsNullOrWhiteSpace(baseFolder))
            {
                baseFolder = Path.GetTempPath();
            }

            return Path.Combine(baseFolder, "prirato", "nota-snapshots");
        }

        /// <summary>
        /// The hash covers the normalized directory and the raw base name, so equal base names in
        /// two folders get different files, named like "&lt;base&gt;-&lt;16 hex&gt;.nota.json".
        /// </summary>
        private static string BuildIsolatedSnapshotFileName(NotaPdfFileParts parts)
        {
            string sanitizedBase = SanitizeFileNameComponent(parts.BaseName);
            string hashInput = NormalizeDirectory(parts.Directory) + "|" + parts.BaseName;
            string hash = ComputeStableHash(hashInput);

            return string.IsNullOrWhiteSpace(sanitizedBase)
                ? "snapshot-" + hash + ".nota.json"
                : sanitizedBase + "-" + hash + ".nota.json";
        }

        /// <summary>
        /// Each invalid character becomes '-', then leading and trailing dashes are trimmed: "A/B"
        /// becomes "A-B". A name made only of invalid characters ends up empty, which switches
        /// callers to the "snapshot-" prefix.
        /// </summary>
        private static string SanitizeFileNameComponent(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var invalid = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(value.Length);

            foreach (char c in value)
            {
                builder.Append(invalid.Contains(c) ? '-' : c);
            }

            return builder.ToString().Trim('-');
        }

        /// <summary>
        /// Trailing separators are dropped so that "C:\notas\" and "C:\notas" hash the same. If
        /// GetFullPath throws, the trimmed raw text is used instead.
        /// </summary>
        private static string NormalizeDirectory(string? directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return directory.Trim();
            }
        }

        /// <summary>
        /// Keeps the first 16 uppercase hex digits, the first 8 bytes of the SHA-256 of the UTF-8
        /// input. Unlike string.GetHashCode, the value is the same across runs, so a snapshot's
        /// name stays stable between sessions.
        /// </summary>
        private static string ComputeStableHash(string value)
        {
            using var sha = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            byte[] hash = sha.ComputeHash(bytes);
            return Convert.ToHexString(hash)[..16];
        }
    }

    /// <summary>
    /// The constructor turns a null directory and a blank base name into empty strings and a blank
    /// extension into ".pdf". A default(NotaPdfFileParts) skips the constructor and leaves all
    /// three properties null.
    /// </summary>
    public readonly struct NotaPdfFileParts
    {
        public NotaPdfFileParts(string directory, string baseName, string extension)
        {
            Directory = directory ?? string.Empty;
            BaseName = string.IsNullOrWhiteSpace(baseName) ? string.Empty : baseName;
            Extension = string.IsNullOrWhiteSpace(extension) ? ".pdf" : extension;
        }

        public string Directory { get; }

        public string BaseName { get; }

        public string Extension { get; }
    }
}
