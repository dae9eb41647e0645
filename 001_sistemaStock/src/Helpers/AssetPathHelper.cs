using System;
using System.IO;

namespace sistemaStock.Helpers
{
    public static class AssetPathHelper
    {
        private const string AssetsFolder = "Assets";
        private const string PlaceholderResourceUri = "pack://application:,,,/sistemaStock;component/Assets/placeholder-200.png";

        /// <summary>
        /// Devuelve URI del asset. Prioriza archivos publicados junto al exe: Assets/{name}.webp, luego .png y .jpg.
        /// </summary>
        public static string GetAssetUri(string assetNameWithoutExtension)
        {
            // Looks next to the executable rather than the working directory, so it does not
            // depend on where the app was launched from.
            var assetsDir = Path.Combine(AppContext.BaseDirectory, AssetsFolder);
            // Order sets priority: with both name.webp and name.png present, the .webp file wins.
            foreach (var ext in new[] { ".webp", ".png", ".jpg" })
            {
                var filePath = Path.Combine(assetsDir, assetNameWithoutExtension + ext);
                if (File.Exists(filePath))
                    return new Uri(filePath, UriKind.Absolute).AbsoluteUri;
            }

            // Recurso empaquetado en el ensamblado, sin exigir carpeta Assets en disco.
            return $"pack://application:,,,/sistemaStock;component/{AssetsFolder}/{assetNameWithoutExtension}.png";
        }

        public static string PlaceholderUri => PlaceholderResourceUri;

        public static Uri PlaceholderUriObj => new Uri(PlaceholderUri, UriKind.Absolute);
    }
}
