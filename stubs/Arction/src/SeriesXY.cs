// Stand-in for Arction LightningChart's SeriesXY namespace: a series holds its points, draws nothing.
using System;
using Arction.Wpf.Charting.Axes;

namespace Arction.Wpf.Charting.SeriesXY
{
    public struct SeriesPoint
    {
        public double X;
        public double Y;
        public SeriesPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
    /// <summary>A line through points in X order, scaled on one Y axis.</summary>
    public class PointLineSeries : IDisposable
    {
        public SeriesPoint[] Points { get; set; } = new SeriesPoint[0];
        public int PointCount { get { return Points.Length; } }
        public AxisY AxisY { get; set; }
        public string Title { get; set; } = "";
        public bool Visible { get; set; } = true;

        /// <summary>Appends points after the last one.</summary>
        public void AddPoints(SeriesPoint[] points, bool invalidateChart)
        {
            var all = new SeriesPoint[Points.Length + points.Length];
            Points.CopyTo(all, 0);
            points.CopyTo(all, Points.Length);
            Points = all;
        }
        public void Clear()
        {
            Points = new SeriesPoint[0];
        }
        public void Dispose()
        {
            Clear();
        }
    }
}
