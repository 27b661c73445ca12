using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Views.ViewXY;

namespace LightPlot
{
    /// <summary>
    /// The linear chart: pens against seconds from XSpan.StartTime. The X axis follows XSpan,
    /// whose Span is edited in the field beside the buttons.
    /// LineSeriesCursors[0] is the run-time cursor; [1] and [2] are the CursorSelect range.
    /// A click on the chart is a CursorSelect pick; a completed range redraws the pattern plot.
    /// </summary>
    public class ChartControl : ChartHost
    {
        private static readonly ChartControl instance = new ChartControl();
        public static ChartControl chartControl { get { return instance; } }

        public XSpan XSpan { get; } = new XSpan();
        public CursorSelect CursorSelect { get; }
        public AxisX XAxis { get { return Chart.ViewXY.XAxes[0]; } }
        public Button btnClearOutside { get; } = new Button { Content = "Clear Outside" };

        private ChartControl()
        {
            AddButton(btnClearOutside);
            // The span field: a new span is raised as "Span", which the program stores.
            pnlSample.Children.Add(new TextBlock { Text = "Span (s)", Margin = new Thickness(8, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center });
            var tbSpan = new TextBox { Width = 60, Margin = new Thickness(2) };
            tbSpan.SetBinding(TextBox.TextProperty, new Binding("Span") { Source = XSpan });
            pnlSample.Children.Add(tbSpan);
            for (int i = 0; i < 3; i++)
                Chart.ViewXY.LineSeriesCursors.Add(new LineSeriesCursor());
            CursorSelect = new CursorSelect(Chart.ViewXY.LineSeriesCursors[1], Chart.ViewXY.LineSeriesCursors[2]);
            XSpan.PropertyChanged += XSpan_PropertyChanged;
            XAxis.SetRange(XSpan.Min, XSpan.Max);
            Chart.MouseLeftButtonUp += Chart_MouseLeftButtonUp;
        }

        private void XSpan_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Min" || e.PropertyName == "Max")
                XAxis.SetRange(XSpan.Min, XSpan.Max);
        }
        private void Chart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CursorSelect.Select(XAxis.Minimum + e.GetPosition(Chart).X / Chart.ActualWidth * (XAxis.Maximum - XAxis.Minimum));
            if (CursorSelect.IsRange)
                PatternPlot.patternPlot.Plot();
        }

        protected override void ShowPens()
        {
            foreach (var p in shown)
            {
                Chart.ViewXY.PointLineSeries.Add(p.Pen.PointLineSeries);
                Chart.ViewXY.YAxes.Add(p.Pen.AxisY);
            }
            XSpan.Pens = shown;
        }
        /// <summary>Takes every pen off, drops the range pick and puts the X span back to -Span..0.</summary>
        public override void Clear()
        {
            base.Clear();
            CursorSelect.Reset();
            XSpan.Max = 0;
            XSpan.Min = -XSpan.Span;
        }
    }
}
