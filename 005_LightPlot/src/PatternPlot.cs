using System.Linq;
using Arction.Wpf.Charting.SeriesXY;

namespace LightPlot
{
    /// <summary>
    /// The pattern chart: each pen's samples inside the range picked on the linear chart
    /// (CursorSelect), or inside the linear chart's X span when no range is picked, drawn from
    /// x = 0 at the left end of that range.
    /// </summary>
    public class PatternPlot : ChartHost
    {
        private static readonly PatternPlot instance = new PatternPlot();
        public static PatternPlot patternPlot { get { return instance; } }

        private PatternPlot() { }

        protected override void ShowPens()
        {
            foreach (var p in shown)
            {
                Chart.ViewXY.PointLineSeries.Add(p.Pen.ZoomPointLineSeries);
                Chart.ViewXY.YAxes.Add(p.Pen.ZoomAxisY);
            }
            Plot();
        }
        /// <summary>Copies the picked range of every shown pen into its zoom series.</summary>
        public void Plot()
        {
            var cursor = ChartControl.chartControl.CursorSelect;
            var span = ChartControl.chartControl.XSpan;
            double from = cursor.IsRange ? cursor.Start : span.Min;
            double to = cursor.IsRange ? cursor.End : span.Max;
            BeginUpdate();
            foreach (var p in shown)
                p.Pen.ZoomPointLineSeries.Points = p.Pen.PointLineSeries.Points
                    .Where(t => t.X >= from && t.X <= to).Select(t => new SeriesPoint(t.X - from, t.Y)).ToArray();
            Chart.ViewXY.XAxes[0].SetRange(0, to - from);
            EndUpdate();
        }
    }
}
