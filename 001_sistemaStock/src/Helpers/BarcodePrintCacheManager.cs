/*
 * Keeps, for the current process only, which code/talle/color combinations are marked for barcode
 * printing, with their copy count and price-list id. Every read and write goes through the single
 * _sync lock, so callers on different threads see one consistent dictionary. Entries whose Code
 * has the form "PRODUCT:<positive integer>" also count as product selections: SelectedProductIds
 * and RemoveProduct parse that id out of Code. The static constructor runs once before first use
 * and deletes any barcode_cache.json files it finds under the application's local-data folders.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace sistemaStock.Helpers;

internal static class BarcodePrintCacheManager
{
    // Cache EN MEMORIA (durante la sesión). Antes se persistía en
    // <%LOCALAPPDATA%\CyV\PRIRATO\barcode_cache.json>; esos archivos viejos se
    // borran al iniciar. Ahora los marcados de "A imprimir" viven sólo en memoria
    // y se pierden al cerrar la app.
    private static readonly Dictionary<string, BarcodePrintCacheItem> _cache;
    /// <summary>
    /// Dictionary is not thread-safe, so no access to _cache may bypass this lock.
    /// </summary>
    private static readonly object _sync;
    /// <summary>
    /// Matched ordinally, so a Code such as "product:5" is not treated as a product.
    /// </summary>
    private const string ProductPrefix = "PRODUCT:";

    static BarcodePrintCacheManager()
    {
        _cache = new Dictionary<string, BarcodePrintCacheItem>();
        _sync = new object();
        // The cleanup runs inside the type initializer, so the first call to any member pays for
        // the file-system scan. Its catch-all keeps a failed scan from breaking type
        // initialization.
        CleanLegacyCacheFiles();
    }

    /// <summary>
    /// The same triple always builds the same key, so Update replaces an entry instead of adding a
    /// second one.
    /// </summary>
    private static string GetKey(string code, string talle, string color)
        => $"{code}|{talle}|{color}";

    public static BarcodePrintCacheItem? Get(string code, string talle, string color)
    {
        lock (_sync)
        {
            _cache.TryGetValue(GetKey(code, talle, color), out var item);
            return item;
        }
    }

    public static void Update(string code, string talle, string color, bool selected, int copies, int listaPrecioId)
    {
        lock (_sync)
        {
            // Update replaces the whole record. A listaPrecioId of zero or below is stored as 1;
            // for example, Update(..., 0) keeps ListaPrecioId = 1.
            _cache[GetKey(code, talle, color)] = new BarcodePrintCacheItem(code, talle, color, selected, copies, listaPrecioId <= 0 ? 1 : listaPrecioId);
        }
    }

    public static void Remove(string code, string talle, string color)
    {
        lock (_sync)
        {
            _cache.Remove(GetKey(code, talle, color));
        }
    }

    /// <summary>
    /// A new list is returned, so callers can enumerate it after the lock is released. A product
    /// marked under several talle/color pairs yields its id once per entry.
    /// </summary>
    public static IReadOnlyList<int> SelectedProductIds()
    {
        lock (_sync)
        {
            var ids = new List<int>();
            foreach (var item in _cache.Values)
            {
                if (item.IsSelected && TryParseProductId(item.Code, out var id))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }
    }

    public static void RemoveProduct(int productId)
    {
        lock (_sync)
        {
            // Keys are copied with ToList before removal, because removing from a Dictionary while
            // enumerating it throws.
            foreach (var key in _cache
                .Where(e => TryParseProductId(e.Value.Code, out var id) && id == productId)
                .Select(e => e.Key)
                .ToList())
            {
                _cache.Remove(key);
            }
        }
    }

    private static bool TryParseProductId(string code, out int id)
    {
        id = 0;
        // NumberStyles.None rejects signs and spaces. "PRODUCT:42" gives 42, while "PRODUCT: 42",
        // "PRODUCT:-3" and "PRODUCT:0" all return false.
        return code.StartsWith(ProductPrefix, StringComparison.Ordinal)
               && int.TryParse(code.AsSpan(ProductPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out id)
               && id > 0;
    }

    private static void CleanLegacyCacheFiles()
    {
        try
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return;
            }

            // The set is case-insensitive, which stops paths differing only by case from being
            // scanned twice. Only the application's own folders are scanned, recursively; root is skipped.
            var searchRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                root,
                Path.Combine(root, "JalraFen"),
                Path.Combine(root, "JalraFen", "PRIRATO"),
                Path.Combine(root, "PRIRATO")
            };

            var cacheFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var searchRoot in searchRoots)
            {
                if (string.Equals(searchRoot, root, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(searchRoot))
                {
                    continue;
                }

                try
                {
                    // An access or I/O error skips only that folder. Nested roots are scanned
                    // recursively, so one file can be found twice; the case-insensitive set makes
                    // sure it is deleted once.
                    foreach (var file in Directory.EnumerateFiles(searchRoot, "barcode_cache.json", SearchOption.AllDirectories))
                    {
                        if (!string.IsNullOrWhiteSpace(file))
                        {
                            cacheFiles.Add(file);
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
            }

            foreach (var cacheFile in cacheFiles)
            {
                try
                {
                    // Each file is deleted on its own, so one locked or protected file does not
                    // stop the others.
                    if (File.Exists(cacheFile))
                    {
                        File.Delete(cacheFile);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
            }
        }
        catch
        {
        }
    }
}
