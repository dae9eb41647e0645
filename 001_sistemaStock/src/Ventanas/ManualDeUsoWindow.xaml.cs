/*
 * Downloads the user manual PDF into the temp folder and hands it to PdfViewerHelper, optionally
 * opening it at a section bookmark. After the window renders and a half-second pause, it deletes
 * stale copies and builds a unique temp file name. It then tries each download URL in order until
 * one returns content with an accepted media type whose first bytes are the PDF signature. The
 * viewer is owned by ViewerOwner when that window is visible, otherwise by the application's main
 * window, and this window closes itself when the viewer reports success. If every URL fails, the
 * last error is shown in an info message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class ManualDeUsoWindow : Window
    {
        private readonly string _sectionTitle;

        // ---------- URLs de descarga del PDF (primaria + secundarias como fallback) ----------
        private static readonly string[] ManualUrls = new string[]
        {
            // Primaria
            "https://teldatix.com/manuales/Manual%20de%20Uso%20%E2%80%93%20PRIRATO.pdf",

            // Secundarias (por si cambia dominio, sin www o ruta del archivo)
            "https://www.teldatix.com/manuales/Manual%20de%20Uso%20%E2%80%93%20PRIRATO.pdf",
            "https://teldatix.com/manual-prirato.pdf"
        };

        // HttpClient reutilizable (evita crear uno por cada intento/visualización)
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        // ---------- Constructor ----------
        public ManualDeUsoWindow() : this(null)
        {
        }

        public ManualDeUsoWindow(string sectionTitle)
        {
            InitializeComponent();

            // Empty or whitespace titles become null, and null later means no bookmark callback is
            // passed to the viewer.
            _sectionTitle = string.IsNullOrWhiteSpace(sectionTitle) ? null : sectionTitle;
            ContentRendered += OnContentRendered;
        }

        /// <summary>
        /// Used as the viewer's owner only if it is visible when the download finishes; otherwise
        /// the application's main window is used.
        /// </summary>
        public Window ViewerOwner { get; set; }

        // ---------- Al mostrarse ----------
        private async void OnContentRendered(object sender, EventArgs e)
        {
            await Task.Delay(500); // Pequeña pausa para que aparezca el diálogo
            await LoadAndShowManualAsync();
        }

        // ---------- Descarga y muestra el PDF ----------
        private async Task LoadAndShowManualAsync()
        {
            try
            {
                // Cleanup runs before every download and swallows its own errors, so it never
                // stops the manual from opening.
                CleanupStaleManualCopies();

                // Each opening gets a fresh file name, so a copy from an earlier viewing is never
                // overwritten.
                string tempPath = BuildManualTempPath();

                // Descargar desde la URL remota con fallback entre múltiples endpoints
                await DownloadManualAsync(tempPath);

                // Mostrar el PDF
                Window owner = ViewerOwner is { IsVisible: true }
                    ? ViewerOwner
                    : Application.Current?.MainWindow;

                // When this window is itself the main window, the owner is cleared so the viewer
                // is not owned by the window that is about to close.
                if (ReferenceEquals(owner, this))
                    owner = null;

                // The bookmark callback is passed only when a section title was given. This window
                // closes only when ShowPdf returns true; on false it stays open.
                if (PdfViewerHelper.ShowPdf(
                        tempPath,
                        "Manual de Uso - PRIRATO",
                        owner,
                        0.80,
                        false,
                        _sectionTitle == null ? null : viewer => viewer.InitialBookmarkTitle = _sectionTitle))
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                // The user sees only one message, taken from the exception of the last failed URL,
                // because DownloadManualAsync rethrows the last attempt's error.
                CustomMessageBox.ShowInfo(
                    "No se pudo descargar el manual: " + ex.Message,
                    "Error de descarga");
            }
        }

        private static string BuildManualTempPath()
        {
            // The "manual-prirato-" prefix and .pdf extension must match the cleanup pattern, or
            // old copies will pile up in the temp folder.
            string fileName = $"manual-prirato-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.pdf";
            return Path.Combine(Path.GetTempPath(), fileName);
        }

        private static void CleanupStaleManualCopies()
        {
            try
            {
                string tempDir = Path.GetTempPath();
                // Only files with the prefix and extension used by BuildManualTempPath are
                // considered. A file last written three days ago is deleted, while one from
                // yesterday is kept.
                foreach (string file in Directory.EnumerateFiles(tempDir, "manual-prirato-*.pdf"))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        // A file can disappear between enumeration and this check, so a missing
                        // file is skipped.
                        if (!info.Exists) continue;

                        // Limpia copias viejas para evitar acumulación en %TEMP%.
                        if (info.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-2))
                            info.Delete();
                    }
                    catch
                    {
                        // Ignoramos archivos bloqueados o inaccesibles.
                    }
                }
            }
            catch
            {
                // Si falla la limpieza, no bloquea la apertura del manual.
            }
        }

        /// <summary>
        /// Tries the URLs in array order and returns on the first one that passes both checks: an
        /// accepted Content-Type and a %PDF- signature in the written file. Each failure deletes
        /// the partial file and is logged before the next URL is tried.
        /// </summary>
        private static async Task DownloadManualAsync(string destinationPath)
        {
            Exception lastException = null;

            foreach (string url in ManualUrls)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.UserAgent.ParseAdd("PRIRATO/1.4 (+https://teldatix.com)");
                    request.Headers.Accept.ParseAdd("application/pdf");
                    request.Headers.Accept.ParseAdd("*/*");
                    request.Headers.Referrer = new Uri("https://teldatix.com/");

                    using HttpResponseMessage response =
                        await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

                    // ResponseHeadersRead lets the status and headers be checked before the body
                    // is copied. A non-success status throws here and moves the loop to the next
                    // URL.
                    response.EnsureSuccessStatusCode();

                    if (!IsLikelyPdfContent(response.Content.Headers.ContentType))
                    {
                        throw new InvalidDataException(
                            "La URL respondió con Content-Type no PDF: " +
                            (response.Content.Headers.ContentType?.MediaType ?? "desconocido"));
                    }

                    // FileMode.Create truncates the destination, and FileShare.None keeps other
                    // readers out until the copy and flush finish.
                    using (Stream streamToReadFrom = await response.Content.ReadAsStreamAsync())
                    using (var streamToWriteTo = File.Open(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await streamToReadFrom.CopyToAsync(streamToWriteTo);
                        await streamToWriteTo.FlushAsync();
                    }

                    // The signature check catches bodies that passed the header test only because
                    // they were untyped or labelled octet-stream.
                    if (!await IsPdfFileAsync(destinationPath))
                    {
                        throw new InvalidDataException(
                            "La descarga finalizó pero el archivo recibido no tiene formato PDF válido.");
                    }

                    AppLog.Info("Manual", "Download", "Manual descargado correctamente.", resultado: "OK",
                        extra: new Dictionary<string, string>
                        {
                            ["Url"] = url,
                            ["Path"] = destinationPath
                        });

                    return; // Descarga exitosa, salir del loop
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    // Every URL writes to the same destination path, so the leftover file is
                    // removed before the next attempt.
                    TryDeleteFile(destinationPath);

                    AppLog.Advertencia("Manual", "DownloadAttempt", "Falló un intento de descarga del manual.",
                        resultado: "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Url"] = url,
                            ["ErrorType"] = ex.GetType().Name,
                            ["Message"] = ex.Message
                        });
                }
            }

            // Si llegamos acá, todas las URLs fallaron
            throw lastException ?? new InvalidOperationException("No se encontró una URL válida para descargar el manual.");
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // No bloquea si quedó el archivo en uso por otro proceso.
            }
        }

        private static bool IsLikelyPdfContent(MediaTypeHeaderValue contentType)
        {
            string mediaType = contentType?.MediaType?.Trim();
            if (string.IsNullOrWhiteSpace(mediaType))
                return true; // Si el host no informa Content-Type, validamos luego por firma %PDF-.

            // Generic binary is accepted too, leaving the final decision to the signature check.
            return mediaType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase) ||
                   mediaType.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<bool> IsPdfFileAsync(string path)
        {
            if (!File.Exists(path))
                return false;

            byte[] header = new byte[5];
            await using FileStream stream = File.OpenRead(path);
            // A file shorter than five bytes, such as an empty download, leaves read below 5 and
            // is rejected.
            int read = await stream.ReadAsync(header, 0, header.Length);

            // The first five bytes must be the ASCII characters %PDF-.
            return read == 5 &&
                   header[0] == (byte)'%' &&
                   header[1] == (byte)'P' &&
                   header[2] == (byte)'D' &&
                   header[3] == (byte)'F' &&
                   header[4] == (byte)'-';
        }

        // ---------- Cerrar ----------
        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
