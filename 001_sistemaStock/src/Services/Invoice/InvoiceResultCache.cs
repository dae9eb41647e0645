using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace sistemaStock.Services.Invoice
{
    public static class InvoiceResultCache
    {
        /// <summary>
        /// Clave de la nota para el cache. Hash de los bytes del archivo,
        /// mientras el primer pulso la calcule igual a la de la hoja que
        /// guarda el resultado; si no, el segundo pedido no volveria a
        /// encontrar nada y el cache no servira. Cuando no hay archivo
        /// (ruta vacia o el archivo no existe), devuelve null: sin cache.
        /// Las varias paginas de una misma nota se juntan en una sola
        /// clave, en el orden en que vienen.
        /// </summary>
        public static string ComputeKey(IReadOnlyList<string> filePaths)
        {
            // A null or empty list yields null, which means the cache is not used.
            if (filePaths == null || filePaths.Count == 0)
            {
                return null;
            }

            // A single page uses its own file hash directly, so its key matches the one computed
            // for that file alone.
            if (filePaths.Count == 1)
            {
                return ComputeFileHash(filePaths[0]);
            }

            var combined = new StringBuilder();
            foreach (var path in filePaths)
            {
                var hash = ComputeFileHash(path);
                // If any page cannot be hashed, the whole invoice gets no key, so a partial set of
                // pages never matches a cached result.
                if (string.IsNullOrEmpty(hash))
                {
                    return null;
                }
                combined.Append(hash);
            }

            using var sha = SHA256.Create();
            // The page hashes are joined in order and hashed again. The same pages in a different
            // order give a different key.
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(combined.ToString())));
        }

        private static string ComputeFileHash(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return null;
                }

                using var stream = File.OpenRead(filePath);
                using var sha = SHA256.Create();
                return Convert.ToHexString(sha.ComputeHash(stream));
            }
            catch
            {
                return null;
            }
        }
    }
}
