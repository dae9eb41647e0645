using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Códigos de barras personalizados (sin producto en la base) guardados en un JSON local.
    /// </summary>
    public static class CustomBarcodeManager
    {
        /// <summary>
        /// One lock covers every read and Remove's read-modify-write, so two removals in this
        /// process cannot overwrite each other's file. Other processes are not covered.
        /// </summary>
        private static readonly object _gate = new();

        /// <summary>
        /// The internal setter lets code in this assembly point to another file; Load and Save read
        /// the path on every call.
        /// </summary>
        internal static string FilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalraFen", "PRIRATO", "codigos-personalizados.json");

        public static IReadOnlyList<CustomBarcode> GetAll()
        {
            lock (_gate)
            {
                return Load();
            }
        }

        /// <summary>Busca por código exacto, sin espacios alrededor. null si no está.</summary>
        public static CustomBarcode? Find(string? code)
        {
            var key = code?.Trim();
            if (string.IsNullOrEmpty(key))
                return null;
            lock (_gate)
            {
                // Stored codes are trimmed before comparing, so " 123 " on disk matches "123". The
                // comparison is ordinal, so case matters.
                return Load().FirstOrDefault(c => string.Equals(c.Code?.Trim(), key, StringComparison.Ordinal));
            }
        }

        /// <summary>Quita el código (se compara solo el código).</summary>
        public static bool Remove(CustomBarcode barcode)
        {
            if (barcode == null)
                return false;
            lock (_gate)
            {
                var all = Load().ToList();
                // Every entry with the same trimmed code goes, duplicates included; the file is
                // rewritten only when at least one matched.
                int removed = all.RemoveAll(c => string.Equals(c.Code?.Trim(), barcode.Code?.Trim(), StringComparison.Ordinal));
                if (removed == 0)
                    return false;
                Save(all);
                return true;
            }
        }

        private static List<CustomBarcode> Load()
        {
            try
            {
                // A missing file, an unreadable one, or JSON "null" all give an empty list. Read
                // errors are logged, never thrown.
                if (!File.Exists(FilePath))
                    return new List<CustomBarcode>();
                var json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<List<CustomBarcode>>(json) ?? new List<CustomBarcode>();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                AppLog.Advertencia("Etiquetas", "CodigosPersonalizados", "No se pudieron leer los códigos personalizados.", ex.GetType().Name);
                return new List<CustomBarcode>();
            }
        }

        private static void Save(List<CustomBarcode> all)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing a side file and moving it over the target means a failed write leaves the
            // previous file whole. Exceptions from Save reach the caller.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all));
            File.Move(tmp, FilePath, overwrite: true);
        }
    }
}
