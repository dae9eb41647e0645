// Stand-in for LiveCharts.Wpf: the axes of a cartesian chart (labels, formatter, title, limits, side).
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty TitleProperty = Register(nameof(Title), typeof(string), null);
        public static readonly DependencyProperty LabelsProperty = Register(nameof(Labels), typeof(IList<string>), null);
        public static readonly DependencyProperty LabelFormatterProperty = Register(nameof(LabelFormatter), typeof(Func<double, string>), null);
        public static readonly DependencyProperty PositionProperty = Register(nameof(Position), typeof(AxisPosition), AxisPosition.LeftBottom);
        public static readonly DependencyProperty MinValueProperty = Register(nameof(MinValue), typeof(double), double.NaN);
        public static readonly DependencyProperty MaxValueProperty = Register(nameof(MaxValue), typeof(double), double.NaN);
        public static readonly DependencyProperty ShowLabelsProperty = Register(nameof(ShowLabels), typeof(bool), true);
        public static readonly DependencyProperty ForegroundProperty = Register(nameof(Foreground), typeof(Brush), null);
        public static readonly DependencyProperty SeparatorProperty = Register(nameof(Separator), typeof(Separator), null);

        private static DependencyProperty Register(string name, Type type, object? value)
            => DependencyProperty.Register(name, type, typeof(Axis), new PropertyMetadata(value, (d, _) => ((Axis)d).Changed?.Invoke(d, EventArgs.Empty)));

        internal event EventHandler? Changed;

        public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

        public IList<string>? Labels { get => (IList<string>?)GetValue(LabelsProperty); set => SetValue(LabelsProperty, value); }

        public Func<double, string>? LabelFormatter { get => (Func<double, string>?)GetValue(LabelFormatterProperty); set => SetValue(LabelFormatterProperty, value); }

        public AxisPosition Position { get => (AxisPosition)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }

        public double MinValue { get => (double)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }

        public double MaxValue { get => (double)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }

        public bool ShowLabels { get => (bool)GetValue(ShowLabelsProperty); set => SetValue(ShowLabelsProperty, value); }

        public Brush? Foreground { get => (Brush?)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

        public Separator? Separator { get => (Separator?)GetValue(SeparatorProperty); set => SetValue(SeparatorProperty, value); }
    }

    /// <summary>The grid lines of an axis: every <see cref="Step"/> labels, hidden when not enabled.</summary>
    public class Separator : FrameworkElement
    {
        /// <summary>
        /// Step and Stroke are stored, but the stub chart never reads them. Its grid lines use a
        /// fixed gray pen at its own rounded spacing, unlike LiveCharts, where Step sets the
        /// separator interval and Stroke paints the lines.
        /// </summary>
        public static readonly DependencyProperty StepProperty = DependencyProperty.Register(nameof(Step), typeof(double), typeof(Separator), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Separator), new PropertyMetadata(null));

        public double Step { get => (double)GetValue(StepProperty); set => SetValue(StepProperty, value); }

        public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    }

    public class AxesCollection : ObservableCollection<Axis>
    {
    }
}
