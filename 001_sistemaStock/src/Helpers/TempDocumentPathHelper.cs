/*
 * Picks a usable path for a temporary document. The preferred path is returned when it is free.
 * Otherwise up to ten sibling names with a random eight-hex-digit suffix are tried, and a
 * time-stamped name is the last resort. EstaDisponible judges each candidate: a missing file
 * counts as free, and an existing one must open exclusively.
 */
using System;
using System.IO;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Genera rutas temporales únicas cuando el archivo preferido está tomado
    /// por otro proceso. Evita el error de doble apertura de archivo.
    /// </summary>
    internal static class TempDocumentPathHelper
    {
        internal static string Preparar(string rutaPreferida)
        {
            if (string.IsNullOrWhiteSpace(rutaPreferida))
                throw new ArgumentException("Se requiere una ruta para el documento temporal.", nameof(rutaPreferida));

            if (EstaDisponible(rutaPreferida))
                return rutaPreferida;

            // The temp folder is used only when GetDirectoryName returns null, as for a root path;
            // a bare file name yields an empty folder, so candidates stay relative.
            string carpeta = Path.GetDirectoryName(rutaPreferida) ?? Path.GetTempPath();
            string nombreBase = Path.GetFileNameWithoutExtension(rutaPreferida);
            string extension = Path.GetExtension(rutaPreferida);

            // GUID corto para evitar colisiones.
            for (int i = 0; i < 10; i++)
            {
                string candidata = Path.Combine(carpeta, nombreBase + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + extension);
                if (EstaDisponible(candidata))
                    return candidata;
            }

            // At 14:05:09.123 the suffix becomes -140509123; this name is returned without another
            // availability check.
            string fallback = Path.Combine(carpeta, $"{nombreBase}-{DateTime.Now:HHmmssfff}{extension}");
            return fallback;
        }

        private static bool EstaDisponible(string ruta)
        {
            try
            {
                if (File.Exists(ruta))
                {
                    // FileShare.None makes the open fail with IOException while another process
                    // holds the file; the stream is disposed at once.
                    using var probe = new FileStream(ruta, FileMode.Open,
                        FileAccess.ReadWrite, FileShare.None);
                }
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
