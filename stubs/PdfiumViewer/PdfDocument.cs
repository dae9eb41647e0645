// Stand-in for PdfiumViewer: PdfDocument loads a PDF, tells its pages and their sizes (points), renders
// a page to an image through PDFtoImage (pdfium) and reads the bookmarks with PDFsharp.
using System.Collections.ObjectModel;
using System.Drawing;
using PDFtoImage;

namespace PdfiumViewer
{
    [Flags]
    public enum PdfRenderFlags
    {
        None = 0,
        Annotations = 1,
        /// <summary>
        /// Render never reads this flag, so a render for printing looks like a screen render.
        /// PdfiumViewer passes it on to pdfium.
        /// </summary>
        ForPrinting = 2,
        Grayscale = 4
    }

    public class PdfBookmark
    {
        public string? Title { get; set; }

        public int PageIndex { get; set; }

        public PdfBookmarkCollection Children { get; } = new();
    }

    public class PdfBookmarkCollection : Collection<PdfBookmark>
    {
    }

    public class PdfDocument : IDisposable
    {
        private readonly byte[] _data;
        private PdfBookmarkCollection? _bookmarks;

        private PdfDocument(byte[] data)
        {
            _data = data;
            PageSizes = new ReadOnlyCollection<SizeF>(Conversion.GetPageSizes(_data).ToList());
        }

        public static PdfDocument Load(string path) => new(File.ReadAllBytes(path));

        public static PdfDocument Load(Stream stream)
        {
            using var copy = new MemoryStream();
            if (stream.CanSeek) stream.Position = 0;
            stream.CopyTo(copy);
            return new PdfDocument(copy.ToArray());
        }

        public int PageCount => PageSizes.Count;

        /// <summary>Each page's size in points.</summary>
        public IList<SizeF> PageSizes { get; }

        public PdfBookmarkCollection Bookmarks => _bookmarks ??= ReadBookmarks();

        /// <summary>Renders the page stretched to <paramref name="width"/>×<paramref name="height"/> pixels.</summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
        {
            if (page < 0 || page >= PageCount)
                throw new ArgumentOutOfRangeException(nameof(page));
            var options = new RenderOptions(
                Dpi: (int)Math.Round(Math.Max(dpiX, dpiY)),
                Width: width,
                Height: height,
                WithAnnotations: flags.HasFlag(PdfRenderFlags.Annotations),
                WithAspectRatio: false,
                Grayscale: flags.HasFlag(PdfRenderFlags.Grayscale));
            using var png = new MemoryStream();
            Conversion.SavePng(png, _data, page, options: options);
            png.Position = 0;
            using var decoded = new Bitmap(png);
            var image = new Bitmap(decoded);
            image.SetResolution(dpiX, dpiY);
            return image;
        }

        private PdfBookmarkCollection ReadBookmarks()
        {
            var result = new PdfBookmarkCollection();
            try
            {
                using var document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(_data), PdfSharp.Pdf.IO.PdfDocumentOpenMode.ReadOnly);
                var pages = document.Pages.Cast<PdfSharp.Pdf.PdfPage>().ToList();
                void Add(PdfSharp.Pdf.PdfOutlineCollection outlines, PdfBookmarkCollection into)
                {
                    foreach (var outline in outlines)
                    {
                        var bookmark = new PdfBookmark
                        {
                            Title = outline.Title,
                            PageIndex = outline.DestinationPage is null ? -1 : pages.IndexOf(outline.DestinationPage)
                        };
                        into.Add(bookmark);
                        if (outline.HasChildren)
                            Add(outline.Outlines, bookmark.Children);
                    }
                }
                Add(document.Outlines, result);
            }
            catch (Exception ex) when (ex is PdfSharp.Pdf.IO.PdfReaderException or InvalidOperationException or NotImplementedException)
            {
                // A PDF whose outline PDFsharp cannot read is shown without bookmarks.
            }
            return result;
        }

        /// <summary>
        /// This stub holds only the PDF's bytes, so Dispose frees nothing. PdfiumViewer's Dispose
        /// closes the native pdfium document.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
