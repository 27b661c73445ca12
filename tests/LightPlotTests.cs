/*
 * Checks the trend-plot classes through what they do. PlotPen turns each Value set since the last
 * SetValues into one point and trims its series, and ClearData drops points and pending reads.
 * XSpan scrolls and fits the X range, PlotPenSetup fits the Y axis, and CursorSelect orders a
 * picked range. Tests that rely on the static XSpan.StartTime and PlotPen.XMax set them first,
 * because their values carry over from earlier tests.
 */
using System;
using System.Linq;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using LightPlot;
using Xunit;

namespace Tests
{
    // One class, so the tests that use the static XMax and StartTime never run in parallel.
    public class LightPlotTests
    {
        /// <summary>
        /// Minimal IPlot with a settable isShown. The setup test turns it on so PlotPenSetup
        /// applies its Y range to the pen's axis.
        /// </summary>
        private class Plot : IPlot
        {
            public bool isShown { get; set; }
        }

        [Fact]
        public void SetValues_PlotsEachNewReadOnceAndKeepsTheBuffer()
        {
            // StartTime ten seconds back makes new points land near X 10. XMax is reset so the
            // range check below sees a value set by this pen.
            XSpan.StartTime = DateTime.Now.AddSeconds(-10);
            PlotPen.XMax = 0;
            var pen = new PlotPen();
            for (int i = 1; i <= 3; i++)
            {
                pen.Value = i;
                // With 2 as the argument, only the last two of the values 1, 2 and 3 are expected
                // to remain.
                pen.SetValues(2);
            }
            // A call with no new Value since the last call must add no point.
            pen.SetValues(2);
            Assert.Equal(new double[] { 2, 3 }, pen.PointLineSeries.Points.Select(t => t.Y));
            // Several reads between two calls all become points.
            pen.Value = 4;
            pen.Value = 5;
            pen.SetValues(10);
            Assert.Equal(new double[] { 2, 3, 4, 5 }, pen.PointLineSeries.Points.Select(t => t.Y));
            // X is expected to be the seconds since StartTime, about 10 here, and XMax follows the
            // newest point.
            Assert.InRange(PlotPen.XMax, 10, 20);
            Assert.Equal(PlotPen.XMax, pen.PointLineSeries.Points.Last().X);
        }

        [Fact]
        public void ClearData_RangeKeepsOnlyThatRange_AndClearDataDropsAPendingRead()
        {
            var pen = new PlotPen();
            pen.PointLineSeries.Points = new[] { new SeriesPoint(1, 1), new SeriesPoint(5, 2), new SeriesPoint(9, 3) };
            // The range 2 to 9 drops the point at X 1 and keeps both 5 and the end value 9.
            pen.ClearData(2, 9);
            Assert.Equal(new double[] { 5, 9 }, pen.PointLineSeries.Points.Select(t => t.X));
            pen.Value = 4;
            // ClearData without a range also discards the Value set before it, so the next
            // SetValues adds nothing.
            pen.ClearData();
            pen.SetValues(10);
            Assert.Equal(0, pen.PointLineSeries.PointCount);
        }

        [Fact]
        public void LiveUpdate_ScrollsOnlyPastTheRightEdge()
        {
            var span = new XSpan { Span = 60 };
            span.Max = 0;
            span.Min = -60;
            // -5 lies left of Max 0, so the view stays put.
            span.LiveUpdate(-5);
            Assert.Equal(0, span.Max);
            // 15 passes Max, so Max moves to 15 and Min to 15 - 60 = -45, keeping the span 60
            // wide.
            span.LiveUpdate(15);
            Assert.Equal(-45, span.Min);
            Assert.Equal(15, span.Max);
        }

        [Fact]
        public void AutoScale_FitsThePensData_OrTheSpanEndingAtXMax()
        {
            var pen = new PlotPen();
            pen.PointLineSeries.Points = new[] { new SeriesPoint(3, 1), new SeriesPoint(8, 2) };
            var span = new XSpan { Span = 20, Pens = new[] { new PlotPenSetup(pen, new Plot()) } };
            // With data, AutoScale fits X to the first and last point, 3 and 8.
            span.AutoScale();
            Assert.Equal(3, span.Min);
            Assert.Equal(8, span.Max);
            pen.ClearData();
            PlotPen.XMax = 50;
            // With no points, it shows Span 20 ending at XMax: 50 - 20 = 30 up to 50.
            span.AutoScale();
            Assert.Equal(30, span.Min);
            Assert.Equal(50, span.Max);
        }

        [Fact]
        public void PlotPenSetup_AutoScaleWidensAFlatTrace_AndAppliesWhenShown()
        {
            var pen = new PlotPen();
            pen.PointLineSeries.Points = new[] { new SeriesPoint(0, 4), new SeriesPoint(1, 4) };
            var setup = new PlotPenSetup(pen, new Plot { isShown = true });
            // A trace flat at 4 has zero height, so the range is widened by 0.5 on each side.
            // Because isShown is true, the range also lands on the pen's AxisY.
            setup.AutoScale(false);
            Assert.Equal(3.5, setup.YMin);
            Assert.Equal(4.5, setup.YMax);
            Assert.Equal(3.5, pen.AxisY.Minimum);
            Assert.Equal(4.5, pen.AxisY.Maximum);
        }

        [Fact]
        public void CursorSelect_PicksAnOrderedRangeOnlyInRangeMode()
        {
            var select = new CursorSelect(new LineSeriesCursor(), new LineSeriesCursor());
            // In the default mode, a selection is not a range.
            select.Select(5);
            Assert.False(select.IsRange);
            select.CursorMode = CursorSelect.enumCursorMode.RangeVirticle;
            select.Select(8);
            // 8 is picked, then 2; Start and End still come out in ascending order.
            select.Select(2);
            Assert.True(select.IsRange);
            Assert.Equal(2, select.Start);
            Assert.Equal(8, select.End);
            // Reset also returns the mode to None.
            select.Reset();
            Assert.False(select.IsRange);
            Assert.Equal(CursorSelect.enumCursorMode.None, select.CursorMode);
        }
    }
}
