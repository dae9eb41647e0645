/*
 * Converts images in watched directories into WebP files with the same base name, then deletes the
 * original once a non-empty WebP exists. StartWatching runs a background sweep of existing files
 * and registers a watcher that handles newly created files after a delay. Files are filtered first
 * by extension and then by a list of name prefixes that must stay in their original format.
 * Conversion skips sources whose WebP is already newer, retries on IO contention, and removes
 * partial output on other errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using sistemaStock.Helpers;

namespace sistemaStock.Services {
    public class ImageOptimizationService {
        /// <summary>
        /// Watchers are held here so they stay referenced and keep raising events after
        /// StartWatching returns.
        /// </summary>
        private readonly List<FileSystemWatcher> _watchers = new();
        private const int WebPQuality = 100;

        /// <summary>
        /// Compared against the lowercased extension, so ".PNG" matches as well.
        /// </summary>
        private readonly string[] _supportedExtensions = new[] { ".png", ".jpg", ".jpeg", ".bmp" };

        // 🆕 PREFIJOS DE UI - NUNCA convertir archivos con estos prefijos a WebP
        // Los botones de ventana (minimizar, maximizar, restaurar, cerrar) necesitan rutas PNG exactas
        private static readonly string[] _excludedPrefixes = new[] {
            "minimizar-", "maximizar-", "cerrar-", "restaurar-",
            "logo-claro-", "logo-oscuro-", "placeholder-",
            "arca-logo",
            // Logos de proveedores, referenciados como PNG.
            "blaisten", "carrefour", "changomas", "coppel", "coto", "sportline",
            "disco", "easy", "farmacity", "fravega", "jumbo", "norauto",
            "solodeportes", "vea", "sbs", "venex", "bulonfer"
        };

        /// <summary>
        /// A missing directory is ignored. Each call adds a new watcher, so watching the same
        /// directory twice makes every new file trigger two conversions.
        /// </summary>
        public void StartWatching(string directoryPath) {
            if (!Directory.Exists(directoryPath))
                return;

            // The initial sweep runs in the background and is not awaited, so it can overlap with
            // watcher events for the same files.
            Task.Run(() => OptimizeImagesInDirectory(directoryPath));

            // Sin NotifyFilters.Attributes se evitan ráfagas de eventos por cambios de metadata
            // NotifyFilter.FileName|LastWrite asegura solo eventos de escritura real de archivo
            var watcher = new FileSystemWatcher(directoryPath) {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                Filter = "*.*"
            };
            
            // Only Created is handled. Renaming a file into the directory does not trigger a
            // conversion.
            watcher.Created += OnFileCreated;
            // NO usar Changed: también se dispara al escribir el WebP
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }

        private void OptimizeImagesInDirectory(string directoryPath) {
            try {
                // Only the top level of the directory is swept. Subdirectories are not visited.
                var files = Directory.GetFiles(directoryPath);
                foreach (var file in files) {
                    if (ShouldOptimize(file)) {
                        ConvertToWebP(file);
                    }
                }
            }
            catch (Exception ex) {
                // An exception that escapes here, for example from listing the directory, ends the
                // sweep for the remaining files.
                Console.WriteLine($"Error optimizando directorio: {ex.Message}");
            }
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e) {
            if (ShouldOptimize(e.FullPath)) {
                Task.Run(async () => {
                    // The one-second wait gives the writer time to finish before the file is
                    // opened. Three attempts then cover a file that is still locked.
                    await Task.Delay(1000);
                    ConvertToWebP(e.FullPath, retries: 3);
                });
            }
        }

        /// <summary>
        /// Determina si un archivo debe optimizarse a WebP.
        /// EXCLUYE archivos de UI (botones, logos) que tienen prefijos hardcodeados en XAML
        /// y buscan específicamente PNG, no WebP.
        /// </summary>
        private bool ShouldOptimize(string filePath) {
            var extension = Path.GetExtension(filePath).ToLower();

            if (!_supportedExtensions.Contains(extension))
                return false;

            // EXCLUIR PREFIJOS DE UI HARDCODEADOS
            var fileName = Path.GetFileName(filePath).ToLower();
            foreach (var prefix in _excludedPrefixes) {
                // The check looks only at the start of the file name, ignoring case, so any name
                // beginning with a listed prefix keeps its format.
                if (fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return false; // ⛔ No convertir a WebP - necesita PNG
            }

            return true;
        }

        private void ConvertToWebP(string inputPath, int retries = 1) {
            var outputPath = Path.ChangeExtension(inputPath, ".webp");

            if (File.Exists(outputPath)) {
                var inputInfo = new FileInfo(inputPath);
                var outputInfo = new FileInfo(outputPath);
                // An existing WebP created after the source counts as up to date, and the source
                // is left in place.
                if (outputInfo.CreationTimeUtc > inputInfo.CreationTimeUtc)
                    return;
            }

            for (int attempt = 0; attempt < retries; attempt++) {
                try {
                    using (var inputStream = File.OpenRead(inputPath))
                    using (var bitmap = SKBitmap.Decode(inputStream)) {
                        // An undecodable file returns immediately without a retry, and the
                        // original is kept.
                        if (bitmap == null) {
                            return;
                        }

                        using (var image = SKImage.FromBitmap(bitmap))
                        using (var data = image.Encode(SKEncodedImageFormat.Webp, WebPQuality))
                        using (var outputStream = File.Open(outputPath, FileMode.Create)) {
                            data.SaveTo(outputStream);
                        }
                    }

                    var newFileInfo = new FileInfo(outputPath);
                    // The source is deleted only after a non-empty WebP exists. A failed delete is
                    // ignored and leaves both files.
                    if (newFileInfo.Exists && newFileInfo.Length > 0) {
                        try {
                            File.Delete(inputPath);
                        } catch (IOException) {}
                    }

                    return;
                }
                catch (IOException) {
                    // With retries 3, an IO failure is retried twice after two-second sleeps
                    // before the failure is logged.
                    if (attempt < retries - 1) {
                        Thread.Sleep(2000); 
                        continue; 
                    }
                    Console.WriteLine($"No se pudo acceder al archivo tras reintentos: {LogSanitizer.SafePath(inputPath)}");
                }
                catch (Exception ex) {
                    // Other errors are logged and not retried, and any partly written WebP is
                    // removed.
                    Console.WriteLine($"Error convirtiendo {LogSanitizer.SafePath(inputPath)}: {ex.Message}");
                    if (File.Exists(outputPath)) {
                        try {
                            File.Delete(outputPath);
                        } catch {}
                    }
                }

                // Reached after a non-retried failure, and ends the loop.
                break; // si no hubo IOException, salir del loop
            }
        }
    }
}
