// Stand-in for LiveCharts.Wpf: CartesianChart draws its column and line series over category X labels,
// each series against the Y axis it scales at (left axes first, RightTop axes on the right).
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LiveCharts.Wpf.Charts.Base;

namespace LiveCharts.Wpf
{
    public class CartesianChart : Chart
    {
        public static readonly DependencyProperty AxisXProperty = DependencyProperty.Register(
            nameof(AxisX), typeof(AxesCollection), typeof(CartesianChart), new PropertyMetadata(null, OnAxesChanged));
        public static readonly DependencyProperty AxisYProperty = DependencyProperty.Register(
            nameof(AxisY), typeof(AxesCollection), typeof(CartesianChart), new PropertyMetadata(null, OnAxesChanged));

        public CartesianChart()
        {
            AxisX = new AxesCollection();
            AxisY = new AxesCollection();
        }

        public AxesCollection? AxisX { get => (AxesCollection?)GetValue(AxisXProperty); set => SetValue(AxisXProperty, value); }

        public AxesCollection? AxisY { get => (AxesCollection?)GetValue(AxisYProperty); set => SetValue(AxisYProperty, value); }

        private static void OnAxesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (CartesianChart)d;
            if (e.OldValue is AxesCollection oldAxes)
            {
                oldAxes.CollectionChanged -= chart.AxesCollectionChanged;
                foreach (var axis in oldAxes) axis.Changed -= chart.Redraw;
            }
            if (e.NewValue is AxesCollection newAxes)
            {
                newAxes.CollectionChanged += chart.AxesCollectionChanged;
                foreach (var axis in newAxes) axis.Changed += chart.Redraw;
            }
            chart.InvalidateVisual();
        }

        private void AxesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var axis in e.NewItems?.OfType<Axis>() ?? Enumerable.Empty<Axis>()) axis.Changed += Redraw;
            foreach (var axis in e.OldItems?.OfType<Axis>() ?? Enumerable.Empty<Axis>()) axis.Changed -= Redraw;
            InvalidateVisual();
        }

        private sealed record Scale(double Min, double Max, Axis? Axis, bool Right)
        {
            public double Y(Rect plot, double value) => plot.Bottom - (value - Min) / (Max - Min) * plot.Height;
        }

        private Scale ScaleFor(int index, IReadOnlyList<Series> series)
        {
            var axis = AxisY is not null && index < AxisY.Count ? AxisY[index] : null;
            var values = series.Where(s => s.ScalesYAt == index).SelectMany(s => s.Numbers()).ToList();
            var min = axis is not null && !double.IsNaN(axis.MinValue) ? axis.MinValue : Math.Min(0, values.DefaultIfEmpty(0).Min());
            var max = axis is not null && !double.IsNaN(axis.MaxValue) ? axis.MaxValue : values.DefaultIfEmpty(1).Max();
            if (max <= min) max = min + 1;
            // Rounds the top up to a tidy step so the labels read well.
            var step = NiceStep((max - min) / 5);
            if (axis is null || double.IsNaN(axis.MaxValue)) max = Math.Ceiling(max / step) * step;
            if (axis is null || double.IsNaN(axis.MinValue)) min = Math.Floor(min / step) * step;
            return new Scale(min, max, axis, axis?.Position == AxisPosition.RightTop);
        }

        private static double NiceStep(double raw)
        {
            if (raw <= 0 || double.IsNaN(raw)) return 1;
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            var fraction = raw / magnitude;
            return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * magnitude;
        }

        private static string Format(Axis? axis, double value)
            => axis?.LabelFormatter?.Invoke(value) ?? value.ToString("N0", CultureInfo.CurrentCulture);

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            HitAreas.Clear();
            dc.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var series = DrawnSeries();
            var brushes = series.Select((s, i) => SeriesBrush(i, s is LineSeries ? s.Stroke : s.Fill ?? s.Stroke)).ToList();
            var area = DrawLegend(dc, series.Select((s, i) => (s.Title ?? string.Empty, brushes[i])).ToList());
            if (series.Count == 0 || area.Width < 40 || area.Height < 30)
                return;

            var axisCount = Math.Max(1, Math.Max(AxisY?.Count ?? 0, series.Max(s => s.ScalesYAt) + 1));
            var scales = Enumerable.Range(0, axisCount).Select(i => ScaleFor(i, series)).ToList();
            // Only the first X axis is used, and every series is laid out against it. In
            // LiveCharts, by contrast, each series can choose among several X axes by ScalesXAt.
            var xAxis = AxisX is { Count: > 0 } ? AxisX[0] : null;
            var count = Math.Max(series.Max(s => s.Numbers().Count), xAxis?.Labels?.Count ?? 0);
            if (count == 0)
                return;

            // Room for the Y labels on each side, and for the X labels and titles below.
            double LabelWidth(Scale s) => s.Axis?.ShowLabels == false ? 0
                : Math.Max(Text(Format(s.Axis, s.Min)).Width, Text(Format(s.Axis, s.Max)).Width) + 8 + (string.IsNullOrEmpty(s.Axis?.Title) ? 0 : Text(s.Axis!.Title!).Height + 4);
            var left = scales.Where(s => !s.Right).Select(LabelWidth).DefaultIfEmpty(0).Max();
            var right = scales.Where(s => s.Right).Select(LabelWidth).DefaultIfEmpty(8).Max();
            var bottom = Text("Ag").Height + 8 + (string.IsNullOrEmpty(xAxis?.Title) ? 0 : Text(xAxis!.Title!).Height + 4);
            var plot = new Rect(area.Left + left, area.Top + 8, Math.Max(1, area.Width - left - right), Math.Max(1, area.Height - bottom - 8));

            var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x80)), 1);
            gridPen.Freeze();
            foreach (var scale in scales)
            {
                var step = NiceStep((scale.Max - scale.Min) / 5);
                for (var v = scale.Min; v <= scale.Max + step / 1000; v += step)
                {
                    var y = scale.Y(plot, v);
                    if (scale == scales[0] && scale.Axis?.Separator?.IsEnabled != false)
                        dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
                    if (scale.Axis?.ShowLabels == false) continue;
                    var label = Text(Format(scale.Axis, v), scale.Axis?.Foreground);
                    dc.DrawText(label, new Point(scale.Right ? plot.Right + 4 : plot.Left - label.Width - 4, y - label.Height / 2));
                }
                if (!string.IsNullOrEmpty(scale.Axis?.Title))
                {
                    var title = Text(scale.Axis!.Title!, scale.Axis.Foreground);
                    var x = scale.Right ? area.Right - 2 : area.Left + 2 + title.Height;
                    dc.PushTransform(new RotateTransform(-90, x, plot.Top + plot.Height / 2 + title.Width / 2));
                    dc.DrawText(title, new Point(x, plot.Top + plot.Height / 2 + title.Width / 2));
                    dc.Pop();
                }
            }

            var band = plot.Width / count;
            var labelEvery = Math.Max(1, (int)Math.Ceiling(count * (Text("00000").Width) / plot.Width));
            for (var i = 0; i < count; i += labelEvery)
            {
                var text = xAxis?.Labels is { } labels && i < labels.Count ? labels[i] : xAxis?.LabelFormatter?.Invoke(i) ?? (i + 1).ToString(CultureInfo.CurrentCulture);
                var label = Text(text, xAxis?.Foreground);
                label.MaxTextWidth = Math.Max(10, band * labelEvery);
                label.MaxLineCount = 1;
                label.Trimming = TextTrimming.CharacterEllipsis;
                dc.DrawText(label, new Point(plot.Left + band * (i + 0.5) - label.Width / 2, plot.Bottom + 4));
            }
            if (!string.IsNullOrEmpty(xAxis?.Title))
            {
                var title = Text(xAxis!.Title!, xAxis.Foreground);
                dc.DrawText(title, new Point(plot.Left + (plot.Width - title.Width) / 2, area.Bottom - title.Height));
            }

            var columns = series.OfType<ColumnSeries>().ToList();
            for (var s = 0; s < series.Count; s++)
            {
                var current = series[s];
                var scale = scales[Math.Min(current.ScalesYAt, scales.Count - 1)];
                var values = current.Numbers();
                var baseline = scale.Y(plot, Math.Max(scale.Min, Math.Min(scale.Max, 0)));
                if (current is ColumnSeries column)
                {
                    var slot = columns.IndexOf(column);
                    var width = Math.Min(column.MaxColumnWidth, band * 0.8 / columns.Count);
                    for (var i = 0; i < values.Count; i++)
                    {
                        var x = plot.Left + band * i + (band - width * columns.Count) / 2 + width * slot;
                        var y = scale.Y(plot, values[i]);
                        var rect = new Rect(x, Math.Min(y, baseline), width, Math.Abs(baseline - y));
                        dc.DrawRectangle(brushes[s], current.Stroke is null ? null : new Pen(current.Stroke, 1), rect);
                        var point = new ChartPoint { Key = i, X = i, Y = values[i], SeriesView = current, Instance = current.Values?[i] };
                        HitAreas.Add((new RectangleGeometry(rect), point));
                        if (current.DataLabels)
                        {
                            var label = Text(Label(current, point), current.Foreground);
                            dc.DrawText(label, new Point(x + (width - label.Width) / 2, rect.Top - label.Height - 2));
                        }
                    }
                }
                else
                {
                    var points = values.Select((v, i) => new Point(plot.Left + band * (i + 0.5), scale.Y(plot, v))).ToList();
                    if (points.Count == 0) continue;
                    var stroke = new Pen(brushes[s], current.StrokeThickness);
                    var line = new StreamGeometry();
                    using (var ctx = line.Open())
                    {
                        ctx.BeginFigure(points[0], false, false);
                        ctx.PolyLineTo(points.Skip(1).ToList(), true, true);
                    }
                    if (current.Fill is { } fill && !(fill is SolidColorBrush solid && solid.Color.A == 0))
                    {
                        var under = new StreamGeometry();
                        using (var ctx = under.Open())
                        {
                            ctx.BeginFigure(new Point(points[0].X, baseline), true, true);
                            ctx.PolyLineTo(points.Append(new Point(points[^1].X, baseline)).ToList(), false, false);
                        }
                        dc.DrawGeometry(fill, null, under);
                    }
                    dc.DrawGeometry(null, stroke, line);
                    var lineSeries = current as LineSeries;
                    var size = lineSeries?.PointGeometrySize ?? 8;
                    for (var i = 0; i < points.Count; i++)
                    {
                        var box = new Rect(points[i].X - size / 2, points[i].Y - size / 2, size, size);
                        if (lineSeries?.PointGeometry is { } shape && size > 0)
                        {
                            var placed = shape.Clone();
                            placed.Transform = new MatrixTransform(size, 0, 0, size, box.X, box.Y);
                            dc.DrawGeometry(lineSeries.PointForeground ?? Brushes.White, new Pen(brushes[s], Math.Max(1, current.StrokeThickness)), placed);
                        }
                        var point = new ChartPoint { Key = i, X = i, Y = values[i], SeriesView = current, Instance = current.Values?[i] };
                        HitAreas.Add((new EllipseGeometry(points[i], Math.Max(size, 10) / 2 + 2, Math.Max(size, 10) / 2 + 2), point));
                        if (current.DataLabels)
                        {
                            var label = Text(Label(current, point), current.Foreground);
                            dc.DrawText(label, new Point(points[i].X - label.Width / 2, box.Top - label.Height - 2));
                        }
                    }
                }
            }
        }
    }
}
