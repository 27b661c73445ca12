using System;
using System.Linq;
using System.Windows.Data;
using Arction.Wpf.Charting.SeriesXY;

namespace LightPlot
{
    /// <summary>
    /// The XY chart: every pen after the first against the first pen. The X axis is the first
    /// pen's value range.
    /// </summary>
    public class XYChartControl : ChartHost
    {
        private static readonly XYChartControl instance = new XYChartControl();
        public static XYChartControl chartControl { get { return instance; } }

        private XYChartControl()
        {
            // The program sets the sample buttons' state on the linear chart only; these follow it.
            var c = ChartControl.chartControl;
            btnSample.SetBinding(ContentProperty, new Binding("Content") { Source = c.btnSample });
            btnPause.SetBinding(ContentProperty, new Binding("Content") { Source = c.btnPause });
            btnPause.SetBinding(IsEnabledProperty, new Binding("IsEnabled") { Source = c.btnPause });
        }

        protected override void ShowPens()
        {
            foreach (var p in shown.Skip(1))
            {
                Chart.ViewXY.PointLineSeries.Add(p.XYSeries);
                Chart.ViewXY.YAxes.Add(p.Pen.AxisY);
            }
            PlotXY();
        }
        /// <summary>
        /// Pairs the newest samples of the first pen (x) with the newest samples of each other pen
        /// (y), as many pairs as the shorter of the two holds, and fits the X axis to the first
        /// pen's Y range.
        /// </summary>
        public void PlotXY()
        {
            if (shown.Count < 2)
                return;
            var x = shown[0].Pen.PointLineSeries.Points;
            foreach (var p in shown.Skip(1))
            {
                var y = p.Pen.PointLineSeries.Points;
                int n = Math.Min(x.Length, y.Length);
                var points = new SeriesPoint[n];
                for (int i = 0; i < n; i++)
                    points[i] = new SeriesPoint(x[x.Length - n + i].Y, y[y.Length - n + i].Y);
                p.XYSeries.Points = points;
            }
            Chart.ViewXY.XAxes[0].SetRange(shown[0].YMin, shown[0].YMax);
        }
    }
}
