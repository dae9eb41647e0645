using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Properties;

namespace sistemaStock.Services
{
    /// <summary>
    /// Guarda y descarta las fotos de productos que no pasan por la pantalla de producto: en modo
    /// nube se suben con <see cref="CloudImageService"/>, en modo local quedan en
    /// <see cref="Producto.ImgDir"/>.
    /// </summary>
    public static class ProductImageStore
    {
        private const int AnchoLocal = 600;

        public static bool IsCloudMode => string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// En modo local siempre se puede guardar; en modo nube, solo con el servicio de imágenes
        /// configurado.
        /// </summary>
        public static bool CanStore => !IsCloudMode || CloudService is { IsConfigured: true };

        private static CloudImageService? CloudService => App.ServiceProvider?.GetService<CloudImageService>();

        /// <summary>
        /// Achica la foto y la guarda. Devuelve null cuando no hay bytes o la subida no se hizo.
        /// </summary>
        public static async Task<ProductImageRef?> SaveAsync(byte[] bytes, string fileName, CancellationToken cancellationToken)
        {
            if (bytes == null || bytes.Length == 0)
                return null;

            if (!IsCloudMode)
            {
                await ImageHelper.SaveResizedImageAsync(bytes, Path.Combine(Producto.ImgDir, fileName), AnchoLocal);
                return new ProductImageRef(fileName, null, null);
            }

            var db = App.ServiceProvider?.GetService<IDatabaseHelper>();
            var maxSize = await ProductPhotoPolicy.ResolveMaxSizeAsync(db, cancellationToken);
            return await SubirAsync(fileName, temp => ImageHelper.SaveResizedImageAsync(bytes, temp, maxSize), cancellationToken);
        }

        /// <summary>
        /// Las fotos del catálogo ya vienen preparadas (WebP chicos): se guardan tal cual.
        /// </summary>
        public static async Task<ProductImageRef?> SaveCatalogImageAsync(byte[] bytes, string fileName, CancellationToken cancellationToken)
        {
            if (bytes == null || bytes.Length == 0)
                return null;

            if (!IsCloudMode)
            {
                await File.WriteAllBytesAsync(Path.Combine(Producto.ImgDir, fileName), bytes, cancellationToken);
                return new ProductImageRef(fileName, null, null);
            }

            return await SubirAsync(fileName, temp => File.WriteAllBytesAsync(temp, bytes, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Borra una foto guardada por este almacén: el archivo local o el objeto en la nube.
        /// </summary>
        public static async Task DiscardAsync(ProductImageRef imagen)
        {
            if (imagen == null)
                return;

            if (!string.IsNullOrWhiteSpace(imagen.ImagenKey))
            {
                var servicio = CloudService;
                if (servicio is { IsConfigured: true })
                    await servicio.DeleteImageAsync(imagen.ImagenKey);
                return;
            }

            if (!string.IsNullOrWhiteSpace(imagen.ImagenPath))
            {
                var ruta = Path.IsPathRooted(imagen.ImagenPath)
                    ? imagen.ImagenPath
                    : Path.Combine(Producto.ImgDir, imagen.ImagenPath);
                if (File.Exists(ruta))
                    File.Delete(ruta);
            }
        }

        /// <summary>
        /// Escribe la foto en un archivo temporal de nombre único, la sube y borra el temporal
        /// aunque la subida falle.
        /// </summary>
        private static async Task<ProductImageRef?> SubirAsync(string fileName, Func<string, Task> escribir, CancellationToken cancellationToken)
        {
            var servicio = CloudService;
            if (servicio is not { IsConfigured: true })
                return null;

            var temp = Path.Combine(Path.GetTempPath(), $"prirato_{Guid.NewGuid():N}_{fileName}");
            try
            {
                await escribir(temp);
                var subida = await servicio.UploadImageAsync(temp, fileName, cancellationToken);
                return subida == null ? null : new ProductImageRef(null, subida.FileUrl, subida.Key);
            }
            finally
            {
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
