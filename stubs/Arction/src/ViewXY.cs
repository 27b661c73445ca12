// Stand-in for Arction LightningChart's Views.ViewXY namespace: the XY view holds its axes,
// series and cursors, draws nothing.
using System.Collections.Generic;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;

namespace Arction.Wpf.Charting.Views.ViewXY
{
    public class ViewXY
    {
        public List<AxisX> XAxes { get; } = new List<AxisX> { new AxisX() };
        public List<AxisY> YAxes { get; } = new List<AxisY>();
        public List<PointLineSeries> PointLineSeries { get; } = new List<PointLineSeries>();
        public List<LineSeriesCursor> LineSeriesCursors { get; } = new List<LineSeriesCursor>();
    }
    /// <summary>A vertical line at one X value.</summary>
    public class LineSeriesCursor
    {
        public double ValueAtXAxis { get; set; }
        public bool Visible { get; set; } = true;
    }
}
