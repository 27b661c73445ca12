/*
 * Keeps the pen list, the plot tabs and the tag browse windows of the main window in step with
 * each other. When pens leave the collection they are detached from every plot, their chart series
 * and axes are disposed, and during live reading their subscriptions are dropped from the matching
 * reader; pens that are added get a property-change handler. Tab selection and the plot tabs' own
 * commands (Delete, Left, Right, PlotFormat) all end in MakePlot. MakePlot rebuilds each plot's
 * pen list when the setup is dirty, then hands the selected tab's pens to the chart for its
 * format. The ConfiguringTab flag stops tab changes made by code from building plots twice.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using Arction.Wpf.Charting;

using StripchartV.Data;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using OPC;
using System.ComponentModel;
using WPFTools.Controls;
using System.Collections.Specialized;
using static PLCReadLib.Controls.LogixBrowse;
using System.IO;
using LightPlot;
using static PLCReadLib.Controls.S7Browse;
using static PLCReadLib.Controls.Micro8xxBrowse;


namespace StripchartV
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// The pen variable holds the pen being processed, so an exception can be reported against
		/// it; it is null if the failure happens before either loop starts.
		/// </summary>
		private void Pens_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
            StripPen pen = null;
            try
            {
                // While isOpening is set, collection changes are ignored entirely, so no handlers
                // are attached and nothing is torn down.
                if (isOpening)
                    return;

                if (e.OldItems != null)
				{
					clsSetup.Setup.isDirty = true;
					// OPC tags of removed pens are gathered here and taken off the OPC reader in a
					// single RemoveItems call once every removed pen has been handled.
					List<string> tags = new List<string>();
					foreach (StripPen item in e.OldItems)
					{
                        pen = item;
						foreach (PlotTabItem plot in clsSetup.Setup.Plots)
						{
							// A pen appears in a plot only through a PlotPenSetup wrapper, so each
							// plot is searched for one; when found it is removed from the linear,
							// XY and pattern charts.
							PlotPenSetup ppen = plot.PlotPens.FirstOrDefault(t => t.Pen == item);
							if (ppen != null)
							{
								ChartControl.chartControl.RemovePen(ppen);
								XYChartControl.chartControl.RemovePen(ppen);
								PatternPlot.patternPlot.RemovePen(ppen);
							}
						}
						// The handler is unhooked before the pen's series and axes are disposed,
						// so the removed pen no longer drives Pen_PropertyChanged.
						item.PropertyChanged -= Pen_PropertyChanged;
						item.PointLineSeries.Dispose();
						item.ZoomPointLineSeries.Dispose();
						item.AxisY.Dispose();
						item.ZoomAxisY.Dispose();
						// Reader-side cleanup runs only during live reading; each data type has
						// its own read list and device collection.
						if (clsSetup.Setup.isLive)
						{
							if (item.DataType == enumDataType.OPC)
							{
								clsSetup.Setup.ReadOPCPens.Remove(item);
								tags.Add(item.Tag);
							}
							else if (item.DataType == enumDataType.Logix)
							{
                                clsSetup.Setup.ReadLogixPens.Remove(item);
                                // A Logix device is matched by IP address and route path; if none
                                // matches, the pen is still removed from the read list.
                                var logix = clsSetup.Setup.LogixItems.FirstOrDefault(t => t.IPAddress == item.IPAddress && t.RoutePath == item.RoutePath);
                                if (logix != null)
                                    logix.Unsubscribe(item.Tag);

                            }
                            else if (item.DataType == enumDataType.Micro8xx)
                            {
                                clsSetup.Setup.ReadMicro8xxPens.Remove(item);
                                // Micro8xx, SLC500 and PLC5 devices are matched by IP address
                                // alone, and the subscribed tag object is looked up by its tag
                                // name.
                                var micro = clsSetup.Setup.Micro8xxItems.FirstOrDefault(t => t.IPAddress == item.IPAddress);
                                if (micro != null)
                                    micro.Unsubscribe(micro.Tags.FirstOrDefault(t => t.Tag == item.Tag));

                            }
                            else if (item.DataType == enumDataType.SLC500)
                            {
                                clsSetup.Setup.ReadSLC500Pens.Remove(item);
                                var slc = clsSetup.Setup.SLC500Items.FirstOrDefault(t => t.IPAddress == item.IPAddress);
                                if (slc != null)
                                    slc.Unsubscribe(slc.Tags.FirstOrDefault(t=>t.Tag == item.Tag));

                            }
                            else if (item.DataType == enumDataType.PLC5)
                            {
                                clsSetup.Setup.ReadPLC5Pens.Remove(item);
                                var plc = clsSetup.Setup.PLC5Items.FirstOrDefault(t => t.IPAddress == item.IPAddress);
                                if (plc != null)
                                    plc.Unsubscribe(plc.Tags.FirstOrDefault(t => t.Tag == item.Tag));

                            }
                            else if (item.DataType == enumDataType.S7)
                            {
                                clsSetup.Setup.ReadS7Pens.Remove(item);
                                // An S7 device must match on IP address, CPU type, rack and slot
                                // together.
                                var s7 = clsSetup.Setup.S7Items.FirstOrDefault(t => t.IPAddress == item.IPAddress && t.CpuType == item.CpuType && t.Rack == item.Rack && t.Slot == item.Slot);
                                if (s7 != null)
                                    s7.Unsubscribe(s7.Tags.FirstOrDefault(t => t.Tag == item.Tag));

                            }
                            else if (item.DataType == enumDataType.ModbusTCP)
                            {
                                // Modbus unsubscription is left entirely to the setup object.
                                clsSetup.Setup.ModbusTCPUnsubscribe(item);
                            }
                            else if (item.DataType == enumDataType.ModbusRTU)
                            {
                                clsSetup.Setup.ModbusRTUUnsubscribe(item);
                            }
                        }
					}
					// Called for every batch of removed pens, including with an empty list when
					// none of them was an OPC pen.
					OPCRead.opcRead.RemoveItems(tags);
					tags.Clear();
                }
				if (e.NewItems != null)
				{
					foreach (StripPen item in e.NewItems)
					{
                        pen = item;
						item.PropertyChanged += Pen_PropertyChanged;
						// An added pen that is already active during live reading re-raises its
						// Active notification, so Pen_PropertyChanged runs for it.
						if (item.Active && clsSetup.Setup.isLive)
							item.NotifyPropertyChanged("Active");
					}
				}
			}
			catch(Exception ex)
			{
				ReadError(pen, "Add remove pen", ex.Message);
			}
        }
		private void Setup_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "PostTrigger")
			{
				// Live: remaining = PostTrigger minus seconds since TriggerTime, truncated;
				// PostTrigger 60 with a trigger 15.4 s ago gives 44.6, stored as 44.
				if (clsSetup.Setup.isLive)
					PostTimeRemain = (int)(clsSetup.Setup.PostTrigger - (DateTime.Now - clsSetup.Setup.TriggerTime).TotalSeconds);
				else
					PostTimeRemain = clsSetup.Setup.PostTrigger;
			}
			else if (e.PropertyName == "UnitText")
			{
				// Spaces are removed before the length test, so "A 1" (two characters left)
				// becomes the title while "X" or "  " leaves the title unchanged.
				if (clsSetup.Setup.UnitText.Replace(" ", "").Length > 1)
					Title = clsSetup.Setup.UnitText;
			}
		}

		private void btnResetFilter_Click(object sender, RoutedEventArgs e)
		{
			dgPenSetup.Filter = "";
		}

        /// <summary>
        /// Selects the pen's row, then opens the browse window for its data type and copies the
        /// pen's connection settings into it; the window is opened first, then filled. SLC500 and
        /// PLC5 pens have no branch here and open nothing.
        /// </summary>
        private void DgPenSetup_BrowseEvent(StripPen StripPen)
        {
            dgPenSetup.SelectedCells.Clear();
            dgPenSetup.SelectedItem = StripPen;
            if (StripPen.DataType == enumDataType.OPC)
            {
                // The pen is passed as sender; the browse click handlers shown do not use their
                // arguments.
                btnOPCBrowseItems_Click(StripPen, null);
            }
            else if (StripPen.DataType == enumDataType.Logix)
            {
                btnLogixBrowse_Click(StripPen, null);
                logixBrowse.Logix.IPAddress = StripPen.IPAddress;
                logixBrowse.Logix.RoutePath = StripPen.RoutePath;
            }
            else if (StripPen.DataType == enumDataType.Micro8xx)
            {
                btnMicro8xxBrowse_Click(StripPen, null);
                micro8xxBrowse.Micro8xx.IPAddress = StripPen.IPAddress;
            }
            else if (StripPen.DataType == enumDataType.S7)
            {
                btnS7Browse_Click(StripPen, null);
                s7Browse.S7.IPAddress = StripPen.IPAddress;
                s7Browse.S7.CpuType = StripPen.CpuType;
                s7Browse.S7.Rack = StripPen.Rack;
                s7Browse.S7.Slot = StripPen.Slot;
            }
            else if (StripPen.DataType == enumDataType.ModbusTCP)
            {
                btnModbusBrowseItems_Click(StripPen, null);
                Modbus.ModbusTCPBrowse.modbusBrowse.tcpModbus.ModbusIPAddress = StripPen.IPAddress;
            }
            else if (StripPen.DataType == enumDataType.ModbusRTU)
            {
                btnModbusRTUBrowseItems_Click(StripPen, null);
            }
        }
        /// <summary>
        /// Centres the log summary horizontally on this window, 100 pixels below its top edge.
        /// </summary>
        private void btnBrowseLogs_Click(object sender, RoutedEventArgs e)
        {
            LogSummary.Folder = LogPath;
            if (!LogSummary.IsVisible)
            {
                LogSummary.Owner = this;
                // The screen point is taken before Show, but the window is placed only after Show,
                // because its ActualWidth stays zero until it has been laid out.
                var pos = PointToScreen(new Point(ActualWidth / 2, 100));
                LogSummary.Show();
                LogSummary.Left = (pos.X - LogSummary.ActualWidth / 2) / WPFTools.Tools.Misc.Wfct;
                LogSummary.Top = pos.Y / WPFTools.Tools.Misc.Hfct;
            }
            else
                LogSummary.Focus();

            // Restores the window if it was minimised, whether it was just shown or only focused.
            LogSummary.WindowState = WindowState.Normal;
        }

        private void btnSetLogPath_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first, so the dialog can open already pointing at it.
            if (!Directory.Exists(LogPath))
                Directory.CreateDirectory(LogPath);

            var fbd = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = "Select a folder to save automatically created log files...",
                SelectedPath = LogPath,
            };
            // LogPath changes only when the dialog returns OK.
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                LogPath = fbd.SelectedPath;
        }
        /// <summary>
        /// Tab 0 is the pen setup tab, plot i sits at tab i+1, and the last tab is a placeholder
        /// that adds a plot. The OriginalSource test ignores SelectionChanged events that bubble up
        /// from inner selectors such as the pen grid.
        /// </summary>
        private void TabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource is TabControl && !ConfiguringTab)
            {
                ConfiguringTab = true;
                var idx = tabMain.SelectedIndex - 1;

                // Selecting the setup tab only marks every plot as not shown.
                if (idx < 0)
                {
                    ConfiguringTab = false;
                    foreach (var item in clsSetup.Setup.Plots)
                        item.isShown = false;
                    return;
                }
                // ConfiguringTab is cleared before SelectedIndex is set to 0, so the re-entered
                // handler gets idx -1 and hides every plot.
                if (clsSetup.Setup.Pens.Count(t => t.Active) < 1)
                {
                    ConfiguringTab = false;
                    MessageBox.Show("No pens are active", "Plot");
                    tabMain.SelectedIndex = 0;
                    return;
                }
                // Leaving a pattern tab resets the cursor selection that MakePlot set up on the
                // linear chart for it.
                if (e.RemovedItems.Count > 0)
                {
                    if (e.RemovedItems[0] is PlotTabItem removedTabItem)
                    {
                        if (removedTabItem.PlotFormat == enumPlotFormat.Pattern)
                        {
                            ChartControl.chartControl.CursorSelect.Reset();
                        }
                    }
                }

                PlotTabItem TabItem = null;
                // With two plots the tabs are [setup, P1, P2, +]; selecting tab 3 gives idx 2 ==
                // Count, so a new plot is inserted at tab 3, in front of the placeholder. Its
                // IsSelected change re-enters this handler, which ignores it while ConfiguringTab
                // is set.
                if (idx < clsSetup.Setup.Plots.Count)
                    TabItem = clsSetup.Setup.Plots[idx];
                else if (idx == clsSetup.Setup.Plots.Count)
                {
                    // Marking the setup dirty makes MakePlot fill the new plot with the active
                    // pens.
                    clsSetup.Setup.isDirty = true;
                    TabItem = new PlotTabItem();
                    clsSetup.Setup.Plots.Add(TabItem);
                    TabItem.PropertyChanged += PlotTabItem_PropertyChanged;
                    tabMain.Items.Insert(tabMain.Items.Count - 1, TabItem);
                    TabItem.IsSelected = true;
                }
                Mouse.OverrideCursor = Cursors.Wait;
                MakePlot();
                Mouse.OverrideCursor = null;
                ConfiguringTab = false;
            }
        }
        /// <summary>
        /// Plot tabs send commands as property-change names. Because of the setup tab, plot index
        /// idx is always tab index idx + 1.
        /// </summary>
        private void PlotTabItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "Delete")
                {
                    ConfiguringTab = true;
                    PlotTabItem TabItem = sender as PlotTabItem;
                    // After a delete, tab index idx selects the plot just before the removed one,
                    // or the setup tab when the first plot was deleted.
                    var idx = clsSetup.Setup.Plots.IndexOf(TabItem);
                    TabItem.Clear();
                    clsSetup.Setup.Plots.Remove(TabItem);
                    tabMain.Items.Remove(TabItem);
                    TabItem.PropertyChanged -= PlotTabItem_PropertyChanged;
                    // At least one plot tab always remains; a fresh empty one is created at tab 1,
                    // but idx 0 then selects the setup tab.
                    if (clsSetup.Setup.Plots.Count < 1)
                    {
                        clsSetup.Setup.isDirty = true;
                        TabItem = new PlotTabItem();
                        TabItem.PropertyChanged += PlotTabItem_PropertyChanged;
                        clsSetup.Setup.Plots.Add(TabItem);
                        tabMain.Items.Insert(1, TabItem);
                        idx = 0;
                    }
                    // The flag is cleared before the selection changes, so the selection handler
                    // builds the plot again.
                    ConfiguringTab = false;
                    tabMain.SelectedIndex = idx;
                }
                else if (e.PropertyName == "Left")
                {
                    ConfiguringTab = true;
                    PlotTabItem TabItem = sender as PlotTabItem;
                    var idx = clsSetup.Setup.Plots.IndexOf(TabItem);
                    // The first plot cannot move left. Otherwise plot idx becomes plot idx-1, at
                    // tab idx; for example, plot 2 on tab 3 moves to plot 1 on tab 2.
                    if (idx == 0)
                    {
                        ConfiguringTab = false;
                        return;
                    }
                    clsSetup.Setup.Plots.Remove(TabItem);
                    tabMain.Items.Remove(TabItem);
                    clsSetup.Setup.Plots.Insert(idx - 1, TabItem);
                    tabMain.Items.Insert(idx, TabItem);
                    ConfiguringTab = false;
                    tabMain.SelectedIndex = idx;
                }
                else if (e.PropertyName == "Right")
                {
                    ConfiguringTab = true;
                    PlotTabItem TabItem = sender as PlotTabItem;
                    var idx = clsSetup.Setup.Plots.IndexOf(TabItem);
                    // The last plot cannot move right. Otherwise plot idx becomes plot idx+1,
                    // which sits at tab idx+2.
                    if (idx == clsSetup.Setup.Plots.Count - 1)
                    {
                        ConfiguringTab = false;
                        return;
                    }
                    clsSetup.Setup.Plots.Remove(TabItem);
                    tabMain.Items.Remove(TabItem);
                    clsSetup.Setup.Plots.Insert(idx + 1, TabItem);
                    tabMain.Items.Insert(idx + 2, TabItem);
                    ConfiguringTab = false;
                    tabMain.SelectedIndex = idx + 2;
                }
                else if (e.PropertyName == "PlotFormat")
                {
                    MakePlot();
                }
            }
            catch (Exception ex)
            {
                // The flag is cleared so that later tab selections build their plots again.
                ConfiguringTab = false;
                MessageBox.Show(ex.Message, "Plot Tab");
            }
        }
        /// <summary>
        /// Every plot is first marked not shown. When the setup is dirty, each plot's pens are
        /// rebuilt in the order of the active pens, reusing existing PlotPenSetup objects so their
        /// settings survive. The selected tab must be a PlotTabItem.
        /// </summary>
        private void MakePlot()
        {
            foreach (PlotTabItem item in clsSetup.Setup.Plots)
                item.isShown = false;

            // Both charts are held in update mode until their pens have been assigned, and are
            // released together further down.
            ChartControl.chartControl.BeginUpdate();
            XYChartControl.chartControl.BeginUpdate();

            if (clsSetup.Setup.isDirty)
            {
                // The charts are detached from the pen lists before those lists are cleared and
                // refilled.
                ChartControl.chartControl.Pens = null;
                XYChartControl.chartControl.Pens = null;
                foreach (PlotTabItem plot in clsSetup.Setup.Plots)
                {
                    var pens = plot.PlotPens.ToList();
                    plot.PlotPens.Clear();
                    foreach (var item in clsSetup.Setup.Pens.Where(t => t.Active))
                    {
                        StripPen pen = item;

                        // A pen already wrapped for this plot keeps its wrapper; taking it out of
                        // the old list leaves only pens that are no longer active.
                        PlotPenSetup ppen = pens.FirstOrDefault(t => t.Pen == pen);
                        if (ppen == null)
                            ppen = new PlotPenSetup(pen, plot);
                        else
                            pens.Remove(ppen);

                        plot.PlotPens.Add(ppen);

                        if (clsSetup.Setup.isAutoScaleReqd)
                            ppen.AutoScale(false);
                    }
                    // Wrappers left over belong to pens that were switched off or removed, so they
                    // are cleared.
                    foreach (var item in pens)
                        item.Clear();
                }
            }
            // The auto-scale request is used up here, even when the setup was not dirty and no pen
            // was scaled.
            clsSetup.Setup.isAutoScaleReqd = false;

            PlotTabItem tabItem = tabMain.SelectedItem as PlotTabItem;
            if (tabItem.PlotFormat == enumPlotFormat.Linear)
            {
                ChartControl.chartControl.Pens = tabItem.PlotPens;
                // When not live and the X span maximum is below 1, the X axis is auto-scaled to
                // fit the data.
                if (!clsSetup.Setup.isLive && ChartControl.chartControl.XSpan.Max < 1)
                    ChartControl.chartControl.XSpan.AutoScale();
            }
            else if (tabItem.PlotFormat == enumPlotFormat.XY)
                XYChartControl.chartControl.Pens = tabItem.PlotPens;
            else if (tabItem.PlotFormat == enumPlotFormat.Pattern)
            {
                // A pattern tab feeds both the pattern plot and the linear chart; when not live,
                // the linear chart's cursor is put into vertical range mode.
                PatternPlot.patternPlot.Pens = tabItem.PlotPens;
                ChartControl.chartControl.CursorSelect.Reset();
                if (!clsSetup.Setup.isLive)
                {
                    ChartControl.chartControl.CursorSelect.CursorMode = CursorSelect.enumCursorMode.RangeVirticle;
                }
                ChartControl.chartControl.Pens = tabItem.PlotPens;
            }
            ChartControl.chartControl.EndUpdate();
            XYChartControl.chartControl.EndUpdate();
            // The tab draws itself only after both charts have left update mode.
            tabItem.Plot();

            // Clearing the flag lets later calls keep the pen lists as they are until the pens
            // change again.
            clsSetup.Setup.isDirty = false;
        }








        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            OPCRead.opcRead.BrowseServers();
            Mouse.OverrideCursor = null;
        }
        /// <summary>
        /// Places the OPC browser against the right edge of this window, 100 pixels down, using its
        /// set Width; it is positioned before Show.
        /// </summary>
        private void btnOPCBrowseItems_Click(object sender, RoutedEventArgs e)
        {
            if (!OPCBrowse.opcBrowse.IsVisible)
            {
                OPCBrowse.opcBrowse.Owner = this;
                var pos = PointToScreen(new Point(ActualWidth - OPCBrowse.opcBrowse.Width, 100));
                OPCBrowse.opcBrowse.Left = pos.X / WPFTools.Tools.Misc.Wfct;
                OPCBrowse.opcBrowse.Top = pos.Y / WPFTools.Tools.Misc.Hfct;
                OPCBrowse.opcBrowse.Show();
            }
            else
                OPCBrowse.opcBrowse.Focus();

            OPCBrowse.opcBrowse.WindowState = WindowState.Normal;
        }
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            if (!OPCRead.opcRead.Connected)
                OPCRead.opcRead.Connect();
            else
                OPCRead.opcRead.Disconnect();

        }
        /// <summary>
        /// Picks the pen that will receive the tag. If a row is selected, it uses that pen when
        /// inactive, otherwise the next pen when inactive, otherwise a new pen inserted just after
        /// it, which takes the selected pen's group. With no selection, it uses the first inactive
        /// pen, or a new pen at the end.
        /// </summary>
        private void OPCBrowse_ItemDoubleClick(string AddTagString)
        {
            try
            {
                StripPen pen = null;
                if (dgPenSetup.SelectedCells.Count > 0)
                {
                    var sPen = dgPenSetup.SelectedCells[0].Item as StripPen;
                    // A selected cell whose item is not a StripPen, such as the grid's new-row
                    // placeholder, leads to a new pen being appended first.
                    if (sPen == null)
                    {
                        sPen = new StripPen();
                        clsSetup.Setup.Pens.Add(sPen);
                    }
                    var idx = clsSetup.Setup.Pens.IndexOf(sPen);

                    if (!sPen.Active)
                        pen = sPen;
                    else if (idx < clsSetup.Setup.Pens.Count - 1 && !clsSetup.Setup.Pens[idx + 1].Active)
                        pen = clsSetup.Setup.Pens[idx + 1];
                    else
                    {
                        pen = new StripPen();
                        if (idx < clsSetup.Setup.Pens.Count - 1)
                            clsSetup.Setup.Pens.Insert(idx + 1, pen);
                        else
                            clsSetup.Setup.Pens.Add(pen);
                    }
                    pen.Group = sPen.Group;
                }
                else
                {
                    var sPen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Active == false);
                    if (sPen == null)
                    {
                        pen = new StripPen();
                        clsSetup.Setup.Pens.Add(pen);
                    }
                    else
                        pen = sPen;
                }

                // The string is comma-separated with the tag in the third field; "OPC,," + tag +
                // ",," as built below splits into five fields with the tag at index 2.
                var tags = AddTagString.Split(',');
                pen.SetTag(tags[2]);
                pen.DataType = enumDataType.OPC;
                pen.Active = true;
                // Selection is cleared and moved to the pen just filled, so the next double-click
                // fills the slot after it.
                dgPenSetup.UnselectAll();
                dgPenSetup.UnselectAllCells();
                dgPenSetup.SelectedItem = pen;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "OPC Add Item");
            }
        }
        private void OPCRead_OPCErrorEvent(string Tag, string Fault, string Details)
        {
            // The error is matched to the first pen whose tag equals the reported one; ReadError
            // gets null if no pen matches.
            StripPen pen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Tag == Tag);
            ReadError(pen, Fault, Details);
        }
        private void BrowseL5X_ItemDoubleClick(string AddTagString)
        {
            try
            {
                // The target is the grid's current row, or else the first active pen; that pen's
                // data type decides whether the tag goes in as OPC or Logix.
                StripPen pen = dgPenSetup.CurrentItem as StripPen;
                if (pen == null)
                    pen = clsSetup.Setup.Pens.FirstOrDefault(t => t.Active);
                if (pen == null || pen.DataType == enumDataType.OPC)
                {
                    string[] tags = AddTagString.Split(',');
                    var add = "[Topic]" + tags[2];
                    // For servers whose name starts with FactoryTalk, program-scoped tags get a
                    // "::" prefix, so "Program:Main.X" becomes "::[Topic]Program:Main.X".
                    if (OPCRead.opcRead.OPCServer.StartsWith("FactoryTalk") && add.Contains("Program:"))
                        add = "::" + add;

                    // The tag is rewrapped in the five-field form OPCBrowse_ItemDoubleClick
                    // splits, with the tag at index 2.
                    AddTagString = "OPC,," + add + ",,";
                    OPCBrowse_ItemDoubleClick(AddTagString);
                }
                else
                    LogixBrowse_ItemDoubleClick(AddTagString);

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "BrowseL5X Add Item");
            }
        }

        /// <summary>
        /// Places the Logix browser in the same spot as the OPC browser: right edge of this window,
        /// 100 pixels down.
        /// </summary>
        private void btnLogixBrowse_Click(object sender, RoutedEventArgs e)
        {
            if (!logixBrowse.IsVisible)
            {
                logixBrowse.Owner = this;
                var pos = PointToScreen(new Point(ActualWidth - logixBrowse.Width, 100));
                logixBrowse.Left = pos.X / WPFTools.Tools.Misc.Wfct;
                logixBrowse.Top = pos.Y / WPFTools.Tools.Misc.Hfct;
                logixBrowse.Show();
            }
            else
                logixBrowse.Focus();

            logixBrowse.WindowState = WindowState.Normal;
        }
    }
}
