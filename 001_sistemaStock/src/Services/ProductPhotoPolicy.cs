using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using SkiaSharp;

namespace sistemaStock.Services
{
    /// <summary>
    /// El tamaño máximo de una foto depende de dónde va a salir. Si se publica en la
    /// tienda se guarda hasta 1280 px; si nunca va a la tienda se guarda chica (600 px).
    /// </summary>
    public static class ProductPhotoPolicy
    {
        public const int StoreMaxSize = 1280;
        public const int SmallForStoreSize = 500;

        /// <summary>
        /// For example, a stored photo could be 1280 px on its long side when published, 600 px
        /// otherwise.
        /// </summary>
        public static int MaxSize(bool publishesToStore) => publishesToStore
            ? StoreMaxSize
            : 600;

        /// <summary>
        /// Una foto cuyo lado mayor no llega a 500 px se considera chica para la tienda.
        /// </summary>
        public static bool IsSmallForStore(int width, int height)
            => Math.Max(width, height) < SmallForStoreSize;

        /// <summary>
        /// Lee ancho y alto de un archivo sin decodificar la imagen entera. Devuelve null
        /// si el archivo no existe o no se puede leer.
        /// </summary>
        public static (int Width, int Height)? TryReadSize(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;

                // The codec reads only the header for dimensions; a file it does not recognise
                // gives null rather than an exception.
                using var codec = SKCodec.Create(path);
                if (codec == null) return null;
                return (codec.Info.Width, codec.Info.Height);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// El resultado de la consulta se cachea dos minutos, sea cual sea.
        /// </summary>
        static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(2);
        static readonly object CacheLock = new();
        static (DateTime At, bool Publishes)? _cached;

        internal const string ConnectionSql =
            "SELECT COUNT(*) FROM TiendaNubeConnection " +
            "WHERE Status IN ('connected', 'error') " +
            "AND SyncImages = 1 AND COALESCE(AccessTokenEnc, '') <> '';";

        /// <summary>
        /// Qué es publicar sale de la conexión con Tienda Nube que sincroniza imágenes.
        /// Ante una falla de lectura se asume que no.
        /// </summary>
        public static async Task<bool> PublishesToStoreAsync(
            IDatabaseHelper db, CancellationToken cancellationToken = default)
        {
            lock (CacheLock)
            {
                // A cached result is returned only while younger than two minutes; the lock guards
                // the nullable tuple, which is read and written as a whole.
                if (_cached is { } hit && DateTime.UtcNow - hit.At < CacheTime)
                    return hit.Publishes;
            }

            bool eligible = db != null
                          && db is not NullDatabaseHelper
                          && ProductImageStore.IsCloudMode
                          && PlanGatingHelper.PlanPermiteIntegracionTiendaNube();

            // Only a registered runtime service that is enabled and disconnected counts as down; a
            // missing provider or service leaves the query allowed.
            bool nubeCaida = eligible
                             && App.ServiceProvider?.GetService<CloudOfflineRuntimeService>() is { Enabled: true } c
                             && !c.IsConnected;

            // The lock is not held across this await, so concurrent callers with an expired cache
            // may each run the query; the last one to finish sets the cache.
            bool publishes = await ResolveAsync(
                eligible && !nubeCaida,
                () => db.ExecuteScalarAsync<int>(ConnectionSql, null, cancellationToken, "PublishesToStoreAsync"));

            // Every outcome is cached, including false from a failed query, an ineligible setup or
            // a cloud outage, so recovery can take up to two minutes to show. A cancelled query
            // throws before this line, so nothing is cached then.
            lock (CacheLock) _cached = (DateTime.UtcNow, publishes);
            return publishes;
        }

        /// <summary>
        /// El tope de tamaño según si la foto se publica en la tienda.
        /// </summary>
        public static async Task<int> ResolveMaxSizeAsync(
            IDatabaseHelper db, CancellationToken cancellationToken = default)
            => MaxSize(await PublishesToStoreAsync(db, cancellationToken));

        /// <summary>
        /// La decisión sin el disco. Aparte a propósito, para poder comprobarla sin
        /// abrir una base.
        /// </summary>
        internal static async Task<bool> ResolveAsync(
            bool eligible, Func<Task<int>> countConnections)
        {
            if (!eligible) return false;

            try
            {
                // Any positive count means at least one qualifying connection; zero yields the
                // smaller limit.
                return await countConnections() > 0;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Advertencia("TiendaNube", "PhotoSizeCheck",
                    "No se pudo leer la conexión de Tienda Nube para elegir el tamaño de la foto.",
                    "FALLA", extra: new Dictionary<string, string>
                    {
                        ["ExceptionType"] = ex.GetType().Name,
                    });
                return false;
            }
        }
    }
}
