using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using sistemaStock.Helpers;

namespace sistemaStock.Services.Catalogo;

/// <summary>
/// Baja de internet el catálogo de un rubro y las imágenes de sus productos. Las imágenes se guardan en
/// la máquina para no bajar dos veces lo mismo.
/// </summary>
public sealed class CatalogoRubroService
{
    public const string MensajeSinConexion =
        "No se pudo descargar el catálogo. Revisá la conexión a internet e intentá de nuevo.";

    /// <summary>Techo de lo que un JSON del catálogo puede ocupar antes de bajarlo entero a memoria.</summary>
    private const int MaxManifestBytes = 1048576;
    /// <summary>Techo de lo que puede ocupar una imagen del catálogo.</summary>
    private const int MaxImageBytes = 524288;

    /// <summary>
    /// Cliente compartido por todas las instancias para conservar conexiones.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly HttpClient _http;
    private readonly string _cacheDir;

    public CatalogoRubroService()
        : this(SharedHttp, DefaultCacheDir)
    {
    }

    public CatalogoRubroService(HttpClient http, string cacheDir)
    {
        _http = http;
        _cacheDir = cacheDir;
    }

    /// <summary>LocalApplicationData no es itinerante: las fotos de los rubros ocupan mucho espacio.</summary>
    public static string DefaultCacheDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalraFen", "PRIRATO", "Cache", "Catalogos");

    public async Task<IReadOnlyList<CatalogoProducto>> CargarAsync(
        CatalogoRubroInfo rubro, CancellationToken ct)
    {
        var bytes = await DescargarAsync(rubro.ManifestUri, MaxManifestBytes, ct);
        var productos = CatalogoManifest.Parse(Encoding.UTF8.GetString(bytes), rubro.Clave);
        AppLog.Info("Catalogo", "CargarManifest",
            "Se descargó el catálogo del rubro.", "OK",
            extra: new Dictionary<string, string?> { ["Rubro"] = rubro.Clave, ["Productos"] = productos.Count.ToString() });
        return productos;
    }

    /// <summary>
    /// Devuelve la imagen del producto. Usa la copia guardada si coincide con la huella; si no, la baja
    /// y la guarda.
    /// </summary>
    public async Task<byte[]> ObtenerImagenAsync(
        CatalogoRubroInfo rubro, CatalogoProducto producto, CancellationToken ct)
    {
        var dir = Path.Combine(_cacheDir, rubro.Clave);
        // The cache path is built from the rubro key and the file name given by the manifest.
        var cached = Path.Combine(dir, producto.Imagen);
        if (File.Exists(cached))
        {
            var bytes = await File.ReadAllBytesAsync(cached, ct);
            // A cached file that no longer matches its hash is ignored and downloaded again,
            // overwriting it.
            if (CoincideHuella(bytes, producto.Sha256)) return bytes;
        }

        var data = await DescargarAsync(new Uri(rubro.BaseUri, producto.Imagen), MaxImageBytes, ct);

        // Una imagen que no coincide con su huella no se guarda ni se devuelve: es un archivo cambiado o
        // mal subido.
        if (!CoincideHuella(data, producto.Sha256))
            throw new CatalogoRubroException("La imagen descargada no coincide con el catálogo.", null);

        try
        {
            // The directory is created only when writing, so a read never creates it.
            Directory.CreateDirectory(dir);
            await File.WriteAllBytesAsync(cached, data, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // La imagen ya está acá: no guardarla no impide cargar el producto.
            AppLog.Advertencia("Catalogo", "CacheImagen",
                "No se pudo guardar la imagen del catálogo en la caché.", "WARN",
                extra: new Dictionary<string, string?> { ["Imagen"] = producto.Imagen, ["ExceptionType"] = ex.GetType().Name });
        }

        return data;
    }

    /// <summary>
    /// The hex digest is compared ignoring case, so a manifest hash in upper or lower case both
    /// match.
    /// </summary>
    private static bool CoincideHuella(byte[] data, string sha256) =>
        string.Equals(Convert.ToHexString(SHA256.HashData(data)), sha256, StringComparison.OrdinalIgnoreCase);

    private async Task<byte[]> DescargarAsync(Uri uri, int maxBytes, CancellationToken ct)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the size limit can be
            // checked before reading the body.
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new CatalogoRubroException(MensajeSinConexion,
                    new HttpRequestException($"HTTP {(int)response.StatusCode}"));

            var length = response.Content.Headers.ContentLength;
            // A missing or zero Content-Length is allowed through; the loop below still enforces
            // the limit.
            if (length is > 0 && length.Value > maxBytes)
                throw new CatalogoRubroException("El catálogo descargado no es válido. Intentá de nuevo más tarde.", null);

            await using var stream = await response.Content.ReadAsStreamAsync(ct);

            // Un catálogo ajeno no se baja entero: basta con no pedirlo si el servidor lo anuncia grande,
            // y se corta igual al pasar el techo porque ese dato puede faltar o mentir.
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct)) > 0)
            {
                // Checked before writing, so the buffer never holds more than maxBytes.
                if (buffer.Length + read > maxBytes)
                    throw new CatalogoRubroException("El catálogo descargado no es válido. Intentá de nuevo más tarde.", null);
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
        catch (CatalogoRubroException ex)
        {
            // Con detalle para diagnosticar un archivo que cambió o está mal publicado.
            AppLog.Advertencia("Catalogo", "Descargar",
                "No se pudo descargar un archivo del catálogo.", "FALLA",
                extra: new Dictionary<string, string?> { ["Url"] = uri.AbsolutePath, ["Detalle"] = ex.InnerException?.Message });
            // Rethrown unchanged so the caller keeps the specific message.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            AppLog.Advertencia("Catalogo", "Descargar",
                "No se pudo descargar un archivo del catálogo.", "FALLA",
                extra: new Dictionary<string, string?> { ["Url"] = uri.AbsolutePath, ["ExceptionType"] = ex.GetType().Name });
            throw new CatalogoRubroException(MensajeSinConexion, ex);
        }
    }
}
