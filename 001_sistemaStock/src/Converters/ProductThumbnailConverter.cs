/*
 * Turns a product's image URL and local path (binding values 0 and 1) into a frozen BitmapSource
 * for WPF. Convert answers from the static cache, decodes local files at once, and for http(s)
 * URLs starts a background download with ResolveAsync and returns the placeholder meanwhile; the
 * downloaded image shows only when the binding is evaluated again. Cache keys are
 * "url|path|height", so the 96-pixel thumbnail and the 220-pixel card of one image are separate
 * entries. Failed loads give the placeholder, which Guardar never caches, so later calls retry;
 * InvalidateEntry and ClearCache drop entries so that changed images reload.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace sistemaStock.Converters
{
    /// <summary>
    /// Miniaturas de producto a partir de su URL (nube) o de su ruta local. Las resueltas quedan en
    /// un caché compartido por todas las pantallas; las imágenes son Freeze, así que se pueden
    /// resolver fuera del hilo de la UI.
    /// </summary>
    public sealed class ProductThumbnailConverter : IMultiValueConverter
    {
        /// <summary>
        /// Decode heights in pixels; each one is part of the cache key.
        /// </summary>
        private const int AltoMiniatura = 96;
        private const int AltoTarjeta = 220;

        /// <summary>
        /// Ordinal keys treat paths that differ only in case as different entries, while
        /// InvalidateEntry matches them case-insensitively.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapSource> _cache = new(StringComparer.Ordinal);
        /// <summary>
        /// A single shared client; a download longer than 20 seconds throws and is treated as
        /// having no image.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Lazy builds the placeholder once, on first use, even under concurrent calls.
        /// </summary>
        private static readonly Lazy<BitmapSource> _placeholder = new(CrearPlaceholder);

        /// <summary>
        /// Imagen compartida de "sin imagen". Se compara por referencia.
        /// </summary>
        public static BitmapSource PlaceholderImage => _placeholder.Value;

        /// <summary>
        /// A missing or non-string value becomes null rather than throwing.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var url = values != null && values.Length > 0 ? values[0] as string : null;
            var path = values != null && values.Length > 1 ? values[1] as string : null;
            // Any size already cached wins, so a binding may get the 220-pixel card image.
            if (TryGetResolvedForBinding(url, path, out var cached))
                return cached!;

            // Una ruta local se decodifica en el momento; una URL se descarga aparte y queda en el
            // caché para la próxima vez que se pida.
            if (!string.IsNullOrWhiteSpace(path) && ResolverArchivo(path) != null)
                return ResolveSync(null, path);

            // Fire-and-forget: the task's result only lands in the cache.
            if (EsUrlRemota(url))
                _ = ResolveAsync(url, path);

            // Reached with no usable source, or while a download is still pending.
            return PlaceholderImage;
        }

        /// <summary>
        /// Every target gets DoNothing, so edits never write back to the source.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => targetTypes.Select(_ => Binding.DoNothing).ToArray();

        /// <summary>
        /// Checks only the 96-pixel thumbnail entry.
        /// </summary>
        public static bool IsCached(string? url, string? path)
            => _cache.ContainsKey(Clave(url, path, AltoMiniatura));

        public static bool TryGetResolvedForBinding(string? url, string? path, out BitmapSource? source)
        {
            if (_cache.TryGetValue(Clave(url, path, AltoTarjeta), out var tarjeta))
            {
                source = tarjeta;
                return true;
            }

            if (_cache.TryGetValue(Clave(url, path, AltoMiniatura), out var miniatura))
            {
                source = miniatura;
                return true;
            }

            source = null;
            return false;
        }

        public static Task<BitmapSource> ResolveAsync(string? url, string? path)
            => ResolverAsync(url, path, AltoMiniatura);

        public static Task<BitmapSource> ResolveCardAsync(string? url, string? path)
            => ResolverAsync(url, path, AltoTarjeta);

        /// <summary>
        /// Versión sincrónica para vistas previas: una URL se descarga esperando el resultado.
        /// </summary>
        public static BitmapSource ResolveSync(string? url, string? path)
        {
            // The cache is checked before any disk or network access.
            var clave = Clave(url, path, AltoMiniatura);
            if (_cache.TryGetValue(clave, out var cached))
                return cached;

            // The local file is tried first; the URL is used only when no file bytes were read.
            var bytes = LeerArchivo(path);
            if (bytes == null && EsUrlRemota(url))
            {
                try
                {
                    // Blocks the calling thread until the download finishes or the timeout throws.
                    bytes = Task.Run(() => _http.GetByteArrayAsync(url!.Trim())).GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    // Any failure leaves bytes null, which DecodeThumbnail turns into the
                    // placeholder.
                    bytes = null;
                }
            }

            // Example: no file and an unreachable URL give null bytes, so the placeholder is
            // returned and nothing is cached.
            return Guardar(clave, DecodeThumbnail(bytes, AltoMiniatura));
        }

        /// <summary>
        /// Decodifica los bytes a la altura pedida. Sin bytes, o si no son una imagen, devuelve el
        /// placeholder.
        /// </summary>
        public static BitmapSource DecodeThumbnail(byte[]? bytes, int decodePixelHeight)
        {
            if (bytes == null || bytes.Length == 0)
                return PlaceholderImage;

            try
            {
                using var ms = new MemoryStream(bytes);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream
                // afterwards is fine.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // With 0 or less the image decodes at full size; setting only the height keeps the
                // aspect ratio.
                if (decodePixelHeight > 0)
                    bmp.DecodePixelHeight = decodePixelHeight;
                bmp.StreamSource = ms;
                bmp.EndInit();
                // Freezing lets ResolverAsync, which continues on a pool thread after
                // ConfigureAwait(false), hand this bitmap to the UI.
                bmp.Freeze();
                return bmp;
            }
            catch (Exception)
            {
                // Corrupt or unsupported data also gives the placeholder, so it is never cached.
                return PlaceholderImage;
            }
        }

        /// <summary>
        /// Quita del caché toda entrada cuya URL o ruta sea la dada (miniatura y tarjeta).
        /// </summary>
        public static void InvalidateEntry(string? urlOrPath)
        {
            if (string.IsNullOrWhiteSpace(urlOrPath))
                return;

            var valor = urlOrPath.Trim();
            // Keys is a snapshot, so removing entries inside the loop does not disturb the
            // iteration.
            foreach (var clave in _cache.Keys)
            {
                var partes = clave.Split('|');
                if (partes.Length >= 2 &&
                    (string.Equals(partes[0], valor, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(partes[1], valor, StringComparison.OrdinalIgnoreCase)))
                {
                    _cache.TryRemove(clave, out _);
                }
            }
        }

        public static void ClearCache() => _cache.Clear();

        private static async Task<BitmapSource> ResolverAsync(string? url, string? path, int alto)
        {
            var clave = Clave(url, path, alto);
            if (_cache.TryGetValue(clave, out var cached))
                return cached;

            byte[]? bytes = null;
            // Resolution order: local file (or its .webp twin), then http(s) URL, then the URL
            // field read as a local path.
            var archivo = ResolverArchivo(path);
            if (archivo != null)
            {
                try
                {
                    // After this await the method runs on a pool thread, which is why decoding
                    // must produce a frozen image.
                    bytes = await File.ReadAllBytesAsync(archivo).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // A read failure falls through to the URL attempt.
                    bytes = null;
                }
                catch (UnauthorizedAccessException)
                {
                    bytes = null;
                }
            }

            if (bytes == null && EsUrlRemota(url))
            {
                try
                {
                    bytes = await _http.GetByteArrayAsync(url!.Trim()).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    bytes = null;
                }
            }

            // Example: url "C:\fotos\p.jpg" with path null is read here as a file.
            if (bytes == null && !EsUrlRemota(url) && ResolverArchivo(url) is string archivoUrl)
            {
                bytes = LeerArchivo(archivoUrl);
            }

            return Guardar(clave, DecodeThumbnail(bytes, alto));
        }

        /// <summary>
        /// El placeholder no se guarda: la imagen se vuelve a intentar la próxima vez.
        /// </summary>
        private static BitmapSource Guardar(string clave, BitmapSource imagen)
        {
            // Compared by reference, since the placeholder is a single shared instance.
            if (!ReferenceEquals(imagen, PlaceholderImage))
                _cache[clave] = imagen;
            return imagen;
        }

        private static byte[]? LeerArchivo(string? path)
        {
            var archivo = ResolverArchivo(path);
            if (archivo == null)
                return null;
            try
            {
                return File.ReadAllBytes(archivo);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// La ruta tal cual o, si no existe, su versión optimizada .webp.
        /// </summary>
        private static string? ResolverArchivo(string? path)
        {
            // Blank values and http(s) strings are rejected, so a URL is never probed on disk.
            if (string.IsNullOrWhiteSpace(path) || EsUrlRemota(path))
                return null;
            try
            {
                var p = path.Trim();
                if (File.Exists(p))
                    return p;
                // Example: "C:\img\p.png" becomes "C:\img\p.webp"; a path with no extension gets
                // ".webp" appended.
                var optimizada = Path.ChangeExtension(p, ".webp");
                return File.Exists(optimizada) ? optimizada : null;
            }
            catch (Exception)
            {
                // Any exception from path handling counts as no file.
                return null;
            }
        }

        private static bool EsUrlRemota(string? url)
            => !string.IsNullOrWhiteSpace(url) &&
               (url.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.TrimStart().StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Example: url null, path " C:\a.png " and height 96 give "|C:\a.png|96"; the height uses
        /// invariant digits.
        /// </summary>
        private static string Clave(string? url, string? path, int alto)
            => (url?.Trim() ?? string.Empty) + "|" + (path?.Trim() ?? string.Empty) + "|" + alto.ToString(CultureInfo.InvariantCulture);

        private static BitmapSource CrearPlaceholder()
        {
            try
            {
                // The asset comes from AssetPathHelper and is frozen for use on any thread.
                var bmp = new BitmapImage(new Uri(Helpers.AssetPathHelper.GetAssetUri("placeholder-200"), UriKind.Absolute));
                bmp.Freeze();
                return bmp;
            }
            catch (Exception)
            {
                // Fuera de la aplicación (sin recursos pack) se usa un cuadro gris liso.
                var pixeles = Enumerable.Repeat((byte)0xDD, 4 * 4).ToArray();
                // A 2×2 Bgr32 image with a stride of 8 bytes (2 pixels × 4 bytes); each pixel's
                // blue, green and red bytes are 0xDD.
                var gris = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgr32, null, pixeles, 8);
                gris.Freeze();
                return gris;
            }
        }
    }
}
