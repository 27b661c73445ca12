// Stand-in for Arction LightningChart (Arction.Wpf.Charting): a plain replacement for the
// renderer. It holds the chart's title, view, axes, series and cursors and draws only its
// background (so it can be clicked).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Arction.Wpf.Charting.Titles;
using Arction.Wpf.Charting.Views.ViewXY;

namespace Arction.Wpf.Charting
{
    /// <summary>
    /// The chart control: a title and one XY view. It redraws when the last open BeginUpdate is
    /// ended.
    /// </summary>
    public class LightningChart : Control
    {
        public ChartTitle Title { get; } = new ChartTitle();
        public ViewXY ViewXY { get; } = new ViewXY();
        /// <summary>Open BeginUpdate calls not yet ended.</summary>
        private int updateLevel;

        public void BeginUpdate()
        {
            updateLevel++;
        }
        public void EndUpdate()
        {
            if (updateLevel > 0 && --updateLevel == 0)
                InvalidateVisual();
        }
        /// <summary>Fills the chart with Background; without it a click would pass through.</summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
        }
    }
}
