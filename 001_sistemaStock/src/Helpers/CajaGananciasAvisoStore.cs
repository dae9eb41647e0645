/*
 * Stores the list of seen versions as indented JSON in a fixed file under the local application
 * data folder. Loading returns an empty list when the file is missing, unreadable or malformed.
 * Saving swallows every error, so callers never get an exception from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace sistemaStock.Helpers;

internal sealed class CajaGananciasAvisoStore
{
    private readonly string _path;
    /// <summary>
    /// It is static, so every instance reads and writes through one lock within the process,
    /// whatever its path.
    /// </summary>
    private static readonly object Sync = new object();

    public static CajaGananciasAvisoStore Default { get; } = new(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalraFen",
            "PRIRATO",
            "caja-ganancias-aviso.json"));

    public CajaGananciasAvisoStore(string path) =>
        _path = path ?? throw new ArgumentNullException(nameof(path));

    public IReadOnlyList<string> Cargar()
    {
        lock (Sync)
        {
            try
            {
                if (!File.Exists(_path))
                    return Array.Empty<string>();
                return JsonConvert.DeserializeObject<List<string>>(
                           File.ReadAllText(_path)) ?? new List<string>();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
    }

    public void Guardar(IEnumerable<string> versiones)
    {
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The text goes to a sibling temp file first, and the move replaces the target
                // only after the full text is written.
                var tmp = _path + ".tmp";
                File.WriteAllText(
                    tmp,
                    JsonConvert.SerializeObject(
                        versiones.ToList(),
                        Formatting.Indented));
                File.Move(tmp, _path, overwrite: true);
            }
            catch
            {
            }
        }
    }
}
