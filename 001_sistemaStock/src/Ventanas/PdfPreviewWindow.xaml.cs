using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfiumViewer;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// PdfPreviewWindow - Visor de PDF integrado.
    /// Renderiza las páginas con PdfiumViewer y ofrece descarga y apertura externa.
    /// </summary>
    public partial class PdfPreviewWindow : Window
    {
        private string _pdfPath; // Ruta al archivo PDF a mostrar
        private readonly Func<CancellationToken, Task<string>>? _pdfPathProvider;
        private PdfDocument? _document; // Documento PDF cargado
        private Stream? _documentStream; // Mantener abierto el stream para evitar "Stream closed"
        private CancellationTokenSource? _loadCts;
        private bool _isNarrowTicketDocument;
        private bool _suppressZoomChange; // Evita loops al actualizar el slider
        private readonly double _initialZoom;
        private readonly bool _fitToWidthOnLoad;
        // Página del marcador indicado en InitialBookmarkTitle: tras cargar, se lleva
        // la vista a esa página.
        private int? _bookmarkPageIndex;
        private double _zoom = 1.0;
        private double _basePageWidth = 900.0;

        private const uint GwEnabledPopup = 6;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        /// <summary>Título de marcador al que se hace scroll tras cargar (opcional).</summary>
        public string? InitialBookmarkTitle { get; set; }

        public PdfPreviewWindow(string pdfPath, string? title = null)
            : this(pdfPath, title, 1.0, fitToWidthOnLoad: true)
        {
        }

        /// <param name="pdfPath">Ruta absoluta al archivo PDF a mostrar.</param>
        /// <param name="title">Título opcional para la ventana y su cabecera.</param>
        /// <param name="initialZoom">Escala inicial aplicada tras cargar el documento.</param>
        /// <param name="fitToWidthOnLoad">Si es verdadero, ajusta el zoom al ancho de la ventana al terminar la carga.</param>
        public PdfPreviewWindow(string pdfPath, string? title, double initialZoom, bool fitToWidthOnLoad)
        {
            InitializeComponent();
            _pdfPath = pdfPath;
            _initialZoom = initialZoom;
            _fitToWidthOnLoad = fitToWidthOnLoad;
            InitializeWindow(title);
        }

        public PdfPreviewWindow(Func<CancellationToken, Task<string>> pdfPathProvider, string? title = null)
            : this(pdfPathProvider, title, 1.0, fitToWidthOnLoad: true)
        {
        }

        public PdfPreviewWindow(Func<CancellationToken, Task<string>> pdfPathProvider, string? title, double initialZoom, bool fitToWidthOnLoad)
        {
            InitializeComponent();
            _pdfPathProvider = pdfPathProvider ?? throw new ArgumentNullException(nameof(pdfPathProvider));
            _initialZoom = initialZoom;
            _fitToWidthOnLoad = fitToWidthOnLoad;
            InitializeWindow(title);
        }

        private void InitializeWindow(string? title)
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Visor de PDF" : title;
            LblTitle.Text = Title;

            // Convertir a porcentaje redondeado (50 - 350 %)
            ZoomSlider.Value = Math.Round((Math.Max(0.5, Math.Min(3.5, _initialZoom)) * 100.0));
            UpdateZoomLabel();
            SetDocumentActionsEnabled(false);

            Loaded += OnLoaded;
            Closing += OnClosing;
            Closed += OnClosed;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs before loading so the window is placed on screen even if loading fails.
            ApplyWorkAreaConstraints();
            _loadCts = new CancellationTokenSource();
            await LoadDocumentAsync(_loadCts.Token);
        }

        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Con un diálogo propio abierto (por ejemplo «Guardar como») la ventana queda
            // deshabilitada o con un popup habilitado: cerrarla dejaría ese diálogo huérfano, así
            // que el cierre se cancela hasta que el diálogo termine.
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
                return;

            var popup = GetWindow(handle, GwEnabledPopup);
            if (!IsWindowEnabled(handle) || (popup != IntPtr.Zero && popup != handle))
                e.Cancel = true;
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // Cancelling makes the pending load dispose its result rather than attach it to a
            // closed window.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = null;
            DisposeDocument();
        }

        private void ApplyWorkAreaConstraints()
        {
            try
            {
                WindowWorkAreaHelper.EnsureVisible(this, centerOnOwner: true);
            }
            catch (Exception)
            {
                // No bloquear la apertura del visor por un error del WorkArea.
            }
        }

        private async Task LoadDocumentAsync(CancellationToken cancellationToken)
        {
            SetDocumentActionsEnabled(false);
            SetStatus(_pdfPathProvider == null ? "Cargando documento..." : "Preparando documento...");

            try
            {
                var path = _pdfPath;
                if (_pdfPathProvider != null)
                {
                    var preparedPath = await _pdfPathProvider(cancellationToken);
                    path = preparedPath;
                    // The provider may ignore the token, so cancellation is checked again before
                    // its path is used.
                    cancellationToken.ThrowIfCancellationRequested();
                    _pdfPath = path;
                }

                // An empty path, either given directly or returned by the provider, ends in the
                // error message below, not in a file read.
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new InvalidOperationException("No se recibió una ruta válida para el PDF.");
                }

                SetStatus("Cargando documento...");
                // The token only stops the work from starting. Once RenderDocument is running it
                // finishes, so cancellation is checked again below.
                var rendered = await Task.Run(() => RenderDocument(path), cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                {
                    // The window was closed during rendering, so nothing will take ownership of
                    // the document and stream. Both are released here.
                    rendered.Dispose();
                    return;
                }

                // Descartar stream anterior si existiera
                DisposeDocument();

                _document = rendered.Document;
                _documentStream = rendered.SourceStream;
                _isNarrowTicketDocument = rendered.IsNarrowTicketDocument;

                ItemsPages.ItemsSource = rendered.Pages;
                // Fit-to-width is based only on the first page's rendered width. An empty document
                // keeps the previous base width.
                _basePageWidth = rendered.Pages.FirstOrDefault()?.PixelWidth ?? _basePageWidth;

                // _zoom already holds the value the slider set during InitializeWindow. This
                // applies it to the new pages and keeps the slider in sync.
                ApplyZoom(_zoom, updateSlider: true);

                // Resolver la página del marcador de apertura ANTES de posicionar la vista,
                // para trabajar sobre el documento ya cargado.
                _bookmarkPageIndex = ResolveInitialBookmarkPage();

                // Si debemos ajustar al ancho, hacerlo antes de cualquier scroll para
                // que el offset vertical quede calculado sobre el documento ya escalado.
                var fittedToWidth = false;
                if (_fitToWidthOnLoad)
                {
                    if (!TryFitToWidth())
                    {
                        // Aún sin layout disponible (ventana minimizada o viewport nulo):
                        // difiere el ajuste hasta el próximo LayoutUpdated y, tras aplicarlo,
                        // el scroll al marcador (ver OnScrollContentLayoutUpdated).
                        fittedToWidth = true;
                    }
                }

                ScrollContent.Visibility = Visibility.Visible;
                LblStatus.Visibility = Visibility.Collapsed;
                SetDocumentActionsEnabled(true);

                // Si todavía no aplicamos el ajuste de ancho (porque se difirió), posponemos
                // el scroll al marcador hasta que OnScrollContentLayoutUpdated confirme el
                // layout final, evitando resultados incorrectos.
                if (_bookmarkPageIndex.HasValue && !fittedToWidth)
                {
                    ScheduleBookmarkScroll();
                }
            }
            catch (OperationCanceledException)
            {
                SetStatus("Carga cancelada.");
            }
            catch (Exception ex)
            {
                SetStatus("No pudimos mostrar el PDF. Probá abrirlo con tu visor predeterminado.");
                SetDocumentActionsEnabled(false);
                CustomMessageBox.Show($"No se pudo mostrar el PDF de manera integrada.\nDetalle: {ex.Message}", "Visor de PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static RenderedDocument RenderDocument(string path)
        {
            // En lugar de depender del constructor con 'filePath', cargamos el archivo en
            // memoria y mantenemos el stream abierto mientras Pdfium lo usa.
            var documentStream = new MemoryStream(File.ReadAllBytes(path));
            // Pdfium reads from this stream for as long as the document lives, so the stream is
            // not disposed here. Ownership passes to RenderedDocument and then to _documentStream,
            // and DisposeDocument releases both.
            var document = PdfDocument.Load(documentStream);
            // If measuring or rendering fails, the document and its stream are disposed before the
            // exception goes on to LoadDocumentAsync.
            try
            {
                var isNarrowTicketDocument = IsNarrowTicketDocument(document);
                var pages = RenderPages(document);
                return new RenderedDocument(document, pages, documentStream, isNarrowTicketDocument);
            }
            catch
            {
                document.Dispose();
                documentStream.Dispose();
                throw;
            }
        }

        private static IReadOnlyList<BitmapSource> RenderPages(PdfDocument document)
        {
            var pages = new List<BitmapSource>(document.PageCount);
            for (var i = 0; i < document.PageCount; i++)
            {
                var (renderWidth, renderHeight) = CalculateRenderSize(
                    document.PageSizes.ElementAtOrDefault(i),
                    defaultScale: 2.0,
                    minWidth: 420,
                    maxWidth: 1280,
                    minHeight: 900,
                    maxHeight: 3200);

                using var image = document.Render(i, renderWidth, renderHeight, 144, 144, PdfRenderFlags.Annotations);
                pages.Add(ToBitmapSource(image));
            }
            return pages;
        }

        private static bool IsNarrowTicketDocument(PdfDocument document)
        {
            try
            {
                // 260 points is about 91.7 mm, so an 80 mm ticket (≈226.8 pt) counts. One narrow
                // page is enough to mark the whole document. If the sizes cannot be read, the
                // document counts as not narrow.
                return document.PageSizes.Any(size => size.Width > 0 && size.Width <= 260);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks a pixel size for a page given in points. Example: 612x792 gives a scale of
        /// max(2.0, 420/612, 900/792) = 2.0 and a cap of min(1280/612, 3200/792) ≈ 2.09, so the
        /// result is 1224x1584. An 80 mm ticket of 226x600 gives a scale of 2.0 under a cap of
        /// 5.33, so 452x1200.
        /// </summary>
        private static (int width, int height) CalculateRenderSize(
            SizeF size,
            double defaultScale,
            double minWidth,
            double maxWidth,
            double minHeight,
            double maxHeight)
        {
            // A page with no usable size still gets a placeholder size of 420x900 instead of a
            // zero or negative one.
            if (size.Width <= 0 || size.Height <= 0)
            {
                return ((int)minWidth, (int)minHeight);
            }

            var scale = defaultScale;
            scale = Math.Max(scale, minWidth / size.Width);
            scale = Math.Max(scale, minHeight / size.Height);

            var maxScale = double.PositiveInfinity;
            maxScale = Math.Min(maxScale, maxWidth / size.Width);
            maxScale = Math.Min(maxScale, maxHeight / size.Height);

            var finalScale = scale;
            // When the minimums and maximums conflict, the maximum wins, so a very long or wide
            // page is never rendered above 1280x3200.
            if (maxScale < scale && maxScale > 0)
            {
                finalScale = maxScale;
            }

            var width = (int)Math.Round(size.Width * finalScale);
            var height = (int)Math.Round(size.Height * finalScale);

            // The final clamp can change the aspect ratio. Stretch="Fill" in the page template
            // shows the bitmap at exactly this pixel size.
            width = (int)Math.Max(minWidth, Math.Min(maxWidth, width));
            height = (int)Math.Max(minHeight, Math.Min(maxHeight, height));

            return (width, height);
        }

        private static BitmapSource ToBitmapSource(System.Drawing.Image image)
        {
            using var ms = new MemoryStream();
            image.Save(ms, ImageFormat.Png);
            ms.Position = 0;

            // OnLoad copies the pixels right away, so the bitmap still works after the using block
            // disposes ms. Freeze lets a bitmap built on the worker thread be shown by the UI
            // thread.
            var bitmap = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            bitmap.Freeze();
            return bitmap;
        }

        private void SetStatus(string message)
        {
            LblStatus.Text = message;
            LblStatus.Visibility = Visibility.Visible;
            ScrollContent.Visibility = Visibility.Collapsed;
        }

        private void DisposeDocument()
        {
            if (_document is not null)
            {
                _document.Dispose();
                _document = null;
            }
            // Liberar el stream asociado si está abierto
            if (_documentStream is not null)
            {
                _documentStream.Dispose();
                _documentStream = null;
            }
        }

        private void SetDocumentActionsEnabled(bool enabled)
        {
            BtnDownload.IsEnabled = enabled;
            BtnOpenExternal.IsEnabled = enabled;
            BtnFitWidth.IsEnabled = enabled;
            BtnZoomIn.IsEnabled = enabled;
            BtnZoomOut.IsEnabled = enabled;
            ZoomSlider.IsEnabled = enabled;
        }

        private void ApplyZoom(double zoom, bool updateSlider = true)
        {
            // Limitar zoom entre 50% y 350%
            var clampedZoom = Math.Max(0.5, Math.Min(3.5, zoom));
            _zoom = clampedZoom;

            if (updateSlider)
            {
                // Setting Value raises ValueChanged. The flag stops that event from calling
                // ApplyZoom again with the rounded slider value.
                _suppressZoomChange = true;
                ZoomSlider.Value = Math.Round(clampedZoom * 100.0);
                _suppressZoomChange = false;
            }

            if (ItemsPages == null)
            {
                return;
            }

            // LayoutTransform, unlike RenderTransform, changes the measured size, so the
            // scrollbars follow the zoom.
            ItemsPages.LayoutTransform = new ScaleTransform(clampedZoom, clampedZoom);
            UpdateZoomLabel();
        }

        private void UpdateZoomLabel()
        {
            LblZoom.Text = $"{Math.Round(_zoom * 100)}%";
        }

        private void ZoomSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressZoomChange)
            {
                return;
            }

            // The slider works in percent and the zoom in a factor: 125 becomes 1.25.
            ApplyZoom(e.NewValue / 100.0, updateSlider: false);
        }

        private void BtnZoomOut_OnClick(object sender, RoutedEventArgs e)
        {
            // Steps of 10 percentage points. ApplyZoom keeps the result between 0.5 and 3.5.
            ApplyZoom(_zoom - 0.1, updateSlider: true);
        }

        private void BtnZoomIn_OnClick(object sender, RoutedEventArgs e)
        {
            ApplyZoom(_zoom + 0.1, updateSlider: true);
        }

        private void BtnFitWidth_OnClick(object sender, RoutedEventArgs e)
        {
            TryFitToWidth();
        }

        private bool TryFitToWidth()
        {
            double viewportWidth = ScrollContent.ViewportWidth;
            if (double.IsNaN(viewportWidth) || viewportWidth <= 0)
            {
                viewportWidth = ScrollContent.ActualWidth;
            }

            // Esperar a que el viewport tenga tamaño real para evitar ajustes incorrectos
            if (viewportWidth <= 0 || _basePageWidth <= 0)
            {
                // Removing first means repeated failed attempts leave a single subscription, not
                // one per call.
                ScrollContent.LayoutUpdated -= OnScrollContentLayoutUpdated;
                ScrollContent.LayoutUpdated += OnScrollContentLayoutUpdated;
                return false;
            }

            // Restar padding horizontal del ScrollViewer (15px izq + 15px der)
            const double horizontalPadding = 30.0;
            // Example: a 930 px viewport gives 900 px available. A page rendered at 1224 px then
            // gives 900/1224 ≈ 0.735, so the slider shows 74.
            var availableWidth = viewportWidth - horizontalPadding;
            var fitZoom = availableWidth / _basePageWidth;
            // Narrow tickets are never enlarged past 100%, but can shrink to fit a small window.
            if (_isNarrowTicketDocument)
            {
                // Un micro ticket de 80mm ya debe leerse completo al abrir.
                // No lo agrandamos a más del 100%; si la ventana es chica, queda
                // ligeramente menor para no cortar izquierda/derecha.
                fitZoom = Math.Min(fitZoom, 1.0);
            }

            ApplyZoom(fitZoom, updateSlider: true);
            ScrollContent.LayoutUpdated -= OnScrollContentLayoutUpdated; // Liberar evento si estaba suscrito
            return true;
        }

        private void OnScrollContentLayoutUpdated(object? sender, EventArgs e)
        {
            // Runs on every layout pass until the viewport has a real width. After that the
            // handler is removed, so the bookmark scroll is scheduled at most once from here.
            if (TryFitToWidth())
            {
                // Ya medido: ya no necesitamos intentar más mediciones.
                ScrollContent.LayoutUpdated -= OnScrollContentLayoutUpdated;
                // Si se difirió el scroll al marcador para aguardar el ajuste de ancho,
                // ahora que el zoom ya quedó aplicado lo ejecutamos sobre el layout final.
                if (_bookmarkPageIndex.HasValue)
                {
                    ScheduleBookmarkScroll();
                }
            }
        }

        /// <summary>
        /// Resuelve la página de apertura a partir del título de marcador indicado.
        /// Devuelve null si no hay marcador o la página no existe en el documento.
        /// </summary>
        private int? ResolveInitialBookmarkPage()
        {
            if (string.IsNullOrWhiteSpace(InitialBookmarkTitle) || _document == null)
                return null;

            try
            {
                var flattened = new List<(string Title, int PageIndex)>();
                FlattenBookmarks(_document.Bookmarks, flattened);
                var pageIndex = Helpers.ManualBookmarks.FindPageIndex(flattened, InitialBookmarkTitle);
                // A bookmark pointing outside the document is treated as no bookmark, as is any
                // error while reading bookmarks.
                return pageIndex.HasValue && pageIndex.Value >= 0 && pageIndex.Value < _document.PageCount
                    ? pageIndex
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void FlattenBookmarks(IEnumerable<PdfBookmark> bookmarks, List<(string Title, int PageIndex)> into)
        {
            foreach (var bookmark in bookmarks)
            {
                // Pre-order, depth first: a parent comes before its children, in document order.
                // Null titles become empty strings so the search never gets null.
                into.Add((bookmark.Title ?? string.Empty, bookmark.PageIndex));
                FlattenBookmarks(bookmark.Children, into);
            }
        }

        /// <summary>
        /// Difiere el scroll al marcador hasta que el ItemsControl generó los contenedores
        /// de página (recién después del primer layout).
        /// </summary>
        private void ScheduleBookmarkScroll()
        {
            // ContextIdle runs after pending layout and render work, when ItemsControl has created
            // the page containers.
            Dispatcher.BeginInvoke(new Action(ScrollToBookmarkPage), DispatcherPriority.ContextIdle);
        }

        private void ScrollToBookmarkPage()
        {
            if (_bookmarkPageIndex is not int pageIndex)
                return;
            // Clearing the index first means later layout passes or button clicks never jump back
            // to the bookmark.
            _bookmarkPageIndex = null; // una sola vez

            // Forces layout so ContainerFromIndex returns a container and its position reflects
            // the current zoom.
            ScrollContent.UpdateLayout();
            if (ItemsPages.ItemContainerGenerator.ContainerFromIndex(pageIndex) is FrameworkElement container)
            {
                var targetOffset = container.TransformToAncestor(ScrollContent)
                    .Transform(new System.Windows.Point(0, 0));
                // The transformed point is relative to the visible area, so it is added to the
                // current offset to get an absolute offset.
                ScrollContent.ScrollToVerticalOffset(ScrollContent.VerticalOffset + targetOffset.Y);
            }
        }

        private void BtnDownload_OnClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetReadyPdfPath("descargar", out var pdfPath))
            {
                return;
            }

            var saveDialog = ExportPathHelper.CreateSaveDialog(
                "Descargar PDF",
                "Archivos PDF (*.pdf)|*.pdf",
                "pdf",
                GetSuggestedFileName(pdfPath),
                Environment.SpecialFolder.MyDocuments);

            if (saveDialog.ShowDialog() == true)
            {
                if (!ExportPathHelper.TryValidatePath(saveDialog.FileName, out var safeFilePath, out var error))
                {
                    CustomMessageBox.Show(error!, "Descargar PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                try
                {
                    // Copies the file on disk, not the in-memory copy that is being shown.
                    File.Copy(pdfPath, safeFilePath, overwrite: true);
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show($"No se pudo descargar el PDF.\nDetalle: {ex.Message}", "Descargar PDF", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnOpenExternal_OnClick(object sender, RoutedEventArgs e)
        {
            if (!TryGetReadyPdfPath("abrir", out var pdfPath))
            {
                return;
            }

            OpenPdfExternally(pdfPath);
        }

        private bool TryGetReadyPdfPath(string accion, out string pdfPath)
        {
            // While the path provider is still running, _pdfPath is unset, so saving and opening
            // are refused with a message.
            pdfPath = _pdfPath ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(pdfPath))
            {
                return true;
            }

            CustomMessageBox.Show(
                $"El documento todavía se está preparando. Esperá un momento para {accion} el PDF.",
                "Visor de PDF",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        private static string GetSuggestedFileName(string pdfPath)
        {
            var fileName = Path.GetFileName(pdfPath);
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            var lastHyphen = baseName.LastIndexOf('-');
            // Greater than zero, so a name that starts with a hyphen is kept as it is.
            if (lastHyphen > 0)
            {
                var suffix = baseName[(lastHyphen + 1)..];
                // Drops a trailing 32-hex-digit segment from the name, so a file named like
                // "Reporte-<32 hex digits>.pdf" is suggested as "Reporte.pdf".
                if (suffix.Length == 32 && suffix.All(Uri.IsHexDigit))
                {
                    return baseName[..lastHyphen] + extension;
                }
            }

            return fileName;
        }

        private void OpenPdfExternally(string pdfPath)
        {
            try
            {
                if (!File.Exists(pdfPath))
                {
                    CustomMessageBox.Show("No encontramos el archivo para abrirlo con tu visor predeterminado.", "Abrir PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // On .NET 6 UseShellExecute defaults to false. It has to be true to open the file
                // with the app associated with .pdf.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfPath)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo abrir el PDF con el visor predeterminado.\nDetalle: {ex.Message}", "Abrir PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Holds the render output until the UI thread takes ownership of it. Dispose is used only
        /// when that handover does not happen.
        /// </summary>
        private sealed class RenderedDocument : IDisposable
        {
            public RenderedDocument(PdfDocument document, IReadOnlyList<BitmapSource> pages, Stream sourceStream, bool isNarrowTicketDocument)
            {
                Document = document;
                Pages = pages;
                SourceStream = sourceStream;
                IsNarrowTicketDocument = isNarrowTicketDocument;
            }

            public PdfDocument Document { get; }
            public IReadOnlyList<BitmapSource> Pages { get; }
            public Stream SourceStream { get; }
            public bool IsNarrowTicketDocument { get; }

            public void Dispose()
            {
                Document.Dispose();
                SourceStream.Dispose();
            }
        }
    }
}
