// Stand-in for LiveCharts.Wpf: PieChart draws one slice per series (the sum of its values), with the
// slice's label when the series asks for data labels, and a hole when InnerRadius is set.
using System.Windows;
using System.Windows.Media;
using LiveCharts.Wpf.Charts.Base;

namespace LiveCharts.Wpf
{
    public class PieChart : Chart
    {
        public static readonly DependencyProperty InnerRadiusProperty = Register(nameof(InnerRadius), typeof(double), 0d, typeof(PieChart));

        public double InnerRadius { get => (double)GetValue(InnerRadiusProperty); set => SetValue(InnerRadiusProperty, value); }

        /// <summary>
        /// Draws everything at once on each render, while the LiveCharts charts animate their
        /// slices by default.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            HitAreas.Clear();
            dc.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var series = DrawnSeries();
            var brushes = series.Select((s, i) => SeriesBrush(i, s.Fill)).ToList();
            var area = DrawLegend(dc, series.Select((s, i) => (s.Title ?? string.Empty, brushes[i])).ToList());
            var sums = series.Select(s => Math.Max(0, s.Numbers().Sum())).ToList();
            var total = sums.Sum();
            if (total <= 0 || area.Width < 10 || area.Height < 10)
                return;

            var center = new Point(area.Left + area.Width / 2, area.Top + area.Height / 2);
            var radius = Math.Min(area.Width, area.Height) / 2 - 4;
            var inner = Math.Min(Math.Max(0, InnerRadius), radius - 1);
            double start = -90;
            for (var i = 0; i < series.Count; i++)
            {
                if (sums[i] <= 0) continue;
                var sweep = sums[i] / total * 360;
                var slice = Slice(center, radius, inner, start, Math.Min(sweep, 359.999));
                dc.DrawGeometry(brushes[i], series[i].Stroke is null ? null : new Pen(series[i].Stroke, 1), slice);
                var point = new ChartPoint { Key = 0, Y = sums[i], Participation = sums[i] / total, SeriesView = series[i], Instance = series[i].Values?.Count > 0 ? series[i].Values![0] : null };
                HitAreas.Add((slice, point));
                if (series[i].DataLabels)
                {
                    var middle = (start + sweep / 2) * Math.PI / 180;
                    var at = (radius + inner) / 2;
                    var label = Text(Label(series[i], point), series[i].Foreground ?? Brushes.White);
                    dc.DrawText(label, new Point(center.X + Math.Cos(middle) * at - label.Width / 2, center.Y + Math.Sin(middle) * at - label.Height / 2));
                }
                start += sweep;
            }
        }

        private static Geometry Slice(Point center, double radius, double inner, double startDegrees, double sweepDegrees)
        {
            Point At(double r, double degrees) => new(center.X + r * Math.Cos(degrees * Math.PI / 180), center.Y + r * Math.Sin(degrees * Math.PI / 180));
            var end = startDegrees + sweepDegrees;
            var large = sweepDegrees > 180;
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(inner > 0 ? At(inner, startDegrees) : center, true, true);
                ctx.LineTo(At(radius, startDegrees), true, true);
                ctx.ArcTo(At(radius, end), new Size(radius, radius), 0, large, SweepDirection.Clockwise, true, true);
                if (inner > 0)
                {
                    ctx.LineTo(At(inner, end), true, true);
                    ctx.ArcTo(At(inner, startDegrees), new Size(inner, inner), 0, large, SweepDirection.Counterclockwise, true, true);
                }
            }
            geometry.Freeze();
            return geometry;
        }
    }
}
