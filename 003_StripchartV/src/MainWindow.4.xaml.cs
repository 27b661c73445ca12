/*
 * Keeps live sampling and plotting going, handles stop, pause, clear and close, and builds the
 * window's layout in code. Scan runs a self-requeuing loop on the thread pool that raises
 * ScanEvent once per Setup.ScanRate while Status is Running. MainWindow_ScanEvent moves each scan
 * onto the UI thread to read values and call Plot. Plot draws the first shown plot, then runs
 * trigger and interval logging through Save and bwLogSave. Setup.isLive, Status, swScan, swPlot
 * and PlotBusy are shared by these paths, and StopReset and ClearData change them in a fixed order
 * so a scan in flight can finish.
 */
using OPC;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WPFTools.Tools;
using LightPlot;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Titles;
using System.Windows.Shapes;
using System.Xml.Linq;
using System.IO;
using StripchartV.Controls;
using StripchartV.Data;
using WPFTools.Controls;
using static StripchartV.Data.clsSetup;
using System.Xml;
using System.Data;
using System.Windows.Media.Effects;
using static Arction.Wpf.Charting.LightningChart;

namespace StripchartV
{
	/// <summary>
	/// Only Running lets Scan raise ScanEvent; Paused keeps the loop and its timing going but skips
	/// the event.
	/// </summary>
	public enum enumStatus { Stopped, Paused, Running, Starting }

	public partial class MainWindow:Window, INotifyPropertyChanged
	{
		public static bool ExtendedFeatures = true;
		/// <summary>
		/// These values are the flags of the Win32 SetThreadExecutionState call; ES_CONTINUOUS
		/// combined with the others keeps the request in force until it is cleared.
		/// </summary>
		[Flags]
		public enum EXECUTION_STATE : uint
		{
			ES_AWAYMODE_REQUIRED = 0x00000040,
			ES_CONTINUOUS = 0x80000000,
			ES_DISPLAY_REQUIRED = 0x00000002,
			ES_SYSTEM_REQUIRED = 0x00000001
		}
		#region Scanning
		/// <summary>
		/// Each pass polls every 1 ms until swScan reaches Setup.ScanRate ms or isLive turns false.
		/// With ScanRate 500 the event fires about every 500 ms plus the poll delay. While swScan
		/// is stopped its elapsed count does not grow, which holds the next event back.
		/// </summary>
		private void Scan()
		{
			Task.Run(() => {
				while(Setup.isLive && swScan.ElapsedMilliseconds < Setup.ScanRate)
				{
					Thread.Sleep(1);
				}
				if(Setup.isLive)
				{
					swScan.Restart();
					if(Status == enumStatus.Running)
					{
						ScanEvent?.Invoke(this, EventArgs.Empty);
					}
					// This only queues a new Task.Run and returns, so the loop does not build up a
					// call stack.
					Scan();
				}
				else
				{
					swScan.Stop();
				}
			});
		}
		/// <summary>
		/// ScanEvent is raised on a pool thread. BeginInvoke runs Read and Plot on the UI thread,
		/// which owns the charts, without making the scan loop wait.
		/// </summary>
		private void MainWindow_ScanEvent(object sender, EventArgs e)
		{
			Dispatcher.BeginInvoke((Action)(() =>
			{
				StripchartV.Data.clsSetup.Setup.Read();
				Plot();
			}));
		}
		#endregion
		#region Controls
		/// <summary>
		/// isLive is cleared first so the scan loop sees it on its next 1 ms check and stops
		/// swScan. Every driver is unsubscribed and every pen is set to NoRead. ActivePens is
		/// emptied, so a Plot pass already queued reads no pens.
		/// </summary>
		private void StopReset()
		{
			Mouse.OverrideCursor = null;
			(StripchartV.Data.clsSetup.Setup.isLive) = false;
			swPlot.Stop();
			System.Threading.Thread.Sleep(200);
			ChartControl.chartControl.btnSample.Content = "Sample";
			mniOPCAutomap.IsEnabled = true;
			mniLogixAutomap.IsEnabled = true;
			ChartControl.chartControl.btnPause.Content = "Pause";
			ChartControl.chartControl.btnPause.IsEnabled = false;
			ChartControl.chartControl.ShowValue = false;
			XYChartControl.chartControl.ShowValue = false;
			Status = enumStatus.Stopped;
			if(OPCRead.opcRead.Connected)
			{
				OPCRead.opcRead.Disconnect();
			}
			Setup.LogixUnsubscribe();
			Setup.Micro8xxUnsubscribe();
			Setup.S7Unsubscribe();
			Setup.ModbusTCPUnsubscribe();
			Setup.ModbusRTUUnsubscribe();
			Setup.SLC500Unsubscribe();
			Setup.PLC5Unsubscribe();
			foreach(var item in Setup.Pens)
			{
				item.ReadState = PlotPen.enumReadState.NoRead;
			}
			Setup.ActivePens = Enumerable.Empty<StripPen>();
		}
		/// <summary>
		/// Does nothing unless live, and toggles only between Running and Paused; the button
		/// caption tracks the state.
		/// </summary>
		private void btnPause_Click(object sender,RoutedEventArgs e)
		{
			if(!Setup.isLive)
			{
				return;
			}
			if(Status == enumStatus.Running)
			{
				ChartControl.chartControl.btnPause.Content = "Resume";
				Status = enumStatus.Paused;
			}
			else
			{
				ChartControl.chartControl.btnPause.Content = "Pause";
				Status = enumStatus.Running;
			}
		}
		private void btnClearData_Click(object sender,RoutedEventArgs e)
		{
			ClearData();
		}
		/// <summary>
		/// Asks only when isUseNag is set, Filename is the literal "null" that ClearData sets, and
		/// at least one pen holds points. Returns false only when the user picks Cancel.
		/// </summary>
		private bool CheckNag()
		{
			bool Go = true;
			if(isUseNag && Filename == "null")
			{
				bool Pass = false;
				foreach(var Pen in Setup.Pens)
				{
					if(Pen.PointLineSeries.PointCount>0)
					{
						Pass = true;
						break;
					}
				}
				if(Pass)
				{
					Go = MessageBox.Show("Previously recorded data will be lost","Data Delete",MessageBoxButton.OKCancel) == MessageBoxResult.OK;
				}
			}
			return Go;
		}
		/// <summary>
		/// Returns false and changes nothing else when the user cancels. The read-failure list is
		/// cleared before that question, so it is emptied even on cancel.
		/// </summary>
		public bool ClearData()
		{
			readErrorWindow.ReadFails.Clear();
			if(!CheckNag())
			{
				return false;
			}
			if(Setup.isLive)
			{
				swScan.Stop();
			}
			// Waits 50 ms, or ScanRate if shorter (20 ms at ScanRate 20), so a scan in flight can
			// end before the pens are cleared.
			System.Threading.Thread.Sleep(Math.Min(50,Setup.ScanRate));
			// PlotBusy makes any Plot call during the reset return at once.
			PlotBusy = true;
			// Marks the data as unsaved, which arms CheckNag for the next clear or close.
			Filename = "null";
			StripPen.XMax = 0.0;
			Buffer = 0;
			foreach(var Pen in Setup.Pens)
			{
				Pen.ClearData();
			}
			// Samples are placed from XSpan.StartTime and the logs cut from Setup.StartTime, so both
			// restart here.
			Setup.StartTime = LightPlot.XSpan.StartTime = DateTime.Now;
			ChartControl.chartControl.XSpan.AutoScale();
			PlotBusy = false;
			if(Setup.isLive)
			{
				swScan.Start();
			}
			return true;
		}
		/// <summary>
		/// When no pen has the tag, Pen is null and the fault is still shown, just without marking
		/// a pen.
		/// </summary>
		private void Setup_ReadError(string Tag,string Fault,string Details)
		{
			Dispatcher.BeginInvoke((Action)(() =>
			{
				StripPen Pen = Setup.Pens.FirstOrDefault(t => t.Tag == Tag);
				ReadError(Pen,Fault,Details);
			}));
		}
		/// <summary>
		/// Faults that arrive before the window is loaded are dropped. Show comes before
		/// ActualWidth is read, since an unshown window reports zero width. The window is centred
		/// horizontally, 150 px below the main window's top, with the screen point scaled by
		/// Misc.Wfct and Misc.Hfct.
		/// </summary>
		private void ReadError(StripPen Pen,string Fault,string Details)
		{
			if(!IsLoaded)
			{
				return;
			}
			if(Pen!=null)
			{
				Pen.ReadState = PlotPen.enumReadState.ReadFail;
			}
			if(!readErrorWindow.IsVisible)
			{
				readErrorWindow.Owner = this;
				var Pt = PointToScreen(new Point(ActualWidth / 2.0,150));
				readErrorWindow.Show();
				readErrorWindow.Topmost = true;
				readErrorWindow.Left = (Pt.X - readErrorWindow.ActualWidth / 2.0) / Misc.Wfct;
				readErrorWindow.Top = Pt.Y / Misc.Hfct;
			}
			else
			{
				readErrorWindow.Focus();
			}
			readErrorWindow.WindowState = WindowState.Normal;
			readErrorWindow.AddItem(Pen,Fault,Details);
		}
		private void ReadErrorWindow_StopRequest(object sender,EventArgs e)
		{
			StopReset();
		}
		#endregion
		#region Plot
		/// <summary>
		/// Returns at once while a pass is running or less than 80 ms after the last one. With
		/// ScanRate 20, Setup.Read still runs on each scan, but the charts redraw at most about
		/// every 80 ms.
		/// </summary>
		private void Plot()
		{
			if(PlotBusy || swPlot.ElapsedMilliseconds<80)
			{
				return;
			}
			PlotBusy = true;
			swPlot.Restart();

			try
			{
				Setup.CheckResponse();

				// Only the first plot with isShown set is drawn; with none, pens are still read
				// and logging still runs.
				var Plot = Setup.Plots.FirstOrDefault(t => t.isShown);

				// BeginUpdate must pair with the EndUpdate calls below, or with the ones in the
				// finally when the pass throws. Column (Pen is another name of it) and RunTime use
				// ChartControl, XY uses XYChartControl.
				if(Plot!=null && (Plot.PlotFormat== enumPlotFormat.Column || Plot.PlotFormat == enumPlotFormat.RunTime))
				{
					ChartControl.chartControl.BeginUpdate();
				}
				if(Plot != null && Plot.PlotFormat == enumPlotFormat.XY)
				{
					XYChartControl.chartControl.BeginUpdate();
				}

				//Read and plot
				foreach(var Pen in Setup.ActivePens)
				{
					Pen.SetValues(Setup.Buffer);
					// Buffer ends up as the largest point count of any active pen.
					Buffer = Math.Max(Buffer,Pen.PointLineSeries.PointCount);
				}


				// Plot
				if(Plot!=null)
				{
					if(Plot.PlotFormat == enumPlotFormat.Column)
					{
						ChartControl.chartControl.XSpan.LiveUpdate(StripPen.XMax);
						ChartControl.chartControl.EndUpdate();
					}
					if(Plot.PlotFormat == enumPlotFormat.Pen)  //Pen plot
					{
						ChartControl.chartControl.XSpan.LiveUpdate(StripPen.XMax);
					}
					else if(Plot.PlotFormat == enumPlotFormat.XY)  //XY plot
					{
						Plot.PlotXY();
						XYChartControl.chartControl.EndUpdate();
					}
					else if(Plot.PlotFormat == enumPlotFormat.RunTime) //Run time
					{
						ChartControl.chartControl.XSpan.LiveUpdate(StripPen.XMax);
						ChartControl.chartControl.EndUpdate();
						if(!Setup.isLive)
						{
							ChartControl.chartControl.Chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis = ChartControl.chartControl.XSpan.Max;
						}
						PatternPlot.patternPlot.Plot();
					}
				} 
				// Saves trigger data once a trigger is set and no trigger save is running.
				if(isUseTrigger && Triggered && !TriggerLogging)
				{
					TriggerLogData();
				}
				if(isUseLogging)
				{
					// Seconds left in the log interval. With LogInterval 0.5 and 1000 s since
					// LastLog, this gives 1800 − 1000 = 800. Zero starts a new log file.
					LogRemain = Math.Max(0,(int)(LogInterval * 3600.0 - (DateTime.Now - LastLog).TotalSeconds));
					if(LogRemain == 0)
					{
						LogData();
					}
					else 
					if((DateTime.Now-LastLogSave).TotalMinutes > 10)
					{
						LastLogSave = DateTime.Now;
						var Path = LogPath + "\\" + LastLog.ToString("yyyyMMdd_HHmmss") + "_Log.st4";
						if(!bwLogSave.IsBusy)
						{
							bwLogSave.RunWorkerAsync(Path);
						}
					}
				}				
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message,"Scan/Plot Error");
			}
			finally
			{
				// An update left open by a throw is ended, so the charts repaint on later passes.
				// EndUpdate on a chart with no update open does nothing.
				ChartControl.chartControl.EndUpdate();
				XYChartControl.chartControl.EndUpdate();
			}
			PlotBusy = false;
		}
		/// <summary>
		/// All active pens that have a trigger set must report isTriggered. With no such pens, Pass
		/// stays true and the trigger fires at once.
		/// </summary>
		private void TriggerCheck()
		{
			bool Pass = true;
			foreach(var Pen in Setup.ActivePens.Where(t => t.Trigger != StripPen.enumTrigger.None))
			{
				Pass &= Pen.isTriggered;
			}
			if(Pass)
			{
				Setup.TriggerTime = DateTime.Now;
				Triggered = true;
			}
		}
		/// <summary>
		/// PostTimeRemain counts down to the save and goes negative once the post-trigger time has
		/// passed. Triggered is cleared when the save starts, so each trigger writes one file.
		/// </summary>
		private void TriggerLogData()
		{
			PostTimeRemain = (int)(Setup.PostTrigger - (DateTime.Now - Setup.TriggerTime).TotalSeconds);
			if(!TriggerLogging)
			{
				if((DateTime.Now-Setup.TriggerTime).TotalSeconds >= Setup.PostTrigger)
				{
					TriggerLogging = true;
					Triggered = false;
					if(!LogSummary.IsVisible)
					{
						LogSummary.Owner = this;
						var Pt = PointToScreen(new Point(ActualWidth / 2.0,100));
						LogSummary.Show();
						LogSummary.Left = (Pt.X - LogSummary.ActualWidth / 2.0) / Misc.Wfct;
						LogSummary.Top = Pt.Y / Misc.Hfct;
					}
					else
					{
						LogSummary.Focus();
					}
					LogSummary.Folder = LogPath;
					LogSummary.WindowState = WindowState.Normal;
					// Offsets are seconds from Setup.StartTime. With PreTrigger 30, PostTrigger 20
					// and 500 s elapsed, Start is 450 and End is 510. The file is named for
					// StartTime plus 450 s.
					var Start = (DateTime.Now - Setup.StartTime).TotalSeconds - (Setup.PreTrigger+Setup.PostTrigger);
					var End = (DateTime.Now - Setup.StartTime).TotalSeconds+10;
					var Path2 = LogPath + "\\" + Setup.StartTime.AddSeconds(Start).ToString("yyyyMMdd_HHmmss") + "_Trigger.st4";
					LogSummary.AddFile(Path2);
					Save(false,Path2,Start,End,false);
				}
				TriggerLogging = false;
			}
		}
		/// <summary>
		/// While a save is running this does nothing, so LogRemain stays 0 and the next Plot pass
		/// tries again. The path is built from LastLog before it moves to now, so the file is named
		/// by the start of the interval it holds.
		/// </summary>
		private void LogData()
		{
			if(isUseLogging && !bwLogSave.IsBusy)
			{
				LogRemain = (int)(LogInterval * 3600);
				var Path = LogPath + "\\" + LastLog.ToString("yyyyMMdd_HHmmss") + "_Log.st4";
				LastLog = DateTime.Now;
				LastLogSave = DateTime.Now;
				LogSummary.AddFile(Path);
				bwLogSave.RunWorkerAsync(Path);
			}
		}
        /// <summary>
        /// Runs on the worker thread. It saves the last LogInterval hours up to 10 s past now; with
        /// LogInterval 1 and 5000 s elapsed, Start is 1400 and End is 5010.
        /// </summary>
        private void BwLogSave_DoWork(object sender,DoWorkEventArgs e)
        {
            try
            {
				var Start = (DateTime.Now - Setup.StartTime).TotalSeconds - LogInterval * 3600;
				var End = (DateTime.Now - Setup.StartTime).TotalSeconds+10;
				Save(false,(string)e.Argument,Start,End,false);
			}
			catch(Exception ex)
            {
				// A failed log save is shown as a failed save of the user's is; the message box is
				// left to the UI thread.
				Dispatcher.BeginInvoke((Action)(() => MessageBox.Show(ex.Message,"Save " + e.Argument)));
            }		
		}
		#endregion
		#region Driver Events
		private void OPCRead_Disconnected(object sender,EventArgs e)
		{
			StopReset();
		}
		#endregion
		#region Chart Control
		private void ChartControl_SampleEvent(object sender,EventArgs e)
		{
			btnSample_Click(sender,new RoutedEventArgs());
		}
		private void ChartControl_PauseEvent(object sender,EventArgs e)
		{
			btnPause_Click(sender,new RoutedEventArgs());
		}
		/// <summary>
		/// The selection cursor is reset only when ClearData actually cleared.
		/// </summary>
		private void ChartControl_ClearEvent(object sender,EventArgs e)
		{
			if(ClearData())
			{
				ChartControl.chartControl.CursorSelect.Reset();
			};
		}
		/// <summary>
		/// Each pen is passed the x-axis range now in view, and the span is then set to that same
		/// range.
		/// </summary>
		private void ChartControl_ClearOutside(object sender,EventArgs e)
		{
			foreach(var Pen in Setup.Pens)
			{
				Pen.ClearData(ChartControl.chartControl.XAxis.Minimum,ChartControl.chartControl.XAxis.Maximum);
			}
			ChartControl.chartControl.XSpan.Max = ChartControl.chartControl.XAxis.Maximum;
			ChartControl.chartControl.XSpan.Min = ChartControl.chartControl.XAxis.Minimum;
			ChartControl.chartControl.CursorSelect.Reset();
		}
		/// <summary>
		/// Each span change is stored through RegistryTools under "StripchartV". isSingleTime is
		/// mirrored into the export menu's checkbox.
		/// </summary>
		private void Xspan_PropertyChanged(object sender,PropertyChangedEventArgs e)
		{
			if(e.PropertyName == "Span")
			{
				RegistryTools.SetFavSpan(ChartControl.chartControl.XSpan.Span,"StripchartV");
			}
			else if(e.PropertyName == "isSingleTime")
			{
				cbSingleTime.IsChecked = ChartControl.chartControl.XSpan.isSingleTime;
			}
		}
		#endregion
		#region Color Picker
		/// <summary>
		/// Places the picker so that its bottom edge sits at the top-left corner of tbUnit.
		/// </summary>
		private void tbUnit_MouseDoubleClick(object sender,MouseButtonEventArgs e)
		{
			ColorPicker.colorPicker.Init(sbFooter);
			var Pt = tbUnit.PointToScreen(new Point(0,0));
			ColorPicker.colorPicker.Left = Pt.X / Misc.Wfct;
			ColorPicker.colorPicker.Top = (Pt.Y - ColorPicker.colorPicker.Height) / Misc.Hfct;
			ColorPicker.colorPicker.Show();
		}
		/// <summary>
		/// The cast throws if the footer background is not a SolidColorBrush.
		/// </summary>
		private void ColorPicker_PropertyChanged(object sender,PropertyChangedEventArgs e)
		{
			Setup.UnitBrush = (SolidColorBrush)sbFooter.Background;
		}
		#endregion
		#region Window Controls
		/// <summary>
		/// Closing is cancelled when the user refuses to lose unsaved data. Otherwise sampling
		/// stops, every other window is closed and the application shuts down.
		/// </summary>
		private void MainWindow_Closing(object sender,System.ComponentModel.CancelEventArgs e)
		{
			if(!CheckNag())
			{
				e.Cancel = true;
				return;
			}
			StopReset();
			foreach(Window window in Application.Current.Windows)
			{
				if(window != this)
				{
					window.Close();
				}
			}
			Application.Current.Shutdown();
		}
		#endregion
		#region Layout
		/// <summary>
		/// The fields from here down are created by InitializeComponent.
		/// </summary>
		internal Grid grdMain;
		internal MenuItem mniTools;
		internal MenuItem mniOPCAutomap;
		internal MenuItem mniLogixAutomap;
		internal MenuItem mniBrowseL5X;
		internal CheckBox cbOrdinal;
		internal CheckBox cbSingleTime;
		internal MenuItem mniSoftware;
		internal TabControl tabMain;
		internal RowDefinition rowFilter;
		internal Button btnClearData;
		internal VTextBox tbScan;
		internal VTextBox tbBuffer;
		internal TextBox rtbNote;
		internal ComboBox cbOPCServers;
		internal Button btnBrowse;
		internal TextBox tbOPCStatus;
		internal Button btnConnect;
		internal Button btnBrowseItems;
		internal TabItem tabLogix;
		internal VTextBox tbLogixIP;
		internal VTextBox tbLogixPath;
		internal VTextBox tbLogixPing;
		internal TabItem tabMicro8xx;
		internal VTextBox tbMicro8xxxIP;
		internal VTextBox tbMicro8xxPing;
		internal TabItem tabPLC5;
		internal VTextBox tbPLC5IP;
		internal VTextBox tbPLC5Ping;
		internal TabItem tabSLC500;
		internal VTextBox tbSLC500IP;
		internal VTextBox tbSLC500Ping;
		internal TabItem tabS7;
		internal VTextBox tbS7IP;
		internal ComboBox cbS7CPU;
		internal VTextBox tbS7Rack;
		internal VTextBox tbS7Slot;
		internal VTextBox tbS7Ping;
		internal TabItem tabModbusTCP;
		internal VTextBox tbModbusIP;
		internal VTextBox tbModbusAddress;
		internal VTextBox tbModbusPing;
		internal TextBox tbModbusTCPStatus;
		internal Button btnModbusTCPConnect;
		internal Button btnModbusTCPBrowse;
		internal TabItem tabModbusRTU;
		internal ComboBox cbRTUCommPorts;
		internal ComboBox cbBaudRates;
		internal ComboBox cbParity;
		internal ComboBox cbStopBits;
		internal TextBox tbModbusRTUStatus;
		internal Button btnModbusRTUConnect;
		internal TabItem tabLogging;
		internal CheckBox cbisUseTrigger;
		internal VTextBox tbPretrigger;
		internal VTextBox tbPostTrigger;
		internal TextBox tbTrigger;
		internal CheckBox cbisUseLogging;
		internal VTextBox tbLogInterval;
		internal VTextBox tbLogRemain;
		internal VTextBox tbLogPath;
		internal VTextBox tbFilter;
		internal dgPenSetup dgPenSetup;
		internal System.Windows.Controls.Primitives.StatusBar sbFooter;
		internal VTextBox tbUnit;
		internal TextBox tbStartTime;

		/// <summary>
		/// The fixed 100-wide caption keeps the fields in every row lined up; rows that hold only
		/// buttons pass an empty caption.
		/// </summary>
		private static StackPanel LayoutRow(string Caption,params UIElement[] Items)
		{
			var Row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,Margin = new Thickness(2) };
			Row.Children.Add(new TextBlock { Text = Caption,Width = 100,VerticalAlignment = VerticalAlignment.Center });
			foreach(var Item in Items)
			{
				Row.Children.Add(Item);
			}
			return Row;
		}
		private static Button LayoutButton(string Caption,RoutedEventHandler Click)
		{
			var Btn = new Button { Content = Caption,Margin = new Thickness(2,0,2,0),Padding = new Thickness(6,0,6,0) };
			Btn.Click += Click;
			return Btn;
		}
		/// <summary>
		/// Builds the whole window in code. The main grid has three rows: the menu, the tab control
		/// that fills the rest, and the footer. The window-level command bindings serve the menu
		/// commands. Setting CommandTarget to this on the Edit Copy item starts that command's
		/// route at the window, not at the focused control.
		/// </summary>
		public void InitializeComponent()
		{
			CommandBindings.Add(new CommandBinding(ApplicationCommands.New,New_Executed));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Open,Open_Executed));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Save,Save_Executed));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.SaveAs,SaveAs_Executed));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Close,Exit_Executed));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut,Cut_Executed));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,Copy_Executed));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste,Paste_Executed));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Delete,Delete_Executed));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Replace,Replace_Executed));

			grdMain = new Grid();
			grdMain.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grdMain.RowDefinitions.Add(new RowDefinition());
			grdMain.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			Content = grdMain;

			//Menu
			var mnuMain = new Menu();
			var mniFile = new MenuItem { Header = "_File" };
			mniFile.Items.Add(new MenuItem { Header = "_New",Command = ApplicationCommands.New });
			mniFile.Items.Add(new MenuItem { Header = "_Open",Command = ApplicationCommands.Open });
			mniFile.Items.Add(new MenuItem { Header = "_Save",Command = ApplicationCommands.Save });
			mniFile.Items.Add(new MenuItem { Header = "Save _As",Command = ApplicationCommands.SaveAs });
			mniFile.Items.Add(new Separator());
			mniFile.Items.Add(new MenuItem { Header = "E_xit",Command = ApplicationCommands.Close });
			mnuMain.Items.Add(mniFile);
			var mniEdit = new MenuItem { Header = "_Edit" };
			mniEdit.Items.Add(new MenuItem { Header = "Cu_t",Command = ApplicationCommands.Cut });
			mniEdit.Items.Add(new MenuItem { Header = "_Copy",Command = ApplicationCommands.Copy,CommandTarget = this });
			mniEdit.Items.Add(new MenuItem { Header = "_Paste",Command = ApplicationCommands.Paste });
			mniEdit.Items.Add(new MenuItem { Header = "_Delete",Command = ApplicationCommands.Delete });
			mniEdit.Items.Add(new MenuItem { Header = "_Replace",Command = ApplicationCommands.Replace });
			mnuMain.Items.Add(mniEdit);

			mniTools = new MenuItem { Header = "_Tools" };
			mniOPCAutomap = new MenuItem { Header = "OPC Automap" };
			mniOPCAutomap.Click += MenuItem_AutomapOPC_Click;
			mniTools.Items.Add(mniOPCAutomap);
			mniLogixAutomap = new MenuItem { Header = "Logix Automap" };
			mniLogixAutomap.Click += MenuItem_AutomapLogix_Click;
			mniTools.Items.Add(mniLogixAutomap);
			mniBrowseL5X = new MenuItem { Header = "Browse L5X" };
			mniBrowseL5X.Click += MenuItem_BrowseL5X_Click;
			mniTools.Items.Add(mniBrowseL5X);
			var tbExport = new TextBlock { Text = "Export" };
			tbExport.MouseLeftButtonDown += MenuItem_Export_Click;
			var mniExport = new MenuItem { Header = tbExport };
			cbOrdinal = new CheckBox { Content = "Ordinal" };
			mniExport.Items.Add(cbOrdinal);
			cbSingleTime = new CheckBox { Content = "Single Time" };
			mniExport.Items.Add(cbSingleTime);
			mniTools.Items.Add(mniExport);
			var mniImport = new MenuItem { Header = "Import" };
			mniImport.Click += MenuItem_Import_Click;
			mniTools.Items.Add(mniImport);
			var mniColors = new MenuItem { Header = "Colors" };
			mniColors.Click += MenuItemColors_Click;
			mniTools.Items.Add(mniColors);
			mnuMain.Items.Add(mniTools);

			mniSoftware = new MenuItem { Header = "_Help" };
			var mniHelp = new MenuItem { Header = "Help" };
			mniHelp.Click += MenuItem_Help_Click;
			mniSoftware.Items.Add(mniHelp);
			var mniAbout = new MenuItem { Header = "About" };
			mniAbout.Click += MenuItem_About_Click;
			mniSoftware.Items.Add(mniAbout);
			var mniLicense = new MenuItem { Header = "License" };
			mniLicense.Click += MenuItem_License_Click;
			mniSoftware.Items.Add(mniLicense);
			mnuMain.Items.Add(mniSoftware);
			Grid.SetRow(mnuMain,0);
			grdMain.Children.Add(mnuMain);

			//Main tabs
			tabMain = new TabControl();
			Grid.SetRow(tabMain,1);
			grdMain.Children.Add(tabMain);
			var grdSetup = new Grid();
			rowFilter = new RowDefinition { Height = GridLength.Auto };
			grdSetup.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grdSetup.RowDefinitions.Add(rowFilter);
			grdSetup.RowDefinitions.Add(new RowDefinition());
			tabMain.Items.Add(new TabItem { Header = "Setup",Content = grdSetup });
			// The last tab adds a plot when selected; plot tabs go in before it.
			tabMain.Items.Add(new TabItem { Header = "+" });
			var tabSources = new TabControl();
			Grid.SetRow(tabSources,0);
			grdSetup.Children.Add(tabSources);

			//General
			var pnlGeneral = new StackPanel();
			btnClearData = new Button { Content = "Clear Data",Margin = new Thickness(2,0,2,0),Padding = new Thickness(6,0,6,0) };
			btnClearData.Click += btnClearData_Click;
			pnlGeneral.Children.Add(LayoutRow("",LayoutButton("Sample",btnSample_Click),LayoutButton("Pause",btnPause_Click),btnClearData));
			tbScan = new VTextBox { Width = 100 };
			pnlGeneral.Children.Add(LayoutRow("Scan Rate",tbScan));
			tbBuffer = new VTextBox { Width = 100 };
			pnlGeneral.Children.Add(LayoutRow("Buffer",tbBuffer));
			rtbNote = new TextBox { Width = 400,Height = 60,AcceptsReturn = true,TextWrapping = TextWrapping.Wrap };
			pnlGeneral.Children.Add(LayoutRow("Note",rtbNote));
			tabSources.Items.Add(new TabItem { Header = "General",Content = pnlGeneral });

			//OPC
			var pnlOPC = new StackPanel();
			cbOPCServers = new ComboBox { Width = 250 };
			btnBrowse = new Button { Content = "Browse",Margin = new Thickness(2,0,2,0),Padding = new Thickness(6,0,6,0) };
			btnBrowse.Click += btnBrowse_Click;
			pnlOPC.Children.Add(LayoutRow("Server",cbOPCServers,btnBrowse));
			tbOPCStatus = new TextBox { Width = 150,IsReadOnly = true };
			btnConnect = new Button { Content = "Connect",Margin = new Thickness(2,0,2,0),Padding = new Thickness(6,0,6,0) };
			btnConnect.Click += btnConnect_Click;
			btnBrowseItems = new Button { Content = "Browse Items",Margin = new Thickness(2,0,2,0),Padding = new Thickness(6,0,6,0) };
			btnBrowseItems.Click += btnOPCBrowseItems_Click;
			pnlOPC.Children.Add(LayoutRow("Status",tbOPCStatus,btnConnect,btnBrowseItems));
			tabSources.Items.Add(new TabItem { Header = "OPC",Content = pnlOPC });

			//Logix
			var pnlLogix = new StackPanel();
			tbLogixIP = new VTextBox { Width = 150 };
			pnlLogix.Children.Add(LayoutRow("IP",tbLogixIP));
			tbLogixPath = new VTextBox { Width = 150 };
			pnlLogix.Children.Add(LayoutRow("Path",tbLogixPath));
			tbLogixPing = new VTextBox { Width = 150 };
			pnlLogix.Children.Add(LayoutRow("Ping",tbLogixPing,LayoutButton("Ping",btnLogixPing_Click),LayoutButton("Browse",btnLogixBrowse_Click)));
			tabLogix = new TabItem { Header = "Logix",Content = pnlLogix };
			tabSources.Items.Add(tabLogix);

			//Micro8xx
			var pnlMicro8xx = new StackPanel();
			tbMicro8xxxIP = new VTextBox { Width = 150 };
			pnlMicro8xx.Children.Add(LayoutRow("IP",tbMicro8xxxIP));
			tbMicro8xxPing = new VTextBox { Width = 150 };
			pnlMicro8xx.Children.Add(LayoutRow("Ping",tbMicro8xxPing,LayoutButton("Ping",btnMicro8xxPing_Click),LayoutButton("Browse",btnMicro8xxBrowse_Click)));
			tabMicro8xx = new TabItem { Header = "Micro8xx",Content = pnlMicro8xx };
			tabSources.Items.Add(tabMicro8xx);

			//PLC5
			var pnlPLC5 = new StackPanel();
			tbPLC5IP = new VTextBox { Width = 150 };
			pnlPLC5.Children.Add(LayoutRow("IP",tbPLC5IP));
			tbPLC5Ping = new VTextBox { Width = 150 };
			pnlPLC5.Children.Add(LayoutRow("Ping",tbPLC5Ping,LayoutButton("Ping",btnPLC5Ping_Click)));
			tabPLC5 = new TabItem { Header = "PLC5",Content = pnlPLC5 };
			tabSources.Items.Add(tabPLC5);

			//SLC500
			var pnlSLC500 = new StackPanel();
			tbSLC500IP = new VTextBox { Width = 150 };
			pnlSLC500.Children.Add(LayoutRow("IP",tbSLC500IP));
			tbSLC500Ping = new VTextBox { Width = 150 };
			pnlSLC500.Children.Add(LayoutRow("Ping",tbSLC500Ping,LayoutButton("Ping",btnSLC500Ping_Click)));
			tabSLC500 = new TabItem { Header = "SLC500",Content = pnlSLC500 };
			tabSources.Items.Add(tabSLC500);

			//S7
			var pnlS7 = new StackPanel();
			tbS7IP = new VTextBox { Width = 150 };
			pnlS7.Children.Add(LayoutRow("IP",tbS7IP));
			cbS7CPU = new ComboBox { Width = 150 };
			pnlS7.Children.Add(LayoutRow("CPU",cbS7CPU));
			tbS7Rack = new VTextBox { Width = 60 };
			pnlS7.Children.Add(LayoutRow("Rack",tbS7Rack));
			tbS7Slot = new VTextBox { Width = 60 };
			pnlS7.Children.Add(LayoutRow("Slot",tbS7Slot));
			tbS7Ping = new VTextBox { Width = 150 };
			pnlS7.Children.Add(LayoutRow("Ping",tbS7Ping,LayoutButton("Ping",btnS7Ping_Click),LayoutButton("Browse",btnS7Browse_Click)));
			tabS7 = new TabItem { Header = "S7",Content = pnlS7 };
			tabSources.Items.Add(tabS7);

			//Modbus TCP
			var pnlModbusTCP = new StackPanel();
			tbModbusIP = new VTextBox { Width = 150 };
			pnlModbusTCP.Children.Add(LayoutRow("IP",tbModbusIP));
			tbModbusAddress = new VTextBox { Width = 60 };
			pnlModbusTCP.Children.Add(LayoutRow("Address",tbModbusAddress));
			tbModbusPing = new VTextBox { Width = 150 };
			pnlModbusTCP.Children.Add(LayoutRow("Ping",tbModbusPing,LayoutButton("Ping",btnModbusPing_Click)));
			tbModbusTCPStatus = new TextBox { Width = 150,IsReadOnly = true };
			btnModbusTCPConnect = new Button { Content = "Connect",Margin = new Thickness(2,0,2,0),Padding = new Thickness(6,0,6,0) };
			btnModbusTCPConnect.Click += btnModbusTCPConnect_Click;
			btnModbusTCPBrowse = new Button { Content = "Browse Items",Margin = new Thickness(2,0,2,0),Padding = new Thickness(6,0,6,0) };
			btnModbusTCPBrowse.Click += btnModbusBrowseItems_Click;
			pnlModbusTCP.Children.Add(LayoutRow("Status",tbModbusTCPStatus,btnModbusTCPConnect,btnModbusTCPBrowse));
			tabModbusTCP = new TabItem { Header = "Modbus TCP",Content = pnlModbusTCP };
			tabSources.Items.Add(tabModbusTCP);

			//Modbus RTU
			var pnlModbusRTU = new StackPanel();
			cbRTUCommPorts = new ComboBox { Width = 100 };
			pnlModbusRTU.Children.Add(LayoutRow("Port",cbRTUCommPorts));
			cbBaudRates = new ComboBox { Width = 100 };
			pnlModbusRTU.Children.Add(LayoutRow("Baud Rate",cbBaudRates));
			cbParity = new ComboBox { Width = 100 };
			pnlModbusRTU.Children.Add(LayoutRow("Parity",cbParity));
			cbStopBits = new ComboBox { Width = 100 };
			pnlModbusRTU.Children.Add(LayoutRow("Stop Bits",cbStopBits));
			tbModbusRTUStatus = new TextBox { Width = 150,IsReadOnly = true };
			btnModbusRTUConnect = new Button { Content = "Connect",Margin = new Thickness(2,0,2,0),Padding = new Thickness(6,0,6,0) };
			btnModbusRTUConnect.Click += btnModbusRTUConnect_Click;
			pnlModbusRTU.Children.Add(LayoutRow("Status",tbModbusRTUStatus,btnModbusRTUConnect,LayoutButton("Browse Items",btnModbusRTUBrowseItems_Click)));
			tabModbusRTU = new TabItem { Header = "Modbus RTU",Content = pnlModbusRTU };
			tabSources.Items.Add(tabModbusRTU);

			//Logging
			var pnlLogging = new StackPanel();
			cbisUseTrigger = new CheckBox { Content = "Use Trigger" };
			pnlLogging.Children.Add(LayoutRow("",cbisUseTrigger));
			tbPretrigger = new VTextBox { Width = 100 };
			pnlLogging.Children.Add(LayoutRow("Pre Trigger",tbPretrigger));
			tbPostTrigger = new VTextBox { Width = 100 };
			pnlLogging.Children.Add(LayoutRow("Post Trigger",tbPostTrigger));
			tbTrigger = new TextBox { Width = 150,IsReadOnly = true };
			pnlLogging.Children.Add(LayoutRow("Trigger",tbTrigger));
			cbisUseLogging = new CheckBox { Content = "Use Logging" };
			pnlLogging.Children.Add(LayoutRow("",cbisUseLogging));
			tbLogInterval = new VTextBox { Width = 100 };
			pnlLogging.Children.Add(LayoutRow("Log Interval",tbLogInterval));
			tbLogRemain = new VTextBox { Width = 100 };
			pnlLogging.Children.Add(LayoutRow("Log Remain",tbLogRemain));
			tbLogPath = new VTextBox { Width = 300 };
			pnlLogging.Children.Add(LayoutRow("Log Path",tbLogPath,LayoutButton("Set",btnSetLogPath_Click),LayoutButton("Browse Logs",btnBrowseLogs_Click)));
			tabLogging = new TabItem { Header = "Logging",Content = pnlLogging };
			tabSources.Items.Add(tabLogging);

			//Filter
			tbFilter = new VTextBox { Width = 250 };
			var pnlFilter = LayoutRow("Filter",tbFilter,LayoutButton("Reset",btnResetFilter_Click));
			Grid.SetRow(pnlFilter,1);
			grdSetup.Children.Add(pnlFilter);

			//Pens
			dgPenSetup = new dgPenSetup();
			Grid.SetRow(dgPenSetup,2);
			grdSetup.Children.Add(dgPenSetup);
			// Ctrl+C in the grid copies pens, not the DataGrid's own cell text.
			dgPenSetup.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,Copy_Executed));

			//Footer
			sbFooter = new System.Windows.Controls.Primitives.StatusBar();
			tbUnit = new VTextBox { Width = 200 };
			tbUnit.MouseDoubleClick += tbUnit_MouseDoubleClick;
			sbFooter.Items.Add(tbUnit);
			tbStartTime = new TextBox { Width = 200,IsReadOnly = true };
			sbFooter.Items.Add(tbStartTime);
			Grid.SetRow(sbFooter,2);
			grdMain.Children.Add(sbFooter);
		}
		#endregion
	}
}
