/*
 * Rewrites a MySQL option file so that the given key=value pairs sit inside its [mysqld] section,
 * then writes the whole file back. Keys already in that section are overwritten in place, and
 * missing keys are appended at the end of the section. It also turns available memory into a
 * buffer pool size string: a quarter of it, kept between 128 MB and 1 GB, in 64 MB steps.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace sistemaStock.Helpers;

internal static class MySqlIniFile
    {
        internal static void Upsert(string iniPath, IReadOnlyDictionary<string, string> pairs)
        {
            var lines = File.Exists(iniPath)
                ? File.ReadAllLines(iniPath).ToList()
                : new List<string>();
            // An absent or empty file starts with a [mysqld] header, so the search below finds the
            // section at index 0.
            if (lines.Count == 0)
            {
                lines.Add("[mysqld]");
            }

            var sectionStart = -1;
            for (var i = 0; i < lines.Count; i++)
            {
                if (Regex.IsMatch(lines[i], @"^\s*\[mysqld\]\s*$", RegexOptions.IgnoreCase))
                {
                    sectionStart = i;
                    break;
                }
            }

            // With no [mysqld] header anywhere, one is appended, so the section runs to the end of
            // the file.
            if (sectionStart < 0)
            {
                lines.Add("[mysqld]");
                sectionStart = lines.Count - 1;
            }

            // The section ends at the next line starting with "[" or at the end of the file, and
            // new keys are inserted just before that point.
            var insertAt = lines.Count;
            for (var i = sectionStart + 1; i < lines.Count; i++)
            {
                if (Regex.IsMatch(lines[i], @"^\s*\[", RegexOptions.IgnoreCase))
                {
                    insertAt = i;
                    break;
                }
            }

            // Keys compare case-insensitively, and if a key appears twice the later line wins, so
            // only that line is rewritten; lines like "#key=" do not match the pattern.
            var indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = sectionStart + 1; i < insertAt; i++)
            {
                var match = Regex.Match(lines[i], @"^\s*([A-Za-z0-9_\-]+)\s*=", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    indexes[match.Groups[1].Value] = i;
                }
            }

            foreach (var pair in pairs)
            {
                if (indexes.TryGetValue(pair.Key, out var existing))
                {
                    lines[existing] = $"{pair.Key}={pair.Value}";
                }
                else
                {
                    lines.Insert(insertAt, $"{pair.Key}={pair.Value}");
                    // Every indexed line lies before insertAt, so inserts never shift them, and
                    // advancing keeps new pairs in the order they were given.
                    insertAt++;
                }
            }

            File.WriteAllLines(iniPath, lines);
        }

        /// <summary>
        /// Buffer pool segun la memoria disponible en ESTA PC, sin pasarse de un cuarto.
        /// </summary>
        internal static string RecommendedBufferPoolSize()
        {
            return RecommendedBufferPoolSize(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
        }

        /// <summary>
        /// Parametrizado en <paramref name="availableBytes"/> para poder probarse sin depender del uso de memoria
        /// del proceso de prueba.
        /// </summary>
        internal static string RecommendedBufferPoolSize(long availableBytes)
        {
            // Zero or negative means the memory size is unknown.
            if (availableBytes <= 0)
            {
                return "256M";             // memoria desconocida: valor conservador
            }

            // Un cuarto de la memoria disponible, acotado a 128 MB-1 GB, redondeado a multiplos de 64 MB.
            var mb = Math.Clamp(availableBytes / (1024 * 1024) / 4, 128, 1024);
            // For example, 3000 MB gives 750, rounded down to 704, so "704M"; 8 GB gives 2048,
            // clamped to 1024, so "1G".
            mb = Math.Max(128, (mb / 64) * 64);
            return mb < 1024 ? $"{mb}M" : "1G";
        }
    }
