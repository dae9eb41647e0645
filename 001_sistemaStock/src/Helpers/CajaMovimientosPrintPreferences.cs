/*
 * Keeps print settings for each cash-movement module in one JSON file under the user's local
 * application data, keyed by module. Load and Save share one lock so their reads and writes don't
 * interleave within this process. Load repairs whatever it reads before returning it, and Save
 * stores a copy with the per-job fields reset. Any I/O or parse error is swallowed, so callers get
 * defaults or a skipped save instead of an exception.
 */
using Newtonsoft.Json;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Persistencia local de la última impresión usada en cada módulo de movimientos.
/// </summary>
internal static class CajaMovimientosPrintPreferences
{
    private static readonly object Sync = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalraFen",
        "PRIRATO",
        "caja-print-preferences.json");

    /// <summary>
    /// Returns the stored options for moduleKey after repairing them, or a new default instance
    /// when the file, the key or the entry is missing, or when reading or parsing fails.
    /// </summary>
    public static CajaMovimientosPrintOptions Load(string moduleKey)
    {
        lock (Sync)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var all = JsonConvert.DeserializeObject<Dictionary<string, CajaMovimientosPrintOptions>>(
                        File.ReadAllText(FilePath));
                    if (all != null && all.TryGetValue(moduleKey, out var saved) && saved != null)
                    {
                        // JSON can carry any integer for an enum, so undefined values fall back to
                        // A4, no grouping and preview.
                        if (!Enum.IsDefined(typeof(CajaMovimientosPrintFormat), saved.Format))
                            saved.Format = CajaMovimientosPrintFormat.A4;
                        if (!Enum.IsDefined(typeof(CajaMovimientosPrintGrouping), saved.Grouping))
                            saved.Grouping = CajaMovimientosPrintGrouping.None;
                        if (!Enum.IsDefined(typeof(CajaMovimientosPrintAction), saved.Action))
                            saved.Action = CajaMovimientosPrintAction.Preview;
                        saved.Columns ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // A stored 0 becomes 1 and a stored 25 becomes 10.
                        saved.Copies = Math.Clamp(saved.Copies, 1, 10);
                        // Title and note are fixed on every load, whatever the file holds.
                        saved.Title = "Movimientos de caja";
                        saved.Note = null;
                        return saved;
                    }
                }
            }
            catch
            {
                // Preferencias opcionales; si falla, se usan los valores por defecto.
            }

            return new CajaMovimientosPrintOptions();
        }
    }

    public static void Save(string moduleKey, CajaMovimientosPrintOptions options)
    {
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var all = new Dictionary<string, CajaMovimientosPrintOptions>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(FilePath))
                {
                    all = JsonConvert.DeserializeObject<Dictionary<string, CajaMovimientosPrintOptions>>(
                        File.ReadAllText(FilePath)) ?? all;
                }

                // Cloning leaves the caller's options untouched; action and copies are reset, so a
                // reload always starts at preview with one copy.
                var persisted = options.Clone();
                persisted.Title = "Movimientos de caja";
                persisted.Note = null;
                persisted.Action = CajaMovimientosPrintAction.Preview;
                persisted.Copies = 1;
                // Entries for other module keys read from the file are written back unchanged.
                all[moduleKey] = persisted;
                // Escritura atómica: si la caja se cierra (corte de luz, kill del
                // proceso) a mitad de escritura, nunca queda un archivo de
                // preferencias de impresión vacío/corrupto pisando el anterior.
                var tempFile = FilePath + ".tmp";
                File.WriteAllText(tempFile, JsonConvert.SerializeObject(all, Formatting.Indented));
                File.Move(tempFile, FilePath, overwrite: true);
            }
            catch
            {
                // No bloquear la impresión por un fallo de preferencias.
            }
        }
    }
}
