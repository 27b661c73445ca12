using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;

namespace LightPlot
{
    /// <summary>
    /// The base of a plotted pen: its label and colour, its read state, the samples it holds and
    /// the series and Y axes that show them on the linear chart and on the pattern (zoom) chart.
    /// Samples are x = seconds from XSpan.StartTime, y = value.
    /// </summary>
    public class PlotPen : INotifyPropertyChanged
    {
        public enum enumReadState { NoRead, Inactive, Active, First, ReadFail }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>Latest x (seconds from XSpan.StartTime) any pen has plotted.</summary>
        public static double XMax { get; set; }

        public PointLineSeries PointLineSeries { get; } = new PointLineSeries();
        public PointLineSeries ZoomPointLineSeries { get; } = new PointLineSeries();
        public AxisY AxisY { get; } = new AxisY();
        public AxisY ZoomAxisY { get; } = new AxisY();

        public PlotPen()
        {
            PointLineSeries.AxisY = AxisY;
            ZoomPointLineSeries.AxisY = ZoomAxisY;
        }

        private enumReadState _ReadState = enumReadState.NoRead;
        public enumReadState ReadState
        {
            get { return _ReadState; }
            set { _ReadState = value; NotifyPropertyChanged("ReadState"); }
        }

        private string _Label = "";
        /// <summary>The pen's name, also the title of its series and Y axes.</summary>
        public string Label
        {
            get { return _Label; }
            set
            {
                _Label = value;
                PointLineSeries.Title = ZoomPointLineSeries.Title = AxisY.Title = ZoomAxisY.Title = value;
                NotifyPropertyChanged("Label");
            }
        }

        // Kept as ARGB so the pen's samples can be handled without loading the WPF assemblies.
        private uint argb = 0xFF000000;
        public Color Color
        {
            get { return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb); }
            set { argb = (uint)(value.A << 24 | value.R << 16 | value.G << 8 | value.B); NotifyPropertyChanged("Color"); }
        }

        private readonly object sync = new object();
        /// <summary>Reads not yet plotted, with the time each was set.</summary>
        private readonly List<KeyValuePair<DateTime, double>> reads = new List<KeyValuePair<DateTime, double>>();
        private double _Value;
        /// <summary>
        /// The pen's newest read. Readers set it from any thread; each read is queued and the next
        /// SetValues plots it at the time it was set.
        /// </summary>
        public double Value
        {
            get { return _Value; }
            set
            {
                lock (sync)
                {
                    _Value = value;
                    reads.Add(new KeyValuePair<DateTime, double>(DateTime.Now, value));
                }
            }
        }

        /// <summary>
        /// Appends every read queued since the last call, each at its seconds from
        /// XSpan.StartTime, and keeps at most buffer points (the oldest are dropped). XMax follows
        /// the newest x.
        /// </summary>
        public void SetValues(int buffer)
        {
            SeriesPoint[] points;
            lock (sync)
            {
                if (reads.Count == 0)
                    return;
                points = reads.Select(t => new SeriesPoint((t.Key - XSpan.StartTime).TotalSeconds, t.Value)).ToArray();
                reads.Clear();
            }
            PointLineSeries.AddPoints(points, false);
            if (PointLineSeries.PointCount > buffer)
                PointLineSeries.Points = PointLineSeries.Points.Skip(PointLineSeries.PointCount - buffer).ToArray();
            XMax = Math.Max(XMax, points[points.Length - 1].X);
        }

        /// <summary>Drops every sample, and the reads not yet plotted.</summary>
        public void ClearData()
        {
            lock (sync)
                reads.Clear();
            PointLineSeries.Clear();
            ZoomPointLineSeries.Clear();
        }
        /// <summary>Keeps only the samples with min &lt;= x &lt;= max.</summary>
        public void ClearData(double min, double max)
        {
            PointLineSeries.Points = PointLineSeries.Points.Where(t => t.X >= min && t.X <= max).ToArray();
        }
    }
}
