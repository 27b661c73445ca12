using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Arction.Wpf.Charting;
using WPFTools.Tools;

namespace LightPlot
{
    /// <summary>
    /// What the linear and XY charts share: the chart in the middle, the sample buttons on top
    /// (ShowSample), the pen group on the right (ShowGroup: per pen, show or hide it, its Y range
    /// and an auto-scale, with its newest value when ShowValue), the pen setups shown and the
    /// update bracket. Colours follow ColorSet.
    /// </summary>
    public abstract class ChartHost : UserControl
    {
        public LightningChart Chart { get; } = new LightningChart();
        public Button btnSample { get; } = new Button { Content = "Sample" };
        public Button btnPause { get; } = new Button { Content = "Pause", IsEnabled = false };
        public Button btnClearData { get; } = new Button { Content = "Clear Data" };

        protected readonly StackPanel pnlSample = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly StackPanel pnlLegend = new StackPanel { Margin = new Thickness(4) };
        /// <summary>The pen group's labels, each with its pen in Tag.</summary>
        private readonly List<TextBlock> labels = new List<TextBlock>();
        /// <summary>The setups on the chart now.</summary>
        protected readonly List<PlotPenSetup> shown = new List<PlotPenSetup>();
        private bool isUpdating;

        protected ChartHost()
        {
            foreach (var b in new[] { btnSample, btnPause, btnClearData })
                AddButton(b);
            var dock = new DockPanel();
            DockPanel.SetDock(pnlSample, Dock.Top);
            DockPanel.SetDock(pnlLegend, Dock.Right);
            dock.Children.Add(pnlSample);
            dock.Children.Add(pnlLegend);
            dock.Children.Add(Chart);
            Content = dock;
            ShowGroup = ShowSample = false;
            ColorSet.colorSet.PropertyChanged += ColorSet_PropertyChanged;
            ColorSet_PropertyChanged(null, null);
        }
        protected void AddButton(Button b)
        {
            b.Margin = new Thickness(2);
            b.Padding = new Thickness(6, 0, 6, 0);
            pnlSample.Children.Add(b);
        }
        private void ColorSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Background = new SolidColorBrush(ColorSet.colorSet.BackColor);
            Chart.Background = new SolidColorBrush(ColorSet.colorSet.PlotColor);
            Foreground = Chart.Foreground = new SolidColorBrush(ColorSet.colorSet.ForeColor);
        }

        public bool ShowGroup
        {
            get { return pnlLegend.Visibility == Visibility.Visible; }
            set { pnlLegend.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }
        public bool ShowSample
        {
            get { return pnlSample.Visibility == Visibility.Visible; }
            set { pnlSample.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }
        private bool _ShowValue;
        public bool ShowValue
        {
            get { return _ShowValue; }
            set { _ShowValue = value; UpdateLegend(); }
        }

        private IList<PlotPenSetup> _Pens;
        /// <summary>The plot's pen setups; null takes every pen off the chart.</summary>
        public IList<PlotPenSetup> Pens
        {
            get { return _Pens; }
            set
            {
                _Pens = value;
                foreach (var p in shown.ToList())
                    RemovePen(p);
                foreach (var p in value ?? new PlotPenSetup[0])
                {
                    p.Apply();
                    shown.Add(p);
                }
                ShowPens();
                BuildGroup();
            }
        }
        /// <summary>Puts the shown setups' series and axes on the chart.</summary>
        protected abstract void ShowPens();

        /// <summary>Takes a setup's series and axis off the chart.</summary>
        public void RemovePen(PlotPenSetup pen)
        {
            shown.Remove(pen);
            foreach (var s in new[] { pen.Pen.PointLineSeries, pen.Pen.ZoomPointLineSeries, pen.XYSeries })
                Chart.ViewXY.PointLineSeries.Remove(s);
            Chart.ViewXY.YAxes.Remove(pen.Pen.AxisY);
            Chart.ViewXY.YAxes.Remove(pen.Pen.ZoomAxisY);
            BuildGroup();
        }

        /// <summary>
        /// Holds drawing until EndUpdate. A second BeginUpdate before EndUpdate does nothing, so
        /// one EndUpdate always ends the bracket.
        /// </summary>
        public void BeginUpdate()
        {
            if (isUpdating)
                return;
            isUpdating = true;
            Chart.BeginUpdate();
        }
        public void EndUpdate()
        {
            if (!isUpdating)
                return;
            UpdateLegend();
            isUpdating = false;
            Chart.EndUpdate();
        }
        /// <summary>Takes every pen off the chart.</summary>
        public virtual void Clear()
        {
            Pens = null;
        }

        /// <summary>
        /// A row per shown pen, hidden ones too: YMin and YMax fields, "Auto" (the pattern plot
        /// fits its zoom samples) and a check box for Visible labelled in the pen's colour. Built
        /// only when the pens change, so a field being typed in keeps its focus.
        /// </summary>
        private void BuildGroup()
        {
            pnlLegend.Children.Clear();
            labels.Clear();
            foreach (var p in shown)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
                foreach (var name in new[] { "YMin", "YMax" })
                {
                    var tb = new TextBox { Width = 50, Margin = new Thickness(0, 0, 2, 0), ToolTip = name };
                    tb.SetBinding(TextBox.TextProperty, new Binding(name) { Source = p, StringFormat = "G6" });
                    row.Children.Add(tb);
                }
                var auto = new Button { Content = "Auto", Padding = new Thickness(4, 0, 4, 0) };
                auto.Click += (s, e) => p.AutoScale(this is PatternPlot);
                row.Children.Add(auto);
                var label = new TextBlock { Tag = p.Pen };
                var check = new CheckBox { Content = label, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                check.SetBinding(CheckBox.IsCheckedProperty, new Binding("Visible") { Source = p });
                row.Children.Add(check);
                labels.Add(label);
                pnlLegend.Children.Add(row);
            }
            UpdateLegend();
        }
        /// <summary>Puts each pen's label, colour and (ShowValue) newest value in its row.</summary>
        private void UpdateLegend()
        {
            foreach (var t in labels)
            {
                var pen = (PlotPen)t.Tag;
                t.Text = ShowValue ? pen.Label + "  " + pen.Value.ToString("G6") : pen.Label;
                t.Foreground = new SolidColorBrush(pen.Color);
            }
        }
    }
}
