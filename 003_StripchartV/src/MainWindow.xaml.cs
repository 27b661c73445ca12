/*
 * Builds the main window of a strip-chart data logger and ties its controls to the shared
 * `clsSetup.Setup` object, the two chart controls, the pen setup grid and the browse and read
 * singletons for each driver (OPC, Logix, PLC5, SLC500, Micro8xx, S7, Modbus TCP and RTU). Window
 * properties raise `PropertyChanged` so that bindings resolved through `DataContext = this`
 * refresh, and several of them write their value to the registry as they change. The constructor
 * binds fields, loads colors and font from the registry, then calls `New_Executed`, which runs
 * `Clear` and builds 20 default pens and one plot before the driver panels are wired. `Loaded`
 * restores the DPI factors and the saved window placement, opens a file given on the command line
 * and sets up licensing. The flag `WinLoaded` holds back the placement handlers until that restore
 * is done. Pen option, nag, graphics mode and log path use the registry key "StripchartOPC", while
 * placement, colors, font and span use "StripchartV".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Arction.Wpf.Charting.Titles;
using static PLCReadLib.Drivers.S7Driver;
using Microsoft.Win32;
using System.ComponentModel;
using WPFTools.Controls;
using StripchartV.Data;
using LightPlot;
using System.Runtime.InteropServices;
using Modbus;

namespace StripchartV
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Kernel32 call that sets the thread's power request; the constructor passes
        /// `ES_CONTINUOUS` with `ES_SYSTEM_REQUIRED`, so the request lasts until changed rather
        /// than only for this call, and the returned previous state is ignored.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        #region Registry Settings
        /// <summary>
        /// Has no backing field: the value lives in `PlotPenSetup.isPenStyleIndividual`, is saved
        /// to the registry and also controls whether the pen grid's line column takes up layout
        /// space.
        /// </summary>
        public bool isPenStyleIndividual
        {
            get { return PlotPenSetup.isPenStyleIndividual; }
            set
            {
                PlotPenSetup.isPenStyleIndividual = value;
                WPFTools.Tools.RegistryTools.SetPenOption(value, "StripchartOPC");
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isPenStyleIndividual"));

                // Uses `Collapsed` so the line column frees its width, unlike the trigger columns
                // below, which use `Hidden` and keep theirs.
                if (value)
                    dgPenSetup.colLine.Visibility = Visibility.Collapsed;
                else
                    dgPenSetup.colLine.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// This field initializer reads the registry before the constructor body runs, so the nag
        /// setting is known before `New_Executed` calls `CheckNag`.
        /// </summary>
        private bool _isUseNag = WPFTools.Tools.RegistryTools.GetNag("StripchartOPC");
        public bool isUseNag
        {
            get { return _isUseNag; }
            set
            {
                _isUseNag = value;
                WPFTools.Tools.RegistryTools.SetNag(value, "StripchartOPC");
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isUseNag"));
            }
        }

        /// <summary>
        /// The default true is only a starting value, because `MainWindow_Loaded` assigns the
        /// registry value through the setter.
        /// </summary>
        private bool _isSoftwareGraphics = true;
        public bool isSoftwareGraphics
        {
            get { return _isSoftwareGraphics; }
            set
            {
                _isSoftwareGraphics = value;
                // `ProcessRenderMode` is process-wide, so this switches rendering for every window
                // in the application, not just this one.
                if (value)
                    System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                else
                    System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;

                WPFTools.Tools.RegistryTools.SetGraphicsMode(value, "StripchartOPC");
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isSoftwareGraphics"));
            }
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Holds the literal text "null", not a null reference, to mark a document with no file;
        /// `New_Executed` sets it back to this text.
        /// </summary>
        private string _Filename = "null";
        public string Filename
        {
            get { return _Filename; }
            set { _Filename = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Filename")); }
        }

        /// <summary>
        /// The constructor attaches `MainWindow_ScanEvent`, so raising this event runs that
        /// handler.
        /// </summary>
        private event EventHandler ScanEvent;

        private enumStatus _Status;
        public enumStatus Status
        {
            get { return _Status; }
            set { _Status = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Status")); }
        }

        private bool _Triggered;
        public bool Triggered
        {
            get { return _Triggered; }
            set { _Triggered = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Triggered")); }
        }

        /// <summary>
        /// Turning triggering on only shows the trigger columns, while turning it off also resets
        /// the countdown and the triggered flag.
        /// </summary>
        private bool _isUseTrigger;
        public bool isUseTrigger
        {
            get { return _isUseTrigger; }
            set
            {
                _isUseTrigger = value;
                if (value == true)
                {
                    dgPenSetup.colTrigger.Visibility = Visibility.Visible;
                    dgPenSetup.colTriggerValue.Visibility = Visibility.Visible;
                    dgPenSetup.colTriggerStatus.Visibility = Visibility.Visible;

                }
                else
                {
                    // Reloads the countdown from the setup's post-trigger value, so a later
                    // re-enable starts from the full count rather than a partly used one.
                    PostTimeRemain = clsSetup.Setup.PostTrigger;
                    Triggered = false;

                    // `Hidden` keeps the columns' width, so the grid layout does not shift when
                    // triggering is toggled.
                    dgPenSetup.colTrigger.Visibility = Visibility.Hidden;
                    dgPenSetup.colTriggerValue.Visibility = Visibility.Hidden;
                    dgPenSetup.colTriggerStatus.Visibility = Visibility.Hidden;
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isUseTrigger"));
            }
        }

        private int _PostTimeRemain;
        public int PostTimeRemain
        {
            get { return _PostTimeRemain; }
            set
            {
                _PostTimeRemain = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PostTimeRemain"));
            }
        }

        private bool TriggerLogging;

        private bool _isUseLogging;
        public bool isUseLogging
        {
            get { return _isUseLogging; }
            set
            {
                // Skips the work when the value is unchanged, so a binding that writes the same
                // value back does not restart the log countdown.
                if (_isUseLogging == value)
                    return;
                _isUseLogging = value;

                // Converts the interval in hours to seconds; for example, 24.0 gives 86400 and 0.5
                // gives 1800.
                LogRemain = (int)(LogInterval * 3600.0);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("isUseLogging"));
            }
        }

        private double _LogInterval = 24.0;
        private DateTime LastLog = DateTime.Now;
        private DateTime LastLogSave = DateTime.Now;
        public double LogInterval
        {
            get { return _LogInterval; }
            set
            {
                // Zero and negative intervals are dropped, leaving the previous interval and
                // `LogRemain` as they were.
                if (value > 0)
                {
                    _LogInterval = value;

                    // When not live, the countdown restarts at the full interval.
                    if (clsSetup.Setup.isLive == false)
                    {
                        LogRemain = (int)(LogInterval * 3600.0);
                    }
                    else
                    {
                        // When live, the countdown subtracts the time already spent since
                        // `LastLog`. For example, a 2 h interval (7200 s) with 1800 s elapsed
                        // gives 5400. The result goes negative if more time has passed than the
                        // new interval: 0.25 h (900 s) after 1800 s gives -900.
                        LogRemain = (int)(LogInterval * 3600.0 - (DateTime.Now - LastLog).TotalSeconds);
                    }

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LogInterval"));
                }
            }
        }

        private int _LogRemain;
        public int LogRemain
        {
            get { return _LogRemain; }
            set
            {
                _LogRemain = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LogRemain"));
            }
        }

        private string _LogPath = "";
        public string LogPath
        {
            get { return _LogPath; }
            set
            {
                // Null or empty input is ignored, so a registry lookup that returns nothing leaves
                // the path as it was, initially "".
                if (value != null && value != "")
                {
                    _LogPath = value;

                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LogPath"));
                }
            }
        }

        /// <summary>
        /// Window-level count with change notification; `Clear` sets it to 0.
        /// </summary>
        private int _Buffer;
        public int Buffer
        {
            get { return _Buffer; }
            set
            {
                _Buffer = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Buffer"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Set to true by `Clear` just before it removes the plot tabs from `tabMain`.
        /// </summary>
        private bool ConfiguringTab = false;
        private System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();

        private WPFTools.Controls.VProgressBar vProgressBar;
        private OPC.AutomapReport automapOPCReport = new OPC.AutomapReport();

        private bool PlotBusy = false;
        private PLCReadLib.Controls.AutomapReport automapLogixReport = new PLCReadLib.Controls.AutomapReport();

        private readonly WPFTools.Controls.BrowseL5X BrowseL5X = new WPFTools.Controls.BrowseL5X();
        private readonly StripchartV.Controls.ReadErrorWindow readErrorWindow = new StripchartV.Controls.ReadErrorWindow();
        private readonly WPFTools.Controls.License License = new WPFTools.Controls.License();
        private readonly WPFTools.Controls.LicenseNag LicenseNag = new WPFTools.Controls.LicenseNag();
        /// <summary>
        /// Set to true by `Clear` while a document is being reset.
        /// </summary>
        private bool isOpening = false;
        /// <summary>
        /// Stays false until `MainWindow_Loaded` has restored the saved placement, so the location,
        /// size and state handlers do not overwrite the saved values during construction and first
        /// layout.
        /// </summary>
        private bool WinLoaded;

        public MainWindow()
        {
            try
            {
                // Must come first: the named controls used below are only created here.
                InitializeComponent();

                //This disables screensaver, power savings for the application
                SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED);



                // Bindings on controls without their own `DataContext` resolve against this
                // window, for example the trigger and logging fields further down.
                DataContext = this;
                // These subscriptions are on the shared setup object, so the window reacts to
                // setup changes, read errors and pen list edits made from anywhere.
                clsSetup.Setup.PropertyChanged += Setup_PropertyChanged;
                clsSetup.Setup.ReadError += Setup_ReadError;
                clsSetup.Setup.Pens.CollectionChanged += Pens_CollectionChanged;
                // Each setup field gets `Setup` as its source and then a path binding; a path-only
                // binding on `TextBox.Text` is two-way and updates the source when focus leaves
                // the box.
                tbScan.DataContext = clsSetup.Setup;
                tbBuffer.DataContext = clsSetup.Setup;
                tbPretrigger.DataContext = clsSetup.Setup;
                tbPostTrigger.DataContext = clsSetup.Setup;
                rtbNote.DataContext = clsSetup.Setup;
                tbUnit.DataContext = clsSetup.Setup;
                tbScan.SetBinding(TextBox.TextProperty, "ScanRate");
                tbBuffer.SetBinding(TextBox.TextProperty, "Buffer");
                tbPretrigger.SetBinding(TextBox.TextProperty, "PreTrigger");
                tbPostTrigger.SetBinding(TextBox.TextProperty, "PostTrigger");
                rtbNote.SetBinding(TextBox.TextProperty, "Note");
                tbUnit.SetBinding(TextBox.TextProperty, "UnitText");

                // The filter box binds to the grid itself with `PropertyChanged` updates, so the
                // grid's `Filter` changes on every keystroke rather than on focus loss.
                tbFilter.DataContext = dgPenSetup;
                rowFilter.DataContext = dgPenSetup;
                tbFilter.SetBinding(TextBox.TextProperty, new Binding("Filter") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

                ColorPicker.colorPicker.PropertyChanged += ColorPicker_PropertyChanged;
                tbStartTime.DataContext = clsSetup.Setup;
                // One-way because the start time is only displayed, never edited.
                tbStartTime.SetBinding(TextBox.TextProperty, new Binding("StartTime") { Mode = BindingMode.OneWay });

                readErrorWindow.StopRequest += ReadErrorWindow_StopRequest;
                LogPath = WPFTools.Tools.RegistryTools.GetPath("StripchartOPC");
                // The logging fields have no DataContext of their own: they show this window's.
                cbisUseTrigger.SetBinding(CheckBox.IsCheckedProperty, "isUseTrigger");
                // Both countdowns are one-way: the code writes them and the boxes only show them.
                tbTrigger.SetBinding(TextBox.TextProperty, new Binding("PostTimeRemain") { Mode = BindingMode.OneWay });
                cbisUseLogging.SetBinding(CheckBox.IsCheckedProperty, "isUseLogging");
                tbLogInterval.SetBinding(TextBox.TextProperty, "LogInterval");
                tbLogRemain.SetBinding(TextBox.TextProperty, new Binding("LogRemain") { Mode = BindingMode.OneWay });
                tbLogPath.SetBinding(TextBox.TextProperty, "LogPath");

                ScanEvent += MainWindow_ScanEvent;

                LicenseNag.ShutdownEvent += LicenseNag_ShutdownEvent;
                this.Closing += MainWindow_Closing;
                this.Loaded += MainWindow_Loaded;
                this.SizeChanged += MainWindow_SizeChanged;
                this.LocationChanged += MainWindow_LocationChanged;
                StateChanged += MainWindow_StateChanged;

                // Both charts get the same sample, pause and clear handlers; only the strip chart
                // also wires `btnClearOutside`.
                ChartControl.chartControl.Chart.Title.Visible = false;
                ChartControl.chartControl.ShowGroup = true;
                ChartControl.chartControl.ShowSample = true;
                ChartControl.chartControl.btnSample.Click += ChartControl_SampleEvent;
                ChartControl.chartControl.btnPause.Click += ChartControl_PauseEvent;
                ChartControl.chartControl.btnClearData.Click += ChartControl_ClearEvent;
                ChartControl.chartControl.btnClearOutside.Click += ChartControl_ClearOutside;



                // The handler is attached before the saved span is assigned, so any change notice
                // from that assignment reaches `Xspan_PropertyChanged` like a later user change
                // would.
                ChartControl.chartControl.XSpan.PropertyChanged += Xspan_PropertyChanged;
                ChartControl.chartControl.XSpan.Span = WPFTools.Tools.RegistryTools.GetFavSpan("StripchartV");
                cbOrdinal.DataContext = ChartControl.chartControl.XSpan;
                cbSingleTime.DataContext = ChartControl.chartControl.XSpan;
                cbOrdinal.SetBinding(CheckBox.IsCheckedProperty, "isOrdinal");
                cbSingleTime.SetBinding(CheckBox.IsCheckedProperty, "isSingleTime");

                XYChartControl.chartControl.Chart.Title.Visible = false;
                XYChartControl.chartControl.ShowGroup = true;
                XYChartControl.chartControl.ShowSample = true;
                XYChartControl.chartControl.btnSample.Click += ChartControl_SampleEvent;
                XYChartControl.chartControl.btnPause.Click += ChartControl_PauseEvent;
                XYChartControl.chartControl.btnClearData.Click += ChartControl_ClearEvent;



                // The stored color is read as A, R, G, B from the first four bytes. Null falls
                // back to black for back and plot colors and to WhiteSmoke for the fore color.
                byte[] tempcolor = WPFTools.Tools.RegistryTools.GetColor("BackColor", "StripchartV");
                if (tempcolor != null)
                    WPFTools.Tools.ColorSet.colorSet.BackColor = System.Windows.Media.Color.FromArgb(tempcolor[0], tempcolor[1], tempcolor[2], tempcolor[3]);
                else
                    WPFTools.Tools.ColorSet.colorSet.BackColor = System.Windows.Media.Colors.Black;

                tempcolor = WPFTools.Tools.RegistryTools.GetColor("PlotColor", "StripchartV");
                if (tempcolor != null)
                    WPFTools.Tools.ColorSet.colorSet.PlotColor = System.Windows.Media.Color.FromArgb(tempcolor[0], tempcolor[1], tempcolor[2], tempcolor[3]);
                else
                    WPFTools.Tools.ColorSet.colorSet.PlotColor = System.Windows.Media.Colors.Black;

                tempcolor = WPFTools.Tools.RegistryTools.GetColor("ForeColor", "StripchartV");
                if (tempcolor != null)
                    WPFTools.Tools.ColorSet.colorSet.ForeColor = System.Windows.Media.Color.FromArgb(tempcolor[0], tempcolor[1], tempcolor[2], tempcolor[3]);
                else
                    WPFTools.Tools.ColorSet.colorSet.ForeColor = System.Windows.Media.Colors.WhiteSmoke;

                // Attached after the three startup assignments, so loading the saved colors does
                // not run `ColorSet_PropertyChanged`.
                WPFTools.Tools.ColorSet.colorSet.PropertyChanged += ColorSet_PropertyChanged;



                // With no saved font string, the font object is built from the window's current
                // family, weight, style and size.
                string tempfontstring = WPFTools.Tools.RegistryTools.GetFont("StripchartV");
                FontObject fo;
                if (tempfontstring == null)
                    fo = new FontObject(this.FontFamily, this.FontWeight, this.FontStyle, this.FontSize);
                else
                    fo = new FontObject(tempfontstring);

                SetFont(fo);

                ChartColorPicker.chartColorPicker.FontChanged += CcpColor_FontChanged;

                // Goes through the property rather than the backing store, so the pen grid's line
                // column visibility is also set at startup; the setter also writes the value
                // straight back to the registry.
                isPenStyleIndividual = WPFTools.Tools.RegistryTools.GetPenOption("StripchartOPC");

                //Event triggered when the Browse button is clicked in the Filter column of the dgPenSetup list.
                dgPenSetup.BrowseEvent += DgPenSetup_BrowseEvent;
                // Tags dragged from the Modbus browse windows are added as their double click adds them.
                dgPenSetup.ItemDrop += t => { if (t.StartsWith("MODT")) ModbusTCPBrowse_ItemDoubleClick(t); else ModbusRTUBrowse_ItemDoubleClick(t); };


                // Called with null arguments to build the first document: `Clear`, then 20 pens
                // and one plot tab item. If `CheckNag` returns false, nothing is built.
                New_Executed(null, null);

                // Subscribed only after `New_Executed`, so `Clear` setting `SelectedIndex` to 0
                // during construction does not reach `TabMain_SelectionChanged`.
                tabMain.SelectionChanged += TabMain_SelectionChanged;

                // The OPC panel binds to the shared reader: server list, selected server and a
                // one-way status.
                cbOPCServers.DataContext = OPC.OPCRead.opcRead;
                btnBrowse.DataContext = OPC.OPCRead.opcRead;
                tbOPCStatus.DataContext = OPC.OPCRead.opcRead;
                btnConnect.DataContext = OPC.OPCRead.opcRead;
                cbOPCServers.SetBinding(ComboBox.ItemsSourceProperty, "Servers");
                cbOPCServers.SetBinding(ComboBox.SelectedItemProperty, "OPCServer");
                tbOPCStatus.SetBinding(TextBox.TextProperty, new Binding("Status") { Mode = BindingMode.OneWay });
                // Automap results for OPC come back through this background worker's completion
                // event.
                automapOPCReport.bwMap.RunWorkerCompleted += BwOPCMap_RunWorkerCompleted;
                OPC.OPCBrowse.opcBrowse.ItemDoubleClick += OPCBrowse_ItemDoubleClick;
                OPC.OPCRead.opcRead.OPCErrorEvent += OPCRead_OPCErrorEvent;
                // Item add errors go to the same handler as general OPC errors.
                OPC.OPCRead.opcRead.AddItemError += OPCRead_OPCErrorEvent;
                // StopReset's own disconnect comes after it sets Stopped, so it does not stop again.
                OPC.OPCRead.opcRead.Disconnected += (s, e) => { if (Status != enumStatus.Stopped) OPCRead_Disconnected(s, e); };
                // Called only after the browse window's double-click handler has been attached.
                OPC.OPCBrowse.opcBrowse.Init();


                // Logix IP and route path bind to the browse singleton's `Logix` object, while
                // PLC5 and SLC500 below bind only an IP to their own objects.
                tbLogixIP.DataContext = PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix;
                tbLogixPath.DataContext = PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix;
                tbLogixIP.SetBinding(TextBox.TextProperty, "IPAddress");
                tbLogixPath.SetBinding(TextBox.TextProperty, "RoutePath");
                automapLogixReport.bwMap.RunWorkerCompleted += BwCLXMap_RunWorkerCompleted;
                PLCReadLib.Controls.LogixBrowse.logixBrowse.ItemDoubleClick += LogixBrowse_ItemDoubleClick;
                PLCReadLib.Controls.LogixBrowse.logixBrowse.Logix.ErrorEvent += Logix_ErrorEvent;


                tbPLC5IP.DataContext = PLCReadLib.Data.PLC5.plc5.PLC5Logix;
                tbPLC5IP.SetBinding(TextBox.TextProperty, "IPAddress");

                tbSLC500IP.DataContext = PLCReadLib.Data.SLC500.slc500.SLC500Logix;
                tbSLC500IP.SetBinding(TextBox.TextProperty, "IPAddress");

                tbMicro8xxxIP.DataContext = PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Micro8xx;
                tbMicro8xxxIP.SetBinding(TextBox.TextProperty, "IPAddress");
                PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.ItemDoubleClick += Micro8xxBrowse_ItemDoubleClick;
                PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Micro8xx.ErrorEvent += Micro8xx_ErrorEvent;


                tbS7IP.DataContext = PLCReadLib.Controls.S7Browse.s7Browse.S7;
                cbS7CPU.DataContext = PLCReadLib.Controls.S7Browse.s7Browse.S7;
                tbS7Rack.DataContext = PLCReadLib.Controls.S7Browse.s7Browse.S7;
                tbS7Slot.DataContext = PLCReadLib.Controls.S7Browse.s7Browse.S7;
                tbS7IP.SetBinding(TextBox.TextProperty, "IPAddress");
                // The combo box lists every value of `S7.Net.CpuType`, and its selection is bound
                // to the S7 object's `CpuType`.
                cbS7CPU.ItemsSource = Enum.GetValues(typeof(S7.Net.CpuType));
                cbS7CPU.SetBinding(ComboBox.SelectedItemProperty, "CpuType");
                tbS7Rack.SetBinding(TextBox.TextProperty, "Rack");
                tbS7Slot.SetBinding(TextBox.TextProperty, "Slot");
                PLCReadLib.Controls.S7Browse.s7Browse.ItemDoubleClick += S7Browse_ItemDoubleClick;
                // S7-only columns start collapsed in the pen grid.
                dgPenSetup.colCpuType.Visibility = Visibility.Collapsed;
                dgPenSetup.colRack.Visibility = Visibility.Collapsed;
                dgPenSetup.colSlot.Visibility = Visibility.Collapsed;
                dgPenSetup.colDataFormat.Visibility = Visibility.Collapsed;
                PLCReadLib.Controls.S7Browse.s7Browse.S7.ErrorEvent += S7_ErrorEvent;

                // Modbus TCP address, server address and a one-way connection state all come from
                // the browse window's `tcpModbus` object.
                tbModbusIP.DataContext = Modbus.ModbusTCPBrowse.modbusBrowse.tcpModbus;
                tbModbusAddress.DataContext = Modbus.ModbusTCPBrowse.modbusBrowse.tcpModbus;
                tbModbusTCPStatus.DataContext = Modbus.ModbusTCPBrowse.modbusBrowse.tcpModbus;
                btnModbusTCPConnect.DataContext = Modbus.ModbusTCPBrowse.modbusBrowse.tcpModbus;
                tbModbusIP.SetBinding(TextBox.TextProperty, "ModbusIPAddress");
                tbModbusAddress.SetBinding(TextBox.TextProperty, "ServerAddress");
                tbModbusTCPStatus.SetBinding(TextBox.TextProperty, new Binding("Connected") { Mode = BindingMode.OneWay });
                Modbus.ModbusTCPBrowse.modbusBrowse.ItemDoubleClick += ModbusTCPBrowse_ItemDoubleClick;

                // Each RTU combo box takes both its choices and its selection from the same
                // `RTUModbus` object.
                cbRTUCommPorts.DataContext = Modbus.ModbusRTUBrowse.modbusBrowse.RTUModbus;
                cbBaudRates.DataContext = Modbus.ModbusRTUBrowse.modbusBrowse.RTUModbus;
                cbParity.DataContext = Modbus.ModbusRTUBrowse.modbusBrowse.RTUModbus;
                cbStopBits.DataContext = Modbus.ModbusRTUBrowse.modbusBrowse.RTUModbus;
                tbModbusRTUStatus.DataContext = Modbus.ModbusRTUBrowse.modbusBrowse.RTUModbus;
                btnModbusRTUConnect.DataContext = Modbus.ModbusRTUBrowse.modbusBrowse.RTUModbus;
                cbRTUCommPorts.SetBinding(ComboBox.ItemsSourceProperty, "CommPorts");
                cbRTUCommPorts.SetBinding(ComboBox.SelectedItemProperty, "CommPort");
                cbBaudRates.SetBinding(ComboBox.ItemsSourceProperty, "BaudRates");
                cbBaudRates.SetBinding(ComboBox.SelectedItemProperty, "BaudRate");
                cbParity.SetBinding(ComboBox.ItemsSourceProperty, "enumParitys");
                cbParity.SetBinding(ComboBox.SelectedItemProperty, "Parity");
                cbStopBits.SetBinding(ComboBox.ItemsSourceProperty, "enumStopBits");
                cbStopBits.SetBinding(ComboBox.SelectedItemProperty, "StopBit");
                tbModbusRTUStatus.SetBinding(TextBox.TextProperty, new Binding("Connected") { Mode = BindingMode.OneWay });
                Modbus.ModbusRTUBrowse.modbusBrowse.ItemDoubleClick += ModbusRTUBrowse_ItemDoubleClick;
                // RTU read errors are taken from the setup's `ModbusRTUItem`, not from the browse
                // window.
                clsSetup.Setup.ModbusRTUItem.ModbusErrorEvent += ModbusRTUItem_ModbusErrorEvent;


                BrowseL5X.ItemDoubleClick += BrowseL5X_ItemDoubleClick;

                // `bwLogSave` is declared below the constructor, but field initializers run before
                // the constructor body, so it already exists here.
                bwLogSave.DoWork += BwLogSave_DoWork;
            }
            catch (Exception ex)
            {
                // Any failure shows a message and ends construction early: every wiring step after
                // the failing line is skipped, but the window is still created.
                if (ex.StackTrace != null)
                    MessageBox.Show(ex.Message + ex.StackTrace);
                else
                    MessageBox.Show(ex.Message);
            }

        }
        private BackgroundWorker bwLogSave = new BackgroundWorker();
        private StripchartV.Controls.LogSummary LogSummary = new StripchartV.Controls.LogSummary();
        private System.Diagnostics.Stopwatch swScan = new System.Diagnostics.Stopwatch();
        private System.Diagnostics.Stopwatch swPlot = new System.Diagnostics.Stopwatch();



        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Assigned through the setter, so the render mode is applied and the same value is
            // written back to the registry.
            isSoftwareGraphics = WPFTools.Tools.RegistryTools.GetGraphicsMode("StripchartOPC");


            // The device transform exists only once the window has a presentation source, which is
            // why this runs on load; `M11` and `M22` are the horizontal and vertical DPI scale,
            // for example 1.25 at 120 DPI.
            System.Windows.Media.Matrix m = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
            WPFTools.Tools.Misc.Wfct = m.M11;
            WPFTools.Tools.Misc.Hfct = m.M22;

            // Only a saved `Maximized` state is honored, so a saved `Minimized` state opens as
            // `Normal` with the saved bounds.
            if (WPFTools.Tools.RegistryTools.GetFavState("StripchartV") == WindowState.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;

                Point loc = WPFTools.Tools.RegistryTools.GetFavLocation("StripchartV");
                // The position is clamped to be non-negative, so a saved X of -1200 opens at 0;
                // the saved size is used as stored.
                this.Left = Math.Max(loc.X, 0);
                this.Top = Math.Max(loc.Y, 0);

                Size size = WPFTools.Tools.RegistryTools.GetFavSize("StripchartV");
                this.Width = size.Width;
                this.Height = size.Height;
            }


            // From here on, moves, resizes and state changes are saved to the registry.
            WinLoaded = true;


            // `args[0]` is the program itself, so `args[1]` is taken as the file to open and any
            // further arguments are ignored.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                Filename = args[1];
                Open();
            }

            // The license name is set from a user name prefix, compared in lower case, or from a
            // machine name prefix, compared with case.
            if (Environment.UserName.ToLower().StartsWith("z0"))
                License.SetLicense("Northwind Utilities");

            if (Environment.MachineName.StartsWith("DYN"))
                License.SetLicense("Contoso Industrial");

            // An icon from the application's resources is passed to `License.Init`, which runs
            // before `CheckLicense`.
            System.Windows.Media.ImageSource imgsrc = new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/StripchartOPC Icon.ico") as System.Windows.Media.ImageSource;

            this.License.Init("StripchartV", imgsrc);
            CheckLicense();

            Application.Current.MainWindow = this;


        }


        /// <summary>
        /// Location is saved only in the `Normal` state, so maximizing keeps the last normal
        /// position for the next start.
        /// </summary>
        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Normal && WinLoaded)
                WPFTools.Tools.RegistryTools.SetFavLocation("StripchartV", new Point(this.Left, this.Top));
        }

        /// <summary>
        /// Size is saved only in the `Normal` state for the same reason as location.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.WindowState == WindowState.Normal && WinLoaded)
                WPFTools.Tools.RegistryTools.SetFavSize("StripchartV", new Size(this.Width, this.Height));
        }

        /// <summary>
        /// The state is saved in every state once loaded, including `Minimized`;
        /// `MainWindow_Loaded` turns that back into `Normal`.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WinLoaded)
                WPFTools.Tools.RegistryTools.SetFavState("StripchartV", WindowState);
        }


        /// <summary>
        /// Replaces the current document with a fresh default one, unless `CheckNag` refuses.
        /// </summary>
        private void New_Executed(object sender, RoutedEventArgs e)
        {
            if (!CheckNag())
                return;

            Clear();

            Filename = "null";

            // Creates pens labelled "Pen 1" to "Pen 20", each getting `FavColorDB` of its index 0
            // to 19 as its color.
            for (int i = 0; i < 20; i++)
            {
                StripPen pen = new StripPen();
                pen.Label = "Pen " + (i + 1).ToString();
                pen.Color = WPFTools.Tools.ColorTools.FavColorDB(i);
                clsSetup.Setup.Pens.Add(pen);
            }
            PlotTabItem item = new PlotTabItem();
            clsSetup.Setup.Plots.Add(item);

            dgPenSetup.ExpAllString = "-";
            // These setters reset trigger state to `PostTrigger`, and turn logging off without
            // touching `LogRemain` if it was already off. The interval of 24.0 sets `LogRemain` to
            // 86400 when not live.
            isUseTrigger = false;
            isUseLogging = false;
            LogInterval = 24.0;

            // Runs only after the pens and the plot item exist.
            Init();

        }

        private void Clear()
        {
            // Resets the grid filter first by calling the button handler directly with no event
            // arguments.
            btnResetFilter_Click(this, null);

            // The grid is unbound before the pen list is emptied and rebuilt.
            dgPenSetup.ItemsSource = null;

            tabMain.SelectedIndex = 0;

            this.Title = "StripchartV";

            // Handlers are detached while the old pens are still reachable; after `Pens.Clear`
            // they could no longer be removed.
            foreach (StripPen pen in clsSetup.Setup.Pens)
                pen.PropertyChanged -= Pen_PropertyChanged;

            // `StopReset` runs before pens and plots are removed, while they still exist.
            StopReset();
            LogInterval = 24.0;
            // Overrides the `LogRemain` that the `LogInterval` setter just computed, so a cleared
            // document shows 0.
            LogRemain = 0;
            Buffer = 0;

            LogSummary.ClearFiles();

            clsSetup.Setup.Pens.Clear();
            // Each chart gets `BeginUpdate` before `Clear`.
            ChartControl.chartControl.BeginUpdate();
            ChartControl.chartControl.Clear();

            XYChartControl.chartControl.BeginUpdate();
            XYChartControl.chartControl.Clear();


            // Marks that a reset is underway before the auxiliary windows are hidden and the plots
            // torn down.
            isOpening = true;
            BrowseL5X.Hide();
            License.Hide();
            LicenseNag.Hide();

            OPC.OPCBrowse.opcBrowse.Hide();
            PLCReadLib.Controls.LogixBrowse.logixBrowse.Hide();
            PLCReadLib.Controls.Micro8xxBrowse.micro8xxBrowse.Hide();
            Modbus.ModbusTCPBrowse.modbusBrowse.Hide();

            // Raised before the tabs are removed from `tabMain`.
            ConfiguringTab = true;
            // Always works on index 0 until the list is empty: each plot is cleared, removed from
            // the tab control, detached from `PlotTabItem_PropertyChanged` and dropped, so three
            // plots take three passes.
            while (clsSetup.Setup.Plots.Count > 0)
            {

                clsSetup.Setup.Plots[0].Clear();
                tabMain.Items.Remove(clsSetup.Setup.Plots[0]);
                clsSetup.Setup.Plots[0].PropertyChanged -= PlotTabItem_PropertyChanged;
                clsSetup.Setup.Plots.RemoveAt(0);
            }

            // Resets the setup object only after its old pens and plots have been removed.
            clsSetup.Setup.New();

        }
    }
}
