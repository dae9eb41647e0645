// Stand-in for QuestPDF: the fluent calls on containers (QuestPDF.Fluent) that build the layout elements.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public static class ElementExtensions
    {
        /// <summary>Puts <paramref name="child"/> into the container and returns it.</summary>
        internal static T Put<T>(this IContainer container, T child) where T : Element
        {
            if (container is not ContainerElement parent)
                throw new InvalidOperationException("El contenedor no admite elementos.");
            // Putting a second element into a container that already holds one throws
            // InvalidOperationException in this stub, whereas QuestPDF reports the same mistake
            // with its own DocumentComposeException, so code that catches the library's exception
            // type will not see this one.
            if (parent.Child is not EmptyElement)
                throw new InvalidOperationException("El contenedor ya tiene un elemento.");
            parent.Child = child;
            return child;
        }

        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

        public static IContainer Padding(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new PaddingElement { Left = value.ToPoints(unit), Top = value.ToPoints(unit), Right = value.ToPoints(unit), Bottom = value.ToPoints(unit) });

        public static IContainer PaddingHorizontal(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new PaddingElement { Left = value.ToPoints(unit), Right = value.ToPoints(unit) });

        public static IContainer PaddingVertical(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new PaddingElement { Top = value.ToPoints(unit), Bottom = value.ToPoints(unit) });

        public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new PaddingElement { Top = value.ToPoints(unit) });

        public static IContainer PaddingBottom(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new PaddingElement { Bottom = value.ToPoints(unit) });

        public static IContainer PaddingLeft(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new PaddingElement { Left = value.ToPoints(unit) });

        public static IContainer PaddingRight(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new PaddingElement { Right = value.ToPoints(unit) });

        public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new ConstrainedElement { MinWidth = value.ToPoints(unit), MaxWidth = value.ToPoints(unit) });

        public static IContainer MinWidth(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new ConstrainedElement { MinWidth = value.ToPoints(unit) });

        public static IContainer MaxWidth(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new ConstrainedElement { MaxWidth = value.ToPoints(unit) });

        public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new ConstrainedElement { MinHeight = value.ToPoints(unit), MaxHeight = value.ToPoints(unit) });

        public static IContainer MinHeight(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new ConstrainedElement { MinHeight = value.ToPoints(unit) });

        public static IContainer MaxHeight(this IContainer container, float value, Unit unit = Unit.Point)
            => container.Put(new ConstrainedElement { MaxHeight = value.ToPoints(unit) });

        public static IContainer AlignLeft(this IContainer container) => container.Put(new AlignmentElement { Horizontal = HAlign.Left });

        public static IContainer AlignCenter(this IContainer container) => container.Put(new AlignmentElement { Horizontal = HAlign.Center });

        public static IContainer AlignRight(this IContainer container) => container.Put(new AlignmentElement { Horizontal = HAlign.Right });

        public static IContainer AlignTop(this IContainer container) => container.Put(new AlignmentElement { Vertical = VAlign.Top });

        public static IContainer AlignMiddle(this IContainer container) => container.Put(new AlignmentElement { Vertical = VAlign.Middle });

        public static IContainer AlignBottom(this IContainer container) => container.Put(new AlignmentElement { Vertical = VAlign.Bottom });

        public static IContainer ExtendHorizontal(this IContainer container) => container.Put(new ExtendElement());

        public static IContainer ShowEntire(this IContainer container) => container.Put(new ShowEntireElement());

        public static IContainer DefaultTextStyle(this IContainer container, TextStyle style)
            => container.Put(new DefaultTextStyleElement { Style = _ => style });

        public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> handler)
            => container.Put(new DefaultTextStyleElement { Style = handler });

        /// <summary>The box the next background, border or corner call writes into: this one if still empty.</summary>
        private static BoxElement Box(IContainer container)
            => container is BoxElement box && box.Child is EmptyElement ? box : container.Put(new BoxElement());

        public static IContainer Background(this IContainer container, string color)
        {
            var box = Box(container);
            box.Background = color;
            return box;
        }

        public static IContainer Border(this IContainer container, float value, Unit unit = Unit.Point)
        {
            var box = Box(container);
            box.BorderLeft = box.BorderTop = box.BorderRight = box.BorderBottom = value.ToPoints(unit);
            return box;
        }

        public static IContainer BorderTop(this IContainer container, float value, Unit unit = Unit.Point)
        {
            var box = Box(container);
            box.BorderTop = value.ToPoints(unit);
            return box;
        }

        public static IContainer BorderBottom(this IContainer container, float value, Unit unit = Unit.Point)
        {
            var box = Box(container);
            box.BorderBottom = value.ToPoints(unit);
            return box;
        }

        public static IContainer BorderLeft(this IContainer container, float value, Unit unit = Unit.Point)
        {
            var box = Box(container);
            box.BorderLeft = value.ToPoints(unit);
            return box;
        }

        public static IContainer BorderRight(this IContainer container, float value, Unit unit = Unit.Point)
        {
            var box = Box(container);
            box.BorderRight = value.ToPoints(unit);
            return box;
        }

        public static IContainer BorderColor(this IContainer container, string color)
        {
            var box = Box(container);
            box.BorderColor = color;
            return box;
        }

        public static IContainer CornerRadius(this IContainer container, float value, Unit unit = Unit.Point)
        {
            var box = Box(container);
            box.Radius = value.ToPoints(unit);
            return box;
        }

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var descriptor = new ColumnDescriptor();
            handler(descriptor);
            container.Put(descriptor.Element);
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var descriptor = new RowDescriptor();
            handler(descriptor);
            container.Put(descriptor.Element);
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var descriptor = new TableDescriptor();
            handler(descriptor);
            container.Put(descriptor.Element);
        }

        public static LineDescriptor LineHorizontal(this IContainer container, float thickness, Unit unit = Unit.Point)
            => new(container.Put(new LineElement { Thickness = thickness.ToPoints(unit) }));

        public static ImageDescriptor Image(this IContainer container, byte[] imageData)
            => new(container.Put(new ImageElement { Data = imageData }));

        public static ImageDescriptor Image(this IContainer container, string filePath)
            => container.Image(File.ReadAllBytes(filePath));

        public static ImageDescriptor Image(this IContainer container, Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return container.Image(copy.ToArray());
        }

        public static void Svg(this IContainer container, string svg) => container.Put(new SvgElement(svg));

        public static TextBlockDescriptor Text(this IContainer container, string? text)
        {
            var element = container.Put(new TextElement());
            var span = new TextSpan { Text = text ?? string.Empty };
            element.Spans.Add(span);
            return new TextBlockDescriptor(element, span);
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler)
        {
            var element = container.Put(new TextElement());
            handler(new TextDescriptor(element));
        }
    }

    public class ColumnDescriptor
    {
        internal ColumnElement Element { get; } = new();

        public void Spacing(float value, Unit unit = Unit.Point) => Element.Spacing = value.ToPoints(unit);

        public IContainer Item()
        {
            var item = new ContainerElement();
            Element.Items.Add(item);
            return item;
        }
    }

    public class RowDescriptor
    {
        internal RowElement Element { get; } = new();

        public void Spacing(float value, Unit unit = Unit.Point) => Element.Spacing = value.ToPoints(unit);

        private IContainer Add(RowItemKind kind, float size)
        {
            var item = new ContainerElement();
            Element.Items.Add((kind, size, item));
            return item;
        }

        public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);

        public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(RowItemKind.Constant, size.ToPoints(unit));

        public IContainer AutoItem() => Add(RowItemKind.Auto, 0);
    }

    public class LineDescriptor
    {
        private readonly LineElement _line;

        internal LineDescriptor(LineElement line) => _line = line;

        public LineDescriptor LineColor(string color)
        {
            _line.Color = color;
            return this;
        }
    }

    public class ImageDescriptor
    {
        private readonly ImageElement _image;

        internal ImageDescriptor(ImageElement image) => _image = image;

        public ImageDescriptor FitWidth()
        {
            _image.Scaling = ImageScaling.FitWidth;
            return this;
        }

        public ImageDescriptor FitHeight()
        {
            _image.Scaling = ImageScaling.FitHeight;
            return this;
        }

        public ImageDescriptor FitArea()
        {
            _image.Scaling = ImageScaling.FitArea;
            return this;
        }
    }
}
