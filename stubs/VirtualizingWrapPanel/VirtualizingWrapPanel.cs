// Stand-in for VirtualizingWrapPanel (WpfToolkit.Controls): a wrap panel of equal cells (ItemSize) in
// lines along Orientation, with the free space of each line spread as SpacingMode says. It lays out
// every item (the ItemsControl creates them all); it does not virtualize.
using System.Windows;
using System.Windows.Controls;

namespace WpfToolkit.Controls
{
    public enum SpacingMode
    {
        None,
        Uniform,
        BetweenItemsOnly,
        StartAndEndOnly
    }

    public enum ItemAlignment
    {
        Start,
        Center,
        End
    }

    public class VirtualizingWrapPanel : Panel
    {
        public static readonly DependencyProperty OrientationProperty = Register(nameof(Orientation), typeof(Orientation), Orientation.Horizontal);
        public static readonly DependencyProperty ItemSizeProperty = Register(nameof(ItemSize), typeof(Size), Size.Empty);
        public static readonly DependencyProperty SpacingModeProperty = Register(nameof(SpacingMode), typeof(SpacingMode), SpacingMode.Uniform);
        public static readonly DependencyProperty StretchItemsProperty = Register(nameof(StretchItems), typeof(bool), false);
        public static readonly DependencyProperty ItemAlignmentProperty = Register(nameof(ItemAlignment), typeof(ItemAlignment), ItemAlignment.Start);

        private static DependencyProperty Register(string name, Type type, object value)
            => DependencyProperty.Register(name, type, typeof(VirtualizingWrapPanel),
                new FrameworkPropertyMetadata(value, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public Orientation Orientation { get => (Orientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }

        /// <summary>The size of every cell; empty means the largest item's size.</summary>
        public Size ItemSize { get => (Size)GetValue(ItemSizeProperty); set => SetValue(ItemSizeProperty, value); }

        public SpacingMode SpacingMode { get => (SpacingMode)GetValue(SpacingModeProperty); set => SetValue(SpacingModeProperty, value); }

        public bool StretchItems { get => (bool)GetValue(StretchItemsProperty); set => SetValue(StretchItemsProperty, value); }

        public ItemAlignment ItemAlignment { get => (ItemAlignment)GetValue(ItemAlignmentProperty); set => SetValue(ItemAlignmentProperty, value); }

        private bool Horizontal => Orientation == Orientation.Horizontal;

        private Size _cell;
        private int _perLine = 1;

        protected override Size MeasureOverride(Size availableSize)
        {
            _cell = ItemSize;
            // With no ItemSize, the cell here takes the largest item's width and height, each
            // measured with unlimited room. The toolkit's panel takes the size of the first
            // realized item instead.
            if (_cell.IsEmpty)
            {
                var largest = new Size();
                foreach (UIElement child in InternalChildren)
                {
                    child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    largest = new Size(Math.Max(largest.Width, child.DesiredSize.Width), Math.Max(largest.Height, child.DesiredSize.Height));
                }
                _cell = largest;
            }
            var main = Horizontal ? availableSize.Width : availableSize.Height;
            var cellMain = Math.Max(1, Horizontal ? _cell.Width : _cell.Height);
            var count = InternalChildren.Count;
            _perLine = double.IsInfinity(main) ? Math.Max(1, count) : Math.Max(1, (int)Math.Floor(main / cellMain));
            foreach (UIElement child in InternalChildren)
                child.Measure(_cell);
            var lines = (int)Math.Ceiling(count / (double)_perLine);
            var usedMain = double.IsInfinity(main) ? cellMain * Math.Min(count, _perLine) : main;
            var usedCross = lines * (Horizontal ? _cell.Height : _cell.Width);
            return Horizontal ? new Size(usedMain, usedCross) : new Size(usedCross, usedMain);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var main = Horizontal ? finalSize.Width : finalSize.Height;
            var cellMain = Horizontal ? _cell.Width : _cell.Height;
            var cellCross = Horizontal ? _cell.Height : _cell.Width;
            var children = InternalChildren;
            for (var start = 0; start < children.Count; start += _perLine)
            {
                var inLine = Math.Min(_perLine, children.Count - start);
                var size = StretchItems ? main / inLine : cellMain;
                var free = Math.Max(0, main - size * inLine);
                // Offset of the first cell and the gap between cells, from the free space of the line.
                var (offset, gap) = SpacingMode switch
                {
                    SpacingMode.Uniform => (free / (inLine + 1), free / (inLine + 1)),
                    SpacingMode.BetweenItemsOnly => (0d, inLine > 1 ? free / (inLine - 1) : 0),
                    SpacingMode.StartAndEndOnly => (free / 2, 0d),
                    _ => (ItemAlignment switch { ItemAlignment.Center => free / 2, ItemAlignment.End => free, _ => 0d }, 0d)
                };
                var line = start / _perLine;
                for (var i = 0; i < inLine; i++)
                {
                    var along = offset + i * (size + gap);
                    var across = line * cellCross;
                    children[start + i].Arrange(Horizontal
                        ? new Rect(along, across, size, cellCross)
                        : new Rect(across, along, cellCross, size));
                }
            }
            return finalSize;
        }
    }
}
