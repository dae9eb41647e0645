/*
 * Renders two legal PDFs (terms and privacy) into page images, shows them in the window, and sends
 * the user's acceptance to a backend service. The constructor starts rendering on a thread-pool
 * thread straight away. The Loaded handler fits the window to the screen's work area, awaits that
 * rendering, and binds the page bitmaps into two item lists; if the native pdfium library cannot
 * be loaded, it opens the files in the system's default viewer instead. The accept button turns on
 * only when the checkbox is ticked, the documents are ready and no send is in progress. A
 * successful send closes the dialog with true, blocking backend errors close it with false, and
 * timeouts, unexpected errors and 5xx responses save request ids into user settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using PdfiumViewer;
using sistemaStock.Models;
using sistemaStock.Helpers;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class LegalAcceptanceWindow : Window
    {
        private readonly LegalDocumentsBundle _documents;
        private readonly LegalAcceptanceService _service;
        private readonly LegalAcceptanceRequest _request;
        private bool _isSending;
        private bool _documentsReady;
        /// <summary>
        /// Started in the constructor so rendering overlaps window setup; awaited once in
        /// LoadDocumentsAsync, where any exception from rendering (missing file, pdfium load
        /// failure) comes out.
        /// </summary>
        private readonly Task<(RenderedDocument Tos, RenderedDocument Privacy)> _prefetchTask;
        /// <summary>
        /// Keeps the native PDF handle together with its bitmaps; assigned only after the prefetch
        /// succeeds and released in OnClosed through DisposeDocument.
        /// </summary>
        private RenderedDocument? _tosRendered;
        private RenderedDocument? _privacyRendered;
        /// <summary>
        /// Shared by all instances so pdfium is loaded at most once per process; EnsurePdfiumLoaded
        /// checks the flag outside and again inside this lock.
        /// </summary>
        private static readonly object _pdfiumSync = new();
        private static bool _pdfiumLoaded;
        private bool _layoutAdjustedToScreen;
        private const double NeutralStatusOpacity = 0.7;

        /// <summary>
        /// Looks up a theme brush in the application resources so the status colors follow the
        /// theme; uses the fallback when there is no current application, the key is missing, or
        /// the resource is not a Brush.
        /// </summary>
        private static Brush ThemeBrush(string key, Brush fallback) =>
            (Application.Current?.TryFindResource(key) as Brush) ?? fallback;

        public LegalAcceptanceWindow(LegalDocumentsBundle documents, LegalAcceptanceService service, LegalAcceptanceRequest request)
        {
            InitializeComponent();

            _documents = documents;
            _service = service;
            _request = request;
            // Rendering starts here on a pool thread, so _documents has to be assigned before this
            // line because the task reads it.
            _prefetchTask = PrefetchDocumentsAsync();

            // Anonymous object that exposes the versions and hashes to the XAML bindings as
            // read-only values.
            DataContext = new
            {
                TosVersion = documents.Tos.Version,
                PrivacyVersion = documents.Privacy.Version,
                TosHash = documents.Tos.Hash,
                PrivacyHash = documents.Privacy.Hash
            };

            // _documentsReady is still false here, so the accept button starts disabled whatever
            // state the checkbox is in.
            UpdateAcceptButtonState();
        }

        public LegalAcceptanceResult? Response { get; private set; }

        private async void BtnAccept_OnClick(object sender, RoutedEventArgs e)
        {
            // Ignores repeated clicks while a request is in flight, and clicks that arrive without
            // the checkbox ticked.
            if (_isSending || ChkAccept.IsChecked != true)
            {
                return;
            }

            try
            {
                // A fresh id for each attempt, so a retry after a failure sends a different id;
                // StoreFailureEvidence saves this value.
                _request.RequestId = Guid.NewGuid().ToString();
                _isSending = true;
                UpdateAcceptButtonState();
                SetStatusNeutral("Enviando aceptación...");

                // Gives the request 20 seconds; if the service cancels with TaskCanceledException,
                // the dedicated catch below shows a timeout message.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                Response = await _service.SendAcceptanceAsync(_documents, _request, cts.Token);
                // "already_accepted" counts as success too, so the dialog closes with true in both
                // cases.
                SetStatusNeutral(Response.Result == "already_accepted"
                    ? "Ya existía una aceptación registrada para esta versión de documentos."
                    : "Aceptación registrada. Continuando...");

                DialogWindowHelper.CerrarConResultado(this, true);
            }
            catch (LegalAcceptanceException legalEx)
            {
                HandleBackendError(legalEx);
            }
            catch (TaskCanceledException)
            {
                SetStatusError("La solicitud tardó demasiado. Verificá tu conexión e intentá nuevamente.");
                StoreFailureEvidence(null);
            }
            catch (Exception ex)
            {
                SetStatusError($"Ocurrió un error al enviar la aceptación: {ex.Message}");
                StoreFailureEvidence(null);
            }
            finally
            {
                // Runs on every path, so the buttons are re-enabled after a failed attempt and the
                // user can retry.
                _isSending = false;
                UpdateAcceptButtonState();
            }
        }

        private async void LegalAcceptanceWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Sizing happens before the documents arrive so the window is already inside the work
            // area while it shows the loading state.
            AjustarDimensionesAPantalla();
            await LoadDocumentsAsync();
        }

        private async Task LoadDocumentsAsync()
        {
            try
            {
                SetStatusNeutral("Cargando documentos...");
                // Keeps the document tabs disabled while rendering; the finally block turns them
                // back on only when the documents are ready.
                DocumentsTab.IsEnabled = false;
                (RenderedDocument Tos, RenderedDocument Privacy) rendered = await _prefetchTask.ConfigureAwait(true);
                _tosRendered = rendered.Tos;
                _privacyRendered = rendered.Privacy;
                ShowDocument(_tosRendered, ItemsTos, ScrollTos, LblLoadingTos);
                ShowDocument(_privacyRendered, ItemsPrivacy, ScrollPrivacy, LblLoadingPrivacy);
                _documentsReady = true;
                SetStatusNeutral("Listo. Revisá los documentos y aceptá para continuar.");
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                _documentsReady = TryOpenWithSystemViewer(ex);
            }
            catch (FileNotFoundException ex)
            {
                _documentsReady = false;
                SetStatusError(ex.Message);
                CustomMessageBox.Show(ex.Message, "No se encontró el documento", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                _documentsReady = false;
                SetStatusError($"No se pudieron cargar los documentos legales: {ex.Message}");
                CustomMessageBox.Show(ex.Message, "Error al mostrar los documentos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The single place where the tab and the accept button are updated to match how
                // loading ended.
                DocumentsTab.IsEnabled = _documentsReady;
                UpdateAcceptButtonState();
            }
        }

        /// <summary>
        /// Hides the loading label and binds the frozen page bitmaps as the items of the document
        /// list.
        /// </summary>
        private static void ShowDocument(RenderedDocument rendered, ItemsControl container, ScrollViewer scroller, TextBlock placeholder)
        {
            placeholder.Visibility = Visibility.Collapsed;
            container.ItemsSource = rendered.Pages;
            scroller.Visibility = Visibility.Visible;
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            CustomMessageBox.Show(
                "Como no aceptaste los Términos y la Política de Privacidad, se va a cerrar el programa. Para seguir utilizándolo, debés aceptarlos.",
                "Aceptación requerida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // False tells the caller the terms were refused; Close follows the assignment.
            DialogResult = false;
            Close();
        }

        private void HandleBackendError(LegalAcceptanceException ex)
        {
            SetStatusError(ex.Message);

            // These codes mean a retry cannot succeed (wrong device, unknown license, or the
            // document hashes differ from the server's), so the dialog closes with false.
            bool isBlockingConflict = ex.ErrorCode is "device_mismatch" or "unknown_license" or "tos_hash_mismatch" or "privacy_hash_mismatch";

            // For any 5xx, blocking or not, the client and server request ids are kept so the
            // failure can be traced later.
            if (ex.StatusCode >= 500)
            {
                StoreFailureEvidence(ex.AwsRequestId);
            }

            // A non-blocking 5xx leaves the window open for a retry; non-blocking errors below 500
            // only update the status text.
            if (!isBlockingConflict && ex.StatusCode >= 500)
            {
                CustomMessageBox.Show(ex.Message, "Servicio temporalmente no disponible", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            if (isBlockingConflict)
            {
                CustomMessageBox.Show(ex.Message, "Aceptación requerida", MessageBoxButton.OK, MessageBoxImage.Error);
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Saves the last client request id and the server request id to user settings; a null
        /// server id is stored as an empty string.
        /// </summary>
        private void StoreFailureEvidence(string? awsRequestId)
        {
            Settings.Default.LegalDocLastRequestId = _request.RequestId;
            Settings.Default.LegalDocLastAwsRequestId = awsRequestId ?? string.Empty;
            UserSettingsSaveHelper.TrySaveFromCaller();
        }

        private void DownloadTos_OnClick(object sender, RoutedEventArgs e)
        {
            DownloadDocument(_documents.Tos);
        }

        private void DownloadPrivacy_OnClick(object sender, RoutedEventArgs e)
        {
            DownloadDocument(_documents.Privacy);
        }

        /// <summary>
        /// Copies the original local PDF, not the rendered images; the existence check gives a
        /// clearer message than the copy would throw.
        /// </summary>
        private void DownloadDocument(LegalDocument document)
        {
            try
            {
                if (!File.Exists(document.SourcePath))
                {
                    CustomMessageBox.Show(
                        $"No encontramos el archivo local de '{document.Title}'. Volvé a abrir la ventana para reintentarlo.",
                        "Descargar documento",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var dialog = ExportPathHelper.CreateSaveDialog(
                    $"Guardar {document.Title}",
                    "Archivo PDF (*.pdf)|*.pdf",
                    "pdf",
                    BuildDefaultFileName(document),
                    Environment.SpecialFolder.MyDocuments);

                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }

                // When the path is rejected, its reason is shown both in the status line and in a
                // message box.
                if (!ExportPathHelper.TryValidatePath(dialog.FileName, out var fullPath, out var pathMessage))
                {
                    SetStatusError(pathMessage);
                    CustomMessageBox.Show(pathMessage, "Error al guardar el documento", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // overwrite: true replaces any file that already exists at the chosen path.
                File.Copy(document.SourcePath, fullPath, overwrite: true);
                var info = $"Guardamos '{document.Title}' en:\n{fullPath}";
                SetStatusSuccess(info);
                CustomMessageBox.Show(info, "Descarga completa", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatusError($"No pudimos guardar '{document.Title}': {ex.Message}");
                CustomMessageBox.Show(ex.Message, "Error al guardar el documento", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Example: title "Términos" with version "1.2" gives "Términos - 1.2.pdf", with any
        /// invalid file-name characters replaced.
        /// </summary>
        private static string BuildDefaultFileName(LegalDocument document)
        {
            return SanitizeFileName($"{document.Title} - {document.Version}.pdf");
        }

        /// <summary>
        /// Replaces each character found in Path.GetInvalidFileNameChars with '_' and keeps the
        /// length; on Windows "A/B" becomes "A_B".
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            var sb = new StringBuilder(fileName.Length);
            var invalidChars = Path.GetInvalidFileNameChars();

            foreach (var ch in fileName)
            {
                sb.Append(invalidChars.Contains(ch) ? '_' : ch);
            }

            return sb.ToString();
        }

        private void ChkAccept_OnChanged(object sender, RoutedEventArgs e)
        {
            UpdateAcceptButtonState();
        }

        /// <summary>
        /// Accept needs all three conditions; Cancel is disabled only while sending so the dialog
        /// cannot be closed in the middle of a request. A disabled Accept is dimmed to 0.6.
        /// </summary>
        private void UpdateAcceptButtonState()
        {
            bool isReady = ChkAccept.IsChecked == true && !_isSending && _documentsReady;
            BtnAccept.IsEnabled = isReady;
            BtnCancel.IsEnabled = !_isSending;
            BtnAccept.Opacity = isReady ? 1.0 : 0.6;
        }

        private void SetStatusNeutral(string message)
        {
            LblStatus.Foreground = ThemeBrush("DialogForegroundBrush", Brushes.Black);
            LblStatus.Opacity = NeutralStatusOpacity;
            LblStatus.Text = message;
        }

        private void SetStatusSuccess(string message)
        {
            LblStatus.Foreground = ThemeBrush("AppSuccessForegroundBrush", Brushes.ForestGreen);
            LblStatus.Opacity = 1.0;
            LblStatus.Text = message;
        }

        private void SetStatusError(string message)
        {
            LblStatus.Foreground = ThemeBrush("AppDangerBrush", Brushes.DarkRed);
            LblStatus.Opacity = 1.0;
            LblStatus.Text = message;
        }

        /// <summary>
        /// Runs once per window: it first shrinks the window to the work area, then moves it
        /// inside. Example: work area 0–1920 wide, Width 1000, Left 1500; 1500 + 1000 &gt; 1920, so
        /// Left becomes 920.
        /// </summary>
        private void AjustarDimensionesAPantalla()
        {
            if (_layoutAdjustedToScreen)
            {
                return;
            }

            try
            {
                var workArea = SystemParameters.WorkArea;

                double targetWidth = Math.Min(Width, workArea.Width);
                double targetHeight = Math.Min(Height, workArea.Height);
                // NaN means no position has been set yet, so the work area's top-left corner is
                // used as the starting point.
                double targetLeft = double.IsNaN(Left) ? workArea.Left : Left;
                double targetTop = double.IsNaN(Top) ? workArea.Top : Top;

                if (targetLeft < workArea.Left)
                {
                    targetLeft = workArea.Left;
                }
                else if (targetLeft + targetWidth > workArea.Right)
                {
                    targetLeft = workArea.Right - targetWidth;
                }

                if (targetTop < workArea.Top)
                {
                    targetTop = workArea.Top;
                }
                else if (targetTop + targetHeight > workArea.Bottom)
                {
                    targetTop = workArea.Bottom - targetHeight;
                }

                Width = targetWidth;
                Height = targetHeight;
                Left = targetLeft;
                Top = targetTop;
                _layoutAdjustedToScreen = true;
            }
            catch (Exception)
            {
                // Si falla la medición, mantenemos los valores por defecto del XAML
            }
        }

        /// <summary>
        /// Only the native PDF handles need releasing; the page bitmaps were fully loaded into
        /// memory and do not depend on them.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            DisposeDocument(ref _tosRendered);
            DisposeDocument(ref _privacyRendered);
        }

        /// <summary>
        /// Takes the field by ref so it is set to null, which makes a second call do nothing.
        /// </summary>
        private static void DisposeDocument(ref RenderedDocument? rendered)
        {
            if (rendered == null)
            {
                return;
            }

            rendered.Document.Dispose();
            rendered = null;
        }

        /// <summary>
        /// Runs on a pool thread. Both paths are checked before any rendering, so a missing privacy
        /// file fails before the terms PDF is opened.
        /// </summary>
        private Task<(RenderedDocument Tos, RenderedDocument Privacy)> PrefetchDocumentsAsync()
        {
            return Task.Run(() =>
            {
                EnsurePdfiumLoaded();

                ValidateLocalPath(_documents.Tos.SourcePath, _documents.Tos.Title);
                ValidateLocalPath(_documents.Privacy.SourcePath, _documents.Privacy.Title);

                var tos = RenderDocument(_documents.Tos.SourcePath);
                var privacy = RenderDocument(_documents.Privacy.SourcePath);

                return (tos, privacy);
            });
        }

        private static void ValidateLocalPath(string path, string title)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"No se encontró el PDF de '{title}'.", path);
            }
        }

        /// <summary>
        /// Double-checked load: the first candidate that exists and that NativeLibrary.TryLoad
        /// accepts is loaded into the process before PdfiumViewer uses it. If every candidate
        /// fails, DllNotFoundException lists all the paths that were tried and is caught by the
        /// fallback filter in LoadDocumentsAsync.
        /// </summary>
        private static void EnsurePdfiumLoaded()
        {
            if (_pdfiumLoaded)
            {
                return;
            }

            lock (_pdfiumSync)
            {
                if (_pdfiumLoaded)
                {
                    return;
                }

                var baseDirectory = AppContext.BaseDirectory;
                var candidatePaths = new List<string>
                {
                    Path.Combine(baseDirectory, "pdfium.dll"),
                    Path.Combine(baseDirectory, "x64", "pdfium.dll"),
                    Path.Combine(baseDirectory, "runtimes", "win-x64", "native", "pdfium.dll"),
                    Path.Combine(baseDirectory, "runtimes", "win7-x64", "native", "pdfium.dll")
                };

                foreach (var candidate in candidatePaths)
                {
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }

                    if (!NativeLibrary.TryLoad(candidate, out _))
                    {
                        continue;
                    }

                    _pdfiumLoaded = true;
                    return;
                }

                throw new DllNotFoundException($"No se pudo cargar pdfium.dll. Revisamos: {string.Join("; ", candidatePaths)}");
            }
        }

        /// <summary>
        /// If rendering throws, the native document is disposed before the rethrow; on success,
        /// ownership passes to the RenderedDocument.
        /// </summary>
        private static RenderedDocument RenderDocument(string path)
        {
            var document = PdfiumViewer.PdfDocument.Load(path);
            try
            {
                var pages = RenderPages(document);
                return new RenderedDocument(document, pages);
            }
            catch
            {
                document.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Each page is rendered at 1.5 times its size but at least 800×1000 pixels, at 144 DPI.
        /// Example: a 595×842 page gives 892×1263 (892.5 is truncated by the cast); a 400-wide page
        /// is raised to 800. Pages with no size fall back to 1024×1320.
        /// </summary>
        private static IReadOnlyList<BitmapSource> RenderPages(PdfiumViewer.PdfDocument document)
        {
            var pages = new List<BitmapSource>(document.PageCount);
            for (int i = 0; i < document.PageCount; i++)
            {
                // ElementAtOrDefault returns an empty size for an index past the list, which sends
                // that page to the fallback dimensions.
                var pageSize = document.PageSizes.ElementAtOrDefault(i);
                int renderWidth = pageSize.Width > 0 ? (int)Math.Max(800, pageSize.Width * 1.5) : 1024;
                int renderHeight = pageSize.Height > 0 ? (int)Math.Max(1000, pageSize.Height * 1.5) : 1320;

                using var image = document.Render(
                    i,
                    renderWidth,
                    renderHeight,
                    144,
                    144,
                    PdfRenderFlags.Annotations);

                pages.Add(ToBitmapSource(image));
            }

            return pages;
        }

        /// <summary>
        /// Converts the GDI+ image to a WPF bitmap through PNG. OnLoad reads the whole stream so it
        /// can be disposed afterwards, and Freeze lets a bitmap made on a pool thread be shown on
        /// the UI thread.
        /// </summary>
        private static BitmapSource ToBitmapSource(System.Drawing.Image image)
        {
            using var memoryStream = new MemoryStream();
            image.Save(memoryStream, ImageFormat.Png);
            memoryStream.Position = 0;

            var frame = BitmapFrame.Create(memoryStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }

        /// <summary>
        /// Opens each PDF with the shell's file association and stops at the first one that fails.
        /// It reports ready only if both opened, which lets the user accept without the built-in
        /// viewer; the caller also assigns the return value to _documentsReady.
        /// </summary>
        private bool TryOpenWithSystemViewer(Exception ex)
        {
            _documentsReady = false;

            const string friendlyMessage = "No se pudo iniciar el visor integrado de PDF (biblioteca pdfium faltante o incompatible).";
            var fallbackNotice = $"{friendlyMessage} Intentaremos abrir los archivos con tu visor predeterminado.";
            SetStatusError(fallbackNotice);

            CustomMessageBox.Show(
                $"{friendlyMessage}\n\nAbriremos los PDFs con el visor predeterminado. Si el problema persiste, reinstalá o actualizá el componente pdfium.\n\nDetalle técnico: {ex.Message}",
                "Error al mostrar los documentos",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            bool openedSuccessfully = true;

            foreach (var doc in new[] { _documents.Tos, _documents.Privacy })
            {
                try
                {
                    Process.Start(new ProcessStartInfo(doc.SourcePath) { UseShellExecute = true });
                }
                catch (Exception openEx)
                {
                    openedSuccessfully = false;
                    SetStatusError($"{friendlyMessage} Tampoco pudimos abrir los PDFs automáticamente. Abrilos manualmente y volvé a intentar.");
                    CustomMessageBox.Show(
                        openEx.Message,
                        "No se pudo abrir el PDF",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    break;
                }
            }

            if (openedSuccessfully)
            {
                SetStatusNeutral("Los PDFs se abrieron con el visor predeterminado. Revisalos y luego aceptá para continuar.");
                _documentsReady = true;
            }

            return _documentsReady;
        }

        /// <summary>
        /// Pairs a native PDF document with its rendered page bitmaps so the window can bind the
        /// pages and dispose the document when it closes.
        /// </summary>
        private class RenderedDocument
        {
            public RenderedDocument(PdfiumViewer.PdfDocument document, IReadOnlyList<BitmapSource> pages)
            {
                Document = document;
                Pages = pages;
            }

            public PdfiumViewer.PdfDocument Document { get; }

            public IReadOnlyList<BitmapSource> Pages { get; }
        }
    }
}
