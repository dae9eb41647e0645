// Stand-in for LiveCharts.Wpf: the series (line, column, pie) with the properties the program sets;
// any change makes the chart that shows them draw again.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public abstract class Series : FrameworkElement, ISeriesView
    {
        public static readonly DependencyProperty TitleProperty = Register(nameof(Title), typeof(string), null);
        public static readonly DependencyProperty ValuesProperty = Register(nameof(Values), typeof(IChartValues), null);
        public static readonly DependencyProperty FillProperty = Register(nameof(Fill), typeof(Brush), null);
        public static readonly DependencyProperty StrokeProperty = Register(nameof(Stroke), typeof(Brush), null);
        public static readonly DependencyProperty StrokeThicknessProperty = Register(nameof(StrokeThickness), typeof(double), 2d);
        public static readonly DependencyProperty ForegroundProperty = Register(nameof(Foreground), typeof(Brush), null);
        public static readonly DependencyProperty DataLabelsProperty = Register(nameof(DataLabels), typeof(bool), false);
        public static readonly DependencyProperty LabelPointProperty = Register(nameof(LabelPoint), typeof(Func<ChartPoint, string>), null);
        public static readonly DependencyProperty ScalesYAtProperty = Register(nameof(ScalesYAt), typeof(int), 0);

        protected static DependencyProperty Register(string name, Type type, object? value, Type? owner = null)
            => DependencyProperty.Register(name, type, owner ?? typeof(Series), new PropertyMetadata(value, OnChanged));

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (Series)d;
            if (e.OldValue is INotifyCollectionChanged oldValues) oldValues.CollectionChanged -= series.ValuesChanged;
            if (e.NewValue is INotifyCollectionChanged newValues) newValues.CollectionChanged += series.ValuesChanged;
            series.Changed?.Invoke(series, EventArgs.Empty);
        }

        private void ValuesChanged(object? sender, NotifyCollectionChangedEventArgs e) => Changed?.Invoke(this, EventArgs.Empty);

        /// <summary>Raised when a property or a value changes.</summary>
        internal event EventHandler? Changed;

        public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

        public IChartValues? Values { get => (IChartValues?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }

        public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }

        public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

        public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

        public Brush? Foreground { get => (Brush?)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

        public bool DataLabels { get => (bool)GetValue(DataLabelsProperty); set => SetValue(DataLabelsProperty, value); }

        public Func<ChartPoint, string>? LabelPoint { get => (Func<ChartPoint, string>?)GetValue(LabelPointProperty); set => SetValue(LabelPointProperty, value); }

        /// <summary>The index of the Y axis this series is drawn against.</summary>
        public int ScalesYAt { get => (int)GetValue(ScalesYAtProperty); set => SetValue(ScalesYAtProperty, value); }

        /// <summary>The series' values as numbers.</summary>
        internal IReadOnlyList<double> Numbers()
            => Values is null ? Array.Empty<double>() : Values.Cast<object?>().Select(v => v is null ? 0d : Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture)).ToList();
    }

    public class LineSeries : Series
    {
        public static readonly DependencyProperty PointGeometryProperty = Register(nameof(PointGeometry), typeof(Geometry), DefaultGeometries.Circle, typeof(LineSeries));
        public static readonly DependencyProperty PointGeometrySizeProperty = Register(nameof(PointGeometrySize), typeof(double), 8d, typeof(LineSeries));
        public static readonly DependencyProperty PointForegroundProperty = Register(nameof(PointForeground), typeof(Brush), null, typeof(LineSeries));

        public Geometry? PointGeometry { get => (Geometry?)GetValue(PointGeometryProperty); set => SetValue(PointGeometryProperty, value); }

        public double PointGeometrySize { get => (double)GetValue(PointGeometrySizeProperty); set => SetValue(PointGeometrySizeProperty, value); }

        public Brush? PointForeground { get => (Brush?)GetValue(PointForegroundProperty); set => SetValue(PointForegroundProperty, value); }
    }

    public class ColumnSeries : Series
    {
        public static readonly DependencyProperty MaxColumnWidthProperty = Register(nameof(MaxColumnWidth), typeof(double), 35d, typeof(ColumnSeries));

        public double MaxColumnWidth { get => (double)GetValue(MaxColumnWidthProperty); set => SetValue(MaxColumnWidthProperty, value); }
    }

    public class PieSeries : Series
    {
    }

    /// <summary>The point shapes of line series, drawn in a 1×1 box.</summary>
    public static class DefaultGeometries
    {
        public static Geometry Circle { get; } = Frozen(new EllipseGeometry(new Point(0.5, 0.5), 0.5, 0.5));
        public static Geometry Square { get; } = Frozen(new RectangleGeometry(new Rect(0, 0, 1, 1)));
        public static Geometry Diamond { get; } = Frozen(Geometry.Parse("M0.5,0 L1,0.5 0.5,1 0,0.5Z"));
        public static Geometry Triangle { get; } = Frozen(Geometry.Parse("M0.5,0 L1,1 0,1Z"));
        public static Geometry? None => null;

        private static Geometry Frozen(Geometry geometry)
        {
            geometry.Freeze();
            return geometry;
        }
    }

    public class ColorsCollection : List<Color>
    {
    }
}
