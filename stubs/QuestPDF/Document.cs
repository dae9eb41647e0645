// Stand-in for QuestPDF: Document.Create, pages and GeneratePdf. Pages are laid out (content split
// across as many pages as it needs, header and footer on each) and written as a PDF by PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = new();

        private Document()
        {
        }

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        internal void AddPage(PageDescriptor page) => _pages.Add(page);

        public byte[] GeneratePdf()
        {
            using var stream = new MemoryStream();
            GeneratePdf(stream);
            return stream.ToArray();
        }

        public void GeneratePdf(string filePath)
        {
            using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            GeneratePdf(stream);
        }

        public void GeneratePdf(Stream stream)
        {
            Resolver.EnsureInstalled();
            using var pdf = new PdfDocument();
            using var measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
            var ctx = new RenderContext { Measure = measure };
            var laidOut = new List<(PageDescriptor Page, float Height, Element Content)>();
            foreach (var page in _pages)
                laidOut.AddRange(page.Paginate(ctx, laidOut.Count));
            ctx.TotalPages = laidOut.Count;
            for (var i = 0; i < laidOut.Count; i++)
            {
                var (page, height, content) = laidOut[i];
                var pdfPage = pdf.AddPage();
                pdfPage.Width = XUnit.FromPoint(page.Width);
                pdfPage.Height = XUnit.FromPoint(height);
                using var graphics = XGraphics.FromPdfPage(pdfPage);
                ctx.Graphics = graphics;
                ctx.PageNumber = i + 1;
                page.Draw(ctx, height, content);
            }
            ctx.Graphics = null;
            pdf.Save(stream, false);
        }
    }

    public static class DocumentExtensions
    {
        public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((Document)document).AddPage(page);
        }
    }

    public class PageDescriptor
    {
        private readonly ContainerElement _header = new(), _content = new(), _footer = new();
        private float _marginLeft, _marginTop, _marginRight, _marginBottom;
        private float _height = PageSizes.A4.Height;
        private bool _continuous;
        private string? _color;
        private Func<TextStyle, TextStyle> _style = s => s;

        internal float Width { get; private set; } = PageSizes.A4.Width;

        public void Size(PageSize pageSize)
        {
            Width = pageSize.Width;
            _height = pageSize.Height;
            _continuous = false;
        }

        public void Size(float width, float height, Unit unit = Unit.Point) => Size(new PageSize(width, height, unit));

        /// <summary>A page as wide as given and as tall as its content (one long page, as for receipts).</summary>
        public void ContinuousSize(float width, Unit unit = Unit.Point)
        {
            Width = width.ToPoints(unit);
            _continuous = true;
        }

        public void Margin(float value, Unit unit = Unit.Point)
            => _marginLeft = _marginTop = _marginRight = _marginBottom = value.ToPoints(unit);

        public void MarginHorizontal(float value, Unit unit = Unit.Point) => _marginLeft = _marginRight = value.ToPoints(unit);

        public void MarginVertical(float value, Unit unit = Unit.Point) => _marginTop = _marginBottom = value.ToPoints(unit);

        public void MarginLeft(float value, Unit unit = Unit.Point) => _marginLeft = value.ToPoints(unit);

        public void MarginTop(float value, Unit unit = Unit.Point) => _marginTop = value.ToPoints(unit);

        public void MarginRight(float value, Unit unit = Unit.Point) => _marginRight = value.ToPoints(unit);

        public void MarginBottom(float value, Unit unit = Unit.Point) => _marginBottom = value.ToPoints(unit);

        public void PageColor(string color) => _color = color;

        public void DefaultTextStyle(TextStyle style) => _style = _ => style;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler;

        public IContainer Header() => _header;

        public IContainer Content() => _content;

        public IContainer Footer() => _footer;

        private T Styled<T>(RenderContext ctx, Func<T> action)
        {
            var saved = ctx.Style;
            ctx.Style = _style(TextStyle.Default).Over(saved);
            try { return action(); }
            finally { ctx.Style = saved; }
        }

        private float InnerWidth => Math.Max(0, Width - _marginLeft - _marginRight);

        internal IEnumerable<(PageDescriptor, float, Element)> Paginate(RenderContext ctx, int pagesBefore) => Styled(ctx, () =>
        {
            var pages = new List<(PageDescriptor, float, Element)>();
            ctx.PageNumber = pagesBefore + 1;
            var header = _header.Measure(ctx, InnerWidth, float.PositiveInfinity).Height;
            var footer = _footer.Measure(ctx, InnerWidth, float.PositiveInfinity).Height;
            if (_continuous)
            {
                var content = _content.Measure(ctx, InnerWidth, float.PositiveInfinity).Height;
                pages.Add((this, _marginTop + header + content + footer + _marginBottom, _content));
                return pages;
            }
            var room = Math.Max(1, _height - _marginTop - _marginBottom - header - footer);
            Element? rest = _content;
            while (rest is not null)
            {
                ctx.PageNumber = pagesBefore + pages.Count + 1;
                var (head, tail) = rest.Split(ctx, InnerWidth, room);
                // What does not fit even on an empty page is put on a page of its own and cut off there.
                if (head is null)
                    (head, tail) = (rest, null);
                // QuestPDF stops with a DocumentLayoutException for content that cannot fit on an
                // empty page, rather than clipping it onto a page of its own as here.
                pages.Add((this, _height, head));
                rest = tail;
            }
            return pages;
        });

        internal void Draw(RenderContext ctx, float height, Element content) => Styled(ctx, () =>
        {
            var g = ctx.Graphics!;
            if (_color is not null)
                g.DrawRectangle(new XSolidBrush(Elements.Colors.Parse(_color)), 0, 0, Width, height);
            var header = _header.Measure(ctx, InnerWidth, float.PositiveInfinity).Height;
            var footer = _footer.Measure(ctx, InnerWidth, float.PositiveInfinity).Height;
            _header.Draw(ctx, _marginLeft, _marginTop, InnerWidth, header);
            var room = height - _marginTop - _marginBottom - header - footer;
            var state = g.Save();
            g.IntersectClip(new XRect(_marginLeft, _marginTop + header, InnerWidth, Math.Max(0, room)));
            content.Draw(ctx, _marginLeft, _marginTop + header, InnerWidth, Math.Max(0, Math.Min(room, content.Measure(ctx, InnerWidth, room).Height)));
            g.Restore(state);
            _footer.Draw(ctx, _marginLeft, height - _marginBottom - footer, InnerWidth, footer);
            return 0;
        });
    }
}
