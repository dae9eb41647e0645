// Stand-in for QuestPDF: the text calls (spans, page numbers, alignment) and the text style calls of
// QuestPDF.Fluent, on spans and on TextStyle alike.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public class TextSpanDescriptor
    {
        internal TextSpanDescriptor(TextSpan span) => Span = span;

        internal TextSpan Span { get; }
    }

    public class TextPageNumberDescriptor : TextSpanDescriptor
    {
        internal TextPageNumberDescriptor(TextSpan span) : base(span)
        {
        }
    }

    /// <summary>The single-span text block that <c>container.Text(string)</c> returns.</summary>
    public class TextBlockDescriptor : TextSpanDescriptor
    {
        private readonly TextElement _element;

        internal TextBlockDescriptor(TextElement element, TextSpan span) : base(span) => _element = element;

        public TextBlockDescriptor AlignLeft()
        {
            _element.Alignment = HAlign.Left;
            return this;
        }

        public TextBlockDescriptor AlignCenter()
        {
            _element.Alignment = HAlign.Center;
            return this;
        }

        public TextBlockDescriptor AlignRight()
        {
            _element.Alignment = HAlign.Right;
            return this;
        }
    }

    public class TextDescriptor
    {
        private readonly TextElement _element;

        internal TextDescriptor(TextElement element) => _element = element;

        private T Add<T>(SpanKind kind, string text, Func<TextSpan, T> descriptor)
        {
            var span = new TextSpan { Kind = kind, Text = text };
            _element.Spans.Add(span);
            return descriptor(span);
        }

        public TextSpanDescriptor Span(string? text) => Add(SpanKind.Text, text ?? string.Empty, s => new TextSpanDescriptor(s));

        public TextSpanDescriptor Line(string? text) => Span((text ?? string.Empty) + "\n");

        public TextSpanDescriptor EmptyLine() => Span("\n");

        public TextPageNumberDescriptor CurrentPageNumber() => Add(SpanKind.PageNumber, string.Empty, s => new TextPageNumberDescriptor(s));

        public TextPageNumberDescriptor TotalPages() => Add(SpanKind.TotalPages, string.Empty, s => new TextPageNumberDescriptor(s));

        public void AlignLeft() => _element.Alignment = HAlign.Left;

        public void AlignCenter() => _element.Alignment = HAlign.Center;

        public void AlignRight() => _element.Alignment = HAlign.Right;

        public void DefaultTextStyle(TextStyle style) => _element.BlockStyle = _ => style;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _element.BlockStyle = handler;
    }

    public static class TextSpanDescriptorExtensions
    {
        private static T Style<T>(T descriptor, Func<TextStyle, TextStyle> change) where T : TextSpanDescriptor
        {
            descriptor.Span.Style = change(descriptor.Span.Style);
            return descriptor;
        }

        public static T FontSize<T>(this T descriptor, float value) where T : TextSpanDescriptor => Style(descriptor, s => s.FontSize(value));

        public static T FontColor<T>(this T descriptor, string color) where T : TextSpanDescriptor => Style(descriptor, s => s.FontColor(color));

        public static T FontFamily<T>(this T descriptor, string family) where T : TextSpanDescriptor => Style(descriptor, s => s.FontFamily(family));

        public static T LetterSpacing<T>(this T descriptor, float value) where T : TextSpanDescriptor => Style(descriptor, s => s.LetterSpacing(value));

        public static T LineHeight<T>(this T descriptor, float value) where T : TextSpanDescriptor => Style(descriptor, s => s.LineHeight(value));

        public static T Italic<T>(this T descriptor, bool value = true) where T : TextSpanDescriptor => Style(descriptor, s => s.Italic(value));

        public static T Underline<T>(this T descriptor, bool value = true) where T : TextSpanDescriptor => Style(descriptor, s => s.Underline(value));

        public static T Light<T>(this T descriptor) where T : TextSpanDescriptor => Style(descriptor, s => s.Light());

        public static T NormalWeight<T>(this T descriptor) where T : TextSpanDescriptor => Style(descriptor, s => s.NormalWeight());

        public static T Medium<T>(this T descriptor) where T : TextSpanDescriptor => Style(descriptor, s => s.Medium());

        public static T SemiBold<T>(this T descriptor) where T : TextSpanDescriptor => Style(descriptor, s => s.SemiBold());

        public static T Bold<T>(this T descriptor) where T : TextSpanDescriptor => Style(descriptor, s => s.Bold());
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float value) => style with { Size = value };

        public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };

        public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };

        public static TextStyle LetterSpacing(this TextStyle style, float value) => style with { Spacing = value };

        public static TextStyle LineHeight(this TextStyle style, float value) => style with { Height = value };

        public static TextStyle Italic(this TextStyle style, bool value = true) => style with { IsItalic = value };

        public static TextStyle Underline(this TextStyle style, bool value = true) => style with { IsUnderlined = value };

        public static TextStyle Light(this TextStyle style) => style with { Weight = 300 };

        public static TextStyle NormalWeight(this TextStyle style) => style with { Weight = 400 };

        public static TextStyle Medium(this TextStyle style) => style with { Weight = 500 };

        public static TextStyle SemiBold(this TextStyle style) => style with { Weight = 600 };

        public static TextStyle Bold(this TextStyle style) => style with { Weight = 700 };
    }
}
