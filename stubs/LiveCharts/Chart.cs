// Stand-in for LiveCharts.Wpf: the chart base. It watches its series and draws them itself (OnRender),
// with a legend, tooltips on hover and DataClick on a clicked point.
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LiveCharts.Wpf.Charts.Base
{
    public abstract class Chart : Control
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(SeriesCollection), typeof(Chart), new PropertyMetadata(null, OnSeriesChanged));
        public static readonly DependencyProperty SeriesColorsProperty = Register(nameof(SeriesColors), typeof(ColorsCollection), null);
        public static readonly DependencyProperty LegendLocationProperty = Register(nameof(LegendLocation), typeof(LegendLocation), LegendLocation.None);
        public static readonly DependencyProperty HoverableProperty = Register(nameof(Hoverable), typeof(bool), true);
        /// <summary>
        /// DisableAnimations is stored, but nothing in this stub animates: every change is redrawn
        /// at once, whereas LiveCharts animates updates unless animations are disabled.
        /// </summary>
        public static readonly DependencyProperty DisableAnimationsProperty = Register(nameof(DisableAnimations), typeof(bool), false);
        /// <summary>
        /// DataTooltip is stored but never read. Hovering shows this class's own text tooltip
        /// whatever the property holds, and setting it to null does not turn tooltips off as it
        /// does in LiveCharts.
        /// </summary>
        public static readonly DependencyProperty DataTooltipProperty = Register(nameof(DataTooltip), typeof(object), null);

        private static readonly Color[] Palette =
        {
            Color.FromRgb(0x21, 0x96, 0xF3), Color.FromRgb(0xF4, 0x43, 0x36), Color.FromRgb(0xFF, 0xC1, 0x07),
            Color.FromRgb(0x4C, 0xAF, 0x50), Color.FromRgb(0x9C, 0x27, 0xB0), Color.FromRgb(0x00, 0xBC, 0xD4),
            Color.FromRgb(0xFF, 0x57, 0x22), Color.FromRgb(0x60, 0x7D, 0x8B)
        };

        /// <summary>Where each drawn point is, for hover and click.</summary>
        private protected readonly List<(Geometry Area, ChartPoint Point)> HitAreas = new();

        private readonly ToolTip _toolTip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse };

        protected Chart()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
            Series = new SeriesCollection();
        }

        protected static DependencyProperty Register(string name, Type type, object? value, Type? owner = null)
            => DependencyProperty.Register(name, type, owner ?? typeof(Chart),
                new FrameworkPropertyMetadata(value, FrameworkPropertyMetadataOptions.AffectsRender));

        public event DataClickHandler? DataClick;

        public SeriesCollection? Series { get => (SeriesCollection?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }

        public ColorsCollection? SeriesColors { get => (ColorsCollection?)GetValue(SeriesColorsProperty); set => SetValue(SeriesColorsProperty, value); }

        public LegendLocation LegendLocation { get => (LegendLocation)GetValue(LegendLocationProperty); set => SetValue(LegendLocationProperty, value); }

        public bool Hoverable { get => (bool)GetValue(HoverableProperty); set => SetValue(HoverableProperty, value); }

        public bool DisableAnimations { get => (bool)GetValue(DisableAnimationsProperty); set => SetValue(DisableAnimationsProperty, value); }

        public object? DataTooltip { get => GetValue(DataTooltipProperty); set => SetValue(DataTooltipProperty, value); }

        private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (Chart)d;
            if (e.OldValue is SeriesCollection oldSeries)
            {
                oldSeries.CollectionChanged -= chart.SeriesCollectionChanged;
                foreach (var s in oldSeries.OfType<Series>()) s.Changed -= chart.Redraw;
            }
            if (e.NewValue is SeriesCollection newSeries)
            {
                newSeries.CollectionChanged += chart.SeriesCollectionChanged;
                foreach (var s in newSeries.OfType<Series>()) s.Changed += chart.Redraw;
            }
            chart.InvalidateVisual();
        }

        private void SeriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var s in e.OldItems?.OfType<Series>() ?? Enumerable.Empty<Series>()) s.Changed -= Redraw;
            foreach (var s in e.NewItems?.OfType<Series>() ?? Enumerable.Empty<Series>()) s.Changed += Redraw;
            if (e.Action == NotifyCollectionChangedAction.Reset && sender is SeriesCollection all)
                foreach (var s in all.OfType<Series>()) { s.Changed -= Redraw; s.Changed += Redraw; }
            InvalidateVisual();
        }

        private protected void Redraw(object? sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(InvalidateVisual));

        private protected IReadOnlyList<Series> DrawnSeries()
            => (Series ?? new SeriesCollection()).OfType<Series>().Where(s => s.Visibility == Visibility.Visible).ToList();

        private protected Brush SeriesBrush(int index, Brush? own)
        {
            if (own is not null) return own;
            var colors = SeriesColors is { Count: > 0 } ? SeriesColors : (IList<Color>)Palette;
            var brush = new SolidColorBrush(colors[index % colors.Count]);
            brush.Freeze();
            return brush;
        }

        private protected Brush TextBrush => Foreground ?? Brushes.Gray;

        private protected FormattedText Text(string text, Brush? brush = null, double? size = null)
            => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                size ?? FontSize, brush ?? TextBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        private protected static string Label(Series series, ChartPoint point)
            => series.LabelPoint?.Invoke(point) ?? point.Y.ToString("N0", CultureInfo.CurrentCulture);

        /// <summary>Draws the legend where asked and returns the space left for the plot.</summary>
        private protected Rect DrawLegend(DrawingContext dc, IReadOnlyList<(string Title, Brush Brush)> entries)
        {
            var area = new Rect(0, 0, ActualWidth, ActualHeight);
            if (LegendLocation == LegendLocation.None || entries.Count == 0)
                return area;
            var texts = entries.Select(e => Text(e.Title ?? string.Empty)).ToList();
            var vertical = LegendLocation is LegendLocation.Left or LegendLocation.Right;
            var rowHeight = texts.Max(t => t.Height) + 4;
            var width = vertical ? texts.Max(t => t.Width) + 24 : texts.Sum(t => t.Width + 28);
            double x = LegendLocation switch
            {
                LegendLocation.Right => area.Right - width,
                LegendLocation.Left => 0,
                _ => Math.Max(0, (area.Width - width) / 2)
            };
            double y = LegendLocation == LegendLocation.Bottom ? area.Bottom - rowHeight : 0;
            for (var i = 0; i < entries.Count; i++)
            {
                dc.DrawRectangle(entries[i].Brush, null, new Rect(x, y + (rowHeight - 10) / 2, 10, 10));
                dc.DrawText(texts[i], new Point(x + 14, y + 2));
                if (vertical) y += rowHeight;
                else x += texts[i].Width + 28;
            }
            return LegendLocation switch
            {
                LegendLocation.Top => new Rect(0, rowHeight + 4, area.Width, Math.Max(0, area.Height - rowHeight - 4)),
                LegendLocation.Bottom => new Rect(0, 0, area.Width, Math.Max(0, area.Height - rowHeight - 4)),
                LegendLocation.Left => new Rect(width, 0, Math.Max(0, area.Width - width), area.Height),
                _ => new Rect(0, 0, Math.Max(0, area.Width - width), area.Height)
            };
        }

        private ChartPoint? PointAt(Point position)
            => HitAreas.LastOrDefault(h => h.Area.FillContains(position)).Point;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var point = Hoverable ? PointAt(e.GetPosition(this)) : null;
            if (point?.SeriesView is Series series)
            {
                _toolTip.Content = string.IsNullOrEmpty(series.Title) ? Label(series, point) : $"{series.Title}: {Label(series, point)}";
                ToolTip = _toolTip;
                _toolTip.IsOpen = true;
                Cursor = DataClick is null ? null : Cursors.Hand;
            }
            else
            {
                _toolTip.IsOpen = false;
                Cursor = null;
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _toolTip.IsOpen = false;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var point = PointAt(e.GetPosition(this));
            if (point is not null)
                DataClick?.Invoke(this, point);
        }
    }
}
