using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Arction.Wpf.Charting.SeriesXY;
using LightPlot;
using Microsoft.Win32;
using StripchartV.Data;
using WPFTools.Tools;

namespace StripchartV
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Setup
        /// <summary>
        /// Finishes a new or opened setup: undoes what Clear() left (isOpening, ConfiguringTab,
        /// the grid's source, the charts' update mode), hooks every pen and plot tab, puts the
        /// plot tabs in front of the add tab and shows the grid columns the pens' types need.
        /// </summary>
        private void Init()
        {
            dgPenSetup.ItemsSource = clsSetup.Setup.Pens;
            foreach (StripPen pen in clsSetup.Setup.Pens)
                pen.PropertyChanged += Pen_PropertyChanged;
            foreach (PlotTabItem plot in clsSetup.Setup.Plots)
            {
                plot.PropertyChanged += PlotTabItem_PropertyChanged;
                tabMain.Items.Insert(tabMain.Items.Count - 1, plot);
            }
            ChartControl.chartControl.EndUpdate();
            XYChartControl.chartControl.EndUpdate();
            if (clsSetup.Setup.UnitBrush != null)
                sbFooter.Background = clsSetup.Setup.UnitBrush;
            else
                sbFooter.ClearValue(BackgroundProperty);

            ShowPenColumns();

            // MakePlot rebuilds the plot pen lists on the next plot tab shown.
            clsSetup.Setup.isDirty = true;
            isOpening = false;
            ConfiguringTab = false;
        }

        /// <summary>Pen properties that are read state, not settings.</summary>
        private static readonly string[] PenRuntime = { "ReadState", "Value" };
        private static readonly string[] SetupSettings = { "ScanRate", "Buffer", "PreTrigger", "PostTrigger", "Note", "UnitText", "UnitBrush", "StartTime" };
        private static readonly string[] LoggingSettings = { "isUseTrigger", "isUseLogging", "LogInterval" };

        /// <summary>
        /// The public read/write instance properties of o that convert to and from text, as
        /// attributes in invariant text: the named ones, or every one not in skip. Null values are
        /// left out. A DateTime is written as XML time, as its invariant text drops the milliseconds.
        /// </summary>
        private static IEnumerable<XAttribute> ToXml(object o, string[] names, string[] skip = null)
        {
            foreach (PropertyInfo p in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetSetMethod() == null || p.GetIndexParameters().Length > 0 || (names == null ? skip.Contains(p.Name) : !names.Contains(p.Name)))
                    continue;
                TypeConverter conv = TypeDescriptor.GetConverter(p.PropertyType);
                object value = p.GetValue(o);
                if (value != null && conv.CanConvertFrom(typeof(string)))
                    yield return new XAttribute(p.Name, value is DateTime ? value : conv.ConvertToInvariantString(value));
            }
        }

        /// <summary>
        /// Sets the properties of o named by the element's attributes; names o does not have are
        /// skipped, so one element can carry settings of several objects.
        /// </summary>
        private static void FromXml(object o, XElement x)
        {
            foreach (XAttribute a in x.Attributes())
            {
                PropertyInfo p = o.GetType().GetProperty(a.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
                if (p != null && p.GetSetMethod() != null)
                    p.SetValue(o, TypeDescriptor.GetConverter(p.PropertyType).ConvertFromInvariantString(a.Value));
            }
        }

        /// <summary>A pen made from its settings element (Save, the clipboard).</summary>
        private static StripPen NewPen(XElement x)
        {
            var pen = new StripPen();
            FromXml(pen, x);
            return pen;
        }
        #endregion

        #region File
        /// <summary>
        /// Loads the .st4 file named by Filename into clsSetup.Setup: settings, pens with their
        /// samples, and plot tabs. Nothing is cleared when the file cannot be read.
        /// </summary>
        private void Open()
        {
            try
            {
                XElement doc = XElement.Load(Filename);
                Clear();
                try
                {
                    FromXml(clsSetup.Setup, doc.Element("Setup"));
                    FromXml(this, doc.Element("Logging"));
                    LightPlot.XSpan.StartTime = clsSetup.Setup.StartTime;
                    foreach (XElement x in doc.Element("Pens").Elements("Pen"))
                    {
                        StripPen pen = NewPen(x);
                        string data = (string)x.Element("Data");
                        if (!string.IsNullOrEmpty(data))
                            pen.PointLineSeries.Points = data.Split(';').Select(t => t.Split(',')).Select(t => new SeriesPoint(ParseNumber(t[0]), ParseNumber(t[1]))).ToArray();
                        clsSetup.Setup.Pens.Add(pen);
                    }
                    foreach (XElement x in doc.Element("Plots").Elements("Plot"))
                    {
                        var plot = new PlotTabItem { PlotFormat = (enumPlotFormat)Enum.Parse(typeof(enumPlotFormat), (string)x.Attribute("Format")) };
                        // Each plot pen names its pen by its place in Pens (tags need not be
                        // unique); MakePlot keeps these setups for the pens that are active.
                        foreach (XElement p in x.Elements("PlotPen"))
                        {
                            StripPen pen = clsSetup.Setup.Pens.ElementAtOrDefault((int)p.Attribute("Pen"));
                            if (pen == null || !pen.Active)
                                continue;
                            var ppen = new PlotPenSetup(pen, plot);
                            FromXml(ppen, p);
                            plot.PlotPens.Add(ppen);
                        }
                        clsSetup.Setup.Plots.Add(plot);
                    }
                    FitLoadedData();
                    // Saved plot pens keep their ranges (MakePlot would fit them to the data); a
                    // file without any is fitted.
                    clsSetup.Setup.isAutoScaleReqd = !clsSetup.Setup.Plots.Any(t => t.PlotPens.Count > 0);
                }
                finally
                {
                    Init();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Open " + Filename);
                Filename = "null";
            }
        }

        /// <summary>
        /// After samples are loaded (Open, Import): XMax is the latest sample, the buffer holds
        /// the longest pen and the X span, which the pattern plot also cuts by, holds every
        /// sample (the Span ending at XMax when they are all at one time).
        /// </summary>
        private void FitLoadedData()
        {
            var points = clsSetup.Setup.Pens.SelectMany(t => t.PointLineSeries.Points).ToList();
            StripPen.XMax = points.Count > 0 ? points.Max(t => t.X) : 0.0;
            Buffer = clsSetup.Setup.Pens.Select(t => t.PointLineSeries.PointCount).DefaultIfEmpty().Max();
            ChartControl.chartControl.XSpan.AutoScale(clsSetup.Setup.Pens);
        }

        private static double ParseNumber(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!CheckNag())
                return;
            var dlg = new OpenFileDialog { Filter = "Stripchart files (*.st4)|*.st4|All files (*.*)|*.*" };
            if (dlg.ShowDialog(this) != true)
                return;
            Filename = dlg.FileName;
            Open();
        }

        private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (Filename == "null")
                SaveAs_Executed(sender, e);
            else
                Save(true, Filename, double.MinValue, double.MaxValue, true);
        }

        private void SaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = "Stripchart files (*.st4)|*.st4", DefaultExt = ".st4" };
            if (Filename != "null")
                dlg.FileName = Filename;
            if (dlg.ShowDialog(this) == true)
                Save(true, dlg.FileName, double.MinValue, double.MaxValue, true);
        }

        /// <summary>
        /// Writes the setup (settings, pens with every setting, plot tabs) and each pen's samples
        /// with startSec &lt;= x &lt;= endSec (seconds from Setup.StartTime) to path as .st4 XML.
        /// isUserSave makes path the setup's Filename, so the data counts as saved; isReport
        /// shows a failure in a message box instead of throwing. The loggers call it with both
        /// false, from a worker thread: the pens and charts are read on the UI thread.
        /// </summary>
        private bool Save(bool isUserSave, string path, double startSec, double endSec, bool isReport)
        {
            try
            {
                XElement doc = Dispatcher.Invoke(() => new XElement("Stripchart",
                    new XElement("Setup", ToXml(clsSetup.Setup, SetupSettings)),
                    new XElement("Logging", ToXml(this, LoggingSettings)),
                    new XElement("Pens", clsSetup.Setup.Pens.Select(pen => new XElement("Pen", ToXml(pen, null, PenRuntime),
                        new XElement("Data", string.Join(";", pen.PointLineSeries.Points.Where(t => t.X >= startSec && t.X <= endSec)
                            .Select(t => t.X.ToString("R", CultureInfo.InvariantCulture) + "," + t.Y.ToString("R", CultureInfo.InvariantCulture))))))),
                    new XElement("Plots", clsSetup.Setup.Plots.Select(plot => new XElement("Plot", new XAttribute("Format", plot.PlotFormat),
                        plot.PlotPens.Select(ppen => new XElement("PlotPen", new XAttribute("Pen", clsSetup.Setup.Pens.IndexOf((StripPen)ppen.Pen)), ToXml(ppen, null, PenRuntime))))))));
                // The log folder may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                doc.Save(path);
                if (isUserSave)
                    Filename = path;
                return true;
            }
            catch (Exception ex) when (isReport)
            {
                MessageBox.Show(ex.Message, "Save " + path);
                return false;
            }
        }

        /// <summary>MainWindow_Closing asks about unsaved data, stops sampling and shuts down.</summary>
        private void Exit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }
        #endregion

        #region Edit
        /// <summary>The pens of the selected rows or cells, in grid order.</summary>
        private List<StripPen> SelectedPens()
        {
            return dgPenSetup.SelectedCells.Select(t => t.Item).Concat(dgPenSetup.SelectedItems.Cast<object>())
                .OfType<StripPen>().Distinct().OrderBy(t => clsSetup.Setup.Pens.IndexOf(t)).ToList();
        }

        private void Cut_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Copy_Executed(sender, e);
            Delete_Executed(sender, e);
        }

        /// <summary>The clipboard gets the selected pens' settings as the .st4 Pen elements.</summary>
        private void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Clipboard.SetText(new XElement("Pens", SelectedPens().Select(pen => new XElement("Pen", ToXml(pen, null, PenRuntime)))).ToString());
        }

        /// <summary>
        /// Adds the clipboard's pens after the last selected pen, or at the end. Pens_CollectionChanged
        /// hooks them, and starts reading an active one while sampling.
        /// </summary>
        private void Paste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                List<StripPen> selected = SelectedPens();
                int idx = selected.Count > 0 ? clsSetup.Setup.Pens.IndexOf(selected.Last()) + 1 : clsSetup.Setup.Pens.Count;
                foreach (XElement x in XElement.Parse(Clipboard.GetText()).Elements("Pen"))
                    clsSetup.Setup.Pens.Insert(idx++, NewPen(x));
                // Pens added already active raise no "Active", so the plots' pen lists are rebuilt here.
                clsSetup.Setup.isDirty = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Paste Pens");
            }
        }

        /// <summary>Pens_CollectionChanged stops and disposes the removed pens.</summary>
        private void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            foreach (StripPen pen in SelectedPens())
                clsSetup.Setup.Pens.Remove(pen);
        }

        /// <summary>Replaces a text in the selected pens' tags, asked for in a small dialog.</summary>
        private void Replace_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var tbFind = new TextBox { Width = 200 };
            var tbReplace = new TextBox { Width = 200 };
            var dlg = new Window { Title = "Replace in Tags", Owner = this, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var btnOK = new Button { Content = "Replace", IsDefault = true, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(6, 0, 6, 0) };
            btnOK.Click += (s, a) => dlg.DialogResult = true;
            var btnCancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(6, 0, 6, 0) };
            dlg.Content = new StackPanel { Margin = new Thickness(4), Children = { LayoutRow("Find", tbFind), LayoutRow("Replace with", tbReplace), LayoutRow("", btnOK, btnCancel) } };
            dlg.Loaded += (s, a) => tbFind.Focus();
            if (dlg.ShowDialog() != true || tbFind.Text == "")
                return;
            foreach (StripPen pen in SelectedPens())
                pen.Tag = pen.Tag.Replace(tbFind.Text, tbReplace.Text);
        }
        #endregion

        #region Tools
        /// <summary>
        /// Shows a tool window at this window's top right, 100 down, as the browse windows are
        /// placed; one already open is brought forward. It is shown before it is placed: a window
        /// sized to its content has no Width, and ActualWidth is only measured after Show.
        /// </summary>
        private void ShowTool(Window w)
        {
            if (!w.IsVisible)
            {
                w.Owner = this;
                w.Show();
                var p = PointToScreen(new Point(ActualWidth - w.ActualWidth, 100));
                w.Left = p.X / Misc.Wfct;
                w.Top = p.Y / Misc.Hfct;
            }
            else
                w.Focus();
            w.WindowState = WindowState.Normal;
        }

        /// <summary>Maps the connected OPC server's items; BwOPCMap_RunWorkerCompleted adds them.</summary>
        private void MenuItem_AutomapOPC_Click(object sender, RoutedEventArgs e)
        {
            ShowTool(automapOPCReport);
            if (!automapOPCReport.bwMap.IsBusy)
                automapOPCReport.bwMap.RunWorkerAsync();
        }

        /// <summary>Each mapped item becomes a pen, as a double click in the OPC browser adds it.</summary>
        private void BwOPCMap_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "OPC Automap");
                return;
            }
            foreach (string tag in automapOPCReport.Tags)
                OPCBrowse_ItemDoubleClick("OPC,," + tag + ",,");
        }

        /// <summary>Maps the Logix tab's controller; BwCLXMap_RunWorkerCompleted adds its tags.</summary>
        private void MenuItem_AutomapLogix_Click(object sender, RoutedEventArgs e)
        {
            ShowTool(automapLogixReport);
            if (!automapLogixReport.bwMap.IsBusy)
                automapLogixReport.bwMap.RunWorkerAsync();
        }

        /// <summary>Each mapped tag becomes a pen, as a double click in the Logix browser adds it.</summary>
        private void BwCLXMap_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "Logix Automap");
                return;
            }
            foreach (string tag in automapLogixReport.Tags)
                LogixBrowse_ItemDoubleClick(tag);
        }

        private void MenuItem_BrowseL5X_Click(object sender, RoutedEventArgs e)
        {
            ShowTool(BrowseL5X);
        }

        /// <summary>
        /// Writes the pens' samples to a CSV file. Single Time: one time column and a value column
        /// per pen, one row per sample time; otherwise a time and a value column per pen. Ordinal:
        /// times as seconds from StartTime; otherwise as date and time.
        /// </summary>
        private void MenuItem_Export_Click(object sender, MouseButtonEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", DefaultExt = ".csv" };
            if (dlg.ShowDialog(this) != true)
                return;
            XSpan span = ChartControl.chartControl.XSpan;
            List<StripPen> pens = clsSetup.Setup.Pens.Where(t => t.PointLineSeries.PointCount > 0).ToList();
            List<SeriesPoint[]> data = pens.Select(t => t.PointLineSeries.Points).ToList();
            Func<double, string> time = x => span.isOrdinal ? x.ToString(CultureInfo.InvariantCulture)
                : clsSetup.Setup.StartTime.AddSeconds(x).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            var lines = new List<string>();
            if (span.isSingleTime)
            {
                lines.Add("Time," + string.Join(",", pens.Select(t => t.Label)));
                var rows = new SortedDictionary<double, string[]>();
                for (int i = 0; i < pens.Count; i++)
                    foreach (SeriesPoint pt in data[i])
                    {
                        if (!rows.TryGetValue(pt.X, out string[] row))
                            rows[pt.X] = row = new string[pens.Count];
                        row[i] = pt.Y.ToString(CultureInfo.InvariantCulture);
                    }
                lines.AddRange(rows.Select(r => time(r.Key) + "," + string.Join(",", r.Value)));
            }
            else
            {
                lines.Add(string.Join(",", pens.Select(t => t.Label + " Time," + t.Label)));
                int count = data.Select(t => t.Length).DefaultIfEmpty().Max();
                for (int r = 0; r < count; r++)
                    lines.Add(string.Join(",", data.Select(t => r < t.Length ? time(t[r].X) + "," + t[r].Y.ToString(CultureInfo.InvariantCulture) : ",")));
            }
            File.WriteAllLines(dlg.FileName, lines);
        }

        /// <summary>
        /// Reads an exported CSV back: each value column's samples go to the pen with that label
        /// (a new pen when there is none), which is switched on so the plots show it. Dates become
        /// seconds from the first one, which is the new StartTime.
        /// </summary>
        private void MenuItem_Import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "CSV files (*.csv)|*.csv" };
            if (dlg.ShowDialog(this) != true || !ClearData())
                return;
            try
            {
                List<string[]> rows = File.ReadAllLines(dlg.FileName).Select(t => t.Split(',')).ToList();
                string[] head = rows[0];
                bool single = head[0] == "Time";
                DateTime? first = null;
                double X(string s)
                {
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
                        return x;
                    DateTime d = DateTime.Parse(s, CultureInfo.InvariantCulture);
                    first = first ?? d;
                    return (d - first.Value).TotalSeconds;
                }
                for (int v = 1; v < head.Length; v += single ? 1 : 2)
                {
                    int t = single ? 0 : v - 1;
                    StripPen pen = clsSetup.Setup.Pens.FirstOrDefault(p => p.Label == head[v]);
                    if (pen == null)
                    {
                        pen = new StripPen { Label = head[v] };
                        clsSetup.Setup.Pens.Add(pen);
                    }
                    pen.PointLineSeries.Points = rows.Skip(1).Where(r => r.Length > v && r[v] != "")
                        .Select(r => new SeriesPoint(X(r[t]), ParseNumber(r[v]))).ToArray();
                    pen.Active = true;
                }
                if (first != null)
                    clsSetup.Setup.StartTime = LightPlot.XSpan.StartTime = first.Value;
                FitLoadedData();
                clsSetup.Setup.isAutoScaleReqd = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Import " + dlg.FileName);
            }
        }

        /// <summary>The chart colours and font; changes come back through ColorSet_PropertyChanged and CcpColor_FontChanged.</summary>
        private void MenuItemColors_Click(object sender, RoutedEventArgs e)
        {
            ChartColorPicker.chartColorPicker.Init(new FontObject(FontFamily, FontWeight, FontStyle, FontSize));
            ShowTool(ChartColorPicker.chartColorPicker);
        }

        /// <summary>Stores a chart colour under "StripchartV" as the constructor reads it: A, R, G, B.</summary>
        private void ColorSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Color c = e.PropertyName == "BackColor" ? ColorSet.colorSet.BackColor
                : e.PropertyName == "PlotColor" ? ColorSet.colorSet.PlotColor : ColorSet.colorSet.ForeColor;
            RegistryTools.SetColor(e.PropertyName, new[] { c.A, c.R, c.G, c.B }, "StripchartV");
        }

        /// <summary>Applies the picked font and stores it under "StripchartV" for the next start.</summary>
        private void CcpColor_FontChanged(FontObject fo)
        {
            SetFont(fo);
            RegistryTools.SetFont(fo.ToString(), "StripchartV");
        }

        /// <summary>The font is inherited by every element of the window, charts included.</summary>
        private void SetFont(FontObject fo)
        {
            FontFamily = fo.FontFamily;
            FontWeight = fo.FontWeight;
            FontStyle = fo.FontStyle;
            FontSize = fo.FontSize;
        }
        #endregion

        #region Help and Licence
        private void MenuItem_Help_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Setup tab: choose each pen's source and tag in the grid, or use a source tab's Browse and double click a tag. Switch the pens on with Active.\n\n" +
                "Sample starts and stops reading; Pause holds the plot. Select the + tab to add a plot tab; right click a plot tab's header for its format, to move or to delete it.\n\n" +
                "Logging tab: Use Trigger saves PreTrigger to PostTrigger seconds around a trigger; Use Logging saves every Log Interval hours. Files go to Log Path.\n\n" +
                "File saves and opens setups with their data (.st4); Tools exports and imports the samples as CSV.",
                "StripchartV Help");
        }

        private void MenuItem_About_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("StripchartV\nVersion " + Assembly.GetExecutingAssembly().GetName().Version, "About StripchartV");
        }

        private void MenuItem_License_Click(object sender, RoutedEventArgs e)
        {
            ShowTool(License);
        }

        /// <summary>An unlicensed copy shows the nag; the user may go on or exit.</summary>
        private void CheckLicense()
        {
            if (!License.isLicensed)
                ShowTool(LicenseNag);
        }

        /// <summary>The nag's Exit closes the program through MainWindow_Closing.</summary>
        private void LicenseNag_ShutdownEvent(object sender, EventArgs e)
        {
            Close();
        }
        #endregion
    }
}
