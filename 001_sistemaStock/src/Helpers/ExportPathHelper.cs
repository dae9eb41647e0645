using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Win32;

namespace sistemaStock.Helpers
{
    /// <summary>Diálogo y validación de la ruta donde se guarda un archivo exportado.</summary>
    public static class ExportPathHelper
    {
        public static SaveFileDialog CreateSaveDialog(string titulo, string filtro, string extension, string nombreArchivo,
            Environment.SpecialFolder carpetaInicial = Environment.SpecialFolder.MyDocuments)
        {
            return new SaveFileDialog
            {
                Title = titulo,
                Filter = filtro,
                DefaultExt = extension.TrimStart('.'),
                AddExtension = true,
                OverwritePrompt = true,
                FileName = nombreArchivo,
                InitialDirectory = Environment.GetFolderPath(carpetaInicial)
            };
        }

        /// <summary>
        /// Devuelve la ruta completa si es válida y su carpeta existe; si no, el motivo para el usuario.
        /// </summary>
        public static bool TryValidatePath(string? fileName, [NotNullWhen(true)] out string? path, [NotNullWhen(false)] out string? error)
        {
            path = null;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                error = "Elegí un nombre de archivo para exportar.";
                return false;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(fileName.Trim());
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
            {
                error = "La ruta elegida no es válida: " + ex.Message;
                return false;
            }

            var nombre = Path.GetFileName(fullPath);
            if (string.IsNullOrWhiteSpace(nombre) || nombre.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                error = "El nombre del archivo no es válido.";
                return false;
            }

            var carpeta = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(carpeta) || !Directory.Exists(carpeta))
            {
                error = "La carpeta elegida no existe o no está disponible.";
                return false;
            }

            path = fullPath;
            error = null;
            return true;
        }
    }
}
