using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LightPlot;

namespace StripchartV.Data
{
    /// <summary>
    /// One plot tab. It keeps its own pen settings (PlotPens) and format; the charts themselves
    /// are shared singletons, so Plot() moves the chart for this tab's format into the tab. The
    /// header's context menu chooses the format and asks MainWindow, through PropertyChanged
    /// "Delete", "Left" and "Right", to delete or move the tab.
    /// </summary>
    public class PlotTabItem : TabItem, INotifyPropertyChanged, IPlot
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<PlotPenSetup> PlotPens { get; } = new ObservableCollection<PlotPenSetup>();

        private readonly TextBlock header = new TextBlock();
        /// <summary>
        /// The formats' names by value: ToString could give an alias such as "Pen".
        /// </summary>
        private static readonly string[] FormatNames = { "Linear", "XY", "Pattern" };

        public PlotTabItem()
        {
            var menu = new ContextMenu();
            foreach (var format in new[] { enumPlotFormat.Linear, enumPlotFormat.XY, enumPlotFormat.Pattern })
                // The tab is selected first: MakePlot, which a format change runs, plots the selected tab.
                AddItem(menu, FormatNames[(int)format], () => { IsSelected = true; PlotFormat = format; });
            menu.Items.Add(new Separator());
            AddItem(menu, "Move Left", () => Notify("Left"));
            AddItem(menu, "Move Right", () => Notify("Right"));
            AddItem(menu, "Delete", () => Notify("Delete"));
            header.ContextMenu = menu;
            header.ToolTip = "Right click for format, move and delete";
            header.Text = FormatNames[0];
            Header = header;
        }

        private static void AddItem(ContextMenu menu, string text, System.Action action)
        {
            var item = new MenuItem { Header = text };
            item.Click += (s, e) => action();
            menu.Items.Add(item);
        }

        private void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool _isShown;
        /// <summary>
        /// True while this tab shows the charts; the live plot pass updates only the shown tab.
        /// </summary>
        public bool isShown
        {
            get { return _isShown; }
            set { _isShown = value; Notify("isShown"); }
        }

        private enumPlotFormat _PlotFormat = enumPlotFormat.Linear;
        public enumPlotFormat PlotFormat
        {
            get { return _PlotFormat; }
            set
            {
                if (_PlotFormat == value) return;
                _PlotFormat = value;
                header.Text = FormatNames[(int)value];
                Notify("PlotFormat");
            }
        }

        /// <summary>
        /// Drops this tab's pen settings and the chart it shows; called before the tab is removed.
        /// </summary>
        public void Clear()
        {
            foreach (var pen in PlotPens)
                pen.Clear();
            PlotPens.Clear();
            Content = null;
            isShown = false;
        }

        /// <summary>
        /// Shows the chart(s) for PlotFormat as the tab's content; MakePlot calls it once it has
        /// given them this tab's pens. A pen setup changed while this tab is shown goes to its
        /// pen's axes itself (PlotPenSetup.Apply).
        /// Pattern shows the linear chart (where the range is picked) above the pattern plot.
        /// </summary>
        public void Plot()
        {
            if (PlotFormat == enumPlotFormat.XY)
            {
                Show(XYChartControl.chartControl);
            }
            else
            {
                if (PlotFormat == enumPlotFormat.Pattern)
                {
                    if (!(Content is Grid grid && grid.Children.Contains(PatternPlot.patternPlot) && grid.Children.Contains(ChartControl.chartControl)))
                    {
                        Detach(ChartControl.chartControl);
                        Detach(PatternPlot.patternPlot);
                        grid = new Grid();
                        grid.RowDefinitions.Add(new RowDefinition());
                        grid.RowDefinitions.Add(new RowDefinition());
                        // Shown first: the tab control still shows the chart of the tab left
                        // before, and lets go of it only when this tab's content changes.
                        Content = grid;
                        Grid.SetRow(PatternPlot.patternPlot, 1);
                        grid.Children.Add(ChartControl.chartControl);
                        grid.Children.Add(PatternPlot.patternPlot);
                    }
                }
                else
                    Show(ChartControl.chartControl);
            }
            isShown = true;
        }

        private void Show(FrameworkElement chart)
        {
            if (Content == chart)
                return;
            Detach(chart);
            Content = chart;
        }

        /// <summary>
        /// Live update of the XY chart from this tab's pens; the caller holds the chart's update.
        /// </summary>
        public void PlotXY()
        {
            XYChartControl.chartControl.PlotXY();
        }

        /// <summary>
        /// Takes a chart out of the tab or grid that holds it, so it can be placed in this tab.
        /// </summary>
        private static void Detach(FrameworkElement element)
        {
            if (element.Parent is Panel panel)
                panel.Children.Remove(element);
            else if (element.Parent is ContentControl control)
                control.Content = null;
        }
    }
}
