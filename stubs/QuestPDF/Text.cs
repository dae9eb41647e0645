// Stand-in for QuestPDF: the text element. Spans of styled text are broken into lines within the width
// offered and drawn through PDFsharp; page-number spans are filled in when the page is drawn.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal enum SpanKind { Text, PageNumber, TotalPages }

    internal sealed class TextSpan
    {
        internal string Text = string.Empty;
        internal SpanKind Kind;
        internal TextStyle Style = TextStyle.Default;
    }

    internal sealed class TextElement : Element
    {
        internal List<TextSpan> Spans { get; } = new();
        internal HAlign Alignment = HAlign.Left;
        internal Func<TextStyle, TextStyle>? BlockStyle;

        private sealed record Piece(string Text, XFont Font, XColor Color, float LetterSpacing, bool Space, double Width, bool Underline);

        private sealed record Line(List<Piece> Pieces, double Width, double Height, double Ascent);

        private TextStyle Resolve(RenderContext ctx, TextSpan span)
        {
            var style = ctx.Style;
            if (BlockStyle is not null) style = BlockStyle(TextStyle.Default).Over(style);
            return span.Style.Over(style);
        }

        // Lines already laid out, by width and surrounding style (not for spans with page numbers).
        private readonly Dictionary<(float, TextStyle), List<Line>> _layouts = new();

        private List<Line> Layout(RenderContext ctx, float width)
        {
            var cacheable = Spans.All(s => s.Kind == SpanKind.Text);
            if (cacheable && _layouts.TryGetValue((width, ctx.Style), out var cached))
                return cached;
            var lines = LayoutLines(ctx, width);
            if (cacheable)
                _layouts[(width, ctx.Style)] = lines;
            return lines;
        }

        private List<Line> LayoutLines(RenderContext ctx, float width)
        {
            var lines = new List<Line>();
            var current = new List<Piece>();
            double lineWidth = 0, lineHeight = 0, ascent = 0;

            void Finish()
            {
                // Spaces at the end of a line take no room.
                while (current.Count > 0 && current[^1].Space)
                {
                    lineWidth -= current[^1].Width;
                    current.RemoveAt(current.Count - 1);
                }
                lines.Add(new Line(current, lineWidth, lineHeight, ascent));
                current = new List<Piece>();
                lineWidth = 0;
                lineHeight = 0;
                ascent = 0;
            }

            foreach (var span in Spans)
            {
                var style = Resolve(ctx, span);
                var font = Fonts.Get(style);
                var color = Colors.Parse(style.Color ?? "#000000");
                var spacing = (style.Spacing ?? 0) * (style.Size ?? 12);
                var height = font.GetHeight() * (style.Height ?? 1);
                var fontAscent = font.Size * font.CellAscent / (double)font.CellSpace * (style.Height ?? 1);
                var text = span.Kind switch
                {
                    SpanKind.PageNumber => ctx.PageNumber.ToString(),
                    SpanKind.TotalPages => Math.Max(ctx.TotalPages, ctx.PageNumber).ToString(),
                    _ => span.Text
                };
                var paragraphs = text.Replace("\r\n", "\n").Split('\n');
                for (var p = 0; p < paragraphs.Length; p++)
                {
                    if (p > 0)
                    {
                        lineHeight = Math.Max(lineHeight, height);
                        ascent = Math.Max(ascent, fontAscent);
                        Finish();
                    }
                    foreach (var word in System.Text.RegularExpressions.Regex.Split(paragraphs[p], @"( +)").Where(w => w.Length > 0))
                    {
                        var isSpace = word[0] == ' ';
                        var wordWidth = Measure(ctx, word, font, spacing);
                        if (!isSpace && lineWidth + wordWidth > width + Epsilon && current.Any(x => !x.Space))
                            Finish();
                        if (isSpace && current.Count == 0 && lines.Count > 0)
                            continue;
                        var rest = word;
                        // A word longer than the line breaks between letters.
                        while (!isSpace && Measure(ctx, rest, font, spacing) > width + Epsilon && rest.Length > 1)
                        {
                            var take = rest.Length - 1;
                            while (take > 1 && lineWidth + Measure(ctx, rest[..take], font, spacing) > width + Epsilon) take--;
                            var part = rest[..take];
                            current.Add(new Piece(part, font, color, spacing, false, Measure(ctx, part, font, spacing), style.IsUnderlined == true));
                            lineWidth += Measure(ctx, part, font, spacing);
                            lineHeight = Math.Max(lineHeight, height);
                            ascent = Math.Max(ascent, fontAscent);
                            Finish();
                            rest = rest[take..];
                        }
                        var restWidth = Measure(ctx, rest, font, spacing);
                        current.Add(new Piece(rest, font, color, spacing, isSpace, restWidth, style.IsUnderlined == true));
                        lineWidth += restWidth;
                        lineHeight = Math.Max(lineHeight, height);
                        ascent = Math.Max(ascent, fontAscent);
                    }
                    if (lineHeight == 0)
                    {
                        lineHeight = height;
                        ascent = fontAscent;
                    }
                }
            }
            if (current.Count > 0 || lines.Count == 0 || lineHeight > 0)
                Finish();
            return lines;
        }

        private static double Measure(RenderContext ctx, string text, XFont font, float spacing)
            => ctx.Measure.MeasureString(text, font).Width + spacing * text.Length;

        internal override Size Measure(RenderContext ctx, float width, float height)
        {
            var lines = Layout(ctx, width);
            return new((float)Math.Min(width, lines.Max(l => l.Width)), (float)lines.Sum(l => l.Height));
        }

        internal override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var g = ctx.Graphics!;
            double top = y;
            foreach (var line in Layout(ctx, width))
            {
                double left = x + Alignment switch
                {
                    HAlign.Center => (width - line.Width) / 2,
                    HAlign.Right => width - line.Width,
                    _ => 0
                };
                foreach (var piece in line.Pieces)
                {
                    if (!piece.Space)
                    {
                        var brush = new XSolidBrush(piece.Color);
                        if (piece.LetterSpacing == 0)
                            g.DrawString(piece.Text, piece.Font, brush, left, top + line.Ascent, XStringFormats.BaseLineLeft);
                        else
                        {
                            var cx = left;
                            foreach (var ch in piece.Text)
                            {
                                var s = ch.ToString();
                                g.DrawString(s, piece.Font, brush, cx, top + line.Ascent, XStringFormats.BaseLineLeft);
                                cx += g.MeasureString(s, piece.Font).Width + piece.LetterSpacing;
                            }
                        }
                        if (piece.Underline)
                            g.DrawLine(new XPen(piece.Color, piece.Font.Size / 16), left, top + line.Ascent + 1.5, left + piece.Width, top + line.Ascent + 1.5);
                    }
                    left += piece.Width;
                }
                top += line.Height;
            }
        }
    }
}
