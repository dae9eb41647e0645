// Stand-in for LiveCharts (the core package): values, series collection, points and the chart enums.
using System.Collections;
using System.Collections.ObjectModel;

namespace LiveCharts
{
    /// <summary>The values of a series, read by the charts as numbers.</summary>
    public interface IChartValues : IList
    {
    }

    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
        public ChartValues()
        {
        }

        public ChartValues(IEnumerable<T> values) : base(values)
        {
        }
    }

    /// <summary>A series a chart draws.</summary>
    public interface ISeriesView
    {
        string? Title { get; }

        IChartValues? Values { get; }
    }

    public class SeriesCollection : ObservableCollection<ISeriesView>
    {
    }

    public class ChartPoint
    {
        /// <summary>The index of the value within its series.</summary>
        public int Key { get; set; }

        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>The value's share of the whole (pie charts).</summary>
        public double Participation { get; set; }

        public object? Instance { get; set; }

        public ISeriesView? SeriesView { get; set; }
    }

    public delegate void DataClickHandler(object sender, ChartPoint chartPoint);

    public enum LegendLocation
    {
        None,
        Top,
        Bottom,
        Left,
        Right
    }

    public enum AxisPosition
    {
        LeftBottom,
        RightTop
    }
}
