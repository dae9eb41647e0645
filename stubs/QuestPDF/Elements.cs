// Stand-in for QuestPDF: the layout elements behind the fluent calls. Each element measures itself in the
// space offered, draws itself through PDFsharp, and columns and tables split across pages.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal readonly record struct Size(float Width, float Height);

    internal sealed class RenderContext
    {
        public required XGraphics Measure { get; init; }
        public XGraphics? Graphics { get; set; }
        public int PageNumber { get; set; }
        public int TotalPages { get; set; }
        public TextStyle Style { get; set; } = TextStyle.Default;
    }

    internal abstract class Element
    {
        internal const float Epsilon = 0.01f;

        /// <summary>The size the element takes within <paramref name="width"/>; its height may pass <paramref name="height"/>.</summary>
        internal abstract Size Measure(RenderContext ctx, float width, float height);

        internal abstract void Draw(RenderContext ctx, float x, float y, float width, float height);

        /// <summary>The part that fits in <paramref name="height"/> and the part left for the next page.</summary>
        internal virtual (Element? Head, Element? Tail) Split(RenderContext ctx, float width, float height)
            => Measure(ctx, width, height).Height <= height + Epsilon ? (this, null) : (null, this);
    }

    internal sealed class EmptyElement : Element
    {
        internal static readonly EmptyElement Instance = new();

        internal override Size Measure(RenderContext ctx, float width, float height) => new(0, 0);

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
        }
    }

    /// <summary>An element that holds one child and is itself the container the fluent calls write into.</summary>
    internal class ContainerElement : Element, IContainer
    {
        internal Element Child { get; set; } = EmptyElement.Instance;

        internal override Size Measure(RenderContext ctx, float width, float height) => Child.Measure(ctx, width, height);

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
            => Child.Draw(ctx, x, y, width, height);

        internal override (Element? Head, Element? Tail) Split(RenderContext ctx, float width, float height)
        {
            var (head, tail) = Child.Split(ctx, width, height);
            return (head is null ? null : WithChild(head), tail is null ? null : WithChild(tail));
        }

        /// <summary>A copy of this element around another child (the two halves of a split).</summary>
        internal ContainerElement WithChild(Element child)
        {
            var copy = (ContainerElement)MemberwiseClone();
            copy.Child = child;
            return copy;
        }
    }

    internal sealed class PaddingElement : ContainerElement
    {
        internal float Left, Top, Right, Bottom;

        internal override Size Measure(RenderContext ctx, float width, float height)
        {
            var size = Child.Measure(ctx, Math.Max(0, width - Left - Right), Math.Max(0, height - Top - Bottom));
            return new(size.Width + Left + Right, size.Height + Top + Bottom);
        }

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
            => Child.Draw(ctx, x + Left, y + Top, Math.Max(0, width - Left - Right), Math.Max(0, height - Top - Bottom));

        internal override (Element? Head, Element? Tail) Split(RenderContext ctx, float width, float height)
        {
            if (Measure(ctx, width, height).Height <= height + Epsilon)
                return (this, null);
            var (head, tail) = Child.Split(ctx, Math.Max(0, width - Left - Right), height - Top - Bottom);
            return (head is null ? null : WithChild(head), tail is null ? null : WithChild(tail));
        }
    }

    /// <summary>Background, border and rounded corners around the child.</summary>
    internal sealed class BoxElement : ContainerElement
    {
        internal string? Background;
        internal string BorderColor = "#000000";
        internal float BorderLeft, BorderTop, BorderRight, BorderBottom;
        internal float Radius;

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var g = ctx.Graphics!;
            if (Background is not null)
            {
                var brush = new XSolidBrush(Colors.Parse(Background));
                if (Radius > 0)
                    g.DrawRoundedRectangle(brush, x, y, width, height, Radius * 2, Radius * 2);
                else
                    g.DrawRectangle(brush, x, y, width, height);
            }
            Child.Draw(ctx, x, y, width, height);
            var color = Colors.Parse(BorderColor);
            if (Radius > 0 && BorderLeft > 0 && BorderLeft == BorderTop && BorderTop == BorderRight && BorderRight == BorderBottom)
            {
                g.DrawRoundedRectangle(new XPen(color, BorderLeft), x, y, width, height, Radius * 2, Radius * 2);
                return;
            }
            if (BorderTop > 0) g.DrawRectangle(new XSolidBrush(color), x, y, width, BorderTop);
            if (BorderBottom > 0) g.DrawRectangle(new XSolidBrush(color), x, y + height - BorderBottom, width, BorderBottom);
            if (BorderLeft > 0) g.DrawRectangle(new XSolidBrush(color), x, y, BorderLeft, height);
            if (BorderRight > 0) g.DrawRectangle(new XSolidBrush(color), x + width - BorderRight, y, BorderRight, height);
        }
    }

    /// <summary>Width and height limits (Width, Height, Min*, Max*).</summary>
    internal sealed class ConstrainedElement : ContainerElement
    {
        internal float? MinWidth, MaxWidth, MinHeight, MaxHeight;

        internal override Size Measure(RenderContext ctx, float width, float height)
        {
            var innerWidth = Math.Min(width, MaxWidth ?? width);
            var innerHeight = Math.Min(height, MaxHeight ?? height);
            var size = Child.Measure(ctx, innerWidth, innerHeight);
            var w = Math.Min(width, Math.Max(size.Width, MinWidth ?? 0));
            if (MaxWidth is not null) w = Math.Min(w, MaxWidth.Value);
            var h = Math.Max(size.Height, MinHeight ?? 0);
            if (MaxHeight is not null) h = Math.Min(h, MaxHeight.Value);
            return new(w, h);
        }

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var w = Math.Min(width, MaxWidth ?? width);
            var h = Math.Min(height, MaxHeight ?? height);
            Child.Draw(ctx, x, y, w, h);
        }

        internal override (Element? Head, Element? Tail) Split(RenderContext ctx, float width, float height)
            => Measure(ctx, width, height).Height <= height + Epsilon ? (this, null) : (null, this);
    }

    internal enum HAlign { None, Left, Center, Right }

    internal enum VAlign { None, Top, Middle, Bottom }

    /// <summary>Places the child at its own size inside the space it gets.</summary>
    internal sealed class AlignmentElement : ContainerElement
    {
        internal HAlign Horizontal;
        internal VAlign Vertical;

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var size = Child.Measure(ctx, width, height);
            var w = Horizontal == HAlign.None ? width : Math.Min(width, size.Width);
            var h = Vertical == VAlign.None ? height : Math.Min(height, size.Height);
            var dx = Horizontal switch { HAlign.Center => (width - w) / 2, HAlign.Right => width - w, _ => 0 };
            var dy = Vertical switch { VAlign.Middle => (height - h) / 2, VAlign.Bottom => height - h, _ => 0 };
            Child.Draw(ctx, x + dx, y + dy, w, h);
        }
    }

    /// <summary>Takes the whole width offered (ExtendHorizontal).</summary>
    internal sealed class ExtendElement : ContainerElement
    {
        internal override Size Measure(RenderContext ctx, float width, float height)
            => new(width, Child.Measure(ctx, width, height).Height);
    }

    /// <summary>Never splits: the child moves whole to the next page (ShowEntire).</summary>
    internal sealed class ShowEntireElement : ContainerElement
    {
        internal override (Element? Head, Element? Tail) Split(RenderContext ctx, float width, float height)
            => Measure(ctx, width, height).Height <= height + Epsilon ? (this, null) : (null, this);
    }

    /// <summary>Sets the default text style for every text inside.</summary>
    internal sealed class DefaultTextStyleElement : ContainerElement
    {
        internal required Func<TextStyle, TextStyle> Style;

        private T With<T>(RenderContext ctx, Func<T> action)
        {
            var saved = ctx.Style;
            ctx.Style = Style(TextStyle.Default).Over(saved);
            try { return action(); }
            finally { ctx.Style = saved; }
        }

        internal override Size Measure(RenderContext ctx, float width, float height)
            => With(ctx, () => Child.Measure(ctx, width, height));

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
            => With(ctx, () => { Child.Draw(ctx, x, y, width, height); return 0; });

        internal override (Element? Head, Element? Tail) Split(RenderContext ctx, float width, float height)
            => With(ctx, () => base.Split(ctx, width, height));
    }

    internal sealed class LineElement : Element
    {
        internal float Thickness;
        internal string Color = "#000000";

        internal override Size Measure(RenderContext ctx, float width, float height) => new(width, Thickness);

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
            => ctx.Graphics!.DrawRectangle(new XSolidBrush(Colors.Parse(Color)), x, y, width, Thickness);
    }

    internal sealed class ColumnElement : Element
    {
        internal List<Element> Items { get; init; } = new();
        internal float Spacing;

        internal override Size Measure(RenderContext ctx, float width, float height)
        {
            float w = 0, h = 0;
            var count = 0;
            foreach (var item in Items)
            {
                var size = item.Measure(ctx, width, float.PositiveInfinity);
                if (count++ > 0 && size.Height > 0) h += Spacing;
                w = Math.Max(w, size.Width);
                h += size.Height;
            }
            return new(w, h);
        }

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var top = y;
            var count = 0;
            foreach (var item in Items)
            {
                var size = item.Measure(ctx, width, float.PositiveInfinity);
                if (count++ > 0 && size.Height > 0) top += Spacing;
                item.Draw(ctx, x, top, width, size.Height);
                top += size.Height;
            }
        }

        internal override (Element? Head, Element? Tail) Split(RenderContext ctx, float width, float height)
        {
            var head = new ColumnElement { Spacing = Spacing };
            float used = 0;
            for (var i = 0; i < Items.Count; i++)
            {
                var gap = head.Items.Count > 0 ? Spacing : 0;
                var size = Items[i].Measure(ctx, width, float.PositiveInfinity);
                if (used + gap + size.Height <= height + Epsilon)
                {
                    head.Items.Add(Items[i]);
                    used += gap + size.Height;
                    continue;
                }
                var (part, rest) = Items[i].Split(ctx, width, height - used - gap);
                if (part is not null)
                    head.Items.Add(part);
                var tail = new ColumnElement { Spacing = Spacing };
                if (rest is not null)
                    tail.Items.Add(rest);
                tail.Items.AddRange(Items.Skip(i + 1));
                return (head.Items.Count > 0 ? head : null, tail);
            }
            return (this, null);
        }
    }

    internal enum RowItemKind { Relative, Constant, Auto }

    /// <summary>
    /// RowElement does not override Split, so a row taller than the room left moves to the next
    /// page whole, and is clipped if it cannot fit even there. QuestPDF's Row can carry its items
    /// across pages.
    /// </summary>
    internal sealed class RowElement : Element
    {
        internal List<(RowItemKind Kind, float Size, ContainerElement Content)> Items { get; } = new();
        internal float Spacing;

        private float[] Widths(RenderContext ctx, float width)
        {
            var widths = new float[Items.Count];
            var free = width - Spacing * Math.Max(0, Items.Count - 1);
            for (var i = 0; i < Items.Count; i++)
            {
                var (kind, size, content) = Items[i];
                if (kind == RowItemKind.Constant) widths[i] = size;
                else if (kind == RowItemKind.Auto) widths[i] = content.Measure(ctx, Math.Max(0, free), float.PositiveInfinity).Width;
                if (kind != RowItemKind.Relative) free -= widths[i];
            }
            var total = Items.Where(i => i.Kind == RowItemKind.Relative).Sum(i => i.Size);
            for (var i = 0; i < Items.Count; i++)
                if (Items[i].Kind == RowItemKind.Relative)
                    widths[i] = total > 0 ? Math.Max(0, free) * Items[i].Size / total : 0;
            return widths;
        }

        internal override Size Measure(RenderContext ctx, float width, float height)
        {
            var widths = Widths(ctx, width);
            float h = 0;
            for (var i = 0; i < Items.Count; i++)
                h = Math.Max(h, Items[i].Content.Measure(ctx, widths[i], height).Height);
            var used = widths.Sum() + Spacing * Math.Max(0, Items.Count - 1);
            var anyRelative = Items.Any(i => i.Kind == RowItemKind.Relative);
            return new(anyRelative ? width : Math.Min(width, used), h);
        }

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var widths = Widths(ctx, width);
            var left = x;
            for (var i = 0; i < Items.Count; i++)
            {
                Items[i].Content.Draw(ctx, left, y, widths[i], height);
                left += widths[i] + Spacing;
            }
        }
    }

    internal sealed class TableCellElement : ContainerElement, QuestPDF.Fluent.ITableCellContainer
    {
        internal int ColumnSpan = 1;
        internal int RowSpan = 1;
        internal int? Row, Column;
        internal int PlacedRow, PlacedColumn;
    }

    internal sealed class TableElement : Element
    {
        internal List<(bool Relative, float Size)> Columns { get; init; } = new();
        internal List<TableCellElement> Header { get; init; } = new();
        internal List<TableCellElement> Body { get; init; } = new();
        internal List<TableCellElement> Footer { get; init; } = new();

        private float[] ColumnWidths(float width)
        {
            var widths = new float[Columns.Count];
            var free = width - Columns.Where(c => !c.Relative).Sum(c => c.Size);
            var total = Columns.Where(c => c.Relative).Sum(c => c.Size);
            for (var i = 0; i < Columns.Count; i++)
                widths[i] = Columns[i].Relative ? (total > 0 ? Math.Max(0, free) * Columns[i].Size / total : 0) : Columns[i].Size;
            return widths;
        }

        /// <summary>Places cells left to right, top to bottom, where no explicit row or column is given.</summary>
        private int Place(List<TableCellElement> cells)
        {
            var taken = new HashSet<(int, int)>();
            int row = 0, column = 0, rows = 0;
            var count = Math.Max(1, Columns.Count);
            foreach (var cell in cells)
            {
                var span = Math.Min(cell.ColumnSpan, count);
                if (cell.Row is not null || cell.Column is not null)
                {
                    row = (cell.Row ?? row + 1) - 1;
                    column = (cell.Column ?? 1) - 1;
                }
                else
                {
                    while (column + span > count || Enumerable.Range(column, span).Any(c => taken.Contains((row, c))))
                    {
                        column++;
                        if (column + span > count) { column = 0; row++; }
                    }
                }
                cell.PlacedRow = row;
                cell.PlacedColumn = column;
                for (var r = row; r < row + cell.RowSpan; r++)
                    for (var c = column; c < column + span; c++)
                        taken.Add((r, c));
                rows = Math.Max(rows, row + cell.RowSpan);
                column += span;
            }
            return rows;
        }

        private float CellWidth(float[] widths, TableCellElement cell)
            => widths.Skip(cell.PlacedColumn).Take(cell.ColumnSpan).Sum();

        private float[] RowHeights(RenderContext ctx, List<TableCellElement> cells, float[] widths)
        {
            var heights = new float[Place(cells)];
            foreach (var cell in cells.Where(c => c.RowSpan == 1))
                heights[cell.PlacedRow] = Math.Max(heights[cell.PlacedRow], cell.Measure(ctx, CellWidth(widths, cell), float.PositiveInfinity).Height);
            foreach (var cell in cells.Where(c => c.RowSpan > 1))
            {
                var need = cell.Measure(ctx, CellWidth(widths, cell), float.PositiveInfinity).Height;
                var last = Math.Min(heights.Length - 1, cell.PlacedRow + cell.RowSpan - 1);
                var have = heights.Skip(cell.PlacedRow).Take(cell.RowSpan).Sum();
                if (need > have) heights[last] += need - have;
            }
            return heights;
        }

        private float DrawCells(RenderContext ctx, List<TableCellElement> cells, float[] widths, float x, float y)
        {
            var heights = RowHeights(ctx, cells, widths);
            foreach (var cell in cells)
            {
                var left = x + widths.Take(cell.PlacedColumn).Sum();
                var top = y + heights.Take(cell.PlacedRow).Sum();
                cell.Draw(ctx, left, top, CellWidth(widths, cell), heights.Skip(cell.PlacedRow).Take(cell.RowSpan).Sum());
            }
            return heights.Sum();
        }

        internal override Size Measure(RenderContext ctx, float width, float height)
        {
            var widths = ColumnWidths(width);
            var h = RowHeights(ctx, Header, widths).Sum() + RowHeights(ctx, Body, widths).Sum() + RowHeights(ctx, Footer, widths).Sum();
            return new(width, h);
        }

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var widths = ColumnWidths(width);
            y += DrawCells(ctx, Header, widths, x, y);
            y += DrawCells(ctx, Body, widths, x, y);
            DrawCells(ctx, Footer, widths, x, y);
        }

        /// <summary>Splits between body rows; header and footer repeat on every page.</summary>
        internal override (Element? Head, Element? Tail) Split(RenderContext ctx, float width, float height)
        {
            if (Measure(ctx, width, height).Height <= height + Epsilon)
                return (this, null);
            var widths = ColumnWidths(width);
            var free = height - RowHeights(ctx, Header, widths).Sum() - RowHeights(ctx, Footer, widths).Sum();
            var heights = RowHeights(ctx, Body, widths);
            // A row group ends where no cell spans past it.
            var rows = 0;
            float used = 0;
            while (rows < heights.Length)
            {
                var end = rows + 1;
                while (Body.Any(c => c.PlacedRow < end && c.PlacedRow + c.RowSpan > end)) end++;
                var group = heights.Skip(rows).Take(end - rows).Sum();
                if (used + group > free + Epsilon) break;
                used += group;
                rows = end;
            }
            if (rows == 0)
                return (null, this);
            var head = new TableElement { Columns = Columns, Header = Header, Footer = Footer, Body = Body.Where(c => c.PlacedRow < rows).ToList() };
            var tail = new TableElement { Columns = Columns, Header = Header, Footer = Footer };
            foreach (var cell in Body.Where(c => c.PlacedRow >= rows))
            {
                var moved = (TableCellElement)cell.WithChild(cell.Child);
                if (moved.Row is not null) moved.Row -= rows;
                tail.Body.Add(moved);
            }
            return (head, tail);
        }
    }

    internal enum ImageScaling { FitWidth, FitHeight, FitArea }

    internal sealed class ImageElement : Element
    {
        internal required byte[] Data;
        internal ImageScaling Scaling = ImageScaling.FitWidth;
        private XImage? _image;

        private XImage Image => _image ??= Load(Data);

        /// <summary>
        /// PDFsharp reads JPEG, BMP and most PNGs; other images (palette or grey PNGs, GIF, WebP…)
        /// are decoded by SkiaSharp and handed over as a 32-bit PNG.
        /// </summary>
        private static XImage Load(byte[] data)
        {
            try
            {
                return XImage.FromStream(new MemoryStream(data));
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or NotImplementedException or ArgumentException)
            {
                using var decoded = SkiaSharp.SKBitmap.Decode(data) ?? throw new InvalidOperationException("Formato de imagen no reconocido.");
                using var rgba = decoded.Copy(SkiaSharp.SKColorType.Rgba8888) ?? decoded;
                using var encoded = rgba.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                return XImage.FromStream(new MemoryStream(encoded.ToArray()));
            }
        }

        internal override Size Measure(RenderContext ctx, float width, float height)
        {
            var ratio = (float)(Image.PixelWidth / (double)Math.Max(1, Image.PixelHeight));
            var byWidth = new Size(width, width / ratio);
            if (Scaling == ImageScaling.FitWidth || float.IsInfinity(height))
                return byWidth;
            var byHeight = new Size(height * ratio, height);
            return Scaling == ImageScaling.FitHeight || byHeight.Width <= width ? byHeight : byWidth;
        }

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var size = Measure(ctx, width, height);
            ctx.Graphics!.DrawImage(Image, x, y, Math.Min(width, size.Width), Math.Min(height, size.Height));
        }
    }

    /// <summary>An SVG of rectangles and straight-line paths (what QR code SVGs hold), scaled to fit.</summary>
    internal sealed class SvgElement : Element
    {
        private readonly double _width, _height;
        private readonly List<(string Fill, List<XPoint[]> Shapes)> _parts = new();

        /// <summary>
        /// Only rect and path elements are drawn, each with its own fill attribute, and black where
        /// that attribute is absent. Fills set on a group or through style, strokes, transforms,
        /// other shapes and the viewBox origin are not applied, unlike in an SVG renderer.
        /// </summary>
        internal SvgElement(string svg)
        {
            var doc = System.Xml.Linq.XDocument.Parse(svg);
            var root = doc.Root!;
            var viewBox = ((string?)root.Attribute("viewBox"))?.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            _width = viewBox is { Length: 4 } ? Number(viewBox[2]) : Number((string?)root.Attribute("width"));
            _height = viewBox is { Length: 4 } ? Number(viewBox[3]) : Number((string?)root.Attribute("height"));
            foreach (var node in root.Descendants())
            {
                var fill = (string?)node.Attribute("fill") ?? "#000000";
                if (fill == "none") continue;
                if (node.Name.LocalName == "rect")
                {
                    double x = Number((string?)node.Attribute("x")), y = Number((string?)node.Attribute("y"));
                    double w = Number((string?)node.Attribute("width")), h = Number((string?)node.Attribute("height"));
                    _parts.Add((fill, new() { new[] { new XPoint(x, y), new XPoint(x + w, y), new XPoint(x + w, y + h), new XPoint(x, y + h) } }));
                }
                else if (node.Name.LocalName == "path")
                    _parts.Add((fill, PathShapes((string?)node.Attribute("d") ?? string.Empty)));
            }
        }

        private static double Number(string? text)
            => double.TryParse(new string((text ?? "0").TakeWhile(c => char.IsDigit(c) || c is '.' or '-').ToArray()),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;

        private static List<XPoint[]> PathShapes(string d)
        {
            var shapes = new List<XPoint[]>();
            var points = new List<XPoint>();
            // Only the M, L, H, V and Z commands and their lowercase forms are read, so curves and
            // arcs are not drawn as such. Every subpath of three or more points is filled as a
            // closed polygon, even without Z.
            var tokens = System.Text.RegularExpressions.Regex.Matches(d, @"[MmLlHhVvZz]|-?\d*\.?\d+(?:[eE]-?\d+)?").Select(m => m.Value).ToList();
            double x = 0, y = 0;
            var command = 'M';
            for (var i = 0; i < tokens.Count;)
            {
                if (char.IsLetter(tokens[i][0]))
                {
                    command = tokens[i++][0];
                    if (command is 'Z' or 'z')
                    {
                        if (points.Count > 2) shapes.Add(points.ToArray());
                        points = new List<XPoint>();
                    }
                    continue;
                }
                double Next() => double.Parse(tokens[i++], System.Globalization.CultureInfo.InvariantCulture);
                switch (command)
                {
                    case 'M': case 'L': x = Next(); y = Next(); break;
                    case 'm': case 'l': x += Next(); y += Next(); break;
                    case 'H': x = Next(); break;
                    case 'h': x += Next(); break;
                    case 'V': y = Next(); break;
                    case 'v': y += Next(); break;
                    default: i++; continue;
                }
                if (command is 'M' or 'm' && points.Count > 2) { shapes.Add(points.ToArray()); points = new List<XPoint>(); }
                points.Add(new XPoint(x, y));
                if (command == 'M') command = 'L';
                else if (command == 'm') command = 'l';
            }
            if (points.Count > 2) shapes.Add(points.ToArray());
            return shapes;
        }

        internal override Size Measure(RenderContext ctx, float width, float height)
        {
            var ratio = _width / Math.Max(1e-6, _height);
            var w = float.IsInfinity(height) ? width : (float)Math.Min(width, height * ratio);
            return new(w, (float)(w / ratio));
        }

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var size = Measure(ctx, width, height);
            var scale = size.Width / _width;
            var g = ctx.Graphics!;
            foreach (var (fill, shapes) in _parts)
            {
                var brush = new XSolidBrush(Colors.Parse(fill));
                foreach (var shape in shapes)
                    g.DrawPolygon(brush, shape.Select(p => new XPoint(x + p.X * scale, y + p.Y * scale)).ToArray(), XFillMode.Winding);
            }
        }
    }

    internal static class Colors
    {
        internal static XColor Parse(string color)
        {
            if (string.Equals(color, "black", StringComparison.OrdinalIgnoreCase)) return XColors.Black;
            if (string.Equals(color, "white", StringComparison.OrdinalIgnoreCase)) return XColors.White;
            var hex = color.TrimStart('#');
            if (hex.Length == 3) hex = string.Concat(hex.Select(c => $"{c}{c}"));
            var value = Convert.ToUInt32(hex, 16);
            return hex.Length == 8
                ? XColor.FromArgb((int)(value >> 24), (int)((value >> 16) & 0xFF), (int)((value >> 8) & 0xFF), (int)(value & 0xFF))
                : XColor.FromArgb(255, (int)((value >> 16) & 0xFF), (int)((value >> 8) & 0xFF), (int)(value & 0xFF));
        }
    }
}
