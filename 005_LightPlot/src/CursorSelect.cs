using Arction.Wpf.Charting.Views.ViewXY;

namespace LightPlot
{
    /// <summary>
    /// Picks an x range on the linear chart with two vertical cursors. In RangeVirticle mode the
    /// first pick sets Start, the second sets End (the two are kept in order) and a third starts
    /// a new range. IsRange is true once both ends are picked.
    /// </summary>
    public class CursorSelect
    {
        public enum enumCursorMode { None, RangeVirticle }

        private readonly LineSeriesCursor start, end;
        public CursorSelect(LineSeriesCursor start, LineSeriesCursor end)
        {
            this.start = start;
            this.end = end;
            Reset();
        }

        public enumCursorMode CursorMode { get; set; }
        public double Start { get { return start.ValueAtXAxis; } }
        public double End { get { return end.ValueAtXAxis; } }
        public bool IsRange { get { return end.Visible; } }

        /// <summary>Back to no mode and no range, cursors hidden.</summary>
        public void Reset()
        {
            CursorMode = enumCursorMode.None;
            start.Visible = end.Visible = false;
        }
        /// <summary>A pick at x on the chart. Ignored unless in RangeVirticle mode.</summary>
        public void Select(double x)
        {
            if (CursorMode != enumCursorMode.RangeVirticle)
                return;
            if (!start.Visible || end.Visible)
            {
                start.ValueAtXAxis = x;
                start.Visible = true;
                end.Visible = false;
                return;
            }
            end.ValueAtXAxis = x;
            if (x < start.ValueAtXAxis)
            {
                end.ValueAtXAxis = start.ValueAtXAxis;
                start.ValueAtXAxis = x;
            }
            end.Visible = true;
        }
    }
}
