/*
 * Keeps the last printed price of each label item in a JSON file under local application data, so
 * the app can tell which labels need reprinting. The file is split into scopes, and the scope
 * string comes from LabelPrintHistoryScope: a cloud alias plus branch, or the local server, port
 * and database. Find serves reads from a document cached in memory. RecordPrinted takes a named
 * cross-process mutex, reloads the file from disk, updates the entries and writes them back
 * through a temporary file. LabelPrintHistoryScope caches the computed scope for three seconds.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using static sistemaStock.Ventanas.CustomBarcodeControl;

namespace sistemaStock.Services
{
    /// <summary>
    /// Guarda el ultimo precio impreso por producto y lista para ayudar a reimprimir.
    /// Tiene un ambito por conexion/sucursal para que una base no muestre precios de otra.
    /// </summary>
    internal sealed class LabelPrintHistoryStore
    {
        private readonly string _path;
        /// <summary>
        /// Called on every lookup, so a change of connection or branch at runtime moves reads and
        /// writes to another scope's dictionary without rebuilding the store.
        /// </summary>
        private readonly Func<string> _scopeProvider;

        public LabelPrintHistoryStore(string path, Func<string> scopeProvider)
        {
            _path = path;
            _scopeProvider = scopeProvider;
        }

        public static LabelPrintHistoryStore Default { get; } =
            new LabelPrintHistoryStore(DefaultPath(), LabelPrintHistoryScope.Current);

        public static string DefaultPath()
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraFen", "PRIRATO", "etiquetas-ultimo-precio.json");

        private sealed class Entry
        {
            public decimal Price { get; set; }
            public DateTime PrintedAtUtc { get; set; }
        }

        private sealed class Document
        {
            public int Version { get; set; } = 1;
            /// <summary>
            /// The outer key is the scope string, such as "nube|centro|2". The inner key comes from
            /// EntryKey, such as "3:A1".
            /// </summary>
            public Dictionary<string, Dictionary<string, Entry>> Scopes { get; set; } = new();
        }

        /// <summary>
        /// A null value makes the next Load read the file again. Find only reads the file the first
        /// time, and RecordPrinted clears this before every write. It is only touched while _gate
        /// is held.
        /// </summary>
        private Document? _document;
        private readonly object _gate = new();

        // true = conviene reimprimir porque nunca se registro o el precio cambio.
        public bool NeedsReprint(BarcodeItemVM item)
        {
            var last = Find(item);
            // A failed read also returns null from Find, so errors count as needing a reprint.
            // Prices are compared at two decimals: 10.004 and 10.00 both round to 10.00, so no
            // reprint is needed.
            return last == null || !SameCents(last.Value.price, item.Price);
        }

        public (decimal price, DateTime printedAtUtc)? Find(BarcodeItemVM item)
        {
            lock (_gate)
            {
                try
                {
                    // With create false, a lookup never adds an empty scope to the cached
                    // document.
                    var entries = ScopeEntries(create: false);
                    if (entries != null && entries.TryGetValue(EntryKey(item), out var entry))
                        return (entry.Price, entry.PrintedAtUtc);
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia("Etiquetas", "HistorialPrecios",
                        "No se pudo leer el precio de la última etiqueta: " + ex.GetType().Name);
                }
                return null;
            }
        }

        public void RecordPrinted(IEnumerable<BarcodeItemVM> items)
        {
            lock (_gate)
            {
                Mutex? mutex = null;
                try
                {
                    // Only selected rows with at least one copy are recorded. When none qualify,
                    // the method returns before taking the mutex, and the finally block receives
                    // null.
                    var rows = items.Where(i => i.IsSelected && i.Copies > 0).ToList();
                    if (rows.Count == 0)
                        return;

                    // El archivo puede ser escrito por varios procesos: se relee bajo un
                    // bloqueo entre procesos para no pisar escrituras de otro.
                    mutex = AcquireProcessLock();
                    // Discarding the cache makes Load reread the file, so entries written by other
                    // processes since the last read are kept and not overwritten.
                    // AcquireProcessLock returns null after a timeout or error, and the write
                    // still goes ahead.
                    _document = null;
                    var entries = ScopeEntries(create: true)!;
                    var now = DateTime.UtcNow;
                    foreach (var item in rows)
                        entries[EntryKey(item)] = new Entry { Price = item.Price, PrintedAtUtc = now };
                    Save();
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia("Etiquetas", "HistorialPrecios",
                        "No se pudo anotar el precio de las etiquetas impresas: " + ex.GetType().Name);
                }
                finally
                {
                    ReleaseProcessLock(mutex);
                }
            }
        }

        // Nombre derivado de la ruta: dos instalaciones con distinto AppData no comparten
        // mutex.
        private Mutex? AcquireProcessLock()
        {
            try
            {
                // The full path is lowercased, so different casings of the same path map to the
                // same mutex. Only the first 16 hex characters (8 bytes) of the SHA-256 hash go
                // into the name.
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(_path).ToLowerInvariant()));
                var hex = Convert.ToHexString(hash)[..16];
                // The "Local\" prefix puts the mutex in the current session's namespace. It is
                // created without initial ownership, so WaitOne below is what acquires it.
                var mutex = new Mutex(false, "Local\\PRIRATO-etiquetas-" + hex);
                try
                {
                    if (mutex.WaitOne(TimeSpan.FromSeconds(2)))
                        return mutex;
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means the previous owner exited without releasing it. The
                    // wait still grants ownership, so the mutex is returned as held.
                    return mutex;
                }
                // Reached when the two-second wait times out. The handle is disposed and the
                // caller receives null.
                mutex.Dispose();
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Etiquetas", "HistorialPrecios",
                    "No se pudo tomar el bloqueo del archivo de etiquetas: " + ex.GetType().Name);
            }
            return null;
        }

        private static void ReleaseProcessLock(Mutex? mutex)
        {
            if (mutex == null) return;
            // ReleaseMutex throws ApplicationException when this thread does not own the mutex.
            // That is ignored, and the handle is disposed either way.
            try { mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
            finally { mutex.Dispose(); }
        }

        private static string EntryKey(BarcodeItemVM item)
            => item.SelectedListaPrecioId.ToString(CultureInfo.InvariantCulture) + ":" + item.HistoryKey;

        private static bool SameCents(decimal a, decimal b)
            => decimal.Round(a, 2, MidpointRounding.AwayFromZero) ==
               decimal.Round(b, 2, MidpointRounding.AwayFromZero);

        private Dictionary<string, Entry>? ScopeEntries(bool create)
        {
            var scope = _scopeProvider();
            var doc = Load();
            if (doc.Scopes.TryGetValue(scope, out var entries))
                return entries;
            if (!create)
                return null;
            entries = new Dictionary<string, Entry>();
            doc.Scopes[scope] = entries;
            return entries;
        }

        private Document Load()
        {
            if (_document != null)
                return _document;

            try
            {
                if (File.Exists(_path))
                {
                    var doc = JsonSerializer.Deserialize<Document>(File.ReadAllText(_path));
                    if (doc != null)
                    {
                        // A file without a Scopes property can deserialize with a null dictionary.
                        // Replacing it keeps ScopeEntries from failing.
                        doc.Scopes ??= new Dictionary<string, Dictionary<string, Entry>>();
                        // Este archivo es informativo: los precios vigentes viven en la lista y el
                        // articulo. Si esta dañado se reinicia para no imprimir con datos viejos.
                        _document = doc;
                        return _document;
                    }
                }
            }
            catch (JsonException ex)
            {
                AppLog.Advertencia("Etiquetas", "HistorialPrecios",
                    "El archivo con los precios de las últimas etiquetas está dañado y se reinició: " + ex.GetType().Name);
                // Only malformed JSON is quarantined. Read errors such as IOException are not
                // caught here and reach the callers' catch blocks. A file holding the JSON literal
                // null falls through to a new empty document.
                Quarantine();
            }

            _document = new Document();
            return _document;
        }

        private void Quarantine()
        {
            // Overwrites any earlier .corrupt copy. If the move fails, it is ignored and the bad
            // file stays in place.
            try { File.Move(_path, _path + ".corrupt", overwrite: true); } catch { }
        }

        private void Save()
        {
            string? tempPath = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The GUID name keeps concurrent writers off the same temporary file.
                // FileMode.CreateNew fails instead of reusing an existing one.
                tempPath = $"{_path}.{Guid.NewGuid():N}.tmp";
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, _document);
                    // Flushing to disk before the move ensures the file that replaces the target
                    // has its full content.
                    stream.Flush(flushToDisk: true);
                }
                File.Move(tempPath, _path, overwrite: true);
                // Clearing tempPath tells the finally block that the move succeeded and there is
                // nothing to delete.
                tempPath = null;
            }
            catch (Exception ex)
            {
                // No debe impedir imprimir: el ultimo precio es informativo.
                AppLog.Advertencia("Etiquetas", "HistorialPrecios",
                    "No se pudo guardar el archivo de las últimas etiquetas: " + ex.GetType().Name);
            }
            finally
            {
                // Si Move fallo el temporal no se borra solo: con el id por guid quedaria
                // huérfano en el AppData.
                if (tempPath != null)
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// Identifica la base a la que se conecta el equipo para separar el historial de
    /// precios por conexión y por sucursal.
    /// </summary>
    internal static class LabelPrintHistoryScope
    {
        private static readonly object Gate = new();
        private static string? _cached;
        /// <summary>
        /// The value is in Environment.TickCount64 milliseconds. _cached and this field are only
        /// read or written under Gate.
        /// </summary>
        private static long _cachedAtTick;

        public static string Cloud(string? alias, int branchId)
            => "nube|" + (alias ?? string.Empty).Trim().ToLowerInvariant()
               + "|" + Math.Max(0, branchId).ToString(CultureInfo.InvariantCulture);

        public static string Local(string? connectionString)
        {
            var server = string.Empty;
            try
            {
                var builder = new DbConnectionStringBuilder
                {
                    ConnectionString = connectionString ?? string.Empty
                };
                // Returns the first non-empty trimmed value among the given keys, in order, or an
                // empty string when none is set.
                string Pick(params string[] keys)
                    => keys.Select(k => builder.TryGetValue(k, out var v) && v != null
                            ? v.ToString()?.Trim() : null)
                        .FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? string.Empty;

                var host = Pick("Server", "Host", "Data Source", "DataSource");
                var port = Pick("Port");
                var db = Pick("Database", "Initial Catalog");
                // La base forma parte de la identidad: cambiarla es otro dominio de precios.
                server = port.Length > 0 || db.Length > 0 ? $"{host}:{port}/{db}" : host;
            }
            catch
            {
            }

            // Sin identidad todas las conexiones compartirían ámbito de precios.
            if (server.Trim(':', '/').Length == 0)
                server = "desconocida";
            // Lowercasing makes connections that differ only in letter case share one scope.
            return "local|" + server.ToLowerInvariant();
        }

        public static string Current()
        {
            lock (Gate)
            {
                var now = Environment.TickCount64;
                // The scope is recomputed once 3000 ms have passed, so a change of connection or
                // branch shows up within about three seconds. The unchecked subtraction cannot
                // throw on overflow.
                if (_cached != null && unchecked(now - _cachedAtTick) < 3000)
                    return _cached;
                _cached = Compute();
                _cachedAtTick = now;
                return _cached;
            }
        }

        private static string Compute()
        {
            if (DbConfigHelper.IsCloudMode)
                return Cloud(Settings.Default.CloudAlias, SucursalContextHelper.GetCurrentSucursalId());

            string? connection = null;
            try
            {
                // Any failure to resolve the connection string leaves it null, and Local then
                // returns "local|desconocida".
                connection = App.ServiceProvider?.GetService<IDatabaseHelper>()?.GetConnectionString();
            }
            catch
            {
            }
            return Local(connection);
        }
    }
}
